// Stand-in for the game engine: textures (Texture2D keeps its pixels and decodes PNG), render textures, cubemaps and sprites.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public class Texture : Object
    {
        internal int texWidth, texHeight;

        public int width => texWidth;
        public int height => texHeight;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual bool isReadable => false;
    }

    // Pixels are held row by row from the bottom row up, as the engine orders them.
    public class Texture2D : Texture
    {
        static Texture2D white;
        Color[] pixels;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            texWidth = width;
            texHeight = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        internal TextureFormat format { get; private set; }
        public override bool isReadable => readable;

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, Color.white);
                }
                return white;
            }
        }

        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= texWidth || y >= texHeight) return;
            pixels[y * texWidth + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data to be written");
            pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data to be written");
            var data = new Color[colors.Length];
            for (int i = 0; i < data.Length; i++) data[i] = colors[i];
            pixels = data;
        }

        /// <summary>
        /// updateMipmaps is ignored because no mip levels are kept, and nothing is uploaded; only
        /// the readability flag changes here, whereas Unity recalculates the mips from level 0 and
        /// sends the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) readable = false;
        }

        // Reading from the screen gives nothing here, since nothing is drawn.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) => CheckReadable();

        internal Color[] RawPixels => pixels;

        // Takes decoded pixels and their size, as an image load does.
        internal void Load(int width, int height, Color[] data, bool markNonReadable)
        {
            texWidth = width;
            texHeight = height;
            format = TextureFormat.RGBA32;
            pixels = data;
            readable = !markNonReadable;
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] faces = new Color[6][];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            texWidth = texHeight = width;
            for (int i = 0; i < 6; i++) faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != faces[(int)face].Length) throw new ArgumentException("Cubemap.SetPixels: size of data to be filled was larger than the size of data to be written");
            faces[(int)face] = (Color[])colors.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal void CopyFace(int face, Color[] colors)
        {
            if (colors.Length == faces[face].Length) faces[face] = (Color[])colors.Clone();
        }
    }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();
        bool created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            texWidth = width;
            texHeight = height;
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }

        internal int depth { get; }
        internal RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;

        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;

        /// <summary>
        /// Pooled textures are matched on size, depth and format only, and the pool never drops
        /// one, whereas Unity also matches antialiasing and frees temporaries left unused for a few
        /// frames.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                RenderTexture free = pool[i];
                if (free != null && free.width == width && free.height == height && free.depth == depthBuffer && free.format == format)
                {
                    pool.RemoveAt(i);
                    return free;
                }
            }
            var texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (!pool.Contains(temp)) pool.Add(temp);
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }
        internal Vector2 pivot { get; private set; }
        internal float pixelsPerUnit { get; private set; }
        internal Vector4 border { get; private set; }

        // The box of the sprite's quad in its own units, the pivot at the origin.
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * .5f - pivot.x) / pixelsPerUnit, (rect.height * .5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }

        /// <summary>
        /// extrude and meshType are ignored, so the sprite's shape is always its full rectangle; in
        /// Unity a Tight sprite gets a mesh trimmed to its opaque pixels, and its bounds follow
        /// that mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }

        // The fallback physics shape: one outline around the sprite's rectangle.
        public int GetPhysicsShapeCount() => 1;

        public int GetPhysicsShape(int shapeIdx, List<Vector2> physicsShape)
        {
            if (shapeIdx != 0) throw new IndexOutOfRangeException("Index(" + shapeIdx + ") is out of bounds(0 - 0)");
            Bounds b = bounds;
            physicsShape.Clear();
            physicsShape.Add(new Vector2(b.min.x, b.min.y));
            physicsShape.Add(new Vector2(b.min.x, b.max.y));
            physicsShape.Add(new Vector2(b.max.x, b.max.y));
            physicsShape.Add(new Vector2(b.max.x, b.min.y));
            return physicsShape.Count;
        }
    }

    public static class ImageConversion
    {
        // Decodes a PNG (or another image that stb reads) into the texture, taking its size; false if the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) throw new ArgumentNullException(nameof(data));
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int width = image.Width, height = image.Height;
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int row = (height - 1 - y) * width * 4;
                for (int x = 0; x < width; x++)
                {
                    int i = row + x * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            tex.Load(width, height, pixels, markNonReadable);
            return true;
        }
    }
}
