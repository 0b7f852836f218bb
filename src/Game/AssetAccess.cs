using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // Everything that needs to know what counts as a "mod asset", a "custom screenshot"
    // and "belongs to this mod" -- one definition, used by get_assets and list_references
    // alike.
    internal static class AssetAccess
    {
        // A mod's worth of content is always below this; the bound exists only so a
        // corrupted scene graph cannot stall the game thread.
        private const int MaxObjects = 5000;

        // Looks the asset up by guid through the editor's lookup table.
        public static ModAsset Find(EditorSystem ed, string guid)
        {
            // Guid.Parse throws on a null or malformed guid string; callers pass only well-formed
            // guids.
            return ed.GetAssetWithGuid(new SerializableGuid(Guid.Parse(guid)));
        }

        // True only when the asset is present in the mod's own asset list.
        public static bool InModList(PummelMod mod, ModAsset a)
        {
            if (mod.Assets?.assets == null) return false;
            // Membership is by object identity. A different instance carrying the same guid does
            // not count.
            foreach (var own in mod.Assets.assets) if (object.ReferenceEquals(own, a)) return true;
            return false;
        }

        // The mod's assets folder, validated against the mod path.
        public static string AssetsFolderOf(PummelMod mod)
        {
            return AssetImportRules.ValidateAssetsFolder(mod.GetModPath(), mod.FullAssetsFolder);
        }

        // What the class hierarchy says ('PummelMaterial', 'PummelTexture2D', ...), for
        // code that keys behavior off the concrete type (reimport, reference scanning)
        // and does not want the wire-label mapping in between.
        public static string ClassLabel(ModAsset a)
        {
            return ValueConverter.AssetTypeName(a);
        }

        // The guaranteed-string kind used by list_references output.
        public static string Kind(ModAsset a)
        {
            return ClassLabel(a);
        }

        // Relative-path confinement by plain string arithmetic: path separators treated alike.
        public static string RelativePath(string assetsFull, string file)
        {
            try
            {
                // The prefix is the parent of the assets folder, so the result keeps the assets
                // folder name. For example, assets "C:\Mods\M\Assets\" and file
                // "C:\Mods\M\Assets\t.png" give "Assets/t.png". The trailing separator on the
                // prefix stops a sibling such as "C:\Mods\M2\x" from matching.
                string dirParent = Path.GetDirectoryName(assetsFull.TrimEnd('\\', '/'));
                string prefix = dirParent + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(file);
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? full.Substring(prefix.Length).Replace('\\', '/') : null;
            }
            catch (Exception) { return null; }
        }

        // One asset record: type label, class name, relative path (mod-relative, forward
        // slashes) when the file address shape applies, plus file existence and size.
        public static JObject Row(ModAsset a, string assetsFull)
        {
            var row = new JObject
            {
                ["guid"] = a.guid.ToString(),
                ["name"] = a.name,
                ["type"] = ValueConverter.AssetTypeName(a),
                ["className"] = a.GetType().Name,
                ["location"] = ValueConverter.LocationName(a)
            };
            var ext = a as ModAssetExternal;
            if (ext != null && !string.IsNullOrEmpty(ext.filePath))
            {
                // relativePath and the link flag appear only for files under the mod root.
                // fileExists is reported either way.
                string rel = assetsFull == null ? null : RelativePath(assetsFull, ext.filePath);
                if (rel != null)
                {
                    row["relativePath"] = rel;
                    AddLinkFlag(row, AssetImportRules.ModRootOf(assetsFull), ext);
                }
                try
                {
                    // FileInfo throws on malformed paths; that case is reported as a missing file.
                    var info = new FileInfo(ext.filePath);
                    row["fileExists"] = info.Exists;
                    // sizeBytes is present only when the file exists.
                    if (info.Exists) row["sizeBytes"] = info.Length;
                }
                catch (Exception) { row["fileExists"] = false; }
            }
            return row;
        }

        // A sandbox link anywhere inside the record's path -- the file itself or, for a
        // prop, its nested mesh -- is reported on the record.
        public static void AddLinkFlag(JObject row, string modRoot, ModAssetExternal ext)
        {
            if (string.IsNullOrEmpty(modRoot) || ext == null || string.IsNullOrEmpty(ext.filePath)) return;
            var link = SandboxPath.FindLink(modRoot, ext.filePath);
            // The nested mesh is examined only when the file itself has no link; the first link
            // found is the one reported.
            if (link == null && ext is PummelProp pp
                && pp.MeshAsset != null && !string.IsNullOrEmpty(pp.MeshAsset.filePath))
            {
                link = SandboxPath.FindLink(modRoot, pp.MeshAsset.filePath);
            }
            if (link != null)
            {
                row["linked"] = true;
                row["linkedReason"] = link + "; the plugin refuses to write or delete through it (reading works)";
            }
        }

        // Everything the editor's removal of this asset would delete: the file, its
        // '.pmeta', and -- for a mesh prop -- the nested mesh file with its own '.pmeta'.
        public static List<string> RemovalPaths(ModAssetExternal a)
        {
            // The file comes first, then its sidecar. A file "x" gives "x" and "x.pmeta".
            var paths = new List<string> { a.filePath, a.filePath + ".pmeta" };
            if (a is PummelProp pp && pp.MeshAsset != null)
            {
                string mesh = pp.MeshAsset.filePath;
                // An empty mesh path would be combined into '.pmeta' relative to the game
                // folder by the editor's own removal code; the action is refused instead.
                if (string.IsNullOrEmpty(mesh))
                    throw new RpcException("INVALID_STATE", "the prop '"
                        + a.name + "' has a nested mesh without a file path; the editor's removal would delete '.pmeta' relative to the game folder, so it is not called");
                paths.Add(mesh);
                paths.Add(mesh + ".pmeta");
            }
            return paths;
        }

        // Confines every path the editor's removal would touch to the mod root.
        public static void RequireRemovable(string assetsFull, ModAssetExternal a, string purpose)
        {
            // Checked before RemovalPaths. With an empty path the list would otherwise hold "" and
            // ".pmeta".
            if (string.IsNullOrEmpty(a.filePath))
                throw new RpcException("INVALID_STATE",
                    "'" + a.name + "' has no file path; nothing was deleted");
            SandboxPath.RequireAllInsideMod(AssetImportRules.ModRootOf(assetsFull),
                RemovalPaths(a), purpose);
        }

        // Confines every file a save of this asset would write -- to be called BEFORE the
        // asset is touched. Materials, prefabs and Visual Scripts rewrite their own file
        // as well.
        public static void RequireSavable(string assetsFull, ModAssetExternal a, string purpose)
        {
            // Throws on an asset with an empty file path, through ModSaveTargetsFor.
            var files = ModSaveTargetsFor(new[] { a });
            SandboxPath.RequireAllInsideMod(AssetImportRules.ModRootOf(assetsFull), files, purpose);
        }

        // The exact set of files for a set of external assets: '.pmeta' always, the file
        // itself too for materials/prefabs/Visual Scripts.
        private static List<string> ModSaveTargetsFor(IEnumerable<ModAssetExternal> assets)
        {
            var files = new List<string>();
            foreach (var ea in assets)
            {
                if (string.IsNullOrEmpty(ea.filePath))
                {
                    throw new RpcException("INVALID_STATE",
                        "the asset '" + ea.name + "' has no file path; nothing was written");
                }
                // For a file "x" this adds "x.pmeta", and for materials, prefabs and Visual
                // Scripts also "x". One asset without a path aborts the whole check before
                // anything is written.
                files.Add(ea.filePath + ".pmeta");
                if (RewritesFile(ea)) files.Add(ea.filePath);
            }
            return files;
        }

        private static bool RewritesFile(ModAssetExternal a)
        {
            return a is PummelMaterial || a is PummelPrefab || a is PummelVisualScript;
        }

        // The plugin's own confinement check, evaluated BEFORE a mod save (which writes the
        // whole mod's source at once): every saved external asset file must be writable
        // under the mod root.
        public static void RequireModSavable(PummelMod mod, bool includePreview, string purpose)
        {
            string root = AssetImportRules.ModRootOf(AssetsFolderOf(mod));
            var assets = new List<SavedAssetFile>();
            if (mod.Assets?.assets != null)
            {
                foreach (var a in mod.Assets.assets)
                {
                    // IsSubclassOf excludes the exact ModAssetExternal type. HideAndDontSave
                    // assets are left out of the check.
                    if (a == null || !a.GetType().IsSubclassOf(typeof(ModAssetExternal)) || ((ModAssetExternal)a).HideAndDontSave) continue;
                    var ea = (ModAssetExternal)a;
                    assets.Add(new SavedAssetFile { Name = ea.name, FilePath = ea.filePath, RewritesFile = RewritesFile(ea) });
                }
            }
            SandboxPath.RequireAllWritable(root, ModSaveTargets.Build(root, assets, includePreview), purpose);
        }

        // True only for the mod's own, on-disk custom asset: an external asset that
        // reports the external location AND belongs to THIS mod (present in its own mod
        // asset list) with a file strictly under the assets folder.
        public static bool IsOwnCustom(PummelMod mod, ModAsset a, string assetsFull)
        {
            var ext = a as ModAssetExternal;
            // The cheap checks run first, so the linear InModList scan and the path test only run
            // for external assets.
            return ext != null
                && ValueConverter.LocationName(a) == "external"
                && InModList(mod, a)
                && !string.IsNullOrEmpty(ext.filePath)
                && AssetImportRules.IsStrictlyUnder(assetsFull, ext.filePath);
        }

        // --- Reference scanning (list_references) ---

        // Everything a removal of an asset would orphan: scene/prefab objects,
        // player trigger references, material texture slots, the mod-settings fields that
        // name an asset, the mod's own preview image, item details and the Workshop item's
        // thumbnail and preview files.
        public static RefResult FindReferences(EditorSystem ed, PummelMod mod, ModAsset target)
        {
            var result = new RefResult();
            string guid = target.guid.ToString();
            var conv = new ValueConverter(mod, false, ValueConverter.DefaultMaxDepth);

            // Scene objects AND the mod's own prefab library, so an asset referenced only
            // in a prefab is not reported unused.
            foreach (var root in new[] { ed.m_hierarchyRoot, ed.m_prefabsRoot })
            {
                if (root == null) continue;
                var stack = new Stack<Transform>();
                // Children are pushed in reverse so they pop in hierarchy order, giving a
                // depth-first walk in the same order the editor lists them.
                for (int i = root.childCount - 1; i >= 0; i--) stack.Push(root.GetChild(i));
                while (stack.Count > 0)
                {
                    var t = stack.Pop();
                    var mt = t.GetComponent<ModTransform>();
                    // An object without a ModTransform is skipped along with its whole subtree,
                    // because its children are never pushed.
                    if (mt == null) continue;
                    // The cap is shared by both roots. Once it is passed, each later root stops at
                    // its first object, so the count can end up a little above 5000. Incomplete
                    // then tells the caller the reference list may be short.
                    if (++result.ObjectsScanned > MaxObjects) { result.Incomplete = true; break; }
                    ScanObject(mod, conv, mt, guid, result);
                    // Children of objects whose children are hidden are not visited.
                    if (!EditorAccess.HidesChildren(t))
                        for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
                }
            }
            ScanMaterials(mod, target, result);
            ScanSettings(ed, mod, guid, result);
            ScanPlayerTriggers(mod, conv, guid, result);
            ScanItemDetails(mod, target, guid, result);
            ScanWorkshopItem(mod, guid, result);
            return result;
        }

        // Player triggers reference assets from the minigame's SimpleModPlayerSettings.
        private static void ScanPlayerTriggers(PummelMod mod, ValueConverter conv, string guid, RefResult result)
        {
            var mm = mod as MinigameMod;
            if (mm == null) return;
            try
            {
                var s = mm.MinigameSettings?.SimpleModPlayerSettings;
                // Missing player settings on a minigame mod mark the scan incomplete rather than
                // reporting "no references".
                if (s == null) { result.Incomplete = true; return; }
                // Every public instance field whose type is a ModLogicTrigger, or derives from it,
                // is examined, so new trigger fields are picked up without changes here.
                foreach (var f in typeof(SimpleModPlayerSettings).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                {
                    if (!typeof(ModSystem.Logic.ModLogicTrigger).IsAssignableFrom(f.FieldType)) continue;
                    var trig = f.GetValue(s) as ModSystem.Logic.ModLogicTrigger;
                    if (trig == null) continue;
                    Add(result, new ReferenceSource
                    {
                        Kind = "playerTrigger",
                        Owner = "playerSettings." + f.Name,
                        Data = conv.Trigger(trig, 0)
                    }, guid);
                }
            }
            catch (Exception) { result.Incomplete = true; }
        }

        // Item mods reference their models by guid and their icon by object through their
        // ItemDetails object.
        private static void ScanItemDetails(PummelMod mod, ModAsset target, string guid, RefResult result)
        {
            var im = mod as ItemMod;
            if (im == null) return;
            try
            {
                var d = im.GetItemDetails();
                if (d == null) { result.Incomplete = true; return; }
                foreach (var slot in new[] {
                    new KeyValuePair<string, SerializableGuid>("prefab", d.prefabGuid),
                    new KeyValuePair<string, SerializableGuid>("recievePrefab", d.recievePrefabGuid),
                    new KeyValuePair<string, SerializableGuid>("heldPrefab", d.heldPrefabGuid) })
                {
                    // All three slots are passed unconditionally. The collector decides whether a
                    // slot's guid matches the target.
                    Add(result, new ReferenceSource
                    {
                        Kind = "setting", Owner = "itemDetails." + slot.Key,
                        Data = GuidToken(slot.Value),
                        FixedWhere = "the item mod's details (" + slot.Key + ")"
                    }, guid);
                }
                var obj = target.unityObject;
                // The icon is held as a Unity object, not a guid, so it is matched by identity
                // with the target's object.
                if (d.iconTexture != null && obj != null && object.ReferenceEquals(d.iconTexture, obj))
                {
                    Add(result, new ReferenceSource
                    {
                        Kind = "setting", Owner = "itemDetails.iconTexture",
                        Data = new JValue(guid), FixedWhere = "the item mod's icon"
                    }, guid);
                }
            }
            catch (Exception) { result.Incomplete = true; result.SettingsScanFailed = true; }
        }

        // The Workshop item's own thumbnail and preview files; the reference is read only
        // and the owner points at the human workflow.
        private static void ScanWorkshopItem(PummelMod mod, string guid, RefResult result)
        {
            try
            {
                var wi = mod.workshopItem;
                // A mod without a Workshop item simply has no such references, and the scan stays
                // complete.
                if (wi == null) return;
                Add(result, new ReferenceSource
                {
                    Kind = "workshop", Owner = "workshopItem.previewImage",
                    Data = GuidToken(wi.previewImageGuid),
                    FixedWhere = "the Workshop item's thumbnail (WorkshopItem.json; changed only by "
                        + "the human in the editor's Workshop dialog)"
                }, guid);
                if (wi.previewFiles != null)
                {
                    for (int i = 0; i < wi.previewFiles.Count; i++)
                    {
                        var pf = wi.previewFiles[i];
                        // The index keeps counting over null entries, so Owner indices match
                        // positions in the list.
                        if (pf == null) continue;
                        Add(result, new ReferenceSource
                        {
                            Kind = "workshop", Owner = "workshopItem.previewFiles[" + i + "]",
                            Data = GuidToken(pf.guid),
                            FixedWhere = "a Workshop preview file (WorkshopItem.json)"
                        }, guid);
                    }
                }
            }
            catch (Exception) { result.Incomplete = true; }
        }

        // One object's own components (action parameters and triggers, the same value
        // shapes as get_object).
        private static void ScanObject(PummelMod mod, ValueConverter conv, ModTransform mt, string guid, RefResult result)
        {
            var go = mt.gameObject;
            foreach (var mb in EditorAccess.ModComponents(go))
            {
                try
                {
                    // A component that fails to read marks the scan incomplete; the object's other
                    // components are still scanned.
                    var rt = ModReflectionSystem.GetType(mb.GetType());
                    var comp = ComponentReader.Read(mb, rt, conv);
                    var props = comp["properties"];
                    Add(result, new ReferenceSource
                    {
                        Kind = "component",
                        Owner = go.name + " / " + rt.name,
                        OwnerGuid = EditorAccess.GuidOf(mt),
                        Data = props
                    }, guid);
                }
                catch (Exception) { result.Incomplete = true; }
            }
        }

        // Collects the references of one source into the result.
        private static void Add(RefResult result, ReferenceSource s, string guid)
        {
            // Each source gets its own collector, and its flags are OR'd in, so a flag set by any
            // source stays set.
            var collected = new ReferenceCollector.Result();
            ReferenceCollector.Add(collected, s, guid);
            result.Items.AddRange(collected.Items);
            result.Incomplete |= collected.Incomplete;
            result.PreviewImage |= collected.PreviewImage;
        }

        private static JToken GuidToken(SerializableGuid g)
        {
            return new JValue(g.ToString());
        }

        // Material slots reference a texture asset directly (no trigger); only a texture
        // target is looked up in the texture slots of the mod's materials.
        private static void ScanMaterials(PummelMod mod, ModAsset target, RefResult result)
        {
            var uo = target.unityObject;
            // Only a texture target can sit in a material slot, so every other asset skips the
            // material pass.
            if (uo == null || !(uo is Texture)) return;
            foreach (var a in mod.Assets.assets.ToArray())
            {
                var pm = a as PummelMaterial;
                // A material never counts as referencing itself.
                if (pm == null || object.ReferenceEquals(pm, target)) continue;
                try
                {
                    var m = pm.UnityMaterial;
                    if (m == null || m.shader == null) continue;
                    foreach (var slot in TextureSlots(m))
                    {
                        // One reference is reported per slot, so a texture used in two slots of
                        // one material appears twice.
                        if (m.GetTexture(slot) == uo)
                            Add(result, new ReferenceSource
                            {
                                Kind = "material", Owner = pm.name, OwnerGuid = pm.guid.ToString(),
                                Data = new JValue(target.guid.ToString()), FixedWhere = slot
                            }, target.guid.ToString());
                    }
                }
                catch (Exception) { result.Incomplete = true; }
            }
        }

        // The slot names a texture occupies on a material: every texture shader property.
        public static List<string> TextureSlots(Material m)
        {
            var slots = new List<string>();
            var sh = m.shader;
            int n = sh.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                // Only texture-typed shader properties are slots. Colors, floats and vectors are
                // skipped.
                if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                slots.Add(sh.GetPropertyName(i));
            }
            return slots;
        }

        // Every mod_settings reference-valued field, including the preview image.
        // A single unreadable getter marks the scan incomplete.
        private static void ScanSettings(EditorSystem ed, PummelMod mod, string guid, RefResult result)
        {
            try { ScanSettingsFields(ed, mod, guid, result); }
            catch (Exception) { result.Incomplete = true; result.SettingsScanFailed = true; }
        }

        private static void ScanSettingsFields(EditorSystem ed, PummelMod mod, string guid, RefResult result)
        {
            string modType = SettingsHost.ModTypeName(mod);
            if (modType != null)
            {
                var host = new SettingsHost(ed, mod);
                foreach (var section in SettingsRules.ForModType(modType))
                {
                    foreach (var f in section.Fields)
                    {
                        // Only asset and asset-list fields can name an asset.
                        if (f.Kind != SettingKind.Asset && f.Kind != SettingKind.AssetList) continue;
                        try
                        {
                            var cur = host.Current(f);
                            JToken av;
                            // Null entries in a list are dropped. Any other value shape passes
                            // null data, which does not match.
                            if (cur is AssetValue cv) av = new JValue(cv.Guid);
                            else if (cur is List<AssetValue> cl)
                                av = new JArray(cl.Where(x => x != null).Select(x => (JToken)new JValue(x.Guid)).ToArray());
                            else av = null;
                            // Each field is reported to the collector independently. One failing
                            // field marks the scan incomplete without stopping the others.
                            Add(result, new ReferenceSource
                            {
                                Kind = "setting", Owner = section.Name + "." + f.Name,
                                Data = av,
                                FixedWhere = "get_mod_settings " + section.Name + "." + f.Name,
                                IsPreviewImage = f.Member == "screenshotTexture" || f.Member == "previewImage"
                            }, guid);
                        }
                        catch (Exception) { result.Incomplete = true; result.SettingsScanFailed = true; }
                    }
                }
            }
            try
            {
                // Compared case-insensitively, so guid strings differing only in hex case still
                // match.
                if (string.Equals(mod.GetPreviewImageGuid().ToString(), guid, StringComparison.OrdinalIgnoreCase))
                {
                    result.PreviewImage = true;
                    // Added only when no settings field already reported the preview image.
                    if (result.Items.All(i => i.Kind != "setting" || !i.Owner.EndsWith(".previewImage", StringComparison.Ordinal)))
                    {
                        result.Items.Add(new AssetReference { Kind = "setting", Owner = "details.previewImage", Where = "get_mod_settings details.previewImage" });
                    }
                }
            }
            catch (Exception) { result.Incomplete = true; result.SettingsScanFailed = true; }
        }

        public static JObject RefsJson(RefResult r)
        {
            return new JObject
            {
                ["count"] = r.Items.Count,
                ["items"] = new JArray(r.Items.Select(ReferenceScan.ToJson).ToArray()),
                ["scanComplete"] = !r.Incomplete,
                ["objectsScanned"] = r.ObjectsScanned,
                ["scanned"] = "components and action parameters/targets (incl. nested popup choices) of every scene and prefab object, the player-settings triggers, materials' texture slots, mod settings (music, ambience, preview image, custom spaces, item prefabs and icon), the Workshop item's thumbnail and preview files",
                ["settingsScanFailed"] = r.SettingsScanFailed
            };
        }

        // Result of the reference scan: items plus an honest completeness flag.
        public sealed class RefResult
        {
            public List<AssetReference> Items = new List<AssetReference>();
            /// <summary>
            /// PreviewImage is set when the target is the mod's preview image, either from a
            /// settings field or from the direct guid comparison.
            /// </summary>
            public bool Incomplete, PreviewImage;
            public int ObjectsScanned;
            public bool SettingsScanFailed;
        }
    }
}
