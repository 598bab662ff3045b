using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Evriza.Drop;

/// <summary>
/// Van een foto van een handtekening op papier naar een handtekening waar alleen de inkt
/// in staat: het papier wordt doorzichtig. Alle beelden hier zijn RGBA met voorvermenigvuldigde
/// alfa; elke bewerking geeft een nieuw beeld terug, dat de aanroeper vrijgeeft.
/// </summary>
public static class Doorzichtig
{
    /// <summary>Langste zijde van een werkbeeld: groter maakt het venster traag zonder dat de handtekening er beter van wordt.</summary>
    private const int MaxZijde = 2400;

    /// <summary>Hoe ver onder de drempel de inkt pas helemaal dekt; daartussen loopt de rand zacht af.</summary>
    private const int Zachte = 40;

    /// <summary>Een foto van schijf (jpg, png, bmp; heic alleen waar de codec het kan), of null.</summary>
    public static SKBitmap? LeesFoto(string pad)
    {
        try
        {
            using var foto = SKBitmap.Decode(pad);
            return foto == null ? null : NaarWerkmaat(foto);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Een werkkopie in het eigen formaat, verkleind tot hooguit <see cref="MaxZijde"/>.</summary>
    public static SKBitmap? NaarWerkmaat(SKBitmap bron)
    {
        if (bron == null || bron.Width < 1 || bron.Height < 1) return null;
        var schaal = Math.Min(1.0, (double)MaxZijde / Math.Max(bron.Width, bron.Height));
        var info = new SKImageInfo(Math.Max(1, (int)Math.Round(bron.Width * schaal)), Math.Max(1, (int)Math.Round(bron.Height * schaal)),
            SKColorType.Rgba8888, SKAlphaType.Premul);
        return bron.Resize(info, SKFilterQuality.High);
    }

    /// <summary>
    /// Haalt de inkt uit de foto: wat lichter is dan <c>Drempel</c> wordt doorzichtig, de rest
    /// houdt zijn eigen kleur of krijgt <c>Kleur</c>; <c>Dikte</c> maakt de lijnen zoveel pixels dikker.
    /// </summary>
    public static SKBitmap? Maak(SKBitmap bron, InktInstelling inst)
    {
        var px = Pixels(bron);
        if (px == null) return null;
        var uit = new uint[px.Length];
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            // Op wit gelegd: een (half)doorzichtig pixel, zoals van een eerder opgeschoond beeld, telt als papier.
            var wit = 255 - (int)(p >> 24);
            int r = (int)(p & 0xFF) + wit, g = (int)((p >> 8) & 0xFF) + wit, b = (int)((p >> 16) & 0xFF) + wit;
            var licht = (r * 299 + g * 587 + b * 114) / 1000;
            if (licht >= inst.Drempel) continue;
            var alfa = Math.Min(255, (inst.Drempel - licht) * 255 / Zachte);
            if (inst.Kleur is { } k) { r = k.Red; g = k.Green; b = k.Blue; }
            uit[i] = (uint)alfa << 24 | (uint)b << 16 | (uint)g << 8 | (uint)r;
        }
        if (inst.Dikte > 0)
        {
            uit = Verdik(uit, bron.Width, bron.Height, inst.Dikte, true);
            uit = Verdik(uit, bron.Width, bron.Height, inst.Dikte, false);
        }
        // Pas nu voorvermenigvuldigen: bij het verdikken telde de volle kleur.
        for (var i = 0; i < uit.Length; i++)
        {
            var a = uit[i] >> 24;
            if (a == 255) continue;
            uint Kanaal(int schuif) => ((uit[i] >> schuif & 0xFF) * a + 127) / 255 << schuif;
            uit[i] = a << 24 | Kanaal(16) | Kanaal(8) | Kanaal(0);
        }
        return Beeld(uit, bron.Width, bron.Height);
    }

    /// <summary>Elk pixel neemt het meest dekkende pixel binnen <paramref name="straal"/> over, in één richting.</summary>
    private static uint[] Verdik(uint[] px, int breedte, int hoogte, int straal, bool liggend)
    {
        var uit = new uint[px.Length];
        for (var y = 0; y < hoogte; y++)
            for (var x = 0; x < breedte; x++)
            {
                var beste = px[y * breedte + x];
                for (var d = -straal; d <= straal; d++)
                {
                    int nx = liggend ? x + d : x, ny = liggend ? y : y + d;
                    if (nx < 0 || ny < 0 || nx >= breedte || ny >= hoogte) continue;
                    var p = px[ny * breedte + nx];
                    if (p >> 24 > beste >> 24) beste = p;
                }
                uit[y * breedte + x] = beste;
            }
        return uit;
    }

    /// <summary>Een kwartslag draaien: 90 is met de klok mee, 270 ertegenin.</summary>
    public static SKBitmap Draai(SKBitmap bron, int graden)
    {
        var px = Pixels(bron)!;
        int b = bron.Width, h = bron.Height;
        var rechtsom = ((graden % 360) + 360) % 360 == 90;
        var uit = new uint[px.Length];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < b; x++)
                uit[rechtsom ? x * h + (h - 1 - y) : (b - 1 - x) * h + y] = px[y * b + x];
        return Beeld(uit, h, b);
    }

    /// <summary>Links en rechts verwisseld, zoals in een spiegel.</summary>
    public static SKBitmap Spiegel(SKBitmap bron)
    {
        var px = Pixels(bron)!;
        int b = bron.Width;
        var uit = new uint[px.Length];
        for (var i = 0; i < px.Length; i++)
            uit[i] = px[i - i % b + (b - 1 - i % b)];
        return Beeld(uit, b, bron.Height);
    }

    /// <summary>Bijgesneden tot de inkt plus <paramref name="marge"/> pixels; null als er geen inkt is.</summary>
    public static SKBitmap? SnijBij(SKBitmap bron, int marge)
    {
        var px = Pixels(bron);
        if (px == null) return null;
        int b = bron.Width, h = bron.Height;
        int links = b, boven = h, rechts = -1, onder = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < b; x++)
            {
                // Een vage waas telt niet als inkt.
                if (px[y * b + x] >> 24 < 32) continue;
                links = Math.Min(links, x); rechts = Math.Max(rechts, x);
                boven = Math.Min(boven, y); onder = Math.Max(onder, y);
            }
        if (rechts < 0) return null;
        return Knip(bron, new SKRectI(links - marge, boven - marge, rechts + 1 + marge, onder + 1 + marge));
    }

    /// <summary>Het deel binnen <paramref name="kader"/>; wat buiten de foto valt, vervalt. Null als er niets overblijft.</summary>
    public static SKBitmap? Knip(SKBitmap bron, SKRectI kader)
    {
        var deel = SKRectI.Intersect(kader, new SKRectI(0, 0, bron.Width, bron.Height));
        if (deel.Width < 1 || deel.Height < 1) return null;
        var px = Pixels(bron);
        if (px == null) return null;
        var uit = new uint[deel.Width * deel.Height];
        for (var y = 0; y < deel.Height; y++)
            Array.Copy(px, (deel.Top + y) * bron.Width + deel.Left, uit, y * deel.Width, deel.Width);
        return Beeld(uit, deel.Width, deel.Height);
    }

    /// <summary>Als PNG (met de doorzichtigheid) naar <paramref name="pad"/>.</summary>
    public static bool Bewaar(SKBitmap beeld, string pad)
    {
        try
        {
            using var img = SKImage.FromBitmap(beeld);
            using var data = img.Encode(SKEncodedImageFormat.Png, 100);
            if (data == null) return false;
            using var uit = File.Create(pad);
            data.SaveTo(uit);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // --- pixels: één uint per pixel, R in de laagste byte ---

    private static SKImageInfo Formaat(int breedte, int hoogte) => new(breedte, hoogte, SKColorType.Rgba8888, SKAlphaType.Premul);

    private static uint[]? Pixels(SKBitmap bron)
    {
        if (bron == null || bron.Width < 1 || bron.Height < 1) return null;
        var px = new uint[bron.Width * bron.Height];
        var vast = GCHandle.Alloc(px, GCHandleType.Pinned);
        try
        {
            // Skia zet elk bronformaat om naar het ene formaat waar hier mee gerekend wordt.
            using var pixmap = bron.PeekPixels();
            return pixmap != null && pixmap.ReadPixels(Formaat(bron.Width, bron.Height), vast.AddrOfPinnedObject(), bron.Width * 4, 0, 0) ? px : null;
        }
        finally
        {
            vast.Free();
        }
    }

    private static SKBitmap Beeld(uint[] px, int breedte, int hoogte)
    {
        var beeld = new SKBitmap(Formaat(breedte, hoogte));
        unsafe
        {
            MemoryMarshal.AsBytes(px.AsSpan()).CopyTo(new Span<byte>((void*)beeld.GetPixels(), px.Length * 4));
        }
        return beeld;
    }
}
