using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Evriza.Drop;

/// <summary>
/// Cocoa via de Objective-C-runtime, zoals Taal dat doet: een mappenkiezer, de naam die de Finder toont en
/// een nieuwe start vanuit de appsandbox. Buiten macOS raakt niets hier de objc-bibliotheken.
/// </summary>
public static class MacSysteem
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";
    [DllImport(Objc, EntryPoint = "objc_getClass")] private static extern IntPtr objc_getClass(string naam);
    [DllImport(Objc, EntryPoint = "sel_registerName")] private static extern IntPtr sel_registerName(string naam);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr Stuur(IntPtr a, IntPtr b);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr Stuur1(IntPtr a, IntPtr b, IntPtr c);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr Stuur2(IntPtr a, IntPtr b, IntPtr c, IntPtr d);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr Stuur4(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f);
    [DllImport(Objc, EntryPoint = "objc_msgSend")] private static extern IntPtr Stuur5(IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e, IntPtr f, IntPtr g);

    // Kort schrijven: een bericht naar een object, met nul tot vijf argumenten.
    internal static IntPtr Zend(IntPtr o, string sel) => Stuur(o, sel_registerName(sel));
    internal static IntPtr Zend(IntPtr o, string sel, IntPtr a) => Stuur1(o, sel_registerName(sel), a);
    internal static IntPtr Zend(IntPtr o, string sel, IntPtr a, IntPtr b) => Stuur2(o, sel_registerName(sel), a, b);
    internal static IntPtr Zend(IntPtr o, string sel, IntPtr a, IntPtr b, IntPtr c, IntPtr d) => Stuur4(o, sel_registerName(sel), a, b, c, d);
    internal static IntPtr Zend(IntPtr o, string sel, IntPtr a, IntPtr b, IntPtr c, IntPtr d, IntPtr e) => Stuur5(o, sel_registerName(sel), a, b, c, d, e);
    internal static IntPtr Klasse(string naam) => objc_getClass(naam);

    // Een BOOL komt terug in het laagste byte.
    internal static bool Ja(IntPtr x) => (x.ToInt64() & 0xFF) != 0;

    /// <summary>Een NSString met deze tekst.</summary>
    internal static IntPtr NSTekst(string s)
    {
        IntPtr buf = Marshal.StringToCoTaskMemUTF8(s ?? "");
        try { return Zend(Klasse("NSString"), "stringWithUTF8String:", buf); }
        finally { Marshal.FreeCoTaskMem(buf); }
    }

    /// <summary>De tekst van een NSString; null voor een leeg object.</summary>
    internal static string? Tekst(IntPtr x) => x == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Zend(x, "UTF8String"));

    /// <summary>Een file-URL (NSURL) van een pad.</summary>
    internal static IntPtr Url(string pad) => Zend(Klasse("NSURL"), "fileURLWithPath:", NSTekst(pad));

    /// <summary>Of dit venster een echt macOS-venster is, zodat er een eigen paneel op kan.</summary>
    public static bool Echt(Window venster)
        => Uitvoer.IsMac && venster?.TryGetPlatformHandle() is IMacOSTopLevelPlatformHandle h && h.NSWindow != IntPtr.Zero;

    /// <summary>
    /// Een NSOpenPanel dat één map laat kiezen, met uitleg en een eigen knop. Geeft het pad, of null als er
    /// niets is gekozen. In de sandbox geeft de keuze toegang tot die map.
    /// </summary>
    public static string? KiesMap(string uitleg, string? startmap, string knop)
    {
        if (!Uitvoer.IsMac) return null;
        try
        {
            IntPtr paneel = Zend(Klasse("NSOpenPanel"), "openPanel");
            Zend(paneel, "setCanChooseDirectories:", (IntPtr)1);
            Zend(paneel, "setCanChooseFiles:", IntPtr.Zero);
            Zend(paneel, "setAllowsMultipleSelection:", IntPtr.Zero);
            Zend(paneel, "setCanCreateDirectories:", (IntPtr)1);
            Zend(paneel, "setMessage:", NSTekst(uitleg));
            Zend(paneel, "setPrompt:", NSTekst(knop));
            if (!string.IsNullOrEmpty(startmap) && Directory.Exists(startmap))
                Zend(paneel, "setDirectoryURL:", Url(startmap));
            // NSModalResponseOK is 1.
            if (Zend(paneel, "runModal") != (IntPtr)1) return null;
            return Tekst(Zend(Zend(paneel, "URL"), "path"));
        }
        catch (Exception) { return null; }
    }

    /// <summary>De naam die de Finder toont (vertaald, zonder verborgen extensie); anders het laatste deel van het pad.</summary>
    public static string Weergavenaam(string pad)
    {
        string gewoon = Path.GetFileName(pad.TrimEnd('/'));
        if (!Uitvoer.IsMac) return gewoon;
        try
        {
            string? naam = Tekst(Zend(Zend(Klasse("NSFileManager"), "defaultManager"), "displayNameAtPath:", NSTekst(pad)));
            return string.IsNullOrEmpty(naam) ? gewoon : naam;
        }
        catch (Exception) { return gewoon; }
    }

    /// <summary>Start een nieuw exemplaar van het app-pakket via NSWorkspace (open -n mag niet in de sandbox).</summary>
    public static void StartNieuweInstantie(string bundel)
    {
        if (!Uitvoer.IsMac) return;
        try
        {
            // NSWorkspaceLaunchNewInstance; deze aanroep wacht tot de start is doorgegeven, zodat dit
            // exemplaar daarna kan sluiten.
            const long NieuwExemplaar = 0x00080000;
            IntPtr werkplek = Zend(Klasse("NSWorkspace"), "sharedWorkspace");
            Zend(werkplek, "launchApplicationAtURL:options:configuration:error:",
                Url(bundel), (IntPtr)NieuwExemplaar, Zend(Klasse("NSDictionary"), "dictionary"), IntPtr.Zero);
        }
        catch (Exception) { }
    }
}
