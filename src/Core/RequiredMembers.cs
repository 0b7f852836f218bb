/*
 * Keeps a fixed catalogue of the game types, fields, properties, methods, enum types, enum
 * constants and Range attributes that the plugin reaches by reflection, and checks each one
 * against a loaded game assembly. Build runs once to fill the static list: it adds hand-written
 * entries through small local helpers, then calls AddSettings, AddAssets and AddPrefabs, and also
 * turns the InspectorRules and SettingsRules tables into entries before dropping duplicates.
 * Resolve finds each entry's type in the game assembly, or in a named external assembly through
 * FindAssembly, then branches on Kind and returns null on success or a reason string. ResolveAll
 * runs Resolve over the whole list and returns one text line per entry that failed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// Every game identifier this plugin depends on, with a resolver that reports
    /// the ones a game update renamed or removed.
    /// </summary>
    public static class RequiredMembers
    {
        /// <summary>
        /// DeclaredOnly limits every lookup to the members declared on that exact class, so Resolve
        /// walks BaseType itself. Public, NonPublic, Instance and Static together keep visibility
        /// and static-ness from hiding a member, and static-ness is then compared as a separate
        /// step.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
                                              | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// As a static readonly initializer, this runs Build once, before the class is first used.
        /// Build also reads InspectorRules and SettingsRules, so any exception it throws surfaces
        /// as a type initialization failure of this class.
        /// </summary>
        private static readonly List<RequiredMember> s_all = Build();

        /// <summary>
        /// Callers get a read-only view of the same list instance, so they cannot add to the
        /// catalogue.
        /// </summary>
        public static IReadOnlyList<RequiredMember> All => s_all;

        /// <summary>
        /// Hand-written entries come first, then rule-derived ones, then the three helper groups.
        /// Deduplication runs last and keeps the first occurrence, so where an entry repeats, the
        /// earliest one listed is the one reported.
        /// </summary>
        private static List<RequiredMember> Build()
        {
            // Each of the local helpers below appends to this one list.
            var l = new List<RequiredMember>();

            // The fieldType argument is compared with FieldType.ToString(), so it must use the
            // runtime's own spelling, such as "System.Collections.Generic.List`1[ModItem]". Null
            // skips the type check. isStatic defaults to false, which means an instance field is
            // expected.
            void f(string type, string name, string fieldType, string use, bool isStatic = false)
                { l.Add(new RequiredMember { Kind = "field", Type = type, Name = name, Extra = fieldType, IsStatic = isStatic, UsedBy = use }); }
            // Resolve checks a property's static-ness through its getter, so a property that has
            // only a setter never passes.
            void p(string type, string name, string use, bool isStatic = false)
                { l.Add(new RequiredMember { Kind = "property", Type = type, Name = name, IsStatic = isStatic, UsedBy = use }); }
            // Parameters are type names in declaration order and must match the overload exactly.
            // An empty array means a parameterless overload, and the return type is not checked.
            void m(string type, string name, string use, string[] parameters)
                { l.Add(new RequiredMember { Kind = "method", Type = type, Name = name, Params = parameters, UsedBy = use }); }

            // With a null field type, only the field's presence and its static-ness are checked.
            f("EditorSystem", "m_currentPrefab", null, "EditorAccess");
            // Here the declared type must print exactly as "EditorUndo" for the check to pass.
            f("EditorSystem", "m_heirarchyUndoManager", "EditorUndo", "EditorAccess, UndoAccess");
            f("EditorSystem", "m_undoManagerList", null, "EditorAccess, UndoAccess");
            // The expected type is compared as a whole string, so a field retyped to another class
            // fails even though its name still matches.
            f("EditorSystem", "m_toolbarWidget", "ToolbarWidget", "PlaytestAccess");
            f("EditorUndo", "m_undoEventStack", null, "UndoAccess");
            f("ToolbarWidget", "m_playerCountChoice", "System.Int32", "PlaytestAccess");
            f("ToolbarWidget", "m_aiOnly", "System.Boolean", "PlaytestAccess");
            f("ToolbarWidget", "m_backgroundModLoadTimer", "System.Single", "PlaytestAccess");
            // Array types print with brackets, so a string array field must read
            // "System.String[]".
            f("ToolbarWidget", "m_playerCount", "System.String[]", "PlaytestAccess");
            // Marked static: if the game declares this field as an instance field, Resolve reports
            // "field is not static".
            f("ModValidationSystem", "m_validators", "System.Collections.Generic.List`1[ModValidationCallbackReceiver]",
              "PlaytestAccess (validate_mod)", isStatic: true);

            // Only an overload taking exactly one bool matches. A parameterless SaveCurrentMod, or
            // one with two parameters, counts as not found.
            m("EditorSystem", "SaveCurrentMod", "Plugin save watch", new[] { "System.Boolean" });
            // For a property, isStatic is compared with the getter's IsStatic.
            p("EditorSystem", "Instance", "Plugin lifecycle (editor open)", isStatic: true);
            p("WorkshopController", "CurrentBackgroundLoadMod", "PlaytestAccess", isStatic: true);
            p("WorkshopController", "CurrentActiveMod", "PlaytestAccess", isStatic: true);

            // Several game types can share the same UsedBy text. That text is only copied into the
            // failure report.
            f("MinigameController", "round", "System.Int32", "PlaytestStateReader");
            f("MinigameController", "round_begin_time", "System.Single", "PlaytestStateReader");
            f("SimpleModPlayer", "m_lastDeathTime", "System.Single", "PlaytestStateReader");
            // A generic argument appears inside square brackets after the arity marker in the
            // expected type.
            f("SimpleModPlayer", "m_filoHeldItemStack", "System.Collections.Generic.List`1[ModItem]", "PlaytestStateReader");

            // Logic: state snapshot and the logic readout.
            f("ModSystem.Logic.ModLogicTrigger", "m_owner", "ModSystem.Logic.IEventReceiver", "PlaytestLogicRecorder");
            // Types inside a namespace must be given by full name, because game.GetType looks them
            // up by full name.
            m("ModSystem.Logic.ModLogicTrigger", "RunActionsLocal", "PlaytestHooks",
              new[] { "ModSystem.Logic.ModEvent" });

            // Editor camera: the pose readout.
            f("EditorCamera", "m_targetPosition", "UnityEngine.Vector3", "EditorCameraAccess");
            // Both camera fields are checked for the exact type name "UnityEngine.Vector3".
            f("EditorCamera", "m_targetVelocity", "UnityEngine.Vector3", "EditorCameraAccess");
            // The UsedBy text carries the meaning the plugin gives each field, here the pitch.
            f("EditorCamera", "m_zRotation", "System.Single", "EditorCameraAccess (pitch)");
            f("EditorCamera", "m_yRotation", "System.Single", "EditorCameraAccess (yaw)");

            // Audio: read through the static audioSystemObj and the static volume fields.
            f("AudioSystem", "audioSystemObj", "AudioSystemObj", "PlaytestStateReader (audio)", isStatic: true);
            f("AudioSystem", "masterVolume", "System.Single", "PlaytestStateReader (audio)", isStatic: true);
            f("AudioSystem", "musicVolume", "System.Single", "PlaytestStateReader (audio)", isStatic: true);
            f("AudioSystem", "effectsVolume", "System.Single", "PlaytestStateReader (audio)", isStatic: true);
            // AudioSystemObj fields are instance fields, reached through the static field above.
            f("AudioSystemObj", "currentMusic", "TempAudioSource", "PlaytestStateReader (audio)");
            f("AudioSystemObj", "audioSources", "System.Collections.Generic.List`1[TempAudioSource]",
              "PlaytestStateReader (audio)");

            // No expected type is given, so only the field's presence and its instance-ness are
            // checked.
            f("PummelMod", "m_metaData", null, "EditorAccess, get_open_mod, write guard");

            // Components: ComponentReader reads these, set_property writes the particle
            // renderer.
            f("ModItem", "m_itemPummelPrefab", null, "ComponentReader");
            f("ModItem", "m_itemPummelPrefabGuid", null, "ComponentReader");
            f("ModItem", "m_droppedItemPummelPrefab", null, "ComponentReader");
            f("ModItem", "m_droppedItemPummelPrefabGuid", null, "ComponentReader");
            f("ModPrefabInstance", "m_prefabReference", null, "ComponentReader");
            f("ModPrefabInstance", "m_prefabReferenceGuid", null, "ComponentReader");
            f("ModSpawner", "m_prefabGUIDs", null, "ComponentReader");
            f("ModMeshRenderer", "m_tempMats", null, "ComponentReader");
            // Field names differ by component (tempMats here, m_tempMats above), and each is
            // listed exactly as the game spells it.
            f("ModLineRenderer", "tempMats", null, "ComponentReader");
            f("ModSkinnedMeshRenderer", "tempMats", null, "ComponentReader");
            f("ModParticleSystem", "m_particleSystemRenderer", null, "ComponentReader, set_property");
            // new string[0] requires an overload with no parameters.
            m("ModMeshCollider", "HasLinkedRenderer", "inspector rules", new string[0]);

            // Game console: get_log reads these static fields.
            f("Console", "entriesClean", null, "get_log (game console)", isStatic: true);
            // The three console fields are listed separately, so each rename is reported on its
            // own.
            f("Console", "entryTypes", null, "get_log (game console)", isStatic: true);
            f("Console", "stackTraces", null, "get_log (game console)", isStatic: true);

            // Actions and triggers.
            f("ModSystem.Logic.ModAction", "m_version", "System.Int16", "ValueConverter");
            f("ModActionMeta", "m_uiName", null, "ActionModel");
            f("ModSystem.Logic.BoardPopupAction", "m_choiceCount", "System.Int32", "ActionModel");
            f("ModSystem.Logic.BoardPopupAction", "m_choices", null, "ActionModel");
            // Besides being declared on the class or one of its bases, the method must take no
            // arguments.
            m("ModSystem.Logic.BoardPopupAction", "HasACostlessChoice", "ActionParams", new string[0]);
            m("ModSystem.Logic.TargetAction", "GetHideFlags", "ActionModel", new string[0]);
            m("ModSystem.Logic.TargetAction", "GetAcceptedTargetType", "ActionModel", new string[0]);
            // Long calls wrap across lines but still add one entry each.
            f("ModSystem.Logic.SetPlayerVisualAction", "m_verticalLookTargetChildIndex",
              "System.Int32", "ActionParams");
            f("ModSystem.Logic.SetPlayerVisualAction", "m_movementRotationTargetChildIndex",
              "System.Int32", "ActionParams");

            // Asset references (ModAssetReference<T>): the converter and the
            // remove_asset reference scan.
            f("ModSystem.Logic.ModAssetReference`1", "m_asset", null, "ValueConverter (references; remove_asset reference scan)");
            // A name with a backtick arity, such as ModAssetReference`1, resolves to the open
            // generic type definition.
            f("ModSystem.Logic.ModAssetReference`1", "m_assetGUID", "SerializableGuid", "ValueConverter (references; remove_asset reference scan)");
            f("ModSystem.Logic.ModAssetReference`1", "m_curAssetGUID", "SerializableGuid", "ValueConverter (references; remove_asset reference scan)");
            // The property helper leaves IsStatic false, so an instance getter is expected.
            p("ModSystem.Logic.ModAssetReference`1", "Asset",
              "ActionParams (set_action / set_trigger reference parameters)");

            // Player settings: the six trigger fields.
            foreach (var name in new[] { "weaponHitTrigger", "tickTrigger", "onDeathTrigger",
                                         "onRespawnTrigger", "onFirstSpawnTrigger", "onRoundEndTrigger" })
                f("SimpleModPlayerSettings", name, null, "ActionModel (player-settings triggers)");

            // Inspector rule properties, from the rules document itself.
            foreach (var rule in InspectorRules.All)
            {
                // The rule's own property is checked through FindRuleProperty, which sees only
                // public instance properties, unlike the Declared lookups used for fields.
                l.Add(new RequiredMember { Kind = "ruleProperty", Type = rule.Component,
                                           Name = rule.Property, UsedBy = "inspector rules" });
                // When Shown is null, refs stays empty and the rule adds no condition entries.
                var refs = new List<RuleRef>();
                rule.Shown?.CollectRefs(refs);
                // A condition's properties and the enum names it compares are checked too.
                foreach (var r in refs)
                {
                    // Each referenced property is checked on the rule's component, with UsedBy
                    // naming the property whose visibility it controls.
                    l.Add(new RequiredMember { Kind = "ruleProperty", Type = rule.Component,
                                               Name = r.Property,
                                               UsedBy = "inspector rules (condition of " + rule.Property + ")" });
                    // Each name is checked as a constant of the enum type of r.Property, which
                    // travels in Extra. A null Names adds nothing.
                    foreach (var n in r.Names ?? new string[0])
                        l.Add(new RequiredMember { Kind = "enumValue", Type = rule.Component,
                                                   Extra = r.Property, Name = n,
                                                   UsedBy = "inspector rules (condition of " + rule.Property + ")" });
                }
                // Choice list entries are checked as enum values too.
                foreach (var v in (rule.ExcludedValues ?? new string[0])
                    .Concat(rule.AllowedValues ?? new string[0])
                    .Concat(rule.AllowedFlags ?? new string[0]))
                    l.Add(new RequiredMember { Kind = "enumValue", Type = rule.Component, Extra = rule.Property,
                                               Name = v, UsedBy = "inspector rules (choices of " + rule.Property + ")" });
            }
            // Each value is a space-separated list of property names on the type in the key. For
            // example, a value "a b" yields two ruleProperty entries.
            foreach (var ap in InspectorRules.AuditedProperties)
                foreach (var prop in ap.Value.Split(' '))
                    l.Add(new RequiredMember { Kind = "ruleProperty", Type = ap.Key, Name = prop,
                                               UsedBy = "inspector audit snapshot" });

            // These three helpers append to the same list, so their entries also go through the
            // deduplication below.
            AddSettings(l);
            AddAssets(l);
            AddPrefabs(l);

            // Drop duplicates.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            // The key is built from Kind, Id and IsStatic only, so a later entry with the same key
            // is dropped along with its UsedBy text. HashSet.Add returns false for a repeated key.
            // ToList evaluates the filter exactly once, which matters because the lambda changes
            // seen: a second enumeration would drop every entry.
            return l.Where(member => seen.Add(member.Kind + "|" + member.Id + "|" + member.IsStatic)).ToList();
        }

        /// <summary>
        /// These helpers accept an assembly name, so members of external assemblies resolve through
        /// FindAssembly. Its field helper takes no isStatic argument, so every field added here is
        /// expected to be an instance field.
        /// </summary>
        private static void AddSettings(List<RequiredMember> l)
        {
            // A null assembly means the type is looked up in the game assembly.
            void f(string type, string name, string fieldType, string use, string assembly = null)
                { l.Add(new RequiredMember { Kind = "field", Type = type, Name = name, Extra = fieldType, Assembly = assembly, UsedBy = use }); }
            void m(string type, string name, string use, string[] parameters, string assembly = null)
                { l.Add(new RequiredMember { Kind = "method", Type = type, Name = name, Params = parameters, Assembly = assembly, UsedBy = use }); }
            // The property helper takes no assembly, so these properties always resolve in the
            // game assembly.
            void p(string type, string name, string use)
                { l.Add(new RequiredMember { Kind = "property", Type = type, Name = name, UsedBy = use }); }

            // The available-setting tree the settings tools walk, and the preset lists.
            m("MinigameModSettings", "GenerateMinigameControls", "settings tools", new string[0]);
            m("ModSettings", "SetupLightingWidget", "settings tools (preset list)", new string[0]);
            m("ModSettings", "SetupPostProcessingWidget", "settings tools (preset list)", new string[0]);
            // Fields of type LightingWidgetLogic, whose own fields are checked just below.
            f("ModSettings", "m_lightingWidgetLogic", "LightingWidgetLogic", "settings tools (preset list)");
            f("ModSettings", "m_postProcessWidgetLogic", "PostProcessWidgetLogic", "settings tools (preset list)");
            // An array field must print as "System.String[]" exactly.
            f("LightingWidgetLogic", "m_presetNames", "System.String[]", "settings tools (preset list)");
            f("LightingWidgetLogic", "m_lightingPresets", "System.Collections.Generic.List`1[ModLightingSettings]",
              "settings tools (preset objects)");
            f("PostProcessWidgetLogic", "m_presetNames", "System.String[]", "settings tools (preset list)");
            f("PostProcessWidgetLogic", "m_postProcessPresets", "System.Collections.Generic.List`1[ModPostProcessSettings]",
              "settings tools (preset objects)");
            // Only the overload taking a single bool matches.
            m("ModLightingSettings", "ApplyLightingChangesToRenderSettings", "settings tools (scene refresh)",
              new[] { "System.Boolean" });
            m("PummelMod", "GetSelectedLightingPreset", "settings tools", new string[0]);
            // The getters and setters are listed as separate method entries, so a rename of either
            // one is reported.
            m("PummelMod", "SetSelectedLightingPreset", "settings tools", new[] { "System.String" });
            m("PummelMod", "GetSelectedPostProcessingPreset", "settings tools", new string[0]);
            m("PummelMod", "SetSelectedPostProcessingPreset", "settings tools", new[] { "System.String" });
            // Four instance fields of PummelMod, each checked for its exact settings type.
            f("PummelMod", "lighting", "ModLightingSettings", "settings tools");
            f("PummelMod", "CustomLighting", "ModLightingSettings", "settings tools");
            f("PummelMod", "postProcess", "ModPostProcessSettings", "settings tools");
            f("PummelMod", "CustomPostProcess", "ModPostProcessSettings", "settings tools");
            m("ModPostProcessSettings", "GetPostProcessProfile", "settings tools", new string[0]);
            // The expected type is a full type name from the post-processing library.
            f("EditorSystem", "m_postProcessVolume", "UnityEngine.Rendering.PostProcessing.PostProcessVolume",
              "settings tools");
            f("EditorSystem", "m_sceneViewCamera", "UnityEngine.Camera", "settings tools");
            // Two bool flags, both checked for their type and for being instance fields.
            f("EditorSystem", "m_willTakePlaymodeScreenshot", "System.Boolean", "capture_preview_image");
            f("EditorSystem", "m_isTakingScreenShot", "System.Boolean", "capture_preview_image");
            // A parameterless overload is required.
            m("EditorSystem", "TakeScreenGrab", "capture_preview_image", new string[0]);
            // capture_preview_image's mod-switch guard: its Harmony prefixes name these methods.
            m("EditorSystem", "OpenMod", "capture_preview_image (mod-switch guard prefix)", new[] { "System.String" });
            // All three parameter types are compared in order, so a reordered signature fails.
            m("EditorSystem", "CreateNewMod", "capture_preview_image (mod-switch guard prefix)", new[] { "System.String", "PummelModType", "System.String" });
            // A nested type is written with "+", as in "NewModPopup+NewModOption", because that is
            // how Type.ToString prints nested types.
            m("NewModPopup", "CreateNewMod", "capture_preview_image (mod-switch guard prefix: the New Mod dialog's action)", new[] { "System.Collections.Generic.List`1[NewModPopup+NewModOption]" });
            m("MainMenuWidget", "DeleteModResult", "capture_preview_image (mod-switch guard prefix: Delete Mod)", new[] { "System.Int32" });
            m("LoadModPopup", "DeleteModResult", "capture_preview_image (mod-switch guard prefix: Delete Mod in the Open dialog)", new[] { "System.Int32" });
            // The overload must take exactly one PummelMod parameter.
            m("EditorSystem", "SetCurrentMod", "capture_preview_image (mod-switch guard prefix: Close Mod = SetCurrentMod(null))", new[] { "PummelMod" });
            // OnDisable ends a hold the method-head prefixes cannot see: an editor
            // shutdown mid-hold.
            m("EditorSystem", "OnDisable", "capture_preview_image (mod-switch guard: editor shutdown ends the hold)", new string[0]);

            // Mod type settings and preview images.
            p("MinigameMod", "MinigameSettings", "settings tools");
            // Methods with no parameters are matched by name and an empty parameter list.
            m("MinigameMod", "GetMinigameDefinition", "settings tools", new string[0]);
            m("BoardMod", "GetMapDetails", "settings tools", new string[0]);
            // The field type is compared by its full string name.
            f("MinigameModSettings", "SimpleMinigameSettings", "SimpleModControllerSettings", "settings tools");
            f("MinigameModSettings", "SimpleModPlayerSettings",
              "SimpleModPlayerSettings", "settings tools");
            f("BoardModSettings", "CameraSettings", "BoardModCameraSettings", "settings tools");
            f("BoardModSettings", "CustomSpaceSettings",
              "BoardModCustomSpaceSettings", "settings tools");
            // Preview image GUID fields are expected to be of type SerializableGuid.
            f("MinigameDefinition", "screenshotTextureGuid", "SerializableGuid", "settings tools (preview image)");
            f("MapDetails", "previewImageGuid", "SerializableGuid", "settings tools (preview image)");

            // Post-processing effects (Unity.Postprocessing.Runtime).
            f("UnityEngine.Rendering.PostProcessing.PostProcessProfile", "settings",
              "System.Collections.Generic.List`1[UnityEngine.Rendering.PostProcessing.PostProcessEffectSettings]",
              "settings tools", assembly: "Unity.Postprocessing.Runtime");
            // Because an assembly name is given, ResolveType goes through FindAssembly and not
            // game.GetType.
            f("UnityEngine.Rendering.PostProcessing.PostProcessEffectSettings", "enabled",
              "UnityEngine.Rendering.PostProcessing.BoolParameter",
              "settings tools", assembly: "Unity.Postprocessing.Runtime");
            // System.Type as the parameter type: only the single-Type overload matches.
            m("UnityEngine.Rendering.PostProcessing.PostProcessProfile", "AddSettings", "settings tools",
              new[] { "System.Type" }, assembly: "Unity.Postprocessing.Runtime");
            // RemoveSettings is checked just like AddSettings, with its own entry.
            m("UnityEngine.Rendering.PostProcessing.PostProcessProfile", "RemoveSettings", "settings tools",
              new[] { "System.Type" }, assembly: "Unity.Postprocessing.Runtime");
            // On the open generic ParameterOverride`1, only the presence of value is checked, with
            // no expected type.
            f("UnityEngine.Rendering.PostProcessing.ParameterOverride`1", "value",
              null, "settings tools (effect parameters)", assembly: "Unity.Postprocessing.Runtime");
            // overrideState must be a bool instance field.
            f("UnityEngine.Rendering.PostProcessing.ParameterOverride`1", "overrideState",
              "System.Boolean", "settings tools (effect parameters)", assembly: "Unity.Postprocessing.Runtime");
            // The effect layer the settings tools refresh.
            l.Add(new RequiredMember { Kind = "type", Type = "UnityEngine.Rendering.PostProcessing.PostProcessLayer",
                                       Assembly = "Unity.Postprocessing.Runtime", UsedBy = "settings tools (effect layer refresh)" });
            // Each fx holds a short type name at index 0 and a member name at index 1. The
            // namespace is added in front, and with no Extra, only presence is checked.
            foreach (var fx in SettingsRules.ForcedEffectValues)
                l.Add(new RequiredMember { Kind = "settingsMember",
                                           Type = "UnityEngine.Rendering.PostProcessing." + fx[0], Name = fx[1],
                                           Assembly = "Unity.Postprocessing.Runtime", UsedBy = "settings tools (forced effect value)" });
            // An enumType entry lists Name=value pairs. Resolve compares them as a set with every
            // constant of the enum, so order does not matter, but any added, removed, renamed or
            // renumbered constant fails the check.
            l.Add(new RequiredMember { Kind = "enumType",
                                       Type = "UnityEngine.Rendering.PostProcessing.GradingMode",
                                       Assembly = "Unity.Postprocessing.Runtime",
                                       Params = new[] { "LowDefinitionRange=0", "HighDefinitionRange=1", "External=2" },
                                       UsedBy = "settings tools (forced effect value)" });
            // For example, if the game enum also held a third constant, its pairs would read
            // "Classic=0, Masked=1, Other=2" and this entry would fail.
            l.Add(new RequiredMember { Kind = "enumType", Type = "UnityEngine.Rendering.PostProcessing.VignetteMode",
                                       Assembly = "Unity.Postprocessing.Runtime",
                                       Params = new[] { "Classic=0", "Masked=1" },
                                       UsedBy = "settings tools (forced effect value)" });

            // The settings rules table: every game type and member the settings
            // tools write.
            foreach (var section in SettingsRules.All)
            {
                // Each field can produce up to three entries: its member or effect type, its enum
                // type, and a Range check when RangeFromAttribute is set. For the Range check, Min
                // and Max must hold values, because .Value is read on them. After the fields, each
                // name in the section's HiddenNames is checked on HiddenType with no expected
                // type.
                foreach (var field in section.Fields)
                {
                    // The UsedBy text has the form "settings rules (ModType/Section.Field)", so a
                    // failure names the exact rule row.
                    string use = "settings rules (" + section.ModType + "/" + section.Name + "." + field.Name + ")";
                    // A field with a member gets a type-checked settingsMember entry. An effect
                    // field without a member only needs its type to exist. Any other field adds no
                    // member entry.
                    if (field.Member != null)
                    {
                        // The expected type comes from SettingsRules, so a mismatch is reported
                        // against what the rules expect.
                        string expected = SettingsRules.ExpectedMemberType(field);
                        l.Add(new RequiredMember { Kind = "settingsMember", Type = field.GameType, Name = field.Member,
                                                   Extra = expected, Assembly = field.Assembly, UsedBy = use });
                    }
                    else if (field.IsEffect)
                        l.Add(new RequiredMember { Kind = "type", Type = field.GameType, Assembly = field.Assembly,
                                                   UsedBy = use });
                    // Names and values are paired by index, so EnumValues must be at least as long
                    // as EnumNames, or Build throws. NamedInt fields are skipped here, as are
                    // fields missing any of the three pieces.
                    if (field.EnumType != null && field.EnumNames != null && field.EnumValues != null
                        && field.Kind != SettingKind.NamedInt)
                        l.Add(new RequiredMember { Kind = "enumType", Type = field.EnumType, Assembly = field.EnumAssembly,
                                                   Params = field.EnumNames.Select((n, i) => n + "=" + field.EnumValues[i])
                                                                 .ToArray(), UsedBy = use });
                    // The Range attribute the rules document's limits are taken from.
                    if (field.RangeFromAttribute)
                        l.Add(new RequiredMember { Kind = "settingsRange", Type = field.GameType, Name = field.Member,
                                                   Assembly = field.Assembly,
                                                   Params = new[] { SettingsRules.FormatNumber(field.Min.Value), SettingsRules.FormatNumber(field.Max.Value) },
                                                   UsedBy = use });
                }
                // Members the rules document deliberately does not show: pinning
                // their names catches a game rename.
                foreach (var name in section.HiddenNames)
                    l.Add(new RequiredMember { Kind = "settingsMember", Type = section.HiddenType, Name = name,
                                               UsedBy = "settings rules (" + section.ModType + "/" + section.Name
                                                        + " not shown: " + name + ")" });
            }
        }

        /// <summary>
        /// Except for the enum helper, these helpers take a UsedBy text. The enum helper fixes its
        /// own, and the property helper defaults to "asset tools".
        /// </summary>
        private static void AddAssets(List<RequiredMember> l)
        {
            void f(string type, string name, string fieldType, string use, bool isStatic = false)
                { l.Add(new RequiredMember { Kind = "field", Type = type, Name = name, Extra = fieldType, IsStatic = isStatic, UsedBy = use }); }
            void p(string type, string name, string use = "asset tools")
                { l.Add(new RequiredMember { Kind = "property", Type = type, Name = name, UsedBy = use }); }
            void m(string type, string name, string use, string[] parameters)
                { l.Add(new RequiredMember { Kind = "method", Type = type, Name = name, Params = parameters, UsedBy = use }); }
            // Pairs are written as "Name=value". A null assembly means the enum is looked up in
            // the game assembly.
            void e(string type, string assembly, string[] pairs)
                { l.Add(new RequiredMember { Kind = "enumType", Type = type, Assembly = assembly, Params = pairs,
                                             UsedBy = "asset tools (import settings / materials)" }); }

            // Asset management: import_asset, remove_asset, the asset list reader,
            // and the import settings tools.
            m("PummelMod", "ImportFile", "import_asset (registers the copied file)",
              new[] { "System.IO.FileInfo", "System.Boolean" });
            // The overload must take exactly one ModAsset parameter.
            m("PummelMod", "RemoveAsset", "remove_asset, import cleanup", new[] { "ModAsset" });
            p("PummelMod", "FullAssetsFolder", "asset tools (folder re-check)");
            p("PummelMod", "FullMaterialsFolder", "create_material (folder re-check)");
            // FullTexturesFolder is checked only as an instance property with a getter.
            p("PummelMod", "FullTexturesFolder",
              "capture_preview_image (folder re-check and link pre-check of Screenshot<N>.jpg)");
            f("PummelMod", "workshopItem", "ModWorkshopItem", "remove_asset / get_asset references (Workshop thumbnail, read only)");
            f("ModWorkshopItem", "previewImageGuid", "SerializableGuid", "reference scan (Workshop thumbnail, read only)");
            // Generic List fields are written with the runtime's bracket spelling.
            f("ModWorkshopItem", "previewFiles", "System.Collections.Generic.List`1[WorkshopPreviewFile]",
              "reference scan (Workshop preview files, read only)");
            f("WorkshopPreviewFile", "guid", "SerializableGuid", "reference scan (Workshop preview files, read only)");
            // GetItemDetails is expected to take no parameters. The ItemDetails fields are checked
            // below.
            m("ItemMod", "GetItemDetails", "reference scan (the item's prefabs and icon)", new string[0]);
            f("ItemDetails", "prefabGuid", "SerializableGuid", "reference scan (item prefab)");
            // The name is checked exactly as the game spells it.
            f("ItemDetails", "recievePrefabGuid", "SerializableGuid", "reference scan (item receive prefab)");
            f("ItemDetails", "heldPrefabGuid", "SerializableGuid", "reference scan (item held prefab)");
            f("ItemDetails", "iconTexture", "UnityEngine.Texture2D", "reference scan (item icon)");
            // HitTrigger is expected in the ModSystem.Logic namespace.
            f("SimpleModPlayerSettings", "hitTrigger", "ModSystem.Logic.HitTrigger", "reference scan (the hidden player hit trigger's actions)");
            m("PummelMod", "GetModPath", "asset tools (the mod's absolute folder)", new string[0]);
            m("PummelMod", "GetPreviewImageGuid", "remove_asset (preview image is never removed)", new string[0]);
            f("ModAssetExternal", "filePath", "System.String", "asset tools");
            m("ModAssetExternal", "Save", "asset tools (import settings, materials)", new string[0]);
            m("ModAssetExternal", "Rename", "create_material (name)", new[] { "System.String" });
            // The default UsedBy "asset tools" applies.
            p("PummelProp", "MeshAsset");
            p("PummelProp", "PropInstance", "set_import_settings (detects a failed OBJ re-import)");
            // An instance field of exact type UnityEngine.Mesh is expected.
            f("Prop", "mesh", "UnityEngine.Mesh", "get_asset (the prop's current mesh; the nested MeshAsset is stale after a re-import)");
            f("Prop", "mats", "UnityEngine.Material[]", "set_import_settings (a good OBJ re-import always sets a new array)");
            // Checked as an instance property with a getter.
            p("PummelMesh", "RecalculateNormals", "set_import_settings");
            m("PummelTexture", "GetCompression", "get_asset, set_import_settings", new string[0]);
            m("PummelTexture", "GetFilterMode", "get_asset, set_import_settings", new string[0]);
            m("PummelTexture", "GetWrapMode", "get_asset, set_import_settings", new string[0]);
            // The enum field type is checked here, and the enum's own constants just below.
            f("PummelTexture", "m_compression", "PummelTextureCompression", "set_import_settings (inspector field)");
            f("PummelTexture", "m_filter", "UnityEngine.FilterMode", "set_import_settings (inspector field)");
            f("PummelTexture", "m_wrapMode", "UnityEngine.TextureWrapMode", "set_import_settings (inspector field)");
            // This enum is looked up in the game assembly because its assembly is null.
            e("PummelTextureCompression", null, new[] { "Normal=0", "HighQuality=1", "None=2" });
            // Unity enums live in UnityEngine.CoreModule, which is found through FindAssembly. The
            // Point, Bilinear and Trilinear values are all compared.
            e("UnityEngine.FilterMode", "UnityEngine.CoreModule", new[] { "Point=0", "Bilinear=1", "Trilinear=2" });
            // All four wrap modes and their numbers must match exactly.
            e("UnityEngine.TextureWrapMode", "UnityEngine.CoreModule", new[] { "Repeat=0", "Clamp=1", "Mirror=2", "MirrorOnce=3" });
            // The overload must take one ModAssetExternal parameter.
            m("EditorSystem", "ReimportAsset", "set_import_settings (the inspector's Apply)",
              new[] { "ModAssetExternal" });
            // create_material: the editor's own new-material sequence.
            m("EditorSystem", "CreateNewMaterial", "create_material (writes Assets/Materials/<name>.pmat and .pmeta)", new string[0]);
            // One string parameter is required.
            m("EditorSystem", "GetUniqueAssetName", "create_material (the name the editor will choose)", new[] { "System.String" });
            // A SerializableGuid instance field is expected.
            f("EditorSystem", "defaultShaderGuid", "SerializableGuid", "create_material (the editor's default shader)");
            // These selection manager members are each checked separately.
            m("EditorSystem", "GetSelectionManager", "asset tools", new string[0]);
            m("EditorSystem", "GetAssetWithGuid", "asset tools", new[] { "SerializableGuid" });
            m("EditorSelectionManager", "IsSelected", "asset tools", new[] { "ModAssetExternal" });
            m("EditorSelectionManager", "IsSelectedAssetDirty", "asset tools", new string[0]);
            m("EditorSelectionManager", "SerializeSelectedObject", "asset tools (clean baseline after a change)", new string[0]);
            m("EditorSelectionManager", "DeselectSelectedAsset", "remove_asset", new[] { "System.Boolean" });
            // Static: the field must be static on EditorPopupManager or one of its bases.
            f("EditorPopupManager", "CurrentPopup", "EditorPopup", "asset tools (dialog check)", isStatic: true);
            m("PummelMaterial", "SetShader", "create_material, set_material", new[] { "UnityEngine.Shader" });
            p("PummelMaterial", "UnityMaterial", "asset tools");
            // set_material: the inspector's keyword pass after each change.
            m("StandardShaderInspector", "UpdateKeywords", "set_material (what the inspector runs after each change)", new[] { "PummelMaterial" });
            // Both shader inspectors need a one-parameter UpdateKeywords that takes a
            // PummelMaterial.
            m("DefaultShaderInspector", "UpdateKeywords", "set_material", new[] { "PummelMaterial" });
            // This enum, found in the game assembly, must have exactly these four constants.
            e("MaterialRenderingMode", null, new[] { "Opaque=0", "Cutout=1", "Fade=2", "Transparent=3" });
        }

        /// <summary>
        /// The helpers default UsedBy to "prefab tools" so short entries need no text.
        /// </summary>
        private static void AddPrefabs(List<RequiredMember> l)
        {
            void f(string type, string name, string fieldType, string use = "prefab tools", bool isStatic = false)
                { l.Add(new RequiredMember { Kind = "field", Type = type, Name = name, Extra = fieldType, IsStatic = isStatic, UsedBy = use }); }
            void p(string type, string name, string use = "prefab tools")
                { l.Add(new RequiredMember { Kind = "property", Type = type, Name = name, UsedBy = use }); }
            void m(string type, string name, string use, string[] parameters)
                { l.Add(new RequiredMember { Kind = "method", Type = type, Name = name, Params = parameters, UsedBy = use }); }

            // create_prefab: the editor's own sequence.
            m("EditorSystem", "CreateNewPrefab", "create_prefab (writes Assets/Prefabs/<name>.pfab and .pmeta)",
              new[] { "ModTransform" });
            // A property only needs to be found with an instance getter.
            p("PummelMod", "FullPrefabsFolder", "create_prefab (the folder CreateNewPrefab writes into must be <mod>\\Assets\\Prefabs)");
            // open_prefab / close_prefab: the editor's own sequence.
            p("EditorSystem", "CurrentPrefab", "open_prefab / close_prefab (the setter saves the prefab it leaves)");
            // A Transform field, checked as an instance field.
            f("EditorSystem", "m_prefabsRoot", "UnityEngine.Transform", "prefab tools (create cleanup, hierarchy scans)");
            m("EditorSelectionManager", "DeselectAllObjectsAndGizmos", "close_prefab (the Return to Hierarchy sequence)", new string[0]);
            // The overload must take one PummelPrefab parameter.
            m("ModPrefabInstance", "ForceUpdate", "close_prefab (instance refresh, as Return to Hierarchy)", new[] { "PummelPrefab" });
            p("ModPrefabInstance", "PrefabReference", "close_prefab / get_asset (instances of a prefab)");
            f("PummelPrefab", "isEnabled", "System.Boolean", "prefab tools");
            p("PummelPrefab", "PrefabObject");
            // Save must be parameterless.
            m("PummelPrefab", "Save", "the call every prefab write goes through (dry run, verify, restore around it)", new string[0]);
            // Four parameters, compared in order against the expected types.
            m("ModHierarchySerializer", "SaveTransform", "dry run of a .pfab (writes to a MemoryStream)",
              new[] { "System.IO.BinaryWriter", "UnityEngine.Transform", "System.Boolean", "System.Boolean" });
            // These three are static header fields, and each is checked for its exact type.
            f("ModHierarchySerializer", "Identifier", "System.String", "the .pfab header (PMH)", isStatic: true);
            f("ModHierarchySerializer", "MajorVersion", "System.UInt16", "the .pfab header version", isStatic: true);
            f("ModHierarchySerializer", "MinorVersion", "System.UInt16", "the .pfab header version", isStatic: true);
            p("ModAssetExternal", "HideAndDontSave", "save_mod protection (the prefabs PummelMod.Save rewrites)");
            // The field type must be exactly PummelPrefab.
            f("ModPrefab", "targetPrefab", "PummelPrefab", "create_prefab cleanup");
        }

        /// <summary>Finds an externally referenced assembly by simple name, also in a
        /// reflection-only load.</summary>
        private static Assembly FindAssembly(Assembly game, string name)
        {
            // An assembly loaded reflection-only cannot have its dependencies loaded for
            // execution, so lookups stay in the reflection-only context. An assembly already
            // loaded there is used first, and only then is one loaded by the referenced full name.
            if (game.ReflectionOnly)
            {
                foreach (var a in System.AppDomain.CurrentDomain.ReflectionOnlyGetAssemblies())
                    if (a.GetName().Name == name) return a;
                foreach (var r in game.GetReferencedAssemblies())
                    if (r.Name == name) return Assembly.ReflectionOnlyLoad(r.FullName);
                return null;
            }
            // The first loaded assembly with that simple name wins. Otherwise the game's reference
            // is loaded. The result is null when the game does not reference the name.
            foreach (var a in System.AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) return a;
            foreach (var r in game.GetReferencedAssemblies())
                if (r.Name == name) return Assembly.Load(r);
            return null;
        }

        /// <summary>Resolves a type by full name, optionally in an external
        /// assembly (the post-processing effects).</summary>
        public static System.Type ResolveType(Assembly game, string typeName, string assemblyName)
            => assemblyName == null ? game.GetType(typeName) : FindAssembly(game, assemblyName)?.GetType(typeName);

        /// <summary>
        /// An enum's public static fields are its constants. GetRawConstantValue also works in a
        /// reflection-only load, and converting to Int64 prints every underlying type the same way,
        /// for example "Classic=0, Masked=1".
        /// </summary>
        private static string Pairs(System.Type enumType)
            => string.Join(", ", enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                                         .Select(f => f.Name + "="
                                                      + System.Convert.ToInt64(f.GetRawConstantValue(), CultureInfo.InvariantCulture)));

        /// <returns>Null when the member resolves, otherwise why it does not.</returns>
        public static string Resolve(Assembly game, RequiredMember m)
        {
            // The type is resolved first for every kind. A missing type fails any entry, including
            // kind "type", which otherwise passes.
            var t = ResolveType(game, m.Type, m.Assembly);
            if (t == null) return "type " + m.Type + " not found";

            switch (m.Kind)
            {
                case "field":
                    // The search starts at the type and climbs BaseType, so the most derived
                    // declaration found is the one checked.
                    for (var c = t; c != null; c = c.BaseType)
                    {
                        var f = c.GetField(m.Name, Declared);
                        if (f == null) continue;
                        // Types are compared by their ToString text. For example, a List of
                        // ModItem field prints "System.Collections.Generic.List`1[ModItem]".
                        if (m.Extra != null && f.FieldType.ToString() != m.Extra)
                            return "field type is " + f.FieldType + ", expected " + m.Extra;
                        // Once the field is found, only static-ness is left to compare, and each
                        // direction of mismatch has its own message.
                        return f.IsStatic == m.IsStatic ? null : (m.IsStatic ? "field is not static" : "field is static");
                    }
                    return "field not found";

                case "property":
                    for (var c = t; c != null; c = c.BaseType)
                    {
                        var prop = c.GetProperty(m.Name, Declared);
                        if (prop == null) continue;
                        // Passing true allows a non-public getter. A property with no getter falls
                        // into the mismatch message.
                        var getter = prop.GetGetMethod(true);
                        return getter != null && getter.IsStatic == m.IsStatic ? null : "property static-ness differs";
                    }
                    return "property not found";

                case "method":
                    for (var c = t; c != null; c = c.BaseType)
                    {
                        // Every overload with that name is tried, on this class and then on each
                        // base class. The first exact parameter match passes.
                        foreach (var mi in c.GetMethods(Declared)
                                     .Where(x => x.Name == m.Name))
                        {
                            // Parameter types are compared in order, as their ToString text.
                            var ps = mi.GetParameters().Select(x => x.ParameterType.ToString()).ToArray();
                            // A null Params is treated as an empty list, which matches a
                            // parameterless overload.
                            if (ps.SequenceEqual(m.Params ?? new string[0])) return null;
                        }
                    }
                    // The message lists the expected parameters so the failing overload can be
                    // identified.
                    return "method not found with parameters (" + string.Join(", ", m.Params ?? new string[0]) + ")";

                case "type":
                    return null; // resolved above

                // A settings member may be a field or a property. In each class, a field is found
                // before a property of the same name.
                case "settingsMember":
                {
                    // fields and properties by name, through the base classes
                    System.Type actual = null;
                    for (var c = t; c != null; c = c.BaseType)
                    {
                        var fd = c.GetField(m.Name, Declared);
                        if (fd != null) { actual = fd.FieldType; break; }
                        var pr = c.GetProperty(m.Name, Declared);
                        if (pr != null) { actual = pr.PropertyType; break; }
                    }
                    if (actual == null) return "field or property not found";
                    // With no Extra, any member type passes.
                    if (m.Extra != null && actual.ToString() != m.Extra)
                        return "member type is " + actual + ", expected " + m.Extra;
                    return null;
                }

                case "enumType":
                    // A type that exists but is not an enum fails before its constants are
                    // compared.
                    if (!t.IsEnum) return t.FullName + " is not an enum";
                    var actualPairs = Pairs(t);
                    // Both sides are split on ", " with empty entries removed, so an empty Params
                    // gives an empty set. That set then matches only an enum with no constants.
                    var expectedPairs = string.Join(", ", m.Params ?? new string[0]);
                    var actualSet = new HashSet<string>(actualPairs.Split(new[] { ", " },
                        System.StringSplitOptions.RemoveEmptyEntries), System.StringComparer.Ordinal);
                    var expectedSet = new HashSet<string>(expectedPairs.Split(new[] { ", " },
                        System.StringSplitOptions.RemoveEmptyEntries), System.StringComparer.Ordinal);
                    // The failure message shows both lists in full, so the changed constant can be
                    // spotted.
                    return actualSet.SetEquals(expectedSet) ? null : "enum values are [" + actualPairs + "], expected [" + expectedPairs + "]";

                // The attribute is read through CustomAttributeData and matched by its simple
                // name. This avoids creating the attribute and also works in a reflection-only
                // load.
                case "settingsRange":
                {
                    // The declared RangeAttribute [min, max] on a field.
                    double parse(object o) => System.Convert.ToDouble(o, CultureInfo.InvariantCulture);
                    for (var c = t; c != null; c = c.BaseType)
                    {
                        var fd = c.GetField(m.Name, Declared);
                        if (fd == null) continue;
                        foreach (var ad in System.Reflection.CustomAttributeData.GetCustomAttributes(fd))
                        {
                            if (ad.AttributeType.Name != "RangeAttribute" || ad.ConstructorArguments.Count < 2) continue;
                            // Only the first two constructor arguments of the first matching
                            // attribute are used.
                            double min = parse(ad.ConstructorArguments[0].Value), max = parse(ad.ConstructorArguments[1].Value);
                            // Params[0] and Params[1] come from FormatNumber in Build and are
                            // parsed back with the invariant culture.
                            double emin = double.Parse(m.Params[0], CultureInfo.InvariantCulture),
                                   emax = double.Parse(m.Params[1], CultureInfo.InvariantCulture);
                            // A tolerance of 0.0001 absorbs float rounding. For example, an
                            // attribute of 0..1 against rules of "0" and "1" passes, while 0..2
                            // fails.
                            return (System.Math.Abs(min - emin) < 0.0001 && System.Math.Abs(max - emax) < 0.0001)
                                ? null
                                : "Range attribute is " + min + ".." + max + ", the rules document " + emin + ".." + emax;
                        }
                        // When the field is found but has no Range attribute, the check fails
                        // right away, without looking at base classes.
                        return "member has no Range attribute (the rules document one)";
                    }
                    return "field not found";
                }

                case "ruleProperty":
                    // Rule properties use the narrower public-instance lookup in FindRuleProperty.
                    return FindRuleProperty(t, m.Name) == null ? "property not found" : null;

                // For enumValue, Extra is the property and Name is the constant looked for in that
                // property's enum type.
                case "enumValue":
                    var property = FindRuleProperty(t, m.Extra);
                    if (property == null) return "property " + m.Extra + " not found";
                    var pt = property.PropertyType;
                    // the single-constant-or-curve properties are a struct
                    // (MinMaxCurve) holding one enum; the only value list the
                    // rules document names is its mode.
                    if (!pt.IsEnum)
                        pt = pt.Name == "MinMaxCurve" ? pt.Assembly.GetType("UnityEngine.ParticleSystemCurveMode") : null;
                    // Assembly.GetType returns null when the curve mode enum is missing, which
                    // also reports "not an enum".
                    if (pt == null) return "property " + m.Extra + " is not an enum";
                    // Only the constant's name is checked here, not its numeric value.
                    if (!pt.GetFields(BindingFlags.Public | BindingFlags.Static).Any(f => f.Name == m.Name))
                        return "enum " + pt.Name + " has no value " + m.Name;
                    return null;

                default:
                    // Any Kind that no case handles is reported here rather than passed.
                    return "unknown member kind " + m.Kind;
            }
        }

        /// <summary>
        /// Property lookup for inspector rule properties: the component's own
        /// declared properties first, then those of its ModBehaviour base.
        /// </summary>
        private static PropertyInfo FindRuleProperty(System.Type t, string name)
        {
            // Only public instance properties are seen. Classes between the component and its
            // ModBehaviour base are not searched.
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null) return p;
            // The first base class named ModBehaviour ends the search. Without one, the result is
            // null.
            for (var c = t.BaseType; c != null; c = c.BaseType)
                if (c.Name == "ModBehaviour")
                    return c.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            return null;
        }

        /// <summary>
        /// An empty result means every entry resolved.
        /// </summary>
        public static List<string> ResolveAll(Assembly game)
        {
            var missing = new List<string>();
            foreach (var m in s_all)
            {
                string why;
                // Exceptions are caught per entry, for example from an assembly load or a number
                // parse, so one failure does not stop the rest of the checks.
                try { why = Resolve(game, m); }
                catch (System.Exception ex) { why = ex.GetType().Name + ": " + ex.Message; }
                // Each line has the form "Id: reason (used by ...)", linking the failing member to
                // the plugin code that needs it.
                if (why != null) missing.Add(m.Id + ": " + why + " (used by " + m.UsedBy + ")");
            }
            return missing;
        }
    }
}
