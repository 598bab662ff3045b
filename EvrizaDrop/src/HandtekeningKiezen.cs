/*
 * A window that shows the signature library as a grid of cards. The user either picks one to sign
 * with, or, in manage mode (`beheer`), only views and edits the library. The constructor lays out
 * the window with `Bouw` and fills the grid with `Vul`. Adding, creating and removing each go
 * through a static method that other windows can also call; the instance wrapper then calls `Vul`
 * to rebuild the cards from `Handtekeningbieb.Alles()`. `Gekozen` is set only when a card is
 * clicked, or a signature is created, outside manage mode.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Evriza.Drop;

/// Vakjeskaart met je handtekeningen: klik er één aan om 'm te gebruiken.
public sealed class HandtekeningKiezen : Window
{
    /// <summary>
    /// Passed on to `NaNieuweHandtekening` and `InGebruikDoor`; when the caller passes null, it is
    /// read fresh with `HandtekeningOpslag.Lees()`.
    /// </summary>
    private readonly HandtekeningOpslag _opslag;
    /// <summary>
    /// The fixed item width gives every card the same column width; `Vul` switches it to NaN when
    /// the library is empty.
    /// </summary>
    private readonly WrapPanel _raster = new() { ItemWidth = 190 };
    /// <summary>
    /// In manage mode, clicking a card does nothing, the texts differ, and creating a signature
    /// does not close the window.
    /// </summary>
    private readonly bool _beheer;

    /// De bestandsnaam van het om mee te ondertekenen; of null.
    public string? Gekozen { get; private set; }

    public HandtekeningKiezen(HandtekeningOpslag? opslag, bool beheer)
    {
        _opslag = opslag ?? HandtekeningOpslag.Lees();
        _beheer = beheer;
        Title = beheer ? Taal.T("Manage Signatures") : Taal.T("Choose Signature");
        Width = 720;
        Height = 540;
        MinWidth = 520;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = Bouw();
        Vul();
    }

    private Control Bouw()
    {
        var uitleg = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
            Text = _beheer
                ? Taal.T("Your signatures. A signature is an image with a transparent background (PNG); the checkerboard shows what is transparent.")
                : Taal.T("Click a signature to use it. A signature is an image with a transparent background (PNG).")
        };

        var raster = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new ScrollViewer
            {
                Content = _raster,
                AllowAutoHide = false,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            }
        };

        var toevoegen = new Button { Content = Taal.T("Add Image") };
        toevoegen.Click += async (_, _) => await VoegToe();

        var maken = new Button { Content = Taal.T("Create Signature") };
        maken.Click += async (_, _) => await Maken();

        var sluiten = new Button
        {
            Content = _beheer ? Taal.T("Close") : Taal.T("Cancel"),
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        sluiten.Click += (_, _) => Close();

        var knoprij = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        toevoegen.Margin = new Thickness(0, 0, 8, 0);
        knoprij.Children.Add(toevoegen);
        Grid.SetColumn(maken, 1);
        knoprij.Children.Add(maken);
        Grid.SetColumn(sluiten, 3);
        knoprij.Children.Add(sluiten);
        knoprij.Margin = new Thickness(0, 14, 0, 0);

        // The top and bottom children are added before the grid because the DockPanel gives its
        // last child the remaining space.
        var paneel = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(uitleg, Dock.Top);
        DockPanel.SetDock(knoprij, Dock.Bottom);
        paneel.Children.Add(uitleg);
        paneel.Children.Add(knoprij);
        paneel.Children.Add(raster); // vult de rest
        return paneel;
    }

    /// <summary>
    /// Clears and rebuilds every card on each call, so it reflects the library as it is on disk
    /// after any change.
    /// </summary>
    private void Vul()
    {
        _raster.Children.Clear();
        var namen = Handtekeningbieb.Alles();
        // NaN lets the single empty-library message take the full width and wrap, instead of being
        // squeezed into a 190-pixel column.
        _raster.ItemWidth = namen.Count == 0 ? double.NaN : 190;
        if (namen.Count == 0)
        {
            _raster.Children.Add(new TextBlock
            {
                Text = Taal.T("There's no signature yet. Add one, or create one from a photo or with the webcam."),
                Opacity = 0.65, TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        foreach (var naam in namen)
            _raster.Children.Add(Kaart(naam));
    }

    /// <summary>
    /// Builds one card. The checkerboard background shows through the transparent parts of the
    /// image, and a remove button sits over the top-right corner.
    /// </summary>
    private Control Kaart(string naam)
    {
        var beeld = new Border
        {
            Height = 108,
            Background = HandtekeningVenster.Ruitjes(),
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.VakjeRand,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true
        };
        // When no image comes back, the card shows only the checkerboard and the name.
        var img = Handtekeningbeeld.Lees(naam);
        if (img != null)
            beeld.Child = new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(6) };

        // Kaartje in het midden; het kruisje overlayt de rechterbovenhoek (Panel, niet Grid).
        var kruisje = new Button
        {
            Content = "×",
            Width = 24,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Background = Stijl.KnopWaas
        };
        ToolTip.SetTip(kruisje, Taal.T("Remove this signature"));
        kruisje.Click += async (_, _) => await Weghalen(naam);

        var beeldMetKruisje = new Panel { Children = { beeld, kruisje } };
        var stapel = new StackPanel
        {
            Spacing = 5,
            Children =
            {
                beeldMetKruisje,
                new TextBlock { Text = naam, FontSize = 12, TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis }
            }
        };

        var kaart = new Border
        {
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 10, 10),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.RegelRand,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = stapel
        };
        ToolTip.SetTip(kaart, naam);
        // Outside manage mode, a click records this name as the choice and closes the window; in
        // manage mode it is ignored.
        kaart.PointerPressed += (_, _) =>
        {
            if (_beheer) return;
            Gekozen = naam;
            Close();
        };
        return kaart;
    }

    // ---------- Toevoegen / maken / wissen ----------

    private async Task VoegToe()
    {
        // The grid is refreshed whether or not anything was added.
        await VoegToe(this, _opslag);
        Vul();
    }

    /// Voegt handtekeningen toe vanaf schijf; geeft het aantal terug dat er echt in kwam.
    internal static async Task<int> VoegToe(Window ouder, HandtekeningOpslag? opslag = null)
    {
        // When `MagHandtekeningErbij` refuses, no file picker opens and the result is 0.
        if (!await Functies.MagHandtekeningErbij(ouder)) return 0;
        // Multiple selection is allowed only when `Functies.Pro` is true.
        var gepakt = await ouder.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Taal.T("Add Signature"),
            AllowMultiple = Functies.Pro,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(Taal.T("Images")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" } }
            }
        });
        // A null result returns 0 without a message. An empty selection reaches the loop, counts
        // nothing, and ends in the "Nothing Added" message.
        if (gepakt == null) return 0;
        var aantal = 0;
        var nietDoorzichtig = false;
        foreach (var f in gepakt)
        {
            var pad = f.TryGetLocalPath();
            // Files without a local path are skipped, and so are files for which `Opnemen` returns
            // an empty name; neither is counted.
            if (string.IsNullOrEmpty(pad)) continue;
            var naam = Handtekeningbieb.Opnemen(pad);
            if (naam.Length == 0) continue;
            aantal++;
            Functies.NaNieuweHandtekening(naam, opslag);
            // The transparency check runs on the copy inside the library, not on the picked file.
            if (!Doorzichtigheid(Handtekeningbieb.VolledigPad(naam))) nietDoorzichtig = true;
        }
        // This runs after every library change in this window, before the cards are rebuilt.
        Handtekeningbeeld.Vergeet();
        // The warning about a missing transparent background takes precedence. The "Nothing Added"
        // message appears only when no file was added at all.
        if (aantal > 0 && nietDoorzichtig)
            await Melding.Toon(ouder,
                Taal.T("Note: No Transparent Background"),
                Taal.T("At least one image has no transparent background. In the document it will then have a white box around it.\n\nWith “Create Signature” you can turn a photo into a signature with a transparent background."));
        else if (aantal == 0)
            await Melding.Toon(ouder, Taal.T("Nothing Added"), Taal.T("No file could be copied."));
        return aantal;
    }

    /// True als de afbeelding transparante gebieden heeft (een alfakanaal dat ergens niet
    /// ondoorzichtig is).
    private static bool Doorzichtigheid(string fpad)
    {
        // This only samples the four corner pixels. For a 400×100 image, those are (0,0), (0,99),
        // (399,0) and (399,99); any of them with alpha below 250 counts as transparent. An opaque
        // alpha type returns false at once. A failed decode or an exception returns true, so no
        // warning is shown.
        try
        {
            using var s = SkiaSharp.SKBitmap.Decode(fpad);
            if (s == null) return true;
            if (s.AlphaType == SkiaSharp.SKAlphaType.Opaque) return false; // geen alfakanaal
            var xs = new[] { 0, s.Width - 1 };
            var ys = new[] { 0, s.Height - 1 };
            foreach (var x in xs)
                foreach (var y in ys)
                    if (s.GetPixel(x, y).Alpha < 250) return true;
            return false;
        }
        catch (Exception) { return true; }
    }

    private async Task Weghalen(string naam)
    {
        // The grid is rebuilt only when the signature was actually removed.
        if (await Weghalen(this, _opslag, naam)) Vul();
    }

    /// Haalt een handtekening uit de bieb, na bevestiging en na de check waar 'm nog in staat.
    /// Geeft terug of ze is weggehaald.
    internal static async Task<bool> Weghalen(Window ouder, HandtekeningOpslag? opslag, string naam)
    {
        // The usage check comes first. If the signature is still in use, the places are listed and
        // false is returned without asking for confirmation.
        var elders = Handtekeningbieb.InGebruikDoor(naam, opslag);
        if (elders.Count > 0)
        {
            await Melding.Toon(ouder, Taal.T("Still in Use"),
                Taal.F("This signature is still used in: {0}.\n\nRemove it from there first.", string.Join(", ", elders)));
            return false;
        }
        // Declining the confirmation returns false and leaves the library untouched.
        if (!await Melding.Vraag(ouder, Taal.T("Remove Signature"), Taal.F("“{0}” will be removed from the library.\n\nContinue?", naam))) return false;
        Handtekeningbieb.Verwijderen(naam);
        Handtekeningbeeld.Vergeet();
        return true;
    }

    private async Task Maken()
    {
        // An empty result means nothing was saved, so the grid is not rebuilt.
        var nieuw = await Maken(this, _opslag);
        if (string.IsNullOrEmpty(nieuw)) return;
        Vul();
        // Outside manage mode, the new signature becomes the choice straight away and the window
        // closes.
        if (!_beheer) { Gekozen = nieuw; Close(); }
    }

    /// Opent de tekenvenster; geeft de naam terug van de opgeslagen handtekening, of null.
    internal static async Task<string?> Maken(Window ouder, HandtekeningOpslag? opslag = null)
    {
        // Uses the same permission gate as adding from disk.
        if (!await Functies.MagHandtekeningErbij(ouder)) return null;
        var venster = new DoorzichtigVenster();
        await venster.ShowDialog(ouder);
        // A null or empty `Resultaat` means the drawing window was closed without saving.
        if (string.IsNullOrEmpty(venster.Resultaat)) return null;
        Functies.NaNieuweHandtekening(venster.Resultaat, opslag);
        Handtekeningbeeld.Vergeet();
        return venster.Resultaat;
    }
}
