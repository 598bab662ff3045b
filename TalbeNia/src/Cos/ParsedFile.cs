namespace TalbeNia.Cos;

/// <summary>Resultaat van <see cref="PdfParser.Parse"/>: objecten, generaties, samengevoegde trailer.</summary>
public sealed class ParsedFile
{
    public readonly Dictionary<int, PdfObject> Objects = new Dictionary<int, PdfObject>();
    public readonly Dictionary<int, int> Gens = new Dictionary<int, int>();
    public PdfDict Trailer = new PdfDict();
    public readonly List<string> Warnings = new List<string>();
    public bool WasEncrypted;
    public PdfCrypto Crypto;
}

/// <summary>Verwijzingen oplossen tegen een objecttabel.</summary>
internal static class Refs
{
    /// <summary>Een PdfRef wordt het object met dat nummer (null als het ontbreekt); al het andere blijft zoals het is.</summary>
    public static PdfObject Deref(IDictionary<int, PdfObject> objects, PdfObject o)
    {
        if (o is not PdfRef r) return o;
        return objects != null && objects.TryGetValue(r.Num, out PdfObject v) ? v : null;
    }
}

/// <summary>Tekenklassen van de PDF-syntaxis.</summary>
internal static class Lexing
{
    /// <summary>Witruimte: NUL, tab, LF, FF, CR en spatie.</summary>
    public static bool IsWs(byte c) => c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == 0 || c == 12;

    public static bool IsDelim(byte c) =>
        c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';

    public static bool IsDigit(byte c) => c >= '0' && c <= '9';

    /// <summary>0..15, of -1 als het geen hexcijfer is.</summary>
    public static int HexVal(byte c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    }
}
