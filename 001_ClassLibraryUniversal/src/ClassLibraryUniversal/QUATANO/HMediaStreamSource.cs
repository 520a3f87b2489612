/*
 * Feeds a media player from two in-memory queues of slices, one for video and one for audio,
 * through Windows MediaStreamSource objects. InitializeVideo and InitializeAudioAsync create the
 * sources, wire their events and record a start tick, while callers fill the public qVideoSamples
 * and qAudioSamples. On each SampleRequested the handler takes a deferral and polls its queue
 * until data arrives or bDisposed is set. It then answers with a sample from ReportVideoSample or
 * ReportAudioSample. Those two dequeue under a lock on the queue, drop or shift slices when the
 * queue runs ahead, and turn each slice's tick into a presentation time relative to that stream's
 * first slice.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;

using System.Threading.Tasks;
using PCLMellavan;
using Windows.Media.Core;
using Windows.Media.MediaProperties;

namespace ClassLibraryUniversal.QUATANO
{
    /// <summary>
    /// MediaStreamSource wrapper that feeds queued video and audio samples to the player.
    /// </summary>
    public class HMediaStreamSource
    {
        #region Fields
        public MediaStreamSource mediaStreamSource;
        public MediaStreamSource mediaStreamSourceAudio;
        public VideoEncodingProperties vep;
        /// <summary>
        /// Values from Environment.TickCount in milliseconds. iVideoRenderingDelay is the gap
        /// between InitializeVideo and the source's Starting event; ReportVideoSample subtracts it
        /// from every video timestamp.
        /// </summary>
        public int iVideoStartTickMS,iVideoRenderingStartTickMS,iVideoRenderingDelay;
        public int iAudioStartTickMS;
        bool bIDRSampleReported = false;
        /// <summary>
        /// Set once, when the first IDR slice is reported, to the number of video slices reported
        /// before it.
        /// </summary>
        public int iNonIDRCountBeforeFirstIDR = 0;

        // timestamps of the video is synchronized to this time base.
        static DateTime dtStart;
        long liTimeStampPre = 0;
        private ulong ulTimeStampPreVideo;
        private ulong ulTimeStampPreAudio;
        private int _iVideoSampleRequestCount = 0;
        private int _iAudioSampleRequestCount = 0;
        private int iVideoSampleCount = 0;
        private int iAudioSampleCount = 0;
        private int iAudioSampleTotalBytes = 0;
        
        public string sDebug="";
        /// <summary>
        /// Elapsed milliseconds since the matching Initialize call, overwritten by whichever of
        /// ReportVideoSample or ReportAudioSample ran last.
        /// </summary>
        public TimeSpan tsActual;
        private long _lStartTickVideo;
        private long _lStartTickAudio;
        public bool bDisposed = false;
        //to track time
        private long _currentTimeVideo;
        private long _currentTimeAudio;
        public int frameTime; //time for 1 frame in ms (1 sec / FPS)
        private const int _framePixelSize = 4;

        //time stamp per audio sample request
        private long _currentAudioTimeStamp;
        
        private string sWindowsVersion = "10.0";
        /// <summary>
        /// Only compared against 1: above 1, audio samples get an explicit Duration; at 1 or below
        /// they get none.
        /// </summary>
        public int iPresentationTimeDivider = 2;
        public DateTime dtLastVideoSampleReport= DateTime.Now;
        public DateTime dtLastAudioSampleReport = DateTime.Now;


        /// <summary>
        /// Subtracted from every video presentation time; grows 1 ms at a time in ReportVideoSample
        /// while video backs up, and stops growing once it reaches 10 seconds.
        /// </summary>
        public TimeSpan tsVideoTimeStampAdjustment = TimeSpan.Zero;

        public Queue<SliceData> qVideoSamples = new Queue<SliceData>();
        public Queue<SliceData> qAudioSamples = new Queue<SliceData>();

        private const int _audioBufferSize = 256;
        byte[] _audioBuffer = new byte[_audioBufferSize];
        private const int _audioStreamSize = _audioBufferSize*100;
        private int _audioStreamOffset;
        double _volume = 0.50;
        #endregion





       public async Task InitializeVideo(IMediaStreamDescriptor msd)
       {
           try
           {
               mediaStreamSource = new MediaStreamSource(msd);
               // The start position is pinned to zero because presentation times are counted from
               // the first slice, so the earliest sample is at or near zero.
               mediaStreamSource.Starting += (sender, args) =>
               {
                   args.Request.SetActualStartPosition(TimeSpan.Zero);
                   sDebug += Environment.NewLine + "Video Streaming started";
                   iVideoRenderingStartTickMS = Environment.TickCount;
                   // Example: InitializeVideo at tick 5000 and Starting at tick 5200 give a 200 ms
                   // delay, moving every video presentation time 200 ms earlier.
                   iVideoRenderingDelay = iVideoRenderingStartTickMS - iVideoStartTickMS;
               };
               mediaStreamSource.Paused += mediaStreamSource_Paused;
               mediaStreamSource.SampleRequested += mediaStreamSource_SampleRequested;
               mediaStreamSource.BufferTime = TimeSpan.Zero;//required in order for user to have control on frame timing
               mediaStreamSource.Duration = TimeSpan.Zero;
               iVideoStartTickMS = Environment.TickCount;
               // A switch with only a default branch, so the version is always fetched, replacing
               // the initial value.
               switch (sWindowsVersion)
               {
                   default:
                       sWindowsVersion = await WindowsStoreSystemInfo.GetWindowsVersionAsync();
                       break;
               }
           }
           catch (Exception ex)
           {
               Utility.LogMessageJsonExAsynch("Exception from InitializeVideo():",ex);
           }
       }


       void mediaStreamSource_Paused(MediaStreamSource sender, object args)
       {
           sDebug += Environment.NewLine + "Video stream paused";
       }

       public async Task InitializeAudioAsync(IMediaStreamDescriptor msd)
       {
           try
           {
               // Independent of the video source: its own SampleRequested handler and its own
               // start tick, iAudioStartTickMS, which is the base for tsActual in
               // ReportAudioSample.
               mediaStreamSourceAudio = new MediaStreamSource(msd);
               mediaStreamSourceAudio.Starting += (sender, args) =>
                     {
                          args.Request.SetActualStartPosition(TimeSpan.Zero);
                      };
               mediaStreamSourceAudio.SampleRequested += mediaStreamSourceAudio_SampleRequested;
               mediaStreamSourceAudio.BufferTime = TimeSpan.Zero;//required in order for user to have control on frame timing
               mediaStreamSourceAudio.Duration = TimeSpan.Zero;
               iAudioStartTickMS = Environment.TickCount;
               switch (sWindowsVersion)
               {
                   default:
                       sWindowsVersion = await WindowsStoreSystemInfo.GetWindowsVersionAsync();
                       break;
               }
           }
           catch (Exception ex)
           {
               Utility.LogMessageJsonExAsynch("Exception from InitializeVideo():", ex);
           }
       }

        public int iCurrentVideoPresentationTimeMS
        {
            // The offset is in 100-nanosecond ticks, so dividing by 10000 gives milliseconds; the
            // int cast wraps after about 24.8 days of stream time.
            get { return (int)(_currentTimeVideo / 10000); }
        }

        public int iCurrentAudioPresentationTimeMS
        {
            get { return (int)(_currentTimeAudio / 10000); }
        }

        /// <summary>
        /// Sample request for video
        /// </summary>
        /// <param name="args"></param>
        async void mediaStreamSource_SampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
        {
            try
            {
                // The name is written on every request from the descriptor's type, so any
                // non-video descriptor on this source is routed to the audio case.
                if (args.Request.StreamDescriptor is VideoStreamDescriptor)
                    args.Request.StreamDescriptor.Name = "video";
                else
                    args.Request.StreamDescriptor.Name = "audio";
                string sStreamType = args.Request.StreamDescriptor.Name;
                switch (sStreamType)
                {
                    case "video":
                        // A deferral is needed because the handler awaits; the player waits for
                        // the sample until Complete is called.
                        var defVideo = args.Request.GetDeferral();
                        uint uiSampleProgressVideo = 0;
                        args.Request.ReportSampleProgress(uiSampleProgressVideo);
                        // Holds back until two slices are queued. The loop also ends when
                        // bDisposed is set, and in that case Sample stays null, which a
                        // MediaStreamSource takes as the end of the stream.
                        while (qVideoSamples.Count < 2 && !bDisposed)
                        {
                            await Task.Delay(50);
                            // Progress is reported on every tenth 50 ms poll, about every half
                            // second, and kept in 0 to 99 so it does not reach the 100 reported on
                            // completion.
                            if ((++uiSampleProgressVideo) % 10 == 0)
                            {
                                args.Request.ReportSampleProgress(uiSampleProgressVideo % 100);//uiSampleProgressVideo: progess count(0~99) to prevent timeout
                            }
                        }
                        if (qVideoSamples.Count >= 2 )
                        {
                            args.Request.Sample = ReportVideoSample();
                        }
                        if (args.Request.Sample == null)
                        {
                            if (qVideoSamples.Count > 0 && !bDisposed)
                            {
                                Utility.LogMessageJsonAsync("args.Request.Sample is null for video.");
                            }
                        }
                        args.Request.ReportSampleProgress(100);
                        defVideo.Complete();
                        break;
                    case "audio":
                        // A deferral is taken only when the audio queue is empty; with data
                        // already queued the sample is set synchronously in the else branch.
                        if (qAudioSamples.Count < 1)
                        {
                            var defAudio = args.Request.GetDeferral();
                            uint uiSampleProgressAudio = 0;
                            args.Request.ReportSampleProgress(uiSampleProgressAudio);
                            while (qAudioSamples.Count < 1 && !bDisposed)
                            {
                                await Task.Delay(50);
                                if ((++uiSampleProgressAudio) % 10 == 0)
                                {
                                    args.Request.ReportSampleProgress(uiSampleProgressAudio % 100);//uiSampleProgressAudio: progess count(0~99) to prevent timeout
                                }
                            }

                            if (qAudioSamples.Count > 0)
                            {
                                args.Request.Sample = ReportAudioSample();
                            }
                            else
                            {
                                args.Request.Sample = null;
                            }

                            args.Request.ReportSampleProgress(100);
                            defAudio.Complete();
                        }
                        else
                        {

                            args.Request.Sample = ReportAudioSample();
                        }
                        break;
                    default:
                        Utility.LogMessageJsonAsync("Unhandled StreamDescriptor name:" + args.Request.StreamDescriptor.Name);
                        break;
                }
            }
            catch (Exception ex)
            {
               Utility.LogMessageJsonExAsynch("Exception in mediaStreamSource_SampleRequested():",ex);
            }
        }

        async void mediaStreamSourceAudio_SampleRequested(MediaStreamSource sender, MediaStreamSourceSampleRequestedEventArgs args)
        {
            // Taken before the try so that Complete runs after both success and a logged
            // exception.
            var defAudio = args.Request.GetDeferral();
            try
            {
                if (args.Request.StreamDescriptor is VideoStreamDescriptor)
                {
                    Utility.LogMessageJsonAsync("Video sample request by mediaStreamSourceAudio_SampleRequested()");
                }
                else
                {
                    uint uiSampleProgressAudio = 0;
                    // Polls every 500 ms and reports a progress value that rises by one on each
                    // poll. If bDisposed ends the loop with nothing queued, Sample is left unset.
                    while (qAudioSamples.Count == 0 && !bDisposed)
                    {
                        args.Request.ReportSampleProgress(++uiSampleProgressAudio);
                        await Task.Delay(500);

                    }
                    if (qAudioSamples.Count > 0)
                    {
                        args.Request.Sample = ReportAudioSample();
                    }
                }

            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in mediaStreamSource_SampleRequested():", ex);
            }
            defAudio.Complete();
        }

        private MediaStreamSample ReportAudioSample()
        {
            // Called only after a caller has seen the audio queue non-empty; a Dequeue on an empty
            // queue would throw and be logged by the catch, giving a null sample.
            tsActual = TimeSpan.FromMilliseconds(Environment.TickCount - iAudioStartTickMS);

            var sample = default(MediaStreamSample);
            try
            {

                SliceData sd;
                lock (qAudioSamples)
                {
                    sd = qAudioSamples.Dequeue();
                    // Skips empty slices while more remain. If the last one left is also empty,
                    // null is returned without the counters or timestamps changing.
                    while (sd.getDataSizeTotal() <= 0 && qAudioSamples.Count>0 )
                    {
                        sd = qAudioSamples.Dequeue();
                        Utility.LogMessageJsonAsync("sd.getDataSizeTotal() <= 0");
                    }
                    if (sd.getDataSizeTotal() <= 0)
                    {
                        return null;
                    }

                    if (qAudioSamples.Count > 10)
                    {
                        // Queue span in whole seconds, by integer division of 100-nanosecond
                        // ticks. Example: a span of 35,000,000 ticks gives 3, which is over 2, so
                        // the current slice is discarded for the next one unless its tick is older
                        // than the previous sample's.
                        var lQueuedSeconds = ((long)qAudioSamples.Last().uTimeStampTick - (long)sd.uTimeStampTick) / 10000000;
                        if (lQueuedSeconds > 2)
                        {
                            if (sd.uTimeStampTick < ulTimeStampPreAudio)
                            {
                                Utility.LogMessageJsonAsync("Wrong time stamp sequence");
                            }else
                               sd = qAudioSamples.Dequeue(); 
                        }
                    }
                }

                ulTimeStampPreAudio = sd.uTimeStampTick;
                int length = sd.getDataSizeTotal();
                if (length > 0)
                {
                    var uiTimeStampTick = sd.uTimeStampTick;
                    // The first non-empty audio slice becomes the time base. Example: base tick
                    // 1,000,000,000 and a slice at 1,000,200,000 give an offset of 200,000 ticks,
                    // or 20 ms.
                    if (iAudioSampleCount++ == 0)
                    {
                        _lStartTickAudio = (long)uiTimeStampTick;
                    }
                    var lCurrentTimeAudio = (long) uiTimeStampTick - _lStartTickAudio;
                    var llDebugAudio = (lCurrentTimeAudio-_currentTimeAudio)/10000;
                    _currentTimeAudio = lCurrentTimeAudio;

                    iAudioSampleTotalBytes += length;
                    var tsAudioPresentationTime = TimeSpan.FromMilliseconds(_currentTimeAudio / 10000.0);
                    if (iPresentationTimeDivider > 1)
                    {
                        // Integer arithmetic on the byte length. Example: 3840 bytes gives 1920 ×
                        // 1000 / 8000 = 240, so the sample lasts 240 ms. Lengths under 16 bytes
                        // give 0.
                        var iOnemsSample = (length / 2) * 1000 / (48000 / 6);
                        var ptsError = (float) llDebugAudio/iOnemsSample;
                        var rounded = Math.Round(ptsError);
                        sample=MediaStreamSample.CreateFromBuffer(sd.getData().AsBuffer(), tsAudioPresentationTime);
                        sample.Duration = TimeSpan.FromMilliseconds(iOnemsSample);
                        
                    }
                    else
                    {
                        sample = MediaStreamSample.CreateFromBuffer(sd.getData().AsBuffer(), tsAudioPresentationTime);
                    }

                    dtLastAudioSampleReport = System.DateTime.Now;
                }
            }
            catch (System.Exception ex)
            {
               Utility.LogMessageJsonExAsynch("Exception in ReportAudioSample:",ex);
            }
            // Counted on every call, including ones that return null.
            _iAudioSampleRequestCount++;
            return sample;
        }

        private MediaStreamSample ReportVideoSample()
        {
            tsActual = TimeSpan.FromMilliseconds(Environment.TickCount - iVideoStartTickMS);
            var sample = default(MediaStreamSample);
            try
            {
                SliceDataVideo sd;
                lock (qVideoSamples)
                {
                    sd = qVideoSamples.Dequeue() as SliceDataVideo;
                    // After the first slice, a tick more than 100 seconds away from the previous
                    // slice in either direction is replaced by the previous tick, so the
                    // presentation time does not leap.
                    if (iVideoSampleCount > 0 && Math.Abs(((long)sd.uTimeStampTick - (long)ulTimeStampPreVideo) / 10000000.0) > 100)
                    {
                        sd.uTimeStampTick = ulTimeStampPreVideo;
                    }

                    // Catch-up applies only when more than 20 slices are queued, the adjustment is
                    // still under 10 seconds, the queued span exceeds 2 whole seconds, no audio is
                    // waiting, and the slice is not older than the previous one. Each qualifying
                    // call moves later presentation times 1 ms earlier.
                    if (qVideoSamples.Count > 20 && tsVideoTimeStampAdjustment.TotalSeconds < 10)
                    {
                        var lQueuedSeconds = ((long)qVideoSamples.Last().uTimeStampTick - (long)sd.uTimeStampTick)/10000000;
                        if (lQueuedSeconds > 2 && qAudioSamples.Count == 0)
                        {
                            if (sd.uTimeStampTick < ulTimeStampPreVideo)
                            {
                                Utility.LogMessageJsonAsync("Wrong time stamp sequence");
                            }else
                                tsVideoTimeStampAdjustment += TimeSpan.FromMilliseconds(1);
                        }
                    }
                    else 
                    {
                        var iQueuedVideoSamples = qVideoSamples.Count;
                    }
                    ulTimeStampPreVideo = sd.uTimeStampTick;

                    var uiTimeStampTick = sd.uTimeStampTick;
                 
                    var _currentTimeVideoPre = _currentTimeVideo;
                    // The first video slice fixes both the tick base and the static dtStart, which
                    // is shared by every instance.
                    if (iVideoSampleCount++ == 0)
                    {
                        _lStartTickVideo = (long)uiTimeStampTick;
                        dtStart = DateTime.Now;
                    }
                    // Example: base tick 0, a slice at 5,000,000 and a 200 ms rendering delay give
                    // 5,000,000 − 2,000,000 = 3,000,000 ticks, or 300 ms. Slices that fall inside
                    // the delay are clamped to 0.
                    _currentTimeVideo = Math.Max(0, ((long)uiTimeStampTick - _lStartTickVideo - iVideoRenderingDelay * 10000L));
                    if (_currentTimeVideo < 0)
                    {
                        _currentTimeVideo = 0;
                        sDebug = "_currentTimeVideo: " + _currentTimeVideo + " sd.uTimeStampTick:" + sd.uTimeStampTick + " _lStartTickVideo" + _lStartTickVideo;
                    }
                    if (_currentTimeVideo % 10 == 0)
                    {
                        var lCurrentTimeVideoSeconds = _currentTimeVideo / 10000000;
                    }
                    dtLastVideoSampleReport = System.DateTime.Now;
                }

                // Integer division truncates to whole milliseconds before the adjustment is
                // subtracted.
                var tsVideoPresentationTime = TimeSpan.FromMilliseconds(_currentTimeVideo / 10000) - tsVideoTimeStampAdjustment;
                sample = MediaStreamSample.CreateFromBuffer(sd.getData().AsBuffer(), tsVideoPresentationTime);
                sample.Duration = TimeSpan.Zero;
                if (sample == null)
                {
                    Utility.LogMessageJsonAsync("returned MediaStreamSample is null");
                }
                // iVideoSampleCount has already been incremented for this slice, so if the first
                // IDR is the third slice, 2 is stored.
                if (!bIDRSampleReported)
                {
                    if (sd.bIDR)
                    {

                        bIDRSampleReported = true;
                        iNonIDRCountBeforeFirstIDR = iVideoSampleCount-1;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ReportVideoSample:",ex);
                sample = null;
            }

            // Counted even when an exception left the sample null.
            _iVideoSampleRequestCount++;
            return sample;
        }

        public byte[] abSPS
        {
            get;
            set;
        }

        public byte[] abPPS
        {
            get;
            set;
        }

        public int iFrameWidth
        {
            get;
            set;
        }

        public int iFrameHeight
        {
            get;
            set;
        }

        private void PrepareVideo()
        {
        }

        }

}
