namespace TalbeNia;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>Trimt een ingebed glyf-lettertype (TrueType) terug tot alleen de gebruikte glyphen, compoundcomponenten meegenomen. Conservatief: voor lettertypen waarvan OS/2 het subsetten verbiedt, lettertypen zonder 'head'/'hhea'/'maxp'/'loca'/'glyf'/'hmtx' en verminkte tabellen levert het null, zodat het oorspronkelijke embed ongemoeid blijft.</summary>
internal static class FontSubset
{
    /// <summary>Bouwt een getrimde sfnt voor een glyf-(TrueType-)lettertype. <paramref name="teBehoud"/> beeldt codes af op de te behouden originele glyphs; de nieuwe 'cmap' beeldt dezelfde codes af op de nieuwe glyphindexen. <paramref name="prefix"/> krijgt een subsetprefix van zes hoofdletters, afgeleid uit de behouden glyphen.</summary>
    public static byte[] Maak(byte[] bron, IDictionary<int, int> teBehoud, out string prefix)
    {
        prefix = null;
        try
        {
            if (bron == null || bron.Length < 12) return null;
            uint container = U32(bron, 0);
            // Only TrueType outline containers are accepted; CFF-based fonts are left untouched.
            if (container != 0x00010000 && container != 0x74727565 /*'true' (macOS)*/) return null; // alleen glyf-lettertypen
            var tabellen = Tabellen(bron, 0);
            if (tabellen == null) return null;
            foreach (string vereist in new[] { "head", "hhea", "maxp", "hmtx", "loca", "glyf" })
                if (!tabellen.ContainsKey(vereist)) return null;

            var head = tabellen["head"];
            var maxp = tabellen["maxp"];
            var loca = tabellen["loca"];
            var glyf = tabellen["glyf"];
            var hmtx = tabellen["hmtx"];
            var hhea = tabellen["hhea"];
            if (head.Length < 54 || maxp.Length < 6 || hhea.Length < 36) return null;
            // fsType bit 8 (0x0100) forbids subsetting, so such fonts keep their original embed.
            if (tabellen.TryGetValue("OS/2", out var os2) && os2.Length >= 10 && (U16(os2, 8) & 0x0100) != 0) return null; // fsType: subsetten niet toegestaan

            int aantal = U16(maxp, 4);
            bool lang = S16(head, 50) == 1;
            // loca needs numGlyphs + 1 entries; indexToLocFormat 1 means 4-byte offsets, otherwise
            // 2-byte offsets in halved units.
            if (loca.Length < (aantal + 1) * (lang ? 4 : 2)) return null;
            int metAdvance = U16(hhea, 34);
            if (metAdvance == 0 || hmtx.Length < metAdvance * 4) return null;

            // Behoud: altijd glyph 0 (.notdef), de gevraagde glyphen en alle componenten van compoundglyphen
            var behoud = new SortedSet<int> { 0 };
            var werk = new Stack<int>();
            foreach (int g in teBehoud.Values)
                if (g > 0 && g < aantal && behoud.Add(g)) werk.Push(g);
            while (werk.Count > 0)
            {
                byte[] data = Glyph(glyf, loca, lang, werk.Pop());
                if (data == null) continue; // lege glyph: geen componenten
                foreach (int deelOffset in Onderdelen(data))
                {
                    int onderdeel = U16(data, deelOffset + 2);
                    // A component pointing outside the font means the font is damaged, so the
                    // whole subset is abandoned.
                    if (onderdeel >= aantal) return null;
                    if (behoud.Add(onderdeel)) werk.Push(onderdeel);
                }
            }

            // Nieuwe glyphindex in volgorde van oude, met .notdef op nul
            var mapping = new Dictionary<int, int>();
            // behoud is sorted, so the new indices keep the old order; for example, kept glyphs
            // {0, 5, 9} become 0, 1, 2.
            foreach (int g in behoud) mapping[g] = mapping.Count;
            int aantalN = mapping.Count;

            // 'glyf'/'loca'/'hmtx' herbouwen in de nieuwe volgorde, met hernummerde componentverwijzingen
            var writer = new MemoryStream();
            // A long-format loca is always written, so 'head' is set to match further down.
            var nieuweLoca = new byte[(aantalN + 1) * 4];
            var nieuweHmtx = new byte[aantalN * 4];
            foreach (int oud in behoud)
            {
                int nieuw = mapping[oud];
                W32(nieuweLoca, nieuw * 4, (uint)writer.Length);
                byte[] data = Glyph(glyf, loca, lang, oud);
                if (data != null)
                {
                    foreach (int deelOffset in Onderdelen(data))
                        W16(data, deelOffset + 2, mapping[U16(data, deelOffset + 2)]);
                    writer.Write(data, 0, data.Length);
                    while (writer.Length % 4 != 0) writer.WriteByte(0);
                }
                // Glyphs past numberOfHMetrics reuse the last advance; their left side bearings
                // follow in a 2-byte array after the long metrics.
                int oudAdvance = U16(hmtx, Math.Min(oud, metAdvance - 1) * 4);
                int oudLsb = oud < metAdvance ? oud * 4 + 2 : metAdvance * 4 + (oud - metAdvance) * 2;
                // A missing bearing is read as zero instead of going out of range.
                int lsb = oudLsb + 1 < hmtx.Length ? S16(hmtx, oudLsb) : 0;
                W16(nieuweHmtx, nieuw * 4, oudAdvance);
                W16(nieuweHmtx, nieuw * 4 + 2, lsb);
            }
            W32(nieuweLoca, aantalN * 4, (uint)writer.Length);

            var tabellenN = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (string overnemen in new[] { "OS/2", "cvt ", "fpgm", "prep", "head", "hhea", "maxp" })
                if (tabellen.TryGetValue(overnemen, out var origineel)) tabellenN[overnemen] = (byte[])origineel.Clone();
            tabellenN["glyf"] = writer.ToArray();
            tabellenN["loca"] = nieuweLoca;
            tabellenN["hmtx"] = nieuweHmtx;
            tabellenN["cmap"] = Cmap(teBehoud, mapping);
            // The copied head is changed, not the source table, which the Clone above keeps
            // intact.
            tabellenN["head"][50] = 0;
            tabellenN["head"][51] = 1; // indexLocFormat = long
            // Every kept glyph gets a full metric record, so numberOfHMetrics equals the glyph
            // count.
            W16(tabellenN["hhea"], 34, aantalN); // numberOfHMetrics = numGlyphs
            W16(tabellenN["maxp"], 4, aantalN);

            // Subsetprefix: zes letters uit een FNV-hash van de behouden glyphen
            uint seed = 2166136261u;
            foreach (int g in behoud) seed = unchecked((seed ^ (uint)g) * 16777619u);
            char[] letters = new char[6];
            for (int i = 0; i < 6; i++)
            {
                letters[i] = (char)('A' + seed % 26);
                seed /= 26;
                // Restarting the seed once it reaches zero keeps the later letters from all
                // becoming 'A'.
                if (seed == 0) seed = 2166136261u;
            }
            prefix = new string(letters);

            return FontCompactie.SchrijfSfnt(tabellenN);
        }
        catch (Exception) { prefix = null; return null; }
    }

    /// <summary>Kopieën van de tabellen van het lettertype waarvan de kop op <paramref name="begin"/> staat (0, of een gezicht in een collectie, waarvan de tabeloffsets ook vanaf het begin van het bestand tellen); null bij een tabel buiten de data.</summary>
    internal static Dictionary<string, byte[]> Tabellen(byte[] bron, long begin)
    {
        int teller = U16(bron, (int)begin + 4);
        var tabellen = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        for (int i = 0; i < teller; i++)
        {
            int rij = (int)begin + 12 + i * 16;
            string naam = System.Text.Encoding.ASCII.GetString(bron, rij, 4);
            long offset = U32(bron, rij + 8), lengte = U32(bron, rij + 12);
            // The check is done in long arithmetic, so a huge offset or length cannot wrap
            // past the bound.
            if (offset + lengte > bron.Length) return null;
            var kopie = new byte[lengte];
            Buffer.BlockCopy(bron, (int)offset, kopie, 0, (int)lengte);
            tabellen[naam] = kopie;
        }
        return tabellen;
    }

    /// <summary>Ruwe bytes van glyph <paramref name="index"/> uit 'glyf'/'loca'; null bij een lege glyph of een ongeldig bereik.</summary>
    private static byte[] Glyph(byte[] glyf, byte[] loca, bool lang, int index)
    {
        // Short-format entries store half the offset, hence the multiplication by two.
        long start = lang ? U32(loca, index * 4) : U16(loca, index * 2) * 2L;
        long einde = lang ? U32(loca, (index + 1) * 4) : U16(loca, (index + 1) * 2) * 2L;
        // An equal start and end marks a glyph with no outline; returning null also covers a
        // reversed or overflowing range.
        if (einde <= start || einde > glyf.Length) return null;
        var data = new byte[einde - start];
        Buffer.BlockCopy(glyf, (int)start, data, 0, data.Length);
        return data;
    }

    /// <summary>Offsets van de componentrecords in een (ongewijzigde) compoundglyph; leeg bij een gewone glyph.</summary>
    private static List<int> Onderdelen(byte[] data)
    {
        var uitkomst = new List<int>();
        // Only a negative numberOfContours marks a compound glyph; the 10-byte header is skipped.
        if (data.Length < 10 || S16(data, 0) >= 0) return uitkomst;
        int i = 10;
        while (i + 4 <= data.Length)
        {
            int vlaggen = U16(data, i);
            uitkomst.Add(i);
            i += 4;
            // Each record holds 4 bytes of flags and glyph index, then two byte or two word
            // arguments, then an optional transform of 2, 4 or 8 bytes.
            i += (vlaggen & 0x0001) != 0 ? 4 : 2; // ARG_1_AND_2_ARE_WORDS
            if ((vlaggen & 0x0008) != 0) i += 2;       // WE_HAVE_A_SCALE
            else if ((vlaggen & 0x0040) != 0) i += 4;  // X_AND_Y_SCALE
            else if ((vlaggen & 0x0080) != 0) i += 8;  // TWO_BY_TWO
            if ((vlaggen & 0x0020) == 0) break;        // MORE_COMPONENTS
        }
        return uitkomst;
    }

    /// <summary>Minimale cmap (platform 3, encoding 1, format 4) die de behouden codes op de nieuwe glyphindexen afbeeldt. Opeenvolgende codes met opeenvolgende glyphindexen vormen samen één segment.</summary>
    private static byte[] Cmap(IDictionary<int, int> teBehoud, Dictionary<int, int> mapping)
    {
        var bron = new SortedDictionary<int, int>();
        foreach (var paar in teBehoud)
            if (paar.Key > 0 && paar.Key < 0xFFFF && mapping.TryGetValue(paar.Value, out int nieuw) && nieuw != 0)
                bron[paar.Key] = nieuw;

        var start = new List<int>();
        var eind = new List<int>();
        var delta = new List<int>();
        int vorigeCode = -2, vorigeGlyf = -2;
        foreach (var paar in bron)
        {
            // Runs with both code and glyph rising by one are merged, e.g. codes 65 to 67 mapped
            // to 1 to 3 form one segment with delta 0xFFC0.
            if (paar.Key == vorigeCode + 1 && paar.Value == vorigeGlyf + 1)
                eind[eind.Count - 1] = paar.Key;
            else
            {
                start.Add(paar.Key);
                eind.Add(paar.Key);
                delta.Add((paar.Value - paar.Key) & 0xFFFF);
            }
            vorigeCode = paar.Key;
            vorigeGlyf = paar.Value;
        }
        // The delta of 1 maps 0xFFFF to glyph 0 (0xFFFF + 1 wraps).
        start.Add(0xFFFF); eind.Add(0xFFFF); delta.Add(1);

        int segCount = start.Count;
        int subLengte = 16 + segCount * 8;
        var cmap = new byte[12 + subLengte];
        W16(cmap, 0, 0);
        W16(cmap, 2, 1);
        W16(cmap, 4, 3); W16(cmap, 6, 1);        // unicode BMP
        W32(cmap, 8, 12u);
        W16(cmap, 12, 4);
        W16(cmap, 14, subLengte);
        // Format 4 language field; zero means the table is not tied to a language.
        W16(cmap, 16, 0);
        W16(cmap, 18, segCount * 2);
        int te = 0;
        while (1 << (te + 1) <= segCount) te++;
        W16(cmap, 20, (1 << te) * 2);
        W16(cmap, 22, te);
        W16(cmap, 24, segCount * 2 - (1 << te) * 2);
        int basis = 26;
        for (int i = 0; i < segCount; i++) { W16(cmap, basis + i * 2, eind[i]); }
        // The extra 2 bytes skip the reserved pad word between the end codes and the start codes.
        basis += segCount * 2 + 2;
        for (int i = 0; i < segCount; i++) { W16(cmap, basis + i * 2, start[i]); }
        basis += segCount * 2;
        // No idRangeOffset array is written; its entries stay zero from the new array, so lookups
        // use delta only.
        for (int i = 0; i < segCount; i++) { W16(cmap, basis + i * 2, delta[i]); }
        return cmap;
    }

    private static int U16(byte[] d, int o) => d[o] << 8 | d[o + 1];

    private static int S16(byte[] d, int o) { int v = U16(d, o); return v < 32768 ? v : v - 65536; }

    private static uint U32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

    private static void W16(byte[] d, int o, int v) { d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }

    private static void W32(byte[] d, int o, uint v)
    {
        d[o] = (byte)(v >> 24);
        d[o + 1] = (byte)(v >> 16);
        d[o + 2] = (byte)(v >> 8);
        d[o + 3] = (byte)v;
    }
}
