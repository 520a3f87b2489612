using System;

namespace PCLMellavan
{
    /// <summary>
    /// WAVEFORMATEX: the format of a PCM or compressed audio stream (the members the players read)
    /// </summary>
    public class WAVEFORMATEX
    {
        public UInt16 Channels { get; set; }
        public UInt32 SamplesPerSec { get; set; }
        public UInt32 AvgBytesPerSec { get; set; }
        public UInt16 BitsPerSample { get; set; }
    }

    /// <summary>
    /// HEAACWAVEINFO: WAVEFORMATEX followed by the AAC payload description
    /// </summary>
    public class HEAACWAVEINFO
    {
        public WAVEFORMATEX wfx = new WAVEFORMATEX();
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
