// Stand-in for UnityEngine's Shader, Material, MaterialPropertyBlock, Renderer, textures and sprites, written from the plug-in's calls. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader: a name and the property names it declares.</summary>
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        private static readonly Dictionary<string, Shader> s_registered = new Dictionary<string, Shader>();

        internal readonly HashSet<string> m_properties = new HashSet<string>();

        internal Shader()
        {
        }

        /// <summary>Stand-in: makes a shader with the given property names that Shader.Find can find.</summary>
        public static Shader Register(string name, params string[] properties)
        {
            Shader shader = new Shader();
            shader.m_name = name;
            shader.m_properties.UnionWith(properties);
            s_registered[name] = shader;
            return shader;
        }

        /// <summary>A registered shader of that name, or null.</summary>
        public static Shader Find(string name)
        {
            // Only shaders made with Register are found here. Unity's Shader.Find looks up the
            // shaders included in the build, and returns null when there is no match.
            return s_registered.TryGetValue(name, out Shader shader) && shader != null ? shader : null;
        }

        /// <summary>A stable id per property name.</summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id))
            {
                id = s_names.Count + 1;
                s_ids[name] = id;
                s_names.Add(name);
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            return id >= 1 && id <= s_names.Count ? s_names[id - 1] : "";
        }
    }

    /// <summary>A material: a shader and stored property values, keywords and tags.</summary>
    public partial class Material : Object
    {
        private Shader m_shader;
        private Dictionary<string, object> m_values = new Dictionary<string, object>();
        private HashSet<string> m_keywords = new HashSet<string>();
        private Dictionary<string, string> m_tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            m_shader = shader;
            m_name = "";
        }

        /// <summary>A copy of the source's shader, values, keywords, tags and settings.</summary>
        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_name = source.m_name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_tags = new Dictionary<string, string>(source.m_tags);
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        /// <summary>Setting it keeps only the stored values the new shader declares.</summary>
        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                foreach (string key in new List<string>(m_values.Keys))
                {
                    if (!HasProperty(Property(key)))
                        m_values.Remove(key);
                }
            }
        }

        /// <summary>The "_Color" property.</summary>
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public int renderQueue { get; set; } = -1;

        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        private static string Property(string key)
        {
            int bar = key.IndexOf('|');
            return bar < 0 ? key : key.Substring(0, bar);
        }

        private T Get<T>(string key, T fallback)
        {
            return m_values.TryGetValue(key, out object v) && v is T t ? t : fallback;
        }

        /// <summary>Whether the shader declares the property.</summary>
        public bool HasProperty(string name)
        {
            return m_shader != null && m_shader.m_properties.Contains(name);
        }

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public Color GetColor(string name) => Get(name, Color.clear);
        public void SetColor(string name, Color value) => m_values[name] = value;

        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => m_values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        /// <summary>Ints are stored as floats, as the shader reads them.</summary>
        public void SetInt(string name, int value) => SetFloat(name, value);

        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => m_values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        public Vector2 GetTextureScale(int nameID) => Get(Shader.NameOf(nameID) + "|scale", Vector2.one);
        public void SetTextureScale(int nameID, Vector2 value) => m_values[Shader.NameOf(nameID) + "|scale"] = value;
        public Vector2 GetTextureOffset(int nameID) => Get(Shader.NameOf(nameID) + "|offset", Vector2.zero);
        public void SetTextureOffset(int nameID, Vector2 value) => m_values[Shader.NameOf(nameID) + "|offset"] = value;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public void SetOverrideTag(string tag, string val) => m_tags[tag] = val;

        /// <summary>
        /// Only tags set with SetOverrideTag are returned, and searchFallbacks is ignored. Unity's
        /// GetTag also reads the tags the shader itself declares, and with searchFallbacks it reads
        /// those of fallback shaders too.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => m_tags.TryGetValue(tag, out string v) ? v : "";
    }

    /// <summary>Per-renderer property overrides; unset values read as 0 or clear.</summary>
    public sealed partial class MaterialPropertyBlock
    {
        internal Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void Clear() => m_values.Clear();

        public float GetFloat(string name) => m_values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public Color GetColor(string name) => m_values.TryGetValue(name, out object v) && v is Color c ? c : Color.clear;
        public void SetColor(string name, Color value) => m_values[name] = value;
    }

    /// <summary>
    /// Holds material slots and property blocks. Reading materials gives this renderer its own
    /// copies of the shared materials (once); setting them stores the array. The property-block
    /// calls throw MissingReferenceException on a destroyed renderer.
    /// </summary>
    public partial class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private bool[] m_instanced = new bool[0];
        private readonly Dictionary<int, Dictionary<string, object>> m_blocks = new Dictionary<int, Dictionary<string, object>>();

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set
            {
                m_materials = (Material[])value.Clone();
                m_instanced = new bool[m_materials.Length];
            }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    if (!m_instanced[i] && m_materials[i] != null)
                    {
                        m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                        m_instanced[i] = true;
                    }
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                m_materials = (Material[])value.Clone();
                m_instanced = new bool[m_materials.Length];
                for (int i = 0; i < m_instanced.Length; i++)
                    m_instanced[i] = true;
            }
        }

        /// <summary>Overwrites the block with the values stored for that material slot.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            ThrowIfDestroyed();
            properties.m_values = m_blocks.TryGetValue(materialIndex, out Dictionary<string, object> values)
                ? new Dictionary<string, object>(values)
                : new Dictionary<string, object>();
        }

        /// <summary>Stores a copy of the block's values for that material slot.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            ThrowIfDestroyed();
            m_blocks[materialIndex] = new Dictionary<string, object>(properties.m_values);
        }
    }

    public partial class ParticleSystem : Component
    {
    }

    public partial class Texture : Object
    {
        internal Texture()
        {
        }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture whose pixels are stored.</summary>
    public partial class Texture2D : Texture
    {
        private readonly int m_width;
        private readonly Color[] m_pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored and pixels are kept as Colors. Unity
        /// allocates the texture in the given format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_pixels = new Color[width * height];
        }

        /// <summary>A blank texture of that size, as a loaded asset is here.</summary>
        internal Texture2D() : this(0, 0, TextureFormat.ARGB32, false)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Here, an x at or past the width writes into the next row, and a y past the height
            // throws. Unity's SetPixel clamps or repeats out-of-range coordinates according to the
            // wrap mode.
            m_pixels[y * m_width + x] = color;
        }

        /// <summary>
        /// This does nothing here. Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }
    }

    public partial class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Only the texture is kept. The rect, pivot and pixelsPerUnit, which Unity's
            // Sprite.Create uses to cut and place the sprite, are ignored.
            return new Sprite { texture = texture };
        }
    }

    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive = 1,
        EmissiveIsBlack = 4
    }

    public enum TextureFormat
    {
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Clamp = 1
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
