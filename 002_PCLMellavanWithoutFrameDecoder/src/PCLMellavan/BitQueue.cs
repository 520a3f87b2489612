/*
 * Unpacks a range of bytes into a queue of bits, most significant bit first, and rebuilds small
 * numbers by dequeuing those bits one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace PCLMellavan
{
    /// <summary>
    /// A queue that holds each of the bit in each member of an array
    /// Courtesy: http://stackoverflow.com/questions/19101216/enumerating-through-bits-of-byte-array
    /// </summary>
    public class BitQueue : Queue<bool>
    {
        public BitQueue(byte[] abData, int iStartIndex, int iCount)
        {
            if (abData.Length < iStartIndex + iCount)
            {
                throw new Exception("byte array used to construct a BitQueue is not long enough.");
            }

            for (int j = 0; j < iCount; j++)
            {
                byte item = abData[iStartIndex + j];
                for (int i = 0; i < 8; i++)
                {
                    // Bit 7 goes in first: 0xA0 enqueues true, false, true, then five false.
                    Enqueue((item & (1 << (7 - i))) > 0);
                }
            }
        }

        public byte ReadByte(int iBitCount)
        {
            byte bRead = 0;
            for (int i = 0; i < iBitCount; i++)
            {
                // Each dequeued bit becomes the new lowest bit; after 0xA0, ReadByte(3) gives
                // binary 101 = 5. Counts above 8 keep only the last eight bits.
                bRead = (byte)((bRead << 1) | Convert.ToByte(Dequeue()));
            }
            return (bRead);
        }

        public UInt16 ReadUShort(int iBitCount)
        {
            UInt16 usRead = 0;
            for (int i = 0; i < iBitCount; i++)
            {
                usRead = (UInt16)((usRead << 1) | Convert.ToByte(Dequeue()));
            }
            return (usRead);
        }
    }
}
