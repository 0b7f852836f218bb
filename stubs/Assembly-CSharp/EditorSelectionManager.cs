// Stand-in for the game's Mod Editor (Assembly-CSharp): the selection of scene objects and of an asset.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The editor's selection; a change of the selected objects takes a fresh undo snapshot.</summary>
public partial class EditorSelectionManager
{
    private readonly EditorSystem m_editor;
    private readonly List<GameObject> m_selectedObjects = new List<GameObject>();
    private ModAsset m_selectedAsset;
    private bool m_selectedAssetDirty;

    public IEnumerable<GameObject> SelectedObjects => m_selectedObjects.FindAll(go => go != null);

    public EditorSelectionManager(EditorSystem editor)
    {
        m_editor = editor;
    }

    public void SetSelectedObject(GameObject go)
    {
        m_selectedObjects.Clear();
        if (go != null)
        {
            m_selectedObjects.Add(go);
        }
        SelectionChanged();
    }

    public void SetSelectedObjects(IEnumerable<GameObject> objects)
    {
        m_selectedObjects.Clear();
        m_selectedObjects.AddRange(objects);
        SelectionChanged();
    }

    public int GetSelectedObjectCount()
    {
        return m_selectedObjects.FindAll(go => go != null).Count;
    }

    public GameObject GetFirstSelected()
    {
        return m_selectedObjects.Find(go => go != null);
    }

    public bool IsSelected(GameObject go)
    {
        return go != null && m_selectedObjects.Contains(go);
    }

    public void DeselectAllObjectsAndGizmos()
    {
        m_selectedObjects.Clear();
        SelectionChanged();
    }

    public bool IsAnAssetSelected()
    {
        return m_selectedAsset != null;
    }

    public ModAsset GetSelectedAsset()
    {
        return m_selectedAsset;
    }

    public bool IsSelected(ModAssetExternal asset)
    {
        return asset != null && ReferenceEquals(m_selectedAsset, asset);
    }

    public bool IsSelectedAssetDirty()
    {
        return m_selectedAsset != null && m_selectedAssetDirty;
    }

    /// <summary>Takes the selected asset's current settings as the clean state.</summary>
    public void SerializeSelectedObject()
    {
        m_selectedAssetDirty = false;
    }

    public void DeselectSelectedAsset(bool applyChanges)
    {
        m_selectedAsset = null;
        m_selectedAssetDirty = false;
    }

    private void SelectionChanged()
    {
        m_editor.GetUndoManager().OnSelectionChanged();
    }
}
