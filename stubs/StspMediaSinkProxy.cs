// Stand-in for StspMediaSinkProxy, the media sink of Microsoft's "Real-time communication" sample
// (Microsoft.Samples.SimpleCommunication, a native C++/CX WinRT component), in the fork this app calls:
// InitializeAsync(audio, video, callback), GetVideoFrameJPEG, GetAudioData, StopStreaming, Dispose.
// The native sink can't be had or built here; this plain stand-in has no frames
// and no audio to hand out (GetVideoFrameJPEG returns null, GetAudioData an empty array), as a sink before
// its first sample. Only the members the app calls.
using System;
using System.Threading.Tasks;
using Windows.Foundation.Collections;
using Windows.Media;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Microsoft.Samples.SimpleCommunication
{
    public delegate void SampleCallback(byte[] pData, int iSize);

    public sealed class StspMediaSinkProxy : IDisposable
    {
        public Task<IMediaExtension> InitializeAsync(IMediaEncodingProperties audio, IMediaEncodingProperties video, SampleCallback sampleCallback)
        {
            return (Task.FromResult<IMediaExtension>(new SinkExtension()));
        }

        public InMemoryRandomAccessStream GetVideoFrameJPEG(uint uiWidth, uint uiHeight)
        {
            return (null);
        }

        public byte[] GetAudioData()
        {
            return (new byte[0]);
        }

        public void StopStreaming()
        {
        }

        public void Dispose()
        {
        }

        sealed partial class SinkExtension : IMediaExtension
        {
            public void SetProperties(IPropertySet configuration)
            {
            }
        }
    }
}
