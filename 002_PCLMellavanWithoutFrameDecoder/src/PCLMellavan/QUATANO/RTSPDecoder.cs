/*
 * Runs the client side of an RTSP session, either directly or tunnelled over HTTP, and turns the
 * received RTP stream into playable and recordable samples. ReadData pumps socket bytes into a
 * CircularByteBuffer. ProcessData splits those bytes into RTSP/HTTP responses and '$'-interleaved
 * packets. Responses drive the DESCRIBE, SETUP-per-track, PLAY sequence through ProcessResponse,
 * ParseSDP and SetupNextTrack, while packets go to Process_RTP_RTCP_Packet. Video is depacketised
 * by codec into start-code-prefixed NAL units or rebuilt JPEG frames, and audio into AAC access
 * units or 16-bit PCM; samples go into qVideoSamples/qAudioSamples under a lock on each queue and
 * into SampleGroups for recording. RTCP sender reports are answered with receiver reports built
 * from per-stream sequence counters, and InitializeParams clears tracks, parameter sets and RTP
 * state between connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PCLMellavan.NVT;

namespace PCLMellavan
{
    /// <summary>
    /// Kind of a received packet; the value is also the RTSP interleaved channel (RFC 2326 10.12) set up for it
    /// </summary>
    public enum PacketType { RTP, RTCP, RTP_Audio, RTCP_Audio }

    /// <summary>
    /// Selects the Authorization header that AuthorizationLine adds. Its ToString() name is stored
    /// with each sent request, so a 401 reply can tell whether that request already carried
    /// credentials.
    /// </summary>
    public enum AuthenticationMethod { NONE, BASIC, DIGEST }

    /// <summary>
    /// Set by ParseSDP from the video track's rtpmap encoding name; Process_RTP_RTCP_Packet uses it
    /// to pick the depacketiser.
    /// </summary>
    public enum VideoEncoding { H264, H265, JPEG }

    /// <summary>
    /// Portable RTSP 1.0 client core (RFC 2326): requests, authentication, SDP, RTP depacketising and RTCP receiver reports.
    /// A platform subclass supplies the sockets and the media rendering through the abstract hooks.
    /// </summary>
    public abstract class RTSPDecoder : VideoDecoder
    {
        public bool bShowStatus;
        /// <summary>
        /// Set when the GET half of the HTTP tunnel gets a 200 reply, just before the POST channel
        /// is opened.
        /// </summary>
        public bool bGetChannelEstablished;
        public bool bMuted;
        public string sHost;
        /// <summary>
        /// Base for relative SETUP control URLs and the target of keep-alive OPTIONS requests;
        /// replaced by the DESCRIBE reply's Content-Base or Content-Location when either is
        /// present.
        /// </summary>
        public string sURLBase;
        /// <summary>
        /// The first 22 of the 32 hexadecimal digits of a new Guid; regenerated on every
        /// GetHTTPGetRequest call.
        /// </summary>
        public string sguidRTSPx_sessioncookie;
        /// <summary>
        /// Session-level control URL resolved by ControlURL, used for the PLAY request.
        /// </summary>
        public string sPlayURL;
        /// <summary>
        /// Session id from the SETUP reply with its ';timeout=' part cut off. CreateCommandString
        /// adds it to later requests, and keep-alive OPTIONS start only once it is set.
        /// </summary>
        public string sSession;
        /// <summary>
        /// Set by ParseSDP; DepacketizeAudio picks AAC or G.711 handling by comparing these exact
        /// strings.
        /// </summary>
        public string sAudioEncodingName = String.Empty;
        public string sAudioEncodingCommonName = String.Empty;
        /// <summary>
        /// Refreshed on every read that returns data and on every interleaved packet handled.
        /// </summary>
        public DateTime dtLastSocketActivity = DateTime.Now;
        public DateTime _dtVideoStart;
        /// <summary>
        /// Counts every packet passed to Process_RTP_RTCP_Packet, RTCP included, whereas
        /// uiReceivedPacketCount counts only RTP packets that pass the header check.
        /// </summary>
        public uint _uiRTP_RTCP_PacketCount;
        public uint uiReceivedPacketCount;
        /// <summary>
        /// Running sum of the sequence gaps that UpdateSequence reports on the audio stream.
        /// </summary>
        public uint uiDroppedAudioPacketsCount;
        /// <summary>
        /// Digest nonce count: AuthorizationLine passes it and then increments it for each digest
        /// header; ParseAuthenticate resets it to 1 for every new challenge.
        /// </summary>
        public uint _nc = 1;
        public int _iTCPDataCount;
        /// <summary>
        /// Next RTSP CSeq. Every request built here takes it and post-increments it, including a
        /// 401 retry, which gets a new number.
        /// </summary>
        public int icSeq = 1;
        /// <summary>
        /// ReadData stops once this no longer equals the socket ID it was started with.
        /// </summary>
        public int _iCurrentSocketID;
        /// <summary>
        /// RTP clock rate of the audio track from its rtpmap; DepacketizeAudio uses 8000 when it is
        /// 0.
        /// </summary>
        public int iClockRateAudio;
        /// <summary>
        /// RTP time stamp of the first video packet; ulong.MaxValue until it arrives
        /// </summary>
        public ulong _ulTimeStamp = ulong.MaxValue;
        /// <summary>
        /// Starts as NONE; ParseAuthenticate switches it to DIGEST or BASIC after a 401 challenge.
        /// </summary>
        public AuthenticationMethod HTTPAuthenticationMethod = AuthenticationMethod.NONE;
        public DigestAuthenticationHeader digestAuthenticationHeaderHTTP;
        /// <summary>
        /// Samples are enqueued while holding a lock on the queue object itself, so a reader has to
        /// take the same lock.
        /// </summary>
        public Queue<SliceData> qVideoSamples = new Queue<SliceData>();
        public Queue<SliceData> qAudioSamples = new Queue<SliceData>();
        /// <summary>
        /// Number of NAL units seen per NAL type in EnqueueVideo, parameter sets included.
        /// </summary>
        public Dictionary<int, int> dictNALTypeCount = new Dictionary<int, int>();
        /// <summary>
        /// Receives the RTP time stamp of every video packet, widened to long; the audio queue
        /// below does the same for audio packets.
        /// </summary>
        public QueueLimitSize<long> cqVideoTimeStamp = new QueueLimitSize<long>(10);
        public QueueLimitSize<long> cqAudioTimeStamp = new QueueLimitSize<long>(10);
        public VideoEncoding videoEncoding;
        /// <summary>
        /// Parameter sets without start code. They come from the SDP sprop values and are replaced
        /// by any that arrive in-band; abVPS is used only for H.265.
        /// </summary>
        public byte[] abVPS;
        public byte[] abSPS;
        public byte[] abPPS;
        /// <summary>
        /// Filled by ParseSDP for an mpeg4-generic track; wfx below is filled for G.711 and
        /// describes the decoded 16-bit mono PCM rather than the G.711 bytes.
        /// </summary>
        public HEAACWAVEFORMAT heaacwf;
        public WAVEFORMATEX wfx;
        /// <summary>
        /// Audio bit rate (bit/s) from the SDP b=AS line
        /// </summary>
        public uint bitrate;
        /// <summary>
        /// Every received sample since the last Utility.FinishRecording, which writes them to MP4 and clears the lists
        /// </summary>
        public List<SampleGroup> listSampleGroupsVideo = new List<SampleGroup>();
        /// <summary>
        /// Audio counterpart of listSampleGroupsVideo; durations are in RTP clock units instead of
        /// microseconds.
        /// </summary>
        public List<SampleGroup> listSampleGroupsAudio = new List<SampleGroup>();
        public long fileSize;
        public long seekDelta;

        protected abstract void LogMessage(string sMessage);
        protected abstract void LogException(string sMessage, Exception ex);
        /// <summary>
        /// The returned header line gets "\r\n" appended by AuthorizationLine, so it must not end
        /// with one itself.
        /// </summary>
        protected abstract string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, string sURL, string sMethod);
        /// <summary>
        /// Receives one complete 32-byte RTCP receiver report built by ReceiverReport.
        /// </summary>
        protected abstract void SendRTCPReport(List<byte> listData);
        /// <summary>
        /// Called without being awaited, with a stream holding one whole JPEG from SOI to EOI.
        /// </summary>
        protected abstract void RenderJPEGAsync(MemoryStream msJPEG);
        protected abstract void EstablishPOSTChannel();
        /// <summary>
        /// The RTP and RTCP port pairs are inserted into the SETUP Transport header as
        /// client_port=RTP-RTCP.
        /// </summary>
        protected abstract string UDP_VideoRTPPort { get; }
        protected abstract string UDP_VideoRTCPPort { get; }
        protected abstract string UDP_AudioRTPPort { get; }
        protected abstract string UDP_AudioRTCPPort { get; }
        /// <summary>
        /// Called after the tunnel's GET got a 401 and ParseAuthenticate chose a method, so a GET
        /// request built afterwards carries credentials.
        /// </summary>
        protected abstract void InstantiateDataReceivingSocketAsync();
        /// <summary>
        /// Called with only the request line, CSeq and method-specific headers, without the closing
        /// empty line, which is the form CreateCommandString expects.
        /// </summary>
        protected abstract Task SendRTSPCommand(string sCommand, string sMethod);
        protected abstract Task SetupMediaElement(string sVideoEncodingName, string sAudioEncodingName, byte[] abSPS);
        protected abstract Task SetupMediaElementVideoOnly(string sVideoEncodingName, byte[] abSPS);
        protected abstract Task SetupMediaElementAudioOnlyAsync();

        /// <summary>
        /// One m= section of the SDP, filled from the m=, a=rtpmap, a=fmtp, a=control and b=AS
        /// lines that follow it. iChannels stays 1 when the rtpmap gives no channel count, and
        /// uiBandwidth is the b=AS value in kbit/s.
        /// </summary>
        private class MediaTrack
        {
            public string sMedia;
            public int iPayloadType;
            public string sEncodingName = String.Empty;
            public int iClockRate;
            public int iChannels = 1;
            public string sFmtp = String.Empty;
            public string sControl;
            public uint uiBandwidth;
        }

        /// <summary>
        /// Reception state of one RTP stream after RFC 3550 A.1. uiCycles grows in steps of 0x10000
        /// at each sequence wrap, so uiCycles + usMaxSeq is the extended highest sequence. The two
        /// Prior fields keep the values at the last receiver report for the per-interval loss
        /// fraction.
        /// </summary>
        private class RTPSource
        {
            public uint uiSSRC;
            public bool bStarted;
            public ushort usBaseSeq;
            public ushort usMaxSeq;
            public uint uiCycles;
            public uint uiReceived;
            public uint uiExpectedPrior;
            public uint uiReceivedPrior;
        }

        /// <summary>
        /// Annex B start code placed before every NAL unit in a video sample.
        /// </summary>
        private static readonly byte[] abStartCode = new byte[] { 0, 0, 0, 1 };
        /// <summary>
        /// For each outstanding CSeq: the method, the request text as given to CreateCommandString,
        /// and the authentication method name at the time it was sent. An entry is removed when its
        /// reply arrives.
        /// </summary>
        private Dictionary<int, string[]> dictCSeqCommand = new Dictionary<int, string[]>();
        /// <summary>
        /// At most one video track followed by at most one audio track, in the order they are set
        /// up.
        /// </summary>
        private List<MediaTrack> listTrack = new List<MediaTrack>();
        private int iTrackSetupIndex;
        /// <summary>
        /// The a=control value found before the first m= line; ControlURL falls back to sURLBase
        /// when it is missing or '*'.
        /// </summary>
        private string sSessionControl;
        private string sVideoEncodingName = String.Empty;
        /// <summary>
        /// Seconds, from the Session header's timeout parameter; a keep-alive OPTIONS is sent after
        /// half of it has passed.
        /// </summary>
        private int iSessionTimeout = 60;
        private DateTime dtLastKeepAlive = DateTime.Now;
        private bool bMediaElementSetup;
        private bool bAudioSamplesQueued;
        private bool bParameterSetsQueued;
        /// <summary>
        /// Fragmented NAL unit being reassembled, or null when no start fragment has been seen or a
        /// packet loss discarded it.
        /// </summary>
        private SliceDataVideo sdFragmented;
        private int iFragmentedNALType;
        /// <summary>
        /// JPEG frame being rebuilt, holding the generated headers followed by the scan data.
        /// iJPEGHeaderLength is the header size, so Count minus it is the fragment offset the next
        /// packet must have.
        /// </summary>
        private List<byte> listJPEG;
        private int iJPEGHeaderLength;
        /// <summary>
        /// RTP time stamp of the first audio packet, the zero point for audio sample times;
        /// ulong.MaxValue until it arrives.
        /// </summary>
        private ulong _ulTimeStampAudio = ulong.MaxValue;
        private uint uiCurrentTimeStamp;
        /// <summary>
        /// Presentation time of the current video packet in 100 ns ticks since the first video
        /// packet.
        /// </summary>
        private ulong uCurrentTick;
        private uint uiLastVideoTimeStamp;
        /// <summary>
        /// Defaults are the AAC-hbr values of RFC 3640; they are used when the fmtp line leaves out
        /// sizelength, indexlength or indexdeltalength.
        /// </summary>
        private int iAACSizeLength = 13;
        private int iAACIndexLength = 3;
        private int iAACIndexDeltaLength = 3;
        private RTPSource rtpVideo = new RTPSource();
        private RTPSource rtpAudio = new RTPSource();
        /// <summary>
        /// SSRC this client reports as in its RTCP receiver reports.
        /// </summary>
        private uint uiOwnSSRC = (uint)new Random().Next();
        /// <summary>
        /// The latest sample of each stream, held back until the next time stamp gives its
        /// duration; AddRecordingSample then moves it into a SampleGroup.
        /// </summary>
        private SliceData sdPendingVideo;
        private uint uiPendingVideoTimeStamp;
        private SliceData sdPendingAudio;
        private uint uiPendingAudioTimeStamp;

        /// <summary>
        /// Resets the parser and session state before a new connection
        /// </summary>
        protected void InitializeParams()
        {
            dictCSeqCommand.Clear();
            listTrack.Clear();
            iTrackSetupIndex = 0;
            sSessionControl = null;
            sSession = null;
            bMediaElementSetup = false;
            bAudioSamplesQueued = false;
            bParameterSetsQueued = false;
            sdFragmented = null;
            listJPEG = null;
            abVPS = null;
            abSPS = null;
            abPPS = null;
            // ulong.MaxValue marks that no packet has arrived yet, so the next packet of each
            // stream sets the time base again.
            _ulTimeStamp = ulong.MaxValue;
            _ulTimeStampAudio = ulong.MaxValue;
            // Fresh RTPSource objects make the next packet of each stream the new sequence base.
            // icSeq, _nc and the authentication method are not reset, so a reconnect keeps
            // numbering requests and sends credentials at once.
            rtpVideo = new RTPSource();
            rtpAudio = new RTPSource();
            sdPendingVideo = null;
            sdPendingAudio = null;
            dtLastKeepAlive = DateTime.Now;
        }

        /// <summary>
        /// The GET half of RTSP tunnelled over HTTP; a new x-sessioncookie ties it to the POST half
        /// </summary>
        protected string GetHTTPGetRequest()
        {
            // The "N" format gives 32 hex digits without hyphens; only the first 22 are kept.
            sguidRTSPx_sessioncookie = Guid.NewGuid().ToString("N").Substring(0, 22);
            string sPath = String.IsNullOrEmpty(sVideoStreamPath) ? "/" : sVideoStreamPath;
            string sRequest = "GET " + sPath + " HTTP/1.0\r\n";
            sRequest += "User-Agent: BST\r\n";
            sRequest += "x-sessioncookie: " + sguidRTSPx_sessioncookie + "\r\n";
            sRequest += "Accept: application/x-rtsp-tunnelled\r\n";
            sRequest += "Pragma: no-cache\r\n";
            sRequest += "Cache-Control: no-cache\r\n";
            // Credentials are added only after a user name is set and a 401 has chosen a method.
            sRequest += AuthorizationLine("GET", sPath);
            sRequest += "\r\n";
            return (sRequest);
        }

        /// <summary>
        /// Completes a request made of the request line, CSeq and the method's own headers: adds Session, Authorization and User-Agent and the closing empty line
        /// </summary>
        protected string CreateCommandString(string sCommand, string sMethod)
        {
            string[] asLine = sCommand.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string sURI = asLine[0].Split(' ').Length > 1 ? asLine[0].Split(' ')[1] : String.Empty;
            int iCSeq;
            // The request is stored under its CSeq before it is completed, so a 401 reply can
            // resend the same partial text with a new CSeq. The method name stored with it records
            // whether this attempt carried credentials.
            if (int.TryParse(HeaderValue(sCommand, "CSeq"), out iCSeq))
            {
                dictCSeqCommand[iCSeq] = new string[] { sMethod, sCommand, HTTPAuthenticationMethod.ToString() };
            }

            // Trailing line breaks are trimmed so exactly one CRLF separates the given headers
            // from the added ones.
            string sRet = sCommand.TrimEnd('\r', '\n') + "\r\n";
            // A Session header already present in the given text is not added twice.
            if (!String.IsNullOrEmpty(sSession) && HeaderValue(sCommand, "Session") == null)
            {
                sRet += "Session: " + sSession + "\r\n";
            }
            sRet += AuthorizationLine(sMethod, sURI);
            sRet += "User-Agent: BST\r\n\r\n";
            return (sRet);
        }

        /// <summary>
        /// Returns an Authorization header line ending in CRLF, or an empty string when there is no
        /// user name, no method, or no digest challenge yet. Each digest header uses up one nonce
        /// count.
        /// </summary>
        private string AuthorizationLine(string sMethod, string sURI)
        {
            if (String.IsNullOrEmpty(sUserName))
            {
                return (String.Empty);
            }
            switch (HTTPAuthenticationMethod)
            {
                case AuthenticationMethod.BASIC:
                    // Basic credentials are the base64 of the UTF-8 bytes of "user:password".
                    return ("Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sUserName + ":" + sPassword)) + "\r\n");
                case AuthenticationMethod.DIGEST:
                    if (digestAuthenticationHeaderHTTP != null)
                    {
                        return (DigestAuthHeader(sUserName, sPassword, digestAuthenticationHeaderHTTP, _nc++, sURI, sMethod) + "\r\n");
                    }
                    break;
            }
            return (String.Empty);
        }

        /// <summary>
        /// Pumps the socket stream into the buffer while the socket is the current one and the caller is not disposed
        /// </summary>
        protected void ReadData(CircularByteBuffer cbbData, int iSocketID, Stream stream)
        {
            try
            {
                // Reading stops when the caller is disposed, another socket has become current, or
                // the buffer is disposed.
                while ((bCallerDisposed == null || !bCallerDisposed.bValue) && iSocketID == _iCurrentSocketID && !cbbData.IsDisposed)
                {
                    // This thread blocks on the asynchronous write. A positive count is data, a
                    // negative count ends the loop, and zero waits 10 ms before polling again.
                    int iRead = cbbData.WriteFromStreamAsync(stream).GetAwaiter().GetResult();
                    if (iRead > 0)
                    {
                        _iTCPDataCount += iRead;
                        dtLastSocketActivity = DateTime.Now;
                    }
                    else if (iRead < 0)
                    {
                        break;
                    }
                    else
                    {
                        Task.Delay(10).Wait();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the read loop and is only logged.
                LogException("Exception in ReadData():", ex);
            }
        }

        /// <summary>
        /// Takes the buffered data and handles every complete RTSP/HTTP response and '$'-interleaved packet; an incomplete tail stays in listBuffer
        /// </summary>
        protected async Task ProcessData(CircularByteBuffer cbbData, List<byte> listBuffer)
        {
            // The flag is cleared before the data is taken, so bytes written while this runs can
            // set it again.
            cbbData.bNewDataAvailable = false;
            int iLength = cbbData.getDataLength();
            if (iLength > 0)
            {
                // New bytes are appended after any incomplete tail left by the previous call.
                cbbData.ReadToList(listBuffer, iLength);
            }

            int iStart = 0;     // the consumed bytes are removed once, at the end
            try
            {
                while (iStart < listBuffer.Count)
                {
                    if (listBuffer[iStart] == (byte)'$')
                    {
                        // An interleaved frame is '$', a channel byte and a 16-bit big-endian
                        // length. For example, '$' 01 00 0C is channel 1 (video RTCP) with 12
                        // bytes of packet, 16 bytes in all.
                        if (listBuffer.Count < iStart + 4)
                        {
                            // An incomplete frame stays in the buffer; the finally block still
                            // removes everything before it.
                            return;
                        }
                        int iPacketLength = (listBuffer[iStart + 2] << 8) | listBuffer[iStart + 3];
                        if (listBuffer.Count < iStart + 4 + iPacketLength)
                        {
                            return;
                        }
                        int iChannel = listBuffer[iStart + 1];
                        byte[] abPacket = listBuffer.GetRange(iStart + 4, iPacketLength).ToArray();
                        iStart += 4 + iPacketLength;
                        // Channels above 3 have no PacketType; their frames are consumed and
                        // dropped.
                        if (iChannel <= (int)PacketType.RTCP_Audio)
                        {
                            await Process_RTP_RTCP_Packet((PacketType)iChannel, abPacket);
                        }
                    }
                    else if (listBuffer[iStart] < (byte)'A' || listBuffer[iStart] > (byte)'Z')
                    {
                        // Out of step: skip to the next interleaved frame
                        int iNext = listBuffer.IndexOf((byte)'$', iStart);
                        iStart = (iNext < 0) ? listBuffer.Count : iNext;
                    }
                    else
                    {
                        // Position of the blank line that ends the headers; without it the message
                        // is incomplete and is kept for the next call.
                        int iHeaderEnd = listBuffer.IndexOf(Encoding.UTF8.GetBytes("\r\n\r\n"), (uint)iStart);
                        if (iHeaderEnd < 0)
                        {
                            return;
                        }
                        string sHeader = Encoding.UTF8.GetString(listBuffer.GetRange(iStart, iHeaderEnd + 4 - iStart).ToArray());
                        int iContentLength = 0;
                        // Content-Length is read only for non-HTTP messages, so the tunnel's GET
                        // reply is consumed as headers alone and the data after it is parsed as
                        // RTSP.
                        if (!sHeader.StartsWith("HTTP/"))
                        {
                            int.TryParse(HeaderValue(sHeader, "Content-Length"), out iContentLength);
                        }
                        // The whole body must be present: headers ending at index 100 with
                        // Content-Length 300 need at least 404 bytes.
                        if (listBuffer.Count < iHeaderEnd + 4 + iContentLength)
                        {
                            return;
                        }
                        string sBody = Encoding.UTF8.GetString(listBuffer.GetRange(iHeaderEnd + 4, iContentLength).ToArray());
                        // iStart moves past the message before the await, so the finally block
                        // removes it even if ProcessResponse throws.
                        iStart = iHeaderEnd + 4 + iContentLength;
                        await ProcessResponse(sHeader, sBody);
                    }
                }
            }
            finally
            {
                // Runs on every exit, including an early return on an incomplete message, so only
                // the unconsumed tail remains in listBuffer.
                listBuffer.RemoveRange(0, iStart);
            }
        }

        /// <summary>
        /// Value of the first header line sName, or null
        /// </summary>
        private static string HeaderValue(string sMessage, string sName)
        {
            // Lines may end in CRLF or LF. The name matches case-insensitively only when the colon
            // follows it directly, and the trimmed rest is returned: "CSeq: 5" gives "5".
            foreach (string sLine in sMessage.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (sLine.StartsWith(sName + ":", StringComparison.OrdinalIgnoreCase))
                {
                    return (sLine.Substring(sName.Length + 1).Trim());
                }
            }
            return (null);
        }

        /// <summary>
        /// Handles one complete response. Tunnel GET replies move on to the POST channel or to
        /// authentication. RTSP replies are matched to their request by CSeq, retried after a 401
        /// when worthwhile, and on 200 advance DESCRIBE, SETUP per track, then PLAY.
        /// </summary>
        private async Task ProcessResponse(string sHeader, string sBody)
        {
            // The header always holds a CRLF because it ends with the blank line, so IndexOf
            // cannot return -1 here.
            string sStatusLine = sHeader.Substring(0, sHeader.IndexOf("\r\n"));
            string[] asStatus = sStatusLine.Split(' ');
            int iStatus = 0;
            if (asStatus.Length > 1)
            {
                // "RTSP/1.0 401 Unauthorized" gives 401; an unparsable status stays 0 and is
                // reported as a failure below.
                int.TryParse(asStatus[1], out iStatus);
            }

            if (sHeader.StartsWith("HTTP/"))
            {
                // The GET half of the HTTP tunnel
                if (iStatus == 200)
                {
                    bGetChannelEstablished = true;
                    ShowStatus("GET channel established.");
                    EstablishPOSTChannel();
                }
                else if (iStatus == 401 && HTTPAuthenticationMethod == AuthenticationMethod.NONE && ParseAuthenticate(sHeader))
                {
                    InstantiateDataReceivingSocketAsync();
                }
                else
                {
                    sVideoFailureInformation = "HTTP tunnel refused: " + sStatusLine;
                    ShowStatus(sVideoFailureInformation, true);
                }
                return;
            }
            if (!sHeader.StartsWith("RTSP/"))
            {
                return;
            }

            int iCSeq;
            string[] asCommand;
            // Replies without a CSeq, or with one that has no outstanding request, are ignored.
            if (!int.TryParse(HeaderValue(sHeader, "CSeq"), out iCSeq) || !dictCSeqCommand.TryGetValue(iCSeq, out asCommand))
            {
                return;
            }
            // Removed so that a repeated reply with the same CSeq is ignored.
            dictCSeqCommand.Remove(iCSeq);
            string sMethod = asCommand[0];

            if (iStatus == 401)
            {
                // Whether the refused request itself carried an Authorization header, taken from
                // the method name stored when it was sent.
                bool bHadAuthorization = asCommand[2] != AuthenticationMethod.NONE.ToString();
                // Retry when the refused request had no credentials, or when a digest challenge
                // says stale=true, meaning only the nonce expired. Otherwise the user name or
                // password was rejected.
                if (ParseAuthenticate(sHeader) && (!bHadAuthorization || (digestAuthenticationHeaderHTTP != null && String.Equals(digestAuthenticationHeaderHTTP.stale, "true", StringComparison.OrdinalIgnoreCase))))
                {
                    // Only the CSeq value changes. For example, "CSeq: 3" becomes "CSeq: 7" when
                    // icSeq is 7, and the new number is taken from the counter.
                    string sRetry = System.Text.RegularExpressions.Regex.Replace(asCommand[1], "CSeq: *\\d+", "CSeq: " + icSeq++);
                    await SendRTSPCommand(sRetry, sMethod);
                }
                else
                {
                    sVideoFailureInformation = "Authentication failed. Please check the user name and password.";
                    ShowStatus(sVideoFailureInformation, true);
                }
                return;
            }
            if (iStatus != 200)
            {
                sVideoFailureInformation = sMethod + " failed: " + sStatusLine;
                ShowStatus(sVideoFailureInformation, true);
                return;
            }

            switch (sMethod)
            {
                case "DESCRIBE":
                    // Content-Base takes precedence over Content-Location; with neither, the
                    // earlier sURLBase stays.
                    string sContentBase = HeaderValue(sHeader, "Content-Base") ?? HeaderValue(sHeader, "Content-Location");
                    if (!String.IsNullOrEmpty(sContentBase))
                    {
                        sURLBase = sContentBase;
                    }
                    ParseSDP(sBody);
                    if (listTrack.Count == 0)
                    {
                        sVideoFailureInformation = "The stream has no supported video or audio.";
                        ShowStatus(sVideoFailureInformation, true);
                        return;
                    }
                    ShowStatus("Setting up the media stream...", true);
                    // Starts the chain: each SETUP reply calls SetupNextTrack again, and the call
                    // after the last track sends PLAY.
                    await SetupNextTrack();
                    break;
                case "SETUP":
                    string sSessionHeader = HeaderValue(sHeader, "Session");
                    if (!String.IsNullOrEmpty(sSessionHeader))
                    {
                        // "Session: 12345678;timeout=30" gives the id "12345678" and, through
                        // ParseFmtp's ';' split, a 30 s timeout; a missing or non-positive timeout
                        // keeps the previous value.
                        sSession = sSessionHeader.Split(';')[0].Trim();
                        string sTimeout;
                        int iTimeout;
                        if (ParseFmtp(sSessionHeader).TryGetValue("timeout", out sTimeout) && int.TryParse(sTimeout, out iTimeout) && iTimeout > 0)
                        {
                            iSessionTimeout = iTimeout;
                        }
                    }
                    await SetupNextTrack();
                    break;
                case "PLAY":
                    // The keep-alive interval counts from the PLAY reply.
                    dtLastKeepAlive = DateTime.Now;
                    ShowStatus("Receiving media data...", true);
                    break;
            }
        }

        /// <summary>
        /// Reads a WWW-Authenticate challenge (Digest preferred over Basic) into HTTPAuthenticationMethod and digestAuthenticationHeaderHTTP
        /// </summary>
        private bool ParseAuthenticate(string sHeader)
        {
            // Without a user name no retry is possible, so the failure is shown at once.
            if (String.IsNullOrEmpty(sUserName))
            {
                sVideoFailureInformation = "The device asks for a user name and password.";
                ShowStatus(sVideoFailureInformation, true);
                return (false);
            }
            // Collects the value of every WWW-Authenticate line; the prefix "WWW-Authenticate:" is
            // 17 characters long.
            List<string> listChallenge = sHeader.Split(new string[] { "\r\n" }, StringSplitOptions.None)
                .Where(s => s.StartsWith("WWW-Authenticate:", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.Substring(17).Trim()).ToList();
            // Digest is chosen over Basic whatever order the server lists them in.
            string sDigest = listChallenge.FirstOrDefault(s => s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase));
            if (sDigest != null)
            {
                DigestAuthenticationHeader dahHTTP = new DigestAuthenticationHeader();
                dahHTTP.realm = PCLUtility.getParamValue(sDigest, "realm");
                dahHTTP.domain = PCLUtility.getParamValue(sDigest, "domain");
                dahHTTP.nonce = PCLUtility.getParamValue(sDigest, "nonce");
                dahHTTP.opaque = PCLUtility.getParamValue(sDigest, "opaque");
                dahHTTP.stale = PCLUtility.getParamValue(sDigest, "stale");
                dahHTTP.algorithm = PCLUtility.getParamValue(sDigest, "algorithm");
                dahHTTP.qop = PCLUtility.getParamValue(sDigest, "qop");
                // A qop list such as "auth,auth-int" is narrowed to "auth".
                if (dahHTTP.qop.Split(',').Select(s => s.Trim()).Contains("auth"))
                {
                    dahHTTP.qop = "auth";
                }
                digestAuthenticationHeaderHTTP = dahHTTP;
                HTTPAuthenticationMethod = AuthenticationMethod.DIGEST;
                // A new nonce restarts the nonce count at 1.
                _nc = 1;
                return (true);
            }
            if (listChallenge.Any(s => s.StartsWith("Basic", StringComparison.OrdinalIgnoreCase)))
            {
                HTTPAuthenticationMethod = AuthenticationMethod.BASIC;
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// SDP (RFC 4566): the first supported video track and the first supported audio track, with their rtpmap, fmtp and control
        /// </summary>
        private void ParseSDP(string sSDP)
        {
            List<MediaTrack> listAll = new List<MediaTrack>();
            MediaTrack mtParsed = null;
            // Lines are split on LF and trimmed, which also drops any CR.
            foreach (string sRawLine in sSDP.Split('\n'))
            {
                string sLine = sRawLine.Trim();
                if (sLine.StartsWith("m="))
                {
                    // "m=video 0 RTP/AVP 96" splits into video, 0, RTP/AVP, 96. Only the first
                    // payload format is kept, and a line without one gets -1.
                    string[] asPart = sLine.Substring(2).Split(' ');
                    mtParsed = new MediaTrack();
                    mtParsed.sMedia = asPart[0];
                    int.TryParse(asPart.Length > 3 ? asPart[3] : "-1", out mtParsed.iPayloadType);
                    // Static payload types, RFC 3551
                    switch (mtParsed.iPayloadType)
                    {
                        case 0: mtParsed.sEncodingName = "PCMU"; mtParsed.iClockRate = 8000; break;
                        case 8: mtParsed.sEncodingName = "PCMA"; mtParsed.iClockRate = 8000; break;
                        case 26: mtParsed.sEncodingName = "JPEG"; mtParsed.iClockRate = 90000; break;
                    }
                    listAll.Add(mtParsed);
                }
                else if (sLine.StartsWith("a=control:"))
                {
                    // A control line before any m= line is the session-level control used for
                    // PLAY.
                    if (mtParsed == null)
                    {
                        sSessionControl = sLine.Substring(10).Trim();
                    }
                    else
                    {
                        mtParsed.sControl = sLine.Substring(10).Trim();
                    }
                }
                else if (sLine.StartsWith("a=rtpmap:" + mtParsed?.iPayloadType + " "))
                {
                    string[] asMap = sLine.Substring(sLine.IndexOf(' ') + 1).Split('/');
                    mtParsed.sEncodingName = asMap[0].Trim();
                    int.TryParse(asMap.Length > 1 ? asMap[1] : "0", out mtParsed.iClockRate);
                    if (asMap.Length > 2)
                    {
                        int.TryParse(asMap[2], out mtParsed.iChannels);
                    }
                }
                else if (sLine.StartsWith("a=fmtp:" + mtParsed?.iPayloadType + " "))
                {
                    // The fmtp parameters are everything after the first space.
                    mtParsed.sFmtp = sLine.Substring(sLine.IndexOf(' ') + 1);
                }
                else if (sLine.StartsWith("b=AS:") && mtParsed != null)
                {
                    uint.TryParse(sLine.Substring(5), out mtParsed.uiBandwidth);
                }
            }

            // The first track of each kind with a supported encoding wins; names are compared in
            // upper case.
            MediaTrack trackVideo = listAll.FirstOrDefault(t => t.sMedia == "video" && new string[] { "H264", "H265", "JPEG" }.Contains(t.sEncodingName.ToUpper()));
            MediaTrack trackAudio = listAll.FirstOrDefault(t => t.sMedia == "audio" && new string[] { "MPEG4-GENERIC", "PCMU", "PCMA" }.Contains(t.sEncodingName.ToUpper()));
            if (trackVideo != null)
            {
                Dictionary<string, string> dictFmtp = ParseFmtp(trackVideo.sFmtp);
                sVideoEncodingName = trackVideo.sEncodingName.ToUpper();
                switch (sVideoEncodingName)
                {
                    case "H264":
                        videoEncoding = VideoEncoding.H264;
                        if (dictFmtp.ContainsKey("sprop-parameter-sets"))
                        {
                            // sprop-parameter-sets lists base64 NAL units separated by commas; the
                            // first is taken as SPS and the second, if any, as PPS.
                            string[] asSet = dictFmtp["sprop-parameter-sets"].Split(',');
                            abSPS = Convert.FromBase64String(asSet[0]);
                            abPPS = (asSet.Length > 1) ? Convert.FromBase64String(asSet[1]) : null;
                        }
                        break;
                    case "H265":
                        videoEncoding = VideoEncoding.H265;
                        // For H.265, only the first entry of each sprop list is used; a missing
                        // one leaves that set null until it arrives in-band.
                        abVPS = dictFmtp.ContainsKey("sprop-vps") ? Convert.FromBase64String(dictFmtp["sprop-vps"].Split(',')[0]) : null;
                        abSPS = dictFmtp.ContainsKey("sprop-sps") ? Convert.FromBase64String(dictFmtp["sprop-sps"].Split(',')[0]) : null;
                        abPPS = dictFmtp.ContainsKey("sprop-pps") ? Convert.FromBase64String(dictFmtp["sprop-pps"].Split(',')[0]) : null;
                        break;
                    default:
                        videoEncoding = VideoEncoding.JPEG;
                        break;
                }
                // Video is added before audio, so it is set up first and SETUP gives it
                // interleaved channels 0-1.
                listTrack.Add(trackVideo);
            }
            if (trackAudio != null)
            {
                iClockRateAudio = trackAudio.iClockRate;
                // b=AS is in kbit/s, so 64 becomes 64000 bit/s; without a b=AS line the bitrate is
                // 0.
                bitrate = trackAudio.uiBandwidth * 1000;
                switch (trackAudio.sEncodingName.ToUpper())
                {
                    case "MPEG4-GENERIC":
                        Dictionary<string, string> dictFmtp = ParseFmtp(trackAudio.sFmtp);
                        // Defaults of 13, 3 and 3 apply when the fmtp omits these lengths.
                        int.TryParse(dictFmtp.ContainsKey("sizelength") ? dictFmtp["sizelength"] : "13", out iAACSizeLength);
                        int.TryParse(dictFmtp.ContainsKey("indexlength") ? dictFmtp["indexlength"] : "3", out iAACIndexLength);
                        int.TryParse(dictFmtp.ContainsKey("indexdeltalength") ? dictFmtp["indexdeltalength"] : "3", out iAACIndexDeltaLength);
                        sAudioEncodingName = "mpeg4-generic";
                        sAudioEncodingCommonName = "AAC";
                        heaacwf = new HEAACWAVEFORMAT();
                        // The config parameter is a hex string converted to bytes; without it the
                        // AudioSpecificConfig is empty.
                        heaacwf.baAudioSpecificConfig = dictFmtp.ContainsKey("config") ? PCLUtility.StringToByteArray(dictFmtp["config"]) : new byte[0];
                        heaacwf.wfInfo.wfx.Channels = (ushort)trackAudio.iChannels;
                        heaacwf.wfInfo.wfx.SamplesPerSec = (uint)trackAudio.iClockRate;
                        heaacwf.wfInfo.wfx.AvgBytesPerSec = bitrate / 8;
                        break;
                    default:
                        bool bMuLaw = trackAudio.sEncodingName.ToUpper() == "PCMU";
                        sAudioEncodingName = bMuLaw ? "G.711 PCMU" : "G.711 PCMA";
                        sAudioEncodingCommonName = bMuLaw ? "G.711 \u00B5-law" : "G.711 A-law";
                        wfx = new WAVEFORMATEX();
                        // G.711 is decoded to 16-bit mono PCM, so the byte rate is twice the
                        // sample rate: 8000 Hz gives 16000 bytes/s.
                        wfx.Channels = 1;
                        wfx.SamplesPerSec = (uint)trackAudio.iClockRate;
                        wfx.BitsPerSample = 16;
                        wfx.AvgBytesPerSec = wfx.SamplesPerSec * 2;
                        break;
                }
                listTrack.Add(trackAudio);
            }
        }

        /// <summary>
        /// The name=value parameters of a ';'-separated list (an SDP fmtp, a Session header), names in any case
        /// </summary>
        private static Dictionary<string, string> ParseFmtp(string sFmtp)
        {
            // Names match in any case. Pieces without '=', or starting with '=', are skipped, and
            // a repeated name keeps its last value.
            Dictionary<string, string> dictParam = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string sParam in sFmtp.Split(';'))
            {
                int iEqual = sParam.IndexOf('=');
                if (iEqual > 0)
                {
                    // The value is everything after the first '=', so base64 padding at its end is
                    // kept.
                    dictParam[sParam.Substring(0, iEqual).Trim()] = sParam.Substring(iEqual + 1).Trim();
                }
            }
            return (dictParam);
        }

        private string ControlURL(string sControl)
        {
            if (String.IsNullOrEmpty(sControl) || sControl == "*")
            {
                return (sURLBase);
            }
            if (sControl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
            {
                return (sControl);
            }
            return (sURLBase.EndsWith("/") ? sURLBase + sControl : sURLBase + "/" + sControl);
        }

        /// <summary>
        /// SETUP for the next track with the chosen transport (video on channels/ports 0-1, audio on 2-3), then PLAY
        /// </summary>
        private async Task SetupNextTrack()
        {
            // Each call sends one SETUP and advances the index, and the next call comes from that
            // SETUP's reply, so tracks are set up strictly one after another.
            if (iTrackSetupIndex < listTrack.Count)
            {
                MediaTrack mtSetup = listTrack[iTrackSetupIndex++];
                bool bVideo = mtSetup.sMedia == "video";
                string sTransport;
                if (transportProtocol == TransportProtocol.UDP)
                {
                    sTransport = "RTP/AVP;unicast;client_port=" + (bVideo ? UDP_VideoRTPPort + "-" + UDP_VideoRTCPPort : UDP_AudioRTPPort + "-" + UDP_AudioRTCPPort);
                }
                else
                {
                    // The interleaved channel numbers match the PacketType values: video RTP 0 and
                    // RTCP 1, audio RTP 2 and RTCP 3.
                    sTransport = "RTP/AVP/TCP;unicast;interleaved=" + (bVideo ? "0-1" : "2-3");
                }
                // The first SETUP has no Session header yet; CreateCommandString adds one to later
                // requests once a SETUP reply has set sSession.
                string sCommand = "SETUP " + ControlURL(mtSetup.sControl) + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nTransport: " + sTransport;
                await SendRTSPCommand(sCommand, "SETUP");
            }
            else
            {
                sPlayURL = ControlURL(sSessionControl);
                // "npt=0.000-" asks for playback from the start with no end.
                string sCommand = "PLAY " + sPlayURL + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nRange: npt=0.000-";
                await SendRTSPCommand(sCommand, "PLAY");
            }
        }

        private static uint ReadUInt32BigEndian(byte[] abData, int iIndex)
        {
            // Bytes 00 00 01 02 give 258.
            return ((uint)(abData[iIndex] << 24 | abData[iIndex + 1] << 16 | abData[iIndex + 2] << 8 | abData[iIndex + 3]));
        }

        /// <summary>
        /// Handles one RTP or RTCP packet (RFC 3550): RTP is depacketised into qVideoSamples/qAudioSamples, an RTCP sender report is answered with a receiver report
        /// </summary>
        protected async Task Process_RTP_RTCP_Packet(PacketType packetType, byte[] abData)
        {
            try
            {
                _uiRTP_RTCP_PacketCount++;
                dtLastSocketActivity = DateTime.Now;
                // Keep-alives are triggered only by incoming packets. With a 60 s timeout, an
                // OPTIONS request goes out once more than 30 s have passed since the last one.
                if (!String.IsNullOrEmpty(sSession) && (DateTime.Now - dtLastKeepAlive).TotalSeconds > iSessionTimeout / 2)
                {
                    dtLastKeepAlive = DateTime.Now;
                    await SendRTSPCommand("OPTIONS " + sURLBase + " RTSP/1.0\r\nCSeq: " + icSeq++, "OPTIONS");
                }

                if (packetType == PacketType.RTCP || packetType == PacketType.RTCP_Audio)
                {
                    ProcessRTCP(packetType, abData);
                    return;
                }
                // Needs the 12-byte fixed RTP header and version 2 in the top two bits of the
                // first byte.
                if (abData.Length < 12 || (abData[0] >> 6) != 2)
                {
                    return;
                }
                uiReceivedPacketCount++;
                bool bMarker = (abData[1] & 0x80) != 0;
                ushort usSeq = (ushort)(abData[2] << 8 | abData[3]);
                uint uiTimeStamp = ReadUInt32BigEndian(abData, 4);
                // The low four bits count 4-byte CSRC entries, so a first byte of 0x82 (version 2,
                // two CSRCs) puts the payload at byte 20.
                int iOffset = 12 + 4 * (abData[0] & 0x0F);
                if ((abData[0] & 0x10) != 0 && iOffset + 4 <= abData.Length)
                {
                    // The header extension has a 4-byte header whose last 16 bits give its length
                    // in 32-bit words: a length of 1 skips 8 bytes in all.
                    iOffset += 4 + 4 * (abData[iOffset + 2] << 8 | abData[iOffset + 3]);
                }
                // With the padding bit set, the last byte gives the number of padding bytes to
                // drop from the end.
                int iEnd = abData.Length - (((abData[0] & 0x20) != 0) ? abData[abData.Length - 1] : 0);
                if (iOffset >= iEnd)
                {
                    return;
                }

                if (packetType == PacketType.RTP)
                {
                    // After a gap, a half-built FU or JPEG frame is missing data, so it is
                    // discarded and assembly waits for the next start.
                    uint uiLost = UpdateSequence(rtpVideo, abData, usSeq);
                    if (uiLost > 0)
                    {
                        sdFragmented = null;
                        listJPEG = null;
                    }
                    cqVideoTimeStamp.Enqueue(uiTimeStamp);
                    if (_ulTimeStamp == ulong.MaxValue)
                    {
                        _ulTimeStamp = uiTimeStamp;
                        uiLastVideoTimeStamp = uiTimeStamp;
                    }
                    if (uiTimeStamp != uiLastVideoTimeStamp)
                    {
                        // Derived from the 90 kHz clock whenever the time stamp changes: a step of
                        // 3000 gives 30 frames per second.
                        fFrameRate = 90000f / (uiTimeStamp - uiLastVideoTimeStamp);
                        uiLastVideoTimeStamp = uiTimeStamp;
                    }
                    uiCurrentTimeStamp = uiTimeStamp;
                    // The unsigned subtraction wraps, so times keep rising across a 32-bit time
                    // stamp wrap. For example, 45000 after the first packet gives 45000 ×
                    // 10,000,000 / 90000 = 5,000,000 ticks (0.5 s).
                    uCurrentTick = (ulong)(uiTimeStamp - (uint)_ulTimeStamp) * 10000000UL / 90000UL;
                    switch (videoEncoding)
                    {
                        case VideoEncoding.H264:
                            await DepacketizeH264(abData, iOffset, iEnd);
                            break;
                        case VideoEncoding.H265:
                            await DepacketizeH265(abData, iOffset, iEnd);
                            break;
                        case VideoEncoding.JPEG:
                            await DepacketizeJPEG(abData, iOffset, iEnd, bMarker);
                            break;
                    }
                }
                else
                {
                    // Here the packet is audio RTP; unlike video, a gap only adds to the dropped
                    // count.
                    uiDroppedAudioPacketsCount += UpdateSequence(rtpAudio, abData, usSeq);
                    cqAudioTimeStamp.Enqueue(uiTimeStamp);
                    if (_ulTimeStampAudio == ulong.MaxValue)
                    {
                        _ulTimeStampAudio = uiTimeStamp;
                    }
                    await DepacketizeAudio(abData, iOffset, iEnd, uiTimeStamp);
                }
            }
            catch (Exception ex)
            {
                // A failing packet is logged and dropped; the next packet is handled normally.
                LogException("Exception in Process_RTP_RTCP_Packet():", ex);
            }
        }

        /// <summary>
        /// RFC 3550 A.1 sequence bookkeeping; returns the number of packets missing before this one
        /// </summary>
        private static uint UpdateSequence(RTPSource rtpStream, byte[] abData, ushort usSeq)
        {
            uint uiLost = 0;
            // The SSRC is overwritten on every packet, so receiver reports name the latest sender.
            rtpStream.uiSSRC = ReadUInt32BigEndian(abData, 8);
            if (!rtpStream.bStarted)
            {
                rtpStream.bStarted = true;
                rtpStream.usBaseSeq = usSeq;
                rtpStream.usMaxSeq = usSeq;
            }
            else
            {
                // The 16-bit difference handles wrap. With max 65534 and seq 1 the delta is 3, so
                // 2 packets were lost and a cycle is added because 1 < 65534. A delta of 0
                // (duplicate) or 0x8000 and above (late packet) changes nothing.
                ushort usDelta = (ushort)(usSeq - rtpStream.usMaxSeq);
                if (usDelta > 0 && usDelta < 0x8000)
                {
                    uiLost = (uint)(usDelta - 1);
                    if (usSeq < rtpStream.usMaxSeq)
                    {
                        rtpStream.uiCycles += 0x10000;
                    }
                    rtpStream.usMaxSeq = usSeq;
                }
            }
            // Every packet is counted, duplicates and late ones included.
            rtpStream.uiReceived++;
            return (uiLost);
        }

        private void ProcessRTCP(PacketType packetType, byte[] abData)
        {
            // A compound RTCP packet holds several packets one after another; each is walked by
            // its own length field.
            int i = 0;
            while (i + 8 <= abData.Length)
            {
                // The length field is in 32-bit words minus one, so 6 means 28 bytes.
                int iLength = ((abData[i + 2] << 8 | abData[i + 3]) + 1) * 4;
                // Packet type 200 is a sender report; 20 bytes cover its header, sender SSRC and
                // 8-byte NTP time stamp.
                if (abData[i + 1] == 200 && i + 20 <= abData.Length)
                {
                    // Sender report: answer with a receiver report on the same stream
                    uint uiLSR = ReadUInt32BigEndian(abData, i + 10);    // middle 32 bits of the NTP time stamp
                    RTPSource rtpStream = (packetType == PacketType.RTCP) ? rtpVideo : rtpAudio;
                    // The sender's SSRC is the word at offset 4, and the LSR comes from bytes 10
                    // to 13 of the 8-byte NTP time stamp at offset 8.
                    SendRTCPReport(ReceiverReport(rtpStream, ReadUInt32BigEndian(abData, i + 4), uiLSR));
                }
                i += iLength;
            }
        }

        /// <summary>
        /// RTCP receiver report with one report block, RFC 3550 6.4.2
        /// </summary>
        private List<byte> ReceiverReport(RTPSource rtpStream, uint uiSenderSSRC, uint uiLSR)
        {
            // Extended highest sequence: one wrap with max 5 gives 0x10005.
            uint uiExtendedMax = rtpStream.uiCycles + rtpStream.usMaxSeq;
            // Base 100 and extended max 199 make 100 packets expected.
            uint uiExpected = rtpStream.bStarted ? uiExtendedMax - rtpStream.usBaseSeq + 1 : 0;
            int iLost = (int)(uiExpected - rtpStream.uiReceived);
            int iExpectedInterval = (int)(uiExpected - rtpStream.uiExpectedPrior);
            int iLostInterval = iExpectedInterval - (int)(rtpStream.uiReceived - rtpStream.uiReceivedPrior);
            rtpStream.uiExpectedPrior = uiExpected;
            rtpStream.uiReceivedPrior = rtpStream.uiReceived;
            // Fraction lost in units of 1/256 over the interval since the last report: 5 lost of
            // 100 expected gives 1280 / 100 = 12. A negative loss from duplicates reports 0.
            byte bFraction = (byte)((iExpectedInterval <= 0 || iLostInterval <= 0) ? 0 : Math.Min(255, (iLostInterval << 8) / iExpectedInterval));

            // Version 2 with one report block, packet type 201 (receiver report) and length 7,
            // since the 32-byte packet is 8 words.
            List<byte> listReport = new List<byte>() { 0x81, 201, 0, 7 };
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian(uiOwnSSRC));
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian(uiSenderSSRC));
            listReport.Add(bFraction);
            // The cumulative lost count is clamped to 0..0x7FFFFF and written as 24 bits by
            // dropping the top byte of the 32-bit value.
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian(Math.Max(0, Math.Min(iLost, 0x7FFFFF))).Skip(1));
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian(uiExtendedMax));
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian((uint)0));     // interarrival jitter
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian(uiLSR));
            listReport.AddRange(PCLUtility.GetByteArrayBigEndian((uint)0));     // delay since the SR: answered at once
            return (listReport);
        }

        /// <summary>
        /// H.264 RTP payload, RFC 6184: single NAL unit, STAP-A (24) and FU-A (28)
        /// </summary>
        private async Task DepacketizeH264(byte[] abData, int iOffset, int iEnd)
        {
            // The H.264 NAL type is the low five bits of the first payload byte.
            int iType = abData[iOffset] & 0x1F;
            if (iType >= 1 && iType <= 23)
            {
                // Types 1 to 23 are whole NAL units; other types such as 25 to 27 and 29 are
                // ignored.
                await EnqueueNAL(abData, iOffset, iEnd - iOffset, iType);
            }
            else if (iType == 24)
            {
                // STAP-A: the one-byte aggregation header is skipped and the units follow, each
                // with a 16-bit size.
                await DepacketizeAggregation(abData, iOffset + 1, iEnd, false);
            }
            else if (iType == 28 && iEnd - iOffset > 2)
            {
                // The FU header carries the start bit 0x80, the end bit 0x40 and the original NAL
                // type in the low five bits.
                byte bFU = abData[iOffset + 1];
                if ((bFU & 0x80) != 0)
                {
                    iFragmentedNALType = bFU & 0x1F;
                    // The original NAL header is rebuilt from the FU indicator's F and NRI bits
                    // and the FU header's type: indicator 0x7C with FU header 0x85 gives 0x65.
                    sdFragmented = NewSample(new byte[] { (byte)((abData[iOffset] & 0xE0) | iFragmentedNALType) }, 0, 1);
                }
                // Fragment data starts after the FU indicator and the FU header. A fragment
                // arriving without a started unit is dropped by AddFragment.
                await AddFragment(abData, iOffset + 2, iEnd, (bFU & 0x40) != 0);
            }
        }

        /// <summary>
        /// H.265 RTP payload, RFC 7798: single NAL unit, AP (48) and FU (49)
        /// </summary>
        private async Task DepacketizeH265(byte[] abData, int iOffset, int iEnd)
        {
            // The H.265 NAL type is bits 1 to 6 of the two-byte payload header.
            int iType = (abData[iOffset] >> 1) & 0x3F;
            if (iType < 48)
            {
                await EnqueueNAL(abData, iOffset, iEnd - iOffset, iType);
            }
            else if (iType == 48)
            {
                // AP: the two-byte payload header is skipped before the size-prefixed units.
                await DepacketizeAggregation(abData, iOffset + 2, iEnd, true);
            }
            else if (iType == 49 && iEnd - iOffset > 3)
            {
                // In an H.265 FU, the FU header is the third byte, after the two-byte payload
                // header.
                byte bFU = abData[iOffset + 2];
                if ((bFU & 0x80) != 0)
                {
                    iFragmentedNALType = bFU & 0x3F;
                    // The rebuilt header keeps the forbidden bit and the top layer-id bit (0x81)
                    // and inserts the FU type. Payload header 0x62 0x01 with FU header 0x93
                    // (start, type 19) gives 0x26 0x01.
                    sdFragmented = NewSample(new byte[] { (byte)((abData[iOffset] & 0x81) | (iFragmentedNALType << 1)), abData[iOffset + 1] }, 0, 2);
                }
                await AddFragment(abData, iOffset + 3, iEnd, (bFU & 0x40) != 0);
            }
        }

        private async Task DepacketizeAggregation(byte[] abData, int i, int iEnd, bool bH265)
        {
            // Each unit is a 16-bit big-endian size followed by the NAL unit; parsing stops at a
            // zero size or a size that runs past the payload.
            while (i + 2 < iEnd)
            {
                int iSize = abData[i] << 8 | abData[i + 1];
                i += 2;
                if (iSize == 0 || i + iSize > iEnd)
                {
                    return;
                }
                await EnqueueNAL(abData, i, iSize, bH265 ? (abData[i] >> 1) & 0x3F : abData[i] & 0x1F);
                i += iSize;
            }
        }

        /// <summary>
        /// Appends one fragment's data to the unit being rebuilt; the end fragment hands the whole
        /// unit to EnqueueVideo under the type saved from the start fragment.
        /// </summary>
        private async Task AddFragment(byte[] abData, int iOffset, int iEnd, bool bEnd)
        {
            if (sdFragmented == null)
            {
                return;    // the start fragment was lost
            }
            sdFragmented.listData.Add(new SliceData.DataPacket(abData, iOffset, iEnd - iOffset));
            if (bEnd)
            {
                SliceDataVideo sd = sdFragmented;
                // Cleared before the await, so a fragment handled meanwhile cannot add to a unit
                // that is already queued.
                sdFragmented = null;
                await EnqueueVideo(sd, iFragmentedNALType);
            }
        }

        /// <summary>
        /// A sample holds two data pieces, the 4-byte start code and then the NAL bytes.
        /// </summary>
        private static SliceDataVideo NewSample(byte[] abData, int iOffset, int iLength)
        {
            SliceDataVideo sd = new SliceDataVideo();
            sd.listData.Add(new SliceData.DataPacket(abStartCode, 0, 4));
            sd.listData.Add(new SliceData.DataPacket(abData, iOffset, iLength));
            return (sd);
        }

        private async Task EnqueueNAL(byte[] abData, int iOffset, int iLength, int iNALType)
        {
            await EnqueueVideo(NewSample(abData, iOffset, iLength), iNALType);
        }

        /// <summary>
        /// Queues one NAL unit (start code first) for the video player; keeps the parameter sets; sets up the player once they are known
        /// </summary>
        private async Task EnqueueVideo(SliceDataVideo sd, int iNALType)
        {
            int iCount;
            // TryGetValue leaves iCount at 0 for a type not seen before.
            dictNALTypeCount.TryGetValue(iNALType, out iCount);
            dictNALTypeCount[iNALType] = iCount + 1;

            bool bH265 = (videoEncoding == VideoEncoding.H265);
            // Parameter sets are types 32 to 34 (VPS, SPS, PPS) for H.265, and 7 and 8 (SPS, PPS)
            // for H.264.
            bool bParameterSet = bH265 ? (iNALType >= 32 && iNALType <= 34) : (iNALType == 7 || iNALType == 8);
            if (bParameterSet)
            {
                // Stored without the 4-byte start code, matching the form of the SDP values.
                byte[] abNAL = sd.getData().Skip(4).ToArray();
                switch (iNALType)
                {
                    case 7: case 33: abSPS = abNAL; break;
                    case 8: case 34: abPPS = abNAL; break;
                    case 32: abVPS = abNAL; break;
                }
                // In-band parameter sets were seen, so the SDP ones are never inserted.
                bParameterSetsQueued = true;
            }
            // Key frames are H.265 types 16 to 21 and H.264 type 5.
            sd.bIDR = bH265 ? (iNALType >= 16 && iNALType <= 21) : (iNALType == 5);
            // When the stream has not sent its own parameter sets, the SDP ones are queued once,
            // with the key frame's time, just before the first key frame.
            if (sd.bIDR && !bParameterSetsQueued)
            {
                // Parameter sets given only in the SDP go in front of the first key frame
                bParameterSetsQueued = true;
                foreach (byte[] abSet in new byte[][] { bH265 ? abVPS : null, abSPS, abPPS })
                {
                    if (abSet != null)
                    {
                        SliceDataVideo sdSet = NewSample(abSet, 0, abSet.Length);
                        sdSet.uTimeStampTick = uCurrentTick;
                        lock (qVideoSamples)
                        {
                            qVideoSamples.Enqueue(sdSet);
                        }
                    }
                }
            }
            sd.uTimeStampTick = uCurrentTick;
            lock (qVideoSamples)
            {
                qVideoSamples.Enqueue(sd);
            }
            // Parameter sets stay out of the recording sample list; only the other NAL units get
            // durations.
            if (!bParameterSet)
            {
                // Video track time scale: microseconds
                AddRecordingSample(listSampleGroupsVideo, ref sdPendingVideo, ref uiPendingVideoTimeStamp, sd, uiCurrentTimeStamp, 1000000, 90000);
            }

            // The player is set up at the first key frame once every needed set is known. An H.264
            // stream whose SDP gave SPS and PPS is set up at its first IDR.
            bool bReady = bH265 ? (abVPS != null && abSPS != null && abPPS != null) : (abSPS != null && abPPS != null);
            if (bReady && sd.bIDR)
            {
                await SetupMediaElementOnce();
            }
        }

        private async Task SetupMediaElementOnce()
        {
            // The flag is set before the await, so a call made while setup is still running does
            // not start it a second time.
            if (!bMediaElementSetup)
            {
                bMediaElementSetup = true;
                // With a video track, setup gets both encoding names and the SPS; without one,
                // only audio is set up.
                if (listTrack.Any(t => t.sMedia == "video"))
                {
                    await SetupMediaElement(sVideoEncodingName, sAudioEncodingName, abSPS);
                }
                else
                {
                    await SetupMediaElementAudioOnlyAsync();
                }
            }
        }

        /// <summary>
        /// Adds a sample to the recording: each sample lasts until the time stamp of the next one, runs of equal durations share a SampleGroup
        /// </summary>
        private static void AddRecordingSample(List<SampleGroup> listGroups, ref SliceData sdPending, ref uint uiPendingTimeStamp, SliceData sd, uint uiTimeStamp, ulong ulScale, ulong ulClockRate)
        {
            // The pending sample lasts from its own time stamp to this one, converted to the given
            // scale. Video time stamps 3000 apart at 90000 Hz with a scale of 1,000,000 give 33333
            // µs.
            if (sdPending != null)
            {
                uint uiDelta = (uint)((ulong)(uiTimeStamp - uiPendingTimeStamp) * ulScale / ulClockRate);
                SampleGroup sgCurrent = listGroups.LastOrDefault();
                // A new group starts whenever the duration changes, so each group holds a run of
                // equal durations.
                if (sgCurrent == null || sgCurrent.uiDeltaTime != uiDelta)
                {
                    sgCurrent = new SampleGroup();
                    sgCurrent.uiDeltaTime = uiDelta;
                    listGroups.Add(sgCurrent);
                }
                sgCurrent.listSamples.Add(sdPending);
            }
            // The newest sample waits for the next call; the last sample of a stream is never
            // placed in a group here.
            sdPending = sd;
            uiPendingTimeStamp = uiTimeStamp;
        }

        /// <summary>
        /// AAC (RFC 3640 AU headers) or G.711 decoded to 16-bit PCM into qAudioSamples
        /// </summary>
        private async Task DepacketizeAudio(byte[] abData, int iOffset, int iEnd, uint uiTimeStamp)
        {
            // Clock rate for sample times, 8000 when the SDP gave none.
            int iClockRate = (iClockRateAudio > 0) ? iClockRateAudio : 8000;
            List<SliceData> listSample = new List<SliceData>();
            if (sAudioEncodingCommonName == "AAC")
            {
                // AU-headers-length is a 16-bit count of header bits, rounded up to whole bytes:
                // 16 bits is 2 bytes, one 13+3-bit header.
                int iHeaderBits = abData[iOffset] << 8 | abData[iOffset + 1];
                int iHeaderBytes = (iHeaderBits + 7) / 8;
                BitStream bsAUHeaders = new BitStream(abData.Skip(iOffset + 2).Take(iHeaderBytes).ToList());
                int iData = iOffset + 2 + iHeaderBytes;
                int iBitsRead = 0;
                // Reads AU headers while another complete one fits in the stated bit count.
                while (iAACSizeLength > 0 && iBitsRead + iAACSizeLength <= iHeaderBits)
                {
                    int iSize = (int)bsAUHeaders.u(iAACSizeLength);
                    // The first header carries an index and the following ones an index delta;
                    // both are read and ignored, so access units are taken in packet order.
                    int iIndexLength = (listSample.Count == 0) ? iAACIndexLength : iAACIndexDeltaLength;
                    bsAUHeaders.u(iIndexLength);
                    iBitsRead += iAACSizeLength + iIndexLength;
                    // Parsing stops when an access unit would run past the payload end. For
                    // example, AU-headers-length 0x0010 with header 0x0F88 gives size 497,
                    // starting 4 bytes into the payload.
                    if (iData + iSize > iEnd)
                    {
                        break;
                    }
                    SliceData sd = new SliceData();
                    sd.listData.Add(new SliceData.DataPacket(abData, iData, iSize));
                    listSample.Add(sd);
                    iData += iSize;
                }
            }
            else if (sAudioEncodingCommonName.StartsWith("G.711"))
            {
                byte[] abPCM;
                // µ-law goes through a routine for the whole range, while A-law is decoded byte by
                // byte.
                if (sAudioEncodingName == "G.711 PCMU")
                {
                    abPCM = G711.DecodeG711MuLawBytes(abData, iOffset, iEnd - iOffset);
                }
                else
                {
                    abPCM = new byte[(iEnd - iOffset) * 2];
                    for (int i = iOffset; i < iEnd; i++)
                    {
                        // Each G.711 byte becomes a 16-bit sample written by BitConverter in the
                        // machine's byte order, so the PCM buffer is twice the payload length.
                        BitConverter.GetBytes(G711.DecodeG711ALawByte(abData[i])).CopyTo(abPCM, (i - iOffset) * 2);
                    }
                }
                SliceData sd = new SliceData();
                sd.listData.Add(new SliceData.DataPacket(abPCM, 0));
                listSample.Add(sd);
            }

            for (int i = 0; i < listSample.Count; i++)
            {
                // An AAC access unit holds 1024 samples
                uint uiSampleTimeStamp = (uint)(uiTimeStamp + i * 1024);
                // 100 ns ticks since the first audio packet, with wrap handled by unsigned
                // subtraction: 24000 units later at 48000 Hz gives 5,000,000 ticks.
                listSample[i].uTimeStampTick = (ulong)(uiSampleTimeStamp - (uint)_ulTimeStampAudio) * 10000000UL / (ulong)iClockRate;
                lock (qAudioSamples)
                {
                    qAudioSamples.Enqueue(listSample[i]);
                }
                // Audio track time scale: the RTP clock rate
                AddRecordingSample(listSampleGroupsAudio, ref sdPendingAudio, ref uiPendingAudioTimeStamp, listSample[i], uiSampleTimeStamp, 1, 1);
            }
            // Runs only for the first packet that yields audio samples.
            if (listSample.Count > 0 && !bAudioSamplesQueued)
            {
                bAudioSamplesQueued = true;
                // Without video, the first audio samples set up the player. With video whose
                // player is not set up yet, nothing is done here and the later video setup covers
                // audio.
                if (!listTrack.Any(t => t.sMedia == "video"))
                {
                    await SetupMediaElementOnce();
                }
                else if (bMediaElementSetup)
                {
                    // The video player was set up before any audio had come: its audio setup found none to play
                    await SetupMediaElementAudioOnlyAsync();
                }
            }
        }

        /// <summary>
        /// RTP/JPEG, RFC 2435: rebuilds the JFIF headers, collects the scan data by fragment offset and renders each complete frame
        /// </summary>
        private async Task DepacketizeJPEG(byte[] abData, int iOffset, int iEnd, bool bMarker)
        {
            // The RTP/JPEG main header is 8 bytes: a type-specific byte, a 24-bit fragment offset,
            // type, Q, then width and height in 8-pixel units. A width byte of 80 gives 640.
            int i = iOffset;
            int iFragmentOffset = abData[i + 1] << 16 | abData[i + 2] << 8 | abData[i + 3];
            int iType = abData[i + 4];
            int iQ = abData[i + 5];
            int iWidth = abData[i + 6] * 8;
            int iHeight = abData[i + 7] * 8;
            i += 8;
            int iRestartInterval = 0;
            // Types 64 to 127 add a 4-byte restart marker header, whose first 16 bits are the
            // restart interval.
            if (iType >= 64 && iType <= 127)
            {
                iRestartInterval = abData[i] << 8 | abData[i + 1];
                i += 4;
            }
            // Offset 0 starts a new frame, discarding any unfinished one.
            if (iFragmentOffset == 0)
            {
                byte[] abQTable;
                // With Q of 128 or more, the first fragment carries its own tables after a 4-byte
                // header whose last 16 bits give the table length.
                if (iQ >= 128)
                {
                    int iQLength = abData[i + 2] << 8 | abData[i + 3];
                    abQTable = abData.Skip(i + 4).Take(iQLength).ToArray();
                    i += 4 + iQLength;
                }
                else
                {
                    abQTable = JPEGQuantizationTables(iQ);
                }
                // Bit 0 of the type picks the chroma sampling used in the SOF0 segment.
                listJPEG = JPEGHeaders(iType & 1, iWidth, iHeight, abQTable, iRestartInterval);
                iJPEGHeaderLength = listJPEG.Count;
            }
            // Fragments must follow without gaps: after 1400 bytes of scan data the next offset
            // must be 1400. Otherwise the frame is dropped until the next offset-0 packet.
            if (listJPEG == null || listJPEG.Count - iJPEGHeaderLength != iFragmentOffset)
            {
                listJPEG = null;
                return;
            }
            for (int j = i; j < iEnd; j++)
            {
                listJPEG.Add(abData[j]);
            }
            // The marker bit flags the last fragment of a frame, so the EOI marker is added and
            // the frame is handed on.
            if (bMarker)
            {
                listJPEG.Add(0xFF);
                listJPEG.Add(0xD9);
                MemoryStream msJPEG = new MemoryStream(listJPEG.ToArray());
                listJPEG = null;
                // Not awaited; the frame buffer has already been released, so the next frame can
                // start at once.
                RenderJPEGAsync(msJPEG);
                await SetupMediaElementOnce();
            }
        }

        // RFC 2435 Appendix A: the JPEG standard tables in zigzag order
        private static readonly byte[] abLumaQuantizer = new byte[] {
            16, 11, 12, 14, 12, 10, 16, 14, 13, 14, 18, 17, 16, 19, 24, 40,
            26, 24, 22, 22, 24, 49, 35, 37, 29, 40, 58, 51, 61, 60, 57, 51,
            56, 55, 64, 72, 92, 78, 64, 68, 87, 69, 55, 56, 80, 109, 81, 87,
            95, 98, 103, 104, 103, 62, 77, 113, 121, 112, 100, 120, 92, 101, 103, 99 };
        private static readonly byte[] abChromaQuantizer = new byte[] {
            17, 18, 18, 24, 21, 24, 47, 26, 26, 47, 99, 66, 56, 66, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99,
            99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99, 99 };

        /// <summary>
        /// Returns 128 bytes, the scaled luma table in 0-63 and the scaled chroma table in 64-127.
        /// </summary>
        private static byte[] JPEGQuantizationTables(int iQ)
        {
            int iFactor = Math.Max(1, Math.Min(99, iQ));
            // Q is clamped to 1..99. Below 50 the scale is 5000/Q, otherwise 200 - 2Q: Q 50 gives
            // 100 (tables unchanged), Q 75 gives 50 (halved) and Q 25 gives 200 (doubled).
            int iScale = (iFactor < 50) ? 5000 / iFactor : 200 - iFactor * 2;
            byte[] abTable = new byte[128];
            for (int i = 0; i < 64; i++)
            {
                // Each entry is base × scale / 100, rounded to nearest and kept within 1..255.
                abTable[i] = (byte)Math.Max(1, Math.Min(255, (abLumaQuantizer[i] * iScale + 50) / 100));
                abTable[i + 64] = (byte)Math.Max(1, Math.Min(255, (abChromaQuantizer[i] * iScale + 50) / 100));
            }
            return (abTable);
        }

        // JPEG Annex K.3 Huffman tables: code counts per length, then the symbols of the codes shorter than 16 bits;
        // the 16-bit codes take the remaining (run, size) symbols in ascending order
        private static readonly byte[] abLumaDCBits = { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] abChromaDCBits = { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 };
        private static readonly byte[] abLumaACBits = { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d };
        private static readonly byte[] abChromaACBits = { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 };
        private static readonly byte[] abLumaACHead = { 0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0, 0x24, 0x33, 0x62, 0x72, 0x82 };
        private static readonly byte[] abChromaACHead = { 0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0, 0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1 };

        private static List<byte> ACSymbols(byte[] abHead)
        {
            // The listed symbols come first, then every (run << 4 | size) symbol for runs 0 to 15
            // and sizes 1 to 10 not already listed, run by run in ascending order.
            List<byte> listSymbol = new List<byte>(abHead);
            for (int iRun = 0; iRun < 16; iRun++)
            {
                for (int iSize = 1; iSize <= 10; iSize++)
                {
                    if (!abHead.Contains((byte)(iRun << 4 | iSize)))
                    {
                        listSymbol.Add((byte)(iRun << 4 | iSize));
                    }
                }
            }
            return (listSymbol);
        }

        /// <summary>
        /// Writes a marker segment whose length field counts its own two bytes: a 65-byte DQT
        /// payload gets length 67.
        /// </summary>
        private static void AddMarker(List<byte> listJPEG, byte bMarker, List<byte> listSegment)
        {
            listJPEG.Add(0xFF);
            listJPEG.Add(bMarker);
            listJPEG.Add((byte)((listSegment.Count + 2) >> 8));
            listJPEG.Add((byte)(listSegment.Count + 2));
            listJPEG.AddRange(listSegment);
        }

        /// <summary>
        /// RFC 2435 Appendix B MakeHeaders: SOI, DQT, DRI, SOF0, DHT and SOS
        /// </summary>
        private static List<byte> JPEGHeaders(int iType, int iWidth, int iHeight, byte[] abQTable, int iRestartInterval)
        {
            List<byte> listJPEG = new List<byte>() { 0xFF, 0xD8 };
            // One DQT segment per 64 bytes of tables, with table ids 0, 1 and so on; 128 bytes
            // give tables 0 and 1.
            for (int iTable = 0; iTable * 64 < abQTable.Length; iTable++)
            {
                List<byte> listDQT = new List<byte>() { (byte)iTable };
                listDQT.AddRange(abQTable.Skip(iTable * 64).Take(64));
                AddMarker(listJPEG, 0xDB, listDQT);
            }
            // A DRI segment is written only when the payload carried a restart interval.
            if (iRestartInterval > 0)
            {
                AddMarker(listJPEG, 0xDD, new List<byte>() { (byte)(iRestartInterval >> 8), (byte)iRestartInterval });
            }
            // Chroma uses table 1 when a second table exists, otherwise it shares table 0 with
            // luma.
            byte bChromaTable = (byte)((abQTable.Length > 64) ? 1 : 0);
            // SOF0: 8-bit precision, height, width and three components. Type 0 gives luma 2×1
            // sampling (4:2:2), any other type 2×2 (4:2:0), and both chroma components 1×1.
            AddMarker(listJPEG, 0xC0, new List<byte>() { 8, (byte)(iHeight >> 8), (byte)iHeight, (byte)(iWidth >> 8), (byte)iWidth, 3,
                0, (byte)((iType == 0) ? 0x21 : 0x22), 0, 1, 0x11, bChromaTable, 2, 0x11, bChromaTable });

            byte[][] aabBits = { abLumaDCBits, abLumaACBits, abChromaDCBits, abChromaACBits };
            // DC tables use the symbols 0 to 11; AC symbols come from ACSymbols.
            List<byte>[] alistSymbol = { Enumerable.Range(0, 12).Select(b => (byte)b).ToList(), ACSymbols(abLumaACHead),
                Enumerable.Range(0, 12).Select(b => (byte)b).ToList(), ACSymbols(abChromaACHead) };
            // Table class and id for each DHT: luma DC 0, luma AC 0, chroma DC 1, chroma AC 1.
            byte[] abClassID = { 0x00, 0x10, 0x01, 0x11 };
            for (int i = 0; i < 4; i++)
            {
                List<byte> listDHT = new List<byte>() { abClassID[i] };
                listDHT.AddRange(aabBits[i]);
                listDHT.AddRange(alistSymbol[i]);
                AddMarker(listJPEG, 0xC4, listDHT);
            }
            // SOS: three components, luma on DC/AC tables 0, both chroma components on tables 1,
            // spectral range 0 to 63 and no successive approximation.
            AddMarker(listJPEG, 0xDA, new List<byte>() { 3, 0, 0x00, 1, 0x11, 2, 0x11, 0, 63, 0 });
            return (listJPEG);
        }
    }
}
