/*
 * When the key feature exists and is enabled, posts one EncryptedKeyError for each flag that is
 * true: key.em is reported against key.mp and key.es against key.sp. Missing flags read as false,
 * so two, one or no errors are posted.
 */
using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;
public class EncryptedKeyRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        if (context.IsFeatureExistingAndEnabled("key"))
        {
            bool emKeyEncrypted = context.PropertyIsTrueOrDefault("key.em", false);
            if (emKeyEncrypted)
            {
                messageStore.PostDiagnosticMessage(new EncryptedKeyError("Master key", context.GetPropertyIds("key.mp")));
            }

            bool esKeyEncrypted = context.PropertyIsTrueOrDefault("key.es", false);
            if (esKeyEncrypted)
            {
                messageStore.PostDiagnosticMessage(new EncryptedKeyError("Service key", context.GetPropertyIds("key.sp")));
            }
        }
    }
}
