/*
 * Cross-checks the master key key.mp, the service key key.sp and the key.en flag. With key.en set
 * to "1", a zero master key or a service key equal to the master key is reported. With key.en off,
 * a non-zero master key is reported. Nothing is checked when key.mp is absent.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class KeyValidationRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        bool pcIsModificationAuthority = GetBoolPropertyValue(context.Properties, "key.en");

        // SingleOrDefault throws if more than one property has this name.
        InternalProperty masterKeyProperty = context.Properties.SingleOrDefault(p => p.Info.Name == "key.mp");
        if(masterKeyProperty == null)
        {
            return;
        }

        long masterKey = GetLongPropertyValue(masterKeyProperty);

        // The two conditions exclude each other, so at most one of these two messages is posted.
        if (pcIsModificationAuthority && (masterKey == 0))
        {
            messageStore.PostDiagnosticMessage(new DeviceNotProtectedDiagnosticMsg(masterKeyProperty.Id));
        }
        if (!pcIsModificationAuthority && (masterKey != 0))
        {
            messageStore.PostDiagnosticMessage(new KeySetButDisabledDiagnosticMsg(masterKeyProperty.Id));
        }

        InternalProperty serviceKeyProperty = context.Properties.SingleOrDefault(p => p.Info.Name == "key.sp");
        if(serviceKeyProperty != null)
        {
            long serviceKey = GetLongPropertyValue(serviceKeyProperty);

            // Example: key.en "1" with both keys at 0 posts DeviceNotProtectedDiagnosticMsg and
            // then MasterServiceKeyMustBeDifferentDiagnosticMsg.
            if (pcIsModificationAuthority && (masterKey == serviceKey))
            {
                messageStore.PostDiagnosticMessage(new MasterServiceKeyMustBeDifferentDiagnosticMsg(serviceKeyProperty.Id));
            }
        }
    }

    private bool GetBoolPropertyValue(IEnumerable<InternalProperty> properties, string propertyName)
    {
        InternalProperty key = properties.SingleOrDefault(p => p.Info.Name == propertyName);
        if (key == null)
        {
            return false;
        }
        // Only the exact string "1" counts as true; a missing property reads as false.
        return key.ProgrammingValue == "1";
    }

    private long GetLongPropertyValue(InternalProperty property)
    {
        if(property == null)
        {
            return long.MaxValue;
        }
        // long.Parse throws on a programming value that is not numeric.
        return long.Parse(property.ProgrammingValue);
    }

    private long GetLongPropertyValue(IEnumerable<InternalProperty> properties, string propertyName)
    {
        InternalProperty property = properties.SingleOrDefault(p => p.Info.Name == propertyName);
        if (property == null)
        {
            return long.MaxValue;
        }
        return long.Parse(property.ProgrammingValue);
    }
}
