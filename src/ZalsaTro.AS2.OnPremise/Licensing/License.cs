/*
 * Holds the fields that LicenseValidator parses from a verified license's JSON.
 */
namespace ZalsaTro.AS2.OnPremise.Licensing
{
    public class License
    {
        public string? CompanyName { get; set; }
        public DateTime IssuedDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string? LicenseType { get; set; }
    }
}
