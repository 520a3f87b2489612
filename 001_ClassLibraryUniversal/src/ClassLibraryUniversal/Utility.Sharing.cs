/*
 * Builds feedback sharing content for the system share pane, tests Internet reachability by
 * opening a TCP socket, and walks the boxes of an MP4 file to read its media data frames. The
 * sharing method swaps handlers on the shared field tehDataRequested. The first share request gets
 * a feedback email body, and the next one gets a link to the app. The connection check goes
 * through a URL helper and reports failures either as a dialog or as debug output. The MP4 walker
 * reads boxes in file order until it reaches the media data box.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PCLMellavan;
using Nito.AsyncEx;
using System.Diagnostics;
using Windows.Storage;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using Windows.UI.Popups;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        public static void PresentSharingUI(string sAdFreeLicenseStatusKey, string seMailAddress)
        {
            using StreamReader streamReader = new StreamReader(GetStreamFromResourceFile("ClassLibraryUniversal.Assets.Feedback.html", typeof(Utility)));
            string sBody = streamReader.ReadToEnd();

            // Removing the handler last stored in the field before adding a new one keeps repeated
            // calls from stacking several handlers on the same view.
            DataTransferManager.GetForCurrentView().DataRequested -= tehDataRequested;
            DataTransferManager.GetForCurrentView().DataRequested += tehDataRequested = (sender, e) =>
            {
                // The handler unregisters itself on its first run, so the feedback content is
                // supplied once and the HTML body is only prefixed once.
                sender.DataRequested -= tehDataRequested;
                DataRequest request = e.Request;
                request.Data.Properties.Title = "Feedback for " + Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                // When no address is given, a fixed default address is used in the body's "send
                // to" line.
                if (String.IsNullOrEmpty(seMailAddress))
                {
                    seMailAddress = "support@feedback.example";
                }
                sBody = "Please send to: " + seMailAddress + System.Environment.NewLine + "<hr>" + System.Environment.NewLine + sBody;
                request.Data.Properties.Description = "Please email to support@feedback.example";

                // From https://code.msdn.microsoft.com/windowsapps/Share-a-link-from-your-aa51079f/view/SourceCode
                request.Data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(sBody));

                // Share source is optional.  You can customize this or remove it.
                request.Data.Properties.ApplicationName = Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                request.Data.Properties.ContentSourceApplicationLink = Utility.GetAppUri();

                // Only after the feedback request is handled does a second one-shot handler get
                // registered, so the next share request shares a web link to the app instead of
                // feedback.
                sender.DataRequested += tehDataRequested = (dtm, dre) =>
                {
                    dtm.DataRequested -= tehDataRequested;
                    request = dre.Request;
                    request.Data.Properties.Title = Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                    request.Data.Properties.Description = "I'd like to share this app with you.";
                    request.Data.Properties.ApplicationName = Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                    request.Data.Properties.ContentSourceApplicationLink = Utility.GetAppUri();
                    request.Data.SetWebLink(Utility.GetAppUri());
                };
            };
        }

        public static async Task<Tuple<bool, string>> GetInternetConnectionErrorMessageAsync(string sAuthority = "google.com")
        {
            try
            {
                return await ValidateURLAsync("http://" + sAuthority);
            }
            catch (Exception e)
            {
                // Handle unexpected exception
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        public static async Task<Tuple<bool, string>> ValidateURLAsync(String sURL)
        {
            try
            {
                // A URL without a scheme makes this constructor throw; the catch below turns that
                // into a false result with the exception message.
                Uri uri = new Uri(sURL);

                using Windows.Networking.Sockets.StreamSocket streamSocket = new Windows.Networking.Sockets.StreamSocket();

                // An invalid port return number is fine.
                await streamSocket.ConnectAsync(new Windows.Networking.HostName(uri.Host), uri.Port.ToString());
                // Success means only that a TCP connection to the host and port opened; no HTTP
                // request is sent.
                return new Tuple<bool, string>(true, null);
            }
            catch (Exception e)
            {
                // Handle unexpected exception
                return new Tuple<bool, string>(false, e.Message);
            }
        }

        public static async Task<bool> IsInternetConnected(bool bAlertErrorIfDisconnected, int iInternetConnectionErrorType)
        {
            var result = await GetInternetConnectionErrorMessageAsync();
            if (!result.Item1)
            {
                // Only error type 0 can show a dialog, and only if alerting is requested; any
                // other type writes the message to debug output and ignores the alert flag.
                if( iInternetConnectionErrorType == 0 )
                {
                    if (bAlertErrorIfDisconnected)
                    {
                        await new MessageDialog("No connection detected.  Please check to see whether this device is connected to the Internet before trying again.").ShowAsync();
                    }
                }
                else
                {
                    Debug.Write("IsInternetConnected failed, ErrorMessage = [" + result.Item2 + "]");
                }
                return false;
            }
            return true;
        }

        // https://software.intel.com/en-us/blogs/2014/12/12/rtsp-client-for-android-part-3

        public static async Task ExtractVideoFrameSizesAsync(
            RTSPDecoder rtspDecoder,
            StorageFile sfVideoFile)
        {
            using (Stream inputStream = await sfVideoFile.OpenStreamForReadAsync())
            {
                PCLBinaryReader pclbr = new PCLBinaryReader(inputStream);


                // The first box is read as the file type box only when it actually is one.
                MP4Box ftypBox = await pclbr.GetCurrentBoxAsync();
                FileTypeBox ftyp = null;
                if (ftypBox is FileTypeBox)
                {
                    ftyp = (FileTypeBox)ftypBox;
                    ftyp.ReadBox(pclbr);
                }
                MP4Box box;
                while ((box = await pclbr.GetCurrentBoxAsync()) != null)
                {
                    // The box type is compared case-insensitively as a substring, so any type
                    // containing "mdat" matches.
                    if (box.GetBoxType().ToLower().Contains("mdat"))
                    {
                        box.ReadBox(pclbr);
                        // The decoder's size and seek offset are taken from the media data box
                        // after that box's header has been read.
                        rtspDecoder.fileSize = box.GetBoxSize();
                        rtspDecoder.seekDelta = box.GetOffSetInsideTheContainer();

                        MediaDataBox mdatBox = (MediaDataBox)box;


                        uint iFrames = 0;
                        // Frame boxes are read in list order through the same reader, so each read
                        // continues from the stream position where the previous one stopped.
                        while (iFrames < mdatBox.frameByteArray.Count)
                        {
                            MP4Box frameBox = mdatBox.frameByteArray[(int)iFrames];
                            iFrames++;

                            frameBox.ReadBox(pclbr);
                        }
                        // Scanning stops after the first media data box; any boxes after it are
                        // never read.
                        break;
                    }
                    else
                    {
                        // Boxes other than media data are still read so that the reader moves past
                        // them to the next box.
                        box.ReadBox(pclbr);
                    }
                }
            }
        }
   }
}
