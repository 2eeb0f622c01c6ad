using Accesso.OnSitePayments.Contracts.Payment;
using Grpc.Core;
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Director.Services
{
    /// <summary>
    /// IOnsitePaymentService implementation for OPS V2 (accesso.OnSitePayments.Contracts API).
    /// Communicates with the Accesso OPS V2 gRPC server at localhost:5201 using TLS.
    /// The underlying Channel object is created once and shared across all calls on this
    /// machine — the Channel owns the TLS session lifecycle and should not be torn down
    /// between transactions.
    /// </summary>
    /// 
    public class OpsV2PaymentService : IOnsitePaymentService
    {
        /// <summary>
        /// The port also appears as literal text in the Unavailable message of
        /// FriendlyTransactionError, so changing it here does not change that message.
        /// </summary>
        private const string OpsV2Port = "5201";

        // CancellationTokenSource for the currently active monitoring stream (server-side push).
        // Cancelled automatically when the sale response arrives.
        // Null when no monitoring stream is active.
        private static CancellationTokenSource _monitorCts;

        // Number of payment operations currently in flight on this machine. Used to (a)
        // drive <see cref="IsTransactionInProgress"/> so other parts of Director can
        // defer work while a transaction is in progress, and
        // (b) detect overlapping Sale/Refund/Auth/Reversal calls -- e.g. a second click before the first
        // completes, or returning from Devices after abandoning an in-flight Sale -- which the PED may not
        // be able to staff concurrently.
        private static int _activeTransactions;

        /// <summary>True while a payment operation (Sale/Refund/Auth/Reversal) is in flight in this process,
        /// i.e. the window in which a manual close or batch/settlement could ruin the POS transaction.</summary>
        public static bool IsTransactionInProgress
        {
            // Volatile.Read pairs with the Interlocked updates, so a caller on another thread sees
            // the current count without taking a lock.
            get { return Volatile.Read(ref _activeTransactions) > 0; }
        }

        // ── Helpers ──────────────────────────────────────────────────────────

        private PaymentContract.PaymentContractClient GetClient()
        {
            // Reuses the single shared Channel (see _sharedChannel). The client wrapper is a cheap,
            // stateless veneer over it.
            return new PaymentContract.PaymentContractClient(_sharedChannel.Value);
        }

        /// <summary>
        /// Builds the gRPC authorization metadata header required by OPS V2.
        /// Pattern: base64("machinename:epoch_seconds") sent as "Basic &lt;value&gt;".
        /// The server validates that the epoch is within 60 seconds of its own clock.
        /// </summary>
        private static Metadata GetAuthMetadata()
        {
            // Encoding.ASCII below turns any non-ASCII character in the machine name into '?', so
            // the server receives the name with those substitutions.
            var machineName = Environment.MachineName;
            // ToUnixTimeSeconds counts from the UTC epoch, so the local time zone does not change
            // the value. Only clock drift matters.
            var epoch = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            var raw = machineName + ":" + epoch;
            // Example: "AB:12" encodes to "QUI6MTI=", which is sent as "Basic QUI6MTI=".
            var b64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(raw));

            var headers = new Metadata();
            headers.Add("Authorization", "Basic " + b64);
            return headers;
        }

        /// <summary>
        /// These options are built fresh for every call, so each request carries a newly stamped
        /// epoch. Reused options would carry an ageing timestamp. No deadline or cancellation token
        /// is set, so a call waits until the server answers or fails.
        /// </summary>
        private static CallOptions GetCallOptions()
        {
            return new CallOptions(GetAuthMetadata());
        }

        /// <summary>Builds a short, log-friendly description of a transaction: reference + amount + operator.
        /// Attached to every OPS V2 transaction log line so that an entry is identifiable when several
        /// transactions are being worked in parallel.</summary>
        private static string TxContext(string reference, double amount, string operatorName)
        {
            // Reference and operator are left out when null or empty. The amount is always
            // present.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(reference)) parts.Add("ref " + reference);
            // Invariant culture keeps a dot as the separator on any locale. Example: ("A1", 12.5,
            // null) gives "ref A1, amount 12.50".
            parts.Add("amount " + amount.ToString("0.00", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(operatorName)) parts.Add("operator " + operatorName);
            return string.Join(", ", parts);
        }

        /// <summary>Turns a low-level gRPC exception into an operator-readable message naming the transaction
        /// and, where it is a known failure mode, what to do about it.</summary>
        private static string FriendlyTransactionError(Exception e, string operation, string context)
        {
            // An empty context adds nothing, so the message reads "Sale failed: ..." with no
            // brackets.
            var ctx = string.IsNullOrEmpty(context) ? "" : " [" + context + "]";
            if (e is RpcException rpc)
            {
                switch (rpc.StatusCode)
                {
                    case StatusCode.DeadlineExceeded:
                        return operation + ctx + " failed: the payment terminal did not respond in time. Check that the PED is powered on and reachable.";
                    case StatusCode.Unavailable:
                        return operation + ctx + " failed: the OPS V2 service is not running (port 5201).";
                    case StatusCode.Unauthenticated:
                        return operation + ctx + " failed: OPS V2 rejected authentication — check the machine clock.";
                    case StatusCode.Cancelled:
                        return operation + ctx + " was cancelled at the terminal.";
                    case StatusCode.Unknown:
                        return operation + ctx + " failed: OPS V2 reported an internal error. See C:\\ProgramData\\accesso\\OnSitePayments\\logs\\.";
                    default:
                        // Any other status code falls back to the raw code plus the server's
                        // detail text.
                        return operation + ctx + " failed: " + rpc.StatusCode + " — " + rpc.Status.Detail;
                }
            }
            // Exceptions that are not RpcException contribute only their own message.
            return operation + ctx + " failed: " + e.Message;
        }

        /// <summary>Logs the outcome of a completed OPS V2 transaction: an info line when approved, a warning
        /// (with the decline / error text) when not approved, plus an extra warning when the round trip took
        /// unusually long (a hint the terminal / PED is slow to respond).</summary>
        private static void LogTransactionOutcome(string operation, string context, bool isApproved, string errors, long elapsedMs)
        {
            // Milliseconds are shown as seconds to one decimal, e.g. 2340 becomes "2.3s". No
            // culture is given, so the decimal separator follows the current culture.
            var took = " (took " + (elapsedMs / 1000.0).ToString("0.0") + "s)";
            if (isApproved)
            {
                Logger.Info("[OPS V2] " + operation + " approved [" + context + "]" + took + ".");
            }
            else
            {
                var reason = string.IsNullOrEmpty(errors) ? "declined at terminal / by issuer" : errors;
                Logger.Warn("[OPS V2] " + operation + " not approved [" + context + "]" + took + ": " + reason);
            }
            // This check runs whether or not the transaction was approved, so a slow decline logs
            // two warnings. The 15000 ms threshold only adds a log line and never fails the
            // transaction.
            if (elapsedMs >= 15000)
            {
                Logger.Warn("[OPS V2] " + operation + " took " + (elapsedMs / 1000.0).ToString("0.0") + "s [" + context + "] — the payment terminal was slow to respond (check PED / network to the reader).");
            }
        }

        /// <summary>Best-effort pre-transaction cleanup: cancels any payment the gRPC server thinks is
        /// already in progress (e.g. one abandoned mid-transaction via Devices) so the next request isn't
        /// rejected with a transaction-in-progress error. Failures are logged at Info and otherwise ignored.</summary>
        private static void TryCancelInProgress(PaymentContract.PaymentContractClient client)
        {
            try
            {
                // No response content is inspected. Only a thrown exception is noticed.
                client.CancelInProgress(new CancelInProgressRequest(), GetCallOptions());
            }
            catch (Exception ex)
            {
                // Any failure, including the service being down, is logged and swallowed, and the
                // transaction request that follows goes ahead regardless.
                Logger.Info("[OPS V2] CancelInProgress (pre-transaction cleanup) skipped: " + ex.Message);
            }
        }

        // Shared Channel initialized lazily on first use; creating it is cheap (no network call).
        private static readonly Lazy<Channel> _sharedChannel = new Lazy<Channel>(() =>
            new Channel(
                "localhost:" + OpsV2Port,
                new SslCredentials()  // TLS
            )
        );

        // Thread-safe queue of status strings pushed by the server-side monitoring stream.
        // Populated by the background RunMonitoringAsync task; drained by GetAndClearStatusMessages().
        private static readonly ConcurrentQueue<string> _statusMessages = new ConcurrentQueue<string>();

        // ── Sale ─────────────────────────────────────────────────────────────

        /// <summary>
        /// Performs a sale transaction via OPS V2 gRPC.
        /// Returns an <see cref="OPS.AuthorizationResponse"/> populated from <see cref="SaleResponse"/>.
        /// serverAddress and serverPort are ignored; the gRPC channel is fixed at localhost:5201.
        /// </summary>
        public OPS.AuthorizationResponse MakeSaleRequest(
            string serverAddress,
            string serverPort,
            OPS.SaleRequest v1Request,
            ref string errorString)
        {
            // The response is created before the try so the catch can mark it, and the caller
            // always gets a non-null response, even on failure.
            var response = new OPS.AuthorizationResponse();

            // The count is incremented before the try and decremented in the finally, so every
            // path leaves it balanced. The returned value includes this call, so a value above 1
            // means another operation is running.
            var inFlight = Interlocked.Increment(ref _activeTransactions);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (inFlight > 1)
                    Logger.Warn($"[OPS V2] Sale starting while {inFlight - 1} other transaction(s) still in flight — possible double-submit or an abandoned prior sale not yet cleared [{TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)}].");

                var client = GetClient();

                // Pre-transaction cleanup: if an earlier transaction was abandoned mid-way (the customer used
                // "Devices" to cancel a payment), the gRPC server can still consider that payment in progress
                // and reject the next one. Ask it to cancel anything in progress first, so the next transaction
                // doesn't get rejected with a transaction-in-progress error.
                TryCancelInProgress(client);

                // Null strings become "" because generated Google.Protobuf string setters reject
                // null. Converting the double amounts to decimal keeps at most 15 significant
                // digits, e.g. 0.1 + 0.2 (0.30000000000000004) becomes 0.3.
                var v2Request = new SaleRequest
                {
                    Reference = v1Request.ReferenceNumber ?? "",
                    TransactionAmount = (decimal)v1Request.TransactionAmount,
                    TipAmount = (decimal)v1Request.TipAmount,
                    OperatorName = v1Request.OperatorName ?? "",
                };
                // The token is set only when present. Assigning null to a protobuf string throws,
                // and an unset field stays empty.
                if (!string.IsNullOrEmpty(v1Request.PaymentAccountId))
                    v2Request.PaymentToken = v1Request.PaymentAccountId;
                // These details are always attached, even when CustomerId is empty.
                v2Request.GpsStoreApprovalDetails = new GpsStoreApprovedTransactionDetails
                {
                    CustomerId = !string.IsNullOrEmpty(v1Request.CustomerId) ? v1Request.CustomerId : string.Empty
                };
                // Billing details are sent only when street line one or the postal code is
                // present. Other billing fields on their own do not cause them to be sent.
                if (!string.IsNullOrEmpty(v1Request.BillingStreetOne) || !string.IsNullOrEmpty(v1Request.ZipCode))
                {
                    v2Request.CustomerBillingDetails = MapBillingDetails(
                        v1Request.BillingStreetOne, v1Request.BillingStreetTwo,
                        v1Request.BillingCity, v1Request.BillingState,
                        v1Request.ZipCode, v1Request.BillingFirstName, v1Request.BillingLastName);
                }

                // Start the server-side monitoring stream BEFORE sending the sale request so all
                // status updates (card tap, PIN entry, etc.) are captured from the first message.
                var newCts = new CancellationTokenSource();
                // Swaps in the new source atomically and cancels the stream left over from an
                // earlier sale, so only one monitoring stream feeds the status queue at a time.
                var oldCts = Interlocked.Exchange(ref _monitorCts, newCts);
                oldCts?.Cancel();
                oldCts?.Dispose();
                // The task is not awaited. RunMonitoringAsync swallows all its own exceptions, so
                // a monitoring failure never reaches the sale.
                Task.Run(() => RunMonitoringAsync(newCts.Token));

                SaleResponse v2Response;
                try
                {
                    // GetAwaiter().GetResult() blocks this thread and rethrows the original
                    // exception rather than an AggregateException. The catch below therefore
                    // receives the RpcException with its status code.
                    v2Response = client.SaleAsync(v2Request, GetCallOptions()).GetAwaiter().GetResult();
                }
                finally
                {
                    // This sits in a finally so the monitoring stream stops whether the sale
                    // returns or throws.
                    _monitorCts.Cancel();
                }

                // The mapper sets HasErrors only when the server returned errors. It sets
                // IsApproved separately, so the two flags are independent.
                MapSaleResponseToV1(v2Response, response);

                var context = TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName);
                LogTransactionOutcome("Sale", context, response.IsApproved, response.Errors, sw.ElapsedMilliseconds);
                // A failed GPS store only adds a warning. IsApproved and the returned response
                // stay as the terminal reported them.
                if (response.GpsTransResponse != null && response.GpsTransResponse.HasFailed)
                    Logger.Warn($"[OPS V2] Sale approved but GPS store failed [{context}]: {response.GpsTransResponse.ErrorMessage}");
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                // Callers get the raw exception message in errorString. The operator-readable
                // wording goes only to the log.
                errorString = ex.Message;
                Logger.Warn("[OPS V2] " + FriendlyTransactionError(ex, "Sale", TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)));
            }
            finally
            {
                // This runs on every path, including exceptions thrown while mapping or logging.
                Interlocked.Decrement(ref _activeTransactions);
            }

            return response;
        }

        // ── Refund ───────────────────────────────────────────────────────────

        /// <summary>
        /// Performs a refund transaction via OPS V2 gRPC.
        /// Returns an <see cref="OPS.RefundResponse"/> populated from V2 RefundResponse.
        /// </summary>
        public OPS.RefundResponse MakeRefundRequest(
            string serverAddress,
            string serverPort,
            OPS.RefundRequest v1Request,
            ref string errorString)
        {
            var response = new OPS.RefundResponse();

            var inFlight = Interlocked.Increment(ref _activeTransactions);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (inFlight > 1)
                    Logger.Warn($"[OPS V2] Refund starting while {inFlight - 1} other transaction(s) still in flight [{TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)}].");

                // Unlike Sale and Authorization, a refund starts no in-progress cleanup and no
                // monitoring stream.
                var client = GetClient();

                var v2Request = new RefundRequest
                {
                    Reference = v1Request.ReferenceNumber ?? "",
                    TransactionAmount = (decimal)v1Request.TransactionAmount,
                    OperatorName = v1Request.OperatorName ?? "",
                };
                if (!string.IsNullOrEmpty(v1Request.PaymentAccountId))
                    v2Request.PaymentToken = v1Request.PaymentAccountId;
                // Original transaction details are attached only when at least one of the two
                // identifiers is present. Each identifier is then set only if non-empty, because
                // protobuf setters reject null.
                if (v1Request.GpRefundPaymentRequest != null &&
                    (!string.IsNullOrEmpty(v1Request.GpRefundPaymentRequest.PaymentReference) ||
                     !string.IsNullOrEmpty(v1Request.GpRefundPaymentRequest.OfflineAuthId)))
                {
                    v2Request.GpsOriginalTransactionDetails = new GpsOriginalTransactionDetails();
                    if (!string.IsNullOrEmpty(v1Request.GpRefundPaymentRequest.PaymentReference))
                        v2Request.GpsOriginalTransactionDetails.PaymentReference = v1Request.GpRefundPaymentRequest.PaymentReference;
                    if (!string.IsNullOrEmpty(v1Request.GpRefundPaymentRequest.OfflineAuthId))
                        v2Request.GpsOriginalTransactionDetails.OfflineAuthId = v1Request.GpRefundPaymentRequest.OfflineAuthId;
                }

                // This is a blocking wait, and exceptions surface unwrapped as in MakeSaleRequest.
                var v2Response = client.RefundAsync(v2Request, GetCallOptions()).GetAwaiter().GetResult();

                MapRefundResponseToV1(v2Response, response);

                var context = TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName);
                LogTransactionOutcome("Refund", context, response.IsApproved, response.Errors, sw.ElapsedMilliseconds);
                // As with Sale, a failed GPS refund is logged but does not change the refund's
                // approval.
                if (response.GpRefundResponse != null && response.GpRefundResponse.HasFailed)
                    Logger.Warn($"[OPS V2] Refund processed but GPS refund failed [{context}]: {response.GpRefundResponse.ErrorMsg}");
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                errorString = ex.Message;
                Logger.Warn("[OPS V2] " + FriendlyTransactionError(ex, "Refund", TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)));
            }
            finally
            {
                Interlocked.Decrement(ref _activeTransactions);
            }

            return response;
        }

        // ── Reversal ─────────────────────────────────────────────────────────

        /// <summary>
        /// Performs a void/reversal via OPS V2 gRPC (V2: SaleReversal).
        /// Returns an <see cref="OPS.ReversalResponse"/>; PaymentRecord is always null.
        /// </summary>
        public OPS.ReversalResponse MakeReversalRequest(
            string serverAddress,
            string serverPort,
            OPS.ReversalRequest v1Request,
            ref string errorString)
        {
            var response = new OPS.ReversalResponse();

            var inFlight = Interlocked.Increment(ref _activeTransactions);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (inFlight > 1)
                    Logger.Warn($"[OPS V2] Reversal starting while {inFlight - 1} other transaction(s) still in flight [{TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)}].");

                var client = GetClient();

                // Every string field is coalesced to "" because protobuf setters reject null. A
                // reversal sends no payment token and no billing details.
                var v2Request = new SaleReversalRequest
                {
                    Reference = v1Request.ReferenceNumber ?? "",
                    TransactionAmount = (decimal)v1Request.TransactionAmount,
                    OperatorName = v1Request.OperatorName ?? "",
                    Invoice = v1Request.Invoice ?? "",
                    OriginalReference = v1Request.OriginalReference ?? ""
                };

                var v2Response = client.SaleReversalAsync(v2Request, GetCallOptions()).GetAwaiter().GetResult();

                MapReversalResponseToV1(v2Response, response);
                LogTransactionOutcome("Reversal", TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName), response.IsApproved, response.Errors, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                errorString = ex.Message;
                Logger.Warn("[OPS V2] " + FriendlyTransactionError(ex, "Reversal", TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)));
            }
            finally
            {
                Interlocked.Decrement(ref _activeTransactions);
            }

            return response;
        }

        // ── Authorization ────────────────────────────────────────────────────

        /// <summary>
        /// Performs a card authorization (account verify) via OPS V2 gRPC.
        /// Returns an <see cref="OPS.AuthorizationResponse"/>; PaymentRecord is always null.
        /// </summary>
        public OPS.AuthorizationResponse MakeAuthorizationRequest(
            string serverAddress,
            string serverPort,
            OPS.AuthorizationRequest v1Request,
            ref string errorString)
        {
            var response = new OPS.AuthorizationResponse();

            var inFlight = Interlocked.Increment(ref _activeTransactions);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (inFlight > 1)
                    Logger.Warn($"[OPS V2] Authorization starting while {inFlight - 1} other transaction(s) still in flight [{TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)}].");

                var client = GetClient();

                // Pre-transaction cleanup (see MakeSaleRequest): clear any server-side in-progress leftover first.
                TryCancelInProgress(client);

                // The same rules as the sale request apply: nulls become "", and the token and
                // billing details are set only when present. Unlike a sale, no tip and no GPS
                // store details are sent.
                var v2Request = new AuthorizationRequest
                {
                    Reference = v1Request.ReferenceNumber ?? "",
                    TransactionAmount = (decimal)v1Request.TransactionAmount,
                    OperatorName = v1Request.OperatorName ?? "",
                };
                if (!string.IsNullOrEmpty(v1Request.PaymentAccountId))
                    v2Request.PaymentToken = v1Request.PaymentAccountId;
                if (!string.IsNullOrEmpty(v1Request.BillingStreetOne) || !string.IsNullOrEmpty(v1Request.ZipCode))
                {
                    v2Request.CustomerBillingDetails = MapBillingDetails(
                        v1Request.BillingStreetOne, v1Request.BillingStreetTwo,
                        v1Request.BillingCity, v1Request.BillingState,
                        v1Request.ZipCode, v1Request.BillingFirstName, v1Request.BillingLastName);
                }

                var v2Response = client.AuthorizationAsync(v2Request, GetCallOptions()).GetAwaiter().GetResult();

                MapAuthorizationResponseToV1(v2Response, response);

                var context = TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName);
                LogTransactionOutcome("Authorization", context, response.IsApproved, response.Errors, sw.ElapsedMilliseconds);
                if (response.GpsTransResponse != null && response.GpsTransResponse.HasFailed)
                    Logger.Warn($"[OPS V2] Authorization approved but GPS store failed [{context}]: {response.GpsTransResponse.ErrorMessage}");
            }
            catch (Exception ex)
            {
                response.HasErrors = true;
                errorString = ex.Message;
                Logger.Warn("[OPS V2] " + FriendlyTransactionError(ex, "Authorization", TxContext(v1Request.ReferenceNumber, v1Request.TransactionAmount, v1Request.OperatorName)));
            }
            finally
            {
                Interlocked.Decrement(ref _activeTransactions);
            }

            return response;
        }

        // ── Connectivity check ────────────────────────────────────────────────

        /// <summary>
        /// Returns true if the payment terminal at <paramref name="pinPadIp"/> answers a ping
        /// within one second.
        /// </summary>
        public bool IsPinPadAvailable(string pinPadIp)
        {
            // Send blocks for up to 1000 ms. Exceptions from Ping, such as for a null address or
            // an unresolvable host name, are not caught here and reach the caller.
            using (var ping = new Ping())
                return ping.Send(pinPadIp, 1000).Status == IPStatus.Success;
        }

        // ── Status messages ───────────────────────────────────────────────────

        /// <summary>
        /// Returns status messages pushed by the OPS V2 server-side monitoring stream.
        /// The stream is started inside MakeSaleRequest before SaleAsync is called and
        /// captures all terminal status updates (card tap prompts, PIN entry, etc.)
        /// as the transaction progresses.
        /// </summary>
        public string[] GetAndClearStatusMessages()
        {
            // Drains whatever is queued and returns an empty array when nothing is. The queue is
            // not cleared when a sale starts, so undrained messages from an earlier sale come out
            // first.
            var messages = new List<string>();
            while (_statusMessages.TryDequeue(out var msg))
                messages.Add(msg);
            return messages.ToArray();
        }

        // ── Background monitoring stream ──────────────────────────────────────

        /// <summary>
        /// Opens a MonitorPaymentStatus server-streaming call and reads StatusUpdateEvents
        /// until the token is cancelled or the stream ends. Invoked via Task.Run from
        /// MakeSaleRequest and cancelled once SaleAsync completes.
        /// </summary>
        private async Task RunMonitoringAsync(CancellationToken ct)
        {
            try
            {
                var client = GetClient();
                // The token is passed both in the call options and to MoveNext, so cancelling it
                // ends the pending read and cancels the call.
                var monitorOptions = new CallOptions(GetAuthMetadata(), cancellationToken: ct);
                var call = client.MonitorPaymentStatus(new MonitorPaymentStatusRequest(), monitorOptions);
                // Disposing the call requests cancellation if it has not already finished.
                using (call)
                {
                    while (await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
                    {
                        var evt = call.ResponseStream.Current;
                        // Events without a status message are dropped.
                        if (!string.IsNullOrEmpty(evt.StatusMessage))
                            _statusMessages.Enqueue(evt.StatusMessage);
                    }
                }
            }
            catch (OperationCanceledException) { /* normal — sale completed or app is shutting down */ }
            catch (RpcException) { /* stream ended or was cancelled server-side */ }
            catch (Exception) { /* swallow — monitoring is best-effort, must not disrupt sale */ }
        }

        // ── V2 → V1 mapping helpers ──────────────────────────────────────────

        private static void MapSaleResponseToV1(SaleResponse v2, OPS.AuthorizationResponse v1)
        {
            // Any result other than Approved, not only an explicit decline, maps to IsApproved
            // false and "Declined".
            v1.IsApproved = v2.Result == ApprovalResult.Approved;
            v1.StatusCode = v2.Result == ApprovalResult.Approved ? "Approved" : "Declined";
            v1.ApprovalNumber = v2.AuthCode ?? "";
            v1.AccountNumber = v2.CardNumber ?? "";
            v1.Invoice = v2.Invoice ?? "";
            // Prefer PaymentToken; fall back to the PSPP ref extracted from the invoice when it is empty.
            v1.PaymentAccountId = !string.IsNullOrEmpty(v2.PaymentToken) ? v2.PaymentToken : ExtractPspRefFromInvoice(v1.Invoice);
            v1.TransactionId = v2.SequenceId ?? "";
            // A missing approved amount maps to 0.
            v1.ApprovedAmount = v2.ApprovedAmount != null ? (double)(decimal)v2.ApprovedAmount : 0;
            v1.CompactReceipt = v2.CompactCustomerReceiptText ?? "";

            // Errors are joined with "; ", e.g. ["A", "B"] gives "A; B". HasErrors is set
            // independently of IsApproved, so both can be true.
            if (v2.Errors != null && v2.Errors.Count > 0)
            {
                v1.HasErrors = true;
                v1.Errors = string.Join("; ", v2.Errors);
            }

            // GpsTransResponse is left unset when the server sent no GPS details, which is why
            // callers check it for null.
            if (v2.GpsPaymentTransactionDetails != null)
            {
                v1.GpsTransResponse = new OPS.GlobalPaymentStoreTransResponse
                {
                    PaymentReference = v2.GpsPaymentTransactionDetails.PaymentReference ?? "",
                    // GpsApprovalResult removed in V2; derive HasFailed from IsSuccess (false == failed)
                    HasFailed = !v2.GpsPaymentTransactionDetails.IsSuccess,
                    ErrorMessage = v2.GpsPaymentTransactionDetails.ErrorMessage ?? "",
                    OfflineAuthId = v2.GpsPaymentTransactionDetails.OfflineAuthId ?? ""
                };
            }
        }

        private static void MapRefundResponseToV1(RefundResponse v2, OPS.RefundResponse v1)
        {
            v1.IsApproved = v2.Result == ApprovalResult.Approved;
            v1.StatusCode = v2.Result == ApprovalResult.Approved ? "Approved" : "Declined";
            v1.ApprovalNumber = v2.AuthCode ?? "";
            v1.AccountNumber = v2.CardNumber ?? "";
            // Unlike Sale and Authorization, there is no fallback to the invoice here.
            v1.PaymentAccountId = v2.PaymentToken ?? "";
            v1.TransactionId = v2.SequenceId ?? "";
            v1.CompactReceipt = v2.CompactCustomerReceiptText ?? "";

            if (v2.Errors != null && v2.Errors.Count > 0)
            {
                v1.HasErrors = true;
                v1.Errors = string.Join("; ", v2.Errors);
            }

            if (v2.GpsTransactionResponse != null)
            {
                v1.GpRefundResponse = new OPS.GlobalPaymentRefundPaymentResponse
                {
                    RefundReference = v2.GpsTransactionResponse.GpsReference ?? "",
                    HasFailed = v2.GpsTransactionResponse.Result != GpsTransactionResponse.Types.GpsApprovalResult.Approved,
                    ErrorCode = v2.GpsTransactionResponse.ErrorCode ?? "",
                    ErrorMsg = v2.GpsTransactionResponse.ErrorMessage ?? ""
                };
            }
        }

        private static void MapReversalResponseToV1(ReversalResponse v2, OPS.ReversalResponse v1)
        {
            v1.IsApproved = v2.Result == ApprovalResult.Approved;
            v1.StatusCode = v2.Result == ApprovalResult.Approved ? "Approved" : "Declined";
            v1.ApprovalNumber = v2.AuthCode ?? "";
            v1.TransactionId = v2.SequenceId ?? "";
            v1.CompactReceipt = v2.CompactCustomerReceiptText ?? "";

            if (v2.Errors != null && v2.Errors.Count > 0)
            {
                v1.HasErrors = true;
                v1.Errors = string.Join("; ", v2.Errors);
            }
        }

        private static void MapAuthorizationResponseToV1(AuthorizationResponse v2, OPS.AuthorizationResponse v1)
        {
            v1.IsApproved = v2.Result == ApprovalResult.Approved;
            v1.StatusCode = v2.Result == ApprovalResult.Approved ? "Approved" : "Declined";
            v1.ApprovalNumber = v2.AuthCode ?? "";
            v1.AccountNumber = v2.CardNumber ?? "";
            v1.Invoice = v2.Invoice ?? "";
            // AuthorizationResponse has PaymentToken (populated from PBS registration at tap time,
            // available BEFORE PIN entry). Invoice is populated AFTER PIN entry, so it is only the
            // fallback; PaymentToken is the preferred source for card account registration.
            v1.PaymentAccountId = !string.IsNullOrEmpty(v2.PaymentToken) ? v2.PaymentToken : ExtractPspRefFromInvoice(v1.Invoice);
            v1.TransactionId = v2.SequenceId ?? "";
            v1.ApprovedAmount = v2.ApprovedAmount != null ? (double)(decimal)v2.ApprovedAmount : 0;
            v1.CompactReceipt = v2.CompactCustomerReceiptText ?? "";

            if (v2.Errors != null && v2.Errors.Count > 0)
            {
                v1.HasErrors = true;
                v1.Errors = string.Join("; ", v2.Errors);
            }

            if (v2.GpsTransactionResponse != null)
            {
                v1.GpsTransResponse = new OPS.GlobalPaymentStoreTransResponse
                {
                    PaymentReference = v2.GpsTransactionResponse.GpsReference ?? "",
                    HasFailed = v2.GpsTransactionResponse.Result != GpsTransactionResponse.Types.GpsApprovalResult.Approved,
                    ErrorMessage = v2.GpsTransactionResponse.ErrorMessage ?? ""
                };
            }
        }

        /// <summary>
        /// Extracts the PSPP-xxx PaymentAccountRef from an OPS V2 invoice string.
        /// Invoice format: {site}.{registerNum}.{perYearCounter}.{PSPP-UUID}_
        /// Trailing underscores are stripped; the PSPP ref is then the last dot-separated segment.
        /// Returns "" when the invoice is empty or contains no dot.
        /// </summary>
        private static string ExtractPspRefFromInvoice(string invoice)
        {
            // Example: "S1.4.27.PSPP-abc_" trims to "S1.4.27.PSPP-abc" and yields "PSPP-abc".
            // TrimEnd removes every trailing underscore, not just one.
            if (string.IsNullOrEmpty(invoice)) return "";
            // Strip trailing underscore, then split on dot; last segment is the PSPP ref
            var trimmed = invoice.TrimEnd('_');
            var lastDot = trimmed.LastIndexOf('.');
            // No dot gives "". A dot at the very end after trimming also gives "", because the
            // substring then starts past the last character.
            return lastDot >= 0 ? trimmed.Substring(lastDot + 1) : "";
        }

        // ── Billing detail mapper ────────────────────────────────────────────

        private static CustomerBillingDetails MapBillingDetails(
            string streetOne, string streetTwo,
            string city, string state, string postalCode,
            string firstName, string lastName)
        {
            // Nulls become "" because protobuf string setters reject null.
            return new CustomerBillingDetails
            {
                AddressLineOne = streetOne ?? "",
                AddressLineTwo = streetTwo ?? "",
                AddressCity = city ?? "",
                AddressState = state ?? "",
                PostalCode = postalCode ?? "",
                FirstName = firstName ?? "",
                LastName = lastName ?? ""
            };
        }
    }
}
