// Stand-in for the game's mod data (Assembly-CSharp): the metadata and Workshop item stored in a mod's
// Data folder, the JSON reader/writer for them, and the editor's list of available mods.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

[Serializable]
public partial class ModMetaData
{
    public string Name;
    public string Description;
    public PummelModType ModType;
}

[Serializable]
public partial class ModWorkshopItem
{
    public const ulong DefaultWorkshopID = 0;

    public ulong publishedFileId = DefaultWorkshopID;
    public SerializableGuid previewImageGuid;
    public List<WorkshopPreviewFile> previewFiles = new List<WorkshopPreviewFile>();
}

[Serializable]
public partial class WorkshopPreviewFile
{
    public SerializableGuid guid;
}

public enum ModLoadResult
{
    Success,
    FileNotFound,
    InvalidData,
}

public static partial class ModDataReaderWriter
{
    private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
    {
        Formatting = Formatting.Indented,
        Converters = { new GuidConverter() },
    };

    public static ModLoadResult LoadObjectFromJson<T>(string path, out T obj)
    {
        obj = default(T);
        if (!File.Exists(path)) return ModLoadResult.FileNotFound;
        try
        {
            obj = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), s_settings);
        }
        catch (Exception)
        {
            return ModLoadResult.InvalidData;
        }
        return obj == null ? ModLoadResult.InvalidData : ModLoadResult.Success;
    }

    public static void SaveObjectToJson(string path, object obj)
    {
        File.WriteAllText(path, JsonConvert.SerializeObject(obj, s_settings));
    }

    /// <summary>Stores a SerializableGuid as its text.</summary>
    private sealed class GuidConverter : JsonConverter<SerializableGuid>
    {
        public override void WriteJson(JsonWriter writer, SerializableGuid value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        public override SerializableGuid ReadJson(JsonReader reader, Type objectType, SerializableGuid existingValue,
                                                  bool hasExistingValue, JsonSerializer serializer)
        {
            Guid g;
            return Guid.TryParse(reader.Value as string, out g) ? new SerializableGuid(g) : SerializableGuid.Empty;
        }
    }
}

public partial class EditorAvailableMod
{
    public EditorAvailableMod(string modName, string modFolderName, PummelModType modType, DateTime lastModified)
    {
        ModName = modName;
        ModFolderName = modFolderName;
        ModType = modType;
    }

    public string ModName { get; private set; }

    public string ModFolderName { get; private set; }

    public PummelModType ModType { get; private set; }
}

public partial class EditorAvailableModManager
{
    private readonly List<EditorAvailableMod> m_availableMods = new List<EditorAvailableMod>();

    public List<EditorAvailableMod> GetAvailableMods()
    {
        return m_availableMods;
    }

    public void AddAvailableMod(EditorAvailableMod mod)
    {
        m_availableMods.Add(mod);
    }

    /// <summary>Lists every folder under <paramref name="modFolder"/> that holds a readable Data/Meta.json.</summary>
    internal void Refresh(string modFolder)
    {
        m_availableMods.Clear();
        if (!Directory.Exists(modFolder)) return;
        foreach (string dir in Directory.GetDirectories(modFolder))
        {
            string metaPath = Path.Combine(dir, "Data", "Meta.json");
            ModMetaData meta;
            if (ModDataReaderWriter.LoadObjectFromJson(metaPath, out meta) != ModLoadResult.Success) continue;
            m_availableMods.Add(new EditorAvailableMod(meta.Name, Path.GetFileName(dir), meta.ModType,
                                                      File.GetLastWriteTime(metaPath)));
        }
    }
}
