using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evriza.Drop;

/// <summary>
/// Het logboek: één regel per gebeurtenis in logboek.log, met tijd, sessie, niveau en
/// sleutel-waardeparen. Namen van bestanden komen er nooit in, alleen een afdruk en het soort.
/// Een fout krijgt een code (F-XXXX) die de gebruiker ziet en die hier terug te vinden is.
/// </summary>
public static class Logboek
{
    private static readonly object Slot = new();
    private const long MaxGrootte = 1024 * 1024;   // daarboven wordt logboek.log logboek.1.log
    private const string Tekens = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   // geen 0/O en 1/I om te verwarren

    /// <summary>De sessie van deze start, zodat regels en supportpakket bij elkaar te zoeken zijn.</summary>
    public static string Sessie { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();

    /// <summary>De map met logboek*.log.</summary>
    public static string Map => Path.Combine(Instellingen.Map, "Logboek");

    private static string Bestand => Path.Combine(Map, "logboek.log");

    /// <summary>Uitgebreid loggen staat aan tot dit moment (UTC); null is uit.</summary>
    public static DateTime? UitgebreidTot { get; set; }

    public static bool Uitgebreid => UitgebreidTot is { } tot && DateTime.UtcNow < tot.ToUniversalTime();

    /// <summary>De laatst uitgedeelde foutcode; leeg zolang er geen was.</summary>
    public static string LaatsteFoutcode { get; private set; } = "";

    public static string NieuweFoutcode()
    {
        var sb = new StringBuilder("F-");
        for (int i = 0; i < 4; i++) sb.Append(Tekens[RandomNumberGenerator.GetInt32(Tekens.Length)]);
        LaatsteFoutcode = sb.ToString();
        return LaatsteFoutcode;
    }

    public static void Info(string gebeurtenis, params object?[] velden) => Schrijf("INFO", gebeurtenis, velden, null);

    /// <summary>Alleen als uitgebreid loggen aan staat.</summary>
    public static void Detail(string gebeurtenis, params object?[] velden)
    {
        if (Uitgebreid) Schrijf("DETAIL", gebeurtenis, velden, null);
    }

    public static void Waarschuwing(string gebeurtenis, params object?[] velden) => Schrijf("WAARSCHUWING", gebeurtenis, velden, null);

    public static void Fout(string gebeurtenis, params object?[] velden) => Schrijf("FOUT", gebeurtenis, velden, null);

    public static void Uitzondering(string gebeurtenis, Exception e, params object?[] velden)
        => Schrijf("FOUT", gebeurtenis, velden, e);

    /// <summary>Een anonieme afdruk van een bestand: dezelfde voor hetzelfde pad, zonder de naam prijs te geven.</summary>
    public static string Vingerafdruk(string pad)
    {
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(pad ?? ""));
        return Convert.ToHexString(h, 0, 5).ToLowerInvariant();
    }

    /// <summary>Wat voor bestand het is, zonder naam: het soort en de grootte.</summary>
    public static string Beschrijf(string pad)
    {
        string soort = Path.GetExtension(pad ?? "").TrimStart('.').ToLowerInvariant();
        if (soort.Length == 0) soort = "?";
        try
        {
            var info = new FileInfo(pad!);
            if (info.Exists) return soort + " " + Math.Max(1, (info.Length + 512) / 1024).ToString(CultureInfo.InvariantCulture) + " kB";
        }
        catch (Exception) { }
        return soort;
    }

    private static void Schrijf(string niveau, string gebeurtenis, object?[]? velden, Exception? e)
    {
        // Het logboek gooit nooit: een regel die niet weg kan, vervalt.
        try
        {
            var sb = new StringBuilder();
            sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture))
              .Append(' ').Append(Sessie).Append(' ').Append(niveau).Append(' ').Append(gebeurtenis);
            if (velden != null)
                // Paren van sleutel en waarde; een losse laatste waarde krijgt geen sleutel.
                for (int i = 0; i < velden.Length; i += 2)
                {
                    sb.Append(' ');
                    if (i + 1 < velden.Length) sb.Append(Convert.ToString(velden[i], CultureInfo.InvariantCulture)).Append('=').Append(Waarde(velden[i + 1]));
                    else sb.Append(Waarde(velden[i]));
                }
            if (e != null)
            {
                sb.Append(" uitzondering=").Append(e.GetType().Name).Append(" melding=").Append(Waarde(e.Message));
                // De stapel op eigen, ingesprongen regels.
                foreach (string regel in (e.StackTrace ?? "").Split('\n'))
                    if (regel.Trim().Length > 0) sb.Append("\n    ").Append(regel.Trim());
            }
            sb.Append('\n');
            lock (Slot)
            {
                Directory.CreateDirectory(Map);
                var info = new FileInfo(Bestand);
                if (info.Exists && info.Length > MaxGrootte)
                    File.Move(Bestand, Path.Combine(Map, "logboek.1.log"), true);
                File.AppendAllText(Bestand, sb.ToString());
            }
        }
        catch (Exception) { }
    }

    // Een waarde op één regel; met spaties of een '=' tussen aanhalingstekens.
    private static string Waarde(object? w)
    {
        string s = w switch
        {
            null => "",
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            bool b => b ? "ja" : "nee",
            _ => Convert.ToString(w, CultureInfo.InvariantCulture) ?? "",
        };
        s = s.Replace("\r", " ").Replace("\n", " ");
        return s.IndexOfAny(new[] { ' ', '=', '"' }) >= 0 ? "\"" + s.Replace("\"", "'") + "\"" : s;
    }
}

/// <summary>Een losse spoorregel uit het venster; gaat als detail naar het logboek.</summary>
public static class Log
{
    public static void T(string tekst) => Logboek.Detail("spoor", "tekst", tekst);
}
