/*
 * Checks how the sound alarm's e-mail is built and that sending it reaches an SMTP server at the
 * given host and port. The second test starts a loopback listener and begins waiting for one
 * connection. It then sends through Main.SendEmailAsync and looks for the envelope and headers in
 * the lines the client wrote, with ReceiveOneMailAsync playing the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using WinIPCamera;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The sound alarm's e-mail (built from the Email page's settings, sent with MailKit) and its Pro gate.
    /// </summary>
    public class PagesTests
    {
        [Theory]
        [InlineData("camera@example.com", "camera@example.com")]   // the SMTP user is an address: it sends
        [InlineData("camerauser", "owner@example.com")]            // else the recipient sends to itself
        public void AlarmMessageHasTheSettingsRecipientSubjectAndBody(string sUserName, string sExpectedSender)
        {
            // Arguments are recipient, SMTP user name, subject and body, in that order, as the
            // asserts bear out; Assert.Single also checks that exactly one To and one From mailbox
            // are set.
            MimeMessage message = Main.CreateAlarmMessage("owner@example.com", sUserName, "Win IP Camera Pro: sound alarm", "sound alarm 10:00");

            Assert.Equal("owner@example.com", Assert.Single(message.To.Mailboxes).Address);
            Assert.Equal(sExpectedSender, Assert.Single(message.From.Mailboxes).Address);
            Assert.Equal("Win IP Camera Pro: sound alarm", message.Subject);
            Assert.Equal("sound alarm 10:00", message.TextBody);
        }

        [Fact]
        public async Task AlarmEmailReachesTheSmtpServerOfTheSettings()
        {
            // Port 0 lets the operating system pick a free port, read back once the listener has
            // started.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                // The accept starts before sending, so the listener is already waiting when the
                // client connects.
                Task<string> tReceived = ReceiveOneMailAsync(listener);
                MimeMessage message = Main.CreateAlarmMessage("owner@example.com", "camera@example.com", "alarm subject", "alarm body");

                // WaitAsync caps each await at 20 seconds, so a stalled conversation fails the
                // test instead of hanging it.
                await Main.SendEmailAsync(message, "127.0.0.1", iPort, string.Empty, string.Empty).WaitAsync(TimeSpan.FromSeconds(20));
                string sReceived = await tReceived.WaitAsync(TimeSpan.FromSeconds(20));

                Assert.Contains("MAIL FROM:<camera@example.com>", sReceived);
                Assert.Contains("RCPT TO:<owner@example.com>", sReceived);
                Assert.Contains("Subject: alarm subject", sReceived);
                Assert.Contains("alarm body", sReceived);
            }
            finally
            {
                // Stopping in finally releases the port even when an assertion or a timeout
                // throws.
                listener.Stop();
            }
        }

        // A minimal SMTP server: accepts one message and returns the whole conversation the client sent
        static async Task<string> ReceiveOneMailAsync(TcpListener listener)
        {
            // CRLF line ends match SMTP's line format, and AutoFlush sends each reply at once,
            // because the client waits for it before writing its next command.
            using (TcpClient client = await listener.AcceptTcpClientAsync())
            using (NetworkStream stream = client.GetStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                StringBuilder sbReceived = new StringBuilder();
                // True from the DATA command to the lone dot that ends the message; lines in that
                // span get no reply.
                bool bData = false;
                string sLine;
                await writer.WriteLineAsync("220 localhost ESMTP");
                // Commands and message text are both appended, so the result holds the client's
                // whole side; a closed connection ends the loop with null.
                while ((sLine = await reader.ReadLineAsync()) != null)
                {
                    sbReceived.AppendLine(sLine);
                    if (bData)
                    {
                        if (sLine == ".")
                        {
                            bData = false;
                            await writer.WriteLineAsync("250 OK");
                        }
                    }
                    else if (sLine.StartsWith("EHLO", StringComparison.OrdinalIgnoreCase))
                        await writer.WriteLineAsync("250 localhost");
                    else if (sLine.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                    {
                        bData = true;
                        await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    }
                    else if (sLine.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                    {
                        // After answering QUIT the loop ends, and the using blocks close the
                        // connection.
                        await writer.WriteLineAsync("221 Bye");
                        break;
                    }
                    else
                        await writer.WriteLineAsync("250 OK");
                }
                return (sbReceived.ToString());
            }
        }
    }
}
