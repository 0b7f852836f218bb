// Stand-in for the game's mod data (Assembly-CSharp): the metadata and Workshop item stored in a mod's
// Data folder, the JSON reader/writer for them and for the mod's settings, and the editor's list of available mods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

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
        Converters = { new GuidConverter(), new AssetObjectConverter() },
        ContractResolver = new SerializedFieldResolver(),
        TypeNameHandling = TypeNameHandling.Auto,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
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

    /// <summary>Reads the file's values into <paramref name="obj"/>; what the file lacks keeps its value.</summary>
    internal static ModLoadResult PopulateObjectFromJson(string path, object obj)
    {
        if (!File.Exists(path)) return ModLoadResult.FileNotFound;
        try
        {
            JsonConvert.PopulateObject(File.ReadAllText(path), obj, s_settings);
        }
        catch (Exception)
        {
            return ModLoadResult.InvalidData;
        }
        return ModLoadResult.Success;
    }

    /// <summary>Keeps what the engine's serializer keeps: the fields that are public or [SerializeField] and not
    /// [NonSerialized] (every field of a struct such as Rect), up to the engine's object base; no properties.</summary>
    private sealed class SerializedFieldResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var properties = new List<JsonProperty>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(UnityEngine.Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || !(f.IsPublic || type.IsValueType || f.IsDefined(typeof(SerializeField), false))) continue;
                    JsonProperty property = CreateProperty(f, memberSerialization);
                    property.Readable = true;
                    property.Writable = true;
                    properties.Add(property);
                }
            }
            return properties;
        }
    }

    /// <summary>Stores a texture or audio clip as the guid of the asset that holds it.</summary>
    private sealed class AssetObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Texture).IsAssignableFrom(objectType) || typeof(AudioClip).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            ModAsset asset = WorkshopController.Instance.GetAssetWithObject((UnityEngine.Object)value);
            writer.WriteValue(asset != null ? asset.guid.ToString() : null);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            Guid g;
            ModAsset asset = Guid.TryParse(reader.Value as string, out g) && EditorSystem.Instance != null
                ? EditorSystem.Instance.GetAssetWithGuid(new SerializableGuid(g)) : null;
            UnityEngine.Object obj = asset != null ? asset.unityObjectAddressable : null;
            return objectType.IsInstanceOfType(obj) ? obj : null;
        }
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
