using System.Runtime.InteropServices;
using TalbeNia.Cos;
using SkiaSharp;

namespace TalbeNia;

/// <summary>Decodeert beeldbestanden via Skia naar een <see cref="PdfiumRenderer.RauwBeeld"/>.</summary>
internal static class SkiaBeeld
{
    /// <summary>Decodeert beeldbytes (elk formaat dat Skia kan openen) naar een top-down BGRA-RauwBeeld. Gooit <see cref="PdfException"/> als het niet lukt.</summary>
    public static PdfiumRenderer.RauwBeeld NaarBgra(byte[] beeld)
    {
        // Skia returns null for bytes it cannot decode, so that case is turned into a PdfException
        // here rather than surfacing as a null reference later.
        using var bitmap = SKBitmap.Decode(beeld) ?? throw new PdfException("Beeldbestand niet leesbaar");
        var resultaat = new PdfiumRenderer.RauwBeeld
        {
            Breedte = bitmap.Width,
            Hoogte = bitmap.Height,
            Stride = bitmap.Width * 4,
            Pixels = new byte[bitmap.Width * 4 * bitmap.Height],
        };
        // Asking for Bgra8888 with unpremultiplied alpha makes Skia convert whatever format the
        // decoder produced into the fixed layout the buffer was sized for.
        var doel = new SKImageInfo(resultaat.Breedte, resultaat.Hoogte, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        // The array is pinned so its address stays fixed while Skia writes into it through a raw
        // pointer.
        var buffer = GCHandle.Alloc(resultaat.Pixels, GCHandleType.Pinned);
        try
        {
            using var pixmap = bitmap.PeekPixels();
            if (pixmap == null || !pixmap.ReadPixels(doel, buffer.AddrOfPinnedObject(), resultaat.Stride, 0, 0))
                throw new PdfException("Beeldbestand niet om te zetten");
        }
        finally
        {
            // Freed in finally so the pin is released even when the conversion throws.
            buffer.Free();
        }
        return resultaat;
    }
}
