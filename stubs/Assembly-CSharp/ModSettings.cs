// Stand-in for the game's mod settings (Assembly-CSharp): the settings objects of minigame and board mods
// (controller, player, camera and custom-space settings, the minigame definition and the map details),
// the lighting and screen-effect presets and the Mod Settings window's preset widgets.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[Flags]
public enum MinigameEndConditions
{
    None = 0,
    Timer = 1,
    ObtainPoints = 2,
    LastPlayerStanding = 4,
}

public enum TopDownCameraFollowAllType
{
    Rectangle = 0,
    Circle = 1,
}

public enum BoardPlayerStart
{
    RandomSpace = 0,
    PlayerSpawn = 1,
}

/// <summary>The settings behind a mod's Mod Settings window, with its two preset widgets.</summary>
public partial class ModSettings
{
    private LightingWidgetLogic m_lightingWidgetLogic;
    private PostProcessWidgetLogic m_postProcessWidgetLogic;

    public void SetupLightingWidget()
    {
        if (m_lightingWidgetLogic == null) m_lightingWidgetLogic = new LightingWidgetLogic();
        m_lightingWidgetLogic.Setup();
    }

    public void SetupPostProcessingWidget()
    {
        if (m_postProcessWidgetLogic == null) m_postProcessWidgetLogic = new PostProcessWidgetLogic();
        m_postProcessWidgetLogic.Setup();
    }
}

/// <summary>The lighting preset picker: the preset names it offers ("Custom" first) and the preset objects.</summary>
public partial class LightingWidgetLogic
{
    private string[] m_presetNames;
    private List<ModLightingSettings> m_lightingPresets;

    public void Setup()
    {
        m_lightingPresets = new List<ModLightingSettings>(ModLightingSettings.Presets);
        var names = new List<string> { "Custom" };
        foreach (ModLightingSettings preset in m_lightingPresets) names.Add(preset.PresetName);
        m_presetNames = names.ToArray();
    }
}

/// <summary>The screen-effects preset picker: the preset names it offers ("Custom" first) and the preset objects.</summary>
public partial class PostProcessWidgetLogic
{
    private string[] m_presetNames;
    private List<ModPostProcessSettings> m_postProcessPresets;

    public void Setup()
    {
        m_postProcessPresets = new List<ModPostProcessSettings>(ModPostProcessSettings.Presets);
        var names = new List<string> { "Custom" };
        foreach (ModPostProcessSettings preset in m_postProcessPresets) names.Add(preset.PresetName);
        m_presetNames = names.ToArray();
    }
}

/// <summary>A lighting setup: the mod's own (Custom) one or a built-in preset.</summary>
public partial class ModLightingSettings
{
    private static List<ModLightingSettings> s_presets;

    public string PresetName;
    public Color ambientColor = new Color(0.4f, 0.4f, 0.45f, 1f);
    public Color sunColor = new Color(1f, 0.95f, 0.85f, 1f);
    [Range(0f, 8f)]
    public float sunIntensity = 1f;
    public bool fogEnabled;
    [Range(0f, 1f)]
    public float fogDensity = 0.02f;

    /// <summary>The built-in lighting presets.</summary>
    public static List<ModLightingSettings> Presets
    {
        get
        {
            if (s_presets == null)
            {
                s_presets = new List<ModLightingSettings>
                {
                    new ModLightingSettings { PresetName = "Day" },
                    new ModLightingSettings { PresetName = "Sunset", sunColor = new Color(1f, 0.6f, 0.35f, 1f), sunIntensity = 0.8f },
                    new ModLightingSettings { PresetName = "Night", ambientColor = new Color(0.05f, 0.05f, 0.15f, 1f), sunIntensity = 0.15f, fogEnabled = true },
                };
            }
            return s_presets;
        }
    }

    /// <summary>The scene's render settings now follow this lighting.</summary>
    public void ApplyLightingChangesToRenderSettings(bool updateEnvironment)
    {
        // The stand-in scene has no renderer to update.
    }
}

/// <summary>A screen-effects setup: the mod's own (Custom) profile or a built-in preset's.</summary>
public partial class ModPostProcessSettings
{
    private static List<ModPostProcessSettings> s_presets;

    public string PresetName;
    private PostProcessProfile m_profile;
    private Type[] m_effects = new Type[0];

    /// <summary>The built-in screen-effect presets.</summary>
    public static List<ModPostProcessSettings> Presets
    {
        get
        {
            if (s_presets == null)
            {
                s_presets = new List<ModPostProcessSettings>
                {
                    new ModPostProcessSettings { PresetName = "Default", m_effects = new[] { typeof(Bloom) } },
                    new ModPostProcessSettings { PresetName = "Warm", m_effects = new[] { typeof(Bloom), typeof(ColorGrading) } },
                    new ModPostProcessSettings { PresetName = "Noir", m_effects = new[] { typeof(ColorGrading), typeof(Vignette) } },
                };
            }
            return s_presets;
        }
    }

    public PostProcessProfile GetPostProcessProfile()
    {
        if (m_profile == null)
        {
            m_profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            foreach (Type effect in m_effects) m_profile.AddSettings(effect);
        }
        return m_profile;
    }
}

/// <summary>A minigame's rules: rounds, end conditions and the top-down camera.</summary>
[Serializable]
public partial class SimpleModControllerSettings
{
    [Range(1f, 10f)]
    public int roundCount = 1;
    [Range(10f, 600f)]
    public float roundLength = 60f;
    public MinigameEndConditions endConditions = MinigameEndConditions.Timer;
    public int pointsToWin = 10;
    public TopDownCameraFollowAllType topDownCameraFollowAllType = TopDownCameraFollowAllType.Rectangle;
    public Rect topDownCameraFollowAllArea = new Rect(-500f, -300f, 1000f, 600f);
}

/// <summary>A minigame mod's settings: the controller and the player settings.</summary>
public partial class MinigameModSettings : ModSettings
{
    public SimpleModControllerSettings SimpleMinigameSettings = new SimpleModControllerSettings();
    public SimpleModPlayerSettings SimpleModPlayerSettings = new SimpleModPlayerSettings();

    /// <summary>Rebuilds the minigame's control widgets from the current settings.</summary>
    public void GenerateMinigameControls()
    {
    }
}

/// <summary>A board's camera.</summary>
[Serializable]
public partial class BoardModCameraSettings
{
    [Range(5f, 50f)]
    public float cameraDistance = 20f;
    public float cameraAngle = 45f;
    public Vector3 cameraOffset = new Vector3(0f, 0f, 0f);
}

/// <summary>How a board's custom spaces look.</summary>
[Serializable]
public partial class BoardModCustomSpaceSettings
{
    public bool useCustomSpaces;
    public Color spaceColor = new Color(1f, 1f, 1f, 1f);
    public Texture2D spaceIcon;
}

/// <summary>A board mod's settings.</summary>
public partial class BoardModSettings : ModSettings
{
    public BoardModCameraSettings CameraSettings = new BoardModCameraSettings();
    public BoardModCustomSpaceSettings CustomSpaceSettings = new BoardModCustomSpaceSettings();
    [Range(0f, 100f)]
    public int startingCoins = 10;
    public BoardPlayerStart playerStart = BoardPlayerStart.RandomSpace;
}

/// <summary>What the minigame list shows of a minigame: its description, picture and music.</summary>
public partial class MinigameDefinition
{
    public string description = "";
    public Texture2D screenshotTexture;
    public SerializableGuid screenshotTextureGuid;
    public AudioClip music;
}

/// <summary>What the board list shows of a board: its description, picture and game length.</summary>
public partial class MapDetails
{
    public string description = "";
    public Texture2D previewImage;
    public SerializableGuid previewImageGuid;
    [Range(5f, 50f)]
    public int defaultTurns = 20;
}

public partial class MinigameMod : PummelMod
{
    private readonly MinigameDefinition m_definition = new MinigameDefinition();

    public MinigameMod()
    {
        m_modSettings = new MinigameModSettings();
        lighting = CustomLighting;
        postProcess = CustomPostProcess;
    }

    public MinigameModSettings MinigameSettings
    {
        get { return (MinigameModSettings)m_modSettings; }
    }

    public MinigameDefinition GetMinigameDefinition()
    {
        return m_definition;
    }
}

public partial class BoardMod : PummelMod
{
    private readonly MapDetails m_mapDetails = new MapDetails();

    public BoardMod()
    {
        m_modSettings = new BoardModSettings();
        lighting = CustomLighting;
        postProcess = CustomPostProcess;
    }

    public MapDetails GetMapDetails()
    {
        return m_mapDetails;
    }
}

/// <summary>What an item mod's item is made of: its prefabs and its icon.</summary>
public partial class ItemDetails
{
    public SerializableGuid prefabGuid;
    public SerializableGuid recievePrefabGuid;
    public SerializableGuid heldPrefabGuid;
    public Texture2D iconTexture;
}

public partial class ItemMod : PummelMod
{
    private readonly ItemDetails m_itemDetails = new ItemDetails();

    public ItemDetails GetItemDetails()
    {
        return m_itemDetails;
    }
}
