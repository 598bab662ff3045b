/*
 * Shows the letterhead library as a grid of cards and lets the user pick one sheet from it. The
 * constructor builds the layout and calls Vul, which rebuilds the cards from Bibliotheek.Alles and
 * keeps the current choice only if that file still exists. Clicking a card changes _gekozen, and
 * ZetKeuze brings the highlight, the Use button and the detail line in line with it. Use or a
 * double click puts the name in Resultaat and closes the window, while Cancel leaves Resultaat
 * null. Adding and removing files go through Bibliotheek, and both end with Vul so the grid
 * matches the folder again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Evriza.Drop;

// De bibliotheek van briefpapier in een eigen venster: kies een stuk uit wat al klaarligt.
/// <summary>
/// Het keuzevenster van de bibliotheek: klik een stuk en kies het, voeg een bestand toe of haal
/// er een weg.
/// </summary>
public sealed class BladKiezer : Window
{
    private readonly WrapPanel _raster;
    private readonly Button _gebruik;
    private readonly TextBlock _detail;
    /// <summary>
    /// The selected file name, or "" when nothing is selected. It never becomes null after the
    /// constructor, so the Length checks further down are always safe to call.
    /// </summary>
    private string _gekozen;
    /// <summary>
    /// Stays null unless a sheet is confirmed with Use or a double click. The caller reads it after
    /// the window has closed.
    /// </summary>
    public string Resultaat { get; private set; }
    // Welke sets een stuk gebruiken, zodat het dan niet weggehaald wordt
    private readonly Func<string, List<string>> _inGebruik;
    public BladKiezer(string titel, string gekozen, Func<string, List<string>> inGebruik)
    {
        Title = titel;
        Width = 720;
        Height = 520;
        MinWidth = 480;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        _raster = new WrapPanel { ItemWidth = 118 };
        _gebruik = new Button { Content = Taal.T("Use"), IsDefault = true, IsEnabled = false };
        _detail = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        // A null starting choice becomes "" so that ZetKeuze, Gebruik and HaalWeg can test Length
        // without a null check.
        _gekozen = gekozen ?? "";
        _inGebruik = inGebruik;
        TextBlock uitleg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), Text = Taal.T("These are the PDF files in your letterhead library. Choose a sheet, or add a new file.") };
        Button bijvoegen = new Button { Content = Taal.T("Add File…") };
        bijvoegen.Click += async (s, e) => await VoegToe();
        Button wegHalen = new Button { Content = Taal.T("Remove from Library") };
        wegHalen.Click += async (s, e) => await HaalWeg();
        Button mapOpen = new Button { Content = Taal.T("Show in Finder") };
        mapOpen.Click += (s, e) => ToonMap();
        StackPanel links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        links.Children.Add(bijvoegen);
        links.Children.Add(wegHalen);
        links.Children.Add(mapOpen);
        Button annuleren = new Button { Content = Taal.T("Cancel"), IsCancel = true };
        annuleren.Click += (s, e) => { Resultaat = null; Close(); };
        _gebruik.Click += (s, e) => Gebruik();
        StackPanel rechts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        rechts.Children.Add(annuleren);
        rechts.Children.Add(_gebruik);
        Grid voet = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 10, 0, 0) };
        voet.Children.Add(links);
        Grid.SetColumn(rechts, 2);
        voet.Children.Add(rechts);
        StackPanel onder = new StackPanel { Spacing = 0 };
        onder.Children.Add(_detail);
        onder.Children.Add(voet);
        DockPanel geheel = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(uitleg, Dock.Top);
        DockPanel.SetDock(onder, Dock.Bottom);
        geheel.Children.Add(uitleg);
        geheel.Children.Add(onder);
        geheel.Children.Add(new ScrollViewer { Content = _raster, AllowAutoHide = false, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        Content = geheel;
        Vul();
    }
    private void Vul()
    {
        _raster.Children.Clear();
        List<string> namen = Bibliotheek.Alles();
        // A starting choice that is no longer in the library is dropped, so Use stays disabled
        // instead of returning a missing file. The comparison is case-sensitive, because it uses
        // List.Contains.
        if (!namen.Contains(_gekozen))
        {
            _gekozen = "";
        }
        // Als de bibliotheek leeg is, krijgt de melding de volle breedte van het raster
        _raster.ItemWidth = namen.Count == 0 ? double.NaN : 118;
        if (namen.Count == 0)
        {
            TextBlock leeg = new TextBlock { Text = Taal.T("The library is still empty — add your first letterhead PDF with “Add File…”."), TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(2, 6, 0, 0) };
            _raster.Children.Add(leeg);
        }
        foreach (string naam in namen)
        {
            string gk = naam;
            Border kaartje = SetVenster.BladKaart(gk, gk == _gekozen);
            ToolTip.SetTip(kaartje, gk);
            // A single click only selects a card; a double tap selects it and confirms it in one
            // step through Gebruik.
            kaartje.PointerPressed += (s, e) =>
            {
                _gekozen = gk;
                ZetKeuze();
            };
            kaartje.DoubleTapped += (s, e) =>
            {
                _gekozen = gk;
                Gebruik();
            };
            _raster.Children.Add(kaartje);
        }
        // This runs after every rebuild so the Use button and the detail text match _gekozen,
        // including when _gekozen was just cleared.
        ZetKeuze();
    }
    private void ZetKeuze()
    {
        SetVenster.Markeer(_raster, _gekozen);
        _gebruik.IsEnabled = _gekozen.Length > 0;
        _detail.Text = _gekozen.Length > 0 ? Taal.F("Selected: {0}", _gekozen) : "";
    }
    private void Gebruik()
    {
        if (_gekozen.Length == 0)
        {
            return;
        }
        Resultaat = _gekozen;
        Close();
    }
    private async Task VoegToe()
    {
        IReadOnlyList<IStorageFile> gekozen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Taal.T("Add Letterhead to the Library"),
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        if (gekozen == null)
        {
            return;
        }
        string laatste = "";
        foreach (IStorageFile f in gekozen)
        {
            // Files without a local path are skipped, because Bibliotheek.Opnemen copies from a
            // file path.
            string pad = f.TryGetLocalPath();
            if (string.IsNullOrEmpty(pad))
            {
                continue;
            }
            // Opnemen returns "" on failure, otherwise the library name, which may be an existing
            // identical file or a numbered copy such as "x (2).pdf". Only successes update
            // laatste. With a.pdf copied and b.pdf failing, for example, a.pdf ends up selected.
            string naam = Bibliotheek.Opnemen(pad);
            if (!string.IsNullOrEmpty(naam))
            {
                laatste = naam;
            }
        }
        if (laatste.Length > 0)
        {
            _gekozen = laatste;
        }
        Vul();
        // The warning only appears when files were picked and none of them could be copied; a
        // cancelled picker with zero files stays silent.
        if (gekozen.Count > 0 && laatste.Length == 0)
        {
            await Melding.Toon(this, Taal.T("Nothing Added"), Taal.T("No file could be copied."));
        }
    }
    private async Task HaalWeg()
    {
        if (_gekozen.Length == 0)
        {
            return;
        }
        // Without a callback, no set counts as using the file, so removal goes ahead.
        List<string> gebruikt = _inGebruik != null ? _inGebruik(_gekozen) : new List<string>();
        if (gebruikt.Count > 0)
        {
            await Melding.Toon(this, Taal.T("Still in Use"), Taal.F("This letterhead is still used in: {0}. Remove it from the set there first.", string.Join(", ", gebruikt)));
            return;
        }
        // The return value is not checked. The selection is cleared and the grid rebuilt either
        // way, so a file that could not be deleted shows up again unselected.
        Bibliotheek.Verwijderen(_gekozen);
        _gekozen = "";
        Vul();
    }
    private static void ToonMap()
    {
        try
        {
            // The folder is created first so that the opener gets a path that exists even before
            // the first file was added. A failure here is ignored, and the opener is still called.
            Directory.CreateDirectory(Bibliotheek.Map);
        }
        catch (Exception)
        {
        }
        Uitvoer.OpenBestand(Bibliotheek.Map);
    }
}
