using System;
using System.Linq;

namespace RentaVik.NfcHw
{
    /// <summary>
    /// One tag in the field: its UID, its chip kind and password areas, and the driver
    /// identification read from it (Decode_Nfc1/2/3_tag_data).
    /// </summary>
    public class TagInfoData
    {
        /// <summary>UID in hex, most significant byte first, as the inventory gives it.</summary>
        public string UUID;
        public NfcTagType Type { get; private set; }
        /// <summary>The tag handler type the reader reported.</summary>
        public uint TypeCode;
        public string TransponderName;
        public NfcExtendedAddressType needsExtendedAddress;

        // Password areas in blocks: area n starts at StartArean and is guarded by password PwdArean
        // (-1: none). Until they are read from the tag, the whole memory is one open area.
        public int StartArea1 = 0, StartArea2 = 0xFFFF, StartArea3 = 0xFFFF, StartArea4 = 0xFFFF;
        public int PwdArea1 = -1, PwdArea2 = -1, PwdArea3 = -1, PwdArea4 = -1;
        public int CustomAreaAccess1, CustomAreaAccess2, CustomAreaAccess3, CustomAreaAccess4;
        /// <summary>The RF password presented to the tag; all zero unless the caller sets it.</summary>
        public byte[] Rf_pwd = new byte[4];

        public ulong GTIN;
        public byte Fw_high, Fw_low, Hw_high, Hw_low;
        public string SerialNumber = "";
        // NFC2 only: TOC entries and the byte addresses of the protected area and the registers.
        public uint MpcCount, ProtectedMemoryAddress, StatusRegisterAddress, ControlRegisterAddress;

        /// <summary>GTIN, firmware and hardware major: tags with the same string carry the same driver.</summary>
        public string IdentificationString => $"{GTIN}-{Fw_high}-{Hw_high}";

        public TagInfoData(string uid)
        {
            UUID = uid;
            Type = NfcTagType.Undefined;
        }

        /// <summary>
        /// The chip kind follows the transponder name (case ignored): "ST25DV" ST_ST25DVC, "x83V0"
        /// FuDan_Any, "P04V" FuDan_P04V, "T083V" FuDan_T083V, "NLM001" Infineon_NLM001, "2K" (a
        /// 2-kbit chip such as LRI2K: NFC3) ISO15693_2k, any other name with "15693" or "M24LR"
        /// Unknown, the rest None. "M24LR64" chips take extended addresses.
        /// </summary>
        public TagInfoData(string uid, int tagHandlerType, string transponderName) : this(uid)
        {
            TypeCode = (uint)tagHandlerType;
            TransponderName = transponderName ?? "";
            string name = TransponderName.ToUpperInvariant();
            if (name.Contains("ST25DV")) Type = NfcTagType.ST_ST25DVC;
            else if (name.Contains("X83V0")) Type = NfcTagType.FuDan_Any;
            else if (name.Contains("P04V")) Type = NfcTagType.FuDan_P04V;
            else if (name.Contains("T083V")) Type = NfcTagType.FuDan_T083V;
            else if (name.Contains("NLM001")) Type = NfcTagType.Infineon_NLM001;
            else if (name.Contains("2K")) Type = NfcTagType.ISO15693_2k;
            else if (name.Contains("15693") || name.Contains("M24LR")) Type = NfcTagType.Unknown;
            else Type = NfcTagType.None;
            if (name.Contains("M24LR64"))
            {
                needsExtendedAddress = NfcExtendedAddressType.M24;
            }
        }

        public void OverrideTagType(NfcTagType type)
        {
            Type = type;
        }

        private static ulong Join(byte[] data, int start, int count)
        {
            return data.Skip(start).Take(count).Aggregate(0UL, (value, b) => (value << 8) | b);
        }

        /// <summary>
        /// NFC1: the 24 bytes at 0x100 in the DALI memory bank 0 layout: GTIN at 3-8, firmware
        /// 9-10, serial number 11-18, hardware 19-20, most significant byte first.
        /// </summary>
        public void Decode_Nfc1_tag_data(byte[] data)
        {
            GTIN = Join(data, 3, 6);
            Fw_high = data[9];
            Fw_low = data[10];
            SerialNumber = Join(data, 11, 8).ToString();
            Hw_high = data[19];
            Hw_low = data[20];
        }

        /// <summary>
        /// NFC2: the device ID of 18 bytes (and its CRC) at address 0: GTIN 0-5, firmware 6-7,
        /// hardware 8-9, TOC entries 10, then the protected memory, status register and control
        /// register addresses at 12, 14 and 16, two bytes each, most significant byte first.
        /// </summary>
        public void Decode_Nfc2_tag_data(byte[] data)
        {
            GTIN = Join(data, 0, 6);
            Fw_high = data[6];
            Fw_low = data[7];
            Hw_high = data[8];
            Hw_low = data[9];
            MpcCount = data[10];
            ProtectedMemoryAddress = (uint)Join(data, 12, 2);
            StatusRegisterAddress = (uint)Join(data, 14, 2);
            ControlRegisterAddress = (uint)Join(data, 16, 2);
        }

        /// <summary>
        /// NFC3: blocks 7-8: GTIN 0-5, firmware major 6, hardware major 7.
        /// </summary>
        public void Decode_Nfc3_tag_data(byte[] data)
        {
            GTIN = Join(data, 0, 6);
            Fw_high = data[6];
            Hw_high = data[7];
        }

        public override string ToString()
        {
            return $"{UUID} ({Type})";
        }
    }
}
