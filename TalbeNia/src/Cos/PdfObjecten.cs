using System.Globalization;
using System.Text;

namespace TalbeNia.Cos;

/// <summary>Basis van alle COS-waarden. De writer schrijft ToString() van getallen en verwijzingen letterlijk.</summary>
public abstract class PdfObject
{
}

/// <summary>Het PDF-object null (één exemplaar).</summary>
public sealed class PdfNull : PdfObject
{
    public static readonly PdfNull Instance = new PdfNull();
    private PdfNull() { }
    public override string ToString() => "null";
}

public sealed class PdfBool : PdfObject
{
    public static readonly PdfBool True = new PdfBool(true);
    public static readonly PdfBool False = new PdfBool(false);
    public readonly bool Value;
    private PdfBool(bool v) { Value = v; }
    public override string ToString() => Value ? "true" : "false";
}

/// <summary>Geheel of reëel getal.</summary>
public sealed class PdfNumber : PdfObject
{
    public PdfNumber(double value)
    {
        Value = value;
    }

    /// <summary>real: het token had een decimale punt. Een reëel getal met gehele waarde wordt als geheel getal
    /// geschreven; dat is overal geldig waar een reëel getal verwacht wordt.</summary>
    public PdfNumber(double value, bool real) : this(value) { }

    public double Value { get; }
    public int Int => (int)Value;
    public long Long => (long)Value;

    /// <summary>PDF-syntaxis: cultuuronafhankelijk, zonder exponent, gehele getallen zonder decimalen.</summary>
    public override string ToString()
    {
        string s = Value == Math.Floor(Value) && Math.Abs(Value) < 1e18
            ? ((long)Value).ToString(CultureInfo.InvariantCulture)
            : Value.ToString("0.##########", CultureInfo.InvariantCulture);
        return s == "-0" ? "0" : s;
    }
}

/// <summary>Naam zonder de '/', met #xx al gedecodeerd.</summary>
public sealed class PdfName : PdfObject
{
    public PdfName(string value) { Value = value; }
    public string Value { get; }
}

/// <summary>Bytestring, letterlijk of hex geschreven.</summary>
public sealed class PdfString : PdfObject
{
    /// <summary>Tekststring: PDFDocEncoding waar dat kan, anders UTF-16BE met BOM.</summary>
    public PdfString(string text)
    {
        Bytes = PdfDocEncoding.Codeer(text ?? "");
    }

    public PdfString(byte[] bytes, bool hex)
    {
        Bytes = bytes;
        Hex = hex;
    }

    public byte[] Bytes { get; set; }
    public bool Hex { get; set; }

    /// <summary>Tekst: UTF-16BE- of UTF-8-BOM, anders PDFDocEncoding.</summary>
    public string Text => PdfDocEncoding.Decodeer(Bytes);
}

/// <summary>Indirecte verwijzing "num gen R".</summary>
public sealed class PdfRef : PdfObject
{
    public PdfRef(int num, int gen)
    {
        Num = num;
        Gen = gen;
    }

    public int Num { get; }
    public int Gen { get; }
    public override string ToString() => Num.ToString(CultureInfo.InvariantCulture) + " " + Gen.ToString(CultureInfo.InvariantCulture) + " R";
}

public sealed class PdfArray : PdfObject
{
    public PdfArray() { }

    /// <summary>Array van getallen.</summary>
    public PdfArray(params double[] values)
    {
        foreach (double v in values) Items.Add(new PdfNumber(v));
    }

    public PdfArray(params PdfObject[] items)
    {
        Items.AddRange(items);
    }

    public List<PdfObject> Items { get; } = new List<PdfObject>();
    public int Count => Items.Count;

    public PdfObject this[int index]
    {
        get => Items[index];
        set => Items[index] = value;
    }

    public void Add(PdfObject item) => Items.Add(item);

    /// <summary>Waarde van een direct getal op positie index; 0 voor iets anders.</summary>
    public double NumAt(int index) => index >= 0 && index < Items.Count && Items[index] is PdfNumber n ? n.Value : 0;
}

/// <summary>Dictionary met sleutels zonder '/'. Identiteit als gelijkheid: dicts dienen als sleutel in sets.</summary>
public sealed class PdfDict : PdfObject
{
    public Dictionary<string, PdfObject> Items { get; } = new Dictionary<string, PdfObject>();

    /// <summary>Ruwe waarde (verwijzingen niet opgelost); null als de sleutel ontbreekt.</summary>
    public PdfObject Get(string key) => Items.TryGetValue(key, out PdfObject v) ? v : null;

    public void Set(string key, PdfObject value) => Items[key] = value;
    public bool Has(string key) => Items.ContainsKey(key);
    public bool Remove(string key) => Items.Remove(key);

    /// <summary>Waarde van een directe naam, of null.</summary>
    public string NameValue(string key) => Get(key) is PdfName n ? n.Value : null;

    /// <summary>Waarde van een direct getal, of de standaardwaarde.</summary>
    public int IntValue(string key, int defaultValue) => Get(key) is PdfNumber n ? n.Int : defaultValue;
}

/// <summary>Stream: dictionary plus de ruwe (gecodeerde) bytes. Bewust geen PdfDict.</summary>
public sealed class PdfStream : PdfObject
{
    public PdfStream(PdfDict dict, byte[] raw)
    {
        Dict = dict;
        Raw = raw;
    }

    public PdfDict Dict { get; }
    public byte[] Raw { get; set; }

    /// <summary>Past de /Filter-keten met /DecodeParms toe; gooit bij een niet-ondersteund filter.</summary>
    public byte[] GetDecoded(Func<PdfObject, PdfObject> resolve) => Filters.Decodeer(Dict, Raw, resolve);

    /// <summary>Nieuwe stream uit onbewerkte bytes; compress => /FlateDecode. Zet /Filter en /Length zelf.</summary>
    public static PdfStream FromPlain(PdfDict dict, byte[] plain, bool compress)
    {
        byte[] raw = compress ? Filters.FlateEncode(plain) : plain;
        dict.Remove("DecodeParms");
        if (compress) dict.Set("Filter", new PdfName("FlateDecode"));
        else dict.Remove("Filter");
        dict.Set("Length", new PdfNumber(raw.Length));
        return new PdfStream(dict, raw);
    }
}

/// <summary>PDFDocEncoding (ISO 32000 bijlage D) en de BOM-varianten van tekststrings.</summary>
internal static class PdfDocEncoding
{
    // Codes 0x18-0x1F en 0x80-0xA0 wijken af van Latin-1; 0 = niet gedefinieerd.
    private static readonly char[] Afwijkend18 = { '\u02D8', '\u02C7', '\u02C6', '\u02D9', '\u02DD', '\u02DB', '\u02DA', '\u02DC' };
    private static readonly char[] Afwijkend80 =
    {
        '\u2022', '\u2020', '\u2021', '\u2026', '\u2014', '\u2013', '\u0192', '\u2044',
        '\u2039', '\u203A', '\u2212', '\u2030', '\u201E', '\u201C', '\u201D', '\u2018',
        '\u2019', '\u201A', '\u2122', '\uFB01', '\uFB02', '\u0141', '\u0152', '\u0160',
        '\u0178', '\u017D', '\u0131', '\u0142', '\u0153', '\u0161', '\u017E', '\0', '\u20AC'
    };

    private static char Teken(byte b)
    {
        if (b >= 0x18 && b <= 0x1F) return Afwijkend18[b - 0x18];
        if (b >= 0x80 && b <= 0xA0) return Afwijkend80[b - 0x80];
        return (char)b;
    }

    private static readonly Dictionary<char, byte> Terug = MaakTerug();

    private static Dictionary<char, byte> MaakTerug()
    {
        var t = new Dictionary<char, byte>();
        for (int b = 0; b < 256; b++)
        {
            if ((b < 0x20 && b != 9 && b != 10 && b != 13 && b < 0x18) || b == 0x7F || b == 0x9F || b == 0xAD) continue;
            t[Teken((byte)b)] = (byte)b;
        }
        return t;
    }

    public static byte[] Codeer(string s)
    {
        var uit = new byte[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            if (!Terug.TryGetValue(s[i], out byte b))
            {
                // Niet in PDFDocEncoding: UTF-16BE met BOM.
                byte[] u = Encoding.BigEndianUnicode.GetBytes(s);
                var r = new byte[u.Length + 2];
                r[0] = 0xFE; r[1] = 0xFF;
                Array.Copy(u, 0, r, 2, u.Length);
                return r;
            }
            uit[i] = b;
        }
        return uit;
    }

    public static string Decodeer(byte[] b)
    {
        if (b == null) return "";
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        var sb = new StringBuilder(b.Length);
        foreach (byte x in b)
        {
            char c = Teken(x);
            sb.Append(c == '\0' && x != 0 ? '\uFFFD' : c);
        }
        return sb.ToString();
    }
}
