/*
 * Checks a license key offline. The key is Base64 text holding a length-prefixed JSON license
 * followed by an RSA signature over that JSON, and the signature is verified with an embedded
 * public key. Only after the signature passes is the JSON parsed into a License and its expiration
 * compared with UTC now. Each outcome is returned as a LicenseValidationResult rather than thrown,
 * and every failure sets IsValid false and IsExpired true.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Licensing
{
    public class LicenseValidator
    {
        private readonly RSA _rsa;
        private readonly ILogger<LicenseValidator> _logger;

        /// <summary>
        /// The XML holds only a modulus and an exponent, so this key can verify signatures but not
        /// create them.
        /// </summary>
        private const string PUBLIC_KEY = "<RSAKeyValue><Modulus>zG4vAqkRoA9LnFMsGWMXhGzBYwoHzgDeeRBteY1+aynBHG41Xv+UmJRxnjhomQx0Y3ZaJWAaJ9A7ad/FlswBXWo02aCYEP1to+IhPRfsBvcQAEQqcLqH1uqM5JPaGoonuPbwuauKclPcRFPkOQ7r93+AcSQdWv1xSRONrdmk+x5RzicNU0aIAY5h4p7TSg/o3iTJ8OimrjjckQc2dOfxEhFSyPhnoQG6XvbpxtbYxuctkQLMF724PdfjDseUQRCU9/B479QFaDER1AstcR19D/3js1AUMW6/BImmgnc8yk5Aw8/Xn3H9rN8dNZfQEQ0Mn6c+M/gXJlPx9zcuAO5GjQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public LicenseValidator(ILogger<LicenseValidator> logger)
        {
            _logger = logger;
            _rsa = RSA.Create();
            
            // A key that fails to load is logged and not rethrown, so construction still succeeds.
            try
            {
                _rsa.FromXmlString(PUBLIC_KEY);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load public key for license validation");
            }
        }

        public LicenseValidationResult ValidateLicense(string? licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                _logger.LogWarning("No license key provided");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    IsExpired = true,
                    ErrorMessage = "No license key configured"
                };
            }

            // Dashes, spaces and line breaks are stripped first, so a key pasted in grouped or
            // wrapped form still decodes.
            try
            {
                // Decode license
                var licenseBytes = Convert.FromBase64String(
                    licenseKey.Replace("-", "")
                              .Replace(" ", "")
                              .Replace("\r", "")
                              .Replace("\n", ""));

                // Extract components
                var jsonLength = BitConverter.ToInt32(licenseBytes, 0);
                // Bytes 0-3 are a 32-bit length in machine byte order, followed by that many JSON
                // bytes, with the signature filling the rest. For example, 300 decoded bytes with
                // length 44 give JSON at 4..47 and a 252-byte signature. A negative or oversized
                // length throws here and is reported by the catch as a format error.
                var jsonBytes = new byte[jsonLength];
                Array.Copy(licenseBytes, 4, jsonBytes, 0, jsonLength);
                
                var signatureLength = licenseBytes.Length - 4 - jsonLength;
                var signature = new byte[signatureLength];
                Array.Copy(licenseBytes, 4 + jsonLength, signature, 0, signatureLength);

                // Verify signature
                var isValid = _rsa.VerifyData(
                    jsonBytes,
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                if (!isValid)
                {
                    _logger.LogWarning("License signature verification failed");
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        IsExpired = true,
                        ErrorMessage = "Invalid license signature"
                    };
                }

                // Parse license
                var json = Encoding.UTF8.GetString(jsonBytes);
                // Default serializer options match property names case-sensitively, so the JSON
                // keys must be spelled like the License properties. A JSON "null" document makes
                // the next line throw, which the catch reports as an invalid format.
                var license = JsonSerializer.Deserialize<License>(json);

                // Check expiration
                if (license!.ExpirationDate < DateTime.UtcNow)
                {
                    // An expired license whose signature is valid still returns the parsed
                    // License, so callers can show its details.
                    _logger.LogWarning("License expired on {ExpirationDate}", license.ExpirationDate);
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        IsExpired = true,
                        ErrorMessage = $"License expired on {license.ExpirationDate:yyyy-MM-dd}",
                        License = license
                    };
                }

                // Success
                _logger.LogInformation(
                    "License validated successfully for {Company}, expires {ExpirationDate}",
                    license.CompanyName,
                    license.ExpirationDate);

                return new LicenseValidationResult
                {
                    IsValid = true,
                    IsExpired = false,
                    License = license
                };
            }
            catch (Exception ex)
            {
                // Base64, length, RSA and JSON failures all end here, and the exception message
                // goes into ErrorMessage.
                _logger.LogError(ex, "License validation error");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    IsExpired = true,
                    ErrorMessage = $"Invalid license format: {ex.Message}"
                };
            }
        }
    }
}
