namespace RentaVik.NfcHw
{
    /// <summary>
    /// How block addresses are sent: M24 chips (M24LR64) take two address bytes.
    /// </summary>
    public enum NfcExtendedAddressType
    {
        None = 0,
        M24,
    }
}
