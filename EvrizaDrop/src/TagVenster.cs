/*
 * Shows and edits the tags kept in a HandtekeningOpslag, where each tag pairs a name, a signature
 * file and a size percentage. The constructor builds the fixed layout once with Bouw and then
 * calls Vul. Vul rebuilds every tag card from _opslag.Tags after each change and keeps _gekozen
 * pointing at a tag that is still in the list. Edits change the store's objects directly and
 * mostly save at once with Bewaar, and closing the window saves again. Outside Pro, the controls
 * that change tags or tag settings are disabled.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop
{
    public sealed class TagVenster : Avalonia.Controls.Window
    {
        /// <summary>
        /// Shared store: the tag list, the prefix and the remove-text setting are read from it and
        /// written back to it directly, so changes show up in it before any save.
        /// </summary>
        private readonly HandtekeningOpslag _opslag;
        private readonly Avalonia.Controls.StackPanel _lijst;
        private readonly Avalonia.Controls.TextBox _voorvoegsel;
        private readonly Avalonia.Controls.CheckBox _tekstWeg;
        private readonly Avalonia.Controls.TextBox _code;
        private readonly Avalonia.Controls.TextBlock _maten;
        /// <summary>
        /// Selected tag; it decides which card is highlighted with the large preview and which code
        /// goes in _code. Vul resets it to null when the list is empty and otherwise to a tag in
        /// the list.
        /// </summary>
        private Tag _gekozen;

        public TagVenster(HandtekeningOpslag b)
        {
            _lijst = new Avalonia.Controls.StackPanel { Spacing = 6 };
            _voorvoegsel = new Avalonia.Controls.TextBox { Width = 190 };
            _tekstWeg = new Avalonia.Controls.CheckBox { Content = Taal.T("Remove the tag text from the output file") };
            _code = new Avalonia.Controls.TextBox { Width = 340, IsReadOnly = true, FontFamily = new Avalonia.Media.FontFamily("Menlo, Consolas, monospace") };
            _maten = new Avalonia.Controls.TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            // Must be set before Bouw runs, because Bouw reads the prefix and the remove-text
            // setting from the store.
            _opslag = b ?? HandtekeningOpslag.Lees();

            Title = Taal.T("Working with Tags");
            Width = 820;
            Height = 740;
            MinWidth = 680;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = Bouw();
            // Fills the list and selects the first tag, so the code box and size text have content
            // when the window opens.
            Vul();
        }

        private Avalonia.Controls.Control Bouw()
        {
            var uitleg = new Avalonia.Controls.TextBlock
            {
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Text = Taal.T("With a tag, you decide in the document itself where a signature goes. You put a short code in the text at that position — preferably in white or in a very small font, so it doesn't stand out. During processing, the code is replaced by the signature.")
            };
            _tekstWeg.IsChecked = _opslag.TagTekstWeg;
            // Writes straight into the store on every toggle; it reaches disk only when Bewaar
            // runs, at the latest on closing.
            _tekstWeg.IsCheckedChanged += (s, e) => { _opslag.TagTekstWeg = _tekstWeg.IsChecked == true; };
            _tekstWeg.Margin = new Avalonia.Thickness(0, 14, 0, 8);
            _voorvoegsel.Text = _opslag.TagVoorvoegsel;
            // The prefix is committed on focus loss, not per keystroke. Input is trimmed, and
            // blank input falls back to ">#>", so "  ##  " becomes "##". Vul then redraws the
            // cards because their codes come from Tagcode.
            _voorvoegsel.LostFocus += (s, e) =>
            {
                var t = (_voorvoegsel.Text ?? "").Trim();
                _opslag.TagVoorvoegsel = t.Length == 0 ? ">#>" : t;
                _voorvoegsel.Text = _opslag.TagVoorvoegsel;
                Vul();
            };
            var vpaneel = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            vpaneel.Children.Add(new Avalonia.Controls.TextBlock { Text = Taal.T("Code that starts a tag"), Width = 220, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            vpaneel.Children.Add(_voorvoegsel);

            var lijstkop = new Avalonia.Controls.TextBlock { Text = Taal.T("Tags and their signatures"), FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Avalonia.Thickness(0, 14, 0, 6) };
            var kader = new Avalonia.Controls.Border
            {
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = Stijl.Kader,
                CornerRadius = new Avalonia.CornerRadius(6),
                Padding = new Avalonia.Thickness(10),
                Child = new Avalonia.Controls.ScrollViewer
                {
                    Content = _lijst,
                    Height = 280,
                    AllowAutoHide = false,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
                }
            };
            var toevoegen = new Avalonia.Controls.Button { Content = Taal.T("+ Add Tag"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            toevoegen.Click += async (s, e) => await VoegToe();
            var wat = new Avalonia.Controls.TextBlock { Margin = new Avalonia.Thickness(0, 16, 0, 6), Text = Taal.F("Put this in your Word or Excel document:     {0}[tagname]-[size]%", _opslag.TagVoorvoegsel) };
            var kopieer = new Avalonia.Controls.Button { Content = Taal.T("Copy") };
            // Copies the selected tag's full code. If no clipboard is available nothing is copied,
            // but the click is still counted in telemetry.
            kopieer.Click += async (s, e) =>
            {
                if (Clipboard is not null)
                {
                    await Clipboard.SetTextAsync(_code.Text ?? "");
                }
                Telemetrie.Tel("tags_used", 1);
            };
            var codeRij = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
            codeRij.Children.Add(_code);
            codeRij.Children.Add(kopieer);

            var sluit = new Avalonia.Controls.Button
            {
                Content = Taal.T("Close"),
                IsCancel = true,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            sluit.Click += (s, e) => Close();
            // Saves on every close path, including the close button, Escape through IsCancel and
            // the title bar.
            Closing += (s, e) => _opslag.Bewaar();

            sluit.Margin = new Avalonia.Thickness(22, 12, 22, 16);

            var inhoud = new Avalonia.Controls.StackPanel { Spacing = 0 };
            inhoud.Margin = new Avalonia.Thickness(22, 18, 22, 0);
            inhoud.Children.Add(Functies.ProBalk(Taal.T("Signature Tags"), Taal.T("Tags only work in Pro. In the free version, no signature is placed, but the code is still removed from your document.")));
            // Only these three controls are disabled here; the per-card buttons are gated
            // separately in Kaart, and the copy button stays active.
            bool pro = Functies.Pro;
            _tekstWeg.IsEnabled = pro;
            vpaneel.IsEnabled = pro;
            toevoegen.IsEnabled = pro;
            inhoud.Children.Add(uitleg);
            inhoud.Children.Add(_tekstWeg);
            inhoud.Children.Add(vpaneel);
            inhoud.Children.Add(lijstkop);
            inhoud.Children.Add(kader);
            inhoud.Children.Add(toevoegen);
            inhoud.Children.Add(wat);
            inhoud.Children.Add(codeRij);
            inhoud.Children.Add(_maten);

            // The close button is docked at the bottom before the scroller is added, so the
            // scroller fills the rest and the button stays visible when the content scrolls.
            var wrap = new Avalonia.Controls.DockPanel();
            Avalonia.Controls.DockPanel.SetDock(sluit, Avalonia.Controls.Dock.Bottom);
            wrap.Children.Add(sluit);
            wrap.Children.Add(new Avalonia.Controls.ScrollViewer { Content = inhoud });
            return wrap;
        }

        /// <summary>
        /// Throws away all cards and builds them again, so every handler that changes tags or the
        /// selection ends by calling this to keep the display in step.
        /// </summary>
        private void Vul()
        {
            _lijst.Children.Clear();
            if (_opslag.Tags.Count == 0)
            {
                // With no tags, the list holds a start action instead. It opens the introduction
                // dialog and rebuilds afterwards, because that dialog gets the store and may add
                // tags.
                _lijst.Children.Add(AutoTekenVenster.LeegBegin(Taal.T("There are no tags yet."), async () =>
                {
                    var k = new KennismakingVenster(_opslag, Proefsoort.Tag, null);
                    await k.ShowDialog(this);
                    Vul();
                }));
                _gekozen = null;
            }
            else
            {
                // Keeps the current selection if it is still in the list, and otherwise falls back
                // to the first tag; after the selected tag is removed, the first tag becomes
                // selected.
                if (_gekozen == null || !_opslag.Tags.Contains(_gekozen))
                {
                    _gekozen = _opslag.Tags[0];
                }
                for (int i = 0; i < _opslag.Tags.Count; i++)
                {
                    _lijst.Children.Add(Kaart(i, _opslag.Tags[i]));
                }
            }
            WerkCodeBij();
        }

        /// <summary>
        /// Builds one card for tag t at position i in the list; the card's buttons and click act on
        /// that position or tag.
        /// </summary>
        private Avalonia.Controls.Control Kaart(int i, Tag t)
        {
            // The card's buttons use this index. It stays correct only because Vul rebuilds all
            // cards after each removal, so older indices are never reused.
            int bewaar = i;
            bool actief = t == _gekozen;
            var naamR = new Avalonia.Controls.TextBlock
            {
                Text = _opslag.Tagcode(t),
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                FontFamily = new Avalonia.Media.FontFamily("Menlo, Consolas, monospace")
            };
            var maat = new Avalonia.Controls.TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = t.Bestand + "  ·  " + t.Grootte + "%: " + Maat(t.Grootte) };
            var stapel = new Avalonia.Controls.StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            stapel.Children.Add(naamR);
            stapel.Children.Add(maat);

            bool pro = Functies.Pro;
            var formaat = new Avalonia.Controls.Button { Content = Taal.T("Size…"), IsEnabled = pro };
            formaat.Click += async (s, e) => await Formaat(bewaar);
            var kies = new Avalonia.Controls.Button { Content = Taal.T("Signature…"), IsEnabled = pro };
            kies.Click += async (s, e) => await KiesHandtekening(bewaar);
            var weg = new Avalonia.Controls.Button { Content = "×", Width = 30, Padding = new Avalonia.Thickness(0), IsEnabled = pro };
            Avalonia.Controls.ToolTip.SetTip(weg, Taal.T("Remove this tag"));
            weg.Click += (s, e) =>
            {
                _opslag.Tags.RemoveAt(bewaar);
                Vul();
            };
            var knoppen = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            knoppen.Children.Add(formaat);
            knoppen.Children.Add(kies);
            knoppen.Children.Add(weg);

            var rij = new Avalonia.Controls.Grid
            {
                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*,Auto")
            };
            // Only the selected card gets the larger size preview (110); the others show a small
            // 60x36 thumbnail of the signature file.
            var voorbeeld = actief
                ? MaatVoorbeeld.Maak(t.Bestand, t.Grootte, 110)
                : Handtekeningbeeld.Vakje(t.Bestand, 60, 36);
            voorbeeld.Margin = new Avalonia.Thickness(0, 0, 12, 0);
            rij.Children.Add(voorbeeld);
            Avalonia.Controls.Grid.SetColumn(stapel, 1);
            rij.Children.Add(stapel);
            Avalonia.Controls.Grid.SetColumn(knoppen, 2);
            rij.Children.Add(knoppen);

            var kaart = new Avalonia.Controls.Border
            {
                Child = rij,
                Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(actief ? "#228A6D0B" : "#18FFFFFF"), 1),
                BorderThickness = new Avalonia.Thickness(1),
                BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(actief ? "#8A6D0B" : "#30808A78"), 1),
                CornerRadius = new Avalonia.CornerRadius(6),
                Padding = new Avalonia.Thickness(10, 8, 8, 8),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            // Clicking anywhere on the card selects it and rebuilds the list, so the highlight,
            // the preview and the code box move to this tag.
            kaart.PointerPressed += (s, e) => { _gekozen = t; Vul(); };
            return kaart;
        }

        // De breedte die een percentage geeft op een A4-pagina.
        private static string Maat(int pct)
        {
            // Uses 210 mm as the A4 width: 40% gives 210 × 40 / 100 = 84, shown as "84 mm wide on
            // A4". The output is rounded to whole millimetres in invariant culture.
            double mm = 210.0 * pct / 100.0;
            return Taal.F("{0} mm wide on A4", mm.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Fills the code box and the size help for the selected tag, and clears both when nothing
        /// is selected; the example uses the prefix plus the tag name with "-40%".
        /// </summary>
        private void WerkCodeBij()
        {
            _code.Text = _gekozen == null ? "" : _opslag.Tagcode(_gekozen);
            _maten.Text = _gekozen == null ? "" : Taal.F(
                "The number sets how big the signature will be: the higher, the bigger. You can use a different number at each position, for example {0}-40%.\n25%: {1}   |   40%: {2}",
                _opslag.TagVoorvoegsel + _gekozen.Naam, Maat(25), Maat(40));
        }

        /// <summary>
        /// Adds a tag in steps, and backing out at any step adds nothing. It needs at least one
        /// signature in the library, then asks for a name and then for a signature.
        /// </summary>
        private async System.Threading.Tasks.Task VoegToe()
        {
            if (Handtekeningbieb.Alles().Count == 0)
            {
                await Melding.Toon(this, Taal.T("No Signature Yet"), Taal.T("Add a signature first; a tag without a signature does nothing."));
                return;
            }
            var n = new TekstVraag(Taal.T("Add Tag"), Taal.T("What's the tag called? This name goes into the code."), "");
            await n.ShowDialog(this);
            // A null result means the name dialog was cancelled, as opposed to confirmed empty.
            if (n.Resultaat == null)
            {
                return;
            }
            var naam = (n.Resultaat ?? "").Trim();
            if (naam.Length == 0)
            {
                return;
            }
            // Removes spaces, hyphens, percent signs and semicolons from the name, so "my tag-1"
            // becomes "mytag1". A name made only of those characters is rejected below.
            naam = naam.Replace(" ", "").Replace("-", "").Replace("%", "").Replace(";", "");
            if (naam.Length == 0)
            {
                return;
            }
            var kiezer = new HandtekeningKiezen(_opslag, false);
            await kiezer.ShowDialog(this);
            if (string.IsNullOrEmpty(kiezer.Gekozen))
            {
                return;
            }
            // New tags start at 25% and become selected. They are saved right away rather than
            // only on close.
            var t = new Tag { Naam = naam, Bestand = kiezer.Gekozen, Grootte = 25 };
            _opslag.Tags.Add(t);
            _gekozen = t;
            _opslag.Bewaar();
            Vul();
        }

        /// <summary>
        /// Changes the size of the tag at index i. The range check guards against an index that no
        /// longer matches the list.
        /// </summary>
        private async System.Threading.Tasks.Task Formaat(int i)
        {
            if (i < 0 || i >= _opslag.Tags.Count)
            {
                return;
            }
            var t = _opslag.Tags[i];
            var venster = new TekstVraag(Taal.T("Tag Size"),
                Taal.F("Size as a percentage of the page width (1-100).\n25% is {0}.", Maat(25)),
                t.Grootte.ToString(System.Globalization.CultureInfo.InvariantCulture));
            await venster.ShowDialog(this);
            if (venster.Resultaat == null)
            {
                return;
            }
            // Only a plain integer from 1 to 100 is accepted. Input such as "0", "150" or "25%" is
            // ignored silently and leaves the size unchanged.
            if (int.TryParse((venster.Resultaat ?? "").Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int waarde)
                && waarde >= 1 && waarde <= 100)
            {
                t.Grootte = waarde;
                _opslag.Bewaar();
                Vul();
            }
        }

        /// <summary>
        /// Replaces only the signature file of the tag at index i; its name and size stay as they
        /// are. A cancelled or empty choice changes nothing.
        /// </summary>
        private async System.Threading.Tasks.Task KiesHandtekening(int i)
        {
            if (i < 0 || i >= _opslag.Tags.Count)
            {
                return;
            }
            var kiezer = new HandtekeningKiezen(_opslag, false);
            await kiezer.ShowDialog(this);
            if (string.IsNullOrEmpty(kiezer.Gekozen))
            {
                return;
            }
            _opslag.Tags[i].Bestand = kiezer.Gekozen;
            _opslag.Bewaar();
            Vul();
        }
    }
}
