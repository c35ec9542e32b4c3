/*
 * Captures the GTIN, firmware major, hardware major and model ID of a ProgrammedEcgResult and
 * overrides equality so fingerprints with all four values equal match as one gear.
 */
using System;

namespace RentaVik.ResultsManager
{
    /// <summary>
    /// Class to uniquely identify a gear.
    /// </summary>
    internal class EcgFingerprint
    {
        public UInt64 GTIN;
        public int FwMajor;
        public int HwMajor;
        public int ModelID;

        /// <summary>
        /// Constructor of EcgFingerprint
        /// </summary>
        /// <param name="ecg"> ECG to fingerprintify</param>
        public EcgFingerprint(ProgrammedEcgResult ecg)
        {
            GTIN = ecg.GTIN;
            FwMajor = ecg.FwMajor;
            HwMajor = ecg.HwMajor;
            ModelID = ecg.ModelID;
        }

        public override bool Equals(object obj)
        {
            EcgFingerprint o = (EcgFingerprint)obj;
            return o.GTIN.Equals(GTIN) && o.FwMajor.Equals(FwMajor) && o.HwMajor.Equals(HwMajor) && o.ModelID.Equals(ModelID);
        }

        public override int GetHashCode()
        {
            // Hashes the four values joined as text, so FwMajor 1 with HwMajor 23 and FwMajor 12
            // with HwMajor 3 share a hash, but Equals still tells them apart.
            return (">" + GTIN + FwMajor + HwMajor + ModelID).GetHashCode();
        }
    }
}
