using System.Text;

namespace ZalsaTro.AS2.OnPremise.Utils
{
    /// <summary>
    /// The MIME line break, as text and as the bytes of the blank line that ends a header block.
    /// </summary>
    public static class LineBreak
    {
        public const string CRLF = "\r\n";

        public static readonly byte[] doubleLineBreakBytes = Encoding.ASCII.GetBytes(CRLF + CRLF);
    }
}
