// Stand-in for the game's Mod Editor (Assembly-CSharp): asset lookup and naming, the Create > Material / Create > Prefab
// menus, the inspector's re-import, the prefab edit context, and loading and saving the open mod's assets.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EditorSystem
{
    /// <summary>The shader a new material gets (the built-in Standard shader asset).</summary>
    public SerializableGuid defaultShaderGuid = WorkshopController.StandardShaderGuid;

    private PummelPrefab m_currentPrefab;

    /// <summary>The prefab being edited; setting another one leaves (and saves) the current one first, null returns to the scene.</summary>
    public PummelPrefab CurrentPrefab
    {
        get { return m_currentPrefab; }
        set { SetCurrentPrefab(value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetCurrentPrefab(PummelPrefab prefab)
    {
        if (prefab == m_currentPrefab)
        {
            return;
        }
        if (prefab != null && prefab.PrefabObject == null)
        {
            Debug.LogError("Cannot edit the prefab '" + prefab.name + "': it has no object");
            return;
        }
        GetSelectionManager().DeselectAllObjectsAndGizmos();
        PummelPrefab leaving = m_currentPrefab;
        if (leaving != null)
        {
            leaving.Save();
        }
        m_currentPrefab = prefab;
        if (m_hierarchyRoot != null)
        {
            m_hierarchyRoot.gameObject.SetActive(prefab == null);
        }
    }

    public ModAsset GetAssetWithGuid(SerializableGuid guid)
    {
        ModAsset asset = CurrentMod != null ? CurrentMod.Assets.GetAssetWithGuid(guid) : null;
        return asset ?? WorkshopController.Instance.Assets.GetAssetWithGuid(guid) ?? ComponentAsset(guid);
    }

    /// <summary>A mod component of the scene or a prefab is itself an addressable asset under its own guid (a ModTransform's guid is its object's).</summary>
    private ModAsset ComponentAsset(SerializableGuid guid)
    {
        foreach (Transform root in new[] { m_hierarchyRoot, m_prefabsRoot })
        {
            foreach (ModBehaviour mb in root != null ? root.GetComponentsInChildren<ModBehaviour>(true) : new ModBehaviour[0])
            {
                if (!(mb is ModTransform) && mb.guid.Equals(guid))
                {
                    var asset = new ModAsset { guid = guid, name = mb.name, assetTypeString = mb.GetType().FullName, assetLocation = AssetLocationGuid.Runtime };
                    asset.SetUnityObject(mb);
                    return asset;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A name for a new asset of type T that no loaded asset of that kind has: the base name (or the kind's default), then
    /// "base 1", "base 2", ...
    /// </summary>
    public string GetUniqueAssetName<T>(string baseName)
    {
        Type kind = typeof(T) == typeof(Material) ? typeof(PummelMaterial)
            : typeof(T) == typeof(Texture2D) ? typeof(PummelTexture)
            : typeof(T) == typeof(AudioClip) ? typeof(PummelAudioClip)
            : typeof(T);
        string name = string.IsNullOrEmpty(baseName) ? DefaultAssetName(kind) : baseName;
        for (int n = 1; Taken(kind, name); n++)
        {
            name = (string.IsNullOrEmpty(baseName) ? DefaultAssetName(kind) : baseName) + " " + n;
        }
        return name;
    }

    private static string DefaultAssetName(Type kind)
    {
        return kind == typeof(PummelMaterial) ? "New Material" : kind == typeof(PummelPrefab) ? "New Prefab" : "New Asset";
    }

    private bool Taken(Type kind, string name)
    {
        if (CurrentMod == null)
        {
            return false;
        }
        foreach (ModAsset a in CurrentMod.Assets.assets)
        {
            if (kind.IsInstanceOfType(a) && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Create > Material: Assets/Materials/&lt;unique name&gt;.pmat and its .pmeta, with the default shader.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PummelMaterial CreateNewMaterial()
    {
        PummelMod mod = CurrentMod;
        string name = GetUniqueAssetName<Material>(null);
        Directory.CreateDirectory(mod.FullMaterialsFolder);
        var material = new PummelMaterial
        {
            guid = SerializableGuid.NewGuid(),
            name = name,
            filePath = Path.Combine(mod.FullMaterialsFolder, name + ".pmat"),
        };
        ModAsset shader = GetAssetWithGuid(defaultShaderGuid);
        material.Create(shader != null ? shader.unityObjectAddressable as Shader : Shader.Find("Standard"));
        mod.Assets.assets.Add(material);
        return material;
    }

    /// <summary>
    /// Create > Prefab: a new prefab named from the source object (or the default name), holding a copy of the source's
    /// subtree with new guids (root at the origin), written to Assets/Prefabs/&lt;name&gt;.pfab with its .pmeta.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public PummelPrefab CreateNewPrefab(ModTransform source)
    {
        PummelMod mod = CurrentMod;
        string name = GetUniqueAssetName<PummelPrefab>(source != null ? source.name : null);
        Directory.CreateDirectory(mod.FullPrefabsFolder);
        var prefab = new PummelPrefab
        {
            guid = SerializableGuid.NewGuid(),
            name = name,
            filePath = Path.Combine(mod.FullPrefabsFolder, name + ".pfab"),
        };
        GameObject root;
        if (source != null)
        {
            root = ModHierarchySerializer.Clone(source.gameObject, m_prefabsRoot);
            root.name = name;
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            root.AddComponent<ModPrefab>().targetPrefab = prefab;
        }
        else
        {
            root = prefab.NewRoot(name, m_prefabsRoot);
        }
        prefab.PrefabObject = root;
        prefab.isEnabled = root.activeSelf;
        mod.Assets.assets.Add(prefab);
        prefab.Save();
        return prefab;
    }

    /// <summary>The inspector's Apply for import settings: reads the file again into a new object and writes the .pmeta.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReimportAsset(ModAssetExternal asset)
    {
        if (asset is PummelProp prop)
        {
            prop.Reimport();
        }
        else
        {
            asset.Unload();
            if (asset.unityObjectAddressable == null)
            {
                Debug.LogError("Could not re-import '" + asset.name + "'");
            }
        }
        asset.Save();
    }

    partial void LoadAssets(PummelMod mod)
    {
        mod.LoadAssetFiles(m_prefabsRoot);
    }

    partial void UnloadAssets(PummelMod mod)
    {
        m_currentPrefab = null;
        if (m_hierarchyRoot != null)
        {
            m_hierarchyRoot.gameObject.SetActive(true);
        }
    }

    /// <summary>A save rewrites every saved asset's .pmeta, and materials and prefabs their own file.</summary>
    partial void SaveAssets(PummelMod mod)
    {
        foreach (ModAsset a in mod.Assets.assets.ToArray())
        {
            var external = a as ModAssetExternal;
            if (external == null || external.HideAndDontSave || (a is PummelPrefab p && p.PrefabObject == null))
            {
                continue;
            }
            if (a is PummelPrefab prefab)
            {
                prefab.isEnabled = prefab.PrefabObject.activeSelf;
            }
            external.Save();
        }
    }
}
