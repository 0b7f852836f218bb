using System;
using System.IO;
using System.Reflection;
using PummelPartyMcp.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PummelPartyMcp.Game
{
    /// Single point of contact with the mod editor: editor and mod lookups, undo state, the two scene roots
    /// and guid searches live here.
    internal static class EditorAccess
    {
        // -------------------------------------------------------- session

        /// Null when no editor is open; a destroyed instance counts as absent.
        public static EditorSystem EditorOrNull()
        {
            EditorSystem ed = EditorSystem.Instance;
            // Unity's == reports a destroyed instance as null; returning a real null keeps plain
            // C# null checks and ?. from seeing that destroyed object.
            return ed == null ? null : ed;
        }

        /// <summary>
        /// Throws EDITOR_NOT_OPEN instead of returning null, so callers can use the result
        /// directly.
        /// </summary>
        public static EditorSystem RequireEditor()
        {
            EditorSystem ed = EditorOrNull();
            if (ed == null) throw new RpcException("EDITOR_NOT_OPEN", "the mod editor is not open");
            return ed;
        }

        /// Loaded-and-idle mod or throw the matching RpcException. A mod can be open while it has not
        /// finished loading.
        public static PummelMod RequireLoadedMod(EditorSystem ed)
        {
            // Checked before CurrentMod, so a load in progress reports BUSY_LOADING even while
            // CurrentMod is still null.
            if (ed.IsLoading) throw new RpcException("BUSY_LOADING", "the editor is loading a mod");
            PummelMod mod = ed.CurrentMod;
            if (mod == null) throw new RpcException("NO_MOD_OPEN", "no mod is open in the editor");
            // A mod that is open but not yet loaded is reported as busy, not missing.
            if (!mod.IsLoaded) throw new RpcException("BUSY_LOADING", "the open mod has not finished loading");
            return mod;
        }

        /// Mod name read from the mod's private metadata field; null when unreadable.
        public static string ModName(PummelMod mod)
        {
            // FindField returns null on a missing member after one warning, so a renamed field
            // gives a null name instead of an exception.
            FieldInfo f = GameReflection.FindField(typeof(PummelMod), "m_metaData");
            ModMetaData md = f == null ? null : f.GetValue(mod) as ModMetaData;
            return md == null ? null : md.Name;
        }

        /// Leaf of m_modRootDirectory = the mod's folder name.
        public static string ModFolderName(PummelMod mod)
        {
            string root = mod.m_modRootDirectory;
            // Trailing separators are trimmed first, otherwise the leaf would be empty:
            // "Mods/Foo/" gives "Foo".
            return string.IsNullOrEmpty(root) ? null : Path.GetFileName(root.TrimEnd('\\', '/'));
        }

        // -------------------------------------------------------- undo

        /// Own editor's undo stack — the open prefab's manager when a prefab is open, else the heirarchy
        /// stack. Null = unreadable.
        public static bool? IsDirty(EditorSystem ed)
        {
            try
            {
                // RequireField throws RpcException for a missing member; the catch below turns
                // that into null (unreadable).
                object current = GameReflection.RequireField(typeof(EditorSystem), "m_currentPrefab").GetValue(ed);
                EditorUndo undo;
                if (current != null)
                {
                    System.Collections.IDictionary lists = GameReflection.RequireField(typeof(EditorSystem), "m_undoManagerList").GetValue(ed)
                        as System.Collections.IDictionary;
                    undo = lists != null && lists.Contains(current) ? lists[current] as EditorUndo : null;
                    if (undo == null) return false;                // fresh prefab: no manager yet
                }
                else
                {
                    undo = GameReflection.RequireField(typeof(EditorSystem), "m_heirarchyUndoManager").GetValue(ed) as EditorUndo;
                }
                // A manager that is absent or of another type leaves the state unreadable.
                return undo == null ? (bool?)null : undo.IsModDirty();
            }
            catch (RpcException)
            {
                return null;
            }
        }

        public static int? UndoStackLength(EditorSystem ed)
        {
            try
            {
                object current = GameReflection.RequireField(typeof(EditorSystem), "m_currentPrefab").GetValue(ed);
                if (current != null)
                {
                    System.Collections.IDictionary lists = GameReflection.RequireField(typeof(EditorSystem), "m_undoManagerList").GetValue(ed)
                        as System.Collections.IDictionary;
                    // A prefab with no manager yet counts as an empty stack, which matches IsDirty
                    // returning false for it.
                    if (lists == null || !lists.Contains(current)) return 0;
                    EditorUndo u = lists[current] as EditorUndo;
                    return u == null ? (int?)null : u.UndoStackLength();
                }
                EditorUndo heirarchy = GameReflection.RequireField(typeof(EditorSystem), "m_heirarchyUndoManager").GetValue(ed) as EditorUndo;
                return heirarchy == null ? (int?)null : heirarchy.UndoStackLength();
            }
            catch (RpcException)
            {
                return null;
            }
        }

        // -------------------------------------------------------- tree

        /// The root this editor works on: prefab prototypes live under m_prefabsRoot, everything else under
        /// m_hierarchyRoot.
        public static Transform ContextRoot(EditorSystem ed)
        {
            return ed.CurrentPrefab != null ? ed.m_prefabsRoot : ed.m_hierarchyRoot;
        }

        /// The other root.
        public static Transform OtherRoot(EditorSystem ed)
        {
            return ed.CurrentPrefab != null ? ed.m_hierarchyRoot : ed.m_prefabsRoot;
        }

        public static string GuidOf(ModBehaviour behaviour)
        {
            return behaviour.guid.ToString();
        }

        /// True when the editor hides this object's children; searches do not descend into them.
        public static bool HidesChildren(Transform t)
        {
            return EditorSystem.ShouldHideChildGameObjects(t);
        }

        /// Parses a GUID parameter into the canonical form used for lookups.
        public static string NormalizeGuid(string text, string paramName)
        {
            Guid g;
            if (!Guid.TryParse(text, out g)) throw RpcException.InvalidParams("'" + paramName + "' is not a valid GUID");
            // Guid.ToString() gives lowercase hyphenated digits without braces, the same form
            // GuidOf produces, so inputs written differently still match.
            return g.ToString();
        }

        public static ModTransform FindByGuid(EditorSystem ed, string normalizedGuid, out Transform foundUnderRoot)
        {
            // The current context's root is searched first, so a guid present under both roots
            // resolves to the object in the context being edited.
            Transform[] roots = new Transform[] { ContextRoot(ed), OtherRoot(ed) };
            for (int r = 0; r < roots.Length; r++)
            {
                Transform root = roots[r];
                if (root == null) continue;
                ModTransform mt = FindUnder(root, normalizedGuid);
                if (mt != null) { foundUnderRoot = root; return mt; }
            }
            foundUnderRoot = null;
            return null;
        }

        private static ModTransform FindUnder(Transform root, string guid)
        {
            // Depth-first in Unity child order: with equal guids the first one found wins.
            System.Collections.Generic.Stack<Transform> stack = new System.Collections.Generic.Stack<Transform>();
            // Children are pushed in reverse so that pops come out in Unity child order.
            for (int i = root.childCount - 1; i >= 0; i--) stack.Push(root.GetChild(i));
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                ModTransform mt = t.GetComponent<ModTransform>();
                if (mt != null && GuidOf(mt) == guid) return mt;
                // The object itself has already been matched; only its children are skipped.
                if (HidesChildren(t)) continue;
                for (int i = t.childCount - 1; i >= 0; i--) stack.Push(t.GetChild(i));
            }
            return null;
        }

        /// Slash-joined names from below `root` down to `t`.
        public static string PathOf(Transform t, Transform root)
        {
            System.Collections.Generic.List<string> segments = new System.Collections.Generic.List<string>();
            // The walk stops before root, so root's own name is left out: for root/A/B the result
            // is "A/B". If root is not an ancestor, the walk runs to the top of the scene.
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent) segments.Add(cur.name);
            segments.Reverse();
            return string.Join("/", segments.ToArray());
        }

        /// Only components whose type the mod reflection system knows.
        public static System.Collections.Generic.List<ModBehaviour> ModComponents(GameObject go)
        {
            System.Collections.Generic.List<ModBehaviour> list = new System.Collections.Generic.List<ModBehaviour>();
            foreach (ModBehaviour c in go.GetComponents<ModBehaviour>())
            {
                // Destroyed components compare equal to null under Unity's == and are skipped.
                if (c == null) continue;
                if (ModReflectionSystem.GetType(c.GetType()) != null) list.Add(c);
            }
            return list;
        }
    }
}
