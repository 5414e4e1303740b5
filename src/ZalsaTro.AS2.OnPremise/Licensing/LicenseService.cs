using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZalsaTro.AS2.OnPremise.Licensing
{
    /// <summary>
    /// Supplies licence status, validating the configured key again at most once per hour.
    /// </summary>
    public class LicenseService
    {
        private readonly LicenseValidator _validator;
        private readonly IConfiguration _configuration;
        private readonly ILogger<LicenseService> _logger;
        private LicenseValidationResult? _cachedResult;
        private DateTime _lastValidation = DateTime.MinValue;
        private readonly TimeSpan _validationCacheDuration = TimeSpan.FromHours(1);

        public LicenseService(
            LicenseValidator validator,
            IConfiguration configuration,
            ILogger<LicenseService> logger)
        {
            _validator = validator;
            _configuration = configuration;
            _logger = logger;
        }

        /// <summary>
        /// Gets the current license status (cached for performance)
        /// </summary>
        public LicenseValidationResult GetLicenseStatus()
        {
            // Return cached result if still valid
            if (_cachedResult != null && 
                DateTime.UtcNow - _lastValidation < _validationCacheDuration)
            {
                // Within an hour of the last validation the cached result is returned. A changed
                // License:Key, or a licence that expires during that hour, is seen only once the
                // hour has passed.
                return _cachedResult;
            }

            // Get license key from configuration
            var licenseKey = _configuration["License:Key"];

            // Validate and cache
            _cachedResult = _validator.ValidateLicense(licenseKey);
            // The timestamp is taken after validation finishes, so the hour counts from that
            // point.
            _lastValidation = DateTime.UtcNow;

            return _cachedResult;
        }

        /// <summary>
        /// Gets the warning message if license is expired
        /// </summary>
        public string? GetLicenseWarning()
        {
            var status = GetLicenseStatus();
            return status.GetWarningMessage();
        }

        /// <summary>
        /// Checks if license is valid (for optional enforcement)
        /// </summary>
        public bool IsLicenseValid()
        {
            var status = GetLicenseStatus();
            // Both flags are checked. Every failing result from the validator sets IsValid to
            // false and IsExpired to true.
            return status.IsValid && !status.IsExpired;
        }
    }

    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public bool IsExpired { get; set; }
        public string? ErrorMessage { get; set; }
        public License? License { get; set; }

        /// <summary>
        /// Returns warning message if license is expired or invalid
        /// </summary>
        public string? GetWarningMessage()
        {
            // A missing, malformed, badly signed or expired key all produce the same expiry
            // message.
            if (!IsValid || IsExpired)
            {
                return "License expired. Contact support@licensing.example";
            }
            return null;
        }
    }
}
