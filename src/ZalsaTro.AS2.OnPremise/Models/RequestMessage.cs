/*
 * Holds one received AS2 message after parsing and signature checking, and turns it into an
 * indented JSON metadata record. SerializeAs2Metadata copies into a RequestMetadata the header
 * fields from the AS2Request, one SignatureCertificate per signer, the receipt request fields and
 * the MIME content details. It also Base64-encodes the payload so binary bytes survive in JSON. A
 * null Request leaves all header-derived strings null.
 */
using System.Text.Json;
using ZalsaTro.AS2.OnPremise.Crypto;

namespace ZalsaTro.AS2.OnPremise.Models
{
    public class RequestMessage
    {
        public AS2Request? Request { get; set; }
        public byte[]? SignatureBytes { get; set; }
        public byte[]? SignatureBase { get; set; }
        public byte[] PayloadBytes { get; set; } = Array.Empty<byte>();
        public bool IsSigned { get; set; }
        public bool SignatureValid { get; set; }
        public string? ContentDisposition { get; set; }
        public string? ContentType { get; set; }
        public string? Filename { get; set; }
        /// <summary>
        /// Only the label of the detected algorithm reaches the metadata.
        /// </summary>
        public DetectedSignatureAlgo? SignatureAlgo { get; set; }
        /// <summary>
        /// When this is null, signatureCertificates stays an empty list in the output.
        /// </summary>
        public System.Security.Cryptography.Pkcs.SignerInfoCollection? SignerInfoCollection { get; set; }

        /// <summary>
        /// Builds a new JSON string on each call and writes nothing elsewhere. The payload grows by
        /// Base64: for example, a 5-byte payload becomes 8 characters ending in one '='.
        /// </summary>
        public string SerializeAs2Metadata()
        {
            var metadata = new RequestMetadata
            {
                As2Version = Request?.AS2Version,
                As2From = Request?.AS2From,
                As2To = Request?.AS2To,
                Date = Request?.Date,
                MessageId = Request?.MessageId,
                Subject = Request?.Subject,
                IsSigned = IsSigned,
                SignatureAlgorithm = SignatureAlgo?.label,
                signatureCertificates = new List<SignatureCertificate>()
            };

            if (SignerInfoCollection != null)
            {
                    foreach (System.Security.Cryptography.Pkcs.SignerInfo signerInfo in SignerInfoCollection)
                    {
                       var signerCertificate = new SignatureCertificate();
                       // A failure while reading one signer's certificate is recorded in that
                       // entry's Subject and the loop continues, so every signer still yields one
                       // entry.
                       try
                       {
                            var cert = signerInfo.Certificate;
                            signerCertificate.Subject = cert?.Subject;
                            signerCertificate.Thumbprint = cert?.Thumbprint;
                            // NotBefore and NotAfter are local-time values formatted with the
                            // current culture, so the stored text depends on machine settings.
                            signerCertificate.ValidFrom = cert?.NotBefore.ToString();
                            signerCertificate.ValidTo = cert?.NotAfter.ToString();
                            signerCertificate.SignatureAlgorithm = signerInfo.DigestAlgorithm.FriendlyName;
                       }
                       catch 
                       {
                            signerCertificate.Subject = "failed to read cert properties";
                       }

                        metadata.signatureCertificates.Add(signerCertificate);
                    }
            }

            metadata.SignatureValid = SignatureValid;
            metadata.ReceiptDeliveryOption = Request?.ReceiptDeliveryOption;
            // Without a Request this falls back to false rather than null, because the metadata
            // field is a plain bool.
            metadata.SignedReceiptProtocol = Request?.SignedReceiptProtocol ?? false;
            metadata.SignedReceiptMicAlgo = Request?.SignedReceiptMicAlgo?.label;
            
            // Store payload as Base64 to preserve binary data
            metadata.PayloadBase64 = Convert.ToBase64String(PayloadBytes);
            
            // Store content information from MIME part
            metadata.ContentDisposition = ContentDisposition;
            metadata.ContentType = ContentType;
            metadata.Filename = Filename;

            // Default naming writes property names unchanged, so signatureCertificates appears
            // with a lower-case first letter while the other keys are PascalCase.
            string jsonString = JsonSerializer.Serialize(metadata, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            return jsonString;
        }
    }

    public class RequestMetadata
    {
        public string? As2Version { get; set; }
        public string? As2To { get; set; }
        public string? As2From { get; set; }
        public string? Date { get; set; }
        public string? MessageId { get; set; }
        public string? Subject { get; set; }
        public bool IsSigned { get; set; }
        public string? SignatureAlgorithm { get; set; }
        public bool SignatureValid { get; set; }
        public List<SignatureCertificate> signatureCertificates { get; set; } = new List<SignatureCertificate>();
        public string? ReceiptDeliveryOption { get; set; }
        public bool SignedReceiptProtocol { get; set; }
        public string? SignedReceiptMicAlgo { get; set; }
        /// <summary>
        /// Payload stored as Base64 to preserve binary data (e.g., encrypted payloads)
        /// </summary>
        public string? PayloadBase64 { get; set; }
        
        // Content metadata from MIME part
        public string? ContentDisposition { get; set; }
        public string? ContentType { get; set; }
        public string? Filename { get; set; }
    }

    /// <summary>
    /// One entry per signer, with every field kept as text so the JSON holds no certificate
    /// objects.
    /// </summary>
    public class SignatureCertificate
    {
        public string? Subject { get; set; }
        public string? Thumbprint { get; set; }
        public string? ValidFrom { get; set; }
        public string? ValidTo { get; set; }
        public string? SignatureAlgorithm { get; set; }
    }
}
