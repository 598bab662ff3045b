using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using TalbeNia;
using SkiaSharp;

namespace Evriza.Drop
{
    // De voorbeeldset
    //
    // Iemand die Evriza Drag & Drop net geïnstalleerd heeft, heeft nog geen briefpapierset,
    // en zonder briefpapierset doet elke slepende PDF niets.
    //
    // Daarom bieden we aan om een voorbeeldset te maken: uw eigen PDF slepen en meteen zien
    // wat het doet. Het briefpapier van die voorbeeldset draagt het merk van een verzonnen
    // bedrijf, Meridiaan.
    //
    // De bladen tekent het programma zelf met onze eigen PDF-bibliotheek in de sjabloonmap.
    // Lukt dat niet, dan komt er geen set.
    public static class Demoset
    {
        public static string SetNaam { get { return Taal.T("Demo letterhead"); } }
        public static string HandtekeningSetNaam { get { return Taal.T("Demo signature"); } }

        // -- wat is de voorbeeldset? --------------------------------------
        //    Namen die deze, of een vroegere, versie gebruikte. Op oude namen
        //    letten voorkomt twee sets met dezelfde bladen in de keuzelijst.
        // ------------------------------------------------------------------

        public static bool IsVoorbeeldSet(string setNaam) { return Is(setNaam, SetNaam, "Demo letterhead", "Demo-briefpapier"); }
        public static bool IsVoorbeeldHandtekeningSet(string setNaam) { return Is(setNaam, HandtekeningSetNaam, "Demo signature", "Demo-handtekening"); }

        private static bool Is(string waarde, params string[] namen)
        {
            // The comparison is case-insensitive against the current translated name and the older
            // fixed names. A renamed set in any of these spellings is still recognised.
            return Array.Exists(namen, delegate (string x) { return string.Equals(waarde, x, StringComparison.OrdinalIgnoreCase); });
        }

        public static bool BriefpapierBestaat(List<BriefpapierSet> sets)
        {
            if (sets == null) return false;
            // Only the first match matters. A null list counts as no sample set.
            foreach (var s in sets) if (IsVoorbeeldSet(s.Naam)) return true;
            return false;
        }

        // Zolang er nog geen briefpapierset is, eenmalig aanbieden. Geeft de
        // nieuwe set terug, of null als er niets gemaakt is.
        public static async System.Threading.Tasks.Task<BriefpapierSet> BiedBriefpapierAan(Window ouder, List<BriefpapierSet> sets, Instellingen inst)
        {
            // The offer is made only when the list exists and is completely empty. A null list
            // never gets an offer.
            if (sets == null || sets.Count > 0) return null;
            if (inst != null && inst.DemosetGevraagd) return null;
            // The flag is saved before the question is shown. Declining, closing or a crash all
            // count as "asked", so the offer appears at most once.
            if (inst != null) { inst.DemosetGevraagd = true; inst.Bewaar(); }

            if (!await Melding.Vraag(ouder,
                Taal.T("Set Up a Sample Set?"),
                Taal.F("You don't have a letterhead set yet, and without a set nothing happens when you drag a PDF.\n\nShall I create a sample set “{0}”? You'll get letterhead for the first page and the pages after it, a cover page, terms and conditions at the back and an email template, so you can see right away what it does. You can change or delete it afterwards.", SetNaam)))
                return null;

            var s = MaakBriefpapier();
            if (s == null)
            {
                await Melding.Toon(ouder,
                    Taal.T("That Didn't Work"),
                    Taal.T("The sample set couldn't be created. Create one yourself via “Manage letterhead sets”."));
                return null;
            }

            sets.Add(s);
            SetOpslag.Bewaar(sets);
            // Counted only after the set has been saved.
            Telemetrie.Tel("demo_created", 1);
            return s;
        }

        // Welke versie en taal de bladen in de bibliotheek hebben.
        private static string MerkBestand { get { return Path.Combine(Bibliotheek.Map, "Evriza-demo.versie"); } }

        /// <summary>
        /// The marker combines a version number with the interface language. A language change
        /// therefore also triggers a redraw, because the pages contain translated text.
        /// </summary>
        private static string HuidigMerk { get { return "2|" + Taal.Code; } }

        private static readonly string[] Bladen =
        {
            "Evriza-demo-briefpapier.pdf",
            "Evriza-demo-vervolgpapier.pdf",
            "Evriza-demo-specificatie.pdf",
            "Evriza-demo-voorblad.pdf",
            "Evriza-demo-voorwaarden.pdf"
        };

        // De verse set. Null als de bladen niet gemaakt konden worden.
        public static BriefpapierSet MaakBriefpapier()
        {
            try
            {
                // The pages must exist before the set refers to them. Any exception, including one
                // from saving the template, gives null and adds no set.
                if (!TekenBladen()) return null;

                var s = new BriefpapierSet();
                s.Naam = SetNaam;
                s.Achtergrond = true;
                s.WitVlakWeg = true;
                s.Sjabloon = true;
                ZetBladen(s);
                // The template is stored under the translated set name, the same key the set is
                // given above.
                Sjabloon.Bewaar(SetNaam, DemoSjabloon());
                return s;
            }
            catch (Exception) { return null; }
        }

        private static void ZetBladen(BriefpapierSet s)
        {
            // Clearing first makes this a replacement, so calling it again on an existing set
            // never duplicates entries.
            s.Overlays.Clear();
            s.Omslagen.Clear();
            // Alle drie: briefpapier, het vervolgblad voor pagina twee en verder en de specificatie op de laatste.
            s.Overlays.Add(new Overlay { Bestand = "Evriza-demo-briefpapier.pdf", Optie = PaginaOptie.Eerste });
            s.Overlays.Add(new Overlay { Bestand = "Evriza-demo-vervolgpapier.pdf", Optie = PaginaOptie.VanafTwee });
            s.Overlays.Add(new Overlay { Bestand = "Evriza-demo-specificatie.pdf", Optie = PaginaOptie.Laatste });
            s.Omslagen.Add(new Omslag { Bestand = "Evriza-demo-voorblad.pdf", Achterin = false });
            s.Omslagen.Add(new Omslag { Bestand = "Evriza-demo-voorwaarden.pdf", Achterin = true });
        }

        // Maakt de demoset meteen nieuw als ze van een vorige versie is, zonder te
        // vragen.
        public static bool VerversAlsNodig(List<BriefpapierSet> sets)
        {
            try
            {
                BriefpapierSet s = null;
                if (sets != null)
                    foreach (var x in sets)
                        if (IsVoorbeeldSet(x.Naam)) { s = x; break; }
                if (s == null) return false;

                // Wat er nu zou worden: misschien hoeft er niets meer.
                var merk = "";
                try { if (File.Exists(MerkBestand)) merk = File.ReadAllText(MerkBestand).Trim(); } catch (Exception) { }
                bool aanwezig = true;
                foreach (var b in Bladen) { if (!Bibliotheek.Bestaat(b)) aanwezig = false; }
                // Nothing is redrawn when the marker matches the current version and language and
                // all five pages exist. A missing marker file reads as "" and never matches, so it
                // forces a redraw.
                if (merk == HuidigMerk && aanwezig) return false;

                // The five pages are redrawn before deciding whether the set itself may be reset.
                // They overwrite the same file names, so even a customised set that still points
                // at some of them gets the new drawings.
                if (!TekenBladen()) return false;

                // Heeft iemand de set zelf aangepast (eigen bladen erin gezet), dan laten we die staan.
                // Anders raakt de aanpassing stilletjes kwijt.
                bool vrij = true;
                // The set counts as untouched only when every overlay and every cover is a demo
                // page. The older shared "Demo-briefpapier.pdf" also counts as a demo page here. A
                // single file of the user's own keeps the whole page list as it is.
                foreach (var o in s.Overlays) { if (!IsDemoblad(o.Bestand)) vrij = false; }
                foreach (var o in s.Omslagen) { if (!IsDemoblad(o.Bestand)) vrij = false; }
                bool bijgewerkt = false;
                if (vrij) { ZetBladen(s); bijgewerkt = true; }

                // De oude gedeelde demopagina: verder nergens in gebruik, alleen nog ballast in de map.
                bool elders = false;
                // The old shared page stays if any other set still uses it as an overlay. It also
                // stays if this set uses it and was kept because it was customised.
                foreach (var x in sets) if (x != s || !vrij)
                    foreach (var o in x.Overlays)
                        if (string.Equals(o.Bestand, "Demo-briefpapier.pdf", StringComparison.OrdinalIgnoreCase)) elders = true;
                // The old page is only removed from the library folder. A failed delete is
                // ignored, so it is simply tried again on the next refresh.
                if (!elders) { try { File.Delete(Bibliotheek.VolledigPad("Demo-briefpapier.pdf")); } catch (Exception) { } }

                // True only when this set's page list was rewritten. A page redraw on its own
                // returns false.
                return bijgewerkt;
            }
            catch (Exception) { return false; }
        }

        private static bool IsDemoblad(string bestand)
        {
            if (string.Equals(bestand, "Demo-briefpapier.pdf", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var x in Bladen) if (string.Equals(bestand, x, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static bool TekenBladen()
        {
            Directory.CreateDirectory(Bibliotheek.Map);
            if (!Teken("Evriza-demo-briefpapier.pdf", TekenBriefpapier)) return false;
            if (!Teken("Evriza-demo-vervolgpapier.pdf", TekenVervolgpapier)) return false;
            if (!Teken("Evriza-demo-specificatie.pdf", TekenSpecificatie)) return false;
            if (!Teken("Evriza-demo-voorblad.pdf", TekenVoorblad)) return false;
            if (!Teken("Evriza-demo-voorwaarden.pdf", TekenVoorwaarden)) return false;
            // The marker is written only after all five pages succeeded. If writing it fails, the
            // error is ignored and the pages are simply redrawn on the next check.
            try { File.WriteAllText(MerkBestand, HuidigMerk); } catch (Exception) { }
            return true;
        }

        // --- het schrijven van een blad -------------------------------------

        internal sealed class Pen
        {
            public PDFLibrary D;
            public int Vet, Tekst;
        }

        private static bool Teken(string naam, Action<Pen> maak)
        {
            try
            {
                var pad = Bibliotheek.VolledigPad(naam);

                var d = new PDFLibrary();
                d.SetPageSize("A4");
                // The coordinates below assume these settings. For example, VOET = 782 lies near
                // the bottom of an 842-point-high A4 page, so y counts from the top, in points.
                d.SetOrigin(1);
                d.SetMeasurementUnits(0);

                var p = new Pen();
                p.D = d;
                p.Vet = d.AddTrueTypeFont("Arial-BoldMT", 1);
                p.Tekst = d.AddTrueTypeFont("ArialMT", 1);
                maak(p);

                // Eerst weg wat er al staat.
                try { if (File.Exists(pad)) File.Delete(pad); }
                catch (Exception) { }
                // Success needs both a return value of 1 from SaveToFile and the file actually
                // being present afterwards.
                return d.SaveToFile(pad) == 1 && File.Exists(pad);
            }
            catch (Exception) { return false; }
        }

        internal static void Letter(Pen p, int font, double pt, double rood, double groen, double blauw, double spatie)
        {
            p.D.SelectFont(font);
            p.D.SetTextSize(pt);
            p.D.SetTextColor(rood, groen, blauw);
            p.D.SetTextSpacing(spatie);
        }

        internal static void Grijs(Pen p, int font, double pt, double g, double spatie) { Letter(p, font, pt, g, g, g, spatie); }

        /// <summary>
        /// The text is right-aligned by starting at the right edge minus the text width. The width
        /// depends on the selected font, size and spacing, so call Letter or Grijs first.
        /// </summary>
        internal static void Rechts(Pen p, double rechterkant, double y, string t) { p.D.DrawText(rechterkant - p.D.GetTextWidth(t), y, t); }

        private static void Haarlijn(Pen p, double y, double l, double r, double d, double breedte)
        {
            p.D.SetLineColor(d, d, d);
            p.D.SetLineWidth(breedte);
            p.D.DrawLine(l, y, r, y);
        }

        // Het merk: een ring met een verticale streep erdoor en een stip, in de groene tint.
        private static void Merkteken(Pen p, double x, double y, double straal)
        {
            p.D.SetLineColor(0.02, 0.42, 0.36);
            p.D.SetLineWidth(straal * 0.11);
            p.D.DrawCircle(x, y, straal, 0);
            p.D.DrawLine(x, y - straal * 1.35, x, y + straal * 1.35);
            p.D.SetFillColor(0.02, 0.42, 0.36);
            p.D.DrawCircle(x, y - straal * 0.42, straal * 0.17, 1);
        }

        private static void Woordmerk(Pen p, double x, double y, double pt)
        {
            // Letter spacing scales with the size. At 13 pt it is 13 × 0.19 = 2.47.
            Letter(p, p.Vet, pt, 0.13, 0.15, 0.17, pt * 0.19);
            p.D.DrawText(x, y, "MERIDIAAN");          // het opschrift van het merk, geen gewone tekst
            // Font state stays on the document between calls, so spacing is reset to keep the
            // following text normal.
            p.D.SetTextSpacing(0);
        }

        private static void Accentstreep(Pen p, double y)
        {
            p.D.SetLineColor(0.02, 0.42, 0.36);
            p.D.SetLineWidth(1.4);
            p.D.DrawLine(LINKS, y, LINKS + 34, y);
        }

        private static void Voettekst(Pen p, bool alsBlok)
        {
            var regels = new string[] { Taal.T("12 Meridian Way  ·  1234 AB  Demotown"), Taal.T("+31 (0)10 123 45 67  ·  hello@meridiaan.example"), Taal.T("Reg. no. 00000000  ·  VAT NL000000000B01") };
            Haarlijn(p, VOET, LINKS, RECHTS, 0.82, 0.6);
            Accentstreep(p, VOET);
            Grijs(p, p.Tekst, 7, 0.48, 0.15);

            if (alsBlok)
            {
                // Alles op één regel, met een scheiding.
                double x = LINKS;
                // Each segment starts 18 after the end of the previous one. The divider sits at x
                // − 10, which is 8 past the text and 10 before the next segment. No divider
                // follows the last segment.
                for (int i = 0; i < regels.Length; i++)
                {
                    p.D.DrawText(x, VOET + 14, regels[i]);
                    x += p.D.GetTextWidth(regels[i]) + 18;
                    if (i < regels.Length - 1)
                    {
                        p.D.SetLineColor(0.82, 0.82, 0.82);
                        p.D.SetLineWidth(0.5);
                        p.D.DrawLine(x - 10, VOET + 7, x - 10, VOET + 16);
                    }
                }
            }
            else
            {
                // De vervolgpagina: links het adres, rechts de contactgegevens.
                p.D.DrawText(LINKS, VOET + 14, regels[0]);
                // Right-aligned to RECHTS, so the contact line ends exactly at the right margin.
                Rechts(p, RECHTS, VOET + 14, regels[1]);
            }
            p.D.SetTextSpacing(0);
        }

        private static void Kop(Pen p)
        {
            // The brand mark and word mark positions are shared by the letterhead and the cover
            // page, so both get the same header.
            Merkteken(p, 67.5, 52, 10.5);
            Woordmerk(p, 87, 57, 13);
            Grijs(p, p.Tekst, 7.5, 0.48, 1.1);
            p.D.DrawText(88, 70, Taal.T("DESIGN  ·  ADVICE  ·  DELIVERY"));          // het opschrift onder het merk
            p.D.SetTextSpacing(0);
        }

        // --- de vijf bladen -------------------------------------------------
        //    A4 in punten. Kader 57..538, voettekst op 782.
        //    Voorblad en voorwaarden zijn bijblad: ze liggen op zichzelf.
        // ------------------------------------------------------------------

        private const double LINKS = 57, RECHTS = 538, VOET = 782;

        private static void TekenBriefpapier(Pen p)
        {
            Kop(p);
            Grijs(p, p.Tekst, 8, 0.48, 0);
            Rechts(p, RECHTS, 46, Taal.T("12 Meridian Way"));
            Rechts(p, RECHTS, 57, Taal.T("1234 AB  Demotown"));
            Letter(p, p.Tekst, 8, 0.02, 0.42, 0.36, 0);                      // het internetadres in de groene tint
            Rechts(p, RECHTS, 68, "meridiaan.example");
            Haarlijn(p, 88, LINKS, RECHTS, 0.82, 0.6);
            Accentstreep(p, 88);
            Voettekst(p, true);
        }

        private static void TekenVervolgpapier(Pen p)
        {
            Merkteken(p, 64, 46, 7);
            Letter(p, p.Vet, 8.5, 0.13, 0.15, 0.17, 1.6);
            p.D.DrawText(79, 49, "MERIDIAAN");          // het opschrift van het merk, geen gewone tekst
            p.D.SetTextSpacing(0);
            Haarlijn(p, 64, LINKS, RECHTS, 0.82, 0.5);
            Voettekst(p, false);
        }

        private static void TekenSpecificatie(Pen p)
        {
            // Een kantlijnstreep met een tekst ernaast.
            p.D.SetFillColor(0.02, 0.42, 0.36);
            // This strip lies at 550–553, just outside the right margin of 538. The vertical text
            // at 546 sits against it.
            p.D.DrawBox(550, 92, 3, 640, 1);
            Letter(p, p.Vet, 7.5, 0.02, 0.42, 0.36, 2.2);
            p.D.DrawRotatedText(546, 732, 90, Taal.T("REPORT / SPECIFICATION"));
            p.D.SetTextSpacing(0);

            Grijs(p, p.Vet, 7.5, 0.48, 2.2);
            p.D.DrawText(LINKS, 82, Taal.T("APPENDIX"));
            p.D.SetTextSpacing(0);
        }

        private static void TekenVoorblad(Pen p)
        {
            Kop(p);

            p.D.SetLineColor(0.02, 0.42, 0.36);
            p.D.SetLineWidth(2.2);
            p.D.DrawLine(LINKS, 296, LINKS + 64, 296);

            Letter(p, p.Vet, 27, 0.13, 0.15, 0.17, 0);
            p.D.DrawTextBox(LINKS, 306, 430, 72, Taal.T("Thank you for your quotation request"), 0);
            Grijs(p, p.Tekst, 11.5, 0.48, 0);
            p.D.DrawTextBox(LINKS, 392, 400, 40, Taal.T("Enclosed you will find our quotation and the general terms."), 0);

            Voettekst(p, true);
        }

        private static void TekenVoorwaarden(Pen p)
        {
            Grijs(p, p.Vet, 8, 0.48, 2.4);
            p.D.DrawText(LINKS, 52, Taal.T("General terms and conditions").ToUpperInvariant());
            p.D.SetTextSpacing(0);
            Haarlijn(p, 64, LINKS, RECHTS, 0.82, 0.6);
            Accentstreep(p, 64);

            // Voorbeeldtekst, alleen illustratief: geen juridische waarde.
            double breedte = 227.5;                  // twee kolommen binnen de pagina
            string[] voorbeeld =
            {
                Taal.T("This sample clause shows how a fixed appendix is automatically added behind every document as soon as the set is applied. The text is set in two columns to resemble a real terms page."),
                Taal.T("Cover pages are separate pages: they slide before or after the document and keep their own layout. Letterhead, by contrast, sits as a layer beneath the existing pages.")
            };
            for (int art = 0; art < 12; art++)
            {
                // Two columns: even articles start at 57, odd ones at 57 + 227.5 + 26 = 310.5. The
                // odd column ends at 538, exactly the right margin.
                double x = LINKS + (art % 2 == 0 ? 0 : breedte + 26);
                // Rows lie 108 apart: 100, 208 … 640 for articles 11 and 12. Their boxes end at
                // 640 + 6 + 56 = 702, above the note at 770 and the footer at 782.
                double y = 100 + (art / 2) * 108;
                Letter(p, p.Vet, 8.5, 0.13, 0.15, 0.17, 0);
                p.D.DrawText(x, y, Taal.F("Article {0}", art + 1));
                Grijs(p, p.Tekst, 8, 0.35, 0);
                // Both columns alternate between the same two sample texts.
                p.D.DrawTextBox(x, y + 6, breedte, 56, voorbeeld[art % 2], 0);
            }
            Grijs(p, p.Tekst, 7, 0.6, 0);
            p.D.DrawText(LINKS, 770, Taal.T("Demo text — for illustration only, no legal value."));

            Voettekst(p, false);
        }

        // --- de sjabloon van de voorbeeldset --------------------------------
        //    Het begeleidende bericht bij de voorbeeldset.
        // ------------------------------------------------------------------

        public static string DemoSjabloon()
        {
            // Zonder SendReady: een gewoon bericht bij de bijlage.
            if (!SendReady.Beschikbaar)
                return "// " + Taal.T("Evriza Drag & Drop - email template of the sample set") + "\n// " + Taal.T("Lines starting with // are left out of the message.") + "\nSUBJECT:" + Taal.T(":ATTACHMENT:") + "\n" + Taal.T("Dear customer,") + "\n" + "\n" + Taal.T("Please find :ATTACHMENT: attached, on our letterhead.") + "\n" + "\n" + Taal.T("Kind regards,") + "\n" + "\n" + "MERIDIAAN" + "\n";

            // This variant is used only when SendReady is available. The other one is the plain
            // attachment message.
            return "// " + Taal.T("Evriza SendReady demo - demo email template for the SendReady test document") + "\n// " + Taal.T("Lines starting with // are not sent.") + "\nSUBJECT:" + Taal.T("This email wrote itself - your SendReady demo") + "\n" +
            "#AANHEF#" + "\n" + "\n" + Taal.T("No typing, no attaching, no password juggling - SendReady did all of it.\nThe attached PDF (:ATTACHMENT:) got the letterhead, a signature in exactly\nthe right spot and a password only the right recipient knows:\n123123.") + "\n" + "\n" + Taal.T("Now imagine this on every invoice and quotation you send. That is SendReady.") + "\n" + "\n" + Taal.T("Kind regards,") + "\n" + "\n" + Taal.T("The Evriza demo") + "\n" + "\n" + Taal.T("PS - everything you see here (the address, the password, the letterhead and\nthis text) is set up in the SendReady app. That is where you arrange it for\nyour own customers.") + "\n";
        }

        // -- de handtekeningset -------------------------------------
        //    Een handtekeningset naar voorbeeld, met een voorbeeldhandtekening
        //    HelloWorld.png. Het aanbod komt alleen als er nog geen
        //    handtekeningset is.
        // --------------------------------------------------------

        // Zolang er nog geen handtekeningset is, eenmalig aanbieden. De
        // vlag wordt gezet vóór de vraag.
        public static async System.Threading.Tasks.Task<bool> BiedHandtekeningAan(Window ouder, HandtekeningOpslag opslag, Instellingen inst)
        {
            // Only offered when there is no signature set at all.
            if (opslag == null || opslag.Sets.Count > 0) return false;
            if (inst != null && inst.HandtekeningDemoGevraagd) return false;
            // As with the letterhead offer, the flag is saved before asking, so the question is
            // never repeated.
            if (inst != null) { inst.HandtekeningDemoGevraagd = true; inst.Bewaar(); }

            if (!await Melding.Vraag(ouder,
                Taal.T("Set Up a Sample Signature Set?"),
                Taal.T("You don't have a signature set yet.\n\nShall I create one with a sample signature: initials at the bottom right of every page and a signature on the last page? You can replace the signature with your own afterwards — you create it from a photo with “Create Signature…”.")))
                return false;

            return MaakHandtekeningset(opslag);
        }

        public static bool MaakHandtekeningset(HandtekeningOpslag opslag)
        {
            try
            {
                if (opslag == null) return false;
                var beeld = ZorgHandtekening();
                // An empty name means the image could not be placed, so no set is created.
                if (beeld.Length == 0) return false;

                var set = new HandtekeningSet();
                set.Naam = HandtekeningSetNaam;

                // groot op de laatste pagina, klein op elke pagina
                set.Plaatsingen.Add(new Plaatsing
                {
                    Bestand = beeld,
                    Optie = PaginaOptie.Laatste,
                    Links = 58,
                    Boven = 74,
                    Grootte = 28
                });
                set.Plaatsingen.Add(new Plaatsing
                {
                    Bestand = beeld,
                    Optie = PaginaOptie.Alle,
                    Links = 78,
                    Boven = 86,
                    Grootte = 8
                });
                opslag.Sets.Add(set);
                opslag.Bewaar();
                Telemetrie.Tel("demo_created", 1);
                return true;
            }
            catch (Exception) { return false; }
        }

        // De voorbeeldhandtekening in de handtekeningmap zetten. Een bestaande
        // HelloWorld.png blijft staan, tenzij het de oude krabbel is.
        public static string ZorgHandtekening()
        {
            try
            {
                Directory.CreateDirectory(Handtekeningbieb.Map);
                var doel = Path.Combine(Handtekeningbieb.Map, "HelloWorld.png");
                // An existing HelloWorld.png is kept, so a user's replacement under that name
                // survives. Only the old scribble is overwritten.
                if (File.Exists(doel) && !IsOudeKrabbel(doel)) return "HelloWorld.png";
                var png = HelloWorldPng();
                // A missing built-in image yields "" rather than an exception.
                if (png == null) return "";
                File.WriteAllBytes(doel, png);
                return "HelloWorld.png";
            }
            catch (Exception) { return ""; }
        }

        // De oude krabbel vervangen door de nieuwe, en de oude oefenfoto
        // weghalen als geen enkele set hem gebruikt.
        public static void VervangOudeKrabbel()
        {
            try
            {
                var doel = Path.Combine(Handtekeningbieb.Map, "HelloWorld.png");
                // Rewriting happens only for the old scribble. A missing file is not created here.
                if (File.Exists(doel) && IsOudeKrabbel(doel)) ZorgHandtekening();
                var oud = Path.Combine(Handtekeningbieb.Map, "HelloWorld-oefenfoto.jpg");
                // The old practice photo is removed only when no saved signature set refers to it.
                if (File.Exists(oud) && Handtekeningbieb.InGebruikDoor("HelloWorld-oefenfoto.jpg", HandtekeningOpslag.Lees()).Count == 0)
                    Handtekeningbieb.Verwijderen("HelloWorld-oefenfoto.jpg");
            }
            catch (Exception) { }
        }

        // De ingebouwde tekening (helloworld.png).
        // null als de tekening ontbreekt.
        public static byte[] HelloWorldPng()
        {
            try
            {
                // The resource name must match exactly. When it is missing, the stream is null and
                // the method returns null.
                using (var s = typeof(Demoset).Assembly.GetManifestResourceStream("helloworld.png"))
                {
                    if (s == null) return null;
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        return m.ToArray();
                    }
                }
            }
            catch (Exception) { return null; }
        }

        private static bool IsOudeKrabbel(string bestand)
        {
            try
            {
                // The old scribble is recognised only by its size of 420 × 150 pixels. Any image
                // with those dimensions is treated as old and replaced. Unreadable files count as
                // not old.
                using (var codec = SKCodec.Create(bestand))
                    return codec != null
                        && codec.Info.Width == 420 && codec.Info.Height == 150;
            }
            catch (Exception) { return false; }
        }
    }
}
