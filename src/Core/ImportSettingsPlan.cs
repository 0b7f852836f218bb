using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    // One import setting the game's own inspector offers for an asset type, and where in the
    // game's import-settings objects it lives.
    public sealed class ImportSettingField
    {
        public string AssetType;                       // "Texture" | "Prop"
        public string Name;                            // value name the tools take and show, e.g. "compression"
        public string Label;                           // the inspector's label for it
        public string GameClass;                       // e.g. "PummelTexture"
        public string Member;                          // the serialized field, e.g. "m_compression"
        public bool IsBool;                            // otherwise an enum, by its names
        public string EnumType;                        // where its names are defined, e.g. "UnityEngine.FilterMode"
        public string EnumAssembly;                    // override of the mod's own assembly, e.g. "UnityEngine.CoreModule"
        public string[] EnumNames;                     // the inspector's choices, in order
        public long[] EnumValues;                      // the int value of each choice, same order
        public string Default;                         // the name the game gives it when nothing is said
        public string Effect;
    }

    public sealed class ImportSettingChange
    {
        public ImportSettingField Field;
        public string NewValue;                        // the name, exactly as the inspector would show it
        public string OldValue;
    }

    public sealed class ImportSettingsPlan
    {
        public string AssetType;
        public List<ImportSettingChange> Changes = new List<ImportSettingChange>();
        public List<string> Unchanged = new List<string>();
    }

    public static class ImportSettingRules
    {
        static List<ImportSettingField> Build()
        {
            return new List<ImportSettingField>
            {
                new ImportSettingField
                {
                    AssetType = "Texture", Name = "compression", Label = "Texture Compression",
                    GameClass = "PummelTexture", Member = "m_compression",
                    EnumType = "PummelTextureCompression",
                    EnumNames = new[] { "Normal", "HighQuality", "None" }, EnumValues = new long[] { 0, 1, 2 },
                    Default = "Normal",
                    Effect = "applied when the image is decoded: compressed only if not None and both sides " +
                             "are multiples of 4. Needs a re-import (new texture object), see set_import_settings",
                },
                new ImportSettingField
                {
                    AssetType = "Texture", Name = "filterMode", Label = "Filter Mode",
                    GameClass = "PummelTexture", Member = "m_filter",
                    EnumType = "UnityEngine.FilterMode", EnumAssembly = "UnityEngine.CoreModule",
                    EnumNames = new[] { "Point", "Bilinear", "Trilinear" }, EnumValues = new long[] { 0, 1, 2 },
                    Default = "Bilinear",
                    Effect = "set on the Texture2D (applied in place, no re-import)",
                },
                new ImportSettingField
                {
                    AssetType = "Texture", Name = "wrapMode", Label = "Wrap Mode",
                    GameClass = "PummelTexture", Member = "m_wrapMode",
                    EnumType = "UnityEngine.TextureWrapMode", EnumAssembly = "UnityEngine.CoreModule",
                    EnumNames = new[] { "Repeat", "Clamp", "Mirror", "MirrorOnce" }, EnumValues = new long[] { 0, 1, 2, 3 },
                    Default = "Repeat",
                    Effect = "set on the Texture2D (applied in place, no re-import)",
                },
                new ImportSettingField
                {
                    AssetType = "Prop", Name = "recalculateNormals", Label = "Recalculate Normals",
                    GameClass = "PummelMesh", Member = "m_recalculateNormals", IsBool = true,
                    Default = "false",
                    Effect = "normals are recalculated when the mesh is re-imported " +
                             "(always done when the OBJ has none). Needs a re-import; objects already " +
                             "in the scene keep showing the previous mesh until the mod is reopened",
                },
            };
        }

        public static readonly IReadOnlyList<ImportSettingField> All = Build();

        // The asset types that have settings, in the order they're listed.
        public static string[] AssetTypes
        {
            get { return All.Select(f => f.AssetType).Distinct().ToArray(); }
        }

        public static IEnumerable<ImportSettingField> ForType(string assetType)
        {
            return All.Where(f => string.Equals(f.AssetType, assetType, StringComparison.OrdinalIgnoreCase));
        }

        public static string FieldNames(string assetType)
        {
            return string.Join(", ", ForType(assetType).Select(f => f.Name).ToArray());
        }

        public static ImportSettingsPlan Plan(string assetType, JObject values, Func<ImportSettingField, string> current)
        {
            var fields = ForType(assetType).ToList();
            if (fields.Count == 0)
                throw RpcException.InvalidParams(assetType + " assets have no import settings in the editor (nothing to set)");
            if (values == null || values.Count == 0)
                throw RpcException.InvalidParams("'values' must be an object with at least one field; fields: " + FieldNames(assetType));

            var plan = new ImportSettingsPlan { AssetType = fields[0].AssetType };
            foreach (var prop in values.Properties())
            {
                var f = fields.FirstOrDefault(x => string.Equals(x.Name, prop.Name, StringComparison.OrdinalIgnoreCase));
                if (f == null)
                    throw RpcException.InvalidParams(
                        "'" + prop.Name + "' is not an import setting of a " + plan.AssetType + " (fields: " + FieldNames(assetType) + ")");
                string wanted = Normalise(f, prop.Value);
                string now = current(f);
                if (string.Equals(wanted, now, StringComparison.Ordinal)) plan.Unchanged.Add(f.Name);
                else plan.Changes.Add(new ImportSettingChange { Field = f, NewValue = wanted, OldValue = now });
            }
            return plan;
        }

        // The name the inspector would show. A number is accepted only when it's one of the
        // game's own values, and is then reported by that value's name.
        public static string Normalise(ImportSettingField f, JToken v)
        {
            if (f.IsBool)
            {
                if (v == null || v.Type != JTokenType.Boolean)
                    throw RpcException.InvalidParams("'" + f.Name + "' must be true or false");
                return (bool)v ? "true" : "false";
            }
            if (v != null && v.Type == JTokenType.String)
            {
                string s = (string)v;
                for (int i = 0; i < f.EnumNames.Length; i++)
                    if (string.Equals(f.EnumNames[i], s, StringComparison.OrdinalIgnoreCase)) return f.EnumNames[i];
            }
            else if (v != null && v.Type == JTokenType.Integer)
            {
                long n = (long)v;
                for (int i = 0; i < f.EnumValues.Length; i++)
                    if (f.EnumValues[i] == n) return f.EnumNames[i];
            }
            throw RpcException.InvalidParams(
                "'" + f.Name + "' must be one of: " + string.Join(", ", f.EnumNames) + " (the choices the inspector offers)");
        }

        // The per-type schema.
        public static JObject ToJson(string assetType)
        {
            var settings = new JObject();
            foreach (var f in ForType(assetType))
            {
                var v = new JObject
                {
                    ["label"] = f.Label, ["type"] = f.IsBool ? "bool" : "enum",
                    ["default"] = f.Default, ["effect"] = f.Effect,
                };
                if (!f.IsBool) v["choices"] = new JArray(f.EnumNames);
                settings[f.Name] = v;
            }
            return settings;
        }

        // Markers around the generated section of the docs.
        public const string DocsBegin = "<!-- asset-rules:begin (generated by AssetRules.ToMarkdown(); do not edit by hand) -->";
        public const string DocsEnd = "<!-- asset-rules:end -->";
    }
}
