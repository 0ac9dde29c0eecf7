// Stand-in for Unity's assets (Texture2D with PNG encoding, Sprite, Material, Shader, Font, ScreenCapture), for running Fish Warden without Unity.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{

    /// <summary>
    /// Texture and asset types with plain properties; Texture2D keeps its pixels in memory and
    /// writes them as a real PNG.
    /// </summary>
    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels; // null until written: every pixel opaque black
        static Texture2D _white;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; for (int i = 0; i < 16; i++) _white.SetPixel(i % 4, i / 4, Color.white); }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            if (_pixels == null) { _pixels = new Color32[width * height]; for (int i = 0; i < _pixels.Length; i++) _pixels[i].a = 255; }
            _pixels[y * width + x] = color;
        }
        /// <summary>
        /// Apply does nothing here; in Unity it uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }

        // A real PNG (8-bit RGBA, zlib-compressed rows) of the pixels; row 0 of the file is the texture's top row.
        public byte[] EncodeToPNG()
        {
            var raw = new byte[(width * 4 + 1) * height];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < width; x++)
                {
                    var p = _pixels != null ? _pixels[y * width + x] : new Color32(0, 0, 0, 255);
                    raw[k++] = p.r; raw[k++] = p.g; raw[k++] = p.b; raw[k++] = p.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)width); BE(ihdr, 4, (uint)height); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; BE(head, 0, (uint)data.Length); Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var c = new byte[4]; BE(c, 0, crc); s.Write(c, 0, 4);
        }
        static uint[] _table;
        static uint Crc(uint crc, byte[] b, int off, int len)
        {
            if (_table == null)
            {
                _table = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; _table[n] = c; }
            }
            for (int i = off; i < off + len; i++) crc = _table[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered, so the shot is a blank screen-sized texture.
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height) { name = "Screenshot" };
    }

    public class Sprite : Object
    {
        public Vector4 border { get; set; } // left, bottom, right, top slice borders in pixels
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with the given name here, while Unity returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; color = source.color; name = source.name; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Font : Object
    {
    }
}
