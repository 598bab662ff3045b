/*
 * Packs a sorted map of table names to bytes into one big-endian sfnt byte array: a 12-byte
 * header, one 16-byte record per table in key order, then each table's data padded to four bytes.
 * The caller's "head" array is changed in place, and its adjustment field is filled in last from
 * the checksum of the finished file.
 */
namespace TalbeNia;

using System;
using System.Collections.Generic;

/// <summary>
/// Schrijft een verzameling lettertypetabellen als sfnt-container, met tabelrecords,
/// checksums en een bijgewerkte 'head.checkSumAdjustment'.
/// </summary>
public static class FontCompactie
{

    // === Sfnt-schrijver (tabelrecords met checksums en 'head.checkSumAdjustment') ===

    internal static byte[] SchrijfSfnt(SortedDictionary<string, byte[]> tabellen)
    {
        // Throws KeyNotFoundException without a "head" entry; the zeroing also alters the caller's
        // array, so the head record's checksum is taken with a zero adjustment.
        byte[] head = tabellen["head"];
        head[8] = head[9] = head[10] = head[11] = 0; // checkSumAdjustment

        int n = tabellen.Count;
        // Selector becomes floor(log2 n), e.g. 9 tables give selector 3, search range 128 and
        // range shift 9*16-128 = 16.
        int selector = 0;
        while (1 << (selector + 1) <= n) selector++;
        int zoekbereik = (1 << selector) * 16;
        int kopLengte = 12 + n * 16;
        int lengte = kopLengte;
        // Each table occupies a multiple of four bytes, e.g. 54 bytes take 56.
        foreach (byte[] data in tabellen.Values) lengte += (data.Length + 3) & ~3;

        byte[] sfnt = new byte[lengte];
        W32(sfnt, 0, 0x00010000);
        W16(sfnt, 4, n);
        W16(sfnt, 6, zoekbereik);
        W16(sfnt, 8, selector);
        W16(sfnt, 10, n * 16 - zoekbereik);

        int offset = kopLengte;
        int index = 0;
        int headRecord = -1;
        foreach (KeyValuePair<string, byte[]> tabel in tabellen)
        {
            int record = 12 + index * 16;
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(tabel.Key), 0, sfnt, record, 4);
            W32(sfnt, record + 4, Checksum(tabel.Value, 0, tabel.Value.Length));
            W32(sfnt, record + 8, (uint)offset);
            W32(sfnt, record + 12, (uint)tabel.Value.Length);
            Buffer.BlockCopy(tabel.Value, 0, sfnt, offset, tabel.Value.Length);
            if (tabel.Key == "head") headRecord = offset;
            offset += (tabel.Value.Length + 3) & ~3;
            index++;
        }
        // The adjustment is written after the whole-file sum, taken while it was still zero, so
        // the file's total checksum equals this constant.
        W32(sfnt, headRecord + 8, 0xB1B0AFBAu - Checksum(sfnt, 0, sfnt.Length));
        return sfnt;
    }

    private static uint Checksum(byte[] data, int start, int length)
    {
        uint sum = 0;
        for (int i = 0; i < length; i += 4)
        {
            uint lang = 0;
            for (int j = 0; j < 4; j++)
                lang = (lang << 8) | (uint)(i + j < length ? data[start + i + j] : 0);
            sum += lang;
        }
        return sum;
    }

    private static void W16(byte[] d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }

    private static void W32(byte[] d, int o, uint v)
    {
        d[o] = (byte)(v >> 24);
        d[o + 1] = (byte)(v >> 16);
        d[o + 2] = (byte)(v >> 8);
        d[o + 3] = (byte)v;
    }
}
