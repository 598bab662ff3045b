using TalbeNia.Cos;

namespace TalbeNia;

/// <summary>Een PDF-pagina (leaf-object met /Type /Page).</summary>
public sealed class PdfPage
{
    public int ObjNum;                  // objectnummer van de paginadict
    public PdfDict Dict;                // de paginadictionary
    public PdfArray MediaBox;           // [x0 y0 x1 y1]
    public PdfArray CropBox;            // [x0 y0 x1 y1]
    public int Rotate;                  // 0/90/180/270
    public PdfObject Resources;         // de resourcesdictionary
    /// <summary>
    /// Abs keeps the size positive when the box is stored with its corners swapped.
    /// </summary>
    public double WidthPoints => Math.Abs(MediaBox.NumAt(2) - MediaBox.NumAt(0));
    /// <summary>
    /// The size ignores Rotate and CropBox; it is taken from the MediaBox only.
    /// </summary>
    public double HeightPoints => Math.Abs(MediaBox.NumAt(3) - MediaBox.NumAt(1));
}
