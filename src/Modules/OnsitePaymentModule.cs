/*
 * Exposes the on-site payment service to the Director web UI as authenticated HTTP routes under
 * /ops. The routes cover card transactions, pin pad and service status, log retrieval,
 * configuration read and write for both OpsVersion modes, migration checks and version switching.
 * The constructor reads the OpsVersion setting once per module instance. It then derives the pin
 * pad id, merchant id, gateway and port, from the V1 JSON file or from the V2 service, and
 * registers handlers that close over those locals. Transaction routes bind the body, apply
 * gateway-specific field rewrites, inject the derived ids and forward to IOnsitePaymentService.
 * Configuration routes either go through MigrationHelper for the V1 file or build a SetRequest for
 * OpsV2ConfigService. Status lines are logged only on transitions, tracked in nullable
 * DirectorConfig fields and in one static field.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using Nancy.TinyIoc;
using Director.Security;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;
using Director.Services;
using Newtonsoft.Json.Linq;
using Accesso.OnSitePayments.Contracts.Configuration;

namespace Director.Modules
{
    /// <summary>
    /// Every route is registered in the constructor, so all handler state lives in constructor
    /// locals captured by the route lambdas. The nested classes are binding models, and the two
    /// static helpers take everything they need as parameters.
    /// </summary>
    public class OnsitePaymentModule : NancyModule
    {
        /// <summary>
        /// Last result reported by GET /detect-installation. It is static, so it is shared by every
        /// instance of this module. It starts as null, so the first detection always logs. Example:
        /// detections V2, V2, V1 produce exactly two log lines.
        /// </summary>
        static string _lastDetectedVersion = null;

        /// <summary>
        /// Nulls credential fields that still hold the masked display value "********"
        /// so they are not sent back to OPS V2 as real values.
        /// </summary>
        static void NullOutMaskedCredentials(SetRequest req)
        {
            // The null-conditional chain makes this a no-op for any missing level: a null request,
            // payment section, provider object or credentials object leaves everything unchanged.
            // Only an exact match of the eight-asterisk mask is cleared. A real value, an empty
            // string or a partly masked value passes through as it is.
            var ac = req?.Payment?.Adyen?.AdyenCredentials;
            if (ac != null)
            {
                if (ac.KeyIdentifier == "********") ac.KeyIdentifier = null;
                if (ac.Password == "********") ac.Password = null;
            }

            // The GPS section is checked independently of the payment section, so a request that
            // carries only one of them still has that one cleaned. Both callers run this just
            // before SetConfig, after all merging, so masked values are caught whichever step
            // filled them in.
            var gps = req?.Gps;
            if (gps != null)
            {
                if (gps.ClientId == "********") gps.ClientId = null;
                if (gps.ClientSecret == "********") gps.ClientSecret = null;
            }
        }

        /// <summary>
        /// Runs the configuration read once and then registers every route. opsV2ConfigService
        /// defaults to null. When it is null, the V2 id lookup, the V2 ping, the V2-only routes and
        /// the V2 branches of GET and POST /config are skipped or refused, even if OpsVersion says
        /// V2.
        /// </summary>
        public OnsitePaymentModule(DirectorConfig directorConfig, IOnsitePaymentService opsService, OpsV2ConfigService opsV2ConfigService = null) : base("/ops")
        {
            // Applies to every route this module registers, including the log, schema, status and
            // version routes, so none of them runs for a request without an authenticated user.
            this.RequiresAuthentication();

            // Shared by the transaction and status handlers. Each service call receives it by ref
            // and may write into it, and its current text is sent as the response message. Nothing
            // in this module resets it between requests.
            string ErrorString = "";
            // Never reassigned, so every transaction call targets the loopback address. Only the
            // port comes from configuration.
            string opsIp = "127.0.0.1";
            // Keeps this default unless the V1 file supplies paymentCommonConfig.Port. Nothing
            // assigns it in V2 mode, so V2 transaction calls pass this value.
            string opsPort = "0000";
            // Raw gateway name from the V1 file, kept in its original case. The switch below and
            // the transaction routes lower-case it before comparing, so any casing of the name
            // matches. It stays empty in V2 mode.
            string opsGateway = "";
            // Host probed by the V1 pin pad check. It is derived from the gateway URL in the
            // switch below and stays empty for other gateways and in V2 mode.
            string opsPinPadIp = "";
            // Terminal number sent as PinPadId, or as LaneId for reversals. It is 0 when no source
            // supplies a parsable number.
            int pinPadId = 0;
            // Merchant number injected into GPS subsequent payments and echoed in every successful
            // transaction response. It is 0 when absent or unparsable.
            int merchantId = 0;
            // Starts true and is only ever cleared, by ValidateToken, by the parse failures and by
            // the config-file catch. A single missing field is therefore enough to mark OPS as not
            // configured.
            bool opsIsProperlyConfigured = true;
            // Collects one tab-indented line per problem, so several problems show up together in
            // the single status log entry below.
            string opsIsNotConfiguredMessage = string.Empty;
            // Captured once when the module is built. Application.OpenForms yields null when no
            // form of that name is open, and the cast passes null through. readerStatus and
            // pinPadAvailable read this captured reference, while togglePad looks the form up
            // again on each call.
            MainForm form = (MainForm)Application.OpenForms["MainForm"];

            // =========================================================================
            // Read configuration — only in V1 mode.
            // =========================================================================
            string currentOpsVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";
            // The V1 file is parsed only when OpsVersion is not V2 (compared ignoring case, so
            // "v2" also counts as V2) and the file exists. When the file is absent, no check runs,
            // the flag stays true and the defaults above are kept.
            if (!currentOpsVersion.Equals("V2", StringComparison.OrdinalIgnoreCase)
                && File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"))
            {
                // Any exception from reading, parsing or the JObject casts below lands in the
                // catch. One example is a section that holds a string instead of an object. The
                // catch marks OPS not configured instead of letting module construction fail.
                try
                {
                    var payment_config_file = File.ReadAllText("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json");
                    JObject c = JObject.Parse(payment_config_file);

                    // JObject lookups are case-sensitive, so the section must be spelled exactly
                    // paymentCommonConfig. If it is missing, Port and Gateway keep their defaults
                    // and the gateway switch falls to default.
                    if (ValidateToken(c, "paymentCommonConfig"))
                    {
                        var paymentCommonConfig = (JObject)c["paymentCommonConfig"];
                        if (ValidateToken(paymentCommonConfig, "Port"))
                        {
                            // The token is converted to string, so a numeric Port such as 5000 in
                            // the JSON becomes "5000" here.
                            opsPort = (string)c["paymentCommonConfig"]["Port"];
                        }
                        else
                        {
                            // ValidateToken has already cleared the configured flag, so this line
                            // only records the reason for the status log.
                            opsIsNotConfiguredMessage += "\tPort is not configured." + Environment.NewLine;
                        }
                        // A missing Gateway leaves opsGateway empty. The switch then takes the
                        // default branch, and the transaction routes skip their gateway-specific
                        // rewrites.
                        if (ValidateToken(paymentCommonConfig, "Gateway"))
                        {
                            opsGateway = (string)c["paymentCommonConfig"]["Gateway"];
                        }
                        else
                        {
                            opsIsNotConfiguredMessage += "\tGateway is not configured." + Environment.NewLine;
                        }
                    }
                    // Switches on the lower-cased gateway name. An empty or unrecognised gateway
                    // takes the default branch and leaves pinPadId, merchantId and opsPinPadIp at
                    // their defaults without flagging anything further.
                    switch (!string.IsNullOrEmpty(opsGateway) ? opsGateway.ToLower() : "")
                    {
                        case "3cxpayment":
                            // The gateway value is matched ignoring case, but the section key must
                            // be exactly "3CxPayment". Without that section none of its fields are
                            // read, although ValidateToken still clears the configured flag.
                            if (ValidateToken(c, "3CxPayment"))
                            {
                                var threeCxPayment = (JObject)c["3CxPayment"];
                                if (ValidateToken(threeCxPayment, "TID"))
                                {
                                    // TID may be a JSON string or number; it is converted to
                                    // string, trimmed and parsed, and a null becomes "". Example:
                                    // " 42 " gives 42, while "T42" fails and marks OPS not
                                    // configured.
                                    if (int.TryParse(((string)c["3CxPayment"]["TID"] ?? "").Trim(), out int tidValue))
                                    {
                                        pinPadId = tidValue;
                                    }
                                    else
                                    {
                                        opsIsProperlyConfigured = false;
                                        opsIsNotConfiguredMessage += "\tTID is not a valid number." + Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tTID is not configured." + Environment.NewLine;
                                }
                                if (ValidateToken(threeCxPayment, "URL"))
                                {
                                    opsPinPadIp = ((string)c["3CxPayment"]["URL"]).Replace(":1234", "");
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tURL is not configured." + Environment.NewLine;
                                }
                                if (ValidateToken(threeCxPayment, "MerchantId"))
                                {
                                    // Same trim-and-parse rule as TID. A value such as "00123"
                                    // parses to 123, so leading zeros do not survive.
                                    if (int.TryParse(((string)c["3CxPayment"]["MerchantId"] ?? "").Trim(), out int merchantIdValue))
                                    {
                                        merchantId = merchantIdValue;
                                    }
                                    else
                                    {
                                        opsIsProperlyConfigured = false;
                                        opsIsNotConfiguredMessage += "\tMerchantId is not a valid number." + Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tMerchantId is not configured." + Environment.NewLine;
                                }
                            }
                            break;
                        case "adyen":
                            // In this branch the section key must be exactly lower-case "adyen",
                            // even though the gateway name itself may use any casing.
                            if (ValidateToken(c, "adyen"))
                            {
                                var adyen = (JObject)c["adyen"];
                                if (ValidateToken(adyen, "TerminalID"))
                                {
                                    string rawTerminalId = (string)c["adyen"]["TerminalID"];
                                    // Keeps only the text after the last dash, provided something
                                    // follows it. Examples: "ABC-123" gives "123" and then 123.
                                    // "123" has no dash and is parsed as is. "ABC-" ends in the
                                    // dash, so the whole string is parsed and fails.
                                    int lastDashIdx = rawTerminalId.LastIndexOf('-');
                                    string numericPart = (lastDashIdx != -1 && lastDashIdx < rawTerminalId.Length - 1)
                                        ? rawTerminalId.Substring(lastDashIdx + 1)
                                        : rawTerminalId;
                                    // A present but unparsable TerminalID clears the configured
                                    // flag the same way a missing one does.
                                    if (int.TryParse(numericPart, out int terminalIdValue))
                                    {
                                        pinPadId = terminalIdValue;
                                    }
                                    else
                                    {
                                        opsIsProperlyConfigured = false;
                                        opsIsNotConfiguredMessage += "\tTerminalID is not configured." + Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tTerminalID is not configured." + Environment.NewLine;
                                }
                                if (ValidateToken(adyen, "Url"))
                                {
                                    opsPinPadIp = ((string)c["adyen"]["Url"]).Replace("https://", "").Replace(":8443/nexo/", "");
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tURL is not configured." + Environment.NewLine;
                                }
                                if (ValidateToken(adyen, "MerchantId"))
                                {
                                    // Same trim-and-parse rule as the other gateway's merchant id,
                                    // with a null token treated as "".
                                    if (int.TryParse(((string)c["adyen"]["MerchantId"] ?? "").Trim(), out int merchantIdValue))
                                    {
                                        merchantId = merchantIdValue;
                                    }
                                    else
                                    {
                                        opsIsProperlyConfigured = false;
                                        opsIsNotConfiguredMessage += "\tMerchantId is not a valid number." + Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    opsIsProperlyConfigured = false;
                                    opsIsNotConfiguredMessage += "\tMerchantId is not configured." + Environment.NewLine;
                                }
                            }
                            break;
                        // Gateways with no case here contribute no pin pad id, merchant id or pin
                        // pad host, so those values stay 0 and empty.
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Config file problem — NOT an OPS service/network issue.
                    // Log as WARN, not ERROR, so support teams don't mistake this for a port problem.
                    opsIsProperlyConfigured = false;
                    var msg = $"[OPS V1] Problem reading the OPS config file 'C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json': {e.Message}. " +
                              "This is a CONFIG FILE issue, not a port/network problem. " +
                              "Director will still start; OPS is marked as not configured until the file is fixed.";
                    Logger.Warn(msg);
                    Bootstrapper.LogToUi(msg);
                }
            }
            // In V2 mode: read terminalId and merchantId from OPS V2 GetConfigRaw().
            if (currentOpsVersion.Equals("V2", StringComparison.OrdinalIgnoreCase) && opsV2ConfigService != null)
            {
                // Any failure, including an unreachable service, is swallowed and leaves both ids
                // at 0, so a V2 connectivity problem never stops the module from being built.
                try
                {
                    var v2Resp = opsV2ConfigService.GetConfigRaw();
                    string rawTid = v2Resp?.Configuration?.Payment?.TerminalId;
                    if (!string.IsNullOrEmpty(rawTid))
                    {
                        int idx = rawTid.LastIndexOf('-');
                        // Same last-dash rule as the V1 terminal id. Example: "ABC-77" gives 77,
                        // while a null, empty or unparsable id leaves pinPadId at 0.
                        string numPart = (idx != -1 && idx < rawTid.Length - 1) ? rawTid.Substring(idx + 1) : rawTid;
                        if (int.TryParse(numPart, out int tidVal))
                            pinPadId = tidVal;
                    }
                    var gpsCfg = v2Resp?.Configuration?.Gps;
                    // In V2 the merchant id comes from the GPS section, not the payment section. A
                    // missing section or a non-numeric GpsPaymentMerchantId keeps 0.
                    if (gpsCfg != null && int.TryParse(gpsCfg.GpsPaymentMerchantId, out int mid))
                        merchantId = mid;
                }
                catch { /* non-critical — falls back to 0 */ }
            }

            // Only log the OPS config status when it changes — not on every page load.
            if (opsIsProperlyConfigured != (directorConfig.LastOpsConfiguredStatus ?? !opsIsProperlyConfigured))
            {
                // An unknown previous state is treated as the opposite of the current one, so the
                // first construction always logs. Example: with the stored status null and the
                // current status true, the test is true != (null ?? false), so it logs and stores
                // true. A later construction with true compares true != true and stays quiet.
                directorConfig.LastOpsConfiguredStatus = opsIsProperlyConfigured;
                if (opsIsProperlyConfigured)
                {
                    Logger.Info("Onsite Payment Service is installed.");
                }
                else
                {
                    // The accumulated reasons are appended on the lines after the headline, so one
                    // entry lists every missing field found.
                    Logger.Info("Onsite Payment Service is not properly configured." + Environment.NewLine + opsIsNotConfiguredMessage);
                }
            }

            // =========================================================================
            // Sale
            // =========================================================================
            Post["/makeSaleRequest"] = parameters =>
            {
                // Any failure in binding, mapping or the service call returns isSuccessful false
                // with the exception text and the gateway name. The route therefore always answers
                // with a DirectorResponse, not an error status.
                try
                {
                    //Model Bind Json string to the Onsite Payment Request
                    var obneVioSaleRequest = this.Bind<ObneVioSaleRequest>();
                    //Model Bind Json string to the Onsite Payment Request
                    var saleRequest = this.Bind<OPS.SaleRequest>();
                    //Model Bind the CartItems to the Onsite Payment Request
                    var opsCartItems = saleRequest.GpsSubsequentPaymentRequest?.CartItems;
                    // The same body is bound twice: the OPS model becomes the outgoing request,
                    // and the local model is read only for its cart items and payment_index.
                    // Incoming items are appended only when the OPS model already holds a
                    // CartItems list; if that list is null, they are dropped.
                    if(opsCartItems != null)
                    {
                        var opsCartItem = new OPS.CartItem();

                        // Copies field by field with no conversion, so quantity, prices and the
                        // taxIncluded flag pass straight across.
                        obneVioSaleRequest.gpsSubsequentPaymentRequest?.cartItems?.ForEach(delegate (JsonCartItem obneVioCartItem)
                        {
                            opsCartItem.ProductCode = obneVioCartItem.productCode;
                            opsCartItem.ProductDescription = obneVioCartItem.productDescription;
                            opsCartItem.ProductSKU = obneVioCartItem.productSKU;
                            opsCartItem.ProductName = obneVioCartItem.productName;
                            opsCartItem.Quantity = obneVioCartItem.quantity;
                            opsCartItem.TaxAmount = obneVioCartItem.taxAmount;
                            opsCartItem.TaxIncluded = obneVioCartItem.taxIncluded;
                            opsCartItem.UnitPrice = obneVioCartItem.unitPrice;

                            opsCartItems.Add(opsCartItem);
                            // A fresh instance is created after each Add. Reusing one object would
                            // make every list entry the same reference, all holding the last
                            // item's values.
                            opsCartItem = new OPS.CartItem();
                        });
                    }

                    //Add values that are not coming from the CRM
                    saleRequest.PinPadId = pinPadId;
                    saleRequest.EnableTokenCreation = true; //if the pinpad supports this it is enabled for all systems
                    // CustomerId is copied from the top-level request, and merchantId comes from
                    // the constructor. Both override whatever the caller put in the nested object.
                    if(saleRequest.GpsSubsequentPaymentRequest != null)
                    {
                        saleRequest.GpsSubsequentPaymentRequest.CustomerId = saleRequest.CustomerId;
                        saleRequest.GpsSubsequentPaymentRequest.MerchantId = merchantId;
                    }
                    // payment_index is a plain int, so this null-conditional is non-null whenever
                    // the nested object was bound. An omitted field therefore still copies 0.
                    if (obneVioSaleRequest.gpsSubsequentPaymentRequest?.payment_index != null)
                    {
                        saleRequest.GpsSubsequentPaymentRequest.PaymentIndex = obneVioSaleRequest.gpsSubsequentPaymentRequest.payment_index;
                    }

                    // Adyen Backwards Compatibility
                    // Some CRMs may continue the sales number from the preauth transaction.
                    // During the authorization request the ShiftId and TicketNumber are swapped to fit adyens requirements
                    // we will swap them back in this case for backwards compatibility
                    if ((opsGateway ?? "").ToLower() == "adyen")
                    {
                        // The two assignments must run in this order, so ShiftId takes the old
                        // TicketNumber before TicketNumber is overwritten. Example: ShiftId S,
                        // TicketNumber T and ReferenceNumber R end as ShiftId T and TicketNumber
                        // R, and S is discarded.
                        saleRequest.ShiftId = saleRequest.TicketNumber;
                        saleRequest.TicketNumber = saleRequest.ReferenceNumber;
                    }

                    //Send Sale Request
                    var result = opsService.MakeSaleRequest(opsIp, opsPort, saleRequest, ref ErrorString);
                    // Echoes the request after all the edits above, so the UI sees the swapped
                    // fields and injected ids that were actually sent, along with the merchant id
                    // and gateway.
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { opsRequest = saleRequest, opsResponse = result, opsMerchantId = merchantId, opsPaymentGateway = opsGateway ?? "" } };
                }
                catch (Exception e)
                {
                    // The failure response still carries the gateway name, so the UI can tell
                    // which gateway rules applied.
                    return new DirectorResponse { isSuccessful = false, message = e.Message, data = new { opsPaymentGateway = opsGateway ?? "" } };
                }
            };

            // =========================================================================
            // Refund
            // =========================================================================
            Post["/makeRefundRequest"] = parameters =>
            {
                try
                {
                    var refundRequest = this.Bind<OPS.RefundRequest>();

                    // Adyen Backwards Compatibility
                    // Ported Directly from 6.11 Director code
                    if ((opsGateway ?? "").ToLower() == "adyen")
                    {
                        // Same ordered rewrite as the sale route: ShiftId S, TicketNumber T and
                        // ReferenceNumber R end as ShiftId T and TicketNumber R.
                        refundRequest.ShiftId = refundRequest.TicketNumber;
                        refundRequest.TicketNumber = refundRequest.ReferenceNumber;
                    }

                    // Set after the rewrite and over any caller value, so the terminal number
                    // always comes from configuration.
                    refundRequest.PinPadId = pinPadId;

                    var result = opsService.MakeRefundRequest(opsIp, opsPort, refundRequest, ref ErrorString);
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { opsRequest = refundRequest, opsResponse = result, opsMerchantId = merchantId, opsPaymentGateway = opsGateway ?? "" } };
                }
                catch (Exception e)
                {
                    return new DirectorResponse { isSuccessful = false, message = e.Message, data = new { opsPaymentGateway = opsGateway ?? "" } };
                }
            };

            // =========================================================================
            // Reversal
            // =========================================================================
            Post["/makeReversalRequest"] = parameters =>
            {
                try
                {
                    // Reversals get the same gateway rewrite, but the terminal number goes into
                    // LaneId instead of PinPadId.
                    var reversalRequest = this.Bind<OPS.ReversalRequest>();

                    // Adyen Backwards Compatibility
                    // Ported Directly from 6.11 Director code
                    if ((opsGateway ?? "").ToLower() == "adyen")
                    {
                        reversalRequest.ShiftId = reversalRequest.TicketNumber;
                        reversalRequest.TicketNumber = reversalRequest.ReferenceNumber;
                    }

                    reversalRequest.LaneId = pinPadId;

                    // Same host, port and ErrorString handling as the other transaction calls.
                    var result = opsService.MakeReversalRequest(opsIp, opsPort, reversalRequest, ref ErrorString);
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { opsRequest = reversalRequest, opsResponse = result, opsMerchantId = merchantId, opsPaymentGateway = opsGateway ?? "" } };
                }
                catch (Exception e)
                {
                    return new DirectorResponse { isSuccessful = false, message = e.Message, data = new { opsPaymentGateway = opsGateway ?? "" } };
                }
            };

            // =========================================================================
            // Authorize
            // =========================================================================
            Post["/makeAuthorizationRequest"] = parameters =>
            {
                try
                {
                    var authorizationRequest = this.Bind<OPS.AuthorizationRequest>();

                    // Adyen Backwards Compatibility
                    // 6.11 swapped the ShiftId and TicketNumber, however we need the ShiftId in Adyen's TicketNumber field for this transaction type only
                    if ((opsGateway ?? "").ToLower() == "adyen")
                    {
                        // ShiftId takes the ticket number as on the other routes; TicketNumber takes the ShiftId.
                        var shiftId = authorizationRequest.ShiftId;
                        // Unlike the other routes, this is a true exchange through a temporary,
                        // and ReferenceNumber is not used. ShiftId S and TicketNumber T become
                        // ShiftId T and TicketNumber S.
                        authorizationRequest.ShiftId = authorizationRequest.TicketNumber;
                        authorizationRequest.TicketNumber = shiftId;
                    }

                    var result = opsService.MakeAuthorizationRequest(opsIp, opsPort, authorizationRequest, ref ErrorString);
                    // The result is returned under authResponse, and the bound request is not
                    // echoed back.
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { authResponse = result, opsMerchantId = merchantId, opsPaymentGateway = opsGateway ?? "" } };
                }
                catch (Exception e)
                {
                    return new DirectorResponse { isSuccessful = false, message = e.Message, data = new { opsPaymentGateway = opsGateway ?? "" } };
                }
            };

            // =========================================================================
            // Transaction Inquiry
            // =========================================================================
            Post["/makeTransactionInquiry"] = parameters =>
            {
                try
                {
                    var transactionInquiry = this.Bind<OPS.RefundRequest>();

                    // Adyen Backwards Compatibility
                    // Ported Directly from 6.11 Director code
                    if ((opsGateway ?? "").ToLower() == "adyen")
                    {
                        transactionInquiry.ShiftId = transactionInquiry.TicketNumber;
                        transactionInquiry.TicketNumber = transactionInquiry.ReferenceNumber;
                    }

                    transactionInquiry.PinPadId = pinPadId;
                    var result = opsService.MakeRefundRequest(opsIp, opsPort, transactionInquiry, ref ErrorString);
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { opsRequest = transactionInquiry, opsResponse = result, opsMerchantId = merchantId, opsPaymentGateway = opsGateway ?? "" } };
                }
                catch (Exception e)
                {
                    return new DirectorResponse { isSuccessful = false, message = e.Message, data = new { opsPaymentGateway = opsGateway ?? "" } };
                }
            };

            Post["/togglePad"] = parameters =>
            {
                try
                {
                    // Looked up again so the toggle acts on the form that is open now. A null form
                    // ends the request with a failure instead of throwing.
                    MainForm liveForm = (MainForm)Application.OpenForms["MainForm"];
                    if (liveForm == null)
                        return new DirectorResponse { isSuccessful = false, message = "Director UI not available." };

                    // The flag is flipped, not set, so two calls restore the original state.
                    // newState holds the result for both the UI callback and the response.
                    liveForm.isReaderDisconnected = !liveForm.isReaderDisconnected;
                    bool newState = liveForm.isReaderDisconnected;

                    // Sync the systray checkbox on the UI thread without blocking the response thread.
                    if (liveForm.systrayMenu != null)
                    {
                        // BeginInvoke queues the checkbox update on the menu's UI thread and
                        // returns at once, because Windows Forms controls must be touched from
                        // their own thread. If no item has that name, the lookup yields null and
                        // nothing changes.
                        liveForm.systrayMenu.BeginInvoke((Action)(() =>
                        {
                            var item = liveForm.systrayMenu.Items["disconnectReaderToolStripMenuItem"] as ToolStripMenuItem;
                            if (item != null) item.Checked = newState;
                        }));
                    }

                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { isReaderDisconnected = newState } };
                }
                catch (Exception e)
                {
                    // Failures are logged with the exception and returned without a data payload.
                    Logger.Error("POST /ops/togglePad failed: " + e.Message, e);
                    return new DirectorResponse { isSuccessful = false, message = e.Message };
                }
            };

            // =========================================================================
            // Pin pad availability
            // =========================================================================
            Get["/pinPadAvailable"] = parameters =>
            {
                // OpsVersion is re-read on every call instead of using the value captured at
                // construction. The V2 branch also requires the V2 service object.
                string activeVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";

                if (activeVersion.Equals("V2", StringComparison.OrdinalIgnoreCase) && opsV2ConfigService != null)
                {
                    // V2: live ping of the OPS V2 service.
                    try
                    {
                        // If the user disconnected the reader, report unavailable directly.
                        if (form.isReaderDisconnected)
                            return new DirectorResponse {
                                isSuccessful = true,
                                message      = "Reader manually disconnected",
                                data         = new { isPinPadAvailable = false, pedUnreachable = false }
                            };

                        // Don't ping the PED while a transaction is in flight —
                        // report the last known status instead.
                        if (OpsV2PaymentService.IsTransactionInProgress)
                        {
                            // When no status has been recorded yet, true is reported, so a poll
                            // during the first transaction shows the pad as available.
                            bool lastKnown = directorConfig.LastPinPadAvailableStatus ?? true;
                            Logger.Debug($"[/pinPadAvailable] Skipped PED ping — a transaction is in progress; returning last known status ({lastKnown}).");
                            return new DirectorResponse {
                                isSuccessful = true,
                                message      = "OPS V2 busy (transaction in progress)",
                                data         = new { isPinPadAvailable = lastKnown, pedUnreachable = false }
                            };
                        }

                        // pedUnreachable is set when TryPingStatus returns one of its two
                        // "service running" messages.
                        string pingError = opsV2ConfigService.TryPingStatus();
                        // A null result means the ping succeeded. Any other string serves both as
                        // the failure signal and as the text returned to the UI.
                        bool pingOk      = pingError == null;

                        // Detect "service running but payment terminal / provider not reachable".
                        bool isMisconfig = !pingOk && (
                            pingError == OpsV2ConfigService.MsgRunningBadConfig ||
                            pingError == OpsV2ConfigService.MsgRunningNoProvider
                        );

                        // Transition-only logging with the same null handling as the
                        // configured-status check: the first ping always logs, and later pings log
                        // only when reachability flips. The stored value is also what the
                        // transaction-in-progress branch reports.
                        if (pingOk != (directorConfig.LastPinPadAvailableStatus ?? !pingOk))
                        {
                            directorConfig.LastPinPadAvailableStatus = pingOk;
                            if (pingOk)
                            {
                                Bootstrapper.LogToUi("[OPS V2] Payment terminal connected ✔");
                                // The combined ready line needs both facts.
                                // LastOpsServiceRunningStatus is written by GET /status, so the
                                // line appears only after that route has seen the service running.
                                if (directorConfig.LastOpsServiceRunningStatus == true)
                                    Bootstrapper.LogToUi("[OPS V2] ✅ Service running and payment terminal connected.");
                            }
                            else
                            {
                                // A service-running message is reported as an unreachable
                                // terminal; any other error is reported as an unresponsive
                                // service.
                                Bootstrapper.LogToUi(isMisconfig
                                    ? $"[OPS V2] ⚠ Payment terminal unreachable: {pingError}"
                                    : $"[OPS V2] ⚠ OPS service not responding: {pingError}");
                            }
                            Logger.Info($"[/pinPadAvailable] V2 ping: {(pingOk ? "PED reachable" : pingError)}");
                        }
                        return new DirectorResponse {
                            isSuccessful = true,
                            message      = pingOk ? "OPS V2 running" : pingError,
                            // isPinPadAvailable : true = payment terminal reachable
                            // pedUnreachable    : true = service is up but the terminal / provider is not reachable
                            data         = new { isPinPadAvailable = pingOk, pedUnreachable = isMisconfig }
                        };
                    }
                    catch (Exception opsEx)
                    {
                        Logger.Error("[/pinPadAvailable] V2 ping error: " + opsEx.Message, opsEx);
                        // A thrown exception, including a null captured form, is reported as a
                        // failed request with both flags false.
                        return new DirectorResponse { isSuccessful = false, message = opsEx.Message, data = new { isPinPadAvailable = false, pedUnreachable = false } };
                    }
                }

                // V1: TCP port check
                try
                {
                    // The && short-circuits, so a manually disconnected reader is reported
                    // unavailable without probing. With no gateway URL in the V1 file, the probe
                    // receives an empty host.
                    bool available = !form.isReaderDisconnected && opsService.IsPinPadAvailable(opsPinPadIp);
                    // Same transition rule as the V2 branch, but logged only to the file log, not
                    // the UI.
                    if (available != (directorConfig.LastPinPadAvailableStatus ?? !available))
                    {
                        directorConfig.LastPinPadAvailableStatus = available;
                        Logger.Info($"[/pinPadAvailable] V1 pin pad available: {available}");
                    }
                    return new DirectorResponse { isSuccessful = true, message = ErrorString, data = new { isPinPadAvailable = available } };
                }
                catch (Exception e)
                {
                    return new DirectorResponse { isSuccessful = false, message = e.Message };
                }
            };

            // Reports whether the reader has been manually disconnected in the Director UI.
            Get["/readerStatus"] = parameters =>
            {
                // Reads the flag from the form captured at construction, so it reflects toggles
                // made through either the menu or POST /togglePad on that form.
                return new DirectorResponse
                {
                    isSuccessful = true,
                    message      = "",
                    data         = new { isReaderDisconnected = form.isReaderDisconnected }
                };
            };

            // Returns and clears the pending payment status messages.
            Get["/paymentStatus"] = parameters =>
            {
                try
                {
                    // On failure an empty messages array is still returned, so the UI can read
                    // data.messages in both cases.
                    string[] messages = opsService.GetAndClearStatusMessages();
                    return new DirectorResponse { isSuccessful = true, message = "", data = new { messages } };
                }
                catch (Exception ex)
                {
                    Logger.Error("[/paymentStatus] Failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message, data = new { messages = new string[0] } };
                }
            };

            // =========================================================================
            // Logs
            // =========================================================================

            // Builds a text/plain UTF-8 response, gzip-compressed when the
            // client advertises support.
            Func<string, Response> buildLogResponse = (string raw) =>
            {
                // A null input becomes an empty string, which yields a zero-length 200 response.
                byte[] logBytes = System.Text.Encoding.UTF8.GetBytes(raw ?? "");
                // Accept-Encoding arrives as IEnumerable<string>; iterate to check
                bool clientAcceptsGzip = false;
                try
                {
                    // Each header value is scanned for the substring "gzip" ignoring case. Any
                    // failure reading the headers is swallowed and leaves the body uncompressed.
                    var acceptEnc = this.Request.Headers["Accept-Encoding"];
                    if (acceptEnc != null)
                    {
                        foreach (var enc in acceptEnc)
                            if (!string.IsNullOrEmpty(enc) && enc.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                            { clientAcceptsGzip = true; break; }
                    }
                }
                catch { }

                // Bodies of 1024 bytes or less are sent as they are, even when gzip is accepted.
                // Example: a 900-byte log goes out raw, while a 5000-byte one is compressed.
                if (clientAcceptsGzip && logBytes.Length > 1024)
                {
                    byte[] gz;
                    using (var ms = new MemoryStream())
                    {
                        // leaveOpen keeps the MemoryStream usable after the GZipStream is
                        // disposed. That dispose, at the end of this using statement, writes the
                        // final gzip block, so ToArray must run after it.
                        using (var gzs = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, leaveOpen: true))
                            gzs.Write(logBytes, 0, logBytes.Length);
                        gz = ms.ToArray();
                    }
                    // Content-Encoding tells the client to decompress, and Vary tells caches that
                    // the body depends on Accept-Encoding.
                    return new Response
                    {
                        Contents   = s => s.Write(gz, 0, gz.Length),
                        ContentType = "text/plain; charset=utf-8",
                        StatusCode  = HttpStatusCode.OK,
                        Headers     = { { "Content-Encoding", "gzip" }, { "Vary", "Accept-Encoding" } }
                    };
                }

                return new Response
                {
                    Contents    = s => s.Write(logBytes, 0, logBytes.Length),
                    ContentType = "text/plain; charset=utf-8",
                    StatusCode  = HttpStatusCode.OK
                };
            };

            Get["/logs/director"] = parameters =>
            {
                try
                {
                    // When the date does not match yyyy-MM-dd, TryParseExact sets targetDate to
                    // DateTime.MinValue. A malformed date therefore asks for that day's suffixed
                    // file instead of today's, and returns an empty body when no such file exists.
                    DateTime targetDate = DateTime.Today;
                    if (this.Request.Query.date.HasValue)
                        DateTime.TryParseExact((string)this.Request.Query.date, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out targetDate);

                    // Logs live under bin/logs alongside the running DLL by default;
                    // fall back to known install locations if not found.
                    string logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                    // Directories are tried in order: the application base directory, the
                    // executing assembly's directory, then the fixed install path. The last one is
                    // used even if it does not exist, which yields an empty body.
                    if (!Directory.Exists(logDir))
                        logDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
                    if (!Directory.Exists(logDir))
                        logDir = "C:\\Program Files (x86)\\ObneVio Director\\logs";

                    var sb = new System.Text.StringBuilder();
                    // Today's log is the unsuffixed file. Any other day uses the same name with
                    // that day's yyyyMMdd digits appended.
                    string targetFile = targetDate.Date == DateTime.Today
                        ? Path.Combine(logDir, "Director.log")
                        : Path.Combine(logDir, "Director.log" + targetDate.ToString("yyyyMMdd"));

                    if (File.Exists(targetFile))
                    {
                        sb.AppendLine($"=== {targetFile} ===");
                        try
                        {
                            // FileShare.ReadWrite lets the read succeed while the logger still
                            // holds the file open for writing. A read error is written into the
                            // body instead of failing the request.
                            using (var fs = new FileStream(targetFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                                sb.AppendLine(sr.ReadToEnd());
                        }
                        catch (Exception fx) { sb.AppendLine($"[Could not read file: {fx.Message}]"); }
                    }

                    string result = sb.ToString();
                    // Only the date and body length are logged, not the content.
                    Logger.Info($"[/logs/director] date={targetDate:yyyy-MM-dd} len={result.Length}");
                    return buildLogResponse(result);
                }
                catch (Exception ex)
                {
                    Logger.Error("[/logs/director] Failed: " + ex.Message, ex);
                    // Errors come back as plain text with status 500, unlike the JSON
                    // DirectorResponse used by most routes, so clients of the log routes must
                    // check the status code.
                    return new Response
                    {
                        Contents    = s => { var b = System.Text.Encoding.UTF8.GetBytes(ex.Message); s.Write(b, 0, b.Length); },
                        ContentType = "text/plain; charset=utf-8",
                        StatusCode  = HttpStatusCode.InternalServerError
                    };
                }
            };

            Get["/logs/opc"] = parameters =>
            {
                try
                {
                    DateTime targetDate = DateTime.Today;
                    if (this.Request.Query.date.HasValue)
                        DateTime.TryParseExact((string)this.Request.Query.date, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out targetDate);

                    // OPC (OnSitePayments Client) logs: same dir for V1 and V2
                    const string opcLogDir  = "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentClient\\Logs";

                    var sb = new System.Text.StringBuilder();

                    // The client log directory is the same in both OpsVersion modes. A missing
                    // directory or file gives an empty 200 body.
                    if (Directory.Exists(opcLogDir))
                    {
                        string dateStr  = targetDate.ToString("yyyyMMdd");
                        // The file name is the fixed prefix, the target day as yyyyMMdd digits and
                        // ".txt". Only that one file is returned.
                        string fileName = "accesso.OnsitePaymentClient" + dateStr + ".txt";
                        string filePath = Path.Combine(opcLogDir, fileName);
                        if (File.Exists(filePath))
                        {
                            sb.AppendLine($"=== {filePath} ===");
                            try
                            {
                                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                                    sb.AppendLine(sr.ReadToEnd());
                            }
                            catch (Exception fx) { sb.AppendLine($"[Could not read file: {fx.Message}]"); }
                        }
                    }

                    string result = sb.ToString();
                    Logger.Info($"[/logs/opc] date={targetDate:yyyy-MM-dd} len={result.Length}");
                    return buildLogResponse(result);
                }
                catch (Exception ex)
                {
                    Logger.Error("[/logs/opc] Failed: " + ex.Message, ex);
                    return new Response
                    {
                        Contents    = s => { var b = System.Text.Encoding.UTF8.GetBytes(ex.Message); s.Write(b, 0, b.Length); },
                        ContentType = "text/plain; charset=utf-8",
                        StatusCode  = HttpStatusCode.InternalServerError
                    };
                }
            };

            Get["/logs/ops"] = parameters =>
            {
                try
                {
                    DateTime targetDate = DateTime.Today;
                    if (this.Request.Query.date.HasValue)
                        DateTime.TryParseExact((string)this.Request.Query.date, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out targetDate);

                    // The log source follows the active OpsVersion setting, read fresh on each
                    // request.
                    string activeVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";

                    // V1: default dir, overridden by logging.Location in the V1 config.
                    // V2: C:\Diagnostics.
                    string logDir;
                    if (activeVersion.Equals("V2", StringComparison.OrdinalIgnoreCase))
                    {
                        logDir = "C:\\Diagnostics";
                    }
                    else
                    {
                        logDir = "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\Logs";
                        try
                        {
                            if (File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"))
                            {
                                var v1Cfg = JObject.Parse(File.ReadAllText("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"));
                                // A non-blank logging.Location in the V1 file overrides the
                                // default directory. A missing file, missing key or parse error
                                // keeps the default.
                                string locationFromConfig = v1Cfg["logging"]?["Location"]?.Value<string>();
                                if (!string.IsNullOrWhiteSpace(locationFromConfig)) logDir = locationFromConfig;
                            }
                        }
                        catch { /* fall back to hardcoded dir */ }
                    }

                    var sb = new System.Text.StringBuilder();

                    if (Directory.Exists(logDir))
                    {
                        List<string> files;
                        if (activeVersion.Equals("V2", StringComparison.OrdinalIgnoreCase))
                        {
                            // V2 log names end in "_onsite_payments_{yyyy-MM-dd}.log".
                            string dateStr = targetDate.ToString("yyyy-MM-dd");
                            // V2 may write several files for one day, so every name ending in the
                            // dated suffix is returned, sorted by full path. This date uses
                            // dashes, unlike the V1 file name.
                            files = Directory.GetFiles(logDir, "*_onsite_payments_" + dateStr + ".log")
                                             .OrderBy(f => f)
                                             .ToList();
                        }
                        else
                        {
                            // V1: one file per day.
                            string dateStr = targetDate.ToString("yyyyMMdd");
                            string fileName = "accesso.OnsitePaymentService" + dateStr + ".txt";
                            files = new List<string>();
                            string filePath = Path.Combine(logDir, fileName);
                            if (File.Exists(filePath)) files.Add(filePath);
                        }

                        // The file-count header is written only when the directory exists, so an
                        // empty body means the directory was missing, while "[files=0]" means no
                        // file matched.
                        sb.AppendLine($"[files={files.Count}]");
                        foreach (var filePath in files)
                        {
                            sb.AppendLine($"=== {filePath} ===");
                            try
                            {
                                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                                    sb.AppendLine(sr.ReadToEnd());
                            }
                            catch (Exception fx) { sb.AppendLine($"[Could not read file: {fx.Message}]"); }
                        }
                    }

                    string result = sb.ToString();
                    // The resolved directory is logged, which shows whether the V1 override from
                    // the config file took effect.
                    Logger.Info($"[/logs/ops] date={targetDate:yyyy-MM-dd} logDir={logDir} len={result.Length}");
                    return buildLogResponse(result);
                }
                catch (Exception ex)
                {
                    Logger.Error("[/logs/ops] Failed: " + ex.Message, ex);
                    return new Response
                    {
                        Contents    = s => { var b = System.Text.Encoding.UTF8.GetBytes(ex.Message); s.Write(b, 0, b.Length); },
                        ContentType = "text/plain; charset=utf-8",
                        StatusCode  = HttpStatusCode.InternalServerError
                    };
                }
            };

            Post["/restartOpsService"] = parameters =>
            {
                try
                {
                    // Service control needs Administrator rights, so the request is refused with
                    // an explanation before any ServiceController call.
                    if (!Bootstrapper.IsRunningAsAdmin())
                        return new DirectorResponse { isSuccessful = false, message = "Director is not running as Administrator. Restart Director as Admin to enable service control." };

                    string activeVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";
                    // The service name follows the active OpsVersion setting, so the restart
                    // targets the same service that GET /status reports.
                    string svcName = activeVersion.Equals("V2", StringComparison.OrdinalIgnoreCase)
                        ? "Accesso.OnSitePaymentsV2"
                        : "Accesso.OnsitePaymentService";

                    using (var svc = new ServiceController(svcName))
                    {
                        Logger.Info("[/restartOpsService] Restarting service: " + svcName);
                        // The null-conditional is needed because the captured form may be null
                        // when no main form was open at construction.
                        form?.Log($"[/restartOpsService] Restarting {svcName}...");

                        // A service that is already stopped skips the stop step. WaitForStatus
                        // throws when the state is not reached within 15 s for stop or 30 s for
                        // start, and the catch turns that into a failure response.
                        if (svc.Status != ServiceControllerStatus.Stopped)
                        {
                            svc.Stop();
                            svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                        }
                        svc.Start();
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));

                        Logger.Info("[/restartOpsService] Service " + svcName + " restarted successfully.");
                        form?.Log($"[/restartOpsService] {svcName} running.");
                    }

                    return new DirectorResponse { isSuccessful = true, message = $"Service '{svcName}' restarted successfully." };
                }
                catch (Exception ex)
                {
                    Logger.Error("[/restartOpsService] Failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // =========================================================================
            // Schema Discovery — per-version + combined
            // Tells the UI which fields each OPS version's configuration holds.
            // =========================================================================

            // V1: fixed field list per appsettings.json section.
            Func<object> buildV1Schema = () => new
            {
                logging = new object[]
                {
                    new { name = "Location",       clrType = "String" },
                    new { name = "opsLogFileDays", clrType = "Int32" }
                },
                paymentCommonConfig = new object[]
                {
                    new { name = "Port",                   clrType = "Int32" },
                    new { name = "Timeout",                clrType = "Int32" },
                    new { name = "CertificateSubjectName", clrType = "String" },
                    new { name = "OPCMonitorPort",         clrType = "Int32" },
                    new { name = "MonitorUtility",         clrType = "String" }
                },
                globalPaymentService = new object[]
                {
                    new { name = "clientId",              clrType = "String" },
                    new { name = "clientSecret",          clrType = "String" },
                    new { name = "tokenBaseUrl",          clrType = "String" },
                    new { name = "baseUrl",               clrType = "String" },
                    new { name = "accessoPassportClient", clrType = "String" },
                    new { name = "encryptAndSave",        clrType = "Boolean" },
                    new { name = "enableSVC",             clrType = "Boolean" },
                    new { name = "enableGpsCheck",        clrType = "Boolean" },
                    new { name = "gpsCheckInterval",      clrType = "Int32" },
                    new { name = "saveRequestToOPS",      clrType = "Boolean" },
                    new { name = "opsLocalFileDays",      clrType = "Int32" },
                    new { name = "enableOpsPolling",      clrType = "Boolean" },
                    new { name = "opsPollingInterval",    clrType = "Int32" }
                },
                threeCxPayment = new object[]
                {
                    new { name = "TID",                    clrType = "String" },
                    new { name = "RequesterLocationID",    clrType = "String" },
                    new { name = "URL",                    clrType = "String" },
                    new { name = "MerchantId",             clrType = "String" },
                    new { name = "Channel",                clrType = "String" },
                    new { name = "EMVTerminal",            clrType = "String" },
                    new { name = "DataLink",               clrType = "String" },
                    new { name = "PingPinPad",             clrType = "Boolean" },
                    new { name = "UseHandshake",           clrType = "Boolean" },
                    new { name = "EnablePayAtTable",       clrType = "Boolean" },
                    new { name = "PayAtTablePortListener", clrType = "String" },
                    new { name = "PayAtTableIPListener",   clrType = "String" }
                },
                adyen = new object[]
                {
                    new { name = "Environment",            clrType = "String", options = new[] { "Test", "Live" } },
                    new { name = "TerminalID",             clrType = "String" },
                    new { name = "Merchant",               clrType = "String" },
                    new { name = "Url",                    clrType = "String" },
                    new { name = "EncyptionKeyIdentifier", clrType = "String" },
                    new { name = "EncyptionKeyPassphrase", clrType = "String" },
                    new { name = "EncyptionKeyVersion",    clrType = "Int32" },
                    new { name = "Currency",               clrType = "String" },
                    new { name = "encryptAndSave",         clrType = "Boolean" },
                    new { name = "MerchantId",             clrType = "String" },
                    new { name = "PartialAuth",            clrType = "Boolean" }
                },
                triPos = new object[]
                {
                    new { name = "Address",               clrType = "String" },
                    new { name = "Port",                  clrType = "String" },
                    new { name = "ContentType",           clrType = "String" },
                    new { name = "ApplicationId",         clrType = "String" },
                    new { name = "LaneId",                clrType = "Int32" },
                    new { name = "MarketCode",            clrType = "String" },
                    new { name = "PromptForSignature",    clrType = "String" },
                    new { name = "SignatureThreshold",    clrType = "Double" },
                    new { name = "AllowDebit",            clrType = "Boolean" },
                    new { name = "PartialAuth",           clrType = "Boolean" },
                    new { name = "SupportGiftCard",       clrType = "Boolean" },
                    new { name = "CheckDuplicate",        clrType = "Boolean" },
                    new { name = "AllowManual",           clrType = "Boolean" },
                    new { name = "ConfirmOriginalAmount", clrType = "Boolean" },
                    new { name = "ConfigFile",            clrType = "String" }
                },
                freedomPay = new object[]
                {
                    new { name = "Address",          clrType = "String" },
                    new { name = "Port",             clrType = "String" },
                    new { name = "LaneId",           clrType = "Int32" },
                    new { name = "MerchantId",       clrType = "String" },
                    new { name = "storeId",          clrType = "String" },
                    new { name = "terminalId",       clrType = "String" },
                    new { name = "workstationId",    clrType = "String" },
                    new { name = "RequestTimeout",   clrType = "Int32" },
                    new { name = "partialAuth",      clrType = "Boolean" },
                    new { name = "PayAtTableEnable", clrType = "Boolean" },
                    new { name = "PayAtTablePort",   clrType = "String" },
                    new { name = "PayAtTableURL",    clrType = "String" },
                    new { name = "ConfigFile",       clrType = "String" }
                },
                windcave = new object[]
                {
                    new { name = "APIURL",                 clrType = "String" },
                    new { name = "APIUser",                clrType = "String" },
                    new { name = "APIKey",                 clrType = "String" },
                    new { name = "MaxStatusThreadSeconds", clrType = "Int32" },
                    new { name = "Station",                clrType = "String" },
                    new { name = "Currency",               clrType = "String" },
                    new { name = "DeviceId",               clrType = "String" },
                    new { name = "POSName",                clrType = "String" },
                    new { name = "VendorId",               clrType = "String" },
                    new { name = "MerchantId",             clrType = "String" }
                }
            };

            // V2: reflects over the OPS V2 contract classes; null when OPS V2 is not available.
            Func<object> buildV2Schema = () =>
            {
                // Properties with these names are dropped from every reflected type, so they never
                // appear as editable fields in the UI.
                var skip = new HashSet<string> { "Parser", "Descriptor", "WrittenFields" };
                // Only public instance properties with both a getter and a setter are listed. Each
                // name is lower-cased on its first character, and clrType is PropertyType.Name.
                // Example: a String property TerminalId becomes {terminalId, String}, and an int?
                // property reports "Nullable`1".
                Func<Type, object[]> fieldsOf = (Type t) =>
                    t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                     .Where(p => p.CanRead && p.CanWrite && !skip.Contains(p.Name))
                     .Select(p => (object)new
                     {
                         name    = char.ToLower(p.Name[0]) + p.Name.Substring(1),
                         clrType = p.PropertyType.Name
                     })
                     .ToArray();

                object schema = null;
                if (opsV2ConfigService != null)
                {
                    // The nested credentials object is flattened: its property is removed and the
                    // credentials' own fields are appended, so the UI gets one flat list for that
                    // gateway.
                    object[] adyenFields = fieldsOf(typeof(AdyenConfiguration))
                        .Where(f => ((dynamic)f).name != "adyenCredentials")
                        .Concat(fieldsOf(typeof(AdyenCredentials)))
                        .ToArray();

                    var fccClientExclude = new HashSet<string> { "deviceCommunicationType", "networkDevice", "promptForTip", "suggestedTipPercentages" };
                    // The client's nested tip object is excluded above, so its three values are
                    // listed as flat fields instead. The "Nullable`1" text matches what reflection
                    // reports for nullable properties.
                    object[] tipFields = new object[]
                    {
                        new { name = "suggestedTipPercentage1", clrType = "Nullable`1" },
                        new { name = "suggestedTipPercentage2", clrType = "Nullable`1" },
                        new { name = "suggestedTipPercentage3", clrType = "Nullable`1" }
                    };
                    // This gateway's fields are flattened from four levels: the top type without
                    // fccConfiguration, the FCC configuration without its server and client, all
                    // server fields, and the client fields minus the exclusion set. The three flat
                    // tip fields come last.
                    object[] freedomPayFields = fieldsOf(typeof(FreedomPayConfiguration))
                        .Where(f => ((dynamic)f).name != "fccConfiguration")
                        .Concat(fieldsOf(typeof(FreewayCommerceConnectConfiguration))
                            .Where(f => ((dynamic)f).name != "fccServer" && ((dynamic)f).name != "fccClient"))
                        .Concat(fieldsOf(typeof(FreewayCommerceConnectServerConfiguration)))
                        .Concat(fieldsOf(typeof(FreewayCommerceConnectClientConfiguration))
                            .Where(f => !fccClientExclude.Contains(((dynamic)f).name)))
                        .Concat(tipFields)
                        .ToArray();

                    // The payment list drops the provider selector and the provider sub-objects,
                    // because those are listed as their own sections below.
                    var paymentExclude = new HashSet<string> { "paymentProvider", "planet3CXml", "freedomPay", "adyen" };
                    schema = new
                    {
                        common      = fieldsOf(typeof(CommonConfiguration)),
                        gps         = fieldsOf(typeof(GpsConfiguration)),
                        payment     = fieldsOf(typeof(PaymentConfiguration))
                                        .Where(f => !paymentExclude.Contains(((dynamic)f).name))
                                        .ToArray(),
                        adyen       = adyenFields,
                        freedomPay  = freedomPayFields,
                        planet3CXml = fieldsOf(typeof(Planet3CXmlConfiguration))
                    };

                    // Runs on every V2 schema build, so each schema request logs the shapes of the
                    // two nested client types that the flat list leaves out.
                    string tipShape = string.Join(", ", fieldsOf(typeof(FreedomPaySuggestedTipConfiguration))
                        .Select(f => (string)string.Format("{0}:{1}", ((dynamic)f).name, ((dynamic)f).clrType)));
                    string networkDeviceShape = string.Join(", ", fieldsOf(typeof(FreedomPayNetworkDeviceConfiguration))
                        .Select(f => (string)string.Format("{0}:{1}", ((dynamic)f).name, ((dynamic)f).clrType)));
                    Logger.Info("[FccClient sub-objects] SuggestedTipConfiguration: [" + tipShape + "] | NetworkDeviceConfiguration: [" + networkDeviceShape + "]");
                }
                // Stays null when no V2 service object exists, so the v2 route and the combined
                // route return null for V2.
                return schema;
            };

            // GET /ops/config/schema/v1
            Get["/config/schema/v1"] = parameters =>
            {
                // The V1 list is fixed data and does not depend on what is installed.
                try { return new DirectorResponse { isSuccessful = true, data = buildV1Schema() }; }
                catch (Exception ex) { Logger.Error("GET /ops/config/schema/v1 failed: " + ex.Message, ex); return new DirectorResponse { isSuccessful = false, message = ex.Message }; }
            };

            // GET /ops/config/schema/v2
            Get["/config/schema/v2"] = parameters =>
            {
                try { return new DirectorResponse { isSuccessful = true, data = buildV2Schema() }; }
                catch (Exception ex) { Logger.Error("GET /ops/config/schema/v2 failed: " + ex.Message, ex); return new DirectorResponse { isSuccessful = false, message = ex.Message }; }
            };

            // GET /ops/config/schema — both versions combined.
            Get["/config/schema"] = parameters =>
            {
                try
                {
                    // Both schemas are built on every request, and a failure in either one fails
                    // the whole combined response.
                    var v1Schema = buildV1Schema();
                    var v2Schema = buildV2Schema();

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        data = new { v1 = v1Schema, v2 = v2Schema }
                    };
                }
                catch (Exception ex) { Logger.Error("GET /ops/config/schema failed: " + ex.Message, ex); return new DirectorResponse { isSuccessful = false, message = ex.Message }; }
            };

            // -------------------------------------------------------------------------
            // GET /ops/config/migrate
            //
            // Returns the V1 appsettings.json contents so the UI can populate the
            // V2 configuration fields from them. Requires the OPS V2 service to be installed.
            // -------------------------------------------------------------------------
            Get["/config/migrate"] = parameters =>
            {
                try
                {
                    // The file check comes first, so a missing V1 file is reported even on
                    // machines without the V2 service.
                    if (!File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"))
                    {
                        return new DirectorResponse
                        {
                            isSuccessful = false,
                            message = "V1 config file not found: C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"
                        };
                    }

                    // Verify V2 service is installed before allowing migrate.
                    var v2ServiceInstalled = ServiceController.GetServices()
                                                .Any(s => s.ServiceName.Equals("Accesso.OnSitePaymentsV2", StringComparison.OrdinalIgnoreCase));
                    // Migration is refused unless a Windows service with the V2 name is
                    // registered, whatever its running state.
                    if (!v2ServiceInstalled)
                    {
                        return new DirectorResponse
                        {
                            isSuccessful = false,
                            message = "OPS V2 service ('Accesso.OnSitePaymentsV2') is not installed on this machine. Install OPS V2 before upgrading."
                        };
                    }

                    // The helper's result is serialized compactly and spliced into the envelope as
                    // raw JSON. The rest of the envelope is fixed text, so the output is valid
                    // JSON whenever the helper returns a JSON token.
                    JToken v1Data = Helpers.MigrationHelper.ReadV1Config();
                    string rawJson = v1Data.ToString(Newtonsoft.Json.Formatting.None);

                    // Build the envelope as a plain JSON string so the V1 JSON is embedded
                    // as an object rather than re-serialized as a string.
                    string envelope  = "{\"isSuccessful\":true,\"data\":{\"canMigrate\":true,\"v1Config\":" + rawJson + "}}";

                    // A raw Response bypasses DirectorResponse serialization. It sets no status
                    // code, so the Nancy default applies.
                    return new Response
                    {
                        ContentType = "application/json",
                        Contents    = stream =>
                        {
                            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(envelope);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    };
                }
                catch (Exception ex)
                {
                    Logger.Error("GET /ops/config/migrate failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // -------------------------------------------------------------------------
            // GET /ops/config/migrate/validate
            //
            // Pre-flight validations for migration safety:
            // - V2 service is installed and running
            // - V1 config is readable (valid JSON)
            // - V1 gateway type is supported for V2 upgrade
            // - 3CxPayment EMVTerminal mode is supported by V2
            // - V1 fields that will not migrate
            // -------------------------------------------------------------------------
            Get["/config/migrate/validate"] = parameters =>
            {
                try
                {
                    // Blockers go into issues and decide canMigrate. Warnings are informational
                    // only, and diagnostics record each checked fact for display.
                    var issues = new List<object>();
                    var warnings = new List<object>();
                    var diagnostics = new Dictionary<string, object>();

                    bool v1ConfigExists = File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json");
                    diagnostics["v1ConfigPath"] = "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json";
                    diagnostics["v1ConfigExists"] = v1ConfigExists;

                    // V2 service is installed
                    var v2Service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals("Accesso.OnSitePaymentsV2", StringComparison.OrdinalIgnoreCase));
                    // When the service is missing, only the not-installed blocker is added and its
                    // status is not queried.
                    bool v2ServiceInstalled = v2Service != null;
                    diagnostics["v2ServiceInstalled"] = v2ServiceInstalled;
                    if (!v2ServiceInstalled)
                    {
                        issues.Add(new {
                            code = "V2_NOT_INSTALLED",
                            severity = "error",
                            message = "OPS V2 service is not installed on this machine",
                            action = "Download and install OPS V2 from the ObneVio portal before upgrading"
                        });
                    }
                    else
                    {
                        // Any state other than Running, including StartPending, counts as not
                        // running and blocks migration.
                        bool v2Running = v2Service.Status == ServiceControllerStatus.Running;
                        diagnostics["v2ServiceStatus"] = v2Service.Status.ToString();
                        if (!v2Running)
                        {
                            issues.Add(new {
                                code = "V2_NOT_RUNNING",
                                severity = "error",
                                message = $"OPS V2 service is installed but not running (status: {v2Service.Status})",
                                action = "Start the 'Accesso.OnSitePaymentsV2' Windows service before upgrading"
                            });
                        }
                    }

                    if (v1ConfigExists)
                    {
                        // V1 config is readable
                        JObject v1Config = null;
                        try
                        {
                            // Any exception from the read, or from the lookups after it in this
                            // block, is caught below and recorded as V1_CONFIG_INVALID_JSON.
                            v1Config = Helpers.MigrationHelper.ReadV1Config();
                            diagnostics["v1ConfigValid"] = true;

                            // Gateway type is supported
                            string gatewayValue = v1Config["paymentCommonConfig"]?["Gateway"]?.ToString();
                            diagnostics["currentGateway"] = gatewayValue ?? "null";

                            string[] supportedGateways = { "3CxPayment", "Adyen", "FreedomPay", "triPOS", "Windcave" };
                            // Contains on a string array is an exact, case-sensitive match, so
                            // "Adyen" passes but "adyen" is flagged. An empty or missing gateway
                            // is not flagged at all.
                            bool gatewaySupported = !string.IsNullOrEmpty(gatewayValue) && supportedGateways.Contains(gatewayValue);

                            if (!string.IsNullOrEmpty(gatewayValue) && !gatewaySupported)
                            {
                                issues.Add(new {
                                    code = "GATEWAY_NOT_SUPPORTED",
                                    severity = "error",
                                    message = $"Gateway '{gatewayValue}' does not have a V2 upgrade path",
                                    action = "Contact Contoso support for migration options for this gateway"
                                });
                            }

                            // 3CxPayment EMVTerminal mode must be supported by V2
                            if (gatewayValue == "3CxPayment" || gatewayValue == "OPS-CS")
                            {
                                // The EMV check reads the threeCxPayment section. Only
                                // DirectUnique and DirectList block migration, and a missing value
                                // passes.
                                string emvTerminal = v1Config["threeCxPayment"]?["EMVTerminal"]?.ToString();
                                diagnostics["emvTerminal"] = emvTerminal ?? "null";

                                if (emvTerminal == "DirectUnique" || emvTerminal == "DirectList")
                                {
                                    issues.Add(new {
                                        code = "INCOMPATIBLE_EMV_TERMINAL",
                                        severity = "error",
                                        message = $"EMVTerminal is set to '{emvTerminal}' which is not supported in V2",
                                        action = "V2 only supports 'DirectTerminal' mode. Reconfigure the Planet terminal to use DirectTerminal, or contact support to remain on V1."
                                    });
                                }
                            }

                            // Gateway-specific warnings (unused fields)
                            if (gatewayValue == "3CxPayment" || gatewayValue == "OPS-CS")
                            {
                                // A field is listed when its key is present. The value itself is
                                // not examined.
                                var unusedFields = new List<string>();
                                if (v1Config["threeCxPayment"]?["Channel"] != null) unusedFields.Add("Channel");
                                if (v1Config["threeCxPayment"]?["DataLink"] != null) unusedFields.Add("DataLink");
                                if (v1Config["threeCxPayment"]?["EnablePayAtTable"] != null) unusedFields.Add("EnablePayAtTable");

                                // Dropped fields produce an info-level warning and never block
                                // migration.
                                if (unusedFields.Count > 0)
                                {
                                    warnings.Add(new {
                                        code = "UNUSED_FIELDS_WILL_DROP",
                                        severity = "info",
                                        message = $"{unusedFields.Count} configuration field(s) will not migrate: {string.Join(", ", unusedFields)}",
                                        action = "These fields are not used in V1 and are safe to drop"
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            diagnostics["v1ConfigValid"] = false;
                            diagnostics["v1ConfigError"] = ex.Message;
                            issues.Add(new {
                                code = "V1_CONFIG_INVALID_JSON",
                                severity = "error",
                                message = "V1 configuration file is corrupted or contains invalid JSON",
                                action = "Repair the V1 configuration file before attempting upgrade"
                            });
                        }
                    }

                    // A missing V1 file blocks migration even though it adds no blocker entry of
                    // its own.
                    bool canMigrate = (issues.Count == 0) && v1ConfigExists;

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        data = new
                        {
                            canMigrate = canMigrate,
                            blockers = issues,
                            warnings = warnings,
                            info = diagnostics
                        }
                    };
                }
                catch (Exception ex)
                {
                    Logger.Error("GET /ops/config/migrate/validate failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // =========================================================================
            // OPS V2 specific endpoints (only registered if OpsVersion == V2)
            // =========================================================================
            if ((System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1").Equals("V2", StringComparison.OrdinalIgnoreCase) && opsV2ConfigService != null)
            {
                // Reads the live configuration and writes it straight back, copying only the five
                // sections that are non-null. This exercises SetConfig with the service's own
                // data.
                Get["/config/roundtrip"] = parameters =>
                {
                    try
                    {
                        var raw = opsV2ConfigService.GetConfigRaw();
                        if (raw?.Configuration == null)
                            return new DirectorResponse { isSuccessful = false, message = "GetConfigRaw returned no configuration" };

                        // Forward typed config sections directly — SetRequest mirrors GetResponse structure.
                        var setReq = new SetRequest();
                        var cfg = raw.Configuration;
                        if (cfg.Common  != null) setReq.Common  = cfg.Common;
                        if (cfg.Payment != null) setReq.Payment = cfg.Payment;
                        if (cfg.Gps     != null) setReq.Gps     = cfg.Gps;
                        if (cfg.Hotel   != null) setReq.Hotel   = cfg.Hotel;
                        if (cfg.GiftCard != null) setReq.GiftCard = cfg.GiftCard;

                        // Masked credential values from the read are nulled before the write.
                        NullOutMaskedCredentials(setReq);
                        var r = opsV2ConfigService.SetConfig(setReq);
                        return new DirectorResponse { isSuccessful = true, message = "Round-trip successful", data = r };
                    }
                    catch (Exception ex)
                    {
                        // Returns ex.ToString(), the full exception text including the stack
                        // trace, as the message.
                        return new DirectorResponse { isSuccessful = false, message = ex.ToString() };
                    }
                };

                Get["/config/test-freedompay-empty"] = parameters =>
                {
                    try
                    {
                        // Sends a minimal configuration for that gateway with empty server and
                        // client objects and no tip settings, and reports how the service
                        // responds.
                        var testReq = new SetRequest();
                        testReq.Common  = new CommonConfiguration { Currency = "usd", PosClientName = "obnevio", PosClientVersion = "1" };
                        testReq.Payment = new PaymentConfiguration { PaymentProvider = "FreedomPay" };
                        testReq.Payment.FreedomPay = new FreedomPayConfiguration
                        {
                            FccConfiguration = new FreewayCommerceConnectConfiguration
                            {
                                FccServer = new FreewayCommerceConnectServerConfiguration(),
                                FccClient = new FreewayCommerceConnectClientConfiguration
                                {
                                    SuggestedTipPercentages = null
                                }
                            }
                        };
                        var r = opsV2ConfigService.SetConfig(testReq);
                        return new DirectorResponse { isSuccessful = true, message = "Empty FreedomPay OK", data = r };
                    }
                    catch (Exception ex)
                    {
                        string details = ex.ToString();
                        // For gRPC failures the status code and detail are prepended, so they are
                        // visible without reading the stack trace.
                        if (ex is Grpc.Core.RpcException rpcEx)
                        {
                            details = $"gRPC StatusCode={rpcEx.Status.StatusCode} Detail=[{rpcEx.Status.Detail}]\n" + details;
                        }
                        Logger.Error("[OPS V2] test-freedompay-empty failed: " + details, ex);
                        return new DirectorResponse { isSuccessful = false, message = details };
                    }
                };
            }

            // =========================================================================
            // GET /ops/v1/encryptionkeys/status
            // Tells the UI whether the V1 default encryption key has been provided.
            // =========================================================================
            Get["/v1/encryptionkeys/status"] = parameters =>
            {
                // Reports only whether the default key is held. The second key does not affect
                // this status.
                bool hasKey = Director.Helpers.MigrationHelper.HasDefaultKey;
                return new DirectorResponse
                {
                    isSuccessful = true,
                    message = hasKey ? "V1 encryption keys configured" : "V1 encryption keys not configured",
                    data = new { configured = hasKey }
                };
            };

            // =========================================================================
            // Save V1 Encryption Keys
            // Receives {v1EncKeyDefault, v1EncKeyAdyen} from the V1 UI and holds them
            // in memory (MigrationHelper).
            // =========================================================================
            Post["/v1/encryptionkeys"] = parameters =>
            {
                try
                {
                    string body;
                    // The body is read raw instead of bound. A body that is not JSON makes Parse
                    // throw, and the parse error is returned as the message.
                    using (var reader = new System.IO.StreamReader(this.Request.Body)) body = reader.ReadToEnd();
                    var b = JObject.Parse(body);
                    string def  = (string)b["v1EncKeyDefault"];
                    string adyen = (string)b["v1EncKeyAdyen"];

                    // Both values are passed as given, including null for a missing key. The check
                    // that follows requires only the default key.
                    Director.Helpers.MigrationHelper.SetEncryptionKeys(def, adyen);

                    if (!Director.Helpers.MigrationHelper.HasDefaultKey)
                        return new DirectorResponse { isSuccessful = false, message = "Encryption key incomplete — v1EncKeyDefault is required." };

                    Director.Logger.Info("POST /ops/v1/encryptionkeys: V1 encryption keys received and held in memory.");
                    return new DirectorResponse { isSuccessful = true, message = "V1 encryption keys accepted.", data = new { configured = true } };
                }
                catch (Exception ex)
                {
                    Director.Logger.Error("POST /ops/v1/encryptionkeys failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // =========================================================================
            // Version-aware Config GET / POST
            // Reads/writes the version given by ?version=, else the active OpsVersion appSetting.
            // =========================================================================

            Get["/config"] = parameters =>
            {
                // The ?version= query overrides the appSetting, and the comparison uses the
                // upper-cased value. So "v1" reads V1, and any value other than V1, such as "V3",
                // takes the V2 branch.
                string requestedVersion = (string)this.Request.Query["version"] ?? (System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1");

                if (requestedVersion.ToUpperInvariant() == "V1")
                {
                    // V1 MODE: Read appsettings.json from C:\Program Files (x86)\ObneVio\OnsitePaymentService\appSettings.json
                    try
                    {
                        if (!File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"))
                            return new DirectorResponse { isSuccessful = false, message = "V1 config file not found: C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json" };

                        // The file is read through MigrationHelper, the same reader the migration
                        // routes use.
                        JObject v1Data = Director.Helpers.MigrationHelper.ReadV1Config();

                        // Capture last-modified time so the UI can prove data was freshly read.
                        string mtime   = File.GetLastWriteTime("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json").ToString("yyyy-MM-dd HH:mm:ss");
                        // The path is concatenated into a JSON string literal, so backslashes and
                        // quotes are escaped first. C:\Program becomes C:\\Program in the JSON
                        // text and parses back to the original path.
                        string srcPath = "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json".Replace("\\", "\\\\").Replace("\"", "\\\"");
                        string v1Json  = v1Data.ToString(Newtonsoft.Json.Formatting.None);

                        // Send as plain JSON — avoids double serialization issue with DirectorResponse
                        string envelope = "{\"isSuccessful\":true,\"message\":\"Read from: " + srcPath + " (modified: " + mtime + ")\",\"data\":" + v1Json + "}";
                        // Sent as a raw Response so the V1 JSON is embedded as an object. It sets
                        // no status code, so the Nancy default applies.
                        return new Response
                        {
                            ContentType = "application/json",
                            Contents    = stream =>
                            {
                                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(envelope);
                                stream.Write(bytes, 0, bytes.Length);
                            }
                        };
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("GET /ops/config?version=V1 failed: " + ex.Message, ex);
                        return new DirectorResponse { isSuccessful = false, message = ex.Message };
                    }
                }
                else
                {
                    // V2 MODE: Read from OPS V2 service via gRPC
                    if (opsV2ConfigService == null)
                        return new DirectorResponse { isSuccessful = false, message = "OPS V2 service is not available (Director is running in V1 mode)." };

                    try
                    {
                        var v2Data = opsV2ConfigService.GetConfig();
                        return new DirectorResponse { isSuccessful = true, message = "Configuration retrieved successfully", data = v2Data };
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("GET /ops/config failed: " + ex.Message, ex);
                        return new DirectorResponse { isSuccessful = false, message = ex.Message };
                    }
                }
            };

            Post["/config"] = parameters =>
            {
                string requestedVersion = (string)this.Request.Query["version"] ?? (System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1");

                if (requestedVersion.ToUpperInvariant() == "V1")
                {
                    // V1 MODE: Write to appsettings.json at C:\Program Files (x86)\ObneVio\OnsitePaymentService\appSettings.json
                    try
                    {
                        if (!File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json"))
                            return new DirectorResponse { isSuccessful = false, message = "V1 config file not found: C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json" };

                        string body;
                        using (var reader = new System.IO.StreamReader(this.Request.Body))
                            body = reader.ReadToEnd();

                        // A body that is not a JSON object makes Parse throw, which is reported as
                        // a failed save in both the UI log and the file log.
                        JObject incomingConfig = JObject.Parse(body);

                        // Merge the incoming values into the V1 config file.
                        Director.Helpers.MigrationHelper.MergeAndSaveV1Config(incomingConfig);

                        Bootstrapper.LogToUi("[OPS V1] Configuration saved to C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json.");
                        Logger.Info("POST /ops/config?version=V1: config written to C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json.");

                        // The path is shown with forward slashes in the message.
                        return new DirectorResponse { isSuccessful = true, message = "V1 config saved to: " + "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json".Replace('\\', '/') };
                    }
                    catch (Exception ex)
                    {
                        Bootstrapper.LogToUi($"[OPS V1] Configuration save FAILED: {ex.Message}");
                        Logger.Error("POST /ops/config?version=V1 failed: " + ex.Message, ex);
                        return new DirectorResponse { isSuccessful = false, message = ex.Message };
                    }
                }
                else
                {
                    // V2 MODE: Write via gRPC to OPS V2 service
                    if (opsV2ConfigService == null)
                        return new DirectorResponse { isSuccessful = false, message = "OPS V2 service is not available (Director is running in V1 mode)." };

                    // Declared outside the try so the catch can pick a gateway-specific message.
                    // It stays empty when the failure happens before the payment section is read.
                    string activeGateway = string.Empty;  // captured for error context; populated below
                    try
                    {
                        string body;
                        using (var reader = new System.IO.StreamReader(this.Request.Body))
                            body = reader.ReadToEnd();

                        JObject incomingConfig = JObject.Parse(body);

                        // Fetch current V2 config (NOT masked — we need real credentials for null-merge)
                        GetResponse currentRaw = null;
                        // If the current configuration cannot be read, the merge starts from an
                        // empty SetRequest, so only the sections present in the body are sent.
                        try { currentRaw = opsV2ConfigService.GetConfigRaw(); }
                        catch (Exception gcEx) { Logger.Warn("GetConfigRaw failed (will use empty SetRequest): " + gcEx.Message); }

                        var setReq = new SetRequest();
                        // Starting from the stored sections means a section absent from the body
                        // keeps its current values in the write.
                        if (currentRaw?.Configuration != null)
                        {
                            var cfg = currentRaw.Configuration;
                            if (cfg.Common  != null) setReq.Common  = cfg.Common;
                            if (cfg.Payment != null) setReq.Payment = cfg.Payment;
                            if (cfg.Gps     != null) setReq.Gps     = cfg.Gps;
                            if (cfg.Hotel   != null) setReq.Hotel   = cfg.Hotel;
                            if (cfg.GiftCard != null) setReq.GiftCard = cfg.GiftCard;
                        }

                        // Merge user changes from incoming JSON
                        var incomingCommon = incomingConfig["common"] as JObject;
                        if (incomingCommon != null)
                        {
                            // Every common field is overwritten, and a key missing from the body
                            // becomes "", not the stored value. Example: a body with only currency
                            // clears posClientName, posClientVersion and locale.
                            if (setReq.Common == null) setReq.Common = new CommonConfiguration();
                            setReq.Common.Currency       = incomingCommon["currency"]?.Value<string>() ?? "";
                            setReq.Common.PosClientName  = incomingCommon["posClientName"]?.Value<string>() ?? "";
                            setReq.Common.PosClientVersion = incomingCommon["posClientVersion"]?.Value<string>() ?? "";
                            setReq.Common.Locale         = incomingCommon["locale"]?.Value<string>() ?? "";
                        }

                        var incomingPayment = incomingConfig["payment"] as JObject;
                        if (incomingPayment != null)
                        {
                            Func<JObject, string, string> S = (o, k) => o[k]?.Value<string>() ?? string.Empty;
                            Func<JObject, string, bool>   B = (o, k) => o[k] != null && o[k].Value<bool>();
                            Func<JObject, string, int>    I = (o, k) => o[k] != null ? o[k].Value<int>() : 0;
                            // N keeps absence distinct from zero and also accepts numeric strings.
                            // Examples: 30 gives 30, "30" gives 30, "abc" gives null, and JSON
                            // null or a missing key gives null.
                            Func<JObject, string, int?>   N = (o, k) =>
                            {
                                var v = o[k];
                                if (v == null || v.Type == JTokenType.Null) return null;
                                if (v.Type == JTokenType.String)
                                {
                                    if (!int.TryParse(v.Value<string>(), out int parsed)) return null;
                                    return parsed;
                                }
                                return v.Value<int?>();
                            };

                            // D: decrypts E1| values for password-type fields only
                            Func<JObject, string, string> D = (o, k) =>
                            {
                                // Only values starting with "E1|" are passed to decryption.
                                // Anything else, including the mask, is returned as read.
                                var raw = S(o, k);
                                if (string.IsNullOrEmpty(raw) || !raw.StartsWith("E1|")) return raw;
                                try
                                {
                                    // The decryptor is a COM object located by ProgID at run time.
                                    // If it is not registered, the call throws or the result is
                                    // null, the original E1| value is kept and sent as it is.
                                    var helperType = Type.GetTypeFromProgID("Obnevio.EncryptionE1");
                                    if (helperType != null)
                                    {
                                        dynamic helper = Activator.CreateInstance(helperType);
                                        return (string)(helper.DecryptStringFromBase64(raw)?.ToString() ?? raw);
                                    }
                                }
                                catch { /* return raw on failure */ }
                                return raw;
                            };

                            // The provider name decides which sub-object is rebuilt. The
                            // comparisons below ignore case, but the name is stored exactly as
                            // sent.
                            activeGateway = S(incomingPayment, "paymentProvider");
                            if (setReq.Payment == null) setReq.Payment = new PaymentConfiguration();
                            setReq.Payment.PaymentProvider = activeGateway;
                            // TerminalId and AllowPartialApprovals are overwritten from the body.
                            // A missing key sets them to "" and false.
                            setReq.Payment.TerminalId = S(incomingPayment, "terminalId");
                            setReq.Payment.AllowPartialApprovals = B(incomingPayment, "allowPartialApprovals");

                            // Adyen sub-object (nested under payment.adyen)
                            if (activeGateway.Equals("Adyen", StringComparison.OrdinalIgnoreCase))
                            {
                                // The selected provider's sub-object is replaced wholesale, so any
                                // of its fields not sent fall back to defaults. Sub-objects of
                                // other providers copied from the stored configuration stay in
                                // place. If the body lacks this sub-object, the stored one
                                // remains.
                                var incomingAdyen = incomingPayment["adyen"] as JObject;
                                if (incomingAdyen != null)
                                {
                                    setReq.Payment.Adyen = new AdyenConfiguration
                                    {
                                        PedAddress            = S(incomingAdyen, "pedAddress"),
                                        PedPort               = I(incomingAdyen, "pedPort"),
                                        PromptForTip          = B(incomingAdyen, "promptForTip"),
                                        IsTestEnvironment     = B(incomingAdyen, "isTestEnvironment"),
                                        IsTokenizationEnabled = B(incomingAdyen, "isTokenizationEnabled"),
                                        StatusListenerPort    = N(incomingAdyen, "statusListenerPort"),
                                        AdyenCredentials = new AdyenCredentials
                                        {
                                            KeyVersion         = I(incomingAdyen, "keyVersion"),
                                            AdyenCryptoVersion = I(incomingAdyen, "adyenCryptoVersion"),
                                            KeyIdentifier      = S(incomingAdyen, "keyIdentifier"),
                                            Password = D(incomingAdyen, "password") // decrypts E1| values
                                        }
                                    };
                                }
                            }
                            // FreedomPay sub-object
                            else if (activeGateway.Equals("FreedomPay", StringComparison.OrdinalIgnoreCase))
                            {
                                var incomingFp = incomingPayment["freedomPay"] as JObject;
                                if (incomingFp != null)
                                {
                                    // The FCC server, client and configuration objects are built
                                    // bottom-up and then nested, so the body supplies them as flat
                                    // keys under freedomPay.
                                    var fpFccServer = new FreewayCommerceConnectServerConfiguration
                                    {
                                        Port                = I(incomingFp, "port"),
                                        SendGen2ChipData    = B(incomingFp, "sendGen2ChipData"),
                                        FreewayServerUrl    = S(incomingFp, "freewayServerUrl"),
                                        OfflineFloorLimit   = S(incomingFp, "offlineFloorLimit")
                                    };

                                    int? tip1 = N(incomingFp, "suggestedTipPercentage1");
                                    int? tip2 = N(incomingFp, "suggestedTipPercentage2");
                                    int? tip3 = N(incomingFp, "suggestedTipPercentage3");
                                    FreedomPaySuggestedTipConfiguration suggestedTipConfig = null;
                                    // Tip percentages are sent only when all three are positive;
                                    // otherwise the whole tip object is null. Example: 10, 15, 20
                                    // is kept, while 10, 0, 20 or a missing third value sends
                                    // none. The positive check also keeps the uint casts from
                                    // seeing negatives.
                                    if (tip1.HasValue && tip1.Value > 0 && tip2.HasValue && tip2.Value > 0 && tip3.HasValue && tip3.Value > 0)
                                    {
                                        suggestedTipConfig = new FreedomPaySuggestedTipConfiguration
                                        {
                                            SuggestedTipPercentage1 = (uint)tip1.Value,
                                            SuggestedTipPercentage2 = (uint)tip2.Value,
                                            SuggestedTipPercentage3 = (uint)tip3.Value
                                        };
                                    }

                                    var fpFccClient = new FreewayCommerceConnectClientConfiguration
                                    {
                                        TetraDefaultDeviceType    = S(incomingFp, "tetraDefaultDeviceType"),
                                        TeliumDefaultDeviceType   = S(incomingFp, "teliumDefaultDeviceType"),
                                        PaymentGatewayUrl         = S(incomingFp, "paymentGatewayUrl"),
                                        SuggestedTipPercentages   = suggestedTipConfig
                                    };

                                    var fpFccConfig = new FreewayCommerceConnectConfiguration
                                    {
                                        FccInstallationPath     = S(incomingFp, "fccInstallationPath"),
                                        CardStoreUrl            = S(incomingFp, "cardStoreUrl"),
                                        ReceiptFormatter        = S(incomingFp, "receiptFormatter"),
                                        LaneTimeoutSeconds      = N(incomingFp, "laneTimeoutSeconds"),
                                        FreewayTimeoutSeconds   = N(incomingFp, "freewayTimeoutSeconds"),
                                        FccServer = fpFccServer,
                                        FccClient = fpFccClient
                                    };

                                    setReq.Payment.FreedomPay = new FreedomPayConfiguration
                                    {
                                        EnableAvs      = B(incomingFp, "enableAvs"),
                                        EnableDcc      = B(incomingFp, "enableDcc"),
                                        StoreId        = S(incomingFp, "storeId"),
                                        FccConfiguration     = fpFccConfig,
                                    };
                                }
                            }
                            // Planet 3C Xml sub-object
                            else if (activeGateway.Equals("Planet3CXml", StringComparison.OrdinalIgnoreCase))
                            {
                                // Rebuilt the same way as the other providers. A provider name
                                // matching none of the three branches leaves Payment's sub-objects
                                // as they were stored.
                                var incomingPlanet = incomingPayment["planet3CXml"] as JObject;
                                if (incomingPlanet != null)
                                {
                                    setReq.Payment.Planet3CXml = new Planet3CXmlConfiguration
                                    {
                                        LocationId = S(incomingPlanet, "locationId"),
                                        PedAddress = S(incomingPlanet, "pedAddress"),
                                        PedPort    = I(incomingPlanet, "pedPort"),
                                        FeServer   = S(incomingPlanet, "feServer")
                                    };
                                }
                            }
                        }

                        var incomingGps = incomingConfig["gps"] as JObject;
                        if (incomingGps != null)
                        {
                            // Same reader as the payment section's S. It is declared again because
                            // that one is scoped to the payment block.
                            Func<JObject, string, string> S = (o, k) => o[k]?.Value<string>() ?? string.Empty;
                            // A gps object overwrites all six fields, and missing keys become "".
                            // A masked clientId or clientSecret is nulled later by
                            // NullOutMaskedCredentials.
                            if (setReq.Gps == null) setReq.Gps = new GpsConfiguration();
                            setReq.Gps.TokenServer          = S(incomingGps, "tokenServer");
                            setReq.Gps.ApiServer            = S(incomingGps, "apiServer");
                            setReq.Gps.PassportClient       = S(incomingGps, "passportClient");
                            setReq.Gps.ClientId             = S(incomingGps, "clientId");
                            setReq.Gps.ClientSecret         = S(incomingGps, "clientSecret");
                            setReq.Gps.GpsPaymentMerchantId = S(incomingGps, "gpsPaymentMerchantId");
                        }
                        else if (incomingConfig["gps"] is JToken && incomingConfig["gps"].Type == JTokenType.Null)
                        {
                            // Explicit null from the UI clear button — disable GPS.
                            setReq.Gps = null;
                            // This is the only path that removes the GPS section from the write.
                            // An absent key keeps the stored section.
                            Logger.Info("[OPS V2] GPS cleared by user (explicit null sent).");
                        }
                        // If "gps" key is absent: leave setReq.Gps as-is (it was copied from
                        // currentRaw above, so stored credentials are kept).

                        var loggedPayload = (JObject)incomingConfig.DeepClone();
                        // The clone keeps incomingConfig untouched while secrets are masked for
                        // the log. The matching properties are collected with ToList first because
                        // the loop replaces values in the tree being walked. Names are matched
                        // exactly, at any depth.
                        foreach (var secret in loggedPayload.Descendants().OfType<JProperty>()
                                     .Where(p => p.Name == "password" || p.Name == "clientSecret" || p.Name == "keyIdentifier").ToList())
                            secret.Value = "********";
                        Logger.Info("[OPS V2] POST /ops/config payload: " + loggedPayload.ToString(Newtonsoft.Json.Formatting.None));

                        // ── DIAG: log FreedomPay sub-object shape before SetRequest ────────────
                        if (setReq.Payment?.PaymentProvider?.Equals("FreedomPay", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // The diagnostic block has its own try, so a failure while building
                            // the log line cannot abort the save.
                            try
                            {
                                var fpDbg = setReq.Payment?.FreedomPay;
                                var fcDbg = fpDbg?.FccConfiguration;
                                var fsDbg = fcDbg?.FccServer;
                                var fccClientDbg = fcDbg?.FccClient;
                                string dbg = $"provider=FreedomPay" +
                                    $" storeId={fpDbg?.StoreId}" +
                                    $" fccConfig.null={(fcDbg == null)}" +
                                    $" fccServer.null={(fsDbg == null)}" +
                                    $" fccServer.port={fsDbg?.Port}" +
                                    $" fccServer.url={fsDbg?.FreewayServerUrl}" +
                                    $" fccClient.null={(fccClientDbg == null)}" +
                                    $" fccClient.sugTip.null={(fccClientDbg?.SuggestedTipPercentages == null)}" +
                                    $" fccClient.netDevice.null={(fccClientDbg?.NetworkDevice == null)}" +
                                    $" laneTimeout={fcDbg?.LaneTimeoutSeconds}" +
                                    $" freewayTimeout={fcDbg?.FreewayTimeoutSeconds}";
                                Logger.Info("[OPS V2] FreedomPay SetRequest debug: " + dbg);
                            }
                            catch (Exception dbgEx) { Logger.Warn("[OPS V2] FreedomPay debug log failed: " + dbgEx.Message); }
                        }

                        // Runs after all merging, so masked values from either the body or the
                        // stored configuration are nulled just before the write.
                        NullOutMaskedCredentials(setReq);
                        object setResult = opsV2ConfigService.SetConfig(setReq);

                        // The service reports whether it restarts to apply the new configuration.
                        if (((dynamic)setResult)?.isRestarting == true)
                        {
                            // PollOpsV2ServiceUp is called before this handler returns, so the
                            // HTTP reply waits for it.
                            Bootstrapper.LogToUi("[OPS V2] Configuration saved — service is restarting.");

                            // Wait for the service to come back up before the user tries another config op.
                            Bootstrapper.PollOpsV2ServiceUp(opsV2ConfigService);
                        }
                        else
                        {
                            Bootstrapper.LogToUi("[OPS V2] Configuration saved (no restart needed — config unchanged).");
                        }

                        return new DirectorResponse { isSuccessful = true, message = "Configuration set successfully", data = setResult };
                    }
                    catch (Exception ex)
                    {
                        // Translate gRPC status codes into operator-friendly messages.
                        string detailMsg = null;
                        // Only gRPC exceptions get a translated message, and anything else falls
                        // back to ex.Message. Examples: InvalidArgument with detail "x" gives
                        // "Configuration validation failed: x". An unlisted code such as
                        // DeadlineExceeded gives "Error gRPC (DeadlineExceeded): " followed by the
                        // detail.
                        if (ex is Grpc.Core.RpcException rpcEx)
                        {
                            var sc = rpcEx.Status.StatusCode;
                            var detail = rpcEx.Status.Detail ?? string.Empty;
                            // The detail text must match exactly. An Unknown status with any other
                            // detail falls through to the generic gRPC message below.
                            if (sc == Grpc.Core.StatusCode.Unknown && detail == "Exception was thrown by handler.")
                            {
                                // Service-side .NET exception — for FreedomPay usually a missing
                                // or misconfigured Freeway Commerce Connect (FCC) installation.
                                if (activeGateway.Equals("FreedomPay", StringComparison.OrdinalIgnoreCase))
                                    detailMsg = "OPS V2 service threw an internal exception while applying the FreedomPay configuration. " +
                                        "This typically means Freeway Commerce Connect (FCC) is not installed on this machine, or the FCC installation path (fccInstallationPath) is incorrect. " +
                                        "Install FCC before saving a FreedomPay configuration. " +
                                        "See: https://wiki.example/pages/get-freeway-commerce-connect";
                                else
                                    detailMsg = "OPS V2 service threw an internal exception (StatusCode=Unknown). " +
                                        "Check the service logs at C:\\ProgramData\\accesso\\OnSitePayments\\logs\\.";
                            }
                            else if (sc == Grpc.Core.StatusCode.InvalidArgument)
                                detailMsg = "Configuration validation failed: " + detail;
                            else if (sc == Grpc.Core.StatusCode.Unavailable)
                                detailMsg = "OPS V2 service is not available (port 5201). Make sure the service is running.";
                            else
                                detailMsg = $"Error gRPC ({sc}): {detail}";
                        }

                        // Full chain log
                        string fullLog = ex.ToString();
                        // Each inner exception is appended after the outer text for the file log.
                        // The UI gets only the shorter display message.
                        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                            fullLog += "\n--- inner: " + inner.ToString();
                        Logger.Error("POST /ops/config failed:\n" + fullLog);

                        string displayMsg = detailMsg ?? ex.Message;
                        // The same message goes to the Director UI log and into the response, so
                        // both show the translated text.
                        Bootstrapper.LogToUi("[OPS V2] Configuration save FAILED: " + displayMsg);
                        return new DirectorResponse { isSuccessful = false, message = displayMsg };
                    }
                }
            };

            // =========================================================================
            // OPS version endpoint (GET active version, POST switch)
            // The Director's active OPS version lives in the OpsVersion appSetting.
            // =========================================================================
            Get["/version"] = parameters =>
            {
                string activeVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";
                // isAdministrator lets the UI warn that service Start/Stop requires Administrator.
                bool hasAdminPrivilege = Bootstrapper.IsRunningAsAdmin();
                // isAdministrator is computed on every call, so it reflects the privileges of the
                // running process.
                return new DirectorResponse
                {
                    isSuccessful = true,
                    message = "Version retrieved",
                    data = new { version = activeVersion, isAdministrator = hasAdminPrivilege }
                };
            };

            Post["/version"] = parameters =>
            {
                try
                {
                    // The version must be exactly "V1" or "V2". The check is case-sensitive, so
                    // "v2" is rejected here even though other routes accept any casing when
                    // reading the setting.
                    var body = this.Bind<OpsVersionRequest>();
                    if (body == null || (body.version != "V1" && body.version != "V2"))
                        return new DirectorResponse { isSuccessful = false, message = "Invalid version. Must be V1 or V2." };

                    // Persist to appSettings
                    var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    // Writes the executable's config file, then refreshes the cached section so
                    // later AppSettings reads in this process return the new value before the
                    // restart.
                    config.AppSettings.Settings["OpsVersion"].Value = body.version;
                    config.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager.RefreshSection("appSettings");

                    // Also update the OpsVersionState cache
                    OpsVersionState.Save(body.version);

                    Bootstrapper.LogToUi($"[OPS] OpsVersion changed to {body.version}. Restarting Director...");
                    Logger.Info($"OpsVersion changed to {body.version} via admin UI. Scheduling restart.");

                    // Small delay so the HTTP response reaches the UI before Director tears down.
                    Bootstrapper.WriteRestartMessage($"[OPS] OpsVersion was changed to {body.version} and Director was restarted.");
                    // Fire-and-forget: the task is not awaited, so the handler returns its
                    // response first and the restart follows about 800 ms later on a pool thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(800);
                        Application.Restart();
                    });

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        message      = $"OpsVersion set to {body.version}. Director is restarting...",
                        data         = new { version = body.version, requiresRestart = true }
                    };
                }
                catch (Exception ex)
                {
                    Logger.Error("POST /ops/version failed: " + ex.Message, ex);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // =========================================================================
            // GET /ops/status — run-state of the active OPS Windows service.
            // =========================================================================
            Get["/status"] = parameters =>
            {
                try
                {
                    string activeVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";
                    // The same version-to-service mapping as /restartOpsService, so both routes
                    // act on one service.
                    string svcName = activeVersion.Equals("V2", StringComparison.OrdinalIgnoreCase)
                        ? "Accesso.OnSitePaymentsV2"
                        : "Accesso.OnsitePaymentService";

                    // For a service name that is not installed, reading Status throws. The catch
                    // logs a warning and returns a failure instead of a stopped state.
                    using (var svc = new ServiceController(svcName))
                    {
                        string statusName = svc.Status.ToString();
                        bool running = svc.Status == ServiceControllerStatus.Running;

                        // Log only on status transition.
                        if (running != (directorConfig.LastOpsServiceRunningStatus ?? !running))
                        {
                            // Same transition rule as the other status checks: a null previous
                            // state compares as different, so the first call always logs.
                            directorConfig.LastOpsServiceRunningStatus = running;
                            if (running)
                            {
                                Bootstrapper.LogToUi("[OPS " + activeVersion + "] Service is running ✔");
                                // If the payment terminal is also known to be connected,
                                // report the overall ready state.
                                if (directorConfig.LastPinPadAvailableStatus == true)
                                    Bootstrapper.LogToUi("[OPS " + activeVersion + "] ✅ Service running and payment terminal connected.");
                            }
                            else
                            {
                                Bootstrapper.LogToUi("[OPS " + activeVersion + "] ⚠ Service stopped (status: " + statusName + ").");
                            }
                        }

                        return new DirectorResponse
                        {
                            isSuccessful = true,
                            message = running ? ("OPS " + activeVersion + " service is running") : ("OPS " + activeVersion + " service status: " + statusName),
                            data = new { serviceName = svcName, serviceStatus = statusName, isRunning = running }
                        };
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn("GET /ops/status ServiceController query failed: " + ex.Message);
                    return new DirectorResponse { isSuccessful = false, message = ex.Message };
                }
            };

            // =========================================================================
            // GET /ops/detect-installation — which OPS versions are installed; V2 preferred.
            // =========================================================================
            Get["/detect-installation"] = parameters =>
            {
                // V1 counts as installed if its config file exists or its service is registered.
                // V2 counts if its executable exists or its service is registered. Either test
                // alone is enough.
                bool isV1Installed = File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json")
                    || ServiceController.GetServices().Any(s => s.ServiceName.Equals("Accesso.OnsitePaymentService", StringComparison.OrdinalIgnoreCase));
                bool isV2Installed = File.Exists("C:\\Program Files (x86)\\ObneVio\\OnsitePaymentsV2\\Accesso.OnSitePaymentsV2.exe")
                    || ServiceController.GetServices().Any(s => s.ServiceName.Equals("Accesso.OnSitePaymentsV2", StringComparison.OrdinalIgnoreCase));
                string configuredVersion = System.Configuration.ConfigurationManager.AppSettings["OpsVersion"] ?? "V1";

                string detectedVersion;
                string reason;
                // V2 wins when both are found. When neither is found, the configured version is
                // returned with a reason saying so.
                if (isV2Installed)
                {
                    detectedVersion = "V2";
                    reason = isV1Installed ? "Both V1 and V2 are installed; V2 preferred" : "V2 installation found";
                }
                else if (isV1Installed)
                {
                    detectedVersion = "V1";
                    reason = "V1 installation found; V2 not installed";
                }
                else
                {
                    detectedVersion = configuredVersion;
                    reason = "No installation detected; using current configured version";
                }

                // Only log when the detected version changes.
                if (detectedVersion != _lastDetectedVersion)
                {
                    // Only the version is compared, so a change of reason with the same version is
                    // not logged.
                    _lastDetectedVersion = detectedVersion;
                    Logger.Info("[detect-installation] Detected: " + detectedVersion + " — " + reason);
                }

                return new DirectorResponse
                {
                    isSuccessful = true,
                    message = "Installation detected",
                    data = new { detectedVersion, isV1Installed, isV2Installed, reason }
                };
            };

            // Validates that a token exists and isn't null or empty in the source JObject.
            // Marks OPS as not properly configured when it is missing.
            bool ValidateToken(JObject parent, string key)
            {
                // Declared at the end of the constructor; C# local functions can be called before
                // their declaration. It returns true for an object token or any token whose text
                // is non-empty. Otherwise, or if the lookup throws (for example on a null parent),
                // it clears the captured flag. Example: "Port": 5000 passes, while "Port": "" or a
                // missing key fails.
                try
                {
                    var sourceObject = parent[key];
                    if (sourceObject != null)
                    {
                        if (sourceObject.Type == JTokenType.Object)
                            return true;

                        if (!string.IsNullOrEmpty(sourceObject.ToString()))
                            return true;
                        else
                        {
                            opsIsProperlyConfigured = false;
                            return false;
                        }
                    }
                    else
                    {
                        opsIsProperlyConfigured = false;
                        return false;
                    }
                }
                catch
                {
                    opsIsProperlyConfigured = false;
                    return false;
                }
            }
        }

        #region Internal classes
        /// <summary>
        /// Obnevio Onsite Payment Request Data Model
        /// </summary>
        public class ObneVioSaleRequest
        {
            /// <summary>
            /// Field names follow the incoming JSON's lower camel case. The sale route reads only
            /// gpsSubsequentPaymentRequest from this model and takes every other value from the OPS
            /// model bound from the same body.
            /// </summary>
            public int pinPadId { get; set; }
            public double transactionAmount { get; set; }
            public string cardHolderPresentCode { get; set; }
            public string operatorName { get; set; }
            public double convenienceFeeAmount { get; set; }
            public bool displayTransactionAmount { get; set; }
            public bool invokeManualEntry { get; set; }
            public int referenceNumber { get; set; }
            public double requestedCashbackAmount { get; set; }
            public double salesTaxAmount { get; set; }
            public string shiftId { get; set; }
            public int ticketNumber { get; set; }
            public double tipAmount { get; set; }
            public bool allowDebit { get; set; }
            public bool allowPartialApprovals { get; set; }
            public bool checkForDuplicateTransactions { get; set; }
            public bool confirmOriginalAmount { get; set; }
            public bool isGiftSupported { get; set; }
            public bool isManualEntryAllowed { get; set; }
            public string marketCode { get; set; }
            public string promptForSignature { get; set; }
            public double thresholdAmount { get; set; }
            public string action { get; set; }
            public string requestIdToForward { get; set; }
            public string paymentAccountId { get; set; }
            public int submissionType { get; set; }
            public string networkTransactionID { get; set; }
            public int cVVPresenceCode { get; set; }
            public int cardPresentCode { get; set; }
            public int cardInputCode { get; set; }
            public int terminalCapabilityCode { get; set; }
            public int terminalEnvironmentCode { get; set; }
            public int motoECICode { get; set; }
            public int terminalType { get; set; }
            public int customerId { get; set; }
            public GpsSubsequentPaymentRequest gpsSubsequentPaymentRequest { get; set; }
            public double floorLimit { get; set; }
            public bool initializeOffline { get; set; }
            public bool useAVS { get; set; }
            public string zipCode { get; set; }
            public string billingStreetOne { get; set; }
            public string billingStreetTwo { get; set; }
            public string billingState { get; set; }
            public string billingCity { get; set; }
            public string billingFirstName { get; set; }
            public string billingLastName { get; set; }
            public string salesNumber { get; set; }
            public List<ArrayOfItem> arrayOfItem { get; set; }
            public string paymentReference { get; set; }
        }

        /// <summary>
        /// Element type of arrayOfItem. Here tax inclusion is the string taxIncludedFlag, while
        /// JsonCartItem carries it as the bool taxIncluded.
        /// </summary>
        public class ArrayOfItem
        {
            public int id { get; set; }
            public string productCode { get; set; }
            public string productName { get; set; }
            public string productDescription { get; set; }
            public double unitPrice { get; set; }
            public int quantity { get; set; }
            public string taxIncludedFlag { get; set; }
            public double taxAmount { get; set; }
            public double totalAmount { get; set; }
        }

        public class JsonCartItem
        {
            /// <summary>
            /// Each field is copied to the same-named OPS.CartItem property in the sale route, with
            /// no conversion.
            /// </summary>
            public string productSKU { get; set; }
            public string productName { get; set; }
            public int quantity { get; set; }
            public double unitPrice { get; set; }
            public string productDescription { get; set; }
            public double taxAmount { get; set; }
            public bool taxIncluded { get; set; }
            public string productCode { get; set; }
        }

        public class GpsSubsequentPaymentRequest
        {
            public double authTotal { get; set; }
            public int customerId { get; set; }
            /// <summary>
            /// The underscore name is kept as is. The sale route copies this value to PaymentIndex
            /// whenever the nested object is present.
            /// </summary>
            public int payment_index { get; set; }
            public string paymentReference { get; set; }
            public string recurringType { get; set; }
            public List<JsonCartItem> cartItems { get; set; }
        }

        // Body of POST /ops/version
        public class OpsVersionRequest
        {
            /// <summary>
            /// POST /version accepts only exactly "V1" or "V2".
            /// </summary>
            public string version { get; set; }
        }

        #endregion
        private static string ReadTailUtf8(string filePath, int maxBytes = 500_000)
        {
            // Read as much of the tail of the file as possible (up to maxBytes)
            // as UTF-8, tolerating ongoing writes. Truncated head gets a marker.
            using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                // Example: a 1,200,000-byte file with the default limit starts reading at byte
                // 700,000. A 300,000-byte file starts at 0 and is returned whole with no marker.
                long start = Math.Max(0, fs.Length - maxBytes);
                fs.Seek(start, System.IO.SeekOrigin.Begin);
                using (var sr = new System.IO.StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    string content = sr.ReadToEnd();
                    if (start > 0)
                    {
                        // We seeked mid-file — chances are the first "line"
                        // is truncated mid-character. Drop everything up to
                        // the first newline.
                        int nl = content.IndexOf('\n');
                        // If the tail contains no newline at all, nothing is dropped and the whole
                        // tail is kept.
                        if (nl >= 0) content = content.Substring(nl + 1);
                        // The KB figure uses integer division, so the default 500,000 bytes is
                        // shown as 488.
                        content = "[...truncated, showing last " + (maxBytes / 1024) + " KB...]\r\n" + content;
                    }
                    return content;
                }
            }
        }
    }
}
