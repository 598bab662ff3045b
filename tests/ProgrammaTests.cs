/*
 * Runs Program.Main with its command-line flags, and opens the main window. The tests check the
 * sets, output files, log and trial anchor that result. Each test gets a temp profile folder
 * through EVRIZA_DROP_MAP and calls Licentie.Vergeet both before and after, so no cached licence
 * state carries from one test to the next. Pdf builds multi-page input files and Tekst reads one
 * page back.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Evriza.Drop;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>Het programma zoals het start: Program.Main met zijn opdrachtregels, en het hoofdvenster.</summary>
public class ProgrammaTests : IDisposable
{
    private readonly string _oud = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
    private readonly string _map = Directory.CreateTempSubdirectory("programma-").FullName;

    public ProgrammaTests()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
        Licentie.Vergeet();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _oud);
        Licentie.Vergeet();
        Directory.Delete(_map, true);
    }


    // Een PDF met één pagina per tekst.
    private string Pdf(string naam, params string[] paginas)
    {
        var lib = new PDFLibrary();
        // The first page is drawn into the document that is already selected. Each later page gets
        // a new document, which is then merged into the first, so the file ends with one page per
        // text.
        int eerste = lib.SelectedDocument();
        for (int i = 0; i < paginas.Length; i++)
        {
            int doc = i == 0 ? eerste : lib.NewDocument();
            lib.SetOrigin(1);
            lib.AddStandardFont(4);
            lib.SetTextSize(14);
            lib.DrawText(72, 100 + 40 * i, paginas[i]);
            if (i > 0) { lib.SelectDocument(eerste); lib.MergeDocument(doc); }
        }
        string pad = Path.Combine(_map, naam);
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }

    private static string Tekst(string pad, int pagina)
    {
        var lib = new PDFLibrary();
        Assert.Equal(1, lib.LoadFromFile(pad, ""));
        lib.SelectPage(pagina);
        return lib.GetPageText(0);
    }

    [Fact]
    public void Briefpapier_TweePaginas_GeeftSetMetTweeBladenEnKiestDie()
    {
        // A two-page letterhead gives two overlays, one for the first page and one from page two
        // on; the new set becomes the chosen one and letterhead is switched on.
        Assert.Equal(0, Hulp.Start("--briefpapier", Pdf("huisstijl.pdf", "KOPBLAD", "VERVOLGBLAD"), "Huisstijl"));

        var set = Assert.Single(SetOpslag.Lees());
        Assert.Equal("Huisstijl", set.Naam);
        Assert.Equal(new[] { PaginaOptie.Eerste, PaginaOptie.VanafTwee }, set.Overlays.Select(o => o.Optie));
        Assert.All(set.Overlays, o => Assert.True(Bibliotheek.Bestaat(o.Bestand)));
        var inst = Instellingen.Lees();
        Assert.Equal("Huisstijl", inst.GekozenSet);
        Assert.True(inst.BriefpapierAan);
    }

    [Fact]
    public void Verwerk_SchrijftNaastHetOrigineelMetBriefpapierEnTekst()
    {
        // The exit code is not checked here; this call only sets up the Huisstijl set whose name
        // appears in the output name.
        Hulp.Start("--briefpapier", Pdf("huisstijl.pdf", "KOPBLAD", "VERVOLGBLAD"), "Huisstijl");
        string brief = Pdf("brief.pdf", "Geachte heer", "Tweede pagina");

        Assert.Equal(0, Hulp.Start("--verwerk", brief));

        // The output is named after the original plus the set name.
        string uit = Path.Combine(_map, "brief - Huisstijl.pdf");
        Assert.True(File.Exists(uit));
        Assert.Contains("KOPBLAD", Tekst(uit, 1));
        Assert.Contains("Geachte heer", Tekst(uit, 1));
        // De gratis versie legt één blad op alle pagina's: het vervolgblad doet niet mee.
        Assert.Contains("KOPBLAD", Tekst(uit, 2));
        Assert.DoesNotContain("VERVOLGBLAD", Tekst(uit, 2));
    }

    [Fact]
    public void Verwerk_ZonderSets_GeeftEen()
    {
        // With no set stored, processing exits with 1 and writes no file.
        Assert.Equal(1, Hulp.Start("--verwerk", Pdf("brief.pdf", "Geachte heer")));
        Assert.False(File.Exists(Path.Combine(_map, "brief - Huisstijl.pdf")));
    }

    [Fact]
    public void Verwerk_KapotBestand_KrijgtFoutcodeDieInHetLogboekStaat()
    {
        Hulp.Start("--briefpapier", Pdf("huisstijl.pdf", "KOPBLAD"), "Huisstijl");
        string kapot = Path.Combine(_map, "kapot.pdf");
        // The file has a PDF header but nothing a reader can parse, so processing fails.
        File.WriteAllText(kapot, "%PDF-1.4 dit is geen pdf");

        Assert.Equal(1, Hulp.Start("--verwerk", kapot));

        string code = Logboek.LaatsteFoutcode;
        // The code is F- followed by four capital letters or digits, for example F-7K2Q, and the
        // log line must carry that same code.
        Assert.Matches("^F-[A-Z0-9]{4}$", code);
        string log = File.ReadAllText(Path.Combine(Logboek.Map, "logboek.log"));
        Assert.Matches("FOUT verwerk.mislukt code=" + Regex.Escape(code), log);
        Assert.DoesNotContain("kapot", log);   // geen bestandsnamen in het logboek
    }

    [Fact]
    public void Proefanker_HoudtEersteGebruikVast_SchuiftAlleenNaarEerder_EnMerktGemorrel()
    {
        // The first call records the first use for this id; the call after the pause must return
        // the same moment.
        DateTime eerste = Proefanker.EersteGebruik("0a1b2c3d4e5f6071");
        Thread.Sleep(20);
        // Een nieuwe start leest hetzelfde bestand: het eerste gebruik blijft.
        Assert.Equal(eerste, Proefanker.EersteGebruik("0a1b2c3d4e5f6071"));
        Assert.Contains("0a1b2c3d4e5f6071", Proefanker.Ids());

        // A server date 5 days later is ignored, while one 5 days earlier moves the first use
        // back.
        Proefanker.MeldServerEerste("0a1b2c3d4e5f6071", eerste.AddDays(5).ToString("o"));
        Assert.Equal(eerste, Proefanker.EersteGebruik("0a1b2c3d4e5f6071"));
        Proefanker.MeldServerEerste("0a1b2c3d4e5f6071", eerste.AddDays(-5).ToString("o"));
        Assert.Equal(eerste.AddDays(-5), Proefanker.EersteGebruik("0a1b2c3d4e5f6071"));

        // Een klok die achterloopt op de server telt niet.
        DateTime server = DateTime.UtcNow.AddDays(3);
        // A server time 3 days ahead pulls Nu up to at least that time.
        Proefanker.MeldServerTijd(server.ToString("o"));
        Assert.True(Proefanker.Nu() >= server);

        Assert.False(Proefanker.Huidig().Gesjoemeld);
        string bestand = Path.Combine(Instellingen.Map, "proefanker.dat");
        // Putting a 9 in front of the stored value changes the file, so Huidig reports tampering.
        // It still does after an anchor is written for a new id.
        File.WriteAllText(bestand, File.ReadAllText(bestand).Replace("eerste.0a1b2c3d4e5f6071=", "eerste.0a1b2c3d4e5f6071=9"));
        Assert.True(Proefanker.Huidig().Gesjoemeld);
        Proefanker.EersteGebruik("ffff000011112222");   // een nieuw bestand houdt het gemorrel vast
        Assert.True(Proefanker.Huidig().Gesjoemeld);
    }

    [AvaloniaFact]
    public void Venster_OpentMetDrieVakkenEnDeGekozenBriefpapierset()
    {
        Hulp.Start("--briefpapier", Pdf("huisstijl.pdf", "KOPBLAD", "VERVOLGBLAD"), "Huisstijl");
        // Het versieantwoord is vers, dus het venster vraagt de licentieserver niets.
        var opslag = LicentieOpslag.Lees();
        opslag.VersieGekeken = DateTime.UtcNow;
        opslag.VersieVoor = Licentie.Versie;
        opslag.Bewaar();
        Licentie.Vergeet();

        var venster = new HoofdVenster();
        venster.Show();
        try
        {
            var alles = venster.GetLogicalDescendants().ToList();
            // The three drop boxes are the Borders with AllowDrop set. The first combo box must
            // show the chosen set, and the first check box must be on.
            Assert.Equal(3, alles.OfType<Border>().Count(b => b.IsSet(DragDrop.AllowDropProperty)));
            var keuze = alles.OfType<ComboBox>().First();
            Assert.Equal("Huisstijl", Assert.IsType<ComboBoxItem>(keuze.SelectedItem).Content);
            Assert.True(alles.OfType<CheckBox>().First().IsChecked);
            Assert.Equal(HoofdVenster.Venstertitel, venster.Title);
        }
        finally { venster.Close(); }
    }
}
