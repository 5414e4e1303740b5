/*
 * Loads certificates once in the constructor and then serves them from memory. The local private
 * certificate comes from the My store, looked up by thumbprint or else friendly name. Counterparty
 * public certificates come from TrustedPeople plus AddressBook. The store location is LocalMachine
 * on Windows and CurrentUser elsewhere. Any constructor failure is logged and rethrown, so a
 * misconfigured service is never built. Progress and warnings are buffered in _startupMessages and
 * only emitted when LogStartupEvents is called. GetPublicCounterpartyCert searches the cache by
 * name and then falls back to a live store lookup by thumbprint.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Services
{
    /// <summary>
    /// Certificate service that automatically loads certificates from LocalMachine store on startup
    /// (the CurrentUser store outside Windows, where .NET opens no other LocalMachine stores)
    /// </summary>
    public class LocalCertificateService : ICertificateService
    {
        /// <summary>
        /// Holds either the re-imported copy with an exportable key or the original instance from
        /// the store.
        /// </summary>
        private readonly X509Certificate2 _privateLocalCertificate;
        private readonly X509Certificate2Collection _publicCounterpartyCerts;
        private readonly ILogger<LocalCertificateService> _logger;
        /// <summary>
        /// Filled only during construction; entries starting with "WARNING" or "ERROR" (after
        /// leading spaces) are logged later at warning level.
        /// </summary>
        private readonly List<string> _startupMessages = new();
        /// <summary>
        /// Evaluated once per process; every store opened by this class uses it.
        /// </summary>
        private static readonly StoreLocation CertificateStoreLocation =
            OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        
        public LocalCertificateService(IConfiguration configuration, ILogger<LocalCertificateService> logger)
        {
            _logger = logger;
            
            try
            {
                // Load configuration values
                var thumbprint = configuration["AS2Configuration:LocalPrivateCertificateThumbprint"];
                var friendlyName = configuration["AS2Configuration:LocalPrivateCertificateFriendlyName"];
                
                // Both settings missing throws. When both are set, LoadPrivateCertificate uses the
                // thumbprint and ignores the friendly name.
                if (string.IsNullOrEmpty(thumbprint) && string.IsNullOrEmpty(friendlyName))
                {
                    throw new InvalidOperationException(
                        "Either AS2Configuration:LocalPrivateCertificateThumbprint or AS2Configuration:LocalPrivateCertificateFriendlyName must be configured");
                }
                
                // Load certificates at startup
                _privateLocalCertificate = LoadPrivateCertificate(thumbprint, friendlyName);
                _startupMessages.Add($"Loaded private certificate: {_privateLocalCertificate.Subject} " +
                    $"(Thumbprint: {_privateLocalCertificate.Thumbprint}, Valid until: {_privateLocalCertificate.NotAfter})");
                
                // Verify the certificate has a private key - CRITICAL for signing!
                if (!_privateLocalCertificate.HasPrivateKey)
                {
                    throw new InvalidOperationException(
                        $"Certificate {_privateLocalCertificate.Thumbprint} does not contain a private key");
                }
                
                // Test that we can actually access the private key - more detailed test
                try
                {
                    // Only RSA is probed, so a non-RSA key only produces the warning message. A
                    // failure here is recorded without aborting construction.
                    var rsa = _privateLocalCertificate.GetRSAPrivateKey();
                    if (rsa != null)
                    {
                        _startupMessages.Add($"Private key accessible: RSA key size = {rsa.KeySize} bits");
                    }
                    else
                    {
                        _startupMessages.Add("WARNING: Private key exists but couldn't be accessed as RSA key");
                    }
                }
                catch (Exception ex)
                {
                    _startupMessages.Add($"WARNING: Could not access private key details: {ex.Message}");
                }
                
                // Check if certificate is expired
                if (IsCertificateExpired(_privateLocalCertificate))
                {
                    _startupMessages.Add($"WARNING: Private certificate {_privateLocalCertificate.Thumbprint} expired on {_privateLocalCertificate.NotAfter}");
                }
                
                // Counterparty certificates are snapshotted here, so certificates added to the
                // stores later are invisible to the name search.
                _publicCounterpartyCerts = LoadPublicCounterpartyCerts();
                _startupMessages.Add($"Loaded {_publicCounterpartyCerts.Count} counterparty certificate(s)");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize LocalCertificateService");
                throw;
            }
        }
        
        public X509Certificate2 GetPrivateLocalCert()
        {
            // Always return the pre-loaded certificate
            return _privateLocalCertificate;
        }
        
        public X509Certificate2Collection GetPublicCounterpartyCerts()
        {
            // Always return the pre-loaded certificates
            return _publicCounterpartyCerts;
        }
        
        public X509Certificate2 GetPublicCounterpartyCert(string certName)
        {
            // Check by friendly name or subject
            foreach (X509Certificate2 cert in _publicCounterpartyCerts)
            {
                // The friendly name must match exactly (ignoring case), while the subject needs
                // only contain the name. Example: "Partner" matches subject "CN=Partner One". The
                // first hit in cache order wins.
                if ((cert.FriendlyName?.Equals(certName, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    cert.Subject.Contains(certName, StringComparison.OrdinalIgnoreCase))
                {
                    return cert;
                }
            }
            
            // Check if this looks like a thumbprint (40 hex characters)
            var cleanCertName = certName.Replace(" ", "").Replace(":", "").ToUpperInvariant();
            if (cleanCertName.Length >= 40 && cleanCertName.All(c => char.IsDigit(c) || (c >= 'A' && c <= 'F')))
            {
                _logger.LogInformation("Searching for certificate by thumbprint: {Thumbprint}", cleanCertName);
                
                // Try TrustedPeople store first
                using (X509Store store = new X509Store(StoreName.TrustedPeople, CertificateStoreLocation))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // validOnly is false, so expired or untrusted certificates are still returned.
                    var foundCerts = store.Certificates.Find(X509FindType.FindByThumbprint, cleanCertName, false);
                    if (foundCerts.Count > 0)
                    {
                        _logger.LogInformation("Found certificate by thumbprint in TrustedPeople store: {Subject}", foundCerts[0].Subject);
                        return foundCerts[0];
                    }
                    store.Close();
                    
                    // Try AddressBook (Other People) store
                    using (X509Store otherStore = new X509Store(StoreName.AddressBook, CertificateStoreLocation))
                    {
                        try
                        {
                            // Errors opening or searching AddressBook are swallowed, and the
                            // lookup falls through to the not-found error.
                            otherStore.Open(OpenFlags.ReadOnly);
                            foundCerts = otherStore.Certificates.Find(X509FindType.FindByThumbprint, cleanCertName, false);
                            if (foundCerts.Count > 0)
                            {
                                _logger.LogInformation("Found certificate by thumbprint in AddressBook store: {Subject}", foundCerts[0].Subject);
                                return foundCerts[0];
                            }
                        }
                        catch { } // Store might not be accessible
                        finally
                        {
                            otherStore.Close();
                        }
                    }
                }
            }
            
            // The error message lists every cached certificate by friendly name, or subject when
            // that is empty, plus its thumbprint.
            var availableCerts = _publicCounterpartyCerts.Cast<X509Certificate2>().Select(c => 
            {
                string name = !string.IsNullOrEmpty(c.FriendlyName) ? c.FriendlyName : c.Subject;
                return $"\n  - {name} (Thumbprint: {c.Thumbprint})";
            });
            
            throw new InvalidOperationException($"Public certificate '{certName}' not found. Available certificates:{string.Concat(availableCerts)}");
        }
        
        /// <summary>
        /// Logs the startup certificate loading messages using the provided logger
        /// </summary>
        public void LogStartupEvents(ILogger logger)
        {
            foreach (var message in _startupMessages)
            {
                // The text itself decides the level; a message that does not start with these
                // words is logged as information.
                if (message.TrimStart().StartsWith("WARNING") || message.TrimStart().StartsWith("ERROR"))
                {
                    logger.LogWarning(message);
                }
                else
                {
                    logger.LogInformation(message);
                }
            }
        }
        
        /// <summary>
        /// Returns a certificate whose private key is verified; every not-found or no-key case
        /// throws InvalidOperationException.
        /// </summary>
        private X509Certificate2 LoadPrivateCertificate(string? thumbprint, string? friendlyName)
        {
            using (X509Store store = new X509Store(StoreName.My, CertificateStoreLocation))
            {
                // OpenFlags.ReadOnly is zero, so this opens read-only while including archived
                // certificates. The thumbprint search can return an archived one; the
                // friendly-name loop skips them explicitly.
                store.Open(OpenFlags.IncludeArchived);
                
                X509Certificate2? foundCert = null;
                
                // Try to find by thumbprint first
                if (!string.IsNullOrEmpty(thumbprint))
                {
                    // Clean up thumbprint - remove spaces and convert to uppercase
                    var cleanThumbprint = thumbprint.Replace(" ", "").Replace(":", "").ToUpperInvariant();
                    var certCollection = store.Certificates.Find(X509FindType.FindByThumbprint, cleanThumbprint, false);
                    if (certCollection.Count == 0)
                    {
                        throw new InvalidOperationException($"Certificate with thumbprint '{cleanThumbprint}' not found in {CertificateStoreLocation}\\My store");
                    }
                    // With several matches, the first in store order is used.
                    foundCert = certCollection[0];
                }
                // Fallback to friendly name search
                else if (!string.IsNullOrEmpty(friendlyName))
                {
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // The first non-archived certificate whose friendly name matches, ignoring
                        // case, wins.
                        if (!cert.Archived && (cert.FriendlyName?.Equals(friendlyName, StringComparison.OrdinalIgnoreCase) ?? false))
                        {
                            foundCert = cert;
                            break;
                        }
                    }
                    if (foundCert == null)
                    {
                        throw new InvalidOperationException($"Certificate with friendly name '{friendlyName}' not found in {CertificateStoreLocation}\\My store");
                    }
                }
                else
                {
                    throw new InvalidOperationException("No certificate identifier provided");
                }
                
                // Store the original certificate reference before closing the store
                var originalCert = foundCert;
                store.Close();
                
                // Verify certificate has private key
                if (!originalCert.HasPrivateKey)
                {
                    throw new InvalidOperationException($"Certificate {originalCert.Thumbprint} does not contain a private key");
                }
                
                // Export and reimport the certificate to ensure the private key is properly accessible
                // This is necessary because LocalMachine\My store certificates might not preserve the private key reference
                // correctly when returned from the store after it's closed
                try
                {
                    // Exports to PFX with no password and re-imports into the machine key set,
                    // persisted and exportable. A non-exportable key makes Export throw, which
                    // sends control to the catch that returns the original.
                    var certWithKey = new X509Certificate2(
                        originalCert.Export(X509ContentType.Pfx), 
                        (string?)null, 
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    
                    // If the copy has no key, the original, already checked for a key, is returned
                    // instead.
                    if (!certWithKey.HasPrivateKey)
                    {
                        _logger.LogWarning("Re-imported certificate lost private key, using original");
                        return originalCert;
                    }
                    
                    return certWithKey;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to export/import certificate with private key. The certificate might not be exportable or have permission issues. Using original certificate reference.");
                    // If export fails, return the original certificate
                    // This handles cases where certificates are not exportable
                    return originalCert;
                }
            }
        }
        
        private X509Certificate2Collection LoadPublicCounterpartyCerts()
        {
            var publicCerts = new X509Certificate2Collection();
            
            // TrustedPeople is required: an open failure here is not caught, so it propagates and
            // aborts construction.
            using (X509Store store = new X509Store(StoreName.TrustedPeople, CertificateStoreLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    publicCerts.Add(cert);
                    string certName = !string.IsNullOrEmpty(cert.FriendlyName) ? cert.FriendlyName : cert.Subject;
                    _startupMessages.Add($"  Loaded counterparty cert: {certName} " + 
                        $"(Thumbprint: {cert.Thumbprint}, Valid until: {cert.NotAfter})");
                    
                    if (IsCertificateExpired(cert))
                    {
                        _startupMessages.Add($"  WARNING: Certificate {certName} expired on {cert.NotAfter}");
                    }
                }
                store.Close();
            }
            
            // Also check AddressBook store for additional trusted partner certificates
            using (X509Store addressBookStore = new X509Store(StoreName.AddressBook, CertificateStoreLocation))
            {
                // AddressBook is optional: any error while opening or reading it is ignored,
                // keeping whatever TrustedPeople supplied.
                try
                {
                    addressBookStore.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in addressBookStore.Certificates)
                    {
                        // Avoid duplicates
                        if (!publicCerts.Contains(cert))
                        {
                            publicCerts.Add(cert);
                            string certName = !string.IsNullOrEmpty(cert.FriendlyName) ? cert.FriendlyName : cert.Subject;
                            _startupMessages.Add($"  Loaded counterparty cert from AddressBook: {certName} " + 
                                $"(Thumbprint: {cert.Thumbprint})");
                        }
                    }
                }
                catch { } // AddressBook might not be accessible, that's OK
                finally
                {
                    addressBookStore.Close();
                }
            }
            
            return publicCerts;
        }
        
        /// <summary>
        /// NotAfter is in local time, so it is compared with DateTime.Now. NotBefore is not
        /// checked, so a certificate that is not yet valid counts as unexpired.
        /// </summary>
        private static bool IsCertificateExpired(X509Certificate2 certificate)
        {
            DateTime now = DateTime.Now;
            return now > certificate.NotAfter;
        }
    }
}
