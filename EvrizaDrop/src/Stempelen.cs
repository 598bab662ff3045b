using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using TalbeNia;

namespace Evriza.Drop
{
    // Handtekeningen op de pagina's: de vaste plekken van een set, de tekstregels
    // (een handtekening waar een tekst staat) en de tags (een code in de tekst).
    // Alle plekken in punten, met de oorsprong linksboven; pagina's tellen vanaf 1.
    public static class Stempelen
    {
        const double Mm = 72 / 25.4;

        // Een tagcode zonder voorvoegsel: naam-grootte%. Namen hebben geen spaties, '-', '%' of ';'.
        const string CodeRest = @"(?<naam>[^\s\-%;]+)-(?<maat>\d+)%";

        // Een treffer van een tag heeft de code als tekst: één woord dat eindigt op -getal%.
        static readonly Regex IsCode = new Regex(@"^\S+-\d+%$");

        /// <summary>
        /// The fixed placements of the set, then the rules and tags of the store, on the selected
        /// document. Returns how many signatures were placed; fout names a missing image instead
        /// of throwing.
        /// </summary>
        public static int PasAllesToe(PDFLibrary lib, HandtekeningSet handtekeningen, HandtekeningOpslag opslag, out string fout)
        {
            fout = null;
            if (opslag != null && opslag.AlleenOpruimen)
            {
                // Alleen opruimen (gratis, of handtekeningen uit): de bekende codes weg, niets plaatsen.
                if (opslag.TagTekstWeg) WisCodes(lib, ZoekTags(lib, opslag));
                opslag = null;
            }
            var treffers = Zoek(lib, handtekeningen, opslag);
            foreach (Treffer t in treffers)
            {
                // Eerst alles nakijken, zodat er bij een ontbrekend plaatje niets half gezet is.
                if (!t.Onbekend && !Handtekeningbieb.Bestaat(t.Bestand))
                {
                    fout = Taal.F("the signature '{0}' is no longer in the signature library", t.Bestand);
                    return 0;
                }
            }
            return Plaats(lib, treffers, opslag != null && opslag.TagTekstWeg);
        }

        /// <summary>Alle plekken van set, regels en tags, zonder iets te plaatsen.</summary>
        internal static List<Treffer> Zoek(PDFLibrary lib, HandtekeningSet set, HandtekeningOpslag opslag)
        {
            var treffers = new List<Treffer>();
            if (set != null) treffers.AddRange(Vast(lib, set));
            if (opslag != null)
            {
                treffers.AddRange(ZoekRegels(lib, opslag.Regels));
                treffers.AddRange(ZoekTags(lib, opslag));
            }
            return treffers;
        }

        // De vaste plekken: links en boven in % van de pagina, de grootte in % van de breedte.
        static List<Treffer> Vast(PDFLibrary lib, HandtekeningSet set)
        {
            var lijst = new List<Treffer>();
            Punten(lib);
            int paginas = lib.PageCount();
            foreach (Plaatsing p in set.Plaatsingen)
            {
                bool[] masker = BriefpapierSet.Masker(p.Optie, p.Reeks, paginas);
                for (int n = 1; n <= paginas; n++)
                {
                    if (!masker[n] || lib.SelectPage(n) != 1) continue;
                    double b = lib.PageWidth(), h = lib.PageHeight();
                    lijst.Add(new Treffer
                    {
                        Pagina = n, Bestand = p.Bestand,
                        X = b * p.Links / 100, Y = h * p.Boven / 100, Breedte = b * p.Grootte / 100,
                    });
                }
            }
            return lijst;
        }

        /// <summary>
        /// Every line holding the search text of a rule that is on (case-insensitive) gives a hit:
        /// the signature just above the line, at its start, middle or end, moved by the offsets
        /// in mm.
        /// </summary>
        public static List<Treffer> ZoekRegels(PDFLibrary doc, List<TekstRegel> regels)
        {
            var lijst = new List<Treffer>();
            var aan = (regels ?? new List<TekstRegel>()).Where(r => r.Aan && Gewoon(r.Zoek).Length > 0).ToList();
            if (aan.Count == 0) return lijst;
            Punten(doc);
            for (int n = 1; n <= doc.PageCount(); n++)
            {
                doc.SelectPage(n);
                double paginaBreedte = doc.PageWidth();
                foreach (Blok regel in Regels(Blokken(doc)))
                {
                    foreach (TekstRegel r in aan)
                    {
                        if (regel.Tekst.IndexOf(Gewoon(r.Zoek), StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                        double breedte = paginaBreedte * r.Grootte / 100;
                        double x = r.Uitlijnen == Uitlijning.Midden ? (regel.Links + regel.Rechts - breedte) / 2
                                 : r.Uitlijnen == Uitlijning.Rechts ? regel.Rechts - breedte
                                 : regel.Links;
                        // De onderkant van de handtekening op de bovenkant van de regel.
                        double y = regel.Boven - breedte * Verhouding(r.Bestand);
                        lijst.Add(new Treffer
                        {
                            Pagina = n, Tekst = regel.Tekst, Bestand = r.Bestand,
                            X = x + r.OffsetH * Mm, Y = y + r.OffsetV * Mm, Breedte = breedte,
                        });
                    }
                }
            }
            return lijst;
        }

        /// <summary>
        /// Every code prefix + name + "-" + size + "%" in the text gives a hit at the code, the
        /// size being a percentage of the page width. A name without a tag comes back Onbekend,
        /// with the name in Bestand.
        /// </summary>
        public static List<Treffer> ZoekTags(PDFLibrary doc, HandtekeningOpslag opslag)
        {
            var lijst = new List<Treffer>();
            if (opslag == null || string.IsNullOrEmpty(opslag.TagVoorvoegsel)) return lijst;
            var code = new Regex(Regex.Escape(opslag.TagVoorvoegsel) + CodeRest);
            Punten(doc);
            for (int n = 1; n <= doc.PageCount(); n++)
            {
                doc.SelectPage(n);
                double paginaBreedte = doc.PageWidth();
                foreach (Blok blok in Blokken(doc))
                {
                    foreach (Match m in code.Matches(blok.Tekst))
                    {
                        string naam = m.Groups["naam"].Value;
                        Tag tag = opslag.Tags.Find(t => string.Equals(t.Naam, naam, StringComparison.OrdinalIgnoreCase));
                        // De plek van de code in het blok, naar verhouding van de tekens.
                        double x = blok.Links + (blok.Rechts - blok.Links) * m.Index / Math.Max(1, blok.Tekst.Length);
                        lijst.Add(new Treffer
                        {
                            Pagina = n, Tekst = m.Value, X = x, Y = blok.Boven,
                            Bestand = tag == null ? naam : tag.Bestand, Onbekend = tag == null,
                            Breedte = paginaBreedte * int.Parse(m.Groups["maat"].Value) / 100,
                        });
                    }
                }
            }
            return lijst;
        }

        /// <summary>
        /// Draws each signature at its hit on a new content stream of its page and returns how many
        /// were placed. With tagTekstWeg the codes of known tags are taken out of the text; unknown
        /// codes stay.
        /// </summary>
        public static int Plaats(PDFLibrary doc, List<Treffer> treffers, bool tagTekstWeg)
        {
            if (tagTekstWeg) WisCodes(doc, treffers);
            Punten(doc);
            int geplaatst = 0;
            var beelden = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var nieuw = new HashSet<int>();
            foreach (Treffer t in treffers)
            {
                if (t.Onbekend) continue;
                // Elk plaatje één keer in het document, hoe vaak het ook staat.
                if (!beelden.TryGetValue(t.Bestand, out int beeld))
                {
                    beeld = Handtekeningbieb.Bestaat(t.Bestand) ? doc.AddImageFromFile(Handtekeningbieb.VolledigPad(t.Bestand), 0) : 0;
                    beelden[t.Bestand] = beeld;
                }
                if (beeld == 0 || doc.SelectPage(t.Pagina) != 1) continue;
                // Een eigen stroom bovenop, zodat briefpapier dat eronder ligt er niet overheen komt.
                if (nieuw.Add(t.Pagina)) doc.NewContentStream();
                doc.SelectImage(beeld);
                double hoogte = t.Breedte * doc.ImageHeight() / Math.Max(1, doc.ImageWidth());
                if (doc.DrawImage(t.X, t.Y, t.Breedte, hoogte) == 1) geplaatst++;
            }
            return geplaatst;
        }

        // De codes van bekende tags uit de tekst van hun pagina, elke code één keer per pagina.
        static void WisCodes(PDFLibrary doc, List<Treffer> treffers)
        {
            var gedaan = new HashSet<string>();
            foreach (Treffer t in treffers)
            {
                if (t.Onbekend || !IsCode.IsMatch(t.Tekst ?? "")) continue;
                if (!gedaan.Add(t.Pagina + "|" + t.Tekst) || doc.SelectPage(t.Pagina) != 1) continue;
                doc.RemovePageText(t.Tekst);
            }
        }

        static void Punten(PDFLibrary doc)
        {
            doc.SetOrigin(1);
            doc.SetMeasurementUnits(0);
        }

        // Hoogte gedeeld door breedte van het plaatje; 0.35 als het niet te lezen is.
        static double Verhouding(string bestand)
        {
            try
            {
                using (var codec = SKCodec.Create(Handtekeningbieb.VolledigPad(bestand)))
                    if (codec != null && codec.Info.Width > 0) return codec.Info.Height / (double)codec.Info.Width;
            }
            catch (Exception) { }
            return 0.35;
        }

        static string Gewoon(string tekst) => Regex.Replace(tekst ?? "", @"\s+", " ").Trim();

        sealed class Blok
        {
            public string Tekst = "";
            public double Links, Boven, Rechts, Onder;
        }

        // De tekstblokken van de geselecteerde pagina; de bibliotheek telt ze vanaf 1.
        static List<Blok> Blokken(PDFLibrary doc)
        {
            var lijst = new List<Blok>();
            int id = doc.ExtractPageTextBlocks(0);
            if (id == 0) return lijst;
            try
            {
                int aantal = doc.GetTextBlockCount(id);
                for (int i = 1; i <= aantal; i++)
                {
                    lijst.Add(new Blok
                    {
                        Tekst = doc.GetTextBlockText(id, i) ?? "",
                        Links = doc.GetTextBlockBound(id, i, 1), Onder = doc.GetTextBlockBound(id, i, 2),
                        Rechts = doc.GetTextBlockBound(id, i, 3), Boven = doc.GetTextBlockBound(id, i, 6),
                    });
                }
            }
            finally
            {
                doc.ReleaseTextBlocks(id);
            }
            return lijst;
        }

        // Blokken waarvan het midden binnen de hoogte van een regel valt, horen bij die regel;
        // van links naar rechts aaneen, met een spatie waar ruimte tussen zit.
        static List<Blok> Regels(List<Blok> blokken)
        {
            var regels = new List<Blok>();
            var leden = new List<List<Blok>>();
            foreach (Blok b in blokken.OrderBy(b => b.Boven))
            {
                double midden = (b.Boven + b.Onder) / 2;
                int i = regels.FindIndex(r => midden >= r.Boven && midden <= r.Onder);
                if (i < 0)
                {
                    regels.Add(new Blok { Links = b.Links, Boven = b.Boven, Rechts = b.Rechts, Onder = b.Onder });
                    leden.Add(new List<Blok> { b });
                    continue;
                }
                Blok r = regels[i];
                r.Links = Math.Min(r.Links, b.Links); r.Rechts = Math.Max(r.Rechts, b.Rechts);
                r.Boven = Math.Min(r.Boven, b.Boven); r.Onder = Math.Max(r.Onder, b.Onder);
                leden[i].Add(b);
            }
            for (int i = 0; i < regels.Count; i++)
            {
                var tekst = new System.Text.StringBuilder();
                double eind = double.NaN;
                foreach (Blok b in leden[i].OrderBy(b => b.Links))
                {
                    if (!double.IsNaN(eind) && b.Links - eind > 0.5) tekst.Append(' ');
                    tekst.Append(b.Tekst);
                    eind = b.Rechts;
                }
                regels[i].Tekst = Gewoon(tekst.ToString());
            }
            return regels;
        }
    }
}
