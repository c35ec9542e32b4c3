namespace RentaVik.Common
{
    /// <summary>
    /// Identifies a driver model by GTIN, firmware major and hardware major.
    /// </summary>
    public class EcgIdentification
    {
        public ulong GTIN { get; set; }
        public int FwMajor { get; set; }
        public int HwMajor { get; set; }

        public EcgIdentification(ulong gtin, int fwMajor, int hwMajor)
        {
            GTIN = gtin;
            FwMajor = fwMajor;
            HwMajor = hwMajor;
        }

        /// <summary>
        /// The same hash as Utils.GenerateEcgHash gives; the majors are cut to a byte.
        /// </summary>
        public string GetHash() => Utils.GenerateEcgHash(GTIN, (byte)FwMajor, (byte)HwMajor);

        /// <summary>
        /// "gtin,fwMajor,hwMajor", the line form of the driver lists.
        /// </summary>
        public string GetString() => $"{GTIN},{FwMajor},{HwMajor}";
    }
}
