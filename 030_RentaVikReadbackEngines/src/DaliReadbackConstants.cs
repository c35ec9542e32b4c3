namespace RentaVik.ReadbackEngines
{
    /// <summary>These constants are typical to DALi bank memories</summary>
    internal static class DaliReadbackConstants
    {
        /// <summary>only bank0 to bank 60 support individual read</summary>
        public const int MaxClassicBank = 60;

        /// <summary>only bank200 to bank 260 ARE SUPPOSED to support individual read</summary>
        public const int MaxClassicBankPmd = 60;

        /// <summary>
        /// PMD banks start at this number; MaxClassicBankPmd is counted as an offset from it, which
        /// gives 200 to 260.
        /// </summary>
        public const int PmdBankStart = 200;
        public const byte MemoryBank0InstanceAddress = 0x1A;
    }
}
