// Stand-in for the game's mod (Assembly-CSharp): the settings part of a mod — its settings object, its
// lighting and screen effects (the mod's own Custom ones and the selected preset) and its preview image,
// saved in Data/ModSettings.json, Lighting.json, PostProcessing.data and the minigame definition or map details.
using System.Collections.Generic;
using UnityEngine.Rendering.PostProcessing;

public partial class PummelMod
{
    protected ModSettings m_modSettings;

    /// <summary>The selected lighting; the Custom lighting or a preset's.</summary>
    public ModLightingSettings lighting;
    public ModLightingSettings CustomLighting = new ModLightingSettings { PresetName = "Custom" };
    /// <summary>The selected screen effects; the Custom ones or a preset's.</summary>
    public ModPostProcessSettings postProcess;
    public ModPostProcessSettings CustomPostProcess = new ModPostProcessSettings { PresetName = "Custom" };

    private string m_lightingPreset = "Custom";
    private string m_postProcessingPreset = "Custom";

    public ModSettings GetModSettings()
    {
        return m_modSettings;
    }

    public string GetSelectedLightingPreset()
    {
        return m_lightingPreset;
    }

    public void SetSelectedLightingPreset(string name)
    {
        m_lightingPreset = name;
    }

    public string GetSelectedPostProcessingPreset()
    {
        return m_postProcessingPreset;
    }

    public void SetSelectedPostProcessingPreset(string name)
    {
        m_postProcessingPreset = name;
    }

    /// <summary>The guid of the picture the mod list shows: the minigame's screenshot or the board's preview.</summary>
    public SerializableGuid GetPreviewImageGuid()
    {
        var minigame = this as MinigameMod;
        if (minigame != null) return minigame.GetMinigameDefinition().screenshotTextureGuid;
        var board = this as BoardMod;
        if (board != null) return board.GetMapDetails().previewImageGuid;
        return SerializableGuid.Empty;
    }

    /// <summary>Writes the settings, the lighting, the screen effects and the minigame definition or map details.</summary>
    internal void WriteSettings()
    {
        string detailsFile;
        object details = Details(out detailsFile);
        if (m_modSettings != null) ModDataReaderWriter.SaveObjectToJson(DataFile("ModSettings.json"), m_modSettings);
        if (details != null) ModDataReaderWriter.SaveObjectToJson(DataFile(detailsFile), details);
        ModDataReaderWriter.SaveObjectToJson(DataFile("Lighting.json"),
            new PresetFile<ModLightingSettings> { preset = m_lightingPreset, custom = CustomLighting });
        ModDataReaderWriter.SaveObjectToJson(DataFile("PostProcessing.data"),
            new PresetFile<List<PostProcessEffectSettings>> { preset = m_postProcessingPreset, custom = CustomPostProcess.GetPostProcessProfile().settings });
    }

    /// <summary>Reads back what <see cref="WriteSettings"/> wrote; a missing file leaves the defaults.</summary>
    internal void ReadSettings()
    {
        string detailsFile;
        object details = Details(out detailsFile);
        if (m_modSettings != null) ModDataReaderWriter.PopulateObjectFromJson(DataFile("ModSettings.json"), m_modSettings);
        if (details != null) ModDataReaderWriter.PopulateObjectFromJson(DataFile(detailsFile), details);
        PresetFile<ModLightingSettings> lightingFile;
        if (ModDataReaderWriter.LoadObjectFromJson(DataFile("Lighting.json"), out lightingFile) == ModLoadResult.Success)
        {
            if (lightingFile.custom != null) CustomLighting = lightingFile.custom;
            m_lightingPreset = lightingFile.preset ?? "Custom";
            lighting = ModLightingSettings.Presets.Find(p => p.PresetName == m_lightingPreset) ?? CustomLighting;
        }
        PresetFile<List<PostProcessEffectSettings>> effectsFile;
        if (ModDataReaderWriter.LoadObjectFromJson(DataFile("PostProcessing.data"), out effectsFile) == ModLoadResult.Success)
        {
            if (effectsFile.custom != null) CustomPostProcess.GetPostProcessProfile().settings = effectsFile.custom;
            m_postProcessingPreset = effectsFile.preset ?? "Custom";
            postProcess = ModPostProcessSettings.Presets.Find(p => p.PresetName == m_postProcessingPreset) ?? CustomPostProcess;
        }
    }

    /// <summary>What the mod list shows of the mod, with its file: the minigame definition or the map details; null for other mods.</summary>
    private object Details(out string file)
    {
        var minigame = this as MinigameMod;
        var board = this as BoardMod;
        file = minigame != null ? "MinigameDefinitionData.json" : "MapDetails.json";
        if (minigame != null) return minigame.GetMinigameDefinition();
        return board != null ? board.GetMapDetails() : null;
    }

    /// <summary>What Lighting.json and PostProcessing.data hold: the selected preset and the mod's own values.</summary>
    private sealed class PresetFile<T>
    {
        public string preset;
        public T custom;
    }

    static partial void CreateOfType(PummelModType type, ref PummelMod mod)
    {
        if (type == PummelModType.Minigame) mod = new MinigameMod();
        else if (type == PummelModType.Board) mod = new BoardMod();
    }
}
