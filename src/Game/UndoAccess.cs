/*
 * Reads the editor's undo managers through private fields found by reflection and summarises each
 * undo stack as its depth and top event. Fill builds an UndoSignature from the hierarchy manager
 * plus one entry per prefab manager. The baseline helpers inspect the last recorded GameObject
 * undo event. Snapshot and SameBytes serialise a transform and compare the results byte for byte.
 * Each FieldInfo is looked up on first use and then reused.
 */
using System.Collections;
using System.IO;
using System.Reflection;
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // The undo evidence can only be read through reflection.
    internal static class UndoAccess
    {
        /// <summary>
        /// These are null until the matching property below first runs; later calls reuse the
        /// stored FieldInfo.
        /// </summary>
        static FieldInfo s_hierarchyField, s_managerListField, s_stackField;

        static FieldInfo HierarchyField => s_hierarchyField ?? (s_hierarchyField = GameReflection.RequireField(typeof(EditorSystem), "m_heirarchyUndoManager"));
        static FieldInfo ManagerListField => s_managerListField ?? (s_managerListField = GameReflection.RequireField(typeof(EditorSystem), "m_undoManagerList"));
        static FieldInfo StackField => s_stackField ?? (s_stackField = GameReflection.RequireField(typeof(EditorUndo), "m_undoEventStack"));

        public static EditorUndo HierarchyManager(EditorSystem ed)
        {
            return HierarchyField.GetValue(ed) as EditorUndo;
        }

        public static IDictionary PrefabManagers(EditorSystem ed)
        {
            return ManagerListField.GetValue(ed) as IDictionary;
        }

        public static UndoStackState StackState(EditorUndo undo)
        {
            if (undo == null) { return default(UndoStackState); }
            // A field value that is not a Stack<BaseUndoEvent> becomes null here and is reported
            // as an empty stack.
            var stack = StackField.GetValue(undo) as System.Collections.Generic.Stack<BaseUndoEvent>;
            if (stack == null || stack.Count == 0) { return new UndoStackState(0, null); }
            // Peek reads the most recent event without popping it, so taking a signature leaves
            // the undo history unchanged.
            return new UndoStackState(stack.Count, stack.Peek());
        }

        public static string TopEventType(EditorUndo undo)
        {
            // This is null when the manager is null or its stack is empty.
            return StackState(undo).Top?.GetType().Name;
        }

        public static UndoSignature Signature(EditorSystem ed)
        {
            var sig = new UndoSignature();
            // A failed fill gives null rather than a half-filled signature.
            return Fill(ed, sig) ? sig : null;
        }

        public static bool Fill(EditorSystem ed, UndoSignature sig)
        {
            // Entries from an earlier use of the same signature are dropped first; if reading
            // later throws, the partial contents stay and the result is false.
            sig.Clear();
            try
            {
                sig.Hierarchy = StackState(HierarchyManager(ed));
                var prefabs = PrefabManagers(ed);
                if (prefabs != null && prefabs.Count > 0)
                {
                    foreach (DictionaryEntry e in prefabs)
                    {
                        // Entries with a null key are skipped. A value that is not an EditorUndo
                        // reads as null, which gives the default stack state.
                        if (e.Key != null) { sig.Prefabs[e.Key] = StackState(e.Value as EditorUndo); }
                    }
                }
                return true;
            }
            catch (RpcException) { return false; }
        }

        public static EditorUndo CurrentForWrite(EditorSystem ed)
        {
            // Unlike the reflected readers above, this goes through the editor's public accessor.
            return ed.GetUndoManager();
        }

        // The baseline snapshot only applies when it covers exactly the target.
        public static bool BaselineCovers(EditorUndo undo, GameObject go)
        {
            // A baseline recorded for [go] covers go; one recorded for [go, other], for another
            // object, or with no objects does not.
            var objs = undo != null ? undo.lastGameobjectUndoEvent.objects : null;
            return objs != null && objs.Length == 1 && objs[0] == go && go != null;
        }

        // The token of the current baseline, which the caller can keep as a stale-baseline witness.
        public static object BaselineToken(EditorUndo undo)
        {
            return undo == null ? null : undo.lastGameobjectUndoEvent.data;
        }

        public static byte[] Snapshot(GameObject go)
        {
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // The serialised bytes are only compared with other snapshots by SameBytes.
                ModHierarchySerializer.SaveTransform(bw, go.transform, false, true);
                // The writer is flushed so any buffered bytes reach the stream before ToArray
                // copies it.
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static bool SameBytes(byte[] a, byte[] b)
        {
            // A null on either side counts as different, even when both are null.
            if (a == null || b == null || a.Length != b.Length) { return false; }
            for (var i = 0; i < a.Length; i++) { if (a[i] != b[i]) { return false; } }
            return true;
        }

        // The drag baseline spans the whole press-to-release drag, so mid-drag state is never
        // an undo target.
        public static bool MouseHeld()
        {
            // Button 0 is the primary mouse button, and this is true for every frame while it is
            // held.
            return Input.GetMouseButton(0);
        }
    }
}
