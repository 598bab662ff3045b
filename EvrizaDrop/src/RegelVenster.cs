/*
 * Shows a fixed-size dialog that edits a working copy of a text rule and hands that copy back
 * through Resultaat only when Save passes its checks. The constructor fills the controls from the
 * copy, wires the events and builds a label-and-field layout with Rij. The signature button opens
 * a chooser through Kies, and both Kies and slider changes refresh the real-size preview through
 * ToonMaat. Bewaar reads the controls back into the copy, shows a message and keeps the dialog
 * open when the search text or signature is missing, and closes it otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop
{
    /// <summary>
    /// Dialog for a new or edited text rule: the text to search for, the signature, where on the
    /// found line it starts, an offset in mm and the size.
    /// </summary>
    public sealed class RegelVenster : Window
    {
        private readonly HandtekeningOpslag _opslag;
        /// <summary>
        /// Working copy of the rule being edited; the controls are written back into it only by
        /// Kies and Bewaar.
        /// </summary>
        private readonly TekstRegel _r;
        private readonly TextBox _zoek = new TextBox { Width = 300 };
        private readonly Button _bestand = new Button { Width = 300, HorizontalContentAlignment = HorizontalAlignment.Left };
        private readonly ComboBox _uitlijnen = new ComboBox { Width = 300 };
        private readonly TextBox _offsetH = new TextBox { Width = 90 };
        private readonly TextBox _offsetV = new TextBox { Width = 90 };
        /// <summary>
        /// Size as a percentage from 2 to 100; Bewaar stores it rounded to a whole number.
        /// </summary>
        private readonly Slider _grootte = new Slider { Minimum = 2, Maximum = 100, Width = 240 };
        private readonly TextBlock _grootteTekst = new TextBlock { Width = 46, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Holds the real-size preview of the chosen signature, or nothing when no signature is
        /// set.
        /// </summary>
        private readonly ContentControl _maat = new ContentControl();

        /// <summary>
        /// Null after Cancel and also when the window is closed without saving, because only Bewaar
        /// sets it to the rule.
        /// </summary>
        public TekstRegel Resultaat { get; private set; }

        public RegelVenster(HandtekeningOpslag opslag, TekstRegel regel)
        {
            _opslag = opslag;
            // The caller's rule is copied, so changes made in the dialog reach it only through
            // Resultaat after Save.
            _r = regel != null ? regel.Kopie() : new TekstRegel();
            Title = regel == null ? Taal.T("New Rule") : Taal.T("Edit Rule");
            Width = 560;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _zoek.Text = _r.Zoek;
            // Offsets are shown with the invariant culture so they always use a dot, which Getal
            // reads back; 2.36 shows as "2.4" and 5 shows as "5".
            _offsetH.Text = _r.OffsetH.ToString("0.#", CultureInfo.InvariantCulture);
            _offsetV.Text = _r.OffsetV.ToString("0.#", CultureInfo.InvariantCulture);
            _grootte.Value = _r.Grootte;
            _uitlijnen.ItemsSource = new List<string>
            {
                Taal.T("at the start of the found line"),
                Taal.T("in the middle of the found line"),
                Taal.T("at the end of the found line")
            };
            // The list order must match the numeric values of Uitlijning, because the index is set
            // from the enum here and cast back to the enum in Bewaar.
            _uitlijnen.SelectedIndex = (int)_r.Uitlijnen;

            _bestand.Click += async (s, e) => await Kies();
            _grootte.PropertyChanged += (s, e) =>
            {
                // PropertyChanged fires for every property of the slider, so only changes to its
                // value update the label and the preview.
                if (e.Property == RangeBase.ValueProperty)
                {
                    // The label shows the rounded value, so 37.6 becomes "38%", matching what
                    // Bewaar stores.
                    _grootteTekst.Text = (int)Math.Round(_grootte.Value) + "%";
                    ToonMaat();
                }
            };
            // The slider value was set before the handler was attached, so the label and button
            // text are filled in by hand once here.
            _grootteTekst.Text = _r.Grootte + "%";
            Werkbij();

            // IsDefault and IsCancel let Enter and Escape trigger these buttons.
            var bewaar = new Button { Content = Taal.T("Save‖dialog"), IsDefault = true };
            bewaar.Click += async (s, e) => await Bewaar();
            var annuleer = new Button { Content = Taal.T("Cancel"), IsCancel = true };
            annuleer.Click += (s, e) =>
            {
                Resultaat = null;
                Close();
            };
            var knoppen = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            knoppen.Children.Add(annuleer);
            knoppen.Children.Add(bewaar);

            var offset = new WrapPanel { Orientation = Orientation.Horizontal };
            // Builds a text box with its unit label for each of the two offsets, side by side,
            // wrapping when the dialog is too narrow.
            foreach (var (vak, eenheid) in new[] { (_offsetH, Taal.T("mm to the right")), (_offsetV, Taal.T("mm down")) })
            {
                var paar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Margin = new Thickness(0, 0, 14, 4)
                };
                paar.Children.Add(vak);
                paar.Children.Add(new TextBlock { Text = eenheid, VerticalAlignment = VerticalAlignment.Center });
                offset.Children.Add(paar);
            }

            var grootte = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            grootte.Children.Add(_grootte);
            grootte.Children.Add(_grootteTekst);

            var inhoud = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
            inhoud.Children.Add(Rij(Taal.T("Search for this text"), _zoek));
            inhoud.Children.Add(new TextBlock
            {
                FontSize = 12,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Text = Taal.T("Capitalization doesn't matter. Pick something that appears in only one place — a name works better than a word like \"invoice\".")
            });
            inhoud.Children.Add(Rij(Taal.T("Signature"), _bestand));
            inhoud.Children.Add(Rij(Taal.T("Start"), _uitlijnen));
            inhoud.Children.Add(new TextBlock
            {
                FontSize = 12,
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Text = Taal.T("“at the end of the found line” stays correct when the name is longer or shorter; with only an offset, the signature shifts along with it.")
            });
            inhoud.Children.Add(Rij(Taal.T("Offset"), offset));
            inhoud.Children.Add(Rij(Taal.T("Size"), grootte));
            inhoud.Children.Add(Rij(Taal.T("Actual size"), _maat));
            // Fills the preview for a rule that already has a signature, since the slider handler
            // did not run for the starting value.
            ToonMaat();
            inhoud.Children.Add(knoppen);
            Content = inhoud;
        }

        private void ToonMaat()
        {
            _maat.Content = string.IsNullOrEmpty(_r.Bestand)
                ? null
                : MaatVoorbeeld.Maak(_r.Bestand, (int)Math.Round(_grootte.Value), 130);
        }

        /// <summary>
        /// The fixed label width of 130 keeps all fields lined up in one column; because the field
        /// is the last DockPanel child it would fill the remaining width, so it is aligned left to
        /// keep its own width.
        /// </summary>
        private static Control Rij(string label, Control veld)
        {
            var rij = new DockPanel();
            var tekst = new TextBlock
            {
                Text = label,
                Width = 130,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(tekst, Dock.Left);
            rij.Children.Add(tekst);
            veld.HorizontalAlignment = HorizontalAlignment.Left;
            rij.Children.Add(veld);
            return rij;
        }

        private void Werkbij()
        {
            _bestand.Content = string.IsNullOrEmpty(_r.Bestand) ? Taal.T("Choose a Signature…") : _r.Bestand;
        }

        /// <summary>
        /// Closing the chooser without a choice leaves the current signature unchanged; otherwise
        /// the button text and the preview are updated.
        /// </summary>
        private async Task Kies()
        {
            var venster = new HandtekeningKiezen(_opslag, false);
            await venster.ShowDialog(this);
            if (string.IsNullOrEmpty(venster.Gekozen)) return;
            _r.Bestand = venster.Gekozen;
            Werkbij();
            ToonMaat();
        }

        /// <summary>
        /// Each failed check shows a message and returns, leaving the dialog open and Resultaat
        /// unset; the search text is checked before the signature.
        /// </summary>
        private async Task Bewaar()
        {
            _r.Zoek = (_zoek.Text ?? "").Trim();
            if (_r.Zoek.Length == 0)
            {
                await Melding.Toon(this, Taal.T("No Search Text"),
                    Taal.T("Without search text, the rule doesn't know where the signature goes."));
                return;
            }
            if (string.IsNullOrEmpty(_r.Bestand))
            {
                await Melding.Toon(this, Taal.T("No Signature"), Taal.T("Choose a signature for this rule."));
                return;
            }
            // An empty or unreadable offset becomes 0 instead of blocking the save.
            _r.OffsetH = Getal(_offsetH.Text, 0);
            _r.OffsetV = Getal(_offsetV.Text, 0);
            _r.Grootte = (int)Math.Round(_grootte.Value);
            // A selected index of -1, meaning nothing is selected, is clamped to 0, the first
            // option.
            _r.Uitlijnen = (Uitlijning)Math.Max(0, _uitlijnen.SelectedIndex);
            Resultaat = _r;
            Close();
        }

        /// <summary>
        /// Commas are turned into dots so "3,5" reads as 3.5; "1,234.5" becomes "1.234.5", which
        /// does not parse, so the default is returned.
        /// </summary>
        private static double Getal(string tekst, double standaard)
        {
            if (double.TryParse((tekst ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var d))
                return d;
            return standaard;
        }
    }
}
