// Stand-in for the game's mod (Assembly-CSharp): a mod as the Mod Editor holds it, with its metadata
// (Data/Meta.json) and Workshop item (Data/WorkshopItem.json) in its folder.
using System.IO;

public partial class PummelMod
{
    public string m_modRootDirectory;

    public ModLoadResult lastResult;

    public ModWorkshopItem workshopItem;

    private ModMetaData m_metaData;

    protected PummelModType m_modType;

    public PummelModType ModType
    {
        get { return m_modType; }
    }

    public bool IsLoaded { get; internal set; }

    public virtual bool UsesHierarchy
    {
        get { return true; }
    }

    public virtual bool UsesLighting
    {
        get { return true; }
    }

    public virtual bool UsesPostProcessing
    {
        get { return true; }
    }

    private string DataFolder
    {
        get { return Path.Combine(m_modRootDirectory, "Data"); }
    }

    /// <summary>The file <paramref name="name"/> in the mod's Data folder.</summary>
    internal string DataFile(string name)
    {
        return Path.Combine(DataFolder, name);
    }

    internal string MetaDataPath
    {
        get { return Path.Combine(DataFolder, "Meta.json"); }
    }

    private string WorkshopItemPath
    {
        get { return Path.Combine(DataFolder, "WorkshopItem.json"); }
    }

    public string GetModName()
    {
        return m_metaData != null ? m_metaData.Name : null;
    }

    public string GetModPath()
    {
        return m_modRootDirectory;
    }

    /// <summary>A new mod of <paramref name="type"/> in <paramref name="path"/>, with its empty folders.</summary>
    internal static PummelMod CreateNew(string path, PummelModType type, string description)
    {
        PummelMod mod = OfType(type);
        mod.m_modRootDirectory = path;
        mod.m_metaData = new ModMetaData { Name = Path.GetFileName(path), Description = description ?? "", ModType = type };
        mod.workshopItem = new ModWorkshopItem();
        Directory.CreateDirectory(mod.DataFolder);
        foreach (string sub in new[] { "Textures", "Props", "Audio", "Materials", "Prefabs" })
            Directory.CreateDirectory(Path.Combine(path, "Assets", sub));
        return mod;
    }

    /// <summary>The mod in the folder <paramref name="path"/>, read from its data files;
    /// <see cref="lastResult"/> tells whether they could be read.</summary>
    internal static PummelMod Read(string path)
    {
        ModMetaData meta;
        ModLoadResult result = ModDataReaderWriter.LoadObjectFromJson(Path.Combine(path, "Data", "Meta.json"), out meta);
        PummelMod mod = OfType(meta != null ? meta.ModType : PummelModType.Minigame);
        mod.m_modRootDirectory = path;
        mod.m_metaData = meta;
        mod.lastResult = result;
        ModWorkshopItem item;
        if (ModDataReaderWriter.LoadObjectFromJson(mod.WorkshopItemPath, out item) != ModLoadResult.Success || item == null)
            item = new ModWorkshopItem();
        mod.workshopItem = item;
        return mod;
    }

    /// <summary>Writes Data/Meta.json and Data/WorkshopItem.json.</summary>
    internal void WriteData()
    {
        Directory.CreateDirectory(DataFolder);
        ModDataReaderWriter.SaveObjectToJson(MetaDataPath, m_metaData);
        ModDataReaderWriter.SaveObjectToJson(WorkshopItemPath, workshopItem);
    }

    private static PummelMod OfType(PummelModType type)
    {
        PummelMod mod = null;
        CreateOfType(type, ref mod);
        if (mod == null) mod = new PummelMod();
        mod.m_modType = type;
        return mod;
    }

    /// <summary>The mod class of a type (MinigameMod, BoardMod, ...); implemented by the settings part.</summary>
    static partial void CreateOfType(PummelModType type, ref PummelMod mod);
}

public enum PummelModType
{
    Minigame,
    Board,
    BoardSpace,
}
