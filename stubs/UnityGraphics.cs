// Stand-in for Unity's rendering types (not the real engine): textures are plain pixel arrays in
// memory, materials plain property tables, and a blit a pixel copy. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB, Linear }

    public class Texture : Object
    {
        internal Color32[] m_pixels;
        internal bool m_readable = true;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }

        /// Nearest-pixel read, as a blit samples its source.
        internal Color32 Sample(int x, int y, int w, int h) =>
            m_pixels[Math.Min(height - 1, y * height / h) * width + Math.Min(width - 1, x * width / w)];
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height) { }

        public void SetPixels32(Color32[] colors)
        {
            if (!m_readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32: wrong pixel count");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// After makeNoLongerReadable the pixels can be reached only through a blit.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_readable = false;
        }

        /// Copies the source rectangle of the active render texture to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // When no render texture is active, this stub throws, while Unity then reads from the
            // screen.
            var from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: no active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = from.m_pixels[sy * from.width + sx];
                }
        }

        public Color32[] GetPixels32()
        {
            if (!m_readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
            return (Color32[])m_pixels.Clone();
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always creates a new texture and ignores the depth, format and read-write arguments,
        /// while Unity may hand back a pooled one released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>
        /// A null destination throws here, while Unity blits to the screen in that case.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample(x, y, dest.width, dest.height);
        }
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
    }

    /// A property exists once it has been given a value (there is no shader behind it).
    public class Material : Object
    {
        private readonly Dictionary<int, Texture> m_textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        /// A blank material, as the stand-in's own visuals make (Unity makes one from a shader).
        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            m_textures = new Dictionary<int, Texture>(source.m_textures);
            m_colors = new Dictionary<int, Color>(source.m_colors);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public bool HasProperty(int nameID) => m_textures.ContainsKey(nameID) || m_colors.ContainsKey(nameID);
        public Texture GetTexture(int nameID) => m_textures.TryGetValue(nameID, out var t) ? t : null;
        public void SetTexture(int nameID, Texture value) => m_textures[nameID] = value;
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; }
    }

    /// The settings of a force field, kept as plain values.
    public sealed class ParticleSystemForceField : Component
    {
        public int shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; }
        public Vector3 length { get; set; }
        public float gravityFocus { get; set; }
        public Vector2 rotationRandomness { get; set; }
        public bool multiplyDragByParticleSize { get; set; }
        public bool multiplyDragByParticleVelocity { get; set; }
        public Texture vectorField { get; set; }
        public float directionX { get; set; }
        public float directionY { get; set; }
        public float directionZ { get; set; }
        public float gravity { get; set; }
        public float rotationSpeed { get; set; }
        public float rotationAttraction { get; set; }
        public float drag { get; set; }
        public float vectorFieldSpeed { get; set; }
        public float vectorFieldAttraction { get; set; }
    }
}
