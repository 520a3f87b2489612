/*
 * Runs a loop on a thread-pool thread that pulls JPEG frames from a media sink proxy, keeps the
 * newest four in the shared qIMRAS queue, saves snapshot files while a snapshot window is open,
 * and sends status text and a preview bitmap to the UI thread through the dispatcher. Every pass
 * reads page fields that other code can change (the current proxy, previewing, alarm, battery and
 * power-saving flags). Snapshot files go to the folder returned by GetMediaFileSavingFolderAsync.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Microsoft.Samples.SimpleCommunication;
using Windows.UI.Xaml.Media.Imaging;
using Windows.System.Threading;
using Windows.System;
using ClassLibraryUniversal;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public async void StartStreamingMJPEG(Microsoft.Samples.SimpleCommunication.StspMediaSinkProxy smsp)
        {
            // The work item is async, so the outer await finishes once the lambda reaches its
            // first await, not when the loop ends.
            await ThreadPool.RunAsync(async (workItem) =>
            {
                int iLastFrameTicks = Environment.TickCount;

                // The condition is checked only at the top of each pass, so replacing _smsp or
                // clearing bIsPreviewing stops the loop after the current pass finishes.
                while (smsp == this._smsp && this.bIsPreviewing)
                {
                    int iStarted = Environment.TickCount;

                    bool bOutOfMemoryException = false;

                    // Each step waits 10 ms, so a pass waits up to about 100 ms with the audio
                    // alarm on and about 470 ms with it off.
                    int iDelaySteps = 10;

                    if (!this.bAudioAlarmOn)
                    {
                        iDelaySteps = 47;
                    }

                    DateTime dtBefore = DateTime.Now;

                    // The wait happens only while four or more frames are buffered, and it ends
                    // early if the queue drops below four.
                    for (int i = 0; i < iDelaySteps && this.qIMRAS.Count >= 4; i++)
                    {
                        int iLoopStarted = Environment.TickCount - iStarted;
                        await Task.Delay(10).ConfigureAwait(false);
                        int iDelayElapsed = Environment.TickCount - iStarted;
                    }

                    int iBeforeRASCount = Environment.TickCount - iStarted;

                    int iWorkingPositionLast = 2;

                    // _uiRASCount grows only when a frame is queued, so if no frames arrive while
                    // it sits at a multiple of 30, this check runs on every pass.
                    if (this._uiRASCount % 30 == 0)
                    {
                        // The division gives megabytes in powers of ten; for example, a
                        // 390,000,000-byte limit with 370,000,000 used gives 20.
                        this.ulAvailableMemory = (MemoryManager.AppMemoryUsageLimit - MemoryManager.AppMemoryUsage) / 1000000;

                        if (this.ulAvailableMemory < 20)
                        {// low memory that might lead to app being killed
                            this.bStreamingOn = false;

                            await Task.Delay(600); // Leave time for the streaming to stop.

                            Utility.ShowMessageAsync("Low memory.  Please restart the app.  Sorry for this inconvenience");
                        }
                        else if (this.ulAvailableMemory < 30)
                        {
                            this.bStreamingOn = false;

                            await Task.Delay(600);

                            this.bStreamingOn = true;
                        }
                    }

                    iWorkingPositionLast = 4;

                    try
                    {
                        InMemoryRandomAccessStream imras = null;

                        iWorkingPositionLast = 5;

                        try
                        {
                            System.Func<InMemoryRandomAccessStream> getFrameJpgMethod = () =>
                            {
                                try
                                {
                                    return smsp.GetVideoFrameJPEG(_uiWidth, _uiHeight);
                                }
                                catch (Exception e) when (!(e is OutOfMemoryException))
                                {
                                    return null;
                                }
                            };

                            imras = await Task.Run(getFrameJpgMethod);
                        }
                        catch (OutOfMemoryException)
                        {
                            bOutOfMemoryException = true;
                        }

                        iWorkingPositionLast = 6;
                        
                        iWorkingPositionLast = 8;

                        if ((imras != null) && imras.Size > 0)
                        {
                            int iLastWorkingPosition = 0;

                            try
                            {
                                this.qIMRAS.Enqueue(imras);
                                this._uiRASCount += 1;

                                // Dropping the oldest frame keeps the queue at no more than four
                                // frames.
                                if (this.qIMRAS.Count > 4)
                                {
                                    this.qIMRAS.Dequeue();
                                }

                                DateTime dtNow = DateTime.Now;

                                // Snapshots are saved only before dtSnapshotEndTime, and at least
                                // 300 ms apart.
                                if (dtNow < this.dtSnapshotEndTime && dtNow > this.dtSnapshotPreviousTime + TimeSpan.FromMilliseconds(300))
                                {
                                    this.dtSnapshotPreviousTime = dtNow;

                                    var folder = await GetMediaFileSavingFolderAsync();

                                    // The millisecond part of the timestamp keeps names distinct,
                                    // and ReplaceExisting overwrites a file if a name is reused.
                                    StorageFile fileSave = await folder.CreateFileAsync("WIC " + dtNow.ToString("yyMMdd HHmmss fff") + ".jpg", CreationCollisionOption.ReplaceExisting);

                                    Stream outputStream = null;
                                    
                                    outputStream = await fileSave.OpenStreamForWriteAsync();

                                    try
                                    {
                                        // GetInputStreamAt(0) copies from the start of the frame.
                                        // CopyAndCloseAsync closes both streams; the finally still
                                        // disposes the .NET stream if the copy throws.
                                        await RandomAccessStream.CopyAndCloseAsync(imras.GetInputStreamAt(0), outputStream.AsOutputStream());
                                    }
                                    finally
                                    {
                                        if (outputStream != null)
                                        {
                                            outputStream.Dispose();
                                        }
                                    }
                                    
                                }

                                // This is a moving average weighted 0.9 old and 0.1 new. For
                                // example, with a previous value of 100 and a 200 ms gap: 90 + 20
                                // = 110, cut to uint.
                                this.uiFrameInterval = (uint)(this.uiFrameInterval * 0.9 + (Environment.TickCount - iLastFrameTicks) * 0.1);
                                iLastFrameTicks = Environment.TickCount;

                                int iBeforePreview = Environment.TickCount - iStarted;

                                // The handler is async void, so RunAsync returns when it reaches
                                // its first await, and the loop does not wait for the bitmap to be
                                // set.
                                await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                                {
                                    try
                                   {
                                       await Task.Delay(1);

                                       // The status is picked by priority: active connections
                                       // first, then streaming on, then battery mode, then off.
                                       if (this.iConnectionCount > 0)
                                       {
                                           this.sStatus = XRUtils.GetString("streaming_video_");
                                       }
                                       else if (this.bStreamingOn)
                                       {
                                           this.sStatus = XRUtils.GetString("low_frame_rate_due_to_no_streaming_connections_");
                                       }
                                       else if (this.bBatteryMode)
                                       {
                                           this.sStatus = XRUtils.GetString("video_streaming_is_off_due_to_no_streaming_connections_with_the_battery_mode_on_");
                                       }
                                       else
                                       {
                                           this.sStatus = XRUtils.GetString("video_streaming_is_off_");
                                       }

                                       this.dPreviewScrollViewerWidth = this.hsVideoCaptureDevice.ActualWidth;

                                       // In power-saving mode the preview bitmap is not replaced,
                                       // so the last one stays on screen.
                                       if (!this.bPowerSaving)
                                       {
                                           this.biJPEG = new BitmapImage();
                                           this.biJPEG.SetSource(imras);
                                       }
                                   }
                                   catch (Exception ex)
                                   {
                                       Utility.LogMessageJsonExAsynch("Exception in updating preview:", ex);
                                   }
                                    
                                });
                            }
                            catch (OutOfMemoryException)
                            {
                                bOutOfMemoryException = true;
                                
                            }
                            catch (Exception ex)
                            {
                                // Exceptions whose message contains this code are not logged.
                                if (!ex.Message.Contains("0x88982F48"))
                                {
                                    Utility.LogMessageJsonExAsynch("Exception in encoding JPEG in DisplayVideo(). iLastWorkingPosition: " + iLastWorkingPosition, ex);
                                }
                            }

                            iWorkingPositionLast = 9;
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        bOutOfMemoryException = true;
                    }
                    catch (Exception ex)
                    {
                        // The 300 ms pause slows down repeated failures before the next pass.
                        await Task.Delay(300);

                        Utility.LogMessageJsonExAsynch("Exception in encoding JPEG.  iWorkingPositionLast: " + iWorkingPositionLast, ex);
                    }

                    // TickCount is an int of milliseconds, and unchecked subtraction keeps this
                    // difference correct when it wraps. When battery mode causes a stop, the
                    // out-of-memory message is not shown on that pass.
                    if (Environment.TickCount - this.iLastJPEGRequestTimeMS > 10000 && this.bBatteryMode)
                    {
                        await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { this.StopStreamingForBatteryMode(); });
                    }
                    else if (bOutOfMemoryException)
                    {
                        await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { this.ShowOutOfMemoryMessage(); });
                    }
                }
            });
        }

        /// <summary>
        /// The Pictures library subfolder is created or opened on every call, even when a saved
        /// folder is used instead.
        /// </summary>
        public static async Task<StorageFolder> GetMediaFileSavingFolderAsync()
        {
            StorageFolder folderResult = await KnownFolders.PicturesLibrary.CreateFolderAsync("WinIPCamera", CreationCollisionOption.OpenIfExists);

            string s = Utility.GetOrSetDefaultSettingValue<string>(App.sStorageFolderKey, string.Empty);
            // A non-empty setting is treated as a FutureAccessList token for a folder the user
            // chose. An empty value keeps the Pictures subfolder.
            if (!string.IsNullOrEmpty(s))
            {
                folderResult = await StorageApplicationPermissions.FutureAccessList.GetFolderAsync(s);
            }

            return folderResult;
        }
    }
}
