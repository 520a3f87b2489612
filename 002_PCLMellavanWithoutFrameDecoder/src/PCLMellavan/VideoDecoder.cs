using System;
using System.Linq;
using System.Resources;

namespace PCLMellavan
{
    /// <summary>
    /// Implement a video decoder that turns a source data stream or file into JPEG frame stream
    /// </summary>
    public abstract class VideoDecoder
    {

        /// <summary>
        /// A shared boolClass, so a flag set by the caller is seen here without reassigning the
        /// field.
        /// </summary>
        public boolClass bCallerDisposed;

        /// <summary>
        /// Delegate fields start as null and must be checked before invoking.
        /// </summary>
        public Action<String> StatusPropertySetter;
        /// <summary>
        /// Update the audio volume using a value between (and including) 0 and 1
        /// </summary>
        public Action<float> UpdateAudioVolume;

        /// <summary>
        /// Holds null, true or false, so readers must handle null before taking the value.
        /// </summary>
        public Nullable<Boolean> bVideoPlayStarted;

        public TransportProtocol transportProtocol;

        public byte[] abJPEG = null;

        /// <summary>
        /// IP address for the stream
        /// </summary>
        public String sIPAddress = null;

        public String sURL { get; set; }

        public String sVideoStreamPath { get; set; }

        public String sUserName { get; set; }

        public String sPassword { get; set; }

        /// <summary>
        /// Held by reference, so pause changes made through another holder are seen directly.
        /// </summary>
        public PCLMellavan.boolClass bPause { get; set; }

        public int iWidth { get; set; }

        public int iHeight { get; set; }

        public float fDataRateMbits { get; set; }
        public float fFrameRate { get; set; }

        /// <summary>
        /// Video decoding would signal some critical information when the video can not be decoded properly and information can not be displayed. 
        /// This string is the key to read that information
        /// </summary>
        public String sVideoFailureInformation = String.Empty;

        /// <summary>
        /// Current message from the decoder: error message or status message
        /// </summary>
        public String sMessage = String.Empty;

        /// <summary>
        /// Each concrete decoder supplies these three members; ShowStatus logs unless bLog is
        /// passed false.
        /// </summary>
        public abstract void StartDecoding();
        /// <summary>
        /// Speicific video decoder should be able to output a log string about this object
        /// .NET destructor hierarchy: http://stackoverflow.com/questions/1548527/destructor-hierarchy-in-c-sharp
        /// </summary>
        /// <returns></returns>
        public abstract void LogSummary();
        /// <summary>
        /// Show the status report from the decoder. 
        /// Can be used to update d UI, and console
        /// </summary>
        /// <param name="sStatus"></param>
        protected abstract void ShowStatus(String sStatus, Boolean bLog = true);


    }
}
