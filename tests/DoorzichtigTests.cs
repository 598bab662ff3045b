/*
 * Tests Doorzichtig, which turns a photo of ink on paper into a bitmap with transparent paper,
 * along with its helpers for cropping, rotating, mirroring, saving and reading files. The tests
 * use a 200 × 100 test image with two ink bars. The last test opens WebcamVenster in a headless
 * Avalonia session with its own EVRIZA_DROP_MAP folder. It waits for the first frame, takes a
 * photo, and checks the result size and that the camera is off afterwards.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Evriza.Drop;
using SkiaSharp;
using Xunit;

namespace Evriza.Tests;

public class DoorzichtigTests
{
    /// <summary>
    /// Every paper component is above the Drempel of 160 used below, and every ink component is
    /// below it.
    /// </summary>
    static readonly SKColor Papier = new(175, 178, 172), Inkt = new(30, 35, 70);

    /// <summary>Grijs papier met een liggende streep (y 40..45, x 30..170) en een staande (x 100..104, y 20..80).</summary>
    private static SKBitmap Foto()
    {
        var foto = new SKBitmap(200, 100);
        using var doek = new SKCanvas(foto);
        doek.Clear(Papier);
        using var pen = new SKPaint { Color = Inkt };
        // SKRect.Create takes x, y, width and height, so this bar covers x 30 to 169 and y 40 to
        // 45.
        doek.DrawRect(SKRect.Create(30, 40, 140, 6), pen);
        doek.DrawRect(SKRect.Create(100, 20, 5, 61), pen);
        return foto;
    }

    [Fact]
    public void Maak_HoudtDeInktEnMaaktHetPapierDoorzichtig()
    {
        using var foto = Foto();
        using var eigen = Doorzichtig.Maak(foto, new InktInstelling { Drempel = 160 });
        // (10,10) is paper and must become fully transparent; (60,42) lies on the bar and keeps
        // its exact ink colour.
        Assert.Equal(0, eigen!.GetPixel(10, 10).Alpha);
        Assert.Equal(Inkt, eigen.GetPixel(60, 42));
        // Dikte groeit de streep aan, Kleur verft de inkt over.
        using var dik = Doorzichtig.Maak(foto, new InktInstelling { Drempel = 160, Dikte = 2, Kleur = SKColors.Blue });
        Assert.Equal(SKColors.Blue, dik!.GetPixel(60, 38));
        // Dikte 2 widens the bar by two pixels, so its top edge moves from row 40 to row 38, and
        // row 37 stays transparent.
        Assert.Equal(0, dik.GetPixel(60, 37).Alpha);
    }

    [Fact]
    public void SnijBij_SnijdtTotDeInktMetMarge_OokAanDeRand()
    {
        using var foto = Foto();
        using var schoon = Doorzichtig.Maak(foto, new InktInstelling { Drempel = 160 });
        using var bij = Doorzichtig.SnijBij(schoon!, 6);
        // The ink box is 140 × 61, and a margin of 6 on each side gives 152 × 73.
        Assert.Equal((140 + 12, 61 + 12), (bij!.Width, bij.Height));
        // Een marge die buiten het beeld valt, houdt op bij de rand.
        using var rand = Doorzichtig.SnijBij(schoon!, 30);
        // A margin of 30 would reach y −10 to 110, so the box is clamped to the full 200 × 100.
        Assert.Equal((200, 100), (rand!.Width, rand.Height));
        // A rectangle lying wholly outside the bitmap gives null.
        Assert.Null(Doorzichtig.Knip(schoon!, new SKRectI(-50, -50, -10, -10)));
        // Zonder inkt blijft er niets over.
        using var leeg = new SKBitmap(50, 50);
        leeg.Erase(SKColors.Transparent);
        Assert.Null(Doorzichtig.SnijBij(leeg, 6));
    }

    [Fact]
    public void Draai_EnSpiegel_ZettenDePixelsOpHunPlaats()
    {
        using var foto = new SKBitmap(3, 2);
        foto.Erase(SKColors.White);
        foto.SetPixel(0, 0, SKColors.Red);
        // The red top-left pixel of the 3 × 2 image lands at top-right (1,0) after 90, at
        // bottom-left (0,2) after 270, and at (2,0) after mirroring.
        using var rechts = Doorzichtig.Draai(foto, 90);
        using var links = Doorzichtig.Draai(foto, 270);
        using var spiegel = Doorzichtig.Spiegel(foto);
        Assert.Equal((2, 3), (rechts.Width, rechts.Height));
        Assert.Equal(SKColors.Red, rechts.GetPixel(1, 0));
        Assert.Equal(SKColors.Red, links.GetPixel(0, 2));
        Assert.Equal(SKColors.Red, spiegel.GetPixel(2, 0));
    }

    [Fact]
    public void Bewaar_SchrijftEenPngDieTerugLeest()
    {
        var map = Directory.CreateTempSubdirectory("doorzichtig-").FullName;
        try
        {
            using var foto = Foto();
            using var schoon = Doorzichtig.Maak(foto, new InktInstelling { Drempel = 160 });
            var pad = Path.Combine(map, "handtekening.png");
            Assert.True(Doorzichtig.Bewaar(schoon!, pad));
            using var terug = Doorzichtig.LeesFoto(pad);
            Assert.Equal((200, 100), (terug!.Width, terug.Height));
            Assert.Equal(0, terug.GetPixel(10, 10).Alpha);
            Assert.Equal(Inkt, terug.GetPixel(60, 42));
            // Wat geen beeld is, geeft null.
            File.WriteAllText(Path.Combine(map, "foto.jpg"), "geen foto");
            // A file with a .jpg name but text content cannot be decoded, so LeesFoto returns
            // null.
            Assert.Null(Doorzichtig.LeesFoto(Path.Combine(map, "foto.jpg")));
        }
        finally { Directory.Delete(map, true); }
    }

    [AvaloniaFact]
    public async Task WebcamVenster_ToontDeCameraEnNeemtEenFoto()
    {
        // The old EVRIZA_DROP_MAP value is kept so the finally block can restore it.
        var oud = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
        var map = Directory.CreateTempSubdirectory("webcam-").FullName;
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", map);
        try
        {
            var venster = new WebcamVenster(Instellingen.Lees());
            venster.Show();
            var alles = venster.GetLogicalDescendants().ToList();
            // "Default Camera" en de camera van de stand-in.
            Assert.Equal(2, alles.OfType<ComboBox>().Single().ItemCount);
            var maak = alles.OfType<Button>().Single(b => (string)b.Content == Taal.T("Take Photo"));
            // De knop gaat aan zodra het eerste beeld er is.
            for (var i = 0; i < 100 && !maak.IsEnabled; i++) await Task.Delay(20);
            Assert.True(maak.IsEnabled);
            // Raises the click event directly; after it, Resultaat holds the photo, which the
            // using below disposes.
            maak.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            using var foto = venster.Resultaat;
            Assert.Equal((1280, 720), (foto!.Width, foto.Height));
            // Dicht is de camera uit.
            Assert.Null(Webcam.Beeld());
        }
        finally
        {
            Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", oud);
            Directory.Delete(map, true);
        }
    }
}
