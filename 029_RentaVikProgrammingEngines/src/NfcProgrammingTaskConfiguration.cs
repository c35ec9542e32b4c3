/*
 * Bundles the settings for one NFC programming task: the luminaire description to write, how many
 * ECGs to expect, antenna power, the hardware interfaces and family engine, unlock options, user
 * role and wait time. GTIN, FwMajor and HwMajor read the description's first ECG and fall back to
 * 0 when the description or that ECG is null.
 */
using RentaVik.Common;
using RentaVik.ProgrammingCommon;
using RentaVik.XmlData;
using RentaVik.NfcHw;

namespace RentaVik.ProgrammingEngines {
    /// <summary>
    /// This class wraps the set of information needed to describe a classical/sensor programming task.
    /// </summary>
    internal class NfcProgrammingTaskConfiguration {
        public XmlData.LuminaireDescriptionData lumDescription;
        public int ExpectedEcgCount;

        public ulong GTIN {
            get {
                ulong? g = lumDescription?.GetFirstEcg()?.GetGTIN();
                return g ?? 0;
            }
        }

        public int FwMajor {
            get {
                int? fw = lumDescription?.GetFirstEcg()?.GetFwMajor();
                return fw ?? 0;
            }
        }

        public int HwMajor {
            get {
                int? hw = lumDescription?.GetFirstEcg()?.GetHwMajor();
                return hw ?? 0;
            }
        }

        public bool SingleProgramming;
        public byte AntennaPower;
        public ProgrammingCommon.NfcSelretecInterface PI;
        public NfcHwInterfaceBase InterfaceInUse;
        public bool UnlockEcg;
        public string UnlockKey;
        public XmlData.ProgrammingRoleEnum UserType;
        public ProgrammingCommon.IFamilyProgramming familyProgrammingEngine;
        public int MaxEcgWaitTime_ms;
        public bool DisablePowerOnCheck;

        public string GetEcgString() {
            // Unlike the properties above, this reads the first ECG with no null checks, so
            // lumDescription must be set and hold an ECG; the firmware and hardware majors are
            // cast to byte before hashing.
            return Common.Utils.GenerateEcgHash(
                    lumDescription.GetFirstEcg().GetGTIN(),
                    (byte)lumDescription.GetFirstEcg().GetFwMajor(),
                    (byte)lumDescription.GetFirstEcg().GetHwMajor()
                );
        }
    }
}//namespace
