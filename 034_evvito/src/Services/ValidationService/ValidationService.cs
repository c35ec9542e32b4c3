using evvito.Models;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService;

/// <summary>Validates a driver or a whole project and sums up the messages.</summary>
public class ValidationService : IValidationService
{
    private readonly IPropertyValidationService _propertyValidationService;
    private readonly IDiagnosticMessageStore _messageStore;

    public ValidationService(IPropertyValidationService propertyValidationService, IDiagnosticMessageStore messageStore)
    {
        _propertyValidationService = propertyValidationService;
        _messageStore = messageStore;
    }

    public ValidationSummary Validate(long projectId, long driverId)
    {
        _propertyValidationService.Validate(projectId, driverId);
        // The summary has to be read only after validation has posted its messages to the store.
        return _messageStore.GetValidationResult();
    }

    public ValidationSummary Validate(long projectId)
    {
        _propertyValidationService.Validate(projectId);
        return _messageStore.GetValidationResult();
    }
}
