using System;
using System.Threading;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// What the library needs to know of the app it runs in.  The app (WinIPCamera.App) sets these at launch.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// The UI thread's synchronization context (SynchronizationContext.Current on the UI thread), used to show dialogs and fly-outs.
        /// </summary>
        public static SynchronizationContext uiSyncContext = null;

        /// <summary>
        /// If true, log all messages; otherwise log only when the setting "SessionID" exists.
        /// </summary>
        public static bool boolIsNetFramework = false;

        /// <summary>
        /// Schema and server of the back end, printed in error reports.
        /// </summary>
        public static string sSchema = new Uri(PCLMellavan.PCLUtility.sIPCENTCOMURLBase).Scheme + "://";
        public static string sServer = new Uri(PCLMellavan.PCLUtility.sIPCENTCOMURLBase).Authority;
    }
}
