using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>PDFLibrary zoals het programma haar aanroept: briefpapier, tekstblokken, dekking, wachtwoord, PDF/A, weergave.</summary>
public class BibliotheekTests : IDisposable
{
    readonly string _map = Directory.CreateTempSubdirectory("bieb-").FullName;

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
        int i = y * b.Stride + x * 4;
        return b.Pixels[i] < 128 && b.Pixels[i + 1] < 128 && b.Pixels[i + 2] < 128;
    }

    [Fact]
    public void BriefpapierLegtDeEerstePaginaOnderDeInhoudMetLijnKaderEnCirkel()
    {
        // Briefpapier van twee bladen; het eerste heeft een lijn, een gevuld kader en een cirkel.
        var bp = Blad("Briefhoofd BV", 60);
        bp.SetLineWidth(3);
        bp.DrawLine(72, 100, 523, 100);
        bp.DrawBox(72, 700, 200, 50, 1);
        bp.DrawCircle(400, 400, 50, 0);
        int eerste = bp.SelectedDocument();
        var tweede = Blad("Vervolgblad", 60);
        string tweedePad = Bewaar(tweede, "tweede.pdf");
        Assert.Equal(1, bp.LoadFromFile(tweedePad, ""));
        int tweedeDoc = bp.SelectedDocument();
        bp.SelectDocument(eerste);
        Assert.Equal(1, bp.MergeDocument(tweedeDoc));
        string briefpapier = Bewaar(bp, "briefpapier.pdf");
        // De brief heeft een wit vlak over de rechterhelft van het kader: ligt het briefpapier eronder, dan is die helft wit.
        var inhoud = Blad("Geachte lezer", 400);
        inhoud.SetFillColor(1, 1, 1);
        inhoud.DrawBox(172, 690, 200, 70, 1);
        string brief = Bewaar(inhoud, "brief.pdf");

        // Dezelfde stappen als Briefpapier.LegOver, met de inhoud op de voorgrond.
        var lib = Open(brief);
        int doc = lib.SelectedDocument();
        Assert.Equal(1, lib.LoadFromFile(briefpapier, ""));
        Assert.Equal(2, lib.PageCount());
        Assert.Equal(1, lib.ExtractPageRanges("1"));
        int ovDoc = lib.SelectedDocument();
        lib.SelectDocument(doc);
        Assert.Equal(1, lib.MergeDocument(ovDoc));
        int capture = lib.CapturePage(lib.PageCount());
        Assert.NotEqual(0, capture);
        Assert.Equal(1, lib.PageCount());
        lib.SelectPage(1);
        lib.NormalizePage(3);
        int stream = lib.NewContentStream();
        Assert.True(stream > 1);
        lib.SelectContentStream(stream);
        lib.SetOrigin(1);
        lib.SetMeasurementUnits(0);
        Assert.Equal(1, lib.DrawCapturedPage(capture, 0, 0, lib.PageWidth(), lib.PageHeight()));
        Assert.Equal(1, lib.MoveContentStream(stream, 1));
        string uit = Bewaar(lib, "uit.pdf");

        var terug = Open(uit);
        Assert.Equal(1, terug.PageCount());
        Assert.Equal(595.28, terug.PageWidth(), 1);
        string tekst = terug.GetPageText(0);
        Assert.Contains("Briefhoofd BV", tekst);
        Assert.Contains("Geachte lezer", tekst);
        Assert.DoesNotContain("Vervolgblad", tekst);

        // Op 72 dpi is een pixel een punt: lijn, kader, cirkelrand en tekst zijn donker, de cirkel van binnen niet.
        var beeld = PdfiumRenderer.RenderPageRaw(File.ReadAllBytes(uit), 1, 72);
        Assert.Equal(596, beeld.Breedte);
        Assert.True(Donker(beeld, 300, 100));
        Assert.True(Donker(beeld, 120, 725));
        Assert.False(Donker(beeld, 220, 725));
        Assert.True(Donker(beeld, 450, 400));
        Assert.False(Donker(beeld, 400, 400));
        int tekstPixels = 0;
        for (int y = 385; y < 402; y++)
            for (int x = 72; x < 180; x++)
                if (Donker(beeld, x, y)) tekstPixels++;
        Assert.True(tekstPixels > 50);
    }

    [Fact]
    public void TekstblokkenGevenTekstEnPlaatsEnRemovePageTextHaaltAlleenHetWoordWeg()
    {
        var pdf = Open(Bewaar(Blad("Hallo wereld", 100), "tekst.pdf"));
        pdf.SetOrigin(1);
        int lijst = pdf.ExtractPageTextBlocks(0);
        Assert.NotEqual(0, lijst);
        Assert.Equal(1, pdf.GetTextBlockCount(lijst));
        Assert.Equal("Hallo wereld", pdf.GetTextBlockText(lijst, 1));
        Assert.Equal(72, pdf.GetTextBlockBound(lijst, 1, 1), 1);
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 3), 140, 165);
        // Oorsprong boven: de onderkant ligt net onder de basislijn op 100, de bovenkant erboven.
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 2), 100, 106);
        Assert.InRange(pdf.GetTextBlockBound(lijst, 1, 6), 85, 100);
        pdf.ReleaseTextBlocks(lijst);

        Assert.Equal(1, pdf.RemovePageText("wereld"));
        string tekst = Open(Bewaar(pdf, "zonder.pdf")).GetPageText(0);
        Assert.Contains("Hallo", tekst);
        Assert.DoesNotContain("wereld", tekst);
        Assert.Equal(0, pdf.RemovePageText("bestaat niet"));
    }

    [Fact]
    public void AnalyzePageCoverageHaaltEenWitVlakOverDePaginaWegMaarGeenWitVlakOverTekst()
    {
        var pdf = new PDFLibrary();
        pdf.SetPageSize("A4");
        pdf.SetFillColor(1, 1, 1);
        pdf.DrawBox(0, 842, 595, 842, 1);
        pdf.DrawText(72, 400, "Na het vlak");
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
    public void EncryptMetAes256IsAlleenMetHetWachtwoordWeerTeOpenen()
    {
        var pdf = Blad("Geheime brief", 100);
        Assert.Equal(1, pdf.Encrypt("geheim", "geheim", 4, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1)));
        string pad = Bewaar(pdf, "geheim.pdf");
        Assert.Contains("Geheime brief", Open(pad, "geheim").GetPageText(0));
        var fout = new PDFLibrary();
        Assert.Equal(0, fout.LoadFromFile(pad, "fout"));
        Assert.Equal(404, fout.LastErrorCode());
        // Sterkte 5 bestaat niet.
        Assert.Equal(0, fout.Encrypt("a", "a", 5, -1));
        Assert.Equal(101, fout.LastErrorCode());
    }

    [Fact]
    public void MakePdfAMaaktEenBestandDatDeClaimBijOpslaanHoudt()
    {
        var pdf = Open(Bewaar(Blad("Archief", 100), "gewoon.pdf"));
        Assert.False(pdf.HeeftPdfAClaim());
        var uitkomst = pdf.MakePdfA(2, "B");
        Assert.True(uitkomst.Gelukt, uitkomst.Verslag());
        var terug = Open(Bewaar(pdf, "archief.pdf"));
        Assert.True(terug.HeeftPdfAClaim());
        Assert.Contains("Archief", terug.GetPageText(0));
    }
}
