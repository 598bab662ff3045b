/*
 * Drives the output paths end to end, including dropping a PDF on the Email and Print zones of a
 * headless main window. It also runs the print, conversion and support-package commands through
 * Hulp.Start, clicks the support window's mail button, and stores passwords in the keychain. Stub
 * programs on PATH record what they were asked for in logs under the stub folder, which the tests
 * read back as JSON lines or plain lines. The constructor sets its variables through Zet, which
 * keeps each one's first original value for Dispose to restore. Print tests return early when
 * lpstat -r fails.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Evriza.Drop;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

// Openen, printen, mailen, omzetten en de sleutelhanger: met stubs/bin vooraan op het PATH (open, osascript,
// security) en de echte CUPS met zijn PDF-printer, zoals .ci/run die start.
public sealed class UitvoerTests : IDisposable
{
    /// <summary>
    /// Unique temporary folder per test instance, holding the profile, the stub logs and the test
    /// documents.
    /// </summary>
    private readonly string _map = Path.Combine(Path.GetTempPath(), "uitvoertest-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> _oud = new();

    public UitvoerTests()
    {
        Directory.CreateDirectory(_map);
        Zet("PATH", Hulp.Stubs("bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Zet("EVRIZA_STUBS_MAP", Path.Combine(_map, "stubs"));
        Zet("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
    }

    public void Dispose()
    {
        foreach (var (naam, waarde) in _oud) Environment.SetEnvironmentVariable(naam, waarde);
        try { Directory.Delete(_map, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public async Task Mailvak_MaaktEenBerichtMetDeVerwerktePdf()
    {
        // Forces Pro features on. The finally resets this to null so other tests see the normal
        // licence check.
        Functies.Geforceerd = true;   // Email is Pro
        try
        {
            var hoofd = Vakken.Hoofdvenster(_map);
            await Vakken.Laat(hoofd, "Email", Pdf("brief"), () => File.Exists(Path.Combine(_map, "stubs", "mail.log")));
            // Single() requires exactly one logged message.
            var bericht = JsonDocument.Parse(File.ReadAllLines(Path.Combine(_map, "stubs", "mail.log")).Single()).RootElement;
            Assert.Equal("Mail", bericht.GetProperty("programma").GetString());
            Assert.Contains("brief", bericht.GetProperty("onderwerp").GetString());
            string bijlage = bericht.GetProperty("bijlagen").EnumerateArray().Single().GetString();
            // The attachment is the processed file, named after the source and the set Kantoor.
            Assert.EndsWith("brief - Kantoor.pdf", bijlage);
            Assert.True(File.Exists(bijlage));
            hoofd.Close();
        }
        finally { Functies.Geforceerd = null; }
    }

    [AvaloniaFact]
    public async Task Printvak_PrintDeVerwerktePdfOpDeStandaardprinter()
    {
        if (!CupsDraait()) return;
        string uitvoer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        // Files present before the test are remembered so that Nieuw only finds a printout made by
        // this test.
        var voor = Directory.Exists(uitvoer) ? Directory.GetFiles(uitvoer).ToHashSet() : new HashSet<string>();
        string Nieuw() => Directory.Exists(uitvoer) ? Directory.GetFiles(uitvoer, "brief*.pdf").FirstOrDefault(f => !voor.Contains(f)) : null;
        Functies.Geforceerd = true;   // Print is Pro
        try
        {
            var hoofd = Vakken.Hoofdvenster(_map);
            await Vakken.Laat(hoofd, "Print", Pdf("brief"), () => Nieuw() != null);
            Assert.NotNull(Nieuw());
            // The printout is removed so that later runs start from the same folder contents.
            File.Delete(Nieuw());
            hoofd.Close();
        }
        finally { Functies.Geforceerd = null; }
    }

    [Fact]
    public void PrintToets_NoemtDePrintersEnPrintDeDemoNaarDePdfPrinter()
    {
        if (!CupsDraait()) return;   // alleen zonder cupsd; .ci/run start hem
        string uitvoer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        var voor = Directory.Exists(uitvoer) ? Directory.GetFiles(uitvoer).ToHashSet() : new HashSet<string>();
        var (code, uit) = Draai("--print-toets", "PDF");
        Assert.Equal(0, code);
        Assert.Contains("printers: ", uit);
        Assert.Contains("PDF", uit.Split('\n').First(r => r.StartsWith("printers: ")));
        Assert.Contains("print: gelukt", uit);
        // cups-pdf zet de afdruk als PDF in ~/PDF, genoemd naar het bestand.
        string nieuw = null;
        // Polls up to 60 times at 500 ms intervals, 30 seconds in all, because the file appears
        // some time after the command returns.
        for (int i = 0; i < 60 && nieuw == null; i++)
        {
            Thread.Sleep(500);
            if (Directory.Exists(uitvoer)) nieuw = Directory.GetFiles(uitvoer, "SendReady-demo*.pdf").FirstOrDefault(f => !voor.Contains(f));
        }
        Assert.NotNull(nieuw);
        // Only the first four characters are compared with the PDF header.
        Assert.StartsWith("%PDF", File.ReadAllText(nieuw)[..4]);
        File.Delete(nieuw);
    }

    [Fact]
    public void PrintToets_OnbekendePrinter_MisluktMetMelding()
    {
        if (!CupsDraait()) return;
        // The exit code is ignored; only the reported message is checked.
        var (_, uit) = Draai("--print-toets", "BestaatNiet");
        Assert.Contains("print: niet gelukt - Printing didn't work: The printer or class does not exist.", uit);
    }

    [AvaloniaFact]
    public void SupportMail_AppleMail_GeeftOntvangerOnderwerpEnPakket()
    {
        var inst = Instellingen.Lees();
        inst.Mailprogramma = Uitvoer.Mailprogramma.AppleMail;
        var venster = new SupportVenster(inst);
        // The first text box takes the ticket reference, which ends up in parentheses in the
        // subject.
        venster.GetLogicalDescendants().OfType<TextBox>().First().Text = "E-123";
        KlikMail(venster);

        var bericht = JsonDocument.Parse(File.ReadAllLines(Path.Combine(_map, "stubs", "mail.log")).Single()).RootElement;
        Assert.Equal("Mail", bericht.GetProperty("programma").GetString());
        Assert.Equal("support@helpdesk.example", bericht.GetProperty("aan")[0].GetString());
        Assert.Equal("Problem with Evriza Drag & Drop (E-123)", bericht.GetProperty("onderwerp").GetString());
        string zip = bericht.GetProperty("bijlagen")[0].GetString();
        Assert.EndsWith(".zip", zip);
        Assert.True(File.Exists(zip));
    }

    [AvaloniaFact]
    public void SupportMail_Mailto_OpentEenAdresMetOnderwerpEnBijlage()
    {
        var inst = Instellingen.Lees();
        inst.Mailprogramma = Uitvoer.Mailprogramma.MailtoLink;
        var venster = new SupportVenster(inst);
        // An empty ticket leaves the subject without parentheses.
        venster.GetLogicalDescendants().OfType<TextBox>().First().Text = "";
        KlikMail(venster);

        string adres = File.ReadAllLines(Path.Combine(_map, "stubs", "open.log")).Single();
        Assert.StartsWith("mailto:support@helpdesk.example?", adres);
        // Splits the query on &, splits each pair on its first = only, and unescapes the value.
        // ToLookup lets each key be checked for a single occurrence.
        var delen = adres[(adres.IndexOf('?') + 1)..].Split('&').Select(d => d.Split('=', 2))
            .ToLookup(d => d[0], d => Uri.UnescapeDataString(d[1]));
        Assert.Equal("Problem with Evriza Drag & Drop", delen["subject"].Single());
        // The attachment is a file URI, and LocalPath turns it back into a path.
        string bijlage = new Uri(delen["attachment"].Single()).LocalPath;
        Assert.EndsWith(".zip", bijlage);
        Assert.True(File.Exists(bijlage));
    }

    [Fact]
    public void Briefpapier_EnVerwerk_ZettenEenDocxOmNaarPdf()
    {
        string docx = Path.Combine(_map, "brief.docx");
        MaakDocx(docx, "Geachte heer, hierbij de offerte.");
        Assert.Equal(0, Draai("--briefpapier", Pdf("papier"), "Kantoor").code);

        string naar = Path.Combine(_map, "uit");
        // Temporary conversion folders that already exist before the run, kept for comparison
        // afterwards.
        var tijdelijk = Directory.GetDirectories(Path.GetTempPath(), "evriza-omzetten-*");
        var (code, uit) = Draai("--verwerk", docx, "--naar", naar);
        // The console output serves as the failure message, so a failed conversion shows its
        // reason.
        Assert.True(code == 0, uit);
        string doel = Path.Combine(naar, "brief - Kantoor.pdf");
        Assert.True(File.Exists(doel), uit);
        var lib = new PDFLibrary();
        Assert.Equal(1, lib.LoadFromFile(doel, ""));
        lib.SelectPage(1);
        Assert.Contains("offerte", lib.GetPageText(0));
        // De tijdelijke PDF van de omzetting is weer opgeruimd.
        Assert.Equal(tijdelijk, Directory.GetDirectories(Path.GetTempPath(), "evriza-omzetten-*"));
    }

    [Fact]
    public void Briefpapier_ZonderOmzetprogramma_GeeftDeReden()
    {
        string docx = Path.Combine(_map, "brief.docx");
        MaakDocx(docx, "Tekst");
        // Replaces PATH with the stub folder only. Zet keeps the value recorded in the
        // constructor, so Dispose still restores the real PATH.
        Zet("PATH", Hulp.Stubs("bin"));   // geen LibreOffice te vinden
        var (code, uit) = Draai("--briefpapier", docx);
        Assert.Equal(1, code);
        Assert.Contains("omzetten mislukt: “brief.docx” couldn't be converted to PDF: LibreOffice isn't installed.", uit);
    }

    [Fact]
    public void Wachtwoord_VanEenSet_WordtBewaardGelezenEnBijResetVerwijderd()
    {
        var set = new BriefpapierSet { Naam = "Kantoor", Wachtwoord = true };
        SetOpslag.Bewaar(new List<BriefpapierSet> { set });
        Wachtwoordkluis.Bewaar("Kantoor", "eerste");
        // The second save replaces the first, and a value containing a space and quotes must come
        // back unchanged.
        Wachtwoordkluis.Bewaar("Kantoor", "geheim \"1\"");
        Assert.Equal("geheim \"1\"", set.HaalWachtwoord());
        // An entry under the licence key name, which the reset must leave in place.
        Wachtwoordkluis.Bewaar("__licentiesleutel", "blijft");

        Reset.Voer();
        // A removed entry reads back as an empty string.
        Assert.Equal("", Wachtwoordkluis.Lees("Kantoor"));
        Assert.Equal("blijft", LicentieOpslag.Sleutel());
    }

    [Fact]
    public void Supportpakket_SchrijftZijnZipEnToontDeInhoud()
    {
        string naar = Path.Combine(_map, "support");
        Directory.CreateDirectory(naar);
        var (code, uit) = Draai("--supportpakket", naar, "E-7");
        Assert.Equal(0, code);
        string zip = Directory.GetFiles(naar, "*.zip").Single();
        Assert.Contains("klaar: " + zip, uit);
        using var a = ZipFile.OpenRead(zip);
        Assert.Contains(a.Entries, e => e.FullName == "omgeving.txt");
        // Each zip entry must be listed as two spaces, its name, two spaces and its size in bytes,
        // for instance "  omgeving.txt  120".
        foreach (var e in a.Entries) Assert.Contains("  " + e.FullName + "  " + e.Length, uit);
    }

    // Het e-mailknopje van het supportvenster.
    private static void KlikMail(SupportVenster venster)
    {
        venster.Show();
        // Raises a click on the default button; Single() fails unless there is exactly one.
        venster.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        venster.Close();
    }

    private static bool CupsDraait()
    {
        try
        {
            // Both streams are redirected so that lpstat's messages stay out of the test output.
            using var p = Process.Start(new ProcessStartInfo("lpstat", "-r") { RedirectStandardOutput = true, RedirectStandardError = true });
            p.WaitForExit();
            // Exit code 0 means lpstat reached the scheduler. A missing lpstat throws
            // Win32Exception, which also counts as not running.
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    // Program.Main met de uitvoer op de console.
    private static (int code, string uit) Draai(params string[] args)
    {
        var oud = Console.Out;
        var uit = new StringWriter();
        Console.SetOut(uit);
        // Returns the exit code and everything printed. The original console is restored in
        // finally even if Start throws.
        try { return (Hulp.Start(args), uit.ToString()); }
        finally { Console.SetOut(oud); }
    }

    private string Pdf(string naam)
    {
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SelectFont(lib.AddStandardFont(4));
        lib.SetTextSize(14);
        // Unlike the other PDF helpers, this one sets no origin, page size or units before
        // drawing.
        lib.DrawText(72, 720, "Proef: " + naam);
        string pad = Path.Combine(_map, naam + ".pdf");
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }

    // Een kleinste Word-document: één alinea.
    private static void MaakDocx(string pad, string tekst)
    {
        using var zip = ZipFile.Open(pad, ZipArchiveMode.Create);
        void Schrijf(string naam, string inhoud)
        {
            using var w = new StreamWriter(zip.CreateEntry(naam).Open());
            w.Write(inhoud);
        }
        // These are the three parts this minimal package contains: the content types, the root
        // relationship pointing at word/document.xml, and the document itself with one paragraph.
        Schrijf("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        Schrijf("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
        // The text goes into the XML unescaped, so it must not contain < or &.
        Schrijf("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + tekst + "</w:t></w:r></w:p></w:body></w:document>");
    }


    private void Zet(string naam, string waarde)
    {
        // Only the first change of a variable records its value, so a second Zet of the same name
        // cannot lose the original.
        if (!_oud.ContainsKey(naam)) _oud[naam] = Environment.GetEnvironmentVariable(naam);
        Environment.SetEnvironmentVariable(naam, waarde);
    }
}

// Het hoofdvenster met een set "Kantoor", en een PDF op een van de drie vakken (Save, Email, Print).
internal static class Vakken
{
    /// <summary>
    /// Writes a stationery PDF and registers it as set Kantoor through the command line. It marks
    /// the welcome and licence screens as already seen so that only the main window opens, then
    /// shows that window.
    /// </summary>
    public static HoofdVenster Hoofdvenster(string map)
    {
        string papier = Path.Combine(map, "papier.pdf");
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SelectFont(lib.AddStandardFont(4));
        lib.DrawText(72, 780, "Briefhoofd");
        Assert.Equal(1, lib.SaveToFile(papier));
        Assert.Equal(0, Hulp.Start("--briefpapier", papier, "Kantoor"));
        var inst = Instellingen.Lees();
        inst.WelkomGezien = true;
        inst.Bewaar();
        var licentie = Licentie.Gegevens();   // het licentievenster is deze week al getoond
        licentie.LicentieSchermGetoond = DateTime.UtcNow;
        licentie.Bewaar();
        var hoofd = new HoofdVenster();
        hoofd.Show();
        return hoofd;
    }

    public static async Task Laat(HoofdVenster hoofd, string naam, string pad, Func<bool> klaar)
    {
        // The drop zone is the first Border that accepts drops and contains a TextBlock whose text
        // equals the given label.
        var vak = hoofd.GetLogicalDescendants().OfType<Border>()
            .First(b => DragDrop.GetAllowDrop(b) && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == naam));
        var data = new DataObject();
        data.Set(DataFormats.Files, new[] { await hoofd.StorageProvider.TryGetFileFromPathAsync(new Uri(pad)) });
        // Drops at point 10,10 inside the zone, with no modifier keys held.
        vak.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, vak, new Point(10, 10), KeyModifiers.None));
        // Pumps the UI dispatcher and waits 100 ms per round, for at most 150 rounds or 15
        // seconds. On time-out it returns without failing and leaves the check to the caller.
        for (int i = 0; i < 150 && !klaar(); i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(100); }
    }
}
