/*
 * Drives the V1 side of the OPS routes through the host. It covers payments and how they map from
 * the V1 settings file, reader toggling, log serving, service control, V1 config reads and merges,
 * migration and encryption-key routes, version reporting and install detection. Payment tests post
 * JSON and check both the request the host built (opsRequest) and the response it got back; the
 * values come from the V1 file, which the base class restores after each test. Files and folders
 * created outside that file are removed in finally blocks. Several tests read only the part of the
 * Director log written after a recorded length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    public class OpsV1Tests : OpsTestBase
    {
        [Fact]
        public void V1PaymentsGoThroughTheOpsV1Service()
        {
            // The body uses payment_index while the built request shows paymentIndex; customerId
            // passes through, and merchantId 4242 comes from the V1 file's 3CxPayment section.
            var sale = Post("/ops/makeSaleRequest", new JObject
            {
                ["transactionAmount"] = 12.5, ["referenceNumber"] = "16", ["customerId"] = "9",
                ["gpsSubsequentPaymentRequest"] = new JObject { ["payment_index"] = 2, ["cartItems"] = new JArray(Item("A", 1, 2.5), Item("B", 3, 1)) }
            })["data"];
            var approved = sale["opsResponse"];
            Assert.True((bool)approved["isApproved"]);
            Assert.Equal(12.5, (double)approved["approvedAmount"]);
            // The payment reference is GPS-, then the transaction id, a dash and the payment
            // account id.
            Assert.Equal("GPS-" + approved["transactionId"] + "-" + approved["paymentAccountId"], (string)approved["gpsTransResponse"]["paymentReference"]);
            // pinPadId 12345 is the V1 file's TID parsed as a number.
            Assert.Equal(12345, (int)sale["opsRequest"]["pinPadId"]);
            var gps = sale["opsRequest"]["gpsSubsequentPaymentRequest"];
            Assert.Equal("9/4242/2", $"{gps["customerId"]}/{gps["merchantId"]}/{gps["paymentIndex"]}");
            // each cart item is its own object with its own values
            Assert.Equal(new[] { "SKU-A/PC-A/A ticket/1", "SKU-B/PC-B/B ticket/3" },
                gps["cartItems"].Select(i => $"{i["productSKU"]}/{i["productCode"]}/{i["productDescription"]}/{i["quantity"]}"));

            // a subsequent payment without cart items
            var noItems = Post("/ops/makeSaleRequest", new JObject { ["transactionAmount"] = 1, ["gpsSubsequentPaymentRequest"] = new JObject { ["payment_index"] = 1 } });
            // The reply's message serves as the failure text.
            Assert.True((bool)noItems["data"]["opsResponse"]["isApproved"], (string)noItems["message"]);

            // An amount of 0 is declined with a reason rather than failing the call.
            var refund = Post("/ops/makeRefundRequest", new { transactionAmount = 0 })["data"]["opsResponse"];
            Assert.Equal("Declined", (string)refund["statusCode"]);
            Assert.Equal("Refund declined: the transaction amount must be positive.", (string)refund["errors"]);

            // Reversals carry the pin pad as laneId instead of pinPadId.
            var reversal = Post("/ops/makeReversalRequest", new { transactionAmount = 12.5, originalReference = "16" })["data"];
            Assert.True((bool)reversal["opsResponse"]["isApproved"]);
            Assert.Equal(12345, (int)reversal["opsRequest"]["laneId"]);

            var auth = Post("/ops/makeAuthorizationRequest", new { transactionAmount = 3, paymentAccountId = "tok-16" })["data"]["authResponse"];
            // The authorization echoes the token and the amount it was given.
            Assert.Equal("Approved/tok-16/3", $"{auth["statusCode"]}/{auth["paymentAccountId"]}/{auth["approvedAmount"]}");

            var inquiry = Post("/ops/makeTransactionInquiry", new { transactionAmount = 4, gpRefundPaymentRequest = new { paymentReference = "P1" } })["data"];
            // The refund reference is GPR-, then the transaction id, a dash and the posted
            // paymentReference P1.
            Assert.Equal("GPR-" + inquiry["opsResponse"]["transactionId"] + "-P1", (string)inquiry["opsResponse"]["gpRefundResponse"]["refundReference"]);
            Assert.Equal(12345, (int)inquiry["opsRequest"]["pinPadId"]);
            // each call's channel is shut down
            Assert.Equal(0, ConnectionsTo(50051));
        }

        [Fact]
        public void TogglePadFlipsReaderStateWindowAndTrayItem()
        {
            // The tray item is looked up by its name in the systray menu.
            var item = (ToolStripMenuItem)host.Form.systrayMenu.Items["disconnectReaderToolStripMenuItem"];
            Assert.True((bool)Get("/ops/pinPadAvailable")["data"]["isPinPadAvailable"]);
            // The loop runs true then false, so the reader ends connected again.
            foreach (var disconnected in new[] { true, false })
            {
                Assert.Equal(disconnected, (bool)Post("/ops/togglePad", "")["data"]["isReaderDisconnected"]);
                Assert.Equal(disconnected, host.Form.isReaderDisconnected);
                // Checked is read through Invoke so the read runs on the menu's UI thread.
                Assert.Equal(disconnected, (bool)host.Form.systrayMenu.Invoke((Func<bool>)(() => item.Checked)));
                Assert.Equal(disconnected, (bool)Get("/ops/readerStatus")["data"]["isReaderDisconnected"]);
                // Pin pad availability is the inverse of the disconnected flag.
                Assert.Equal(!disconnected, (bool)Get("/ops/pinPadAvailable")["data"]["isPinPadAvailable"]);
            }
        }

        [Fact]
        public void LogsAreServedByDayAndGzippedWhenAskedAndLarge()
        {
            // The first two are the client and service log folders in the install folder;
            // "ops-elsewhere" is relative to the working directory, and the last folder holds the
            // V2 logs.
            const string opc = @"C:\Program Files (x86)\ObneVio\OnsitePaymentClient\Logs", ops = @"C:\Program Files (x86)\ObneVio\OnsitePaymentService\Logs";
            string[] dirs = { opc, ops, "ops-elsewhere", @"C:\Diagnostics" };
            try
            {
                foreach (var dir in dirs) Directory.CreateDirectory(dir);
                // The client log is over 2000 characters, large enough to be gzipped, while the
                // six-character service log below is not.
                File.WriteAllText(Path.Combine(opc, "accesso.OnsitePaymentClient20240102.txt"), new string('o', 2000) + "opc-end");
                File.WriteAllText(Path.Combine(ops, "accesso.OnsitePaymentService20240102.txt"), "ops-v1");
                File.WriteAllText(Path.Combine("ops-elsewhere", "accesso.OnsitePaymentService20240102.txt"), "ops-v1-elsewhere");
                File.WriteAllText(Path.Combine(dirs[3], "b_onsite_payments_2024-01-02.log"), "ops-v2-b");
                File.WriteAllText(Path.Combine(dirs[3], "a_onsite_payments_2024-01-02.log"), "ops-v2-a");
                var gzip = new Dictionary<string, IEnumerable<string>> { ["Accept-Encoding"] = new[] { "gzip, deflate" } };
                // Fetches a route for the same day the file names above carry.
                Func<string, Reply> day = path => host.Send("GET", path, query: "date=2024-01-02");

                var director = host.Send("GET", "/ops/logs/director").Text;
                // The reply starts with a header line naming the log file's full path.
                Assert.StartsWith("=== " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "Director.log") + " ===", director);
                Assert.Contains("Director started", director);
                // A day with no log gives an empty body.
                Assert.Equal("", host.Send("GET", "/ops/logs/director", query: "date=2001-01-01").Text);

                var zipped = host.Send("GET", "/ops/logs/opc", query: "date=2024-01-02", headers: gzip);
                Assert.Equal("gzip", zipped.Response.Headers["Content-Encoding"]);
                // Decompressing the gzip body gives exactly the uncompressed reply for the same
                // day.
                using (var reader = new StreamReader(new GZipStream(new MemoryStream(zipped.Body), CompressionMode.Decompress)))
                    Assert.Equal(day("/ops/logs/opc").Text, reader.ReadToEnd());
                Assert.Contains("opc-end", day("/ops/logs/opc").Text);

                var small = host.Send("GET", "/ops/logs/ops", query: "date=2024-01-02", headers: gzip);
                Assert.False(small.Response.Headers.ContainsKey("Content-Encoding"));
                // Small bodies are sent plain even when gzip is accepted, and the text starts with
                // the number of files found.
                Assert.StartsWith("[files=1]", small.Text);
                Assert.Contains("ops-v1", small.Text);
                var settings = V1Settings;
                // logging.Location in the V1 file moves where service logs are looked up.
                settings["logging"]["Location"] = "ops-elsewhere";
                WriteV1(settings);
                Assert.Contains("ops-v1-elsewhere", day("/ops/logs/ops").Text);

                // In V2 mode the service logs come from the onsite_payments files in the last
                // folder: two here, with the a file before the b file although b was written
                // first.
                DirectorHost.SetOpsVersion("V2");
                var v2 = day("/ops/logs/ops").Text;
                Assert.StartsWith("[files=2]", v2);
                Assert.InRange(v2.IndexOf("ops-v2-a"), 0, v2.IndexOf("ops-v2-b"));
            }
            finally
            {
                // Deletes each folder together with its contents.
                foreach (var dir in dirs) if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ServiceStatusAndRestartReportTheServiceControllerFailure()
        {
            // Both the status and restart routes fail and report the NotImplementedException
            // message.
            foreach (var reply in new[] { Get("/ops/status"), Post("/ops/restartOpsService", "") })
            {
                Assert.False((bool)reply["isSuccessful"]);
                Assert.Equal(new NotImplementedException().Message, (string)reply["message"]);
            }
        }

        [Fact]
        public void V1ConfigIsReadAndMergedIntoTheFile()
        {
            var read = Get("/ops/config", "version=V1");
            // The message names the file that was read.
            Assert.StartsWith("Read from: " + V1File, (string)read["message"]);
            Assert.Equal("12345", (string)read["data"]["threeCxPayment"]["TID"]);
            // The API exposes the file's 3CxPayment section only as threeCxPayment.
            Assert.Null(read["data"]["3CxPayment"]);

            // Only TID and Timeout are posted; every other value must survive the merge.
            Assert.True((bool)Post("/ops/config", new { threeCxPayment = new { TID = "999" }, paymentCommonConfig = new { Timeout = 30 } }, "version=V1")["isSuccessful"]);
            var file = V1Settings;
            // The merged file keeps the 3CxPayment key, not threeCxPayment, and keeps the URL,
            // MerchantId, Port, Gateway and logging values that were not posted.
            Assert.Null(file["threeCxPayment"]);
            Assert.Equal("999/127.0.0.1:1234/4242", $"{file["3CxPayment"]["TID"]}/{file["3CxPayment"]["URL"]}/{file["3CxPayment"]["MerchantId"]}");
            Assert.Equal("50051/3CxPayment/30/7", $"{file["paymentCommonConfig"]["Port"]}/{file["paymentCommonConfig"]["Gateway"]}/{file["paymentCommonConfig"]["Timeout"]}/{file["logging"]["opsLogFileDays"]}");

            // An unparsable body fails and leaves the file's JSON unchanged.
            Assert.False((bool)Post("/ops/config", "not json", "version=V1")["isSuccessful"]);
            Assert.Equal(file.ToString(), V1Settings.ToString());
        }

        [Fact]
        public void MigrationChecksAndV1EncryptionKeys()
        {
            // With the V1 file present, both migration routes fail with the
            // NotImplementedException message.
            foreach (var route in new[] { "/ops/config/migrate", "/ops/config/migrate/validate" })
            {
                var reply = Get(route);
                Assert.False((bool)reply["isSuccessful"]);
                Assert.Equal(new NotImplementedException().Message, (string)reply["message"]);
            }
            // With the file gone, migrate reports the missing path instead; Dispose puts the file
            // back.
            File.Delete(V1File);
            Assert.Equal("V1 config file not found: " + V1File, (string)Get("/ops/config/migrate")["message"]);

            Assert.False((bool)Get("/ops/v1/encryptionkeys/status")["data"]["configured"]);
            try
            {
                // An Adyen key alone is rejected; the default key is required.
                Assert.False((bool)Post("/ops/v1/encryptionkeys", new { v1EncKeyAdyen = "a" })["isSuccessful"]);
                Assert.True((bool)Post("/ops/v1/encryptionkeys", new { v1EncKeyDefault = "k", v1EncKeyAdyen = "a" })["data"]["configured"]);
                Assert.True((bool)Get("/ops/v1/encryptionkeys/status")["data"]["configured"]);
            }
            finally
            {
                // Posts an empty key set in finally, whether or not the asserts passed.
                Post("/ops/v1/encryptionkeys", "{}");
            }
        }

        [Fact]
        public void VersionIsReportedInvalidVersionsRejectedAndV2InstallPreferred()
        {
            var version = Get("/ops/version")["data"];
            Assert.Equal("V1", (string)version["version"]);
            // Only the type of isAdministrator is checked, since its value depends on how the
            // tests run.
            Assert.Equal(JTokenType.Boolean, version["isAdministrator"].Type);
            // Lowercase v2, an unknown version and a missing one are all rejected alike; unlike
            // OpsVersionState.Save, this route does not normalize case.
            foreach (var body in new[] { "{\"version\":\"v2\"}", "{\"version\":\"V3\"}", "{}" })
            {
                var reply = Post("/ops/version", body);
                Assert.Equal("False/Invalid version. Must be V1 or V2.", $"{reply["isSuccessful"]}/{reply["message"]}");
            }
            // The rejected posts leave the version at V1.
            Assert.Equal("V1", (string)Get("/ops/version")["data"]["version"]);

            const string v2Exe = @"C:\Program Files (x86)\ObneVio\OnsitePaymentsV2\Accesso.OnSitePaymentsV2.exe";
            // An empty file at the V2 executable path is enough for detection to count V2 as
            // installed.
            File.WriteAllText(v2Exe, "");
            try
            {
                var detected = Get("/ops/detect-installation")["data"];
                // With both installs present, detection picks V2 and states why.
                Assert.Equal("V2/True/True/Both V1 and V2 are installed; V2 preferred",
                    $"{detected["detectedVersion"]}/{detected["isV1Installed"]}/{detected["isV2Installed"]}/{detected["reason"]}");
            }
            finally
            {
                File.Delete(v2Exe);
            }
        }

        [Fact]
        public void V1FileGivesPinPadMerchantGatewayAndConfiguredState()
        {
            // Posts the same fields to the given payment route and returns the data part.
            Func<string, JToken> pay = route => Post("/ops/" + route, new { transactionAmount = 2, ticketNumber = "5", referenceNumber = "9", shiftId = "S", originalReference = "R" })["data"];
            Get("/ops/readerStatus");
            // Records the log length so that only lines written by this test are searched.
            var mark = DirectorLog().Length;
            var settings = V1Settings;
            // Non-numeric TID and MerchantId both fall back to 0, and each is logged.
            settings["3CxPayment"]["TID"] = "42x";
            settings["3CxPayment"]["MerchantId"] = "M1";
            WriteV1(settings);
            var sale = pay("makeSaleRequest");
            Assert.Equal("0/0", $"{sale["opsRequest"]["pinPadId"]}/{sale["opsMerchantId"]}");
            var log = DirectorLog().Substring(mark);
            Assert.Contains("TID is not a valid number", log);
            Assert.Contains("MerchantId is not a valid number", log);

            // With gateway adyen, the adyen section's TerminalID "ABC-12345" gives 12345 and its
            // MerchantId gives 77; the gateway is reported as written.
            settings["paymentCommonConfig"]["Gateway"] = "adyen";
            settings["adyen"] = new JObject { ["TerminalID"] = "ABC-12345", ["Url"] = "https://127.0.0.1:8443/nexo/", ["MerchantId"] = "77" };
            WriteV1(settings);
            foreach (var route in new[] { "makeSaleRequest", "makeRefundRequest", "makeReversalRequest", "makeTransactionInquiry" })
            {
                // The reversal has laneId instead of pinPadId, which the ?? below picks up.
                var data = pay(route);
                var request = data["opsRequest"];
                // adyen: ShiftId takes the ticket number, TicketNumber the reference number
                Assert.Equal("5/9/12345/77/adyen", $"{request["shiftId"]}/{request["ticketNumber"]}/{request["pinPadId"] ?? request["laneId"]}/{data["opsMerchantId"]}/{data["opsPaymentGateway"]}");
            }
            // an authorization sends the ShiftId as its ticket number (the OPS V1 stand-in logs what it got)
            pay("makeAuthorizationRequest");
            // Ref 9 is the reference number, and the amount is logged with two decimals, so 2
            // becomes 2.00.
            Assert.Contains("Authorization ref 9 ticket S amount 2.00", File.ReadAllText("opsv1.log"));

            // With the gateway still adyen but its section gone, the pin pad is 0 and a
            // not-configured line is logged.
            settings.Remove("adyen");
            WriteV1(settings);
            mark = DirectorLog().Length;
            Assert.Equal(0, (int)pay("makeSaleRequest")["opsRequest"]["pinPadId"]);
            Assert.Contains("Onsite Payment Service is not properly configured.", DirectorLog().Substring(mark));
        }

        [Fact]
        public void V1ServiceDownAnswersWithTheGrpcErrorInTheResponse()
        {
            var settings = V1Settings;
            // A port with nothing listening makes every gRPC call fail.
            settings["paymentCommonConfig"]["Port"] = ClosedPort().ToString();
            WriteV1(settings);
            foreach (var (route, field) in new[] { ("makeSaleRequest", "opsResponse"), ("makeRefundRequest", "opsResponse"), ("makeReversalRequest", "opsResponse"), ("makeAuthorizationRequest", "authResponse") })
            {
                var reply = Post("/ops/" + route, new { transactionAmount = 2 });
                // The HTTP reply still succeeds; the failure shows in hasErrors and the gRPC
                // status text in errors, for both the opsResponse and authResponse shapes.
                Assert.True((bool)reply["isSuccessful"]);
                Assert.True((bool)reply["data"][field]["hasErrors"]);
                Assert.Contains("StatusCode=\"Unavailable\"", (string)reply["data"][field]["errors"]);
            }
        }
    }
}
