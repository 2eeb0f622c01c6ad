/*
 * Forwards card payment requests (sale, void and cancel) to a remote HTTP endpoint as POSRequest
 * XML. Each route binds FreedomPayEMVSettings from the incoming request and builds the XML with
 * StoreId and TerminalId masked as asterisks. That masked text is kept, optionally saved to disk,
 * and returned to the caller. The real identifiers are then written into the same document, which
 * is posted through FCC.GetResponse. A reply's data is a tuple of the remote response body and the
 * masked request. An exception caught inside a route's try becomes a DirectorResponse with
 * isSuccessful false and the exception's message.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Security;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Director.Modules
{
    public class FreedomPayEMVModule : NancyModule
    {
        public FreedomPayEMVModule(DirectorConfig directorConfig) : base("/freedompay/emv")
        {
            this.RequiresAuthentication();

            Post["/sale"] = parameters =>
            {
                var settings = this.Bind<FreedomPayEMVSettings>();

                // The sale request is built one element at a time so that optional elements can be
                // left out. The elements appear in the order of these Add calls.
                XElement sXml = new XElement("POSRequest");

                sXml.Add(new XElement("RequestType", settings.requestType));
                // Masking keeps the length: a storeId of 12345 is written as *****. The real
                // values replace the asterisks only after the masked text has been captured.
                sXml.Add(new XElement("StoreId", new string('*', settings.storeId.Length)));
                sXml.Add(new XElement("TerminalId", new string('*', settings.terminalId.Length)));
                sXml.Add(new XElement("ChargeAmount", settings.amount));
                sXml.Add(new XElement("RequestGuid", settings.requestGuid));
                sXml.Add(new XElement("MerchantReferenceCode", settings.merchantReferenceCode));
                sXml.Add(new XElement("ClientEnvironment", settings.clientEnvironment));
                sXml.Add(new XElement("InvoiceNumber", settings.orderNumber));

                // CustomerId is always emitted. A null, non-numeric or out-of-range
                // customerNumber, such as A12, makes Parse throw. The throw is swallowed and the
                // value stays 0.
                Int32 iCustomerID = 0;
                try { iCustomerID = Int32.Parse(settings.customerNumber); }
                catch { } //Catch to make sure we always have an element
                finally { sXml.Add(new XElement("CustomerId", iCustomerID)); }
                sXml.Add(new XElement("TaxAmount", settings.taxAmount));

                if (!string.IsNullOrEmpty(settings.customerPONumber))
                {
                    sXml.Add(new XElement("CustomerPONumber", settings.customerPONumber));
                }

                // On failure TryParse sets dtDate to MinValue, so an absent or unparseable date
                // leaves the element out. A parsed value is written with milliseconds, and K adds
                // an offset only when the parsed value carries a time zone kind.
                DateTime dtDate = DateTime.MinValue;
                DateTime.TryParse(settings.customerPODate, out dtDate);
                if (dtDate != DateTime.MinValue)
                {
                    sXml.Add(new XElement("CustomerPODate", dtDate.ToString("yyyy-MM-dd'T'HH:mm:ss.fffK")));
                }

                if (!string.IsNullOrEmpty(settings.customerCode))
                {
                    sXml.Add(new XElement("CustomerCode", settings.customerCode));
                }

                // A supplied cardNumber is sent together with the card type token. Without a
                // cardNumber, neither element is added.
                if (!string.IsNullOrEmpty(settings.cardNumber))
                {
                    sXml.Add(new XElement("CardNumber", settings.cardNumber));
                    sXml.Add(new XElement("CardType", "token"));
                }

                sXml.Add(new XElement("EnableAVS", settings.enableAvs));
                sXml.Add(new XElement("TokenType", "6"));
                sXml.Add(new XElement("BillTo_FirstName", settings.billTo_FirstName));
                sXml.Add(new XElement("BillTo_LastName", settings.billTo_LastName));
                sXml.Add(new XElement("BillTo_City", settings.billTo_City));
                sXml.Add(new XElement("BillTo_State", settings.billTo_State));
                sXml.Add(new XElement("BillTo_PostalCode", settings.billTo_PostalCode));

                // The document wraps sXml as its root. Elements added to sXml afterwards, such as
                // items, therefore appear in both serializations below.
                XDocument xdoc = new XDocument(sXml);

                // Only the steps inside this try are turned into a failure response. The binding
                // and element building above run outside it, so an exception there propagates out
                // of the route instead.
                try
                {
                    //If this node is available add it to the struct
                    if (!string.IsNullOrEmpty(settings.items))
                    {
                        // items must hold exactly one well-formed XML element. Malformed text
                        // throws here, and its message is returned as the failure message.
                        XElement items = XElement.Parse(settings.items);
                        sXml.Add(items);
                    }

                    // This masked serialization is the text that gets saved to disk and echoed
                    // back to the caller.
                    string sRequestXml = xdoc.ToString(SaveOptions.DisableFormatting);

                    if (settings.saveXmlRequest)
                    {
                        string sPath = @"C:\FreedomPayEMV\Certification\xml";
                        // The file name joins orderNumber, requestType and requestGuid, for
                        // example 1001-Sale-abc.xml.txt. A later request with the same three
                        // values overwrites the file.
                        string sFileName = settings.orderNumber + "-" + settings.requestType + "-" + settings.requestGuid + ".xml.txt";
                        FreedomPayEMVFile.SaveFile(sPath, sFileName, sRequestXml);
                    }

                    //Fill in StoreID and TermID for the request
                    xdoc.Element("POSRequest").Element("StoreId").Value = settings.storeId;
                    xdoc.Element("POSRequest").Element("TerminalId").Value = settings.terminalId;

                    // Only this unmasked text is sent over the wire. It is never placed in the
                    // response.
                    string sSanitizedRequest = xdoc.ToString(SaveOptions.DisableFormatting);

                    // If GetResponse returns null, the route still reports isSuccessful true, with
                    // null as the first tuple item.
                    string sResponse = FCC.GetResponse(settings, sSanitizedRequest);

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        message = "",
                        data = new Tuple<string, string>(sResponse, sRequestXml)
                    };
                }
                catch (Exception ex)
                {
                    return new DirectorResponse
                    {
                        isSuccessful = false,
                        message = ex.Message
                    };
                }
            };

            // Void sends RequestId instead of RequestGuid and omits the customer, card and billing
            // fields. Unlike sale, the binding and building sit inside the try, so an exception
            // there, such as a null storeId, becomes a failure response.
            Post["/void"] = parameters =>
            {
                try
                {
                    var settings = this.Bind<FreedomPayEMVSettings>();

                    XDocument xdoc = new XDocument(
                            new XElement("POSRequest",
                                new XElement("RequestType", settings.requestType),
                                new XElement("StoreId", new string('*', settings.storeId.Length)),
                                new XElement("TerminalId", new string('*', settings.terminalId.Length)),
                                new XElement("ChargeAmount", settings.amount),
                                new XElement("RequestId", settings.requestId),
                                new XElement("MerchantReferenceCode", settings.merchantReferenceCode),
                                new XElement("ClientEnvironment", settings.clientEnvironment),
                                new XElement("InvoiceNumber", settings.orderNumber)));

                    string sRequestXml = xdoc.ToString(SaveOptions.DisableFormatting);

                    if (settings.saveXmlRequest)
                    {
                        string sPath = @"C:\FreedomPayEMV\Certification\xml";
                        // The saved file is named by merchantReferenceCode rather than
                        // requestGuid. Requests sharing the same order number, request type and
                        // reference code therefore overwrite one file.
                        string sFileName = settings.orderNumber + "-" + settings.requestType + "-" + settings.merchantReferenceCode + ".xml.txt";
                        FreedomPayEMVFile.SaveFile(sPath, sFileName, sRequestXml);
                    }

                    //Fill in StoreID and TermID for the request
                    xdoc.Element("POSRequest").Element("StoreId").Value = settings.storeId;
                    xdoc.Element("POSRequest").Element("TerminalId").Value = settings.terminalId;

                    string sSanitizedRequest = xdoc.ToString(SaveOptions.DisableFormatting);

                    string sResponse = FCC.GetResponse(settings, sSanitizedRequest);

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        message = "",
                        data = new Tuple<string, string>(sResponse, sRequestXml)
                    };
                }
                catch (Exception ex)
                {
                    return new DirectorResponse
                    {
                        isSuccessful = false,
                        message = ex.Message
                    };
                }
            };

            // Cancel builds exactly the same document as void. The remote endpoint is chosen by
            // requestType from the bound settings, not by the route path.
            Post["/cancel"] = parameters =>
            {
                try
                {
                    var settings = this.Bind<FreedomPayEMVSettings>();

                    XDocument xdoc = new XDocument(
                            new XElement("POSRequest",
                                new XElement("RequestType", settings.requestType),
                                new XElement("StoreId", new string('*', settings.storeId.Length)),
                                new XElement("TerminalId", new string('*', settings.terminalId.Length)),
                                new XElement("ChargeAmount", settings.amount),
                                new XElement("RequestId", settings.requestId),
                                new XElement("MerchantReferenceCode", settings.merchantReferenceCode),
                                new XElement("ClientEnvironment", settings.clientEnvironment),
                                new XElement("InvoiceNumber", settings.orderNumber)));

                    string sRequestXml = xdoc.ToString(SaveOptions.DisableFormatting);

                    if (settings.saveXmlRequest)
                    {
                        string sPath = @"C:\FreedomPayEMV\Certification\xml";
                        string sFileName = settings.orderNumber + "-" + settings.requestType + "-" + settings.merchantReferenceCode + ".xml.txt";
                        FreedomPayEMVFile.SaveFile(sPath, sFileName, sRequestXml);
                    }

                    //Fill in StoreID and TermID for the request
                    xdoc.Element("POSRequest").Element("StoreId").Value = settings.storeId;
                    xdoc.Element("POSRequest").Element("TerminalId").Value = settings.terminalId;

                    string sSanitizedRequest = xdoc.ToString(SaveOptions.DisableFormatting);

                    string sResponse = FCC.GetResponse(settings, sSanitizedRequest);

                    return new DirectorResponse
                    {
                        isSuccessful = true,
                        message = "",
                        data = new Tuple<string,string>(sResponse, sRequestXml)
                    };
                }
                catch (Exception ex)
                {
                    return new DirectorResponse
                    {
                        isSuccessful = false,
                        message = ex.Message
                    };
                }
            };
        }

        /// <summary>
        /// FCC posts an already-built XML body and returns the response text. It has no state, so
        /// each call stands alone.
        /// </summary>
        public class FCC
        {
            public static string GetResponse(FreedomPayEMVSettings settings, string requestXml)
            {
                // The URL is freewayUrl with requestType appended directly, with no separator
                // added. For example, a base ending in a slash plus Sale gives that base followed
                // by Sale.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(settings.freewayUrl + settings.requestType);
                // Both timeouts are 150000 ms, that is 150 seconds, covering the wait for a
                // response and the reads and writes on its streams.
                req.ReadWriteTimeout = 150000;
                req.Timeout = 150000;

                // ContentLength is the UTF-8 byte count, which exceeds the character count when
                // the XML contains non-ASCII text.
                byte[] sentData = Encoding.UTF8.GetBytes(requestXml);
                req.ContentType = "text/xml; encoding='utf-8'";
                req.ContentLength = sentData.Length;
                req.Method = "POST";
                // The body is written and its stream disposed before GetResponse is called, which
                // the request needs before it can be sent.
                using (var sendStream = req.GetRequestStream())
                    sendStream.Write(sentData, 0, sentData.Length);
                using HttpWebResponse res = (HttpWebResponse)req.GetResponse();
                // Only status 200 returns the body. Any other status that reaches this check
                // returns null.
                if (res.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    Stream ReceiveStream = res.GetResponseStream();
                    StreamReader sr = new StreamReader(ReceiveStream);
                    return sr.ReadToEnd();
                }
                return null;
            }
        }

        /// <summary>
        /// Writes the masked request files that the routes save when saveXmlRequest is set.
        /// </summary>
        private class FreedomPayEMVFile
        {
            /// <summary>
            /// Save a file to a chosen path. File name is submitted as a param.
            /// </summary>
            public static void SaveFile(string FilePath, string FileName, string FileText)
            {
                // A missing target folder is created first, so the first save into a new folder
                // does not fail.
                if (!Directory.Exists(FilePath)) { Directory.CreateDirectory(FilePath); }
                // The base is made absolute and ends in exactly one separator. This stops a
                // sibling folder such as xml2 from passing the prefix check meant for xml.
                string sBase = Path.GetFullPath(FilePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath collapses .. segments. For example, FileName ..\other.txt resolves
                // into the parent folder, fails the StartsWith check and throws.
                string sFullPath = Path.GetFullPath(sBase + FileName);
                if (!sFullPath.StartsWith(sBase, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("File name must stay inside the target folder.", "FileName");
                }
                // An existing file with the same full path is overwritten.
                File.WriteAllText(sFullPath, FileText);
            }
        }
    }
}
