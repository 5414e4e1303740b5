/*
 * Sends one outbound AS2 message and reports on the receipt (MDN) the partner sends back. The raw
 * request body and request headers drive the work. The body is wrapped as a MIME entity, then
 * optionally compressed, signed and encrypted, in that order. Each stage replaces both the payload
 * bytes and the content type that the next stage wraps. The expected MIC is taken from the signing
 * stage and later compared with the MIC in the partner's synchronous MDN. A missing header or bad
 * option returns 400, and any unexpected exception returns 500.
 */
using ZalsaTro.AS2.OnPremise.Authentication;
using ZalsaTro.AS2.OnPremise.Crypto;
using ZalsaTro.AS2.OnPremise.Licensing;
using ZalsaTro.AS2.OnPremise.Services;
using ZalsaTro.AS2.OnPremise.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZalsaTro.AS2.WindowsService.Controllers
{
    [ApiController]
    [Route("api")]
    [AuthorizeApiKey]
    public class AS2SendController : ControllerBase
    {
        private readonly ICertificateService _certificateService;
        private readonly ILogger<AS2SendController> _logger;
        /// <summary>
        /// Only used to fetch a license warning; a warning never stops the send.
        /// </summary>
        private readonly LicenseService _licenseService;

        public AS2SendController(
            ICertificateService certificateService,
            ILogger<AS2SendController> logger,
            LicenseService licenseService)
        {
            _certificateService = certificateService;
            _logger = logger;
            _licenseService = licenseService;
        }

        [HttpPost("AS2Send")]
        public async Task<IActionResult> Send()
        {
            try
            {
                // A non-empty warning is logged here and later appended to the outgoing subject.
                var licenseWarning = _licenseService.GetLicenseWarning();
                if (!string.IsNullOrEmpty(licenseWarning))
                {
                    _logger.LogWarning("License warning: {Warning}", licenseWarning);
                }

                // Read body
                byte[] body;
                // The whole body is buffered in memory so its length can be checked and it can be
                // handed on as one byte array.
                using (var ms = new MemoryStream())
                {
                    await Request.Body.CopyToAsync(ms);
                    body = ms.ToArray();
                }

                // An empty body is rejected before any header is read.
                if (body.Length == 0)
                    return BadRequest("Please commit AS2 payload as http body.");

                // Validate headers
                if (!Request.Headers.TryGetValue("uri", out var uriHeader))
                    return BadRequest("The given header was not found: uri");

                // Only uri, from and to are required; every other header falls back to a default
                // below.
                if (!Request.Headers.TryGetValue("from", out var fromHeader))
                    return BadRequest("The given header was not found: from");

                if (!Request.Headers.TryGetValue("to", out var toHeader))
                    return BadRequest("The given header was not found: to");

                // FirstOrDefault can yield null, and the Uri constructor throws on null or on a
                // relative address; that exception reaches the outer catch and returns 500.
                var uri = new Uri(uriHeader.FirstOrDefault());
                var from = fromHeader.FirstOrDefault();
                var to = toHeader.FirstOrDefault();
                var userAgent = Request.Headers.TryGetValue("useragent", out var userAgentHeader) 
                    ? userAgentHeader.FirstOrDefault() 
                    : "www.ZalsaTro.com";
                // Without a subject header, a new GUID string is used as the subject.
                var subject = Request.Headers.TryGetValue("subject", out var subjectHeader) 
                    ? subjectHeader.FirstOrDefault() 
                    : Guid.NewGuid().ToString();

                // Append license warning to subject if present
                if (!string.IsNullOrEmpty(licenseWarning))
                {
                    // For example, subject "Invoice" with warning "W" becomes "Invoice [W]".
                    subject += $" [{licenseWarning}]";
                }

                var messageId = Request.Headers.TryGetValue("messageId", out var messageIdHeader)
                    ? messageIdHeader.FirstOrDefault()
                    : Guid.NewGuid().ToString();

                // Spaces are stripped because the name is placed in a quoted Content-Disposition
                // value; "my file.edi" becomes "myfile.edi". Without a filename header, the
                // message id is used instead.
                var fileName = Request.Headers.TryGetValue("filename", out var fileNameHeader)
                    ? fileNameHeader.FirstOrDefault()?.Replace(" ", "")
                    : messageId.Replace(" ", "");

                // A null value means no Receipt-Delivery-Option header is sent, so no asynchronous
                // receipt is requested.
                var asyncMdn = Request.Headers.TryGetValue("asyncMdn", out var asyncMdnHeader)
                    ? asyncMdnHeader.FirstOrDefault()
                    : null;

                var contentType = Request.Headers.TryGetValue("contentType", out var contentTypeHeader)
                    ? contentTypeHeader.FirstOrDefault()
                    : "application/edi-consent";

                // int.Parse throws on a non-numeric value, which surfaces as a 500; the default of
                // 180000 ms is three minutes.
                var timeout = Request.Headers.TryGetValue("timeoutMs", out var timeoutHeader)
                    ? int.Parse(timeoutHeader.FirstOrDefault())
                    : 180000;

                var compressed = false;
                if (Request.Headers.TryGetValue("compressed", out var compressedHeader))
                {
                    // An unparsable value such as "yes" makes TryParse set compressed to false;
                    // "True" and "true" both enable compression.
                    bool.TryParse(compressedHeader.FirstOrDefault(), out compressed);
                }

                var normalizeAlgorithms = false;
                if (Request.Headers.TryGetValue("normalizeAlgorithms", out var normalizeHeader))
                {
                    bool.TryParse(normalizeHeader.FirstOrDefault(), out normalizeAlgorithms);
                }

                // Load certificates
                var signingCert = _certificateService.GetPrivateLocalCert();
                X509Certificate2? recipientCert = null;

                // The recipient certificate is optional here, but encryption needs it; a failed
                // lookup returns 400 with the lookup's error message.
                if (Request.Headers.TryGetValue("recipientCertName", out var recipientCertHeader))
                {
                    try
                    {
                        var recipientCertName = recipientCertHeader.FirstOrDefault();
                        recipientCert = _certificateService.GetPublicCounterpartyCert(recipientCertName!);
                        _logger.LogInformation("Loaded recipient certificate: {Subject}", recipientCert.Subject);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to load recipient certificate");
                        return BadRequest($"Failed to load recipient certificate: {ex.Message}");
                    }
                }

                // Setup signing
                DetectedSignatureAlgo? signing = null;
                // A present but empty signingAlgorithm header leaves signing null, so the message
                // goes unsigned.
                if (Request.Headers.TryGetValue("signingAlgorithm", out var signingAlgoHeader))
                {
                    var signingAlgo = signingAlgoHeader.FirstOrDefault();
                    if (!string.IsNullOrEmpty(signingAlgo))
                    {
                        signing = new DetectedSignatureAlgo(signingAlgo, normalizeAlgorithms);
                        _logger.LogInformation("Signing algorithm: {Algo}", signing.label);
                    }
                }

                // Setup encryption
                string? encryptionAlgorithm = null;
                if (Request.Headers.TryGetValue("encryptionAlgorithm", out var encryptionAlgoHeader))
                {
                    // The value is upper-cased before it is compared, so differently cased input
                    // can still match the three accepted names.
                    encryptionAlgorithm = encryptionAlgoHeader.FirstOrDefault()?.ToUpper();
                    if (encryptionAlgorithm != null && encryptionAlgorithm != EncryptionAlgo.AES256 && encryptionAlgorithm != EncryptionAlgo._3DES && encryptionAlgorithm != EncryptionAlgo.RC2)
                    {
                        return BadRequest($"Unknown encryption algorithm {encryptionAlgorithm}. Use AES256, 3DES or RC2.");
                    }
                    // This check relies on the recipient certificate having been loaded above, so
                    // the encryption header is rejected when recipientCertName was absent.
                    if (encryptionAlgorithm != null && recipientCert == null)
                    {
                        return BadRequest("The given header was not found: recipientCertName");
                    }
                }

                // Setup MDN signing
                DetectedSignatureAlgo? signingMdn = null;
                // Setting signMdn makes the partner's signed receipt required in the request
                // headers and turns on the mdn-signature-valid response header.
                if (Request.Headers.TryGetValue("signMdn", out var signMdnHeader))
                {
                    var signMdn = signMdnHeader.FirstOrDefault();
                    if (!string.IsNullOrEmpty(signMdn))
                    {
                        signingMdn = new DetectedSignatureAlgo(signMdn, normalizeAlgorithms);
                    }
                }

                // Create AS2 message
                _logger.LogInformation("Sending AS2 message to {Uri}", uri);
                _logger.LogInformation("From: {From}, To: {To}, MessageId: {MessageId}", from, to, messageId);
                
                if (compressed)
                {
                    _logger.LogInformation("RFC4130 Compression: ENABLED");
                }

                // The payload starts as a single MIME entity with binary transfer encoding, marked
                // as an attachment with the cleaned file name.
                var payload = MIMEUtilities.CreateMessage(contentType, "binary", $"attachment; filename=\"{fileName}\"", body);

                // The expected MIC is calculated once signed, over the same entity that was signed,
                // which holds the compressed data when compression is on (RFC 5402, section 4)
                var micContent = payload;
                // expectedMic stays null unless the message is signed, which skips MIC checking of
                // the MDN later.
                string? expectedMic = null;

                // Compression if requested
                if (compressed)
                {
                    _logger.LogInformation("Compressing message with RFC4130 zlib compression...");
                    try
                    {
                        var originalSize = payload.Length;
                        // The compressed bytes replace the payload. The logged ratio is new size
                        // over old size, so 1000 bytes shrinking to 250 logs 25.00%. The content
                        // type is then switched to compressed-data so that signing wraps the
                        // compressed entity.
                        payload = CompressionUtilities.CompressMessage(payload);
                        _logger.LogInformation("Compression successful: {OriginalSize} bytes -> {CompressedSize} bytes (ratio: {Ratio:P2})",
                            originalSize, payload.Length, (double)payload.Length / originalSize);
                        
                        // RFC 4130: Update Content-Type to compressed-data
                        contentType = "application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"";
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Compression failed");
                        return StatusCode(500, $"Compression failed: {ex.Message}");
                    }
                }

                // Signing
                if (signing != null)
                {
                    _logger.LogInformation("Signing message with {Algo}", signing.label);
                    // Sign returns the new payload and its content type; the content type replaces
                    // the current one so that encryption describes the signed form.
                    payload = MIMEUtilities.Sign(payload, signingCert, signing, _logger, out var signedContentType);
                    contentType = signedContentType;
                    // The signed payload is parsed again with its new content type, and its first
                    // part is used as the MIC input. This makes the MIC cover exactly the bytes
                    // that were signed, including compressed data when compression is on.
                    micContent = new MimeMessage(Encoding.UTF8.GetBytes(signedContentType), payload, _logger).MessageParts[0].MimeMessageBytes;
                    // The MIC is hashed with the same algorithm used for signing, so it can be
                    // compared with the partner's value.
                    expectedMic = Encryption.Hash(micContent, signing.supportedSignatureAlgo);
                    _logger.LogInformation("Expected MIC (calculated on the signed entity): {MIC} ({Algo})", expectedMic, signing.label);
                }

                // Encryption
                if (!string.IsNullOrEmpty(encryptionAlgorithm) && recipientCert != null)
                {
                    _logger.LogInformation("Encrypting message with {Algo}", encryptionAlgorithm);
                    
                    // Prepend Content-Type header inside encrypted data
                    // This allows the recipient to properly interpret the content after decryption
                    var envelopeContentTypeHeader = Encoding.UTF8.GetBytes($"Content-Type: {contentType}\r\n\r\n");
                    // The current content type (signed, compressed or plain, whichever stage ran
                    // last) is prepended with a blank line, so the decrypted data forms a complete
                    // MIME entity.
                    var dataToEncrypt = MIMEUtilities.ConcatBytes(envelopeContentTypeHeader, payload);
                    
                    // Each accepted name maps to its OID; the default arm uses the same OID as
                    // 3DES.
                    var algoOid = encryptionAlgorithm switch
                    {
                        EncryptionAlgo._3DES => "1.2.840.113549.3.7",
                        EncryptionAlgo.RC2 => "1.2.840.113549.3.2",
                        EncryptionAlgo.AES256 => "2.16.840.1.101.3.4.1.42",
                        _ => "1.2.840.113549.3.7"
                    };
                    payload = Encryption.Encrypt(dataToEncrypt, recipientCert, algoOid);
                    // After encryption, the outer content type becomes enveloped-data no matter
                    // what was inside.
                    contentType = "application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\"";
                }

                // Send request
                var handler = new HttpClientHandler();

                // A new client is created for every request and disposed when the method returns;
                // its timeout comes from the timeoutMs header.
                using var httpClient = new HttpClient(handler);
                httpClient.Timeout = TimeSpan.FromMilliseconds(timeout);

                var request = new HttpRequestMessage(HttpMethod.Post, uri);
                request.Headers.Add("AS2-Version", "1.2");
                request.Headers.Add("AS2-From", from);
                request.Headers.Add("AS2-To", to);
                // The message id is sent inside angle brackets, so the caller passes it without
                // them.
                request.Headers.Add("Message-ID", $"<{messageId}>");
                request.Headers.Add("Subject", subject);
                // The "r" format produces an RFC 1123 date in UTC.
                request.Headers.Add("Date", DateTime.UtcNow.ToString("r"));
                request.Headers.Add("Mime-Version", "1.0");
                request.Headers.Add("User-Agent", userAgent);

                if (signing != null)
                {
                    request.Headers.Add("EDIINT-Features", "multiple-attachments");
                }

                // Disposition-Notification-To is set to the sender in both branches; an async
                // option only adds the Receipt-Delivery-Option header carrying the caller's value.
                if (!string.IsNullOrEmpty(asyncMdn))
                {
                    request.Headers.Add("Receipt-Delivery-Option", asyncMdn);
                    request.Headers.Add("Disposition-Notification-To", from);
                }
                else
                {
                    request.Headers.Add("Disposition-Notification-To", from);
                }

                // If signMdn is set, a signed receipt is required using its algorithm label.
                // Otherwise, if the message is signed, a signed receipt is optional using the
                // signing label. With neither, no options header is sent.
                if (signingMdn != null)
                {
                    request.Headers.Add("Disposition-Notification-Options",
                        $"signed-receipt-protocol=required,pkcs7-signature; signed-receipt-micalg=required,{signingMdn.label}; signed-receipt-request=optional");
                }
                else if (signing != null)
                {
                    request.Headers.Add("Disposition-Notification-Options",
                        $"signed-receipt-protocol=optional,pkcs7-signature; signed-receipt-micalg=optional,{signing.label}; signed-receipt-request=optional");
                }

                request.Content = new ByteArrayContent(payload);
                // Parse throws on a malformed content type, for example one taken from the
                // contentType header, and that surfaces as a 500.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);

                _logger.LogInformation("Sending HTTP POST to {Uri}", uri);
                var response = await httpClient.SendAsync(request);
                _logger.LogInformation("Received response: {StatusCode}", response.StatusCode);

                // The body is read as text whatever the status, because it is returned to the
                // caller unchanged.
                var content = await response.Content.ReadAsStringAsync();

                // Verify MDN if present
                var mdnMicValid = false;
                var mdnSignatureValid = false;

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("MDN received");

                    // The MDN is parsed only when there is a MIC to compare or a signed receipt
                    // was requested.
                    if (!string.IsNullOrEmpty(expectedMic) || signingMdn != null)
                    {
                        try
                        {
                            var contentTypeBytes = Encoding.UTF8.GetBytes(response.Content.Headers.ContentType?.ToString() ?? "");
                            // The MDN is rebuilt from the decoded string re-encoded as UTF-8,
                            // together with the response's content type.
                            var rawContentBytes = Encoding.UTF8.GetBytes(content);
                            var mdnMessage = new MimeMessage(contentTypeBytes, rawContentBytes, _logger);

                            // A signed MDN is checked against the partners' certificates, over its signed part
                            if (mdnMessage.IsMultipart && mdnMessage.MessageParts.Count >= 2 && mdnMessage.MessageParts[1].IsSignature)
                            {
                                // The signature counts as valid when the check against all
                                // counterparty certificates returns non-null, that is, when any
                                // one of them verifies the first part.
                                var mdnSignatureBytes = MIMEUtilities.GetSignatureBytes(mdnMessage.MessageParts[1], _logger);
                                mdnSignatureValid = Encryption.CheckSignature(_certificateService.GetPublicCounterpartyCerts(), mdnSignatureBytes, mdnMessage.MessageParts[0].MimeMessageBytes) != null;
                                _logger.LogInformation("MDN signature valid: {Valid}", mdnSignatureValid);
                            }

                            // The header value has the form "mic, algorithm"; "abc=, sha-256"
                            // splits into MIC "abc=" and algorithm "sha-256", and a missing
                            // algorithm becomes "unknown".
                            var receivedMicValue = MIMEUtilities.GetValueFromHeader(mdnMessage.Content, "RECEIVED-CONTENT-MIC");
                            if (!string.IsNullOrEmpty(receivedMicValue) && !string.IsNullOrEmpty(expectedMic))
                            {
                                var parts = receivedMicValue.Split(',');
                                var receivedMic = parts[0].Trim();
                                var receivedAlgo = parts.Length > 1 ? parts[1].Trim() : "unknown";

                                _logger.LogInformation("Received MIC: {ReceivedMic}, Algorithm: {ReceivedAlgo}", receivedMic, receivedAlgo);

                                // The comparison ignores case.
                                if (receivedMic.Equals(expectedMic, StringComparison.OrdinalIgnoreCase))
                                {
                                    mdnMicValid = true;
                                    _logger.LogInformation("MIC verification successful");
                                }
                                else
                                {
                                    _logger.LogWarning("MIC mismatch. Expected: {ExpectedMic}, Received: {ReceivedMic}", expectedMic, receivedMic);
                                    
                                    // Try with received algorithm as fallback
                                    try
                                    {
                                        // The fallback rehashes the same signed-entity bytes with
                                        // the algorithm the partner named. A NONE result means the
                                        // name was not recognised, and the fallback is skipped.
                                        var detectedAlgo = new DetectedSignatureAlgo(receivedAlgo, false);
                                        if (detectedAlgo.supportedSignatureAlgo != SupportedSignatureAlgo.NONE)
                                        {
                                            var fallbackMic = Encryption.Hash(micContent, detectedAlgo.supportedSignatureAlgo);
                                            if (fallbackMic.Equals(receivedMic, StringComparison.OrdinalIgnoreCase))
                                            {
                                                mdnMicValid = true;
                                                _logger.LogInformation("MIC verification successful (fallback)");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Fallback MIC calculation failed");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any parse failure leaves both flags false, but the partner's
                            // response is still returned.
                            _logger.LogWarning(ex, "Failed to parse MDN");
                        }
                    }

                    // Check if MDN indicates success
                    if (content.Contains("processed"))
                    {
                        // This substring check only writes a log line; it does not change either
                        // flag or the result.
                        _logger.LogInformation("MDN indicates successful processing");
                    }
                }
                else
                {
                    // An HTTP error from the partner still returns 200 to the caller, with the
                    // partner's body and mdn-mic-valid set to False.
                    _logger.LogError("HTTP error: {StatusCode}", response.StatusCode);
                }

                // mdn-mic-valid is always added; mdn-signature-valid is added only when a signed
                // MDN was requested.
                Response.Headers.Append("mdn-mic-valid", mdnMicValid.ToString());
                if (signingMdn != null)
                {
                    Response.Headers.Append("mdn-signature-valid", mdnSignatureValid.ToString());
                }

                return Content(content, "text/plain");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing AS2 Send request");
                // Errors that no earlier check caught, such as a bad timeout, a bad URI or a
                // network failure, return 500 with the exception message.
                return StatusCode(500, $"Error: {ex.Message}");
            }
        }
    }
}
