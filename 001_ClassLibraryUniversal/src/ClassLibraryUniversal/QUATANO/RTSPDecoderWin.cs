/*
 * Implements an RTSP client on the Windows Runtime that pulls a camera stream and feeds XAML
 * MediaElement controls, or an Image control for JPEG frames. StartDecoding derives the endpoint
 * from the URL, starts InstantiateDataReceivingSocketAsync without awaiting it, and starts a
 * watchdog timer that can call it again when data stops arriving. That method connects, sends a
 * GET or reuses the connection for commands, and binds RTP/RTCP datagram pairs for UDP. A
 * thread-pool reader fills a circular buffer, and a polling loop hands it to ProcessData until the
 * socket ID it captured is superseded or the caller disposes. CloseAsync, guarded by an AsyncLock,
 * owns disposal of everything registered in listSockets and tears down each session. UI work
 * always goes through the main view's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.Networking;
using Newtonsoft.Json;
using PCLMellavan.NVT;
using PCLMellavan;
using Windows.Networking.Sockets;
using static PCLMellavan.NVT.H265;
using Nito.AsyncEx;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using System.IO;
using Windows.Storage.Streams;

namespace ClassLibraryUniversal.QUATANO
{
    /// <summary>
    /// Supplies the platform half of the decoder: sockets, dispatcher-bound UI updates, logging and
    /// media element setup, while the overridden members are driven from the RTSPDecoder side.
    /// </summary>
    public class RTSPDecoderWin : RTSPDecoder
    {
            /// <summary>
            /// Replaced with a fresh instance on every reconnect; the old instance is only flagged
            /// with bDisposed, not disposed here. _mediaSourceAudio is always created alongside it,
            /// so both are null or both are set.
            /// </summary>
            private HMediaStreamSource _mediaSourceVideo;
            private HMediaStreamSource _mediaSourceAudio;
            /// <summary>
            /// StartVideoPlayer, InitializeAudioPlayer and LogSummary use these elements directly,
            /// so they must be assigned before streaming and logging begin.
            /// </summary>
            public Windows.UI.Xaml.Controls.MediaElement meAudio { get; set; }
            public Windows.UI.Xaml.Controls.MediaElement meVideo { get; set; }
            /// <summary>
            /// Ticks every 6 seconds while streaming and checks how long it has been since the last
            /// socket activity.
            /// </summary>
            private Windows.UI.Xaml.DispatcherTimer dtimerSocketWatch;
            bool bSocketPostBusy;
            const int MAX_BUFFER_SIZE = 65536;

            private class SocketInfo
            {
                public StreamSocket sock;
                public string sChannel;
            }


            /// <summary>
            /// Remote endpoint built once in StartDecoding and reused by every reconnect and by the
            /// separate POST connection.
            /// </summary>
            Windows.Networking.EndpointPair ep;

            /// <summary>
            /// For UDP transport each RTP socket is bound to an even local port and its RTCP
            /// partner to the next odd port; the UDP_*Port properties report these ports.
            /// </summary>
            Windows.Networking.Sockets.DatagramSocket dsRTPVideo;
            Windows.Networking.Sockets.DatagramSocket dsRTCPVideo;

            Windows.Networking.Sockets.DatagramSocket dsRTPAudio;
            Windows.Networking.Sockets.DatagramSocket dsRTCPAudio;

            /// <summary>
            /// Channel for outgoing RTSP commands. For HTTPPOST it is its own connection; for
            /// TCP_INTERLEAVED and UDP it is the same socket as the receiving connection.
            /// SendRTSPCommand does nothing while it is null.
            /// </summary>
            private Windows.Networking.Sockets.StreamSocket _streamSocketPOST;

            /// <summary>
            /// Every stream and datagram socket created for a session is registered here.
            /// CloseAsync disposes and clears them, and a new session waits until this list is
            /// empty before it connects.
            /// </summary>
            private List<IDisposable> listSockets = new List<IDisposable>();

            /// <summary>
            /// Cleared by CloseAsync whenever a session is torn down.
            /// </summary>
            private List<byte> listData = new List<byte>();
            private List<byte> listDataAudio = new List<byte>();

            private List<byte> listNALType = new List<byte>();


            private byte[] _byteSSRC = new byte[4];



            /// <summary>
            /// A value of 0 or more takes precedence over the URL's port; the default -1 means the
            /// URL or a transport default decides.
            /// </summary>
            public int iRTSP_OverwritePort = -1;

            private const int DataReadBufferLength = 65536;
            private byte[] abReadData = new byte[DataReadBufferLength];

            
            /// <summary>
            /// Serializes CloseAsync so that overlapping reconnects cannot dispose and clear
            /// listSockets at the same time.
            /// </summary>
            private AsyncLock alClose = new AsyncLock();

            /// <summary>
            /// Opened lazily on the first video RTCP datagram and aimed at that sender's address
            /// and port; until then SendRTCPReport sends nothing.
            /// </summary>
            Windows.Storage.Streams.IOutputStream iosVideoRTCP;

            Windows.UI.Xaml.Media.Imaging.BitmapImage biPrevious = new Windows.UI.Xaml.Media.Imaging.BitmapImage();

            /// <summary>
            /// Target for JPEG frames decoded in RenderJPEGAsync.
            /// </summary>
            public Windows.UI.Xaml.Controls.Image img { get; set; }
            string sAuthorization = String.Empty;

            /// <summary>
            /// Callers do not wait for this method: it queues the work on the main view's
            /// dispatcher because the status setter may touch UI. A logging failure is caught there
            /// so it cannot escape the dispatcher callback.
            /// </summary>
            protected override async void ShowStatus(string sStatus, bool bLog = true)
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                            Windows.UI.Core.CoreDispatcherPriority.Normal,
                                            () =>
                                            {
                                                if (StatusPropertySetter != null)
                                                {
                                                    StatusPropertySetter(sStatus);
                                                }
                                                if (bLog)
                                                {
                                                    try
                                                    {
                                                        PCLMellavan.PCLUtility.AddLog(sStatus);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Utility.LogMessageJsonExAsynch("Exception in ShowStatus:", ex);
                                                    }
                                                }
                                            });
                
            }


            /// <summary>
            /// Both logging overrides forward to the JSON logger without awaiting it.
            /// </summary>
            protected override void LogMessage(string sMessage)
            {
                // Log as a single json string
                Utility.LogMessageJsonAsync(sMessage);
            }
            protected override void LogException(string sMessage, Exception ex)
            {
                // Log as a single json string
                Utility.LogMessageJsonExAsynch(sMessage, ex);
            }


            /// <summary>
            /// Delegates the digest computation to Utility with the same arguments.
            /// </summary>
            protected override string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, string sURL, string sMethod)
            {
                return Utility.DigestAuthHeader(sUserName, sPassword, digestAuthenticationHeader, nc, sURL, sMethod);
            }


            /// <summary>
            /// Writes the whole report in one write on the RTCP output stream, which becomes one
            /// datagram. Before the first video RTCP packet has arrived, and for non-UDP
            /// transports, iosVideoRTCP is null and the report is skipped. Errors are logged rather
            /// than thrown, since nothing awaits an async void.
            /// </summary>
            protected override async void SendRTCPReport(List<byte> listData)
            {
                try
                {
                    if (iosVideoRTCP != null)
                    {
                        using (Windows.Storage.Streams.DataWriter dw = new Windows.Storage.Streams.DataWriter(iosVideoRTCP))
                        {
                            // https://msdn.microsoft.com/zh-cn/library/windows/apps/windows.storage.streams.datawriter
                            dw.WriteBytes(listData.ToArray());

                            // StoreAsync pushes the buffered bytes to the stream; detaching
                            // afterwards keeps the shared RTCP stream open when the writer is
                            // disposed.
                            await dw.StoreAsync();
                            await dw.FlushAsync();

                            // In order to prolong the lifetime of the stream, detach it from the DataWriter
                            dw.DetachStream();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in SendRTCPReport():", ex);
                }
            }

            /// <summary>
            /// Decodes one JPEG frame on the UI thread, because BitmapImage and img.Source must be
            /// used there. The first successful decode clears bShowStatus.
            /// </summary>
            protected override async void RenderJPEGAsync(MemoryStream msJPEG)
            {
                // Must wrap this in this way.
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                    Windows.UI.Core.CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        try
                        {
                            BitmapImage bi = new BitmapImage();
                            try
                            {
                                await bi.SetSourceAsync((msJPEG).AsRandomAccessStream());
                                bShowStatus = false;
                            }
                            catch (Exception ex)
                            {
                                // Decode failures whose message contains this code are dropped
                                // without logging; other failures are logged. In both cases bi is
                                // still assigned below, so a failed frame shows an empty bitmap.
                                if (!ex.Message.Contains("0x88982F50"))
                                {
                                    Utility.LogMessageJsonExAsynch("Exception from await bi.SetSourceAsync(msImage.AsRandomAccessStream()): ", ex);
                                }
                            }

                            // A null bPause means no pause control exists, so the frame is shown;
                            // otherwise frames are shown only while not paused.
                            if (bPause == null || !bPause.bValue)
                            {
                                img.Source = bi;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            img.Source = null;
                        }
                        catch (Exception)
                        {
                            img.Source = null;
                        }
                        catch
                        {
                            img.Source = null;
                        }
                    });
            }

            /// <summary>
            /// Derives host, path and port from sURL, then starts the receiving session and the
            /// watchdog timer. The session method is async void and is not awaited, so the timer
            /// starts while the connection is still being made.
            /// </summary>
            public override void StartDecoding()
            {

                try
                {
                    PCLUtility.AddLog("Provided streaming URL: " + sURL);

                    if (sURL != null)
                        sURL = sURL.Replace("http:", "rtsp:");

                    if (String.IsNullOrEmpty(sURL))
                    {
                        ShowStatus("Empty streaming URL", true);
                        return;
                    }

                    // A malformed URL makes the Uri constructor throw a UriFormatException, which
                    // derives from FormatException and is reported by the first catch below.
                    Uri uri = new Uri(sURL);

                    // The path used in the POST request line is the URL with whatever GetLeftPart
                    // returns removed from it.
                    sVideoStreamPath = sURL.Replace(uri.GetLeftPart(), "");

                    sHost = uri.Host;
                    int port = 80;


                    if (iRTSP_OverwritePort >= 0)
                    {
                        port = iRTSP_OverwritePort;
                        ShowStatus("Overwriting Port:" + iRTSP_OverwritePort + "  Original RTSP port:" + uri.Port, true);
                    }
                    else if (uri.Port >= 0)
                    {
                        port = uri.Port;
                    }
                    else
                    {

                        if (transportProtocol == TransportProtocol.HTTPPOST)
                        {
                            port = 80;
                        }
                        else
                        {
                            port = 554;
                        }
                    }

                    // A null local host name and an empty local service name let the system pick
                    // the local address and port.
                    ep = new EndpointPair(null, String.Empty,
                        new HostName(sHost), port.ToString());
                    sURLBase = sURL;
                    PCLUtility.AddLog("Used base URL: " + sURL);
                    PCLUtility.AddLog("Transport protocol: " + transportProtocol);
                    PCLUtility.AddLog("DetaEndPoint port: " + port);


                    InstantiateDataReceivingSocketAsync();


                    // With a 6-second tick and the 8-second threshold in the handler, a stall is
                    // noticed between 8 and 14 seconds after the last activity.
                    dtimerSocketWatch = new Windows.UI.Xaml.DispatcherTimer();
                    dtimerSocketWatch.Interval = TimeSpan.FromSeconds(6);
                   

                    dtimerSocketWatch.Tick += dtimerSocketWatch_Tick;
                    dtimerSocketWatch.Start();
                }
                catch (System.FormatException)
                {
                    ShowStatus("Error: the URL for streaming appears to be wrong:" + sURL, true);
                }
                catch (ArgumentException ex)
                {
                    Utility.LogMessageJsonExAsynch("ArgumentException in StartDecoding().  sURL:" + sURL, ex);
                }
                catch (Exception ex)
                {
                    ShowStatus("Error: " + ex.Message, true);
                    if (!string.IsNullOrEmpty(sURL))
                    {
                        Utility.LogMessageJsonExAsynch("Exception in StartDecoding(): ", ex);
                    }

                    // Records the failure so callers can see that playback did not start and why.
                    bVideoPlayStarted = false;
                    sVideoFailureInformation = "Error in starting RTSP decoding: " + ex.Message;
                }

                // Reached on every path except the empty-URL return.
                bShowStatus = true;
            }


            // https://msdn.microsoft.com/en-us/library/windows.ui.xaml.dispatchertimer.aspx?cs-save-lang=1&cs-lang=csharp#code-snippet-1
            // http://stackoverflow.com/questions/21226086/wpf-dispatchertimer-with-an-action
            void dtimerSocketWatch_Tick(object sender, object e)
            {
                // Once the caller is disposed the timer stops itself, so no reconnect is attempted
                // after shutdown.
                if (bCallerDisposed.bValue)
                {
                    dtimerSocketWatch.Stop();
                    return;
                }

                // dtLastSocketActivity is refreshed by incoming data, including each non-empty UDP
                // datagram.
                if ((DateTime.Now - dtLastSocketActivity).TotalSeconds > 8)
                {
                    // More than 100 RTP/RTCP packets means the stream had been working, so a new
                    // session is started. Resetting the activity time keeps the next tick from
                    // starting another one immediately.
                    if (_uiRTP_RTCP_PacketCount > 100)
                    {
                        ShowStatus("Connection timed out. Trying to reconnect...", true);
                        InstantiateDataReceivingSocketAsync();
                        dtLastSocketActivity = DateTime.Now;
                        return;
                    }

                    // With 100 packets or fewer the timer stops for good and only a diagnosis is
                    // shown. When both counters are zero, both messages are shown, the packet
                    // message last.
                    dtimerSocketWatch.Stop();
                    if (_iTCPDataCount == 0)
                    {
                        ShowStatus("No data have been received.  Please ensure the video device is accessible.", true);
                    }
                    if (_uiRTP_RTCP_PacketCount == 0)
                    {
                        ShowStatus("Connection timed out. No video data have been received. Please ensure the device is accessible.", true);
                    }
                    else
                    {
                        ShowStatus("Connection timed out. Only a few packets of video data have been received.", true);
                    }
                }
            }


            /// <summary>
            /// For HTTPPOST, opens the second connection and sends the POST header that carries the
            /// same session cookie as the GET request. For TCP_INTERLEAVED and UDP it goes straight
            /// to the DESCRIBE request on the shared socket. The method is async void and is called
            /// without awaiting.
            /// </summary>
            protected override async void EstablishPOSTChannel()
            {
                try
                {
                    switch (transportProtocol)
                    {
                        case TransportProtocol.HTTPPOST:
                            _streamSocketPOST = new Windows.Networking.Sockets.StreamSocket();
                            listSockets.Add(_streamSocketPOST);
                            await _streamSocketPOST.ConnectAsync(ep);
                            ShowStatus("POST Channel established.");

                            string POSTRequest = "POST " + sVideoStreamPath + " HTTP/1.0\r\n";
                            // Post-increment: the request carries the current CSeq and the counter
                            // moves on. The counter restarts at 1 for each connection, so for
                            // TCP_INTERLEAVED and UDP the DESCRIBE below carries CSeq 1.
                            POSTRequest += "CSeq: " + icSeq++ + "\r\n";
                            POSTRequest += "User-Agent:BST\r\n";
                            POSTRequest += "x-sessioncookie: " + sguidRTSPx_sessioncookie + "\r\n";
                            POSTRequest += "Content-Type: application/x-rtsp-tunnelled\r\n";
                            POSTRequest += "Pragma: no-cache\r\n";
                            POSTRequest += "Cache-Control: no-cache\r\n";
                            //http://www.ietf.org/rfc/rfc2326.txt About Content-Length = 32767: 
                            // Since the RTSP/1.0 protocol is content-agnostic, it has no rules about entity headers that might be required by methods other than to indicate their presence for the purpose of body length determination. For example, certain media types, such as a chart object, might define its own length, making a Content-Length header redundant. It is recommended, however, that a Content-Length header field always be sent even if the object itself defines its length.  If an entity is sent without Content-Length, the recipient may assume that the request extends to the end of the connection (as in HTTP requests). Section 3.9 describes connection shutdown.
                            POSTRequest += "Content-Length: 32767\r\n";
                            POSTRequest += "Expires: Thurs, 08 Sept 1994 16:00:00 GMT\r\n";

                            // An Authorization header is added only when a user name is set. Basic
                            // encodes "user:pass" as UTF-8 and then Base64, giving "dXNlcjpwYXNz".
                            if (!string.IsNullOrEmpty(sUserName))
                            {
                                switch (HTTPAuthenticationMethod)
                                {
                                    case AuthenticationMethod.NONE:
                                        break;
                                    case AuthenticationMethod.BASIC:
                                        string sCredentials = sUserName + ":" + sPassword;
                                        POSTRequest +=
                                            "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sCredentials)) +
                                            "\r\n";
                                        break;
                                    case AuthenticationMethod.DIGEST:
                                        if (digestAuthenticationHeaderHTTP != null)
                                        {
                                            // _nc is the digest nonce count; it advances with
                                            // every digest header built here.
                                            POSTRequest +=
                                                Utility.DigestAuthHeader(sUserName, sPassword,
                                                    digestAuthenticationHeaderHTTP, _nc++, sURL, "POST") +
                                                "\r\n";
                                        }
                                        else
                                        {
                                            Utility.LogMessageJsonAsync(
                                                "Digest authentication without the proper header.  This should never happen.");
                                        }
                                        break;
                                    default:
                                        Utility.LogMessageJsonAsync("Unhandled HTTPAuthenticationMethod: " +
                                                                            HTTPAuthenticationMethod);
                                        break;
                                }
                            }
                            // The empty line ends the headers. The declared body is never written
                            // here; the Base64-encoded commands that SendRTSPCommand writes to
                            // this connection follow instead.
                            POSTRequest += "\r\n";
                            using (Windows.Storage.Streams.DataWriter dw = new Windows.Storage.Streams.DataWriter(_streamSocketPOST.OutputStream))
                            {
                                // https://msdn.microsoft.com/zh-cn/library/windows/apps/windows.storage.streams.datawriter
                                dw.MeasureString(POSTRequest);
                                dw.WriteString(POSTRequest);

                                await dw.StoreAsync();
                                await dw.FlushAsync();

                                // In order to prolong the lifetime of the stream, detach it from the DataWriter
                                dw.DetachStream();
                            }

                            break;
                        case TransportProtocol.TCP_INTERLEAVED:
                        case TransportProtocol.UDP:
                            break;
                        default:
                            Utility.LogMessageJsonAsync("Unhandled transportProtocol in EstablishPOSTChannel():" + transportProtocol);
                            break;
                    }

                    
                    // This request has no terminating blank line; SendRTSPCommand passes it
                    // through CreateCommandString before writing it.
                    string DESCRIBERequest = "DESCRIBE " + sURL.Replace("http:", "rtsp:") + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nAccept: application/sdp\r\nBandwidth: 512000";

                    ShowStatus("Requesting media stream information....", true);
                    await SendRTSPCommand(DESCRIBERequest, "DESCRIBE");
                }
                catch (ObjectDisposedException)
                {

                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {

                }
                catch (Exception ex)
                {
                    // Messages containing "failed" go to the general log; all other exceptions go
                    // to the JSON exception log.
                    if (ex.Message.Contains("failed"))
                    {
                        PCLUtility.AddLogEx(ex);
                    }
                    else
                    {
                        Utility.LogMessageJsonExAsynch("Exception in EstablishPOSTChannel():", ex);
                    }
                }
            }

            /// <summary>
            /// These four properties return the local ports that the system assigned to the UDP
            /// sockets. They dereference the sockets, so they may be read only after the UDP branch
            /// of InstantiateDataReceivingSocketAsync has created them.
            /// </summary>
            protected override string UDP_VideoRTPPort
            {
                get
                {
                    return dsRTPVideo.Information.LocalPort;
                }
            }

            protected override string UDP_VideoRTCPPort
            {
                get
                {
                    return dsRTCPVideo.Information.LocalPort;
                }
            }

            protected override string UDP_AudioRTPPort
            {
                get
                {
                    return dsRTPAudio.Information.LocalPort;
                }
            }
            protected override string UDP_AudioRTCPPort
            {
                get
                {
                    return dsRTCPAudio.Information.LocalPort;
                }
            }

            /// <summary>
            /// Starts a complete session. It bumps the socket ID, closes the previous session,
            /// creates fresh media sources, connects, and prepares the transport. It then runs a
            /// polling loop until a newer call changes _iCurrentSocketID or the caller is disposed.
            /// It is async void, so the watchdog and error paths start it without waiting for it.
            /// </summary>
            protected override async void InstantiateDataReceivingSocketAsync()
            {

                try
                {
                    // Each session captures this ID. Incrementing it makes the previous session's
                    // poll loop, and any reader that checks the ID it was given, stop on its next
                    // check.
                    _iCurrentSocketID++;
                    // The stored timestamp is reset to ulong.MaxValue for the new session before
                    // any packet is processed.
                    _ulTimeStamp = ulong.MaxValue;

                    // Close anything first
                    await CloseAsync();

                    // The previous media sources are only flagged as disposed, so anything still
                    // holding them can stop. The decoder's sample queues are then repointed at the
                    // new sources, so that samples parsed from now on reach them.
                    if (_mediaSourceVideo != null)
                    {
                        _mediaSourceVideo.bDisposed = true;
                    }
                    if (_mediaSourceAudio != null)
                    {
                        _mediaSourceAudio.bDisposed = true;
                    }
                    _mediaSourceVideo = new HMediaStreamSource();
                    _mediaSourceAudio = new HMediaStreamSource();
                    qVideoSamples = _mediaSourceVideo.qVideoSamples;
                    qAudioSamples = _mediaSourceAudio.qAudioSamples;
                    // bVideoPlayStarted has three states: null while a session is being set up,
                    // true once StartVideoPlayer succeeds, and false after a failure.
                    bVideoPlayStarted = null;
                    InitializeParams();

                    // Repeats CloseAsync every 100 ms until no socket is registered, because
                    // CloseAsync swallows its own exceptions and may leave sockets behind.
                    while (listSockets.Count > 0)
                    {
                        // Ensure that the previous sockets are disposed.
                        await CloseAsync();
                        await Task.Delay(100);
                    }

                    Windows.Networking.Sockets.StreamSocket streamSocketGet = new Windows.Networking.Sockets.StreamSocket();
                    // The socket is registered before connecting, so CloseAsync disposes it even
                    // if the connection attempt fails.
                    listSockets.Add(streamSocketGet);

                    ShowStatus("Connecting with socket ID " + _iCurrentSocketID + " ...");
                    bool bSucceeded = false;
                    try
                    {
                        await streamSocketGet.ConnectAsync(ep);
                        bSucceeded = true;
                    }
                    catch
                    {
                        bSucceeded = false;
                    }


                    // A failed connect is retried after 3 seconds, through a fresh call with a new
                    // socket ID, only when bVideoPlayStarted is true at this point; otherwise the
                    // method reports the failure and gives up.
                    if (!bSucceeded)
                    {
                        if (bVideoPlayStarted == true)
                        {
                            ShowStatus("Lost connection to: " + ep.RemoteHostName + " port: " + ep.RemoteServiceName + Environment.NewLine + "Trying to reconnect...",true);
                            await Task.Delay(3000);
                            InstantiateDataReceivingSocketAsync();
                        }
                        else
                        {
                            ShowStatus("Unable to connect to: " + ep.RemoteHostName + " port: " + ep.RemoteServiceName + Environment.NewLine + "Please insure the RTSP server is accessible",true);
                        }

                        return;
                    }
                    sIPAddress = streamSocketGet.Information.RemoteAddress.CanonicalName;
                    
                    
                    ShowStatus("Data receiving socket established.", true);
                    // CSeq restarts at 1 for each new connection.
                    icSeq = 1;

                    string GETRequest = String.Empty;


                    switch (transportProtocol)
                    {
                        // Commands and interleaved data share this one socket. The DESCRIBE
                        // exchange starts without awaiting, and the read loop below begins at
                        // once.
                        case TransportProtocol.TCP_INTERLEAVED:

                            _streamSocketPOST = streamSocketGet;
                            bGetChannelEstablished = true;
                            EstablishPOSTChannel();
                            break;
                        // This connection carries only the HTTP GET and then only receives;
                        // commands go through _streamSocketPOST once EstablishPOSTChannel has
                        // opened it.
                        case TransportProtocol.HTTPPOST:
                            GETRequest = GetHTTPGetRequest();

                            // For dispose after this ends
                            using (Windows.Storage.Streams.DataWriter dw = new Windows.Storage.Streams.DataWriter(streamSocketGet.OutputStream))
                            {
                                // https://msdn.microsoft.com/zh-cn/library/windows/apps/windows.storage.streams.datawriter
                                dw.MeasureString(GETRequest);
                                dw.WriteString(GETRequest);

                                await dw.StoreAsync();
                                await dw.FlushAsync();


                                // In order to prolong the lifetime of the stream, detach it from the DataWriter
                                dw.DetachStream();
                            }
                            break;
                        // The RTCP fields are nulled after closing, because the loops below and
                        // the check after them use null to mean that no partner port was bound.
                        case TransportProtocol.UDP:
                            closeUDPSocket(dsRTPVideo);

                            closeUDPSocket(dsRTCPVideo);
                            dsRTCPVideo = null;

                            closeUDPSocket(dsRTPAudio);

                            closeUDPSocket(dsRTCPAudio);
                            dsRTCPAudio = null;


                            ShowStatus("Creating video data UDP channels...");
                            // Tries up to 100 times to get an even/odd port pair. RTP binds to any
                            // free port; when that port is even, RTCP tries the next one, so 50122
                            // pairs with 50123. An odd port, or a busy partner, leads to another
                            // attempt. Every attempt's sockets stay in listSockets until
                            // CloseAsync disposes them.
                            int i = 0;
                            while (i < 100)
                            {
                                dsRTPVideo = new Windows.Networking.Sockets.DatagramSocket();
                                listSockets.Add(dsRTPVideo);
                                // The receive handler is attached before binding, because a
                                // DatagramSocket requires its MessageReceived handler before
                                // BindServiceNameAsync.
                                receiveUDPData(dsRTPVideo, PacketType.RTP);
                                await dsRTPVideo.BindServiceNameAsync(String.Empty);

                                int iPort = 1;
                                try
                                {
                                    // When the port text cannot be parsed, iPort stays 1, which is
                                    // odd, so the attempt counts as unpaired.
                                    iPort = int.Parse(dsRTPVideo.Information.LocalPort);
                                }
                                catch (Exception ex)
                                {
                                    Utility.LogMessageJsonExAsynch("Parse port number failed. dsRTPVideo.Information.LocalPort:" + dsRTPVideo.Information.LocalPort, ex);
                                }
                                if ((iPort % 2) == 0)
                                {
                                    // Bind the next odd local port as the paired control channel
                                    try
                                    {
                                        dsRTCPVideo = new Windows.Networking.Sockets.DatagramSocket();
                                        listSockets.Add(dsRTCPVideo);
                                        receiveUDPData(dsRTCPVideo, PacketType.RTCP);
                                        await dsRTCPVideo.BindServiceNameAsync((iPort + 1).ToString());
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        dsRTCPVideo = null;
                                    }
                                }

                                i++;
                            }

                            ShowStatus("Creating audio data UDP channels...", true);
                            // Audio data
                            i = 0;
                            while (i < 100)
                            {
                                dsRTPAudio = new Windows.Networking.Sockets.DatagramSocket();
                                listSockets.Add(dsRTPAudio);
                                receiveUDPData(dsRTPAudio, PacketType.RTP_Audio);
                                await dsRTPAudio.BindServiceNameAsync(String.Empty);

                                // Unlike the video loop, a parse failure here propagates to the
                                // method's outer catch and ends this connection attempt.
                                int iPort = int.Parse(dsRTPAudio.Information.LocalPort);
                                if ((iPort % 2) == 0)
                                {
                                    // Bind the next odd local port as the paired control channel
                                    try
                                    {
                                        dsRTCPAudio = new Windows.Networking.Sockets.DatagramSocket();
                                        listSockets.Add(dsRTCPAudio);
                                        receiveUDPData(dsRTCPAudio, PacketType.RTCP_Audio);
                                        await dsRTCPAudio.BindServiceNameAsync((iPort + 1).ToString());
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        dsRTCPAudio = null;
                                    }
                                }

                                i++;
                            }

                            // When no pair was found within 100 attempts, the failure is only
                            // reported; setup still continues and the DESCRIBE request is sent.
                            if ((dsRTCPVideo == null) || (dsRTCPAudio == null))
                            {
                                Utility.LogMessageJsonAsync("Unable to find the needed free ports for all UDP channels.");
                                ShowStatus("Unable to find the needed free ports for all UDP channels.", true);
                            }

                            // For UDP only media travels on the datagram sockets; RTSP commands
                            // still go over this TCP connection.
                            _streamSocketPOST = streamSocketGet;
                            bGetChannelEstablished = true;
                            EstablishPOSTChannel();
                            break;
                        default:
                            Utility.LogMessageJsonAsync("Unhandled transportProtocol in EstablishGETChannel():" + transportProtocol);
                            break;
                    }
                    

                    // 256 KiB is used both as the read size of the input stream wrapper and as the
                    // capacity of the circular buffer.
                    int iReceiveBufferSize = 262144;

                    CircularByteBuffer cbbData = new CircularByteBuffer(iReceiveBufferSize);
                    
                    // A local copy of the ID is taken so that the reader and the loop below can
                    // tell when a newer session has replaced this one.
                    int iCurrentSocketID = _iCurrentSocketID;

                    // The read work item is queued on the thread pool and not awaited. ReadData
                    // receives the circular buffer, this session's ID and the socket's input
                    // stream, while this method consumes the buffer.
                    Windows.System.Threading.ThreadPool.RunAsync(
                       (workItem) =>
                       {
                           System.IO.Stream streamInput = streamSocketGet.InputStream.AsStreamForRead(
                               iReceiveBufferSize);

                           ReadData(cbbData,
                               iCurrentSocketID,
                               streamInput);
                       }
                   );


                    // Kept across ProcessData calls, so data that spans two reads can be carried
                    // over between them.
                    List<byte> listBuffer = new List<byte>();

                    // Polls every 100 ms when no new data is flagged. The loop ends when the
                    // caller is disposed or when a newer session has changed _iCurrentSocketID.
                    while (!bCallerDisposed.bValue && iCurrentSocketID == _iCurrentSocketID)
                    {

                        if (cbbData.bNewDataAvailable)
                        {
                            await ProcessData(cbbData, listBuffer);
                        }
                        else
                        {
                            await Task.Delay( 100);
                        }
                    }


                    // when "close video" button pressed?
                    if (bCallerDisposed.bValue)
                    {
                        // More than 100 received packets counts as a successful session for the
                        // experience counter.
                        if (uiReceivedPacketCount > 100)
                        {
                            Utility.IncreasePositiveExperience();
                        }

                        await CloseAsync();


                        if ((_mediaSourceVideo != null) && (!_mediaSourceVideo.bDisposed))
                        {
                            _mediaSourceVideo.bDisposed = true;
                        }
                        if ((_mediaSourceAudio != null) && (!_mediaSourceAudio.bDisposed))
                        {
                            _mediaSourceAudio.bDisposed = true;
                        }

                        return;
                    }

                }
                catch (Exception ex)
                {
                    
                    // Any failure marks playback as failed and shows the message. The listed
                    // connection errors and exception types are still shown but are not written to
                    // the exception log.
                    bVideoPlayStarted = false;

                    sVideoFailureInformation = "Error in communication with the device: " + ex.Message;
                    ShowStatus(sVideoFailureInformation, true);

                    if ((!ex.Message.Contains("An established connection was aborted by the software in your host machine"))
                        && (!ex.Message.Contains("host has failed to respond"))
                        && (!ex.Message.Contains(" the target machine actively refused it"))
                        && (!ex.Message.Contains("No such host is known"))
                        && (!ex.Message.Contains("An existing connection was forcibly closed by the remote host"))
                        && (!ex.Message.Contains("The I/O operation has been aborted because of either a thread exit or an application request"))
                        && (!ex.Message.Contains("The object has been closed"))
                        && (!ex.Message.Contains("0x8007274C"))          // Cannot connect to remote camera 
                        && (!ex.Message.Contains("0x8000FFFF"))          // Catastrophic failure.  Occurs when video is closed/unloaded just after loaded.
                        && (!(ex is IndexOutOfRangeException))
                        && (!(ex is System.Threading.Tasks.TaskCanceledException))
                        && (!(ex is ObjectDisposedException))
                        )
                    {
                        Utility.LogMessageJsonExAsynch("Error in communication with the device: ", ex);
                    }
                }
            }

            /// <summary>
            /// Attaches one receive handler per datagram socket, with pt fixed for that socket. The
            /// first video RTCP datagram opens iosVideoRTCP back to its sender. Only non-empty
            /// datagrams refresh the activity time and reach Process_RTP_RTCP_Packet.
            /// </summary>
            private void receiveUDPData(Windows.Networking.Sockets.DatagramSocket datagramSocket, PacketType pt)
            {
                try
                {
                    datagramSocket.MessageReceived +=
                        async (sender, args) =>
                        {
                            // Datagrams that arrive after the caller is disposed are dropped
                            // before any processing.
                            if (bCallerDisposed.bValue)
                            {
                                return;
                            }

                            try
                            {
                                if ((pt == PacketType.RTCP) && (iosVideoRTCP == null))
                                {
                                    iosVideoRTCP = await datagramSocket.GetOutputStreamAsync(args.RemoteAddress, args.RemotePort);
                                    ShowStatus("Remote address: " + args.RemoteAddress + " UDP Port: " + args.RemotePort, true);
                                }

                                using (Windows.Storage.Streams.DataReader dataReader = args.GetDataReader())
                                {
                                    uint uiDataLength = dataReader.UnconsumedBufferLength;
                                    if (uiDataLength != 0)
                                    {
                                        dtLastSocketActivity = DateTime.Now;

                                        byte[] abData = dataReader.ReadBuffer(uiDataLength).ToArray();
                                        await Process_RTP_RTCP_Packet(pt, abData);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                Utility.LogMessageJsonExAsynch("Exception in reading UDP data:", ex);
                            }

                        };
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in receiveUDPData():", ex);
                    return;
                }
            }


            /// <summary>
            /// Null sockets are skipped, and a failed Dispose is only logged, so callers can pass
            /// sockets that may never have been created.
            /// </summary>
            private void closeUDPSocket(Windows.Networking.Sockets.DatagramSocket dsUDP)
            {
                try
                {
                    if (dsUDP != null)
                    {
                        dsUDP.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in closing DatagramSocket:", ex);
                }
            }


            /// <summary>
            /// Closes the RTCP stream and then, only when sockets are registered, sends TEARDOWN,
            /// disposes every socket, clears the buffers and stops both players on the UI thread.
            /// With no sockets registered, it does nothing after the RTCP stream, so repeated calls
            /// are cheap.
            /// </summary>
            public async Task CloseAsync()
            {
                // Nito.AsyncEx  https://github.com/StephenCleary/AsyncEx/wiki/AsyncLock#synchronous-locking--synchronous-unlocking
                try
                {
                    using (await alClose.LockAsync())
                    {
                        
                        if (iosVideoRTCP != null)
                        {
                            iosVideoRTCP.Dispose();
                            iosVideoRTCP = null;
                        }

                        if( listSockets.Count > 0)
                        {
                            // TEARDOWN is sent before any socket is disposed, because it needs
                            // _streamSocketPOST to be alive; the 100 ms pause gives the write time
                            // to leave.
                            string sCommand = "TEARDOWN " + sPlayURL + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nSession: " + sSession;
                            await SendRTSPCommand(sCommand, "TEARDOWN" );
                            await Task.Delay(100);

                            foreach (IDisposable sock in listSockets)
                            {
                                // Each Dispose has its own try, so one failing socket does not
                                // prevent the rest from being disposed.
                                try
                                {
                                    sock.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Utility.LogMessageJsonExAsynch(
                                        "Exception in disposing a " + (sock.GetType()), ex);
                                }
                            }
                            listSockets.Clear();

                            listData.Clear();
                            listDataAudio.Clear();

                            // MediaElement state must be read and changed on the UI thread, so
                            // stopping the players is dispatched there.
                            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                                Windows.UI.Core.CoreDispatcherPriority.Normal,
                                                () =>
                                                {
                                                    StopMediaElements();
                                                });
                            PCLUtility.AddLog("CloseAsync() finished normally");

                            // The one-second pause runs while the lock is still held, so a waiting
                            // CloseAsync or a new session starts no sooner than that.
                            await Task.Delay(1000);
                        }
                    }
                }
                // This exception seems fatal..
                catch (IndexOutOfRangeException)
                {

                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in Close():", ex);
                }
            }

            /// <summary>
            /// Writes one multi-line diagnostic log entry: NAL type counts, then video and audio
            /// timing, queue lengths and player states. The media details rely on
            /// _mediaSourceAudio, meVideo and meAudio being set whenever _mediaSourceVideo is.
            /// </summary>
            public override void LogSummary()
            {
                string sLog = sURL;
                sLog += Environment.NewLine + "H.264 NAL type counts:";

                foreach (int ikey in dictNALTypeCount.Keys)
                {
                    sLog += Environment.NewLine + ikey + ":" + dictNALTypeCount[ikey];
                }

                if (_mediaSourceVideo == null)
                {
                    sLog += "_mediaSource has not been initialized.";
                }
                else
                {
                    // The rendering delay is the difference between the two tick values the video
                    // source recorded; for example, 1500 and 1200 give 300 ms.
                    sLog += Environment.NewLine + "Video rendering delay (ms):" + (_mediaSourceVideo.iVideoRenderingStartTickMS - _mediaSourceVideo.iVideoStartTickMS);
                    sLog += Environment.NewLine + "Video time adjustment (s):" + _mediaSourceVideo.tsVideoTimeStampAdjustment.TotalSeconds;
                    sLog += Environment.NewLine + "Non-IDR sample count before the first IDr:" + _mediaSourceVideo.iNonIDRCountBeforeFirstIDR;
                    sLog += Environment.NewLine + "Actual Video Elapsed Time (ms):" + _mediaSourceVideo.tsActual.TotalMilliseconds;
                    sLog += Environment.NewLine + "Video Presentation Time (ms):" + _mediaSourceVideo.iCurrentVideoPresentationTimeMS;
                    sLog += Environment.NewLine + "Last video time stamps: ";
                    foreach (int ts in cqVideoTimeStamp)
                    {
                        sLog += ts + " ";
                    }

                    sLog += Environment.NewLine + "Last Video Sample Report Time:" + _mediaSourceVideo.dtLastVideoSampleReport;
                    sLog += Environment.NewLine + "Video Sample Queue Length:" + _mediaSourceVideo.qVideoSamples.Count;
                    sLog += Environment.NewLine + "Video debug message:" + _mediaSourceVideo.sDebug;
                    sLog += Environment.NewLine + "Video MediaElement state:" + meVideo.CurrentState;
                    sLog += Environment.NewLine + "Frame Rate (fps):" + fFrameRate.ToString("0.#");


                    sLog += Environment.NewLine;
                    sLog += Environment.NewLine + "Audio Presentation Time (ms):" + _mediaSourceAudio.iCurrentAudioPresentationTimeMS;
                    sLog += Environment.NewLine + "Last Audio Sample Report Time:" + _mediaSourceAudio.dtLastAudioSampleReport;
                    sLog += Environment.NewLine + "Audio Sample Queue Length:" + _mediaSourceAudio.qAudioSamples.Count;
                    sLog += Environment.NewLine + "Audio Clock Rate:" + iClockRateAudio;
                    sLog += Environment.NewLine + "Dropped audio packets: " + uiDroppedAudioPacketsCount;
                    sLog += Environment.NewLine + "Last audio time stamps: ";
                    foreach (int ts in cqAudioTimeStamp)
                    {
                        sLog += ts + " ";
                    }
                    sLog += Environment.NewLine + "Audio MediaElement state:" + meAudio.CurrentState;
                }
                PCLUtility.AddLog(sLog);
            }


            /// <summary>
            /// Does nothing until a command socket exists. The command is completed by
            /// CreateCommandString and written as plain text for TCP_INTERLEAVED and UDP, or
            /// Base64-encoded for the HTTP tunnel, where "AB" would go out as "QUI=".
            /// </summary>
            protected override async Task SendRTSPCommand(string sCommand, string sMethod)
            {
                if (_streamSocketPOST == null)
                {
                    return;
                }

                try
                {
                    PCLUtility.AddLog("Sending RTSP command: " + sMethod + "...");

                    sCommand = CreateCommandString(sCommand,sMethod);

                    string sCommand64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sCommand));

                    using (Windows.Storage.Streams.DataWriter dw = new Windows.Storage.Streams.DataWriter(_streamSocketPOST.OutputStream))
                    {
                        // https://msdn.microsoft.com/zh-cn/library/windows/apps/windows.storage.streams.datawriter
                        switch (transportProtocol)
                        {
                            case TransportProtocol.TCP_INTERLEAVED:
                            case TransportProtocol.UDP:
                                dw.WriteString(sCommand);
                            break;
                            case TransportProtocol.HTTPPOST:
                                dw.MeasureString(sCommand64);
                                dw.WriteString(sCommand64);
                            break;
                            default:
                                Utility.LogMessageJsonAsync("Unhandled transportProtocol in SendRTSPCommand():" + transportProtocol);
                                break;
                        }
                        

                        // A failed store or flush is swallowed, so a command sent while the socket
                        // is busy may be lost without an error.
                        try
                        {
                            await dw.StoreAsync();
                            await dw.FlushAsync();
                        }
                        catch
                        {
                            // Data flush when the socket is busy may end up with an unsent command
                        }

                        // In order to prolong the lifetime of the stream, detach it from the DataWriter
                        dw.DetachStream();
                    }

                    // After any command whose text contains "options", in any case, the session
                    // restarts when the actual elapsed time exceeds the presentation time by more
                    // than 10 seconds. For example, 75000 ms against 62000 ms is a 13000 ms gap,
                    // which triggers the restart.
                    if (sCommand.ToLower().Contains("options") && _mediaSourceVideo != null && (_mediaSourceVideo.tsActual.TotalMilliseconds - _mediaSourceVideo.iCurrentVideoPresentationTimeMS) > 10000)
                    {
                        InstantiateDataReceivingSocketAsync();

                        string sMessage = "Restarted video due to latency. ";

                        ShowStatus(sMessage, true);
                        Utility.LogMessageJsonAsync(sMessage);
                    }
                }
                catch (InvalidOperationException) // COM object that has been separated from its underlying RCW cannot be used
                {
                }
                catch (Exception ex)
                {
                    // Errors with these codes or phrases mean the connection was closed or reset
                    // and are not logged.
                    if ((!ex.Message.Contains("0x80072746"))
                        && (!ex.Message.Contains("0x80072745"))
                        && (!ex.Message.Contains("was aborted"))
                        && (!ex.Message.Contains("was forcibly closed"))
                        )
                    {
                        Utility.LogMessageJsonExAsynch("Exception in SendRTSPCommand():", ex);
                    }
                }
            }


            /// <summary>
            /// Sets up video first and then audio, one after the other. A failure in either step is
            /// shown as status and logged, and audio setup is skipped if video setup throws.
            /// </summary>
            protected override async Task SetupMediaElement(
                string sVideoEncodingName,
                string sAudioEncodingName,
                byte[] abSPS
                )
            {
                try
                {
                    await SetupMediaElementVideoOnly(sVideoEncodingName, abSPS);
                    await SetupMediaElementAudioOnlyAsync();
                }
                catch (Exception ex)
                {
                    ShowStatus("Error in setting up streaming decoder:" + ex.Message);
                    Utility.LogMessageJsonExAsynch("Exception in SetupMediaElement():", ex);
                }
            }

            /// <summary>
            /// The branch is chosen by the videoEncoding field. A descriptor is built only when the
            /// parameter sets it needs are present. StartVideoPlayer is dispatched in every case,
            /// including JPEG and the cases with missing parameter sets.
            /// </summary>
            protected override async Task SetupMediaElementVideoOnly(
                string sVideoEncodingName,
                byte[] abSPS
                )
            {
                try
                {
                    switch (videoEncoding)
                    {
                        case VideoEncoding.H264:
                            if (abSPS != null)
                            {
                                List<byte> listSPS = new List<byte>();
                                listSPS.AddRange(abSPS);

                                PCLMellavan.NVT.H264.SPS sps = new PCLMellavan.NVT.H264.SPS(listSPS);
                                // H.264 width is macroblocks times 16, minus two pixels per unit
                                // of left and right crop. For example, pic_width_in_mbs_minus1 =
                                // 119 gives 120 * 16 = 1920 with no crop.
                                iWidth = (int)((sps.pic_width_in_mbs_minus1 + 1) * 16 - (sps.frame_crop_right_offset * 2) - (sps.frame_crop_left_offset * 2));

                                // Height uses map units times 16, doubled when frame_mbs_only_flag
                                // is false, minus two pixels per unit of top and bottom crop. For
                                // example, 68 progressive map units give 1088, and a bottom crop
                                // of 4 gives 1080.
                                iHeight = (int)(
                                    (2 - (sps.frame_mbs_only_flag ? 1 : 0))
                                    * (long)(sps.pic_height_in_map_units_minus1 + 1) * 16 - (long)(sps.frame_crop_bottom_offset * 2) - (long)(sps.frame_crop_top_offset * 2));

                                _mediaSourceVideo.vep = Windows.Media.MediaProperties.VideoEncodingProperties.CreateH264();
                                _mediaSourceVideo.vep.Width = (uint)iWidth;
                                _mediaSourceVideo.vep.Height = (uint)iHeight;
                                VideoStreamDescriptor videoStreamDescriptor = new VideoStreamDescriptor(_mediaSourceVideo.vep);
                                videoStreamDescriptor.Name = "video";

                                _mediaSourceVideo.InitializeVideo(videoStreamDescriptor);
                            }
                            break;
                        case VideoEncoding.H265:
                            // H.265 needs VPS, SPS and PPS before it starts. The size is taken
                            // from the SPS parser's results and the profile from its ProfileID,
                            // with the HEVCES subtype.
                            if ((abVPS != null) && (abSPS != null) && (abPPS != null))
                            {

                                List<byte> listSPS = new List<byte>();
                                listSPS.AddRange(abSPS);

                                PCLMellavan.NVT.H265.SPS sps = new PCLMellavan.NVT.H265.SPS(listSPS);
                                iWidth = (int)sps.uiImageWidth;
                                iHeight = (int)sps.uiImageHeight;
                                _mediaSourceVideo.vep = new Windows.Media.MediaProperties.VideoEncodingProperties();
                                _mediaSourceVideo.vep.Subtype = "HEVCES";
                                _mediaSourceVideo.vep.ProfileId = (int)sps.ProfileID;
                                _mediaSourceVideo.vep.Width = (uint)iWidth;
                                _mediaSourceVideo.vep.Height = (uint)iHeight;
                                VideoStreamDescriptor videoStreamDescriptor = new VideoStreamDescriptor(_mediaSourceVideo.vep);
                                videoStreamDescriptor.Name = "video";

                                _mediaSourceVideo.InitializeVideo(videoStreamDescriptor);
                            }
                            break;
                        // JPEG frames bypass the media stream and are drawn through
                        // RenderJPEGAsync, so no descriptor is built.
                        case VideoEncoding.JPEG:
                            break;
                    }

                    // StartVideoPlayer touches the MediaElement, so it runs through the
                    // dispatcher.
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                            Windows.UI.Core.CoreDispatcherPriority.Normal,
                                            StartVideoPlayer);
                }
                catch (Exception ex)
                {
                    ShowStatus("Error in setting up streaming decoder:" + ex.Message);
                    PCLUtility.AddLogEx(ex);
                }
            }

            /// <summary>
            /// Builds an audio stream descriptor from the encoding name, compared in lower case:
            /// AAC from heaacwf for "mpeg4-generic", PCM from wfx for G.711. It returns null for
            /// unknown names or when the needed format information is missing.
            /// </summary>
            Windows.Media.Core.AudioStreamDescriptor GetAudioDescriptor()
            {
                Windows.Media.Core.AudioStreamDescriptor audioStreamDescriptor = null;

                switch (sAudioEncodingName.ToLower())
                {
                    case "mpeg4-generic":
                        if(heaacwf == null)
                        {
                            Utility.LogMessageJsonAsync("heaacwf is null when there are audio data for AAC");

                        }
                        else
                        {
                            // The AAC properties come from the format wrapped inside heaacwf:
                            // sample rate, channel count and average bytes per second.
                            audioStreamDescriptor = new AudioStreamDescriptor(Windows.Media.MediaProperties.AudioEncodingProperties.CreateAac(
                                heaacwf.wfInfo.wfx.SamplesPerSec,
                                heaacwf.wfInfo.wfx.Channels,
                                heaacwf.wfInfo.wfx.AvgBytesPerSec
                                ));
                            audioStreamDescriptor.Name = "audio";
                        }
                        
                        break;

                    case "G.711 PCMU":
                    case "G.711 PCMA":
                    case "g.711 pcmu":
                    case "g.711 pcma":
                        if (wfx == null)
                        {
                            Utility.LogMessageJsonAsync("wfx is null when there are audio data for " + sAudioEncodingName);

                        }
                        else
                        {
                            // The PCM properties copy wfx; for example, an 8000 Hz mono 16-bit
                            // format gives CreatePcm(8000, 1, 16).
                            audioStreamDescriptor = new AudioStreamDescriptor(Windows.Media.MediaProperties.AudioEncodingProperties.CreatePcm(
                                wfx.SamplesPerSec,
                                wfx.Channels,
                                wfx.BitsPerSample
                                ));
                            audioStreamDescriptor.Name = "audio";
                        }
                        break;
                    default:
                        Utility.LogMessageJsonAsync("Unhandled audio type:" + sAudioEncodingName);
                        break;
                }

                return audioStreamDescriptor;
            }

            /// <summary>
            /// InitializeAudioPlayer is async void, so this await completes once the dispatcher has
            /// run it up to its first await, not when audio setup has finished.
            /// </summary>
            protected override async Task SetupMediaElementAudioOnlyAsync()
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
                                            Windows.UI.Core.CoreDispatcherPriority.Normal,
                                            InitializeAudioPlayer);
            }

            /// <summary>
            /// Stops only the players that are buffering, paused, playing or opening. It must run
            /// on the UI thread, which is why CloseAsync calls it through the dispatcher.
            /// </summary>
            private void StopMediaElements()
            {
                if (meVideo != null)
                {
                    try
                    {
                        // close the player if it's playing
                        switch (meVideo.CurrentState)
                        {
                            case Windows.UI.Xaml.Media.MediaElementState.Buffering:
                            case Windows.UI.Xaml.Media.MediaElementState.Paused:
                            case Windows.UI.Xaml.Media.MediaElementState.Playing:
                            case Windows.UI.Xaml.Media.MediaElementState.Opening:
                                meVideo.Stop();
                                break;
                            case Windows.UI.Xaml.Media.MediaElementState.Closed:
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception in closing meVideo:", ex);
                    }
                }

                if (meAudio != null)
                {
                    try
                    {
                        // close the player if it's playing
                        switch (meAudio.CurrentState)
                        {
                            case Windows.UI.Xaml.Media.MediaElementState.Buffering:
                            case Windows.UI.Xaml.Media.MediaElementState.Paused:
                            case Windows.UI.Xaml.Media.MediaElementState.Playing:
                            case Windows.UI.Xaml.Media.MediaElementState.Opening:
                                meAudio.Stop();
                                break;
                            case Windows.UI.Xaml.Media.MediaElementState.Closed:
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception in closing meVideo:", ex);
                    }
                }
            }

            /// <summary>
            /// Connects the video player to the current media source, records the start time and
            /// marks playback as started. That state is what lets a later failed reconnect try
            /// again.
            /// </summary>
            private void StartVideoPlayer()
            {
                try
                {
                    if (_mediaSourceVideo == null)
                    {
                        Utility.LogMessageJsonAsync("Strange: _mediaSource == null in SetupMediaElement()");
                        return;
                    }
                    meVideo.SetMediaStreamSource(_mediaSourceVideo.mediaStreamSource);
                    _dtVideoStart = DateTime.Now;
                    bVideoPlayStarted = true;
                }
                catch (Exception ex)
                {
                    this.ShowStatus("Error in setting up the video player:" + ex.Message);
                    Utility.LogMessageJsonExAsynch("Exception in SetMediaStreamSource():", ex);
                }
            }

            /// <summary>
            /// Audio is set up only when not muted and when at least one audio sample has already
            /// been queued. If no audio has arrived by the time video setup finishes, this session
            /// gets no audio player.
            /// </summary>
            private async void InitializeAudioPlayer()
            {
                AudioStreamDescriptor audioStreamDescriptor = null;

                try
                {

                    if (this.bMuted || (_mediaSourceAudio.qAudioSamples.Count <= 0))
                    {
                        return;
                    }


                    audioStreamDescriptor = GetAudioDescriptor();
                    if (audioStreamDescriptor == null)
                    {
                        return;
                    }

                    try
                    {
                        // The stream source is initialized before the player is given it; for
                        // G.711 names the presentation time divider is then set to 2.
                        await _mediaSourceAudio.InitializeAudioAsync(audioStreamDescriptor);

                        meAudio.SetMediaStreamSource(_mediaSourceAudio.mediaStreamSourceAudio);
                        if (sAudioEncodingName.Contains("G.711"))
                        {
                            _mediaSourceAudio.iPresentationTimeDivider = 2;
                        }
                    }
                    catch (ArgumentException)
                    {
                        Utility.LogMessageJsonAsync("ArgumentException in SetupMediaElementAudioOnly().  sAudioEncodingName:" + sAudioEncodingName);
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in SetupMediaElementAudioOnly():", ex);
                }
            }
        };
}
