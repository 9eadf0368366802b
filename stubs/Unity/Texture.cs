// Stand-in for Unity's UnityEngine.Texture, Texture2D, TextureFormat and ImageConversion: textures hold real pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Texture : Object
    {
        // Rows run bottom-up, as in Unity.
        internal Color32[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public virtual int width { get; }
        public virtual int height { get; }

        // Copies a block of pixels (source rect in this texture) to (destX, destY) in dest, clipped to both.
        internal void CopyTo(Texture dest, int srcX, int srcY, int w, int h, int destX, int destY)
        {
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int sx = srcX + x, sy = srcY + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= width || sy >= height || dx < 0 || dy < 0 || dx >= dest.width || dy >= dest.height) continue;
                    dest.Store(dx, dy, pixels[sy * width + sx]);
                }
            }
        }

        internal virtual void Store(int x, int y, Color32 c)
        {
            pixels[y * width + x] = c;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
            // A new texture starts opaque black where it has no alpha, clear otherwise.
            if (format == TextureFormat.RGB24) Array.Fill(pixels, new Color32(0, 0, 0, 255));
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4);
                    Array.Fill(s_White.pixels, new Color32(255, 255, 255, 255));
                }
                return s_White;
            }
        }

        public TextureFormat format { get; }

        internal override void Store(int x, int y, Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            base.Store(x, y, c);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) Store(x, y, color);
        }

        // Coordinates outside the texture are clamped to its edge.
        public Color GetPixel(int x, int y)
        {
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs width * height colours.");
            for (int i = 0; i < colors.Length; i++) Store(i % width, i / width, colors[i]);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])pixels.Clone();
        }

        // Pixels are kept in memory only: there is no GPU copy to upload.
        public void Apply()
        {
        }

        // Reads from RenderTexture.active; the screen, when none is active, is a blank black frame.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture target = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height;
            if (target != null)
            {
                target.CopyTo(this, (int)source.x, (int)source.y, w, h, destX, destY);
                return;
            }
            for (int y = destY; y < destY + h; y++)
            {
                for (int x = destX; x < destX + w; x++)
                {
                    if (x >= 0 && y >= 0 && x < width && y < height) Store(x, y, new Color32(0, 0, 0, 255));
                }
            }
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            return UnityStandIn.Png.Encode(tex.width, tex.height, tex.pixels, tex.format == TextureFormat.RGBA32);
        }
    }
}
