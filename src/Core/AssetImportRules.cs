/*
 * Checks a user's file and copies it into a mod's Assets folder, and can undo that copy.
 * CheckSource turns the path text, extension, size and content read from the file's own header
 * into an ImportSource. ChooseFree picks a free name under Textures, Props or Audio. CopyIntoMod
 * writes with CreateNew, hashes and re-checks the copy, and returns a Created record. Rollback
 * later uses that record, including the .pmeta state captured by BeforeMetaStep, to delete only
 * what the import made. The audio header readers turn an out-of-range read into a null duration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PummelPartyMcp.Core
{
    /// <summary>What an imported file becomes in the mod: a texture, a prop's mesh or an audio clip.</summary>
    public enum AssetImportKind
    {
        Texture,
        Mesh,
        Audio,
    }

    /// <summary>
    /// The file rules of the asset tools: source paths and asset names, the checks a source must pass
    /// under the current limits (size, image sides, OBJ line counts, audio duration from the file's own
    /// header), a free destination under Assets with " (n)" appended, the verified copy and its rollback.
    /// </summary>
    public static class AssetImportRules
    {
        /// <summary>
        /// Applies to user names and to generated stems: DeriveStem cuts to it, and ChooseFree
        /// shortens the stem so that stem plus " (n)" still fits.
        /// </summary>
        internal const int MaxNameLength = 64;
        internal const int MaxTextureSide = 8192;
        internal const int MaxObjVertexLines = 500000;
        internal const int MaxObjFaceLines = 1000000;
        /// <summary>
        /// Highest n that ChooseFree tries in a " (n)" suffix; past it, the import fails with
        /// ALREADY_EXISTS.
        /// </summary>
        internal const int MaxNumberedDuplicates = 20;

        /// <summary>Lower case, with the dot.</summary>
        public static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".obj", ".wav", ".mp3", ".ogg" };

        /// <summary>What one import made on disk, for the journal, the reply and a rollback.</summary>
        public sealed class Created
        {
            /// <summary>
            /// Where the copy went; a null Destination makes Rollback do nothing.
            /// </summary>
            public ImportDestination Destination;
            /// <summary>True when this call created Destination.FullPath (a rollback may delete it).</summary>
            public bool FileCreated;
            /// <summary>Lower-case hex SHA-256 of the copy.</summary>
            public string Sha256;
            /// <summary>
            /// Stays false until BeforeMetaStep runs, and false makes Rollback delete the .pmeta.
            /// BeforeMetaStep must therefore run before the game writes one, or an earlier .pmeta
            /// would be treated as new.
            /// </summary>
            public bool MetaExistedBefore;
            /// <summary>
            /// Length of the verified copy, which equals the checked source's length.
            /// </summary>
            public long Bytes;

            /// <summary>Called right before the game writes the .pmeta.</summary>
            public void BeforeMetaStep()
            {
                // Captured before the write, so Rollback can tell a .pmeta this import made from
                // one that was already there.
                MetaExistedBefore = File.Exists(Destination.MetaPath);
            }
        }

        /// <summary>What a rollback deleted (file names) and what it could not.</summary>
        public sealed class RollbackReport
        {
            public List<string> Deleted = new List<string>();
            public List<string> Problems = new List<string>();
        }

        // ---------- names and paths ----------

        /// <summary>null when the text is an absolute local path, otherwise the reason it is refused.</summary>
        public static string CheckSourcePathText(string path)
        {
            // The checks run in order and the first failure gives the reason; blank text stops
            // here, so path[0] below is never read on an empty string.
            if (string.IsNullOrWhiteSpace(path))
                return "'path' is empty";
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.IndexOf('\0') >= 0)
                return "'path' contains characters that are not allowed in a path";
            // Two leading separators of either kind are refused even though such paths are
            // absolute.
            if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                return "'path' is a UNC, network or device path; only absolute local paths (X:\\...) are accepted";
            // Only a letter, a colon and a separator count: "C:\a.png" passes, while "C:a.png" is
            // drive-relative and falls through to the refusal.
            bool drive = path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
            // A leading '/' is accepted only where '/' is the platform's separator, so on Windows
            // "/tmp/a.png" is refused.
            bool posix = Path.DirectorySeparatorChar == '/' && path[0] == '/';
            if (!drive && !posix)
                return "'path' must be an absolute local path (X:\\...); relative paths are refused";
            return null;
        }

        /// <summary>
        /// null when the name is usable for an asset (and its file), otherwise a phrase that reads
        /// after "'name' " (e.g. "is longer than 64 characters").
        /// </summary>
        public static string ValidateName(string name)
        {
            // Each reason is read after "'name' ", so it starts with a verb.
            if (name == null)
                return "is missing";
            if (name.Trim().Length == 0)
                return "is empty";
            // Length is measured before trimming, so leading and trailing spaces count toward the
            // 64.
            if (name.Length > MaxNameLength)
                return "is longer than " + MaxNameLength + " characters";
            foreach (char c in name)
                if (!IsNameChar(c))
                    return "contains '" + c + "'; only A-Z a-z 0-9 space _ . ( ) - are allowed";
            // "." and ".." use only allowed characters, so an all-dot name is caught separately
            // here.
            if (name.Trim('.').Length == 0)
                return "consists only of dots";
            return null;
        }

        private static bool IsNameChar(char c)
        {
            // The same set decides validity here and replacement in DeriveStem, so a derived stem
            // never fails the character check.
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                || c == ' ' || c == '_' || c == '.' || c == '(' || c == ')' || c == '-';
        }

        /// <summary>A valid name made from a file stem: other characters become '_', cut to 64.</summary>
        public static string DeriveStem(string rawStem)
        {
            var sb = new StringBuilder();
            // A null stem is treated as empty; "héllo wörld#2" becomes "h_llo w_rld_2".
            foreach (char c in rawStem ?? string.Empty)
                sb.Append(IsNameChar(c) ? c : '_');
            string stem = sb.ToString().Trim();
            if (stem.Length > MaxNameLength)
                stem = stem.Substring(0, MaxNameLength).Trim();
            // An empty or all-dot result falls back to "Asset".
            return ValidateName(stem) == null ? stem : "Asset";
        }

        /// <summary>The mod root: the parent of the Assets folder, full, without a trailing separator.</summary>
        public static string ModRootOf(string assetsFolder)
        {
            // Trailing separators are removed first so that GetDirectoryName returns the parent:
            // "C:\Mods\Cup\Assets\" gives "C:\Mods\Cup".
            return Path.GetDirectoryName(Path.GetFullPath(assetsFolder).TrimEnd('\\', '/'));
        }

        /// <summary>True when path lies inside folder and is not the folder itself (ignoring case); false for unusable input.</summary>
        public static bool IsStrictlyUnder(string folder, string path)
        {
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(path))
                return false;
            try
            {
                // The folder gets a trailing separator, so a sibling such as "C:\M\AssetsOld\x"
                // does not match the folder "C:\M\Assets".
                string f = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string p = Path.GetFullPath(path).TrimEnd('\\', '/');
                // The folder itself, once trimmed, is one character shorter than f, so it fails
                // the length test.
                return p.Length > f.Length && p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths; such input counts as not inside instead
                // of raising.
                return false;
            }
        }

        /// <summary>True when neither the path nor its .pmeta exists (names compared case-insensitively).</summary>
        public static bool IsFree(string path)
        {
            string full = Path.GetFullPath(path);
            // A .pmeta alone makes a name taken, so a new asset never picks up a leftover meta
            // file.
            if (File.Exists(full) || Directory.Exists(full) || File.Exists(full + ".pmeta") || Directory.Exists(full + ".pmeta"))
                return false;
            string dir = Path.GetDirectoryName(full);
            // A folder that does not exist yet has no entries, so every name in it is free.
            if (!Directory.Exists(dir))
                return true;
            string name = Path.GetFileName(full);
            // The scan catches names that differ only in case, which the Exists checks miss on
            // case-sensitive file systems: "Photo.png" blocks "photo.png".
            foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
            {
                string e = Path.GetFileName(entry);
                if (string.Equals(e, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e, name + ".pmeta", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>The import kind of an extension (lower case, with the dot).</summary>
        public static bool TryKind(string extension, out AssetImportKind kind)
        {
            // Matching is exact and case-sensitive; CheckSource lower-cases the extension before
            // calling.
            switch (extension)
            {
                case ".png": case ".jpg": case ".jpeg": kind = AssetImportKind.Texture; return true;
                case ".obj": kind = AssetImportKind.Mesh; return true;
                case ".wav": case ".mp3": case ".ogg": kind = AssetImportKind.Audio; return true;
                // The out value is filler only; callers must act on the false result.
                default: kind = AssetImportKind.Texture; return false;
            }
        }

        /// <summary>
        /// Builds the refusal for a 'type' that disagrees with the extension; for example, 'type'
        /// Texture with ".obj" tells the caller to pass Prop.
        /// </summary>
        public static string TypeMismatchMessage(string typeText, AssetImportKind given, string extension, AssetImportKind actual)
        {
            return "'type' is '" + typeText + "' (" + KindLabel(given) + ") but a '" + extension + "' file imports as a " +
                KindLabel(actual) + "; leave 'type' out or pass " + KindLabel(actual);
        }

        private static string KindLabel(AssetImportKind kind)
        {
            // Mesh imports are called "Prop" in messages, matching the Props subfolder.
            return kind == AssetImportKind.Texture ? "Texture" : kind == AssetImportKind.Mesh ? "Prop" : "AudioClip";
        }

        private static string SubFolderOf(AssetImportKind kind)
        {
            return kind == AssetImportKind.Texture ? "Textures" : kind == AssetImportKind.Mesh ? "Props" : "Audio";
        }

        /// <summary>
        /// The Assets folder as the game reports it, checked to be exactly &lt;modPath&gt;/Assets
        /// (ignoring case); the full path without a trailing separator.
        /// </summary>
        public static string ValidateAssetsFolder(string modPath, string fullAssetsFolder)
        {
            // Failures here are INTERNAL rather than INVALID_PARAMS, because both folders come
            // from the game.
            if (string.IsNullOrEmpty(modPath) || string.IsNullOrEmpty(fullAssetsFolder))
                throw RpcException.Internal("the open mod's folder is not known");
            string expected, actual;
            try
            {
                // Both sides are made full and stripped of trailing separators, so "...\Assets"
                // and "...\Assets\" compare equal.
                expected = Path.GetFullPath(Path.Combine(modPath, "Assets")).TrimEnd('\\', '/');
                actual = Path.GetFullPath(fullAssetsFolder).TrimEnd('\\', '/');
            }
            catch (Exception e)
            {
                throw RpcException.Internal("the open mod's Assets folder path is invalid: " + e.Message);
            }
            // Any other location is refused, so the returned path is always the full
            // <modPath>\Assets.
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                throw RpcException.Internal("the game's Assets folder '" + actual + "' is not <mod>\\Assets; the asset tools do not act on it");
            return actual;
        }

        // ---------- the source ----------

        /// <summary>Examines a source file under the limits; refuses it (INVALID_PARAMS) before anything is written.</summary>
        public static ImportSource CheckSource(string path, string assetsFolder, AssetLimits limits)
        {
            // The checks on text, existence, location and extension run before any byte is read.
            string problem = CheckSourcePathText(path);
            if (problem != null) throw RpcException.InvalidParams(problem);
            string full = Path.GetFullPath(path);
            if (Directory.Exists(full)) throw RpcException.InvalidParams("'" + full + "' is a folder, not a file");
            if (!File.Exists(full)) throw RpcException.InvalidParams("no file at '" + full + "'");
            // A file already in the Assets folder is refused, so a copy never reads from the
            // folder it writes into.
            if (IsStrictlyUnder(assetsFolder, full))
                throw RpcException.InvalidParams("'" + full + "' is already inside the mod's Assets folder; import a file from outside the mod");
            string ext = Path.GetExtension(full).ToLowerInvariant();
            AssetImportKind kind;
            if (!TryKind(ext, out kind))
                throw RpcException.InvalidParams("'" + ext + "' files cannot be imported (allowed: " + string.Join(", ", AllowedExtensions) + ")");
            var source = new ImportSource
            {
                FullPath = full,
                Extension = ext,
                Kind = kind,
                Length = new FileInfo(full).Length,
                StemRaw = Path.GetFileNameWithoutExtension(full),
            };
            // The size checks come before the whole file is loaded, so at most MaxImportFileBytes
            // are read into memory.
            if (source.Length == 0) throw RpcException.InvalidParams("'" + full + "' is empty");
            // MB in the messages divides by 1048576, so 3,145,728 bytes shows as "3.0 MB".
            if (source.Length > limits.MaxImportFileBytes)
                throw RpcException.InvalidParams(string.Format(CultureInfo.InvariantCulture,
                    "the file is {0:0.0} MB, over the import limit of {1} MB ([Assets] MaxImportFileMB)", source.Length / 1048576.0, limits.MaxImportFileMB));
            source.Checks.Add(string.Format(CultureInfo.InvariantCulture, "size {0} bytes (limit {1} MB)", source.Length, limits.MaxImportFileMB));
            byte[] bytes;
            // These share flags let the read succeed while another program still has the file open
            // for writing or deletion.
            using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                bytes = ms.ToArray();
            }
            // CheckContent also stores the width, height, line counts or duration on the source,
            // so the returned ImportSource carries them.
            string bad = CheckContent(source, bytes, limits);
            if (bad != null) throw RpcException.InvalidParams(bad);
            return source;
        }

        /// <summary>Fills the kind's facts from the bytes and adds the checks; null or the reason for refusing.</summary>
        private static string CheckContent(ImportSource s, byte[] b, AssetLimits limits)
        {
            // Facts are stored on s before the limits are tested, so a refused source still
            // carries what was read.
            switch (s.Kind)
            {
                case AssetImportKind.Texture:
                {
                    int w, h;
                    if (!ImageSize(b, out w, out h))
                        return "the file is not a readable " + (s.Extension == ".png" ? "PNG" : "JPEG") + " image (no size in its header)";
                    s.Width = w;
                    s.Height = h;
                    // Either side over 8192 refuses the image; 8193x10 fails.
                    if (w > MaxTextureSide || h > MaxTextureSide)
                        return string.Format(CultureInfo.InvariantCulture, "the image is {0}x{1} pixels; a side may be at most {2}", w, h, MaxTextureSide);
                    s.Checks.Add(string.Format(CultureInfo.InvariantCulture, "image {0}x{1} pixels (each side at most {2})", w, h, MaxTextureSide));
                    return null;
                }
                case AssetImportKind.Mesh:
                {
                    int v, f;
                    CountObjLines(b, out v, out f);
                    s.VertexLines = v;
                    s.FaceLines = f;
                    if (v > MaxObjVertexLines)
                        return string.Format(CultureInfo.InvariantCulture, "the OBJ has {0} vertex lines (v/vn/vt); at most {1} are allowed", v, MaxObjVertexLines);
                    if (f > MaxObjFaceLines)
                        return string.Format(CultureInfo.InvariantCulture, "the OBJ has {0} face lines (f/p/l); at most {1} are allowed", f, MaxObjFaceLines);
                    s.Checks.Add(string.Format(CultureInfo.InvariantCulture, "OBJ {0} vertex lines (at most {1}), {2} face lines (at most {3})", v, MaxObjVertexLines, f, MaxObjFaceLines));
                    return null;
                }
                default:
                {
                    // A duration read from the header is the only audio limit applied when
                    // available; the byte limit below is used only when no duration can be read.
                    double? seconds = AudioSeconds(b, s.Extension);
                    s.AudioSeconds = seconds;
                    if (seconds.HasValue)
                    {
                        if (seconds.Value > limits.MaxAudioSeconds)
                            return string.Format(CultureInfo.InvariantCulture, "the audio is {0:0.###} s long, over the limit of {1} s ([Assets] MaxAudioSeconds)", seconds.Value, limits.MaxAudioSeconds);
                        s.Checks.Add(string.Format(CultureInfo.InvariantCulture, "duration {0:0.###} s from the header (limit {1} s)", seconds.Value, limits.MaxAudioSeconds));
                        return null;
                    }
                    // Without a duration, MaxCompressedAudioBytes bounds the file instead.
                    if (s.Length > limits.MaxCompressedAudioBytes)
                        return string.Format(CultureInfo.InvariantCulture, "the duration cannot be read from the header and the file is over {0} MB ([Assets] MaxCompressedAudioMB)", limits.MaxCompressedAudioMB);
                    s.Checks.Add(string.Format(CultureInfo.InvariantCulture, "duration not readable from the header; size within {0} MB ([Assets] MaxCompressedAudioMB)", limits.MaxCompressedAudioMB));
                    return null;
                }
            }
        }

        /// <summary>Width and height from a PNG IHDR or a JPEG SOF marker.</summary>
        public static bool ImageSize(byte[] b, out int width, out int height)
        {
            // Outputs are zeroed first, so a false result never leaves stale sizes.
            width = height = 0;
            // The PNG signature byte, "PNG" and the "IHDR" chunk type at bytes 12 to 15 identify
            // the header; width and height are the big-endian ints at 16 and 20.
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G' && b[12] == 'I' && b[13] == 'H' && b[14] == 'D' && b[15] == 'R')
            {
                width = BigEndian(b, 16, 4);
                height = BigEndian(b, 20, 4);
                return width > 0 && height > 0;
            }
            // Otherwise only a JPEG start-of-image marker is accepted, and segments are walked
            // from byte 2.
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8)
                return false;
            int pos = 2;
            while (pos + 4 <= b.Length)
            {
                if (b[pos] != 0xFF) return false;
                byte marker = b[pos + 1];
                // Repeated 0xFF bytes are fill before a marker and are skipped one at a time.
                if (marker == 0xFF) { pos++; continue; }
                // Standalone markers carry no length field and are stepped over by their two
                // bytes.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; }
                int len = BigEndian(b, pos + 2, 2);
                // SOF markers run from C0 to CF except C4, C8 and CC, which are other segment
                // types.
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    if (pos + 9 > b.Length) return false;
                    // After the marker come the two-byte length and one precision byte, then
                    // height at offset 5 and width at offset 7.
                    height = BigEndian(b, pos + 5, 2);
                    width = BigEndian(b, pos + 7, 2);
                    return width > 0 && height > 0;
                }
                // The frame size comes before the scan, so end of image or start of scan ends the
                // search; a length below 2 would not advance.
                if (marker == 0xD9 || marker == 0xDA || len < 2) return false;
                // The length counts its own two bytes but not the marker: length 16 at pos 2 moves
                // pos to 20.
                pos += 2 + len;
            }
            return false;
        }

        /// <summary>Counts OBJ vertex lines (v, vn, vt) and face lines (f, p, l).</summary>
        public static void CountObjLines(byte[] b, out int vertexLines, out int faceLines)
        {
            vertexLines = faceLines = 0;
            int i = 0;
            while (i < b.Length)
            {
                while (i < b.Length && (b[i] == ' ' || b[i] == '\t')) i++;
                // Only the first token of each line is classified: "  vt 0 1" is a vertex line,
                // while "vp 1" and "# f" count as nothing.
                int start = i;
                while (i < b.Length && b[i] != ' ' && b[i] != '\t' && b[i] != '\n' && b[i] != '\r') i++;
                int len = i - start;
                // && binds tighter than ||, so the test reads as "v" alone, or "vn" or "vt".
                if (len == 1 && b[start] == 'v' || len == 2 && b[start] == 'v' && (b[start + 1] == 'n' || b[start + 1] == 't'))
                    vertexLines++;
                else if (len == 1 && (b[start] == 'f' || b[start] == 'p' || b[start] == 'l'))
                    faceLines++;
                while (i < b.Length && b[i] != '\n') i++;
                // Steps past the newline; "\r\n" endings work because '\r' ends the token and the
                // rest of the line is skipped.
                i++;
            }
        }

        /// <summary>Duration in seconds from a WAV, OGG (Vorbis) or MP3 header; null when it cannot be read.</summary>
        public static double? AudioSeconds(byte[] b, string extension)
        {
            // The readers index many fields without bounds checks, so a truncated file raises
            // IndexOutOfRangeException, which becomes null here.
            try
            {
                switch (extension)
                {
                    case ".wav": return WavSeconds(b);
                    case ".ogg": return OggSeconds(b);
                    case ".mp3": return Mp3Seconds(b);
                    default: return null;
                }
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }

        private static double? WavSeconds(byte[] b)
        {
            // RIFF chunks follow the 12-byte RIFF/WAVE header; each has a 4-byte id and a
            // little-endian 4-byte size.
            if (b.Length < 12 || Ascii(b, 0, 4) != "RIFF" || Ascii(b, 8, 4) != "WAVE") return null;
            int pos = 12;
            long byteRate = 0;
            while (pos + 8 <= b.Length)
            {
                string id = Ascii(b, pos, 4);
                long size = (uint)LittleEndian(b, pos + 4, 4);
                // The byte rate sits 8 bytes into the fmt chunk's data; a fmt chunk shorter than
                // 16 bytes is ignored, and a data chunk seen before any byte rate gives null.
                if (id == "fmt " && size >= 16)
                    byteRate = (uint)LittleEndian(b, pos + 16, 4);
                else if (id == "data")
                {
                    if (byteRate <= 0) return null;
                    // The data size is capped at the bytes actually present, so a truncated file
                    // gives its real length: 1,764,000 bytes at 176,400 bytes per second is 10 s.
                    long data = Math.Min(size, b.Length - pos - 8);
                    return (double)data / byteRate;
                }
                // Chunks are padded to an even size, so an odd size skips one extra byte.
                pos += 8 + (int)size + (int)(size & 1);
            }
            return null;
        }

        private static double? OggSeconds(byte[] b)
        {
            // The first page holds the Vorbis identification header with the sample rate; the
            // granule position of the last page is the number of samples.
            if (b.Length < 58 || Ascii(b, 0, 4) != "OggS") return null;
            // Byte 26 of the page header is the segment count, and the segment table follows the
            // 27-byte header, so the first packet begins at 27 plus that count.
            int segments = b[26];
            int packet = 27 + segments;
            // A Vorbis identification packet starts with type 1 and "vorbis"; the sample rate
            // follows 4 version bytes and 1 channel byte, at packet+12.
            if (b[packet] != 1 || Ascii(b, packet + 1, 6) != "vorbis") return null;
            long rate = (uint)LittleEndian(b, packet + 12, 4);
            if (rate == 0) return null;
            // Scanning backwards finds the last "OggS", whose granule position at offset 6 is the
            // total sample count: 441,000 at 44,100 Hz is 10 s. Starting 14 bytes before the end
            // keeps the 8-byte read inside the array.
            for (int pos = b.Length - 14; pos >= 0; pos--)
            {
                if (b[pos] == 'O' && b[pos + 1] == 'g' && b[pos + 2] == 'g' && b[pos + 3] == 'S')
                {
                    long granule = BitConverter.ToInt64(b, pos + 6);
                    return granule > 0 ? (double)granule / rate : (double?)null;
                }
            }
            return null;
        }

        private static readonly int[] s_mp3Bitrates1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        private static readonly int[] s_mp3Bitrates2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

        private static double? Mp3Seconds(byte[] b)
        {
            int pos = 0;
            // An ID3v2 tag is skipped by its size, stored as four 7-bit bytes after the 10-byte
            // header: size bytes 00 00 02 01 give 257, so frames are searched from byte 267.
            if (b.Length >= 10 && Ascii(b, 0, 3) == "ID3")
                pos = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
            // Layer III frames: a Xing/Info or VBRI header gives the frame count; otherwise every
            // frame header is walked.
            double seconds = 0;
            bool first = true;
            int frames = 0;
            while (pos + 4 <= b.Length)
            {
                // Before the first frame, any non-sync byte is skipped; once a frame has been
                // counted, a break in the chain ends the walk.
                if (b[pos] != 0xFF || (b[pos + 1] & 0xE0) != 0xE0)
                {
                    if (frames == 0) { pos++; continue; }
                    break;
                }
                int version = (b[pos + 1] >> 3) & 3;   // 3 = MPEG1, 2 = MPEG2, 0 = MPEG2.5
                int layer = (b[pos + 1] >> 1) & 3;     // 1 = Layer III
                int bitrateIndex = b[pos + 2] >> 4;
                int rateIndex = (b[pos + 2] >> 2) & 3;
                // Headers with a reserved version, a layer other than III, a bitrate index of 0 or
                // 15, or a reserved rate index are handled like a missing sync.
                if (version == 1 || layer != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
                {
                    if (frames == 0) { pos++; continue; }
                    break;
                }
                // The MPEG1 rate is halved for MPEG2 and quartered for MPEG2.5: rate index 0 gives
                // 44100, 22050 or 11025 Hz.
                int sampleRate = new[] { 44100, 48000, 32000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
                int samples = version == 3 ? 1152 : 576;
                int bitrate = (version == 3 ? s_mp3Bitrates1 : s_mp3Bitrates2)[bitrateIndex] * 1000;
                int padding = (b[pos + 2] >> 1) & 1;
                // Frame length in bytes: MPEG1 at 128 kbit/s and 44100 Hz gives 144 * 128000 /
                // 44100 = 417 in integer math, plus one when padded.
                int length = samples / 8 * bitrate / sampleRate + padding;
                if (first)
                {
                    first = false;
                    // Channel mode 3 is mono, which shortens the side information that precedes a
                    // Xing or Info tag.
                    bool mono = (b[pos + 3] >> 6) == 3;
                    int side = version == 3 ? (mono ? 17 : 32) : (mono ? 9 : 17);
                    int x = pos + 4 + side;
                    // Bit 0 of the flags' last byte says a frame count is stored at x+8; 1000
                    // MPEG1 frames at 44100 Hz give 1000 * 1152 / 44100 ≈ 26.1 s.
                    if (x + 12 <= b.Length && (Ascii(b, x, 4) == "Xing" || Ascii(b, x, 4) == "Info") && (b[x + 7] & 1) != 0)
                        return (double)(uint)BigEndian(b, x + 8, 4) * samples / sampleRate;
                    // A VBRI header is looked for at a fixed 36 bytes after the frame start, with
                    // its frame count at offset 14.
                    int v = pos + 36;
                    if (v + 18 <= b.Length && Ascii(b, v, 4) == "VBRI")
                        return (double)(uint)BigEndian(b, v + 14, 4) * samples / sampleRate;
                }
                // Without such a header, each frame adds its own duration, so frames of mixed
                // bitrates are summed.
                seconds += (double)samples / sampleRate;
                frames++;
                // A length of zero or less would not advance pos, so the walk ends there.
                if (length <= 0) break;
                pos += length;
            }
            // When no valid frame is found, the result is null, and CheckContent falls back to the
            // byte limit.
            return frames > 0 ? seconds : (double?)null;
        }

        private static int BigEndian(byte[] b, int pos, int count)
        {
            int v = 0;
            // Bytes are combined most significant first; four bytes with the top bit set give a
            // negative int, which the audio readers cast through uint and the PNG check rejects by
            // requiring a positive size.
            for (int i = 0; i < count; i++) v = (v << 8) | b[pos + i];
            return v;
        }

        private static int LittleEndian(byte[] b, int pos, int count)
        {
            int v = 0;
            // Same as BigEndian but least significant byte first, as RIFF and Vorbis store their
            // fields.
            for (int i = count - 1; i >= 0; i--) v = (v << 8) | b[pos + i];
            return v;
        }

        private static string Ascii(byte[] b, int pos, int count)
        {
            // A range past the end gives an empty string, so signature comparisons fail instead of
            // throwing.
            return pos + count <= b.Length ? Encoding.ASCII.GetString(b, pos, count) : string.Empty;
        }

        // ---------- the destination and the copy ----------

        /// <summary>Null, or the reason the mod's Assets folder would grow past MaxModAssetsMB.</summary>
        public static string CheckModTotal(string assetsFolder, long addedBytes, AssetLimits limits)
        {
            // The whole Assets folder's current size plus the new file is tested, so the limit
            // holds for the mod as a whole.
            long total = FolderSize(assetsFolder) + addedBytes;
            if (total <= limits.MaxModAssetsBytes) return null;
            return string.Format(CultureInfo.InvariantCulture,
                "the mod's Assets folder would grow to {0:0.0} MB, over the limit of {1} MB ([Assets] MaxModAssetsMB)", total / 1048576.0, limits.MaxModAssetsMB);
        }

        /// <summary>
        /// The first free &lt;Assets&gt;/&lt;Textures|Props|Audio&gt;/&lt;stem&gt;[ (n)]&lt;ext&gt; from firstSuffix on
        /// (0 = the plain stem); alsoTaken may refuse more names. ALREADY_EXISTS past 20 duplicates.
        /// </summary>
        public static ImportDestination ChooseFree(string assetsFolder, AssetImportKind kind, string stem, string extension, int firstSuffix, Func<string, bool> alsoTaken)
        {
            string assets = Path.GetFullPath(assetsFolder).TrimEnd('\\', '/');
            string sub = SubFolderOf(kind);
            string folder = Path.Combine(assets, sub);
            // A negative firstSuffix is treated as 0, so the plain stem is tried first.
            for (int n = Math.Max(0, firstSuffix); n <= MaxNumberedDuplicates; n++)
            {
                string suffix = n == 0 ? string.Empty : " (" + n + ")";
                // Suffixed names are cut to keep the 64 limit: a 64-character stem with " (3)"
                // keeps its first 60 characters.
                string baseStem = stem.Length + suffix.Length > MaxNameLength ? stem.Substring(0, MaxNameLength - suffix.Length) : stem;
                string candidate = baseStem + suffix;
                string full = Path.Combine(folder, candidate + extension);
                // alsoTaken receives the suffixed stem without the extension, letting callers
                // refuse names the disk check cannot see.
                if (IsFree(full) && (alsoTaken == null || !alsoTaken(candidate)))
                    return new ImportDestination
                    {
                        AssetsFolder = assets, SubFolder = sub, Stem = candidate, Extension = extension,
                        FullPath = full, MetaPath = full + ".pmeta", Suffix = n,
                    };
            }
            // The message names the plain stem although suffixes 1 to 20 were all tried.
            throw new RpcException("ALREADY_EXISTS", "'Assets/" + sub + "/" + stem + extension + "' and its numbered duplicates up to (" +
                MaxNumberedDuplicates + ") all exist; pass another 'name'");
        }

        /// <summary>
        /// Copies the checked source to a free destination (never overwriting) and verifies the copy:
        /// same size and SHA-256 as the source, and the kind's checks again on the copy. On failure its
        /// own copy is removed and it throws; no Created record exists then.
        /// </summary>
        public static Created CopyIntoMod(ImportSource source, string assetsFolder, string stem, Func<string, bool> alsoTaken, AssetLimits limits)
        {
            // The search always starts at the plain stem, and the caller's stem is used as given.
            ImportDestination d = ChooseFree(assetsFolder, source.Kind, stem, source.Extension, 0, alsoTaken);
            string modRoot = ModRootOf(assetsFolder);
            string folder = Path.GetDirectoryName(d.FullPath);
            // Both the destination folder and the file are checked against the mod sandbox before
            // any folder is created.
            SandboxPath.RequireFolderInsideMod(modRoot, folder, "import_asset (Assets/" + d.SubFolder + ")");
            SandboxPath.RequireInsideMod(modRoot, d.FullPath, "import_asset (the copy)");
            Directory.CreateDirectory(folder);
            bool created = false;
            try
            {
                string sourceSha;
                using (var sha = SHA256.Create())
                using (var input = new FileStream(source.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var output = new FileStream(d.FullPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Set only after the CreateNew open succeeds; if the name appeared meanwhile,
                    // that open throws, and the cleanup never deletes a file this call did not
                    // create.
                    created = true;
                    var buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // The source hash is taken from the exact bytes written, so a later
                        // mismatch concerns the written file, not a second read of the source.
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        output.Write(buffer, 0, read);
                    }
                    // An empty final block completes the hash after the loop.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    sourceSha = Hex(sha.Hash);
                }
                // The copy is read back from disk and hashed separately rather than relying on the
                // write.
                byte[] copy = File.ReadAllBytes(d.FullPath);
                string copySha;
                using (var sha = SHA256.Create())
                    copySha = Hex(sha.ComputeHash(copy));
                // Comparing to the length CheckSource saw detects a source that changed after it
                // was checked.
                if (copy.Length != source.Length)
                    throw new IOException(string.Format(CultureInfo.InvariantCulture,
                        "the copy has {0} bytes but the checked source had {1} (the source changed?)", copy.Length, source.Length));
                if (copySha != sourceSha)
                    throw new IOException("the copy's SHA-256 differs from the source's");
                // The copy goes through the same content checks, so content that changed after
                // CheckSource is held to the same limits.
                var again = new ImportSource { FullPath = d.FullPath, Extension = source.Extension, Kind = source.Kind, Length = copy.Length };
                string bad = CheckContent(again, copy, limits);
                if (bad != null)
                    throw new IOException("the copy fails the checks (" + bad + ")");
                return new Created { Destination = d, FileCreated = true, Sha256 = copySha, Bytes = copy.Length };
            }
            catch (Exception e)
            {
                // The cleanup text reports what happened to the destination; the message always
                // states the source was left alone.
                string cleaned = "nothing was written";
                if (created)
                {
                    try { File.Delete(d.FullPath); cleaned = "the partial copy was deleted"; }
                    catch (Exception de) { cleaned = "the partial copy could not be deleted (" + de.Message + ")"; }
                }
                // Any failure in the try block, including the verification throws above, is
                // reported as IMPORT_FAILED with sourceTouched false.
                throw new RpcException("IMPORT_FAILED", "copying the file into the mod failed (" + e.Message + "); " + cleaned +
                    "; the source file was not touched", new Newtonsoft.Json.Linq.JObject { ["sourceTouched"] = false });
            }
        }

        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            // Two lower-case hex digits per byte, so a SHA-256 gives the 64 characters stored in
            // Created.Sha256.
            foreach (byte x in hash) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Deletes what an import made: the file when this call created it, the .pmeta when it did
        /// not exist before; only inside the Assets folder and the sandbox. Never throws.
        /// </summary>
        public static RollbackReport Rollback(Created created)
        {
            var report = new RollbackReport();
            // A null record or destination means there is nothing to undo, and an empty report is
            // returned.
            if (created == null || created.Destination == null) return report;
            var d = created.Destination;
            var paths = new List<string>();
            // Only a file this import created, and a .pmeta that did not exist before, are
            // candidates.
            if (created.FileCreated) paths.Add(d.FullPath);
            if (!created.MetaExistedBefore) paths.Add(d.MetaPath);
            foreach (string path in paths)
            {
                try
                {
                    // Files already gone are skipped and not reported as deleted.
                    if (path == null || !File.Exists(path)) continue;
                    string absolute, denied;
                    // A path is deleted only when it is inside the Assets folder and
                    // SandboxPath.Check returns no reason; otherwise it is left and the reason is
                    // reported.
                    string why = !IsStrictlyUnder(d.AssetsFolder, path) ? "it is not inside the Assets folder"
                        : SandboxPath.Check(ModRootOf(d.AssetsFolder), path, out absolute, out denied);
                    if (why != null)
                    {
                        report.Problems.Add("left " + Path.GetFileName(path) + " (" + why + ")");
                        continue;
                    }
                    File.Delete(path);
                    report.Deleted.Add(Path.GetFileName(path));
                }
                catch (Exception e)
                {
                    // Errors are collected per file, so one failure does not stop the other
                    // deletion.
                    report.Problems.Add("could not delete " + Path.GetFileName(path) + " (" + e.Message + ")");
                }
            }
            return report;
        }

        /// <summary>The bytes of every file under the folder (links are not followed); 0 when it does not exist.</summary>
        public static long FolderSize(string folder)
        {
            var dir = new DirectoryInfo(folder);
            if (!dir.Exists) return 0;
            long total = 0;
            // Files directly in this folder are always counted; only subfolders that are reparse
            // points are skipped.
            foreach (FileInfo f in dir.GetFiles()) total += f.Length;
            foreach (DirectoryInfo sub in dir.GetDirectories())
                if ((sub.Attributes & FileAttributes.ReparsePoint) == 0)
                    total += FolderSize(sub.FullName);
            return total;
        }

        /// <summary>
        /// True when an OBJ re-import took effect: there is an object, and the prop's material array
        /// is a new one (a good re-import always sets a new array).
        /// </summary>
        public static bool ObjReimportTookEffect(object current, object before, object matsNow, object matsBefore)
        {
            // The decision rests only on the object existing and the material array being a
            // different instance, compared by reference.
            return current != null && !ReferenceEquals(matsNow, matsBefore);
        }
    }
}
