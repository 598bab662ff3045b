/*
 * Clears document structure that PDF/A forbids and fills in what it requires. Catalogus removes
 * encryption, document actions, JavaScript and XFA; handles embedded files by the _bijlagen mode;
 * refreshes form widget appearances; and names optional content. Paginas and Annotatie clean each
 * page and annotation, and GrotePagina shrinks oversized pages through UserUnit. AlleObjecten
 * walks every object once and hands fonts, ExtGStates and XObjects to their fixers. Kleur adds the
 * sRGB output intent, and a DefaultCMYK profile when DeviceCMYK is used. Kept attachments are
 * normalized by BijlageOpOrde and listed once in the catalog's AF array through _af; removed ones
 * are named in _r.BijlagenVerwijderd.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.PdfA
{
    internal sealed partial class PdfA2Converter
    {
        /// <summary>
        /// Lists attachment names from the EmbeddedFiles name tree and from FileAttachment
        /// annotations on every page. Uitvoeren calls it before any change, to decide whether to
        /// raise the part to 3. An annotation whose FS is missing is listed as "bijlage".
        /// </summary>
        public static List<string> BijlageNamen(PdfDocument doc)
        {
            List<string> namen = new List<string>();
            PdfDict cat = doc.Catalog;
            PdfDict names = cat != null ? doc.ResolveDict(cat.Get("Names")) : null;
            PdfDict ef = names != null ? doc.ResolveDict(names.Get("EmbeddedFiles")) : null;
            if (ef != null)
                LoopNaamboom(doc, ef, 0, delegate(string sleutel, PdfObject fsObj) { namen.Add(BijlageNaam(doc, doc.ResolveDict(fsObj), sleutel)); });
            foreach (PdfPage p in doc.Pages)
            {
                PdfArray annots = doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
                if (annots == null) continue;
                foreach (PdfObject o in annots.Items)
                {
                    PdfDict a = doc.ResolveDict(o);
                    if (a != null && a.NameValue("Subtype") == "FileAttachment")
                        namen.Add(BijlageNaam(doc, doc.ResolveDict(a.Get("FS")), "bijlage"));
                }
            }
            return namen;
        }
        /// <summary>
        /// Walks a name tree, calling actie for each key/value pair in Names and then descending
        /// into Kids. A key that is not a string is passed as "", and an unpaired last element is
        /// ignored. Recursion stops below depth 32, which also ends a Kids cycle.
        /// </summary>
        private static void LoopNaamboom(PdfDocument doc, PdfDict knoop, int diepte, Action<string, PdfObject> actie)
        {
            if (knoop == null || diepte > 32) return;
            PdfArray nm = doc.Resolve(knoop.Get("Names")) as PdfArray;
            if (nm != null) for (int i = 0; i + 1 < nm.Count; i += 2)
            {
                PdfString s = doc.Resolve(nm[i]) as PdfString;
                actie(s != null ? s.Text : "", nm[i + 1]);
            }
            PdfArray kids = doc.Resolve(knoop.Get("Kids")) as PdfArray;
            if (kids != null) foreach (PdfObject o in kids.Items) LoopNaamboom(doc, doc.ResolveDict(o), diepte + 1, actie);
        }
        /// <summary>
        /// Returns the first non-empty of UF, F, Unix and DOS; otherwise, or when fs is null, the
        /// given default.
        /// </summary>
        private static string BijlageNaam(PdfDocument doc, PdfDict fs, string standaard)
        {
            if (fs == null) return standaard;
            foreach (string sleutel in new string[] { "UF", "F", "Unix", "DOS" })
            {
                PdfString s = doc.Resolve(fs.Get(sleutel)) as PdfString;
                if (s != null && !string.IsNullOrEmpty(s.Text)) return s.Text;
            }
            return standaard;
        }
        /// <summary>
        /// Replaces OutputIntents with a single sRGB intent whose profile has N 3. Only when
        /// DeviceCMYK occurs anywhere is a CMYK ICC profile added, as DefaultCMYK, to each resource
        /// dictionary that lacks one. AlleResources creates a missing Resources dictionary, so
        /// every page and form ends up with a ColorSpace entry then.
        /// </summary>
        private void Kleur()
        {
            PdfDict cat = _doc.Catalog;
            PdfDict iccDict = new PdfDict();
            iccDict.Set("N", new PdfNumber(3));
            PdfRef prof = new PdfRef(_doc.AddObject(PdfStream.FromPlain(iccDict, IngebouwdeBronnen.SrgbProfiel(), true)), 0);
            PdfDict oi = new PdfDict();
            oi.Set("Type", new PdfName("OutputIntent"));
            oi.Set("S", new PdfName("GTS_PDFA1"));
            oi.Set("OutputConditionIdentifier", new PdfString("sRGB IEC61966-2.1"));
            oi.Set("RegistryName", new PdfString("http://www.color.org"));
            oi.Set("Info", new PdfString("sRGB IEC61966-2.1"));
            oi.Set("DestOutputProfile", prof);
            // Catalogus has already removed any existing OutputIntents, so this array is the only
            // output intent left.
            cat.Set("OutputIntents", new PdfArray(new PdfObject[] { new PdfRef(_doc.AddObject(oi), 0) }));
            if (!GebruiktDeviceCmyk()) return;
            PdfDict cmykDict = new PdfDict(); cmykDict.Set("N", new PdfNumber(4));
            _cmykIcc = new PdfRef(_doc.AddObject(PdfStream.FromPlain(cmykDict, IngebouwdeBronnen.CmykProfiel(), true)), 0);
            PdfArray vervang = new PdfArray(new PdfObject[] { new PdfName("ICCBased"), _cmykIcc });
            // One shared [/ICCBased profile] array object serves every resource dictionary.
            PdfRef vervangRef = new PdfRef(_doc.AddObject(vervang), 0);
            int gezet = 0;
            foreach (PdfDict res in AlleResources())
            {
                PdfDict cs = _doc.ResolveDict(res.Get("ColorSpace"));
                if (cs == null) { cs = new PdfDict(); res.Set("ColorSpace", cs); }
                // An existing DefaultCMYK is kept, and gezet counts only the dictionaries that
                // were filled in.
                if (!cs.Has("DefaultCMYK")) { cs.Set("DefaultCMYK", vervangRef); gezet++; }
            }
            Wijz("DeviceCMYK komt voor; DefaultCMYK-profiel gezet in " + gezet + " bronnenlijst(en)");
        }
        /// <summary>
        /// Runs first in Uitvoeren. It throws when there is no catalog, and Uitvoeren turns that
        /// into a blocking pdfa_err_unexpected.
        /// </summary>
        private void Catalogus()
        {
            PdfDict cat = _doc.Catalog;
            if (cat == null) throw new PdfException("document zonder Catalog");
            if (cat.Has("Version")) cat.Remove("Version");
            if (_doc.BronEncrypt != null)
                Waarschuw("pdfa_warn_encryption_removed", "het origineel was met een wachtwoord beveiligd; PDF/A staat geen beveiliging toe, dus deze kopie heeft geen wachtwoord meer");
            PdfRef encRef = _doc.BronEncrypt as PdfRef;
            // The encryption dictionary object is removed only when it is an indirect object still
            // present in the object table; the warning above is given either way.
            if (encRef != null && _doc.Objects.ContainsKey(encRef.Num)) { _doc.Objects.Remove(encRef.Num); Wijz("versleuteling van het origineel verwijderd (PDF/A staat geen versleuteling toe)"); }
            if (cat.Has("AA")) { cat.Remove("AA"); Wijz("extra acties van het document weggehaald"); }
            PdfDict oa = _doc.ResolveDict(cat.Get("OpenAction"));
            // OpenAction is removed only when its own action is forbidden. Forbidden actions
            // further down its Next chain are pruned in place by VerbodenActie.
            if (oa != null && VerbodenActie(oa)) { cat.Remove("OpenAction"); Wijz("openingsactie weggehaald"); }
            PdfDict names = _doc.ResolveDict(cat.Get("Names"));
            if (names != null)
            {
                if (names.Has("JavaScript")) { names.Remove("JavaScript"); Wijz("JavaScript weggehaald"); }
                if (names.Has("EmbeddedFiles"))
                {
                    PdfDict bijlagenBoom = _doc.ResolveDict(names.Get("EmbeddedFiles"));
                    // There are three modes: Weigeren blocks but leaves the files in place,
                    // Verwijderen records the names and deletes the tree with the catalog's AF,
                    // and any other mode keeps the files and normalizes them.
                    if (_bijlagen == PdfABijlagen.Weigeren)
                        Blokkeer("pdfa_err_embedded_files", "het document bevat ingesloten bestanden; die mogen in PDF/A alleen als ze zelf PDF/A zijn (niet gecontroleerd)");
                    else if (_bijlagen == PdfABijlagen.Verwijderen)
                    {
                        LoopNaamboom(_doc, bijlagenBoom, 0, delegate(string sl, PdfObject fsObj) { _r.BijlagenVerwijderd.Add(BijlageNaam(_doc, _doc.ResolveDict(fsObj), sl)); });
                        // The objects are deleted while names still holds the reference to the
                        // tree, and only then is the key removed.
                        VerwijderObjecten(names.Get("EmbeddedFiles"), 0); names.Remove("EmbeddedFiles");
                        cat.Remove("AF");
                        Wijz("bijlage(n) verwijderd: " + string.Join(", ", _r.BijlagenVerwijderd.ToArray()));
                    }
                    else LoopNaamboomSchrijfbaar(bijlagenBoom, 0);
                }
            }
            PdfDict af = _doc.ResolveDict(cat.Get("AcroForm"));
            if (af != null)
            {
                if (af.Has("XFA")) { af.Remove("XFA"); Wijz("XFA-formulier weggehaald, de gewone velden blijven"); }
                // NeedAppearances is dropped, so widgets must show their value themselves;
                // Weergave below brings stale text and button appearances in line.
                if (af.Has("NeedAppearances")) af.Remove("NeedAppearances");
                PdfArray velden = _doc.Resolve(af.Get("Fields")) as PdfArray;
                // Actions are stripped from the whole field tree in one pass before appearances
                // are checked in a second. An alignment of -1 means unset, and the widget treats
                // it as 0 (left).
                if (velden != null) foreach (PdfObject o in velden.Items) Veld(_doc.ResolveDict(o), 0);
                if (velden != null) foreach (PdfObject o in velden.Items) Weergave(_doc.ResolveDict(o), null, null, null, -1, "", 0);
            }
            PdfDict oc = _doc.ResolveDict(cat.Get("OCProperties"));
            if (oc != null)
            {
                if (oc.Has("Configs")) { oc.Remove("Configs"); Wijz("alternatieve laagconfiguraties weggehaald"); }
                PdfDict d = _doc.ResolveDict(oc.Get("D"));
                if (d != null && d.Has("AS")) d.Remove("AS");
		// The default configuration must have a string Name; "Standaard" is set when it has none.
		if (d != null && ! (_doc.Resolve(d.Get("Name")) is PdfString)) d.Set("Name", new PdfString("Standaard"));
                PdfArray ocgs = _doc.Resolve(oc.Get("OCGs")) as PdfArray;
		// Each optional content group without a Name gets "Laag".
		if (ocgs != null) foreach (PdfObject o in ocgs.Items) { PdfDict laag = _doc.ResolveDict(o); if (laag != null && !laag.Has("Name")) laag.Set("Name", new PdfString("Laag")); }
            }
            PdfDict ols = _doc.ResolveDict(cat.Get("Outlines"));
            if (ols != null) Bladwijzers(_doc.ResolveDict(ols.Get("First")), 0);
            // Existing output intents are dropped here; Kleur, which runs later in Uitvoeren,
            // writes the single replacement.
            cat.Remove("OutputIntents");
        }
        /// <summary>
        /// Deletes the indirect objects reachable from o through the listed attachment keys. It
        /// recurses first and removes o's own object number last. Direct dictionaries and arrays
        /// are searched but have nothing to remove, and references under other keys are left. Depth
        /// is capped at 40.
        /// </summary>
        private void VerwijderObjecten(PdfObject o, int diepte)
        {
            if (o == null || diepte > 40) return;
            PdfRef r = o as PdfRef;
            PdfObject resolved = _doc.Resolve(o);
            PdfStream st = resolved as PdfStream;
            PdfDict d = st != null ? st.Dict : resolved as PdfDict;
            if (d != null)
                foreach (string s in new string[] { "Kids", "Names", "EF", "F", "UF", "RF", "Params", "Limits" })
                {
                    PdfObject ch = d.Get(s);
                    if (ch is PdfRef || ch is PdfArray || ch is PdfDict) VerwijderObjecten(ch, diepte + 1);
                }
            PdfArray a = resolved as PdfArray;
            if (a != null) foreach (PdfObject ch in a.Items) if (ch is PdfRef || ch is PdfArray || ch is PdfDict) VerwijderObjecten(ch, diepte + 1);
            if (r != null) _doc.Objects.Remove(r.Num);
        }

        /// <summary>
        /// Visits every file specification in an EmbeddedFiles tree that is kept. A specification
        /// stored directly in the Names array is first turned into an indirect object and the array
        /// slot repointed, because AF entries and the _af check work by object number.
        /// </summary>
        private void LoopNaamboomSchrijfbaar(PdfDict k, int diepte)
        {
            if (k == null || diepte > 32) return;
            PdfArray nm = _doc.Resolve(k.Get("Names")) as PdfArray;
            if (nm != null) for (int i = 0; i + 1 < nm.Count; i += 2)
            {
                PdfRef fsRef = nm[i + 1] as PdfRef;
                PdfDict fs = _doc.ResolveDict(nm[i + 1]);
                if (fs == null) continue;
                if (fsRef == null) { fsRef = new PdfRef(_doc.AddObject(fs), 0); nm[i + 1] = fsRef; }
                BijlageOpOrde(fs, fsRef);
            }
            PdfArray kids = _doc.Resolve(k.Get("Kids")) as PdfArray;
            if (kids != null) foreach (PdfObject o in kids.Items) LoopNaamboomSchrijfbaar(_doc.ResolveDict(o), diepte + 1);
        }
        /// <summary>
        /// Fills in what a kept attachment needs: Type Filespec, F and UF defaulting to its name,
        /// an AFRelationship from Relaties (otherwise Unspecified), and for the embedded stream
        /// Type EmbeddedFile, a MIME Subtype and Params with a ModDate. It then adds the
        /// specification to the catalog's AF array once.
        /// </summary>
        private void BijlageOpOrde(PdfDict fs, PdfRef fsRef)
        {
            string naam = BijlageNaam(_doc, fs, "bijlage");
            if (!_r.BijlagenBehouden.Contains(naam)) _r.BijlagenBehouden.Add(naam);
            fs.Set("Type", new PdfName("Filespec"));
            // F and UF are checked separately, so one that is already a string is kept and only
            // the missing one gets the name.
            if (!(_doc.Resolve(fs.Get("F")) is PdfString)) fs.Set("F", new PdfString(naam));
            if (!(_doc.Resolve(fs.Get("UF")) is PdfString)) fs.Set("UF", new PdfString(naam));
            PdfName rel = _doc.Resolve(fs.Get("AFRelationship")) as PdfName;
            if (rel == null || !Relaties.Contains(rel.Value)) fs.Set("AFRelationship", new PdfName("Unspecified"));
            PdfDict ef = _doc.ResolveDict(fs.Get("EF"));
            PdfStream str = ef != null ? _doc.Resolve(ef.Get("F")) as PdfStream : null;
            if (str != null)
            {
                str.Dict.Set("Type", new PdfName("EmbeddedFile"));
                if (!(_doc.Resolve(str.Dict.Get("Subtype")) is PdfName)) str.Dict.Set("Subtype", new PdfName(Mime(naam)));
                PdfDict p = _doc.ResolveDict(str.Dict.Get("Params"));
                if (p == null) { p = new PdfDict(); str.Dict.Set("Params", p); }
                // A missing ModDate is set to the current local time as D:yyyyMMddHHmmss followed
                // by the TzPdf offset.
                if (!(_doc.Resolve(p.Get("ModDate")) is PdfString))
                    p.Set("ModDate", new PdfString("D:" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + TzPdf(DateTime.Now)));
            }
            // _af holds the object numbers already added. A specification reached both from the
            // name tree and from an annotation is therefore listed only once, and entries already
            // in AF are checked as well.
            if (!_af.Exists(delegate(PdfRef x) { return x.Num == fsRef.Num; }))
            {
                _af.Add(fsRef);
                PdfDict cat = _doc.Catalog;
                PdfArray afArr = _doc.Resolve(cat.Get("AF")) as PdfArray;
                if (afArr == null) { afArr = new PdfArray(); cat.Set("AF", afArr); }
                bool alAanwezig = false;
                foreach (PdfObject o in afArr.Items) { PdfRef r = o as PdfRef; if (r != null && r.Num == fsRef.Num) alAanwezig = true; }
                if (!alAanwezig) afArr.Add(fsRef);
            }
        }
        /// <summary>
        /// Picks a MIME type from the lowercased extension, so "Report.XLSX" gets the spreadsheet
        /// type. Unknown or missing extensions give application/octet-stream.
        /// </summary>
        private static string Mime(string naam)
        {
            string e = (Path.GetExtension(naam ?? "") ?? "").ToLowerInvariant();
            switch (e)
            {
                case ".xml": return "application/xml"; case ".pdf": return "application/pdf"; case ".txt": return "text/plain"; case ".csv": return "text/csv";
                case ".json": return "application/json"; case ".png": return "image/png"; case ".jpg": case ".jpeg": return "image/jpeg";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".zip": return "application/zip"; default: return "application/octet-stream";
            }
        }
        /// <summary>
        /// Removes the AA entry and any forbidden A action from a field and its Kids, to depth 32.
        /// </summary>
        private void Veld(PdfDict veld, int diepte)
        {
            if (veld == null || diepte > 32) return;
            if (veld.Has("AA")) veld.Remove("AA");
            PdfDict a = _doc.ResolveDict(veld.Get("A"));
            if (a != null && VerbodenActie(a)) veld.Remove("A");
            PdfArray kids = _doc.Resolve(veld.Get("Kids")) as PdfArray;
            if (kids != null) foreach (PdfObject o in kids.Items) Veld(_doc.ResolveDict(o), diepte + 1);
        }

        /// <summary>
        /// Passes the inherited field type FT, value V and alignment Q down the Kids, because a
        /// child without its own copy takes the parent's. It also builds the dotted full name used
        /// in messages, so a parent "adres" with a child "straat" gives "adres.straat". Every node
        /// with Subtype Widget or an AP counts as a widget.
        /// </summary>
        private void Weergave(PdfDict veld, string type, PdfObject waarde, string vlaggen, int uitlijn, string naam, int diepte)
        {
            if (veld == null || diepte > 32) return;
            string t = veld.NameValue("FT"); if (t != null) type = t;
            if (veld.Has("V")) waarde = _doc.Resolve(veld.Get("V"));
            PdfNumber q = _doc.Resolve(veld.Get("Q")) as PdfNumber; if (q != null) uitlijn = q.Int;
            PdfString tn = _doc.Resolve(veld.Get("T")) as PdfString;
            string pad = tn != null ? (naam.Length > 0 ? naam + "." + tn.Text : tn.Text) : naam;
            PdfArray kids = _doc.Resolve(veld.Get("Kids")) as PdfArray;
            bool isWidget = veld.NameValue("Subtype") == "Widget" || veld.Has("AP");
            if (isWidget) WidgetWeergave(veld, type, waarde, pad, uitlijn < 0 ? 0 : uitlijn);
            if (kids != null) foreach (PdfObject o in kids.Items) Weergave(_doc.ResolveDict(o), type, waarde, null, uitlijn, pad, diepte + 1);
        }
        /// <summary>
        /// Makes a widget's normal appearance agree with the field value. Nothing happens when
        /// there is no appearance dictionary or no value.
        /// </summary>
        private void WidgetWeergave(PdfDict a, string type, PdfObject waarde, string veld, int uitlijn)
        {
            PdfDict ap = _doc.ResolveDict(a.Get("AP"));
            if (ap == null || waarde == null) return;
            PdfObject n = _doc.Resolve(ap.Get("N"));
            if (type == "Btn")
            {
                PdfDict staten = n as PdfDict;
                PdfName waardeNaam = waarde as PdfName;
                if (staten == null || waardeNaam == null) return;
                // A button shows the value's state when the N dictionary has that state, and Off
                // otherwise. For example, V /Yes with N states Yes and Off sets AS to Yes, while V
                // /Ja with no such state sets AS to Off.
                string doel = staten.Has(waardeNaam.Value) ? waardeNaam.Value : "Off";
                PdfName stand = _doc.Resolve(a.Get("AS")) as PdfName;
                if (stand == null || stand.Value != doel) { a.Set("AS", new PdfName(doel)); Wijz("stand van formulierveld " + veld + " gelijkgezet met de waarde"); }
                return;
            }
            if (type != "Tx") return;
            PdfString tekst = waarde as PdfString;
            PdfStream vorm = n as PdfStream;
            if (tekst == null || vorm == null) return;
            string doeltekst = tekst.Text ?? "";
            byte[] inhoud;
            try { inhoud = vorm.GetDecoded(_doc.Resolve); } catch (Exception) { return; }
            List<TextExtract.CsToken> toks;
            try { toks = TextExtract.ContentTokenizer.Tokenize(inhoud); } catch (Exception) { return; }
            List<TextExtract.CsToken> strings = toks.FindAll(delegate(TextExtract.CsToken t) { return t.Type == TextExtract.CsToken.Kind.String; });
            StringBuilder gezien = new StringBuilder();
            foreach (TextExtract.CsToken t in strings) gezien.Append(PdfText.Latin1.GetString(t.Str));
            // The string operands of the appearance are read as Latin-1 and compared with the
            // value, both trimmed; a match needs no change.
            if (gezien.ToString().Trim() == doeltekst.Trim()) return;
            if (strings.Count == 0 && doeltekst.Trim().Length == 0) return;
            bool latin1 = true;
            byte[] raw = null;
            // The value must encode strictly in code page 1252. Any character outside it raises an
            // error, leaves latin1 false, and leads to the block at the end.
            try { raw = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(doeltekst); }
            catch (Exception) { latin1 = false; }
            // Only the simple case is rewritten: one string operand, left alignment, a
            // representable value and no line breaks. Every other mismatch is blocked below.
            if (strings.Count == 1 && uitlijn == 0 && latin1 && doeltekst.IndexOf('\n') < 0 && doeltekst.IndexOf('\r') < 0)
            {
                TextExtract.CsToken t = strings[0];
                StringBuilder sb = new StringBuilder("(");
                // The bytes '(', ')' and '\' (40, 41, 92) are escaped so the new literal string
                // stays well formed.
                foreach (byte b2 in raw) { if (b2 == 40 || b2 == 41 || b2 == 92) sb.Append('\\'); sb.Append((char)b2); }
                sb.Append(')');
                byte[] nieuweInhoud = PdfText.Latin1.GetBytes(sb.ToString());
                // The new literal replaces exactly the bytes of the old string token. For example,
                // "BT (abc) Tj ET" with value xyz becomes "BT (xyz) Tj ET", and everything outside
                // the token is copied unchanged.
                byte[] uit = new byte[t.Start + nieuweInhoud.Length + (inhoud.Length - t.End)];
                Array.Copy(inhoud, 0, uit, 0, t.Start);
                Array.Copy(nieuweInhoud, 0, uit, t.Start, nieuweInhoud.Length);
                Array.Copy(inhoud, t.End, uit, t.Start + nieuweInhoud.Length, inhoud.Length - t.End);
                // Filter, DecodeParms and Length are left out because the new bytes are plain and
                // a fresh length is needed; every other key, such as BBox and Resources, is
                // copied.
                PdfDict d = new PdfDict();
                foreach (KeyValuePair<string, PdfObject> kv in vorm.Dict.Items)
                    if (kv.Key != "Filter" && kv.Key != "DecodeParms" && kv.Key != "Length") d.Set(kv.Key, kv.Value);
                ap.Set("N", new PdfRef(_doc.AddObject(PdfStream.FromPlain(d, uit, true)), 0));
                Wijz("formulierveld " + veld + " opnieuw getekend: het toonde \"" + gezien.ToString().Trim() + "\" maar bevat \"" + doeltekst + "\"");
                return;
            }
            // Appearances with several strings, centred or right alignment, multiline values or
            // characters outside 1252 are not rewritten; the field is reported instead.
            Blokkeer("pdfa_err_form_stale", "formulierveld " + veld + " toont \"" + gezien.ToString().Trim() + "\" maar bevat \"" + doeltekst + "\"; het zichtbare uiterlijk kan niet veilig worden bijgewerkt", veld, gezien.ToString().Trim(), doeltekst);
        }
        /// <summary>
        /// Walks sibling outline items through Next, capped at 10000 per level, and recurses into
        /// First children up to depth 32, removing forbidden actions on the way.
        /// </summary>
        private void Bladwijzers(PdfDict b, int diepte)
        {
            int n = 0;
            while (b != null && n++ < 10000)
            {
                PdfDict oa = _doc.ResolveDict(b.Get("A"));
                if (oa != null && VerbodenActie(oa)) { b.Remove("A"); Wijz("verboden actie uit een bladwijzer weggehaald"); }
                if (diepte < 32) Bladwijzers(_doc.ResolveDict(b.Get("First")), diepte + 1);
                b = _doc.ResolveDict(b.Get("Next"));
            }
        }
        /// <summary>
        /// Returns true when the action itself is forbidden. Forbidden actions found later in its
        /// Next chain are removed in place, and the result is false.
        /// </summary>
        private bool VerbodenActie(PdfDict a)
        {
            return VerbodenActie(a, new HashSet<PdfDict>());
        }
        private bool VerbodenActie(PdfDict a, HashSet<PdfDict> gezien)
        {
            string s = a.NameValue("S");
            if (s != null && VerbodenActies.Contains(s)) return true;
            // Named actions are forbidden except the four page-navigation ones.
            if (s == "Named") { string ne = a.NameValue("N"); if (ne != "NextPage" && ne != "PrevPage" && ne != "FirstPage" && ne != "LastPage") return true; }
            // An action already visited in this chain is not followed again, so a cycle ends.
            if (!gezien.Add(a)) return false;
            PdfObject v = _doc.Resolve(a.Get("Next"));
            PdfDict d = v as PdfDict; if (d != null && VerbodenActie(d, gezien)) a.Remove("Next");
            PdfArray ar = v as PdfArray;
            // The array is walked from the end, so RemoveAt does not shift entries that are still
            // to be checked.
            if (ar != null) for (int i = ar.Count - 1; i >= 0; i--) { PdfDict x = _doc.ResolveDict(ar[i]); if (x != null && VerbodenActie(x, gezien)) ar.Items.RemoveAt(i); }
            return false;
        }
        /// <summary>
        /// Removes page AA and PresSteps, checks the page size, and filters the annotations. A side
        /// shorter than 3 pt blocks the conversion; a side longer than 14400 pt is scaled down by
        /// GrotePagina.
        /// </summary>
        private void Paginas()
        {
            foreach (PdfPage p in _doc.Pages)
            {
                PdfDict d = p.Dict;
                if (d.Has("AA")) { d.Remove("AA"); Wijz("extra acties van een pagina weggehaald"); }
                if (d.Has("PresSteps")) d.Remove("PresSteps");
                double w = p.WidthPoints, h = p.HeightPoints;
                if (w < 3 || h < 3) Blokkeer("pdfa_err_page_small", "pagina kleiner dan het toegestane minimum van 3 pt: " + N(w) + " x " + N(h), N(w), N(h));
                else if (w > 14400 || h > 14400) GrotePagina(p, w, h);
                PdfArray annots = _doc.Resolve(d.Get("Annots")) as PdfArray;
                if (annots != null)
                {
                    // Annotations are walked backwards so removals keep the remaining indices
                    // valid. Entries that do not resolve to a dictionary are dropped, and an
                    // emptied Annots is removed.
                    for (int i = annots.Count - 1; i >= 0; i--)
                    {
                        PdfDict a = _doc.ResolveDict(annots[i]);
                        if (a == null) { annots.Items.RemoveAt(i); continue; }
                        if (!Annotatie(a)) annots.Items.RemoveAt(i);
                    }
                    if (annots.Count == 0) d.Remove("Annots");
                }
            }
        }
        /// <summary>
        /// Shrinks a page that is too large while keeping its printed size. Its boxes, content and
        /// annotation coordinates are divided by an integer scale, and UserUnit is multiplied by
        /// the same scale.
        /// </summary>
        private void GrotePagina(PdfPage p, double w, double h)
        {
            PdfDict d = p.Dict;
            PdfNumber userUnit = _doc.Resolve(d.Get("UserUnit")) as PdfNumber;
            double grondUnit = userUnit != null && userUnit.Value > 0 ? userUnit.Value : 1;
            // The scale is the smallest integer that fits the longest side within 14400, and at
            // least 2. For example, 20000 x 30000 pt gives ceil(30000/14400) = 3, so the boxes
            // become about 6667 x 10000 and UserUnit becomes 3 times the old one.
            int schaal = (int)Math.Ceiling(Math.Max(w, h) / 14400.0);
            if (schaal < 2) schaal = 2;
            double factor = 1.0 / schaal;
            foreach (string vak in new string[] { "MediaBox", "CropBox", "BleedBox", "TrimBox", "ArtBox" })
            {
                PdfArray r = _doc.Resolve(d.Get(vak)) as PdfArray;
                // An inherited MediaBox is taken from the page object and written onto the page's
                // own dictionary.
                if (r == null && vak == "MediaBox") r = p.MediaBox;
                if (r != null && r.Count == 4)
                    d.Set(vak, new PdfArray(new double[] { r.NumAt(0) * factor, r.NumAt(1) * factor, r.NumAt(2) * factor, r.NumAt(3) * factor }));
            }
            PdfObject cs = _doc.Resolve(d.Get("Contents"));
            PdfArray nieuw = new PdfArray();
            // The original content is wrapped between a new stream holding "q", a scaling cm, and
            // a closing "Q" stream, so the drawing shrinks to match the boxes. A page without
            // Contents gets only this pair.
            string voor = "q " + N6(factor) + " 0 0 " + N6(factor) + " 0 0 cm\n";
            nieuw.Add(new PdfRef(_doc.AddObject(PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(voor), false)), 0));
            if (cs is PdfArray) foreach (PdfObject o in ((PdfArray)cs).Items) nieuw.Add(o);
            else if (d.Get("Contents") != null) nieuw.Add(d.Get("Contents"));
            nieuw.Add(new PdfRef(_doc.AddObject(PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes("\nQ\n"), false)), 0));
            d.Set("Contents", nieuw);
            PdfArray annots = _doc.Resolve(d.Get("Annots")) as PdfArray;
            if (annots != null) foreach (PdfObject o in annots.Items)
                {
                    PdfDict a = _doc.ResolveDict(o);
                    if (a == null) continue;
                    // Annotation Rect, QuadPoints, Vertices and L are scaled by the same factor so
                    // the annotations stay on their content.
                    foreach (string k in new string[] { "Rect", "QuadPoints", "Vertices", "L" })
                    {
                        PdfArray ar = _doc.Resolve(a.Get(k)) as PdfArray;
                        if (ar != null) { PdfArray nr = new PdfArray(); for (int i = 0; i < ar.Count; i++) nr.Add(new PdfNumber(ar.NumAt(i) * factor)); a.Set(k, nr); }
                    }
                }
            d.Set("UserUnit", new PdfNumber(grondUnit * schaal));
            _doc.InvalidatePages();
            Wijz("pagina van " + N(w) + " x " + N(h) + " pt: schaal 1:" + schaal + " met UserUnit, maat op papier ongewijzigd");
        }
        private static string N6(double v) { return v.ToString("0.######", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Returns false when the annotation must be removed from the page. Forbidden types go,
        /// hidden annotations go, and file attachments follow the _bijlagen mode. Flags are set so
        /// the annotation prints and is not invisible. A missing normal appearance is replaced by
        /// an empty form the size of Rect.
        /// </summary>
        private bool Annotatie(PdfDict a)
        {
            string type = a.NameValue("Subtype") ?? "";
            if (VerbodenAnnotaties.Contains(type)) { Wijz("annotatie van het type " + type + " weggehaald (niet toegestaan in PDF/A)"); return false; }
            if (type == "FileAttachment")
            {
                // In Weigeren mode the attachment blocks the conversion, but the annotation is
                // kept and the rest of this method is skipped.
                if (_bijlagen == PdfABijlagen.Weigeren) { Blokkeer("pdfa_err_file_attachment", "een bestandsbijlage-annotatie; bijlagen mogen in PDF/A alleen als ze zelf PDF/A zijn (niet gecontroleerd)"); return true; }
                PdfDict fs = _doc.ResolveDict(a.Get("FS"));
                if (_bijlagen == PdfABijlagen.Verwijderen)
                {
                    string bn = BijlageNaam(_doc, fs, "bijlage");
                    _r.BijlagenVerwijderd.Add(bn);
                    VerwijderObjecten(a.Get("FS"), 0);
                    Wijz("bijlage-annotatie verwijderd: " + bn);
                    return false;
                }
                PdfRef fsRef = a.Get("FS") as PdfRef;
                if (fs != null) { if (fsRef == null) { fsRef = new PdfRef(_doc.AddObject(fs), 0); a.Set("FS", fsRef); } BijlageOpOrde(fs, fsRef); }
            }
            int flags = a.IntValue("F", 0);
            if ((flags & 2) != 0) { Wijz("verborgen annotatie weggehaald"); return false; }
            // These are PDF annotation flags: 2 is Hidden and is handled above, 4 (Print) is set,
            // and 1 (Invisible) and 32 (NoView) are cleared. For example, F=32 becomes 4 and F=1
            // becomes 4.
            int nieuw = (flags | 4) & ~33;
            if (nieuw != flags) a.Set("F", new PdfNumber(nieuw));
            if (a.Has("AA")) a.Remove("AA");
            PdfDict oa = _doc.ResolveDict(a.Get("A"));
            if (oa != null && VerbodenActie(oa)) { a.Remove("A"); Wijz("verboden actie uit een annotatie weggehaald"); }
            // A Popup returns before the appearance handling, so it never gets an empty
            // appearance.
            if (type == "Popup") return true;
            PdfDict ap = _doc.ResolveDict(a.Get("AP"));
            if (ap != null)
            {
                if (ap.Has("D")) ap.Remove("D");
                if (ap.Has("R")) ap.Remove("R");
                // Down and rollover appearances are removed, and an appearance dictionary without
                // N is treated as missing.
                if (!ap.Has("N")) ap = null;
            }
            if (ap == null)
            {
                PdfArray rect = _doc.Resolve(a.Get("Rect")) as PdfArray;
                double w = 0, h = 0;
                if (rect != null && rect.Count == 4) { w = Math.Abs(rect.NumAt(2) - rect.NumAt(0)); h = Math.Abs(rect.NumAt(3) - rect.NumAt(1)); }
                PdfDict formd = new PdfDict();
                formd.Set("Type", new PdfName("XObject"));
                formd.Set("Subtype", new PdfName("Form"));
                formd.Set("BBox", new PdfArray(new double[] { 0, 0, w, h }));
                formd.Set("Resources", new PdfDict());
                PdfStream form = PdfStream.FromPlain(formd, new byte[0], false);
                PdfDict apd = new PdfDict();
                apd.Set("N", new PdfRef(_doc.AddObject(form), 0));
                a.Set("AP", apd);
            }
            return true;
        }
        /// <summary>
        /// Works on a copy of the object list, because the fixers add objects (for example font
        /// programs) during the walk.
        /// </summary>
        private void AlleObjecten()
        {
            List<PdfObject> lijst = new List<PdfObject>(_doc.Objects.Values);
            foreach (PdfObject o in lijst) Bezoek(o, 0);
        }
        /// <summary>
        /// Dispatches each dictionary or stream it meets once, tracked by _gedaan, then descends
        /// into the direct values. References are not resolved here; indirect objects are reached
        /// because AlleObjecten starts from each entry of the object table. Depth is capped at 40.
        /// </summary>
        private void Bezoek(PdfObject o, int diepte)
        {
            if (o == null || diepte > 40) return;
            PdfStream st = o as PdfStream;
            PdfDict d = st != null ? st.Dict : o as PdfDict;
            if (d != null)
            {
                if (!_gedaan.Add(d)) return;
                string type = d.NameValue("Type"), sub = d.NameValue("Subtype");
                // Image, Form and PostScript streams go to XObject. A non-stream dictionary with
                // Type Font, or with BaseFont and a Subtype, goes to Font. Otherwise a dictionary
                // with Type ExtGState, or one that looks like one, goes to ExtGState.
                if (st != null && (sub == "Image" || sub == "Form" || sub == "PS")) XObject(st, sub);
                else if (st == null && (type == "Font" || (d.Has("BaseFont") && sub != null))) Font(d);
                else if (type == "ExtGState" || IsExtGState(d)) ExtGState(d);
                // The states named in a resource dictionary's ExtGState entry are fixed directly,
                // including indirect ones, even when they have no Type.
                if (d.Has("ExtGState"))
                {
                    PdfDict eg = _doc.ResolveDict(d.Get("ExtGState"));
                    if (eg != null) foreach (PdfObject v in new List<PdfObject>(eg.Items.Values)) { PdfDict g = _doc.ResolveDict(v); if (g != null) ExtGState(g); }
                }
                foreach (PdfObject v in new List<PdfObject>(d.Items.Values)) Bezoek(v, diepte + 1);
                return;
            }
            PdfArray arr = o as PdfArray;
            if (arr != null) foreach (PdfObject v in new List<PdfObject>(arr.Items)) Bezoek(v, diepte + 1);
        }
        /// <summary>
        /// Recognizes a graphics state that has no Type: it has no Subtype, BaseFont or Width, and
        /// it has TR, TR2, HTP, or both HT and BM.
        /// </summary>
        private static bool IsExtGState(PdfDict d)
        {
            if (d.Has("Subtype") || d.Has("BaseFont") || d.Has("Width")) return false;
            return d.Has("TR") || d.Has("TR2") || d.Has("HTP") || (d.Has("HT") && d.Has("BM"));
        }
        /// <summary>
        /// TR, TR2 and HTP are removed. A halftone of type 1 or 5 is kept without HalftoneName, and
        /// any other type, including a missing type (read as 0), is removed. RI is removed unless
        /// it names one of the four standard intents, and only a direct name is checked.
        /// </summary>
        private void ExtGState(PdfDict e)
        {
            if (e.Has("TR")) { e.Remove("TR"); Wijz("transferfunctie uit een ExtGState weggehaald"); }
            if (e.Has("TR2")) { e.Remove("TR2"); Wijz("transferfunctie uit een ExtGState weggehaald"); }
            if (e.Has("HTP")) e.Remove("HTP");
            PdfDict ht = _doc.ResolveDict(e.Get("HT"));
            if (ht != null)
            {
                int t = ht.IntValue("HalftoneType", 0);
                if (t == 1 || t == 5) { if (ht.Has("HalftoneName")) ht.Remove("HalftoneName"); }
                else { e.Remove("HT"); Wijz("halftoon van type " + t + " weggehaald"); }
            }
            PdfObject ri = e.Get("RI");
            if (ri is PdfName)
            {
                string n = ((PdfName)ri).Value;
                if (n != "AbsoluteColorimetric" && n != "RelativeColorimetric" && n != "Saturation" && n != "Perceptual") e.Remove("RI");
            }
        }
        /// <summary>
        /// Removes OPI, Ref and Alternates from every image and form. A PostScript XObject becomes
        /// an empty Form with a zero BBox. Images lose Interpolate and any Intent that is not a
        /// standard rendering intent.
        /// </summary>
        private void XObject(PdfStream st, string sub)
        {
            PdfDict d = st.Dict;
            if (d.Has("OPI")) { d.Remove("OPI"); Wijz("OPI-verwijzing weggehaald"); }
            if (d.Has("Ref")) { d.Remove("Ref"); Wijz("verwijzing naar een extern document (Ref) weggehaald"); }
            if (d.Has("Alternates")) { d.Remove("Alternates"); Wijz("alternatieve afbeeldingen weggehaald"); }
            if (sub == "PS")
            {
                d.Set("Subtype", new PdfName("Form"));
                d.Set("BBox", new PdfArray(new double[] { 0, 0, 0, 0 }));
                d.Remove("Filter"); d.Remove("DecodeParms"); d.Remove("Length");
                st.Raw = new byte[0];
                d.Set("Length", new PdfNumber(0));
                Wijz("PostScript-XObject vervangen door een lege vorm");
            }
            if (sub == "Image")
            {
                PdfBool ip = _doc.Resolve(d.Get("Interpolate")) as PdfBool;
                // Interpolate is always removed, but the change is logged only when it was true.
                if (d.Has("Interpolate")) { d.Remove("Interpolate"); if (ip != null && ip.Value) Wijz("Interpolate uit afbeeldingen weggehaald"); }
                PdfObject intent = d.Get("Intent");
                if (intent is PdfName)
                {
                    string n = ((PdfName)intent).Value;
                    if (n != "AbsoluteColorimetric" && n != "RelativeColorimetric" && n != "Saturation" && n != "Perceptual") d.Remove("Intent");
                }
            }
        }
    }
}
