using RentaVik.Common;

namespace RentaVik.ReadbackEngines
{
    /// <summary>
    /// A detected driver as the detection reports it: its identification (GTIN, firmware major,
    /// hardware major) with its serial number and model ID (0 where the interface gives none).
    /// </summary>
    public class EcgFullInfo : EcgIdentification
    {
        public ulong SerialNumber { get; set; }
        public uint ModelID { get; set; }

        public EcgFullInfo(ulong gtin, ulong serialNumber, uint modelID, int fwMajor, int hwMajor) : base(gtin, fwMajor, hwMajor)
        {
            SerialNumber = serialNumber;
            ModelID = modelID;
        }
    }
}
