using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Accesso.OnSitePayments.Contracts.Configuration;
using Accesso.OnSitePayments.Contracts.Status;
using Grpc.Core;
using Google.Protobuf.WellKnownTypes;
using Empty = Google.Protobuf.WellKnownTypes.Empty;
using StatusContractClient = Accesso.OnSitePayments.Contracts.Status.StatusContract.StatusContractClient;

namespace Director.Services
{
    public class OpsV2ConfigService
    {
        private const string OpsV2Port = "5201";

        /// <summary>
        /// Frontends (Tablet / Box Office) key off these exact strings to surface a
        /// clear "terminal configuration required" popup when payment can't come up.
        /// DO NOT edit the wording without updating the constants in the frontends too.
        /// </summary>
        public const string MsgRunningNoProvider =
            "OPS V2 is running but no payment provider is configured.";
        public const string MsgRunningBadConfig =
            "OPS V2 is running but could not contact the payment terminal.";

        // Shared client channel + SSL options. Created once per process; gRPC
        // channels are thread-safe and handle their own reconnection. Reusing
        // a static channel avoids creating a new Grpc.Core.Channel per call.
        private static readonly ChannelOption[] SslOptions = { };

        private static readonly Lazy<Channel> _sharedChannel = new Lazy<Channel>(() =>
            new Channel("localhost:" + OpsV2Port, new SslCredentials()), isThreadSafe: true);

        private ConfigurationContract.ConfigurationContractClient GetConfigClient()
            => new ConfigurationContract.ConfigurationContractClient(_sharedChannel.Value);

        private StatusContractClient GetStatusClient()
            => new StatusContractClient(_sharedChannel.Value);

        private static CallOptions GetCallOptions()
        {
            // Machine-bound auth: base64(machineName:unixTimestamp), carried on every call.
            var machineName = Environment.MachineName;
            var unixSeconds = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            var auth = Convert.ToBase64String(Encoding.ASCII.GetBytes(machineName + ":" + unixSeconds));
            var headers = new Metadata { { "Authorization", "Basic " + auth } };
            return new CallOptions(headers);
        }

        public object GetConfig()
        {
            try
            {
                return GetConfigClient().GetAsync(new Empty(), GetCallOptions()).GetAwaiter().GetResult();
            }
            catch (RpcException ex)
            {
                Logger.Warn("[OPS V2] GetConfig failed: " + FriendlyGrpcError(ex));
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("[OPS V2] GetConfig failed: " + ex.Message);
                throw;
            }
        }

        // Typed accessor for callers that need field-level results rather than
        // the erased object returned by GetConfig().
        public Accesso.OnSitePayments.Contracts.Configuration.GetResponse GetConfigRaw()
        {
            return GetConfigClient()
                .GetAsync(new Empty(), GetCallOptions().WithDeadline(System.DateTime.UtcNow.AddSeconds(3)))
                .GetAwaiter().GetResult();
        }

        public object SetConfig(SetRequest setRequest)
        {
            try
            {
                var response = GetConfigClient().SetAsync(setRequest, GetCallOptions()).GetAwaiter().GetResult();
                return new {isRestarting = response.IsRestarting};
            }
            catch (RpcException ex)
            {
                Logger.Warn("[OPS V2] SetConfig failed: " + FriendlyGrpcError(ex));
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("[OPS V2] SetConfig failed: " + ex.Message);
                throw;
            }
        }

        // Full gRPC health check. Returns normally when the OPS V2 service is up and
        // reachable.
        public object Ping()
        {
            try
            {
                return GetStatusClient()
                    .PingAsync(new PingRequest(), GetCallOptions().WithDeadline(System.DateTime.UtcNow.AddSeconds(10)))
                    .GetAwaiter().GetResult();
            }
            catch (RpcException ex)
            {
                Logger.Warn("[OPS V2] Ping failed: " + FriendlyGrpcError(ex));
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("[OPS V2] Ping failed: " + ex.Message);
                throw;
            }
        }

        // Retrying health ping. Each attempt builds fresh call options (and a fresh
        // auth header). A "Provider not configured" reply is reported as a running
        // service without a payment provider.
        // Returns null on success; otherwise a user-facing reason string describing why
        // the terminal is not fully ready.
        public string TryPingStatus(int timeoutSeconds = 3, int maxAttempts = 3, int retryDelayMs = 1000)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    var pingResult = GetStatusClient()
                        .PingAsync(new PingRequest(), GetCallOptions().WithDeadline(System.DateTime.UtcNow.AddSeconds(timeoutSeconds)))
                        .GetAwaiter().GetResult();
                    if (pingResult.Result == PingResult.FailedDeviceError)
                    {
                        // The server is up and the RPC completed, but the terminal reported
                        // an error. Log Online vs Offline status to help triage.
                        Logger.Warn(
                            "OPS V2 health ping returned FailedDeviceError — the terminal responded "
                            + "but rejected the request. " +
                            $"OnlineStatus={pingResult.OnlineStatusCheckResult}, GpsResult={pingResult.GpsResult}. " +
                            "Common causes: (1) OnlineStatus=Offline → the terminal cannot reach the "
                            + "payment host (check network/firewall to the terminal, its configured "
                            + "address/port, the Adyen root certificate, and the Display URL); (2) an "
                            + "Adyen encryption/credentials mismatch → HTTP 401 'Nexo Service: crypto "
                            + "error' (verify keyIdentifier, keyVersion, adyenCryptoVersion and the "
                            + "encryption passphrase against the Adyen Customer Area). For the exact "
                            + "device error see the OPS service log at C:\\ProgramData\\accesso\\"
                            + "OnSitePayments\\logs\\.");
                        return MsgRunningBadConfig;
                    }
                    return null;
                }
                catch (RpcException ex) when (ex.StatusCode == StatusCode.Unimplemented
                                              && ex.Status.Detail.Contains("Provider not configured"))
                {
                    Logger.Info("OPS V2 gRPC ping: service is running (no payment provider configured).");
                    return MsgRunningNoProvider;
                }
                catch (RpcException ex) when (ex.StatusCode == StatusCode.DeadlineExceeded)
                {
                    // Non-retryable: retrying would just burn another timeout per attempt,
                    // so fail fast.
                    Logger.Warn($"OPS V2 health ping timed out (DeadlineExceeded) — likely bad PED address/port config. Attempt {attempt}/{maxAttempts}.");
                    return MsgRunningBadConfig;
                }
                catch (RpcException ex)
                {
                    // Unavailable, Unimplemented, etc. Service may not be ready yet.
                    var friendly = FriendlyGrpcError(ex);
                    Logger.Warn($"OPS V2 health ping attempt {attempt}/{maxAttempts}: {ex.Message}");
                    if (attempt < maxAttempts) System.Threading.Thread.Sleep(retryDelayMs);
                    else return friendly;
                    // Loop naturally continues — next iteration mints a fresh auth token.
                }
                catch (Exception ex)
                {
                    Logger.Warn($"OPS V2 health ping attempt {attempt}/{maxAttempts} failed: {ex.Message}");
                    if (attempt < maxAttempts) System.Threading.Thread.Sleep(retryDelayMs);
                    else return "Not responding — " + ex.Message;
                }
            }
            return "Not responding.";
        }

        // Legacy boolean-shaped wrapper — kept so callers that only need a yes/no don't
        // need to know the exact reason. Caller must not infer "fully ready" from this alone.
        [System.Obsolete("Use TryPingStatus instead.")]
        public bool TryPing(int timeoutSeconds = 3, int maxAttempts = 3, int retryDelayMs = 1000)
        {
            return TryPingStatus(timeoutSeconds, maxAttempts, retryDelayMs) == null;
        }

        private static string FriendlyGrpcError(RpcException ex)
        {
            switch (ex.StatusCode)
            {
                case StatusCode.DeadlineExceeded:
                    return "Service is reachable but not responding — it may still be initializing.";
                case StatusCode.Unavailable:
                    return "Service is unreachable — verify Accesso.OnSitePaymentsV2 is running.";
                case StatusCode.Unauthenticated:
                    return "Authentication failed — check system clock and Director credentials.";
                case StatusCode.PermissionDenied:
                    return "Access denied by OPS V2 service.";
                default:
                    return $"gRPC error ({ex.StatusCode}): {ex.Status.Detail}";
            }
        }

        // =====================================================================
        // TLS cert.
        // =====================================================================

        // Returns the OPS CA Root cert in PEM format (BEGIN/END CERTIFICATE) from the
        // LocalMachine\Root store.
        internal static string GetOpsV2CaCertPem()
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                var sb = new StringBuilder();
                foreach (var cert in store.Certificates)
                {
                    if (cert.Subject.Contains("OPS CA Root") || cert.Subject.Contains("OnSitePayments"))
                    {
                        var b64 = Convert.ToBase64String(cert.RawData, Base64FormattingOptions.None);
                        sb.Append("-----BEGIN CERTIFICATE-----\n");
                        for (int i = 0; i < b64.Length; i += 64)
                            sb.Append(b64, i, Math.Min(64, b64.Length - i)).Append('\n');
                        sb.Append("-----END CERTIFICATE-----\n");
                    }
                }
                if (sb.Length == 0)
                    throw new System.InvalidOperationException(
                        "OPS CA Root certificate not found in LocalMachine\\Root store. " +
                        "Run the OPS V2 installer to provision certificates.");
                return sb.ToString();
            }
        }
    }
}
