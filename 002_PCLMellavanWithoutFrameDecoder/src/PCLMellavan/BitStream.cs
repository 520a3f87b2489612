using System;
using System.Collections.Generic;

namespace PCLMellavan
{
    /// <summary>
    /// Reads the RBSP of an H.264/H.265 NAL unit (emulation prevention already removed) bit by bit, MSB first.
    /// Reading past the end throws InvalidOperationException from the underlying queue.
    /// </summary>
    public class BitStream : BitQueue
    {
        public BitStream(List<byte> listData) : base(listData.ToArray(), 0, listData.Count)
        {
        }

        /// <summary>
        /// u(n): unsigned integer using n bits, n up to 64
        /// </summary>
        public UInt64 u(int iBitCount)
        {
            UInt64 ulRead = 0;
            for (int i = 0; i < iBitCount; i++)
            {
                // Counts above 64 shift the earliest bits out, keeping only the last 64.
                ulRead = (ulRead << 1) | (Dequeue() ? 1UL : 0UL);
            }
            return (ulRead);
        }

        /// <summary>
        /// ue(v): unsigned Exp-Golomb code, H.264 9.1
        /// </summary>
        public UInt64 ue()
        {
            int iLeadingZeroBits = 0;
            // The loop also consumes the terminating 1 bit, so u() below starts on the suffix.
            while (Dequeue() == false)
            {
                iLeadingZeroBits++;
            }
            // Bits 0 0 1 0 1: two leading zeros, suffix 01 = 1, result (4 - 1) + 1 = 4.
            return (((1UL << iLeadingZeroBits) - 1) + u(iLeadingZeroBits));
        }

        /// <summary>
        /// se(v): signed Exp-Golomb code, H.264 9.1.1
        /// </summary>
        public Int64 se()
        {
            UInt64 ulCodeNum = ue();
            // Odd code numbers map to positive values, even ones to negative: 1 -> 1, 2 -> -1, 3
            // -> 2, 4 -> -2.
            return ((ulCodeNum % 2 == 1) ? (Int64)((ulCodeNum + 1) / 2) : -(Int64)(ulCodeNum / 2));
        }
    }
}
