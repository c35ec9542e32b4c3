/*
 * Declares the contract for one NFC programming run: it takes a task configuration, the detected
 * tags and a cancellation token, and returns Continue or End to the caller.
 */
using System.Collections.Generic;
using System.Threading;
using RentaVik.ProgrammingCommon;
using RentaVik.NfcHw;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines {
    internal enum ProgrammingCoreResult {
        Continue,
        End
    }

    interface IProgrammingEngineNfcCore : IProgrammingEngineEvents, Common.ILogger {
        ProgrammingCoreResult SingleProgrammingRun(NfcProgrammingTaskConfiguration taskConfiguration, List<TagInfoData> tagsList, CancellationToken haltRequest);
    }
}
