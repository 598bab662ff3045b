using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace Evriza.Drop;

// Bewaakte mappen: bestanden die erin komen, worden met het briefpapier uit het instelvenster
// verwerkt. Het resultaat komt ernaast te staan met " - <set>" erachter, en het origineel gaat
// naar een submap.
/// <summary>
/// Eén bewaakte map met de eigen instellingen van dat moment — de map kan intussen andere
/// briefpapierstukken, bladwijzers of een andere set hebben, dus verwerkt elke ronde op wat
/// toen geldt.
/// </summary>
public sealed class BewaakteMap
{
    public bool Aan = true;
    public string Pad = "";
    public string Bladwijzer = "";
    public string Briefpapierset = "";
    public string Handtekeningset = "";
    public BewaakteMap Kopie()
    {
        // Shallow copy: all fields are strings and bools, so the copy is independent of later
        // edits to the settings card.
        return (BewaakteMap)MemberwiseClone();
    }
}

/// <summary>
/// Bewaakt meerdere mappen tegelijk, elk met eigen instellingen. De beslissingen per map zitten
/// op het kaartje van de bewaakte map in het instelvenster.
/// </summary>
public static class Bewaking
{
    private static DispatcherTimer _klok;
    private static HoofdVenster _venster;
    private sealed class Bewaakt
    {
        public BewaakteMap Instelling;
        public string Pad;
        public int Nummer;
        public bool Wacht;
    }
    private static readonly List<Bewaakt> _mappen = new List<Bewaakt>();
    private static bool _bezig;
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern int setxattr(string p, string n, byte[] v, IntPtr s, uint pos, int o);
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern IntPtr getxattr(string p, string n, IntPtr b, IntPtr s, uint pos, int o);
    // De originelen en de mislukte bestanden gaan naar een submap, met een vertaalde naam.
    public static string Originelen => Taal.T("Originals");
    public static string NietGelukt => Taal.T("Failed");
    public static int Aantal => _klok == null ? 0 : _mappen.Count;
    public static void Start(HoofdVenster b, Instellingen c)
    {
        // Stop first so a second Start never leaves an old timer ticking or duplicate folder
        // entries behind.
        Stop();
        _venster = b;
        if (c == null)
        {
            return;
        }
        // Counts every configured folder, including skipped ones, so log entries keep the card's
        // position rather than the index in _mappen.
        int nr = 0;
        foreach (BewaakteMap m in c.BewaakteMappen)
        {
            nr++;
            if (!m.Aan || string.IsNullOrEmpty(m.Pad))
            {
                continue;
            }
            string p = m.Pad;
            // In de App Store (sandbox) bewaart de kaart de toegang tot de map als bladwijzer,
            // en die ontsluiten we hier. Zonder toegang wordt de map overgeslagen, met een
            // waarschuwing in het logboek.
            if (Distributie.Sandbox)
            {
                string toegang = MacBladwijzer.Open(m.Bladwijzer);
                if (string.IsNullOrEmpty(toegang))
                {
                    Logboek.Waarschuwing("bewaking.geen.toegang", "map", nr);
                    continue;
                }
                p = toegang;
            }
            if (!Directory.Exists(p))
            {
                Logboek.Waarschuwing("bewaking.map.weg", "map", nr);
                continue;
            }
            // The round works on a copy taken now; changes on the card only take effect at the
            // next Start.
            _mappen.Add(new Bewaakt { Instelling = m.Kopie(), Pad = p, Nummer = nr });
        }
        if (_mappen.Count == 0)
        {
            return;
        }
        Logboek.Info("bewaking.start", "mappen", _mappen.Count);
        _klok = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The tick handler is async void in effect; _bezig keeps a slow round from overlapping the
        // next 4-second tick.
        _klok.Tick += async (s, e) => await Ronde();
        _klok.Start();
    }
    public static void Stop()
    {
        if (_klok != null)
        {
            _klok.Stop();
            _klok = null;
        }
        _mappen.Clear();
    }
    // Een bestand is klaar als het even met rust gelaten is — drop en kopieer kosten tijd, en
    // een halfgeschreven PDF is niet te lezen. Wat al in de map het resultaat is
    // (met " - set"), wordt niet nog eens verwerkt; daarvoor wordt naar de naam en de
    // markering gekeken.
    private static readonly TimeSpan Rust = TimeSpan.FromSeconds(3);
    // Wat is er klaar om verwerkt te worden? Los van de klok, zodat het zonder venster te
    // testen is. Optioneel: de namen van de sets — een resultaat dat naar een set heet, is geen
    // bron meer.
    public static List<string> Klaar(string map, Func<string, bool> aanneembaar, DateTime nu, IEnumerable<string> setNamen = null)
    {
        List<string> uit = new List<string>();
        List<string> namen = (setNamen ?? Enumerable.Empty<string>()).ToList();
        // Een map die niet te lezen is, legt de ronde niet stil.
        try
        {
            foreach (string p in Directory.GetFiles(map))
            {
                string naam = Path.GetFileName(p);
                if (naam.StartsWith(".", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!aanneembaar(p))
                {
                    continue;
                }
                // Het resultaat zelf — herkend aan de markering of aan de naam — wordt niet
                // nog eens verwerkt.
                if (IsResultaat(p) || LijktResultaat(naam, namen))
                {
                    continue;
                }
                FileInfo fi = new FileInfo(p);
                // Een leeg bestand: er is niets te verwerken.
                if (fi.Length == 0)
                {
                    continue;
                }
                // Files last written at least 3 seconds ago count as settled. A file written at
                // 10:00:00 is ready at a round at 10:00:03 or later.
                if (nu - fi.LastWriteTimeUtc >= Rust)
                {
                    uit.Add(p);
                }
            }
        }
        catch (Exception)
        {
        }
        // Ordinal, case-insensitive order, so files are processed in a stable name order
        // regardless of directory listing order.
        uit.Sort(StringComparer.OrdinalIgnoreCase);
        return uit;
    }
    private static async Task Ronde()
    {
        if (_bezig || _venster == null || _mappen.Count == 0)
        {
            return;
        }
        _bezig = true;
        try
        {
            // Set names are put through the same VeiligeNaam as result file names, otherwise
            // LijktResultaat could miss a result whose set name holds unsafe characters.
            List<string> setNamen = SetOpslag.Lees().Select(s => Briefpapier.VeiligeNaam(s.Naam)).ToList();
            // Iterates over a copy because Stop can clear _mappen during the await below.
            foreach (Bewaakt b in new List<Bewaakt>(_mappen))
            {
                List<string> klaar = Klaar(b.Pad, HoofdVenster.Aanneembaar, DateTime.UtcNow, setNamen);
                if (klaar.Count == 0)
                {
                    continue;
                }
                // A null result means the window is not accepting work; the files stay in place
                // and are tried again on a later round.
                List<Uitkomst> uit = await _venster.VerwerkUitBewaking(klaar, b.Pad, b.Instelling);
                if (uit == null)
                {
                    // Het venster neemt nu niets aan: één keer loggen zolang het wachten duurt,
                    // niet elke ronde.
                    if (!b.Wacht)
                    {
                        Logboek.Info("bewaking.wacht", "map", b.Nummer, "bestanden", klaar.Count);
                    }
                    // Wacht is cleared only after a successful hand-off, so the wait message is
                    // logged once per waiting stretch.
                    b.Wacht = true;
                    continue;
                }
                b.Wacht = false;
                Logboek.Info("bewaking.ronde", "map", b.Nummer, "bestanden", klaar.Count);
                foreach (Uitkomst u in uit)
                {
                    // Eigen resultaten krijgen een markering, zodat ze niet opnieuw verwerkt worden.
                    if (u.Gelukt && !string.IsNullOrEmpty(u.Doel) && File.Exists(u.Doel))
                    {
                        Markeer(u.Doel);
                    }
                    // Het origineel gaat naar de submap met originelen, of bij een fout naar die
                    // met mislukte bestanden.
                    if ((!u.Gelukt || !u.Overschreven) && !string.IsNullOrEmpty(u.Bron) && File.Exists(u.Bron))
                    {
                        Verplaats(u.Bron, Path.Combine(b.Pad, u.Gelukt ? Originelen : NietGelukt));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Crashlog.Schrijf("bewaakte map", ex, null);
            Telemetrie.Tel("fout_bewaking");
        }
        finally
        {
            // Reset in finally so one exception does not stop all later rounds.
            _bezig = false;
        }
    }
    // Een map die al bewaakt wordt, of die in de submap van een andere bewaakte map ligt (of
    // andersom), zou dezelfde bestanden twee keer verwerken.
    public static string Bezwaar(string map, IEnumerable<BewaakteMap> mappen)
    {
        // Comparison is case-insensitive and by "/" separators, which matches the macOS file
        // system.
        string doel = Normaal(map);
        foreach (BewaakteMap m in mappen)
        {
            string ander = Normaal(m.Pad);
            if (ander.Length == 0)
            {
                continue;
            }
            if (string.Equals(doel, ander, StringComparison.OrdinalIgnoreCase))
            {
                return Taal.T("This folder is already being watched.");
            }
            // Ook niet binnen elkaars submappen, in beide richtingen
            foreach (string sub in new string[] { Originelen, NietGelukt })
            {
                // Only the Originals and Failed subfolders are checked, since those are where this
                // code writes inside a watched folder.
                if (Binnen(doel, Path.Combine(ander, sub)) || Binnen(ander, Path.Combine(doel, sub)))
                {
                    return Taal.F("This folder is inside the “{0}” folder of another watched folder (or the other way around); its files would then be processed a second time.", sub);
                }
            }
        }
        return null;
    }
    private static string Normaal(string p)
    {
        if (string.IsNullOrEmpty(p))
        {
            return "";
        }
        try
        {
            // Trailing slashes are trimmed so "/a/b/" and "/a/b" compare equal.
            return Path.GetFullPath(p).TrimEnd('/');
        }
        catch (Exception)
        {
            return p.TrimEnd('/');
        }
    }
    private static bool Binnen(string kind, string ouder)
    {
        ouder = Normaal(ouder);
        return string.Equals(kind, ouder, StringComparison.OrdinalIgnoreCase) ||
            kind.StartsWith(ouder + "/", StringComparison.OrdinalIgnoreCase);
    }
    // Het resultaat van de bewaakte map krijgt een extended attribute, zodat het later herkend
    // wordt aan zijn herkomst en niet alleen aan de naam.
    private const string Sleutel = "com.evriza.drop.resultaat";
    public static void Markeer(string pad)
    {
        if (!Uitvoer.IsMac)
        {
            return;
        }
        try
        {
            // Writes a one-byte value. Size is 1 to match the array; the return code is ignored,
            // so a failed write leaves name matching as the only check.
            setxattr(pad, Sleutel, new byte[] { 49 }, (IntPtr)1, 0, 0);
        }
        catch (Exception)
        {
            // zonder ondersteuning (ander bestandssysteem) werkt de naam als terugval
        }
    }
    public static bool IsResultaat(string pad)
    {
        if (!Uitvoer.IsMac)
        {
            return false;
        }
        try
        {
            // With a null buffer getxattr returns the value size, or -1 when the attribute is
            // missing; any size 0 or above means marked.
            return getxattr(pad, Sleutel, IntPtr.Zero, IntPtr.Zero, 0, 0) >= 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
    // " - <set>.pdf" of " - <set> (2).pdf": een resultaat zonder markering wordt aan de naam
    // herkend.
    public static bool LijktResultaat(string naam, IEnumerable<string> setNamen)
    {
        foreach (string set in setNamen)
        {
            if (string.IsNullOrEmpty(set))
            {
                continue;
            }
            // The set name is escaped so characters such as "." or "(" in it match literally.
            // Example: "Brief - Offerte (3).pdf" matches set "Offerte".
            if (Regex.IsMatch(naam, " - " + Regex.Escape(set) + @"( \(\d+\))?\.pdf$", RegexOptions.IgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
    public static string Verplaats(string pad, string map)
    {
        Directory.CreateDirectory(map);
        string naam = Path.GetFileNameWithoutExtension(pad);
        string extensie = Path.GetExtension(pad);
        string doel = Path.Combine(map, naam + extensie);
        int nr = 2;
        // Numbering starts at 2: "a.pdf", then "a (2).pdf", "a (3).pdf", the same pattern
        // LijktResultaat accepts.
        while (File.Exists(doel))
        {
            doel = Path.Combine(map, naam + " (" + (nr++) + ")" + extensie);
        }
        // Throws if the move fails; in Ronde that aborts the rest of the round and lands in the
        // crash log.
        File.Move(pad, doel);
        return doel;
    }
}
/// <summary>
/// De bibliotheek van briefpapier — een map waar de PDF-bestanden van het briefpapier bij elkaar
/// staan. Een bestand dat wordt opgenomen, wordt naar de bibliotheek gekopieerd.
/// </summary>
public static class Bibliotheek
{
    public static string Map => Path.Combine(Instellingen.Map, "Briefpapier");
    public static string VolledigPad(string naam)
    {
        return string.IsNullOrEmpty(naam) ? "" : Path.Combine(Map, naam);
    }
    public static bool Bestaat(string naam)
    {
        return !string.IsNullOrEmpty(naam) && File.Exists(VolledigPad(naam));
    }
    // Wat er in de bibliotheek ligt; een map die er niet is, is er nog niet geweest.
    public static List<string> Alles()
    {
        List<string> uit = new List<string>();
        try
        {
            if (!Directory.Exists(Map))
            {
                return uit;
            }
            foreach (string p in Directory.GetFiles(Map, "*.pdf"))
            {
                uit.Add(Path.GetFileName(p));
            }
        }
        catch (Exception)
        {
        }
        // Culture-aware order here, since this list is shown to the user.
        uit.Sort(StringComparer.CurrentCultureIgnoreCase);
        return uit;
    }
    // Naar de bibliotheek: met dezelfde naam als het er al ligt en met dezelfde inhoud → dat
    // stuk; met dezelfde naam en een andere inhoud → er achteraan genummerd (zoals overal hier)
    public static string Opnemen(string pad)
    {
        try
        {
            if (string.IsNullOrEmpty(pad) || !File.Exists(pad))
            {
                return "";
            }
            Directory.CreateDirectory(Map);
            string naam = Path.GetFileNameWithoutExtension(pad);
            string extensie = Path.GetExtension(pad);
            // A file without an extension still gets ".pdf", so Alles, which lists only *.pdf,
            // will show it.
            if (string.IsNullOrEmpty(extensie))
            {
                extensie = ".pdf";
            }
            string bestand = naam + extensie;
            int nr = 2;
            while (File.Exists(Path.Combine(Map, bestand)))
            {
                // An identical file under the same or a numbered name is reused instead of copied
                // again, so adding the same PDF twice gives one entry.
                if (Gelijk(pad, Path.Combine(Map, bestand)))
                {
                    return bestand;
                }
                bestand = naam + " (" + (nr++) + ")" + extensie;
            }
            File.Copy(pad, Path.Combine(Map, bestand));
            return bestand;
        }
        catch (Exception)
        {
            // An empty string is the single failure signal to callers; every error collapses into
            // it.
            return "";
        }
    }
    // Weghalen uit de bibliotheek; of het bestand nog in gebruik is, kijkt de aanroeper na.
    public static bool Verwijderen(string naam)
    {
        try
        {
            string pad = VolledigPad(naam);
            if (!File.Exists(pad))
            {
                return false;
            }
            File.Delete(pad);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    // De namen van de sets die dit bestand gebruiken (als overlay of als omslag)
    public static List<string> InGebruikDoor(string naam, List<BriefpapierSet> sets)
    {
        List<string> uit = new List<string>();
        if (sets == null)
        {
            return uit;
        }
        foreach (BriefpapierSet s in sets)
        {
            bool gebruikt = false;
            foreach (Overlay o in s.Overlays)
            {
                // Case-insensitive, matching how the library names are compared on macOS.
                if (string.Equals(o.Bestand, naam, StringComparison.OrdinalIgnoreCase))
                {
                    gebruikt = true;
                }
            }
            foreach (Omslag o in s.Omslagen)
            {
                if (string.Equals(o.Bestand, naam, StringComparison.OrdinalIgnoreCase))
                {
                    gebruikt = true;
                }
            }
            if (gebruikt)
            {
                uit.Add(s.Naam);
            }
        }
        return uit;
    }
    internal static bool Gelijk(string a, string b)
    {
        try
        {
            FileInfo ia = new FileInfo(a);
            FileInfo ib = new FileInfo(b);
            // Lengths are compared first, so two whole files are only read when their sizes are
            // equal, and the loop below can index y by x's length.
            if (ia.Length != ib.Length)
            {
                return false;
            }
            byte[] x = File.ReadAllBytes(a);
            byte[] y = File.ReadAllBytes(b);
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
