namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The test-mod name rule: write tools act only on mods whose name (and folder name) starts with
    /// <see cref="Prefix"/>. The rest may hold only ASCII letters, digits, '_' and '-', so a valid
    /// name is also a safe folder name on every system.
    /// </summary>
    public static class TestModName
    {
        private const string Prefix = "MCP_";

        private const int MaxLength = 64;

        public static bool IsValid(string name)
        {
            return Validate(name) == null;
        }

        /// <returns>Null when the name is a test-mod name, otherwise the reason, worded to follow
        /// "... is not a test-mod name: it ".</returns>
        public static string Validate(string name)
        {
            if (string.IsNullOrEmpty(name)) return "is empty";
            if (!name.StartsWith(Prefix, System.StringComparison.Ordinal))
                return "does not start with " + Prefix + " (case-sensitive)";
            if (name.Length == Prefix.Length) return "has nothing after " + Prefix;
            if (name.Length > MaxLength) return "is longer than " + MaxLength + " characters";
            foreach (char c in name)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                if (!ok)
                    return "contains '" + c + "' (only letters A-Z and a-z, digits, '_' and '-' are allowed)";
            }
            return null;
        }
    }
}
