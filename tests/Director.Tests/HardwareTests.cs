using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using HttpStatusCode = Nancy.HttpStatusCode;
using Microsoft.PointOfService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    public class HardwareTests
    {
        private readonly DirectorHost host = DirectorHost.Instance;

        /// <summary>
        /// Fixed folder where a masked FreedomPay request is saved when saveXmlRequest is set; the
        /// save test deletes it afterward.
        /// </summary>
        private const string SaveFolder = @"C:\FreedomPayEMV\Certification\xml";

        /// <summary>
        /// Always sends a JSON body, an empty object when none is given, with the host's default
        /// credentials.
        /// </summary>
        private Reply Printer(string method, string route, JObject body = null) =>
            host.Send(method, "/printers/" + route, (body ?? new JObject()).ToString());

        private string PrinterText(string method, string route) => Printer(method, route).Text;

        /// <summary>
        /// The seven-digit storeId and two-digit terminalId let the tests check that masking keeps
        /// the length: "*******" and "**".
        /// </summary>
        private static JObject FreedomPay(string type, string order, string guid) => new JObject
        {
            ["requestType"] = type, ["storeId"] = "1234567", ["terminalId"] = "42", ["amount"] = "12.50", ["requestGuid"] = guid,
            ["requestId"] = "R-1", ["merchantReferenceCode"] = "M-1", ["orderNumber"] = order, ["freewayUrl"] = "http://localhost:9080/"
        };

        /// <summary>Runs <paramref name="action"/> with the spool folder variable <paramref name="name"/> naming a file, so the stand-in can't spool there.</summary>
        private static void WithSpoolUnwritable(string name, Action action)
        {
            var saved = Environment.GetEnvironmentVariable(name);
            // Points the variable at the test assembly's own file. Because a file has that path,
            // creating a directory there fails, and so does spooling.
            Environment.SetEnvironmentVariable(name, typeof(HardwareTests).Assembly.Location);
            // The old value is put back even when action throws; a null saved value removes the
            // variable.
            try { action(); }
            finally { Environment.SetEnvironmentVariable(name, saved); }
        }

        [Fact]
        public void DrawerKickSpoolsEscPosToTheReceiptPrinter()
        {
            var spool = Environment.GetEnvironmentVariable("WINSPOOL_DIR");
            var kick = new byte[] { 27, 112, 48, 55, 121 };
            // A fresh printer name means a new spool file, so its whole content must equal the
            // kick bytes.
            var name = "Receipt-" + Guid.NewGuid().ToString("N");
            var reply = host.Send("GET", "/cashdrawers/apg", query: "PrinterName=" + name).Json;
            Assert.True((bool)reply["isSuccessful"]);
            Assert.Equal($"'{name}' drawer kick initiated", (string)reply["message"]);
            Assert.Equal(kick, File.ReadAllBytes(Path.Combine(spool, name)));

            // Without a name, the installed TM-T88 queue (tests/run gives CUPS one) is kicked.
            var receipt = Path.Combine(spool, "EPSON_TM-T88V_Receipt");
            // The default queue's file may already hold kicks from earlier tests or runs, so only
            // the bytes after its old length are compared.
            var before = File.Exists(receipt) ? File.ReadAllBytes(receipt).Length : 0;
            Assert.Equal("'EPSON_TM-T88V_Receipt' drawer kick initiated", (string)host.Send("GET", "/cashdrawers/apg").Json["message"]);
            Assert.Equal(kick, File.ReadAllBytes(receipt).Skip(before));

            // a printer that can't take the job is reported
            WithSpoolUnwritable("WINSPOOL_DIR", () =>
            {
                var failed = host.Send("GET", "/cashdrawers/apg", query: "PrinterName=" + name).Json;
                // Both fields are joined into one string so a single assertion checks the false
                // flag and the message together.
                Assert.Equal($"False/'{name}' drawer kick failed", $"{failed["isSuccessful"]}/{failed["message"]}");
            });
        }

        [Fact]
        public void OposDrawersListOpenAndReportAlreadyOpenOrMissing()
        {
            Assert.Equal(new[] { "Cash_Drawer#1", "Cash_Drawer#2" }, host.Send("GET", "/cashdrawers/").Json.ToObject<string[]>());
            // a drawer that another holder has claimed is reported as such
            var explorer = new PosExplorer();
            // The test's own PosExplorer opens and claims the second drawer. Claims live in one
            // process-wide table, so the director's instance for that drawer fails to claim it.
            var holder = (CashDrawer)explorer.CreateInstance(explorer.GetDevices("CashDrawer")[1]);
            holder.Open();
            holder.Claim(1000);
            // %23 is the URL encoding of #.
            var claimed = host.Send("GET", "/cashdrawers/mmf", query: "CashDrawerName=Cash_Drawer%232").Json;
            Assert.Equal("False/Failed to claim (Cash_Drawer#2). It may be in use by another device.", $"{claimed["isSuccessful"]}/{claimed["message"]}");
            // Closing releases the claim so later requests can take the drawer.
            holder.Close();
            var opened = host.Send("GET", "/cashdrawers/mmf", query: "CashDrawerName=Cash_Drawer%231").Json;
            Assert.True((bool)opened["isSuccessful"]);
            Assert.Equal("Cash Drawer (Cash_Drawer#1) Opened", (string)opened["message"]);
            var again = host.Send("GET", "/cashdrawers/mmf").Json;
            Assert.False((bool)again["isSuccessful"]);
            Assert.Equal("Cash drawer (Cash_Drawer#1) is already open.", (string)again["message"]);
            var missing = host.Send("GET", "/cashdrawers/mmf", query: "CashDrawerName=Drawer9").Json;
            Assert.False((bool)missing["isSuccessful"]);
            Assert.StartsWith("Cash Drawer Not Found", (string)missing["message"]);
        }

        [Fact]
        public void ListsInstalledPrinters()
        {
            // The exact list comes from the printer queues the test run sets up.
            Assert.Equal(new[] { "BOCA_Lemur", "EPSON_TM-T88V_Receipt" }, host.Send("GET", "/printers/").Json.ToObject<string[]>());
        }

        [Fact]
        public void WebPrintJobIsPrintedOnTheQueueThread()
        {
            // a job the print component fails on is logged, and the queue goes on
            var failed = "Failed-" + Guid.NewGuid().ToString("N");
            WithSpoolUnwritable("SHOWARE_SPOOL", () =>
            {
                Printer("POST", "webprint", new JObject { ["printJobName"] = failed, ["ParameterStr"] = "" });
                // Splits the log on this job's printing line and takes what follows it; the result
                // is null until that line appears.
                Func<string> after = () => host.OnUi(() => host.Field<TextBox>("logTextBox").Text).Split(new[] { "Job " + failed + " printing" }, StringSplitOptions.None).ElementAtOrDefault(1);
                for (var i = 0; i < 100 && after()?.Contains("Jobs Completed") != true; i++) Thread.Sleep(100);
            });
            var job = "Ticket-" + Guid.NewGuid().ToString("N");
            // The reply only confirms queuing; the job is printed later on the queue thread.
            var reply = Printer("POST", "webprint", new JObject { ["printJobName"] = job, ["ParameterStr"] = "seat=A1" });
            Assert.Equal("Print job added to queue.", reply.Text);
            string printed = null;
            // Polls for about 10 seconds for a spool file whose Job line is exactly this name; the
            // trailing newline rules out longer names.
            for (var i = 0; i < 100 && printed == null; i++, Thread.Sleep(100))
                printed = Directory.Exists(Environment.GetEnvironmentVariable("SHOWARE_SPOOL"))
                    ? Directory.GetFiles(Environment.GetEnvironmentVariable("SHOWARE_SPOOL"), "*.job").Select(File.ReadAllText)
                        .FirstOrDefault(t => t.Contains("Job: " + job + "\n"))
                    : null;
            Assert.NotNull(printed);
            Assert.Contains("Parameters: seat=A1\n", printed);
        }

        [Fact]
        public void PrinterSelectionAndState()
        {
            var name = "Boca-" + Guid.NewGuid().ToString("N");
            Printer("POST", "selectprinter", new JObject { ["printerName"] = name });
            Assert.Equal(name, PrinterText("POST", "getprintername"));
            Assert.Contains(name, PrinterText("POST", "getprinterlist").Split(','));
            Assert.StartsWith(name + ",", PrinterText("GET", "getprinterlistwithactiveprinter"));
            Assert.StartsWith($"Printer '{name}' selected (not installed)", PrinterText("POST", "checkprinterstatus"));
            Assert.Contains($"for '{name}'", PrinterText("GET", "checkprintqueue"));
            Assert.Contains("User: " + Environment.UserName, PrinterText("POST", "getuserandnetworkinformation"));
        }

        [Fact]
        public void PrintSetupAndReportNavigation()
        {
            Printer("POST", "selectprinter", new JObject { ["printerName"] = "Boca" });
            Printer("POST", "rpxurl", new JObject { ["url"] = "http://localhost/t.rpx" });
            Printer("POST", "ticketstatusurl", new JObject { ["url"] = "http://localhost/status" });
            Printer("POST", "errorreporterurl", new JObject { ["url"] = "http://localhost/errors" });
            Printer("POST", "setautoconfirm", new JObject { ["confirm"] = 1 });
            Printer("POST", "setcanvassize", new JObject { ["width"] = "4in", ["height"] = "2in" });
            // These are posted with empty bodies, so verbosity and debug come out 0, and the
            // report is built from an empty string, which resets the page to 0. Two moveNext calls
            // and one moveBack then leave page 1, shown as page 2.
            foreach (var route in new[] { "seterrorverbosity", "setdebug", "buildreportfromstring", "movenext", "movenext", "moveback" })
                Printer("POST", route);
            // The preview count outlives each test, so it is read first and the status is expected
            // with one more.
            var previews = int.Parse(Regex.Match(PrinterText("POST", "checkprinterstatus"), @"previews (\d+)").Groups[1].Value);
            Printer("POST", "printpreview");
            Assert.Equal("Printer 'Boca' selected (not installed), auto-confirm 1, canvas 4in x 2in, report page 2 (no report), " +
                $"previews {previews + 1}, error verbosity 0, debug 0, rpx 'http://localhost/t.rpx', " +
                "ticket status 'http://localhost/status', error reporter 'http://localhost/errors'", PrinterText("POST", "checkprinterstatus"));

            // A local listener on port 9091 takes the one request sendtourl makes. Disposing the
            // response ends that request, and Result waits for it.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:9091/");
            listener.Start();
            var received = listener.GetContextAsync().ContinueWith(t =>
            {
                using (t.Result.Response) return t.Result.Request.HttpMethod + " " + new StreamReader(t.Result.Request.InputStream).ReadToEnd();
            });
            try
            {
                Printer("POST", "sendtourl", new JObject { ["url"] = "http://localhost:9091/form", ["formData"] = "seat=A1&row=2" });
                // The form data arrives as the raw body of a POST.
                Assert.Equal("POST seat=A1&row=2", received.Result);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void CashDrawerThroughTheActiveX()
        {
            // Setting a port makes the drawer status 1; it is 0 only while no port is set.
            Printer("POST", "setcashdrawer", new JObject { ["sPort"] = "COM3", ["sOpenChar"] = "27,112" });
            Assert.Equal("1", PrinterText("GET", "getcashdrawerstatus"));
            Assert.Equal("Cash drawer set on port 'COM3' with open character '27,112'", PrinterText("GET", "getcashdrawerstatusmsg"));
        }

        [Fact]
        public void FreedomPaySaleVoidCancelReachFreeway()
        {
            var guid = Guid.NewGuid().ToString();
            // One request GUID serves all three types. Sale must echo it as RequestGuid, while
            // void and cancel instead refer back to requestId R-1 as OrigRequestId.
            foreach (var type in new[] { "sale", "void", "cancel" })
            {
                var reply = host.Send("POST", "/freedompay/emv/" + type, FreedomPay(type, "INV-1", guid).ToString()).Json;
                // Shows the reply's message if the call failed.
                Assert.True((bool)reply["isSuccessful"], (string)reply["message"]);
                // item1 carries the response XML and item2 the masked request XML that was sent.
                var response = XElement.Parse((string)reply["data"]["item1"]);
                var request = XElement.Parse((string)reply["data"]["item2"]);
                Assert.Equal("ACCEPT", (string)response.Element("Decision"));
                Assert.Equal("INV-1", (string)response.Element("InvoiceNumber"));
                Assert.Equal(type == "sale" ? guid : "", (string)response.Element("RequestGuid"));
                Assert.Equal(type == "sale" ? "" : "R-1", (string)response.Element("OrigRequestId"));
                Assert.Equal("*******", (string)request.Element("StoreId"));
                Assert.Equal("**", (string)request.Element("TerminalId"));
            }
        }

        [Fact]
        public void FreedomPaySavesMaskedRequestOnlyInsideItsFolder()
        {
            var guid = Guid.NewGuid().ToString();
            try
            {
                var saved = FreedomPay("sale", "INV-2", guid);
                saved["saveXmlRequest"] = true;
                Assert.True((bool)host.Send("POST", "/freedompay/emv/sale", saved.ToString()).Json["isSuccessful"]);
                // The file is named from the order number, request type and GUID, such as
                // INV-2-sale-<guid>.xml.txt in the save folder, and holds the masked request.
                var file = XElement.Parse(File.ReadAllText(Path.Combine(SaveFolder, $"INV-2-sale-{guid}.xml.txt")));
                Assert.Equal("*******", (string)file.Element("StoreId"));
                Assert.Equal("**", (string)file.Element("TerminalId"));

                // An order number that climbs out of the folder must be refused, with no file
                // named after it in the working folder.
                saved["orderNumber"] = "../x";
                var escaped = host.Send("POST", "/freedompay/emv/sale", saved.ToString()).Json;
                Assert.False((bool)escaped["isSuccessful"]);
                Assert.False(File.Exists($"x-sale-{guid}.xml.txt"));
            }
            finally
            {
                // Removes the whole folder so saved requests do not pile up across runs.
                if (Directory.Exists(SaveFolder)) Directory.Delete(SaveFolder, true);
            }
        }
    }
}
