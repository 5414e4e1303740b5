/*
 * Runs the file-system storage service against a fresh temporary directory for each test instance;
 * the directory is the configured storage root and is deleted recursively in Dispose.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ZalsaTro.AS2.OnPremise.Services;

namespace ZalsaTro.AS2.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("as2-storage-").FullName;
    private readonly FileSystemStorageService _storage;

    public StorageTests()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["AS2Configuration:StorageRootPath"] = _root })
            .Build();
        _storage = new FileSystemStorageService(configuration, NullLogger<FileSystemStorageService>.Instance);
    }

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task SavedPayloadAndMetadataAreReadBackUnderTheirNames()
    {
        // The zero byte, 0xFF and CR LF pair would be altered by any text or encoding round trip.
        byte[] payload = [0x00, 0xFF, 0x0D, 0x0A, 0x41];

        Assert.True(await _storage.SavePayloadAsync("from/partner%.edi", payload, "application/edi-x12"));
        Assert.True(await _storage.SaveMetadataAsync("from/partner", "{\"IsSigned\":true}"));

        Assert.Equal(payload, await _storage.ReadPayloadAsync("from/partner%.edi"));
        // The slash and percent sign are stripped from the stored name, and the content type is
        // written beside the payload as a .meta file.
        Assert.Equal("application/edi-x12", File.ReadAllText(Path.Combine(_root, "Payloads", "frompartner.edi.meta")));
        // Metadata saved as from/partner is read back as frompartner.json, so it gets the same
        // stripping plus a .json suffix.
        Assert.Equal("{\"IsSigned\":true}", await _storage.ReadMetadataAsync("frompartner.json"));
    }

    [Fact]
    public async Task ReadingAMissingFileThrowsFileNotFound()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(() => _storage.ReadPayloadAsync("missing.edi"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _storage.ReadMetadataAsync("missing"));
    }
}
