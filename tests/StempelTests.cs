/*
 * Tests how Briefpapier.Leg stamps signature images onto pages from three sources: a fixed
 * placement set, a text rule and inline tag codes. Each test builds a source PDF with Pdf and runs
 * Leg against an empty stationery set. It then reads the result back, with Beelden taking image
 * placements from a page's content stream and Tekst taking the page text. The constructor points
 * the profile directory variable at a temporary folder and writes sig.png before the test body
 * runs. Dispose restores the variable and deletes the folder.
 */
using System.Text.RegularExpressions;
using Evriza.Drop;
using SkiaSharp;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>Handtekeningen op de pagina's (Stempelen) zoals Briefpapier.Leg ze zet: vaste set, regel, tags.</summary>
public class StempelTests : IDisposable
{
    readonly string _map = Directory.CreateTempSubdirectory("stempel-").FullName;
    /// <summary>
    /// The value from before the test, which Dispose puts back so later tests see the original
    /// profile location.
    /// </summary>
    readonly string _profiel = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");

    public StempelTests()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
        ZetHandtekening();
    }

    // Een handtekening van 200 x 80 pixels als sig.png in de bieb.
    internal static void ZetHandtekening()
    {
        Directory.CreateDirectory(Handtekeningbieb.Map);
        // Fills the whole 200 x 80 bitmap with one colour. The assertions rely on that 200:80
        // ratio to derive the drawn height from the drawn width.
        using var beeld = new SKBitmap(200, 80);
        using (var doek = new SKCanvas(beeld)) doek.Clear(SKColors.DarkBlue);
        using var png = beeld.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(Path.Combine(Handtekeningbieb.Map, "sig.png"), png.ToArray());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _profiel);
        // A cleanup failure of any kind is swallowed so that it cannot fail an otherwise passing
        // test.
        try { Directory.Delete(_map, true); } catch (Exception) { }
    }

    // Een A4-document met per pagina één tekst op 72,y (punten, y van boven).
    string Pdf(params (string tekst, double y)[] paginas)
    {
        var pdf = new PDFLibrary();
        // Page one goes into the document the library starts with. Each later page gets a new
        // document of its own, and these are merged into the first, in order, after the loop.
        int eerste = pdf.SelectedDocument();
        var later = new List<int>();
        for (int n = 0; n < paginas.Length; n++)
        {
            var (tekst, y) = paginas[n];
            if (n > 0) later.Add(pdf.NewDocument());
            pdf.SetPageSize("A4");
            pdf.SetOrigin(1);
            pdf.SetMeasurementUnits(0);
            pdf.SelectFont(pdf.AddStandardFont(4));
            pdf.SetTextSize(12);
            pdf.DrawText(72, y, tekst);
        }
        pdf.SelectDocument(eerste);
        // Merging and saving report success as 1, so a failure stops the test here rather than
        // surfacing later as a wrong page count.
        foreach (int doc in later) Assert.Equal(1, pdf.MergeDocument(doc));
        string pad = Path.Combine(_map, "bron.pdf");
        Assert.Equal(1, pdf.SaveToFile(pad));
        return pad;
    }

    /// <summary>
    /// Every call writes the same uit.pdf, so a second Leg in one test replaces the first output.
    /// The stationery set is empty, so only signatures change the pages.
    /// </summary>
    Uitkomst Leg(string bron, HandtekeningSet set, HandtekeningOpslag opslag)
        => Briefpapier.Leg(bron, new BriefpapierSet { Naam = "leeg" }, Path.Combine(_map, "uit.pdf"), set, opslag, null, null);

    // De beelden (x, y onder, breedte) die een pagina tekent, in PDF-punten.
    internal static List<(double x, double y, double b)> Beelden(string pad, int pagina)
    {
        var doc = PdfDocument.LoadFile(pad, "");
        // Latin1 maps every byte to exactly one character, so binary parts of the content stream
        // cannot break the decoding.
        string inhoud = System.Text.Encoding.Latin1.GetString(doc.PageContentBytes(doc.Pages[pagina - 1].Dict));
        var lijst = new List<(double, double, double)>();
        // Matches an unrotated matrix "a 0 0 d e f cm" directly followed by an XObject paint "Do".
        // An image fills the unit square scaled by that matrix, so a is the drawn width and e, f
        // is the lower-left corner. Rotated or skewed placements are not counted.
        foreach (Match m in Regex.Matches(inhoud, @"([-\d.]+) 0 0 ([-\d.]+) ([-\d.]+) ([-\d.]+) cm\s*/\S+ Do"))
            lijst.Add((Getal(m.Groups[3].Value), Getal(m.Groups[4].Value), Getal(m.Groups[1].Value)));
        return lijst;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point independent of the machine's locale.
    /// </summary>
    static double Getal(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    internal static string Tekst(string pad)
    {
        var pdf = new PDFLibrary();
        Assert.Equal(1, pdf.LoadFromFile(pad, ""));
        var alles = "";
        for (int p = 1; p <= pdf.PageCount(); p++)
        {
            pdf.SelectPage(p);
            int id = pdf.ExtractPageTextBlocks(0);
            for (int i = 1; i <= pdf.GetTextBlockCount(id); i++) alles += pdf.GetTextBlockText(id, i) + "\n";
            pdf.ReleaseTextBlocks(id);
        }
        return alles;
    }

    [Fact]
    public void VasteSetZetEenBeeldAlleenOpDeLaatstePagina()
    {
        var set = new HandtekeningSet { Naam = "vast" };
        set.Plaatsingen.Add(new Plaatsing { Bestand = "sig.png", Optie = PaginaOptie.Laatste, Links = 50, Boven = 50, Grootte = 20 });
        var uit = Leg(Pdf(("een", 100), ("twee", 100), ("drie", 100)), set, null);

        Assert.True(uit.Gelukt, uit.Fout);
        Assert.Equal(1, uit.Handtekeningen);
        Assert.Empty(Beelden(uit.Doel, 1));
        Assert.Empty(Beelden(uit.Doel, 2));
        var beeld = Assert.Single(Beelden(uit.Doel, 3));
        // Links 50% en 20% van de breedte van A4 (595 pt); de bovenkant op de helft van de hoogte.
        Assert.InRange(beeld.x, 296, 299);
        Assert.InRange(beeld.b, 118, 120);
        // Worked example: A4 is 595 x 842 pt, so Links 50 gives x = 297.5 and Grootte 20 gives a
        // width of 119. The 200 x 80 image is then 47.6 high, and its top, y + 47.6, should sit at
        // 421, half of 842.
        Assert.InRange(beeld.y + beeld.b * 80 / 200, 419, 423);
    }

    [Fact]
    public void RegelZetDeHandtekeningBovenDeGevondenRegel()
    {
        var opslag = new HandtekeningOpslag();
        // The search text differs in case from the page text, and the second rule is switched off.
        // Exactly one stamp is therefore expected, coming from the first rule alone.
        opslag.Regels.Add(new TekstRegel { Zoek = "jan JANSEN", Bestand = "sig.png", Grootte = 20, Uitlijnen = Uitlijning.Rechts });
        opslag.Regels.Add(new TekstRegel { Zoek = "Jan", Bestand = "sig.png", Aan = false });
        var uit = Leg(Pdf(("Jan Jansen", 400)), null, opslag);

        Assert.True(uit.Gelukt, uit.Fout);
        Assert.Equal(1, uit.Handtekeningen);
        var beeld = Assert.Single(Beelden(uit.Doel, 1));
        // De onderkant net boven de regel (basislijn 400 van boven = 442 van onder), het eind op het eind van de regel.
        Assert.InRange(beeld.y, 442, 456);
        Assert.InRange(beeld.x + beeld.b, 72 + 40, 72 + 80);
    }

    [Fact]
    public void TagcodeWordtHetBeeldEnDeCodeVerdwijnt()
    {
        var opslag = new HandtekeningOpslag { TagTekstWeg = true };
        opslag.Tags.Add(new Tag { Naam = "jan", Bestand = "sig.png" });
        var uit = Leg(Pdf((">#>jan-10%", 300)), null, opslag);

        Assert.True(uit.Gelukt, uit.Fout);
        Assert.Equal(1, uit.Handtekeningen);
        var beeld = Assert.Single(Beelden(uit.Doel, 1));
        Assert.InRange(beeld.x, 71, 73);
        // 10% of 595 pt is 59.5, and x stays near 72, where the code text itself starts.
        Assert.InRange(beeld.b, 59, 60);
        Assert.DoesNotContain(">#>", Tekst(uit.Doel));

        // Met TagTekstWeg uit blijft de code staan.
        opslag.TagTekstWeg = false;
        uit = Leg(Pdf((">#>jan-10%", 300)), null, opslag);
        Assert.Contains(">#>jan-10%", Tekst(uit.Doel));
    }

    [Fact]
    public void OnbekendeCodeBlijftStaanEnKomtOnbekendTerug()
    {
        var opslag = new HandtekeningOpslag();
        opslag.Tags.Add(new Tag { Naam = "jan", Bestand = "sig.png" });
        string bron = Pdf(("zie >#>piet-20%", 300));
        var pdf = new PDFLibrary();
        Assert.Equal(1, pdf.LoadFromFile(bron, ""));
        // ZoekTags reports a code whose name has no tag as unknown rather than dropping it, giving
        // the name in Bestand and the page it is on.
        var treffer = Assert.Single(Stempelen.ZoekTags(pdf, opslag));
        Assert.True(treffer.Onbekend);
        Assert.Equal("piet", treffer.Bestand);
        Assert.Equal(1, treffer.Pagina);

        var uit = Leg(bron, null, opslag);
        Assert.True(uit.Gelukt, uit.Fout);
        Assert.Equal(0, uit.Handtekeningen);
        Assert.Contains(">#>piet-20%", Tekst(uit.Doel));
    }

    [Fact]
    public void OntbrekendPlaatjeGeeftEenFoutEnGeenUitzondering()
    {
        var set = new HandtekeningSet { Naam = "vast" };
        set.Plaatsingen.Add(new Plaatsing { Bestand = "weg.png", Optie = PaginaOptie.Alle });
        var uit = Leg(Pdf(("een", 100)), set, null);

        // A missing image gives a failed result, with error kind handtekening and the file name in
        // the message, instead of an exception.
        Assert.False(uit.Gelukt);
        Assert.Equal("handtekening", uit.FoutSoort);
        Assert.Contains("weg.png", uit.Fout);
    }
}
