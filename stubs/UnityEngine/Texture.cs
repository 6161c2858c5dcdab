// Stand-in for Unity's textures and sprites. Pixels are kept in memory; nothing reaches a GPU.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color32[] pixels;
        public bool isReadable { get; private set; } = true;
        public TextureFormat format { get; }

        /// <summary>
        /// mipChain is ignored and no mip levels exist, unlike Unity, which allocates them when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }
        /// <summary>
        /// Skips the isReadable check that SetPixels32 makes, so it still writes after Apply made
        /// the texture unreadable; Unity throws there.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static partial class ImageConversion
    {
        // Reads the size from the PNG header (IHDR) and sizes the texture; pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < signature.Length; i++) if (data[i] != signature[i]) return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (width <= 0 || height <= 0) return false;
            return tex.Reinitialize(width, height);
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }
}
