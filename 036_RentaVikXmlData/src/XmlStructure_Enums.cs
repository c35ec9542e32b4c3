namespace RentaVik.XmlData
{
    public enum ClassTypeEnum
    {
        None,
        Unknown,
        QuasiConstant,
        FrequentlyChanging,
        NonVolatile = QuasiConstant,
        Volatile = FrequentlyChanging,
    }

    public enum AllocationInterfaceEnum
    {
        Default,
        DALI,
        NFC,
        OSR,
        INV,
        INV2,
        GENERIC = Default,
        Dali = DALI,
        Protocolball = NFC,
        OsrSer = OSR,
        OsrSerGlobal = OSR,
        Inv2 = INV2,
        CALVARIXSIMPLE = INV2,
    }

    public enum ProgrammingRoleEnum
    {
        Master,
        Service,
        User,
        OEM,
        Unknown,
        None,
        Plugin,
        eGoUserMaster,
        Primary = Master,
        Administrator = Master,
        apply = Master,
        Secondary = Service,
        Tertiary = User,
        Monitoring = User,
    }

    public enum FormatTypeEnum
    {
        Unknown,
        /// <summary>
        /// The comments on the values below give the XML part each format type is read from.
        /// </summary>
        EnumValues, // Must be finding EnumItem as list of possibile values
        ExpValues, // Must be finding Base
        Scale, // Must finding Parameters as list of possible value
        HexBytes, // Must be finding FormatHexBytes as Serialize of two different XmlElement
        OldEnum, // Old way, props will be moved into EnumItems
        @string,
        bytes = HexBytes,
        UnsignedInt = Scale,
        EnumPattern = EnumValues,
    }

    public enum PrinterTypeEnum
    {
        None = 0,
        Zebra,
        NoPrint = None,
        Csv = None,
        LabelIstCSV = None,
        ZebraPrint = Zebra,
    }

    /// <summary>
    /// The values are explicit, with Unknown = -1. MSK follows OEM and so equals 2. ConvertKey
    /// compares against these values.
    /// </summary>
    public enum LockKeyType
    {
        Unknown = -1,
        OEM = 1,
        MSK
    }

    public enum XmlVersionResult
    {
        Correct,
        TooOld,
        NotSupported,
        OK = Correct,
        OldVersion = TooOld,
        FilenameTooOld = TooOld,
        UnsupportedVersion = NotSupported,
        MustUpdate = NotSupported,
    }
}
