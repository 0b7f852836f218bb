/*
 * Registers the read-only get_hierarchy tool, which returns the editor's object tree as JSON.
 * Parameters are parsed in the handler, and the walk itself runs through ctx.OnMainThread because
 * it touches Unity objects. GetHierarchy starts either at the object matching a guid or at a
 * synthetic root for the scene or the open prefab. It then recurses through Node and Children,
 * which share one WalkState that counts emitted nodes, caps them at MaxNodes and stops at the
 * requested depth. NodeFor gives other tools the same node shape, using a fresh state of its own.
 */
using Newtonsoft.Json.Linq;
using PummelPartyMcp.Core;
using PummelPartyMcp.Game;
using UnityEngine;

namespace PummelPartyMcp.Tools
{
    internal static class HierarchyTools
    {
        /// <summary>
        /// This cap applies to a whole walk. Once it is reached, later qualifying children are
        /// still counted but are no longer emitted, and Truncated is set.
        /// </summary>
        public const int MaxNodes = 10000;
        public const int MaxDepthLimit = 64;

        public static void Register(ToolRegistry registry)
        {
            registry.Register(ToolDefinition.Read("get_hierarchy", ctx =>
            {
                string rootGuid = ctx.GetString("rootGuid", false);
                if (rootGuid != null) rootGuid = EditorAccess.NormalizeGuid(rootGuid, "rootGuid");
                // A maxDepth of 0 makes the first node reached depth-limited, so its children are
                // counted but not listed.
                int maxDepth = ctx.GetInt("maxDepth", MaxDepthLimit, 0, MaxDepthLimit);
                bool includeInactive = ctx.GetBool("includeInactive", true);
                return ctx.OnMainThread(() => GetHierarchy(rootGuid, maxDepth, includeInactive));
            }));
        }

        private static JObject GetHierarchy(string rootGuid, int maxDepth, bool includeInactive)
        {
            EditorSystem ed = EditorAccess.RequireEditor();
            EditorAccess.RequireLoadedMod(ed);
            var state = new WalkState { IncludeInactive = includeInactive, MaxDepth = maxDepth };
            if (rootGuid != null)
            {
                Transform unused;
                // Only the ModTransform is needed, so the out transform is ignored.
                ModTransform root = EditorAccess.FindByGuid(ed, rootGuid, out unused);
                if (root == null) throw RpcException.NotFound("no object with guid " + rootGuid);
                // For a subtree request, truncated and nodeCount are attached directly to the root
                // object's own node.
                JObject subtree = Node(root.transform, root, 0, state);
                subtree["truncated"] = state.Truncated;
                subtree["nodeCount"] = state.Nodes;
                MarkPlayMode(ed, subtree);
                return subtree;
            }
            // whole document: the open prefab's object, or the live scene content
            Transform context = EditorAccess.ContextRoot(ed);
            if (context == null) throw RpcException.Internal("editor hierarchy root is missing");
            PummelPrefab prefab = ed.CurrentPrefab;
            JArray children;
            int count;
            // In the scene case the context root's children are listed at depth 0. The synthetic
            // root is not counted in Nodes and does not use up a depth level.
            if (prefab == null)
            {
                children = Children(context, 0, state, out count);
            }
            else
            {
                GameObject prefabObject = prefab.PrefabObject;
                if (prefabObject == null)
                    throw RpcException.Internal("the open prefab '" + prefab.name + "' has no object");
                Transform t = prefabObject.transform;
                ModTransform mt = t.GetComponent<ModTransform>();
                children = new JArray();
                count = 0;
                // In the prefab case only the prefab's own object is listed, as the single child.
                // It is listed only if it has a ModTransform and is active or inactive objects
                // were requested. Otherwise the list is empty and childCount is 0.
                if (mt != null && (includeInactive || prefabObject.activeSelf))
                {
                    count = 1;
                    children.Add(Node(t, mt, 0, state));
                }
            }
            // The synthetic root has a null guid and an empty component list, so it has the same
            // shape as a real node.
            var result = new JObject
            {
                ["guid"] = null,
                ["name"] = context.name,
                ["context"] = prefab == null ? "scene" : "prefab",
                ["prefab"] = prefab == null ? null : new JObject
                {
                    ["name"] = prefab.name,
                    ["guid"] = prefab.guid.ToString()
                },
                ["active"] = context.gameObject.activeSelf,
                ["components"] = new JArray(),
                ["childCount"] = count,
                ["children"] = children,
                ["truncated"] = state.Truncated,
                ["nodeCount"] = state.Nodes
            };
            MarkPlayMode(ed, result);
            return result;
        }

        // the hierarchy shown is always the edit-time document (the editor hides it while
        // a playtest runs); say so rather than let callers trust the running game's objects
        private static void MarkPlayMode(EditorSystem ed, JObject result)
        {
            // Any editor state other than EditMode is flagged.
            if (ed.State != EditorState.EditMode)
            {
                result["playMode"] = true;
                result["playModeNote"] = "a playtest is running: this is the edit-time scene (unchanged, hidden while playing), not the running copy";
            }
        }

        /// <summary>One object-tree node (active + component list + children), for tool results.</summary>
        internal static JObject NodeFor(ModTransform mt, int maxDepth = MaxDepthLimit)
        {
            // A fresh state keeps this call's node count separate from other walks. Inactive
            // objects are always included, and the MaxNodes cap still applies through Children.
            var state = new WalkState { IncludeInactive = true, MaxDepth = maxDepth };
            return Node(mt.transform, mt, 0, state);
        }

        private static JObject Node(Transform t, ModTransform mt, int depth, WalkState state)
        {
            // The root of a walk is counted here without a cap check. Children checks the cap
            // before emitting each child, so a walk emits at most MaxNodes nodes.
            state.Nodes++;
            var components = new JArray();
            // the transform itself is omitted from the node's component list
            foreach (ModBehaviour mb in EditorAccess.ModComponents(t.gameObject))
            {
                if (mb is ModTransform) continue;
                // The name registered with the reflection system is preferred, and the CLR type
                // name is used when the type is not registered.
                var cls = ModReflectionSystem.GetType(mb.GetType());
                components.Add(cls?.name ?? mb.GetType().Name);
            }
            var node = new JObject
            {
                ["guid"] = EditorAccess.GuidOf(mt),
                ["name"] = t.name,
                ["active"] = t.gameObject.activeSelf,
                ["components"] = components
            };
            // objects whose children the editor hides report them as hidden rather than empty
            if (EditorAccess.HidesChildren(t))
            {
                // childCount is reported as 0 here. childrenHidden is added only when real
                // children exist, which separates this case from a true leaf.
                node["childCount"] = 0;
                if (t.childCount > 0) node["childrenHidden"] = true;
                node["children"] = new JArray();
                return node;
            }
            // For example, with maxDepth 1 the nodes at depth 1 stop here. They report how many
            // qualifying children they have, and children is null rather than an empty array.
            if (depth >= state.MaxDepth)
            {
                node["childCount"] = CountChildren(t, state);
                node["children"] = null;
                node["depthLimited"] = true;
                return node;
            }
            JArray kids = Children(t, depth + 1, state, out int count);
            node["childCount"] = count;
            node["children"] = kids;
            return node;
        }

        /// <summary>
        /// The ModTransform children, skipping inactive ones unless IncludeInactive is set.
        /// </summary>
        private static JArray Children(Transform parent, int depth, WalkState state, out int count)
        {
            var arr = new JArray();
            count = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                ModTransform mt = child.GetComponent<ModTransform>();
                // Children without a ModTransform are skipped entirely and are not counted.
                if (mt == null) continue;
                if (!state.IncludeInactive && !child.gameObject.activeSelf) continue;
                count++;
                // count is increased before the cap check, so childCount still includes children
                // dropped because of truncation.
                if (state.Nodes >= MaxNodes) { state.Truncated = true; continue; }
                arr.Add(Node(child, mt, depth, state));
            }
            return arr;
        }

        /// <summary>
        /// Uses the same filter as Children but builds no nodes and leaves Nodes unchanged.
        /// </summary>
        private static int CountChildren(Transform parent, WalkState state)
        {
            int count = 0;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.GetComponent<ModTransform>() == null) continue;
                if (!state.IncludeInactive && !child.gameObject.activeSelf) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Mutable state shared by every Node and Children call in one walk.
        /// </summary>
        private sealed class WalkState
        {
            public int Nodes;
            public bool Truncated;
            public bool IncludeInactive;
            public int MaxDepth;
        }
    }
}
