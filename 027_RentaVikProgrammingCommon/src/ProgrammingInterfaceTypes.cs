using System;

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
        BluetoothLe,

        // Callers' names for the same port types.
        USB = Usb,
        AUTO = UsbAny,
        COM = Com,
        TCP = Ip,
        BT = BluetoothLe,
        Bt = BluetoothLe,
        /// <summary>
        /// A reader reached over a DALI Magic's Wi-Fi link; ConnectReader has no connector for it.
        /// </summary>
        MagicDALI_Wifi,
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

        // Callers' names for the same interface kinds.
        None = ProgrammingInteface_Uknown,
        NONE = ProgrammingInteface_Uknown,
        UNKNOWN = ProgrammingInteface_Uknown,
        DALI = ProgrammingInteface_DALI,
        Dali = ProgrammingInteface_DALI,
        NFC = ProgrammingInteface_NFC,
        Nfc = ProgrammingInteface_NFC,
        NfcReader = ProgrammingInteface_NFC,
        PHFEIG = ProgrammingInteface_NFC,
        OTP = ProgrammingInteface_OTprogrammer,
        Otp = ProgrammingInteface_OTprogrammer,
        OTB = ProgrammingInteface_OTprogrammer,
        OTDriver = ProgrammingInteface_OTprogrammer,
        OPTICAL = ProgrammingInteface_OTprogrammer,
        OSRTSER = ProgrammingInteface_OTprogrammer,
        SYROVIO = ProgrammingInteface_OTprogrammer,
        OneToTen = ProgrammingInteface_1_10V,
        /// <summary>
        /// The PRG-MUL2 programmer, the only 1-10V interface.
        /// </summary>
        Multi = ProgrammingInteface_1_10V,
    }

    /// <summary>
    /// NFC reader type codes as the reader reports them (ReaderInfo.readerType()). Bit 16 marks a
    /// later hardware revision of the same model (CPR30 with a nonzero reader revision). The codes
    /// 45, 86, 142, 398 and 654 are the ones the scanners and pictures name; 73, 74, 75, 80 and 90
    /// appear nowhere else and only have to differ from every other code (71, 72 and 62 included).
    /// </summary>
    public enum ReaderType : uint
    {
        UID_3_USB_TWN4_CBH3 = 45,
        UID_3_GENERAL_DESKTOP = 86,
        UID_3_GENERAL_DESKTOP_53 = 86 | 0x10000,
        UID_ENDUE_REVIII_01B = 142,
        UID_ENDUE_REVIV = 398,
        UID_ENDUE_REVIII_CAN_01A = 654,
        UID_3_CPC_TWN0_YY = 80,
        UID_3_USB_MTB3_KIT_2_5_B = 73,
        UID_3_USB_MTB4_KIT_3_B = 74,
        UID_3_CM_SLR = 75,
        UID_XR21 = 90,
        /// <summary>
        /// The readers whose antenna power can be set (SetAntennaPower handles these two).
        /// </summary>
        ISCLR100 = UID_3_USB_TWN4_CBH3,
        ISCLR100v2 = UID_3_GENERAL_DESKTOP_53,
    }

    /// <summary>
    /// Reader type codes of the readers that offer an antenna power setting: MobileCheck has the
    /// LR power levels, MobileCheckPro the CPR ones.
    /// </summary>
    public static class PiTypes
    {
        public const uint MobileCheck = (uint)ReaderType.ISCLR100;
        public const uint MobileCheckPro = (uint)ReaderType.ISCLR100v2;
    }

    /// <summary>
    /// What an interface scan looks for. Only serial programmers are a flag of their own that the
    /// scan tests (Ot): probing them opens every COM port.
    /// </summary>
    [Flags]
    public enum InterfaceScanType
    {
        ScanTypeScanRealInterfaces = 0x01,
        ScanTypeScanInterfaceSaved = 0x02,
        Ot = 0x04,
        ScanAll = ScanTypeScanRealInterfaces | ScanTypeScanInterfaceSaved | Ot,
        ScanAllButList = ScanTypeScanRealInterfaces | Ot,
        // 0x08 adds the test-environment interfaces.
        ScanProductionAndTestEnvironment = ScanAll | 0x08,
        ScanAllinTestmode = ScanAllButList | 0x08,
    }
}
