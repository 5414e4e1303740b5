/*
 * Builds an AS2 MDN receipt for a received message and delivers it either as the HTTP response
 * (WriteToResponseAsync) or by POSTing it to a URL (SendAsyncMdnAsync). Both methods take the same
 * steps. They set reply headers with AS2-From and AS2-To swapped, and settle the MIC algorithm:
 * the requested one, else the message's signature algorithm, else SHA1. They hash SignatureBase
 * into Received-Content-MIC and build a multipart/report from ConcatMessageBody's text plus a
 * disposition-notification part. When a signed receipt is requested and a certificate is given,
 * they wrap it in multipart/signed. The chosen algorithm is written back into request.Request.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Http;
using ZalsaTro.AS2.OnPremise.Crypto;
using ZalsaTro.AS2.OnPremise.Utils;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Models
{
    /// <summary>
    /// Represents an outbound MDN (Message Disposition Notification)
    /// </summary>
    public static class OutboundMdn
    {
        /// <summary>
        /// receiverCertificate signs the MDN only when a signed receipt was requested; if it is
        /// null, the MDN goes out unsigned even when the sender asked for a signed receipt. A
        /// non-empty licenseWarning is added to both the Subject and the text part.
        /// </summary>
        public static async Task WriteToResponseAsync(
            HttpResponse response, 
            RequestMessage request, 
            System.Security.Cryptography.X509Certificates.X509Certificate2 receiverCertificate, 
            ILogger log, 
            string licenseWarning = null)
        {
            // This one timestamp feeds the Date header, the text part, the signed inner header and
            // the leading Date line, so all of them agree.
            string date = DateTime.UtcNow.ToString("ddd, dd MMM yyy HH':'mm':'ss 'UTC'", new System.Globalization.CultureInfo("en-US"));
            response.Headers.Append("Date", date);
            string subject = "Re:" + request.Request?.Subject;
            if (!string.IsNullOrEmpty(licenseWarning))
            {
                subject += " [" + licenseWarning + "]";
            }
            response.Headers.Append("Subject", subject);
            response.Headers.Append("Mime-Version", "1.0");
            response.Headers.Append("AS2-Version", "1.2");
            // Sender and recipient are swapped because the MDN travels back to the original
            // sender; null values become empty strings here.
            response.Headers.Append("AS2-From", request.Request?.AS2To ?? "");
            response.Headers.Append("AS2-To", request.Request?.AS2From ?? "");
            // Example: an original Message-Id of "<m1@host>" yields "<m1@host>_mdn"; a null
            // MessageId yields just "_mdn".
            response.Headers.Append("Message-Id", request.Request?.MessageId + "_mdn");
            response.Headers.Append("Connection", "close");
            response.Headers.Append("ediint-features", "multiple-attachments, CEM");
            // Falls back when the MIC algorithm is missing or NONE. The chosen value is stored
            // back on request.Request, so the MIC label, the signature algorithm and the micalg
            // parameter below all use the same algorithm.
            if (request.Request?.SignedReceiptMicAlgo?.supportedSignatureAlgo == SupportedSignatureAlgo.NONE || request.Request?.SignedReceiptMicAlgo == null)
            {
                log.LogInformation("No SignedReceiptMicAlgo header received, using fallback");
                // If no MIC algorithm was specified, use the algorithm from the message signature (RFC 4130)
                // Or fallback to SHA1 if no signature algorithm detected
                if (request.SignatureAlgo != null && request.SignatureAlgo.supportedSignatureAlgo != SupportedSignatureAlgo.NONE)
                {
                    log.LogInformation("RFC 4130: Using algorithm from message signature: {Algo}", request.SignatureAlgo.label);
                    request.Request.SignedReceiptMicAlgo = request.SignatureAlgo;
                }
                else
                {
                    log.LogInformation("Using SHA1 as fallback (no signature algorithm detected)");
                    request.Request.SignedReceiptMicAlgo = new DetectedSignatureAlgo("SHA1");
                }
            }
            else
            {
                log.LogInformation("Using requested MIC algorithm: {Algo}", request.Request.SignedReceiptMicAlgo.label);
            }
            string receivedContentMic = null;
            // The MIC is computed only when SignatureBase exists. Otherwise the header reads
            // "Received-Content-MIC: , " followed by the algorithm label.
            if (request.SignatureBase != null)
            {
                if (request.Request?.SignedReceiptMicAlgo != null)
                {
                    receivedContentMic = Encryption.Hash(request.SignatureBase, request.Request.SignedReceiptMicAlgo.supportedSignatureAlgo);
                }
            }

            // Create outer multipart/signed boundary
            string signedBoundary = MIMEUtilities.MIMEBoundary();
            
            // Create inner multipart/report boundary  
            string reportBoundary = MIMEUtilities.MIMEBoundary();


            string body = "";



            // First report part: the human-readable text.
            body += "--" + reportBoundary + "\r\n"
                    + "Content-Type: text/plain\r\n"
                    + "Content-Transfer-Encoding: 7bit\r\n\r\n"
                    + ConcatMessageBody(request, date, licenseWarning) + "\r\n";
            // Second report part: the machine-readable disposition fields. Both recipient fields
            // take the AS2-To value of the original message, and the disposition is always
            // "processed".
            body += "--" + reportBoundary + "\r\n"
                    + "Content-Type: message/disposition-notification\r\n"
                    + "Content-Transfer-Encoding: 7bit\r\n\r\n"
                    + "Reporting-UA: mdn-gateway.example\r\n"
                    + $"Original-Recipient: rfc822;{request.Request?.AS2To}\r\n"
                    + $"Final-Recipient: rfc822;{request.Request?.AS2To}\r\n"
                    + $"Original-Message-ID: {request.Request?.MessageId}\r\n"
                    + "Disposition: automatic-action/MDN-sent-automatically; processed\r\n"
                    + $"Received-Content-MIC: {receivedContentMic}, {request.Request?.SignedReceiptMicAlgo?.label}\r\n\r\n";
            // The trailing "--" closes the report.
            body += "--" + reportBoundary + "--\r\n";

            // If signed receipts are requested, wrap the body in S/MIME signature
            if ((request.Request?.SignedReceiptProtocol ?? false) && receiverCertificate != null)
            {
                // Prepends the MIME entity headers of the report, so the signed part carries its
                // own Content-Type with the report boundary.
                string mdnHeaders = $"Date: {date}\r\n";
                mdnHeaders += $"Content-Type: multipart/report; report-type=disposition-notification; boundary=\"{reportBoundary}\"\r\n\r\n";
                mdnHeaders += body;

                // signedContent is captured before the outer delimiters are added, so exactly the
                // entity headers plus report body are signed (as UTF-8 bytes), and nothing else.
                string signedContent = mdnHeaders;
                mdnHeaders = "--" + signedBoundary + "\r\n" + mdnHeaders;
                // The CRLF before the delimiter belongs to the delimiter, not to the signed
                // content, so the signed bytes still end with the report's closing line.
                mdnHeaders += "\r\n--" + signedBoundary + "\r\n";
                mdnHeaders += "Content-Type: application/pkcs7-signature; name=smime.p7s; smime-type=signed-data\r\n";
                mdnHeaders += "Content-Transfer-Encoding: base64\r\n";
                mdnHeaders += "Content-Disposition: attachment; filename=\"smime.p7s\"\r\n";
                mdnHeaders += "Content-Description: S/MIME Cryptographic Signature\r\n\r\n";

                // Signs with the same algorithm used for the MIC and embeds the result
                // base64-encoded as the signature part.
                string signature = Convert.ToBase64String(Encryption.Sign(Encoding.UTF8.GetBytes(signedContent), receiverCertificate, request.Request.SignedReceiptMicAlgo.supportedSignatureAlgo));
                mdnHeaders += signature + "\r\n";
                mdnHeaders += "--" + signedBoundary + "--\r\n";

                body = mdnHeaders;
            }
            
            // A "Date:" line and a blank line go ahead of the body in both cases. They come before
            // the first boundary delimiter, so a MIME parser treats them as preamble.
            body = $"Date:{date}\r\n\r\n" + body;

            // Set HTTP Content-Type based on whether signing is used
            if ((request.Request?.SignedReceiptProtocol ?? false) && receiverCertificate != null)
            {
                // For signed MDNs, the main HTTP Content-Type is multipart/signed
                response.ContentType = $"multipart/signed; protocol=\"application/pkcs7-signature\"; micalg={request.Request.SignedReceiptMicAlgo?.label}; boundary=\"{signedBoundary}\"";
            }
            else
            {
                // For unsigned MDNs, the main HTTP Content-Type is multipart/report
                response.ContentType = $"multipart/report; report-type=disposition-notification; boundary=\"{reportBoundary}\"";
            }
            
            // Always 200. A failed signature check does not change the status; it only alters the
            // text part.
            response.StatusCode = 200;
            // HttpResponse.WriteAsync writes the string as UTF-8 by default, which matches the
            // encoding used for signing.
            await response.WriteAsync(body);
        }

        /// <summary>
        /// Builds the same MDN as WriteToResponseAsync and POSTs it to asyncMdnUrl with a new
        /// HttpClient that is disposed on return. Send failures are logged, not thrown, so the
        /// caller is never told delivery failed.
        /// </summary>
        public static async Task SendAsyncMdnAsync(RequestMessage request, System.Security.Cryptography.X509Certificates.X509Certificate2 receiverCertificate, string asyncMdnUrl, ILogger log, string licenseWarning = null)
        {
        using var httpClient = new HttpClient();
        var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, asyncMdnUrl);
        var date = DateTime.UtcNow.ToString("ddd, dd MMM yyy HH':'mm':'ss 'UTC'", new System.Globalization.CultureInfo("en-US"));
        // These go on the request headers; the Content-Type has to be set on the content headers
        // further down.
        httpRequestMessage.Headers.Add("Date", date);
        var subject = "Re:" + request.Request?.Subject;
        if (!string.IsNullOrEmpty(licenseWarning))
        {
            subject += " [" + licenseWarning + "]";
        }
        httpRequestMessage.Headers.Add("Subject", subject);
        httpRequestMessage.Headers.Add("Mime-Version", "1.0");
        httpRequestMessage.Headers.Add("AS2-Version", "1.2");
        httpRequestMessage.Headers.Add("AS2-From", request.Request?.AS2To);
        httpRequestMessage.Headers.Add("AS2-To", request.Request?.AS2From);
        httpRequestMessage.Headers.Add("Message-Id", request.Request?.MessageId + "_mdn");
        httpRequestMessage.Headers.Add("Connection", "close");
        httpRequestMessage.Headers.Add("ediint-features", "multiple-attachments, CEM");
        // Same fallback as in WriteToResponseAsync, and it also writes the chosen algorithm back
        // onto request.Request.
        if (request.Request?.SignedReceiptMicAlgo?.supportedSignatureAlgo == SupportedSignatureAlgo.NONE || request.Request?.SignedReceiptMicAlgo == null)
        {
            log.LogInformation("No SignedReceiptMicAlgo header received, using fallback");
            // If no MIC algorithm was specified, use the algorithm from the message signature (RFC 4130)
            // Or fallback to SHA1 if no signature algorithm detected
            if (request.SignatureAlgo != null && request.SignatureAlgo.supportedSignatureAlgo != SupportedSignatureAlgo.NONE)
            {
                log.LogInformation("RFC 4130: Using algorithm from message signature: {Algo}", request.SignatureAlgo.label);
                request.Request.SignedReceiptMicAlgo = request.SignatureAlgo;
            }
            else
            {
                log.LogInformation("Using SHA1 as fallback (no signature algorithm detected)");
                request.Request.SignedReceiptMicAlgo = new DetectedSignatureAlgo("SHA1");
            }
        }
        else
        {
            log.LogInformation("Using requested MIC algorithm: {Algo}", request.Request.SignedReceiptMicAlgo.label);
        }
        string receivedContentMic = null;
        if (request.SignatureBase != null)
        {
            if (request.Request?.SignedReceiptMicAlgo != null)
            {
                receivedContentMic = Encryption.Hash(request.SignatureBase, request.Request.SignedReceiptMicAlgo.supportedSignatureAlgo);
            }
        }

        // Create outer multipart/signed boundary
        string signedBoundary = MIMEUtilities.MIMEBoundary();
        
        // Create inner multipart/report boundary  
        string reportBoundary = MIMEUtilities.MIMEBoundary();


        string body = "";



        // Same two-part report layout as the synchronous path.
        body += "--" + reportBoundary + "\r\n"
                + "Content-Type: text/plain\r\n"
                + "Content-Transfer-Encoding: 7bit\r\n\r\n"
                + ConcatMessageBody(request, date, licenseWarning) + "\r\n";
        body += "--" + reportBoundary + "\r\n"
                + "Content-Type: message/disposition-notification\r\n"
                + "Content-Transfer-Encoding: 7bit\r\n\r\n"
                + "Reporting-UA: mdn-gateway.example\r\n"
                + $"Original-Recipient: rfc822;{request.Request?.AS2To}\r\n"
                + $"Final-Recipient: rfc822;{request.Request?.AS2To}\r\n"
                + $"Original-Message-ID: {request.Request?.MessageId}\r\n"
                + "Disposition: automatic-action/MDN-sent-automatically; processed\r\n"
                + $"Received-Content-MIC: {receivedContentMic}, {request.Request?.SignedReceiptMicAlgo?.label}\r\n\r\n";
        body += "--" + reportBoundary + "--\r\n";

        // If signed receipts are requested, wrap the body in S/MIME signature
        if ((request.Request?.SignedReceiptProtocol ?? false) && receiverCertificate != null)
        {
            string mdnHeaders = $"Date: {date}\r\n";
            mdnHeaders += $"Content-Type: multipart/report; report-type=disposition-notification; boundary=\"{reportBoundary}\"\r\n\r\n";
            mdnHeaders += body;

            // Only the entity headers plus report body are signed; the outer delimiters added next
            // stay outside the signature.
            string signedContent = mdnHeaders;
            mdnHeaders = "--" + signedBoundary + "\r\n" + mdnHeaders;
            mdnHeaders += "\r\n--" + signedBoundary + "\r\n";
            mdnHeaders += "Content-Type: application/pkcs7-signature; name=smime.p7s; smime-type=signed-data\r\n";
            mdnHeaders += "Content-Transfer-Encoding: base64\r\n";
            mdnHeaders += "Content-Disposition: attachment; filename=\"smime.p7s\"\r\n";
            mdnHeaders += "Content-Description: S/MIME Cryptographic Signature\r\n\r\n";

            string signature = Convert.ToBase64String(Encryption.Sign(Encoding.UTF8.GetBytes(signedContent), receiverCertificate, request.Request.SignedReceiptMicAlgo.supportedSignatureAlgo));
            mdnHeaders += signature + "\r\n";
            mdnHeaders += "--" + signedBoundary + "--\r\n";

            body = mdnHeaders;
        }
        
        // The Date line and blank line sit before the first delimiter and are read as preamble.
        body = $"Date:{date}\r\n\r\n" + body;

        // StringContent with UTF-8 sets a text/plain content type, which is replaced just below.
        httpRequestMessage.Content = new StringContent(body, Encoding.UTF8);
        
        // Set Content-Type based on whether signing is used
        if ((request.Request?.SignedReceiptProtocol ?? false) && receiverCertificate != null)
        {
            // For signed MDNs, the main Content-Type is multipart/signed
            httpRequestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse($"multipart/signed; protocol=\"application/pkcs7-signature\"; micalg={request.Request.SignedReceiptMicAlgo?.label}; boundary=\"{signedBoundary}\"");
        }
        else
        {
            // For unsigned MDNs, the main Content-Type is multipart/report
            httpRequestMessage.Content.Headers.ContentType = MediaTypeHeaderValue.Parse($"multipart/report; report-type=disposition-notification; boundary=\"{reportBoundary}\"");
        }
            // EnsureSuccessStatusCode turns a non-success status into an exception. That
            // exception, like network errors, is caught and only logged.
            try
            {
                (await httpClient.SendAsync(httpRequestMessage)).EnsureSuccessStatusCode();
                log.LogInformation("Sent async MDN to: {Url}", asyncMdnUrl);
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed sending async MDN to: {Url}", asyncMdnUrl);
            }        
        }

        /// <summary>
        /// Builds the text part. Example: MessageId "m1", From "A", To "B", Subject "S" gives "The
        /// message m1 sent from A to B on &lt;date&gt; with Subject 'S' has been received." plus
        /// the status lines below.
        /// </summary>
        private static string ConcatMessageBody(RequestMessage request, string date, string licenseWarning = null)
        {
            string ret = "The message " + request.Request?.MessageId + " sent from " + request.Request?.AS2From + " to " + request.Request?.AS2To
                + " on " + date
                + " with Subject '" + request.Request?.Subject + "' has been received.\r\n";
            // Comparing with true makes a null request.Request count as not encrypted.
            if (request.Request?.IsEncrypted == true)
            {
                ret += "The EDI Interchange was successfully decrypted.\r\n";
            }
            // A signed message gets exactly one of the two integrity lines; an unsigned one gets
            // neither.
            if (request.IsSigned && request.SignatureValid)
            {
                ret += "The message integrity was verified.\r\n";
            }
            if (request.IsSigned && !(request.SignatureValid))
            {
                ret += "The message was signed but the message integrity was not verified successfully.\r\n" +
                            "Make sure sender public cert is available in certificate store.\r\n";
            }
            ret += "There is no guarantee, however, that the EDI interchange was syntactically\r\n" +
                "correct, or that it was received by the EDI application/translator.";
                
            // The warning is set off by a blank line and wrapped in brackets, after the
            // disclaimer.
            if (!string.IsNullOrEmpty(licenseWarning))
            {
                ret += "\r\n\r\n[" + licenseWarning + "]";
            }
            
            return ret;
        }
    }
}
