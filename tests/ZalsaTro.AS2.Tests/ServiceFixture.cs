/*
 * Starts one instance of the service for every test in the "service" collection and stops it
 * afterwards. Configuration points storage at a fresh temporary folder, names the certificate by
 * thumbprint as the local private certificate, and sets a valid, a disabled and an expired API
 * key. The server runs on real Kestrel at the fixed ServiceUrl, so sends the service makes to that
 * address reach the same instance. Dispose takes things down in reverse order: client, server,
 * both store entries, then the storage folder.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZalsaTro.AS2.Tests;

/// <summary>
/// The service as Program.cs joins it, on Kestrel, with a certificate of its own put into the
/// CurrentUser stores My and TrustedPeople (and removed again), so it is its own trading partner.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    /// <summary>
    /// These three keys match the Authentication settings made in the constructor and are used by
    /// the API key filter tests.
    /// </summary>
    public const string ApiKey = "test-api-key";
    public const string DisabledApiKey = "disabled-api-key";
    public const string ExpiredApiKey = "expired-api-key";

    // Program.cs binds Kestrel to port 5000 on every interface.
    public const string ServiceUrl = "http://localhost:5000";

    public ServiceFixture()
    {
        Certificate = CreateCertificate("CN=as2-test-" + Guid.NewGuid().ToString("N"));
        PutIntoStore(StoreName.My, Certificate, add: true);
        // A copy loaded from RawData holds only the public part, so the trusted store gets no
        // private key.
        PutIntoStore(StoreName.TrustedPeople, X509CertificateLoader.LoadCertificate(Certificate.RawData), add: true);
        StorageRoot = Directory.CreateTempSubdirectory("as2-tests-").FullName;

        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("AS2Configuration:StorageRootPath", StorageRoot)
            .UseSetting("AS2Configuration:LocalPrivateCertificateThumbprint", Certificate.Thumbprint)
            .UseSetting("Authentication:ApiKey", ApiKey)
            .UseSetting("Authentication:ApiKeys:0:Key", DisabledApiKey)
            .UseSetting("Authentication:ApiKeys:0:Enabled", "false")
            .UseSetting("Authentication:ApiKeys:1:Key", ExpiredApiKey)
            .UseSetting("Authentication:ApiKeys:1:ExpiresAt", "2020-01-01T00:00:00Z"));
        // Kestrel makes the server listen on a real socket; the default test server answers only
        // in-process, which the service's own outgoing calls could not reach.
        Factory.UseKestrel();
        Factory.StartServer();
        // The client's base address is the real Kestrel address, so relative paths like
        // /api/AS2Receive go over the network.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(ServiceUrl) });
    }

    public X509Certificate2 Certificate { get; }
    public string StorageRoot { get; }
    public WebApplicationFactory<Program> Factory { get; }
    public HttpClient Client { get; }

    public static X509Certificate2 CreateCertificate(string subject)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The validity runs from a day before now to a day after, so small clock differences do
        // not make the certificate not yet valid or expired during a run.
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    public string[] StoredFiles(string folder) => Directory.GetFiles(Path.Combine(StorageRoot, folder));

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
        PutIntoStore(StoreName.My, Certificate, add: false);
        PutIntoStore(StoreName.TrustedPeople, Certificate, add: false);
        // The delete is recursive, so all payloads, metadata and MDNs written during the run go
        // with the folder.
        Directory.Delete(StorageRoot, true);
    }

    private static void PutIntoStore(StoreName name, X509Certificate2 certificate, bool add)
    {
        using var store = new X509Store(name, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        if (add) store.Add(certificate); else store.Remove(certificate);
    }
}

/// <summary>
/// Test classes marked [Collection("service")] share one ServiceFixture instance, and xUnit runs
/// tests in one collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}
