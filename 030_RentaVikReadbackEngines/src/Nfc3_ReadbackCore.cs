/*
 * Reads NFC3 ECG data through the NFC3 hardware interface. Each operation builds a new TagInfoData
 * from the caller's UUID, unlocks the ECG and reads the identification into that new object, which
 * is what gets returned or wrapped. The full read has no TOC and no halt check. It collects twelve
 * single-block reads into one bank under key 0.
 */
using System;
using System.Collections.Generic;
using RentaVik.Common;
using RentaVik.NfcHw;
using RentaVik.ProgrammingCommon;

namespace RentaVik.ReadbackEngines
{
    class Nfc3_ReadbackCore : IReadackCore
    {
        private NFC3_HwInterface Reader;
        private SignalToken HaltRequest;
        public event Action<int> UpdateProgress;

        public Nfc3_ReadbackCore(NFC3_HwInterface ConnectedReader, SignalToken haltToken)
        {
            Reader = ConnectedReader;
            HaltRequest = haltToken;
        }

        public EcgReadbackMemorybankStructure PerformDataRead(TagInfoData tag, bool skipMonitoring)
        {
            var data = new Dictionary<int, byte[]>();

            TagInfoData tagInfo = new TagInfoData(tag.UUID);
            Reader.UnlockEcg(tagInfo);
            Reader.ReadTagDeviceIdentification(tagInfo);

            var block = new byte[0];
            // Twelve 4-byte blocks give a 48-byte bank. Only the first 4 bytes of each ReadBlocks
            // result are kept, and the reads go to the caller's tag, not tagInfo.
            for (int i = 0; i < 12; i++)
            {
                var readOut = Reader.ReadBlocks(tag, i, 1);
                Array.Resize(ref block, block.Length + 4);
                Array.Copy(readOut, 0, block, i * 4, 4);
                // Reports 0 after the first block and 100 after the twelfth: 100 * 11 / 11.
                UpdateProgress?.Invoke(100 * i / 11);
            }
            data.Add(0, block);

            return new EcgReadbackMemorybankStructure(tagInfo, EcgReadbackDataType.NFC3, data);
        }

        public EcgIdentificationData ReadEcgIdentificationData(TagInfoData tag)
        {
            TagInfoData tagInfo = new TagInfoData(tag.UUID);
            Reader.UnlockEcg(tagInfo);
            Reader.ReadTagDeviceIdentification(tagInfo);

            return new EcgIdentificationData(tagInfo);
        }

        public EcgFullInfo DetectEcg(TagInfoData tag)
        {
            TagInfoData tagInfo = new TagInfoData(tag.UUID);
            Reader.UnlockEcg(tagInfo);
            Reader.ReadTagDeviceIdentification(tagInfo);

            return new EcgFullInfo(tagInfo.GTIN, 0, 0, (int)tagInfo.Fw_high, (int)tagInfo.Hw_high);
        }
    }
}
