/*
 * Registers seven write tools that change ModTransform objects in the open mod's editor: create,
 * duplicate, delete, reparent, rename or (de)activate, set transform, and undo. Each tool's parse
 * delegate validates the request into an args object, then its handler resolves the editor,
 * requires edit readiness and an editable target, and passes a closure to EditCommon.Run that
 * makes the change and returns an EditOutcome whose BuildResult builds the JSON reply. Create
 * checks its placement again inside the closure and cleans up objects left behind by a failure by
 * comparing child lists before and after. Duplicate and delete check that the editor's own undo
 * event was pushed, while reparent pushes a MoveGameObject event itself. Undo runs as a polled
 * loop that undoes one step per Step call, then waits two frames before reporting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    /// <summary>
    /// Write tools creating, duplicating, deleting, reparenting, renaming,
    /// (de)activating and transforming ModTransform objects, and undo.
    /// Duplicate, delete and reparent push native editor undo events; undo pops those events.
    /// </summary>
    internal static class ObjectEditTools
    {
        /// <summary>
        /// Index order matters: 0 is position, 1 rotation, 2 scale; SetTransformArgs.Values,
        /// ApplyTransform and the set_transform result all index by this order.
        /// </summary>
        private static readonly string[] s_transformProps = { "position", "rotation", "scale" };

        /// <summary>undo stops issuing steps when less than this remains of the call's time,
        /// so the response can still be delivered.</summary>
        private static readonly TimeSpan UndoStopMargin = TimeSpan.FromSeconds(1);

        /// <summary>time passed to the invocation's commit when the first undo step runs.</summary>
        private static readonly TimeSpan UndoStartBudget = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Parsed create request; Kind is resolved in ParseCreate, and a null vector leaves that
        /// transform property at whatever the editor gave the new object.
        /// </summary>
        private sealed class CreateArgs
        {
            public ObjectKindInfo Kind;
            public string Name;
            public string ParentGuid;
            public float[] Position, Rotation, Scale;
            public string PropGuid, PrefabGuid;
        }

        private sealed class GuidArgs { public string Guid; }

        /// <summary>
        /// NewParentGuid null means the top level (the creation root), and a null SiblingIndex
        /// leaves the sibling position to SetParent.
        /// </summary>
        private sealed class ReparentArgs
        {
            public string Guid;
            public string NewParentGuid;
            public int? SiblingIndex;
        }

        /// <summary>
        /// A null Name or Active leaves that property unchanged; the parser rejects a request where
        /// both are null.
        /// </summary>
        private sealed class SetObjectArgs
        {
            public string Guid;
            public string Name;
            public bool? Active;
        }

        private sealed class SetTransformArgs
        {
            public string Guid;
            /// <summary>
            /// One entry per s_transformProps index; a null entry is skipped by ApplyTransform and
            /// not checked for clamping.
            /// </summary>
            public readonly float[][] Values = new float[3][];
        }

        /// <summary>
        /// Each tool is registered with the OpenMod write guard and EditCommon.EditTimeout; parse
        /// delegates throw InvalidParams before any handler runs, so a bad request never reaches
        /// the editor.
        /// </summary>
        public static void Register(ToolRegistry registry, EditServices services)
        {
            registry.Register(ToolDefinition.Write("create_object", WriteGuard.OpenMod(),
                ParseCreate, inv => Create(inv, services),
                timeout: EditCommon.EditTimeout));
            registry.Register(ToolDefinition.Write("duplicate_object", WriteGuard.OpenMod(),
                ctx => new GuidArgs { Guid = EditCommon.Guid(ctx, "guid") },
                inv => Duplicate(inv, services),
                timeout: EditCommon.EditTimeout));
            registry.Register(ToolDefinition.Write("delete_object", WriteGuard.OpenMod(),
                ctx => new GuidArgs { Guid = EditCommon.Guid(ctx, "guid") },
                inv => Delete(inv, services),
                timeout: EditCommon.EditTimeout));
            registry.Register(ToolDefinition.Write("reparent_object", WriteGuard.OpenMod(),
                ParseReparent, inv => Reparent(inv, services),
                timeout: EditCommon.EditTimeout));
            registry.Register(ToolDefinition.Write("set_object", WriteGuard.OpenMod(),
                ctx =>
                {
                    var a = new SetObjectArgs
                    {
                        Guid = EditCommon.Guid(ctx, "guid"),
                        Name = EditCommon.OptObjectName(ctx, "name"),
                        Active = EditCommon.OptBool(ctx, "active"),
                    };
                    // A request that would change nothing is refused rather than reported as an
                    // empty edit.
                    if (a.Name == null && !a.Active.HasValue)
                        throw RpcException.InvalidParams("give 'name' and/or 'active'");
                    return a;
                },
                inv => SetObject(inv, services),
                timeout: EditCommon.EditTimeout));
            registry.Register(ToolDefinition.Write("set_transform", WriteGuard.OpenMod(),
                ctx =>
                {
                    var a = new SetTransformArgs { Guid = EditCommon.Guid(ctx, "guid") };
                    // Reads the three optional vectors under the names in s_transformProps, so
                    // Values[i] lines up with that array.
                    for (int i = 0; i < 3; i++)
                        a.Values[i] = EditCommon.OptVector3(ctx, s_transformProps[i]);
                    if (a.Values[0] == null && a.Values[1] == null && a.Values[2] == null)
                        throw RpcException.InvalidParams("give at least one of 'position', 'rotation', 'scale'");
                    return a;
                },
                inv => SetTransform(inv, services),
                timeout: EditCommon.EditTimeout));
            // The parsed value is the step count itself (default 1, limited to 1..20 by the GetInt
            // arguments), which Undo casts back from inv.Args.
            registry.Register(ToolDefinition.Write("undo", WriteGuard.OpenMod(),
                ctx => ctx.GetInt("steps", 1, 1, 20), inv => Undo(inv, services),
                timeout: EditCommon.EditTimeout));
        }

        /// <summary>
        /// Builds CreateArgs and settles the object kind, refusing asset guids that do not fit the
        /// kind.
        /// </summary>
        private static object ParseCreate(ToolContext ctx)
        {
            var a = new CreateArgs
            {
                Name = EditCommon.OptObjectName(ctx, "name"),
                ParentGuid = EditCommon.Guid(ctx, "parentGuid", required: false),
                Position = EditCommon.OptVector3(ctx, "position"),
                Rotation = EditCommon.OptVector3(ctx, "rotation"),
                Scale = EditCommon.OptVector3(ctx, "scale"),
                PropGuid = EditCommon.Guid(ctx, "prop", required: false),
                PrefabGuid = EditCommon.Guid(ctx, "prefab", required: false),
            };
            // An explicit kind wins; otherwise it is inferred, e.g. only 'prefab' given gives
            // "prefabInstance", nothing given gives "empty". With both guids and no kind, kind
            // becomes "prop" and the prefab check below refuses the request.
            string kind = ctx.GetString("kind", required: false)
                          ?? (a.PropGuid != null ? "prop"
                              : a.PrefabGuid != null ? "prefabInstance" : "empty");
            // ObjectKinds.Find returns null for an unknown name, which turns into an error listing
            // the valid kinds.
            a.Kind = ObjectKinds.Find(kind) ?? throw RpcException.InvalidParams(
                "unknown kind '" + kind + "'; one of " + ObjectKinds.KindList);
            if (a.PropGuid != null && a.Kind.Kind != "prop")
                throw RpcException.InvalidParams("'prop' is only allowed with kind \"prop\"");
            if (a.PrefabGuid != null && a.Kind.Kind != "prefabInstance")
                throw RpcException.InvalidParams("'prefab' is only allowed with kind \"prefabInstance\"");
            return a;
        }

        /// <summary>
        /// Validates everything it can up front, then creates inside EditCommon.Run; the new object
        /// is reported as not undoable, and the result waits for the editor's undo baseline.
        /// </summary>
        private static void Create(WriteInvocation inv, EditServices services)
        {
            var a = inv.ArgsAs<CreateArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            bool inPrefabContext = ed.CurrentPrefab != null;
            Transform creationRoot = EditContext.CreationRoot(ed);
            // With no parentGuid the object goes straight under the creation root.
            Transform parent = a.ParentGuid == null
                ? creationRoot
                : EditContext.RequireEditable(ed, a.ParentGuid, "parent object").transform;
            if (parent == null || creationRoot == null)
                throw new RpcException("INVALID_STATE",
                    "the editor has no creation root (prefab object missing?)");
            // WhyUnavailable returns a refusal reason, or null when this kind can be created for
            // the mod type, hierarchy use, prefab context and parent.
            string unavailable = ObjectKinds.WhyUnavailable(a.Kind, mod.ModType.ToString(), mod.UsesHierarchy,
                inPrefabContext, EditorAccess.HidesChildren(parent), parent.name);
            if (unavailable != null) throw RpcException.InvalidParams(unavailable);

            // Checks the placement; run up front and again on the main thread, because the
            // parent object (or, for a root-level placement, the creation root) may have been
            // deleted, moved by the user, or the prefab context switched meanwhile.
            CreatePlacement CheckPlacement()
            {
                if (parent == null || creationRoot == null
                    || creationRoot != EditContext.CreationRoot(ed))
                    throw RpcException.NotFound(
                        "the parent object (or the prefab's root object) was destroyed meanwhile; nothing was created");
                if (a.ParentGuid != null && !EditContext.IsEditable(ed, parent))
                    throw RpcException.NotFound(
                        "the parent object was deleted or moved out of the editing context meanwhile; nothing was created");
                // CreationRules.Decide yields a reason to refuse or the placement: either drop at
                // the parent itself or ViaCreationRoot, where the object is built under the
                // creation root and moved to the parent afterwards. It looks at whether the parent
                // is the root and whether both are active in the hierarchy.
                string whyRefused = CreationRules.Decide(parent == creationRoot,
                    creationRoot.gameObject.activeInHierarchy, parent.gameObject.activeInHierarchy,
                    creationRoot.name, out CreatePlacement placement);
                if (whyRefused != null) throw new RpcException("INVALID_STATE", whyRefused);
                return placement;
            }

            // First run only validates; its placement is discarded because the scene may change
            // before the closure runs.
            CheckPlacement();
            ModAsset dropAsset = null;
            // Assets are resolved before Run, so a bad prop or prefab guid fails without marking
            // an edit or touching the scene.
            if (a.PropGuid != null)
                dropAsset = RequireAsset(ed, a.PropGuid, ModReflectionType.Prop, "prop", "a Prop asset (list_assets type Prop)");
            else if (a.PrefabGuid != null)
                dropAsset = RequireAsset(ed, a.PrefabGuid, ModReflectionType.Prefab, "prefab",
                    "a Prefab asset of this mod (list_assets type Prefab)");
            // Enum.Parse throws if the kind's ObjectType string names no ObjectType member.
            var objectType = (ObjectType)Enum.Parse(typeof(ObjectType), a.Kind.ObjectType);
            var host = new EditHost(ed);
            EditCommon.Run(services, inv, host, selectFirst: false, () =>
            {
                // Decided again here, on the thread that performs the edit, so the placement
                // matches the scene as it is now.
                CreatePlacement placement = CheckPlacement();
                Transform dropParent = placement == CreatePlacement.ViaCreationRoot
                    ? creationRoot : parent;
                services.MarkEdit(mod, "create_object");
                // Children of both spots are recorded before creating, so a failure can find
                // exactly the objects that appeared meanwhile.
                var baseline = ChildList(creationRoot);
                baseline.AddRange(ChildList(parent)); // both spots: a fallback may relocate one
                GameObject go;
                ModTransform mt;
                try
                {
                    if (dropAsset != null)
                    {
                        // The same two calls the editor's drag-and-drop onto the scene view makes:
                        // OnSceneDragDropStart builds the object at the parent, OnSceneDragDropEnd
                        // commits it and fires the asset's drop callbacks.
                        go = dropAsset.OnSceneDragDropStart(dropParent);
                        // The end call is made only when the start call produced an object; a null
                        // result falls through to the check below.
                        if (go != null) dropAsset.OnSceneDragDropEnd(go, true);
                    }
                    else go = ed.AddGameObject(objectType, dropParent);
                    if (go == null) throw RpcException.Internal("the editor did not create an object");
                    mt = go.GetComponent<ModTransform>();
                    // worldPositionStays false keeps the object's local values, so it sits under
                    // the parent as if it had been created there.
                    if (placement == CreatePlacement.ViaCreationRoot)
                    {
                        mt.SetParent(parent, worldPositionStays: false);
                        // An unnamed empty object gets a fresh name that does not collide
                        // with its new siblings (explicit names win).
                        if (a.Name == null && objectType == ObjectType.Empty)
                            go.name = CreationRules.EmptyObjectName(ChildList(parent).Select(c => c.name));
                    }
                    // host.Target is set only once the object exists, for the checks that
                    // EditCommon.Run makes afterwards.
                    host.Target = go;
                    if (a.Name != null) go.name = a.Name;
                    // Applied last, after parenting and naming, so the values are local to the
                    // final parent.
                    ApplyTransform(mt, new[] { a.Position, a.Rotation, a.Scale });
                }
                catch (Exception ex)
                {
                    // The after list is taken from the same two spots; NewItems picks out what was
                    // not in the baseline, and CreationFailed destroys those.
                    var after = ChildList(creationRoot);
                    after.AddRange(ChildList(parent));
                    throw CreationFailed(ed, ex, CreationRules.NewItems(baseline, after));
                }
                // AwaitBaseline makes the result wait for the editor's undo snapshot; if that
                // times out, a note is added instead of failing.
                return new EditOutcome
                {
                    Changed = true,
                    Then = PostEditWait.AwaitBaseline,
                    BuildResult = report =>
                    {
                        var node = EditCommon.ObjectNode(ed, mod, mt);
                        node["kind"] = a.Kind.Kind;
                        node["selected"] = ed.GetSelectionManager().IsSelected(go);
                        node["undoable"] = false;
                        node["undoStackLength"] = EditCommon.Nullable(EditorAccess.UndoStackLength(ed));
                        if (report.BaselineTimedOut)
                            node["note"] = "the editor has not taken an undo snapshot of the new object yet "
                                           + "(left mouse button held?)";
                        return node;
                    },
                };
            });
        }

        /// <summary>child transforms of a transform (empty for null), used to find objects a
        /// failed create left behind.</summary>
        private static List<Transform> ChildList(Transform t)
        {
            // The null check is inside the loop condition, so a destroyed or missing transform
            // yields an empty list.
            var list = new List<Transform>();
            for (int i = 0; t != null && i < t.childCount; i++) list.Add(t.GetChild(i));
            return list;
        }

        /// <summary>A create that failed after the editor already put an object in the scene
        /// must not leak into the mod. The partial objects are destroyed and the reason the
        /// editor refused is carried into the failure, together with the names of the
        /// removed objects.</summary>
        private static RpcException CreationFailed(EditorSystem ed, Exception error,
                                                   List<Transform> added)
        {
            // Reflection calls wrap the real error in TargetInvocationException, so nested layers
            // are peeled off to report the innermost cause.
            Exception ex = error;
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            // An RpcException keeps its own code and message; any other error gets code INTERNAL
            // and a message prefixed with its type name.
            string reason = (ex as RpcException)?.Message ?? $"{ex.GetType().Name}: {ex.Message}";
            string code = (ex as RpcException)?.Code ?? "INTERNAL";
            // Only new children carrying a ModTransform are treated as leaked objects; destroyed
            // entries (null under Unity's comparison) are skipped.
            var escaped = added.Where(t => t != null && t.GetComponent<ModTransform>() != null)
                .Select(t => t.gameObject).ToList();
            // If nothing was left in the scene, the original error is returned without a cleanup
            // note.
            if (escaped.Count == 0) return new RpcException(code, reason);
            string names = string.Join(", ", escaped.Select(g => "'" + g.name + "'").ToArray());
            string cleanup;
            try
            {
                // Selection is cleared before destroying, so the selection manager holds no
                // objects that are about to go.
                ed.GetSelectionManager().DeselectAllObjectsAndGizmos();
                // Unity's Object.Destroy removes the objects at the end of the current frame, not
                // immediately.
                foreach (var g in escaped) UnityEngine.Object.Destroy(g);
                cleanup = "the partly created object (" + names
                          + ") was removed again; nothing was created";
            }
            catch (Exception cleanupError)
            {
                // A failed cleanup is reported in the same error, telling the caller how to remove
                // the leftover by hand.
                cleanup = "removing the partly created object failed ("
                          + cleanupError.GetType().Name + ": " + cleanupError.Message
                          + "); check get_hierarchy and delete it with delete_object";
            }
            return new RpcException(code, "creating the object failed (" + reason + "); " + cleanup);
        }

        /// <summary>
        /// Resolves a mod asset by guid and checks its type (prefabs must be PummelPrefab
        /// assets) and that it is still present.
        /// </summary>
        private static ModAsset RequireAsset(EditorSystem ed, string guid, ModReflectionType type,
                                             string param, string expected)
        {
            // Looks the asset up by guid in the editor; a null result means no asset of this mod
            // has that guid.
            ModAsset asset = ed.GetAssetWithGuid(new SerializableGuid(Guid.Parse(guid)));
            if (asset == null) throw RpcException.InvalidParams("'" + param + "': no asset with guid " + guid);
            // A prefab must also be a PummelPrefab instance, not merely report the Prefab
            // reflection type.
            if (asset.ReflectionType != type
                || (type == ModReflectionType.Prefab && !(asset is PummelPrefab)))
                throw RpcException.InvalidParams("'" + param + "': '" + asset.name
                                                 + "' is a " + ValueConverter.AssetTypeName(asset)
                                                 + ", expected " + expected);
            // A disabled asset is treated as missing or deleted.
            if (!asset.enabled)
                throw RpcException.InvalidParams("'" + param + "': '" + asset.name
                                                 + "' is missing/deleted");
            return asset;
        }

        /// <summary>
        /// Sets each non-null vector through the ModTransform property setter found by reflection,
        /// so the editor's own setter logic applies; a missing setter is an internal error naming
        /// the property.
        /// </summary>
        private static void ApplyTransform(ModTransform mt, float[][] values)
        {
            for (int i = 0; i < 3; i++)
            {
                if (values[i] == null) continue;
                EditCommon.InvokeSetter(
                    EditCommon.Setter(typeof(ModTransform), s_transformProps[i])
                    ?? throw RpcException.Internal(GameReflection.MissingMessage(typeof(ModTransform), s_transformProps[i])),
                    mt, new Vector3(values[i][0], values[i][1], values[i][2]), "Transform." + s_transformProps[i]);
            }
        }

        /// <summary>
        /// Duplicates through the editor's own command and reports the clones; the result is
        /// undoable via the editor's DuplicateGameObject event.
        /// </summary>
        private static void Duplicate(WriteInvocation inv, EditServices services)
        {
            string guid = inv.ArgsAs<GuidArgs>().Guid;
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, guid, "object");
            var host = new EditHost(ed, target.gameObject);
            // ed.Duplicate takes no target, so Run is asked to select the target first, and the
            // clones are read back from the selection afterwards.
            EditCommon.Run(services, inv, host, selectFirst: true, () =>
            {
                // The editor's duplicate pushes its own undo event; verify it did.
                EditorUndo undo = UndoAccess.CurrentForWrite(ed);
                int lengthBefore = undo.UndoStackLength();
                services.MarkEdit(mod, "duplicate_object");
                ed.Duplicate();
                // The stack must grow by exactly one and the top must be a DuplicateGameObject
                // event; anything else means the editor did not duplicate.
                if (undo.UndoStackLength() != lengthBefore + 1
                    || UndoAccess.TopEventType(undo) != "DuplicateGameObject")
                    throw RpcException.Internal(
                        "the editor did not duplicate the object");
                // The selection after duplicating holds the new objects, copied to an array before
                // any later selection change.
                GameObject[] clones = ed.GetSelectionManager().SelectedObjects.ToArray();
                // A duplicate whose components share guids with existing objects is undone again.
                string collision = FindGuidCollision(ed, clones);
                if (collision != null)
                {
                    // Popping the just-pushed event removes the faulty duplicate, so nothing with
                    // colliding guids stays in the mod.
                    undo.Undo();
                    throw RpcException.Internal("the duplicate shares guids with existing objects ("
                        + collision + "); it was undone. Please report this.");
                }
                return new EditOutcome
                {
                    Changed = true,
                    Then = PostEditWait.None,
                    BuildResult = report =>
                    {
                        var objects = new JArray();
                        foreach (GameObject g in clones)
                        {
                            var mtAfter = g != null ? g.GetComponent<ModTransform>() : null;
                            if (mtAfter != null) objects.Add(EditCommon.ObjectNode(ed, mod, mtAfter));
                        }
                        return EditCommon.WithEditFields(new JObject
                        {
                            ["sourceGuid"] = guid,
                            ["guid"] = objects.Count > 0 ? objects[0]["guid"] : null,
                            ["objects"] = objects,
                        }, ed, report, undoable: true);
                    },
                };
            });
        }

        /// <summary>Checks the ModBehaviour guids of the clones against those of all other
        /// objects (hierarchy, prefabs and deleted objects).
        /// Returns what is wrong (shared with an original, two members of the clone sharing one,
        /// or an empty one), or null if all is well.</summary>
        private static string FindGuidCollision(EditorSystem ed, GameObject[] clones)
        {
            // Collects every ModBehaviour under each clone, including inactive ones, so these can
            // be excluded from the originals.
            var cloneBehaviours = new HashSet<ModBehaviour>();
            foreach (GameObject g in clones)
                if (g != null) cloneBehaviours.UnionWith(g.GetComponentsInChildren<ModBehaviour>(true));
            var originals = new Dictionary<string, ModBehaviour>();
            // Originals come from the hierarchy, the prefabs and the deleted objects, since an
            // undo could bring a deleted object back with its guid.
            var roots = new List<Transform> { ed.m_hierarchyRoot, ed.m_prefabsRoot };
            if (EditorUndo.DeletedRoot != null) roots.Add(EditorUndo.DeletedRoot.transform);
            foreach (Transform root in roots)
            {
                if (root == null) continue;
                foreach (ModBehaviour mb in root.GetComponentsInChildren<ModBehaviour>(true))
                    if (!cloneBehaviours.Contains(mb)) originals[mb.guid.ToString()] = mb;
            }
            var seen = new HashSet<string>();
            string emptyGuid = SerializableGuid.Empty.ToString();
            // A guid is refused if it is empty, owned by an original, or already seen in another
            // clone behaviour; e.g. two clone behaviours both with guid X pass the first time and
            // fail on the second Add.
            foreach (ModBehaviour behaviour in cloneBehaviours)
            {
                string g = behaviour.guid.ToString();
                if (g == emptyGuid) return behaviour.GetType().Name + " on '" + behaviour.name + "' has an empty guid";
                if (originals.ContainsKey(g) || !seen.Add(g))
                    return behaviour.GetType().Name + " on '" + behaviour.name + "' reuses guid " + g;
            }
            return null;
        }

        /// <summary>
        /// Deletes through the editor's own command; the result counts the removed objects and is
        /// undoable via the DeleteGameObject event.
        /// </summary>
        private static void Delete(WriteInvocation inv, EditServices services)
        {
            string guid = inv.ArgsAs<GuidArgs>().Guid;
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, guid, "object");
            // Deleteable is false for the prefab's root object, which is refused before any edit.
            if (!ed.Deleteable(target.gameObject))
                throw RpcException.InvalidParams(
                    "'" + target.name + "' is the prefab's root object and cannot be deleted");
            // Name and count are taken before deletion, since the object is gone when the result
            // is built.
            string removedName = target.name;
            var host = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, host, selectFirst: true, () =>
            {
                // Counted inside the closure, just before deleting, so it reflects the hierarchy
                // at that moment.
                int removed = CountObjects(target.transform);
                // The editor's delete pushes its own undo event; verify it did.
                EditorUndo undo = UndoAccess.CurrentForWrite(ed);
                int lengthBefore = undo.UndoStackLength();
                services.MarkEdit(mod, "delete_object");
                ed.Delete();
                // As with duplicate, exactly one new DeleteGameObject event must be on top of the
                // stack.
                if (undo.UndoStackLength() != lengthBefore + 1
                    || UndoAccess.TopEventType(undo) != "DeleteGameObject")
                    throw RpcException.Internal(
                        "the editor did not delete the object");
                // With no target left, the host has nothing to watch after the delete.
                host.Target = null; // deleted; nothing left to watch
                return new EditOutcome
                {
                    Changed = true,
                    Then = PostEditWait.None,
                    BuildResult = report =>
                        EditCommon.WithEditFields(new JObject
                        {
                            ["guid"] = guid,
                            ["name"] = removedName,
                            ["deleted"] = removed,
                        }, ed, report, undoable: true),
                };
            });
        }

        /// <summary>
        /// Counts ModTransform objects in the subtree, e.g. a root with two children, one of which
        /// hides three children of its own, counts 3.
        /// </summary>
        private static int CountObjects(Transform t)
        {
            int count = t.GetComponent<ModTransform>() != null ? 1 : 0;
            if (EditorAccess.HidesChildren(t)) return count; // hidden children are not counted
            for (int i = 0; i < t.childCount; i++) count += CountObjects(t.GetChild(i));
            return count;
        }

        private static object ParseReparent(ToolContext ctx)
        {
            // ContainsKey separates an explicit null (move to the top level) from a missing
            // parameter, which is refused.
            if (!ctx.Params.ContainsKey("newParentGuid"))
                throw RpcException.InvalidParams(
                    "'newParentGuid' is required (null = top level of the scene / prefab)");
            // siblingIndex is optional here and limited to 0..100000; the real upper limit depends
            // on the new parent and is checked in Reparent.
            long? siblingIndex = ctx.GetLong("siblingIndex", 0, 100000);
            return new ReparentArgs
            {
                Guid = EditCommon.Guid(ctx, "guid"),
                NewParentGuid = EditCommon.Guid(ctx, "newParentGuid", required: false),
                SiblingIndex = siblingIndex is long i ? (int?)i : null,
            };
        }

        private static void Reparent(WriteInvocation inv, EditServices services)
        {
            var a = inv.ArgsAs<ReparentArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, a.Guid, "object");
            Transform newParent = a.NewParentGuid == null
                ? EditContext.CreationRoot(ed)
                : EditContext.RequireEditable(ed, a.NewParentGuid, "parent object").transform;
            // ReparentRules.Check gets the hierarchy through accessors and returns a refusal
            // reason or null; it is run once, before Run.
            string whyRefused = ReparentRules.Check(target.transform, newParent,
                t => t.parent,
                EditorAccess.HidesChildren,
                t => EditContext.IsPrefabRootObject(ed, t),
                t => EditContext.ContextOf(ed, t),
                t => t.name);
            if (whyRefused != null) throw RpcException.InvalidParams(whyRefused);
            // siblingIndex may be between 0 and the new parent's child count, one less when
            // the object stays under the same parent.
            bool sameParent = target.transform.parent == newParent;
            // E.g. a new parent with 4 children allows 0..4 from elsewhere, but only 0..3 when the
            // object is already one of those 4.
            int siblings = newParent.childCount - (sameParent ? 1 : 0);
            if (a.SiblingIndex.HasValue && a.SiblingIndex.Value > siblings)
                throw RpcException.InvalidParams(
                    string.Format("'siblingIndex' must be between 0 and {0} for this parent", siblings));

            var host = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, host, selectFirst: true, () =>
            {
                Transform t = target.transform;
                // No edit is made when the object already has this parent and either no index was
                // requested or it is already at that index.
                bool alreadyThere = t.parent == newParent
                    && (!a.SiblingIndex.HasValue || a.SiblingIndex.Value == t.GetSiblingIndex());
                // Push the editor's own MoveGameObject undo event before moving, so an undo
                // restores parent and position through the native path.
                if (!alreadyThere)
                {
                    services.MarkEdit(mod, "reparent_object");
                    EditorUndo undo = UndoAccess.CurrentForWrite(ed);
                    // The event is pushed before anything moves, so it captures the position the
                    // undo returns to.
                    undo.PushUndoEventToStack(new MoveGameObject(new[] { t.gameObject }));
                    // worldPositionStays true keeps the object's world pose, so its local values
                    // change under the new parent.
                    if (t.parent != newParent) target.SetParent(newParent, worldPositionStays: true);
                    if (a.SiblingIndex.HasValue)
                    {
                        // The object is moved to the end first, then placed at the requested index
                        // among the new siblings.
                        t.SetAsLastSibling();
                        t.SetSiblingIndex(a.SiblingIndex.Value);
                    }
                    // Points the undo's lastGameobjectUndoEvent at the event just pushed.
                    undo.lastGameobjectUndoEvent = undo.GetCurUndoEvent();
                }
                return new EditOutcome
                {
                    Changed = !alreadyThere,
                    Then = PostEditWait.None,
                    BuildResult = report =>
                        EditCommon.WithEditFields(new JObject
                        {
                            ["guid"] = a.Guid,
                            ["parentGuid"] = EditCommon.ParentGuid(ed, t),
                            ["siblingIndex"] = t.GetSiblingIndex(),
                            ["transform"] = EditCommon.TransformJson(mod, t),
                        }, ed, report, report.Changed),
                };
            });
        }

        /// <summary>
        /// Renames and/or (de)activates the object; whether anything changed comes from the host's
        /// snapshot, not from the request.
        /// </summary>
        private static void SetObject(WriteInvocation inv, EditServices services)
        {
            var a = inv.ArgsAs<SetObjectArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, a.Guid, "object");
            var host = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, host, selectFirst: true, () =>
            {
                GameObject go = target.gameObject;
                // Observe is called before the change so SnapshotChanged can compare against the
                // state before it.
                services.Observe();
                if (a.Name != null) go.name = a.Name;
                // SetActive changes activeSelf; activeInHierarchy in the result can stay false if
                // an ancestor is inactive.
                if (a.Active.HasValue) go.SetActive(a.Active.Value);
                bool changed = EditCommon.SnapshotChanged(host);
                services.MarkEditIfChanged(mod, "set_object", changed);
                return new EditOutcome
                {
                    Changed = changed,
                    Then = PostEditWait.AwaitPush,
                    BuildResult = report =>
                        EditCommon.WithEditFields(new JObject
                        {
                            ["guid"] = a.Guid,
                            ["name"] = go.name,
                            ["active"] = go.activeSelf,
                            ["activeInHierarchy"] = go.activeInHierarchy,
                        }, ed, report, EditCommon.Undoable(report)),
                };
            });
        }

        /// <summary>
        /// Sets position, rotation and/or scale, then reports the values the object ended up with
        /// and which of them differ from the request.
        /// </summary>
        private static void SetTransform(WriteInvocation inv, EditServices services)
        {
            var a = inv.ArgsAs<SetTransformArgs>();
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            ModTransform target = EditContext.RequireEditable(ed, a.Guid, "object");
            var host = new EditHost(ed, target.gameObject);
            EditCommon.Run(services, inv, host, selectFirst: true, () =>
            {
                services.Observe();
                ApplyTransform(target, a.Values);
                bool changed = EditCommon.SnapshotChanged(host);
                services.MarkEditIfChanged(mod, "set_transform", changed);
                return new EditOutcome
                {
                    Changed = changed,
                    Then = PostEditWait.AwaitPush,
                    BuildResult = report =>
                    {
                        var converter = new ValueConverter(mod, true);
                        // Read back after the change, so 'applied' shows what the editor kept.
                        var current = new[] { target.position, target.rotation, target.scale };
                        var applied = new JObject();
                        var clamped = new JArray();
                        for (int i = 0; i < 3; i++)
                        {
                            applied[s_transformProps[i]] = converter.Convert(current[i]);
                            // Only requested properties are checked, e.g. asking for scale (0,0,0)
                            // and getting back (0.01,0.01,0.01) lists "scale" as clamped.
                            if (a.Values[i] != null && !Close(current[i], a.Values[i]))
                                clamped.Add(s_transformProps[i]);
                        }
                        return EditCommon.WithEditFields(new JObject
                        {
                            ["guid"] = a.Guid,
                            ["applied"] = applied,
                            ["clamped"] = clamped,
                            ["transform"] = EditCommon.TransformJson(mod, target.transform),
                        }, ed, report, EditCommon.Undoable(report));
                    },
                };
            });
        }

        // The editor may clamp values; reporting which properties differ from the request
        // makes clamping visible.
        private static bool Close(Vector3 v, float[] requested)
        {
            for (int i = 0; i < 3; i++)
            {
                float r = requested[i];
                if (Math.Abs(v[i] - r) > 1e-4f * Math.Max(1f, Math.Abs(r))) return false;
            }
            return true;
        }

        /// <summary>
        /// Undoes up to the requested number of steps, one per Step call, then waits two frames and
        /// reports the undone event types and the final stack length.
        /// </summary>
        private static void Undo(WriteInvocation inv, EditServices services)
        {
            // The parser's output is the step count, already limited to 1..20.
            int steps = (int)inv.Args;
            EditorSystem ed = EditorAccess.RequireEditor();
            EditContext.RequireEditReady(ed);
            PummelMod mod = ed.CurrentMod;
            var host = new EditHost(ed);
            int requested = steps;
            int undone = 0;
            // -1 marks that no undo phase has finished yet; set once the last step has run.
            int lengthAfterLast = -1;
            // the editor may push one extra undo snapshot after an undo; the result waits
            // two frames after the last step and reports such entries.
            int waitUntilFrame = -1;
            // Becomes true on the first undo, after inv.Commit; before that a cancelled call can
            // still fail with nothing changed.
            bool committed = false;
            bool outOfTime = false;
            var events = new JArray();

            // Returns true when the invocation has been completed or failed, false to be called
            // again by the poller.
            bool Step()
            {
                if (!committed && inv.Completion.IsCancelled)
                {
                    inv.Fail(new RpcException("TIMEOUT",
                        "the call timed out before anything was undone; nothing was changed (safe to retry)"));
                    return true;
                }
                // Validated on every call, because the editor state can change between polls; a
                // failure after some steps states how many were undone.
                RpcException invalid = host.Validate();
                if (invalid != null)
                {
                    inv.Fail(undone == 0
                        ? invalid
                        : new RpcException(invalid.Code, string.Format(
                            "{0} step(s) were undone, then: {1}", undone, invalid.Message)));
                    return true;
                }
                EditorUndo undo = UndoAccess.CurrentForWrite(ed);
                // Phase one undoes; once waitUntilFrame is set, later calls only wait and report.
                if (waitUntilFrame < 0)
                {
                    // stop early when the call's time limit is near, so the result can still
                    // be delivered.
                    if (committed && undone < steps
                        && inv.Completion.Remaining < UndoStopMargin)
                    {
                        outOfTime = true;
                        steps = undone;
                    }
                    if (undone < steps && undo.UndoStackLength() > 0)
                    {
                        // Commit happens right before the first undo, giving the rest of the call
                        // the UndoStartBudget.
                        if (!committed) { inv.Commit(UndoStartBudget); committed = true; }
                        string before = UndoAccess.TopEventType(undo);
                        int lengthBefore = undo.UndoStackLength();
                        services.MarkEdit(mod, "undo");
                        undo.Undo();
                        // A step counts only if the stack shrank; if not, steps is set to undone
                        // so the loop stops instead of retrying.
                        if (undo.UndoStackLength() < lengthBefore) { undone++; events.Add(before); }
                        else steps = undone; // the stack did not shrink: stop
                        // More to undo: return and do the next step on the next poll.
                        if (undone < steps && undo.UndoStackLength() > 0) return false;
                    }
                    // The stack length is recorded right after the last undo so later extra
                    // entries can be counted against it.
                    lengthAfterLast = undo.UndoStackLength();
                    waitUntilFrame = Time.frameCount + 2;
                    return false;
                }
                // With nothing undone there is nothing to wait for, so the result is reported at
                // once.
                if (Time.frameCount < waitUntilFrame && undone > 0) return false;
                int stack = undo.UndoStackLength();
                var result = new JObject { ["undone"] = undone, ["events"] = events, ["undoStackLength"] = stack };
                // E.g. length 5 after the last undo and 6 two frames later reports one extra undo
                // entry.
                if (undone > 0 && stack > lengthAfterLast)
                {
                    result["extraUndoEntries"] = stack - lengthAfterLast;
                    result["note"] = "the editor pushed a new undo snapshot after the undo "
                        + "(it re-baselines before Unity destroys removed components); this is editor behaviour";
                }
                // With nothing undone the extra-entry note is never set, so this note stands
                // alone.
                if (undone == 0) result["note"] = "nothing to undo";
                if (outOfTime)
                {
                    string why = string.Format(
                        "stopped after {0} of {1} steps because the call's time limit was reached; call undo again for the rest",
                        undone, requested);
                    // The time-limit note is appended to any earlier note rather than replacing
                    // it.
                    result["note"] = result["note"] != null ? (string)result["note"] + "; " + why : why;
                }
                inv.Complete(result);
                return true;
            }

            bool Poll()
            {
                // Any exception in a polled step fails the invocation and ends polling.
                try { return Step(); }
                catch (Exception ex) { inv.Fail(ex); return true; }
            }

            // The first Step runs at once; only if it is not finished is Poll added to the poller.
            if (!Step()) services.Poller.Add(Poll);
        }
    }
}
