/*
 * Implements the asset tools of a Unity mod editor plugin: two read tools that describe one asset
 * or the import, material and removal rules, and five write tools that import a file, change
 * import settings, create or change a material, or remove one of the open mod's own assets. Each
 * write tool has a parse step that turns the request into a small args object, and a handler that
 * runs later. The handler rebuilds the editor state through RequireReady, validates everything it
 * can, calls inv.Commit and services.Observe, does the writes and ends with inv.Complete. The
 * handlers keep no state between calls: limits come from a delegate, and editor, mod and folder
 * come from a fresh Ready each time. If something fails after Commit, import and material creation
 * unregister the new asset and roll back the files they made, while set_import_settings writes the
 * old values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    // Assets: import files, change import settings, create and edit materials, remove own assets.
    // Every change is confined to the open sandbox mod's Assets folder. Textures, props (.obj) and
    // audio clips can be imported, materials created, a material's shader and known properties
    // changed, and the mod's own custom assets removed (refused while referenced unless forced).
    // None of these writes is undoable in the editor.
    internal static class AssetImportTools
    {
        // Per-call time limits for the write tools.
        public static readonly TimeSpan ImportTimeout = CommitBudgets.ImportTimeout;
        /// <summary>
        /// Four of the write tools share EditTimeout (settings, create/set material, remove); only
        /// import_asset uses the longer ImportTimeout.
        /// </summary>
        public static readonly TimeSpan EditTimeout = CommitBudgets.AssetEditTimeout;

        /// <summary>
        /// Parsed import_asset request. Type is never used to choose how the file is imported;
        /// Import only compares it with the kind found from the file.
        /// </summary>
        private sealed class ImportArgs
        {
            public string Path;
            public string Name;          // null = derive from the file
            public AssetImportKind? Type; // null = from the file extension
            public string TypeText;      // as given, for the message
        }

        /// <summary>
        /// Parsed set_import_settings request: a normalized guid and a non-empty object of field
        /// name to value, which ImportSettingRules.Plan interprets later.
        /// </summary>
        private sealed class SettingsArgs
        {
            public string Guid;
            public JObject Values;
        }

        /// <summary>
        /// Parsed create_material request. All three fields are optional, so an empty request
        /// creates a default-named material with the editor's default shader.
        /// </summary>
        private sealed class CreateMaterialArgs
        {
            public string Name;          // null = the editor's unique "Material" name
            public string Shader;        // null = the editor's default shader
            public JObject Properties;   // null = leave as is
        }

        /// <summary>
        /// Parsed set_material request; ParseSetMaterial refuses it unless Shader or Properties (or
        /// both) is non-null.
        /// </summary>
        private sealed class SetMaterialArgs
        {
            public string Guid;
            public string Shader;        // null = leave the shader as is
            public JObject Properties;   // null = leave as is
        }

        /// <summary>
        /// Parsed remove_asset request. Force only overrides a refusal caused by found references
        /// or an incomplete scan; the preview-image and failed-settings-scan refusals in Remove
        /// ignore it.
        /// </summary>
        private sealed class RemoveArgs
        {
            public string Guid;
            public bool Force;
        }

        /// <summary>
        /// Per-call bundle built by RequireReady after the editor checks pass; handlers build a new
        /// one on every call and never cache it.
        /// </summary>
        private sealed class Ready
        {
            public EditorSystem Ed;
            public PummelMod Mod;
            public string AssetsFull; // full path of the open mod's Assets folder
            /// <summary>
            /// Recomputed from AssetsFull on each read; it is the bound passed to the SandboxPath
            /// checks for files the game itself writes.
            /// </summary>
            public string Root { get { return AssetImportRules.ModRootOf(AssetsFull); } }
        }

        // ---------- registrations ----------

        public static void Register(ToolRegistry registry, EditServices services, Func<AssetLimits> limits)
        {
            // The guid is normalized on the calling thread, so a malformed guid is refused before
            // any work is queued on the main thread.
            registry.Register(ToolDefinition.Read("get_asset", ctx =>
            {
                var guid = EditorAccess.NormalizeGuid(ctx.GetString("guid", required: true), "guid");
                // limits() is called inside the main-thread callback, so each call reports the
                // limits current at that moment.
                return ctx.OnMainThread(() => GetAsset(guid, limits()));
            }));

            registry.Register(ToolDefinition.Read("list_asset_rules", ctx => ctx.OnMainThread(() => ListRules(limits()))));

            // Every write tool is registered with the same OpenMod(false) guard and a Parse
            // function. The handler reads the parsed object back through inv.ArgsAs, and Import
            // receives the limits delegate rather than a value so it can read the limits itself
            // after preflight.
            registry.Register(ToolDefinition.Write("import_asset", WriteGuard.OpenMod(false), ParseImport, inv =>
                Import(inv, services, limits), timeout: ImportTimeout));
            registry.Register(ToolDefinition.Write("set_import_settings", WriteGuard.OpenMod(false), ParseSettings,
                inv => SetImportSettings(inv, services), timeout: EditTimeout));
            registry.Register(ToolDefinition.Write("create_material", WriteGuard.OpenMod(false), ParseCreateMaterial,
                inv => CreateMaterial(inv, services), timeout: EditTimeout));
            registry.Register(ToolDefinition.Write("set_material", WriteGuard.OpenMod(false), ParseSetMaterial,
                inv => SetMaterial(inv, services), timeout: EditTimeout));
            registry.Register(ToolDefinition.Write("remove_asset", WriteGuard.OpenMod(false), ParseRemove,
                inv => Remove(inv, services), timeout: EditTimeout));
        }

        // ---------- parsing (runs on the client thread, before preflight) ----------

        private static ImportArgs ParseImport(ToolContext ctx)
        {
            // Only the text of the path is checked here; whether the file exists, its size and its
            // content are checked later by CheckSource inside Import.
            var path = ctx.GetString("path", required: true);
            var pathProblem = AssetImportRules.CheckSourcePathText(path);
            if (pathProblem != null) throw RpcException.InvalidParams(pathProblem);
            var name = ctx.GetString("name");
            if (name != null)
            {
                var nameProblem = AssetImportRules.ValidateName(name);
                if (nameProblem != null) throw RpcException.InvalidParams("'name' " + nameProblem);
            }
            // The type text is matched case-insensitively, with two spellings for props and for
            // audio. For example "Prop", "PROP" and "mesh" all give Mesh, while "Texture" has only
            // the one spelling.
            AssetImportKind? type = null;
            var typeText = ctx.GetString("type");
            if (typeText != null)
                switch (typeText.ToLowerInvariant())
                {
                    case "texture": type = AssetImportKind.Texture; break;
                    // Props are stored as .obj in the mod (the game's own "Prop" choice).
                    case "prop": case "mesh": type = AssetImportKind.Mesh; break;
                    case "audio": case "audioclip": type = AssetImportKind.Audio; break;
                    // Any other spelling is refused at parse time, before the handler runs, and
                    // the message lists the accepted forms.
                    default: throw RpcException.InvalidParams("'type' must be Texture, Prop (Mesh) or AudioClip (Audio); it is optional and only checked against the file");
                }
            return new ImportArgs { Path = path, Name = name, Type = type, TypeText = typeText };
        }

        private static SettingsArgs ParseSettings(ToolContext ctx)
        {
            var guid = EditorAccess.NormalizeGuid(ctx.GetString("guid", required: true), "guid");
            // The "as JObject" cast makes a missing key, an explicit null, an array or a scalar
            // all come out as null, and each of them is refused with the same message as an empty
            // object.
            var values = ctx.Params["values"] as JObject;
            if (values == null || values.Count == 0)
                throw RpcException.InvalidParams("'values' must be an object {field: value, ...} with at least one field (list_asset_rules / get_asset show the fields)");
            return new SettingsArgs { Guid = guid, Values = values };
        }

        /// <summary>
        /// A missing name stays null (the caller then uses a default). A given name must pass the
        /// same ValidateName check that import_asset uses, or the request is refused.
        /// </summary>
        private static string OptionalNameCheck(string name)
        {
            if (name == null) return null;
            var problem = AssetImportRules.ValidateName(name);
            if (problem != null) throw RpcException.InvalidParams("'name' " + problem);
            return name;
        }

        private static JObject OptionalProperties(ToolContext ctx)
        {
            // An absent key and an explicit JSON null both mean "leave the properties as they are"
            // and return null. A non-object value or an empty object is refused; for example
            // "properties": {} fails while "properties": null is accepted.
            var properties = ctx.Params["properties"];
            if (properties == null || properties.Type == JTokenType.Null) return null;
            var obj = properties as JObject;
            if (obj == null || obj.Count == 0)
                throw RpcException.InvalidParams("'properties' must be an object {property: value, ...} (list_asset_rules shows the properties per shader)");
            return obj;
        }

        /// <summary>
        /// The shader text is not checked here; CreateMaterial resolves it against the built-in
        /// shader assets through ResolveShader, after preflight.
        /// </summary>
        private static CreateMaterialArgs ParseCreateMaterial(ToolContext ctx)
        {
            return new CreateMaterialArgs
            {
                Name = OptionalNameCheck(ctx.GetString("name")),
                Shader = ctx.GetString("shader"),
                Properties = OptionalProperties(ctx),
            };
        }

        private static SetMaterialArgs ParseSetMaterial(ToolContext ctx)
        {
            var args = new SetMaterialArgs
            {
                Guid = EditorAccess.NormalizeGuid(ctx.GetString("guid", required: true), "guid"),
                Shader = ctx.GetString("shader"),
                Properties = OptionalProperties(ctx),
            };
            // A request with only a guid would change nothing, so it is refused here rather than
            // committing an empty edit.
            if (args.Shader == null && args.Properties == null)
                throw RpcException.InvalidParams("give 'shader' and/or 'properties'");
            return args;
        }

        private static RemoveArgs ParseRemove(ToolContext ctx)
        {
            // force defaults to false, so a referenced asset is refused unless the caller opts in.
            return new RemoveArgs
            {
                Guid = EditorAccess.NormalizeGuid(ctx.GetString("guid", required: true), "guid"),
                Force = ctx.GetBool("force", false),
            };
        }

        // ---------- preflight helpers ----------

        // Requires an editor with a loaded mod and an idle edit loop; optionally also requires that
        // no prefab is being edited.
        private static Ready RequireReady(bool noPrefab)
        {
            // The checks run in a fixed order, each throwing on failure: editor present, mod
            // loaded, edit loop ready. Import, set_import_settings and remove pass noPrefab true;
            // the two material tools pass false and also work while a prefab is open.
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            EditContext.RequireEditReady(ed);
            if (noPrefab && ed.CurrentPrefab != null)
                throw new RpcException("INVALID_STATE",
                    "a prefab ('" + ed.CurrentPrefab.name + "') is being edited; call close_prefab first (or use Return to Hierarchy in the editor)");
            // AssetsFull is resolved last, once the mod is known to be loaded.
            return new Ready { Ed = ed, Mod = mod, AssetsFull = AssetAccess.AssetsFolderOf(mod) };
        }

        // The mod's own custom asset asked for by guid. Refuses built-in/runtime/unknown guids and
        // files outside the open mod's Assets folder.
        private static ModAssetExternal RequireOwnAsset(Ready r, string guid, string tool)
        {
            // Three gates: the guid must name a known asset; the asset must be a ModAssetExternal
            // with location "external" that is listed in the mod; and its file must lie strictly
            // under the Assets folder. For example, a built-in texture reports location "internal"
            // and is refused by the second gate with a message naming that location.
            var asset = AssetAccess.Find(r.Ed, guid);
            if (asset == null) throw RpcException.NotFound("no asset with guid " + guid);
            var ext = asset as ModAssetExternal;
            if (ext == null || ValueConverter.LocationName(asset) != "external" || !AssetAccess.InModList(r.Mod, asset))
                throw RpcException.InvalidParams("'" + asset.name + "' is a " + ValueConverter.LocationName(asset) + " asset; " + tool +
                    " only acts on the open sandbox mod's own custom assets (list_assets location external)");
            if (!AssetImportRules.IsStrictlyUnder(r.AssetsFull, ext.filePath))
                throw RpcException.InvalidParams("'" + asset.name + "' is external but its file is not inside the open mod's Assets folder; " + tool + " does not act on it");
            return ext;
        }

        /// <summary>
        /// Path of the asset's file relative to the open mod's Assets folder, as
        /// AssetAccess.RelativePath computes it.
        /// </summary>
        private static string RelOf(Ready r, ModAssetExternal a)
        {
            return AssetAccess.RelativePath(r.AssetsFull, a.filePath);
        }

        /// <summary>
        /// Builds the basic row with AssetAccess.Row and adds kind-specific details only for the
        /// mod's own custom assets. The removal verdict, references and limits are added after
        /// that. Unlike the write tools it does not go through RequireReady; it checks edit mode
        /// through PlaytestAccess instead. A runtime asset is reported as not found, the same as an
        /// unknown guid.
        /// </summary>
        private static JObject GetAsset(string guid, AssetLimits limits)
        {
            var ed = EditorAccess.RequireEditor();
            var mod = EditorAccess.RequireLoadedMod(ed);
            PlaytestAccess.RequireEditMode(ed, "get_asset");
            var asset = AssetAccess.Find(ed, guid);
            if (asset == null || ValueConverter.LocationName(asset) == "runtime")
                throw RpcException.NotFound("no asset with guid " + guid);
            // When the folder cannot be determined, assetsFull is null and own is false. Every
            // kind-specific block and the removable verdict are then skipped, but references and
            // limits are still reported.
            var assetsFull = SafeAssetsFolder(mod);
            var row = AssetAccess.Row(asset, assetsFull);
            var own = assetsFull != null && AssetAccess.IsOwnCustom(mod, asset, assetsFull);
            row["ownCustomAsset"] = own;

            var kind = AssetAccess.Kind(asset);
            var tex = asset as PummelTexture;
            if (tex != null && own)
            {
                var texture = tex.UnityTexture;
                // Width and height are only added when the Unity texture object is loaded; the
                // import settings are reported either way.
                if (texture != null) { row["width"] = texture.width; row["height"] = texture.height; }
                row["importSettings"] = new JObject
                {
                    ["compression"] = tex.GetCompression().ToString(),
                    ["filterMode"] = tex.GetFilterMode().ToString(),
                    ["wrapMode"] = tex.GetWrapMode().ToString(),
                };
                // The field descriptions come from the same ImportSettingRules table that
                // set_import_settings validates against.
                row["importSettingFields"] = ImportSettingRules.ToJson("Texture");
            }
            else
            {
                var prop = asset as PummelProp;
                if (prop != null && own)
                {
                    var mesh = prop.PropInstance?.mesh ?? prop.MeshAsset?.Mesh; // the placed instance's mesh first
                    if (mesh != null)
                    {
                        var tris = 0;
                        // Triangles are counted from each submesh's index count divided by three
                        // with integer division. For example, submeshes with 36 and 6 indices give
                        // 12 + 2 = 14 triangles, and any remainder is dropped.
                        for (var i = 0; i < mesh.subMeshCount; i++) tris += (int)(mesh.GetIndexCount(i) / 3U);
                        row["vertices"] = mesh.vertexCount;
                        row["triangles"] = tris;
                        row["subMeshes"] = mesh.subMeshCount;
                    }
                    // Reads false when the prop has no mesh asset, so the field is always present
                    // for own props.
                    row["importSettings"] = new JObject { ["recalculateNormals"] = prop.MeshAsset != null && prop.MeshAsset.RecalculateNormals };
                    row["importSettingFields"] = ImportSettingRules.ToJson("Prop");
                }
                else
                {
                    var audio = asset as PummelAudioClip;
                    if (audio != null && own)
                    {
                        var clip = audio.UnityAudioClip;
                        if (clip != null)
                        {
                            // Rounded to three decimals, for example a 2.34567-second clip reports
                            // 2.346.
                            row["lengthSeconds"] = Math.Round(clip.length, 3);
                            row["frequency"] = clip.frequency;
                            row["channels"] = clip.channels;
                        }
                        row["importSettings"] = new JObject(); // no editor knob for audio
                        row["importSettingsNote"] = "audio clips have no import settings in the editor";
                    }
                    else
                    {
                        var material = asset as PummelMaterial;
                        if (material != null && own)
                        {
                            var unityMaterial = material.UnityMaterial;
                            // A material whose Unity material or shader is missing gets no shader
                            // or property fields at all.
                            if (unityMaterial != null && unityMaterial.shader != null)
                            {
                                row["shader"] = unityMaterial.shader.name;
                                var rule = MaterialRules.ForShader(unityMaterial.shader.name);
                                row["knownShader"] = rule != null;
                                if (rule != null)
                                {
                                    var access = new MaterialAccess(ed, unityMaterial, unityMaterial.shader);
                                    row["properties"] = access.Describe();
                                    // RulesJson is keyed by the rule's shader names joined with "
                                    // | ", so a rule for shaders A and B is found under "A | B".
                                    // The ?. yields null if that entry has no properties.
                                    row["propertyFields"] = MaterialRules.RulesJson()[String.Join(" | ", rule.ShaderNames)]?["properties"];
                                }
                                else
                                {
                                    row["propertiesNote"] = "this shader has no known inspector in this plugin; its properties are not exposed (see list_asset_rules)";
                                }
                            }
                        }
                        else
                        {
                            var prefab = asset as PummelPrefab;
                            if (prefab != null && own)
                            {
                                // For a prefab: its object tree and the scene instances that use it.
                                row["isOpen"] = ed.CurrentPrefab != null && ed.CurrentPrefab == prefab;
                                // The tree comes back as JSON; a null tree leaves out objectCount
                                // and objects but still reports instances.
                                var tree = PrefabAccess.TreeOf(prefab);
                                if (tree != null)
                                {
                                    // Iterative depth-first count of every node, root included.
                                    // Tokens that are not objects are counted but not descended
                                    // into. For example, a root with two children, one of which
                                    // has one child, gives 4.
                                    var objectCount = 0;
                                    var stack = new Stack<JToken>();
                                    stack.Push(tree);
                                    while (stack.Count > 0)
                                    {
                                        var current = stack.Pop();
                                        objectCount++;
                                        var obj = current as JObject;
                                        var children = obj == null ? null : obj["children"] as JArray;
                                        if (children != null)
                                            foreach (var child in children) stack.Push(child);
                                    }
                                    row["objectCount"] = objectCount;
                                    row["objects"] = tree;
                                }
                                var instances = PrefabAccess.SceneInstances(ed, prefab);
                                // instanceCount is the number of entries SceneInstances returned,
                                // independent of how InstancesJson shapes the list.
                                row["instanceCount"] = instances.Count;
                                row["instances"] = PrefabAccess.InstancesJson(instances, 200);
                                row["note"] = "objects = the prefab's object tree (guids work with get_object; edit it with open_prefab + the edit tools); " +
                                    "instances = Prefab Instance objects in the scene; references (below) also lists spawners, items and actions that use it";
                            }
                        }
                    }
                }
            }

            if (own)
            {
                // One predicate for both tools: get_asset reports removable:true exactly
                // when remove_asset's rules would allow it.
                var reason = AssetRemovalRules.Check(Facts(ed, asset, assetsFull));
                row["removable"] = reason == null;
                if (reason != null) row["removableReason"] = reason;
            }
            // References are reported for every found, non-runtime asset, whether or not it is the
            // mod's own.
            row["references"] = AssetAccess.RefsJson(AssetAccess.FindReferences(ed, mod, asset));
            row["limits"] = LimitsJson(limits);
            return row;
        }

        // Null when the open mod's Assets folder cannot be determined.
        private static string SafeAssetsFolder(PummelMod mod)
        {
            // Only RpcException is turned into null; any other exception from AssetsFolderOf still
            // propagates to the caller.
            try { return AssetAccess.AssetsFolderOf(mod); }
            catch (RpcException) { return null; }
        }

        /// <summary>
        /// The same shape is returned by get_asset, list_asset_rules and import_asset, so a client
        /// reads limits the same way from all three.
        /// </summary>
        private static JObject LimitsJson(AssetLimits l)
        {
            return new JObject
            {
                ["maxImportFileMB"] = l.MaxImportFileMB,
                ["maxModAssetsMB"] = l.MaxModAssetsMB,
                ["maxAudioSeconds"] = l.MaxAudioSeconds,
                ["maxCompressedAudioMB"] = l.MaxCompressedAudioMB,
                ["configSection"] = "[Assets] MaxImportFileMB, MaxModAssetsMB, MaxAudioSeconds, MaxCompressedAudioMB in BepInEx\\config\\com.pummelpartymcp.plugin.cfg (re-read on every call)",
            };
        }

        /// <summary>
        /// Collects everything AssetRemovalRules.Check needs into one RemovalFacts, so get_asset's
        /// removable flag and remove_asset's decision come from identical inputs. IsExternal needs
        /// both the asset's ExternalAsset flag and location "external". The selection/dirty fact is
        /// only set for external assets.
        /// </summary>
        private static RemovalFacts Facts(EditorSystem ed, ModAsset a, string assetsFull)
        {
            var external = a as ModAssetExternal;
            var selection = ed.GetSelectionManager();
            var f = new RemovalFacts
            {
                IsExternal = a.ExternalAsset && ValueConverter.LocationName(a) == "external",
                IsBuiltIn = ValueConverter.LocationName(a) == "internal",
                ClassName = a.GetType().Name,
                FilePath = external != null ? external.filePath : null,
                AssetsFolder = assetsFull,
                IsOpenPrefab = ed.CurrentPrefab != null && ed.CurrentPrefab == a,
                IsSelectedAndDirty = external != null && selection.IsSelected(external) && selection.IsSelectedAssetDirty(),
            };
            var prop = a as PummelProp;
            // A prop carries its mesh file as a nested asset. NestedPath is null when the prop has
            // no mesh asset, since the ?. stops on a null cast result.
            if (prop != null) { f.HasNested = true; f.NestedPath = ((ModAssetExternal)prop.MeshAsset)?.filePath; }
            return f;
        }

        private static JObject ListRules(AssetLimits limits)
        {
            // The return value is not used; the call is there for the check it performs.
            EditorAccess.RequireEditor(); // the built-in asset list lives on the editor's asset manager
            var import = new JObject
            {
                ["extensions"] = new JArray(AssetImportRules.AllowedExtensions),
                ["destinations"] = new JObject
                {
                    ["Texture"] = "Assets/Textures (png, jpg, jpeg)",
                    ["Prop"] = "Assets/Props (obj)",
                    ["AudioClip"] = "Assets/Audio (wav, mp3, ogg)",
                },
                ["limits"] = LimitsJson(limits),
                ["caps"] = new JObject
                {
                    ["maxNameLength"] = AssetImportRules.MaxNameLength,
                    ["nameCharacters"] = "A-Z a-z 0-9 space _ . ( ) -",
                    ["maxTextureSidePixels"] = AssetImportRules.MaxTextureSide,
                    ["maxObjVertexLines"] = AssetImportRules.MaxObjVertexLines, // vertices + normals + uvs
                    ["maxObjFaceLines"] = AssetImportRules.MaxObjFaceLines, // ... and faces + points + lines
                    ["maxNumberedDuplicates"] = AssetImportRules.MaxNumberedDuplicates,
                },
                ["sources"] = "absolute local paths only (X:\\...); UNC/network/device paths are refused in this version; the source is only read (never moved, changed, locked or deleted)",
                ["noOverwrite"] = "an existing name gets ' (n)' appended; nothing is ever overwritten",
            };

            // get_asset reports importSettingFields per asset from this same table.
            var importSettings = new JObject();
            // One entry per asset type in ImportSettingRules.AssetTypes, each rendered by the same
            // ToJson that get_asset uses.
            foreach (var type in ImportSettingRules.AssetTypes) importSettings[type] = ImportSettingRules.ToJson(type);

            // The built-in shader assets offered for create_material. The editor pool
            // is empty outside a session - the shader list is then empty.
            var shaders = new JArray();
            // Any exception while walking the asset list is logged once under a fixed key and
            // swallowed. The reply still goes out, with whatever shaders were collected before the
            // failure.
            try
            {
                WorkshopController controller = WorkshopController.Instance;
                if (controller?.Assets?.assets != null)
                    foreach (ModAsset a in controller.Assets.assets)
                        if (a != null && ValueConverter.AssetTypeName(a) == "Shader")
                            shaders.Add(new JObject
                            {
                                ["guid"] = a.guid.ToString(),
                                ["name"] = a.name,
                            });
            }
            catch (Exception e) { GameReflection.WarnOnce("assetrules.shaders", "list_asset_rules: cannot list shaders: " + e.Message); }

            return new JObject
            {
                ["import"] = import,
                ["importSettings"] = importSettings,
                ["materials"] = new JObject
                {
                    ["shaderRules"] = MaterialRules.RulesJson(),
                    ["builtInShaderAssets"] = shaders,
                    ["note"] = "create_material/set_material accept any built-in Shader asset (name or guid) but expose " +
                        "properties only for the shaders with an entry in shaderRules; other shaders' properties are refused " +
                        "(the generic inspector is not supported)",
                },
                ["removal"] = "remove_asset: own custom textures, props, audio clips, materials and prefabs only " +
                    "(not the open prefab); refused while referenced unless " +
                    "force (the preview image is never removed); not undoable",
            };
        }

        // ---------- toolset handlers ----------

        private static void Import(WriteInvocation inv, EditServices services, Func<AssetLimits> limitsFn)
        {
            // Import order: preflight (RequireReady, CheckSource, type match, mod size total, name
            // collision), then Commit, copy, register and verify. Nothing is written before
            // Commit, and every failure after the copy goes through ImportFailure.
            var args = inv.ArgsAs<ImportArgs>();
            var r = RequireReady(noPrefab: true);
            // The limits are read once, and that one value is used for CheckSource, CheckModTotal,
            // CopyIntoMod and the reply, so all of them agree within the call.
            var limits = limitsFn();

            var source = AssetImportRules.CheckSource(args.Path, r.AssetsFull, limits);
            // A given type must equal the kind found from the file. For example, type "texture"
            // with a .wav source is refused with a message naming both.
            if (args.Type.HasValue && args.Type.Value != source.Kind)
                throw RpcException.InvalidParams(AssetImportRules.TypeMismatchMessage(args.TypeText, args.Type.Value, source.Extension, source.Kind));
            var nameGiven = args.Name != null;
            // A given name is used as the stem unchanged (it passed ValidateName at parse time);
            // otherwise the stem is derived from the source file's name.
            var stem = args.Name ?? AssetImportRules.DeriveStem(source.StemRaw);
            // Refuses an import that would push the mod's Assets folder past the limit.
            var over = AssetImportRules.CheckModTotal(r.AssetsFull, source.Length, limits);
            if (over != null) throw RpcException.InvalidParams(over);
            // Preflight collision report (the copy re-checks on its own).
            AssetImportRules.ChooseFree(r.AssetsFull, source.Kind, stem, source.Extension, 0, null);

            inv.Commit(CommitBudgets.Import);
            // Commit and then Observe mark the start of the write phase; every handler in this
            // file calls them in this order, right before its first write.
            services.Observe();
            // CopyIntoMod runs before the try block, so an exception from the copy itself does not
            // pass through ImportFailure.
            var created = AssetImportRules.CopyIntoMod(source, r.AssetsFull, stem, null, limits);
            List<ModAssetExternal> assets;
            ModAssetExternal asset;
            try
            {
                // Every file the game is about to write must lie inside the mod; the journal
                // records the in-flight import step until ImportFile returns.
                SandboxPath.RequireInsideMod(r.Root, created.Destination.FullPath, "import_asset (registering the copy)");
                SandboxPath.RequireInsideMod(r.Root, created.Destination.MetaPath, "import_asset (.pmeta the game writes)");
                created.BeforeMetaStep();
                // The journal is written just before ImportFile and cleared in the finally, so it
                // is removed whether ImportFile returns or throws.
                ImportJournal.Write(r.Root, created.Destination, created.Sha256, created.MetaExistedBefore);
                try { assets = r.Mod.ImportFile(new FileInfo(created.Destination.FullPath), false); }
                finally { ImportJournal.Clear(r.Root); }
                // A null result and an empty list both abort the import; they differ only in the
                // message.
                if (assets == null || assets.Count == 0)
                    throw new InvalidOperationException(assets == null
                        ? "the game's importer rejected the file (see get_log)"
                        : "the game's importer could not read the file and registered nothing (see get_log)");
                // Only the first registered asset is used. It is looked up again by guid in the
                // mod's list and must be external, must have a Unity object (props are exempt from
                // that check) and must have its file under the Assets folder. The registered
                // instance then replaces the returned one.
                asset = assets[0];
                var registered = r.Mod.Assets.GetAssetWithGuid(asset.guid);
                if (registered == null || !(registered is ModAssetExternal) || (registered.unityObjectAddressable == null && !(registered is PummelProp)))
                    throw new InvalidOperationException("the asset was not registered in the mod");
                if (!AssetImportRules.IsStrictlyUnder(r.AssetsFull, ((ModAssetExternal)registered).filePath))
                    throw new InvalidOperationException("the registered asset's file is not inside the mod's Assets folder");
                asset = (ModAssetExternal)registered;
            }
            catch (Exception e)
            {
                // Any exception in this block, the SandboxPath checks included, becomes the
                // IMPORT_FAILED error built by ImportFailure.
                throw ImportFailure(r, created, e);
            }

            var row = AssetAccess.Row(asset, r.AssetsFull);
            var copy = new JObject
            {
                ["relativePath"] = AssetAccess.RelativePath(r.AssetsFull, created.Destination.FullPath),
                ["sizeBytes"] = created.Bytes,
                ["sha256"] = created.Sha256,
            };
            var result = new JObject
            {
                ["asset"] = row,
                ["copy"] = copy,
                ["source"] = new JObject { ["path"] = source.FullPath, ["sizeBytes"] = source.Length, ["modified"] = false },
                ["nameDerived"] = !nameGiven,
                ["renamedBecauseExists"] = created.Destination.Suffix > 0,
                ["checks"] = new JArray(source.Checks.ToArray()),
                ["checkedOnCopy"] = true, // size + sha256: the file is a fresh copy of the checked source
                ["limits"] = LimitsJson(limits),
                ["modAssetsBytesAfter"] = AssetImportRules.FolderSize(r.AssetsFull),
                ["undoable"] = false,
                ["note"] = "the file and its .pmeta exist on disk NOW (not only after save_mod); they stay if you never save. " +
                    "The source file was only read. The thumbnail appears in the Asset Browser one frame later. " +
                    "Use remove_asset to delete it again. The game may also have created an empty PummelModCache folder in its data folder (PNG/JPG import).",
            };
            // Only mesh imports get the extra sentence about the neighbouring .mtl file.
            if (source.Kind == AssetImportKind.Mesh)
                result["note"] = (string)result["note"] + " A neighbouring .mtl file is not copied (materials are set with create_material/set_material).";
            inv.Complete(result);
        }

        // Something failed after the copy was made: unregister the asset if it got registered,
        // roll back the files made for it, and always say that the source file was not touched.
        private static RpcException ImportFailure(Ready r, AssetImportRules.Created created, Exception e)
        {
            var cleanup = new List<string>();
            try
            {
                // The leftover asset is found by comparing normalized full paths
                // case-insensitively, so a registration under a differently cased or relative
                // spelling of the destination still matches.
                var leftover = r.Mod.Assets.assets.OfType<ModAssetExternal>().FirstOrDefault(x =>
                    !String.IsNullOrEmpty(x.filePath) && String.Equals(SafeFull(x.filePath), SafeFull(created.Destination.FullPath), StringComparison.OrdinalIgnoreCase));
                if (leftover != null)
                {
                    // Same guard as remove_asset.
                    AssetAccess.RequireRemovable(r.AssetsFull, leftover, "import_asset cleanup");
                    r.Mod.RemoveAsset(leftover);
                    cleanup.Add("unregistered the asset");
                }
            }
            catch (Exception ex) { cleanup.Add("could not unregister: " + ex.Message); }
            // Rollback runs even if unregistering failed, and its deletions and problems are added
            // to the same report.
            var report = AssetImportRules.Rollback(created);
            cleanup.AddRange(report.Deleted.Select(d => "deleted " + d));
            cleanup.AddRange(report.Problems);
            var data = new JObject
            {
                ["cleanedUp"] = new JArray(cleanup.ToArray()),
                ["sourceTouched"] = false,
            };
            return new RpcException("IMPORT_FAILED",
                "the import failed (" + e.Message + "); cleaned up: " + (cleanup.Count == 0 ? "nothing left to clean" : String.Join("; ", cleanup.ToArray())) +
                "; the source file was not touched", data);
        }

        /// <summary>
        /// Falls back to the original text when GetFullPath throws, so the path comparisons in
        /// ImportFailure and Remove still have something to compare.
        /// </summary>
        private static string SafeFull(string p)
        {
            try { return Path.GetFullPath(p); }
            catch (Exception) { return p; }
        }

        /// <summary>
        /// Returns the current value as text. For a texture, any field name other than compression
        /// and filterMode reads the wrap mode. Any other asset is cast to a prop; SetImportSettings
        /// only gets here for textures and for props with a mesh asset. Booleans come back as
        /// lower-case "true" or "false", the same form WriteSetting tests for.
        /// </summary>
        private static string CurrentSetting(ModAssetExternal a, ImportSettingField f)
        {
            var tex = a as PummelTexture;
            if (tex != null)
            {
                switch (f.Name)
                {
                    case "compression": return tex.GetCompression().ToString();
                    case "filterMode": return tex.GetFilterMode().ToString();
                    default: return tex.GetWrapMode().ToString();
                }
            }
            return ((PummelProp)a).MeshAsset.RecalculateNormals ? "true" : "false";
        }

        /// <summary>
        /// Texture settings are written by reflection into the named private fields of
        /// PummelTexture, and the text is parsed into the field's enum type. The old value is the
        /// enum's ToString() from CurrentSetting, which Enum.Parse turns back into the same member
        /// during rollback. For a prop, any text other than exactly "true" stores false.
        /// </summary>
        private static void WriteSetting(ModAssetExternal a, ImportSettingField f, string value)
        {
            var tex = a as PummelTexture;
            if (tex != null)
            {
                var field = f.Name == "compression" ? GameReflection.RequireField(typeof(PummelTexture), "m_compression")
                    : f.Name == "filterMode" ? GameReflection.RequireField(typeof(PummelTexture), "m_filter")
                    : GameReflection.RequireField(typeof(PummelTexture), "m_wrapMode");
                field.SetValue(tex, Enum.Parse(field.FieldType, value));
            }
            else
            {
                ((PummelProp)a).MeshAsset.RecalculateNormals = value == "true";
            }
        }

        /// <summary>
        /// Flow: validate the asset and plan the changes, complete early if nothing changes, refuse
        /// a texture re-import that would break references other than from materials, then Commit.
        /// After that, write the fields and either re-import or apply them in place and save. On
        /// failure the written fields are restored. The inspector is synced in both cases.
        /// </summary>
        private static void SetImportSettings(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<SettingsArgs>();
            var r = RequireReady(noPrefab: true);
            var asset = RequireOwnAsset(r, args.Guid, "set_import_settings");
            // These two strings are the keys the ImportSettingRules table uses, so they must match
            // its AssetTypes entries.
            var kind = asset is PummelTexture ? "Texture" : asset is PummelProp ? "Prop" : null;
            if (kind == null)
            {
                var k = AssetAccess.Kind(asset);
                throw RpcException.InvalidParams(asset is PummelMaterial
                    ? "materials have no import settings; use set_material"
                    : k + " assets have no import settings in the editor (only textures and props do)");
            }
            // A prop without a mesh asset (get_asset reads it as missing) has no settings to read or write.
            if (asset is PummelProp noMesh && noMesh.MeshAsset == null)
                throw new RpcException("INVALID_STATE", "the prop '" + asset.name + "' has no mesh asset; its import settings cannot be read or changed");
            // The existence check comes before planning, so a missing file never reaches the
            // re-import, which would drop the asset.
            if (!File.Exists(asset.filePath))
                throw new RpcException("INVALID_STATE",
                    "the file of '" + asset.name + "' is missing on disk; the editor's re-import would remove the asset, so nothing was done");

            // Plan sorts the requested fields into Changes and Unchanged by comparing each against
            // the value CurrentSetting reads now.
            var plan = ImportSettingRules.Plan(kind, args.Values, f => CurrentSetting(asset, f));
            var previous = new JObject();
            foreach (var c in plan.Changes) previous[c.Field.Name] = c.OldValue;
            // When every value already matches, the call completes without Commit, so nothing is
            // counted as a write and nothing is saved.
            if (plan.Changes.Count == 0)
            {
                // Nothing to apply (no commit)
                inv.Complete(new JObject
                {
                    ["guid"] = args.Guid,
                    ["changed"] = false,
                    ["unchanged"] = new JArray(plan.Unchanged.ToArray()),
                    ["note"] = "every given value already matches; nothing was done",
                });
                return;
            }

            // Compression and recalculateNormals need a re-import (like the inspector's Apply);
            // filterMode/wrapMode are set on the existing texture in place and the .pmeta written.
            var reimports = plan.Changes.Any(c => c.Field.Name == "compression" || c.Field.Name == "recalculateNormals");
            // A texture re-import swaps the Unity object: materials that use the texture are
            // re-pointed to the new one; any other reference refuses the change.
            AssetAccess.RefResult internalMaterialRefs = null;
            var retarget = new List<KeyValuePair<PummelMaterial, string>>();
            // The reference scan only runs for a texture re-import. A prop re-import skips it, and
            // so does a texture change of only filterMode or wrapMode.
            if (reimports && asset is PummelTexture)
            {
                internalMaterialRefs = AssetAccess.FindReferences(r.Ed, r.Mod, asset);
                var internalBlockers = internalMaterialRefs.Items.Where(i => i.Kind != "material").ToList();
                if (internalBlockers.Count > 0 || internalMaterialRefs.Incomplete)
                    throw new RpcException("ASSET_IN_USE",
                        "changing the compression re-imports the texture and would break these references (the editor would save them as none): " +
                        (internalBlockers.Count == 0 ? "the reference scan was incomplete" :
                         String.Join("; ", internalBlockers.Take(12).Select(ReferenceScan.Describe).ToArray())) +
                        ". Clear them first (or change only filterMode / wrapMode, which are applied in place), or import the texture again under another name.",
                        new JObject { ["references"] = new JArray(internalBlockers.Select(ReferenceScan.ToJson).ToArray()), ["scanComplete"] = !internalMaterialRefs.Incomplete });
                // Each material reference is stored as a (material, slot) pair, and the slot name
                // is later passed to SetTexture. References whose owner guid does not resolve to a
                // material are skipped.
                foreach (var i in internalMaterialRefs.Items)
                    if (AssetAccess.Find(r.Ed, i.OwnerGuid) is PummelMaterial m)
                        retarget.Add(new KeyValuePair<PummelMaterial, string>(m, i.Where));
            }
            // Both guards run before Commit, so a refusal leaves the asset untouched.
            AssetAccess.RequireSavable(r.AssetsFull, asset, "set_import_settings");
            AssetAccess.RequireRemovable(r.AssetsFull, asset, "set_import_settings");
            inv.Commit(CommitBudgets.ImportSettings);
            services.Observe();

            // The Unity object and the prop's material array are captured before any write, so
            // that afterwards the code can tell whether the re-import produced something new.
            var unityBefore = asset.unityObjectAddressable;
            var matsBefore = (asset as PummelProp)?.PropInstance?.mats;
            var applied = new List<string>();
            string failure = null;
            try
            {
                // applied records each field right after it is written, so the rollback below
                // restores only fields that were actually changed.
                foreach (var c in plan.Changes) { WriteSetting(asset, c.Field, c.NewValue); applied.Add(c.Field.Name); }
                if (reimports)
                {
                    r.Ed.ReimportAsset(asset);
                    if (asset is PummelTexture)
                    {
                        var current = asset.unityObjectAddressable;
                        // A texture re-import must yield a non-null object different from the one
                        // captured earlier; otherwise it counts as a failure and goes to the
                        // rollback.
                        if (current == null || current == unityBefore)
                            throw new InvalidOperationException("the re-import did not produce a new texture (see get_log)");
                        // Every collected material slot is pointed at the new texture object,
                        // replacing the one the re-import discarded.
                        foreach (var fix in retarget) fix.Key.UnityMaterial.SetTexture(fix.Value, (Texture)current);
                    }
                    else if (asset is PummelProp pr)
                    {
                        var current = asset.unityObjectAddressable;
                        // A failed OBJ load keeps the previous mesh; report that instead of success.
                        var propMats = pr.PropInstance?.mats;
                        if (!AssetImportRules.ObjReimportTookEffect(current, unityBefore, propMats, matsBefore))
                            throw new InvalidOperationException("the re-import did not take effect: the game logged an error and kept the previous mesh (see get_log)");
                    }
                }
                else
                {
                    // In-place path: the live texture gets the new filter and wrap modes right
                    // away, and Save persists them to the .pmeta.
                    var texture = ((PummelTexture)asset).UnityTexture;
                    if (texture != null) { texture.filterMode = ((PummelTexture)asset).GetFilterMode(); texture.wrapMode = ((PummelTexture)asset).GetWrapMode(); }
                    asset.Save(); // writes the .pmeta
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
                foreach (var c in plan.Changes.Where(c => applied.Contains(c.Field.Name)))
                {
                    try { WriteSetting(asset, c.Field, c.OldValue); } catch (Exception) { }
                }
                try { asset.Save(); } catch (Exception) { } // best effort: previous values once more on disk
            }
            var selection = r.Ed.GetSelectionManager();
            // Runs on both success and failure, so the inspector shows the state that is actually
            // in place.
            if (selection.IsSelected(asset)) selection.SerializeSelectedObject(); // keep the inspector in sync
            if (failure != null)
                throw new RpcException("INTERNAL", "applying the import settings failed (" + failure + "); the previous values were restored. See get_log.");

            var now = new JObject();
            // The applied values are read back from the asset rather than copied from the request,
            // so they show what actually took effect.
            foreach (var c in plan.Changes) now[c.Field.Name] = CurrentSetting(asset, c.Field);
            var result = new JObject
            {
                ["guid"] = args.Guid,
                ["changed"] = true,
                ["applied"] = now,
                ["previous"] = previous,
                ["unchanged"] = new JArray(plan.Unchanged.ToArray()),
                ["reimported"] = reimports,
                ["undoable"] = false,
                ["note"] = reimports
                    ? "applied the way the inspector's Apply does: the .pmeta was written and the file re-imported now (not only at save_mod)."
                    : "filterMode/wrapMode were set on the texture in place and the .pmeta was written now (no re-import needed).",
            };
            if (retarget.Count > 0)
                result["materialSlotsRepointed"] = new JArray(retarget.Select(s => (JToken)(s.Key.name + "." + s.Value)).ToArray());
            // Props and textures are mutually exclusive here, so at most one of the two warnings
            // assignments ever runs.
            if (asset is PummelProp)
                result["warnings"] = new JArray("objects already placed in the scene keep showing the previous mesh until the mod is reopened; the saved data is not affected");
            if (internalMaterialRefs != null)
            {
                // The scan is repeated after a texture re-import. A different count is only
                // reported as a warning, since the change is already done.
                var refsAfter = AssetAccess.FindReferences(r.Ed, r.Mod, asset);
                if (refsAfter.Items.Count != internalMaterialRefs.Items.Count)
                    result["warnings"] = new JArray(String.Format("reference count changed from {0} to {1} after the re-import: check get_asset references", internalMaterialRefs.Items.Count, refsAfter.Items.Count));
            }
            inv.Complete(result);
        }

        // Built-in shader assets by guid or name (the editor's asset manager list).
        private static UnityEngine.Shader ResolveShader(EditorSystem ed, string spec, out ModAsset shaderAsset)
        {
            shaderAsset = null;
            WorkshopController controller = WorkshopController.Instance;
            List<ModAsset> shaders = controller?.Assets?.assets == null ? null
                : controller.Assets.assets.Where(a => a != null && ValueConverter.LocationName(a) == "internal" && ValueConverter.AssetTypeName(a) == "Shader").ToList();
            // Without the controller's asset list no spec can be resolved, so the call fails as an
            // internal error instead of reporting an unknown name.
            if (shaders == null) throw RpcException.Internal("the built-in asset list is not available");
            if (spec == null)
            {
                shaderAsset = controller.Assets.GetAssetWithGuid(ed.defaultShaderGuid);
            }
            else if (Guid.TryParse(spec, out Guid g))
            {
                // Both sides go through ToString, so any input format that Guid.TryParse accepts,
                // such as braces or upper case, matches the stored guid.
                shaderAsset = shaders.FirstOrDefault(a => a.guid.ToString() == g.ToString());
            }
            else
            {
                shaderAsset = shaders.FirstOrDefault(a => String.Equals(a.name, spec, StringComparison.OrdinalIgnoreCase));
                if (shaderAsset == null) // or a shader's own name
                    foreach (var a in shaders)
                        if (a.unityObjectAddressable is UnityEngine.Shader s && String.Equals(s.name, spec, StringComparison.OrdinalIgnoreCase))
                        {
                            shaderAsset = a;
                            break;
                        }
            }
            var shader = shaderAsset?.unityObjectAddressable as UnityEngine.Shader;
            if (shader == null)
                throw RpcException.InvalidParams(spec == null
                    ? "the editor's default shader could not be resolved (EditorSystem.defaultShaderGuid); nothing was created"
                    : "'" + spec + "' is not a built-in Shader asset. Valid names (the asset name, or the shader's own name that the reply shows): " +
                      String.Join(", ", shaders.Select(a => "'" + a.name + "'").ToArray()) + "; or a guid (list_asset_rules shows them)");
            return shader;
        }

        // Returns (and verifies) the game's own Materials folder for this mod: the editor's
        // Create > Material menu writes there.
        private static string MaterialsFolder(Ready r)
        {
            var folder = Path.Combine(r.AssetsFull, "Materials");
            if (!String.Equals(Path.GetFullPath(r.Mod.FullMaterialsFolder).TrimEnd('\\', '/'), folder, StringComparison.OrdinalIgnoreCase))
                throw RpcException.Internal("the game's Materials folder is not <mod>\\Assets\\Materials; refusing to create a material there");
            if (File.Exists(folder)) throw new RpcException("INVALID_STATE", "'Assets\\Materials' exists as a file; nothing was created");
            SandboxPath.RequireFolderInsideMod(r.Root, folder, "create_material (Assets\\Materials)");
            return folder;
        }

        /// <summary>
        /// One object per property that MaterialPlan recorded as clamped, listing the requested
        /// value, the applied value and the allowed range.
        /// </summary>
        private static JArray ClampsJson(MaterialPlan plan)
        {
            return new JArray(plan.Clamped.Select(c => (JToken)new JObject
            {
                ["property"] = c.Key, ["requested"] = c.Requested, ["applied"] = c.Applied,
                ["min"] = c.Min, ["max"] = c.Max,
            }).ToArray());
        }

        /// <summary>
        /// Flow: resolve the shader, plan the properties, predict the editor's file name and check
        /// the target names are free, then Commit. After that, create the material, set its shader,
        /// rename it, apply the properties and Save. Any exception after Commit removes the new
        /// material and rolls back its files.
        /// </summary>
        private static void CreateMaterial(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<CreateMaterialArgs>();
            var r = RequireReady(noPrefab: false);
            var materialsFolder = MaterialsFolder(r);

            // Shader, properties and free file names are checked up front; the editor's own
            // creation, the rename and the property application run after Commit. On any
            // failure the new material and its files are removed again.
            ShaderRule rule;
            MaterialAccess access;
            ModAsset shaderAsset;
            var shader = ResolveShader(r.Ed, args.Shader, out shaderAsset);
            rule = MaterialRules.ForShader(shader.name);
            // The access is built without a material, so the planned properties are checked
            // against the shader alone.
            access = new MaterialAccess(r.Ed, null, shader);
            MaterialPlan plan = null;
            if (args.Properties != null)
            {
                if (rule == null)
                    throw RpcException.InvalidParams("shader '" + shader.name + "' has no known inspector in this plugin, so its properties are not exposed; " +
                        "create the material without properties (known shaders: " + MaterialRules.KnownShaderNames + ")");
                plan = MaterialRules.Plan(rule, args.Properties, access);
                access.RequirePresent(plan);
            }

            // The name the editor will pick is predicted up front, and its .pmat must be free on
            // disk, because the editor would overwrite an existing file of that name.
            var name = r.Ed.GetUniqueAssetName<UnityEngine.Material>(null);
            var pmat = Path.Combine(materialsFolder, name + ".pmat");
            if (!AssetImportRules.IsFree(pmat))
                throw new RpcException("ALREADY_EXISTS", "the editor would create 'Assets\\Materials\\" + name + ".pmat' but that file (or its .pmeta) already exists on disk without a loaded material; nothing was created, because the editor would overwrite it");
            // A requested name must be free both on disk and among loaded materials, compared
            // case-insensitively, so the later rename cannot collide.
            if (args.Name != null && !AssetImportRules.IsFree(Path.Combine(materialsFolder, args.Name + ".pmat")))
                throw new RpcException("ALREADY_EXISTS", "'Assets\\Materials\\" + args.Name + ".pmat' (or its .pmeta) already exists; pick another name (nothing was created)");
            if (args.Name != null && r.Mod.Assets.assets.Any(a => a is PummelMaterial && String.Equals(a.name, args.Name, StringComparison.OrdinalIgnoreCase)))
                throw new RpcException("ALREADY_EXISTS", "a material named '" + args.Name + "' already exists; pick another name (nothing was created)");

            var disk = new List<string> { pmat, pmat + ".pmeta" };
            if (args.Name != null) { var target = Path.Combine(materialsFolder, args.Name + ".pmat"); disk.Add(target); disk.Add(target + ".pmeta"); }
            // All paths the editor and the rename may write (two, or four with a name) must lie
            // inside the mod root before Commit.
            SandboxPath.RequireAllInsideMod(r.Root, disk, "create_material");

            inv.Commit(CommitBudgets.Material);
            services.Observe();

            // This record exists only so that Rollback can delete the new files. FileCreated is
            // true only when the predicted .pmat did not exist yet.
            var created = new AssetImportRules.Created // for the rollback only
            {
                Destination = new ImportDestination { AssetsFolder = r.AssetsFull, SubFolder = "Materials", Stem = name, Extension = ".pmat", FullPath = pmat, MetaPath = pmat + ".pmeta" },
                FileCreated = !File.Exists(pmat),
            };
            PummelMaterial material = null;
            try
            {
                created.BeforeMetaStep();
                material = r.Ed.CreateNewMaterial();
                // The shader is only set when the editor's default differs from the resolved one.
                if (material.UnityMaterial.shader != shader) material.SetShader(shader);
                if (args.Name != null && args.Name != material.name)
                {
                    var newPath = Path.Combine(Path.GetDirectoryName(material.filePath), args.Name + ".pmat");
                    // RenameGuard records the state before the rename (paths and whether a popup
                    // is open), and After checks the result. A failed verdict throws into the
                    // cleanup below.
                    var before = RenameGuard.Before(r.Root, material.filePath, newPath, EditorPopupManager.CurrentPopup != null);
                    material.Rename(args.Name);
                    var verdict = RenameGuard.After(before, material.filePath, EditorPopupManager.CurrentPopup != null);
                    if (!verdict.Ok) throw new InvalidOperationException("renaming the new material to '" + args.Name + "' failed: " + verdict.Problem);
                }
                if (plan != null) MaterialAccess.Apply(r.Ed, material, plan);
                else MaterialAccess.Apply(r.Ed, material, new MaterialPlan { Rule = rule });
                AssetAccess.RequireSavable(r.AssetsFull, material, "create_material (saving the properties)");
                material.Save(); // writes the .pmat/.pmeta NOW - like the inspector's Apply
            }
            catch (Exception e)
            {
                var cleanup = new List<string>();
                try
                {
                    // The new material is only found if it was created and is still listed, and it
                    // is removed only if its file lies under the Assets folder and passes
                    // RequireRemovable.
                    var left = r.Mod.Assets.assets.OfType<PummelMaterial>().FirstOrDefault(x => material != null && x == material);
                    if (left != null && AssetImportRules.IsStrictlyUnder(r.AssetsFull, left.filePath))
                    {
                        AssetAccess.RequireRemovable(r.AssetsFull, left, "create_material cleanup");
                        r.Mod.RemoveAsset(left);
                        cleanup.Add("removed the new material");
                    }
                }
                catch (Exception ex) { cleanup.Add("could not remove: " + ex.Message); }
                // File rollback runs whether or not removing the material succeeded.
                var report = AssetImportRules.Rollback(created);
                cleanup.AddRange(report.Deleted.Select(d => "deleted " + d));
                cleanup.AddRange(report.Problems);
                throw new RpcException("INTERNAL", "creating the material failed (" + e.Message + "); cleaned up: " + (cleanup.Count == 0 ? "nothing" : String.Join("; ", cleanup.ToArray())));
            }

            var selection = r.Ed.GetSelectionManager();
            if (selection.IsSelected(material)) selection.SerializeSelectedObject();

            var result = new JObject
            {
                ["asset"] = AssetAccess.Row(material, r.AssetsFull),
                ["shader"] = shader.name,
                ["shaderAsset"] = shaderAsset?.name,
                ["knownShader"] = rule != null,
                ["properties"] = new MaterialAccess(r.Ed, material.UnityMaterial, shader).Describe(),
                ["clamped"] = plan == null ? new JArray() : ClampsJson(plan),
                ["persisted"] = true, // Save() wrote the .pmat/.pmeta
                ["undoable"] = false,
                ["note"] = "the editor wrote Assets/Materials/<name>.pmat and .pmeta NOW (like its Create > Material menu), and this call saved " +
                    "the properties into the .pmeta (like the inspector's Apply); they stay on disk even if you do not call save_mod. " +
                    "Assign it with set_property on a renderer's 'materials' (or a prop's 'customMaterials') using the guid; remove it with remove_asset.",
            };
            // Added only when the asset name and the Unity shader name differ in an ordinal
            // comparison, for example an asset named differently from its shader.
            if (shaderAsset != null && !String.Equals(shaderAsset.name, shader.name, StringComparison.Ordinal))
                result["shaderNote"] = "the built-in shader asset '" + shaderAsset.name + "' uses the Unity shader '" + shader.name + "'; 'shader' shows the Unity shader's name";
            if (rule == null)
                result["propertiesNote"] = "this shader has no known inspector in this plugin; its properties are not exposed";
            inv.Complete(result);
        }

        /// <summary>
        /// Flow: require an own material, resolve an optional new shader, plan the properties
        /// against the effective shader, record previous values, then Commit, set the shader, apply
        /// and Save.
        /// </summary>
        private static void SetMaterial(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<SetMaterialArgs>();
            var r = RequireReady(noPrefab: false);
            var asset = RequireOwnAsset(r, args.Guid, "set_material");
            var material = asset as PummelMaterial;
            if (material == null || material.UnityMaterial == null)
                throw RpcException.InvalidParams("'" + asset.name + "' is a " + AssetAccess.Kind(asset) + ", not a material");
            var unityMaterial = material.UnityMaterial;
            var shader = unityMaterial.shader;
            var shaderChanged = false;
            if (args.Shader != null)
            {
                ModAsset shaderAsset;
                var resolved = ResolveShader(r.Ed, args.Shader, out shaderAsset);
                // Compares shader objects, so naming the shader the material already uses leaves
                // shaderChanged false and keeps the current values.
                shaderChanged = resolved != shader;
                shader = resolved;
            }
            var rule = MaterialRules.ForShader(shader.name);
            // After a shader change the access is built without the material, so the plan is
            // checked against the new shader's properties only.
            var access = new MaterialAccess(r.Ed, shaderChanged ? null : unityMaterial, shader);
            MaterialPlan plan = null;
            if (args.Properties != null)
            {
                if (rule == null)
                    throw RpcException.InvalidParams("shader '" + shader.name + "' has no known inspector in this plugin, so its properties are not exposed (known shaders: " + MaterialRules.KnownShaderNames + ")");
                plan = MaterialRules.Plan(rule, args.Properties, access);
                access.RequirePresent(plan);
            }
            // After a shader change only what the new shader offers is applied.

            if (!File.Exists(material.filePath))
                throw new RpcException("INVALID_STATE", "the file of '" + material.name + "' is missing on disk; nothing was changed");
            var previous = new JObject();
            // Previous values are only recorded when the shader stays the same; after a shader
            // change 'previous' is empty.
            if (plan != null && !shaderChanged)
                foreach (var a in plan.Assignments)
                {
                    var old = access.Get(a.Prop.Key);
                    previous[a.Prop.Key] = old == null ? JValue.CreateNull() : MaterialRules.ToJson(a.Prop, old);
                }
            // Read before Commit so the note can name the old shader once it has been replaced.
            var oldShader = unityMaterial.shader.name;
            AssetAccess.RequireSavable(r.AssetsFull, material, "set_material");
            inv.Commit(CommitBudgets.Material);
            services.Observe();

            if (shaderChanged) material.SetShader(shader);
            // Apply runs even without properties, using an empty plan with the effective rule.
            MaterialAccess.Apply(r.Ed, material, plan ?? new MaterialPlan { Rule = rule });
            material.Save(); // .pmat + .pmeta written NOW (the inspector's Apply)

            var selection = r.Ed.GetSelectionManager();
            if (selection.IsSelected(material)) selection.SerializeSelectedObject(); // keep the open inspector in sync

            var result = new JObject
            {
                ["guid"] = args.Guid,
                ["name"] = material.name,
                ["shader"] = shader.name,
                ["shaderChanged"] = shaderChanged,
                ["properties"] = new MaterialAccess(r.Ed, material.UnityMaterial, shader).Describe(),
                ["previous"] = previous,
                ["clamped"] = plan == null ? new JArray() : ClampsJson(plan),
                ["persisted"] = true, // Save() wrote the .pmat/.pmeta (like the inspector's Apply)
                ["undoable"] = false,
                ["note"] = "saved to the material's .pmat/.pmeta now (like the inspector's Apply); not undoable: use 'previous' to revert by hand." +
                    (shaderChanged ? " Shader changed from '" + oldShader + "': properties of the old shader that the new one does not have are dropped, and conditional properties had to be set in this call." : ""),
            };
            if (rule == null) result["propertiesNote"] = "this shader has no known inspector in this plugin; its properties are not exposed";
            inv.Complete(result);
        }

        /// <summary>
        /// Flow: find the asset, decide removability from the same facts as get_asset, scan
        /// references (leaving out a prefab's own objects), refuse for the preview image, a failed
        /// settings scan, or references without force. Then Commit, deselect, remove, and report
        /// which files are gone.
        /// </summary>
        private static void Remove(WriteInvocation inv, EditServices services)
        {
            var args = inv.ArgsAs<RemoveArgs>();
            var r = RequireReady(noPrefab: true);
            var asset = AssetAccess.Find(r.Ed, args.Guid);
            if (asset == null || ValueConverter.LocationName(asset) == "runtime")
                throw RpcException.NotFound("no asset with guid " + args.Guid);
            var facts = Facts(r.Ed, asset, r.AssetsFull);
            // An asset missing from the mod's own list is marked built-in, so
            // AssetRemovalRules.Check refuses it.
            if (!AssetAccess.InModList(r.Mod, asset)) facts.IsBuiltIn = true; // not in the mod's own list
            var why = AssetRemovalRules.Check(facts);
            if (why != null)
                throw RpcException.InvalidParams("'" + asset.name + "' is not removed: " + why);

            // Reached only once Check has returned no reason for this asset.
            var source = (ModAssetExternal)asset;
            var refs = AssetAccess.FindReferences(r.Ed, r.Mod, asset);
            // For a prefab, a reference owned by an object inside the prefab itself is not an
            // outside reference.
            var prefab = asset as PummelPrefab;
            if (prefab != null && prefab.PrefabObject != null)
            {
                // Guids of every ModTransform in the prefab, inactive ones included, are
                // collected. References owned by them are dropped, while references with no owner
                // guid are kept.
                var own = new HashSet<string>(prefab.PrefabObject.GetComponentsInChildren<ModTransform>(true).Select(t => EditorAccess.GuidOf(t)));
                refs.Items = refs.Items.Where(i => i.OwnerGuid == null || !own.Contains(i.OwnerGuid)).ToList();
            }
            // The mod's preview image is never removed, force included.
            if (refs.PreviewImage)
                throw new RpcException("ASSET_IN_USE", "'" + asset.name + "' is the mod's preview image; it is never removed (even with force). Set the preview image to another texture or null first (set_mod_settings section details, field previewImage), then retry.",
                    AssetAccess.RefsJson(refs));
            if (refs.SettingsScanFailed)
                throw new RpcException("ASSET_IN_USE",
                    "'" + asset.name + "' is not removed (even with force): the mod settings could not be read, so it cannot be ruled out that it is the preview image or another settings reference. See get_log; reopen the mod and retry.",
                    AssetAccess.RefsJson(refs));
            // References, or an incomplete scan, refuse the removal unless force is given.
            if ((refs.Items.Count > 0 || refs.Incomplete) && !args.Force)
            {
                var list = String.Join("; ", refs.Items.Take(12).Select(ReferenceScan.Describe).ToArray());
                throw new RpcException("ASSET_IN_USE",
                    String.Format("'{0}' is still used ({1} reference(s){2}): ", asset.name, refs.Items.Count, refs.Incomplete ? ", and the scan could not read everything" : "") + list +
                    ". Clear them first, or pass force:true to remove it anyway (the references are then lost: they read as missing after the mod is reopened, at least for action parameters).",
                    AssetAccess.RefsJson(refs));
            }

            var relative = AssetAccess.RelativePath(r.AssetsFull, source.filePath);
            // The .pmeta path is derived from the normalized file path, so both files are checked
            // and later looked up in the same absolute form.
            var filePath = SafeFull(source.filePath);
            var metaPath = filePath + ".pmeta";
            // The .pmeta must lie inside the Assets folder too.
            if (!AssetImportRules.IsStrictlyUnder(r.AssetsFull, metaPath))
                throw RpcException.InvalidParams("the .pmeta path is not inside the mod's Assets folder; nothing was removed");
            AssetAccess.RequireRemovable(r.AssetsFull, source, "remove_asset"); // final re-check before the commit

            inv.Commit(CommitBudgets.Remove);
            services.Observe();
            var selection = r.Ed.GetSelectionManager();
            // The first deselect passes false; the second, with true, runs only if the asset is
            // still selected afterwards.
            if (selection.IsSelected(source))
            {
                selection.DeselectSelectedAsset(false);
                if (selection.IsSelected(source)) selection.DeselectSelectedAsset(true);
            }
            r.Mod.RemoveAsset(source);
            var deleted = new List<string>();
            var remaining = new List<string>();
            // After RemoveAsset each file is checked on disk: a file that is gone counts as
            // deleted, and one that still exists counts as remaining.
            foreach (var path in new[] { filePath, metaPath })
                if (File.Exists(path)) remaining.Add(Path.GetFileName(path)); else deleted.Add(Path.GetFileName(path));
            var stillListed = AssetAccess.InModList(r.Mod, source);
            // The mod is only marked as edited when references existed, which by this point means
            // force was used.
            if (refs.Items.Count > 0) services.MarkEdit(r.Mod, "remove_asset");

            var result = new JObject
            {
                ["removed"] = new JObject
                {
                    ["guid"] = args.Guid,
                    ["name"] = source.name,
                    ["type"] = AssetAccess.Kind(source),
                    ["relativePath"] = relative,
                },
                ["deletedFiles"] = new JArray(deleted.ToArray()),
                ["undoable"] = false,
                ["note"] = "the file and its .pmeta were deleted from the mod's Assets folder NOW (the editor has no undo for this).",
            };
            if (asset is PummelPrefab)
                result["note"] = result["note"]?.ToString() + " Prefab instances that used it are now empty (Missing Prefab) and saved without a prefab at the next save_mod.";
            if (remaining.Count > 0 || stillListed)
                result["warnings"] = new JArray((remaining.Count > 0 ? "could not delete " + String.Join(", ", remaining.ToArray()) + " (in use?); the asset reappears when the mod is reopened" : null) ?? "the asset is still listed");
            if (refs.Items.Count > 0)
            {
                result["referencesNulled"] = new JArray(refs.Items.Select(ReferenceScan.ToJson).ToArray());
                result["referencesNote"] = "force was used. The game itself sets every Prefab Instance under the scene hierarchy to none at once when a prefab is removed (they show as Missing Prefab); " +
                    "instances inside other prefabs (and probably inactive scene objects) are not reached by that walk. Other references may still point at the destroyed asset in memory, " +
                    "so until the mod is reopened read tools (get_object, get_action_graph, ...) can still show the removed asset's name (seen for an action parameter) or already show it as missing " +
                    "(seen for a Spawner component's Prefabs). Seen in the game for an action parameter (Spawn Prefab): the removed guid stays in the saved scene file and the reference reads as " +
                    "{guid, missing: true} after the mod is reopened (the game copes at run time); other kinds of references were not checked in the game. " +
                    "An undo after the forced removal logged \"Couldn't find object with guid\" once (seen); that it restores nothing for that reference is inferred from the code, not observed. " +
                    "Save and reopen the mod to see the real state.";
            }
            inv.Complete(result);
        }
    }
}
