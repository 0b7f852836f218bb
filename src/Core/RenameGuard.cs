/*
 * Guards a prefab file rename done by the editor. Before refuses the rename unless all four paths
 * (old and new file, each with its .pmeta) pass the mod sandbox check, the new name is free and no
 * editor dialog is open; it then records the old file's length and Base64 SHA-256. After runs once
 * the editor has acted. It classifies the outcome from which files exist, where the asset now
 * points and whether a new dialog appeared. In the partial-rename case it may move the file back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace PummelPartyMcp.Core
{
    public sealed class RenameSnapshot
    {
        public string ModRoot;
        public string OldFile;
        public string NewFile;
        public long OldLength;
        public string OldSha256;
        public bool PopupBefore;
    }

    public sealed class RenameResult
    {
        public bool Ok;
        public string Problem;
        public bool MovedBack;
        public string Orphan;
    }

    /// <summary>
    /// Checks a prefab rename before and after the editor performs it, and moves a half-renamed
    /// .pfab back to its old name when that is provably safe.
    /// </summary>
    public static class RenameGuard
    {
        /// <summary>
        /// Any refusal is an RpcException. Since an open dialog throws, a returned snapshot always
        /// has PopupBefore false.
        /// </summary>
        public static RenameSnapshot Before(string modRoot, string oldFile, string newFile, bool popupOpen)
        {
            SandboxPath.RequireAllInsideMod(modRoot,
                new[] { oldFile, oldFile + ".pmeta", newFile, newFile + ".pmeta" }, "rename");
            if (!AssetImportRules.IsFree(newFile))
                throw new RpcException("ALREADY_EXISTS", "'" + Path.GetFileName(newFile) +
                    "' (or its .pmeta) already exists; not renamed");
            if (popupOpen)
                throw new RpcException("INVALID_STATE", "an editor dialog is open; not renamed");
            // The whole old file is read so After can tell whether the moved file still has the
            // same bytes.
            byte[] content = File.ReadAllBytes(oldFile);
            return new RenameSnapshot {
                ModRoot = modRoot,
                OldFile = oldFile,
                NewFile = newFile,
                OldLength = content.Length,
                OldSha256 = Sha(content),
                PopupBefore = popupOpen
            };
        }

        private static string Sha(byte[] bytes)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Compares full paths case-insensitively. A path that GetFullPath rejects makes the paths
        /// count as different instead of throwing.
        /// </summary>
        private static bool Same(string a, string b)
        {
            try
            {
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static RenameResult After(RenameSnapshot s, string assetPathNow, bool popupNow)
        {
            var result = new RenameResult();
            try
            {
                string oldMeta = s.OldFile + ".pmeta";
                string newMeta = s.NewFile + ".pmeta";
                bool newExists = File.Exists(s.NewFile);
                bool newMetaExists = File.Exists(newMeta);
                bool oldExists = File.Exists(s.OldFile);
                bool oldMetaExists = File.Exists(oldMeta);
                // Only a dialog that appeared since Before counts against the rename.
                bool raisedPopup = popupNow && !s.PopupBefore;
                // Success needs the asset to point at the new path, both new files to exist, both
                // old files to be gone and no new dialog.
                if (Same(assetPathNow, s.NewFile) && newExists && newMetaExists &&
                    !oldExists && !oldMetaExists && !raisedPopup)
                {
                    result.Ok = true;
                    return result;
                }
                var problems = new List<string>();
                if (raisedPopup)
                    problems.Add("the editor raised an error dialog (close it by hand)");
                // Partial rename: the .pfab reached the new name but its .pmeta stayed behind.
                if (newExists && !oldExists && oldMetaExists && !newMetaExists)
                {
                    problems.Add("the file was moved to the new name but its .pmeta was not (partial rename)");
                    byte[] moved = File.ReadAllBytes(s.NewFile);
                    // The moved file must match the snapshot in both length and hash to count as
                    // unchanged.
                    bool unchanged = moved.Length == s.OldLength && Sha(moved) == s.OldSha256;
                    string unusedAbs, unusedDenied;
                    bool inside = SandboxPath.Check(s.ModRoot, s.NewFile, out unusedAbs, out unusedDenied) == null &&
                        SandboxPath.Check(s.ModRoot, s.OldFile, out unusedAbs, out unusedDenied) == null;
                    // The move back happens only when the content is unchanged, both paths pass
                    // the sandbox check and the asset still points at the old path.
                    if (unchanged && inside && Same(assetPathNow, s.OldFile))
                    {
                        File.Move(s.NewFile, s.OldFile);
                        // MovedBack is read from disk after the move, not assumed from the move
                        // succeeding.
                        result.MovedBack = File.Exists(s.OldFile) && !File.Exists(s.NewFile);
                    }
                    if (!result.MovedBack)
                    {
                        result.Orphan = Path.GetFileName(s.NewFile);
                        problems.Add("'" + result.Orphan + "' was left at the new name (moving it back was not provably safe)");
                    }
                    else
                    {
                        problems.Add("the file was moved back to its old name");
                    }
                }
                else if (oldExists && oldMetaExists && !newExists && !newMetaExists)
                {
                    problems.Add("nothing was moved: the asset keeps its old name");
                }
                else if (!Same(assetPathNow, s.NewFile))
                {
                    problems.Add("the asset still points at '" + Path.GetFileName(assetPathNow) + "'");
                }
                else
                {
                    // This branch is reached only when the asset points at the new path but the
                    // files are not in the success layout.
                    problems.Add(string.Format("unexpected files afterwards (new: {0}/{1}, old: {2}/{3})",
                        newExists, newMetaExists, oldExists, oldMetaExists));
                }
                result.Problem = string.Join("; ", problems.ToArray());
            }
            catch (Exception e)
            {
                // Any exception, including one from the move back, becomes the problem, and Ok
                // stays false.
                result.Problem = "the rename could not be verified: " + e.Message;
            }
            return result;
        }
    }
}
