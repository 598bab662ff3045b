/*
 * Shows a live webcam preview in a dialog and, when the user takes the photo, hands back one frame
 * as an SKBitmap in Resultaat. On opening, the camera list is filled once and the chosen camera is
 * started through Webcam.Start. A DispatcherTimer then pulls frames with Webcam.Beeld, passes each
 * through Doorzichtig.Spiegel, re-encodes it as JPEG and swaps it into the Image. Choosing another
 * camera stores its id in Instellingen and restarts the preview, and closing the window stops the
 * timer and the camera. The photo button stays disabled until a first frame has been shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;

namespace Evriza.Drop
{
    /// <summary>
    /// Het webcam-venster: een foto van een handtekening op wit papier
    /// vastleggen en teruggeven als afbeelding. De gekozen camera wordt in
    /// de instellingen bewaard.
    /// </summary>
    public sealed class WebcamVenster : Window
    {
        private readonly Image _beeld;
        private readonly TextBlock _melding;
        private readonly Button _maak;
        private readonly ComboBox _keuze;
        private readonly Instellingen _inst;
        /// <summary>
        /// Device i of this list sits at combo index i + 1, because index 0 is always the
        /// default-camera entry.
        /// </summary>
        private List<Webcam.Apparaat> _apparaten = new List<Webcam.Apparaat>();
        private DispatcherTimer? _klok;
        /// <summary>
        /// True while VulLijst rewrites the combo box, so the SelectionChanged events that rewrite
        /// raises don't reach Wissel and save and restart the camera.
        /// </summary>
        private bool _bezigMetVullen;

        /// <summary> Het vastgelegde beeld, of null als er niets is gemaakt. </summary>
        public SkiaSharp.SKBitmap? Resultaat { get; private set; }

        /// <summary>
        /// When no settings are passed in, they are read with Instellingen.Lees. The camera starts
        /// only on Opened, and Closing stops it however the window is closed.
        /// </summary>
        public WebcamVenster(Instellingen? instellingen)
        {
            _beeld = new Image { Stretch = Stretch.Uniform };
            _melding = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Foreground = Stijl.Waarschuwing,
            };
            _maak = new Button
            {
                Content = Taal.T("Take Photo"),
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Padding = new Thickness(24, 10), HorizontalAlignment = HorizontalAlignment.Center,
            };
            _keuze = new ComboBox { MinWidth = 260 };
            _inst = instellingen ?? Instellingen.Lees();
            Title = Taal.T("Take a Photo with Your Webcam");
            Width = 760; Height = 620; MinWidth = 520; MinHeight = 420;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = Bouw();
            Opened += (_, _) => Aan();
            Closing += (_, _) => Uit();
        }

        private Control Bouw()
        {
            var uitleg = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Opacity = .85,
                Text = Taal.T("Hold your signature on white paper under the camera. Make sure the light comes from the side or the front — a shadow across the paper makes cleanup difficult."),
            };
            // This handler is attached before the list is ever filled, which is why VulLijst needs
            // the _bezigMetVullen guard.
            _keuze.SelectionChanged += (_, _) => Wissel();
            var keuzerij = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10),
            };
            keuzerij.Children.Add(new TextBlock { Text = Taal.T("Camera"), VerticalAlignment = VerticalAlignment.Center });
            keuzerij.Children.Add(_keuze);
            var zoekOpnieuw = new Button { Content = Taal.T("Search Again") };
            ToolTip.SetTip(zoekOpnieuw, Taal.T("For example, after you've unlocked your iPhone"));
            // Wissel is called explicitly here because the guard swallows the selection events
            // raised while the list is refilled.
            zoekOpnieuw.Click += (_, _) => { VulLijst(); Wissel(); };
            keuzerij.Children.Add(zoekOpnieuw);
            var beeldvak = new Panel { Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#22252A")) };
            beeldvak.Children.Add(_beeld);
            // The guide frame is added after the preview, so it is drawn on top of it.
            beeldvak.Children.Add(Hulplijn());
            _maak.Click += (_, _) => Vastleggen();
            // Ververs enables the button once the first frame has been displayed.
            _maak.IsEnabled = false;
            var annuleer = new Button { Content = Taal.T("Cancel"), IsCancel = true };
            // Closing the window also runs Uit through the Closing handler.
            annuleer.Click += (_, _) => { Resultaat = null; Close(); };
            var rij = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            };
            rij.Children.Add(annuleer);
            rij.Children.Add(_maak);
            var onder = new StackPanel { Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
            onder.Children.Add(_melding);
            onder.Children.Add(rij);
            var bovenrij = new StackPanel { Spacing = 0 };
            uitleg.Margin = new Thickness(0, 0, 0, 12);
            bovenrij.Children.Add(uitleg);
            bovenrij.Children.Add(keuzerij);

            var raster = new DockPanel { Margin = new Thickness(18) };
            DockPanel.SetDock(bovenrij, Dock.Top);
            DockPanel.SetDock(onder, Dock.Bottom);
            raster.Children.Add(bovenrij);
            raster.Children.Add(onder);
            // Added last without a dock side, so the preview border fills the space between the
            // top and bottom rows.
            raster.Children.Add(new Border
            { Child = beeldvak, BorderThickness = new Thickness(1), BorderBrush = Stijl.Lijn });
            return raster;
        }

        /// <summary>Een kader als hulplijn in het midden, zodat men het papier goed plaatst.</summary>
        private static Control Hulplijn() => new Border
        {
            Margin = new Thickness(60, 80), BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#66FFFFFF")),
            CornerRadius = new CornerRadius(4), IsHitTestVisible = false,
        };

        private void VulLijst()
        {
            _bezigMetVullen = true;
            _apparaten = Webcam.Apparaten();
            // The stored camera id selects its device. For example, if it equals the id of the
            // second device, selectie becomes 2. With no match it stays 0, the default camera, and
            // with duplicate ids the last match wins.
            var namen = new List<string> { Taal.T("Default Camera") };
            foreach (var a in _apparaten) namen.Add(a.Naam);
            _keuze.ItemsSource = namen;
            int selectie = 0;
            for (int i = 0; i < _apparaten.Count; i++)
                if (_apparaten[i].Id == (_inst.Camera ?? "")) selectie = i + 1;
            _keuze.SelectedIndex = selectie;
            // With no devices found, only the default entry remains and the box cannot be changed.
            _keuze.IsEnabled = _apparaten.Count > 0;
            _bezigMetVullen = false;
        }

        private string? GekozenId()
        {
            int i = _keuze.SelectedIndex;
            // Index 0, no selection (-1) or an index past the list all give null, which
            // Webcam.Start receives as the camera choice.
            return (i >= 1 && i - 1 < _apparaten.Count) ? _apparaten[i - 1].Id : null;
        }

        /// <summary>Een andere camera kiezen: de vorige uit, de nieuwe aan. De
        /// keuze wordt meteen bewaard, zodat ze de volgende keer weer geldt.</summary>
        private void Wissel()
        {
            if (_bezigMetVullen) return;
            // A null choice is stored as an empty string.
            _inst.Camera = GekozenId() ?? "";
            _inst.Bewaar();
            // The timer is stopped before the camera, so no tick reads from a camera that is being
            // shut down. Aan then re-enables the button only after a fresh frame arrives.
            _klok?.Stop(); _klok = null;
            Webcam.Stop();
            _maak.IsEnabled = false;
            _beeld.Source = null;
            Aan();
        }

        /// <summary>
        /// Set by the first Aan, so later restarts through Wissel keep the current list and its
        /// selection.
        /// </summary>
        private bool _lijstGevuld;

        private void VulLijstEenmalig()
        {
            if (_lijstGevuld) return;
            _lijstGevuld = true;
            VulLijst();
        }

        private void Aan()
        {
            VulLijstEenmalig();
            // Webcam.Start returns an error message, or null once the camera is starting. On an
            // error no timer is started.
            string? fout = Webcam.Start(GekozenId());
            if (fout != null) { _melding.Text = fout; _maak.IsEnabled = false; return; }
            // Het beeld komt pas als de camera is opgewarmd. De knop blijft uit
            // tot er een eerste beeld is.
            _melding.Text = _apparaten.Count > 1
                ? Taal.T("The camera is starting… Is your iPhone not listed? Unlock it, keep it nearby and click “Search Again”.")
                : Taal.T("The camera is starting…");
            // 66 ms gives roughly 15 preview updates per second.
            _klok = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
            _klok.Tick += (_, _) => Ververs();
            _klok.Start();
        }

        private void Uit()
        {
            _klok?.Stop(); _klok = null;
            Webcam.Stop();
        }

        private void Ververs()
        {
            // Each frame from Webcam.Beeld is disposed in the finally block, whether or not
            // showing it succeeded.
            var kader = Webcam.Beeld();
            if (kader == null) return;   // onder het opwarmen nog niets
            try
            {
                using var spiegel = Doorzichtig.Spiegel(kader);   // zoals in een spiegel
                using var beeld = SkiaSharp.SKImage.FromBitmap(spiegel);
                // The frame goes through a JPEG round trip at quality 82 so that Avalonia's Bitmap
                // can load it from a stream.
                using var codering = beeld.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 82);
                using var geheugen = new System.IO.MemoryStream(codering.ToArray());
                // Eerst het nieuwe plaatje tonen, dan pas het vorige (als dat er was)
                // vrijgeven.
                var vorige = _beeld.Source as Avalonia.Media.Imaging.Bitmap;
                _beeld.Source = new Avalonia.Media.Imaging.Bitmap(geheugen);
                vorige?.Dispose();
                // Only the first displayed frame enables the button and clears the starting
                // message; later frames skip this.
                if (!_maak.IsEnabled) { _maak.IsEnabled = true; _melding.Text = ""; }
            }
            catch (Exception) { }
            finally { kader.Dispose(); }
        }

        private void Vastleggen()
        {
            // A fresh frame is taken rather than the one on screen, so the result does not go
            // through Spiegel. It is not disposed here, because it becomes Resultaat.
            var kader = Webcam.Beeld();
            if (kader == null)
            { _melding.Text = Taal.T("There's no image yet. Wait a moment for the camera to warm up."); return; }
            // Het beeld blijft met deze foto mee; de camera stopt in Uit().
            Resultaat = kader;
            // Close triggers Uit, which stops the timer and the camera.
            Telemetrie.Tel("webcam_photo");
            Close();
        }
    }
}
