/*
 * Wraps a payload in CMS CompressedData and unwraps it again. CompressMessage deflates the bytes
 * with zlib into memory, then writes the DER nesting ContentInfo, [0], CompressedData,
 * EncapsulatedContentInfo, [0], OCTET STRING around them. DecompressMessage walks the same nesting
 * with a reader and inflates the octet string it finds at the bottom, so bytes compressed here
 * come back unchanged.
 */
using System.Formats.Asn1;
using System.IO.Compression;

namespace ZalsaTro.AS2.OnPremise.Utils
{
    /// <summary>
    /// CMS CompressedData (RFC 3274) with zlib, as AS2 uses it (RFC 5402): a ContentInfo of type
    /// id-ct-compressedData holding version 0, id-alg-zlibCompress and the zlib stream as id-data
    /// eContent.
    /// </summary>
    public static class CompressionUtilities
    {
        private const string CompressedDataOid = "1.2.840.113549.1.9.16.1.9";
        private const string ZlibCompressOid = "1.2.840.113549.1.9.16.3.8";
        private const string DataOid = "1.2.840.113549.1.7.1";
        /// <summary>
        /// A constructed [0] context tag; it serves both the ContentInfo content and the eContent
        /// wrapper, which the CMS structures tag the same way.
        /// </summary>
        private static readonly Asn1Tag ExplicitContent = new Asn1Tag(TagClass.ContextSpecific, 0, true);

        public static byte[] CompressMessage(byte[] message)
        {
            using var compressed = new MemoryStream();
            // The zlib stream is disposed before compressed.ToArray() is read, because disposing
            // flushes the last deflate block and the checksum trailer. MemoryStream.ToArray still
            // works after the zlib stream has closed it.
            using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal))
            {
                zlib.Write(message);
            }

            var writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(CompressedDataOid);
                // The explicit [0] tag and the CompressedData SEQUENCE are pushed together and
                // close in reverse order when this block ends.
                using (writer.PushSequence(ExplicitContent))
                using (writer.PushSequence())
                {
                    writer.WriteInteger(0);
                    // The compression AlgorithmIdentifier holds only the OID, with no parameters.
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(ZlibCompressOid);
                    }
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(DataOid);
                        using (writer.PushSequence(ExplicitContent))
                        {
                            writer.WriteOctetString(compressed.ToArray());
                        }
                    }
                }
            }
            return writer.Encode();
        }

        /// <summary>
        /// Reads BER as well as DER, so eContent that a partner sends in constructed pieces is
        /// joined before it is inflated.
        /// </summary>
        public static byte[] DecompressMessage(byte[] compressedMessage)
        {
            // Each Read call checks the tag at the reader's position and throws on a mismatch. The
            // OIDs, version and algorithm are read only to move past them; their values are not
            // compared.
            var contentInfo = new AsnReader(compressedMessage, AsnEncodingRules.BER).ReadSequence();
            contentInfo.ReadObjectIdentifier();
            var compressedData = contentInfo.ReadSequence(ExplicitContent).ReadSequence();
            compressedData.ReadInteger();
            compressedData.ReadSequence();
            var encapsulatedContentInfo = compressedData.ReadSequence();
            encapsulatedContentInfo.ReadObjectIdentifier();
            var content = encapsulatedContentInfo.ReadSequence(ExplicitContent).ReadOctetString();

            // The octet string holds the whole zlib stream, header and trailer included, which is
            // what ZLibStream expects.
            using var zlib = new ZLibStream(new MemoryStream(content), CompressionMode.Decompress);
            using var decompressed = new MemoryStream();
            zlib.CopyTo(decompressed);
            return decompressed.ToArray();
        }
    }
}
