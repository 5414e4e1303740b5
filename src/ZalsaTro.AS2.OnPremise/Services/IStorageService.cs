/*
 * Declares async storage for payloads, metadata JSON and async MDNs; each save reports success as
 * a bool, and only payloads and metadata can be read back.
 */
namespace ZalsaTro.AS2.OnPremise.Services;

public interface IStorageService
{
    Task<bool> SavePayloadAsync(string fileName, byte[] content, string contentType);
    Task<bool> SaveMetadataAsync(string fileName, string jsonContent);
    Task<bool> SaveAsyncMdnAsync(string fileName, string content);

    Task<byte[]> ReadPayloadAsync(string fileName);
    Task<string> ReadMetadataAsync(string fileName);
} 
