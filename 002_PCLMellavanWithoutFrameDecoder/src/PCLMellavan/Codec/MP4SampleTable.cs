/*
 * Builds the sample-table, sample-entry and descriptor boxes of an MP4 file for writing. Each box
 * overrides PopulateData: it first calls the base PopulateData and then appends its own fields to
 * listData in the order the ISO layout sets. The two sample entries put their configuration box
 * (avcC, esds) into listChildren in the constructor, so that box goes out as their child. The
 * descriptor classes and the row classes (TimeToSample, SampleToChunk, SampleGroup) only hold
 * values, which the boxes' PopulateData serialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PCLMellavan
{
	/// <summary>
	/// A run of samples that share one duration (uiDeltaTime, in the track time scale)
	/// </summary>
	public class SampleGroup
	{
		/// <summary>
		/// The samples of the run, in decoding order; each lasts uiDeltaTime.
		/// </summary>
		public List<SliceData> listSamples = new List<SliceData>();
		public uint uiDeltaTime { get; set; }
	}

	/// <summary>
	/// One 'stts' row: sample_count consecutive samples, each lasting sample_delta time-scale
	/// units. For example, 30 samples with delta 1000 at time scale 30000 cover one second.
	/// </summary>
	public class TimeToSample
	{
		public uint sample_count { get; set; }
		public uint sample_delta { get; set; }
	}

	/// <summary>
	/// One 'stsc' row: from chunk number first_chunk (1-based) until the next row's first_chunk,
	/// each chunk holds samples_per_chunk samples, described by sample entry
	/// sample_description_index.
	/// </summary>
	public class SampleToChunk
	{
		public uint first_chunk { get; set; }
		public uint samples_per_chunk { get; set; }
		public uint sample_description_index { get; set; }
	}

	/// <summary>
	/// 'stts' ISO 14496-12 8.6.1.2
	/// </summary>
	public class MP4BOX_TimeToSampleBox : MP4BoxFull
	{
		public List<TimeToSample> listTimeToSample = new List<TimeToSample>();
		public MP4BOX_TimeToSampleBox() : base("stts") { }

		public override void PopulateData()
		{
			base.PopulateData();
			// entry_count must come before the rows, right after the full-box header that the base
			// writes.
			listData.AddRange(PCLUtility.GetByteArrayBigEndian((uint)listTimeToSample.Count));
			foreach (TimeToSample tts in listTimeToSample)
			{
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(tts.sample_count));
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(tts.sample_delta));
			}
		}
	}

	/// <summary>
	/// 'stsz' ISO 14496-12 8.7.3.2
	/// </summary>
	public class MP4BOX_SampleSizeBox : MP4BoxFull
	{
		public uint sample_size { get; set; }
		public uint sample_count { get; set; }
		public List<uint> listSampleSize = new List<uint>();
		public MP4BOX_SampleSizeBox() : base("stsz") { }

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(sample_size));
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(sample_count));
			// A non-zero sample_size means every sample has that size, and no per-sample table
			// follows; listSampleSize is then not written at all, though sample_count still is.
			if (sample_size == 0)
			{
				foreach (uint uiSize in listSampleSize)
				{
					listData.AddRange(PCLUtility.GetByteArrayBigEndian(uiSize));
				}
			}
		}
	}

	/// <summary>
	/// A full box holding entry_count and one uint per entry: 'stss' (8.6.2) and 'stco' (8.7.5)
	/// </summary>
	public class MP4BOX_UIntTableBox : MP4BoxFull
	{
		/// <summary>
		/// Shared by both table boxes; the subclasses only expose it under their own names.
		/// </summary>
		protected List<uint> listEntry = new List<uint>();
		public MP4BOX_UIntTableBox(string sType) : base(sType) { }

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(PCLUtility.GetByteArrayBigEndian((uint)listEntry.Count));
			foreach (uint uiEntry in listEntry)
			{
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(uiEntry));
			}
		}
	}

	public class MP4BOX_SyncSampleBox : MP4BOX_UIntTableBox
	{
		public MP4BOX_SyncSampleBox() : base("stss") { }
		/// <summary>1-based numbers of the sync samples, ascending</summary>
		public List<uint> listSampleNumber { get { return (listEntry); } }
	}

	public class MP4BOX_ChunkOffsetBox : MP4BOX_UIntTableBox
	{
		public MP4BOX_ChunkOffsetBox() : base("stco") { }
		/// <summary>File offsets of the chunks</summary>
		public List<uint> listChunkOffset { get { return (listEntry); } }
	}

	/// <summary>
	/// 'stsc' ISO 14496-12 8.7.4
	/// </summary>
	public class MP4BOX_SampleToChunkBox : MP4BoxFull
	{
		public List<SampleToChunk> listSampleToChunk = new List<SampleToChunk>();
		public MP4BOX_SampleToChunkBox() : base("stsc") { }

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(PCLUtility.GetByteArrayBigEndian((uint)listSampleToChunk.Count));
			foreach (SampleToChunk stc in listSampleToChunk)
			{
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(stc.first_chunk));
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(stc.samples_per_chunk));
				listData.AddRange(PCLUtility.GetByteArrayBigEndian(stc.sample_description_index));
			}
		}
	}

	/// <summary>
	/// 'mdat': the media data are in listDataList
	/// </summary>
	public class MP4BOX_MediaDataBox : MP4Box
	{
		public MP4BOX_MediaDataBox() : base("mdat") { }
	}

	/// <summary>
	/// AVCDecoderConfigurationRecord ISO 14496-15 5.3.3.1
	/// </summary>
	public class AVCDecoderConfigurationRecord
	{
		public byte configurationVersion = 1;
		public byte AVCProfileIndication { get; set; }
		public byte profile_compatibility { get; set; }
		public byte AVCLevelIndication { get; set; }
		public byte lengthSizeMinusOne { get; set; }
		/// <summary>
		/// Each entry holds the bytes of one parameter set with no length prefix; PopulateData
		/// writes the 16-bit length itself.
		/// </summary>
		public List<List<byte>> listSPS = new List<List<byte>>();
		public List<List<byte>> listPPS = new List<List<byte>>();
	}

	public class AVCConfigurationBox : MP4Box
	{
		public AVCDecoderConfigurationRecord AVCConfig = new AVCDecoderConfigurationRecord();
		public AVCConfigurationBox() : base("avcC") { }

		public override void PopulateData()
		{
			base.PopulateData();
			listData.Add(AVCConfig.configurationVersion);
			listData.Add(AVCConfig.AVCProfileIndication);
			listData.Add(AVCConfig.profile_compatibility);
			listData.Add(AVCConfig.AVCLevelIndication);
			// 0xFC sets the six reserved bits to 1, so lengthSizeMinusOne must stay within 0 to 3;
			// 3 gives 0xFF, meaning 4-byte NAL length prefixes.
			listData.Add((byte)(0xFC | AVCConfig.lengthSizeMinusOne));
			// The SPS count has only the low five bits, beside three reserved 1-bits, so it must
			// be 31 or less; one SPS gives 0xE1.
			listData.Add((byte)(0xE0 | AVCConfig.listSPS.Count));
			foreach (List<byte> listSPS in AVCConfig.listSPS)
			{
				// BitConverter gives the machine's byte order; reversing it gives the big-endian
				// 16-bit length on a little-endian machine.
				listData.AddRange(BitConverter.GetBytes((ushort)listSPS.Count).Reverse());
				listData.AddRange(listSPS);
			}
			// The PPS count takes a whole byte, so up to 255.
			listData.Add((byte)AVCConfig.listPPS.Count);
			foreach (List<byte> listPPS in AVCConfig.listPPS)
			{
				listData.AddRange(BitConverter.GetBytes((ushort)listPPS.Count).Reverse());
				listData.AddRange(listPPS);
			}
		}
	}

	/// <summary>
	/// 'avc1' VisualSampleEntry ISO 14496-12 12.1.3 with its 'avcC' child
	/// </summary>
	public class AVCSampleEntry : MP4BOX_SampleEntry
	{
		public ushort width { get; set; }
		public ushort height { get; set; }
		public string compressorname { get; set; }
		public AVCConfigurationBox config = new AVCConfigurationBox();

		public AVCSampleEntry() : base("avc1")
		{
			compressorname = String.Empty;
			// listChildren keeps this instance, so assigning a new object to config later leaves
			// the old box in the child list.
			listChildren.Add(config);
		}

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(new byte[16]);     // pre_defined, reserved, pre_defined[3]
			listData.AddRange(BitConverter.GetBytes(width).Reverse());
			listData.AddRange(BitConverter.GetBytes(height).Reverse());
			// 16.16 fixed point: the high half 0x0048 is the integer part 72.
			listData.AddRange(PCLUtility.GetByteArrayBigEndian((uint)0x00480000));   // horizresolution 72 dpi
			listData.AddRange(PCLUtility.GetByteArrayBigEndian((uint)0x00480000));   // vertresolution 72 dpi
			listData.AddRange(new byte[4]);      // reserved
			listData.AddRange(BitConverter.GetBytes((ushort)1).Reverse());    // frame_count
			// compressorname is a 32-byte counted string: a length byte, then the text, then
			// zeros. For "AVC" that is 3, the three bytes, and 28 zeros; the text is cut to 31
			// bytes so the length byte fits.
			byte[] abName = new byte[32];
			byte[] abText = Encoding.UTF8.GetBytes(compressorname);
			abName[0] = (byte)Math.Min(abText.Length, 31);
			Array.Copy(abText, 0, abName, 1, abName[0]);
			listData.AddRange(abName);
			// 0x0018 is a depth of 24.
			listData.AddRange(BitConverter.GetBytes((ushort)0x0018).Reverse());  // depth
			// -1 writes 0xFFFF.
			listData.AddRange(BitConverter.GetBytes((short)-1).Reverse());       // pre_defined
		}
	}

	/// <summary>
	/// DecoderSpecificInfo (tag 0x05) ISO 14496-1 7.2.6.7
	/// </summary>
	public class DecoderSpecificInfo
	{
		public List<byte> listInfo = new List<byte>();
		/// <summary>
		/// Repeated calls append, so the payloads are joined in call order.
		/// </summary>
		public void AddData(byte[] abData)
		{
			listInfo.AddRange(abData);
		}
	}

	/// <summary>
	/// DecoderConfigDescriptor (tag 0x04) ISO 14496-1 7.2.6.6
	/// </summary>
	public class DecoderConfigDescriptor
	{
		public byte objectTypeIndication { get; set; }
		public byte streamType { get; set; }
		public bool upStream { get; set; }
		public uint bufferSizeDB { get; set; }
		public uint maxBitrate { get; set; }
		public uint avgBitrate { get; set; }
		public List<DecoderSpecificInfo> listDecoderSpecificInfo = new List<DecoderSpecificInfo>();
	}

	/// <summary>
	/// ES_Descriptor (tag 0x03) ISO 14496-1 7.2.6.5
	/// </summary>
	public class ES_Descriptor
	{
		public ushort ES_ID { get; set; }
		public byte streamPriority { get; set; }
		public DecoderConfigDescriptor decConfigDescr = new DecoderConfigDescriptor();
	}

	/// <summary>
	/// 'esds' ISO 14496-14 5.6
	/// </summary>
	public class ESDBox : MP4BoxFull
	{
		public ES_Descriptor esDescriptor = new ES_Descriptor();
		public ESDBox() : base("esds") { }

		public override void PopulateData()
		{
			base.PopulateData();
			DecoderConfigDescriptor dcdConfig = esDescriptor.decConfigDescr;
			List<byte> listDecoderConfig = new List<byte>();
			listDecoderConfig.Add(dcdConfig.objectTypeIndication);
			// streamType fills the upper six bits, upStream bit 1, and the reserved bit 0 is 1.
			// For example, streamType 5 with upStream false gives 0x15.
			listDecoderConfig.Add((byte)((dcdConfig.streamType << 2) | (dcdConfig.upStream ? 2 : 0) | 1));
			// bufferSizeDB is 24 bits wide: Skip(1) drops the top byte of the 4-byte big-endian
			// value, so only its low three bytes are written.
			listDecoderConfig.AddRange(PCLUtility.GetByteArrayBigEndian(dcdConfig.bufferSizeDB).Skip(1));
			listDecoderConfig.AddRange(PCLUtility.GetByteArrayBigEndian(dcdConfig.maxBitrate));
			listDecoderConfig.AddRange(PCLUtility.GetByteArrayBigEndian(dcdConfig.avgBitrate));
			foreach (DecoderSpecificInfo dsi in dcdConfig.listDecoderSpecificInfo)
			{
				AddDescriptor(listDecoderConfig, 0x05, dsi.listInfo);
			}

			// The descriptors are built from the inside out because each size prefix needs the
			// finished length of its payload: DecoderSpecificInfo goes into
			// DecoderConfigDescriptor, that into ES_Descriptor, and that into listData.
			List<byte> listES = new List<byte>();
			listES.AddRange(BitConverter.GetBytes(esDescriptor.ES_ID).Reverse());
			// The three flag bits (stream dependence, URL, OCR stream) stay zero; only the five
			// priority bits are kept.
			listES.Add((byte)(esDescriptor.streamPriority & 0x1F));
			AddDescriptor(listES, 0x04, listDecoderConfig);
			AddDescriptor(listES, 0x06, new List<byte>() { 0x02 });    // SLConfigDescriptor, predefined 2 (MP4)
			AddDescriptor(listData, 0x03, listES);
		}

		/// <summary>
		/// Tag, size in the expandable 7-bit form, payload
		/// </summary>
		private static void AddDescriptor(List<byte> listTarget, byte bTag, List<byte> listPayload)
		{
			listTarget.Add(bTag);
			int iSize = listPayload.Count;
			// The size is split into 7-bit groups, most significant first, and every byte except
			// the last gets bit 0x80. For example, 200 (0xC8) gives 0x81 0x48; sizes under 128
			// take one byte, and 0 gives a single 0.
			List<byte> listSize = new List<byte>() { (byte)(iSize & 0x7F) };
			while ((iSize >>= 7) > 0)
			{
				listSize.Insert(0, (byte)(0x80 | (iSize & 0x7F)));
			}
			listTarget.AddRange(listSize);
			listTarget.AddRange(listPayload);
		}
	}

	/// <summary>
	/// 'mp4a' AudioSampleEntry ISO 14496-12 12.2.3 / 14496-14 5.6 with its 'esds' child
	/// </summary>
	public class MP4BOX_MP4AudioSampleEntry : MP4BOX_SampleEntry
	{
		public ushort channelcount = 2;
		public ushort samplesize = 16;
		public uint samplerate { get; set; }
		public ESDBox esds = new ESDBox();

		public MP4BOX_MP4AudioSampleEntry() : base("mp4a")
		{
			// As with avc1, this esds instance is the one written as the child.
			listChildren.Add(esds);
		}

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(new byte[8]);      // reserved
			listData.AddRange(BitConverter.GetBytes(channelcount).Reverse());
			listData.AddRange(BitConverter.GetBytes(samplesize).Reverse());
			listData.AddRange(new byte[4]);      // pre_defined, reserved
			// samplerate is written as 16.16 fixed point: 44100 shifted left 16 gives 0xAC440000,
			// and rates above 65535 lose their high bits.
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(samplerate << 16));
		}
	}
}
