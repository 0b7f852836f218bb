namespace PummelPartyMcp.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Self-recovery for an interrupted asset import. Before an import, a small journal
    /// records the target file (relative to the mod root), its SHA-256 and whether its
    /// .pmeta existed before. When the journal is still there on recovery and the target
    /// file still has the recorded content, the file is moved aside under a name the game
    /// no longer decodes (and its .pmeta too, if the import created it); the journal is
    /// then removed.
    /// </summary>
    public static class ImportJournal
    {
        public const string FileName = "import-pending.json";

        /// <summary>Suffix for files moved aside by the recovery.</summary>
        public const string FailedSuffix = ".mcp-import-failed";

        /// <summary>Journal path inside the mod's McpRecovery folder.</summary>
        public static string PathOf(string modRoot) =>
            Path.Combine(modRoot, "McpRecovery", FileName);

        /// <summary>Writes the journal for one import target.</summary>
        public static void Write(string modRoot, ImportDestination d, string sha256, bool metaExistedBefore)
        {
            string folder = Path.Combine(modRoot, "McpRecovery");
            // The folder is checked before it is created; the journal path is checked separately
            // after.
            SandboxPath.RequireFolderInsideMod(modRoot, folder, "import_asset (journal)");
            Directory.CreateDirectory(folder);
            string path = PathOf(modRoot);
            SandboxPath.RequireInsideMod(modRoot, path, "import_asset (journal)");
            // The full root with trailing separators removed, plus one character for the
            // separator, is cut off. For example, "C:\Mods\A\" trims to length 9, so
            // "C:\Mods\A\Assets\x.png" becomes "Assets\x.png".
            string relative = d.FullPath.Substring(Path.GetFullPath(modRoot).TrimEnd('\\', '/').Length + 1);
            JObject json = new JObject
            {
                ["relativePath"] = relative,
                ["sha256"] = sha256,
                ["metaExistedBefore"] = metaExistedBefore,
                ["startedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };
            // Written before the import starts, so an interruption leaves it behind for Recover.
            File.WriteAllText(path, json.ToString());
        }

        /// <summary>Removes the journal after a finished import; failures are ignored.</summary>
        public static void Clear(string modRoot)
        {
            try
            {
                string path = PathOf(modRoot);
                // Deleted only when the sandbox check returns null.
                if (File.Exists(path) && SandboxPath.Check(modRoot, path, out _, out _) == null)
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static string Sha(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                // 64 lowercase hex characters without dashes; the comparison in Recover ignores
                // case anyway.
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static string FreeName(string basePath)
        {
            if (!File.Exists(basePath) && !Directory.Exists(basePath))
            {
                return basePath;
            }

            // A taken name gets a UTC timestamp to the millisecond; that result is not checked
            // again.
            return basePath + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Recovers one mod from a left-over journal. Returns the messages describing what
        /// was done; problems are reported as messages, never thrown.
        /// </summary>
        public static List<string> Recover(string modRoot)
        {
            List<string> messages = new List<string>();
            try
            {
                string journal = PathOf(modRoot);
                if (!File.Exists(journal))
                {
                    return messages;
                }

                // An invalid mod folder name leaves the journal untouched and reports nothing.
                if (TestModName.Validate(Path.GetFileName(Path.GetFullPath(modRoot).TrimEnd('\\', '/'))) != null)
                {
                    return messages;
                }

                JObject json = JObject.Parse(File.ReadAllText(journal));
                string relative = (string)json["relativePath"];
                string sha256 = (string)json["sha256"];
                // A missing flag counts as true, so the .pmeta is then left in place.
                bool metaExistedBefore = json["metaExistedBefore"] == null || (bool)json["metaExistedBefore"];
                string target = relative == null ? null : Path.GetFullPath(Path.Combine(modRoot, relative));

                // Every condition must hold. A target outside Assets, of an unknown kind, missing,
                // or with content that differs from the journaled hash is not moved.
                if (target != null
                    && AssetImportRules.IsStrictlyUnder(Path.Combine(modRoot, "Assets"), target)
                    && AssetImportRules.TryKind(Path.GetExtension(target).ToLowerInvariant(), out AssetImportKind kind)
                    && File.Exists(target)
                    && sha256 != null
                    && string.Equals(Sha(target), sha256, StringComparison.OrdinalIgnoreCase))
                {
                    string moved = FreeName(target + FailedSuffix);
                    SandboxPath.RequireAllInsideMod(modRoot, new[] { target, moved }, "import recovery");
                    File.Move(target, moved);
                    messages.Add("moved the interrupted import " + relative + " to " + Path.GetFileName(moved)
                        + " (the game no longer decodes it)");

                    string meta = target + ".pmeta";
                    // Only a .pmeta that did not exist before the import is moved; an earlier one
                    // stays.
                    if (!metaExistedBefore && File.Exists(meta))
                    {
                        string movedMeta = FreeName(target + ".mcp-import-failed.pmeta");
                        SandboxPath.RequireAllInsideMod(modRoot, new[] { meta, movedMeta }, "import recovery");
                        File.Move(meta, movedMeta);
                        messages.Add("moved its .pmeta to " + Path.GetFileName(movedMeta));
                    }
                }
                else
                {
                    messages.Add("journal for " + (relative ?? "?") + " found, but the file is gone or changed: nothing moved");
                }

                // Reached on both branches, so each journal is acted on once. An exception before
                // this point keeps the journal, and a later run retries.
                SandboxPath.RequireInsideMod(modRoot, journal, "import recovery");
                File.Delete(journal);
            }
            catch (Exception e)
            {
                messages.Add("import recovery problem: " + e.Message);
            }

            return messages;
        }

        /// <summary>Runs the recovery for every valid mod folder under the mods folder.</summary>
        public static List<string> RecoverAll(string modsFolder)
        {
            List<string> messages = new List<string>();
            try
            {
                if (string.IsNullOrEmpty(modsFolder) || !Directory.Exists(modsFolder))
                {
                    return messages;
                }

                foreach (string mod in Directory.GetDirectories(modsFolder))
                {
                    // Folders with invalid names and reparse points are skipped.
                    if (TestModName.IsValid(Path.GetFileName(mod)) && !SandboxPath.Probe(mod).IsReparsePoint)
                    {
                        foreach (string line in Recover(mod))
                        {
                            messages.Add(Path.GetFileName(mod) + ": " + line);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                messages.Add("import recovery problem: " + e.Message);
            }

            return messages;
        }
    }
}
