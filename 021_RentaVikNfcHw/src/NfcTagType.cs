namespace RentaVik.NfcHw
{
    /// <summary>
    /// What a tag is. An inventory sets the chip kinds (ST_ST25DVC, the FuDan ones, Infineon_NLM001,
    /// Unknown, None) from the transponder name the reader reports (see TagInfoData); the other
    /// members are the generations and products the programming and readback engines switch on.
    /// </summary>
    public enum NfcTagType
    {
        /// <summary>Not known yet: a tag made from its UID alone.</summary>
        Undefined = 0,
        /// <summary>Not an ISO15693 transponder.</summary>
        None,
        /// <summary>An ISO15693 transponder of no chip listed here; its generation is found by reading it.</summary>
        Unknown,
        ISO15693,
        ISO15693_1k,
        ISO15693_2k,
        ST_ST25DVC,
        /// <summary>A FuDan x83V0 chip before register 0xE5 tells P04V from T083V.</summary>
        FuDan_Any,
        FuDan_P04V,
        FuDan_T083V,
        Infineon_NLM001,
        Nfc2_ECG,
        Nfc2_CT,
        Nfc2_EM2,
        Nfc2_EM3,
        Nfc2_NEW,
        ElumiaPro,
        ElumiaESD,

        // Callers' names for the same kinds.
        UnknownType = None,
        Nfc2_GenericTag = Unknown,
        /// <summary>A tag with one password area (not ST25DV or FuDan): the NFC2 engine's M24 path.</summary>
        Nfc2Type = Unknown,
        /// <summary>The third generation on a 2-kbit chip: the NFC3 programming and readback cores.</summary>
        Nfc3_ECG = ISO15693_2k,
    }
}
