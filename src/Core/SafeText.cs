using System.Globalization;
using System.Text;

namespace PummelPartyMcp.Core
{
    public static class SafeText
    {
        /// <summary>Length cap for identifiers quoted back in messages (method names, mod ids) from untrusted callers.</summary>
        public const int MaxNameLength = 80;

        /// <summary>Caps <paramref name="s"/> at <paramref name="max"/> chars, escapes control characters, and marks null.
        /// For untrusted input that is echoed back in messages.</summary>
        public static string Name(string s, int max = MaxNameLength) =>
            s == null ? "null" : Escape(s.Length <= max ? s : s.Substring(0, max) + "...");

        public static string Escape(string s)
        {
            if (s == null) return null;
            bool clean = true;
            foreach (char c in s)
            {
                if (c < 0x20 || c == 0x7f) { clean = false; break; }
            }
            if (clean) return s;
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
