namespace PummelPartyMcp.Core
{
    /// <summary>
    /// A .pfab starts with the 8-byte Header: the length-prefixed identifier "PMH" followed by the
    /// bytes 1, 0, 0, 0. CheckBytes tests for that header and for the minimum length.
    /// </summary>
    public static class PfabFormat
    {
        /// <summary>
        /// The leading 3 is the length of "PMH"; the four bytes after it complete the 8-byte
        /// header.
        /// </summary>
        public static readonly byte[] Header = { 3, (byte)'P', (byte)'M', (byte)'H', 1, 0, 0, 0 };

        public const int MinLength = 17;

        public const string Identifier = "PMH";

        /// <summary>null when the bytes start with the PMH header and are long enough, otherwise the reason they are not.</summary>
        public static string CheckBytes(byte[] b)
        {
            if (b == null || b.Length == 0)
                return "the file is empty";
            if (b.Length < Header.Length)
                return string.Format("the file is only {0} byte(s) long (shorter than the header)", b.Length);
            for (int i = 0; i < Header.Length; i++)
                if (b[i] != Header[i])
                    return "the file does not start with the PMH 1.0 header";
            if (b.Length < MinLength)
                return string.Format("the file is only {0} byte(s) long (a prefab hierarchy needs at least {1})",
                    b.Length, MinLength);
            return null;
        }

        /// <summary>
        /// File offset of the root object's active flag, or -1 when the bytes do not have the expected
        /// layout: after the header a 7-bit-encoded length follows, then that many bytes, then the flag.
        /// </summary>
        public static int RootActiveOffset(byte[] b)
        {
            // Example: a byte 0x05 at offset 8 gives length 5 and a flag offset of 9 + 5 = 14. The
            // bytes 0x81 0x01 give 1 + (1 << 7) = 129 and an offset of 10 + 129 = 139.
            if (b == null || b.Length < Header.Length + 1)
                return -1;
            int pos = Header.Length;
            int len = 0;
            int shift = 0;
            // At most five length bytes are read; a fifth byte that still has its high bit set
            // yields -1.
            for (int k = 0; k < 5; k++)
            {
                if (pos >= b.Length)
                    return -1;
                byte x = b[pos++];
                len |= (x & 0x7F) << shift;
                if ((x & 0x80) == 0)
                {
                    // A length that overflowed to a negative value is not the layout.
                    int offset = pos + len;
                    return len >= 0 && offset < b.Length ? offset : -1;
                }
                shift += 7;
            }
            return -1;
        }

        /// <summary>
        /// True when `a` and `b` are the same length and differ at most at the root object's active-flag
        /// byte (located in `a` per RootActiveOffset).
        /// </summary>
        public static bool SameApartFromRootActive(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
                return false;
            // When `a` has no readable flag offset this is -1, and then every byte must match.
            int flag = RootActiveOffset(a);
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i] && i != flag)
                    return false;
            return true;
        }
    }
}
