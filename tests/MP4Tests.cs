using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCLMellavan;
using Xunit;

namespace Tests
{
    public class MP4Tests
    {
        /// <summary>
        /// An SPS NAL from its bits (header included): adds the stop bit, pads, and inserts the emulation prevention bytes
        /// </summary>
        private static List<byte> Nal(string sBits)
        {
            sBits = sBits.Replace(" ", "") + "1";
            sBits = sBits.PadRight((sBits.Length + 7) / 8 * 8, '0');
            List<byte> listNAL = new List<byte>();
            for (int i = 0; i < sBits.Length; i += 8)
            {
                byte b = Convert.ToByte(sBits.Substring(i, 8), 2);
                if (listNAL.Count >= 3 && listNAL[listNAL.Count - 1] == 0 && listNAL[listNAL.Count - 2] == 0 && b <= 3)
                {
                    listNAL.Add(3);
                }
                listNAL.Add(b);
            }
            return (listNAL);
        }

        [Theory]
        // High profile, POC type 0, 1920x1088 coded, cropped by 4 pairs of lines at the bottom: 1920x1080
        [InlineData("01100111 01100100 00000000 00000000 1 010 1 1 0 0 1 1 011 00101 0 0000001111000 0000001000100 1 1 1 1 1 1 00101 0", 1920, 1080, 4UL)]
        // High profile with a scaling list ending early, POC type 1, interlaced (field pairs), no cropping: 720x576
        [InlineData("01100111 01100100 00000000 00011110 1 010 1 1 0 1 1 000010001 0000000 1 010 0 1 1 010 010 011 0 00000101101 000010010 0 1 1 0 0", 720, 576, 0UL)]
        public void H264SPS_GivesPictureSize(string sBits, int iWidth, int iHeight, ulong ulCropBottom)
        {
            List<byte> listSPS = Nal(sBits);
            listSPS.InsertRange(0, new byte[] { 0, 0, 0, 1 });

            PCLMellavan.NVT.H264.SPS sps = new PCLMellavan.NVT.H264.SPS(listSPS);

            // The size as RTSPDecoderWin.SetupMediaElementVideoOnly computes it
            int iSPSWidth = (int)((sps.pic_width_in_mbs_minus1 + 1) * 16 - (sps.frame_crop_right_offset * 2) - (sps.frame_crop_left_offset * 2));
            int iSPSHeight = (int)((2 - (sps.frame_mbs_only_flag ? 1 : 0)) * (long)(sps.pic_height_in_map_units_minus1 + 1) * 16 - (long)(sps.frame_crop_bottom_offset * 2) - (long)(sps.frame_crop_top_offset * 2));
            Assert.Equal(iWidth, iSPSWidth);
            Assert.Equal(iHeight, iSPSHeight);
            Assert.Equal(ulCropBottom, sps.frame_crop_bottom_offset);
        }

        [Fact]
        public void H264SPS_OtherNALRejected()
        {
            Assert.Throws<Exception>(() => new PCLMellavan.NVT.H264.SPS(new List<byte>() { 0x68, 0xCE, 0x3C, 0x80 }));
        }

        private static int IndexOf(byte[] abData, byte[] abTarget)
        {
            for (int i = 0; i <= abData.Length - abTarget.Length; i++)
            {
                if (abData.Skip(i).Take(abTarget.Length).SequenceEqual(abTarget))
                {
                    return (i);
                }
            }
            return (-1);
        }

        private static byte[] Bytes(string sHex)
        {
            return (Convert.FromHexString(sHex.Replace(" ", "")));
        }

        [Fact]
        public async Task BoxesWritten_AreWalkedBackByTheReader()
        {
            // Laid out as Utility.FinishRecording does
            FileTypeBox boxFtyp = new FileTypeBox();
            boxFtyp.sMajorBrand = "mp42";
            boxFtyp.compatible_brands.AddRange(new string[] { "avc1", "mp42", "isom" });
            MP4Box boxMoov = new MP4Box("moov");
            MP4Box boxStbl = new MP4Box("stbl");
            boxMoov.listChildren.Add(boxStbl);

            MP4Box_SampleDescription boxStsd = new MP4Box_SampleDescription();
            boxStsd.entry_count = 2;
            AVCSampleEntry sampleEntry = new AVCSampleEntry();
            sampleEntry.width = 1920;
            sampleEntry.height = 1080;
            sampleEntry.compressorname = "AVC Coding";
            sampleEntry.data_reference_index = 1;
            sampleEntry.config.AVCConfig.AVCProfileIndication = 0x64;
            sampleEntry.config.AVCConfig.AVCLevelIndication = 0x28;
            sampleEntry.config.AVCConfig.lengthSizeMinusOne = 3;
            sampleEntry.config.AVCConfig.listSPS.Add(new List<byte>() { 0x67, 0x64 });
            sampleEntry.config.AVCConfig.listPPS.Add(new List<byte>() { 0x68, 0xEE });
            boxStsd.listChildren.Add(sampleEntry);
            MP4BOX_MP4AudioSampleEntry aSampleEntry = new MP4BOX_MP4AudioSampleEntry();
            aSampleEntry.data_reference_index = 1;
            aSampleEntry.esds.esDescriptor.decConfigDescr.objectTypeIndication = 0x40;
            aSampleEntry.esds.esDescriptor.decConfigDescr.streamType = 5;
            aSampleEntry.esds.esDescriptor.decConfigDescr.bufferSizeDB = 0x1800;
            aSampleEntry.esds.esDescriptor.decConfigDescr.maxBitrate = 128000;
            aSampleEntry.esds.esDescriptor.decConfigDescr.avgBitrate = 64000;
            DecoderSpecificInfo dsInfo = new DecoderSpecificInfo();
            dsInfo.AddData(new byte[] { 0x14, 0x08 });
            aSampleEntry.esds.esDescriptor.decConfigDescr.listDecoderSpecificInfo.Add(dsInfo);
            boxStsd.listChildren.Add(aSampleEntry);
            boxStbl.listChildren.Add(boxStsd);

            MP4BOX_TimeToSampleBox boxStts = new MP4BOX_TimeToSampleBox();
            boxStts.listTimeToSample.Add(new TimeToSample() { sample_count = 2, sample_delta = 33333 });
            MP4BOX_SampleSizeBox boxStsz = new MP4BOX_SampleSizeBox();
            boxStsz.listSampleSize.AddRange(new uint[] { 9, 7 });
            boxStsz.sample_count = 2;
            MP4BOX_SyncSampleBox boxStss = new MP4BOX_SyncSampleBox();
            boxStss.listSampleNumber.Add(1);
            MP4BOX_SampleToChunkBox boxStsc = new MP4BOX_SampleToChunkBox();
            boxStsc.listSampleToChunk.Add(new SampleToChunk() { first_chunk = 1, samples_per_chunk = 2, sample_description_index = 1 });
            MP4BOX_ChunkOffsetBox boxStco = new MP4BOX_ChunkOffsetBox();
            boxStco.listChunkOffset.Add(0);
            boxStbl.listChildren.AddRange(new MP4Box[] { boxStts, boxStsz, boxStss, boxStsc, boxStco });

            MP4BOX_MediaDataBox boxMdat = new MP4BOX_MediaDataBox();
            boxStco.listChunkOffset[0] = boxFtyp.Length + boxMoov.Length + boxMdat.Length;
            boxMdat.listDataList.Add(new List<byte>() { 0, 0, 0, 5, 0x65, 1, 2, 3, 4 });
            boxMdat.listDataList.Add(new List<byte>() { 0, 0, 0, 3, 0x41, 9, 9 });
            MemoryStream ms = new MemoryStream();
            boxFtyp.Write(ms);
            boxMoov.Write(ms);
            boxMdat.Write(ms);
            byte[] abFile = ms.ToArray();

            // ISO 14496-12/14/15 layouts
            Assert.Equal(109u, sampleEntry.Length);
            Assert.True(IndexOf(abFile, Bytes("00000017 61766343 01 64 00 28 FF E1 0002 6764 01 0002 68EE")) > 0);
            Assert.True(IndexOf(abFile, Bytes("65736473 00000000 03 19 0000 00 04 11 40 15 001800 0001F400 0000FA00 05 02 1408 06 01 02")) > 0);
            Assert.True(IndexOf(abFile, Bytes("00000018 73747473 00000000 00000001 00000002 00008235")) > 0);
            Assert.True(IndexOf(abFile, Bytes("0000001C 7374737A 00000000 00000000 00000002 00000009 00000007")) > 0);
            Assert.True(IndexOf(abFile, Bytes("00000014 7374636F 00000000 00000001" + boxStco.listChunkOffset[0].ToString("X8"))) > 0);

            ms.Position = 0;
            PCLBinaryReader reader = new PCLBinaryReader(ms);
            FileTypeBox ftyp = Assert.IsType<FileTypeBox>(await reader.GetCurrentBoxAsync());
            ftyp.ReadBox(reader);
            Assert.Equal(("ftyp", 28L, 0L), (ftyp.GetBoxType(), ftyp.GetBoxSize(), ftyp.GetOffSetInsideTheContainer()));
            Assert.Equal("mp42", ftyp.sMajorBrand);
            Assert.Equal(new string[] { "avc1", "mp42", "isom" }, ftyp.compatible_brands);

            // Into moov: its first child, then past the sample description to the time-to-sample table
            MP4Box box = await reader.GetCurrentBoxAsync();
            Assert.Equal(("moov", (long)boxMoov.Length, 28L), (box.GetBoxType(), box.GetBoxSize(), box.GetOffSetInsideTheContainer()));
            box = await reader.GetCurrentBoxAsync();
            Assert.Equal(("stbl", 36L), (box.GetBoxType(), box.GetOffSetInsideTheContainer()));
            box = await reader.GetCurrentBoxAsync();
            Assert.Equal(("stsd", (long)boxStsd.Length, 44L), (box.GetBoxType(), box.GetBoxSize(), box.GetOffSetInsideTheContainer()));
            box.ReadBox(reader);
            box = await reader.GetCurrentBoxAsync();
            Assert.Equal(("stts", 44L + boxStsd.Length), (box.GetBoxType(), box.GetOffSetInsideTheContainer()));

            // Past moov to mdat, where the chunk offset points, and its length-prefixed frames
            ms.Position = 28 + boxMoov.Length;
            MediaDataBox mdat = Assert.IsType<MediaDataBox>(await reader.GetCurrentBoxAsync());
            mdat.ReadBox(reader);
            Assert.Equal(("mdat", 24L, (long)boxStco.listChunkOffset[0] - 8), (mdat.GetBoxType(), mdat.GetBoxSize(), mdat.GetOffSetInsideTheContainer()));
            Assert.Equal(new long[] { 9, 7 }, mdat.frameByteArray.Select(b => b.GetBoxSize()));
            Assert.Equal(new long[] { boxStco.listChunkOffset[0], boxStco.listChunkOffset[0] + 9 }, mdat.frameByteArray.Select(b => b.GetOffSetInsideTheContainer()));
            Assert.Null(await reader.GetCurrentBoxAsync());
        }
    }
}
