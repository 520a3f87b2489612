/*
 * Runs the camera's HTTP server on a StreamSocketListener. Each accepted socket is tracked in
 * cdConnections and serves one request: the head is read and parsed, the Authorization header is
 * checked with Basic or Digest against UserDatabase, the request is written to the access log, and
 * CheckAccess turns path, user, the anonymous setting and the Pro license into a 401, 403 or 404
 * answer, or lets the request through. Granted paths serve the page, a multipart JPEG stream,
 * queued messages, snapshot timing, mu-law audio out and in, or the access log; other commands go
 * to DataReq on the page's dispatcher. Shutdown clears bRunning and disposes every tracked socket,
 * which ends the streaming loops. The static helpers below are internal and visible to the Tests
 * assembly.
 */
using ClassLibraryUniversal;
using PCLMellavan;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using WinIPCamera;
using WinIPCamera.Models;
using App = WinIPCamera.App;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Microsoft.Samples.SimpleCommunication
{
    /// <summary>
    /// Handed a remote command (one of StepServer's command paths); returns the text the command answers
    /// </summary>
    public delegate Task<string> DataRequestHandler(StepServer sender, string sCommand);

    /// <summary>
    /// The camera's HTTP server: the viewer page, MJPEG, remote commands, access log, snapshots and two-way audio,
    /// every request authenticated against UserDatabase's users and written to the access log
    /// </summary>
    public sealed class StepServer
    {
        /// <summary>
        /// Sent in both WWW-Authenticate challenges; Authenticate hashes the realm the client
        /// echoes back, not this constant.
        /// </summary>
        public const string sRealm = "WinIPCamera";
        /// <summary>
        /// Used both in the MJPEG Content-Type header and in each part's "--" line, so the two
        /// always match.
        /// </summary>
        public const string sBoundary = "WinIPCameraFrame";
        /// <summary>
        /// The user name logged and put into the page for requests with no matching credentials.
        /// </summary>
        public const string sAnonymous = "anonymous";

        /// <summary>
        /// sPath is unescaped and lowercased before it is compared, so every path constant must be
        /// lowercase to ever match.
        /// </summary>
        public const string sPathPage = "/";
        public const string sPathMJPEG = "/mjpeg";
        public const string sPathMessage = "/message";
        public const string sPathSnapshot = "/snapshot";
        public const string sPathAudio = "/audio";
        public const string sPathTalk = "/talk";
        public const string sPathIncreaseResolution = "/increaseresolution";
        public const string sPathDecreaseResolution = "/decreaseresolution";
        public const string sPathSwitchCamera = "/switchcamera";
        public const string sPathFlashlightOn = "/flashlighton";
        public const string sPathFlashlightOff = "/flashlightoff";
        public const string sPathStreamingOn = "/streamingon";
        public const string sPathStreamingOff = "/streamingoff";
        public const string sPathTerminateConnections = "/terminateconnections";
        public const string sPathAccessLog = "/accesslog";
        public const string sPathAccessLogDownload = "/accesslogdownload";

        /// <summary>
        /// Granted falls through to the path switch in HandleRequestAsync; each other value has its
        /// own error response there.
        /// </summary>
        public enum Access { Granted, Unauthorized, Forbidden, ProFeature, NotFound }

        //watching: every profile; the rest: admin profiles only
        static readonly string[] asViewerPaths = { sPathPage, sPathMJPEG, sPathMessage, sPathAudio, sPathTalk };
        /// <summary>
        /// A path in neither list is answered 404 by CheckAccess before DataReq is ever asked, so a
        /// new command needs an entry here. Listed paths with no own case in HandleRequestAsync's
        /// switch, such as /switchcamera, reach DataReq through its default branch.
        /// </summary>
        static readonly string[] asAdminPaths = { sPathSnapshot, sPathIncreaseResolution, sPathDecreaseResolution, sPathSwitchCamera,
            sPathFlashlightOn, sPathFlashlightOff, sPathStreamingOn, sPathStreamingOff, sPathTerminateConnections, sPathAccessLog, sPathAccessLogDownload };
        //what App.sProFeatures lists: two-way audio, remote switching, remote termination, remote access log view and download
        static readonly string[] asProPaths = { sPathAudio, sPathTalk, sPathIncreaseResolution, sPathDecreaseResolution, sPathSwitchCamera,
            sPathFlashlightOn, sPathFlashlightOff, sPathStreamingOn, sPathStreamingOff, sPathTerminateConnections, sPathAccessLog, sPathAccessLogDownload };

        /// <summary>
        /// A parsed request line and its headers
        /// </summary>
        internal sealed class StepRequest
        {
            /// <summary>
            /// The first word of the request line, also used as the method in the Digest HA2 hash.
            /// </summary>
            public string sMethod;
            /// <summary>
            /// The raw target with its query, as written to the access log.
            /// </summary>
            public string sTarget;
            /// <summary>
            /// The target before '?', unescaped and lowercased, e.g. "/SnapShot?seconds=2" gives
            /// "/snapshot".
            /// </summary>
            public string sPath;
            /// <summary>
            /// The part after '?', still escaped; GetQueryValue unescapes single values.
            /// </summary>
            public string sQuery;
            /// <summary>
            /// Header names match case-insensitively; a header sent twice keeps its last value.
            /// </summary>
            public Dictionary<string, string> dictHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Gives an empty string, never null, for a missing header, so callers can pass the
            /// result to TryParse, IsNullOrEmpty or Replace without null checks.
            /// </summary>
            public string GetHeader(string sName)
            {
                string sValue;
                return dictHeaders.TryGetValue(sName, out sValue) ? sValue : string.Empty;
            }
        }

        /// <summary>
        /// If several handlers are attached, invoking the delegate gives the task of the last one,
        /// and only that result is sent.
        /// </summary>
        public event DataRequestHandler DataReq;

        /// <summary>
        /// The page supplies frames, audio queues and streaming flags, and receives the connection
        /// count and the snapshot end time.
        /// </summary>
        Main oMainPage;
        StreamSocketListener sslListener;
        /// <summary>
        /// Stored by Start(int) so that Start() reuses it.
        /// </summary>
        int iServerPort;
        /// <summary>
        /// Becomes true only after a successful bind; the streaming loops and the error logging in
        /// the connection handler check it.
        /// </summary>
        bool bRunning;
        /// <summary>
        /// One nonce for the life of this instance: it is sent in every Digest challenge, and
        /// Authenticate rejects any Digest response that carries a different one.
        /// </summary>
        readonly string sNonce = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Socket to remote address. Membership means the connection is live: the streaming loops
        /// stop once their socket is removed.
        /// </summary>
        readonly ConcurrentDictionary<StreamSocket, string> cdConnections = new ConcurrentDictionary<StreamSocket, string>();
        /// <summary>
        /// Shared by all viewers; each /message request dequeues at most one message, so with
        /// several viewers polling, a message reaches only one of them.
        /// </summary>
        readonly ConcurrentQueue<string> cqMessages = new ConcurrentQueue<string>();

        public StepServer(Main main)
        {
            oMainPage = main;
        }

        #region Start and stop

        /// <summary>
        /// Returns at once when already running. On failure it logs and leaves bRunning false, so a
        /// later call can try again.
        /// </summary>
        public async Task Start(int iPort)
        {
            if (bRunning)
            {
                return;
            }
            // Stored before binding, so Start() retries the same port even after a failed bind.
            iServerPort = iPort;
            try
            {
                sslListener = new StreamSocketListener();
                sslListener.ConnectionReceived += Listener_ConnectionReceived;
                // The listener takes the port number as a service-name string.
                await sslListener.BindServiceNameAsync(iPort.ToString());
                bRunning = true;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in StepServer.Start(), port " + iPort + ":", ex);
                // The conditional access covers a failure before the listener was assigned.
                sslListener?.Dispose();
                sslListener = null;
            }
        }

        /// <summary>
        /// Starts again on the port of the last start (page navigation)
        /// </summary>
        public Task Start()
        {
            return Start(iServerPort);
        }

        public void Stop()
        {
            Shutdown();
        }

        public void Shutdown()
        {
            // Cleared first, so handlers that fail while their sockets are disposed below skip
            // logging, and every streaming loop sees the stop.
            bRunning = false;
            if (sslListener != null)
            {
                sslListener.Dispose();
                sslListener = null;
            }
            TerminateAllRemoteConnections();
        }

        /// <summary>
        /// Closes every viewer connection of the server
        /// </summary>
        public void TerminateAllRemoteConnections()
        {
            // ToList takes a snapshot of the keys. TryRemove lets only one of this loop and a
            // handler's finally block dispose a given socket.
            foreach (StreamSocket ssConnection in cdConnections.Keys.ToList())
            {
                string sAddress;
                if (cdConnections.TryRemove(ssConnection, out sAddress))
                {
                    ssConnection.Dispose();
                }
            }
            UpdateConnectionCount();
        }

        /// <summary>
        /// Queues a message for the viewers; the viewer page fetches it from /message
        /// </summary>
        public void QueueMessage(string sMessage)
        {
            cqMessages.Enqueue(sMessage);
        }

        void UpdateConnectionCount()
        {
            // Called from connection handlers as well as from Shutdown; the count includes sockets
            // still reading their request head.
            oMainPage.iConnectionCount = cdConnections.Count;
        }

        #endregion

        #region Connections

        /// <summary>
        /// An async void event handler, so every exception is caught here. Each socket serves
        /// exactly one request, and the finally block closes it afterwards, in line with the
        /// Connection: close header on every response.
        /// </summary>
        async void Listener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            StreamSocket ssConnection = args.Socket;
            string sAddress = ssConnection.Information.RemoteAddress.CanonicalName;
            // Registered before the head is read, so a connection counts and can be terminated
            // from its first moment.
            cdConnections[ssConnection] = sAddress;
            UpdateConnectionCount();
            try
            {
                // The streams are disposed before the finally block disposes the socket.
                using (Stream streamIn = ssConnection.InputStream.AsStreamForRead())
                using (Stream streamOut = ssConnection.OutputStream.AsStreamForWrite())
                {
                    // Ends when the response is written, or when a streaming loop ends or its
                    // write fails.
                    await HandleRequestAsync(ssConnection, sAddress, streamIn, streamOut);
                }
            }
            catch (Exception ex)
            {
                //a viewer that leaves or a terminated connection ends here too
                if (bRunning && cdConnections.ContainsKey(ssConnection) && !(ex is IOException) && !(ex is ObjectDisposedException))
                {
                    Utility.LogMessageJsonExAsynch("Exception in StepServer connection from " + sAddress + ":", ex);
                }
            }
            finally
            {
                string sRemoved;
                // Disposes only if the socket is still present, since
                // TerminateAllRemoteConnections may already have removed and disposed it.
                if (cdConnections.TryRemove(ssConnection, out sRemoved))
                {
                    ssConnection.Dispose();
                }
                UpdateConnectionCount();
            }
        }

        internal async Task HandleRequestAsync(StreamSocket ssConnection, string sAddress, Stream streamIn, Stream streamOut)
        {
            //read up to the empty line; what follows it is the start of the body
            List<byte> listHead = new List<byte>();
            byte[] abBuffer = new byte[4096];
            int iHeadEnd;
            // Reads until the blank-line sequence appears. iHeadEnd is used as the index where
            // that sequence starts, so the head text excludes it.
            while ((iHeadEnd = listHead.IndexOf(Encoding.ASCII.GetBytes("\r\n\r\n"), 0u)) < 0)
            {
                int iRead = await streamIn.ReadAsync(abBuffer, 0, abBuffer.Length);
                // The peer closed before a complete head arrived, so the connection ends with no
                // response.
                if (iRead == 0)
                {
                    return;
                }
                listHead.AddRange(abBuffer.Take(iRead));
            }
            // Bytes read past the four terminator bytes belong to the body; e.g. a 300-byte read
            // with the terminator at 200 leaves 96 bytes. Only /talk uses them.
            byte[] abBodyStart = listHead.Skip(iHeadEnd + 4).ToArray();
            StepRequest reqHttp = ParseRequest(Encoding.UTF8.GetString(listHead.ToArray(), 0, iHeadEnd));
            if (reqHttp == null)
            {
                await WriteTextAsync(streamOut, "400 Bad Request", "Bad request");
                return;
            }

            // Runs before the access check; null stands both for no credentials and for wrong
            // ones.
            User oUser = Authenticate(reqHttp.GetHeader("Authorization"), reqHttp.sMethod, sNonce);
            string sUserName = oUser == null ? sAnonymous : oUser.sUserName;
            // Every parsed request is logged, refused ones too, as time, address, user name and
            // raw target. The write is not awaited.
            Utility.AddLogAsync(App.sAccessLogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + sAddress + " " + sUserName + " " + reqHttp.sTarget);

            // Both settings are read on every request, so a change applies to the next request.
            bool bPro = Utility.GetOrSetDefaultSettingValue<bool>(App.sAdFreeLicenseStatusKey, false);
            bool bAllowAnonymous = Utility.GetOrSetDefaultSettingValue<bool>(App.sAllowAnonymousViewerKey, false);
            switch (CheckAccess(reqHttp.sPath, oUser, bAllowAnonymous, bPro))
            {
                case Access.Unauthorized:
                    // Offers Digest and Basic challenges, both carrying the same realm; the client
                    // picks one of them.
                    await WriteTextAsync(streamOut, "401 Unauthorized", "Please log in with a user name and password of Win IP Camera.",
                        "WWW-Authenticate: Digest realm=\"" + sRealm + "\", qop=\"auth\", nonce=\"" + sNonce + "\"\r\n" +
                        "WWW-Authenticate: Basic realm=\"" + sRealm + "\"\r\n");
                    return;
                case Access.Forbidden:
                    await WriteTextAsync(streamOut, "403 Forbidden", "This command is for users of the " + UserDatabase.sAdminProfile + " profile only.");
                    return;
                case Access.ProFeature:
                    await WriteTextAsync(streamOut, "403 Forbidden", "This is a Pro feature of Win IP Camera. " + App.sProFeatures);
                    return;
                case Access.NotFound:
                    await WriteTextAsync(streamOut, "404 Not Found", "Not found: " + reqHttp.sPath);
                    return;
            }

            // Admin paths without a case here fall to the default branch and go to DataReq.
            switch (reqHttp.sPath)
            {
                case sPathPage:
                    await WriteResponseAsync(streamOut, "200 OK", "text/html; charset=utf-8",
                        Encoding.UTF8.GetBytes(await GetPageAsync(sUserName, reqHttp.GetHeader("Host"))));
                    break;
                case sPathMJPEG:
                    await StreamMJPEGAsync(ssConnection, streamOut);
                    break;
                case sPathMessage:
                    string sMessage;
                    // With no message queued, the answer is an empty 200 response.
                    await WriteTextAsync(streamOut, "200 OK", cqMessages.TryDequeue(out sMessage) ? sMessage : string.Empty);
                    break;
                case sPathSnapshot:
                    double dSeconds;
                    // "?seconds=2.5" sets the end 2.5 s from now. A missing or unparsable value
                    // gives 1 second, and a negative value gives an end time already past.
                    if (!double.TryParse(GetQueryValue(reqHttp.sQuery, "seconds"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out dSeconds))
                    {
                        dSeconds = 1;
                    }
                    // The page reads this end time; the response below only reports it.
                    oMainPage.dtSnapshotEndTime = DateTime.Now.AddSeconds(dSeconds);
                    await WriteTextAsync(streamOut, "200 OK", "Saving snapshots to the album WinIPCamera for " + dSeconds + " seconds.");
                    break;
                case sPathAudio:
                    await StreamAudioAsync(ssConnection, streamOut);
                    break;
                case sPathTalk:
                    // The whole body is read and playback is started before "Playing." is
                    // answered.
                    await PlayTalkAsync(reqHttp, abBodyStart, streamIn);
                    await WriteTextAsync(streamOut, "200 OK", "Playing.");
                    break;
                case sPathTerminateConnections:
                    // Answered first, because the call below also disposes this request's own
                    // socket.
                    await WriteTextAsync(streamOut, "200 OK", "All remote connections terminated.");
                    TerminateAllRemoteConnections();
                    break;
                case sPathAccessLog:
                case sPathAccessLogDownload:
                    string sLog = await Utility.GetLogAsync(App.sAccessLogFileName) ?? string.Empty;
                    // Both paths send the same log; the download path adds a Content-Disposition
                    // header naming the file.
                    await WriteResponseAsync(streamOut, "200 OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sLog),
                        reqHttp.sPath == sPathAccessLogDownload ? "Content-Disposition: attachment; filename=\"" + App.sAccessLogFileName + "\"\r\n" : null);
                    break;
                default:
                    // Reached only by Granted paths without their own case; a null or missing
                    // handler result gives an empty 200 response.
                    await WriteTextAsync(streamOut, "200 OK", await RunCommandAsync(reqHttp.sPath));
                    break;
            }
        }

        /// <summary>
        /// Hands a command to DataReq on the page's thread, as the commands work the page's controls
        /// </summary>
        async Task<string> RunCommandAsync(string sCommand)
        {
            // Copied to a local, so an unsubscribe between the null check and the call cannot
            // cause a null call.
            DataRequestHandler drhHandler = DataReq;
            if (drhHandler == null)
            {
                return string.Empty;
            }
            // RunAsync completes as soon as its async lambda reaches its first await, so the
            // handler's result and exceptions are passed back through this completion source.
            TaskCompletionSource<string> tcsResult = new TaskCompletionSource<string>();
            await oMainPage.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    tcsResult.SetResult(await drhHandler(this, sCommand));
                }
                catch (Exception ex)
                {
                    tcsResult.SetException(ex);
                }
            });
            // A handler exception is rethrown here and ends in the connection handler's catch
            // block.
            return await tcsResult.Task ?? string.Empty;
        }

        async Task<string> GetPageAsync(string sUserName, string sHost)
        {
            // The page template ships with the app package.
            StorageFile sfPage = await StorageFile.GetFileFromApplicationUriAsync(new Uri("ms-appx:///HTML/Default.html"));
            string sHtml = await FileIO.ReadTextAsync(sfPage);
            Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation deviceInfo = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
            // "[user]" and "[myip]" are bracketed placeholders, but every plain occurrence of
            // "DeviceName" is replaced. The Host header is inserted exactly as the client sent it,
            // including any port.
            return sHtml.Replace("[user]", sUserName).Replace("DeviceName", deviceInfo.FriendlyName).Replace("[myip]", sHost);
        }

        async Task StreamMJPEGAsync(StreamSocket ssConnection, Stream streamOut)
        {
            // No Content-Length and no end: the stream lasts until the loop below ends and the
            // socket closes.
            await WriteAsync(streamOut, BuildResponseHead("200 OK", "multipart/x-mixed-replace; boundary=" + sBoundary, -1, null));
            // The size of the last frame sent, passed back to GetNewJPEGAsync; it starts at 0.
            ulong ulSizePrevious = 0;
            // Stops when the server stops, when this connection is terminated, or when streaming
            // and battery mode are both off. A failed write after the viewer leaves throws and
            // ends the request.
            while (bRunning && cdConnections.ContainsKey(ssConnection) && (oMainPage.bStreamingOn || oMainPage.bBatteryMode))
            {
                byte[] abJPEG = await oMainPage.GetNewJPEGAsync(ulSizePrevious);
                if (abJPEG == null)
                {
                    // A null frame sends nothing; the loop checks its conditions again.
                    continue;
                }
                ulSizePrevious = (ulong)abJPEG.Length;
                await WriteAsync(streamOut, BuildMultipartFrame(abJPEG));
            }
        }

        /// <summary>
        /// Listening: the audio the app captures, from this listener's own queue in cdAudioDataQueue, G.711 mu-law encoded
        /// </summary>
        async Task StreamAudioAsync(StreamSocket ssConnection, Stream streamOut)
        {
            // A fresh key per listener, so concurrent listeners each get their own queue in
            // cdAudioDataQueue.
            string sKey = Guid.NewGuid().ToString("N");
            ConcurrentQueue<short[]> cqAudio = new ConcurrentQueue<short[]>();
            oMainPage.cdAudioDataQueue[sKey] = cqAudio;
            try
            {
                await WriteAsync(streamOut, BuildResponseHead("200 OK", "audio/basic", -1, null));
                // Ends only when the server stops or this connection is removed; a failed write
                // throws out of the loop.
                while (bRunning && cdConnections.ContainsKey(ssConnection))
                {
                    short[] asiAudio;
                    if (cqAudio.TryDequeue(out asiAudio))
                    {
                        await WriteAsync(streamOut, G711MuLawEncoder.MuLawEncode(asiAudio));
                    }
                    else
                    {
                        // An empty queue is polled every 20 ms.
                        await Task.Delay(20);
                    }
                }
            }
            finally
            {
                // Runs even when a write fails, so no queue stays registered for a listener that
                // has left.
                oMainPage.cdAudioDataQueue.TryRemove(sKey, out cqAudio);
            }
        }

        /// <summary>
        /// Talking: the G.711 mu-law audio a viewer sends, played on a MediaElement on the page that RemoveTalkMediaElement removes when it ends
        /// </summary>
        async Task PlayTalkAsync(StepRequest reqHttp, byte[] abBodyStart, Stream streamIn)
        {
            long lLength;
            // Without a valid Content-Length the body is read until the peer stops sending.
            if (!long.TryParse(reqHttp.GetHeader("Content-Length"), out lLength))
            {
                lLength = long.MaxValue;
            }
            MemoryStream msBody = new MemoryStream();
            // Body bytes that arrived together with the head come first.
            msBody.Write(abBodyStart, 0, abBodyStart.Length);
            byte[] abBuffer = new byte[4096];
            while (msBody.Length < lLength)
            {
                // Never asks for more than remains; e.g. Content-Length 10000 with 96 bytes
                // already read gives reads of 4096, 4096 and 1712. The cast to int holds, since
                // the minimum is at most 4096.
                int iRead = await streamIn.ReadAsync(abBuffer, 0, (int)Math.Min(abBuffer.Length, lLength - msBody.Length));
                if (iRead == 0)
                {
                    // If the peer closes early, what arrived so far is played.
                    break;
                }
                msBody.Write(abBuffer, 0, iRead);
            }
            byte[] abMuLaw = msBody.ToArray();
            if (abMuLaw.Length == 0)
            {
                // An empty body plays nothing, but the caller still answers "Playing.".
                return;
            }
            // The decoded 16-bit samples are wrapped as a WAV that the MediaElement can play.
            byte[] abWave = BuildWave(G711.DecodeG711MuLawBytes(abMuLaw, 0, abMuLaw.Length));

            MediaElement meTalk = await oMainPage.CreateTalkMediaElementOnUIThread();
            await oMainPage.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    InMemoryRandomAccessStream imras = new InMemoryRandomAccessStream();
                    await imras.WriteAsync(abWave.AsBuffer());
                    imras.Seek(0);
                    // Attached before SetSource, so both the end and a failure of playback remove
                    // the element.
                    meTalk.MediaEnded += (s, e) => oMainPage.RemoveTalkMediaElement(meTalk);
                    meTalk.MediaFailed += (s, e) => oMainPage.RemoveTalkMediaElement(meTalk);
                    meTalk.SetSource(imras, "audio/wav");
                    meTalk.Play();
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception in StepServer.PlayTalkAsync():", ex);
                    // The element is removed here too, so a failed setup leaves none behind.
                    oMainPage.RemoveTalkMediaElement(meTalk);
                }
            });
        }

        #endregion

        #region Request handling without WinRT

        /// <summary>
        /// Parses the request line ("GET /path?query HTTP/1.1") and the header lines; null when the request line is not one
        /// </summary>
        internal static StepRequest ParseRequest(string sHead)
        {
            // The first line is the request line; the rest are headers.
            string[] asLines = sHead.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] asRequestLine = asLines[0].Split(' ');
            if (asRequestLine.Length != 3 || !asRequestLine[2].StartsWith("HTTP/") || !asRequestLine[1].StartsWith("/"))
            {
                return null;
            }
            StepRequest reqHttp = new StepRequest();
            reqHttp.sMethod = asRequestLine[0];
            reqHttp.sTarget = asRequestLine[1];
            int iQuestion = reqHttp.sTarget.IndexOf('?');
            reqHttp.sPath = Uri.UnescapeDataString(iQuestion < 0 ? reqHttp.sTarget : reqHttp.sTarget.Substring(0, iQuestion)).ToLowerInvariant();
            reqHttp.sQuery = iQuestion < 0 ? string.Empty : reqHttp.sTarget.Substring(iQuestion + 1);
            for (int i = 1; i < asLines.Length; i++)
            {
                int iColon = asLines[i].IndexOf(':');
                // Only the first colon splits the line, so "Host: cam:8080" keeps "cam:8080".
                // Lines without a name before a colon are skipped.
                if (iColon > 0)
                {
                    reqHttp.dictHeaders[asLines[i].Substring(0, iColon).Trim()] = asLines[i].Substring(iColon + 1).Trim();
                }
            }
            return reqHttp;
        }

        /// <summary>
        /// Names match case-insensitively and the first match wins: "Seconds=3&amp;seconds=5" gives
        /// "3". An absent name, or a pair with no '=', gives an empty string.
        /// </summary>
        internal static string GetQueryValue(string sQuery, string sName)
        {
            foreach (string sPair in sQuery.Split('&'))
            {
                int iEqual = sPair.IndexOf('=');
                if (iEqual > 0 && string.Equals(sPair.Substring(0, iEqual), sName, StringComparison.OrdinalIgnoreCase))
                {
                    return Uri.UnescapeDataString(sPair.Substring(iEqual + 1));
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The user of the Basic or Digest (RFC 2617/7616, MD5, qop auth or none) credentials of an Authorization header, null when they don't match a user
        /// </summary>
        internal static User Authenticate(string sAuthorization, string sMethod, string sNonce)
        {
            if (string.IsNullOrEmpty(sAuthorization))
            {
                return null;
            }
            if (sAuthorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string sCredentials;
                try
                {
                    // Skips the six characters of "Basic " and decodes the "user:password" text.
                    sCredentials = Encoding.UTF8.GetString(Convert.FromBase64String(sAuthorization.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    return null;
                }
                int iColon = sCredentials.IndexOf(':');
                // Splits at the first colon, so the password may itself contain colons; text
                // without a colon matches no user.
                User userBasic = iColon < 0 ? null : UserDatabase.GetUser(sCredentials.Substring(0, iColon));
                return userBasic != null && userBasic.sPassword == sCredentials.Substring(iColon + 1) ? userBasic : null;
            }
            if (sAuthorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                string sUserName = PCLUtility.getParamValue(sAuthorization, "username");
                string sNonceGiven = PCLUtility.getParamValue(sAuthorization, "nonce");
                string sQop = PCLUtility.getParamValue(sAuthorization, "qop");
                User userDigest = UserDatabase.GetUser(sUserName);
                // A response to any nonce other than this server's is refused before any hashing.
                if (userDigest == null || sNonceGiven != sNonce)
                {
                    return null;
                }
                // Uses the realm from the header, not sRealm.
                string sHA1 = MD5Hex(sUserName + ":" + PCLUtility.getParamValue(sAuthorization, "realm") + ":" + userDigest.sPassword);
                string sHA2 = MD5Hex(sMethod + ":" + PCLUtility.getParamValue(sAuthorization, "uri"));
                // With no qop, the response is MD5(HA1:nonce:HA2); with qop, nc, cnonce and qop
                // are hashed in between.
                string sExpected = string.IsNullOrEmpty(sQop)
                    ? MD5Hex(sHA1 + ":" + sNonceGiven + ":" + sHA2)
                    : MD5Hex(sHA1 + ":" + sNonceGiven + ":" + PCLUtility.getParamValue(sAuthorization, "nc") + ":" +
                        PCLUtility.getParamValue(sAuthorization, "cnonce") + ":" + sQop + ":" + sHA2);
                // The client's response is lowercased because MD5Hex always returns lowercase.
                return sExpected == PCLUtility.getParamValue(sAuthorization, "response").ToLowerInvariant() ? userDigest : null;
            }
            return null;
        }

        static string MD5Hex(string s)
        {
            // Lowercased so the result compares equal to a lowercased client response.
            return MD5Core.GetHashString(s).ToLower();
        }

        /// <summary>
        /// Who may have a path: anonymous viewers only where allowed (a Pro feature), commands only admin profiles, Pro paths only with Pro
        /// </summary>
        internal static Access CheckAccess(string sPath, User oUser, bool bAllowAnonymous, bool bPro)
        {
            // The order matters. An unknown path gives 404 even without credentials. Anonymous
            // /audio is Granted only with both the setting and Pro; without Pro it gives
            // Unauthorized, not ProFeature. A non-admin user on /snapshot gets Forbidden, and an
            // admin without Pro on /switchcamera gets ProFeature.
            bool bViewerPath = asViewerPaths.Contains(sPath);
            if (!bViewerPath && !asAdminPaths.Contains(sPath))
            {
                return Access.NotFound;
            }
            if (oUser == null && !(bAllowAnonymous && bPro && bViewerPath))
            {
                return Access.Unauthorized;
            }
            if (!bViewerPath && (oUser == null || oUser.sProfile != UserDatabase.sAdminProfile))
            {
                return Access.Forbidden;
            }
            if (!bPro && asProPaths.Contains(sPath))
            {
                return Access.ProFeature;
            }
            return Access.Granted;
        }

        /// <summary>
        /// One part of a multipart/x-mixed-replace stream: boundary, part headers, the JPEG, CR LF
        /// </summary>
        internal static byte[] BuildMultipartFrame(byte[] abJPEG)
        {
            // Each part carries its own Content-Length, taken from the JPEG's size.
            byte[] abHead = Encoding.ASCII.GetBytes("--" + sBoundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + abJPEG.Length + "\r\n\r\n");
            // Two extra bytes hold the CR LF that ends the part.
            byte[] abFrame = new byte[abHead.Length + abJPEG.Length + 2];
            Array.Copy(abHead, abFrame, abHead.Length);
            Array.Copy(abJPEG, 0, abFrame, abHead.Length, abJPEG.Length);
            abFrame[abFrame.Length - 2] = (byte)'\r';
            abFrame[abFrame.Length - 1] = (byte)'\n';
            return abFrame;
        }

        /// <summary>
        /// Status line and headers; lLength -1 for a stream that lasts until the connection closes
        /// </summary>
        internal static byte[] BuildResponseHead(string sStatus, string sContentType, long lLength, string sExtraHeaders)
        {
            // ("200 OK", "text/plain", 5, null) gives "HTTP/1.1 200 OK", "Content-Type:
            // text/plain", "Content-Length: 5" and "Connection: close", each ending in CR LF, then
            // a blank line. sExtraHeaders must end each header with CR LF.
            return Encoding.ASCII.GetBytes("HTTP/1.1 " + sStatus + "\r\nContent-Type: " + sContentType + "\r\n" +
                (lLength >= 0 ? "Content-Length: " + lLength + "\r\n" : "Cache-Control: no-cache\r\n") +
                (sExtraHeaders ?? string.Empty) + "Connection: close\r\n\r\n");
        }

        /// <summary>
        /// A WAV file of 8 kHz 16-bit mono PCM
        /// </summary>
        internal static byte[] BuildWave(byte[] abPCM)
        {
            MemoryStream msWave = new MemoryStream();
            BinaryWriter bwWave = new BinaryWriter(msWave);
            bwWave.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the file size minus 8; e.g. 1000 PCM bytes give a 1044-byte file
            // and the value 1036.
            bwWave.Write(36 + abPCM.Length);
            bwWave.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // A 16-byte fmt chunk follows: format 1 (PCM) and 1 channel.
            bwWave.Write(16);
            bwWave.Write((short)1);
            bwWave.Write((short)1);
            bwWave.Write(8000);
            // The byte rate is 8000 samples times 2 bytes; the block align is 2 and there are 16
            // bits per sample. BinaryWriter writes these values little-endian, as WAV requires.
            bwWave.Write(16000);
            bwWave.Write((short)2);
            bwWave.Write((short)16);
            bwWave.Write(Encoding.ASCII.GetBytes("data"));
            bwWave.Write(abPCM.Length);
            bwWave.Write(abPCM);
            bwWave.Flush();
            return msWave.ToArray();
        }

        static async Task WriteAsync(Stream streamOut, byte[] abData)
        {
            // Flushes after every write, so each frame or audio chunk is sent at once.
            await streamOut.WriteAsync(abData, 0, abData.Length);
            await streamOut.FlushAsync();
        }

        static async Task WriteResponseAsync(Stream streamOut, string sStatus, string sContentType, byte[] abBody, string sExtraHeaders = null)
        {
            // The head and the body go out in a single write.
            await WriteAsync(streamOut, BuildResponseHead(sStatus, sContentType, abBody.Length, sExtraHeaders).Concat(abBody).ToArray());
        }

        static Task WriteTextAsync(Stream streamOut, string sStatus, string sText, string sExtraHeaders = null)
        {
            // A null text is sent as an empty body.
            return WriteResponseAsync(streamOut, sStatus, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(sText ?? string.Empty), sExtraHeaders);
        }

        #endregion
    }
}
