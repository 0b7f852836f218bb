// Stand-in for the game's Workshop controller (Assembly-CSharp): the built-in asset pool (shaders, a texture) and the
// lookup of the asset that owns a Unity object.
using System;
using UnityEngine;

public partial class WorkshopController
{
    public static readonly SerializableGuid StandardShaderGuid = new SerializableGuid(new Guid("5f0c7a1e-0000-4000-8000-000000000001"));

    private static WorkshopController s_instance;

    public static WorkshopController Instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new WorkshopController();
                s_instance.AddBuiltIns();
            }
            return s_instance;
        }
    }

    /// <summary>The built-in (stock) assets.</summary>
    public ModAssetCollection Assets = new ModAssetCollection();

    private void AddBuiltIns()
    {
        string[] shaders =
        {
            "Standard", "Standard Decal Receiver", "Custom/ModBoardSpaceShader", "Particles/Additive Intensify Mod",
            "Legacy Shaders/Particles/Alpha Blended Mod", "Unlit/Color",
        };
        for (int i = 0; i < shaders.Length; i++)
        {
            AddBuiltIn(new Guid("5f0c7a1e-0000-4000-8000-00000000000" + (i + 1)), shaders[i], "UnityEngine.Shader", Shader.Find(shaders[i]));
        }
        var checker = new Texture2D(64, 64) { name = "Checker" };
        AddBuiltIn(new Guid("5f0c7a1e-0000-4000-8000-000000000101"), "Checker", "UnityEngine.Texture2D", checker);
    }

    private void AddBuiltIn(Guid guid, string name, string type, UnityEngine.Object obj)
    {
        var asset = new ModAsset
        {
            guid = new SerializableGuid(guid),
            name = name,
            assetTypeString = type,
            assetLocation = AssetLocationGuid.Internal,
        };
        asset.SetUnityObject(obj);
        Assets.assets.Add(asset);
    }

    /// <summary>The asset that owns a Unity object, built-in or the open mod's; null when none does.</summary>
    public ModAsset GetAssetWithObject(UnityEngine.Object obj)
    {
        if (obj == null)
        {
            return null;
        }
        foreach (ModAsset a in Assets.assets)
        {
            if (a.unityObject == obj)
            {
                return a;
            }
        }
        EditorSystem ed = EditorSystem.Instance;
        if (ed != null && ed.CurrentMod != null)
        {
            foreach (ModAsset a in ed.CurrentMod.Assets.assets)
            {
                if (a.unityObject == obj)
                {
                    return a;
                }
            }
        }
        // Scene objects are runtime assets (WorkshopController.Play.cs).
        return SceneObjectAsset(obj);
    }
}
