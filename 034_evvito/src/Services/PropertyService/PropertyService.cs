/*
 * Reads and writes a driver's properties through the property database service and fills enum
 * properties from the enum list service. Bad input values are reported as diagnostic messages
 * instead of being thrown. A batch SetProperties call loads the current properties and applies
 * each requested value through SetPropertyInternal. It then runs TW handling, the change watcher's
 * triggered handlers and one database update, in that order. The TW change detector is kept in a
 * field only during a batch whose driver has an led.id property, and HandleTW clears it again.
 */
using System.Collections.Generic;
using System.Linq;
using evvito.Database.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;
using evvito.Services.DriverService;
using evvito.Services.ProjectService;
using evvito.Models;
using evvito.Utils;
using evvito.Services.TWService;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System;

namespace evvito.Services.PropertyService
{

    public class PropertyService : IPropertyService
    {

        private readonly IPropertyDatabaseService _dbService;
        private readonly IDiagnosticMessageStore _diagnosticMsgStore;
        private readonly IEnumListService _enumListService;
        private readonly ITWService _twService;
        private readonly ILogger _logger;

        /// <summary>
        /// This field is non-null only from the start of a batch that contains an led.id property
        /// until HandleTW runs. SetPropertyInternal feeds it while it is set.
        /// </summary>
        private TWChangeDetector? _twChangeDetector;
        /// <summary>
        /// There is one watcher per service instance. It is fed by Watch4Changes for each value set
        /// and asked to run its triggered handlers at the end of each batch.
        /// </summary>
        private PropertyChangeWatcher _propertyChangeWatcher;

        public PropertyService(
            IPropertyDatabaseService dbService,
            IDiagnosticMessageStore diagnosticMsgStore,
            IEnumListService enumListService,
            ITWService twService,
            ILogger<PropertyService> logger
        )
        {
            _dbService = dbService;
            _diagnosticMsgStore = diagnosticMsgStore;
            _enumListService = enumListService;
            _twService = twService;
            _logger = logger;
            _propertyChangeWatcher = new PropertyChangeWatcher(_logger);
        }


        public void AddDriverProperties(long projectId, long driverId, IEnumerable<InternalProperty> properties)
        {
            _dbService.AddDriverProperties(projectId, driverId, properties);
        }

        public IEnumerable<InternalProperty> GetProperties(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            var properties = _dbService.GetProperties(projectId, driverId);

            // Enum properties get their value lists loaded before the properties are returned, so
            // callers see available values and defaults.
            AssignEnumPropertyListValues(properties);
            return properties;
        }

        public IEnumerable<InternalProperty> GetPropertiesDetached(long projectId, long driverId)
        {
            IEnumerable<InternalProperty> properties = GetProperties(projectId, driverId);

            // The copies are made after the enum lists are assigned, by calling DeepCopy on each
            // property.
            List<InternalProperty> detachedProperties = properties
                .Select(p => p.DeepCopy())
                .ToList();

            return detachedProperties;
        }

        private void AssignEnumPropertyListValues(IEnumerable<InternalProperty> properties)
        {
            // Only properties with a non-blank enum list reference are filled. A missing list for
            // any of them fails the whole read.
            List<InternalProperty> enums = properties
                .Where(p => !string.IsNullOrWhiteSpace(p.EnumValue?.ListReference))
                .ToList();

            enums.ForEach(p => UpdateEnumProperty(p));
        }

        private void UpdateEnumProperty(InternalProperty property)
        {
            try
            {
                // Any failure while loading the list or setting the defaults is logged and
                // rethrown as InvalidOperationException naming both the list and the property.
                property.EnumValue!.InternalValues = _enumListService.GetEnumValuesList(property.EnumValue.ListReference!);

                if (property.EnumValue.Default == null)
                {
                    // The default becomes the first available value, or an empty string when the
                    // list has none.
                    property.EnumValue.Default = property.EnumValue.AvailableValues.Count > 0 ? property.EnumValue.AvailableValues[0].Value : string.Empty;
                }
                if (property.ProgrammingValue == null) // Default values on first open
                {
                    property.ProgrammingValue = property.EnumValue.Default;
                }
            }
            catch (Exception e)
            {
                string message = $"Missing enum list '{property.EnumValue!.ListReference}' for property '{property.Info.Name}'";
                _logger.LogError(message);
                throw new InvalidOperationException(message, e);
            }
        }

        public void SetProperties(long projectId, long driverId, IEnumerable<Property> properties)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            IEnumerable<InternalProperty> existingProperties = GetProperties(projectId, driverId);

            // ToDictionary throws ArgumentException if two existing properties share an id. Ids in
            // the request that are not found are posted as PropertyDoesNotExistDiagnosticMsg and
            // skipped.
            Dictionary<long, InternalProperty> propertiesDict = existingProperties.ToDictionary(p => p.Id);

            // SingleOrDefault also throws if more than one property is named led.id.
            if (existingProperties.SingleOrDefault(p => p.Info.Name == "led.id") != null)
            {
                _twChangeDetector = new TWChangeDetector();
            }

            foreach (Property property in properties)
            {
                InternalProperty existingproperty;
                if (propertiesDict.TryGetValue(property.Id, out existingproperty!))
                {
                    SetPropertyInternal(existingProperties, existingproperty, property.Value);
                }
                else
                {
                    _diagnosticMsgStore.PostDiagnosticMessage(new PropertyDoesNotExistDiagnosticMsg(property.Id));
                }
            }

            // TW handling runs after all values are applied, so a module id and TW inputs set in
            // the same request are evaluated together.
            HandleTW(existingProperties);

            _propertyChangeWatcher.RunTriggeredHandlers(existingProperties);

            // The values were changed on the loaded property objects; this single call asks the
            // database service to update them all.
            _dbService.UpdateAllProperties();
        }

        public void SetProperties(long projectId, long driverId, IEnumerable<NamedProperty> properties)
        {

            CheckProjectAndDriverExistence(projectId, driverId);

            IEnumerable<InternalProperty> existingProperties = GetProperties(projectId, driverId);

            // The dictionary is keyed by name, so duplicate names among the existing properties
            // make ToDictionary throw.
            Dictionary<string, InternalProperty> propertiesDict = existingProperties.ToDictionary(p => p.Info.Name);

            if (propertiesDict.ContainsKey("led.id"))
            {
                _twChangeDetector = new TWChangeDetector();
            }

            foreach (NamedProperty property in properties)
            {
                InternalProperty existingProperty;
                if (propertiesDict.TryGetValue(property.Name, out existingProperty!))
                {
                    SetPropertyInternal(existingProperties, existingProperty, property.Value);
                }
                else
                {
                    // A name has no id to report, so the diagnostic uses -1.
                    _diagnosticMsgStore.PostDiagnosticMessage(new PropertyDoesNotExistDiagnosticMsg(-1));
                }
            }

            HandleTW(existingProperties);

            _propertyChangeWatcher.RunTriggeredHandlers(existingProperties);

            _dbService.UpdateAllProperties();
        }


        public void SetProperty(InternalProperty property, string userValue)
        {
            // Passing no property list skips the encrypted-key reset. The detector field is null
            // outside a batch, so no TW handling follows. Only this one property is updated in the
            // database.
            SetPropertyInternal(null, property, userValue);

            _dbService.UpdateProperty(property);
        }

        /// <summary>
        /// Passes the detector's verdict to the TW service: initialise the module, recalculate, or
        /// both using the old TW input values. Nothing calls no service. The detector is then
        /// dropped so the next batch starts without earlier changes.
        /// </summary>
        private void HandleTW(IEnumerable<InternalProperty> properties)
        {
            if (_twChangeDetector == null)
            {
                return;
            }
            switch (_twChangeDetector!.TWHandling)
            {
                case TWChangeDetector.ChangeType.InitModule:
                    _twService.InitNewModule(properties);
                    break;
                case TWChangeDetector.ChangeType.RecalculationRequierd:
                    _twService.UpdateLedModuleOperatingData(properties);
                    break;
                case TWChangeDetector.ChangeType.InitAndRecalculate:
                    _twService.InitAndUpdateLedModuleOperatingData(_twChangeDetector!.OldTWInputValues, properties);
                    break;
            }
            _twChangeDetector = null;
        }

        /// <summary>
        /// Sets the value of a property, resets dependent encrypted key properties
        /// and feeds the TW change detector and the property change watcher.
        /// </summary>
        /// <param name="properties"></param>
        /// <param name="property"></param>
        /// <param name="userValue"></param>
        private void SetPropertyInternal(IEnumerable<InternalProperty>? properties, InternalProperty property, string? userValue)
        {
            string? oldValue = null;

            try
            {
                if (property == null)
                {
                    // A null property is reported as a missing property with id -1 instead of
                    // escaping as an exception.
                    throw new PropertyDoesNotExistException(-1, -1);
                }

                // The old value is captured before the change so the key reset, detector and
                // watcher can compare old and new values, and so the generic catch can restore it.
                oldValue = property.Value;
                SetPropertyValue(property, userValue!);
                ResetEncryptedKeyProperty(properties!, property, oldValue, userValue!);

                // Has to be the last check
                _twChangeDetector?.CheckForTWRelatedChanges(property.Info.Name, oldValue, property.Value);

                _propertyChangeWatcher.Watch4Changes(property.Info.Name, oldValue, property.Value);
            }
            catch (PropertyDoesNotExistException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new PropertyDoesNotExistDiagnosticMsg(-1));
            }
            catch (ArgumentNullException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new InvalidPropertyValueDiagnosticMsg(property!.Id));
            }
            catch (FormatException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new InvalidPropertyValueDiagnosticMsg(property!.Id));
            }
            catch (OverflowException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new InvalidPropertyValueDiagnosticMsg(property!.Id));
            }
            catch (InvalidEnumValueException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new InvalidEnumValueError(property!.Id, userValue!, property.Info.Name));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "SetProperty unexpected exception. The property value will be reset.");
                if (property != null && !string.IsNullOrEmpty(oldValue))
                {
                    property.Value = oldValue!;
                }
                _diagnosticMsgStore.PostDiagnosticMessage(new UnexpectedErrorDiagnosticMsg(property!.Id));
            }
        }
        
        /// <summary>
        /// Changing key.mp sets key.em to "0", and changing key.sp sets key.es to "0", whatever the
        /// new value is. The reset writes Value directly, so the detector and the watcher never see
        /// it.
        /// </summary>
        private void ResetEncryptedKeyProperty(IEnumerable<InternalProperty> properties, InternalProperty property, string oldValue, string newValue)
        {
            if (properties == null)
            {
                return;
            }
            
            // password cleared?  reset the encrypted variant
            if (property.Info.Name == "key.mp" && oldValue != newValue)
            {
                var encPassword = properties.SingleOrDefault(p => p.Info.Name == "key.em");
                if (encPassword != null)
                {
                    // Simply setting value to "0"
                    encPassword!.Value = "0";
                }
            }

            // service key word cleared? reset the encrypted variant
            if (property.Info.Name == "key.sp" && oldValue != newValue)
            {
                var encService = properties.SingleOrDefault(p => p.Info.Name == "key.es");
                if (encService != null)
                {
                    // Simply setting value to "0"
                    encService!.Value = "0";
                }
            }
        }


        public InternalProperty SearchProperty(long projectId, long driverId, string propertyName)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            InternalProperty property = _dbService.SearchProperty(projectId, driverId, propertyName);
            
            // The database search may return null, which is passed back as is. Enum lists are
            // filled only when a non-empty list reference exists.
            if(property?.EnumValue != null && !string.IsNullOrEmpty(property.EnumValue.ListReference))
            {
                UpdateEnumProperty(property);
            }
            
            return property;
        }

        private void SetPropertyValue(InternalProperty existingProperty, string userValue)
        {
            // "off" does not change anything here.
            // Otherwise: some properties are expected in mirek but can be entered in kelvin. So they will be transformed here to Mirek!
            if (!userValue.Equals("off", StringComparison.InvariantCultureIgnoreCase) &&
                mirekProperties.Contains(existingProperty.Info.Name))
            {
                string mirekValue = MirekConverter.AdjustKelvin2Mirek(long.Parse(userValue)).ToString();
                existingProperty.Value = mirekValue;
                // The early return skips the precision check, since the stored mirek text would
                // not match the kelvin input.
                return;
            }
            else
            {
                existingProperty.Value = userValue;
            }

            DiagnoseIfValuePrecisionHasBeenLost(existingProperty, userValue);
        }

        private void DiagnoseIfValuePrecisionHasBeenLost(InternalProperty existingProperty, string userValue)
        {
            if (userValue.Equals("off", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            
            // Value was just assigned userValue, so a mismatch means reading Value back gives
            // different text. Trailing zeros and dots are trimmed on both sides first, so "2.50"
            // and "2.5" count as equal.
            string actualInternalValueToString = existingProperty.Value.ToString()!.TrimEnd(new[] {'0', '.'});
            if (actualInternalValueToString != userValue.TrimEnd(new[] {'0', '.'}))
            {
                // If the input equals the property's off value, the difference is reported as the
                // property being turned off rather than as lost precision.
                if (userValue == existingProperty.ValueMeta.Off)
                {
                    var propTurnedOff = new PropertyTurnedOffDiagnosticMsg(existingProperty.Id);
                    _diagnosticMsgStore.PostDiagnosticMessage(propTurnedOff);
                }
                else
                {
                    var lostPresDiag = new LostPrecisionDiagnosticMsg(existingProperty.Id, userValue, actualInternalValueToString);
                    _diagnosticMsgStore.PostDiagnosticMessage(lostPresDiag);
                }
            }
        }

        private void CheckProjectAndDriverExistence(long projectId, long driverId)
        {
            var  (projectFound, driverFound) = _dbService.ProjectAndDriverExists(projectId, driverId);
            // The project is checked first, so a missing project is reported even when the driver
            // is also missing.
            if(!projectFound)
            {
                throw new ProjectNotFoundException(projectId);
            }
            if(!driverFound)
            {
                throw new ProjectDriverNotFoundException(projectId, driverId);
            }
        }

        /// <summary>
        /// Names of properties whose values are stored in mirek; user input for these is treated as
        /// kelvin unless it is "off".
        /// </summary>
        private static readonly string[] mirekProperties = new [] {
            "d8.pcc", 
            "d8.pwc", 
            "d8.cc", 
            "d8.wc", 
            "d8.sfc", 
            "d8.poc", 
            "dw.c0", 
            "dw.c1", 
            "dw.c2", 
            "dw.c3"
        };
    }
}
