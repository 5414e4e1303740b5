using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Crypto
{
    /// <summary>
    /// Static CMS helpers for signing, hashing, encrypting, decrypting and verifying AS2 payloads.
    /// </summary>
    public class Encryption
    {
        /// <summary>
        /// Sign a messages
        /// </summary>
        /// <param name="message">Message to sign</param>
        /// <param name="signingCert">X509 certificate containing private key</param>        
        /// <param name="algorithm">Supported signature algorithm</param>
        /// <returns>Signed message</returns>
        public static byte[] Sign(byte[] message, X509Certificate2 signingCert, SupportedSignatureAlgo algorithm)
        {
            var content = new ContentInfo(message);
            // detached = true: the encoded output carries only the signature, so the receiver must
            // get the content separately.
            var signedCms = new SignedCms(SubjectIdentifierType.IssuerAndSerialNumber, content, true);
            // ExcludeRoot embeds the signer's certificate chain without the root certificate.
            var signer = new CmsSigner
            {
                Certificate = signingCert,
                IncludeOption = X509IncludeOption.ExcludeRoot
            };

            // A value without a case here, such as NONE, leaves CmsSigner's default digest in
            // place.
            switch (algorithm)
            {
                case SupportedSignatureAlgo.MD5:
                    signer.DigestAlgorithm = new Oid("1.2.840.113549.2.5");
                    break;
                case SupportedSignatureAlgo.SHA1:
                    signer.DigestAlgorithm = new Oid("1.3.14.3.2.26");
                    break;
                case SupportedSignatureAlgo.SHA2_256:
                    signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
                    break;
                case SupportedSignatureAlgo.SHA2_384:
                    signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.2");
                    break;
                case SupportedSignatureAlgo.SHA2_512:
                    signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.3");
                    break;
            }

            // silent is false, so the platform may show a prompt to unlock the private key.
            signedCms.ComputeSignature(signer, false);

            return signedCms.Encode();
        }

        /// <summary>
        /// Perform Hashing operation on given message.
        /// </summary>
        /// <param name="message">Message for hashing</param>
        /// <param name="algorithm">Supported signature algorithm</param>
        /// <returns>Hashed value for message</returns>
        public static string? Hash(byte[] message, SupportedSignatureAlgo algorithm)
        {
            string? hashedValue;
            // The digest is returned as Base64; for example, SHA-256 gives 32 bytes, which become
            // 44 characters. Values without a case, such as NONE, return null.
            switch (algorithm)
            {
                case SupportedSignatureAlgo.MD5:
                    using (var md5 = MD5.Create())
                    {
                        var md5HashBytes = md5.ComputeHash(message);
                        hashedValue = Convert.ToBase64String(md5HashBytes);
                    }
                    break;
                case SupportedSignatureAlgo.SHA1:
                    using (SHA1 sha1Hash = SHA1.Create())
                    {
                        var sha1HashBytes = sha1Hash.ComputeHash(message);
                        hashedValue = Convert.ToBase64String(sha1HashBytes);
                    }
                    break;
                case SupportedSignatureAlgo.SHA2_256:
                    using (SHA256 sha256Hash = SHA256.Create())
                    {
                        var sha256HashBytes = sha256Hash.ComputeHash(message);
                        hashedValue = Convert.ToBase64String(sha256HashBytes);
                    }
                    break;
                case SupportedSignatureAlgo.SHA2_384:
                    using (SHA384 sha384Hash = SHA384.Create())
                    {
                        var sha384HashBytes = sha384Hash.ComputeHash(message);
                        hashedValue = Convert.ToBase64String(sha384HashBytes);
                    }
                    break;
                case SupportedSignatureAlgo.SHA2_512:
                    using (SHA512 sha512Hash = SHA512.Create())
                    {
                        var sha512HashBytes = sha512Hash.ComputeHash(message);
                        hashedValue = Convert.ToBase64String(sha512HashBytes);
                    }
                    break;
                default:
                    return null;
            }

            return hashedValue;
        }

        /// <summary>
        /// Encrypt a message with a known certificate. If encryption key field of public certificate
        /// is missing, throws a 'Bad Key' exception.
        /// </summary>
        /// <param name="message">Message to encrypt</param>
        /// <param name="recipientCert">Public key for encryption</param>
        /// <param name="encryptionAlgorithm">Encryption algorithm</param>
        /// <returns>Encrypted message</returns>
        public static byte[] Encrypt(byte[] message, X509Certificate2 recipientCert, string encryptionAlgorithm)
        {
            // encryptionAlgorithm is passed to Oid, which accepts a dotted OID or a friendly name
            // it recognizes.
            var content = new ContentInfo(message);

            // Create an EnvelopedCms (PKCS #7) message.
            var envelopedCms = new EnvelopedCms(content, new AlgorithmIdentifier(new Oid(encryptionAlgorithm)));
            var recipient = new CmsRecipient(SubjectIdentifierType.IssuerAndSerialNumber, recipientCert);

            // Encrypt the message.
            envelopedCms.Encrypt(recipient);

            // Encode the message.
            return envelopedCms.Encode();
        }

        /// <summary>
        /// Decrypt message.
        /// </summary>
        /// <param name="rawBody">Message to decrypt</param>
        /// <param name="certificateCollection">Certificate collection</param>
        /// <param name="log">ILogger</param>
        /// <returns>Decrypted message</returns>
        public static byte[] Decrypt(byte[] rawBody, X509Certificate2Collection certificateCollection, ILogger log)
        {
            // Holds the issuer name of the last issuer-and-serial recipient, and stays empty if
            // there is none. It is used only in the exception message.
            string senderEncryptCert = string.Empty;
            try
            {
                log.LogInformation("Decrypting...");
                var envelopedCms = new EnvelopedCms();
                envelopedCms.Decode(rawBody);
                // This loop only logs the recipients; it does not choose the decrypting
                // certificate.
                var recipientInfoEnumerator = envelopedCms.RecipientInfos.GetEnumerator();
                while (recipientInfoEnumerator.MoveNext())
                {
                    var recipient = recipientInfoEnumerator.Current;
                    var recipientIdentifier = recipient.RecipientIdentifier;
                    if (recipientIdentifier.Type == SubjectIdentifierType.IssuerAndSerialNumber)
                    {
                        var info = (System.Security.Cryptography.Xml.X509IssuerSerial)recipientIdentifier.Value!;
                        log.LogInformation("Sender encrypted with certificate: issuerName {IssuerName}, serialNumber {SerialNumber}", info.IssuerName, info.SerialNumber);
                        senderEncryptCert = info.IssuerName;
                    }
                    else if (recipientIdentifier.Type == SubjectIdentifierType.SubjectKeyIdentifier)
                    {
                        log.LogInformation("Sender encrypted with certificate: Subject Key Identifier {Value}", recipientIdentifier.Value);
                    }
                    else
                    {
                        log.LogInformation("Unknown Recipient Identifier Type");
                    }
                }

                // certificateCollection must contain at least one certificate, because index 0 is
                // read here and again in the catch.
                log.LogInformation("Decryption attempt with recipient local private cert: {Thumbprint}", certificateCollection[0].Thumbprint);
                
                // Only log subject if it's not empty
                if (!string.IsNullOrEmpty(certificateCollection[0].Subject))
                {
                    log.LogInformation("Subject: {Subject}", certificateCollection[0].Subject);
                }
                
                // Decrypt looks for a matching private key in the given collection and also in the
                // user and machine personal stores.
                envelopedCms.Decrypt(certificateCollection);
                var result = envelopedCms.Encode();
                log.LogInformation("...decrypted successfully");

                return result;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failed to decrypt message");
                log.LogError("Decryption attempt with cert: {Thumbprint}", certificateCollection[0].Thumbprint);
                log.LogError("To change decryption cert, update app setting 'LocalPrivateCertificate' to the correct certificate name");
                // The original error is kept as InnerException, and callers receive a plain
                // Exception for any decrypt failure.
                throw new Exception("Failed to decrypt message with sender cert: "+senderEncryptCert, ex);
            }
        }

        /// <summary>        
        /// Verify signature if it was sent detached or inline. First try to verify with detached = false. 
        /// If this raises an exception then try to verify with detached = true.
        /// </summary>
        /// <param name="certificate">Signing certificate</param>
        /// <param name="signatureBytes">Signature bytes</param>
        /// <param name="signedBytes">MSG content</param>
        /// <returns>True for valid signature, false for invalid or null signature</returns>
        public static bool CheckSignature(X509Certificate2 certificate, byte[] signatureBytes, byte[] signedBytes)
        {
            // The signer must be this certificate, whether or not the signature embeds it.
            var signerCert = new X509Certificate2Collection(certificate);
            var signedContent = new ContentInfo(signedBytes);

            // try with detached = false first
            try
            {
                // detached = false: Decode takes the content from the signature blob, and
                // CheckSigners then requires it to be signedBytes.
                var signedCms = new SignedCms(signedContent, false);
                signedCms.Decode(signatureBytes);
                // verifySignatureOnly = true checks the signature value only, not the certificate
                // chain, validity dates or key usage; CheckSigners checks who signed.
                signedCms.CheckSignature(signerCert, true);
                CheckSigners(signedCms, signerCert, signedBytes);
                return true;   // try success                
            }

            // try with detached = true second
            catch (Exception)
            {
                try
                {
                    // The retry treats the signature as detached, so signedBytes becomes the
                    // content that is checked against it.
                    var signedCms = new SignedCms(signedContent, true);
                    signedCms.Decode(signatureBytes);
                    signedCms.CheckSignature(signerCert, true);
                    CheckSigners(signedCms, signerCert, signedBytes);
                    return true;   // try success    
                }
                catch (Exception)
                {
                    // Any decode or verification failure in either mode yields false, and the
                    // cause is not reported.
                    return false;
                }
            }
        }

        /// <summary>
        /// Performs the same two-step check against a collection and returns the signer details on
        /// success, or null on failure.
        /// </summary>
        public static SignerInfoCollection? CheckSignature(X509Certificate2Collection certificateCollection, byte[] signatureBytes, byte[] signedBytes)
        {
            var signedContent = new ContentInfo(signedBytes);

            // try with detached = false first
            try
            {
                var signedCms = new SignedCms(signedContent, false);
                signedCms.Decode(signatureBytes);
                signedCms.CheckSignature(certificateCollection, true);
                CheckSigners(signedCms, certificateCollection, signedBytes);
                return signedCms.SignerInfos;   // try success                
            }

            // try with detached = true second
            catch (Exception)
            {
                try
                {
                    var signedCms = new SignedCms(signedContent, true);
                    signedCms.Decode(signatureBytes);
                    signedCms.CheckSignature(certificateCollection, true);
                    CheckSigners(signedCms, certificateCollection, signedBytes);
                    return signedCms.SignerInfos;  // try success    
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Throws unless the checked content is signedBytes and every signer is one of the given
        /// certificates. A signer certificate that the signature does not embed was found among
        /// them by CheckSignature.
        /// </summary>
        private static void CheckSigners(SignedCms signedCms, X509Certificate2Collection certificates, byte[] signedBytes)
        {
            if (!signedCms.ContentInfo.Content.AsSpan().SequenceEqual(signedBytes))
            {
                throw new CryptographicException("The signature covers other content than the message");
            }

            foreach (var signerInfo in signedCms.SignerInfos)
            {
                if (signerInfo.Certificate != null && certificates.Find(X509FindType.FindByThumbprint, signerInfo.Certificate.Thumbprint, false).Count == 0)
                {
                    throw new CryptographicException("The signer's certificate is not one of the trusted certificates: " + signerInfo.Certificate.Subject);
                }
            }
        }

    }


    /// <summary>
    /// Digest algorithm parsed from a header label. It keeps either the caller's label or an
    /// RFC-style label.
    /// </summary>
    public class DetectedSignatureAlgo
    {
        public SupportedSignatureAlgo supportedSignatureAlgo;
        public string label;

        public DetectedSignatureAlgo(SupportedSignatureAlgo _supportedSignatureAlgo, string _label)
        {
            label = _label;
            supportedSignatureAlgo = _supportedSignatureAlgo;
        }

        /// <summary>
        /// _label must not be null, because ToUpper is called on it.
        /// </summary>
        public DetectedSignatureAlgo(string _label, bool normalizeToRfc = false)
        {
            string originalLabel = _label;
            // Upper-casing and stripping "-", "_" and spaces make "sha-256", "SHA_256" and "Sha
            // 256" match alike.
            string labelString = _label.ToUpper();
            labelString = labelString.Replace("-", "");
            labelString = labelString.Replace("_", "");
            labelString = labelString.Replace(" ", "");

            // Substring tests run strongest digest first, so a list such as "sha-256, sha1"
            // resolves to SHA2_256. "SHA2" and "SHA" alone are matched only exactly.
            if (labelString.Contains("SHA512") || labelString.Contains("SHA2512"))
            {
                supportedSignatureAlgo = SupportedSignatureAlgo.SHA2_512;
                label = normalizeToRfc ? "sha-512" : originalLabel;
            }
            else if (labelString.Contains("SHA384") || labelString.Contains("SHA2384"))
            {
                supportedSignatureAlgo = SupportedSignatureAlgo.SHA2_384;
                label = normalizeToRfc ? "sha-384" : originalLabel;
            }
            else if (labelString.Contains("SHA256") || labelString.Contains("SHA2256") || labelString.Equals("SHA2"))
            {
                supportedSignatureAlgo = SupportedSignatureAlgo.SHA2_256;
                label = normalizeToRfc ? "sha-256" : originalLabel;
            }
            else if (labelString.Contains("SHA1") || labelString.Equals("SHA"))
            {
                supportedSignatureAlgo = SupportedSignatureAlgo.SHA1;
                label = normalizeToRfc ? "sha-1" : originalLabel;
            }
            else if (labelString.Contains("MD5"))
            {
                supportedSignatureAlgo = SupportedSignatureAlgo.MD5;
                label = normalizeToRfc ? "md5" : originalLabel;
            }
            else
            {
                // Unrecognized labels map to NONE. Sign then keeps the default digest, and Hash
                // returns null.
                supportedSignatureAlgo = SupportedSignatureAlgo.NONE;
                label = originalLabel; // Keep original if unsupported
            }
        }
    }
}
