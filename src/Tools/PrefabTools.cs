/*
 * Registers three write tools, create_prefab, open_prefab and close_prefab, which drive the game
 * editor's prefab workflow for the loaded mod. Each handler first resolves the editor, the mod and
 * the Assets folder through RequireReady and runs every check that can refuse the call. Only then
 * does it call inv.Commit and services.Observe, and editor state is changed only after that point.
 * Create has the editor make a prefab, empty or copied from a scene object, checks the written
 * .pfab through a PrefabWriteGuard job, removes it again if the check fails, and renames it when
 * the plan needs a different name. Open sets the editor's CurrentPrefab; Close refreshes the scene
 * instances and clears CurrentPrefab, which writes the file, then checks that write the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// The prefab edit context: every file the editor writes is checked, and a file whose check fails is
    /// removed again (its .pmeta too). close is what makes the editor save - leaving the edit context rewrites
    /// the prefab from memory, so the instances are refreshed before it and the result is verified.
    /// </summary>
    internal static class PrefabTools
    {
        /// <summary>
        /// One timeout shared by all three tool registrations, taken from CommitBudgets.
        /// </summary>
        private static readonly TimeSpan PrefabTimeout = CommitBudgets.PrefabTimeout;

        /// <summary>
        /// Parsed arguments: Name stays null when not given, and a null FromObject means an empty
        /// prefab is created.
        /// </summary>
        private sealed class CreateArgs { public string Name; public string FromObject; }
        private sealed class GuidArgs { public string Guid; }

        /// <summary>
        /// Bundles what RequireReady resolved, so the helpers below share one editor, one mod and
        /// one absolute Assets folder path.
        /// </summary>
        sealed class Ready
        {
            public EditorSystem Ed;
            public PummelMod Mod;
            public string AssetsFull;
        }

        public static void Register(ToolRegistry registry, EditServices services)
        {
            // The optional name is validated while parsing, before any editor state is read, so a
            // bad name is refused as invalid params.
            registry.Register(ToolDefinition.Write("create_prefab", WriteGuard.OpenMod(false), ctx =>
            {
                var name = ctx.GetString("name", false);
                if (name != null)
                {
                    var problem = AssetImportRules.ValidateName(name);
                    if (problem != null) throw RpcException.InvalidParams("'name' " + problem);
                }
                return new CreateArgs
                {
                    Name = name,
                    FromObject = EditCommon.Guid(ctx, "fromObject", false),
                };
            }, inv => Create(inv, services), timeout: PrefabTimeout));

            // open_prefab needs a guid; the true flag makes it required, while create's fromObject
            // passes false and stays optional.
            registry.Register(ToolDefinition.Write("open_prefab", WriteGuard.OpenMod(false),
                ctx => new GuidArgs { Guid = EditCommon.Guid(ctx, "guid", true) },
                inv => Open(inv, services), timeout: PrefabTimeout));

            // close_prefab takes no arguments, so its parser is null; it acts on whatever prefab
            // the editor currently has open.
            registry.Register(ToolDefinition.Write("close_prefab", WriteGuard.OpenMod(false), null,
                inv => Close(inv, services), timeout: PrefabTimeout));
        }

        // --------------------------------------------------------------- shared

        private static Ready RequireReady()
        {
            // The order matters: the mod is looked up through the editor, and the readiness check
            // also takes that editor.
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            EditContext.RequireEditReady(ed);
            return new Ready { Ed = ed, Mod = mod, AssetsFull = AssetAccess.AssetsFolderOf(mod) };
        }

        private static string Rel(Ready r, ModAssetExternal asset)
        {
            // Paths in replies are given relative to the mod's Assets folder.
            return AssetAccess.RelativePath(r.AssetsFull, asset.filePath);
        }

        // --------------------------------------------------------------- create

        private static void Create(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<CreateArgs>();
            var r = RequireReady();

            // Only one prefab context at a time: creating is refused while a prefab is open, and
            // the message names the open prefab.
            if (r.Ed.CurrentPrefab != null)
            {
                throw new RpcException("INVALID_STATE",
                    PrefabContextRules.Message("create_prefab", r.Ed.CurrentPrefab.name));
            }

            // the scene object goes FIRST: it is checked before anything else, and its name is the default
            // for the new prefab's name
            ModTransform source = null;
            JObject sourceJson = null;
            var warnings = new List<string>();
            if (args.FromObject != null)
            {
                source = EditContext.RequireEditable(r.Ed, args.FromObject, "source object");
                // Passing true to GetComponentsInChildren also counts inactive children, so nested
                // prefab instances or board spaces hidden under disabled objects still count.
                var sourceProblem = PrefabSourceRules.Check(source.GetComponentsInChildren<ModPrefabInstance>(true).Length,
                    source.GetComponentsInChildren<ModBoardSpace>(true).Length);
                if (sourceProblem != null)
                {
                    throw RpcException.InvalidParams("'" + source.name + "': " + sourceProblem);
                }

                bool complete;
                // References are judged before scan completeness, so a forbidden reference is
                // reported as invalid params even when the scan was also incomplete; an incomplete
                // scan alone is INVALID_STATE.
                var refuse = PrefabSourceRules.RefusalForReferences(
                    PrefabAccess.SubtreeReferences(r.Mod, source.transform, out complete));
                if (refuse != null) throw RpcException.InvalidParams(refuse);
                var scanProblem = PrefabSourceRules.RefusalForIncompleteScan(complete);
                if (scanProblem != null) throw new RpcException("INVALID_STATE", "'" + source.name + "': " + scanProblem);

                try
                {
                    // A trial serialisation of the subtree that writes nothing; if it throws, the
                    // editor's own write would stop partway, so create refuses before commit.
                    PrefabAccess.DryRun(source.transform);
                }
                catch (Exception ex)
                {
                    throw new RpcException("INVALID_STATE", "the subtree of '" + source.name
                        + "' cannot be serialised (" + ex.GetType().Name + ": " + ex.Message
                        + "); the prefab file would be truncated, so nothing was created");
                }

                // Echoed back in the reply as fromObject; it stays null for an empty prefab.
                sourceJson = new JObject { ["guid"] = args.FromObject, ["name"] = source.name };
            }

            // the mod's Assets\Prefabs, and only it
            var folder = Path.Combine(r.AssetsFull, "Prefabs");
            string modFolder;
            // TrimEnd drops trailing separators, because Path.Combine gives folder none and a
            // trailing one on modFolder would break the comparison below.
            try { modFolder = Path.GetFullPath(r.Mod.FullPrefabsFolder).TrimEnd('\\', '/'); }
            catch (Exception ex)
            {
                throw RpcException.Internal("the game's Prefabs folder path is invalid: " + ex.Message);
            }
            // The comparison ignores case, so a path that differs only in letter case still counts
            // as the same folder.
            if (!string.Equals(modFolder, folder, StringComparison.OrdinalIgnoreCase))
            {
                // the editor writes where the loaded mod says, which is what the check wants; a mismatch with
                // Assets\Prefabs is the defence, not a second destination
                throw RpcException.Internal("the game's Prefabs folder is not <mod>\\Assets\\Prefabs; refusing to create a prefab there");
            }
            // A file named Prefabs would block the folder the editor writes into, so the call
            // stops here.
            if (File.Exists(folder))
            {
                throw new RpcException("INVALID_STATE", "'Assets\\Prefabs' exists as a file; nothing was created");
            }
            // The folder must also resolve inside the mod's root, checked against the root derived
            // from AssetsFull.
            SandboxPath.RequireFolderInsideMod(AssetImportRules.ModRootOf(r.AssetsFull), folder, "create_prefab (Assets\\Prefabs)");

            // The editor picks a unique prefab name, seeded with the source object's name or null
            // for an empty prefab; the file path below is built from it.
            string defaultName = r.Ed.GetUniqueAssetName<PummelPrefab>(source == null ? null : source.name);
            var taken = r.Mod.Assets.assets.OfType<PummelPrefab>().Select(p => p.name).ToArray();
            // Plan receives the requested name, the default, the names of the mod's existing
            // prefabs and a predicate telling whether a candidate's file slot on disk is free.
            var plan = PrefabNaming.Plan(args.Name, defaultName, taken,
                // a .pfab or .pmeta already in Prefabs\ is in the way
                c => AssetImportRules.IsFree(Path.Combine(folder, c + ".pfab")));
            // When a rename is planned, its target is checked on disk again before commit, so a
            // clash is reported as ALREADY_EXISTS and nothing is created.
            if (plan.NeedsRename && !AssetImportRules.IsFree(Path.Combine(folder, plan.Name + ".pfab")))
            {
                throw new RpcException("ALREADY_EXISTS", "'Assets\\Prefabs\\" + plan.Name
                    + ".pfab' (or its .pmeta) already exists; nothing was created");
            }

            /*
             * The editor creates the prefab under its default name; a requested name is applied afterwards
             * through the asset's own Rename, guarded before and after.
             */
            var file = Path.Combine(folder, defaultName + ".pfab");
            // The write job is prepared before commit for the default-named file, the one
            // CreateNewPrefab is expected to write.
            var job = PrefabWriteGuard.PrepareNew(defaultName, file, r.AssetsFull);
            // Past this line the call changes state; every refusal above left the editor and the
            // disk untouched.
            inv.Commit(CommitBudgets.CreatePrefab);
            services.Observe();

            PummelPrefab prefab = null;
            try
            {
                // the state on disk is checked again after the wait
                PrefabWriteGuard.Recheck(job);
                // A null source makes the editor create an empty prefab.
                prefab = r.Ed.CreateNewPrefab(source);
            }
            catch (Exception ex)
            {
                // The error carries both the exception and a description of what cleanup did.
                throw new RpcException("INTERNAL", "creating the prefab failed (" + ex.GetType().Name + ": " + ex.Message + "); "
                    + CleanupAfterFailedCreate(r, job, defaultName));
            }

            // length check: the object is in memory; serialising it again must write exactly the bytes on disk
            try
            {
                // Expected is taken from the in-memory prefab after creation, so Finish can
                // compare it with the bytes on disk; when this fails, Expected stays null and
                // Finish has only the header to check.
                job.Expected = PrefabAccess.DryRun(prefab);
            }
            catch (Exception ex)
            {
                job.Expected = null;
                warnings.Add("the new prefab could not be re-serialised for the length check (" + ex.Message
                    + "); only the header was checked");
            }
            // The result's Ok, Length and Identical feed both the failure path and the written
            // block of the reply.
            var fileCheck = PrefabWriteGuard.Finish(job);
            if (!fileCheck.Ok)
            {
                // A failed check unregisters the prefab and discards its files before the error is
                // thrown.
                var cleanup = RemoveRegistered(r, prefab, job);
                throw new RpcException("INTERNAL", "the editor wrote a bad prefab file and it was removed again: "
                    + PrefabWriteGuard.Describe(new[] { fileCheck }) + "; " + cleanup);
            }

            // The rename runs only after the default-named file has passed its check.
            if (plan.NeedsRename)
            {
                var target = Path.Combine(folder, plan.Name + ".pfab");
                var createdAs = prefab.name;
                RenameResult outcome;
                try
                {
                    // The popup state is read before and after Rename so that RenameGuard.After
                    // can compare the two and tell whether the rename raised a popup.
                    var snap = RenameGuard.Before(AssetImportRules.ModRootOf(r.AssetsFull), prefab.filePath, target,
                        EditorPopupManager.CurrentPopup != null);
                    prefab.Rename(plan.Name);
                    outcome = RenameGuard.After(snap, prefab.filePath, EditorPopupManager.CurrentPopup != null);
                }
                catch (Exception ex)
                {
                    // An exception from the guard or from Rename becomes a failed outcome, so it
                    // is reported through the same path as a refused rename.
                    outcome = new RenameResult { Problem = ex.Message };
                }

                // Both are needed: a rename that returned Ok but left the old name still counts as
                // a failure. The prefab is kept, since it was verified, and the error carries its
                // row with movedBack and orphanFile.
                if (!outcome.Ok || !string.Equals(prefab.name, plan.Name, StringComparison.Ordinal))
                {
                    throw new RpcException("INTERNAL", "the prefab was created and verified as '"
                        + createdAs + "' (Assets/Prefabs/" + createdAs + ".pfab), but renaming it to '"
                        + plan.Name + "' failed: " + (outcome.Problem ?? "the name did not change")
                        + ". It exists under its current name (list_assets); "
                        + "rename it by hand or remove it with remove_asset", new JObject
                        {
                            ["created"] = AssetAccess.Row(prefab, r.AssetsFull),
                            ["movedBack"] = outcome.MovedBack,
                            ["orphanFile"] = outcome.Orphan,
                        });
                }
            }

            // filePath is read again here because a rename may have changed it.
            var pfab = prefab.filePath;
            if (!File.Exists(pfab) || !File.Exists(pfab + ".pmeta"))
            {
                warnings.Add("one of the prefab's files is missing after the rename; check Assets/Prefabs");
            }

            // The .pmeta path is the .pfab path with ".pmeta" appended, the same form the
            // existence check above uses.
            JObject written = new JObject
            {
                ["files"] = new JArray(new object[] { Rel(r, prefab), Rel(r, prefab) + ".pmeta" }),
                ["sizeBytes"] = fileCheck.Length,
                ["verified"] = true,
                ["identicalToSerialisation"] = fileCheck.Identical,
                ["immediately"] = true,
            };

            // undoable is false because the files were already written to disk outside the
            // editor's undo stack.
            var done = new JObject
            {
                ["asset"] = AssetAccess.Row(prefab, r.AssetsFull),
                ["requestedName"] = args.Name,
                ["nameAdjusted"] = plan.Adjusted,
                ["fromObject"] = sourceJson,
                ["objects"] = PrefabAccess.TreeOf(prefab),
                ["written"] = written,
                ["persisted"] = true,
                ["undoable"] = false,
                ["note"] = "the editor wrote Assets/Prefabs/<name>.pfab and .pmeta NOW (like Create > Prefab or "
                    + "dragging an object onto the Asset Browser); they stay on disk even if you do not call save_mod, "
                    + "and the plugin verified them. "
                    + (source == null
                        ? "The prefab is empty: open_prefab it, add objects and components, then close_prefab to save and refresh instances."
                        : "The source object '" + source.name + "' and its children are unchanged in the scene (no instance replaces them); "
                          + "the prefab holds a copy with new object and component guids, its root at origin with identity rotation and scale. "
                          + "create_object kind prefabInstance places an instance."),
            };
            // The warnings key is added only when there is at least one warning.
            if (warnings.Count > 0) done["warnings"] = new JArray(warnings.ToArray());
            inv.Complete(done);
        }

        /// <summary>
        /// Undoes what CreateNewPrefab left behind after it failed. A prefab in the list is removed through
        /// RemoveRegistered; otherwise unregistered prefab objects with the editor's name are destroyed and the
        /// files the call created are discarded.
        /// </summary>
        private static string CleanupAfterFailedCreate(Ready r, PrefabFileJob job, string editorName)
        {
            var describe = new List<string>();
            try
            {
                // The prefab is matched by path through PathsEqual, which ignores case and
                // normalises the paths, rather than by the editor's name.
                var registered = r.Mod.Assets.assets.OfType<PummelPrefab>()
                    .FirstOrDefault(p => PathsEqual(p.filePath, job.PfabPath));
                if (registered != null)
                {
                    describe.Add(RemoveRegistered(r, registered, job));
                }
                else
                {
                    int destroyed = 0;
                    // With no registered prefab, leftovers are matched on three conditions: the
                    // child carries a ModPrefab, its target is not a registered prefab, and its
                    // name equals editorName. A registered prefab that happens to share the name
                    // is kept.
                    if (r.Ed.m_prefabsRoot != null)
                    {
                        var registeredObjs = new HashSet<PummelPrefab>(r.Mod.Assets.assets.OfType<PummelPrefab>());
                        // The children are copied into an array first, so destroying them does not
                        // disturb the loop.
                        foreach (Transform child in r.Ed.m_prefabsRoot.Cast<Transform>().ToArray())
                        {
                            var pm = child.GetComponent<ModPrefab>();
                            if (pm == null) continue;
                            if (pm.targetPrefab != null && registeredObjs.Contains(pm.targetPrefab)) continue;
                            if (child.name != editorName) continue;
                            UnityEngine.Object.Destroy(child.gameObject);
                            destroyed++;
                        }
                    }
                    if (destroyed > 0) describe.Add(string.Format("destroyed {0} unregistered prefab object(s)", destroyed));
                    // Files are discarded whether or not any objects were destroyed.
                    var discarded = PrefabWriteGuard.Discard(job, "editor call failed");
                    describe.Add(discarded.Removed ? "removed the files it created" : "no files to remove");
                    if (discarded.RestoreProblem != null) describe.Add(discarded.RestoreProblem);
                }
            }
            catch (Exception ex)
            {
                describe.Add("cleanup problem: " + ex.Message);
            }
            // Returns "cleaned up: nothing" when no step added a description.
            return "cleaned up: " + (describe.Count == 0 ? "nothing" : string.Join("; ", describe.ToArray()));
        }

        /// <summary>
        /// A prefab that is in the list is removed through the mod's RemoveAsset, then the files the failed
        /// create wrote are discarded.
        /// </summary>
        private static string RemoveRegistered(Ready r, PummelPrefab prefab, PrefabFileJob job)
        {
            var describe = new List<string>();
            try
            {
                // The prefab is unregistered only when its file lies strictly inside Assets and it
                // is in the mod's list; otherwise that step is skipped and only the files are
                // discarded.
                if (AssetImportRules.IsStrictlyUnder(r.AssetsFull, prefab.filePath)
                    && AssetAccess.InModList(r.Mod, prefab))
                {
                    AssetAccess.RequireRemovable(r.AssetsFull, prefab, "create_prefab cleanup");
                    r.Mod.RemoveAsset(prefab);
                    describe.Add("unregistered the new prefab");
                }
            }
            catch (Exception ex)
            {
                describe.Add("could not unregister: " + ex.Message);
            }
            // Discard runs even when unregistering failed or was skipped, so the files written by
            // the failed create are still removed.
            var discarded = PrefabWriteGuard.Discard(job, "failed create");
            if (discarded.Removed) describe.Add("removed the files it created");
            if (discarded.RestoreProblem != null) describe.Add(discarded.RestoreProblem);
            return string.Join("; ", describe.ToArray());
        }

        private static bool PathsEqual(string a, string b)
        {
            try
            {
                // An invalid path makes GetFullPath throw; that is caught and treated as no match
                // instead of aborting the cleanup.
                return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // ----------------------------------------------------------------- open

        private static void Open(WriteInvocation inv, EditServices services)
        {
            var guid = inv.ArgsAs<GuidArgs>().Guid;
            var r = RequireReady();

            if (r.Ed.CurrentPrefab != null)
            {
                throw new RpcException("INVALID_STATE",
                    PrefabContextRules.Message("open_prefab", r.Ed.CurrentPrefab.name));
            }

            // The checks go from general to specific: the asset exists, it is a prefab, it belongs
            // to this mod under Assets, and it has a loaded, enabled object.
            var asset = AssetAccess.Find(r.Ed, guid);
            if (asset == null) throw RpcException.NotFound("no asset with guid " + guid);
            var prefab = asset as PummelPrefab;
            if (prefab == null)
            {
                throw RpcException.InvalidParams("'" + asset.name + "' is a " + AssetAccess.Kind(asset)
                    + ", not a prefab (list_assets type Prefab)");
            }
            // Both tests must pass: being the mod's own custom asset is not enough if its file
            // lies outside Assets.
            if (!AssetAccess.IsOwnCustom(r.Mod, prefab, r.AssetsFull)
                || !AssetImportRules.IsStrictlyUnder(r.AssetsFull, prefab.filePath))
            {
                throw RpcException.InvalidParams("'" + prefab.name + "' is not a prefab of the open sandbox mod; only the mod's own prefabs can be opened");
            }
            if (prefab.PrefabObject == null || !prefab.enabled)
            {
                throw new RpcException("INVALID_STATE", "the prefab '" + prefab.name
                    + "' has no object in memory (its file failed to load?); it cannot be opened");
            }

            // the object is about to be serialised on close - if it cannot be, saving will be refused;
            // say so now so the warning is not a surprise later
            var warnings = new List<string>();
            // Here a failed trial serialisation only adds a warning; the prefab still opens so it
            // can be edited back into a savable state.
            try
            {
                PrefabAccess.DryRun(prefab);
            }
            catch (Exception ex)
            {
                warnings.Add("the prefab cannot be serialised right now (" + ex.GetType().Name + ": " + ex.Message
                    + "); close_prefab and save_mod will refuse to write it until that is fixed");
            }

            inv.Commit(CommitBudgets.OpenPrefab);
            services.Observe();
            // The prefab context is entered by setting CurrentPrefab; reading it back confirms the
            // editor accepted the change.
            r.Ed.CurrentPrefab = prefab;
            if (r.Ed.CurrentPrefab != prefab)
            {
                throw RpcException.Internal("the editor did not enter the prefab");
            }

            var done = new JObject
            {
                ["opened"] = AssetAccess.Row(prefab, r.AssetsFull),
                ["context"] = "prefab",
                ["objects"] = PrefabAccess.TreeOf(prefab),
                ["undoStackLength"] = EditCommon.Nullable(EditorAccess.UndoStackLength(r.Ed)),
                ["undoable"] = false,
                ["note"] = "the prefab edit context is open: the scene is hidden and get_hierarchy shows the prefab; "
                    + "object/component/property/action tools and undo (this prefab's own undo stack) act on it. "
                    + "Edits stay in memory until close_prefab (saves the prefab and refreshes its instances) or save_mod. "
                    + "Lifecycle tools, start_playtest, create_prefab, open_prefab, import_asset and remove_asset refuse while it is open.",
            };
            if (warnings.Count > 0) done["warnings"] = new JArray(warnings.ToArray());
            inv.Complete(done);
        }

        // ---------------------------------------------------------------- close

        private static void Close(WriteInvocation inv, EditServices services)
        {
            var r = RequireReady();
            // Close works on whatever prefab is open, so it needs no guid.
            var prefab = r.Ed.CurrentPrefab;
            if (prefab == null)
            {
                throw new RpcException("INVALID_STATE", "no prefab is being edited (open_prefab first)");
            }
            if (prefab.PrefabObject == null)
            {
                throw new RpcException("INVALID_STATE", "the open prefab '" + prefab.name
                    + "' has lost its object; nothing was saved");
            }

            // Everything that can be checked beforehand is checked beforehand
            var job = PrefabAccess.Prepare(prefab, r.AssetsFull);
            // Path, name and guid for the reply are read before any state changes.
            var rel = Rel(r, prefab);
            var name = prefab.name;
            var guid = prefab.guid.ToString();

            // nothing changes until the commit: a refused call does not deselect or save
            inv.Commit(CommitBudgets.ClosePrefab);
            services.Observe();

            // the gizmos belong to the changed hierarchy - drop them before it changes (after the wait)
            var selman = r.Ed.GetSelectionManager();
            // The first deselect runs before the instances are rebuilt, after the commit wait.
            selman.DeselectAllObjectsAndGizmos();

            // the saved enabled state follows the prefab object's active state
            prefab.isEnabled = prefab.PrefabObject.activeSelf;

            // every scene instance of the prefab is refreshed from it; the instances are collected first
            var instances = PrefabAccess.SceneInstances(r.Ed, prefab);
            int refreshed = 0;
            try
            {
                foreach (var instance in instances)
                {
                    instance.ForceUpdate(prefab);
                    refreshed++;
                }
            }
            catch (Exception ex)
            {
                // A failure partway reports how many of the instances were refreshed;
                // CurrentPrefab is not cleared yet, so the prefab stays open and nothing is saved.
                throw RpcException.Internal(string.Format(
                    "refreshing the prefab instances failed after {0} of {1} ({2}: {3}); the prefab is still open and nothing was saved",
                    refreshed, instances.Count, ex.GetType().Name, ex.Message));
            }

            // A second deselect after the refresh, before leaving the edit context.
            selman.DeselectAllObjectsAndGizmos();

            // The save itself: leaving the edit context rewrites the prefab from memory; the file check
            // below reports what was written
            Exception saveFailure = null;
            try
            {
                // Setting CurrentPrefab to null leaves the context and makes the editor write the
                // prefab; an exception is held back so that Finish still checks the file.
                PrefabWriteGuard.Recheck(job);
                r.Ed.CurrentPrefab = null;
            }
            catch (Exception ex)
            {
                saveFailure = ex;
            }
            var saved = PrefabWriteGuard.Finish(job);
            // Records whether the editor actually left the context, so the error can say whether
            // the prefab is still open.
            bool left = r.Ed.CurrentPrefab == null;
            // One message covers three cases: a thrown save, a failed file check, or both. For
            // example, a failed check without an exception with left true gives "file check: …;
            // the prefab was closed, …".
            if (saveFailure != null || !saved.Ok)
            {
                throw new RpcException("INTERNAL",
                    (saveFailure != null
                        ? "saving the prefab failed (" + saveFailure.GetType().Name + ": " + saveFailure.Message + "); "
                        : string.Empty)
                    + (saved.Ok ? string.Empty : "file check: " + PrefabWriteGuard.Describe(new[] { saved }) + "; ")
                    + (left
                        ? "the prefab was closed, "
                        : "the prefab is still open, ")
                    + "its edits are still in memory but NOT on disk (the file has its previous content); "
                    + "fix the cause and call close_prefab or save_mod again");
            }

            // savedToDisk and verified are set to true only here, once both the save call and the
            // file check have succeeded.
            var done = new JObject
            {
                ["closed"] = new JObject { ["guid"] = guid, ["name"] = name, ["relativePath"] = rel },
                ["context"] = "scene",
                ["savedToDisk"] = true,
                ["file"] = new JObject
                {
                    ["sizeBytes"] = saved.Length,
                    ["verified"] = true,
                    ["identicalToSerialisation"] = saved.Identical,
                },
                ["instancesRefreshed"] = refreshed,
                ["instances"] = PrefabAccess.InstancesJson(instances, 200),
                ["reimported"] = false,
                ["undoable"] = false,
                ["note"] = "the prefab's .pfab and .pmeta were written to disk NOW (leaving the edit context saves the prefab) "
                    + "and verified, and every instance in the scene was refreshed (the Return to Hierarchy handler's "
                    + "ForceUpdate). The prefab's undo history stays in the editor and is available again after "
                    + "open_prefab. Instances are not saved with children: after a reload they reflect the file.",
            };
            // Warnings from the file check are passed on only when there are any.
            if (saved.Warnings.Count > 0)
            {
                done["warnings"] = new JArray(saved.Warnings.ToArray());
            }
            inv.Complete(done);
        }
    }
}
