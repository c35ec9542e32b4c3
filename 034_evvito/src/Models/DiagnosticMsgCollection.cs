/*
 * Defines one message class per diagnostic condition, each a subclass of DiagnosticMsg whose
 * constructor fills in the whole message at once. A constructor sets the severity (MsgType.Error
 * or MsgType.Warning), a fixed numeric MsgId, a Name, a Description and usually the ids of the
 * properties the message refers to. Most descriptions come from
 * TranslationHelper.GetResourceString, keyed by the class name plus "Description", with
 * constructor arguments passed along as values for the localized text. A few classes take
 * ready-made text instead, and FamilyMappingMsg lets the caller choose the severity and name. The
 * MsgId values assigned in this file are distinct from one another, and the related-property
 * arrays are stored as the caller's array reference, not a copy.
 */
using System;
using System.Runtime.CompilerServices;

namespace evvito.Models;

public class ThermalProtectionTemperatureError : DiagnosticMsg
{
    public ThermalProtectionTemperatureError(long[] relatedProperties)
    {
        // Severity and id are fixed per class, so code that filters or groups diagnostics can rely
        // on MsgId 19 always meaning this condition at error level.
        Type = MsgType.Error;
        MsgId = 19;
        Name = "ThermalProtectionTemperatureError";
        Description = TranslationHelper.GetResourceString("ThermalProtectionTemperatureErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class ThermalProtectionShutDownTemperatureError : DiagnosticMsg
{
    public ThermalProtectionShutDownTemperatureError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 20;
        Name = "ThermalProtectionShutDownTemperatureError";
        Description = TranslationHelper.GetResourceString("ThermalProtectionShutDownTemperatureErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class ThermalProtectionResistanceError : DiagnosticMsg
{
    public ThermalProtectionResistanceError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 21;
        Name = "ThermalProtectionResistanceError";
        Description = TranslationHelper.GetResourceString("ThermalProtectionResistanceErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class ThermalProtectionShutDownResistanceError : DiagnosticMsg
{
    public ThermalProtectionShutDownResistanceError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 22;
        Name = "ThermalProtectionShutDownResistanceError";
        Description = TranslationHelper.GetResourceString("ThermalProtectionShutDownResistanceErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class PhysMinDimLevelValidationWarning : DiagnosticMsg
{
    /// <summary>
    /// The params array means the caller may list property ids inline or pass none at all, in which
    /// case RelatedProperties becomes an empty array rather than null.
    /// </summary>
    public PhysMinDimLevelValidationWarning(double minLevel, params long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 23;
        Name = "PhysMinDimLevelValidationWarning";
        // The minimum level is passed as a value for the localized text, so the resource string is
        // expected to contain a placeholder for it.
        Description = TranslationHelper.GetResourceString("PhysMinDimLevelValidationWarningDescription", minLevel);
        RelatedProperties = relatedProperties;
    }
}

public class MinDimLevelGreaterPhysMinValidationWarning : DiagnosticMsg
{
    public MinDimLevelGreaterPhysMinValidationWarning(double physMin, double curMin, double recMin, params long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 67;
        Name = "MinDimLevelGreaterPhysMinValidationWarning";
        // The wording depends on whether a recommended minimum above the physical minimum exists:
        // physMin 1, curMin 0.5, recMin 3 takes the first text with all three numbers, while
        // recMin 1 (not above 1) takes the second text, which mentions only the current and
        // physical minimums.
        if (recMin > physMin)
        {
            Description = TranslationHelper.GetResourceString("MinDimLevelGreaterPhysMinValidationWarningDescription1", curMin, physMin, recMin);
        }
        else
        {
            Description = TranslationHelper.GetResourceString("MinDimLevelGreaterPhysMinValidationWarningDescription2", curMin, physMin);
        }
        // Assigned after the branch so both wordings carry the same related properties.
        RelatedProperties = relatedProperties;
    }
}

public class DimLevelValidationWarning : DiagnosticMsg
{
    public DimLevelValidationWarning(double minLevel, long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 24;
        Name = "DimLevelValidationWarning";
        Description = TranslationHelper.GetResourceString("DimLevelValidationWarningDescription", minLevel);
        RelatedProperties = relatedProperties;
    }
}

public class MinLargerThanMaxError : DiagnosticMsg
{
    public MinLargerThanMaxError(string max, long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 25;
        Name = "MinLargerThanMaxError";
        // The maximum arrives already formatted as a string, so the caller decides its number
        // format and unit before the message is built.
        Description = TranslationHelper.GetResourceString("MinLargerThanMaxErrorDescription", max);
        RelatedProperties = relatedProperties;
    }
}

public class DaliPropertyOutOfRangeWarning : DiagnosticMsg
{
    /// <summary>
    /// Minimum and maximum are strings, so they are inserted as the caller formatted them; the
    /// params ids follow so the range comes first at the call site.
    /// </summary>
    public DaliPropertyOutOfRangeWarning(string min, string max, params long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 34;
        Name = "DaliPropertyOutOfRangeWarning";
        Description = TranslationHelper.GetResourceString("DaliPropertyOutOfRangeWarningDescription", min, max);
        RelatedProperties = relatedProperties;
    }
}

public class DaliMinGreaterMaxLevelError : DiagnosticMsg
{
    public DaliMinGreaterMaxLevelError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 35;
        Name = "DaliMinGreaterMaxLevelError";
        Description = TranslationHelper.GetResourceString("DaliMinGreaterMaxLevelErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class MonotonicIncreasingError : DiagnosticMsg
{
    public MonotonicIncreasingError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 27;
        Name = "MonotonicIncreasingError";
        Description = TranslationHelper.GetResourceString("MonotonicIncreasingErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class MonotonicDecreasingError : DiagnosticMsg
{
    public MonotonicDecreasingError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 52;
        Name = "MonotonicDecreasingError";
        Description = TranslationHelper.GetResourceString("MonotonicDecreasingErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class AstroDimTimeError : DiagnosticMsg
{
    public AstroDimTimeError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 28;
        Name = "AstroDimTimeError";
        Description = TranslationHelper.GetResourceString("AstroDimTimeErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class HWAllocationError : DiagnosticMsg
{
    public HWAllocationError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 29;
        Name = "HWAllocationError";
        Description = TranslationHelper.GetResourceString("HWAllocationErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class FeatureNotFoundError : DiagnosticMsg
{
    public FeatureNotFoundError(string feature)
    {
        Type = MsgType.Error;
        MsgId = 30;
        Name = "FeatureNotFoundError";
        Description = TranslationHelper.GetResourceString("FeatureNotFoundErrorDescription", feature);
        // The message concerns a feature, not a property, so it points at no property; an empty
        // array is used instead of leaving the field unset.
        RelatedProperties = new long[0];
    }
}

public class PartialProgrammingMinSelectionError : DiagnosticMsg
{
    public PartialProgrammingMinSelectionError()
    {
        Type = MsgType.Error;
        MsgId = 31;
        Name = "PartialProgrammingMinSelectionError";
        Description = TranslationHelper.GetResourceString("PartialProgrammingMinSelectionErrorDescription");
        // No parameters are taken, so the message always reads the same and refers to no property.
        RelatedProperties = new long[0];
    }
}

public class InvalidEnumValueError : DiagnosticMsg
{
    public InvalidEnumValueError(long relatedProperty, string value, string name)
    {
        Type = MsgType.Error;
        MsgId = 32;
        Name = "InvalidEnumValueError";
        // The offending value is passed first and the property name second, matching the order of
        // placeholders in the resource text.
        Description = TranslationHelper.GetResourceString("InvalidEnumValueErrorDescription", value, name);
        // Wraps the single property id in a one-element array so consumers handle every message's
        // related properties the same way.
        RelatedProperties = new long[]
        {
                relatedProperty
        };
    }
}

public class RatedCurrentWarning : DiagnosticMsg
{
    /// <summary>
    /// Unlike DaliPropertyOutOfRangeWarning, the related ids come first and the range bounds
    /// second, so callers must not swap the argument order between the two classes.
    /// </summary>
    public RatedCurrentWarning(long[] relatedProperties, string min, string max)
    {
        Type = MsgType.Warning;
        MsgId = 33;
        Name = "RatedCurrentWarning";
        Description = TranslationHelper.GetResourceString("RatedCurrentWarningDescription", min, max);
        RelatedProperties = relatedProperties;
    }
}

public class MissingLedModuleAssignment : DiagnosticMsg
{
    public MissingLedModuleAssignment(long relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 36;
        Name = "MissingLedModuleAssignment";
        Description = TranslationHelper.GetResourceString("MissingLedModuleAssignmentDescription");
        RelatedProperties = new long[] { relatedProperty };
    }
}

public class LedModuleNotFound : DiagnosticMsg
{
    public LedModuleNotFound(string msg, long relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 39;
        Name = "LedModuleNotFound";
        // The text is taken as given rather than looked up, so the caller is responsible for
        // providing localized wording.
        Description = msg;
        RelatedProperties = new long[] { relatedProperty };
    }
}

public class FailedTWCalculation : DiagnosticMsg
{
    public FailedTWCalculation()
    {
        Type = MsgType.Error;
        MsgId = 46;
        Name = "FailedTWCalculation";
        // RelatedProperties is not assigned here, so it keeps whatever default DiagnosticMsg gives
        // it; the same holds for the other constructors below that omit it.
        Description = TranslationHelper.GetResourceString("FailedTWCalculationDescription");
    }
}

public class FamilyFeatureCannotBeMapped : DiagnosticMsg
{
    public FamilyFeatureCannotBeMapped(string feature)
    {
        Type = MsgType.Error;
        MsgId = 37;
        Name = "FamilyFeatureCannotBeMapped";
        Description = TranslationHelper.GetResourceString("FamilyFeatureCannotBeMappedDescription", feature);
    }
}

public class FamilyOperatingModeNotSupported : DiagnosticMsg
{
    public FamilyOperatingModeNotSupported(string opMode)
    {
        Type = MsgType.Error;
        MsgId = 38;
        Name = "FamilyOperatingModeNotSupported";
        Description = TranslationHelper.GetResourceString("FamilyOperatingModeNotSupportedDescription", opMode);
    }
}

public class FamilyEnumValueBestMatch : DiagnosticMsg
{
    public FamilyEnumValueBestMatch(string propName, string destValue, string value)
    {
        // A best match is only a warning because a substitute value was found; the no-match case
        // that follows is an error.
        Type = MsgType.Warning;
        MsgId = 42;
        Name = "FamilyEnumValueBestMatch";
        // The values go in the order destValue, propName, value, which differs from the parameter
        // order, so the resource text's placeholders follow this order.
        Description = TranslationHelper.GetResourceString("FamilyEnumValueBestMatchDescription", destValue, propName, value);
    }
}

public class FamilyEnumValueNoMatch : DiagnosticMsg
{
    public FamilyEnumValueNoMatch(string propName, string destValue)
    {
        Type = MsgType.Error;
        MsgId = 43;
        Name = "FamilyEnumValueNoMatch";
        Description = TranslationHelper.GetResourceString("FamilyEnumValueNoMatchDescription", destValue, propName);
    }
}

public class LockProgrammingWarning : DiagnosticMsg
{
    public LockProgrammingWarning(string feature)
    {
        Type = MsgType.Warning;
        MsgId = 40;
        // Name is "ProgrammingLock" rather than the class name, so anything that matches messages
        // by Name must use this string.
        Name = "ProgrammingLock";
        Description = TranslationHelper.GetResourceString("LockProgrammingWarningDescription", feature);
    }
}

public class DxPSUDisabledWarning : DiagnosticMsg
{
    public DxPSUDisabledWarning(long relatedProperty)
    {
        Type = MsgType.Warning;
        MsgId = 41;
        Name = "DxPSUDisabledWarning";
        Description = TranslationHelper.GetResourceString("DxPSUDisabledWarningDescription");
        RelatedProperties = new long[] { relatedProperty };
    }
}

public class SamePasswordForAllDriversRequired : DiagnosticMsg
{
    public SamePasswordForAllDriversRequired()
    {
        Type = MsgType.Error;
        MsgId = 44;
        Name = "SamePasswordForAllDriversRequired";
        Description = TranslationHelper.GetResourceString("SamePasswordForAllDriversRequiredDescription");
        RelatedProperties = new long[0];
    }
}

public class EncryptedKeyError : DiagnosticMsg
{
    public EncryptedKeyError(string key, long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 45;
        Name = "EncryptedKeyError";
        Description = TranslationHelper.GetResourceString("EncryptedKeyErrorDescription", key);
        RelatedProperties = relatedProperties;
    }
}

public class InvalidEnumValueDiagnosticMsg : DiagnosticMsg
{
    public InvalidEnumValueDiagnosticMsg(long relatedProperty, string programmingValue)
    {
        Type = MsgType.Error;
        MsgId = 47;
        // Name here is a readable phrase, not an identifier, unlike most classes in this file.
        Name = "Invalid enum property value";
        Description = TranslationHelper.GetResourceString("InvalidEnumValueDiagnosticMsgDescription", programmingValue);
        RelatedProperties = new long[] { relatedProperty };
    }
}

public class MaxJoinedCurrentError : DiagnosticMsg
{
    /// <summary>
    /// The parameter is an array despite its singular name and is stored as is; maxCurrent is the
    /// only value inserted into the text.
    /// </summary>
    public MaxJoinedCurrentError(long[] relatedProperty, int maxCurrent)
    {
        Type = MsgType.Error;
        MsgId = 48;
        Name = "MaxJoinedCurrentError";
        Description = TranslationHelper.GetResourceString("MaxJoinedCurrentErrorDescription", maxCurrent);
        RelatedProperties = relatedProperty;
    }
}

public class PhysicalColorTempMinMaxError : DiagnosticMsg
{
    public PhysicalColorTempMinMaxError(long[] relatedProperty, long min, long max)
    {
        Type = MsgType.Error;
        MsgId = 49;
        Name = "PhysicalColorTempMinMaxError";
        // Both bounds are passed as whole numbers, so the text shows them without decimals.
        Description = TranslationHelper.GetResourceString("PhysicalColorTempMinMaxErrorDescription", min, max);
        RelatedProperties = relatedProperty;
    }
}

public class PhysicalColorTempMinMaxWarning : DiagnosticMsg
{
    public PhysicalColorTempMinMaxWarning(long[] relatedProperty, long min, long max)
    {
        Type = MsgType.Warning;
        MsgId = 50;
        Name = "PhysicalColorTempMinMaxWarning";
        Description = TranslationHelper.GetResourceString("PhysicalColorTempMinMaxWarningDescription", min, max);
        RelatedProperties = relatedProperty;
    }
}

public class DaliAddressWarning : DiagnosticMsg
{
    public DaliAddressWarning(long[] relatedProperty)
    {
        Type = MsgType.Warning;
        MsgId = 51;
        Name = "DaliAddressWarning";
        Description = TranslationHelper.GetResourceString("DaliAddressWarningDescription");
        RelatedProperties = relatedProperty;
    }
}

public class DaliAddressError : DiagnosticMsg
{
    public DaliAddressError(long[] relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 57;
        Name = "DaliAddressError";
        Description = TranslationHelper.GetResourceString("DaliAddressErrorDescription");
        RelatedProperties = relatedProperty;
    }
}

public class DaliAddressEnebledError : DiagnosticMsg
{
    public DaliAddressEnebledError(long[] relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 62;
        Name = "DaliAddressEnebledError";
        Description = TranslationHelper.GetResourceString("DaliAddressEnebledErrorDescription");
        RelatedProperties = relatedProperty;
    }
}

public class Dim2DarkWarning : DiagnosticMsg
{
    public Dim2DarkWarning(long[] relatedProperty)
    {
        Type = MsgType.Warning;
        MsgId = 53;
        Name = "Dim2DarkWarning";
        Description = TranslationHelper.GetResourceString("Dim2DarkWarningDescription");
        RelatedProperties = relatedProperty;
    }
}

public class CoinModularityError : DiagnosticMsg
{
    public CoinModularityError(long[] relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 54;
        Name = "CoinModularityError";
        Description = TranslationHelper.GetResourceString("CoinModularityErrorDescription");
        RelatedProperties = relatedProperty;
    }
}

public class IllegalOpModeError : DiagnosticMsg
{
    public IllegalOpModeError()
    {
        Type = MsgType.Error;
        MsgId = 55;
        // Name is set to "Operating Mode", a display label rather than the class name.
        Name = "Operating Mode";
        Description = TranslationHelper.GetResourceString("IllegalOpModeErrorDescription");
    }
}

public class RgbwColorError : DiagnosticMsg
{
    public RgbwColorError(string errMsg, long relatedProperty)
    {
        Type = MsgType.Error;
        MsgId = 56;
        Name = "RgbwColorError";
        // As with LedModuleNotFound, the caller supplies the finished text and a single related
        // property id.
        Description = errMsg;
        RelatedProperties = new long[] { relatedProperty };
    }
}

public class DgPermShutdownError : DiagnosticMsg
{
    public DgPermShutdownError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 58;
        Name = "DgPermShutdownError";
        Description = TranslationHelper.GetResourceString("DgPermShutdownErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class DgPermShutdownEmergencyError : DiagnosticMsg
{
    public DgPermShutdownEmergencyError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 60;
        Name = "DgPermShutdownEmergencyError";
        Description = TranslationHelper.GetResourceString("DgPermShutdownEmergencyErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class DgPermShutdownWarning : DiagnosticMsg
{
    public DgPermShutdownWarning(long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 59;
        Name = "DgPermShutdownWarning";
        Description = TranslationHelper.GetResourceString("DgPermShutdownWarningDescription");
        RelatedProperties = relatedProperties;
    }
}

public class LampFailureMaskWarning : DiagnosticMsg
{
    public LampFailureMaskWarning(long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 61;
        Name = "LampFailureMaskWarning";
        Description = TranslationHelper.GetResourceString("LampFailureMaskWarningDescription");
        RelatedProperties = relatedProperties;
    }
}

public class FamilyMappingMsg : DiagnosticMsg
{
    /// <summary>
    /// Every family-mapping message shares MsgId 63 regardless of the severity or name passed in,
    /// so consumers must use Type and Name, not the id, to tell them apart.
    /// </summary>
    public FamilyMappingMsg(MsgType type, string name, string description)
    {
        Type = type;
        MsgId = 63;
        Name = name;
        Description = description;
    }
}

public class AstroSubmodeInstanceError : DiagnosticMsg
{
    public AstroSubmodeInstanceError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 64;
        Name = "AstroSubmodeInstanceError";
        Description = TranslationHelper.GetResourceString("AstroSubmodeInstanceErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class AstroCh2SubmodeError : DiagnosticMsg
{
    public AstroCh2SubmodeError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 65;
        Name = "AstroCh2SubmodeError";
        Description = TranslationHelper.GetResourceString("AstroCh2SubmodeErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class AstroSubmodeError : DiagnosticMsg
{
    public AstroSubmodeError(long[] relatedProperties)
    {
        Type = MsgType.Error;
        MsgId = 68;
        Name = "AstroSubmodeError";
        Description = TranslationHelper.GetResourceString("AstroSubmodeErrorDescription");
        RelatedProperties = relatedProperties;
    }
}

public class EmergencyLockdaliWarning : DiagnosticMsg
{
    public EmergencyLockdaliWarning(long[] relatedProperties)
    {
        Type = MsgType.Warning;
        MsgId = 66;
        Name = "EmergencyLockdaliWarning";
        Description = TranslationHelper.GetResourceString("EmergencyLockdaliWarningDescription");
        RelatedProperties = relatedProperties;
    }
}



public class AdjustableDimXYWarning : DiagnosticMsg
{
    public AdjustableDimXYWarning(long[] relatedProperty)
    {
        Type = MsgType.Warning;
        MsgId = 69;
        Name = "AdjustableDimXYWarning";
        Description = TranslationHelper.GetResourceString("AdjustableDimXYWarningDescription");
        RelatedProperties = relatedProperty;
    }
}

public class AdjustableDimOnOffError : DiagnosticMsg
{
    public AdjustableDimOnOffError(long[] relatedProperty, string msg)
    {
        Type = MsgType.Error;
        MsgId = 70;
        Name = "AdjustableDimOnOffError";
        // The caller supplies the finished error text; only the id and severity are fixed by this
        // class.
        Description = msg;
        RelatedProperties = relatedProperty;
    }
}
