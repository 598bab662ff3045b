using System.Text;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>Lettertypen zoals PDFLibrary ze gebruikt: standaardlettertypen, een geïnstalleerd
/// TrueType-lettertype (Debian fonts-dejavu-core) en de PDF/A-stap die breedtes gelijktrekt.</summary>
public class FontTests
{
    // DejaVu Sans (2048 eenheden per em): H 1540, e 1260, l 569, o 1253; Helvetica: 722, 556, 222, 556.
    private const double DejaVuHello = (1540 + 1260 + 569 + 569 + 1253) / 2048.0 * 10;
    private const double HelveticaHello = (722 + 556 + 222 + 222 + 556) / 1000.0 * 10;

    private static string MaakDocument(string map)
    {
        string pad = Path.Combine(map, "fonts.pdf");
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SetPageSize("A4");
        lib.AddStandardFont(4);
        lib.SetTextSize(10);
        lib.DrawText(72, 700, "Hello Helvetica");
        Assert.Equal(HelveticaHello, lib.GetTextWidth("Hello"), 6);
        lib.AddTrueTypeFont("DejaVu Sans", 1);
        lib.DrawText(72, 650, "Hello DejaVu");
        Assert.Equal(DejaVuHello, lib.GetTextWidth("Hello"), 6);
        // Not installed here: the demo's ArialMT falls back to Helvetica, not embedded.
        lib.AddTrueTypeFont("ArialMT", 1);
        Assert.Equal(HelveticaHello, lib.GetTextWidth("Hello"), 6);
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }

    [Fact]
    public void StandaardEnTrueTypeTekstOverleeftOpslaanEnLaden()
    {
        string map = Directory.CreateTempSubdirectory("fonts").FullName;
        try
        {
            string pad = MaakDocument(map);
            string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(pad));
            // Embedded as a subset: a six-letter tag before the PostScript name, program as FontFile2.
            Assert.Matches(@"/BaseFont /[A-Z]{6}\+DejaVuSans ", pdf);
            Assert.Contains("/FontFile2", pdf);
            var lib = new PDFLibrary();
            Assert.Equal(1, lib.LoadFromFile(pad, ""));
            string tekst = lib.GetPageText(0);
            Assert.Contains("Hello Helvetica", tekst);
            Assert.Contains("Hello DejaVu", tekst);
        }
        finally { Directory.Delete(map, true); }
    }

    [Fact]
    public void PdfATrektProgrammaBreedteGelijkMetWidthsEnBedtStandaardfontIn()
    {
        string map = Directory.CreateTempSubdirectory("fonts").FullName;
        try
        {
            string pad = MaakDocument(map);
            // The space of DejaVu Sans is 318 wide; /Widths is made to say 500 (same length, so the
            // cross-reference offsets stay right).
            string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(pad));
            int i = pdf.IndexOf("[318 ", StringComparison.Ordinal);
            Assert.True(i > 0);
            File.WriteAllBytes(pad, Encoding.Latin1.GetBytes(pdf.Substring(0, i) + "[500 " + pdf.Substring(i + 5)));

            var lib = new PDFLibrary();
            Assert.Equal(1, lib.LoadFromFile(pad, ""));
            var r = lib.MakePdfA(2, "B");
            Assert.Contains(r.Wijzigingen, w => w.Contains("1 glyphbreedte(s) in het fontprogramma gelijkgetrokken met /Widths"));
            // Helvetica is not installed, so the built-in Liberation Sans is embedded in its place.
            Assert.Contains(r.Wijzigingen, w => w.Contains("font Helvetica ingebed als LiberationSans"));
            string pad2 = Path.Combine(map, "pdfa.pdf");
            Assert.Equal(1, lib.SaveToFile(pad2));

            // The rewritten program now agrees with /Widths, so a second run changes no width.
            var opnieuw = new PDFLibrary();
            Assert.Equal(1, opnieuw.LoadFromFile(pad2, ""));
            Assert.DoesNotContain(opnieuw.MakePdfA(2, "B").Wijzigingen, w => w.Contains("gelijkgetrokken"));
        }
        finally { Directory.Delete(map, true); }
    }
}
