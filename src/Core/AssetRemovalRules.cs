using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PummelPartyMcp.Core
{
    /// <summary>Facts about a catalogued asset that decide removal eligibility, gathered from the editor.</summary>
    public sealed class RemovalFacts
    {
        public bool IsExternal;                 // a file on disk, not a built-in or runtime asset
        public bool IsBuiltIn;                  // a built-in or runtime asset
        public string ClassName;                // the asset's class name
        public string FilePath;                 // the editor's own file path for the asset
        public string AssetsFolder;             // the open project's Assets folder
        public bool IsOpenPrefab;               // the prefab currently in prefab edit mode
        public bool IsSelectedAndDirty;         // selected in the inspector with unapplied edits
        public string NestedPath;               // a prop's nested mesh path
        public bool HasNested;                  // whether the asset has a nested mesh path
    }

    /// <summary>
    /// Rules for which catalogued assets may be removed, and the guards that apply.
    /// </summary>
    public static class AssetRemovalRules
    {
        public static readonly string[] AllowedClasses = new[] { "PummelTexture", "PummelProp", "PummelAudioClip", "PummelMaterial", "PummelPrefab" };

        /// <summary>null if removal may proceed; otherwise the reason it may not.</summary>
        public static string Check(RemovalFacts f)
        {
            // Checks run in order and the first failure gives the reason; the file checks below
            // rely on the asset being external. Both flags are tested, so an asset marked both
            // external and built-in is still refused.
            if (f.IsBuiltIn || !f.IsExternal)
            {
                return "this is not one of the mod's own custom assets (built-in and runtime assets can never be removed)";
            }
            // Class names must match exactly, including case.
            if (!AllowedClasses.Contains(f.ClassName))
            {
                return "assets of class " + f.ClassName + " cannot be removed with this tool (allowed: textures, props/meshes, audio clips, materials, prefabs)";
            }
            // An empty or missing path is refused before the containment test.
            if (string.IsNullOrEmpty(f.FilePath) || !AssetImportRules.IsStrictlyUnder(f.AssetsFolder, f.FilePath))
            {
                return "its file is not strictly inside the open mod's Assets folder (the editor would delete that path), so it is not removed";
            }
            // Lower-cased so ".PNG" and ".png" are treated alike.
            string ext = Path.GetExtension(f.FilePath).ToLowerInvariant();
            // A prefab must be a .pfab file, and nothing else may be one. A PummelPrefab stored as
            // .png and a PummelTexture stored as .pfab are both refused.
            if ((f.ClassName == "PummelPrefab") != (ext == ".pfab"))
            {
                return "its file extension '" + ext + "' does not match its asset class";
            }
            // .pmat and .pfab are accepted here in addition to the import extensions.
            if (!AssetImportRules.AllowedExtensions.Contains(ext) && ext != ".pmat" && ext != ".pfab")
            {
                return "its file extension '" + ext + "' is not one this plugin handles";
            }
            if (f.HasNested)
            {
                // Full paths resolve relative segments before a case-insensitive comparison. A
                // null nested path, or one GetFullPath cannot resolve, counts as different, so
                // removal is refused.
                bool same;
                try
                {
                    same = string.Equals(Path.GetFullPath(f.FilePath), Path.GetFullPath(f.NestedPath ?? string.Empty), StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    same = false;
                }
                if (!same)
                {
                    return "the prop's nested mesh points at a different file than the prop; the editor's removal would delete that other path, so it is not called";
                }
            }
            // Editor-state checks come last, after every file check has passed.
            if (f.IsOpenPrefab)
            {
                return "it is the prefab currently being edited";
            }
            if (f.IsSelectedAndDirty)
            {
                return "it is selected with unapplied import settings; apply or revert them in the inspector first";
            }
            return null;
        }
    }

    /// <summary>One place the scanner found an asset's guid, attributed to whatever owns that data.</summary>
    public sealed class AssetReference
    {
        public string Kind;      // where it was found: component, action, trigger, material, modsetting, item, thumbnail, workshop
        public string Owner;     // what owns the reference
        public string OwnerGuid; // the owner's asset guid when there is one
        public string Where;     // the path/property that holds it
    }

    /// <summary>
    /// Finds a guid in JSON data read from the editor.
    /// </summary>
    public static class ReferenceScan
    {
        public const int MaxFindings = 200;   // findings per target, so a blow-up cannot bloat a write response

        /// <summary>
        /// Records the path of every case-insensitive occurrence of the guid in a JSON value, as a string value or as an object's
        /// "guid" field. Objects that mark their data as truncated, unsupported, unavailable or failed flag the scan as incomplete.
        /// </summary>
        public static void FindGuid(JToken token, string guid, string path, List<string> found, ref bool incomplete)
        {
            // The cap counts entries in the list passed in. ReferenceCollector gives each source a
            // fresh list, so the cap applies per source. Reaching it stops the search without
            // marking the scan incomplete.
            if (token == null || found.Count >= MaxFindings)
            {
                return;
            }
            switch (token.Type)
            {
                case JTokenType.Object:
                {
                    var o = (JObject)token;
                    // Presence alone counts: a key holding false or JSON null still marks the scan
                    // incomplete.
                    if (o["truncated"] != null || o["unsupported"] != null || o["unavailable"] != null
                        || o["truncatedItems"] != null || o["error"] != null)
                    {
                        incomplete = true;
                    }
                    var g = o["guid"];
                    // An object whose "guid" matches is recorded at the object's own path. Its
                    // guid field is then skipped, so the reference counts once.
                    bool isGuidField = g != null && g.Type == JTokenType.String && string.Equals((string)g, guid, StringComparison.OrdinalIgnoreCase);
                    if (isGuidField)
                    {
                        found.Add(path);
                    }
                    foreach (var p in o.Properties())
                    {
                        if (isGuidField && p.Name == "guid")
                        {
                            continue; // already recorded as the object itself
                        }
                        // Paths are built like "a.b[2].c", and a root-level key has no leading
                        // dot.
                        FindGuid(p.Value, guid, path.Length == 0 ? p.Name : path + "." + p.Name, found, ref incomplete);
                    }
                    break;
                }
                case JTokenType.Array:
                {
                    var arr = (JArray)token;
                    for (int i = 0; i < arr.Count; i++)
                    {
                        FindGuid(arr[i], guid, path + "[" + i + "]", found, ref incomplete);
                    }
                    break;
                }
                // Only a whole string equal to the guid counts. A guid inside a longer string, in
                // a property name, or in a number is not found.
                case JTokenType.String:
                    if (string.Equals((string)token, guid, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(path);
                    }
                    break;
            }
        }

        public static JObject ToJson(AssetReference r)
        {
            var o = new JObject { ["kind"] = r.Kind, ["owner"] = r.Owner, ["where"] = r.Where };
            // ownerGuid is omitted rather than written as null.
            if (r.OwnerGuid != null)
            {
                o["ownerGuid"] = r.OwnerGuid;
            }
            return o;
        }

        /// <summary>"<kind> '<owner>' (<where>)", a short description of a reference.</summary>
        public static string Describe(AssetReference r)
        {
            return r.Kind + " '" + r.Owner + "' (" + r.Where + ")";
        }
    }

    /// <summary>
    /// One place a scan looks, with the data read from it.
    /// </summary>
    public sealed class ReferenceSource
    {
        public string Kind;        // component | material | modsetting | item | thumbnail | workshop
        public string Owner;       // what contains the data
        public string OwnerGuid;   // the owner's asset guid when there is one
        public JToken Data;        // null when the source could not be read
        public string FixedWhere;  // when set, every finding in this source reports this path instead of its own
        public bool ReadFailed;    // a source that could not be inspected: incomplete coverage
        public bool IsPreviewImage; // findings here also count as the preview image reference
    }

    /// <summary>
    /// Collects the references to a guid found in a set of data sources.
    /// </summary>
    public static class ReferenceCollector
    {
        /// <summary>Where references to an asset can live.</summary>
        public static readonly string[] Locations = new[] {
            "component properties of every scene object and every prefab's objects",
            "actions held by components: targets, parameters and nested Display Popup choice lists",
            "the Minigame player-settings triggers (weaponHitTrigger, tickTrigger, onDeathTrigger, onRespawnTrigger, onFirstSpawnTrigger, onRoundEndTrigger, and the hidden hitTrigger)",
            "materials' texture slots",
            "mod settings: music, ambience, preview image, board custom spaces",
            "Item mods: the item's prefabs (use, receive, held) and icon texture",
            "the Workshop item's thumbnail and preview files (read only)",
        };

        /// <summary>
        /// Component fields that hold the same reference twice; a finding under the GUID field is dropped when the paired field holds it too.
        /// </summary>
        static readonly string[][] GuidPairs = new[] {
            new[] { "PrefabReference", "PrefabGUID" },
            new[] { "Prefabs", "PrefabGUIDs" },
            new[] { "ItemPrefab", "ItemPrefabGUID" },
            new[] { "DroppedItemPrefab", "DroppedItemPrefabGUID" },
        };

        public sealed class Result
        {
            public bool Incomplete;
            public bool PreviewImage;
            public List<AssetReference> Items = new List<AssetReference>();
        }

        /// True for found == root, or a strictly child path under it
        static bool IsPath(string found, string root)
        {
            // "PrefabGUID" matches "PrefabGUID", "PrefabGUID.x" and "PrefabGUID[0]", but not
            // "PrefabGUIDs". This keeps the Prefabs pair separate.
            return found == root || found.StartsWith(root + ".", StringComparison.Ordinal) || found.StartsWith(root + "[", StringComparison.Ordinal);
        }

        public static void Add(Result r, ReferenceSource s, string guid)
        {
            if (s == null)
            {
                return;
            }
            // An unreadable source adds no findings but marks the result incomplete.
            if (s.ReadFailed)
            {
                r.Incomplete = true;
                return;
            }
            var found = new List<string>();
            bool incomplete = false;
            // Null Data yields no findings and leaves the result complete. Paths are relative to
            // the source's data, with the root as the empty path.
            ReferenceScan.FindGuid(s.Data, guid, string.Empty, found, ref incomplete);
            if (incomplete)
            {
                r.Incomplete = true;
            }
            if (s.Kind == "component")
            {
                foreach (var pair in GuidPairs)
                {
                    // Only top-level fields of the component pair up. With "Prefabs[2]" also
                    // found, "PrefabGUIDs[2]" is dropped. A GUID-field finding whose paired field
                    // lacks the guid is kept.
                    found.RemoveAll(f => IsPath(f, pair[1]) && found.Contains(pair[0] + f.Substring(pair[1].Length)));
                }
            }
            foreach (var f in found)
            {
                // Component findings under an actions list are reported as actions.
                string kind = s.Kind == "component" && f.Contains("actions[") ? "action" : s.Kind;
                // A match at the root itself reports the owner as its location.
                r.Items.Add(new AssetReference { Kind = kind, Owner = s.Owner, OwnerGuid = s.OwnerGuid, Where = s.FixedWhere ?? (f.Length == 0 ? s.Owner : f) });
                // The preview-image flag is set only when this source has at least one finding.
                if (s.IsPreviewImage)
                {
                    r.PreviewImage = true;
                }
            }
        }

        /// <summary>
        /// Scans every source for the guid and collects the findings.
        /// </summary>
        public static Result Collect(IEnumerable<ReferenceSource> sources, string guid)
        {
            var r = new Result();
            // Items keep the order of the sources, and null sources are skipped.
            foreach (var s in sources)
            {
                Add(r, s, guid);
            }
            return r;
        }
    }
}
