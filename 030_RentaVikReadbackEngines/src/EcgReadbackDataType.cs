using System;

namespace RentaVik.ReadbackEngines
{
    /// <summary>Indicates the thread that read the ECG data</summary>
    [Flags]
    internal enum EcgReadbackDataType
    {
        /// <summary>
        /// The values are implicit 0 to 5, so as flags they overlap (NFC3 equals DALI | NFC2).
        /// Compare them for equality, not as bit masks.
        /// </summary>
        Unknown,
        DALI,
        NFC1,
        NFC2,
        NFC3,
        OSRSER
    }
}
