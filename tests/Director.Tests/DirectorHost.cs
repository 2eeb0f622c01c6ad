using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Director.Modules;
using Nancy;
using Nancy.IO;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Director.Tests
{
    /// <summary>
    /// Director as Program joins it: the real MainForm on its own UI thread (under Xvfb), the ShoWare
    /// stand-in handed to PrinterModule as the launcher does, and the real Bootstrapper's Nancy engine.
    /// </summary>
    public sealed class DirectorHost
    {
        private static readonly Lazy<DirectorHost> instance = new Lazy<DirectorHost>(() => new DirectorHost());

        public static DirectorHost Instance => instance.Value;

        public MainForm Form { get; private set; }

        public string UserHeader { get; }

        private readonly Dictionary<string, INancyEngine> engines = new Dictionary<string, INancyEngine>();

        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024);

        private DirectorHost()
        {
            PrinterModule.Printing = new ShoWareActiveX.ShoWarePrintingStandIn();
            // Director's Windows paths are plain file names in the run's working folder (tests/run sets WORK).
            Directory.SetCurrentDirectory(Environment.GetEnvironmentVariable("WORK") ?? Directory.GetCurrentDirectory());
            var ready = new ManualResetEventSlim();
            Exception failure = null;
            var ui = new Thread(() =>
            {
                try
                {
                    Form = new MainForm();
                    Form.Load += (s, e) => ready.Set();
                    Application.Run(Form);
                }
                catch (Exception e) { failure = e; ready.Set(); }
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            if (!ready.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("MainForm did not load");
            if (failure != null) throw failure;
            UserHeader = Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes("tester"), true));
        }

        /// <summary>Pairs the engine of the current OpsVersion with this host's key (POST /configuration).</summary>
        public INancyEngine Engine
        {
            get
            {
                var version = ConfigurationManager.AppSettings["OpsVersion"];
                if (!engines.TryGetValue(version, out var engine))
                {
                    var bootstrapper = new Bootstrapper();
                    bootstrapper.Initialise();
                    engine = engines[version] = bootstrapper.GetEngine();
                    Send(engine, "POST", "/configuration", new JObject { ["pk"] = rsa.ToXmlString(true) }.ToString(), null, false);
                }
                return engine;
            }
        }

        public Reply Send(string method, string path, string body = null, string query = null, bool authenticated = true,
            IDictionary<string, IEnumerable<string>> headers = null)
            => Send(Engine, method, path, body, query, authenticated, headers);

        /// <summary>A new engine of the current OpsVersion that no key has paired yet.</summary>
        public static INancyEngine UnpairedEngine()
        {
            var bootstrapper = new Bootstrapper();
            bootstrapper.Initialise();
            return bootstrapper.GetEngine();
        }

        public Reply SendTo(INancyEngine engine, string method, string path, string body = null, bool authenticated = true,
            IDictionary<string, IEnumerable<string>> headers = null)
            => Send(engine, method, path, body, null, authenticated, headers);

        /// <summary>Runs <paramref name="action"/> on the main window's UI thread and returns its result.</summary>
        public T OnUi<T>(Func<T> action) => (T)Form.Invoke(action);

        /// <summary>A designer field of the main window (control or menu item) by name.</summary>
        public T Field<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        private Reply Send(INancyEngine engine, string method, string path, string body, string query, bool authenticated,
            IDictionary<string, IEnumerable<string>> headers = null)
        {
            headers = headers ?? new Dictionary<string, IEnumerable<string>>();
            headers["Content-Type"] = new[] { "application/json" };
            if (!headers.ContainsKey("Accept")) headers["Accept"] = new[] { "application/json" };
            if (authenticated) headers["DirectorUserHeader"] = new[] { UserHeader };
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            var url = new Url { Scheme = "https", HostName = "localhost", Port = 8888, Path = path, Query = query ?? "" };
            var request = new Request(method, url, RequestStream.FromStream(new MemoryStream(bytes), bytes.Length, true), headers);
            var context = engine.HandleRequest(request);
            using (var stream = new MemoryStream())
            {
                context.Response.Contents(stream);
                return new Reply(context.Response, stream.ToArray());
            }
        }

        /// <summary>Sets the OpsVersion appSetting in this run's config file, as Director's own config saves do.</summary>
        public static void SetOpsVersion(string version)
        {
            var file = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var doc = XDocument.Load(file);
            foreach (var add in doc.Root.Element("appSettings").Elements("add"))
                if ((string)add.Attribute("key") == "OpsVersion") add.SetAttributeValue("value", version);
            doc.Save(file);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps the cached configuration: drop it so the file is read again.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }
    }

    public class Reply
    {
        public Reply(Response response, byte[] body)
        {
            Response = response;
            Body = body;
        }

        public Response Response { get; }

        public byte[] Body { get; }

        public HttpStatusCode Status => Response.StatusCode;

        public string Text => Encoding.UTF8.GetString(Body);

        public JToken Json => JToken.Parse(Text);
    }
}
