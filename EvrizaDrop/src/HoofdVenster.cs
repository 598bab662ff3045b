using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
namespace Evriza.Drop;

public sealed class HoofdVenster : Window
{
    private readonly List<Vak> _vakken = new();
    private readonly TextBlock _stand;
    private readonly ComboBox _setKeuze;
    private readonly CheckBox _briefpapierAan;   // letterhead switched on or plain; applies to the set
    private readonly ComboBox _htkKeuze;
    private readonly CheckBox _htkAan;           // signatures switched on or off
    private HandtekeningOpslag? _htk;
    private Adresopslag? _adressen;              // contacts, used by SendReady when mailing
    private readonly TextBlock _setUitleg;
    private readonly StackPanel _verslag;
    private readonly ContentControl _aandeslag;   // "getting started": the list of first steps
    private readonly ContentControl _update;      // only visible when a new version is out (not in the Store version)
    private readonly TextBlock _licentie;        // licence state and the way to Pro, bottom right
    /// <summary>The product name, used as the title above the drop boxes.</summary>
    public static string Venstertitel => Taal.T("Evriza Drag & Drop: Automatic Letterhead and Signature");
    private Instellingen _inst = null!;
    private List<BriefpapierSet> _sets = null!;
    private bool _bezig;
    /// <summary>Busy filling a dropdown, so don't react to its selection changes.</summary>
    private bool _bezigMetVullen;
    private readonly List<IStorageItem> _wachtrij = new();
    private bool _klaarVoorSysteem;
    private List<Uitkomst>? _laatsteUitkomsten;   // like LaatsteRonde, but not emptied by the watch
    private Grid _vakkenRij = null!;              // the three drop boxes
    private StackPanel _setRij = null!;           // the letterhead row, to keep the window wide enough
    private ScrollViewer _verslagVak = null!;     // bottom: the round report
    private string? _getoondeStand;
    private bool _overgangMelden;

    public HoofdVenster()
    {
        _inst = Instellingen.Lees();
        _sets = SetOpslag.Lees();
        _htk = HandtekeningOpslag.Lees();
        _adressen = Adresopslag.Lees();
        _stand = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _setKeuze = new ComboBox { MinWidth = 170, VerticalAlignment = VerticalAlignment.Center };
        _briefpapierAan = new CheckBox { Content = Taal.T("Letterhead") };
        _htkKeuze = new ComboBox { MinWidth = 140, VerticalAlignment = VerticalAlignment.Center };
        _htkAan = new CheckBox { Content = HandtekeningVinkjeTekst() };
        _setUitleg = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        _verslag = new StackPanel { Spacing = 2 };
        _aandeslag = new ContentControl { IsVisible = false };
        _update = new ContentControl { IsVisible = false };
        _licentie = new TextBlock();
        Title = Venstertitel;
        Background = Stijl.VensterBg;
        Content = MetTitel(Bouw());
        VulSets();
        VulHandtekeningSets();
        ZetFormaat();
        ZetPlekTerug();
        PositionChanged += OpVerplaatst;
        SizeChanged += OpGrootteGewijzigd;
        StoreAbonnement.Veranderd += OpStandGewijzigd;
        Closed += (_, _) => StoreAbonnement.Veranderd -= OpStandGewijzigd;
        Opened += async (_, _) =>
        {
            // New drawings of the sample sheets after an update or a language change.
            if (Demoset.VerversAlsNodig(_sets)) SetOpslag.Bewaar(_sets);
            Demoset.VervangOudeKrabbel();
            Werkbij();
            _ = ControleerLicentieOpAchtergrond();
            if (!_inst.WelkomGezien) await Welkom(); else await BiedDemosetsAan();
            Bewaking.Start(this, _inst);
            // From here on, files from the system are processed instead of queued.
            _klaarVoorSysteem = true;
            await WerkWachtrijAf();
        };
    }

    // *** Building the window ***
    // The window is built here in code; the look comes from Stijl.

    // One box for a destination: the icon, the name, and a line about what will happen with it.
    private sealed class Vak
    {
        public Border Rand = null!;
        public TextBlock Kop = null!;
        public TextBlock? Uitleg;       // hidden in the small size
        public Bestemming Waarheen;
        public Control Inhoud = null!;
        public Control? ProLabel;    // only on boxes that need Pro
    }

    private sealed class Setkeuze { public BriefpapierSet Set = null!; public bool BriefpapierAan; public HandtekeningSet? Handtekening; public bool HandtekeningAan; }

    public enum MenuDoel
    {
        Briefpapier,
        Handtekeningen,
        SendReady,
        Licentie,
        Instellingen,
        Rondleiding,
        Probleem,
    }

    private enum Snelkleur
    {
        Papier,
        Handtekening,
    }

    private Control Bouw()
    {
        // the three boxes, equal width
        var rij = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Height = 176,
        };
        MaakVak(rij, 0, Bestemming.Map, Taal.T("Save"),
            Distributie.Sandbox ? Taal.T("in the chosen folder") : Taal.T("next to the original"));
        MaakVak(rij, 1, Bestemming.Mail, Taal.T("Email"), Taal.T("as an attachment in a new message"));
        MaakVak(rij, 2, Bestemming.Printen, Taal.T("Print"), Taal.T("to the selected printer"));

        // Selection changes during VulSets are ignored through _bezigMetVullen, so only the user's
        // choice is saved.
        _setKeuze.SelectionChanged += (_, _) => KiesSet();

        // The letterhead row: checkbox, dropdown and the small manage button right next to the dropdown.
        var setRij = _setRij = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center };
        _briefpapierAan.IsChecked = _inst.BriefpapierAan;
        _briefpapierAan.VerticalAlignment = VerticalAlignment.Center;
        _briefpapierAan.IsCheckedChanged += (_, _) =>
        {
            if (_bezigMetVullen) return;
            _inst.BriefpapierAan = _briefpapierAan.IsChecked ?? false;
            _inst.Bewaar();
            Werkbij();
        };
        setRij.Children.Add(_briefpapierAan);
        setRij.Children.Add(_setKeuze);
        setRij.Children.Add(Snelknop(Snelkleur.Papier, Taal.T("Manage letterhead sets"),
            async () => await BeheerSetsOfHulp()));   // letterhead manager; works with no set yet
        // the signature part of the row: checkbox + dropdown + manage button, same look as the letterhead part
        _htkAan.IsChecked = _inst.HandtekeningAan;
        _htkAan.VerticalAlignment = VerticalAlignment.Center;
        _htkAan.IsCheckedChanged += async (_, _) =>
        {
            if (_bezigMetVullen) return;
            _inst.HandtekeningAan = _htkAan.IsChecked ?? false;
            _inst.Bewaar();
            Werkbij();
            // switched on with no sets yet: offer a sample
            if (_inst.HandtekeningAan && _htk!.Sets.Count == 0
                && await Demoset.BiedHandtekeningAan(this, _htk, _inst))
            {
                _htk = HandtekeningOpslag.Lees();
                VulHandtekeningSets();
                if (_htk.Sets.Count > 0) { _inst.GekozenHandtekeningSet = _htk.Sets[0].Naam; _inst.Bewaar(); VulHandtekeningSets(); }
                Werkbij();
            }
        };
        _htkKeuze.SelectionChanged += (_, _) => KiesHandtekeningSet();
        _htkAan.Margin = new Thickness(10, 0, 0, 0);   // a little space between the two parts of the row
        setRij.Children.Add(_htkAan);
        setRij.Children.Add(_htkKeuze);
        setRij.Children.Add(Snelknop(Snelkleur.Handtekening, Taal.T("Manage signatures"),
            async () => await BeheerHandtekeningen()));
        var statusRij = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // Bottom left: SendReady, settings and licence, and the size.
        var linksonder = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        var sendreadyKnop = new Button { Content = SendReadyIcoon(), Width = 34, Height = 30, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = Stijl.RozeDonker, BorderThickness = new Thickness(1) };
        ToolTip.SetTip(sendreadyKnop, Taal.T("SendReady — documents that send themselves"));
        sendreadyKnop.Click += async (_, _) => await OpenSendReady();
        if (SendReady.Beschikbaar) linksonder.Children.Add(sendreadyKnop);   // only on the versions that have it
        var instKnop = new Button { Content = new Avalonia.Controls.Shapes.Path {
                Data = Avalonia.Media.Geometry.Parse("M12 8a4 4 0 1 0 0 8 4 4 0 0 0 0-8z M19.4 13a7.6 7.6 0 0 0 0-2l2-1.5-2-3.4-2.4 1a7.5 7.5 0 0 0-1.7-1L14.9 3h-4l-.4 2.6a7.5 7.5 0 0 0-1.7 1l-2.4-1-2 3.4L6.6 11a7.6 7.6 0 0 0 0 2l-2 1.5 2 3.4 2.4-1a7.5 7.5 0 0 0 1.7 1l.4 2.6h4l.4-2.6a7.5 7.5 0 0 0 1.7-1l2.4 1 2-3.4z"),
                Fill = Stijl.Gedempt, Stretch = Stretch.Uniform, Width = 17, Height = 17 }, Width = 34, Height = 30, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(instKnop, Taal.T("Settings and license"));
        instKnop.Click += async (_, _) => await Voorkeuren();
        linksonder.Children.Add(instKnop);
        var vormKnop = new Button { Content = "◱", Width = 34, Height = 30, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(vormKnop, Taal.T("Size: small, normal or large"));
        // Cycles 0, 1, 2, then back to 0: small, normal, large.
        vormKnop.Click += (_, _) => { _inst.Formaat = (_inst.Formaat + 1) % 3; _inst.Bewaar(); ZetFormaat(); };
        linksonder.Children.Add(vormKnop);
        statusRij.Children.Add(linksonder);
        // The licence state at the bottom right; clicking it opens the licence window.
        _licentie.VerticalAlignment = VerticalAlignment.Center;
        _licentie.FontSize = 12;
        _licentie.Opacity = 0.8;
        _licentie.HorizontalAlignment = HorizontalAlignment.Right;
        _licentie.Cursor = new Cursor(StandardCursorType.Hand);
        _licentie.PointerPressed += async (_, _) => await LicentieVenster.ControleerEnToon(this, true);
        Grid.SetColumn(_licentie, 2);
        statusRij.Children.Add(_licentie);
        _stand.FontSize = 13;
        _stand.Opacity = 0.85;

        // Everything stacked on top of each other.
        _vakkenRij = rij;
        var stam = new StackPanel { Spacing = 12 };
        stam.Children.Add(_update);   // when a new version is out: a line over the width with the download button
        stam.Children.Add(rij);
        stam.Children.Add(_aandeslag);
        stam.Children.Add(_stand);
        stam.Children.Add(setRij);
        stam.Children.Add(statusRij);
        stam.Children.Add(_setUitleg);
        var paneel = new DockPanel { Margin = new Thickness(18, 40, 18, 18) };   // a gap at the top, above all the content
        DockPanel.SetDock(stam, Dock.Top);
        paneel.Children.Add(stam);
        // The round report fills the space below and scrolls when there's more.
        _verslagVak = new ScrollViewer { Content = _verslag, MaxHeight = 120,
            AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 12, 0, 0) };
        paneel.Children.Add(_verslagVak);

        return paneel;
    }

    // The product name as a small title over the content, centered at the top.
    private Control MetTitel(Control b)
    {
        var paneel = new Panel();
        paneel.Children.Add(b);
        paneel.Children.Add(new TextBlock
        {
            Text = Venstertitel,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.75,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(80, 8, 80, 0),
            IsHitTestVisible = false,
        });
        return paneel;
    }

    internal static Control Pictogram(Bestemming b)
    {
        string geo;
        Avalonia.Media.IBrush kleur;
        switch (b)
        {
            case Bestemming.Mail:
                kleur = Stijl.Roze;
                geo = "M16.5 6v11.5c0 2.21-1.79 4-4 4s-4-1.79-4-4V5c0-1.38 1.12-2.5 2.5-2.5s2.5 1.12 2.5 2.5v10.5c0 .55-.45 1-1 1s-1-.45-1-1V6H10v9.5c0 1.38 1.12 2.5 2.5 2.5s2.5-1.12 2.5-2.5V5c0-2.21-1.79-4-4-4S7 2.79 7 5v12.5c0 3.04 2.46 5.5 5.5 5.5s5.5-2.46 5.5-5.5V6h-1.5z";
                break;
            case Bestemming.Printen:
                kleur = Stijl.Blauw;
                geo = "M19 8H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3zm-3 11H8v-5h8v5zm3-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-1-9H6v4h12V3z";
                break;
            default:
                kleur = Stijl.Oranje;
                geo = "M10 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z";
                break;
        }
        var data = Geometry.Parse(geo);
        var grens = data.Bounds;
        const double doel = 44;
        // Scales the longer side to 44, keeping proportions. Example: bounds 20 wide, 18 high give
        // 44 / 20 = 2.2, so 44 by 39.6.
        double schaal = doel / Math.Max(grens.Width, grens.Height);
        var vak = new Border { Width = doel, Height = doel, HorizontalAlignment = HorizontalAlignment.Center };
        vak.Child = new Avalonia.Controls.Shapes.Path
        {
            Data = data,
            Fill = kleur,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Width = grens.Width * schaal,
            Height = grens.Height * schaal,
            HorizontalAlignment = HorizontalAlignment.Center,   // the icon in the middle of the box
            VerticalAlignment = VerticalAlignment.Center,
        };
        return vak;
    }

    private void MaakVak(Grid grid, int kolom, Bestemming waarheen, string naam, string uitleg)
    {
        var kop = new TextBlock { Text = naam, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextAlignment = Avalonia.Media.TextAlignment.Center };
        var uitlegVak = new TextBlock { Text = uitleg, FontSize = 12, Opacity = 0.7, TextAlignment = Avalonia.Media.TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var tekst = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        tekst.Children.Add(Pictogram(waarheen));
        tekst.Children.Add(kop);
        tekst.Children.Add(uitlegVak);
        // The "Pro" badge sits in the top right corner of Email and Print; the box stays droppable.
        var stam = new Grid();
        stam.Children.Add(tekst);
        Control? proBadge = null;
        if (waarheen != Bestemming.Map)   // Save stays free, so no Pro badge there; Email and Print are the extras
        {
            proBadge = Functies.ProKenmerk(waarheen == Bestemming.Mail ? Taal.T("Email") : Taal.T("Printing"));
            proBadge.HorizontalAlignment = HorizontalAlignment.Right;
            proBadge.VerticalAlignment = VerticalAlignment.Top;
            stam.Children.Add(proBadge);
        }

        var rand = new Border
        {
            Child = stam,
            BorderThickness = new Thickness(2),
            BorderBrush = Rustig,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Margin = new Thickness(kolom == 0 ? 0 : 5, 0, kolom == 2 ? 0 : 5, 0),
        };
        var vak = new Vak { Rand = rand, Kop = kop, Uitleg = uitlegVak, Waarheen = waarheen, Inhoud = tekst, ProLabel = proBadge };
        _vakken.Add(vak);

        // In the sandboxed version the Save box is the way to choose the folder: click the box
        // and the folder window appears.
        if (waarheen == Bestemming.Map && Distributie.Sandbox)
        {
            rand.Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(rand, Taal.T("Click to choose or change the folder for your results."));
            rand.Tapped += async (_, _) => await KiesOpslaanMap();
        }

        // Dragging over: the box lights up.
        DragDrop.SetAllowDrop(rand, true);
        // No light while a round runs, matching DragOver refusing the drop then.
        rand.AddHandler(DragDrop.DragEnterEvent, (_, _) => { if (!_bezig) Licht(vak, true); }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        rand.AddHandler(DragDrop.DragLeaveEvent, (_, _) => Licht(vak, false), RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        rand.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = _bezig || !e.Data.Contains(DataFormats.Files) ? DragDropEffects.None : DragDropEffects.Copy;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        rand.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            Licht(vak, false);
            await OpDrop(e, waarheen);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);

        Grid.SetColumn(rand, kolom);
        grid.Children.Add(rand);
    }

    // The SendReady icon: a figure with a small arrow; a shape, so it is sharp at any size.
    private static Control SendReadyIcoon()
    {
        var paneel = new Avalonia.Controls.Canvas { Width = 22, Height = 20 };
        var figuur = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M3,13 a5,5 0 0 1 5,-5 h3 a4,4 0 0 1 4,4 v2 M6,8 a2.6,2.6 0 1 1 3.6,-2.4 M11.5,14 v3 a1.6,1.6 0 0 0 3,0"),
            Stroke = new SolidColorBrush(Color.Parse("#5A6577"), 1.0),
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = null,
        };
        Avalonia.Controls.Canvas.SetLeft(figuur, 0);
        Avalonia.Controls.Canvas.SetTop(figuur, 0);
        paneel.Children.Add(figuur);

        var roze = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M0,3.6 L8,0 L4.6,8 L3.4,4.8 Z"),
            Fill = Stijl.RozeDonker,
        };
        Avalonia.Controls.Canvas.SetLeft(roze, 13);
        Avalonia.Controls.Canvas.SetTop(roze, 1);
        paneel.Children.Add(roze);
        return paneel;
    }

    /// <summary>Entry from the app menu. Errors are written to the crash log.</summary>
    public async void OpenViaMenu(MenuDoel doel)
    {
        try
        {
            switch (doel)
            {
                case MenuDoel.Briefpapier: await BeheerSets(); break;
                case MenuDoel.Handtekeningen: await BeheerHandtekeningen(); break;
                case MenuDoel.SendReady: await OpenSendReady(); break;
                case MenuDoel.Licentie: await LicentieVenster.ControleerEnToon(this, true); break;
                case MenuDoel.Instellingen: await Voorkeuren(); break;
                case MenuDoel.Rondleiding: await Rondleiding(); break;
                case MenuDoel.Probleem: await new SupportVenster(_inst).ShowDialog(this); break;
            }
        }
        catch (Exception ex)
        {
            Crashlog.Schrijf("menu", ex, null);
        }
    }

    private async Task OpenSendReady()
    {
        Telemetrie.Tel("sendready_opened", 1);
        if (!SendReady.Mag())
        {
            // SendReady is a separate paid option with its own trial; it starts only when the user says yes.
            if (!await Melding.Vraag(this, Taal.T("SendReady — A Separate Trial"),
                    Taal.T("SendReady reads your document and sends it by itself: the right letterhead set, the email with recipient and salutation, and a password on the PDF.\n\nIt's a separate paid option alongside PDF Creator, with its own 14-day trial. Do you want to start it now? Signing with a certificate is included too.\n\nThe trial starts the moment you say yes and can't be paused."))) return;
            // A failed key entry stops here with its own message; a key that takes but doesn't
            // allow SendReady means the trial was used before.
            if (!Licentie.VoerSleutelIn("TRIAL-CODE-PLACEHOLDER", out string mislukt))
            {
                await Melding.Toon(this, Taal.T("The Trial Couldn't Start"), mislukt); return;
            }
            Werkbij();
            if (!SendReady.Mag())
            {
                await Melding.Toon(this, Taal.T("The Trial Has Already Been Used"), Taal.F("{0}\n\nThe SendReady trial has already been used on this computer. A license or a new trial code is the way forward.", mislukt));
                return;
            }
        }
        var venst = new SendReadyVenster(_inst);
        await venst.ShowDialog(this);
        // Both stores are read again after the window closes, then the dropdowns are refilled.
        _sets = SetOpslag.Lees();   // the SendReady window may have changed sets
        _htk = HandtekeningOpslag.Lees();
        VulSets();
        VulHandtekeningSets();
        Werkbij();
    }

    // A small button with an icon, for the letterhead and signature managers; the color tells which.
    private static Button Snelknop(Snelkleur b, string uitleg, Action doe)
    {
        bool papier = b == Snelkleur.Papier;
        var kleur = papier ? Stijl.Groen : Stijl.Roze;
        string geo = papier
            ? "M8 3h9a2 2 0 0 1 2 2v11a2 2 0 0 1-2 2H8a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2zM4 6v12a2 2 0 0 0 2 2h9"
            : "M4 4h16v16H4zM7 15c2-4 4-5 5-3s1 4 3 3 2-2 3-2"; // a square with a signature squiggle
        var icoon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(geo),
            Stroke = kleur,
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = null,
            Stretch = Stretch.Uniform,
            Width = 17,
            Height = 17,
        };
        var b2 = new Button { Content = icoon, Width = 30, Height = 30, Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,   // vertically centered, like the rest of the row
            BorderBrush = kleur, BorderThickness = new Thickness(1) };
        ToolTip.SetTip(b2, uitleg);
        b2.Click += (_, _) => doe();
        return b2;
    }

    // *** Colors ***
    private static Avalonia.Media.IBrush Rustig => Stijl.Lijn;
    private static Avalonia.Media.IBrush Actief => Stijl.Actief;

    private void Licht(Vak b, bool actief)
    {
        b.Rand.BorderBrush = actief ? Actief : Rustig;
        b.Rand.Background = actief ? Stijl.ActiefBg : Brushes.Transparent;
    }

    // *** Letterhead sets ***
    /// <summary>Fills the set dropdown: sets that don't count on the free version are
    /// dimmed; if the chosen one doesn't count, the first that works is selected.</summary>
    private void VulSets()
    {
        // The flag keeps the checkbox and selection handlers from saving while the list is being
        // rebuilt; setting ItemsSource and SelectedIndex fires them.
        _bezigMetVullen = true;
        var items = new List<ComboBoxItem>();
        foreach (var s in _sets!)
        {
            bool telt = Functies.SetTelt(s, _sets);
            items.Add(new ComboBoxItem
            {
                Content = telt ? s.Naam : Taal.F("{0}  (Pro)", s.Naam),
                IsEnabled = telt,   // dimmed and unselectable
            });
        }
        _setKeuze.ItemsSource = items;
        int idx = _sets!.FindIndex(s => s.Naam == (_inst.GekozenSet ?? ""));
        // A remembered set that doesn't count on the free version is replaced by the first set
        // that does; when none counts, the index is -1 and nothing is selected.
        if (idx < 0 || !Functies.SetTelt(_sets![idx], _sets)) idx = _sets.FindIndex(s => Functies.SetTelt(s, _sets));
        _setKeuze.SelectedIndex = idx;
        _bezigMetVullen = false;
        PasBreedteAan();
    }
    /// <summary>By name: _sets may have been reloaded from disk, so the index is looked up in the current list.</summary>
    private void KiesSetNaam(string naam)
    {
        int idx = _sets!.FindIndex(s => s.Naam == naam);
        if (idx >= 0) _setKeuze.SelectedIndex = idx;
    }

    /// <summary>Fills the signature set dropdown: "none" plus the sets; sets that don't count are dimmed.</summary>
    private void VulHandtekeningSets()
    {
        _bezigMetVullen = true;
        var items = new List<ComboBoxItem> { new ComboBoxItem { Content = Taal.T("none") } };
        foreach (var s in _htk!.Sets)
        {
            bool telt = Functies.HtkSetTelt(s, _htk.Sets);
            items.Add(new ComboBoxItem { Content = telt ? s.Naam : Taal.F("{0}  (Pro)", s.Naam), IsEnabled = telt });
        }
        _htkKeuze.ItemsSource = items;
        // The list has "none" first, so a set's index is one higher; not found gives -1 + 1 = 0,
        // which is "none".
        int idx = _htk!.Sets.FindIndex(s => s.Naam == (_inst.GekozenHandtekeningSet ?? "")) + 1;   // 0 = none
        if (idx > 0 && !Functies.HtkSetTelt(_htk.Sets[idx - 1], _htk.Sets)) idx = 1;   // first set
        _htkKeuze.SelectedIndex = idx > 0 ? idx : 0;
        // A remembered set being shown leaves the on/off choice as the user made it.
        _htkAan.IsChecked = _inst.HandtekeningAan;
        _bezigMetVullen = false;
        PasBreedteAan();
    }

    /// <summary>Keeps the set row visible: after a choice the row can come out wider than the window;
    /// then the window and its minimum width grow along.</summary>
    private void PasBreedteAan()
    {
        if (_setRij is null) return;
        try
        {
            _setRij.Measure(Avalonia.Size.Infinity);
            // 36 is the window's left and right margin (18 + 18); 6 is a little extra room.
            var nodig = Math.Ceiling(_setRij.DesiredSize.Width) + 36 /*margins*/ + 6;
            // Only grows, never shrinks, so a narrower row later keeps the wider window.
            if (MinWidth < nodig) MinWidth = nodig;
            if (Width < nodig) Width = nodig;
        }
        catch (Exception) { /* layout not ready yet: next time */ }
    }

    private static Control HandtekeningVinkjeTekst()
    {
        var stapel = new StackPanel { Spacing = 0 };
        stapel.Children.Add(new TextBlock { Text = Taal.T("Signature") });
        stapel.Children.Add(new TextBlock { Text = Taal.T("incl. auto-sign and tags"), FontSize = 10, Opacity = 0.7 });
        return stapel;
    }

    /// <summary>The signature part of the gray line: depends on whether signatures are on and which set is chosen.</summary>
    private string HandtekeningTekst()
    {
        if (!_inst.HandtekeningAan) return "  ·  " + Taal.T("signatures OFF (including tags and auto-sign)");
        var set = Functies.Beperk(HuidigeHandtekeningSet());
        bool pro = Functies.Pro;
        string tekst = set != null ? "  ·  " + Taal.F("signature set “{0}” ({1})", set.Naam, set.Plaatsingen.Count) : "";
        // Auto-sign rules and tags do nothing on the free version; the line only shows what will happen.
        int regels = _htk!.RegelsAan();
        if (pro)
        {
            if (regels > 0) tekst += "  ·  " + (regels == 1 ? Taal.T("1 auto-sign rule on") : Taal.F("{0} auto-sign rules on", regels));
            if (_htk!.Tags.Count > 0) tekst += "  ·  " + (_htk!.Tags.Count == 1 ? Taal.T("1 tag") : Taal.F("{0} tags", _htk!.Tags.Count));
        }
        return tekst.Length == 0 ? "  ·  " + Taal.T("signatures on, but there's no set, rule or tag") : tekst;
    }

    /// <summary>No sets yet: straight into making your own letterhead; otherwise the set manager.</summary>
    private async Task BeheerSetsOfHulp()
    {
        if (_sets!.Count == 0) await EigenBriefpapier(); else await BeheerSets();
    }

    public async Task EigenBriefpapier()
    {
        // A second set needs Pro; the user can still go on by accepting the Pro offer.
        if (!Functies.NogEenSet(_sets!) && !await Functies.VraagPro(this, Taal.T("A second letterhead set"))) return;
        var hulp = new BriefpapierHulp(_sets!);
        await hulp.ShowDialog(this);
        var nieuw = hulp.Resultaat;
        if (nieuw == null) return;
        // Called before the new set is added, so the sample set is the one that makes room.
        bool vervangen = Functies.MaakPlaats(_sets!);   // on the free version the sample set makes room
        _sets!.Add(nieuw);
        SetOpslag.Bewaar(_sets);
        _inst.BriefpapierAan = true;
        _inst.Bewaar();
        VulSets();
        KiesSetNaam(nieuw.Naam);
        KiesSet();
        // The checkbox is set under the flag so its handler doesn't save and refresh a second
        // time.
        _bezigMetVullen = true;
        _briefpapierAan.IsChecked = true;
        _bezigMetVullen = false;
        Werkbij();
        Meld(vervangen
            ? Taal.F("Your letterhead “{0}” is ready and selected, replacing the sample set (the free version has one set). Now drag a PDF onto Save.", nieuw.Naam)
            : Taal.F("Your letterhead “{0}” is ready and selected. Now drag a PDF onto Save.", nieuw.Naam), true);
    }

    /// <summary>Puts the sample document in place and opens it together with a Finder window,
    /// so it can be dragged onto Save.</summary>
    private async Task ProefdocumentKlaarzetten()
    {
        // The sandboxed version needs the results folder first; the sample document goes there.
        bool folderNodig = Distributie.Sandbox && string.IsNullOrEmpty(Uitvoermap.Pad) && string.IsNullOrEmpty(_inst.UitvoermapPad);
        await Melding.Toon(this, Taal.T("Sample document"),
            folderNodig
                ? Taal.T("First choose the folder for your results; the sample document goes there. Then two windows open: the sample document, to read, and the Finder with it selected. Drag it from the Finder onto Save; the result opens next to it.\n\nTip: hover over a window's green button to put it on the left or right of the screen.")
                : Taal.T("Two windows open: the sample document, to read, and the Finder with it selected. Drag it from the Finder onto Save; the result opens next to it.\n\nTip: hover over a window's green button to put it on the left or right of the screen."));
        if (Distributie.Sandbox && string.IsNullOrEmpty(Uitvoermap.Pad))
            if (!await Uitvoermap.Zorg(this, _inst, Taal.T("Choose the folder for your results; the sample document goes there too. You can change it later in Settings."))) return;
        // No set that does anything yet: add the sample set, so there is something to see.
        if (!_sets!.Any(s => s.Overlays.Count > 0 || s.Omslagen.Count > 0))
        {
            var complete = Demoset.MaakBriefpapier();
            if (complete != null)
            {
                _sets!.Add(complete); SetOpslag.Bewaar(_sets);
                VulSets(); KiesSetNaam(complete.Naam); KiesSet();
            }
        }
        var pad = Proefdocument.ZetKlaar(Proefdocument.Doelmap(), HandtekeningOpslag.Lees(), _inst);
        _htk = HandtekeningOpslag.Lees();
        VulHandtekeningSets();   // preparing the sample may have added a signature set
        Werkbij();
        // An empty path means the sample couldn't be created.
        if (pad.Length == 0) { Meld(Taal.T("The sample document couldn't be created."), false); return; }
        Meld(Taal.F("“{0}” is ready: drag it from the Finder onto Save.", Proefdocument.Bestandsnaam), true, pad);
        Uitvoer.ToonInFinder(pad);
        Uitvoer.OpenBestand(pad);                                         // as an open window to read
    }

    /// <summary>The chosen signature set; none when signatures are off or "none" is chosen.</summary>
    private HandtekeningSet? HuidigeHandtekeningSet()
    {
        if (!_inst.HandtekeningAan) return null;
        int idx = _htkKeuze.SelectedIndex;   // 0 = none, 1.. = sets in file order
        // Guarded on both sides: a selection of -1 or past the end of a reloaded list gives no
        // set.
        return idx >= 1 && idx - 1 < _htk!.Sets.Count ? _htk.Sets[idx - 1] : null;
    }

    private void KiesHandtekeningSet()
    {
        if (_bezigMetVullen) return;
        int idx = _htkKeuze.SelectedIndex;
        var set = idx >= 1 && idx - 1 < _htk!.Sets.Count ? _htk.Sets[idx - 1] : null;
        _inst.GekozenHandtekeningSet = set == null ? "" : set.Naam;
        // Picking a set also switches signatures on.
        if (set != null && !_inst.HandtekeningAan)
        {
            _inst.HandtekeningAan = true;
            _bezigMetVullen = true;
            _htkAan.IsChecked = true;
            _bezigMetVullen = false;
        }
        _inst.Bewaar();
        Werkbij();
    }

    /// <summary>Opens the signature window; afterwards the list in the main window is refreshed.</summary>
    private async Task BeheerHandtekeningen()
    {
        var win = new HandtekeningVenster(_inst);
        await win.ShowDialog(this);
        _htk = HandtekeningOpslag.Lees();
        _bezigMetVullen = true;
        // The checkbox is updated under the flag so the window's change isn't saved again.
        _htkAan.IsChecked = _inst.HandtekeningAan;   // the window may have switched it off
        _bezigMetVullen = false;
        VulHandtekeningSets();
        Werkbij();
    }

    private BriefpapierSet? HuidigeSet()
    {
        int idx = _setKeuze.SelectedIndex;
        if (idx < 0 || idx >= _sets!.Count) return null;
        return _sets[idx];
    }

    private void KiesSet()
    {
        if (_bezigMetVullen) return;
        var s = HuidigeSet();
        _inst.GekozenSet = s == null ? "" : s.Naam;   // "" = none
        _inst.Bewaar();
        Werkbij();
    }

    private async Task BeheerSets()
    {
        var win = new SetVenster(_sets!);
        await win.ShowDialog(this);
        // A null result means nothing changed, so the list and the choice stay.
        if (win.Resultaat == null) return;   // nothing changed
        _sets = win.Resultaat;
        VulSets();
        KiesSet();
        Werkbij();
    }

    private async Task Voorkeuren()
    {
        var win = new VoorkeurVenster(_inst);
        await win.ShowDialog(this);
        if (win.Resultaat != null)
        {
            _inst = win.Resultaat;
            // The watch is restarted with the new settings object; the old one keeps the previous
            // settings.
            Bewaking.Start(this, _inst);
        }
        Werkbij();
        // The language is read once at startup; after a change, offer a restart.
        bool heropenen = win.TaalGewijzigd
            && await Melding.Vraag(this, Taal.T("Restart Now?"), Taal.T("The new language is used after a restart. Restart Evriza Drag & Drop now?"));
        // A restart ends the app, so the tour below only runs without one.
        if (heropenen) Reset.Herstart();
        if (win.RondleidingGewenst) await Rondleiding();
    }

    // The guided tour: the welcome window again, without the sample set question.
    private async Task Rondleiding()
    {
        var stand = Licentie.StandLokaal();
        int dagen = Licentie.DagenOver();
        string tekst = stand != Licentiestand.Demo ? ""
            : dagen == 1 ? Taal.T("1 day left; the counter is at the bottom right.")
            : Taal.F("{0} days left; the counter is at the bottom right.", dagen);
        var win = new WelkomVenster(tekst, false, false,
            Demoset.BriefpapierBestaat(_sets!));
        await win.ShowDialog(this);
        // Only the first completion is saved, then the list is rebuilt.
        if (win.Afgemaakt && !_inst.RondleidingAfgemaakt)
        {
            _inst.RondleidingAfgemaakt = true;
            _inst.Bewaar();
            WerkLijstBij();   // the item disappears from the list on the spot
        }
        if (win.NaarBriefpapier) await EigenBriefpapier();
        if (win.NaarHandtekeningen) await BeheerHandtekeningen();
    }

    // *** Size and place ***
    // The remembered place is checked first: when its display is gone, the window goes to the first display.
    private void ZetPlekTerug()
    {
        try
        {
            // int.MinValue means no place was saved yet, so the system's place is kept.
            if (_inst.VensterX == int.MinValue || _inst.VensterY == int.MinValue) return;
            int x = _inst.VensterX, y = _inst.VensterY;
            var schermen = base.Screens;
            if (schermen != null && schermen.ScreenCount > 0)
            {
                // Is the window on at least one display? Then keep it.
                bool ergens = false;
                foreach (var s in schermen.All)
                    if (s.WorkingArea.Contains(new Avalonia.PixelPoint(x + 40, y + 40))) { ergens = true; break; }
                if (!ergens)
                {
                    var wa = schermen.All[0].WorkingArea;
                    x = wa.X + 60; y = wa.Y + 60;
                }
            }
            base.Position = new Avalonia.PixelPoint(x, y);
        }
        catch (Exception) { /* the place is not essential */ }
    }
    /// <summary>Remembers the window's place, only when it changed.</summary>
    private void BewaarPlek()
    {
        try
        {
            if (_inst == null) return;   // not loaded yet
            // Saved only when the place changed, to avoid writing the settings on every move
            // event.
            if (Position.X == _inst.VensterX && Position.Y == _inst.VensterY) return;
            _inst.VensterX = Position.X;
            _inst.VensterY = Position.Y;
            _inst.Bewaar();
        }
        catch (Exception) { /* the place is not essential */ }
    }

    private static readonly object UitlegMerk = new();   // marks the hint text; removed at the first real report
    private void ZetFormaat()
    {
        int formaat = _inst.Formaat;   // 0 = S, 1 = M, 2 = L
        bool s = formaat == 0, l = formaat == 2;
        if (_vakkenRij != null) _vakkenRij.Height = s ? 96 : l ? 210 : 176;
        foreach (var vak in _vakken)
        {
            if (vak.Uitleg != null)
            {
                vak.Uitleg.IsVisible = !s;           // S: only the icon and the name
            }
            vak.Kop.FontSize = l ? 18 : 16;
        }
        _stand.IsVisible = !s;
        _setUitleg.IsVisible = !s;
        if (_verslagVak != null) _verslagVak.MaxHeight = VerslagGrens;
        ToonVerslag();
        // Size S hides the getting-started list; ZetFormaat doesn't show it again for larger
        // sizes, WerkLijstBij does that below.
        if (_aandeslag != null && s) _aandeslag.IsVisible = false;
        Width = s ? 620 : l ? 860 : 660;
        SizeToContent = SizeToContent.Height;
        MinWidth = s ? 560 : 620;
        MinHeight = 0;
        PasBreedteAan();
        if (!s) WerkLijstBij();   // S: no getting-started list
    }
    /// <summary>Sandboxed version: the Save box tells which folder the results go to.</summary>
    private void WerkOpslaanBij()
    {
        if (!Distributie.Sandbox) return;
        var vakMap = _vakken.Find(x => x.Waarheen == Bestemming.Map);
        if (vakMap?.Uitleg == null) return;
        // The chosen path beats the saved one; when both are empty the box asks to choose a
        // folder.
        string map = !string.IsNullOrEmpty(Uitvoermap.Pad) ? Uitvoermap.Pad : _inst.UitvoermapPad!;
        vakMap.Uitleg.Text = string.IsNullOrEmpty(map) ? Taal.T("click to choose a folder")
            : Taal.F("in {0}", KortePlek(map));
    }

    /// <summary>A folder as "parent › folder", with the display names as the Finder shows them.</summary>
    private static string KortePlek(string pad)
    {
        var p = pad.TrimEnd('/');
        var bovenliggend = Path.GetDirectoryName(p);
        string map = MacSysteem.Weergavenaam(p);
        // A folder directly under the root shows only its own name.
        return !string.IsNullOrEmpty(bovenliggend) && bovenliggend != "/"
            ? MacSysteem.Weergavenaam(bovenliggend) + " › " + map
            : map;
    }
    private async Task KiesOpslaanMap()
    {
        if (_bezig) return;   // not while a round is still running
        bool gezet = !string.IsNullOrEmpty(Uitvoermap.Pad) || !string.IsNullOrEmpty(_inst.UitvoermapPad);
        bool ok = gezet
            ? await Uitvoermap.Kies(this, _inst)                       // change the current folder
            : await Uitvoermap.Zorg(this, _inst);                      // first time
        if (!ok) return;
        _htk = HandtekeningOpslag.Lees();
        VulHandtekeningSets();
        Werkbij();
    }
    private double VerslagGrens => _inst.Formaat == 2 ? 200 : 120;   // L has more room, the report may be longer

    // When the window is sized by hand, the report may use all the height.
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs c)
    {
        base.OnPropertyChanged(c);
        // Tied to SizeToContent: once the user resizes by hand it becomes Manual and the report's
        // height limit is lifted.
        if (c.Property == SizeToContentProperty && _verslagVak != null && _inst != null)
            _verslagVak.MaxHeight = SizeToContent == SizeToContent.Manual ? double.PositiveInfinity : VerslagGrens;
    }

    // *** Getting started ***
    private void WerkLijstBij()
    {
        if (_inst.LijstVerborgen || _inst.Formaat == 0)
        {
            _aandeslag.IsVisible = false;
            return;
        }
        var stappen = Aandeslag.Stappen(_sets, _htk!, _inst,
            async () => await EigenBriefpapier(),
            async () => await BeheerHandtekeningen(),
            async () => await OpenSendReady(),
            async () => await Rondleiding(),
            async () => await ProefdocumentKlaarzetten(),
            async () =>
            {
                var (_, melding) = await Afdrukmenu.Zet(this, _inst);
                _htk = HandtekeningOpslag.Lees();
                VulHandtekeningSets();
                Werkbij();
                await Melding.Toon(this, Taal.T("Print Menu"), melding);
                WerkLijstBij();
            },
            async () => await KiesOpslaanMap());
        if (!Aandeslag.NogNodig(stappen))
        {
            _aandeslag.IsVisible = false;
            return;
        }
        _aandeslag.Content = Aandeslag.Bouw(stappen, () =>
        {
            _inst.LijstVerborgen = true;
            _inst.Bewaar();
            _aandeslag.IsVisible = false;
        });
        _aandeslag.IsVisible = true;
    }

    // *** Update notice ***
    private void ToonUpdate()
    {
        if (Distributie.Store)
        {
            _update.IsVisible = false;
            return;
        }
        try
        {
            var gegevens = Licentie.Gegevens();
            string nieuwste = Licentie.VersieAntwoordGeldig ? (gegevens.NieuwsteVersie ?? "").Trim() : "";
            if (nieuwste.Length == 0 || !NieuwerDan(nieuwste, Licentie.Versie))
            {
                _update.IsVisible = false;
                return;
            }
            var tekst = new TextBlock
            {
                Text = Taal.F("A new version is available: {0}  (this is {1})", nieuwste, Licentie.Versie),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            var knop = new Button { Content = Taal.T("Download"), VerticalAlignment = VerticalAlignment.Center };
            knop.Click += (_, _) =>
            {
                Telemetrie.Tel("update_clicked", 1);
                Uitvoer.OpenAdres(Taal.T("https://pdfcreator.example/mac/"));
            };
            var rij = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            rij.Children.Add(tekst);
            Grid.SetColumn(knop, 1);
            rij.Children.Add(knop);
            _update.Content = new Border
            {
                Child = rij,
                Background = Stijl.GeelBg,
                BorderThickness = new Thickness(1),
                BorderBrush = Stijl.GeelRand,
                CornerRadius = Stijl.HoekKlein,
                Padding = new Thickness(12, 8, 8, 8),
            };
            if (!_update.IsVisible) Telemetrie.Tel("update_prompt_shown", 1);
            _update.IsVisible = true;
        }
        catch (Exception)
        {
            _update.IsVisible = false;
        }
    }

    /// <summary>Compares versions part by part as numbers; missing parts count as 0.</summary>
    public static bool NieuwerDan(string? kandidaat, string? huidigeWaarde)
    {
        try
        {
            string[] nieuw = (kandidaat ?? "").Split('.');
            string[] oud = (huidigeWaarde ?? "").Split('.');
            // Parts are compared as numbers, left to right; missing or non-numeric parts count as
            // 0. Example: "2.10" against "2.9" gives 10 > 9, so newer; "2.0" against "2" is equal,
            // so false.
            for (int k = 0; k < Math.Max(nieuw.Length, oud.Length); k++)
            {
                // TryParse leaves 0 behind on failure, so "2.x" is read as 2.0.
                int.TryParse(k < nieuw.Length ? nieuw[k].Trim() : "0", out int a);
                int.TryParse(k < oud.Length ? oud[k].Trim() : "0", out int b);
                if (a != b) return a > b;
            }
        }
        catch (Exception) { }
        return false;
    }

    // *** Free or Pro ***
    private void WerkProBij()
    {
        bool pro = Functies.Pro;
        foreach (var vak in _vakken)
        {
            if (vak.ProLabel != null)
            {
                vak.ProLabel.IsVisible = !pro;
                vak.Inhoud.Opacity = pro ? 1 : 0.4;
            }
        }
        if (_htkAan.Content is StackPanel stapel && stapel.Children.Count > 1 && stapel.Children[1] is TextBlock onder)
            onder.Text = pro ? Taal.T("incl. auto-sign and tags") : Taal.T("incl. auto-sign and tags (Pro)");
    }

    /// <summary>Notices a change between free and Pro: refreshes the lists, logs the change and,
    /// when Pro ended, tells the user what still works.</summary>
    private void ControleerStandWissel()
    {
        string stand = Functies.Pro ? "pro" : "gratis";
        // Acts only on a real change: the first call only remembers the state, later changes
        // refill both dropdowns because what counts may differ.
        if (stand == _getoondeStand) return;
        bool eerder = _getoondeStand != null;
        _getoondeStand = stand;
        if (eerder)
        {
            VulSets();
            VulHandtekeningSets();
        }
        string vorige = _inst.LaatsteStand ?? "";
        if (vorige == stand) return;
        _inst.LaatsteStand = stand;
        _inst.Bewaar();
        // An empty last state means first run, so there is nothing to report; the state was still
        // saved above.
        if (vorige.Length == 0) return;   // first run: nothing changed
        Logboek.Info("overgang", "van", vorige, "naar", stand, "soort", Functies.Soort);
        Telemetrie.Tel(stand == "gratis" ? "naar_gratis" : "naar_pro", 1);
        if (stand == "gratis")
        {
            _overgangMelden = true;
            // Before the window is ready the message waits in _overgangMelden.
            if (_klaarVoorSysteem) Dispatcher.UIThread.Post(async () => await MeldOvergang());
        }
    }

    private async Task MeldOvergang()
    {
        // The flag is cleared before the message, so two posts in a row show it only once.
        if (!_overgangMelden) return;
        _overgangMelden = false;
        var punten = new List<string>();
        var eerste = _sets.Count > 0 ? _sets[0] : null;
        // Only sheets with a chosen option count; the others are not applied.
        int bladen = eerste == null ? 0 : eerste.Overlays.FindAll(o => o.Optie != default).Count;
        if (_sets.Count > 1 || bladen > 1 || eerste != null && eerste.Omslagen.Count > 0)
            punten.Add(eerste == null
                ? Taal.T("One letterhead set works, with one sheet on all pages.")
                : Taal.F("One letterhead set works, “{0}”, with one sheet on all pages.", eerste.Naam));
        if (_htk!.Sets.Count > 1 || _htk.Sets.Count == 1 && _htk.Sets[0].Plaatsingen.Count > 1 || _htk.RegelsAan() > 0 || _htk.Tags.Count > 0)
            punten.Add(Taal.T("One signature is placed in one position; auto-sign and tags don't take part (tag codes are still removed from your document)."));
        var metWachtwoord = _sets.FindAll(x => x.Wachtwoord);
        if (metWachtwoord.Count > 0)
            punten.Add(metWachtwoord.Count > 1
                ? Taal.F("Note: PDFs NO longer get a password (set “{0}” and others).", metWachtwoord[0].Naam)
                : Taal.F("Note: PDFs NO longer get a password (set “{0}”).", metWachtwoord[0].Naam));
        if (_inst.DockBestemming != Bestemming.Map)
            punten.Add(Taal.T("Whatever comes in via the Dock, Open With or the print menu goes to Save."));
        if (_inst.BewaakteMappen.Exists(m => m.Aan))
            punten.Add(Taal.T("Your watched folders are paused: whatever comes in stays there until you have Pro again."));
        try
        {
            var gegevens = Licentie.Gegevens();
            gegevens.LicentieSchermGetoond = DateTime.UtcNow;
            gegevens.Bewaar();
        }
        catch (Exception) { }
        string kop = Distributie.Store ? Taal.T("Your subscription or license has ended.") : Taal.T("The trial or license has ended.");
        string midden = punten.Count == 0
            ? Taal.T("Evriza keeps working in the free version.")
            : Taal.F("Evriza keeps working in the free version:\n\n• {0}", string.Join("\n• ", punten));
        string slot = Distributie.Store
            ? Taal.T("All your settings are kept: with a license, everything works again as you had it. You can get Pro via the text at the bottom right of the window.")
            : Taal.T("All your settings are kept: with a license, everything works again as you had it. You can enter a license via the text at the bottom right of the window.");
        await Melding.Toon(this, Taal.T("You're Now Using the Free Version"), kop + " " + midden + "\n\n" + slot);
    }

    /// <summary>Refreshes everything that depends on the settings, the sets and the licence.</summary>
    private void Werkbij()
    {
        WerkOpslaanBij();
        ControleerStandWissel();
        ToonLicentiestand();
        WerkProBij();
        WerkLijstBij();
        ToonUpdate();
        var set = HuidigeSet();
        if (set == null)
        {
            _stand.Text = Taal.T("First add your letterhead: click the green button next to Letterhead.");
            _setUitleg.Text = "";
            return;
        }
        _stand.Text = Taal.T("Ready for your files.");
        set = Functies.Beperk(set);
        int bladen = 0, ontbreekt = 0;
        foreach (var overlay in set.Overlays)
        {
            if (overlay.Optie != default)
            {
                bladen++;
                if (!Bibliotheek.Bestaat(overlay.Bestand)) ontbreekt++;
            }
        }
        foreach (var omslag in set.Omslagen)
            if (!Bibliotheek.Bestaat(omslag.Bestand)) ontbreekt++;
        string plaats = set.Achtergrond ? Taal.T("behind the content") : Taal.T("on top of the content");
        string wit = set.Achtergrond && set.WitVlakWeg ? ", " + Taal.T("white background removed") : "";
        string omslagen = set.Omslagen.Count == 0 ? ""
            : "  ·  " + (set.Omslagen.Count == 1 ? Taal.T("1 cover or back page") : Taal.F("{0} cover and back pages", set.Omslagen.Count));
        string ondertekenen = !set.Ondertekenen || !Ondertekening.InDezeVersie ? ""
            : !Licentie.MagOndertekenen() ? "  ·  " + Taal.T("digital signing (paid option, off)")
            : set.Wachtwoord ? "  ·  " + Taal.T("digital signing (can't be combined with a password)")
            : "  ·  " + Taal.T("digital signing");
        string wachtwoord = set.Wachtwoord ? "  ·  " + Taal.T("password") : "";
        if (!_inst.BriefpapierAan)
        {
            _setUitleg.Text = Taal.T("Set is OFF — no sheets, cover and back pages, password or email template; the result is named “… - edited.pdf”") + HandtekeningTekst();
            return;
        }
        string handtekening = HandtekeningTekst();
        if (bladen != 0 || set.Omslagen.Count != 0)
        {
            string vellen = bladen == 0 ? Taal.T("no letterhead")
                : (bladen == 1 ? Taal.T("1 sheet") : Taal.F("{0} sheets", bladen)) + ", " + plaats + wit;
            _setUitleg.Text = vellen + omslagen + wachtwoord + ondertekenen + handtekening
                + (ontbreekt == 0 ? "" : "  ⚠ " + (ontbreekt == 1 ? Taal.T("1 file is no longer in the library") : Taal.F("{0} files are no longer in the library", ontbreekt)));
        }
        else
        {
            _setUitleg.Text = Taal.T("This set doesn't do anything yet. Add a sheet or a cover page in “Manage letterhead sets”.");
        }
    }

    // *** Welcome and licence ***
    private async Task Welkom()
    {
        _inst.WelkomGezien = true;
        _inst.TelemetrieGevraagd = true;   // the welcome window asks this question
        _inst.Bewaar();

        var stand = Licentie.StandLokaal();
        if (stand == Licentiestand.DemoVerlopen)
        {
            // The trial is over: no welcome window, only a message about what remains.
            await Melding.Toon(this, Taal.T("The Trial Has Ended"),
                Taal.T("The trial on this computer has ended. You'll continue with the free version: one letterhead set with one sheet on all pages, one fixed signature, and Save.\n\nFor everything (Email, Print, the full set, auto-sign and tags), enter a license key: click the text at the bottom right of the window."));
            return;
        }
        int dagen = Licentie.DagenOver();
        string tekst = stand != Licentiestand.Demo ? ""
            : dagen == 1 ? Taal.T("1 more day of everything; the counter is at the bottom right.")
            : Taal.F("{0} more days of everything; the counter is at the bottom right.", dagen);
        if (stand == Licentiestand.Demo) Demo.MarkeerGetoond();
        // Offered only when there are no sets and it was never asked; DemosetGevraagd is saved
        // right after, so the question never comes back.
        bool demosetKan = _sets!.Count == 0 && !_inst.DemosetGevraagd;   // the sample set is offered only once
        var win = new WelkomVenster(tekst, demosetKan, true, Demoset.BriefpapierBestaat(_sets));
        await win.ShowDialog(this);
        _inst.Telemetrie = win.CijfersGewenst;
        // Declining removes the anonymous id as well, not only the sending.
        if (!_inst.Telemetrie) { Telemetrie.Wis(); }   // a no also removes the anonymous id
        if (demosetKan)
        {
            _inst.DemosetGevraagd = true;
            if (win.DemosetGewenst)
            {
                var d = Demoset.MaakBriefpapier();
                if (d != null)
                {
                    _sets!.Add(d);
                    SetOpslag.Bewaar(_sets);
                    Telemetrie.Tel("demo_created", 1);
                    VulSets();
                    KiesSetNaam(d.Naam);
                    KiesSet();
                    _stand.Text = Taal.F("The sample set “{0}” is ready and selected. Drag a PDF onto a box.", d.Naam);
                }
                else _stand.Text = Taal.T("The sample set couldn't be created; make one yourself via “Manage letterhead sets”.");
            }
        }
        if (win.Afgemaakt) _inst.RondleidingAfgemaakt = true;
        _inst.Bewaar();
        Werkbij();
        if (win.NaarBriefpapier) await EigenBriefpapier();
        if (win.NaarHandtekeningen) await BeheerHandtekeningen();
    }

    /// <summary>Offers the sample letterhead set; when made, it is selected right away.</summary>
    private async Task BiedDemosetsAan()
    {
        var briefpapier = await Demoset.BiedBriefpapierAan(this, _sets!, _inst);
        if (briefpapier != null)
        {
            VulSets();
            KiesSetNaam(briefpapier.Naam);
            KiesSet();
            await Melding.Toon(this, Taal.T("The Sample Set Is Ready"),
                Taal.F("“{0}” has been created and is already selected.\n\nNow drag a PDF onto one of the three boxes and see what happens. Don't like the letterhead? Replace the sheets via “Manage letterhead sets”.", briefpapier.Naam));
        }
        Werkbij();
    }

    /// <summary>Checks the licence in the background, then refreshes the state shown.</summary>
    private async Task ControleerLicentieOpAchtergrond()
    {
        // Both licence calls run on a worker thread; only the display is refreshed on the UI
        // thread afterwards.
        await Task.Run(() => { Licentie.Stand(); Licentie.DagelijkseRonde(); });
        ToonLicentiestand();
    }

    /// <summary>The licence state at the bottom right: licence, days left in the trial, or free with the way to Pro.</summary>
    private void ToonLicentiestand()
    {
        switch (Licentie.StandLokaal())
        {
            case Licentiestand.Betaald:
                _licentie.Text = Taal.T("license ✓");
                _licentie.Foreground = Stijl.Goed;
                break;
            case Licentiestand.Demo:
                int dagen = Licentie.DagenOver();
                _licentie.Text = dagen == 1 ? Taal.T("trial: 1 day left") : Taal.F("trial: {0} days left", dagen);
                // Three days or fewer left is shown in the warning color.
                _licentie.Foreground = dagen <= 3 ? Stijl.Waarschuwing : Stijl.Gedempt;
                break;
            default:
                _licentie.Text = Functies.Pro ? Taal.T("Pro ✓") : Taal.T("free version · Pro?");
                _licentie.Foreground = Functies.Pro ? Stijl.Goed : Stijl.Gedempt;
                break;
        }
    }

    // *** Files from the system (Dock, Open With, print menu) ***
    /// <summary>Files handed over by the system. While busy or not ready yet they wait in the queue.
    /// They go to the destination chosen for the Dock (Save on the free version).</summary>
    public async Task OntvangVanSysteem(IEnumerable<IStorageItem>? items)
    {
        if (items != null)
        {
            // Before the window is ready, or during a round, items are only queued; WerkWachtrijAf
            // hands them back here once the round ends.
            if (!_klaarVoorSysteem || _bezig) { _wachtrij.AddRange(items); return; }

            var files = new List<string>();
            foreach (var item in items)
            {
                string? pad = item.TryGetLocalPath();
                if (!string.IsNullOrEmpty(pad) && Aanneembaar(pad)) files.Add(pad);
            }

            if (files.Count == 0) { Meld(GeenBestandenTekst, false); return; }

            Activate();   // bring the window to the front
            // The licence check comes after filtering, so files that would be skipped never open
            // the licence window.
            if (!await LicentieVenster.ControleerEnToon(this, false)) return;

            ControleerStandWissel();

            BriefpapierSet? gekozen = HuidigeSet();
            if (gekozen == null) { Meld(Taal.T("Choose a letterhead set first."), false); return; }
            if (gekozen.Overlays.Count == 0 && gekozen.Omslagen.Count == 0)
            {
                Meld(Taal.F("The set “{0}” doesn't do anything yet.", gekozen.Naam), false); return;
            }
            // On the free version Email and Print fall back to Save; the user is told, and the
            // files are still processed.
            var doel = DockDoel(_inst.DockBestemming);
            if (doel != _inst.DockBestemming)
                Meld(Taal.T("Email and Print are Pro; the result goes to Save."), false);

            if (!await ZorgUitvoermap(gekozen, doel, true)) return;
            string? folder = null;
            // Print-menu files sit in a temp folder, so saving "next to the original" would lose
            // them; the user picks a folder instead. The sandboxed version already has its results
            // folder.
            if (doel == Bestemming.Map && !Distributie.Sandbox && files.Exists(Afdrukmenu.InTijdelijkeMap))   // from the print menu: ask where the result goes
            {
                folder = await KiesDoelmap();
                if (folder == null) { Meld(Taal.T("No folder was chosen; nothing was saved."), false); return; }
            }

            await Verwerk(files, gekozen, doel, folder);
        }
    }

    // The free version always saves what comes in via the Dock, Open With or the print menu.
    internal static Bestemming DockDoel(Bestemming b) => Functies.Pro ? b : Bestemming.Map;

    /// <summary>Email and Print are Pro: on the free version, offer Pro first.</summary>
    private async Task<bool> MagBestemming(Bestemming waarheen)
    {
        if (waarheen == Bestemming.Map || Functies.Pro) return true;
        return await Functies.VraagPro(this, waarheen == Bestemming.Mail ? Taal.T("Email") : Taal.T("Printing"));
    }

    /// <summary>Asks where a result from the print menu should go; starts at the folder chosen last time.</summary>
    private async Task<string?> KiesDoelmap()
    {
        IStorageFolder? start = null;
        try
        {
            if (!string.IsNullOrEmpty(_inst.AfdrukDoelmap) && Directory.Exists(_inst.AfdrukDoelmap))
                start = await StorageProvider.TryGetFolderFromPathAsync(_inst.AfdrukDoelmap);
            if (start == null)
                start = await StorageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Documents);
        }
        catch (Exception) { }
        var mappen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Taal.T("Where Should the Result Go?"),
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        if (mappen == null || mappen.Count == 0) return null;
        string? pad = mappen[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(pad)) return null;
        _inst.AfdrukDoelmap = pad;
        _inst.Bewaar();
        return pad;
    }

    /// <summary>A round for a watched folder; null when nothing was processed.</summary>
    public async Task<List<Uitkomst>?> VerwerkUitBewaking(List<string> bestanden, string uitmap, BewaakteMap map)
    {
        // Null means nothing was processed; the watch has to try the files again later.
        if (_bezig || !_klaarVoorSysteem) return null;   // no overlapping round

        string naam = Path.GetFileName(map.Pad.TrimEnd('/'));
        if (!Functies.Pro)
        {
            _stand.Text = Taal.F("Watched folder “{0}”: that's Pro; nothing from the folder is processed.", naam);
            return null;
        }
        var probleem = KeuzeVoor(map, out var kz);
        if (probleem != null)
        {
            _stand.Text = Taal.F("Watched folder “{0}”: {1}", naam, probleem);
            return null;
        }

        // Emptied first so the caller never gets the outcome of an earlier, unrelated round.
        LaatsteRonde = new List<Uitkomst>();   // an earlier round must not count for this folder
        await Verwerk(bestanden, kz.Set, Bestemming.Map, uitmap, kz);
        return LaatsteRonde;
    }

    /// <summary>The sets a watched folder works with, or a text about what is missing.</summary>
    private string? KeuzeVoor(BewaakteMap map, out Setkeuze k)
    {
        k = new Setkeuze();
        string bb = map.Briefpapierset ?? "";
        // An empty name means: follow the main window's choices. "*geen*" means: no letterhead at
        // all, with an empty set.
        if (bb == "")
        {
            k.Set = HuidigeSet()!; k.BriefpapierAan = _inst.BriefpapierAan;
            // With letterhead off and no set chosen, an empty set is used so tags and signatures
            // can still be handled.
            if (k.Set == null) { if (k.BriefpapierAan) return Taal.T("choose a letterhead set first."); k.Set = new BriefpapierSet(); }   // only tags/signatures: empty set
        }
        else if (bb == "*geen*") { k.Set = new BriefpapierSet(); k.BriefpapierAan = false; }
        else
        {
            k.Set = _sets!.Find(s => s.Naam == bb)!; k.BriefpapierAan = true;
            if (k.Set == null) return Taal.F("the letterhead set “{0}” no longer exists. Choose another one in Settings.", bb);
        }
        string hs = map.Handtekeningset ?? "";
        // For signatures "*geen*" leaves Handtekening null and HandtekeningAan false, the defaults
        // of a new Setkeuze.
        if (hs == "") { k.Handtekening = HuidigeHandtekeningSet(); k.HandtekeningAan = _inst.HandtekeningAan; }
        else if (hs != "*geen*")
        {
            k.Handtekening = _htk!.Sets.Find(s => s.Naam == hs); k.HandtekeningAan = true;
            if (k.Handtekening == null) return Taal.F("the signature set “{0}” no longer exists. Choose another one in Settings.", hs);
        }
        return null;
    }

    /// <summary>Processes what came in while a round was running or the window wasn't ready.</summary>
    private async Task WerkWachtrijAf()
    {
        if (_wachtrij.Count == 0 || _bezig || !_klaarVoorSysteem) return;
        // The queue is copied and emptied first, so items that come in during the next round go
        // into a fresh queue instead of being handled twice.
        var items = new List<IStorageItem>(_wachtrij);
        _wachtrij.Clear();
        await OntvangVanSysteem(items);
    }

    /// <summary>Sandboxed Save needs a results folder (unless the set overwrites the original).</summary>
    private async Task<bool> ZorgUitvoermap(BriefpapierSet set, Bestemming waarheen, bool binnengekomen = false)
    {
        // Only the sandboxed Save needs a folder; a set that overwrites the original writes in
        // place.
        if (Distributie.Sandbox && waarheen == Bestemming.Map && !set.Overschrijven)
        {
            bool gekozen = await Uitvoermap.Zorg(this, _inst);
            // For files handed over by the system, ask once more: otherwise they are lost.
            if (!gekozen && binnengekomen)
            {
                var kies = await Melding.Vraag(this, Taal.T("Where should the results go?"),
                    Taal.T("No folder has been chosen yet, so the document wasn't saved. Choose a folder now? Otherwise it's lost."));
                if (kies) gekozen = await Uitvoermap.Kies(this, _inst);
            }
            if (gekozen)
                { _htk = HandtekeningOpslag.Lees(); VulHandtekeningSets(); Werkbij(); return true; }

            Meld(Taal.T("No folder was chosen for the results; nothing was done."), false);
            return false;
        }
        return true;
    }

    // *** Dropping ***
    private async Task OpDrop(DragEventArgs e, Bestemming waarheen)
    {
        // A drop during a round is ignored; DragOver already shows "None" then.
        if (_bezig) return;

        var namen = new List<string>();
        var items = e.Data.GetFiles();
        if (items != null)
            foreach (var item in items)
            {
                string? pad = item.TryGetLocalPath();
                if (!string.IsNullOrEmpty(pad) && Aanneembaar(pad)) namen.Add(pad);
            }

        if (namen.Count == 0)
        {
            Meld(GeenBestandenTekst, false); return;
        }

        if (!await LicentieVenster.ControleerEnToon(this, false)) return;

        ControleerStandWissel();
        BriefpapierSet? gekozen = HuidigeSet();
        if (gekozen == null) { Meld(Taal.T("Choose a letterhead set first."), false); return; }
        if (gekozen.Overlays.Count == 0 && gekozen.Omslagen.Count == 0)
        {
            Meld(Taal.F("The set “{0}” doesn't do anything yet.", gekozen.Naam), false); return;
        }

        // Email and Print first ask for Pro on the free version; Save never does.
        if (!await MagBestemming(waarheen)) return;
        if (!await ZorgUitvoermap(gekozen, waarheen, false)) return;

        await Verwerk(namen, gekozen, waarheen, null, null);
    }

    /// <summary>The sandboxed version only takes PDFs; the others also files that can be converted.</summary>
    public static bool Aanneembaar(string pad)
        => Distributie.Sandbox ? Omzetten.IsPdf(pad) : Omzetten.IsPdf(pad) || Omzetten.KanOmzetten(pad);

    public static string Afdrukroute => Taal.T("Print › PDF › Evriza Drag & Drop");
    private static string GeenBestandenTekst => Distributie.Sandbox
        ? Taal.F("PDF only: the App Store version isn't allowed to have Word or Pages convert files for it. In Word, choose {0}, or save as a PDF first.", Afdrukroute)
        : Taal.T("PDF, Word, Excel, Pages and Numbers files only; other files are skipped.");

    // *** Processing ***
    // Prepares the sets for a round: letterhead off empties the set, and what the free version
    // doesn't allow is taken out.
    internal static void BereidVoor(BriefpapierSet b, HandtekeningSet? c, HandtekeningOpslag? d, Instellingen i,
        out BriefpapierSet start, out HandtekeningSet? sh, out HandtekeningOpslag? sa)
    {
        // Works on a copy, so switching letterhead off never empties the stored set.
        start = b.Kopie();
        if (!i.BriefpapierAan)
        {
            start.Overlays.Clear(); start.Omslagen.Clear();
            start.Wachtwoord = false; start.Overschrijven = false; start.Ondertekenen = false; start.Sjabloon = false;
            // The name is used in the result's file name, giving "… - edited.pdf" when letterhead
            // is off.
            start.Naam = Taal.T("edited");   // the result is named "… - edited.pdf"
        }
        start = Functies.Beperk(start);
        // The signature set only goes along when signatures are on; otherwise null.
        sh = i.HandtekeningAan && c != null ? Functies.Beperk(c.Kopie()) : null;
        // Auto-sign rules and tags only take part with signatures on and Pro, and only when there
        // is a rule or a tag at all.
        sa = i.HandtekeningAan && Functies.Pro && d != null && (d.RegelsAan() > 0 || d.Tags.Count > 0) ? d : null;
        // Without that, tags in the document would be left as visible codes; this still removes
        // them, even on the free version or with signatures off.
        if (sa == null && d != null && d.Tags.Count > 0) sa = d.AlleenTagsOpruimen();   // otherwise only remove the tag codes
    }

    internal static Uitkomst VerwerkEen(string bron, BriefpapierSet b, Bestemming waarheen,
        HandtekeningSet? htkSet, HandtekeningOpslag? htkAlles, Adresopslag? contacten, List<BriefpapierSet> sets,
        string? doelmapWerk = null)
    {
        var klok = Stopwatch.StartNew();
        string vingerafdruk = Logboek.Vingerafdruk(bron);

        Uitkomst u;
        try
        {
            u = VerwerkEenKern(bron, b, waarheen, htkSet, htkAlles, contacten, sets, doelmapWerk);
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a failed outcome with kind "onverwacht", so the
            // batch continues with the next file.
            Logboek.Uitzondering("verwerk.onverwacht", ex, "bron", vingerafdruk);
            u = new Uitkomst { Bron = bron, Gelukt = false, Fout = ex.Message, FoutSoort = "onverwacht" };
        }

        if (u.Gelukt)
        {
            Logboek.Info("verwerk.klaar", "bron", vingerafdruk, "soort", Logboek.Beschrijf(bron), "bestemming", waarheen,
                "set", b == null ? "" : b.Naam, "paginas", u.Paginas, "bladen", u.Bladen, "omslag", u.OmslagPaginas,
                "handtekeningen", u.Handtekeningen, "wachtwoord", u.Versleuteld, "vervangen", u.Overschreven,
                "ms", klok.ElapsedMilliseconds);
        }
        else
        {
            // Every failure gets a kind and a new error code; the code is shown in the report
            // line, so a user's message can be matched to the log entry.
            if (string.IsNullOrEmpty(u.FoutSoort)) u.FoutSoort = "onbekend";
            u.FoutCode = Logboek.NieuweFoutcode();
            Logboek.Fout("verwerk.mislukt", "code", u.FoutCode, "foutsoort", u.FoutSoort, "reden", u.Fout, "bron", vingerafdruk,
                "soort", Logboek.Beschrijf(bron), "bestemming", waarheen, "set", b == null ? "" : b.Naam, "ms", klok.ElapsedMilliseconds);
            Telemetrie.Tel("fout_" + u.FoutSoort, 1);   // anonymous count of the kind of error only, never which file
        }

        return u;
    }
    private static Uitkomst VerwerkEenKern(string bron, BriefpapierSet b, Bestemming waarheen,
        HandtekeningSet? htkSet, HandtekeningOpslag? htkAlles, Adresopslag? contacten, List<BriefpapierSet> sets,
        string? doelmapWerk)
    {
        bool naarMap = waarheen == Bestemming.Map;
        string? doelmap = !string.IsNullOrEmpty(doelmapWerk) ? doelmapWerk
            : (Distributie.Sandbox ? Uitvoermap.Pad : null);
        // A file from a watched folder or from the print menu is never overwritten: a new file is written.
        if (b.Overschrijven && (doelmap != null && doelmapWerk != null || Afdrukmenu.InTijdelijkeMap(bron)))
        {
            b = b.Kopie(); b.Overschrijven = false;
        }

        bool isPdf = Omzetten.IsPdf(bron);
        if (isPdf)
        {
            if (naarMap)
                // Save: next to the original or in the chosen folder.
                return Briefpapier.Leg(bron, b, Briefpapier.BedenkDoel(bron, b, doelmap), htkSet, htkAlles, contacten, sets);
            // Email and Print work on a copy in the work folder; overwriting makes no sense there.
            var bZonderOverschrijven = b;
            if (b.Overschrijven) { bZonderOverschrijven = b.Kopie(); bZonderOverschrijven.Overschrijven = false; }
            return Briefpapier.Leg(bron, bZonderOverschrijven, Werkmap.Doel(bron, bZonderOverschrijven), htkSet, htkAlles, contacten, sets);
        }

        // Not a PDF: convert it first.
        string? tijdelijkePdf = Omzetten.NaarPdf(bron, out var mislukt);
        // A failed conversion ends this file with error kind "omzetten"; no temp file exists, so
        // there is nothing to clean up.
        if (tijdelijkePdf == null) return new Uitkomst { Bron = bron, Gelukt = false, Fout = mislukt, FoutSoort = "omzetten" };
        try
        {
            var bZonderOverschrijven = b;
            if (b.Overschrijven) { bZonderOverschrijven = b.Kopie(); bZonderOverschrijven.Overschrijven = false; }
            string doel = naarMap ? Briefpapier.BedenkDoel(bron, bZonderOverschrijven, doelmap)   // Save: next to the original
                                : Werkmap.Doel(bron, bZonderOverschrijven);
            var u = Briefpapier.Leg(tijdelijkePdf, bZonderOverschrijven, doel, htkSet, htkAlles, contacten, sets);
            // Set after Leg because Leg was given the temp file as its source.
            u.Bron = bron;   // the name in the report is that of what was dropped in, not of the temp file
            return u;
        }
        finally { Omzetten.Opruimen(tijdelijkePdf); }
    }

    private async Task Verwerk(List<string> bestanden, BriefpapierSet? set, Bestemming waarheen,
        string? doelmap = null, Setkeuze? vast = null)
    {
        _bezig = true;
        MeldTijd();
        _stand.Text = Taal.T("Working…");
        // A watched folder's choice must not leak into the saved settings, so for such a round the
        // settings are copied and only the copy gets the folder's letterhead and signature
        // switches; a normal drop works on the live settings object.
        var instVerwerk = _inst;
        HandtekeningSet? htk = HuidigeHandtekeningSet();
        if (vast != null)
        {
            instVerwerk = _inst.Kopie();
            instVerwerk.BriefpapierAan = vast.BriefpapierAan;
            instVerwerk.HandtekeningAan = vast.HandtekeningAan;
            htk = vast.Handtekening;      // a watched folder brings its own choice
        }
        // From here on only the prepared copies are used: letterhead off has emptied the set, and
        // what the free version doesn't allow has been taken out, so the original set stays
        // untouched in the list.
        BereidVoor(set!, htk, _htk, instVerwerk, out var gebruikt, out var htkSet, out var htkAlles);
        // SendReady only works when mailing and when it is allowed.
        var contactenWerk = waarheen == Bestemming.Mail && SendReady.Mag() ? _adressen : null;
        var setsWerk = contactenWerk == null ? null : _sets;
        // Signing and a password exclude each other; when both are asked for, signing is skipped
        // for the whole round and the user is told once, before any file is touched.
        bool wachtwoordVerhindert = Ondertekening.Gevraagd(gebruikt) && gebruikt.Wachtwoord;
        if (wachtwoordVerhindert) Meld(Taal.T("The set puts a password on the document; digital signing can't be applied on top of that and is skipped."), false);
        // Find the certificate before the round starts, so a problem shows up before anything is done.
        TalbeNia.Signing.Pkcs11Certificaat? cert = null;
        if (Ondertekening.Gevraagd(gebruikt) && !wachtwoordVerhindert)
        {
            // The certificate lookup runs off the UI thread before any file is processed; a
            // non-null text means it failed, and the round stops with _bezig reset so new drops
            // are accepted again.
            string? ondertekenFout = await Task.Run(() => Ondertekening.Vooraf(gebruikt, out cert));
            if (ondertekenFout != null)
            {
                _bezig = false; Werkbij(); Meld(ondertekenFout, false);
                await Melding.Toon(this, Taal.T("Can't Sign"), ondertekenFout);
                return;
            }
        }

        if (bestanden.Exists(b => !Omzetten.IsPdf(b)))
            _stand.Text = Taal.T("Converting to PDF… (the first time, macOS asks for permission)");

        // All files of the round are processed one after the other on a worker thread; VerwerkEen
        // catches its own exceptions, so one bad file gives a failed outcome instead of ending the
        // round.
        var uitkomsten = await Task.Run(() => bestanden
            .Select(b => VerwerkEen(b, gebruikt, waarheen, htkSet, htkAlles, contactenWerk, setsWerk!, doelmap))
            .ToList());
        // Kept apart from LaatsteRonde because NaarBestemming reads the SendReady finding from it
        // after the watch may have replaced LaatsteRonde.
        _laatsteUitkomsten = uitkomsten;

        int gelukt = 0;
        var klaar = new List<string>();
        foreach (var u in uitkomsten)
        {
            // Only successful results are signed, mailed or printed; failed ones only appear in
            // the report.
            if (u.Gelukt) { gelukt++; klaar.Add(u.Doel); }
            var delen = new List<string> { u.Paginas == 1 ? Taal.T("1 page") : Taal.F("{0} pages", u.Paginas),
                u.Bladen == 1 ? Taal.T("1 sheet") : Taal.F("{0} sheets", u.Bladen) };
            if (u.Handtekeningen > 0) delen.Add(u.Handtekeningen == 1 ? Taal.T("1 signature") : Taal.F("{0} signatures", u.Handtekeningen));
            if (u.OmslagPaginas > 0) delen.Add(u.OmslagPaginas == 1 ? Taal.T("+1 cover or back page") : Taal.F("+{0} cover and back pages", u.OmslagPaginas));
            if (u.Versleuteld) delen.Add(Taal.T("with password"));
            if (u.Overschreven) delen.Add(Taal.T("original replaced"));
            string beschrijving = string.Join(", ", delen);
            Meld(u.Gelukt
                ? $"{Path.GetFileName(u.Doel)}  ({beschrijving})"
                : $"{Path.GetFileName(u.Bron)} — {u.Fout}{(string.IsNullOrEmpty(u.FoutCode) ? "" : "  (" + u.FoutCode + ")")}",
                u.Gelukt, u.Gelukt && waarheen == Bestemming.Map ? u.Doel : null);   // saved results can be opened
        }
        // The free version doesn't put a password on the PDF.
        if (!Functies.Pro && set!.Wachtwoord && gelukt > 0)
            Meld(Taal.F("Note: no password. The set “{0}” protects with a password, but that's Pro.", set.Naam), false);

        // Signing comes last, after everything else has been done to the documents.
        if (Ondertekening.Gevraagd(gebruikt) && !wachtwoordVerhindert && klaar.Count > 0)
        {
            // Copied into a local so the worker lambda captures a value that no longer changes.
            var cert2 = cert;
            _stand.Text = Taal.T("Signing…");
            var pinvrager = new VensterPinVrager(this, new TalbeNia.Signing.PinTeksten());
            var ond = await Task.Run(() => Ondertekening.Onderteken(klaar, gebruikt, cert2, pinvrager));
            if (ond.Ondertekend > 0)
                Meld(ond.Ondertekend == 1 ? Taal.T("1 document signed") : Taal.F("{0} documents signed", ond.Ondertekend), true);
            if (ond.Mislukt > 0)
                Meld(ond.Mislukt == 1 ? Taal.T("1 document couldn't be signed") : Taal.F("{0} documents couldn't be signed", ond.Mislukt), false);
            if (!string.IsNullOrEmpty(ond.Melding))
                Meld(ond.Melding, ond.Ondertekend > 0 && !ond.Afgebroken);
        }

        // Email and Print get their files only after signing, so the mailed or printed file is the
        // signed one; Save needs no further step.
        if (klaar.Count > 0 && waarheen != Bestemming.Map) await NaarBestemming(klaar, waarheen, gebruikt);

        // _bezig is cleared before the final texts, the sample pair and the queue, so
        // WerkWachtrijAf below is not blocked by its own round.
        _bezig = false;
        Werkbij();
        _stand.Text = Taal.F("{0} of {1} done. Feel free to drag more.", gelukt, uitkomsten.Count);

        // The sample document saved: open the original and the result side by side.
        if (waarheen == Bestemming.Map)
        {
            // The sample pair is recognised by file name only, case-insensitive; both files must
            // still exist and the original must not have been overwritten, otherwise the two
            // windows would show the same file.
            var testpaar = uitkomsten.Find(u => u.Gelukt && !u.Overschreven
                && !string.IsNullOrEmpty(u.Bron) && File.Exists(u.Bron)
                && !string.IsNullOrEmpty(u.Doel) && File.Exists(u.Doel)
                && string.Equals(Path.GetFileName(u.Bron), Proefdocument.Bestandsnaam, StringComparison.OrdinalIgnoreCase));
            if (testpaar != null)
            {
                Uitvoer.OpenBestand(testpaar.Bron);
                Uitvoer.OpenBestand(testpaar.Doel);
                Meld(Taal.T("Original and result are open side by side: the gray tags have become your signature."), true);
            }
        }

        Werkmap.Ruim();     // clean up old work files

        // The first successful round gets a card at the top of the report.
        if (gelukt > 0 && !_inst.EersteVerwerking)
        {
            _inst.EersteVerwerking = true;
            _inst.Bewaar();
            MeldEersteSucces(klaar, waarheen);
        }

        // Anonymous counts only; no names.
        Telemetrie.Tel("docs_processed", gelukt);
        if (uitkomsten.Count > gelukt) Telemetrie.Tel("failed", uitkomsten.Count - gelukt);
        if (waarheen == Bestemming.Map) Telemetrie.Tel("saved", 1);
        int bladen = 0, handtekeningen = 0, paginas = 0;
        // Sheets and signatures count for every outcome, pages only for successful ones. Example:
        // one result with 3 pages and 1 cover page, and one failure, gives pages = 4.
        foreach (var u in uitkomsten) { bladen += u.Bladen; handtekeningen += u.Handtekeningen; if (u.Gelukt) paginas += u.Paginas + u.OmslagPaginas; }
        if (paginas > 0) Telemetrie.Tel("pages", paginas);
        if (bladen > 0) Telemetrie.Tel("letterhead_applied", bladen);
        if (handtekeningen > 0) Telemetrie.Tel("signatures_placed", handtekeningen);
        if (waarheen == Bestemming.Mail) Telemetrie.Tel("mailed", 1);
        if (waarheen == Bestemming.Printen) Telemetrie.Tel("printed", 1);
        Telemetrie.Stuur(_inst);

        // Set only at the very end; VerwerkUitBewaking first puts an empty list here, so a round
        // that stops early (signing problem) returns that empty list instead of an older round.
        if (vast != null) LaatsteRonde = uitkomsten;   // for the watch

        // Then whatever came in meanwhile.
        await WerkWachtrijAf();
    }

    public List<Uitkomst>? LaatsteRonde { get; private set; }

    private async Task NaarBestemming(List<string> bestanden, Bestemming waarheen, BriefpapierSet set)
    {
        if (waarheen == Bestemming.Mail)
        {
            _stand.Text = Taal.T("Opening message…");
            var programma = _inst.Mailprogramma;
            string naam = string.IsNullOrEmpty(_inst.MailOnderwerp)
                ? (bestanden.Count == 1 ? Path.GetFileNameWithoutExtension(bestanden[0]) : Taal.F("{0} documents", bestanden.Count))
                : _inst.MailOnderwerp;
            // A SendReady finding in this round chooses the set and fills in the recipients and salutation.
            var u = _laatsteUitkomsten!.Find(r => r.SendReady != null);
            Vondst? sr = u?.SendReady;
            if (sr != null)
            {
                string? kies = SendReady.KiesSet(sr, _adressen);
                // The set is matched by name, case-insensitive; when no set has that name, the set
                // from the round stays.
                var gevonden = _sets.Find(x => string.Equals(x.Naam, kies, StringComparison.OrdinalIgnoreCase));
                if (gevonden != null) set = gevonden;
            }
            string berichtSjabloon = set.Sjabloon ? Sjabloon.Lees(set.Naam) : "";
            if (set.Sjabloon && string.IsNullOrEmpty(berichtSjabloon))
                Meld(Taal.T("The set uses a template, but there isn't one; the message only gets a subject."), false);

            var bericht = Sjabloon.Maak(berichtSjabloon, bestanden, set.Naam, naam);
            if (sr != null)
            {
                // Recipients from the finding replace the template's To list completely; Cc and
                // Bcc are added to it, skipping addresses that are already there.
                if (sr.Aan.Count > 0) { bericht.Aan.Clear(); bericht.Aan.AddRange(sr.Aan); }
                foreach (var cc in sr.Cc) if (!bericht.Cc.Contains(cc)) bericht.Cc.Add(cc);
                foreach (var bcc in sr.Bcc) if (!bericht.Bcc.Contains(bcc)) bericht.Bcc.Add(bcc);
                if (sr.Aanhef.Length > 0)
                    bericht.Inhoud = (bericht.Inhoud ?? "").Replace("#AANHEF#", sr.Aanhef);
                Telemetrie.Tel("sendready_used", 1);   // anonymous: SendReady did something, never which recipient
            }
            // An unfilled #AANHEF# is removed.
            if (bericht.Inhoud != null) bericht.Inhoud = bericht.Inhoud.Replace("#AANHEF#", "");

            var uit = await Task.Run(() => Uitvoer.Mail(bestanden, programma, bericht));
            Meld(MetCode(uit, "mail", "programma", uit.Programma.Length > 0 ? uit.Programma : _inst.Mailprogramma.ToString()), uit.Gelukt);
        }
        else
        {
            _stand.Text = Taal.T("Sending to printer…");
            var uit = await Task.Run(() => Uitvoer.Print(bestanden, _inst.Printer));
            Meld(MetCode(uit, "printen", "printer", string.IsNullOrEmpty(_inst.Printer) ? "(standaard)" : _inst.Printer), uit.Gelukt);
        }
    }

    /// <summary>Logs the outcome of mailing or printing; a failure gets an error code in the message.</summary>
    private static string MetCode(UitvoerUitkomst uit, string soort, string sleutel, object waarde)
    {
        if (uit.Gelukt)
        {
            Logboek.Info(soort + ".klaar", sleutel, waarde, "melding", uit.Melding);
            return uit.Melding;
        }
        string code = Logboek.NieuweFoutcode();
        Logboek.Fout(soort + ".mislukt", "code", code, sleutel, waarde, "melding", uit.Melding);
        Telemetrie.Tel("fout_" + soort, 1);
        return uit.Melding + "  (" + code + ")";
    }

    // *** The report ***
    private void MeldEersteSucces(List<string> klaar, Bestemming waarheen)
    {
        // Removes the hint text only when it is the one child.
        if (_verslag.Children.Count == 1 && _verslag.Children[0].Tag == UitlegMerk) _verslag.Children.Clear();
        string eerste = klaar.Count > 0 ? klaar[0] : "";
        string tekst;
        switch (waarheen)
        {
            case Bestemming.Mail:
                tekst = Taal.T("Your first PDF is attached to a new message. From now on, that's how it goes with every letter.");
                break;
            case Bestemming.Map:
                tekst = !Distributie.Sandbox
                    ? Taal.F("Your first PDF is ready: “{0}” is next to the original. From now on, that's how it goes with every letter.", Path.GetFileName(eerste))
                    : Taal.F("Your first PDF is ready: “{0}” is in {1}. From now on, that's how it goes with every letter.", Path.GetFileName(eerste), KortePlek(Path.GetDirectoryName(eerste) ?? ""));
                break;
            default:
                tekst = Taal.T("Your first PDF has been sent to the printer. From now on, that's how it goes with every letter.");
                break;
        }
        var rij = new DockPanel();
        rij.Children.Add(new TextBlock
        {
            Text = "✓  " + tekst,
            Foreground = Stijl.Goed,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        var kaart = new Border
        {
            Child = rij,
            Background = Stijl.KaartBg,
            BorderBrush = Stijl.Kader,
            BorderThickness = new Thickness(1),
            CornerRadius = Stijl.HoekKlein,
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 6),
        };
        var weg = new Button
        {
            Name = "eersteSuccesWeg",
            Content = "✕",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 0, 2, 0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        ToolTip.SetTip(weg, Taal.T("Hide"));
        Avalonia.Automation.AutomationProperties.SetName(weg, Taal.T("Hide"));
        weg.Click += (_, _) =>
        {
            _verslag.Children.Remove(kaart);
            ToonVerslag();
        };
        DockPanel.SetDock(weg, Dock.Right);
        rij.Children.Insert(0, weg);
        _verslag.Children.Insert(0, kaart);
        ToonVerslag();
    }

    private void Meld(string tekst, bool goed, string? openen = null)
    {
        // The hint text makes room for the first real report.
        if (_verslag.Children.Count == 1 && _verslag.Children[0].Tag == UitlegMerk) _verslag.Children.Clear();
        var regel = new TextBlock
        {
            Text = (goed ? "✓  " : "✗  ") + tekst,
            Foreground = goed ? Stijl.Goed : Stijl.Waarschuwing,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (string.IsNullOrEmpty(openen))
        {
            _verslag.Children.Add(regel);
            ToonVerslag();
            return;
        }
        // A line with a result: an eye to open it and a magnifier to show it in the Finder.
        var oog = new Button { Name = "openResultaat", Content = new Avalonia.Controls.Shapes.Path {
                Data = Geometry.Parse("M 1 8 C 4 3 12 3 15 8 C 12 13 4 13 1 8 Z M 8 5.6 A 2.4 2.4 0 1 1 7.99 5.6 Z"),
                Stroke = Stijl.Gedempt, StrokeThickness = 1.5, Width = 16, Height = 16, Stretch = Stretch.Uniform }, Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(10, 1, 0, 1), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(oog, Taal.T("Open"));
        Avalonia.Automation.AutomationProperties.SetName(oog, Taal.T("Open"));
        oog.Click += (_, _) =>
        {
            if (File.Exists(openen)) Uitvoer.OpenBestand(openen);
            else Meld(Taal.F("“{0}” is no longer there.", Path.GetFileName(openen)), false);
        };
        var toon = new Button { Name = "toonInFinder", Content = new Avalonia.Controls.Shapes.Path {
            Data = Geometry.Parse("M 6 1 A 5 5 0 1 1 5.99 1 Z M 9.6 9.6 L 14 14"),
            Stroke = Stijl.Gedempt, StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round,
            Width = 14, Height = 14, Stretch = Stretch.Uniform }, Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 1, 0, 1), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(toon, Taal.T("Show in Finder"));
        Avalonia.Automation.AutomationProperties.SetName(toon, Taal.T("Show in Finder"));
        toon.Click += (_, _) =>
        {
            if (File.Exists(openen)) Uitvoer.ToonInFinder(openen);
            else Meld(Taal.F("“{0}” is no longer there.", Path.GetFileName(openen)), false);
        };
        var pad = new DockPanel();
        DockPanel.SetDock(toon, Dock.Right);
        DockPanel.SetDock(oog, Dock.Right);
        pad.Children.Add(toon);
        pad.Children.Add(oog);
        pad.Children.Add(regel);
        _verslag.Children.Add(pad);
        ToonVerslag();
    }

    /// <summary>A time stamp above each round; the report keeps at most 300 lines (the first-success card stays).</summary>
    private void MeldTijd()
    {
        if (_verslag.Children.Count == 1 && _verslag.Children[0].Tag == UitlegMerk) _verslag.Children.Clear();
        // Above 300 lines the oldest go; when a Border (the first-success card) is at the top, the
        // line after it goes instead, so the card stays.
        while (_verslag.Children.Count > 300)
            _verslag.Children.RemoveAt(_verslag.Children.Count > 1 && _verslag.Children[0] is Border ? 1 : 0);
        _verslag.Children.Add(new TextBlock
        {
            Text = DateTime.Now.ToString("HH:mm", Taal.Cultuur),
            FontSize = 11,
            Opacity = 0.55,
            Margin = new Thickness(0, _verslag.Children.Count > 0 ? 6 : 0, 0, 0),
        });
        ToonVerslag();
    }

    private void ToonVerslag()
    {
        if (_verslagVak == null) return;
        // Nothing yet: a short hint about what can be done.
        if (_verslag.Children.Count == 0)
            _verslag.Children.Add(new TextBlock
            {
                Tag = UitlegMerk,
                Text = Distributie.Sandbox
                    ? Taal.F("Drag PDFs onto Save, Email or Print, one or several at a time; this is where you'll see what happened. From Word: {0}.", Afdrukroute) + (Afdrukmenu.Aanwezig() ? "" : " " + Taal.T("(add Evriza to the print menu first, see Getting Started)"))
                    : Taal.T("Drag PDF, Word, Excel, Pages or Numbers files onto Save, Email or Print above, one or several at a time. This is where you'll then see what happened to each file."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.65,
            });
        _verslagVak.IsVisible = _inst.Formaat != 0;   // size "small": no report
        // Posted at background priority so scrolling happens after layout has measured the new
        // line.
        Dispatcher.UIThread.Post(() => _verslagVak?.ScrollToEnd(), DispatcherPriority.Background);
    }

    // *** Window events ***
    private void OpVerplaatst(object s, PixelPointEventArgs e) => BewaarPlek();
    private void OpGrootteGewijzigd(object s, EventArgs e) => PasBreedteAan();
    private void OpStandGewijzigd()
    {
        // The licence state changed elsewhere: refresh on the UI thread.
        Dispatcher.UIThread.Post(Werkbij);
    }
}
