/*
 * Exercises the camera's HTTP server through its static helpers. These cover request parsing,
 * Basic and Digest authentication against users stored in a temporary JSON database, and the
 * access decision by path, user profile, anonymous setting and Pro flag. They also cover the byte
 * layouts of MJPEG multipart frames, response heads and WAV audio. Authentication tests first add
 * one admin and one viewer, and the class belongs to a shared xUnit collection, so its tests never
 * run in parallel with others in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Samples.SimpleCommunication;
using WinIPCamera;
using WinIPCamera.Models;
using Xunit;
using Access = Microsoft.Samples.SimpleCommunication.StepServer.Access;

namespace Tests
{
    /// <summary>
    /// The camera's HTTP server: the parts of its request handling that run without WinRT
    /// </summary>
    [Collection("UserDatabase")]
    public class StepServerTests
    {
        // RFC 2617 section 3.5's example
        const string sRfcNonce = "dcd98b7102dd2f0e8b11d0f600bfb0c093";
        /// <summary>
        /// Its response value holds only for method GET and the nonce above, with qop auth, nc 1
        /// and cnonce 0a4f113b.
        /// </summary>
        const string sRfcDigest = "Digest username=\"Mufasa\", realm=\"testrealm@host.com\", nonce=\"dcd98b7102dd2f0e8b11d0f600bfb0c093\", " +
            "uri=\"/dir/index.html\", qop=auth, nc=00000001, cnonce=\"0a4f113b\", response=\"6629fae49393a05397450978507c4ef1\", " +
            "opaque=\"5ccc069c403ebaf9f0171e9517f40e41\"";

        /// <summary>
        /// The database path is chosen only on the first call, as a fresh file in the temp folder,
        /// so later calls write the same two users to the same file.
        /// </summary>
        static async Task AddUsersAsync()
        {
            if (string.IsNullOrEmpty(App.DBPath))
            {
                App.DBPath = Path.Combine(Path.GetTempPath(), "StepServerTests_" + Guid.NewGuid().ToString("N") + ".json");
            }
            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "Mufasa", sPassword = "Circle Of Life", sProfile = UserDatabase.sAdminProfile });
            await UserDatabase.AddOrUpdateUserAsync(new User { sUserName = "guest", sPassword = "guest1", sProfile = UserDatabase.sViewerProfile });
        }

        [Fact]
        public void ParseRequest_ReadsRequestLinePathQueryAndHeaders()
        {
            byte[] abHead = Encoding.ASCII.GetBytes("GET /SnapShot?seconds=2.5&x=1 HTTP/1.1\r\nHost: 127.0.0.1:8080\r\nauthorization:  Basic abc \r\n\r\nBODY");
            // The head ends where the blank line starts, and the four CRLF bytes plus BODY follow
            // it, so the index is Length - 8.
            int iEnd = PCLMellavan.Extensions.IndexOf(abHead, Encoding.ASCII.GetBytes("\r\n\r\n"));
            Assert.Equal(abHead.Length - 8, iEnd);

            StepServer.StepRequest request = StepServer.ParseRequest(Encoding.ASCII.GetString(abHead, 0, iEnd));

            Assert.Equal("GET", request.sMethod);
            Assert.Equal("/SnapShot?seconds=2.5&x=1", request.sTarget);
            // The path is the target without its query string, which GetQueryValue then searches
            // by name.
            Assert.Equal(StepServer.sPathSnapshot, request.sPath);
            Assert.Equal("2.5", StepServer.GetQueryValue(request.sQuery, "seconds"));
            // Header lookup ignores case, the value comes back trimmed of the extra spaces, and a
            // missing header gives an empty string rather than null.
            Assert.Equal("127.0.0.1:8080", request.GetHeader("host"));
            Assert.Equal("Basic abc", request.GetHeader("Authorization"));
            Assert.Equal(string.Empty, request.GetHeader("Content-Length"));
        }

        [Theory]
        [InlineData("GET /mjpeg")]
        [InlineData("GET mjpeg HTTP/1.1")]
        public void ParseRequest_RefusesWhatIsNoRequestLine(string sHead)
        {
            // Null comes back for a request line with no HTTP version and for a target that does
            // not begin with a slash.
            Assert.Null(StepServer.ParseRequest(sHead + "\r\nHost: x"));
        }

        [Fact]
        public async Task Authenticate_Basic_RightPasswordGivesTheUser_WrongOneNobody()
        {
            await AddUsersAsync();
            string sRight = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("guest:guest1"));
            string sWrong = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("guest:guest2"));
            string sUnknown = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("nobody:guest1"));

            // A right Basic header yields the stored user with its profile; a wrong password, an
            // unknown name, undecodable Base64 or an empty header all yield null.
            User user = StepServer.Authenticate(sRight, "GET", "n");

            Assert.Equal("guest", user.sUserName);
            Assert.Equal(UserDatabase.sViewerProfile, user.sProfile);
            Assert.Null(StepServer.Authenticate(sWrong, "GET", "n"));
            Assert.Null(StepServer.Authenticate(sUnknown, "GET", "n"));
            Assert.Null(StepServer.Authenticate("Basic %%%", "GET", "n"));
            Assert.Null(StepServer.Authenticate(string.Empty, "GET", "n"));
        }

        [Fact]
        public async Task Authenticate_Digest_KnownResponsePasses()
        {
            await AddUsersAsync();

            // The third argument is the nonce the server handed out, and it must equal the
            // header's nonce, as the next test shows.
            User user = StepServer.Authenticate(sRfcDigest, "GET", sRfcNonce);

            Assert.Equal("Mufasa", user.sUserName);
            Assert.Equal(UserDatabase.sAdminProfile, user.sProfile);
        }

        [Fact]
        public async Task Authenticate_Digest_WrongResponseOrNonceFails()
        {
            await AddUsersAsync();

            // Changing one hex digit of the response, or passing a nonce other than the header's,
            // makes the check fail.
            Assert.Null(StepServer.Authenticate(sRfcDigest.Replace("6629fae4", "6629fae5"), "GET", sRfcNonce));
            Assert.Null(StepServer.Authenticate(sRfcDigest, "GET", "a nonce this server gave"));
        }

        [Fact]
        public void CheckAccess_ViewerWatchesButIsRefusedCommands()
        {
            User userViewer = new User { sUserName = "v", sPassword = "v", sProfile = UserDatabase.sViewerProfile };
            User userAdmin = new User { sUserName = "a", sPassword = "a", sProfile = UserDatabase.sAdminProfile };

            // Arguments are path, user, anonymous viewers allowed, and Pro active. A viewer may
            // watch the MJPEG stream but gets Forbidden on a command even with Pro, while an admin
            // is granted it. An unknown path gives NotFound rather than a refusal.
            Assert.Equal(Access.Granted, StepServer.CheckAccess(StepServer.sPathMJPEG, userViewer, false, false));
            Assert.Equal(Access.Forbidden, StepServer.CheckAccess(StepServer.sPathSwitchCamera, userViewer, false, true));
            Assert.Equal(Access.Granted, StepServer.CheckAccess(StepServer.sPathSwitchCamera, userAdmin, false, true));
            Assert.Equal(Access.Granted, StepServer.CheckAccess(StepServer.sPathSnapshot, userAdmin, false, false));
            Assert.Equal(Access.NotFound, StepServer.CheckAccess("/nothing", userAdmin, false, true));
        }

        [Fact]
        public void CheckAccess_ProFeaturesOnlyWithPro()
        {
            User userAdmin = new User { sUserName = "a", sPassword = "a", sProfile = UserDatabase.sAdminProfile };

            // Without Pro, Pro-only paths give ProFeature even to an admin, and the same audio
            // path is granted once Pro is on.
            Assert.Equal(Access.ProFeature, StepServer.CheckAccess(StepServer.sPathFlashlightOn, userAdmin, false, false));
            Assert.Equal(Access.ProFeature, StepServer.CheckAccess(StepServer.sPathAudio, userAdmin, false, false));
            Assert.Equal(Access.Granted, StepServer.CheckAccess(StepServer.sPathAudio, userAdmin, false, true));
        }

        [Theory]
        [InlineData(false, true, Access.Unauthorized)]
        [InlineData(true, false, Access.Unauthorized)]
        [InlineData(true, true, Access.Granted)]
        public void CheckAccess_AnonymousViewerOnlyWithTheSetting(bool bAllowAnonymous, bool bPro, Access accessExpected)
        {
            // With no user, the page is served only when anonymous access is allowed and Pro is
            // on; with either one missing the result is Unauthorized.
            Assert.Equal(accessExpected, StepServer.CheckAccess(StepServer.sPathPage, null, bAllowAnonymous, bPro));
            // a command without credentials gets the challenge, also while anonymous viewers are let in, so that an admin can log in
            Assert.Equal(Access.Unauthorized, StepServer.CheckAccess(StepServer.sPathStreamingOff, null, bAllowAnonymous, bPro));
        }

        [Fact]
        public void BuildMultipartFrame_BoundaryHeadersJPEGAndLineEnd()
        {
            byte[] abJPEG = { 0xFF, 0xD8, 0x01, 0x02, 0xFF, 0xD9 };

            // The frame is the boundary line, Content-Type and Content-Length headers, a blank
            // line, the JPEG bytes and a closing CRLF before the next boundary.
            byte[] abFrame = StepServer.BuildMultipartFrame(abJPEG);

            string sExpectedHead = "--" + StepServer.sBoundary + "\r\nContent-Type: image/jpeg\r\nContent-Length: 6\r\n\r\n";
            Assert.Equal(sExpectedHead, Encoding.ASCII.GetString(abFrame, 0, sExpectedHead.Length));
            Assert.Equal(abJPEG, abFrame.Skip(sExpectedHead.Length).Take(6).ToArray());
            Assert.Equal(new byte[] { 13, 10 }, abFrame.Skip(sExpectedHead.Length + 6).ToArray());
            // A length of -1 leaves Content-Length out, as a multipart/x-mixed-replace stream has
            // no fixed length; the head still ends with the blank line.
            string sResponseHead = Encoding.ASCII.GetString(StepServer.BuildResponseHead("200 OK", "multipart/x-mixed-replace; boundary=" + StepServer.sBoundary, -1, null));
            Assert.StartsWith("HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=" + StepServer.sBoundary + "\r\n", sResponseHead);
            Assert.DoesNotContain("Content-Length", sResponseHead);
            Assert.EndsWith("\r\n\r\n", sResponseHead);
        }

        [Fact]
        public void BuildWave_Is8kHz16BitMonoPCM()
        {
            // Three μ-law bytes decode to three 16-bit samples, six bytes of PCM.
            byte[] abPCM = PCLMellavan.G711.DecodeG711MuLawBytes(new byte[] { 0xFF, 0x00, 0x80 }, 0, 3);

            byte[] abWave = StepServer.BuildWave(abPCM);

            Assert.Equal("RIFF", Encoding.ASCII.GetString(abWave, 0, 4));
            // RIFF size is the file length minus 8: the 44-byte header less 8 is 36, plus 6 data
            // bytes.
            Assert.Equal(36 + 6, BitConverter.ToInt32(abWave, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(abWave, 8, 8));
            // These are fixed offsets of the 44-byte WAV header: sample rate at 24, bits per
            // sample at 34, data size at 40 and samples from 44.
            Assert.Equal(8000, BitConverter.ToInt32(abWave, 24));
            Assert.Equal(16, BitConverter.ToInt16(abWave, 34));
            Assert.Equal(6, BitConverter.ToInt32(abWave, 40));
            Assert.Equal(abPCM, abWave.Skip(44).ToArray());
        }
    }
}
