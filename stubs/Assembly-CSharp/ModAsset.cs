// Stand-in for the game's mod asset registry (Assembly-CSharp): assets of the open mod and the built-in pool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;

public partial class ModAsset
{
    public SerializableGuid guid;
    public string name;
    public string assetTypeString;
    public SerializableGuid assetLocation;
    public bool enabled = true;

    protected UnityEngine.Object m_unityObject;

    public virtual Type AssetType
    {
        get { return m_unityObject != null ? m_unityObject.GetType() : null; }
    }

    public virtual bool ExternalAsset
    {
        get { return false; }
    }

    public virtual bool IsUnityObject
    {
        get { return true; }
    }

    /// <summary>The object if it is loaded already.</summary>
    public UnityEngine.Object unityObject
    {
        get { return m_unityObject; }
    }

    /// <summary>The object, loaded on first use.</summary>
    public UnityEngine.Object unityObjectAddressable
    {
        get
        {
            if (m_unityObject == null)
            {
                m_unityObject = Load();
            }
            return m_unityObject;
        }
    }

    protected virtual UnityEngine.Object Load()
    {
        return null;
    }

    /// <summary>Sets the object of a built-in asset.</summary>
    internal void SetUnityObject(UnityEngine.Object obj)
    {
        m_unityObject = obj;
    }
}

/// <summary>The location guids an asset's assetLocation is compared with.</summary>
public static partial class AssetLocationGuid
{
    public static readonly SerializableGuid Internal = new SerializableGuid(new Guid("00000000-0000-0000-0000-000000000001"));
    public static readonly SerializableGuid External = new SerializableGuid(new Guid("00000000-0000-0000-0000-000000000002"));
    public static readonly SerializableGuid Runtime = new SerializableGuid(new Guid("00000000-0000-0000-0000-000000000003"));
}

/// <summary>A pool of assets (the mod's own, or the built-in ones).</summary>
public partial class ModAssetCollection
{
    public List<ModAsset> assets = new List<ModAsset>();

    public ModAsset GetAssetWithGuid(SerializableGuid guid)
    {
        foreach (ModAsset a in assets)
        {
            if (a != null && a.guid.Equals(guid))
            {
                return a;
            }
        }
        return null;
    }
}

public partial class ModAssetExternal : ModAsset
{
    public string filePath;

    public ModAssetExternal()
    {
        assetLocation = AssetLocationGuid.External;
    }

    public string fileName
    {
        get { return Path.GetFileName(filePath); }
    }

    public bool HideAndDontSave { get; set; }

    public override bool ExternalAsset
    {
        get { return true; }
    }

    /// <summary>Writes the .pmeta sidecar (and, for kinds that own their file, the file).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Save()
    {
        var meta = new JObject
        {
            ["guid"] = guid.ToString(),
            ["name"] = name,
            ["type"] = GetType().Name,
        };
        WriteMeta(meta);
        File.WriteAllText(filePath + ".pmeta", meta.ToString());
    }

    /// <summary>Moves the file and its .pmeta to the new name in the same folder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rename(string newName)
    {
        string target = Path.Combine(Path.GetDirectoryName(filePath), newName + Path.GetExtension(filePath));
        if (File.Exists(target) || File.Exists(target + ".pmeta"))
        {
            throw new IOException("an asset file named '" + newName + "' exists already");
        }
        string oldMeta = filePath + ".pmeta";
        File.Move(filePath, target);
        if (File.Exists(oldMeta))
        {
            File.Move(oldMeta, target + ".pmeta");
        }
        filePath = target;
        name = newName;
        if (m_unityObject != null && !(m_unityObject is UnityEngine.GameObject))
        {
            m_unityObject.name = newName;
        }
        Save();
    }

    /// <summary>The kind's own settings in the .pmeta.</summary>
    protected virtual void WriteMeta(JObject meta)
    {
    }

    /// <summary>Reads the kind's own settings back from a .pmeta.</summary>
    internal virtual void ReadMeta(JObject meta)
    {
    }

    /// <summary>Drops the loaded object so the next use reads the file again.</summary>
    internal void Unload()
    {
        m_unityObject = null;
    }
}
