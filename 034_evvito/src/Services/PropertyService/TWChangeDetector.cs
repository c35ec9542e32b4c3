using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using evvito.Models;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.TWService;

namespace evvito.Services.PropertyService
{
    /// <summary>
    /// Collects the changes of one batch and decides afterwards whether the TW module needs init,
    /// recalculation, or both.
    /// </summary>
    public class TWChangeDetector
    {
        public enum ChangeType
        {
            Nothing = 0, 
            InitModule = 1, 
            RecalculationRequierd = 2, 
            InitAndRecalculate = 3
        }

        /// <summary>
        /// This class watchs input properties of TW calculation for change. On demand it runs init of TW-Module or/and
        /// TW-Calculations. Therefore it just checks properties regardless the order of property setting 
        /// (Wanted property A first, then Serial or the other way around). The detector is feeded by the changes.
        /// Just create new one for each watch loop.
        /// </summary>
        public TWChangeDetector()
        {
        }

        /// <summary>
        /// Decides what to do with TW.
        /// If the module has been changed TW Init has to be called by the caller.
        /// If a TW relevant Property has been changed a recalculation needs to be called.
        /// If both happened and a valid module is assigned, init and recalculation have to be called.
        /// </summary>
        public ChangeType TWHandling
        {
            get
            {
                if (NewModuleAssigend && !RecalculationRequired)
                {
                    return ChangeType.InitModule;
                }
                
                if (!NewModuleAssigend && RecalculationRequired)
                {
                    return ChangeType.RecalculationRequierd;
                }

                // Both flags set with a module id of 0 or less set in this batch gives Nothing, so
                // no recalculation runs without a valid module. A batch that leaves the module id
                // alone (null) keeps the driver's module.
                if (NewModuleAssigend && RecalculationRequired && _baseModuleId is null or > 0)
                {
                    return ChangeType.InitAndRecalculate;
                }

                return ChangeType.Nothing;
            }
        }
        
        /// <summary>
        /// If a new Module is assigned return true, else false.
        /// </summary>
        private bool NewModuleAssigend { get; set; }

        /// <summary>
        /// True if if a TW relevant Property has been changed a recalculation needs to be called.
        /// Else false.
        /// </summary>
        private bool RecalculationRequired { get; set; }

        private static List<string> _twInputProperties = new List<string>()
        {
            "cur.0", // kelvin
            "cur.1", // poser(%)
            "led.tc", // Color Temp Cool 
            "led.tw", // Color Temp Warm  
            "led.ta"  // Color Temp Ambi
        };

        private long? _baseModuleId;
        private long _serial;

        /// <summary>
        /// Watches out for properties that change via property change watcher
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        public void CheckForTWRelatedChanges(string propertyName, string oldValue, string newValue)
        {
            // Case 1: Module is being assigend 
            if (propertyName == "led.id" && oldValue != newValue)
            {
                _baseModuleId = long.Parse(newValue);
                NewModuleAssigend = _baseModuleId > 0;
                // A new module resets the serial to 1 until "led.ser" is also set in the batch.
                _serial = 1;
            }

            // Case 2: Serial has been set
            if (propertyName == "led.ser" && oldValue != newValue)
            {
                _serial = long.Parse(newValue);
                // Any serial change counts as a module assignment, even when no module id changed.
                NewModuleAssigend = true;
            }

            if (_twInputProperties.Contains(propertyName))
            {
                RecalculationRequired = true;
                // Dictionary.Add throws if the same input is set twice in a batch; old values must
                // parse as invariant-culture numbers.
                OldTWInputValues.Add(propertyName, double.Parse(oldValue, CultureInfo.InvariantCulture));
            }
        }

        public Dictionary<string,double> OldTWInputValues { get; } = new Dictionary<string, double>(5);
    }
}
