/*
 * Tests /api/AS2Send, which takes a payload in the HTTP body and its instructions in request
 * headers, sends it as AS2 and reports on the MDN it gets back. Most tests point the send at the
 * service's own /api/AS2Receive, so one running service is sender and receiver and the tests can
 * inspect the stored payload and the MDN. To see how the MDN checks react to bad receipts, a small
 * web app on a free local port relays the message to the receiver and edits the MDN on its way
 * back. Authentication and header checks are tested with requests that fail before anything is
 * sent.
 */
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace ZalsaTro.AS2.Tests;

[Collection("service")]
public class SendTests(ServiceFixture service)
{
    private const string ReceiveUrl = ServiceFixture.ServiceUrl + "/api/AS2Receive";

    /// <summary>
    /// Each pair becomes a request header; this is also how the X-API-Key header reaches the API
    /// key filter.
    /// </summary>
    private Task<HttpResponseMessage> Send(string body, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/AS2Send") { Content = new StringContent(body) };
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }
        return service.Client.SendAsync(request);
    }

    /// <summary>
    /// The first row signs, encrypts with AES256 and asks for a signed MDN. The second row only
    /// compresses and encrypts with 3DES and asks for no signed MDN, and there the MIC is reported
    /// as not valid.
    /// </summary>
    [Theory]
    [InlineData("sha256", "AES256", "sha256", "True")]
    [InlineData(null, "3DES", null, "False")]
    public async Task CompressedEncryptedMessageIsDeliveredAndItsMdnChecked(string? signing, string encryption, string? signMdn, string micValid)
    {
        var messageId = Guid.NewGuid().ToString("N");
        (string Name, string? Value)[] headers = [("X-API-Key", ServiceFixture.ApiKey), ("uri", ReceiveUrl), ("from", "PARTNER-A"), ("to", "PARTNER-B"),
            ("messageId", messageId), ("filename", "send job.edi"), ("compressed", "true"), ("encryptionAlgorithm", encryption),
            ("recipientCertName", service.Certificate.Subject), ("signingAlgorithm", signing), ("signMdn", signMdn)];

        // Headers whose value is null are left out, so the service sees them as absent rather than
        // empty.
        using var response = await Send("UNB+UNOC:3+SEND'\r\nUNZ+1'", headers.Where(h => h.Value != null).Select(h => (h.Name, h.Value!)).ToArray());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("Disposition: automatic-action/MDN-sent-automatically; processed", await response.Content.ReadAsStringAsync());
        Assert.Equal(micValid, response.Headers.GetValues("mdn-mic-valid").Single());
        // A true mdn-signature-valid header must appear exactly when a signed MDN was asked for.
        Assert.Equal(signMdn != null, response.Headers.TryGetValues("mdn-signature-valid", out var signatureValid) && signatureValid.Single() == "True");
        // The filename "send job.edi" is stored as "_sendjob.edi", so the space is dropped from
        // the name on the way.
        var payload = Assert.Single(service.StoredFiles("Payloads"), f => f.Contains(messageId) && f.EndsWith("_sendjob.edi"));
        Assert.Equal("UNB+UNOC:3+SEND'\r\nUNZ+1'", File.ReadAllText(payload));
    }

    /// <summary>
    /// A partner that hands the message on to the service's own receiver, then changes the MDN
    /// that comes back, as a faulty line or partner would. The headers it gets go into received.
    /// </summary>
    private static async Task<WebApplication> StartTamperingPartner(string search, string replacement, Dictionary<string, string>? received = null)
    {
        // Port 0 lets the system pick a free port; partner.Urls holds the bound address once the
        // app has started.
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var partner = builder.Build();
        partner.MapPost("/", async (HttpContext context) =>
        {
            using var client = new HttpClient();
            // The request body is streamed through unchanged, so signatures and MICs over it stay
            // valid.
            var relay = new HttpRequestMessage(HttpMethod.Post, ReceiveUrl) { Content = new StreamContent(context.Request.Body) };
            foreach (var header in context.Request.Headers)
            {
                received?.Add(header.Key, header.Value.ToString());
                // Headers such as Content-Type cannot be set on the request itself and are placed
                // on the content instead.
                if (!relay.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray()))
                {
                    relay.Content.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
            }
            using var mdn = await client.SendAsync(relay);
            // The Content-Type is passed back with its boundary, so the sender can still split a
            // signed MDN.
            context.Response.ContentType = mdn.Content.Headers.ContentType!.ToString();
            // The edit is made on the MDN's text, so a search string that does not occur leaves
            // the MDN byte for byte as it was.
            await context.Response.WriteAsync((await mdn.Content.ReadAsStringAsync()).Replace(search, replacement));
        });
        await partner.StartAsync();
        return partner;
    }

    // Unchanged, with the MIC in another algorithm than the signature's; the MIC changed; the
    // MDN's text changed.
    [Theory]
    [InlineData("sha1", "\0", "", "True", "True")]
    [InlineData("sha256", "Received-Content-MIC: ", "Received-Content-MIC: A", "False", "False")]
    [InlineData("sha256", "has been received", "has been rejected", "True", "False")]
    public async Task MdnMicAndSignatureAreChecked(string signMdn, string search, string replacement, string micValid, string signatureValid)
    {
        // Adding "A" after "Received-Content-MIC: " changes the MIC value, which fails the MIC
        // check and, because signed text changed, the signature check as well. Changing only the
        // wording keeps the MIC but breaks the signature.
        await using var partner = await StartTamperingPartner(search, replacement);

        using var response = await Send("UNB+UNOC:3+MDN'", ("X-API-Key", ServiceFixture.ApiKey), ("uri", partner.Urls.Single()),
            ("from", "PARTNER-A"), ("to", "PARTNER-B"), ("signingAlgorithm", "sha256"), ("signMdn", signMdn));

        Assert.Equal(micValid, response.Headers.GetValues("mdn-mic-valid").Single());
        Assert.Equal(signatureValid, response.Headers.GetValues("mdn-signature-valid").Single());
    }

    [Fact]
    public async Task AsyncMdnIsAskedForAndPostedToTheGivenUrl()
    {
        var received = new Dictionary<string, string>();
        // Searching for a NUL character leaves the relayed MDN unchanged, and received collects
        // the headers the partner was sent.
        await using var partner = await StartTamperingPartner("\0", "", received);
        var messageId = Guid.NewGuid().ToString("N");

        using var response = await Send("UNB+UNOC:3+ASYNC'", ("X-API-Key", ServiceFixture.ApiKey), ("uri", partner.Urls.Single()), ("from", "PARTNER-A"),
            ("to", "PARTNER-B"), ("messageId", messageId), ("signingAlgorithm", "sha256"), ("asyncMdn", ServiceFixture.ServiceUrl + "/api/AsyncMdnReceive"));

        Assert.Equal("Message received, async MDN sent", await response.Content.ReadAsStringAsync());
        // The from header becomes Disposition-Notification-To, and asyncMdn becomes
        // Receipt-Delivery-Option.
        Assert.Equal("PARTNER-A", received["Disposition-Notification-To"]);
        Assert.Equal(ServiceFixture.ServiceUrl + "/api/AsyncMdnReceive", received["Receipt-Delivery-Option"]);
        Assert.Contains("Disposition: automatic-action/MDN-sent-automatically; processed",
            File.ReadAllText(Assert.Single(service.StoredFiles("AsyncMdn"), f => f.Contains(messageId))));
    }

    /// <summary>
    /// The disabled and expired keys are configured in ServiceFixture, and both get the same answer
    /// as an unknown key. The valid key passes the filter and then fails on the empty body with
    /// 400.
    /// </summary>
    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized, "API key is required")]
    [InlineData("wrong-key", HttpStatusCode.Unauthorized, "Invalid API key")]
    [InlineData(ServiceFixture.DisabledApiKey, HttpStatusCode.Unauthorized, "Invalid API key")]
    [InlineData(ServiceFixture.ExpiredApiKey, HttpStatusCode.Unauthorized, "Invalid API key")]
    [InlineData(ServiceFixture.ApiKey, HttpStatusCode.BadRequest, "Please commit AS2 payload as http body.")]
    public async Task ApiKeyFilterAdmitsOnlyAnEnabledKey(string? apiKey, HttpStatusCode status, string answer)
    {
        // The null row sends no key at all; the other rows pass the key as the apiKey query
        // parameter and send no body.
        using var response = apiKey == null ? await Send("") : await service.Client.PostAsync("/api/AS2Send?apiKey=" + apiKey, null);

        Assert.Equal(status, response.StatusCode);
        Assert.Contains(answer, await response.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("uri", "The given header was not found: uri")]
    [InlineData("from", "The given header was not found: from")]
    [InlineData("to", "The given header was not found: to")]
    [InlineData("encryptionAlgorithm", "Unknown encryption algorithm DES. Use AES256, 3DES or RC2.")]
    [InlineData("encryptionAlgorithm without recipientCertName", "The given header was not found: recipientCertName")]
    [InlineData("recipientCertName", "Failed to load recipient certificate: Public certificate 'CN=nobody' not found.")]
    public async Task MissingHeaderOrUnknownAlgorithmOrCertificateAnswers400(string header, string error)
    {
        (string Name, string Value)[] headers = [("X-API-Key", ServiceFixture.ApiKey), ("uri", ReceiveUrl), ("from", "PARTNER-A"), ("to", "PARTNER-B")];
        // Three rows add a header to the full set, and any other row removes the header it names.
        headers = header switch
        {
            "encryptionAlgorithm" => [.. headers, ("encryptionAlgorithm", "DES")],
            "encryptionAlgorithm without recipientCertName" => [.. headers, ("encryptionAlgorithm", "AES256")],
            "recipientCertName" => [.. headers, ("recipientCertName", "CN=nobody")],
            _ => headers.Where(h => h.Name != header).ToArray(),
        };

        using var response = await Send("data", headers);

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // StartsWith allows the error text to go on with detail.
        Assert.StartsWith(error, await response.Content.ReadAsStringAsync());
    }
}
