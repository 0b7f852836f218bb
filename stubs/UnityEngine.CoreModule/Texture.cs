// Stand-in for the Unity engine (UnityEngine.CoreModule): textures, render textures, blits, the screen capture and PNG encoding (the screen itself is blank).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    /// <summary>A texture: its size and sampling settings, and its pixels (row 0 is the bottom row).</summary>
    public partial class Texture : Object
    {
        internal int m_width;
        internal int m_height;
        internal Color32[] m_pixels = new Color32[0];

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Allocate(int w, int h)
        {
            m_width = Math.Max(0, w);
            m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }
    }

    /// <summary>A texture in memory with readable pixels.</summary>
    public partial class Texture2D : Texture
    {
        private TextureFormat m_format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_format = textureFormat;
            Allocate(width, height);
        }

        /// <summary>Copies a block of the active render texture (or the blank screen) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            Texture from = RenderTexture.active;
            if (from == null)
            {
                from = ScreenCapture.Screen();
            }
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    // Pixels outside either texture are skipped without a message, whereas Unity
                    // logs an error for an out-of-bounds read.
                    if (fx < 0 || fy < 0 || fx >= from.m_width || fy >= from.m_height || tx < 0 || ty < 0 || tx >= m_width || ty >= m_height)
                    {
                        continue;
                    }
                    m_pixels[ty * m_width + tx] = from.m_pixels[fy * from.m_width + fx];
                }
            }
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            ReadPixels(source, destX, destY, true);
        }

        /// <summary>
        /// Does nothing here: pixels are kept only in memory, while Unity uploads them to the GPU
        /// at this point.
        /// </summary>
        public void Apply(bool updateMipmaps)
        {
        }

        public void Apply()
        {
        }

        public bool Resize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        /// <summary>The pixels as a PNG file (RGB for RGB24, else RGBA).</summary>
        public byte[] EncodeToPNG()
        {
            return Png.Encode(m_width, m_height, m_pixels, m_format != TextureFormat.RGB24);
        }

        /// <summary>Reads the size of a PNG or JPEG image and takes it on, with blank pixels.</summary>
        public bool LoadImage(byte[] data)
        {
            if (!ImageHeader.TryReadSize(data, out int w, out int h))
            {
                Allocate(8, 8);
                return false;
            }
            // Both PNG and JPEG come out as RGBA32 here, while Unity loads JPEG as RGB24.
            m_format = TextureFormat.RGBA32;
            Allocate(w, h);
            return true;
        }
    }

    /// <summary>A texture the GPU renders into; GetTemporary hands out fresh ones.</summary>
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            Allocate(width, height);
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                // Unlike Unity, which returns the texture to a pool, this stub clears it from
                // active and destroys it, so the texture cannot be used after release.
                if (active == temp)
                {
                    active = null;
                }
                Destroy(temp);
            }
        }

        public bool Create()
        {
            // Always succeeds without doing anything, because the constructor has already
            // allocated the pixels.
            return true;
        }

        public void Release()
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the destination, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, a null destination does nothing here instead of drawing to the screen,
            // and RenderTexture.active is left as it was rather than being set to dest.
            if (source == null || dest == null || source.m_width == 0 || source.m_height == 0)
            {
                return;
            }
            for (int y = 0; y < dest.m_height; y++)
            {
                int sy = Math.Min(source.m_height - 1, (int)((y + 0.5) * source.m_height / dest.m_height));
                for (int x = 0; x < dest.m_width; x++)
                {
                    int sx = Math.Min(source.m_width - 1, (int)((x + 0.5) * source.m_width / dest.m_width));
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[sy * source.m_width + sx];
                }
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>The screen as a new texture: Screen.width x Screen.height, blank (nothing is drawn).</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            return Screen();
        }

        internal static Texture2D Screen()
        {
            var tex = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGBA32, false);
            var black = new Color32(0, 0, 0, 255);
            for (int i = 0; i < tex.m_pixels.Length; i++)
            {
                tex.m_pixels[i] = black;
            }
            return tex;
        }
    }

    /// <summary>A PNG writer: IHDR, one zlib-compressed IDAT (deflate with a zlib header and Adler-32), IEND.</summary>
    internal static class Png
    {
        private static readonly uint[] s_crcTable = MakeCrcTable();

        public static byte[] Encode(int width, int height, Color32[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            int stride = width * channels + 1;
            var raw = new byte[stride * height];
            for (int row = 0; row < height; row++)
            {
                // PNG rows go top to bottom; texture row 0 is the bottom one.
                int src = (height - 1 - row) * width;
                int o = row * stride;
                raw[o++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[src + x];
                    raw[o++] = c.r;
                    raw[o++] = c.g;
                    raw[o++] = c.b;
                    if (alpha)
                    {
                        raw[o++] = c.a;
                    }
                }
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var ihdr = new byte[13];
                PutInt(ihdr, 0, (uint)width);
                PutInt(ihdr, 4, (uint)height);
                ihdr[8] = 8;
                ihdr[9] = (byte)(alpha ? 6 : 2);
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", Zlib(raw));
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionLevel.Fastest, true))
                {
                    deflate.Write(data, 0, data.Length);
                }
                uint a = 1, b = 0;
                foreach (byte d in data)
                {
                    a = (a + d) % 65521;
                    b = (b + a) % 65521;
                }
                var adler = new byte[4];
                PutInt(adler, 0, (b << 16) | a);
                ms.Write(adler, 0, 4);
                return ms.ToArray();
            }
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            PutInt(len, 0, (uint)data.Length);
            s.Write(len, 0, 4);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
            {
                body[i] = (byte)type[i];
            }
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte d in body)
            {
                crc = s_crcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
            }
            var c = new byte[4];
            PutInt(c, 0, crc ^ 0xFFFFFFFF);
            s.Write(c, 0, 4);
        }

        private static void PutInt(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }

    /// <summary>The pixel size in a PNG or JPEG file's header.</summary>
    internal static class ImageHeader
    {
        public static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d == null)
            {
                return false;
            }
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47)
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF)
                    {
                        i++;
                        continue;
                    }
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }
}
