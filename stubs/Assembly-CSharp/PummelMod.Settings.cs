// Stand-in for the game's mod (Assembly-CSharp): the settings part of a mod — its settings object, its
// lighting and screen effects (the mod's own Custom ones and the selected preset) and its preview image.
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

    static partial void CreateOfType(PummelModType type, ref PummelMod mod)
    {
        if (type == PummelModType.Minigame) mod = new MinigameMod();
        else if (type == PummelModType.Board) mod = new BoardMod();
    }
}
