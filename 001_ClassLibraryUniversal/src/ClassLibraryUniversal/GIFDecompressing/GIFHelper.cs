using PCLMellavan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.UI;
using System.IO;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;

namespace ClassLibraryUniversal
{
    public struct GIFrame
    {
        public enum GIFrameType
        {
            BitmapImageAndArray,
            InMemoryRandomAccessStream
        };

        public InMemoryRandomAccessStream imrs { get; set; }
    };

    #region LogicalScreenDescriptor
    public struct LogicalScreenDescriptor
    {
        public ushort usLogicalScreenWidth { get; set; }
        public ushort usLogicalScreenHeight { get; set; }
        public byte byteBackgroundColorIndex { get; set; }
        public byte bytePixelAspectRatio { get; set; }
        public bool bGlobalColorTableFlag { get; set; }
        public byte byteColorResolution { get; set; }
        public bool bSortFlag { get; set; }
        public byte byteGCLSize { get; set; }
        /// <summary>
        /// The stream must be positioned at the first of the 7 descriptor bytes. The result is
        /// stored on the decoder rather than returned.
        /// </summary>
        internal static void Parse(System.IO.Stream stream, GIFDecoder gifDecoder)
        {
            LogicalScreenDescriptor logicalScreenDescriptor = new LogicalScreenDescriptor();
            // GIF stores 16-bit values low byte first. Bytes 0x40, 0x01 give 0x40 + (0x01 << 8) =
            // 320.
            logicalScreenDescriptor.usLogicalScreenWidth = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            logicalScreenDescriptor.usLogicalScreenHeight = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));

            // At end of stream ReadByte returns -1, and the casts here turn that into 0xFF rather
            // than raising an error.
            byte packedBitfield = (byte)stream.ReadByte();
            // Bit offsets here count from the most significant bit, matching the GIF packed-field
            // layout. The flag sits in the top bit, resolution in the next 3, sort in 1, and table
            // size in the low 3.
            logicalScreenDescriptor.bGlobalColorTableFlag
                = (PCLUtility.GetBigEndianBits(packedBitfield, 0, 1) == 0 ? false : true);
            logicalScreenDescriptor.byteColorResolution = PCLUtility.GetBigEndianBits(packedBitfield, 1, 3);
            logicalScreenDescriptor.bSortFlag
                = (PCLUtility.GetBigEndianBits(packedBitfield, 4, 1) == 0 ? false : true);
            // Unlike usLocalColorTableSize, this keeps the raw 3-bit field n. The global table
            // holds 2^(n+1) entries, so n = 7 means 256 colors.
            logicalScreenDescriptor.byteGCLSize = PCLUtility.GetBigEndianBits(packedBitfield, 5, 3);

            logicalScreenDescriptor.byteBackgroundColorIndex = (byte)stream.ReadByte();
            logicalScreenDescriptor.bytePixelAspectRatio = (byte)stream.ReadByte();
            gifDecoder.LogicalDescriptor = logicalScreenDescriptor;
        }
    };
    #endregion

    #region CommentExtension/PlainTextExtension/ApplicationExtension
    public class ImageData
    {
        public GraphicControlExtension graphicalControlExtension { get; set; }
        public CommentExtension commentExtension { get; set; }
        public PlainTextExtension plainTextExtension { get; set; }
        internal ApplicationExtension applicationExtension { get; set; }
        public ImageDescriptor imageDescriptor { get; set; }
        public Color[] aLocalColorTable { get; set; }
        public Color clrTransparent { get; set; }
    }

    public struct ImageDescriptor
    {
        public ushort usLeftPosition { get; set; }
        public ushort usTopPosition { get; set; }
        public ushort usWidth { get; set; }
        public ushort usHeight { get; set; }
        public bool bLocalColorTable { get; set; }
        public bool bInterlaceFlag { get; set; }
        public bool bSortFlag { get; set; }
        byte byteReserved { get; set; }
        public ushort usLocalColorTableSize { get; set; }
        /// <summary>
        /// The stream must be positioned just after the image separator. Nine bytes are consumed,
        /// and any local color table that follows is left unread.
        /// </summary>
        internal static void Parse(System.IO.Stream stream, ref ImageData imageData)
        {
            ImageDescriptor imageDescriptor = new ImageDescriptor();
            imageDescriptor.usLeftPosition = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));

            imageDescriptor.usTopPosition = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            
            imageDescriptor.usWidth = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            
            imageDescriptor.usHeight = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));

            byte packedBitfield = (byte)stream.ReadByte();
            imageDescriptor.bLocalColorTable = 
                (PCLUtility.GetBigEndianBits(packedBitfield, 0, 1) == 0 ? false : true);
            imageDescriptor.bInterlaceFlag = 
                (PCLUtility.GetBigEndianBits(packedBitfield, 1, 1) == 0 ? false : true);
            imageDescriptor.bSortFlag = 
                (PCLUtility.GetBigEndianBits(packedBitfield, 2, 1) == 0 ? false : true);
            imageDescriptor.byteReserved = PCLUtility.GetBigEndianBits(packedBitfield, 3, 2);
            // This expands the 3-bit size field to an entry count: field value 2 gives 1 << 3 = 8
            // entries, and 7 gives 256. A field of 0 still yields 2, even when bLocalColorTable is
            // false.
            imageDescriptor.usLocalColorTableSize = (UInt16)(1 << (PCLUtility.GetBigEndianBits(packedBitfield, 5, 3) + 1));
            
            imageData.imageDescriptor = imageDescriptor;
        }
    };
    /// <summary>
    /// http://www.w3.org/Graphics/GIF/spec-gif89a.txt
    /// </summary>
    public class GraphicControlExtension
    {
        public byte bPacketFields { get; set; }
        public byte bReserved { get; set; }
        public byte byteDisposalMethod { get; set; }
        public byte bUserInput { get; set; }
        public bool bTransparentColor { get; set; }
        public UInt16 usDelay { get; set; }
        public UInt32 uiDelayIndex { get; set; }
        public byte byteTransparentColorIndex { get; set; }
        internal static void Parse(System.IO.Stream stream, ImageData imageData)
        {
            byte byteBlockSize = (byte)stream.ReadByte();
            // A block size other than 4 is only logged. The fixed 4-byte layout is still read.
            if (byteBlockSize != 4)
            {
                Utility.LogMessageJsonAsync("GCE block size is not 4 :" +byteBlockSize);
            }
            GraphicControlExtension graphicControlExtension = new GraphicControlExtension();
            byte packedBitfield = (byte)stream.ReadByte();
            graphicControlExtension.bReserved = PCLUtility.GetBigEndianBits(packedBitfield, 0, 3);
            // The disposal method is the 3 bits after the 3 reserved bits. Only the value is
            // stored; this parser does not act on it.
            graphicControlExtension.byteDisposalMethod = PCLUtility.GetBigEndianBits(packedBitfield, 3, 3);
            graphicControlExtension.bUserInput = PCLUtility.GetBigEndianBits(packedBitfield, 6, 1);
            graphicControlExtension.bTransparentColor
                = (PCLUtility.GetBigEndianBits(packedBitfield, 7, 1) == 0 ? false : true);

            // The offset is captured before the two delay bytes are read, so it points at the
            // first byte of the little-endian delay field.
            graphicControlExtension.uiDelayIndex = (UInt32)stream.Position;
            graphicControlExtension.usDelay = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));

            // GIF delays are in hundredths of a second, so a stored zero becomes 10, or 100 ms.
            // After parsing, usDelay is never 0.
            if(graphicControlExtension.usDelay== 0)
            {
                graphicControlExtension.usDelay = 10;
            }

            graphicControlExtension.byteTransparentColorIndex = (byte)stream.ReadByte();
            // The block terminator is consumed so the stream is left at the start of the next
            // block.
            byte terminator = (byte)stream.ReadByte();
            imageData.graphicalControlExtension = graphicControlExtension;
        }
    };
    public class CommentExtension
    {
        string sComment { get; set; }
        internal static async Task Parse(System.IO.Stream stream, ImageData imageData)
        {
            List<byte> listComment = new List<byte>();
            // The data sub-blocks are gathered into one byte list before decoding, so a comment
            // split across sub-blocks becomes one string.
            await GIFUtility.ReadDataBlock(stream, listComment);
            CommentExtension commentExtension = new CommentExtension();
            commentExtension.sComment = UTF8Encoding.UTF8.GetString(listComment.ToArray(), 0, listComment.Count);
            imageData.commentExtension = commentExtension;
        }
    };
    public class PlainTextExtension
    {
        ushort usGridLeft { get; set; }
        ushort usGridTop { get; set; }
        ushort usGridWidth { get; set; }
        ushort usGridHeight { get; set; }
        byte byteCharacterCellWidth { get; set; }
        byte byteCharacterCellHeight { get; set; }
        byte byteForegroundColorIndex { get; set; }
        byte byteBackgroundColorIndex { get; set; }
        string sText { get; set; }

        internal static async Task Parse(Stream stream, ImageData imageData)
        {
            Utility.LogMessageJsonAsync("PlainTextExtension");
            PlainTextExtension plainTextData = new PlainTextExtension();
            int byteBlockSize;
            // A size other than 12 is only logged, and the 12-byte layout below is read
            // regardless.
            if ((byteBlockSize = stream.ReadByte()) != 12)
            {
                Utility.LogMessageJsonAsync("Block Size of lain Text Extension is not equal to 12." + byteBlockSize);
            }
            plainTextData.usGridLeft = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            plainTextData.usGridTop = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            plainTextData.usGridWidth = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            plainTextData.usGridHeight = (UInt16)(stream.ReadByte() + (stream.ReadByte() << 8));
            plainTextData.byteCharacterCellWidth = (byte)stream.ReadByte();
            plainTextData.byteCharacterCellHeight = (byte)stream.ReadByte();
            plainTextData.byteForegroundColorIndex = (byte)stream.ReadByte();
            plainTextData.byteBackgroundColorIndex = (byte)stream.ReadByte();
            List<byte> listText = new List<byte>();
            await GIFUtility.ReadDataBlock(stream, listText);
            plainTextData.sText = UTF8Encoding.UTF8.GetString(listText.ToArray(), 0, listText.Count);
            imageData.plainTextExtension = plainTextData;
        }
    };
    internal class ApplicationExtension
    {
        string sApplicationIdentifier { get; set; }
        byte[] abApplicationAuthenticationCode = new byte[3];
        List<byte> listApplicationData { get; set; }
        internal static async Task Parse(Stream stream, ImageData imageData)
        {
            ApplicationExtension applicationData = new ApplicationExtension();
            int byteBlockSize;
            if ((byteBlockSize = stream.ReadByte()) != 11)
            {
                Utility.LogMessageJsonAsync("Block Size of lain Text Extension is not equal to 11." + byteBlockSize);
            }
            byte[] abAppID = new byte[8];
            // An 8-byte identifier is followed by a 3-byte authentication code, making the 11
            // bytes the block size announces.
            await stream.ReadAsync(abAppID, 0, 8);
            applicationData.sApplicationIdentifier = UTF8Encoding.UTF8.GetString(abAppID, 0, 8);
            applicationData.abApplicationAuthenticationCode[0] = (byte)stream.ReadByte();
            applicationData.abApplicationAuthenticationCode[1] = (byte)stream.ReadByte();
            applicationData.abApplicationAuthenticationCode[2] = (byte)stream.ReadByte();
            applicationData.listApplicationData = new List<byte>();
            await GIFUtility.ReadDataBlock(stream, applicationData.listApplicationData);
            imageData.applicationExtension = applicationData;
        }
    };
    #endregion

    internal class RestoreArea
    {
        public UInt16 usX { get; set; }
        public UInt16 usY { get; set; }
        public UInt16 usWidth { get; set; }
        public UInt16 usHeight { get; set; }
    }
}
