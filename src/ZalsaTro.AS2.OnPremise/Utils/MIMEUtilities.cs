/*
 * Static helpers that build and take apart MIME bodies for AS2: reading header values and
 * content-type parameters, spotting signed, encrypted, compressed or multipart types by substring,
 * splitting a part at its first blank line, and slicing parts between delimiters. The builders
 * follow one pattern. CreateMIMEHeader yields a header block ending in an empty line, MIMEBoundary
 * supplies a random boundary, and ConcatBytes joins the pieces in order. Sign combines these with
 * Encryption.Sign to produce a multipart/signed body and returns its outer Content-Type through an
 * out parameter. No state is kept between calls.
 */
using ZalsaTro.AS2.OnPremise.Crypto;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Encryption = ZalsaTro.AS2.OnPremise.Crypto.Encryption;

namespace ZalsaTro.AS2.OnPremise.Utils
{
    public class MIMEUtilities
    {
        /// <summary>
        /// Removes at most one LineBreak.CRLF pair from the start and one from the end, and keeps
        /// any further breaks. Only the first two characters of LineBreak.CRLF are compared, each
        /// narrowed to a byte. Arrays shorter than two bytes come back unchanged.
        /// </summary>
        public static byte[] StripLineBreaks(byte[] mimeMessage)
        {
            //strip any leading line breaks
            if (mimeMessage.Length >= 2)
            {
                if (mimeMessage[0] == (byte)LineBreak.CRLF[0] && mimeMessage[1] == (byte)LineBreak.CRLF[1])
                {
                    // Slicing makes a new array. The trailing check then runs on the shortened
                    // array, so an input that is exactly one CRLF ends up empty and skips that
                    // check.
                    mimeMessage = mimeMessage[2..];
                }
            }

            //strip any trailing line breaks
            if (mimeMessage.Length >= 2)
            {
                if (mimeMessage[^2] == (byte)LineBreak.CRLF[0] && mimeMessage[^1] == (byte)LineBreak.CRLF[1])
                {
                    mimeMessage = mimeMessage[..^2];
                }
            }
            return mimeMessage;
        }

        /// <summary>
        /// Gets the value of a header field from a mime header
        /// </summary>
        /// <param name="mimeHeader"></param>
        /// <param name="headerName"></param>
        /// <returns></returns>
        public static string GetValueFromHeader(string mimeHeader, string headerName)
        {
            // Each line is checked on its own, so a folded continuation line is not joined to its
            // header.
            string[] headerLines = mimeHeader.Split(LineBreak.CRLF, StringSplitOptions.None);

            foreach (string headerLine in headerLines)
            {
                // This is a prefix match, so the name "Content" also matches a Content-Type line,
                // and the first matching line with text after its colon wins. For the line
                // "Message-ID: <a@b>" and the name "message-id", the result is "<a@b>".
                if (headerLine.StartsWith(headerName, StringComparison.InvariantCultureIgnoreCase))
                {
                    int delimiterIndex = headerLine.IndexOf(':');

                    // A matching line whose colon is missing or is its last character is skipped,
                    // and the search goes on; null means nothing matched.
                    if (delimiterIndex != -1 && delimiterIndex + 1 < headerLine.Length)
                    {
                        return headerLine[(delimiterIndex + 1)..].Trim();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive substring test for pkcs7-signature anywhere in the text; the byte
        /// overloads decode UTF-8 first.
        /// </summary>
        public static bool IsSignature(byte[] contentType)
        {
            return Encoding.UTF8.GetString(contentType).Contains("PKCS7-SIGNATURE", StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsSignature(string contentTypeString)
        {
            return contentTypeString.Contains("PKCS7-SIGNATURE", StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsCompressed(byte[] contentType)
        {
            return Encoding.UTF8.GetString(contentType).Contains("COMPRESSED-DATA", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A type such as application/pkcs7-mime; smime-type=compressed-data also contains
        /// PKCS7-MIME, so this returns true for compressed data as well.
        /// </summary>
        public static bool IsEncrypted(byte[] contentType)
        {
            return Encoding.UTF8.GetString(contentType).Contains("PKCS7-MIME", StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsEncrypted(string contentTypeString)
        {
            return contentTypeString.Contains("PKCS7-MIME", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// True for any multipart subtype, multipart/signed included.
        /// </summary>
        public static bool IsMultipart(byte[] contentType)
        {
            return Encoding.UTF8.GetString(contentType).Contains("MULTIPART", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Tries the quoted form key="value" first, then an unquoted value running to the next
        /// semicolon or the end of the string. Null input gives an empty string, and an absent key
        /// gives null. ParseKeyValue searches an upper-cased copy, so the key must be upper case:
        /// with key BOUNDARY, multipart/signed; boundary="ab" yields ab, while key boundary yields
        /// null.
        /// </summary>
        public static string GetValueFromContentType(string contentType, string key, string separator = "=")
        {
            string result = string.Empty;

            if (contentType == null || key == null)
            {
                return result;
            }

            result = ParseKeyValue(contentType, key + separator + "\"", "\"");

            if (result == null)
            {
                // try unquoted value up to first semicolon
                result = ParseKeyValue(contentType, key + separator, ";");
            }

            return result;
        }

        /// <summary>
        /// Finds start in the upper-cased copy and then applies those indices to the original
        /// string, so the value keeps its case. The value runs from just after start to the next
        /// end marker, or to the end of the string, and is not trimmed.
        /// </summary>
        private static string ParseKeyValue(string contentType, string start, string end)
        {
            string contentTypeUpperCase = contentType.ToUpperInvariant();

            if (contentTypeUpperCase.IndexOf(start) == -1)
            {
                return null;
            }

            int startIndex = contentTypeUpperCase.IndexOf(start) + start.Length;
            int endIndex = contentTypeUpperCase.IndexOf(end, startIndex);

            if (endIndex == -1)
            {
                endIndex = contentTypeUpperCase.Length;
            }

            int length = endIndex - startIndex;
            return contentType.Substring(startIndex, length);
        }

        /// <summary>
        /// Creates a new MIME boundary
        /// </summary>
        /// <returns></returns>
        public static string MIMEBoundary()
        {
            // An underscore, the GUID as 32 hex digits without dashes, and another underscore: 34
            // characters, new on each call.
            return "_" + Guid.NewGuid().ToString("N") + "_";
        }

        /// <summary>
        /// Creates a new MIME header
        /// </summary>
        /// <param name="sContentType"></param>
        /// <param name="sEncoding"></param>
        /// <param name="sDisposition"></param>
        /// <returns></returns>
        public static string CreateMIMEHeader(string sContentType, string sEncoding, string sDisposition)
        {
            // The Content-Type: prefix test is case-sensitive and runs after leading whitespace is
            // trimmed. The encoding and disposition lines appear only when non-empty, and the
            // final CRLF leaves the empty line that ends the header. For ("text/plain", "binary",
            // null) the result is Content-Type: text/plain CRLF Content-Transfer-Encoding: binary
            // CRLF CRLF.
            string s = "";
            sContentType = sContentType.TrimStart();

            if (!sContentType.StartsWith("Content-Type:"))
            {
                s = "Content-Type: " + sContentType + LineBreak.CRLF;
            }
            else
            {
                s = sContentType + LineBreak.CRLF;
            }

            if (!string.IsNullOrEmpty(sEncoding))
            {
                s = s + "Content-Transfer-Encoding: " + sEncoding + LineBreak.CRLF;
            }

            if (!string.IsNullOrEmpty(sDisposition))
            {
                s = s + "Content-Disposition: " + sDisposition + LineBreak.CRLF;
            }

            s += LineBreak.CRLF;
            return s;
        }

        public static byte[] ConcatBytes(params byte[][] arBytes)
        {
            // Sums all lengths first so that one buffer of exact size is allocated, then copies
            // the arrays in argument order. No arguments give an empty array, and a null element
            // throws.
            long iLength = 0;
            long index = 0;

            foreach (byte[] bWrite in arBytes)
            {
                iLength += bWrite.Length;
            }

            byte[] buffer = new byte[iLength];

            foreach (byte[] bWrite in arBytes)
            {
                bWrite.CopyTo(buffer, index);
                index += bWrite.Length;
            }

            return buffer;
        }

        public static byte[] CreateMessage(string contentType, string sEncoding, string sDisposition, params byte[][] abMessageParts)
        {
            // Same as the overload below, with the header length discarded.
            return CreateMessage(contentType, sEncoding, sDisposition, out _, abMessageParts);
        }

        public static byte[] CreateMessage(string sContentType, string sEncoding, string sDisposition, out int iHeaderLength, params byte[][] abMessageParts)
        {
            long iLength = 0, index = 0;

            // A single part gets the header directly in front of it, with no boundary and the
            // content type unchanged. Any other count, zero included, takes the multipart path.
            if (abMessageParts.Length == 1)
            {
                byte[] bDataHeader = Encoding.UTF8.GetBytes(CreateMIMEHeader(sContentType, sEncoding, sDisposition));
                iHeaderLength = bDataHeader.Length;
                return MIMEUtilities.ConcatBytes(bDataHeader, abMessageParts[0]);
            }

            string sBoundary = MIMEBoundary();

            // The boundary is added as a quoted parameter, so the caller passes only the media
            // type, such as multipart/mixed.
            byte[] bDataContentTypeHeader = Encoding.UTF8.GetBytes(CreateMIMEHeader(sContentType + "; boundary=\"" + sBoundary + "\"", sEncoding, sDisposition));

            // Each part is preceded by CRLF --boundary CRLF, and the body closes with CRLF
            // --boundary-- CRLF. The parts must carry their own headers. With the 34-character
            // boundary these delimiters are 40 and 42 bytes long.
            byte[] bDataBoundary = Encoding.UTF8.GetBytes(("\r\n" + "--" + sBoundary + "\r\n"));
            byte[] bFinalBoundary = Encoding.UTF8.GetBytes("\r\n" + "--" + sBoundary + "--\r\n");

            // Only the outer header's byte count is reported, which tells callers where the body
            // starts.
            iHeaderLength = bDataContentTypeHeader.Length;

            foreach (byte[] bWrite in abMessageParts)
            {
                iLength += bWrite.Length;
            }

            // Exact size: two parts of 10 and 20 bytes give header + 30 + 2 × 40 + 42 bytes.
            iLength += iHeaderLength +
                       (bDataBoundary.Length * abMessageParts.Length) +
                       bFinalBoundary.Length;

            byte[] bData = new byte[iLength];

            //Copy header
            bDataContentTypeHeader.CopyTo(bData, 0);
            index = bDataContentTypeHeader.Length;

            //Actual Data
            foreach (byte[] bWrite in abMessageParts)
            {
                bDataBoundary.CopyTo(bData, index);
                index += bDataBoundary.Length;

                bWrite.CopyTo(bData, index);
                index += bWrite.Length;
            }

            //Copy Final Boundary
            bFinalBoundary.CopyTo(bData, index);
            return bData;
        }

        public static byte[] GetHeaderBytes(byte[] messagePart)
        {
            // Uses the first offset Locate reports for the double line break and returns
            // everything before it, without the delimiter. Returns null when the delimiter is
            // absent.
            byte[] delimiterBytes = LineBreak.doubleLineBreakBytes;
            int[] iPos = ByteArrayRocks.Locate(messagePart, delimiterBytes);

            if (iPos.Length == 0)
            {
                return null;
            }

            // first iPos element contains headers
            int headerStart = 0;
            int headerLength = iPos[0] - headerStart;  // exclude delimiter
            byte[] headers = new byte[headerLength];
            Buffer.BlockCopy(messagePart, headerStart, headers, 0, headerLength);

            return headers;
        }

        /// <summary>
        /// Returns everything after the first double line break up to the end, so later blank lines
        /// stay in the body. A delimiter at the very end yields an empty array, not null.
        /// </summary>
        public static byte[] GetBodyBytes(byte[] messagePart)
        {
            byte[] delimiterBytes = LineBreak.doubleLineBreakBytes;
            int[] iPos = ByteArrayRocks.Locate(messagePart, delimiterBytes);

            if (iPos.Length == 0)
            {
                return null;
            }

            // first iPos element contains headers, body after
            int bodyStart = iPos[0] + delimiterBytes.Length;  // skip over delimiter itself
            int bodyLength = messagePart.Length - bodyStart;
            byte[] body = new byte[bodyLength];
            Buffer.BlockCopy(messagePart, bodyStart, body, 0, bodyLength);

            return body;
        }

        /// <summary>
        /// index is the zero-based occurrence of delimiter to start after. Returns null when the
        /// delimiter is absent, when index is out of range, or when the slice would be empty.
        /// </summary>
        public static byte[] GetMessagePartBytes(byte[] body, string delimiter, int index)
        {
            byte[] delimiterBytes = Encoding.UTF8.GetBytes(delimiter);
            int[] iPos = ByteArrayRocks.Locate(body, delimiterBytes);

            if (iPos.Length == 0)
            {
                return null;
            }

            // With delimiter --B and body --Baa--Bbb (10 bytes), the matches are at 0 and 5: index
            // 0 gives aa (3 to 5), index 1 gives bb (8 to the end), and index 2 gives null. The
            // slice keeps whatever lies between the delimiters, such as CRLFs and part headers.
            int iPart1 = index;
            int iPart2 = (index + 1);

            // Check if our index exists in the positions array
            if (iPart1 >= iPos.Length)
            {
                return null; // Index out of range
            }

            // Start of content after first delimiter
            int contentStart = iPos[iPart1] + delimiterBytes.Length;

            // End of content (before second delimiter or end of body)
            int contentEnd = (iPart2 >= iPos.Length) ? body.Length : iPos[iPart2];

            int contentLength = contentEnd - contentStart;

            // Make sure we have content
            if (contentLength <= 0)
            {
                return null;
            }

            byte[] contentData = new byte[contentLength];
            Buffer.BlockCopy(body, contentStart, contentData, 0, contentLength);

            return contentData;
        }

        public static string CleanLineBreaks(string signature)
        {
            // Removes every CR and LF anywhere in the text, unlike StripLineBreaks, which trims
            // only one CRLF at each end.
            return signature.Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Any transfer encoding containing BASE64, in any case, is treated as base64 text and
        /// decoded after line breaks are removed; malformed text makes Convert.FromBase64String
        /// throw FormatException. Otherwise the raw bytes are used, with one CRLF trimmed at each
        /// end.
        /// </summary>
        public static byte[] GetSignatureBytes(MimeMessage signatureMimeMessage, ILogger log)
        {
            // info on content transfer encoding is in 
            // https://tools.ietf.org/html/rfc5751#section-3.4.1

            if (signatureMimeMessage.ContentTransferEncoding != null && signatureMimeMessage.ContentTransferEncoding.Contains("BASE64", StringComparison.InvariantCultureIgnoreCase))
            {
                log.LogInformation("BASE64 encoded signature");
                return Convert.FromBase64String(CleanLineBreaks(signatureMimeMessage.Content));
            }
            else
            {
                log.LogInformation("Binary signature");
                return StripLineBreaks(signatureMimeMessage.ContentBytes);
            }
        }

        /// <summary>
        /// Returns only the multipart body. The outer Content-Type, holding micalg from
        /// algorithm.label and the new boundary, comes back through sContentType and has to travel
        /// with the bytes, because the body itself never states the boundary.
        /// </summary>
        public static byte[] Sign(byte[] arMessage, System.Security.Cryptography.X509Certificates.X509Certificate2 signingCert, DetectedSignatureAlgo algorithm, ILogger log, out string sContentType)
        {
            string sBoundary = MIMEBoundary();
            sContentType = "multipart/signed; protocol=\"application/pkcs7-signature\"; micalg=\"" + algorithm.label + "\"; boundary=\"" + sBoundary + "\"";

            byte[] preambleMimePart = Encoding.UTF8.GetBytes(("\r\n" + "--" + sBoundary + "\r\n"));
            byte[] arPart1, arContent, arClear;

            // The incoming message may not be MIME-compliant, so we need to ensure it has a proper MIME header
            if (ContainsCompressedData(arMessage) || !ContainsMimeHeaders(arMessage))
            {
                // Data that looks zlib-compressed, or lacks Content-Type: in its first 200 bytes,
                // is wrapped in a generated header: pkcs7-mime compressed-data in the first case
                // and application/octet-stream otherwise. Data that already has headers is used as
                // given.
                string header;
                if (ContainsCompressedData(arMessage))
                {
                    header = MIMEUtilities.CreateMIMEHeader("application/pkcs7-mime; smime-type=compressed-data; name=\"smime.p7z\"", "binary", "attachment; filename=\"smime.p7z\"");
                }
                else
                {
                    header = MIMEUtilities.CreateMIMEHeader("application/octet-stream", "binary", "attachment");
                }

                byte[] bContentTypeHeader = Encoding.UTF8.GetBytes(header);
                arPart1 = MIMEUtilities.ConcatBytes(bContentTypeHeader, arMessage);
                // The signature covers exactly the bytes placed as the first part, generated
                // header included.
                arContent = arPart1;
            }
            else
            {
                arPart1 = arMessage;
                arContent = arMessage;
            }

            //Part 2: Signed
            byte[] bContentTypeSignHeader = Encoding.UTF8.GetBytes(MIMEUtilities.CreateMIMEHeader("application/pkcs7-signature; name=\"smime.p7s\"",
            "base64",
            "attachment; filename=smime.p7s"));

            // The signature is one unbroken base64 line followed by two CRLFs, which is why the
            // closing boundary below starts without a CRLF of its own.
            string sSignedData = System.Convert.ToBase64String(Encryption.Sign(arContent, signingCert, algorithm.supportedSignatureAlgo)) + "\r\n\r\n";
            byte[] baSignedDataBytes = Encoding.UTF8.GetBytes(sSignedData);

            byte[] arFinalBoundary = Encoding.UTF8.GetBytes("--" + sBoundary + "--\r\n");

            // Layout: CRLF --boundary CRLF, first part, CRLF --boundary CRLF, signature header,
            // signature, then --boundary-- CRLF.
            return ConcatBytes(
                preambleMimePart,
                arPart1,
                preambleMimePart,
                bContentTypeSignHeader,
                baSignedDataBytes,
                arFinalBoundary);
        }

        /// <summary>
        /// Simple check for compressed data based on zLib header signatures
        /// </summary>
        private static bool ContainsCompressedData(byte[] data)
        {
            // Looks for byte 0x78 followed by 0xDA, 0x9C or 0x01, the common zlib header pairs, at
            // any offset in the first 100 bytes. The bound data.Length - 1 keeps data[i + 1] in
            // range. Inputs under 10 bytes are never treated as compressed.
            if (data.Length < 10)
                return false;

            // Check for zLib header signatures in the first 100 bytes
            for (int i = 0; i < Math.Min(100, data.Length - 1); i++)
            {
                if (data[i] == 0x78 && (data[i + 1] == 0xDA || data[i + 1] == 0x9C || data[i + 1] == 0x01))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check if data contains MIME headers by looking for "Content-Type:"
        /// </summary>
        public static bool ContainsMimeHeaders(byte[] data)
        {
            // Inputs under 20 bytes count as having no headers. Otherwise at most the first 200
            // bytes are decoded as UTF-8 and searched for Content-Type: at any position, ignoring
            // case.
            if (data.Length < 20)
                return false;

            string firstPart = System.Text.Encoding.UTF8.GetString(data.Take(Math.Min(200, data.Length)).ToArray());
            return firstPart.Contains("Content-Type:", StringComparison.OrdinalIgnoreCase);
        }
    }
}
