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
        List<EcgMonitoringReadbackBlock> PerformMonitoringDataRead(TagInfoData tag);
        /// <summary>
        /// Returns the combined identity and memory information of the driver found on the tag.
        /// </summary>
        EcgFullInfo DetectEcg(TagInfoData tag);

        void EditMonitorData(TagInfoData tag, byte bank, byte offset, int length, long newData);
        void ResetMonitoringBank(TagInfoData tag, byte bank);

        EcgIdentificationData ReadEcgIdentificationData(TagInfoData tag);
        string ReadLuminaireGtin(TagInfoData tag);
    }
}
