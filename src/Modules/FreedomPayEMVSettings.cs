/*
 * Carries one EMV request with almost every field as text: amounts, ids, customer and billing
 * fields are stored as given, and nothing here parses or checks them. Only saveXmlRequest is a
 * bool.
 */
namespace Director.Modules
{
    /// <summary>The body that the FreedomPay EMV routes bind.</summary>
    public class FreedomPayEMVSettings
    {
        public string requestType { get; set; }
        public string storeId { get; set; }
        public string terminalId { get; set; }
        public string amount { get; set; }
        public string requestGuid { get; set; }
        public string requestId { get; set; }
        public string merchantReferenceCode { get; set; }
        public string clientEnvironment { get; set; }
        public string orderNumber { get; set; }
        public string customerNumber { get; set; }
        public string taxAmount { get; set; }
        public string customerPONumber { get; set; }
        public string customerPODate { get; set; }
        public string customerCode { get; set; }
        public string cardNumber { get; set; }
        public string enableAvs { get; set; }
        /// <summary>
        /// The billTo_ names keep their underscores; these property names are the field names of
        /// the body.
        /// </summary>
        public string billTo_FirstName { get; set; }
        public string billTo_LastName { get; set; }
        public string billTo_City { get; set; }
        public string billTo_State { get; set; }
        public string billTo_PostalCode { get; set; }
        /// <summary>
        /// All items arrive as one string, not a list; this class does not parse them.
        /// </summary>
        public string items { get; set; }
        /// <summary>
        /// Stays false when the body leaves it out.
        /// </summary>
        public bool saveXmlRequest { get; set; }
        public string freewayUrl { get; set; }
    }
}
