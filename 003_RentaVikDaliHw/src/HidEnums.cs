using System;

namespace RentaVik.DaliHw
{
    /// <summary>
    /// Enums for the low level HID Communication between the Magic and the PC.
    /// </summary>
    /// <remarks>
    /// The information in here is helpful to understand the composure of each Hid Transmission Packet
    /// </remarks>
    enum eHidComType
    {
        /// <summary>
        /// This Type Comprises the Group of Dali Relatet Events.
        /// </summary>
        DaliEvent = 0x00,
        /// <summary>
        /// This Group Compromises the DALI Slot map display.
        /// </summary>
        Clock = 0x02,
        /// <summary>
        /// This Group WIll Control the Updater Process (different variants).
        /// </summary>
        Updater = 0x03,
        /// <summary>
        /// This Group is for disk interactions.
        /// </summary>
        Disk = 0x04,
        /// <summary>
        /// This is the main group for DALI Sequence Execution.
        /// </summary>
        DaliSequence = 0x05,
        /// <summary>
        /// This group encloses Option Management Commands.
        /// </summary>
        Options = 0x06,
        /// <summary>
        /// This type of commands/responses are strictly related to diagnosis and testing functions.
        /// </summary>
        Testing = 7,
        /// <summary>
        /// This commands include several general functions to configure several behaviours of the HW.
        /// </summary>
        Configuration = 8,
        /// <summary>
        /// This command comprise Ping and HeartBeat responses.
        /// </summary>
        Ping = 0xFE,
        /// <summary>
        /// This a virtual type of communication. If the Com Type is undefined. thois is what will be returned.
        /// </summary>
        Unknown = 0xFF,
        
    }

    /// <summary>
    /// Most codes here match the EventType bytes written by the transmission classes. For example,
    /// SupplyOn 0x52 and SpyOff 0x48 are used by HidDaliMagicSupplyOn and HidDisableSpy.
    /// </summary>
    enum eHidDaliEvents
    {
        /// <summary>
        /// No longer in use
        /// </summary>
        PowerOn = 0x1F,
        /// <summary>
        /// No longer in use
        /// </summary>
        PowerOff = 0x20,
        /// <summary>
        /// No longer in use
        /// </summary>
        SystemFailure = 0x21,

        /// <summary>
        /// The supply codes are 0x51..0x54 and 0x5A..0x5E; no member takes 0x55..0x59.
        /// </summary>
        SupplyOff = 0x51,
        SupplyOn = 0x52,
        SupplyGoOn = 0x53,
        SupplyOnLow = 0x54,
        SupplyShortCircuit = 0x5A,
        SupplyOverload = 0x5B,
        SupplyExternalVoltage = 0x5C,
        SupplyOvervoltage = 0x5D,
        SupplyUnknown = 0x5E,


        /// <summary>
        ///  Request the SPY event to obtain BUS lines ON or OFF state.
        /// </summary>
        SpyOn = 0x47,
        /// <summary>
        /// Cancel SPY event
        /// </summary>
        SpyOff = 0x48,

        /// <summary>
        /// Obtain the Power Voltage Level/Status from the Magic HW
        /// </summary>
        QueryPower = 0x1E,
        /// <summary>
        /// Query the Magic ID against a list of know versions, but checking by finding the name of the Pro micro page stored at address 0x0E.
        /// </summary>
        QueryVersion = 0x32,
        /// <summary>
        /// Query the Magic HW Bus State
        /// </summary>
        QuerySupply = 0x50,
        /// <summary>
        /// The response pack coming from the version/PreName packet.
        /// </summary>
        Version = 0x33
    }

    /// <summary>
    /// Every HidTransmissionDaliBlock puts StartDataBlock in EventType and Finish in header byte 4.
    /// Reception reads a sequence number only when ComType is 0x05 and EventType is Finish.
    /// </summary>
    enum eHidDaliSequenceCommands
    {
        StartDataBlock  = 0x05,
        StartCancel     = 0x82,
        Finish          = 0x84,
        AnswerBlock     = 0x88,
        /// <summary>
        /// HidSendAbort writes this code, under ComType DaliSequence.
        /// </summary>
        Abort           = 0x04,
        AbortOk         = 0x87,
        QueryFreeBufferSize = 0x06,
        FreeBufferSize      = 0x89
    }

    enum eHidOptionsCommands
    {
        /// <summary>
        /// HidQueryMagicName sends QueryParameter as its EventType, under ComType Options.
        /// </summary>
        QueryParameter = 0x01,
        SetParameter = 0x02
    }
}
