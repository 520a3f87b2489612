/*
 * Shows an MJPEG stream in a XAML Image. StartDecoding gives MJPEG.StreamMjpeg a callback that
 * runs for each frame. The callback stores the frame bytes and records success or failure on the
 * first frame. It shows the frame unless paused and refreshes the data and frame rates from time
 * to time. ShowStatus sends status text to the main view's dispatcher, and LogSummary logs the
 * shown-frame count and the last render time.
 */
using PCLMellavan;
using System;
using System.Net.Http;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace ClassLibraryUniversal.QUATANO
{
	public class MJPEGDecoder : VideoDecoder
	{
		DateTime _dtLastFrameRendered = DateTime.Now;
		private const int MAX_BUFFER_SIZE = 32768;
		private int _iFrameCount;
		public Image img { get; set; }

		public MJPEGDecoder()
			: base()
		{
		}
		int iImageSizePre = 0;

		protected override async void ShowStatus(string sStatus, bool bLog = true)
		{
			// Runs on the main view's dispatcher, so the status setter is called there; a logging
			// exception is caught and logged, not rethrown.
			await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(
				Windows.UI.Core.CoreDispatcherPriority.Normal,
				new Windows.UI.Core.DispatchedHandler(() =>
				{
					if (null != StatusPropertySetter)
					{
						StatusPropertySetter(sStatus);
					}
					if (bLog)
						try
						{
							PCLUtility.AddLog(sStatus);
						}
						catch (Exception ex) { Utility.LogMessageJsonExAsynch(
							"Exception in ShowStatus:", ex); }
				}));
		}

		public override void StartDecoding()
		{
			int iDataReadCount = 0;
			int iStart = Environment.TickCount;
			PCLUtility.AddLog("MJPEG decoder is starting.  URL: " + sURL);
			MJPEG.StreamMjpeg(sURL, sUserName, sPassword, (abData, biNew, sError, lTotalReadBytes) =>
			{//Capture callback
				this.abJPEG = abData;
				if (null == biNew)
				{
					// Only the first callback sets bVideoPlayStarted, so a later error keeps the
					// earlier outcome but still pushes the stored failure text.
					if (!this.bVideoPlayStarted.HasValue)
					{
						this.bVideoPlayStarted = false;
						this.sVideoFailureInformation = "MJPEG error: " + sError;
					}
					if (null != this.StatusPropertySetter)
					{
						this.StatusPropertySetter(this.sVideoFailureInformation);
					}
					return;
				}
				if (!this.bVideoPlayStarted.HasValue)
				{
					this.bVideoPlayStarted = true;
					this.iWidth = biNew.PixelWidth;
					this.iHeight = biNew.PixelHeight;
				}

				try
				{
					if (!this.bPause.bValue)
					{
						this.img.Source = biNew;
						ShowStatus("", false);
						_iFrameCount++;
						_dtLastFrameRendered = DateTime.Now;
					}
					// Runs every tenth frame, paused or not. Rates use time since StartDecoding:
					// 2,000,000 bytes in 4000 ms gives 4 Mbit/s, scaled to 4.12, and 40 shown
					// frames give 10 fps.
					if (++iDataReadCount % 10 == 0)
					{
						int iMSElapse = Environment.TickCount - iStart;
						fDataRateMbits = lTotalReadBytes * 8L * 1000.0F / iMSElapse;//bits per seconds;
						fDataRateMbits /= 1.0e6F;//to Mbits
						fDataRateMbits *= 1.03F;//adjust to average ethernet speed
						fFrameRate = _iFrameCount * 1000.0F / iMSElapse;//frames per second
					}
				}
				catch (Exception ex)
				{
					iImageSizePre /= 2;
					string sMsg = ex.Message;
					Utility.LogMessageJsonExAsynch("Exception in rendering an MJPEG frame:", ex);
				}
			},
						bCallerDisposed);
		}

		public override void LogSummary()
		{
			PCLUtility.AddLog("Total number of frames:" + _iFrameCount);
			PCLUtility.AddLog("Last time of JPEG rendering:" + _dtLastFrameRendered);
		}
	}
}
