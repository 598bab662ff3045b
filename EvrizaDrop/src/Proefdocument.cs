using System;
using System.Collections.Generic;
using System.IO;
using TalbeNia;

namespace Evriza.Drop
{
    // Het proefdocument: een brief die briefpapier, handtekeningset, tekenregel en
    // tags in één keer laat zien, met wat er in de opslag bij moet komen.
    public static class Proefdocument
    {
        // Een verzonnen afzender: de regel die erbij komt, tekent dan alleen deze brief.
        const string Afzender = "Sanne Verlinde";

        // A4 in punten, zoals de bladen van de voorbeeldset.
        const double LINKS = 57, RECHTS = 538;

        public static string Bestandsnaam => Taal.T("Evriza sample document") + ".pdf";

        /// <summary>Het bureaublad; in de sandbox de map voor de resultaten.</summary>
        public static string Doelmap()
        {
            if (Distributie.Sandbox) return Uitvoermap.Pad ?? "";
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify);
        }

        /// <summary>
        /// Adds the sample signature set, a rule for the letter's sender and the tags of its codes
        /// to the store (what is there stays), saves it, turns signatures on and writes the letter.
        /// Returns its path, or "".
        /// </summary>
        public static string ZetKlaar(string map, HandtekeningOpslag opslag, Instellingen inst)
        {
            try
            {
                if (opslag == null || string.IsNullOrEmpty(map)) return "";
                string beeld = Demoset.ZorgHandtekening();
                if (beeld.Length == 0) return "";
                // Initialen op elke pagina en de handtekening op de laatste (MaakHandtekeningset bewaart al).
                if (opslag.ZoekSet(Demoset.HandtekeningSetNaam) == null && !Demoset.MaakHandtekeningset(opslag)) return "";
                HandtekeningSet set = opslag.ZoekSet(Demoset.HandtekeningSetNaam);

                TekstRegel regel = Kennismaking.Regel(Afzender, beeld);
                int nr = opslag.Regels.FindIndex(r => string.Equals(r.Zoek, Afzender, StringComparison.CurrentCultureIgnoreCase));
                if (nr >= 0) opslag.Regels[nr] = regel; else opslag.Regels.Add(regel);
                Tag handtekening = ZorgTag(opslag, Kennismaking.HandtekeningTag, beeld, 8);
                Tag paraaf = ZorgTag(opslag, Kennismaking.VoorbeeldTag, beeld, 7);
                opslag.Bewaar();

                // Zonder gekozen set en handtekeningen aan is er bij het slepen niets te zien.
                if (inst != null)
                {
                    inst.GekozenHandtekeningSet = set.Naam;
                    inst.HandtekeningAan = true;
                    inst.Bewaar();
                }
                return Maak(map, Afzender, set.Naam, opslag.Tagcode(handtekening), opslag.Tagcode(paraaf), true);
            }
            catch (Exception e)
            {
                Logboek.Uitzondering("proefdocument.klaarzetten", e);
                return "";
            }
        }

        // Een tag die er al is, blijft zoals hij is.
        static Tag ZorgTag(HandtekeningOpslag opslag, string naam, string beeld, int grootte)
        {
            Tag tag = opslag.Tags.Find(t => string.Equals(t.Naam, naam, StringComparison.OrdinalIgnoreCase));
            if (tag != null) return tag;
            tag = new Tag { Naam = naam, Bestand = beeld, Grootte = grootte };
            opslag.Tags.Add(tag);
            return tag;
        }

        /// <summary>
        /// The sample letter from naam on three pages (first sheet, continuation sheet, last page),
        /// tag1 below the letter and tag2 at the bottom of every page when metTags. Returns its
        /// path, or "".
        /// </summary>
        public static string Maak(string map, string naam, string setNaam, string tag1, string tag2, bool metTags)
        {
            try
            {
                Directory.CreateDirectory(map);
                string pad = Path.Combine(map, Bestandsnaam);
                var bladen = new List<string[]>
                {
                    new[]
                    {
                        Taal.T("This letter is a sample document of Evriza Drag & Drop. Drag it onto one of the three boxes and compare what comes out with this original: everything Evriza adds happens by itself, every time."),
                        Taal.T("The letterhead: this page gets the first sheet of the letterhead set, the next page the continuation sheet and the last page the appendix sheet. A cover page goes in front and the terms and conditions at the back."),
                        Taal.F("The signature set “{0}” puts initials at the bottom right of every page and a signature on the last page, always in the same position, whatever the text says.", setNaam),
                    },
                    new[]
                    {
                        Taal.T("The auto-sign rule looks for the name below this letter and puts a signature just above it. Every letter with that name in it is signed the same way."),
                        Taal.T("The tags: each gray code in this letter is replaced by a signature or initials at exactly that position, and the code itself disappears. The number in a code sets the size, as a percentage of the page width."),
                        Taal.T("Tip: make the codes in your own documents white or very small, so no one sees them in the original."),
                    },
                    new[]
                    {
                        Taal.T("Nothing in this letter is real; it only shows what Evriza does with your own documents. Delete it whenever you like."),
                    },
                };
                return Brief(pad, naam, bladen, metTags ? tag1 : "", metTags ? tag2 : "") ? pad : "";
            }
            catch (Exception e)
            {
                Logboek.Uitzondering("proefdocument.maken", e);
                return "";
            }
        }

        /// <summary>
        /// Writes a letter from naam, one page per entry of bladen, with the closing on the last
        /// page: handtekeningCode under the greeting, then the name, and paraafCode at the bottom
        /// right of every page. Empty codes are left out.
        /// </summary>
        internal static bool Brief(string pad, string naam, List<string[]> bladen, string handtekeningCode, string paraafCode)
        {
            return Schrijf(pad, bladen.Count, (p, n) =>
            {
                double y = 130;
                if (n == 1)
                {
                    Demoset.Grijs(p, p.Tekst, 10, 0.35, 0);
                    Demoset.Rechts(p, RECHTS, y, DateTime.Today.ToString("D", Taal.Cultuur));
                    Demoset.Grijs(p, p.Tekst, 10.5, 0.13, 0);
                    p.D.DrawText(LINKS, y + 40, Taal.T("Dear reader,"));
                    y += 64;
                }
                Demoset.Grijs(p, p.Tekst, 10.5, 0.13, 0);
                foreach (string alinea in bladen[n - 1]) y = Alinea(p, y, alinea);
                if (n == bladen.Count)
                {
                    p.D.DrawText(LINKS, y + 10, Taal.T("Kind regards,"));
                    if (handtekeningCode.Length > 0) Code(p, LINKS, y + 32, handtekeningCode);
                    Demoset.Grijs(p, p.Tekst, 10.5, 0.13, 0);
                    // Ruimte boven de naam: daar komt de handtekening van de regel.
                    p.D.DrawText(LINKS, y + 110, naam ?? "");
                }
                if (paraafCode.Length > 0) Code(p, RECHTS - CodeBreedte(p, paraafCode), 700, paraafCode);
            });
        }

        // Een code in grijs en klein, zoals iemand hem in een eigen brief zou zetten.
        static void Code(Demoset.Pen p, double x, double y, string code)
        {
            Demoset.Grijs(p, p.Tekst, 8, 0.55, 0);
            p.D.DrawText(x, y, code);
        }

        static double CodeBreedte(Demoset.Pen p, string code)
        {
            Demoset.Grijs(p, p.Tekst, 8, 0.55, 0);
            return p.D.GetTextWidth(code);
        }

        // Een alinea in een vak van de breedte van de tekst; geeft de y onder de alinea.
        static double Alinea(Demoset.Pen p, double y, string tekst)
        {
            const double breedte = RECHTS - LINKS;
            int regels = 1;
            string regel = "";
            // Dezelfde woordafbreking als DrawTextBox, om te weten hoe hoog het vak wordt.
            foreach (string woord in tekst.Split(' '))
            {
                string poging = regel.Length == 0 ? woord : regel + " " + woord;
                if (regel.Length > 0 && p.D.GetTextWidth(poging) > breedte) { regels++; regel = woord; }
                else regel = poging;
            }
            double hoogte = regels * 10.5 * 1.2;
            p.D.DrawTextBox(LINKS, y, breedte, hoogte + 4, tekst, 0);
            return y + hoogte + 10;
        }

        /// <summary>
        /// Writes an A4 document of paginas pages, each drawn by teken in points from the top left;
        /// every page is drawn as its own document and merged behind the first.
        /// </summary>
        internal static bool Schrijf(string pad, int paginas, Action<Demoset.Pen, int> teken)
        {
            var d = new PDFLibrary();
            int eerste = d.SelectedDocument();
            var later = new List<int>();
            for (int n = 1; n <= paginas; n++)
            {
                if (n > 1) later.Add(d.NewDocument());
                d.SetPageSize("A4");
                d.SetOrigin(1);
                d.SetMeasurementUnits(0);
                var p = new Demoset.Pen { D = d };
                p.Vet = d.AddTrueTypeFont("Arial-BoldMT", 1);
                p.Tekst = d.AddTrueTypeFont("ArialMT", 1);
                teken(p, n);
            }
            d.SelectDocument(eerste);
            foreach (int doc in later)
                if (d.MergeDocument(doc) != 1) return false;
            try { if (File.Exists(pad)) File.Delete(pad); }
            catch (Exception) { }
            return d.SaveToFile(pad) == 1 && File.Exists(pad);
        }
    }
}
