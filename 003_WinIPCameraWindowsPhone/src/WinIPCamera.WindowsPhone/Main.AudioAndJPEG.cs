/*
 * Records the microphone as 8 kHz mono 16-bit PCM, turns each chunk into samples, and copies every
 * chunk into each queue held in cdAudioDataQueue. At most every 150 ms it also updates a volume
 * level that can start the audio alarm. StartAudioCapture first tears down any earlier capture
 * through StopAudioCaptureAsync, then wires an AudioStream whose DataReading event drives
 * AudioStream_DataReading. GetNewJPEGAsync polls the shared frame queue qIMRAS under the async
 * lock as_qIMRAS, waiting for a frame whose size differs from the caller's last one, and copies it
 * into a byte array.
 */
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Email;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using ClassLibraryUniversal;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using Microsoft.Samples.SimpleCommunication;
using Nito.AsyncEx;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        async private Task StartAudioCapture()
        {
            try
            {
                // Stopping first disposes any earlier mcAudio, so a restart does not leave two
                // capture objects recording.
                await StopAudioCaptureAsync();

                // Cleared before setup so other code sees no audio while initialization is in
                // progress or if it throws.
                bAudioAvailable = false;
                mcAudio = new MediaCapture();
                MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings();
                settings.StreamingCaptureMode = StreamingCaptureMode.Audio;

                //pick the microphone, otherwise the last audio capture device
                string sAudioDeviceId = string.Empty;
                DeviceInformationCollection devices = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                // Every device overwrites sAudioDeviceId, so the result is the first device whose
                // name starts with "Microphone (", else the last one enumerated, else an empty id
                // when none exist.
                foreach (DeviceInformation device in devices)
                {
                    sAudioDeviceId = device.Id;
                    if (device.Name.StartsWith("Microphone ("))
                        break;
                }
                settings.AudioDeviceId = sAudioDeviceId;

                await mcAudio.InitializeAsync(settings);

                // The handler only logs, so a failed capture is not restarted here.
                mcAudio.Failed += mcAudio_Failed;

                AudioStream audioStream = new AudioStream();
                audioStream.DataReading += AudioStream_DataReading;

                mepAudio = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Auto);
                mepAudio.Audio.BitsPerSample = 16;
                mepAudio.Audio.ChannelCount = 1;
                mepAudio.Audio.SampleRate = 8000;
                mepAudio.Audio.Subtype = "PCM";
                // Bitrate is derived from the format: 16 bits × 8000 samples per second × 1
                // channel = 128000 bits per second.
                mepAudio.Audio.Bitrate = mepAudio.Audio.BitsPerSample * mepAudio.Audio.SampleRate * mepAudio.Audio.ChannelCount;

                await mcAudio.StartRecordToStreamAsync(mepAudio, audioStream);

                // Reached only after recording has started; any earlier exception goes to the
                // catch and leaves the flag false.
                bAudioAvailable = true;
                dtAudioStartTime = DateTime.Now;
            }
            catch (Exception e)
            {
                Utility.LogMessageJsonExAsynch("Exception in audio initialization:", e);
                sStatus = XRUtils.GetString("audio_initialization_failed_");
                bAudioAvailable = false;
            }

            // Runs on both the success and the failure path, so the warning flag always mirrors
            // availability.
            bNoAudioWarning = !bAudioAvailable;
        }

        async Task StopAudioCaptureAsync()
        {
            try
            {
                if (mcAudio != null)
                {
                    // If StopRecordAsync throws, the exception is only logged and the finally
                    // block still disposes and clears the field.
                    await mcAudio.StopRecordAsync();
                }
            }
            catch (Exception e)
            {
                Utility.LogMessageJsonAsync("Exception in disposing mcAudio:" + e.Message);
            }
            finally
            {
                mcAudio?.Dispose();
                mcAudio = null;
            }
        }

        private void mcAudio_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            Utility.LogMessageJsonAsync("MediaCapture error:" + errorEventArgs.Message + "/MediaCapture_Failed(), audio capture stopped, thread ID:" + System.Threading.Thread.CurrentThread.ManagedThreadId);
            Utility.LogMessageJsonAsync(JsonConvert.SerializeObject(errorEventArgs));
        }

        async private void AudioStream_DataReading(byte[] abData)
        {
            try
            {
                // Chunks are dropped while preview is off, so neither the volume nor the queues
                // advance.
                if (bIsPreviewing == false || abData.Length == 0)
                    return;

                // Each pair of bytes becomes one sample; for example, 1600 bytes give 800 shorts.
                short[] asiAudio = new short[abData.Length / 2];
                System.Buffer.BlockCopy(abData, 0, asiAudio, 0, abData.Length);

                // Throttles the UI work to about one update per 150 ms rather than one per chunk.
                if (System.Environment.TickCount - iAudioUIUpdateLastTimeMS > 150)
                {
                    await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                    {
                        // The time stamp is written on the UI thread when the dispatched update
                        // actually runs.
                        iAudioUIUpdateLastTimeMS = System.Environment.TickCount;
                        await Task.Delay(1);

                        // Volume is the peak positive sample scaled to 0–100; a peak of 16384
                        // gives 16384*100/32767 = 50, and a chunk with only negative samples gives
                        // 0.
                        iAudioVolume = Math.Max((short)0, asiAudio.Max()) * 100 / 32767;
                        if (iAudioVolume > iAudioAlarmVolumeThreshold)
                        {
                            // StartAlarm fires only on the rising edge while the alarm is enabled;
                            // bAudioAlarmGoing stays true above the threshold so the alarm is not
                            // restarted on every update.
                            if (bAudioAlarmGoing == false && bAudioAlarmOn)
                                StartAlarm();
                            bAudioAlarmGoing = true;
                        }
                        else
                            bAudioAlarmGoing = false;
                    });
                }

                //manage queues, remove earlier chunks and refeed
                foreach (ConcurrentQueue<short[]> cq in cdAudioDataQueue.Values)
                {
                    // Oldest chunks are discarded down to 20 before the new one is added, so a
                    // slow reader loses old audio instead of letting its queue grow; every queue
                    // receives the same array instance.
                    while (cq.Count > 20)
                    {
                        short[] dummy;
                        cq.TryDequeue(out dummy);
                    }
                    cq.Enqueue(asiAudio);
                }
            }
            catch (Exception e)
            {
                Utility.LogMessageJsonExAsynch("Exception in AudioStream_DataReading():", e);
            }

        }


        /// <summary>
        /// Tries getting JPEG of the most recent frame of the camera
        /// </summary>
        /// <returns></returns>
        public async Task<byte[]> GetNewJPEGAsync(ulong ulSizePrevious)
        {
            // In battery mode with streaming off, tMainTick_Tick is invoked on the UI thread
            // before waiting for a frame.
            if (bStreamingOn == false && bBatteryMode == true)
            {
                await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    () =>
                    {
                        tMainTick_Tick(null, null);
                    });
            }

            iLastJPEGRequestTimeMS = System.Environment.TickCount;

            byte[] abData = null;
            InMemoryRandomAccessStream imras = null ;

            //wait for a frame to arrive
            int iLastWorkingPosition = 0;
            try
            {
                // Up to ten attempts, each sleeping 10 ms when nothing new is found, so the caller
                // waits roughly 100 ms plus lock time before receiving null.
                for (int i = 0; i < 10; i++)
                {
                    // The iLastWorkingPosition markers only record the step reached, so the log
                    // shows where an exception occurred.
                    iLastWorkingPosition = 1;
                    using (await as_qIMRAS.LockAsync())
                    {
                        iLastWorkingPosition = 2;
                        // With more than one frame, the oldest is removed; with exactly one, it is
                        // only peeked, so the newest frame stays available for the next request.
                        if(qIMRAS.Count>1)
                        {
                            iLastWorkingPosition = 3;
                            imras = qIMRAS.Dequeue();
                            iLastWorkingPosition = 4;
                        }
                        else //this means there is currently no buffered frame to send, just wait
                        {
                            iLastWorkingPosition = 5;
                            if (qIMRAS.Count>0)
                            {
                                iLastWorkingPosition = 6;
                                imras = qIMRAS.Peek();
                                iLastWorkingPosition = 7;
                            }
                        }
                    }

                    //if that imras has the same size as the previous, or if there is no imras, just wait, else step out
                    iLastWorkingPosition = 8;
                    if (imras == null)
                    {
                        iLastWorkingPosition = 9;
                        await Task.Delay(10);
                    }
                    else
                    {
                        iLastWorkingPosition = 10;
                        // Size serves as change detection: a frame with the same byte length as
                        // the previous one counts as already sent, while passing 0 accepts any
                        // non-empty frame.
                        if (imras.Size != ulSizePrevious)
                        {
                            iLastWorkingPosition = 13;
                            break;
                        }
                        iLastWorkingPosition = 11;
                        // Cleared so that a frame already sent is not returned if the attempts run
                        // out.
                        imras = null;
                        await Task.Delay(10);
                        iLastWorkingPosition = 12;
                    }
                }
            }
            catch (Exception e)
            {
                Utility.LogMessageJsonExAsynch("Exception in GetNewJPEGAsync() for obtaining imras. iLastWorkingPosition:" + iLastWorkingPosition, e);
            }

            // With no frame found, the method skips the copy and returns null.
            if (imras !=null )
            {

            //Retrieve the returned frame in the JPEG format:

            try
            {
                DateTime dtRetrievalStart = DateTime.Now;

                abData = new byte[imras.Size];
                // A new input stream at position 0 reads the whole frame without depending on
                // where the shared stream's position was left.
                using (var inputStream = imras.GetInputStreamAt(0))
                {
                    await inputStream.AsStreamForRead().ReadExactlyAsync(abData, 0, (int)imras.Size);
                }
            }
            catch(OutOfMemoryException )
            {
                // The out-of-memory case is reported on the UI thread; abData stays null when the
                // allocation itself failed.
                await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    () =>
                    {
                        QueueMessageForBrowserAndPhone("Out of memory error kills battery mode as of now. OOM");                        
                    });
            }
            catch(Exception e)
            {
                    Utility.LogMessageJsonExAsynch("Exception in retrieving the current JPEG:", e);
            }


            }
            // Null means no new frame arrived within the attempts or the copy could not be
            // allocated.
            return abData;

        }
    }



}
