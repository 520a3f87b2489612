using System;

namespace PCLMellavan
{
    /// <summary>
    /// WAVEFORMATEX: the format of a PCM or compressed audio stream
    /// </summary>
    public class WAVEFORMATEX
    {
        public UInt16 FormatTag { get; set; }
        public UInt16 Channels { get; set; }
        public UInt32 SamplesPerSec { get; set; }
        public UInt32 AvgBytesPerSec { get; set; }
        public UInt16 BlockAlign { get; set; }
        public UInt16 BitsPerSample { get; set; }
        public UInt16 Size { get; set; }
    }

    /// <summary>
    /// HEAACWAVEINFO: WAVEFORMATEX followed by the AAC payload description
    /// </summary>
    public class HEAACWAVEINFO
    {
        public WAVEFORMATEX wfx = new WAVEFORMATEX();
        /// <summary>0: raw AAC (the RTP AU payload), 1: ADTS, 2: ADIF, 3: LOAS</summary>
        public UInt16 wPayloadType { get; set; }
        public UInt16 wAudioProfileLevelIndication { get; set; }
        public UInt16 wStructType { get; set; }
    }

    /// <summary>
    /// HEAACWAVEFORMAT: HEAACWAVEINFO followed by the AudioSpecificConfig (ISO 14496-3 1.6.2.1)
    /// </summary>
    public class HEAACWAVEFORMAT
    {
        public HEAACWAVEINFO wfInfo = new HEAACWAVEINFO();
        public byte[] baAudioSpecificConfig;
    }
}
