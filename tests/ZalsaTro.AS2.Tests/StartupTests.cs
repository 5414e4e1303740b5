/*
 * Checks a running service shared through the "service" collection fixture: the health endpoint's
 * JSON, certificates resolved from the fixture's dependency container, and the Swagger UI and
 * document, all reached through the fixture's client or service provider.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalsaTro.AS2.OnPremise.Services;

namespace ZalsaTro.AS2.Tests;

[Collection("service")]
public class StartupTests(ServiceFixture service)
{
    [Fact]
    public async Task HealthAnswersHealthyWithTheLicenceReportedInvalid()
    {
        using var health = JsonDocument.Parse(await service.Client.GetStringAsync("/health"));

        Assert.Equal("healthy", health.RootElement.GetProperty("status").GetString());
        var license = health.RootElement.GetProperty("license");
        // Health still reports "healthy" while the licence object is invalid and carries a
        // warning, so a failed licence check must not turn the status unhealthy.
        Assert.False(license.GetProperty("isValid").GetBoolean());
        Assert.Equal("License expired. Contact support@licensing.example", license.GetProperty("warning").GetString());
    }

    [Fact]
    public void CertificateServiceLoadsTheCertificatesFromTheStoresByThumbprint()
    {
        var certificates = service.Factory.Services.GetRequiredService<ICertificateService>();

        // The single fixture certificate serves both as the local private-key certificate and as
        // one of the counterparty public certificates.
        Assert.Equal(service.Certificate.Thumbprint, certificates.GetPrivateLocalCert().Thumbprint);
        Assert.True(certificates.GetPrivateLocalCert().HasPrivateKey);
        Assert.Contains(certificates.GetPublicCounterpartyCerts(), c => c.Thumbprint == service.Certificate.Thumbprint);
    }

    [Fact]
    public async Task SwaggerUiListsTheEndpointsInDevelopment()
    {
        Assert.Contains("swagger-ui", await service.Client.GetStringAsync("/swagger/index.html"));
        using var document = JsonDocument.Parse(await service.Client.GetStringAsync("/swagger/v1/swagger.json"));
        var paths = document.RootElement.GetProperty("paths");

        foreach (var path in new[] { "/api/AS2Receive", "/api/AS2Send", "/api/AsyncMdnReceive", "/health" })
        {
            Assert.True(paths.TryGetProperty(path, out _), path);
        }
    }
}
