/*
 * Receives an AS2 message posted over HTTP, peels its layers to reach the payload, stores the
 * payload and its JSON metadata, then answers with an MDN. Receive copies the body and headers
 * into an AS2Request, checks the required headers, and builds one certificate collection: the
 * local private certificate plus the counterparties' public ones. That collection goes both to the
 * MIME parser and to the signature check. The layers are handled in a fixed order: decrypt,
 * verify, decompress, verify again, then unwrap a bare MIME entity. The results are gathered in a
 * RequestMessage, which feeds storage and the MDN, and any exception becomes a 500 response.
 */
using ZalsaTro.AS2.OnPremise.Crypto;
using ZalsaTro.AS2.OnPremise.Licensing;
using ZalsaTro.AS2.OnPremise.Models;
using ZalsaTro.AS2.OnPremise.Services;
using ZalsaTro.AS2.OnPremise.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Text;
using CryptoSignerInfoCollection = System.Security.Cryptography.Pkcs.SignerInfoCollection;

namespace ZalsaTro.AS2.WindowsService.Controllers;

/// <summary>
/// AS2 Receive endpoint
/// </summary>
[ApiController]
[Route("api")]
public class AS2ReceiveController : ControllerBase
{
    private readonly ICertificateService _certificateService;
    private readonly IStorageService _storageService;
    private readonly ILogger<AS2ReceiveController> _logger;
    /// <summary>
    /// Only used to fetch a license warning, whose text is passed into the MDN.
    /// </summary>
    private readonly LicenseService _licenseService;

    public AS2ReceiveController(
        ICertificateService certificateService,
        IStorageService storageService,
        ILogger<AS2ReceiveController> logger,
        LicenseService licenseService)
    {
        _certificateService = certificateService;
        _storageService = storageService;
        _logger = logger;
        _licenseService = licenseService;
    }

    /// <summary>
    /// Serves POST api/AS2Receive. It returns 400 for an empty body or missing headers and 500 on
    /// any exception. A synchronous MDN is written straight into the response, so EmptyResult is
    /// returned; an asynchronous MDN ends with a 200 text reply.
    /// </summary>
    [HttpPost("AS2Receive")]
    public async Task<IActionResult> Receive()
    {
        try
        {
            // Read the raw request body
            byte[] rawBody;
            // The whole body is buffered because it is used both as a UTF-8 string and as exact
            // raw bytes. The MIME parser and signature check need those raw bytes unchanged.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                await Request.Body.CopyToAsync(memoryStream);
                rawBody = memoryStream.ToArray();
            }

            // An empty body is rejected before any header is looked at.
            if (rawBody.Length == 0)
            {
                return BadRequest("Request body is empty");
            }

            // Create AS2Request from HTTP context
            var as2Request = new AS2Request
            {
                Method = "POST",
                RawBody = rawBody,
                ContentType = Request.ContentType ?? "",
                Body = Encoding.UTF8.GetString(rawBody)
            };

            // Copy all headers
            foreach (var header in Request.Headers)
            {
                // A repeated header arrives as one StringValues whose ToString joins the values
                // with commas. Each key is assigned once, overwriting any earlier entry.
                as2Request.Headers[header.Key] = header.Value.ToString();
            }

            // Validate required headers
            if (string.IsNullOrEmpty(as2Request.AS2From))
            {
                return BadRequest("AS2-From header is required");
            }

            if (string.IsNullOrEmpty(as2Request.AS2To))
            {
                return BadRequest("AS2-To header is required");
            }

            // If no MessageId is found among the copied headers, Message-Id is read from the
            // request directly. Only if that is also empty is the request rejected.
            if (string.IsNullOrEmpty(as2Request.MessageId))
            {
                as2Request.MessageId = Request.Headers["Message-Id"].ToString();
                if (string.IsNullOrEmpty(as2Request.MessageId))
                {
                    return BadRequest("Message-Id header is required");
                }
            }

            // Subject gets the same fallback but is optional, so it may stay empty.
            if (string.IsNullOrEmpty(as2Request.Subject))
            {
                as2Request.Subject = Request.Headers["Subject"].ToString();
            }

            _logger.LogInformation("Processing AS2 message from {From} to {To}, MessageId: {MessageId}",
                as2Request.AS2From, as2Request.AS2To, as2Request.MessageId);

            // Get certificates
            var receiverCertificate = _certificateService.GetPrivateLocalCert();
            // The local private certificate comes first and the counterparty certificates follow.
            // The same collection serves decryption and signature verification.
            var receiverCertificateCollection = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection(receiverCertificate);

            // Add counterparty certificates for verification
            var counterpartyCerts = _certificateService.GetPublicCounterpartyCerts();
            foreach (var cert in counterpartyCerts)
            {
                receiverCertificateCollection.Add(cert);
            }

            // Get Content-Type
            var contentTypeString = Request.ContentType ?? "";
            var contentTypeBytes = Encoding.UTF8.GetBytes(contentTypeString);

            // Parse MIME message
            var mimeMessage = new MimeMessage(contentTypeBytes, rawBody, _logger, receiverCertificateCollection);

            // Check for enveloped data (encrypted wrapper)
            if (mimeMessage.IsEncrypted && mimeMessage.MessageParts.Count > 0)
            {
                _logger.LogInformation("Message is encrypted, decrypting...");
                as2Request.IsEncrypted = true;
                // From here the first part, the decrypted content, is the working message, so
                // every later step sees decrypted data.
                mimeMessage = mimeMessage.MessageParts[0];

                // Check if the decrypted content is multipart (typically signed data)
                if (mimeMessage.IsMultipart && mimeMessage.MessageParts.Count >= 2)
                {
                    var possibleSignature = mimeMessage.MessageParts[1];
                    // The algorithm is read from the enclosing multipart, not from the signature
                    // part. It becomes the default MIC algorithm for the receipt, and
                    // Disposition-Notification-Options parsing below may replace it.
                    if (possibleSignature.IsSignature && !string.IsNullOrEmpty(mimeMessage.SignatureAlgo))
                    {
                        _logger.LogInformation("Decrypted message is signed with algorithm: {Algo}", mimeMessage.SignatureAlgo);
                        as2Request.SignedReceiptMicAlgo = new DetectedSignatureAlgo(mimeMessage.SignatureAlgo, false);
                    }
                }
            }

            // Check for signed data
            bool signatureValid = false;
            CryptoSignerInfoCollection? signerInfos = null;
            DetectedSignatureAlgo? signatureAlgo = null;
            byte[]? signatureBase = null;

            // A signed message is a multipart whose first part is the data and whose second part
            // is the signature.
            if (mimeMessage.IsMultipart && mimeMessage.MessageParts.Count >= 2)
            {
                var dataPart = mimeMessage.MessageParts[0];
                var signaturePart = mimeMessage.MessageParts[1];

                if (signaturePart.IsSignature)
                {
                    _logger.LogInformation("Message is signed, verifying signature...");
                    as2Request.HttpSigned = true;
                    // Falls back to SHA1 when the multipart names no algorithm.
                    signatureAlgo = new DetectedSignatureAlgo(mimeMessage.SignatureAlgo ?? "SHA1", false);
                    // Keeps the data part's full MIME bytes, headers included, exactly as they
                    // were checked below. This is the base stored in the RequestMessage.
                    signatureBase = dataPart.MimeMessageBytes;

                    // Extract signature from signature part
                    var signatureBytes = MIMEUtilities.GetSignatureBytes(signaturePart, _logger);
                    // A null result means verification failed. The message is still processed, and
                    // the failure is only recorded in the metadata and the MDN headers.
                    signerInfos = Encryption.CheckSignature(receiverCertificateCollection, signatureBytes, dataPart.MimeMessageBytes);

                    signatureValid = signerInfos != null;
                    if (signatureValid)
                    {
                        _logger.LogInformation("Signature verification successful");
                    }
                    else
                    {
                        _logger.LogWarning("Signature verification failed");
                    }

                    // Use the data part for further processing
                    mimeMessage = dataPart;
                }
            }

            // Check for compressed data
            if (mimeMessage.IsCompressed)
            {
                _logger.LogInformation("Compressed message detected (RFC4130), decompressing...");
                // Only the first part is used. If there are no parts, processing goes on with the
                // compressed message itself, so its ContentBytes become the stored payload.
                if (mimeMessage.MessageParts.Count > 0)
                {
                    mimeMessage = mimeMessage.MessageParts[0];
                    _logger.LogInformation("Message successfully decompressed");
                }
                else
                {
                    _logger.LogWarning("Compressed message has no message parts to extract");
                }
            }

            // After decompression, check again for signed multipart content
            if (mimeMessage.IsMultipart && mimeMessage.MessageParts.Count >= 2)
            {
                var dataPart = mimeMessage.MessageParts[0];
                var signaturePart = mimeMessage.MessageParts[1];

                // Covers signing inside compression, for example
                // encrypted(compressed(signed(payload))). The first check saw a compressed body
                // and skipped it; after decompression the multipart/signed appears here. It runs
                // only if no signature was verified yet, so a failed first check gets a second
                // attempt that overwrites its results.
                if (signaturePart.IsSignature && !signatureValid)
                {
                    _logger.LogInformation("Message is signed (after decompression), verifying signature...");
                    as2Request.HttpSigned = true;
                    signatureAlgo = new DetectedSignatureAlgo(mimeMessage.SignatureAlgo ?? "SHA1", false);
                    signatureBase = dataPart.MimeMessageBytes;

                    // Extract signature from signature part
                    var signatureBytes = MIMEUtilities.GetSignatureBytes(signaturePart, _logger);
                    signerInfos = Encryption.CheckSignature(receiverCertificateCollection, signatureBytes, dataPart.MimeMessageBytes);

                    signatureValid = signerInfos != null;
                    if (signatureValid)
                    {
                        _logger.LogInformation("Signature verification successful (after decompression)");
                    }
                    else
                    {
                        _logger.LogWarning("Signature verification failed (after decompression)");
                    }

                    // Use the data part for further processing
                    mimeMessage = dataPart;
                }
            }

            // The innermost body may still be the whole MIME entity that the sender built, as AS2Send
            // posts it when it neither signs nor compresses: the payload and its file name are
            // taken out of it
            if (!mimeMessage.IsMultipart && MIMEUtilities.ContainsMimeHeaders(mimeMessage.ContentBytes))
            {
                // No certificates are passed because this step only re-parses headers and body;
                // nothing is decrypted or verified.
                mimeMessage = MimeMessage.FromEntity(mimeMessage.ContentBytes, _logger, null);
            }

            // Get final content
            var contentBytes = mimeMessage.ContentBytes;
            // In the RequestMessage below, SignatureBase falls back to the payload bytes when no
            // signature was found.
            var contentType = mimeMessage.ContentType;
            var filename = mimeMessage.FileName;

            _logger.LogInformation("Payload extracted: {Size} bytes, ContentType: {ContentType}, Filename: {Filename}",
                contentBytes.Length, contentType, filename ?? "none");

            // Create request message - collect all data before we consume things
            var requestMessage = new RequestMessage
            {
                Request = as2Request,
                PayloadBytes = contentBytes,
                IsSigned = as2Request.HttpSigned,
                SignatureValid = signatureValid,
                SignatureAlgo = signatureAlgo,
                SignerInfoCollection = signerInfos,
                SignatureBase = signatureBase ?? contentBytes,
                ContentType = contentType,
                Filename = filename,
                ContentDisposition = mimeMessage.ContentDisposition
            };

            // Parse Disposition-Notification-Options
            if (!string.IsNullOrEmpty(as2Request.DispositionNotificationOptions))
            {
                // Example value: "signed-receipt-protocol=optional, pkcs7-signature;
                // signed-receipt-micalg=optional, sha256, sha1". Splitting on ';' gives two
                // entries. The second matches SIGNED-RECEIPT-MICALG; after its '=' comes
                // "optional, sha256, sha1". "optional" is skipped, and sha256, if supported, is
                // chosen.
                var dispositionOptions = as2Request.DispositionNotificationOptions;
                _logger.LogInformation("Parsing Disposition-Notification-Options: {Options}", dispositionOptions);

                var parts = dispositionOptions.Split(';');
                foreach (var part in parts)
                {
                    // Upper-casing is used only for the prefix match. The MIC values are taken
                    // from the untouched part, so algorithm names keep their case.
                    var trimmedPart = part.Trim().ToUpper();

                    if (trimmedPart.StartsWith("SIGNED-RECEIPT-PROTOCOL"))
                    {
                        as2Request.SignedReceiptProtocol = true;
                        _logger.LogInformation("Signed receipt protocol requested");
                    }
                    else if (trimmedPart.StartsWith("SIGNED-RECEIPT-MICALG"))
                    {
                        // Extract MIC algorithm options
                        var micParts = part.Split('=');
                        // This split only confirms that an '=' exists; the value itself is cut at
                        // the first '=' below.
                        if (micParts.Length > 1)
                        {
                            // Find the position after the first '=' sign
                            var trimmedMicPart = part.Trim();
                            var equalsIndex = trimmedMicPart.IndexOf('=');
                            // Skips entries where nothing follows the '='.
                            if (equalsIndex >= 0 && equalsIndex < trimmedMicPart.Length - 1)
                            {
                                var micString = trimmedMicPart.Substring(equalsIndex + 1).Trim();
                                var micOptions = micString.Split(',');
                                foreach (var micOption in micOptions)
                                {
                                    var cleanedMic = micOption.Trim();
                                    // Skip 'required' and 'optional' keywords
                                    if (!cleanedMic.Equals("required", StringComparison.OrdinalIgnoreCase) &&
                                        !cleanedMic.Equals("optional", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var algo = new DetectedSignatureAlgo(cleanedMic, false);
                                        // Unsupported names come back as NONE and are passed over.
                                        // The first supported name in the sender's order wins. If
                                        // none is supported, any algorithm set during decryption
                                        // stays.
                                        if (algo.supportedSignatureAlgo != SupportedSignatureAlgo.NONE)
                                        {
                                            as2Request.SignedReceiptMicAlgo = algo;
                                            _logger.LogInformation("Using requested MIC algorithm: {Algo}", cleanedMic);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Store payload
            var payloadFileName = $"{ToFileNamePart(as2Request.AS2From)}_{ToFileNamePart(as2Request.MessageId)}_{Guid.NewGuid()}";
            if (!string.IsNullOrEmpty(filename))
            {
                payloadFileName += $"_{ToFileNamePart(filename)}";
            }

            // Payloads without a content type are stored as application/octet-stream.
            await _storageService.SavePayloadAsync(payloadFileName, contentBytes, contentType ?? "application/octet-stream");
            _logger.LogInformation("Payload stored: {Filename}", payloadFileName);

            // Store metadata
            var metadataFileName = $"{ToFileNamePart(as2Request.AS2From)}_{ToFileNamePart(as2Request.MessageId)}_{Guid.NewGuid()}.json";
            await _storageService.SaveMetadataAsync(metadataFileName, requestMessage.SerializeAs2Metadata());
            _logger.LogInformation("Metadata stored: {Filename}", metadataFileName);

            // Get license warning if applicable
            var warning = _licenseService.GetLicenseWarning();

            // Send MDN
            if (string.IsNullOrEmpty(as2Request.ReceiptDeliveryOption))
            {
                // Synchronous MDN
                _logger.LogInformation("Generating synchronous MDN");

                // Add validation headers
                Response.Headers.Append("mdn-mic-valid", signatureValid.ToString());
                // mdn-mic-valid, added just above, always carries True or False.
                // mdn-signature-valid is added only on success, so its absence means the message
                // was unsigned or its signature failed.
                if (signatureValid)
                {
                    Response.Headers.Append("mdn-signature-valid", "True");
                }

                // The MDN is written directly into the response body, which is why an EmptyResult
                // follows instead of a result that MVC would serialize.
                await OutboundMdn.WriteToResponseAsync(Response, requestMessage, receiverCertificate, _logger, warning);

                return new EmptyResult();
            }
            else
            {
                // Asynchronous MDN
                _logger.LogInformation("Sending asynchronous MDN to {Url}", as2Request.ReceiptDeliveryOption);

                // Send async MDN
                await OutboundMdn.SendAsyncMdnAsync(
                    requestMessage,
                    receiverCertificate,
                    as2Request.ReceiptDeliveryOption,
                    _logger,
                    warning);

                // By this point the MDN has already been sent to the Receipt-Delivery-Option URL.
                // If that send throws, the catch returns 500 even though the payload and metadata
                // are already stored.
                return Ok("Message received, async MDN sent");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing AS2 Receive request");
            // The exception message is included in the 500 response body.
            return StatusCode(500, "Error processing AS2 message: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces each character that Path.GetInvalidFileNameChars reports with '_', keeping the
    /// length unchanged; for example "a/b:c" becomes "a_b_c" on Windows. Callers pass only values
    /// already checked to be non-empty, since a null value would fail on value.Length.
    /// </summary>
    private static string ToFileNamePart(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            sb.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);
        }
        return sb.ToString();
    }
}
