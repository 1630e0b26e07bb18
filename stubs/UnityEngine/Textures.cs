// Stand-in for Unity: textures. Texture2D keeps its pixels on the CPU; a RenderTexture is GPU memory and holds none.

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, RGHalf = 16, R8 = 63 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// This stub always clamps out-of-range coordinates; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        // Uploads the pixels to the GPU, which keeps none here.
        public void Apply() { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, RGHalf = 13, RFloat = 14 }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }

        /// <summary>
        /// This stub ignores the colour format and depth bits; Unity's descriptor keeps them as
        /// colorFormat and depthBufferBits.
        /// </summary>
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            sRGB = false;
            useMipMap = false;
            autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        private bool created;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            width = desc.width;
            height = desc.height;
        }

        public static RenderTexture active { get; set; }

        public bool Create() { created = true; return true; }
        public void Release() => created = false;
        public bool IsCreated() => created;
    }
}
