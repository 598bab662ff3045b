using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace Evriza.Drop;

/// <summary>
/// De doorzichtige handtekening: een foto van wit papier wordt een
/// handtekening waar je alleen de inkt in ziet.
/// </summary>
public sealed class DoorzichtigVenster : Window
{
    // Kleinste breedte waarmee onderaan alles nog in één regel past (de werkbalk
    // met de vier stappen is de brede kant — de rest van het raam mag blijven
    // luchten). Meten, niet gissen: de balk wordt bij Opened afgemeten en het
    // raam verwijdt tot precies zo breed, gecentreerd; op een kleiner scherm
    // krijgt het raam juist dat kleinere scherm als minimum, zodat het nooit
    // groter is dan beschikbaar.
    private readonly Image _beeld;
    private readonly Canvas _doek;
    private readonly Avalonia.Controls.Border _selectie;
    private readonly StackPanel _stappenBalk;
    private readonly TextBlock _hulp;
    private readonly Slider _drempel, _dikte;
    private readonly ComboBox _kleur;
    private readonly Panel _uitlegVak;

    // De kleuren die je inkt kunt geven: eerst "uit de foto", de rest is een
    // doodgewoon palet.
    private static readonly (string Naam, SKColor? Kleur)[] Kleuren =
    [
        (Taal.T("color from the photo"), null),
        (Taal.T("black"), new SKColor(0, 0, 0)),
        (Taal.T("dark blue"), new SKColor(20, 40, 120)),
        (Taal.T("blue"), new SKColor(35, 70, 190)),
    ];
    private SKBitmap? _origineel;
    private SKBitmap? _resultaat;
    private int _stap = 1;

    /// <summary>Naam van de opgeslagen handtekening, of null als niets gebeurd is.</summary>
    public string? Resultaat { get; private set; }

    private bool _sleept;
    private Point _begin;
    private StackPanel _werkbalk;

    public DoorzichtigVenster()
    {
        Title = Taal.T("Create Transparent Signature");
        Width = 900;
        Height = 680;
        MinWidth = 720;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _beeld = new Image { Stretch = Stretch.Uniform };
        _doek = new Canvas();
        _selectie = new Avalonia.Controls.Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Fout,
            Background = new SolidColorBrush(Color.Parse("#20B3261E")),
            IsVisible = false
        };

        _stappenBalk = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _hulp = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            Foreground = Stijl.Magenta
        };

        _drempel = new Slider { Minimum = 40, Maximum = 250, Width = 200 };
        _dikte = new Slider { Minimum = 0, Maximum = 4, Width = 120, TickFrequency = 1, IsSnapToTickEnabled = true };
        _kleur = new ComboBox { Width = 200 };

        // Het handboek in beeld zolang nog geen foto is geopend, op het midden
        // van het doek gepind.
        _uitlegVak = new Panel();

        Content = Bouw();
        ZetStap(1);

        // De stappenbalk is pas exact bekend nadat het raam op het scherm staat
        // (lettertype, schaalfactor). Pas dán wordt het raam verbreed — tot de
        // balk ook op het smalste scherm past gecentreerd — en nooit versmald:
        // wie breder sleept, houdt dat zelf.
        Opened += (_, _) => PasBreedteAan();
    }

    /// <summary>Meet de stappenbalk in één regel af en verbreedt het raam desnoods, gecentreerd.</summary>
    private void PasBreedteAan()
    {
        try
        {
            // De HELE werkbalk (alle vier de knoppenrijen die onderaan worden
            // getoond), niet alleen de stapstreep: het raam wordt zo breed dat al
            // die rijen naast elkaar passen — precies genoeg, gecentreerd, en nooit
            // breder dan het scherm.
            _werkbalk.Measure(Size.Infinity);
            // The 32 matches the 16-pixel left and right margins around the header that holds the
            // toolbar.
            var gewenst = Math.Ceiling(_werkbalk.DesiredSize.Width) + 32 + 8;
            var scherm = Screens.ScreenFromWindow(this) ?? Screens.Primary;
            if (scherm is not null)
                gewenst = Math.Min(gewenst, scherm.WorkingArea.Width / scherm.Scaling - 20);
            // MinWidth is only ever raised, and Width is only ever widened. A window the user
            // already made wider is left alone.
            if (MinWidth < gewenst) MinWidth = gewenst;
            if (Width >= gewenst) return;

            var verbreding = gewenst - Width;
            Width = gewenst;
            var sx = scherm?.Scaling ?? 1.0;
            // De halve verbreding schuift het raam naar links, zodat het gecentreerd blijft.
            var links = Position.X - (int)Math.Round(verbreding / 2 * sx);
            // This clamps the window so that shifting left never pushes it past the left edge of
            // the working area.
            if (scherm is not null) links = Math.Max(scherm.WorkingArea.X, links);
            Position = new PixelPoint(links, Position.Y);
        }
        catch (Exception ex)
        {
            Log.T($"maakHandtekening, breedte: {ex.Message}");
        }
    }

    private Control Bouw()
    {
        // 1. foto kiezen
        var openen = new Button { Content = Taal.T("Select Photo"), FontWeight = FontWeight.SemiBold, Padding = new Thickness(18, 10, 18, 10) };
        openen.Click += async (_, _) => await KiesFoto();
        var camera = new Button { Content = Taal.T("Take a Photo with Your Webcam") };
        camera.Click += async (_, _) => await MetCamera();
        var stapEen = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                openen,
                new TextBlock { Text = Taal.T("JPG, PNG or BMP"), FontSize = 11, Opacity = 0.7 },
                camera
            }
        };

        // 2. bijsnijden
        var knippen = new Button { Content = Taal.T("Crop") };
        knippen.Click += (_, _) => Bijsnijden();
        var draaiLinks = new Button { Content = "↶" };
        ToolTip.SetTip(draaiLinks, Taal.T("Rotate left"));
        // The rotated or mirrored image is made from the original photo, and Zet makes it the new
        // original. The next clean-up therefore runs on the uncleaned photo.
        draaiLinks.Click += (_, _) => Vervang(Doorzichtig.Draai(_origineel!, 270));
        var draaiRechts = new Button { Content = "↷" };
        ToolTip.SetTip(draaiRechts, Taal.T("Rotate right"));
        draaiRechts.Click += (_, _) => Vervang(Doorzichtig.Draai(_origineel!, 90));
        var spiegel = new Button { Content = "⇄" };
        ToolTip.SetTip(spiegel, Taal.T("Mirror"));
        spiegel.Click += (_, _) => Vervang(Doorzichtig.Spiegel(_origineel!));
        var overslaan = new Button { Content = Taal.T("Skip >>") };
        overslaan.Click += (_, _) => ZetStap(3);
        var randWeg = new Button { Content = Taal.T("Trim Border Automatically") };
        // When trimming yields nothing, null is passed on and Vervang leaves everything as it is.
        randWeg.Click += (_, _) => Vervang(Doorzichtig.SnijBij(_resultaat!, 6));

        var stapTwee = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { knippen, draaiLinks, draaiRechts, spiegel }
                },
                overslaan
            }
        };

        // 3. opschonen
        _drempel.Value = 160;
        _drempel.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Opschonen(); };
        _dikte.Value = 0;
        _dikte.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) Opschonen(); };
        var kleurNamen = new List<string>();
        foreach (var (naam, _) in Kleuren) kleurNamen.Add(naam);
        _kleur.ItemsSource = kleurNamen;
        _kleur.SelectedIndex = 0;
        _kleur.SelectionChanged += (_, _) => Opschonen();
        var stapDrie = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Regel(Taal.T("Background"), _drempel),
                Regel(Taal.T("Line thickness"), _dikte),
                Regel(Taal.T("Ink color"), _kleur)
            }
        };

        // 4. opslaan
        var opslaan = new Button { Content = Taal.T("Save / Close"), FontWeight = FontWeight.SemiBold, Padding = new Thickness(14, 8, 14, 8) };
        opslaan.Click += async (_, _) => await Bewaren();

        // Alle vier de secties naast elkaar op één rij.
        _werkbalk = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children =
            {
                Vak(Taal.T("1 · Open Photo"), stapEen),
                Vak(Taal.T("2 · Crop"), stapTwee, randWeg),
                Vak(Taal.T("3 · Clean Up"), stapDrie),
                Vak(Taal.T("4 · Save"), opslaan)
            }
        };

        // Het doek krijgt de ruitjes van een doorzichtige handtekening
        // — wat je ziet IS wat er opgeslagen wordt.
        _doek.Background = HandtekeningVenster.Ruitjes();
        _doek.Children.Add(_beeld);
        _doek.Children.Add(_selectie);
        _doek.PointerPressed += DoekIngedrukt;
        _doek.PointerMoved += DoekBewogen;
        _doek.PointerReleased += DoekLosgelaten;

        // Zolang er nog geen foto is, toont het doek het handboek: in een paar
        // regels wat deze pagina doet, met het advies voor een goede foto.
        _uitlegVak.Children.Add(Uitlegblad());

        var doekStapel = new Panel();
        doekStapel.Children.Add(_doek);
        doekStapel.Children.Add(_uitlegVak);

        var doekRand = new Avalonia.Controls.Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Lijn,
            Margin = new Thickness(16, 8, 16, 8),
            Child = doekStapel
        };

        var koptekst = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(16, 12, 16, 0),
            Children = { _stappenBalk, _hulp, _werkbalk,
            }
        };

        var sluitknop = new Button
        {
            Content = Taal.T("Cancel"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(16, 0, 16, 14)
        };
        // Resultaat stays null on cancel, which tells the caller that nothing was saved.
        sluitknop.Click += (_, _) => { Resultaat = null; Close(); };

        var wortel = new DockPanel();
        DockPanel.SetDock(koptekst, Dock.Top);
        DockPanel.SetDock(sluitknop, Dock.Bottom);
        wortel.Children.Add(koptekst);
        wortel.Children.Add(sluitknop);
        wortel.Children.Add(doekRand);
        return wortel;
    }

    private static Control Regel(string naam, Control regelaar)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        s.Children.Add(new TextBlock { Text = naam, Width = 108, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        s.Children.Add(regelaar);
        return s;
    }

    private static Avalonia.Controls.Border Vak(string naam, params Control[] inhoud)
    {
        var stapel = new StackPanel { Spacing = 6 };
        stapel.Children.Add(new TextBlock { Text = naam, FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.8 });
        foreach (var onderdeel in inhoud) stapel.Children.Add(onderdeel);
        return new Avalonia.Controls.Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 10),
            Child = stapel
        };
    }

    /// <summary>
    /// Het handboek van het venster, in het doek: een blad waarop staat wat je hier
    /// maakt en hoe je de foto het beste maakt.
    /// </summary>
    private static Control Uitlegblad()
    {
        var blad = new StackPanel { Spacing = 14, Margin = new Thickness(30), MaxWidth = 620 };
        blad.Children.Add(new TextBlock
        {
            Text = Taal.T("Create your transparent signature"),
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            Foreground = Stijl.Magenta
        });

        // Het advies: haaks van boven af, goed licht, en liefst met een telefoon.
        string[] stappen =
        [
            Taal.T("Sign your name on white paper with a dark pen"),
            Taal.T("Take a photo of it with your phone — straight from above, in daylight"),
            Taal.T("Put the photo on your Mac (AirDrop, iCloud or Downloads) and choose “Select Photo”"),
            Taal.T("Then you can crop and clean up the signature")
        ];
        for (var i = 0; i < stappen.Length; i++)
        {
            var rij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            rij.Children.Add(new Avalonia.Controls.Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                Background = Stijl.Magenta,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), Foreground = new SolidColorBrush(Colors.White),
                    FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            rij.Children.Add(new TextBlock
            {
                Text = stappen[i], TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, MaxWidth = 540
            });
            blad.Children.Add(rij);
        }

        blad.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8,
            TextAlignment = TextAlignment.Center,
            Text = Taal.T("A photo from your phone gives the best quality: far more pixels than a webcam, and you can hold it straight above the paper.")
        });

        return new Avalonia.Controls.Border
        {
            Child = blad,
            Background = Stijl.Overlay,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>Markeert in de stappenbalk waar je bent, en sluit hulp en werkbalk daarop aan.</summary>
    private void ZetStap(int stap)
    {
        _stap = stap;
        _stappenBalk.Children.Clear();
        string[] namen = [Taal.T("Open Photo"), Taal.T("Crop"), Taal.T("Clean Up"), Taal.T("Save")];
        for (var i = 0; i < namen.Length; i++)
        {
            var huidig = i + 1 == stap;
            var klaar = i + 1 < stap;

            var rondje = new Avalonia.Controls.Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.Parse(huidig ? "#8A1B52" : (klaar ? "#C9A0B8" : "#D8DAD4"))),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 11,
                    Foreground = huidig || klaar ? new SolidColorBrush(Colors.White) : Stijl.Gedempt,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            var kolom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    rondje,
                    new TextBlock { Text = namen[i], FontWeight = huidig ? FontWeight.SemiBold : FontWeight.Normal, Opacity = huidig ? 1 : 0.6, VerticalAlignment = VerticalAlignment.Center }
                }
            };
            _stappenBalk.Children.Add(kolom);
            if (i < namen.Length - 1)
                _stappenBalk.Children.Add(new TextBlock { Text = "—", Opacity = 0.35, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) });
        }

        _hulp.Text = stap switch
        {
            1 => Taal.T("Open a photo of your signature on white paper."),
            2 => Taal.T("Drag a frame around your signature and click Crop. Or skip this step."),
            3 => Taal.T("Slide until the paper is gone and only the ink remains."),
            _ => Taal.T("Happy with it? Save it; it will appear in your signatures.")
        };

        // Alleen de eerste knoppenrij is altijd aan; elke volgende wordt pas
        // beschikbaar zodra er werk is om op voort te bouwen.
        for (var i = 0; i < _werkbalk.Children.Count; i++)
            _werkbalk.Children[i].IsEnabled = i == 0 || (_origineel is not null && i + 1 <= Math.Max(stap, 4));
        // These three lines override what the loop above decides for rows 2 to 4. Crop and
        // clean-up depend only on a photo being loaded; saving depends only on a result existing.
        _werkbalk.Children[1].IsEnabled = _origineel is not null;
        _werkbalk.Children[2].IsEnabled = _origineel is not null;
        _werkbalk.Children[3].IsEnabled = _resultaat is not null;
        // The instructions sheet sits on top of the canvas in the same Panel, so it has to be
        // hidden before the canvas can be seen and dragged on.
        _uitlegVak.IsVisible = _origineel is null;
        // Any frame drawn earlier is dropped on every step change, so Crop never uses a frame
        // drawn for a different image.
        _selectie.IsVisible = false;
    }

    private async Task MetCamera()
    {
        // Het webcambeeld gaat eerst door Doorzichtig.NaarWerkmaat voordat de
        // handtekening ermee verder gaat.
        var venster = new WebcamVenster(Instellingen.Lees());
        await venster.ShowDialog(this);
        if (venster.Resultaat is null) return;

        // The webcam bitmap is disposed only after the background conversion has finished reading
        // it. This happens whether or not a usable image came out.
        var werkkopie = await Task.Run(() => Doorzichtig.NaarWerkmaat(venster.Resultaat!));
        venster.Resultaat.Dispose();
        if (werkkopie is null)
        {
            await Melding.Toon(this, Taal.T("No Usable Image"), Taal.T("The photo could not be processed. Try again, or choose a file with “Select Photo”."));
            return;
        }
        Zet(werkkopie);
        ZetStap(2);
    }

    private async Task KiesFoto()
    {
        var bronnen = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = Taal.T("Photo of Your Signature"),
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType(Taal.T("Images")) { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.heic"] }]
        });
        if (bronnen is null || bronnen.Count == 0) return;
        // Files that have no local path, as some storage providers return, are ignored without a
        // message.
        var pad = bronnen[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(pad)) return;

        var foto = await Task.Run(() => Doorzichtig.LeesFoto(pad));
        if (foto == null)
        {
            await Melding.Toon(this, Taal.T("Can't Read the Photo"), Taal.T("This file can't be opened as an image. JPG, PNG and BMP work; a HEIC from an iPhone sometimes doesn't — export it as JPG instead."));
            return;
        }
        Zet(foto);
        ZetStap(2);
    }

    private void Zet(SKBitmap foto)
    {
        // Zet can be handed the bitmap that is already the original. The reference check stops it
        // from disposing the very bitmap it is about to keep.
        if (_origineel != null && !ReferenceEquals(_origineel, foto)) _origineel.Dispose();
        _origineel = foto;
        Opschonen();
    }

    private void Vervang(SKBitmap? foto)
    {
        if (foto == null) return;
        Zet(foto);
    }

    private bool _bezigMetSchonen;
    private bool _nogEenKeer;

    /// <summary>
    /// Runs the ink extraction for the current slider and colour settings, coalescing bursts of
    /// changes so that only one background run is ever in flight.
    /// </summary>
    private async void Opschonen()
    {
        if (_origineel == null) return;
        // Schuiven vuurt vele keren per seconde; het doorzichtig maken duurt
        // even. Alleen de laatste stand telt — tijdens een bewerking wordt het
        // eigenlijk nodige hercijferen onthouden en meteen daarna gedaan.
        if (_bezigMetSchonen) { _nogEenKeer = true; return; }
        // This flag and _nogEenKeer work as a pair. Calls that arrive during a run only set
        // _nogEenKeer, and the do/while below repeats once with the newest settings. Ten slider
        // events during one run therefore cost at most one extra run, not ten.
        _bezigMetSchonen = true;
        try
        {
            do
            {
                // This is cleared before the settings are read. A change that lands while Maak is
                // running sets it again and forces another pass.
                _nogEenKeer = false;
                var inst = new InktInstelling
                {
                    Drempel = (int)Math.Round(_drempel.Value),
                    Dikte = (int)Math.Round(_dikte.Value),
                    Kleur = _kleur.SelectedIndex > 0 && _kleur.SelectedIndex < Kleuren.Length
                        ? Kleuren[_kleur.SelectedIndex].Kleur : null
                };
                // The bitmap is captured in a local, so the background task keeps working on the
                // photo that was current when it started, even if _origineel is swapped meanwhile.
                var bron = _origineel;
                var foto = await Task.Run(() => Doorzichtig.Maak(bron, inst));
                // Zet may have installed a different photo while Maak ran. The outdated result is
                // then thrown away rather than shown, and the loop runs again for the new photo.
                if (!ReferenceEquals(bron, _origineel))  // een nieuwe foto is intussen binnengekomen
                {
                    foto?.Dispose();
                    _nogEenKeer = true;
                    continue;
                }
                // The previous result is disposed only after the new one is ready, so _resultaat
                // is never left pointing at a disposed bitmap while Toon may use it.
                _resultaat?.Dispose();
                _resultaat = foto;
                Toon();
            } while (_nogEenKeer);
        }
        finally
        {
            // This is reset in finally, so an exception from Maak cannot leave the dialog refusing
            // every later clean-up.
            _bezigMetSchonen = false;
        }
        // Er is een resultaat: vanaf stap 3 mag er opgeslagen worden.
        if (_stap >= 3) _werkbalk.Children[3].IsEnabled = true;
    }

    private void Toon()
    {
        if (_resultaat == null) { _beeld.Source = null; return; }
        using var img = SKImage.FromBitmap(_resultaat);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream(data.ToArray());
        // The SkiaSharp bitmap is handed to Avalonia as PNG bytes, so the displayed image is a
        // separate copy. Disposing _resultaat later does not affect what is on screen.
        _beeld.Source = new Avalonia.Media.Imaging.Bitmap(ms);
        // Geen rare schaalsprongen: de afbeelding wordt in het doek uitgerekt,
        // het vak waar je doorheen kijkt.
        _beeld.Width = _doek.Bounds.Width > 10 ? _doek.Bounds.Width : 600;
        _beeld.Height = _doek.Bounds.Height > 10 ? _doek.Bounds.Height : 380;
        Canvas.SetLeft(_beeld, 0);
        Canvas.SetTop(_beeld, 0);
        _uitlegVak.IsVisible = false;
    }

    private void DoekIngedrukt(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (_stap != 2 || _resultaat == null) return;
        _sleept = true;
        _begin = e.GetPosition(_doek);
        Canvas.SetLeft(_selectie, _begin.X);
        Canvas.SetTop(_selectie, _begin.Y);
        _selectie.Width = 0; _selectie.Height = 0;
        _selectie.IsVisible = true;
        // Capturing the pointer keeps move and release events coming to the canvas, even when the
        // drag leaves it.
        e.Pointer.Capture(_doek);
    }

    private void DoekBewogen(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (!_sleept) return;
        var nu = e.GetPosition(_doek);
        // Taking the minimum corner and absolute sizes lets the frame be dragged in any direction
        // without a negative width or height.
        var x = Math.Min(nu.X, _begin.X);
        var y = Math.Min(nu.Y, _begin.Y);
        Canvas.SetLeft(_selectie, x);
        Canvas.SetTop(_selectie, y);
        _selectie.Width = Math.Abs(nu.X - _begin.X);
        _selectie.Height = Math.Abs(nu.Y - _begin.Y);
    }

    private void DoekLosgelaten(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        _sleept = false;
        e.Pointer.Capture(null);
        // Slepen zonder noemenswaardige afmetingen is een ongelukje, geen kader.
        if (_selectie.Width < 6 || _selectie.Height < 6) _selectie.IsVisible = false;
    }

    private void Bijsnijden()
    {
        if (_origineel == null || !_selectie.IsVisible) return;
        // Waar staat de foto zelf (Uniform in het doek)? Daarna het kader omzetten
        // naar pixels uit de oorspronkelijke foto, niet uit het scherm.
        var doek = _beeld.Bounds;
        double breedte = doek.Width, hoogte = doek.Height;
        if (breedte < 1 || hoogte < 1) return;
        // The image uses Stretch.Uniform, so the photo is scaled by the smaller of the two ratios
        // and centred along the other axis. Example: a 3000×1000 photo in a 600×400 box gives
        // schaal 0.2. The photo is drawn 600×200, with afY = 100 pixels of padding above it.
        var schaal = Math.Min(breedte / _origineel.Width, hoogte / _origineel.Height);
        var afX = doek.X + (breedte - _origineel.Width * schaal) / 2;
        var afY = doek.Y + (hoogte - _origineel.Height * schaal) / 2;

        // This maps screen coordinates back to photo pixels. Continuing the example, a frame at
        // (60, 120), sized 120×40, becomes the rectangle from (300, 100) to (900, 300) in the
        // original. Parts of the frame that stick out past the photo give negative or oversized
        // values, which are passed on to Knip as they are.
        var links = (Canvas.GetLeft(_selectie) - afX) / schaal;
        var boven = (Canvas.GetTop(_selectie) - afY) / schaal;
        var breedteK = _selectie.Width / schaal;
        var hoogteK = _selectie.Height / schaal;

        var knip = Doorzichtig.Knip(_origineel, new SKRectI(
            (int)Math.Round(links), (int)Math.Round(boven),
            (int)Math.Round(links + breedteK), (int)Math.Round(boven + hoogteK)));
        // A null from Knip leaves the photo, the frame and the current step untouched.
        if (knip == null) return;
        Vervang(knip);
        _selectie.IsVisible = false;
        ZetStap(3);
    }

    private async Task Bewaren()
    {
        if (_resultaat == null) return;
        // The saved image is trimmed again with the same margin as the trim button. If trimming
        // finds nothing, the untrimmed result is used.
        var basis = Doorzichtig.SnijBij(_resultaat, 6) ?? _resultaat;
        // Anything narrower than 8 or lower than 4 pixels after trimming is treated as nothing
        // left of the signature.
        if (basis.Width < 8 || basis.Height < 4)
        {
            await Melding.Toon(this, Taal.T("Nothing Left"), Taal.T("After cleanup there's (almost) nothing left. Move “Background” to the right, or take a photo with more contrast."));
            return;
        }

        var vraag = new TekstVraag(Taal.T("Save Signature"), Taal.T("Under which name?"), Taal.T("signature"));
        await vraag.ShowDialog(this);
        // A null answer means the name question was cancelled. The dialog then stays open with its
        // work intact.
        if (vraag.Resultaat == null) return;
        var naam = (vraag.Resultaat ?? "").Trim();
        if (naam.Length == 0) naam = Taal.T("signature");
        // Characters that are not allowed in a file name become dashes, so a name typed with
        // slashes still yields one file inside the library folder.
        foreach (var teken in Path.GetInvalidFileNameChars()) naam = naam.Replace(teken, '-');

        Directory.CreateDirectory(Handtekeningbieb.Map);
        var bestand = naam + ".png";
        var teller = 2;
        // Existing files are never overwritten. Example: if "signature.png" exists, the next tries
        // are "signature (2).png", then "signature (3).png".
        while (System.IO.File.Exists(Path.Combine(Handtekeningbieb.Map, bestand)))
            bestand = $"{naam} ({teller++}).png";

        if (!Doorzichtig.Bewaar(basis, Path.Combine(Handtekeningbieb.Map, bestand)))
        {
            await Melding.Toon(this, Taal.T("Save Failed"), Taal.T("The signature could not be saved."));
            return;
        }
        Telemetrie.Tel("trans_sig_made", 1);
        // Only the file name, not the full path, is handed back to the caller.
        Resultaat = bestand;
        Close();
    }
}
