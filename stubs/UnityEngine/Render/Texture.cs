// Stands in for the Unity engine: textures keep their pixels in memory (row 0 at the bottom, as in Unity);
// render textures keep the pixels they were cleared to; PNG files are written and read for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];
        public virtual int width { get => w; set => Resize(value, h); }
        public virtual int height { get => h; set => Resize(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual bool isReadable => true;

        internal void Resize(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            pixels = new Color32[w * h];
        }
        internal void Fill(Color32 c) { for (int i = 0; i < pixels.Length; i++) pixels[i] = c; }
    }

    public sealed class Texture2D : Texture
    {
        bool _readable = true;
        public TextureFormat format { get; private set; }
        public override bool isReadable => _readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain and linear arguments are ignored, so only one level of 8-bit pixels is
        /// kept, whereas Unity would build a mip chain and treat the data as linear when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            format = textureFormat;
            Resize(width, height);
        }

        internal void Reinit(int width, int height, TextureFormat f) { Resize(width, height); format = f; }

        /// <summary>
        /// Pixels are returned even after Apply made the texture non-readable, whereas Unity throws
        /// in that case.
        /// </summary>
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color[] GetPixels() => pixels.Select(c => (Color)c).ToArray();
        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i]; }
        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? Color.clear : (Color)pixels[Wrap(y, h) * w + Wrap(x, w)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = c; }
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Mathf.Clamp(v, 0, n - 1);

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and no mipmaps are built here, and only the readable flag can
        /// change, whereas Unity's Apply sends the pixels to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }
        public void Compress(bool highQuality)
        {
            // Only the format changes and the pixels stay as they were, whereas Unity rewrites the
            // data into the compressed format.
            format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture from = RenderTexture.active;
            Color32[] src = from != null ? from.pixels : null;
            int sw = from != null ? from.w : Screen.width;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    Color32 c = default;
                    if (src != null && sx >= 0 && sy >= 0 && sx < from.w && sy < from.h) c = src[sy * sw + sx];
                    else if (src == null) c = new Color32(0, 0, 0, 255);
                    pixels[dy * w + dx] = c;
                }
        }

        public byte[] EncodeToPNG() => Png.Encode(pixels, w, h, format != TextureFormat.RGB24 && format != TextureFormat.DXT1);
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> Pool = new List<RenderTexture>();
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            name = "";
            Resize(width, height);
            this.depth = depth; this.format = format;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        bool created;
        /// <summary>
        /// Release only clears the flag and keeps the pixels, unlike Unity, which frees the
        /// texture's memory.
        /// </summary>
        public void Release() { created = false; }
        internal void Clear(Color c) { created = true; Fill(c); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            var rt = Pool.FirstOrDefault(p => p != null && p.w == width && p.h == height && p.depth == depthBuffer && p.format == format);
            // A reused texture is cleared to transparent black here, whereas in Unity the contents
            // of a temporary texture are undefined.
            if (rt != null) { Pool.Remove(rt); rt.Fill(default); return rt; }
            return new RenderTexture(width, height, depthBuffer, format);
        }
        /// <summary>
        /// Pooled textures are kept for good here, while Unity frees temporaries that stay unused
        /// for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) { if (rt != null && !Pool.Contains(rt)) Pool.Add(rt); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture != null ? texture.name : "" };
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only PNG data can be read here, so JPG bytes make this return false, whereas Unity's
        /// LoadImage also reads JPG.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || !Png.Decode(data, out var px, out int w, out int h, out bool alpha)) return false;
            tex.Reinit(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            Array.Copy(px, tex.pixels, px.Length);
            tex.Apply(true, markNonReadable);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }

    // PNG writer and reader over 8-bit pixels; zlib framing and checksums are done here, the deflate data by DeflateStream.
    internal static class Png
    {
        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc(byte[] data, int start, int count)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = start; i < start + count; i++) c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        static void BigEndian(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint ReadBig(byte[] d, int p) => (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]);

        static void Chunk(Stream s, string type, byte[] body)
        {
            var buf = new byte[4 + body.Length];
            for (int i = 0; i < 4; i++) buf[i] = (byte)type[i];
            Array.Copy(body, 0, buf, 4, body.Length);
            BigEndian(s, (uint)body.Length);
            s.Write(buf, 0, buf.Length);
            BigEndian(s, Crc(buf, 0, buf.Length));
        }

        public static byte[] Encode(Color32[] px, int w, int h, bool alpha)
        {
            int bpp = alpha ? 4 : 3, stride = w * bpp + 1;
            var raw = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w, o = y * stride + 1;
                for (int x = 0; x < w; x++)
                {
                    var c = px[row + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            BigEndian(z, Adler32(raw));

            var ms = new MemoryStream();
            ms.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            BigEndian(ihdr, (uint)w); BigEndian(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(ms, "IHDR", ihdr.ToArray());
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        public static bool Decode(byte[] d, out Color32[] px, out int w, out int h, out bool alpha)
        {
            px = null; w = h = 0; alpha = false;
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (d == null || d.Length < 33 || !sig.SequenceEqual(d.Take(8))) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = (int)ReadBig(d, p);
                string t = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int body = p + 8;
                if (len < 0 || body + len > d.Length) return false;
                if (t == "IHDR") { w = (int)ReadBig(d, body); h = (int)ReadBig(d, body + 4); depth = d[body + 8]; type = d[body + 9]; interlace = d[body + 12]; }
                else if (t == "PLTE") palette = d.Skip(body).Take(len).ToArray();
                else if (t == "tRNS") trns = d.Skip(body).Take(len).ToArray();
                else if (t == "IDAT") idat.Write(d, body, len);
                else if (t == "IEND") break;
                p = body + len + 4;
            }
            if (w <= 0 || h <= 0 || interlace != 0 || idat.Length < 2) return false;
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (channels == 0 || (depth != 8 && depth != 16 && !((type == 0 || type == 3) && depth < 8))) return false;
            if (type == 3 && palette == null) return false;

            byte[] raw;
            try
            {
                idat.Position = 2;
                using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
                using (var o = new MemoryStream()) { inflate.CopyTo(o); raw = o.ToArray(); }
            }
            catch (InvalidDataException) { return false; }

            int bitsPerPixel = channels * depth, stride = (w * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
            if (raw.Length < (stride + 1) * h) return false;
            var cur = new byte[stride]; var prev = new byte[stride];
            px = new Color32[w * h];
            alpha = type == 4 || type == 6 || trns != null;
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++) px[row + x] = Pixel(cur, x, type, depth, channels, palette, trns);
                var s = prev; prev = cur; cur = s;
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static Color32 Pixel(byte[] row, int x, int type, int depth, int channels, byte[] palette, byte[] trns)
        {
            if (depth < 8)
            {
                int bit = x * depth, v = (row[bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
                if (type == 3) return Palette(v, palette, trns);
                byte g = (byte)(v * 255 / ((1 << depth) - 1));
                return new Color32(g, g, g, 255);
            }
            int step = depth / 8, o = x * channels * step;
            byte S(int ch) => row[o + ch * step];
            switch (type)
            {
                case 0: { byte g = S(0); return new Color32(g, g, g, trns != null && trns.Length >= 2 && trns[1] == g ? (byte)0 : (byte)255); }
                case 2: return new Color32(S(0), S(1), S(2), 255);
                case 3: return Palette(S(0), palette, trns);
                case 4: return new Color32(S(0), S(0), S(0), S(1));
                default: return new Color32(S(0), S(1), S(2), S(3));
            }
        }

        static Color32 Palette(int i, byte[] palette, byte[] trns)
        {
            if (i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
            return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], trns != null && i < trns.Length ? trns[i] : (byte)255);
        }
    }
}
