/*
 * Stand-in for the engine's textures and the calls that move their pixels: Texture2D (RGBA pixels,
 * rows bottom-up as in the engine), RenderTexture, ImageConversion (PNG through the StbImageSharp
 * and StbImageWriteSharp packages, flipping rows as the engine does), Graphics.Blit (bilinear
 * resampling, honouring the source's wrap mode), Graphics.CopyTexture, GL.Clear and ReadPixels
 * (from the active render texture; with none active the screen is read, and the screen is black
 * because nothing is drawn). The GPU copy and the CPU copy of a texture are one array here.
 * Graphics.DrawMesh draws nothing.
 */
using System;
using System.IO;
using UnityEngine.Rendering;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Pixel calls read and write the px array and the size that Allocate sets; Blit, ReadPixels
    /// and GL.Clear work through a given target or RenderTexture.active; and the format, mip, depth
    /// and colour-space arguments are accepted but never stored.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        internal Color32[] px = Array.Empty<Color32>();
        internal int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int width, int height)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
            px = new Color32[w * h];
        }

        /// <summary>
        /// Mirror and MirrorOnce clamp in this stub, unlike Unity, which mirrors the coordinates.
        /// </summary>
        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);

        /// <summary>
        /// Bilinear sample at texture coordinates, texel centres at (i + 0.5) / size.
        /// </summary>
        internal Color Sample(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = px[Wrap(y0, h) * w + Wrap(x0, w)], b = px[Wrap(y0, h) * w + Wrap(x0 + 1, w)];
            Color c = px[Wrap(y0 + 1, h) * w + Wrap(x0, w)], d = px[Wrap(y0 + 1, h) * w + Wrap(x0 + 1, w)];
            return Color.Lerp(Color.Lerp(a, b, fx), Color.Lerp(c, d, fx), fy);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
        }

        /// <summary>
        /// Always true in this stub, even after LoadImage with markNonReadable, which makes a Unity
        /// texture unreadable.
        /// </summary>
        public bool isReadable => true;

        public Color32[] GetPixels32() => (Color32[])px.Clone();

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, w, h, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, px, (y + row) * w + x, blockWidth);
        }

        /// <summary>
        /// Out-of-range coordinates always clamp in this stub; Unity clamps or repeats them by the
        /// wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

        public void SetPixel(int x, int y, Color color) => px[y * w + x] = color;

        public Color GetPixelBilinear(float u, float v) => Sample(u, v);

        public void Apply() { }

        public void Apply(bool updateMipmaps) { }

        /// <summary>
        /// Copies a rectangle of the active render texture, or of the (black) screen when none is
        /// active, to destX, destY.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx >= w || dy >= h) continue;
                    px[dy * w + dx] = rt != null && sx + x < rt.w && sy + y < rt.h
                        ? rt.px[(sy + y) * rt.w + sx + x]
                        : new Color32(0, 0, 0, 255);
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height);
        }

        /// <summary>
        /// Each call makes a new texture, unlike Unity, which reuses pooled ones; ReleaseTemporary
        /// destroys it instead of pooling it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var data = new byte[tex.w * tex.h * 4];
            for (int y = 0; y < tex.h; y++)
            {
                // PNG rows run top-down, the texture's bottom-up.
                int src = (tex.h - 1 - y) * tex.w;
                for (int x = 0; x < tex.w; x++)
                {
                    Color32 c = tex.px[src + x];
                    int o = (y * tex.w + x) * 4;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, tex.w, tex.h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// Replaces the texture's size and pixels with the decoded image; false when it does not
        /// decode.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.Allocate(img.Width, img.Height);
            for (int y = 0; y < img.Height; y++)
            {
                int dst = (img.Height - 1 - y) * img.Width;
                for (int x = 0; x < img.Width; x++)
                {
                    int o = (y * img.Width + x) * 4;
                    tex.px[dst + x] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
                }
            }
            return true;
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        /// <summary>
        /// Fills dest by sampling source at uv * scale + offset.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Unity makes dest the active render texture after a blit; this stub leaves
            // RenderTexture.active as it was, and it always samples bilinearly.
            RenderTexture target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            for (int y = 0; y < target.h; y++)
                for (int x = 0; x < target.w; x++)
                {
                    float u = (x + 0.5f) / target.w * scale.x + offset.x;
                    float v = (y + 0.5f) / target.h * scale.y + offset.y;
                    target.px[y * target.w + x] = source.Sample(u, v);
                }
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            for (int row = 0; row < srcHeight; row++)
                Array.Copy(src.px, (srcY + row) * src.w + srcX, dst.px, (dstY + row) * dst.w + dstX, srcWidth);
        }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor, bool useLightProbes)
        {
            // The renderer is not rebuilt: a direct draw has nothing to draw into.
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) => Clear(clearDepth, clearColor, backgroundColor, 1f);

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture, Unity clears the screen; this stub does nothing.
            if (rt == null || !clearColor) return;
            Array.Fill(rt.px, (Color32)backgroundColor);
        }
    }
}
