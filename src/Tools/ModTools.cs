/*
 * Registers four editor tools: list_mods, which reads the editor's mod list, and three writes that
 * create, open or save a test mod. Create and open do their checks and the switch right away, then
 * hand a callback to the frame poller, which completes or fails the invocation once the editor
 * stops loading. The static s_lifecyclePending flag is set for that whole wait, and create, open
 * and save refuse to start while it is set. Save runs the editor's save, checks the prefab files
 * it prepared beforehand, and reports a partial failure instead of success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Mod-level tools: listing the mods the editor sees, and the three test-mod lifecycle writes
    /// (<c>create_test_mod</c>, <c>open_test_mod</c>, <c>save_mod</c>).
    /// </summary>
    internal static class ModTools
    {
        /// <summary>Upper bound for waiting until the game reports a freshly started load as done.</summary>
        public static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Passed as the dispatch timeout for create_test_mod and open_test_mod; it is 5 s above
        /// LoadTimeout, and CommitLifecycle shrinks the actual load wait further to what the reply
        /// budget leaves.
        /// </summary>
        private static readonly TimeSpan DispatchTimeout = TimeSpan.FromSeconds(35);

        // Budget committed before a lifecycle switch begins.
        private static readonly TimeSpan MinLoadBudget = TimeSpan.FromSeconds(10);
        // The load wait is additionally capped by what is left of the call's reply budget, minus a margin for
        // turning its verdict into a reply.
        private static readonly TimeSpan LoadReplyMargin = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Committed by save_mod once its refusals have passed and before anything is written.
        /// </summary>
        private static readonly TimeSpan SaveBudget = CommitBudgets.Save;

        /// <summary>
        /// Set while a create/open call waits for its mod to load; other lifecycle writes are refused meanwhile.
        /// </summary>
        private static bool s_lifecyclePending;

        /// <summary>
        /// Stays null when Register receives none, so every use goes through ?. or a null check.
        /// </summary>
        private static EditServices s_services;

        /// <param name="services">Receives change notifications from the save path (save_mod); may be null.</param>
        public static void Register(ToolRegistry registry, FramePoller poller, IPluginLog log, EditServices services)
        {
            // Kept in a static field because the tool callbacks and helpers below are static and
            // reach it from there.
            s_services = services;

            // Runs on the main thread because it reads live editor state.
            registry.Register(ToolDefinition.Read("list_mods", ctx => ctx.OnMainThread<JArray>(ListMods)));

            // The guard is keyed on the parsed name, so the parse step below must run before the
            // guard can decide.
            registry.Register(ToolDefinition.Write("create_test_mod",
                WriteGuard.Lifecycle(a => ((CreateArgs)a).Name),
                ctx =>
                {
                    // Only the exact strings "Minigame" and "Board" are accepted; "board" is
                    // rejected, and an absent value means Minigame.
                    string type = ctx.GetString("type", false) ?? "Minigame";
                    PummelModType modType;
                    if (type == "Minigame") modType = PummelModType.Minigame;
                    else if (type == "Board") modType = PummelModType.Board;
                    else throw RpcException.InvalidParams("'type' must be \"Minigame\" or \"Board\"");
                    return new CreateArgs
                    {
                        Name = ctx.GetString("name", true),
                        Type = modType,
                        DiscardUnsaved = ctx.GetBool("discardUnsaved", false),
                    };
                },
                inv => CreateTestMod(inv, poller, log),
                DispatchTimeout));

            // Same shape as create_test_mod: the guard reads the name from OpenArgs, and the load
            // wait runs under DispatchTimeout.
            registry.Register(ToolDefinition.Write("open_test_mod",
                WriteGuard.Lifecycle(a => ((OpenArgs)a).Name),
                ctx => new OpenArgs
                {
                    Name = ctx.GetString("name", true),
                    DiscardUnsaved = ctx.GetBool("discardUnsaved", false),
                },
                inv => OpenTestMod(inv, poller, log),
                DispatchTimeout));

            // Takes no arguments (null parser) and needs an open mod; its timeout comes from
            // CommitBudgets rather than the lifecycle timeouts.
            registry.Register(ToolDefinition.Write("save_mod",
                WriteGuard.OpenMod(false),
                null,
                inv => SaveMod(inv, log),
                CommitBudgets.SaveTimeout));
        }

        // ------------------------------------------------------------------ list_mods

        private static JArray ListMods()
        {
            var editor = EditorAccess.RequireEditor();
            var manager = editor.GetAvailableModManager();
            if (manager == null) throw RpcException.Internal("the editor has no available-mod manager");
            PummelMod current = editor.CurrentMod;
            // With no mod open this stays null, so every row reports isOpen false.
            string currentFolder = current == null ? null : EditorAccess.ModFolderName(current);

            var rows = new List<JObject>();
            EditorAvailableMod[] mods = manager.GetAvailableMods().ToArray();
            foreach (EditorAvailableMod am in mods)
            {
                // The manager may hold a full path; only the last segment is reported, e.g.
                // "C:\Mods\Foo\" becomes "Foo".
                string folderName = LeafName(am.ModFolderName);
                // isTestMod needs both the mod name and the folder name to pass TestModName;
                // isOpen compares folders case-insensitively.
                rows.Add(new JObject
                {
                    ["name"] = am.ModName,
                    ["folderName"] = folderName,
                    ["type"] = am.ModType.ToString(),
                    ["isTestMod"] = TestModName.IsValid(am.ModName) && TestModName.IsValid(folderName),
                    ["isOpen"] = currentFolder != null && folderName != null
                                 && string.Equals(folderName, currentFolder, StringComparison.OrdinalIgnoreCase),
                });
            }
            // Rows are sorted by folder name ignoring case, then by mod name ordinally; a null
            // name sorts as an empty string.
            return new JArray(rows.OrderBy(r => (string)r["folderName"] ?? "", StringComparer.OrdinalIgnoreCase)
                                  .ThenBy(r => (string)r["name"] ?? "", StringComparer.Ordinal).ToArray());
        }

        // ------------------------------------------------------------------ create_test_mod

        private static void CreateTestMod(WriteInvocation inv, FramePoller poller, IPluginLog log)
        {
            CreateArgs args = inv.ArgsAs<CreateArgs>();
            var editor = EditorAccess.RequireEditor();
            // The pending-load refusal comes before any file system or mod-list work.
            RefuseIfLifecyclePending();
            string modRoot = RequireModFolder();

            EditorAvailableModManager manager = editor.GetAvailableModManager();
            RefuseIfBrokenModList(manager);

            // Switch-away refusals run before the name checks, so a blocked switch is reported
            // even when the name is also unusable.
            CheckCanSwitchAway(editor, args.DiscardUnsaved);
            if (!EditorPopup.IsValidFilenameInput(args.Name))
                throw RpcException.InvalidParams("'" + args.Name + "' is not a valid mod folder name");

            string modPath = Path.Combine(modRoot, args.Name);
            // The folder scan ignores case, so "foo" is refused when "Foo" exists, on any file
            // system.
            foreach (string dir in Directory.GetDirectories(modRoot))
            {
                if (string.Equals(Path.GetFileName(dir), args.Name, StringComparison.OrdinalIgnoreCase))
                    throw new RpcException("ALREADY_EXISTS",
                        "a mod folder named '" + Path.GetFileName(dir) + "' already exists");
            }
            // Also catches a plain file of that name, which GetDirectories does not return.
            if (File.Exists(modPath) || Directory.Exists(modPath))
                throw new RpcException("ALREADY_EXISTS", "'" + args.Name + "' already exists in the mod folder");
            // The editor's list can name a mod whose folder is called something else, so list
            // names are checked separately from folders.
            foreach (EditorAvailableMod am in manager.GetAvailableMods())
            {
                if (am.ModName != null && string.Equals(am.ModName, args.Name, StringComparison.OrdinalIgnoreCase))
                    throw new RpcException("ALREADY_EXISTS",
                        "a mod named '" + am.ModName + "' already exists (folder '" + LeafName(am.ModFolderName) + "')");
            }
            // Each folder's Meta.json name is checked too; folders whose Meta.json is missing or
            // unreadable are skipped here.
            foreach (string dir in Directory.GetDirectories(modRoot))
            {
                string modName = ReadMetaName(dir);
                if (modName != null && string.Equals(modName, args.Name, StringComparison.OrdinalIgnoreCase))
                    throw new RpcException("ALREADY_EXISTS",
                        "a mod named '" + modName + "' already exists (folder '" + Path.GetFileName(dir) + "')");
            }

            // Every refusal is done; from here on the call is committed and a failure is reported
            // through the invocation.
            TimeSpan limit = CommitLifecycle(inv);

            // The list gets an entry for the new mod before the editor creates it, with the name
            // used as both mod name and folder.
            var tempEntry = new EditorAvailableMod(args.Name, args.Name, args.Type, DateTime.Now);
            manager.AddAvailableMod(tempEntry);
            try
            {
                editor.CreateNewMod(modPath, args.Type, null);
            }
            catch
            {
                // If the folder was not created, the temp entry leaves the in-memory list again.
                if (!Directory.Exists(modPath)) manager.GetAvailableMods().Remove(tempEntry);
                // The entry is removed only if no folder exists; if the folder was created, it
                // stays listed even though the creation threw.
                throw;
            }
            // CreateNewMod is expected to make the new mod current; a null here means it did not.
            PummelMod pm = editor.CurrentMod;
            if (pm == null) throw RpcException.Internal("CreateNewMod did not open the new mod");

            log.Info("create_test_mod: creating '" + args.Name + "' (" + args.Type + ")");

            string dataDir = Path.Combine(modPath, "Data");
            string metaFile = Path.Combine(dataDir, "Meta.json");
            string wsFile = Path.Combine(dataDir, "WorkshopItem.json");
            // Besides the editor finishing its load, creation waits until both Meta.json and
            // WorkshopItem.json exist in Data.
            WaitForLoad(inv, poller, pm, limit, "was created",
                extraReady: () => File.Exists(metaFile) && File.Exists(wsFile),
                onReady: () =>
                {
                    // The loaded folder must match the requested name exactly, and its mod name
                    // must pass TestModName, before the summary is returned.
                    if (!string.Equals(EditorAccess.ModFolderName(pm), args.Name, StringComparison.Ordinal)
                        || !TestModName.IsValid(EditorAccess.ModName(pm)))
                        throw RpcException.Internal("the created mod does not have the expected name");
                    GameEditorGuardHost.EnforceDefaultWorkshopId(pm, log);
                    return ModSummary(pm);
                });
        }

        // ------------------------------------------------------------------ open_test_mod

        private static void OpenTestMod(WriteInvocation inv, FramePoller poller, IPluginLog log)
        {
            OpenArgs args = inv.ArgsAs<OpenArgs>();
            var editor = EditorAccess.RequireEditor();
            RefuseIfLifecyclePending();

            PummelMod current = editor.CurrentMod;
            // The same folder, matched with exact case and already loaded, is answered at once
            // with alreadyOpen true; no commit, no switch checks and no load wait happen.
            if (current != null && current.IsLoaded
                && string.Equals(EditorAccess.ModFolderName(current), args.Name, StringComparison.Ordinal))
            {
                JObject summary = ModSummary(current);
                summary["alreadyOpen"] = true;
                inv.Complete(summary);
                return;
            }

            string modRoot = RequireModFolder();
            string inputPath = null, caseMismatch = null;
            // An exact match wins and ends the scan; a case-insensitive match is only kept for the
            // message, e.g. asking for "foo" when "Foo" exists gives NotFound naming 'Foo'.
            foreach (string dir in Directory.GetDirectories(modRoot))
            {
                string name = Path.GetFileName(dir);
                if (string.Equals(name, args.Name, StringComparison.Ordinal)) { inputPath = dir; break; }
                if (string.Equals(name, args.Name, StringComparison.OrdinalIgnoreCase)) caseMismatch = name;
            }
            if (inputPath == null)
                throw RpcException.NotFound(caseMismatch != null
                    ? "no mod folder '" + args.Name + "' (folder names are matched exactly; found '" + caseMismatch + "')"
                    : "no mod folder '" + args.Name + "'");
            // A folder without Data/Meta.json is not treated as a mod.
            if (!File.Exists(Path.Combine(inputPath, "Data", "Meta.json")))
                throw RpcException.NotFound("'" + args.Name + "' is not a mod folder (no Data/Meta.json)");

            // Null means Meta.json failed to load or its data was null.
            string metaName = ReadMetaName(inputPath);
            if (metaName == null)
                throw new RpcException("INVALID_STATE", "Data/Meta.json of '" + args.Name + "' cannot be read");

            // The mod's own name decides whether it may be opened.
            string reason = TestModName.Validate(metaName);
            if (reason != null)
                throw new RpcException("GUARD_NOT_TEST_MOD",
                    "folder '" + args.Name + "' contains a mod named '" + metaName + "', which is not a test-mod "
                    + "name: it " + reason);

            // Mod-list and switch-away checks run only after the folder and name checks, which the
            // editor state cannot affect.
            RefuseIfBrokenModList(editor.GetAvailableModManager());

            // Validate the switch away after the checks that cannot change.
            CheckCanSwitchAway(editor, args.DiscardUnsaved);
            SandboxPath.RequireOpenable(inputPath);
            // Import recovery below runs only after this commit, so a refused call does not change
            // the folder.
            TimeSpan limit = CommitLifecycle(inv);

            // Complete or discard imports an earlier run left unfinished, before the editor can touch the folder.
            foreach (string note in ImportJournal.Recover(inputPath))
                log.Warning("open_test_mod: import recovery: " + note);

            // OpenMod starts the load; CurrentMod is read right after to get the mod object the
            // poller waits on.
            editor.OpenMod(inputPath);
            PummelMod pm = editor.CurrentMod;
            if (pm == null) throw RpcException.Internal("OpenMod did not set the current mod");
            log.Info("open_test_mod: opening '" + args.Name + "'");

            // There is no extra readiness test here; once loaded, the names are checked again
            // because Meta.json is read anew by the load.
            WaitForLoad(inv, poller, pm, limit, "is being opened", null, () =>
            {
                if (!TestModName.IsValid(EditorAccess.ModName(pm)) || !TestModName.IsValid(EditorAccess.ModFolderName(pm)))
                    throw new RpcException("GUARD_NOT_TEST_MOD",
                        "the loaded mod is not a test mod (its Meta.json name changed while loading?)");
                GameEditorGuardHost.EnforceDefaultWorkshopId(pm, log);
                JObject summary = ModSummary(pm);
                summary["alreadyOpen"] = false;
                return summary;
            });
        }

        // ------------------------------------------------------------------ save_mod

        private static void SaveMod(WriteInvocation inv, IPluginLog log)
        {
            var editor = EditorAccess.RequireEditor();
            // Save is refused while a create or open waits, because CurrentMod may be about to
            // change.
            RefuseIfLifecyclePending();
            PummelMod pm = editor.CurrentMod;
            EditorAvailableModManager manager = editor.GetAvailableModManager();
            RefuseIfBrokenModList(manager);

            // The assets folder is resolved before the savable check and the prefab preparation
            // that use it.
            string assets = AssetAccess.AssetsFolderOf(pm);
            // Refuses a mod that cannot be saved before anything is prepared or committed; the
            // preview is left out of this check.
            AssetAccess.RequireModSavable(pm, includePreview: false, purpose: "save_mod");

            // Prepare the prefab file checks before the save.
            var jobs = new List<PrefabFileJob>();
            // One job per saved prefab is prepared before the save, so each file can afterwards be
            // checked and, on a failure, put back.
            foreach (PummelPrefab prefab in PrefabAccess.SavedPrefabs(pm))
                jobs.Add(PrefabAccess.Prepare(prefab, assets));

            // After this commit, failures are reported through the invocation rather than as
            // refusals.
            inv.Commit(SaveBudget);
            // Adds the mod to the editor's list if no entry carries its name.
            EnsureListed(manager, pm);
            GameEditorGuardHost.EnforceDefaultWorkshopId(pm, log);

            // An exception from the editor's save does not mean that nothing was written.
            Exception saveError = null;
            // A throwing save is captured rather than rethrown, so the prefab checks below still
            // run.
            try { editor.SaveCurrentMod(showSaveSpinner: false); }
            catch (Exception e) { saveError = e; }

            // Every prepared job is finished, even when the save threw.
            List<PrefabFileOutcome> outcomes = jobs.Select(PrefabWriteGuard.Finish).ToList();
            List<PrefabFileOutcome> misses = outcomes.Where(o => !o.Ok).ToList();

            // Either a throw or a single failed prefab check makes the save count as incomplete.
            if (saveError != null || misses.Count > 0)
            {
                // The editor may have written other files before the failure; the in-memory edits are intact,
                // so the save can simply be repeated.
                s_services?.MarkEdit(pm, "save_mod (incomplete)");
                log.Error("save_mod: " + (saveError?.Message ?? "prefab verification failed"));
                string what = (saveError != null ? "the editor's save threw (" + saveError.GetType().Name + ": "
                                                   + saveError.Message + "); " : "the save finished, but ")
                              + (misses.Count > 0
                                  ? "these prefab files failed the check and were put back as they were before "
                                    + "the save: " + PrefabWriteGuard.Describe(misses) + ". "
                                  : string.Empty)
                              + "The mod is NOT fully saved (other files may have been written); the in-memory edits "
                              + "are intact, fix the cause and call save_mod again";
                // The per-prefab outcomes go with the error, so a caller can see which files were
                // put back.
                throw new RpcException("INTERNAL", what, new JObject
                {
                    ["prefabs"] = new JArray(outcomes.Select(o => o.ToJson()).ToArray()),
                });
            }

            // Reported to the edit services only after a save with no error and no failed prefab
            // checks.
            s_services?.OnSaved();
            log.Info("save_mod: saved '" + EditorAccess.ModFolderName(pm) + "'");

            // Either value can be unreadable; null becomes a JSON null in the reply rather than a
            // guessed false.
            bool? isDirty = EditorAccess.IsDirty(editor);
            bool? hasUnsaved = s_services?.HasUnsavedEdits(editor);
            inv.Complete(new JObject
            {
                ["saved"] = true,
                ["name"] = EditorAccess.ModName(pm),
                ["isDirty"] = isDirty.HasValue ? new JValue(isDirty.Value) : JValue.CreateNull(),
                ["hasUnsavedEdits"] = hasUnsaved.HasValue ? new JValue(hasUnsaved.Value) : JValue.CreateNull(),
                ["prefabsVerified"] = outcomes.Count,
            });
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Commits the lifecycle call and returns how long its load wait may take: at most <see cref="LoadTimeout"/>,
        /// and no longer than what the caller has left minus the reply margin.
        /// </summary>
        private static TimeSpan CommitLifecycle(WriteInvocation inv)
        {
            // Example: if 20 s remain after the commit, the wait gets 19 s; if 40 s remain, it is
            // capped at 30 s. With under 1 s left the limit is zero or negative, so the first poll
            // already times out unless the mod is loaded by then.
            inv.Commit(MinLoadBudget);
            TimeSpan replyLimit = inv.Completion.Remaining - LoadReplyMargin;
            return replyLimit < LoadTimeout ? replyLimit : LoadTimeout;
        }

        /// <summary>Registers a poller that waits until the editor is not loading any more and then reports back.</summary>
        private static void WaitForLoad(WriteInvocation inv, FramePoller poller, PummelMod pm, TimeSpan limit,
                                        string what, Func<bool> extraReady, Func<JObject> onReady)
        {
            // The clock starts at registration, so time spent before the first poll counts against
            // the limit.
            var sw = Stopwatch.StartNew();
            // Set before the callback is registered, so calls that follow see the pending load at
            // once.
            s_lifecyclePending = true;
            // The callback returns true once it has completed or failed the invocation, and false
            // to be polled again on a later frame.
            poller.Add(() =>
            {
                try
                {
                    EditorSystem ed = EditorAccess.EditorOrNull();
                    // Null also means destroyed.
                    if (ed == null)
                        return Finish(inv, new RpcException("EDITOR_NOT_OPEN",
                            "the editor was closed while the mod was loading"));
                    // Results are judged only after the editor stops loading; while it loads, only
                    // the time limit is checked.
                    if (!ed.IsLoading)
                    {
                        // Another current mod means a different mod was opened; no current mod is
                        // taken to mean this load failed, and lastResult gives the cause.
                        if (!ReferenceEquals(ed.CurrentMod, pm))
                        {
                            if (ed.CurrentMod != null)
                                return Finish(inv, new RpcException("INVALID_STATE",
                                    "the open mod changed while waiting for the load (another mod was opened by "
                                    + "hand); check get_status"));
                            return Finish(inv, RpcException.Internal(
                                "the mod failed to load (" + pm.lastResult + "); see the editor's popup and get_log"));
                        }
                        // A mod that is loaded but still missing its extra files keeps the wait
                        // going until the limit.
                        if (pm.IsLoaded && (extraReady == null || extraReady()))
                        {
                            // The flag is cleared before onReady; if onReady throws, the catch
                            // fails the invocation instead.
                            s_lifecyclePending = false;
                            inv.Complete(onReady());
                            return true;
                        }
                    }
                    // The timeout is checked after the readiness checks, so a load that ends on
                    // the limit's own frame still succeeds.
                    if (sw.Elapsed >= limit)
                        return Finish(inv, new RpcException("TIMEOUT",
                            "the mod " + what + ", but it did not finish loading within " + limit.TotalSeconds.ToString("0")
                            + " s (it may still finish; check get_status before retrying)"));
                    return false;
                }
                catch (Exception ex)
                {
                    // Any exception, including one from onReady, ends the wait as a failure rather
                    // than leaving the callback polling.
                    return Finish(inv, ex);
                }
            });
        }

        /// <summary>
        /// Clears the pending flag, fails the invocation, and returns true so the poller drops the
        /// callback.
        /// </summary>
        private static bool Finish(WriteInvocation inv, Exception error)
        {
            s_lifecyclePending = false;
            inv.Fail(error);
            return true;
        }

        private static void RefuseIfLifecyclePending()
        {
            if (s_lifecyclePending)
                throw new RpcException("BUSY_LOADING",
                    "a create_test_mod/open_test_mod call is still waiting for its mod to load");
        }

        /// <summary>
        /// Lets other tools apply the same pending-load refusal.
        /// </summary>
        internal static void RefuseIfLifecyclePendingPublic() { RefuseIfLifecyclePending(); }

        /// <summary>Clears the lifecycle guard.</summary>
        internal static void ResetSession() { s_lifecyclePending = false; }

        /// <summary>
        /// Every refusal before a switch away from the open mod: an open editor dialog, a prefab being edited,
        /// and unsaved changes unless they are to be discarded.
        /// </summary>
        private static void CheckCanSwitchAway(EditorSystem ed, bool discardUnsaved)
        {
            // An open dialog is refused first, even when no mod is open.
            EditorPopup popup = EditorPopupManager.CurrentPopup;
            if (popup != null)
                throw new RpcException("INVALID_STATE",
                    "an editor dialog is open ('" + popup.GetTitle() + "'); close it first");

            PummelMod current = ed.CurrentMod;
            if (current == null) return; // pre-mod state: nothing to switch away from

            // Switching while a prefab is being edited is refused, whatever discardUnsaved says.
            if (ed.CurrentPrefab != null)
                throw new RpcException("INVALID_STATE",
                    "a prefab ('" + ((ModAsset)ed.CurrentPrefab).name + "') is being edited in '" + EditorAccess.ModFolderName(current)
                    + "'; call close_prefab first (or use Return to Hierarchy in the editor)");

            // Only an explicit false is readable cleanliness; null (unreadable flag) is treated as unsaved changes.
            bool? dirty = s_services != null ? s_services.HasUnsavedEdits(ed) : EditorAccess.IsDirty(ed);
            // Both true and null block the switch unless discardUnsaved is set.
            if (dirty != false && !discardUnsaved)
            {
                // The last dirty reason is added only for the tracker source, e.g. "(edits since
                // it was opened or saved: <reason>)".
                string kind = s_services?.Source(ed) == "tracker"
                    ? "edits since it was opened or saved" : "editor dirty flag";
                string last = s_services?.Tracker.DirtyReason;
                throw new RpcException("INVALID_STATE",
                    "the open mod '" + EditorAccess.ModFolderName(current) + "' has unsaved changes ("
                    + kind + (dirty == null ? " unreadable" : "") + ((last != null && kind != "editor dirty flag") ? ": " + last : "")
                    + "); call save_mod first, or pass discardUnsaved: true to drop them");
            }
        }

        /// <summary>
        /// Checks that the manager exists and that no list entry has a null mod name.
        /// </summary>
        private static void RefuseIfBrokenModList(EditorAvailableModManager manager)
        {
            if (manager == null) throw RpcException.Internal("the editor has no available-mod manager");
            if (manager.GetAvailableMods().Any(m => m.ModName == null))
                throw new RpcException("INVALID_STATE",
                    "the editor's mod list contains a broken entry (a mod saved under a name that was not in the "
                    + "list); exit and re-enter the mod editor first");
        }

        /// <summary>
        /// Mod names are compared exactly; a missing entry is added with the mod's path and type.
        /// </summary>
        private static void EnsureListed(EditorAvailableModManager manager, PummelMod mod)
        {
            string name = mod.GetModName();
            if (manager.GetAvailableMods().Any(m => m.ModName == name)) return;
            manager.AddAvailableMod(new EditorAvailableMod(name, mod.GetModPath(), mod.ModType, DateTime.Now));
        }

        /// <summary>
        /// The editor's mod folder must be set and must exist on disk before any folder scan.
        /// </summary>
        private static string RequireModFolder()
        {
            string folder = EditorSystem.ModFolder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw RpcException.Internal("the editor's mod folder is not set or does not exist");
            return folder;
        }

        /// <summary>
        /// The mod name stored in a folder's Data/Meta.json, or null if it is missing or cannot be read.
        /// </summary>
        private static string ReadMetaName(string modDir)
        {
            // Returns null when the file is missing, the load does not succeed or the data is
            // null; otherwise it returns Name, which may itself be null.
            string meta = Path.Combine(modDir, "Data", "Meta.json");
            if (!File.Exists(meta)) return null;
            if (ModDataReaderWriter.LoadObjectFromJson(meta, out ModMetaData data) != ModLoadResult.Success || data == null)
                return null;
            return data.Name;
        }

        private static JObject ModSummary(PummelMod pm)
        {
            // A mod without a workshop item reports the default ID, written as an invariant
            // decimal string.
            ulong id = pm.workshopItem?.publishedFileId ?? ModWorkshopItem.DefaultWorkshopID;
            return new JObject
            {
                ["name"] = EditorAccess.ModName(pm),
                ["folderName"] = EditorAccess.ModFolderName(pm),
                ["type"] = pm.ModType.ToString(),
                ["publishedFileId"] = id.ToString(CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Null or empty input is returned unchanged; trailing separators of either kind are
        /// trimmed first so the last segment is found.
        /// </summary>
        private static string LeafName(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return folder;
            return Path.GetFileName(folder.TrimEnd('\\', '/'));
        }

        /// <summary>
        /// Filled by the create_test_mod parse step and read back with ArgsAs in CreateTestMod.
        /// </summary>
        private sealed class CreateArgs
        {
            public string Name;
            public PummelModType Type;
            public bool DiscardUnsaved;
        }

        /// <summary>
        /// Filled by the open_test_mod parse step; Name is matched to a folder with exact case.
        /// </summary>
        private sealed class OpenArgs
        {
            public string Name;
            public bool DiscardUnsaved;
        }
    }
}
