using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;
using ZalsaTro.AS2.OnPremise.Crypto;

namespace ZalsaTro.AS2.OnPremise.Utils
{
    /// <summary>
    /// One MIME entity taken apart as raw bytes. A multipart entity holds its parts, and an
    /// enveloped or compressed one holds the entity it wraps, each as a MimeMessage of its own.
    /// </summary>
    public class MimeMessage
    {
        private readonly byte[] _contentTypeBytes;

        public MimeMessage(byte[] contentType, byte[] body, ILogger log)
            : this(contentType, body, log, null)
        {
        }

        /// <summary>
        /// contentType is either a bare Content-Type value, as an HTTP header gives it, or a whole
        /// MIME header block. The certificates are handed on to decrypt enveloped data; without
        /// them, enveloped data is left as it is.
        /// </summary>
        public MimeMessage(byte[] contentType, byte[] body, ILogger log, X509Certificate2Collection? certificates)
        {
            string header = Encoding.UTF8.GetString(contentType);
            ContentType = MIMEUtilities.GetValueFromHeader(header, "Content-Type") ?? header;
            ContentTransferEncoding = MIMEUtilities.GetValueFromHeader(header, "Content-Transfer-Encoding");
            ContentDisposition = MIMEUtilities.GetValueFromHeader(header, "Content-Disposition");
            FileName = MIMEUtilities.GetValueFromContentType(ContentDisposition, "FILENAME");
            ContentBytes = body;
            MimeMessageBytes = body;
            _contentTypeBytes = Encoding.UTF8.GetBytes(ContentType);

            if (IsMultipart)
            {
                string delimiter = "--" + MIMEUtilities.GetValueFromContentType(ContentType, "BOUNDARY");
                byte[]? part;
                // Each delimiter line ends with a line break, while the closing one goes on with
                // "--", so a part that starts with '-' is the end of the multipart.
                for (int i = 0; (part = MIMEUtilities.GetMessagePartBytes(body, delimiter, i)) != null && part[0] != (byte)'-'; i++)
                {
                    MessageParts.Add(FromEntity(MIMEUtilities.StripLineBreaks(part), log, certificates));
                }
            }
            else if (IsCompressed)
            {
                MessageParts.Add(FromEntity(CompressionUtilities.DecompressMessage(body), log, certificates));
            }
            else if (IsEncrypted && certificates != null)
            {
                MessageParts.Add(FromEntity(Encryption.Decrypt(body, certificates, log), log, certificates));
            }
        }

        public string ContentType { get; }
        public string? ContentTransferEncoding { get; }
        public string? ContentDisposition { get; }
        public string? FileName { get; }
        public byte[] ContentBytes { get; }
        public string Content => Encoding.UTF8.GetString(ContentBytes);

        /// <summary>
        /// The entity as it stands in the message, headers included: for a signed part, exactly the
        /// bytes that were signed. For the outermost message it is the body.
        /// </summary>
        public byte[] MimeMessageBytes { get; private set; }

        public List<MimeMessage> MessageParts { get; } = new();

        public bool IsMultipart => MIMEUtilities.IsMultipart(_contentTypeBytes);
        public bool IsSignature => MIMEUtilities.IsSignature(_contentTypeBytes);
        public bool IsCompressed => MIMEUtilities.IsCompressed(_contentTypeBytes);

        // Compressed data is application/pkcs7-mime as well, so it does not count as encrypted.
        public bool IsEncrypted => MIMEUtilities.IsEncrypted(_contentTypeBytes) && !IsCompressed;

        /// <summary>
        /// The micalg parameter of a multipart/signed content type, or null.
        /// </summary>
        public string? SignatureAlgo => MIMEUtilities.GetValueFromContentType(ContentType, "MICALG");

        /// <summary>
        /// Parses a whole entity: its header block, a blank line, then its body.
        /// </summary>
        public static MimeMessage FromEntity(byte[] entity, ILogger log, X509Certificate2Collection? certificates)
        {
            var message = new MimeMessage(MIMEUtilities.GetHeaderBytes(entity) ?? Array.Empty<byte>(), MIMEUtilities.GetBodyBytes(entity) ?? entity, log, certificates);
            message.MimeMessageBytes = entity;
            return message;
        }
    }
}
