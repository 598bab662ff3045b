/*
 * Drives the letterhead set window as a user would: it raises Click on named buttons, sets text
 * and check boxes, and clicks cards in the sheet picker the window opens. After each action the
 * dispatcher jobs are run, so the window's handlers finish before the next step or assertion. The
 * constructor gives each test its own profile and stubs folders, puts stubs/bin first on PATH and
 * writes two minimal PDFs into the library. Dispose clears the feature override and restores the
 * variables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Evriza.Drop;
using Xunit;

namespace Evriza.Tests;

// Het venster van de briefpapiersets, bediend zoals een gebruiker het doet: knoppen, vinkjes en de BladKiezer.
public sealed class SetVensterTests : IDisposable
{
    private readonly string _map = Path.Combine(Path.GetTempPath(), "setvenster-" + Guid.NewGuid().ToString("N"));
    private readonly Dictionary<string, string> _oud = new();

    public SetVensterTests()
    {
        Zet("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
        Zet("EVRIZA_STUBS_MAP", Path.Combine(_map, "stubs"));
        // Prepended, so that programs looked up through PATH are found in stubs/bin first.
        Zet("PATH", Hulp.Stubs("bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Bibliotheek.Map);
        // Two minimal PDF files with only a header and an end marker, enough for the picker to
        // show cards for eerste.pdf and vervolg.pdf.
        foreach (var naam in new[] { "eerste.pdf", "vervolg.pdf" })
            File.WriteAllText(Bibliotheek.VolledigPad(naam), "%PDF-1.4\n%%EOF\n");
    }

    public void Dispose()
    {
        Functies.Geforceerd = null;
        foreach (var (naam, waarde) in _oud) Environment.SetEnvironmentVariable(naam, waarde);
        try { Directory.Delete(_map, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public void NieuweSet_MetBladOpPaginaEenEnVanafTwee_KomtTerugInResultaatEnOpslag()
    {
        Functies.Geforceerd = true;
        var venster = Open(new List<BriefpapierSet>());
        Klik(venster, "NieuweSet");
        // Each BladToe opens the picker, and Kies picks a sheet for the row just added, because
        // Klik takes the last matching button.
        Klik(venster, "BladToe");
        Kies(venster, "eerste.pdf");
        Klik(venster, "BladToe");
        Kies(venster, "vervolg.pdf");
        var opties = Alle<ComboBox>(venster, "Optie");
        opties[0].SelectedIndex = 1;                                   // first page
        opties[1].SelectedIndex = 6;                                   // page range
        // The range text goes on the second row, because the text boxes follow the row order.
        Typ(Alle<TextBox>(venster, "Reeks")[1], "2-");
        Klik(venster, "Bewaren");

        // Checked both in the window's result and in what was written to storage.
        foreach (var sets in new[] { venster.Resultaat!, SetOpslag.Lees() })
        {
            var o = Assert.Single(sets).Overlays;
            Assert.Equal(new[] { "eerste.pdf", "vervolg.pdf" }, o.Select(x => x.Bestand));
            Assert.Equal(PaginaOptie.Eerste, o[0].Optie);
            // For the range 2- over 3 pages, Masker must give false, false, true, true.
            Assert.Equal(new[] { false, false, true, true }, BriefpapierSet.Masker(o[1], 3));
        }
    }

    [AvaloniaFact]
    public void Wachtwoord_StaatNaBewarenInDeKluisOnderDeSetnaam_EnGaatMeeBijHernoemen()
    {
        Functies.Geforceerd = true;
        var venster = Open(new List<BriefpapierSet> { new() { Naam = "Kantoor" } });
        // The check box and the text box are taken as the last match, which belongs to the
        // selected set.
        Een<CheckBox>(venster, "Wachtwoord").IsChecked = true;
        Typ(Een<TextBox>(venster, "WachtwoordTekst"), "geheim-123");
        Klik(venster, "Bewaren");
        Assert.Equal("geheim-123", Assert.Single(SetOpslag.Lees()).HaalWachtwoord());

        venster = Open(SetOpslag.Lees());
        Klik(venster, "Hernoem");
        // Hernoem opens a TekstVraag owned by the window; its first text box gets the new name,
        // and OK is found by its caption.
        var vraag = venster.OwnedWindows.OfType<TekstVraag>().Single();
        Typ(Alle<TextBox>(vraag, null)[0], "Thuis");
        Klik(vraag, null, Taal.T("OK"));
        Klik(venster, "Bewaren");
        // After renaming and saving, the vault entry has moved: it is under Thuis, and the old
        // name now gives an empty string.
        Assert.Equal("geheim-123", Wachtwoordkluis.Lees("Thuis"));
        Assert.Equal("", Wachtwoordkluis.Lees("Kantoor"));
    }

    [AvaloniaFact]
    public void BladKiezer_VanuitHetVenster_ToontHetHuidigeBladEnGeeftHetGekozenBestand()
    {
        Functies.Geforceerd = true;
        var set = new BriefpapierSet { Naam = "Kantoor" };
        set.Overlays.Add(new Overlay { Bestand = "eerste.pdf" });
        var venster = Open(new List<BriefpapierSet> { set });
        Klik(venster, "Blad");
        var kiezer = venster.OwnedWindows.OfType<BladKiezer>().Single();
        // Cards are found by their Tag, the file name, and the card of the current sheet has the
        // Actief border brush.
        Assert.Equal(Stijl.Actief, Alle<Border>(kiezer, null).Single(b => (string)b.Tag == "eerste.pdf").BorderBrush);
        Kies(venster, "vervolg.pdf");
        Klik(venster, "Bewaren");
        Assert.Equal("vervolg.pdf", venster.Resultaat!.Single().Overlays.Single().Bestand);
    }

    [AvaloniaFact]
    public void GratisVersie_NieuweSetVervangtDeVoorbeeldset_MaarEenTweedeEigenSetKomtErNietBij()
    {
        // In the free version the sample set is replaced by New set, and then the button is
        // disabled. A Click raised on it anyway must add nothing and open the Pro message window.
        Functies.Geforceerd = false;
        var venster = Open(new List<BriefpapierSet> { new() { Naam = Demoset.SetNaam } });
        Klik(venster, "NieuweSet");
        Assert.Equal(new[] { Taal.T("New set") }, Namen(venster));

        Assert.False(Een<Button>(venster, "NieuweSet").IsEnabled);
        Klik(venster, "NieuweSet");
        Assert.Equal(new[] { Taal.T("New set") }, Namen(venster));
        Assert.Contains(venster.OwnedWindows, w => w.Title == Taal.F("{0} is Pro", Taal.T("A second letterhead set")));
    }

    // ----- bediening --------------------------------------------------

    private static SetVenster Open(List<BriefpapierSet> sets)
    {
        // Runs the pending dispatcher jobs after Show, so the window is built before any control
        // is looked up.
        var venster = new SetVenster(sets);
        venster.Show();
        Dispatcher.UIThread.RunJobs();
        return venster;
    }

    /// <summary>
    /// A null name matches every control of type T in the logical tree.
    /// </summary>
    private static List<T> Alle<T>(Window venster, string naam) where T : Control
        => venster.GetLogicalDescendants().OfType<T>().Where(c => naam == null || c.Name == naam).ToList();

    /// <summary>
    /// Takes the last match, which for repeated rows is the newest one.
    /// </summary>
    private static T Een<T>(Window venster, string naam) where T : Control => Alle<T>(venster, naam).Last();

    private static List<string> Namen(SetVenster venster)
        => Een<ListBox>(venster, "SetLijst").ItemsSource!.Cast<string>().ToList();

    // Een klik op de knop met deze naam (de laatste, bij een nieuw blad) of met dit opschrift.
    private static void Klik(Window venster, string naam, string opschrift = null)
    {
        // Last throws when nothing matches, so the test fails at the step whose button was not
        // found.
        var knop = Alle<Button>(venster, naam).Last(b => opschrift == null || Equals(b.Content, opschrift));
        knop.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    private static void Typ(TextBox vak, string tekst)
    {
        vak.Text = tekst;
        Dispatcher.UIThread.RunJobs();
    }

    // In de BladKiezer die het venster opende: een klik op het kaartje, dan Use.
    private static void Kies(Window venster, string blad)
    {
        var kiezer = venster.OwnedWindows.OfType<BladKiezer>().Single();
        var kaart = Alle<Border>(kiezer, null).Single(b => (string)b.Tag == blad);
        // The point 10,10 inside the card is converted to picker coordinates, and the headless
        // mouse down and up there select the card.
        var punt = kaart.TranslatePoint(new Point(10, 10), kiezer)!.Value;
        kiezer.MouseDown(punt, MouseButton.Left);
        kiezer.MouseUp(punt, MouseButton.Left);
        Klik(kiezer, null, Taal.T("Use"));
    }


    private void Zet(string naam, string waarde)
    {
        // Keeps only the first old value for each name, so Dispose restores the state from before
        // the test.
        if (!_oud.ContainsKey(naam)) _oud[naam] = Environment.GetEnvironmentVariable(naam);
        Environment.SetEnvironmentVariable(naam, waarde);
    }
}
