/*
 * Handles the Main page's share request, snapshot clearing, streaming restarts, folder picking,
 * store review, camera selection and capture-failure recovery. The handlers share page state.
 * bStreamingOn is switched off, paused and switched on again to restart streaming. bAudioOn can be
 * lowered by the user. sDefaultIPAddress and iPort feed the shared text. Camera enumeration fills
 * listVideoDevices and sets DeviceSelected, and failures there are retried once. Capture failures
 * and record-limit events both end in CleanupMediaCaptureAsync(true).
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Store;
using Windows.Devices.Enumeration;
using Windows.Media.Capture;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using ClassLibraryUniversal;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        #region share
        /// <summary>
        /// Answers a DataRequested share by loading the bundled HTML page, filling in its
        /// placeholders and stripping images and buttons. Any exception on the way is shown to the
        /// user and logged rather than propagated out of this async void handler.
        /// </summary>
        private async void ShareWinIPCamURLContract(DataTransferManager sender, DataRequestedEventArgs args)
        {
            try
            {
                StorageFile storage = await StorageFile.GetFileFromApplicationUriAsync(new Uri(@"ms-appx:///HTML/Default.html"));
                using var stream = await storage.OpenReadAsync();
                using var sReader = new StreamReader(stream.AsStream());
                String fileContent = await sReader.ReadToEndAsync();

                var myHtml = fileContent;
                var easClientDeviceInformation = new EasClientDeviceInformation();
                myHtml = myHtml.Replace("User:[user]", "");
                myHtml = myHtml.Replace("DeviceName", easClientDeviceInformation.FriendlyName);
                myHtml = myHtml.Replace("[myip]", $"{sDefaultIPAddress}:{iPort}");

                // Remove < img
                myHtml = Regex.Replace(myHtml, @"<img.*?/>", "");
                // Remove < button
                myHtml = Regex.Replace(myHtml, @"<button.*?>", "");
                // Remove < /button
                myHtml = Regex.Replace(myHtml, @"</button>", "");

                // Title and description come from localized resources. The body is set with
                // SetText, so the receiving app gets the remaining HTML markup as plain text.
                var request = args.Request;
                request.Data.Properties.Title = XRUtils.GetString("win_ip_camera_live_streaming_urls");
                request.Data.Properties.Description = XRUtils.GetString("reference_for_video_streaming_from_win_ip_camera");
                request.Data.SetText(myHtml);
            }
            catch (Exception ex)
            {
                Utility.ShowMessageAsync("An error occurred in starting the email process:" + ex.Message);
                Utility.LogMessageJsonExAsynch("Exception in dataTransferManager_DataRequested():", ex);
            }
        }
        #endregion

        #region general app methods
        private async void btnClearSnapshots_Click(object sender, RoutedEventArgs e)
        {
            // The dialog returns true only when the user picks the first button, "Yes".
            bool result = await Utility.ShowConfirmationDialogAsync(XRUtils.GetString("clear_snapshots"), XRUtils.GetString("are_you_sure_you_want_to_delete_all_saved_snapshots_"), "Yes", "No");
            if (result)
            {
                // Deletion works by recreating the WinIPCamera folder in the Pictures library with
                // ReplaceExisting, which swaps the existing folder and its contents for an empty
                // one.
                await KnownFolders.PicturesLibrary.CreateFolderAsync("WinIPCamera", CreationCollisionOption.ReplaceExisting);
            }
        }

        /// <summary>
        /// Simple event handler that starts streaming immediately.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnStreamNow_Click(object sender, RoutedEventArgs e)
        {
            // The prompt appears only when audio is already on and the device is flagged as
            // low-memory. Declining turns audio off, and confirming leaves it on.
            if (bAudioOn && bLowMemoryDevice)
            {
                bool bConfirmed = await Utility.ShowConfirmationDialogAsync(XRUtils.GetString("audio"), XRUtils.GetString("your_phone_appears_to_be_a_lower_memory_device_audio_requires_additional_resources_") +
                    XRUtils.GetString("it_may_cause_instability_if_the_device_is_running_out_of_resources_do_you_want_to_try_it_"),
                    "Yes", "No");
                if (bConfirmed)
                    bAudioOn = true;
                else
                    bAudioOn = false;
            }
            // When streaming is already running, it is switched off, held off for one second and
            // switched on again. When it is not running, this handler changes nothing else.
            if (bStreamingOn)
            {
                bStreamingOn = false;
                await Task.Delay(1000);
                bStreamingOn = true;
            }
        }

        /// <summary>
        /// Allows you to change the folder to save the pictures.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnSetFolder_Click(object sender, RoutedEventArgs e)
        {
            // The picker starts in the Pictures library. PickFolderAndContinue hands control to
            // the system picker, so the chosen folder is not returned here but delivered back to
            // the app afterwards.
            FolderPicker folderPicker = new FolderPicker();
            folderPicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            folderPicker.PickFolderAndContinue();
        }

        private async void btRateReview_Click(object sender, RoutedEventArgs e)
        {
            bool result =
            await Utility.ShowConfirmationDialogAsync(XRUtils.GetString("rate_and_review"), XRUtils.GetString("thank_you_very_much_in_advance_for_taking_the_time_to_review_the_app_in_the_app_store_we_rely_on_only_genuine_users_like_you_to_review_our_apps_"), XRUtils.GetString("review"), XRUtils.GetString("cancel"));

            if (result)
            {
                // The store review page is opened for this app's own id from CurrentApp.AppId.
                await Launcher.LaunchUriAsync(new Uri("ms-windows-store:reviewapp?appid=" + CurrentApp.AppId));
            }
        }
        #endregion

        /// <summary>
        /// Fills the list of video devices and selects the default one.
        /// </summary>
        public async void EnumerateWebcamsBackCameraAsync()
        {
            // The whole enumeration body is passed to Utility.Lock together with
            // bEnumerateWebcamsAsync.
            await Utility.Lock(bEnumerateWebcamsAsync, async () =>
            {
                try
                {
                    // The list is cleared before the query so that repeated calls do not add
                    // duplicate entries.
                    listVideoDevices.Clear();
                    m_devInfoCollection = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

                    if (m_devInfoCollection.Count == 0)
                    {
                        Utility.ShowMessageAsync("Sorry, no cameras have been found.  Please report this if this is wrong.");
                    }
                    else
                    {
                        foreach (var deviceInformation in m_devInfoCollection)
                        {
                            listVideoDevices.Add(new DeviceItem { di = deviceInformation });
                        }

                        // Selection order is the device whose ToString matches the saved setting,
                        // then the first whose name contains "back" in any case, then the first
                        // device. With "Front Camera" and "Back Camera" and no saved value, Back
                        // Camera is chosen.
                        if (listVideoDevices.Count > 0)
                        {
                            string sLastSelectedDevice = Utility.GetOrSetDefaultSettingValue(MyConst.AppSetting_CameraSelected, string.Empty);
                            DeviceItem InitialDevice;
                            InitialDevice = listVideoDevices
                                .FirstOrDefault(r => r.ToString() == sLastSelectedDevice);
                            if (InitialDevice == null)
                            {
                                InitialDevice = listVideoDevices
                                    .FirstOrDefault(r => r.ToString().ToLower().Contains("back"));
                                if (InitialDevice == null)
                                    InitialDevice = listVideoDevices.First();
                            }
                            DeviceSelected = InitialDevice;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The post-increment compares the old count. On the first failure the count
                    // goes from 0 to 1 and enumeration runs again without being awaited. On a
                    // second failure 1 <= 0 is false, so the error is shown, logged with a count
                    // of 1 try and the counter reset to 0.
                    if (uiEnumerateWebcamsAsyncTryCount++ <= 0)
                        this.EnumerateWebcamsBackCameraAsync();
                    else
                    {
                        Utility.ShowMessageAsync(XRUtils.GetString("error_in_enumerating_webcams_") + e.Message);
                        Utility.LogMessageJsonExAsynch("Failed in EnumerateWebcamsAsync() after " + uiEnumerateWebcamsAsyncTryCount + " try (ies)", e);
                        uiEnumerateWebcamsAsyncTryCount = 0;
                    }
                }
            });
        }

        private async void HandleMediaCaptureFailedAsync(MediaCaptureFailedEventArgs errorEventArgs)
        {
            // Cleanup is dispatched to the UI thread at normal priority. The failure details in
            // errorEventArgs are not used.
            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal,
            async () =>
            {
                await CleanupMediaCaptureAsync(true);
            });
        }

        private async void mcCapture_RecordLimitationExceeded(MediaCapture sender)
        {
            // The user is told first, then capture is cleaned up, and only afterwards is the limit
            // logged.
            Utility.ShowMessageAsync(XRUtils.GetString("video_capture_has_exceeded_the_limit_please_report_this_error_"));
            await CleanupMediaCaptureAsync(true);
            Utility.LogMessageJsonAsync("Video capture has exceeded the limit of Windows.");
        }

        private async void RestartStreamingAfterOutOfMemory()
        {
            // The stored error text explains the out-of-memory stop and the coming restart.
            sCaptureError = XRUtils.GetString("out_of_memory_when_obtaining_a_jpeg_for_sending_win_ip_camera_requires_about_100_mb_memory_for_streaming_video_") +
                XRUtils.GetString("win_ip_camera_has_stopped_streaming_to_free_some_memory_and_will_try_to_restart_you_could_choose_a_lower_resolution_to_reduce_the_memory_requirement_");
            // Streaming is stopped, a garbage collection is forced, and after a three-second pause
            // streaming is switched back on.
            bStreamingOn = false;
            GC.Collect();
            await Task.Delay(3000);
            bStreamingOn = true;
        }
    }
}
