using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evriza.Drop;

/// <summary>
/// Het proefanker: het eerste gebruik van elke proefcode en de laatst geziene tijd, in
/// proefanker.dat (blijft staan bij terugzetten). Het bestand is met een HMAC aan deze
/// computer gebonden; wie eraan morrelt, heeft zijn proef opgebruikt. Een eerste gebruik
/// schuift alleen naar eerder, de tijd alleen naar later.
/// </summary>
public static class Proefanker
{
    public sealed class Stand
    {
        public bool Gesjoemeld;
    }

    // Wat in het bestand staat.
    private sealed class Inhoud
    {
        public long Laatst;
        public long Server;
        public bool Gesjoemeld;
        public readonly SortedDictionary<string, long> Eerste = new(StringComparer.Ordinal);
    }

    private static readonly object Slot = new();
    private static string? _machine;

    private static string Bestand => Path.Combine(Instellingen.Map, "proefanker.dat");

    /// <summary>Een afdruk van deze computer: hex, dus zonder '|'.</summary>
    public static string HardwareHash()
    {
        if (_machine != null) return _machine;
        string id = "";
        try
        {
            if (Uitvoer.IsMac)
            {
                // De IOPlatformUUID van de Mac.
                var start = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
                    { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = System.Diagnostics.Process.Start(start)!;
                string uit = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                var m = System.Text.RegularExpressions.Regex.Match(uit, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
                if (m.Success) id = m.Groups[1].Value;
            }
            else if (File.Exists("/etc/machine-id")) id = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch (Exception) { }
        if (id.Length == 0) id = Environment.MachineName + "/" + Environment.UserName;
        _machine = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
        return _machine;
    }

    /// <summary>HMAC-SHA256 in hex, met de afdruk van deze computer als sleutel.</summary>
    public static string Hmac(string tekst)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(HardwareHash()));
        return Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(tekst ?? ""))).ToLowerInvariant();
    }

    /// <summary>Het eerste gebruik van deze code (UTC); de eerste vraag legt het vast.</summary>
    public static DateTime EersteGebruik(string tokenId)
    {
        lock (Slot)
        {
            var inh = Lees();
            if (!inh.Eerste.TryGetValue(tokenId, out long t))
            {
                t = NuTicks(inh);
                inh.Eerste[tokenId] = t;
                Schrijf(inh);
            }
            return new DateTime(t, DateTimeKind.Utc);
        }
    }

    /// <summary>De server kent een eerder eerste gebruik: dat gaat dan gelden.</summary>
    public static void MeldServerEerste(string tokenId, string isoDatum)
    {
        if (!LeesIso(isoDatum, out DateTime d)) return;
        lock (Slot)
        {
            var inh = Lees();
            if (inh.Eerste.TryGetValue(tokenId, out long t) && t <= d.Ticks) return;
            inh.Eerste[tokenId] = d.Ticks;
            Schrijf(inh);
        }
    }

    /// <summary>De tijd van de server; een lege of onleesbare waarde telt niet.</summary>
    public static void MeldServerTijd(string isoDatum)
    {
        if (!LeesIso(isoDatum, out DateTime d)) return;
        lock (Slot)
        {
            var inh = Lees();
            if (d.Ticks <= inh.Server) return;
            inh.Server = d.Ticks;
            Schrijf(inh);
        }
    }

    /// <summary>Nu (UTC), nooit vóór wat eerder gezien is: een teruggezette klok telt niet.</summary>
    public static DateTime Nu()
    {
        lock (Slot)
        {
            var inh = Lees();
            long nu = NuTicks(inh);
            // Alleen bijschrijven als de tijd een uur verder is, niet bij elke vraag.
            if (nu - inh.Laatst > TimeSpan.TicksPerHour) { inh.Laatst = nu; Schrijf(inh); }
            return new DateTime(nu, DateTimeKind.Utc);
        }
    }

    public static Stand Huidig()
    {
        lock (Slot) return new Stand { Gesjoemeld = Lees().Gesjoemeld };
    }

    /// <summary>De codes met een vastgelegd eerste gebruik (een nieuwe lijst).</summary>
    public static List<string> Ids()
    {
        lock (Slot) return new List<string>(Lees().Eerste.Keys);
    }

    private static long NuTicks(Inhoud inh) => Math.Max(DateTime.UtcNow.Ticks, Math.Max(inh.Laatst, inh.Server));

    private static bool LeesIso(string iso, out DateTime d)
    {
        d = default;
        if (string.IsNullOrEmpty(iso)
            || !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            return false;
        d = DateTime.SpecifyKind(d, DateTimeKind.Utc);
        return true;
    }

    private static Inhoud Lees()
    {
        var inh = new Inhoud();
        try
        {
            if (!File.Exists(Bestand)) return inh;
            string tekst = File.ReadAllText(Bestand);
            int h = tekst.LastIndexOf("hmac=", StringComparison.Ordinal);
            // Een bestand zonder of met een verkeerde HMAC is aangepast of van een andere computer.
            if (h < 0 || !string.Equals(tekst[(h + 5)..].Trim(), Hmac(tekst[..h]), StringComparison.OrdinalIgnoreCase))
            {
                inh.Gesjoemeld = true;
                return inh;
            }
            foreach (string regel in tekst[..h].Split('\n'))
            {
                int isteken = regel.IndexOf('=');
                if (isteken < 1) continue;
                string sleutel = regel[..isteken];
                long.TryParse(regel[(isteken + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long w);
                if (sleutel == "laatst") inh.Laatst = w;
                else if (sleutel == "server") inh.Server = w;
                else if (sleutel == "gesjoemeld") inh.Gesjoemeld = w == 1;
                else if (sleutel.StartsWith("eerste.", StringComparison.Ordinal)) inh.Eerste[sleutel[7..]] = w;
            }
        }
        catch (Exception) { inh.Gesjoemeld = true; }
        return inh;
    }

    private static void Schrijf(Inhoud inh)
    {
        try
        {
            var sb = new StringBuilder("versie=1\n");
            sb.Append("laatst=").Append(inh.Laatst.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("server=").Append(inh.Server.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // Eenmaal gemorreld blijft gemorreld, ook in het nieuwe bestand.
            if (inh.Gesjoemeld) sb.Append("gesjoemeld=1\n");
            foreach (var e in inh.Eerste)
                sb.Append("eerste.").Append(e.Key).Append('=').Append(e.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            string deel = sb.ToString();
            Directory.CreateDirectory(Instellingen.Map);
            File.WriteAllText(Bestand, deel + "hmac=" + Hmac(deel) + "\n");
        }
        catch (Exception ex) { Logboek.Fout("proefanker.bewaar", "reden", ex.Message); }
    }
}
