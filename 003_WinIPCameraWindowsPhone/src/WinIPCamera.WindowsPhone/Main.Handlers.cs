using ClassLibraryUniversal;
using Microsoft.Samples.SimpleCommunication;
using PCLMellavan;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Networking.Connectivity;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using static ClassLibraryUniversal.XRUtils;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        private void Main_OrientationChanged(DisplayInformation sender, object args)
        {
            SetRotation();
        }

        private void SetRotation()
        {
            try
            {
                if (DeviceSelected != null && mcCapture != null && DeviceSelected.di.EnclosureLocation != null)
                {
                    displayOrientation = DisplayInformation.GetForCurrentView().CurrentOrientation;
                    Windows.Devices.Enumeration.Panel panel = DeviceSelected.di.EnclosureLocation.Panel;
                    if (panel == Windows.Devices.Enumeration.Panel.Front)
                    {
                        switch (displayOrientation)
                        {
                            case DisplayOrientations.LandscapeFlipped:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise180Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise180Degrees);
                                break;
                            case DisplayOrientations.Portrait:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise270Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise270Degrees);
                                break;
                            case DisplayOrientations.PortraitFlipped:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise90Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise90Degrees);
                                break;
                            case DisplayOrientations.Landscape:
                                mcCapture.SetPreviewRotation(VideoRotation.None);
                                mcCapture.SetRecordRotation(VideoRotation.None);
                                break;
                        }
                    }
                    else if (panel == Windows.Devices.Enumeration.Panel.Back)
                    {
                        switch (DisplayInformation.GetForCurrentView().CurrentOrientation)
                        {
                            case DisplayOrientations.LandscapeFlipped:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise180Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise180Degrees);
                                break;
                            case DisplayOrientations.Portrait:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise90Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise90Degrees);
                                break;
                            case DisplayOrientations.PortraitFlipped:
                                mcCapture.SetPreviewRotation(VideoRotation.Clockwise270Degrees);
                                mcCapture.SetRecordRotation(VideoRotation.Clockwise270Degrees);
                                break;
                            case DisplayOrientations.Landscape:
                                mcCapture.SetPreviewRotation(VideoRotation.None);
                                mcCapture.SetRecordRotation(VideoRotation.None);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("This object needs to be initialized") && !ex.Message.Contains("The object has been closed"))
                {
                    Utility.LogMessageJsonExAsynch("Exception in SetRotation():", ex);
                }
                sStatus = GetString("error_in_handling_rotation_") + ex.Message;
            }
        }

        internal void RemoveTalkMediaElement(MediaElement me)
        {
            try
            {
                gridRoot.Children.Remove(me);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Excption from RemoveTalkMediaElement()", ex);
            }
        }

        /// <summary>
        /// Runs a remote command that the server hands over (StepServer.DataReq, on the page's thread) and returns its answer
        /// </summary>
        async Task<string> RunRemoteCommandAsync(StepServer sender, string sCommand)
        {
            switch (sCommand)
            {
                case StepServer.sPathIncreaseResolution:
                    return await IncreaseResolution();
                case StepServer.sPathDecreaseResolution:
                    return await DecreaseResolution();
                case StepServer.sPathSwitchCamera:
                    return await SwitchCamera();
                case StepServer.sPathFlashlightOn:
                    return await SwitchOnFlashlight();
                case StepServer.sPathFlashlightOff:
                    return await SwitchOffFlashlight();
                case StepServer.sPathStreamingOn:
                    bStreamingOn = true;
                    return "Streaming on";
                case StepServer.sPathStreamingOff:
                    //after the answer has gone: streaming off shuts the server down
                    Dispatcher.RunAsync(CoreDispatcherPriority.Low, () => bStreamingOn = false);
                    return "Streaming off";
            }
            return string.Empty;
        }

        /// <summary>
        /// Shows the message on the page and queues it for the viewers
        /// </summary>
        void QueueMessageForBrowserAndPhone(string sMessage)
        {
            sStatus = sMessage;
            _server?.QueueMessage(sMessage);
        }

        private void App_OnLicenseChange(object sender, EventArgs e)
        {
            ManageAdDisplay();
        }

        private void ManageAdDisplay()
        {
            if (!Utility.GetOrSetDefaultSettingValue<bool>("HasProLicense", false))
            {
                Utility.IsPositiveExperienceBelowAdThreshold();
            }
            bPositiveExperience = Utility.isPositiveExperienceAboveThreshold();
            if (Utility.GetOrSetDefaultSettingValue<bool>("HasProLicense", false))
            {
                bProVersion = true;
                sTitle = "Win IP Camera Pro";
            }
            else
            {
                bProVersion = false;
                sTitle = "Win IP Camera Free ";
            }
            sVer = Utility.GetAppVer(null);
        }

        public BitmapImage biJPEG
        {
            get { return _biJPEG; }
            set
            {
                _biJPEG = value;
                NotifyPropertyChanged("biJPEG");
            }
        }

        public static void ProcessSampleCallback(byte[] pData, int iSize)
        {
        }

        private void cePreview_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private async void tsStreaming_Toggled(object sender, RoutedEventArgs e)
        {
#if !LITE
            if (bStreamingOn == false)
            {
                if (_server != null && !bStoppedByBatteryMode)
                {
                    _server.Shutdown();
                    _server = null;
                }

                sStatus = "Stopping Web Server...";
                if (bAudio)
                {
                    await StopAudioCaptureAsync();
                }
                if (mcCapture != null)
                {
                    Debug.WriteLine("cleaning up mediaCapture");

                    await CleanupMediaCaptureAsync();
                }
            }
            else if (_server == null)
            {
                //
                // start web server
                //
                SwitchStreaming();

                _server = new Microsoft.Samples.SimpleCommunication.StepServer(this);

                _server.DataReq += RunRemoteCommandAsync;
                await _server.Start(iPort);
                await Task.Run(async () =>
                {
                    List<string> listIPAddresses = Utility.GetIpAddresses().ToList();

                    if (listIPAddresses.Count == 0)
                    {
                        sStatus = "Web server started";
                    }
                    else
                    {
                        sStatus = "Web server started, access it at ";
                        foreach (string s in listIPAddresses)
                        {
                            sStatus += "http://" + s + ":" + iPort + ",";
                            sStatus2 = "http://" + s + ":" + iPort + "/mjpeg";
                        }
                        sStatus = sStatus.Trim(',');
                        sStatus2 = sStatus2.Trim(',');
                    }
                });
            }
            else if (bStoppedByBatteryMode)
            {
                // woken by a request in battery mode: the server has kept listening, the capture starts again
                bStoppedByBatteryMode = false;
                SwitchStreaming();
            }
#endif
        }

        private void gridRoot_Tapped(object sender, TappedRoutedEventArgs e)
        {
            bPowerSaving = false;
        }

        private void tsFlashlight_Toggled(object sender, RoutedEventArgs e)
        {
            if (mcCapture != null)
            {
                TorchControl torchControl = mcCapture.VideoDeviceController.TorchControl;

                if (torchControl.Supported == true)
                {
                    if (bFlashlight)
                    {
                        if (torchControl.PowerSupported == true)
                        {
                            torchControl.PowerPercent = 100f;
                        }
                        torchControl.Enabled = true;
                    }
                    else
                    {
                        torchControl.Enabled = false;
                    }
                }
            }
        }

        private async void tsRecord_Toggled(object sender, RoutedEventArgs e)
        {
        }

        private async void abbTerminateConnections_Click(object sender, RoutedEventArgs e)
        {
            _server?.TerminateAllRemoteConnections();
            await Utility.ShowMessageAsync(GetString("all_remote_connections_terminated"));
        }

        private async Task RestartHTTPServer()
        {
            if (_server != null)
            {
                _server.Shutdown();
                _server = null;
            }

            bStreamingOn = false;
            await Task.Delay(1000);
            bStreamingOn = true;
        }

        private void tbPort_Loaded(object sender, RoutedEventArgs e)
        {
            tbPort = sender as TextBox;
        }

        private async void abbUpdatePort_Click(object sender, RoutedEventArgs e)
        {
            if (tbPort.Text.IsInt() == false)
            {
                await Utility.ShowMessageAsync(GetString("please_enter_a_port_number_"));
                return;
            }
            else
            {
                int iPortNew = tbPort.Text.ToInt();
                if (iPortNew > 65535 || iPortNew < 1)
                {
                    await Utility.ShowMessageAsync(GetString("invalid_port_number_the_maximum_port_number_is_65535_"));
                    return;
                }
                iPort = iPortNew;
                UpdateNetworkStatus();
                Utility.SetSettingValue("iPort", iPort);
                if (bStreamingOn)
                {
                    await Task.Delay(1000);
                    await RestartHTTPServer();
                }

                await Utility.ShowMessageAsync(GetString("port_number_is_updated_"));
            }
        }

        private void btUsers_Click(object sender, RoutedEventArgs e)
        {
            bStreamingOn = false;
            this.Frame.Navigate(typeof(Users));
        }

        private void btAccessLog_Click(object sender, RoutedEventArgs e)
        {
            bStreamingOn = false;
            this.Frame.Navigate(typeof(AccessLog));
        }

        private void abbCopy_Click(object sender, RoutedEventArgs e)
        {
            DataPackage dpURLs = new DataPackage();
            dpURLs.SetText(sURL_LAN_Browser + Environment.NewLine + sURL_LAN_Apps + Environment.NewLine + sURL_WAN_Browser + Environment.NewLine + sURL_WAN_Apps);
            Clipboard.SetContent(dpURLs);
        }

        private void btHelp_Click(object sender, RoutedEventArgs e)
        {
            Launcher.LaunchUriAsync(new Uri("https://www.camera-maker.example/Mobile/Help/WinIPCamera"));
        }

        private void btFeedback_Click(object sender, RoutedEventArgs e)
        {
            Utility.EmailFeedback("HasProLicense", null);
        }

        private void btWebSite_Click(object sender, RoutedEventArgs e)
        {
            Launcher.LaunchUriAsync(new Uri("https://www.camera-maker.example/Mobile/WinIPCamera"));
        }

        private void btLanguage_Click(object sender, RoutedEventArgs e)
        {
            this.Frame.Navigate(typeof(Language));
        }

        private void tsAudioAlarm_Toggled(object sender, RoutedEventArgs e)
        {
            if (((ToggleSwitch)sender).IsOn == false)
                StopAlarm();
        }

        private void meSiren_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            bAlarmRunning = false;
            Utility.LogMessageJsonAsync("Siren failed: " + e.ErrorMessage);
        }

        private void meSiren_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        private void meSiren_MediaEnded(object sender, RoutedEventArgs e)
        {
            bAlarmRunning = false;
        }

        private void meSiren_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
        }

        private async void abbOpenSnapshotFolder_Click(object sender, RoutedEventArgs e)
        {
            await LaunchFolderAsync(await GetMediaFileSavingFolderAsync());
        }

        private void abbSnapshotInfo_Click(object sender, RoutedEventArgs e)
        {
            Utility.ShowMessageAsync(GetString("snapshots_are_saved_to_album_winipcamera_")
                + GetString("you_can_sync_your_pictures_folder_with_your_onedrive_so_that_you_can_browse_them_on_line_anywhere_anytime_")
                + GetString("to_do_this_on_your_phone_go_to_photos_settings_auto_upload_"));
        }

        private void btEmail_Click(object sender, RoutedEventArgs e)
        {
            this.Frame.Navigate(typeof(Email));
        }

        private async void btUpgrade_Click(object sender, RoutedEventArgs e)
        {
            bStreamingOn = false;

            if (mcCapture != null)
            {
                await CleanupMediaCaptureAsync();
            }

            await Utility.PurchaseToken(App.sInAppTokenName, App.sAdFreeLicenseStatusKey, "Ad-free Pro Version Token", ManageAdDisplay, App.sProFeatures);
        }

        private async Task EnumerateWebcamsAsync()
        {
            sStatus = GetString("available_cameras_");

            liDevices.Clear();
            Windows.Devices.Enumeration.DeviceInformationCollection dic =
                 await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);

            //
            // default
            //
            DeviceItem diDefault = new DeviceItem();
            diDefault.Name = GetString("device_to_use");
            diDefault.di = null;
            liDevices.Add(diDefault);

            foreach (var device in dic)
            {
                var item = new DeviceItem
                {
                    Name = device.Name,
                    di = device
                };
                item.Name += getLocationMoniker(device);

                liDevices.Add(item);
            }

            string sSelectedPrevious = Utility.GetOrSetDefaultSettingValue<string>(MyConst.AppSetting_CameraSelected, string.Empty);
            if (sSelectedPrevious == null || sSelectedPrevious == "")
            {
                cbEnumedDeviceList.SelectedIndex = 0;
            }
            else
            {
                int i = 0;
                int iFound = -1; // -1 indicates not found
                foreach (DeviceItem di in liDevices)
                {
                    if (di.Name == sSelectedPrevious)
                    {
                        iFound = i;
                        break;
                    }
                    else
                    {
                        i++;
                    }
                }
                if (iFound > -1)
                {
                    cbEnumedDeviceList.SelectedIndex = iFound;
                }
                else
                {
                    cbEnumedDeviceList.SelectedIndex = 0;
                }
            }
        }

        private async void cbEnumedDeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DeviceItem selectedDevice = (DeviceItem)cbEnumedDeviceList.SelectedItem;
            if (selectedDevice != null)
            {
                if (DeviceSelected != null)
                {
                    // there was a prior selection
                    await CleanupMediaCaptureAsync();
                }
                DeviceSelected = selectedDevice;
                if (selectedDevice.di != null)
                {
                    sStatus = selectedDevice.di.Name + "\r\n" + selectedDevice.di.Id;
                }
                Utility.SetSettingValue(MyConst.AppSetting_CameraSelected, selectedDevice.Name);
                await UpdateResolutionsInfoAsync();
            }
        }

        private async void cbResolutions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbResolutions.SelectedIndex != -1)
            {
                try
                {
                    if (mcCapture != null)
                    {
                        await mcCapture.VideoDeviceController.SetMediaStreamPropertiesAsync(MediaStreamType.VideoPreview,
                                         ((VideoEncodingPropertiesItem)cbResolutions.SelectedItem).vep);
                    }

                    Utility.SetSettingValue(DeviceSelected.di.Name + MyConst.AppSetting_Resolution, ((VideoEncodingPropertiesItem)cbResolutions.SelectedItem).vep.Width
                        + "|" + ((VideoEncodingPropertiesItem)cbResolutions.SelectedItem).vep.Height);
                    if (bStreamingOn)
                    {
                        await CleanupMediaCaptureAsync();
                        await InitializeCaptureAsync();
                    }
                }
                catch (Exception ex)
                {
                    sStatus = GetString("error_in_setting_resolution_ue12_") + ex.Message;
                    await CleanupMediaCaptureAsync();
                }
            }
        }

        public async Task<string> IncreaseResolution()
        {
            if (this.cbResolutions.SelectedIndex == -1)
            {
                return "";
            }
            if (this.cbResolutions.SelectedIndex != this.cbResolutions.Items.Count - 1)
            {
                this.cbResolutions.SelectedIndex++;
                return Utility.GetOrSetDefaultSettingValue<string>(DeviceSelected.di.Name + MyConst.AppSetting_Resolution, string.Empty);
            }
            else
            {
                return "";
            }
        }

        public async Task<string> DecreaseResolution()
        {
            if (cbResolutions.SelectedIndex != -1)
            {
                if (this.cbResolutions.SelectedIndex != 0)
                {
                    this.cbResolutions.SelectedIndex--;
                    return Utility.GetOrSetDefaultSettingValue<string>(DeviceSelected.di.Name + MyConst.AppSetting_Resolution, string.Empty);
                }
            }

            return "";
        }

        public async Task<string> SwitchCamera()
        {
            if (cbEnumedDeviceList.SelectedIndex != -1)
            {
                if (this.cbEnumedDeviceList.SelectedIndex != cbEnumedDeviceList.Items.Count - 1)
                {
                    this.cbEnumedDeviceList.SelectedIndex++;
                }
                else
                {
                    this.cbEnumedDeviceList.SelectedIndex--;
                }
                return this.cbEnumedDeviceList.SelectedItem.ToString();
            }
            else
            {
                return "";
            }
        }

        public async Task<string> SwitchOnFlashlight()
        {
            foreach (DeviceItem di in liDevices)
            {
                if (DeviceSelected.Name == di.Name)
                {
                    if (mcCapture == null)
                    {
                        return GetString("this_command_requires_starting_the_streaming_first_to_initialize_the_camera_");
                    }
                    TorchControl torchControl = mcCapture.VideoDeviceController.TorchControl;

                    if (torchControl.Supported == true)
                    {
                        if (torchControl.PowerSupported == true)
                        {
                            torchControl.PowerPercent = 100f;
                        }
                        torchControl.Enabled = true;
                        return GetString("flashlight_is_on");
                    }
                    else
                    {
                        return GetString("this_camera_main_does_not_have_a_flashlight_");
                    }
                }
            }
            return GetString("main_camera_not_ready_");
        }

        public async Task<string> SwitchOffFlashlight()
        {
            foreach (DeviceItem di in liDevices)
            {
                if (DeviceSelected.Name == di.Name)
                {
                    if (mcCapture == null)
                    {
                        return GetString("this_command_requires_starting_the_streaming_first_to_initialize_the_camera_");
                    }
                    TorchControl torchControl = mcCapture.VideoDeviceController.TorchControl;

                    if (torchControl.Supported == true)
                    {
                        bFlashlight = false;
                        torchControl.Enabled = false;
                        return GetString("flashlight_is_off");
                    }
                    else
                    {
                        return GetString("this_camera_does_not_have_a_flashlight_");
                    }
                }
            }
            return GetString("camera_not_ready_");
        }

        private async Task InitializePreviewAsync()
        {
            while (DeviceSelected == null || DeviceSelected.di == null)
            {
                //
                // use device selected previously
                //
                string sSelectedPrevious = Utility.GetOrSetDefaultSettingValue<string>(MyConst.AppSetting_CameraSelected, string.Empty);

                if (sSelectedPrevious == null || sSelectedPrevious == "")
                {
                    await Task.Delay(500);
                    continue;
                }
                if (liDevices.Count == 0)
                {
                    await Task.Delay(500);
                    continue;
                }
                foreach (DeviceItem di in liDevices)
                {
                    if (di.Name == sSelectedPrevious && di.di != null)
                    {
                        DeviceSelected = di;
                        break;
                    }
                }
                if (DeviceSelected == null || DeviceSelected.di == null)
                {
                    await Task.Delay(500);
                }
            }

            if (mcCapture != null)
            {
                await CleanupMediaCaptureAsync();
            }

            var mcPreview = await LoadCaptureAsync();

            var sResSaved = ClassLibraryUniversal.Utility.GetSettingValue<string>(DeviceSelected.di.Name + MyConst.AppSetting_Resolution);

            if (sResSaved == null)
            {
                IReadOnlyList<IMediaEncodingProperties> res =
                         mcPreview.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview);
                var allresolutions = from r in res
                                where ((VideoEncodingProperties)r).Subtype == "NV12" && ((float)((VideoEncodingProperties)r).Width / ((VideoEncodingProperties)r).Height == 4f/3f)
                                select r;

                try
                {
                    if (this.cbResolutions.SelectedItem as IMediaEncodingProperties != null)
                    {
                        await mcCapture.VideoDeviceController.SetMediaStreamPropertiesAsync(
                            MediaStreamType.VideoPreview, (VideoEncodingProperties)allresolutions.Last());
                    }
                }
                catch (Exception ex)
                {
                    CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                        async () =>
                        {
                            sStatus = GetString("error_in_setting_resolution_ue11_") + ex.Message;
                            await CleanupMediaCaptureAsync();
                        });
                    return;
                }
            }

            LogMessage("calling StartPreviewAsync");
            try
            {
                await mcPreview.StartPreviewAsync();
            }
            catch (Exception ex)
            {
                await StopAudioCaptureAsync();
                await CleanupMediaCaptureAsync();
                if (ex.Message.Contains("This object needs to be initialized")
                    || ex.Message.Contains("The object has been closed")
                    )
                {
                    Debug.WriteLine("exception in InitPreviewAsync:" + ex.Message);
                    return;
                }
                Debug.WriteLine("calling ErrorMessageEx in InitPreviewAsync");
                sStatus = GetString("error_ue11_") + ex.Message;
                return;
            }
            finally
            {
                LogMessage("done calling StartPreviewAsync");
            }

            IReadOnlyList<IMediaEncodingProperties> listPreviewProperties = mcPreview.VideoDeviceController.GetAvailableMediaStreamProperties(MediaStreamType.VideoPreview);
            var all = from r in listPreviewProperties
                      orderby ((VideoEncodingProperties)r).Width descending
                      where ((VideoEncodingProperties)r).Subtype == "NV12" && ((float)((VideoEncodingProperties)r).Width / ((VideoEncodingProperties)r).Height == 4f / 3f)
                      select new VideoEncodingPropertiesItem() { vep = (VideoEncodingProperties)r };

            await CoreApplication.MainView.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                () =>
                {
                    cbResolutions.ItemsSource = all;
                    cbResolutions.SelectedIndex = cbResolutions.Items.Count - 1;
                });

            InitializeAudioAsync();
        }

        public async void InitializeAudioAsync()
        {
            if (!bAudio)
            {
                // don't need audio
                return;
            }
            while (true)
            {
                try
                {
                    await StartAudioCapture();
                    return;
                }
                catch
                {
                    if (++iAudioInitializationRetryCount > 3)
                    {
                        await Utility.ShowMessageAsync(ClassLibraryUniversal.XRUtils.GetString("unable_to_list_music_files_"));
                        return;
                    }
                    await Task.Delay(2000);
                }
            }
        }

        private void UpdateNetworkStatus()
        {
            sIPAddress = string.Empty;
            sDefaultIPAddress = string.Empty;

            try
            {
                foreach (string s in ClassLibraryUniversal.Utility.GetIpAddresses())
                {
                    sIPAddress += s + " ";
                    if (string.IsNullOrEmpty(sDefaultIPAddress) || PCLUtility.IsIPPrivate(s))
                    {
                        sDefaultIPAddress = s;
                    }
                }

                if (string.IsNullOrEmpty(sDefaultIPAddress))
                {
                    bNetworkWarning = true;
                    sNetworkWarning = GetString("no_network_connection_please_connect_this_device_to_a_network_");
                }
                else
                {
                    sURL_LAN_Browser = "http://" + sDefaultIPAddress + ":" + iPort;
                    sURL_LAN_Apps = "http://" + sDefaultIPAddress + ":" + iPort + "/mjpeg";
                    sURL_WAN_Browser = "http://[MyDDNSIP]:[fwd_port]";
                    sURL_WAN_Apps = "http://[MyDDNSIP]:[fwd_port]/mjpeg";

                    var icp = NetworkInformation.GetInternetConnectionProfile();
                    if (icp == null)
                    {
                        // no internet connection though local connection is ok
                        bNetworkWarning = true;
                        sNetworkWarning = GetString("no_network_connection_");
                    }
                    else if (icp.NetworkAdapter.IanaInterfaceType == 71
                            || icp.NetworkAdapter.IanaInterfaceType == 6)
                    {
                        bNetworkWarning = false;
                    }
                    else
                    {
                        bNetworkWarning = true;
                        sNetworkWarning = GetString("no_network_connection_the_streaming_most_likely_will_fail_");
                    }
                }
            }
            catch (Exception ex)
            {
                sNetworkWarning = GetString("unable_to_determine_the_network_status_");
                Utility.LogMessageJsonExAsynch("Exception in UpdateNetworkStatus():", ex);
            }
        }

        private byte[] NV12toRGBA(byte[] abNV12, uint uiOffset, uint uiWidth, uint uiHeight)
        {
            var newData = new byte[uiWidth * uiHeight * 4];

            uint uiUVIndex = uiOffset + (uiWidth * uiHeight);
            uint uiCurrentYLine = uiOffset;
            uint uiCurrentPixel = 0;
            for (uint height = 0; height < uiHeight; height++)
            {
                for (uint width = 0; width < uiWidth; width++)
                {
                    uint uiCurrentUVIndex = uiUVIndex + (uiWidth * (height / 2) + ((width / 2) * 2));

                    var Y = abNV12[uiCurrentYLine++];
                    var U = abNV12[uiCurrentUVIndex++];
                    var V = abNV12[uiCurrentUVIndex];
                    var C = Y - 16;
                    var D = U - 128;
                    var E = V - 128;
                    float R = 1.164383f * C + 1.596027f * E;
                    float G = 1.164383f * C - 0.391762f * D - 0.812968f * E;
                    float B = 1.164383f * C + 2.017232f * D;
                    newData[uiCurrentPixel++] = Clip(R);
                    newData[uiCurrentPixel++] = Clip(G);
                    newData[uiCurrentPixel++] = Clip(B);
                    newData[uiCurrentPixel++] = 255;
                }
            }
            return newData;
        }

        byte Clip(float f)
        {
            if (f > 255f)
            {
                return (255);
            }
            if (f < 0f)
            {
                return (0);
            }

            return ((byte)System.Math.Round(f));
        }
    }
}
