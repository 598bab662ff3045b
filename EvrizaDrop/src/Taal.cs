using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

// Lokalisatie: vertaalt de vaste Engelse teksten (met Taal.T) op basis van een taal die de gebruiker zelf kiest.
namespace Evriza.Drop
{
  public static class Taal
  {
    static Dictionary<string, string> _tabel;
    static bool _geladen;
    public static string Forceer;
    static string _macTaal;
    static readonly object Slot = new object();
    static readonly string[] Vertaald = { "nl", "de", "fr", "es" };
    // Voorkeuren in het menu. Lege code = Automatisch (volgt de taal van je Mac); de andere volgen je eigen keuze.
    public static readonly string[] Keuzes = { "", "en", "nl", "de", "fr", "es" };

    // De naam van een taal, in die taal zelf.
    public static string EigenNaam(string b)
    {
      switch (b)
      {
        case "en": return "English";
        case "nl": return "Nederlands";
        case "de": return "Deutsch";
        case "fr": return "Français";
        case "es": return "Español";
        // The empty code and any unknown code fall through to the translated "Automatic" label.
        default:   return T("Automatic (same as your Mac)");
      }
    }

    // De gekozen taal: eerst een eigen keuze (Forceer), dan de Mac-voorkeur, dan de gewone taal,
    // en terugvallen op Engels als we 'm niet vertalen.
    public static string Code
    {
      get
      {
        string b;
        if (!string.IsNullOrEmpty(Forceer)) b = Forceer;
        else
        {
          // The Mac preference is looked up once and cached. An empty string marks "nothing
          // found", so the native lookup is not repeated on every read.
          if (_macTaal == null) _macTaal = MacTaal() ?? "";
          b = _macTaal;
          if (b.Length == 0) { try { b = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; } catch (Exception) { b = "en"; } }
        }
        // Codes such as "nl-NL" are cut to their first two letters, so "nl-NL" becomes "nl".
        // Anything outside Vertaald, including "en", ends up as "en".
        if (b.Length > 2) b = b.Substring(0, 2);
        return Array.IndexOf(Vertaald, b) >= 0 ? b : "en";
      }
    }

    // De taalvoorkeur van je Mac, via NSBundle (preferredLocalizations).
    // Uitkomsten zijn bijvoorbeeld "nl-NL" of "de-DE"; staat er niets, dan geeft dit niets.
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")] static extern IntPtr objc_getClass(string a);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")] static extern IntPtr sel_registerName(string a);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Stuur(IntPtr a, IntPtr b);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Stuur1(IntPtr a, IntPtr b, IntPtr c);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")] static extern IntPtr Stuur2(IntPtr a, IntPtr b, IntPtr c, IntPtr d);

    /// <summary>
    /// Returns the first entry of the bundle's preferredLocalizations, or null outside an .app
    /// bundle, when the array or entry is missing, or when a native call throws.
    /// </summary>
    static string MacTaal()
    {
      if (!InApp()) return null;                      // buiten een .app-pakket heeft NSBundle geen pakket
      try
      {
        IntPtr talen = Stuur(Stuur(objc_getClass("NSBundle"), sel_registerName("mainBundle")),
                              sel_registerName("preferredLocalizations"));
        if (talen == IntPtr.Zero) return null;
        return Tekst(Stuur(talen, sel_registerName("firstObject")));
      }
      catch (Exception) { return null; }              // iets onverwachts → Drop volgt de gewone taal
    }

    // We lezen de taalvoorkeur van je Mac alleen via NSBundle als we op macOS écht in een .app-pakket zitten.
    static bool InApp()
    {
      if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return false;
      try
      {
        IntPtr pakket = Stuur(objc_getClass("NSBundle"), sel_registerName("mainBundle"));
        if (pakket == IntPtr.Zero) return false;
        string map = Tekst(Stuur(pakket, sel_registerName("bundlePath")));
        return map != null && map.EndsWith(".app", StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception) { return false; }
    }

    // Zet (of wist) de taalvoorkeur (AppleLanguages), zodat dit programma de volgende keer in die taal opstart.
    public static void ZetMacTaal(string b)
    {
      if (!InApp()) return;                            // zie InApp() — buiten een .app-pakket doet dit niets
      // Both UTF-8 buffers start at zero, so the finally block frees only what was actually
      // allocated, even when a native call throws halfway.
      IntPtr sleutel = IntPtr.Zero;
      IntPtr waarde = IntPtr.Zero;
      try
      {
        IntPtr voorkeuren = Stuur(objc_getClass("NSUserDefaults"), sel_registerName("standardUserDefaults"));
        sleutel = Marshal.StringToCoTaskMemUTF8("AppleLanguages");
        IntPtr naam = Stuur1(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), sleutel);
        // An empty or null code removes AppleLanguages, so the next start goes back to the
        // system's own choice.
        if (string.IsNullOrEmpty(b))
          Stuur1(voorkeuren, sel_registerName("removeObjectForKey:"), naam);       // leeg = laat je Mac de beste taal kiezen
        else
        {
          waarde = Marshal.StringToCoTaskMemUTF8(b);
          IntPtr taal = Stuur1(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), waarde);
          IntPtr lijst = Stuur1(objc_getClass("NSArray"), sel_registerName("arrayWithObject:"), taal);
          // AppleLanguages holds an array, so the single code is wrapped in a one-element NSArray.
          Stuur2(voorkeuren, sel_registerName("setObject:forKey:"), lijst, naam);
        }
        Stuur(voorkeuren, sel_registerName("synchronize"));
      }
      catch (Exception) { }
      finally
      {
        if (sleutel != IntPtr.Zero) Marshal.FreeCoTaskMem(sleutel);
        if (waarde != IntPtr.Zero) Marshal.FreeCoTaskMem(waarde);
      }
    }

    /// <summary>
    /// A null object gives null, so a missing NSString never reaches PtrToStringUTF8.
    /// </summary>
    static string Tekst(IntPtr x) => x == IntPtr.Zero ? null
        : Marshal.PtrToStringUTF8(Stuur(x, sel_registerName("UTF8String")));

    // De getalnotatie voor de gekozen taal; Engels (en de terugval) krijgt US-notatie "1,234.56".
    public static CultureInfo Cultuur
    {
      get
      {
        // Each code maps to one fixed region. Every other code, including the "en" fallback, gets
        // en-US.
        string c = Code; string cultuurnaam = c == "nl" ? "nl-NL" : c == "de" ? "de-DE" : c == "fr" ? "fr-FR" : c == "es" ? "es-ES" : "en-US";
        try { return CultureInfo.GetCultureInfo(cultuurnaam); } catch (Exception) { return CultureInfo.InvariantCulture; }
      }
    }

    // Haalt een eventuele context achter '‖' van de tekst af, zodat zonder vertaling de gewone tekst overblijft.
    static string ZonderContext(string s)
    {
      // For "Open‖menu" this gives "Open". The context part only keeps the table keys apart; it is
      // never shown.
      int i = s.IndexOf('‖');
      return i >= 0 ? s.Substring(0, i) : s;
    }

    // Vertaal een vaste Engelse tekst; kent Drop 'm niet, dan komt de tekst zelf terug.
    public static string T(string e)
    {
      if (string.IsNullOrEmpty(e)) return e;
      lock (Slot)
      {
        Laad();
        string t;
        // An entry that is missing or empty falls back to the English text itself.
        if (_tabel != null && _tabel.TryGetValue(e, out t) && !string.IsNullOrEmpty(t)) return t;
        return ZonderContext(e);
      }
    }

    // Vertalen + invullen, met de getalnotaties van de gekozen taal (prijzen, datums, %).
    public static string F(string f, params object[] d)
    {
      string sjabloon = T(f);
      // Placeholders are filled with the number and date notation of the chosen language.
      try { return string.Format(Cultuur, sjabloon, d); }
      catch (FormatException) { return string.Format(CultureInfo.InvariantCulture, ZonderContext(f), d); }   // iets in de vertaling klopt niet — Drop blijft werken
    }

    /// <summary>
    /// Must run under Slot. The table is built only once, for the Code at that moment, so a later
    /// change to Forceer does not switch the translations already loaded.
    /// </summary>
    static void Laad()
    {
      if (_geladen) return;                          // één poging — geen bestand = blijft leeg
      // Set before loading, so a missing resource or a parse error leaves _tabel null for good
      // instead of retrying on every call.
      _geladen = true;
      {
        string i = Code;
        if (i == "en") { _tabel = null; return; }   // Engels is de taal waarin Drop is geschreven — niets te vertalen
        try
        {
          using (Stream s = typeof(Taal).Assembly.GetManifestResourceStream("teksten.json")) {   // ingebouwde JSON-resource
          if (s == null) return;
          _tabel = LeesTabel(s, i);
          }
        }
        catch (Exception) { _tabel = null; }
      }
    }

    // Leest een lijst als [{"en":"…","nl":"…"}, …] in een woordenlijst: Engelse term → vertaling in de doeltaal.
    internal static Dictionary<string, string> LeesTabel(Stream stroom, string doel)
    {
      // Keys compare ordinally, so they must match the English text exactly, including case and
      // any context suffix.
      Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
      using (JsonDocument d = JsonDocument.Parse(stroom, new JsonDocumentOptions { AllowTrailingCommas = true }))
      {
        // The root must be a JSON array. Any other shape throws, and Laad then leaves the table
        // null.
        foreach (JsonElement rij in d.RootElement.EnumerateArray())
        {
          JsonElement engels, vertaling;
          if (rij.TryGetProperty("en", out engels) && rij.TryGetProperty(doel, out vertaling))
          {
            string e = engels.GetString(), v = vertaling.GetString();
            // A later row with the same English text overwrites the earlier one.
            if (!string.IsNullOrEmpty(e) && !string.IsNullOrEmpty(v)) map[e] = v;        // alleen echte termen opslaan
          }
        }
      }
      return map;
    }
  }
}
