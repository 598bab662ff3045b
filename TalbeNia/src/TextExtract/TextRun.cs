using System.Collections.Generic;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Een stuk getoonde tekst: font, grootte, vulkleur, x-begin en -einde, basislijn en
    /// ascent/descent (al geschaald met de grootte).
    /// </summary>
    public sealed class TextRun
    {
        public string Text;
        public string FontName;
        public double Size;
        public double ColorR, ColorG, ColorB;
        public double XStart, XEnd, Baseline, Ascent, Descent;
        public List<string> Pieces;
        // Twee waarden (begin, einde) per stuk in Pieces.
        public List<double> PieceX;
        // Een bron per teken van Text, of null.
        public List<TekenBron> Bron;
    }

    /// <summary>
    /// Bron van een geextraheerd teken: de string-token (Blok is precies de array van CsToken.Str)
    /// en de plaats van de code daarin.
    /// </summary>
    public sealed class TekenBron
    {
        public byte[] Blok;
        public int Offset;
        public int Lengte;
    }
}
