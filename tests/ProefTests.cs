/*
 * Runs the sample features through the Program.Main flags and through Kennismaking and
 * Stappenplan, then reads the PDFs, the Word file and the stored settings they produce. Each test
 * points the profile and the desktop at its own temp folder, and a signature is set up through
 * StempelTests before it runs. Dispose cleans up what Kennismaking left behind, restores both
 * variables and deletes the folder, ignoring any error.
 */
using System.Globalization;
using System.IO.Compression;
using Evriza.Drop;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>Het proefdocument, de proefopstelling, de gratis-toets en de kennismaking (Proef, Word-brief).</summary>
public class ProefTests : IDisposable
{
    readonly string _map = Directory.CreateTempSubdirectory("proef-").FullName;
    readonly string _profiel = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
    readonly string _bureaublad = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");

    public ProefTests()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
        // Het bureaublad (Proefdocument.Doelmap) in de eigen map.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(_map, "bureaublad"));
        // Shared setup from StempelTests, so every test here starts with the signature that helper
        // sets.
        StempelTests.ZetHandtekening();
    }

    public void Dispose()
    {
        Kennismaking.Opruimen();
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _profiel);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _bureaublad);
        try { Directory.Delete(_map, true); } catch (Exception) { }
    }


    [Fact]
    public void ProefdocumentSchrijftDeBriefMetBeideCodes()
    {
        string map = Path.Combine(_map, "uit");
        // De datum volgt de taal van het programma, niet die van het systeem.
        var systeem = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        // The finally block restores the system culture even if Main throws.
        try { Assert.Equal(0, Hulp.Start("--proefdocument", map)); }
        finally { CultureInfo.CurrentCulture = systeem; }

        string brief = Path.Combine(map, Proefdocument.Bestandsnaam);
        var pdf = new PDFLibrary();
        Assert.Equal(1, pdf.LoadFromFile(brief, ""));
        // The sample letter has three pages, with both placement codes and today's date in the
        // long D format of Taal.Cultuur.
        Assert.Equal(3, pdf.PageCount());
        string tekst = StempelTests.Tekst(brief);
        Assert.Contains("Sanne Verlinde", tekst);
        Assert.Contains(">#>handtekening-8%", tekst);
        Assert.Contains(">#>paraaf-7%", tekst);
        Assert.Contains(DateTime.Today.ToString("D", Taal.Cultuur), tekst);
    }

    [Fact]
    public void ProefopstellingZetSetRegelEnTagsInDeOpslag()
    {
        Assert.Equal(0, Hulp.Start("--proefopstelling", Path.Combine(_map, "uit")));

        var opslag = HandtekeningOpslag.Lees();
        var set = Assert.Single(opslag.Sets);
        // The single set must have at least two placements.
        Assert.True(set.Plaatsingen.Count >= 2);
        Assert.Contains(opslag.Regels, r => r.Aan && r.Zoek == "Sanne Verlinde");
        Assert.Contains(opslag.Tags, t => t.Naam == Kennismaking.HandtekeningTag);
        Assert.Contains(opslag.Tags, t => t.Naam == Kennismaking.VoorbeeldTag);
        Assert.True(Instellingen.Lees().HandtekeningAan);

        // Kan de opslag niet geschreven worden, dan meldt de opstelling dat en niet "klaar".
        string conf = Path.Combine(Instellingen.Map, "handtekeningen.conf");
        // Replacing the conf file with a directory of the same name makes the write fail, so the
        // second run must exit with 1.
        File.Delete(conf);
        Directory.CreateDirectory(conf);
        Assert.Equal(1, Hulp.Start("--proefopstelling", Path.Combine(_map, "uit2")));
    }

    [Fact]
    public void GratisToetsSlaagt()
    {
        Assert.Equal(0, Hulp.Start("--gratis-toets"));
    }

    [Fact]
    public void ProefZetBijElkeSoortHandtekeningenInHetResultaat()
    {
        foreach (Proefsoort soort in Enum.GetValues<Proefsoort>())
        {
            // Runs against an empty store for each Proefsoort value; Fout is empty on success.
            var uit = Kennismaking.Proef(new HandtekeningOpslag(), soort, "Jan Jansen", "sig.png", "pj", 8, "");
            Assert.Equal("", uit.Fout);
            // De voorbeeldbrief is één pagina.
            int voor = StempelTests.Beelden(uit.Voor, 1).Count, na = StempelTests.Beelden(uit.Na, 1).Count;
            // Counts the images on page 1 before and after. The after count must grow and equal
            // Gezet: for example, 1 before and 3 after means Gezet must be 3.
            Assert.True(na > voor, soort + ": " + voor + " -> " + na);
            Assert.Equal(na, uit.Gezet);
        }
    }

    [Fact]
    public void WordbriefIsEenZipMetDeCodesInHetDocument()
    {
        // The document XML escapes > as &gt;, so the codes are searched for in that form. The file
        // must land under the desktop folder set in the constructor.
        string pad = Kennismaking.MaakWord(Proefsoort.Tag, "Jan Jansen", ">#>pj-8%", ">#>handtekening-20%");

        Assert.StartsWith(Path.Combine(_map, "bureaublad"), pad);
        using var zip = ZipFile.OpenRead(pad);
        using var lezer = new StreamReader(zip.GetEntry("word/document.xml")!.Open());
        string xml = lezer.ReadToEnd();
        Assert.Contains("&gt;#&gt;pj-8%", xml);
        Assert.Contains("&gt;#&gt;handtekening-20%", xml);
        Assert.Contains("Jan Jansen", xml);
    }

    [Fact]
    public void StappenplanIsEenPdfMetDeStappenVanHetAfdrukmenu()
    {
        // Maak returns the path of the PDF it wrote into the given folder.
        string pad = Stappenplan.Maak(Path.Combine(_map, "stappenplan"));

        Assert.True(File.Exists(pad));
        string tekst = StempelTests.Tekst(pad);
        Assert.Contains("PDF Services", tekst);
        Assert.Contains("Evriza Drag & Drop", tekst);
    }
}
