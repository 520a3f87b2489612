// Stand-in for WindowsStoreSystemInfo of CSharpAnalytics (Attack Pattern LLC), which ClassLibraryUniversal calls
// (Utility.LogMessageJsonAsync, HMediaStreamSource) for the Windows version and which is not in the repo.
// It reads the version from AnalyticsInfo.VersionInfo.DeviceFamilyVersion: four 16-bit parts, major.minor.build.revision.
using System.Threading.Tasks;
using Windows.System.Profile;

namespace ClassLibraryUniversal
{
    internal static class WindowsStoreSystemInfo
    {
        public static Task<string> GetWindowsVersionAsync()
        {
            ulong ulVersion = ulong.Parse(AnalyticsInfo.VersionInfo.DeviceFamilyVersion);
            return (Task.FromResult(string.Format("{0}.{1}.{2}.{3}", (ulVersion >> 48) & 0xFFFF, (ulVersion >> 32) & 0xFFFF, (ulVersion >> 16) & 0xFFFF, ulVersion & 0xFFFF)));
        }
    }
}
