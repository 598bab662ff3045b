namespace TalbeNia;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using TalbeNia.PdfA;

/// <summary>Een TrueType/OpenType-lettertype (sfnt) met de waarden die een PDF-fontdescriptor vraagt. Maten in 1/1000 em, tenzij anders vermeld. Van een collectie (.ttc) wordt het gezicht als los lettertype bewaard, omdat <see cref="Data"/> als FontFile2 wordt ingebed.</summary>
internal sealed class TrueTypeFont
{
    public byte[] Data;
    public bool IsCff;
    public string PostScriptName, FamilyName;
    /// <summary>PDF-fontvlaggen: 1 vaste breedte, 2 schreef, 4 symbolisch, 32 niet-symbolisch, 64 cursief.</summary>
    public int Flags;
    /// <summary>OS/2 fsType; <see cref="InbeddenToegestaan"/> is false bij beperkte licentie of alleen bitmaps.</summary>
    public int FsType;
    public bool InbeddenToegestaan;
    public double[] FontBBox;
    public double ItalicAngle, Ascent, Descent, CapHeight, StemV;
    public int UnitsPerEm, GlyphCount;
    /// <summary>224 breedtes voor de WinAnsi-codes 32..255.</summary>
    public double[] WinAnsiWidths;

    private int[] _voortgang = new int[0];
    private readonly Dictionary<int, int> _unicode = new Dictionary<int, int>(), _symbool = new Dictionary<int, int>();

    /// <summary>Leest een lettertype; van een collectie het eerste gezicht. Gooit bij data zonder head, hhea of maxp.</summary>
    public static TrueTypeFont Load(byte[] data)
    {
        long begin = data.Length >= 16 && U32(data, 0) == 0x74746366 /*'ttcf'*/ ? U32(data, 12) : 0;
        Dictionary<string, byte[]> t = FontSubset.Tabellen(data, begin);
        byte[] head, hhea, maxp;
        if (t == null || !t.TryGetValue("head", out head) || !t.TryGetValue("hhea", out hhea) || !t.TryGetValue("maxp", out maxp)
            || head.Length < 54 || hhea.Length < 36 || maxp.Length < 6 || U16(head, 18) == 0)
            throw new InvalidDataException("geen bruikbaar TrueType- of OpenType-lettertype");
        TrueTypeFont f = new TrueTypeFont();
        f.IsCff = t.ContainsKey("CFF ") || t.ContainsKey("CFF2");
        f.UnitsPerEm = U16(head, 18);
        f.GlyphCount = U16(maxp, 4);
        double s = 1000.0 / f.UnitsPerEm;
        f.FontBBox = new double[] { Math.Round(S16(head, 36) * s), Math.Round(S16(head, 38) * s), Math.Round(S16(head, 40) * s), Math.Round(S16(head, 42) * s) };
        f.Ascent = Math.Round(S16(hhea, 4) * s);
        f.Descent = Math.Round(S16(hhea, 6) * s);
        byte[] tabel;
        if (t.TryGetValue("hmtx", out tabel))
        {
            f._voortgang = new int[Math.Min(U16(hhea, 34), tabel.Length / 4)];
            for (int i = 0; i < f._voortgang.Length; i++) f._voortgang[i] = U16(tabel, 4 * i);
        }
        if (t.TryGetValue("cmap", out tabel))
        {
            for (int i = 0; i < U16(tabel, 2); i++)
            {
                int platform = U16(tabel, 4 + 8 * i), codering = U16(tabel, 6 + 8 * i);
                // Every Unicode subtable (platform 0, Windows BMP 3/1 and full 3/10) fills one map,
                // later records on top; the Windows symbol subtable (3/0) is kept apart.
                Dictionary<int, int> doel = platform == 0 || (platform == 3 && (codering == 1 || codering == 10)) ? f._unicode : platform == 3 && codering == 0 ? f._symbool : null;
                if (doel != null) PdfA2Converter.GlyfBron.LeesSub(tabel, (int)U32(tabel, 8 + 8 * i), doel);
            }
        }
        t.TryGetValue("name", out tabel);
        f.FamilyName = UnicodeHerstel.Systeemfont.LeesNaam(tabel, 1) ?? "";
        f.PostScriptName = UnicodeHerstel.Systeemfont.LeesNaam(tabel, 6) ?? f.FamilyName.Replace(" ", "");
        if (f.PostScriptName.Length == 0) f.PostScriptName = "Font";
        bool vast = false, schreef = false;
        if (t.TryGetValue("post", out tabel) && tabel.Length >= 16)
        {
            // italicAngle is 16.16 fixed point; isFixedPitch is nonzero for a monospaced font.
            f.ItalicAngle = Math.Round(S16(tabel, 4) + U16(tabel, 6) / 65536.0, 2);
            vast = U32(tabel, 12) != 0;
        }
        int gewicht = (U16(head, 44) & 1) != 0 ? 700 : 400;
        f.CapHeight = f.Ascent;
        f.InbeddenToegestaan = true;
        if (t.TryGetValue("OS/2", out tabel) && tabel.Length >= 78)
        {
            gewicht = U16(tabel, 4);
            f.FsType = U16(tabel, 8);
            // Usage value 2 (restricted licence) and bit 0x0200 (bitmaps only) forbid embedding the
            // outlines; 0, 4 and 8 allow it.
            f.InbeddenToegestaan = (f.FsType & 0x000F) != 2 && (f.FsType & 0x0200) == 0;
            // Serif by IBM family class 1-5 or 7, or by a PANOSE Latin text face with serif style 2-10.
            int klasse = tabel[30];
            schreef = (klasse >= 1 && klasse <= 5) || klasse == 7 || (tabel[32] == 2 && tabel[33] >= 2 && tabel[33] <= 10);
            if (U16(tabel, 0) >= 2 && tabel.Length >= 90 && S16(tabel, 88) > 0) f.CapHeight = Math.Round(S16(tabel, 88) * s);
        }
        // The font holds no stem width, so it is estimated from the weight: 400 gives 88, 700 gives 166.
        f.StemV = Math.Round(50 + (gewicht / 65.0) * (gewicht / 65.0));
        bool cursief = (U16(head, 44) & 2) != 0 || f.ItalicAngle != 0;
        bool symbool = f._unicode.Count == 0 && f._symbool.Count > 0;
        f.Flags = (vast ? 1 : 0) | (schreef ? 2 : 0) | (symbool ? 4 : 32) | (cursief ? 64 : 0);
        f.WinAnsiWidths = new double[224];
        double notdef = Math.Max(0, f.AdvanceOfGid(0));
        for (int c = 32; c < 256; c++)
        {
            // 160 draws the space and 173 the hyphen; unused WinAnsi codes draw the bullet. A code
            // the font has no glyph for draws .notdef.
            int u = c == 160 ? 32 : c == 173 ? 45 : AglNamen.WinAnsi(c);
            if (u == 127 || (u >= 0x80 && u <= 0x9F)) u = 0x2022;
            double b = f.WidthOf(u);
            f.WinAnsiWidths[c - 32] = b >= 0 ? b : notdef;
        }
        f.Data = begin == 0 ? data : Los(t);
        return f;
    }

    /// <summary>Glyph voor een Unicode-waarde, 0 als het lettertype er geen heeft.</summary>
    public int GidOf(int unicode)
    {
        int g;
        if (_unicode.TryGetValue(unicode, out g) && g > 0 && g < GlyphCount) return g;
        // A symbol font usually places its glyphs at 0xF000 plus the code.
        if ((_symbool.TryGetValue(0xF000 + unicode, out g) || _symbool.TryGetValue(unicode, out g)) && g > 0 && g < GlyphCount) return g;
        return 0;
    }

    public bool HasGlyph(int unicode) { return GidOf(unicode) > 0; }

    /// <summary>Breedte van het teken; kleiner dan 0 als er geen glyph voor is.</summary>
    public double WidthOf(int unicode)
    {
        int g = GidOf(unicode);
        return g > 0 ? AdvanceOfGid(g) : -1;
    }

    /// <summary>Voortgang van een glyph; kleiner dan 0 als die onbekend is. Glyphs na de laatste
    /// volledige hmtx-regel delen de laatste voortgang.</summary>
    public double AdvanceOfGid(int gid)
    {
        if (gid < 0 || gid >= GlyphCount || _voortgang.Length == 0) return -1;
        return _voortgang[Math.Min(gid, _voortgang.Length - 1)] * 1000.0 / UnitsPerEm;
    }

    // === Geïnstalleerde lettertypen ===

    /// <summary>Het geïnstalleerde lettertype met deze naam: PostScript-naam, volledige naam, familie
    /// en stijl ("Arial,Bold") of alleen de familie voor de gewone stijl, ongeacht hoofdletters,
    /// spaties en leestekens. Null als het er niet is; de aanroeper kiest dan een standaardlettertype.</summary>
    public static byte[] FindByName(string fontName)
    {
        return Zoek(Sleutel(fontName), Sleutel(fontName), null, false, out _);
    }

    /// <summary>Het geïnstalleerde lettertype voor een niet-ingebed PDF-lettertype: eerst op de naam
    /// zelf, dan op de familie (de naam tot ',' of '-', zonder staart MT/PS/PSMT), beide in de
    /// gevraagde stijl. <paramref name="sourcePath"/> krijgt het bestand; null als er niets past.</summary>
    public static byte[] FindByPdfName(string pdfName, bool bold, bool italic, out string sourcePath)
    {
        string naam = pdfName ?? "";
        int scheiding = naam.IndexOfAny(new[] { ',', '-' });
        string familie = Sleutel(scheiding > 0 ? naam.Substring(0, scheiding) : naam);
        // "TimesNewRomanPSMT" and "ArialMT" name the families Times New Roman and Arial.
        foreach (string staart in new[] { "psmt", "mt", "ps" })
        {
            if (familie.Length > staart.Length && familie.EndsWith(staart, StringComparison.Ordinal))
            {
                familie = familie.Substring(0, familie.Length - staart.Length);
                break;
            }
        }
        return Zoek(Sleutel(naam), familie, bold, italic, out sourcePath);
    }

    private sealed class Gezicht
    {
        public UnicodeHerstel.Systeemfont Font;
        public string PostScript, Volledig, Familie, Stijl;
        public bool Vet { get { return Stijl.Contains("bold"); } }
        public bool Cursief { get { return Stijl.Contains("italic") || Stijl.Contains("oblique"); } }
    }

    private static List<Gezicht> _gezichten;
    private static readonly object _slot = new object();

    /// <summary>Zoekt op naam en dan op familie; <paramref name="vet"/> null laat de stijl bij een
    /// treffer op naam vrij en vraagt bij de familie de gewone stijl.</summary>
    private static byte[] Zoek(string sleutel, string familie, bool? vet, bool cursief, out string pad)
    {
        pad = null;
        if (sleutel.Length == 0) return null;
        List<Gezicht> alle = Gezichten();
        Gezicht gevonden = alle.Find(g => (g.PostScript == sleutel || g.Volledig == sleutel || g.Familie + g.Stijl == sleutel)
            && (vet == null || (g.Vet == vet && g.Cursief == cursief)));
        if (gevonden == null && familie.Length > 0)
            gevonden = alle.Find(g => g.Familie == familie && g.Vet == (vet ?? false) && g.Cursief == cursief);
        if (gevonden == null) return null;
        pad = gevonden.Font.Pad;
        byte[] data = File.ReadAllBytes(pad);
        return gevonden.Font.Begin == 0 ? data : Los(FontSubset.Tabellen(data, gevonden.Font.Begin));
    }

    /// <summary>De namen van alle geïnstalleerde gezichten, eenmaal gelezen uit de lijst van
    /// UnicodeHerstel.Systeemfonts.</summary>
    private static List<Gezicht> Gezichten()
    {
        lock (_slot)
        {
            if (_gezichten != null) return _gezichten;
            List<Gezicht> lijst = new List<Gezicht>();
            foreach (UnicodeHerstel.Systeemfont f in UnicodeHerstel.Systeemfonts.Alle())
            {
                byte[] naam = f.NaamTabel();
                if (naam == null) continue;
                lijst.Add(new Gezicht
                {
                    Font = f,
                    PostScript = Sleutel(UnicodeHerstel.Systeemfont.LeesNaam(naam, 6)),
                    Volledig = Sleutel(UnicodeHerstel.Systeemfont.LeesNaam(naam, 4)),
                    Familie = Sleutel(UnicodeHerstel.Systeemfont.LeesNaam(naam, 1)),
                    Stijl = Sleutel(UnicodeHerstel.Systeemfont.LeesNaam(naam, 2))
                });
            }
            _gezichten = lijst;
            return lijst;
        }
    }

    /// <summary>Kleine letters en cijfers van een naam: "Arial-Bold MT" geeft "arialboldmt".</summary>
    private static string Sleutel(string naam)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char c in naam ?? "")
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>Schrijft de tabellen van één gezicht uit een collectie als los lettertype.</summary>
    private static byte[] Los(Dictionary<string, byte[]> tabellen)
    {
        return tabellen == null ? null : FontCompactie.SchrijfSfnt(new SortedDictionary<string, byte[]>(tabellen, StringComparer.Ordinal));
    }

    internal static int U16(byte[] d, int o) { return BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o)); }
    internal static int S16(byte[] d, int o) { return BinaryPrimitives.ReadInt16BigEndian(d.AsSpan(o)); }
    internal static uint U32(byte[] d, int o) { return BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o)); }
}
