using System;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Used to categotize the different answers provided by the DALI dsevices connected to the Magic
    /// </summary>
    public enum DaliAnswerType
    {
        /// <summary>
        /// Upon valid answer
        /// </summary>
        Valid = 2,
        /// <summary>
        /// If there is no answer within the ttfr (11ms)
        /// </summary>
        Timeout = 3,
        /// <summary>
        /// If we received anything that is not a true answer from a device (corrupted, too long single wire pin held, too long bus idle, etc).
        /// </summary>
        Invalid = 4,
        /// <summary>
        /// The Command was aborted before or while it was in execution.
        /// </summary>
        StartCancel = 200,
        /// <summary>
        /// the command is not supported by the hardware.
        /// </summary>
        NotSupported = 201,
        /// <summary>
        /// A Simulated Answer.
        /// </summary>
        Simulation = 255,

        // Names the programming and readback engines use for the same answers.
        Value = Valid,
        DataReceived = Valid,
        NoAnswer = Timeout,
        Error = Invalid

    }

    /// <summary>
    /// Values are implicit, 0 to 5 in declaration order. Inserting or reordering members renumbers
    /// every later one. Unknown (0) is the value of an unset field.
    /// </summary>
    public enum EcgDetectionStatus
    {
        Unknown,
        Single,
        SingleMultiChannel,
        MulipleSingle,
        BunchOfEcgs,
        /// <summary>
        /// Named by the programming engine; AnalizyMemoryBank0 does not return it.
        /// </summary>
        MultiNoId,

        // Names the programming and readback engines use for the results above.
        OneNewAndFullCompliant = Single,
        OneMultiInstance = SingleMultiChannel,
        Multi = MulipleSingle,
        MultiDetected = BunchOfEcgs,
    }
}
