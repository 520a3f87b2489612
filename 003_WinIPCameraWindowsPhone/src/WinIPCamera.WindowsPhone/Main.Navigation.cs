/*
 * Runs the Main page's lifecycle. Navigating to the page starts the server, enumerates webcams,
 * refreshes ads and network status, and begins answering discovery probes; navigating away stops
 * and disposes those same resources. Discovery uses a multicast UDP socket whose handler answers
 * any datagram containing "discovery" with a JSON description of this device, sent back to the
 * sender's address and port. The bcClosed and bDisplayActive flags are set on arrival and cleared
 * on departure, and each arrival also checks the size of the access log.
 */
#region

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using ClassLibraryUniversal;
using Newtonsoft.Json;
using Nito.AsyncEx;
using static ClassLibraryUniversal.Utility;
using static PCLMellavan.NVT.WinIPCamera;
using Newtonsoft.Json.Linq;
using Windows.Data.Xml.Dom;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Storage.Streams;
using System.IO;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Web.Http;
using Windows.Storage;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media;
using Windows.Storage.FileProperties;

#endregion

namespace WinIPCamera
{
    public sealed partial class Main
    {
        #region Private methods

        private async void Page_Loading(FrameworkElement sender, object args)
        {
            // Streaming is reset to off on every load. The page then waits half a second before
            // running the licence-token purchase check, passing ManageAdDisplay as a callback.
            bStreamingOn = false;
            await Task.Delay(500);
            await Utility.PurchaseToken("WinIPCameraPro", "HasProLicense", "Ad-free Pro Version Token",
                ManageAdDisplay, App.sProFeatures);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                // Clearing the closed flag and marking the display active come before and after
                // webcam enumeration. OnNavigatingFrom sets both flags back in the opposite
                // direction.
                bcClosed.bValue = false;
                _server?.Start();
                await EnumerateWebcamsAsync();


                bDisplayActive = true;

                ManageAdDisplay();
                UpdateNetworkStatus();


                CheckAnnouncement();

                // ConfigureAwait(false) means the remaining steps may resume outside the UI
                // context.
                await StartListeningToDiscovery().ConfigureAwait(false);
                CheckAccessLogFileAsync();

                // The default-users view is shown only while the stored "CheckedUserManagement"
                // setting is false, and false is passed as its default.
                bShowDefaultUsers = !GetOrSetDefaultSettingValue("CheckedUserManagement", false);
            }
            catch (Exception ex)
            {
                // An empty message is passed along with the exception, so a failure in any step
                // above skips all the steps after it.
                ReportErrorAsync("", ex);
            }
        }

        async void CheckAccessLogFileAsync()
        {
            try
            {
                if (await DoesFileExistAsync(ApplicationData.Current.LocalFolder, App.sAccessLogFileName))
                {
                    var file = await ApplicationData.Current.LocalFolder.GetFileAsync(App.sAccessLogFileName);

                    var prop = await file.GetBasicPropertiesAsync();
                    ulong ulSize = prop.Size;
                    // The threshold is 1024*1024*1024 bytes. For example, 2,147,483,648 bytes
                    // passes the check and is reported as 2048 MB, formatted with the culture's
                    // group separator.
                    if (ulSize > 1024 * 1024 * 1024)
                    {
                        string sizeLog = (ulSize / 1024 / 1024).ToString("n0") + " MB";
                        LogMessageJsonAsync("Large access log file: " + ulSize + ". Pro:" + bProVersion.ToString());
                        // Pro users are asked before the file is cleared, and it is deleted only
                        // if they choose "Yes". Other users have the file deleted without a
                        // prompt.
                        if (bProVersion == true)
                        {
                            LogMessageJsonAsync("Large access log file: " + sizeLog);


                            if (await ShowConfirmationDialogAsync(ClassLibraryUniversal.XRUtils.GetString("large_log_file"),
                                ClassLibraryUniversal.XRUtils.GetString("your_access_log_file_is_quite_large_") + sizeLog + ".  " +
                                ClassLibraryUniversal.XRUtils.GetString("would_you_like_to_clear_it_"), "Yes", "No") == true)
                            {
                                await file.DeleteAsync();
                            }
                        }
                        else
                        {
                            await file.DeleteAsync();
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in CheckAccessLogFileAsync(): ", ex);
            }
        }

        protected override async void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            try
            {
                bcClosed.bValue = true;
                bDisplayActive = false;
                // Teardown runs in roughly the reverse order of OnNavigatedTo. The
                // null-conditional calls cover a server or socket that was never created.
                _server?.Stop();

                await CleanupMediaCaptureAsync(true);

                _socketListening?.Dispose();
            }
            catch (Exception ex)
            {
                ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in Current_Suspending()", ex);
            }
        }

        async Task StartListeningToDiscovery()
        {
            try
            {
                _socketListening = new DatagramSocket();
                _socketListening.MessageReceived += Socket_MessageReceived;
                // Binds a local UDP port given as a service-name string, then joins the multicast
                // group so that group datagrams reach Socket_MessageReceived. A fresh socket is
                // made on every navigation, and the previous one was disposed on leaving.
                await _socketListening.BindServiceNameAsync("3702");
                _socketListening.JoinMulticastGroup(new HostName(sAddressWSDiscovery));
            }
            catch (Exception ex)
            {
                ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception from StartListeningToDiscovery():", ex);
            }
        }

        async void Socket_MessageReceived(DatagramSocket sender, DatagramSocketMessageReceivedEventArgs args)
        {
            using (var streamReader = new StreamReader(args.GetDataStream().AsStreamForRead()))
            {
                try
                {
                    var message = streamReader.ReadToEnd();
                    // A plain substring test; any payload containing "discovery" gets a reply.
                    if (message.Contains("discovery"))
                    {
                        var easpDeviceInfo = new EasClientDeviceInformation();
                        // The reply carries the title, version, the device's friendly name and the
                        // address:port where this camera is served.
                        PCLMellavan.NVT.WinIPCamera wicResponse = new PCLMellavan.NVT.WinIPCamera
                        {
                            Type = sTitle,
                            Ver = sVer,
                            DeviceName = easpDeviceInfo.FriendlyName,
                            IP = sDefaultIPAddress + ":" + iPort
                        };
                        var joResponse = JObject.FromObject(wicResponse);

                        // A separate short-lived socket sends the reply, so the listening socket
                        // stays bound to the multicast port.
                        using var socket = new DatagramSocket();

                        using (var output = await socket.GetOutputStreamAsync(new HostName(args.RemoteAddress.CanonicalName), args.RemotePort))
                        {
                            using (var writer = new DataWriter(output))
                            {
                                writer.WriteString(joResponse.ToString());
                                await writer.StoreAsync();

                                // The status text is updated through the Dispatcher, which
                                // marshals the assignment onto the UI thread.
                                await Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                                {
                                    sStatus = "Sent response to discovery probe from " + args.RemoteAddress.CanonicalName;
                                });
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in Socket_MessageReceived:", ex);
                }
            }
        }

        async void CheckAnnouncement()
        {
            var s = await ClassLibraryUniversal.Utility.ReadNewAnnouncements();
            if (!String.IsNullOrEmpty(s))
            {
                // The two-second delay postpones the announcement banner on the root grid, and it
                // appears only when the announcement text is non-empty.
                await Task.Delay(2000);
                ClassLibraryUniversal.Utility.ShowNewAnnouncement(s, gridRoot);
            }
        }

        #endregion
    }
}
