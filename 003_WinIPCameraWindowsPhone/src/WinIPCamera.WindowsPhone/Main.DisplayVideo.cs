/*
 * Runs the camera preview loop, which keeps fetching a JPEG frame, holds the newest few in qIMRAS,
 * saves timed snapshots to the Pictures library and hands each frame to the page's bitmap on the
 * UI thread. When audio is available and switched on, a second loop runs beside it and drains
 * audio from the same sink proxy. That loop turns the audio into 16-bit samples, publishes a peak
 * level and copies each buffer into every queue in cdAudioDataQueue. Both loops run as thread-pool
 * work items. Each stops once its proxy is no longer the current _smsp or bIsPreviewing turns
 * false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Microsoft.Samples.SimpleCommunication;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// Being async void, this returns to the caller at its first await. The loop is stopped by
        /// replacing _smsp or clearing bIsPreviewing, since the caller cannot await it.
        /// </summary>
        async void RunDisplayVideo(StspMediaSinkProxy smsp)
        {
            await Windows.System.Threading.ThreadPool.RunAsync(async delegate
            {
                int iLastFrameTicks, iStarted;
                bool bOutOfMemoryException;
                iLastFrameTicks = Environment.TickCount;

                // Not awaited, so the audio loop runs alongside the video loop, checking the same
                // proxy and preview conditions.
                if (bAudioAvailable && bAudioOn)
                    RunSampleAudioDataAsync(smsp) ;

                while (smsp == _smsp && bIsPreviewing)
                {
                    iStarted = Environment.TickCount;
                    bOutOfMemoryException = false;
                    // Paces the loop in 10 ms steps, about 100 ms with the audio alarm on and 470
                    // ms otherwise.
                    int iDelaySteps = bAudioAlarmOn ? 10 : 47;
                    DateTime dtBefore = DateTime.Now;
                    for (int iTime = 0; iTime < iDelaySteps; ++iTime)
                    {
                        // While fewer than 4 frames are queued, the wait is skipped so the queue
                        // fills quickly at startup.
                        if (qIMRAS.Count < 4)
                            break;

                        int iLoopStarted = Environment.TickCount - iStarted;

                        await Task.Delay(10).ConfigureAwait(false);

                        int iDelayElapsed = Environment.TickCount - iStarted;
                    }
                     
                    int iBeforeRASCount = Environment.TickCount - iStarted;    

                    // Checked every 30 frames. _uiRASCount grows only when a frame arrives, so it
                    // is checked on every pass while no frames come and the count sits on a
                    // multiple of 30.
                    if (_uiRASCount % 30 == 0)
                    {
                        // Free memory in megabytes, with 1e6 bytes to a megabyte. Below 20
                        // streaming stays off and the user is asked to restart. From 20 to 29
                        // streaming pauses for 600 ms and then resumes.
                        ulAvailableMemory = (Windows.System.MemoryManager.AppMemoryUsageLimit - Windows.System.MemoryManager.AppMemoryUsage) / ((ulong)1e6);
                        if (ulAvailableMemory < 20)
                        {
                            bStreamingOn = false;
                            await Task.Delay(600);
                            ClassLibraryUniversal.Utility.ShowMessageAsync("Low memory." +
                                "  Please restart the app.  Sorry for this inconvenience");
                        }
                        else if (ulAvailableMemory < 30)
                        {
                            bStreamingOn = false;
                            await Task.Delay(600);
                            bStreamingOn = true;
                        }
                    }

                    int iBeforeFrame = Environment.TickCount - iStarted;
                    int iLastWorkingPosition = 0;
                    try
                    {
                        Windows.Storage.Streams.InMemoryRandomAccessStream imras = null;
                        try
                        { imras = await Task.Run(() => GetVideoFrameJPEG()); }
                        catch (OutOfMemoryException) { bOutOfMemoryException = true; }

                        int iAfterFrame = Environment.TickCount - iStarted;
                        if (imras != null && imras.Size > 0)
                        {
                            iLastWorkingPosition = 0;
                            try
                            {
                                // Keeps at most the 4 newest frames. The fifth enqueue drops the
                                // oldest.
                                qIMRAS.Enqueue(imras);
                                _uiRASCount++;
                                if (qIMRAS.Count > 4)
                                    qIMRAS.Dequeue();

                                DateTime dtNow = DateTime.Now;
                                // Snapshots are taken only before dtSnapshotEndTime and at most
                                // once every 300 ms.
                                if (dtNow < dtSnapshotEndTime && dtNow > dtSnapshotPreviousTime + TimeSpan.FromMilliseconds(300))
                                {
                                    dtSnapshotPreviousTime = dtNow;

                                    StorageFolder sfPictureFolder = await (KnownFolders.PicturesLibrary.CreateFolderAsync
                                                                          ("WinIPCamera", CreationCollisionOption.OpenIfExists));


                                    // The millisecond timestamp makes each name unique within the
                                    // throttle window. ReplaceExisting covers any clash.
                                    StorageFile sfSeqFile = await sfPictureFolder.CreateFileAsync("WIC " + dtNow.ToString("yyMMdd HHmmss fff") + ".jpg",
                                                                  CreationCollisionOption.ReplaceExisting);
                                    using (Stream sqfileStream = await sfSeqFile.OpenStreamForWriteAsync())
                                        await Windows.Storage.Streams.RandomAccessStream.CopyAndCloseAsync(imras.GetInputStreamAt(0), sqfileStream.AsOutputStream());
                                }

                                int iAfterSnapshot = Environment.TickCount - iStarted;
                                // Running average of the frame interval in milliseconds, with 10%
                                // weight on the newest gap. An average of 500 and a 300 ms gap
                                // give 480. The uint cast truncates.
                                uiFrameInterval = (uint)
                                      (uiFrameInterval * 0.9 + (Environment.TickCount - iLastFrameTicks) * 0.1);
                                iLastFrameTicks = Environment.TickCount;
                                int iBeforePreview = Environment.TickCount - iStarted;

                                // The handler is async void, so RunAsync completes when it reaches
                                // its first await. This loop does not wait for SetSource.
                                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async delegate
                                {
                                    try
                                    {
                                        await Task.Delay(1);

                                        if (iConnectionCount > 0)
                                            sStatus = ClassLibraryUniversal.XRUtils.GetString("streaming_video_");
                                        else
                                            sStatus = ClassLibraryUniversal.XRUtils.GetString("slow_updating_due_to_no_connection_");

                                        // In power saving the status text still updates, but the
                                        // displayed bitmap is not replaced.
                                        if (!bPowerSaving)
                                        {
                                            biJPEG = new BitmapImage();
                                            biJPEG.SetSource(imras);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in updating preview:", ex);
                                    }
                                });

                                int iAfterPreview = Environment.TickCount - iStarted;
                            }
                            catch (OutOfMemoryException) { bOutOfMemoryException = true; }
                            catch (Exception ex)
                            {
                                // Exceptions whose message contains this code are not logged. All
                                // others are logged.
                                if (!ex.Message.Contains("0x88982F48"))
                                    {ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in encoding JPEG in DisplayVideo(). iLastWorkingPosition: " + iLastWorkingPosition, ex);}                                  
                            }
                        }
                    }
                    catch (OutOfMemoryException) { bOutOfMemoryException = true; }
                    catch (Exception ex)
                    {
                        // The 300 ms pause slows the loop while failures repeat.
                        await Task.Delay(300);
                        ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in encoding JPEG.  ", ex);
                    }

                    // In battery mode, if no JPEG has been requested for more than 10 seconds,
                    // streaming is switched off. The continue skips the out-of-memory recovery, so
                    // nothing here turns streaming back on.
                    if (Environment.TickCount - iLastJPEGRequestTimeMS > 10 * 1000 && bBatteryMode)
                    {
                        bStreamingOn = false;
                        sStatus = "Streaming has stopped due to no connection with the battery mode on";
                        continue;
                    }

                    // After an out-of-memory error the error text is set and streaming pauses for
                    // 3 seconds before resuming.
                    if (bOutOfMemoryException)
                    {
                        sCaptureError = ClassLibraryUniversal.XRUtils.GetString("out_of_memory_during_jpeg_transcoding_win_ip_camera_requires_about_100_mb_memory_for_streaming_video_") +
                                  ClassLibraryUniversal.XRUtils.GetString("win_ip_camera_has_stopped_streaming_to_free_some_memory_and_will_try_to_restart_");
                        bStreamingOn = false;
                        await Task.Delay(3000);
                        bStreamingOn = true;
                    }
                } 
            });
        }

        /// <summary>
        /// Called unawaited from RunDisplayVideo. The returned task completes when the work item
        /// starts, not when the loop ends.
        /// </summary>
        async Task RunSampleAudioDataAsync(StspMediaSinkProxy smsp)
        {
            await Windows.System.Threading.ThreadPool.RunAsync(async delegate
            {
                try
                {
                    // Reused on each pass and cleared before chunks are collected.
                    var cqAudioFromDevice = new Queue<byte[]>();
                    while (smsp == _smsp && bIsPreviewing)
                    {
                        int iBytes = 0;
                        cqAudioFromDevice.Clear();
                        byte[] baData;
                        // Drains every chunk currently available, stopping when GetAudioData
                        // returns null or an empty array.
                        while (smsp == _smsp && bIsPreviewing)
                        {
                            baData = smsp.GetAudioData();

                            if (baData == null || baData.Length == 0)
                                break;
                            cqAudioFromDevice.Enqueue(baData);
                            iBytes += baData.Length;
                        }

                        // Nothing was read, so the loop waits 10 ms before polling again.
                        if (iBytes == 0)
                        {
                            await Task.Delay(10);
                            continue;
                        }

                        // Joins the chunks in arrival order into one contiguous buffer.
                        byte[] ba = new byte[iBytes];
                        int i = 0;
                        foreach (byte[] baChunk in cqAudioFromDevice)
                        {
                            Array.Copy(baChunk, 0, ba, i, baChunk.Length);
                            i += baChunk.Length;
                        }

                        // Treats each byte pair as one 16-bit sample in the machine's byte order,
                        // so 960 bytes give 480 samples.
                        short[] asiAudio = new short[ba.Length / 2];
                        Buffer.BlockCopy(ba, 0, asiAudio, 0, ba.Length);

                        // Updates the peak only when more than 300 ms have passed since
                        // iAudioUIUpdateLastTimeMS. The peak is computed on the UI thread.
                        if (Environment.TickCount - iAudioUIUpdateLastTimeMS > 300)
                            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async delegate
                            {
                                int iPeak = 0;
                                foreach (short s in asiAudio)
                                    iPeak = Math.Max(iPeak, Math.Abs((int)s));

                                iAudioPeak = iPeak;
                            });

                        // Each queue is trimmed to 20 buffers before the new one is added, so it
                        // holds at most 21. The same array is shared by every queue.
                        foreach (var q in cdAudioDataQueue.Values)
                        {
                            while (q.Count > 20)
                            {
                                short[] asiDropped;
                                q.TryDequeue(out asiDropped);
                            }
                            q.Enqueue(asiAudio);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the audio loop for this proxy once it is logged.
                    ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in SampleAudioDataAsync():", ex);
                }
            });
        }
    }
}
