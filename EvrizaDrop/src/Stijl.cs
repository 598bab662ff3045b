using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Evriza.Drop;

/// <summary>
/// De kleuren van het venster, die met het systeem mee wisselen. Het donkere
/// thema geeft dezelfde plaats een andere verf, zonder dat één regel in het
/// venster iets weet van donker of licht: het vraagt slechts aan deze plek om
/// de kleur die nu hoort.
/// </summary>
public static class Stijl
{
    /// Is het donker? Dat geeft het besturingssysteem aan, niet wij: "donker" even
    /// kiezen en de stijlregels even herschrijven zou het hele venster overnieuw
    /// moeten tekenen. Zo wisselt hij netjes mee op het moment dat het systeem wisselt.
    public static bool Donker
    {
        get
        {
            // When there is no current Application, the null comparison yields false. Any
            // exception also falls back to the light theme.
            try { return Avalonia.Application.Current?.ActualThemeVariant == ThemeVariant.Dark; }
            catch (Exception) { return false; }
        }
    }

    /// Een kleur die het venster neemt zoals ze nu hoort.
    private static IBrush B(string licht, string donker)
    {
        // The key is the theme letter plus the light value only, so two colours with the same
        // light value share one cached brush in each theme. Link and Blauw share one this way. The
        // cache holds at most two brushes per distinct light value and is never emptied.
        string sleutel = (Donker ? "d" : "l") + licht;
        // The Dictionary is not thread-safe, so lookup and insert happen under one lock.
        // Concurrent callers then get the same brush instance.
        lock (Bewaard)
        {
            if (Bewaard.TryGetValue(sleutel, out IBrush? bewaard))
                return bewaard;

            // Color.Parse throws on a malformed string. Since the brush is only stored after
            // parsing succeeds, a bad value throws again on every request.
            IBrush kwast = new SolidColorBrush(Color.Parse(Donker ? donker : licht));
            Bewaard[sleutel] = kwast;
            return kwast;
        }
    }

    /// Puur voor speed: elk veld van de ontwerper vraagt z'n verf op, en zonder
    /// dit bleef het telkens dezelfde nieuwe verf aanmaken. De sleutel houdt het
    /// thema mee, zodat na een wissel de juiste verf komt.
    private static readonly Dictionary<string, IBrush> Bewaard = new();

    /// Een randje waaraan iets hoort.
    public static IBrush Kader => B("#40808A78", "#4DAAB29E");

    /// Achtergrond van kaartjes en panelen binnen een venster.
    public static IBrush KaartBg => B("#0C808A78", "#14FFFFFF");

    /// Een opgesomd regeltje.
    public static IBrush RegelBg => B("#18FFFFFF", "#12FFFFFF");
    public static IBrush RegelRand => B("#30808A78", "#38AAB29E");
    public static IBrush Lijn => B("#B0B4A8", "#6A7166");
    public static IBrush VakjeRand => B("#D5D8CF", "#565B52");
    public static IBrush Gedempt => B("#5A6052", "#A9B0A2");
    public static IBrush Kop => B("#4A4F44", "#C6CCBE");
    public static IBrush Waarschuwing => B("#9A4E20", "#E0A163");
    public static IBrush Goed => B("#3D6B35", "#7FBF74");
    public static IBrush Fout => B("#B3261E", "#F08A82");

    /// Een koppeling die je kunt openen.
    public static IBrush Link => B("#1A56DB", "#82AAFF");

    /// Actief; o.m. het geselecteerde vak en het geselecteerde onderdeel in het plein.
    public static IBrush Actief => B("#8A6D0B", "#D9B84A");

    /// Licht goud/geel achter wat actief is.
    public static IBrush ActiefBg => B("#208A6D0B", "#26D9B84A");
    /// <summary>
    /// The leading alpha byte sets strength. #30 is 48/255, about 19% opaque, while ActiefBg's #20
    /// is 32/255, about 13%.
    /// </summary>
    public static IBrush ActiefBgSterk => B("#308A6D0B", "#33D9B84A");

    /// Veld-types en bouwstenen uit het gereedschapskistje.
    public static IBrush Roze => B("#D6006E", "#FF4F9E");
    public static IBrush RozeDonker => B("#C2185B", "#E5518D");
    public static IBrush Groen => B("#2E7D32", "#66BB6A");
    public static IBrush Blauw => B("#1A56DB", "#82AAFF");
    public static IBrush Oranje => B("#E8590C", "#FF8A50");
    public static IBrush Paars => B("#4B3FD1", "#8B7FF5");
    public static IBrush PaarsBg => B("#EFEDFB", "#2B2740");
    public static IBrush Magenta => B("#8A1B52", "#E06AA3");
    public static IBrush GeelBg => B("#FFF8E1", "#3A3423");
    public static IBrush GeelRand => B("#E8CF7C", "#6E5F2C");
    /// <summary>
    /// Both variants are identical, but it is still cached twice, once per theme key.
    /// </summary>
    public static IBrush GeelBol => B("#D9A404", "#D9A404");

    /// Waas over het papier, naast het venster.
    public static IBrush Overlay => B("#F2FFFFFF", "#F21E2126");

    /// Het rondje tegen een hoekje.
    public static IBrush KnopWaas => B("#CCFFFFFF", "#CC3A3F44");

    /// Het venster zelf.
    public static IBrush VensterBg => B("#F2F4F1EC", "#F2242628");

    /// <summary>
    /// CornerRadius is a struct, so each read builds a new value with all four corners at 6.
    /// </summary>
    public static CornerRadius HoekKlein => new(6);
}
