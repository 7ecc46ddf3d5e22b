// Stand-in for the Unity engine's textures, render targets and sprites (UnityEngine.dll): pixels
// live in memory, row 0 at the bottom as in the engine. PNG encoding is handed on to
// StbImageWriteSharp.
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Pixels are kept in managed arrays and nothing reaches a GPU, so several calls do less than
    /// Unity's.
    /// </summary>
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 = 4, RGBAFloat = 20 }

    public enum RenderTextureFormat { ARGB32 = 0, ARGBFloat = 11 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal Color[] Pixels;
        /// <summary>Values are kept in 1/255 steps, as an 8-bit format stores them.</summary>
        internal bool EightBit;
        /// <summary>Holds linear values; otherwise sRGB-encoded colours.</summary>
        internal bool Linear;

        public int width { get; protected set; }
        public int height { get; protected set; }

        internal void Init(int w, int h, bool eightBit, bool linear)
        {
            width = w; height = h; EightBit = eightBit; Linear = linear;
            Pixels = new Color[w * h];
        }

        internal Color Store(Color c)
        {
            if (!EightBit) return c;
            return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
        }

        static float Q(float v) { return (float)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f) / 255f; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat == TextureFormat.RGBA32, linear);
        }

        /// <summary>
        /// Coordinates index the array directly, so a point outside the texture throws or lands on
        /// a neighbouring row, whereas Unity clamps or repeats it by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { return Pixels[y * width + x]; }

        public void SetPixel(int x, int y, Color c) { Pixels[y * width + x] = Store(c); }

        /// <summary>A block read from its bottom-left corner, bottom row first.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel)
        {
            // miplevel is ignored and no mip chain is kept, while Unity reads the given mip level.
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("block out of the texture");
            var px = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(Pixels, (y + row) * width + x, px, row * blockWidth, blockWidth);
            return px;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != Pixels.Length) throw new ArgumentException("pixel count does not match the texture");
            for (int i = 0; i < colors.Length; i++) Pixels[i] = Store(colors[i]);
        }

        /// <summary>Copies a region of RenderTexture.active to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (!rt) throw new InvalidOperationException("no active render texture");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                    Pixels[(destY + row) * width + destX + col] = Store(rt.Pixels[(sy + row) * rt.width + sx + col]);
        }

        /// <summary>
        /// Apply is empty here, while in Unity it uploads SetPixel changes to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        RenderTexture(int w, int h, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            Init(w, h, format == RenderTextureFormat.ARGB32, readWrite == RenderTextureReadWrite.Linear);
        }

        /// <summary>
        /// Each call makes a new texture and ignores depthBuffer; Unity reuses textures from a
        /// pool, and ReleaseTemporary gives them back to that pool instead of destroying them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies source into dest, scaled to its size. A Linear target decodes an sRGB source to
        /// linear values, as the GPU does.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            bool decode = dest.Linear && !source.Linear;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    var c = source.Pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
                    if (decode) c = new Color(ToLinear(c.r), ToLinear(c.g), ToLinear(c.b), c.a);
                    dest.Pixels[y * dest.width + x] = dest.Store(c);
                }
        }

        static float ToLinear(float c)
        {
            return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
        }
    }

    public static class ImageConversion
    {
        /// <summary>8-bit RGBA PNG, top row first.</summary>
        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex.Pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    data[i] = B(c.r); data[i + 1] = B(c.g); data[i + 2] = B(c.b); data[i + 3] = B(c.a);
                }
            using (var ms = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }

        static byte B(float v) { return (byte)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is ignored here, while Unity stores it on the sprite.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
