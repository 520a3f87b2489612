/*
 * Plays a siren and sends one alarm e-mail for each alarm, and only in the Pro (ad-free licence)
 * version. StartAlarm uses bAlarmRunning as a latch, rewinds and plays meSiren, and starts
 * SendAlarmEmailAsync without awaiting it. SendAlarmEmailAsync reads the SMTP settings, builds the
 * message with CreateAlarmMessage and sends it with SendEmailAsync. StopAlarm clears the latch, so
 * the next StartAlarm can raise a new alarm.
 */
using ClassLibraryUniversal;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml;

namespace WinIPCamera
{
    public sealed partial class Main
    {
        //an alarm lasts as long as the siren plays, so that one alarm sends one e-mail
        bool bAlarmRunning = false;

        // bAudioAlarmGoing has risen while tsAudioAlarm is on
        void StartAlarm()
        {
            try
            {
                //the siren and the alarm e-mail are Pro features
                if (bAlarmRunning || Utility.GetOrSetDefaultSettingValue<bool>(App.sAdFreeLicenseStatusKey, false) == false)
                    return;

                // The latch is set before the siren starts, so calls made while the siren plays
                // return at the guard above. It is cleared again in the catch below and in
                // StopAlarm.
                bAlarmRunning = true;
                string sAlarm = XRUtils.GetString("sound_alarm_") + " " + DateTime.Now.ToString();
                sStatus = sAlarm;
                // Rewinding makes each alarm play the siren from its start, even if an earlier
                // play stopped partway.
                meSiren.Position = TimeSpan.Zero;
                meSiren.Play();
                // This call is not awaited, so StartAlarm returns before the e-mail goes out. The
                // e-mail's failures are logged inside SendAlarmEmailAsync and never reach this
                // catch.
                SendAlarmEmailAsync(sAlarm);
            }
            catch (Exception ex)
            {
                bAlarmRunning = false;
                Utility.LogMessageJsonExAsynch("Exception in StartAlarm():", ex);
            }
        }

        void StopAlarm()
        {
            bAlarmRunning = false;
            meSiren.Stop();
        }

        // the e-mail settings come from the Email page
        async void SendAlarmEmailAsync(string sAlarm)
        {
            try
            {
                string sRecipient = Utility.GetOrSetDefaultSettingValue<string>(Email.sEmailRecipientKey, string.Empty);
                string sSmtpServer = Utility.GetOrSetDefaultSettingValue<string>(Email.sSmtpServerKey, string.Empty);
                int iSmtpPort = Utility.GetOrSetDefaultSettingValue<int>(Email.sSmtpPortKey, Email.iSmtpPortDefault);
                string sUserName = Utility.GetOrSetDefaultSettingValue<string>(Email.sSmtpUserNameKey, string.Empty);
                string sPassword = Utility.GetOrSetDefaultSettingValue<string>(Email.sSmtpPasswordKey, string.Empty);
                // An empty recipient or server means no e-mail is sent. The port falls back to
                // Email.iSmtpPortDefault when no port is stored.
                if (string.IsNullOrEmpty(sRecipient) || string.IsNullOrEmpty(sSmtpServer))
                    return;

                // The subject is the page title, ": " and the alarm text. The body puts the alarm
                // text, the LAN browser URL and the WAN browser URL on separate lines.
                MimeMessage mmAlarm = CreateAlarmMessage(sRecipient, sUserName, sTitle + ": " + sAlarm,
                    sAlarm + Environment.NewLine + sURL_LAN_Browser + Environment.NewLine + sURL_WAN_Browser);
                await SendEmailAsync(mmAlarm, sSmtpServer, iSmtpPort, sUserName, sPassword);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in SendAlarmEmailAsync():", ex);
            }
        }

        //the sender is the SMTP user when it is an address, else the (first) recipient
        internal static MimeMessage CreateAlarmMessage(string sRecipient, string sUserName, string sSubject, string sBody)
        {
            MimeMessage mmAlarm = new MimeMessage();
            // InternetAddressList.Parse accepts a list of several addresses. A recipient text that
            // does not parse makes MimeKit throw, and the caller logs that.
            mmAlarm.To.AddRange(InternetAddressList.Parse(sRecipient));
            // A user name without '@' is not treated as an address, so the first parsed recipient
            // becomes the sender.
            if (sUserName != null && sUserName.Contains("@"))
                mmAlarm.From.Add(MailboxAddress.Parse(sUserName));
            else
                mmAlarm.From.Add(mmAlarm.To.Mailboxes.First());
            mmAlarm.Subject = sSubject;
            mmAlarm.Body = new TextPart("plain") { Text = sBody };
            return mmAlarm;
        }

        internal static async Task SendEmailAsync(MimeMessage mmEmail, string sSmtpServer, int iSmtpPort, string sUserName, string sPassword)
        {
            using (SmtpClient oSmtpClient = new SmtpClient())
            {
                // SecureSocketOptions.Auto lets MailKit choose implicit SSL or STARTTLS from the
                // port and from what the server offers.
                await oSmtpClient.ConnectAsync(sSmtpServer, iSmtpPort, SecureSocketOptions.Auto);
                // An empty user name skips authentication, for servers that relay without a login.
                if (string.IsNullOrEmpty(sUserName) == false)
                    await oSmtpClient.AuthenticateAsync(sUserName, sPassword);
                await oSmtpClient.SendAsync(mmEmail);
                // Passing true sends QUIT before closing. The using block disposes the client even
                // when any of these awaits throws.
                await oSmtpClient.DisconnectAsync(true);
            }
        }
    }
}
