namespace RentaVik.NfcHw
{
    /// <summary>
    /// Outcome of a read whose data carries a CRC.
    /// </summary>
    public enum NfcReadResult
    {
        Success = 0,
        ReaderError,
        CrcError,
        BlockInvalid,
    }
}
