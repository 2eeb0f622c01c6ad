// Stand-in for the Onsite Payment Service V1: the Windows service that drives the payment terminal and
// answers Director's GlobalPaymentSolution gRPC calls (plaintext, port from paymentCommonConfig.Port of its appSettings.json).
// Here no terminal is attached: a transaction is judged from the request alone.
// Usage: mono OpsV1Service.exe [path-to-appSettings.json]
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using OPS;

namespace OpsV1Service
{
    class PaymentService : GlobalPaymentSolution.GlobalPaymentSolutionBase
    {
        static readonly Random Rng = new Random();
        static int sequence;

        static int Next() { return Interlocked.Increment(ref sequence); }

        static string Digits(int count)
        {
            lock (Rng)
            {
                var s = "";
                for (int i = 0; i < count; i++) s += Rng.Next(10);
                return s;
            }
        }

        static string Invoice(int seq) { return DateTime.Now.ToString("yyyyMMdd") + "." + seq.ToString("D6"); }

        static void Log(string operation, string reference, string ticket, double amount, bool approved)
        {
            Console.WriteLine("{0} ref {1} ticket {2} amount {3:0.00}: {4}", operation, reference, ticket, amount, approved ? "Approved" : "Declined");
        }

        // Approves a positive amount; the card is identified by the request's token, or a new token is issued.
        static AuthorizationResponse Authorize(string operation, double amount, string token, string reference, string ticket)
        {
            var response = new AuthorizationResponse();
            if (amount > 0)
            {
                var seq = Next();
                token = string.IsNullOrEmpty(token) ? Guid.NewGuid().ToString("N") : token;
                response.IsApproved = true;
                response.StatusCode = "Approved";
                response.ApprovalNumber = Digits(6);
                response.AccountNumber = "************" + ((token.GetHashCode() & 0x7fffffff) % 10000).ToString("D4");
                response.TransactionId = seq.ToString();
                response.Invoice = Invoice(seq);
                response.PaymentAccountId = token;
                response.ApprovedAmount = amount;
            }
            else
            {
                response.StatusCode = "Declined";
                response.HasErrors = true;
                response.Errors = operation + " declined: the transaction amount must be positive.";
            }
            Log(operation, reference, ticket, amount, response.IsApproved);
            return response;
        }

        public override Task<AuthorizationResponse> MakeSaleRequest(SaleRequest request, ServerCallContext context)
        {
            var response = Authorize("Sale", request.TransactionAmount, request.PaymentAccountId, request.ReferenceNumber, request.TicketNumber);
            if (response.IsApproved && request.GpsSubsequentPaymentRequest != null)
                response.GpsTransResponse = new GlobalPaymentStoreTransResponse { PaymentReference = "GPS-" + response.TransactionId + "-" + response.PaymentAccountId, HasFailed = false };
            return Task.FromResult(response);
        }

        public override Task<AuthorizationResponse> MakeAuthorizationRequest(AuthorizationRequest request, ServerCallContext context)
        {
            return Task.FromResult(Authorize("Authorization", request.TransactionAmount, request.PaymentAccountId, request.ReferenceNumber, request.TicketNumber));
        }

        public override Task<RefundResponse> MakeRefundRequest(RefundRequest request, ServerCallContext context)
        {
            var auth = Authorize("Refund", request.TransactionAmount, request.PaymentAccountId, request.ReferenceNumber, request.TicketNumber);
            var response = new RefundResponse
            {
                IsApproved = auth.IsApproved, StatusCode = auth.StatusCode, HasErrors = auth.HasErrors, Errors = auth.Errors,
                ApprovalNumber = auth.ApprovalNumber, AccountNumber = auth.AccountNumber,
                PaymentAccountId = auth.PaymentAccountId, TransactionId = auth.TransactionId
            };
            var gps = request.GpRefundPaymentRequest;
            if (auth.IsApproved && gps != null && (gps.PaymentReference != "" || gps.OfflineAuthId != ""))
                response.GpRefundResponse = new GlobalPaymentRefundPaymentResponse { RefundReference = "GPR-" + auth.TransactionId + "-" + (gps.PaymentReference != "" ? gps.PaymentReference : gps.OfflineAuthId), HasFailed = false };
            return Task.FromResult(response);
        }

        // A reversal needs to name what it reverses: the original reference or the invoice.
        public override Task<ReversalResponse> MakeReversalRequest(ReversalRequest request, ServerCallContext context)
        {
            var response = new ReversalResponse();
            if (request.OriginalReference != "" || request.Invoice != "")
            {
                response.IsApproved = true;
                response.StatusCode = "Approved";
                response.ApprovalNumber = Digits(6);
                response.TransactionId = Next().ToString();
            }
            else
            {
                response.StatusCode = "Declined";
                response.HasErrors = true;
                response.Errors = "Reversal declined: neither OriginalReference nor Invoice names the transaction to reverse.";
            }
            Log("Reversal", request.ReferenceNumber, request.TicketNumber, request.TransactionAmount, response.IsApproved);
            return Task.FromResult(response);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json";
            var port = int.Parse((string)JObject.Parse(File.ReadAllText(path))["paymentCommonConfig"]["Port"]);
            var server = new Server
            {
                Services = { GlobalPaymentSolution.BindService(new PaymentService()) },
                Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) }
            };
            server.Start();
            Console.WriteLine("OPS V1 stand-in listening on 127.0.0.1:" + port);
            new ManualResetEvent(false).WaitOne();
        }
    }
}
