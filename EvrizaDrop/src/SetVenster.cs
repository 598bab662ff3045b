/*
 * Shows a dialog for editing letterhead sets. Every change is made on copies of the sets passed
 * in. The left list shows the set names in the order of _sets. The right panel is rebuilt from
 * scratch by ToonSet for the selected set, and its controls write straight into that set's copy
 * and call Gewijzigd. Passwords and email templates are kept in side dictionaries keyed by the set
 * object; until one is edited, it is read from Wachtwoordkluis or Sjabloon under the name the set
 * arrived with. Bewaar first checks every set, then moves or clears stored passwords and
 * templates, saves the list with SetOpslag and fills Resultaat. Cancel closes with Resultaat still
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeNia.Signing;

namespace Evriza.Drop;

/// <summary>
/// Beheer van de briefpapiersets: links de lijst, rechts alles van de gekozen set — de bladen met
/// hun pagina's, omslagen, wachtwoord, ondertekenen en het e-mailsjabloon. Er wordt op kopieën
/// gewerkt; Bewaren schrijft alles weg en geeft de nieuwe lijst in Resultaat, anders blijft die null.
/// </summary>
public sealed class SetVenster : Window
{
    /// <summary>
    /// The order of this list maps combo box indexes to page options: BladRegel shows
    /// IndexOf(o.Optie) and stores Opties[SelectedIndex], so both directions rely on this order.
    /// </summary>
    private static readonly List<PaginaOptie> Opties = new()
    {
        PaginaOptie.Alle, PaginaOptie.Eerste, PaginaOptie.VanafTwee, PaginaOptie.Laatste, PaginaOptie.Oneven,
        PaginaOptie.Even, PaginaOptie.Reeks, PaginaOptie.ElkeNde, PaginaOptie.Geen,
    };

    /// <summary>
    /// Holds the working copies in display order; the list box items are their names in the same
    /// order, so a list index is also an index here.
    /// </summary>
    private readonly List<BriefpapierSet> _sets = new();
    // Wachtwoord en sjabloon staan onder de naam waarmee de set binnenkwam.
    private readonly Dictionary<BriefpapierSet, string> _oudeNaam = new();
    /// <summary>
    /// Holds the arrival names of deleted sets; Bewaar removes the password and clears the template
    /// stored under each of them.
    /// </summary>
    private readonly List<string> _weg = new();
    /// <summary>
    /// Holds passwords typed or carried along in this window, keyed by the set object itself; a set
    /// with no entry still uses whatever the vault holds under its arrival name.
    /// </summary>
    private readonly Dictionary<BriefpapierSet, string> _wachtwoord = new();
    /// <summary>
    /// Holds template texts edited or carried along in this window, with the same fallback to
    /// Sjabloon.Lees under the arrival name.
    /// </summary>
    private readonly Dictionary<BriefpapierSet, string> _sjabloon = new();
    private readonly ListBox _lijst = new() { Name = "SetLijst" };
    private readonly StackPanel _rechts = new() { Spacing = 8, Margin = new Thickness(16, 0, 8, 0) };
    private readonly Button _nieuw = new() { Name = "NieuweSet", Content = Taal.T("+ New Set"), HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Control _setsPro = Functies.ProKenmerk(Taal.T("A second letterhead set"));
    /// <summary>
    /// Stays empty until Find Certificates is clicked, so at first the certificate box shows only a
    /// thumbprint already stored in the set.
    /// </summary>
    private List<Pkcs11Certificaat> _certificaten = new();
    /// <summary>
    /// Follows the list selection; ToonSet sets it, and the list actions work on it.
    /// </summary>
    private BriefpapierSet? _huidig;
    /// <summary>
    /// Bewaar writes nothing unless this is set, so a dialog closed without edits leaves Resultaat
    /// null.
    /// </summary>
    private bool _gewijzigd;

    public List<BriefpapierSet>? Resultaat { get; private set; }

    public SetVenster(List<BriefpapierSet> sets)
    {
        // A null list is treated as empty. Each set is copied so that Cancel leaves the caller's
        // objects untouched, and the arrival name is recorded against the copy.
        foreach (var s in sets ?? new List<BriefpapierSet>())
        {
            var k = s.Kopie();
            _sets.Add(k);
            _oudeNaam[k] = s.Naam;
        }
        Title = Taal.T("Letterhead Sets"); Width = 940; Height = 700;
        MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bouw must run first because VulLijst fills and selects in _lijst. ToonSet is also called
        // directly so the right panel is built even when the selection does not change, as with an
        // empty list whose index stays -1.
        Content = Bouw();
        VulLijst();
        ToonSet();
    }

    private Control Bouw()
    {
        _nieuw.Click += (_, _) => NieuweSet();
        var rijtje = new WrapPanel();
        // Each button runs an async action; the two arrows wrap Verschuif so they fit the same
        // Func<Task> shape.
        foreach (var (naam, tekst, doe) in new (string, string, Func<Task>)[]
        {
            ("Hernoem", Taal.T("Rename"), Hernoem),
            ("Kopieer", Taal.T("Duplicate"), Kopieer),
            ("Verwijder", Taal.T("Delete"), Verwijder),
            ("Omhoog", "▲", () => Verschuif(-1)),
            ("Omlaag", "▼", () => Verschuif(1)),
        })
        {
            var k = new Button { Name = naam, Content = tekst, Margin = new Thickness(0, 0, 6, 6) };
            k.Click += async (_, _) => await doe();
            rijtje.Children.Add(k);
        }
        var stapel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        stapel.Children.Add(_nieuw);
        stapel.Children.Add(rijtje);
        stapel.Children.Add(_setsPro);

        // Een set die de gratis versie niet gebruikt krijgt “(Pro)” achter de naam.
        _lijst.ItemTemplate = new FuncDataTemplate<string>((naam, _) =>
        {
            // The template receives only the name, so the set is found by name; this works because
            // VrijeNaam keeps names unique, ignoring case.
            var set = _sets.Find(s => s.Naam == naam);
            bool telt = Functies.SetTelt(set!, _sets);
            return new TextBlock
            {
                Text = telt ? naam : Taal.F("{0}  (Pro)", naam), Opacity = telt ? 1 : 0.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
        });
        // Any change of selection rebuilds the whole right panel for the newly selected set.
        _lijst.SelectionChanged += (_, _) => ToonSet();
        var links = new DockPanel { Width = 230 };
        DockPanel.SetDock(stapel, Dock.Bottom);
        links.Children.Add(stapel);
        links.Children.Add(_lijst);

        var annuleren = new Button { Name = "Annuleren", Content = Taal.T("Cancel"), IsCancel = true };
        annuleren.Click += (_, _) => Close();
        var bewaren = new Button { Name = "Bewaren", Content = Taal.T("Save"), IsDefault = true };
        // Bewaar may keep the window open when a set fails its checks.
        bewaren.Click += async (_, _) => await Bewaar();
        var knoppen = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        knoppen.Children.Add(annuleren);
        knoppen.Children.Add(bewaren);

        var basis = new DockPanel { Margin = new Thickness(18) };
        var kop = new TextBlock { Text = Taal.T("Manage Letterhead Sets"), FontSize = 20, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(kop, Dock.Top);
        DockPanel.SetDock(knoppen, Dock.Bottom);
        DockPanel.SetDock(links, Dock.Left);
        basis.Children.Add(kop);
        basis.Children.Add(knoppen);
        basis.Children.Add(links);
        basis.Children.Add(new ScrollViewer
        {
            Content = _rechts, AllowAutoHide = false,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        return basis;
    }

    private void VulLijst(string? kies = null)
    {
        // Without an explicit name, the current set stays selected after a rebuild; after
        // Verwijder, _huidig is null and the first set is chosen.
        kies ??= _huidig?.Naam;
        // A fresh list is assigned each time, so the item template runs again and the (Pro) marks
        // follow any change in order.
        _lijst.ItemsSource = _sets.Select(s => s.Naam).ToList();
        // The list holds names in the order of _sets, so the index is also the index of the set.
        int i = _sets.FindIndex(s => s.Naam == kies);
        // A name that is not found selects the first set; for example, with three sets and no
        // match the index becomes 0, and with no sets it becomes -1.
        _lijst.SelectedIndex = i >= 0 ? i : _sets.Count > 0 ? 0 : -1;
        // Zonder Pro kan er naast de voorbeeldset één eigen set zijn; het Pro-kenmerk ernaast legt dat uit.
        _nieuw.IsEnabled = Functies.NogEenSet(_sets);
        _setsPro.IsVisible = !Functies.Pro && _sets.Count > 0;
    }

    private void Gewijzigd() => _gewijzigd = true;

    /// <summary>
    /// Returns "" for sets created in this window (new or duplicated); nothing is stored under a
    /// name for them yet.
    /// </summary>
    private string OudeNaam(BriefpapierSet s) => _oudeNaam.TryGetValue(s, out var n) ? n : "";

    /// <summary>
    /// Trims the base name and falls back to the translated "New set" when it is empty. It then
    /// appends a counter from 2 upward until no set matches, ignoring case: with "New set" and "New
    /// set 2" taken, it returns "New set 3".
    /// </summary>
    private string VrijeNaam(string basis)
    {
        string n = (basis ?? "").Trim();
        if (n.Length == 0) n = Taal.T("New set");
        string kandidaat = n;
        for (int teller = 2; _sets.Exists(s => string.Equals(s.Naam, kandidaat, StringComparison.OrdinalIgnoreCase)); teller++)
            kandidaat = n + " " + teller;
        return kandidaat;
    }

    private void NieuweSet()
    {
        // The Pro prompt is not awaited; the click simply ends there.
        if (!Functies.NogEenSet(_sets))
        {
            _ = Functies.VraagPro(this, Taal.T("A second letterhead set"));
            return;
        }
        // In de gratis versie maakt de voorbeeldset plaats voor de nieuwe.
        if (Functies.MaakPlaats(_sets))
            _ = Melding.Toon(this, Taal.T("Replacing the Sample Set"), Taal.T("The free version has one letterhead set. The new set replaces the sample set."));
        // The new set has no arrival name, so it has no stored password or template and starts
        // empty.
        var set = new BriefpapierSet { Naam = VrijeNaam(Taal.T("New set")) };
        _sets.Add(set);
        Gewijzigd();
        VulLijst(set.Naam);
    }

    private async Task Hernoem()
    {
        if (_huidig == null) return;
        var v = new TekstVraag(Taal.T("Rename Set"), Taal.T("New name:"), _huidig.Naam);
        await v.ShowDialog(this);
        string naam = (v.Resultaat ?? "").Trim();
        // An empty answer or an identical name changes nothing; a change of case alone is not
        // identical (the comparison is ordinal), so it goes on.
        if (naam.Length == 0 || naam == _huidig.Naam) return;
        // Cleared first, so a change of case alone does not clash with the set itself.
        _huidig.Naam = "";
        // The name can still get a counter if another set already uses it, ignoring case: renaming
        // to "Offer" next to an existing "offer" gives "Offer 2".
        _huidig.Naam = VrijeNaam(naam);
        Gewijzigd();
        VulLijst(_huidig.Naam);
    }

    private async Task Kopieer()
    {
        if (_huidig == null) return;
        // Duplicating always needs Pro, even while a free set slot remains.
        if (!Functies.Pro)
        {
            await Functies.VraagPro(this, Taal.T("A second letterhead set"));
            return;
        }
        // The copy has no arrival name, so its password and template exist only in the
        // dictionaries until Bewaar writes them under the copy's name.
        var kopie = _huidig.Kopie();
        kopie.Naam = VrijeNaam(Taal.F("{0} copy", _huidig.Naam));
        _sets.Add(kopie);
        // The copy takes the password and template along, under its own name.
        if (OudeNaam(_huidig).Length > 0)
        {
            // Stored values are added first; the next two lines then overwrite them with anything
            // already edited for the source set, so an unsaved edit wins.
            _wachtwoord.TryAdd(kopie, Wachtwoordkluis.Lees(OudeNaam(_huidig)));
            _sjabloon.TryAdd(kopie, Sjabloon.Lees(OudeNaam(_huidig)));
        }
        if (_wachtwoord.TryGetValue(_huidig, out var w)) _wachtwoord[kopie] = w;
        if (_sjabloon.TryGetValue(_huidig, out var t)) _sjabloon[kopie] = t;
        Gewijzigd();
        VulLijst(kopie.Naam);
    }

    private async Task Verwijder()
    {
        if (_huidig == null) return;
        if (!await Melding.Vraag(this, Taal.T("Delete Set"),
            Taal.F("The set “{0}” will be deleted. The sheets themselves stay in the library.\n\nContinue?", _huidig.Naam))) return;
        // Only sets that arrived have anything stored to clear at Bewaar; sets made here are just
        // dropped.
        if (OudeNaam(_huidig).Length > 0) _weg.Add(OudeNaam(_huidig));
        _sets.Remove(_huidig);
        // Clearing _huidig makes VulLijst select the first remaining set, and ToonSet then shows
        // it, or the empty message.
        _huidig = null;
        Gewijzigd();
        VulLijst();
        ToonSet();
    }

    /// <summary>Schuift de gekozen set een plek op; de bovenste is de enige die de gratis versie gebruikt.</summary>
    private Task Verschuif(int richting)
    {
        // Swaps the selected set with its neighbour. For example, the top set (i = 0) moved up
        // gives doel = -1, so nothing happens and nothing counts as changed.
        int i = _huidig == null ? -1 : _sets.IndexOf(_huidig);
        int doel = i + richting;
        if (i < 0 || doel < 0 || doel >= _sets.Count) return Task.CompletedTask;
        (_sets[i], _sets[doel]) = (_sets[doel], _sets[i]);
        Gewijzigd();
        // VulLijst keeps the moved set selected because it selects by the current set's name.
        VulLijst();
        return Task.CompletedTask;
    }

    // ----- de gekozen set -----------------------------------------------

    private void ToonSet()
    {
        int i = _lijst.SelectedIndex;
        // The bounds check also covers index -1 when the list is empty or has no selection.
        _huidig = i >= 0 && i < _sets.Count ? _sets[i] : null;
        // The panel is cleared and rebuilt on every call. Handlers close over s, so they always
        // write to the set shown when they were built.
        _rechts.Children.Clear();
        var s = _huidig;
        if (s == null)
        {
            _rechts.Children.Add(new TextBlock
            {
                Text = Taal.T("There is no letterhead set yet. Click “+ New Set” to make one."), Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        bool pro = Functies.Pro;
        if (!Functies.SetTelt(s, _sets))
            _rechts.Children.Add(Functies.ProBalk(Taal.T("A second letterhead set"),
                Taal.T("The free version uses only the top set in the list. Move this set to the top with ▲ to use it.")));
        _rechts.Children.Add(new TextBlock { Text = s.Naam, FontSize = 17, FontWeight = FontWeight.SemiBold });

        // Bladen: de gratis versie kent één blad op alle pagina's.
        _rechts.Children.Add(Kop(Taal.T("Sheets (top to bottom)"), null));
        for (int n = 0; n < s.Overlays.Count; n++) _rechts.Children.Add(BladRegel(s, n, pro));
        // Without Pro a sheet can only be added while the set has none.
        var bladToe = new Button { Name = "BladToe", Content = Taal.T("+ Add Sheet"), IsEnabled = pro || s.Overlays.Count == 0 };
        bladToe.Click += async (_, _) => await VoegBladToe(s);
        _rechts.Children.Add(Functies.KopMetPro(bladToe, Taal.T("A second sheet in the set")));

        // Index 0 means the sheets go behind the content (Achtergrond true); index 1 means on top.
        var plaats = new ComboBox
        {
            Name = "Plaats", SelectedIndex = s.Achtergrond ? 0 : 1,
            ItemsSource = new[] { Taal.T("behind the content"), Taal.T("on top of the content") },
        };
        // White is only removed from a sheet behind the content.
        var wit = Vinkje("WitVlakWeg", Taal.T("Remove the white background of the sheet"), s.WitVlakWeg, true, v => s.WitVlakWeg = v);
        // Turning the placement to "on top" only disables the checkbox; the stored WitVlakWeg
        // value stays as it is.
        wit.IsEnabled = s.Achtergrond;
        plaats.SelectionChanged += (_, _) => { s.Achtergrond = plaats.SelectedIndex == 0; wit.IsEnabled = s.Achtergrond; Gewijzigd(); };
        _rechts.Children.Add(Rij(Taal.T("The sheets go"), plaats));
        _rechts.Children.Add(wit);
        var achtervoegsel = new TextBox { Name = "Achtervoegsel", Text = s.Achtervoegsel, Width = 200 };
        achtervoegsel.TextChanged += (_, _) => { s.Achtervoegsel = achtervoegsel.Text ?? ""; Gewijzigd(); };
        _rechts.Children.Add(Rij(Taal.T("Added to the file name"), achtervoegsel));

        // Omslagen
        _rechts.Children.Add(Kop(Taal.T("Cover and back pages"), Taal.T("Cover and back pages")));
        for (int n = 0; n < s.Omslagen.Count; n++) _rechts.Children.Add(OmslagRegel(s, n, pro));
        // Cover and back pages can only be added with Pro.
        var omslagToe = new Button { Name = "OmslagToe", Content = Taal.T("+ Add Cover or Back Page"), IsEnabled = pro };
        omslagToe.Click += async (_, _) =>
        {
            var b = await KiesBlad("");
            if (b == null) return;
            s.Omslagen.Add(new Omslag { Bestand = b });
            Gewijzigd();
            ToonSet();
        };
        _rechts.Children.Add(omslagToe);

        // Wat er verder met het resultaat gebeurt
        _rechts.Children.Add(Kop(Taal.T("The result"), Taal.T("Overwriting, a password and an email template")));
        _rechts.Children.Add(Vinkje("Overschrijven", Taal.T("Overwrite the original file"), s.Overschrijven, pro, v => s.Overschrijven = v));

        // Text is taken from an edit made in this window first, then from the vault under the
        // arrival name, otherwise "".
        var wachtwoord = new TextBox
        {
            Name = "WachtwoordTekst", PasswordChar = '•', Width = 220, IsEnabled = s.Wachtwoord,
            Text = _wachtwoord.TryGetValue(s, out var w) ? w : OudeNaam(s).Length > 0 ? Wachtwoordkluis.Lees(OudeNaam(s)) : "",
        };
        // Any keystroke records the value in _wachtwoord, so from then on it takes precedence over
        // the vault.
        wachtwoord.TextChanged += (_, _) => { _wachtwoord[s] = wachtwoord.Text ?? ""; Gewijzigd(); };
        // The checkbox only switches the text box on or off; the typed password is kept either
        // way.
        var metWachtwoord = Vinkje("Wachtwoord", Taal.T("Protect with a password"), s.Wachtwoord, pro, v => { s.Wachtwoord = v; wachtwoord.IsEnabled = v; });
        var wachtRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        wachtRij.Children.Add(metWachtwoord);
        wachtRij.Children.Add(wachtwoord);
        _rechts.Children.Add(wachtRij);

        // Without Pro the template editor stays usable only for a set that already has the
        // template turned on.
        var sjabloonKnop = new Button { Name = "SjabloonKnop", Content = Taal.T("Edit Email Template…"), IsEnabled = pro || s.Sjabloon };
        sjabloonKnop.Click += async (_, _) => await BewerkSjabloon(s);
        var sjabloonRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        sjabloonRij.Children.Add(Vinkje("Sjabloon", Taal.T("Use an email template with this set"), s.Sjabloon, pro, v => s.Sjabloon = v));
        sjabloonRij.Children.Add(sjabloonKnop);
        _rechts.Children.Add(sjabloonRij);

        // The signing section appears only when Ondertekening.InDezeVersie is true.
        if (Ondertekening.InDezeVersie) _rechts.Children.Add(Ondertekenen(s, pro));
    }

    /// <summary>Eén blad: het bestand uit de bibliotheek, op welke pagina's, en de knoppen ernaast.</summary>
    private Control BladRegel(BriefpapierSet s, int n, bool pro)
    {
        var o = s.Overlays[n];
        // Zonder Pro telt alleen het eerste blad van de set die telt.
        bool vast = !pro && (n > 0 || !Functies.SetTelt(s, _sets));
        // An empty file name shows a prompt instead; choosing a sheet writes through the callback
        // into the overlay.
        var blad = BladKnop("Blad", o.Bestand.Length == 0 ? Taal.T("Choose a sheet…") : o.Bestand, o.Bestand, x => o.Bestand = x);
        var optie = new ComboBox
        {
            Name = "Optie", ItemsSource = Opties.Select(BriefpapierSet.OptieNaam).ToList(),
            SelectedIndex = Math.Max(0, Opties.IndexOf(o.Optie)), IsEnabled = pro,
        };
        var reeks = new TextBox { Name = "Reeks", Text = o.Reeks, Width = 100, IsEnabled = pro };
        var paginas = new TextBlock { FontSize = 12 };
        void Werkbij()
        {
            // The range box only applies to Reeks and ElkeNde; its watermark hints at the input,
            // "n" or a range such as "1-3,7".
            reeks.IsVisible = o.Optie == PaginaOptie.Reeks || o.Optie == PaginaOptie.ElkeNde;
            reeks.Watermark = o.Optie == PaginaOptie.ElkeNde ? "n" : "1-3,7";
            // Wat het masker van een brief van tien pagina's kiest, als controle voor het oog.
            var masker = BriefpapierSet.Masker(o, 10);
            // Pages 1 to 10 are looked up by their number in the mask, and the ones it selects are
            // listed.
            var nummers = Enumerable.Range(1, 10).Where(p => masker[p]).ToList();
            paginas.Text = nummers.Count == 0 ? Taal.T("⚠ no page at all")
                : Taal.F("in a letter of 10 pages: page {0}", string.Join(", ", nummers));
            paginas.Foreground = nummers.Count == 0 ? Stijl.Waarschuwing : Stijl.Gedempt;
        }
        optie.SelectionChanged += (_, _) =>
        {
            // An index of -1 comes from no selection and is ignored, so o.Optie is never read from
            // an invalid index.
            if (optie.SelectedIndex < 0) return;
            o.Optie = Opties[optie.SelectedIndex];
            Gewijzigd();
            Werkbij();
        };
        reeks.TextChanged += (_, _) => { o.Reeks = reeks.Text ?? ""; Gewijzigd(); Werkbij(); };
        Werkbij();

        var boven = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        boven.Children.Add(blad);
        boven.Children.Add(optie);
        boven.Children.Add(reeks);
        if (vast) boven.Children.Add(Functies.ProKenmerk(Taal.T("A second sheet in the set")));
        var midden = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        midden.Children.Add(boven);
        midden.Children.Add(paginas);
        // The warning appears only for a named file that the library does not have; an empty name
        // shows the prompt instead.
        if (!Bibliotheek.Bestaat(o.Bestand) && o.Bestand.Length > 0)
            midden.Children.Add(new TextBlock { Text = Taal.T("⚠ not in the library"), FontSize = 12, Foreground = Stijl.Waarschuwing });
        if (vast) midden.Opacity = 0.55;

        // Rows for sheets and for cover pages share Regel, with a 46 by 64 preview.
        return Regel(Voorbeeld(o.Bestand, 46, 64), midden, s.Overlays, n);
    }

    private Control OmslagRegel(BriefpapierSet s, int n, bool pro)
    {
        var o = s.Omslagen[n];
        var blad = BladKnop("Omslag", o.Bestand, o.Bestand, x => o.Bestand = x);
        var waar = new ComboBox
        {
            SelectedIndex = o.Achterin ? 1 : 0, IsEnabled = pro,
            ItemsSource = new[] { Taal.T("in front (cover page)"), Taal.T("at the end (back page)") },
        };
        // Index 1 puts the page at the back; index 0 puts it in front as a cover.
        waar.SelectionChanged += (_, _) => { o.Achterin = waar.SelectedIndex == 1; Gewijzigd(); };
        var midden = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        midden.Children.Add(blad);
        midden.Children.Add(waar);
        return Regel(Voorbeeld(o.Bestand, 46, 64), midden, s.Omslagen, n);
    }

    /// <summary>Een regel met een voorbeeld, de inhoud en de knopjes om te schuiven en weg te halen.</summary>
    private Control Regel<T>(Control beeld, Control midden, List<T> lijst, int n)
    {
        var knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (tekst, tip, richting) in new[] { ("▲", Taal.T("Move up"), -1), ("▼", Taal.T("Move down"), 1), ("×", Taal.T("Remove from the set"), 0) })
        {
            var k = new Button { Content = tekst, Width = 30, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(k, tip);
            k.Click += (_, _) =>
            {
                // The n was captured when the row was built; this stays valid because every change
                // ends with ToonSet rebuilding all rows. A direction of 0 removes the item, and a
                // move past either end returns without marking a change.
                int doel = n + richting;
                if (richting == 0) lijst.RemoveAt(n);
                else if (doel >= 0 && doel < lijst.Count) (lijst[n], lijst[doel]) = (lijst[doel], lijst[n]);
                else return;
                Gewijzigd();
                ToonSet();
            };
            knoppen.Children.Add(k);
        }
        // The grid has three columns: preview at its natural width, the content taking the rest,
        // then the buttons.
        var rij = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        beeld.Margin = new Thickness(0, 0, 12, 0);
        rij.Children.Add(beeld);
        Grid.SetColumn(midden, 1);
        rij.Children.Add(midden);
        Grid.SetColumn(knoppen, 2);
        rij.Children.Add(knoppen);
        return new Border
        {
            Child = rij, Background = Stijl.RegelBg, BorderThickness = new Thickness(1),
            BorderBrush = Stijl.RegelRand, CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 8, 8),
        };
    }

    /// <summary>
    /// Builds the signing section. Certificate, search and reason can only be used while signing is
    /// on, and each change is written into the set.
    /// </summary>
    private Control Ondertekenen(BriefpapierSet s, bool pro)
    {
        var paneel = new StackPanel { Spacing = 8 };
        paneel.Children.Add(Kop(Taal.T("Digital signing"), Taal.T("Digital signing")));
        var certificaat = new ComboBox { Name = "Certificaat", Width = 300, IsEnabled = s.Ondertekenen };
        var zoek = new Button { Content = Taal.T("Find Certificates"), IsEnabled = s.Ondertekenen };
        var reden = new TextBox { Name = "Reden", Text = s.Reden, Width = 380, IsEnabled = s.Ondertekenen, Watermark = Taal.T("for example: Approved") };
        paneel.Children.Add(Vinkje("Ondertekenen", Taal.T("Sign the result digitally with the certificate on your card"), s.Ondertekenen, pro,
            v => { s.Ondertekenen = v; certificaat.IsEnabled = zoek.IsEnabled = reden.IsEnabled = v; }));

        // De keuze toont de gevonden certificaten; een vingerafdruk die er niet bij is blijft staan.
        var afdrukken = new List<string>();
        void Vul()
        {
            // afdrukken and namen are built side by side, so a combo box index points to the same
            // certificate in both.
            afdrukken = _certificaten.Select(c => c.Certificaat?.Thumbprint ?? "").ToList();
            var namen = _certificaten.Select(c => c.Naam + "  ·  " + c.Certificaat?.Thumbprint).ToList();
            // A stored thumbprint that is not among the found certificates is appended as its own
            // entry, so the stored choice stays visible and selected.
            if (s.Vingerafdruk.Length > 0 && !afdrukken.Contains(s.Vingerafdruk))
            {
                afdrukken.Add(s.Vingerafdruk);
                namen.Add(s.Vingerafdruk);
            }
            certificaat.ItemsSource = namen;
            // An empty thumbprint is not in the list, so IndexOf gives -1 and nothing is selected.
            certificaat.SelectedIndex = afdrukken.IndexOf(s.Vingerafdruk);
        }
        Vul();
        certificaat.SelectionChanged += (_, _) =>
        {
            int i = certificaat.SelectedIndex;
            // Ignores no selection, an out-of-range index and picking the value already stored, so
            // the refill in Vul does not count as a change.
            if (i < 0 || i >= afdrukken.Count || afdrukken[i] == s.Vingerafdruk) return;
            s.Vingerafdruk = afdrukken[i];
            Gewijzigd();
        };
        zoek.Click += async (_, _) =>
        {
            // The search runs on a worker thread so the window stays responsive. On an exception
            // the list is emptied and the message shown, and the box keeps its old items.
            try { _certificaten = await Task.Run(() => KaartOndertekening.Beschikbaar()); }
            catch (Exception e) { _certificaten = new(); await Melding.Toon(this, Taal.T("No Certificates"), e.Message); return; }
            if (_certificaten.Count == 0)
                await Melding.Toon(this, Taal.T("No Certificates"), Taal.T("No certificate was found. Is the card or token connected?"));
            Vul();
        };
        var rij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rij.Children.Add(certificaat);
        rij.Children.Add(zoek);
        paneel.Children.Add(Rij(Taal.T("Certificate"), rij));
        reden.TextChanged += (_, _) => { s.Reden = reden.Text ?? ""; Gewijzigd(); };
        paneel.Children.Add(Rij(Taal.T("Reason"), reden));
        return paneel;
    }

    /// <summary>
    /// Opens the template editor with the edited text, or the stored one under the arrival name, or
    /// "". A null result means the editor was cancelled, and nothing changes.
    /// </summary>
    private async Task BewerkSjabloon(BriefpapierSet s)
    {
        string tekst = _sjabloon.TryGetValue(s, out var t) ? t : OudeNaam(s).Length > 0 ? Sjabloon.Lees(OudeNaam(s)) : "";
        var venster = new SjabloonVenster(s.Naam, tekst);
        await venster.ShowDialog(this);
        if (venster.Resultaat == null) return;
        _sjabloon[s] = venster.Resultaat;
        Gewijzigd();
    }

    private async Task VoegBladToe(BriefpapierSet s)
    {
        // This repeats the rule of the disabled Add Sheet button: without Pro a set holds one
        // sheet.
        if (!Functies.Pro && s.Overlays.Count > 0)
        {
            await Functies.VraagPro(this, Taal.T("A second sheet in the set"));
            return;
        }
        var b = await KiesBlad("");
        if (b == null) return;
        s.Overlays.Add(new Overlay { Bestand = b });
        Gewijzigd();
        ToonSet();
    }

    /// <summary>Kiest een blad uit de bibliotheek; null als er niets gekozen is.</summary>
    // Een knop met het blad; een klik kiest via de BladKiezer een ander en toont de set opnieuw.
    private Button BladKnop(string naam, string tekst, string huidig, Action<string> zet)
    {
        var knop = new Button { Name = naam, Content = tekst };
        knop.Click += async (_, _) =>
        {
            var b = await KiesBlad(huidig);
            if (b == null) return;
            zet(b);
            Gewijzigd();
            ToonSet();
        };
        return knop;
    }

    private async Task<string?> KiesBlad(string huidig)
    {
        // The chooser gets a callback that reports which of the current working sets use a given
        // sheet.
        var kiezer = new BladKiezer(Taal.T("Letterhead Library"), huidig, naam => Bibliotheek.InGebruikDoor(naam, _sets));
        await kiezer.ShowDialog(this);
        // Both null and "" count as no choice.
        return string.IsNullOrEmpty(kiezer.Resultaat) ? null : kiezer.Resultaat;
    }

    private async Task Bewaar()
    {
        // Each set is checked in list order. A range or every-nth option that selects no page even
        // in a 999-page letter stops the save, and so does a password option whose password, taken
        // from the same sources as the text box, is empty.
        foreach (var s in _sets)
        {
            // Een reeks die geen enkele pagina kiest, of een wachtwoord dat leeg is, wordt niet bewaard.
            var leeg = s.Overlays.Find(o => (o.Optie is PaginaOptie.Reeks or PaginaOptie.ElkeNde) && !BriefpapierSet.Masker(o, 999).Contains(true));
            string? fout = leeg != null ? Taal.F("A sheet in “{0}” has pages “{1}”, which is no page at all.", s.Naam, leeg.Reeks)
                : s.Wachtwoord && (_wachtwoord.TryGetValue(s, out var w) ? w : OudeNaam(s).Length > 0 ? Wachtwoordkluis.Lees(OudeNaam(s)) : "").Length == 0
                    ? Taal.F("The set “{0}” is protected with a password, but the password is empty.", s.Naam) : null;
            if (fout == null) continue;
            // The failing set is selected so the user sees it; the window stays open and nothing
            // has been written yet.
            VulLijst(s.Naam);
            await Melding.Toon(this, Taal.T("Can't Save Yet"), fout);
            return;
        }
        // Without changes the window closes with Resultaat still null and nothing is written.
        if (_gewijzigd)
        {
            // Deleted sets lose their stored password, and their template is overwritten with "".
            foreach (var naam in _weg)
            {
                Wachtwoordkluis.Verwijder(naam);
                Sjabloon.Bewaar(naam, "");
            }
            foreach (var s in _sets)
            {
                // Een nieuwe naam neemt het wachtwoord en het sjabloon mee.
                string oud = OudeNaam(s);
                // On a rename, the values under the old name are read into the dictionaries first;
                // TryAdd keeps any edit made here. Only then are the old entries removed, since
                // reading after removal would lose them.
                if (oud.Length > 0 && oud != s.Naam)
                {
                    _wachtwoord.TryAdd(s, Wachtwoordkluis.Lees(oud));
                    _sjabloon.TryAdd(s, Sjabloon.Lees(oud));
                    Wachtwoordkluis.Verwijder(oud);
                    Sjabloon.Bewaar(oud, "");
                }
                // An empty password is not written under the new name.
                if (_wachtwoord.TryGetValue(s, out var w) && w.Length > 0) Wachtwoordkluis.Bewaar(s.Naam, w);
                // A template in the dictionary is written even when it is empty.
                if (_sjabloon.TryGetValue(s, out var t)) Sjabloon.Bewaar(s.Naam, t);
            }
            // The whole list is saved in its current order, which decides the top set, and the
            // same list is handed back through Resultaat.
            SetOpslag.Bewaar(_sets);
            Telemetrie.Tel("sets_edited");
            Resultaat = _sets;
        }
        Close();
    }

    // ----- bouwstenen ---------------------------------------------------

    private static Control Kop(string tekst, string? pro)
    {
        var kop = new TextBlock { Text = tekst, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) };
        return pro == null ? kop : Functies.KopMetPro(kop, pro);
    }

    /// <summary>
    /// Builds a row with a label at least 150 wide so the inputs after it line up.
    /// </summary>
    private static StackPanel Rij(string label, Control inhoud)
    {
        var rij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        rij.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, MinWidth = 150 });
        rij.Children.Add(inhoud);
        return rij;
    }

    /// <summary>Een vinkje; zonder Pro kan een Pro-optie alleen nog uit.</summary>
    private CheckBox Vinkje(string naam, string tekst, bool aan, bool vrij, Action<bool> zet)
    {
        // Enabled when the feature is free or already on. For example, without Pro an option that
        // is on can still be turned off, but once off it cannot be turned on again.
        var v = new CheckBox { Name = naam, Content = tekst, IsChecked = aan, IsEnabled = vrij || aan };
        // An indeterminate state (null) is stored as false.
        v.IsCheckedChanged += (_, _) => { zet(v.IsChecked == true); Gewijzigd(); };
        return v;
    }

    /// <summary>Een kaartje met een voorbeeld van het blad en de naam eronder.</summary>
    public static Border BladKaart(string naam, bool gekozen)
    {
        // The card's Tag holds the sheet name, which Markeer uses to find the chosen card.
        var stapel = new StackPanel { Spacing = 4 };
        stapel.Children.Add(Voorbeeld(naam, 90, 127));
        stapel.Children.Add(new TextBlock
        {
            Text = System.IO.Path.GetFileNameWithoutExtension(naam), FontSize = 11, TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var kaart = new Border
        {
            Child = stapel, Tag = naam, Width = 110, Margin = new Thickness(4), Padding = new Thickness(6),
            CornerRadius = Stijl.HoekKlein, BorderThickness = new Thickness(2), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        Kleur(kaart, gekozen);
        return kaart;
    }

    /// <summary>Licht het kaartje van het gekozen blad op, de andere niet.</summary>
    public static void Markeer(Panel raster, string gekozen)
    {
        // Only Border children with a string Tag are touched; any other child is left alone.
        foreach (var c in raster.Children)
            if (c is Border b && b.Tag is string naam) Kleur(b, naam == gekozen);
    }

    private static void Kleur(Border kaart, bool gekozen)
    {
        kaart.BorderBrush = gekozen ? Stijl.Actief : Brushes.Transparent;
        kaart.Background = gekozen ? Stijl.ActiefBg : Stijl.KaartBg;
    }

    /// <summary>Het blad in het klein; het beeld komt erin zodra Voorbeeldblad het getekend heeft.</summary>
    private static Control Voorbeeld(string naam, double breedte, double hoogte)
    {
        // The image starts empty inside a white box, so the box shows at once while the preview
        // loads.
        var beeld = new Image { Stretch = Stretch.Uniform };
        var vak = new Border
        {
            Child = beeld, Width = breedte, Height = hoogte, Background = Brushes.White,
            BorderThickness = new Thickness(1), BorderBrush = Stijl.VakjeRand, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The preview is rendered at twice the box width in pixels (46 wide gives 92) and is not
        // awaited, so building the row does not wait for drawing.
        _ = LaadBeeld(beeld, naam, (int)(breedte * 2));
        return vak;
    }

    private static async Task LaadBeeld(Image beeld, string naam, int breedtePx)
    {
        // A sheet missing from the library leaves the box blank; a null from Voorbeeldblad.Maak
        // does the same.
        if (!Bibliotheek.Bestaat(naam)) return;
        var b = await Voorbeeldblad.Maak(Bibliotheek.VolledigPad(naam), breedtePx);
        if (b != null) beeld.Source = b;
    }
}
