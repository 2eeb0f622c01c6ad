/*
 * Exercises the OPS configuration routes and the persisted OPS version switch against the running
 * host. The schema and config tests start in V1 mode and switch to V2 through
 * DirectorHost.SetOpsVersion. A test that writes V2 config sets v2Changed, so the base class's
 * Dispose resets that config. V2 writes go through SetV2, which fails the test on an unsuccessful
 * reply and returns the isRestarting flag; later asserts use that flag to tell whether a post
 * changed the stored configuration. The last test drives OpsVersionState directly against the
 * sidecar JSON file and the app config file, and restores both in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Director.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    public class OpsConfigTests : OpsTestBase
    {
        /// <summary>
        /// Reads the current config without a version query; in V2 mode the V2 sections sit under
        /// data.configuration.
        /// </summary>
        private JToken V2Config => Get("/ops/config")["data"]["configuration"];

        /// <summary>
        /// Asserts success, using the reply's message as the failure text, then returns
        /// isRestarting; a post that leaves the stored values unchanged returns false.
        /// </summary>
        private bool SetV2(object body)
        {
            var reply = Post("/ops/config", body);
            Assert.True((bool)reply["isSuccessful"], (string)reply["message"]);
            return (bool)reply["data"]["isRestarting"];
        }

        /// <summary>
        /// Keeps the order of the section's fields, which matters where a test compares the whole
        /// list with Assert.Equal.
        /// </summary>
        private static string[] Names(JToken section) => section.Select(f => (string)f["name"]).ToArray();

        [Fact]
        public void SchemaListsV1AlwaysAndV2InV2Mode()
        {
            // In V1 mode the combined schema carries the v1 sections while v2 is JSON null, and
            // the v2-only route answers with null data rather than failing.
            var combined = Get("/ops/config/schema")["data"];
            Assert.Contains("TID", Names(combined["v1"]["threeCxPayment"]));
            Assert.Equal(JTokenType.Null, combined["v2"].Type);
            Assert.Contains("Port", Names(Get("/ops/config/schema/v1")["data"]["paymentCommonConfig"]));
            Assert.Equal(JTokenType.Null, Get("/ops/config/schema/v2")["data"].Type);

            // After the switch, the V2 schema lists the Adyen credential fields directly in the
            // adyen section, although stored config nests them under adyenCredentials; the payment
            // section does not list adyen among its own fields.
            DirectorHost.SetOpsVersion("V2");
            var v2 = Get("/ops/config/schema/v2")["data"];
            Assert.Contains("keyIdentifier", Names(v2["adyen"]));
            Assert.DoesNotContain("adyenCredentials", Names(v2["adyen"]));
            Assert.Contains("suggestedTipPercentage1", Names(v2["freedomPay"]));
            Assert.DoesNotContain("adyen", Names(v2["payment"]));
            // The common section is checked in its exact order.
            Assert.Equal(new[] { "currency", "posClientName", "posClientVersion", "locale" }, Names(v2["common"]));
            // The combined schema keeps listing v1 even in V2 mode.
            Assert.Contains("TID", Names(Get("/ops/config/schema")["data"]["v1"]["threeCxPayment"]));
            Assert.Contains("pedAddress", Names(Get("/ops/config/schema")["data"]["v2"]["planet3CXml"]));
        }

        [Fact]
        public void V2ConfigIsReadWrittenAndRoundTripped()
        {
            // Asking for V2 while still in V1 mode gives an explanatory message; the mode switch
            // comes after this check.
            Assert.Equal("OPS V2 service is not available (Director is running in V1 mode).", (string)Get("/ops/config", "version=V2")["message"]);
            DirectorHost.SetOpsVersion("V2");
            v2Changed = true;
            // A freshly reset V2 config has no payment section.
            Assert.Equal(JTokenType.Null, V2Config["payment"].Type);
            Assert.True(SetV2(new { common = new { currency = "EUR", posClientName = "box", posClientVersion = "7", locale = "de-DE" } }));
            var common = V2Config["common"];
            // Joining the four values checks them in one assert.
            Assert.Equal("EUR/box/7/de-DE", $"{common["currency"]}/{common["posClientName"]}/{common["posClientVersion"]}/{common["locale"]}");
            var roundtrip = Get("/ops/config/roundtrip");
            // Right after a write, the roundtrip route still succeeds and reports no restart.
            Assert.Equal("True/False", $"{roundtrip["isSuccessful"]}/{roundtrip["data"]["isRestarting"]}");

            // After this route, currency reads back as usd instead of the EUR set above, and
            // FreedomPay is the provider.
            Assert.Equal("Empty FreedomPay OK", (string)Get("/ops/config/test-freedompay-empty")["message"]);
            Assert.Equal("usd/FreedomPay", $"{V2Config["common"]["currency"]}/{V2Config["payment"]["paymentProvider"]}");
        }

        [Fact]
        public void V2ConfigPostKeepsMaskedCredentialsClearsGpsAndParsesNumbers()
        {
            DirectorHost.SetOpsVersion("V2");
            v2Changed = true;
            // A null secret gives real credential values; any other string is written into all
            // four secret fields. Ports go as strings and keyVersion as a number.
            Func<string, object> config = secret => new
            {
                payment = new { paymentProvider = "Adyen", terminalId = "P400-777", adyen = new { pedAddress = "127.0.0.1", pedPort = "50051", statusListenerPort = "15", keyIdentifier = secret ?? "kid", password = secret ?? "pw", keyVersion = 2 } },
                gps = new { tokenServer = "https://token", clientId = secret ?? "cid", clientSecret = secret ?? "sec", gpsPaymentMerchantId = "88" }
            };
            Assert.True(SetV2(config(null)));
            var stored = V2Config;
            // The string ports come back as numbers, and stored secrets read back as eight
            // asterisks, with Adyen's nested under adyenCredentials.
            Assert.Equal("50051/15/********/********", $"{stored["payment"]["adyen"]["pedPort"]}/{stored["payment"]["adyen"]["statusListenerPort"]}/{stored["payment"]["adyen"]["adyenCredentials"]["keyIdentifier"]}/{stored["gps"]["clientSecret"]}");
            // the masks come back as nulls, so the service keeps what it stored and sees no change
            Assert.False(SetV2(config("********")));
            // The roundtrip route agrees that nothing changed.
            Assert.False((bool)Get("/ops/config/roundtrip")["data"]["isRestarting"]);
            // A sale reads the stored config: terminalId "P400-777" yields pin pad 777, and
            // merchant 88 shows the GPS values survived the masked post.
            var sale = Post("/ops/makeSaleRequest", new { transactionAmount = 1 })["data"];
            Assert.Equal("777/88", $"{sale["opsRequest"]["pinPadId"]}/{sale["opsMerchantId"]}");

            // A JObject is used so gps is sent as an explicit null, which clears the section,
            // unlike the masks above.
            Assert.True(SetV2(new JObject { ["gps"] = null }));
            Assert.Equal(JTokenType.Null, V2Config["gps"].Type);

            // Timeouts and tip percentages are sent as numeric strings, numbers or the non-numeric
            // "abc"; tip3 varies per call.
            Func<object, object> freedomPay = tip3 => new { payment = new { paymentProvider = "FreedomPay", freedomPay = new { storeId = "s1", laneTimeoutSeconds = "30", freewayTimeoutSeconds = "abc", suggestedTipPercentage1 = "15", suggestedTipPercentage2 = 18, suggestedTipPercentage3 = tip3 } } };
            // The return value is ignored here, but SetV2 still asserts that the post succeeded.
            SetV2(freedomPay(20));
            var fcc = V2Config["payment"]["freedomPay"]["fccConfiguration"];
            // "30" is parsed, while "abc" becomes null instead of failing the post.
            Assert.Equal("30/Null", $"{fcc["laneTimeoutSeconds"]}/{fcc["freewayTimeoutSeconds"].Type}");
            // Tips are stored nested under fccClient.suggestedTipPercentages.
            var tips = fcc["fccClient"]["suggestedTipPercentages"];
            Assert.Equal("15/18/20", $"{tips["suggestedTipPercentage1"]}/{tips["suggestedTipPercentage2"]}/{tips["suggestedTipPercentage3"]}");
            // With tip3 set to 0, the whole suggestedTipPercentages object is null, not just the
            // third value.
            SetV2(freedomPay(0));
            Assert.Equal(JTokenType.Null, V2Config["payment"]["freedomPay"]["fccConfiguration"]["fccClient"]["suggestedTipPercentages"].Type);
        }

        [Fact]
        public void OpsVersionStateSeedsReconcilesAndRejectsGarbage()
        {
            // The sidecar file under common application data holds the persisted OPS version.
            var sidecar = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObneVio", "Director", "ops-state.json");
            var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            // Both files are saved first so finally can put them back; a missing sidecar is
            // remembered as null and deleted again.
            string savedSidecar = File.Exists(sidecar) ? File.ReadAllText(sidecar) : null, savedConfig = File.ReadAllText(configFile);
            Func<string> persisted = () => (string)JObject.Parse(File.ReadAllText(sidecar))["opsVersion"];
            // Reads the value of the add element keyed OpsVersion in the test process's config
            // file.
            Func<string> configured = () => XDocument.Load(configFile).Descendants("add").Single(a => (string)a.Attribute("key") == "OpsVersion").Attribute("value").Value;
            try
            {
                // With no sidecar, reconciling writes V1 to both the sidecar and the config file.
                File.Delete(sidecar);
                OpsVersionState.ReconcileOnStartup();
                Assert.Equal("V1/V1", persisted() + "/" + configured());
                // An unknown version is not saved, so the sidecar keeps V1.
                OpsVersionState.Save("V3");
                Assert.Equal("V1", persisted());
                // A sidecar holding an unknown version is reset to V1 on reconcile, along with the
                // config file.
                File.WriteAllText(sidecar, "{\"opsVersion\":\"V9\"}");
                OpsVersionState.ReconcileOnStartup();
                Assert.Equal("V1/V1", persisted() + "/" + configured());

                // Save trims and upper-cases, so " v2 " is stored as V2.
                OpsVersionState.Save(" v2 ");
                Assert.Equal("V2", persisted());
                // Reconcile copies the sidecar's version into the config file.
                OpsVersionState.ReconcileOnStartup();
                Assert.Equal("V2", configured());
            }
            finally
            {
                if (savedSidecar == null) File.Delete(sidecar); else File.WriteAllText(sidecar, savedSidecar);
                File.WriteAllText(configFile, savedConfig);
            }
        }
    }
}
