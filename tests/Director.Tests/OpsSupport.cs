/*
 * Shared base for the OPS tests: it wraps the singleton DirectorHost with JSON GET and POST
 * helpers and reads and writes the V1 service settings file. xUnit builds a new instance per test,
 * so the constructor snapshots the V1 file. Dispose then restores the reader, V1 mode, that file
 * and, when v2Changed is set, the V2 config.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Accesso.OnSitePayments.Contracts.Configuration;
using Director.Services;
using Newtonsoft.Json.Linq;

namespace Director.Tests
{
    /// <summary>Base of the onsite payment tests: the V1 file, OpsVersion V1, the reader and the V2 stand-in's config restored after each test.</summary>
    public abstract class OpsTestBase : IDisposable
    {
        protected const string V1File = @"C:\Program Files (x86)\ObneVio\OnsitePaymentService\appSettings.json";
        protected readonly DirectorHost host = DirectorHost.Instance;
        /// <summary>
        /// Tests set this after writing V2 config, so Dispose resets that config with an empty
        /// SetRequest.
        /// </summary>
        protected bool v2Changed;
        private readonly string v1;

        protected OpsTestBase()
        {
            v1 = File.ReadAllText(V1File);
        }

        public void Dispose()
        {
            // Reconnects only if a test left the reader disconnected, since each togglePad call
            // flips the state.
            if (host.Form.isReaderDisconnected) host.Send("POST", "/ops/togglePad");
            DirectorHost.SetOpsVersion("V1");
            File.WriteAllText(V1File, v1);
            if (v2Changed) new OpsV2ConfigService().SetConfig(new SetRequest());
        }

        protected JToken Get(string path, string query = null) => host.Send("GET", path, query: query).Json;

        /// <summary>
        /// A string body is sent as is, which lets tests post "" or invalid JSON; anything else is
        /// serialized to JSON.
        /// </summary>
        protected JToken Post(string path, object body, string query = null) =>
            host.Send("POST", path, body as string ?? JToken.FromObject(body).ToString(), query).Json;

        protected static JObject V1Settings => JObject.Parse(File.ReadAllText(V1File));

        protected static void WriteV1(JObject settings) => File.WriteAllText(V1File, settings.ToString());

        protected static string DirectorLog()
        {
            // FileShare.ReadWrite lets the log be read while the host keeps it open for writing.
            using (var s = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "Director.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s)) return r.ReadToEnd();
        }

        /// <summary>Established connections from a client on this machine to <paramref name="port"/>.</summary>
        protected static int ConnectionsTo(int port) =>
            new[] { "/proc/net/tcp", "/proc/net/tcp6" }.SelectMany(File.ReadAllLines).Skip(1)
                .Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Count(f => f[2].EndsWith(":" + port.ToString("X4")) && f[3] == "01");

        protected static int ClosedPort()
        {
            // Port 0 makes the OS pick a free loopback port; after Stop nothing listens on it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// SKU, code and description all derive from the name, so tests can tell items apart after
        /// mapping.
        /// </summary>
        protected static JObject Item(string name, int quantity, double price) => new JObject
        {
            ["productSKU"] = "SKU-" + name, ["productName"] = name, ["quantity"] = quantity, ["unitPrice"] = price,
            ["productDescription"] = name + " ticket", ["taxAmount"] = 0.5, ["taxIncluded"] = true, ["productCode"] = "PC-" + name
        };
    }
}
