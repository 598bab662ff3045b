using TalbeNia.Cos;

namespace TalbeNia;

/// <summary>Beelddecoder die een beeldbestand omzet naar een top-down BGRA-RauwBeeld; gooit bij een leeg of niet te decoderen bestand.</summary>
internal static class Beelddecoder
{
    /// <summary>
    /// Rejects null and empty input before Skia sees it, so callers always get a PdfException
    /// rather than a decoder-specific failure.
    /// </summary>
    public static PdfiumRenderer.RauwBeeld NaarBgra(byte[] beeldbestand)
    {
        if (beeldbestand == null || beeldbestand.Length == 0) throw new PdfException("Leeg beeldbestand");
        return SkiaBeeld.NaarBgra(beeldbestand);
    }
}
