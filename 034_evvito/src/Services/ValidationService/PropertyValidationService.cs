using System.Reflection;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.ValidationService;

/// <summary>
/// Runs every validation rule of this assembly on a driver's properties, constants, features and
/// current operating mode, posting the findings to the request's message store.
/// </summary>
public class PropertyValidationService : IPropertyValidationService
{
    /// <summary>
    /// Found once per process: every non-abstract class implementing IValidationRule that has a
    /// public parameterless constructor. A rule without such a constructor is silently left out,
    /// and the rules run in the order GetTypes returns.
    /// </summary>
    private static readonly List<Type> _ruleTypes = Assembly.GetExecutingAssembly().GetTypes()
        .Where(t => typeof(IValidationRule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
        .ToList();

    private readonly IDiagnosticMessageStore _messageStore;
    private readonly IPropertyService _propertyService;
    private readonly IConstantDatabaseService _constantDatabaseService;
    private readonly IFeatureService _featureService;
    private readonly IOperatingModeService _operatingModeService;
    private readonly IDriversService _driversService;

    public PropertyValidationService(IDiagnosticMessageStore messageStore, IPropertyService propertyService, IConstantDatabaseService constantDatabaseService,
        IFeatureService featureService, IOperatingModeService operatingModeService, IDriversService driversService)
    {
        _messageStore = messageStore;
        _propertyService = propertyService;
        _constantDatabaseService = constantDatabaseService;
        _featureService = featureService;
        _operatingModeService = operatingModeService;
        _driversService = driversService;
    }

    public void Validate(long projectId, long driverId)
    {
        // Read once and shared by every rule of this driver.
        var context = new ValidationContext(
            _propertyService.GetProperties(projectId, driverId),
            _constantDatabaseService.GetConstants(projectId, driverId),
            _featureService.GetFeatures(projectId, driverId),
            _operatingModeService.GetCurrentOperatingMode(projectId, driverId));
        foreach (var ruleType in _ruleTypes)
        {
            // A new rule instance per run, so no rule state carries over between drivers.
            var rule = (IValidationRule)Activator.CreateInstance(ruleType)!;
            // A throwing rule posts one unexpected-error message with no ids and drops the
            // exception, and the remaining rules still run.
            try
            {
                rule.Validate(_messageStore, context);
            }
            catch (Exception)
            {
                _messageStore.PostDiagnosticMessage(new UnexpectedErrorDiagnosticMsg(Array.Empty<long>()));
            }
        }
    }

    /// <summary>A project without drivers gets the missing-driver error, so that nothing is generated from it.</summary>
    public void Validate(long projectId)
    {
        var drivers = _driversService.GetDriversDDInfo(projectId).ToList();
        if (drivers.Count == 0)
        {
            _messageStore.PostDiagnosticMessage(new DriverMissingDiagnosticMsg());
        }
        foreach (var driver in drivers)
        {
            Validate(projectId, driver.DriverId);
        }
    }
}
