// Stand-in for the Unity engine (UnityEngine.CoreModule): shaders, materials, meshes, cameras, renderers and audio clips (nothing is drawn or played).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color = 0,
        Vector = 1,
        Float = 2,
        Range = 3,
        Texture = 4,
    }
}

namespace UnityEngine
{
    /// <summary>
    /// A shader known by name with its property table. Shader.Find gives one shader object per
    /// name; the shaders the game's materials use carry their properties, any other name none.
    /// </summary>
    public sealed partial class Shader : Object
    {
        internal sealed class Prop
        {
            public string Name;
            public ShaderPropertyType Type;
            public float Min;
            public float Max;
            public object Default;
        }

        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        internal readonly List<Prop> m_props = new List<Prop>();

        private Shader(string name)
        {
            this.name = name;
            foreach (Prop p in KnownProperties(name))
            {
                m_props.Add(p);
            }
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (s_shaders)
            {
                // Unlike Unity, which returns null for an unknown shader name, this stub creates
                // and caches a shader for any non-empty name; a name outside the known table gets
                // zero properties.
                if (!s_shaders.TryGetValue(name, out Shader s) || s == null)
                {
                    s = new Shader(name);
                    s_shaders[name] = s;
                }
                return s;
            }
        }

        public int GetPropertyCount()
        {
            return m_props.Count;
        }

        public int FindPropertyIndex(string propertyName)
        {
            return m_props.FindIndex(p => p.Name == propertyName);
        }

        public string GetPropertyName(int propertyIndex)
        {
            return m_props[propertyIndex].Name;
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            return m_props[propertyIndex].Type;
        }

        public Vector2 GetPropertyRangeLimits(int propertyIndex)
        {
            Prop p = m_props[propertyIndex];
            if (p.Type != ShaderPropertyType.Range)
            {
                throw new ArgumentException("Property is not a Range");
            }
            return new Vector2(p.Min, p.Max);
        }

        private static Prop C(string n, Color d) => new Prop { Name = n, Type = ShaderPropertyType.Color, Default = d };

        private static Prop T(string n) => new Prop { Name = n, Type = ShaderPropertyType.Texture };

        private static Prop F(string n, float d) => new Prop { Name = n, Type = ShaderPropertyType.Float, Default = d };

        private static Prop R(string n, float min, float max, float d) =>
            new Prop { Name = n, Type = ShaderPropertyType.Range, Min = min, Max = max, Default = d };

        private static IEnumerable<Prop> KnownProperties(string name)
        {
            switch (name)
            {
                case "Standard":
                case "Standard Decal Receiver":
                    return new[]
                    {
                        C("_Color", Color.white), T("_MainTex"), R("_Cutoff", 0f, 1f, 0.5f),
                        R("_Glossiness", 0f, 1f, 0.5f), R("_GlossMapScale", 0f, 1f, 1f), F("_SmoothnessTextureChannel", 0f),
                        R("_Metallic", 0f, 1f, 0f), T("_MetallicGlossMap"), F("_SpecularHighlights", 1f), F("_GlossyReflections", 1f),
                        F("_BumpScale", 1f), T("_BumpMap"), R("_Parallax", 0.005f, 0.08f, 0.02f), T("_ParallaxMap"),
                        R("_OcclusionStrength", 0f, 1f, 1f), T("_OcclusionMap"), C("_EmissionColor", Color.black), T("_EmissionMap"),
                        T("_DetailMask"), T("_DetailAlbedoMap"), F("_DetailNormalMapScale", 1f), T("_DetailNormalMap"), F("_UVSec", 0f),
                        F("_Mode", 0f), F("_SrcBlend", 1f), F("_DstBlend", 0f), F("_ZWrite", 1f),
                    };
                case "Custom/ModBoardSpaceShader":
                    return new[]
                    {
                        T("_MainTex"), C("_EdgeColor", Color.white), C("_InsideColor", Color.white), C("_IconColor", Color.white),
                        R("_Metallic", 0f, 1f, 0f), R("_Glossiness", 0f, 1f, 0.5f), R("_IconScale", 0f, 2f, 1f),
                    };
                case "Particles/Additive Intensify Mod":
                    return new[]
                    {
                        C("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)), T("_MainTex"), R("_InvFade", 0.01f, 3f, 1f), R("_Glow", 0f, 10f, 1f),
                    };
                case "Legacy Shaders/Particles/Alpha Blended Mod":
                    return new[]
                    {
                        C("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f)), T("_MainTex"), R("_InvFade", 0.01f, 3f, 1f),
                    };
                default:
                    return new Prop[0];
            }
        }
    }

    /// <summary>A material: a shader plus named property values and keywords.</summary>
    public partial class Material : Object
    {
        private Shader m_shader;
        private Dictionary<string, object> m_values = new Dictionary<string, object>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            m_shader = shader;
            name = "";
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        public string[] shaderKeywords
        {
            get { return m_keywords.ToArray(); }
            set { m_keywords = new HashSet<string>(value ?? new string[0]); }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        public bool HasProperty(string name)
        {
            return (m_shader != null && m_shader.FindPropertyIndex(name) >= 0) || m_values.ContainsKey(name);
        }

        private object Get(string name)
        {
            if (m_values.TryGetValue(name, out object v))
            {
                return v;
            }
            int i = m_shader == null ? -1 : m_shader.FindPropertyIndex(name);
            return i < 0 ? null : m_shader.m_props[i].Default;
        }

        public float GetFloat(string name)
        {
            object v = Get(name);
            return v is float f ? f : v is int n ? n : 0f;
        }

        public void SetFloat(string name, float value)
        {
            m_values[name] = value;
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetInt(string name, int value)
        {
            m_values[name] = (float)value;
        }

        public Color GetColor(string name)
        {
            object v = Get(name);
            return v is Color c ? c : v is Vector4 w ? (Color)w : Color.clear;
        }

        public void SetColor(string name, Color value)
        {
            m_values[name] = value;
        }

        public Texture GetTexture(string name)
        {
            return Get(name) as Texture;
        }

        public void SetTexture(string name, Texture value)
        {
            m_values[name] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            return m_values.TryGetValue(name + "_ST", out object v) && v is Vector4 st ? new Vector2(st.x, st.y) : Vector2.one;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            Vector2 offset = GetTextureOffset(name);
            m_values[name + "_ST"] = new Vector4(value.x, value.y, offset.x, offset.y);
        }

        public Vector2 GetTextureOffset(string name)
        {
            return m_values.TryGetValue(name + "_ST", out object v) && v is Vector4 st ? new Vector2(st.z, st.w) : Vector2.zero;
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector2 scale = GetTextureScale(name);
            m_values[name + "_ST"] = new Vector4(scale.x, scale.y, value.x, value.y);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return m_keywords.Contains(keyword);
        }

        public void EnableKeyword(string keyword)
        {
            m_keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            m_keywords.Remove(keyword);
        }
    }

    /// <summary>Mesh data: vertices and the index lists of its sub-meshes.</summary>
    public sealed partial class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Mesh()
        {
            name = "";
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { m_vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set { m_normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        }

        public int vertexCount => m_vertices.Length;

        public int subMeshCount
        {
            get { return m_subMeshes.Count; }
            set
            {
                while (m_subMeshes.Count < value)
                {
                    m_subMeshes.Add(new int[0]);
                }
                if (value >= 0 && m_subMeshes.Count > value)
                {
                    m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
                }
            }
        }

        public int[] triangles
        {
            get { return m_subMeshes.SelectMany(s => s).ToArray(); }
            // No index is checked against the vertex count here, whereas Unity rejects triangles
            // that refer to vertices past the end of the vertex array.
            set { m_subMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() }; }
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)m_subMeshes[submesh].Length;
        }

        /// <summary>Face normals of the triangles, averaged per vertex.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_vertices[tris[i]], b = m_vertices[tris[i + 1]], c = m_vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            m_normals = n;
        }
    }

    /// <summary>A camera; nothing is rendered.</summary>
    public partial class Camera : Behaviour
    {
    }

    /// <summary>Draws a mesh with materials; here it only holds them.</summary>
    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public Material[] sharedMaterials
        {
            get { return (Material[])m_materials.Clone(); }
            set { m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        }
    }

    /// <summary>Audio samples: only the length, rate and channel count are kept.</summary>
    public sealed partial class AudioClip : Object
    {
        private int m_samples;
        private int m_channels;
        private int m_frequency;

        private AudioClip()
        {
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // The stream flag is ignored and no sample data is stored, unlike Unity, where the
            // clip holds samples that can be read and written.
            return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency };
        }

        public int samples => m_samples;

        public int channels => m_channels;

        public int frequency => m_frequency;

        public float length => m_frequency == 0 ? 0f : (float)m_samples / m_frequency;
    }

    /// <summary>Plays a clip: isPlaying and time follow the frame clock.</summary>
    public partial class AudioSource : Behaviour
    {
        private float m_startTime = -1f;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public bool isPlaying
        {
            get
            {
                if (m_startTime < 0f || clip == null)
                {
                    return false;
                }
                // Pitch is ignored here, so a clip always stops after exactly its length in
                // frame-clock seconds; in Unity, playback speed follows pitch.
                return loop || Time.time - m_startTime < clip.length;
            }
        }

        public float time
        {
            get
            {
                if (m_startTime < 0f || clip == null || clip.length <= 0f)
                {
                    return 0f;
                }
                float t = Time.time - m_startTime;
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
            set { m_startTime = Time.time - value; }
        }

        public void Play()
        {
            m_startTime = Time.time;
        }

        public void Stop()
        {
            m_startTime = -1f;
        }
    }
}
