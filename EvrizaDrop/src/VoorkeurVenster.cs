/*
 * Builds the settings window entirely in code, with two tabs: a scrolling settings page and a
 * license page. The constructor fills the controls from the Instellingen object it receives and
 * works on its own copies of the watched folders. Save copies that object, writes the control
 * values into the copy, stores it with Bewaar and exposes it as Resultaat. Cancel, closing the
 * window and "Start the Tour Again" all leave Resultaat null, so after the window closes the
 * caller reads Resultaat, RondleidingGewenst and TaalGewijzigd to learn the outcome. Some controls
 * act at once rather than on Save: the detailed-log checkbox, the telemetry checkbox, the print
 * menu setup and the full reset. VulLicentie and VulMappen clear their panels and rebuild them, so
 * they can be called again after any change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Evriza.Drop;

/// <summary>Instellingen: wat er met binnengekomen PDF's gebeurt + bewaakte mappen.</summary>
public sealed class VoorkeurVenster : Window
{
    /// <summary>
    /// Only the Save handler gives this a value, so it stays null for Cancel, the tour button and
    /// closing the window any other way.
    /// </summary>
    public Instellingen? Resultaat { get; private set; }
    /// <summary>True als de gebruiker koos om de rondleiding opnieuw te beginnen.</summary>
    public bool RondleidingGewenst { get; private set; }

    /// <summary>True als er een andere taal is gekozen; die geldt pas na een herstart.</summary>
    public bool TaalGewijzigd { get; private set; }

    /// <summary>
    /// Its item indexes line up with _printers; only the displayed labels differ, so the selected
    /// index is translated back through _printers on Save.
    /// </summary>
    private readonly ComboBox _printer;
    /// <summary>
    /// Working copies of the folders in the passed settings. The cards edit these copies and Remove
    /// deletes from this list, so the passed settings change only through the Save handler's copy.
    /// </summary>
    private readonly List<BewaakteMap> _mappen = new();
    private readonly StackPanel _mappenPaneel = new() { Spacing = 8 };
    /// <summary>
    /// Loaded once in the constructor and shared by every folder card, so a set created while the
    /// window is open does not appear in the choice lists.
    /// </summary>
    private List<string> _briefpapierNamen = new();
    private List<string> _htkNamen = new();
    private readonly TextBlock _afdrukmenuTekst;
    private readonly TextBlock _uitvoermapTekst = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300 };
    private readonly ComboBox _dock;
    private readonly RadioButton _mail, _outlook;
    private readonly TextBox _onderwerp;
    private readonly TextBlock _outlookUitleg;
    /// <summary>
    /// Index 0 always holds an empty string standing for the default printer; the printers reported
    /// by Uitvoer.Printers follow it.
    /// </summary>
    private readonly List<string> _printers = new();
    private ScrollViewer? _instellingenRol;
    private readonly ComboBox _taal = new() { Width = 280 };
    /// <summary>
    /// The same object as the constructor argument. The telemetry checkbox saves into it directly,
    /// and UitvoermapTekst falls back on its output folder path.
    /// </summary>
    private Instellingen? _huidigeInst;
    /// <summary>
    /// VulLicentie clears and refills this panel, so the license tab can be redrawn without
    /// recreating the window.
    /// </summary>
    private readonly StackPanel _licentieVak = new() { Spacing = 8, Margin = new Thickness(16) };

    public VoorkeurVenster(Instellingen b)
    {
        // huidig and _huidigeInst refer to the same object as b. The lambdas below capture huidig,
        // so changes made through it, such as UitgebreidTot, are carried along when Save copies
        // it.
        var huidig = b;
        _huidigeInst = b;
        Title = Taal.T("Evriza Drag & Drop — Settings");
        Width = 560; Height = 620; MinWidth = 480; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Because the default printer is the empty string, a saved Printer of null or "" maps back
        // to index 0, and choosing the first item saves "".
        _printers.Add("");   // standaardprinter
        _printers.AddRange(Uitvoer.Printers());
        var labels = new List<string>();
        var standaard = Uitvoer.StandaardPrinter();
        // Only the empty entry gets a generated label, for example "Default printer (X)" when the
        // system default is X, or plain "Default printer" when no default is reported.
        foreach (var n in _printers)
            labels.Add(n.Length == 0
                ? (standaard.Length > 0 ? Taal.F("Default printer ({0})", standaard) : Taal.T("Default printer"))
                : n);
        _printer = new ComboBox { ItemsSource = labels, MinWidth = 280 };
        // If the saved printer is no longer installed, IndexOf returns -1 and the default entry is
        // selected. A later Save then stores "".
        int i = _printers.IndexOf(b.Printer ?? "");
        _printer.SelectedIndex = i >= 0 ? i : 0;

        _mail = new RadioButton { Content = "Apple Mail", GroupName = "mailer" };
        _outlook = new RadioButton { Content = "Microsoft Outlook", GroupName = "mailer" };
        // If the stored program is neither value, both buttons start unchecked. Save treats
        // anything other than a checked Outlook button as Apple Mail.
        _mail.IsChecked = b.Mailprogramma == Uitvoer.Mailprogramma.AppleMail;
        _outlook.IsChecked = b.Mailprogramma == Uitvoer.Mailprogramma.Outlook;
        _onderwerp = new TextBox { Width = 280, Text = b.MailOnderwerp ?? "" };
        _outlookUitleg = new TextBlock
        {
            Text = Taal.T("Outlook only accepts the attachment, not the subject, text or addresses. With Apple Mail, those come along."),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75
        };

        // IsDefault and IsCancel let Enter and Escape trigger these buttons.
        var opslaan = new Button { Content = Taal.T("Save‖dialog"), IsDefault = true };
        var annuleer = new Button { Content = Taal.T("Cancel"), IsCancel = true };
        opslaan.Click += (_, _) => {
            // Starting from a copy of the current settings keeps every field this page doesn't
            // edit, including the log expiry set by the detailed-log checkbox.
            Resultaat = huidig.Kopie();
            // Guards against SelectedIndex -1 or an index past the list, both of which fall back
            // to the default printer "".
            Resultaat.Printer = _printer.SelectedIndex >= 0 && _printer.SelectedIndex < _printers.Count ? _printers[_printer.SelectedIndex] : "";
            Resultaat.Mailprogramma = _outlook.IsChecked == true ? Uitvoer.Mailprogramma.Outlook : Uitvoer.Mailprogramma.AppleMail;
            Resultaat.MailOnderwerp = _onderwerp.Text ?? "";
            // Each folder is copied again, so the saved settings hold their own BewaakteMap
            // objects rather than the ones the cards edited.
            Resultaat.BewaakteMappen = _mappen.ConvertAll(m => m.Kopie());
            // This mapping must match the item order of _dock: 0 Save, 1 Email, 2 Print; any other
            // index, including -1, is saved as Map.
            Resultaat.DockBestemming = _dock.SelectedIndex == 1 ? Bestemming.Mail
                                     : _dock.SelectedIndex == 2 ? Bestemming.Printen
                                     : Bestemming.Map;
            // Math.Max turns an empty selection (-1) into index 0 of Taal.Keuzes.
            string kies = Taal.Keuzes[Math.Max(0, _taal.SelectedIndex)];
            // A null stored choice is compared as "", so an unchanged language neither sets
            // TaalGewijzigd nor writes the Mac language setting.
            if (kies != (huidig.Taalkeuze ?? ""))
            {
                Resultaat.Taalkeuze = kies;
                Taal.ZetMacTaal(kies);   // de eerstvolgende Avalonia-start leest dit bij het begin
                TaalGewijzigd = true;
                Logboek.Info("taal.gekozen", "taal", kies.Length == 0 ? "auto" : kies);
            }
            // The settings are stored before the window closes, so the caller finds them saved as
            // well as in Resultaat.
            Resultaat.Bewaar(); Close();
        };
        // Resultaat is cleared explicitly, so Cancel always reports "nothing to save", whatever
        // state it was in.
        annuleer.Click += (_, _) => { Resultaat = null; Close(); };
        var knoppen = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        knoppen.Children.Add(annuleer); knoppen.Children.Add(opslaan);

        var inhoud = new StackPanel { Margin = new Thickness(18), Spacing = 10 };

        inhoud.Children.Add(new TextBlock { Text = Taal.T("Language"), FontWeight = FontWeight.SemiBold });
        var namen = new List<string>();
        foreach (var k in Taal.Keuzes) namen.Add(Taal.EigenNaam(k));
        _taal.ItemsSource = namen;
        // A stored choice that isn't in Taal.Keuzes gives IndexOf -1, which is clamped to the
        // first entry.
        _taal.SelectedIndex = Math.Max(0, Array.IndexOf(Taal.Keuzes, b.Taalkeuze ?? ""));
        inhoud.Children.Add(_taal);
        inhoud.Children.Add(Toelichting(Taal.T("Takes effect after a restart. Automatic follows the language of your Mac, or English if your Mac uses a language that isn't listed here.")));

        // Only the sandboxed build shows a fixed output folder. In both branches the Dock heading
        // follows, placed after the folder block here.
        if (Distributie.Sandbox)
        {
            inhoud.Children.Add(new TextBlock { Text = Taal.T("Save"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            _uitvoermapTekst.Text = UitvoermapTekst();
            var kies = new Button { Content = Taal.T("Choose…"), HorizontalAlignment = HorizontalAlignment.Left };
            // The label is refreshed only when Uitvoermap.Kies reports true. The other path is
            // left alone.
            kies.Click += async (_, _) => { if (await Uitvoermap.Kies(this, huidig)) _uitvoermapTekst.Text = UitvoermapTekst(); };
            var blok = new StackPanel { Spacing = 6 };
            blok.Children.Add(_uitvoermapTekst);
            blok.Children.Add(kies);
            inhoud.Children.Add(Rij(Taal.T("Folder"), blok));
            inhoud.Children.Add(Toelichting(Taal.T("Whatever you drag to Save goes into this folder, with the name of the set added. The App Store version isn't allowed to write next to the original, hence one fixed folder.")));
            inhoud.Children.Add(new TextBlock { Text = DockKop, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        }
        else inhoud.Children.Add(new TextBlock { Text = DockKop, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });

        // Pro status is read once when the window opens. The controls it disables stay that way
        // until the window is reopened.
        bool pro = Functies.Pro;
        // The item order here (Save, Email, Print) is the order the Save handler and the line
        // below depend on. Without Pro, Email and Print are disabled but can still be shown
        // selected.
        _dock = new ComboBox { Width = 280, ItemsSource = new List<ComboBoxItem>
        {
            new ComboBoxItem { Content = Taal.T("Save") },
            new ComboBoxItem { Content = pro ? Taal.T("Email") : Taal.T("Email  (Pro)"), IsEnabled = pro },
            new ComboBoxItem { Content = pro ? Taal.T("Print") : Taal.T("Print  (Pro)"), IsEnabled = pro },
        } };
        // The inverse of the mapping in the Save handler: Mail to 1, Printen to 2, anything else
        // to 0 (Save).
        _dock.SelectedIndex = b.DockBestemming == Bestemming.Mail ? 1 : b.DockBestemming == Bestemming.Printen ? 2 : 0;
        inhoud.Children.Add(Rij(Taal.T("Goes to"), _dock));
        inhoud.Children.Add(Toelichting(Taal.T("Files that come in through the Dock icon, “Open With” or the print menu go to one destination. Save is the safest: it sends nothing out.")
            + (Distributie.Sandbox ? "" : " " + Taal.T("If a PDF comes from the print menu, Save asks where it should go."))));

        inhoud.Children.Add(new TextBlock { Text = Taal.T("Print Menu"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        var klaarzetten = new Button { Content = Taal.T("Add Evriza to the Print Menu") };
        klaarzetten.Click += async (_, _) => {
            // After Afdrukmenu.Zet returns, the status text and the output folder label are
            // refreshed whether it succeeded or not. Then its message is shown.
            var (gelukt, melding) = await Afdrukmenu.Zet(this, huidig);
            WerkAfdrukmenuBij();
            _uitvoermapTekst.Text = UitvoermapTekst();   // in de sandbox kan de gebruiker daar de map kiezen
            await Melding.Toon(this, Taal.T("Print Menu"), melding);
        };
        // The sandbox build adds a step-by-step guide button next to the setup button in a
        // WrapPanel. The other build shows the setup button on its own.
        if (Distributie.Sandbox)
        {
            var stap = new Button { Content = Taal.T("Step-by-Step Guide (PDF)"), Margin = new Thickness(0, 0, 8, 6) };
            stap.Click += (_, _) => Afdrukmenu.ToonStappenplan();
            klaarzetten.Margin = new Thickness(0, 0, 8, 6);
            inhoud.Children.Add(new WrapPanel { Children = { klaarzetten, stap } });
        }
        else
            inhoud.Children.Add(klaarzetten);
        // Must be created before WerkAfdrukmenuBij is first called, because that method writes
        // into it.
        _afdrukmenuTekst = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        WerkAfdrukmenuBij();
        inhoud.Children.Add(_afdrukmenuTekst);

        var mappenKop = Functies.KopMetPro(new TextBlock { Text = Taal.T("Watched Folders"), FontWeight = FontWeight.SemiBold }, Taal.T("The watched folder"));
        mappenKop.Margin = new Thickness(0, 8, 0, 0);
        inhoud.Children.Add(mappenKop);

        // The cards edit these copies, so editing a card and then pressing Cancel leaves
        // b.BewaakteMappen untouched.
        foreach (var map in b.BewaakteMappen) _mappen.Add(map.Kopie());
        _briefpapierNamen = SetOpslag.Lees().ConvertAll(s => s.Naam);
        _htkNamen = HandtekeningOpslag.Lees().Sets.ConvertAll(s => s.Naam);
        inhoud.Children.Add(_mappenPaneel);
        // Draws one card per folder, or a "No folders yet" note when the list is empty.
        VulMappen();

        var voegToe = new Button { Content = Taal.T("Add Folder…") };
        // Without Pro the whole folder panel is disabled, not only the Add button, so existing
        // folders are shown but can't be switched, changed or removed.
        if (!pro) { voegToe.IsEnabled = false; _mappenPaneel.IsEnabled = false; }
        voegToe.Click += async (_, _) => await VoegMapToe();
        inhoud.Children.Add(voegToe);
        // The name of the subfolder that receives originals, shown inside the explanation text
        // below.
        string origs = Bewaking.Originelen;
        inhoud.Children.Add(Toelichting(Distributie.Sandbox
            ? Taal.F("Every PDF that lands in such a folder is processed automatically with the sets you choose here. The result appears in that same folder, the original in the subfolder “{0}”. For example Invoices with your letterhead, Contracts with your signature too. Works as long as Evriza is open.", origs)
            : Taal.F("Every PDF (or Word, Excel, Pages or Numbers file) that lands in such a folder is processed automatically with the sets you choose here. The result appears in that same folder, the original in the subfolder “{0}”. For example Invoices with your letterhead, Contracts with your signature too. Works as long as Evriza is open.", origs)));

        var printKop = Functies.KopMetPro(new TextBlock { Text = Taal.T("Printing"), FontWeight = FontWeight.SemiBold }, Taal.T("Printing"));
        printKop.Margin = new Thickness(0, 8, 0, 0);
        inhoud.Children.Add(printKop);
        if (!pro) _printer.IsEnabled = false;
        inhoud.Children.Add(Rij(Taal.T("Printer"), _printer));
        // A count of 1 means only the default-printer placeholder is present, so no real printer
        // was found.
        if (_printers.Count <= 1)
            inhoud.Children.Add(Toelichting(Taal.T("No printers found. Add one in System Settings › Printers & Scanners.")));

        var mailKop = Functies.KopMetPro(new TextBlock { Text = Taal.T("Emailing"), FontWeight = FontWeight.SemiBold }, Taal.T("Email"));
        mailKop.Margin = new Thickness(0, 8, 0, 0);
        inhoud.Children.Add(mailKop);
        if (!pro) { _mail.IsEnabled = false; _outlook.IsEnabled = false; }
        inhoud.Children.Add(_mail);
        inhoud.Children.Add(_outlook);
        inhoud.Children.Add(Rij(Taal.T("Subject"), _onderwerp));
        inhoud.Children.Add(_outlookUitleg);
        // The subject field is editable only for Apple Mail with Pro. The Outlook note is shown
        // only while Outlook is checked.
        void werkOnderwerpBij()
        {
            bool outlook = _outlook.IsChecked == true;
            _onderwerp.IsEnabled = !outlook && pro;
            _outlookUitleg.IsVisible = outlook;
        }
        _mail.IsCheckedChanged += (_, _) => werkOnderwerpBij();
        _outlook.IsCheckedChanged += (_, _) => werkOnderwerpBij();
        // Called once here so the initial state matches the radio buttons before any change event
        // fires.
        werkOnderwerpBij();
        inhoud.Children.Add(Toelichting(Distributie.Sandbox
            ? Taal.T("A new message opens with the documents attached, in the mail app your Mac uses by default; choose Outlook to always use Outlook. You click Send yourself.")
            : Taal.T("A new message opens with the documents attached. You click Send yourself.")));

        // Storingen zelf oplossen (altijd beschikbaar, zelfs zonder licentie of pro)
        inhoud.Children.Add(new TextBlock { Text = Taal.T("Troubleshooting"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
        // Checked only while the stored expiry still lies in the future, so an expired
        // detailed-log period shows as off.
        var uitgebreid = new CheckBox
        {
            Content = Taal.T("Detailed log (24 hours, then turns itself off)"),
            IsChecked = b.UitgebreidTot is { } t && DateTime.UtcNow < t,
        };
        uitgebreid.IsCheckedChanged += (_, _) =>
        {
            // Takes effect immediately through Logboek even if the dialog is later cancelled. The
            // value is written into huidig, and from there it reaches storage only via the Save
            // handler's copy.
            huidig.UitgebreidTot = uitgebreid.IsChecked == true ? DateTime.UtcNow.AddHours(24) : null;
            Logboek.UitgebreidTot = huidig.UitgebreidTot;
            Logboek.Info("logboek.uitgebreid", "aan", uitgebreid.IsChecked == true);
        };
        inhoud.Children.Add(uitgebreid);
        var probleem = new Button { Content = Taal.T("Report a Problem…") };
        // Opens the support window as a dialog owned by this window. The handler awaits until it
        // closes.
        probleem.Click += async (_, _) => await new SupportVenster(huidig).ShowDialog(this);
        var logKnop = new Button { Content = Taal.T("Show Log") };
        // Opens the log folder itself rather than a single log file.
        logKnop.Click += (_, _) => Uitvoer.OpenBestand(Logboek.Map);
        var rijtje = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rijtje.Children.Add(probleem);
        rijtje.Children.Add(logKnop);
        inhoud.Children.Add(rijtje);
        inhoud.Children.Add(Toelichting(Taal.T("Something not working? Report a Problem puts a small package with the log in a new email to support, without passwords or license key; you send it yourself. If support asks for more, turn on the detailed log and try again.")));
        var tour = new Button { Content = Taal.T("Start the Tour Again"), Margin = new Thickness(0, 12, 0, 0) };
        tour.Click += (_, _) =>
        {
            // The caller checks this flag after the window closes. Resultaat is cleared below, so
            // no settings are returned.
            RondleidingGewenst = true;
            Resultaat = null;        // de rondleiding is geen instelling: niets om te bewaren
            Close();
        };
        inhoud.Children.Add(tour);

        // Van schone lei beginnen (alsof de app net was geïnstalleerd)
        inhoud.Children.Add(new TextBlock { Text = Taal.T("Start Over"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        inhoud.Children.Add(new TextBlock
        {
            Text = Taal.T("Resets everything to the way it was at first launch: sets, signatures, templates, addresses, preferences and the passwords in the Keychain. Your license and trial stay as they are. The app then restarts."),
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap
        });
        var reset = new Button { Content = Taal.T("Full Reset…"), Foreground = Stijl.Fout };
        reset.Click += async (_, _) =>
        {
            // Declining the confirmation returns before anything is removed.
            if (!await Melding.Vraag(this, Taal.T("Full Reset?"),
                Taal.T("This erases all your sets, signatures, templates, SendReady addresses, preferences and the related passwords. This can't be undone.\n\nThe app will quit and then restart as if it had just been installed.")))
                return;
            // Reset.Voer returns the items it could not remove. If there are any, they are listed
            // one per line, and the app restarts in either case.
            var niet = Reset.Voer();
            if (niet.Count > 0)
                await Melding.Toon(this, Taal.T("Not everything could be removed"),
                    Taal.F("{0}\n\nThe app will restart anyway.", string.Join("\n", niet)));
            Reset.Herstart();
        };
        inhoud.Children.Add(reset);

        var tabs = new TabControl();
        var tabEerste = new TabItem { Header = Taal.T("Settings") };
        // The reference is kept in _instellingenRol for the scroll offset applied below.
        // Horizontal scrolling is disabled so wrapped text takes the window's width instead of
        // growing sideways.
        var rol = _instellingenRol = new ScrollViewer { Content = inhoud, AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        tabEerste.Content = rol;
        tabs.Items.Add(tabEerste);

        var tabLic = new TabItem { Header = Taal.T("License") };
        tabLic.Content = new ScrollViewer { Content = _licentieVak, AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        tabs.Items.Add(tabLic);

        // Voor schermtests: opent de tabblad "Instellingen" al gescrold (onzichtbaar op echte gebruik).
        if (int.TryParse(Environment.GetEnvironmentVariable("EVRIZA_DROP_ROL"), out int rol2))
            Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => _instellingenRol!.Offset = new Avalonia.Vector(0, rol2), Avalonia.Threading.DispatcherPriority.Background);

        // The buttons are added first and docked at the bottom. The tabs, added last, fill the
        // remaining space, because a DockPanel lets its last child fill by default.
        var lade = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(knoppen, Dock.Bottom);
        knoppen.Margin = new Thickness(0, 12, 0, 0);
        lade.Children.Add(knoppen);
        lade.Children.Add(tabs);
        Content = lade;

        // Runs last, after _licentieVak's hosting tab exists and _huidigeInst is set, since the
        // telemetry checkbox reads it.
        VulLicentie();
    }

    /// <summary>Vult het eigen tabblad 'Licentie'.</summary>
    private void VulLicentie()
    {
        // Cleared first so repeat calls after buying, refreshing or releasing don't stack
        // duplicate rows.
        _licentieVak.Children.Clear();
        var stand = Licentie.StandLokaal();
        var info = Licentie.Gegevens();
        string sleutel = LicentieOpslag.Sleutel();
        // A license is treated as active when a key is stored or the app is in trial or
        // ended-trial state. Only then are the end date, type, ID, seats and release button shown.
        bool actief = !string.IsNullOrEmpty(sleutel) || stand == Licentiestand.Demo || stand == Licentiestand.DemoVerlopen;

        // Titelregel + kleur van de stand
        (string standTekst, string standKleur) = stand switch
        {
            Licentiestand.Betaald         => (Taal.T("Pro — valid"),     "#2E7D32"),
            Licentiestand.Demo when Licentie.DagenOver() is var dagen
                                          => (dagen == 1 ? Taal.T("Trial — 1 day left") : Taal.F("Trial — {0} days left", dagen),
                                              dagen <= 3 ? "#9A4E20" : "#8A6D0B"),
            Licentiestand.GeenSeatsVrij   => (Taal.T("All seats taken — free version"), "#9A4E20"),
            Licentiestand.Ongeldig        => (Taal.T("Not valid — free version"),      "#B3261E"),
            Licentiestand.Gratis          => (Functies.Pro ? Taal.T("Pro (subscription)") : Taal.T("Free version"), Functies.Pro ? "#2E7D32" : "#8A6D0B"),
            _                             => (Taal.T("Trial ended — free version"), "#8A6D0B"),
        };

        var koptekstRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        koptekstRij.Children.Add(new TextBlock { Text = Taal.T("License status:"), FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        // standKleur is a hex colour string from the switch above: a trial with three days or
        // fewer left gets the warmer warning tone, a paid or Pro state gets green.
        koptekstRij.Children.Add(new TextBlock { Text = standTekst, FontSize = 16, FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse(standKleur)), VerticalAlignment = VerticalAlignment.Center });
        _licentieVak.Children.Add(koptekstRij);

        if (actief)
        {
            // The end date comes from the license data when present. Otherwise a running trial
            // uses Licentie.Einddatum, and any other state shows "ongoing".
            _licentieVak.Children.Add(Gegeven(Taal.T("End date"),
                info.VerlooptOp is { } ein ? Taal.F("{0}   (dd-mm-yyyy)", ein.ToString("dd-MM-yyyy")) : (stand == Licentiestand.Demo ? Einde() : Taal.T("ongoing")), vet: true));
        }

        // 'Koop Evriza / Vernieuw' als gelijke blokken
        var knoppenRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 6) };
        var koop = new Button { Content = Taal.T("Buy or Enter a License") };
        // After the license window closes, the tab is rebuilt to show whatever state that window
        // left behind.
        koop.Click += async (_, _) => { await LicentieVenster.ControleerEnToon(this, true); VulLicentie(); };
        var vernieuw = new Button { Content = Taal.T("Refresh License Status") };
        vernieuw.Click += async (_, _) =>
        {
            // The button is disabled and relabelled while the work runs, so it can't be started
            // twice.
            vernieuw.IsEnabled = false; vernieuw.Content = Taal.T("Working…");
            // Forget, re-evaluate, then run the daily check, all on a worker thread. The await
            // resumes on the UI thread, so the button and VulLicentie below can touch controls
            // again.
            await Task.Run(() => { Licentie.Vergeet(); Licentie.Stand(); Licentie.DagelijkseRonde(); });
            vernieuw.IsEnabled = true; vernieuw.Content = Taal.T("Refresh License Status");
            VulLicentie();
        };
        // The Store build relabels the buy button and adds a note depending on Pro. The buttons
        // themselves are the same in both builds.
        if (Distributie.Store)
        {
            koop.Content = Taal.T("Enter Evriza License");
            _licentieVak.Children.Add(Toelichting(Functies.Pro
                ? Taal.T("Pro is on. Updates come through the App Store.")
                : Taal.T("You're using the free version. Pro is a yearly subscription in the App Store; if you already have a Evriza license, enter it here.")));
        }
        knoppenRij.Children.Add(koop);
        knoppenRij.Children.Add(vernieuw);
        _licentieVak.Children.Add(knoppenRij);

        if (actief)
        {
            _licentieVak.Children.Add(Gegeven(Taal.T("License type"), Soort(info, stand)));

            // In trial state there is no key, so a dash is shown. Otherwise the key is shown
            // through Functies.SleutelMetTonen.
            if (string.IsNullOrEmpty(sleutel)) _licentieVak.Children.Add(Gegeven(Taal.T("License ID"), "—"));
            else
            {
                var idRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                idRij.Children.Add(new TextBlock { Text = Taal.T("License ID"), Width = 130, VerticalAlignment = VerticalAlignment.Center });
                idRij.Children.Add(Functies.SleutelMetTonen(sleutel));
                _licentieVak.Children.Add(idRij);
            }

            // A seat limit of 0 or less hides the seats row altogether.
            if (info.SeatLimiet > 0)
                _licentieVak.Children.Add(Gegeven(Taal.T("Seats"), Taal.F("{0} of {1} in use", info.SeatsGebruikt, info.SeatLimiet)));

            _licentieVak.Children.Add(new TextBlock { Text = Taal.T("License use permitted for:"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            _licentieVak.Children.Add(Gegeven(Taal.T("Administrator(s)"), string.IsNullOrEmpty(info.Eigenaar) ? "—" : info.Eigenaar));
            _licentieVak.Children.Add(Gegeven(Taal.T("Username"), CloudLicentie.Gebruikersnaam()));

            // The note appears only when SendReady or certificate signing exists in this build.
            // Its wording depends on whether the license allows signing.
            if (SendReady.Beschikbaar || Ondertekening.InDezeVersie)
                _licentieVak.Children.Add(Toelichting(Licentie.MagOndertekenen()
                    ? Taal.T("SendReady and signing with a certificate are included in this license.")
                    : Taal.T("SendReady and signing with a certificate are a separate paid option (the SendReady license) and are off for this license. The button with the little elephant in the main window offers its own trial.")));
            _licentieVak.Children.Add(new TextBlock
            {
                Text = Taal.T("We reserve the right to deactivate the license in case of misuse."),
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 8, 0, 0)
            });

            var meldAf = new Button { Content = Taal.T("Release This Computer"), Margin = new Thickness(0, 6, 0, 0) };
            // Without a stored key, during a trial for instance, there is no seat to release, so
            // the button is disabled.
            meldAf.IsEnabled = !string.IsNullOrEmpty(sleutel);
            meldAf.Click += async (_, _) =>
            {
                if (!await Melding.Vraag(this, Taal.T("Release This Computer"),
                    Taal.T("The seat becomes available for another computer. After that, you can't process files on this Mac until you enter the key again.\n\nContinue?")))
                    return;
                // Licentie.MeldAf runs off the UI thread. The tab is rebuilt afterwards to show
                // the new state.
                await Task.Run(() => Licentie.MeldAf());
                VulLicentie();
            };
            _licentieVak.Children.Add(meldAf);
            _licentieVak.Children.Add(Toelichting(Taal.T("Want to use the license on another computer? Release this computer; the seat then becomes available. Unlike on Windows, deleting the app does NOT free the seat — macOS has no uninstall step that could report it.")));
        }

        // Anonieme gebruiksstatistieken
        var telVink = new CheckBox
        {
            Content = Distributie.Store
                ? Taal.T("Share anonymous usage statistics with Evriza (no name, no email address; off until you turn it on)")
                : Taal.T("Share anonymous usage statistics with Evriza (no name, no email address; on by default)"),
            IsChecked = _huidigeInst != null && _huidigeInst.Telemetrie,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // This choice is saved immediately through _huidigeInst.Bewaar, independent of Save or
        // Cancel. It also records that the user has been asked.
        telVink.IsCheckedChanged += (_, _) =>
        {
            if (_huidigeInst is null) return;
            _huidigeInst.Telemetrie = telVink.IsChecked == true;
            _huidigeInst.TelemetrieGevraagd = true;
            _huidigeInst.Bewaar();
            // Turning sharing off also calls Telemetrie.Wis.
            if (!_huidigeInst.Telemetrie) Telemetrie.Wis();
        };
        _licentieVak.Children.Add(telVink);
        var watWord = new Button
        {
            Content = Taal.T("What exactly is sent?"),
            Background = null, BorderThickness = new Thickness(0),
            Foreground = Stijl.Link, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left
        };
        // The dialog text embeds Telemetrie.Overzicht, read at the moment the button is clicked.
        watWord.Click += async (_, _) => await Melding.Toon(this, Taal.T("What Is Sent"),
            Taal.F("Only counts, the version and the type of Mac. Never your name, email address, file names, document contents, license key or IP address.\n\nWhat's ready to send right now:\n\n{0}", Telemetrie.Overzicht()));
        _licentieVak.Children.Add(watWord);

        // Geïnstalleerde versie (onderaan, kleiner)
        _licentieVak.Children.Add(new TextBlock
        {
            Text = Taal.F("Installed version   {0}", Licentie.Versie),
            FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 12, 0, 0),
        });

        // An empty message from VersieGeblokkeerd falls back to a generic text, so the warning is
        // never shown blank.
        if (Licentie.VersieGeblokkeerd(out string boodschap))
        {
            _licentieVak.Children.Add(new TextBlock
            {
                Text = "⚠ " + (boodschap.Length > 0 ? boodschap : Taal.T("This version can no longer be used.")),
                TextWrapping = TextWrapping.Wrap, Foreground = Stijl.Fout
            });
        }
    }

    private string Einde()
    {
        // Used only for a running trial that has no end date in the license data. A null date
        // shows as a dash.
        var d = Licentie.Einddatum();
        return d is null ? "—" : Taal.F("{0}   (dd-mm-yyyy)", d.Value.ToString("dd-MM-yyyy"));
    }

    /// <summary>Leesbare licentiesoort, als die er is; anders een veilig stukje terug.</summary>
    private static string Soort(LicentieOpslag o, Licentiestand stand)
    {
        // Checked in order: trial states first, then a stored license kind, then the seat count
        // (for example 5 gives "5 user(s)"), and otherwise a dash.
        if (stand == Licentiestand.Demo) return Taal.T("trial");
        if (stand == Licentiestand.DemoVerlopen) return Taal.T("trial (ended)");
        if (!string.IsNullOrEmpty(o.Soort)) return Licentie.SoortTekst(o.Soort);
        if (o.SeatLimiet > 0) return Taal.F("{0} user(s)", o.SeatLimiet);
        return "—";
    }

    /// <summary>
    /// The fixed 130-unit label width lines the values up in one column. vet makes both label and
    /// value semibold.
    /// </summary>
    private static Control Gegeven(string label, string waarde, bool vet = false) =>
        new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Children =
            {
                new TextBlock { Text = label, Width = 130,
                    FontWeight = vet ? FontWeight.SemiBold : FontWeight.Normal, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = waarde, FontWeight = vet ? FontWeight.SemiBold : FontWeight.Normal,
                    TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
            }
        };

    private static string DockKop => Taal.T("Dock Icon, Open With and Print Menu");

    private void WerkAfdrukmenuBij()
    {
        // Only Afdrukmenu.Aanwezig decides which text is shown; the product name is passed in as a
        // format argument.
        _afdrukmenuTekst.Text = Afdrukmenu.Aanwezig()
            ? Taal.F("It's there. In any app: Print › PDF (bottom left) › “{0}”.", "Evriza Drag & Drop")
            : Taal.F("Not there yet. Once it is, you can print to Evriza from any app: Print › PDF (bottom left) › “{0}”.", "Evriza Drag & Drop");
    }

    private string UitvoermapTekst()
    {
        // The path from Uitvoermap wins when it is set. Otherwise the path stored in the settings
        // is used, and if both are empty a "not chosen yet" text is returned.
        string v = !string.IsNullOrEmpty(Uitvoermap.Pad) ? Uitvoermap.Pad : _huidigeInst!.UitvoermapPad;
        return string.IsNullOrEmpty(v) ? Taal.T("not chosen yet (you'll be asked the first time you use Save)") : v;
    }

    private void VulMappen()
    {
        // Rebuilds every card from _mappen, so any add or remove only has to change the list and
        // call this.
        _mappenPaneel.Children.Clear();
        if (_mappen.Count == 0)
            _mappenPaneel.Children.Add(Toelichting(Taal.T("No folders yet.")));
        foreach (var map in _mappen)
            _mappenPaneel.Children.Add(MapKaart(map));
    }

    /// <summary>Een bewaakte map met de instellingen die er per map bij horen.</summary>
    private Control MapKaart(BewaakteMap map)
    {
        // PrefixCharacterEllipsis trims from the start, so the folder's own name at the end of the
        // path stays visible. The tooltip carries the full path.
        var aan = new CheckBox { IsChecked = map.Aan, Content = new TextBlock { Text = KortPad(map.Pad), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.PrefixCharacterEllipsis } };
        ToolTip.SetTip(aan, map.Pad);
        // Writes straight into the working copy in _mappen, which the Save handler copies.
        aan.IsCheckedChanged += (_, _) => map.Aan = aan.IsChecked == true;
        var weg = new Button { Content = Taal.T("Remove‖watched folder"), Margin = new Thickness(8, 0, 0, 0) };
        // Removes this exact object by reference, then redraws the whole panel.
        weg.Click += (_, _) => { _mappen.Remove(map); VulMappen(); };
        var kop = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        kop.Children.Add(aan);
        Grid.SetColumn(weg, 1);
        kop.Children.Add(weg);

        var blok = new StackPanel { Spacing = 6 };
        blok.Children.Add(kop);
        blok.Children.Add(Rij(Taal.T("Letterhead"), Keuzelijst(_briefpapierNamen, Taal.T("No letterhead"), map.Briefpapierset, v => map.Briefpapierset = v)));
        blok.Children.Add(Rij(Taal.T("Signature"), Keuzelijst(_htkNamen, Taal.T("No signature"), map.Handtekeningset, v => map.Handtekeningset = v)));
        return new Border { BorderBrush = Stijl.Kader, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 10), Child = blok };
    }

    /// <summary>Briefpapier of handtekening, per bewaakte map: dezelfde als in het hoofdvenster,
    /// of "Geen" (niets toevoegen).</summary>
    private static ComboBox Keuzelijst(List<string> namen, string geen, string? kies, Action<string> zet)
    {
        // Vaste sleutels, vertaalbare labels.
        kies ??= "";
        // Two fixed keys come first: "" for "same as main window" and "*geen*" for none. labels
        // runs parallel to waarden, so one index selects both.
        var waarden = new List<string> { "", "*geen*" };
        var labels = new List<string> { Taal.T("Same as main window"), geen };
        foreach (var n in namen) { waarden.Add(n); labels.Add(n); }
        // A stored set that no longer exists stays selectable under a marked label. For example,
        // names A and B with stored C gives the keys "", *geen*, A, B, C, and index 4 is selected
        // and shown as "C (no longer exists)".
        if (!waarden.Contains(kies))   // de gekozen set bestaat niet meer
        {
            waarden.Add(kies);
            labels.Add(Taal.F("{0} (no longer exists)", kies));
        }
        // SelectedIndex is set before the handler is attached, so showing the initial choice does
        // not call zet.
        var lijst = new ComboBox { Width = 280, ItemsSource = labels, SelectedIndex = waarden.IndexOf(kies) };
        lijst.SelectionChanged += (_, _) => {
            // An empty selection (-1) is ignored instead of writing a value.
            if (lijst.SelectedIndex >= 0) zet(waarden[lijst.SelectedIndex]);
        };
        return lijst;
    }

    private async Task VoegMapToe()
    {
        // Only one folder can be picked. An empty or cancelled result returns without changes.
        var gekozen = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Taal.T("Folder for Evriza to Watch"),
            AllowMultiple = false
        });
        if (gekozen is null || gekozen.Count == 0) return;
        var pad = gekozen[0].TryGetLocalPath();
        // A folder without a local file system path is ignored.
        if (string.IsNullOrEmpty(pad)) return;
        // Bewaking.Bezwaar checks the path against the folders already listed. A non-null result
        // is an objection to show, and the folder is then not added.
        var fout = Bewaking.Bezwaar(pad, _mappen);
        if (fout is not null)
        { await Melding.Toon(this, Taal.T("Watched Folder"), fout); return; }
        // Only the sandbox build stores a bookmark for the folder. If one can't be made, or
        // outside the sandbox, an empty string is stored.
        _mappen.Add(new BewaakteMap { Pad = pad, Bladwijzer = Distributie.Sandbox ? MacBladwijzer.Maak(pad) ?? "" : "" });
        VulMappen();
    }

    /// <summary>Thuismap als ~ in de zichtbare tekst; de tooltip toont het volledige pad.</summary>
    private static string KortPad(string pad)
    {
        // An ordinal prefix match against the home folder: with home /Users/a, the path
        // /Users/a/Docs becomes ~/Docs. Without a home path, the path is returned unchanged.
        string thuis = Afdrukmenu.EchteThuismap();
        return !string.IsNullOrEmpty(thuis) && pad.StartsWith(thuis, StringComparison.Ordinal)
            ? "~" + pad[thuis.Length..]
            : pad;
    }

    /// <summary>
    /// The shared style for small, dimmed explanatory text used throughout both tabs.
    /// </summary>
    private static Control Toelichting(string tekst) => new TextBlock
    {
        Text = tekst, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75
    };

    private static Control Rij(string label, Control control)
    {
        // The control is left-aligned so it keeps its own width. The 90-unit label is docked left,
        // and the control takes the rest of the row.
        control.HorizontalAlignment = HorizontalAlignment.Left;
        return new DockPanel
        {
            Children = {
                new TextBlock { Text = label, Width = 90, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, [DockPanel.DockProperty] = Dock.Left },
                control
            }
        };
    }
}
