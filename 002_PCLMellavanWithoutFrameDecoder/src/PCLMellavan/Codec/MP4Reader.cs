using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace PCLMellavan
{
	/// <summary>
	/// Reads ISO BMFF boxes from a seekable stream, big-endian
	/// </summary>
	public class PCLBinaryReader
	{
		private Stream _stream;

		public PCLBinaryReader(Stream stream)
		{
			_stream = stream;
		}

		public long Position
		{
			get { return (_stream.Position); }
			set { _stream.Position = value; }
		}

		/// <summary>
		/// Read may return fewer bytes than asked, so the loop repeats until iCount bytes are read.
		/// A stream that ends early throws EndOfStreamException.
		/// </summary>
		public byte[] ReadBytes(int iCount)
		{
			byte[] abData = new byte[iCount];
			int iRead = 0;
			while (iRead < iCount)
			{
				int i = _stream.Read(abData, iRead, iCount - iRead);
				if (i <= 0)
				{
					throw new EndOfStreamException("Only " + iRead + " of " + iCount + " bytes could be read.");
				}
				iRead += i;
			}
			return (abData);
		}

		public uint ReadUInt32()
		{
			byte[] ab = ReadBytes(4);
			// ab[0] << 24 is an int and goes negative for bytes of 0x80 and up. The uint cast
			// restores the bits.
			return ((uint)(ab[0] << 24 | ab[1] << 16 | ab[2] << 8 | ab[3]));
		}

		public ulong ReadUInt64()
		{
			ulong ulHigh = ReadUInt32();
			// The high word is read first, matching big-endian order.
			return ((ulHigh << 32) | ReadUInt32());
		}

		/// <summary>
		/// Reads the header of the box at the current position: a FileTypeBox for 'ftyp', a MediaDataBox for 'mdat', else an MP4Box.
		/// The position is left after the header; ReadBox consumes the rest.  Null at the end of the stream.
		/// </summary>
		public async Task<MP4Box> GetCurrentBoxAsync()
		{
			long lOffset = _stream.Position;
			byte[] abHeader = new byte[8];
			int iRead = 0;
			while (iRead < 8)
			{
				// A header cut short is treated like a clean end and returns null. The stream
				// stays past the partial bytes.
				int i = await _stream.ReadAsync(abHeader, iRead, 8 - iRead);
				if (i <= 0)
				{
					return (null);
				}
				iRead += i;
			}
			// The cast to uint comes before widening, so sizes of 2^31 and up stay positive.
			long lSize = (uint)(abHeader[0] << 24 | abHeader[1] << 16 | abHeader[2] << 8 | abHeader[3]);
			string sType = Encoding.UTF8.GetString(abHeader, 4, 4);
			int iHeaderSize = 8;
			// Size 1 means a 64-bit size follows the type, making the header 16 bytes. Size 0
			// means the box runs to the end of the stream, which needs a stream with a known
			// Length.
			if (lSize == 1)
			{
				lSize = (long)ReadUInt64();
				iHeaderSize = 16;
			}
			else if (lSize == 0)
			{
				lSize = _stream.Length - lOffset;
			}

			MP4Box boxCurrent;
			switch (sType)
			{
				case "ftyp":
					boxCurrent = new FileTypeBox();
					break;
				case "mdat":
					boxCurrent = new MediaDataBox();
					break;
				default:
					boxCurrent = new MP4Box(sType);
					break;
			}
			// The stream stays just after the header. ReadBox seeks from the recorded offset, so
			// it works wherever the stream was left.
			boxCurrent.SetPlace(lOffset, lSize, iHeaderSize);
			return (boxCurrent);
		}
	}

	public partial class MP4Box
	{
		protected long lBoxOffset;
		protected long lBoxSize;
		protected int iHeaderSize;

		internal void SetPlace(long lOffset, long lSize, int iHeader)
		{
			lBoxOffset = lOffset;
			lBoxSize = lSize;
			iHeaderSize = iHeader;
		}

		public string GetBoxType()
		{
			return (sType);
		}

		/// <summary>
		/// Size of the box read, header included
		/// </summary>
		public long GetBoxSize()
		{
			return (lBoxSize);
		}

		/// <summary>
		/// Offset of the box from the start of the stream it was read from
		/// </summary>
		public long GetOffSetInsideTheContainer()
		{
			return (lBoxOffset);
		}

		/// <summary>
		/// Consumes the box content; this one skips it
		/// </summary>
		public virtual void ReadBox(PCLBinaryReader reader)
		{
			// The base seeks past the whole box, children included.
			reader.Position = lBoxOffset + lBoxSize;
		}
	}

	public partial class FileTypeBox
	{
		public override void ReadBox(PCLBinaryReader reader)
		{
			reader.Position = lBoxOffset + iHeaderSize;
			major_brand = reader.ReadBytes(4);
			minor_version = reader.ReadUInt32();
			compatible_brands.Clear();
			// Brands are read only while four whole bytes remain. A 24-byte box with an 8-byte
			// header holds the major brand, the minor version and two brands.
			while (reader.Position + 4 <= lBoxOffset + lBoxSize)
			{
				compatible_brands.Add(Encoding.UTF8.GetString(reader.ReadBytes(4), 0, 4));
			}
			// The final seek also skips 1 to 3 trailing bytes that don't form a brand.
			reader.Position = lBoxOffset + lBoxSize;
		}
	}

	/// <summary>
	/// 'mdat' as read: frameByteArray holds one entry per length-prefixed frame (4-byte big-endian length + data)
	/// </summary>
	public class MediaDataBox : MP4BOX_MediaDataBox
	{
		public List<MP4Box> frameByteArray = new List<MP4Box>();

		public override void ReadBox(PCLBinaryReader reader)
		{
			// Each frame is an MP4Box with a 4-byte header and no type, so calling sType on it
			// throws.
			frameByteArray.Clear();
			long lEnd = lBoxOffset + lBoxSize;
			long lPosition = lBoxOffset + iHeaderSize;
			while (lPosition + 4 <= lEnd)
			{
				reader.Position = lPosition;
				// A length field of 16 gives a frame of 20 bytes, counted from the start of its
				// length field.
				long lFrameSize = 4 + (long)reader.ReadUInt32();
				// A frame that would run past the box ends the scan. The rest of the box is
				// skipped by the final seek.
				if (lPosition + lFrameSize > lEnd)
				{
					break;
				}
				MP4Box boxFrame = new MP4Box();
				boxFrame.SetPlace(lPosition, lFrameSize, 4);
				frameByteArray.Add(boxFrame);
				lPosition += lFrameSize;
			}
			reader.Position = lEnd;
		}
	}
}
