/*
 * Captures the editor, its current mod and its open prefab at construction, plus an optional
 * target object, so that later work can confirm nothing changed in between. Validate checks, in
 * order, that the same editor is open, the same mod is loaded and not loading, the editor is in
 * its default state, the same prefab is open, and the target is alive and editable; it returns the
 * first failure as an RpcException, or null. The remaining members forward to the editor's
 * selection manager and UndoAccess for the current undo baseline.
 */
using PummelPartyMcp.Core;
using UnityEngine;

namespace PummelPartyMcp.Game
{
    // Snapshot of the editing context (editor, mod, open prefab, target object). Validate() reports when any of them changed
    // or the target left the editing context. Liveness follows Unity's native-null pattern, since destroying the native
    // object leaves the managed wrapper alive.
    internal sealed class EditHost : IEditHost
    {
        private readonly EditorSystem m_ed;
        private readonly PummelMod m_mod;
        private readonly PummelPrefab m_prefab;
        /// <summary>
        /// Public and writable, so it can be set after construction; Validate reads it at call
        /// time.
        /// </summary>
        public GameObject Target;

        public EditHost(EditorSystem ed, GameObject target = null)
        {
            m_ed = ed;
            m_mod = ed.CurrentMod;
            m_prefab = ed.CurrentPrefab;
            Target = target;
        }

        public EditorSystem Editor => m_ed;
        public PummelMod Mod => m_mod;

        public RpcException Validate()
        {
            EditorSystem ed = EditorAccess.EditorOrNull();
            // Reference identity: a reopened editor counts as a different editor even if it looks
            // equal.
            if (ed == null || !ReferenceEquals(ed, m_ed))
                return new RpcException("EDITOR_NOT_OPEN", "the mod editor was closed");
            if (ed.CurrentMod != m_mod || m_mod == null)
                return new RpcException("INVALID_STATE", "the open mod changed (closed, switched or reloaded)");
            if (ed.IsLoading || !m_mod.IsLoaded)
                return new RpcException("BUSY_LOADING", "the editor started loading a mod");
            // Edit mode is taken to be the default EditorState value; any other state fails.
            if (ed.State != default(EditorState))
                return new RpcException("INVALID_STATE", $"the editor left edit mode (state {ed.State})");
            if (ed.CurrentPrefab != m_prefab)
                return new RpcException("INVALID_STATE", "the editing context changed (a prefab was opened or closed)");
            // ReferenceEquals tells "no target given" apart from "target destroyed", which Unity's
            // overloaded == would treat alike.
            if (!ReferenceEquals(Target, null))
            {
                if (Target == null)
                    return new RpcException("NOT_FOUND", "the object was destroyed");
                if (!EditContext.IsEditable(ed, Target.transform))
                    return new RpcException("NOT_FOUND", "the object was deleted or moved out of the editing context");
            }
            return null;
        }

        public bool TargetIsSoleSelection()
        {
            var sel = m_ed.GetSelectionManager();
            // True only when exactly one object is selected and it is the target.
            return sel.GetSelectedObjectCount() == 1 && sel.GetFirstSelected() == Target;
        }

        public void SelectTarget() => m_ed.GetSelectionManager().SetSelectedObject(Target);

        /// <summary>
        /// Each undo helper looks up the current undo state through CurrentForWrite on every call
        /// rather than caching it.
        /// </summary>
        public bool BaselineCoversTarget() => UndoAccess.BaselineCovers(UndoAccess.CurrentForWrite(m_ed), Target);

        public object BaselineToken() => UndoAccess.BaselineToken(UndoAccess.CurrentForWrite(m_ed));

        public bool MouseHeld() => UndoAccess.MouseHeld();

        public int UndoStackLength() => UndoAccess.CurrentForWrite(m_ed).UndoStackLength();

        public byte[] BaselineData() => UndoAccess.CurrentForWrite(m_ed).lastGameobjectUndoEvent.data;
    }
}
