/*
 * Drives the application's windows headlessly, the way a user would: it clicks buttons by their
 * translated captions, presses cards, fills text boxes and pumps the dispatcher, then checks what
 * ended up in the stores, the settings and the files on disk. Each test gets its own directory
 * under the user profile's cache. Environment variables point the profile, the stub scripts and
 * the desktop into that directory; the constructor records their old values and Dispose restores
 * them and clears static state. File pickers are swapped by reflection for a proxy that returns
 * the paths the test names, and dialogs are found through their owner's OwnedWindows once Pomp has
 * let them open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evriza.Drop;
using SkiaSharp;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>De vensters zoals de gebruiker ze bedient: knoppen, kiezers en de vragen die ze stellen.</summary>
public sealed class VensterTests : IDisposable
{
    // Niet onder /tmp: dat houdt het programma voor de map van het afdrukmenu.
    readonly string _map = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "vensters-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// First-seen value of each environment variable changed through Zet, null if it was unset;
    /// later Zet calls for the same name keep the first value, so Dispose restores the state from
    /// before the test.
    /// </summary>
    readonly Dictionary<string, string> _oud = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts with its own directory and
    /// its own environment settings.
    /// </summary>
    public VensterTests()
    {
        Zet("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
        Zet("EVRIZA_STUBS_MAP", Path.Combine(_map, "stubs"));
        // The stub bin directory goes in front of the existing PATH, so programs started by name
        // resolve to the stubs first; tests later read their record as open.log in the stubs
        // directory.
        Zet("PATH", Hulp.Stubs("bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Zet("XDG_DESKTOP_DIR", Path.Combine(_map, "bureaublad"));
        // Called here and again in Dispose, so licence state read during one test does not carry
        // into the next.
        Licentie.Vergeet();
        StempelTests.ZetHandtekening();
    }

    public void Dispose()
    {
        // Setting a variable to a recorded null removes it again, which restores variables that
        // did not exist before the test.
        foreach (var (naam, waarde) in _oud) Environment.SetEnvironmentVariable(naam, waarde);
        // Undoes the forced Pro features that several tests switch on.
        Functies.Geforceerd = null;
        Bewaking.Stop();
        Licentie.Vergeet();
        Handtekeningbeeld.Vergeet();
        // An IOException while deleting is swallowed, so a file that is still held open does not
        // fail the test run.
        try { Directory.Delete(_map, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public void AutoTekenen_ControleertEerstEnZetDanDeHandtekeningInEenKopie()
    {
        Functies.Geforceerd = true;   // auto-sign is Pro
        var opslag = new HandtekeningOpslag();
        opslag.Regels.Add(new TekstRegel { Aan = true, Zoek = "Met vriendelijke groet", Bestand = "sig.png", Grootte = 20 });
        opslag.Bewaar();
        // Only "met" contains the rule's search text, so only that file should be signed.
        string met = Pdf("met", "Met vriendelijke groet"), zonder = Pdf("zonder", "Geachte heer");
        var venster = new AutoTekenVenster(null, Instellingen.Lees());
        venster.Show();
        // The picker returns the paths in this order, which is why the result list shows "zonder"
        // first and "met" second.
        Kiezer.Zet(venster, zonder, met);

        Klik(venster, "Choose…");
        Pomp(() => Tekst(venster, Taal.F("{0} file(s) chosen", 2)));
        Klik(venster, "Check First");
        var lijst = Alles<ListBox>(venster).Single();
        Pomp(() => lijst.ItemCount == 2);
        // The file without a match shows the "nothing found" line; the match shows page 1 and the
        // text it found.
        Assert.Equal(new[] { Taal.F("–  {0} — nothing found", "zonder.pdf"), "•  met.pdf  p1  “Met vriendelijke groet”" }, lijst.Items.Cast<string>());
        // Elke regel toont zijn eigen treffer; een regel zonder treffer de hint.
        lijst.SelectedIndex = 1;
        Assert.Contains(Alles<TextBlock>(venster), t => t.Text?.StartsWith("Page 1\n“Met vriendelijke groet”") == true);
        lijst.SelectedIndex = 0;
        Assert.True(Tekst(venster, Taal.T("Choose a match to see where the signature goes")));
        // Checking alone must not write a signed copy.
        Assert.False(File.Exists(Path.Combine(_map, "met - signed.pdf")));

        Klik(venster, "Process");
        string uit = Path.Combine(_map, "met - signed.pdf");
        Pomp(() => lijst.Items.Cast<string>().Any(r => r.StartsWith("✓")));
        // The copy carries exactly one image on page 1, the original keeps none, and the file
        // without a match gets no copy at all.
        Assert.Single(StempelTests.Beelden(uit, 1));
        Assert.Empty(StempelTests.Beelden(met, 1));
        Assert.False(File.Exists(Path.Combine(_map, "zonder - signed.pdf")));
        venster.Close();
    }

    [AvaloniaFact]
    public void Handtekeningen_EenEigenBeeldVervangtInDeGratisVersieHelloWorld()
    {
        // The bundled sig.png is renamed to HelloWorld.png, and a set is saved that places it, so
        // the test starts from that state.
        File.Move(Path.Combine(Handtekeningbieb.Map, "sig.png"), Path.Combine(Handtekeningbieb.Map, "HelloWorld.png"));
        var opslag = new HandtekeningOpslag();
        opslag.Sets.Add(new HandtekeningSet { Naam = "Paraaf", Plaatsingen = { new Plaatsing { Bestand = "HelloWorld.png", Grootte = 10 } } });
        opslag.Bewaar();
        string eigen = Path.Combine(_map, "mijn.png");
        // The user's own image is a byte copy of that same picture, which is why the window shows
        // the warning about a background that is not transparent.
        File.Copy(Path.Combine(Handtekeningbieb.Map, "HelloWorld.png"), eigen);
        var venster = new HandtekeningVenster(Instellingen.Lees());
        venster.Show();
        Kiezer.Zet(venster, eigen);

        Klik(venster, "Add Image");
        // Het beeld heeft geen doorzichtige achtergrond: daar waarschuwt het venster voor.
        Klik(Dialoog<Window>(venster), "OK");

        // After the own image is added, the library holds only mijn.png and the set's single
        // placement now points to it.
        Pomp(() => Handtekeningbieb.Alles().SequenceEqual(new[] { "mijn.png" }));
        Assert.Equal("mijn.png", HandtekeningOpslag.Lees().Sets.Single().Plaatsingen.Single().Bestand);
        venster.Close();
    }

    [AvaloniaFact]
    public void Doorzichtig_MaaktVanEenGekozenFotoEenHandtekeningInDeBieb()
    {
        Functies.Geforceerd = true;   // een tweede handtekening is Pro
        string foto = Path.Combine(_map, "foto.png");
        // A 200 by 100 photo: an even grey-green background with a dark bar 140 wide and 6 high at
        // (30, 40), like a line of ink on paper.
        using (var beeld = new SKBitmap(200, 100))
        {
            using (var doek = new SKCanvas(beeld))
            {
                doek.Clear(new SKColor(175, 178, 172));
                doek.DrawRect(SKRect.Create(30, 40, 140, 6), new SKPaint { Color = new SKColor(30, 35, 70) });
            }
            using var png = beeld.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(foto, png.ToArray());
        }
        var venster = new HandtekeningVenster(Instellingen.Lees());
        venster.Show();

        Klik(venster, "Create Transparent Signature");
        var maak = Dialoog<DoorzichtigVenster>(venster);
        Kiezer.Zet(maak, foto);
        Klik(maak, "Select Photo");
        // De foto en het schoongemaakte beeld komen op de achtergrond: de knoppen gaan dan aan.
        Pomp(() => Aan(maak, "Skip >>"));
        Klik(maak, "Skip >>");
        Pomp(() => Aan(maak, "Save / Close"));
        Klik(maak, "Save / Close");
        // Saving asks for a name; "Paraaf" becomes the file Paraaf.png in the signature library.
        var naam = Dialoog<TekstVraag>(maak);
        Alles<TextBox>(naam).Single().Text = "Paraaf";
        Klik(naam, "OK");

        Pomp(() => !maak.IsVisible);
        Assert.Equal("Paraaf.png", maak.Resultaat);
        using var uit = SKBitmap.Decode(Handtekeningbieb.VolledigPad("Paraaf.png"));
        // The background corner must come out fully transparent, while the middle row still has at
        // least one fully opaque pixel of the bar.
        Assert.Equal(0, uit.GetPixel(0, 0).Alpha);
        Assert.Contains(Enumerable.Range(0, uit.Width), x => uit.GetPixel(x, uit.Height / 2).Alpha == 255);
        venster.Close();
    }

    [AvaloniaFact]
    public void HandtekeningSets_BewarenBijSluitenWatErAanDeVoorbeeldsetVeranderde()
    {
        var venster = new HandtekeningSetVenster(null, Instellingen.Lees());
        venster.Show();

        Klik(venster, "Create the Sample Set");
        Pomp(() => HandtekeningOpslag.Lees().Sets.Count == 1);
        // De eerste plaatsing (paraaf op elke pagina) eruit; dan bewaart sluiten de set.
        Alles<Button>(venster).First(b => b.Content as string == "×").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        venster.Close();

        var plaatsing = HandtekeningOpslag.Lees().Sets.Single().Plaatsingen.Single();
        // The placement that remains is sig.png on the last page at size 28.
        Assert.Equal(("sig.png", PaginaOptie.Laatste, 28), (plaatsing.Bestand, plaatsing.Optie, plaatsing.Grootte));

        // Vanuit het beheer naar de uitleg en nog een voorbeeldset (Pro): het beheer komt weer in beeld.
        Functies.Geforceerd = true;
        venster = new HandtekeningSetVenster(null, Instellingen.Lees());
        venster.Show();
        Klik(venster, "Explanation and sample set");
        Klik(venster, "Create the Sample Set");
        Pomp(() => Tekst(venster, Taal.T("Manage Signature Sets")));
        Assert.Equal(2, HandtekeningOpslag.Lees().Sets.Count);
        venster.Close();
    }

    [AvaloniaFact]
    public void Kennismaking_DeProefsetWordtOvergenomenGekozenEnGeopend()
    {
        var inst = Instellingen.Lees();
        var venster = new HandtekeningVenster(inst);
        venster.Show();

        // The card button opens the introduction window, which is ready once "Open in Preview" is
        // enabled.
        Klik(venster, "▶  See how it works");   // de eerste kaart: vaste sets
        var proef = Dialoog<KennismakingVenster>(venster);
        Pomp(() => Aan(proef, "Open in Preview"));
        Klik(proef, "Create This Set for Me");
        Pomp(() => HandtekeningOpslag.Lees().Sets.Count == 1);
        var set = HandtekeningOpslag.Lees().Sets.Single();
        // Every image the created set places must exist in the signature library, and the set
        // becomes the chosen set with signing switched on.
        Assert.All(set.Plaatsingen, p => Assert.True(Handtekeningbieb.Bestaat(p.Bestand)));
        Assert.Equal((set.Naam, true), (Instellingen.Lees().GekozenHandtekeningSet, Instellingen.Lees().HandtekeningAan));

        Klik(proef, "Go to Signature Sets →");
        // Closing the sets window saves the set; the chosen-set setting must still match the name
        // the set ends up with.
        Dialoog<HandtekeningSetVenster>(venster).Close();
        // Bewaren bij sluiten maakt de naam veilig; de keuze gaat mee.
        Assert.Equal(HandtekeningOpslag.Lees().Sets.Single().Naam, Instellingen.Lees().GekozenHandtekeningSet);
        venster.Close();
    }

    [AvaloniaFact]
    public void Regel_NieuwInAutoTekenenKomtInDeOpslagEnUitzettenBijSluiten()
    {
        Functies.Geforceerd = true;
        var venster = new AutoTekenVenster(null, Instellingen.Lees());
        venster.Show();

        Klik(venster, "+ New Rule");
        var regel = Dialoog<RegelVenster>(venster);
        // The search text has spaces around it; the stored rule holds the trimmed "Hoogachtend".
        Alles<TextBox>(regel).First().Text = "  Hoogachtend ";
        Klik(regel, "Choose a Signature…");
        // The signature is chosen by pressing the card whose tooltip is the file name.
        Druk(Dialoog<HandtekeningKiezen>(regel), "sig.png");
        Klik(regel, "Save‖dialog");
        Pomp(() => HandtekeningOpslag.Lees().Regels.Count == 1);
        var r = HandtekeningOpslag.Lees().Regels[0];
        Assert.Equal(("Hoogachtend", "sig.png", true), (r.Zoek, r.Bestand, r.Aan));

        // Unticking the rule in the list is only written to the store when the window closes,
        // which the final assert checks.
        Alles<CheckBox>(venster).Single().IsChecked = false;
        venster.Close();
        Assert.False(HandtekeningOpslag.Lees().Regels.Single().Aan);
    }

    [AvaloniaFact]
    public void Tags_EenNieuweTagEnDeTekstkeuzeWordenBewaard()
    {
        Functies.Geforceerd = true;
        var venster = new TagVenster(null);
        venster.Show();

        Klik(venster, "+ Add Tag");
        var vraag = Dialoog<TekstVraag>(venster);
        // The entered name holds a space, a dash, a digit and a percent sign; the stored tag is
        // "mijnparaaf1", so the space, dash and percent sign are dropped.
        Alles<TextBox>(vraag).Single().Text = "mijn paraaf-1%";
        Klik(vraag, "OK");
        Druk(Dialoog<HandtekeningKiezen>(venster), "sig.png");
        Pomp(() => HandtekeningOpslag.Lees().Tags.Count == 1);
        // The first checkbox is unticked before closing, and afterwards the store's TagTekstWeg
        // flag must be false.
        Alles<CheckBox>(venster).First().IsChecked = false;
        venster.Close();

        var opslag = HandtekeningOpslag.Lees();
        var tag = opslag.Tags.Single();
        // A new tag gets size 25, and its code combines the name and that size:
        // ">#>mijnparaaf1-25%".
        Assert.Equal(("mijnparaaf1", "sig.png", 25), (tag.Naam, tag.Bestand, tag.Grootte));
        Assert.False(opslag.TagTekstWeg);
        Assert.Equal(">#>mijnparaaf1-25%", opslag.Tagcode(tag));
    }

    [AvaloniaFact]
    public void Voorbeeldset_AangebodenInEenLeegHoofdvensterWordtGemaaktEnGekozen()
    {
        // Welcome and licence screen are marked as seen, so the only dialog the empty main window
        // opens is the sample-set offer.
        var inst = Instellingen.Lees();
        inst.WelkomGezien = true;
        inst.Bewaar();
        ZetLicentieschermGezien();
        var hoofd = new HoofdVenster();
        hoofd.Show();

        // "Yes" accepts the offer and "OK" closes the confirmation that follows it.
        Klik(Dialoog<Window>(hoofd), "Yes");
        Klik(Dialoog<Window>(hoofd), "OK");

        var set = SetOpslag.Lees().Single();
        Assert.Equal(Demoset.SetNaam, set.Naam);
        // The sample set has overlays for the first page, pages from two on, and the last page,
        // plus one cover in front and one at the back.
        Assert.Equal(new[] { PaginaOptie.Eerste, PaginaOptie.VanafTwee, PaginaOptie.Laatste }, set.Overlays.Select(o => o.Optie));
        Assert.Equal(new[] { false, true }, set.Omslagen.Select(o => o.Achterin));
        foreach (var blad in set.Overlays.Select(o => o.Bestand).Concat(set.Omslagen.Select(o => o.Bestand)))
        {
            var lib = new PDFLibrary();
            // Every sheet the set uses must load, with 1 as the success result, and must have
            // exactly one page.
            Assert.Equal(1, lib.LoadFromFile(Bibliotheek.VolledigPad(blad), ""));
            Assert.Equal(1, lib.PageCount());
        }
        Assert.NotEqual("", Sjabloon.Lees(set.Naam));
        Assert.Equal(Demoset.SetNaam, Instellingen.Lees().GekozenSet);
        hoofd.Close();
    }

    [AvaloniaFact]
    public void Proefdocument_UitDeLijstAanDeSlagKomtOpHetBureaubladEnGaatOpen()
    {
        var hoofd = Vakken.Hoofdvenster(_map);
        Klik(hoofd, "Sample Document…");
        Klik(Dialoog<Window>(hoofd), "OK");

        string brief = Path.Combine(_map, "bureaublad", Proefdocument.Bestandsnaam);
        string log = Path.Combine(_map, "stubs", "open.log");
        // The opener stub writes one line per call; two lines show both calls, the first with -R
        // and the letter's path and the second with the path alone.
        Pomp(() => File.Exists(log) && File.ReadAllLines(log).Length == 2);
        Assert.Equal(new[] { "-R\t" + brief, brief }, File.ReadAllLines(log));
        Assert.Contains("Sanne Verlinde", StempelTests.Tekst(brief));
        var opslag = HandtekeningOpslag.Lees();
        Assert.Single(opslag.Sets);
        // Creating the sample document also fills the signature store with one set, at least one
        // active rule and two tags.
        Assert.Contains(opslag.Regels, r => r.Aan);
        Assert.Equal(2, opslag.Tags.Count);
        // Kantoor doet al iets: de voorbeeldset komt er niet bij.
        Assert.Equal("Kantoor", SetOpslag.Lees().Single().Naam);
        hoofd.Close();
    }

    [AvaloniaFact]
    public void Rondleiding_UitDeLijstAanDeSlagTotHetEindeWordtOnthouden()
    {
        var hoofd = Vakken.Hoofdvenster(_map);
        Klik(hoofd, "Tour…");
        var welkom = Dialoog<WelkomVenster>(hoofd);
        // Two pages of the tour, then the closing button; finishing must be remembered and the
        // "Tour…" button must disappear from the main window.
        Klik(welkom, "Next");
        Klik(welkom, "Next");
        Klik(welkom, "Get Started");

        Pomp(() => !welkom.IsVisible);
        Assert.True(Instellingen.Lees().RondleidingAfgemaakt);
        Assert.DoesNotContain(Alles<Button>(hoofd), b => b.Content as string == Taal.T("Tour…"));
        hoofd.Close();
    }

    [AvaloniaFact]
    public void Instellingen_BewaarWatJeKiestEnAnnulerenNiet()
    {
        Functies.Geforceerd = true;   // mail en printen zijn Pro
        var hoofd = Vakken.Hoofdvenster(_map);
        hoofd.OpenViaMenu(HoofdVenster.MenuDoel.Instellingen);
        var venster = Dialoog<VoorkeurVenster>(hoofd);
        // The second combo box is the destination; index 1 is e-mail, which also shows the choice
        // of mail program.
        Alles<ComboBox>(venster)[1].SelectedIndex = 1;   // Goes to: Email
        Alles<RadioButton>(venster).Single(r => r.Content as string == "Microsoft Outlook").IsChecked = true;
        Klik(venster, "Save‖dialog");
        Pomp(() => !venster.IsVisible);

        hoofd.OpenViaMenu(HoofdVenster.MenuDoel.Instellingen);
        var opnieuw = Dialoog<VoorkeurVenster>(hoofd);
        Assert.Equal(1, Alles<ComboBox>(opnieuw)[1].SelectedIndex);
        // A change made in the reopened window and then cancelled must leave the saved settings
        // alone.
        Alles<ComboBox>(opnieuw)[1].SelectedIndex = 2;
        Klik(opnieuw, "Cancel");

        var inst = Instellingen.Lees();
        Assert.Equal((Bestemming.Mail, Uitvoer.Mailprogramma.Outlook), (inst.DockBestemming, inst.Mailprogramma));
        hoofd.Close();
    }

    [AvaloniaFact]
    public void Taal_GekozenInDeInstellingenGeldtBijDeVolgendeStart()
    {
        // The forced language is saved and the language environment variable cleared, so the
        // language follows the settings; finally puts both back.
        string oud = Taal.Forceer;
        Zet("EVRIZA_DROP_TAAL", null);
        var hoofd = Vakken.Hoofdvenster(_map);
        try
        {
            hoofd.OpenViaMenu(HoofdVenster.MenuDoel.Instellingen);
            var venster = Dialoog<VoorkeurVenster>(hoofd);
            Alles<ComboBox>(venster)[0].SelectedIndex = Array.IndexOf(Taal.Keuzes, "nl");
            Klik(venster, "Save‖dialog");
            // Nu herstarten zou het testproces beëindigen.
            Klik(Dialoog<Window>(hoofd), "No");
            Assert.Equal("nl", Instellingen.Lees().Taalkeuze);

            // A separate start with these arguments must exit with 0; the reload that follows must
            // then pick up Dutch, where "Save" reads "Bewaar".
            Assert.Equal(0, Hulp.Start("--taal-zet", "auto"));
            LaadTaal();
            Assert.Equal("nl", Taal.Code);
            Assert.Equal("Bewaar", Taal.T("Save"));
        }
        finally
        {
            hoofd.Close();
            Taal.Forceer = oud;
            LaadTaal();
        }
    }

    [AvaloniaFact]
    public async Task BewaakteMap_VerwerktWatErinKomtEnZetHetOrigineelApart()
    {
        Functies.Geforceerd = true;   // bewaakte mappen zijn Pro
        string map = Directory.CreateDirectory(Path.Combine(_map, "inbak")).FullName;
        string brief = Pdf("brief", "Geachte heer");
        File.Move(brief, Path.Combine(map, "brief.pdf"));
        var inst = Instellingen.Lees();
        inst.BewaakteMappen.Add(new BewaakteMap { Pad = map, Aan = true });
        inst.Bewaar();
        var hoofd = Vakken.Hoofdvenster(_map);

        // De klok van de bewaking loopt alleen als de test de lus van het venster laat draaien.
        string origineel = Path.Combine(map, Bewaking.Originelen, "brief.pdf");
        // Polls up to 200 times 100 ms, about 20 seconds, and awaits between checks so the
        // window's loop can run the watcher's timer.
        for (int i = 0; i < 200 && !File.Exists(origineel); i++) await Task.Delay(100);
        Assert.True(File.Exists(origineel));
        string uit = Path.Combine(map, "brief - Kantoor.pdf");
        Assert.Contains("Briefhoofd", StempelTests.Tekst(uit));
        // Directory.GetFiles does not list subdirectories, so the originals folder is not counted;
        // only the processed letter may remain in the folder.
        Assert.Equal(new[] { uit }, Directory.GetFiles(map));
        hoofd.Close();
    }

    [AvaloniaFact]
    public async Task Afdrukmenu_EenBestandUitDeTijdelijkeMapGaatNaarDeGekozenMap()
    {
        var hoofd = Vakken.Hoofdvenster(_map);
        string naar = Directory.CreateDirectory(Path.Combine(_map, "resultaten")).FullName;
        // A folder picker answer: the first file from the print menu asks where results go, and
        // the chosen folder is remembered.
        Kiezer.Zet(hoofd, naar);
        // Het afdrukmenu zet zijn PDF in een tijdelijke map.
        string tijdelijk = Directory.CreateTempSubdirectory("afdrukmenu-").FullName;
        try
        {
            File.Move(Pdf("brief", "Geachte heer"), Path.Combine(tijdelijk, "brief.pdf"));

            // The file is handed in as the system would deliver it, bypassing the dock and the
            // picker.
            await hoofd.OntvangVanSysteem(new[] { await hoofd.StorageProvider.TryGetFileFromPathAsync(Path.Combine(tijdelijk, "brief.pdf")) });

            Assert.Contains("Briefhoofd", StempelTests.Tekst(Path.Combine(naar, "brief - Kantoor.pdf")));
            // The source file in the temporary folder stays where it is and only the result lands
            // in the chosen folder.
            Assert.Equal(new[] { "brief.pdf" }, Directory.GetFiles(tijdelijk).Select(Path.GetFileName));
            Assert.Equal(naar, Instellingen.Lees().AfdrukDoelmap);
        }
        finally
        {
            hoofd.Close();
            Directory.Delete(tijdelijk, true);
        }
    }

    [AvaloniaFact]
    public void EigenBriefpapier_UitDeLijstAanDeSlagWordtDeGekozenSet()
    {
        var inst = Instellingen.Lees();
        // Both flags are set, so neither the welcome screen nor the sample-set offer gets in the
        // way.
        inst.WelkomGezien = inst.DemosetGevraagd = true;
        inst.Bewaar();
        ZetLicentieschermGezien();
        var hoofd = new HoofdVenster();
        hoofd.Show();

        Klik(hoofd, "Add Letterhead…");
        var hulp = Dialoog<BriefpapierHulp>(hoofd);
        Kiezer.Zet(hulp, TweePaginas());
        Klik(hulp, "Choose Your Letterhead…");
        Pomp(() => Aan(hulp, "Use as Letterhead"));
        Alles<TextBox>(hulp).Single().Text = "Huisstijl";
        Klik(hulp, "Use as Letterhead");

        Pomp(() => SetOpslag.Lees().Count == 1);
        var set = SetOpslag.Lees().Single();
        Assert.Equal("Huisstijl", set.Naam);
        // A two-page letterhead gives one overlay for the first page and one for pages from two
        // on.
        Assert.Equal(new[] { PaginaOptie.Eerste, PaginaOptie.VanafTwee }, set.Overlays.Select(o => o.Optie));
        Assert.Equal("Huisstijl", Instellingen.Lees().GekozenSet);
        // The main window's first combo box must show the new set as its selected item right away.
        Assert.Equal("Huisstijl", Assert.IsType<ComboBoxItem>(Alles<ComboBox>(hoofd).First().SelectedItem).Content);
        hoofd.Close();
    }

    [AvaloniaFact]
    public void Update_EenNieuwereVersieGeeftEenBalkDieDeDownloadpaginaOpent()
    {
        var opslag = LicentieOpslag.Lees();
        // The version check is fresh and recorded for the running version, so the window uses the
        // stored newest version 9.1.0 instead of asking the server.
        opslag.VersieGekeken = DateTime.UtcNow;   // vers: het venster vraagt de server niets
        opslag.VersieVoor = Licentie.Versie;
        opslag.NieuwsteVersie = "9.1.0";
        opslag.Bewaar();
        // Clears licence state already read, so the window sees the store that was just saved.
        Licentie.Vergeet();
        var hoofd = Vakken.Hoofdvenster(_map);

        Assert.True(Tekst(hoofd, Taal.F("A new version is available: {0}  (this is {1})", "9.1.0", Licentie.Versie)));
        Klik(hoofd, "Download");
        // The download button opens the page through the opener stub, which logs exactly one line.
        Assert.Equal(new[] { "https://pdfcreator.example/mac/" }, File.ReadAllLines(Path.Combine(_map, "stubs", "open.log")));
        hoofd.Close();
    }

    // ---------- hulp ----------

    // Het licentievenster is deze week al getoond: het hoofdvenster opent zonder.
    static void ZetLicentieschermGezien()
    {
        // Stamps the time the licence screen was last shown as now, in the licence data.
        var licentie = Licentie.Gegevens();
        licentie.LicentieSchermGetoond = DateTime.UtcNow;
        licentie.Bewaar();
    }

    // De vertalingen opnieuw laden, zoals bij een nieuwe start.
    static void LaadTaal()
    {
        // Resets the private static fields _geladen and _tabel so the next translation call loads
        // the table again; if a field is renamed, GetField returns null and SetValue throws.
        foreach (var (veld, waarde) in new[] { ("_geladen", (object)false), ("_tabel", null) })
            typeof(Taal).GetField(veld, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, waarde);
    }

    /// <summary>Een bestandskiezer die geeft wat de test zegt; die van Avalonia.Headless geeft niets.</summary>
    static class Kiezer
    {
        public static void Zet(TopLevel venster, params string[] paden)
        {
            // Replaces TopLevel's private _storageProvider field; the existing provider is read
            // first and wrapped, so everything except the two pickers still goes to it.
            var veld = typeof(TopLevel).GetField("_storageProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            veld.SetValue(venster, Leverancier.Maak(venster.StorageProvider, paden));
        }

        // IStorageProvider is niet door eigen code te maken; een DispatchProxy neemt de aanroepen aan.
        public class Leverancier : System.Reflection.DispatchProxy
        {
            IStorageProvider _eigen;
            string[] _paden;
            public static IStorageProvider Maak(IStorageProvider eigen, string[] paden)
            {
                // DispatchProxy.Create builds an object that implements IStorageProvider and is a
                // Leverancier; the cast through object reaches its fields.
                var l = Create<IStorageProvider, Leverancier>();
                var zelf = (Leverancier)(object)l;
                zelf._eigen = eigen; zelf._paden = paden;
                return l;
            }
            /// <summary>
            /// Only the two picker methods are answered from the stored paths, and their arguments
            /// are ignored; every other call is forwarded to the wrapped provider by reflection.
            /// </summary>
            protected override object Invoke(System.Reflection.MethodInfo m, object[] args) => m.Name switch
            {
                nameof(IStorageProvider.OpenFilePickerAsync) => Bestanden(),
                nameof(IStorageProvider.OpenFolderPickerAsync) => Mappen(),
                _ => m.Invoke(_eigen, args),
            };
            /// <summary>
            /// Task.WhenAll keeps the results in the order of _paden, so the window receives the
            /// files in the order the test listed them; each path must be absolute for new Uri.
            /// </summary>
            async Task<IReadOnlyList<IStorageFile>> Bestanden() => await Task.WhenAll(_paden.Select(p => _eigen.TryGetFileFromPathAsync(new Uri(p))));
            async Task<IReadOnlyList<IStorageFolder>> Mappen() => await Task.WhenAll(_paden.Select(p => _eigen.TryGetFolderFromPathAsync(new Uri(p))));
        }
    }

    /// <summary>
    /// Every logical descendant of type T, without duplicates, in tree order; a list is returned so
    /// tests can index into it.
    /// </summary>
    static List<T> Alles<T>(ILogical bron) => bron.GetLogicalDescendants().OfType<T>().Distinct().ToList();

    /// <summary>
    /// True when any text block shows exactly this text.
    /// </summary>
    static bool Tekst(ILogical bron, string tekst) => Alles<TextBlock>(bron).Any(t => t.Text == tekst);

    // De knop met deze (vertaalde) tekst.
    static Button Knop(ILogical bron, string tekst) => Alles<Button>(bron).First(b => b.Content as string == Taal.T(tekst));

    /// <summary>
    /// IsEffectivelyEnabled is also false when an ancestor is disabled, so this matches what a user
    /// could click.
    /// </summary>
    static bool Aan(ILogical bron, string tekst) => Knop(bron, tekst).IsEffectivelyEnabled;

    static void Klik(ILogical bron, string tekst)
    {
        // A click on a disabled button fails the test with the caption as its message, instead of
        // raising an event a user could not cause.
        Assert.True(Aan(bron, tekst), tekst);
        // The Click event is raised directly on the first matching button, without going through
        // pointer input.
        Knop(bron, tekst).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    // Klikt de kaart met deze tooltip aan (een Border die op de muis reageert).
    static void Druk(Window venster, string tip)
    {
        // The first Border whose tooltip is exactly this string; each press uses a new mouse
        // pointer with the left button down at (1, 1).
        var kaart = Alles<Border>(venster).First(b => ToolTip.GetTip(b) as string == tip);
        var muis = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        kaart.RaiseEvent(new PointerPressedEventArgs(kaart, muis, venster, new Point(1, 1), 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
    }

    // Werkt het venster af tot het klaar is (achtergrondwerk, dialogen die opengaan).
    static void Pomp(Func<bool> klaar)
    {
        // Runs queued dispatcher work every 10 ms for at most 30 seconds; the final assert checks
        // the condition again, so one that turns true at the deadline still passes.
        var tot = DateTime.UtcNow.AddSeconds(30);
        while (!klaar() && DateTime.UtcNow < tot) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        Assert.True(klaar());
    }

    // Het dialoogvenster van deze soort dat de eigenaar opent.
    static T Dialoog<T>(Window eigenaar) where T : Window
    {
        // The type must match exactly, so Dialoog<Window> finds only plain windows such as message
        // boxes and not derived dialogs.
        Pomp(() => eigenaar.OwnedWindows.Any(w => w.GetType() == typeof(T)));
        return (T)eigenaar.OwnedWindows.First(w => w.GetType() == typeof(T));
    }

    // Briefpapier van twee pagina's: een kopblad en een vervolgblad.
    string TweePaginas()
    {
        // Text is drawn on the most recently created document, then the second document is merged
        // into the first, giving one PDF of two pages; SaveToFile returns 1 on success.
        var lib = new PDFLibrary();
        int eerste = lib.NewDocument();
        foreach (var tekst in new[] { "KOPBLAD", "VERVOLGBLAD" })
        {
            int doc = tekst == "KOPBLAD" ? eerste : lib.NewDocument();
            lib.SetOrigin(1);
            lib.SelectFont(lib.AddStandardFont(4));
            lib.DrawText(72, 100, tekst);
            if (doc != eerste) { lib.SelectDocument(eerste); lib.MergeDocument(doc); }
        }
        string pad = Path.Combine(_map, "huisstijl.pdf");
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }

    /// <summary>
    /// A one-page PDF in the test directory with a single line of text at size 12, used as a letter
    /// to process.
    /// </summary>
    string Pdf(string naam, string tekst)
    {
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SetOrigin(1);
        lib.SelectFont(lib.AddStandardFont(4));
        lib.SetTextSize(12);
        lib.DrawText(72, 300, tekst);
        string pad = Path.Combine(_map, naam + ".pdf");
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }


    void Zet(string naam, string waarde)
    {
        // The value is recorded only on the first change, so repeated calls still restore the
        // value from before the test.
        if (!_oud.ContainsKey(naam)) _oud[naam] = Environment.GetEnvironmentVariable(naam);
        Environment.SetEnvironmentVariable(naam, waarde);
    }
}
