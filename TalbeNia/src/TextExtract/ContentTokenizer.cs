using System.Collections.Generic;
using TalbeNia.Cos;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Een token uit een content-stream. Text is de operator of de naam zonder '/', Num het getal,
    /// Str de gedecodeerde stringbytes (een eigen array per token); Start/End zijn de byteposities
    /// in de stream (End exclusief).
    /// </summary>
    public sealed class CsToken
    {
        public enum Kind { Number, Name, String, Operator, Delimiter, Keyword }

        public Kind Type;
        public string Text;
        // Moet double zijn: TJ-getallen worden geboxt en met (double) weer uitgepakt.
        public double Num;
        public byte[] Str;
        public int Start, End;
    }

    /// <summary>
    /// Deelt een content-stream op in tokens. Namen, strings en getallen leest de lexer van
    /// PdfParser; de data van een inline-afbeelding (BI ... ID ... EI) wordt overgeslagen.
    /// </summary>
    internal static class ContentTokenizer
    {
        public static List<CsToken> Tokenize(byte[] content)
        {
            var toks = new List<CsToken>();
            if (content == null) return toks;
            PdfParser lexer = PdfParser.VoorInhoud(content);
            int pos = 0;
            while (pos < content.Length)
            {
                byte c = content[pos];
                if (Lexing.IsWs(c)) { pos++; continue; }
                if (c == '%')
                {
                    while (pos < content.Length && content[pos] != '\n' && content[pos] != '\r') pos++;
                    continue;
                }
                var t = new CsToken { Start = pos };
                bool dubbel = (c == '<' || c == '>') && pos + 1 < content.Length && content[pos + 1] == c;
                if (c == '[' || c == ']' || c == '{' || c == '}' || dubbel)
                {
                    pos += dubbel ? 2 : 1;
                    t.Type = CsToken.Kind.Delimiter;
                }
                else if (c == '/' || c == '(' || c == '<' || Lexing.IsDigit(c) || c == '+' || c == '-' || c == '.')
                {
                    PdfObject o = lexer.LeesOperand(ref pos);
                    if (o is PdfName n) { t.Type = CsToken.Kind.Name; t.Text = n.Value; }
                    else if (o is PdfString s) { t.Type = CsToken.Kind.String; t.Str = s.Bytes; }
                    else { t.Type = CsToken.Kind.Number; t.Num = ((PdfNumber)o).Value; }
                }
                else
                {
                    while (pos < content.Length && !Lexing.IsWs(content[pos]) && !Lexing.IsDelim(content[pos])) pos++;
                    // Een losse ')' of '>' wordt als scheidingsteken overgeslagen.
                    if (pos == t.Start) { pos++; t.Type = CsToken.Kind.Delimiter; }
                    else t.Type = CsToken.Kind.Operator;
                    t.Text = PdfText.Latin1.GetString(content, t.Start, pos - t.Start);
                    if (t.Text == "true" || t.Text == "false" || t.Text == "null") t.Type = CsToken.Kind.Keyword;
                }
                t.End = pos;
                toks.Add(t);
                if (t.Type == CsToken.Kind.Operator && t.Text == "BI")
                {
                    pos = NaInlineBeeld(content, pos);
                    if (pos >= 2 && content[pos - 2] == 'E' && content[pos - 1] == 'I')
                        toks.Add(new CsToken { Type = CsToken.Kind.Operator, Text = "EI", Start = pos - 2, End = pos });
                }
            }
            return toks;
        }

        /// <summary>
        /// Positie net na de EI van een inline-afbeelding, te zoeken vanaf pos (na BI): de data is
        /// binair, dus geldt de eerste "EI" na witruimte; zonder EI het einde van de data.
        /// </summary>
        internal static int NaInlineBeeld(byte[] data, int pos)
        {
            while (pos + 2 < data.Length && (!Lexing.IsWs(data[pos]) || data[pos + 1] != 'E' || data[pos + 2] != 'I'))
                pos++;
            return System.Math.Min(data.Length, pos + 3);
        }
    }
}
