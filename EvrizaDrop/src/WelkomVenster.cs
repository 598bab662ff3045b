/*
 * Runs a three-step first-run tour in one window. The constructor builds every step panel up front
 * into a list, and Toon swaps the current step into the content area and updates the buttons and
 * dots. After the window closes, the caller reads the outcome from the flags DemosetGewenst,
 * CijfersGewenst, NaarBriefpapier, NaarHandtekeningen and Afgemaakt. The first step's text depends
 * on the license state and on the remaining-trial text passed in. The environment variable
 * EVRIZA_DROP_WELKOMSTAP can open the tour at a chosen step.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;

namespace Evriza.Drop
{
    /// <summary>
    /// Het welkomstvenster bij de eerste start: in drie stappen zien hoe het programma
    /// werkt, met de keuze voor een voorbeeldset en voor anonieme gebruiksstatistieken.
    /// </summary>
    public sealed class WelkomVenster : Window
    {
        private readonly CheckBox _demoset;
        private readonly CheckBox _cijfers;
        private readonly ContentControl _blad;
        private readonly StackPanel _bolletjes;
        private readonly Button _vorige;
        private readonly Button _volgende;
        private readonly Button _handtekening;
        /// <summary>
        /// Steps must be added in display order, because Stap numbers each step from the list's
        /// current count.
        /// </summary>
        private readonly List<Control> _stappen;
        /// <summary>
        /// Always a valid index once a step is shown, since Toon ignores out-of-range values.
        /// </summary>
        private int _stap;

        /// <summary>Of de voorbeeldset moet worden ingericht.</summary>
        public bool DemosetGewenst => _demoset.IsChecked == true;

        /// <summary>Of er anonieme gebruiksstatistieken mogen worden gedeeld.</summary>
        public bool CijfersGewenst => _cijfers.IsChecked == true;

        /// <summary>Of de gebruiker meteen zijn eigen briefpapier wil toevoegen.</summary>
        public bool NaarBriefpapier { get; private set; }

        /// <summary>
        /// A paid license in the Pro build wins. Otherwise a non-empty reststijd gives the trial
        /// text with that text inserted, and an empty one gives either the store comparison or the
        /// free-version text. For example, with reststijd "" in a store build, the Free-versus-Pro
        /// comparison is returned.
        /// </summary>
        private static string Model(string reststijd)
        {
            if (Functies.Pro && Licentie.StandLokaal() == Licentiestand.Betaald) return Taal.T("Your license is active: everything works.");
            // Als de proefperiode loopt, dan zeggen we hoe lang nog - dat is van belang.
            return reststijd.Length > 0
                ? Taal.F("The trial is running: {0} After that, the free version keeps working: one letterhead set with one sheet on all pages, one signature, and saving.", reststijd)
                : Distributie.Store
                ? Taal.T("Free: one letterhead set with one sheet on all pages, one fixed signature, and Save. Pro: the full set, Email and Print, auto-sign and tags, and the watched folder.")
                : Taal.T("You're using the free version: one letterhead set with one sheet on all pages, one signature, and saving. With a license, everything works.");
        }

        /// <summary>Of de gebruiker met zijn handtekening wil beginnen.</summary>
        public bool NaarHandtekeningen { get; private set; }
        /// <summary>
        /// Set by Get Started on the last step, by the signature button and by the letterhead
        /// button; Skip or closing the window leaves it false.
        /// </summary>
        public bool Afgemaakt { get; private set; }

        public WelkomVenster(string reststijd, bool metVoorbeeldset, bool metCijferdeel, bool voorbeeldsetPlek = false)
        {
            // Checked by default. When metVoorbeeldset is false the box is never shown, yet
            // DemosetGewenst stays true unless the letterhead button clears it.
            _demoset = new CheckBox { IsChecked = true, Content = Taal.T("Set up the sample set (recommended)") };
            // On by default except in the store distribution; it is only shown when metCijferdeel
            // is true.
            _cijfers = new CheckBox { IsChecked = !Distributie.Store, Content = Taal.T("Share anonymous usage statistics") };
            _blad = new ContentControl();
            _bolletjes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            _vorige = new Button { Content = Taal.T("Back") };
            _volgende = new Button { Padding = new Thickness(22, 8) };
            _handtekening = new Button { Content = Taal.T("Start with Your Signature"), IsVisible = false };
            _stappen = new List<Control>();

            Title = Taal.T("Welcome to Evriza Drag & Drop");
            Width = 600;
            Height = 470;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _stappen.Add(Stap(HoofdVenster.Pictogram(Bestemming.Map), Taal.T("Welcome"),
                Taal.F("Evriza automatically puts your letterhead and your signature on every PDF: just drag and you're done, even dozens at a time. {0}", Model(reststijd)), null));

            // In the sandbox build the text asks for a PDF rather than a Word or Pages template.
            string briefpapierToelichting = Distributie.Sandbox
                ? Taal.T("Choose your own letterhead: a PDF (save a Word or Pages template as a PDF first). A continuation sheet as the second page works with Pro.")
                : Taal.T("Choose your own letterhead: a PDF, or simply your Word or Pages template. A continuation sheet as the second page works with Pro.");
            if (voorbeeldsetPlek) briefpapierToelichting += " " + Taal.F("The sample set “{0}” is already set up for you to practice with.", Demoset.SetNaam);
            var briefpapierKnop = new Button { Content = Taal.T("Add My Letterhead…"), Margin = new Thickness(0, 6, 0, 0) };
            briefpapierKnop.Classes.Add("accent");
            // Unchecks the sample set so the caller skips it, and finishes the tour without
            // counting a telemetry event.
            briefpapierKnop.Click += (_, _) => { NaarBriefpapier = true; _demoset.IsChecked = false; Afgemaakt = true; Close(); };
            var briefpapierOnder = new StackPanel { Spacing = 6 };
            briefpapierOnder.Children.Add(briefpapierKnop);
            if (metVoorbeeldset)
            {
                _demoset.Content = Taal.T("Or start with a sample set to practice with");
                briefpapierOnder.Children.Add(_demoset);
            }
            _stappen.Add(Stap(Schets.Velletje(false), Taal.T("Your Letterhead"), briefpapierToelichting, briefpapierOnder));
            // The wording changes with Afdrukmenu.Aanwezig: when it returns false, the text adds
            // that the route must be turned on in Settings. The statistics checkbox appears under
            // this step only when metCijferdeel is true.
            _stappen.Add(Stap(Schets.AutoTekenen(), Taal.T("Get Started"),
                Taal.F(Afdrukmenu.Aanwezig()
                    ? "Drag a PDF onto Save. It also works from any app: {0}. Create your signature with the pink button, from a photo or with the webcam."
                    : "Drag a PDF onto Save. It also works from any app: {0} (turn that on in Settings). Create your signature with the pink button, from a photo or with the webcam.", HoofdVenster.Afdrukroute),
                metCijferdeel
                    ? Keuze(_cijfers, Taal.T("Only counts, version and type of Mac; never names, addresses or content. You can change this in Settings › License."))
                    : null));

            var overslaan = new Button { Content = Taal.T("Skip"), Background = null, BorderThickness = new Thickness(0), Padding = new Thickness(0), Foreground = Stijl.Link, VerticalAlignment = VerticalAlignment.Center };
            // Skip counts its own event and closes without setting Afgemaakt.
            overslaan.Click += (_, _) => { Telemetrie.Tel("tour_skipped"); Close(); };
            // On the first step this button is hidden, and Toon would ignore -1 anyway.
            _vorige.Click += (_, _) => Toon(_stap - 1);
            _volgende.Classes.Add("accent");
            _volgende.IsDefault = true;
            // On the last step the same button finishes the tour instead of moving on.
            _volgende.Click += (_, _) =>
            {
                if (_stap < _stappen.Count - 1) Toon(_stap + 1);
                else { Afgemaakt = true; Telemetrie.Tel("tour_completed"); Close(); }
            };
            // Visible only on the last step, where it finishes the tour and also sets
            // NaarHandtekeningen.
            _handtekening.Click += (_, _) => { NaarHandtekeningen = true; Afgemaakt = true; Telemetrie.Tel("tour_completed"); Close(); };

            /* Onder: overslaan links, de bolletjes in het midden, de knoppen rechts. */
            var onder = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
            onder.Children.Add(overslaan);
            Grid.SetColumn(_bolletjes, 1);
            _bolletjes.HorizontalAlignment = HorizontalAlignment.Center;
            onder.Children.Add(_bolletjes);
            _handtekening.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_handtekening, 2);
            onder.Children.Add(_handtekening);
            _vorige.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(_vorige, 3);
            onder.Children.Add(_vorige);
            Grid.SetColumn(_volgende, 4);
            onder.Children.Add(_volgende);

            var raster = new DockPanel { Margin = new Thickness(28, 24, 28, 22) };
            DockPanel.SetDock(onder, Dock.Bottom);
            raster.Children.Add(onder);
            // Added last, so the step content fills the space above the bottom row.
            raster.Children.Add(_blad);
            Content = raster;

            // The variable is 1-based: "2" opens Toon(1), the second step. An unparsable value
            // starts at step 0, while an out-of-range number makes Toon return early, leaving no
            // step shown.
            int start = int.TryParse(Environment.GetEnvironmentVariable("EVRIZA_DROP_WELKOMSTAP"), out int s) ? s - 1 : 0;
            Toon(start);
        }

        private void Toon(int stap)
        {
            if (stap < 0 || stap >= _stappen.Count) return;
            _stap = stap;
            _blad.Content = _stappen[stap];
            bool laatste = stap == _stappen.Count - 1;
            _vorige.IsVisible = stap > 0;
            _volgende.Content = laatste ? Taal.T("Get Started") : Taal.T("Next");
            _handtekening.IsVisible = laatste;
            _bolletjes.Children.Clear();
            // The dots are rebuilt on every call, one per step, with the current step in the
            // active brush.
            for (int i = 0; i < _stappen.Count; i++)
                _bolletjes.Children.Add(new Border
                {
                    Width = 9, Height = 9, CornerRadius = new CornerRadius(4.5),
                    Background = i == stap ? Stijl.Actief : Stijl.Kader,
                });
        }

        /// <summary>Eén stap: kop, plaatje, toelichting en eventueel iets eronder.</summary>
        private Control Stap(Control plaat, string kop, string toelichting, Control? extra)
        {
            // Read before the step is appended, so the first step gets 1.
            int nr = _stappen.Count + 1;
            var inhoud = new StackPanel { Spacing = 14 };
            // The total is fixed at 3 in the heading text, matching the three steps the
            // constructor adds.
            inhoud.Children.Add(new TextBlock { Text = Taal.F("Step {0} of 3 — {1}", nr, kop), FontSize = 22, FontWeight = Avalonia.Media.FontWeight.SemiBold });
            // The Viewbox scales each step's picture to a height of 110.
            inhoud.Children.Add(new Viewbox { Height = 110, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Child = plaat });
            inhoud.Children.Add(new TextBlock { Text = toelichting, TextWrapping = TextWrapping.Wrap, FontSize = 14.5 });
            if (extra != null) inhoud.Children.Add(extra);
            return inhoud;
        }

        /// <summary>
        /// Een selectievakje met een korte uitleg eronder, ingesprongen tot onder de tekst van het vakje.
        /// </summary>
        private static Control Keuze(CheckBox vakje, string uitleg)
        {
            var kolom = new StackPanel { Spacing = 2 };
            kolom.Children.Add(vakje);
            // The left margin of 28 puts the explanation under the checkbox's text rather than
            // under its box.
            kolom.Children.Add(new TextBlock
            {
                Text = uitleg, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Opacity = .7,
                Margin = new Thickness(28, 0, 0, 0),
            });
            return kolom;
        }
    }
}
