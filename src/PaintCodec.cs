/*
 * Packs a suit's paint for the lobby and unpacks it again. ExtractPlanes box-averages the colour
 * and mask maps down to the published size as five byte planes (red, green, blue, metallic,
 * smoothness), and Hash fingerprints them so an unchanged suit is not sent twice. Compress puts a
 * small header (magic, format, side) in front of the deflated planes; Decompress checks all of it
 * and never throws, because the blob comes from another player. ExpandInto turns planes back into
 * the colour and mask pixels a remote suit wears.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace MechaChameleon
{
    public static class PaintCodec
    {
        private static readonly byte[] Magic = { (byte)'M', (byte)'C', (byte)'P', (byte)'K' };
        private const byte Format = 1;
        // Magic, format byte, then the side as a little-endian int.
        private const int HeaderSize = 4 + 1 + 4;
        private const int MaxSide = 4096;
        private const int PlaneCount = 5;

        /// <summary>
        /// Five planes of side min(publishedSize, srcSize), one after another: albedo R, G, B,
        /// mask R (metallic) and mask A (smoothness). Null when the input cannot be read.
        /// </summary>
        public static byte[] ExtractPlanes(Color32[] albedo, Color32[] mask, int srcSize, int publishedSize)
        {
            if (albedo == null || mask == null || srcSize <= 0 || publishedSize <= 0) return null;
            long srcArea = (long)srcSize * srcSize;
            if (albedo.Length < srcArea || mask.Length < srcArea) return null;

            int side = Math.Min(publishedSize, srcSize);
            int area = side * side;
            byte[] planes = new byte[area * PlaneCount];
            for (int y = 0; y < side; y++)
            {
                // Output row y averages source rows y0 up to y1. When side does not divide srcSize
                // the blocks differ by one row, but every source row lands in exactly one block.
                int y0 = y * srcSize / side, y1 = (y + 1) * srcSize / side;
                for (int x = 0; x < side; x++)
                {
                    int x0 = x * srcSize / side, x1 = (x + 1) * srcSize / side;
                    // long, because a 4096 source averaged into one texel sums 16M bytes.
                    long r = 0, g = 0, b = 0, m = 0, s = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        int row = sy * srcSize;
                        for (int sx = x0; sx < x1; sx++)
                        {
                            Color32 a = albedo[row + sx], k = mask[row + sx];
                            r += a.r; g += a.g; b += a.b; m += k.r; s += k.a;
                        }
                    }
                    long count = (long)(y1 - y0) * (x1 - x0);
                    long half = count / 2;
                    int i = y * side + x;
                    // Rounded rather than truncated, so a flat colour comes back unchanged.
                    planes[i] = (byte)((r + half) / count);
                    planes[area + i] = (byte)((g + half) / count);
                    planes[2 * area + i] = (byte)((b + half) / count);
                    planes[3 * area + i] = (byte)((m + half) / count);
                    planes[4 * area + i] = (byte)((s + half) / count);
                }
            }
            return planes;
        }

        /// <summary>
        /// 64-bit FNV-1a over every byte; the same planes give the same value on every machine.
        /// </summary>
        public static ulong Hash(byte[] planes)
        {
            ulong h = 14695981039346656037UL;
            foreach (byte b in planes)
            {
                h ^= b;
                h *= 1099511628211UL;
            }
            return h;
        }

        public static byte[] Compress(byte[] planes, int size)
        {
            using (var ms = new MemoryStream())
            {
                ms.Write(Magic, 0, Magic.Length);
                ms.WriteByte(Format);
                byte[] side = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(side, size);
                ms.Write(side, 0, side.Length);
                // leaveOpen, so disposing the deflater flushes its last block into ms before
                // ToArray reads it.
                using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    z.Write(planes, 0, planes.Length);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// False for anything malformed, never a throw. The planes are inflated into a buffer of
        /// exactly side² × 5 bytes and the stream must end there, so a blob that inflates to more
        /// costs no more than a genuine suit of that side.
        /// </summary>
        public static bool Decompress(byte[] blob, out byte[] planes, out int size)
        {
            planes = null;
            size = 0;
            if (blob == null || blob.Length < HeaderSize) return false;
            for (int i = 0; i < Magic.Length; i++)
                if (blob[i] != Magic[i]) return false;
            if (blob[4] != Format) return false;
            int side = BinaryPrimitives.ReadInt32LittleEndian(blob.AsSpan(5, 4));
            if (side < 1 || side > MaxSide) return false;

            try
            {
                byte[] output = new byte[side * side * PlaneCount];
                using (var src = new MemoryStream(blob, HeaderSize, blob.Length - HeaderSize, false))
                using (var z = new DeflateStream(src, CompressionMode.Decompress))
                {
                    int got = 0;
                    while (got < output.Length)
                    {
                        int n = z.Read(output, got, output.Length - got);
                        if (n <= 0) return false; // ended short
                        got += n;
                    }
                    if (z.ReadByte() != -1) return false; // more than side² × 5
                }
                planes = output;
                size = side;
                return true;
            }
            catch (Exception)
            {
                // Corrupt deflate data throws InvalidDataException; any failure is just "no".
                return false;
            }
        }

        /// <summary>
        /// Fills size² albedo pixels as (R, G, B, 255) and mask pixels as (metallic, G, B,
        /// smoothness). G and B come from baseMaskPx, the wearer's original mask, when it is given;
        /// otherwise they are 255 and 0, as in PaintTarget's fallback mask.
        /// </summary>
        public static void ExpandInto(byte[] planes, int size, Color32[] albedoPx, Color32[] maskPx, Color32[] baseMaskPx)
        {
            int area = size * size;
            bool useBase = baseMaskPx != null;
            for (int i = 0; i < area; i++)
            {
                albedoPx[i] = new Color32(planes[i], planes[area + i], planes[2 * area + i], 255);
                byte g = 255, b = 0;
                if (useBase) { g = baseMaskPx[i].g; b = baseMaskPx[i].b; }
                maskPx[i] = new Color32(planes[3 * area + i], g, b, planes[4 * area + i]);
            }
        }
    }
}
