using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Windows.ApplicationModel;
using Windows.ApplicationModel.Store;
using Windows.Storage;

using PCLMellavan;

using ClassLibraryUniversal.Model;

using Newtonsoft.Json.Linq;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        /// <summary>
        /// Update in-app-purchase status from Microsoft Store.
        /// 
        /// Note: This static function must only be called from the main UI thread.
        /// </summary>
        /// <param name="sInAppTokenName">Name of the product used in the store to refer ot the in-app purchase item.</param>
        /// <param name="sLicenseStatusKey">The global key used in app settings storage.  Stores license status decided by this function.</param>
        public static async void UpdateIAPStatus(string sInAppTokenName, string sLicenseStatusKey)
        {
            try
            {
                // async void: callers cannot await this or observe failures, so every exception is
                // handled here.
                LicenseInformation current = CurrentApp.LicenseInformation;
                // With no license entry for the token, the stored status is left unchanged.
                if (current.ProductLicenses[sInAppTokenName] != null)
                {
                    // The customer has the license for this app.
                    if (current.ProductLicenses[sInAppTokenName].IsActive)
                    {
                        SetSettingValue(sLicenseStatusKey, true);
                        // The inactive-report counter resets only when the license is reported
                        // active.
                        SetSettingValue(sProLicenseCheckCountKey, 0);
                        return;
                    }
                    else
                    {
                        if (GetOrSetDefaultSettingValue(sLicenseStatusKey, false))
                        {
                            // It is a known Microsoft in-app-purchase server glitch that the license service tells the app about that the customer does not have the Pro license,
                            // even though the customer has it.
                            SetSettingValue(sProLicenseCheckCountKey, GetOrSetDefaultSettingValue(sProLicenseCheckCountKey, 0) + 1);
                            int iMaxLicenseCheckCountKey = 10;   // Number of times it tells the app that the license has not been purchased to activate the prompt.
                            // Revokes only after more than 10 inactive reports in a row, i.e. on
                            // the 11th, and only if the stored status was true.
                            if (GetOrSetDefaultSettingValue(sProLicenseCheckCountKey, 0) > iMaxLicenseCheckCountKey)
                            {
                                LogMessageJsonAsync("License (token) revoked.");
                                SetSettingValue(sLicenseStatusKey, false);
                                // Prompt Microsoft in-app-purchase license problem:
                                bool bAnswer = await ShowConfirmationDialogAsync("Pro License",
                                    "Microsoft license service has told this app more than 10 times that you do not have the Pro version license."
                                    + "   If you have not canceled your license, this may be caused by a known Microsoft in-app-purchase server glitch that revokes legitimate licenses."
                                    + "  If this is the case, please feel free to contact us.  Do you want to see a remedy for this?",
                                    "Pro License Issue", "No");
                                if (bAnswer)
                                {
                                    await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.appvendor.example/Home/articles/microsoft-iap-license_issue", UriKind.Absolute));
                                    LogMessageJsonAsync("Opened article on Microsoft IAP License Issue.");
                                }
                            }
                        }
                        return;
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures whose message contains E_FAIL are not logged.
                if (!exc.Message.Contains("E_FAIL")) // Ignore the error on Windows 10 that has no root cause known, for updating the Pro status.
                    LogMessageJsonExAsynch("Exception UpdateIAPStatus():", exc);
            }
        }

        /// <summary>
        /// Provides synchronization on a boolClass flag: one caller at a time runs its function, the others poll until it is free.
        /// </summary>
        public static async Task Lock(boolClass bLock, LockedFunc func)
        {
            try
            {
                while (true)
                {
                    // The monitor guards only the test-and-set. func runs outside it, so it may
                    // await. Waiters poll every 50 ms in no fixed order. Not reentrant: calling
                    // Lock on the same flag from inside func waits forever.
                    lock (bLock)
                    {
                        if (!bLock.bValue)
                        {
                            bLock.bValue = true;
                            break;
                        }
                    }
                    await Task.Delay(TimeSpan.FromMilliseconds(50));
                }
                // Exceptions from func are logged and swallowed, and the flag is always released
                // in finally.
                await func();
            }
            catch (Exception e)
            {
                Utility.LogMessageJsonAsync("Exception in Lock:" + e.Message + " Stack trace: " + e.StackTrace);
            }
            finally
            {
                bLock.bValue = false;
            }
        }

        /// <summary>
        /// Get announcements from the web server and return a single string to prompt for reading them.
        /// </summary>
        /// <returns>A string containing the latest status announcement of the product or service, specific to the app's name,
        /// with CR-LF inserted instead of "\n".  The string is empty if no announcement is found.</returns>
        public static async Task<string> ReadNewAnnouncements()
        {
            string sProminentAnnouncements = string.Empty;

            // Throttle the announcement check:
            DateTimeOffset LastAnnouncementCheckTime = GetOrSetDefaultSettingValue("LastAnnouncementCheckTime", DateTimeOffset.Now - TimeSpan.FromDays(30));
            // The check time is stored before the request, so a failed request still counts as a
            // check. On first use the default of 30 days back lets the check proceed.
            SetSettingValue("LastAnnouncementCheckTime", DateTimeOffset.Now);
            if (!((DateTimeOffset.Now - LastAnnouncementCheckTime).TotalDays > 0))
                return sProminentAnnouncements;

            try
            {
                DateTimeOffset dtLast60Days = DateTimeOffset.Now - TimeSpan.FromDays(60);
                int nLastAnnouncementRecordID = 0;
                // First time for this product:   No announcements older than 60 days for first-time users:
                if (GetOrSetDefaultSettingValue(sLastAnnouncementRecordIDKey, nLastAnnouncementRecordID) == nLastAnnouncementRecordID)
                {
                    if (IsPositiveExperienceBelowAdThreshold())
                        dtLast60Days = DateTimeOffset.Now; // No older announcements for this new install.
                    SetSettingValue(sLastAnnouncementRecordIDKey, nLastAnnouncementRecordID);
                }
                else
                    nLastAnnouncementRecordID = GetOrSetDefaultSettingValue(sLastAnnouncementRecordIDKey, nLastAnnouncementRecordID);

                Package package = Package.Current;
                PackageId packageId = package.Id;
                PackageVersion version = packageId.Version;

                using HttpClient httpClient = new HttpClient();
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json;odata=verbose");
                httpClient.DefaultRequestHeaders.Add("password", "<service-password>");

                string sURI = "https://www.appvendor.example/WcfDataServicePM.svc";

                sURI += "/tblAppAnnouncements?$filter=" + "Time gt datetimeoffset'" + dtLast60Days.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ") + "'"
                    + " and RecordID gt " + nLastAnnouncementRecordID + " and ApplicationName eq '" + packageId.Name + "'"
                    + "&$orderby=Time";

                string stringResult = await httpClient.GetStringAsync(sURI);

                JObject jobj = JObject.Parse(stringResult);
                List<tblAppAnnouncement> lsAnnouncement = new List<tblAppAnnouncement>();
                // Takes the first child of the first property of the response as the list of
                // records.
                foreach (JObject joAnnouncement in (from p in jobj.First.First select p))
                {
                    lsAnnouncement.Add(joAnnouncement.ToObject<tblAppAnnouncement>());
                }
                if (lsAnnouncement.Count > 0)
                {
                    foreach (tblAppAnnouncement tAnnouncement in lsAnnouncement)
                    {
                        sProminentAnnouncements = sProminentAnnouncements + tAnnouncement.ApplicationVersion + Environment.NewLine;
                        sProminentAnnouncements = sProminentAnnouncements + tAnnouncement.Message + Environment.NewLine + Environment.NewLine;
                        // Records come in Time order, so the last one's RecordID is saved. Later
                        // queries then ask only for higher IDs.
                        nLastAnnouncementRecordID = tAnnouncement.RecordID;
                    }
                    // Save the record ID of the last announcement received.
                    SetSettingValue(sLastAnnouncementRecordIDKey, nLastAnnouncementRecordID);
                    sProminentAnnouncements = sProminentAnnouncements + @"This running version:" + String.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
                    // Change "\n" to Environment.NewLine.
                    sProminentAnnouncements = sProminentAnnouncements.Replace("\\n", Environment.NewLine);
                }
            }
            catch (HttpRequestException)
            {
                // Assume Internet connection dropped out.
            }
            catch (TaskCanceledException)
            {
                // Assume that the equipment just now fell out of Internet connection.
            }
            catch (Exception xc)
            {
                LogMessageJsonExAsynch("Error in ReadNewAnnouncements():", xc);
            }

            // Empty when there are no announcements or on any error. Trailing line breaks are
            // removed.
            return sProminentAnnouncements.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Get web server return value for the specified web page.  Use authentication if password is necessary for a URI.
        /// </summary>
        /// <param name="sURL">Full URI path string.</param>
        /// <param name="sUserName">Not used for a value of null</param>
        /// <param name="sPassword">Not used for a value of null</param>
        /// <returns>The web content if successful, otherwise the exception message.</returns>
        public static async Task<string> RetrieveWebPageAsync(string sURL, string sUserName, string sPassword)
        {
            // Failure returns the exception message as the result, so callers cannot tell errors
            // from content by the type alone.
            string sResult = "Failed to retrieve the web content";

            try
            {
                HttpClient httpClient = new HttpClient(new HttpClientHandler() { Credentials = new NetworkCredential(sUserName, sPassword) });
                // With no user name, a client without credentials is used instead.
                if (sUserName == null)
                {
                    httpClient.Dispose();
                    httpClient = new HttpClient();
                }

                using (httpClient)
                    sResult = await httpClient.GetStringAsync(sURL);
            }
            catch (Exception e)
            {
                sResult = e.Message;
            }
            return sResult;
        }

        /// <summary>
        /// Get the public IP address of this device.
        /// </summary>
        /// <returns>The IP address, or null if it could not be determined.</returns>
        public static async Task<string> GetPublicIPAddressAsync()
        {
            string sIPAddress = await RetrieveWebPageAsync("https://ifcfg.me/ip", null, null);
            sIPAddress = sIPAddress.Trim();
            try
            {
                // Accepts the result only if it forms a valid host in an http URI. An error
                // message returned as text, with its spaces, fails this and gives null.
                new Uri("http://" + sIPAddress);
            }
            catch (Exception)
            {
                sIPAddress = null;
            }
            return sIPAddress;
        }

        /// <summary>
        /// Check whether a file exists in a folder.
        /// </summary>
        public static async Task<bool> FileExistsAsync(StorageFolder sf, string sFileName)
        {
            bool bExists = false;
            try
            {
                if (sf == null)
                    return false;

                // GetFileAsync throws when the file is missing, so every failure ends as false.
                StorageFile file = await sf.GetFileAsync(sFileName);
                bExists = file != null;
            }
            catch
            {
                bExists = false;
            }
            return bExists;
        }

        /// <summary>
        /// Check whether a subfolder exists in a folder.
        /// </summary>
        public static async Task<bool> FolderExistsAsync(StorageFolder sf, string sFolderName)
        {
            try
            {
                // A null folder or any access error also returns false.
                await sf.GetFolderAsync(sFolderName);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
