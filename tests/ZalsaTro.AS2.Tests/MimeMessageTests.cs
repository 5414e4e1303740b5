/*
 * Exercises MimeMessage parsing on three bodies built in memory: a multipart/signed body split on
 * its boundary, enveloped data encrypted to a fresh certificate and decrypted back, and compressed
 * data made by CompressionUtilities. Each test checks that the inner entity comes back with its
 * headers parsed and its body intact.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZalsaTro.AS2.OnPremise.Crypto;
using ZalsaTro.AS2.OnPremise.Utils;

namespace ZalsaTro.AS2.Tests;

public class MimeMessageTests
{
    /// <summary>
    /// The body ends with a blank line, and the tests expect it to stay in Content, so nothing
    /// trims line breaks at the end of a body.
    /// </summary>
    private const string Entity = "Content-Type: application/edi-x12\r\nContent-Disposition: attachment; filename=\"po.x12\"\r\n\r\nISA*00\r\n\r\n";

    private static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

    [Fact]
    public void MultipartIsSplitIntoPartsThatKeepExactlyTheSignedBytes()
    {
        // The preamble before the first delimiter is skipped, and the CRLF before each later
        // delimiter belongs to that delimiter, so the first part must come back as exactly Entity.
        var body = "preamble\r\n--B1\r\n" + Entity + "\r\n--B1\r\n" +
            "Content-Type: application/pkcs7-signature\r\nContent-Transfer-Encoding: base64\r\n\r\nAAEC\r\n--B1--\r\n";

        var message = new MimeMessage(Bytes("multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=sha-256; boundary=\"B1\""), Bytes(body), NullLogger.Instance);

        Assert.True(message.IsMultipart);
        Assert.Equal("sha-256", message.SignatureAlgo);
        Assert.Equal(2, message.MessageParts.Count);
        var data = message.MessageParts[0];
        Assert.Equal(Entity, Encoding.ASCII.GetString(data.MimeMessageBytes));
        Assert.Equal("ISA*00\r\n\r\n", data.Content);
        Assert.Equal("po.x12", data.FileName);
        Assert.False(data.IsSignature);
        var signature = message.MessageParts[1];
        Assert.True(signature.IsSignature);
        // AAEC is the base64 of the bytes 0, 1 and 2, so this checks that the signature part's
        // body is base64-decoded.
        Assert.Equal(new byte[] { 0, 1, 2 }, MIMEUtilities.GetSignatureBytes(signature, NullLogger.Instance));
    }

    [Fact]
    public void EnvelopedDataIsDecryptedIntoTheEntityItHolds()
    {
        using var certificate = ServiceFixture.CreateCertificate("CN=as2-decrypt");
        var enveloped = Encryption.Encrypt(Bytes(Entity), certificate, "2.16.840.1.101.3.4.1.42");

        var message = new MimeMessage(Bytes("application/pkcs7-mime; smime-type=enveloped-data; name=\"smime.p7m\""), enveloped, NullLogger.Instance, new X509Certificate2Collection(certificate));

        Assert.True(message.IsEncrypted);
        var entity = Assert.Single(message.MessageParts);
        Assert.Equal("application/edi-x12", entity.ContentType);
        Assert.Equal("ISA*00\r\n\r\n", entity.Content);
    }

    [Fact]
    public void CompressedDataIsDecompressedIntoTheEntityItHolds()
    {
        var compressed = CompressionUtilities.CompressMessage(Bytes(Entity));

        // The collection is empty but not null, yet the compressed branch comes first and
        // IsEncrypted excludes compressed content, so no decryption is tried.
        var message = new MimeMessage(Bytes("application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\""), compressed, NullLogger.Instance, new X509Certificate2Collection());

        Assert.True(message.IsCompressed);
        Assert.False(message.IsEncrypted);
        var entity = Assert.Single(message.MessageParts);
        // FromEntity sets MimeMessageBytes to the whole decompressed entity, headers included.
        Assert.Equal(Entity, Encoding.ASCII.GetString(entity.MimeMessageBytes));
        Assert.Equal("po.x12", entity.FileName);
    }
}
