// Stands in for FreedomPay Freeway's local HTTP endpoint: answers each POSRequest XML posted to /<RequestType> with a POSResponse.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Freeway
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 9080;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Console.WriteLine($"Freeway stand-in listening on http://localhost:{port}/");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    string body;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var response = Answer(XElement.Parse(body), ctx.Request.Url.AbsolutePath.Trim('/'));
                    Console.WriteLine(ctx.Request.Url.AbsolutePath + " -> " + response.Element("Decision").Value);
                    Write(ctx.Response, 200, response.ToString(SaveOptions.DisableFormatting));
                }
                catch (Exception ex)
                {
                    Write(ctx.Response, 400, ex.Message);
                }
            }
        }

        private static XElement Answer(XElement request, string pathType)
        {
            if (request.Name != "POSRequest") throw new InvalidDataException("Expected a POSRequest, got " + request.Name);
            string Field(string name) => (string)request.Element(name) ?? "";
            var type = Field("RequestType") != "" ? Field("RequestType") : pathType;
            decimal.TryParse(Field("ChargeAmount"), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount);

            string reason;
            switch (type.ToLowerInvariant())
            {
                case "sale": case "auth": case "refund":
                    reason = amount > 0 ? null : "ChargeAmount must be positive for " + type;
                    break;
                case "void": case "cancel": case "capture":
                    reason = Field("RequestId") != "" ? null : type + " needs the RequestId of the original transaction";
                    break;
                default:
                    reason = "Unsupported request type '" + type + "'";
                    break;
            }
            var accepted = reason == null;
            return new XElement("POSResponse",
                new XElement("RequestId", Guid.NewGuid().ToString("N")),
                new XElement("RequestType", type),
                new XElement("Decision", accepted ? "ACCEPT" : "REJECT"),
                new XElement("ReasonCode", accepted ? "100" : "102"),
                new XElement("Message", accepted ? type + " approved" : reason),
                new XElement("ApprovedAmount", accepted ? amount.ToString("0.00", CultureInfo.InvariantCulture) : "0.00"),
                new XElement("AuthorizationCode", accepted ? new Random().Next(100000, 999999).ToString() : ""),
                new XElement("OrigRequestId", Field("RequestId")),
                new XElement("RequestGuid", Field("RequestGuid")),
                new XElement("InvoiceNumber", Field("InvoiceNumber")),
                new XElement("MerchantReferenceCode", Field("MerchantReferenceCode")));
        }

        private static void Write(HttpListenerResponse response, int status, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
