/*
 * Checks and repairs each font dictionary the object walk reaches, so the font can stand in a
 * PDF/A file. A Type0 font must have an embedded descendant program. A Type1, TrueType or MMType1
 * font that is not embedded is replaced: first by a TrueType program found on this machine,
 * otherwise by a built-in Liberation face. It may instead be left alone when it draws no text and
 * GebruikBetrouwbaar trusts the usage scan. For embedded TrueType and CIDFontType2 programs, the
 * widths the PDF declares are compared with the program's advances, and the hmtx table is
 * rewritten through Gewenst and TrueTypeHmtx.Herschrijf where they disagree. Fonts whose text has
 * no Unicode mapping are recorded in _alleFontsUnicode and _zonderUnicode, or queued in
 * _perCodeToetsen for a per-code check in Beoordeel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.PdfA
{
    internal sealed partial class PdfA2Converter
    {
        private void Font(PdfDict font)
        {
            // A missing Subtype becomes "", which matches no branch below, so such a dictionary
            // passes unchanged; a CIDFontType0 or CIDFontType2 reached directly is also left alone
            // here.
            string subtype = font.NameValue("Subtype") ?? "";
            if (subtype == "Type0")
            {
                // Only the first descendant is examined. A missing or empty DescendantFonts array
                // leaves desc null, which blocks on the next check.
                PdfArray df = _doc.Resolve(font.Get("DescendantFonts")) as PdfArray;
                PdfDict desc = df != null && df.Count > 0 ? _doc.ResolveDict(df[0]) : null;
                PdfDict fd = desc != null ? _doc.ResolveDict(desc.Get("FontDescriptor")) : null;
                // An unembedded Type0 font gets no replacement. Blokkeer adds a message to
                // _r.Meldingen, and any message makes the whole conversion fail in Uitvoeren.
                if (desc == null || !Ingebed(fd)) { Blokkeer("pdfa_err_cid_font", "font " + Basis(font) + " (CID) is niet ingebed en heeft geen vervanger", Basis(font)); return; }
                // When CIDToGIDMap is absent, Identity is written explicitly, so CID n draws glyph
                // n. BreedtesCid then uses the identity path, because the map is a name and not a
                // stream.
                if (desc.NameValue("Subtype") == "CIDFontType2" && !desc.Has("CIDToGIDMap"))
                    desc.Set("CIDToGIDMap", new PdfName("Identity"));
                // The CIDSet is only removed; no replacement set is built.
                if (fd.Has("CIDSet")) { fd.Remove("CIDSet"); Wijz("CIDSet uit de descriptor van " + Basis(font) + " weggehaald (onvolledig)"); }
                if (desc.NameValue("Subtype") == "CIDFontType2") BreedtesCid(font, desc, fd);
                // Without ToUnicode, only a CMap name that contains UCS2 and does not start with
                // Identity passes. For example "Identity-H" and a missing or non-name Encoding are
                // both flagged, while "UniGB-UCS2-H" passes.
                if (!font.Has("ToUnicode"))
                {
                    PdfObject enc = font.Get("Encoding");
                    string ec = enc is PdfName ? ((PdfName)enc).Value : null;
                    if (ec == null || (!ec.StartsWith("Identity") && !ec.Contains("UCS2"))) { _alleFontsUnicode = false; _zonderUnicode.Add(Basis(font)); }
                    else if (ec.StartsWith("Identity")) { _alleFontsUnicode = false; _zonderUnicode.Add(Basis(font)); }
                }
            }
            else if (subtype == "Type3") return;
            else if (subtype == "Type1" || subtype == "TrueType" || subtype == "MMType1")
            {
                PdfDict fd = _doc.ResolveDict(font.Get("FontDescriptor"));
                if (Ingebed(fd))
                {
                    // An embedded simple font without ToUnicode passes at once on plain WinAnsi or
                    // MacRoman. With a Differences array it is queued so Beoordeel can judge each
                    // code that is actually drawn; anything else is flagged as lacking Unicode.
                    if (!font.Has("ToUnicode") && !StandaardCodering(font))
                    {
                        PdfDict diffEnc = _doc.Resolve(font.Get("Encoding")) as PdfDict;
                        if (diffEnc != null && diffEnc.Has("Differences")) _perCodeToetsen.Add(font);
                        else { _alleFontsUnicode = false; _zonderUnicode.Add(Basis(font)); }
                    }
                    // Only TrueType programs in FontFile2 get their widths reconciled; FontFile
                    // and FontFile3 programs are not parsed.
                    if (subtype == "TrueType" && fd.Has("FontFile2")) BreedtesSimpel(font, fd);
                    return;
                }
                // _gebruikteCodes is filled by VerzamelGebruik, which Uitvoeren runs before
                // AlleObjecten. A font absent from it has drawn nothing in the scanned content,
                // but it is only left unembedded when the scan is known to cover every place text
                // can come from.
                if (!_gebruikteCodes.ContainsKey(font) && GebruikBetrouwbaar()) { Wijz("font " + Basis(font) + " niet ingebed: het tekent nergens tekst"); return; }
                Vervang(font, fd);
            }
        }

        /// <summary>
        /// The answer is computed once and cached in _gebruikBetrouwbaar. The scan is trusted only
        /// when it ran without errors and the document has no AcroForm. It is also not trusted when
        /// any object is a Type3 font, a pattern, a CharProcs holder, or a dictionary whose SMask
        /// resolves to a dictionary (a soft mask in an ExtGState). VerzamelGebruik reads page
        /// contents, annotation appearances and Form XObjects, but none of those other content
        /// sources.
        /// </summary>
        private bool GebruikBetrouwbaar()
        {
            if (_gebruikBetrouwbaar.HasValue) return _gebruikBetrouwbaar.Value;
            bool ok = _gebruikGelezen && _gebruikVolledig && _doc.Catalog != null && !_doc.Catalog.Has("AcroForm");
            if (ok)
            {
                foreach (PdfObject o in _doc.Objects.Values)
                {
                    PdfStream st = o as PdfStream;
                    PdfDict d = st != null ? st.Dict : o as PdfDict;
                    if (d == null) continue;
                    if (d.NameValue("Subtype") == "Type3" || d.Has("PatternType") || d.Has("CharProcs")) { ok = false; break; }
                    // The st == null test limits this to dictionaries. An image stream's SMask is
                    // another image and cannot draw text, so it does not count.
                    if (d.Has("SMask") && _doc.ResolveDict(d.Get("SMask")) != null && st == null) { ok = false; break; }
                }
            }
            _gebruikBetrouwbaar = ok;
            return ok;
        }

        /// <summary>
        /// A null descriptor counts as not embedded.
        /// </summary>
        private bool Ingebed(PdfDict fd)
        {
            return fd != null && (fd.Has("FontFile") || fd.Has("FontFile2") || fd.Has("FontFile3"));
        }
        /// <summary>
        /// Returns true for the name WinAnsiEncoding or MacRomanEncoding, or for an encoding
        /// dictionary whose BaseEncoding is one of them and which has no Differences. A dictionary
        /// without BaseEncoding returns false.
        /// </summary>
        private bool StandaardCodering(PdfDict font)
        {
            PdfObject enc = _doc.Resolve(font.Get("Encoding"));
            if (enc is PdfName) { string n = ((PdfName)enc).Value; return n == "WinAnsiEncoding" || n == "MacRomanEncoding"; }
            PdfDict d = enc as PdfDict;
            if (d != null)
            {
                string basis = d.NameValue("BaseEncoding");
                return (basis == "WinAnsiEncoding" || basis == "MacRomanEncoding") && !d.Has("Differences");
            }
            return false;
        }
        /// <summary>
        /// Drops a subset prefix of six characters plus '+', so "ABCDEF+Arial" becomes "Arial". The
        /// string "ABCDEF+" alone is kept, because its length is not above 7. A missing BaseFont
        /// gives "?".
        /// </summary>
        private static string Basis(PdfDict font)
        {
            string n = font.NameValue("BaseFont") ?? "?";
            if (n.Length > 7 && n[6] == '+') n = n.Substring(7);
            return n;
        }

        /// <summary>
        /// Bold and italic are taken from the font name, the descriptor Flags and ItalicAngle. A
        /// program found on this machine is used only if it loads, is not CFF-based, and allows
        /// embedding; otherwise the name's family picks a built-in Liberation face.
        /// </summary>
        private void Vervang(PdfDict font, PdfDict fd)
        {
            string naam = Basis(font), laag = naam.ToLowerInvariant();
            int flags = fd != null ? fd.IntValue("Flags", 0) : 0;
            double hoek = 0;
            if (fd != null) { PdfNumber n = _doc.Resolve(fd.Get("ItalicAngle")) as PdfNumber; if (n != null) hoek = n.Value; }
            // Bit 18 is the ForceBold flag and 64 is the Italic flag of a PDF font descriptor. Any
            // ItalicAngle whose size is above 0.01 also counts as italic.
            bool vet = laag.Contains("bold") || laag.Contains("heavy") || (flags & (1 << 18)) != 0;
            bool cursief = laag.Contains("italic") || laag.Contains("oblique") || (flags & 64) != 0 || Math.Abs(hoek) > 0.01;
            string bron;
            byte[] programma = TrueTypeFont.FindByPdfName(naam, vet, cursief, out bron);
            if (programma != null)
            {
                // A program that fails to load is treated like one that was not found, so the code
                // falls through to the built-in faces.
                TrueTypeFont ttf; try { ttf = TrueTypeFont.Load(programma); } catch (Exception) { ttf = null; }
                if (ttf != null && !ttf.IsCff)
                {
                    // When the program's fsType forbids embedding, the font is blocked outright;
                    // no fall back to a Liberation face is tried.
                    if (!ttf.InbeddenToegestaan) { Blokkeer("pdfa_err_font_license", "font " + naam + " staat op deze pc, maar de licentie in het font staat inbedden niet toe (fsType " + ttf.FsType + ")", naam); return; }
                    // The slot key is "pc:" plus the file name, so two PDF fonts that resolve to
                    // the same file share one parsed program here and one embedded stream in
                    // VervangMet.
                    string sl = "pc:" + Path.GetFileName(bron);
                    if (!_ttfs.ContainsKey(sl)) _ttfs[sl] = ttf;
                    // Bits 1 and 0 of the program's Flags are passed on as the serif and monospace
                    // hints for the new descriptor.
                    VervangMet(font, _ttfs[sl], sl, naam, vet, cursief, (ttf.Flags & 2) != 0, (ttf.Flags & 1) != 0, "van deze pc (" + Path.GetFileName(bron) + ")");
                    return;
                }
            }

            
            string soort;
            // The keyword checks run in order, so a name containing "courier" is Mono even if it
            // also contains "times". A name matching no family is blocked.
            if (laag.Contains("courier") || laag.StartsWith("liberationmono") || laag.StartsWith("liberation mono")) soort = "Mono";
            else if (laag.Contains("times") || laag.StartsWith("liberationserif") || laag.StartsWith("liberation serif")) soort = "Serif";
            else if (laag.Contains("arial") || laag.Contains("helvetica") || laag.StartsWith("liberationsans") || laag.StartsWith("liberation sans")) soort = "Sans";
            else { Blokkeer("pdfa_err_font_missing", "font " + naam + " is niet ingebed, staat niet op deze pc en heeft geen metrisch gelijke vervanger (die is er alleen voor Arial/Helvetica, Times en Courier)", naam); return; }
            // Narrow, black, light and condensed variants are blocked rather than mapped to a
            // regular-width Liberation face.
            if (laag.Contains("narrow") || laag.Contains("black") || laag.Contains("light") || laag.Contains("condensed"))
            { Blokkeer("pdfa_err_font_variant", "font " + naam + " is niet ingebed en staat niet op deze pc; de variant (smal/zwaar/licht) heeft geen metrisch gelijke vervanger", naam); return; }
            // The built-in file is chosen by family, bold and italic, then loaded once per slot.
            // This Load is not wrapped in try, so a failure reaches Uitvoeren's catch as
            // pdfa_err_unexpected.
            string slot = IngebouwdeBronnen.LiberationBestand(soort, vet, cursief);
            TrueTypeFont t2;
            if (!_ttfs.TryGetValue(slot, out t2)) { t2 = TrueTypeFont.Load(IngebouwdeBronnen.Lees(slot)); _ttfs[slot] = t2; }
            VervangMet(font, t2, slot, naam, vet, cursief, soort == "Serif", soort == "Mono", "als " + t2.PostScriptName);
        }
        // Inbedden
        private void VervangMet(PdfDict font, TrueTypeFont ttf, string slot, string naam, bool vet, bool cursief, bool serif, bool mono, string bron)
        {
            PdfObject enc = _doc.Resolve(font.Get("Encoding"));
            // Any encoding other than MacRoman, including a missing one or StandardEncoding, is
            // treated as WinAnsi. codeTabel maps each byte code to its Unicode value under that
            // base.
            string basis = "WinAnsiEncoding";
            PdfArray dif = null;
            if (enc is PdfName && ((PdfName)enc).Value == "MacRomanEncoding") basis = "MacRomanEncoding";
            PdfDict ed = enc as PdfDict;
            if (ed != null) { if (ed.NameValue("BaseEncoding") == "MacRomanEncoding") basis = "MacRomanEncoding"; dif = _doc.Resolve(ed.Get("Differences")) as PdfArray; }
            int[] codeTabel = new int[256];
            for (int c = 0; c < 256; c++) codeTabel[c] = basis == "MacRomanEncoding" ? AglNamen.MacRoman(c) : AglNamen.WinAnsi(c);
            PdfArray nieuweVerschillen = null;
            // In a Differences walk, a number sets the current code and each name fills that code
            // and then advances it. For example, [128 /Euro /foo] gives code 128 the Euro's
            // Unicode value and writes .notdef at 129, and "foo" is reported as missing. Names at
            // codes outside 0..255 also become .notdef.
            if (dif != null)
            {
                nieuweVerschillen = new PdfArray();
                int c = 0;
                List<string> ontbrekend = new List<string>();
                foreach (PdfObject o in dif.Items)
                {
                    PdfObject oo = _doc.Resolve(o);
                    if (oo is PdfNumber) { c = ((PdfNumber)oo).Int; nieuweVerschillen.Add(new PdfNumber(c)); continue; }
                    PdfName n = oo as PdfName; if (n == null) continue;
                    int u = AglNamen.Unicode(n.Value);
                    // A name is kept even when the replacement has no glyph for it; it is only
                    // listed in ontbrekend for the change log.
                    if (u >= 0 && c >= 0 && c < 256) { codeTabel[c] = u; nieuweVerschillen.Add(n); if (!ttf.HasGlyph(u) && !ontbrekend.Contains(n.Value)) ontbrekend.Add(n.Value); }
                    else { nieuweVerschillen.Add(new PdfName(".notdef")); if (n.Value != ".notdef" && !ontbrekend.Contains(n.Value)) ontbrekend.Add(n.Value); }
                    c++;
                }
                // Missing glyphs are only logged; they do not block the conversion.
                if (ontbrekend.Count > 0) Wijz("font " + naam + ": vervanger " + ttf.PostScriptName + " heeft geen glyph voor " + string.Join(", ", ontbrekend.ToArray()) + " (alleen zichtbaar als die tekens gebruikt worden)");
            }
            // FirstChar and LastChar default to 32 and 255 and are clamped to 0..255. For example,
            // 40..300 becomes 40..255, and an inverted range such as 200..100 resets to 32..255.
            int eerste = font.Has("FirstChar") ? font.IntValue("FirstChar", 32) : 32, laatste = font.Has("LastChar") ? font.IntValue("LastChar", 255) : 255;
            if (eerste < 0) eerste = 0;
            if (laatste > 255) laatste = 255;
            if (laatste < eerste) { eerste = 32; laatste = 255; }
            PdfArray w = new PdfArray();
            for (int c = eerste; c <= laatste; c++)
            {
                // A code with no Unicode value, or one the program cannot measure, gets width 0.
                double b = codeTabel[c] >= 0 ? ttf.WidthOf(codeTabel[c]) : -1;
                w.Add(new PdfNumber(b >= 0 ? Math.Round(b) : 0));
            }
            PdfRef ff;
            // One FontFile2 stream is made per slot and reused for every font replaced by the same
            // program. Length1 holds the length of the program bytes.
            if (!_fontStreams.TryGetValue(slot, out ff))
            {
                PdfDict d = new PdfDict(); d.Set("Length1", new PdfNumber(ttf.Data.Length));
                ff = new PdfRef(_doc.AddObject(PdfStream.FromPlain(d, ttf.Data, true)), 0);
                _fontStreams[slot] = ff;
            }
            PdfDict fd = new PdfDict();
            fd.Set("Type", new PdfName("FontDescriptor"));
            fd.Set("FontName", new PdfName(ttf.PostScriptName));
            // These are PDF descriptor flag bits: 1<<5 Nonsymbolic is always set, 1<<1 Serif, 1<<6
            // Italic, 1<<0 FixedPitch and 1<<18 ForceBold.
            int flags = 1 << 5;
            if (serif) flags |= 1 << 1;
            if (cursief) flags |= 1 << 6;
            if (mono) flags |= 1 << 0;
            if (vet) flags |= 1 << 18;
            fd.Set("Flags", new PdfNumber(flags));
            fd.Set("FontBBox", new PdfArray(new double[] { ttf.FontBBox[0], ttf.FontBBox[1], ttf.FontBBox[2], ttf.FontBBox[3] }));
            // When italic is wanted but the program is upright (angle 0), an angle of -12 is
            // written.
            fd.Set("ItalicAngle", new PdfNumber(cursief && ttf.ItalicAngle == 0 ? -12 : ttf.ItalicAngle));
            fd.Set("Ascent", new PdfNumber(Math.Round(ttf.Ascent)));
            fd.Set("Descent", new PdfNumber(Math.Round(ttf.Descent)));
            fd.Set("CapHeight", new PdfNumber(Math.Round(ttf.CapHeight)));
            // StemV is a fixed value chosen from bold, not measured from the program.
            fd.Set("StemV", new PdfNumber((vet ? 140 : 80)));
            fd.Set("MissingWidth", new PdfNumber(0));
            fd.Set("FontFile2", ff);
            // Subtype is forced to TrueType, so a replaced Type1 or MMType1 font now points at a
            // TrueType program. Widths and the descriptor become new indirect objects.
            font.Set("Subtype", new PdfName("TrueType"));
            font.Set("BaseFont", new PdfName(ttf.PostScriptName));
            font.Set("FirstChar", new PdfNumber(eerste)); font.Set("LastChar", new PdfNumber(laatste));
            font.Set("Widths", new PdfRef(_doc.AddObject(w), 0));
            font.Set("FontDescriptor", new PdfRef(_doc.AddObject(fd), 0));
            // An encoding dictionary is written only when the original had Differences. An
            // original dictionary with only a BaseEncoding becomes that plain name.
            if (nieuweVerschillen != null)
            {
                PdfDict encD = new PdfDict(); encD.Set("Type", new PdfName("Encoding")); encD.Set("BaseEncoding", new PdfName(basis)); encD.Set("Differences", nieuweVerschillen);
                font.Set("Encoding", encD);
            }
            else font.Set("Encoding", new PdfName(basis));
            Wijz("font " + naam + " ingebed " + bron);
        }
        /// <summary>
        /// Makes the CIDFontType2 program's advance widths match the /W and /DW widths the PDF
        /// declares. It returns without change when the program cannot be decoded or parsed, is
        /// CFF-based, or has no glyphs. A rewrite that Herschrijf cannot make blocks the
        /// conversion.
        /// </summary>
        private void BreedtesCid(PdfDict font, PdfDict desc, PdfDict fd)
        {
            PdfStream ff = _doc.Resolve(fd.Get("FontFile2")) as PdfStream;
            if (ff == null) return;
            byte[] dec;
            try { dec = ff.GetDecoded(_doc.Resolve); } catch (Exception) { return; }
            TrueTypeFont ttf;
            try { ttf = TrueTypeFont.Load(dec); } catch (Exception) { return; }
            if (ttf.IsCff || ttf.GlyphCount == 0) return;
            int[] cidNaarGid = null;
            PdfStream cid = _doc.Resolve(desc.Get("CIDToGIDMap")) as PdfStream;
            if (cid != null)
            {
                // CIDToGIDMap holds two big-endian bytes per CID. For example, bytes 00 05 at
                // offset 6 map CID 3 to glyph 5. An odd trailing byte is ignored, and a map that
                // fails to decode stops the method.
                try { byte[] d = cid.GetDecoded(_doc.Resolve); cidNaarGid = new int[d.Length / 2]; for (int i = 0; i < cidNaarGid.Length; i++) cidNaarGid[i] = d[2 * i] << 8 | d[2 * i + 1]; }
                catch (Exception) { return; }
            }
            // When DW is absent, the default width is 1000.
            double standaard = 1000;
            PdfNumber dw = _doc.Resolve(desc.Get("DW")) as PdfNumber;
            if (dw != null) standaard = dw.Value;
            Dictionary<int, double> elk = new Dictionary<int, double>();
            PdfArray w = _doc.Resolve(desc.Get("W")) as PdfArray;
            // /W has two forms: c [w1 w2 …] and cfirst clast w. For example, [1 [500 600] 10 12
            // 700] gives CID 1 width 500, CID 2 width 600, and CIDs 10 to 12 width 700. A
            // non-number where a start CID is expected is skipped one element at a time. An
            // incomplete final range ends the loop, and one range fills at most 65536 CIDs.
            if (w != null) for (int i = 0; i < w.Count; )
            {
                PdfNumber begin = _doc.Resolve(w[i]) as PdfNumber;
                if (begin == null) { i++; continue; }
                PdfObject elkBreedte = i + 1 < w.Count ? _doc.Resolve(w[i + 1]) : null;
                if (elkBreedte is PdfArray)
                {
                    PdfArray aa = (PdfArray)elkBreedte;
                    for (int j = 0; j < aa.Count; j++) elk[begin.Int + j] = aa.NumAt(j);
                    i += 2;
                }
                else
                {
                    if (i + 2 >= w.Count) break;
                    PdfNumber end = _doc.Resolve(w[i + 1]) as PdfNumber, b = _doc.Resolve(w[i + 2]) as PdfNumber;
                    if (end != null && b != null) for (int c = begin.Int; c <= end.Int && c - begin.Int < 65536; c++) elk[c] = b.Value;
                    i += 3;
                }
            }
            Dictionary<int, List<double>> gebr = new Dictionary<int, List<double>>();
            // With a map, every CID the map covers is checked; without one, CID equals glyph index
            // for every glyph. A CID missing from /W gets DW, and glyph indices outside the
            // program are skipped.
            int n = cidNaarGid != null ? cidNaarGid.Length : ttf.GlyphCount;
            for (int cId = 0; cId < n; cId++)
            {
                int gid = cidNaarGid != null ? cidNaarGid[cId] : cId;
                if (gid < 0 || gid >= ttf.GlyphCount) continue;
                double ww;
                if (!elk.TryGetValue(cId, out ww)) ww = standaard;
                // Several CIDs can draw the same glyph, so all of their widths are kept for
                // Gewenst to weigh.
                Voeg(gebr, gid, ww);
            }
            int aantal;
            Dictionary<int, int> hmtx = Gewenst(gebr, ttf, out aantal);
            // When no glyph needs a change, the original program stream stays in place.
            if (aantal == 0) return;
            byte[] nieuw = TrueTypeHmtx.Herschrijf(dec, hmtx);
            if (nieuw == null) { Blokkeer("pdfa_err_font_widths", "font " + Basis(font) + ": breedtetabel wijkt af van het ingebedde programma en dat is niet te herstellen", Basis(font)); return; }
            PdfDict ffDict = new PdfDict(); ffDict.Set("Length1", new PdfNumber(nieuw.Length));
            // The rewritten program becomes a new stream object, and the descriptor's FontFile2 is
            // pointed at it.
            fd.Set("FontFile2", new PdfRef(_doc.AddObject(PdfStream.FromPlain(ffDict, nieuw, true)), 0));
            Wijz("font " + Basis(font) + ": " + aantal + " glyphbreedte(s) in het fontprogramma gelijkgetrokken met /W");
        }
        /// <summary>
        /// Does the same reconciliation for a simple TrueType font: each /Widths entry is compared
        /// with the advance of the glyph that its code draws.
        /// </summary>
        private void BreedtesSimpel(PdfDict font, PdfDict fd)
        {
            int flags = fd.IntValue("Flags", 0);
            // A font marked Symbolic (1<<2) and not Nonsymbolic (1<<5) is skipped, because its
            // codes cannot be mapped to glyphs through a Unicode encoding.
            if ((flags & (1 << 2)) != 0 && (flags & (1 << 5)) == 0) return;
            PdfStream ff = _doc.Resolve(fd.Get("FontFile2")) as PdfStream;
            PdfArray widths = _doc.Resolve(font.Get("Widths")) as PdfArray;
            if (ff == null || widths == null) return;
            byte[] dec;
            try { dec = ff.GetDecoded(_doc.Resolve); } catch (Exception) { return; }
            TrueTypeFont ttf;
            try { ttf = TrueTypeFont.Load(dec); } catch (Exception) { return; }
            if (ttf.IsCff || ttf.GlyphCount == 0) return;
            PdfObject enc = _doc.Resolve(font.Get("Encoding"));
            bool mac = false; PdfArray verschillen = null;
            if (enc is PdfName && ((PdfName)enc).Value == "MacRomanEncoding") mac = true;
            PdfDict d = enc as PdfDict;
            // With an encoding dictionary, MacRoman is chosen only by its BaseEncoding; otherwise
            // WinAnsi is used.
            if (d != null) { mac = d.NameValue("BaseEncoding") == "MacRomanEncoding"; verschillen = _doc.Resolve(d.Get("Differences")) as PdfArray; }
            int[] code = new int[256];
            for (int c = 0; c < 256; c++) code[c] = mac ? AglNamen.MacRoman(c) : AglNamen.WinAnsi(c);
            if (verschillen != null)
            {
                int c = 0;
                foreach (PdfObject o in verschillen.Items)
                {
                    PdfObject oo = _doc.Resolve(o);
                    if (oo is PdfNumber) c = ((PdfNumber)oo).Int;
                    else { PdfName n = oo as PdfName; if (n != null && c >= 0 && c < 256) { int u = AglNamen.Unicode(n.Value); if (u >= 0) code[c] = u; } c++; }
                }
            }
            // Here FirstChar defaults to 0, whereas VervangMet defaults it to 32. Widths[i]
            // belongs to code FirstChar+i.
            int eerste = font.IntValue("FirstChar", 0);
            Dictionary<int, List<double>> gebr = new Dictionary<int, List<double>>();
            for (int i = 0; i < widths.Count; i++)
            {
                int c = eerste + i;
                if (c < 0 || c > 255 || code[c] < 0) continue;
                int gid = ttf.GidOf(code[c]);
                // Glyph 0 (.notdef) and codes the program cannot map are skipped, so their widths
                // are never rewritten.
                if (gid <= 0) continue;
                Voeg(gebr, gid, widths.NumAt(i));
            }
            int aantal;
            Dictionary<int, int> hmtx = Gewenst(gebr, ttf, out aantal);
            if (aantal == 0) return;
            byte[] nieuw = TrueTypeHmtx.Herschrijf(dec, hmtx);
            if (nieuw == null) { Blokkeer("pdfa_err_font_widths", "font " + Basis(font) + ": breedtetabel wijkt af van het ingebedde programma en dat is niet te herstellen", Basis(font)); return; }
            PdfDict ffDict = new PdfDict(); ffDict.Set("Length1", new PdfNumber(nieuw.Length));
            fd.Set("FontFile2", new PdfRef(_doc.AddObject(PdfStream.FromPlain(ffDict, nieuw, true)), 0));
            Wijz("font " + Basis(font) + ": " + aantal + " glyphbreedte(s) in het fontprogramma gelijkgetrokken met /Widths");
        }
        /// <summary>
        /// Collects every declared width per glyph index, creating the list on first use.
        /// </summary>
        private static void Voeg(Dictionary<int, List<double>> gebr, int gid, double w)
        {
            List<double> l;
            if (!gebr.TryGetValue(gid, out l)) { l = new List<double>(); gebr[gid] = l; }
            l.Add(w);
        }
        /// <summary>
        /// Decides the new advance for each glyph, in font units, keyed by glyph index; n returns
        /// how many glyphs change. A glyph is left alone when any nonzero declared width lies
        /// within 0.6 of its advance. Otherwise the first nonzero declared width is used. If every
        /// declared width is 0, the glyph is skipped when its advance is also about 0, and set to 0
        /// otherwise.
        /// </summary>
        private static Dictionary<int, int> Gewenst(Dictionary<int, List<double>> gebr, TrueTypeFont ttf, out int n)
        {
            n = 0;
            Dictionary<int, int> uit = new Dictionary<int, int>();
            foreach (KeyValuePair<int, List<double>> kv in gebr)
            {
                double bestaand = ttf.AdvanceOfGid(kv.Key);
                // A negative advance means the program cannot report one, so the glyph is skipped.
                if (bestaand < 0) continue;
                double gebruikt = double.NaN;
                bool ok = false;
                foreach (double v in kv.Value)
                {
                    if (v == 0) continue;
                    if (Math.Abs(v - bestaand) <= 0.6) { ok = true; break; }
                    if (double.IsNaN(gebruikt)) gebruikt = v;
                }
                if (ok) continue;
                if (double.IsNaN(gebruikt))
                {
                    if (Math.Abs(bestaand) <= 0.6) continue;
                    gebruikt = 0;
                }
                n++;
                // Declared widths are in thousandths of the em and are scaled to the program's
                // grid. For example, 500 with UnitsPerEm 2048 gives 1024.
                uit[kv.Key] = (int)Math.Round(gebruikt * ttf.UnitsPerEm / 1000.0);
            }
            return uit;
        }
    }
}
