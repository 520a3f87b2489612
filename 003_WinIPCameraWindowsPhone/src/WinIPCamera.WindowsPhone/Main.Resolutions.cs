/*
 * Queries the selected camera for the frame sizes it can preview, fills the Resolutions list and
 * picks one, and lets commands step through resolutions and cameras.
 * InitializeCaptureWithSeparateAudioAsync runs InitializeCaptureWithSeparateAudio on the UI
 * dispatcher. That method releases the previous capture, tries MediaCapture.InitializeAsync up to
 * three times, collects one entry per width×height sorted by pixel count, and selects the saved
 * size or the one closest to 1280×720. Resolutions_SelectionChanged saves the choice per device
 * name and runs the query again. The Increase, Decrease and SwitchCamera methods change
 * ResolutionSelected or DeviceSelected on the dispatcher and return a message string; progress and
 * errors are reported through sStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.Activation;
using Windows.Devices.Enumeration;
using Windows.Graphics.Display;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Networking;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using ClassLibraryUniversal;
using Microsoft.Samples.SimpleCommunication;


namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// The lambda only starts the task and stores it, because RunAsync completes once the
        /// delegate returns, not when the async work inside it finishes; awaiting tInitialize
        /// afterwards is what waits for the whole initialization, and any exception it throws
        /// surfaces there.
        /// </summary>
        private async Task InitializeCaptureWithSeparateAudioAsync()
        {
            Task tInitialize = null;
            await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                tInitialize = InitializeCaptureWithSeparateAudio();
            });
            await tInitialize;
        }

        private async Task InitializeCaptureWithSeparateAudio()
        {
            // Both checks are needed because di.Name and di.Id are used below; in this case
            // nothing is done and no status is set.
            if (DeviceSelected == null || DeviceSelected.di == null)
            {
                return;
            }

            // Progress marker (100–103, then 10, then 11) that is written into the
            // ArgumentException and general exception logs so a failure can be placed within the
            // steps below.
            int iLastWorking = 0;
            try
            {
                // Releases any capture still holding the device, then waits 300 ms before a new
                // MediaCapture is opened on it.
                await CleanupMediaCaptureAsync(true);
                await Task.Delay(300);

                bool bInitialized = false;
                // This MediaCapture lives in a using block and is disposed when the method ends,
                // so here it serves only to read the device's stream formats.
                using (MediaCapture mc = new MediaCapture())
                {
                    // Checked again because DeviceSelected is a member that other code can change
                    // while the awaits above yield.
                    if (DeviceSelected == null)
                    {
                        Utility.LogMessageJsonAsync("Strange!  DeviceSelected is null.");
                        return;
                    }

                    iLastWorking = 100;
                    sStatus = XRUtils.GetString("selected_") + DeviceSelected.di.Name;

                    iLastWorking = 101;
                    // Create MediaCapture and its settings
                    MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings();
                    iLastWorking = 102;
                    settings.VideoDeviceId = DeviceSelected.di.Id;
                    iLastWorking = 103;
                    // Only video is requested; no audio device is set on these settings.
                    settings.StreamingCaptureMode = StreamingCaptureMode.Video;

                    iLastWorking = 10;

                    // At most three attempts. Access denied and the listed error texts mark the
                    // attempt as retryable; any other exception stops the loop at once. Each
                    // retryable failure is followed by a 300 ms pause, including after the third.
                    // Example: two failures with 0xE8010001 and then success leave iRetry at 3 and
                    // bInitialized true.
                    bool bRetry = true;
                    int iRetry = 0;
                    Exception exLast = null;
                    while (iRetry < 3 && bRetry == true)
                    {
                        try
                        {
                            await mc.InitializeAsync(settings);
                            bRetry = false;
                            bInitialized = true;
                        }
                        catch (UnauthorizedAccessException ex1)
                        {
                            sStatus = XRUtils.GetString("access_to_the_camera_is_denied_please_try_switching_the_camera_restarting_the_app_or_rebooting_your_windows_device_");
                            bRetry = true;
                            exLast = ex1;
                        }
                        catch (Exception ex3)
                        {
                            exLast = ex3;
                            // Matching is by substring of the exception message, so these cases
                            // are recognised only when the message text contains one of these
                            // codes or phrases.
                            if (ex3.Message.Contains("0xE8010001") ||
                                ex3.Message.Contains("0xE8010014") ||
                                ex3.Message.Contains("0x8007001F") || // ERROR_GEN_FAILURE
                                ex3.Message.Contains("Operation is not valid due to the current state of the object") ||
                                ex3.Message.Contains("The text associated with this error code could not be found")
                                 )
                            {
                                // Known non-fatal intializaiton error
                                bRetry = true;
                            }
                            else
                            {
                                bRetry = false;
                                Utility.LogMessageJsonExAsynch("Exception by mc.InitializeAsync(settings):", ex3);
                                sStatus = XRUtils.GetString("error_occurred_during_camera_initialization_please_report_this_error_to_us_error_") + ex3.Message;
                            }
                        }

                        if (bRetry)
                        {
                            await Task.Delay(300);
                        }
                        iRetry++;
                    }

                    // True only when InitializeAsync returned without throwing in one of the
                    // attempts.
                    if (bInitialized)
                    {
                        VideoDeviceController videoDeviceController = mc.VideoDeviceController;
                        VideoEncodingPropertiesItem vepiResolutionWanted = null;
                        VideoEncodingPropertiesItem vepiResolutionBiggest = null;
                        VideoEncodingPropertiesItem vepiResolutionClosest = null;
                        Resolutions.Clear();
                        ResolutionSelected = null;

                        iLastWorking = 11;

                        sStatus = XRUtils.GetString("determining_the_best_resolution_");
                        // The saved value has the form "width|height", e.g. "1280|720", keyed by
                        // device name plus the setting key and written by
                        // Resolutions_SelectionChanged. The empty default matches no format, so
                        // the closest size is used instead.
                        string sResolutionWanted = Utility.GetOrSetDefaultSettingValue(DeviceSelected.di.Name + MyConst.AppSetting_Resolution, string.Empty);
                        // Target pixel count for the default choice: 1280 × 720 = 921,600.
                        uint iWantedResolutionForApplications = 1280 * 720;
                        List<VideoEncodingPropertiesItem> listResolutions = new List<VideoEncodingPropertiesItem>();
                        foreach (IMediaEncodingProperties pep in videoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview))
                        {
                            // Exact type comparison, so only formats whose runtime type is exactly
                            // VideoEncodingProperties are taken; subclasses are skipped.
                            if (pep.GetType() == typeof(VideoEncodingProperties))
                            {
                                VideoEncodingPropertiesItem vepi = new VideoEncodingPropertiesItem()
                                {
                                    vep = pep as VideoEncodingProperties
                                };

                                // Formats with subtype "Unknown" are skipped, and only the first
                                // format seen for each width×height is kept, so variants differing
                                // in frame rate or subtype collapse into one entry.
                                if (vepi.vep.Subtype != "Unknown" && listResolutions.Where(r => r.vep.Width == vepi.vep.Width && r.vep.Height == vepi.vep.Height).Count() == 0)
                                {
                                    listResolutions.Add(vepi);

                                    if (sResolutionWanted == vepi.vep.Width + "|" + vepi.vep.Height)
                                    {
                                        vepiResolutionWanted = vepi;
                                    }

                                    if (vepiResolutionBiggest == null)
                                    {
                                        vepiResolutionBiggest = vepi;
                                    }
                                    else if (vepiResolutionBiggest.vep.Width + vepiResolutionBiggest.vep.Height < vepi.vep.Width + vepi.vep.Height)
                                    {
                                        vepiResolutionBiggest = vepi;
                                    }

                                    // The product and the subtraction are unsigned and wrap when
                                    // the size is below the target; the cast to int turns that
                                    // back into a negative number before Math.Abs. Example:
                                    // 640×480 gives 307,200 − 921,600, which wraps to
                                    // 4,294,352,896, casts to −614,400 and yields 614,400;
                                    // 1920×1080 yields 1,152,000, so 640×480 wins. On a tie the
                                    // earlier format stays.
                                    if (vepiResolutionClosest == null)
                                    {
                                        vepiResolutionClosest = vepi;
                                    }
                                    else if (Math.Abs((int)(vepi.vep.Width * vepi.vep.Height - iWantedResolutionForApplications)) < Math.Abs((int)(vepiResolutionClosest.vep.Width * vepiResolutionClosest.vep.Height - iWantedResolutionForApplications)))
                                    {
                                        vepiResolutionClosest = vepi;
                                    }
                                }
                            }
                        }

                        // Sorted by ascending pixel count; Increase and Decrease rely on this
                        // order, moving to index ± 1 for the next larger or smaller size.
                        Resolutions = new ObservableCollection<VideoEncodingPropertiesItem>(listResolutions.OrderBy(r => r.vep.Width * r.vep.Height));


                        // A saved size still offered by the device takes priority over the closest
                        // match. If no format qualified, both are null and ResolutionSelected
                        // stays null.
                        if (vepiResolutionWanted == null)
                        {
                            ResolutionSelected = vepiResolutionClosest;
                        }
                        else
                        {
                            ResolutionSelected = vepiResolutionWanted;
                        }
                    }
                    else
                    {
                        // Reached when every attempt failed or a non-retryable error ended the
                        // loop; in the latter case sStatus was already set inside the loop, so the
                        // long message is shown only when the last failure was retryable.
                        if (exLast != null)
                        {
                            Utility.LogMessageJsonExAsynch("Initialization failed after multiple tries.", exLast);
                        }
                        if (bRetry)
                        {
                            sStatus = XRUtils.GetString("camera_initialization_failed_after_multiple_tries_") +
                                      XRUtils.GetString("please_check_the_camera_and_see_if_it_is_still_working_") +
                                      XRUtils.GetString("if_not_please_restart_your_windows_device_computer_or_phone_and_try_again_") +
                                      XRUtils.GetString("if_it_fails_again_could_you_report_this_to_us_via_the_feedback_button_") +
                                      XRUtils.GetString("we_have_noticed_that_some_older_versions_of_windows_phone_8_1_have_a_bug_causing_this_problem_");
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Handles access denial raised anywhere in the try block outside the inner
                // per-attempt handler; it sets both status and warning, shows a dialog and logs
                // the same text.
                sStatus = XRUtils.GetString("camera_access_has_been_denied_");
                sWarning = XRUtils.GetString("camera_access_has_been_denied_");
                string s = string.Empty;

                s = XRUtils.GetString("camera_access_has_been_denied_this_should_never_happen_on_a_windows_phone_") +
                     XRUtils.GetString("there_was_a_bug_in_older_versions_of_windows_phone_os_causing_this_") +
                     XRUtils.GetString("the_bug_has_been_fixed_since_os_8_10_14176_243_");
                Utility.ShowMessageAsync(s);
                Utility.LogMessageJsonAsync(s);
            }
            catch (ArgumentException ex1)
            {
                // iLastWorking is included to show which step was reached before the failure.
                Utility.LogMessageJsonExAsynch("ArgumentException exception. iLastWorkingoint: " + iLastWorking, ex1);
                sStatus = XRUtils.GetString("error_") + ex1.Message;
            }
            catch (Exception ex2)
            {
                Utility.LogMessageJsonExAsynch("Exception in EnumedDeviceList_SelectionChanged(). iLastWorkingoint:" + iLastWorking + " Error:", ex2);
                sStatus = XRUtils.GetString("camera_selection_failed_with_error_") + ex2.Message;
            }
        }

        private async void Resolutions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a cleared selection, which happens when the list is reset during
            // re-enumeration.
            if (ResolutionSelected == null)
            {
                return;
            }

            await CleanupMediaCaptureAsync(true);

            // This status is replaced by the next line straight away.
            sStatus = XRUtils.GetString("selected_resolution_") + ResolutionSelected;

            sStatus = XRUtils.GetString("turning_on_video_streaming_");
            bStreamingOn = true;
            // Saved in the same "width|height" form that the enumeration compares against, so the
            // following query finds this entry and selects it again.
            Utility.SetSettingValue(DeviceSelected.di.Name + MyConst.AppSetting_Resolution, ResolutionSelected.vep.Width + "|" + ResolutionSelected.vep.Height);
            await InitializeCaptureWithSeparateAudioAsync();
        }

        /// <summary>
        /// Returns a user-facing message; every failure inside the try becomes the "operation
        /// failed" text plus the exception message instead of being thrown.
        /// </summary>
        private async Task<string> IncreaseResolutionImpl()
        {
            string sResult = XRUtils.GetString("increasing_video_resolution_failed_");
            try
            {
                if (Resolutions.Count > 1)
                {
                    // IndexOf returns −1 when the current selection is not in the list, which
                    // passes the check below and moves to index 0, the smallest size.
                    int iResolutionIndex = Resolutions.IndexOf(ResolutionSelected);
                    if (iResolutionIndex < Resolutions.Count() - 1)
                    {
                        // ResolutionSelected is set on the UI dispatcher; the message below is
                        // built after RunAsync is awaited, so it reads the new value.
                        await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            ResolutionSelected = Resolutions[iResolutionIndex + 1];
                        });

                        sResult = XRUtils.GetString("resolution_has_been_increased_to_") + ResolutionSelected.vep.Width + "x" + ResolutionSelected.vep.Height;
                        Utility.AddLogAsync(App.sAccessLogFileName, sResult);
                    }
                    else
                    {
                        sResult = XRUtils.GetString("unable_to_increase_the_resolution_because_the_current_resolution_is_the_maximum_") +
                          ResolutionSelected.vep.Width + "x" + ResolutionSelected.vep.Height;
                        Utility.AddLogAsync(App.sAccessLogFileName, sResult);
                    }
                }
                else
                {
                    sResult = XRUtils.GetString("there_is_only_one_resolution_");
                    Utility.AddLogAsync(App.sAccessLogFileName, "Requested to increase resolution, but there is only one camera");
                }
            }
            catch (Exception ex)
            {
                sResult = XRUtils.GetString("operation_failed_please_report_this_error_") + ex.Message;
            }
            return sResult;
        }

        /// <summary>
        /// Mirror of IncreaseResolutionImpl, stepping to the next smaller size in the ascending
        /// list.
        /// </summary>
        private async Task<string> DecreaseResolutionImpl()
        {
            string sResult = XRUtils.GetString("decreasing_video_resolution_failed_");
            try
            {
                if (Resolutions.Count > 1)
                {
                    int iResolutionIndex = Resolutions.IndexOf(ResolutionSelected);
                    // An index of −1 (selection not in the list) is handled like index 0 and
                    // reported as already at the minimum.
                    if (iResolutionIndex > 0)
                    {
                        await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                        {
                            ResolutionSelected = Resolutions[iResolutionIndex - 1];
                        });

                        sResult = XRUtils.GetString("resolution_has_been_decreased_to_") + ResolutionSelected.vep.Width + "x" + ResolutionSelected.vep.Height;
                        Utility.AddLogAsync(App.sAccessLogFileName, sResult);
                    }
                    else
                    {
                        sResult = XRUtils.GetString("unable_to_decrease_the_resolution_because_the_current_resolution_is_the_minimum_") + 
                          ResolutionSelected.vep.Width + "x" + ResolutionSelected.vep.Height;
                        Utility.AddLogAsync(App.sAccessLogFileName, sResult);
                    }
                }
                else
                {
                    sResult = XRUtils.GetString("there_is_only_one_resolution_");
                    Utility.AddLogAsync(App.sAccessLogFileName, "Requested to increase resolution, but there is only one camera");
                }
            }
            catch (Exception ex)
            {
                sResult = XRUtils.GetString("operation_failed_please_report_this_error_") + ex.Message;
            }
            return sResult;
        }

        /// <summary>
        /// Cycles to the next device in listVideoDevices and wraps to the first after the last; if
        /// DeviceSelected is not in the list, IndexOf gives −1 and index 0 is chosen. Example: with
        /// two cameras and index 1 selected, the result is index 0. Unlike the resolution methods,
        /// exceptions here are not caught.
        /// </summary>
        private async Task<string> SwitchCameraImpl()
        {
            string sResult = XRUtils.GetString("switching_camera_failed_");

            if (listVideoDevices.Count > 1)
            {
                DeviceItem diNew = listVideoDevices[0];
                int i = listVideoDevices.IndexOf(DeviceSelected);
                if (i < listVideoDevices.Count - 1)
                {
                    diNew = listVideoDevices[i + 1];
                }
                await this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    DeviceSelected = diNew;
                });
                sResult = XRUtils.GetString("camera_has_been_switched_to_") + diNew;
                // Waits one second after the switch before logging and returning the message.
                await Task.Delay(1000);

                Utility.AddLogAsync(App.sAccessLogFileName, sResult);
            }
            else
            {
                sResult = XRUtils.GetString("unable_to_switch_camera_because_there_is_only_one_camera_available_");
                Utility.AddLogAsync(App.sAccessLogFileName, sResult);
            }
            return sResult;
        }
    }
}
