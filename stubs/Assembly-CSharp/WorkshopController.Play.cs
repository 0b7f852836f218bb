// Stand-in for the game's Workshop controller (Assembly-CSharp): the active mod, the background install of
// subscribed mods, and the mod's scene objects as runtime assets (what object references and action
// targets point to).
using System.Collections.Generic;
using UnityEngine;

public partial class WorkshopController
{
    private readonly Dictionary<SerializableGuid, ModAsset> m_sceneAssets = new Dictionary<SerializableGuid, ModAsset>();

    /// <summary>A subscribed mod being installed in the background; null when none is.</summary>
    public static PummelMod CurrentBackgroundLoadMod { get; set; }

    /// <summary>The mod the game has active: the one open in the editor.</summary>
    public static PummelMod CurrentActiveMod
    {
        get { return EditorSystem.Instance != null ? EditorSystem.Instance.CurrentMod : null; }
    }

    /// <summary>The asset behind any referenced value: an asset itself, a Unity object of an asset, or a scene object.</summary>
    public ModAsset GetAssetWithObject(object obj)
    {
        if (obj is UnityEngine.Object uo) return GetAssetWithObject(uo);
        var asset = obj as ModAsset;
        if (asset == null) return null;
        if (Assets.assets.Contains(asset)) return asset;
        EditorSystem ed = EditorSystem.Instance;
        return ed != null && ed.CurrentMod != null && ed.CurrentMod.Assets.assets.Contains(asset) ? asset : null;
    }

    /// <summary>A scene object (one carrying a ModTransform) as a runtime asset under its object guid.</summary>
    private ModAsset SceneObjectAsset(UnityEngine.Object obj)
    {
        GameObject go = obj is Component c ? c.gameObject : obj as GameObject;
        ModTransform t = go != null ? go.GetComponent<ModTransform>() : null;
        if (t == null) return null;
        ModAsset asset;
        if (!m_sceneAssets.TryGetValue(t.guid, out asset))
        {
            asset = new ModAsset { guid = t.guid, assetLocation = AssetLocationGuid.Runtime, assetTypeString = "UnityEngine.GameObject" };
            m_sceneAssets[t.guid] = asset;
        }
        asset.name = go.name;
        return asset;
    }
}
