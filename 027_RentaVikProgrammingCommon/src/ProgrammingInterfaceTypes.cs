namespace RentaVik.ProgrammingCommon
{
    /// <summary>
    /// Unknown is 0, the default for an unset field; later members count up from 1.
    /// </summary>
    public enum ReaderPortType
    {
        Unknown = 0,
        Usb,
        UsbAny,
        Com,
        Ip,
        BluetoothLe
    };


    /// <summary>
    /// Order fixes the numeric values: DALI 1, NFC 2, OT programmer 3, 1-10V 4.
    /// </summary>
    public enum ProgrammingInterfaceType
    {
        ProgrammingInteface_Uknown = 0,
        ProgrammingInteface_DALI,
        ProgrammingInteface_NFC,
        ProgrammingInteface_OTprogrammer,
        ProgrammingInteface_1_10V,
    }
}
