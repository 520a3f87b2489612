/*
 * Manages the web server's user list. ShowUsers reloads listUsers from UserDatabase and rebuilds
 * lvUsers from it, so a list view index picks the matching User. The add, change-password and
 * remove buttons each validate the form, await the UserDatabase change, then call ShowUsers. Their
 * exceptions are logged rather than shown. The anonymous-viewer switch is saved as soon as it is
 * toggled.
 */
using ClassLibraryUniversal;
using System;
using System.Collections.Generic;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;
using WinIPCamera.Models;

namespace WinIPCamera
{
    /// <summary>
    /// The users the web server lets in, with their profile (admin or viewer)
    /// </summary>
    public sealed partial class Users : Page
    {
        /// <summary>
        /// Parallel to lvUsers.Items; each ShowUsers call replaces it rather than editing it.
        /// </summary>
        List<User> listUsers = new List<User>();

        public Users()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            tbTitle.Text = XRUtils.GetString("users");
            tbUserName.Header = XRUtils.GetString("user_name");
            pbPassword.Header = XRUtils.GetString("password");
            cbProfile.Header = XRUtils.GetString("profile");
            btAdd.Content = XRUtils.GetString("add_user");
            btChangePassword.Content = XRUtils.GetString("change_password");
            btRemove.Content = XRUtils.GetString("remove_user");

            cbProfile.Items.Add(UserDatabase.sAdminProfile);
            cbProfile.Items.Add(UserDatabase.sViewerProfile);
            // Index 1 is the viewer profile, the default for a new user.
            cbProfile.SelectedIndex = 1;
            //anonymous viewers are let in by the server only with Pro (App.sProFeatures)
            tsAllowAnonymous.Header = XRUtils.GetString("allow_anonymous_user_");
            tsAllowAnonymous.IsOn = Utility.GetOrSetDefaultSettingValue<bool>(App.sAllowAnonymousViewerKey, false);

            //the user has seen the user management, no more reminder of the default users
            Utility.SetSettingValue<bool>("CheckedUserManagement", true);
            ShowUsers();
        }

        private void tsAllowAnonymous_Toggled(object sender, RoutedEventArgs e)
        {
            Utility.SetSettingValue<bool>(App.sAllowAnonymousViewerKey, tsAllowAnonymous.IsOn);
        }

        private void ShowUsers()
        {
            listUsers = UserDatabase.GetUsers();
            // Clearing the items also drops the selection, so after any change no user is selected
            // until one is picked again.
            lvUsers.Items.Clear();
            foreach (User oUser in listUsers)
            {
                lvUsers.Items.Add(oUser.sUserName + " (" + oUser.sProfile + ")");
            }
        }

        private void lvUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvUsers.SelectedIndex >= 0)
            {
                User oUserSelected = listUsers[lvUsers.SelectedIndex];
                tbUserName.Text = oUserSelected.sUserName;
                // The match relies on the combo box items being the same two profile strings that
                // a User holds.
                cbProfile.SelectedItem = oUserSelected.sProfile;
                // Cleared so that a password typed for one user is not applied to the next user
                // selected.
                pbPassword.Password = string.Empty;
            }
        }

        private async void btAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tbUserName.Text) || string.IsNullOrEmpty(pbPassword.Password))
                {
                    Utility.ShowMessageAsync(XRUtils.GetString("please_enter_a_user_name_and_a_password_"));
                    return;
                }
                // The name is trimmed, but the password is kept as typed; the profile is the combo
                // box's current string.
                await UserDatabase.AddOrUpdateUserAsync(new User() { sUserName = tbUserName.Text.Trim(), sPassword = pbPassword.Password, sProfile = (string)cbProfile.SelectedItem });
                pbPassword.Password = string.Empty;
                ShowUsers();
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in Users.btAdd_Click():", ex);
            }
        }

        private async void btChangePassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Needs a selected user and a non-empty password; a password of only spaces is
                // accepted.
                if (lvUsers.SelectedIndex < 0 || string.IsNullOrEmpty(pbPassword.Password))
                {
                    Utility.ShowMessageAsync(XRUtils.GetString("please_select_a_user_and_enter_the_new_password_"));
                    return;
                }
                User oUserSelected = listUsers[lvUsers.SelectedIndex];
                // Name and profile come from the selected entry, not the form, so only the
                // password changes and edits to the name box or profile are ignored.
                await UserDatabase.AddOrUpdateUserAsync(new User() { sUserName = oUserSelected.sUserName, sPassword = pbPassword.Password, sProfile = oUserSelected.sProfile });
                pbPassword.Password = string.Empty;
                ShowUsers();
                Utility.ShowMessageAsync(XRUtils.GetString("password_changed_"));
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in Users.btChangePassword_Click():", ex);
            }
        }

        private async void btRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lvUsers.SelectedIndex < 0)
                {
                    Utility.ShowMessageAsync(XRUtils.GetString("please_select_a_user_"));
                    return;
                }
                // Removes the user by the name held in listUsers at the selected index.
                await UserDatabase.RemoveUserAsync(listUsers[lvUsers.SelectedIndex].sUserName);
                ShowUsers();
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in Users.btRemove_Click():", ex);
            }
        }
    }
}
