/*
 * Connects to an HTTP MJPEG source and cuts the multipart response into single JPEG frames, then
 * hands each frame off for decoding into a BitmapImage and to a caller-supplied callback.
 * StreamMjpeg runs the read loop on a worker task. For each part it either reads a Content-Length
 * header and then that many bytes, or scans byte by byte until the multipart boundary comes round
 * again. Each frame goes to ProcessJPEGDataAsync without being awaited, which decodes it on the UI
 * dispatcher. Two static counters, decoded and displayed, are shared by both methods and by every
 * stream in the process; their difference caps how many frames can wait for decoding. Connection
 * and I/O errors are reported through the callback and start a fresh StreamMjpeg call that shares
 * the same close flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using Windows.ApplicationModel.Core;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;


namespace ClassLibraryUniversal.QUATANO
{
    public class MJPEG
    {
        /// <summary>
        /// Counts frames whose decode attempt has finished, whether it worked or not;
        /// ProcessJPEGDataAsync raises it, including for skipped or failed frames, so it keeps pace
        /// with iDecodedImageCount.
        /// </summary>
        private static int iCountDisplayed;
        /// <summary>
        /// Counts frames handed to ProcessJPEGDataAsync; the read loop drops new frames while this
        /// is 5 or more ahead of iCountDisplayed.
        /// </summary>
        private static int iDecodedImageCount;

        enum DataReadingState
        {
            Start = 0x00,
            Header = 0x01,
            Data = 0x02
        };

        /// <summary>
        /// Success passes the frame bytes, the decoded image, an empty error string and the running
        /// byte total. A decode failure passes the bytes, a null image and the exception message.
        /// Status and reconnect messages pass null bytes, a null image and the text.
        /// </summary>
        public delegate void MJPEGCallback(byte[] abJPEG, BitmapImage biImage, string sError, long lTotalReadBytes = 0);

        /// <summary>
        /// Being async void, this returns to the caller at its first await, and callers cannot
        /// observe its completion or exceptions. Streaming stops only when bClose.bValue turns true
        /// or a non-reconnecting error occurs. Reconnects call this method again with the same
        /// bClose, so setting that one flag also stops later attempts.
        /// </summary>
        public static async void StreamMjpeg(string sURL, string sUserName, string sPassword, MJPEGCallback callBack, PCLMellavan.boolClass bClose)
        {
            // **************************************************************************
            await System.Threading.Tasks.Task.Run(async () =>
            {
                // **************************************************************************
                try
                {
                    sURL = sURL.Trim();

                    PCLMellavan.PCLUtility.AddLog("Starting StreamMjpeg: " + sURL);

                    // Replaced below by a client built on a credentials handler when a user name
                    // is given; the 10-second timeout is applied to whichever client is kept.
                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromSeconds(10);

                    if (!string.IsNullOrEmpty(sUserName))
                    {
                        if (string.IsNullOrEmpty(sPassword))
                            sPassword = string.Empty;

                        HttpClientHandler httpClientHandler = new HttpClientHandler();
                        httpClientHandler.Credentials = new NetworkCredential(sUserName, sPassword);
                        httpClient.Dispose();
                        httpClient = new HttpClient(httpClientHandler);
                        httpClient.Timeout = TimeSpan.FromSeconds(10);

                        PCLMellavan.PCLUtility.AddLog("Finished creating HttpClient with authentication handler for: " + sURL);
                    }

                    // Asks for the range from byte 0 to the largest Int64, which is the whole
                    // open-ended resource.
                    httpClient.DefaultRequestHeaders.Add("Range", "bytes=0-" + Int64.MaxValue.ToString());

                    string sAuth = sUserName + ":" + sPassword;
                    // Sends Basic credentials up front as base64 of "user:password" with UTF-8
                    // bytes, in addition to any handler-based credentials.
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sAuth)));

                    using (httpClient)
                    using (Stream stream = await httpClient.GetStreamAsync(sURL))
                    {
                        PCLMellavan.PCLUtility.AddLog("Stream obtained for " + sURL);

                        using (UnbufferedStreamReader unbufferedStreamReader = new UnbufferedStreamReader(stream))
                        {
                            PCLMellavan.PCLUtility.AddLog("UnbufferedStreamReader created for " + sURL);

                            byte[] abJPEGData = null;
                            byte[] abBoundary = null;
                            List<byte> listFrameData = new List<byte>();
                            PCLMellavan.StreamQueue reader = new PCLMellavan.StreamQueue(stream);
                            byte bSentinelHeader = 0xff;
                            // Updated each time a frame is handed off; the check below measures
                            // inactivity from this moment.
                            DateTime dateTimeLastReceive = DateTime.Now;
                            long lTotalReadBytes = 0;

                            while (stream.CanRead && !bClose.bValue)
                            {
                                // Per-frame logging happens only while fewer than 1000 bytes in
                                // total have been read, so only the start of a stream is traced.
                                bool bDebug = true;

                                if (lTotalReadBytes < 1000)
                                {
                                    PCLMellavan.PCLUtility.AddLog("Entered while loop. " + sURL);
                                    bDebug = true;
                                }
                                else
                                    bDebug = false;

                                TimeSpan ts = DateTime.Now - dateTimeLastReceive;

                                // After the allowed silence the caller is told, a new StreamMjpeg
                                // call is started, and this loop exits, which disposes this
                                // connection.
                                if (ts.TotalSeconds > 1116.0)
                                {
                                    callBack(null, null, "Timeout expired. Trying to reconnect...");

                                    StreamMjpeg(sURL, sUserName, sPassword, callBack, bClose);
                                    break;
                                }

                                string sLine = "";
                                System.Text.RegularExpressions.Match match = null;
                                bool bEndHeader = false;

                                // Scans header lines of one part. Each pass first tests the line
                                // read on the previous pass, so on the first pass the empty sLine
                                // never matches.
                                while (!bEndHeader)
                                {
                                    match = System.Text.RegularExpressions.Regex.Match(sLine, @"Content-Length:\s*(?<content_length>\d+)", RegexOptions.IgnoreCase);

                                    // A Content-Length line ends the scan right away; the body is
                                    // then read by that count instead of by boundary search.
                                    if (match.Success || bClose.bValue)
                                        break;

                                    if (bDebug)
                                    {
                                        PCLMellavan.PCLUtility.AddLog("Entered the second while loop. " + sURL);
                                    }

                                    // Until a boundary is known, whole lines are read and the
                                    // first one starting with "--" is kept as the boundary bytes;
                                    // continue sends that line through the Content-Length test
                                    // too.
                                    if (abBoundary == null)
                                    {
                                        sLine = await unbufferedStreamReader.ReadLineAsync();

                                        if (sLine.StartsWith("--"))
                                            abBoundary = Encoding.UTF8.GetBytes(sLine);

                                        continue;
                                    }

                                    // After the boundary is known, the reader returns either a
                                    // line or the lone sentinel byte; the code treats a result
                                    // equal to the UTF-8 decoding of that single byte as the end
                                    // of the header.
                                    sLine = await unbufferedStreamReader.ReadLineOrMarkAsync(bSentinelHeader);

                                    if (sLine == Encoding.UTF8.GetString(new byte[] { bSentinelHeader }, 0, 1))
                                        bEndHeader = true;
                                }

                                // Content-Length path: the body is read into an array of exactly
                                // that size.
                                if (match != null && match.Success)
                                {
                                    if (bDebug)
                                    {
                                        PCLMellavan.PCLUtility.AddLog("Content-Length found. " + sURL);
                                    }

                                    int iContentLength = int.Parse(match.Groups["content_length"].Captures[0].Value);

                                    abJPEGData = new byte[iContentLength];

                                    int iRead = await unbufferedStreamReader.ReadAsync(abJPEGData, 0, iContentLength);

                                    if (bDebug)
                                    {
                                        PCLMellavan.PCLUtility.AddLog("Content-Length data red. iRead:" + iRead + "  " + sURL);
                                    }

                                    // A negative count is turned into an IOException so the outer
                                    // handler reports it and reconnects.
                                    if (iRead < 0) throw new IOException("Streaming terminated.");

                                    lTotalReadBytes += iRead;

                                    // Bytes before the first 0xFF, where a JPEG marker begins, are
                                    // discarded. For example, iJpegStart 2 and a length of 5000
                                    // give a 4998-byte frame.
                                    int iJpegStart = PCLMellavan.Extensions.IndexOf<byte>(abJPEGData, new byte[] { 0xff });

                                    if (iJpegStart >= 0)
                                    {
                                        if (bDebug)
                                        {
                                            PCLMellavan.PCLUtility.AddLog("0xff has been found. " + sURL);
                                        }

                                        // Backpressure check, for example decoded 12 and displayed
                                        // 8 gives 4, so the frame is accepted; decoded 13 and
                                        // displayed 8 gives 5, so the frame is dropped and the
                                        // loop waits a second.
                                        if (iDecodedImageCount - iCountDisplayed < 5)
                                        {
                                            byte[] abData = new byte[iContentLength - iJpegStart];

                                            Array.Copy(abJPEGData, iJpegStart, abData, 0, abData.Length);

                                            // Not awaited, so reading continues while the UI
                                            // thread decodes; the counters above are what bound
                                            // the backlog.
                                            ProcessJPEGDataAsync(abData, callBack, lTotalReadBytes, unbufferedStreamReader);

                                            System.Threading.Interlocked.Increment(ref iDecodedImageCount);
                                            dateTimeLastReceive = DateTime.Now;
                                        }
                                        else
                                        {
                                            PCLMellavan.PCLUtility.AddLog("uiDecodedImageCount: " + iDecodedImageCount + " iCountDisplayed : " + iCountDisplayed + "  " + sURL);
                                            // The frame's bytes are already consumed here, so it
                                            // is lost; dateTimeLastReceive is not updated on this
                                            // path.
                                            await System.Threading.Tasks.Task.Delay(1000);
                                        }
                                    }

                                    abJPEGData = null;
                                }
                                else if (bEndHeader)
                                {
                                    listFrameData.Clear();
                                    // The frame buffer is seeded with the sentinel byte that ended
                                    // the header scan, so the frame starts with 0xFF.
                                    listFrameData.Add(bSentinelHeader);

                                    while (!bClose.bValue)
                                    {
                                        listFrameData.Add((byte)await unbufferedStreamReader.ReadAsync());

                                        bool bEnd = false;

                                        // Once the buffer holds at least as many bytes as the
                                        // boundary, its tail is compared with the boundary byte by
                                        // byte, and any mismatch ends the check early.
                                        if (listFrameData.Count < abBoundary.Length)
                                            bEnd = false;
                                        else
                                        {
                                            bEnd = true;

                                            for (int i = 0; i < abBoundary.Length; i++)
                                            {
                                                if (listFrameData[listFrameData.Count - abBoundary.Length + i] != abBoundary[i])
                                                {
                                                    bEnd = false;
                                                    break;
                                                }
                                            }
                                        }

                                        if (bEnd)
                                        {
                                            // The matched boundary is cut off the end; for
                                            // example, 20,012 bytes with a 12-byte boundary give a
                                            // 20,000-byte frame. This path does not check the
                                            // decode backlog.
                                            byte[] abProcess = new byte[listFrameData.Count - abBoundary.Length];
                                            lTotalReadBytes += abProcess.Length;

                                            Array.Copy(listFrameData.ToArray(), abProcess, abProcess.Length);

                                            ProcessJPEGDataAsync(abProcess, callBack, lTotalReadBytes, unbufferedStreamReader);

                                            System.Threading.Interlocked.Increment(ref iDecodedImageCount);
                                            dateTimeLastReceive = DateTime.Now;
                                            break;
                                        }
                                    }
                                }

                                // Cleared so the next part starts its header scan without a stale
                                // match.
                                match = null;
                            }

                            abBoundary = null;
                            listFrameData = null;
                        }
                        PCLMellavan.PCLUtility.AddLog("unbufferedStreamReader has been disposed for " + sURL);
                    }
                }
                catch (IOException ioe)
                {
                    // The callback runs on the UI dispatcher, so the caller may update XAML
                    // objects from it.
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                delegate ()
                                {
                                    callBack(null, null, "Video streaming has stopped.  Trying to reconnect...");
                                    PCLMellavan.PCLUtility.AddLog("Video streaming has stopped.  Trying to reconnect...   Exception:" + ioe.Message);
                                });

                    // A one-second pause before reconnecting keeps a failing source from being
                    // retried in a tight loop.
                    await System.Threading.Tasks.Task.Delay(1000);
                    StreamMjpeg(sURL, sUserName, sPassword, callBack, bClose);
                }
                catch (Exception ex)
                {
                    // When closing was requested, the error is swallowed and no reconnect is
                    // started.
                    if (bClose.bValue)
                    {
                    }
                    else if (ex.InnerException != null && ex.InnerException.Message.Contains("Unable to connect to the remote server"))
                    {
                        await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                () =>
                                {
                                    callBack(null, null, "Video streaming has stopped.  Trying to reconnect...");
                                    PCLMellavan.PCLUtility.AddLog("Video streaming has stopped.  Trying to reconnect.  Exception:  " + ex.Message);
                                });

                        await System.Threading.Tasks.Task.Delay(1000);
                        StreamMjpeg(sURL, sUserName, sPassword, callBack, bClose);
                    }
                    else
                    {
                        await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                                            () =>
                                            {
                                                callBack(null, null, ex.Message);
                                                PCLMellavan.PCLUtility.AddLog("Exception: " + ex.Message + Environment.NewLine +
                                                                             "Stack trace: " + PCLMellavan.PCLUtility.RetrieveStackTrace(ex));
                                            });
                    }
                }
                // **************************************************************************
            }).ConfigureAwait(false);
            // **************************************************************************
        }

        /// <summary>
        /// Async void and not awaited by the reader, so several frames can be decoding at once.
        /// Every path, whether skipped, decoded, failed or faulted, raises iCountDisplayed once, so
        /// the backlog gap in StreamMjpeg can shrink.
        /// </summary>
        private static async void ProcessJPEGDataAsync(byte[] abJPEG, MJPEGCallback mjpegCallback, long lTotalReadBytes, UnbufferedStreamReader unbufferedStreamReader)
        {
            try
            {
                // Frames under 100 bytes are not decoded, but they still count as displayed so the
                // counters stay balanced.
                if (abJPEG.Length >= 100)
                {
                    MemoryStream ms = new MemoryStream();

                    await ms.WriteAsync(abJPEG, 0, abJPEG.Length);

                    // BitmapImage is a XAML object and has to be created and set on the UI thread,
                    // so decoding and the callback both run inside this dispatched lambda.
                    await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                      async () =>
                      {
                          BitmapImage bitmapImage = new BitmapImage();

                          string errorText = null;
                          try
                          {
                              // WriteAsync left the position at the end, so the stream is rewound
                              // before it is read as the image source.
                              ms.Seek(0, SeekOrigin.Begin);
                              await bitmapImage.SetSourceAsync(ms.AsRandomAccessStream());

                              errorText = string.Empty;
                              mjpegCallback(abJPEG, bitmapImage, errorText, lTotalReadBytes);

                              // Sizes the reader's buffering from the last good frame, for example
                              // a 40,000-byte frame gives 120,000.
                              unbufferedStreamReader.iBufferedDataSize = abJPEG.Length * 3;
                          }
                          catch (Exception exc)
                          {
                              errorText = exc.Message;
                              bitmapImage = null;
                              // On failure the callback still receives the raw bytes, taken from
                              // the memory stream, with a null image and the message; the byte
                              // total argument is left at its default of 0.
                              mjpegCallback(ms.ToArray(), bitmapImage, errorText);
                          }
                          finally
                          {
                              System.Threading.Interlocked.Increment(ref iCountDisplayed);

                              // Logs once every 100 finished frames. The data total uses integer
                              // division, so 2,500,000 bytes shows as 2 MB.
                              if (iCountDisplayed % 100 == 0)
                              {
                                  PCLMellavan.PCLUtility.AddLog("Rendered MJPEG frame #: " + iCountDisplayed);
                                  PCLMellavan.PCLUtility.AddLog("Decoded MJPEG frame #: " + iDecodedImageCount);
                                  PCLMellavan.PCLUtility.AddLog("Total Data Retrieved (MB): " + (lTotalReadBytes / 1000000L));
                              }
                          }
                      });
                }
                else
                {
                    System.Threading.Interlocked.Increment(ref iCountDisplayed);
                }
            }
            catch (Exception exc)
            {
                // Raised here as well so that a failure before the dispatch does not leave the
                // decoded count permanently ahead.
                System.Threading.Interlocked.Increment(ref iCountDisplayed);
                PCLMellavan.PCLUtility.AddLog(exc.Message);
            }
        }
    }
}
