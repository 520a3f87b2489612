/*
 * Models ISO base media (MP4) boxes that write themselves to a stream as a 32-bit big-endian size,
 * a four-character type and a payload. Each subclass overrides PopulateData to rebuild listData
 * from its fields, calling the base first so that a full box's version and flags come first.
 * Length and Write both call PopulateData, so changed fields never leave stale bytes. After
 * listData come any byte lists in listDataList and then child boxes, written recursively, which is
 * how containers nest their entries. Reversing BitConverter output gives big-endian fields on a
 * little-endian host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;



namespace PCLMellavan
{
	public class HMP4
	{
		public HMP4()
		{
		}
	}

	public partial class MP4Box
	{
		public byte[] abType;
		/// <summary>
		/// Filled only by Write, from Length. Its byte count (always 4) is all that Length uses
		/// before then.
		/// </summary>
		private uint uiSize { get; set; }
        public List<byte> listData = new List<byte>();
        public List<List<byte>> listDataList = new List<List<byte>>();
		public List<MP4Box> listChildren=new List<MP4Box>();
		public MP4Box(){}

		public MP4Box(string _sType)
		{
			sType = _sType;
		}

		/// <summary>
		/// The setter needs exactly 4 characters and stores their UTF-8 bytes. The getter decodes
		/// the first four bytes and throws if no type was ever set.
		/// </summary>
		public string sType 
		{ 
			get
			{
				if (abType == null)
				{
					throw new Exception("Type has not been assigned.");
				}
				return System.Text.UTF8Encoding.UTF8.GetString(abType, 0, 4);
			}
			set
			{
				if (value.Length != 4)
				{
					throw new Exception("The MP4 container box type must have exactly 4 character.  The current one is: " + value); 
				}
				abType = System.Text.UTF8Encoding.UTF8.GetBytes(value);			
			}
		} //length 4

		/// <summary>
		/// Total is 4 size bytes + type bytes + listData + every listDataList entry + each child's
		/// Length, counted recursively. Because PopulateData clears listData first, repeated calls
		/// do not accumulate.
		/// </summary>
		public virtual uint Length
		{
			get
			{
				PopulateData();
				uint uiLength = (uint)(BitConverter.GetBytes(uiSize).Length + abType.Length + listData.Count);
				foreach (List<byte> list in listDataList)
				{
					uiLength += (uint)list.Count;
				}
				foreach (MP4Box box in listChildren)
				{
					uiLength += box.Length;
				}
				return uiLength;
			}
		}

		public virtual void PopulateData()
		{
			listData.Clear();			
		}
		
		public virtual void Write(System.IO.Stream stream)
		{
			PopulateData();
			if (abType == null)
			{
				throw new Exception("Type has not been assined.");
			}
			
			// The size is computed after PopulateData, so it matches the bytes written next:
			// header, listData, extra lists, then children in list order.
			uiSize = Length;
			// Write uiSize!
			{
                byte[] abData = BitConverter.GetBytes(uiSize);
				stream.Write(abData.Reverse().ToArray(), 0, abData.Length);
			}
			// Write abType!
			stream.Write(abType, 0, abType.Length);

			// Write list Data!
			if (listData.Count > 0)
			{
				stream.Write(listData.ToArray(), 0, listData.Count);
			}

			foreach (List<byte> list in listDataList)
			{
				stream.Write(list.ToArray(), 0, list.Count);
			}
			foreach (MP4Box box in listChildren)
			{
				box.Write(stream);
			}
		}
	}

	public class MP4BoxFull:MP4Box
	{
		public byte version { get; set; } //1 byte
		public byte[] flags = new byte[3];
		public MP4BoxFull(string sType)
            : base(sType)
        { }

		/// <summary>
		/// Every full box payload therefore starts with 4 bytes: the version and then the three
		/// flag bytes.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.Add(version);
			listData.AddRange(flags);
		}
	}

	public partial class FileTypeBox : MP4Box
	{
		public FileTypeBox() : base("ftyp") { }
		

		public uint minor_version { get; set; }
		private byte[] major_brand = new byte[4];
		public List<string> compatible_brands = new List<string>();

		/// <summary>
		/// Payload is the major brand, the big-endian minor_version, then 4 bytes per compatible
		/// brand. For example, one compatible brand gives 12 bytes and a Length of 20. A brand that
		/// is not 4 characters throws while writing or measuring.
		/// </summary>
		public override void PopulateData()  
		{
			base.PopulateData();
			listData.AddRange(major_brand);
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(minor_version));
			if (compatible_brands!=null)
			{
				foreach(string s in compatible_brands)
				{
					if (s.Length!=4)
					{
						throw new Exception("A compatible brand does not have exactly 4 characters.  The wrong compatible brand is "+s);
					}
					listData.AddRange(UTF8Encoding.UTF8.GetBytes(s));
				}
			}
		}

		public string sMajorBrand 
		{
			get
			{
				return Encoding.UTF8.GetString(major_brand, 0, 4); 			
			}
			set
			{
				if (value.Length != 4)
				{
					throw new Exception("The MP4 FileTypeBox's major brand must have exactly 4 character.  The current one is: " + value); 
				}
				major_brand = Encoding.UTF8.GetBytes(value);
			}
		}
	}

	public class MP4Box_MovieHeader : MP4BoxFull
	{
		public MP4Box_MovieHeader() : base("mvhd") 
		{
			version = 0;
			flags = new byte[] { 0, 0, 0 };
		}

		public uint creation_time { get; set; }
		public uint modification_time { get; set; }
		public uint timescale { get; set; }
		public uint duration { get; set; }
		private int rate = 0x00010000;
		private short volume = 0x0100;
		private short reserved;
		private int[] ai_reserved = new int[2];
		private uint[] matrix = new uint[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 };
		private uint[] pre_defined = new uint[6];
		public uint next_track_ID = 3;



		/// <summary>
		/// Payload totals 100 bytes, so Length is 108. That is 4 version/flag bytes, four 4-byte
		/// times, rate 4, volume 2, reserved 2, two reserved ints 8, nine matrix values 36, six
		/// pre_defined 24 and next_track_ID 4.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(creation_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(modification_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(timescale).Reverse());
			listData.AddRange(BitConverter.GetBytes(duration).Reverse());
			listData.AddRange(BitConverter.GetBytes(rate).Reverse());
			listData.AddRange(BitConverter.GetBytes(volume).Reverse());
			listData.AddRange(BitConverter.GetBytes(reserved).Reverse());

			foreach (int i in ai_reserved)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}

			foreach (uint i in matrix)
			{
				listData.AddRange(BitConverter.GetBytes((int)i).Reverse());
			}
			foreach (uint i in pre_defined)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}

			listData.AddRange(BitConverter.GetBytes(next_track_ID).Reverse());
		}
	}

	public class MP4Box_TrackHeaderBox : MP4BoxFull
	{
		/// <summary>
		/// Flags {0, 0, 7} set the low three flag bits.
		/// </summary>
		public MP4Box_TrackHeaderBox() : base("tkhd") 
		{
			version = 0;
			flags = new byte[] { 0, 0, 7 };
		}
		public uint creation_time { get; set; }
		public uint modification_time { get; set; }
		public uint track_ID { get; set; }
		private uint reserved;
		public uint duration { get; set; }
		private uint[] aui_reserved = new uint[2];
		private short layer;
		private short alternate_group;
		public short volume = 0x0100;
		private ushort reserved2;
		private int[] matrix = new int[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 };
		/// <summary>
		/// Width and height are written as the raw uint values given, with no scaling here.
		/// </summary>
		public uint width { get; set; }
		public uint height { get; set; }

		/// <summary>
		/// Payload totals 84 bytes, so Length is 92. That is 4 version/flag bytes, five 4-byte
		/// fields, 8 reserved, four 2-byte fields and 36 matrix bytes, then width and height.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(creation_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(modification_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(track_ID).Reverse());
			listData.AddRange(BitConverter.GetBytes(reserved).Reverse());
			listData.AddRange(BitConverter.GetBytes(duration).Reverse());
			foreach (uint i in aui_reserved)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}
			listData.AddRange(BitConverter.GetBytes(layer).Reverse());
			listData.AddRange(BitConverter.GetBytes(alternate_group).Reverse());
			listData.AddRange(BitConverter.GetBytes(volume).Reverse());
			listData.AddRange(BitConverter.GetBytes(reserved2).Reverse());
			foreach (uint i in matrix)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}
			listData.AddRange(BitConverter.GetBytes(width).Reverse());
			listData.AddRange(BitConverter.GetBytes(height).Reverse());
		}
	}

	public class MP4Box_MediaHeaderBox : MP4BoxFull
	{
		public MP4Box_MediaHeaderBox() : base("mdhd") 
		{
			version = 0;
			flags = new byte[3];
		}
		public uint creation_time { get; set; }
		public uint modification_time { get; set; }
		public uint timescale { get; set; }
		public uint duration { get; set; }
		private ushort pad_language = 0x15C7;
		private ushort pre_defined;

		/// <summary>
		/// Payload is 24 bytes (4 version/flag bytes, four 4-byte fields, two 2-byte fields), so
		/// Length is 32.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(creation_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(modification_time).Reverse());
			listData.AddRange(BitConverter.GetBytes(timescale).Reverse());
			listData.AddRange(BitConverter.GetBytes(duration).Reverse());
			listData.AddRange(BitConverter.GetBytes(pad_language).Reverse());
			listData.AddRange(BitConverter.GetBytes(pre_defined).Reverse());
		}
	}

	public class MP4Box_HandlerBox : MP4BoxFull
	{		
		public MP4Box_HandlerBox() : base("hdlr")
		{
			version = 0;
			flags = new byte[3];
            name = "Mellavan Video Media Handler";
		}
		public uint pre_defined;
		private uint handler_type{ get; set; }
		private uint[] reserved = new uint[3];
		public string name { get; set; }

		/// <summary>
		/// Converts between a 4-character code such as "vide" and the handler_type uint, both ways
		/// through PCLUtility's big-endian helpers. A code that is not 4 characters throws.
		/// </summary>
		public string sHandlerType 
		{ 
			get
			{
				return System.Text.UTF8Encoding.UTF8.GetString(PCLUtility.GetByteArrayBigEndian(handler_type), 0, 4);
			}
			set
			{
				if (value.Length != 4)
				{
					throw new Exception("The handler type must have exactly 4 character.  The current one is: " + value); 
				}
				handler_type = PCLUtility.ToUIntBigEndian(UTF8Encoding.UTF8.GetBytes(value), 0); 
			}
		}

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(pre_defined));
			listData.AddRange(PCLUtility.GetByteArrayBigEndian(handler_type));
			foreach (uint i in reserved)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}
			// The name is written as UTF-8 followed by a NUL terminator, so the payload is 24
			// fixed bytes plus the name's byte count plus 1.
			listData.AddRange(UTF8Encoding.UTF8.GetBytes(name+"\0"));
		}
	}

	public class MP4Box_VideoMediaHeaderBox : MP4BoxFull
	{
		public MP4Box_VideoMediaHeaderBox() : base("vmhd")
		{
			version = 0;
			// Sets only the last flag byte to 1. The payload is 12 bytes, so Length is 20.
			flags[2] = 1;
		}
		private ushort graphicsmode;
		private ushort[] opcolor = new ushort[3];

		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(graphicsmode).Reverse());
			foreach (ushort i in opcolor)
			{
				listData.AddRange(BitConverter.GetBytes(i).Reverse());
			}
		}
	}

	public class MP4Box_SoundMediaHeaderBox : MP4BoxFull
	{
		public MP4Box_SoundMediaHeaderBox() : base("smhd")
		{
			version = 0;
			flags[2] = 0;
		}
		private short balance;
		private ushort reserved;

		/// <summary>
		/// Payload is 8 bytes, so Length is 16.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(balance).Reverse());
			listData.AddRange(BitConverter.GetBytes(reserved).Reverse());
		}
	}

	public class MP4Box_DataReferenceBox : MP4BoxFull
	{
		public MP4Box_DataReferenceBox() : base("dref") 
		{
			version = 0;
		}

		public uint entry_count { get; set; }

		/// <summary>
		/// Only the count goes into listData. Any entries have to be added as children, which Write
		/// emits after it, so a box with no children has Length 16.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(entry_count).Reverse());
		}
	}

	public class MP4Box_SampleDescription : MP4BoxFull
	{
		public MP4Box_SampleDescription() : base("stsd")
		{
			version = 0;
		}

		public uint entry_count { get; set; }

		/// <summary>
		/// As with dref, the sample entries follow as child boxes, and entry_count is not checked
		/// against how many there are.
		/// </summary>
		public override void PopulateData()
		{
			base.PopulateData();
			listData.AddRange(BitConverter.GetBytes(entry_count).Reverse());
		}
	}

	/// <summary>
	/// Derives from MP4Box rather than MP4BoxFull, so it has no version or flags. Its payload is
	/// six zero bytes followed by the 2-byte big-endian data_reference_index.
	/// </summary>
	public class MP4BOX_SampleEntry:MP4Box
	{
		public MP4BOX_SampleEntry(string sType)
            : base(sType)
        { }
		public ushort data_reference_index { get; set; }
		private byte[] reserved = new byte[6];


		public override void PopulateData()
		{
			base.PopulateData();
			foreach (byte b in reserved)
			{
				listData.Add(b);
			}
			listData.AddRange(BitConverter.GetBytes(data_reference_index).Reverse());
		}
	}
}
