// Stand-in helper: PNG encoder and decoder (8-bit output; non-interlaced input of any colour type and bit depth) for Unity's texture stand-in.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace UnityStandIn
{
    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = BuildCrcTable();

        // pixels run bottom-up (Unity), PNG rows top-down.
        public static byte[] Encode(int width, int height, Color32[] pixels, bool alpha)
        {
            int channels = alpha ? 4 : 3;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * channels];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = pixels[y * width + x];
                        int o = 1 + x * channels;
                        row[o] = c.r;
                        row[o + 1] = c.g;
                        row[o + 2] = c.b;
                        if (alpha) row[o + 3] = c.a;
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var png = new MemoryStream();
            png.Write(Signature);
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        // Returns false for data that is not a PNG this decoder reads (interlaced, corrupt).
        public static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            try
            {
                return Decode(data, ref width, ref height, ref pixels);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is IOException || e is OverflowException)
            {
                return false;
            }
        }

        static bool Decode(byte[] data, ref int width, ref int height, ref Color32[] pixels)
        {
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            int depth = 0, colorType = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= data.Length;)
            {
                int length = (int)ReadBigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                var body = new ArraySegment<byte>(data, pos + 8, length);
                pos += 12 + length;
                if (type == "IHDR")
                {
                    width = (int)ReadBigEndian(data, body.Offset);
                    height = (int)ReadBigEndian(data, body.Offset + 4);
                    depth = body[8];
                    colorType = body[9];
                    if (body[12] != 0) return false;
                }
                else if (type == "PLTE") palette = body.ToArray();
                else if (type == "tRNS") paletteAlpha = body.ToArray();
                else if (type == "IDAT") idat.Write(body);
                else if (type == "IEND") break;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || width <= 0 || height <= 0 || (colorType == 3 && palette == null)) return false;
            int bitsPerPixel = channels * depth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[height * (stride + 1)];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                z.ReadExactly(raw);
            }
            pixels = new Color32[width * height];
            var prev = new byte[stride];
            var row = new byte[stride];
            int max = (1 << Math.Min(depth, 8)) - 1;
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                Unfilter(filter, row, prev, bpp);
                for (int x = 0; x < width; x++)
                {
                    // Samples scaled to 0..255 (16-bit keeps its high byte); palette indices stay raw.
                    byte S(int channel)
                    {
                        int i = x * channels + channel;
                        if (depth == 8) return row[i];
                        if (depth == 16) return row[i * 2];
                        int v = (row[i * depth / 8] >> (8 - depth - i * depth % 8)) & max;
                        return colorType == 3 ? (byte)v : (byte)(v * 255 / max);
                    }
                    Color32 c;
                    switch (colorType)
                    {
                        case 0: c = new Color32(S(0), S(0), S(0), 255); break;
                        case 2: c = new Color32(S(0), S(1), S(2), 255); break;
                        case 3:
                            int p = S(0);
                            c = new Color32(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], paletteAlpha != null && p < paletteAlpha.Length ? paletteAlpha[p] : (byte)255);
                            break;
                        case 4: c = new Color32(S(0), S(0), S(0), S(1)); break;
                        default: c = new Color32(S(0), S(1), S(2), S(3)); break;
                    }
                    pixels[(height - 1 - y) * width + x] = c;
                }
                (prev, row) = (row, prev);
            }
            return true;
        }

        static void Unfilter(int filter, byte[] row, byte[] prev, int bpp)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("Unknown PNG filter " + filter)
                };
                row[i] = (byte)(row[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(body);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            s.Write(tail);
        }

        static uint Crc(uint crc, byte[] buffer, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++) crc = CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static uint[] BuildCrcTable()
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

        static void WriteBigEndian(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        static uint ReadBigEndian(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }
}
