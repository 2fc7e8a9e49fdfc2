/*
 * Builds image files byte by byte. PNG gets zlib-compressed scanlines and CRCs computed here. BMP
 * and icon DIBs get padded rows, stored bottom-up or top-down. ICO packs such entries behind a
 * directory. Texture gives the pixel array in a texture's bottom-up order, for comparing with what
 * a loader produced.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;

namespace TrollTamerMod.Tests;

/// <summary>Image files built in memory; px(x, y) counts from the top-left.</summary>
public static class Images
{
    public static byte[] Png(int w, int h, Func<int, int, Color32> px)
    {
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                // Filter type 0 (none) starts each scanline, so the raw RGBA bytes follow
                // unchanged.
                zs.WriteByte(0);
                for (int x = 0; x < w; x++) { var c = px(x, y); zs.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
        // PNG signature, then IHDR: big-endian width and height, bit depth 8, colour type 6
        // (RGBA), and zero for compression, filter and interlace.
        return Cat(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 }, Chunk("IHDR", Cat(BE(w), BE(h), new byte[] { 8, 6, 0, 0, 0 })),
            Chunk("IDAT", z.ToArray()), Chunk("IEND", new byte[0]));
    }

    /// <summary>A 24/32-bit BMP file; given a mask (true = transparent), an icon's DIB: no file header, doubled height, AND mask.</summary>
    public static byte[] Bmp(int w, int h, int bpp, bool topDown, Func<int, int, Color32> px, Func<int, int, bool> mask = null)
    {
        // Rows pad to a multiple of 4 bytes: w=3 at 24 bpp is 9 bytes, and (9+3)&~3 gives 12.
        int row = (w * bpp / 8 + 3) & ~3;
        var bw = new BinaryWriter(new MemoryStream());
        // Without a mask: 'BM', file size 54 plus pixel bytes, reserved zero, and pixel offset 54
        // (14-byte file header plus 40-byte info header).
        if (mask == null) { bw.Write((short)0x4D42); bw.Write(54 + row * h); bw.Write(0); bw.Write(54); }
        // A negative height marks top-down rows; an icon's DIB doubles the height to take in the
        // AND mask rows that follow.
        bw.Write(40); bw.Write(w); bw.Write((topDown ? -h : h) * (mask == null ? 1 : 2));
        bw.Write((short)1); bw.Write((short)bpp); bw.Write(0); bw.Write(row * h); bw.Write(new byte[16]);
        for (int r = 0; r < h; r++)
        {
            var line = new byte[row];
            for (int x = 0; x < w; x++)
            {
                var c = px(x, topDown ? r : h - 1 - r);
                // Bytes go B, G, R, A; at 24 bpp only the first three are copied.
                new[] { c.b, c.g, c.r, c.a }.AsSpan(0, bpp / 8).CopyTo(line.AsSpan(x * bpp / 8));
            }
            bw.Write(line);
        }
        for (int r = 0; mask != null && r < h; r++)
        {
            // Mask rows are 1 bit a pixel, most significant bit first, padded to 32 bits: w=3
            // gives (3+31)/32*4 = 4 bytes.
            var line = new byte[(w + 31) / 32 * 4];
            for (int x = 0; x < w; x++) if (mask(x, topDown ? r : h - 1 - r)) line[x / 8] |= (byte)(0x80 >> x % 8);
            bw.Write(line);
        }
        return ((MemoryStream)bw.BaseStream).ToArray();
    }

    public static byte[] Ico(params (int w, int h, byte[] data)[] entries)
    {
        var bw = new BinaryWriter(new MemoryStream());
        // Reserved 0 and type 1 go out as one little-endian int, then the image count.
        bw.Write(0x10000); bw.Write((short)entries.Length);
        int offset = 6 + 16 * entries.Length;
        foreach (var e in entries)
        {
            // 0x10000 packs colour count 0, reserved 0 and planes 1; a width or height of 256
            // wraps to 0, which ICO reads as 256.
            bw.Write((byte)e.w); bw.Write((byte)e.h); bw.Write(0x10000); bw.Write((short)32);
            bw.Write(e.data.Length); bw.Write(offset);
            offset += e.data.Length;
        }
        foreach (var e in entries) bw.Write(e.data);
        return ((MemoryStream)bw.BaseStream).ToArray();
    }

    /// <summary>The pixels as a texture holds them: rows from the bottom up.</summary>
    public static Color32[] Texture(int w, int h, Func<int, int, Color32> px) =>
        Enumerable.Range(0, w * h).Select(i => px(i % w, h - 1 - i / w)).ToArray();

    private static byte[] Chunk(string type, byte[] data)
    {
        byte[] td = Cat(type.Select(ch => (byte)ch).ToArray(), data);
        uint crc = ~0u;
        // Bitwise CRC-32 over type and data; 0u - (crc & 1) is all ones when the low bit is set,
        // which selects the polynomial XOR.
        foreach (byte b in td) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1))); }
        // The length counts the data only, not the type; the CRC is finished by inverting.
        return Cat(BE(data.Length), td, BE((int)~crc));
    }

    private static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
