using System;
using System.Collections.Generic;
using RentaVik.NfcHw;

using RentaVik.ProgrammingCommon;

namespace RentaVik.ReadbackEngines
{
    /// <summary>
    /// describes the operations that can be performed on an I-515 Memory banks tag of DALI LED Driver
    /// </summary>
    internal interface IReadackCore
    {
        /// <summary>
        /// Reports the read progress of the ongoing tag operation.
        /// </summary>
        event Action<int> UpdateProgress;

        /// <summary>
        /// With skipMonitoring set, the monitoring banks are left out of the result.
        /// </summary>
        EcgReadbackMemorybankStructure PerformDataRead(TagInfoData tag, bool skipMonitoring);
        /// <summary>
        /// Monitoring banks and the luminaire GTIN (memory bank 1) are found through the TOC of an
        /// NFC2 tag; the NFC1 and NFC3 cores have none and keep these defaults.
        /// </summary>
        List<EcgMonitoringReadbackBlock> PerformMonitoringDataRead(TagInfoData tag) => throw new NotSupportedException();
        /// <summary>
        /// Returns the combined identity and memory information of the driver found on the tag.
        /// </summary>
        EcgFullInfo DetectEcg(TagInfoData tag);

        void EditMonitorData(TagInfoData tag, byte bank, byte offset, int length, long newData) => throw new NotSupportedException();
        void ResetMonitoringBank(TagInfoData tag, byte bank) => throw new NotSupportedException();

        EcgIdentificationData ReadEcgIdentificationData(TagInfoData tag);
        string ReadLuminaireGtin(TagInfoData tag) => null;
    }
}
