/*
 * Shows, for one kind of signing chosen at construction, what Evriza does to a letter: the left
 * page is the input and the right page is the engine's output, both rendered from PDFs that
 * Kennismaking.Proef writes into its temporary folder. Edits to the fields restart a short timer,
 * and the timer's tick runs a preview; each preview takes a round number so an older background
 * result that finishes late is dropped. Nothing in the stored settings changes until the main
 * button adopts the set, rule or tags; after that, a second click on it closes the window with
 * Verder. Closing stops the timer and deletes the temporary folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalbeNia;

namespace Evriza.Drop
{
    /// <summary>
    /// KENNISMAKING - "Hoe werkt het?" bij het eerste gebruik.
    ///
    /// Het laat het resultaat zien, niet de uitleg: een voorbeeldbrief gaat
    /// door de echte engine, zodat wat je ziet precies is wat er uitkomt.
    ///
    /// Het verandert niets aan de instellingen: pas de knop onderaan legt
    /// de keuze vast. "Ik regel het zelf" sluit het venster met Verder.
    ///
    /// Een eigen PDF mag wel, maar dan komt uit de proef altijd en alleen
    /// een kopie; het origineel blijft onaangeroerd.
    /// </summary>
    public sealed class KennismakingVenster : Window
    {
        /// <summary>
        /// The user's signature store: previews only read its tag prefix, and only Hoofdknop
        /// changes and saves it.
        /// </summary>
        readonly HandtekeningOpslag _opslag;
        /// <summary>
        /// May be null; only adopting a set uses it, to select that set in the main window.
        /// </summary>
        readonly Instellingen _inst;

        /// <summary>
        /// Set to true just before Close by "set it up myself" or by the main button's second
        /// click; a plain Close leaves it false.
        /// </summary>
        public bool Verder { get; private set; }
        bool Gewijzigd { set => _aangepast = value; }
        bool _aangepast;

        /// <summary>
        /// Fixed for the window's lifetime; it picks the title, the step texts, which inputs appear
        /// and what the main button adopts.
        /// </summary>
        readonly Proefsoort _soort;

        readonly TextBox _naam = new() { Width = 240 };
        readonly TextBox _tagnaam = new() { Width = 160 };
        /// <summary>
        /// Size as a percentage of the A4 page width; Grootte rounds the slider value to a whole
        /// percent.
        /// </summary>
        readonly Slider _grootte = new() { Minimum = 4, Maximum = 35, Width = 170, Value = 8 };
        readonly TextBlock _grootteTekst = new() { VerticalAlignment = VerticalAlignment.Center, Width = 120 };
        /// <summary>
        /// Read-only; WerkCodeBij fills it with the initials tag code that Copy puts on the
        /// clipboard.
        /// </summary>
        readonly TextBox _code = new() { Width = 230, IsReadOnly = true, FontFamily = new FontFamily("Menlo, Consolas, monospace") };
        readonly Button _handtekening = new() { HorizontalContentAlignment = HorizontalAlignment.Left };

        readonly Image _voorBeeld = new() { Stretch = Avalonia.Media.Stretch.Uniform };
        readonly Image _naBeeld = new() { Stretch = Avalonia.Media.Stretch.Uniform };
        readonly TextBlock _voorKop = new() { FontWeight = FontWeight.SemiBold };
        readonly TextBlock _naKop = new() { FontWeight = FontWeight.SemiBold };
        readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Visible only while the preview runs on the user's own PDF, so they can go back to the
        /// sample letter.
        /// </summary>
        readonly Button _terug = Link(Taal.T("× back to the sample letter"));
        readonly Button _zelf = Link(Taal.T("I'd rather set it up myself →"));
        readonly Button _hoofd = new() { Padding = new Thickness(18, 8) };
        readonly Button _open = new() { Content = Taal.T("Open in Preview"), IsEnabled = false };
        /// <summary>
        /// Hidden until adoption, and then shown only outside the sandbox.
        /// </summary>
        readonly Button _word = new() { Content = Taal.T("Sample Letter in Word on Your Desktop"), IsVisible = false };

        /// <summary>
        /// Debounce timer: a burst of edits leads to one preview, 350 ms after the last edit.
        /// </summary>
        readonly DispatcherTimer _wacht = new() { Interval = TimeSpan.FromMilliseconds(350) };

        /// <summary>
        /// The signature file used for previews and adoption; it starts as the sample set's
        /// signature.
        /// </summary>
        string _bestand = "";
        /// <summary>
        /// Empty means the sample letter is used; otherwise the preview runs on a copy of this
        /// file.
        /// </summary>
        string _eigenPdf = "";
        /// <summary>
        /// Path of the latest "after" PDF, or empty after an error; Open in Preview uses it.
        /// </summary>
        string _na = "";
        /// <summary>
        /// Incremented by every Ververs call; a call whose number is no longer current discards
        /// what it computed.
        /// </summary>
        int _ronde;
        /// <summary>
        /// Set once the main button has adopted something; previews then stop overwriting the
        /// status, and the main button closes the window.
        /// </summary>
        bool _overgenomen;

        public KennismakingVenster(HandtekeningOpslag b, Proefsoort soort, Instellingen inst = null)
        {
            // Without a store from the caller, the saved one is read, so the tag prefix and the
            // later saves refer to the real settings.
            _opslag = b ?? HandtekeningOpslag.Lees();
            _inst = inst;
            _soort = soort;
            Title = Taal.F("{0} — How It Works", Kopregel());
            Width = 1040;
            Height = 780;
            MinWidth = 880;
            MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Initial values are set before the change handlers are attached, so filling them in
            // here doesn't start the timer.
            _bestand = Kennismaking.StandaardHandtekening();
            _naam.Text = Kennismaking.Gebruikersnaam();
            _naam.Watermark = Taal.T("Your name as it appears below your letters");
            _tagnaam.Text = Kennismaking.VoorbeeldTag;

            Content = Bouw();

            // Bijna-realtime: elke wijziging doorrekenen, na een korte pauze
            _wacht.Tick += (_, _) => { _wacht.Stop(); Ververs(); };
            // Every keystroke restarts the timer instead of starting a preview at once.
            _naam.TextChanged += (_, _) => Straks();
            _tagnaam.TextChanged += (_, _) => { WerkCodeBij(); Straks(); };
            // PropertyChanged fires for every property of the slider, so anything other than Value
            // is ignored.
            _grootte.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty) return;
                WerkCodeBij();
                Straks();
            };

            // Opruimen deletes the whole temporary folder, including the PDFs on screen and the
            // copy that Open in Preview uses.
            Closed += (_, _) => { _wacht.Stop(); Kennismaking.Opruimen(); };

            WerkCodeBij();
            WerkHandtekeningBij();
            Telemetrie.Tel("tryout_shown");
            Telemetrie.Tel("tryout_" + Soortnaam(soort) + "_shown");
            // The first preview runs when the window opens; the returned task isn't awaited.
            Opened += (_, _) => Ververs();
        }

        /// <summary>Het woord voor de soort, voor de telling.</summary>
        static string Soortnaam(Proefsoort p) => p switch
        {
            Proefsoort.VasteSet => "set",
            Proefsoort.Automatisch => "auto",
            _ => "tag",
        };

        string Kopregel() => _soort switch
        {
            Proefsoort.VasteSet => Taal.T("Fixed Signature Sets"),
            Proefsoort.Automatisch => Taal.T("Auto-sign"),
            _ => Taal.T("Signature Tags"),
        };

        /// <summary>
        /// A button without background, border or padding, in link colour with a hand cursor.
        /// </summary>
        static Button Link(string tekst) => new()
        {
            Content = tekst,
            Background = null,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Foreground = Stijl.Link,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };

        /// <summary>
        /// Builds the layout: title and explanation, three step cards, the inputs for this kind,
        /// the two pages with an arrow between them, a status line, and the action row at the
        /// bottom.
        /// </summary>
        Control Bouw()
        {
            var kop = new TextBlock { Text = Kopregel(), FontSize = 24, FontWeight = FontWeight.SemiBold };
            var uitleg = new TextBlock
            {
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Text = Taal.T("On the left, a letter as you write it; on the right, the same letter after Evriza has processed it. Change something and watch — this is only a preview: nothing in your settings changes until you click the button at the bottom right.")
            };

            // Exactly three texts per kind, because the loop below reads indexes 0 to 2.
            string[] stappen = _soort switch
            {
                Proefsoort.VasteSet => [
                    Taal.T("A set is a short list: which signature, in which position, on which pages."),
                    Taal.T("This set puts initials at the bottom right of every page and the signature on the last one."),
                    Taal.T("Choose the set in the main window and turn on the checkbox: every PDF you drag gets it."),
                ],
                Proefsoort.Automatisch => [
                    Taal.T("Your name is at the bottom of your letters. Evriza looks for it."),
                    Taal.T("A rule says: wherever that name appears, the signature goes just above it."),
                    Taal.T("Every PDF you drag or print after that is signed this way. No clicking needed."),
                ],
                _ => [
                    Taal.T("Mainly for initials: put a short code in your document wherever initials should go - in the footer, for example, so they appear on every page."),
                    Taal.T("You decide the position and the size, per page: 8% is initials, 20% a signature below the letter. Unlike auto-sign, this doesn't look for your name."),
                    Taal.T("During processing, each code is replaced by the image, and the codes themselves disappear."),
                ],
            };
            var rij = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                Margin = new Thickness(0, 14, 0, 12)
            };
            for (int i = 0; i < 3; i++)
            {
                var stap = Stap(i + 1, stappen[i]);
                // The outer cards get no outer margin, and neighbouring cards get 8 on each side,
                // which gives 16 between cards.
                stap.Margin = new Thickness(i == 0 ? 0 : 8, 0, i == 2 ? 0 : 8, 0);
                Grid.SetColumn(stap, i);
                rij.Children.Add(stap);
            }

            var invoer = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 12)
            };
            // A fixed set needs only a signature; auto-sign also needs the name to search for;
            // tags need the name, size and code of the initials tag.
            if (_soort == Proefsoort.Automatisch)
                invoer.Children.Add(Veld(Taal.T("Your name"), _naam));
            if (_soort == Proefsoort.Tag)
            {
                invoer.Children.Add(Veld(Taal.T("Initials tag name"), _tagnaam));
                var rij2 = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                rij2.Children.Add(_grootte);
                rij2.Children.Add(_grootteTekst);
                invoer.Children.Add(Veld(Taal.T("Initials size"), rij2));

                var kopieer = new Button { Content = Taal.T("Copy") };
                kopieer.Click += async (_, _) => await Kopieer();
                var code = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                code.Children.Add(_code);
                code.Children.Add(kopieer);
                invoer.Children.Add(Veld(Taal.T("Initials code"), code));
            }

            _handtekening.Click += async (_, _) => await KiesHandtekening();
            var maken = new Button { Content = Taal.T("Make Your Own from a Photo…") };
            ToolTip.SetTip(maken, Taal.T("Create a transparent signature from a photo or with the camera"));
            maken.Click += async (_, _) => await MaakHandtekening();
            var mogelijkheden = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            mogelijkheden.Children.Add(_handtekening);
            mogelijkheden.Children.Add(maken);
            invoer.Children.Add(Veld(Taal.T("Signature"), mogelijkheden));

            // Papier tegenover papier
            var blad = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
            // Left page, in the grid's default column 0; the arrow goes in the Auto column 1 and
            // the result in column 2.
            blad.Children.Add(Blad(_voorKop, _voorBeeld));
            var pijl = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
            pijl.Children.Add(new TextBlock { Text = "→", FontSize = 30, Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Center });
            pijl.Children.Add(new TextBlock { Text = "Evriza", FontSize = 11, Opacity = 0.6, HorizontalAlignment = HorizontalAlignment.Center });
            Grid.SetColumn(pijl, 1);
            blad.Children.Add(pijl);
            var na = Blad(_naKop, _naBeeld);
            Grid.SetColumn(na, 2);
            blad.Children.Add(na);

            _terug.IsVisible = false;
            // Going back clears the own PDF and refreshes at once, without waiting for the timer.
            _terug.Click += (_, _) => { _eigenPdf = ""; Ververs(); };

            var status = new StackPanel { Spacing = 2, Margin = new Thickness(0, 10, 0, 0) };
            status.Children.Add(_status);
            status.Children.Add(_terug);

            var eigenKnop = new Button { Content = Taal.T("Try It on Your Own PDF…") };
            eigenKnop.Click += async (_, _) => await KiesEigenPdf();

            // Leesbaar opens a copy named after the kind in the temporary folder; if copying
            // fails, the original path is opened.
            _open.Click += (_, _) =>
            {
                // Wat de knop toont, is wat je opent
                if (_na.Length > 0) Uitvoer.OpenBestand(Kennismaking.Leesbaar(_na, _soort));
            };
            _word.Click += (_, _) => ZetWord();
            // Leaves the tryout without adopting anything, but with Verder set.
            _zelf.Click += (_, _) => { Verder = true; Close(); };
            _zelf.VerticalAlignment = VerticalAlignment.Center;
            // IsCancel lets Escape close the window too.
            var sluit = new Button { Content = Taal.T("Close"), IsCancel = true };
            sluit.Click += (_, _) => Close();

            _hoofd.Content = _soort switch
            {
                Proefsoort.VasteSet => Taal.T("Create This Set for Me"),
                Proefsoort.Automatisch => Taal.T("Turn On This Rule for Me"),
                _ => Taal.T("Create This Tag for Me")
            };
            _hoofd.Classes.Add("accent");
            _hoofd.Click += async (_, _) => await Hoofdknop();

            // Acties onder, de uitleg boven
            var actie = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto"),
                Margin = new Thickness(22, 10, 22, 16)
            };
            eigenKnop.Margin = new Thickness(0, 0, 8, 0);
            _open.Margin = new Thickness(0, 0, 8, 0);
            actie.Children.Add(eigenKnop);
            Grid.SetColumn(_open, 1); actie.Children.Add(_open);
            Grid.SetColumn(_word, 2); actie.Children.Add(_word);
            _zelf.Margin = new Thickness(0, 0, 16, 0);
            Grid.SetColumn(_zelf, 4); actie.Children.Add(_zelf);
            sluit.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(sluit, 5); actie.Children.Add(sluit);
            Grid.SetColumn(_hoofd, 6); actie.Children.Add(_hoofd);

            // The top block is docked above, the status below, and the pages fill the rest because
            // they are added last.
            var boven = new StackPanel { Children = { kop, uitleg, rij, invoer } };
            var midden = new DockPanel { Margin = new Thickness(22, 18, 22, 0) };
            DockPanel.SetDock(boven, Dock.Top);
            DockPanel.SetDock(status, Dock.Bottom);
            midden.Children.Add(boven);
            midden.Children.Add(status);
            midden.Children.Add(blad);

            // The action row is docked at the bottom, and the middle, added last, takes the
            // remaining height.
            var inhoud = new DockPanel();
            DockPanel.SetDock(actie, Dock.Bottom);
            inhoud.Children.Add(actie);
            inhoud.Children.Add(midden);
            return inhoud;
        }

        /// <summary>
        /// A card with a round numbered badge on the left and wrapping text beside it.
        /// </summary>
        static Control Stap(int nr, string tekst)
        {
            var bolletje = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = Stijl.Actief,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = nr.ToString(CultureInfo.InvariantCulture),
                    FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(Avalonia.Media.Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var rij = new DockPanel();
            DockPanel.SetDock(bolletje, Dock.Left);
            rij.Children.Add(bolletje);
            rij.Children.Add(new TextBlock { Text = tekst, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });
            return new Border
            {
                Child = rij,
                Background = Stijl.KaartBg,
                BorderBrush = Stijl.Kader,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10)
            };
        }

        /// <summary>
        /// A small, dimmed label above the control.
        /// </summary>
        static Control Veld(string naam, Control inhoud)
        {
            var s = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 22, 6) };
            s.Children.Add(new TextBlock { Text = naam, FontSize = 12, Opacity = 0.75 });
            s.Children.Add(inhoud);
            return s;
        }

        /// <summary>
        /// A white "sheet" holding the page image, centred, with its heading above it.
        /// </summary>
        static Control Blad(TextBlock kop, Image beeld)
        {
            var vak = new Border
            {
                Background = new SolidColorBrush(Avalonia.Media.Colors.White),
                BorderBrush = Stijl.VakjeRand,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = beeld
            };
            var s = new DockPanel();
            kop.Margin = new Thickness(0, 0, 0, 6);
            kop.HorizontalAlignment = HorizontalAlignment.Center;
            DockPanel.SetDock(kop, Dock.Top);
            s.Children.Add(kop);
            s.Children.Add(vak);
            return s;
        }

        // ---------------------------------------------------- de proef ----

        /// <summary>Rekent pas door na een korte pauze, zodat niet elke
        /// toetsaanslag een nieuwe proef start.</summary>
        void Straks()
        {
            // Stopping before starting restarts the full interval, so only the last of a series of
            // changes leads to a tick.
            _wacht.Stop();
            _wacht.Start();
        }

        /// <summary>De gekozen grootte in procenten.</summary>
        int Grootte => (int)Math.Round(_grootte.Value);

        /// <summary>
        /// Builds prefix + cleaned name + "-" + size + "%", with "&gt;#&gt;" as the prefix when the
        /// store has none, as Proef uses; for example "paraaf" at 8 gives "&gt;#&gt;paraaf-8%", and
        /// the size label gives 210 × 8 / 100 = 16.8, shown as "8% = 17 mm". SchoneTagnaam strips
        /// '-' and '%', so these occur only as separators.
        /// </summary>
        void WerkCodeBij()
        {
            string vv = string.IsNullOrEmpty(_opslag.TagVoorvoegsel) ? ">#>" : _opslag.TagVoorvoegsel;
            _code.Text = vv + Kennismaking.SchoneTagnaam(_tagnaam.Text) + "-" + Grootte + "%";
            double mm = 210.0 * Grootte / 100.0;
            _grootteTekst.Text = Grootte + "% = " + mm.ToString("0", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// Rebuilds the signature button with a thumbnail of the current file and puts the full
        /// path in its tooltip.
        /// </summary>
        void WerkHandtekeningBij()
        {
            var inhoud = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            inhoud.Children.Add(Handtekeningbeeld.Vakje(_bestand, 44, 26));
            inhoud.Children.Add(new TextBlock
            {
                Text = Taal.T("Choose Another…"),
                VerticalAlignment = VerticalAlignment.Center
            });
            _handtekening.Content = inhoud;
            ToolTip.SetTip(_handtekening, _bestand);
        }

        /// <summary>
        /// Copies every input on the UI thread first, so the background run works on one consistent
        /// snapshot even if the user keeps typing.
        /// </summary>
        async Task Ververs()
        {
            int ronde = ++_ronde;
            bool automatisch = _soort == Proefsoort.Automatisch;
            string naam = (_naam.Text ?? "").Trim();
            string tagnaam = _tagnaam.Text;
            int grootte = Grootte;
            string eigen = _eigenPdf;
            string bestand = _bestand;

            // With an empty name, auto-sign has nothing to search for: no run starts and the old
            // pages stay; the round number has already been raised, so a run still in progress is
            // discarded.
            if (automatisch && naam.Length == 0)
            {
                Toon(Taal.T("Enter your name: that's what the rule looks for."), Stijl.Waarschuwing);
                return;
            }

            // De kern voert uit op de achtergrond; hier wordt alleen getekend.
            var uitkomst = await Task.Run(() => Kennismaking.Proef(_opslag, _soort, naam, bestand, tagnaam, grootte, eigen));
            // A newer call has started while this one waited; its result wins.
            if (ronde != _ronde) return;

            bool opEigen = eigen.Length > 0;
            _terug.IsVisible = opEigen;

            // De kop zegt wat je ziet: bij een eigen bestand het bestand en
            // eventueel de pagina, anders de voorbeeldbrief.
            _voorKop.Text = opEigen
                ? (uitkomst.Pagina > 1
                    ? Taal.F("{0}  —  page {1}", Path.GetFileName(eigen), uitkomst.Pagina)
                    : Path.GetFileName(eigen))
                : _soort == Proefsoort.Tag
                    ? Taal.T("The letter as you write it — with the codes in it")
                    : Taal.T("The letter as you write it");
            _naKop.Text = Taal.T("What comes out");

            // On an error both pages are cleared and Open is disabled, so no stale result can be
            // opened.
            if (uitkomst.Fout.Length > 0)
            {
                _voorBeeld.Source = null;
                _naBeeld.Source = null;
                _na = "";
                _open.IsEnabled = false;
                Toon(uitkomst.Fout, Stijl.Fout);
                return;
            }

            // Both files are rendered at the same page, at 520 wide; Proef picks it as the last
            // page with a placement for a set and the first one otherwise.
            var voor = await Voorbeeldblad.Maak(uitkomst.Voor, 520, uitkomst.Pagina);
            Bitmap na = await Voorbeeldblad.Maak(uitkomst.Na, 520, uitkomst.Pagina);
            // Checked again because rendering also yields to newer calls.
            if (ronde != _ronde) return;

            _voorBeeld.Source = voor;
            _naBeeld.Source = na;
            _na = uitkomst.Na;
            _open.IsEnabled = uitkomst.Na.Length > 0;

            // After adoption the status holds the adoption message, so later previews leave it
            // alone.
            if (_overgenomen) return;
            Toon(Uitleg(uitkomst, opEigen, naam), uitkomst.Gezet > 0 ? Stijl.Goed : Stijl.Waarschuwing);
        }

        /// <summary>
        /// Picks the status text: a success text per kind when anything was placed, with a note
        /// about unknown tag names; otherwise a hint about unknown names, about the own PDF, or
        /// that nothing was found.
        /// </summary>
        string Uitleg(Proefuitkomst u, bool opEigen, string naam)
        {
            if (u.Gezet > 0)
            {
                // The count picks the singular or plural text; for example, auto-sign on an own
                // PDF with the name found twice gives "✓ 2 signatures placed, above …".
                string uit = _soort switch
                {
                    Proefsoort.VasteSet =>
                        u.Pagina > 1
                        ? Taal.F("✓ {0} signatures placed: initials at the bottom right of every page and the signature on the last page. A set doesn't look at the text — the position is fixed, wherever the name is.", u.Gezet)
                        : Taal.F("✓ {0} signatures placed: initials at the bottom right and the signature on the last page. A set doesn't look at the text — the position is fixed, wherever the name is.", u.Gezet),
                    Proefsoort.Automatisch => opEigen
                        ? (u.Gezet == 1 ? Taal.F("✓ 1 signature placed, above “{0}”.", naam) : Taal.F("✓ {0} signatures placed, above “{1}”.", u.Gezet, naam))
                        : (u.Gezet == 1 ? Taal.F("✓ 1 signature placed, above “{0}”, 42 mm wide. Exactly the same happens in your own letters.", naam) : Taal.F("✓ {0} signatures placed, above “{1}”, 42 mm wide. Exactly the same happens in your own letters.", u.Gezet, naam)),
                    _ => opEigen
                        ? u.Gezet == 1
                            ? Taal.T("✓ 1 signature placed at the position of the code(s); the codes have been removed from the PDF.")
                            : Taal.F("✓ {0} signatures placed at the position of the code(s); the codes have been removed from the PDF.", u.Gezet)
                        : Taal.F("✓ {0} placed: the initials at the bottom right and the signature below the letter, each at the position of its code; the codes are gone. Put the initials code in your document's footer and it appears on every page. Make the codes white or very small, and no one will see them.", u.Gezet),
                };
                // Proef works on a copy in the temporary folder, so the user's file itself is not
                // written.
                if (opEigen) uit += " " + Taal.T("Your own file wasn't touched; this is a copy.");
                if (u.Onbekend > 0) uit += "\n" + Taal.F("⚠ There are also {0} tag code(s) with a name that doesn't exist.", u.Onbekend);
                return uit;
            }
            if (u.Onbekend > 0)
                return Taal.T("⚠ There is a tag code, but with a name that doesn't exist. Check the spelling.");
            if (opEigen)
                return _soort == Proefsoort.Automatisch
                    ? Taal.F("“{0}” isn't in this PDF. If your name appears differently, change it above. If it's a scan, it has no text to search.", naam)
                    : Taal.T("There's no tag code in this PDF. Put the code (Copy) in your document and make a new PDF of it.");
            return Taal.T("Nothing was found.");
        }

        /// <summary>
        /// Shows the text in the status line in the given colour: good, warning or error.
        /// </summary>
        void Toon(string tekst, IBrush kleur)
        {
            _status.Text = tekst;
            _status.Foreground = kleur;
        }

        /// <summary>
        /// Cancelling the picker leaves an empty choice and changes nothing; a new choice refreshes
        /// at once instead of through the timer.
        /// </summary>
        async Task KiesHandtekening()
        {
            var keuze = new HandtekeningKiezen(_opslag, false);
            await keuze.ShowDialog(this);
            if (string.IsNullOrEmpty(keuze.Gekozen)) return;
            _bestand = keuze.Gekozen;
            WerkHandtekeningBij();
            await Ververs();
        }

        /// <summary>
        /// Same flow as choosing, but for a newly created signature; empty means nothing was made.
        /// </summary>
        async Task MaakHandtekening()
        {
            string nieuw = await HandtekeningKiezen.Maken(this, null);
            if (string.IsNullOrEmpty(nieuw)) return;
            _bestand = nieuw;
            WerkHandtekeningBij();
            await Ververs();
        }

        /// <summary>
        /// Only a local file path can be passed to Proef; a cancelled picker or a storage item
        /// without a local path leaves the preview unchanged.
        /// </summary>
        async Task KiesEigenPdf()
        {
            var kies = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Taal.T("Choose a PDF to Try It On"),
                AllowMultiple = false,
                FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("PDF") { Patterns = ["*.pdf"] }]
            });
            if (kies == null || kies.Count == 0) return;
            string pad = kies[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(pad)) return;
            _eigenPdf = pad;
            await Ververs();
        }

        /// <summary>
        /// There may be no clipboard; the usage is counted either way.
        /// </summary>
        async Task Kopieer()
        {
            if (Clipboard != null) await Clipboard.SetTextAsync(_code.Text ?? "");
            Telemetrie.Tel("tags_used");
        }

        /// <summary>
        /// De leesbare proef als Word voorbeeld op het bureaublad, bij tags
        /// met de initialencode en de handtekeningcode erin.
        /// </summary>
        void ZetWord()
        {
            // The signature code is built like the initials code, with a fixed 20%, for example
            // ">#>handtekening-20%"; MaakWord puts it above the blank space and the initials code
            // below the name. Other kinds pass empty strings, which become empty paragraphs.
            string vv = string.IsNullOrEmpty(_opslag.TagVoorvoegsel) ? ">#>" : _opslag.TagVoorvoegsel;
            string codes = _soort == Proefsoort.Tag ? (_code.Text ?? "") : "";
            string tweede = _soort == Proefsoort.Tag ? vv + Kennismaking.HandtekeningTag + "-" + 20 + "%" : "";
            // MaakWord returns "" when there is no target folder or writing fails.
            string doc = Kennismaking.MaakWord(_soort, _naam.Text, codes, tweede);
            if (doc.Length == 0)
            {
                Toon(Taal.T("The Word file couldn't be put on the desktop."), Stijl.Fout);
                return;
            }
            Uitvoer.OpenBestand(doc);
            // Buiten de sandbox ligt het echt op het bureaublad; binnen belandt
            // het in een andere map, en dan moeten we dat zeggen.
            string naam = Path.GetFileName(doc);
            // Inside the sandbox the file lands in a different folder, so the message names that
            // folder instead of the desktop.
            Toon(Distributie.Sandbox
                ? Taal.F("✓ “{0}” is in the folder “{1}” and is opening. Drag that file onto the Save box of Evriza Drag & Drop: it's converted to PDF and signed, exactly as you just saw. That's also how it will go with your own letters.", naam, Path.GetFileName(Path.GetDirectoryName(doc) ?? ""))
                : Taal.F("✓ “{0}” is on your desktop and is opening. Drag that file onto the Save box of Evriza Drag & Drop: it's converted to PDF and signed, exactly as you just saw. That's also how it will go with your own letters.", naam),
                Stijl.Goed);
        }

        /// <summary>
        /// The first click adopts the current choice into the store; after that the button has
        /// become "Go to …", and a click closes the window with Verder.
        /// </summary>
        async Task Hoofdknop()
        {
            if (_overgenomen)
            {
                Verder = true;
                Close();
                return;
            }
            switch (_soort)
            {
                case Proefsoort.VasteSet:
                {
                    var set = Kennismaking.VasteSet(_bestand);
                    // Matched by name, case-insensitively, so adopting again replaces the earlier
                    // set instead of adding a copy.
                    int nr = _opslag.Sets.FindIndex(x => string.Equals(x.Naam, set.Naam, StringComparison.OrdinalIgnoreCase));
                    // Twee setten is pro, ook bij het overnemen.
                    if (nr < 0 && !Functies.NogEenHtkSet(_opslag.Sets))
                    {
                        // No set of that name exists yet and Functies.NogEenHtkSet refuses another
                        // one: the pro prompt is shown, nothing is saved and the tryout is not
                        // marked as adopted.
                        await Functies.VraagPro(this, Taal.T("A second signature set"));
                        return;
                    }
                    if (nr < 0) Functies.MaakPlaatsHtk(_opslag.Sets);
                    // An existing set is replaced in place and keeps its position in the list.
                    if (nr >= 0) _opslag.Sets[nr] = set; else _opslag.Sets.Add(set);
                    _opslag.Bewaar();

                    // Without settings the set is saved but not selected or switched on in the
                    // main window.
                    if (_inst != null)
                    {
                        _inst.GekozenHandtekeningSet = set.Naam;
                        _inst.HandtekeningAan = true;
                        _inst.Bewaar();
                    }
                    Toon(Taal.F("✓ The set “{0}” is ready, selected in the main window, and the checkbox is on. Every PDF you drag now gets initials and a signature. To change the position or the pages, go to Signature Sets.", set.Naam), Stijl.Goed);
                    _hoofd.Content = Taal.T("Go to Signature Sets →");
                    break;
                }
                case Proefsoort.Automatisch:
                {
                    string naam = (_naam.Text ?? "").Trim();
                    // Checked again here because the main button can be clicked while the preview
                    // shows the "enter your name" warning.
                    if (naam.Length == 0)
                    {
                        await Melding.Toon(this, Taal.T("No Name"), Taal.T("First enter the name that appears below your letters."));
                        return;
                    }
                    var regel = Kennismaking.Regel(naam, _bestand);
                    // An existing rule with the same search text, in any case, is replaced;
                    // otherwise the rule is added.
                    int nr = _opslag.Regels.FindIndex(r => string.Equals(r.Zoek, naam, StringComparison.CurrentCultureIgnoreCase));
                    if (nr >= 0) _opslag.Regels[nr] = regel; else _opslag.Regels.Add(regel);
                    _opslag.Bewaar();

                    Toon(Taal.F("✓ The rule is on. Every PDF that contains “{0}” will be signed from now on — including what you drag onto the boxes or print. If your name also appears in a footer or on an invoice, choose a search text in Auto-sign that only appears below your letters. You can also turn it off there.", naam), Stijl.Goed);
                    _hoofd.Content = Taal.T("Go to Auto-sign →");
                    break;
                }
                default: // Tag
                {
                    // Cleaned the same way as in the preview, so the saved tag matches the code
                    // shown and copied.
                    string tn = Kennismaking.SchoneTagnaam(_tagnaam.Text);
                    var bestaand = _opslag.Tags.Find(x => string.Equals(x.Naam, tn, StringComparison.CurrentCultureIgnoreCase));
                    if (bestaand == null)
                    {
                        bestaand = new Tag { Naam = tn };
                        _opslag.Tags.Add(bestaand);
                    }
                    bestaand.Bestand = _bestand;
                    bestaand.Grootte = Grootte;

                    // The signature tag is created with the current file at 20% only when it is
                    // missing; an existing one keeps its own file and size.
                    var tweede = _opslag.Tags.Find(x => string.Equals(x.Naam, Kennismaking.HandtekeningTag, StringComparison.CurrentCultureIgnoreCase));
                    if (tweede == null)
                    {
                        tweede = new Tag { Naam = Kennismaking.HandtekeningTag, Bestand = _bestand, Grootte = 20 };
                        _opslag.Tags.Add(tweede);
                    }
                    _opslag.Bewaar();

                    // Puts the initials code on the clipboard, as the message below says, and
                    // counts tag use.
                    await Kopieer();
                    Toon(Taal.F("✓ Two tags are ready: {0} (on your clipboard) for initials, and {1} for the signature. Put the initials code in your document's footer and the other one below your letter, make them white, and drag the file onto a box.", _opslag.Tagcode(bestaand), _opslag.Tagcode(tweede)), Stijl.Goed);
                    _hoofd.Content = Taal.T("Go to Signature Tags →");
                    break;
                }
            }
            // Only reached when a case ran to its break; the early returns above leave the window
            // unadopted.
            _overgenomen = true;
            Gewijzigd = true;
            _zelf.IsVisible = false;
            // The Word sample is offered only outside the sandbox.
            _word.IsVisible = !Distributie.Sandbox;
            Telemetrie.Tel("tryout_adopted");
            Telemetrie.Tel("tryout_" + Soortnaam(_soort) + "_adopted");
        }

    }
}
