// Stand-in for the Unity engine (a host these machines lack): textures hold their size and pixels; nothing renders.
// LoadImage reads PNG itself and other formats (JPEG, ...) through System.Drawing; EncodeToPNG writes a real PNG,
// EncodeToJPG a real JPEG through System.Drawing (PNG where that library is missing).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; }
		public int anisoLevel { get; set; } = 1;
		public float mipMapBias { get; set; }
		public Vector2 texelSize { get { return new Vector2(width > 0 ? 1f / width : 0f, height > 0 ? 1f / height : 0f); } }
		/// <summary>
		/// Returns the instance ID wrapped as a pointer, not a native GPU texture handle as Unity
		/// does.
		/// </summary>
		public IntPtr GetNativeTexturePtr() { return new IntPtr(GetInstanceID()); }
	}

	public sealed class Texture2D : Texture
	{
		Color32[] m_pixels;
		public TextureFormat format { get; private set; }
		public int mipmapCount { get; private set; } = 1;
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height, format, mipmap, false) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
		{
			base.width = width; base.height = height; this.format = format;
			m_pixels = Enumerable.Repeat(new Color32(205, 205, 205, 255), Math.Max(0, width * height)).ToArray();
		}
		/// <summary>
		/// Each read builds a new 4x4 white texture, where Unity hands back one shared built-in
		/// texture (blackTexture below does the same).
		/// </summary>
		public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); return t; } }
		public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.SetPixels32(Enumerable.Repeat(new Color32(0, 0, 0, 255), 16).ToArray()); return t; } }
		/// <summary>
		/// The nativeTex argument is ignored and the texture starts with its own grey pixels; Unity
		/// wraps the given native texture.
		/// </summary>
		public static Texture2D CreateExternalTexture(int width, int height, TextureFormat format, bool mipmap, bool linear, IntPtr nativeTex) { return new Texture2D(width, height, format, mipmap, linear); }
		public void UpdateExternalTexture(IntPtr nativeTex) { }

		/// <summary>
		/// Out-of-range coordinates are always clamped, whatever wrapMode says; Unity repeats them
		/// when the wrap mode is Repeat.
		/// </summary>
		public Color GetPixel(int x, int y) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); return m_pixels[y * width + x]; }
		/// <summary>
		/// Samples the single nearest pixel with no blending of neighbours, unlike Unity, which
		/// interpolates bilinearly.
		/// </summary>
		public Color GetPixelBilinear(float u, float v) { return GetPixel((int)(u * width), (int)(v * height)); }
		public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) { m_pixels[y * width + x] = c; } }
		public Color[] GetPixels() { return m_pixels.Select(p => (Color)p).ToArray(); }
		/// <summary>
		/// The mip level is ignored and the full-size pixels come back, since this stub keeps only
		/// one level (mipmapCount stays 1).
		/// </summary>
		public Color[] GetPixels(int miplevel) { return GetPixels(); }
		public Color[] GetPixels(int x, int y, int w, int h) { var r = new Color[w * h]; for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j); return r; }
		public void SetPixels(Color[] colors) { SetPixels32(colors.Select(c => (Color32)c).ToArray()); }
		public void SetPixels(Color[] colors, int miplevel) { SetPixels(colors); }
		public void SetPixels(int x, int y, int w, int h, Color[] colors) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]); }
		public Color32[] GetPixels32() { return (Color32[])m_pixels.Clone(); }
		public void SetPixels32(Color32[] colors) { if (colors.Length != width * height) throw new ArgumentException("Array size must be at least width*height"); m_pixels = (Color32[])colors.Clone(); }
		public byte[] GetRawTextureData() { var b = new byte[m_pixels.Length * 4]; for (int i = 0; i < m_pixels.Length; i++) { b[i * 4] = m_pixels[i].r; b[i * 4 + 1] = m_pixels[i].g; b[i * 4 + 2] = m_pixels[i].b; b[i * 4 + 3] = m_pixels[i].a; } return b; }
		public void LoadRawTextureData(byte[] data)
		{
			int bpp = format == TextureFormat.RGB24 ? 3 : 4;
			// Data shorter than the texture fills only the leading pixels and leaves the rest as
			// they were, where Unity throws for too little data.
			for (int i = 0; i < m_pixels.Length && (i + 1) * bpp <= data.Length; i++)
				m_pixels[i] = format == TextureFormat.ARGB32 ? new Color32(data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3], data[i * 4]) : new Color32(data[i * bpp], data[i * bpp + 1], data[i * bpp + 2], bpp == 4 ? data[i * bpp + 3] : (byte)255);
		}
		public void Apply() { }
		public void Apply(bool updateMipmaps) { }
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
		public bool Resize(int w, int h) { width = w; height = h; m_pixels = new Color32[w * h]; return true; }
		public bool Resize(int w, int h, TextureFormat f, bool mipmap) { format = f; return Resize(w, h); }
		/// <summary>
		/// Copies nothing: the pixels stay as they were, where Unity reads them from the active
		/// render target.
		/// </summary>
		public void ReadPixels(Rect source, int destX, int destY) { }
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
		public void Compress(bool highQuality) { }

		public bool LoadImage(byte[] data) { return LoadImage(data, false); }
		public bool LoadImage(byte[] data, bool markNonReadable)
		{
			if (data == null || data.Length < 8) return false;
			int w, h; Color32[] px;
			if (ImageCodec.DecodePng(data, out w, out h, out px) || ImageCodec.DecodeWithDrawing(data, out w, out h, out px)) { width = w; height = h; m_pixels = px; return true; }
			// A JPEG that System.Drawing could not read still returns true and gets its size from
			// the file header, but its pixels are only zeroed by Resize, not decoded as in Unity.
			if (ImageCodec.JpegSize(data, out w, out h)) { Resize(w, h); return true; }
			return false;
		}
		public byte[] EncodeToPNG() { return ImageCodec.EncodePng(width, height, m_pixels); }
		public byte[] EncodeToJPG() { return EncodeToJPG(75); }
		/// <summary>
		/// When the System.Drawing JPEG encoder fails, PNG bytes come back instead, where Unity
		/// always gives JPEG data.
		/// </summary>
		public byte[] EncodeToJPG(int quality) { return ImageCodec.EncodeJpg(width, height, m_pixels, quality) ?? EncodeToPNG(); }
	}

	static class ImageCodec
	{
		static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; return c; }).ToArray();
		static uint Crc(byte[] b, int off, int len) { uint c = 0xFFFFFFFFu; for (int i = off; i < off + len; i++) c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8); return c ^ 0xFFFFFFFFu; }
		static int BE(byte[] b, int o) { return (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3]; }
		static void PutBE(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

		// Rows are stored bottom-up in the texture and top-down in the file.
		public static byte[] EncodePng(int w, int h, Color32[] px)
		{
			var raw = new MemoryStream();
			for (int y = h - 1; y >= 0; y--) { raw.WriteByte(0); for (int x = 0; x < w; x++) { var c = px[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); } }
			var rawBytes = raw.ToArray();
			var z = new MemoryStream(); z.WriteByte(0x78); z.WriteByte(0x9C);
			using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(rawBytes, 0, rawBytes.Length);
			uint a = 1, b = 0; foreach (var x in rawBytes) { a = (a + x) % 65521; b = (b + a) % 65521; }
			PutBE(z, (int)((b << 16) | a));
			var o = new MemoryStream(); o.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var ihdr = new MemoryStream(); PutBE(ihdr, w); PutBE(ihdr, h); ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
			Chunk(o, "IHDR", ihdr.ToArray()); Chunk(o, "IDAT", z.ToArray()); Chunk(o, "IEND", new byte[0]);
			return o.ToArray();
		}
		static void Chunk(Stream o, string type, byte[] data)
		{
			PutBE(o, data.Length); var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			o.Write(td, 0, td.Length); PutBE(o, (int)Crc(td, 0, td.Length));
		}

		// 8-bit grey, grey+alpha, RGB, RGBA and palette PNGs, not interlaced.
		public static bool DecodePng(byte[] d, out int w, out int h, out Color32[] px)
		{
			w = h = 0; px = null;
			if (d.Length < 33 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) return false;
			w = BE(d, 16); h = BE(d, 20); int depth = d[24], ctype = d[25], interlace = d[28];
			var idat = new MemoryStream(); byte[] pal = null, trns = null;
			for (int o = 8; o + 8 <= d.Length;)
			{
				int len = BE(d, o); string t = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
				if (t == "IDAT") idat.Write(d, o + 8, len); else if (t == "PLTE") pal = d.Skip(o + 8).Take(len).ToArray(); else if (t == "tRNS") trns = d.Skip(o + 8).Take(len).ToArray();
				o += 12 + len;
			}
			int ch = ctype == 0 ? 1 : ctype == 2 ? 3 : ctype == 3 ? 1 : ctype == 4 ? 2 : 4;
			if (depth != 8 || interlace != 0) return false;
			px = new Color32[w * h];
			var inflated = new MemoryStream();
			var zs = idat.ToArray();
			using (var ds = new DeflateStream(new MemoryStream(zs, 2, zs.Length - 2), CompressionMode.Decompress)) ds.CopyTo(inflated);
			var raw = inflated.ToArray(); int stride = w * ch; var prev = new byte[stride]; var cur = new byte[stride];
			for (int y = 0; y < h; y++)
			{
				int f = raw[y * (stride + 1)]; Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
				for (int i = 0; i < stride; i++)
				{
					int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
					int p = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
					cur[i] = (byte)(cur[i] + p);
				}
				for (int x = 0; x < w; x++)
				{
					int i = x * ch; Color32 c;
					if (ctype == 3 && pal != null) { int k = cur[i]; c = new Color32(pal[k * 3], pal[k * 3 + 1], pal[k * 3 + 2], trns != null && k < trns.Length ? trns[k] : (byte)255); }
					else if (ch == 1) c = new Color32(cur[i], cur[i], cur[i], 255);
					else if (ch == 2) c = new Color32(cur[i], cur[i], cur[i], cur[i + 1]);
					else c = new Color32(cur[i], cur[i + 1], cur[i + 2], ch == 4 ? cur[i + 3] : (byte)255);
					px[(h - 1 - y) * w + x] = c;
				}
				var t = prev; prev = cur; cur = t;
			}
			return true;
		}
		static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }

		// Formats the own decoder does not read (JPEG, GIF, BMP, 16-bit or interlaced PNG), through System.Drawing (libgdiplus under Mono).
		public static bool DecodeWithDrawing(byte[] d, out int w, out int h, out Color32[] px)
		{
			w = h = 0; px = null;
			try
			{
				using (var bmp = new System.Drawing.Bitmap(new MemoryStream(d)))
				{
					w = bmp.Width; h = bmp.Height; px = new Color32[w * h];
					var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
					var row = new byte[w * 4];
					for (int y = 0; y < h; y++)
					{
						System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
						for (int x = 0; x < w; x++) px[(h - 1 - y) * w + x] = new Color32(row[x * 4 + 2], row[x * 4 + 1], row[x * 4], row[x * 4 + 3]);
					}
					bmp.UnlockBits(bits);
				}
				return true;
			}
			catch (Exception) { return false; }
		}
		public static byte[] EncodeJpg(int w, int h, Color32[] px, int quality)
		{
			try
			{
				using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
				{
					var bits = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
					var row = new byte[bits.Stride];
					for (int y = 0; y < h; y++)
					{
						for (int x = 0; x < w; x++) { var c = px[(h - 1 - y) * w + x]; row[x * 3] = c.b; row[x * 3 + 1] = c.g; row[x * 3 + 2] = c.r; }
						System.Runtime.InteropServices.Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
					}
					bmp.UnlockBits(bits);
					var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
					var ps = new System.Drawing.Imaging.EncoderParameters(1);
					ps.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Mathf.Clamp(quality, 1, 100));
					var ms = new MemoryStream(); bmp.Save(ms, codec, ps); return ms.ToArray();
				}
			}
			catch (Exception) { return null; }
		}

		public static bool JpegSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
			for (int o = 2; o + 9 < d.Length;)
			{
				if (d[o] != 0xFF) { o++; continue; }
				int m = d[o + 1], len = (d[o + 2] << 8) | d[o + 3];
				if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = (d[o + 5] << 8) | d[o + 6]; w = (d[o + 7] << 8) | d[o + 8]; return true; }
				o += 2 + len;
			}
			return false;
		}
	}
}
