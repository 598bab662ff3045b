using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Tekenstaat van een document in PDFLibrary: toegevoegde fonts, afbeeldingen, gevangen
    /// pagina's en de openstaande content per pagina (sleutel: objectnummer van de pagina).
    /// </summary>
    internal sealed class DocDraw
    {
        /// <summary>
        /// Een font uit AddStandardFont of een ingebed TrueType-font; Widths loopt vanaf code 32.
        /// </summary>
        internal sealed class FontRes
        {
            public int Id;
            public int StdId;
            public int ObjNum;
            public string Name;
            public double[] Widths;
            public double Height;
            public TrueTypeFont Ttf;
            public PdfDict FontDict;
            public PdfDict Descriptor;
            public int FontFileNum;
            public bool DeelsetVerouderd;
            // Gebruikte Unicode-tekens, voor de deelset van Ttf.
            public readonly HashSet<int> Gebruikt = new HashSet<int>();
        }

        public readonly List<FontRes> Fonts = new List<FontRes>();
        public int SelectedFont;
        public readonly List<PDFLibrary.ImgRes> Images = new List<PDFLibrary.ImgRes>();
        public int SelectedImage;
        public readonly List<PDFLibrary.CapRes> Captured = new List<PDFLibrary.CapRes>();
        public readonly Dictionary<int, PageDraw> PageDraws = new Dictionary<int, PageDraw>();
    }

    /// <summary>
    /// Tekenstaat van een pagina: de stream die nieuwe operatoren krijgt (null = bij de volgende
    /// tekenopdracht een nieuwe stream achteraan) en een buffer per aangeraakte stream.
    /// </summary>
    internal sealed class PageDraw
    {
        public PdfStream Active;
        public readonly List<StreamBuf> Bufs = new List<StreamBuf>();
        // De bestaande content staat al tussen q/Q.
        public bool Wrapped;
    }

    /// <summary>
    /// Openstaande content van een stream: Prefix (de oude gedecodeerde inhoud) gevolgd door Sb
    /// (nieuwe operatoren, een char per byte).
    /// </summary>
    internal sealed class StreamBuf
    {
        public PdfStream Stream;
        public byte[] Prefix = new byte[0];
        public readonly StringBuilder Sb = new StringBuilder();
    }
}
