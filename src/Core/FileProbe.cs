namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Plain data holder. Links defaults to -1, and every other field starts false or null.
    /// </summary>
    public sealed class FileProbe
    {
        public bool Exists;
        public bool IsDirectory;
        public bool IsReparsePoint;
        /// <summary>Hard-link count of a file; -1 where it cannot be determined.</summary>
        public int Links = -1;
        public string Error;
    }
}
