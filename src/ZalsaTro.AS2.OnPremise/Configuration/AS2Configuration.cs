namespace ZalsaTro.AS2.OnPremise.Configuration
{
    /// <summary>
    /// Configuration for AS2 message storage and processing
    /// </summary>
    public class AS2Configuration
    {
        /// <summary>
        /// Local certificate thumbprint for AS2 communication security
        /// </summary>
        public string? LocalPrivateCertificateThumbprint { get; set; }
        
        /// <summary>
        /// Local certificate friendly name (alternative to thumbprint)
        /// </summary>
        public string? LocalPrivateCertificateFriendlyName { get; set; }
        
        /// <summary>
        /// Root storage path for AS2 data (default: C:\AS2Data)
        /// </summary>
        public string StorageRootPath { get; set; } = @"C:\AS2Data";
        
        /// <summary>
        /// Subfolder name for payload storage
        /// </summary>
        public string PayloadFolder { get; set; } = "Payloads";
        
        /// <summary>
        /// Subfolder name for metadata storage
        /// </summary>
        public string MetadataFolder { get; set; } = "Metadata";
        
        /// <summary>
        /// Subfolder name for MDN message storage (async receipts)
        /// </summary>
        public string AsyncMdnFolder { get; set; } = "AsyncMdn";
        
        /// <summary>
        /// Enable or disable message tracking (default: true)
        /// </summary>
        public bool EnableTracking { get; set; } = true;
    }
}
