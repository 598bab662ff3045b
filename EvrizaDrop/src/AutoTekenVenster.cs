/*
 * A dialog window that manages text-triggered signature rules and runs them over a set of PDFs.
 * The constructor builds the controls, then fills the rule cards and the source line; every edit
 * to the rules or the file choice rebuilds the matching part of the view. The check and process
 * buttons both go through Doe, which reads each PDF on a worker thread and collects the matches
 * from the rules and the tags. It only writes signed copies in process mode, then fills the result
 * list and the map from list line to match. Selecting a line in that list shows the details of
 * that match in the preview pane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeNia;

namespace Evriza.Drop;

/// <summary>Auto-sign: PDFs kiezen, en er komt een handtekening waar een bepaalde tekst staat.
/// De regels gelden ook voor wat je op de vakken sleept.</summary>
public sealed class AutoTekenVenster : Window
{
    /// <summary>
    /// Both labels go through Taal.T, so they are in the current language on every read rather than
    /// fixed once.
    /// </summary>
    private static string Naam => Taal.T("Auto-sign");
    private static string KiesTreffer => Taal.T("Choose a match to see where the signature goes");

    /// <summary>
    /// The rule and tag store shared with the other windows; it is saved after each add or edit,
    /// before a run, and again when the window closes.
    /// </summary>
    private readonly HandtekeningOpslag _opslag;
    private readonly Instellingen _inst;

    private readonly StackPanel _regels = new() { Spacing = 6 };
    private readonly Border _waarschuwing = new();
    private readonly TextBlock _waarschuwingTekst = new() { TextWrapping = TextWrapping.Wrap };
    private readonly RadioButton _losse = new() { Content = Taal.T("individual files"), GroupName = "bron", IsChecked = true };
    private readonly RadioButton _map = new() { Content = Taal.T("an entire folder"), GroupName = "bron" };
    private readonly TextBlock _bronTekst = new() { Opacity = 0.75, FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly ListBox _treffers = new();
    private readonly TextBlock _voorbeeld = new()
    {
        TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.White),
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center, Margin = new Avalonia.Thickness(20),
    };
    /// <summary>
    /// The files from the last pick in individual mode; each new pick replaces this list.
    /// </summary>
    private readonly List<string> _bestanden = new();
    /// <summary>
    /// The local path of the chosen folder, or empty when no folder was chosen or it had no local
    /// path; WerkBronBij treats empty as nothing chosen.
    /// </summary>
    private string _mapPad = "";
    // De treffer bij elke regel van de lijst, op het nummer van die regel.
    private Dictionary<int, Treffer> _gevonden = new();

    public AutoTekenVenster(HandtekeningOpslag b, Instellingen c)
    {
        // With no store passed in, the window reads its own from storage.
        _opslag = b ?? HandtekeningOpslag.Lees();
        _inst = c;

        Title = Naam;
        Width = 900;
        Height = 700;
        MinWidth = 760;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bouw must run first: VulRegels and WerkBronBij write into controls that Bouw has set up.
        Content = Bouw();
        VulRegels();
        WerkBronBij();
    }

    private Control Bouw()
    {
        var koptekst = new TextBlock { Text = Naam, FontSize = 24, FontWeight = FontWeight.SemiBold };

        // De waarschuwing bovenaan: actieve regels gelden voor elk document, ook wat je op de vakken sleept.
        _waarschuwingTekst.VerticalAlignment = VerticalAlignment.Center;
        // The round yellow badge with an exclamation mark, docked to the left of the warning text.
        var dot = new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Stijl.GeelBol,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 12, 0),
            Child = new TextBlock { Text = "!", FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        var belKader = new DockPanel();
        DockPanel.SetDock(dot, Dock.Left);
        belKader.Children.Add(dot);
        belKader.Children.Add(_waarschuwingTekst);
        _waarschuwing.Child = belKader;
        _waarschuwing.Background = Stijl.GeelBg;
        _waarschuwing.BorderThickness = new Avalonia.Thickness(1);
        _waarschuwing.BorderBrush = Stijl.GeelRand;
        _waarschuwing.CornerRadius = new CornerRadius(6);
        _waarschuwing.Padding = new Avalonia.Thickness(12, 10, 12, 10);
        _waarschuwing.Margin = new Avalonia.Thickness(0, 10, 0, 12);

        var kop = new TextBlock
        {
            Text = Taal.T("Rules — if this text is in a document, a signature goes there"),
            FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 0, 0, 6),
        };

        var lijst = new Border
        {
            BorderThickness = new Avalonia.Thickness(1), BorderBrush = Stijl.Kader, CornerRadius = new CornerRadius(6),
            Padding = new Avalonia.Thickness(10),
            Child = new ScrollViewer { Content = _regels, Height = 180, AllowAutoHide = false,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };

        var nieuw = new Button { Content = Taal.T("+ New Rule"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        nieuw.Click += async (_, _) => await NieuweRegel();

        var kopbron = new TextBlock { Text = Taal.T("Apply to"), FontWeight = FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 14, 0, 6) };

        var kies = new Button { Content = Taal.T("Choose…") };
        kies.Click += async (_, _) => await Kiezen();
        _losse.IsCheckedChanged += (_, _) => WerkBronBij();
        _map.IsCheckedChanged += (_, _) => WerkBronBij();
        var bronrij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
        bronrij.Children.Add(_losse);
        bronrij.Children.Add(_map);
        bronrij.Children.Add(kies);

        var controleer = new Button { Content = Taal.T("Check First") };
        controleer.Click += async (_, _) => await Doe(false);
        var starten = new Button { Content = Taal.T("Process") };
        starten.Click += async (_, _) => await Doe(true);
        var startrij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Avalonia.Thickness(0, 14, 0, 10) };
        startrij.Children.Add(controleer);
        startrij.Children.Add(starten);

        _treffers.SelectionChanged += (_, _) => ToonTreffer();
        var vertoning = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#5A5F58")), CornerRadius = new CornerRadius(4),
            Child = _voorbeeld,
        };
        _voorbeeld.Text = KiesTreffer;

        var regelKader = new Border
        {
            BorderThickness = new Avalonia.Thickness(1), BorderBrush = Stijl.Kader, CornerRadius = new CornerRadius(4),
            Margin = new Avalonia.Thickness(0, 0, 8, 0), Child = _treffers,
        };
        var groep = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Height = 210 };
        groep.Children.Add(regelKader);
        Grid.SetColumn(vertoning, 1);
        groep.Children.Add(vertoning);

        var sluit = new Button { Content = Taal.T("Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        sluit.Click += (_, _) => Close();
        // Saving on close also keeps rule removals and on/off toggles, because those change the
        // store without saving it themselves.
        Closing += (_, _) => _opslag.Bewaar();

        var inhoud = new StackPanel { Spacing = 0, Margin = new Avalonia.Thickness(22, 18, 22, 0) };
        inhoud.Children.Add(koptekst);
        inhoud.Children.Add(Functies.ProBalk(Naam, Taal.T("Auto-sign only works in Pro. In the free version, it does nothing when you drag a file; to see how it works, use “See how it works” in the Signatures window.")));
        // Outside Pro the whole rule list stays visible, but adding rules, choosing a source and
        // running are disabled.
        bool clicksAan = Functies.Pro;
        nieuw.IsEnabled = clicksAan;
        bronrij.IsEnabled = clicksAan;
        startrij.IsEnabled = clicksAan;
        inhoud.Children.Add(_waarschuwing);
        inhoud.Children.Add(kop);
        inhoud.Children.Add(lijst);
        inhoud.Children.Add(nieuw);
        inhoud.Children.Add(kopbron);
        inhoud.Children.Add(bronrij);
        inhoud.Children.Add(_bronTekst);
        inhoud.Children.Add(startrij);
        inhoud.Children.Add(groep);

        var voet = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(22, 12, 22, 16) };
        Grid.SetColumn(sluit, 1);
        voet.Children.Add(sluit);

        var stam = new DockPanel();
        DockPanel.SetDock(voet, Dock.Bottom);
        stam.Children.Add(voet);
        stam.Children.Add(new ScrollViewer { Content = inhoud });
        return stam;
    }

    private void VulRegels()
    {
        // Rebuilt from scratch each time, so each card's index always matches its rule's position
        // in the store.
        _regels.Children.Clear();
        if (_opslag.Regels.Count == 0)
        {
            _regels.Children.Add(LeegBegin(Taal.T("There are no rules yet. Without a rule, nothing happens."), async () =>
            {
                // After the introduction dialog closes the list is rebuilt, so anything that
                // dialog added to the store shows up.
                var k = new KennismakingVenster(_opslag, Proefsoort.Automatisch, null);
                await k.ShowDialog(this);
                VulRegels();
            }));
        }
        else
        {
            for (int i = 0; i < _opslag.Regels.Count; i++)
                _regels.Children.Add(RegelKaart(i, _opslag.Regels[i]));
        }
        WerkWaarschuwingBij();
    }

    /// <summary>Lege staat met de knop om de voorbeeld-PDF te bekijken.</summary>
    public static Control LeegBegin(string tekst, Action laatZien)
    {
        var paneel = new StackPanel { Spacing = 8 };
        paneel.Children.Add(new TextBlock { Text = tekst, Opacity = 0.6, FontSize = 12 });
        var knop = new Button { Content = Taal.T("▶  Show Me How It Works First") };
        knop.Classes.Add("accent");
        knop.Click += (_, _) => laatZien();
        paneel.Children.Add(knop);
        return paneel;
    }

    // -- De waarschuwing bovenaan ---------------------------------------------

    private void WerkWaarschuwingBij()
    {
        // The warning is hidden when no rule is on or outside Pro; with one rule it uses the
        // singular sentence, otherwise the count goes into the plural one.
        int aan = _opslag.RegelsAan();
        _waarschuwing.IsVisible = aan > 0 && Functies.Pro;
        _waarschuwingTekst.Text = aan switch
        {
            0 => "",
            1 => Taal.T("Note: 1 rule is on. It applies to every single document you process — including what you drag onto the boxes. Turn the rule off if you don't want that."),
            _ => Taal.F("Note: {0} rules are on. They apply to every single document you process — including what you drag onto the boxes. Turn the rule off if you don't want that.", aan),
        };
    }

    // -- Een regel ------------------------------------------------------------

    private Control RegelKaart(int index, TekstRegel r)
    {
        // The toggle changes the rule object in the store directly and refreshes the warning,
        // without rebuilding the card.
        var aan = new CheckBox { IsChecked = r.Aan, VerticalAlignment = VerticalAlignment.Center, IsEnabled = Functies.Pro };
        ToolTip.SetTip(aan, Taal.T("Turn this rule on or off"));
        aan.IsCheckedChanged += (_, _) => { r.Aan = aan.IsChecked == true; WerkWaarschuwingBij(); };

        var titel = new TextBlock { Text = Taal.F("If “{0}” is in the text", r.Zoek), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        // Only the signature file's name without folder or extension is shown.
        string bestand = Path.GetFileNameWithoutExtension(r.Bestand);
        // Right alignment reads as the end of the line, middle as its middle, and any other value
        // as its start.
        string wat = r.Uitlijnen == Uitlijning.Rechts
            ? Taal.F("then {0} at the end of that line · {1} to the right, {2} down · size {3}%", bestand, Mm(r.OffsetH), Mm(r.OffsetV), r.Grootte)
            : r.Uitlijnen == Uitlijning.Midden
                ? Taal.F("then {0} in the middle of that line · {1} to the right, {2} down · size {3}%", bestand, Mm(r.OffsetH), Mm(r.OffsetV), r.Grootte)
                : Taal.F("then {0} at the start of that line · {1} to the right, {2} down · size {3}%", bestand, Mm(r.OffsetH), Mm(r.OffsetV), r.Grootte);
        var uitleg = new TextBlock { Text = wat, Opacity = 0.75, FontSize = 12, TextWrapping = TextWrapping.Wrap };

        var tekst = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        tekst.Children.Add(titel);
        tekst.Children.Add(uitleg);

        var bewerk = new Button { Content = Taal.T("Edit"), IsEnabled = Functies.Pro };
        bewerk.Click += async (_, _) => await BewerkRegel(index);
        var weg = new Button { Content = "×", Width = 30, Padding = new Avalonia.Thickness(0), IsEnabled = Functies.Pro };
        ToolTip.SetTip(weg, Taal.T("Remove this rule"));
        // The captured index is still correct because VulRegels rebuilds every card right after
        // any change to the list.
        weg.Click += (_, _) => { _opslag.Regels.RemoveAt(index); VulRegels(); };
        var knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        knoppen.Children.Add(bewerk);
        knoppen.Children.Add(weg);

        // Columns: checkbox, thumbnail, text that takes the remaining width, then the buttons.
        var balk = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        aan.Margin = new Avalonia.Thickness(0, 0, 10, 0);
        balk.Children.Add(aan);
        var foto = Handtekeningbeeld.Vakje(r.Bestand, 60, 36);
        foto.Margin = new Avalonia.Thickness(0, 0, 12, 0);
        Grid.SetColumn(foto, 1);
        balk.Children.Add(foto);
        Grid.SetColumn(tekst, 2);
        balk.Children.Add(tekst);
        Grid.SetColumn(knoppen, 3);
        balk.Children.Add(knoppen);

        return new Border { Child = balk, Background = Stijl.RegelBg, BorderThickness = new Avalonia.Thickness(1),
            BorderBrush = Stijl.RegelRand, CornerRadius = new CornerRadius(6), Padding = new Avalonia.Thickness(10, 8, 8, 8) };
    }

    /// <summary>
    /// Always uses a dot and at most one decimal, so 3.5 shows as "3.5 mm" and 12.0 as "12 mm",
    /// whatever the system language.
    /// </summary>
    private static string Mm(double p) => p.ToString("0.#", CultureInfo.InvariantCulture) + " mm";

    private async Task NieuweRegel()
    {
        var venster = new RegelVenster(_opslag, null);
        await venster.ShowDialog(this);
        // A null result means the dialog was closed without confirming; the store is then left as
        // it was.
        if (venster.Resultaat is null) return;
        _opslag.Regels.Add(venster.Resultaat);
        _opslag.Bewaar();
        VulRegels();
    }

    private async Task BewerkRegel(int index)
    {
        // Skips an index that no longer points to a rule in the store.
        if (index < 0 || index >= _opslag.Regels.Count) return;
        var venster = new RegelVenster(_opslag, _opslag.Regels[index]);
        await venster.ShowDialog(this);
        if (venster.Resultaat is null) return;
        // The edited rule replaces the old one at the same position, so its place in the list is
        // kept.
        _opslag.Regels[index] = venster.Resultaat;
        _opslag.Bewaar();
        VulRegels();
    }

    // -- Bestanden kiezen -----------------------------------------------------

    private void WerkBronBij()
    {
        // In folder mode the PDF count comes from a fresh directory listing, so it reflects the
        // folder as it is now.
        if (_map.IsChecked == true)
            _bronTekst.Text = _mapPad.Length == 0 ? Taal.T("No folder chosen yet.") : Taal.F("{0}  —  {1} PDF(s)", _mapPad, Pdfs().Count);
        else
            _bronTekst.Text = _bestanden.Count == 0 ? Taal.T("No files chosen yet.") : Taal.F("{0} file(s) chosen", _bestanden.Count);
    }

    /// <summary>De PDFs die we meenemen: de gekozen bestanden, of alle PDFs in de gekozen map.</summary>
    private List<string> Pdfs()
    {
        var lijst = new List<string>();
        // The folder is listed again on every call; if it is missing or cannot be read, the list
        // stays empty without any message.
        if (_map.IsChecked == true)
        {
            try
            {
                if (Directory.Exists(_mapPad))
                    lijst.AddRange(Directory.GetFiles(_mapPad, "*.pdf"));
            }
            catch (Exception) { }
            // Folder files are sorted by name, ignoring case, in the current culture; picked files
            // keep the picker's order.
            lijst.Sort(StringComparer.CurrentCultureIgnoreCase);
        }
        else lijst.AddRange(_bestanden);
        return lijst;
    }

    private async Task Kiezen()
    {
        if (_map.IsChecked == true)
        {
            var mappen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = Taal.T("Folder with PDFs"), AllowMultiple = false });
            if (mappen is null || mappen.Count == 0) return;
            // A folder without a local path clears the choice, and the source text then says no
            // folder is chosen.
            _mapPad = mappen[0].TryGetLocalPath() ?? "";
        }
        else
        {
            var gekozen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Taal.T("Choose PDFs"),
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } },
            });
            if (gekozen is null) return;
            // A completed pick replaces the earlier choice; entries without a local path are
            // skipped.
            _bestanden.Clear();
            foreach (var f in gekozen)
            {
                string? pad = f.TryGetLocalPath();
                if (!string.IsNullOrEmpty(pad)) _bestanden.Add(pad);
            }
        }
        WerkBronBij();
    }

    // -- Lezen en (optioneel) stempelen ---------------------------------------

    private async Task Doe(bool echt)
    {
        // Called with false for Check First and true for Process; only process mode writes files,
        // needs a rule or tag, and passes the licence check.
        var bestanden = Pdfs();
        if (bestanden.Count == 0)
        {
            await Melding.Toon(this, Taal.T("Nothing Selected"), Taal.T("First choose individual files or a folder with PDFs."));
            return;
        }
        if (echt && _opslag.RegelsAan() == 0 && _opslag.Tags.Count == 0)
        {
            await Melding.Toon(this, Taal.T("No Rule On"), Taal.T("No rule is on and there are no tags, so there's nothing to do."));
            return;
        }
        if (echt && !await LicentieVenster.ControleerEnToon(this, false)) return;
        // Saving before the run makes the files use the rules exactly as they are now on screen.
        _opslag.Bewaar();

        // Result lines for the list; they are filled on the worker thread and handed to the
        // ListBox only after the run.
        var regels = new List<string>();
        var alle = new List<Treffer>();
        // Maps a result line's index to its match; only match lines get an entry, so file-level
        // lines show the hint when selected.
        var perRegel = new Dictionary<int, Treffer>();
        int gezet = 0, gelukt = 0;

        // Het lezen en stempelen is het trage deel; dat blokkeert het venster niet.
        await Task.Run(() =>
        {
            foreach (string f in bestanden)
            {
                var doc = new PDFLibrary();
                // A file that fails to load adds one error line and is skipped; the other files
                // still run.
                if (doc.LoadFromFile(f, "") != 1) { regels.Add(Taal.F("✗  {0} — can't be read", Path.GetFileName(f))); continue; }
                var treffers = new List<Treffer>();
                // Rule matches come first, then tag matches, and both go into the same list for
                // placing.
                treffers.AddRange(Stempelen.ZoekRegels(doc, _opslag.Regels));
                treffers.AddRange(Stempelen.ZoekTags(doc, _opslag));
                // Matches from every file are collected, in both modes, for the counts after the run.
                foreach (var t in treffers) alle.Add(t);
                if (treffers.Count == 0) { regels.Add(Taal.F("–  {0} — nothing found", Path.GetFileName(f))); continue; }

                if (!echt)
                {
                    // In het overzicht staan de onbekende codes ook, zodat een typefout te zien is.
                    foreach (var t in treffers)
                    {
                        perRegel[regels.Count] = t;
                        regels.Add(t.Onbekend
                            ? Taal.F("⚠  {0}  p{1}  “{2}”  — there is no tag “{3}”", Path.GetFileName(f), t.Pagina, Kort(t.Tekst), t.Bestand)
                            : Taal.F("•  {0}  p{1}  “{2}”", Path.GetFileName(f), t.Pagina, Kort(t.Tekst)));
                    }
                    continue;
                }
                // In process mode only unknown tag codes get their own line, because the document
                // keeps that text.
                foreach (var t in treffers)
                    if (t.Onbekend)
                    {
                        perRegel[regels.Count] = t;
                        regels.Add(Taal.F("⚠  {0}  p{1}  “{2}” — there is no tag “{3}”; this code stays in the document", Path.GetFileName(f), t.Pagina, Kort(t.Tekst), t.Bestand));
                    }

                // Placing is done on the loaded document in memory; the count it returns is only
                // added to the totals when saving succeeds.
                int geplaatst = Stempelen.Plaats(doc, treffers, _opslag.TagTekstWeg);
                // The copy goes next to the source file. For example, contract.pdf becomes
                // "contract - signed.pdf"; if that exists, the loop tries "contract - getekend
                // (2).pdf", then "(3)", and so on.
                string uit = Path.Combine(Path.GetDirectoryName(f) ?? ".", Taal.F("{0} - signed.pdf", Path.GetFileNameWithoutExtension(f)));
                // Het origineel blijft; een bestaande uitgang krijgt een nummer erbij i.p.v. overschreven te worden.
                int teller = 2;
                while (File.Exists(uit))
                    uit = Path.Combine(Path.GetDirectoryName(f) ?? ".", $"{Path.GetFileNameWithoutExtension(f)} - getekend ({teller++}).pdf");
                // Only saved files count towards the processed total and the signatures placed.
                if (doc.SaveToFile(uit) == 1) { gezet += geplaatst; gelukt++; regels.Add(Taal.F("✓  {0}  —  {1} signature(s)", Path.GetFileName(uit), geplaatst)); }
                else regels.Add(Taal.F("✗  {0} — saving failed", Path.GetFileName(f)));
            }
        });

        // Both results replace the previous run's results at once, back on the UI thread after the
        // await.
        _gevonden = perRegel;
        _treffers.ItemsSource = regels;
        if (echt)
        {
            // Usage is only counted for a real run, with the signatures placed and files saved in
            // this run.
            Telemetrie.Tel("autosign_used", 1);
            Telemetrie.Tel("signatures_placed", gezet);
            Telemetrie.Tel("docs_processed", gelukt);
            _voorbeeld.Text = Taal.F("{0} of {1} processed, {2} signature(s) placed.", gelukt, bestanden.Count, gezet);
        }
        else
        {
            // Echte treffers en onbekende tag-codes apart tellen.
            int echteTreffers = 0, onbekend = 0;
            // All matches from every file count here, including those from files that later
            // produced a summary line only.
            foreach (var t in alle) { if (t.Onbekend) onbekend++; else echteTreffers++; }
            // The message about unknown codes is only added when there is at least one, and the
            // tip to choose a line only when something was found.
            _voorbeeld.Text = echteTreffers == 0 && onbekend == 0
                ? Taal.T("Nothing found. Is the search text correct, and is that text really in the PDF?")
                : Taal.F("{0} match(es) found in {1} file(s).", echteTreffers, bestanden.Count)
                    + (onbekend > 0 ? "\n\n" + Taal.F("⚠ {0} tag code(s) without a known name — probably a typo. Nothing will be placed there.", onbekend) : "")
                    + "\n\n" + Taal.T("Choose a line on the left to see where the signature goes.");
        }
    }

    /// <summary>
    /// Null becomes empty, and text longer than 48 characters is cut to its first 45 plus an
    /// ellipsis; a 60-character text therefore shows as 46.
    /// </summary>
    private static string Kort(string? tekst)
    {
        tekst = (tekst ?? "").Trim();
        return tekst.Length <= 48 ? tekst : tekst[..45] + "…";
    }

    private void ToonTreffer()
    {
        // A cleared selection (-1), or a line with no match of its own in _gevonden, shows the
        // hint text.
        if (!_gevonden.TryGetValue(_treffers.SelectedIndex, out var t)) { _voorbeeld.Text = KiesTreffer; return; }
        // Unknown codes have no position to show, so the preview explains the missing tag name
        // instead.
        if (t.Onbekend)
        {
            _voorbeeld.Text = Taal.F("Page {0}\n“{1}”\n\nThis looks like a tag, but there is no tag named “{2}”.\n\nCheck the spelling, or add the tag in Signature Tags.",
                t.Pagina, Kort(t.Tekst), t.Bestand);
            return;
        }
        // Position and width are rounded to whole points with an invariant format, so the numbers
        // look the same whatever the system language.
        _voorbeeld.Text = Taal.F("Page {0}\n“{1}”\n\nsignature: {2}\nat {3} x {4} points, {5} wide",
            t.Pagina, Kort(t.Tekst), t.Bestand, t.X.ToString("0", CultureInfo.InvariantCulture), t.Y.ToString("0", CultureInfo.InvariantCulture), t.Breedte.ToString("0", CultureInfo.InvariantCulture));
    }
}
