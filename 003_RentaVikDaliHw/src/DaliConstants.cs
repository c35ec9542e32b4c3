namespace RentaVik.DaliHw
{
    /// <summary>
    /// Common constants used to operate and manage Dali devices.
    /// </summary>
    public static class cDaliConstants
    {
        #region Addressing

        public const byte BroadcastAddress = 0xFF;
        /// <summary>
        /// This is a 7-bit value (0b1111110), unlike the 8-bit 0xFF above.
        /// </summary>
        public const byte BroadcastAddress24bit = 0x7E;         // 0b1111110

        #endregion

        #region Change MB0 constants

        public const byte MemoryBankLockByteAddress = 0x02;
        public const byte MemoryBankLockByteUnlocked = 0x55;
        /// <summary>
        /// 0x1B is 27 bytes, so every MB0 address below lies under it, the last one at 0x1A.
        /// </summary>
        public const byte MemoryBank0_DefaultLength = 0x1B;

        public const byte MB0_LengthAddress = 0x00;

        public const byte MB0_HardwareVersionAddress = 0x13;

        public const byte MB0_FirmwareVersionAddress = 0x09;

        public const byte MB0_GtinAddress = 0x03;
        /// <summary>
        /// The GTIN spans 0x03..0x08 and ends just before the firmware version at 0x09.
        /// </summary>
        public const byte MB0_GtinLength = 0x06;

        public const byte MB0_SerialNumberAddress = 0x0B;
        /// <summary>
        /// The serial number spans 0x0B..0x12 and ends just before the hardware version at 0x13.
        /// </summary>
        public const byte MB0_SerialNumberLength = 0x08;

        public const byte MB0_LogicUnitCountAddress = 0x19;
        /// <summary>
        /// Although written as 0x001A, the value still fits in a byte.
        /// </summary>
        public const byte MB0_LogicUnitIndexAddress = 0x001A;
        #endregion

        #region Password constants
        //Master password access
        public const byte MSK_MasterPasswordAddress = 0x05;
        public const byte MSK_NewMasterPasswordAddress = 0x09;
        public const byte MSK_NewMasterPasswordCheckAddress = 0x0D;

        //Service password access
        public const byte MSK_ServicePasswordAddress = 0x11;
        public const byte MSK_ServicePasswordCheckAddress = 0x15;

        //Password status
        public const byte MSK_MasterPasswordStatusAddress = 0x0E;
        public const byte MSK_ServicePasswordStatusAddress = 0x16;

        //Service Emergency Mode permissions
        public const byte MSK_ServicePermissionsAddress = 0x1D;
        public const byte MSK_UserPermissionsAddress = 0x19;

        /// <summary>
        /// Each password field spans 4 bytes. For example, the master password is 0x05..0x08 and
        /// the new master password is 0x09..0x0C.
        /// </summary>
        public const byte MSK_PasswordLength = 0x04;

        public const byte Pwd_StatusAddress = 0x05;

        public const byte Pwd_PasswordAddress = 0x08;
        public const byte Pwd_ConfirmAddress = 0x0A;
        #endregion

        public const byte OtConfig_PasswordAddress = 0x06;

        public const byte MAC_DeviceConfigAddress = 0x1D;
        public const byte MAC_DaliAutoAddressingAddress = 0x1E;

        /// <summary>
        /// This flag is bit 6.
        /// </summary>
        public const byte MAC_EnableAutoAddressing = 0b01000000;

        #region DALI_SELECTABLE_MASKS
        public const byte Emcy_DaliLockAddress = 0x06;
        public const byte Qti_QtiConfigAddress = 0x06;
        /// <summary>
        /// This mask covers bits 1 and 2; QtiConfig_DaliLockMask is bit 1 alone, a subset of it.
        /// </summary>
        public const int QtiConfig_LockMask = 0b00000110;
        public const int QtiConfig_DaliLockMask = 0b00000010;
        public const int EmcyDali_LockMask = 0b00000010;
        #endregion

        #region ColourStatus

        /// <summary>
        /// The colour type flags use the upper four bits, bits 4 to 7.
        /// </summary>
        public const int ColourStatus_xy = 0b00010000;
        public const int ColourStatus_Tc = 0b00100000;
        public const int ColourStatus_PrimaryN = 0b01000000;
        public const int ColourStatus_RGBW = 0b10000000;

        #endregion

    }

    /// <summary>
    /// Helper Class which contains several constants that condition several behaviours related to the PC to Hw communication.
    /// </summary>
    public static class cDaliHwConstants
    {
        public const int DaliPipelineCommandNumber = 12;
        public const int DaliPipelineBuffers = 2;

        public const int DaliMaxPowerOnRetry = 5;
        /// <summary>
        /// If each of the 5 tries waits the full 160 ms, the tries take 800 ms in all.
        /// </summary>
        public const int DaliMaxPowerOnRetryTimeout_ms = 160;

        public const double MagicMinimumVersion = 2.54;
    }
    
    
    /// <summary>
    /// DALI-2 (IEC 62386-102) standard command opcodes, sent in the opcode byte after an address byte;
    /// the queries are the opcodes of cDaliSpecialCommands and cDaliSpecialOpcodes under the names
    /// DaliHwInterface uses.
    /// </summary>
    public static class Dali2Constants
    {
        /// <summary>ADD TO GROUP g is this opcode plus g (0..15).</summary>
        public const byte DALI_ADD_TO_GROUP = 0x60;
        /// <summary>REMOVE FROM GROUP g is this opcode plus g (0..15).</summary>
        public const byte DALI_REMOVE_FROM_GROUP = 0x70;
        public const byte DALI_QUERY_CONTENT_DTR = cDaliSpecialCommands.QueryDtr;
        public const byte DALI_QUERY_DEVICE_TYPE = cDaliSpecialOpcodes.QueryDeviceType;
        public const byte DALI_QUERY_CONTENT_DTR1 = cDaliSpecialCommands.QueryDtr1;
        public const byte DALI_QUERY_CONTENT_DTR2 = cDaliSpecialCommands.QueryDtr2;
        public const byte DALI_QUERY_NEXT_DEVICE_TYPE = cDaliSpecialOpcodes.QueryNextDeviceType;
    }
}
