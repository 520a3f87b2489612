/*
 * Part of the Main page that tracks the device's network address, builds the camera control panel,
 * tears down media capture, and shares a reference HTML page. CheckIPAddress subscribes once to
 * network-status changes; each change recomputes the address and rewrites the settings text as
 * sDefaultIPAddress + ":" + iPort. That same address:port pair is placed in the shared HTML, and a
 * port entered in the panel restarts the HTTP server. Capture teardown runs under the
 * alInitializeCapture lock and always ends with mcCapture null. The device combo box and the
 * _bAppVisible flag decide when capture is set up again.
 */
using ClassLibraryUniversal;
using MailKit;
using Microsoft.Samples.SimpleCommunication;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Networking;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Display;
using Windows.System.Threading;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

// The Blank Page item template is documented at http://go.microsoft.com/fwlink/?LinkId=234238

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        async void CheckIPAddress()
        {
            // The monitor is hooked up before the first status update, so a change that lands
            // during that update still raises the handler.
            RestartNetworkMonitor();
            UpdateNetworkStatus();
        }

        /// <summary>
        /// Removing the handler before adding it keeps at most one subscription, however many times
        /// this runs. Removing a handler that was never attached does nothing.
        /// </summary>
        void RestartNetworkMonitor()
        {
            NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
        }

        /// <summary>
        /// The status event can arrive off the UI thread, so the TextBox change is marshalled
        /// through Dispatcher. RunAsync is not awaited, so this handler returns before the text is
        /// updated.
        /// </summary>
        void NetworkInformation_NetworkStatusChanged(object sender)
        {
            UpdateNetworkStatus();//to display the new IP in the status bar
            // The lambda reads sDefaultIPAddress and iPort when it runs on the UI thread, not when
            // it is queued.
            this.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                tbSettingsIPAdd.Text = this.sDefaultIPAddress + ":" + iPort;
            });

        }


        #region UI

        /// <summary>
        /// Builds the settings panel in code and appends it to gridControlPanel. It also moves the
        /// shared cbVideoCaptureDevices into the panel and subscribes its handler. A control can
        /// have only one XAML parent and the handler would be added twice, so this is expected to
        /// run once per page.
        /// </summary>
        void AddCameraControls()
        {
            ToggleSwitch ssbCameraPreview = new ToggleSwitch();
            ssbCameraPreview.Header = "Show Preview:";

            // Reads the saved ShowPreview setting, storing true as the default when none exists
            // yet. The toggle below only changes bShowPreview and does not write the setting back.
            ssbCameraPreview.IsOn = Utility.GetOrSetDefaultSettingValue<bool>(SettingNames.ShowPreview, true);

            ssbCameraPreview.Margin = new Thickness(10);
            ssbCameraPreview.Toggled += async (a, b) =>
            {
                this.bShowPreview = ssbCameraPreview.IsOn;
            };

            ToggleSwitch ssbStreaming = new ToggleSwitch();
            ssbStreaming.Header = "Streaming:";
            ssbStreaming.IsOn = this.bStreamingOn;
            ssbStreaming.Margin = new Thickness(10);

            // Exceptions thrown synchronously by bSwitchStreaming are logged and also shown to the
            // user, so a failed switch does not escape the event handler.
            ssbStreaming.Toggled += async (a, b) =>
            {
                try
                {
                    bSwitchStreaming(ssbStreaming.IsOn);
                }
                catch (Exception ee)
                {
                    Utility.LogMessageJsonExAsynch("exception in ssbStreaming.Toggled()  exception within exception", ee);

                    await Utility.ShowMessageAsync("Error occurred:" + ee.Message);
                }
            };

            StackPanel spToggleSwitches = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            spToggleSwitches.Children.Add(ssbStreaming);
            StackPanel sp = new StackPanel() { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock() {
                Text="Streaming maybe slow. Sorry.",
                HorizontalAlignment= Windows.UI.Xaml.HorizontalAlignment.Center
            });
            sp.Children.Add(spToggleSwitches);

            sp.Children.Add(ssbCameraPreview);

            ///Set Up ComboBox

            cbVideoCaptureDevices.DropDownClosed += ComboBoxDevices_DropDownClosed;


            // The combo box is moved into this panel rather than created here, so it has to be out
            // of any other parent by now.
            sp.Children.Add(cbVideoCaptureDevices);

            sp.Children.Add(new TextBlock() { Text = "Enter the port (1025~65535)", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = Windows.UI.Xaml.HorizontalAlignment.Center});
            tbPort = new TextBox() { Name = "TextBoxPort", TextAlignment = Windows.UI.Xaml.TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = Windows.UI.Xaml.HorizontalAlignment.Center };
            sp.Children.Add(tbPort);

            Button btnSetPort = new Button() { Content = "Set port", HorizontalAlignment = Windows.UI.Xaml.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            btnSetPort.Click += btnSetPort_Click;
            sp.Children.Add(btnSetPort);

            // The Viewbox scales the whole stack to fit the grid cell, so the panel shrinks on
            // small windows instead of being clipped.
            var viewbox = new Viewbox();
            viewbox.Child = sp;

            // Wraps the Viewbox in a white StackPanel, then reads that panel back as the grid's
            // last child, which works because it was just appended.
            gridControlPanel.Children.Add(new StackPanel() { Background = new SolidColorBrush(Colors.White) });
            ((StackPanel)gridControlPanel.Children[gridControlPanel.Children.Count - 1]).Children.Add(viewbox);

            // Refreshes the address once the controls exist, so the panel opens with a current
            // value.
            UpdateNetworkStatus();
        }

        /// <summary>
        /// Persists the chosen capture device and reinitialises capture with it. Capture is only
        /// restarted while the app is visible; otherwise the saved name is simply there for the
        /// next start.
        /// </summary>
        void ComboBoxDevices_DropDownClosed(object sender, object e)
        {

                // When nothing is selected, the first item's Content is used. Either way
                // SelectedItem ends up as a string, which is the form stored in settings.
                cbVideoCaptureDevices.SelectedItem = (cbVideoCaptureDevices.SelectedItem ?? (cbVideoCaptureDevices.Items.FirstOrDefault() as ComboBoxItem).Content).ToString();
                Utility.SetSettingValue(SettingNames.VideoCaptureDeviceName, cbVideoCaptureDevices.SelectedItem);

            if (_bAppVisible)
                InitializeCaptureAsync();

        }

        void btnSetPort_Click(object sender, RoutedEventArgs e)
        {
            UpdatePort();
        }

        /// <summary>
        /// int.Parse throws on text that is not numeric or is outside Int32. The catch reports
        /// that, and iPort keeps its old value because the assignment never happens. The 1025~65535
        /// range shown in the prompt is not applied here: for example, "80" is accepted and the
        /// server restarts on port 80.
        /// </summary>
        async void UpdatePort()
        {
            if (tbPort != null)
            {

                try
                {
                    this.iPort = int.Parse(tbPort.Text);
                    UpdateNetworkStatus();

                    // The server restart comes after the status update, so the new port is
                    // displayed even if the restart then throws into the catch.
                    await RestartHTTPServer();
                }
                catch (Exception ee)
                {
                    Utility.ShowMessageAsync("Error in updating the port:" + ee.Message);

                }

                
            }
        }

        async void RestartServer()
        {
            await RestartHTTPServer();
        }

        /// <summary>
        /// Picks the host name and address to display. With an internet profile, it prefers a
        /// ".local" name on the profile's adapter, then any name on that adapter. Without one, it
        /// takes the first IPv4 entry and sets the status text to no internet access. In both
        /// branches sDefaultIPAddress is finally taken from GetIP_3G_Wifi_Ethernet.
        /// </summary>
        void UpdateHostNameStatus()
        {
            try
            {
                var icp = NetworkInformation.GetInternetConnectionProfile();

                if (icp != null)
                {// do stuff  
                    sDefaultIPAddress = GetIP_3G_Wifi_Ethernet();
                    try
                    {
                        // Connectivity level is read in its own try, so a failure there is logged
                        // without losing the IPHostName lookup that follows.
                        this.sNetworkStatus = icp.GetNetworkConnectivityLevel().ToString();
                    }
                    catch (Exception ee)
                    {
                        Utility.LogMessageJsonExAsynch("exception 786" + " icp.NetworkAdapter.NetworkAdapterId:" + icp.NetworkAdapter.NetworkAdapterId.ToString() + " icp.NetworkAdapter.InboundMaxBitsPerSecond:", ee);
                    }
                    // SingleOrDefault throws when more than one host name matches. That exception
                    // goes to the outer catch, which sets the "no connection" text.
                    IPHostName = NetworkInformation.GetHostNames().SingleOrDefault(
                e =>
                e.CanonicalName.ToLower().Contains(".local") &&
                        e.IPInformation != null &&
                        e.IPInformation.NetworkAdapter != null &&
                        e.IPInformation.NetworkAdapter.NetworkAdapterId == icp.NetworkAdapter.NetworkAdapterId
            )

            ;
                    // Fallback: when no ".local" name matched, any host name bound to the
                    // profile's adapter is taken, whatever its type.
                    if (IPHostName == null)
                    {
                        if (icp.NetworkAdapter != null)
                        {
                            IPHostName = NetworkInformation.GetHostNames().FirstOrDefault(
                            e =>
                            e.IPInformation != null &&
                            e.IPInformation.NetworkAdapter != null &&
                            e.IPInformation.NetworkAdapter.NetworkAdapterId == icp.NetworkAdapter.NetworkAdapterId
                        );
                        }
                    }
                    // Returns early so the no-internet branch below runs only when
                    // GetInternetConnectionProfile returned null.
                    return;
                }//end of do stuff
                else
                {//else internet is not available, so just use the first one

                    IPHostName = NetworkInformation.GetHostNames().FirstOrDefault(
                        e =>
                        e.GetHashCode() != 0 &&
                        e.Type == HostNameType.Ipv4
                );
                    if (IPHostName == null || IPHostName.DisplayName == "0.0.0.0")
                    {
                        sDefaultIPAddress = "No Connection";
                    }
                    else
                        sDefaultIPAddress = IPHostName.DisplayName;
                    this.sNetworkStatus = "No internet access.";

                    sDefaultIPAddress = GetIP_3G_Wifi_Ethernet();

                }//end of else internet is not available, so just use the first one   

            }
            catch (Exception ee)
            {
                Utility.LogMessageJsonExAsynch("exception 130 cbVideoCaptureDevices.Items.Count: " + cbVideoCaptureDevices.Items.Count, ee);


                this.sDefaultIPAddress = "no connection";
            }
        }

        /// <summary>
        /// Returns the display name of the first host name whose adapter has IANA ifType 71 (802.11
        /// wireless), 243 or 244 (mobile broadband), or 6 (Ethernet). The list is enumerated in
        /// order, so which adapter wins depends on that order, not on the order of the checks. For
        /// example, an Ethernet entry listed before a Wi-Fi one is returned. Errors and no match
        /// both give the text "getting ip error", which callers store as the address.
        /// </summary>
        private string GetIP_3G_Wifi_Ethernet()
        {

            try
            {
                var hostnames = NetworkInformation.GetHostNames();
                foreach (var hn in hostnames)
                {

                    if (hn.IPInformation != null)
                    {
                        if (hn.IPInformation.NetworkAdapter != null && hn.IPInformation.NetworkAdapter.IanaInterfaceType == 71)
                        {
                            return hn.DisplayName;
                        }
                        else if (hn.IPInformation.NetworkAdapter != null && (hn.IPInformation.NetworkAdapter.IanaInterfaceType == 243 || hn.IPInformation.NetworkAdapter.IanaInterfaceType == 244)) //3G
                        {
                            return hn.DisplayName;
                        }
                        else if (hn.IPInformation.NetworkAdapter != null && hn.IPInformation.NetworkAdapter.IanaInterfaceType == 6)
                        {
                            return hn.DisplayName;
                        }
                    }
                }
            }
            catch (Exception ee)
            {

            }
            return "getting ip error";
        }
        #endregion

        async System.Threading.Tasks.Task combineAudioVideoAndStream()
        {
            return;
        }

        async System.Threading.Tasks.Task<bool> stopAudioOnlyRecording()
        {
            return true;
        }


        /// <summary>
        /// Tears down capture while holding alInitializeCapture, so another holder of that lock
        /// never sees a half-disposed mcCapture. The order is: clear the preview flag, wait 200 ms,
        /// stop the streaming sink, stop recording, dispose and null the sink, then dispose
        /// mcCapture. The outer finally nulls mcCapture even when a step throws.
        /// </summary>
        async Task CleanupMediaCaptureAsync(bool bReinitializeCameraSettings = true)
        {
            using (await alInitializeCapture.LockAsync())
            {
                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("video_capture_device_cleaning_has_started_");
                try
                {
                    if (mcCapture != null)
                    {
                        if (bIsPreviewing)
                        {
                            bIsPreviewing = false;
                        }
                        // The short pause gives preview consumers time to see bIsPreviewing
                        // cleared before recording is stopped.
                        await Task.Delay(200);

                        if (_smsp != null)
                        {
                            // The sink stops streaming before StopRecordAsync, so no frames are
                            // pushed to clients while recording winds down.
                            _smsp.StopStreaming();
                            try
                            {
                                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("stopping_sending_video_for_streaming_");
                                await mcCapture.StopRecordAsync();
                                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("sending_video_for_streaming_has_been_stopped_");
                            }
                            catch (Exception ee)
                            {
                                // Known stop failures are not logged: device preemption by another
                                // app, an already closed object, and any failure after
                                // _bCaptureFailed is set. They still reach the status text below.
                                if (!_bCaptureFailed && 
                                    !ee.Message.Contains("0xC00D3704") //0xC00D3704 Gets a media stream type that is not supported. The video recording device is preempted by another immersive application.
                                    && !ee.Message.Contains("The video recording device is preempted by another immersive application")
                                    && !ee.Message.Contains("The object has been closed")
                                    )
                                    Utility.LogMessageJsonExAsynch("Exception in mcCapture.StopRecordAsync().  _bAppVisible:" + _bAppVisible.ToString() ?? "", ee);
                                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("error_occurred_in_stopping_sending_video_for_streaming_") + ee.Message + Environment.NewLine + ClassLibraryUniversal.XRUtils.GetString("if_you_are_switching_the_camera_could_you_try_it_again_");
                            }
                            finally
                            {
                                // Disposal is in finally, so _smsp is released and nulled whether
                                // or not StopRecordAsync threw.
                                _smsp.Dispose();
                                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("video_sink_has_been_disposed_");
                                _smsp = null;
                            }
                        }
                        mcCapture.Dispose();
                        this.sStatus = "Video capture cleaning completed.";


                        // In battery mode the status says the app is waiting for a connection
                        // request before streaming restarts.
                        if(bBatteryMode == true)
                        {
                            this.sStatus = ClassLibraryUniversal.XRUtils.GetString("battery_mode_on_waiting_for_a_connection_request_to_start_streaming_");
                        }
                    }
                }
                catch (Exception ee)
                {
                    Utility.LogMessageJsonExAsynch("Exception in CleanupMediaCaptureAsync(). " + Environment.NewLine +
                        " _bAppVisible:" + _bAppVisible.ToString() + Environment.NewLine +
                        "mcCapture == null:" + (mcCapture == null).ToString(), ee);
                }
                finally
                {
                    mcCapture = null;
                }
            }
        }

        /// <summary>
        /// Starts or stops capture according to the current bStreamingOn value. Set that flag
        /// before calling this.
        /// </summary>
        async void SwitchStreaming()
        {
            if (this.bStreamingOn == true)
            {
                this.sStatus = ClassLibraryUniversal.XRUtils.GetString("initializing_");
                await InitializeCaptureWithSeparateAudioAsync();
            }
            else
            {
                await CleanupMediaCaptureAsync(true);
            }
        }



        async void OnWindowVisibilityChanged(object sender, VisibilityChangedEventArgs args)
        {
            // This is the flag ComboBoxDevices_DropDownClosed checks before reinitialising
            // capture.
            _bAppVisible = args.Visible;
            if (mcCapture != null)
            {
                bool bRecordingNow = bRecording;
            }
        }


        bool _bPreviouslyLaunched = false;

        /// <summary>
        /// Stored as the sBatteryMode string. True maps to "battery" and false to "plugged". Any
        /// other stored string, including null, reads as false.
        /// </summary>
        public bool bBatteryMode
        {
            get { return sBatteryMode == "battery"; }
            set
            {
                if (value == true)
                    sBatteryMode = "battery";
                else
                    sBatteryMode = "plugged";
            }
        }
        string _sBatteryMode;
        /// <summary>
        /// Each assignment also writes the value to settings, so setting bBatteryMode persists it
        /// too.
        /// </summary>
        public string sBatteryMode { get { return _sBatteryMode; } set { _sBatteryMode = value; Utility.SetSettingValue(SettingNames.sBatteryMode, value); } }

        public Main()
        {
            // InitializeComponent creates the named XAML elements, so it must run before
            // InitializeState or any code that touches them.
            this.InitializeComponent();
            InitializeState();
        }

        void RemoveAd()
        {
            gAd.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hides the ad bar only when the window is under 182 pixels in both directions. For
        /// example, 180×300 still shows it, while 150×150 hides it.
        /// </summary>
        void InitializeAdAndEmailControls()
        {
            int iWidthWindow = (int)Windows.UI.Xaml.Window.Current.CoreWindow.Bounds.Width;
            int iHeightWindow = (int)Windows.UI.Xaml.Window.Current.CoreWindow.Bounds.Height;
            bool bShow = true;

            if (iWidthWindow < 182 &&
                    iHeightWindow < 182)
            {
                bShow = false;
            }

            if (bShow == false)
            {
                abbAd.Visibility = Visibility.Collapsed;
            }

            // Indents the email data panel by the email label's ActualWidth. Before the first
            // layout pass that width is 0.
            spdataEmail.Margin = new Thickness(tbEmail.ActualWidth, 0, 0, 0);

            tbSmtpPort.GotFocus += tbSmtpPort_GotFocus;
            tbImapPort.GotFocus += tbImapPort_GotFocus;
        }

        /// <summary>
        /// Selecting all text on focus means typing replaces the port instead of appending to it.
        /// </summary>
        void tbSmtpPort_GotFocus(object sender, RoutedEventArgs e)
        {
            this.tbSmtpPort.SelectAll();
        }
        void tbImapPort_GotFocus(object sender, RoutedEventArgs e)
        {
            this.tbImapPort.SelectAll();
        }

        /// <summary>
        /// When the ad provider fails, its container is collapsed so no empty ad area is left.
        /// </summary>
        private void RotatingAd_AdProviderError(object sender, Windows.UI.Xaml.ExceptionRoutedEventArgs e)
        {
            if (gAd != null)
                gAd.Visibility = Visibility.Collapsed;
        }

        void abbEmailURLs_Click(object sender, RoutedEventArgs e)
        {
            ClickEmailURL();
        }

        /// <summary>
        /// Turns streaming off, then loads the packaged Default.html and fills in the device name
        /// and the address:port pair. It strips images, buttons and scripts, saves a copy in local
        /// storage, and offers the result through the share UI. iLastWorkingPosition marks the last
        /// step reached, from 0 to 4, and is written to the log on failure.
        /// </summary>
        private async void ClickEmailURL()
        {
            int iLastWorkingPosition = 0;
            try
            {
                //Create DataTransferManager and register DataRequested        

                //Get HTML source from Uri      
                string sHtml;
                {
                    this.bStreamingOn = false;
                    StorageFile file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///HTML/Default.html"));
                    iLastWorkingPosition = 1;
                    using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();
                    using StreamReader reader = new StreamReader(stream.AsStream());
                    sHtml = await reader.ReadToEndAsync(); //html
                    string sBody = sHtml;
                    iLastWorkingPosition = 2;

                    sBody = sBody.Replace("User:[user]", "");
                    Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation deviceInfo = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
                    sBody = sBody.Replace("DeviceName", deviceInfo.FriendlyName);

                    // The placeholder becomes sDefaultIPAddress + ":" + iPort, the same pair shown
                    // in the settings box.
                    sBody = sBody.Replace("[myip]", this.sDefaultIPAddress + ":" + this.iPort);

                    // The patterns are lazy and, without Singleline, match within one line. For
                    // example, "<img src=a.png />" is removed entirely, while "<button
                    // id=b>Go</button>" leaves just "Go".
                    sBody = Regex.Replace(sBody, "<img.*?/>", "");
                    sBody = Regex.Replace(sBody, "<button.*?>", "");
                    sBody = Regex.Replace(sBody, "</button>", "");

                    // Singleline lets "." cross line breaks, so multi-line script blocks are
                    // removed whole.
                    sBody = Regex.Replace(sBody, "<script.+?</script>", "", RegexOptions.Singleline);
                    // ReplaceExisting overwrites the previous copy, so repeated shares keep a
                    // single file.
                    StorageFile htmlFile = await Windows.Storage.ApplicationData.Current.LocalFolder.CreateFileAsync("WinIPCameraReference.html", Windows.Storage.CreationCollisionOption.ReplaceExisting);
                    iLastWorkingPosition = 3;
                    await FileIO.WriteTextAsync(htmlFile, sBody);

                    iLastWorkingPosition = 4;
                    DataTransferManager dataTransferManager = DataTransferManager.GetForCurrentView();
                    // The handler is declared as null first so the delegate can refer to its own
                    // variable when it unsubscribes.
                    TypedEventHandler<DataTransferManager, DataRequestedEventArgs> tehDataRequested = null;
                    tehDataRequested = delegate (DataTransferManager senderShare, DataRequestedEventArgs eShare)
                    {
                        // removed at its one request, so repeated clicks do not pile up handlers
                        dataTransferManager.DataRequested -= tehDataRequested;
                        var request = eShare.Request;

                        // Share Html        
                        request.Data.Properties.Title = "Reference for " + ClassLibraryUniversal.Utility.GetAppNameVer("HasProLicense");
                        request.Data.Properties.Description = "Reference for Win IP Camera";
                        // The body is wrapped with HtmlFormatHelper so receivers get HTML in the
                        // clipboard format the share contract expects.
                        request.Data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(sBody));

                        request.Data.Properties.ApplicationName = ClassLibraryUniversal.Utility.GetAppNameVer("HasProLicense");

                        request.Data.Properties.ContentSourceApplicationLink = ClassLibraryUniversal.Utility.GetAppUri();
                    };
                    // The handler must be attached before ShowShareUI, because the share UI raises
                    // DataRequested to fetch the content.
                    dataTransferManager.DataRequested += tehDataRequested;

                    //Show share ui        
                    DataTransferManager.ShowShareUI();
                }
            }
            catch (Exception ee)
            {
                Utility.LogMessageJsonExAsynch("Exception in abbEmailURLs_Click(). iLastWorkingPosition: " + iLastWorkingPosition, ee);
            }
        }

        DisplayRequest _displayRequest = new Windows.System.Display.DisplayRequest();

        /// <summary>
        /// Keeps the screen from timing out while streaming. Each RequestActive should be balanced
        /// by a RequestRelease through ReleaseDisplayRequest.
        /// </summary>
        void KeepDisplayOn()
        {
            // request the DisplayRequest and then request
            // the display to stay on.
            _displayRequest.RequestActive();
        }

        void ReleaseDisplayRequest()
        {
            _displayRequest.RequestRelease();
        }

        //  DisplayRequest not supported in PCL supported so I had to write my own version 
        int _displayRequestCount;
        /// <summary>
        /// Counts outstanding display requests instead of calling the system API.
        /// </summary>
        void requestDisplay()
        {
            ++_displayRequestCount;
        }

        void releaseDisplay()
        {
            // The count never goes below zero, so extra releases are ignored.
            if (_displayRequestCount > 0)
            {
                --_displayRequestCount;

                if (_displayRequestCount == 0)
                {
                }
            }
        }

        /// <summary>
        /// Visible raises the count and hidden lowers it, pairing each show with one hide.
        /// </summary>
        void ShareTargetPage_VisibilityChanged(object sender, VisibilityChangedEventArgs e)
        {
            if (e.Visible)
            {
                requestDisplay();
            }
            else
            {
                releaseDisplay();
            }
        }
        
    }
}
