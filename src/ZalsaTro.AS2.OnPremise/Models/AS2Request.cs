/*
 * Holds an inbound AS2 HTTP request: method, a case-insensitive header dictionary, body text and
 * raw bytes, and security flags. The AS2 header properties read straight from Headers and return
 * null when a header is absent. MessageId, Subject and the signed-receipt settings are plain
 * settable properties filled in elsewhere.
 */
using ZalsaTro.AS2.OnPremise.Crypto;
using System.Text.Json.Serialization;

namespace ZalsaTro.AS2.OnPremise.Models
{
    public class AS2Request
    {
        /// <summary>
        /// Captured once, when the instance is constructed, and formatted with en-US culture so day
        /// and month names are English. Date returns it only when no Date header is present.
        /// </summary>
        readonly string _defaultDate = System.DateTime.UtcNow.ToString("ddd, dd MMM yyy HH':'mm':'ss 'GMT'", new System.Globalization.CultureInfo("en-US"));
        /// <summary>
        /// OrdinalIgnoreCase lets "as2-from" and "AS2-From" hit the same entry, so the getters
        /// below match headers whatever casing the sender used.
        /// </summary>
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AS2Request()
        {


        }

        public string Method { get; set; }
        public Dictionary<string, string> Headers { get { return _headers; } }
        public string ContentType { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Only the string Body is serialized to JSON; the byte copy is skipped.
        /// </summary>
        [JsonIgnore]
        public byte[] RawBody { get; set; }
        


        public string AS2From
        {
            get { return Headers.GetValueOrDefault("AS2-From"); }
        }
        public string AS2To
        {
            get { return Headers.GetValueOrDefault("AS2-To"); }
        }
        public string AS2Version
        {
            get { return Headers.GetValueOrDefault("AS2-Version"); }
        }
        public string Date
        {
            get { return Headers.GetValueOrDefault("Date", _defaultDate); }
        }
        public string MessageId { get; set; }
        public string Subject { get; set; }
        public string ReceiptDeliveryOption
        {
            get { return Headers.GetValueOrDefault("Receipt-Delivery-Option"); }
        }
        public string DispositionNotificationOptions
        {
            get { return Headers.GetValueOrDefault("Disposition-Notification-Options"); }
        }
        public bool SignedReceiptProtocol { get; set; }
        /// <summary>
        /// May be null; OutboundMdn replaces null or NONE with a fallback before hashing.
        /// </summary>
        public DetectedSignatureAlgo SignedReceiptMicAlgo { get; set; }
        
        /// <summary>
        /// Indicates if the HTTP transport layer itself was encrypted (HTTPS)
        /// </summary>
        public bool HttpEncrypted { get; set; }
        
        /// <summary>
        /// Indicates if the HTTP transport layer itself has client certificate authentication
        /// </summary>
        public bool HttpSigned { get; set; }
        
        public bool IsEncrypted { get; set; }
    }
}
