/*
 * Assembles one slice of video data from a list of packets, each naming a range inside a byte
 * array. getDataSizeTotal sums the packet lengths. getData allocates that many bytes and copies
 * each packet's range in list order, so packets must be added in stream order. RemoveFront trims a
 * packet's start by moving its offset, without copying.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCLMellavan
{
    public class SliceData
    {
        public List<DataPacket> listData = new List<DataPacket>();

        public UInt64 uTimeStampTick { get; set; }

        /// <summary>
        /// Get the slice of the H265 data, combining all the data packes
        /// </summary>
        /// <returns></returns>
        public byte[] getData()
        {
            byte[] abData = new byte[getDataSizeTotal()];
            int iDestinationIndex = 0;
            foreach (DataPacket packet in listData)
            {
                // Throws if a packet's offset plus length runs past its array.
                System.Array.Copy(packet.abData, packet.iDataOffset, abData, iDestinationIndex, packet.iDataLength);
                iDestinationIndex += packet.iDataLength;
            }
            return (abData);
        }


        public int getDataSizeTotal()
        {
            int iTotalDataSize = 0;
            foreach (DataPacket packet in listData)
            {
                iTotalDataSize += packet.iDataLength;
            }
            return (iTotalDataSize);
        }


        public class DataPacket
        {
            public byte[] abData = null;
            public int iDataOffset = 0;
            public int iDataLength = 0;

            public DataPacket(byte[] abData, int iDataOffset, int iDataLength)
            {
                this.abData = abData;
                this.iDataOffset = iDataOffset;
                this.iDataLength = iDataLength;
            }

            public DataPacket(byte[] abData, int iDataOffset = 0)
            {
                this.abData = abData;  // assume everything
                this.iDataOffset = iDataOffset;
                iDataLength = abData.Length - iDataOffset;
            }

            public void RemoveFront(int iCount)
            {
                // The offset moves first, while iDataLength is still unchanged, so both steps use
                // the same clamped count. Example: with length 10, RemoveFront(15) moves the
                // offset by 10 and leaves a length of 0.
                iDataOffset += Math.Min(iCount, iDataLength);
                iDataLength -= Math.Min(iCount, iDataLength);
            }
        }

    }
}
