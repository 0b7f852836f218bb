/*
 * Validates material property edits against per-shader tables that mirror the game's inspectors,
 * without writing anything to a material. ForShader picks a ShaderRule by exact shader name. Plan
 * then matches each requested key to one of that rule's props. Normalise type-checks each value
 * and clamps it through Clamp, which adds an entry to the plan's Clamped list; the material's live
 * ranges, current values and texture checks are read through IMaterialState. A second pass rejects
 * conditionally shown properties whose condition does not hold, and ToJson, TypeText and RulesJson
 * report values and rules back in the same shapes Normalise produces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>
    /// The property rules of the game's own material shaders, as their inspectors present them: which properties each shader offers,
    /// the ranges those properties are limited to, and the conditions under which the inspector shows them. Ranged sliders take their
    /// range from the live material where it can be read and fall back to the documented range otherwise. No value is rounded to
    /// satisfy a limit: out-of-range values are clamped as the inspector does and each clamp is recorded in the plan.
    /// </summary>
    public static class MaterialRules
    {
        /// <summary>
        /// Plan rejects a properties object with more entries than this before looking any of them
        /// up, so 33 entries fail outright.
        /// </summary>
        public const int MaxProperties = 32;
        /// <summary>
        /// Normalise uses this as the ceiling for every ColorHdr component, alpha included, while
        /// plain colors use 1; for example r = 80 on _EmissionColor becomes 64 and a clamp is
        /// recorded.
        /// </summary>
        public const double HdrMax = 64d; // upper limit for HDR color components.
        /// <summary>
        /// The order matters: an integer mode is an index into this array, so 2 means "Fade". A
        /// string mode is matched ignoring case and is returned in the spelling used here.
        /// </summary>
        public static readonly string[] Modes = new string[] { "Opaque", "Cutout", "Fade", "Transparent" };

        // Shader name -> the properties its inspector offers.
        public static readonly IReadOnlyList<ShaderRule> Shaders = new List<ShaderRule>
        {
            // Standard and Standard Decal Receiver share StandardShaderInspector.
            new ShaderRule
            {
                // ForShader matches these names ordinally, so case must agree. ShaderNames[0] is
                // the name used in error messages about this rule.
                ShaderNames = new[] { "Standard", "Standard Decal Receiver" },
                Inspector = "StandardShaderInspector",
                Props = new[]
                {
                    P("_Mode", "Rendering Mode", "_Mode", MatKind.Mode, note: "Opaque, Cutout, Fade, Transparent; sets blend keywords, queue and render type like the inspector"),
                    P("_Cutoff", "Alpha Cutoff", "_Cutoff", MatKind.Float, 0, 1, shownKey: "_Mode", shownValue: "Cutout"),
                    Tex("_MainTex", "Albedo"),
                    Col("_Color", "Color"),
                    Tex("_MetallicGlossMap", "Metallic", note: "keyword _METALLICGLOSSMAP follows the texture"),
                    Slider("_Metallic", "Metallic", 0, 1),
                    Slider("_Glossiness", "Smoothness", 0, 1),
                    Tex("_BumpMap", "Normal Map", note: "keyword _NORMALMAP follows the texture and _BumpScale is set to 1"),
                    Tex("_ParallaxMap", "Height Map", note: "keyword _PARALLAXMAP follows the texture"),
                    Slider("_Parallax", "Height", 0.005, 0.08, shownKey: "_ParallaxMap", shownValue: "<texture>"),
                    Tex("_OcclusionMap", "Occlusion"),
                    P("Emission", "Emission", null, MatKind.Bool, note: "keyword _EMISSION"),
                    P("_EmissionColor", "Emission Color", "_EmissionColor", MatKind.ColorHdr, shownKey: "Emission", shownValue: "true"),
                    Tex("_EmissionMap", "Emission map", shownKey: "Emission", shownValue: "true"),
                    Tiling(),
                    Offset(),
                },
            },

            new ShaderRule
            {
                ShaderNames = new[] { "Custom/ModBoardSpaceShader" },
                Inspector = "CustomBoardSpaceInspector",
                Props = new[]
                {
                    Tex("_MainTex", "Albedo"),
                    Tiling(),
                    Offset(),
                    Col("_EdgeColor", "Edge Color"),
                    Col("_InsideColor", "Inside Color"),
                    Col("_IconColor", "Icon Color"),
                    Slider("_Metallic", "Metallic", null, null),
                    Slider("_Glossiness", "Smoothness", null, null),
                    Slider("_IconScale", "Icon Scale", null, null),
                },
            },

            new ShaderRule
            {
                ShaderNames = new[] { "Particles/Additive Intensify Mod" },
                Inspector = "ParticleShaderInspector",
                Props = new[]
                {
                    Col("_TintColor", "Tint Color"),
                    Tex("_MainTex", "Particle Texture"),
                    Tiling(),
                    Offset(),
                    Slider("_InvFade", "Soft Particles Factor", null, null),
                    Slider("_Glow", "Intensity", null, null),
                },
            },

            new ShaderRule
            {
                ShaderNames = new[] { "Legacy Shaders/Particles/Alpha Blended Mod" },
                Inspector = "AlphaBlendedShaderInspector",
                Props = new[]
                {
                    Col("_TintColor", "Tint Color"),
                    Tex("_MainTex", "Particle Texture"),
                    Tiling(),
                    Offset(),
                    Slider("_InvFade", "Soft Particles Factor", null, null),
                },
            },
        };

        /// <summary>
        /// Every helper below builds its entry through P. A null shaderProp marks entries that have
        /// no shader property of the same name (Emission, Tiling, Offset). fromShader marks a range
        /// meant to be read from the live shader.
        /// </summary>
        static MaterialProp P(string key, string label, string shaderProp, MatKind kind,
            double? min = null, double? max = null, bool fromShader = false,
            string shownKey = null, string shownValue = null, string note = null)
        {
            return new MaterialProp { Key = key, Label = label, ShaderProp = shaderProp, Kind = kind,
                Min = min, Max = max, FromShader = fromShader, ShownKey = shownKey, ShownValue = shownValue, Note = note };
        }

        static MaterialProp Tex(string key, string label, string shownKey = null, string shownValue = null, string note = null)
        {
            // A texture entry uses its key as the shader property name and carries no numeric
            // limits.
            return P(key, label, key, MatKind.Texture, shownKey: shownKey, shownValue: shownValue, note: note);
        }

        static MaterialProp Col(string key, string label, bool hdr = false, string shownKey = null, string shownValue = null)
        {
            // hdr selects ColorHdr instead of Color, which raises the per-component ceiling in
            // Normalise from 1 to HdrMax.
            return P(key, label, key, hdr ? MatKind.ColorHdr : MatKind.Color, shownKey: shownKey, shownValue: shownValue);
        }

        static MaterialProp Slider(string key, string label, double? fallbackMin, double? fallbackMax,
            string shownKey = null, string shownValue = null)
        {
            // The fallback pair goes into Min and Max and is used only when the live range cannot
            // be read. With both null, Normalise refuses the value in that case instead of
            // guessing limits.
            return P(key, label, key, MatKind.Range, fallbackMin, fallbackMax, fromShader: true, shownKey: shownKey, shownValue: shownValue);
        }

        static MaterialProp Tiling()
        {
            // Tiling and Offset are two-component vectors with no shader property name. Normalise
            // limits each component to -1000..1000.
            return P("Tiling", "Texture Tiling", null, MatKind.Vec2, note: "Material.mainTextureScale");
        }

        static MaterialProp Offset()
        {
            return P("Offset", "Texture Offset", null, MatKind.Vec2, note: "Material.mainTextureOffset");
        }

        public static ShaderRule ForShader(string shaderName)
        {
            // Returns null when no rule lists the name; "standard" in lower case matches nothing.
            return Shaders.FirstOrDefault(s => s.ShaderNames.Contains(shaderName, StringComparer.Ordinal));
        }

        public static string KnownShaderNames
        {
            // Produces a quoted, comma-separated list in table order, such as "'Standard',
            // 'Standard Decal Receiver', ...", for use in messages.
            get { return string.Join(", ", Shaders.SelectMany(s => s.ShaderNames).Select(n => "'" + n + "'").ToArray()); }
        }

        public static bool UsesStandardKeywords(string shaderName)
        {
            // True only for the two names that share StandardShaderInspector; the board-space and
            // particle shaders return false.
            return shaderName == "Standard" || shaderName == "Standard Decal Receiver";
        }

        /// <summary>
        /// Builds the validated plan for one set call on a material with a known shader rule: every requested property must be one the
        /// inspector offers, each value is normalised and limited (each clamp recorded for the caller to report), and properties the
        /// inspector only shows under a condition are checked against the material's current state or the rest of the same call.
        /// Nothing is written here.
        /// </summary>
        public static MaterialPlan Plan(ShaderRule rule, JObject properties, IMaterialState state)
        {
            // A null or empty request is answered with the rule's full key list, so the caller
            // learns what can be set.
            if (properties == null || properties.Count == 0)
            {
                throw RpcException.InvalidParams("'properties' must be an object with at least one property; properties of this shader: " + KeyList(rule));
            }
            if (properties.Count > MaxProperties)
            {
                throw RpcException.InvalidParams(string.Format("'properties' has more than {0} entries", MaxProperties));
            }

            // The plan collects assignments in request order, together with every clamp that
            // Normalise records along the way.
            var plan = new MaterialPlan { Rule = rule };
            foreach (var jp in properties.Properties())
            {
                // Keys are looked up ignoring case, so "_maintex" resolves to the _MainTex entry.
                // JSON names are case-sensitive, so "_Color" and "_color" in one request both
                // resolve and give two assignments.
                var p = rule.Props.FirstOrDefault(x => string.Equals(x.Key, jp.Name, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                {
                    throw RpcException.InvalidParams("'" + jp.Name + "' is not a property of " + rule.ShaderNames[0] + " that the inspector offers (properties: " + KeyList(rule) + ")");
                }
                // Normalise throws on the first invalid value, so a request with any bad entry
                // yields no plan at all.
                plan.Assignments.Add(new MaterialAssignment { Prop = p, Value = Normalise(plan, p, jp.Value, state) });
            }

            // Properties the inspector only shows under a condition are only editable while that condition holds on the material or
            // in this same call.
            foreach (var a in plan.Assignments)
            {
                var p = a.Prop;
                // Only entries with a ShownKey have a visibility condition; all others are
                // editable unconditionally.
                if (p.ShownKey == null)
                {
                    continue;
                }
                // A value set in this same call takes precedence over the material's current
                // value. Setting Emission = true together with _EmissionColor therefore passes
                // even while the material has emission off.
                var cond = plan.Assignments.FirstOrDefault(x => x.Prop.Key == p.ShownKey);
                object shown = cond != null ? cond.Value : state.Get(p.ShownKey);
                // "<texture>" means visible when the condition holds any texture guid. Otherwise
                // the value is formatted with the invariant culture and compared in lower case:
                // bool true becomes "true", and "Cutout" matches shownValue "Cutout". A missing
                // value formats as an empty string and never matches.
                bool visible = p.ShownValue == "<texture>"
                    ? shown != null
                    : string.Equals(Convert.ToString(shown, CultureInfo.InvariantCulture)?.ToLowerInvariant(), p.ShownValue.ToLowerInvariant(), StringComparison.Ordinal);
                if (!visible)
                {
                    // The message names the condition and tells the caller to set it in the same
                    // call or in an earlier one.
                    throw RpcException.InvalidParams("'" + p.Key + "' is only editable while " + p.ShownKey + " " + (p.ShownValue == "<texture>" ? "has a texture" : "is " + p.ShownValue) + " (the inspector hides it otherwise); set " + p.ShownKey + " in the same call or before");
                }
            }
            return plan;
        }

        static string KeyList(ShaderRule rule)
        {
            // Keys are listed in table order and keep the table's spelling.
            return string.Join(", ", rule.Props.Select(p => p.Key).ToArray());
        }

        /// <summary>
        /// The return type depends on the kind: a Modes string, a bool, a double, a double[] of 4
        /// (color) or 2 (vector), or a normalised guid string or null. ToJson casts back on this
        /// basis.
        /// </summary>
        static object Normalise(MaterialPlan plan, MaterialProp p, JToken v, IMaterialState state)
        {
            string path = p.Key;
            switch (p.Kind)
            {
                case MatKind.Mode:
                    if (v != null && v.Type == JTokenType.String)
                    {
                        string s = (string)v;
                        // The string is matched ignoring case, and the canonical spelling from
                        // Modes is returned.
                        var match = Modes.FirstOrDefault(m => string.Equals(m, s, StringComparison.OrdinalIgnoreCase));
                        if (match != null)
                        {
                            return match;
                        }
                    }
                    else if (v != null && v.Type == JTokenType.Integer && (long)v >= 0 && (long)v < Modes.Length)
                    {
                        // An integer index from 0 to 3 maps into Modes, while -1 or 4 falls
                        // through to the error. A float such as 1.0 is rejected because only
                        // Integer tokens are accepted here.
                        return Modes[(long)v];
                    }
                    throw RpcException.InvalidParams("'" + path + "' must be one of: " + string.Join(", ", Modes));

                case MatKind.Bool:
                    // Only JSON true or false is accepted; the string "true" and the number 1 are
                    // both rejected.
                    if (v == null || v.Type != JTokenType.Boolean)
                    {
                        throw RpcException.InvalidParams("'" + path + "' must be true or false");
                    }
                    return (bool)v;

                case MatKind.Float:
                {
                    double d = Num(v, path);
                    // A Float with no table limits is bounded by double.MinValue and MaxValue, so
                    // it never clamps. _Cutoff has 0..1, so 1.5 becomes 1 and the clamp is
                    // recorded.
                    return Clamp(plan, path, d, p.Min.GetValueOrDefault(double.MinValue), p.Max.GetValueOrDefault(double.MaxValue));
                }

                case MatKind.Range:
                {
                    double d = Num(v, path);
                    double min, max;
                    // The live range read from the material comes first; the documented range is
                    // only a fallback.
                    if (!state.TryRange(p.Key, out min, out max))
                    {
                        if (p.Min.HasValue && p.Max.HasValue)
                        {
                            // The live range could not be read; use the documented one.
                            min = p.Min.Value;
                            max = p.Max.Value;
                        }
                        else
                        {
                            // This applies to sliders declared with null fallbacks, such as the
                            // board-space and particle sliders.
                            throw RpcException.InvalidParams("'" + path + "': the shader's range could not be read, so the value cannot be limited as the inspector does; not set");
                        }
                    }
                    return Clamp(plan, path, d, min, max);
                }

                case MatKind.Color:
                case MatKind.ColorHdr:
                {
                    // A color needs at least r, g and b, and alpha defaults to 1; for example [1,
                    // 0.5, 0] becomes r 1, g 0.5, b 0, a 1.
                    double[] c = Components(v, path, new[] { "r", "g", "b", "a" }, 3, new[] { 0d, 0d, 0d, 1d });
                    double hi = p.Kind == MatKind.ColorHdr ? HdrMax : 1d;
                    var names = new[] { "r", "g", "b", "a" };
                    for (int i = 0; i < 4; i++)
                    {
                        // Each component is clamped on its own and recorded under a path such as
                        // "_Color.g"; a g of -0.2 is applied as 0.
                        c[i] = Clamp(plan, path + "." + names[i], c[i], 0, hi);
                    }
                    return c;
                }

                case MatKind.Vec2:
                {
                    double[] c = Components(v, path, new[] { "x", "y" }, 2, new[] { 0d, 0d });
                    for (int i = 0; i < 2; i++)
                    {
                        // Both components are limited to -1000..1000 and recorded under "Tiling.x"
                        // or "Offset.y".
                        c[i] = Clamp(plan, path + (i == 0 ? ".x" : ".y"), c[i], -1000, 1000);
                    }
                    return c;
                }

                case MatKind.Texture:
                {
                    // A JSON null, or no token at all, means the texture is cleared.
                    if (v == null || v.Type == JTokenType.Null)
                    {
                        return null;
                    }
                    // Either a bare guid string or an object with a string guid field is accepted;
                    // anything else leaves guid null and is rejected below.
                    string guid = v.Type == JTokenType.String ? (string)v
                        : (v as JObject != null && v["guid"] != null && v["guid"].Type == JTokenType.String ? (string)v["guid"] : null);
                    Guid g;
                    if (guid == null || !Guid.TryParse(guid, out g))
                    {
                        throw RpcException.InvalidParams("'" + path + "' must be null (no texture), a texture asset guid, or {guid}");
                    }
                    // The "D" format gives a lower-case hyphenated form, so braced or upper-case
                    // input is normalised to a single spelling before the check and before
                    // storage.
                    string norm = g.ToString("D");
                    // The state decides whether the guid is an acceptable texture; a non-null
                    // result is the reason it is not, and it is passed on in the error.
                    string err = state.CheckTexture(norm);
                    if (err != null)
                    {
                        throw RpcException.InvalidParams("'" + path + "': " + err);
                    }
                    return norm;
                }
            }
            // Reached only for a kind with no case above.
            throw RpcException.Internal("unknown material property kind");
        }

        // An object keyed by component name or an array of numbers in component order; missing components keep the defaults.
        static double[] Components(JToken t, string path, string[] names, int minCount, double[] defaults)
        {
            var c = new double[names.Length];
            // The defaults are copied into a fresh array, so the caller's defaults array is never
            // changed.
            Array.Copy(defaults, c, names.Length);
            var arr = t as JArray;
            if (arr != null)
            {
                // The array length must lie between minCount and the number of names. For colors
                // the message reads "must have 3-4 numbers", and for vectors "must have 2
                // numbers".
                if (arr.Count < minCount || arr.Count > names.Length)
                {
                    throw RpcException.InvalidParams(string.Format("'{0}' must have {1}{2} numbers", path, minCount, names.Length <= minCount ? "" : "-" + names.Length));
                }
                for (int i = 0; i < arr.Count; i++)
                {
                    c[i] = Num(arr[i], path + "[" + i + "]");
                }
                return c;
            }
            var o = t as JObject;
            if (o != null)
            {
                foreach (var p in o.Properties())
                {
                    // Component names are matched ignoring case, and an unknown name is rejected.
                    // If both "r" and "R" appear, the later one wins.
                    int i = Array.FindIndex(names, n => string.Equals(n, p.Name, StringComparison.OrdinalIgnoreCase));
                    if (i < 0)
                    {
                        throw RpcException.InvalidParams("'" + path + "." + p.Name + "' is not a component (use " + string.Join(", ", names) + ")");
                    }
                    c[i] = Num(p.Value, path + "." + p.Name);
                }
                // Each required leading component must be present under any casing; the indexer is
                // an exact-name shortcut before the case-insensitive search.
                for (int i = 0; i < minCount; i++)
                {
                    if (o[names[i]] == null && !o.Properties().Any(p => string.Equals(p.Name, names[i], StringComparison.OrdinalIgnoreCase)))
                    {
                        throw RpcException.InvalidParams("'" + path + "' needs '" + names[i] + "'");
                    }
                }
                return c;
            }
            throw RpcException.InvalidParams("'" + path + "' must be an object {" + string.Join(", ", names) + "} or an array of numbers");
        }

        static double Num(JToken t, string path)
        {
            // Only JSON Integer and Float tokens are accepted, so a numeric string such as "0.5"
            // is rejected.
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float))
            {
                throw RpcException.InvalidParams("'" + path + "' must be a number");
            }
            double d = (double)t;
            // Json.NET can produce NaN or Infinity as Float tokens; they are rejected here, so
            // Clamp only ever sees finite values.
            if (double.IsNaN(d) || double.IsInfinity(d))
            {
                throw RpcException.InvalidParams("'" + path + "' must be a finite number");
            }
            return d;
        }

        static string Fmt(double d)
        {
            // Formats with up to six decimals, no trailing zeros and the invariant culture: 0.5
            // gives "0.5" and 1e-7 gives "0".
            return d.ToString("0.######", CultureInfo.InvariantCulture);
        }

        // Clamps to the limit the inspector draws and records the clamp in the plan.
        static double Clamp(MaterialPlan plan, string key, double v, double min, double max, string requested = null)
        {
            // A value exactly at a limit passes unchanged; only a value strictly outside the range
            // is clamped and recorded.
            if (v < min || v > max)
            {
                double applied = v < min ? min : max;
                // The clamp entry stores the requested and applied values as formatted text, along
                // with the limits that applied.
                plan.Clamped.Add(new MaterialClamp { Key = key, Requested = requested ?? Fmt(v), Applied = Fmt(applied), Min = min, Max = max });
                return applied;
            }
            return v;
        }

        /// <summary>How a normalised value is reported back.</summary>
        public static JToken ToJson(MaterialProp p, object value)
        {
            switch (p.Kind)
            {
                case MatKind.Color:
                case MatKind.ColorHdr:
                {
                    var c = (double[])value;
                    // Rounding to six places affects only the report; the plan keeps full
                    // precision.
                    return new JObject { ["r"] = Round(c[0]), ["g"] = Round(c[1]), ["b"] = Round(c[2]), ["a"] = Round(c[3]) };
                }
                case MatKind.Vec2:
                {
                    var c = (double[])value;
                    return new JObject { ["x"] = Round(c[0]), ["y"] = Round(c[1]) };
                }
                case MatKind.Float:
                case MatKind.Range:
                    return new JValue(Round((double)value));
                case MatKind.Bool:
                    return new JValue((bool)value);
                default:
                    // Mode and Texture values are both strings, and a cleared texture is reported
                    // as JSON null.
                    return value != null ? new JValue((string)value) : JValue.CreateNull();
            }
        }

        static double Round(double d)
        {
            // Math.Round rounds a midpoint to the even digit by default.
            return Math.Round(d, 6);
        }

        /// <summary>Human-readable expected value of a property.</summary>
        public static string TypeText(MaterialProp p)
        {
            switch (p.Kind)
            {
                case MatKind.Color: return "color {r,g,b,a} 0..1";
                case MatKind.ColorHdr: return "color {r,g,b,a} 0.." + HdrMax.ToString(CultureInfo.InvariantCulture) + " (HDR)";
                // For _Cutoff this gives "number 0..1"; unbounded floats give "number".
                case MatKind.Float: return "number" + (p.Min.HasValue ? " " + Fmt(p.Min.Value) + ".." + Fmt(p.Max.Value) : string.Empty);
                // This gives "number (shader range; documented 0.005..0.08)" for _Parallax and
                // "... ; read at run time)" for sliders with no fallback.
                case MatKind.Range: return "number (shader range" + (p.Min.HasValue ? "; documented " + Fmt(p.Min.Value) + ".." + Fmt(p.Max.Value) : "; read at run time") + ")";
                case MatKind.Texture: return "Texture asset guid or null";
                case MatKind.Mode: return "one of " + string.Join(", ", Modes);
                case MatKind.Bool: return "bool";
                default: return "vector {x,y}";
            }
        }

        /// <summary>All shader rules as JSON: each shader's inspector and the properties it offers.</summary>
        public static JObject RulesJson()
        {
            var shaders = new JObject();
            foreach (var rule in Shaders)
            {
                var props = new JObject();
                foreach (var p in rule.Props)
                {
                    var jp = new JObject { ["label"] = p.Label, ["type"] = TypeText(p) };
                    if (p.ShownKey != null)
                    {
                        // Produces text such as "_Mode = Cutout" or "_ParallaxMap has a texture".
                        jp["shownWhen"] = p.ShownKey + (p.ShownValue == "<texture>" ? " has a texture" : " = " + p.ShownValue);
                    }
                    if (p.Note != null)
                    {
                        jp["note"] = p.Note;
                    }
                    props[p.Key] = jp;
                }
                // Each rule is keyed by its names joined with " | ", for example "Standard |
                // Standard Decal Receiver", so shaders that share a rule appear once.
                shaders[string.Join(" | ", rule.ShaderNames)] = new JObject { ["inspector"] = rule.Inspector, ["properties"] = props };
            }
            return shaders;
        }
    }
}
