/*
 * Provides four editor tools for reading and changing the open mod's settings and for capturing
 * its preview image. The read tools go through Open, which resolves the editor, the loaded mod,
 * edit mode and the mod type's sections, and then render each section through SettingsEngine.
 * set_mod_settings is checked by ParseSet, planned before its commit, and then applied. It
 * compares the result through a fresh host to decide whether to mark an edit, and answers with the
 * previous values, clamps, implied changes and filtered validator messages. capture_preview_image
 * validates its paths, commits, arms the mod-switch guard and triggers the editor's screen grab. A
 * poller then waits for the new Screenshot asset so that Finish can assign it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PummelPartyMcp.Tools
{
    // Mod Settings tools, section manifest in PummelPartyMcp.Core.SettingsRules:
    //   list_mod_settings       -> every section of the open mod with its fields and current values,
    //                              plus presets the editor cannot select
    //   get_mod_settings        -> { current values } in the exact shapes set_mod_settings
    //                              accepts back (round-trip) + the names of read-only fields
    //   set_mod_settings        -> {section, values:{...}}: everything that can refuse is checked
    //                              before the first mutation; clamps and implied changes are reported
    //   capture_preview_image   -> {}: editor screenshot into Assets\Textures + assign as the
    //                              mod's preview image
    //
    // Settings have no undo in the editor: the previous values are echoed instead,
    // and "it's undoable" must never be claimed.
    internal static class SettingsTools
    {
        /// <summary>
        /// Time budget handed to the registry for set_mod_settings in Register.
        /// </summary>
        public static readonly TimeSpan SetTimeout = TimeSpan.FromSeconds(15);

        // Capture: the editor takes its screenshot, which lands as a new external asset named
        // ScreenshotN in Assets\Textures; poll until it is registered and the editor stops
        // saying the screenshot is in progress, then assign it as the preview image.
        // Data/Preview.jpg (the mod list thumbnail) is never written.
        // The plugin's ModSwitchGuard (Harmony) keeps mod switches pending while it is armed,
        // so the file lands in the current mod's folder; it stays armed until the grab has
        // landed. A switch after that only makes the assignment fail with INVALID_STATE.
        public static readonly TimeSpan CaptureTimeout = CommitBudgets.CaptureTimeout;
        /// <summary>
        /// Bounds the polling in Capture: once the stopwatch reaches this value, the invocation
        /// fails with TIMEOUT. CaptureTimeout is the budget for the whole tool.
        /// </summary>
        static readonly TimeSpan CaptureWait = CommitBudgets.CaptureWait;

        /// <summary>
        /// Built by ParseSet and read back in Set through inv.ArgsAs. Section keeps the caller's
        /// spelling, and ParseSet only checks that some rule entry carries that name. Whether it
        /// belongs to the open mod's type is checked later, in Set.
        /// </summary>
        sealed class SetArgs
        {
            public string Section;
            public JObject Values;
        }

        /// <summary>
        /// Holds what Open resolved so that List and Get share one lookup. ModType is null for mod
        /// types without settings rules, and Sections is then empty.
        /// </summary>
        sealed class OpenSettings
        {
            public EditorSystem Ed;
            public PummelMod Mod;
            public string ModType;
            public SettingsHost Host;
            public List<SettingsSection> Sections;
        }

        /// <summary>
        /// Read tools take an optional section and run their work on the main thread. Write tools
        /// are guarded by WriteGuard.OpenMod(false), parsed first (capture has no parser) and given
        /// their own timeout.
        /// </summary>
        public static void Register(ToolRegistry registry, EditServices services)
        {
            registry.Register(ToolDefinition.Read("list_mod_settings",
                ctx =>
                {
                    var section = ctx.GetString("section", required: false);
                    return ctx.OnMainThread(() => List(section));
                }));

            registry.Register(ToolDefinition.Read("get_mod_settings",
                ctx =>
                {
                    var section = ctx.GetString("section", required: false);
                    return ctx.OnMainThread(() => Get(section));
                }));

            registry.Register(ToolDefinition.Write("set_mod_settings", WriteGuard.OpenMod(false),
                ParseSet,
                inv => Set(inv, services),
                SetTimeout));

            registry.Register(ToolDefinition.Write("capture_preview_image", WriteGuard.OpenMod(false),
                null,
                inv => Capture(inv, services),
                CaptureTimeout));
        }

        static string AllSectionNames()
        {
            // Distinct drops repeated names, so a name used by more than one rule entry appears
            // once in the error text.
            return string.Join(", ", SettingsRules.All.Select(s => s.Name).Distinct().ToArray());
        }

        /// <summary>
        /// Runs before anything is committed, so its refusals are InvalidParams and leave the
        /// editor untouched. The section name is compared case-insensitively against every rule
        /// entry, whatever its mod type. A values object with exactly MaxFields keys passes, one
        /// more is refused, and {} is refused.
        /// </summary>
        static SetArgs ParseSet(ToolContext ctx)
        {
            var section = ctx.GetString("section", required: true);
            if (!SettingsRules.All.Any(s => string.Equals(s.Name, section, StringComparison.OrdinalIgnoreCase)))
                throw RpcException.InvalidParams("unknown section '" + section + "'; sections: " +
                    AllSectionNames() + " (list_mod_settings shows the ones of the open mod)");
            // The as cast turns a missing key, a JSON null, an array or a scalar into null, so all
            // of them produce the same error.
            var values = ctx.Params["values"] as JObject;
            if (values == null || values.Count == 0)
                throw RpcException.InvalidParams(
                    "'values' must be an object {field: value, ...} with at least one field");
            if (values.Count > SettingsEngine.MaxFields)
                throw RpcException.InvalidParams("'values' has more than " + SettingsEngine.MaxFields + " fields");
            return new SetArgs { Section = section, Values = values };
        }

        // ---- shared open of the per-mod-type settings holder -----------------------------------

        static OpenSettings Open(string tool, string sectionFilter)
        {
            // The editor, the loaded mod and edit mode are all required before the mod type is
            // read, so sections are only produced in edit mode with a mod loaded.
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            PlaytestAccess.RequireEditMode(ed, tool);
            var type = SettingsHost.ModTypeName(mod);
            // A mod type without rules gives an empty list rather than an error, so List and Get
            // can answer with a note; a section filter on such a mod always fails below with the
            // "no settings sections" message.
            var sections = type == null
                ? new List<SettingsSection>()
                : SettingsRules.ForModType(type).ToList();
            if (sectionFilter != null)
            {
                var one = sections.FirstOrDefault(s =>
                    string.Equals(s.Name, sectionFilter, StringComparison.OrdinalIgnoreCase));
                if (one == null)
                    throw RpcException.InvalidParams(type == null
                        ? mod.ModType + " mods have no settings sections in this plugin version"
                        : "'" + sectionFilter + "' is not a settings section of a " + type +
                          " mod; sections: " + string.Join(", ", sections.Select(s => s.Name).ToArray()));
                // Narrowed to the rule entry itself, so later code and the output use its
                // canonical name, not the caller's spelling.
                sections = new List<SettingsSection> { one };
            }
            return new OpenSettings
            {
                Ed = ed, Mod = mod, ModType = type, Host = new SettingsHost(ed, mod), Sections = sections
            };
        }

        static string UnsupportedNote(PummelMod mod)
        {
            // Only called when ModTypeName returned null. Every type other than BoardSpace gets
            // the "not covered" text, and BoardSpace gets the "no settings window" text.
            return mod.ModType != PummelModType.BoardSpace
                ? mod.ModType + " mods are not covered by the settings tools in this plugin version (use get_open_mod to read what exists)"
                : "BoardSpace mods have no settings window (the editor shows one explanatory text); nothing to list";
        }

        static JObject List(string sectionFilter)
        {
            var o = Open("list_mod_settings", sectionFilter);
            var result = new JObject
            {
                ["mod"] = EditorAccess.ModName(o.Mod),
                ["modType"] = o.Mod.ModType.ToString()
            };
            // Unsupported types answer with an empty sections array and a note instead of failing
            // the read.
            if (o.ModType == null)
            {
                result["sections"] = new JArray();
                result["note"] = UnsupportedNote(o.Mod);
                return result;
            }
            var arr = new JArray();
            foreach (var section in o.Sections)
            {
                var sectionJson = SettingsEngine.SectionListJson(section, o.Host);
                // Only the first Preset field of a section is examined. The screenEffects save
                // warning is therefore added only when that section has a preset field.
                var preset = section.Fields.FirstOrDefault(f => f.Kind == SettingKind.Preset);
                if (preset != null)
                {
                    var unusable = o.Host.UnusablePresets(preset);
                    if (unusable.Count > 0)
                    {
                        sectionJson["unusablePresets"] = new JArray(unusable.ToArray());
                        sectionJson["unusablePresetsNote"] =
                            "listed by the editor but its preset file's internal name differs from the file name, so the editor cannot select it; refused here";
                    }
                    // Compared case-sensitively against the canonical name from the rules, not
                    // against the caller's filter.
                    if (section.Name == "screenEffects")
                        AddEffectsWarning(sectionJson, o.Host);
                }
                arr.Add(sectionJson);
            }
            result["sections"] = arr;
            result["note"] = "Values below are the open mod's current ones, in the shapes set_mod_settings accepts. Settings are saved by save_mod; they are not undoable.";
            return result;
        }

        // Warns when the mod holds custom screen effects while a preset other than "Custom"
        // is selected.
        static void AddEffectsWarning(JObject sectionJson, SettingsHost host)
        {
            // Takes the preset field from the Minigame screenEffects rule rather than from the
            // section passed in; both callers invoke it only for screenEffects. A non-string
            // current value becomes null through the as cast and counts as "not Custom". For
            // example, any preset other than "Custom" together with two custom effects adds
            // saveWarning, while "Custom" or zero effects adds nothing.
            var preset = SettingsRules.Find("Minigame", "screenEffects").Find("preset");
            var presetValue = host.Current(preset) as string;
            var custom = host.CustomEffectCount();
            if (presetValue != "Custom" && custom > 0)
                sectionJson["saveWarning"] = "the mod has " + custom + " custom screen effect(s) in memory, but preset '" + presetValue +
                    "' is selected: save_mod now would write the preset's effects over PostProcessing.data and the custom effects would be gone after reopening the mod. Select \"Custom\" before save_mod to keep them.";
        }

        /// <summary>
        /// Unlike List, this keys the sections by name in an object and lists as readOnly the
        /// fields that are not writable, leaving out those flagged OmitFromGet.
        /// </summary>
        static JObject Get(string sectionFilter)
        {
            var o = Open("get_mod_settings", sectionFilter);
            var result = new JObject
            {
                ["mod"] = EditorAccess.ModName(o.Mod),
                ["modType"] = o.Mod.ModType.ToString()
            };
            if (o.ModType == null)
            {
                result["sections"] = new JObject();
                result["note"] = UnsupportedNote(o.Mod);
                return result;
            }
            var byName = new JObject();
            foreach (var section in o.Sections)
            {
                // The values come in the shapes SettingsEngine produces for set_mod_settings, so a
                // caller can send them straight back.
                var sectionJson = new JObject { ["values"] = SettingsEngine.SectionValuesJson(section, o.Host) };
                sectionJson["readOnly"] = new JArray(section.Fields.Where(f => !f.Writable && !f.OmitFromGet)
                    .Select(f => f.Name).ToArray());
                if (section.Name == "screenEffects")
                    AddEffectsWarning(sectionJson, o.Host);
                byName[section.Name] = sectionJson;
            }
            result["sections"] = byName;
            result["note"] = "values use exactly the shapes set_mod_settings accepts (conditional fields are refused there while their condition is false; list_mod_settings shows the conditions). Settings are saved by save_mod.";
            return result;
        }

        // ---- set_mod_settings --------------------------------------------------------------------

        static void Set(WriteInvocation inv, EditServices services)
        {
            // The editor, mod and edit readiness are checked again here because they can change
            // between parsing and running.
            var args = inv.ArgsAs<SetArgs>();
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            EditContext.RequireEditReady(ed);
            var type = SettingsHost.ModTypeName(mod);
            // The same note that List and Get return as information is a refusal here.
            if (type == null) throw RpcException.InvalidParams(UnsupportedNote(mod));
            // ParseSet only proved the name exists somewhere; it must also belong to the open
            // mod's type.
            var section = SettingsRules.Find(type, args.Section);
            if (section == null)
                throw RpcException.InvalidParams("'" + args.Section + "' is not a settings section of a " +
                    type + " mod; sections: " + string.Join(", ",
                        SettingsRules.ForModType(type).Select(s => s.Name).ToArray()));
            var host = new SettingsHost(ed, mod);
            // Everything that can refuse happens here, before the first game call.
            var plan = SettingsEngine.Plan(section, args.Values, host);

            // Previous values for the echo (undo is manual by design: there is no undo here).
            var previous = new JObject();
            // Snapshots the current value of every planned assignment, implied ones included,
            // before anything is applied. A null current value is echoed as JSON null.
            foreach (var a in plan.Assignments)
            {
                var cur = host.Current(a.Field);
                previous[a.Field.Name] = cur == null ? JValue.CreateNull() : SettingsEngine.ToJson(a.Field, cur);
            }
            // Computed before applying because the warnings compare the requested preset with the
            // still-current one.
            var warnings = Warnings(section, plan, host);

            // The commit comes after every refusal and both snapshots, and before the first call
            // that changes game state.
            inv.Commit(TimeSpan.FromSeconds(0.5));
            services.Observe();

            // Apply records each finished field in applied, and the exception is captured rather
            // than thrown. This lets the edit mark and the error message still report which fields
            // changed.
            var applied = new List<string>();
            Exception failure = null;
            try { host.Apply(plan, applied); }
            catch (Exception ex) { failure = ex; }

            // Whether the mod state actually moved (a failed fourth field still changed three).
            var verifyHost = new SettingsHost(ed, mod);
            // For each applied field, compares the value the original host reports with the one a
            // freshly made host reports; any difference sets anyChanged.
            var anyChanged = false;
            foreach (var a in plan.Assignments.Where(x => applied.Contains(x.Field.Name)))
            {
                if (!SettingsEngine.ValuesEqual(a.Field, host.Current(a.Field), verifyHost.Current(a.Field)))
                    anyChanged = true;
            }

            // A partial failure is always marked as an edit. For example, with four fields where
            // the third throws, applied holds two names and failure is set, so the mark is made
            // even if the comparison saw no difference.
            services.MarkEditIfChanged(mod, "set_mod_settings", anyChanged || (applied.Count > 0 && failure != null));

            if (failure != null)
            {
                var rpc = failure as RpcException;
                // An RpcException keeps its code and message; any other exception becomes INTERNAL
                // with its type name prefixed. Both get the applied field list and the
                // previous-values JSON appended for a manual revert.
                throw new RpcException(rpc != null ? rpc.Code : "INTERNAL",
                    (failure is RpcException ? failure.Message : failure.GetType().Name + ": " + failure.Message) +
                    "; fields already applied: " + (applied.Count == 0 ? "none" : string.Join(", ", applied.ToArray())) +
                    " (settings have no undo; previous values: " + previous.ToString(Formatting.None) + ")");
            }

            var appliedValues = new JObject();
            // The reported values are read back through verifyHost, so they show what the mod now
            // holds; implied assignments are flagged.
            foreach (var a in plan.Assignments)
            {
                var field = a.Field;
                var now = verifyHost.Current(field);
                var item = new JObject
                {
                    ["type"] = SettingsEngine.TypeText(field),
                    ["value"] = now == null ? JValue.CreateNull() : SettingsEngine.ToJson(field, now)
                };
                if (a.Implied) item["implied"] = true;
                appliedValues[field.Name] = item;
            }
            var result = new JObject
            {
                ["section"] = section.Name,
                ["applied"] = appliedValues,
                ["previous"] = previous,
                ["clamped"] = new JArray(plan.Clamped.Select(c => (JToken)new JObject
                {
                    // A clamp may lack a minimum or a maximum, which is reported as JSON null.
                    ["field"] = c.Field, ["requested"] = c.Requested, ["applied"] = c.Applied,
                    ["min"] = c.Min.HasValue ? new JValue(c.Min.Value) : JValue.CreateNull(),
                    ["max"] = c.Max.HasValue ? new JValue(c.Max.Value) : JValue.CreateNull(),
                    ["reason"] = c.Reason
                }).ToArray()),
                ["implied"] = new JArray(plan.Implied.Select(a => (JToken)new JObject
                {
                    // Lists the planned values with their reasons, while applied holds the
                    // read-back values.
                    ["field"] = a.Field.Name, ["value"] = SettingsEngine.ToJson(a.Field, a.Value), ["why"] = a.Why
                }).ToArray()),
                ["changed"] = anyChanged,
                ["undoable"] = false,
                ["note"] = "mod settings have no undo in the editor: use 'previous' to revert by hand with " +
                           "set_mod_settings. The change is in memory until save_mod, which writes " + section.SavedTo + "."
            };
            // Warnings and validation are added only on success; a failure has already thrown
            // above.
            if (warnings.Count > 0) result["warnings"] = new JArray(warnings.ToArray());
            AddValidation(result, ed, type, section);
            inv.Complete(result);
        }

        /// <summary>
        /// Produces warnings only when the plan assigns the section's own preset field, matched by
        /// reference. The custom effect count is looked up only for screenEffects and is 0
        /// otherwise. The texts come from SettingsRules.PresetWarnings.
        /// </summary>
        static List<string> Warnings(SettingsSection section, SettingsPlan plan, SettingsHost host)
        {
            var warnings = new List<string>();
            var preset = section.Fields.FirstOrDefault(f => f.Kind == SettingKind.Preset);
            var presetAssignment = preset == null
                ? null
                : plan.Assignments.FirstOrDefault(a => ReferenceEquals(a.Field, preset));
            if (presetAssignment == null) return warnings;
            // The cast requires the planned preset value to be a string.
            var requestedPreset = (string)presetAssignment.Value;
            var currentPreset = host.Current(preset) as string;
            var customCount = section.Name == "screenEffects" ? host.CustomEffectCount() : 0;
            warnings.AddRange(SettingsRules.PresetWarnings(section.Name, requestedPreset, currentPreset, customCount));
            return warnings;
        }

        static void AddValidation(JObject result, EditorSystem ed, string modType, SettingsSection section)
        {
            try
            {
                // Runs the validator over the whole editor state, then keeps, in
                // ValidationReport's order, only the messages SettingsRules considers relevant to
                // this mod type and section.
                var run = PlaytestAccess.Validate(ed);
                result["validation"] = new JArray(ValidationReport.Ordered(run.Issues)
                    .Where(i => SettingsRules.IsRelevantValidatorMessage(modType, section.Name, i.Title))
                    .Select(i => (JToken)new JObject
                    {
                        ["severity"] = ValidationReport.SeverityName(i.Severity),
                        ["message"] = i.Title
                    }).ToArray());
            }
            catch (Exception ex)
            {
                // Any exception while running or filtering leaves validation null with the error
                // text; the settings change itself has already succeeded.
                result["validation"] = JValue.CreateNull();
                result["validationError"] = "the validator could not run: " + ex.Message;
            }
        }

        // ---- capture_preview_image ------------------------------------------------------------

        static bool Flag(EditorSystem ed, string name)
        {
            // Reads a bool field of EditorSystem by name through reflection; the cast requires the
            // field's value to be a bool.
            return (bool)GameReflection.RequireField(typeof(EditorSystem), name).GetValue(ed);
        }

        static void Capture(WriteInvocation inv, EditServices services)
        {
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            EditContext.RequireEditReady(ed);
            // Same supported-type rule as the settings tools, but refused with INVALID_STATE here.
            if (SettingsHost.ModTypeName(mod) == null)
                throw new RpcException("INVALID_STATE",
                    mod.ModType + " mods have no preview image setting in this plugin version");
            // Refused while a prefab is open, before any path work.
            if (ed.CurrentPrefab != null)
                throw new RpcException("INVALID_STATE", "a prefab ('" + ed.CurrentPrefab.name +
                    "') is being edited; the screenshot would show the prefab view. Call close_prefab first " +
                    "(or use Return to Hierarchy in the editor)");
            // Either flag set means a grab is already pending or running.
            if (Flag(ed, "m_willTakePlaymodeScreenshot") || Flag(ed, "m_isTakingScreenShot"))
                throw new RpcException("INVALID_STATE",
                    "the editor is already taking a screenshot; wait a moment and retry");
            // Every path involved is read and validated BEFORE the single visible mutation
            // (the screenshot itself) — a refusal leaves the mod, its files and the editor
            // view untouched. The editor's FullTexturesFolder is required to equal
            // <mod>/Assets/Textures and to lie inside the mod folder; the file is expected at
            // Assets/Textures/ScreenshotN.jpg, with N probed against what is already on disk.
            var rootFull = FullPathWithSeparator(mod.m_modRootDirectory);
            // Null when the mod root is empty or GetFullPath rejected it.
            if (rootFull == null)
                throw RpcException.Internal("the mod folder is not known");
            var assets = AssetAccess.AssetsFolderOf(mod);
            var texturesFolder = Path.Combine(assets, "Textures");
            // Only the game's path is trimmed of trailing separators, and the comparison ignores
            // case. For example, ".../Assets/Textures/" from the game matches the combined
            // ".../Assets/Textures".
            if (!string.Equals(Path.GetFullPath(mod.FullTexturesFolder).TrimEnd('\\', '/'),
                texturesFolder, StringComparison.OrdinalIgnoreCase))
                throw RpcException.Internal(
                    "the game's Textures folder is not <mod>\\Assets\\Textures; no screenshot was taken");
            var modRoot = AssetImportRules.ModRootOf(assets);
            SandboxPath.RequireFolderInsideMod(modRoot, texturesFolder, "capture_preview_image (Assets\\Textures)");
            // The probed name feeds only the sandbox check of the jpg and its .pmeta; the asset
            // actually adopted is found later by FindCreated.
            var plannedFile = NextScreenshotPath(texturesFolder);
            SandboxPath.RequireAllInsideMod(modRoot, new string[] { plannedFile, plannedFile + ".pmeta" },
                "capture_preview_image");

            // External assets known before, matched by guid — a plain prefix scan would adopt
            // a pre-existing Screenshot<N> from an imported mod folder as "the new asset".
            var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null entries are skipped; the guids are stored as strings and compared ignoring
            // case.
            foreach (var a in mod.Assets.assets)
                if (a != null) before.Add(a.guid.ToString());

            // Last guard before the visible mutation: refuse outright if the mod-switch guard
            // is not installed — nothing has happened yet.
            if (!Hooks.ModSwitchGuard.Installed)
                throw RpcException.Internal(
                    "capture_preview_image is disabled because the plugin's mod-switch guard could not " +
                    "be installed (it keeps the editor's screenshot from landing in another mod; see the " +
                    "BepInEx log); nothing was changed");

            // The commit follows every refusal, including the guard check, so a refusal before
            // this point changes nothing.
            inv.Commit(CommitBudgets.Capture);

            var sw = Stopwatch.StartNew();
            var frames = 0;
            // Armed before the grab is requested. If TakeScreenGrab throws, the guard is disarmed
            // and the exception rethrown, so it never stays armed after a synchronous failure.
            Hooks.ModSwitchGuard.Arm();
            try
            {
                // A grab that the game abandons leaves no file, which the poll turns into a
                // TIMEOUT. Until the grab has landed, the guard keeps every mod switch pending.
                ed.TakeScreenGrab();
            }
            catch
            {
                Hooks.ModSwitchGuard.Disarm();
                throw;
            }
            // The callback returns true once it has completed or failed the invocation and false
            // to be called again. The finally disarms the guard on every finishing path,
            // exceptions included. Only the keep-waiting path clears keepArmed first, so the guard
            // stays armed between polls.
            services.Poller.Add(() =>
            {
                var keepArmed = true;
                try
                {
                    // Counts poll calls; the check below needs at least two, so an asset is never
                    // accepted on the first poll.
                    frames++;
                    var cur = EditorAccess.EditorOrNull();
                    // A missing editor or a different mod object ends the wait, because a result
                    // could now belong to another mod.
                    if (cur == null || !ReferenceEquals(cur.CurrentMod, mod))
                    {
                        inv.Fail(new RpcException("INVALID_STATE",
                            "the open mod changed while the screenshot was being taken; nothing was assigned. " +
                            "The editor may have written a Screenshot<N>.jpg (and .pmeta) into the mod that is open now: check its list_assets"));
                        return true;
                    }
                    var created = FindCreated(mod, before);
                    var inProgress = Flag(cur, "m_willTakePlaymodeScreenshot") || Flag(cur, "m_isTakingScreenShot");
                    // All three conditions must hold: a new asset is found, neither in-progress
                    // flag is set, and at least two frames have passed.
                    if (created != null && !inProgress && frames >= 2)
                    {
                        // The grab has landed in the mod's folder; the guard is released.
                        inv.Complete(Finish(cur, mod, services, created, rootFull, texturesFolder));
                        return true;
                    }
                    // Measured from before Arm. At CaptureWait, an asset that was found but is
                    // still in progress gets the second message, and no asset gets the first.
                    if (sw.Elapsed >= CaptureWait)
                    {
                        inv.Fail(new RpcException("TIMEOUT", created == null
                            ? "the editor did not produce a screenshot asset in time; nothing was assigned (check list_assets for a Screenshot<N> texture and get_log)"
                            : "the screenshot is still being written; it was not assigned (check list_assets for the Screenshot<N> texture)"));
                        return true;
                    }
                    keepArmed = false;
                    return false;
                }
                catch (Exception ex)
                {
                    inv.Fail(ex);
                    return true;
                }
                finally
                {
                    if (keepArmed) Hooks.ModSwitchGuard.Disarm();
                }
            });
        }

        /// <summary>
        /// Probes from 1 upward and returns the first gap. If Screenshot1.jpg and Screenshot2.jpg
        /// exist, it returns Screenshot3.jpg; if only Screenshot2.jpg exists, it returns
        /// Screenshot1.jpg. It gives up after 99999 names.
        /// </summary>
        static string NextScreenshotPath(string texturesFolder)
        {
            // The first ScreenshotN.jpg that does not exist yet.
            for (var n = 1; n < 100000; n++)
            {
                var p = Path.Combine(texturesFolder, "Screenshot" + n + ".jpg");
                if (!File.Exists(p)) return p;
            }
            throw new RpcException("INVALID_STATE",
                "too many Screenshot<N>.jpg files in Assets\\Textures; no screenshot was taken");
        }

        /// <summary>
        /// Returns the last qualifying asset in list order: external, with a guid not seen before,
        /// a name beginning with "Screenshot" (ordinal, case-sensitive), and location "external".
        /// It returns null if none qualifies.
        /// </summary>
        static ModAssetExternal FindCreated(PummelMod mod, HashSet<string> before)
        {
            ModAssetExternal best = null;
            foreach (var a in mod.Assets.assets)
            {
                var ext = a as ModAssetExternal;
                if (ext == null) continue;
                if (before.Contains(a.guid.ToString())) continue;   // pre-existing (e.g. Screenshot15 from import)
                if (a.name == null || !a.name.StartsWith("Screenshot", StringComparison.Ordinal)) continue;
                if (ValueConverter.LocationName(a) != "external") continue;
                best = ext;
            }
            return best;
        }

        static JObject Finish(EditorSystem ed, PummelMod mod, EditServices services,
            ModAssetExternal created, string rootFull, string texturesFolder)
        {
            string full;
            var originalPath = created.filePath;
            // An empty path or one GetFullPath rejects becomes null and is refused just below.
            try { full = string.IsNullOrEmpty(originalPath) ? null : Path.GetFullPath(originalPath); }
            catch (Exception) { full = null; }
            // rootFull ends with a separator, so a sibling such as "ModA2" never passes a prefix
            // test meant for "ModA".
            if (full == null || !full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                throw RpcException.Internal("the editor's screenshot asset is not inside the mod folder; it was not assigned");
            // The screenshot must belong to the currently-open mod (its mod.Assets list) and
            // live directly in its Assets\Textures folder. The file name is reported from
            // `full` (the verified in-root GetFullPath), never from the raw filePath string.
            if (!ReferenceEquals(ed.CurrentMod, mod) || !AssetAccess.InModList(mod, created) ||
                !string.Equals(Path.GetDirectoryName(full), texturesFolder, StringComparison.OrdinalIgnoreCase))
                throw new RpcException("INVALID_STATE", "the screenshot asset '" + created.name +
                    "' does not belong to the mod that was open when the call started (the open mod changed, " +
                    "or the file is not in its Assets\\Textures folder); nothing was assigned");
            // The asset must load as a Texture2D before anything is assigned.
            var tex = created.unityObjectAddressable as Texture2D;
            if (tex == null)
                throw RpcException.Internal("the screenshot asset '" + created.name +
                    "' could not be loaded as a texture; it was not assigned (the file exists: " + created.fileName + ")");
            var host = new SettingsHost(ed, mod);
            // What AssignPreview returns is reported unchanged. The edit is marked unconditionally
            // because the assignment has happened.
            var assignedTo = host.AssignPreview(tex);
            services.MarkEdit(mod, "capture_preview_image");
            var fileExists = File.Exists(full);
            // The size is 0 when the file is not on disk.
            var size = fileExists ? new FileInfo(full).Length : 0L;
            return new JObject
            {
                ["asset"] = new JObject
                {
                    ["guid"] = created.guid.ToString(),
                    ["name"] = created.name,
                    ["assetType"] = ValueConverter.AssetTypeName(created),
                    ["location"] = ValueConverter.LocationName(created),
                    ["relativePath"] = full.Substring(rootFull.Length).Replace('\\', '/'),
                    ["fileExists"] = fileExists,
                    ["sizeBytes"] = size,
                    ["width"] = tex.width,
                    ["height"] = tex.height
                },
                ["assignedTo"] = assignedTo,
                ["undoable"] = false,
                ["note"] = "the editor wrote the JPEG and its .pmeta into the mod's Assets/Textures folder right now " +
                           "(they stay there even if you do not save); the assignment as the preview image is in memory until save_mod. " +
                           "Data/Preview.jpg (the mod list thumbnail) is not touched; the Workshop item is not touched."
            };
        }

        // Full path with exactly one trailing separator (for containment comparisons).
        static string FullPathWithSeparator(string path)
        {
            // Null or empty yields null, which Capture refuses.
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                // Both "...\A" and "...\A\" become "...\A" followed by exactly one separator; if
                // GetFullPath throws, the result is null.
                return Path.GetFullPath(path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            }
            catch (Exception) { return null; }
        }
    }
}
