// Stand-in for the game's Mod Editor (Assembly-CSharp): the editor's central component. It holds the
// open mod, loads a mod folder over a few frames, creates new mod folders and saves the open mod.
// The editor's other parts (objects, assets, settings, play mode) live in their own partial files and
// join the base through the partial hooks declared at the end of this file.
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EditorSystem : MonoBehaviour
{
    /// <summary>Frames a mod load takes before the mod counts as loaded.</summary>
    private const int LoadFrames = 3;

    private EditorAvailableModManager m_availableModManager;
    private PummelMod m_currentMod;
    private int m_loadFramesLeft;

    public static EditorSystem Instance { get; set; }

    /// <summary>The folder holding every mod folder.</summary>
    public static string ModFolder
    {
        get { return Path.Combine(Application.persistentDataPath, "WorkshopMods"); }
    }

    public EditorState State { get; set; }

    public bool IsLoading { get; private set; }

    public PummelMod CurrentMod
    {
        get { return m_currentMod; }
    }

    private void Awake()
    {
        Instance = this;
        Console.Attach();
        Directory.CreateDirectory(ModFolder);
        m_availableModManager = new EditorAvailableModManager();
        m_availableModManager.Refresh(ModFolder);
        AwakeObjects();
        AwakeAssets();
        AwakeSettings();
        AwakePlay();
    }

    private void Update()
    {
        if (IsLoading && --m_loadFramesLeft <= 0) FinishLoad();
        UpdateObjects();
        UpdateAssets();
        UpdateSettings();
        UpdatePlay();
    }

    /// <summary>The editor's shutdown; clears the instance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (Instance == this) Instance = null;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public EditorAvailableModManager GetAvailableModManager()
    {
        return m_availableModManager;
    }

    /// <summary>Opens the mod folder at <paramref name="path"/>; it loads over the next frames.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenMod(string path)
    {
        PummelMod mod = PummelMod.Read(path);
        SetCurrentMod(mod);
        BeginLoad();
    }

    /// <summary>Creates the folder of a new mod at <paramref name="path"/> and opens it; its data files
    /// are written once it has loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewMod(string path, PummelModType type, string description)
    {
        PummelMod mod = PummelMod.CreateNew(path, type, description);
        SetCurrentMod(mod);
        BeginLoad();
    }

    /// <summary>Makes <paramref name="mod"/> the open mod; null closes the open one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentMod(PummelMod mod)
    {
        if (m_currentMod != null) UnloadMod(m_currentMod);
        m_currentMod = mod;
        IsLoading = false;
    }

    /// <summary>Writes the open mod's data files.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveCurrentMod(bool showSaveSpinner)
    {
        PummelMod mod = m_currentMod;
        if (mod == null || !mod.IsLoaded) return;
        mod.WriteData();
        SaveObjects(mod);
        SaveAssets(mod);
        SaveSettings(mod);
        Debug.Log("Saved mod '" + mod.GetModName() + "'");
    }

    private void BeginLoad()
    {
        IsLoading = true;
        m_loadFramesLeft = LoadFrames;
    }

    private void FinishLoad()
    {
        IsLoading = false;
        PummelMod mod = m_currentMod;
        if (mod == null) return;
        if (mod.lastResult != ModLoadResult.Success)
        {
            // The editor drops a mod that failed to load.
            Debug.LogError("Failed to load mod at '" + mod.GetModPath() + "': " + mod.lastResult);
            m_currentMod = null;
            return;
        }
        // The scene's objects refer to the mod's assets, so those load first into the emptied scene.
        ResetScene();
        LoadAssets(mod);
        LoadObjects(mod);
        LoadSettings(mod);
        mod.IsLoaded = true;
        // A new mod's data files are written once it has loaded.
        if (!File.Exists(mod.MetaDataPath)) SaveCurrentMod(false);
        m_availableModManager.Refresh(ModFolder);
    }

    private void UnloadMod(PummelMod mod)
    {
        UnloadObjects(mod);
        UnloadAssets(mod);
        UnloadSettings(mod);
        mod.IsLoaded = false;
    }

    // Hooks of the editor's other parts (each implemented, if at all, in that part's own file).
    partial void AwakeObjects();
    partial void AwakeAssets();
    partial void AwakeSettings();
    partial void AwakePlay();
    partial void UpdateObjects();
    partial void UpdateAssets();
    partial void UpdateSettings();
    partial void UpdatePlay();
    partial void LoadObjects(PummelMod mod);
    partial void LoadAssets(PummelMod mod);
    partial void LoadSettings(PummelMod mod);
    partial void UnloadObjects(PummelMod mod);
    partial void UnloadAssets(PummelMod mod);
    partial void UnloadSettings(PummelMod mod);
    partial void SaveObjects(PummelMod mod);
    partial void SaveAssets(PummelMod mod);
    partial void SaveSettings(PummelMod mod);
}

public enum EditorState
{
    EditMode = 0,
    EnterPlayMode,
    InPlayMode,
    ExitPlayMode,
}
