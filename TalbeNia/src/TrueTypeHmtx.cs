namespace TalbeNia;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;

/// <summary>Herschrijft de voortgangsbreedtes in 'hmtx' van een TrueType-lettertype.</summary>
internal static class TrueTypeHmtx
{
    /// <summary>Kopie van <paramref name="font"/> waarin elke glyph uit <paramref name="advances"/>
    /// (gid -> voortgang in fonteenheden) die voortgang krijgt, met 'hhea' (numberOfHMetrics,
    /// advanceWidthMax) en de checksums bijgewerkt. Null als het niet kan: geen glyf-lettertype,
    /// een ontbrekende of te korte tabel, of een gid of breedte buiten bereik.</summary>
    public static byte[] Herschrijf(byte[] font, Dictionary<int, int> advances)
    {
        try
        {
            uint soort = TrueTypeFont.U32(font, 0);
            if (soort != 0x00010000 && soort != 0x74727565 /*'true'*/) return null;
            Dictionary<string, byte[]> t = FontSubset.Tabellen(font, 0);
            byte[] hhea, hmtx, maxp;
            if (t == null || !t.ContainsKey("head") || !t.TryGetValue("hhea", out hhea) || !t.TryGetValue("hmtx", out hmtx)
                || !t.TryGetValue("maxp", out maxp) || hhea.Length < 36 || maxp.Length < 6) return null;
            int aantal = TrueTypeFont.U16(maxp, 4), lang = TrueTypeFont.U16(hhea, 34);
            if (lang == 0 || lang > aantal || hmtx.Length < 4 * lang) return null;
            // Glyphs past numberOfHMetrics share the last advance and keep only a side bearing,
            // which reads as 0 when the table is cut short.
            int[] voortgang = new int[aantal], lsb = new int[aantal];
            for (int g = 0; g < aantal; g++)
            {
                int p = g < lang ? 4 * g + 2 : 4 * lang + 2 * (g - lang);
                voortgang[g] = TrueTypeFont.U16(hmtx, 4 * Math.Min(g, lang - 1));
                lsb[g] = p + 1 < hmtx.Length ? TrueTypeFont.S16(hmtx, p) : 0;
            }
            foreach (KeyValuePair<int, int> kv in advances)
            {
                if (kv.Key < 0 || kv.Key >= aantal || kv.Value < 0 || kv.Value > 0xFFFF) return null;
                voortgang[kv.Key] = kv.Value;
            }
            // Full records run as far as needed for the trailing glyphs to share one advance, and
            // never fewer than before.
            int nieuwLang = aantal;
            while (nieuwLang > lang && voortgang[nieuwLang - 1] == voortgang[nieuwLang - 2]) nieuwLang--;
            byte[] nieuw = new byte[4 * nieuwLang + 2 * (aantal - nieuwLang)];
            int grootste = 0;
            for (int g = 0; g < aantal; g++)
            {
                if (g < nieuwLang)
                {
                    BinaryPrimitives.WriteUInt16BigEndian(nieuw.AsSpan(4 * g), (ushort)voortgang[g]);
                    BinaryPrimitives.WriteInt16BigEndian(nieuw.AsSpan(4 * g + 2), (short)lsb[g]);
                }
                else BinaryPrimitives.WriteInt16BigEndian(nieuw.AsSpan(4 * nieuwLang + 2 * (g - nieuwLang)), (short)lsb[g]);
                grootste = Math.Max(grootste, voortgang[g]);
            }
            t["hmtx"] = nieuw;
            BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(10), (ushort)grootste);   // advanceWidthMax
            BinaryPrimitives.WriteUInt16BigEndian(hhea.AsSpan(34), (ushort)nieuwLang);  // numberOfHMetrics
            return FontCompactie.SchrijfSfnt(new SortedDictionary<string, byte[]>(t, StringComparer.Ordinal));
        }
        catch (Exception) { return null; }
    }
}
