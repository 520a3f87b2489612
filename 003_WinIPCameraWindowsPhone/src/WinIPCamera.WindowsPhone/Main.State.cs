/*
 * Holds Main's state and the constructor's wiring. The bound properties raise PropertyChanged
 * through NotifyPropertyChanged, which moves the event onto the UI thread when a setter runs
 * elsewhere. InitializeState sets the page as its own DataContext, loads the port and battery-mode
 * settings, subscribes to licence, orientation, suspension and visibility events, and starts a
 * one-second timer. Each timer tick recomputes the frame rate and counts toward power saving. A
 * tap resets that count by clearing bPowerSaving. The timer handler is also called directly with a
 * null sender to restart streaming that battery mode stopped.
 */
using ClassLibraryUniversal;
using Microsoft.Samples.SimpleCommunication;
using Nito.AsyncEx;
using PCLMellavan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Graphics.Display;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace WinIPCamera
{
    /// <summary>
    /// Main's state (the bound part raises PropertyChanged on the UI thread), its constructor's wiring and the small methods its parts call
    /// </summary>
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        #region Bound state

        /// <summary>
        /// Each bound property follows one pattern: a backing field plus a setter that stores the
        /// value and notifies unconditionally, even when the value is unchanged.
        /// </summary>
        string _sStatus = string.Empty;
        public string sStatus { get { return _sStatus; } set { _sStatus = value; NotifyPropertyChanged("sStatus"); } }
        string _sStatus2 = string.Empty;
        public string sStatus2 { get { return _sStatus2; } set { _sStatus2 = value; NotifyPropertyChanged("sStatus2"); } }
        string _sWarning = string.Empty;
        public string sWarning { get { return _sWarning; } set { _sWarning = value; NotifyPropertyChanged("sWarning"); } }
        string _sCaptureError = string.Empty;
        public string sCaptureError { get { return _sCaptureError; } set { _sCaptureError = value; NotifyPropertyChanged("sCaptureError"); } }
        string _sTitle = string.Empty;
        public string sTitle { get { return _sTitle; } set { _sTitle = value; NotifyPropertyChanged("sTitle"); } }
        string _sVer = string.Empty;
        public string sVer { get { return _sVer; } set { _sVer = value; NotifyPropertyChanged("sVer"); } }
        string _sIPAddress = string.Empty;
        public string sIPAddress { get { return _sIPAddress; } set { _sIPAddress = value; NotifyPropertyChanged("sIPAddress"); } }
        string _sDefaultIPAddress = string.Empty;
        public string sDefaultIPAddress { get { return _sDefaultIPAddress; } set { _sDefaultIPAddress = value; NotifyPropertyChanged("sDefaultIPAddress"); } }
        bool _bNetworkWarning = false;
        public bool bNetworkWarning { get { return _bNetworkWarning; } set { _bNetworkWarning = value; NotifyPropertyChanged("bNetworkWarning"); } }
        string _sNetworkWarning = string.Empty;
        public string sNetworkWarning { get { return _sNetworkWarning; } set { _sNetworkWarning = value; NotifyPropertyChanged("sNetworkWarning"); } }
        string _sNetworkStatus = string.Empty;
        public string sNetworkStatus { get { return _sNetworkStatus; } set { _sNetworkStatus = value; NotifyPropertyChanged("sNetworkStatus"); } }
        string _sURL_LAN_Browser = string.Empty;
        public string sURL_LAN_Browser { get { return _sURL_LAN_Browser; } set { _sURL_LAN_Browser = value; NotifyPropertyChanged("sURL_LAN_Browser"); } }
        string _sURL_LAN_Apps = string.Empty;
        public string sURL_LAN_Apps { get { return _sURL_LAN_Apps; } set { _sURL_LAN_Apps = value; NotifyPropertyChanged("sURL_LAN_Apps"); } }
        string _sURL_WAN_Browser = string.Empty;
        public string sURL_WAN_Browser { get { return _sURL_WAN_Browser; } set { _sURL_WAN_Browser = value; NotifyPropertyChanged("sURL_WAN_Browser"); } }
        string _sURL_WAN_Apps = string.Empty;
        public string sURL_WAN_Apps { get { return _sURL_WAN_Apps; } set { _sURL_WAN_Apps = value; NotifyPropertyChanged("sURL_WAN_Apps"); } }

        // the master switch: tsStreaming (both) is bound to it, and tsStreaming_Toggled starts or stops the server and the capture
        bool _bStreamingOn = false;
        /// <summary>
        /// Unlike the other bound properties, this setter notifies only on a real change, so
        /// re-setting the same value does not trigger the two-way binding again.
        /// </summary>
        public bool bStreamingOn
        {
            get { return _bStreamingOn; }
            set
            {
                if (_bStreamingOn != value)
                {
                    _bStreamingOn = value;
                    NotifyPropertyChanged("bStreamingOn");
                }
            }
        }
        bool _bFlashlight = false;
        public bool bFlashlight { get { return _bFlashlight; } set { _bFlashlight = value; NotifyPropertyChanged("bFlashlight"); } }
        bool _bAudioOn = false;
        public bool bAudioOn { get { return _bAudioOn; } set { _bAudioOn = value; NotifyPropertyChanged("bAudioOn"); } }
        /// <summary>
        /// bAudio is a private alias of bAudioOn, so writes through it still raise the bAudioOn
        /// notification.
        /// </summary>
        bool bAudio { get { return bAudioOn; } set { bAudioOn = value; } }
        bool _bAudioAlarmOn = false;
        public bool bAudioAlarmOn { get { return _bAudioAlarmOn; } set { _bAudioAlarmOn = value; NotifyPropertyChanged("bAudioAlarmOn"); } }
        bool _bAudioAlarmGoing = false;
        public bool bAudioAlarmGoing { get { return _bAudioAlarmGoing; } set { _bAudioAlarmGoing = value; NotifyPropertyChanged("bAudioAlarmGoing"); } }
        int _iAudioVolume = 0;
        public int iAudioVolume { get { return _iAudioVolume; } set { _iAudioVolume = value; NotifyPropertyChanged("iAudioVolume"); } }
        int _iAudioPeak = 0;
        public int iAudioPeak { get { return _iAudioPeak; } set { _iAudioPeak = value; NotifyPropertyChanged("iAudioPeak"); } }
        bool _bNoAudioWarning = false;
        public bool bNoAudioWarning { get { return _bNoAudioWarning; } set { _bNoAudioWarning = value; NotifyPropertyChanged("bNoAudioWarning"); } }
        bool _bPowerSaving = false;
        public bool bPowerSaving
        {
            get { return _bPowerSaving; }
            set
            {
                _bPowerSaving = value;
                // Clearing power saving restarts the idle count, so the preview gets another full
                // iPowerSavingAfterSeconds before it stops updating again.
                if (value == false)
                {
                    iPowerSavingTickCount = 0;
                }
                NotifyPropertyChanged("bPowerSaving");
            }
        }
        bool _bProVersion = false;
        public bool bProVersion { get { return _bProVersion; } set { _bProVersion = value; NotifyPropertyChanged("bProVersion"); } }
        bool _bPositiveExperience = false;
        public bool bPositiveExperience { get { return _bPositiveExperience; } set { _bPositiveExperience = value; NotifyPropertyChanged("bPositiveExperience"); } }
        bool _bShowDefaultUsers = false;
        public bool bShowDefaultUsers { get { return _bShowDefaultUsers; } set { _bShowDefaultUsers = value; NotifyPropertyChanged("bShowDefaultUsers"); } }
        bool _bShowPreview = true;
        public bool bShowPreview { get { return _bShowPreview; } set { _bShowPreview = value; NotifyPropertyChanged("bShowPreview"); } }
        double _dPreviewScrollViewerWidth = 0;
        public double dPreviewScrollViewerWidth { get { return _dPreviewScrollViewerWidth; } set { _dPreviewScrollViewerWidth = value; NotifyPropertyChanged("dPreviewScrollViewerWidth"); } }
        BitmapImage _biJPEG = null;
        int _iPort = 0;
        public int iPort { get { return _iPort; } set { _iPort = value; NotifyPropertyChanged("iPort"); } }
        int _iConnectionCount = 0;
        public int iConnectionCount { get { return _iConnectionCount; } set { _iConnectionCount = value; NotifyPropertyChanged("iConnectionCount"); } }

        // SelectedItem of cbEnumedDeviceList (two-way): a change reaches cbEnumedDeviceList_SelectionChanged
        DeviceItem _DeviceSelected = null;
        public DeviceItem DeviceSelected { get { return _DeviceSelected; } set { _DeviceSelected = value; NotifyPropertyChanged("DeviceSelected"); } }
        /// <summary>
        /// liDevices is created once and never replaced. The device list is refilled in place, so
        /// the ComboBox binding keeps the same collection.
        /// </summary>
        public ObservableCollection<DeviceItem> liDevices { get; } = new ObservableCollection<DeviceItem>();
        ObservableCollection<DeviceItem> listVideoDevices { get { return liDevices; } }

        // ItemsSource and SelectedItem (two-way) of cbResolutions: a change reaches cbResolutions_SelectionChanged
        ObservableCollection<VideoEncodingPropertiesItem> _Resolutions = new ObservableCollection<VideoEncodingPropertiesItem>();
        /// <summary>
        /// Replacing Resolutions as a whole notifies the binding. Changing the existing collection
        /// relies on ObservableCollection's own events.
        /// </summary>
        public ObservableCollection<VideoEncodingPropertiesItem> Resolutions { get { return _Resolutions; } set { _Resolutions = value; NotifyPropertyChanged("Resolutions"); } }
        VideoEncodingPropertiesItem _ResolutionSelected = null;
        public VideoEncodingPropertiesItem ResolutionSelected { get { return _ResolutionSelected; } set { _ResolutionSelected = value; NotifyPropertyChanged("ResolutionSelected"); } }

        #endregion

        #region Capture, server and page state

        MediaCapture mcCapture = null;
        MediaCapture mcAudio = null;
        MediaEncodingProfile mepAudio = null;
        AudioEncodingProperties aep = null;
        StspMediaSinkProxy _smsp = null;
        StepServer _server = null;

        // the last JPEG frames of the camera (at most 4), taken by GetNewJPEGAsync
        Queue<InMemoryRandomAccessStream> qIMRAS = new Queue<InMemoryRandomAccessStream>();
        /// <summary>
        /// Nito.AsyncEx's AsyncLock lets code that awaits serialize access to qIMRAS, because
        /// Queue&lt;T&gt; is not thread-safe by itself.
        /// </summary>
        AsyncLock as_qIMRAS = new AsyncLock();
        // one queue of captured audio per listening connection
        public ConcurrentDictionary<string, ConcurrentQueue<short[]>> cdAudioDataQueue = new ConcurrentDictionary<string, ConcurrentQueue<short[]>>();

        uint _uiWidth = 0;
        uint _uiHeight = 0;
        uint _uiRASCount = 0;
        /// <summary>
        /// This is the divisor for the frame rate in tMainTick_Tick. Zero means no frame interval
        /// is known yet.
        /// </summary>
        uint uiFrameInterval = 0;
        ulong ulAvailableMemory = 0;
        ulong ulFramesPerSecond = 0;
        int iLastJPEGRequestTimeMS = 0;
        int iAudioUIUpdateLastTimeMS = 0;
        /// <summary>
        /// This is the default threshold that iAudioVolume is compared against for the audio alarm.
        /// </summary>
        int iAudioAlarmVolumeThreshold = 50;
        // snapshots are saved until this time (set by the server's snapshot command)
        public DateTime dtSnapshotEndTime = DateTime.MinValue;
        DateTime dtSnapshotPreviousTime = DateTime.MinValue;
        DateTime dtAudioStartTime = DateTime.MinValue;
        const int AUDIO_BUFFER_SIZE = 16000;
        byte[] pFrameData = null;
        byte[] pAudioData = null;

        bool bIsPreviewing = false;
        bool bAudioAvailable = false;
        bool bTorchControlSupported = false;
        bool bLowMemoryDevice = false;
        bool _bAppVisible = true;
        bool _bCaptureFailed = false;
        bool bNavigatedAway = false;
        bool bDisplayActive = false;
        bool bRecording = false;
        // set by the battery-mode stop (StopStreamingForBatteryMode): the server keeps listening and the next JPEG request starts the capture again
        bool bStoppedByBatteryMode = false;
        int iAudioInitializationRetryCount = 0;
        int safe2close = 0;

        boolClass bcClosed = new boolClass(false);
        boolClass bEnumerateWebcamsAsync = new boolClass(false);
        uint uiEnumerateWebcamsAsyncTryCount = 0;
        DeviceInformationCollection m_devInfoCollection = null;
        DisplayOrientations displayOrientation;

        DatagramSocket _socketListening = null;
        const string sAddressWSDiscovery = "239.255.255.250";
        HostName IPHostName = null;

        DispatcherTimer tMainTick = null;
        /// <summary>
        /// Counts ticks since the last reset. It is reset only through the bPowerSaving setter.
        /// </summary>
        int iPowerSavingTickCount = 0;
        // seconds without a tap before the preview stops updating
        const int iPowerSavingAfterSeconds = 60;

        // taken in tbPort_Loaded (it sits in a hub section's template)
        TextBox tbPort = null;

        // the controls of the panel built in code (AddCameraControls) and of the ad and e-mail server settings (InitializeAdAndEmailControls): not in Main.xaml
        ComboBox cbVideoCaptureDevices = null;
        Windows.UI.Xaml.Controls.Panel gridControlPanel = null;
        TextBlock tbSettingsIPAdd = null;
        FrameworkElement gAd = null;
        AppBarButton abbAd = null;
        StackPanel spdataEmail = null;
        FrameworkElement tbEmail = null;
        TextBox tbSmtpPort = null;
        TextBox tbImapPort = null;

        #endregion

        /// <summary>
        /// The constructor's wiring: binding, licence, orientation, suspension, visibility, the port setting and the housekeeping timer
        /// </summary>
        void InitializeState()
        {
            // Bindings in the page's XAML resolve against Main's own properties.
            DataContext = this;
            // This reads the stored port, or stores and returns 8080 when the setting is absent.
            iPort = Utility.GetOrSetDefaultSettingValue<int>("iPort", 8080);
            _sBatteryMode = Utility.GetOrSetDefaultSettingValue<string>(SettingNames.sBatteryMode, "plugged");
            // Devices whose app memory limit is below 300,000,000 bytes count as low-memory
            // devices.
            bLowMemoryDevice = Windows.System.MemoryManager.AppMemoryUsageLimit < 300 * 1000000ul;

            // These handlers stay subscribed for the page's lifetime, because nothing in this
            // method detaches them.
            App.OnLicenseChange += App_OnLicenseChange;
            DisplayInformation.GetForCurrentView().OrientationChanged += Main_OrientationChanged;
            Application.Current.Suspending += Current_Suspending;
            Window.Current.VisibilityChanged += OnWindowVisibilityChanged;

            // The timer runs on the UI dispatcher, so tMainTick_Tick can set bound properties
            // without marshalling.
            tMainTick = new DispatcherTimer();
            tMainTick.Interval = TimeSpan.FromSeconds(1);
            tMainTick.Tick += tMainTick_Tick;
            tMainTick.Start();
        }

        /// <summary>
        /// Raises PropertyChanged (declared in Main.Streaming.cs) on the UI thread
        /// </summary>
        void NotifyPropertyChanged(string sPropertyName)
        {
            // With no subscribers, nothing is dispatched.
            if (PropertyChanged == null)
            {
                return;
            }
            if (Dispatcher.HasThreadAccess)
            {
                // The ?. re-checks the event, because a handler can detach between the null test
                // and the call.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sPropertyName));
            }
            else
            {
                // RunAsync is not awaited, so the event is raised after the setter returns.
                // Notifications queued from a worker thread arrive in dispatcher order.
                Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sPropertyName));
                });
            }
        }

        /// <summary>
        /// The timer's tick (each second): frame rate and power saving; called with no sender when a JPEG is asked for while the battery mode has stopped the streaming
        /// </summary>
        void tMainTick_Tick(object sender, object e)
        {
            // A null sender is the signal from a JPEG request made while battery mode has stopped
            // streaming. It restarts streaming and skips the tick's work.
            if (sender == null)
            {
                StreamingSelected();
                return;
            }

            // Integer division: an interval of 40 gives 25 and 33 gives 30. An interval of 0 gives
            // 0 instead of a division by zero.
            ulFramesPerSecond = (uiFrameInterval == 0) ? 0 : 1000 / uiFrameInterval;
            // Because of short-circuiting, the count grows only while streaming runs and power
            // saving is off. After the 61st such tick (61 > 60), power saving turns on.
            if (bStreamingOn && !bPowerSaving && ++iPowerSavingTickCount > iPowerSavingAfterSeconds)
            {
                bPowerSaving = true;
            }
        }

        /// <summary>
        /// Battery mode: no JPEG has been asked for in 10 seconds, so the streaming stops
        /// </summary>
        void StopStreamingForBatteryMode()
        {
            // The flag is set before StreamingDeselected runs, so the stop path and the next JPEG
            // request can tell this stop apart from the user turning streaming off.
            bStoppedByBatteryMode = true;
            StreamingDeselected();
        }

        void ShowOutOfMemoryMessage()
        {
            EndStreamingInternal();
        }

        bool bSwitchStreaming(bool bOn)
        {
            // Setting to the current value raises no notification, so tsStreaming_Toggled is not
            // re-entered. The return value is read back from the property.
            bStreamingOn = bOn;
            return bStreamingOn;
        }

        /// <summary>
        /// The resolutions of the newly selected camera, then (through ResolutionSelected) its capture
        /// </summary>
        async Task UpdateResolutionsInfoAsync()
        {
            // Nothing happens without a selected device that has DeviceInformation, because
            // InitializeCaptureWithSeparateAudioAsync needs one.
            if (DeviceSelected == null || DeviceSelected.di == null)
            {
                return;
            }
            await InitializeCaptureWithSeparateAudioAsync();
        }

        /// <summary>
        /// Starts the frame pump of the sink: JPEG frames into qIMRAS and the preview
        /// </summary>
        void UpdateVideoOnlyAsync(StspMediaSinkProxy smsp)
        {
            StartStreamingMJPEG(smsp);
        }

        InMemoryRandomAccessStream GetVideoFrameJPEG()
        {
            // The frame is taken at the size held in _uiWidth and _uiHeight. _smsp must already be
            // set.
            return _smsp.GetVideoFrameJPEG(_uiWidth, _uiHeight);
        }

        /// <summary>
        /// Returns a suffix for the device's display name. A missing enclosure location, or a panel
        /// other than front or back, gives an empty string.
        /// </summary>
        static string getLocationMoniker(DeviceInformation di)
        {
            if (di.EnclosureLocation == null)
            {
                return string.Empty;
            }
            switch (di.EnclosureLocation.Panel)
            {
                case Windows.Devices.Enumeration.Panel.Front:
                    return " (Front)";
                case Windows.Devices.Enumeration.Panel.Back:
                    return " (Back)";
                default:
                    return string.Empty;
            }
        }

        void LogMessage(string sMessage)
        {
            PCLUtility.AddLog(sMessage);
        }

        /// <summary>
        /// The capture of the selected camera (for the preview)
        /// </summary>
        async Task<MediaCapture> LoadCaptureAsync()
        {
            // DeviceSelected and its di must be non-null, or this line throws a
            // NullReferenceException.
            MediaCapture mcPreview = new MediaCapture();
            MediaCaptureInitializationSettings mcisPreview = new MediaCaptureInitializationSettings();
            mcisPreview.VideoDeviceId = DeviceSelected.di.Id;
            // Video only: audio is captured by its own MediaCapture, mcAudio.
            mcisPreview.StreamingCaptureMode = StreamingCaptureMode.Video;
            try
            {
                await mcPreview.InitializeAsync(mcisPreview);
            }
            catch
            {
                // On a failed initialization the capture is disposed before the exception goes to
                // the caller, so no half-initialized capture is kept.
                mcPreview.Dispose();
                throw;
            }
            // The Failed handler is attached and mcCapture is replaced only after a successful
            // initialization. SetRotation runs after mcCapture already refers to the new capture.
            mcPreview.Failed += mcCapture_Failed;
            mcCapture = mcPreview;
            SetRotation();
            return mcPreview;
        }

        private async void tsAudio_Toggled(object sender, RoutedEventArgs e)
        {
            if (bAudioOn)
            {
                // Switching audio on without a running preview starts nothing here. Switching it
                // off always stops the audio capture.
                if (bIsPreviewing)
                {
                    await StartAudioCapture();
                }
            }
            else
            {
                await StopAudioCaptureAsync();
            }
        }
    }
}
