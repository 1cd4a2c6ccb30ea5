// Stand-in for Unity's textures: Texture, Texture2D, RenderTexture, Graphics.Blit, Sprite and ImageConversion.
// Own code; textures hold their pixels on the CPU, rows bottom-up as in Unity. PNG coding is handed to
// StbImageSharp and StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color[] m_pixels = new Color[0];

        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int w, int h) { m_width = w; m_height = h; m_pixels = new Color[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are dropped here: no mip levels are kept and colours
        /// are not treated as linear data, whereas Unity builds a mip chain when mipChain is true
        /// and stores linear textures without sRGB conversion.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        Color[] Pixels()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            return m_pixels;
        }

        // 8-bit formats keep what a byte per channel holds.
        Color Stored(Color c)
        {
            if (format == TextureFormat.RGB24) c.a = 1f;
            return format == TextureFormat.RGBAHalf || format == TextureFormat.RGBAFloat ? c : (Color)(Color32)c;
        }

        public Color[] GetPixels() => (Color[])Pixels().Clone();
        public void SetPixels(Color[] colors)
        {
            var px = Pixels();
            if (colors.Length < px.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < px.Length; i++) px[i] = Stored(colors[i]);
        }
        public Color GetPixel(int x, int y) => Pixels()[Wrap(y, m_height) * m_width + Wrap(x, m_width)];
        public void SetPixel(int x, int y, Color color)
        {
            var px = Pixels();
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) px[y * m_width + x] = Stored(color);
        }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);

        /// <summary>
        /// Only the readability flag changes in this stub, since the pixels live on the CPU; Unity
        /// also uploads the pixels to the GPU and rebuilds the mip levels when updateMipmaps is
        /// true.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Reads the active render texture's rect (bottom-up) to (destX, destY); parts outside either are skipped.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            // With no active render texture this stub logs an error and reads nothing, while Unity
            // reads from the screen in that case.
            if (rt == null) { Debug.LogError("ReadPixels: no active RenderTexture (no screen here)"); return; }
            var px = Pixels();
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx >= 0 && fy >= 0 && fx < rt.m_width && fy < rt.m_height && tx >= 0 && ty >= 0 && tx < m_width && ty < m_height)
                        px[ty * m_width + tx] = Stored(rt.m_pixels[fy * rt.m_width + fx]);
                }
        }

        internal byte[] ToPng()
        {
            var px = Pixels();
            var data = new byte[m_width * m_height * 4];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = px[y * m_width + x];
                    int o = ((m_height - 1 - y) * m_width + x) * 4;   // PNG rows run top-down
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, m_width, m_height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        internal bool FromPng(byte[] data, bool markNonReadable)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            Resize(img.Width, img.Height);
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    int o = ((m_height - 1 - y) * m_width + x) * 4;
                    m_pixels[y * m_width + x] = Stored(new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]));
                }
            // The texture keeps the format it had before loading, so Stored still rounds the
            // loaded pixels to that format; Unity's LoadImage changes the format to suit the
            // image.
            isReadable = !markNonReadable;
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int width, int height) { Resize(width, height); }

        // No pool: a released temporary is destroyed.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (active == temp) active = null;
            DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        // Copies the source's pixels, nearest sample when the sizes differ; a null destination is the screen, which the stand-in lacks.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source.m_width == 0 || source.m_height == 0) return;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[(y * source.m_height / dest.m_height) * source.m_width + x * source.m_width / dest.m_width];
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) => tex.FromPng(data, markNonReadable);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.ToPng();
    }
}
