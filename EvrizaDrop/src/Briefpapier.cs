/*
 * Applies a letterhead set to a PDF and saves the result. The source is loaded into one PDFLibrary
 * instance, and SendReady may first swap in another set and a password. The code checks that every
 * cover and overlay still exists in the library, draws each active overlay's first page onto the
 * pages its mask selects, applies stamps, runs SendReady cleanup, adds cover pages, encrypts if a
 * password applies, and saves. Loading a file makes that file the library's selected document, so
 * Leg and its helpers reselect the source document id after each such step. Every handled failure
 * fills and returns the same Uitkomst through Mislukt rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TalbeNia;

namespace Evriza.Drop
{
    // Briefpapier onderleggen: elke overlay komt op de pagina's uit zijn masker.
    // Aan (Achtergrond) = het briefpapier ligt _onder_ de inhoud van de pagina.
    // Aan (WitVlakWeg) dan wordt de paginadekking eerst geanalyseerd, één keer per pagina.
    public static class Briefpapier
    {
        /// <summary>
        /// SendReady can reassign set to s.Kopie() of a same-named entry in sets. Every step after
        /// that works on the reassigned set.
        /// </summary>
        public static Uitkomst Leg(string bron, BriefpapierSet set, string doel,
                                   HandtekeningSet handtekeningen, HandtekeningOpslag opslag,
                                   Adresopslag adressen, List<BriefpapierSet> sets)
        {
            // Created before the try, so the catch can still return it with Bron and Doel filled
            // in.
            var uit = new Uitkomst { Bron = bron, Doel = doel };
            try
            {
                if (set == null) return Mislukt(uit, Taal.T("no set selected"), "instelling");
                var lib = new PDFLibrary();
                // LoadFromFile reports success as 1. Error code 409 gets its own message about the
                // old password method, and any other failure gets the generic one.
                if (lib.LoadFromFile(bron, "") != 1)
                    return Mislukt(uit, lib.LastErrorCode() == 409
                        ? Taal.T("this PDF is protected with an older password method; save it again without a password (or with current protection) and try again")
                        : Taal.T("the file cannot be read"), "laden");
                // The source document's id is kept here because loading an overlay or cover file
                // makes that file the selected document.
                int doc = lib.SelectedDocument();
                int paginas = lib.PageCount();
                uit.Paginas = paginas;
                if (paginas < 1) return Mislukt(uit, Taal.T("the file has no pages"), "laden");

                // SendReady eerst: het kan een andere set en een wachtwoord voor
                // dit document kiezen.
                if (adressen != null && SendReady.Mag())
                {
                    // SendReady is only read when an address store is passed and Mag() allows it.
                    // When nothing is found, uit.SendReady becomes null, which later skips Ruimop.
                    uit.SendReady = SendReady.Lees(lib);
                    if (uit.SendReady.IetsGevonden)
                    {
                        string set2 = SendReady.KiesSet(uit.SendReady, adressen);
                        // Matching on the name ignores case and stops at the first hit. An empty
                        // name or no match leaves the set unchanged.
                        if (set2.Length > 0 && sets != null)
                            foreach (BriefpapierSet s in sets)
                                if (string.Equals(s.Naam, set2, StringComparison.OrdinalIgnoreCase))
                                    { set = s.Kopie(); break; }
                        string gekozenWachtwoord = SendReady.KiesWachtwoord(uit.SendReady, adressen);
                        // A password chosen here takes precedence over set.HaalWachtwoord() at the
                        // encryption step.
                        if (gekozenWachtwoord.Length > 0) uit.SendReadyWachtwoord = gekozenWachtwoord;
                    }
                    else uit.SendReady = null;
                }

                // omslagen eerst controleren
                foreach (Omslag o in set.Omslagen)
                    if (!Bibliotheek.Bestaat(o.Bestand))
                        return Mislukt(uit, o.Achterin ? Taal.F("back page '{0}' is no longer in the library", o.Bestand)
                                                      : Taal.F("cover page '{0}' is no longer in the library", o.Bestand), "briefpapier");

                // Shared by all overlays, so a page that several overlays cover is analysed only
                // the first time.
                var wegGemaakt = new HashSet<int>(); // per pagina één keer analyseren

                foreach (Overlay ov in set.Overlays)
                {
                    // Overlays set to Geen are skipped before the library check, so a missing file
                    // for a disabled overlay does not fail the run.
                    if (ov.Optie == PaginaOptie.Geen) continue;
                    if (!Bibliotheek.Bestaat(ov.Bestand))
                        return Mislukt(uit, Taal.F("letterhead '{0}' is no longer in the library", ov.Bestand), "briefpapier");

                    // The loop reads entries 1 through paginas, one per page number, so the mask
                    // needs paginas + 1 entries.
                    bool[] masker = BriefpapierSet.Masker(ov, paginas);
                    var paginaNummers = new List<int>();
                    for (int n = 1; n <= paginas; n++) if (masker[n]) paginaNummers.Add(n);
                    if (paginaNummers.Count == 0) continue;
                    LegOver(lib, doc, Bibliotheek.VolledigPad(ov.Bestand), paginaNummers, set.Achtergrond, set.WitVlakWeg, wegGemaakt);
                    // Counts overlays applied, not pages drawn on.
                    uit.Bladen++;
                    Logboek.Detail("briefpapier.blad", "bestand", ov.Bestand, "optie", ov.Optie,
                        "paginas", string.Join(",", paginaNummers), "achtergrond", set.Achtergrond);
                }

                // stempels (datum, handtekening) na het briefpapier
                lib.SelectDocument(doc);
                // Stamping runs when either argument is given. A non-null stempelFout stops the
                // run before covers, encryption and saving.
                if (handtekeningen != null || opslag != null)
                {
                    string stempelFout;
                    uit.Handtekeningen = Stempelen.PasAllesToe(lib, handtekeningen, opslag, out stempelFout);
                    if (stempelFout != null) return Mislukt(uit, stempelFout, "handtekening");
                    lib.SelectDocument(doc);
                }

                // Runs before covers are added, while the document still holds only its own pages.
                if (uit.SendReady != null) { lib.SelectDocument(doc); SendReady.Ruimop(lib, uit.SendReady); }

                // Covers come after overlays and stamps, so cover pages receive neither.
                uit.OmslagPaginas += VoegOmslagenToe(lib, doc, set);
                lib.SelectDocument(doc);

                string wachtwoord = uit.SendReadyWachtwoord.Length > 0 ? uit.SendReadyWachtwoord : set.HaalWachtwoord();
                if (!string.IsNullOrEmpty(wachtwoord))
                {
                    // The encoded permissions, with all eight arguments set to 1, go to Encrypt,
                    // which gets the same string as both of its passwords.
                    int rechten = lib.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1);
                    if (lib.Encrypt(wachtwoord, wachtwoord, 4, rechten) != 1)
                        return Mislukt(uit, Taal.T("the password could not be applied to the document"), "wachtwoord");
                    uit.Versleuteld = true;
                }

                // nooit rechtstreeks over het origineel schrijven; zelfde
                // bestand → eerst naar een tijdelijke naam, dan vervangen.
                bool zelfde = ZelfdeBestand(doel, bron);
                // A different target is written directly. A target equal to the source is written
                // to a temporary first: the working folder in the sandbox, otherwise the source
                // path plus a suffix in the same folder.
                string tijdelijk = !zelfde ? doel
                    : (Distributie.Sandbox ? Werkmap.Tijdelijk(".pdf") : bron + ".evriza-tijdelijk");

                // On a failed save, only a temporary path is deleted; a direct target is left
                // alone.
                if (lib.SaveToFile(tijdelijk) != 1)
                {
                    if (zelfde) Weg(tijdelijk);
                    return Mislukt(uit, Taal.T("the result cannot be saved"), "schrijven");
                }
                if (zelfde)
                {
                    try
                    {
                        if (Distributie.Sandbox)
                        {
                            // in de sandbox het origineel zelf overschrijven in plaats van verplaatsen
                            byte[] inhoud = File.ReadAllBytes(tijdelijk);
                            // FileMode.Truncate opens the existing source and empties it, so the
                            // bytes are rewritten into the same file rather than replacing it.
                            using (var stroom = new FileStream(bron, FileMode.Truncate, FileAccess.Write))
                                stroom.Write(inhoud, 0, inhoud.Length);
                            Weg(tijdelijk);
                        }
                        else File.Move(tijdelijk, bron, true);
                        uit.Overschreven = true;
                    }
                    catch (Exception e)
                    {
                        // Outside the sandbox, the temporary next to the source is deleted. In the
                        // sandbox, it stays in the working folder.
                        if (!Distributie.Sandbox) Weg(tijdelijk);
                        return Mislukt(uit, Taal.F("the original cannot be replaced: {0}", e.Message), "schrijven");
                    }
                }

                uit.Gelukt = true;
                return uit;
            }
            catch (Exception e)
            {
                // Exceptions not handled above are logged and returned with the category
                // "onverwacht".
                Logboek.Uitzondering("briefpapier.onverwacht", e);
                return Mislukt(uit, e.Message, "onverwacht");
            }
        }

        // ── overlays onderleggen ────────────────────────────────────────

        static void LegOver(PDFLibrary doel, int doelDoc, string overlayPad, List<int> paginaNummers,
                            bool achtergrond, bool witVlakWeg, HashSet<int> wegGemaakt)
        {
            // If the overlay cannot be loaded, nothing is drawn and the method returns silently.
            if (doel.LoadFromFile(overlayPad, "") != 1) return;
            // Keeps only page 1 of the freshly loaded overlay document.
            if (doel.PageCount() > 1) doel.ExtractPageRanges("1");   // alleen de eerste pagina
            int ovDoc = doel.SelectedDocument();
            doel.SelectDocument(doelDoc);
            // The overlay page is appended to the end of the target, so the last page number at
            // this point is the overlay page that gets captured. A capture of 0 means failure.
            doel.MergeDocument(ovDoc);                            // overlay achteraan toevoegen
            int capture = doel.CapturePage(doel.PageCount());
            if (capture == 0) return;

            foreach (int dp in paginaNummers)
            {
                doel.SelectPage(dp);
                doel.NormalizePage(3);

                // de dekking van deze pagina één keer analyseren (wegGemaakt)
                if (achtergrond && witVlakWeg && wegGemaakt.Add(dp))
                {
                    // Both flags must be set before Add runs. Add returns false for a page already
                    // analysed, so analysis happens once per page, and any exception from it is
                    // swallowed so drawing still proceeds.
                    try { doel.AnalyzePageCoverage(true); } catch { }
                }

                // The captured page is stretched over the full target page from the origin,
                // whatever its own size.
                double bwd = doel.PageWidth(), bhd = doel.PageHeight();
                int stream = doel.ContentStreamCount();
                // A page that already has content streams gets a new one. A page without any draws
                // into stream 0.
                if (stream != 0) stream = doel.NewContentStream();
                doel.SelectContentStream(stream);
                doel.SetOrigin(1);
                doel.SetMeasurementUnits(0);
                doel.DrawCapturedPage(capture, 0, 0, bwd, bhd);
                if (achtergrond)
                {
                    // For the background, the new stream moves to position 1 so it is drawn before
                    // the existing content. A stream of 1 is already first, and 0 means there is
                    // nothing to reorder.
                    if (stream > 1) doel.MoveContentStream(stream, 1);
                }
                // op de voorgrond blijft de nieuwe stream bovenop
            }
        }

        // ── omslagen ────────────────────────────────────────────────────

        // Achterin → achteraan; de overige vooraan, van achter naar voor
        static int VoegOmslagenToe(PDFLibrary doel, int doelDoc, BriefpapierSet set)
        {
            // Back covers are appended in list order. Front covers are handled in reverse, each
            // pushed to page 1, so front covers A, B end up as A, B at the start: B goes first,
            // then A lands before it.
            int toegevoegd = 0;
            foreach (Omslag o in set.Omslagen)
                if (o.Achterin) toegevoegd += VoegOmslagToe(doel, doelDoc, o, false);
            for (int n = set.Omslagen.Count - 1; n >= 0; n--)
                if (!set.Omslagen[n].Achterin) toegevoegd += VoegOmslagToe(doel, doelDoc, set.Omslagen[n], true);
            return toegevoegd;
        }

        // merge achteraan, en bij Vooraan met MovePage van-achter-naar-voor:
        // zo blijft de volgorde van de cover-PDF zelf behouden.
        static int VoegOmslagToe(PDFLibrary doel, int doelDoc, Omslag o, bool vooraan)
        {
            // Re-checked here because it returns 0 instead of failing. Leg has already rejected
            // missing covers.
            if (!Bibliotheek.Bestaat(o.Bestand)) return 0;
            if (doel.LoadFromFile(Bibliotheek.VolledigPad(o.Bestand), "") != 1) return 0;
            int ovDoc = doel.SelectedDocument();
            doel.SelectDocument(doelDoc);
            int voor = doel.PageCount();
            // Copies at most pages 1 to 999. The real number added is taken from the page count
            // difference, and the loaded cover document is removed afterwards.
            doel.CopyPageRanges(ovDoc, "1-999");
            int toegevoegd = doel.PageCount() - voor;
            doel.RemoveDocument(ovDoc);
            if (toegevoegd <= 0) return 0;
            if (vooraan)
            {
                // The page count does not change while moving, so voor + toegevoegd is always the
                // last page. With covers c1, c2 after pages d1..dN, moving c2 and then c1 to the
                // front gives c1 c2 d1..dN.
                for (int n = 0; n < toegevoegd; n++) { doel.SelectPage(voor + toegevoegd); doel.MovePage(1); }
            }
            return toegevoegd;
        }

        // ── onderdelen ──────────────────────────────────────────────────

        static bool ZelfdeBestand(string a, string b)
        {
            // Compares full paths ignoring case. Paths that cannot be resolved count as different
            // files.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        static void Weg(string pad)
        {
            // Best-effort delete; any error is ignored.
            try { if (File.Exists(pad)) File.Delete(pad); } catch (Exception) { }
        }

        /// <summary>
        /// Returns the same object so callers can return it in one statement.
        /// </summary>
        static Uitkomst Mislukt(Uitkomst u, string reden, string soort)
        {
            u.Gelukt = false;
            u.Fout = reden;
            u.FoutSoort = soort;
            return u;
        }

        // ── doelnaam ────────────────────────────────────────────────────

        internal static string VeiligeNaam(string n)
        {
            // Control characters and the listed path characters become '-'. Surrounding spaces and
            // dots are then trimmed, for example "A/B." becomes "A-B". An empty result falls back
            // to "briefpapier".
            var sb = new System.Text.StringBuilder();
            foreach (char c in n ?? "")
                sb.Append(c < ' ' || c == '/' || c == '\\' || c == ':' || c == '|' || c == '*'
                          || c == '?' || c == '"' || c == '<' || c == '>' ? '-' : c);
            string s = sb.ToString().Trim().Trim('.');
            return s.Length > 0 ? s : "briefpapier";
        }

        public static string BedenkDoel(string bron, BriefpapierSet set) { return BedenkDoel(bron, set, null); }

        // Overschrijven → de bron zelf; anders "stam - setnaam.pdf" in de submap
        // of naast de bron, met een volgnummer als die naam al bestaat.
        public static string BedenkDoel(string bron, BriefpapierSet set, string submap)
        {
            // With Overschrijven, the source path is returned and Leg then takes its same-file
            // route.
            if (set != null && set.Overschrijven) return bron;
            // A given submap replaces the source folder. A source without a directory part falls
            // back to ".".
            string dir = string.IsNullOrEmpty(submap) ? (Path.GetDirectoryName(bron) ?? ".") : submap;
            string stam = Path.GetFileNameWithoutExtension(bron);
            string naam = VeiligeNaam(set == null ? "" : set.Naam);
            string pad = Path.Combine(dir, stam + " - " + naam + ".pdf");
            // For "brief.pdf" and set "Logo": "brief - Logo.pdf", then "brief - Logo (2).pdf",
            // "(3)" and so on, checked only against files existing at this moment.
            for (int n = 2; File.Exists(pad); n++)
                pad = Path.Combine(dir, stam + " - " + naam + " (" + n + ").pdf");
            return pad;
        }
    }
}
