/*
 * Lets the user place a signature on a 400 by 566 model sheet and choose its image, size and
 * pages, editing a Plaatsing that is handed back in Resultaat only on Save. The constructor
 * creates the controls, Bouw lays them out and wires their events, then LaadVoorbeeld and Werkbij
 * fill them in. Bouw must run before LaadVoorbeeld, because it creates the placeholder lines that
 * LaadVoorbeeld hides or shows. Drags, page option, slider and image changes all write into _p
 * first and then call Werkbij, which redraws the stamp and labels from _p alone. Position and size
 * are kept as percentages of the sheet, and canvas coordinates are derived from them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Evriza.Drop
{
    /// <summary>Waar een handtekening op het blad komt, met een plaatje en met een pagina-keuze.</summary>
    public sealed class PlaatsingVenster : Window
    {
        private readonly HandtekeningOpslag _opslag;
        private readonly Plaatsing _p;
        private readonly Canvas _blad;
        private readonly Border _stempel;
        private readonly ComboBox _pagina;
        private readonly TextBox _reeks;
        private readonly Slider _grootte;
        private readonly TextBlock _grootteTekst, _plek;
        private readonly Button _bestandKnop;
        private readonly Image _voorbeeldBeeld;
        private readonly Button _voorbeeldKnop;
        private readonly TextBlock _voorbeeldUitleg;
        private readonly List<PaginaOptie> _opties;
        private bool _sleept;
        private Point _grijp;
        private readonly Instellingen _inst;
        /// <summary>
        /// Placeholder text lines drawn on the sheet; visible only while no preview page is shown.
        /// Bouw replaces the list set in the constructor.
        /// </summary>
        private List<Control> _streepjes;

        /// <summary>
        /// Stays null unless Save is clicked, so closing the window any other way reads as a cancel
        /// to the caller.
        /// </summary>
        public Plaatsing? Resultaat { get; private set; }

        public PlaatsingVenster(HandtekeningOpslag opslag, Plaatsing? c, Instellingen? inst)
        {
            _opties = new List<PaginaOptie>
            {
                PaginaOptie.Alle, PaginaOptie.Eerste, PaginaOptie.VanafTwee, PaginaOptie.Laatste,
                PaginaOptie.Oneven, PaginaOptie.Even, PaginaOptie.Reeks, PaginaOptie.ElkeNde,
            };
            _streepjes = new List<Control>();
            _opslag = opslag;
            // Settings are read here when the caller passes none, so _inst is filled after this
            // line.
            _inst = inst ?? Instellingen.Lees();
            // Without an incoming placement the default is left 70%, top 84%, width 20%, last
            // page; on the sheet that is x 280, y 475.44 and 80 units wide.
            _p = c?.Kopie() ?? new Plaatsing { Links = 70, Boven = 84, Grootte = 20, Optie = PaginaOptie.Laatste };

            // Nog niets gekozen: neem de eerste die er is. Dan staat er meteen iets
            // herkenbaars en kan er op gedrukt worden.
            if (string.IsNullOrEmpty(_p.Bestand))
            {
                var alles = Handtekeningbieb.Alles();
                // The library's first entry is taken; an empty library leaves Bestand empty and
                // the button asks the user to choose.
                if (alles.Count > 0) _p.Bestand = alles[0];
            }

            Title = Taal.T("Place Signature");
            Width = 820;
            // Width is fixed and the height follows the content, since the side panel decides how
            // tall the window gets.
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _blad = new Canvas
            {
                Background = new SolidColorBrush(Colors.White),
            };
            _stempel = new Border();
            _pagina = new ComboBox { Width = 240 };
            _reeks = new TextBox { Width = 110 };
            _grootte = new Slider { Minimum = 2, Maximum = 100, Width = 240 };
            _grootteTekst = new TextBlock { Width = 46, VerticalAlignment = VerticalAlignment.Center };
            _plek = new TextBlock { Opacity = 0.75, FontSize = 12 };
            _bestandKnop = new Button();
            _voorbeeldBeeld = new Image { Stretch = Stretch.Uniform, IsVisible = false };
            _voorbeeldKnop = new Button();
            _voorbeeldUitleg = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };

            Content = Bouw();
            LaadVoorbeeld();
            Werkbij();
        }

        private async void LaadVoorbeeld()
        {
            var pad = _inst?.VoorbeeldDocument ?? "";
            var bestaat = pad.Length > 0 && File.Exists(pad);

            _voorbeeldKnop.Content = bestaat ? Path.GetFileName(pad) : Taal.T("Choose a PDF…");
            _voorbeeldUitleg.Text = bestaat
                ? Taal.T("The first page lies under the signature, so you can see where it lands on your own paper.")
                : Taal.T("Choose your own letterhead or a real letter; then you'll see exactly where the signature lands, instead of on a blank sheet.");

            if (!bestaat)
            {
                _voorbeeldBeeld.IsVisible = false;
                // No preview document: show the placeholder lines so the sheet doesn't look empty.
                foreach (var streep in _streepjes) streep.IsVisible = true;
                return;
            }

            var beeld = await Voorbeeldblad.Maak(pad, 800);
            // A null image means the first page couldn't be rendered; the lines come back and the
            // explanation says why.
            if (beeld == null)
            {
                _voorbeeldBeeld.IsVisible = false;
                foreach (var streep in _streepjes) streep.IsVisible = true;
                _voorbeeldUitleg.Text = Taal.T("This file can't be displayed. The signature will still be placed on it; only the preview is missing.");
                return;
            }

            _voorbeeldBeeld.Source = beeld;
            _voorbeeldBeeld.IsVisible = true;
            // A real page is showing, so the placeholder lines would only clutter it.
            foreach (var streep in _streepjes) streep.IsVisible = false;
        }

        private async Task KiesVoorbeeld()
        {
            var bestanden = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Taal.T("Choose Preview Document"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                },
            });
            // A cancelled picker returns nothing; the current preview stays as it is.
            if (bestanden == null || bestanden.Count == 0) return;

            var pad = bestanden[0].TryGetLocalPath();
            // Picked files without a local path can't be used, so they are ignored.
            if (string.IsNullOrEmpty(pad)) return;

            // The path is stored in the settings and saved right away, so the next window opens
            // with the same preview; LaadVoorbeeld then redraws.
            _inst.VoorbeeldDocument = pad;
            _inst.Bewaar();
            LaadVoorbeeld();
        }

        private Control Bouw()
        {
            // ---- het streepjesbeeld van de pagina ------------------------
            _blad.Width = 400;
            // 400 by 566 units; every percentage in Werkbij and the drag handler is measured
            // against these two sizes.
            _blad.Height = 566;

            _voorbeeldBeeld.Width = 400;
            _voorbeeldBeeld.Height = 566;
            Canvas.SetLeft(_voorbeeldBeeld, 0);
            Canvas.SetTop(_voorbeeldBeeld, 0);
            // Added first so it lies under the lines and the stamp; a Canvas draws its children in
            // the order they were added.
            _blad.Children.Add(_voorbeeldBeeld);

            _streepjes = new List<Control>();
            for (var i = 0; i < 18; i++)
            {
                var regel = new Border
                {
                    Width = i % 5 == 4 ? 160 : 315,
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.Parse("#EDEFEA")),
                };
                Canvas.SetLeft(regel, 43);
                Canvas.SetTop(regel, 53 + i * 23);
                _blad.Children.Add(regel);
                _streepjes.Add(regel);
            }

            _stempel.Background = Stijl.ActiefBg;
            _stempel.BorderThickness = new Thickness(2);
            _stempel.BorderBrush = Stijl.Actief;
            _stempel.CornerRadius = new CornerRadius(2);
            _stempel.Cursor = new Cursor(StandardCursorType.SizeAll);
            _stempel.ClipToBounds = true;
            // Added last so the stamp draws above the preview image and the lines; ClipToBounds
            // keeps a large image inside its frame.
            _blad.Children.Add(_stempel);

            _stempel.PointerPressed += (_, e) =>
            {
                _sleept = true;
                // The grab point inside the stamp is kept so the stamp doesn't jump to put its
                // corner under the pointer.
                _grijp = e.GetPosition(_stempel);
                // Capturing the pointer keeps the moves coming when the pointer leaves the stamp
                // during a drag.
                e.Pointer.Capture(_stempel);
            };
            _stempel.PointerMoved += (_, e) =>
            {
                if (!_sleept) return;

                var pagina = e.GetPosition(_blad);
                var links = pagina.X - _grijp.X;
                var boven = pagina.Y - _grijp.Y;

                // Keeps the whole stamp on the sheet. Example: pointer at x 300, grabbed 10 in,
                // width 80: 290 lies within 0 to 320, so Links becomes 72.5%.
                links = Math.Max(0, Math.Min(400 - _stempel.Width, links));
                boven = Math.Max(0, Math.Min(566 - _stempel.Height, boven));

                _p.Links = links / 400.0 * 100;
                _p.Boven = boven / 566.0 * 100;
                Werkbij();
            };
            _stempel.PointerReleased += (_, e) =>
            {
                _sleept = false;
                e.Pointer.Capture(null);
            };

            var blad = new Border
            {
                Child = _blad,
                BorderThickness = new Thickness(1),
                BorderBrush = Stijl.Lijn,
                VerticalAlignment = VerticalAlignment.Top,
            };

            // ---- de kant: kies het plaatje -------------------------------
            _bestandKnop.Click += async (_, _) => await KiesBestand();

            foreach (var o in _opties) _pagina.Items.Add(BriefpapierSet.OptieNaam(o));

            // An option missing from the list gives IndexOf −1, and Math.Max turns that into index
            // 0, the first option.
            _pagina.SelectedIndex = Math.Max(0, _opties.IndexOf(_p.Optie));
            _pagina.SelectionChanged += (_, _) =>
            {
                var i = _pagina.SelectedIndex;
                // The index is −1 when the selection is cleared; that case leaves _p unchanged.
                if (i < 0 || i >= _opties.Count) return;
                _p.Optie = _opties[i];
                Werkbij();
            };

            _reeks.Text = _p.Reeks ?? "";
            // Taken over when focus leaves the box or on Save, not on every keystroke.
            _reeks.LostFocus += (_, _) => _p.Reeks = _reeks.Text ?? "";

            _grootte.Value = _p.Grootte;
            _grootte.PropertyChanged += (_, e) =>
            {
                if (e.Property == RangeBase.ValueProperty)
                {
                    // The slider runs from 2 to 100 and the value is rounded to a whole percent
                    // before it's stored.
                    _p.Grootte = (int)Math.Round(_grootte.Value);
                    Werkbij();
                }
            };
            var zij = new StackPanel { Spacing = 10, Width = 320 };
            zij.Children.Add(new TextBlock { Text = Taal.T("Which signature"), FontWeight = FontWeight.SemiBold });
            zij.Children.Add(_bestandKnop);

            zij.Children.Add(new TextBlock { Text = Taal.T("Preview document"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            _voorbeeldKnop.Click += async (_, _) => await KiesVoorbeeld();
            var voorbeeld = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            voorbeeld.Children.Add(_voorbeeldKnop);
            var weg = new Button { Content = "×", Width = 30, Padding = new Thickness(0) };
            ToolTip.SetTip(weg, Taal.T("Remove the preview document"));
            weg.Click += (_, _) =>
            {
                // Without settings there is nothing to clear, so the click does nothing.
                if (_inst == null) return;
                _inst.VoorbeeldDocument = "";
                _inst.Bewaar();
                LaadVoorbeeld();
            };
            voorbeeld.Children.Add(weg);
            zij.Children.Add(voorbeeld);
            zij.Children.Add(_voorbeeldUitleg);

            zij.Children.Add(new TextBlock { Text = Taal.T("Which pages"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            zij.Children.Add(_pagina);
            var bereik = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            bereik.Children.Add(new TextBlock { Text = Taal.T("Range"), Width = 60, VerticalAlignment = VerticalAlignment.Center });
            bereik.Children.Add(_reeks);
            zij.Children.Add(bereik);

            zij.Children.Add(new TextBlock { Text = Taal.T("How big"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            var groot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            groot.Children.Add(_grootte);
            groot.Children.Add(_grootteTekst);
            zij.Children.Add(groot);
            zij.Children.Add(new TextBlock
            {
                Text = Taal.T("The size is a percentage of the page width. The height follows automatically from the image's proportions."),
                Opacity = 0.75,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });

            zij.Children.Add(_plek);
            zij.Children.Add(new TextBlock
            {
                Text = Taal.T("Drag the signature on the page to where it should go."),
                Opacity = 0.75,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            });

            // ---- knoppen -------------------------------------------------
            var ok = new Button { Content = Taal.T("Save‖dialog"), IsDefault = true };
            ok.Click += (_, _) =>
            {
                // The range text is taken here as well, so a value typed just before Save isn't
                // lost if the box never lost focus.
                _p.Reeks = _reeks.Text ?? "";
                Resultaat = _p;
                Close();
            };
            var nee = new Button { Content = Taal.T("Cancel"), IsCancel = true };
            nee.Click += (_, _) =>
            {
                Resultaat = null;
                Close();
            };

            var knoppen = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
            };
            knoppen.Children.Add(nee);
            knoppen.Children.Add(ok);
            zij.Children.Add(knoppen);

            var rij = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 22,
                Margin = new Thickness(20),
            };
            rij.Children.Add(blad);
            rij.Children.Add(zij);

            return rij;
        }

        /// <summary>Alles weer bij met wat er gekozen is.</summary>
        private void Werkbij()
        {
            _bestandKnop.Content = string.IsNullOrEmpty(_p.Bestand) ? Taal.T("Choose a signature…") : _p.Bestand;

            // The range box is only used for an explicit page range or every n-th page; its
            // watermark shows the expected form.
            var reeksNodig = _p.Optie == PaginaOptie.Reeks || _p.Optie == PaginaOptie.ElkeNde;
            _reeks.IsEnabled = reeksNodig;
            _reeks.Watermark = _p.Optie == PaginaOptie.ElkeNde ? "n" : "1-3,7";

            _grootteTekst.Text = _p.Grootte + "%";

            // De grootte is een percentage van de breedte van de pagina; de hoogte volgt
            // de verhouding van het plaatje.
            var links = 400 * _p.Links / 100.0;
            var boven = 566 * _p.Boven / 100.0;
            var breedte = 400 * _p.Grootte / 100.0;
            // Width 20% gives 80 units; with the 0.35 fallback ratio the height is 28.
            var hoogte = breedte * Verhouding();
            // The stamp never shrinks below 6 by 4 units, even when the computed height is 0.
            _stempel.Width = Math.Max(6, breedte);
            _stempel.Height = Math.Max(4, hoogte);
            Canvas.SetLeft(_stempel, links);
            Canvas.SetTop(_stempel, boven);
            // A new Image is built on every update; with no readable signature image the stamp
            // stays an empty frame.
            _stempel.Child = Handtekeningbeeld.Lees(_p.Bestand) is { } plaatje
                ? new Image { Source = plaatje, Stretch = Stretch.Uniform }
                : null;

            // Percentages are shown rounded to whole numbers with the invariant culture, next to
            // the position label from HandtekeningSetVenster.Plek.
            _plek.Text = Taal.F("Position: {0}   (left {1}%, top {2}%)",
                HandtekeningSetVenster.Plek(_p), _p.Links.ToString("0", CultureInfo.InvariantCulture), _p.Boven.ToString("0", CultureInfo.InvariantCulture));
        }

        private double Verhouding()
        {
            var beeld = Handtekeningbeeld.Lees(_p.Bestand);
            // No image, or one with zero width, falls back to a height of 0.35 times the width.
            if (beeld == null || beeld.PixelSize.Width <= 0) return 0.35;
            return beeld.PixelSize.Height / (double)beeld.PixelSize.Width;
        }

        private async Task KiesBestand()
        {
            var venster = new HandtekeningKiezen(_opslag, false);
            await venster.ShowDialog(this);
            // An empty choice means the dialog was closed without picking; the current signature
            // stays.
            if (string.IsNullOrEmpty(venster.Gekozen)) return;

            _p.Bestand = venster.Gekozen;
            Werkbij();
        }
    }
}
