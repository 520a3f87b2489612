/*
 * Tests four parts of WinIPCamera: the string resources that XRUtils serves, the JSON user
 * database of the web server, the AudioStream that strips the WAV header from recorded audio, and
 * the XAML type provider used to create pages. The XRUtils and UserDatabase classes sit in named
 * xUnit collections, so tests in the same collection run one after another rather than in
 * parallel. This matters because XRUtils initialisation and App.DBPath are static state. Each user
 * database test points App.DBPath at a fresh temporary file, so no test sees another's users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using ClassLibraryUniversal;
using WinIPCamera;
using WinIPCamera.Models;
using Xunit;
using App = WinIPCamera.App;

namespace Tests
{
    /// <summary>
    /// WinIPCamera's strings: App.InitializeXRUtils hands XRUtils App's type, so App's assembly must carry its Strings resources
    /// </summary>
    [Collection("XRUtils")]
    public class WinIPCameraXRUtilsTests
    {
        [Fact]
        public void XRUtilsInitialisedWithAppTypeReturnsAppStrings()
        {
            // Loads the "en" strings, so the English texts asserted below are the ones returned.
            XRUtils.Initialize(typeof(App), false, "en");

            Assert.Equal("Device to use", XRUtils.GetString("device_to_use"));
            Assert.StartsWith("Please note that two user profiles admin/admin viewer/viewer have been created",
                XRUtils.GetString("please_note_that_two_user_profiles_admin_admin_viewer_viewer_have_been_created_for_you_please_change_them_at_your_convenience_"));
            // the snapshot question keeps the place of the path that abbClearSnapshots_Click fills in
            Assert.Contains("SNAPSHOT_PATH", XRUtils.GetString("do_you_realy_want_delete_folder_with_snapshots"));
        }
    }

    /// <summary>
    /// The users of the web server, kept at App.DBPath
    /// </summary>
    [Collection("UserDatabase")]
    public class WinIPCameraUserDatabaseTests
    {
        static string NewDBPath()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call names a file that
            // does not exist yet.
            return (Path.Combine(Path.GetTempPath(), "WinIPCameraTests_" + Guid.NewGuid().ToString("N") + ".json"));
        }

        [Fact]
        public async Task InitializeWithoutFileCreatesTheTwoDefaultProfiles()
        {
            App.DBPath = NewDBPath();

            // With no file at App.DBPath, Initialize must create the file and fill it with the
            // admin and viewer profiles.
            await UserDatabase.Initialize();

            Assert.True(File.Exists(App.DBPath));
            Assert.Equal(2, UserDatabase.GetUsers().Count);
            User userAdmin = UserDatabase.GetUser("admin");
            Assert.Equal("admin", userAdmin.sPassword);
            Assert.Equal(UserDatabase.sAdminProfile, userAdmin.sProfile);
            User userViewer = UserDatabase.GetUser("viewer");
            Assert.Equal("viewer", userViewer.sPassword);
            Assert.Equal(UserDatabase.sViewerProfile, userViewer.sProfile);
            // An unknown user name yields null, not an exception.
            Assert.Null(UserDatabase.GetUser("nobody"));
        }

        [Fact]
        public async Task AddedUpdatedAndRemovedUsersSurviveAReload()
        {
            App.DBPath = NewDBPath();
            await UserDatabase.Initialize();

            // Adding alice and rewriting admin under the same name gives three users, and removing
            // viewer leaves two: 2 + 1 - 1 = 2.
            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "alice", sPassword = "secret", sProfile = UserDatabase.sViewerProfile });
            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "admin", sPassword = "changed", sProfile = UserDatabase.sAdminProfile });
            await UserDatabase.RemoveUserAsync("viewer");
            // Initializing again reads the users back from the file, so the asserts check what was
            // saved, not what is held in memory.
            await UserDatabase.Initialize();

            Assert.Equal(2, UserDatabase.GetUsers().Count);
            Assert.Equal("secret", UserDatabase.GetUser("alice").sPassword);
            Assert.Equal("changed", UserDatabase.GetUser("admin").sPassword);
            Assert.Null(UserDatabase.GetUser("viewer"));
        }
    }

    /// <summary>
    /// Listening: MediaCapture records WAV into AudioStream, which hands on the PCM samples only
    /// </summary>
    public class WinIPCameraAudioStreamTests
    {
        [Fact]
        public async Task AudioStreamHandsOnThePcmWithoutTheWaveHeader()
        {
            AudioStream audioStream = new AudioStream();
            List<byte[]> listRead = new List<byte[]>();
            // Each write that carries samples raises DataReading once with just those bytes.
            audioStream.DataReading += (abData) => listRead.Add(abData);

            // RIFF/WAVE header with a "fmt " chunk of 16 bytes, then the "data" chunk's first two samples
            List<byte> listHeader = new List<byte>();
            // The header is 4 + 4 + 8 + 4 + 16 + 4 + 4 = 44 bytes, so abFirst is 48 bytes, and its
            // last four are the samples.
            listHeader.AddRange(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            listHeader.AddRange(BitConverter.GetBytes(0));
            listHeader.AddRange(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
            listHeader.AddRange(BitConverter.GetBytes(16));
            listHeader.AddRange(new byte[16]);
            listHeader.AddRange(System.Text.Encoding.ASCII.GetBytes("data"));
            listHeader.AddRange(BitConverter.GetBytes(0));
            byte[] abFirst = new byte[listHeader.Count + 4];
            listHeader.CopyTo(abFirst);
            // Setting the first and last sample bytes shows that both ends of the samples survive
            // the header cut.
            abFirst[listHeader.Count] = 1;
            abFirst[listHeader.Count + 3] = 4;

            await audioStream.WriteAsync(abFirst.AsBuffer());
            // A later write has no header and is handed on whole.
            await audioStream.WriteAsync(new byte[] { 5, 6 }.AsBuffer());
            // at the end the header is written again at the start, with its sizes: no samples in it
            audioStream.Seek(0);
            await audioStream.WriteAsync(listHeader.ToArray().AsBuffer());

            Assert.Equal(2, listRead.Count);
            Assert.Equal(new byte[] { 1, 0, 0, 4 }, listRead[0]);
            Assert.Equal(new byte[] { 5, 6 }, listRead[1]);
            // Size is 48 + 2 = 50, since the header rewrite overwrites bytes instead of growing
            // the stream.
            Assert.Equal((ulong)(abFirst.Length + 2), audioStream.Size);
        }
    }

    /// <summary>
    /// The XAML type information through which the runtime creates the pages that Frame.Navigate is given
    /// </summary>
    public class WinIPCameraXamlTypeInfoTests
    {
        [Fact]
        public void ProviderKnowsMainAsAPageAndNoUnknownName()
        {
            WinIPCamera.WinIPCamera_XamlTypeInfo.XamlTypeInfoProvider provider = new WinIPCamera.WinIPCamera_XamlTypeInfo.XamlTypeInfoProvider();

            Windows.UI.Xaml.Markup.IXamlType xtMain = provider.GetXamlTypeByType(typeof(Main));
            Assert.Equal("WinIPCamera.Main", xtMain.FullName);
            Assert.True(xtMain.IsConstructible);
            Assert.Equal("Windows.UI.Xaml.Controls.Page", xtMain.BaseType.FullName);
            // Looking up by name returns the very object found by type, not an equal copy.
            Assert.Same(xtMain, provider.GetXamlTypeByName("WinIPCamera.Main"));
            // Types from ClassLibraryUniversal are also resolved by their full names.
            Assert.Equal("Windows.UI.Xaml.Controls.UserControl", provider.GetXamlTypeByName("ClassLibraryUniversal.UCFeedbackPrompt").BaseType.FullName);
            Assert.Null(provider.GetXamlTypeByName("WinIPCamera.NoSuchPage"));
        }
    }
}
