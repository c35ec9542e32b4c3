namespace RentaVik.XmlData
{
    public enum ClassTypeEnum
    {
        None,
        Unknown,
        QuasiConstant,
        FrequentlyChanging
    }

    public enum AllocationInterfaceEnum
    {
        Default,
        DALI,
        NFC,
        OSR,
        INV,
        INV2,
    }

    public enum ProgrammingRoleEnum
    {
        Master,
        Service,
        User,
        OEM,
        Unknown,
        None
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
        OldEnum // Old way, props will be moved into EnumItems
    }

    public enum PrinterTypeEnum
    {
        None = 0,
        Zebra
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
        NotSupported
    }
}
