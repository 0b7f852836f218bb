/*
 * Presents a material (or, when the live material is null, only its shader) as an IMaterialState
 * whose properties are the keys listed by the shader's ShaderRule, checked against the shader
 * actually present. Get converts each property kind to plain values: mode names, bools, doubles,
 * double arrays for colors and vectors, and texture asset guids. The static Apply writes a
 * validated MaterialPlan back onto a PummelMaterial, then refreshes shader keywords through the
 * game's standard or default shader inspector. Describe combines HasProperty and Get into one JSON
 * object.
 */
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using System;
using System.Linq;
using UnityEngine;

namespace PummelPartyMcp.Game
{
        // Presents a live material (or, with null, only its shader) as an IMaterialState, following the rule for the shader.
        internal sealed class MaterialAccess : IMaterialState
        {
                private readonly EditorSystem m_ed;
                private readonly Material m_material;
                private readonly Shader m_shader;
                private readonly ShaderRule m_rule;
                public MaterialAccess(EditorSystem ed, Material liveOrNull, Shader shader)
                {
                        m_ed = ed; m_material = liveOrNull; m_shader = shader;
                        // The rule may be null for shaders without one; HasProperty then answers
                        // false, Get answers null and Describe gives an empty object.
                        m_rule = MaterialRules.ForShader(m_shader.name);
                }

                public bool HasProperty(string key)
                {
                        MaterialProp p = m_rule?.Props.FirstOrDefault(x => x.Key == key);
                        if (p == null) return false;
                        // A rule entry without a ShaderProp counts as present whenever the rule
                        // lists it; otherwise the shader must define that property.
                        return p.ShaderProp == null || m_shader.FindPropertyIndex(p.ShaderProp) >= 0;
                }

                public object Get(string key)
                {
                        MaterialProp p = m_rule?.Props.FirstOrDefault(x => x.Key == key);
                        if (p == null) return null;
                        // Without a live material, Mode reads as "Opaque", Bool as false and every
                        // other kind as null.
                        if (m_material == null) return p.Kind == MatKind.Mode ? (object)"Opaque" : p.Kind == MatKind.Bool ? (object)false : null;
                        if (p.ShaderProp != null && !m_material.HasProperty(p.ShaderProp)) return null;
                        switch (p.Kind)
                        {
                        case MatKind.Mode: {
                                // The stored float is rounded and clamped into the Modes table, so
                                // 2.6 selects Modes[3] when that index exists, and -1 selects
                                // Modes[0].
                                int i = Mathf.Clamp(Mathf.RoundToInt(m_material.GetFloat(p.ShaderProp)), 0, MaterialRules.Modes.Length - 1);
                                return MaterialRules.Modes[i];
                        }
                        // Every Bool property reads the _EMISSION keyword, whatever its
                        // ShaderProp.
                        case MatKind.Bool: return m_material.IsKeywordEnabled("_EMISSION");
                        case MatKind.Float:
                        case MatKind.Range: return (double)m_material.GetFloat(p.ShaderProp);
                        case MatKind.Color:
                        case MatKind.ColorHdr: {
                                Color c = m_material.GetColor(p.ShaderProp);
                                return new double[] { c.r, c.g, c.b, c.a };
                        }
                        case MatKind.Vec2: {
                                // Only the key "Tiling" maps to the main texture scale; any other
                                // Vec2 key reads the offset.
                                Vector2 v = p.Key == "Tiling" ? m_material.mainTextureScale : m_material.mainTextureOffset;
                                return new double[] { v.x, v.y };
                        }
                        default: {
                                Texture t = m_material.GetTexture(p.ShaderProp);
                                if (t == null) return null;
                                // A texture is reported as the guid of the mod asset wrapping it,
                                // or null when no asset wraps it.
                                ModAsset asset = WorkshopController.Instance?.GetAssetWithObject(t);
                                return asset?.guid.ToString();
                        }
                        }
                }

                // The declared limits of a Range property, from the shader's property definition.
                public bool TryRange(string key, out double min, out double max)
                {
                        min = max = 0;
                        MaterialProp p = m_rule?.Props.FirstOrDefault(x => x.Key == key);
                        // Only properties whose shader type is Range report limits; for a Range(0,
                        // 1) property min is 0 and max is 1, and any other case leaves both at 0
                        // and returns false.
                        if (p?.ShaderProp == null) return false;
                        int i = m_shader.FindPropertyIndex(p.ShaderProp);
                        if (i < 0 || m_shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Range) return false;
                        Vector2 lim = m_shader.GetPropertyRangeLimits(i);
                        min = lim.x; max = lim.y; return true;
                }

                public string CheckTexture(string guid)
                {
                        // Returns an error message or null; the checks run in order: the asset
                        // exists, it is not a runtime object, and its object is a Texture2D.
                        ModAsset a = AssetAccess.Find(m_ed, guid);
                        if (a == null) return $"no asset with guid {guid}; use a guid from list_assets (type Texture)";
                        if (ValueConverter.LocationName(a) == "runtime") return $"'{a.name}' is not an asset";
                        if (!(a.unityObjectAddressable is Texture2D)) return $"'{a.name}' is a {ValueConverter.AssetTypeName(a)}, expected a texture";
                        return null;
                }

                public void RequirePresent(MaterialPlan plan)
                {
                        // Throws on the first assignment whose property this shader lacks, before
                        // anything is written.
                        foreach (MaterialAssignment a in plan.Assignments)
                                if (!HasProperty(a.Prop.Key))
                                        throw RpcException.InvalidParams($"'{a.Prop.Key}': shader '{m_shader.name}' in this game build has no property {a.Prop.ShaderProp}");
                }

                // Writes the plan's values straight onto the Unity material, then lets the game's shader inspector refresh
                // the material's keywords.
                public static void Apply(EditorSystem ed, PummelMaterial pm, MaterialPlan plan)
                {
                        // Each assignment's Value must already be typed for its kind: a mode name,
                        // bool, double, four-element or two-element double array, or a texture
                        // guid string (null clears the texture).
                        Material m = pm.UnityMaterial;
                        foreach (MaterialAssignment a in plan.Assignments)
                        {
                                MaterialProp p = a.Prop;
                                switch (p.Kind)
                                {
                                case MatKind.Mode:
                                        // Writes the mode's position in Modes, the inverse of the
                                        // lookup in Get.
                                        m.SetFloat(p.ShaderProp, Array.IndexOf(MaterialRules.Modes, (string)a.Value)); break;
                                case MatKind.Bool:
                                        if ((bool)a.Value) m.EnableKeyword("_EMISSION"); else m.DisableKeyword("_EMISSION"); break;
                                case MatKind.Float:
                                case MatKind.Range:
                                        // The plan holds doubles; they are narrowed to float for
                                        // Unity.
                                        m.SetFloat(p.ShaderProp, (float)(double)a.Value); break;
                                case MatKind.Color:
                                case MatKind.ColorHdr: {
                                        double[] c = (double[])a.Value;
                                        m.SetColor(p.ShaderProp, new Color((float)c[0], (float)c[1], (float)c[2], (float)c[3]));
                                        break;
                                }
                                case MatKind.Vec2: {
                                        double[] v = (double[])a.Value;
                                        Vector2 vec = new Vector2((float)v[0], (float)v[1]);
                                        if (p.Key == "Tiling") m.mainTextureScale = vec; else m.mainTextureOffset = vec;
                                        break;
                                }
                                case MatKind.Texture: {
                                        Texture2D tex = null;
                                        if (a.Value != null)
                                        {
                                                // A guid that does not resolve to a Texture2D throws
                                                // here, and assignments earlier in the plan stay
                                                // written.
                                                tex = AssetAccess.Find(ed, (string)a.Value)?.unityObjectAddressable as Texture2D;
                                                if (tex == null) throw RpcException.InvalidParams($"'{p.Key}': the texture asset could not be loaded");
                                        }
                                        m.SetTexture(p.ShaderProp, tex);
                                        break;
                                }
                                }
                        }
                        // What the game's material inspector does once a batch of edits is done: keep the keywords that make
                        // the rendering code use a map or the emission color in sync with which maps are actually assigned.
                        if (MaterialRules.UsesStandardKeywords(m.shader.name))
                        {
                                // Each map keyword follows whether that map now has a texture;
                                // _BumpScale is reset to 1 whenever a normal map is present.
                                SetKeyword(m, "_METALLICGLOSSMAP", m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null);
                                bool normalMap = m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null;
                                SetKeyword(m, "_NORMALMAP", normalMap);
                                if (normalMap && m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", 1);
                                SetKeyword(m, "_PARALLAXMAP", m.HasProperty("_ParallaxMap") && m.GetTexture("_ParallaxMap") != null);
                                StandardShaderInspector.UpdateKeywords(pm);
                                // Returning here keeps the default inspector from also updating a
                                // standard shader's keywords.
                                return;
                        }
                        DefaultShaderInspector.UpdateKeywords(pm);
                }

                private static void SetKeyword(Material mat, string keyword, bool on)
                {
                        if (on) mat.EnableKeyword(keyword); else mat.DisableKeyword(keyword);
                }

                public JObject Describe()
                {
                        var o = new JObject();
                        // Properties the shader lacks are skipped; null values become JSON null,
                        // except textures, whose null is passed to ToJson.
                        if (m_rule == null || m_material == null) return o;
                        foreach (MaterialProp p in m_rule.Props)
                        {
                                if (!HasProperty(p.Key)) continue;
                                object v = Get(p.Key);
                                o[p.Key] = v == null && p.Kind != MatKind.Texture ? JValue.CreateNull() : MaterialRules.ToJson(p, v);
                        }
                        return o;
                }
        }
}
