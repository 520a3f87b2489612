using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PCLMellavan.NVT;

namespace PCLMellavan
{
    public enum PackeType { RTP, RTCP, RTP_Audio, RTCP_Audio }

    public enum AuthenticationMethod { NONE, BASIC, DIGEST }

    public enum VideoEncoding { H264, H265, JPEG }

    /// <summary>
    /// Portable RTSP 1.0 client core (RFC 2326); a platform subclass supplies the sockets and the media rendering through the hooks
    /// </summary>
    public abstract class RTSPDecoder : VideoDecoder
    {
        public bool bShowStatus;
        public bool bGetChannelEstablished;
        public bool bMuted;
        public string sHost;
        public string sURLBase;
        public string sguidRTSPx_sessioncookie;
        public string sPlayURL;
        public string sSession;
        public string sAudioEncodingName = String.Empty;
        public string sAudioEncodingCommonName = String.Empty;
        public DateTime dtLastSocketActivity = DateTime.Now;
        public DateTime _dtVideoStart;
        public uint _uiRTP_RTCP_PacketCount;
        public uint uireceivedPacketCount;
        public uint uiDroppedAudioPacketsCount;
        public uint _nc = 1;
        public int _iTCPDataCount;
        public int icSeq = 1;
        public int _iCurrentSocketID;
        public int iClockRateAudio;
        public ulong _ulTimeStamp = ulong.MaxValue;
        public AuthenticationMethod HTTPAuthenticationMethod = AuthenticationMethod.NONE;
        public DigestAuthenticationHeader digestAuthenticationHeaderHTTP;
        public Queue<SliceData> qVideoSamples = new Queue<SliceData>();
        public Queue<SliceData> qAudioSamples = new Queue<SliceData>();
        public Dictionary<int, int> dictNALTypeCount = new Dictionary<int, int>();
        public QueueLimitSize<long> cqVideoTimeStamp = new QueueLimitSize<long>(10);
        public QueueLimitSize<long> cqAudioTimeStamp = new QueueLimitSize<long>(10);
        public VideoEncoding videoEncoding;
        public byte[] abVPS;
        public byte[] abSPS;
        public byte[] abPPS;
        public HEAACWAVEFORMAT heaacwf;
        public WAVEFORMATEX wfx;
        public uint bitrate;
        public List<SampleGroup> listSampleGroupsVideo = new List<SampleGroup>();
        public List<SampleGroup> listSampleGroupsAudio = new List<SampleGroup>();
        public long fileSize;
        public long seekDelta;

        protected abstract void LogMessage(string sMessage);
        protected abstract void LogException(string sMessage, Exception ex);
        protected abstract string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, string sURL, string sMethod);
        protected abstract void SendRTCPReport(List<byte> listData);
        protected abstract void RenderJPEGAsync(MemoryStream msJPEG);
        protected abstract void EstablishPOSTChannel();
        protected abstract string UDP_VideoRTPPort { get; }
        protected abstract string UDP_VideoRTCPPort { get; }
        protected abstract string UDP_AudioRTPPort { get; }
        protected abstract string UDP_AudioRTCPPort { get; }
        protected abstract void InstantiateDataReceivingSocketAsync();
        protected abstract Task SendRTSPCommand(string sCommand, string sMethod);
        protected abstract Task SetupMediaElement(string sVideoEncodingName, string sAudioEncodingName, byte[] abSPS);
        protected abstract Task SetupMediaElementVideoOnly(string sVideoEncodingName, byte[] abSPS);
        protected abstract Task SetupMediaElementAudioOnlyAsync();

        protected void InitializeParams()
        {
        }

        protected string GetHTTPGetRequest()
        {
            return (String.Empty);
        }

        protected string CreateCommandString(string sCommand, string sMethod)
        {
            return (sCommand + "\r\n\r\n");
        }

        protected void ReadData(CircularByteBuffer cbbData, int iSocketID, Stream stream)
        {
        }

        protected Task ProcessData(CircularByteBuffer cbbData, List<byte> listBuffer)
        {
            return (Task.CompletedTask);
        }

        protected Task Process_RTP_RTCP_Packet(PackeType packeType, byte[] abData)
        {
            return (Task.CompletedTask);
        }
    }
}
