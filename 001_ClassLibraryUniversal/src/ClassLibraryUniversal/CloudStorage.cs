/*
 * Wraps Utility's reporting calls in Task-returning methods. Error, statistics and goodwill
 * reports all go through LogMessageJsonUtilAsync, and the last two put a label in front of the
 * text. The device report reads this device's manufacturer and product name through
 * EasClientDeviceInformation.
 */
using System.Threading.Tasks;
using Windows.Security.ExchangeActiveSyncProvisioning;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// Reports to the back end through the calls of Utility that post to it:
    /// LogMessageJsonAsync (/Home/ErrorReport/WindowsStore) and ReportDeviceInfo (/Home/DeviceReport/NVT).
    /// </summary>
    internal static class CloudStorage
    {
        public static Task LogMessageJsonUtilAsync(string sMessage)
        {
            // The call's result is not awaited, so the returned Task is already complete and
            // callers do not wait for the post to finish.
            Utility.LogMessageJsonAsync(sMessage);
            return Task.CompletedTask;
        }

        public static Task ReportErrorUtilAsync(string sErrorReport)
        {
            return LogMessageJsonUtilAsync(sErrorReport);
        }

        public static Task ReportStatisticsUtil(string sStatistics)
        {
            // For example, "42 cams" is logged as "Statistics: 42 cams".
            return LogMessageJsonUtilAsync("Statistics: " + sStatistics);
        }

        public static Task ReportGoodwillUtilAsync(string sGoodwill)
        {
            return LogMessageJsonUtilAsync("Goodwill: " + sGoodwill);
        }

        public static Task ReportDeviceInfoUtilAsync()
        {
            EasClientDeviceInformation easClientDeviceInformation = new EasClientDeviceInformation();
            Utility.ReportDeviceInfo(easClientDeviceInformation.SystemManufacturer, easClientDeviceInformation.SystemProductName);
            return Task.CompletedTask;
        }
    }
}
