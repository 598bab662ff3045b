/*
 * Gathers the three ways of placing a signature (fixed sets, auto-sign rules and tags) as
 * clickable cards, above a grid of the user's stored signature images and a row of buttons to add,
 * create, remove or use a signature and to prepare a sample document. The window keeps three
 * pieces of state: the signature store read via HandtekeningOpslag.Lees, the selected signature
 * name, and optional settings. After each child dialog closes, the store is read again and
 * VulMijne redraws the card status lines and the image grid, so changes made in those dialogs show
 * up at once. The first time a card is opened with nothing yet configured, an intro dialog appears
 * instead, and a settings flag is saved so this only happens once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evriza.Drop;

/// <summary>
/// Het centrale beheerpunt voor handtekeningen: drie kaarten, één per manier om een
/// handtekening te zetten, en hun handtekeningenbieb bij elkaar.
/// </summary>
public sealed class HandtekeningVenster : Window
{
    /// <summary>
    /// Holds one thumbnail card per library signature; VulMijne switches ItemWidth to NaN when the
    /// library is empty, so the hint text can use the full width.
    /// </summary>
    private readonly WrapPanel _mijne = new() { ItemWidth = 150 };
    /// <summary>
    /// Status lines, one per card; Kaart places and styles them, and WerkStandBij sets their text.
    /// </summary>
    private readonly TextBlock _standSet = new();
    private readonly TextBlock _standAuto = new();
    private readonly TextBlock _standTag = new();
    /// <summary>
    /// Enabled only while a signature is selected; VulMijne and Kies both apply this rule.
    /// </summary>
    private readonly Button _verwijder = new() { Content = Taal.T("Remove"), IsEnabled = false };
    /// <summary>
    /// Shown only for a selected signature that Functies.HandtekeningTelt reports as not counting.
    /// </summary>
    private readonly Button _gebruik = new() { Content = Taal.T("Use This Signature"), IsVisible = false };
    /// <summary>
    /// Name of the selected signature, with the empty string meaning no selection; it is never
    /// null, so the Length checks elsewhere are enough.
    /// </summary>
    private string _gekozen = "";
    /// <summary>
    /// Replaced by a fresh HandtekeningOpslag.Lees after every dialog and before a removal, so the
    /// window keeps working with what is stored rather than an old copy.
    /// </summary>
    private HandtekeningOpslag _opslag;
    /// <summary>
    /// May be null; the intro-first behaviour is then skipped, and the set card reports that no set
    /// is active.
    /// </summary>
    private readonly Instellingen? _inst;

    public HandtekeningVenster(Instellingen? b)
    {
        _inst = b;
        _opslag = HandtekeningOpslag.Lees();

        Title = Taal.T("Signatures");
        Width = 900; Height = 640;
        MinWidth = 720; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Content has to be built before VulMijne runs, because VulMijne fills _mijne and the
        // status blocks that Bouw places in the window.
        Content = Bouw();
        VulMijne();
    }

    /// <summary>
    /// Drie even brede kaarten, één per manier, daaronder de bieb en onderaan de knoppen.
    /// </summary>
    private Control Bouw()
    {
        var inhoud = new StackPanel { Margin = new Thickness(22), Spacing = 4 };
        inhoud.Children.Add(new TextBlock { Text = Taal.T("Signatures"), FontSize = 26, FontWeight = FontWeight.SemiBold });
        inhoud.Children.Add(new TextBlock { Text = Taal.T("What would you like to do?"), Opacity = 0.75 });

        // Three star columns give the cards equal widths; Kaart also uses the column index to work
        // out each card's outer margins.
        var drie = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Margin = new Thickness(0, 14, 0, 0) };
        Kaart(drie, 0, Schets.VasteSet, Taal.T("Fixed Signature Sets"),
            Taal.T("Put initials or a signature in a fixed position in a PDF. Ready to use straight from the drop boxes."),
            async () => await OpenSets(), async () => await Laatzien(Proefsoort.VasteSet), _standSet);
        // The extra final argument adds a Functies.ProKenmerk badge under the heading; the
        // fixed-set card passes none, so it gets no badge.
        Kaart(drie, 1, Schets.AutoTekenen, Taal.T("Auto-sign"),
            Taal.T("Let the signature place itself where a specific text appears — for example, your name below the sign-off."),
            async () => await OpenAuto(), async () => await Laatzien(Proefsoort.Automatisch), _standAuto,
            Taal.T("Auto-sign"));
        Kaart(drie, 2, Schets.Tag, Taal.T("Signature Tags"),
            Taal.T("Mainly for initials: put a code in the document itself where initials or a signature should go, for example >#>initials-8% in the footer. You decide the position, page by page."),
            async () => await OpenTags(), async () => await Laatzien(Proefsoort.Tag), _standTag,
            Taal.T("Signature tags"));
        inhoud.Children.Add(drie);

        var koptekst = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            Margin = new Thickness(0, 20, 0, 6) };
        koptekst.Children.Add(new TextBlock
        {
            Text = Taal.T("Your Signatures"), FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Writes the selected name as the file of the first placement of the first set, then saves
        // and redraws. Nothing happens without a selection or when Functies.GratisHandtekening
        // returns an empty string.
        _gebruik.Click += (_, _) =>
        {
            if (_gekozen.Length == 0 || Functies.GratisHandtekening(_opslag).Length == 0) return;
            _opslag.Sets[0].Plaatsingen[0].Bestand = _gekozen;
            _opslag.Bewaar();
            VulMijne();
        };
        koptekst.Children.Add(_gebruik);

        // A fixed height of 170 with horizontal scrolling disabled makes the wrap panel break into
        // rows, which then scroll vertically.
        var rooster = new Border
        {
            BorderThickness = new Thickness(1), BorderBrush = Stijl.Kader, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new ScrollViewer { Content = _mijne, Height = 170, AllowAutoHide = false,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        };
        inhoud.Children.Add(koptekst);
        inhoud.Children.Add(rooster);

        var toevoegen = new Button { Content = Taal.T("Add Image") };
        toevoegen.Click += async (_, _) =>
        {
            // VoegToe returns how many images were added; the grid is redrawn only when that
            // number is above zero.
            if (await HandtekeningKiezen.VoegToe(this, _opslag) > 0) VulMijne();
        };
        var maken = new Button { Content = Taal.T("Create Transparent Signature") };
        maken.Click += async (_, _) =>
        {
            string? naam = await HandtekeningKiezen.Maken(this, _opslag);
            // The new signature is selected before the redraw, so VulMijne keeps it selected as
            // long as the library lists its name.
            if (naam != null) { _gekozen = naam; VulMijne(); }
        };
        var voorbeeld = new Button { Content = Taal.T("Prepare Sample Document") };
        ToolTip.SetTip(voorbeeld, Taal.T("Prepares a PDF that shows letterhead, set, rule and tags working all at once"));
        voorbeeld.Click += async (_, _) =>
        {
            // Zonder map voor uitvoerbestanden mag Evriza het document niet plaatsen: kies
            // die eerst (alleen in Save-modus). Wie liever zelf kiest waar het document komt,
            // annuleert bij de map en krijgt geen document.
            if (Distributie.Sandbox && string.IsNullOrEmpty(Uitvoermap.Pad) && !await Uitvoermap.Zorg(this, _inst, null)) return;
            // The store is read fresh from disk for the sample; an empty returned path means it
            // failed, which is handled after the redraw.
            string pad = Proefdocument.ZetKlaar(Proefdocument.Doelmap(), HandtekeningOpslag.Lees(), _inst);
            // Er kunnen een set en een regel zijn bijgekomen.
            _opslag = HandtekeningOpslag.Lees();
            VulMijne();
            if (pad.Length == 0)
            {
                await Melding.Toon(this, Taal.T("Sample Document"),
                    Taal.T("The sample document could not be created."));
                return;
            }
            await Melding.Toon(this, Taal.T("Sample Document Ready"),
                Distributie.Sandbox
                    ? Taal.F("“{0}” is in the Save folder. Drag it onto one of the three boxes; the document itself explains what you'll see happen. A set, a rule and two tags have been set up for it (anything you already had stays).",
                        Proefdocument.Bestandsnaam)
                    : Taal.F("“{0}” is on your desktop. Drag it onto one of the three boxes; the document itself explains what you'll see happen. A set, a rule and two tags have been set up for it (anything you already had stays).",
                        Proefdocument.Bestandsnaam));
            // Runs only after the awaited message is closed, so the file opens once the user has
            // read where it was placed.
            Uitvoer.OpenBestand(pad);
        };
        ToolTip.SetTip(_verwijder, Taal.T("Click a signature first"));
        _verwijder.Click += async (_, _) =>
        {
            // Removal needs a selection. On success the selection is cleared before the redraw, so
            // no card stays outlined.
            if (_gekozen.Length == 0) return;
            // Eerst de opslag opnieuw lezen, zodat wijzigingen van elders niet verloren gaan.
            _opslag = HandtekeningOpslag.Lees();
            if (await HandtekeningKiezen.Weghalen(this, _opslag, _gekozen))
            {
                _gekozen = "";
                VulMijne();
            }
        };
        // With IsCancel set, the Escape key also triggers this button and closes the window.
        var klaar = new Button { Content = Taal.T("Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right };
        klaar.Click += (_, _) => Close();

        // The three left buttons take Auto columns, and the star column pushes the sample and
        // close buttons to the right edge.
        var knoppen = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
            Margin = new Thickness(22, 0, 22, 18) };
        toevoegen.Margin = new Thickness(0, 0, 8, 0); maken.Margin = new Thickness(0, 0, 8, 0);
        knoppen.Children.Add(toevoegen);
        Grid.SetColumn(maken, 1); knoppen.Children.Add(maken);
        Grid.SetColumn(_verwijder, 2); knoppen.Children.Add(_verwijder);
        voorbeeld.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(voorbeeld, 4); knoppen.Children.Add(voorbeeld);
        Grid.SetColumn(klaar, 5); knoppen.Children.Add(klaar);

        // De knoppen blijven in beeld ook als de inhoud hoger wordt dan het venster —
        // op een kleiner scherm of bij meer handtekeningen dan naast elkaar passen.
        var paneel = new DockPanel();
        // The docked button row must be added before the scroll viewer, because DockPanel gives
        // its last child all the remaining space.
        DockPanel.SetDock(knoppen, Dock.Bottom);
        paneel.Children.Add(knoppen);
        paneel.Children.Add(new ScrollViewer { Content = inhoud });
        return paneel;
    }

    /// <summary>
    /// Builds one card in column kolom of rij. Pressing anywhere on the card runs doe, while the
    /// optional link button runs laatZien. Passing null for laatZien leaves the link out.
    /// </summary>
    private void Kaart(Grid rij, int kolom, Func<Control> tekening, string kop, string tekst, Action doe,
        Action laatZien, TextBlock stand, string? kenmerk = null)
    {
        var inhoud = new StackPanel { Spacing = 10 };

        // Teken links en de bijbehorende woorden er rechts naast — de woorden horen
        // bij de tekening, niet eronder.
        var naast = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        naast.Children.Add(tekening());
        var woorden = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        woorden.Children.Add(new TextBlock { Text = kop, FontSize = 17, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxWidth = 170 });
        if (kenmerk != null) woorden.Children.Add(Functies.ProKenmerk(kenmerk));
        naast.Children.Add(woorden);
        inhoud.Children.Add(naast);
        inhoud.Children.Add(new TextBlock { Text = tekst, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8 });

        // Only the styling is set here; the text keeps coming from WerkStandBij, because the same
        // TextBlock instance stays in the card.
        stand.FontSize = 12;
        stand.Foreground = Stijl.Gedempt;
        inhoud.Children.Add(stand);
        if (laatZien != null)
        {
            var zie = new Button
            {
                Content = Taal.T("▶  See how it works"), Background = null,
                BorderThickness = new Thickness(0), Padding = new Thickness(0),
                Foreground = Stijl.Link, FontSize = 12.5, Cursor = new Cursor(StandardCursorType.Hand)
            };
            zie.Click += (_, _) => laatZien();
            inhoud.Children.Add(zie);
        }
        var kaart = new Border
        {
            Child = inhoud, BorderThickness = new Thickness(1), BorderBrush = Stijl.Kader,
            Background = Stijl.KaartBg,
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14),
            Margin = new Thickness(kolom == 0 ? 0 : 6, 0, kolom == 2 ? 0 : 6, 0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        kaart.PointerPressed += (_, _) => doe();
        Grid.SetColumn(kaart, kolom);
        rij.Children.Add(kaart);
    }

    // De stand per kaart: hoeveel sets, regels en tags er zijn, en wat er aan staat.
    private void WerkStandBij()
    {
        // Counts come straight from the current store, so this must run after _opslag has been
        // read again.
        int sets = _opslag.Sets.Count, aan = _opslag.RegelsAan(), regels = _opslag.Regels.Count, tags = _opslag.Tags.Count;
        // A set counts as active only when the settings have signing switched on and the chosen
        // set name still exists in the store; otherwise the text says no set is active.
        string vaste = _inst is { HandtekeningAan: true } &&
                       _opslag.ZoekSet(_inst.GekozenHandtekeningSet) != null
            ? Taal.F("“{0}” is active", _inst.GekozenHandtekeningSet) : Taal.T("no set active");
        // The count picks the wording: with 3 sets and active set A this gives "3 sets · “A” is
        // active". Rules show active versus total, so 2 rules with 1 on gives "1 of 2 rules
        // active".
        _standSet.Text  = sets switch { 0 => Taal.T("No set yet"), 1 => Taal.F("1 set  ·  {0}", vaste), _ => Taal.F("{0} sets  ·  {1}", sets, vaste) };
        _standAuto.Text = regels switch { 0 => Taal.T("No rule yet"), 1 => Taal.F("{0} of 1 rule active", aan), _ => Taal.F("{0} of {1} rules active", aan, regels) };
        _standTag.Text  = tags switch { 0 => Taal.T("No tag yet"), 1 => Taal.T("1 tag"), _ => Taal.F("{0} tags", tags) };
    }

    /// <summary>Het scherm opnieuw tekenen, ook als er net ergens iets is veranderd.</summary>
    private void VulMijne()
    {
        // Status lines are refreshed first, then the grid is rebuilt from scratch from the library
        // list.
        WerkStandBij();
        _mijne.Children.Clear();
        var namen = Handtekeningbieb.Alles();
        // Zonder handtekeningen krijgt de melding de volle breedte.
        _mijne.ItemWidth = namen.Count == 0 ? double.NaN : 150;
        // Drops a selection whose signature is no longer in the library, for example after it was
        // removed in another dialog.
        if (!namen.Contains(_gekozen))
            _gekozen = "";
        foreach (var naam in namen)
            _mijne.Children.Add(Kaartje(naam));
        if (namen.Count == 0)
            _mijne.Children.Add(new TextBlock
            {
                Text = Taal.T("No signature yet. Add an image, or create one from a photo or with the webcam using “Create Transparent Signature”."),
                Opacity = 0.65, TextWrapping = TextWrapping.Wrap
            });
        // Same rules as in Kies, applied again here because the selection may have just been
        // cleared.
        _verwijder.IsEnabled = _gekozen.Length > 0;
        _gebruik.IsVisible = _gekozen.Length > 0 && !Functies.HandtekeningTelt(_gekozen, _opslag);
    }

    /// <summary>Kies een kaartje: het wordt omrand en “Verwijderen” wordt bereikbaar.</summary>
    private void Kies(string naam)
    {
        _gekozen = naam;
        // Restyles the existing cards in place instead of rebuilding them, so images are not
        // loaded again. Only Borders with a string Tag are thumbnail cards, so the empty-library
        // hint is skipped.
        foreach (var ch in _mijne.Children)
        {
            if (ch is not Border kaart || kaart.Tag is not string n)
                continue;
            bool aan = n == naam;
            kaart.BorderBrush = aan ? Stijl.Actief : new SolidColorBrush(Colors.Transparent);
            kaart.Background = aan ? Stijl.ActiefBgSterk : null;
        }
        _verwijder.IsEnabled = _gekozen.Length > 0;
        _gebruik.IsVisible = _gekozen.Length > 0 && !Functies.HandtekeningTelt(_gekozen, _opslag);
    }

    /// <summary>
    /// Builds one thumbnail card: a 108 by 108 box on the checkered background, the name trimmed
    /// with an ellipsis, and a badge when the signature does not count.
    /// </summary>
    private Control Kaartje(string naam)
    {
        var vak = new Border
        {
            Width = 108, Height = 108, Background = Ruitjes(),
            BorderThickness = new Thickness(1), BorderBrush = Stijl.VakjeRand,
            CornerRadius = new CornerRadius(4), ClipToBounds = true
        };
        // If Handtekeningbeeld.Lees returns nothing, the box stays as the bare checkered pattern.
        if (Handtekeningbeeld.Lees(naam) is { } beeld)
            vak.Child = new Image { Source = beeld, Stretch = Stretch.Uniform, Margin = new Thickness(4) };

        var kindje = new StackPanel { Spacing = 4 };
        kindje.Children.Add(vak);
        kindje.Children.Add(new TextBlock
        {
            Text = naam, FontSize = 11, MaxWidth = 108, TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center
        });
        // Telt de handtekening niet mee, dan wordt ze gedempt en krijgt ze een kenmerk.
        bool teltNiet = !Functies.HandtekeningTelt(naam, _opslag);
        if (teltNiet)
        {
            vak.Opacity = 0.45;
            Control kenmerk = Functies.ProKenmerk(Taal.T("A second signature"));
            kenmerk.HorizontalAlignment = HorizontalAlignment.Center;
            kindje.Children.Add(kenmerk);
        }

        bool gekozen = naam == _gekozen;
        // Tag carries the name so that Kies can find this card again among the wrap panel's
        // children.
        var kaart = new Border
        {
            Child = kindje, Tag = naam, Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = gekozen ? Stijl.Actief : new SolidColorBrush(Colors.Transparent),
            Background = gekozen ? Stijl.ActiefBgSterk : null,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ToolTip.SetTip(kaart, naam);
        kaart.PointerPressed += (_, _) => Kies(naam);
        return kaart;
    }

    /// <summary>
    /// Laat zien hoe dit soort handtekening werkt. Wil de gebruiker daarna verder,
    /// dan gaat meteen het bijbehorende venster open; het resultaat zegt of dat gebeurde.
    /// </summary>
    private async Task<bool> Laatzien(Proefsoort soort)
    {
        // The intro dialog gets the current store; afterwards the store is read again and the
        // window redrawn, whether or not the user continues.
        var venster = new KennismakingVenster(_opslag, soort, _inst);
        await venster.ShowDialog(this);
        _opslag = HandtekeningOpslag.Lees();
        VulMijne();

        if (venster.Verder)
        {
            // Continuing opens the matching window with naKennismaking set, so it goes straight to
            // the editor instead of back to the intro.
            if (soort == Proefsoort.VasteSet) await OpenSets(naKennismaking: true);
            else if (soort == Proefsoort.Automatisch) await OpenAuto(naKennismaking: true);
            else await OpenTags(naKennismaking: true);
        }
        return venster.Verder;
    }

    /// <summary>
    /// Opens the set editor. When there are no sets, settings are present and the intro has not
    /// been seen, the flags are saved first and only the intro is shown; the editor then opens only
    /// if the user continues from there.
    /// </summary>
    private async Task OpenSets(bool naKennismaking = false)
    {
        // Bij het eerst openen zónder sets: eerst laten zien hoe het werkt.
        if (!naKennismaking && _opslag.Sets.Count == 0 && _inst != null && !_inst.KennismakingSetGezien)
        {
            _inst.KennismakingSetGezien = true;
            // Only the set path also sets HandtekeningDemoGevraagd next to its own seen flag.
            _inst.HandtekeningDemoGevraagd = true;
            _inst.Bewaar();
            await Laatzien(Proefsoort.VasteSet);
            return;
        }
        var venster = new HandtekeningSetVenster(_opslag, _inst);
        await venster.ShowDialog(this);
        _opslag = HandtekeningOpslag.Lees();
        VulMijne();
    }

    /// <summary>
    /// Same intro-first pattern as OpenSets, triggered by having no rules and using
    /// KennismakingAutoGezien.
    /// </summary>
    private async Task OpenAuto(bool naKennismaking = false)
    {
        // Bij het eerst openen zónder regels: eerst laten zien hoe het werkt.
        if (!naKennismaking && _opslag.Regels.Count == 0 && _inst != null && !_inst.KennismakingAutoGezien)
        {
            _inst.KennismakingAutoGezien = true;
            _inst.Bewaar();
            await Laatzien(Proefsoort.Automatisch);
            return;
        }
        var venster = new AutoTekenVenster(_opslag, _inst);
        await venster.ShowDialog(this);
        _opslag = HandtekeningOpslag.Lees();
        VulMijne();
    }

    /// <summary>
    /// Same intro-first pattern, triggered by having no tags; TagVenster is given only the store,
    /// not the settings.
    /// </summary>
    private async Task OpenTags(bool naKennismaking = false)
    {
        if (!naKennismaking && _opslag.Tags.Count == 0 && _inst != null && !_inst.KennismakingTagGezien)
        {
            _inst.KennismakingTagGezien = true;
            _inst.Bewaar();
            await Laatzien(Proefsoort.Tag);
            return;
        }
        var venster = new TagVenster(_opslag);
        await venster.ShowDialog(this);
        _opslag = HandtekeningOpslag.Lees();
        VulMijne();
    }

    /// <summary>
    /// Een ruitjespatroon achter een kaartje: laat zien dat de handtekening doorzichtig is,
    /// zodat een witte of een donkere handtekening beide duidelijk op hun plaats komen.
    /// </summary>
    public static IBrush Ruitjes()
    {
        // One 12 by 12 tile: a white square with 6 by 6 grey squares in the top-left and
        // bottom-right quarters. Repeated without stretching, this gives 6-unit checks.
        var wit = new SolidColorBrush(Colors.White);
        var grijs = new SolidColorBrush(Color.Parse("#E8E8E8"));

        var groep = new DrawingGroup();
        groep.Children.Add(new GeometryDrawing { Brush = wit, Geometry = new RectangleGeometry(new Avalonia.Rect(0, 0, 12, 12)) });
        groep.Children.Add(new GeometryDrawing { Brush = grijs, Geometry = new RectangleGeometry(new Avalonia.Rect(0, 0, 6, 6)) });
        groep.Children.Add(new GeometryDrawing { Brush = grijs, Geometry = new RectangleGeometry(new Avalonia.Rect(6, 6, 6, 6)) });

        // Absolute source and destination rectangles of 12 keep each tile at its drawn size, so
        // the checks look the same in every box size.
        return new DrawingBrush(groep)
        {
            TileMode = TileMode.Tile, SourceRect = new Avalonia.RelativeRect(0, 0, 12, 12, RelativeUnit.Absolute),
            DestinationRect = new Avalonia.RelativeRect(0, 0, 12, 12, RelativeUnit.Absolute), Stretch = Stretch.None
        };
    }

}
