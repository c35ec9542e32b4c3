using System;
using System.Collections.Generic;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;

namespace RentaVik.ReadbackEngines
{
    /// <summary>
    /// Provides methods for reading NFC1 tags.
    /// </summary>
    internal class Nfc1_ReadbackCore : IReadackCore
    {
        /// <summary>
        /// 384 bytes read in blocks of 24 gives exactly 16 reads. The total must stay a multiple of
        /// the block size, or the last read would run past the total.
        /// </summary>
        private const int Nfc1_ReadbackTotalSize = 384; // Total number of readback bytes
        private const int Nfc1_ReadbackBlockSize = 24; // Readback block size

        private NFC1_HwInterface Reader;
        private SignalToken HaltRequest;

        public event Action<int> UpdateProgress;

        /// <summary>
        /// Initializes a new instance of the <see cref="Nfc1_ReadbackCore"/> class.
        /// </summary>
        /// <param name="ConnectedReader">The connected Nfc1 reader.</param>
        /// <param name="haltToken">The halt token.</param>
        public Nfc1_ReadbackCore(NFC1_HwInterface ConnectedReader, SignalToken haltToken)
        {
            Reader = ConnectedReader;
            HaltRequest = haltToken;
        }

        /// <summary>
        /// Detects the connected ECG.
        /// </summary>
        /// <param name="tag">The tag information.</param>
        /// <returns>The detected ECG information.</returns>
        public EcgFullInfo DetectEcg(TagInfoData tag)
        {
            // The tag object is filled in place by the reader, so the returned info reflects the
            // values after that call. Model and the remaining fields are passed as 0.
            Reader.ReadTagDeviceIdentification(tag);

            TagInfoData initializedTag = tag;

            if (initializedTag == null)
            {
                throw new Exception("Error in identify the tag!");
            }

            return new EcgFullInfo(initializedTag.GTIN, 0, 0, initializedTag.Fw_high, initializedTag.Hw_high);
        }

        /// <summary>
        /// Performs the data read operation.
        /// </summary>
        /// <param name="tag">The tag information.</param>
        /// <param name="skipMonitoring">A value indicating whether to skip monitoring.</param>
        /// <returns>The readback memory bank structure.</returns>
        /// <exception cref="Exception">Thrown when an error occurs during the read operation.</exception>
        public EcgReadbackMemorybankStructure PerformDataRead(TagInfoData tag, bool skipMonitoring)
        {
            List<byte> data = new List<byte>();

            Reader.ReadTagDeviceIdentification(tag);

            TagInfoData initializedTag = tag;

            if (initializedTag == null)
            {
                throw new Exception("Error in identify the tag!");
            }

            int i = 0;
            // Progress is reported after each block as a percentage of bytes read. For example,
            // after the first block it is 24 * 100 / 384 = 6, rising to 100 after the sixteenth.
            while (i < Nfc1_ReadbackTotalSize)
            {
                byte[] tmp = Reader.ReadByteAddress(tag, i, Nfc1_ReadbackBlockSize);

                // A short or missing block aborts the whole read; partial data is never returned.
                // The message gives the block's starting byte offset, not its index.
                if ((tmp == null) || (tmp.Length != Nfc1_ReadbackBlockSize))
                {
                    throw new Exception("Reading error. Block: " + i.ToString());
                }
                else
                {
                    data.AddRange(tmp);
                }

                i += Nfc1_ReadbackBlockSize;
                UpdateProgress?.Invoke((int)(100.0 * (double)i / (double)Nfc1_ReadbackTotalSize));
            }

            // All 384 bytes are stored as a single entry under key 0.
            return new EcgReadbackMemorybankStructure(initializedTag, EcgReadbackDataType.NFC1, new Dictionary<int, byte[]>() { { 0x00, data.ToArray() } });
        }

        /// <summary>
        /// Reads the ECG identification data.
        /// </summary>
        /// <param name="tag">The tag information.</param>
        /// <returns>The ECG identification data.</returns>
        /// <exception cref="Exception">Thrown when an error occurs during the read operation.</exception>
        public EcgIdentificationData ReadEcgIdentificationData(TagInfoData tag)
        {
            Reader.ReadTagDeviceIdentification(tag);

            TagInfoData initializedTag = tag;

            if (tag == null)
            {
                throw new Exception("Error in identify the tag!");
            }

            return new EcgIdentificationData(initializedTag);
        }
    }
}
