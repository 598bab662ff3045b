/*
 * Keeps this computer's license state in a key=value text file in the settings folder, while the
 * license key itself is read and stored through Wachtwoordkluis under a fixed name. Lees starts
 * from a fresh instance with defaults and overlays each recognised line. If reading fails partway,
 * it returns whatever was parsed up to that point. Bewaar rewrites the whole file from every
 * field, so callers change fields first and then save, and a failed write is silently ignored.
 * Dates use the invariant "yyyy-MM-dd HH.mm.ss" format in both directions, and lists are stored
 * comma-joined.
 */
using System.Globalization;

namespace Evriza.Drop;

/// <summary>

/// De licentiestatus op deze computer, als eenvoudig tekstbestand.

/// De sleutel zelf staat niet hier maar in de kluis.

/// </summary>

public sealed class LicentieOpslag

{

    private static string Bestand => Path.Combine(Instellingen.Map, "licentie.conf");



    /// <summary>Het nummer van deze installatie; wordt aangemaakt en bewaard als het er nog niet is.</summary>

    public string HaalInstallId()

    {

        // The "N" format gives 32 hex digits without dashes. Saving immediately keeps the same id
        // for later runs.
        if (string.IsNullOrEmpty(InstallId)) { InstallId = System.Guid.NewGuid().ToString("N"); Bewaar(); }

        return InstallId;

    }



    /// <summary>
    /// Written as "1" or "0"; any other stored value reads back as false.
    /// </summary>
    public bool Actief;

    /// <summary>
    /// A comma-separated list of codes, which HeeftFeature matches trimmed and case-insensitively.
    /// </summary>
    public string Features = "";

    public DateTime? VerlooptOp;

    public DateTime? LaatsteControle;

    public DateTime? LicentieSchermGetoond;

    public string Soort = "";

    public string Product = "";

    public string Eigenaar = "";

    public string Portal = "";

    /// <summary>
    /// Seat counts that are missing or not numbers read back as 0, through Getal.
    /// </summary>
    public int SeatLimiet;

    public int SeatsGebruikt;



    /// <summary>De versiestand van het laatste serverantwoord, bv. "blokkeer"; "" = nog niet gemeld.</summary>
    public string VersieStand = "";
    public string VersieBericht = "";
    public string NieuwsteVersie = "";
    public DateTime? VersieGekeken;
    /// <summary>De versie waar de stand bij hoort: na een update leest het programma die anders fout.</summary>
    public string VersieVoor = "";



    /// <summary>De ondertekende licentie van de server.</summary>
    public string Token = "";
    public string TokenHandtekening = "";

    /// <summary>Willekeurig nummer voor deze installatie, geen gegevens over computer of persoon.</summary>
    public string InstallId = "";

    /// <summary>Eerste keer dat deze proef hier is gestart, per proef afzonderlijk.</summary>
    public readonly Dictionary<string, DateTime> DemoEersteGebruik = new();
    /// <summary>
    /// Stored on one comma-joined line. On reading, entries are trimmed and empty ones dropped, so
    /// an empty list round-trips as empty.
    /// </summary>
    public readonly List<string> DemoGebruikt = new();
    /// <summary>Proeven die de server als ingetrokken wees.</summary>
    public readonly List<string> DemoUit = new();

    /// <summary>
    /// Static because the key lives outside the file; MeldAf clears it by storing "".
    /// </summary>
    public static string Sleutel() => Wachtwoordkluis.Lees("__licentiesleutel");

    public static void BewaarSleutel(string s) => Wachtwoordkluis.Bewaar("__licentiesleutel", s);



    public static LicentieOpslag Lees()

    {

        var o = new LicentieOpslag();

        try

        {

            // Without a file, every field keeps its default, so a first run looks unlicensed.
            if (!File.Exists(Bestand)) return o;

            foreach (var regel in File.ReadAllLines(Bestand))

            {

                // This skips comment lines, such as the header that Bewaar writes.
                if (regel.StartsWith("#")) continue;

                var p = regel.IndexOf('=');

                // Skips lines without '=' (p is -1) and lines with an empty key (p is 0).
                if (p < 1) continue;

                var k = regel.Substring(0, p).Trim();

                // The value is everything after the first '=', so "token=ab=c" gives key "token"
                // and value "ab=c".
                var v = regel.Substring(p + 1).Trim();

                // The suffix after the prefix is the trial id. A time that can't be parsed drops
                // that entry.
                if (k.StartsWith("demoeerstgebruik_"))

                {

                    if (Tijd(v, out var tijd)) o.DemoEersteGebruik[k.Substring("demoeerstgebruik_".Length)] = tijd;

                    continue;

                }

                // Unknown keys are ignored. For a repeated scalar key the last line wins, while
                // the list keys append through Vul, so repeats accumulate.
                switch (k)

                {

                    case "actief": o.Actief = v == "1"; break;

                    case "features": o.Features = v; break;

                    case "verlooptop": o.VerlooptOp = Tijdof(v); break;

                    case "laatstecontrole": o.LaatsteControle = Tijdof(v); break;

                    case "licschermgetoond": o.LicentieSchermGetoond = Tijdof(v); break;

                    case "soort": o.Soort = v; break;

                    case "product": o.Product = v; break;

                    case "eigenaar": o.Eigenaar = v; break;

                    case "portal": o.Portal = v; break;

                    case "seatlimiet": o.SeatLimiet = Getal(v); break;

                    case "seatsgebruikt": o.SeatsGebruikt = Getal(v); break;

                    case "demogebruikt": Vul(o.DemoGebruikt, v); break;

                    case "versiestand": o.VersieStand = v; break;

                    case "versiebericht": o.VersieBericht = v; break;

                    case "nieuwsteversie": o.NieuwsteVersie = v; break;

                    case "versiegekeken": o.VersieGekeken = Tijdof(v); break;

                    case "versievoor": o.VersieVoor = v; break;

                    case "token": o.Token = v; break;

                    case "tokenhandtekening": o.TokenHandtekening = v; break;

                    case "installid": o.InstallId = v; break;

                    case "demouit": Vul(o.DemoUit, v); break;

                }

            }

        }

        catch (Exception) { }

        return o;

    }



    public void Bewaar()

    {

        try

        {

            // Created first because writing the file fails when the folder does not exist.
            Directory.CreateDirectory(Instellingen.Map);

            // Lees matches by key, not position, so the order of these lines is free.
            var r = new List<string>

            {

                "# Evriza Drag & Drop - licentie. Geen geheimen: de sleutel staat in de kluis.",

                "actief=" + (Actief ? "1" : "0"),

                "features=" + Features,

                "verlooptop=" + Tekst(VerlooptOp),

                "laatstecontrole=" + Tekst(LaatsteControle),

                "licschermgetoond=" + Tekst(LicentieSchermGetoond),

                "soort=" + Soort,

                "product=" + Product,

                "eigenaar=" + Eigenaar,

                "portal=" + Portal,

                "seatlimiet=" + SeatLimiet,

                "seatsgebruikt=" + SeatsGebruikt,

                "versiestand=" + VersieStand,

                "versiebericht=" + VersieBericht,

                "nieuwsteversie=" + NieuwsteVersie,

                "versiegekeken=" + Tekst(VersieGekeken),

                "versievoor=" + VersieVoor,

                "token=" + Token,

                "tokenhandtekening=" + TokenHandtekening,

                "installid=" + InstallId,

                "demogebruikt=" + string.Join(",", DemoGebruikt),

                "demouit=" + string.Join(",", DemoUit),

            };

            // Uses the same format as Tekst, so Tijd can read it back exactly.
            foreach (var p in DemoEersteGebruik) r.Add("demoeerstgebruik_" + p.Key + "=" + p.Value.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture));

            // Replaces the whole file, so any key not written here disappears.
            File.WriteAllLines(Bestand, r);

        }

        catch (Exception) { }

    }



    /// <summary>
    /// Appends to the list without clearing it, which is safe only on a fresh instance.
    /// </summary>
    private static void Vul(List<string> doel, string v)

    {

        foreach (var d in (v ?? "").Split(',')) { var dd = d.Trim(); if (dd.Length > 0) doel.Add(dd); }

    }

    /// <summary>
    /// Anything that isn't a plain integer becomes 0.
    /// </summary>
    private static int Getal(string v) => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Tries the file's own format first, then falls back to a general invariant parse.
    /// </summary>
    private static bool Tijd(string v, out DateTime d) => DateTime.TryParseExact(v, "yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) || DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>
    /// A value that can't be parsed, including the empty string Tekst writes for null, comes back
    /// as null.
    /// </summary>
    private static DateTime? Tijdof(string v) { return Tijd(v, out var d) ? d : null; }

    private static string Tekst(DateTime? d) => d is { } x ? x.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture) : "";

}
