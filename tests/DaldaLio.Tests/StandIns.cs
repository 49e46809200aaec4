using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DaldaLio;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldaLio.Tests
{
    /// <summary>
    /// Starts stubs/GoogleServer on a free loopback port once for all tests, points the settings
    /// at it and puts stubs/browser first on PATH. The stand-ins' stores live as long as the
    /// process, so each test makes and finds its own records.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly string BaseUrl;
        private readonly Process server;
        private static readonly HttpClient http = new HttpClient();

        public StandIns()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            string dll = Path.Combine(Root, "stubs", "GoogleServer", "bin", "Debug", "net10.0", "GoogleServer.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + BaseUrl) { RedirectStandardOutput = true, RedirectStandardError = true });
            server.StandardOutput.ReadLine();
            server.BeginErrorReadLine();

            // Saved tokens go under a folder of this run's own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("daldalio-").FullName);
            Environment.SetEnvironmentVariable("DALDALIO_OAUTH_URL", BaseUrl);
            Environment.SetEnvironmentVariable("DALDALIO_DRIVE_URL", BaseUrl + "drive/v3/");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Exchanges a code at the stand-in token endpoint for a real pair of tokens.</summary>
        public JObject NewTokens()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = "test-code" });
            return JObject.Parse(http.PostAsync(BaseUrl + "token", form).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>A MAC-form session string (base64 of session_source=MAC&...) with the given or new tokens.</summary>
        public string MacSession(JObject tokens = null)
        {
            tokens ??= NewTokens();
            string session = "session_source=MAC&access_token=" + tokens["access_token"] + "&refresh_token=" + tokens["refresh_token"]
                           + "&scope=" + WebUtility.UrlEncode("https://mail.google.com/") + "&expires_in=3600&token_type=Bearer";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(session));
        }

        /// <summary>A new facade signed in through LoadSession, as the host signs in.</summary>
        public DaldaLioHandler SignedIn()
        {
            DaldaLioHandler handler = new DaldaLioHandler();
            Assert.True(handler.LoadSession(MacSession()), handler.GetLastError());
            return handler;
        }

        public void Dispose()
        {
            server.Kill();
        }

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
