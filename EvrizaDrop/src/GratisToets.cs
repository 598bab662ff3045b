/*
 * Runs a self-test that checks the free version does no more than allowed, entirely inside a fresh
 * temporary profile. It sets up letterhead sets, signature sets and a test document, then
 * processes the document once with Pro forced on and once with it forced off, and counts sheets,
 * cover pages, signatures, encryption and leftover tag code. It also checks the Functies rules, a
 * PDF password round trip and the saving of a setting. Toets prints each result and counts
 * failures, and Klaar turns that count into exit code 0 or 1.
 */
using TalbeNia;
using System;
using System.Collections.Generic;
using System.IO;

namespace Evriza.Drop;

/// <summary>
/// Een zelftoets: verwerkt een proefdocument als Pro en als gratis versie,
/// in een tijdelijk profiel, en kijkt of de gratis versie niet meer doet dan
/// ze mag.
/// </summary>
public static class GratisToets
{
    /// <summary>
    /// Shared by Toets, Draai and Klaar, so Draai resets it to zero before anything is counted.
    /// </summary>
    static int _fout;

    static void Toets(bool ok, string wat)
    {
        Console.WriteLine((ok ? "  goed  " : "  FOUT  ") + wat);
        if (!ok) _fout++;
    }

    public static int Draai()
    {
        _fout = 0;
        // Guid "N" gives 32 hex digits without dashes. The first 8 make the folder name unique per
        // run.
        var map = Path.Combine(Path.GetTempPath(), "evriza-gratis-toets-"
                               + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(map);
        // Het profiel in de eigen map, zodat de toets het echte profiel niet aanraakt.
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(map, "profiel"));
        Console.WriteLine("gratis-toets in " + map);
        try
        {
            // Functies.Pro returns Geforceerd before it looks at any license, so this forces the
            // first processing run into Pro.
            Functies.Geforceerd = true;
            var instellingen = Instellingen.Lees();
            var briefpapier = Demoset.MaakBriefpapier();
            if (briefpapier == null)
            {
                Console.WriteLine("  FOUT  de voorbeeldset kon niet gemaakt worden");
                return 1;
            }
            // SetTelt compares names with the top entry, so the two sets need different names for
            // the top-only checks below to mean anything.
            briefpapier.Naam = "Rijk";
            var nogEen = new BriefpapierSet { Naam = "Tweede" };
            // The second set reuses the first overlay file, so it differs from the first set only
            // in name and position in the list.
            nogEen.Overlays.Add(new Overlay
            {
                Bestand = briefpapier.Overlays[0].Bestand,
                Optie = PaginaOptie.Alle,
            });
            var briefpapieren = new List<BriefpapierSet> { briefpapier, nogEen };
            SetOpslag.Bewaar(briefpapieren);

            var handtekeningen = HandtekeningOpslag.Lees();
            var brief = Proefdocument.ZetKlaar(map, handtekeningen, instellingen);
            Toets(brief.Length > 0 && File.Exists(brief),
                  "proefdocument met tekenregel en tags klaargezet");

            // Read again from the profile so the checks see what is stored after ZetKlaar, not the
            // object read before it.
            handtekeningen = HandtekeningOpslag.Lees();
            var voorbeeld = handtekeningen.Sets.Count > 0 ? handtekeningen.Sets[0] : null;
            Toets(voorbeeld != null && voorbeeld.Plaatsingen.Count >= 2, "handtekeningset met twee plekken");
            var eigenSet = new HandtekeningSet { Naam = "Tweede handtekeningset" };
            // This adds the same Plaatsing instance, not a copy, so both sets point at one place
            // object.
            if (voorbeeld != null) eigenSet.Plaatsingen.Add(voorbeeld.Plaatsingen[0]);
            handtekeningen.Sets.Add(eigenSet);
            handtekeningen.Bewaar();
            // Without a document there is nothing to process, but Klaar still runs to clean up and
            // report.
            if (!File.Exists(brief)) return Klaar(map);

            // The Pro run expects at least 2 sheets, at least 1 cover page, and at least 3
            // signatures from set, text line and tags together.
            var pro = Verwerk(brief, briefpapier, voorbeeld, handtekeningen, instellingen, Path.Combine(map, "pro"));
            Toets(pro.Gelukt, "Pro: verwerkt");
            Toets(pro.Bladen >= 2, "Pro: meer dan één blad (" + pro.Bladen + ")");
            Toets(pro.OmslagPaginas >= 1, "Pro: voor- en achterblad (" + pro.OmslagPaginas + " pagina's)");
            Toets(pro.Handtekeningen >= 3, "Pro: set, tekenregel en tags (" + pro.Handtekeningen + " handtekeningen)");
            Toets(!BevatTagcode(pro.Doel), "Pro: tagcode uit de tekst gehaald");

            Functies.Geforceerd = false;
            // The password is switched on for the free run, so the check at 419 shows it does not
            // reach the output; Functies.Beperk clears Wachtwoord in its copy.
            briefpapier.Wachtwoord = true;
            var gratis = Verwerk(brief, briefpapier, voorbeeld, handtekeningen, instellingen, Path.Combine(map, "gratis"));
            Toets(gratis.Gelukt, "gratis: verwerkt");
            Toets(gratis.Bladen == 1, "gratis: één blad (" + gratis.Bladen + ")");
            Toets(gratis.OmslagPaginas == 0, "gratis: geen voor- of achterblad (" + gratis.OmslagPaginas + ")");
            Toets(gratis.Handtekeningen == 1, "gratis: één handtekening (" + gratis.Handtekeningen + ")");
            Toets(!gratis.Versleuteld, "gratis: geen wachtwoord (en HoofdVenster.Verwerk meldt dat)");
            Toets(!BevatTagcode(gratis.Doel), "gratis: tagcode toch uit de tekst gehaald");
            Toets(Functies.SetTelt(briefpapier, briefpapieren) && !Functies.SetTelt(nogEen, briefpapieren),
                  "gratis: alleen de bovenste briefpapierset telt");
            Toets(!Functies.NogEenSet(briefpapieren), "gratis: geen tweede briefpapierset erbij");
            Toets(Functies.HtkSetTelt(voorbeeld, handtekeningen.Sets) && !Functies.HtkSetTelt(eigenSet, handtekeningen.Sets),
                  "gratis: alleen de bovenste handtekeningset telt");
            Toets(!Functies.NogEenHtkSet(handtekeningen.Sets), "gratis: geen tweede handtekeningset erbij");
            Toets(Functies.GratisHandtekening(handtekeningen) == voorbeeld.Plaatsingen[0].Bestand,
                  "gratis: de ene handtekening is die van de bovenste plek");
            // In free mode both Mail and Printen are expected to map to Map, the save destination.
            Toets(HoofdVenster.DockDoel(Bestemming.Mail) == Bestemming.Map
                  && HoofdVenster.DockDoel(Bestemming.Printen) == Bestemming.Map,
                  "gratis: Dock en afdrukmenu gaan naar Opslaan");

            // Switched back to Pro so the following checks compare the same calls against the free
            // results above.
            Functies.Geforceerd = true;
            Toets(HoofdVenster.DockDoel(Bestemming.Mail) == Bestemming.Mail, "Pro: Dock volgt de gekozen bestemming");
            Toets(Functies.SetTelt(nogEen, briefpapieren) && Functies.NogEenSet(briefpapieren), "Pro: alle sets tellen");

            var versleuteld = Path.Combine(map, "wachtwoord.pdf");
            var pdf = new PDFLibrary();
            // Each call returns 1 on success, and && stops at the first step that fails.
            Toets(pdf.LoadFromFile(brief, "") == 1
                  && pdf.Encrypt("geheim", "geheim", 4, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1)) == 1
                  && pdf.SaveToFile(versleuteld) == 1,
                  "AES-256: wachtwoord zetten zonder RC4");
            var open = new PDFLibrary();
            Toets(open.LoadFromFile(versleuteld, "geheim") == 1 && open.PageCount() > 0,
                  "AES-256: met het wachtwoord weer te openen");
            var verkeerd = new PDFLibrary();
            // A wrong password must fail to load and also leave error code 404.
            Toets(verkeerd.LoadFromFile(versleuteld, "fout") != 1 && verkeerd.LastErrorCode() == 404,
                  "AES-256: een verkeerd wachtwoord wordt geweigerd");

            instellingen = Instellingen.Lees();
            instellingen.LaatsteStand = "pro";
            instellingen.Bewaar();
            Toets(Instellingen.Lees().LaatsteStand == "pro", "laatste stand blijft bewaard");
        }
        catch (Exception e)
        {
            // Any exception counts as one failure and then falls through to Klaar, like a normal
            // end.
            Console.WriteLine("  FOUT  onverwacht: " + e.GetType().Name + ": " + e.Message);
            _fout++;
        }
        return Klaar(map);
    }

    static int Klaar(string map)
    {
        // Null hands Pro back to the license check, so the forced state does not outlive the test.
        Functies.Geforceerd = null;
        // Errors while deleting are ignored, so cleanup never changes the exit code.
        try { Directory.Delete(map, true); } catch (Exception) { }
        Console.WriteLine(_fout == 0 ? "gratis-toets: alles goed" : "gratis-toets: " + _fout + " FOUT");
        return _fout == 0 ? 0 : 1;
    }

    /// <summary>Verwerkt een kopie van het proefdocument in een eigen map.</summary>
    static Uitkomst Verwerk(string brief, BriefpapierSet bp, HandtekeningSet set, HandtekeningOpslag opslag,
                            Instellingen instellingen, string doelmap)
    {
        // Each run works on its own copy in its own folder, so the Pro output cannot feed into the
        // free run; Copy overwrites any earlier file.
        Directory.CreateDirectory(doelmap);
        var kopie = Path.Combine(doelmap, "brief.pdf");
        File.Copy(brief, kopie, true);
        HoofdVenster.BereidVoor(bp, set, opslag, instellingen,
                                out var bpKlaar, out var setKlaar, out var opslagKlaar);
        return HoofdVenster.VerwerkEen(kopie, bpKlaar, Bestemming.Map, setKlaar, opslagKlaar,
                                       null, null, doelmap);
    }

    /// <summary>
    /// Of het document nog tagcode bevat. Een document dat er niet is of niet
    /// te lezen valt, telt ook als zodanig.
    /// </summary>
    static bool BevatTagcode(string pad)
    {
        // A missing or unreadable result counts as still holding tag code, so a failed run also
        // fails the tag-removal check.
        if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return true;
        var pdf = new PDFLibrary();
        if (pdf.LoadFromFile(pad, "") != 1) return true;
        // Pages and text blocks both count from 1 here. A block handle of 0 means nothing was
        // extracted, and finally releases every handle that was obtained.
        for (var pagina = 1; pagina <= pdf.PageCount(); pagina++)
        {
            pdf.SelectPage(pagina);
            var blokken = pdf.ExtractPageTextBlocks(0);
            if (blokken == 0) continue;
            try
            {
                var aantal = pdf.GetTextBlockCount(blokken);
                for (var i = 1; i <= aantal; i++)
                    if ((pdf.GetTextBlockText(blokken, i) ?? "").Contains(">#>")) return true;
            }
            finally
            {
                pdf.ReleaseTextBlocks(blokken);
            }
        }
        return false;
    }
}
