/*
 * Decodes an animated GIF into a sequence of full-canvas RGBA frames, each encoded as a JPEG
 * stream. RetrieveData copies the source file into a cache folder and walks the GIF block
 * structure to collect each frame's descriptor, extensions and color tables. It also rewrites
 * transparent color-table entries in the copy to a marker color. InitializeAsync then opens the
 * patched copy with the platform BitmapDecoder and prepares a background-filled canvas. Each
 * GetNextFrameAsync call applies the previous frame's disposal method to that canvas, lets
 * DrawFrame overlay the current frame while skipping its transparent color, and encodes the
 * result. The canvas, restore area, snapshot and frame index are shared, so frames must be
 * requested in order, and Clean removes the cached copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.Graphics.Imaging;
using Windows.Foundation.Metadata;

namespace ClassLibraryUniversal
{
    public class GIFDecoder
    {
        /// <summary>
        /// Entries of the file's global color table, read as RGB triples with alpha forced to 0xff;
        /// stays null when the file has no global table. Entries can later be compared with decoded
        /// pixels to detect transparency.
        /// </summary>
        public Color[] aGlobalColorTable;
        public const uint uiDefaultDelayMS = 100;

        /// <summary>
        /// Platform decoder over the patched cached copy; it is null until InitializeAsync
        /// succeeds, and GetNextFrameAsync reads frames from it by index.
        /// </summary>
        private BitmapDecoder _bd;
        private IRandomAccessStreamWithContentType _streamBD;     // _bd reads its frames from this stream, so it stays open until the next InitializeAsync() or Clean()

        public string sVersion { get; set; }
        /// <summary>
        /// Filled by LogicalScreenDescriptor.Parse during RetrieveData; its screen width and height
        /// size the canvas and every pixel offset computed in this class.
        /// </summary>
        public LogicalScreenDescriptor LogicalDescriptor { get; set; }

        /// <summary>
        /// One entry per image descriptor found, in file order, so index N is expected to match
        /// frame N of the BitmapDecoder.
        /// </summary>
        public List<ImageData> listImageData { get; set; }

        public Color clrBackgroundGlobal { get; set; }

        /// <summary>
        /// Holds a user-facing message after a failed step; RetrieveData and InitializeAsync both
        /// reset it to empty at their start.
        /// </summary>
        public string sError { get; set; }

        /// <summary>
        /// Size of the source file in bytes, taken from its basic properties; zero makes
        /// RetrieveData stop with an error message.
        /// </summary>
        public float fFileSize { get; set; }
        public static uint uiDecoderCount = 0;

        public GIFDecoder()
        {  
        }
        /// <summary>
        /// The finalizer starts Clean so that the cached copy and its stream are released when the
        /// decoder is collected.
        /// </summary>
        ~GIFDecoder()
        {
            Clean();
        }

        /// <summary>
        /// Releases the decoder stream and deletes the cached copy, then sweeps the cache folder
        /// for older leftovers. It only does work when both the cache folder and the cached file
        /// were set by RetrieveData.
        /// </summary>
        async Task Clean()
        {
            try
            {
                if (_sfCache != null && sfCachedFile != null)
                {
                    // The stream has to be closed before the file it reads from can be deleted.
                    if (_streamBD != null)
                        _streamBD.Dispose();
                    await sfCachedFile.DeleteAsync();

                    IReadOnlyList<StorageFile> sfList = await _sfCache.GetFilesAsync();
                    // Logs only when the folder holds between 11 and 19 files, so an ordinary
                    // small cache produces no log entry.
                    if (sfList.Count > 10 && sfList.Count < 20) Utility.LogMessageJsonAsync("Number of cached temp files: " + sfList.Count);

                    foreach (var cachedFile in sfList)
                    {
                        // Any cached file created more than half a day (12 hours) ago is deleted,
                        // including copies left by other decoder instances.
                        if ((DateTime.Now - cachedFile.DateCreated).TotalDays > 0.5)
                        {
                            cachedFile.DeleteAsync();
                        }
                    }
                }
            }
            catch (ArgumentException) { }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ~GIFDecoder():", ex);
            }
        }

        /// <summary>
        /// Folder in local app data that holds the randomly named copies; set in RetrieveData and
        /// read by Clean.
        /// </summary>
        StorageFolder _sfCache = null;
        /// <summary>
        /// Writable copy of the source GIF whose color tables get patched; InitializeAsync decodes
        /// this copy rather than the original.
        /// </summary>
        public StorageFile sfCachedFile = null;
        /// <summary>
        /// Parses the GIF at sfCurrent, builds listImageData, and patches transparency into a
        /// cached copy before calling InitializeAsync. Failures are reported through sError instead
        /// of exceptions. A null file returns at once, leaving earlier state and sError untouched.
        /// </summary>
        internal async Task RetrieveData(StorageFile sfCurrent)
        {
            if (sfCurrent == null)
                return;

            sError = "";
            Stream sr = null;
            Stream sw = null;
            try
            {
                fFileSize = (await sfCurrent.GetBasicPropertiesAsync()).Size;
                if (fFileSize == 0)
                {
                    sError = "The GIF file is empty.";
                }
                else
                {
                    StorageFolder sfApplicationData = ApplicationData.Current.LocalFolder;
                    _sfCache = await sfApplicationData.CreateFolderAsync("GIF File Cache", CreationCollisionOption.OpenIfExists);
                    // The copy is byte for byte identical, so every offset read from the source
                    // stream also addresses the same byte in the copy; the patching below relies
                    // on this.
                    sfCachedFile = await sfCurrent.CopyAsync(_sfCache, System.IO.Path.GetRandomFileName());
                    var dic = await sfCachedFile.Properties.RetrievePropertiesAsync(new string[] { "System.FileAttributes" });
                    if (dic != null)
                    {
                        // Clears all attribute flags on the copy, such as a read-only flag
                        // inherited from the source, before it is opened for writing below.
                        dic["System.FileAttributes"] = 0u;
                        await sfCachedFile.Properties.SavePropertiesAsync(dic);
                    }

                    try
                    {
                        // The source stream is only read and the copy stream is only written at
                        // specific offsets, so both must be open at once for the parse below.
                        sr = await sfCurrent.OpenStreamForReadAsync();
                        sw = await sfCachedFile.OpenStreamForWriteAsync();
                    }
                    catch (OutOfMemoryException)
                    {
                        sError = "Insufficient memory to decode this GIF file. Total Memory (MB):" + GC.GetTotalMemory(false) / 1000000 + "  We are trying to minimize the memory footprint of GIF Viewer without giving up too much performance.";
                        GC.Collect();
                        Utility.LogMessageJsonAsync("OutOfMemoryException from opening streams in RetrieveData().");
                    }
                    catch (UnauthorizedAccessException)
                    {
                        sError = "Unauthorized access.";
                    }
                    catch (Exception ex)
                    {
                        sError = "The file may be too large to be handled by this computer";
                        Utility.LogMessageJsonExAsynch("Exception from opening streams in RetrieveData(): ", ex);
                    }
                }

                // Marker color written into the copy's color tables in place of transparent
                // entries. Only its R, G and B bytes reach the file, so DrawFrame later matches
                // decoded pixels against these three channels.
                Color clrTransparent = Color.FromArgb(0x07, 0x5F, 0xDE, 0xFA);

                // Parsing runs only when both streams opened and the source passes the GIF check.
                // Otherwise the else branch disposes whatever was opened.
                if(sr != null && sw != null && GIFUtility.IsGIFFile(sr) == true)
                {
                    // Progress marker recorded in the log message if an unexpected exception
                    // escapes the parse.
                    int iLastWorkingPosition = 0;
                    try
                    {
                        // Both streams are closed at the end of this block, after the flush, so
                        // the patched copy is complete before InitializeAsync reopens it.
                        using (sw)
                        using (sr)
                        {
                            listImageData = new List<ImageData>();

                            aGlobalColorTable = null;

                            // Skips the three-byte GIF signature and reads the three-byte version,
                            // for example 89a.
                            sr.Seek(3, SeekOrigin.Begin);

                            string _version = "" + (char)sr.ReadByte() + (char)sr.ReadByte() + (char)sr.ReadByte();

                            // Appends to any existing value, so a first call on a fresh decoder
                            // yields "  GIF Version: 89a".
                            sVersion = sVersion + "  GIF Version: " + _version;

                            LogicalScreenDescriptor.Parse(sr, this);
                            iLastWorkingPosition = 1;


                            long lPostLogicalScrDesc = 0;
                            if (LogicalDescriptor.bGlobalColorTableFlag)
                            {
                                iLastWorkingPosition = 2;
                                // Position just after the logical screen descriptor, which is
                                // where the global color table starts; it is needed later to patch
                                // the copy's global transparent entry.
                                lPostLogicalScrDesc = sr.Position;
                                // The packed size field N gives 2^(N+1) entries, so N = 7 means
                                // 256 entries or 768 bytes.
                                ushort usColorTableSize = (ushort)(1 << (LogicalDescriptor.byteGCLSize + 1));
                                aGlobalColorTable = new Color[usColorTableSize];
                                for (int i = 0; i < usColorTableSize; ++i)
                                {
                                    aGlobalColorTable[i] = Color.FromArgb(0xff, (byte)sr.ReadByte(), (byte)sr.ReadByte(), (byte)sr.ReadByte());
                                }

                                // The background index is clamped to the last entry, so an index
                                // of 9 with a 4-entry table selects entry 3.
                                clrBackgroundGlobal = aGlobalColorTable[Math.Min(LogicalDescriptor.byteBackgroundColorIndex, usColorTableSize - 1)];
                            }
                            iLastWorkingPosition = 3;

                            bool bRun = true;
                            // Accumulates the extensions that precede an image, such as a graphic
                            // control extension, until the image separator attaches the descriptor
                            // and the entry is stored.
                            ImageData imageData = new ImageData();
                            iLastWorkingPosition = 4;

                            while (bRun)
                            {
                                // Each loop pass reads one block introducer; every branch must
                                // leave the stream at the next introducer.
                                int iByte = sr.ReadByte();
                                switch (iByte)
                                {
                                    // 0x2C is the GIF image separator.
                                    case 0x2C:
                                        iLastWorkingPosition = 5;
                                        ImageDescriptor.Parse(sr, ref imageData);
                                        if (imageData.imageDescriptor.bLocalColorTable == true)
                                        {
                                            imageData.aLocalColorTable = new Color[imageData.imageDescriptor.usLocalColorTableSize];
                                            // Position right after the image descriptor, which is
                                            // the start of this frame's local color table in both
                                            // the source and the copy.
                                            long lPos = sr.Position;
                                            if (imageData.graphicalControlExtension != null && imageData.graphicalControlExtension.bTransparentColor == true)
                                            {
                                                imageData.clrTransparent = clrTransparent;
                                                // Each table entry is three bytes, so a transparent
                                                // index of 5 is patched at lPos + 15 in the copy; sr
                                                // itself is not moved.
                                                long lLocalTransparentColorPos = lPos + imageData.graphicalControlExtension.byteTransparentColorIndex * 3;
                                                sw.Seek(lLocalTransparentColorPos, SeekOrigin.Begin);
                                                sw.WriteByte(clrTransparent.R);
                                                sw.WriteByte(clrTransparent.G);
                                                sw.WriteByte(clrTransparent.B);
                                            }

                                            for (int i = 0; i < imageData.imageDescriptor.usLocalColorTableSize; ++i)
                                            {
                                                imageData.aLocalColorTable[i] = Color.FromArgb(0xff, (byte)sr.ReadByte(), (byte)sr.ReadByte(), (byte)sr.ReadByte());
                                            }
                                        }
                                        else if (aGlobalColorTable != null && imageData.graphicalControlExtension != null && imageData.graphicalControlExtension.bTransparentColor == true)
                                        {
                                            // Without a local table, the transparent color is the
                                            // global table's real color at that index; the loop
                                            // below may later swap it for the marker.
                                            imageData.clrTransparent = aGlobalColorTable[imageData.graphicalControlExtension.byteTransparentColorIndex];
                                        }
                                        // Skips the LZW minimum code size byte that precedes image
                                        // data in the GIF format, then the call below consumes the
                                        // frame's data sub-blocks.
                                        sr.ReadByte();
                                        await GIFUtility.ReadDataBlock(sr, null);
                                        listImageData.Add(imageData);
                                        // A fresh entry keeps one frame's extensions from leaking
                                        // into the next frame.
                                        imageData = new ImageData();
                                        break;
                                    // 0x21 introduces an extension; the following label byte
                                    // selects plain text (0x01), graphic control (0xF9), comment
                                    // (0xFE) or application (0xFF).
                                    case 0x21:
                                        iLastWorkingPosition = 6;
                                        iByte = sr.ReadByte();
                                        switch (iByte)
                                        {
                                            case 0x01:
                                                await PlainTextExtension.Parse(sr, imageData);
                                                break;
                                            case 0xF9:
                                                GraphicControlExtension.Parse(sr, imageData);
                                                break;
                                            case 0xFE:
                                                await CommentExtension.Parse(sr, imageData);
                                                break;
                                            case 0xFF:
                                                await ApplicationExtension.Parse(sr, imageData);
                                                break;
                                            // Other labels are not consumed here, so the next
                                            // introducer is read from wherever the stream stands.
                                            default:
                                                break;
                                        }
                                        break;
                                    // 0x3B is the GIF trailer and ends the parse normally.
                                    case 0x3B:
                                        bRun = false;
                                        break;
                                    // Any other byte, including -1 from ReadByte at end of stream,
                                    // stops the loop; frames collected so far are kept and
                                    // processing continues.
                                    default:
                                        iLastWorkingPosition = 7;
                                        sError = "Unknown starter of a block.";
                                        Utility.LogMessageJsonAsync("Unknown starter of a block.");
                                        bRun = false;
                                        break;
                                }
                            }
                            iLastWorkingPosition = 8;

                            // Checks whether every transparent frame that uses the global table
                            // names the same transparent index, since one patched global entry can
                            // only serve all of them if that holds.
                            bool bAllTransparentColorTableSame = true;
                            bool bFoundOne = false;
                            GraphicControlExtension gceTemp = null;
                            foreach (var v in listImageData)
                            {
                                iLastWorkingPosition = 9;
                                if (v.graphicalControlExtension != null && v.graphicalControlExtension.bTransparentColor == true)
                                {
                                    if (v.imageDescriptor.bLocalColorTable == false)
                                    {
                                        bFoundOne = true;
                                        if (gceTemp != null && v.graphicalControlExtension.byteTransparentColorIndex != gceTemp.byteTransparentColorIndex)
                                        {
                                            bAllTransparentColorTableSame = false;
                                        }

                                        // Uses the real global color first; if the indices differ,
                                        // frames keep comparing against real colors instead of the
                                        // marker.
                                        v.clrTransparent = aGlobalColorTable[v.graphicalControlExtension.byteTransparentColorIndex];
                                        gceTemp = v.graphicalControlExtension;
                                    }
                                }
                            }

                            iLastWorkingPosition = 10;
                            // For example, three global-table frames all using index 4 cause entry
                            // 4 of the copy's global table to be rewritten to the marker, and
                            // those frames then match the marker.
                            if (bFoundOne && bAllTransparentColorTableSame)
                            {
                                iLastWorkingPosition = 11;
                                long lGlobalTransparentColorPos = lPostLogicalScrDesc + gceTemp.byteTransparentColorIndex * 3;
                                sw.Seek(lGlobalTransparentColorPos, SeekOrigin.Begin);
                                sw.WriteByte(clrTransparent.R);
                                sw.WriteByte(clrTransparent.G);
                                sw.WriteByte(clrTransparent.B);
                                foreach (var v in listImageData)
                                {
                                    if (v.graphicalControlExtension != null && v.graphicalControlExtension.bTransparentColor == true)
                                    {
                                        if (v.imageDescriptor.bLocalColorTable == false)
                                        {
                                            v.clrTransparent = clrTransparent;
                                        }
                                    }
                                }
                            }
                            // Flushing before the using block ends ensures the patched bytes reach
                            // the copy before the decoder opens it.
                            await sw.FlushAsync();
                            imageData = null;
                        }
                        await InitializeAsync();
                    }
                    catch (IndexOutOfRangeException)
                    {
                        sError = "Unable to decode this GIF file.";
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception in RetrieveGIFDataAsync(). iLastWorkingPositing: " + iLastWorkingPosition + System.Environment.NewLine, ex);
                        sError = "Error in decoding the GIF file:" + ex.Message;
                    }
                }
                else
                {
                    // Reached when a stream failed to open or the source is not a GIF; an earlier,
                    // more specific sError is kept.
                    if (sr != null)
                        sr.Dispose();
                    if (sw != null)
                        sw.Dispose();
                    if (string.IsNullOrEmpty(sError))
                        sError = "The file does not appear to be a GIF.";
                }

                clrTransparent = new Color();
            }
            catch (UnauthorizedAccessException)
            {
                sError = "Unauthorized access.";
            }
            catch (FileNotFoundException)
            {
                sError = "File not found.";
            }
            catch (Exception ex)
            {
                sError = "Error in decoding GIF:" + ex.Message;
                Utility.LogMessageJsonExAsynch("Exception in RetrieveData():", ex);
            }
        }

        /// <summary>
        /// Opens the patched cached copy with the platform GIF decoder and resets all per-playback
        /// state. It depends on LogicalDescriptor from RetrieveData. It can also be called again to
        /// restart playback from a clean canvas.
        /// </summary>
        public async Task InitializeAsync()
        {
            sError = string.Empty;

            try
            {
                if (sfCachedFile != null)
                {
                    // Any previous stream is closed first because only one decoder stream is kept.
                    if (_streamBD != null)
                        _streamBD.Dispose();
                    _streamBD = await sfCachedFile.OpenReadAsync();
                    _bd = await BitmapDecoder.CreateAsync(BitmapDecoder.GifDecoderId, _streamBD);
                    // Four bytes per pixel in RGBA order, so a 320x240 screen needs 307,200 bytes.
                    abImage = new byte[LogicalDescriptor.usLogicalScreenWidth * LogicalDescriptor.usLogicalScreenHeight * 4];
                    // Clearing these makes the first frame take the direct-draw path with no
                    // disposal applied.
                    restoreArea = null;
                    gifgcePrevious = null;
                    abPreviousFrame = null;
                    this.InitializeImageFrame(abImage);
                    uiCurrentFrameIndex = 0;
                }
                else                
                    sError = "Unable to cache the GIF file for processing";
            }
            catch (OutOfMemoryException)
            {
                Utility.LogMessageJsonAsync("Insufficient memory error in GIDecoder.InitializeAsync(). Image resolution: " + this.LogicalDescriptor.usLogicalScreenWidth + "x:" + this.LogicalDescriptor.usLogicalScreenHeight + " Total Memory(MB):" + GC.GetTotalMemory(false) / 1000000);
                sError = "Insufficient memory to play the GIF. Total Memory (MB):" + GC.GetTotalMemory(false) / 1000000 + "  We are trying to minimize the memory footprint of GIF Viewer without giving up too much performance.";
                GC.Collect();
            }
            catch (System.UnauthorizedAccessException ex)
            {
                sError = "Error in initializing the GIF decoder: " + ex.Message + " Please report this error if it keeps happening.";
                return;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in GIFDecoder.InitializeAsync():", ex);
                sError = "Error in initializing the GIF decoder";
            }
        }

        #region Bitmap GIF Decoding

        /// <summary>
        /// Full logical-screen canvas in RGBA8 that frames are composited onto; GetNextFrameAsync
        /// encodes it after each draw.
        /// </summary>
        private byte[] abImage;
        /// <summary>
        /// Rectangle of the last frame that had a graphic control extension; the next frame's
        /// disposal clears or restores only this area.
        /// </summary>
        private RestoreArea restoreArea;
        /// <summary>
        /// Graphic control extension of the frame drawn last; its disposal method is applied before
        /// the next frame is drawn.
        /// </summary>
        private GraphicControlExtension gifgcePrevious;
        /// <summary>
        /// Snapshot of the canvas taken before the latest frame was drawn, used by disposal method
        /// 3.
        /// </summary>
        private byte[] abPreviousFrame;
        private uint uiCurrentFrameIndex;
        
        /// <summary>
        /// Only rewinds the index; the canvas and disposal state are kept, unlike InitializeAsync.
        /// </summary>
        public void RestartFrameIndex()
        {
            uiCurrentFrameIndex = 0;
        }

        /// <summary>
        /// Drops both canvases to free memory. GetNextFrameAsync then fails and is logged until
        /// InitializeAsync allocates a new canvas.
        /// </summary>
        internal void ClearPixelData()
        {
            abImage = null;
            abPreviousFrame = null;
            GC.Collect();
        }
        /// <summary>
        /// Fills every pixel of a canvas of logical-screen size with the global background color.
        /// </summary>
        private void InitializeImageFrame(byte[] abFrame)
        {
            Color clrColor = new Color();
            if (clrBackgroundGlobal != null)
                clrColor = clrBackgroundGlobal;
            else
                clrColor = Windows.UI.Colors.Transparent;

            for (uint uiRow = 0; uiRow < LogicalDescriptor.usLogicalScreenHeight; uiRow++)
            {
                for (uint uiColumn = 0; uiColumn < LogicalDescriptor.usLogicalScreenWidth; uiColumn++)
                {
                    abFrame[(uiRow * LogicalDescriptor.usLogicalScreenWidth + uiColumn) * 4] = clrColor.R;
                    abFrame[(uiRow * LogicalDescriptor.usLogicalScreenWidth + uiColumn) * 4 + 1] = clrColor.G;
                    abFrame[(uiRow * LogicalDescriptor.usLogicalScreenWidth + uiColumn) * 4 + 2] = clrColor.B;
                    abFrame[(uiRow * LogicalDescriptor.usLogicalScreenWidth + uiColumn) * 4 + 3] = clrColor.A;
                }
            }
        }

        /// <summary>
        /// Returns a newly constructed GIFrame without reading or changing any decoder state.
        /// </summary>
        internal async Task<GIFrame> GetEmptyFrameAsync()
        {
            var gifRet = new GIFrame();
            return gifRet;
        }


        /// <summary>
        /// Decodes the frame at the current index, composites it onto the shared canvas, and
        /// returns the canvas as a JPEG stream, scaled by fScale. On any failure it logs and
        /// returns a GIFrame whose stream this method did not set.
        /// </summary>
        public async Task<GIFrame> GetNextFrameAsync(GIFrame.GIFrameType gFrameType = GIFrame.GIFrameType.BitmapImageAndArray, float fScale = 1.0f)
        {
            GIFrame gifRet = new GIFrame();
            uint uiLastWorkingPoint = 1;
            PixelDataProvider pdf = null;

            try
            {
                // Also guards against reading past the end; without a successful InitializeAsync
                // _bd is null, and the resulting exception is caught below.
                if (uiCurrentFrameIndex >= _bd.FrameCount)
                {
                    Utility.LogMessageJsonAsync("uiCurrentFrameIndex is beyond the range of BitmapDecoder's decoded frame range.");
                    return gifRet;
                }

                var bitMapFrame = await _bd.GetFrameAsync(uiCurrentFrameIndex);
                
                // Requests straight RGBA8, the same layout as the canvas, so bytes copy directly
                // and RGB marker matching works.
                pdf = await bitMapFrame.GetPixelDataAsync(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.ColorManageToSRgb);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in the first part of GetNextFrameAsync():", ex);
                return gifRet;
            } 

            try
            {
                if (pdf == null)
                {
                    Utility.LogMessageJsonAsync("Null pdf GetNextFrameAsync.");
                    return gifRet;
                }
                uiLastWorkingPoint = 2;
                var inMemoryRandomAccessStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                var bitmapEncoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, inMemoryRandomAccessStream);

                uiLastWorkingPoint = 3;
                byte[] bFrameBuffer = pdf.DetachPixelData();

                // Relies on the parsed image descriptors lining up one to one with the decoder's
                // frames.
                ImageData idCurrentFrameImageData = listImageData[(int)uiCurrentFrameIndex];
                GraphicControlExtension gce = idCurrentFrameImageData.graphicalControlExtension;
                uiLastWorkingPoint = 4;

                // Taken for the first frame and for any frame after one without a graphic control
                // extension; it draws with no disposal and no snapshot.
                if (gifgcePrevious == null)
                {
                    uiLastWorkingPoint = 41;
                    this.DrawFrame(abImage, bFrameBuffer, idCurrentFrameImageData);
                }
                else if (gifgcePrevious != null)
                {
                    uiLastWorkingPoint = 43;
                    switch (gifgcePrevious.byteDisposalMethod)
                    {
                        // Disposal method 2 restores the previous frame's rectangle to the
                        // background color.
                        case 2:
                            Color _clrColor;
                           
                                if (restoreArea != null)
                                {
                                    _clrColor = Windows.UI.Colors.Transparent;
                                    if (clrBackgroundGlobal != null)
                                        _clrColor = clrBackgroundGlobal;
                                    for (uint uiRow = 0; uiRow < restoreArea.usHeight; uiRow++)
                                    {
                                        for (uint uiColumn = 0; uiColumn < restoreArea.usWidth; uiColumn++)
                                        {
                                            uint uiX = uiColumn + restoreArea.usX;
                                            uint uiY = uiRow + restoreArea.usY;

                                            if (restoreArea != null)
                                            {
                                                abImage[((uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4)] = _clrColor.R;
                                                abImage[((uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4) + 1] = _clrColor.G;
                                                abImage[((uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4) + 2] = _clrColor.B;
                                                abImage[((uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4) + 3] = _clrColor.A;
                                            }
                                        }
                                    }
                                }
                        
                            break;
                        // Disposal method 3 restores the previous frame's rectangle from the
                        // snapshot. For a first frame that uses it, abPreviousFrame is still null,
                        // so nothing is restored.
                        case 3:
                                if (abPreviousFrame != null)
                                {
                                    if (restoreArea != null)
                                    {
                                        for (uint uiRow = 0; uiRow < restoreArea.usHeight; uiRow++)
                                        {
                                            for (uint uiColumn = 0; uiColumn < restoreArea.usWidth; uiColumn++)
                                            {
                                                uint uiX = uiColumn + restoreArea.usX;
                                                uint uiY = uiRow + restoreArea.usY;

                                                if (restoreArea != null)
                                                {
                                                    abImage[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4] = abPreviousFrame[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4];
                                                    abImage[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 1] = abPreviousFrame[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 1];
                                                    abImage[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 2] = abPreviousFrame[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 2];
                                                    abImage[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 3] = abPreviousFrame[(uiY * LogicalDescriptor.usLogicalScreenWidth + uiX) * 4 + 3];
                                                }
                                            }
                                        }
                                    }
                                }
                            
                            break;
                        // Methods 0 and 1 leave the previous frame's pixels in place.
                        case 0:
                        case 1:
                        default:
                            break;
                    }
                    // The snapshot is taken after disposal and before drawing, so it holds the
                    // canvas as it was before this frame.
                    abPreviousFrame = (byte[])abImage.Clone();
                    this.DrawFrame(abImage, bFrameBuffer, idCurrentFrameImageData);
                }
                uiLastWorkingPoint = 5;
                // A frame without a graphic control extension leaves the earlier restore area in
                // place.
                if (gce != null)
                {
                    restoreArea = new RestoreArea
                    {
                        usX = idCurrentFrameImageData.imageDescriptor.usLeftPosition,
                        usY = idCurrentFrameImageData.imageDescriptor.usTopPosition,
                        usWidth = idCurrentFrameImageData.imageDescriptor.usWidth,
                        usHeight = idCurrentFrameImageData.imageDescriptor.usHeight
                    };
                }

                gifgcePrevious = gce;
                uiLastWorkingPoint = 6;

                // For example, a 400x300 screen at 0.5 is encoded as 200x150; at 1.0 the encoder
                // keeps the full size.
                if (fScale != 1.0f)
                {
                    bitmapEncoder.BitmapTransform.ScaledHeight = (uint)(LogicalDescriptor.usLogicalScreenHeight * fScale);
                    bitmapEncoder.BitmapTransform.ScaledWidth = (uint)(LogicalDescriptor.usLogicalScreenWidth * fScale);
                }
             
                // The pixels are always supplied at full logical-screen size with 96 DPI; any
                // scaling comes only from the transform above. The JPEG output does not keep the
                // alpha channel.
                bitmapEncoder.SetPixelData(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, LogicalDescriptor.usLogicalScreenWidth, LogicalDescriptor.usLogicalScreenHeight, 96d, 96d, abImage);
                uiLastWorkingPoint = 7;
                await bitmapEncoder.FlushAsync();
                uiLastWorkingPoint = 8;

           
                // Both supported frame types return the same encoded stream.
                switch (gFrameType)
                {
                    case GIFrame.GIFrameType.BitmapImageAndArray:
                        gifRet.imrs = inMemoryRandomAccessStream;
                        break;

                    case GIFrame.GIFrameType.InMemoryRandomAccessStream:
                        gifRet.imrs = inMemoryRandomAccessStream;
                        break;

                    default:
                        Utility.LogMessageJsonAsync("Unhandled gFrameType in GetNextFrameAsync():" + gFrameType);
                        break;
                }

                // The index advances only after a successful encode, so a failed call retries the
                // same frame next time.
                this.uiCurrentFrameIndex++;
               
               
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in GetNextFrameAsync(). Last working point: " + uiLastWorkingPoint + " Exception:", ex);
            }
            return gifRet;
        }

        /// <summary>
        /// Overlays one decoded frame onto the canvas at its descriptor offset, skipping pixels
        /// whose RGB equals the frame's transparent color. Per pixel, canvas index = ((row + dy) *
        /// logW + column + dx) * 4; with logW 100, dx 10, dy 5, row 2 and column 3 this gives 2852.
        /// </summary>
        private void DrawFrame(byte[] abImage, byte[] abFrame, ImageData imageData)
        {
            try
            {
                bool bTransparent = false;
                // check if transparent
                if (imageData.graphicalControlExtension != null && imageData.graphicalControlExtension.bTransparentColor == true)
                {
                    bTransparent = true;
                }

                // images frame settings
                uint height = imageData.imageDescriptor.usHeight;         // image height   
                uint width = imageData.imageDescriptor.usWidth;           // image width
                uint dx = imageData.imageDescriptor.usLeftPosition;       // x-offset from left
                uint dy = imageData.imageDescriptor.usTopPosition;        // y-offset from top
                uint logW = LogicalDescriptor.usLogicalScreenWidth;

                var transparentColor = imageData.clrTransparent;

                for (uint uiRow = 0; uiRow < height; uiRow++)
                {
                    for (uint uiColumn = 0; uiColumn < width; uiColumn++)
                    {
                        uint uiLocationInFrameX = uiColumn + dx;
                        uint uiPixelIndexInFrame = (uiRow + dy) * logW + uiLocationInFrameX;
                        uint pos = uiPixelIndexInFrame * 4;
                        try
                        {
                            // abFrame holds only the frame rectangle, so for width 20, row 2 and
                            // column 3 the source offset is (2 * 20 + 3) * 4 = 172.
                            uint rectPos = (uiRow * width + uiColumn) * 4;

                            // Without transparency every pixel is copied; with it, a pixel is
                            // skipped only when all three of R, G and B match, and alpha is not
                            // compared.
                            if (bTransparent == false || abFrame[rectPos] != transparentColor.R || abFrame[rectPos+1] != transparentColor.G || abFrame[rectPos+2] != transparentColor.B)
                            {
                                abImage[pos] = abFrame[rectPos];
                                abImage[pos + 1] = abFrame[rectPos + 1];
                                abImage[pos + 2] = abFrame[rectPos + 2];
                                abImage[pos + 3] = abFrame[rectPos + 3];
                            }
                        }
                        catch (Exception ex)
                        {
                            // An out-of-range pixel is logged and skipped, so the remaining pixels
                            // are still drawn. The message depends on whether the frame's extent
                            // covers more area than the logical screen.
                            if (LogicalDescriptor.usLogicalScreenWidth * LogicalDescriptor.usLogicalScreenHeight < (imageData.imageDescriptor.usWidth + imageData.imageDescriptor.usLeftPosition) * (imageData.imageDescriptor.usHeight + imageData.imageDescriptor.usTopPosition))
                            {
                                Utility.LogMessageJsonAsync("Frame is larger than the image in DrawFrame()");
                            }
                            else
                            {
                                Utility.LogMessageJsonExAsynch("Exception in abImage[] population in DrawFrame():", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in DrawFrame():", ex);
            }
        }
        #endregion
    }
}
