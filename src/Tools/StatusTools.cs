/*
 * Registers three read-only tools: ping, get_status and get_open_mod. Ping answers on the calling
 * thread, while get_status and get_open_mod wrap their work in ctx.OnMainThread before touching
 * the editor. Register stores the edit services in a static field that GetStatus reads later, so
 * it must run before any get_status call. Otherwise the unsaved-edit keys stay null. Get_status
 * merges the editor snapshot from GetStatus with the delegates passed to Register: write flag,
 * publish block, version check, the registry's write queue and the lifecycle.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;

namespace PummelPartyMcp.Tools
{
    internal static class StatusTools
    {
        // Capability tokens reported by ping and get_status.
        public static readonly string[] Capabilities = new[]
        {
            "read", "write", "edit", "actions", "playtest", "batch", "playtestState", "selfTest",
            "gameVersionGate", "settings", "assets", "prefabs",
        };

        /// <summary>
        /// Shared with GetStatus and passed to PlaytestTools.StatusJson; while null,
        /// hasUnsavedEdits and unsavedEditsSource are left as JSON null.
        /// </summary>
        private static EditServices s_services;

        public static void Register(ToolRegistry registry, PluginRuntimeInfo info, Func<bool> writesEnabled,
            Func<PublishBlockStatus> publishBlock, Func<GameVersionStatus> gameVersionPeek,
            Func<GameVersionStatus> gameVersionMain, EditServices services, EditorLifecycle lifecycle)
        {
            s_services = services;
            // Ping is not routed through ctx.OnMainThread and reads the version through
            // gameVersionPeek, whereas get_status calls gameVersionMain inside its main-thread
            // callback.
            registry.Register(ToolDefinition.Read("ping", _ =>
            {
                var ping = new JObject
                {
                    ["pong"] = true,
                    ["pluginVersion"] = "1.0.0",
                    ["gameVersion"] = info.GameVersion,
                    ["unityVersion"] = info.UnityVersion,
                    ["apiVersion"] = 2,
                    ["sessionId"] = info.SessionId,
                };
                ping["capabilities"] = new JArray(Capabilities);
                ping["gameVersionCheck"] = SelfTestTool.VersionJson(gameVersionPeek());
                return ping;
            }));
            registry.Register(ToolDefinition.Read("get_status", ctx => ctx.OnMainThread(() =>
            {
                var status = GetStatus();
                status["capabilities"] = new JArray(Capabilities);
                status["writesEnabled"] = writesEnabled();
                status["gameVersionCheck"] = SelfTestTool.VersionJson(gameVersionMain());
                // The publish block status is re-read on every call, so a block that was lost
                // after opening shows up here as complete false with its entries in missing.
                var pb = publishBlock();
                status["publishBlock"] = new JObject
                {
                    ["active"] = pb.Active,
                    ["complete"] = pb.Complete,
                    ["patchedCount"] = pb.PatchedCount,
                    ["missing"] = new JArray(pb.Missing.ToArray()),
                };
                // Name and age are read as two separate properties; activeWrite is only an object
                // when both are present, else null. Seconds are rounded to one decimal, so an age
                // of 12.34 s reports 12.3.
                var aw = registry.WriteQueue.ActiveName;
                var ageActive = registry.WriteQueue.ActiveAge;
                status["activeWrite"] = (aw != null && ageActive.HasValue)
                    ? (JToken)new JObject { ["tool"] = aw, ["seconds"] = Math.Round(ageActive.Value.TotalSeconds, 1) }
                    : JValue.CreateNull();
                // With no lifecycle, state and armedUtc become null and sessionsThisRun 0;
                // armedUtc uses the round-trip "o" format in the invariant culture.
                var armed = lifecycle?.ArmedUtc;
                status["lifecycle"] = new JObject
                {
                    ["state"] = lifecycle?.StateName,
                    ["armedUtc"] = armed.HasValue ? new JValue(armed.Value.ToString("o", CultureInfo.InvariantCulture)) : JValue.CreateNull(),
                    ["sessionsThisRun"] = lifecycle?.SessionsThisRun ?? 0,
                };
                return status;
            })));
            registry.Register(ToolDefinition.Read("get_open_mod", ctx => ctx.OnMainThread(() => GetOpenMod())));
        }

        // Session status; editor, mod and prefab keys stay at their defaults until an editor exists.
        private static JObject GetStatus()
        {
            // Every key exists even without an editor, so callers see a stable shape; activeScene
            // is the only value filled in that case.
            var result = new JObject
            {
                ["editorOpen"] = false,
                ["editorState"] = null,
                ["isLoading"] = false,
                ["modOpen"] = false,
                ["modName"] = null,
                ["modType"] = null,
                ["modLoaded"] = false,
                ["isDirty"] = null,
                ["hasUnsavedEdits"] = null,
                ["unsavedEditsSource"] = null,
                ["undoStackLength"] = null,
                ["prefabContext"] = null,
                ["playMode"] = false,
                ["activeScene"] = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name,
                ["playtest"] = null,
            };
            var editor = EditorAccess.EditorOrNull();
            if (editor == null) return result;
            var state = editor.State;
            result["editorOpen"] = true;
            result["editorState"] = state.ToString();
            result["isLoading"] = editor.IsLoading;
            // Any editor state other than EditMode counts as play mode.
            result["playMode"] = state != EditorState.EditMode;
            result["playtest"] = PlaytestTools.StatusJson(editor, s_services);
            var mod = editor.CurrentMod;
            if (mod != null)
            {
                result["modOpen"] = true;
                result["modName"] = EditorAccess.ModName(mod);
                result["modType"] = mod.ModType.ToString();
                result["modLoaded"] = mod.IsLoaded;
                // An unknown dirty flag is sent as JSON null rather than false, keeping "unknown"
                // apart from "clean".
                var dirty = EditorAccess.IsDirty(editor);
                result["isDirty"] = dirty.HasValue ? (JToken)dirty.Value : JValue.CreateNull();
                if (s_services != null)
                {
                    // Only computed when services were registered; like isDirty, an unknown answer
                    // becomes null.
                    var unsaved = s_services.HasUnsavedEdits(editor);
                    result["hasUnsavedEdits"] = unsaved.HasValue ? (JToken)unsaved.Value : JValue.CreateNull();
                    result["unsavedEditsSource"] = s_services.Source(editor);
                }

                var undo = EditorAccess.UndoStackLength(editor);
                result["undoStackLength"] = undo.HasValue ? (JToken)undo.Value : JValue.CreateNull();
            }

            // Prefab context is reported whether or not a mod is open, since it is read from the
            // editor itself.
            var prefab = editor.CurrentPrefab;
            if (prefab != null)
                result["prefabContext"] = new JObject
                {
                    ["name"] = prefab.name,
                    ["guid"] = prefab.guid.ToString(),
                };
            return result;
        }

        // get_open_mod (read): mod type, metadata, settings, hierarchy usage, lighting and post-processing
        // presets, Workshop publish state.
        private static JObject GetOpenMod()
        {
            // The editor, loaded-mod and edit-mode checks run in this order before any mod data is
            // read.
            var editor = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(editor);
            PlaytestAccess.RequireEditMode(editor, "get_open_mod");
            // Metadata comes from the private m_metaData field via reflection; when it is null,
            // metadata and both preset keys are null.
            var metadataField = GameReflection.RequireField(typeof(PummelMod), "m_metaData");
            var metadata = metadataField.GetValue(mod);
            var values = new ValueConverter(mod, false);
            var settings = mod.GetModSettings();
            var result = new JObject
            {
                ["name"] = EditorAccess.ModName(mod),
                ["folderName"] = EditorAccess.ModFolderName(mod),
                ["type"] = mod.ModType.ToString(),
                ["className"] = mod.GetType().Name,
                ["usesHierarchy"] = mod.UsesHierarchy,
                ["usesLighting"] = mod.UsesLighting,
                ["usesPostProcessing"] = mod.UsesPostProcessing,
                ["metadata"] = metadata != null ? values.SerializedFields(metadata, 0, null) : (JToken)JValue.CreateNull(),
                ["settingsClass"] = settings?.GetType().Name,
                ["settings"] = settings != null ? values.SerializedFields(settings, 0, null) : (JToken)JValue.CreateNull(),
                ["lightingPreset"] = metadata != null ? mod.GetSelectedLightingPreset() : null,
                ["postProcessingPreset"] = metadata != null ? mod.GetSelectedPostProcessingPreset() : null,
                ["settingsDetail"] =
                    "get_mod_settings returns every setting in the shapes set_mod_settings accepts (description, " +
                    "preview image, music, lighting and screen-effect values, board details); list_mod_settings " +
                    "explains the fields",
            };
            // Without a workshop item the mod counts as unpublished. With one, the ID is sent as
            // an invariant-culture string, and the mod is published only when the ID differs from
            // ModWorkshopItem.DefaultWorkshopID.
            var item = mod.workshopItem;
            if (item != null)
            {
                var id = item.publishedFileId;
                result["publishedFileId"] = id.ToString(CultureInfo.InvariantCulture);
                result["isPublished"] = id != ModWorkshopItem.DefaultWorkshopID;
            }
            else
            {
                result["publishedFileId"] = null;
                result["isPublished"] = false;
            }

            return result;
        }
    }
}
