/*
 * Toggles the camera torch and sets up video capture that streams frames into a custom media sink.
 * The flashlight methods check bTorchControlSupported and bFlashlight, switch TorchControl on the
 * UI dispatcher when needed, log the outcome and return a localized message.
 * InitializeCaptureAsync runs under an async lock and only when not already previewing. It
 * replaces any previous MediaCapture, initializes it for video only on the selected device, and
 * sets RGB32 record properties at the selected resolution with a reduced frame rate. It then
 * starts recording into a StspMediaSinkProxy whose samples go to ProcessSampleCallback, and
 * afterwards records whether the torch is supported. mcCapture_Failed flags the failure briefly,
 * stops streaming, sets a user-facing error and logs only messages not on its ignore list.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Capture;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using ClassLibraryUniversal;
using Microsoft.Samples.SimpleCommunication;
using Windows.Media.MediaProperties;
using Windows.System.Threading;
using System.ComponentModel;
using System.Text;
using System.Linq;
using Nito.AsyncEx;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Windows.Data.Xml.Dom;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        private async Task<string> SwitchOnFlashlightAsync()
        {
            string s = XRUtils.GetString("switching_on_the_flashlight_failed_");
            // The request is logged before any check, so every call leaves two log lines: the
            // request and the outcome.
            Utility.AddLogAsync(App.sAccessLogFileName, "Requested to switch on the flashlight", "local");
            // bTorchControlSupported is only assigned at the end of a successful
            // InitializeCaptureAsync, so before that it keeps its earlier value.
            if (bTorchControlSupported)
            {
                if (bFlashlight)
                {
                    s = XRUtils.GetString("flashlight_is_already_on_");
                    Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
                }
                else
                {
                    // The torch is changed on the UI thread through the dispatcher; this method
                    // does not update bFlashlight itself, so the on/off check depends on that flag
                    // being maintained elsewhere.
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { mcCapture.VideoDeviceController.TorchControl.Enabled = true; });
                    s = XRUtils.GetString("the_flashlight_is_switched_on_");
                    Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
                }
            }
            else
            {
                s = XRUtils.GetString("flashlight_is_not_supported_by_the_current_video_capture_device_");
                Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
            }
            return s;
        }

        private async Task<string> SwitchOffFlashlightAsync()
        {
            string s = XRUtils.GetString("switching_off_the_flashlight_failed_");
            Utility.AddLogAsync(App.sAccessLogFileName, "Requested to switch off the flashlight", "local");
            // Mirrors SwitchOnFlashlightAsync, with the bFlashlight test inverted.
            if (bTorchControlSupported)
            {
                if (bFlashlight)
                {
                    await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => { mcCapture.VideoDeviceController.TorchControl.Enabled = false; });
                    s = XRUtils.GetString("the_flashlight_is_switched_off_");
                    Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
                }
                else
                {
                    s = XRUtils.GetString("flashlight_is_already_off_");
                    Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
                }
            }
            else
            {
                s = XRUtils.GetString("flashlight_is_not_supported_by_the_current_video_capture_device_");
                Utility.AddLogAsync(App.sAccessLogFileName, s, "local");
            }
            return s;
        }

        #region Video Capture/ Streaming 

        private async Task InitializeCaptureAsync()
        {
            // The lock serializes overlapping calls; a caller that waits finds bIsPreviewing
            // already true once the first one has succeeded, and then does nothing.
            using (var releaser = await alInitializeCapture.LockAsync())
            {
                if (!bIsPreviewing)
                {
                    sStatus = XRUtils.GetString("initialization_is_starting_");
                    // Without a selected resolution only the status text changes; no MediaCapture
                    // is created and the old one is kept.
                    if (ResolutionSelected == null)
                    {
                        sStatus = XRUtils.GetString("unable_to_determine_the_selected_camera_resolution_please_check_whether_the_camera_is_working_");
                    }
                    else
                    {
                        sWarning = XRUtils.GetString("configuring_camera_");
                        bNoAudioWarning = false;
                        try
                        {
                            await Task.Delay(TimeSpan.FromMilliseconds(100));
                            if (mcCapture != null)
                            {
                                mcCapture.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.LogMessageJsonAsync("Exception in disposing mcCapture:" + ex.Message);
                        }
                        finally
                        {
                            // The reference is cleared even if Dispose throws, so a fresh instance
                            // always replaces the old one.
                            mcCapture = null;
                        }
                        mcCapture = new MediaCapture();
                        // Records how far setup got; it is reported only in the log message of the
                        // outer catch.
                        int iLastWorkingPosition = 0;
                        try
                        {
                            iLastWorkingPosition = 1;
                            sStatus = XRUtils.GetString("selected_") + DeviceSelected.di.Name;
                            mcCapture.Failed += mcCapture_Failed;
                            mcCapture.RecordLimitationExceeded += mcCapture_RecordLimitationExceeded;
                            iLastWorkingPosition = 2;
                            MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings();
                            iLastWorkingPosition = 3;
                            settings.VideoDeviceId = DeviceSelected.di.Id;
                            iLastWorkingPosition = 4;
                            settings.StreamingCaptureMode = StreamingCaptureMode.Video;

                            bool success = false;
                            // An InitializeAsync failure is turned into success = false, so it
                            // produces the long user-facing status below instead of reaching the
                            // outer catch and its driver-error text.
                            try
                            {
                                await mcCapture.InitializeAsync(settings);
                                success = true;
                            }
                            catch (Exception)
                            {
                                success = false;
                            }
                            if (success)
                            {
                                iLastWorkingPosition = 5;
                                sCaptureError = string.Empty;
                                // Set as soon as initialization succeeds and before the sink
                                // starts, so later calls skip reinitialization even if a following
                                // step throws.
                                bIsPreviewing = true;
                                SetRotation();
                                if (mcCapture != null && mcCapture.VideoDeviceController != null)
                                {
                                    iLastWorkingPosition = 1;

                                    MediaEncodingProfile mep = MediaEncodingProfile.CreateAvi(VideoEncodingQuality.Auto);
                                    // The record stream's current properties are taken and changed
                                    // in place, then used both for the encoding profile and for
                                    // the sink.
                                    VideoEncodingProperties vep = mcCapture.VideoDeviceController.GetMediaStreamProperties(MediaStreamType.VideoRecord) as VideoEncodingProperties;

                                    vep.Subtype = MediaEncodingSubtypes.Rgb32;
                                    vep.Width = ResolutionSelected.vep.Width;
                                    vep.Height = ResolutionSelected.vep.Height;
                                    // Frame rate is Numerator/Denominator, so these lines give 8
                                    // or 16 fps. A 1280x720 frame is 921600 pixels and meets the
                                    // threshold, giving 8 fps. 640x480 is 307200 pixels and gets
                                    // 16 fps unless the device is flagged as low memory.
                                    if (bLowMemoryDevice || vep.Width * vep.Height >= 921600u)
                                    {
                                        vep.FrameRate.Numerator = vep.FrameRate.Denominator * 8;
                                    }
                                    else
                                    {
                                        vep.FrameRate.Numerator = vep.FrameRate.Denominator * 16;
                                    }
                                    // RGB32 uses 4 bytes per pixel, so 640x480 needs 1,228,800
                                    // bytes. The buffer size follows the chosen resolution on each
                                    // initialization.
                                    pFrameData = new byte[vep.Width * vep.Height * 4];
                                    pAudioData = new byte[AUDIO_BUFFER_SIZE];
                                    _uiWidth = vep.Width;
                                    _uiHeight = vep.Height;
                                    mep.Video = vep;
                                    aep = null;
                                    if (bAudioOn)
                                    {
                                        InitializeAudioAsync();
                                    }

                                    iLastWorkingPosition = 3;
                                    _smsp = new StspMediaSinkProxy();
                                    // The sink is built from the audio and video properties, and
                                    // each sample it receives is handed to ProcessSampleCallback.
                                    IMediaExtension sinkMediaExtension = await _smsp.InitializeAsync(aep, vep, ProcessSampleCallback);

                                    // Recording uses the AVI profile whose Video was replaced by
                                    // vep, so the sink gets uncompressed RGB32 frames at the size
                                    // and rate set above.
                                    await mcCapture.StartRecordToCustomSinkAsync(mep, sinkMediaExtension);
                                    UpdateVideoOnlyAsync(_smsp);
                                    sStatus = XRUtils.GetString("capturing_video_");
                                    // Read only after streaming has started; the flashlight
                                    // methods rely on this value.
                                    bTorchControlSupported = mcCapture.VideoDeviceController.TorchControl.Supported;
                                }
                                else
                                {
                                    Utility.ShowMessageAsync(XRUtils.GetString("the_camera_is_not_ready_for_video_streaming_please_report_this_error_if_it_keeps_happening_"));
                                    // A null capture object leads to re-enumerating the webcams; a
                                    // missing controller is only logged.
                                    if (mcCapture == null)
                                    {
                                        Utility.LogMessageJsonAsync("mcCapture is null.");
                                        await EnumerateWebcamsAsync();
                                    }
                                    else
                                    {
                                        Utility.LogMessageJsonAsync("mcCapture.VideoDeviceController is null.");
                                    }
                                }
                                sWarning = XRUtils.GetString("camera_configuration_finished_");
                            }
                            else
                            {
                                sStatus = XRUtils.GetString("camera_initialization_failed_") + XRUtils.GetString("please_check_if_the_camera_is_still_working_") + XRUtils.GetString("if_not_please_restart_your_device_and_try_again_") + XRUtils.GetString("if_it_fails_again_could_you_report_this_to_us_via_the_feedback_button_") + XRUtils.GetString("we_have_noticed_that_some_older_versions_of_windows_phone_8_1_have_a_bug_causing_this_problem_");
                            }
                        }
                        catch (Exception ex)
                        {
                            // These two hardware-resource messages are not logged, but the user
                            // still sees the driver-error status below.
                            if (!ex.Message.Contains("The GPU device instance has been suspended") &&
                                !ex.Message.Contains("Hardware MFT failed to start streaming due to lack of hardware resources"))
                            {
                                Utility.LogMessageJsonExAsynch("Exception in InitializeCaptureAsync(). iLastWorkingPosition:" + iLastWorkingPosition +
                                                                    " _bAppVisible:" + _bAppVisible +
                                                                    " mcCapture is:" + (mcCapture == null ? "null" : "not null"), ex);

                            }
                            sStatus = XRUtils.GetString("error_in_camera_initialization_probably_due_to_a_driver_issue_if_you_are_switching_the_camera_could_you_try_again_");
                        }
                    }
                    // Runs after every attempt, successful or not, but is skipped when preview was
                    // already running.
                    UpdateNetworkStatus();
                }
            }
        }

        async void mcCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            // Failures are ignored once the page has been navigated away from or the app is
            // hidden.
            if (!bNavigatedAway && _bAppVisible)
            {
                // _bCaptureFailed is true for about 600 ms and then cleared, while bStreamingOn
                // stays false until something else turns it back on.
                _bCaptureFailed = true;
                bStreamingOn = false;
                await Task.Delay(600);
                _bCaptureFailed = false;
                // Out-of-storage failures get a memory-specific message and a forced garbage
                // collection to release memory held by capture buffers.
                if (errorEventArgs.Message.Contains("Not enough storage"))
                {
                    sCaptureError = XRUtils.GetString("there_is_not_enough_memory_for_video_capture_win_ip_camera_requires_about_100_mb_memory_for_streaming_hd_video_it_has_stopped_streaming_to_free_some_memory_");
                    GC.Collect();
                }
                else
                {
                    sCaptureError = XRUtils.GetString("video_capture_has_failed_error_") + errorEventArgs.Message + Environment.NewLine + XRUtils.GetString("if_you_are_switching_the_camera_please_try_again_");
                    // Known, recurring device messages are shown to the user but kept out of the
                    // log; any other message is logged with its error code.
                    if (!errorEventArgs.Message.Contains("Hardware MFT failed to start streaming due to lack of hardware resources") &&
                        !errorEventArgs.Message.Contains("The GPU device instance has been suspended") &&
                        !errorEventArgs.Message.Contains("Invalid pointer") &&
                        !errorEventArgs.Message.Contains("The parameter is incorrect") &&
                        !errorEventArgs.Message.Contains("The video recording device is preempted by another immersive application"))
                    {
                        Utility.LogMessageJsonAsync("mcCapture.Failed. Error: " + errorEventArgs.Message + " Code:" + errorEventArgs.Code);
                    }
                }
            }
        }

        #endregion
    }
}
