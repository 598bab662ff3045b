using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using TalbeNia;

namespace Evriza.Drop
{
    // De motor achter "Hoe werkt het?" (KennismakingVenster): een voorbeeldbrief,
    // of een kopie van een eigen PDF, door de echte engine; verder de set, regel
    // en tags die het venster overneemt.
    public static class Kennismaking
    {
        public static string SetNaam => Taal.T("My signature");

        /// <summary>De naam van de tag voor initialen.</summary>
        public static string VoorbeeldTag => "paraaf";

        /// <summary>De naam van de tag voor de handtekening onder de brief.</summary>
        public static string HandtekeningTag => "handtekening";

        // De tijdelijke bestanden van de proef; Opruimen haalt ze weg.
        static readonly string Map = Path.Combine(Path.GetTempPath(), "evriza-kennismaking-" + Environment.ProcessId);

        /// <summary>De voorbeeldhandtekening van de voorbeeldset.</summary>
        public static string StandaardHandtekening() => Demoset.ZorgHandtekening();

        /// <summary>De volledige naam van de gebruiker, anders de inlognaam.</summary>
        public static string Gebruikersnaam()
        {
            string naam = "";
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    // id -F geeft de volledige naam uit de gebruikersgegevens van macOS.
                    var psi = new ProcessStartInfo("id", "-F") { RedirectStandardOutput = true, UseShellExecute = false };
                    using (var p = Process.Start(psi))
                    {
                        naam = p.StandardOutput.ReadToEnd().Trim();
                        p.WaitForExit(2000);
                    }
                }
                else if (File.Exists("/etc/passwd"))
                {
                    // Het eerste deel van het GECOS-veld is de volledige naam.
                    string regel = File.ReadLines("/etc/passwd").FirstOrDefault(r => r.StartsWith(Environment.UserName + ":", StringComparison.Ordinal));
                    string[] delen = (regel ?? "").Split(':');
                    if (delen.Length > 4) naam = delen[4].Split(',')[0].Trim();
                }
            }
            catch (Exception) { }
            return naam.Length > 0 ? naam : Environment.UserName;
        }

        /// <summary>Een tagnaam zonder spaties, '-', '%' en ';', zoals TagVenster ze maakt; leeg wordt de voorbeeldtag.</summary>
        public static string SchoneTagnaam(string naam)
        {
            string schoon = (naam ?? "").Trim().Replace(" ", "").Replace("-", "").Replace("%", "").Replace(";", "");
            return schoon.Length > 0 ? schoon : VoorbeeldTag;
        }

        /// <summary>
        /// Makes the "before" document (a short letter, or a copy of eigenPdf) and runs the engine
        /// on it with only this kind of signature into "after". Nothing in opslag changes.
        /// </summary>
        public static Proefuitkomst Proef(HandtekeningOpslag opslag, Proefsoort soort, string naam, string bestand, string tagnaam, int grootte, string eigenPdf)
        {
            var uit = new Proefuitkomst();
            try
            {
                Directory.CreateDirectory(Map);
                string stam = Path.Combine(Map, Guid.NewGuid().ToString("N").Substring(0, 8));
                string vv = string.IsNullOrEmpty(opslag?.TagVoorvoegsel) ? ">#>" : opslag.TagVoorvoegsel;
                var proef = new HandtekeningOpslag { TagVoorvoegsel = vv, TagTekstWeg = true };
                HandtekeningSet set = null;
                if (soort == Proefsoort.VasteSet) set = VasteSet(bestand);
                else if (soort == Proefsoort.Automatisch) proef.Regels.Add(Regel(naam, bestand));
                else
                {
                    proef.Tags.Add(new Tag { Naam = SchoneTagnaam(tagnaam), Bestand = bestand, Grootte = grootte });
                    proef.Tags.Add(new Tag { Naam = HandtekeningTag, Bestand = bestand, Grootte = 20 });
                }

                uit.Voor = stam + "-voor.pdf";
                if (!string.IsNullOrEmpty(eigenPdf)) File.Copy(eigenPdf, uit.Voor, true);
                else
                {
                    bool tags = soort == Proefsoort.Tag;
                    var brief = new List<string[]>
                    {
                        new[]
                        {
                            Taal.T("Thank you for your order of last week. The goods will be delivered on the agreed date; the invoice follows separately."),
                            Taal.T("Should you have any questions, you can reach us by phone or email on working days."),
                        },
                    };
                    if (!Proefdocument.Brief(uit.Voor, string.IsNullOrEmpty(naam) ? Gebruikersnaam() : naam, brief,
                            tags ? proef.Tagcode(proef.Tags[1]) : "", tags ? proef.Tagcode(proef.Tags[0]) : ""))
                    {
                        uit.Fout = Taal.T("The sample letter couldn't be made.");
                        return uit;
                    }
                }

                var lib = new PDFLibrary();
                if (lib.LoadFromFile(uit.Voor, "") != 1)
                {
                    uit.Fout = Taal.T("This PDF can't be read.");
                    return uit;
                }
                if (!Handtekeningbieb.Bestaat(bestand))
                {
                    uit.Fout = string.IsNullOrEmpty(bestand) ? Taal.T("Choose a signature first.")
                        : Taal.F("The signature '{0}' is no longer in the signature library.", bestand);
                    return uit;
                }
                var treffers = Stempelen.Zoek(lib, set, proef);
                uit.Onbekend = treffers.Count(t => t.Onbekend);
                var gezet = treffers.Where(t => !t.Onbekend).ToList();
                // Te zien is de laatste pagina bij een set (daar staat de handtekening), anders de eerste met een treffer.
                if (gezet.Count > 0) uit.Pagina = soort == Proefsoort.VasteSet ? gezet.Max(t => t.Pagina) : gezet.Min(t => t.Pagina);
                uit.Gezet = Stempelen.Plaats(lib, treffers, true);
                uit.Na = stam + "-na.pdf";
                if (lib.SaveToFile(uit.Na) != 1)
                {
                    uit.Na = "";
                    uit.Fout = Taal.T("The result couldn't be saved.");
                }
            }
            catch (Exception e)
            {
                uit.Fout = Taal.F("That didn't work: {0}", e.Message);
            }
            return uit;
        }

        /// <summary>Het resultaat onder een naam die in Voorvertoning iets zegt.</summary>
        public static string Leesbaar(string pad, Proefsoort soort)
        {
            try
            {
                string naam = soort switch
                {
                    Proefsoort.VasteSet => Taal.T("Sample - signature set"),
                    Proefsoort.Automatisch => Taal.T("Sample - auto-sign"),
                    _ => Taal.T("Sample - tags"),
                };
                string doel = Path.Combine(Map, naam + ".pdf");
                File.Copy(pad, doel, true);
                return doel;
            }
            catch (Exception)
            {
                return pad;
            }
        }

        /// <summary>
        /// A sample letter as a Word document (.docx) in the folder of the sample document, with
        /// naam below it and the codes in it; its path, or "".
        /// </summary>
        public static string MaakWord(Proefsoort soort, string naam, string codes, string tweede)
        {
            try
            {
                string map = Proefdocument.Doelmap();
                if (string.IsNullOrEmpty(map)) return "";
                Directory.CreateDirectory(map);
                string pad = Path.Combine(map, Taal.T("Evriza sample letter") + ".docx");
                var alinea = new StringBuilder();
                alinea.Append(Alinea(Taal.T("Dear reader,"), false));
                alinea.Append(Alinea(Taal.T("Thank you for your order of last week. The goods will be delivered on the agreed date; the invoice follows separately."), false));
                alinea.Append(Alinea(Taal.T("Kind regards,"), false));
                alinea.Append(Alinea(tweede ?? "", true));
                // Ruimte boven de naam: daar zet de regel de handtekening.
                alinea.Append(Alinea("", false)).Append(Alinea("", false));
                alinea.Append(Alinea(string.IsNullOrWhiteSpace(naam) ? Gebruikersnaam() : naam.Trim(), false));
                alinea.Append(Alinea(codes ?? "", true));

                if (File.Exists(pad)) File.Delete(pad);
                using (var zip = ZipFile.Open(pad, ZipArchiveMode.Create))
                {
                    Deel(zip, "[Content_Types].xml",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                        + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                        + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                        + "</Types>");
                    Deel(zip, "_rels/.rels",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                        + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                        + "</Relationships>");
                    Deel(zip, "word/document.xml",
                        "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                        + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                        + alinea
                        + "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1440\" w:right=\"1134\" w:bottom=\"1440\" w:left=\"1134\"/></w:sectPr>"
                        + "</w:body></w:document>");
                }
                return pad;
            }
            catch (Exception)
            {
                return "";
            }
        }

        // Een alinea van het Word-document; een code grijs en klein.
        static string Alinea(string tekst, bool code)
        {
            string opmaak = code ? "<w:rPr><w:color w:val=\"999999\"/><w:sz w:val=\"16\"/></w:rPr>" : "";
            return "<w:p><w:r>" + opmaak + "<w:t xml:space=\"preserve\">" + SecurityElement.Escape(tekst) + "</w:t></w:r></w:p>";
        }

        static void Deel(ZipArchive zip, string naam, string inhoud)
        {
            using (var s = new StreamWriter(zip.CreateEntry(naam).Open(), new UTF8Encoding(false)))
                s.Write(inhoud);
        }

        /// <summary>Initialen rechtsonder op elke pagina en de handtekening op de laatste, zoals Demoset.MaakHandtekeningset ze zet.</summary>
        public static HandtekeningSet VasteSet(string bestand)
        {
            var set = new HandtekeningSet { Naam = SetNaam };
            set.Plaatsingen.Add(new Plaatsing { Bestand = bestand, Optie = PaginaOptie.Laatste, Links = 58, Boven = 74, Grootte = 28 });
            set.Plaatsingen.Add(new Plaatsing { Bestand = bestand, Optie = PaginaOptie.Alle, Links = 78, Boven = 86, Grootte = 8 });
            return set;
        }

        /// <summary>Een tekenregel voor de naam: de handtekening net boven de naam, 42 mm breed (20% van A4).</summary>
        public static TekstRegel Regel(string naam, string bestand)
            => new TekstRegel { Zoek = (naam ?? "").Trim(), Bestand = bestand, Grootte = 20, Aan = true, Uitlijnen = Uitlijning.Links };

        public static void Opruimen()
        {
            try { if (Directory.Exists(Map)) Directory.Delete(Map, true); }
            catch (Exception) { }
        }
    }
}
