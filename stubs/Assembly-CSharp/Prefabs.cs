// Stand-in for the game's prefabs (Assembly-CSharp): prefab assets (.pfab written by ModHierarchySerializer), their root objects
// under the editor's prefabs root, and the scene's prefab instances that show a copy of a prefab.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class PummelPrefab : ModAssetExternal
{
    /// <summary>The saved enabled state (the root object's active flag).</summary>
    public bool isEnabled = true;

    /// <summary>The prefab's root object under the editor's prefabs root.</summary>
    public GameObject PrefabObject { get; set; }

    /// <summary>A prefab is handed around as the asset itself, not as its object.</summary>
    public override bool IsUnityObject
    {
        get { return false; }
    }

    protected override UnityEngine.Object Load()
    {
        return PrefabObject != null ? PrefabObject.transform : null;
    }

    /// <summary>Writes the .pfab (the root object's tree) and its .pmeta.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Save()
    {
        if (PrefabObject == null)
        {
            throw new InvalidOperationException("the prefab '" + name + "' has no object to save");
        }
        using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        using (var writer = new BinaryWriter(stream))
        {
            ModHierarchySerializer.SaveTransform(writer, PrefabObject.transform, false, false);
        }
        base.Save();
    }

    /// <summary>
    /// Builds the root object from the .pfab under the prefabs root. A file that cannot be read leaves the prefab
    /// without an object, and it is not saved over.
    /// </summary>
    internal void LoadObject(Transform prefabsRoot)
    {
        int before = prefabsRoot.childCount;
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(filePath), Encoding.UTF8))
            {
                PrefabObject = ModHierarchySerializer.LoadTransform(reader, prefabsRoot);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Could not load the prefab '" + filePath + "': " + e.Message);
            for (int i = prefabsRoot.childCount - 1; i >= before; i--)
            {
                UnityEngine.Object.Destroy(prefabsRoot.GetChild(i).gameObject);
            }
            PrefabObject = null;
            HideAndDontSave = true;
            return;
        }
        PrefabObject.AddComponent<ModPrefab>().targetPrefab = this;
        isEnabled = PrefabObject.activeSelf;
    }

    /// <summary>A prefab root object: a mod object marked with ModPrefab, at the origin.</summary>
    internal GameObject NewRoot(string rootName, Transform prefabsRoot)
    {
        var go = new GameObject(rootName);
        go.transform.SetParent(prefabsRoot, false);
        if (go.GetComponent<ModTransform>() == null)
        {
            go.AddComponent<ModTransform>();
        }
        go.AddComponent<ModPrefab>().targetPrefab = this;
        return go;
    }
}

/// <summary>Marks a prefab's root object under the editor's prefabs root.</summary>
public partial class ModPrefab : MonoBehaviour
{
    public PummelPrefab targetPrefab;
}

/// <summary>A scene object that shows a copy of a prefab's objects as its (hidden) children.</summary>
public partial class ModPrefabInstance : ModBehaviour
{
    private PummelPrefab m_prefabReference;
    private SerializableGuid m_prefabReferenceGuid;

    public PummelPrefab PrefabReference
    {
        get { return m_prefabReference; }
        set { SetPrefab(value); }
    }

    internal void SetPrefab(PummelPrefab prefab)
    {
        m_prefabReference = prefab;
        m_prefabReferenceGuid = prefab != null ? prefab.guid : SerializableGuid.Empty;
        ForceUpdate(prefab);
    }

    /// <summary>Rebuilds the children as a copy of the prefab's root children (none without a prefab).</summary>
    public void ForceUpdate(PummelPrefab prefab)
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            GameObject child = transform.GetChild(i).gameObject;
            child.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(child);
        }
        if (prefab == null || prefab != m_prefabReference || prefab.PrefabObject == null)
        {
            return;
        }
        Transform root = prefab.PrefabObject.transform;
        for (int i = 0; i < root.childCount; i++)
        {
            ModHierarchySerializer.Clone(root.GetChild(i).gameObject, transform);
        }
    }
}
