/*
 * Checks that ValidateLicense rejects a missing key, a key that is not base64, and a well formed
 * key with a wrong signature, each with its own error prefix. Every rejection is also reported as
 * expired, with one fixed warning text.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalsaTro.AS2.OnPremise.Licensing;

namespace ZalsaTro.AS2.Tests;

public class LicenseValidatorTests
{
    public static TheoryData<string?, string> InvalidKeys()
    {
        // Well formed: a length, the JSON of a licence far from expiry, and a signature that is not
        // the licensor's.
        var json = Encoding.UTF8.GetBytes("{\"CompanyName\":\"Test\",\"ExpirationDate\":\"2099-01-01T00:00:00Z\"}");
        // The layout is the JSON length as a 4-byte integer in the machine's byte order, the JSON
        // itself, then 256 bytes where the signature goes.
        var badlySigned = BitConverter.GetBytes(json.Length).Concat(json).Concat(new byte[256]).ToArray();
        return new TheoryData<string?, string>
        {
            { null, "No license key configured" },
            { "not base64 !", "Invalid license format" },
            { Convert.ToBase64String(badlySigned), "Invalid license signature" },
        };
    }

    [Theory]
    [MemberData(nameof(InvalidKeys))]
    public void KeyThatDoesNotVerifyIsInvalidAndExpired(string? key, string error)
    {
        var result = new LicenseValidator(NullLogger<LicenseValidator>.Instance).ValidateLicense(key);

        Assert.False(result.IsValid);
        Assert.True(result.IsExpired);
        // StartsWith lets the error message carry detail after its fixed prefix.
        Assert.StartsWith(error, result.ErrorMessage);
        Assert.Equal("License expired. Contact support@licensing.example", result.GetWarningMessage());
    }
}
