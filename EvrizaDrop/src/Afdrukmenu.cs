using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Evriza.Drop;

/// <summary>
/// Zet Evriza in het afdrukmenu van elke app: een symbolische koppeling in de
/// map "PDF Services" die naar de geïnstalleerde bundel wijst.
///
/// In de sandbox mag de app die map niet zelf beschrijven; de gebruiker kiest
/// haar dan in een venster en geeft zo toestemming.
/// </summary>
public static class Afdrukmenu
{
    private const string EntryNaam = "Evriza Drag & Drop";

    /// <summary>
    /// Mirrors the macOS struct passwd layout; only pw_dir is read, but the fields before it must
    /// match for its offset to be right.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Passwd
    {
        public nint pw_name, pw_passwd;
        public uint pw_uid, pw_gid;
        public nint pw_change, pw_class, pw_gecos, pw_dir, pw_shell, pw_expire, pw_fields;
    }

    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "getuid")] private static extern uint getuid();
    [DllImport("/usr/lib/libSystem.dylib", EntryPoint = "getpwuid")] private static extern nint getpwuid(uint uid);

    /// <summary>Echte thuismap (de app-sandbox wijzigt $HOME).</summary>
    public static string EchteThuismap()
    {
        try
        {
            // Reads the home folder from the user database, since in the sandbox $HOME points
            // inside the app container.
            nint pp = getpwuid(getuid());
            if (pp != IntPtr.Zero)
            {
                var pw = Marshal.PtrToStructure<Passwd>(pp);
                string p = Marshal.PtrToStringUTF8(pw.pw_dir);
                if (!string.IsNullOrEmpty(p)) return p;
            }
        }
        catch { }
        // Used when the lookup fails or gives no folder; in the sandbox this may be the container
        // path.
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    /// <summary>De map "PDF Services" in de bibliotheek van de gebruiker.</summary>
    public static string GebruikersMap =>
        System.IO.Path.Combine(EchteThuismap(), "Library", "PDF Services");

    /// <summary>De geïnstalleerde .app-bundel waarin dit programma draait,
    /// of null als het niet uit een bundel draait.</summary>
    public static string? Bundel
    {
        get
        {
            try
            {
                // In a macOS bundle the binary lies in Name.app/Contents/MacOS, so two levels up
                // reach the .app folder.
                string b = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    AppContext.BaseDirectory, "..", ".."));
                return b.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                    && Directory.Exists(b) ? b : null;
            }
            catch { return null; }
        }
    }

    /// <summary>Staat Evriza al in het afdrukmenu?</summary>
    public static bool Aanwezig()
        => Bestaat(System.IO.Path.Combine(GebruikersMap, EntryNaam))
        || Bestaat(System.IO.Path.Combine("/Library/PDF Services", EntryNaam));

    /// <summary>Bestand, map of symbolische koppeling. Een doodlopende koppeling
    /// is voor File.Exists/Directory.Exists niet "er".</summary>
    private static bool Bestaat(string pad)
    {
        try
        {
            // LinkTarget also catches a symbolic link whose target has gone, for example after the
            // app was moved.
            return File.Exists(pad) || Directory.Exists(pad)
                || new FileInfo(pad).LinkTarget != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Plaatst Evriza in het afdrukmenu. Geeft terug of het gelukt is,
    /// en een verslag voor de gebruiker.
    /// </summary>
    public static async System.Threading.Tasks.Task<(bool ok, string verslag)>
        Zet(Window venster, Instellingen inst)
    {
        string? bundel = Bundel;
        if (bundel == null)
            return (false, Taal.T("This only works from the installed app (in Applications)."));

        string map = GebruikersMap;
        if (Distributie.Sandbox)
        {
            // The short pause gives the guide time to open before the folder picker covers it.
            if (MacSysteem.Echt(venster) && ToonStappenplan())
                await System.Threading.Tasks.Task.Delay(1200);
            bool bestaat = Directory.Exists(map);
            // De gebruiker kiest de map zelf; bestaat die nog niet, dan opent het
            // venster in de bovenliggende map.
            string tekst = bestaat
                ? Taal.T("Click Choose to put Evriza Drag & Drop in the print menu of every app. This is the “PDF Services” folder in your Library; the App Store version may only write there with your permission. Needed only once.")
                : Taal.T("Select the folder “PDF Services” and click Choose. Not there? Click New Folder, name it exactly “PDF Services” and click Choose. That puts Evriza Drag & Drop in the print menu of every app. Needed only once.");
            // Outside a real macOS window no picker can be shown, so gekozenMap stays null and the call
            // reports that no folder was chosen.
            string? gekozenMap = MacSysteem.Echt(venster)
                ? MacSysteem.KiesMap(tekst, bestaat ? map : System.IO.Path.GetDirectoryName(map), Taal.T("Choose"))
                : null;
            // The picker grants access only to the folder the user chose, so from here on the
            // chosen path is used.
            if (string.IsNullOrEmpty(gekozenMap)) return (false, Taal.T("No folder was chosen."));
            map = gekozenMap;
            // Een andere map gekozen - niet doorgaan alsof het goed is.
            if (!string.Equals(System.IO.Path.GetFileName(map.TrimEnd('/')), "PDF Services",
                               StringComparison.Ordinal))
                return (false, Taal.T("That's not the “PDF Services” folder. Please try again."));
        }

        // Outside the sandbox this writes straight into the real home's PDF Services folder.
        var uitslag = Maak(map, bundel);

        // Afgedrukte documenten worden in de sandbox in één uitvoermap bewaard.
        if (uitslag.ok && Distributie.Sandbox && inst is { DockBestemming: 0 })
        {
            await Uitvoermap.Zorg(venster, inst,
                Taal.T("Documents you print to Evriza Drag & Drop are saved in one folder. Choose that folder now; you can change it later in Settings."));
        }
        return uitslag;
    }

    /// <summary>Maakt het stappenplan en opent het. Geeft false als er
    /// geen stappenplan gemaakt kon worden.</summary>
    public static bool ToonStappenplan()
    {
        string pad = Stappenplan.Maak(System.IO.Path.Combine(Path.GetTempPath(), "Evriza stappenplan"));
        // An empty path means Stappenplan.Maak could not write the guide.
        if (pad.Length == 0) return false;
        Uitvoer.OpenBestand(pad);
        return true;
    }

    /// <summary>
    /// Het werk: een symbolische koppeling in de map naar de bundel.
    /// </summary>
    public static (bool ok, string verslag) Maak(string map, string bundel)
    {
        try
        {
            // Creates PDF Services if it does not exist yet; an existing folder is left alone.
            Directory.CreateDirectory(map);
            string entry = System.IO.Path.Combine(map, EntryNaam);
            // Een oude ingang eerst weghalen.
            if (Bestaat(entry)) File.Delete(entry);
            File.CreateSymbolicLink(entry, bundel);
            // The home path is replaced with "~" so the log does not carry the user's folder name.
            Logboek.Info("afdrukmenu.gezet", "map", map.Replace(EchteThuismap(), "~"));
            return (true, Taal.F("Evriza is now in the print menu. In any app, choose Print, click PDF at the bottom left and choose “{0}”.", EntryNaam));
        }
        catch (Exception ex)
        {
            Logboek.Fout("afdrukmenu.mislukt", "reden", ex.Message);
            return (false, Taal.F("That didn't work: {0}", ex.Message));
        }
    }

    /// <summary>Ligt dit pad in een tijdelijke map (tijdelijke bestanden, caches,
    /// de tmp-map van een app-container)?</summary>
    public static bool InTijdelijkeMap(string? pad)
    {
        // Null or empty counts as not temporary.
        if (string.IsNullOrEmpty(pad)) return false;
        // /private/var en /var zijn hetzelfde.
        string p = pad.Replace("/private/", "/");
        string tijdelijk = (Path.GetTempPath() ?? "").Replace("/private/", "/");
        return p.StartsWith("/var/folders/", StringComparison.Ordinal)
            || p.StartsWith("/tmp/", StringComparison.Ordinal)
            || (tijdelijk.Length > 1 && p.StartsWith(tijdelijk, StringComparison.Ordinal))
            || p.Contains("/Library/Caches/", StringComparison.Ordinal)
            // ~/Library/Containers/…/tmp/…
            || (p.Contains("/Library/Containers/", StringComparison.Ordinal)
                && p.Contains("/tmp/", StringComparison.Ordinal));
    }
}
