// Stand-in for Unity's textures and sprites: Texture2D keeps real pixels (8-bit per channel, as its formats are) and encodes real PNGs; RenderTexture and Sprite keep values.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// <summary>Common texture settings (kept as values; there is no sampler).</summary>
    public class Texture : Object
    {
        internal int width { get; private protected set; }
        internal int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    /// <summary>
    /// A texture with real pixels: level 0 is kept as a Color array, origin bottom-left, quantized to 8 bits per
    /// channel as RGBA32/R8 store them (R8 keeps only red; green and blue read 0, alpha 1). Lower mip levels are
    /// accepted but not kept.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        private readonly bool _mipChain;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive (" + width + "x" + height + ").");
            this.width = width;
            this.height = height;
            format = textureFormat;
            _mipChain = mipChain;
            isLinear = linear;
            _pixels = new Color[width * height];
            // A new RGBA32 texture in Unity is not zeroed in a defined way; the stand-in starts transparent black, R8 at r=0, a=1.
            if (format == TextureFormat.R8)
                for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color(0f, 0f, 0f, 1f);
        }

        internal TextureFormat format { get; }

        /// <summary>True when created as linear (no sRGB conversion).</summary>
        internal bool isLinear { get; }

        /// <summary>False after Apply(_, true) released the CPU copy.</summary>
        internal bool isReadable { get; private set; } = true;

        /// <summary>Full chain down to 1x1 when created with mipmaps, else 1.</summary>
        public int mipmapCount
        {
            get
            {
                if (!_mipChain) return 1;
                int n = 1, size = Math.Max(width, height);
                while (size > 1) { size >>= 1; n++; }
                return n;
            }
        }

        private int BytesPerPixel => format == TextureFormat.R8 ? 1 : 4;

        private static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;

        private Color Store(Color c) =>
            format == TextureFormat.R8 ? new Color(Q(c.r), 0f, 0f, 1f) : new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));

        private void CheckReadable()
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable (its CPU copy was released by Apply).");
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size " + (colors?.Length ?? 0) + " does not match " + width + "x" + height + ".");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: array size " + (colors?.Length ?? 0) + " does not match " + width + "x" + height + ".");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>Raw bytes of the whole texture in its format (RGBA32: 4 bytes a pixel, R8: 1), rows from the bottom.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            int need = _pixels.Length * BytesPerPixel;
            if (data == null || data.Length < need)
                throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            ReadRaw(data);
        }

        /// <summary>Raw bytes of one mip level. Level 0 becomes the pixels; other levels are checked for size only.</summary>
        public void SetPixelData(byte[] data, int mipLevel)
        {
            CheckReadable();
            if (mipLevel < 0 || mipLevel >= mipmapCount) throw new ArgumentException("SetPixelData: mip level " + mipLevel + " out of range.");
            int w = Math.Max(1, width >> mipLevel), h = Math.Max(1, height >> mipLevel);
            if (data == null || data.Length < w * h * BytesPerPixel)
                throw new ArgumentException("SetPixelData: not enough data for mip level " + mipLevel + ".");
            if (mipLevel == 0) ReadRaw(data);
        }

        private void ReadRaw(byte[] data)
        {
            if (format == TextureFormat.R8)
            {
                for (int i = 0; i < _pixels.Length; i++) _pixels[i] = new Color(data[i] / 255f, 0f, 0f, 1f);
            }
            else
            {
                for (int i = 0; i < _pixels.Length; i++)
                {
                    int p = i * 4;
                    _pixels[i] = new Color(data[p] / 255f, data[p + 1] / 255f, data[p + 2] / 255f, data[p + 3] / 255f);
                }
            }
        }

        /// <summary>Nothing to upload; makeNoLongerReadable drops CPU access as in Unity.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Pixels as RGBA bytes, top row first (PNG order).</summary>
        internal byte[] ToRgbaTopDown()
        {
            var rgba = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int src = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = _pixels[src + x];
                    int d = (y * width + x) * 4;
                    rgba[d] = c.r; rgba[d + 1] = c.g; rgba[d + 2] = c.b; rgba[d + 3] = c.a;
                }
            }
            return rgba;
        }

        internal void Fill(Color c)
        {
            Color s = Store(c);
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = s;
        }
    }

    /// <summary>Image encoding of Texture2D (Unity's ImageConversion extensions).</summary>
    public static class ImageConversion
    {
        /// <summary>A real 8-bit RGBA PNG of the texture's pixels.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (!tex.isReadable) throw new ArgumentException("EncodeToPNG: texture '" + tex.name + "' is not readable.");
            return PngWriter.Encode(tex.width, tex.height, tex.ToRgbaTopDown());
        }
    }

    /// <summary>Minimal PNG encoder: IHDR (8-bit RGBA), one zlib IDAT with filter 0 on every row, IEND.</summary>
    internal static class PngWriter
    {
        private static readonly uint[] s_crcTable = BuildCrcTable();

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = s_crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = s_crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        public static byte[] Encode(int width, int height, byte[] rgbaTopDown)
        {
            using var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);

            using (var ihdr = new MemoryStream())
            {
                WriteBE(ihdr, (uint)width);
                WriteBE(ihdr, (uint)height);
                ihdr.WriteByte(8);  // bit depth
                ihdr.WriteByte(6);  // colour type: RGBA
                ihdr.WriteByte(0);  // compression
                ihdr.WriteByte(0);  // filter method
                ihdr.WriteByte(0);  // no interlace
                Chunk(png, "IHDR", ihdr.ToArray());
            }

            using (var idat = new MemoryStream())
            {
                using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
                {
                    int stride = width * 4;
                    for (int y = 0; y < height; y++)
                    {
                        z.WriteByte(0); // filter: none
                        z.Write(rgbaTopDown, y * stride, stride);
                    }
                }
                Chunk(png, "IDAT", idat.ToArray());
            }

            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
    }

    /// <summary>A render target: size and settings only (nothing renders into it).</summary>
    public sealed class RenderTexture : Texture
    {
        /// <summary>Depth bits and format are accepted; nothing is allocated.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        /// <summary>Nothing to allocate; reports success.</summary>
        public bool Create() => true;
        public void Release() { }
    }

    /// <summary>A rectangle of a texture with border and pixels-per-unit, as values.</summary>
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>Nine-slice border (left, bottom, right, top); created sprites have none.</summary>
        public Vector4 border => new Vector4(0f, 0f, 0f, 0f);

        public float pixelsPerUnit { get; private set; }

        /// <summary>A sprite of the texture's rect (the normalized pivot is accepted, not kept).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }
}
