/*
 * Stores AS2 payloads, JSON metadata and asynchronous MDN texts as files under a configured root,
 * one subfolder per kind, and reads payloads and metadata back. The constructor reads the folder
 * names from configuration and creates the folders, so later calls can assume they exist. Each
 * public method runs the caller's name through SanitizeFileName before joining it to the root and
 * folder. Both metadata methods add the same .json suffix, so a name used to save resolves to the
 * same file when read. Failures are logged and rethrown rather than reported through the return
 * value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalsaTro.AS2.OnPremise.Services
{
    public class FileSystemStorageService : IStorageService
    {
        /// <summary>
        /// Required base directory; construction throws when it is missing, while the three folder
        /// names fall back to defaults.
        /// </summary>
        private readonly string _storageRoot;
        private readonly string _payloadFolder;
        private readonly string _metadataFolder;
        private readonly string _asyncMdnFolder;
        private readonly ILogger<FileSystemStorageService> _logger;

        public FileSystemStorageService(
            IConfiguration configuration,
            ILogger<FileSystemStorageService> logger)
        {
            _logger = logger;

            // Get paths from configuration
            _storageRoot = configuration["AS2Configuration:StorageRootPath"]
                ?? throw new InvalidOperationException("AS2Configuration:StorageRootPath must be configured");

            // Folder names are joined to the root with Path.Combine, so a rooted path configured
            // here replaces the root.
            _payloadFolder = configuration["AS2Configuration:PayloadFolder"] ?? "Payloads";
            _metadataFolder = configuration["AS2Configuration:MetadataFolder"] ?? "Metadata";
            _asyncMdnFolder = configuration["AS2Configuration:AsyncMdnFolder"] ?? "AsyncMdn";

            // Ensure directories exist
            EnsureDirectoriesExist();

            _logger.LogInformation($"FileSystemStorageService initialized with root: {_storageRoot}");
            _logger.LogInformation($"  Payload folder: {_payloadFolder}");
            _logger.LogInformation($"  Metadata folder: {_metadataFolder}");
            _logger.LogInformation($"  Async MDN folder: {_asyncMdnFolder}");
        }

        /// <summary>
        /// Writes the bytes, then writes the content type as text to a sibling file named with
        /// .meta appended, overwriting both if present. If the second write fails, the payload file
        /// stays on disk and the exception propagates. The result is true on success and is never
        /// false.
        /// </summary>
        public async Task<bool> SavePayloadAsync(
            string fileName,
            byte[] content,
            string contentType)
        {
            // A null name throws here, before the try block, so this method does not log it.
            fileName = SanitizeFileName(fileName);
            string fullPath = Path.Combine(_storageRoot, _payloadFolder, fileName);

            try
            {
                await File.WriteAllBytesAsync(fullPath, content);

                // Save content-type metadata alongside the file
                await File.WriteAllTextAsync(fullPath + ".meta", contentType);

                _logger.LogInformation($"Saved payload: {fileName} ({content.Length} bytes, type: {contentType})");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to save payload: {fileName}");
                throw;
            }
        }

        /// <summary>
        /// The .json check ignores case: "order1" is stored as order1.json, while "order1.JSON" is
        /// kept as given.
        /// </summary>
        public async Task<bool> SaveMetadataAsync(
            string fileName,
            string jsonContent)
        {
            fileName = SanitizeFileName(fileName);

            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".json";
            }

            string fullPath = Path.Combine(_storageRoot, _metadataFolder, fileName);

            try
            {
                await File.WriteAllTextAsync(fullPath, jsonContent);
                _logger.LogInformation($"Saved metadata: {fileName} ({jsonContent.Length} characters)");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to save metadata: {fileName}");
                throw;
            }
        }

        /// <summary>
        /// Saves the MDN text verbatim and adds no extension, unlike metadata; an existing file of
        /// that name is overwritten.
        /// </summary>
        public async Task<bool> SaveAsyncMdnAsync(
            string fileName,
            string content)
        {
            fileName = SanitizeFileName(fileName);
            string fullPath = Path.Combine(_storageRoot, _asyncMdnFolder, fileName);

            try
            {
                await File.WriteAllTextAsync(fullPath, content);
                _logger.LogInformation($"Saved async MDN: {fileName} ({content.Length} characters)");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to save async MDN: {fileName}");
                throw;
            }
        }

        /// <summary>
        /// Reads the whole payload into memory; the .meta file written by SavePayloadAsync is not
        /// read here.
        /// </summary>
        public async Task<byte[]> ReadPayloadAsync(string fileName)
        {
            fileName = SanitizeFileName(fileName);
            string fullPath = Path.Combine(_storageRoot, _payloadFolder, fileName);

            try
            {
                // Turns a missing file into a FileNotFoundException naming the sanitized file,
                // which the catch logs and rethrows like any other error.
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException($"Payload file not found: {fileName}");
                }
                return await File.ReadAllBytesAsync(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to read payload: {fileName}");
                throw;
            }
        }

        /// <summary>
        /// Uses the same .json rule as SaveMetadataAsync, so the name used at save time finds the
        /// file whether or not it carries the suffix.
        /// </summary>
        public async Task<string> ReadMetadataAsync(string fileName)
        {
            fileName = SanitizeFileName(fileName);

            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                fileName += ".json";
            }

            string fullPath = Path.Combine(_storageRoot, _metadataFolder, fileName);

            try
            {
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException($"Metadata file not found: {fileName}");
                }

                return await File.ReadAllTextAsync(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to read metadata: {fileName}");
                throw;
            }
        }

        /// <summary>
        /// CreateDirectory creates missing parents and leaves existing folders alone, so repeated
        /// starts do not fail. The Logs folder name is fixed, and no method in this class writes to
        /// it.
        /// </summary>
        private void EnsureDirectoriesExist()
        {
            Directory.CreateDirectory(Path.Combine(_storageRoot, _payloadFolder));
            Directory.CreateDirectory(Path.Combine(_storageRoot, _metadataFolder));
            Directory.CreateDirectory(Path.Combine(_storageRoot, _asyncMdnFolder));
            Directory.CreateDirectory(Path.Combine(_storageRoot, "Logs"));
        }

        /// <summary>
        /// Removes percent signs, then every character the platform reports as invalid in file or
        /// path names, so the removed set differs between operating systems.
        /// </summary>
        private static string SanitizeFileName(string fileName)
        {
            // Remove directory path characters for security
            fileName = fileName.Replace("%", "");

            string invalidChars = new string(Path.GetInvalidFileNameChars()) +
                                 new string(Path.GetInvalidPathChars());

            var regex = new Regex($"[{Regex.Escape(invalidChars)}]");
            fileName = regex.Replace(fileName, "");

            // Limit filename length to avoid filesystem issues
            if (fileName.Length > 200)
            {
                // Long names are cut in the stem so the extension survives: a 250-character name
                // ending .txt keeps 196 stem characters plus .txt, 200 in total.
                string extension = Path.GetExtension(fileName);
                fileName = Path.GetFileNameWithoutExtension(fileName).Substring(0, 200 - extension.Length) + extension;
            }

            return fileName;
        }
    }
}
