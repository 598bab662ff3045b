/*
 * Keeps the user's preferences in drop.conf under Map, one key=value pair per line. Lees starts
 * from the field defaults, overwrites each field whose key it recognises, and gathers numbered
 * bewaaktN.field lines into watched folders. It falls back to the single-folder keys bewaaktemap,
 * bewaaktemapbw and bewaking only when no numbered folder has a path. Bewaar writes each field
 * back under the same keys and numbers the watched folders from 1 by list position. Both methods
 * swallow exceptions, so a read error keeps whatever was parsed so far and a failed write is
 * silent, while Kopie gives an instance whose folder list changes independently.
 */
using System.Runtime.InteropServices;

namespace Evriza.Drop;

/// <summary>
/// De voorkeuren: het bestand drop.conf in de werkmap van Evriza.
/// </summary>
public sealed class Instellingen
{
    /// <summary>
    /// De werkmap van Evriza, waar drop.conf staat.
    /// EVRIZA_DROP_MAP wijst die zelf aan; anders op macOS Library/Application Support in de thuismap, elders de map met toepassingsgegevens van de gebruiker.
    /// </summary>
    public static string Map
    {
        // Each read recomputes the folder, so a change to EVRIZA_DROP_MAP takes effect on the
        // next access; there is no cached value.
        get
        {
            string? eigen = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
            if (!string.IsNullOrEmpty(eigen)) return eigen;
            string thuis = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !string.IsNullOrEmpty(thuis))
                return Path.Combine(thuis, "Library", "Application Support", "Evriza");
            string gegevens = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // When no application data folder is reported, this falls back to a hidden folder in
            // the home directory, so the result still ends in Evriza.
            if (string.IsNullOrEmpty(gegevens)) gegevens = Path.Combine(thuis, ".evriza");
            return Path.Combine(gegevens, "Evriza");
        }
    }

    /// <summary>Het bestand met de voorkeuren in de werkmap.</summary>
    static string Bestand => Path.Combine(Map, "drop.conf");

    /// <summary>
    /// Stored under key set; string fields default to empty, and an absent key leaves them so.
    /// </summary>
    public string GekozenSet = "";

    public string Printer = "";

    public string MailOnderwerp = "";

    /// <summary>
    /// Stored under key uitvoermap, while UitvoermapPad uses uitvoermappad; the two are read and
    /// saved independently.
    /// </summary>
    public string UitvoermapBladwijzer = "";

    public string UitvoermapPad = "";

    public string AfdrukDoelmap = "";

    /// <summary>De bewaakte mappen.</summary>
    public List<BewaakteMap> BewaakteMappen = new();

    /// <summary>
    /// Lees turns this off only for the exact value 0, so a missing or malformed value keeps the
    /// default of on.
    /// </summary>
    public bool BriefpapierAan = true;

    public string GekozenHandtekeningSet = "";

    public bool HandtekeningAan;

    public bool DemosetGevraagd;

    /// <summary>
    /// Stored under key htkdemogevraagd.
    /// </summary>
    public bool HandtekeningDemoGevraagd;

    /// <summary>
    /// Stored under key rondleiding.
    /// </summary>
    public bool RondleidingAfgemaakt;

    /// <summary>
    /// Stored under key kennisset, with kennisauto and kennistag for the next two; every flag
    /// except BriefpapierAan reads as true only for the exact value 1.
    /// </summary>
    public bool KennismakingSetGezien;

    public bool KennismakingAutoGezien;

    public bool KennismakingTagGezien;

    public bool EersteVerwerking;

    public bool LijstVerborgen;

    public bool WelkomGezien;

    public bool TelemetrieGevraagd;

    /// <summary>
    /// Saved as outlook or mail; on reading, any value other than outlook becomes AppleMail.
    /// </summary>
    public Uitvoer.Mailprogramma Mailprogramma;

    /// <summary>
    /// Saved as mail, printen or map; on reading, anything unrecognised becomes Map.
    /// </summary>
    public Bestemming DockBestemming;

    /// <summary>
    /// Written in round-trip "o" format with invariant culture and parsed back with RoundtripKind,
    /// so the DateTimeKind survives; an empty or unparsable value leaves it null.
    /// </summary>
    public DateTime? UitgebreidTot;

    public string VoorbeeldDocument = "";

    public string LaatsteStand = "";

    /// <summary>
    /// Stored under key taal.
    /// </summary>
    public string Taalkeuze = "";

    public string Camera = "";

    /// <summary>
    /// Lees accepts only 0, 1 or 2, so any other value keeps the default of 1.
    /// </summary>
    public int Formaat = 1;

    /// <summary>De plaats van het hoofdvenster; -2147483648 betekent nog niet bewaard.</summary>
    public int VensterX = int.MinValue;

    /// <summary>
    /// Uses the same unsaved marker, int.MinValue, as VensterX.
    /// </summary>
    public int VensterY = int.MinValue;

    /// <summary>
    /// Defaults to the negation of Distributie.Store; a stored value turns it on only when it is
    /// exactly 1.
    /// </summary>
    public bool Telemetrie = !Distributie.Store;

    public static Instellingen Lees()
    {
        Instellingen i = new();
        // Keyed by the N of bewaaktN, so folders come out in numeric order whatever the line
        // order: bewaakt10 sorts after bewaakt2.
        SortedDictionary<int, BewaakteMap> bewaakt = new();
        // Single-folder values are held here until the loop ends, because their lines may appear
        // in any order.
        bool bewaking = false;
        string map = "", bladwijzer = "";
        // An exception stops reading but keeps the fields already set, and the merging steps after
        // the loop still run.
        try
        {
            // Returning here skips the watched-folder steps and the Logboek assignment, leaving
            // Logboek.UitgebreidTot untouched.
            if (!File.Exists(Bestand)) return i;
            foreach (string regel in File.ReadAllLines(Bestand))
            {
                int isteken = regel.IndexOf('=');
                // Skips lines without '=' and lines that start with it, so the # header line
                // written by Bewaar is ignored.
                if (isteken < 1) continue;
                // Splits at the first '=', so values may contain it: mailonderwerp=a=b gives the
                // value a=b. Key and value are trimmed, and for a repeated key the last line wins.
                string sleutel = regel[..isteken].Trim();
                string waarde = regel[(isteken + 1)..].Trim();
                switch (sleutel)
                {
                    case "set": i.GekozenSet = waarde; break;
                    case "printer": i.Printer = waarde; break;
                    case "uitvoermap": i.UitvoermapBladwijzer = waarde; break;
                    case "uitvoermappad": i.UitvoermapPad = waarde; break;
                    case "afdrukdoelmap": i.AfdrukDoelmap = waarde; break;
                    case "bewaking": bewaking = waarde == "1"; break;
                    case "uitgebreidtot": if (DateTime.TryParse(waarde, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime t)) i.UitgebreidTot = t; break;
                    case "bewaaktemap": map = waarde; break;
                    case "bewaaktemapbw": bladwijzer = waarde; break;
                    case "mailonderwerp": i.MailOnderwerp = waarde; break;
                    case "briefpapieraan": i.BriefpapierAan = waarde != "0"; break;
                    case "handtekeningset": i.GekozenHandtekeningSet = waarde; break;
                    case "handtekeningaan": i.HandtekeningAan = waarde == "1"; break;
                    case "voorbeelddocument": i.VoorbeeldDocument = waarde; break;
                    case "demosetgevraagd": i.DemosetGevraagd = waarde == "1"; break;
                    case "htkdemogevraagd": i.HandtekeningDemoGevraagd = waarde == "1"; break;
                    case "rondleiding": i.RondleidingAfgemaakt = waarde == "1"; break;
                    case "laatstestand": i.LaatsteStand = waarde; break;
                    case "taal": i.Taalkeuze = waarde; break;
                    case "kennisset": i.KennismakingSetGezien = waarde == "1"; break;
                    case "kennisauto": i.KennismakingAutoGezien = waarde == "1"; break;
                    case "kennistag": i.KennismakingTagGezien = waarde == "1"; break;
                    case "eersteverwerking": i.EersteVerwerking = waarde == "1"; break;
                    case "lijstverborgen": i.LijstVerborgen = waarde == "1"; break;
                    case "camera": i.Camera = waarde; break;
                    case "formaat": if (int.TryParse(waarde, out int f) && f is >= 0 and <= 2) i.Formaat = f; break;
                    case "vensterx": if (int.TryParse(waarde, out int x)) i.VensterX = x; break;
                    case "venstery": if (int.TryParse(waarde, out int y)) i.VensterY = y; break;
                    case "welkomgezien": i.WelkomGezien = waarde == "1"; break;
                    case "telemetrie": i.Telemetrie = waarde == "1"; break;
                    case "telemetriegevraagd": i.TelemetrieGevraagd = waarde == "1"; break;
                    case "dockbestemming": i.DockBestemming = waarde == "mail" ? Bestemming.Mail : waarde == "printen" ? Bestemming.Printen : Bestemming.Map; break;
                    case "mailprogramma": i.Mailprogramma = waarde == "outlook" ? Uitvoer.Mailprogramma.Outlook : Uitvoer.Mailprogramma.AppleMail; break;
                    // Every key not matched above goes to LeesBewaakt, which ignores all but the
                    // bewaaktN.field form.
                    default: LeesBewaakt(bewaakt, sleutel, waarde); break;
                }
            }
        }
        catch (Exception) { }
        foreach (BewaakteMap b in bewaakt.Values) i.BewaakteMappen.Add(b);
        // Drops numbered entries that never got a pad line, for example a lone bewaakt3.aan=1.
        i.BewaakteMappen.RemoveAll(m => string.IsNullOrEmpty(m.Pad));
        // The single-folder keys count only when no numbered folder survived, so a file with both
        // keeps just the numbered ones.
        if (i.BewaakteMappen.Count == 0 && map.Length > 0)
            i.BewaakteMappen.Add(new BewaakteMap { Aan = bewaking, Pad = map, Bladwijzer = bladwijzer });
        // Hands the parsed expiry to Logboek whenever the file exists, even after a read error.
        Logboek.UitgebreidTot = i.UitgebreidTot;
        return i;
    }

    /// <summary>Leest een regel bewaaktN.veld van een bewaakte map.</summary>
    static void LeesBewaakt(SortedDictionary<int, BewaakteMap> bewaakt, string sleutel, string waarde)
    {
        if (!sleutel.StartsWith("bewaakt", StringComparison.Ordinal)) return;
        int punt = sleutel.IndexOf('.');
        // 7 is the length of "bewaakt": for bewaakt12.pad, punt is 9, the number is "12" and the
        // field is "pad". A key like bewaakt.pad yields no number and is ignored.
        if (punt < 0 || !int.TryParse(sleutel[7..punt], out int nummer)) return;
        // The entry is created on its first field line, even for an unknown field; Lees drops it
        // later if no pad was set.
        if (!bewaakt.TryGetValue(nummer, out BewaakteMap? bewaakte)) bewaakt[nummer] = bewaakte = new BewaakteMap();
        switch (sleutel[(punt + 1)..])
        {
            case "pad": bewaakte.Pad = waarde; break;
            case "aan": bewaakte.Aan = waarde == "1"; break;
            case "bw": bewaakte.Bladwijzer = waarde; break;
            case "briefpapier": bewaakte.Briefpapierset = waarde; break;
            case "handtekening": bewaakte.Handtekeningset = waarde; break;
        }
    }

    public void Bewaar()
    {
        try
        {
            // Creates the folder first, since WriteAllLines fails when the directory is missing.
            Directory.CreateDirectory(Map);
            // The header has no '=' and is skipped by Lees; values are written untrimmed but Lees
            // trims them, so leading or trailing spaces in strings are lost on reload.
            List<string> regels = new()
            {
                "# Evriza Drag & Drop - voorkeuren",
                "set=" + GekozenSet,
                "printer=" + Printer,
                "uitvoermap=" + UitvoermapBladwijzer,
                "uitvoermappad=" + UitvoermapPad,
                "afdrukdoelmap=" + AfdrukDoelmap,
                "uitgebreidtot=" + (UitgebreidTot is null ? "" : UitgebreidTot.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
                "mailprogramma=" + (Mailprogramma == Uitvoer.Mailprogramma.Outlook ? "outlook" : "mail"),
                "mailonderwerp=" + MailOnderwerp,
                "briefpapieraan=" + (BriefpapierAan ? "1" : "0"),
                "handtekeningset=" + GekozenHandtekeningSet,
                "handtekeningaan=" + (HandtekeningAan ? "1" : "0"),
                "voorbeelddocument=" + VoorbeeldDocument,
                "demosetgevraagd=" + (DemosetGevraagd ? "1" : "0"),
                "htkdemogevraagd=" + (HandtekeningDemoGevraagd ? "1" : "0"),
                "rondleiding=" + (RondleidingAfgemaakt ? "1" : "0"),
                "laatstestand=" + LaatsteStand,
                "taal=" + Taalkeuze,
                "kennisset=" + (KennismakingSetGezien ? "1" : "0"),
                "kennisauto=" + (KennismakingAutoGezien ? "1" : "0"),
                "kennistag=" + (KennismakingTagGezien ? "1" : "0"),
                "eersteverwerking=" + (EersteVerwerking ? "1" : "0"),
                "lijstverborgen=" + (LijstVerborgen ? "1" : "0"),
                "camera=" + Camera,
                "formaat=" + Formaat,
                "vensterx=" + VensterX,
                "venstery=" + VensterY,
                "welkomgezien=" + (WelkomGezien ? "1" : "0"),
                "telemetrie=" + (Telemetrie ? "1" : "0"),
                "telemetriegevraagd=" + (TelemetrieGevraagd ? "1" : "0"),
                "dockbestemming=" + (DockBestemming == Bestemming.Mail ? "mail" : DockBestemming == Bestemming.Printen ? "printen" : "map"),
            };
            for (int n = 0; n < BewaakteMappen.Count; n++)
            {
                BewaakteMap b = BewaakteMappen[n];
                // Numbers follow list position from 1, so loaded numbers are not kept: folders
                // read as bewaakt2 and bewaakt5 are saved as bewaakt1 and bewaakt2.
                string voor = "bewaakt" + (n + 1) + ".";
                regels.Add(voor + "pad=" + b.Pad);
                regels.Add(voor + "aan=" + (b.Aan ? "1" : "0"));
                regels.Add(voor + "bw=" + b.Bladwijzer);
                regels.Add(voor + "briefpapier=" + b.Briefpapierset);
                regels.Add(voor + "handtekening=" + b.Handtekeningset);
            }
            // Rewrites the whole file without the bewaaktemap, bewaaktemapbw and bewaking keys, so
            // after a save only numbered entries remain.
            File.WriteAllLines(Bestand, regels);
        }
        catch (Exception) { }
    }

    public Instellingen Kopie()
    {
        // MemberwiseClone shares reference fields, so the list is replaced with one built from
        // each BewaakteMap's own Kopie; otherwise edits to the copy's folders would reach the
        // original.
        Instellingen k = (Instellingen)MemberwiseClone();
        k.BewaakteMappen = BewaakteMappen.ConvertAll(m => m.Kopie());
        return k;
    }
}
