/*
 * Trims the set of bytes to be written to a memory bank by unmarking bytes that a control byte
 * makes irrelevant. Only the banks named dg-0, twa-0 and d2w-0 are changed, and any other bank is
 * left as it is.
 */
using System.Collections.Generic;
using RentaVik.ProgrammingCommon;

namespace RentaVik.MemoryBanks
{
    public class MemoryBanksCustomBehaviour
    {
        /// <summary>
        /// The bank name is trimmed and lower-cased before the match, so " DG-0" also matches dg-0.
        /// Each case acts only when its control byte is itself marked for writing.
        /// </summary>
        public static void OptimizeMemoryBank(MemoryBankDataBlock mbData, List<int> AvailableDeviceTypes)
        {
            switch (mbData.Name.Trim().ToLower())
            {
                case "dg-0":
                    {
                        if (mbData.ToWrite[0x6])
                        {
                            // Bit 0 of byte 6 governs bytes 7 and 8, and bit 1 governs bytes 9 and
                            // 10. For example, if byte 6 is 0x02, bit 0 is clear, so RemoveByte is
                            // called for bytes 7 and 8, while bytes 9 and 10 stay.
                            if ((mbData.Content[0x6] & 0x1) == 0x0)
                            {
                                mbData.RemoveByte(0x7);
                                mbData.RemoveByte(0x8);
                            }

                            if ((mbData.Content[0x6] & 0x2) == 0x0)
                            {
                                mbData.RemoveByte(0x9);
                                mbData.RemoveByte(0xA);
                            }
                        }
                    }
                    break;
                case "twa-0":
                    {
                        // degrade mode optimize
                        if (mbData.ToWrite[0xC])
                        {
                            // A zero degrade-mode byte at 0xC drops every byte from 0x15 to the
                            // end of the content.
                            if (mbData.Content[0xC] == 0x0)
                            {
                                for (int i = 0x15; i < mbData.Content.Length; i++)
                                    mbData.RemoveByte((byte)i);
                            }
                        }
                    }
                    break;
                case "d2w-0":
                    {
                        if (mbData.ToWrite[5])
                        {
                            // A zero at byte 5 drops every following byte of the bank.
                            if (mbData.Content[5] == 0x0)
                            {
                                for (int i = 0x6; i < mbData.Content.Length; i++)
                                    mbData.RemoveByte((byte)i);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }
    }
}
