/*
 * Builds a fixed manifest of settings sections for the "Minigame" and "Board" mod types once, when
 * the class is first used, and answers lookups over it. Build adds each section through a factory
 * per section, and those factories fill fields with small helpers (Field, Ranged, Enumerated,
 * Asset, Shown) that set properties on one ModSettingField and return it, so calls can nest. The
 * order of the Add calls is the order every query returns. ForModType and Find filter the shared
 * list, and TypeName and ExpectedMemberType derive type names from a field's kind and flags.
 * IsRelevantValidatorMessage matches validator titles against keywords per section, and
 * PresetWarnings spells out what switching a lighting or screen-effects preset does. Nothing in
 * this class changes the list after Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The section manifest of the Mod Settings window: per mod type ("Minigame", "Board") the
    /// sections the editor shows, each field with its game member, kind, limits and the
    /// conditions under which the editor shows it, plus the editor's own rules around them
    /// (implied companion writes, guarded values, forced effect values, preset warnings).
    /// </summary>
    public static class SettingsRules
    {
        /// <summary>
        /// Namespace prefix joined to an effect's short type name to form its full game type, so
        /// "Bloom" gives "UnityEngine.Rendering.PostProcessing.Bloom". The same prefix builds the
        /// ColorParameter and FloatParameter member types of effect parameters.
        /// </summary>
        private const string PostProcessing = "UnityEngine.Rendering.PostProcessing.";
        /// <summary>
        /// Assembly name stored on every effect toggle and effect parameter, together with the full
        /// type built from the prefix above.
        /// </summary>
        private const string PostProcessingAssembly = "Unity.Postprocessing.Runtime";

        /// <summary>
        /// Static initializers run in text order, so this runs before ForcedEffectValues and
        /// s_validatorWords exist. Build reads only constants, so that is harmless here, but if
        /// Build ever read either of those members it would see null.
        /// </summary>
        private static readonly List<SettingsSection> s_all = Build();

        /// <summary>Every section of every mod type.</summary>
        public static IReadOnlyList<SettingsSection> All => s_all;

        /// <summary>
        /// Effect parameters the editor forces whenever an effect is edited: [0] the effect's
        /// short type name, [1] its parameter member, [2] the parameter's enum type, [3] the enum
        /// value forced, [4] "override" when the override flag is switched on too.
        /// </summary>
        public static IReadOnlyList<string[]> ForcedEffectValues { get; } = new List<string[]>
        {
            new[] { "ColorGrading", "gradingMode", "GradingMode", "LowDefinitionRange", "override" },
            new[] { "Vignette", "mode", "VignetteMode", "Classic", "override" },
        };

        /// <summary>Words of the validator titles that concern each section.</summary>
        private static readonly Dictionary<string, string[]> s_validatorWords = new Dictionary<string, string[]>
        {
            ["details"] = new[] { "preview", "screenshot", "description", "music", "turn" },
            ["minigameSettings"] = new[] { "round", "end condition", "points", "camera" },
            ["playerSettings"] = new[] { "player settings", "health", "respawn" },
            ["lighting"] = new[] { "light" },
            ["screenEffects"] = new[] { "effect", "post process", "post-process" },
            ["boardSettings"] = new[] { "player spawn", "start", "coin" },
            ["camera"] = new[] { "camera" },
            ["customSpaces"] = new[] { "custom space" },
        };

        /// <summary>The sections of one mod type, in the window's order.</summary>
        public static IEnumerable<SettingsSection> ForModType(string modType)
        {
            // Deferred filter on the exact, case-sensitive mod type, in Build's order. For
            // "Minigame" that order is details, minigameSettings, playerSettings, lighting,
            // screenEffects. An unknown mod type yields an empty sequence, not null.
            return s_all.Where(s => s.ModType == modType);
        }

        /// <summary>The section of a mod type by name (case-insensitive); null when it has none.</summary>
        public static SettingsSection Find(string modType, string sectionName)
        {
            // The mod type filter must come first because "details", "lighting" and
            // "screenEffects" exist once for each mod type. Only the section name ignores case:
            // Find("Board", "LIGHTING") gives the Board lighting section, while Find("board",
            // "lighting") gives null.
            return ForModType(modType).FirstOrDefault(s => string.Equals(s.Name, sectionName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether a validator message concerns a section of this mod type.</summary>
        public static bool IsRelevantValidatorMessage(string modType, string section, string title)
        {
            string[] words;
            // Returns false when the title is null, when the mod type has no such section (for
            // example "camera" on a Minigame mod), or when the section has no keywords. Find
            // accepts any letter case, but the keyword dictionary uses the default case-sensitive
            // comparer, so the section must be passed exactly as keyed, such as
            // "minigameSettings".
            if (title == null || Find(modType, section) == null || !s_validatorWords.TryGetValue(section, out words)) return false;
            // Plain substring test without regard to case, also inside longer words. A title
            // "Round length too short" matches "round" for minigameSettings. A title with "camera"
            // counts for minigameSettings on a Minigame mod and for camera on a Board mod.
            return words.Any(w => title.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>What selecting a preset means for the mod, given the preset selected now.</summary>
        public static IEnumerable<string> PresetWarnings(string section, string requestedPreset, string currentPreset, int customEffectCount)
        {
            // Choosing the preset that is already selected gives no warnings, and neither does
            // null against null. The comparison is ordinal, so "custom" against "Custom" counts as
            // a change.
            if (string.Equals(requestedPreset, currentPreset, StringComparison.Ordinal)) yield break;
            // Only the exact text "Custom" counts as custom. Lighting warns only when a named
            // preset replaces Custom, and sections other than lighting and screenEffects never
            // warn.
            bool custom = requestedPreset == "Custom";
            if (section == "screenEffects")
            {
                // A named preset while custom effects exist: for example, requesting preset "A"
                // with 2 custom effects yields a single warning that names both the count and the
                // preset.
                if (!custom && customEffectCount > 0)
                    yield return "the mod has " + customEffectCount + " custom screen effect(s): with preset '" + requestedPreset
                        + "' selected, save_mod writes the preset's effects over PostProcessing.data and the custom effects are gone after reopening the mod; select \"Custom\" before save_mod to keep them";
                // Custom with no effects yet; the effect toggles only become visible under Custom,
                // so the section would look empty.
                if (custom && customEffectCount == 0)
                    yield return "the mod has no custom screen effects yet: \"Custom\" shows none until effects are switched on in this section";
            }
            else if (section == "lighting" && !custom && currentPreset == "Custom")
                yield return "the custom lighting values stay in the mod but are not used while preset '" + requestedPreset
                    + "' is selected; they are shown again when \"Custom\" is selected";
        }

        /// <summary>The field's type as list_mod_settings and set_mod_settings name it.</summary>
        public static string TypeName(ModSettingField f)
        {
            // Checked before Kind because an effect toggle is built with Kind Bool. Without this
            // check the toggle would be reported as "bool".
            if (f.IsEffect) return "effect (on/off)";
            string name;
            switch (f.Kind)
            {
                case SettingKind.Bool: name = "bool"; break;
                case SettingKind.Int: name = "int"; break;
                case SettingKind.Float: name = "float"; break;
                case SettingKind.String: name = "string"; break;
                // Enum and Flags names carry the enum type, for example "enum
                // TopDownCameraFollowAllType" or "flags MinigameEndConditions".
                case SettingKind.Enum: name = "enum " + f.EnumType; break;
                case SettingKind.NamedInt: name = "int (named values)"; break;
                case SettingKind.Flags: name = "flags " + f.EnumType; break;
                case SettingKind.Vector2: name = "Vector2"; break;
                case SettingKind.Vector3: name = "Vector3"; break;
                case SettingKind.Rect: name = "Rect"; break;
                case SettingKind.Color: name = "Color"; break;
                // A null AssetTypes joins to nothing, giving "asset ()". Several types are joined
                // with " | ", and one gives "asset (Texture2D)".
                case SettingKind.Asset: name = "asset (" + string.Join(" | ", f.AssetTypes ?? new string[0]) + ")"; break;
                case SettingKind.AssetList: name = "asset list (" + string.Join(" | ", f.AssetTypes ?? new string[0]) + ")"; break;
                case SettingKind.Trigger: name = "trigger"; break;
                // Reached by Preset and by any kind not listed above.
                default: name = "preset"; break;
            }
            // Effect parameters wrap the kind's name: bloomIntensity gives "effect parameter
            // (float)" and colorFilter gives "effect parameter (Color)".
            return f.IsParam ? "effect parameter (" + name + ")" : name;
        }

        /// <summary>
        /// The game member's type as Type.ToString writes it, for the required-member check; null
        /// leaves the type unchecked.
        /// </summary>
        public static string ExpectedMemberType(ModSettingField f)
        {
            // Checked first so that fields with nothing to compare (the player triggers set
            // NoTypeCheck) skip the check whatever their kind.
            if (f.NoTypeCheck) return null;
            // An explicit MemberType wins over the kind. Effect parameters set one, so the
            // Float-kind bloomIntensity expects
            // "UnityEngine.Rendering.PostProcessing.FloatParameter" rather than "System.Single".
            if (f.MemberType != null) return f.MemberType;
            switch (f.Kind)
            {
                case SettingKind.Bool: return "System.Boolean";
                case SettingKind.Int:
                // Named-value ints are stored as plain ints.
                case SettingKind.NamedInt: return "System.Int32";
                case SettingKind.Float: return "System.Single";
                case SettingKind.String: return "System.String";
                case SettingKind.Enum:
                // The enum type name is returned exactly as given, for example
                // "MinigameEndConditions". Type.ToString writes the full name including any
                // namespace, so the stored name has to be written in that same form.
                case SettingKind.Flags: return f.EnumType;
                case SettingKind.Vector2: return "UnityEngine.Vector2";
                case SettingKind.Vector3: return "UnityEngine.Vector3";
                case SettingKind.Rect: return "UnityEngine.Rect";
                case SettingKind.Color: return "UnityEngine.Color";
                // Only a single asset type produces a name to check, so "Texture2D" gives
                // "UnityEngine.Texture2D". No types, or several, leave the member unchecked.
                case SettingKind.Asset: return f.AssetTypes != null && f.AssetTypes.Length == 1 ? "UnityEngine." + f.AssetTypes[0] : null;
                // Preset, Trigger and AssetList fields have no type to check.
                default: return null;
            }
        }

        /// <summary>A number as invariant round-trip text ("0.5", "600").</summary>
        public static string FormatNumber(double d)
        {
            // "R" with the invariant culture gives text that parses back to the same double and
            // always uses a point as the decimal separator, whatever the machine's culture; 0.5
            // gives "0.5" and 600 gives "600".
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        // ---- the manifest ------------------------------------------------------------------

        private static List<SettingsSection> Build()
        {
            // The order of these calls is the window order that ForModType and All return.
            // Lighting and ScreenEffects are called once per mod type, so each type gets its own
            // section and field objects, and changing one never touches the other.
            var all = new List<SettingsSection>();
            all.Add(MinigameDetails());
            all.Add(MinigameSettings());
            all.Add(PlayerSettings());
            all.Add(Lighting("Minigame"));
            all.Add(ScreenEffects("Minigame"));
            all.Add(BoardDetails());
            all.Add(BoardSettings());
            all.Add(Camera());
            all.Add(CustomSpaces());
            all.Add(Lighting("Board"));
            all.Add(ScreenEffects("Board"));
            return all;
        }

        /// <summary>
        /// Sets only the identity and the game binding; limits, enum data, assets and the shown
        /// condition keep their defaults until a helper sets them.
        /// </summary>
        private static ModSettingField Field(string name, string label, SettingKind kind, string gameType, string target, string member)
        {
            return new ModSettingField { Name = name, Label = label, Kind = kind, GameType = gameType, Target = target, Member = member };
        }

        /// <summary>
        /// Changes the given field in place and returns it, so calls can nest. A field that is
        /// never passed through here keeps the default Min, Max and RangeFromAttribute.
        /// </summary>
        private static ModSettingField Ranged(ModSettingField f, double min, double max, bool fromAttribute)
        {
            f.Min = min;
            f.Max = max;
            f.RangeFromAttribute = fromAttribute;
            return f;
        }

        /// <summary>
        /// Names and values are parallel arrays, matched by index. For the flags of
        /// MinigameEndConditions the values 0, 1, 2 and 4 are single bits, so Timer and
        /// ObtainPoints together are 3.
        /// </summary>
        private static ModSettingField Enumerated(ModSettingField f, string enumType, string[] names, long[] values)
        {
            f.EnumType = enumType;
            f.EnumNames = names;
            f.EnumValues = values;
            return f;
        }

        /// <summary>
        /// Always records exactly one asset type; locations is kept as written, for example
        /// "external, internal".
        /// </summary>
        private static ModSettingField Asset(ModSettingField f, string assetType, string locations)
        {
            f.AssetTypes = new[] { assetType };
            f.AssetLocations = locations;
            return f;
        }

        private static ModSettingField Shown(ModSettingField f, RuleCondition shown)
        {
            f.Shown = shown;
            return f;
        }

        private static SettingsSection MinigameDetails()
        {
            const string t = "MinigameDefinition";
            var s = new SettingsSection
            {
                Name = "details", ModType = "Minigame", Title = "Minigame Details", SavedTo = "Data/MinigameDefinitionData.json",
                Note = "what the minigame list shows: description, preview picture and music",
            };
            s.Fields.Add(Field("description", "Description", SettingKind.String, t, "definition", "description"));
            // The tool-facing name "previewImage" differs from the game member
            // "screenshotTexture"; Name is what callers use, and Member is what is read and
            // written.
            s.Fields.Add(Asset(Field("previewImage", "Preview image", SettingKind.Asset, t, "definition", "screenshotTexture"), "Texture2D", "external"));
            s.Fields.Add(Asset(Field("music", "Music", SettingKind.Asset, t, "definition", "music"), "AudioClip", "external, internal"));
            return s;
        }

        private static SettingsSection MinigameSettings()
        {
            const string t = "SimpleModControllerSettings";
            var s = new SettingsSection
            {
                Name = "minigameSettings", ModType = "Minigame", Title = "Minigame Settings", SavedTo = "Data/ModSettings.json",
                Note = "rounds, how a round ends and the top-down camera",
            };
            // The range 1 to 10 is marked as coming from an attribute, while pointsToWin below
            // passes false.
            s.Fields.Add(Ranged(Field("roundCount", "Rounds", SettingKind.Int, t, "controller", "roundCount"), 1, 10, true));
            s.Fields.Add(Enumerated(Field("endConditions", "End conditions", SettingKind.Flags, t, "controller", "endConditions"),
                "MinigameEndConditions", new[] { "None", "Timer", "ObtainPoints", "LastPlayerStanding" }, new long[] { 0, 1, 2, 4 }));
            // Shown only under the condition Cond.Is builds from endConditions and "Timer";
            // pointsToWin likewise depends on "ObtainPoints".
            s.Fields.Add(Shown(Ranged(Field("roundLength", "Round length (s)", SettingKind.Float, t, "controller", "roundLength"), 10, 600, true),
                Cond.Is("endConditions", "Timer")));
            s.Fields.Add(Shown(Ranged(Field("pointsToWin", "Points to win", SettingKind.Int, t, "controller", "pointsToWin"), 1, 999, false),
                Cond.Is("endConditions", "ObtainPoints")));
            s.Fields.Add(Enumerated(Field("topDownCameraFollowAllType", "Camera follow shape", SettingKind.Enum, t, "controller", "topDownCameraFollowAllType"),
                "TopDownCameraFollowAllType", new[] { "Rectangle", "Circle" }, new long[] { 0, 1 }));
            var area = Field("topDownCameraFollowAllArea", "Camera follow area", SettingKind.Rect, t, "controller", "topDownCameraFollowAllArea");
            // The Special marker is set directly because no helper covers it.
            area.Special = SettingSpecial.RectCenteredCircleAware;
            s.Fields.Add(area);
            // The keys of ValueByTrigger must match this enum's names exactly. Read in Rect's
            // order (x, y, width, height), both defaults are centred on the origin: -500 + 1000/2
            // = 0 and -300 + 600/2 = 0. The Circle default is square, 1000 by 1000.
            s.Implied.Add(new ImpliedWrite
            {
                TriggerField = "topDownCameraFollowAllType", OnChangeOnly = true, Field = "topDownCameraFollowAllArea", ExplicitWins = true,
                ValueByTrigger = new Dictionary<string, object>
                {
                    ["Rectangle"] = new double[] { -500, -300, 1000, 600 },
                    ["Circle"] = new double[] { -500, -500, 1000, 1000 },
                },
                Why = "changing the camera follow shape resets the follow area to that shape's default (unless the area is given too)",
            });
            return s;
        }

        private static SettingsSection PlayerSettings()
        {
            const string t = "SimpleModPlayerSettings";
            var s = new SettingsSection
            {
                Name = "playerSettings", ModType = "Minigame", Title = "Player Settings", SavedTo = "Data/ModSettings.json",
                Note = "health and respawning; the player triggers' actions are edited with the action tools (scope playerSettings)",
                HiddenNames = new[] { "hitTrigger" }, HiddenType = t, HiddenTarget = "player",
            };
            s.Fields.Add(Field("useHealth", "Use health", SettingKind.Bool, t, "player", "useHealth"));
            // health is shown only under Cond.On("useHealth"), and the two respawn timings below
            // only under Cond.On("respawnEnabled").
            s.Fields.Add(Shown(Ranged(Field("health", "Health", SettingKind.Int, t, "player", "health"), 1, 99, false), Cond.On("useHealth")));
            s.Fields.Add(Field("respawnEnabled", "Respawn", SettingKind.Bool, t, "player", "respawnEnabled"));
            s.Fields.Add(Shown(Ranged(Field("respawnTime", "Respawn time (s)", SettingKind.Float, t, "player", "respawnTime"), 0, 60, false),
                Cond.On("respawnEnabled")));
            s.Fields.Add(Shown(Ranged(Field("respawnInvulnerableTime", "Invulnerable after respawn (s)", SettingKind.Float, t, "player", "respawnInvulnerableTime"), 0, 10, false),
                Cond.On("respawnEnabled")));
            // Each trigger uses its member name as its label too. The loop order is the order of
            // the fields.
            foreach (var trigger in new[] { "weaponHitTrigger", "tickTrigger", "onDeathTrigger", "onRespawnTrigger", "onFirstSpawnTrigger", "onRoundEndTrigger" })
            {
                var f = Field(trigger, trigger, SettingKind.Trigger, t, "player", trigger);
                // Triggers are listed but cannot be set, are left out of reads and skip the member
                // type check.
                f.Writable = false;
                f.ReadOnlyReason = "a trigger's actions are edited with the action tools (scope playerSettings)";
                f.OmitFromGet = true;
                f.NoTypeCheck = true;
                s.Fields.Add(f);
            }
            return s;
        }

        private static SettingsSection Lighting(string modType)
        {
            const string t = "ModLightingSettings";
            // A single condition object shared by every field that is shown only under the Custom
            // preset.
            var custom = Cond.Is("preset", "Custom");
            var s = new SettingsSection
            {
                Name = "lighting", ModType = modType, Title = "Lighting", SavedTo = "Data/Lighting.json",
                Note = "a preset, or Custom with the mod's own values",
            };
            // The preset has no GameType or Member, only a Target, so ExpectedMemberType returns
            // null for it.
            s.Fields.Add(new ModSettingField { Name = "preset", Label = "Preset", Kind = SettingKind.Preset, Target = "lightingPreset" });
            s.Fields.Add(Shown(Field("ambientColor", "Ambient colour", SettingKind.Color, t, "lighting", "ambientColor"), custom));
            s.Fields.Add(Shown(Field("sunColor", "Sun colour", SettingKind.Color, t, "lighting", "sunColor"), custom));
            s.Fields.Add(Shown(Ranged(Field("sunIntensity", "Sun intensity", SettingKind.Float, t, "lighting", "sunIntensity"), 0, 8, true), custom));
            s.Fields.Add(Shown(Field("fogEnabled", "Fog", SettingKind.Bool, t, "lighting", "fogEnabled"), custom));
            // Needs both the Custom preset and fog switched on.
            s.Fields.Add(Shown(Ranged(Field("fogDensity", "Fog density", SettingKind.Float, t, "lighting", "fogDensity"), 0, 1, true),
                Cond.All(custom, Cond.On("fogEnabled"))));
            return s;
        }

        private static SettingsSection ScreenEffects(string modType)
        {
            var custom = Cond.Is("preset", "Custom");
            var s = new SettingsSection
            {
                Name = "screenEffects", ModType = modType, Title = "Screen Effects", SavedTo = "Data/PostProcessing.data",
                Note = "a preset, or Custom with the mod's own effects: switch an effect on, then set its parameters",
            };
            // The preset goes first, so it leads the section's field list ahead of the effects.
            s.Fields.Add(new ModSettingField { Name = "preset", Label = "Preset", Kind = SettingKind.Preset, Target = "effectsPreset" });
            // Adds an effect's toggle and then its parameters, so each parameter directly follows
            // its own effect in the list. The toggle has no Member, and its Target "effect:" +
            // type is shared with its parameters.
            void effect(string name, string label, string type, params ModSettingField[] parameters)
            {
                s.Fields.Add(Shown(new ModSettingField
                {
                    Name = name, Label = label, Kind = SettingKind.Bool, IsEffect = true,
                    GameType = PostProcessing + type, Assembly = PostProcessingAssembly, Target = "effect:" + type,
                }, custom));
                foreach (var p in parameters)
                {
                    // These assignments overwrite whatever the caller set, so the parameter
                    // objects below only need a name, label, kind, member and limits.
                    p.IsParam = true;
                    p.GameType = PostProcessing + type;
                    p.Assembly = PostProcessingAssembly;
                    p.Target = "effect:" + type;
                    // Any kind other than Color is typed as FloatParameter.
                    p.MemberType = PostProcessing + (p.Kind == SettingKind.Color ? "ColorParameter" : "FloatParameter");
                    // For example, vignetteIntensity is shown only when the preset is Custom and
                    // the vignette toggle is on.
                    p.Shown = Cond.All(custom, Cond.On(name));
                    s.Fields.Add(p);
                }
            }
            // Min is set without Ranged, so bloom intensity has no maximum and RangeFromAttribute
            // keeps its default. Bloom and vignette both use member "intensity", and their
            // different effect targets tell them apart.
            var bloomIntensity = new ModSettingField { Name = "bloomIntensity", Label = "Bloom intensity", Kind = SettingKind.Float, Member = "intensity", Min = 0 };
            var postExposure = new ModSettingField { Name = "postExposure", Label = "Post exposure (EV)", Kind = SettingKind.Float, Member = "postExposure" };
            var colorFilter = new ModSettingField { Name = "colorFilter", Label = "Colour filter", Kind = SettingKind.Color, Member = "colorFilter" };
            var vignetteIntensity = new ModSettingField { Name = "vignetteIntensity", Label = "Vignette intensity", Kind = SettingKind.Float, Member = "intensity", Min = 0, Max = 1 };
            // The call order sets the field order: bloom, colorGrading (with postExposure and then
            // colorFilter), then vignette.
            effect("bloom", "Bloom", "Bloom", bloomIntensity);
            effect("colorGrading", "Colour grading", "ColorGrading", postExposure, colorFilter);
            effect("vignette", "Vignette", "Vignette", vignetteIntensity);
            return s;
        }

        private static SettingsSection BoardDetails()
        {
            const string t = "MapDetails";
            var s = new SettingsSection
            {
                Name = "details", ModType = "Board", Title = "Board Details", SavedTo = "Data/MapDetails.json",
                Note = "what the board list shows: description, preview picture and the default game length",
            };
            s.Fields.Add(Field("description", "Description", SettingKind.String, t, "mapDetails", "description"));
            s.Fields.Add(Asset(Field("previewImage", "Preview image", SettingKind.Asset, t, "mapDetails", "previewImage"), "Texture2D", "external"));
            // Default turns are limited to 5 to 50, and the range is marked as coming from an
            // attribute.
            s.Fields.Add(Ranged(Field("defaultTurns", "Default turns", SettingKind.Int, t, "mapDetails", "defaultTurns"), 5, 50, true));
            return s;
        }

        private static SettingsSection BoardSettings()
        {
            const string t = "BoardModSettings";
            var s = new SettingsSection
            {
                Name = "boardSettings", ModType = "Board", Title = "Board Settings", SavedTo = "Data/ModSettings.json",
                Note = "how a game on the board starts",
            };
            s.Fields.Add(Ranged(Field("startingCoins", "Starting coins", SettingKind.Int, t, "boardSettings", "startingCoins"), 0, 100, true));
            s.Fields.Add(Enumerated(Field("playerStart", "Players start", SettingKind.Enum, t, "boardSettings", "playerStart"),
                "BoardPlayerStart", new[] { "RandomSpace", "PlayerSpawn" }, new long[] { 0, 1 }));
            // The guard names only the PlayerSpawn value of playerStart and ties it to the derived
            // condition "hasPlayerSpawn", which describes itself in both its met and its unmet
            // state.
            s.Guards.Add(new SettingGuard
            {
                Field = "playerStart", Value = "PlayerSpawn",
                Require = Cond.Derived("hasPlayerSpawn", "the scene has a Player Spawn", "the scene has no Player Spawn"),
                Message = "the board's scene needs a Player Spawn object first",
            });
            return s;
        }

        private static SettingsSection Camera()
        {
            const string t = "BoardModCameraSettings";
            var s = new SettingsSection
            {
                Name = "camera", ModType = "Board", Title = "Board Camera", SavedTo = "Data/ModSettings.json",
                Note = "the board camera's distance, angle and offset",
            };
            s.Fields.Add(Ranged(Field("cameraDistance", "Distance", SettingKind.Float, t, "camera", "cameraDistance"), 5, 50, true));
            // The angle's range of 10 to 80 is not marked as coming from an attribute, while the
            // distance's range is.
            s.Fields.Add(Ranged(Field("cameraAngle", "Angle", SettingKind.Float, t, "camera", "cameraAngle"), 10, 80, false));
            s.Fields.Add(Field("cameraOffset", "Offset", SettingKind.Vector3, t, "camera", "cameraOffset"));
            return s;
        }

        private static SettingsSection CustomSpaces()
        {
            const string t = "BoardModCustomSpaceSettings";
            // One condition shared by the colour and the icon: both are shown only while
            // useCustomSpaces is on.
            var on = Cond.On("useCustomSpaces");
            var s = new SettingsSection
            {
                Name = "customSpaces", ModType = "Board", Title = "Custom Spaces", SavedTo = "Data/ModSettings.json",
                Note = "how the board's custom spaces look",
            };
            s.Fields.Add(Field("useCustomSpaces", "Use custom spaces", SettingKind.Bool, t, "customSpaces", "useCustomSpaces"));
            s.Fields.Add(Shown(Field("spaceColor", "Space colour", SettingKind.Color, t, "customSpaces", "spaceColor"), on));
            // Asset sets the single type Texture2D before Shown adds the condition; since both
            // return the same field, either order works.
            s.Fields.Add(Shown(Asset(Field("spaceIcon", "Space icon", SettingKind.Asset, t, "customSpaces", "spaceIcon"), "Texture2D", "external"), on));
            return s;
        }
    }
}
