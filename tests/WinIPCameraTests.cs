using System;
using System.IO;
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
            return (Path.Combine(Path.GetTempPath(), "WinIPCameraTests_" + Guid.NewGuid().ToString("N") + ".json"));
        }

        [Fact]
        public async Task InitializeWithoutFileCreatesTheTwoDefaultProfiles()
        {
            App.DBPath = NewDBPath();

            await UserDatabase.Initialize();

            Assert.True(File.Exists(App.DBPath));
            Assert.Equal(2, UserDatabase.GetUsers().Count);
            User userAdmin = UserDatabase.GetUser("admin");
            Assert.Equal("admin", userAdmin.sPassword);
            Assert.Equal(UserDatabase.sAdminProfile, userAdmin.sProfile);
            User userViewer = UserDatabase.GetUser("viewer");
            Assert.Equal("viewer", userViewer.sPassword);
            Assert.Equal(UserDatabase.sViewerProfile, userViewer.sProfile);
            Assert.Null(UserDatabase.GetUser("nobody"));
        }

        [Fact]
        public async Task AddedUpdatedAndRemovedUsersSurviveAReload()
        {
            App.DBPath = NewDBPath();
            await UserDatabase.Initialize();

            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "alice", sPassword = "secret", sProfile = UserDatabase.sViewerProfile });
            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "admin", sPassword = "changed", sProfile = UserDatabase.sAdminProfile });
            await UserDatabase.RemoveUserAsync("viewer");
            await UserDatabase.Initialize();

            Assert.Equal(2, UserDatabase.GetUsers().Count);
            Assert.Equal("secret", UserDatabase.GetUser("alice").sPassword);
            Assert.Equal("changed", UserDatabase.GetUser("admin").sPassword);
            Assert.Null(UserDatabase.GetUser("viewer"));
        }
    }
}
