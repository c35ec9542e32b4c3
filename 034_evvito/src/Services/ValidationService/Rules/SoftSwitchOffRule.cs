using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService.Rules;

public class SoftSwitchOffRule : IValidationRule
{
    public void Validate(IDiagnosticMessageStore messageStore, ValidationContext context)
    {
        InternalProperty? ssoEnabled = context.Properties.SingleOrDefault(x => x.Info.Name == "sso.en");
        InternalProperty? ssoJumpToValue = context.Properties.SingleOrDefault(x => x.Info.Name == "sso.ti");

        // A missing "sso.en" counts as enabled here, because null is not equal to "0".
        if (ssoEnabled?.ProgrammingValue != "0")
        {
            // Reports only when both properties exist and jump-to-value is "0". A missing "sso.ti"
            // never reports.
            if (ssoEnabled != null && ssoJumpToValue?.ProgrammingValue == "0")
            {
                // note: during inhibit/suspension-setting the validation of the FW app will not report this been wrong
                // but we want to allow this setting (jump-to-value = off) also in these situations.
                // therefore only one default wrong setting is detected here
                // (if the default setting (on) should be changed during inhibit/suspension the jump-to-value should be changed first
                // (See community-ticket: ZENBEVIO-24642)
                messageStore.PostDiagnosticMessage(new SoftSwitchOffInconsistentState(
                    ssoEnabled.Id,
                    ssoJumpToValue.Id));
            }
        }
    }
}
