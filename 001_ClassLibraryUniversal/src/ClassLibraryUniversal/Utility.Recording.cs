/*
 * Turns the video and audio samples buffered in an RTSPDecoder into an MP4 file made of an ftyp
 * box, a moov box of track tables and an mdat box, written in that order. FinishRecording first
 * puts a parameter-set sample at the front of the video list. It then walks the sample groups to
 * fill the per-sample size, timing and sync tables, and only afterwards computes chunk offsets
 * from the finished box lengths. An audio track is built whenever audio groups exist, but it
 * reaches moov and mdat only for AAC. Both sample lists are cleared after a successful write; any
 * exception is logged and rethrown.
 */
using PCLMellavan;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Popups;
using Windows.UI.Xaml.Controls;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        public delegate void Callback();
        public delegate Task LockedFunc();
        public enum AppMode { Pro, Trial, Free }

        /// <summary>
        /// Expects rtspDecoder.abSPS to hold at least four bytes and abPPS to be set, because both
        /// are indexed or copied before any check. The decoder's lists are changed in place: a
        /// group is inserted at the front, start codes are stripped from samples, and the lists are
        /// emptied after writing.
        /// </summary>
        public static async Task FinishRecording(RTSPDecoder rtspDecoder, StorageFile sfVideoFile)
        {
            try
            {
                /* Note: if moov comes before media data (meaning essentially that all data for the
                * tables is available before the video stream needs to be sent out), then fast-start
                * is turned on. In this case, the video stream can be sent before the actual video
                * frames are received.
                * In order to do this, the offset in the chunk offset table must be correct.  It should
                * point to the start of the MediaDataBox.
                */

                AVCSampleEntry sampleEntry = new AVCSampleEntry();
                // Byte 0 of the SPS is its NAL header, so bytes 1, 2 and 3 hold the profile, the
                // compatibility flags and the level, copied straight into the avcC record.
                byte[] abSPS = rtspDecoder.abSPS;
                byte[] abPPS = rtspDecoder.abPPS;

                sampleEntry.config.AVCConfig.AVCProfileIndication = abSPS[1];
                sampleEntry.config.AVCConfig.AVCLevelIndication = abSPS[3];
                sampleEntry.config.AVCConfig.profile_compatibility = abSPS[2];
                // A value of 3 declares four-byte NAL length prefixes, matching the size written
                // before each video sample in mdat and the +4 added to each stsz entry.
                sampleEntry.config.AVCConfig.lengthSizeMinusOne = 3;

                List<byte> listSPS = new List<byte>();
                listSPS.AddRange(abSPS);
                sampleEntry.config.AVCConfig.listSPS.Add(listSPS);

                // Frame size comes from macroblock counts: pic_width_in_mbs_minus1 = 119 gives
                // (119 + 1) * 16 = 1920, and pic_height_in_map_units_minus1 = 67 gives 68 * 16 =
                // 1088.
                PCLMellavan.NVT.H264.SPS sps = new PCLMellavan.NVT.H264.SPS(listSPS);
                uint uiSampleWidth = (uint)(sps.pic_width_in_mbs_minus1 + 1) * 16;
                uint uiSampleHeight = (uint)(sps.pic_height_in_map_units_minus1 + 1) * 16;

                List<byte> listPPS = new List<byte>();
                listPPS.AddRange(abPPS);
                sampleEntry.config.AVCConfig.listPPS.Add(listPPS);

                // Builds one extra sample carrying the SPS and the PPS, each behind a 00 00 00 01
                // start code, so the parameter sets also appear in the sample stream.
                SliceData sdPPS = new SliceData();
                sdPPS.listData.Add(new SliceData.DataPacket(new byte[] { 0, 0, 0, 1 }, 0));
                sdPPS.listData.Add(new SliceData.DataPacket(abSPS, 0));
                sdPPS.listData.Add(new SliceData.DataPacket(new byte[] { 0, 0, 0, 1 }, 0));
                sdPPS.listData.Add(new SliceData.DataPacket(abPPS, 0));

                // Inserted as the first group with a delta of 0, so it becomes sample 1 in every
                // video table but adds nothing to the durations summed below; this changes the
                // decoder's own list.
                SampleGroup sgPPS = new SampleGroup();
                sgPPS.listSamples.Add(sdPPS);
                sgPPS.uiDeltaTime = 0;

                rtspDecoder.listSampleGroupsVideo.Insert(0, sgPPS);

                /* We need an ftyp box, moov box and mdat box
                 * Check the ftyp structure first:
                 * Major Brand: mp42
                 * Minor version: 0
                 * Compatible brands: mp42, avc1, isom
                 */
                FileTypeBox boxFtyp = new FileTypeBox();
                boxFtyp.sMajorBrand = "mp42";
                boxFtyp.compatible_brands.Add("avc1");
                boxFtyp.compatible_brands.Add("mp42");
                boxFtyp.compatible_brands.Add("isom");
                boxFtyp.minor_version = 0;

                MP4BOX_ChunkOffsetBox boxChunkOffsetVideo = new MP4BOX_ChunkOffsetBox();
                MP4BOX_ChunkOffsetBox boxChunkOffsetAudio = new MP4BOX_ChunkOffsetBox();
                MP4Box boxMoov = new MP4Box("moov");

                // Duration is the sum of delta × count over all groups, in the
                // one-million-per-second timescale used below: a group of 30 samples with delta
                // 33333 adds 999990, just under one second.
                uint uiTotalDuration = 0;
                foreach (SampleGroup sg in rtspDecoder.listSampleGroupsVideo)
                {
                    uiTotalDuration += (uint)(sg.uiDeltaTime * sg.listSamples.Count);
                }

                MP4Box_MovieHeader boxMvhd = new MP4Box_MovieHeader();
                // MP4 times count seconds since 1904-01-01, and the difference is truncated to a
                // uint.
                boxMvhd.creation_time = (uint)(DateTime.UtcNow - DateTime.Parse("1904-01-01")).TotalSeconds;
                boxMvhd.modification_time = boxMvhd.creation_time;
                boxMvhd.timescale = 1000000; //There are one million microseconds per second.
                boxMvhd.duration = uiTotalDuration;
                boxMoov.listChildren.Add(boxMvhd);
                MP4Box boxTrakVideo = new MP4Box("trak");

                MP4Box_TrackHeaderBox boxTkhd = new MP4Box_TrackHeaderBox();
                // Setting the lowest flag bit marks the track as enabled.
                boxTkhd.flags[2] = 1;
                boxTkhd.creation_time = (uint)(DateTime.UtcNow - DateTime.Parse("1904-01-01")).TotalSeconds;
                boxTkhd.modification_time = boxTkhd.creation_time;
                boxTkhd.track_ID = 1;
                // Track width and height are 16.16 fixed-point values, so shifting left by 16 puts
                // the integer size in the upper half: 1920 becomes 0x07800000.
                boxTkhd.width = uiSampleWidth << 16;
                boxTkhd.height = uiSampleHeight << 16;
                boxTkhd.duration = uiTotalDuration;
                boxTkhd.volume = 0;// This is ignored because this trak is for video.
                boxTrakVideo.listChildren.Add(boxTkhd);

                MP4Box boxMdiaVideo = new MP4Box("mdia");
                MP4Box_MediaHeaderBox boxMdhd = new MP4Box_MediaHeaderBox();
                boxMdhd.creation_time = (uint)(DateTime.UtcNow - DateTime.Parse("1904-01-01")).TotalSeconds;
                boxMdhd.modification_time = boxMdhd.creation_time;
                boxMdhd.timescale = 1000000; //There are one million microseconds per second.
                boxMdhd.duration = uiTotalDuration;
                boxMdiaVideo.listChildren.Add(boxMdhd);

                //Create the handler for the video track
                MP4Box_HandlerBox boxHdlrV = new MP4Box_HandlerBox();
                boxHdlrV.sHandlerType = "vide";
                boxHdlrV.name = "IP CENTCOM Media Handler";
                boxMdiaVideo.listChildren.Add(boxHdlrV);

                MP4Box boxMinfVideo = new MP4Box("minf");
                MP4Box_VideoMediaHeaderBox boxVmhd = new MP4Box_VideoMediaHeaderBox();

                boxMinfVideo.listChildren.Add(boxVmhd);
                MP4Box boxDinfVideo = new MP4Box("dinf");
                MP4Box_DataReferenceBox boxDref = new MP4Box_DataReferenceBox();
                boxDref.entry_count = 1;
                // A url entry with flag 1 declares that the media data is in this same file, so no
                // location string follows.
                MP4BoxFull boxUrl = new MP4BoxFull("url ");
                boxUrl.flags = new byte[3] { 0, 0, 1 };
                boxDref.listChildren.Add(boxUrl);
                boxDinfVideo.listChildren.Add(boxDref);

                boxMinfVideo.listChildren.Add(boxDinfVideo);
                MP4Box boxStblVideo = new MP4Box("stbl");
                MP4Box_SampleDescription boxStsdVideo = new MP4Box_SampleDescription();
                boxStsdVideo.entry_count = 1;

                // The sample entry stores width and height as 16-bit integers, unlike the
                // fixed-point form in tkhd above.
                sampleEntry.width = (UInt16)uiSampleWidth;
                sampleEntry.height = (UInt16)uiSampleHeight;
                sampleEntry.compressorname = "AVC Coding";
                // Index 1 refers to the single url entry placed in dref above.
                sampleEntry.data_reference_index = 1;
                boxStsdVideo.listChildren.Add(sampleEntry);
                boxStblVideo.listChildren.Add(boxStsdVideo);

                MP4BOX_TimeToSampleBox boxStts = new MP4BOX_TimeToSampleBox();
                MP4BOX_SampleSizeBox boxStsz = new MP4BOX_SampleSizeBox();
                boxStsz.sample_size = 0;
                MP4BOX_SyncSampleBox boxStss = new MP4BOX_SyncSampleBox();

                // Counts video samples across all groups; its value after each increment is the
                // 1-based sample number that stss expects.
                uint uiSampleNumberVideo = 0;
                foreach (SampleGroup sg in rtspDecoder.listSampleGroupsVideo)
                {
                    // One stts entry per group, because every sample in a group shares that
                    // group's delta.
                    TimeToSample ttsEntry = new TimeToSample();
                    ttsEntry.sample_delta = sg.uiDeltaTime;
                    ttsEntry.sample_count = (UInt32)sg.listSamples.Count;

                    boxStts.listTimeToSample.Add(ttsEntry);

                    foreach (SliceData sample in sg.listSamples)
                    {
                        //This part here deletes the start code at the front of the SliceData if we have packets.

                        if ((sample.getDataSizeTotal() > 4)
                            && (sample.listData.First().iDataLength >= 4))
                        {
                            byte[] ab = sample.listData.First().abData;

                            if ((ab[0] == 0) && (ab[1] == 0) && (ab[2] == 0) && (ab[3] == 1))
                            {
                                sample.listData.First().RemoveFront(4);
                            }
                        }

                        // Each stsz entry is the payload length plus the four-byte length prefix
                        // that precedes it in mdat: a 1500-byte slice is recorded as 1504.
                        byte[] abSampleData = sample.getData();

                        boxStsz.listSampleSize.Add((uint)(4 + abSampleData.Length));
                        uiSampleNumberVideo += 1;

                        // Reads the five bits after the first three of the NAL header byte, which
                        // is the nal_unit_type; type 5 is an IDR slice, so that sample's number
                        // goes into the sync-sample table. An empty sample would make
                        // abSampleData[0] throw here.
                        if (PCLMellavan.PCLUtility.GetBigEndianBits(abSampleData[0], 3, 5) == 5)
                        {
                            boxStss.listSampleNumber.Add(uiSampleNumberVideo);
                        }
                    }
                }

                boxStblVideo.listChildren.Add(boxStts);
                // sample_count is filled only after the loop has counted every sample.
                boxStsz.sample_count = uiSampleNumberVideo;
                boxStblVideo.listChildren.Add(boxStsz);
                boxStblVideo.listChildren.Add(boxStss);

                // A single stsc entry puts all video samples in chunk 1, so the chunk-offset table
                // needs exactly one entry.
                MP4BOX_SampleToChunkBox boxStsc = new MP4BOX_SampleToChunkBox();
                SampleToChunk stcEntry = new SampleToChunk();
                stcEntry.first_chunk = 1;
                stcEntry.samples_per_chunk = uiSampleNumberVideo;
                stcEntry.sample_description_index = 1;
                boxStsc.listSampleToChunk.Add(stcEntry);
                boxStblVideo.listChildren.Add(boxStsc);

                // The entry starts as 0 so that the box is already part of moov when moov's length
                // is measured. The real value later replaces this same entry instead of adding a
                // new one, so the entry count that the length was based on stays the same.
                boxChunkOffsetVideo.listChunkOffset.Add(0);
                boxStblVideo.listChildren.Add(boxChunkOffsetVideo);

                boxMinfVideo.listChildren.Add(boxStblVideo);
                boxMdiaVideo.listChildren.Add(boxMinfVideo);
                boxTrakVideo.listChildren.Add(boxMdiaVideo);

                boxMoov.listChildren.Add(boxTrakVideo);

                PCLMellavan.PCLUtility.AddLog("Adding audio track. rtspDecoder.listSampleGroupsAudio.Count: " 
                    + rtspDecoder.listSampleGroupsAudio.Count);

                // The audio track is assembled whenever audio groups exist, but further down it is
                // attached to moov only for AAC.
                if (rtspDecoder.listSampleGroupsAudio.Count > 0)
                {
                    MP4Box boxTrakAudio = new MP4Box("trak");

                    MP4Box_TrackHeaderBox boxTkhdAudio = new MP4Box_TrackHeaderBox();
                    boxTkhdAudio.flags[2] = 1;
                    boxTkhdAudio.creation_time = (uint)(DateTime.UtcNow - DateTime.Parse("1904-01-01")).TotalSeconds;
                    boxTkhdAudio.modification_time = boxTkhdAudio.creation_time;
                    boxTkhdAudio.track_ID = 2;
                    boxTkhdAudio.width = 0;
                    boxTkhdAudio.height = 0;
                    // tkhd duration is in the movie timescale, so the video total is reused here
                    // rather than the audio sum.
                    boxTkhdAudio.duration = uiTotalDuration;
                    boxTrakAudio.listChildren.Add(boxTkhdAudio);

                    //Calculate audio duration
                    uint uiAudioDuration = 0;

                    foreach (SampleGroup sgAudio in rtspDecoder.listSampleGroupsAudio)
                    {
                        uiAudioDuration += (uint)(sgAudio.uiDeltaTime * sgAudio.listSamples.Count);
                    }

                    MP4Box boxMdiaAudio = new MP4Box("mdia");
                    MP4Box_MediaHeaderBox boxMdhdAudio = new MP4Box_MediaHeaderBox();
                    boxMdhdAudio.creation_time = (uint)(DateTime.UtcNow - DateTime.Parse("1904-01-01")).TotalSeconds;
                    boxMdhdAudio.modification_time = boxMdhdAudio.creation_time;
                    // The audio media timescale is the decoder's clock rate, so uiAudioDuration
                    // and every audio delta are counted in those ticks.
                    boxMdhdAudio.timescale = (uint) rtspDecoder.iClockRateAudio;
                    boxMdhdAudio.duration = uiAudioDuration;
                    boxMdiaAudio.listChildren.Add(boxMdhdAudio);

                    //Create the handler for the Audio track
                    MP4Box_HandlerBox boxHdlrA = new MP4Box_HandlerBox();
                    boxHdlrA.sHandlerType = "soun";
                    boxHdlrA.name = "IP CENTCOM Media Handler";
                    boxMdiaAudio.listChildren.Add(boxHdlrA);

                    MP4Box boxMinfAudio = new MP4Box("minf");
                    MP4Box_SoundMediaHeaderBox boxSmhd = new MP4Box_SoundMediaHeaderBox();
                    boxMinfAudio.listChildren.Add(boxSmhd);

                    MP4Box boxDinfAudio = new MP4Box("dinf");
                    MP4Box_DataReferenceBox boxDrefAudio = new MP4Box_DataReferenceBox();
                    boxDrefAudio.entry_count = 1;
                    MP4BoxFull boxUrlA = new MP4BoxFull("url ");
                    boxUrlA.flags = new byte[3] { 0, 0, 1 };
                    boxDrefAudio.listChildren.Add(boxUrlA);
                    boxDinfAudio.listChildren.Add(boxDrefAudio);
                    boxMinfAudio.listChildren.Add(boxDinfAudio);

                    MP4Box boxStblAudio = new MP4Box("stbl");
                    MP4Box_SampleDescription boxStsdAudio = new MP4Box_SampleDescription();
                    boxStsdAudio.entry_count = 1;
                    MP4BOX_MP4AudioSampleEntry aSampleEntry = new MP4BOX_MP4AudioSampleEntry();
                    aSampleEntry.data_reference_index = 1;
                    aSampleEntry.samplerate = (uint) rtspDecoder.iClockRateAudio;

                    //Initially fill it with data for non AAC audio.  It needs to be changed for AAC.
                    aSampleEntry.esds.esDescriptor.streamPriority = 0;
                    aSampleEntry.esds.esDescriptor.decConfigDescr.objectTypeIndication = 0x40;
                    aSampleEntry.esds.esDescriptor.decConfigDescr.streamType = 5;
                    aSampleEntry.esds.esDescriptor.decConfigDescr.upStream = false;
                    aSampleEntry.esds.esDescriptor.decConfigDescr.bufferSizeDB = 0x1800;
                    aSampleEntry.esds.esDescriptor.decConfigDescr.maxBitrate = 128000;

                    //Now insert data based on the audio codec.
                    string sAudioCodingName = rtspDecoder.sAudioEncodingCommonName;

                    // The codec name alone selects the average bitrate and the decoder-specific
                    // bytes; all other descriptor fields keep the values set above.
                    switch (sAudioCodingName)
                    {
                        case "AAC":
                            PCLMellavan.PCLUtility.AddLog("boxMP4AudioSampleEntry for AAC audio");

                            aSampleEntry.esds.esDescriptor.decConfigDescr.avgBitrate = rtspDecoder.bitrate;
                            DecoderSpecificInfo dsInfo = new DecoderSpecificInfo();
                            // The AudioSpecificConfig bytes from the decoder go into the
                            // descriptor unchanged.
                            dsInfo.AddData(rtspDecoder.heaacwf.baAudioSpecificConfig);
                            aSampleEntry.esds.esDescriptor.decConfigDescr.listDecoderSpecificInfo.Add(dsInfo);
                            break;

                        case "G.711 µ-law":
                        case "G.711 A-law":
                            aSampleEntry.esds.esDescriptor.decConfigDescr.avgBitrate = 64000;

                            dsInfo = new DecoderSpecificInfo();
                            dsInfo.AddData(new byte[] { 0x05, 0x88 });
                            aSampleEntry.esds.esDescriptor.decConfigDescr.listDecoderSpecificInfo.Add(dsInfo);
                            break;

                        default:
                            // The message call is not awaited, so the method carries on and builds
                            // the track with the default descriptor values.
                            Utility.ShowMessageAsync("The audio encoding is not supported.");
                            break;
                    }

                    boxStsdAudio.listChildren.Add(aSampleEntry);
                    boxStblAudio.listChildren.Add(boxStsdAudio);

                    MP4BOX_TimeToSampleBox boxSttsAudio = new MP4BOX_TimeToSampleBox();
                    MP4BOX_SampleSizeBox boxStszAudio = new MP4BOX_SampleSizeBox();
                    boxStszAudio.sample_size = 0;

                    uint uiSampleNumberAudio = 0;
                    PCLMellavan.PCLUtility.AddLog("Adding audio data.");

                    foreach (SampleGroup sg in rtspDecoder.listSampleGroupsAudio)
                    {
                        TimeToSample ttsEntry = new TimeToSample();
                        ttsEntry.sample_delta = sg.uiDeltaTime;
                        ttsEntry.sample_count = (uint)sg.listSamples.Count;

                        boxSttsAudio.listTimeToSample.Add(ttsEntry);

                        foreach (SliceData sample in sg.listSamples)
                        {
                            // Audio sizes carry no +4, because audio samples are written into mdat
                            // without a length prefix.
                            boxStszAudio.listSampleSize.Add((uint)sample.getDataSizeTotal());
                            uiSampleNumberAudio += 1;
                        }
                    }

                    boxStblAudio.listChildren.Add(boxSttsAudio);
                    boxStszAudio.sample_count = uiSampleNumberAudio;
                    boxStblAudio.listChildren.Add(boxStszAudio);

                    MP4BOX_SampleToChunkBox boxStscAudio = new MP4BOX_SampleToChunkBox();
                    SampleToChunk stcEntryAudio = new SampleToChunk();
                    stcEntryAudio.first_chunk = 1;
                    // As for video, one chunk holds every audio sample, so one offset entry
                    // follows.
                    stcEntryAudio.samples_per_chunk = uiSampleNumberAudio;
                    stcEntryAudio.sample_description_index = 1;
                    boxStscAudio.listSampleToChunk.Add(stcEntryAudio);
                    boxStblAudio.listChildren.Add(boxStscAudio);

                    boxChunkOffsetAudio.listChunkOffset.Add(0);
                    boxStblAudio.listChildren.Add(boxChunkOffsetAudio);

                    boxMinfAudio.listChildren.Add(boxStblAudio);
                    boxMdiaAudio.listChildren.Add(boxMinfAudio);

                    boxTrakAudio.listChildren.Add(boxMdiaAudio);
                    PCLMellavan.PCLUtility.AddLog("Finished creating boxTrackAudio.");

                    // Only AAC attaches the track. For G.711 the built track is left out of moov,
                    // and no audio bytes are written to mdat further down.
                    switch (rtspDecoder.sAudioEncodingCommonName)
                    {
                        case "AAC":
                            boxMoov.listChildren.Add(boxTrakAudio);
                            PCLMellavan.PCLUtility.AddLog("Finished adding boxTrackAudio.");
                            break;
                    }
                }

                // Every moov box is complete by this point, so offsets can be derived from the box
                // lengths.
                using (Stream streamWriteToNow = await sfVideoFile.OpenStreamForWriteAsync())
                {
                    MP4BOX_MediaDataBox boxMdat = new MP4BOX_MediaDataBox();

                    // Computed while boxMdat holds no samples, so its Length counts only what
                    // precedes the sample bytes. The sum is then the file position of the first
                    // video length prefix, given the ftyp, moov, mdat write order below.
                    boxChunkOffsetVideo.listChunkOffset[0] =
                        boxFtyp.Length
                        + boxMoov.Length
                        + boxMdat.Length;

                    foreach (SampleGroup sg in rtspDecoder.listSampleGroupsVideo)
                    {
                        foreach (SliceData sample in sg.listSamples)
                        {
                            // BitConverter returns the size bytes in host order and Reverse flips
                            // them, so on a little-endian host each prefix is big-endian, as the
                            // avcC length field expects.
                            boxMdat.listDataList.Add(new List<byte>(BitConverter.GetBytes(sample.getDataSizeTotal()).Reverse()));
                            boxMdat.listDataList.Add(sample.getData().ToList<byte>());
                        }
                    }

                    PCLMellavan.PCLUtility.AddLog("Adding audio media data.  rtspDecoder.listSampleGroupsAudio.Count:"
                        + rtspDecoder.listSampleGroupsAudio.Count);

                    if (rtspDecoder.listSampleGroupsAudio.Count > 0)
                    {
                        switch (rtspDecoder.sAudioEncodingCommonName)
                        {
                            case "AAC":
                                // Taken after every video sample has been added to mdat, so the
                                // audio chunk starts right after the last video byte.
                                boxChunkOffsetAudio.listChunkOffset[0] =
                                    boxFtyp.Length
                                    + boxMoov.Length
                                    + boxMdat.Length;

                                foreach (SampleGroup sg in rtspDecoder.listSampleGroupsAudio)
                                {
                                    foreach (SliceData sample in sg.listSamples)
                                    {
                                        boxMdat.listDataList.Add(sample.getData().ToList<byte>());
                                    }
                                }

                                PCLMellavan.PCLUtility.AddLog("Finished creating boxMediaDataBox.");
                                break;
                        }
                    }

                    // This write order must match the order in which the offsets were summed; any
                    // other order would leave both chunk offsets pointing at the wrong bytes.
                    boxFtyp.Write(streamWriteToNow);
                    boxMoov.Write(streamWriteToNow);
                    boxMdat.Write(streamWriteToNow);

                    PCLMellavan.PCLUtility.AddLog("Finished writing all data.");
                    // The lists are emptied only after all three boxes are written; if anything
                    // throws first, they keep their samples, including the inserted parameter-set
                    // group.
                    rtspDecoder.listSampleGroupsVideo.Clear();
                    rtspDecoder.listSampleGroupsAudio.Clear();
                }

                boxFtyp = null;
                boxChunkOffsetVideo = null;
                boxChunkOffsetAudio = null;
                boxMoov = null;
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception, so the caller sees its original
                // stack trace after it is logged.
                Utility.LogMessageJsonExAsynch(
                    "Exception in FinishRecording(): ", ex);
                throw;
            }
        }
    }
}
