/*
 * Builds localized diagnostic messages: TranslationHelper fetches a resource string by name,
 * passes it through HttpContextMW.Translate, and fills in format arguments when any are given.
 * Each DiagnosticMsg subclass sets a fixed severity, a numeric MsgId and an untranslated Name in
 * its constructor, translates its Description through that helper, and records the ids of the
 * properties concerned. The Luminaire Info variants follow the general property messages under
 * their own ids and resources.
 */
using System;
using evvito.Middlewares;

namespace evvito.Models
{
    public static class TranslationHelper
    {
        public static string GetResourceString(string resourceName, params object[] args)
        {
            var str = Resources.Resources.ResourceManager.GetString(resourceName);

#pragma warning disable VSTHRD002 // Avoid problematic synchronous waits
            str = HttpContextMW.Translate(str).Result;
#pragma warning restore VSTHRD002 // Avoid problematic synchronous waits

            // Without arguments the translated text is returned as is, so literal braces in it are
            // not parsed; with arguments string.Format fills {0}, {1} and so on, throwing
            // FormatException if the text refers to more items than given.
            if (args.Length == 0)
                return str;
            return string.Format(str, args);
        }
    }
    /// <summary>
    /// Error with MsgId 0; params lets callers pass any number of related property ids, and passing
    /// none yields an empty array.
    /// </summary>
    public class UnexpectedErrorDiagnosticMsg : DiagnosticMsg
    {
        public UnexpectedErrorDiagnosticMsg( params long [] relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 0;
            Name = "Unexpected Error.";
            Description = TranslationHelper.GetResourceString("UnexpectedErrorDescription");
            RelatedProperties = relatedProperty;
        }
    }

    /// <summary>
    /// Error with MsgId 1, tied to exactly one property id.
    /// </summary>
    public class PropertyDoesNotExistDiagnosticMsg : DiagnosticMsg
    {
        public PropertyDoesNotExistDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 1;
            Name = "Property does not exists.";
            Description = TranslationHelper.GetResourceString("PropertyDoesNotExistDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }
    /// <summary>
    /// Error with MsgId 2 for a single property id.
    /// </summary>
    public class InvalidPropertyValueDiagnosticMsg : DiagnosticMsg
    {
        public InvalidPropertyValueDiagnosticMsg( long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 2;
            Name = "Invalid property value.";
            Description = TranslationHelper.GetResourceString("InvalidPropertyValueDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Info with MsgId 3; originalValue and savedValue fill the description in that order, and
    /// savedValue is also kept in SavedValue for callers to read directly.
    /// </summary>
    public class LostPrecisionDiagnosticMsg : DiagnosticMsg
    {
        public string SavedValue { get; set; }

        public LostPrecisionDiagnosticMsg( long relatedProperty, string originalValue, string savedValue)
        {
            SavedValue = savedValue;
            Type = MsgType.Info;
            MsgId = 3;
            Name = "Lost precision for property.";
            Description = TranslationHelper.GetResourceString("LostPrecisionDescription", originalValue, savedValue);
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Info with MsgId 6; ids are unique across these classes but not in declaration order, so a
    /// new message needs an unused number rather than the next one in the file.
    /// </summary>
    public class PropertyTurnedOffDiagnosticMsg:DiagnosticMsg
    {
        public PropertyTurnedOffDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Info;
            MsgId = 6;
            Name = "Property turned Off.";
            Description = TranslationHelper.GetResourceString("PropertyTurnedOffDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Error with MsgId 4; minValue and maxValue arrive as strings and fill the description's first
    /// and second placeholders.
    /// </summary>
    public class MinMaxViolationDiagnosticMsg : DiagnosticMsg
    {
        public MinMaxViolationDiagnosticMsg(long relatedProperty, string minValue, string maxValue)
        {
            Type = MsgType.Error;
            MsgId = 4;
            Name = "Value is not in min max range of the property";
            Description = TranslationHelper.GetResourceString("MinMaxViolationDescription", minValue, maxValue);
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Error with MsgId 5 and the only message here that assigns no RelatedProperties, so that
    /// field keeps whatever DiagnosticMsg initializes it to.
    /// </summary>
    public class DriverMissingDiagnosticMsg : DiagnosticMsg
    {
        public DriverMissingDiagnosticMsg()
        {
            Type = MsgType.Error;
            MsgId = 5;
            Name = "Missing driver";
            Description = TranslationHelper.GetResourceString("DriverMissingDescription");
        }
    }

    /// <summary>
    /// Error with MsgId 7; same shape as the general unexpected error but with its own description
    /// resource.
    /// </summary>
    public class LumInfoUnexpectedErrorDiagnosticMsg : DiagnosticMsg
    {
        public LumInfoUnexpectedErrorDiagnosticMsg(params long[] relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 7;
            Name = "Unexpected Error.";
            Description = TranslationHelper.GetResourceString("LumInfoUnexpectedErrorDescription");
            RelatedProperties = relatedProperty;
        }
    }

    /// <summary>
    /// Error with MsgId 8 for one Luminaire Info property id.
    /// </summary>
    public class LumInfoPropertyDoesNotExistDiagnosticMsg : DiagnosticMsg
    {
        public LumInfoPropertyDoesNotExistDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 8;
            Name = "Luminaire Info property does not exists.";
            Description = TranslationHelper.GetResourceString("LumInfoPropertyDoesNotExistDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }
    /// <summary>
    /// Error with MsgId 9 for one property id.
    /// </summary>
    public class LumInfoInvalidPropertyValueDiagnosticMsg : DiagnosticMsg
    {
        public LumInfoInvalidPropertyValueDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 9;
            Name = "Invalid Luminaire Info property value.";
            Description = TranslationHelper.GetResourceString("LumInfoInvalidPropertyValueDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Unlike the general lost-precision message this one is a Warning, with MsgId 10; the two
    /// values fill the description in the same order.
    /// </summary>
    public class LumInfoLostPrecisionDiagnosticMsg : DiagnosticMsg
    {
        public string SavedValue { get; set; }

        public LumInfoLostPrecisionDiagnosticMsg(long relatedProperty, string originalValue, string savedValue)
        {
            SavedValue = savedValue;
            Type = MsgType.Warning;
            MsgId = 10;
            Name = "Lost precision for Luminaire Info property.";
            Description = TranslationHelper.GetResourceString("LumInfoLostPrecisionDescription", originalValue, savedValue);
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Info with MsgId 11 for one property id.
    /// </summary>
    public class LumInfoPropertyTurnedOffDiagnosticMsg : DiagnosticMsg
    {
        public LumInfoPropertyTurnedOffDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Info;
            MsgId = 11;
            Name = "Luminaire Info property turned Off.";
            Description = TranslationHelper.GetResourceString("LumInfoPropertyTurnedOffDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Warning with MsgId 12; from here on Name is an identifier-style string rather than a
    /// sentence.
    /// </summary>
    public class DeviceNotProtectedDiagnosticMsg : DiagnosticMsg
    {
        public DeviceNotProtectedDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Warning;
            MsgId = 12;
            Name = "DeviceNotProtected";
            Description = TranslationHelper.GetResourceString("DeviceNotProtectedDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Error with MsgId 13 for one property id.
    /// </summary>
    public class KeySetButDisabledDiagnosticMsg : DiagnosticMsg
    {
        public KeySetButDisabledDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 13;
            Name = "KeySetButDisabled";
            Description = TranslationHelper.GetResourceString("KeySetButDisabledDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Error with MsgId 14 for one property id.
    /// </summary>
    public class MasterServiceKeyMustBeDifferentDiagnosticMsg : DiagnosticMsg
    {
        public MasterServiceKeyMustBeDifferentDiagnosticMsg(long relatedProperty)
        {
            Type = MsgType.Error;
            MsgId = 14;
            Name = "MasterServiceKeyMustBeDifferent";
            Description = TranslationHelper.GetResourceString("MasterServiceKeyMustBeDifferentDescription");
            RelatedProperties = new long[] { relatedProperty };
        }
    }

    /// <summary>
    /// Warning with MsgId 15; params allows several related property ids or none.
    /// </summary>
    public class TuningFactorInconsistencyDiagnosticMsg: DiagnosticMsg
    {
        public TuningFactorInconsistencyDiagnosticMsg(params long[] relatedProperty)
        {
            Type = MsgType.Warning;
            MsgId = 15;
            Name = "TuningFactorInconsistency";
            Description = TranslationHelper.GetResourceString("TuningFactorInconsistencyDescription");
            RelatedProperties = relatedProperty;
        }
    }

    /// <summary>
    /// Warning with MsgId 16; its Name differs from the class name.
    /// </summary>
    public class SoftSwitchOffInconsistentState:DiagnosticMsg
    {
        public SoftSwitchOffInconsistentState(params long[] relatedProperty)
        {
            Type = MsgType.Warning;
            MsgId = 16;
            Name = "SoftSwitchOffInconsistency";
            Description = TranslationHelper.GetResourceString("SoftSwitchOffInconsistencyDescription");
            RelatedProperties = relatedProperty;
        }
    }

    /// <summary>
    /// Error with MsgId 17; takes a plain array rather than params, so callers must build it, and
    /// the array is stored by reference, not copied.
    /// </summary>
    public class MainsDimVoltageError : DiagnosticMsg
    {
        public MainsDimVoltageError(long[] relatedProperties)
        {
            Type = MsgType.Error;
            MsgId = 17;
            Name = "MainsDimVoltageError";
            Description = TranslationHelper.GetResourceString("MainsDimVoltageErrorDescription");
            RelatedProperties = relatedProperties;
        }
    }

    /// <summary>
    /// Error with MsgId 18, with the same array handling as MainsDimVoltageError.
    /// </summary>
    public class MainsDimLevelError : DiagnosticMsg
    {
        public MainsDimLevelError(long[] relatedProperties)
        {
            Type = MsgType.Error;
            MsgId = 18;
            Name = "MainsDimLevelError";
            Description = TranslationHelper.GetResourceString("MainsDimLevelErrorDescription");
            RelatedProperties = relatedProperties;
        }
    }
}
