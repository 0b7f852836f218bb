/*
 * Bridges the editor's settings tools to the live game objects of the current mod through
 * reflection. Each field descriptor names a target such as "definition", "camera" or
 * "effect:Bloom". Target resolves that name to an object, and public fields or properties are read
 * and written on it by member name. Reads go through Read and Normalize into tool values (doubles,
 * string names, number arrays, AssetValue), and each value is cached per field. Writes are a
 * two-step sequence: CheckAsset resolves and remembers any asset guid first, then Apply converts
 * each planned value back with ToGame, writes it, and runs the editor's follow-ups (control
 * regeneration, lighting refresh, forced effect values, post-process layer refresh).
 */
#nullable disable
using System.Collections.Generic;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityObject = UnityEngine.Object;

namespace PummelPartyMcp.Game
{
    // Reads, normalises, validates and writes the editor's settings.
    internal sealed class SettingsHost : ISettingsState
    {
        private readonly EditorSystem m_ed;
        private readonly PummelMod m_mod;
        private readonly ValueConverter m_conv;
        /// <summary>
        /// Values already returned by Current, keyed by field descriptor. Each field is read from
        /// the game once for the lifetime of this host.
        /// </summary>
        private readonly Dictionary<ModSettingField, object> m_cache = new Dictionary<ModSettingField, object>();
        /// <summary>
        /// Unity objects that CheckAsset accepted, keyed by their guid string ignoring case. ToGame
        /// can only write an asset whose guid was stored here first.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Object> m_assets =
            new Dictionary<string, UnityEngine.Object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Preset lists built by Presets, under key "l" for lighting and "p" for screen effects.
        /// </summary>
        private readonly Dictionary<string, PresetInfo> m_presets = new Dictionary<string, PresetInfo>();

        public SettingsHost(EditorSystem ed, PummelMod mod)
        {
            m_ed = ed;
            m_mod = mod;
            m_conv = new ValueConverter(mod, false, ValueConverter.DefaultMaxDepth);
        }

        public PummelMod Mod
        {
            get
            {
                return m_mod;
            }
        }

        // ---- Targets -------------------------------------------------------------

        public static string ModTypeName(PummelMod mod)
        {
            if (mod is MinigameMod)
            {
                return "Minigame";
            }

            if (mod is BoardMod)
            {
                return "Board";
            }

            return null;
        }

        public string ModType
        {
            get
            {
                return ModTypeName(m_mod);
            }
        }

        // Resolved every time; keeping a reference between reads would outlive a mod swap.
        private object Target(string target)
        {
            // Returns null when the mod is not the kind the target belongs to. For example,
            // "controller" on a BoardMod gives null, because the as-cast fails and the ?. chain
            // stops.
            switch (target)
            {
                case "definition":
                    return (m_mod as MinigameMod)?.GetMinigameDefinition();
                case "controller":
                    return (m_mod as MinigameMod)?.MinigameSettings?.SimpleMinigameSettings;
                case "player":
                    return (m_mod as MinigameMod)?.MinigameSettings?.SimpleModPlayerSettings;
                case "boardSettings":
                    return m_mod.GetModSettings() as BoardModSettings;
                case "mapDetails":
                    return (m_mod as BoardMod)?.GetMapDetails();
                case "camera":
                    return (m_mod.GetModSettings() as BoardModSettings)?.CameraSettings;
                case "customSpaces":
                    return (m_mod.GetModSettings() as BoardModSettings)?.CustomSpaceSettings;
                case "lighting":
                    return m_mod.CustomLighting;
                // The preset targets resolve to the mod itself, since the selected preset is held
                // on the mod and not on a settings object.
                case "effectsPreset":
                case "lightingPreset":
                    return m_mod;
            }

            // For example, "effect:Bloom" resolves to the profile entry whose runtime type name is
            // "Bloom", or null if the profile has no such entry.
            if (target.StartsWith("effect:", StringComparison.Ordinal))
            {
                return FindEffect(target.Substring("effect:".Length));
            }

            // Any other name is rejected, so a new target must be added to the switch above before
            // a field can use it.
            throw RpcException.Internal("unknown settings target " + target);
        }

        private PostProcessProfile CustomProfile()
        {
            return m_mod.CustomPostProcess?.GetPostProcessProfile();
        }

        /// <summary>
        /// Matches the short type name only, not the namespace, and returns the first match in
        /// profile order. It returns null when there is no custom profile.
        /// </summary>
        private PostProcessEffectSettings FindEffect(string typeName)
        {
            PostProcessProfile profile = CustomProfile();
            if (profile == null)
            {
                return null;
            }

            IList<PostProcessEffectSettings> settings = profile.settings;
            for (int i = 0; i < settings.Count; i++)
            {
                PostProcessEffectSettings effect = settings[i];
                if (effect != null && effect.GetType().Name == typeName)
                {
                    return effect;
                }
            }

            return null;
        }

        private static MemberInfo FindMember(Type type, string name)
        {
            // Public instance only; declared-on-base members too.
            for (Type t = type; t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }

                PropertyInfo prop = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (prop != null)
                {
                    return prop;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads either a field or a property, whichever FindMember found; this lets callers treat
        /// both the same way.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            MemberInfo member = FindMember(target.GetType(), name);
            if (member == null)
            {
                // The game's missing-member diagnostic, not a bare FieldInfo.SetValue failure.
                throw RpcException.Internal(GameReflection.MissingMessage(target.GetType(), name));
            }

            var field = member as FieldInfo;
            if (field != null)
            {
                return field.GetValue(target);
            }

            return ((PropertyInfo)member).GetValue(target, null);
        }

        /// <summary>
        /// Gives the declared type of the member, not the type of its current value. ToGame needs
        /// it to pick, for example, long over int.
        /// </summary>
        private static Type MemberType(object target, string name)
        {
            MemberInfo member = FindMember(target.GetType(), name);
            if (member == null)
            {
                throw RpcException.Internal(GameReflection.MissingMessage(target.GetType(), name));
            }

            var field = member as FieldInfo;
            if (field != null)
            {
                return field.FieldType;
            }

            return ((PropertyInfo)member).PropertyType;
        }

        private static void SetMember(object target, string name, object value)
        {
            MemberInfo member = FindMember(target.GetType(), name);
            if (member == null)
            {
                throw RpcException.Internal(GameReflection.MissingMessage(target.GetType(), name));
            }

            var field = member as FieldInfo;
            if (field != null)
            {
                field.SetValue(target, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(target, value, null);
            }
        }

        // ---- Normalisation (values as the tools take and return them) --------------

        public object Current(ModSettingField f)
        {
            object cached;
            if (m_cache.TryGetValue(f, out cached))
            {
                return cached;
            }

            object value = Read(f);
            m_cache[f] = value;
            return value;
        }

        private object Read(ModSettingField f)
        {
            // Preset fields return the mod's selected preset name, and the target is not consulted
            // for them.
            if (f.Kind == SettingKind.Preset)
            {
                return f.Target == "lightingPreset"
                    ? (object)m_mod.GetSelectedLightingPreset()
                    : m_mod.GetSelectedPostProcessingPreset();
            }

            object obj = Target(f.Target);
            // Effect fields report only whether the effect exists in the custom profile, as a
            // bool.
            if (f.IsEffect)
            {
                return obj != null;
            }

            if (obj == null)
            {
                return null;
            }

            object raw = GetMember(obj, f.Member);
            // Post-processing parameters wrap their value in a ParameterOverride, so the inner
            // "value" field is unwrapped. Fields marked IsParam also expose the overrideState flag
            // next to the value.
            if (raw != null && IsParameter(raw))
            {
                object inner = ParamField(raw, "value");
                if (f.IsParam)
                {
                    return new ParamValue
                    {
                        Value = Normalize(f, inner),
                        Override = (bool)ParamField(raw, "overrideState"),
                    };
                }

                return Normalize(f, inner);
            }

            return Normalize(f, raw);
        }

        /// <summary>
        /// The generic definition is compared by name, and base types are walked. As a result,
        /// subclasses such as a float parameter type derived from ParameterOverride&lt;float&gt;
        /// are recognised too.
        /// </summary>
        private static bool IsParameter(object o)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition().Name == "ParameterOverride`1")
                {
                    return true;
                }
            }

            return false;
        }

        private static object ParamField(object parameter, string name)
        {
            // The fields are read on the generic base type, because "value" and "overrideState"
            // are declared there and not on the concrete parameter subclass.
            return GameReflection.RequireField(ParameterBase(parameter.GetType()), name).GetValue(parameter);
        }

        private static void SetParamField(object parameter, string name, object value)
        {
            GameReflection.RequireField(ParameterBase(parameter.GetType()), name).SetValue(parameter, value);
        }

        /// <summary>
        /// Returns the closed ParameterOverride base type, or the type itself when no such base
        /// exists.
        /// </summary>
        private static Type ParameterBase(Type t)
        {
            for (Type b = t; b != null; b = b.BaseType)
            {
                if (b.IsGenericType && b.GetGenericTypeDefinition().Name == "ParameterOverride`1")
                {
                    return b;
                }
            }

            return t;
        }

        // null is a legal "no asset / no value".
        private object Normalize(ModSettingField f, object raw)
        {
            switch (f.Kind)
            {
                case SettingKind.Bool:
                    return raw is bool ? (bool)raw : (bool?)null;

                // Both numeric kinds come back as double. For example, an int 3 becomes 3.0 and a
                // float 0.5f becomes 0.5.
                case SettingKind.Int:
                case SettingKind.Float:
                    return raw == null ? null : (object)Convert.ToDouble(raw, CultureInfo.InvariantCulture);

                case SettingKind.String:
                    // Enum-typed members on a String field are returned by their name; any other
                    // value is cast to string.
                    Enum enumRaw = raw as Enum;
                    return enumRaw != null ? (object)enumRaw.ToString() : (string)raw;

                case SettingKind.Enum:
                    return raw == null ? null : (object)raw.ToString();

                // Looks the raw number up in the field's own value table. An unlisted value, say
                // 7, is returned as the text "7" instead of a name. A null raw converts to 0
                // before the lookup.
                case SettingKind.NamedInt:
                    {
                        long value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                        int i = Array.IndexOf(f.EnumValues, value);
                        return i >= 0 ? (object)f.EnumNames[i] : value.ToString(CultureInfo.InvariantCulture);
                    }

                // Lists every name whose bit is set. For example, a raw 5 with values {1, 2, 4}
                // gives the names for 1 and 4. An entry whose value is 0 never matches.
                case SettingKind.Flags:
                    {
                        long value = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                        var names = new List<string>();
                        for (int i = 0; i < f.EnumValues.Length; i++)
                        {
                            if ((value & f.EnumValues[i]) != 0)
                            {
                                names.Add(f.EnumNames[i]);
                            }
                        }

                        return names.ToArray();
                    }

                // Vectors, rects and colours are flattened to double arrays in component order: x,
                // y(, z); x, y, width, height; and r, g, b, a.
                case SettingKind.Vector2:
                    {
                        var v = (Vector2)raw;
                        return new double[] { v.x, v.y };
                    }

                case SettingKind.Vector3:
                    {
                        var v = (Vector3)raw;
                        return new double[] { v.x, v.y, v.z };
                    }

                case SettingKind.Rect:
                    {
                        var r = (Rect)raw;
                        return new double[] { r.x, r.y, r.width, r.height };
                    }

                case SettingKind.Color:
                    {
                        var c = (Color)raw;
                        return new double[] { c.r, c.g, c.b, c.a };
                    }

                case SettingKind.Asset:
                    {
                        var unity = raw as UnityObject;
                        // The Unity null check also treats a destroyed object as null, which
                        // yields an empty AssetValue.
                        if (unity == null)
                        {
                            return new AssetValue();
                        }

                        JObject info = m_conv.UnityObjectRef(unity);
                        // The guid is kept only when the converter produced it as a string;
                        // otherwise Guid stays null and only Info is filled.
                        string guid = info["guid"]?.Type == JTokenType.String ? (string)info["guid"] : null;
                        return new AssetValue { Guid = guid, Info = info };
                    }

                case SettingKind.AssetList:
                    {
                        var list = new List<AssetValue>();
                        // Each item is converted from depth 0. An item that does not convert to a
                        // JObject still adds an entry, with null Guid and Info.
                        var items = raw as System.Collections.IEnumerable;
                        if (items != null)
                        {
                            foreach (object item in items)
                            {
                                JObject info = m_conv.Convert(item, 0) as JObject;
                                list.Add(new AssetValue
                                {
                                    Guid = info?["guid"]?.Type == JTokenType.String ? (string)info["guid"] : null,
                                    Info = info,
                                });
                            }
                        }

                        return list;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Only "hasPlayerSpawn" is known here, and every other name returns null.
        /// </summary>
        public bool? Derived(string name)
        {
            if (name == "hasPlayerSpawn")
            {
                // BoardMod.FindModPlayerSpawn, without the portal-panel side effects.
                return UnityEngine.Object.FindObjectOfType<ModPlayerSpawn>() != null;
            }

            return null;
        }

        public System.Collections.Generic.IList<string> PresetNames(ModSettingField f)
        {
            return Presets(f).Names;
        }

        public System.Collections.Generic.IList<string> UnusablePresets(ModSettingField f)
        {
            return Presets(f).Unusable;
        }

        // The list of saved presets and which of them still have an object that can be applied.
        private PresetInfo Presets(ModSettingField f)
        {
            bool lighting = f.Target == "lightingPreset";
            PresetInfo cached;
            if (m_presets.TryGetValue(lighting ? "l" : "p", out cached))
            {
                return cached;
            }

            ModSettings settings = m_mod.GetModSettings();
            if (settings == null)
            {
                throw RpcException.Internal("the mod has no settings object");
            }

            object logic;
            string[] names;
            System.Collections.IList objects;
            if (lighting)
            {
                // The widget setup call comes before the reads, so that the widget logic and its
                // private name and object lists exist to be read.
                settings.SetupLightingWidget();
                logic = GameReflection.RequireField(typeof(ModSettings), "m_lightingWidgetLogic").GetValue(settings);
                names = GameReflection.RequireField(typeof(LightingWidgetLogic), "m_presetNames").GetValue(logic) as string[];
                objects = GameReflection.RequireField(typeof(LightingWidgetLogic), "m_lightingPresets").GetValue(logic) as System.Collections.IList;
            }
            else
            {
                settings.SetupPostProcessingWidget();
                logic = GameReflection.RequireField(typeof(ModSettings), "m_postProcessWidgetLogic").GetValue(settings);
                names = GameReflection.RequireField(typeof(PostProcessWidgetLogic), "m_presetNames").GetValue(logic) as string[];
                objects = GameReflection.RequireField(typeof(PostProcessWidgetLogic), "m_postProcessPresets").GetValue(logic) as System.Collections.IList;
            }

            if (names == null || objects == null)
            {
                throw RpcException.Internal("the editor's preset list is not available");
            }

            var info = new PresetInfo { Objects = objects };
            for (int i = 0; i < names.Length; i++)
            {
                // "Custom" is always usable because it maps to the mod's own custom object. Any
                // other name is usable only if an object in the list has that PresetName.
                if (names[i] == "Custom" || FindPreset(objects, lighting, names[i]) != null)
                {
                    info.Names.Add(names[i]);
                }
                else
                {
                    info.Unusable.Add(names[i]);
                }
            }

            m_presets[lighting ? "l" : "p"] = info;
            return info;
        }

        /// <summary>
        /// Compares PresetName exactly and returns the first match. A candidate of the wrong type
        /// counts as a null name.
        /// </summary>
        private static object FindPreset(System.Collections.IList objects, bool lighting, string name)
        {
            foreach (object candidate in objects)
            {
                string candidateName = lighting
                    ? (candidate as ModLightingSettings)?.PresetName
                    : (candidate as ModPostProcessSettings)?.PresetName;
                if (candidateName == name)
                {
                    return candidate;
                }
            }

            return null;
        }

        // ---- Validation -------------------------------------------------------------

        public bool TryGetLimits(ModSettingField f, out double min, out double max)
        {
            // The out values default to 0 and 10 even when false is returned.
            min = 0;
            max = 10;
            if (!f.RangeFromAttribute)
            {
                return false;
            }

            // The range is read from the declared field of the game type named in the descriptor,
            // not from the live object. Inherited Range attributes are included.
            Type type = RequiredMembers.ResolveType(typeof(EditorSystem).Assembly, f.GameType, f.Assembly);
            FieldInfo field = type == null ? null : GameReflection.FindField(type, f.Member);
            RangeAttribute range = field == null
                ? null
                : (RangeAttribute)field.GetCustomAttributes(typeof(RangeAttribute), true).FirstOrDefault();
            if (range != null)
            {
                min = range.min;
                max = range.max;
            }

            // Without the attribute the declared limits apply.
            return range != null;
        }

        private static string ListTypeHint(string assetType)
        {
            // Texture2D fields are pointed at two list_assets type names, because the mod's own
            // textures are listed under a different type name than the built-in ones.
            return assetType == "Texture2D" ? "Texture for the mod's own, Texture2D for built-in" : assetType;
        }

        /// <summary>
        /// Returns null when the guid is acceptable and an error message otherwise. On success the
        /// loaded object is stored in m_assets, and that entry is what Apply later writes.
        /// </summary>
        public string CheckAsset(ModSettingField f, string guid)
        {
            // Only the first declared asset type decides the wanted Unity type, and only AudioClip
            // and Texture2D are supported.
            Type wanted = f.AssetTypes != null && f.AssetTypes.Length > 0 && f.AssetTypes[0] == "AudioClip" ? typeof(AudioClip)
                : f.AssetTypes != null && f.AssetTypes.Length > 0 && f.AssetTypes[0] == "Texture2D" ? typeof(Texture2D)
                : null;
            if (wanted == null)
            {
                return "this asset type cannot be written";
            }

            Guid parsed;
            // A string that is not a GUID is rejected before the editor is asked, so
            // GetAssetWithGuid always gets a parsed value.
            if (!Guid.TryParse(guid, out parsed))
            {
                return "'" + guid + "' is not a guid";
            }

            ModAsset asset = m_ed.GetAssetWithGuid(new SerializableGuid(parsed));
            if (asset == null)
            {
                return "no asset with guid " + guid + "; use a guid from list_assets (type " + ListTypeHint(f.AssetTypes[0])
                    + (f.AssetLocations.Contains("internal") ? ", includeBuiltIn for built-in ones" : "") + "); a scene object's guid is not an asset";
            }

            if (!asset.enabled)
            {
                return "asset '" + asset.name + "' is deleted (missing)";
            }

            // What AssetSelectItem lists for the field: not the scene's own copies (runtime), and
            // only what the field's AssetLocation admits.
            string location = ValueConverter.LocationName(asset);
            if (location == "runtime" || (location == "internal" && !f.AssetLocations.Contains("internal")) || (location == "external" && !f.AssetLocations.Contains("external")))
            {
                return "'" + asset.name + "' is a " + location + " asset; the editor's picker offers only " + f.AssetLocations + " assets here";
            }

            if (!asset.IsUnityObject)
            {
                return "'" + asset.name + "' is a " + ValueConverter.AssetTypeName(asset) + ", expected " + f.AssetTypes[0];
            }

            UnityObject obj = asset.unityObjectAddressable;
            if (obj == null)
            {
                return "asset '" + asset.name + "' could not be loaded";
            }

            // The type check runs on the loaded object, so an asset record whose object is of
            // another type is refused here.
            if (!wanted.IsInstanceOfType(obj))
            {
                return "'" + asset.name + "' is a " + ValueConverter.AssetTypeName(asset) + " (" + obj.GetType().Name + "), expected " + f.AssetTypes[0];
            }

            // The key is the guid text exactly as the tool sent it. ToGame later looks it up using
            // the AssetValue's Guid string.
            m_assets[guid] = obj;
            return null;
        }

        // ---- Apply -------------------------------------------------------------

        // Writes a validated plan and performs the game's follow-ups. Returns what was applied.
        public List<string> Apply(SettingsPlan plan, List<string> applied)
        {
            SettingsSection section = plan.Section;
            bool lighting = section.Name == "lighting";
            bool effects = section.Name == "screenEffects";
            bool changedPreset = false;

            // Holds the short effect type names changed in this call; ForceEffectValues uses them
            // to decide which rules to run.
            var touchedEffects = new HashSet<string>(StringComparer.Ordinal);
            if (effects)
            {
                // Checks up front that the parameter fields exist, so a screen-effects plan fails
                // before anything is written rather than partway through.
                GameReflection.RequireField(typeof(ParameterOverride<>), "value");
                GameReflection.RequireField(typeof(ParameterOverride<>), "overrideState");
            }

            foreach (SettingsAssignment assignment in plan.Assignments)
            {
                ModSettingField f = assignment.Field;

                // Preset selection and effect add or remove have their own write paths; they skip
                // target resolution and WriteField.
                if (f.Kind == SettingKind.Preset)
                {
                    SelectPreset(f, (string)assignment.Value);
                    changedPreset |= lighting;
                    applied.Add(f.Name);
                    continue;
                }

                if (f.IsEffect)
                {
                    SetEffectPresent(f, (bool)assignment.Value);
                    // The short name is taken after the last dot. For example,
                    // "UnityEngine.Rendering.PostProcessing.Bloom" gives "Bloom", the same name
                    // FindEffect matches.
                    touchedEffects.Add(f.GameType.Substring(f.GameType.LastIndexOf('.') + 1));
                    applied.Add(f.Name);
                    continue;
                }

                object obj = Target(f.Target);
                if (obj == null)
                {
                    throw RpcException.Internal("the object behind '" + f.Name + "' is not available (the effect was removed?)");
                }

                WriteField(f, obj, assignment.Value);
                // Any written lighting field counts as a change, so the render settings are
                // re-applied once after the loop and not once per field.
                if (lighting)
                {
                    changedPreset = true;
                }

                if (effects)
                {
                    touchedEffects.Add(f.GameType.Substring(f.GameType.LastIndexOf('.') + 1));
                }

                applied.Add(f.Name);
            }

            // Follow-ups the editor performs itself.
            if (section.ModType == "Minigame")
            {
                if (section.Name == "playerSettings" || section.Name == "minigameSettings")
                {
                    // Regenerates the minigame's control widgets; required after a renamed or
                    // re-ranged control definition.
                    (m_mod as MinigameMod)?.MinigameSettings?.GenerateMinigameControls();
                }
            }

            if (changedPreset)
            {
                // This goes through m_mod.lighting, the object SelectPreset last assigned, so it
                // also covers a preset chosen earlier in this same loop.
                m_mod.lighting?.ApplyLightingChangesToRenderSettings(true);
            }

            if (effects)
            {
                // The forced values run before the layer refresh, so the refreshed layer picks up
                // the corrected parameters.
                ForceEffectValues(touchedEffects);
                RefreshPostProcessLayer();
            }

            return applied;
        }

        /// <summary>
        /// Inverts Normalize for a single value, given the declared type of the member being
        /// written.
        /// </summary>
        private object ToGame(ModSettingField f, Type memberType, object v)
        {
            switch (f.Kind)
            {
                case SettingKind.Bool:
                    return (bool)v;
                case SettingKind.Int:
                    // Rounds with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5
                    // becomes 4. A long member gets a long value and any other member gets an int.
                    return memberType == typeof(long) ? (object)(long)Math.Round((double)v) : (int)Math.Round((double)v);
                case SettingKind.Float:
                    return (float)(double)v;
                case SettingKind.String:
                    return (string)v;
                case SettingKind.Enum:
                    {
                        // The name must be one of f.EnumNames; its position selects the matching
                        // number in EnumValues.
                        int i = Array.IndexOf(f.EnumNames, (string)v);
                        return Enum.ToObject(memberType, f.EnumValues[i]);
                    }

                case SettingKind.NamedInt:
                    {
                        int i = Array.IndexOf(f.EnumNames, (string)v);
                        return (int)f.EnumValues[i];
                    }

                case SettingKind.Flags:
                    {
                        // ORs together the values of the given names. For example, names for 1 and
                        // 4 give 5, and an empty array gives 0.
                        long value = 0;
                        var names = (string[])v;
                        for (int i = 0; i < names.Length; i++)
                        {
                            value |= f.EnumValues[Array.IndexOf(f.EnumNames, names[i])];
                        }

                        return Enum.ToObject(memberType, value);
                    }

                case SettingKind.Vector2:
                    {
                        var a = (double[])v;
                        return new Vector2((float)a[0], (float)a[1]);
                    }

                case SettingKind.Vector3:
                    {
                        var a = (double[])v;
                        return new Vector3((float)a[0], (float)a[1], (float)a[2]);
                    }

                case SettingKind.Rect:
                    {
                        var a = (double[])v;
                        return new Rect((float)a[0], (float)a[1], (float)a[2], (float)a[3]);
                    }

                case SettingKind.Color:
                    {
                        var a = (double[])v;
                        return new Color((float)a[0], (float)a[1], (float)a[2], (float)a[3]);
                    }

                case SettingKind.Asset:
                    {
                        var asset = (AssetValue)v;
                        // A null Guid clears the member. A guid that CheckAsset did not store also
                        // yields null, which WriteField turns into an error.
                        if (asset.Guid == null)
                        {
                            return null;
                        }

                        UnityObject resolved;
                        return m_assets.TryGetValue(asset.Guid, out resolved) ? resolved : null;
                    }

                default:
                    // The tool set has no asset-list setter.
                    throw RpcException.Internal("cannot write a value of kind " + f.Kind);
            }
        }

        private void WriteField(ModSettingField f, object target, object value)
        {
            object raw = GetMember(target, f.Member);
            if (raw != null && IsParameter(raw))
            {
                // The conversion target is the parameter's inner value type, such as float, and
                // not the ParameterOverride type.
                Type innerType = GameReflection.RequireField(ParameterBase(raw.GetType()), "value").FieldType;
                if (f.IsParam)
                {
                    var parameter = (ParamValue)value;
                    // A null Value or Override in ParamValue leaves that part of the parameter as
                    // it is, so a caller can change only the override flag.
                    if (parameter.Value != null)
                    {
                        SetParamField(raw, "value", ToGame(f, innerType, parameter.Value));
                    }

                    if (parameter.Override != null)
                    {
                        SetParamField(raw, "overrideState", parameter.Override.Value);
                    }
                }
                else
                {
                    // For fields not marked IsParam, only the inner value changes and
                    // overrideState is kept.
                    SetParamField(raw, "value", ToGame(f, innerType, value));
                }

                return;
            }

            Type memberType = MemberType(target, f.Member);
            object gameValue = ToGame(f, memberType, value);
            // A null result is accepted only when the request itself was to clear the asset.
            if (f.Kind == SettingKind.Asset && gameValue == null && ((AssetValue)value).Guid != null)
            {
                throw RpcException.Internal("the asset was not resolved before applying");
            }

            SetMember(target, f.Member, gameValue);
            if (f.Kind == SettingKind.Asset)
            {
                // The picture fields also record the asset's guid.
                if (f.Member == "screenshotTexture" || f.Member == "previewImage")
                {
                    SetPreviewGuid(target, gameValue as Texture2D);
                }
            }
        }

        /// <summary>
        /// Stores the texture's editor asset guid, or the empty guid when the texture is null or
        /// the workshop controller does not know it. Targets other than a MinigameDefinition or
        /// MapDetails are left unchanged.
        /// </summary>
        private static void SetPreviewGuid(object target, Texture2D texture)
        {
            SerializableGuid guid = texture == null
                ? SerializableGuid.Empty
                : (WorkshopController.Instance?.GetAssetWithObject(texture)?.guid ?? SerializableGuid.Empty);
            var minigameDefinition = target as MinigameDefinition;
            if (minigameDefinition != null)
            {
                minigameDefinition.screenshotTextureGuid = guid;
            }
            else
            {
                var mapDetails = target as MapDetails;
                if (mapDetails != null)
                {
                    mapDetails.previewImageGuid = guid;
                }
            }
        }

        // ---- Selections ---------------------------------------------------------

        // The editor's own preset selection; a preset without an object changes nothing.
        private void SelectPreset(ModSettingField f, string name)
        {
            bool lighting = f.Target == "lightingPreset";
            // Presets is called before anything is changed, so an unknown name throws while the
            // mod is still untouched.
            PresetInfo presets = Presets(f);

            if (lighting)
            {
                ModLightingSettings asset = name == "Custom"
                    ? m_mod.CustomLighting
                    : (ModLightingSettings)FindPreset(presets.Objects, true, name);
                if (asset == null)
                {
                    throw RpcException.Internal("no lighting object for preset '" + name + "'; nothing was changed");
                }

                // The selected name, the mod's active object and the render settings are updated
                // together, so the editor's selection and what is shown agree.
                m_mod.SetSelectedLightingPreset(name);
                m_mod.lighting = asset;
                asset.ApplyLightingChangesToRenderSettings(true);
            }
            else
            {
                ModPostProcessSettings asset = name == "Custom"
                    ? m_mod.CustomPostProcess
                    : (ModPostProcessSettings)FindPreset(presets.Objects, false, name);
                if (asset == null)
                {
                    throw RpcException.Internal("no screen-effects object for preset '" + name + "'; nothing was changed");
                }

                m_mod.SetSelectedPostProcessingPreset(name);
                m_mod.postProcess = asset;
                // The scene's post-process volume is pointed at the chosen preset's profile, and
                // the layer refresh then makes the camera use it.
                m_ed.m_postProcessVolume.sharedProfile = asset.GetPostProcessProfile();
                RefreshPostProcessLayer();
            }
        }

        // Adding or removing a whole effect.
        private PostProcessEffectSettings EffectType(ModSettingField f, out Type type)
        {
            type = RequiredMembers.ResolveType(typeof(EditorSystem).Assembly, f.GameType, f.Assembly);
            if (type == null)
            {
                throw RpcException.Internal(GameReflection.MissingMessage(typeof(PostProcessProfile), f.GameType));
            }

            return FindEffect(type.Name);
        }

        private void SetEffectPresent(ModSettingField f, bool present)
        {
            PostProcessProfile profile = CustomProfile();
            if (profile == null)
            {
                throw RpcException.Internal("the mod has no custom screen-effects profile");
            }

            Type type;
            PostProcessEffectSettings current = EffectType(f, out type);
            // Adding or removing happens only when the request differs from the current state, so
            // repeating a request changes nothing.
            if (present && current == null)
            {
                profile.AddSettings(type);
            }
            else if (!present && current != null)
            {
                profile.RemoveSettings(type);
            }
        }

        // Cross-parameter rules, applied whenever any of the effect's values was set.
        private void ForceEffectValues(HashSet<string> touched)
        {
            // Each rule is a string array: [0] is the effect's short type name, [1] the parameter
            // member, [3] the enum value name, and [4] "override" when overrideState must be set
            // too. Index 2 is not read here.
            foreach (string[] rule in SettingsRules.ForcedEffectValues)
            {
                if (!touched.Contains(rule[0]))
                {
                    continue;
                }

                PostProcessEffectSettings effect = FindEffect(rule[0]);
                if (effect == null)
                {
                    continue;
                }

                object parameter = GetMember(effect, rule[1]);
                Type inner = GameReflection.RequireField(ParameterBase(parameter.GetType()), "value").FieldType;
                // Only enum-typed parameters get a forced value; Enum.Parse matches the name
                // case-sensitively.
                if (inner.IsEnum)
                {
                    SetParamField(parameter, "value", Enum.Parse(inner, rule[3]));
                }

                if (rule[4] == "override")
                {
                    SetParamField(parameter, "overrideState", true);
                }
            }
        }

        // Re-enables the scene camera's post-process layer so the changes show.
        private void RefreshPostProcessLayer()
        {
            Camera camera = m_ed.m_sceneViewCamera;
            PostProcessLayer layer = camera == null ? null : camera.GetComponent<PostProcessLayer>();
            if (layer != null)
            {
                // Toggling the component within the same call runs Unity's OnDisable and OnEnable,
                // so the layer re-initialises with the current volume and profile.
                layer.enabled = false;
                layer.enabled = true;
            }
        }

        // ---- Preview ----------------------------------------------------------

        // Puts the texture into the details object's own picture field and records its guid.
        // Returns the member that now holds the image.
        public string AssignPreview(Texture2D texture)
        {
            object details;
            string memberName;
            // Any mod that is not a MinigameMod is treated as a board, and a non-board mod then
            // gives a null details object.
            if (m_mod is MinigameMod)
            {
                details = ((MinigameMod)m_mod).GetMinigameDefinition();
                memberName = "screenshotTexture";
            }
            else
            {
                details = (m_mod as BoardMod)?.GetMapDetails();
                memberName = "previewImage";
            }

            if (details == null)
            {
                throw RpcException.Internal("the mod has no details object");
            }

            SetMember(details, memberName, texture);
            SetPreviewGuid(details, texture);
            // For example, a minigame returns "details.screenshotTexture".
            return "details." + memberName;
        }

        // ---- Inspection ------------------------------------------------------

        // Exposed for the info tool.
        public int CustomEffectCount()
        {
            // Returns 0 when the mod has no custom profile or the profile has no settings list.
            return CustomProfile()?.settings?.Count ?? 0;
        }

        /// <summary>
        /// Objects is the editor's full preset object list. Names holds the usable names in editor
        /// order, and Unusable holds the names with no matching object.
        /// </summary>
        private sealed class PresetInfo
        {
            public System.Collections.IList Objects;
            public List<string> Names = new List<string>();
            public List<string> Unusable = new List<string>();
        }
    }
}
