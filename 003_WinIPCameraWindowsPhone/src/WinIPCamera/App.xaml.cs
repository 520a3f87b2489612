using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Store;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Navigation;

using WinIPCamera.Common;
using ClassLibraryUniversal;
using PCLMellavan;
using WinIPCamera.Models;
using Windows.Networking.PushNotifications;



// The Blank Application template is documented at http://go.microsoft.com/fwlink/?LinkId=234227

namespace WinIPCamera
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public sealed partial class App : Application
    {
        public static string sProFeatures = string.Empty;
        public const string sInAppTokenName = "WinIPCameraPro";
        public const string sAdFreeLicenseStatusKey = "HasProLicense";
        public const string sAllowAnonymousViewerKey = "AllowAnonymousViewer";
        public static bool bInitialUse = false;
        private String sWelcome = string.Empty;

        public const String sAccessLogFileName = "Access.log";
        public const String sStorageFolderKey = "StorageFolderKey";
        public static event EventHandler OnLicenseChange;
        public static string DBPath = string.Empty;
        private Windows.UI.Xaml.Media.Animation.TransitionCollection transitions;

        /// <summary>
        /// Initializes the singleton application object.  This is the first line of authored code
        /// executed, and as such is the logical equivalent of main() or WinMain().
        /// </summary>
        public App()
        {
            this.InitializeComponent();
            this.Suspending += this.OnSuspending;
            InitializeXRUtils();
            // Built once per process with the language loaded by InitializeXRUtils above; it is
            // shown only when LogInitialUseAsync reports first use.
            sWelcome = XRUtils.GetString("thank_you_for_trying_win_ip_camera_to_turn_your_windows_phone_into_a_true_high_end_ip_camera_") +
                                    XRUtils.GetString("please_note_that_two_user_profiles_admin_admin_viewer_viewer_have_been_created_for_you_please_change_them_at_your_convenience_") +
                                    XRUtils.GetString("win_ip_camera_is_resource_intensive_it_may_have_difficulty_to_run_smoothly_on_low_end_windows_phone_devices_with_512mb_memory_") +
                                    XRUtils.GetString("you_could_use_lower_resolutions_to_improve_performance_on_these_devices_");
            this.UnhandledException += App_UnhandledException;
            // The user store sits in the app's local folder, e.g. "<LocalFolder>\Users.json".
            DBPath = System.IO.Path.Combine(ApplicationData.Current.LocalFolder.Path, "Users.json");
        }

        public static void InitializeXRUtils()
        {
            // The saved language code defaults to empty when none is stored. XRUtils is
            // initialized for Utility first, then for App, both with that code.
            var language = Utility.GetOrSetDefaultSettingValue<string>(PCLUtility.sLanguageCodeKey, string.Empty);
            XRUtils.Initialize(typeof(Utility), true, language);
            XRUtils.Initialize(typeof(App), false, language);
            
            // Rebuilt on every call, so the feature list follows the language passed to XRUtils
            // above.
            sProFeatures = XRUtils.GetString("features_") + Environment.NewLine +
            XRUtils.GetString("two_way_audio_listen_and_talk_") + Environment.NewLine +
            XRUtils.GetString("no_concurrent_connection_limit_") + Environment.NewLine +
            XRUtils.GetString("no_user_limit_") + Environment.NewLine +
            XRUtils.GetString("allow_anonymous_user_") + Environment.NewLine +

            XRUtils.GetString("flashlight_") + Environment.NewLine +
            XRUtils.GetString("access_log_") + Environment.NewLine +
            XRUtils.GetString("switch_camera_remotely_") + Environment.NewLine +
            XRUtils.GetString("change_video_resolution_remotely_") + Environment.NewLine +
            XRUtils.GetString("switch_on_off_video_streaming_remotely_") + Environment.NewLine +
            XRUtils.GetString("switch_on_off_flashlight_remotely_") + Environment.NewLine +
            XRUtils.GetString("terminate_connections_remotely_") + Environment.NewLine +
            XRUtils.GetString("view_access_log_remotely_") + Environment.NewLine +
            XRUtils.GetString("download_access_log_remotely_") + Environment.NewLine +
            XRUtils.GetString("download_access_log_locally_") + Environment.NewLine +
            XRUtils.GetString("email_notification_on_alarm_") + Environment.NewLine +
            XRUtils.GetString("play_siren_on_alarm_") + Environment.NewLine +
            XRUtils.GetString("more_will_come_");
        }
        
        

        async void App_UnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            // The exception is logged, reported and marked handled only when it has a message.
            // Otherwise the app is not kept alive here.
            if (e.Exception.Message != null)
            {
                Utility.LogMessageJsonExAsynch("Unhandled exception: ", e.Exception);
                // Marking it handled keeps the app running instead of letting the runtime
                // terminate it.
                e.Handled = true;
                try
                {
                    // ReportErrorAsync is run through the main view's dispatcher, not on the
                    // thread that raised the event.
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                    {
                        Utility.ReportErrorAsync("We are sorry but the operation has to be stopped due to an unknown error.  Please help us identify the issue so that we can address it as soon as possible. Error:" + e.Message, e.Exception);
                    });
                }
                catch (Exception ex)
                {
                    // If dispatching the report fails, that failure is only logged, so the handler
                    // itself never throws.
                    Utility.LogMessageJsonExAsynch("Exception in Application_UnhandledException(): ", ex);
                }
            }

            // Breaks for every unhandled exception while debugging, including ones left unhandled
            // above.
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        /// <summary>
        /// Invoked when the application is launched normally by the end user.  Other entry points
        /// will be used when the application is launched to open a specific file, to display
        /// search results, and so forth.
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override async void OnLaunched(LaunchActivatedEventArgs e)
        {
            Frame rootFrame = Window.Current.Content as Frame;
            // what ClassLibraryUniversal needs of the app: the UI thread (dialogs, fly-outs)
            ClassLibraryUniversal.App.uiSyncContext = System.Threading.SynchronizationContext.Current;
            // Check for license changes and notify user
            try
            {
                // This runs before the frame exists. Without a connection, or if the store call
                // throws, the stored license flag keeps its last value.
                if (Utility.HasInternetConnection())
                {
                    var _licenseInformation = CurrentApp.LicenseInformation;
                    var listing = await CurrentApp.LoadListingInformationAsync();
                    // Check if the Pro feature is purchased.
                    if (_licenseInformation.ProductLicenses[sInAppTokenName] != null && _licenseInformation.ProductLicenses[sInAppTokenName].IsActive)
                    {
                        Utility.SetSettingValue<bool>(sAdFreeLicenseStatusKey, true);
                    }
                    else
                    {
                        Utility.SetSettingValue<bool>(sAdFreeLicenseStatusKey, false);
                    }
                    // Raised after every successful check, whether or not the stored flag actually
                    // changed.
                    if (OnLicenseChange != null)
                    {
                        App.OnLicenseChange(this, null);
                    }
                    _licenseInformation = null;
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in OnLaunched() related to the license: ", ex);
            }

            // Handlers are attached only when the frame is first created, so a second launch into
            // a live frame does not subscribe twice.
            if (rootFrame == null)
            {
                // Create a Frame to act as the navigation context
                rootFrame = new Frame();

                // Associate the frame with a SuspensionManager key
                SuspensionManager.RegisterFrame(rootFrame, "AppFrame");

                // Place the frame in the current Window
                Window.Current.Content = rootFrame;

                // the back button leaves the pages opened from Main (Users, AccessLog, Email, Language)
                SystemNavigationManager.GetForCurrentView().BackRequested += App_BackRequested;
                rootFrame.Navigated += RootFrame_Navigated;
            }
            if (rootFrame.Content == null)
            {
                // When the navigation stack isn't restored navigate to the first page,
                // configuring the new page by passing required information as a navigation
                // parameter.
                // Remove the default page transition for smoother startup.
                if (rootFrame.ContentTransitions != null)
                {
                    // The existing transitions are kept so RootFrame_FirstNavigated can put them
                    // back after the first page is shown.
                    this.transitions = new TransitionCollection();
                    foreach (var c in rootFrame.ContentTransitions)
                    {
                        this.transitions.Add(c);
                    }
                }

                rootFrame.ContentTransitions = null;
                // This must be subscribed before Navigate, because the first navigation raises
                // Navigated.
                rootFrame.Navigated += this.RootFrame_FirstNavigated;
                if (!rootFrame.Navigate(typeof(Main), e.Arguments))
                {
                    throw new Exception("Failed to create initial page");
                }
            }

            // Ensure the current window is active
            Window.Current.Activate();
            // Checked after the window is activated, so the welcome message appears over a visible
            // page.
            bInitialUse = await Utility.LogInitialUseAsync(sAdFreeLicenseStatusKey);
            if (bInitialUse)
            {
                Utility.ShowMessageAsync(sWelcome);
            }
            await UserDatabase.Initialize();
        }

        private void App_BackRequested(object sender, BackRequestedEventArgs e)
        {
            Frame rootFrame = Window.Current.Content as Frame;
            if (rootFrame != null && rootFrame.CanGoBack)
            {
                // Handled is set only when there is a page to return to. Otherwise the system's
                // default back behaviour applies.
                e.Handled = true;
                rootFrame.GoBack();
            }
        }

        /// <summary>
        /// Shows the title-bar back button (a Windows 10 PC has no hardware one) while the frame can go back
        /// </summary>
        private void RootFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // The back button is visible only while the frame has history; on the first page it is
            // collapsed.
            SystemNavigationManager.GetForCurrentView().AppViewBackButtonVisibility = ((Frame)sender).CanGoBack ? AppViewBackButtonVisibility.Visible : AppViewBackButtonVisibility.Collapsed;
        }

        /// <summary>
        /// Restores the content transitions after the first page is shown
        /// </summary>
        private void RootFrame_FirstNavigated(object sender, NavigationEventArgs e)
        {
            var rootFrame = sender as Frame;
            // If the frame had no transitions to keep, a NavigationThemeTransition is used.
            rootFrame.ContentTransitions = this.transitions ?? new TransitionCollection() { new NavigationThemeTransition() };
            // Unsubscribing makes the restore happen once, on the first navigation only.
            rootFrame.Navigated -= this.RootFrame_FirstNavigated;
        }

        /// <summary>
        /// Invoked when the application is activated 
        /// </summary>
        /// <param name="e">Details about the launch request and process.</param>
        protected override async void OnActivated(IActivatedEventArgs e)
        {
            base.OnActivated(e);
            // Only continuation activations are handled; any other activation just re-activates
            // the window.
            var continuationEventArgs = e as IContinuationActivatedEventArgs;

            if (continuationEventArgs != null)
            {
                switch (continuationEventArgs.Kind)
                {
                    case ActivationKind.PickFolderContinuation:
                        {
                            var continuation = e as FolderPickerContinuationEventArgs;
                            // Folder is null when the picker was cancelled, and the stored setting
                            // is then left unchanged.
                            if (continuation.Folder != null)
                            {
                                // Stores the value Utility.AddToFutureAccessList returns under
                                // sStorageFolderKey, not the folder itself.
                                Utility.SetSettingValue(App.sStorageFolderKey, Utility.AddToFutureAccessList(continuation.Folder));
                            }
                            break;
                        }
                    default:
                        Utility.LogMessageJsonAsync("Unhandled continuationEventArgs.Kind:" + continuationEventArgs.Kind);
                        break;
                }
            }

            Window.Current.Activate();
        }


        /// <summary>
        /// Invoked when application execution is being suspended.  Application state is saved
        /// without knowing whether the application will be terminated or resumed with the contents
        /// of memory still intact.
        /// </summary>
        /// <param name="sender">The source of the suspend request.</param>
        /// <param name="e">Details about the suspend request.</param>
        private async void OnSuspending(object sender, SuspendingEventArgs e)
        {
            // The deferral keeps the app from being suspended until SaveAsync has finished writing
            // state.
            var deferral = e.SuspendingOperation.GetDeferral();
            await SuspensionManager.SaveAsync();
            deferral.Complete();
        }
    }
}
