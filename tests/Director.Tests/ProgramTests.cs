/*
 * Launches the built DirectorLauncher.exe under mono and talks to it over https on localhost:8888
 * with certificate checks turned off. It checks startup, a channel change that survives restarts,
 * OPS version switches that restart the process, and shutdown. Authenticated calls send "tester"
 * encrypted with an RSA key that the test first posts to /configuration. The finally block kills
 * only launcher processes that were not running before the test, then restores the launcher config
 * file and the ops-state sidecar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    /// <summary>
    /// Director started as its users start it here (mono DirectorLauncher.exe), reached over https on port 8888;
    /// a restart keeps the release channel it saved.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// This resolves four directories up from the test output to src/bin/Release, where the log
        /// and restart-message.txt are also looked up.
        /// </summary>
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin/Release"));
        private const string Sidecar = "/usr/share/ObneVio/Director/ops-state.json";
        /// <summary>
        /// Each test instance gets a fresh 1024-bit key, and its private XML is posted to
        /// configuration so the server can decrypt the user header.
        /// </summary>
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);
        private readonly HttpClient client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        private JToken Call(string method, string route, JObject body = null, bool authenticated = false)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "https://localhost:8888/" + route);
            request.Headers.Add("Accept", "application/json");
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            // The true argument selects OAEP padding, and the ciphertext is sent as base64.
            if (authenticated)
                request.Headers.Add("DirectorUserHeader", Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("tester"), true)));
            // The call blocks on the result, and EnsureSuccessStatusCode throws on a non-2xx
            // status, so a failed call surfaces as an exception.
            return JToken.Parse(client.SendAsync(request).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result);
        }

        private bool Ping()
        {
            // Any failure, such as a refused connection, a timeout or an error status, counts as
            // not answering, which the startup and shutdown waits rely on.
            try { return (bool)Call("GET", "ping")["isSuccessful"]; }
            catch (Exception) { return false; }
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 200 ms until the condition holds or the time is up; 60 seconds gives at
            // most about 300 checks.
            for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
                if (condition()) return true;
            return false;
        }

        private static string LogSince(long offset)
        {
            // FileShare.ReadWrite lets the test read the log while the running Director is still
            // writing to it.
            using (var stream = new FileStream(Path.Combine(Bin, "logs", "Director.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private static int[] Launchers() => Process.GetProcessesByName("DirectorLauncher").Select(p => p.Id).ToArray();

        [Fact]
        public void StartsRestartsOnOpsVersionChangeAndShutsDown()
        {
            var config = Path.Combine(Bin, "DirectorLauncher.exe.config");
            var savedConfig = File.ReadAllBytes(config);
            // A null value records that the sidecar did not exist, so the finally block deletes it
            // instead of rewriting it.
            var savedSidecar = File.Exists(Sidecar) ? File.ReadAllBytes(Sidecar) : null;
            // Ids of launchers already running, so the cleanup and the final process check leave
            // them alone.
            var others = Launchers();
            try
            {
                Assert.False(Ping(), "something already answers on port 8888");
                Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "DirectorLauncher.exe")}\"")
                {
                    UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory
                }).Dispose();
                Assert.True(WaitFor(Ping, 60), "Director did not answer /ping");
                var channel = (string)Call("GET", "")["channel"];
                // Picks a channel other than the current one so the change can be seen after each
                // restart: beta becomes dev, anything else becomes beta.
                var next = channel == "beta" ? "dev" : "beta";
                Call("POST", "configuration", new JObject { ["pk"] = rsa.ToXmlString(true) });
                Assert.True((bool)Call("POST", "director/channel", new JObject { ["channel"] = next }, true)["isSuccessful"]);

                // The null pass checks the default V1 without a restart, then V2 and V1 each force
                // a restart.
                foreach (var version in new[] { null, "V2", "V1" })
                {
                    if (version != null)
                    {
                        // The log length is taken before the version change so LogSince only sees
                        // what the restart writes.
                        var offset = new FileInfo(Path.Combine(Bin, "logs", "Director.log")).Length;
                        var message = $"[OPS] OpsVersion was changed to {version} and Director was restarted.";
                        Assert.True((bool)Call("POST", "ops/version", new JObject { ["version"] = version }, true)["data"]["requiresRestart"]);
                        Assert.True(WaitFor(() => LogSince(offset).Contains(message), 60), "no restart message for " + version);
                        Assert.True(WaitFor(Ping, 60), "Director did not come back after the restart");
                        Assert.Equal(next, (string)Call("GET", "")["channel"]);
                        // Waits one second before reading the log, so a second copy of the restart
                        // message would be caught by the count.
                        Thread.Sleep(1000);
                        var log = LogSince(offset);
                        // Splitting on the message gives n+1 pieces for n occurrences, so a result
                        // of 1 means it appeared exactly once.
                        Assert.Equal(1, log.Split(new[] { message }, StringSplitOptions.None).Length - 1);
                        Assert.DoesNotContain("OpsVersion was changed to " + (version == "V1" ? "V2" : "V1"), log);
                        Assert.False(File.Exists(Path.Combine(Bin, "restart-message.txt")));
                    }
                    // The key is posted again on every pass, restarts included, before the
                    // authenticated version query.
                    Call("POST", "configuration", new JObject { ["pk"] = rsa.ToXmlString(true) });
                    Assert.Equal(version ?? "V1", (string)Call("GET", "ops/version", authenticated: true)["data"]["version"]);
                }

                // Puts the original channel back before shutting down.
                Call("POST", "director/channel", new JObject { ["channel"] = channel }, true);
                Assert.Equal("shutting down", (string)Call("POST", "shutdown")["status"]);
                Assert.True(WaitFor(() => !Ping(), 30), "Director still answers after /shutdown");
                // The check passes once every launcher still running was already running before
                // the test.
                Assert.True(WaitFor(() => Launchers().All(others.Contains), 30), "Director process still running after /shutdown");
            }
            finally
            {
                foreach (var leftover in Process.GetProcessesByName("DirectorLauncher").Where(p => !others.Contains(p.Id)))
                    try { leftover.Kill(); } catch (Exception) { }
                File.WriteAllBytes(config, savedConfig);
                if (savedSidecar != null) File.WriteAllBytes(Sidecar, savedSidecar);
                else File.Delete(Sidecar);
            }
        }
    }
}
