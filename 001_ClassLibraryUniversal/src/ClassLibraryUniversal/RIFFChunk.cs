/*
 * Reads and writes a RIFF header in one fixed order: a four-character group ID, a 32-bit length,
 * then a four-character type. WriteData flushes it with StoreAsync, and CreateFromReader needs
 * those bytes already loaded into the reader.
 */
using System;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace ClassLibraryUniversal
{
    public class RIFFChunk
    {
        public string sGroupID;
        public UInt32 dwFileLength;
        public string sRiffType;

        public async Task WriteData(DataWriter dw)
        {
            dw.WriteString(sGroupID);
            dw.WriteUInt32(dwFileLength);
            dw.WriteString(sRiffType);

            await dw.StoreAsync();
        }


        public static RIFFChunk CreateFromReader(DataReader dr)
        {
            RIFFChunk rc = new RIFFChunk();

            rc.sGroupID = dr.ReadString(4);
            rc.dwFileLength = dr.ReadUInt32();
            rc.sRiffType = dr.ReadString(4);

            return rc;
        }
    }
}
