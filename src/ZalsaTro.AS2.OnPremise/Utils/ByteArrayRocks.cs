namespace ZalsaTro.AS2.OnPremise.Utils
{
    /// <summary>
    /// Byte-level search, so MIME parts can be found in binary bodies without decoding them to text.
    /// </summary>
    public static class ByteArrayRocks
    {
        /// <summary>
        /// Returns the start index of every occurrence of candidate in self, in ascending order, or
        /// an empty array when there is none.
        /// </summary>
        public static int[] Locate(byte[] self, byte[] candidate)
        {
            var positions = new List<int>();
            int start = 0;
            int found;
            while ((found = self.AsSpan(start).IndexOf(candidate)) != -1)
            {
                positions.Add(start + found);
                start += found + 1;
            }

            return positions.ToArray();
        }
    }
}
