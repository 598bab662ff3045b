/*
 * Runs the PDF/A conversion on a loaded document and reports the outcome in a PdfAResultaat.
 * Uitvoeren chooses the part and conformance, then runs its steps in a fixed order inside one try:
 * catalog, pages, usage scan, ligature repair, object walk, Unicode check, colour and info
 * metadata. Problems that rule out conformance go through Blokkeer into _r.Meldingen; success
 * means none were added, and only then is XMP written. VerzamelGebruik, LeesCodes and Noteer
 * gather the codes each font draws. Beoordeel checks those codes against ToUnicode or the
 * encoding, and Verdacht, using GlyfBron, warns when different glyph outlines copy as the same
 * character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.PdfA
{
    internal sealed partial class PdfA2Converter
    {
        /// <summary>
        /// The document is changed in place; every step reads and edits the same object table.
        /// </summary>
        private readonly PdfDocument _doc;
        /// <summary>
        /// Set by Kleur to the CMYK profile stream, only when DeviceCMYK is found.
        /// </summary>
        private PdfRef _cmykIcc;
        private readonly PdfABijlagen _bijlagen;
        /// <summary>
        /// Null until GebruikBetrouwbaar first runs, then holds its cached answer.
        /// </summary>
        private bool? _gebruikBetrouwbaar;
        private readonly PdfAResultaat _r = new PdfAResultaat();
        /// <summary>
        /// Slot key to the embedded FontFile2 stream, so each replacement program is embedded once
        /// however many fonts use it.
        /// </summary>
        private readonly Dictionary<string, PdfRef> _fontStreams = new Dictionary<string, PdfRef>(StringComparer.Ordinal);
        /// <summary>
        /// Slot key to the parsed replacement program; keys are "pc:" plus a file name, or a
        /// built-in file name.
        /// </summary>
        private readonly Dictionary<string, TrueTypeFont> _ttfs = new Dictionary<string, TrueTypeFont>(StringComparer.Ordinal);
        /// <summary>
        /// Dictionaries that Bezoek has already handled, which also keeps shared sub-dictionaries
        /// from being fixed twice.
        /// </summary>
        private readonly HashSet<PdfDict> _gedaan = new HashSet<PdfDict>();
        /// <summary>
        /// Cleared by Font and Beoordeel when a font cannot be mapped to Unicode; when false, a
        /// requested level U is lowered to B.
        /// </summary>
        private bool _alleFontsUnicode = true;
        /// <summary>
        /// File specifications already added to the catalog AF array, compared by object number.
        /// </summary>
        private readonly List<PdfRef> _af = new List<PdfRef>();
        /// <summary>
        /// Sorted base font names lacking Unicode, joined into the level B warning.
        /// </summary>
        private readonly SortedSet<string> _zonderUnicode = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Embedded simple fonts with Differences and no ToUnicode; Beoordeel judges each of their
        /// drawn codes through CoderingKent.
        /// </summary>
        private readonly HashSet<PdfDict> _perCodeToetsen = new HashSet<PdfDict>();
        /// <summary>
        /// Action types (the S entry) that VerbodenActie always treats as forbidden.
        /// </summary>
        private static readonly HashSet<string> VerbodenActies = new HashSet<string>(StringComparer.Ordinal)
            { "JavaScript", "Launch", "Sound", "Movie", "ResetForm", "ImportData", "SetOCGState", "Rendition", "Trans", "GoTo3DView", "Hide", "RichMediaExecute" };
        /// <summary>
        /// Annotation subtypes that Annotatie always removes.
        /// </summary>
        private static readonly HashSet<string> VerbodenAnnotaties = new HashSet<string>(StringComparer.Ordinal)
            { "Sound", "Movie", "Screen", "3D", "RichMedia" };
        /// <summary>
        /// The AFRelationship values BijlageOpOrde keeps; any other value becomes Unspecified.
        /// </summary>
        private static readonly HashSet<string> Relaties = new HashSet<string>(StringComparer.Ordinal)
            { "Source", "Data", "Alternative", "Supplement", "EncryptedPayload", "FormData", "Schema", "Unspecified" };

        public PdfA2Converter(PdfDocument doc, PdfABijlagen bijlagen)
        {
            _doc = doc;
            _bijlagen = bijlagen;
        }

        /// <summary>
        /// Runs the whole conversion once and returns _r. Gelukt is true only when no step called
        /// Blokkeer, and only then is XMP metadata written.
        /// </summary>
        public PdfAResultaat Uitvoeren(int part, string conformance)
        {
            // A request for part 1 is carried out as part 2, and the change is logged.
            if (part < 2)
            {
                _r.Wijzigingen.Add("PDF/A-1 gevraagd; gemaakt als PDF/A-2, want niveau 1 verbiedt transparantie");
                part = 2;
            }
            _r.Part = part;
            // Any conformance other than "U" is made "B".
            _r.Conformance = conformance == "U" ? "U" : "B";
            List<string> bijlagen = BijlageNamen(_doc);
            // When the document has attachments and the mode is the enum's default value, a part
            // below 3 is raised to 3.
            if (bijlagen.Count > 0 && _bijlagen == default(PdfABijlagen) && _r.Part < 3)
            {
                _r.Part = 3;
                Wijz("het document bevat " + bijlagen.Count + " bijlage(n) (" + string.Join(", ", bijlagen) + "); opgeslagen als PDF/A-3, dat bijlagen toestaat");
            }
            // The first exception ends the remaining steps and becomes a blocking message, so the
            // result then fails.
            try
            {
                Catalogus();
                Paginas();
                // The usage scan must run before AlleObjecten, because Font uses _gebruikteCodes
                // to decide whether an unembedded font can stay as it is.
                VerzamelGebruik();
                HerstelLigaturen();
                AlleObjecten();
                // UnicodeDekking calls VerzamelGebruik again, but that returns at once because
                // _gebruikGelezen is set. The codes judged are therefore those read before the
                // ligature repair and the object walk.
                UnicodeDekking();
                Kleur();
                Metadata();
            }
            catch (Exception ex)
            {
                Blokkeer("pdfa_err_unexpected", "onverwachte fout in de PDF/A-stap: " + ex.Message, ex.Message);
            }
            // Level U is dropped to B when any font lacks Unicode, with a warning naming the
            // fonts.
            if (_r.Conformance == "U" && !_alleFontsUnicode)
            {
                _r.Wijzigingen.Add("niveau U gevraagd, maar niet elk font heeft een Unicode-koppeling; gemaakt als B");
                _r.Conformance = "B";
                string fonts = _zonderUnicode.Count > 0 ? string.Join(", ", _zonderUnicode) : "?";
                Waarschuw("pdfa_warn_level_b", "opgeslagen als PDF/A-" + _r.Part + "b in plaats van " + _r.Part + "u: bij font " + fonts + " is niet voor elk teken bekend welke tekst het is; het document ziet er hetzelfde uit, maar kopiëren en zoeken is daar niet betrouwbaar", fonts, _r.Part);
            }
            // When the conversion fails, any Metadata entry is removed from the catalog, so no XMP
            // claims PDF/A.
            _r.Gelukt = _r.Meldingen.Count == 0;
            if (_r.Gelukt) SchrijfXmp();
            else _doc.Catalog?.Remove("Metadata");
            return _r;
        }

        /// <summary>
        /// Looks for DeviceCMYK in three places: the name under colour-space keys, or inside any
        /// array or dictionary value, of any object; the operators in page contents; and the
        /// operators in Form, tiling-pattern and Type3 streams. The first hit returns true.
        /// </summary>
        private bool GebruiktDeviceCmyk()
        {
            foreach (PdfObject o in _doc.Objects.Values)
                if (BevatNaam(o, "DeviceCMYK", 0)) return true;
            foreach (PdfPage p in _doc.Pages)
                if (InhoudGebruiktCmyk(_doc.PageContentBytes(p.Dict))) return true;
            foreach (PdfObject o in _doc.Objects.Values)
            {
                PdfStream st = o as PdfStream;
                if (st == null) continue;
                bool vorm = st.Dict.NameValue("Subtype") == "Form" || st.Dict.IntValue("PatternType", 0) == 1 || st.Dict.Has("CharProcs");
                if (!vorm) continue;
                byte[] e;
                try { e = st.GetDecoded(_doc.Resolve); } catch (Exception) { continue; }
                if (InhoudGebruiktCmyk(e)) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true on a k or K operator, or on cs or CS right after the name DeviceCMYK.
        /// Content that cannot be tokenized counts as not using CMYK.
        /// </summary>
        private static bool InhoudGebruiktCmyk(byte[] a)
        {
            List<TextExtract.CsToken> toks;
            try { toks = TextExtract.ContentTokenizer.Tokenize(a); } catch (Exception) { return false; }
            TextExtract.CsToken vorige = null;
            foreach (TextExtract.CsToken t in toks)
            {
                if (t.Type == TextExtract.CsToken.Kind.Operator)
                {
                    if (t.Text == "k" || t.Text == "K") return true; // vullen/lijnen in DeviceCMYK
                    if ((t.Text == "cs" || t.Text == "CS") && vorige != null
                        && vorige.Type == TextExtract.CsToken.Kind.Name
                        && vorige.Text == "DeviceCMYK") return true;
                }
                vorige = t;
            }
            return false;
        }
        /// <summary>
        /// Searches direct values only, because a reference is not resolved. It recurses into
        /// colour-space keys and into every array or dictionary value, to depth 40. For example,
        /// /ColorSpace /DeviceCMYK in a resource dictionary returns true.
        /// </summary>
        private bool BevatNaam(PdfObject o, string naam, int diepte)
        {
            if (o == null || diepte > 40) return false;
            PdfName n = o as PdfName;
            if (n != null) return n.Value == naam;
            PdfStream st = o as PdfStream;
            PdfDict d = st != null ? st.Dict : o as PdfDict;
            if (d != null)
                foreach (KeyValuePair<string, PdfObject> kv in d.Items)
                    if (kv.Key == "ColorSpace" || kv.Key == "CS" || kv.Key == "Alternate"
                        || kv.Key == "DefaultCMYK" || kv.Key == "Group" || kv.Key == "ColorSpace"
                        || kv.Value is PdfArray || kv.Value is PdfDict)
                        if (BevatNaam(kv.Value, naam, diepte + 1)) return true;
            PdfArray ar = o as PdfArray;
            if (ar != null) foreach (PdfObject it in ar.Items) if (BevatNaam(it, naam, diepte + 1)) return true;
            return false;
        }
        /// <summary>
        /// Yields each distinct resource dictionary used by pages (their own or inherited) and by
        /// Form, tiling-pattern and Type3 streams. Missing ones are created and attached as it
        /// goes. The iterator is lazy, so these additions happen only as the caller advances.
        /// </summary>
        private IEnumerable<PdfDict> AlleResources()
        {
            HashSet<PdfDict> gezien = new HashSet<PdfDict>();
            foreach (PdfPage p in _doc.Pages)
            {
                PdfDict res = _doc.ResolveDict(p.Dict.Get("Resources"));
                if (res == null && p.Resources != null) res = _doc.ResolveDict(p.Resources);
                if (res == null) { res = new PdfDict(); p.Dict.Set("Resources", res); }
                if (gezien.Add(res)) yield return res;
            }
            foreach (PdfObject o in new List<PdfObject>(_doc.Objects.Values))
            {
                PdfStream st = o as PdfStream;
                if (st == null) continue;
                bool vorm = st.Dict.NameValue("Subtype") == "Form" || st.Dict.IntValue("PatternType", 0) == 1 || st.Dict.Has("CharProcs");
                if (!vorm) continue;
                PdfDict res = _doc.ResolveDict(st.Dict.Get("Resources"));
                if (res == null) { res = new PdfDict(); st.Dict.Set("Resources", res); }
                if (gezien.Add(res)) yield return res;
            }
        }
        /// <summary>
        /// Stamps the producer and makes sure an Info dictionary exists. CreationDate is replaced
        /// by the current time when it is not a direct string or DatumIso cannot read it, and
        /// ModDate is always set to the current time. Trapped is removed unless it is the name
        /// True, False or Unknown.
        /// </summary>
        private void Metadata()
        {
            _doc.StempelProducent();
            PdfDict info = _doc.EnsureInfo();
            string nu = "D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + TzPdf(DateTime.Now);
            if (!(info.Get("CreationDate") is PdfString) || DatumIso(((PdfString)info.Get("CreationDate")).Text) == null)
                info.Set("CreationDate", new PdfString(nu));
            info.Set("ModDate", new PdfString(nu));
            PdfObject trap = info.Get("Trapped");
            if (trap != null && (!(trap is PdfName) || (((PdfName)trap).Value != "True" && ((PdfName)trap).Value != "False" && ((PdfName)trap).Value != "Unknown")))
                info.Remove("Trapped");
        }
        /// <summary>
        /// Builds the XMP packet from the same Info values that Metadata just set, so the Info
        /// dictionary and XMP agree. Elements whose source is empty or unparsable are left out. The
        /// pdfaid part and conformance come from _r after any downgrade.
        /// </summary>
        private void SchrijfXmp()
        {
            PdfDict info = _doc.EnsureInfo();
            string titel = Tekst(info, "Title"), auteur = Tekst(info, "Author"), onderwerp = Tekst(info, "Subject"),
                   trefwoorden = Tekst(info, "Keywords"), maker = Tekst(info, "Creator"), maker2 = Tekst(info, "Producer");
            string aangemaakt = DatumIso(Tekst(info, "CreationDate")), gewijzigd = DatumIso(Tekst(info, "ModDate"));
            StringBuilder xml = new StringBuilder();
            xml.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
            xml.Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n");
            xml.Append(" <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n");
            xml.Append("  <rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\">\n");
            xml.Append("   <pdfaid:part>").Append(_r.Part).Append("</pdfaid:part>\n");
            xml.Append("   <pdfaid:conformance>").Append(_r.Conformance).Append("</pdfaid:conformance>\n");
            xml.Append("  </rdf:Description>\n");
            xml.Append("  <rdf:Description rdf:about=\"\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n");
            if (titel.Length > 0) xml.Append("   <dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(Esc(titel)).Append("</rdf:li></rdf:Alt></dc:title>\n");
            if (auteur.Length > 0) xml.Append("   <dc:creator><rdf:Seq><rdf:li>").Append(Esc(auteur)).Append("</rdf:li></rdf:Seq></dc:creator>\n");
            if (onderwerp.Length > 0) xml.Append("   <dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(Esc(onderwerp)).Append("</rdf:li></rdf:Alt></dc:description>\n");
            xml.Append("  </rdf:Description>\n");
            xml.Append("  <rdf:Description rdf:about=\"\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\">\n");
            if (maker.Length > 0) xml.Append("   <xmp:CreatorTool>").Append(Esc(maker)).Append("</xmp:CreatorTool>\n");
            if (aangemaakt != null) xml.Append("   <xmp:CreateDate>").Append(aangemaakt).Append("</xmp:CreateDate>\n");
            if (gewijzigd != null) xml.Append("   <xmp:ModifyDate>").Append(gewijzigd).Append("</xmp:ModifyDate>\n");
            xml.Append("  </rdf:Description>\n");
            xml.Append("  <rdf:Description rdf:about=\"\" xmlns:pdf=\"http://ns.adobe.com/pdf/1.3/\">\n");
            if (maker2.Length > 0) xml.Append("   <pdf:Producer>").Append(Esc(maker2)).Append("</pdf:Producer>\n");
            if (trefwoorden.Length > 0) xml.Append("   <pdf:Keywords>").Append(Esc(trefwoorden)).Append("</pdf:Keywords>\n");
            xml.Append("  </rdf:Description>\n");
            xml.Append(" </rdf:RDF>\n</x:xmpmeta>\n");
            // Blank padding followed by an end="w" trailer leaves room for later edits to the
            // packet in place.
            xml.Append(new string(' ', 2000)).Append("\n<?xpacket end=\"w\"?>");
            PdfDict d = new PdfDict();
            d.Set("Type", new PdfName("Metadata"));
            d.Set("Subtype", new PdfName("XML"));
            byte[] bytes = new UTF8Encoding(false).GetBytes(xml.ToString());
            PdfStream st = PdfStream.FromPlain(d, bytes, false);
            _doc.Catalog.Set("Metadata", new PdfRef(_doc.AddObject(st), 0));
        }
        /// <summary>
        /// A missing or non-string entry gives "".
        /// </summary>
        private string Tekst(PdfDict d, string sleutel)
        {
            PdfString s = _doc.Resolve(d.Get(sleutel)) as PdfString;
            return s != null ? s.Text : "";
        }
        /// <summary>
        /// Converts a PDF date to the ISO 8601 form used by XMP. For example,
        /// D:YYYYMMDDHHmmSS+HH'mm' becomes YYYY-MM-DDTHH:mm:SS+HH:mm. A missing month or day
        /// defaults to 01 and missing time parts to 00. Only year, month and day are checked as
        /// numbers and range; the time digits are copied as they stand. Input shorter than four
        /// characters returns null.
        /// </summary>
        private static string DatumIso(string pdf)
        {
            if (string.IsNullOrEmpty(pdf)) return null;
            string t = pdf.StartsWith("D:") ? pdf.Substring(2) : pdf;
            if (t.Length < 4) return null;
            string jjjj = t.Substring(0, 4), mm = t.Length >= 6 ? t.Substring(4, 2) : "01", dd = t.Length >= 8 ? t.Substring(6, 2) : "01";
            string hh = t.Length >= 10 ? t.Substring(8, 2) : "00", mi = t.Length >= 12 ? t.Substring(10, 2) : "00", ss = t.Length >= 14 ? t.Substring(12, 2) : "00";
            int check;
            if (!int.TryParse(jjjj, out check) || !int.TryParse(mm, out check) || !int.TryParse(dd, out check)) return null;
            if (int.Parse(mm) < 1 || int.Parse(mm) > 12 || int.Parse(dd) < 1 || int.Parse(dd) > 31) return null;
            string tz = "";
            if (t.Length >= 15)
            {
                char teken = t[14];
                if (teken == 'Z') tz = "Z";
                else if ((teken == '+' || teken == '-') && t.Length >= 17)
                {
                    // The offset hours are at positions 15–16, and the minutes at 18–19 after the
                    // apostrophe. When the minutes are missing, 00 is used.
                    string uh = t.Substring(15, 2);
                    string um = t.Length >= 20 ? t.Substring(18, 2) : "00";
                    tz = teken + uh + ":" + um;
                }
            }
            return jjjj + "-" + mm + "-" + dd + "T" + hh + ":" + mi + ":" + ss + tz;
        }

        /// <summary>
        /// Formats the local UTC offset at d as +HH'mm' or -HH'mm'. Duration makes the hour and
        /// minute fields positive, so the sign is written only once.
        /// </summary>
        private static string TzPdf(DateTime d)
        {
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(d);
            string teken = off < TimeSpan.Zero ? "-" : "+";
            off = off.Duration();
            return teken + off.Hours.ToString("00", CultureInfo.InvariantCulture) + "'" + off.Minutes.ToString("00", CultureInfo.InvariantCulture) + "'";
        }
        /// <summary>
        /// Only &amp;, &lt; and &gt; are escaped, because the values are written as element text,
        /// not as attributes.
        /// </summary>
        private static string Esc(string s) { return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); }
        /// <summary>
        /// Invariant culture with at most one decimal, used in messages.
        /// </summary>
        private static string N(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Identical change messages are recorded only once.
        /// </summary>
        private void Wijz(string m) { if (!_r.Wijzigingen.Contains(m)) _r.Wijzigingen.Add(m); }
        /// <summary>
        /// Each call adds a message and its key with arguments; any call makes Uitvoeren report
        /// failure and skip the XMP.
        /// </summary>
        private void Blokkeer(string sleutel, string m, params object[] args)
        {
            _r.Meldingen.Add(m);
            _r.Redenen.Add(new KeyValuePair<string, object[]>(sleutel, args ?? new object[0]));
        }
        private void UnicodeDekking() { VerzamelGebruik(); Beoordeel(); }

        /// <summary>
        /// A failed ligature repair is ignored and leaves the document unchanged by this step;
        /// otherwise its details go into the change log.
        /// </summary>
        private void HerstelLigaturen()
        {
            UnicodeHerstel.Resultaat uh;
            try { uh = UnicodeHerstel.Herstel(_doc); } catch (Exception) { return; }
            foreach (string d in uh.Details) Wijz(d);
        }
        /// <summary>
        /// Set once the scan has run, so later calls do nothing.
        /// </summary>
        private bool _gebruikGelezen;
        /// <summary>
        /// Cleared when any content or form could not be read, or forms nest too deeply;
        /// GebruikBetrouwbaar then distrusts the scan.
        /// </summary>
        private bool _gebruikVolledig = true;
        /// <summary>
        /// For each font dictionary, the set of codes its text actually draws.
        /// </summary>
        private readonly Dictionary<PdfDict, HashSet<int>> _gebruikteCodes = new Dictionary<PdfDict, HashSet<int>>();
        /// <summary>
        /// Forms already read, so a shared or cyclic form is read only once.
        /// </summary>
        private readonly HashSet<PdfStream> _gelezenVormen = new HashSet<PdfStream>();
        /// <summary>
        /// Reads every page's content with that page's resources, then each annotation appearance
        /// stream, whether it sits directly under N, R or D or inside a state dictionary. The
        /// page's resources serve as the fallback for those streams. A page whose content throws
        /// marks the scan incomplete, and the scan goes on.
        /// </summary>
        private void VerzamelGebruik()
        {
            if (_gebruikGelezen) return;
            _gebruikGelezen = true;
            foreach (PdfPage p in _doc.Pages)
            {
                PdfDict res = _doc.ResolveDict(p.Dict.Get("Resources")) ?? (p.Resources != null ? _doc.ResolveDict(p.Resources) : null);
                try { LeesCodes(_doc.PageContentBytes(p.Dict), res, 0); }
                catch (Exception) { _gebruikVolledig = false; }
                PdfArray annots = _doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                foreach (PdfObject ao in annots.Items)
                {
                    PdfDict ad = _doc.ResolveDict(ao);
                    PdfDict ap = ad != null ? _doc.ResolveDict(ad.Get("AP")) : null;
                    if (ap == null) continue;
                    foreach (PdfObject verw in ap.Items.Values)
                    {
                        PdfObject o = _doc.Resolve(verw);
                        if (o is PdfStream) LeesVorm((PdfStream)o, res, 1);
                        else if (o is PdfDict) foreach (PdfObject sub in ((PdfDict)o).Items.Values)
                        {
                            PdfStream s = _doc.Resolve(sub) as PdfStream;
                            if (s != null) LeesVorm(s, res, 1);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A form without its own Resources uses the inherited ones. Because each form is read only
        /// once, a form used from several places is scanned with the resources of the first.
        /// </summary>
        private void LeesVorm(PdfStream vorm, PdfDict geerfd, int diepte)
        {
            if (diepte > 12) { _gebruikVolledig = false; return; }
            if (!_gelezenVormen.Add(vorm)) return;
            PdfDict res = _doc.ResolveDict(vorm.Dict.Get("Resources")) ?? geerfd;
            try { LeesCodes(vorm.GetDecoded(_doc.Resolve), res, diepte); }
            catch (Exception) { _gebruikVolledig = false; }
        }
        /// <summary>
        /// begin marks the first operand of the current operator. For Tf the font name is that
        /// first operand and the size follows it. Strings in the operands of a text-showing
        /// operator are recorded against the current font. A Do on a Form XObject reads that form
        /// with the current resources as fallback. The font is kept across q/Q and BT, because no
        /// graphics state stack is tracked.
        /// </summary>
        private void LeesCodes(byte[] inhoud, PdfDict res, int diepte)
        {
            if (inhoud == null || inhoud.Length == 0) return;
            List<TextExtract.CsToken> toks = TextExtract.ContentTokenizer.Tokenize(inhoud);
            PdfDict fontDict = null;
            int begin = 0;
            for (int i = 0; i < toks.Count; i++)
            {
                if (toks[i].Type != TextExtract.CsToken.Kind.Operator) continue;
                string op = toks[i].Text;
                if (op == "Tf")
                {
                    if (i - begin >= 2 && toks[begin].Type == TextExtract.CsToken.Kind.Name && res != null)
                    {
                        PdfDict fonten = _doc.ResolveDict(res.Get("Font"));
                        fontDict = fonten != null ? _doc.ResolveDict(fonten.Get(toks[begin].Text)) : null;
                    }
                }
                else if (op == "Tj" || op == "'" || op == "\"" || op == "TJ")
                {
                    // Every string operand is noted, including those inside a TJ array.
                    for (int j = begin; j < i; j++)
                        if (toks[j].Type == TextExtract.CsToken.Kind.String) Noteer(fontDict, toks[j].Str);
                }
                else if (op == "Do")
                {
                    if (i - begin >= 1 && toks[i - 1].Type == TextExtract.CsToken.Kind.Name && res != null)
                    {
                        PdfDict x = _doc.ResolveDict(res.Get("XObject"));
                        PdfStream st = x != null ? _doc.Resolve(x.Get(toks[i - 1].Text)) as PdfStream : null;
                        if (st != null && st.Dict.NameValue("Subtype") == "Form") LeesVorm(st, res, diepte + 1);
                    }
                }
                begin = i + 1;
            }
        }
        /// <summary>
        /// Records the codes in one shown string. A Type0 font with Identity-H or Identity-V
        /// contributes two-byte big-endian codes, so bytes 00 41 00 42 give 0x41 and 0x42, and an
        /// odd trailing byte is ignored. A Type0 font with another CMap gets an empty set. A simple
        /// font adds each byte.
        /// </summary>
        private void Noteer(PdfDict font, byte[] b)
        {
            if (font == null || b == null) return;
            HashSet<int> h;
            if (!_gebruikteCodes.TryGetValue(font, out h)) _gebruikteCodes[font] = h = new HashSet<int>();
            if (font.NameValue("Subtype") == "Type0")
            {
                string e = font.NameValue("Encoding");
                if (e != "Identity-H" && e != "Identity-V") return;
                for (int i = 0; i + 1 < b.Length; i += 2) h.Add(b[i] << 8 | b[i + 1]);
            }
            else foreach (byte c in b) h.Add(c);
        }
        /// <summary>
        /// Judges each font that drew codes. Without ToUnicode, only fonts queued in
        /// _perCodeToetsen are judged here, and one code the encoding cannot name flags the font.
        /// With ToUnicode, any code lacking a valid mapping flags the font; for a simple font the
        /// encoding may supply it instead. Up to twelve missing codes are logged in hex, four
        /// digits for Type0 and two otherwise.
        /// </summary>
        private void Beoordeel()
        {
            foreach (KeyValuePair<PdfDict, HashSet<int>> kv in _gebruikteCodes)
            {
                PdfDict font = kv.Key;
                if (kv.Value.Count == 0) continue;
                PdfStream tu = _doc.Resolve(font.Get("ToUnicode")) as PdfStream;
                if (tu == null)
                {
                    if (!_perCodeToetsen.Contains(font)) continue;
                    foreach (int code in kv.Value) if (!CoderingKent(font, code)) { _alleFontsUnicode = false; _zonderUnicode.Add(Basis(font)); break; }
                    continue;
                }
                Dictionary<int, string> cmap;
                // A ToUnicode stream that cannot be decoded or parsed flags the font as lacking
                // Unicode.
                try { cmap = TextExtract.TextExtractor.ParseToUnicode(tu.GetDecoded(_doc.Resolve)); } catch (Exception) { _alleFontsUnicode = false; _zonderUnicode.Add(Basis(font)); continue; }
                bool twee = font.NameValue("Subtype") == "Type0";
                List<string> onbekend = new List<string>();
                foreach (int code in kv.Value)
                {
                    string u;
                    if (!cmap.TryGetValue(code, out u) || !GeldigeUnicode(u))
                    {
                        if (twee || !CoderingKent(font, code)) onbekend.Add(twee ? code.ToString("X4") : code.ToString("X2"));
                    }
                }
                if (onbekend.Count > 0)
                {
                    onbekend.Sort(StringComparer.Ordinal);
                    _alleFontsUnicode = false;
                    _zonderUnicode.Add(Basis(font));
                    Wijz("font " + Basis(font) + ": geen geldige Unicode-koppeling voor gebruikte code(s) " + string.Join(" ", onbekend.GetRange(0, Math.Min(12, onbekend.Count))) + (onbekend.Count > 12 ? " ..." : ""));
                }
                // Errors in the look-alike check are ignored, so it can only add a warning.
                try { Verdacht(font, cmap, kv.Value, twee); } catch (Exception) { }
            }
        }
        /// <summary>
        /// An empty mapping is not usable, and neither is one that contains NUL, U+FEFF or U+FFFE.
        /// </summary>
        private static bool GeldigeUnicode(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (c == '\0' || c == '\uFEFF' || c == '\uFFFE') return false;
            return true;
        }
        // Enkelbytesfont: beschouwbaar als WinAnsi/MacRoman
        private bool CoderingKent(PdfDict font, int code)
        {
            // An entry in Differences decides on its own; the first name found at the code is
            // used. A code absent from Differences falls back to BaseEncoding, and an encoding
            // dictionary without one knows nothing. Codes below 32 never count as known.
            PdfObject e = _doc.Resolve(font.Get("Encoding"));
            string basis = e is PdfName ? ((PdfName)e).Value : null;
            PdfDict enc = e as PdfDict;
            if (enc != null)
            {
                PdfArray verschillen = _doc.Resolve(enc.Get("Differences")) as PdfArray;
                if (verschillen != null)
                {
                    int positie = 0;
                    foreach (PdfObject o in verschillen.Items)
                    {
                        PdfObject p = _doc.Resolve(o);
                        if (p is PdfNumber) positie = ((PdfNumber)p).Int;
                        else if (p is PdfName)
                        {
                            if (positie == code) return AglNamen.Unicode(((PdfName)p).Value) > 0;
                            positie++;
                        }
                    }
                }
                basis = enc.NameValue("BaseEncoding");
            }
            if (basis == "WinAnsiEncoding") return code >= 32 && AglNamen.WinAnsi(code) > 0;
            if (basis == "MacRomanEncoding") return code >= 32 && AglNamen.MacRoman(code) > 0;
            return false;
        }
        /// <summary>
        /// Warns when one letter or digit in ToUnicode is drawn by more than one distinct glyph
        /// outline, for example two codes that both copy as "A" but show different shapes. Only
        /// TrueType and CIDFontType2 fonts with FontFile2 are examined. Outlines are compared as
        /// their raw glyf bytes, and a missing or empty glyph is skipped.
        /// </summary>
        private void Verdacht(PdfDict font, Dictionary<int, string> cmap, HashSet<int> codes, bool twee)
        {
            PdfDict fd;
            PdfDict cidFont = null;
            if (twee)
            {
                PdfArray da = _doc.Resolve(font.Get("DescendantFonts")) as PdfArray;
                cidFont = da != null && da.Count > 0 ? _doc.ResolveDict(da[0]) : null;
                if (cidFont == null || cidFont.NameValue("Subtype") != "CIDFontType2") return;
                fd = _doc.ResolveDict(cidFont.Get("FontDescriptor"));
            }
            else
            {
                if (font.NameValue("Subtype") != "TrueType") return;
                fd = _doc.ResolveDict(font.Get("FontDescriptor"));
            }
            PdfStream ff = fd != null ? _doc.Resolve(fd.Get("FontFile2")) as PdfStream : null;
            if (ff == null) return;
            GlyfBron bron = GlyfBron.Laad(ff.GetDecoded(_doc.Resolve));
            if (bron == null) return;
            byte[] lu = null;
            if (cidFont != null)
            {
                PdfStream a = _doc.Resolve(cidFont.Get("CIDToGIDMap")) as PdfStream;
                if (a != null) lu = a.GetDecoded(_doc.Resolve);
            }
            Dictionary<string, HashSet<string>> bezet = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (int code in codes)
            {
                string u;
                if (!cmap.TryGetValue(code, out u) || u.Length != 1 || !char.IsLetterOrDigit(u[0])) continue;
                int gid;
                // For a CID font, the glyph comes from the CIDToGIDMap stream, or equals the code
                // when there is none; a code past the end of the map gives -1 and is skipped.
                if (twee) gid = lu == null ? code : 2 * code + 1 < lu.Length ? lu[2 * code] << 8 | lu[2 * code + 1] : -1;
                else gid = bron.GidVoorCode(code);
                if (gid <= 0) continue;
                byte[] glyf = bron.Glyph(gid);
                if (glyf == null || glyf.Length == 0) continue;
                HashSet<string> omtrekken;
                if (!bezet.TryGetValue(u, out omtrekken)) bezet[u] = omtrekken = new HashSet<string>(StringComparer.Ordinal);
                omtrekken.Add(Convert.ToBase64String(glyf));
            }
            List<string> dubbel = new List<string>();
            foreach (KeyValuePair<string, HashSet<string>> kv in bezet)
                if (kv.Value.Count > 1) dubbel.Add(kv.Key);
            if (dubbel.Count == 0) return;
            dubbel.Sort(StringComparer.Ordinal);
            string teken = string.Join(" ", dubbel);
            Waarschuw("pdfa_warn_unicode_suspect", "font " + Basis(font) + ": verschillende tekens worden bij kopiëren hetzelfde (" + teken + "); gekopieerde of doorzochte tekst kan afwijken van wat er staat", Basis(font), teken);
        }
        /// <summary>
        /// Reads the few TrueType tables needed to fetch raw glyph data and map codes to glyphs.
        /// Table offsets come from the 16-byte directory entries that start at byte 12. The loca
        /// format is read from head and the glyph count from maxp. Only the (3,0), (1,0) and (3,1)
        /// cmap subtables are loaded. Any read past the data makes Laad return null.
        /// </summary>
        internal sealed class GlyfBron
        {
            private byte[] _d;
            private int _glyf, _locaFormaat, _loca, _aantal;
            private readonly Dictionary<int, int> _c30 = new Dictionary<int, int>(), _c10 = new Dictionary<int, int>(), _c31 = new Dictionary<int, int>();
            public static GlyfBron Laad(byte[] a)
            {
                try
                {
                    GlyfBron b = new GlyfBron(); b._d = a;
                    int n = U16(a, 4), cmap = -1, head = -1, maxp = -1;
                    for (int i = 0; i < n; i++)
                    {
                        int p = 12 + 16 * i;
                        string tag = Encoding.ASCII.GetString(a, p, 4);
                        int off = (int)U32(a, p + 8);
                        if (tag == "cmap") cmap = off;
                        else if (tag == "head") head = off;
                        else if (tag == "maxp") maxp = off;
                        else if (tag == "loca") b._loca = off;
                        else if (tag == "glyf") b._glyf = off;
                    }
                    // cmap, head and maxp must all be present, and glyf and loca must sit at
                    // nonzero offsets.
                    if (cmap < 0 || head < 0 || maxp < 0 || b._glyf <= 0 || b._loca <= 0) return null;
                    b._locaFormaat = S16(a, head + 50);
                    b._aantal = U16(a, maxp + 4);
                    int t = U16(a, cmap + 2);
                    for (int i = 0; i < t; i++)
                    {
                        int pl = U16(a, cmap + 4 + 8 * i), enc = U16(a, cmap + 6 + 8 * i), o = cmap + (int)U32(a, cmap + 8 + 8 * i);
                        Dictionary<int, int> dict = pl == 3 && enc == 0 ? b._c30 : pl == 1 && enc == 0 ? b._c10 : pl == 3 && enc == 1 ? b._c31 : null;
                        if (dict != null) LeesSub(a, o, dict);
                    }
                    return b;
                }
                catch (Exception) { return null; }
            }
            /// <summary>
            /// Fills map from one cmap subtable in format 0, 6, 12 or 4; other formats add nothing.
            /// For format 0, each of the 256 bytes is a glyph index.
            /// </summary>
            internal static void LeesSub(byte[] a, int o, Dictionary<int, int> map)
            {
                int f = U16(a, o);
                if (f == 0) { for (int i = 0; i < 256; i++) map[i] = a[o + 6 + i]; }
                else if (f == 6)
                {
                    int first = U16(a, o + 6), n = U16(a, o + 8);
                    for (int i = 0; i < n; i++) map[first + i] = U16(a, o + 10 + 2 * i);
                }
                else if (f == 12)
                {
                    // Format 12 has the group count at +12 and 12-byte groups (first code, last
                    // code, first glyph ID) from +16; a group of more than 65536 codes is skipped.
                    int n = (int)U32(a, o + 12);
                    for (int i = 0; i < n; i++)
                    {
                        int p = o + 16 + 12 * i, start = (int)U32(a, p), end = (int)U32(a, p + 4), g = (int)U32(a, p + 8);
                        if (end < start || end - start > 65536) continue;
                        for (int c = start; c <= end; c++) map[c] = g + c - start;
                    }
                }
                else if (f == 4)
                {
                    // For format 4, segCountX2/2 gives k segments. The end codes start at +14,
                    // then a 2-byte pad, then the start codes, the deltas and the range offsets,
                    // each k entries long.
                    int k = U16(a, o + 6) / 2, endP = o + 14, startP = endP + 2 * k + 2, deltaP = startP + 2 * k, rangeP = deltaP + 2 * k;
                    for (int s = 0; s < k; s++)
                    {
                        int end = U16(a, endP + 2 * s), start = U16(a, startP + 2 * s), delta = S16(a, deltaP + 2 * s), range = U16(a, rangeP + 2 * s);
                        // A segment covering more than 4096 codes is skipped, and code 0xFFFF is
                        // never mapped.
                        if (end < start || end - start > 4096) continue;
                        for (int c = start; c <= end && c != 0xFFFF; c++)
                        {
                            int g;
                            // Without a range offset, the glyph is the code plus delta, modulo
                            // 65536. For example, code 0x41 with delta -29 gives glyph 0x24.
                            if (range == 0) g = (c + delta) & 0xFFFF;
                            else
                            {
                                // A range offset counts from the position of its own entry. A
                                // glyph found there is shifted by delta, while 0 stays .notdef.
                                int p2 = rangeP + 2 * s + range + 2 * (c - start);
                                g = p2 + 1 < a.Length ? U16(a, p2) : 0;
                                if (g != 0) g = (g + delta) & 0xFFFF;
                            }
                            map[c] = g;
                        }
                    }
                }
            }
            /// <summary>
            /// Tries the symbol subtable at 0xF000+code first, so code 0x41 in a symbol font looks
            /// up 0xF041. It then tries the plain code in (3,0), then the Mac subtable, then the
            /// Unicode subtable through the WinAnsi value of the code. A result of 0 counts as
            /// missing, and -1 is returned when nothing matches.
            /// </summary>
            public int GidVoorCode(int c)
            {
                int g;
                if (_c30.TryGetValue(0xF000 + c, out g) && g > 0) return g;
                if (_c30.TryGetValue(c, out g) && g > 0) return g;
                if (_c10.TryGetValue(c, out g) && g > 0) return g;
                if (_c31.TryGetValue(AglNamen.WinAnsi(c), out g) && g > 0) return g;
                return -1;
            }
            public byte[] Glyph(int gid)
            {
                if (gid < 0 || gid >= _aantal) return null;
                int b, e;
                // Short loca entries store offset/2, so they are doubled. Entries gid and gid+1
                // bound the glyph's bytes within glyf.
                if (_locaFormaat == 0) { b = U16(_d, _loca + 2 * gid) * 2; e = U16(_d, _loca + 2 * gid + 2) * 2; }
                else { b = (int)U32(_d, _loca + 4 * gid); e = (int)U32(_d, _loca + 4 * gid + 4); }
                // An empty range gives an empty array and an index outside the glyph count gives
                // null; Verdacht skips both.
                if (e <= b || _glyf + e > _d.Length) return new byte[0];
                byte[] o = new byte[e - b];
                Buffer.BlockCopy(_d, _glyf + b, o, 0, e - b);
                return o;
            }
            /// <summary>
            /// The readers are big-endian, as TrueType data is; S16 maps values of 32768 and above
            /// to negatives.
            /// </summary>
            private static int U16(byte[] a, int o) { return a[o] << 8 | a[o + 1]; }
            private static int S16(byte[] a, int o) { int v = U16(a, o); return v < 32768 ? v : v - 65536; }
            private static uint U32(byte[] a, int o) { return (uint)a[o] << 24 | (uint)a[o + 1] << 16 | (uint)a[o + 2] << 8 | a[o + 3]; }
        }
        /// <summary>
        /// Warnings are deduplicated by their message text; the key and arguments are stored
        /// alongside for each new one.
        /// </summary>
        private void Waarschuw(string sleutel, string m, params object[] args)
        {
            if (_r.WaarschuwingenNl.Contains(m)) return;
            _r.WaarschuwingenNl.Add(m);
            _r.Waarschuwingen.Add(new KeyValuePair<string, object[]>(sleutel, args ?? new object[0]));
        }

    }
}
