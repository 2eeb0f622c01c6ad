// Stands in for the Onsite Payment Service V2 (a Windows service): the OPS V2 gRPC contracts
// (payment, status, configuration) over TLS on localhost:5201. Usage: mono OpsV2Service.exe <folder>
// (a self-signed localhost certificate ops2.pem/ops2.key is made there with openssl unless present).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Accesso.OnSitePayments.Contracts.Configuration;
using Accesso.OnSitePayments.Contracts.Payment;
using Accesso.OnSitePayments.Contracts.Status;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;

static class Program
{
    static void Main(string[] args)
    {
        var dir = args.Length > 0 ? args[0] : ".";
        Directory.CreateDirectory(dir);
        string pem = Path.Combine(dir, "ops2.pem"), key = Path.Combine(dir, "ops2.key");
        if (!File.Exists(pem) || !File.Exists(key))
        {
            var ssl = Process.Start(new ProcessStartInfo("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{pem}\" -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost") { UseShellExecute = false, RedirectStandardError = true });
            var err = ssl.StandardError.ReadToEnd();
            ssl.WaitForExit();
            if (ssl.ExitCode != 0) Console.Error.WriteLine(err);
        }
        var creds = new SslServerCredentials(new[] { new KeyCertificatePair(File.ReadAllText(pem), File.ReadAllText(key)) });
        var config = new ConfigService();
        var server = new Server
        {
            Services = { PaymentContract.BindService(new PaymentService()), StatusContract.BindService(new StatusService(config)), ConfigurationContract.BindService(config) },
            Ports = { new ServerPort("localhost", 5201, creds) }
        };
        server.Start();
        Console.WriteLine("OPS V2 stand-in listening on localhost:5201");
        Thread.Sleep(Timeout.Infinite);
    }

    // Director sends "Basic base64(machine:epoch)" on every call; the epoch must be within 60 s.
    public static void Auth(ServerCallContext ctx)
    {
        var h = ctx.RequestHeaders.GetValue("authorization");
        long epoch = 0;
        try
        {
            var raw = Encoding.ASCII.GetString(Convert.FromBase64String(h.Substring("Basic ".Length)));
            epoch = long.Parse(raw.Substring(raw.LastIndexOf(':') + 1));
        }
        catch { throw new RpcException(new Status(StatusCode.Unauthenticated, "Missing or malformed authorization")); }
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - epoch) > 60)
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Authorization timestamp out of range"));
    }
}

class ConfigService : ConfigurationContract.ConfigurationContractBase
{
    const string Mask = "********";
    readonly object _lock = new object();
    OpsConfiguration _cfg = new OpsConfiguration();

    public OpsConfiguration Current { get { lock (_lock) return _cfg.Clone(); } }

    public override Task<GetResponse> Get(Empty request, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        var c = Current;
        var ac = c.Payment?.Adyen?.AdyenCredentials;
        if (ac?.KeyIdentifier != null) ac.KeyIdentifier = Mask;
        if (ac?.Password != null) ac.Password = Mask;
        if (c.Gps?.ClientId != null) c.Gps.ClientId = Mask;
        if (c.Gps?.ClientSecret != null) c.Gps.ClientSecret = Mask;
        return Task.FromResult(new GetResponse { Configuration = c });
    }

    public override Task<SetResponse> Set(SetRequest r, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        var n = new OpsConfiguration { Common = r.Common, Payment = r.Payment, Gps = r.Gps, Hotel = r.Hotel, GiftCard = r.GiftCard }.Clone();
        lock (_lock)
        {
            // A null credential in the request keeps the stored one.
            var oc = _cfg.Payment?.Adyen?.AdyenCredentials;
            var nc = n.Payment?.Adyen?.AdyenCredentials;
            if (nc != null && oc != null)
            {
                nc.KeyIdentifier = nc.KeyIdentifier ?? oc.KeyIdentifier;
                nc.Password = nc.Password ?? oc.Password;
            }
            if (n.Gps != null && _cfg.Gps != null)
            {
                n.Gps.ClientId = n.Gps.ClientId ?? _cfg.Gps.ClientId;
                n.Gps.ClientSecret = n.Gps.ClientSecret ?? _cfg.Gps.ClientSecret;
            }
            var changed = !n.Equals(_cfg);
            _cfg = n;
            Console.WriteLine("Set configuration (changed: " + changed + ")");
            return Task.FromResult(new SetResponse { IsRestarting = changed });
        }
    }
}

class StatusService : StatusContract.StatusContractBase
{
    readonly ConfigService _config;
    public StatusService(ConfigService config) { _config = config; }

    public override Task<PingResponse> Ping(PingRequest request, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        var p = _config.Current.Payment;
        if (string.IsNullOrEmpty(p?.PaymentProvider))
            throw new RpcException(new Status(StatusCode.Unimplemented, "Provider not configured"));
        string host = null; int port = 0;
        if (p.PaymentProvider.Equals("Adyen", StringComparison.OrdinalIgnoreCase)) { host = p.Adyen?.PedAddress ?? ""; port = p.Adyen?.PedPort ?? 0; }
        else if (p.PaymentProvider.Equals("Planet3CXml", StringComparison.OrdinalIgnoreCase)) { host = p.Planet3CXml?.PedAddress ?? ""; port = p.Planet3CXml?.PedPort ?? 0; }
        bool online = host == null || Reachable(host, port);
        return Task.FromResult(new PingResponse
        {
            Result = online ? PingResult.Success : PingResult.FailedDeviceError,
            OnlineStatusCheckResult = online ? OnlineStatusCheckResult.Online : OnlineStatusCheckResult.Offline
        });
    }

    static bool Reachable(string host, int port)
    {
        try { using (var c = new TcpClient()) return c.ConnectAsync(host, port).Wait(1000) && c.Connected; }
        catch { return false; }
    }
}

class PaymentService : PaymentContract.PaymentContractBase
{
    static readonly Random Rng = new Random();
    readonly List<BlockingCollection<string>> _monitors = new List<BlockingCollection<string>>();
    CancellationTokenSource _pending;
    int _counter;

    void Push(string message)
    {
        Console.WriteLine("Status: " + message);
        lock (_monitors) foreach (var q in _monitors) q.Add(message);
    }

    // Fills what an approval carries: auth code, masked card, invoice, token and sequence id.
    (string auth, string card, string invoice, string token, string seq) Approve(string paymentToken)
    {
        var n = Interlocked.Increment(ref _counter);
        var pspp = "PSPP-" + Guid.NewGuid();
        int auth; lock (Rng) auth = Rng.Next(100000, 1000000);
        return (auth.ToString(), "************1111", $"S1.1.{n}.{pspp}_", string.IsNullOrEmpty(paymentToken) ? pspp : paymentToken, n.ToString());
    }

    static string Receipt(string kind, decimal amount, string auth) => $"{kind} {amount:0.00} AUTH {auth}";

    public override Task<Empty> CancelInProgress(CancelInProgressRequest request, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        Interlocked.Exchange(ref _pending, null)?.Cancel();
        return Task.FromResult(new Empty());
    }

    public override async Task<SaleResponse> Sale(SaleRequest r, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _pending, cts)?.Cancel();
        decimal amount = r.TransactionAmount;
        string error = amount > 0 ? null : "Declined: amount must be positive";
        foreach (var step in new[] { "Present card", "Enter PIN" })
        {
            try { await Task.Delay(300, cts.Token); } catch (OperationCanceledException) { error = "Cancelled at terminal"; break; }
            Push(step);
        }
        Interlocked.CompareExchange(ref _pending, null, cts);
        Push(error == null ? "Approved" : "Declined");
        if (error != null) return new SaleResponse { Result = ApprovalResult.Declined, Errors = { error } };
        var a = Approve(r.PaymentToken);
        return new SaleResponse
        {
            Result = ApprovalResult.Approved, AuthCode = a.auth, CardNumber = a.card, Invoice = a.invoice, PaymentToken = a.token,
            SequenceId = a.seq, ApprovedAmount = amount, CompactCustomerReceiptText = Receipt("SALE", amount + r.TipAmount, a.auth)
        };
    }

    public override Task<AuthorizationResponse> Authorization(AuthorizationRequest r, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        decimal amount = r.TransactionAmount;
        if (amount <= 0) return Task.FromResult(new AuthorizationResponse { Result = ApprovalResult.Declined, Errors = { "Declined: amount must be positive" } });
        var a = Approve(r.PaymentToken);
        return Task.FromResult(new AuthorizationResponse
        {
            Result = ApprovalResult.Approved, AuthCode = a.auth, CardNumber = a.card, Invoice = a.invoice, PaymentToken = a.token,
            SequenceId = a.seq, ApprovedAmount = amount, CompactCustomerReceiptText = Receipt("AUTH", amount, a.auth)
        });
    }

    public override Task<RefundResponse> Refund(RefundRequest r, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        decimal amount = r.TransactionAmount;
        if (amount <= 0) return Task.FromResult(new RefundResponse { Result = ApprovalResult.Declined, Errors = { "Declined: amount must be positive" } });
        var a = Approve(r.PaymentToken);
        return Task.FromResult(new RefundResponse
        {
            Result = ApprovalResult.Approved, AuthCode = a.auth, CardNumber = a.card, PaymentToken = a.token,
            SequenceId = a.seq, CompactCustomerReceiptText = Receipt("REFUND", amount, a.auth)
        });
    }

    public override Task<ReversalResponse> SaleReversal(SaleReversalRequest r, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        decimal amount = r.TransactionAmount;
        string error = amount <= 0 ? "Declined: amount must be positive"
            : string.IsNullOrEmpty(r.OriginalReference) && string.IsNullOrEmpty(r.Invoice) ? "Declined: no original transaction named" : null;
        if (error != null) return Task.FromResult(new ReversalResponse { Result = ApprovalResult.Declined, Errors = { error } });
        var a = Approve(null);
        return Task.FromResult(new ReversalResponse { Result = ApprovalResult.Approved, AuthCode = a.auth, SequenceId = a.seq, CompactCustomerReceiptText = Receipt("VOID", amount, a.auth) });
    }

    public override async Task MonitorPaymentStatus(MonitorPaymentStatusRequest request, IServerStreamWriter<StatusUpdateEvent> stream, ServerCallContext ctx)
    {
        Program.Auth(ctx);
        var q = new BlockingCollection<string>();
        lock (_monitors) _monitors.Add(q);
        try
        {
            while (true)
            {
                var message = await Task.Run(() => q.Take(ctx.CancellationToken));
                await stream.WriteAsync(new StatusUpdateEvent { StatusMessage = message });
            }
        }
        catch (OperationCanceledException) { }
        finally { lock (_monitors) _monitors.Remove(q); }
    }
}
