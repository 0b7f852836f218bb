using PummelPartyMcp.Core;
using System.Linq;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // The namespace of a mod's editing session: EditorSystem.m_hierarchyRoot holds scene objects, and the current
    // prefab's root holds prefab content. At most one prefab is open at a time. Creation must target the prefab's
    // root, otherwise the new object would be saved into the scene.
    internal static class EditContext
    {
        // Where new objects are parented: the open prefab's root, else the scene hierarchy root.
        public static Transform CreationRoot(EditorSystem ed)
        {
            PummelPrefab prefab = ed.CurrentPrefab;
            if (prefab == null) return ed.m_hierarchyRoot;
            GameObject prefabObject = prefab.PrefabObject;
            // An open prefab without an object gives null, and callers then treat nothing as
            // editable.
            return prefabObject != null ? prefabObject.transform : null;
        }

        // True if t lies in the current editing context and nothing on the way up hides the subtree from
        // inspection.
        public static bool IsEditable(EditorSystem ed, Transform t)
        {
                if (t == null) return false;
                Transform ctxRoot = CreationRoot(ed);
                if (ctxRoot == null) return false;
                // The open prefab's own object is its editing context itself.
                if (ed.CurrentPrefab != null && t == ctxRoot) return true;
                // Starts at the parent, so m_hierarchyRoot itself is never editable. HidesChildren
                // on the root itself does not block, since the root check runs first.
                for (Transform cur = t.parent; cur != null; cur = cur.parent)
                {
                        if (cur == ctxRoot) return true;
                        if (EditorAccess.HidesChildren(cur)) return false;
                }
                return false;
        }

        // Which root t belongs to: m_hierarchyRoot or the open prefab's root, else null.
        public static Transform ContextOf(EditorSystem ed, Transform t)
        {
                // Starts at t itself, unlike IsEditable, so a root maps to itself.
                for (Transform cur = t; cur != null; cur = cur.parent)
                {
                        if (cur == ed.m_hierarchyRoot) return cur;
                        // Prefab roots are direct children of m_prefabsRoot that carry ModPrefab.
                        if (cur.parent == ed.m_prefabsRoot && cur.GetComponent<ModPrefab>() != null) return cur;
                }
                return null;
        }

        // True if t is a prefab asset root living directly under m_prefabsRoot.
        public static bool IsPrefabRootObject(EditorSystem ed, Transform t)
            => t != null && t.GetComponent<ModPrefab>() != null && t.parent == ed.m_prefabsRoot;

        // Shared gate for GameObject writes (transform/name/delete/component set): the object exists and is in the editable context.
        // Re-resolves the object first, otherwise an earlier tool call deleting it would not surface here.
        public static ModTransform RequireEditable(EditorSystem ed, string guid, string what = "object")
        {
                ModTransform t = EditorAccess.FindByGuid(ed, guid, out Transform root);
                if (t == null) throw RpcException.NotFound($"no {what} with guid {guid}");
                if (!IsEditable(ed, t.transform))
                {
                        PummelPrefab prefabCtx = ed.CurrentPrefab;
                        Transform owner = ContextOf(ed, t.transform);
                        // A scene object while a prefab is open gets its own message, because
                        // closing the prefab is enough to edit it.
                        if (prefabCtx != null && owner == ed.m_hierarchyRoot)
                                throw new RpcException("INVALID_STATE",
                                        $"'{t.name}' is a scene object, but the prefab '{prefabCtx.name}' is being edited; call close_prefab first (or use Return to Hierarchy in the editor)");
                        // The target prefab's name is preferred over the root object's name.
                        string ownerName = owner?.GetComponent<ModPrefab>()?.targetPrefab?.name ?? owner?.name;
                        throw new RpcException("INVALID_STATE", ownerName != null
                                ? $"'{t.name}' belongs to the prefab '{ownerName}'; open that prefab in the editor to edit it"
                                : $"'{t.name}' is not in the current editing context");
                }
                return t;
        }

        public static void RequireEditReady(EditorSystem ed)
        {
                // Checks run in this order: pending lifecycle, then an open dialog, then unapplied
                // import settings on the selected asset.
                PummelPartyMcp.Tools.ModTools.RefuseIfLifecyclePendingPublic();
                EditorPopup popup = EditorPopupManager.CurrentPopup;
                if (popup != null) throw new RpcException("INVALID_STATE", $"an editor dialog is open ('{popup.GetTitle()}'); close it first");
                var sel = ed.GetSelectionManager();
                if (sel.IsAnAssetSelected() && sel.IsSelectedAssetDirty())
                        throw new RpcException("INVALID_STATE", $"the selected asset '{sel.GetSelectedAsset().name}' has unapplied import settings; apply or revert them in the inspector first");
        }
    }
}
