using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The content of a target file from before a write (Existed is false when there was no file).
    /// A restore writes these bytes into a sibling "&lt;target&gt;.mcp-restore.tmp" and swaps it into
    /// place, so the target is never rewritten in place.
    /// </summary>
    public sealed class FileSnapshot
    {
        public string Path;
        public bool Existed;
        public byte[] Bytes;

        /// <summary>Reads `path` for the safety copy; refuses (INVALID_STATE) a folder and a file above
        /// `maxBytes`.</summary>
        public static FileSnapshot Take(string path, long maxBytes)
        {
            // Existed stays false and Bytes stays null when no file is at path; Repair then
            // deletes instead of rewriting.
            var s = new FileSnapshot { Path = path };
            // This check comes first because File.Exists is false for a folder, which would
            // otherwise pass as an absent file.
            if (Directory.Exists(path))
                throw new RpcException("INVALID_STATE", "'" + System.IO.Path.GetFileName(path) +
                    "' is a folder, not a file; nothing was changed");
            if (!File.Exists(path)) return s;
            long len = new FileInfo(path).Length;
            // The size is checked before reading, so an oversized file is never loaded into
            // memory.
            if (len > maxBytes)
                throw new RpcException("INVALID_STATE", string.Format(CultureInfo.InvariantCulture,
                    "'{0}' is {1} bytes, more than the {2} bytes the plugin keeps as a safety copy; nothing was changed",
                    System.IO.Path.GetFileName(path), len, maxBytes));
            s.Existed = true;
            s.Bytes = File.ReadAllBytes(path);
            return s;
        }
    }

    /// <summary>
    /// Carries what Recheck, Finish and Discard need between Prepare or PrepareNew and the editor's
    /// write.
    /// </summary>
    public sealed class PrefabFileJob
    {
        public string Name;          // the user's prefab name (for messages)
        public string PfabPath;      // Assets\Prefabs\NAME.pfab
        public string MetaPath;      // ...pfab.pmeta
        public FileSnapshot Pfab;
        public FileSnapshot Meta;
        /// <summary>The dry run's serialisation the written .pfab is checked against.</summary>
        public byte[] Expected;
        /// <summary>true when the run had to create both files (they were absent before); a failed
        /// write then removes them instead of restoring a snapshot.</summary>
        public bool IsNew;
        public string AssetsFolder;  // the mod's Assets folder
    }

    /// <summary>
    /// The result of Finish or Discard. Ok is set only by Finish, and only when no problem was
    /// found.
    /// </summary>
    public sealed class PrefabFileOutcome
    {
        public string Name;
        public bool Ok;
        public long Length;
        public bool Identical;       // the file matches Expected apart from the root active flag
        public string Problem;       // why the write was not accepted (null when Ok)
        public bool Restored;
        public bool Removed;
        public bool NotWritten;      // the file still holds its previous content
        public List<string> Warnings = new List<string>();
        public List<string> PreservedSnapshots = new List<string>();
        /// <summary>why the previous state could not be put back (null when it was).</summary>
        public string RestoreProblem;

        public JObject ToJson()
        {
            JObject o = new JObject {
                ["name"] = Name, ["ok"] = Ok, ["sizeBytes"] = Length
            };
            if (PreservedSnapshots.Count > 0)
                o["preservedSnapshots"] = new JArray(PreservedSnapshots.ToArray());
            if (Problem != null) o["problem"] = Problem;
            if (Restored) o["restoredPreviousContent"] = true;
            if (Removed) o["removedFiles"] = true;
            if (RestoreProblem != null) o["restoreProblem"] = RestoreProblem;
            if (Warnings.Count > 0) o["warnings"] = new JArray(Warnings.ToArray());
            return o;
        }
    }

    /// <summary>
    /// Snapshot / verify / restore around a prefab write. Prepare serialises the prefab and snapshots
    /// the target files before the editor writes; Finish verifies the written .pfab and .pmeta and,
    /// when they are not accepted, restores the snapshot (or removes files the run created). Every
    /// path is checked against the mod folder before anything is written or deleted.
    /// </summary>
    public static class PrefabWriteGuard
    {
        /// <summary>Largest existing target file the plugin will read into memory for its safety copy.</summary>
        public const long MaxSnapshotBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Suffix of the temporary file a restore writes next to the target before swapping it into
        /// place (a suffixed name with a random part is used when one is already there).
        /// </summary>
        public const string RestoreTempSuffix = ".mcp-restore.tmp";

        /// <summary>Folder inside the mod root that the safety copies of failed restores are kept in;
        /// vetted with SandboxPath.RequireFolderInsideMod at the point of use.</summary>
        public const string RecoveryFolder = "McpRecovery";

        /// <summary>Suffix of the safety copies ("&lt;file name&gt;.&lt;UTC time, yyyyMMdd-HHmmss-fff&gt;.mcp-snapshot").</summary>
        public const string SnapshotSuffix = ".mcp-snapshot";

        /// <summary>Which step the last Swap ran ("replace", "move" or "copy-fallback"); diagnostic
        /// only.</summary>
        public static string LastSwap;

        /// <summary>
        /// Serialises the prefab BEFORE the editor is asked to write, so a serialiser that throws fails
        /// here with its own file untouched, and snapshots both target files.
        /// </summary>
        public static PrefabFileJob Prepare(string name, string pfabPath, string assetsFolder,
            Func<byte[]> dryRun)
        {
            // The path is vetted before the dry run, so a refused target never costs a
            // serialisation.
            RequirePath(assetsFolder, pfabPath, name, false);
            byte[] expected;
            try
            {
                // Runs before the snapshots are taken; a throw here leaves both target files
                // untouched.
                expected = dryRun();
            }
            catch (Exception e)
            {
                throw new RpcException("INVALID_STATE", "the prefab '" + name + "' cannot be serialised (" +
                    e.GetType().Name + ": " + e.Message +
                    "); writing it would leave a truncated .pfab that makes the whole mod fail to load, so " +
                    "nothing was written. Fix or remove the object that fails (a component value that throws " +
                    "when saved), then retry");
            }
            // The dry-run bytes must pass the same header and length check that VerifyPfab applies
            // to the written file.
            string why = PfabFormat.CheckBytes(expected);
            if (why != null)
                throw new RpcException("INVALID_STATE", "the dry run of the prefab '" + name +
                    "' produced unusable data (" + why + "); nothing was written");
            // Snapshots are taken last. FileSnapshot.Take can still refuse a folder or an
            // oversized file, before anything is written.
            return new PrefabFileJob {
                Name = name,
                PfabPath = pfabPath,
                MetaPath = pfabPath + ".pmeta",
                AssetsFolder = assetsFolder,
                Expected = expected,
                Pfab = FileSnapshot.Take(pfabPath, MaxSnapshotBytes),
                Meta = FileSnapshot.Take(pfabPath + ".pmeta", MaxSnapshotBytes)
            };
        }

        /// <summary>A brand-new prefab: nothing may already exist at these paths.</summary>
        public static PrefabFileJob PrepareNew(string name, string pfabPath, string assetsFolder)
        {
            RequirePath(assetsFolder, pfabPath, name, true);
            if (!AssetImportRules.IsFree(pfabPath))
                throw new RpcException("ALREADY_EXISTS", "'" + Path.GetFileName(pfabPath) +
                    "' (or its .pmeta) already exists; nothing was created");
            // Expected stays null, so VerifyPfab checks only the header and length of the new
            // file, not its content. IsNew makes Repair delete rather than restore.
            return new PrefabFileJob {
                Name = name,
                PfabPath = pfabPath,
                MetaPath = pfabPath + ".pmeta",
                AssetsFolder = assetsFolder,
                IsNew = true,
                Pfab = new FileSnapshot { Path = pfabPath },
                Meta = new FileSnapshot { Path = pfabPath + ".pmeta" }
            };
        }

        private static void RequirePath(string assetsFolder, string pfabPath, string name, bool directlyInPrefabsFolder)
        {
            bool ok = string.Equals(Path.GetExtension(pfabPath), ".pfab", StringComparison.OrdinalIgnoreCase)
                && AssetImportRules.IsStrictlyUnder(assetsFolder, pfabPath);
            // For a new prefab the file's parent folder must be exactly Assets\Prefabs
            // (case-insensitive), not a subfolder of it.
            if (ok && directlyInPrefabsFolder)
                ok = string.Equals(Path.GetDirectoryName(Path.GetFullPath(pfabPath)),
                    Path.GetFullPath(Path.Combine(assetsFolder, "Prefabs")), StringComparison.OrdinalIgnoreCase);
            if (!ok)
                throw new RpcException("INVALID_STATE", "the file of the prefab '" + name + "' is not a .pfab inside the mod's Assets folder" +
                    (directlyInPrefabsFolder ? "\\Prefabs" : string.Empty) + "; the plugin does not protect or write it");
            // Both the .pfab and its .pmeta are vetted, since the editor writes both.
            string modRoot = AssetImportRules.ModRootOf(Path.GetFullPath(assetsFolder));
            SandboxPath.RequireInsideMod(modRoot, pfabPath, "the prefab '" + name + "' (.pfab)");
            SandboxPath.RequireInsideMod(modRoot, pfabPath + ".pmeta", "the prefab '" + name + "' (.pmeta)");
        }

        /// <summary>Rechecks the target files right before the editor touches them (links / reparse
        /// points may have appeared after the access check).</summary>
        public static void Recheck(PrefabFileJob job)
        {
            // Unlike LinkProblem, this lets the containment exception propagate to the caller.
            string modRoot = AssetImportRules.ModRootOf(Path.GetFullPath(job.AssetsFolder));
            SandboxPath.RequireInsideMod(modRoot, job.PfabPath, "the prefab '" + job.Name + "' (.pfab)");
            SandboxPath.RequireInsideMod(modRoot, job.MetaPath, "the prefab '" + job.Name + "' (.pmeta)");
        }

        /// <summary>
        /// Verifies the files written by the editor against the serialisation the plugin computed
        /// before the call, and restores the snapshot (or removes the new files) if anything is off.
        /// The returned outcome carries Problem != null when the write must not be accepted.
        /// </summary>
        public static PrefabFileOutcome Finish(PrefabFileJob job)
        {
            var o = new PrefabFileOutcome { Name = job.Name };
            try
            {
                // The .pfab problem takes precedence. The .pmeta is checked regardless, but its
                // problem is reported only when the .pfab passed.
                o.Problem = VerifyPfab(job, o);
                string metaProblem = VerifyMeta(job);
                if (o.Problem == null && metaProblem != null)
                    o.Problem = metaProblem;
            }
            catch (Exception e)
            {
                // A verification that throws is treated as a failed write, so Repair still runs.
                o.Problem = "could not verify the files: " + e.Message;
            }
            if (o.Problem == null)
            {
                o.Ok = true;
                return o;
            }
            Repair(job, o);
            return o;
        }

        private static string VerifyPfab(PrefabFileJob job, PrefabFileOutcome o)
        {
            if (!File.Exists(job.PfabPath))
                return "'" + Path.GetFileName(job.PfabPath) + "' does not exist after the write";
            byte[] bytes = File.ReadAllBytes(job.PfabPath);
            o.Length = bytes.Length;
            string why = PfabFormat.CheckBytes(bytes);
            if (why != null) return why;
            if (job.Expected != null)
            {
                // The file still equals the snapshot but not the expected bytes, so the editor did
                // not write it. When the expected bytes equal the old content, an unchanged file
                // is accepted.
                if (!job.IsNew && job.Pfab.Existed && job.Pfab.Bytes != null &&
                    job.Pfab.Bytes.Length == bytes.Length && job.Pfab.Bytes.SequenceEqual(bytes) &&
                    !bytes.SequenceEqual(job.Expected))
                {
                    o.NotWritten = true;
                    return "the file was not rewritten (it still has its previous content, the editor did not write the new state)";
                }
                // Lengths are compared first because SameApartFromRootActive returns false for
                // different lengths; a size mismatch rejects the write.
                if (bytes.Length != job.Expected.Length)
                    return string.Format(CultureInfo.InvariantCulture,
                        "the file is {0} bytes but the editor's serializer produced {1} bytes in memory " +
                        "(truncated or incomplete write)", bytes.Length, job.Expected.Length);
                o.Identical = PfabFormat.SameApartFromRootActive(bytes, job.Expected);
                // Same length but different content is only a warning: the file is kept and the
                // write is accepted.
                if (!o.Identical)
                    o.Warnings.Add("the file has the expected length but its content differs from the " +
                        "in-memory serialisation (not only the root active flag); the file was kept");
            }
            return null;
        }

        private static string VerifyMeta(PrefabFileJob job)
        {
            if (!File.Exists(job.MetaPath))
                return "'" + Path.GetFileName(job.MetaPath) + "' does not exist after the write";
            byte[] bytes = File.ReadAllBytes(job.MetaPath);
            // Only emptiness and JSON syntax are checked; the .pmeta's content is not compared
            // with anything.
            if (bytes.Length == 0)
                return "the .pmeta is empty";
            try
            {
                JToken.Parse(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception e)
            {
                return "the .pmeta is not valid JSON (" + e.Message + ")";
            }
            return null;
        }

        /// <summary>
        /// Restores both files so a failed write never leaves its own changes on disk: either the
        /// byte-for-byte snapshot from before the write, or - for a brand-new prefab - the removal of
        /// the files that the failed call created. Content that could not be put back is kept in the
        /// mod's RecoveryFolder (a folder the game does not read) and named in the result.
        /// </summary>
        private static void Repair(PrefabFileJob job, PrefabFileOutcome o)
        {
            var problems = new List<string>();
            if (job.IsNew)
            {
                // nothing existed before the call: remove whatever the call created (same scope rules
                // as the restore branch, so a reparse point / foreign path is never deleted)
                string[] created = { job.PfabPath, job.MetaPath };
                for (int i = 0; i < created.Length; i++)
                {
                    string p = created[i];
                    try
                    {
                        // A path must pass both the scope rule and the link check before it is
                        // deleted.
                        if (!RemovablePath(job, p))
                        {
                            problems.Add("not deleted (not a prefab file inside the mod's Assets\\Prefabs folder): " + p);
                            continue;
                        }
                        string link = LinkProblem(job, p);
                        if (link != null)
                        {
                            problems.Add("not deleted (" + link + ")");
                            continue;
                        }
                        // A file the call never created is skipped, so Removed reports only actual
                        // deletions.
                        if (File.Exists(p))
                        {
                            // Clears the read-only attribute, which would otherwise make
                            // File.Delete fail.
                            File.SetAttributes(p, FileAttributes.Normal);
                            File.Delete(p);
                            o.Removed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        problems.Add("could not delete " + Path.GetFileName(p) + ": " + e.Message);
                    }
                }
            }
            else
            {
                FileSnapshot[] snaps = { job.Pfab, job.Meta };
                for (int i = 0; i < snaps.Length; i++)
                {
                    FileSnapshot s = snaps[i];
                    try
                    {
                        // vet the path before anything else: a scope violation must surface as a problem
                        // before the path is handed to a restore or a delete
                        string link = LinkProblem(job, s.Path);
                        if (s.Existed)
                        {
                            // A file whose bytes already equal the snapshot needs no write, even
                            // when its path fails the link check.
                            if (File.Exists(s.Path) && File.ReadAllBytes(s.Path).SequenceEqual(s.Bytes))
                                continue; // back to the pre-write content
                            // Only the write is refused for a path that fails the check; that
                            // refusal is reported and a safety copy is kept.
                            if (link != null)
                            {
                                string kept = s.Bytes != null ? PreserveSnapshot(job, s, o) : null;
                                problems.Add("not restored (" + link + ")" + (kept != null
                                    ? "; its content from before the write was kept in '" + kept + "' inside the mod folder" : ""));
                                continue;
                            }
                            // Written through a temporary file and read back. Any mismatch throws
                            // into the catch below, which keeps a safety copy.
                            AtomicWrite(s.Path, s.Bytes,
                                AssetImportRules.ModRootOf(Path.GetFullPath(job.AssetsFolder)));
                            o.Restored = true;
                        }
                        else if (File.Exists(s.Path) && RemovablePath(job, s.Path))
                        {
                            // No file existed before the call, so a file present now was created
                            // by it. It is deleted only if it passes the scope and link checks.
                            if (link != null)
                            {
                                problems.Add("not deleted (" + link + ")");
                                continue;
                            }
                            File.SetAttributes(s.Path, FileAttributes.Normal);
                            File.Delete(s.Path);
                            o.Removed = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // A safety copy is kept only for a file that had content before the call;
                        // a file due for deletion has nothing to save.
                        string snapNote = s.Existed && s.Bytes != null
                            ? PreserveSnapshot(job, s, o) : null;
                        problems.Add("RESTORE FAILED for " + Path.GetFileName(s.Path) + " (" +
                            e.GetType().Name + ": " + e.Message + "); " + (snapNote != null
                            ? "its content from before the write was kept in '" + snapNote + "' inside the mod " +
                              "folder (a folder the game does not read): copy it back over '" +
                              Path.GetFileName(s.Path) + "' by hand before reopening the mod"
                            : "its safety copy could not be kept on disk either; do not reopen the mod " +
                              "before checking the file"));
                    }
                }
            }
            // The problems of both files are joined, so one failure does not hide the other.
            if (problems.Count > 0)
                o.RestoreProblem = string.Join("; ", problems.ToArray());
        }

        /// <summary>Writes the snapshot's bytes as a dated file into the mod's RecoveryFolder; returns
        /// its name relative to the mod root, or null when it could not be kept.</summary>
        private static string PreserveSnapshot(PrefabFileJob job, FileSnapshot s, PrefabFileOutcome o)
        {
            // Any failure here, including the containment checks, yields null instead of replacing
            // the restore failure being reported.
            try
            {
                string modRoot = AssetImportRules.ModRootOf(Path.GetFullPath(job.AssetsFolder));
                string folder = Path.Combine(modRoot, RecoveryFolder);
                SandboxPath.RequireFolderInsideMod(modRoot, folder, "keeping the safety copy");
                Directory.CreateDirectory(folder);
                // The millisecond UTC stamp keeps repeated copies of the same file apart.
                string fileName = Path.GetFileName(s.Path) + "." +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + SnapshotSuffix;
                string target = Path.Combine(folder, fileName);
                // The full file path is rechecked after the folder, since the file name is joined
                // onto it.
                SandboxPath.RequireInsideMod(modRoot, target, "keeping the safety copy");
                // CreateNew never overwrites an earlier copy; a name clash throws and yields null.
                using (var f = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    f.Write(s.Bytes, 0, s.Bytes.Length);
                    f.Flush(true);
                }
                // Reported relative to the mod root, with a forward slash.
                string kept = RecoveryFolder + "/" + fileName;
                o.PreservedSnapshots.Add(kept);
                return kept;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Why the path must not be touched (a link, a path outside the mod), or null when it
        /// is safe.</summary>
        private static string LinkProblem(PrefabFileJob job, string p)
        {
            string unusedAbs, unusedDenied;
            try
            {
                // A check that cannot run is returned as a reason, so the caller treats the path
                // as not to be touched.
                return SandboxPath.Check(AssetImportRules.ModRootOf(Path.GetFullPath(job.AssetsFolder)),
                    p, out unusedAbs, out unusedDenied);
            }
            catch (Exception e)
            {
                return "the path cannot be checked: " + e.Message;
            }
        }

        /// <summary>Only a .pfab or .pfab.pmeta inside the Assets folder may be deleted by the plugin.</summary>
        private static bool RemovablePath(PrefabFileJob job, string p)
        {
            string full = Path.GetFullPath(p);
            // Example: "X.pfab.pmeta" is judged as "X.pfab", so both files of a prefab qualify.
            string logical = Path.GetExtension(full).ToLowerInvariant() == ".pmeta"
                ? full.Substring(0, full.Length - ".pmeta".Length) : full;
            return AssetImportRules.IsStrictlyUnder(job.AssetsFolder, full)
                && string.Equals(Path.GetExtension(logical), ".pfab", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Puts the temporary file in place of the target: a move when there is no target yet,
        /// otherwise File.Replace, falling back to an overwriting copy where the host does not
        /// support it. LastSwap records which step ran.
        /// </summary>
        static void Swap(string temp, string path)
        {
            // With no target a move is enough; File.Replace needs an existing destination.
            if (!File.Exists(path))
            {
                MoveOp(temp, path);
                LastSwap = "move";
                return;
            }
            try
            {
                ReplaceOp(temp, path);
                LastSwap = "replace";
            }
            catch (PlatformNotSupportedException)
            {
                // Overwrites the target from the temporary file, which AtomicWrite's finally then
                // deletes.
                CopyOp(temp, path, true);
                LastSwap = "copy-fallback";
            }
            catch (NotImplementedException)
            {
                CopyOp(temp, path, true);
                LastSwap = "copy-fallback";
            }
        }

        /// <summary>
        /// Writes a file through a sibling temporary that is then swapped over the target, and reads
        /// the result back to check it matches `bytes`. The target is never rewritten in place.
        /// </summary>
        public static void AtomicWrite(string path, byte[] bytes, string modRoot = null)
        {
            // The temporary is normally "<target>.mcp-restore.tmp". If a leftover file has that
            // name, an 8-hex-character random part avoids reusing it.
            string tempPath = path + RestoreTempSuffix;
            if (File.Exists(tempPath))
                tempPath = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + RestoreTempSuffix;
            if (modRoot != null)
            {
                // last-mile containment check of every file this write touches (target and temporary)
                SandboxPath.RequireInsideMod(modRoot, path, "restoring the safety copy");
                SandboxPath.RequireInsideMod(modRoot, tempPath, "restoring the safety copy (temporary file)");
            }
            try
            {
                // CreateNew fails rather than overwrite a file at the temporary path. Flush(true)
                // pushes the bytes to disk before the swap.
                using (var f = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    f.Write(bytes, 0, bytes.Length);
                    f.Flush(true);
                }
                Swap(tempPath, path);
                // The read-back turns a partial or wrong swap into an exception, which Repair
                // reports together with a safety copy.
                byte[] readBack = File.ReadAllBytes(path);
                if (readBack.Length != bytes.Length || !readBack.SequenceEqual(bytes))
                    throw new IOException("the restored file does not match the safety copy");
            }
            finally
            {
                // After a move or replace the temporary is gone. After a copy fallback or a
                // failure it is removed here, and a failed delete is ignored so it cannot mask the
                // original exception.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (Exception) { }
            }
        }

        /// <summary>The file operations Swap uses; replaceable, ResetFileOps restores the defaults.</summary>
        public static Action<string, string> ReplaceOp = (temp, path) => File.Replace(temp, path, null);
        /// <summary>
        /// These are public and reassignable so the swap steps can be substituted; ResetFileOps
        /// must set the same defaults as these initialisers.
        /// </summary>
        public static Action<string, string, bool> CopyOp = File.Copy;
        public static Action<string, string> MoveOp = File.Move;

        /// <summary>
        /// Abandons a job with `reason`: restores the snapshot (or removes the new files) and returns
        /// the outcome.
        /// </summary>
        public static PrefabFileOutcome Discard(PrefabFileJob job, string reason)
        {
            // Ok stays false, and Repair runs exactly as after a failed verification.
            var o = new PrefabFileOutcome { Name = job.Name, Problem = reason };
            Repair(job, o);
            return o;
        }

        public static string Describe(IEnumerable<PrefabFileOutcome> failed)
        {
            // Restored is reported in preference to Removed when both are set.
            return string.Join("; ", failed.Select(f => "'" + f.Name + "': " + f.Problem +
                (f.Restored ? " (previous file content restored)" : f.Removed ? " (the broken file was removed)" : string.Empty) +
                (f.RestoreProblem != null ? " [" + f.RestoreProblem + "]" : string.Empty)).ToArray());
        }

        public static void ResetFileOps()
        {
            ReplaceOp = (temp, path) => File.Replace(temp, path, null);
            CopyOp = File.Copy;
            MoveOp = File.Move;
        }
    }
}
