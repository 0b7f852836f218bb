// Stand-in for the game's mod (Assembly-CSharp): the mod's asset pool, its Assets folders, the import of a copied file and
// the removal of an asset with its files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine;

public partial class PummelMod
{
    private readonly ModAssetCollection m_assets = new ModAssetCollection();

    public ModAssetCollection Assets
    {
        get { return m_assets; }
    }

    public string FullAssetsFolder
    {
        get { return Path.Combine(GetModPath(), "Assets"); }
    }

    public string FullTexturesFolder
    {
        get { return Path.Combine(FullAssetsFolder, "Textures"); }
    }

    public string FullMaterialsFolder
    {
        get { return Path.Combine(FullAssetsFolder, "Materials"); }
    }

    public string FullPrefabsFolder
    {
        get { return Path.Combine(FullAssetsFolder, "Prefabs"); }
    }

    /// <summary>
    /// Registers a file already inside the mod's Assets folder as the asset its extension makes it, writing its .pmeta;
    /// null for a file the editor does not import, an empty list when the file cannot be read.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ModAssetExternal> ImportFile(FileInfo file, bool showPopup)
    {
        ModAssetExternal asset = NewAssetFor(file.FullName);
        if (asset == null)
        {
            Debug.LogError("Cannot import '" + file.Name + "': unsupported file type");
            return null;
        }
        asset.guid = SerializableGuid.NewGuid();
        asset.name = Path.GetFileNameWithoutExtension(file.FullName);
        var result = new List<ModAssetExternal>();
        if (!Register(asset))
        {
            Debug.LogError("Cannot import '" + file.Name + "': the file could not be read");
            return result;
        }
        asset.Save();
        result.Add(asset);
        return result;
    }

    /// <summary>Unregisters the asset and deletes its file and .pmeta; prefab instances lose their prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveAsset(ModAsset asset)
    {
        if (asset == null || !m_assets.assets.Remove(asset))
        {
            return;
        }
        asset.enabled = false;
        var prefab = asset as PummelPrefab;
        EditorSystem ed = EditorSystem.Instance;
        if (prefab != null)
        {
            if (ed != null && ed.m_hierarchyRoot != null)
            {
                foreach (ModPrefabInstance instance in ed.m_hierarchyRoot.GetComponentsInChildren<ModPrefabInstance>(true))
                {
                    if (instance.PrefabReference == prefab)
                    {
                        instance.SetPrefab(null);
                    }
                }
            }
            if (prefab.PrefabObject != null)
            {
                UnityEngine.Object.Destroy(prefab.PrefabObject);
            }
        }
        var external = asset as ModAssetExternal;
        if (external != null && !string.IsNullOrEmpty(external.filePath))
        {
            File.Delete(external.filePath);
            File.Delete(external.filePath + ".pmeta");
        }
    }

    /// <summary>The asset kind of a file by its extension; null for others.</summary>
    internal static ModAssetExternal NewAssetFor(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".png":
            case ".jpg":
            case ".jpeg":
                return new PummelTexture { filePath = path };
            case ".obj":
                return new PummelProp { filePath = path, MeshAsset = new PummelMesh { filePath = path, guid = SerializableGuid.NewGuid() } };
            case ".wav":
            case ".mp3":
            case ".ogg":
                return new PummelAudioClip { filePath = path };
            case ".pmat":
                return new PummelMaterial { filePath = path };
            case ".pfab":
                return new PummelPrefab { filePath = path };
            default:
                return null;
        }
    }

    /// <summary>Loads the asset's object and adds it to the pool; false when the file cannot be read.</summary>
    internal bool Register(ModAssetExternal asset)
    {
        if (asset is PummelProp prop)
        {
            prop.MeshAsset.name = asset.name;
        }
        if (!(asset is PummelPrefab) && asset.unityObjectAddressable == null)
        {
            return false;
        }
        m_assets.assets.Add(asset);
        return true;
    }

    /// <summary>Reads every asset file with its .pmeta under Assets (the mod being opened).</summary>
    internal void LoadAssetFiles(Transform prefabsRoot)
    {
        m_assets.assets.Clear();
        if (!Directory.Exists(FullAssetsFolder))
        {
            return;
        }
        var files = new List<string>(Directory.GetFiles(FullAssetsFolder, "*", SearchOption.AllDirectories));
        // Prefabs last: their objects may use the other assets.
        files.Sort((a, b) => (Path.GetExtension(a) == ".pfab").CompareTo(Path.GetExtension(b) == ".pfab"));
        foreach (string path in files)
        {
            ModAssetExternal asset = NewAssetFor(path);
            if (asset == null || !File.Exists(path + ".pmeta"))
            {
                continue;
            }
            JObject meta;
            try
            {
                meta = JObject.Parse(File.ReadAllText(path + ".pmeta"));
            }
            catch (Exception e)
            {
                Debug.LogError("Cannot read '" + path + ".pmeta': " + e.Message);
                continue;
            }
            Guid g;
            asset.guid = Guid.TryParse((string)meta["guid"], out g) ? new SerializableGuid(g) : SerializableGuid.NewGuid();
            asset.name = (string)meta["name"] ?? Path.GetFileNameWithoutExtension(path);
            asset.ReadMeta(meta);
            if (asset is PummelPrefab prefab)
            {
                prefab.LoadObject(prefabsRoot);
            }
            if (!Register(asset))
            {
                Debug.LogError("Cannot load the asset '" + path + "'");
            }
        }
    }
}
