namespace RentaVik.ProgrammingEngines {
    using Common;

    using System;
    using System.Globalization;

    using XmlData;
    using ProgrammingCommon;
using MemoryBanks;
using Syrovio.Encryptor;

/// <summary>
    /// common functions for programming engines
    /// </summary>
    public class ProgrammingEnginesCommon {
        /// <summary>
        /// Converting LSK to MSK
        /// </summary>
        public static void PrepareEcgDescriptionPasswords(EcgDescriptionData EcgData) {
            // PwmConfig drivers get both passwords encrypted in place; a zero password stays zero.
            if (EcgData.GetSubDevice("PwmConfig-0") != null) {
                // PwmConfig
                uint MasterPassword = uint.Parse(EcgData.GetMasterPassword(), NumberStyles.HexNumber);
                uint ServicePassword = uint.Parse(EcgData.GetServicePassword(), NumberStyles.HexNumber);
                if (MasterPassword != 0) {
                    MasterPassword = Pin.EncryptMsk(MasterPassword);
                }

                if (ServicePassword != 0) {
                    ServicePassword = Pin.EncryptMsk(ServicePassword);
                }

                // Written back as eight upper-case hex digits, so 0xABCD becomes "0000ABCD".
                EcgData.SetMasterPassword(MasterPassword.ToString("X8"));
                EcgData.SetServicePassword(ServicePassword.ToString("X8"));
            }

            // This runs after the PwmConfig step, so a driver with both sub-devices passes the
            // already encrypted passwords on to the MSK bank.
            SubDeviceData MemoryBank = EcgData.GetSubDevice("MSK-0");
            if (MemoryBank != null) {
                // When the MSK bank is programmed, the master password is used unchanged as both
                // new and confirm value; otherwise the MSK passwords are invalidated.
                if (MemoryBank.Programming) {
                    // Stay with original MSK
                    uint MasterPassword = uint.Parse(EcgData.GetMasterPassword(), NumberStyles.HexNumber);
                    uint ServicePassword = uint.Parse(EcgData.GetServicePassword(), NumberStyles.HexNumber);

                    EcgData.SetMskNewMasterPasswordAndConfirm(MasterPassword.ToString("X8"));

                    // Calculation for Service Password "confirm" password is done programmatically, the "new" service password will be taken from database/configuration
                    EcgData.GenerateServicePasswordConfirm();
                } else {
                    EcgData.MskInvalidatePasswords();
                }
            }
        }

        public static bool FamilyProgrammingCheck(IFamilyProgramming FamilyEngine,
            LuminaireDescriptionData luminaire,
            System.Collections.Generic.List<Common.EcgIdentification> ConnectedEcgs,
            Action<FamilyProgrammingMessagesContainer> familyFailureAction,
            Action<ProgrammingErrorsEnum, string> criticalErrorAction,
            out LuminaireDescriptionData DestinationEcg) {
            FamilyProgrammingResult fpresult = FamilyProgrammingResult.Unknown;

            LuminaireDescriptionData localEcg = null;
            FamilyProgrammingMessagesContainer FamilyMsg = null;

            // Set before any return so the out value is null on every failure path.
            DestinationEcg = null;

            if (FamilyEngine != null) {
                fpresult = FamilyEngine.FamilyProgrammingSearchAndMap(luminaire, ConnectedEcgs, out localEcg, out FamilyMsg);
            } else {
                // Without an engine the result stays Unknown and ends in the incompatible branch
                // below.
                fpresult = FamilyProgrammingResult.Unknown;
            }

            // Only Compatible returns true and hands out the mapped description.
            if (fpresult == FamilyProgrammingResult.Compatible) {
                DestinationEcg = localEcg;
                return true;
            } else if (fpresult == FamilyProgrammingResult.CompatibleDataError) {
                criticalErrorAction?.Invoke(ProgrammingErrorsEnum.FamilyProgrammingInvalidParameterError, "tFamilyProgrammingInvalidParameter");
                // Only this branch reports the family messages; with no engine they would be null.
                familyFailureAction?.Invoke(FamilyMsg);
                return false;
            } else {
                criticalErrorAction?.Invoke(ProgrammingErrorsEnum.FamilyProgrammingInvalidParameterError, "tMSCBallastInComp");
                return false;
            }
        }

        /// <summary>
        /// The method fix DALI Address (if it is necessary) on the basis of the Wireless Protocol
        /// For NFC, DALI Address 254 means "compare address with address 255"
        /// </summary>
        /// <param name="data">data to fix depending on clear address property</param>
        internal static void FixDaliAddressNfc(LuminaireDescriptionData data) {
            // There's one or more known family
            if (data.IsCloudGenerated()) {
                // Cloud-generated data is treated per ECG and per format: 254 becomes 255, 255
                // becomes 255 or 128 by the clear-address flag, and other values are kept.
                foreach (EcgDescriptionData ecg in data.GetEcgDescriptions()) {
                    if (ecg.DALIProperties != null && ecg.DALIProperties.Properties != null) {
                        DaliPropertyData search = ecg.DALIProperties.FindProperty("Address");
                        if (search != null) {
                            for (int i = 0; i < search.GetFormatCount(); i++) {
                                //254 means "compare adddress with address 255" so let's change it if item setValue is 254
                                if (search.GetSetValueInt(i) == 254) {
                                    search.SetScaleSetValue("255", i);
                                } else if (search.GetSetValueInt(i) == 255) {
                                    if (ecg.MetaData.DALIClearAddress) {
                                        search.SetScaleSetValue("255", i);
                                    } else {
                                        search.SetScaleSetValue("128", i);
                                    }
                                }
                            }
                        }
                    }
                }
            } else {
                // Otherwise only the first ECG is handled, and every format is overwritten with
                // 255 or 128 whatever it held.
                EcgDescriptionData ecg = data.GetFirstEcg();
                if (ecg.DALIProperties != null && ecg.DALIProperties.Properties != null) {
                    DaliPropertyData search = ecg.DALIProperties.FindProperty("Address");

                    if (search != null) {
                        for (int i = 0; i < search.GetFormatCount(); i++) {
                            if (data.GetFirstEcg().MetaData.DALIClearAddress) {
                                search.SetScaleSetValue("255", i);
                            } else {
                                search.SetScaleSetValue("128", i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The method fix DALI Address (if it is necessary) on the basis of the Wire Protocol in case of family programming
        /// For DALI, we must pass the DALI Address command
        /// In the first phase we handle the case stage equals to 4 on FamilyBegin with DALI Address
        /// </summary>
        /// <param name="data">data to fix depending on clear address property</param>
        internal static void FixDaliAddressDali(LuminaireDescriptionData data) {
            foreach (EcgDescriptionData ecg in data.GetEcgDescriptions()) {

                if (ecg.DALIProperties != null && ecg.DALIProperties.Properties != null) {
                    DaliPropertyData search = ecg.DALIProperties.FindProperty("Address");
                    if (search != null) {
                        if (data.IsCloudGenerated()) {
                            // Only format 0 is checked; an address of 255 drops the whole Address
                            // property, so no address command is sent for it.
                            if (search.GetSetValueInt(0) == 255) {
                                ecg.DALIProperties.Properties.Remove(search);
                            } else if (search.GetSetValueInt(0) == 254) {
                                // 254 is turned into 255 for every format, after which it follows
                                // the clear-address path.
                                for (int index = 0; index < search.GetFormatCount(); index++) {//change it in 255 and use normal workflow
                                    search.SetScaleSetValue("255", index);
                                }
                            }
                        } else {//not a family
                            if (ecg.MetaData.DALIClearAddress) {
                                for (int i = 0; i < search.GetFormatCount(); i++) {
                                    search.SetScaleSetValue("255", i);
                                }
                            } else {
                                // Without clear address the Address property is dropped from
                                // non-family data.
                                ecg.DALIProperties.Properties.Remove(search);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The exception method to copy the HoldOnTime value of PortableOD_Gen5 device from LUM to PRG to avoid SetNewValueFromProtocol
        /// or set default value during SearchAndMap operations
        /// </summary>
        /// <param name="source">LUM luminaire source object</param>
        /// <param name="target">PRG luminaire target object</param>
        public static void CopyPowerOnTimeValue(LuminaireDescriptionData source, LuminaireDescriptionData target) {
            DaliPropertyData PwrOnTimeLumExceptionSource = source.SearchForProperty("EOL-0:HoldOnTime");
            DaliPropertyData PwrOnTimePrgExceptionTarget = target.SearchForProperty("EOL-0:HoldOnTime");
            // Nothing is copied unless both luminaires have the HoldOnTime property; only format 0
            // is copied.
            if (PwrOnTimeLumExceptionSource != null && PwrOnTimePrgExceptionTarget != null) {
                PwrOnTimePrgExceptionTarget.SetScaleSetValue(PwrOnTimeLumExceptionSource.GetSetValue(0), 0);
            }
        }
    }//class
}//namespace
