/*
 * Finds properties and subdevices in an ECG description by their SimpleID, and turns one entered
 * value (an output current or a password) into writes on device-specific properties. The Set and
 * Disable methods read the target property's SimpleMapping as an int and switch on the mapping
 * constants to choose which subdevices and properties to change. All changes are made in place on
 * the passed description objects: format SetValue strings, InternalSkipProgramming flags,
 * subdevice Programming flags and luminaire rework metadata. The boolean results only report
 * whether a mapping was handled. The FitFudan branch uses FindPropertyBySimpleID to locate its PWM
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RentaVik.XmlData;
using RentaVik.Common;
using Syrovio.Encryptor;

namespace SimpleProgrammingTool.Views
{

    /// <summary>
    /// Has no state of its own: every member is static and works only on the objects passed in.
    /// </summary>
    public class DataMapping
    {
        /// <summary>
        /// Returns the first property from any subdevice which property SimpleId
        /// matches the given ID string, null if the SimpleID value
        /// wasn't found on any subdevice.
        /// </summary>
        public static DaliPropertyData FindPropertyBySimpleID(EcgDescriptionData ecgDescription, string sID)
        {
            // Subdevices are scanned in document order and the first match wins; a null
            // ecgDescription or SubDevices throws rather than returning null.
            foreach (SubDeviceData sub in ecgDescription.SubDevices.SubDevice)
            {
                DaliPropertyData prop = sub.Properties.FirstOrDefault(x => Utils.StrCmp(x.SimpleID, sID));
                if (prop != null)
                    return prop;
            }

            return null;
        }

        /// <summary>
        /// Returns all properties from any subdevice which property SimpleId
        /// matches the given ID string, empty list if the SimpleID value
        /// wasn't found on any subdevice.
        /// </summary>
        public static List<DaliPropertyData> FindAllPropertyBySimpleID(EcgDescriptionData ecgDescription, string sID)
        {
            List<DaliPropertyData> foundProperties = new List<DaliPropertyData>();
            foreach (SubDeviceData sub in ecgDescription.SubDevices.SubDevice)
            {
                // Only the first matching property of each subdevice is taken, so the list holds
                // at most one entry per subdevice, in subdevice order.
                DaliPropertyData prop = sub.Properties.FirstOrDefault(x => Utils.StrCmp(x.SimpleID, sID));
                if (prop != null)
                {
                    foundProperties.Add(prop);
                }
            }

            return foundProperties;
        }


        /// <summary>
        /// Returns the first subdevice which holds a property with
        /// the given SimpleID value, null if the value hasn't been
        /// found on any subdevice.
        /// </summary>
        public static SubDeviceData FindSubdeviceBySimpleID(EcgDescriptionData ecgDescription, string sID)
        {
            foreach (SubDeviceData sub in ecgDescription.SubDevices.SubDevice)
            {
                DaliPropertyData prop = sub.Properties.FirstOrDefault(x => Utils.StrCmp(x.SimpleID, sID));
                if (prop != null)
                    return sub;
            }

            return null;
        }
        /// <summary>
        /// Returns all subdevices matching the given simpleId
        /// </summary>
        public static List<SubDeviceData> FindAllSubdeviceBySimpleID(EcgDescriptionData ecgDescription, string sID)
        {
            // Selects subdevices the same way as FindSubdeviceBySimpleID, but keeps every match in
            // document order.
            return ecgDescription.SubDevices.SubDevice.Where(s => s.Properties.Any(x => Utils.StrCmp(x.SimpleID, sID))).ToList();
        }



        /// <summary>
        /// Writes outputCurrent into currentProperty and, depending on its SimpleMapping, derives
        /// dependent PWM values. It returns false for an unknown mapping, for a FitFudan value
        /// above its limit, or for any exception. Writes made before a failure are not undone.
        /// </summary>
        public static bool SetMappedOutputCurrentValue(DaliPropertyData currentProperty, EcgDescriptionData ecgDescription, int outputCurrent, int tuningFactorPercent)
        {
            int mappedPropertyValue = Utils.ParseIntOrZero(currentProperty.SimpleMapping);

            try
            {
                // These two writes happen for every mapping, including Default and unknown ones,
                // before the switch picks any extra work.
                currentProperty.InternalSkipProgramming = false;
                currentProperty.Format.GetFormatBase(0).SetValue = "" + outputCurrent;
                switch (mappedPropertyValue)
                {
                    case SimplePropertiesMappings.Default: //nothing mapped
                        return true;

                    case SimplePropertiesMappings.FitNFC2:
                        {
                            //programming data
                            currentProperty.InternalSkipProgramming = false;
                            currentProperty.Format.GetFormatBase(0).SetValue = "" + outputCurrent;

                            //get needed subdevices and properties
                            SubDeviceData pwmConfig = ecgDescription.GetSubDevice("PwmConfig-0");
                            SubDeviceData pwmOut = ecgDescription.GetSubDevice("PwmOut-0");
                            // ------------
                            DaliPropertyData opCurrentConfig = pwmConfig.GetProperty("PwmConfig-0:DefaultOpCurrent");
                            // A missing PwmOut-0 only skips the PWM update, while a missing
                            // PwmConfig-0 already threw on the line above and ends in the catch.
                            DaliPropertyData pwmPulsWidth = pwmOut?.GetProperty("PwmOut-0:PwmPulsWidth");



                            if (pwmPulsWidth != null)
                            {
                                // Masking with 0x7FFF clears bit 15 of the scale limits, so they
                                // compare with the plain computed PWM value.
                                int opMaxPwm = int.Parse(((ScaleData)pwmOut.GetProperty("PwmOut-0:PwmPulsWidth").GetFormatBase(0)).Max) & 0x7FFF;
                                int opMinPwm = int.Parse(((ScaleData)pwmOut.GetProperty("PwmOut-0:PwmPulsWidth").GetFormatBase(0)).Min) & 0x7FFF;

                                // Example: current 350, opMaxPwm 1000, tuning 100,
                                // DefaultOpCurrent max 700 gives 350*100000/700/100 = 500. A max
                                // of 0 yields infinity, and Convert.ToInt32 throws into the catch.
                                int newOpPwm = Convert.ToInt32((double)outputCurrent * (opMaxPwm * tuningFactorPercent) / Utils.ParseIntOrZero(((ScaleData)opCurrentConfig.GetFormatBase(0)).Max) / 100.0);

                                // Only the lower bound is enforced; the result is not clamped to
                                // opMaxPwm.
                                if (newOpPwm < opMinPwm) newOpPwm = opMinPwm;

                                // Bit 15 is set after clamping, so 500 is written as 33268
                                // (0x81F4).
                                newOpPwm |= 0x8000;

                                pwmPulsWidth.SetScaleSetValue(newOpPwm.ToString(), 0);
                                pwmPulsWidth.InternalSkipProgramming = false;
                            }

                            // --------------
                            opCurrentConfig.SetScaleSetValue(outputCurrent.ToString(), 0);
                            opCurrentConfig.InternalSkipProgramming = false;
                            return true;
                        }

                    case SimplePropertiesMappings.FitNFC3:
                        {
                            //located here because it is a very project-specific mapping
                            SubDeviceData nfc3 = ecgDescription.GetSubDevice("NFC3");
                            // Every lookup in this branch is unguarded: a missing subdevice or
                            // property throws, and the catch returns false.
                            DaliPropertyData configOpCurrent = ecgDescription.GetSubDevice("OTConfig-2").GetProperty("OTConfig-2:DefaultOpCurrent");
                            DaliPropertyData currentOpCurrent = nfc3.GetProperty("NFC3:Current");
                            DaliPropertyData configMaxPWM = nfc3.GetProperty("NFC3:NominalPwmCycle");
                            DaliPropertyData calculatePwm = nfc3.GetProperty("NFC3:PWM-Cycle");

                            // Current scales linearly against NominalPwmCycle, and
                            // tuningFactorPercent is not applied. Example: 350 with nominal 2000
                            // and max 700 gives 1000.
                            int calculatedPwm = Convert.ToInt32((double)outputCurrent * configMaxPWM.GetSetValueInt() / Utils.ParseIntOrZero(configOpCurrent.Format.Scale.First().Max));

                            configOpCurrent.SetScaleSetValue(outputCurrent.ToString(), 0);
                            currentOpCurrent.SetScaleSetValue(outputCurrent.ToString(), 0);
                            calculatePwm.SetScaleSetValue(calculatedPwm.ToString(), 0);

                            // Only configOpCurrent has its skip flag cleared here; the NFC3
                            // properties keep theirs as they were.
                            configOpCurrent.InternalSkipProgramming = false;
                            return true;
                        }

                    case SimplePropertiesMappings.FitFudan:
                        {
                            // Located by SimpleID rather than by subdevice name. If no property
                            // has this ID, pwm1 is null and the next line throws into the catch.
                            DaliPropertyData pwm1 = FindPropertyBySimpleID(ecgDescription, "PWM");

                            double maxPwm = Double.Parse(((ScaleData)pwm1.GetFormatBase(0)).Max);
                            double minPwm = Double.Parse(((ScaleData)pwm1.GetFormatBase(0)).Min);
                            double opCurMaxD = Double.Parse(((ScaleData)currentProperty.GetFormatBase(0)).Max);

                            // Example: max PWM 1000, current 350, tuning 90, max current 700 gives
                            // 1000*350*90/100/700 = 450.
                            double newPwm = maxPwm * outputCurrent;
                            newPwm *= tuningFactorPercent;
                            newPwm /= 100;
                            newPwm /= opCurMaxD;

                            // An overshoot rejects the value instead of clamping it. With tuning
                            // above 100, a current at its own maximum already exceeds maxPwm.
                            if (newPwm > maxPwm)
                                return false;

                            if (newPwm < minPwm)
                                newPwm = minPwm;

                            // The cast truncates toward zero, so 450.9 becomes 450.
                            int newPwmInt = (int)newPwm;

                            pwm1.SetSetValue(newPwmInt.ToString(), 0);

                            currentProperty.SetSetValue(outputCurrent.ToString(), 0);

                            pwm1.InternalSkipProgramming = false;

                            return true;
                        }
                }
                // Reached for mappings without a case, after the SetValue write above has already
                // happened.
                return false;

            }
            catch
            {
                return false;
            }


        }


        /// <summary>
        /// Stores password in pwdProperty in the text form its mapping expects and clears skip
        /// flags where needed. There is no try/catch here, so exceptions reach the caller.
        /// </summary>
        public static bool SetMappedProtectionKey(DaliPropertyData pwdProperty, EcgDescriptionData ecgDescription, uint password)
        {
            int mappedPropertyValue = Utils.ParseIntOrZero(pwdProperty.SimpleMapping);
            // Cleared before the switch, so an unknown mapping leaves the flag false and still
            // returns false.
            pwdProperty.InternalSkipProgramming = false;
            switch (mappedPropertyValue)
            {
                case SimplePasswordMappings.Default:
                case SimplePasswordMappings.MSK:
                    {
                        // X8 pads to eight uppercase hex digits, so 0x1234 becomes "0x00001234".
                        pwdProperty.GetFormatBase(0).SetValue = "0x" + password.ToString("X8");
                        return true;
                    }

                case SimplePasswordMappings.PwmConfig:
                    {
                        // The ?. operator skips a missing subdevice, and the null check skips a
                        // missing property, so only what exists gets its flag cleared.
                        DaliPropertyData property = ecgDescription.GetSubDevice("PwmConfig-0")?.GetProperty("PwmConfig-0:PermUser");
                        if (property != null)
                        {
                            property.InternalSkipProgramming = false;
                        }

                        property = ecgDescription.GetSubDevice("PwmConfig-0")?.GetProperty("PwmConfig-0:PermService");
                        if (property != null)
                        {
                            property.InternalSkipProgramming = false;
                        }

                        pwdProperty.GetFormatBase(0).SetValue = "0x" + password.ToString("X8");
                        return true;
                    }


                case SimplePasswordMappings.OEM:
                    {
                        // OEM uses plain decimal, for example 4660 for 0x1234.
                        pwdProperty.GetFormatBase(0).SetValue = password.ToString();
                        return true;
                    }

                case SimplePasswordMappings.OtConfig:
                    {
                        // The cast keeps only the low 16 bits, so 0x12345 is encrypted as 0x2345.
                        pwdProperty.GetFormatBase(0).SetValue = Pin.Encrypt((ushort)password).ToString();
                        return true;
                    }

            }
            return false;
        }

        /// <summary>
        /// Stops the password from being programmed. Default, MSK and OEM switch off the whole
        /// password subdevice. PwmConfig and OtConfig only flag single properties and leave the
        /// subdevice's Programming setting unchanged.
        /// </summary>
        public static bool DisableProtectionProgramming(DaliPropertyData pwdProperty, SubDeviceData pwdSubdevice, EcgDescriptionData ecgDescription)
        {
            int mappedPropertyValue = Utils.ParseIntOrZero(pwdProperty.SimpleMapping);
            switch (mappedPropertyValue)
            {
                case SimplePasswordMappings.Default:
                case SimplePasswordMappings.MSK:
                    pwdSubdevice.Programming = false;
                    return true;
                case SimplePasswordMappings.PwmConfig:
                    {
                        DaliPropertyData property = ecgDescription.GetSubDevice("PwmConfig-0")?.GetProperty("PwmConfig-0:PermUser");
                        if (property != null)
                        {
                            property.InternalSkipProgramming = true;
                        }

                        property = ecgDescription.GetSubDevice("PwmConfig-0")?.GetProperty("PwmConfig-0:PermService");
                        if (property != null)
                        {
                            property.InternalSkipProgramming = true;
                        }

                        property = ecgDescription.GetSubDevice("PwmConfig-0")?.GetProperty("PwmConfig-0:ServicePwd");
                        if (property != null)
                        {
                            property.InternalSkipProgramming = true;
                        }

                        pwdProperty.InternalSkipProgramming = true;
                        return true;
                    }

                case SimplePasswordMappings.OEM:
                    pwdSubdevice.Programming = false;
                    return true;
                case SimplePasswordMappings.OtConfig:
                    {
                        // Targets OTConfig-0 and leaves pwdProperty itself untouched.
                        DaliPropertyData property = ecgDescription.GetSubDevice("OTConfig-0")?.GetProperty("OTConfig-0:ProgToolPassword");
                        if (property != null)
                            property.InternalSkipProgramming = true;
                        return true;
                    }
            }

            // Unknown mappings change nothing and report false.
            return false;
        }

        /// <summary>
        /// Records the password as the luminaire's rework code and marks it selected. It uses hex
        /// for Default, MSK and PwmConfig and decimal for OtConfig and OEM.
        /// </summary>
        public static bool SetLumReworkData(DaliPropertyData currentProperty, LuminaireDescriptionData lum, uint password)
        {
            int mappedPropertyValue = Utils.ParseIntOrZero(currentProperty.SimpleMapping);

            switch (mappedPropertyValue)
            {
                case SimplePasswordMappings.Default:
                case SimplePasswordMappings.MSK:
                case SimplePasswordMappings.PwmConfig:
                    {
                        lum.MetaData.Rework.code = "0x" + password.ToString("X8");
                        lum.MetaData.Rework.selected = true;
                        return true;
                    }

                case SimplePasswordMappings.OtConfig:
                case SimplePasswordMappings.OEM:
                    {
                        lum.MetaData.Rework.code = password.ToString();
                        lum.MetaData.Rework.selected = true;
                        return true;
                    }

            }
            // Any other mapping leaves Rework unchanged but still returns true.
            return true;
        }
    }

}
