/*
 * Static helpers for a Windows Runtime XAML app. They cover visual-tree search by tag, existence
 * checks in storage folders, reading embedded resources, local-settings cleanup, a tile-update log
 * kept as one string setting, share-UI email composition, page transitions, AES encryption with a
 * padded string key, authority URL checks, host-name listing and unhandled-exception reporting.
 * EmailText and EmailFeedback share the tehDataRequested field with DataTransferManager's
 * DataRequested event. Each removes the last stored handler, subscribes a new one and shows the
 * share UI, and the handler unsubscribes itself when the request arrives. Many helpers catch
 * exceptions and log them through LogMessageJsonExAsynch instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.Storage;
using Nito.AsyncEx;
using Windows.UI.Popups;
using System.Net.Http;
using System.Net;
using System.ComponentModel;
using Windows.Storage.AccessCache;
using Newtonsoft.Json;
using Windows.System;
using System.Xml.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using Windows.Security.Credentials;
using PCLMellavan;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography;
using System.Text.RegularExpressions;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.Networking.Connectivity;
using Windows.ApplicationModel.DataTransfer;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        private static List<string> listLoggedMessages = null;
        private static string sLoggedMessagesFileName = "LoggedMessages.xml";
        // It looks like if there are concurrency among xmlserializer and reading from the same file(Loggedmessages.xml) presumably by
        // various tasks on the same thread, exceptions occur. Thus we need to separate the locks
        private static AsyncLock alLogMessage = new AsyncLock();
        private static AsyncLock alLogFile = new AsyncLock();
        private static int iLogFileAccessingCount = 0;
        private static int iLogFileAccessCountTotal = 0;
        private static Windows.Foundation.IAsyncOperation<IUICommand> asyncCommandMessageBox = null;
        // The share handler subscribed last: each call that shares removes it before subscribing its own, and each handler removes itself once it has run
        private static Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs> tehDataRequested = null;

        /// <summary>
        /// Getting the public IP address
        /// http://stackoverflow.com/questions/3253701/get-public-external-ip-address
        /// </summary>
        /// <returns></returns>
        public static async Task<string> GetPublicIP()
        {
            // Fails fast with a general Exception before any network call when no connection is
            // reported, so callers must be ready to catch it.
            if (!HasInternetConnection())
            {
                throw new Exception("An Internet connection is required for validating authority.  To view the last retrived announcements, please launch the Settings App and navigate to it.");
            }

            // Returns whatever RetrieveWebPageAsync yields for the page; no address is parsed out
            // of it here.
            return await RetrieveWebPageAsync("http://whatismyipaddress.com/", null, null);

        }
        /// <summary>
        /// Depth-first search that returns the first FrameworkElement whose Tag equals tag. Each
        /// child is tested before its subtree is searched, and the next sibling is tried only when
        /// that subtree found nothing. cParent itself is never tested, and tag must not be null
        /// because tag.Equals is called on it.
        /// </summary>
        public static FrameworkElement FindElementByTagExhaustive(FrameworkElement cParent, object tag)
        {
            FrameworkElement feReturn = null;
            for (int iChildCnt = 0; iChildCnt < VisualTreeHelper.GetChildrenCount(cParent); iChildCnt++)
            {
                var child = VisualTreeHelper.GetChild(cParent, iChildCnt);
                // Children that are not FrameworkElements are skipped together with all of their
                // descendants.
                if (child is FrameworkElement)
                {

                    // Uses tag's Equals, so a boxed int 3 matches a Tag of 3 but not a Tag of "3".
                    if (tag.Equals((child as FrameworkElement).Tag))
                    {
                        feReturn = child as FrameworkElement;
                    }
                    else
                    {
                        feReturn = FindElementByTagExhaustive(child as FrameworkElement, tag);

                    }
                    // Stops at the first hit; otherwise feReturn stays null and is overwritten by
                    // the next child's result.
                    if (feReturn != null)
                    {
                        break;
                    }


                }



            }

            return feReturn;

        }
        /// <summary>
        /// True only when an item of that name exists directly in sf and is a file, so a folder
        /// with that name yields false. A null or empty name returns false without touching
        /// storage, and any storage exception also becomes false.
        /// </summary>
        public static async Task<bool> DoesFileExistAsync(StorageFolder sf, string sFileName)
        {
            if (string.IsNullOrEmpty(sFileName))
            {
                return false;
            }

            try
            {
                var item = await sf.TryGetItemAsync(sFileName);
                return item != null && item.IsOfType(StorageItemTypes.File);
            }
            catch (Exception ex)
            {
                // Don't need to ShowMessage as the caller may need to find the file several times in a row, which will result in a lot of message boxes

                return false;
            }
        }
        /// <summary>
        /// Mirrors DoesFileExistAsync but accepts only folders, so a file of that name yields
        /// false.
        /// </summary>
        public static async Task<bool> DoesFolderExistAsync(StorageFolder sf, string sFolderName)
        {
            if (string.IsNullOrEmpty(sFolderName))
            {
                return false;
            }


            try
            {
                var aItem = await sf.TryGetItemAsync(sFolderName);
                return aItem != null && aItem.IsOfType(StorageItemTypes.Folder);
            }
            catch (Exception ex)
            {
                // ShowMessageAsync may not be appriated because this function may need to be called several times in a row on different folders down the line

                return false;
            }
        }

        /// <summary>
        /// Matches manifest resource names of typeCalling's assembly by case-insensitive substring,
        /// and the first match in array order wins. For example, "feedback.html" would match
        /// "ClassLibraryUniversal.Assets.Feedback.html". A null resourceName throws when ToLower is
        /// called on it.
        /// </summary>
        public static Stream GetStreamFromResourceFile(string resourceName, Type typeCalling)
        {
            try
            {
                Assembly assembly = typeCalling.GetTypeInfo().Assembly;
                var resources = assembly.GetManifestResourceNames();
                for (int i = 0; i < resources.Length; i++)
                {
                    // It is strange that I still can get exact resource name with trimming and also camel case sensitivity (ditto)
                    if (resources[i].ToLower().Contains(resourceName.ToLower()))
                    {
                        return assembly.GetManifestResourceStream(resources[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            // When nothing matches, callers get an empty stream rather than null, so a reader over
            // it yields an empty string.
            return Stream.Null;
        }
        #region AppSettings
       
        private static PCLMellavan.boolClass bLocalSettingsLock = new boolClass(false); // Just an object so that we can do some locking with it


        public static void CleanSettingsContaining(string s)
        {
            try
            {
                var settings = ApplicationData.Current.LocalSettings;
                // The keys are copied with ToList before any removal so the Values collection is
                // not changed while it is being enumerated. Contains is an ordinal, case-sensitive
                // match, so an empty s matches every key and clears every local setting.
                foreach (var key in settings.Values.Select(x => x.Key).Where(k => k.Contains(s)).ToList())
                {
                    settings.Values.Remove(key);
                }
            }
            catch (Exception ex)
            {

                // A null s throws inside the loop and ends up here as a logged exception, not a
                // crash.
                LogMessageJsonExAsynch("Exception in CleanSettingsContaining():", ex);
            }
        }
        #endregion


        public static void ClearTileUpdateLog()
        {
            // Resets the setting to an empty string instead of removing the key.
            Utility.SetSettingValue("TileUpdateLog", string.Empty);
        }
        public static void AddTileUpdateLog(string sMessage)
        {

            try
            {
                // Builds on the stored text, so the log grows with every call until
                // ClearTileUpdateLog runs. For example, the message "ok" appends a newline, the
                // current time, ":" and a newline, then "ok" and a newline.
                string sTileUpdateLog = GetOrSetDefaultSettingValue<string>("TileUpdateLog", string.Empty);

                sTileUpdateLog += Environment.NewLine + DateTime.Now;
                sTileUpdateLog += ":" + Environment.NewLine;
                sTileUpdateLog += sMessage + Environment.NewLine;

                SetSettingValue("TileUpdateLog", sTileUpdateLog);
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in AddTileUpdateLog():", ex);


            }


        }
        /// <summary>
        /// Returns the whole accumulated log text, or an empty string when nothing was stored.
        /// </summary>
        public static string GetTileUpdateLog()
        {

            return GetOrSetDefaultSettingValue<string>("TileUpdateLog", string.Empty);


        }

        /// <summary>
        /// Composes a share request whose properties are filled in only when the share UI asks for
        /// data, not at call time. The body is set only when sBodyText is not null. Bodies longer
        /// than 30000 characters get a guarded SetText, and a null sSubject is passed straight to
        /// Title.
        /// </summary>
        public static void EmailText(string sAdFreeLicenseStatusKey, bool bDebugging = false, string seMailAddress = null, string sSubject = null, string sBodyText = null)
        {
            try
            {
                int iEmailBodySizeThreshold = 30000;
                // get the Share dialog manager
                // https://msdn.microsoft.com/en-us/library/windows/apps/xaml/windows.applicationmodel.datatransfer.datatransfermanager.aspx
                DataTransferManager dataTransferManager = DataTransferManager.GetForCurrentView();

                // Dropping the handler stored by an earlier call, even one that never received a
                // request, keeps that handler from also answering this share.
                dataTransferManager.DataRequested -= tehDataRequested;
                // The assignment inside += stores this lambda in the field, so the -= inside it
                // removes exactly this handler.
                dataTransferManager.DataRequested += tehDataRequested = new Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>((sender, e) =>
                {
                    // Unsubscribing first means a later, unrelated share elsewhere in the app is
                    // not answered with this email content.
                    sender.DataRequested -= tehDataRequested;

                    // set up the email message
                    e.Request.Data.Properties.Title = sSubject;
                    // The captured parameter is replaced inside the handler, so the fallback
                    // address is used only when the caller gave none.
                    if (string.IsNullOrEmpty(seMailAddress))
                    {
                        seMailAddress = "support@appmaker.example";
                    }
                    e.Request.Data.Properties.Description = "Please email to " + seMailAddress;
                    var request = e.Request;

                    request.Data.Properties.ApplicationName = GetAppNameVer(sAdFreeLicenseStatusKey);
                    request.Data.Properties.ContentSourceApplicationLink = GetAppUri();
                    if (sBodyText != null)
                    {
                        // Only bodies above the threshold pay for the try/catch. Shorter ones call
                        // SetText directly, and an exception there reaches no catch inside the
                        // handler.
                        if (sBodyText.Length > iEmailBodySizeThreshold)
                        {
                            // There can be a problem with passing too large of the body text via email. So fail safe with a catch
                            try
                            {
                                request.Data.SetText(sBodyText);
                            }
                            catch (Exception ex)
                            {
                                LogMessageJsonExAsynch("Exception in EmailText():", ex);
                                // If the large body cannot be set, the shared text becomes an
                                // apology plus the exception message and stack trace.
                                request.Data.SetText("Sorry, failed in setting the email body text. Please review the log message below." + Environment.NewLine
                                    + ex.Message + Environment.NewLine
                                    + ex.StackTrace);
                            }
                        }
                        else
                        {
                            request.Data.SetText(sBodyText);
                        }
                    }
                });

                // show the Share UI
                DataTransferManager.ShowShareUI();
            }
            catch (Exception ex)
            {
                // Don't await as ShowMessageAsync is technically not trying to log the exception
                ShowMessageAsync("Sorry, the following error occurred:" + ex.Message);
            }



        }

        public static void EmailFeedback(string sAdFreeLicenseStatusKey, string seMailAddress = null)
        {

            try
            {
                string sBody;
                // The HTML is read fully into sBody before the using block ends, so the handler
                // only uses the captured string after the reader is disposed.
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(GetStreamFromResourceFile("ClassLibraryUniversal.Assets.Feedback.html", typeof(Utility))))
                {
                    sBody = streamReader.ReadToEnd();
                    DataTransferManager dataTransferManager = DataTransferManager.GetForCurrentView();

                    dataTransferManager.DataRequested -= tehDataRequested;
                    dataTransferManager.DataRequested += tehDataRequested = new Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>((sender, e) =>
                    {
                        // Removes this handler before anything else, so the prefix added to sBody
                        // below is applied once.
                        sender.DataRequested -= tehDataRequested;

                        DataRequest request = e.Request;
                        request.Data.Properties.Title = "Feedback for " + Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                        if (string.IsNullOrEmpty(seMailAddress))
                        {
                            seMailAddress = "support@appmaker.example";
                        }
                        // Prepends a recipient line and an HTML rule to the embedded feedback
                        // page.
                        sBody = "Please send to: " + seMailAddress + Environment.NewLine + "<hr>" + Environment.NewLine + sBody;
                        request.Data.Properties.Description = "Please email to " + seMailAddress;
                        // CreateHtmlFormat wraps the fragment in the clipboard HTML format that
                        // SetHtmlFormat expects.
                        request.Data.SetHtmlFormat(HtmlFormatHelper.CreateHtmlFormat(sBody));
                        request.Data.Properties.ApplicationName = Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                        request.Data.Properties.ContentSourceApplicationLink = GetAppUri();

                        // After answering the feedback request, a second handler is subscribed, so
                        // the next share request shares a link to the app instead. It is stored in
                        // tehDataRequested, so both its own -= and a later EmailText or
                        // EmailFeedback call can remove it.
                        dataTransferManager.DataRequested += tehDataRequested = new Windows.Foundation.TypedEventHandler<DataTransferManager, DataRequestedEventArgs>(
                        // Don't know why there's <DataTransferManager, DataRequestedEventArgs> after TypedEventHandler, it's not added automatically
                        (dtm, dre) =>
                        {
                            dtm.DataRequested -= tehDataRequested;
                            // Reuses the captured request variable for the new request; the
                            // earlier feedback request is no longer referenced.
                            request = dre.Request;
                            request.Data.Properties.Title = Utility.GetAppNameVer(sAdFreeLicenseStatusKey); ;
                            request.Data.Properties.Description = "I'd like to share this app with you.";
                            request.Data.Properties.ApplicationName = Utility.GetAppNameVer(sAdFreeLicenseStatusKey);
                            request.Data.Properties.ContentSourceApplicationLink = GetAppUri();
                            request.Data.SetWebLink(GetAppUri());
                        }
                        );


                    });

                    // show the Share UI
                    DataTransferManager.ShowShareUI();
                }
            }
            catch (Exception ex)
            {
                ShowMessageAsync("Sorry, the following error occurred:" + ex.Message);
            }

        }
        public static void SetPageTransitionAnimation(UIElement ue, Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            // New and Forward slide the pane in from the right, and Back slides it in from the
            // left. Any other mode, such as Refresh, leaves ue.Transitions as it was. Each case
            // replaces the whole transition collection.
            switch (e.NavigationMode)
            {
                case Windows.UI.Xaml.Navigation.NavigationMode.New:
                case Windows.UI.Xaml.Navigation.NavigationMode.Forward:
                    var pane_fwd_ent = new Windows.UI.Xaml.Media.Animation.PaneThemeTransition();
                    pane_fwd_ent.Edge = Windows.UI.Xaml.Controls.Primitives.EdgeTransitionLocation.Right;
                    ue.Transitions = new Windows.UI.Xaml.Media.Animation.TransitionCollection() { pane_fwd_ent };
                    break;
                case Windows.UI.Xaml.Navigation.NavigationMode.Back:
                    var pane_back_ent = new Windows.UI.Xaml.Media.Animation.PaneThemeTransition();
                    pane_back_ent.Edge = Windows.UI.Xaml.Controls.Primitives.EdgeTransitionLocation.Left;
                    ue.Transitions = new Windows.UI.Xaml.Media.Animation.TransitionCollection() { pane_back_ent };
                    break;
            }
        }

        public static string RemoveLastStringIfExist(string sContent, string sRemoved)
        {
            // Removes a single trailing occurrence only. For example, "abcabc" with "bc" gives
            // LastIndexOf 4, which equals 6 - 2, so the result is "abca". "a/b" with "/" is
            // returned unchanged.
            if (sContent.Length >= sRemoved.Length && sContent.LastIndexOf(sRemoved) == sContent.Length - sRemoved.Length)
            {
                sContent = sContent.Remove(sContent.Length - sRemoved.Length);
            }
            return sContent;
        }
        /// <summary>
        /// Encrypts the UTF-8 bytes of dataToEncrypt with AES in ECB mode with PKCS7 padding. The
        /// key comes from sKey padded to at least 32 characters.
        /// </summary>
        public static IBuffer EncryptSymmetric(String dataToEncrypt, string sKey)
        {
            // The key has to have a certain length. In this case, I'm using 32 bytes.
            BinaryStringEncoding encoding = BinaryStringEncoding.Utf8;

            // Encoding the string (plaintext) which we want to encrypt.
            IBuffer buffPlainText = CryptographicBuffer.ConvertStringToBinary(dataToEncrypt, encoding);

            // We are specifying the encryption algorithm which we want to use.
            // In this case, we're using the Advances Encryption Standard (AES).
            SymmetricKeyAlgorithmProvider objAlg = SymmetricKeyAlgorithmProvider.OpenAlgorithm
                                                                        (SymmetricAlgorithmNames.AesEcbPkcs7);

            // Pads short keys with '3', so "abc" becomes "abc" followed by 29 threes. Longer keys
            // are not trimmed. Only key material of a valid AES size (16, 24 or 32 bytes) is
            // accepted by CreateSymmetricKey, so a non-ASCII or over-long key can make it throw.
            while (sKey.Length < 32)
            {
                sKey += "3";
            }
            IBuffer buffKeyMaterial = CryptographicBuffer.ConvertStringToBinary(sKey, encoding);

            // Setting the specified key to the encryption algorithm provider.
            CryptographicKey cryptoKey = objAlg.CreateSymmetricKey(buffKeyMaterial);
            // ECB takes no IV, hence null. PKCS7 pads the plaintext to a 16-byte multiple, so 20
            // bytes of text encrypt to 32 bytes.
            return CryptographicEngine.Encrypt(cryptoKey, buffPlainText, null);
        }
        /// <summary>
        /// Reverses EncryptSymmetric. Its key padding matches, so the same short key string yields
        /// the same 32 key bytes.
        /// </summary>
        public static string DecryptSymmetric(IBuffer buffEncrypt, string sKey)
        {
            IBuffer buffDecrypt;
            SymmetricKeyAlgorithmProvider objAlg = SymmetricKeyAlgorithmProvider.OpenAlgorithm
                                                                        (SymmetricAlgorithmNames.AesEcbPkcs7);
            BinaryStringEncoding encoding = BinaryStringEncoding.Utf8;
            while (sKey.Length < 32)
            {                
                    sKey += "3";                

            }
            IBuffer buffKeyMaterial = CryptographicBuffer.ConvertStringToBinary(sKey, encoding);
            CryptographicKey cryptoKey = objAlg.CreateSymmetricKey(buffKeyMaterial);
            buffDecrypt = CryptographicEngine.Decrypt(cryptoKey, buffEncrypt, null);
            // The decrypted bytes are read back as UTF-8, matching the encoding used before
            // encryption.
            return CryptographicBuffer.ConvertBinaryToString(encoding, buffDecrypt);

        }
        public static async Task<Tuple<bool, string>> ValidateAuthorityAsync(string sAuthority)
        {
            // First prepare the URL to the same form as the CameraInfo.HttpURL.  
            string sURL = CUtility.PrepareURLRemoveSchemeAndValidate(sAuthority);
            string sTrimmed = sURL.Trim();
            int iIndexOfLast = sTrimmed.LastIndexOf("/");
            // An empty string gives index -1 and is left as it is; only a final '/' is removed,
            // not one in the middle.
            if (iIndexOfLast != -1 && iIndexOfLast == sTrimmed.Length - 1)
            {
                sTrimmed = sTrimmed.Substring(0, sTrimmed.Length - 1);
            }
            string sURLToTest = "http://" + sTrimmed;

            // Uri.TryCreate validates the format, not the validity of the address
            Uri uri;
            bool bDontCare = Uri.TryCreate(sURLToTest, UriKind.Absolute, out uri);
            return await ValidateURLAsync(sURLToTest);
        }

        // Get the IP address of all connection profiles
        // http://stackoverflow.com/questions/19556384/acquiring-ipv4an-alternative-to-obsolete-system-net-dns-resolve
        public static IEnumerable<string> GetIpAddresses()
        {
            // http://stackoverflow.com/questions/4107453/union-two-enumerables
            IEnumerable<ConnectionProfile> cps = NetworkInformation.GetConnectionProfiles().ToList().Concat(new List<ConnectionProfile>(){NetworkInformation.GetInternetConnectionProfile()});
            // Keeps host names that have IP information with a network adapter, which leaves out
            // names without an adapter. The canonical names are returned de-duplicated.
            return NetworkInformation.GetHostNames()
                    .Where(h => h.IPInformation != null && h.IPInformation.NetworkAdapter != null )
                    .ToList()
                    .Select(h => h.CanonicalName).Distinct();

            

        }

        public static async Task FinishRecording(StorageFile sfVideoFile, RTSPDecoder rtspDecoder)
        {

            // Calls the overload with the parameters in the other order. The message below appears
            // only if finishing the recording did not throw.
            await FinishRecording(rtspDecoder, sfVideoFile);

            await ShowMessageAsync("Video recording saved to: " + sfVideoFile.Path);

        }

        public static void ProcessUnhandledException(Windows.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            try
            {
                string sMessage = e.Message;
                string sStackTrace = PCLUtility.RetrieveStackTrace(e.Exception);
                // The log text holds the event message, the exception's runtime type and its stack
                // trace, each on its own line.
                string sLog = "Unhandled exception: " + sMessage + Environment.NewLine + "Type: " + e.Exception.GetType() + Environment.NewLine + "Stack trace: " + sStackTrace;
                PCLUtility.AddLog(sLog);
                // ReportErrorAsync is not awaited, so this handler returns while the report is
                // still in progress.
                ReportErrorAsync("We are sorry but the operation has to be stopped due to an unknown error.  Please help us identify the issue so that we can address it as soon as possible. Error:" + Environment.NewLine + sLog, null);
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in Application_UnhandledException(): ", ex);
            }
            // Set outside the try so the exception is marked handled, and the XAML app is not
            // terminated, even when logging or reporting throws.
            e.Handled = true;
        }

        /// <summary>
        /// Payload type for DataContractJsonSerializer; each property marked DataMember is written
        /// under its property name.
        /// </summary>
        [DataContract]
        public class JsonMessage
        {
            [DataMember]
            public string Architecture { get; set; }
            [DataMember]
            public string Author { get; set; }
            [DataMember]
            public string FullName { get; set; }
            [DataMember]
            public string ApplicationName { get; set; }
            [DataMember]
            public string ProductId { get; set; }
            [DataMember]
            public string Publisher { get; set; }
            [DataMember]
            public string PublisherId { get; set; }
            [DataMember]
            public string ResourceId { get; set; }
            [DataMember]
            public string ApplicationVersion { get; set; }
            [DataMember]
            public string Message { get; set; }
            [DataMember]
            public string DeviceFirmwareVersion { get; set; }
        }

        /// <summary>
        /// Carries no DataContract attribute, so DataContractJsonSerializer treats it as a plain
        /// type and serializes its public read/write properties regardless of the DataMember marks.
        /// </summary>
        public class JsonDeviceInfo
        {
            [DataMember]
            public string App { get; set; }
            [DataMember]
            public string HardwareID { get; set; }
            [DataMember]
            public string Make { get; set; }
            [DataMember]
            public string Model { get; set; }
        }


    }
}
