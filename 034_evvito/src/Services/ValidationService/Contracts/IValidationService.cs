/*
 * Validates either one driver of a project or a whole project, and returns a ValidationSummary.
 */
using evvito.Models;

namespace evvito.Services.ValidationService.Contracts;

public interface IValidationService
{
    ValidationSummary Validate(long projectId, long driverId);
    ValidationSummary Validate(long projectId);
}
