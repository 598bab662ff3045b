/*
 * These tests drive PDFLibrary end to end. A helper builds an A4 page, `Bewaar` saves it into a
 * temporary folder, and `Open` reads it back. The tests then check the extracted text, text block
 * bounds, rendered pixels or the PDF/A claim. Each test class instance owns its folder, and xUnit
 * builds a new instance per fact, so saved files never clash between tests.
 */
using Evriza.Drop;
using TalbeNia;
using TalbeNia.Cos;
using Xunit;

namespace Evriza.Tests;

/// <summary>PDFLibrary zoals het programma haar aanroept: briefpapier, tekstblokken, dekking, PDF/A, weergave.</summary>
public class BibliotheekTests : IDisposable
{
    readonly string _map = Directory.CreateTempSubdirectory("bieb-").FullName;

    /// <summary>
    /// Cleanup errors are swallowed, so a file still held open cannot fail a test that passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_map, true); } catch (Exception) { } }

    // Nieuwe A4-pagina met tekst op 72,y (punten, y van boven), zoals Demoset tekent.
    static PDFLibrary Blad(string tekst, double y)
    {
        var pdf = new PDFLibrary();
        pdf.SetPageSize("A4");
        pdf.SetOrigin(1);
        pdf.SetMeasurementUnits(0);
        pdf.SelectFont(pdf.AddTrueTypeFont("Helvetica", 0));
        pdf.SetTextSize(14);
        pdf.DrawText(72, y, tekst);
        return pdf;
    }

    string Bewaar(PDFLibrary pdf, string naam)
    {
        string pad = Path.Combine(_map, naam);
        // `SaveToFile` and `LoadFromFile` return 1 on success; asserting it stops the test where
        // writing or reading went wrong, not at a later text check.
        Assert.Equal(1, pdf.SaveToFile(pad));
        return pad;
    }

    static PDFLibrary Open(string pad, string wachtwoord = "")
    {
        var pdf = new PDFLibrary();
        Assert.Equal(1, pdf.LoadFromFile(pad, wachtwoord));
        return pdf;
    }

    static bool Donker(PdfiumRenderer.RauwBeeld b, int x, int y)
    {
        // Pixels are 4 bytes wide. A pixel counts as dark only when its first three channels are
        // all below 128; the fourth byte is ignored.
        int i = y * b.Stride + x * 4;
        return b.Pixels[i] < 128 && b.Pixels[i + 1] < 128 && b.Pixels[i + 2] < 128;
    }

    [Fact]
    public void BriefpapierLegLegtDeEerstePaginaOnderDeInhoudMetLijnKaderEnCirkel()
    {
        string oud = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
        // The previous value is kept and restored in finally, so the process environment is left
        // as it was for other tests.
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _map);
        try
        {
            // Briefpapier van twee bladen in de bibliotheek; het eerste heeft een lijn, een gevuld kader en een cirkel.
            Directory.CreateDirectory(Bibliotheek.Map);
            var bp = Blad("Briefhoofd BV", 60);
            bp.SetLineWidth(3);
            bp.DrawLine(72, 100, 523, 100);
            bp.DrawBox(72, 700, 200, 50, 1);
            bp.DrawCircle(400, 400, 50, 0);
            // `LoadFromFile` on the same instance makes the loaded file the selected document, so
            // the first handle is kept to switch back before merging the second into it.
            int eerste = bp.SelectedDocument();
            Assert.Equal(1, bp.LoadFromFile(Bewaar(Blad("Vervolgblad", 60), "vervolg.pdf"), ""));
            int tweede = bp.SelectedDocument();
            bp.SelectDocument(eerste);
            Assert.Equal(1, bp.MergeDocument(tweede));
            Assert.Equal(1, bp.SaveToFile(Bibliotheek.VolledigPad("briefpapier.pdf")));
            Assert.Equal(1, Blad("Voorblad", 60).SaveToFile(Bibliotheek.VolledigPad("voorblad.pdf")));
            // De brief heeft na de tekst een wit vlak over de rechterhelft van het kader: ligt het briefpapier eronder, dan is die helft wit.
            var inhoud = Blad("Geachte lezer", 400);
            inhoud.SetFillColor(1, 1, 1);
            // The frame spans x 72..272 and this white box x 172..372. Only the frame's right
            // half, around x 220, is covered; x 120 stays dark.
            inhoud.DrawBox(172, 690, 200, 70, 1);
            string brief = Bewaar(inhoud, "brief.pdf");

            var set = new BriefpapierSet { Naam = "Test" };
            set.Overlays.Add(new Overlay { Bestand = "briefpapier.pdf", Optie = PaginaOptie.Alle });
            set.Omslagen.Add(new Omslag { Bestand = "voorblad.pdf" });
            string uit = Path.Combine(_map, "uit.pdf");
            var uitkomst = Briefpapier.Leg(brief, set, uit, null, null, null, null);
            Assert.True(uitkomst.Gelukt, uitkomst.Fout);
            Assert.Equal(1, uitkomst.OmslagPaginas);

            var terug = Open(uit);
            // The cover page comes first and the letter with the letterhead under it second.
            Assert.Equal(2, terug.PageCount());
            Assert.Contains("Voorblad", terug.GetPageText(0));
            // `GetPageText(0)` reads the selected page: before this switch it gives the cover,
            // after it the letter.
            terug.SelectPage(2);
            Assert.Equal(595.28, terug.PageWidth(), 1);
            string tekst = terug.GetPageText(0);
            Assert.Contains("Briefhoofd BV", tekst);
            Assert.Contains("Geachte lezer", tekst);
            Assert.DoesNotContain("Vervolgblad", tekst);

            // Op 72 dpi is een pixel een punt: lijn, kader, cirkelrand en tekst zijn donker, de cirkel van binnen niet.
            var beeld = PdfiumRenderer.RenderPageRaw(File.ReadAllBytes(uit), 2, 72);
            // A4 is 595.28 points wide, which renders as 596 pixels at 72 dpi.
            Assert.Equal(596, beeld.Breedte);
            // The 3-point line runs at y 100 from x 72 to 523, so x 300 lies on it.
            Assert.True(Donker(beeld, 300, 100));
            Assert.True(Donker(beeld, 120, 725));
            Assert.False(Donker(beeld, 220, 725));
            // The circle has centre 400,400 and radius 50. x 450 is on its rim, and the centre
            // stays light because it was drawn without fill.
            Assert.True(Donker(beeld, 450, 400));
            Assert.False(Donker(beeld, 400, 400));
            int tekstPixels = 0;
            // Text of size 14 on baseline 400 lies mostly in the rows just above it, so rows
            // 385..401 from x 72 should hold many dark glyph pixels.
            for (int y = 385; y < 402; y++)
                for (int x = 72; x < 180; x++)
                    if (Donker(beeld, x, y)) tekstPixels++;
            Assert.True(tekstPixels > 50);
        }
        finally { Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", oud); }
    }

    [Fact]
    public void SendReadyLeestAlleTekstblokkenEnRuimtAlleenDeOpdrachtenOp()
    {
        var pdf = Blad("to:jan@example.com", 100);
        pdf.DrawText(72, 140, "Beste Jan <-<");
        pdf = Open(Bewaar(pdf, "sendready.pdf"));
        pdf.SetOrigin(1);
        var vondst = SendReady.Lees(pdf);
        Assert.Equal(new[] { "jan@example.com" }, vondst.Aan);
        // The trailing `<-<` marker is cut from the salutation.
        Assert.Equal("Beste Jan", vondst.Aanhef);

        // Het eerste blok ligt op de basislijn 100 (oorsprong boven), vanaf x 72.
        int lijst = pdf.ExtractPageTextBlocks(0);
        Assert.Equal(2, pdf.GetTextBlockCount(lijst));
        Assert.Equal("to:jan@example.com", pdf.GetTextBlockText(lijst, 1));
        // Bound 1 is the left x. Bound 3, the right end, lands in 190..230 for 18 characters at
        // size 14. Bound 2 lies just below the baseline and bound 6 above it, because y grows
        // downward with origin 1.
        Assert.Equal(72, pdf.GetTextBlockBound(lijst, 1, 1), 1);
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 3), 190, 230);
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 2), 100, 106);
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 6), 85, 100);
        pdf.ReleaseTextBlocks(lijst);

        // Two removals, the to: block and the marker, while the salutation text stays on the page.
        Assert.Equal(2, SendReady.Ruimop(pdf, vondst));
        string tekst = Open(Bewaar(pdf, "opgeruimd.pdf")).GetPageText(0);
        Assert.Contains("Beste Jan", tekst);
        Assert.DoesNotContain("jan@example.com", tekst);
        Assert.DoesNotContain("<-<", tekst);
        // Text that is not on the page removes nothing and gives 0.
        Assert.Equal(0, pdf.RemovePageText("bestaat niet"));

        // Een opdracht met meer woorden in hetzelfde blok: adres en set houden op bij de spatie.
        var zin = Blad("to: piet@example.com:Kantoor graag tekenen", 100);
        zin.DrawText(72, 140, "cc: kees@example.com bedankt");
        var zinVondst = SendReady.Lees(Open(Bewaar(zin, "zin.pdf")));
        Assert.Equal(new[] { "piet@example.com" }, zinVondst.Aan);
        Assert.Equal("Kantoor", zinVondst.Set);
        Assert.Equal(new[] { "kees@example.com" }, zinVondst.Cc);
    }

    [Fact]
    public void AnalyzePageCoverageHaaltEenWitVlakOverDePaginaWegMaarGeenWitVlakOverTekst()
    {
        var pdf = new PDFLibrary();
        pdf.SetPageSize("A4");
        pdf.SetFillColor(1, 1, 1);
        // With y from the bottom, a box from 842 down by 842 covers the whole A4 page.
        pdf.DrawBox(0, 842, 595, 842, 1);
        pdf.DrawText(72, 400, "Na het vlak");
        // With true, the white fill drawn before any text is removed and counted in `weg`.
        Assert.Equal(PageCoverage.WhiteFill, pdf.AnalyzePageCoverage(true, out int weg));
        Assert.Equal(1, weg);
        // Een wit vlak dat na de tekst komt dekt iets af en blijft staan.
        pdf.DrawBox(0, 842, 595, 842, 1);
        var terug = Open(Bewaar(pdf, "dekking.pdf"));
        Assert.Equal(PageCoverage.None, terug.AnalyzePageCoverage(true, out weg));
        Assert.Equal(0, weg);
        Assert.Contains("Na het vlak", terug.GetPageText(0));
    }

    [Fact]
    public void MakePdfAClaimBlijftBijOpslaanEnVervaltBijEenWachtwoord()
    {
        var pdf = Open(Bewaar(Blad("Archief", 100), "gewoon.pdf"));
        Assert.False(pdf.HeeftPdfAClaim());
        // Part 2, conformance B.
        var uitkomst = pdf.MakePdfA(2, "B");
        Assert.True(uitkomst.Gelukt, uitkomst.Verslag());
        var terug = Open(Bewaar(pdf, "archief.pdf"));
        Assert.True(terug.HeeftPdfAClaim());
        Assert.Contains("Archief", terug.GetPageText(0));

        // PDF/A verbiedt versleuteling: bij opslaan met een wachtwoord gaat de claim eruit.
        Assert.Equal(1, pdf.Encrypt("geheim", "geheim", 4, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1)));
        var versleuteld = Open(Bewaar(pdf, "versleuteld.pdf"), "geheim");
        Assert.False(versleuteld.HeeftPdfAClaim());
        Assert.Contains("Archief", versleuteld.GetPageText(0));

        // Een openingsactie waarvan Next naar zichzelf terugwijst: de omzetting loopt gewoon af.
        var doc = PdfDocument.LoadFile(Bewaar(Blad("Kring", 100), "kring.pdf"), "");
        var actie = new PdfDict();
        actie.Set("S", new PdfName("Named"));
        actie.Set("N", new PdfName("NextPage"));
        int nummer = doc.AddObject(actie);
        // `Next` pointing at its own object makes a cycle that the conversion has to get through
        // without looping.
        actie.Set("Next", new PdfRef(nummer, 0));
        doc.Catalog.Set("OpenAction", new PdfRef(nummer, 0));
        File.WriteAllBytes(Path.Combine(_map, "kring.pdf"), doc.Save(false));
        var kring = Open(Path.Combine(_map, "kring.pdf")).MakePdfA(2, "B");
        Assert.True(kring.Gelukt, kring.Verslag());
    }
}
