using ClassLibraryUniversal;
using Nito.AsyncEx;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Web.Http;

namespace WinIPCamera
{
    public sealed partial class Main : Page, System.ComponentModel.INotifyPropertyChanged, Windows.UI.Xaml.Markup.IComponentConnector
    {
        private static AsyncLock alInitializeCapture = new AsyncLock();

        async private void btMediaFileLocation_Click(object sender, RoutedEventArgs e)
        {
            await XRUtils.LaunchFolderAsync(await GetMediaFileSavingFolderAsync());
        }

        async private void abbClearSnapshots_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StorageFolder sfSnapshots = await GetMediaFileSavingFolderAsync();
                if (await Utility.ShowConfirmationDialogAsync(XRUtils.GetString("clear_snapshots"), XRUtils.GetString("do_you_realy_want_delete_folder_with_snapshots").Replace("SNAPSHOT_PATH", sfSnapshots.Path), "OK", "Cancel"))
                {
                    foreach (StorageFile sfSnapshot in await sfSnapshots.GetFilesAsync())
                    {
                        if (sfSnapshot.Name.StartsWith("WIC ") && sfSnapshot.Name.EndsWith(".jpg"))
                        {
                            await sfSnapshot.DeleteAsync();
                        }
                    }
                }
            }
            catch { }
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;
            global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///Main.xaml"), global::Windows.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
            this.gridRoot = (global::Windows.UI.Xaml.Controls.Grid)(this.FindName("gridRoot"));
            this.meAudio = (global::Windows.UI.Xaml.Controls.MediaElement)(this.FindName("meAudio"));
            this.ucFeedbackPrompt = (global::ClassLibraryUniversal.UCFeedbackPrompt)(this.FindName("ucFeedbackPrompt"));
            this.meSiren = (global::Windows.UI.Xaml.Controls.MediaElement)(this.FindName("meSiren"));
            this.hsVideoCaptureDevice = (global::Windows.UI.Xaml.Controls.HubSection)(this.FindName("hsVideoCaptureDevice"));
            this.cbEnumedDeviceList = (global::Windows.UI.Xaml.Controls.ComboBox)(this.FindName("cbEnumedDeviceList"));
            this.cbResolutions = (global::Windows.UI.Xaml.Controls.ComboBox)(this.FindName("cbResolutions"));
        }

        [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.UI.Xaml.Build.Tasks", "4.0.0.0")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    #line 13 "Main.xaml"
                    ((global::Windows.UI.Xaml.UIElement)(target)).Tapped += this.gridRoot_Tapped;
                    #line default
                    break;
                case 2:
                    #line 23 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.MediaElement)(target)).MediaFailed += this.meSiren_MediaFailed;
                    #line default
                    #line 23 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.MediaElement)(target)).MediaOpened += this.meSiren_MediaOpened;
                    #line default
                    #line 24 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.MediaElement)(target)).MediaEnded += this.meSiren_MediaEnded;
                    #line default
                    #line 25 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.MediaElement)(target)).CurrentStateChanged += this.meSiren_CurrentStateChanged;
                    #line default
                    break;
                case 3:
                    #line 31 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsStreaming_Toggled;
                    #line default
                    break;
                case 4:
                    #line 63 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btEmail_Click;
                    #line default
                    break;
                case 5:
                    #line 100 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbOpenSnapshotFolder_Click;
                    #line default
                    break;
                case 6:
                    #line 103 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbSnapshotInfo_Click;
                    #line default
                    break;
                case 7:
                    #line 106 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbClearSnapshots_Click;
                    #line default
                    break;
                case 8:
                    #line 128 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsAudioAlarm_Toggled;
                    #line default
                    break;
                case 9:
                    #line 139 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btUsers_Click;
                    #line default
                    break;
                case 10:
                    #line 142 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btMediaFileLocation_Click;
                    #line default
                    break;
                case 11:
                    #line 168 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btAccessLog_Click;
                    #line default
                    break;
                case 12:
                    #line 171 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btHelp_Click;
                    #line default
                    break;
                case 13:
                    #line 174 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btRateReview_Click;
                    #line default
                    break;
                case 14:
                    #line 181 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btFeedback_Click;
                    #line default
                    break;
                case 15:
                    #line 185 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btWebSite_Click;
                    #line default
                    break;
                case 16:
                    #line 188 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btLanguage_Click;
                    #line default
                    break;
                case 17:
                    #line 191 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.btUpgrade_Click;
                    #line default
                    break;
                case 18:
                    #line 209 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsStreaming_Toggled;
                    #line default
                    break;
                case 19:
                    #line 212 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsAudio_Toggled;
                    #line default
                    break;
                case 20:
                    #line 215 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.ToggleSwitch)(target)).Toggled += this.tsFlashlight_Toggled;
                    #line default
                    break;
                case 21:
                    #line 257 "Main.xaml"
                    ((global::Windows.UI.Xaml.FrameworkElement)(target)).Loaded += this.tbPort_Loaded;
                    #line default
                    break;
                case 22:
                    #line 265 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbUpdatePort_Click;
                    #line default
                    break;
                case 23:
                    #line 268 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbTerminateConnections_Click;
                    #line default
                    break;
                case 24:
                    #line 271 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbEmailURLs_Click;
                    #line default
                    break;
                case 25:
                    #line 274 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.ButtonBase)(target)).Click += this.abbCopy_Click;
                    #line default
                    break;
                case 26:
                    #line 342 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.Selector)(target)).SelectionChanged += this.cbEnumedDeviceList_SelectionChanged;
                    #line default
                    break;
                case 27:
                    #line 375 "Main.xaml"
                    ((global::Windows.UI.Xaml.Controls.Primitives.Selector)(target)).SelectionChanged += this.cbResolutions_SelectionChanged;
                    #line default
                    break;
            }
            this._contentLoaded = true;
        }

        async void Current_Suspending(object sender, SuspendingEventArgs e)
        {
            try
            {
                var deferral = e.SuspendingOperation.GetDeferral();
                bStreamingOn = false;
                bDisplayActive = false;
                await Task.Delay(1000); // wait for streaming to be canceled and media capture to release.
                // write truncated log file to ensure some not too big, truncation limited to 100K
                Utility.TruncateLog(App.sAccessLogFileName, 100000);
                deferral.Complete();
                deferral = null;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in Current_Suspending()", ex);
            }
        }

        internal async Task<MediaElement> CreateTalkMediaElementOnUIThread()
        {
            MediaElement me = null;
            await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
            {
                me = new MediaElement();
                me.AudioCategory = Windows.UI.Xaml.Media.AudioCategory.Communications;
                me.Volume = 1.0;
                gridRoot.Children.Add(me);
            });
            return me;
        }

        // used to catch no capture device attached to the tablet. Can also catch if it was pulled out.
        async void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            try
            {
                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                {
                    safe2close = 0;
                    hsVideoCaptureDevice.IsEnabled = false;
                    ucFeedbackPrompt.sPrompt = XRUtils.GetString("no_video_capture_device_detected_or_capture_device_failed");
                    ucFeedbackPrompt.IsOpen = true;
                });
                await Task.Delay(2000);
                Application.Current.Exit();
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in CameraCapture.MediaCapture_Failed()", ex);
            }
        }


        void EnableManualFlashlight()
        {
            bFlashlight = true;
        }

        void DisableManualFlashlight()
        {
            bFlashlight = false;
        }

        // called via ws_ event
        void StreamingSelected()
        {
            bStreamingOn = true;
        }

        // called via ws_ipc event
        void StreamingDeselected()
        {
            bStreamingOn = false;
            sStatus = XRUtils.GetString("video_streaming_has_stopped_due_to_no_connection_with_the_battery_mode_on");
        }

        // Separate task to see if we're actually taking an audio stream and if we are not, what's the dcause?
        async Task EmitAudioInputError()
        {
            Task t = Task.Run(async () =>
            {
                // Only enter this method when no actor is already doing something
                // Note that let the clock run for 3 sec before seeing if audio input is present
                await Task.Delay(3000);

                // Find out if we have any audio input at all
                DeviceInformationCollection dicAudioCapture = null;
                await XRUtils.RunAndWaitSafeWithRetries(Dispatcher, async () =>
                {
                    dicAudioCapture = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
                }, 500, 3);

                // If the device list is null, the framework failed to enumerate, stop here and return
                if (dicAudioCapture == null)
                    return;

                var capturefilter = Utility.GetOrSetDefaultSettingValue<string>("uapAVCaptureFilter", string.Empty);

                // if we have no capture device or if we're taking the input from the lineIn, give ourselves a second chance to capture
                if ((dicAudioCapture.Count == 0) || ((dicAudioCapture.Count > 0) && (capturefilter == "LineIn")))
                {
                    // Check to see if we've captured any samples, if not, emit an error message
                    if (ulFramesPerSecond == 0)
                    {
                        if (dicAudioCapture.Count == 0)
                        {
                            ucFeedbackPrompt.sPrompt = XRUtils.GetString("no_default_audio_device_detected");
                            Utility.LogMessageJsonAsync("EmitCaptureAudioError()  Found no audio input device at all. If this is a mistake, restart the tablet.");
                        }
                        else
                        {
                            ucFeedbackPrompt.sPrompt = XRUtils.GetString("unable_to_capture_audio");
                            await XRUtils.TaskRunAndWaitWithTimeout(Dispatcher, () =>
                            {
                                foreach (var item in dicAudioCapture)
                                {
                                    Utility.LogMessageJsonAsync("EmitCaptureAudioError()  Device Name: " + item.Name + ", Device Id: " + item.Id);
                                }
                            }, 1000);
                        }
                    }
                }
                else
                {
                    // All is well, emit this reassuring message if this was a second try
                    // There is one case where we turn off the AV monitor, which we leave it off (otherwise, there would be no recourse)
                    if (capturefilter == "MicIn")
                    {
                        ucFeedbackPrompt.sPrompt = XRUtils.GetString("default_audio_device_detected_activating_standard_monitor_for_channel_1");
                        Utility.LogMessageJsonAsync("EmitCaptureAudioError()  Default sound device detected, has user turned off this setting?");
                    }
                    else if (capturefilter == "Off")
                    {
                        ucFeedbackPrompt.sPrompt = XRUtils.GetString("default_audio_device_detected_audio_capture_is_now_on");
                        ucFeedbackPrompt.IsAlive(TimeSpan.FromSeconds(5));
                        await StartAudioCapture();
                        Utility.LogMessageJsonAsync("EmitCaptureAudioError()  Default sound device detected, audio capture is now on (was off)");
                    }
                }
            });
        }

        public class VideoEncodingPropertiesItem
        {
            public VideoEncodingProperties vep { get; set; }

            public override string ToString()
            {
                return vep.Width + "x" + vep.Height;
            }
        }
    }
}
