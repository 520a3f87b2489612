/*
 * Stores a localized out-of-memory message in sCaptureError, turns bStreamingOn off, waits three
 * seconds, then turns it back on.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

using static ClassLibraryUniversal.XRUtils;

namespace WinIPCamera
{
    public sealed partial class Main : Page, INotifyPropertyChanged
    {
        private async void EndStreamingInternal()
        {
            sCaptureError = GetString("out_of_memory_during_jpeg_transcoding_win_ip_camera_requires_about_100_mb_memory_for_streaming_video_") +
                GetString("win_ip_camera_has_stopped_streaming_to_free_some_memory_and_will_try_to_restart_");
            bStreamingOn = false;
            // Being async void, the method returns to its caller at this await, so bStreamingOn
            // stays false for the full 3000 ms, and callers cannot await the restart.
            await Task.Delay(3000);
            bStreamingOn = true;
        }
    }
}
