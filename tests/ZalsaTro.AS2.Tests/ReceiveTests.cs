/*
 * Drives the receive endpoints over HTTP against the shared running service: /api/AS2Receive with
 * signed, tampered and plain entities and with missing headers, and /api/AsyncMdnReceive with a
 * stored and an unstorable MDN. Each test uses a fresh GUID as Message-Id and finds its own output
 * by that id among the files the service writes under the fixture's storage root. This way tests
 * in the collection never pick up each other's files. Messages are signed with the fixture's
 * certificate, which the service both trusts and holds the key of.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZalsaTro.AS2.OnPremise.Crypto;
using ZalsaTro.AS2.OnPremise.Services;
using ZalsaTro.AS2.OnPremise.Utils;

namespace ZalsaTro.AS2.Tests;

[Collection("service")]
public class ReceiveTests(ServiceFixture service)
{
    private static readonly byte[] Data = Encoding.ASCII.GetBytes("ISA*00*RECEIVE~\r\n");
    /// <summary>
    /// The entity with its headers is built once; these exact bytes are what gets signed and what
    /// the MDN's MIC must be computed over.
    /// </summary>
    private static readonly byte[] Entity = MIMEUtilities.CreateMessage("application/edi-x12", "binary", "attachment; filename=\"po.x12\"", Data);

    /// <summary>
    /// Setting from to null drops AS2-From, an empty messageId drops Message-Id, and header with
    /// value adds one optional extra header.
    /// </summary>
    private static HttpRequestMessage As2Request(byte[] body, string contentType, string messageId, string? from = "PARTNER-A", string? header = null, string? value = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/AS2Receive") { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        request.Headers.Add("AS2-To", "PARTNER-B");
        if (from != null) request.Headers.Add("AS2-From", from);
        if (messageId != "") request.Headers.Add("Message-Id", messageId);
        if (header != null) request.Headers.Add(header, value);
        return request;
    }

    /// <summary>
    /// The returned multipart/signed body only splits if contentType, which carries its boundary,
    /// is sent as the request's Content-Type.
    /// </summary>
    private byte[] Sign(byte[] entity, out string contentType) =>
        MIMEUtilities.Sign(entity, service.Certificate, new DetectedSignatureAlgo("sha-256"), NullLogger.Instance, out contentType);

    /// <summary>
    /// Assert.Single fails unless exactly one metadata file name contains the message id.
    /// </summary>
    private JsonElement Metadata(string messageId) =>
        JsonDocument.Parse(File.ReadAllText(Assert.Single(service.StoredFiles("Metadata"), f => f.Contains(messageId)))).RootElement;

    [Fact]
    public async Task SignedMessageIsStoredAndAnsweredWithASignedMdnCarryingItsMic()
    {
        var messageId = Guid.NewGuid().ToString("N");
        var signed = Sign(Entity, out var contentType);

        // Disposition-Notification-Options asks for a signed receipt with a sha-256 MIC, so the
        // answer is a multipart/signed MDN.
        using var response = await service.Client.SendAsync(As2Request(signed, contentType, messageId,
            header: "Disposition-Notification-Options", value: "signed-receipt-protocol=required,pkcs7-signature; signed-receipt-micalg=required,sha-256"));
        var mdn = await response.Content.ReadAsStringAsync();

        Assert.Equal("multipart/signed", response.Content.Headers.ContentType!.MediaType);
        // The MIC must be the SHA-256 hash of Entity, the signed part with its headers, in the
        // form Encryption.Hash returns, followed by the algorithm name.
        Assert.Contains($"Received-Content-MIC: {Encryption.Hash(Entity, SupportedSignatureAlgo.SHA2_256)}, sha-256", mdn);
        Assert.Contains("The message integrity was verified.", mdn);
        // The stored payload is named after the message id and ends with an underscore and the
        // filename from Content-Disposition.
        var payload = Assert.Single(service.StoredFiles("Payloads"), f => f.Contains(messageId) && f.EndsWith("_po.x12"));
        Assert.Equal(Data, File.ReadAllBytes(payload));
        // The .meta file beside the payload holds the entity's content type.
        Assert.Equal("application/edi-x12", File.ReadAllText(payload + ".meta"));
        var metadata = Metadata(messageId);
        Assert.True(metadata.GetProperty("IsSigned").GetBoolean());
        Assert.True(metadata.GetProperty("SignatureValid").GetBoolean());
        Assert.Equal(service.Certificate.Thumbprint, metadata.GetProperty("signatureCertificates")[0].GetProperty("Thumbprint").GetString());
        Assert.Equal(Convert.ToBase64String(Data), metadata.GetProperty("PayloadBase64").GetString());
    }

    [Theory]
    [InlineData("data changed after signing")]
    [InlineData("signed by a certificate that is not trusted")]
    [InlineData("a trusted signature that holds other data")]
    public async Task SignatureThatDoesNotCoverTheDataWithATrustedCertificateIsReportedAsNotVerified(string fault)
    {
        var messageId = Guid.NewGuid().ToString("N");
        using var untrusted = ServiceFixture.CreateCertificate("CN=as2-untrusted");
        // Only the "not trusted" case signs with a throwaway certificate that is in no store; the
        // others sign with the trusted one.
        var signed = Encoding.ASCII.GetString(MIMEUtilities.Sign(Entity, fault.Contains("not trusted") ? untrusted : service.Certificate,
            new DetectedSignatureAlgo("sha-256"), NullLogger.Instance, out var contentType));
        if (fault.Contains("other data"))
        {
            // With detached set to false, Data is embedded in the signature, so it verifies by
            // itself but over Data and not over Entity, the part it is sent with.
            var attached = new SignedCms(new ContentInfo(Data), false);
            attached.ComputeSignature(new CmsSigner(service.Certificate));
            // The 13 is the length of "smime.p7s\r\n\r\n", so start points at the first base64
            // character of the signature part; the text from there up to the next CRLF is
            // replaced.
            var start = signed.IndexOf("smime.p7s\r\n\r\n") + 13;
            signed = signed[..start] + Convert.ToBase64String(attached.Encode()) + signed[signed.IndexOf("\r\n", start)..];
        }
        // Changing one letter keeps the length and the MIME structure but no longer matches the
        // signed digest.
        var tampered = Encoding.ASCII.GetBytes(fault.Contains("changed") ? signed.Replace("RECEIVE", "RECEIVF") : signed);

        using var response = await service.Client.SendAsync(As2Request(tampered, contentType, messageId));

        Assert.Contains("the message integrity was not verified successfully", await response.Content.ReadAsStringAsync());
        var metadata = Metadata(messageId);
        Assert.True(metadata.GetProperty("IsSigned").GetBoolean());
        Assert.False(metadata.GetProperty("SignatureValid").GetBoolean());
        // In all three cases no signing certificate is recorded.
        Assert.Empty(metadata.GetProperty("signatureCertificates").EnumerateArray());
    }

    [Fact]
    public async Task PlainEntityWithAReceiptDeliveryOptionIsStoredAndItsMdnPostedToThatUrl()
    {
        var messageId = Guid.NewGuid().ToString("N");

        // The receipt address is the service's own async endpoint, so the MDN it posts lands in
        // the AsyncMdn folder, while the synchronous answer is only an acknowledgement.
        using var response = await service.Client.SendAsync(As2Request(Entity, "application/edi-x12", messageId,
            header: "Receipt-Delivery-Option", value: ServiceFixture.ServiceUrl + "/api/AsyncMdnReceive"));

        Assert.Equal("Message received, async MDN sent", await response.Content.ReadAsStringAsync());
        var payload = Assert.Single(service.StoredFiles("Payloads"), f => f.Contains(messageId) && f.EndsWith("_po.x12"));
        Assert.Equal(Data, File.ReadAllBytes(payload));
        var mdn = Assert.Single(service.StoredFiles("AsyncMdn"), f => f.Contains(messageId));
        Assert.Contains($"Original-Message-ID: {messageId}", File.ReadAllText(mdn));
    }

    [Theory]
    [InlineData(null, "1", "data", "AS2-From header is required")]
    [InlineData("PARTNER-A", "", "data", "Message-Id header is required")]
    [InlineData("PARTNER-A", "1", "", "Request body is empty")]
    public async Task MissingHeaderOrEmptyBodyAnswers400(string? from, string messageId, string body, string error)
    {
        // Each row breaks one requirement (no AS2-From, Message-Id omitted because it is empty, or
        // an empty body), and the answer body must be exactly the error text.
        using var response = await service.Client.SendAsync(As2Request(Encoding.ASCII.GetBytes(body), "application/edi-x12", messageId, from));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task AsyncMdnIsStored()
    {
        var messageId = Guid.NewGuid().ToString("N");
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/AsyncMdnReceive") { Content = new StringContent("Disposition: processed") };
        request.Headers.Add("AS2-From", "PARTNER-B");
        request.Headers.Add("Message-Id", messageId);

        using var response = await service.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The MDN body is stored verbatim in a file named after its Message-Id.
        Assert.Equal("Disposition: processed", File.ReadAllText(Assert.Single(service.StoredFiles("AsyncMdn"), f => f.Contains(messageId))));
    }

    [Fact]
    public async Task AsyncMdnThatCannotBeStoredAnswers500WithoutTheErrorsDetails()
    {
        // The storage service makes its folders when it is first made
        service.Factory.Services.GetRequiredService<IStorageService>();
        // Renaming the folder away makes the write fail; the finally block puts it back so that
        // later tests in the collection can store async MDNs.
        var folder = Path.Combine(service.StorageRoot, "AsyncMdn");
        Directory.Move(folder, folder + ".off");
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/AsyncMdnReceive") { Content = new StringContent("Disposition: processed") };

            using var response = await service.Client.SendAsync(request);

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // Only a fixed message comes back, not the exception text.
            Assert.Equal("Error processing Async MDN", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            Directory.Move(folder + ".off", folder);
        }
    }
}
