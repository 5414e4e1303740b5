namespace ZalsaTro.AS2.OnPremise.Authentication
{
    /// <summary>
    /// Configuration model for API key authentication
    /// </summary>
    public class AuthenticationConfiguration
    {
        /// <summary>
        /// Single API key for backward compatibility
        /// </summary>
        public string? ApiKey { get; set; }
        
        /// <summary>
        /// List of API keys for multi-key support
        /// </summary>
        public List<ApiKeyConfiguration> ApiKeys { get; set; } = new();
    }
    
    /// <summary>
    /// Individual API key configuration
    /// </summary>
    public class ApiKeyConfiguration
    {
        /// <summary>
        /// The actual API key value
        /// </summary>
        public string Key { get; set; } = string.Empty;
        
        /// <summary>
        /// Human-readable name/description for this key
        /// </summary>
        public string? Name { get; set; }
        
        /// <summary>
        /// Description of what this key is used for
        /// </summary>
        public string? Description { get; set; }
        
        /// <summary>
        /// Whether this key is currently enabled
        /// </summary>
        public bool Enabled { get; set; } = true;
        
        /// <summary>
        /// When this key was created (for tracking)
        /// </summary>
        public DateTime? CreatedAt { get; set; }
        
        /// <summary>
        /// When this key expires (optional)
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
    }
}
