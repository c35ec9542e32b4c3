/*
 * Builds a byte image of device memory from whole-byte and bit-masked writes, then cuts that image
 * into programming blocks. Memory holds -1 for an address never written and the byte value
 * otherwise, while Mask holds the bits set so far on a byte that was only partly written. Add
 * fills the image and GetProgrammableBlocks reads it in one pass. The pass groups runs of fully
 * defined bytes into blocks of at most blockSize bytes, and it emits each partly defined byte as
 * its own one-byte block that carries its mask. Clear puts the image back to its starting state so
 * it can be reused.
 */
using System;
using System.Collections.Generic;
using RentaVik.XmlData;

namespace RentaVik.ProgrammingEngines
{
    class OneToTenMemory
    {
        /// <summary>
        /// A value of -1 marks an address with nothing to program, and any value of 0 or more is
        /// data.
        /// </summary>
        int[] Memory;
        /// <summary>
        /// These are the bits already set by bitfield writes. A value of 0 means the byte is either
        /// unwritten or fully defined, and GetProgrammableBlocks relies on that meaning.
        /// </summary>
        int[] Mask;
        readonly int Size;

        public OneToTenMemory(int size)
        {
            Size = size;
            Memory = new int[Size];
            Mask = new int[Size];

            // This is the same reset that Clear performs, so a new instance starts with no data at
            // every address.
            for (int i = 0; i < Memory.Length; i++)
            {
                Memory[i] = -1;
                Mask[i] = 0;
            }
        }

        public void Clear()
        {
            for (int i = 0; i < Memory.Length; i++)
            {
                Memory[i] = -1;
                Mask[i] = 0;
            }
        }

        public void Add(RawProgrammablePropertyData data)
        {
            // A negative address is ignored, so that entry adds nothing to the image.
            if (data.address >= 0)
            {
                // With a zero bitMask the entry is a run of whole bytes starting at address. The
                // mask is cleared for each byte because the byte is now fully known, even if
                // bitfield writes touched it earlier.
                if (data.bitMask == 0)
                {
                    //write whole byte
                    for (int i = 0; i < data.byteData.Length; i++)
                    {
                        Memory[data.address + i] = data.byteData[i];
                        Mask[data.address + i] = 0;
                    }
                }
                else
                {
                    //programming by bit
                    if (Memory[data.address] < 0)
                    {
                        //this is the first write into the memory, use ZERO as base
                        Memory[data.address] = 0;
                    }
                    // The masked bits are cleared and then bitData is ORed in as given. For
                    // example, with Memory 0xA5, bitMask 0x0F and bitData 0x03, the result is 0xA0
                    // | 0x03 = 0xA3.
                    Memory[data.address] &= (~data.bitMask);
                    Memory[data.address] |= (data.bitData);
                    // Masks add up across writes. For example, 0x0F followed by 0xF0 gives 0xFF,
                    // which the next check turns back into 0 so the byte is treated as a whole
                    // byte.
                    Mask[data.address] |= data.bitMask;
                    if (Mask[data.address] == 0xFF)
                    {
                        //all bits are set using the byte-mask
                        Mask[data.address] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Each address falls into one of three cases: a full byte extends the current run, a
        /// partial byte flushes the run and becomes a one-byte masked block, and an empty address
        /// flushes the run. A block therefore never spans a gap or a partial byte.
        /// </summary>
        public List<OneToTenProgrammingBlock> GetProgrammableBlocks(int blockSize = 0x100)
        {
            List<OneToTenProgrammingBlock> output = new List<OneToTenProgrammingBlock>();

            byte[] tempBlock = new byte[blockSize];
            int currentBlockLen = 0;
            int blockStart = -1;

            for (int i = 0; i < Memory.Length; i++)
            {
                // The first full byte of a run fixes blockStart, and later bytes go after it in
                // tempBlock.
                if ((Memory[i] >= 0) && (Mask[i] == 0))
                {
                    //there is valid programming data
                    if (blockStart < 0)
                    {
                        blockStart = i;
                    }
                    tempBlock[currentBlockLen] = (byte)Memory[i];
                    currentBlockLen++;
                }
                else if ((Memory[i] >= 0) && (Mask[i] != 0))
                {
                    //there is valid programming data
                    if (currentBlockLen > 0)
                    {
                        //we should flush the previous block first

                        byte[] tmp1 = new byte[currentBlockLen];
                        // The pending run is emitted before the masked byte so that the blocks
                        // stay in address order.
                        Array.Copy(tempBlock, 0, tmp1, 0, currentBlockLen);
                        output.Add(new OneToTenProgrammingBlock(blockStart, tmp1));
                        currentBlockLen = 0;
                        blockStart = -1;
                    }
                    //and create block of 1 byte
                    output.Add(new OneToTenProgrammingBlock(i, (byte)Memory[i], (byte)Mask[i]));
                }
                else
                {
                    //there is no real data
                    if (currentBlockLen > 0)
                    {
                        // A gap ends the run, so the bytes on either side of it are never merged
                        // into one block.
                        byte[] tmp1 = new byte[currentBlockLen];
                        Array.Copy(tempBlock, 0, tmp1, 0, currentBlockLen);
                        output.Add(new OneToTenProgrammingBlock(blockStart, tmp1));
                        currentBlockLen = 0;
                        blockStart = -1;
                    }
                }

                // A run that reaches blockSize is cut, and the next full byte starts a new block
                // at its own address. For example, with blockSize 0x100 and full bytes at 0
                // through 0x17F, the result is a block at 0 with 256 bytes and a block at 0x100
                // with 128 bytes.
                if (currentBlockLen == blockSize)
                {
                    byte[] tmp1 = new byte[currentBlockLen];
                    Array.Copy(tempBlock, 0, tmp1, 0, currentBlockLen);
                    output.Add(new OneToTenProgrammingBlock(blockStart, tmp1));
                    currentBlockLen = 0;
                    blockStart = -1;
                }
            }

            //flush last block if any
            if (currentBlockLen > 0)
            {
                // A run still open at the end of memory is emitted here, because no gap follows it
                // to trigger a flush.
                byte[] tmp1 = new byte[currentBlockLen];
                Array.Copy(tempBlock, 0, tmp1, 0, currentBlockLen);
                output.Add(new OneToTenProgrammingBlock(blockStart, tmp1));
                currentBlockLen = 0;
                blockStart = -1;
            }

            return output;
        }
    }
}
