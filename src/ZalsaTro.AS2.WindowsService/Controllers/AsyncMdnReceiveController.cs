/*
 * Accepts an asynchronous MDN posted by a partner and stores its body as text through the storage
 * service. The file name is built from the AS2-From and Message-Id headers, with unsafe characters
 * replaced, plus a fresh GUID. Success returns 200 and any failure returns 500.
 */
using ZalsaTro.AS2.OnPremise.Services;
using Microsoft.AspNetCore.Mvc;

namespace ZalsaTro.AS2.WindowsService.Controllers;

[ApiController]
[Route("api")]
public class AsyncMdnReceiveController : ControllerBase
{
    private readonly IStorageService _storageService;
    private readonly ILogger<AsyncMdnReceiveController> _logger;

    public AsyncMdnReceiveController(
        IStorageService storageService,
        ILogger<AsyncMdnReceiveController> logger)
    {
        _storageService = storageService;
        _logger = logger;
    }

    [HttpPost("AsyncMdnReceive")]
    public async Task<IActionResult> ReceiveAsyncMdn()
    {
        try
        {
            string content;
            using (var reader = new StreamReader(Request.Body))
            {
                content = await reader.ReadToEndAsync();
            }

            // A missing AS2-From header becomes "Unknown", and a missing Message-Id becomes a new
            // GUID.
            var as2From = Request.Headers.TryGetValue("AS2-From", out var fromHeader)
                ? fromHeader.FirstOrDefault()
                : "Unknown";

            var messageId = Request.Headers.TryGetValue("Message-Id", out var messageIdHeader)
                ? messageIdHeader.FirstOrDefault()
                : Guid.NewGuid().ToString();

            _logger.LogInformation("Receiving async MDN from {AS2From}, MessageId: {MessageId}",
                as2From, messageId);

            // The trailing GUID keeps names unique when the same message id arrives twice; sender
            // "Partner/1" and id "abc" give "Partner_1_abc_<guid>.txt".
            var fileName = $"{ToFileNamePart(as2From)}_{ToFileNamePart(messageId)}_{Guid.NewGuid()}.txt";
            await _storageService.SaveAsyncMdnAsync(fileName, content);

            _logger.LogInformation("Async MDN saved: {FileName}", fileName);

            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error processing Async MDN");
            return StatusCode(500, "Error processing Async MDN");
        }
    }

    /// <summary>
    /// Slashes and backslashes are always replaced, along with whatever the platform reports as
    /// invalid, and the length is kept. Null or empty input returns an empty string, so a name can
    /// begin with an underscore.
    /// </summary>
    private static string ToFileNamePart(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }
}
