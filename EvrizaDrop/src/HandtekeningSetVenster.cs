/*
 * Lets the user manage signature sets in a window: a list of sets on the left and, on the right,
 * the name and ordered placements of the selected set. The shared HandtekeningOpslag is read or
 * passed in once, and all edits change its Sets list in place. The list shows only set names, and
 * ToonSet maps the selected index back into Sets, so the list order must match Sets order. Most
 * changes stay in memory until the window closes, when Bewaar commits a pending name, drops empty
 * sets and writes the store. MaakVoorbeeld and GebruikDezeSet save at once, and NeemNaam saves the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evriza.Drop;

/// <summary>
/// Beheer van de handtekening-sets: een lijst met per set een naam en een
/// stapel regels. Elke regel zegt welke handtekening waar op de pagina komt,
/// welke pagina’s daarbij horen, en hoe groot.
/// </summary>
public sealed class HandtekeningSetVenster : Window
{
    /// <summary>
    /// Add button for a placement; VulRegels re-enables it on every refresh according to Pro status
    /// and whether the current set is still empty.
    /// </summary>
    private readonly Button _toe = new() { Content = Taal.T("+ Add Signature"), HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Store whose Sets list is edited directly by every action in this window.
    /// </summary>
    private readonly HandtekeningOpslag _opslag;
    /// <summary>
    /// Items are set names, not set objects; unique names let SelectedItem pick a set by name.
    /// </summary>
    private readonly ListBox _setLijst = new();
    private Button? _nieuwKnop;
    private Button? _kopieKnop;
    private Control? _setsPro;
    /// <summary>
    /// The management view is built once and reused, so its event handlers are attached only once.
    /// </summary>
    private Border? _beheer;
    /// <summary>
    /// Banner shown above a set's details when the free version does not apply that set.
    /// </summary>
    private readonly Border _nietMee = new() { IsVisible = false };
    private readonly TextBox _naam = new();
    private readonly StackPanel _regels = new() { Spacing = 6 };
    private readonly ContentControl _inhoud = new();
    /// <summary>
    /// Set being edited, taken from the list selection in ToonSet; null when nothing is selected.
    /// </summary>
    private HandtekeningSet? _huidig;
    /// <summary>
    /// Set while code writes _naam.Text, so NeemNaamOver does not treat that text as a user rename.
    /// </summary>
    private bool _bezigMetVullen;
    private readonly Instellingen _inst;

    /// <summary>
    /// A null store or null settings are read fresh, so the window also works without a caller's
    /// copies.
    /// </summary>
    public HandtekeningSetVenster(HandtekeningOpslag? opslag, Instellingen? inst)
    {
        _opslag = opslag ?? HandtekeningOpslag.Lees();
        _inst = inst ?? Instellingen.Lees();
        Title = Taal.T("Signature Sets"); Width = 910; Height = 660;
        MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Content must be built before either view is shown, because both views put themselves
        // into _inhoud.
        Content = Bouw();
        // With no sets the user first sees the explanation; otherwise the management view opens
        // with the top set selected.
        if (_opslag.Sets.Count == 0) ToonUitleg();
        else { ToonBeheer(); VulSetLijst(); if (_opslag.Sets.Count > 0) _setLijst.SelectedIndex = 0; }
    }

    private Control Bouw()
    {
        var kop = new TextBlock { Text = Taal.T("Signature Sets"), FontSize = 24, FontWeight = FontWeight.SemiBold };

        // De link naar de uitleg
        var open = new Button
        {
            Content = Taal.T("Explanation and sample set"),
            Background = null,
            BorderThickness = new Thickness(0),
            Foreground = Stijl.Link,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        open.Click += (_, _) => ToonUitleg();

        var sluiten = new Button { Content = Taal.T("Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        sluiten.Click += (_, _) => Close();
        // Closing always runs Bewaar, so closing by the Close button, Escape (IsCancel) or the
        // title bar all persist the same way.
        Closing += (_, _) => Bewaar();

        var koprij = new StackPanel { Spacing = 2, Margin = new Thickness(22, 18, 22, 10) };
        koprij.Children.Add(kop);
        koprij.Children.Add(open);
        var basis = new DockPanel();
        DockPanel.SetDock(koprij, Dock.Top);
        DockPanel.SetDock(sluiten, Dock.Bottom);
        sluiten.Margin = new Thickness(22, 10, 22, 18);
        basis.Children.Add(koprij);
        basis.Children.Add(sluiten);
        _inhoud.Margin = new Thickness(22, 0, 22, 0);
        // _inhoud is added last so the DockPanel gives it the space left between header and Close
        // button.
        basis.Children.Add(_inhoud);
        return basis;
    }

    /// <summary>Het scherm zonder sets: de uitleg en een knop voor een voorbeeldset.</summary>
    private void ToonUitleg()
    {
        var stack = new StackPanel { Spacing = 14, Margin = new Thickness(18) };
        stack.Children.Add(new TextBlock { Text = Taal.T("What is a signature set?"), FontSize = 20, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = Taal.T("A set describes which signatures go on a document and where: for example, initials at the bottom right of every page and your signature on the last one. You create the set once and then choose it when you drag."),
        });

        var regels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Margin = new Thickness(0, 10, 0, 0) };
        regels.Children.Add(Velletje(rechts: false, Taal.T("Page 1"), Taal.T("initials bottom right")));
        regels.Children.Add(Schets.Pijl());
        regels.Children.Add(Velletje(rechts: false, Taal.T("Page 2 onward"), Taal.T("initials bottom right")));
        regels.Children.Add(Schets.Pijl());
        regels.Children.Add(Velletje(rechts: true, Taal.T("Last page"), Taal.T("initials and signature")));
        stack.Children.Add(regels);

        var knoppen = new StackPanel { Spacing = 8, Width = 230, Margin = new Thickness(0, 14, 0, 0) };
        var maak = new Button { Content = Taal.T("Create the Sample Set"), HorizontalAlignment = HorizontalAlignment.Stretch };
        maak.Click += async (_, _) => await MaakVoorbeeld();
        var anders = new Button { Content = Taal.T("Create Your Own Set"), HorizontalAlignment = HorizontalAlignment.Stretch };
        anders.Click += (_, _) => { ToonBeheer(); VulSetLijst(); NieuweSet(); };
        knoppen.Children.Add(maak);
        knoppen.Children.Add(anders);
        var knoprij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };
        knoprij.Children.Add(knoppen);
        knoprij.Children.Add(new TextBlock
        {
            Text = Taal.T("Sets up a working sample with initials on every page and a signature on the last — using your own signature if you already have one."),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 380, Opacity = 0.85, VerticalAlignment = VerticalAlignment.Center,
        });
        stack.Children.Add(knoprij);

        _inhoud.Content = new Border
        {
            Child = new ScrollViewer { Content = stack }, BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader, CornerRadius = new CornerRadius(8),
        };
    }

    private static Control Velletje(bool rechts, string titel, string tekst)
    {
        var v = new StackPanel { Spacing = 6, Width = 120 };
        v.Children.Add(Schets.Velletje(rechts));
        v.Children.Add(new TextBlock { Text = titel, FontWeight = FontWeight.SemiBold, FontSize = 12 });
        v.Children.Add(new TextBlock { Text = tekst, Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap });
        return v;
    }

    /// <summary>
    /// Richt een voorbeeldset in: een kleine handtekening rechtsonder op elke
    /// pagina en een grotere op de laatste pagina. Staat er nog geen
    /// handtekening in de bibliotheek, dan wordt daar eerst om gevraagd.
    /// </summary>
    private async Task MaakVoorbeeld()
    {
        // The same limit check as NieuweSet; without room for another set the user is only asked
        // to upgrade.
        if (!Functies.NogEenHtkSet(_opslag.Sets))
        {
            await Functies.VraagPro(this, Taal.T("A second signature set"));
            return;
        }

        var bestaand = Handtekeningbieb.Alles();
        if (bestaand.Count == 0)
        {
            // With an empty library the user is asked to pick or create a signature first, and the
            // library is read again afterwards.
            var kies = new HandtekeningKiezen(_opslag, false);
            await kies.ShowDialog(this);
            bestaand = Handtekeningbieb.Alles();
            if (bestaand.Count == 0)
            {
                await Melding.Toon(this, Taal.T("No Signature Yet"), Taal.T("Add a signature first; a set without a signature does nothing."));
                return;
            }
        }

        // The first library entry is used for both placements.
        var bestand = bestaand[0];
        var set = new HandtekeningSet { Naam = VrijeNaam(Taal.T("Sample")) };
        // Positions are used as percentages: Plek reads Links 78 and Boven 88 as right and bottom,
        // so this is described as "bottom right" and goes on every page.
        set.Plaatsingen.Add(new Plaatsing
        {
            Bestand = bestand, Optie = PaginaOptie.Alle,
            Links = 78, Boven = 88, Grootte = 8,
        });
        // Links 58 falls in the 33–60 middle band and Boven 74 is above 60, so Plek calls this
        // "bottom"; size 28 versus 8 makes the last-page signature larger.
        set.Plaatsingen.Add(new Plaatsing
        {
            Bestand = bestand, Optie = PaginaOptie.Laatste,
            Links = 58, Boven = 74, Grootte = 28,
        });
        _opslag.Sets.Add(set);
        // Saved immediately, unlike most edits here, which wait for Bewaar on close.
        _opslag.Bewaar();
        Telemetrie.Tel("sets_edited");
        ToonBeheer();
        VulSetLijst();
        // Selecting by name works because VrijeNaam gave the set a name no other set has.
        _setLijst.SelectedItem = set.Naam;
    }

    private void ToonBeheer()
    {
        // The cached view keeps its controls and handlers; rebuilding would attach click handlers
        // to _toe and _setLijst again.
        if (_beheer != null) { _inhoud.Content = _beheer; return; }
        // Linkerkant: de lijst met sets en de knoppen eronder
        var links = new DockPanel { Width = 240 };

        var stapel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        _nieuwKnop = new Button { Content = Taal.T("+ New Set"), HorizontalAlignment = HorizontalAlignment.Stretch };
        _nieuwKnop.Click += (_, _) => NieuweSet();

        // Hernoemen, kopiëren en verwijderen naast elkaar, met omlopende regels.
        var rijtje = new WrapPanel { Orientation = Orientation.Horizontal };
        var hernoem = new Button { Content = Taal.T("Rename") };
        hernoem.Click += async (_, _) => await Hernoem();
        var kopie = _kopieKnop = new Button { Content = Taal.T("Duplicate") };
        kopie.Click += (_, _) => Kopieer();
        var weg = new Button { Content = Taal.T("Delete") };
        weg.Click += async (_, _) => await Verwijder();
        foreach (var k in new[] { hernoem, kopie, weg })
        {
            k.Margin = new Thickness(0, 0, 6, 6);
            rijtje.Children.Add(k);
        }
        stapel.Children.Add(_nieuwKnop);
        stapel.Children.Add(rijtje);
        _setsPro = Functies.ProKenmerk(Taal.T("A second signature set"));
        stapel.Children.Add(_setsPro);
        DockPanel.SetDock(stapel, Dock.Bottom);
        links.Children.Add(stapel);

        // Een set die de gratis versie niet toepast krijgt “(Pro)” achter de
        // naam en staat lichter in de lijst.
        _setLijst.ItemTemplate = new FuncDataTemplate<string>((naam, _) =>
        {
            // The template only receives the name, so the set is looked up again; a name not found
            // is shown as applied.
            var set = _opslag.ZoekSet(naam);
            bool telt = set == null || Functies.HtkSetTelt(set, _opslag.Sets);
            return new TextBlock
            {
                Text = telt ? naam : Taal.F("{0}  (Pro)", naam),
                Opacity = telt ? 1 : 0.5,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
        });
        // Every selection change, including those caused by refilling the list, reloads the
        // right-hand side through ToonSet.
        _setLijst.SelectionChanged += (_, _) => ToonSet();
        links.Children.Add(_setLijst);

        // Rechterkant: de gegevens van de gekozen set
        var rechts = new StackPanel { Spacing = 10, Margin = new Thickness(16, 0, 0, 0) };

        var gebruik = new Button { Content = Taal.T("Use This Set"), Margin = new Thickness(0, 8, 0, 0) };
        gebruik.Click += (_, _) => GebruikDezeSet();
        var nietMee = new StackPanel();
        nietMee.Children.Add(Functies.KopMetPro(new TextBlock
        {
            Text = Taal.T("This set isn't used in the free version"), FontWeight = FontWeight.SemiBold,
        }, Taal.T("A second signature set")));
        nietMee.Children.Add(new TextBlock
        {
            FontSize = 12,
            Opacity = 0.8,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Text = Taal.T("The free version works with one signature set: the top one in the list, and within it the top signature. Your other sets are kept and work again with Pro."),
        });
        nietMee.Children.Add(gebruik);
        _nietMee.Child = nietMee;
        _nietMee.Background = Stijl.ActiefBg;
        _nietMee.CornerRadius = new CornerRadius(8);
        _nietMee.Padding = new Thickness(12, 10, 12, 12);
        rechts.Children.Add(_nietMee);

        rechts.Children.Add(new TextBlock { Text = Taal.T("Name"), FontWeight = FontWeight.SemiBold });
        // The typed name is taken over when the field loses focus, not on every keystroke.
        _naam.LostFocus += (_, _) => NeemNaamOver();
        rechts.Children.Add(_naam);

        rechts.Children.Add(new TextBlock
        {
            Text = Taal.T("What happens in this set (top to bottom)"), FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 8, 0, 0),
        });
        rechts.Children.Add(_regels);

        // _toe is a field, so this handler is attached once along with the cached view.
        _toe.Click += async (_, _) => await VoegToe();
        var toeRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        toeRij.Children.Add(_toe);
        toeRij.Children.Add(Functies.ProKenmerk(Taal.T("A second signature in the set")));
        rechts.Children.Add(toeRij);

        var deel = new DockPanel();
        DockPanel.SetDock(links, Dock.Left);
        deel.Children.Add(links);
        deel.Children.Add(new ScrollViewer
        {
            Content = rechts,
            AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });

        var basis = new StackPanel { Spacing = 10, Margin = new Thickness(16) };
        basis.Children.Add(new TextBlock { Text = Taal.T("Manage Signature Sets"), FontSize = 17, FontWeight = FontWeight.SemiBold });
        basis.Children.Add(deel);
        _inhoud.Content = _beheer = new Border
        {
            Child = basis, BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader, CornerRadius = new CornerRadius(8),
        };
    }

    private void VulSetLijst()
    {
        // Kept so the same set stays selected after ItemsSource is replaced with a fresh list of
        // names.
        var vorige = _setLijst.SelectedItem;
        var namen = new List<string>();
        // Names are collected in Sets order, which ToonSet depends on when it indexes Sets with
        // SelectedIndex.
        foreach (var s in _opslag.Sets) namen.Add(s.Naam);
        _setLijst.ItemsSource = namen;
        if (vorige != null && namen.Contains(vorige.ToString()!)) _setLijst.SelectedItem = vorige;
        else if (namen.Count > 0 && _setLijst.SelectedIndex < 0) _setLijst.SelectedIndex = 0;
        if (_nieuwKnop != null) _nieuwKnop.IsEnabled = Functies.NogEenHtkSet(_opslag.Sets);
        if (_kopieKnop != null) _kopieKnop.IsEnabled = Functies.Pro;
        // The Pro hint for extra sets only shows in the free version and once at least one set
        // exists.
        if (_setsPro != null) _setsPro.IsVisible = !Functies.Pro && _opslag.Sets.Count > 0;
    }

    /// <summary>Zet de gekozen set bovenaan de lijst; de bovenste is de enige die de gratis versie gebruikt.</summary>
    private void GebruikDezeSet()
    {
        // Moving the set to index 0 makes it the one the free version applies.
        if (_huidig == null) return;
        _opslag.Sets.Remove(_huidig);
        _opslag.Sets.Insert(0, _huidig);
        _opslag.Bewaar();
        VulSetLijst();
        // The restored selection may already be index 0 and raise no change, so ToonSet is called
        // directly to refresh the banner.
        _setLijst.SelectedIndex = 0;
        ToonSet();
    }

    private async Task Hernoem()
    {
        if (_huidig == null) return;
        var v = new TekstVraag(Taal.T("Rename Set"), Taal.T("New name:"), _huidig.Naam);
        await v.ShowDialog(this);
        // A null result means the dialog was cancelled, so the name stays as it is.
        if (v.Resultaat == null) return;
        NeemNaam(v.Resultaat);
    }

    // De naam overnemen zodra het veld de focus verliest, behalve terwijl het
    // veld zelf wordt gevuld.
    private void NeemNaamOver()
    {
        // Also called from Bewaar on close, so a name typed but never committed by a focus change
        // is still kept.
        if (_huidig == null || _bezigMetVullen) return;
        NeemNaam(_naam.Text ?? "");
    }

    private void NeemNaam(string nieuwe)
    {
        if (_huidig == null) return;
        // An empty result after Naamveilig, or the current name, puts the stored name back in the
        // field and changes nothing.
        nieuwe = BriefpapierSet.Naamveilig(nieuwe ?? "");
        if (nieuwe.Length == 0 || nieuwe == _huidig.Naam)
        {
            _bezigMetVullen = true;
            _naam.Text = _huidig.Naam;
            _bezigMetVullen = false;
            return;
        }
        var bestaat = _opslag.ZoekSet(nieuwe);
        // A clash with another set gets a number from VrijeNaam, for example "Sample" becomes
        // "Sample 2", so names stay unique.
        if (bestaat != null && !ReferenceEquals(bestaat, _huidig)) nieuwe = VrijeNaam(nieuwe);

        // De gekozen set blijft gekozen onder zijn nieuwe naam.
        if (_inst.GekozenHandtekeningSet == _huidig.Naam) { _inst.GekozenHandtekeningSet = nieuwe; _inst.Bewaar(); }
        // The name changes before the list is refilled, so the previous selection is no longer
        // found and the new name is selected explicitly.
        _huidig.Naam = nieuwe;
        // The flag keeps this text update from being read back as a rename by NeemNaamOver.
        _bezigMetVullen = true;
        _naam.Text = nieuwe;
        _bezigMetVullen = false;
        VulSetLijst();
        _setLijst.SelectedItem = nieuwe;
    }

    private void Kopieer()
    {
        if (_huidig == null) return;
        // Duplicating is only for Pro users; others are asked to upgrade without waiting for the
        // dialog.
        if (!Functies.Pro)
        {
            _ = Functies.VraagPro(this, Taal.T("A second signature set"));
            return;
        }
        var kopie = _huidig.Kopie();
        // A copy of "Sample" becomes "Sample copy", or "Sample copy 2" if that name is already
        // taken.
        kopie.Naam = VrijeNaam(Taal.F("{0} copy", _huidig.Naam));
        _opslag.Sets.Add(kopie);
        VulSetLijst();
        _setLijst.SelectedItem = kopie.Naam;
    }

    private async Task Verwijder()
    {
        if (_huidig == null) return;
        // Nothing is removed unless the user confirms.
        if (!await Melding.Vraag(this, Taal.T("Delete Set"),
            Taal.F("The set “{0}” will be deleted. The signatures themselves stay in the library.\n\nContinue?", _huidig.Naam))) return;
        // Only the set is removed; the library files it refers to are not touched, and the store
        // is written on close.
        _opslag.Sets.Remove(_huidig);
        // Cleared before refilling so no action can act on the removed set; ToonSet then takes the
        // new selection.
        _huidig = null;
        VulSetLijst();
        ToonSet();
    }

    private async Task VoegToe()
    {
        if (_huidig == null) return;
        // Without Pro a set may hold only one placement, so adding is allowed only while the set
        // is empty.
        if (!Functies.Pro && _huidig.Plaatsingen.Count > 0)
        {
            await Functies.VraagPro(this, Taal.T("A second signature in the set"));
            return;
        }
        // A null placement opens the dialog for a new placement; a null result means it was
        // cancelled.
        var venster = new PlaatsingVenster(_opslag, null, _inst);
        await venster.ShowDialog(this);
        if (venster.Resultaat == null) return;
        _huidig.Plaatsingen.Add(venster.Resultaat);
        VulRegels();
    }

    /// <summary>
    /// The index comes from the row that was clicked; VulRegels rebuilds all rows after each
    /// change, so indices match the list.
    /// </summary>
    private async Task Bewerk(int i)
    {
        if (_huidig == null || i < 0 || i >= _huidig.Plaatsingen.Count) return;
        var venster = new PlaatsingVenster(_opslag, _huidig.Plaatsingen[i], _inst);
        await venster.ShowDialog(this);
        if (venster.Resultaat == null) return;
        // The edited placement replaces the old one at the same position, keeping the
        // top-to-bottom order.
        _huidig.Plaatsingen[i] = venster.Resultaat;
        VulRegels();
    }

    private void Weg(int i)
    {
        if (_huidig == null || i < 0 || i >= _huidig.Plaatsingen.Count) return;
        _huidig.Plaatsingen.RemoveAt(i);
        VulRegels();
    }

    /// <summary>
    /// Richting is -1 or +1; moving the first row up (doel -1) or the last row down does nothing.
    /// </summary>
    private void Verschuif(int i, int richting)
    {
        if (_huidig == null || i < 0 || i >= _huidig.Plaatsingen.Count) return;
        int doel = i + richting;
        if (doel < 0 || doel >= _huidig.Plaatsingen.Count) return;
        // A swap with the neighbour moves only these two placements and leaves the others in
        // place.
        var item = _huidig.Plaatsingen[i];
        _huidig.Plaatsingen[i] = _huidig.Plaatsingen[doel];
        _huidig.Plaatsingen[doel] = item;
        VulRegels();
    }

    private void Bewaar()
    {
        NeemNaamOver();
        // Sets zonder één regel zijn niets: ze weggooien houdt de lijst schoon.
        for (int i = _opslag.Sets.Count - 1; i >= 0; i--)
            if (_opslag.Sets[i].Plaatsingen.Count == 0) _opslag.Sets.RemoveAt(i);
        _opslag.Bewaar();
        Telemetrie.Tel("sets_edited");
    }

    private void ToonSet()
    {
        int i = _setLijst.SelectedIndex;
        // SelectedIndex is read as a position in Sets, which holds because VulSetLijst lists names
        // in the same order.
        _huidig = i >= 0 && i < _opslag.Sets.Count ? _opslag.Sets[i] : null;
        // The banner appears only for a selected set that the free version does not apply.
        _nietMee.IsVisible = _huidig != null && !Functies.HtkSetTelt(_huidig, _opslag.Sets);
        // The name is filled under the flag so this load is not taken for a rename.
        _bezigMetVullen = true;
        _naam.Text = _huidig == null ? "" : _huidig.Naam;
        _naam.IsEnabled = _huidig != null;
        _bezigMetVullen = false;
        VulRegels();
    }

    private void VulRegels()
    {
        _regels.Children.Clear();
        // The Add button stays enabled with Pro, with no set, or for an empty set; otherwise a
        // free set with a placement already in it is locked.
        _toe.IsEnabled = Functies.Pro || _huidig == null || _huidig.Plaatsingen.Count == 0;
        if (_huidig == null) return;
        if (_huidig.Plaatsingen.Count == 0)
        {
            _regels.Children.Add(new TextBlock
            {
                Text = Taal.T("This set doesn't do anything yet. Add a signature."),
                FontSize = 12,
                Opacity = 0.6,
            });
            return;
        }
        for (int i = 0; i < _huidig.Plaatsingen.Count; i++) _regels.Children.Add(Regel(i, _huidig.Plaatsingen[i]));
    }

    private Control Regel(int i, Plaatsing p)
    {
        // Zonder Pro is alleen de eerste plaatsing van een set die telt vrij;
        // elke andere vraagt om Pro, ook een die al in de set staat.
        bool vast = !Functies.Pro && (i > 0 || !Functies.HtkSetTelt(_huidig, _opslag.Sets));

        var tekst = new TextBlock
        {
            FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            Text = System.IO.Path.GetFileNameWithoutExtension(p.Bestand) + "   ·   "
                 + Plek(p) + "   ·   " + BriefpapierSet.OptieNaam(p.Optie)
                 + (Handtekeningbieb.Bestaat(p.Bestand) ? "" : Taal.T("   ⚠ not in the library")),
        };
        var tweede = new TextBlock
        {
            Text = Taal.F("size: {0}% of the page width", p.Grootte), FontSize = 12,
            Opacity = 0.7,
        };
        var midden = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        midden.Children.Add(tekst);
        midden.Children.Add(tweede);

        var knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Die zonder Pro mag worden ingezien, niet ingericht
        var bew = new Button { Content = Taal.T("Edit"), IsEnabled = !vast };
        // The handler uses this row's index i.
        bew.Click += async (_, _) => await Bewerk(i);
        if (vast)
        {
            var slot = Functies.ProKenmerk(Taal.T("A second signature in the set"));
            slot.Margin = new Thickness(0, 0, 6, 0);
            knoppen.Children.Add(slot);
            midden.Opacity = 0.45;
        }
        knoppen.Children.Add(bew);
        knoppen.Children.Add(Knopje("▲", Taal.T("Move up"), () => Verschuif(i, -1)));
        knoppen.Children.Add(Knopje("▼", Taal.T("Move down"), () => Verschuif(i, 1)));
        knoppen.Children.Add(Knopje("×", Taal.T("Remove from the set"), () => Weg(i)));

        var rij = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The first grid column holds the signature preview, the middle column the description and
        // the last the buttons.
        var beeld = Handtekeningbeeld.Vakje(p.Bestand, 66, 40);
        beeld.Margin = new Thickness(0, 0, 12, 0);
        if (vast) beeld.Opacity = 0.45;
        rij.Children.Add(beeld);
        Grid.SetColumn(midden, 1);
        rij.Children.Add(midden);
        Grid.SetColumn(knoppen, 2);
        rij.Children.Add(knoppen);

        return new Border
        {
            Child = rij, Background = Stijl.RegelBg, BorderThickness = new Thickness(1),
            BorderBrush = Stijl.RegelRand, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 8, 8),
        };
    }

    // De plek van een plaatsing op de pagina, in gewone woorden
    public static string Plek(Plaatsing p)
    {
        // Below 33 counts as left/top, above 60 as right/bottom, and 33 to 60 inclusive as middle;
        // for example Links 50 and Boven 90 gives "bottom".
        string h = p.Links < 33 ? "links" : p.Links > 60 ? "rechts" : "midden";
        string v = p.Boven < 33 ? "boven" : p.Boven > 60 ? "onder" : "midden";
        if (h == "midden" && v == "midden") return Taal.T("center");
        if (h == "midden") return v == "boven" ? Taal.T("top") : Taal.T("bottom");
        if (v == "midden") return h == "links" ? Taal.T("left") : Taal.T("right");
        if (v == "boven") return h == "links" ? Taal.T("top left") : Taal.T("top right");
        return h == "links" ? Taal.T("bottom left") : Taal.T("bottom right");
    }

    /// <summary>
    /// Small fixed-width button for the row actions, with its meaning given in the tooltip.
    /// </summary>
    private static Button Knopje(string tekst, string tip, System.Action doe)
    {
        var k = new Button { Content = tekst, Width = 30, Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(k, tip);
        k.Click += (_, _) => doe();
        return k;
    }

    private string VrijeNaam(string basis)
    {
        // An empty or blank base falls back to the translated "New set".
        string n = (basis ?? "").Trim(); if (n.Length == 0) n = Taal.T("New set");
        string kandidaat = n; int teller = 2;
        while (_opslag.ZoekSet(kandidaat) != null) kandidaat = n + " " + (teller++);
        return kandidaat;
    }

    private void NieuweSet()
    {
        // The same limit as the sample set; without room the user is asked to upgrade.
        if (!Functies.NogEenHtkSet(_opslag.Sets))
        {
            _ = Functies.VraagPro(this, Taal.T("A second signature set"));
            return;
        }
        // In de gratis versie vervangt de nieuwe set de voorbeeldset, met een melding.
        if (Functies.MaakPlaatsHtk(_opslag.Sets))
            _ = Melding.Toon(this, Taal.T("Replacing the Sample Set"), Taal.T("The free version has one signature set. The new set replaces the sample set."));
        var set = new HandtekeningSet { Naam = VrijeNaam(Taal.T("New set")) };
        // The new set is empty and stays in memory; unless it gets a placement, Bewaar removes it
        // on close.
        _opslag.Sets.Add(set);
        VulSetLijst();
        _setLijst.SelectedItem = set.Naam;
    }
}
