/*
 * Edits the SMTP settings of the alarm e-mail. OnNavigatedTo labels the fields in the chosen
 * language and fills them from the settings stored under the key constants. btSave_Click writes
 * them back only when the port box holds a valid port.
 */
using ClassLibraryUniversal;
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace WinIPCamera
{
    /// <summary>
    /// The settings of the e-mail sent on a sound alarm
    /// </summary>
    public sealed partial class Email : Page
    {
        /// <summary>
        /// Public so that other code can read the same settings. Changing a key leaves values saved
        /// under the old key unread.
        /// </summary>
        public const string sEmailRecipientKey = "EmailRecipient";
        public const string sSmtpServerKey = "SmtpServer";
        public const string sSmtpPortKey = "SmtpPort";
        public const string sSmtpUserNameKey = "SmtpUserName";
        public const string sSmtpPasswordKey = "SmtpPassword";
        /// <summary>
        /// Used when no port has been saved yet.
        /// </summary>
        public const int iSmtpPortDefault = 587;

        public Email()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            tbTitle.Text = XRUtils.GetString("alarm_email");
            tbRecipient.Header = XRUtils.GetString("recipient_email_address");
            tbSmtpServer.Header = XRUtils.GetString("smtp_server");
            tbSmtpPort.Header = XRUtils.GetString("smtp_port");
            tbUserName.Header = XRUtils.GetString("user_name");
            pbPassword.Header = XRUtils.GetString("password");
            btSave.Content = XRUtils.GetString("save");

            tbRecipient.Text = Utility.GetOrSetDefaultSettingValue<string>(sEmailRecipientKey, string.Empty);
            tbSmtpServer.Text = Utility.GetOrSetDefaultSettingValue<string>(sSmtpServerKey, string.Empty);
            // Stored as an int and shown as text; the text is parsed back on save.
            tbSmtpPort.Text = Utility.GetOrSetDefaultSettingValue<int>(sSmtpPortKey, iSmtpPortDefault).ToString();
            tbUserName.Text = Utility.GetOrSetDefaultSettingValue<string>(sSmtpUserNameKey, string.Empty);
            pbPassword.Password = Utility.GetOrSetDefaultSettingValue<string>(sSmtpPasswordKey, string.Empty);
        }

        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            int iSmtpPort;
            // Accepts 1..65535 after trimming, so " 25 " saves 25. "0", "70000" or "abc" show the
            // message and save nothing, not even the other fields.
            if (int.TryParse(tbSmtpPort.Text.Trim(), out iSmtpPort) == false || iSmtpPort <= 0 || iSmtpPort > 65535)
            {
                Utility.ShowMessageAsync(XRUtils.GetString("please_enter_a_port_number_"));
                return;
            }
            Utility.SetSettingValue<string>(sEmailRecipientKey, tbRecipient.Text.Trim());
            Utility.SetSettingValue<string>(sSmtpServerKey, tbSmtpServer.Text.Trim());
            Utility.SetSettingValue<int>(sSmtpPortKey, iSmtpPort);
            Utility.SetSettingValue<string>(sSmtpUserNameKey, tbUserName.Text.Trim());
            // Not trimmed, so leading or trailing spaces stay part of the password.
            Utility.SetSettingValue<string>(sSmtpPasswordKey, pbPassword.Password);
            Utility.ShowMessageAsync(XRUtils.GetString("email_settings_saved_"));
        }
    }
}
