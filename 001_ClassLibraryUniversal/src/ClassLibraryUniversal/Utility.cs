/*
 * Helpers for a Windows Runtime app, grouped in this static partial class. They persist typed
 * values in local app settings, count positive experiences to decide when to ask for a review and
 * whether the app runs in Trial, Free or Pro mode, build HTTP Digest Authorization header strings,
 * show messages, dialogs, flyouts and toasts, handle in-app purchase licences, and send errors and
 * statistics through CloudStorage. Most state lives in ApplicationData.Current.LocalSettings and
 * is read and written through GetOrSetDefaultSettingValue and SetSettingValue. These store enums
 * and DateTime as strings and other values as they are, so a reader must use the same T as the
 * writer. Many helpers are async void or queue work with ThreadPool.RunAsync, so callers cannot
 * wait for them; failures are logged rather than thrown.
 */
using PCLMellavan;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.ApplicationModel;
using System.Xml.Linq;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Json;
using System.Net.Http.Headers;
using Windows.UI.Xaml.Controls;
using Windows.System.Profile;
using Windows.Networking.Connectivity;
using Windows.ApplicationModel.Store;
using Windows.ApplicationModel.Core;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using Windows.UI;
using System.Runtime.CompilerServices;
using Windows.UI.Xaml;
using Nito.AsyncEx;
using Windows.System.Threading;
using ThreadPool = Windows.System.Threading.ThreadPool;
using Windows.UI.Popups;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        /// <summary>
        /// Default review threshold. isPositiveExperienceAboveThreshold needs the count to be
        /// strictly greater than this, and setNextReviewPoint raises the stored value by 5 after
        /// each prompt.
        /// </summary>
        const int iPositiveExperienceThresholdDefault = 20;
        const string sPositiveExperienceThresholdKey = "PositiveExperienceThreshold";
        const string sAdDisplayPositiveExperienceThresholdKey = "AdDisplayPositiveExperienceThreshold";
        const string sPositiveExperienceCountKey = "PositiveExperienceCount";
        /// <summary>
        /// While the positive experience count is below this stored threshold (default 5),
        /// IsPositiveExperienceBelowAdThreshold is true and GetAppMode returns Trial for users
        /// without a licence.
        /// </summary>
        const int iAdDislayPositiveExperienceThresholdDefault = 5;
        const string sAnnouncementKey = "Announcement";
        const string sProLicenseCheckCountKey = "sProLicenseCheckCountKey";
        const string sLastAnnouncementRecordIDKey = "LastAnnouncementRecordID";
        /// <summary>
        /// Fire-and-forget, because it is async void and callers cannot await it. It returns
        /// without sending anything when offline, or when App.boolIsNetFramework is false and no
        /// SessionID setting exists. Otherwise it sends the report through CloudStorage and then
        /// writes the same text to the local JSON log.
        /// </summary>
        public static async void ReportErrorAsync(string sErrorMessage , Exception ex = null)
        {
            //only report error messages when in connection to the internet
            if (!HasInternetConnection()) return;

            string sOutputText = "";

            try {

                // If reading settings throws, the exception is swallowed and the report is still
                // sent; only a successfully read missing SessionID stops it.
                Windows.Storage.ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

                //if boolIsNetFramework is true, log all messages
                if (!App.boolIsNetFramework)
                {
                    Object oSessionIDObj = localSettings.Values["SessionID"];
                    // This return leaves the whole method, not just the try block, so no report is
                    // built or sent.
                    if (oSessionIDObj == null) return;
                }
            }
            catch (Exception)
            { 
            }


            try {
                if (ex != null)
                {
                    // With an exception, the report also carries its message and stack trace. Both
                    // forms start with the app version and end with App.sSchema followed by
                    // App.sServer.
                    sOutputText = "Error report for version: " + Utility.GetAppVer() + Environment.NewLine
                        + "Error Message: " + sErrorMessage + Environment.NewLine
                        + "Exception Message:" + ex.Message +  Environment.NewLine
                        + "Exception Stack Trace: " + ex.StackTrace +  Environment.NewLine
                        + "URL: " + App.sSchema + App.sServer;
                }
                else
                {
                    sOutputText = "Error report for version: " + Utility.GetAppVer() + Environment.NewLine
                        + "Error Message: " + sErrorMessage + Environment.NewLine
                        + "URL: " + App.sSchema + App.sServer;
                }
            }
            catch (Exception e)
            {
               // If building the text fails, for example inside GetAppVer, the failure is logged
               // and nothing is sent.
               await CloudStorage.LogMessageJsonUtilAsync("Exception in ReportErrorAsync(): " + e.Message);
                return;
            }
            await CloudStorage.ReportErrorUtilAsync(sOutputText);
            // The local log entry is written only after the cloud report task has finished.
            LogMessageJsonAsync(sOutputText);

        }

        //if this is the first time on the device, return true, otherwise return false
        public static async Task<bool> LogInitialUseAsync(string sLicenseStatusKey )
        {
            // The work runs on the thread pool. The settings key is the hardware id followed by
            // the Ticks of today's midnight, so the result is true once per device per calendar
            // day, not once per device for all time.
            return await Task.Run(async () =>
            {
                bool bRet = false;
                try
                {
                    ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;


                    // GetOrSetDefaultSettingValue also stores false for a new key. The key turns
                    // true only after both reports succeed, so an exception before that leaves it
                    // false and a later call on the same day tries again.
                    if (!Utility.GetOrSetDefaultSettingValue(Utility.GetHardwareId() + DateTime.Today.Ticks, false))
                    {
                        string sOutput = System.Environment.NewLine + "Initial use: " + DateTime.Today.ToString() + System.Environment.NewLine + 
                            "App version: " + Utility.GetAppVer(sLicenseStatusKey) + System.Environment.NewLine;

                        //report the amount of time it takes to log the initial use above
                        sOutput += "Logging time: " + (DateTime.Now.Subtract(DateTime.Today)).Milliseconds.ToString() + System.Environment.NewLine;

                        // The returned task is not awaited, so this statistics report runs at the
                        // same time as the device info report below.
                        CloudStorage.ReportStatisticsUtil(sOutput);

                        await CloudStorage.ReportDeviceInfoUtilAsync();
                        Utility.SetSettingValue(Utility.GetHardwareId() + DateTime.Today.Ticks, true);
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    // On any exception the caller gets false, the same as a repeat use.
                    LogMessageJsonAsync("Exception in LogInitialUseAsync(): " + e.Message);
                    bRet = false;
                }
                return bRet;
            });
        }
        /// <summary>
        /// Formats the message, the exception message, the stack trace from
        /// PCLUtility.RetrieveStackTrace and the runtime type into one log entry. If formatting
        /// throws, a shorter entry with only the type is logged. ex must not be null, because both
        /// paths read from it.
        /// </summary>
        public static void LogMessageJsonExAsynch(string sMessage, Exception ex)
        {
            try
            {
                LogMessageJsonAsync(sMessage + System.Environment.NewLine + 
                    ((ex.Message == null) ? "null exception message" : 
                    ex.Message + Environment.NewLine +
                    " Stack Trace:" + PCLMellavan.PCLUtility.RetrieveStackTrace(ex) + Environment.NewLine +
                    "Type: " + ex.GetType()));
            }
            catch (Exception)
            {
                LogMessageJsonAsync("Exception in LogMessageJsonExAsynch(). Type:" + ex.GetType());
            }
        }
  


        // split the log file by line feed
        // append the tail lines of the file to ulMaxSize bytes long
        public static async Task TruncateLog(string sLogFileName, ulong ulMaxSize)
        {
            try
            {
                // OpenIfExists creates an empty file when none exists, so its size is 0 and
                // nothing is trimmed.
                StorageFile sf = await ApplicationData.Current.LocalFolder.CreateFileAsync(sLogFileName, CreationCollisionOption.OpenIfExists);
                var properties = await sf.GetBasicPropertiesAsync();

                if (properties.Size > (ulMaxSize - (ulMaxSize/10)))
                {
                    String sOutput = await Utility.GetLogAsync(sLogFileName);
                    int iStart = sOutput.Length - (int)(ulMaxSize - (ulMaxSize / 10));
                    // Clamped for when the text has fewer characters than the file has bytes.
                    if (iStart < 0) iStart = 0;

                    sOutput = sOutput.Substring(iStart);

                    int iIndexOfLineFeed = sOutput.IndexOf("\n");
                    // Only a line feed after position 0 is cut; a text that starts with a line
                    // feed keeps it.
                    if(iIndexOfLineFeed > 0){
                        sOutput =  sOutput.Substring(iIndexOfLineFeed + 1);
                    }
                    // Not awaited, so TruncateLog can finish before the log file has been
                    // rewritten.
                    Utility.UpdateLogAsync(sLogFileName, sOutput);
                }
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in TruncateLog(): ", ex);
            }
        }
        #region Hardware & Device
        /// <summary>
        /// Reads the package-specific hardware token and returns its bytes as upper-case hex pairs
        /// joined by hyphens, for example bytes 0x0A,0xFF give "0A-FF". LogInitialUseAsync uses
        /// this string as a settings key prefix, and ReportDeviceInfoAsync sends it as part of a
        /// report.
        /// </summary>
        public static string GetHardwareId()
        {
            var token = HardwareIdentification.GetPackageSpecificToken(null);
            var hardwareId = token.Id;
            // The DataReader copies exactly hardwareId.Length bytes into the array sized to match.
            var dataReader = Windows.Storage.Streams.DataReader.FromBuffer(hardwareId);

            byte[] bytes = new byte[hardwareId.Length];
            dataReader.ReadBytes(bytes);

            return BitConverter.ToString(bytes);
        }
        /// <summary>
        /// async void, so callers cannot observe when the report completes or whether it fails.
        /// </summary>
        public static async void ReportDeviceInfoAsync(string sMake, string sModel)
        {
            string sReturn = "";
            sReturn = "Make: " + sMake + Environment.NewLine + "Model: " + sModel + Environment.NewLine + "Hardware ID:" + GetHardwareId();
           await  CloudStorage.ReportStatisticsUtil(sReturn);
        }
        #endregion
        #region settings data operations
        //get the setting value if it existes else set a default value
        //if can't access setting return DefaultValue, not change the setting value
        public static T GetOrSetDefaultSettingValue<T>(string sKey, T DefaultValue)
        {
            // Starting from the default means every failure path, including the outer catch,
            // returns DefaultValue.
            T Return = DefaultValue;
            try
            {
                ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

                if (localSettings.Values.ContainsKey(sKey))
                {
                    try
                    {
                        // Enums go through Enum.Parse on the stored string, matching the ToString
                        // form that SetSettingValue writes.
                        if (typeof(T).GetTypeInfo().IsEnum)
                        {
                            string sStringValue = (string)localSettings.Values[sKey];
                            Return = (T)Enum.Parse(typeof(T), sStringValue);
                        }
                        else if (typeof(T) == typeof(DateTime))
                        {
                            // DateTime uses ToString to write and DateTime.Parse to read, both
                            // with the current culture.
                            Return = (T)(object)DateTime.Parse((string)localSettings.Values[sKey]);
                        }
                        else
                        {
                            Return = (T)localSettings.Values[sKey];
                        }
                    }
                    catch (Exception e)
                    {
                        LogMessageJsonAsync("Exception in getting the value of setting " + sKey
                            + " Exception: " + e.Message
                            + " Value type: " + localSettings.Values[sKey].GetType()
                            + " Return type: " + typeof(T)
                            );
                        //default use as backup
                        Return = DefaultValue;

                        // The default is written back in the same form SetSettingValue uses, so
                        // the next read takes the normal path.
                        if (typeof(T).GetTypeInfo().IsEnum || typeof(T) == typeof(DateTime))
                        {
                            localSettings.Values[sKey] = DefaultValue.ToString();
                        }
                        else
                        {
                            localSettings.Values[sKey] = DefaultValue;
                        }

                    }
                }
                else
                {
                    //no value exist, use default while adding default back to settings
                    Return = DefaultValue;

                    if (typeof(T).GetTypeInfo().IsEnum || typeof(T) == typeof(DateTime))
                    {
                        localSettings.Values[sKey] = DefaultValue.ToString();
                    }
                    else
                    {
                        localSettings.Values[sKey] = DefaultValue;
                    }
                }
                
            }
            catch (Exception e)
            {

                // Failures to load the settings store are not logged, while all other failures
                // are. In both cases the default is returned.
                if(!e.Message.Contains("Loading the state store failed"))
                {
                    LogMessageJsonExAsynch("Exception in GetOrSetDefaultSettingValue():", e);
                }
            }
            return Return;
        }
        /// <summary>
        /// Unlike GetOrSetDefaultSettingValue, this never creates the key. For a missing key,
        /// unboxing null to a value type throws, which is logged, and default(T) is returned; for a
        /// reference type T the result is null.
        /// </summary>
        public static T GetSettingValue<T>(string sKey)
        {
            T Value = default(T);
            try
            {
                ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;


                if (typeof(T).GetTypeInfo().IsEnum)
                {
                    string sStringValue = (string)localSettings.Values[sKey];
                    Value = (T)Enum.Parse(typeof(T), sStringValue);
                }
                else if (typeof(T) == typeof(DateTime))
                {
                    Value = (T)(object)DateTime.Parse((string)localSettings.Values[sKey]);
                }
                else
                {
                    Value = (T)localSettings.Values[sKey];
                }

                Value = (T)localSettings.Values[sKey];

            }
            catch (Exception e)
            {

                LogMessageJsonAsync("Exception in GetSettingValue() for key: " + sKey + ". Exception: " + e.Message);
            }
            return Value;
        }
        /// <summary>
        /// Writes in the format the getters expect: enums and DateTime as their ToString text,
        /// everything else as is. A value type that LocalSettings cannot store throws, and the
        /// exception is logged like the other failures below.
        /// </summary>
        public static void SetSettingValue<T>(string sKey, T Value)
        {
                      try
            {
                ApplicationDataContainer localSettings = ApplicationData.Current.LocalSettings;

                if (typeof(T).GetTypeInfo().IsEnum)
                {
                    localSettings.Values[sKey] = Value.ToString();
                }
                else if (typeof(T) == typeof(DateTime))
                {
                    localSettings.Values[sKey] = Value.ToString();
                }
                else
                {
                    localSettings.Values[sKey] = Value;
                }
            }
          
            catch (Exception e)
            {
                if (!e.Message.Contains("Loading the state store failed"))
                {
                    LogMessageJsonExAsynch("Exception in SetSettingValue():", e);
                }

            }
        }
        #endregion
        #region Positive Experience Count
        /// <summary>
        /// async void and run on the thread pool. The lock makes reading, adding one and writing
        /// back one step, but only for code that locks the same bLocalSettingsLock object.
        /// </summary>
        public static async void IncreasePositiveExperience()
        {
            await Task.Run(() =>
            {
                lock (bLocalSettingsLock)
                    SetSettingValue(sPositiveExperienceCountKey, Utility.GetPositiveExperienceCount() + 1);
            });
        }
        public static int GetPositiveExperienceCount()
        {
            // A first call stores 0 and returns it.
            return Utility.GetOrSetDefaultSettingValue(sPositiveExperienceCountKey, 0);
        }
        /// <summary>
        /// Has effect only while the threshold key is absent. Once a value is stored,
        /// GetOrSetDefaultSettingValue leaves it alone, so a later call with a different number
        /// changes nothing.
        /// </summary>
        public static void SetInitialReviewThreshold(int iReviewThreshold)
        {
            GetOrSetDefaultSettingValue(sPositiveExperienceThresholdKey, iReviewThreshold);
        }
        public static bool IsPositiveExperienceBelowAdThreshold()
        {
            int iThreshold = Utility.GetOrSetDefaultSettingValue(sAdDisplayPositiveExperienceThresholdKey
               , iAdDislayPositiveExperienceThresholdDefault);
            // Example with the default threshold: counts 0 to 4 give true, and 5 or more give
            // false.
            return (Utility.GetOrSetDefaultSettingValue(sPositiveExperienceCountKey, 0) < iThreshold);

        }
        public static bool IsCurrentExperiencePositive()
        {
            Boolean boolReturn = false;
            try
            {
                // Defaults to false and creates the key if it is missing.
                boolReturn = GetOrSetDefaultSettingValue("CurrentPositiveExperience", false);

            }
            catch (Exception e)
            {
                LogMessageJsonAsync("Exception in getCurrentPositiveExperience(): " + e.Message);
            }
            return boolReturn;
        }
        public static void SetCurrentPositiveExperience(bool bPositive)
        {
            // The write is queued on the thread pool and not awaited, so an immediate
            // IsCurrentExperiencePositive call can still see the old value.
            ThreadPool.RunAsync(
               (workItem) =>
               {
                   SetSettingValue("CurrentPositiveExperience", bPositive); 
               }
               );

        }
        /// <summary>
        /// True only when the count is strictly greater than the stored threshold and more than two
        /// days have passed since LastRequestTime. Example: with count 21 and threshold 20 this is
        /// true if the last prompt was at least two days ago. It is always true on the first
        /// prompt, because LastRequestTime starts at 0.
        /// </summary>
        public static bool isPositiveExperienceAboveThreshold()
        {
            Boolean boolReturn = false;
            try
            {
                
                int iPositiveExperienceCount = Utility.GetOrSetDefaultSettingValue(sPositiveExperienceCountKey, 0);
                int iThreshold = Utility.GetOrSetDefaultSettingValue(sPositiveExperienceThresholdKey, iPositiveExperienceThresholdDefault);
                long lLastRequestTime = Utility.GetOrSetDefaultSettingValue("LastRequestTime", (long)0);

                if (iPositiveExperienceCount > iThreshold)
                {
                    // Ticks are 100 ns, so Ticks / 10000 is milliseconds. Two days is 2 * 24 * 60
                    // * 60 * 1000 = 172,800,000 ms.
                    if ((DateTime.Now.Ticks / 10000) - lLastRequestTime
                        > 2 * 24 * 60 * 60 * 1000) //wait 2 days for next request
                    {
                        boolReturn = true;

                    }
                }

            }
            catch (Exception e)
            {
                LogMessageJsonAsync("Exception in isPositiveExperienceAboveThreshold(): " + e.Message); ;
            }
            return boolReturn;
        }
        /// <summary>
        /// Records the prompt time in milliseconds and raises the threshold by 5, for example from
        /// 20 to 25. The next prompt then needs a count above 25 and two more days. The threshold
        /// update is a read followed by a write, done without the lock.
        /// </summary>
        public static void setNextReviewPoint()
        {
            ThreadPool.RunAsync(
               (workItem) =>
               {
                   try
                   {
                       Utility.SetSettingValue("LastRequestTime", DateTime.Now.Ticks / 10000);
                       int iThreshold = Utility.GetOrSetDefaultSettingValue(sPositiveExperienceThresholdKey, iPositiveExperienceThresholdDefault);
                       Utility.SetSettingValue(sPositiveExperienceThresholdKey, iThreshold + 5);

                   }
                   catch (Exception e)
                   {
                       LogMessageJsonAsync("Exception in setIsReviewed(): " + e.Message);
                   }
               }
               );

        }
        //return true if already reviewed or if has exception
        public static bool IsReviewed()
        {
            // GetOrSetDefaultSettingValue catches its own failures and returns false, so when
            // settings cannot be read this method reports false.
            Boolean boolReturn = true;
            try
            {
                boolReturn = GetOrSetDefaultSettingValue("IsReviewed", false);
            }
            catch (Exception e)
            {
                LogMessageJsonAsync("Exception in IsReviewed(): " + e.Message);
                boolReturn = true;
            }
            return boolReturn;

        }
        /// <summary>
        /// The goodwill report is awaited first. The flag and a "True" line in ReviewLog.txt are
        /// then written on the thread pool without being awaited.
        /// </summary>
        public static async void setIsReviewedAsync(bool bIsReviewed)
        {
            //await goodwill sending rating
            await CloudStorage.ReportGoodwillUtilAsync("Rating given.");


            ThreadPool.RunAsync(
               (workItem) =>
               {
                   Utility.SetSettingValue("IsReviewed", bIsReviewed);
                   Utility.AddLogAsync("ReviewLog.txt", "True");

               }
               );
        }
        /// <summary>
        /// Restores the first-run review state: not reviewed, threshold 20 and LastRequestTime 0.
        /// The positive experience count itself is not reset, so the next check depends only on the
        /// count being above 20.
        /// </summary>
        public static void resetReviewParameters()
        {
            ThreadPool.RunAsync(
               (workItem) =>
               {
                   Utility.SetSettingValue("IsReviewed", false);
                   Utility.SetSettingValue(sPositiveExperienceThresholdKey, iPositiveExperienceThresholdDefault);
                   Utility.SetSettingValue("LastRequestTime", (long)0);
               }
               );
        }


        #endregion

        #region Digest Authentication
        //_qop: “auth” or “auth-int” if any of the ‘Quality of Protection’ is applied or score-baord set to null if no protection is used
        //_nc: nonce-count that is sent in the request
        public static string DigestAuthHeader(string sUserName, string sPassword, PCLMellavan.NVT.DigestAuthenticationHeader digestAuthenticationHeader,
            UInt32 nc, string sURL, string sMethod)
        {
            // Builds an HTTP Digest Authorization line from the parsed server challenge. HA1 is
            // MD5(user:realm:password) and HA2 is MD5(method:uri), both in lower-case hex. The
            // response is MD5(HA1:nonce:HA2) without qop, or MD5(HA1:nonce:nc:cnonce:qop:HA2) with
            // qop "auth". Any other qop value, including a list such as "auth,auth-int", throws
            // NotImplementedException.
            string sNC = string.Empty;
            string _sNonce = digestAuthenticationHeader.nonce;
            string _sRealm = digestAuthenticationHeader.realm;
            string _qop = digestAuthenticationHeader.qop;
            string _sOpaque = digestAuthenticationHeader.opaque;



            //GET UNIQUE CNONCE//////////////////////////////////////////////////////////////////////
            byte[] arrCNONCE = new byte[16];
            // Sixteen fresh random bytes give a 32-character upper-case hex client nonce,
            // different on every call.
            IBuffer pBuffCNONCE = CryptographicBuffer.GenerateRandom(16);
            var CNONCEStream = pBuffCNONCE.AsStream();
            CNONCEStream.Read(arrCNONCE, 0, arrCNONCE.Length);

            string _sCNONCE = string.Empty;
            _sCNONCE = BitConverter.ToString(arrCNONCE);
            _sCNONCE = _sCNONCE.Replace("-", string.Empty);
            ////////////////////////////////////////////////////////////////////////////////////////


            //CREATE HASH OF THE USERDETAILS//////////////////////////////////////////////////////////////
            string strTempA1 = MD5Core.GetHashString(sUserName + ":" + _sRealm + ":" + sPassword).ToLower();

            //BUILDING OF HASHING  /////////////////////////////////////////////////////////////////////
            //   HASH1 CAN BE HERE “REALM:NONCE:CNONCE”  ///////////////////////////////////////////////
            //case where no qop (resp= md5(md5(A1):nonce:md5(A2))
            //case where qop specified  (resp= md5(md5(A1):nonceValue:nc:cnonce:qop:md5(A2)) 

            string strTempA2;
            if (string.IsNullOrEmpty(_qop) || _qop == "auth")
            {
                // sURL must be exactly the request-URI written into uri= below, because the server
                // recomputes HA2 from that field.
                strTempA2 = MD5Core.GetHashString((sMethod + ":" + sURL)).ToLower();
            }
            else
            {
                throw new NotImplementedException("DigestAuthHeader not implemented for qop=" + _qop);
            }
            string sHash = "";
            if (_qop == null || _qop == "")
            {
                sHash = MD5Core.GetHashString(strTempA1 + ":" + _sNonce + ":" + strTempA2).ToLower();
            }
            else if (_qop == "auth" || _qop == "auth-int")
            {
                try
                {
                    // nc is written as the hex of the big-endian bytes from
                    // PCLUtility.GetByteArrayBigEndian, with hyphens removed. For a four-byte
                    // result, nc = 1 gives "00000001".
                    sNC = BitConverter.ToString(PCLUtility.GetByteArrayBigEndian(nc));
                    sNC = sNC.Replace("-", string.Empty);
                    sHash = MD5Core.GetHashString(strTempA1 + ":" + _sNonce + ":" + sNC + ":" + _sCNONCE + ":" + _qop + ":" + strTempA2).ToLower();
                }
                catch (Exception e)
                {
                    throw new Exception("Error in DigestAuthHeader(): " + e.Message);
                }
                catch
                {
                    throw new Exception("Error in DigestAuthHeader()");
                }


            }
            else
            {
                throw new Exception("Unsupported digest authentication qop: " + _qop);
            }
            //////////////////////////////////////////////////////////////////////////////////////////////
            string sReturn = "Authorization: Digest username=\"" + sUserName + "\", realm=\"" + _sRealm + "\", nonce=\"" + _sNonce +
                "\", uri=\"" + sURL + "\"";
            //optional elements
            if (!string.IsNullOrEmpty(_qop))
            {
                // qop and nc are left unquoted, while cnonce is quoted.
                sReturn += ", qop=" + _qop + ", nc=" + sNC + ", cnonce=\"" + _sCNONCE + "\"";
            }
            sReturn += ", response=\"" + sHash + "\"";
            if (!string.IsNullOrEmpty(_sOpaque))
            {
                // The opaque value is echoed back only when the challenge carried one.
                sReturn += ", opaque=\"" + _sOpaque + "\"";
            }
            return sReturn;
        }
        /// <summary>
        /// Passes qop "" and nc 0, which selects the no-qop response MD5(HA1:nonce:HA2) and leaves
        /// qop, nc and cnonce out of the header.
        /// </summary>
        public static string DigestAuthHeader(string sUserName, string sPassword, string _sRealm, string _sNonce,
            string sURL, string sMethod)
        {
            return DigestAuthHeader(sUserName, sPassword, _sRealm, _sNonce, "", 0, sURL, sMethod);

        }
        //_qop: “auth” or “auth-int” if any of the ‘Quality of Protection’ is applied or score-baord set to null if no protection is used
        //_nc: nonce-count that is sent in the request
        public static string DigestAuthHeader(string sUserName, string sPassword, string _sRealm, string _sNonce,
            string qop, UInt32 nc, string sURL, string sMethod)
        {
            // Same computation as the overload that takes the challenge object, but a null qop is
            // not treated as empty and falls through to NotImplementedException. The result has no
            // opaque field and starts with "\r\n", so it can be appended directly after a previous
            // header line.
            string sNC = string.Empty;
            //GET UNIQUE CNONCE//////////////////////////////////////////////////////////////////////
            byte[] arrCNONCE = new byte[16];
            IBuffer pBuffCNONCE = CryptographicBuffer.GenerateRandom(16);
            var CNONCEStream = pBuffCNONCE.AsStream();
            CNONCEStream.Read(arrCNONCE, 0, arrCNONCE.Length);

            string _sCNONCE = string.Empty;
            _sCNONCE = BitConverter.ToString(arrCNONCE);
            _sCNONCE = _sCNONCE.Replace("-", string.Empty);
            ////////////////////////////////////////////////////////////////////////////////////////


            //CREATE HASH OF THE USERDETAILS//////////////////////////////////////////////////////////////
            string strTempA1 = MD5Core.GetHashString(sUserName + ":" + _sRealm + ":" + sPassword).ToLower();

            //BUILDING OF HASHING  /////////////////////////////////////////////////////////////////////
            //   HASH1 CAN BE HERE “REALM:NONCE:CNONCE”  ///////////////////////////////////////////////
            //case where no qop (resp= md5(md5(A1):nonce:md5(A2))
            //case where qop specified  (resp= md5(md5(A1):nonceValue:nc:cnonce:qop:md5(A2)) 

            string strTempA2;
            if (qop == "" || qop == "auth")
            {
                strTempA2 = MD5Core.GetHashString((sMethod + ":" + sURL)).ToLower();
            }
            else
            {
                throw new NotImplementedException("DigestAuthHeader not implemented for qop=" + qop);
            }
            string sHash = "";
            if (qop == "")
            {
                sHash = MD5Core.GetHashString(strTempA1 + ":" + _sNonce + ":" + strTempA2).ToLower();


            }
            else if (qop == "auth" || qop == "auth-int")
            {
                try
                {

                    sNC = BitConverter.ToString(PCLUtility.GetByteArrayBigEndian(nc));
                    sNC = sNC.Replace("-", string.Empty);
                    sHash = MD5Core.GetHashString(strTempA1 + ":" + _sNonce + ":" + sNC + ":" + _sCNONCE + ":" + qop + ":" + strTempA2).ToLower();
                }
                catch (Exception e)
                {
                    throw new Exception("Error in DigestAuthHeader(): " + e.Message);
                }
                catch
                {
                    throw new Exception("Error in DigestAuthHeader()");
                }

            }
            else
            {
                throw new Exception("Unsupported digest authentication qop: " + qop);
            }
            //////////////////////////////////////////////////////////////////////////////////////////////

            string sEnvelope = "\r\nAuthorization: Digest username=\"" + sUserName + "\", realm=\"" + _sRealm + "\", nonce=\"" + _sNonce +
                "\", uri=\"" + sURL + "\"";
            //optional elements
            if (qop != "")
            {
                sEnvelope += ", qop=" + qop + ", nc=" + sNC + ", cnonce=\"" + _sCNONCE + "\"";
            }
            sEnvelope += ", response=\"" + sHash + "\"";

            return sEnvelope;
        }
        #endregion
        #region display message
        //pParent = a reference to the panel in which to show the message
        public static void ShowMessage(Panel pParent, string sMessage)
        {

            try
            {
                // The control is created and added directly, so this must be called on the UI
                // thread.
                UCMessageBox ucMessageBox = new UCMessageBox();
                ucMessageBox.SetMessage(sMessage);


                //if the container is a grid, make sure the message overlay the entire the parent panel.
                if (pParent.GetType() == typeof(Grid))
                {

                    // Spanning 100 rows and columns makes the message cover any parent Grid with
                    // up to 100 rows and columns.
                    ucMessageBox.SetValue(Grid.RowSpanProperty, 100);
                    ucMessageBox.SetValue(Grid.ColumnSpanProperty, 100);
                }

                pParent.Children.Add(ucMessageBox);
            }
            catch (Exception e)
            {

                LogMessageJsonAsync("Exception in ShowMessage():" + e.Message);
            }
        }
        /// <summary>
        /// Shows a two-button dialog through App.uiSyncContext and returns true only when the sTrue
        /// button was chosen. Any exception while showing the dialog or reading the result is
        /// logged and returned as false.
        /// </summary>
        public static async Task<bool> ShowConfirmationDialogAsync(string sTitle, string sMessage,
            string sTrue = "Yes", string sFalse = "No")
        {
            var messageDialog = new MessageDialog(sMessage, sTitle);
            bool? result = null;
            // Add commands and set their command handlers
            messageDialog.Commands.Add(new UICommand(sTrue, (cmd) => result = true));
            // Both Enter and Escape map to index 1, the sFalse button, so keyboard dismissal
            // answers false.
            messageDialog.Commands.Add(new UICommand(sFalse, (cmd) => result = false));


            // Set the command that will be invoked by default if user press the Enter key
            messageDialog.DefaultCommandIndex = 1;

            // Set the command to be invoked when escape key is pressed
            messageDialog.CancelCommandIndex = 1;

            try
            {
                await App.uiSyncContext.PostAsync(async () =>
                {
                    await messageDialog.ShowAsync();
                });
                return (bool)result;
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in ShowConfirmationDialogAsync():", ex);
                return false;
            }
        }
        public static void ShowAndLogMessage(string sMessage)
        {
            ShowMessageAsync(sMessage);
            LogMessageJsonAsync(sMessage);
        }
        /// <summary>
        /// Sends a report through ReportErrorAsync, which does nothing while offline, and writes a
        /// local log entry. The log entry carries the calling member's name, filled in by
        /// CallerMemberName.
        /// </summary>
        public static void ShowAndLogException(Exception ex, [CallerMemberName] string sCallerName = "")
        {
            ReportErrorAsync("Sorry an error has just occurred.  Please report this error:" + ex.Message);
            LogMessageJsonExAsynch("Exception from " + sCallerName, ex);
        }
        public static async void ShowMessageFlyout(string sMessage, Grid gridRoot)
        {
            // Marshals onto the UI context, so this can be called from background threads.
            await App.uiSyncContext.PostAsync(() =>
            {
                DisplayMessage dm = new DisplayMessage();
                dm.SetMessage(sMessage);
                gridRoot.Children.Add(dm);
            });
        }

        /// <summary>
        /// The first announcement ever seen is only stored, never shown. After that, text that
        /// differs from the stored text is shown and replaces it. Example: stored "A", a call with
        /// "B" shows B and stores B; a second call with "B" shows nothing.
        /// </summary>
        public static void ShowNewAnnouncement(string sAnnouncement, Grid gridRoot)
        {
            ApplicationDataContainer localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

            if(localSettings.Values[sAnnouncementKey] == null)
            {
                localSettings.Values[sAnnouncementKey] = sAnnouncement;
            }


            if (sAnnouncement != (string)localSettings.Values[sAnnouncementKey])
            {
                ShowMessageFlyout("(tap anywhere else to hide this fly-out)" + Environment.NewLine + sAnnouncement, gridRoot);

                localSettings.Values[sAnnouncementKey] = sAnnouncement;
            }
        }
        #endregion

        #region region In-app purchase

        //instead of use boolean value to indicate the display status, use licence token info as existing
        public static bool NoProductLicense(string sInAppPurchaseTokenName, LicenseInformation licenseinfo, ListingInformation listinginfo)
        {
            if (licenseinfo != null )
            {
                if(    licenseinfo.ProductLicenses[sInAppPurchaseTokenName] != null
                    && licenseinfo.ProductLicenses[sInAppPurchaseTokenName].IsActive == false 
                    && listinginfo != null 
                    && listinginfo.ProductListings[sInAppPurchaseTokenName] != null)
                {
                    return true;
                }
                    
            }
            
            
            return false;
        }
        public static async Task PurchaseToken(string sInAppTokenName, string sLicenseStatusKey, string sTokenDescription, Callback callback, string sFeatureDescription = "")
        {
            // Runs on the thread pool. For trial licences the offer dialog is shown, but its
            // answer is not read and the purchase flow continues either way.
            await Task.Run(async () =>
            {
                try
                {
                    LicenseInformation _LicenceInfo;
                    if (CurrentApp.LicenseInformation != null)
                    {
                         _LicenceInfo = CurrentApp.LicenseInformation;
                    }else{
                        return;
                    }

                    if(_LicenceInfo.IsTrial){

                        await App.uiSyncContext.PostAsync(async () =>
                        {
                            await Utility.ShowConfirmationDialogAsync("Offer", "A product key is needed to " + sFeatureDescription
                                + System.Environment.NewLine + System.Environment.NewLine + "Would you like to purchase a product key (" + sTokenDescription
                                + ") now?", "Purchase", "No");
                        });
                    }

                    if (_LicenceInfo.ProductLicenses.ContainsKey(sInAppTokenName))
                    {
                        if (_LicenceInfo.ProductLicenses[sInAppTokenName].IsActive == false)
                        {
                            // After the store purchase UI finishes, the same LicenseInformation
                            // object is checked again for the product being active.
                            await CurrentApp.RequestProductPurchaseAsync(sInAppTokenName);
                            if (_LicenceInfo.ProductLicenses[sInAppTokenName].IsActive)
                            {
                                await Utility.ShowConfirmationDialogAsync("Thank you", "Thank you for purchasing the product.  Please restart the app to activate your purchase.", "OK", "No");

                                Utility.AddLogAsync("Log.txt", "******In-app purchase of " + sInAppTokenName + " success! *****");
                                Utility.AddLogAsync("Log.txt", "*****Please report this error: * " + sInAppTokenName + "*****");
                                Utility.AddLogAsync("Log.txt", "*****Please report this error: *" + sInAppTokenName);

                                // Persisting the flag lets GetAppMode and GetAppVer report Pro
                                // without asking the store again; the callback runs after it is
                                // set.
                                Utility.SetSettingValue(sLicenseStatusKey, true);
                                callback();
                            }
                        }
                    }else{
                        Utility.ReportErrorAsync("Please report this error: Type: in-app purchase, error: " + sInAppTokenName + " does not exist.");
                    }

                    Utility.AddLogAsync("Log.txt", "In-app purchase: token " + sInAppTokenName + " result:" + _LicenceInfo.ProductLicenses[sInAppTokenName].IsActive.ToString());

                }
                catch (Exception e)
                {

                    Utility.ReportErrorAsync("Please report this error: Type: in-app purchase, error: " + e.Message);
                }
            });
        }


        /// <summary>
        /// Formats the package version as Major.Minor.Build.Revision, for example 1.2.3.0. When a
        /// licence key is given, the result is prefixed with "Pro " or "Free " from that stored
        /// flag, which is created as false if it is missing.
        /// </summary>
        public static string GetAppVer(string sAdFreeLicenseStatusKey = null)
        {
            string sVer = string.Empty;
            var v = Package.Current.Id.Version;
            sVer = string.Format("{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision);

            if (!string.IsNullOrEmpty(sAdFreeLicenseStatusKey))
            {
                bool boolHasProLicense = Utility.GetOrSetDefaultSettingValue(sAdFreeLicenseStatusKey, false);

                if (boolHasProLicense)
                {
                    sVer = "Pro " + sVer;
                }
                else
                {
                    sVer = "Free " + sVer;
                }

            }

            return sVer;
        }

        public static string GetAppNameVer(string sAdFreeLicenseStatusKey = null)
        {
            string sNameVer = string.Empty;
            // The literal prefix shown here is removed from the package name before the version is
            // appended.
            sNameVer = Package.Current.Id.Name.Replace("600CCC33.", "") + " " + GetAppVer(sAdFreeLicenseStatusKey);

            return sNameVer;
        }
        public static Uri GetAppUri()
        {
            // Builds a Windows Store protocol link from CoreApplication.Id.
            return new Uri("ms-windows-store:navigate?appid=" + CoreApplication.Id);
        }

        #endregion

        /// <summary>
        /// Returns Pro when the stored licence flag is true. Otherwise it returns Trial while the
        /// positive experience count is below the ad threshold, and Free after that. Example with
        /// the default threshold of 5: count 3 gives Trial and count 5 gives Free.
        /// </summary>
        public static AppMode GetAppMode(string sAdFreeLicenseStatusKey)
        {

            if (Utility.GetOrSetDefaultSettingValue(sAdFreeLicenseStatusKey, false))
            {
                return AppMode.Pro;
            }
            else
            {
                if (IsPositiveExperienceBelowAdThreshold())
                {
                    return AppMode.Trial;
                }
                else
                {
                    return AppMode.Free;
                }
            }
        }

        public static String AddToFutureAccessList(Windows.Storage.IStorageItem si){

            String sReturn = null;

            try{


                // When the future access list is full, the last entry is removed first so that Add
                // has room.
                if (Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Entries.Count >=
                Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.MaximumItemsAllowed)
                {
                    Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Remove(Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Entries.Last().Token);
                }
                // Returns the access token for later retrieval, or null if anything throws.
                sReturn = Windows.Storage.AccessCache.StorageApplicationPermissions.FutureAccessList.Add(si);

            }catch(Exception e){
                LogMessageJsonExAsynch("Exception in AddToFutureAccessList(): ", e);
            }

            return sReturn;
                
        }
        #region region network related utility functions
        /// <summary>
        /// True only when an internet connection profile exists and reports full InternetAccess;
        /// local-only or constrained connectivity counts as offline.
        /// </summary>
        public static bool HasInternetConnection()
        {
            bool bInternetAvailable = false;
            try
            {
                ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
                if (connectionProfile == null)
                {
                    bInternetAvailable = false;
                }
                else if (connectionProfile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess)
                {
                    bInternetAvailable = true;
                }
                else
                {
                    bInternetAvailable = false;
                }
            }
            catch (Exception e)
            {
                LogMessageJsonAsync("Exception in HasInternetConnection: " + e.Message);
                bInternetAvailable = false;
            }
            return bInternetAvailable;
        }
        #endregion

        public static void ShowToast(string sMessage)
        {
            // This template has one text element and one image element; the first of each is
            // filled in below.
            XmlDocument toastTemplate = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText01);

            XmlNodeList toastText = toastTemplate.GetElementsByTagName("text");
            toastText.First().AppendChild(toastTemplate.CreateTextNode(sMessage));


            //Sets an image to be displayed within the toast notification.
            XmlElement toastImageAttributes = toastTemplate.GetElementsByTagName("image").First() as XmlElement;
            toastImageAttributes.SetAttribute("src", "http://www.mellavan.example/MellavanLogoSquare.png");
            toastImageAttributes.SetAttribute("alt", "Mellavan Example, Inc.");


            ToastNotification toast = new ToastNotification(toastTemplate);
            // Delivery failures are raised through this event and written to the JSON log; they
            // are not returned to the caller.
            toast.Failed += (x, args) =>
            {
                Exception ex = args.ErrorCode;
                LogMessageJsonAsync("Exception in toast notification: " +ex);
          
            };
            ToastNotificationManager.CreateToastNotifier().Show(toast);
        }

    }
}
