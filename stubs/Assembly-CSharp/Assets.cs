// Stand-in for the game's mod asset registry (Assembly-CSharp): the external asset kinds (texture, prop and its mesh, audio clip,
// material, visual script), each loading its Unity object from its own file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

public enum PummelTextureCompression
{
    Normal = 0,
    HighQuality = 1,
    None = 2,
}

public partial class PummelTexture : ModAssetExternal
{
    private PummelTextureCompression m_compression = PummelTextureCompression.Normal;
    private FilterMode m_filter = FilterMode.Bilinear;
    private TextureWrapMode m_wrapMode = TextureWrapMode.Repeat;

    public Texture2D UnityTexture
    {
        get { return unityObjectAddressable as Texture2D; }
    }

    public PummelTextureCompression GetCompression()
    {
        return m_compression;
    }

    public FilterMode GetFilterMode()
    {
        return m_filter;
    }

    public TextureWrapMode GetWrapMode()
    {
        return m_wrapMode;
    }

    /// <summary>A new texture from the file (null when the file is no readable PNG/JPEG).</summary>
    protected override UnityEngine.Object Load()
    {
        var texture = new Texture2D(2, 2);
        if (!File.Exists(filePath) || !texture.LoadImage(File.ReadAllBytes(filePath)))
        {
            return null;
        }
        texture.name = name;
        texture.filterMode = m_filter;
        texture.wrapMode = m_wrapMode;
        return texture;
    }

    protected override void WriteMeta(JObject meta)
    {
        meta["compression"] = m_compression.ToString();
        meta["filterMode"] = m_filter.ToString();
        meta["wrapMode"] = m_wrapMode.ToString();
    }

    internal override void ReadMeta(JObject meta)
    {
        Enum.TryParse((string)meta["compression"], out m_compression);
        Enum.TryParse((string)meta["filterMode"], out m_filter);
        Enum.TryParse((string)meta["wrapMode"], out m_wrapMode);
    }
}

/// <summary>The mesh inside a prop (the same .obj file).</summary>
public partial class PummelMesh : ModAssetExternal
{
    public Mesh Mesh
    {
        get { return unityObjectAddressable as Mesh; }
    }

    private bool m_recalculateNormals;

    public bool RecalculateNormals
    {
        get { return m_recalculateNormals; }
        set { m_recalculateNormals = value; }
    }

    protected override UnityEngine.Object Load()
    {
        Mesh mesh = File.Exists(filePath) ? AssetFiles.ReadObj(File.ReadAllBytes(filePath)) : null;
        if (mesh != null)
        {
            mesh.name = name;
        }
        return mesh;
    }
}

/// <summary>The component of a prop's object: its mesh and materials.</summary>
public partial class Prop : MonoBehaviour
{
    public Mesh mesh;
    public Material[] mats;
}

/// <summary>A prop imported from an .obj: its mesh asset and the object that shows it.</summary>
public partial class PummelProp : ModAssetExternal
{
    public PummelMesh MeshAsset { get; set; }

    public Prop PropInstance
    {
        get
        {
            var go = unityObjectAddressable as GameObject;
            return go != null ? go.GetComponent<Prop>() : null;
        }
    }

    /// <summary>An inactive object with the prop's mesh and one material per submesh.</summary>
    protected override UnityEngine.Object Load()
    {
        Mesh mesh = MeshAsset != null ? MeshAsset.Mesh : null;
        if (mesh == null)
        {
            return null;
        }
        var go = new GameObject(name);
        go.SetActive(false);
        Prop prop = go.AddComponent<Prop>();
        prop.mesh = mesh;
        prop.mats = new Material[mesh.subMeshCount];
        for (int i = 0; i < prop.mats.Length; i++)
        {
            prop.mats[i] = new Material(Shader.Find("Standard"));
        }
        return go;
    }

    protected override void WriteMeta(JObject meta)
    {
        meta["recalculateNormals"] = MeshAsset != null && MeshAsset.RecalculateNormals;
        if (MeshAsset != null)
        {
            meta["meshGuid"] = MeshAsset.guid.ToString();
        }
    }

    internal override void ReadMeta(JObject meta)
    {
        if (MeshAsset != null)
        {
            MeshAsset.RecalculateNormals = (bool?)meta["recalculateNormals"] ?? false;
            Guid g;
            if (Guid.TryParse((string)meta["meshGuid"], out g))
            {
                MeshAsset.guid = new SerializableGuid(g);
            }
        }
    }

    /// <summary>Reads the .obj again: a new mesh and a new material array (the editor's re-import).</summary>
    internal void Reimport()
    {
        if (MeshAsset != null)
        {
            MeshAsset.Unload();
        }
        Mesh mesh = MeshAsset != null ? MeshAsset.Mesh : null;
        Prop prop = PropInstance;
        if (mesh == null || prop == null)
        {
            Debug.LogError("Could not re-import the prop '" + name + "': the OBJ file could not be read");
            return;
        }
        prop.mesh = mesh;
        var mats = new Material[mesh.subMeshCount];
        for (int i = 0; i < mats.Length; i++)
        {
            mats[i] = i < prop.mats.Length ? prop.mats[i] : new Material(Shader.Find("Standard"));
        }
        prop.mats = mats;
    }
}

public partial class PummelAudioClip : ModAssetExternal
{
    public AudioClip UnityAudioClip
    {
        get { return unityObjectAddressable as AudioClip; }
    }

    protected override UnityEngine.Object Load()
    {
        AudioClip clip = File.Exists(filePath) ? AssetFiles.ReadAudio(File.ReadAllBytes(filePath), Path.GetExtension(filePath).ToLowerInvariant(), name) : null;
        return clip;
    }
}

public enum MaterialRenderingMode
{
    Opaque = 0,
    Cutout = 1,
    Fade = 2,
    Transparent = 3,
}

/// <summary>A material of the mod: its .pmat holds the shader and the property values.</summary>
public partial class PummelMaterial : ModAssetExternal
{
    public Material UnityMaterial
    {
        get { return unityObjectAddressable as Material; }
    }

    public void SetShader(Shader shader)
    {
        UnityMaterial.shader = shader;
    }

    /// <summary>Writes the .pmat (shader, values, keywords) and the .pmeta.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Save()
    {
        Material m = UnityMaterial;
        var data = new JObject { ["shader"] = m != null && m.shader != null ? m.shader.name : null };
        if (m != null && m.shader != null)
        {
            var values = new JObject();
            Shader s = m.shader;
            for (int i = 0; i < s.GetPropertyCount(); i++)
            {
                string prop = s.GetPropertyName(i);
                switch (s.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        Color c = m.GetColor(prop);
                        values[prop] = new JArray(c.r, c.g, c.b, c.a);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        ModAsset tex = WorkshopController.Instance.GetAssetWithObject(m.GetTexture(prop));
                        values[prop] = tex != null ? tex.guid.ToString() : null;
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        values[prop] = m.GetFloat(prop);
                        break;
                }
            }
            data["values"] = values;
            data["keywords"] = new JArray(m.shaderKeywords);
            data["tiling"] = new JArray(m.mainTextureScale.x, m.mainTextureScale.y);
            data["offset"] = new JArray(m.mainTextureOffset.x, m.mainTextureOffset.y);
        }
        File.WriteAllText(filePath, data.ToString());
        base.Save();
    }

    protected override UnityEngine.Object Load()
    {
        JObject data;
        try
        {
            data = JObject.Parse(File.ReadAllText(filePath));
        }
        catch (Exception)
        {
            return null;
        }
        Shader shader = Shader.Find((string)data["shader"] ?? "Standard") ?? Shader.Find("Standard");
        var m = new Material(shader) { name = name };
        var values = data["values"] as JObject;
        if (values != null)
        {
            foreach (JProperty p in values.Properties())
            {
                if (p.Value is JArray a && a.Count == 4)
                {
                    m.SetColor(p.Name, new Color((float)a[0], (float)a[1], (float)a[2], (float)a[3]));
                }
                else if (p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer)
                {
                    m.SetFloat(p.Name, (float)p.Value);
                }
                else if (p.Value.Type == JTokenType.String)
                {
                    Guid g;
                    EditorSystem ed = EditorSystem.Instance;
                    ModAsset tex = ed != null && Guid.TryParse((string)p.Value, out g) ? ed.GetAssetWithGuid(new SerializableGuid(g)) : null;
                    m.SetTexture(p.Name, tex != null ? tex.unityObjectAddressable as Texture : null);
                }
            }
        }
        if (data["keywords"] is JArray keywords)
        {
            foreach (JToken k in keywords)
            {
                m.EnableKeyword((string)k);
            }
        }
        if (data["tiling"] is JArray tiling && tiling.Count == 2)
        {
            m.mainTextureScale = new Vector2((float)tiling[0], (float)tiling[1]);
        }
        if (data["offset"] is JArray offset && offset.Count == 2)
        {
            m.mainTextureOffset = new Vector2((float)offset[0], (float)offset[1]);
        }
        return m;
    }

    /// <summary>A new material file with the given shader.</summary>
    internal void Create(Shader shader)
    {
        m_unityObject = new Material(shader) { name = name };
        Save();
    }
}

public partial class PummelVisualScript : ModAssetExternal
{
}

/// <summary>The Standard shader's inspector: its keywords follow the values.</summary>
public static partial class StandardShaderInspector
{
    public static void UpdateKeywords(PummelMaterial material)
    {
        Material m = material.UnityMaterial;
        if (m == null)
        {
            return;
        }
        SetKeyword(m, "_NORMALMAP", m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null);
        SetKeyword(m, "_METALLICGLOSSMAP", m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null);
        SetKeyword(m, "_PARALLAXMAP", m.HasProperty("_ParallaxMap") && m.GetTexture("_ParallaxMap") != null);
        int mode = m.HasProperty("_Mode") ? (int)m.GetFloat("_Mode") : 0;
        SetKeyword(m, "_ALPHATEST_ON", mode == (int)MaterialRenderingMode.Cutout);
        SetKeyword(m, "_ALPHABLEND_ON", mode == (int)MaterialRenderingMode.Fade);
        SetKeyword(m, "_ALPHAPREMULTIPLY_ON", mode == (int)MaterialRenderingMode.Transparent);
    }

    private static void SetKeyword(Material m, string keyword, bool on)
    {
        if (on)
        {
            m.EnableKeyword(keyword);
        }
        else
        {
            m.DisableKeyword(keyword);
        }
    }
}

/// <summary>The inspector of the other known shaders: nothing follows from their values.</summary>
public static partial class DefaultShaderInspector
{
    public static void UpdateKeywords(PummelMaterial material)
    {
    }
}

/// <summary>What the importers read from the files.</summary>
internal static class AssetFiles
{
    /// <summary>A mesh from OBJ text: its vertices and its faces as triangle fans; null without vertices.</summary>
    public static Mesh ReadObj(byte[] bytes)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (string raw in Encoding.UTF8.GetString(bytes).Split('\n'))
        {
            string[] parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4 && parts[0] == "v")
            {
                vertices.Add(new Vector3(Float(parts[1]), Float(parts[2]), Float(parts[3])));
            }
            else if (parts.Length >= 4 && parts[0] == "f")
            {
                var face = new List<int>();
                for (int i = 1; i < parts.Length; i++)
                {
                    int index;
                    if (!int.TryParse(parts[i].Split('/')[0], out index))
                    {
                        return null;
                    }
                    face.Add(index < 0 ? vertices.Count + index : index - 1);
                }
                for (int i = 1; i + 1 < face.Count; i++)
                {
                    triangles.Add(face[0]);
                    triangles.Add(face[i]);
                    triangles.Add(face[i + 1]);
                }
            }
        }
        if (vertices.Count == 0)
        {
            return null;
        }
        var mesh = new Mesh();
        mesh.vertices = vertices.ToArray();
        mesh.triangles = triangles.ToArray();
        return mesh;
    }

    private static float Float(string s)
    {
        float f;
        return float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out f) ? f : 0f;
    }

    /// <summary>A clip with the length, rate and channels from a WAV, OGG (Vorbis) or MP3 file; null when unreadable.</summary>
    public static AudioClip ReadAudio(byte[] b, string extension, string name)
    {
        try
        {
            int samples, channels, frequency;
            bool ok = extension == ".wav" ? Wav(b, out samples, out channels, out frequency)
                : extension == ".ogg" ? Ogg(b, out samples, out channels, out frequency)
                : Mp3(b, out samples, out channels, out frequency);
            return ok ? AudioClip.Create(name, samples, channels, frequency, false) : null;
        }
        catch (IndexOutOfRangeException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static bool Wav(byte[] b, out int samples, out int channels, out int frequency)
    {
        samples = channels = frequency = 0;
        int bits = 0;
        if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
        {
            return false;
        }
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = Encoding.ASCII.GetString(b, pos, 4);
            int size = BitConverter.ToInt32(b, pos + 4);
            if (id == "fmt " && size >= 16)
            {
                channels = BitConverter.ToInt16(b, pos + 10);
                frequency = BitConverter.ToInt32(b, pos + 12);
                bits = BitConverter.ToInt16(b, pos + 22);
            }
            else if (id == "data" && channels > 0 && frequency > 0 && bits > 0)
            {
                samples = Math.Min(size, b.Length - pos - 8) / (channels * bits / 8);
                return true;
            }
            pos += 8 + size + (size & 1);
        }
        return false;
    }

    private static bool Ogg(byte[] b, out int samples, out int channels, out int frequency)
    {
        samples = channels = frequency = 0;
        if (b.Length < 58 || Encoding.ASCII.GetString(b, 0, 4) != "OggS")
        {
            return false;
        }
        int packet = 27 + b[26];
        if (b[packet] != 1 || Encoding.ASCII.GetString(b, packet + 1, 6) != "vorbis")
        {
            return false;
        }
        channels = b[packet + 11];
        frequency = BitConverter.ToInt32(b, packet + 12);
        for (int pos = b.Length - 14; pos >= 0; pos--)
        {
            if (b[pos] == 'O' && b[pos + 1] == 'g' && b[pos + 2] == 'g' && b[pos + 3] == 'S')
            {
                samples = (int)BitConverter.ToInt64(b, pos + 6);
                break;
            }
        }
        return channels > 0 && frequency > 0 && samples > 0;
    }

    private static readonly int[] s_bitrates1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
    private static readonly int[] s_bitrates2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };

    /// <summary>MPEG layer III: every frame header is walked.</summary>
    private static bool Mp3(byte[] b, out int samples, out int channels, out int frequency)
    {
        samples = channels = frequency = 0;
        int pos = 0;
        if (b.Length >= 10 && Encoding.ASCII.GetString(b, 0, 3) == "ID3")
        {
            pos = 10 + ((b[6] & 0x7F) << 21 | (b[7] & 0x7F) << 14 | (b[8] & 0x7F) << 7 | (b[9] & 0x7F));
        }
        while (pos + 4 <= b.Length && b[pos] == 0xFF && (b[pos + 1] & 0xE0) == 0xE0)
        {
            int version = (b[pos + 1] >> 3) & 3;
            int bitrateIndex = b[pos + 2] >> 4;
            int rateIndex = (b[pos + 2] >> 2) & 3;
            if (version == 1 || ((b[pos + 1] >> 1) & 3) != 1 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3)
            {
                break;
            }
            frequency = new[] { 44100, 48000, 32000 }[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
            channels = (b[pos + 3] >> 6) == 3 ? 1 : 2;
            int frameSamples = version == 3 ? 1152 : 576;
            int bitrate = (version == 3 ? s_bitrates1 : s_bitrates2)[bitrateIndex] * 1000;
            samples += frameSamples;
            pos += frameSamples / 8 * bitrate / frequency + ((b[pos + 2] >> 1) & 1);
        }
        return samples > 0;
    }
}

public partial class ModAsset
{
    /// <summary>What the editor's property fields take this asset as.</summary>
    public ModReflectionType ReflectionType
    {
        get
        {
            if (this is PummelPrefab) return ModReflectionType.Prefab;
            if (this is PummelProp) return ModReflectionType.Prop;
            if (this is PummelMesh) return ModReflectionType.Mesh;
            if (this is PummelTexture || assetTypeString == "UnityEngine.Texture2D") return ModReflectionType.Texture;
            if (this is PummelMaterial || assetTypeString == "UnityEngine.Material") return ModReflectionType.Material;
            if (this is PummelAudioClip || assetTypeString == "UnityEngine.AudioClip") return ModReflectionType.Audio;
            if (assetTypeString == "UnityEngine.Shader") return ModReflectionType.Shader;
            return ModReflectionType.UNKNOWN;
        }
    }

    /// <summary>A drop on the scene view builds the asset's object under parent: a prop or a prefab instance; null for other kinds.</summary>
    public GameObject OnSceneDragDropStart(Transform parent)
    {
        if (this is PummelProp prop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<ModTransform>();
            go.AddComponent<ModProp>().prop = prop;
            return go;
        }
        if (this is PummelPrefab prefab)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<ModTransform>();
            go.AddComponent<ModPrefabInstance>().SetPrefab(prefab);
            return go;
        }
        return null;
    }

    /// <summary>The drop is done: the new object is selected.</summary>
    public void OnSceneDragDropEnd(GameObject go, bool placed)
    {
        EditorSystem ed = EditorSystem.Instance;
        if (placed && go != null && ed != null)
        {
            ed.GetSelectionManager().SetSelectedObject(go);
        }
    }
}
