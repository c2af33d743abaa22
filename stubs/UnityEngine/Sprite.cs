// Stand-in for Unity's sprites and textures: sizes and pixels are held, nothing is drawn.
namespace UnityEngine
{
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public Vector4 border { get; private set; }
        public Rect textureRect => rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// The pixelsPerUnit argument is ignored, unlike Unity, where it sets the sprite's size in
        /// world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, border = border };
    }
}

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>A texture that can be drawn into; the active one is what ReadPixels reads.</summary>
    public sealed class RenderTexture : Texture
    {
        internal Texture source;
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture { width = width, height = height };
        public static void ReleaseTemporary(RenderTexture texture) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Only records the source for ReadPixels to read from, while Unity copies the texture into
        /// dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { dest.source = source; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        /// <summary>
        /// An index outside the texture throws here, while Unity clamps or repeats it according to
        /// wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>Copies a region of the active render texture's source into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (RenderTexture.active?.source is Texture2D from)
                for (int y = 0; y < (int)source.height && y + destY < height; y++)
                    for (int x = 0; x < (int)source.width && x + destX < width; x++)
                        pixels[(y + destY) * width + x + destX] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's size from its header; anything else is not an image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (data[i] != signature[i]) return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            int h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            // Only the size is read and the pixels are left zeroed, while Unity decodes the pixels
            // and reads JPG files as well.
            tex.Resize(w, h);
            return true;
        }
    }
}
