namespace RentaVik.NfcHw
{
    /// <summary>
    /// Block access that every tag generation (NFC1, NFC2, NFC3) offers.
    /// </summary>
    public interface INfcReader
    {
        int BlockSize { get; }
        int BroadcastWriteDelay { get; }
        byte[] ReadBlocks(TagInfoData tag, int startBlock, int nBlocks);
        byte[] ReadByteAddress(TagInfoData tag, int address, int length);
        int WriteBroadcast(TagInfoData tag, int startBlock, byte[] data);
        int WriteAddressed(TagInfoData tag, int startBlock, byte[] data);
        void ReadTagDeviceIdentification(TagInfoData tag);
    }
}
