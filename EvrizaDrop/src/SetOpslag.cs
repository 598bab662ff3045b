/*
 * Reads and writes the named letterhead sets as a plain-text key=value file in the settings
 * folder. Lees parses the file line by line into BriefpapierSet objects, using LeesOverlay and
 * LeesOmslag for the pipe-separated list entries. Bewaar writes the same keys back in the same
 * format, so the two round-trip. The static _nietGelezen flag links them: a failed read sets it,
 * and Bewaar checks it before writing anything.
 */
namespace Evriza.Drop;

using System.Collections.Generic;
using System.IO;

/// <summary>
/// Briefpapiersets in de instellingenmap, als platte tekst.
/// </summary>
public static class SetOpslag
{
    /// <summary>
    /// The path is rebuilt from Instellingen.Map on every access, so it follows that folder if it
    /// changes.
    /// </summary>
    private static string Bestand => System.IO.Path.Combine(Instellingen.Map, "sets.conf");

    // Set when reading the file failed, so that a list lacking its sets never overwrites it.
    private static bool _nietGelezen;

    public static List<BriefpapierSet> Lees()
    {
        var lijst = new List<BriefpapierSet>();
        try
        {
            if (!File.Exists(Bestand)) return lijst;
            BriefpapierSet? huidig = null;

            foreach (var regel in File.ReadAllLines(Bestand))
            {
                var r = regel.Trim();
                if (r.Length == 0 || r.StartsWith("#")) continue;
                // Each [set] header starts a new set; key lines before the first header have no
                // set to belong to and are skipped.
                if (r == "[set]") { huidig = new BriefpapierSet(); lijst.Add(huidig); continue; }
                if (huidig == null) continue;

                int gl = r.IndexOf('=');
                // gl < 1 skips lines without '=' and lines with an empty key, such as "=x".
                if (gl < 1) continue;
                var sl = r.Substring(0, gl).Trim();
                var wa = r.Substring(gl + 1);
                // Unknown keys fall through the switch and are ignored. A repeated scalar key
                // overwrites the earlier value, while overlay and omslag lines accumulate.
                switch (sl)
                {
                    case "naam": huidig.Naam = wa.Trim(); break;
                    // Flags are true only for the exact text "1"; "0", "ja" or an empty value all
                    // give false.
                    case "achtergrond": huidig.Achtergrond = wa.Trim() == "1"; break;
                    case "witvlakweg": huidig.WitVlakWeg = wa.Trim() == "1"; break;
                    case "achtervoegsel": huidig.Achtervoegsel = wa.Trim(); break;
                    case "ondertekenen": huidig.Ondertekenen = wa.Trim() == "1"; break;
                    case "vingerafdruk": huidig.Vingerafdruk = wa.Trim(); break;
                    case "reden": huidig.Reden = wa.Trim(); break;
                    case "wachtwoord": huidig.Wachtwoord = wa.Trim() == "1"; break;
                    case "sjabloon": huidig.Sjabloon = wa.Trim() == "1"; break;
                    case "overschrijven": huidig.Overschrijven = wa.Trim() == "1"; break;

                    // Formaat: optienummer | reeks | bestand
                    case "overlay": huidig.Overlays.Add(LeesOverlay(wa)); break;
                    case "omslag": huidig.Omslagen.Add(LeesOmslag(wa)); break;
                }
            }
        }
        catch (System.Exception ex)
        {
            // A read error returns no partial list, and from then on Bewaar refuses to write over
            // the file it could not read.
            _ = ex; 
            lijst.Clear();
            _nietGelezen = true;
        }

        // Sets without a name are dropped, including a [set] block that had no naam line.
        lijst.RemoveAll(s => string.IsNullOrEmpty(s.Naam));
        return lijst;
    }

    /// <summary>
    /// Overlay-formaat: optienummer | reeks | bestand
    /// </summary>
    private static Overlay LeesOverlay(string wa)
    {
        var o = new Overlay();
        // Splitting into at most three parts keeps any further '|' inside the file name. Example:
        // "5|1,3-5|brief.pdf" gives Optie (PaginaOptie)5, Reeks "1,3-5", Bestand "brief.pdf".
        var d = wa.Split(new[] { '|' }, 3);
        // If the first part is not an integer, the Overlay default Alle stays.
        if (d.Length >= 1 && int.TryParse(d[0].Trim(), out int p))
            o.Optie = (PaginaOptie)p;
        if (d.Length >= 2) o.Reeks = d[1].Trim();
        // Unlike Reeks, the file name is not trimmed, so spaces around it are kept as written.
        if (d.Length >= 3) o.Bestand = d[2];
        return o;
    }

    /// <summary>Omslag-formaat: achterin (1/0) | bestand</summary>
    private static Omslag LeesOmslag(string wa)
    {
        var o = new Omslag();
        var d = wa.Split(new[] { '|' }, 2);
        // Example: "1|bijlage.pdf" puts the cover at the back; any other first part means the
        // front.
        if (d.Length >= 1) o.Achterin = d[0].Trim() == "1";
        if (d.Length >= 2) o.Bestand = d[1];
        return o;
    }

    public static void Bewaar(List<BriefpapierSet> lijst)
    {
        try
        {
            // Refusing here means a session whose read failed cannot replace the file with its
            // empty list.
            if (_nietGelezen) throw new IOException("sets.conf kon niet gelezen worden en wordt niet overschreven");
            Directory.CreateDirectory(Instellingen.Map);
            // Lees skips this '#' header and the blank lines between sets.
            var regels = new List<string> { "# Evriza Drag & Drop - briefpapiersets", "" };
            foreach (var s in lijst)
            {
                regels.Add("[set]");
                regels.Add("naam=" + s.Naam);
                regels.Add("achtergrond=" + (s.Achtergrond ? "1" : "0"));
                regels.Add("witvlakweg=" + (s.WitVlakWeg ? "1" : "0"));
                regels.Add("achtervoegsel=" + s.Achtervoegsel);
                regels.Add("ondertekenen=" + (s.Ondertekenen ? "1" : "0"));
                regels.Add("vingerafdruk=" + s.Vingerafdruk);
                regels.Add("reden=" + s.Reden);
                regels.Add("wachtwoord=" + (s.Wachtwoord ? "1" : "0"));
                regels.Add("sjabloon=" + (s.Sjabloon ? "1" : "0"));
                regels.Add("overschrijven=" + (s.Overschrijven ? "1" : "0"));
                foreach (var o in s.Overlays)
                    regels.Add("overlay=" + ((int)o.Optie) + "|" + o.Reeks + "|" + o.Bestand);
                foreach (var o in s.Omslagen)
                    regels.Add("omslag=" + (o.Achterin ? "1" : "0") + "|" + o.Bestand);
                regels.Add("");
            }
            // WriteAllLines replaces the whole file, so any set missing from lijst disappears from
            // disk.
            File.WriteAllLines(Bestand, regels);
        }
        catch (System.Exception ex)
        {
            _ = ex;
            throw;
        }
    }
}
