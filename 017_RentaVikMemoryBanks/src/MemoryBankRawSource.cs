namespace RentaVik.MemoryBanks
{
    /// <summary>
    /// Selects the byte offset a decoder applies to raw data.
    /// </summary>
    public enum MemoryBankRawSource
    {
        NFC2,
        Dali,
        DaliAfterLockByte
    }
}
