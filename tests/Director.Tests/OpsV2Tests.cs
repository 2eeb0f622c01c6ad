/*
 * Runs the ops routes against the host with OPS V2 selected, through Post and Get helpers that
 * return parsed JSON. It checks that sale, refund, reversal, authorization and inquiry all approve
 * and that a sale leaves status messages behind. It checks that a supplied token is echoed back
 * and that bad requests are declined with error text. It also checks how pin pad availability
 * follows the reader toggle, the provider config and a transaction in flight.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Director.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Director.Tests
{
    public class OpsV2Tests : OpsTestBase
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so each test starts with the ops version set
        /// to V2.
        /// </summary>
        public OpsV2Tests() => DirectorHost.SetOpsVersion("V2");

        [Fact]
        public void V2PaymentsGoThroughTheOpsV2ServiceWithStatusMessages()
        {
            // The sale's paymentAccountId is reused below to check the invoice suffix, and its
            // invoice feeds the reversal.
            var sale = Post("/ops/makeSaleRequest", new { transactionAmount = 12.5, referenceNumber = "17", operatorName = "op" })["data"]["opsResponse"];
            Assert.True((bool)sale["isApproved"]);
            Assert.Equal(12.5, (double)sale["approvedAmount"]);
            Assert.StartsWith("PSPP-", (string)sale["paymentAccountId"]);
            Assert.EndsWith("." + sale["paymentAccountId"] + "_", (string)sale["invoice"]);
            // paymentStatus returns the messages gathered during the sale, and "Enter PIN" must be
            // one of them.
            Assert.Contains("Enter PIN", Get("/ops/paymentStatus")["data"]["messages"].Select(m => (string)m));

            Assert.True((bool)Post("/ops/makeRefundRequest", new { transactionAmount = 5 })["data"]["opsResponse"]["isApproved"]);
            Assert.True((bool)Post("/ops/makeReversalRequest", new { transactionAmount = 12.5, invoice = (string)sale["invoice"] })["data"]["opsResponse"]["isApproved"]);
            // Authorization answers under authResponse, not opsResponse.
            Assert.True((bool)Post("/ops/makeAuthorizationRequest", new { transactionAmount = 3 })["data"]["authResponse"]["isApproved"]);
            Assert.True((bool)Post("/ops/makeTransactionInquiry", new { transactionAmount = 4 })["data"]["opsResponse"]["isApproved"]);
        }

        [Fact]
        public void V2ResponsesMapTokensAndDeclines()
        {
            foreach (var route in new[] { "makeSaleRequest", "makeAuthorizationRequest" })
            {
                var data = Post("/ops/" + route, new { transactionAmount = 3, paymentAccountId = "tok-9" })["data"];
                // The authResponse fallback covers the authorization route, which has no
                // opsResponse.
                Assert.Equal("tok-9", (string)(data["opsResponse"] ?? data["authResponse"])["paymentAccountId"]);
            }
            var refund = Post("/ops/makeRefundRequest", new { transactionAmount = 0 })["data"]["opsResponse"];
            // The four fields are joined into one string so a single assertion checks them all: a
            // zero amount gives isApproved False, statusCode Declined, hasErrors True and the
            // error text.
            Assert.Equal("False/Declined/True/Declined: amount must be positive", $"{refund["isApproved"]}/{refund["statusCode"]}/{refund["hasErrors"]}/{refund["errors"]}");
            var reversal = Post("/ops/makeReversalRequest", new { transactionAmount = 3 })["data"]["opsResponse"];
            Assert.Equal("Declined: no original transaction named", (string)reversal["errors"]);
        }

        [Fact]
        public void PinPadAvailabilityFollowsReaderTransactionAndTerminal()
        {
            v2Changed = true;
            Func<string> ping = () => { var r = Get("/ops/pinPadAvailable"); return $"{r["data"]["isPinPadAvailable"]}/{r["data"]["pedUnreachable"]}/{r["message"]}"; };
            Func<int, JToken> adyenAt = port => Post("/ops/config", new { payment = new { paymentProvider = "Adyen", terminalId = "T-1", adyen = new { pedAddress = "127.0.0.1", pedPort = port } } });

            // With no payment provider configured, the pad reports unavailable and the PED
            // unreachable.
            Assert.Equal("False/True/" + OpsV2ConfigService.MsgRunningNoProvider, ping());
            // The first toggle disconnects the reader, and the second one below reconnects it so
            // the later checks start connected.
            Post("/ops/togglePad", "");
            Assert.Equal("False/False/Reader manually disconnected", ping());
            Post("/ops/togglePad", "");

            // The config post succeeds even with a closed port, but availability then reports the
            // bad-config message.
            Assert.True((bool)adyenAt(ClosedPort())["isSuccessful"]);
            Assert.Equal("False/True/" + OpsV2ConfigService.MsgRunningBadConfig, ping());
            // With this port the test expects the pad to be available and the PED reachable.
            adyenAt(50051);
            Assert.Equal("True/False/OPS V2 running", ping());

            // The sale runs on a background task so ping can be called while it is in progress,
            // and SpinUntil waits up to 5000 ms for the flag.
            var sale = Task.Run(() => host.Send("POST", "/ops/makeSaleRequest", "{\"transactionAmount\":1}"));
            Assert.True(SpinWait.SpinUntil(() => OpsV2PaymentService.IsTransactionInProgress, 5000));
            Assert.Equal("True/False/OPS V2 busy (transaction in progress)", ping());
            // sale.Result blocks until the sale finishes, so its approval is checked after the
            // busy ping.
            Assert.True((bool)sale.Result.Json["data"]["opsResponse"]["isApproved"]);
        }
    }
}
