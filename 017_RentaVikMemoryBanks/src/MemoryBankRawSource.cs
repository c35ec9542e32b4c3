namespace RentaVik.MemoryBanks
{
    /// <summary>
    /// Selects the byte offset a decoder applies to raw data.
    /// </summary>
    public enum MemoryBankRawSource
    {
        NFC2,
        Dali,
        DaliAfterLockByte,

        // Names the callers use: bytes read from an NFC tag, and whole banks read from address 0.
        ReadFromTag = NFC2,
        WrittenToDevice = Dali,
        DaliAnswer = Dali,
        DaliMemoryBank = Dali,
        FROM_ECG = Dali,
        ArrayOfBytes = Dali
    }
}
