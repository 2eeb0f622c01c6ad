/*
 * Drives the shared DirectorHost instance in two ways: over HTTP through its Send helpers and
 * their Reply results, and on the window's UI thread through OnUi and the Field lookup of controls
 * by field name. The tests cover the window's log, channel label and reader toggle, the liveness
 * and identity routes, key pairing and header authentication, switching the release channel, the
 * update check, and the error and CORS answers. The release channel is state shared by every test
 * in the process. Tests that change it therefore put it back, and checks compare against whatever
 * channel is current rather than a fixed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Nancy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    public class DiagnosticTests
    {
        private readonly DirectorHost host = DirectorHost.Instance;

        /// <summary>
        /// Reads the Channel setting of Director.Properties.Settings by reflection. By default it
        /// reads the live Default instance. With fromFile it reads a fresh instance built through
        /// the non-public constructor, which loads the stored values again, so a match there shows
        /// a change was saved and not only held in memory.
        /// </summary>
        private static string Channel(bool fromFile = false)
        {
            var type = typeof(MainForm).Assembly.GetType("Director.Properties.Settings");
            var settings = fromFile ? Activator.CreateInstance(type, true) : type.GetProperty("Default").GetValue(null);
            return (string)type.GetProperty("Channel").GetValue(settings);
        }

        /// <summary>
        /// Control properties are read through OnUi so the read runs on the thread that owns the
        /// window.
        /// </summary>
        private string Label => host.OnUi(() => host.Field<Label>("channelLabel").Text);

        /// <summary>
        /// Posts the channel without authenticated: false, so it goes out with the host's default
        /// credentials, and returns the reply's JSON.
        /// </summary>
        private JToken SetChannel(string channel) =>
            host.Send("POST", "/director/channel", new JObject { ["channel"] = channel }.ToString()).Json;

        private static Dictionary<string, IEnumerable<string>> UserHeader(string value) =>
            new Dictionary<string, IEnumerable<string>> { ["DirectorUserHeader"] = new[] { value } };

        /// <summary>
        /// Encrypts with OAEP padding (the true argument) and base64-encodes the result. With a
        /// 1024-bit key, OAEP with SHA-1 fits at most 128 - 2*20 - 2 = 86 bytes of UTF-8, plenty
        /// for "tester".
        /// </summary>
        private static string Encrypt(RSACryptoServiceProvider key, string user) =>
            Convert.ToBase64String(key.Encrypt(Encoding.UTF8.GetBytes(user), true));

        [Fact]
        public void WindowLogsChannelAndReaderToggle()
        {
            // A fresh GUID keeps this line distinct from anything earlier tests logged into the
            // same window.
            var text = "line " + Guid.NewGuid();
            // Logging from a worker thread checks that Log can be called off the UI thread, and
            // Join makes sure the call has returned before the log is read.
            var worker = new Thread(() => host.Form.Log(text));
            worker.Start();
            worker.Join();
            Bootstrapper.LogToUi(text + " again");
            var log = host.OnUi(() => host.Field<TextBox>("logTextBox").Text);
            // Expects a yyyy-MM-dd HH:mm:ss stamp, two spaces, the text and a line break that may
            // be CRLF or LF.
            Assert.Matches(@"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  " + Regex.Escape(text) + "\r?\n", log);
            Assert.Contains(text + " again", log);

            // Sets only the window's label, then sets it back to the current setting so the label
            // matches the settings again for other tests.
            host.OnUi(() => { host.Form.SetChannel("dev"); return 0; });
            Assert.Equal("Release channel: dev", Label);
            host.OnUi(() => { host.Form.SetChannel(Channel()); return 0; });

            var item = host.Field<ToolStripMenuItem>("disconnectReaderToolStripMenuItem");
            // Each click flips both the flag and the item's check mark. The first click must give
            // true, so the reader starts connected, and two clicks leave it as it was.
            foreach (var expected in new[] { true, false })
            {
                host.OnUi(() => { item.PerformClick(); return 0; });
                Assert.Equal(expected, host.Form.isReaderDisconnected);
                Assert.Equal(expected, host.OnUi(() => item.Checked));
            }
        }

        [Fact]
        public void LivenessAndIdentity()
        {
            // The liveness route gives the same message to GET and POST, without credentials.
            foreach (var method in new[] { "GET", "POST" })
                Assert.Equal("Director is listening on port 8888", (string)host.Send(method, "/ping", authenticated: false).Json["message"]);
            // The root route reports the machine name, the assembly's informational version and
            // the current channel, all without credentials.
            var root = host.Send("GET", "/", authenticated: false).Json;
            Assert.Equal(Environment.MachineName, (string)root["machineName"]);
            var version = typeof(MainForm).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;
            Assert.Equal(version, (string)root["version"]);
            Assert.Equal(Channel(), (string)root["channel"]);
            Assert.Equal(version, (string)host.Send("GET", "/version", authenticated: false).Json["message"]);
        }

        [Fact]
        public void PairedDirectorConfirmsAuthentication()
        {
            // The shared host is already paired, so configuration reports configured, and
            // /confirmAuth passes only with the host's credentials and answers 401 without them.
            Assert.True((bool)host.Send("GET", "/configuration", authenticated: false).Json["data"]["configured"]);
            Assert.Equal("Auth was successful", (string)host.Send("GET", "/confirmAuth").Json["message"]);
            Assert.Equal(HttpStatusCode.Unauthorized, host.Send("GET", "/confirmAuth", authenticated: false).Status);
        }

        [Fact]
        public void KeyIsSetOnceAndOnlyItsHeadersAuthenticate()
        {
            // A separate unpaired engine keeps this pairing away from the shared host's key.
            var engine = DirectorHost.UnpairedEngine();
            RSACryptoServiceProvider first = new RSACryptoServiceProvider(1024), second = new RSACryptoServiceProvider(1024);
            Reply Auth(string header) => host.SendTo(engine, "GET", "/confirmAuth", authenticated: false, headers: UserHeader(header));
            // ToXmlString(true) exports the private parameters as well, which lets the director
            // decrypt headers encrypted with that key's public half.
            Reply Pair(RSACryptoServiceProvider key) => host.SendTo(engine, "POST", "/configuration", new JObject { ["pk"] = key.ToXmlString(true) }.ToString(), false);

            Assert.False((bool)host.SendTo(engine, "GET", "/configuration", authenticated: false).Json["data"]["configured"]);
            // Before any key is set, even a well-formed header is refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Auth(Encrypt(first, "tester")).Status);
            Assert.Equal("Director Initialized", (string)Pair(first).Json["message"]);
            // The second key is refused, so the first stays in force, as the checks below show.
            Assert.Equal("Director already initialized", (string)Pair(second).Json["message"]);

            Assert.Equal(HttpStatusCode.OK, Auth(Encrypt(first, "tester")).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Auth(Encrypt(second, "tester")).Status);
            // A base64 string not made with the key, a plain string and a missing header are all
            // refused.
            Assert.Equal(HttpStatusCode.Unauthorized, Auth("bm9wZQ==").Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Auth("v1-shutdown").Status);
            Assert.Equal(HttpStatusCode.Unauthorized, host.SendTo(engine, "GET", "/confirmAuth", authenticated: false).Status);
        }

        [Fact]
        public void ChannelSwitchUpdatesSettingsAndWindow()
        {
            var before = Channel();
            var got = host.Send("GET", "/director/channel", authenticated: false).Json;
            Assert.Equal(before, (string)got["channel"]);
            Assert.Equal(new[] { "stable", "beta", "dev" }, got["potentialChannels"].ToObject<string[]>());
            // before is whatever channel is current, and next always differs from it: beta goes to
            // dev, anything else goes to beta.
            var next = before == "beta" ? "dev" : "beta";
            try
            {
                // Changing the channel needs credentials: the anonymous post gets 401 and leaves
                // the setting untouched.
                var anonymous = host.Send("POST", "/director/channel", new JObject { ["channel"] = next }.ToString(), authenticated: false);
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Status);
                Assert.Equal(before, Channel());
                Assert.True((bool)SetChannel(next)["isSuccessful"]);
                Assert.Equal(next, Channel());
                // The fresh settings instance shows the new channel was saved, and the label shows
                // the window was told.
                Assert.Equal(next, Channel(fromFile: true));
                Assert.Equal("Release channel: " + next, Label);
            }
            finally
            {
                // Restores the starting channel even when an assertion fails, since the setting
                // outlives this test.
                SetChannel(before);
            }
        }

        [Fact]
        public void UnknownOrEmptyChannelIsRejectedAndNothingSaved()
        {
            var before = Channel();
            // A name outside the list, an empty string and a JSON null are each refused with the
            // same message.
            foreach (var channel in new[] { "gold", "", null })
            {
                var reply = SetChannel(channel);
                Assert.False((bool)reply["isSuccessful"]);
                Assert.Equal("Invalid channel. Valid: stable, beta, dev", (string)reply["message"]);
            }
            // Nothing changed in memory, in the stored settings or on the window.
            Assert.Equal(before, Channel());
            Assert.Equal(before, Channel(fromFile: true));
            Assert.Equal("Release channel: " + before, Label);
        }

        [Fact]
        public void UpdateCheckRunsTheUpdaterForTheChannel()
        {
            // The route needs no credentials and answers at once, before the updater's result is
            // known.
            var reply = host.Send("POST", "/director/checkForUpdates", authenticated: false).Json;
            Assert.True((bool)reply["isSuccessful"]);
            Assert.Equal($"Update check triggered for channel '{Channel()}'.", (string)reply["message"]);

            // No network here: the updater reports its failed download in a message box, closed so it holds nothing up.
            Form box = null;
            // Polls up to 150 times, 100 ms apart (about 15 seconds), for a window titled Update
            // Check Failed, the caption the updater uses for a failed check when ReportErrors is
            // set.
            for (var i = 0; i < 150 && box == null; i++, Thread.Sleep(100))
                box = host.OnUi(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Update Check Failed"));
            Assert.NotNull(box);
            // Close runs through Invoke on the thread that owns the box.
            box.Invoke(new Action(box.Close));
        }

        [Fact]
        public void ErrorsAnswerWithSplashPageAndCorsHeaders()
        {
            // An unknown route gives 404 with the splash page text and a wildcard CORS origin.
            var notFound = host.Send("GET", "/nothing", authenticated: false);
            Assert.Equal(HttpStatusCode.NotFound, notFound.Status);
            Assert.Contains("Director could not serve this request.", notFound.Text);
            Assert.Equal("*", notFound.Response.Headers["Access-Control-Allow-Origin"]);

            // A send-to-URL whose upload fails comes back as a 500 with the same splash page and
            // header.
            var failed = host.Send("POST", "/printers/sendtourl", new JObject { ["url"] = "http://localhost:1/" }.ToString());
            Assert.Equal(HttpStatusCode.InternalServerError, failed.Status);
            Assert.Contains("Director could not serve this request.", failed.Text);
            Assert.Equal("*", failed.Response.Headers["Access-Control-Allow-Origin"]);

            const string origin = "https://pos.localhost";
            // A preflight with an Origin header gets that origin echoed back instead of the
            // wildcard, and must allow POST and the DirectorUserHeader used for authentication.
            var preflight = host.Send("OPTIONS", "/ops/makeSaleRequest", authenticated: false, headers: new Dictionary<string, IEnumerable<string>>
            {
                ["Origin"] = new[] { origin }, ["Access-Control-Request-Method"] = new[] { "POST" }
            });
            Assert.Equal(HttpStatusCode.OK, preflight.Status);
            Assert.Equal(origin, preflight.Response.Headers["Access-Control-Allow-Origin"]);
            Assert.Contains("POST", preflight.Response.Headers["Access-Control-Allow-Methods"]);
            Assert.Contains("DirectorUserHeader", preflight.Response.Headers["Access-Control-Allow-Headers"]);
        }
    }
}
