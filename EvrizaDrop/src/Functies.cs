using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evriza.Drop;

/// <summary>
/// Wat de gratis versie doet en wat de Pro-versie erbij doet, op één plek.
///
/// De gratis versie werkt echt: één briefpapierset met één blad op alle
/// pagina's, één vaste handtekening, en bewaren. De rest is <c>Pro</c>.
/// </summary>
public static class Functies
{
    /// <summary>Test: doe alles alsof het wel of niet Pro was.</summary>
    public static bool? Geforceerd;

    /// <summary>
    /// Precedence: a forced value wins, then a local Pro licence, then in the store build the
    /// subscription, and otherwise the trial state.
    /// </summary>
    public static bool Pro
    {
        get
        {
            if (Geforceerd.HasValue) return Geforceerd.Value;

            var s = Licentie.StandLokaal();
            if (s == Licentiestand.Betaald) return true;
            // Een abonnement: betaalt het, dan is het Pro.
            if (Distributie.Store) return StoreAbonnement.Actief;
            return s == Licentiestand.Demo;
        }
    }

    /// <summary>Hoe deze versie aan Pro komt, of dat ze gratis is.</summary>
    public static string Soort
    {
        get
        {
            // Same order of checks as Pro, but it ignores Geforceerd, so a forced test run still
            // reports the real kind.
            var s = Licentie.StandLokaal();
            if (s == Licentiestand.Betaald) return "betaald";
            if (Distributie.Store && StoreAbonnement.Actief) return "abonnement";
            if (s == Licentiestand.Demo) return "proef";
            return "gratis";
        }
    }

    // ----- briefpapier ------------------------------------------------

    /// <summary>
    /// Wat de gratis versie van een briefpapierset overhoudt: één overlay, op
    /// alle pagina's, zonder omslagen, wachtwoord, overschrijven,
    /// ondertekenen of sjabloon.
    /// </summary>
    public static BriefpapierSet Beperk(BriefpapierSet s)
    {
        // Pro and null come back unchanged and uncopied; otherwise the caller's set is never
        // modified, because all edits go to the copy.
        if (s == null || Pro) return s;
        var k = s.Kopie();
        Overlay o = null;
        // The first overlay that is not tied to a page range is kept. If every overlay uses a
        // range, none survives and the free set has no sheet.
        foreach (var ol in k.Overlays)
            if (ol.Optie != PaginaOptie.Reeks) { o = ol; break; }
        k.Overlays.Clear();
        if (o != null)
        {
            // The kept sheet is forced onto all pages, so a first-page-only overlay is also spread
            // over every page.
            o.Optie = PaginaOptie.Alle;
            k.Overlays.Add(o);
        }
        k.Omslagen.Clear();
        k.Wachtwoord = false;
        k.Overschrijven = false;
        k.Ondertekenen = false;
        k.Sjabloon = false;
        return k;
    }

    /// <summary>
    /// Een sleutel verhuld. Bestaat hij uit drie of meer delen met streepjes,
    /// dan blijven het eerste en het laatste deel zichtbaar; anders alleen de
    /// laatste vijf tekens.
    /// </summary>
    public static string Verhuld(string s)
    {
        // Null becomes an empty string, so the caller always gets a non-null string back.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        var n = s.Split('-');
        // For example "ABCD-EFGH-IJKL" becomes "ABCD-••••-IJKL"; each middle part keeps its
        // length.
        if (n.Length >= 3)
            return string.Join("-", n.Select((p, i) => i == 0 || i == n.Length - 1 ? p
                                                                                   : new string('•', p.Length)));
        // With fewer than three parts: "ABCDEFGH" becomes "•••ABCDEFGH"[..] i.e. three dots plus
        // "DEFGH". Five characters or fewer are fully masked.
        return s.Length > 5 ? new string('•', s.Length - 5) + s[^5..] : new string('•', s.Length);
    }

    /// <summary>Een verhulde sleutel met een knopje om hem te tonen of weer te verhullen.</summary>
    public static Control SleutelMetTonen(string sleutel, double dekking = 1)
    {
        var tekst = new TextBlock
        {
            Text = Verhuld(sleutel),
            Opacity = dekking,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var knop = new Button
        {
            Name = "sleutelTonen",
            Content = Taal.T("Show"),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0),
            Foreground = Stijl.Link,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The captured flag holds the toggle state for each control separately, so two key rows
        // never share it.
        var zichtbaar = false;
        knop.Click += (_, _) =>
        {
            zichtbaar = !zichtbaar;
            // The clear key is only put into the text while it is shown; hiding masks it again.
            tekst.Text = zichtbaar ? sleutel : Verhuld(sleutel);
            knop.Content = zichtbaar ? Taal.T("Hide") : Taal.T("Show");
        };
        var rij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        rij.Children.Add(tekst);
        rij.Children.Add(knop);
        return rij;
    }

    /// <summary>
    /// Het Pro-kenmerk: een knopje dat alleen zonder Pro te zien is en bij een
    /// klik uitlegt wat Pro erbij doet.
    /// </summary>
    public static Control ProKenmerk(string watWerktPas)
    {
        // Visibility is set once, at creation. If Pro changes later, an existing badge keeps its
        // state until it is rebuilt.
        var knop = new Button
        {
            Content = new TextBlock
            {
                Text = Taal.T("Pro"),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Stijl.Actief,
            },
            Background = Stijl.ActiefBg,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 3),
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = !Pro,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        ToolTip.SetTip(knop, Taal.T("Only works in Pro. Click for details."));
        knop.Click += async (_, _) =>
        {
            // Without a hosting Window (for example when the badge is not yet in a visual tree), a
            // click does nothing.
            var venster = TopLevel.GetTopLevel(knop) as Window;
            if (venster != null) await VraagPro(venster, watWerktPas);
        };
        return knop;
    }

    /// <summary>Legt een item naast het Pro-kenmerk, bijvoorbeeld een uitklaplijstje of de titel.</summary>
    public static Control KopMetPro(Control kop, string watWerktPas)
    {
        var rij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        kop.VerticalAlignment = VerticalAlignment.Center;
        rij.Children.Add(kop);
        rij.Children.Add(ProKenmerk(watWerktPas));
        return rij;
    }
    
    /// <summary>
    /// Een balk voor iets dat de gratis versie niet kan: het Pro-kenmerk met
    /// een regel uitleg ernaast. Alleen zichtbaar zonder Pro.
    /// </summary>
    public static Control ProBalk(string waarvoor, string uitleg)
    {
        var kop = new DockPanel();
        var kenmerk = ProKenmerk(waarvoor);
        kenmerk.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(kenmerk, Dock.Left);
        kop.Children.Add(kenmerk);
        kop.Children.Add(new TextBlock { Text = uitleg, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 });

        return new Border
        {
            Child = kop,
            Background = Stijl.ActiefBg,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 8, 0, 8),
            IsVisible = !Pro,
        };
    }

    /// <summary>
    /// Of deze briefpapierset meetelt. De gratis versie kent er maar één: de
    /// bovenste uit de lijst.
    /// </summary>
    public static bool SetTelt(BriefpapierSet s, List<BriefpapierSet> alle)
    {
        // An empty list or a null set counts, so there is nothing to block before any set exists.
        if (Pro || s == null || alle.Count == 0) return true;
        // The comparison is by name, so any set that shares its name with the top set also counts.
        return alle[0].Naam == s.Naam;
    }

    /// <summary>
    /// Of er nog een briefpapierset bij mag: in de gratis versie alleen zolang
    /// er niets dan de eigen voorbeelden in de lijst staan.
    /// </summary>
    public static bool NogEenSet(List<BriefpapierSet> alle) =>
        Pro || alle.TrueForAll(s => Demoset.IsVoorbeeldSet(s.Naam));

    /// <summary>
    /// Maakt de plek leeg. Ruimt alleen de eigen voorbeelden weg, niets
    /// anders, want een set die je hebt gemaakt of ingevoerd staat voor wat
    /// het is. Of er iets is weggegaan.
    /// </summary>
    public static bool MaakPlaats(List<BriefpapierSet> alle) =>
        !Pro && alle.RemoveAll(s => Demoset.IsVoorbeeldSet(s.Naam)) > 0;

    // ----- handtekeningen ---------------------------------------------

    /// <summary>Wat de gratis versie van een handtekeningset overhoudt: alleen de eerste plek.</summary>
    public static HandtekeningSet Beperk(HandtekeningSet s)
    {
        // Trailing placements are removed from a copy; the first placement, and the original set,
        // stay intact.
        if (s == null || Pro || s.Plaatsingen.Count <= 1) return s;
        var k = s.Kopie();
        while (k.Plaatsingen.Count > 1)
            k.Plaatsingen.RemoveAt(k.Plaatsingen.Count - 1);
        return k;
    }

    /// <summary>
    /// Of deze handtekeningset meetelt. De gratis versie kent er maar één: de
    /// bovenste uit de lijst.
    /// </summary>
    public static bool HtkSetTelt(HandtekeningSet s, List<HandtekeningSet> alle)
    {
        if (Pro || s == null || alle.Count == 0) return true;
        return alle[0].Naam == s.Naam;
    }

    /// <summary>
    /// Of er nog een handtekeningset bij mag: in de gratis versie alleen zolang
    /// er niets dan de eigen voorbeelden in de lijst staan.
    /// </summary>
    public static bool NogEenHtkSet(List<HandtekeningSet> alle) =>
        Pro || alle.TrueForAll(s => Demoset.IsVoorbeeldHandtekeningSet(s.Naam));

    /// <summary>
    /// Maakt de plek leeg. Ruimt alleen de eigen voorbeelden weg, niets
    /// anders, want een set die je hebt ingevoerd staat voor wat het is. Of
    /// er iets is weggegaan.
    /// </summary>
    public static bool MaakPlaatsHtk(List<HandtekeningSet> alle) =>
        !Pro && alle.RemoveAll(s => Demoset.IsVoorbeeldHandtekeningSet(s.Naam)) > 0;

    /// <summary>
    /// De ene handtekening die de gratis versie zet: de eerste plek van de
    /// eerste set. Leeg als daar niets staat.
    /// </summary>
    public static string GratisHandtekening(HandtekeningOpslag o)
    {
        // An empty string means "no fixed signature", and HandtekeningTelt then lets every
        // signature through.
        if (o == null || o.Sets.Count == 0) return "";
        var p = o.Sets[0].Plaatsingen;
        return p.Count == 0 ? "" : p[0].Bestand ?? "";
    }

    /// <summary>
    /// Of deze handtekening geplaatst mag worden. De gratis versie plaatst
    /// alleen de ene (zie <see cref="GratisHandtekening"/>); staat die er niet,
    /// dan telt elke.
    /// </summary>
    public static bool HandtekeningTelt(string bestand, HandtekeningOpslag o) =>
        Pro || GratisHandtekening(o) is var h
             && (h.Length == 0 || string.Equals(bestand, h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Of er nog een handtekening bij mag. In de gratis versie mag dat zolang
    /// de bieb niets dan Hello World bevat; anders volgt de vraag om Pro.
    /// </summary>
    public static async Task<bool> MagHandtekeningErbij(Window venster)
    {
        if (Pro) return true;

        // Alleen Hello World in de bieb: dan is de ene er nog niet.
        if (!Handtekeningbieb.Alles().Exists(n => n != "HelloWorld.png")) return true;

        return await VraagPro(venster, Taal.T("A second signature"));
    }

    /// <summary>
    /// Vervangt Hello World door de eerste eigen handtekening, zodra die er
    /// is, in de handtekeningsets, de tekstregels en de tags, en ruimt Hello
    /// World daarna op.
    /// </summary>
    public static void NaNieuweHandtekening(string bestand, HandtekeningOpslag o)
    {
        const string hw = "HelloWorld.png";
        // Stops in Pro, on an empty name, or when the example itself is added, so the example
        // never replaces itself.
        if (Pro || string.IsNullOrEmpty(bestand) || bestand == hw) return;
        // Once the example file is gone, the swap has already happened. This makes the call a
        // no-op after the first run.
        if (!Handtekeningbieb.Bestaat(hw)) return;

        // With no store passed in, it is read from disk here; either way the result is saved
        // below.
        o ??= HandtekeningOpslag.Lees();
        foreach (var set in o.Sets)
            foreach (var p in set.Plaatsingen)
                if (p.Bestand == hw) p.Bestand = bestand;
        foreach (var r in o.Regels)
            if (r.Bestand == hw) r.Bestand = bestand;
        foreach (var t in o.Tags)
            if (t.Bestand == hw) t.Bestand = bestand;
        // The references are saved before the example file is deleted, so no saved entry points at
        // a file that is missing.
        o.Bewaar();

        Handtekeningbieb.Verwijderen(hw);
        // Vergeet is called after the file is removed, so no cached image of the deleted example
        // remains in use.
        Handtekeningbeeld.Vergeet();
        Logboek.Info("handtekening.voorbeeld.vervangen");
    }

    /// <summary>
    /// Het vraag-bericht voor wie iets probeert dat de gratis versie niet kan:
    /// uitleggen wat Pro erbij doet, en doorverwijzen naar het licentievenster.
    /// Geeft terug of het daarna Pro is.
    /// </summary>
    public static async Task<bool> VraagPro(Window venster, string wat)
    {
        if (Pro) return true;

        // Both versions of the text explain the route to Pro, so the store build and the licence
        // build show different text.
        var druk = Distributie.Store
            ? Taal.T("Pro is an annual subscription; you can subscribe in the next window.") + " "
              + Taal.T("Already have a Evriza license? You can enter it there.")
            : Taal.T("With a license, or during the 14-day trial, everything works.");
        await Melding.Toon(venster, Taal.F("{0} is Pro", wat),
            Taal.F("{0} is part of Evriza Drag & Drop Pro. The free version works with one letterhead set with one sheet on all pages, places one fixed signature, and saves.\n\n{1}",
                   wat, druk));

        await LicentieVenster.ControleerEnToon(venster, true);
        // Pro is checked again after the licence window, so a licence entered there counts at
        // once.
        return Pro;
    }
}
