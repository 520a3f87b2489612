/*
 * Drives the RTSP client decoder without a network. A subclass replaces its platform hooks with
 * ones that record what was asked, so each test feeds in server text or RTP/RTCP packets and then
 * reads the decoder's fields and queues. The tests follow the requests from DESCRIBE through a
 * SETUP per track to PLAY, over interleaved TCP and over UDP, and digest authentication with RFC
 * 2617's example. They also cover depacketising H.264, H.265, JPEG, G.711 and AAC payloads, and
 * the receiver report sent back for a sender report. Rtp builds the packets and Response builds
 * the server's answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using PCLMellavan;
using PCLMellavan.NVT;
using Xunit;

namespace Tests
{
    /// <summary>
    /// RTSPDecoder with its platform hooks recording what the base asks for
    /// </summary>
    internal class RTSPDecoderUnderTest : RTSPDecoder
    {
        /// <summary>
        /// Each request the decoder would send, as the full text CreateCommandString builds; index
        /// 0 is the first command sent through SendAsync.
        /// </summary>
        public List<string> listSent = new List<string>();
        /// <summary>
        /// RTCP packets the decoder would send, recorded instead of going out on a socket.
        /// </summary>
        public List<List<byte>> listRTCP = new List<List<byte>>();
        /// <summary>
        /// Status, log and exception text, so tests can look for messages such as the
        /// authentication failure.
        /// </summary>
        public List<string> listStatus = new List<string>();
        public List<MemoryStream> listJPEG = new List<MemoryStream>();
        /// <summary>
        /// Counts calls to InstantiateDataReceivingSocketAsync, which the decoder makes when it
        /// reconnects its receiving side.
        /// </summary>
        public int iReconnectCount;
        /// <summary>
        /// Counts calls to any of the three media setup hooks, whichever one the decoder chooses
        /// for the tracks it has.
        /// </summary>
        public int iSetupMediaCount;
        /// <summary>
        /// The buffer and list live as long as the decoder, so every ReceiveAsync hands ProcessData
        /// the same instances.
        /// </summary>
        private CircularByteBuffer cbbData = new CircularByteBuffer(65536);
        private List<byte> listBuffer = new List<byte>();

        public override void StartDecoding() { }
        public override void LogSummary() { }
        protected override void ShowStatus(string sStatus, bool bLog = true) { listStatus.Add(sStatus); }
        protected override void LogMessage(string sMessage) { listStatus.Add(sMessage); }
        protected override void LogException(string sMessage, Exception ex) { listStatus.Add(sMessage + ex); }
        protected override void SendRTCPReport(List<byte> listData) { listRTCP.Add(listData); }
        protected override void RenderJPEGAsync(MemoryStream msJPEG) { listJPEG.Add(msJPEG); }
        protected override void EstablishPOSTChannel() { }
        protected override string UDP_VideoRTPPort { get { return ("50000"); } }
        protected override string UDP_VideoRTCPPort { get { return ("50001"); } }
        protected override string UDP_AudioRTPPort { get { return ("50002"); } }
        protected override string UDP_AudioRTCPPort { get { return ("50003"); } }
        protected override void InstantiateDataReceivingSocketAsync() { iReconnectCount++; }
        /// <summary>
        /// Records the request instead of writing it and returns a completed task, so awaiting it
        /// finishes at once.
        /// </summary>
        protected override Task SendRTSPCommand(string sCommand, string sMethod)
        {
            listSent.Add(CreateCommandString(sCommand, sMethod));
            return (Task.CompletedTask);
        }
        protected override Task SetupMediaElement(string sVideoEncodingName, string sAudioEncodingName, byte[] abSPS) { iSetupMediaCount++; return (Task.CompletedTask); }
        protected override Task SetupMediaElementVideoOnly(string sVideoEncodingName, byte[] abSPS) { iSetupMediaCount++; return (Task.CompletedTask); }
        protected override Task SetupMediaElementAudioOnlyAsync() { iSetupMediaCount++; return (Task.CompletedTask); }

        /// <summary>
        /// RFC 2617 digest with the cnonce of the RFC's example
        /// </summary>
        protected override string DigestAuthHeader(string sUser, string sPwd, DigestAuthenticationHeader dah, uint nc, string sURI, string sMethod)
        {
            // Lower-case hex MD5, because the response is compared against the RFC's lower-case
            // value.
            Func<string, string> md5 = s => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLower();
            // The nonce count as eight hex digits: 1 becomes 00000001.
            string sNC = nc.ToString("x8");
            // HA1 is MD5 of user:realm:password and HA2 is MD5 of method:uri; the response is MD5
            // of HA1:nonce:nc:cnonce:qop:HA2 with the fixed cnonce 0a4f113b. The RFC computes its
            // response with qop auth, so the asserted value matches only when dah.qop holds auth.
            string sResponse = md5(md5(sUser + ":" + dah.realm + ":" + sPwd) + ":" + dah.nonce + ":" + sNC + ":0a4f113b:" + dah.qop + ":" + md5(sMethod + ":" + sURI));
            return ("Authorization: Digest username=\"" + sUser + "\", uri=\"" + sURI + "\", nc=" + sNC + ", response=\"" + sResponse + "\", opaque=\"" + dah.opaque + "\"");
        }

        public Task SendAsync(string sCommand, string sMethod) { return (SendRTSPCommand(sCommand, sMethod)); }
        public string HTTPGetRequest() { return (GetHTTPGetRequest()); }
        public Task PacketAsync(PacketType packetType, byte[] abData) { return (Process_RTP_RTCP_Packet(packetType, abData)); }
        public void Reconnect() { InitializeParams(); }

        /// <summary>
        /// Latin1 maps each char to one byte, so binary interleaved data written as a string
        /// reaches the decoder unchanged.
        /// </summary>
        public async Task ReceiveAsync(string sData)
        {
            await cbbData.WriteFromStreamAsync(new MemoryStream(Encoding.Latin1.GetBytes(sData)));
            await ProcessData(cbbData, listBuffer);
        }
    }

    public class RTSPDecoderTests
    {
        /// <summary>
        /// Builds a 200 OK reply with the given CSeq; Content-Length, counted in UTF-8 bytes, is
        /// added only for a non-empty body, and a blank line always separates headers from body.
        /// </summary>
        private static string Response(int iCSeq, string sHeaders, string sBody = "")
        {
            return ("RTSP/1.0 200 OK\r\nCSeq: " + iCSeq + "\r\n" + sHeaders + (sBody.Length > 0 ? "Content-Length: " + Encoding.UTF8.GetByteCount(sBody) + "\r\n" : "") + "\r\n" + sBody);
        }

        /// <summary>
        /// 12-byte RTP header: 0x80 is version 2 with no padding, extension or CSRCs, and byte 1 is
        /// the payload type, into which callers OR 0x80 to set the marker bit. The sequence number,
        /// the timestamp and a constant SSRC follow big-endian, then the payload.
        /// </summary>
        internal static byte[] Rtp(int iPayloadType, ushort usSeq, uint uiTimeStamp, params byte[] abPayload)
        {
            byte[] abPacket = new byte[12 + abPayload.Length];
            abPacket[0] = 0x80;
            abPacket[1] = (byte)iPayloadType;
            abPacket[2] = (byte)(usSeq >> 8);
            abPacket[3] = (byte)usSeq;
            PCLUtility.GetByteArrayBigEndian(uiTimeStamp).CopyTo(abPacket, 4);
            PCLUtility.GetByteArrayBigEndian(0x11223344u).CopyTo(abPacket, 8);
            abPayload.CopyTo(abPacket, 12);
            return (abPacket);
        }

        [Fact]
        public async Task Describe_GivesParameterSets_ThenSetupPerTrack_ThenPlay()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.transportProtocol = TransportProtocol.TCP_INTERLEAVED;
            decoder.sURL = decoder.sURLBase = "rtsp://127.0.0.1:554/live";
            // icSeq++ puts the current CSeq, 1, in the DESCRIBE and leaves 2 for the first SETUP;
            // this command has no closing blank line, but the built request gains one, as checked
            // on listSent[1].
            await decoder.SendAsync("DESCRIBE rtsp://127.0.0.1:554/live RTSP/1.0\r\nCSeq: " + decoder.icSeq++ + "\r\nAccept: application/sdp", "DESCRIBE");
            string sSDP = "v=0\r\no=- 1 1 IN IP4 127.0.0.1\r\ns=live\r\na=control:*\r\n"
                + "m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1;profile-level-id=42001e;sprop-parameter-sets=Z0IAHqtAUB7I,aM48gA==\r\na=control:trackID=1\r\n"
                + "m=audio 0 RTP/AVP 97\r\nb=AS:64\r\na=rtpmap:97 mpeg4-generic/16000/1\r\na=fmtp:97 streamtype=5;mode=AAC-hbr;config=1408;sizelength=13;indexlength=3;indexdeltalength=3\r\na=control:trackID=2\r\n";

            // Content-Base ends in a slash, so track controls are appended to it as
            // .../live/trackID=1, and PLAY later goes to the Content-Base itself.
            await decoder.ReceiveAsync(Response(1, "Content-Base: rtsp://127.0.0.1:554/live/\r\nContent-Type: application/sdp\r\n", sSDP));

            Assert.Equal(Convert.FromBase64String("Z0IAHqtAUB7I"), decoder.abSPS);
            Assert.Equal(new byte[] { 0x68, 0xCE, 0x3C, 0x80 }, decoder.abPPS);
            Assert.Equal(VideoEncoding.H264, decoder.videoEncoding);
            Assert.Equal("AAC", decoder.sAudioEncodingCommonName);
            // config=1408 in the fmtp is read as the hex bytes 0x14 0x08, and b=AS:64 gives the
            // bitrate in kbit/s, hence 64000.
            Assert.Equal(new byte[] { 0x14, 0x08 }, decoder.heaacwf.baAudioSpecificConfig);
            Assert.Equal(16000u, decoder.heaacwf.wfInfo.wfx.SamplesPerSec);
            Assert.Equal(16000, decoder.iClockRateAudio);
            Assert.Equal(64000u, decoder.bitrate);
            // Over interleaved TCP the video track takes channels 0-1 and, below, the audio track
            // takes 2-3.
            Assert.StartsWith("SETUP rtsp://127.0.0.1:554/live/trackID=1 RTSP/1.0\r\nCSeq: 2\r\nTransport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n", decoder.listSent[1]);
            Assert.EndsWith("\r\n\r\n", decoder.listSent[1]);

            // The session id is kept without its ;timeout parameter and repeated on later
            // requests.
            await decoder.ReceiveAsync(Response(2, "Session: 6B8B4567;timeout=30\r\nTransport: RTP/AVP/TCP;unicast;interleaved=0-1\r\n"));
            Assert.Equal("6B8B4567", decoder.sSession);
            Assert.StartsWith("SETUP rtsp://127.0.0.1:554/live/trackID=2 RTSP/1.0\r\nCSeq: 3\r\nTransport: RTP/AVP/TCP;unicast;interleaved=2-3\r\nSession: 6B8B4567\r\n", decoder.listSent[2]);

            // The answer to the second SETUP and an interleaved RTP packet on channel 0 arrive in one read
            string sInterleaved = "$\0\0\u000E" + Encoding.Latin1.GetString(Rtp(96, 1, 1000, 0x09, 0xF0));
            // The frame is $, channel 0, then a big-endian length of 14: the 12-byte RTP header
            // plus two payload bytes. The decoder must split it from the RTSP reply in the same
            // read, so PLAY goes out and one video sample is queued.
            await decoder.ReceiveAsync(Response(3, "Session: 6B8B4567\r\n") + sInterleaved);
            Assert.StartsWith("PLAY rtsp://127.0.0.1:554/live/ RTSP/1.0\r\nCSeq: 4\r\nRange: npt=0.000-\r\nSession: 6B8B4567\r\n", decoder.listSent[3]);
            Assert.Equal("6B8B4567", decoder.sSession);
            Assert.Single(decoder.qVideoSamples);

            // The player is set up at the first key frame, before any audio has come; the first audio then sets up the audio player
            await decoder.PacketAsync(PacketType.RTP, Rtp(96 | 0x80, 2, 4000, 0x65, 0x88));
            Assert.Equal(1, decoder.iSetupMediaCount);
            // AAC payload: an AU-headers-length of 16 bits, one AU header whose 13-bit size is
            // 0x0010 >> 3 = 2, then the two AU bytes.
            await decoder.PacketAsync(PacketType.RTP_Audio, Rtp(97, 1, 0, 0x00, 0x10, 0x00, 0x10, 0xA1, 0xA2));
            await decoder.PacketAsync(PacketType.RTP_Audio, Rtp(97, 2, 1024, 0x00, 0x10, 0x00, 0x10, 0xA1, 0xA2));
            Assert.Equal(2, decoder.iSetupMediaCount);
        }

        [Fact]
        public async Task Describe_H265AndStaticG711_SetupOverUDPPorts()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.transportProtocol = TransportProtocol.UDP;
            decoder.sURLBase = "rtsp://127.0.0.1/h265";
            await decoder.SendAsync("DESCRIBE rtsp://127.0.0.1/h265 RTSP/1.0\r\nCSeq: " + decoder.icSeq++, "DESCRIBE");
            // Payload type 0 is static PCMU at 8000 Hz under RFC 3551, so the audio track needs no
            // rtpmap; the sprop values here are separated by a semicolon and a space.
            string sSDP = "v=0\r\nm=video 0 RTP/AVP 98\r\na=rtpmap:98 H265/90000\r\na=fmtp:98 sprop-vps=QAEMAf//; sprop-sps=QgEBAWA=; sprop-pps=RAHA\r\na=control:rtsp://127.0.0.1/h265/video\r\n"
                + "m=audio 0 RTP/AVP 0\r\na=control:audio\r\n";

            await decoder.ReceiveAsync(Response(1, "", sSDP));

            Assert.Equal(VideoEncoding.H265, decoder.videoEncoding);
            Assert.Equal(new byte[] { 0x40, 0x01, 0x0C, 0x01, 0xFF, 0xFF }, decoder.abVPS);
            Assert.Equal(new byte[] { 0x42, 0x01, 0x01, 0x01, 0x60 }, decoder.abSPS);
            Assert.Equal(new byte[] { 0x44, 0x01, 0xC0 }, decoder.abPPS);
            Assert.Equal("G.711 PCMU", decoder.sAudioEncodingName);
            Assert.Equal(8000u, decoder.wfx.SamplesPerSec);
            // With UDP transport the Transport header carries the client ports from the overridden
            // port properties: 50000-50001 for video, 50002-50003 for audio.
            Assert.StartsWith("SETUP rtsp://127.0.0.1/h265/video RTSP/1.0\r\nCSeq: 2\r\nTransport: RTP/AVP;unicast;client_port=50000-50001\r\n", decoder.listSent[1]);
            await decoder.ReceiveAsync(Response(2, "Session: 42\r\n"));
            // The video control is an absolute URL and is used as given, while the relative audio
            // control is joined to sURLBase with a slash.
            Assert.StartsWith("SETUP rtsp://127.0.0.1/h265/audio RTSP/1.0\r\nCSeq: 3\r\nTransport: RTP/AVP;unicast;client_port=50002-50003\r\n", decoder.listSent[2]);
        }

        [Fact]
        public async Task DigestChallenge_GivesRFC2617Response_RetriesOnce()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.transportProtocol = TransportProtocol.HTTPPOST;
            decoder.sUserName = "Mufasa";
            decoder.sPassword = "Circle Of Life";
            decoder.sVideoStreamPath = "/dir/index.html";
            // The credentials, path and challenge are those of RFC 2617's example, so the computed
            // response can be checked against the RFC's value.
            string sChallenge = "WWW-Authenticate: Digest realm=\"testrealm@host.com\", qop=\"auth,auth-int\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"\r\n";

            // The GET half of the tunnel is refused: reconnect, and the new GET carries the RFC 2617 example answer
            await decoder.ReceiveAsync("HTTP/1.0 401 Unauthorized\r\n" + sChallenge + "\r\n");
            // The 401 leads to one reconnect request and records digest as the method for the next
            // GET.
            Assert.Equal(1, decoder.iReconnectCount);
            Assert.Equal(AuthenticationMethod.DIGEST, decoder.HTTPAuthenticationMethod);
            string sGet = decoder.HTTPGetRequest();
            Assert.StartsWith("GET /dir/index.html HTTP/1.0\r\n", sGet);
            Assert.Contains("x-sessioncookie: " + decoder.sguidRTSPx_sessioncookie + "\r\n", sGet);
            Assert.Contains("nc=00000001, response=\"6629fae49393a05397450978507c4ef1\", opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"\r\n", sGet);

            // An RTSP 401 to a request sent without credentials: sent again once, with a new CSeq; a second 401 ends it
            decoder.HTTPAuthenticationMethod = AuthenticationMethod.NONE;
            await decoder.SendAsync("DESCRIBE rtsp://127.0.0.1/dir/index.html RTSP/1.0\r\nCSeq: 7", "DESCRIBE");
            Assert.DoesNotContain("Authorization", decoder.listSent[0]);
            await decoder.ReceiveAsync("RTSP/1.0 401 Unauthorized\r\nCSeq: 7\r\n" + sChallenge + "\r\n");
            Assert.Equal(2, decoder.listSent.Count);
            Assert.StartsWith("DESCRIBE rtsp://127.0.0.1/dir/index.html RTSP/1.0\r\nCSeq: 1\r\nAuthorization: Digest username=\"Mufasa\", uri=\"rtsp://127.0.0.1/dir/index.html\"", decoder.listSent[1]);
            // This 401 answers a request that already carried credentials, so nothing more is sent
            // and the failure text lands in the status list.
            await decoder.ReceiveAsync("RTSP/1.0 401 Unauthorized\r\nCSeq: 1\r\n" + sChallenge + "\r\n");
            Assert.Equal(2, decoder.listSent.Count);
            Assert.Contains("Authentication failed. Please check the user name and password.", decoder.listStatus);
        }

        [Fact]
        public async Task H264_StapA_FuA_GiveNALSamples_LostFragmentDropsNAL_RTCPAnswered()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.videoEncoding = VideoEncoding.H264;

            // STAP-A (NAL type 24 in 0x78) holding two NALs, each after a 16-bit size: a 4-byte
            // SPS (0x67) and a 2-byte PPS (0x68). Its timestamp, 90000, becomes the zero of the
            // video clock.
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 1, 90000, 0x78, 0, 4, 0x67, 0x42, 0, 0x1E, 0, 2, 0x68, 0xCE));
            // FU-A (type 28 in 0x7C): FU header 0x85 is the start bit plus type 5, 0x05 marks a
            // middle fragment and 0x45 the end bit. The NAL is therefore incomplete until packet
            // 4, and only the SPS and PPS are queued at the check below.
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 2, 93000, 0x7C, 0x85, 1, 2));
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 3, 93000, 0x7C, 0x05, 3, 4));
            Assert.Equal(2, decoder.qVideoSamples.Count);
            await decoder.PacketAsync(PacketType.RTP, Rtp(96 | 0x80, 4, 93000, 0x7C, 0x45, 5));

            SliceDataVideo[] asd = decoder.qVideoSamples.Cast<SliceDataVideo>().ToArray();
            Assert.Equal(3, asd.Length);
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0, 0x1E }, asd[0].getData());
            Assert.Equal(new byte[] { 0x67, 0x42, 0, 0x1E }, decoder.abSPS);
            Assert.Equal(new byte[] { 0x68, 0xCE }, decoder.abPPS);
            // The rebuilt NAL header takes the F and NRI bits of the FU indicator (0x7C & 0xE0 =
            // 0x60) and type 5, giving 0x65. The fragments' payloads follow in order, behind a
            // four-byte start code.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 1, 2, 3, 4, 5 }, asd[2].getData());
            Assert.True(asd[2].bIDR);
            Assert.False(asd[0].bIDR);
            Assert.Equal(0UL, asd[0].uTimeStampTick);
            // 3000 ticks at 90 kHz after the first packet, in 100-ns units: 3000 × 10000000 /
            // 90000 = 333333.
            Assert.Equal(3000UL * 10000000 / 90000, asd[2].uTimeStampTick);
            Assert.Equal(1, decoder.iSetupMediaCount);

            // Packet 6 is lost: the fragments around it make no NAL
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 5, 96000, 0x7C, 0x81, 1));
            await decoder.PacketAsync(PacketType.RTP, Rtp(96 | 0x80, 7, 96000, 0x7C, 0x41, 3));
            Assert.Equal(3, decoder.qVideoSamples.Count);
            // The next NAL closes the recorded IDR with the 6000-tick (66666 us) step to it
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 8, 99000, 0x41, 9));
            Assert.Equal(66666u, decoder.listSampleGroupsVideo.Last().uiDeltaTime);
            Assert.Same(asd[2], decoder.listSampleGroupsVideo.Last().listSamples.Last());

            // Sender report: answered with a receiver report for the stream
            byte[] abSR = new byte[28];
            // 0x80, then packet type 200 and a length of 6 words (28 bytes in all), SSRC AABBCCDD,
            // then the 64-bit NTP timestamp 1..8; the rest stays zero.
            new byte[] { 0x80, 200, 0, 6, 0xAA, 0xBB, 0xCC, 0xDD, 1, 2, 3, 4, 5, 6, 7, 8 }.CopyTo(abSR, 0);
            await decoder.PacketAsync(PacketType.RTCP, abSR);
            List<byte> listRR = Assert.Single(decoder.listRTCP);
            // One report block (count 1 in 0x81), type 201 and length 7, so (7 + 1) × 4 = 32
            // bytes: 8 bytes of header and reporter SSRC, then the 24-byte block about the
            // sender's SSRC.
            Assert.Equal(32, listRR.Count);
            Assert.Equal(new byte[] { 0x81, 201, 0, 7 }, listRR.Take(4));
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, listRR.Skip(8).Take(4));
            Assert.Equal(new byte[] { 0, 0, 1 }, listRR.Skip(13).Take(3));                        // cumulative lost
            Assert.Equal(new byte[] { 0, 0, 0, 8 }, listRR.Skip(16).Take(4));                     // highest sequence
            // LSR is the middle 32 bits of the sender's NTP timestamp, bytes 3 to 6 of 1..8.
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, listRR.Skip(24).Take(4));                     // LSR

            // A new session counts its video time from its own first packet, as the audio does
            decoder.Reconnect();
            // The queue is cleared here so that Single below sees only the new packet.
            decoder.qVideoSamples.Clear();
            await decoder.PacketAsync(PacketType.RTP, Rtp(96, 1, 500000, 0x41, 9));
            Assert.Equal(0UL, decoder.qVideoSamples.Cast<SliceDataVideo>().Single().uTimeStampTick);
        }

        [Fact]
        public async Task H265_FU_GivesNALWithRebuiltHeader()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.videoEncoding = VideoEncoding.H265;

            // H.265 FU: payload header 0x62 0x01 is NAL type 49, FU header 0x93 is the start bit
            // plus type 19, and 0x53 below is the end bit plus type 19.
            await decoder.PacketAsync(PacketType.RTP, Rtp(98, 1, 0, 0x62, 0x01, 0x93, 0xAF, 0x01));
            await decoder.PacketAsync(PacketType.RTP, Rtp(98 | 0x80, 2, 0, 0x62, 0x01, 0x53, 0x02));

            SliceDataVideo sd = (SliceDataVideo)Assert.Single(decoder.qVideoSamples);
            // The two-byte header is rebuilt with type 19, (0x62 & 0x81) | (19 << 1) = 0x26, then
            // 0x01, followed by 0xAF 0x01 and 0x02.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x26, 0x01, 0xAF, 0x01, 0x02 }, sd.getData());
            Assert.True(sd.bIDR);
            Assert.Equal(1, decoder.dictNALTypeCount[19]);
        }

        [Fact]
        public async Task RtpJpeg_FragmentsGiveOneJFIFFrame()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.videoEncoding = VideoEncoding.JPEG;

            // RFC 2435 main header: fragment offset, type 1 (4:2:0), Q 50 (the standard tables), 64x48
            await decoder.PacketAsync(PacketType.RTP, Rtp(26, 1, 0, 0, 0, 0, 0, 1, 50, 8, 6, 0x11, 0x22));
            await decoder.PacketAsync(PacketType.RTP, Rtp(26 | 0x80, 2, 0, 0, 0, 0, 2, 1, 50, 8, 6, 0x33));

            byte[] abJPEG = Assert.Single(decoder.listJPEG).ToArray();
            Dictionary<byte, List<byte[]>> dictSegment = new Dictionary<byte, List<byte[]>>();
            // Walks the marker segments from just past SOI. Each length is big-endian and counts
            // its own two bytes, so the body is length - 2 and the next marker lies 2 + length
            // further on. The walk stops after SOS (0xDA), leaving i at the scan data.
            int i = 2;
            byte bMarker;
            do
            {
                bMarker = abJPEG[i + 1];
                int iLength = abJPEG[i + 2] << 8 | abJPEG[i + 3];
                dictSegment.TryAdd(bMarker, new List<byte[]>());
                dictSegment[bMarker].Add(abJPEG.Skip(i + 4).Take(iLength - 2).ToArray());
                i += 2 + iLength;
            }
            while (bMarker != 0xDA);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, abJPEG.Take(2));
            Assert.Equal(new byte[] { 0, 16, 11, 12, 14 }, dictSegment[0xDB][0].Take(5));
            Assert.Equal(new byte[] { 1, 17, 18, 18, 24 }, dictSegment[0xDB][1].Take(5));
            // SOF0 body: precision 8, height 48, width 64 and three components, the first with id
            // 0, sampling 0x22 (2×2, which 4:2:0 needs) and quantisation table 0.
            Assert.Equal(new byte[] { 8, 0, 48, 0, 64, 3, 0, 0x22, 0 }, dictSegment[0xC0][0].Take(9));
            // Each Huffman table: as many symbols as its code counts say, none twice
            Assert.Equal(new int[] { 12, 162, 12, 162 }, dictSegment[0xC4].Select(ab => ab.Length - 17));
            Assert.All(dictSegment[0xC4], ab => Assert.Equal(ab.Skip(1).Take(16).Sum(b => b), ab.Skip(17).Distinct().Count()));
            // The scan data is the fragments' payloads in offset order, closed by EOI.
            Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0xFF, 0xD9 }, abJPEG.Skip(i).ToArray());
        }

        [Theory]
        [InlineData("G.711 PCMU", "G.711 \u00B5-law")]
        [InlineData("G.711 PCMA", "G.711 A-law")]
        public async Task G711_DecodedToPCM16Samples(string sEncodingName, string sCommonName)
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.sAudioEncodingName = sEncodingName;
            decoder.sAudioEncodingCommonName = sCommonName;
            decoder.iClockRateAudio = 8000;
            byte[] abG711 = new byte[] { 0xFF, 0x7F, 0x80, 0x00, 0xD5 };

            // The first timestamp, 1000, becomes the audio clock's zero; the second, 160 ticks
            // later at 8000 Hz, lands at 160 × 10000000 / 8000 = 200000 in 100-ns units.
            await decoder.PacketAsync(PacketType.RTP_Audio, Rtp(0, 1, 1000, abG711));
            await decoder.PacketAsync(PacketType.RTP_Audio, Rtp(0, 2, 1160, abG711));

            SliceData[] asd = decoder.qAudioSamples.ToArray();
            Assert.Equal(2, asd.Length);
            // Each G.711 byte becomes one 16-bit sample in BitConverter's byte order, so five
            // bytes give ten.
            byte[] abExpected = abG711.SelectMany(b => BitConverter.GetBytes(sEncodingName.EndsWith("PCMU") ? G711.DecodeG711MuLawByte(b) : G711.DecodeG711ALawByte(b))).ToArray();
            Assert.Equal(abExpected, asd[1].getData());
            Assert.Equal(160UL * 10000000 / 8000, asd[1].uTimeStampTick);
        }

        [Fact]
        public async Task AAC_AUHeaders_SplitAccessUnits()
        {
            RTSPDecoderUnderTest decoder = new RTSPDecoderUnderTest();
            decoder.sAudioEncodingCommonName = "AAC";
            decoder.iClockRateAudio = 16000;

            // AU-headers-length 32 bits: AU sizes 2 and 3 (13-bit size, 3-bit index)
            await decoder.PacketAsync(PacketType.RTP_Audio, Rtp(97, 1, 0, 0x00, 0x20, 0x00, 0x10, 0x00, 0x18, 0xA1, 0xA2, 0xB1, 0xB2, 0xB3));

            SliceData[] asd = decoder.qAudioSamples.ToArray();
            Assert.Equal(2, asd.Length);
            Assert.Equal(new byte[] { 0xA1, 0xA2 }, asd[0].getData());
            Assert.Equal(new byte[] { 0xB1, 0xB2, 0xB3 }, asd[1].getData());
            // The second AU is placed one AAC frame of 1024 samples after the first: 1024 ×
            // 10000000 / 16000 = 640000.
            Assert.Equal(1024UL * 10000000 / 16000, asd[1].uTimeStampTick);
        }
    }
}
