// Stand-in for the game's Mod Editor (Assembly-CSharp): the editor's undo stacks and their events.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>One undo manager: the scene's, or one per open prefab.</summary>
public partial class EditorUndo
{
    /// <summary>Deleted objects wait here (inactive) so that an undo can bring them back.</summary>
    public static GameObject DeletedRoot;

    private Stack<BaseUndoEvent> m_undoEventStack = new Stack<BaseUndoEvent>();

    /// <summary>The snapshot of the selection as it was last recorded; pushed when the selection changes in place.</summary>
    public GameObjectUndoEvent lastGameobjectUndoEvent = new GameObjectUndoEvent(new GameObject[0], new byte[0]);

    private bool m_selectionChanged;
    private int m_savedCount;
    private BaseUndoEvent m_savedTop;

    private readonly EditorSelectionManager m_selection;

    public EditorUndo(EditorSelectionManager selection)
    {
        m_selection = selection;
    }

    public int UndoStackLength()
    {
        return m_undoEventStack.Count;
    }

    public void PushUndoEventToStack(BaseUndoEvent undoEvent)
    {
        m_undoEventStack.Push(undoEvent);
    }

    /// <summary>Takes back the newest event, then re-baselines on the selection.</summary>
    public void Undo()
    {
        if (m_undoEventStack.Count == 0)
        {
            return;
        }
        m_undoEventStack.Pop().Undo();
        lastGameobjectUndoEvent = GetCurUndoEvent();
    }

    /// <summary>A new snapshot of the selected objects (a new byte array every time).</summary>
    public GameObjectUndoEvent GetCurUndoEvent()
    {
        GameObject[] objects = m_selection.SelectedObjects.ToArray();
        return new GameObjectUndoEvent(objects, GameObjectUndoEvent.Capture(objects));
    }

    public bool IsModDirty()
    {
        return m_undoEventStack.Count != m_savedCount
            || (m_undoEventStack.Count > 0 && m_undoEventStack.Peek() != m_savedTop);
    }

    /// <summary>Called by the editor when the mod is saved: the current stack is the clean state.</summary>
    public void MarkSaved()
    {
        m_savedCount = m_undoEventStack.Count;
        m_savedTop = m_undoEventStack.Count > 0 ? m_undoEventStack.Peek() : null;
    }

    /// <summary>The selection changed: the editor's next frame takes a fresh snapshot of it.</summary>
    public void OnSelectionChanged()
    {
        m_selectionChanged = true;
    }

    /// <summary>
    /// Once a frame: a new selection gets a fresh snapshot; otherwise, when the selected objects no
    /// longer match the last snapshot, the snapshot becomes an undo step and the current state the new snapshot.
    /// </summary>
    public void CheckForChanges()
    {
        if (m_selectionChanged)
        {
            m_selectionChanged = false;
            lastGameobjectUndoEvent = GetCurUndoEvent();
            return;
        }
        GameObjectUndoEvent last = lastGameobjectUndoEvent;
        GameObject[] objects = m_selection.SelectedObjects.ToArray();
        if (objects.Length == 0 || !SameObjects(objects, last.objects))
        {
            return;
        }
        foreach (GameObject go in objects)
        {
            if (go == null)
            {
                return;
            }
        }
        byte[] now = GameObjectUndoEvent.Capture(objects);
        if (SameBytes(now, last.data))
        {
            return;
        }
        PushUndoEventToStack(last);
        lastGameobjectUndoEvent = new GameObjectUndoEvent(objects, now);
    }

    private static bool SameObjects(GameObject[] a, GameObject[] b)
    {
        if (b == null || a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (!ReferenceEquals(a[i], b[i]))
            {
                return false;
            }
        }
        return true;
    }

    private static bool SameBytes(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }
}

public abstract partial class BaseUndoEvent
{
    public abstract void Undo();
}

/// <summary>A snapshot of objects: their serialised bytes plus the state needed to put them back.</summary>
public partial class GameObjectUndoEvent : BaseUndoEvent
{
    public GameObject[] objects;
    public byte[] data;

    private readonly List<ObjectState> m_states = new List<ObjectState>();

    public GameObjectUndoEvent(GameObject[] objects, byte[] data)
    {
        this.objects = objects;
        this.data = data;
        foreach (GameObject go in objects)
        {
            if (go != null)
            {
                m_states.Add(new ObjectState(go));
            }
        }
    }

    public static byte[] Capture(GameObject[] objects)
    {
        using (var ms = new System.IO.MemoryStream())
        using (var bw = new System.IO.BinaryWriter(ms))
        {
            foreach (GameObject go in objects)
            {
                if (go != null)
                {
                    ModHierarchySerializer.SaveTransform(bw, go.transform, false, true);
                }
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    public override void Undo()
    {
        foreach (ObjectState state in m_states)
        {
            state.Restore();
        }
    }
}

/// <summary>Parent, sibling index and local transform captured before a move.</summary>
public partial class MoveGameObject : BaseUndoEvent
{
    private readonly GameObject[] m_objects;
    private readonly Transform[] m_parents;
    private readonly int[] m_siblingIndices;
    private readonly Vector3[] m_positions, m_rotations, m_scales;

    public MoveGameObject(GameObject[] objects)
    {
        m_objects = objects;
        int n = objects.Length;
        m_parents = new Transform[n];
        m_siblingIndices = new int[n];
        m_positions = new Vector3[n];
        m_rotations = new Vector3[n];
        m_scales = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            Transform t = objects[i].transform;
            m_parents[i] = t.parent;
            m_siblingIndices[i] = t.GetSiblingIndex();
            m_positions[i] = t.localPosition;
            m_rotations[i] = t.localEulerAngles;
            m_scales[i] = t.localScale;
        }
    }

    public override void Undo()
    {
        for (int i = 0; i < m_objects.Length; i++)
        {
            if (m_objects[i] == null)
            {
                continue;
            }
            Transform t = m_objects[i].transform;
            t.SetParent(m_parents[i], false);
            t.SetSiblingIndex(m_siblingIndices[i]);
            t.localPosition = m_positions[i];
            t.localEulerAngles = m_rotations[i];
            t.localScale = m_scales[i];
        }
    }
}

/// <summary>Clones made by the editor's Duplicate; undo destroys them.</summary>
public partial class DuplicateGameObject : BaseUndoEvent
{
    private readonly GameObject[] m_clones;

    public DuplicateGameObject(GameObject[] clones)
    {
        m_clones = clones;
    }

    public override void Undo()
    {
        foreach (GameObject go in m_clones)
        {
            if (go != null)
            {
                Object.Destroy(go);
            }
        }
    }
}

/// <summary>Objects the editor's Delete moved under DeletedRoot; undo moves them back.</summary>
public partial class DeleteGameObject : BaseUndoEvent
{
    private readonly MoveGameObject m_placement;

    public DeleteGameObject(GameObject[] objects)
    {
        m_placement = new MoveGameObject(objects);
    }

    public override void Undo()
    {
        m_placement.Undo();
    }
}

/// <summary>What an undo snapshot puts back: name, active flag, local transform, the mod components' fields, and the same for the children.</summary>
internal sealed class ObjectState
{
    private readonly GameObject m_object;
    private readonly string m_name;
    private readonly bool m_active;
    private readonly Vector3 m_position, m_rotation, m_scale;
    private readonly List<ComponentState> m_components = new List<ComponentState>();
    private readonly List<ObjectState> m_children = new List<ObjectState>();

    private sealed class ComponentState
    {
        public ModBehaviour Component;
        public System.Type Type;
        public bool Enabled;
        public List<KeyValuePair<System.Reflection.FieldInfo, object>> Fields = new List<KeyValuePair<System.Reflection.FieldInfo, object>>();
    }

    public ObjectState(GameObject go)
    {
        m_object = go;
        m_name = go.name;
        m_active = go.activeSelf;
        Transform t = go.transform;
        m_position = t.localPosition;
        m_rotation = t.localEulerAngles;
        m_scale = t.localScale;
        foreach (ModBehaviour mb in go.GetComponents<ModBehaviour>())
        {
            var state = new ComponentState { Component = mb, Type = mb.GetType(), Enabled = mb.enabled };
            foreach (System.Reflection.FieldInfo f in ModHierarchySerializer.StateFields(mb.GetType()))
            {
                state.Fields.Add(new KeyValuePair<System.Reflection.FieldInfo, object>(f, ModHierarchySerializer.DeepCopy(f.GetValue(mb), 0)));
            }
            m_components.Add(state);
        }
        for (int i = 0; i < t.childCount; i++)
        {
            m_children.Add(new ObjectState(t.GetChild(i).gameObject));
        }
    }

    public void Restore()
    {
        if (m_object == null)
        {
            return;
        }
        m_object.name = m_name;
        m_object.SetActive(m_active);
        Transform t = m_object.transform;
        t.localPosition = m_position;
        t.localEulerAngles = m_rotation;
        t.localScale = m_scale;
        // Components added since the snapshot go; removed ones come back with their old values.
        var kept = new HashSet<ModBehaviour>();
        foreach (ComponentState state in m_components)
        {
            if (state.Component == null)
            {
                state.Component = (ModBehaviour)m_object.AddComponent(state.Type);
            }
            kept.Add(state.Component);
            foreach (KeyValuePair<System.Reflection.FieldInfo, object> f in state.Fields)
            {
                f.Key.SetValue(state.Component, ModHierarchySerializer.DeepCopy(f.Value, 0));
            }
            state.Component.enabled = state.Enabled;
        }
        foreach (ModBehaviour mb in m_object.GetComponents<ModBehaviour>())
        {
            if (!kept.Contains(mb))
            {
                Object.Destroy(mb);
            }
        }
        foreach (ObjectState child in m_children)
        {
            child.Restore();
        }
    }
}
