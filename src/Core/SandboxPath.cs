using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Confines file writes to the open mod's folder: a path must lie inside the mod root and pass
    /// through no link (symbolic link, junction or other reparse point, from the mod root down, nor a
    /// hard-linked file). The Require* checks throw INVALID_STATE naming the purpose; nothing is
    /// written when they throw.
    /// </summary>
    public static class SandboxPath
    {
        private static readonly StringComparison PathComparison =
            Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>Null when <paramref name="path"/> (relative paths are taken from the mod root) lies
        /// inside <paramref name="modRoot"/> and passes through no link; otherwise the reason
        /// ("it is outside the mod folder ...", "it passes through a link: ...").</summary>
        /// <param name="absolute">The full path, when it could be resolved.</param>
        /// <param name="denied">The path that is refused: the path itself, or the link on its way.</param>
        public static string Check(string modRoot, string path, out string absolute, out string denied)
        {
            absolute = null;
            denied = null;
            if (string.IsNullOrEmpty(modRoot)) return "the mod folder is not known";
            if (string.IsNullOrEmpty(path)) { denied = path; return "the path is empty"; }
            string root;
            try
            {
                root = Root(modRoot);
                absolute = Path.GetFullPath(Path.Combine(root, path));
            }
            catch (Exception e)
            {
                denied = path;
                return "the path cannot be resolved (" + e.Message + ")";
            }
            if (!IsInside(root, absolute))
            {
                denied = absolute;
                return "it is outside the mod folder " + root;
            }
            string linkPath;
            string link = FirstLink(root, absolute, out linkPath);
            if (link != null)
            {
                denied = linkPath;
                return "it passes through a link: " + link;
            }
            return null;
        }

        /// <summary>What is at <paramref name="path"/>, without following it; never throws.</summary>
        public static FileProbe Probe(string path)
        {
            var probe = new FileProbe();
            try
            {
                var info = new FileInfo(path);
                FileAttributes attributes;
                if (info.Exists) attributes = info.Attributes;
                else if (Directory.Exists(path)) attributes = new DirectoryInfo(path).Attributes;
                else
                {
                    // A dangling symbolic link exists although its target does not.
                    attributes = File.GetAttributes(path);
                }
                probe.Exists = true;
                probe.IsDirectory = (attributes & FileAttributes.Directory) != 0;
                probe.IsReparsePoint = (attributes & FileAttributes.ReparsePoint) != 0;
                if (!probe.IsDirectory && !probe.IsReparsePoint) probe.Links = HardLinkCount(path);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            catch (Exception e)
            {
                probe.Error = e.Message;
            }
            return probe;
        }

        /// <summary>The first link on the way from <paramref name="modRoot"/> (which may end with a
        /// separator) down to <paramref name="path"/>, described, or null when there is none or the
        /// path is not inside the mod root.</summary>
        public static string FindLink(string modRoot, string path)
        {
            try
            {
                string root = Root(modRoot);
                string absolute = Path.GetFullPath(Path.Combine(root, path));
                if (!IsInside(root, absolute)) return null;
                string unused;
                return FirstLink(root, absolute, out unused);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void RequireInsideMod(string modRoot, string path, string purpose)
        {
            string absolute, denied;
            string why = Check(modRoot, path, out absolute, out denied);
            if (why != null) throw Refusal(purpose, absolute ?? path, why);
        }

        /// <summary>Like <see cref="RequireInsideMod"/> for a folder that may not exist yet.</summary>
        public static void RequireFolderInsideMod(string modRoot, string folder, string purpose)
        {
            RequireInsideMod(modRoot, folder, purpose);
        }

        public static void RequireAllInsideMod(string modRoot, IEnumerable<string> paths, string purpose)
        {
            foreach (string path in paths) RequireInsideMod(modRoot, path, purpose);
        }

        /// <summary>Every path must be inside the mod and, where it exists, a writable file.</summary>
        public static void RequireAllWritable(string modRoot, IEnumerable<string> paths, string purpose)
        {
            foreach (string path in paths)
            {
                RequireInsideMod(modRoot, path, purpose);
                string full = Path.GetFullPath(Path.Combine(Root(modRoot), path));
                if (Directory.Exists(full))
                    throw Refusal(purpose, full, "it is a folder, not a file");
                if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0)
                    throw Refusal(purpose, full, "it is read-only");
            }
        }

        /// <summary>A mod folder may be opened only when neither it nor any folder inside it is a link.</summary>
        public static void RequireOpenable(string modFolder)
        {
            FileProbe probe = Probe(modFolder);
            if (!probe.Exists || !probe.IsDirectory)
                throw new RpcException("INVALID_STATE", "'" + modFolder + "' is not a folder");
            if (probe.IsReparsePoint)
                throw new RpcException("INVALID_STATE",
                    "the mod folder '" + modFolder + "' is a link; the plugin does not open mods through links");
            var pending = new Stack<string>();
            pending.Push(modFolder);
            while (pending.Count > 0)
            {
                foreach (string dir in Directory.GetDirectories(pending.Pop()))
                {
                    if (Probe(dir).IsReparsePoint)
                        throw new RpcException("INVALID_STATE",
                            "the mod folder '" + modFolder + "' contains a link ('" + dir
                            + "'); the plugin does not open mods through links");
                    pending.Push(dir);
                }
            }
        }

        private static RpcException Refusal(string purpose, string path, string why)
        {
            return new RpcException("INVALID_STATE",
                purpose + ": refused to write '" + path + "': " + why + "; nothing was changed there");
        }

        private static string Root(string modRoot)
        {
            string root = Path.GetFullPath(modRoot);
            string trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A drive or file-system root keeps its separator.
            return trimmed.Length == 0 || trimmed.EndsWith(":", StringComparison.Ordinal) ? root : trimmed;
        }

        /// <summary>True when <paramref name="absolute"/> is the root or lies below it.</summary>
        private static bool IsInside(string root, string absolute)
        {
            if (string.Equals(root, absolute, PathComparison)) return true;
            string prefix = root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? root : root + Path.DirectorySeparatorChar;
            return absolute.StartsWith(prefix, PathComparison);
        }

        /// <summary>Walks from the root down to the path; describes the first existing part that is a
        /// link (and, at the end, a file with more than one hard link).</summary>
        private static string FirstLink(string root, string absolute, out string linkPath)
        {
            linkPath = null;
            var parts = new List<string> { root };
            string rest = absolute.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string current = root;
            if (rest.Length > 0)
            {
                foreach (string part in rest.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                {
                    current = Path.Combine(current, part);
                    parts.Add(current);
                }
            }
            foreach (string part in parts)
            {
                FileProbe probe = Probe(part);
                if (!probe.Exists) return null;
                string name = part == root ? "the mod folder " + root : "'" + part.Substring(root.Length + 1) + "'";
                if (probe.IsReparsePoint)
                {
                    linkPath = part;
                    return name + " is a " + (probe.IsDirectory ? "folder link (symbolic link or junction)" : "symbolic link");
                }
                if (probe.Links > 1)
                {
                    linkPath = part;
                    return name + " is a hard-linked file (" + probe.Links + " links)";
                }
            }
            return null;
        }

        /// <summary>The hard-link count of a file, or -1 where it cannot be read (only Windows tells it).</summary>
        private static int HardLinkCount(string path)
        {
            if (Path.DirectorySeparatorChar != '\\') return -1;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    ByHandleFileInformation info;
                    return GetFileInformationByHandle(fs.SafeFileHandle, out info) ? (int)info.NumberOfLinks : -1;
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public long CreationTime;
            public long LastAccessTime;
            public long LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation info);
    }
}
