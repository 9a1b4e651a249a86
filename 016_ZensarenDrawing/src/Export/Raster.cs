/*
 * Decodes JPEG or PNG bytes into a Raster, and Read chooses the decoder from the leading signature
 * bytes. The JPEG path only walks markers to find the frame header's size and component count, and
 * keeps the original bytes as the data. The PNG path collects chunks, inflates the joined IDAT
 * data, undoes each row's filter, then expands samples to 8-bit gray or RGB with an optional alpha
 * plane. MaxBytes limits buffer sizes before they are allocated.
 */
using System.IO.Compression;
using System.Text;

namespace Zensaren.Drawing.Export;

/// Decoded raster image: JPEGs pass through verbatim (DCT), PNGs inflate to 8-bit gray or
/// RGB samples, with any alpha carried as a separate 8-bit plane in `Alpha`.
public sealed record Raster(int W, int H, string ColorSpace, byte[] Data, bool Jpeg, byte[]? Alpha = null)
{
   /// <summary>
   /// Upper bound of 1 GiB (1073741824 bytes) for the PNG filtered-row and expanded-image buffers.
   /// </summary>
   const long MaxBytes = 1L << 30;

   /// Reads a JPEG/PNG into a Raster, or null when the bytes are neither.
   public static Raster? Read(byte[] b)
   {
      // The listed exceptions, which truncated or malformed input raises, become null instead of
      // propagating.
      try { return b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 ? Jpg(b) : b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 ? Png(b) : null; } catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or EndOfStreamException or OverflowException) { return null; }
   }

   static Raster? Jpg(byte[] b)
   {
      int i = 2;
      // The bound keeps the frame-header reads up to b[i + 9] inside the array.
      while (i + 9 < b.Length)
      {
         if (b[i] != 0xFF) { i++; continue; }
         byte m = b[i + 1];
         // SOF markers C0–CF, excluding DHT (C4), JPG (C8) and DAC (CC), carry precision, height,
         // width and component count after the two length bytes.
         if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
         {
            int h = (b[i + 5] << 8) | b[i + 6], w = (b[i + 7] << 8) | b[i + 8], c = b[i + 9];
            string? cs = c == 1 ? "DeviceGray" : c == 3 ? "DeviceRGB" : c == 4 ? "DeviceCMYK" : null;
            return cs != null && w != 0 && h != 0 ? new(w, h, cs, b, true) : null;
         }
         // TEM, SOI and RSTn have no length field, so they advance 2. Other markers skip the
         // marker plus their big-endian segment length.
         i += m == 1 || m == 0xD8 || (m >= 0xD0 && m <= 0xD7) ? 2 : 2 + ((b[i + 2] << 8) | b[i + 3]);
      }
      return null;
   }

   static int Be(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];

   static Raster? Png(byte[] b)
   {
      int w = 0, h = 0, depth = 0, type = 0, inter = 0;
      byte[]? pal = null, trns = null;
      using MemoryStream idat = new();
      // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, which is skipped.
      // IDAT chunks are appended in order.
      for (int i = 8; i + 8 <= b.Length;)
      {
         int len = Be(b, i);
         // A length above int.MaxValue comes out of Be as a negative number.
         if (len < 0) return null;
         string type_ = Encoding.ASCII.GetString(b, i + 4, 4);
         int d = i + 8;
         switch (type_)
         {
            case "IHDR": w = Be(b, d); h = Be(b, d + 4); depth = b[d + 8]; type = b[d + 9]; inter = b[d + 12]; break;
            case "PLTE": pal = b[d..(d + len)]; break;
            case "tRNS": trns = b[d..(d + len)]; break;
            case "IDAT": idat.Write(b, d, len); break;
         }
         if (type_ == "IEND") break;
         i = d + len + 4;
      }
      int comp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
      // Interlaced images and unknown colour types (comp 0) are rejected.
      if (w <= 0 || h <= 0 || comp == 0 || inter != 0 || (type == 3 && pal == null)) return null;
      // Example: RGB at 8 bits with w=10 gives 240 bits, or 30 bytes. Gray at 1 bit with w=10
      // gives 10 bits, rounded up to 2 bytes.
      long rowBits = (long)w * comp * depth, rowBytes = (rowBits + 7) / 8;
      bool rgb = type == 2 || type == 6 || type == 3;
      if ((rowBytes + 1) * h > MaxBytes || (long)w * h * (rgb ? 3 : 1) > MaxBytes) return null;
      // step is the byte distance to the left neighbour for filtering. It is at least 1 for
      // sub-byte depths, and RGBA at 16 bits gives 8.
      int bpp = (int)rowBytes, step = Math.Max(1, comp * depth / 8);
      // Each decompressed row starts with one filter-type byte.
      byte[] raw = new byte[(bpp + 1) * h];
      using (MemoryStream ms = new(idat.ToArray())) { using ZLibStream z = new(ms, CompressionMode.Decompress); z.ReadExactly(raw); }
      byte[] rows = new byte[bpp * h];
      for (int y = 0; y < h; y++)
      {
         byte f = raw[y * (bpp + 1)];
         int s = y * (bpp + 1) + 1, o = y * bpp;
         for (int x = 0; x < bpp; x++)
         {
            byte[] r = rows;
            // Neighbours come from rows that are already unfiltered, and a missing neighbour
            // counts as 0.
            int a = x < step ? 0 : r[o + x - step], u = y > 0 ? r[o + x - bpp] : 0, c = x >= step && y > 0 ? r[o + x - bpp - step] : 0, v = raw[s + x];
            r[o + x] = (byte)(f switch { 1 => v + a, 2 => v + u, 3 => v + ((a + u) >> 1), 4 => v + Paeth(a, u, c), _ => v });
         }
      }
      byte[] img = new byte[w * h * (rgb ? 3 : 1)];
      byte[]? mask = type == 4 || type == 6 || (type == 3 && trns != null) ? new byte[w * h] : null;
      int j = 0;
      for (int y = 0; y < h; y++) for (int x = 0; x < w; x++, j++)
         {
            if (type == 3)
            {
               // An out-of-range palette index is clamped to the last entry.
               int idx = Math.Min(Sample(rows, depth, bpp, type, y, x), pal!.Length / 3 - 1);
               img[3 * j] = pal[3 * idx]; img[3 * j + 1] = pal[3 * idx + 1]; img[3 * j + 2] = pal[3 * idx + 2];
               // Indices past the end of tRNS are opaque.
               if (mask != null) mask[j] = idx < trns!.Length ? trns[idx] : (byte)255;
            }
            else
            {
               int o = x * comp;
               if (rgb)
               {
                  img[3 * j] = (byte)Sample(rows, depth, bpp, type, y, o);
                  img[3 * j + 1] = (byte)Sample(rows, depth, bpp, type, y, o + 1);
                  img[3 * j + 2] = (byte)Sample(rows, depth, bpp, type, y, o + 2);
               }
               else
                  img[j] = (byte)Sample(rows, depth, bpp, type, y, o);
               if (mask != null) mask[j] = (byte)Sample(rows, depth, bpp, type, y, o + comp - 1);
            }
         }
      // An all-opaque mask is dropped.
      return new(w, h, rgb ? "DeviceRGB" : "DeviceGray", img, false, mask != null && mask.All(v => v == 255) ? null : mask);
   }

   /// Reads one sample of a row: 0..255 for gray/colour channels, the raw index for palette images.
   static int Sample(byte[] rows, int depth, int rowBytes, int type, int row, int index)
   {
      if (depth == 8) return rows[row * rowBytes + index];
      if (depth == 16) return rows[row * rowBytes + 2 * index];   // PNG stores 16-bit big-endian; the high byte is the 8-bit value
      // Sub-byte samples are packed most significant bit first. Example: depth 2, index 5 is bit
      // 10, so it reads byte 1 shifted right by 4.
      int bit = index * depth; int v = (rows[row * rowBytes + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
      return type == 3 ? v : v * 255 / ((1 << depth) - 1);
   }

   static int Paeth(int a, int b, int c)
   {
      int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
      // Returns the neighbour closest to a+b-c, and ties prefer a, then b.
      return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
   }
}
