/*
 * Exercises each way a DaldaLioHandler signs in and what each leaves behind. The cases are calls
 * made before any sign-in, a browser consent flow whose stored token a later handler reuses, a
 * clientless flow where the caller hands back an encoded consent response, a session string saved
 * here and loaded by a separate host process, and Disconnect revoking the token. Failures show as
 * "!!ERROR!!" from string calls or false from bool calls, and the reason is then read from
 * GetLastError. Several tests change process-wide environment variables.
 */
using System.Diagnostics;
using System.Text;
using DaldaLio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DaldaLio.Tests
{
    /// <summary>
    /// The collection keeps these tests from running in parallel with the other classes in it,
    /// which matters because XDG_DATA_HOME and PATH are changed for the whole process.
    /// </summary>
    [Collection("stand-ins")]
    public class AuthTests
    {
        private readonly StandIns standIns;

        /// <summary>
        /// xUnit passes in the collection's shared StandIns instance, so every test class here uses
        /// the same one.
        /// </summary>
        public AuthTests(StandIns standIns)
        {
            this.standIns = standIns;
        }

        [Fact]
        public void CallsBeforeSignInReportNotAuthenticated()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            // Disconnect on a handler that never signed in is still asserted to succeed.
            Assert.True(handler.Disconnect(), handler.GetLastError());

            // Without a sign-in the folder call returns the "!!ERROR!!" marker instead of
            // throwing, and GetLastError then carries code -16001.
            Assert.Equal("!!ERROR!!", handler.GetFirstFolder("mail"));
            Assert.Contains("Code: -16001", handler.GetLastError());
        }

        [Fact]
        public void BrowserSignInAsksOnceAndStoresTheToken()
        {
            // No stored token: the broker opens the consent page through stubs/browser/xdg-open.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daldalio-").FullName);
            // The fresh temporary XDG_DATA_HOME gives this handler an empty data directory, so
            // Authorize finds no saved token and goes through consent.
            DaldaLioHandler handler = new DaldaLioHandler();

            Assert.True(handler.Authorize(), handler.GetLastError());
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("mail"));

            // A second handler finds the stored token and signs in with no browser at hand.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Drops the first PATH entry up to its first colon, so "a:b:c" becomes "b:c". With no
            // colon, IndexOf gives -1, the substring starts at 0, and PATH is kept whole.
            Environment.SetEnvironmentVariable("PATH", path.Substring(path.IndexOf(':') + 1));
            DaldaLioHandler second = new DaldaLioHandler();
            bool signedIn = second.Authorize();
            // PATH is restored before asserting, because a failing Assert throws and would
            // otherwise leave the shortened PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Assert.True(signedIn, second.GetLastError());
            Assert.NotEqual("!!ERROR!!", second.GetFirstFolder("mail"));
        }

        [Fact]
        public void ClientlessSignInExchangesTheCode()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            // Only the client id inside the text returned by BeginSession is checked.
            Assert.Contains("client_id=PLACEHOLDER-CLIENT-ID", handler.BeginSession());

            // The consent response is query-style text (iss, code, scope) sent as Base64 of its
            // UTF-8 bytes. The true argument selects the clientless path that takes it.
            string response = Convert.ToBase64String(Encoding.UTF8.GetBytes("iss=https://accounts.google.com&code=4/consent-code&scope=https://mail.google.com/"));
            Assert.True(handler.Authorize(true, response), handler.GetLastError());
            Assert.NotEqual("!!ERROR!!", handler.GetFirstFolder("task"));

            // Disconnect revokes the sign-in and drops its saved token, so the next sign-in is new.
            Assert.True(handler.Disconnect(), handler.GetLastError());
            Assert.True(handler.Authorize(), handler.GetLastError());
            Assert.True(handler.Disconnect(), handler.GetLastError());

            // An empty response has no code to exchange and fails with -16009, the same code the
            // refused exchange below reports.
            Assert.False(handler.Authorize(true, ""));
            Assert.Contains("Code: -16009", handler.GetLastError());

            // The token endpoint refuses a code with no value (400): reported like the other
            // failures, and the extracted client secrets are deleted.
            string refused = Convert.ToBase64String(Encoding.UTF8.GetBytes("iss=https://accounts.google.com&code=&scope=https://mail.google.com/"));
            Assert.False(handler.Authorize(true, refused));
            Assert.Contains("Code: -16009", handler.GetLastError());
            // The secrets file is looked for as auth2.json under the local application data
            // folder, with the subpath exactly as written.
            string secrets = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\PCINC\GMANIPULATOR\DaldaLio";
            Assert.False(File.Exists(Path.Combine(secrets, "auth2.json")));
        }

        [Fact]
        public void SavedSessionLoadsInAFreshProcess()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            // MacSession from the fixture yields a session string the handler loads without any
            // consent step. SaveSession turns the handler's state back into a string.
            Assert.True(handler.LoadSession(standIns.MacSession()), handler.GetLastError());
            string session = handler.SaveSession();
            Assert.NotEqual("!!ERROR!!", session);

            // An empty session string makes LoadSession return false with code -16008.
            Assert.False(handler.LoadSession(""));
            Assert.Contains("Code: -16008", handler.GetLastError());

            string host = Path.Combine(StandIns.Root, "examples", "DaldaLioHost", "bin", "Debug", "net10.0", "DaldaLioHost.dll");
            // The DaldaLioHost example is started with stdin and stdout redirected so the test can
            // drive it. Its own empty XDG_DATA_HOME leaves the session string as its only way to
            // sign in.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + host + "\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory("daldalio-").FullName;
            using Process process = Process.Start(start);
            // Each input line names a method and its argument, and the asserts expect "Method =>
            // result" lines back. Closing stdin gives the host end of input, so ReadToEnd can
            // finish once the host exits.
            process.StandardInput.WriteLine("LoadSession|" + session);
            process.StandardInput.WriteLine("GetFirstFolder|mail");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            Assert.Contains("LoadSession => True", output);
            Assert.Contains("GetFirstFolder => INBOX", output);
        }

        [Fact]
        public void DisconnectRevokesTheTokenAndEndsTheSession()
        {
            // The test keeps its own tokens object, so the refresh token can be tried directly
            // against the token endpoint after the revoke.
            JObject tokens = standIns.NewTokens();
            DaldaLioHandler handler = new DaldaLioHandler();
            Assert.True(handler.LoadSession(standIns.MacSession(tokens)), handler.GetLastError());

            Assert.True(handler.Disconnect(), handler.GetLastError());
            // After Disconnect the handler reports -16001, as it does before any sign-in.
            Assert.Equal("!!ERROR!!", handler.GetFirstFolder("mail"));
            Assert.Contains("Code: -16001", handler.GetLastError());

            // The revoke ended the whole sign-in: its refresh token gets no new access token.
            var refresh = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = (string)tokens["refresh_token"] });
            // The refresh request is posted straight to the fixture's token endpoint, bypassing
            // the handler; both .Result calls block until the response arrives.
            Assert.Contains("invalid_grant", new HttpClient().PostAsync(standIns.BaseUrl + "token", refresh).Result.Content.ReadAsStringAsync().Result);

            // A token that the sign-in service never issued can't be revoked.
            string unknown = Convert.ToBase64String(Encoding.UTF8.GetBytes("session_source=MAC&access_token=unknown&refresh_token=unknown&scope=x"));
            // LoadSession accepts a session built from an unknown token, so the refusal shows up
            // only when Disconnect tries to revoke it.
            Assert.True(handler.LoadSession(unknown), handler.GetLastError());
            Assert.False(handler.Disconnect());
        }
    }
}
