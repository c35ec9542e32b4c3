/*
 * Declares property validation for either one driver of a project or a whole project, and returns
 * nothing.
 */
namespace evvito.Services.ValidationService.Contracts;

public interface IPropertyValidationService
{
    void Validate(long projectId, long driverId);
    void Validate(long projectId);
}
