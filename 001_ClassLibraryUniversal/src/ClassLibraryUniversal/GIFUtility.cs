using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using PCLMellavan;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;


namespace ClassLibraryUniversal
{
    /// <summary>
    /// Static helpers that detect GIF data and play GIF frames into a XAML Image. Frames are either
    /// shown straight from the decoder or first cached as scaled frames in temp files.
    /// </summary>
    public class GIFUtility
    {
        public delegate void FinishCallback();
        public static String sPlayGIFError = "";

        /// <summary>
        /// Matches only at offset 0, so "GIF" found later in the data does not count. Null data
        /// gives false.
        /// </summary>
        public static bool IsGIFFile(byte[] abData)
        {
            bool bResult = false;
            if (abData != null && abData.IndexOf((new byte[] { (byte)'G', (byte)'I', (byte)'F' })) == 0)
            {
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// Reads from the stream's current position and moves it forward by one to three bytes, so
        /// rewind the stream before reusing it. ReadByte returns -1 at end of stream, which never
        /// equals a letter, so a short stream gives false.
        /// </summary>
        public static bool IsGIFFile(Stream stream)
        {
            bool bResult = false;
            if (stream != null)
            {
                try
                {
                    if (stream.ReadByte() == (byte)'G' && stream.ReadByte() == (byte)'I' && stream.ReadByte() == (byte)'F')
                    {
                        bResult = true;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions whose message contains this code are swallowed without logging.
                    // Every exception path still returns false.
                    if (!e.Message.Contains("0x800700AA"))
                    {
                        Utility.LogMessageJsonExAsynch("Exception in IsGIFFile():", e);
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Always returns a decoder unless RetrieveData throws, so callers' null checks only guard
        /// against that case.
        /// </summary>
        public static async Task<GIFDecoder> CreateGIFDecoderAsync(StorageFile sfCurrent)
        {
            GIFDecoder gd = new GIFDecoder();

            await gd.RetrieveData(sfCurrent);    // lee datos a memoria

            return gd;
        }


        /// <summary>
        /// Bytes are appended to listDataBlock when it is given; a null list just skips the block.
        /// At end of stream ReadByte gives -1, which the cast turns into 255, so the loop tries a
        /// 255-byte read and leaves through the short-read branch.
        /// </summary>
        public static async Task ReadDataBlock(Stream stream, List<Byte> listDataBlock=null)        // "DataBlock": a sequence of data sub-blocks and a block terminator at the end
        {                                                             //   each sub-block starts with a length byte followed by that many data bytes

            try {                                                 //   => the entire size of a sub-block is its length+1; The max would be 255+1=256 bytes
                // First read the DataSubBlocks
                byte bLengthSubBlock = (byte)stream.ReadByte();   // read the number of data bytes in the sub-block
                while (bLengthSubBlock>0) {
                    byte[] abDataSubBlock = new byte[bLengthSubBlock];
                    // On a short read the partial sub-block is dropped, not added to the list, and
                    // the loop ends without throwing.
                    if (await stream.ReadAsync(abDataSubBlock, 0, bLengthSubBlock) == bLengthSubBlock) {

                        // Add each byte to the list of bytes
                        if (listDataBlock!=null)
                            listDataBlock.AddRange(abDataSubBlock);

                        bLengthSubBlock = (byte)stream.ReadByte();
                    }
                    else {
                        Utility.LogMessageJsonAsync("Number of read bytes is not equal to the requested number");
                        bLengthSubBlock = 0;        // break out of the loop
                    }
                }
            }
            catch (Exception ex) {
                // The original exception type and stack trace are not kept; only its message is
                // carried over.
                throw new Exception("Exception in ReadDataBlock(): " + ex.Message + " The data may be corrupted or its format is wrong");
            }
        }



        /// <summary>
        /// async void, so callers cannot await it or see its exceptions; all failures are logged
        /// here. Playback stops when bDisposed is set, when the decoder reports an error, or after
        /// one pass if bLooping is false.
        /// </summary>
        public static async void PlayGIFAsync(StorageFile sf, Image image, boolClass bDisposed,
                bool bLooping, FinishCallback finishCallback=null)
        {
            try {
                GIFDecoder gd = await GIFUtility.CreateGIFDecoderAsync(sf);
                while (gd != null && string.IsNullOrEmpty(gd.sError) && !bDisposed.bValue) {
                    // Each pass restarts at frame 0.
                    gd.RestartFrameIndex();
                    for (int iFrame=0; iFrame<gd.listImageData.Count; iFrame++) {       // loop through all frames
                        if (bDisposed.bValue)
                            break;

                        // Get next frame

                        DateTime dtStart = DateTime.Now;
                        GIFrame gframe = await gd.GetNextFrameAsync(GIFrame.GIFrameType.InMemoryRandomAccessStream, 1.0f);
                        

                        // A frame without an in-memory stream is skipped and gets no delay.
                        if (gframe.imrs != null) {      // it is the InMemoryRandomAccessStream type
                            // Display frame
                            BitmapImage bitmapimage = new BitmapImage();

                            bitmapimage.SetSource(gframe.imrs);
                            image.Source = bitmapimage;             // set the source of the image

                            TimeSpan tsDelay = TimeSpan.FromMilliseconds(GIFDecoder.uiDefaultDelayMS);      // 100 ms default
                            if (gd.listImageData[iFrame].graphicalControlExtension!=null) {       // should always be non-null
                                // The delay is in hundredths of a second: usDelay 5 gives 50 ms,
                                // and 0 gives no wait.
                                tsDelay = TimeSpan.FromMilliseconds(gd.listImageData[iFrame].graphicalControlExtension.usDelay*10);
                                                    // usDelay is in 10 ms increments
                            }
                            
                            // Decode and display time counts against the frame delay. For example,
                            // a 100 ms delay after 30 ms of work waits 70 ms.
                            TimeSpan ts = DateTime.Now - dtStart;
                            if (tsDelay>ts) {
                                // Add a delay if needed
                                if ((tsDelay-ts).TotalSeconds<0.3)
                                    await Task.Delay(tsDelay - ts);
                                else {
                                    // Waits of 0.3 s or more are split into 0.1 s polls so that
                                    // disposal ends a long frame within about 0.1 s.
                                    await Task.Delay(TimeSpan.FromSeconds(0.3));  // first delay 0.3 seconds
                                    do {
                                        await Task.Delay(TimeSpan.FromSeconds(0.1));
                                    } while (DateTime.Now-dtStart<tsDelay && !bDisposed.bValue);
                                }
                            }
                        }

                    } // end for loop

                    // A pass cut short by disposal neither runs the callback nor loops. When
                    // looping, the callback runs after every full pass.
                    if (!bDisposed.bValue) {
                        if (finishCallback != null)
                            finishCallback();       // eg. delete the source file

                        if (!bLooping)
                            break;
                    }
                }

                gd=null;   // deallocate object from memory
            }
            catch (Exception ex) {
                Utility.LogMessageJsonExAsynch("Exception in PlayGIFAsync():", ex);
            }
        }

        private static uint uiDebugVisibleCount = 0;     // to keep track how many GIFs are being played synchronously. [2019.12.02] Discovered that the same GIF is sometimes played multiple times simultaneously (see the function below for more detail)

        /// <summary>
        /// Encodes every frame at fScale into a temp data file and records frame sizes and delays
        /// in a param file. It then plays from the data file. bLock is shared so that only one
        /// caller builds its files at a time.
        /// </summary>
        public static async void PlayScaledGIFAsync(StorageFile sf, Image image, boolClass bDisposed,    // sf is the original image file to play as GIF
                                                bool bLooping,
                                                float fScale,     // 0.3f = 30% (width and height) of the original. Displays a smaller GIF in case the screen is small.
                                                boolClass bLock, UIElement uieContainer, StorageFolder sfTemp)
        {
            try {
                // Calculate a Guid for temp data and parameter files
                await Task.Delay(500);      // [2019.12.02] Discovered that the same GIF is sometimes played multiple times simultaneously
                                            // Added a 0.5-second wait before checking for bLock (busy) in order to allow the race conditions to be resolved.

                await WaitForVisible(image, bDisposed, uieContainer);       // defer playing until it can be viewed

                // Every step between here and the release below must stay inside a catching try
                // block. Otherwise an exception would leave bLock set and every other caller would
                // wait forever.
                while (bLock.bValue)             // Wait till the other instance of this process finish creating data and parameter files (to prevent resource file access conflicts)
                    await Task.Delay(100);

                bLock.bValue = true;
                StorageFile sfData = null, sfParam = null;

                // Both names are new Guids on every call, so the files built below belong to this
                // call alone.
                String sFileParam = Guid.NewGuid().ToString()+".param";
                String sFileData = Guid.NewGuid().ToString()+ ".data";      // file name containing this GIF's temp data
                ThumbGIFData thumbGIFData = null;

                // Records the last step reached; it is used only in the log message.
                int iLastWorkingPoint=0;
                if (!bDisposed.bValue) {   // need to check this since could take a while for this GIF to play
                    try {
                        // Check to see if the GIF data and parameter files already exist in sfTemp
                        sfParam = await sfTemp.GetFileAsync(sFileParam);      // http://blogs.msdn.com/b/windowsappdev/archive/2012/09/21/using-the-serialization-capabilities-of-windows-store-apps-to-do-asynchronous-file-i-o.aspx

                        // Read the GIF parameter file first
                        DataContractSerializer ser = new DataContractSerializer(typeof(ThumbGIFData));
                        using (var inStream = await sfParam.OpenSequentialReadAsync()) {
                            thumbGIFData = (ThumbGIFData)ser.ReadObject(inStream.AsStreamForRead());
                        }
                        sfData = await sfTemp.GetFileAsync(sFileData);

                        ser = null;
                    }
                    catch (FileNotFoundException) { }   // file does not exist
                    catch (Exception ex) {
                        Utility.LogMessageJsonExAsynch("Exception in reading a GIF parameter or data file:", ex);
                    }
                }
                
                
                // If either file is missing, both are rebuilt.
                if (!bDisposed.bValue && (sfParam==null || sfData==null)) {        // need to create a new parameter file and a data file for this GIF
                    if (sf != null) {      // proceed only if sf is valid
                        try {
                            // Read GIF file first
                            iLastWorkingPoint = 0;
                            GIFDecoder gd = await GIFUtility.CreateGIFDecoderAsync(sf);
                            if (gd != null) { 
                                iLastWorkingPoint = 1;
                                // Download file
                                await gd.InitializeAsync();
                                if (String.IsNullOrEmpty(gd.sError)) {

                                    // Save data and parameter files 
                                    iLastWorkingPoint = 2;
                                    thumbGIFData = new ThumbGIFData();

                                    // Data file first
                                    sfData = await sfTemp.CreateFileAsync(sFileData, CreationCollisionOption.ReplaceExisting);   
                                    using (Stream streamData = await sfData.OpenStreamForWriteAsync()) {
                                        IOutputStream outStream = streamData.AsOutputStream();
                                        
                                        iLastWorkingPoint = 3;
                                        // Frames are written back to back with no separators.
                                        // listImageSize is the only record of where each frame
                                        // ends, so its entries must match the bytes written, in
                                        // the same order.
                                        for (int iFrame=0; iFrame<gd.listImageData.Count; iFrame++) { // playback the GIF
                                            if (bDisposed.bValue)
                                                break;

                                            GIFrame gframe = await gd.GetNextFrameAsync(GIFrame.GIFrameType.InMemoryRandomAccessStream, fScale);
                                            if (gframe.imrs != null) {
                                                await RandomAccessStream.CopyAsync(gframe.imrs, outStream);     // saves to the stream
                                                // A size and a delay are added together for each
                                                // written frame, so listImageSize and listDelay keep
                                                // the same index.
                                                thumbGIFData.listImageSize.Add((uint)gframe.imrs.Size);

                                                // Save GIF delay to param file
                                                GraphicControlExtension gce = gd.listImageData[iFrame].graphicalControlExtension;
                                                // A frame without the extension is stored as 10,
                                                // which plays as 100 ms.
                                                if (gce == null)
                                                    thumbGIFData.listDelay.Add((UInt16)10);
                                                else
                                                    thumbGIFData.listDelay.Add(gce.usDelay);
                                            }
                                        }

                                        iLastWorkingPoint = 4;
                                        await outStream.FlushAsync();
                                    }

                                    // Param file 2nd
                                    iLastWorkingPoint = 5;
                                    if (!bDisposed.bValue) {

                                        iLastWorkingPoint = 6;
                                        DataContractSerializer ser = new DataContractSerializer(typeof(ThumbGIFData));
                                        sfParam = await sfTemp.CreateFileAsync(sFileParam, CreationCollisionOption.ReplaceExisting);
                                        iLastWorkingPoint = 7;
                                        using (var stream = await sfParam.OpenStreamForWriteAsync()) {
                                            ser.WriteObject(stream, thumbGIFData);
                                        }

                                        ser = null;     // for garbage collection
                                    }
                                }

                            }
                            gd = null; // for garbage collection
                        }
                        catch (FileNotFoundException) { }   // file does not exist
                        catch (Exception ex) {
                            Utility.LogMessageJsonExAsynch("Exception in creating the data and parameter files in PlayScaledGIFAsync(). iLastWorkingPoint:" + iLastWorkingPoint, ex);
                        }
                    }
                }
                // Releases the build lock before the possibly long wait for visibility.
                bLock.bValue = false;

                // Wait till visible
                await WaitForVisible(image, bDisposed, uieContainer);
                if (bDisposed.bValue) 
                    return;

                // If this Task is not disposed, read data file and proceed with playing the GIF
                sfData = await sfTemp.GetFileAsync(sFileData);
                

                // Read the data file & play   
                using (IInputStream isData = await sfData.OpenSequentialReadAsync()) {
                    System.IO.Stream inStream = isData.AsStreamForRead();

                    while (!bDisposed.bValue) {

                        // Each pass restarts reading at the first frame's bytes.
                        inStream.Seek(0, SeekOrigin.Begin);
                        for (int iFrame=0; iFrame<thumbGIFData.listImageSize.Count; iFrame++) {
                            try {       // try-catching so that we can continuing within a do-while loop
                                DateTime dtStart = DateTime.Now;

                                InMemoryRandomAccessStream imrs = new InMemoryRandomAccessStream();
                                // Reads exactly the recorded frame size so that the next read
                                // starts at the next frame.
                                byte[] abFrameData = new byte[(int)thumbGIFData.listImageSize[iFrame]];
                                await inStream.ReadAsync(abFrameData, 0, (int)thumbGIFData.listImageSize[iFrame]);
                                await imrs.GetOutputStreamAt(0).WriteAsync(abFrameData.AsBuffer());

                                // Display image
                                imrs.Seek(0);
                                BitmapImage bitmapimage = new BitmapImage();
                                bitmapimage.SetSource(imrs);       // imrs as RandomAccessStream

                                image.Source = bitmapimage;                     // set the GIF image's source

                                // Wait till visible
                                await WaitForVisible(image, bDisposed, uieContainer);
                                if (bDisposed.bValue)
                                    return;

                                // Stored in hundredths of a second, like the GIF value: 5 gives 50
                                // ms.
                                TimeSpan tsDelay = TimeSpan.FromMilliseconds(thumbGIFData.listDelay[iFrame]*10);
                                                // listDelay is in 10 ms increments
                                
                                TimeSpan ts = DateTime.Now - dtStart;
                                if (tsDelay>ts) {
                                    // Add a delay if needed
                                    if ((tsDelay-ts).TotalSeconds<0.3)
                                        await Task.Delay(tsDelay - ts);
                                    else {
                                        await Task.Delay(TimeSpan.FromSeconds(0.3));  // first delay 0.3 seconds
                                        do {
                                            await Task.Delay(TimeSpan.FromSeconds(0.1));
                                        } while (DateTime.Now-dtStart<tsDelay && !bDisposed.bValue);
                                    }
                                }

                            }
                            catch (Exception ex) {
                                // These messages cause the whole playback to stop through
                                // bDisposed. Any other error is logged and ends this pass, and
                                // with looping the next pass restarts at frame 0.
                                if (ex.Message.Contains("The handle with which this oplock was associated has been closed") ||
                                        ex.Message.Contains("0x80070323")) {
                                    bDisposed.bValue = true; // break out of the while loop
                                }
                                else
                                    Utility.LogMessageJsonExAsynch("Exception in displaying a frame in PlayScaledGIFAsync():", ex);
                                break;
                            }

                        }        
                        if (!bLooping)
                            break;

                    }
                }
               
            }
            catch (FileNotFoundException) { }   // file does not exist
            catch (Exception ex) {
                Utility.LogMessageJsonExAsynch("Exception in PlayScaledGIFAsync():", ex);
            }
        }

        /// <summary>
        /// Polls every 100 ms until the image's top-left Y lies within 0 and the container's
        /// DesiredSize.Height, or until disposal. Horizontal position is not checked.
        /// </summary>
        private static async Task WaitForVisible(Image image, boolClass bDisposed, UIElement uiReference) 
        {
            // wait until Image is in a visible area
            while (image.TransformToVisual(uiReference).TransformPoint(new Point(0, 0)).Y > uiReference.DesiredSize.Height
               || image.TransformToVisual(uiReference).TransformPoint(new Point(0, 0)).Y < 0) {
                if (bDisposed.bValue)
                    break;
                await Task.Delay(100);
            }
        }

        #region ThumbGIFData DataContract

        [DataContract(Name = "ThumbGIFData")]
        class ThumbGIFData
        {
            [DataMember] public List<UInt16> listDelay = new List<UInt16>();           // list of all frame delays for a GIF
            [DataMember] public List<UInt32> listImageSize = new List<UInt32>();            // list of all frame sizes for a GIF
        }
        #endregion

    } // end class
} // end namespace
