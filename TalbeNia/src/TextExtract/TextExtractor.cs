/*
 * Turns a page content stream into positioned text runs. Extract tokenizes the page content, and
 * ExtractMetBron takes pre-tokenized content. Both feed ExecuteTokens, which tracks the graphics
 * and text state (CTM, text matrices, font, spacing, fill colour). It sends every text-showing
 * operator to ShowText, which decodes codes through the font's ToUnicode map or WinAnsi and
 * measures them with Widths, W or standard metrics. ShowText emits one TextRun, split at spaces
 * into pieces with device x positions. Fonts are built once per font dictionary and cached, and
 * form XObjects recurse with a saved state and a depth limit.
 */
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;
using TalbeNia.Render;

namespace TalbeNia.TextExtract
{
    /// <summary>
    /// Extraheert de tekstruns van een pagina: positie (op rastercoordinaten), grootte,
    /// lettertype uit de pagina-resources en kleur. Doorloopt de content-stream met de
    /// vulkleur en decodeert de tekens in ShowText via de ToUnicode.
    /// </summary>
    public sealed class TextExtractor
    {
        /// <summary>
        /// Source mode, set only by ExtractMetBron: each run gets a per-character list of source
        /// byte positions, and Do is ignored.
        /// </summary>
        bool _metBron;

        /// <summary>
        /// State saved by q and restored by Q or after a form XObject. The text matrices _tm and
        /// _tlm are not part of it, so q/Q leave them as they are.
        /// </summary>
        struct GState
        {
            public double[] Ctm; public ExtFont Font; public double Tfs, Tc, Tw, Tl, Th, Ts, Fr, Fg, Fb;
        }
        /// <summary>
        /// The CTM array is cloned because cm and Do replace _ctm with new arrays, and the copy
        /// keeps the saved value independent.
        /// </summary>
        GState Snapshot() => new GState { Ctm = (double[])_ctm.Clone(), Font = _font, Tfs = _tfs,
            Tc = _tc, Tw = _tw, Tl = _tl, Th = _th, Ts = _ts, Fr = _fr, Fg = _fg, Fb = _fb };
        void Restore(GState g)
        {
            _ctm = g.Ctm; _font = g.Font; _tfs = g.Tfs; _tc = g.Tc; _tw = g.Tw;
            _tl = g.Tl; _th = g.Th; _ts = g.Ts; _fr = g.Fr; _fg = g.Fg; _fb = g.Fb;
        }

        readonly PdfDocument _doc;
        readonly List<TextRun> _runs = new List<TextRun>();
        /// <summary>
        /// Keyed by the resolved font dictionary object, so repeated Tf calls on the same font
        /// reuse one parsed ExtFont including its ToUnicode map.
        /// </summary>
        readonly Dictionary<PdfDict, ExtFont> _fontCache = new Dictionary<PdfDict, ExtFont>();
        readonly Stack<GState> _gsStack = new Stack<GState>();
        double[] _ctm;
        /// <summary>
        /// Text matrix and text line matrix as six-element affine arrays; both are null outside
        /// BT/ET, which makes ShowText skip text.
        /// </summary>
        double[] _tm, _tlm;
        ExtFont _font;
        /// <summary>
        /// Defaults apply until Tf, Tz and the other operators change them; _th is the horizontal
        /// scale as a fraction, so Tz 100 gives 1.
        /// </summary>
        double _tfs = 12, _tc, _tw, _tl, _ts, _th = 1;
        double _fr, _fg, _fb;

        public TextExtractor(PdfDocument doc) { _doc = doc; }

        public static List<TextRun> Extract(PdfDocument doc, PdfPage page)
        {
            var ex = new TextExtractor(doc);
            ex.Run(page);
            return ex._runs;
        }

        /// <summary>
        /// Doorloopt een vooraf tot tokens geparseerde content-stream met de opgegeven
        /// resources (of anders die van de pagina) en bouwt de runs op met de
        /// bronreferenties. Form-XObjects worden daarbij overgeslagen.
        /// </summary>
        public static List<TextRun> ExtractMetBron(PdfDocument doc, PdfPage page,
            List<CsToken> toks, PdfDict resources)
        {
            // The CTM starts as identity here because Run is not called in source mode.
            var ex = new TextExtractor(doc) { _metBron = true, _ctm = Identity() };
            // Resources come from the argument first, then the page dictionary's Resources entry,
            // then page.Resources.
            PdfDict res = resources ?? doc.ResolveDict(page.Dict.Get("Resources"))
                                    ?? (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
            ex.ExecuteTokens(toks, res, 0);
            return ex._runs;
        }

        void Run(PdfPage page)
        {
            _ctm = Identity();
            // Page content bytes are tokenized in Execute; depth 0 marks the page level for the
            // form recursion limit.
            byte[] content = _doc.PageContentBytes(page.Dict);
            PdfDict res = _doc.ResolveDict(page.Dict.Get("Resources"))
                          ?? (page.Resources != null ? _doc.ResolveDict(page.Resources) : null);
            Execute(content, res, 0);
        }

        void Execute(byte[] content, PdfDict res, int depth)
        {
            // Form XObjects nest through Execute with depth + 1, so more than eight levels of
            // nesting are skipped rather than recursing further.
            if (depth > 8) return;
            ExecuteTokens(ContentTokenizer.Tokenize(content), res, depth);
        }

        void ExecuteTokens(List<CsToken> toks, PdfDict res, int depth)
        {
            if (depth > 8) return;
            // Operands collect here until an operator arrives; every operator reads its arguments
            // from the end of this list, and the list is cleared after every operator, known or
            // not.
            var ops = new List<CsToken>();
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                if (t.Type != CsToken.Kind.Operator) { ops.Add(t); continue; }
                string op = t.Text;
                switch (op)
                {
                    case "q": _gsStack.Push(Snapshot()); break;
                    case "Q": if (_gsStack.Count > 0) Restore(_gsStack.Pop()); break;
                    case "cm":
                        // Mul(M, _ctm) applies the new matrix before the existing CTM, so cm
                        // concatenates in content-stream order.
                        if (ops.Count >= 6) _ctm = Mul(M6(ops, ops.Count - 6), _ctm);
                        break;
                    // BT resets both text matrices to identity; nothing is drawn until BT has run.
                    case "BT": _tm = Identity(); _tlm = Identity(); break;
                    case "ET": _tm = null; _tlm = null; break;
                    case "Tf":
                        if (ops.Count >= 2)
                        {
                            // Font size is the last operand and the resource name the one before
                            // it, as in /F1 12 Tf.
                            _tfs = ops[ops.Count - 1].Num;
                            string name = ops[ops.Count - 2].Text;
                            _font = LookupFont(res, name);
                        }
                        break;
                    case "Td":
                        if (ops.Count >= 2)
                        {
                            // Td translates relative to the line matrix, not the current text
                            // matrix. Tm is reset to the new line start, so the advance of earlier
                            // text is dropped.
                            _tlm = Mul(Translate(ops[ops.Count - 2].Num, ops[ops.Count - 1].Num), _tlm ?? Identity());
                            _tm = (double[])_tlm.Clone();
                        }
                        break;
                    case "TD":
                        if (ops.Count >= 2)
                        {
                            // TD also sets the leading to minus its y operand; for example 0 -14
                            // TD gives leading 14 for later T* and quote operators.
                            _tl = -ops[ops.Count - 1].Num;
                            _tlm = Mul(Translate(ops[ops.Count - 2].Num, ops[ops.Count - 1].Num), _tlm ?? Identity());
                            _tm = (double[])_tlm.Clone();
                        }
                        break;
                    case "Tm":
                        if (ops.Count >= 6) { _tlm = M6(ops, ops.Count - 6); _tm = (double[])_tlm.Clone(); }
                        break;
                    // T* moves down by the leading; with _tl 14 the line matrix shifts by (0,
                    // -14).
                    case "T*": _tlm = Mul(Translate(0, -_tl), _tlm ?? Identity()); _tm = (double[])_tlm.Clone(); break;
                    case "TL": if (ops.Count >= 1) _tl = ops[ops.Count - 1].Num; break;
                    case "Tc": if (ops.Count >= 1) _tc = ops[ops.Count - 1].Num; break;
                    case "Tw": if (ops.Count >= 1) _tw = ops[ops.Count - 1].Num; break;
                    case "Tz": if (ops.Count >= 1) _th = ops[ops.Count - 1].Num / 100.0; break;
                    case "Ts": if (ops.Count >= 1) _ts = ops[ops.Count - 1].Num; break;
                    case "Tj": case "\"": case "'":
                        // " en ' verplaatsen eerst naar de volgende regel.
                        if (t.Text == "\"" && ops.Count >= 3) { _tw = ops[ops.Count - 3].Num; _tc = ops[ops.Count - 2].Num; }
                        if (t.Text != "Tj") { _tlm = Mul(Translate(0, -_tl), _tlm ?? Identity()); _tm = (double[])_tlm.Clone(); }
                        CsToken sTok = ops.Count > 0 ? ops[ops.Count - 1] : null;
                        if (sTok != null && sTok.Type == CsToken.Kind.String) ShowText(new object[] { sTok.Str });
                        break;
                    case "TJ":
                        // TJ arrays keep strings as byte blocks and numbers as kerning
                        // adjustments, in order; other tokens such as brackets are dropped.
                        var items = new List<object>();
                        foreach (var o in ops)
                        {
                            if (o.Type == CsToken.Kind.String) items.Add(o.Str);
                            else if (o.Type == CsToken.Kind.Number) items.Add(o.Num);
                        }
                        ShowText(items.ToArray());
                        break;
                    case "rg": if (ops.Count >= 3) SetFill(ops, 3); break;
                    case "g": if (ops.Count >= 1) _fr = _fg = _fb = ops[ops.Count - 1].Num; break;
                    case "k":
                        if (ops.Count >= 4)
                        {
                            // CMYK is turned into RGB as 1 - min(1, colour + black); for example c
                            // 0.2 and k 0.1 give red 0.7.
                            double c = ops[ops.Count - 4].Num, m = ops[ops.Count - 3].Num, y = ops[ops.Count - 2].Num, kk = ops[ops.Count - 1].Num;
                            _fr = 1 - System.Math.Min(1, c + kk); _fg = 1 - System.Math.Min(1, m + kk); _fb = 1 - System.Math.Min(1, y + kk);
                        }
                        break;
                    case "sc": case "scn":
                        {
                            // sc/scn are read by operand count: three or more numbers use the last
                            // three as RGB, and one or two use the last operand as gray.
                            int nums = 0;
                            foreach (var o in ops) if (o.Type == CsToken.Kind.Number) nums++;
                            if (nums >= 3) SetFill(ops, 3);
                            else if (nums >= 1) { _fr = _fg = _fb = ops[ops.Count - 1].Num; }
                            break;
                        }
                    case "Do":
                        // In source mode the tokens belong to one stream, so form XObjects are not
                        // followed.
                        if (!_metBron && ops.Count >= 1 && ops[ops.Count - 1].Type == CsToken.Kind.Name)
                            DoXObject(res, ops[ops.Count - 1].Text, depth);
                        break;
                }
                ops.Clear();
            }
        }

        /// <summary>
        /// Picks the last three numeric operands as RGB; the n argument is not read.
        /// </summary>
        void SetFill(List<CsToken> a, int n)
        {
            var nums = new List<double>();
            foreach (var o in a) if (o.Type == CsToken.Kind.Number) nums.Add(o.Num);
            if (nums.Count >= 3) { _fr = nums[nums.Count - 3]; _fg = nums[nums.Count - 2]; _fb = nums[nums.Count - 1]; }
        }

        /// <summary>
        /// Runs a Form XObject's content inside a saved state. Names that are missing, non-stream
        /// or non-Form are ignored.
        /// </summary>
        void DoXObject(PdfDict res, string name, int depth)
        {
            if (res == null) return;
            PdfDict xobjs = _doc.ResolveDict(res.Get("XObject"));
            if (xobjs == null) return;
            PdfStream x = _doc.Resolve(xobjs.Get(name)) as PdfStream;
            if (x == null || x.Dict.NameValue("Subtype") != "Form") return;
            _gsStack.Push(Snapshot());
            var mat = _doc.Resolve(x.Dict.Get("Matrix")) as PdfArray;
            if (mat != null && mat.Count == 6)
                _ctm = Mul(new double[] { mat.NumAt(0), mat.NumAt(1), mat.NumAt(2), mat.NumAt(3), mat.NumAt(4), mat.NumAt(5) }, _ctm);
            // A form without its own Resources uses the caller's resources.
            PdfDict fRes = _doc.ResolveDict(x.Dict.Get("Resources")) ?? res;
            byte[] data;
            // A stream that fails to decode is treated as empty, so the state push and pop still
            // balance.
            try { data = x.GetDecoded(_doc.Resolve); } catch (System.Exception) { data = new byte[0]; }
            Execute(data, fRes, depth + 1);
            Restore(_gsStack.Pop());
        }

        void ShowText(object[] items)
        {
            // Text outside BT/ET is dropped. A missing font is replaced by the fallback, and the
            // fallback is stored in _font for later text.
            if (_tm == null || (_font == null && (_font = FallbackFont()) == null)) return;
            // Text-space to device mapping. For example, Tm [1 0 0 1 100 700] with an identity CTM
            // gives origin (100, 700) and scale 1.
            double[] trm = Mul(_tm, _ctm);
            // The scale is the length of the matrix's second row, which is the vertical scale
            // applied to the font size.
            double scale = System.Math.Sqrt(trm[2] * trm[2] + trm[3] * trm[3]);
            double size = _tfs * scale;
            // A collapsed matrix would give a near-zero size, so the raw Tf size is kept instead.
            if (size < 0.01) size = _tfs;
            double x0 = 0, x = 0;                            // in tekstruimte (TJ-gaten)
            var text = new StringBuilder();
            var pieces = new List<string>(); var pieceX = new List<double>();
            var piece = new StringBuilder();
            double pieceStart = 0;
            // Holds one entry per UTF-16 character appended to text, so Bron[i] points at the code
            // bytes that produced Text[i].
            var bron = _metBron ? new List<TekenBron>() : null;   // per teken, zelfde volgorde als text

            foreach (var item in items)
            {
                double adv = 0;
                byte[] blok = item as byte[];
                if (blok == null)
                {
                    adv = (double)item;
                    // TJ numbers are thousandths of text space and move backwards; -250 with size
                    // 10 and scale 1 moves x forward by 2.5.
                    x -= adv / 1000.0 * _tfs * _th;
                }
                else if (_font.Type0)
                {
                    // Type0 codes are read as two-byte big-endian values; an odd trailing byte is
                    // ignored.
                    for (int i = 0; i + 1 < blok.Length; i += 2)
                    {
                        int code = (blok[i] << 8) | blok[i + 1];
                        string s = Decode(code);
                        double w = CidWidth(code) / 1000.0 * _tfs;
                        // A code that decodes to several characters adds several entries with the
                        // same offset, and a code that decodes to nothing adds none.
                        if (bron != null) for (int k = 0; k < s.Length; k++) bron.Add(new TekenBron { Blok = blok, Offset = i, Lengte = 2 });
                        Verwerk(s, w, code == 32, ref x, text, pieces, pieceX, piece, ref pieceStart);
                    }
                }
                else
                {
                    for (int i = 0; i < blok.Length; i++)
                    {
                        int code = blok[i];
                        string s = Decode(code);
                        double w = SimpleWidth(code) / 1000.0 * _tfs;
                        if (bron != null) for (int k = 0; k < s.Length; k++) bron.Add(new TekenBron { Blok = blok, Offset = i, Lengte = 1 });
                        Verwerk(s, w, code == 32, ref x, text, pieces, pieceX, piece, ref pieceStart);
                    }
                }
            }
            // The last piece is closed here because no trailing space triggers it in Verwerk;
            // PieceX thus holds a start and end pair per piece.
            if (piece.Length > 0)
            {
                pieces.Add(piece.ToString());
                pieceX.Add(pieceStart);
                // laatste deel-grens sluit het fragment af
                pieceX.Add(x);
            }
            // The text matrix advances past the shown text so the next run starts where this one ends.
            _tm = Mul(Translate(x, 0), _tm);
            // Empty decoded text still advances the text matrix but produces no run.
            if (text.Length == 0) return;

            double ox = trm[4] + x0 * trm[0];
            // The baseline includes the text rise Ts scaled by the vertical matrix component.
            double oy = trm[5] + x0 * trm[1] + _ts * trm[3];
            double ex = trm[4] + x * trm[0];
            var run = new TextRun
            {
                Text = text.ToString(),
                FontName = _font.Mapped,
                Size = Rond(size),
                ColorR = _fr, ColorG = _fg, ColorB = _fb,
                XStart = ox, XEnd = ex, Baseline = oy,
                Ascent = _font.Ascent * size, Descent = _font.Descent * size,
                Pieces = pieces, PieceX = new List<double>(),
                Bron = bron
            };
            // Piece boundaries are kept in text space until here and are mapped to device x using
            // only the horizontal terms of the matrix.
            for (int i = 0; i < pieceX.Count; i++)
                run.PieceX.Add(trm[4] + pieceX[i] * trm[0]);
            _runs.Add(run);
        }

        // Geeft het teken-advance (advW, in tekstruimte) door naar de run-bouw:
        // Tc is altijd per teken, Tw komt er alleen bij op code 32.
        void Verwerk(string s, double w, bool meetTw, ref double x, StringBuilder text,
            List<string> pieces, List<double> pieceX, StringBuilder piece, ref double pieceStart)
        {
            // Example: width 500 at size 12 gives w 6; with Tc 0, Tw 2 and code 32 the advance is
            // (6 + 0 + 2) * 1 = 8.
            double advW = (w + _tc + (meetTw ? _tw : 0)) * _th;
            // A space, by code 32 or by decoded text, ends the current piece, so pieces hold the
            // words between spaces.
            if (meetTw || s == " ")
            {
                if (piece.Length > 0)
                {
                    pieces.Add(piece.ToString());
                    pieceX.Add(pieceStart);
                    pieceX.Add(x);
                    piece.Length = 0;
                }
                // After a space the next word starts after the space's advance; the space itself
                // is still appended to text.
                pieceStart = x + advW;          // het volgende deel begint na de spatie
            }
            else
            {
                // The start is taken from the first character of a new piece.
                if (piece.Length == 0) pieceStart = x;
                piece.Append(s);
            }
            text.Append(s);
            x += advW;
        }

        static double Rond(double v) { return System.Math.Round(v, 4); }

        string Decode(int code)
        {
            string s;
            // The ToUnicode map always wins. Without it, Type0 codes give empty text and
            // simple-font codes 32–255 are read as WinAnsi.
            if (_font.ToUni != null && _font.ToUni.TryGetValue(code, out s)) return s;
            if (_font.Type0) return "";                      // Identity-CID zonder ToUnicode
            if (code >= 32 && code <= 255) return PdfText.WinAnsi.GetString(new byte[] { (byte)code });
            return "";
        }

        double SimpleWidth(int code)
        {
            if (_font.Widths != null)
            {
                // Widths is indexed from FirstChar; with FirstChar 32, code 65 uses entry 33. Zero
                // entries fall through to standard metrics or the default width.
                int i = code - _font.FirstChar;
                if (i >= 0 && i < _font.Widths.Length && _font.Widths[i] > 0) return _font.Widths[i];
            }
            if (_font.StdId >= 0 && code >= 32 && code <= 255)
                return StdFontMetrics.Widths[_font.StdId][code - 32];
            return _font.DefaultWidth;
        }

        double CidWidth(int code)
        {
            double w;
            // W entries take precedence over DW; a font with no descendant keeps ExtFont's default
            // of 500.
            if (_font.CidW != null && _font.CidW.TryGetValue(code, out w)) return w;
            return _font.DefaultWidth;
        }

        ExtFont FallbackFont()
        {
            // StdId 4 matches the Helvetica entry in MapNaam, so the fallback gets those widths
            // from the standard metrics table.
            return new ExtFont { Mapped = "Arial", StdId = 4 };
        }

        ExtFont LookupFont(PdfDict res, string name)
        {
            // Missing resources or font names give a fresh fallback that is not cached.
            if (res == null) return FallbackFont();
            PdfDict fonts = _doc.ResolveDict(res.Get("Font"));
            PdfDict fd = (fonts == null) ? null : _doc.ResolveDict(fonts.Get(name));
            if (fd == null) return FallbackFont();
            ExtFont cached;
            if (_fontCache.TryGetValue(fd, out cached)) return cached;
            var f = BuildFont(fd);
            _fontCache[fd] = f;
            return f;
        }

        ExtFont BuildFont(PdfDict fd)
        {
            var f = new ExtFont();
            string baseFont = fd.NameValue("BaseFont") ?? "";
            int stdId;
            // MapNaam also sets StdId when BaseFont names one of the standard fonts, which enables
            // the standard widths and ascent table.
            f.Mapped = MapNaam(baseFont, out stdId);
            f.StdId = stdId;
            PdfStream tu = _doc.Resolve(fd.Get("ToUnicode")) as PdfStream;
            if (tu != null)
            {
                // A ToUnicode stream that fails to decode or parse leaves ToUni null, and decoding
                // falls back to the WinAnsi path.
                try { f.ToUni = ParseToUnicode(tu.GetDecoded(_doc.Resolve)); } catch (System.Exception) { }
            }
            if (fd.NameValue("Subtype") == "Type0")
            {
                // Type0 fonts take widths and metrics only from the first descendant font and
                // return before the simple-font Widths handling.
                f.Type0 = true;
                var desc = _doc.Resolve(fd.Get("DescendantFonts")) as PdfArray;
                PdfDict cid = (desc != null && desc.Count > 0) ? _doc.ResolveDict(desc[0]) : null;
                if (cid != null)
                {
                    // DW is set to 1000 only when a descendant exists, and a DW entry then
                    // overrides it.
                    f.DefaultWidth = 1000;
                    var dw = _doc.Resolve(cid.Get("DW")) as PdfNumber;
                    if (dw != null) f.DefaultWidth = dw.Value;
                    var w = _doc.Resolve(cid.Get("W")) as PdfArray;
                    if (w != null) f.CidW = ParseW(w);
                    LeesDescriptor(_doc.ResolveDict(cid.Get("FontDescriptor")), f);
                }
                return f;
            }
            // Simple fonts default FirstChar to 0 when the entry is absent.
            f.FirstChar = fd.IntValue("FirstChar", 0);
            var wa = _doc.Resolve(fd.Get("Widths")) as PdfArray;
            if (wa != null)
            {
                f.Widths = new double[wa.Count];
                for (int i = 0; i < wa.Count; i++)
                {
                    var n = _doc.Resolve(wa[i]) as PdfNumber;
                    // Non-numeric width entries become 0, which SimpleWidth treats as absent.
                    f.Widths[i] = (n != null) ? n.Value : 0;
                }
            }
            LeesDescriptor(_doc.ResolveDict(fd.Get("FontDescriptor")), f);
            // For standard fonts these ascent and descent values in thousandths, indexed by StdId,
            // replace whatever the descriptor supplied.
            if (f.StdId >= 0)
            {
                double[] asc = { 629, 629, 629, 629, 718, 718, 718, 718, 683, 676, 683, 699, 693, 820 };
                double[] dsc = { -157, -157, -157, -157, -207, -207, -207, -207, -217, -205, -205, -205, -216, -143 };
                f.Ascent = asc[f.StdId] / 1000.0;
                f.Descent = dsc[f.StdId] / 1000.0;
            }
            return f;
        }

        void LeesDescriptor(PdfDict d, ExtFont f)
        {
            if (d == null) return;
            var a = _doc.Resolve(d.Get("Ascent")) as PdfNumber;
            var de = _doc.Resolve(d.Get("Descent")) as PdfNumber;
            // Zero values are ignored so the defaults stay; a positive descent is negated so
            // Descent is always at or below zero.
            if (a != null && a.Value != 0) f.Ascent = a.Value / 1000.0;
            if (de != null && de.Value != 0)
                f.Descent = (de.Value > 0 ? -de.Value : de.Value) / 1000.0;
        }

        // W-array: c [w1 w2 …] of c c' w
        static Dictionary<int, double> ParseW(PdfArray a)
        {
            // For example, 1 [500 600] sets codes 1 and 2, and 10 12 400 sets codes 10, 11 and 12
            // to 400.
            var d = new Dictionary<int, double>();
            for (int i = 0; i < a.Count;)
            {
                var n = a[i] as PdfNumber;
                // Stray non-number entries are skipped one at a time until a code start is found.
                if (n == null) { i++; continue; }
                if (i + 1 < a.Count && a[i + 1] is PdfArray)
                {
                    var arr = (PdfArray)a[i + 1];
                    for (int j = 0; j < arr.Count; j++)
                    {
                        var w = arr[j] as PdfNumber;
                        if (w != null) d[n.Int + j] = w.Value;
                    }
                    i += 2;
                }
                else if (i + 2 < a.Count)
                {
                    var c2 = a[i + 1] as PdfNumber;
                    var w = a[i + 2] as PdfNumber;
                    if (c2 != null && w != null)
                        for (int c = n.Int; c <= c2.Int && c - n.Int < 65536; c++) d[c] = w.Value;
                    i += 3;
                }
                else break;
            }
            return d;
        }

        // ---- ToUnicode-CMap ----
        internal static Dictionary<int, string> ParseToUnicode(byte[] data)
        {
            var map = new Dictionary<int, string>();
            // The CMap is read as ASCII text and handled block by block, taking whichever of
            // bfchar or bfrange comes next from position i.
            string p = Encoding.ASCII.GetString(data);
            int i = 0;
            while (true)
            {
                int s = p.IndexOf("beginbfchar", i, System.StringComparison.Ordinal);
                int r = p.IndexOf("beginbfrange", i, System.StringComparison.Ordinal);
                if (s < 0 && r < 0) break;
                if (s >= 0 && (r < 0 || s < r))
                {
                    int e = p.IndexOf("endbfchar", s, System.StringComparison.Ordinal);
                    if (e < 0) break;
                    // 11 and 9 are the lengths of beginbfchar and endbfchar, so only the block
                    // body is passed on.
                    ParseBfChar(p.Substring(s + 11, e - s - 11), map);
                    i = e + 9;
                }
                else
                {
                    int e = p.IndexOf("endbfrange", r, System.StringComparison.Ordinal);
                    if (e < 0) break;
                    // 12 and 10 are the lengths of beginbfrange and endbfrange.
                    ParseBfRange(p.Substring(r + 12, e - r - 12), map);
                    i = e + 10;
                }
            }
            return map;
        }

        static void ParseBfChar(string body, Dictionary<int, string> map)
        {
            var toks = HexTokens(body);
            // The body is read as source-target hex pairs; an unpaired last token is ignored.
            for (int i = 0; i + 1 < toks.Count; i += 2)
                map[System.Convert.ToInt32(toks[i], 16)] = HexNaarTekst(toks[i + 1]);
        }

        static void ParseBfRange(string body, Dictionary<int, string> map)
        {
            int pos = 0;
            while (pos < body.Length)
            {
                string a = VolgendeHex(body, ref pos);
                if (a == null) break;
                string b = VolgendeHex(body, ref pos);
                if (b == null) break;
                while (pos < body.Length && char.IsWhiteSpace(body[pos])) pos++;
                // A bracketed target lists one destination string per code, starting at the
                // range's low code.
                if (pos < body.Length && body[pos] == '[')
                {
                    int end = body.IndexOf(']', pos);
                    if (end < 0) break;
                    var lijst = HexTokens(body.Substring(pos, end - pos));
                    int start = System.Convert.ToInt32(a, 16);
                    for (int k = 0; k < lijst.Count; k++)
                        map[start + k] = HexNaarTekst(lijst[k]);
                    pos = end + 1;
                }
                else
                {
                    string doelHex = VolgendeHex(body, ref pos);
                    if (doelHex == null) break;
                    int lo = System.Convert.ToInt32(a, 16), hi = System.Convert.ToInt32(b, 16);
                    // For a single target, each code in the range adds its offset to the target
                    // and keeps its hex width; <0010> <0012> <0041> gives 0041, 0042 and 0043.
                    long basis = System.Convert.ToInt64(doelHex, 16);
                    int breedte = doelHex.Length;
                    for (int c = lo; c <= hi && c - lo < 65536; c++)
                        map[c] = HexNaarTekst((basis + (c - lo)).ToString("X" + breedte));
                }
            }
        }

        static List<string> HexTokens(string s)
        {
            var r = new List<string>();
            int pos = 0;
            while (true)
            {
                string h = VolgendeHex(s, ref pos);
                if (h == null) break;
                r.Add(h);
            }
            return r;
        }

        static string VolgendeHex(string s, ref int pos)
        {
            // Returns the trimmed text between the next angle brackets and moves pos past the
            // closing one; null ends the scan.
            int lt = s.IndexOf('<', pos);
            if (lt < 0) return null;
            int gt = s.IndexOf('>', lt);
            if (gt < 0) return null;
            pos = gt + 1;
            return s.Substring(lt + 1, gt - lt - 1).Trim();
        }

        static string HexNaarTekst(string hex)
        {
            // korte codes van twee hex-tekens worden met nullen tot vier aangevuld
            if (hex.Length % 4 != 0 && hex.Length % 2 == 0 && hex.Length < 4) hex = hex.PadLeft(4, '0');
            var sb = new StringBuilder();
            // Every four hex digits become one UTF-16 char, so surrogate pairs come out as two
            // chars; leftover digits are dropped.
            for (int i = 0; i + 3 < hex.Length; i += 4)
            {
                int code = System.Convert.ToInt32(hex.Substring(i, 4), 16);
                sb.Append((char)code);
            }
            return sb.ToString();
        }

        static string MapNaam(string baseFont, out int id)
        {
            string n = baseFont;
            int plus = n.IndexOf('+');
            // A subset prefix before '+' is stripped for matching; a leading '+' at position 0 is
            // not treated as a prefix.
            string bare = (plus > 0) ? n.Substring(plus + 1) : n;
            id = -1;
            switch (bare)
            {
                case "Courier": id = 0; return "CourierNew";
                case "Courier-Bold": id = 1; return "CourierNew,Bold";
                case "Courier-BoldOblique": id = 2; return "CourierNew,BoldItalic";
                case "Courier-Oblique": id = 3; return "CourierNew,Italic";
                case "Helvetica": id = 4; return "Arial";
                case "Helvetica-Bold": id = 5; return "Arial,Bold";
                case "Helvetica-BoldOblique": id = 6; return "Arial,BoldItalic";
                case "Helvetica-Oblique": id = 7; return "Arial,Italic";
                case "Times-Roman": id = 8; return "TimesNewRoman";
                case "Times-Bold": id = 9; return "TimesNewRoman,Bold";
                case "Times-Italic": id = 10; return "TimesNewRoman,Italic";
                case "Times-BoldItalic": id = 11; return "TimesNewRoman,BoldItalic";
                case "Symbol": id = 12; return "Symbol";
                case "ZapfDingbats": id = 13; return "ZapfDingbats";
                // Unknown fonts keep the full name, prefix included, and StdId stays -1.
                default: return n;
            }
        }

        sealed class ExtFont
        {
            /// <summary>
            /// Font data used during extraction; fields hold their defaults until BuildFont or
            /// LeesDescriptor fills them.
            /// </summary>
            public string Mapped = "";
            public bool Type0;
            public int FirstChar;
            public double[] Widths;
            public double DefaultWidth = 500;
            public Dictionary<int, double> CidW;
            public Dictionary<int, string> ToUni;
            public double Ascent = 0.718, Descent = -0.207;
            public int StdId = -1;
        }

        /// <summary>
        /// Matrices are [a b c d e f] arrays for the affine map x' = a x + c y + e, y' = b x + d y
        /// + f.
        /// </summary>
        static double[] Identity() { return new double[] { 1, 0, 0, 1, 0, 0 }; }
        static double[] Translate(double tx, double ty) { return new double[] { 1, 0, 0, 1, tx, ty }; }
        static double[] M6(List<CsToken> a, int o)
        {
            // Reads six consecutive operands starting at o, as in the cm and Tm argument lists.
            return new double[] { a[o].Num, a[o + 1].Num, a[o + 2].Num, a[o + 3].Num, a[o + 4].Num, a[o + 5].Num };
        }
        static double[] Mul(double[] a, double[] b)
        {
            // Returns a followed by b: a point is mapped by a first, then by b.
            return new double[]
            {
                a[0]*b[0] + a[1]*b[2], a[0]*b[1] + a[1]*b[3],
                a[2]*b[0] + a[3]*b[2], a[2]*b[1] + a[3]*b[3],
                a[4]*b[0] + a[5]*b[2] + b[4], a[4]*b[1] + a[5]*b[3] + b[5],
            };
        }
    }

}
