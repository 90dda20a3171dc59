// Stand-in for the Unity engine's rendering data and asset bundles. Nothing is drawn: materials,
// shaders, textures, meshes, renderers, colliders and LOD groups hold the values that are set on
// them, pixels are copied on the CPU, and an asset bundle reads the text placeholder that lists its
// assets ("Type name" a line) and hands out blank assets of those types and names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>
        {
            ["Custom/Piece"] = new Shader("Custom/Piece",
                ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture),
                ("_BumpMap", ShaderPropertyType.Texture), ("_BumpScale", ShaderPropertyType.Float),
                ("_EmissionMap", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
                ("_MetallicTex", ShaderPropertyType.Texture), ("_Metallic", ShaderPropertyType.Range),
                ("_Glossiness", ShaderPropertyType.Range), ("_MetallicAlphaGloss", ShaderPropertyType.Range),
                ("_MetalColor", ShaderPropertyType.Color)),
        };

        private readonly (string name, ShaderPropertyType type)[] m_properties;

        private Shader(string name, params (string, ShaderPropertyType)[] properties)
        {
            this.name = name;
            m_properties = properties;
        }

        public static Shader Find(string name) => Shaders.TryGetValue(name, out var s) ? s : null;
        public int GetPropertyCount() => m_properties.Length;
        public string GetPropertyName(int index) => m_properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => m_properties[index].type;
        internal bool Has(string property) => Array.Exists(m_properties, p => p.name == property);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        public Shader shader;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset = Vector2.zero;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
        }

        public bool HasProperty(string property) => shader != null && shader.Has(property);
        public void SetTexture(string property, Texture value) => m_values[property] = value;
        public void SetColor(string property, Color value) => m_values[property] = value;
        public void SetFloat(string property, float value) => m_values[property] = value;
        public Texture GetTexture(string property) => m_values.TryGetValue(property, out var v) ? v as Texture : null;
        public Color GetColor(string property) => m_values.TryGetValue(property, out var v) ? (Color)v : default;
    }

    public class Texture : Object
    {
        internal Color32[] m_pixels;
        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored in this stub, so every texture
        /// holds Color32 pixels without mipmaps, while Unity uses them to pick the pixel format,
        /// build a mip chain and choose the color space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);

        /// <summary>Copies a block of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (var y = 0; y < (int)source.height; y++)
                for (var x = 0; x < (int)source.width; x++)
                    m_pixels[(destY + y) * width + destX + x] = from.m_pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        // Uploads to the graphics card, which is not there.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height) : base(width, height) { }
        /// <summary>
        /// Each call makes a new texture and ignores depthBuffer, format and readWrite, and
        /// ReleaseTemporary destroys it, while Unity keeps released temporaries in a pool and hands
        /// them out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, sampling the nearest pixel when the sizes differ.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // This stub leaves RenderTexture.active as it was, unlike Unity, where dest is the
            // active render target after a blit.
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object { }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_lods = new LOD[0];
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => (LOD[])m_lods.Clone();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        // Bounds are only used to cull what is drawn.
        public void RecalculateBounds() { }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item" };
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public class AssetBundle : Object
    {
        private readonly List<(string type, string name)> m_assets;
        private readonly Dictionary<string, Object> m_loaded = new Dictionary<string, Object>();

        private AssetBundle(List<(string, string)> assets) { m_assets = assets; }

        /// <summary>Returns null when the data lists no assets.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var assets = new List<(string, string)>();
            foreach (var line in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2) assets.Add((parts[0], parts[1]));
            }
            return assets.Count > 0 ? new AssetBundle(assets) : null;
        }

        /// <summary>
        /// Gives each listed name in lower case, while Unity gives the lowercased asset paths, with
        /// folders and file extension.
        /// </summary>
        public string[] GetAllAssetNames() => m_assets.Select(a => a.name.ToLowerInvariant()).ToArray();

        public T LoadAsset<T>(string name) where T : Object
        {
            // The listed type must match T by name exactly, so asking for a base type such as
            // Object or Texture finds nothing, while Unity also returns an asset whose type
            // derives from T.
            if (!m_assets.Contains((typeof(T).Name, name))) return null;
            if (!m_loaded.TryGetValue(name, out var asset)) m_loaded[name] = asset = Blank(typeof(T), name);
            return asset as T;
        }

        private static Object Blank(Type type, string name)
        {
            if (type == typeof(Texture2D)) return new Texture2D(4, 4) { name = name };
            if (type == typeof(Sprite)) return new Sprite { name = name };
            if (type != typeof(GameObject)) return null;
            // The model: a unit box, kept out of the scene as an asset is.
            var go = new GameObject(name);
            DontDestroyOnLoad(go);
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            return go;
        }
    }
}
