/*
 * Works out and changes a driver's operating mode, which is not stored directly but read from the
 * driver's switch settings. The current mode is the first stored mode whose reference switch
 * settings all match the driver's switches. Setting a mode copies that mode's reference values
 * onto the switches and saves them all back through the switch service. The reference switch
 * "td.mo" is left out of matching and, when its property exists, is written to that property
 * instead of a switch. Public entry points check that the project and driver exist before touching
 * data.
 */
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.Extensions.Logging;
using Npgsql.Internal.Postgres;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using evvito.Database.Contracts;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.SwitchService.Contracts;

namespace evvito.Services.DriverService
{
    /// <summary>
    /// Possible driver operating modes defined in global capability file. Fixed for a given driver.
    /// </summary>
    public class OperatingModeService : IOperatingModeService
    {
        /// <summary>
        /// Database access for operating modes, including the project and driver existence check.
        /// </summary>
        private readonly IOperatingModeDatabaseService _context;
        /// <summary>
        /// Source and sink of the driver's switches: read to match or set a mode, and written back
        /// after a mode is set.
        /// </summary>
        private readonly ISwitchService _switchService;
        /// <summary>
        /// Only used to look up the "td.mo" property. If it is null, td_mo is null and td.mo is
        /// handled as an ordinary switch.
        /// </summary>
        private readonly IPropertyService _propertyService;
        private readonly ILogger _logger;

        public OperatingModeService(IOperatingModeDatabaseService context, ISwitchService switchService, IPropertyService propertyService, ILogger<OperatingModeService> logger)
        {
            _context = context;
            _switchService = switchService;
            _propertyService = propertyService;
            _logger = logger;
        }

        /// <summary>
        /// Add opmode set for a particular driver
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="driverId">driver id</param>
        /// <param name="operatingModes">set of operating modes to be added</param>
        public void AddDriverOperatingModes(long projectId,
            long driverId,
            IEnumerable<OperatingMode> operatingModes)
        {
            // Existence is checked before the insert, so a missing project or driver throws and
            // nothing is written.
            CheckProjectAndDriverExistence(projectId, driverId);
            _context.InsertOperatingModes(projectId, driverId,
                operatingModes);
        }

        /// <summary>
        /// Get a driver's set of operating modes
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="driverId">driver id</param>
        /// <returns></returns>
        /// <exception cref="ProjectDriverNotFoundException">'ProjectDriverNotFoundException' thrown when project or driver does not exist</exception>
        public IEnumerable<OperatingMode> GetOperatingModes(long projectId, long driverId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);
            return _context.GetOperatingModes(projectId, driverId);
        }

        /// <summary>
        /// Get the driver's currently set operating mod
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="driverId">driver id</param>
        /// <returns>operating mode object</returns>
        public OperatingMode GetCurrentOperatingMode(long projectId, long driverId)
        {
            // Get the connected driver's supported operating modes
            var opModes = GetOperatingModes(projectId, driverId).ToList();
            // No existence check here; GetOperatingModes on the line above has already done it.
            var switches = GetSwitchDictionary(projectId, driverId);

            // If two modes both match the switches, the one that comes earlier in the list
            // returned by the database wins.
            return FindTheMatchingOperatingMode(opModes, switches);
        }

        /// <summary>
        /// Set driver operating mode
        /// </summary>
        /// <param name="projectId">project id</param>
        /// <param name="driverId">driver id</param>
        /// <param name="opModeId">The ID number of the operating mode to be set</param>
        public void SetOperatingMode(long projectId, long driverId, long opModeId)
        {
            CheckProjectAndDriverExistence(projectId, driverId);

            // Get op mode instance from db
            var opMode = _context.GetOperatingMode(projectId, driverId, opModeId);
            if (opMode == null)
            {
                throw new ArgumentException($"Operating mode with Id={opModeId} not found.");
            }
            // Get the op driver's reference switch settings
            var switches = GetSwitchDictionary(projectId, driverId);

            // Looked up before any switch changes. A null result makes SetOperatingModeImpl route
            // td.mo through the switch dictionary.
            var td_mo = _propertyService?.SearchProperty(projectId, driverId, "td.mo");

            // Only changes the Switch objects held in the dictionary. Every switch, changed or
            // not, is then saved by SetSwitches.
            SetOperatingModeImpl(opMode, switches, td_mo);


            // Submit switches back to switch database
            _switchService.SetSwitches(projectId, driverId, switches.Values);
        }

        /// <summary>
        /// Used in the LDI port to get feature availablity for all features.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="driverId"></param>
        /// <returns></returns>
        public IEnumerable<string> GetCurrentOperatingModeFeatures(long projectId, long driverId)
        {
            var opMode = GetCurrentOperatingMode(projectId, driverId);
            // The fallback mode from FindTheMatchingOperatingMode also arrives here, so when
            // nothing matches the features of the first stored mode are used.
            var featureSet = opMode.GetAvailableFeatureRefNames();

            return featureSet;
        }

        /// <summary>
        /// Create a dictionary of the driver's switches keyed by switch name.
        /// </summary>
        /// <param name="projectId"></param>
        /// <param name="driverId"></param>
        /// <returns></returns>
        private Dictionary<string, Switch> GetSwitchDictionary(long projectId, long driverId)
        {
            var temp = _switchService.GetSwitches(projectId, driverId)
            .Select(p => new KeyValuePair<string, Switch>(p.Name, p));

            // Duplicate switch names make this Dictionary constructor throw ArgumentException.
            return new Dictionary<string, Switch>(temp);
        }

        /// <summary>
        /// Scans the modes in list order and returns the first one for which MatchOperatingMode is
        /// true.
        /// </summary>
        public OperatingMode FindTheMatchingOperatingMode(List<OperatingMode> availableOperatingModes, Dictionary<string, Switch> switches)
        {
            // Finally return the op mode that has matching switch settings in DB
            foreach (OperatingMode opMode in availableOperatingModes)
            {
                if (MatchOperatingMode(opMode, switches))
                {
                    return opMode;
                }
            }

            // When nothing matches, a placeholder with Id -1 is returned that borrows the first
            // mode's FeatureSet. With an empty list, the index below throws
            // ArgumentOutOfRangeException instead.
            _logger?.LogError("Unable to find matching Operating Mode");

            // Should not ever come to this point as current method should never be called if there is no selected operating mode
            return new OperatingMode
            {
                Id = -1,
                Name = "illom",
                DisplayName = "Invalid op mode",
                FeatureSet = availableOperatingModes[0].FeatureSet

            };
        }

        /// <summary>
        /// Every reference setting except td.mo must equal the driver's switch value, ignoring
        /// case. A mode with no other reference settings therefore matches any switch state.
        /// </summary>
        private bool MatchOperatingMode(OperatingMode om, Dictionary<string, Switch> switches)
        {
            foreach (var modeRefSwitch in om.GetReferenceSwitchSettings())
            {
                // td.mo never takes part in matching; SetOperatingModeImpl may write its value to
                // a property instead of a switch.
                if (modeRefSwitch.Name != "td.mo")
                {
                    // A reference switch name the driver doesn't have throws KeyNotFoundException.
                    var operatingModeSwitch = switches[modeRefSwitch.Name];

                    var modeRefSwitchValue = modeRefSwitch.Value;
                    // Example: reference "2" against stored "2\|3" compares "2" with the first
                    // segment "2" and matches, while against "3\|2" it fails. A multi-valued
                    // reference is compared with the whole stored string.
                    var operatingModeValue = operatingModeSwitch.Value;

                    // Check if the switch value is multi and modeRef is single.
                    if (!modeRefSwitchValue.Contains('|') && operatingModeValue.Contains('|'))
                    {
                        // Extract the single value from the multi one.
                        operatingModeValue = operatingModeValue.Split('|', StringSplitOptions.RemoveEmptyEntries)[0];
                    }

                    // If any switch setting mismatch then current switches are mismatching with this op mode
                    // Else all switch settings are required on in the db for it to match
                    if (String.Compare(modeRefSwitchValue, operatingModeValue, true) != 0)
                    {
                        // One mismatch is enough to reject the mode.
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Set the switches of driver to the values of desired operatingMode
        /// </summary>
        /// <param name="opMode">Desired operating mode</param>
        /// <param name="switches">Switches of driver to be updated.</param>
        public void SetOperatingModeImpl(OperatingMode opMode, Dictionary<string, Switch> switches, InternalProperty? td_mo)
        {
            // Reference settings are applied in order, so a later setting with the same name
            // overwrites an earlier one.
            foreach (var modeRefSwitch in opMode.GetReferenceSwitchSettings())
            {
                // When the td.mo property was not found, td.mo goes to the else branch and must
                // then exist as a switch.
                if (td_mo != null && modeRefSwitch.Name == "td.mo")
                {
                    // We need to set td_mo directly, because otherwise the driver would re-calculate the opmode-switches after SetSwitches is executed.
                    td_mo.ProgrammingValue = modeRefSwitch.Value;
                }
                else
                {
                    // Throws KeyNotFoundException if the driver has no switch of that name.
                    // Switches changed before the failure stay changed in memory but are not
                    // saved, because SetSwitches is never reached.
                    var operatingModeSwitch = switches[modeRefSwitch.Name];
                    SetSwitchValue(operatingModeSwitch, modeRefSwitch.Value);
                }
            }
        }

        /// <summary>
        /// Keeps a stored multi-instance value multi-instance: reference "2" over stored "1\|4"
        /// becomes "2\|2". A multi-valued reference, or any value over a single stored value, is
        /// written unchanged, so "1\|2" over stored "1" becomes "1\|2".
        /// </summary>
        private void SetSwitchValue(Switch @switch, string value)
        {
            // check if switch in db stores dual instances
            var switchValue = @switch.Value;
            var modeRefSwitchValue = value;

            // Check if the switch value is multi and modeRef is single.
            if (!value.Contains('|') && switchValue.Contains('|'))
            {
                // Duplicate the single value for both instances
                modeRefSwitchValue = value + "|" + value;
            }

            // set value to switch value
            @switch.Value = modeRefSwitchValue;
        }

        /// <summary>
        /// The project is checked first, so when both are missing ProjectNotFoundException is
        /// thrown.
        /// </summary>
        private void CheckProjectAndDriverExistence(long projectId, long driverId)
        {
            var (projectExists, driverExists) = _context.ProjectAndDriverExists(projectId, driverId);
            if (!projectExists)
            {
                throw new ProjectNotFoundException(projectId);
            }
            if (!driverExists)
            {
                throw new ProjectDriverNotFoundException(projectId, driverId);
            }
        }
    }

}
