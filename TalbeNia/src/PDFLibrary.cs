/*
 * Implements a handle-based PDF API over a set of open documents. Each Slot holds a PdfDocument
 * and its drawing state, `_sel` names the slot that the public calls act on, and Cur resolves the
 * page chosen with SelectPage. Drawing calls append content operators to per-stream StringBuilders
 * kept in PageDraw buffers, and nothing reaches the stream objects until FlushDrawing subsets
 * fonts and Flate-encodes those buffers; this is why saving, merging, capturing, text extraction
 * and coverage analysis flush first. Page-tree edits change Kids arrays and Count values directly
 * and then invalidate the document's page cache, while the coverage scanner and text removal
 * rewrite content bytes they have tokenized. Failures are reported as a 0 return value plus a
 * numeric code readable through LastErrorCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TalbeNia.Cos;

namespace TalbeNia
{
    public partial class PDFLibrary
    {
        /// <summary>
        /// The selected document slot, which the public methods below read and modify. The
        /// constructor sets it, and RemoveDocument replaces it whenever the selected slot is
        /// removed.
        /// </summary>
        private Slot _sel;
        /// <summary>
        /// Numeric status of the last failing call, returned by LastErrorCode. Some methods reset
        /// it to 0 on success; others only write it when they fail, so an earlier code can still be
        /// present after a later successful call.
        /// </summary>
        private int _lastError;
        /// <summary>
        /// Width in points of documents created by NewDocument and ExtractPageRanges.
        /// </summary>
        internal static double DefaultPageWidth = 612;
        /// <summary>
        /// Height in points for new documents, and also the height PageHeightPt falls back to when
        /// no page is selected.
        /// </summary>
        internal static double DefaultPageHeight = 792;
        private static bool _standaardPdf20Brotli;
        private static readonly string[] InfoKeys = { null, "Author", "Title", "Subject", "Keywords", "Creator", "Producer", "CreationDate", "ModDate" };
        /// <summary>
        /// Text colour components. DrawTextInternal writes them as an rg operator and reuses them
        /// for the underline stroke. SetTextColor stores them exactly as given.
        /// </summary>
        private double _tcR;
        private double _tcG;
        private double _tcB;
        /// <summary>
        /// Stroke colour components, written as RG by DrawLine and by AppendPaint for drawOptions 0
        /// and 2.
        /// </summary>
        private double _lcR;
        private double _lcG;
        private double _lcB;
        /// <summary>
        /// Fill colour components, written as rg by AppendPaint for drawOptions 1 and 2.
        /// </summary>
        private double _fcR;
        private double _fcG;
        private double _fcB;
        /// <summary>
        /// Character spacing already converted to points when it is set. DrawTextInternal emits a
        /// Tc operator only when this is non-zero.
        /// </summary>
        private double _textSpacingPt;
        /// <summary>
        /// When true, DrawTextInternal strokes a line under text, but only for text drawn with
        /// angle 0.
        /// </summary>
        private bool _underline;
        /// <summary>
        /// Font name chosen from _foundFonts by SelectFont with an id of 100000 or higher. Any
        /// ordinary SelectFont call sets it back to null.
        /// </summary>
        private string _foundSelected;
        /// <summary>
        /// Paper sizes in points as width then height, looked up case-insensitively after trimming
        /// by SetPageSize, which writes them into MediaBox. Ledger is the only entry that is wider
        /// than it is tall.
        /// </summary>
        private static readonly Dictionary<string, double[]> Papers = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "A0", new double[] { 2383.94, 3370.39 } },
            { "A1", new double[] { 1683.78, 2383.94 } },
            { "A2", new double[] { 1190.55, 1683.78 } },
            { "A3", new double[] { 841.89, 1190.55 } },
            { "A4", new double[] { 595.28, 841.89 } },
            { "A5", new double[] { 419.53, 595.28 } },
            { "A6", new double[] { 297.64, 419.53 } },
            { "Letter", new double[] { 612, 792 } },
            { "Legal", new double[] { 612, 1008 } },
            { "Tabloid", new double[] { 792, 1224 } },
            { "Ledger", new double[] { 1224, 792 } },
            { "Executive", new double[] { 522, 756 } },
            { "B4", new double[] { 708.66, 1000.63 } },
            { "B5", new double[] { 498.9, 708.66 } },
        };
        /// <summary>
        /// Latest PDF/A outputs, written only through the private setter properties LastPdfAReport,
        /// LastPdfAResult and LastPdfAOpslag further down.
        /// </summary>
        private string _lastPdfAReport;
        private PdfA.PdfAResultaat _lastPdfAResult;
        private PdfA.PdfAOpslagUitkomst _lastPdfAOpslag;

        private readonly Dictionary<int, Analysis> _analyses = new Dictionary<int, Analysis>();
        private int _nextAnalysis = 1;
        private string _printTitle = "";
        /// <summary>
        /// Every open document slot. Ids come from _nextId, which is only ever incremented, so an
        /// id is not handed out twice by one instance.
        /// </summary>
        private readonly List<Slot> _docs = new List<Slot>();
        /// <summary>
        /// Source of slot ids for NewDocument, LoadFromFile and ExtractPageRanges.
        /// </summary>
        private int _nextId = 1476395008;
        private int _jpegQuality = 80;
        /// <summary>
        /// Font size in points. It is used for Tf, for scaling glyph widths in WidthPt, and for
        /// line spacing in DrawTextBox. SetTextSize rejects zero and negative values.
        /// </summary>
        private double _textSize = 12;
        private double _lineWidth = 1;
        /// <summary>
        /// Opacity as a percentage. Below 100, OpenGraphics adds an ExtGState with matching fill
        /// and stroke alpha.
        /// </summary>
        private int _opacityPct = 100;
        private readonly List<FormField> _formFields = new List<FormField>();
        private readonly List<string> _foundFonts = new List<string>();
        /// <summary>
        /// Text block lists built by ExtractPageTextBlocks, keyed by ids from _nextTextList. Ids
        /// start at 1, so a return value of 0 can signal failure.
        /// </summary>
        private readonly Dictionary<int, TextBlockList> _textLists = new Dictionary<int, TextBlockList>();
        private int _nextTextList = 1;
        private readonly Dictionary<int, SignProcess> _signProcesses = new Dictionary<int, SignProcess>();
        private int _nextSignProcess = 1;
        public bool SignProcessTimestamp = true;
        public string SignProcessTsaUrl = "http://tsa.certum.pl";

        /// <summary>
        /// Axis-aligned rectangle in page space. When built by Van it satisfies X0 &lt;= X1 and Y0
        /// &lt;= Y1. The coverage scan uses it for the page, for clip regions and for painted
        /// footprints.
        /// </summary>
        private struct DekRect
        {
            public double X0, Y0, X1, Y1;
            /// <summary>
            /// Normalises two arbitrary corners into one ordered rectangle. For example, Van(10,
            /// 50, 0, 20) gives X0 = 0, X1 = 10, Y0 = 20 and Y1 = 50.
            /// </summary>
            public static DekRect Van(double a, double b, double c, double d)
            {
                DekRect r; r.X0 = Math.Min(a, c); r.X1 = Math.Max(a, c);
                r.Y0 = Math.Min(b, d); r.Y1 = Math.Max(b, d); return r;
            }
            /// <summary>
            /// Area of the rectangle; a side that is negative counts as zero.
            /// </summary>
            public double Oppervlak { get { return Math.Max(0, X1 - X0) * Math.Max(0, Y1 - Y0); } }
            /// <summary>
            /// Intersection with o. When the rectangles do not overlap, X1 and Y1 are pulled back
            /// to X0 and Y0, so the result has area 0 rather than a negative area. Example:
            /// [0,10]x[0,10] cut with [5,20]x[12,30] gives Y0 = 12 with Y1 raised from 10 to 12, so
            /// the area is 0.
            /// </summary>
            public DekRect Snijd(DekRect o)
            {
                DekRect r;
                r.X0 = Math.Max(X0, o.X0); r.X1 = Math.Min(X1, o.X1);
                r.Y0 = Math.Max(Y0, o.Y0); r.Y1 = Math.Min(Y1, o.Y1);
                if (r.X1 < r.X0) r.X1 = r.X0;
                if (r.Y1 < r.Y0) r.Y1 = r.Y0;
                return r;
            }
        }

        /// <summary>
        /// Graphics state tracked by the scanner. It holds the transformation matrix A..F in PDF
        /// order [a b c d e f], whether the fill and stroke colours count as white, the fill alpha
        /// taken from ExtGState ca, and the current clip rectangle.
        /// </summary>
        private struct DekState
        {
            public double A, B, C, D, E, F;
            public bool VulWit, LijnWit;
            public double VulAlfa;
            public DekRect Klem;
            /// <summary>
            /// Starting state: identity matrix, opaque fill, non-white colours, and a clip equal to
            /// the whole page.
            /// </summary>
            public static DekState Basis(DekRect pagina)
            { return new DekState { A = 1, D = 1, VulAlfa = 1, Klem = pagina }; }
            /// <summary>
            /// Concatenates an operand matrix in front of the current one, as the cm operator does:
            /// new = operand x current. Example: with a current scale of 2 (A = D = 2), an operand
            /// translation e = 10 gives E = 10 x 2 = 20, so the translation is scaled by the
            /// existing matrix.
            /// </summary>
            public DekState Maal(double a, double b, double c, double d, double e, double f)
            {
                DekState s = this;
                s.A = a * A + b * C; s.B = a * B + b * D;
                s.C = c * A + d * C; s.D = c * B + d * D;
                s.E = e * A + f * C + E; s.F = e * B + f * D + F;
                return s;
            }
            /// <summary>
            /// Px and Py together map a user-space point (x, y) to page space using the tracked
            /// matrix.
            /// </summary>
            public double Px(double x, double y) { return A * x + C * y + E; }
            public double Py(double x, double y) { return B * x + D * y + F; }
        }

        /// <summary>
        /// Per-call context shared by the whole recursive scan of one page and the form XObjects it
        /// draws.
        /// </summary>
        private sealed class DekCtx
        {
            public PdfDocument Doc;
            public DekRect Pagina;
            /// <summary>
            /// Flags gathered during the scan and returned by AnalyzePageCoverage.
            /// </summary>
            public PageCoverage Gevonden;
            /// <summary>
            /// Set once anything counted as visible has been painted. From then on DektPaginaAf
            /// rejects every fill, so only white fills painted before any other content are
            /// reported as covering the page.
            /// </summary>
            public bool Getekend;
            /// <summary>
            /// Whether fills that qualify as covering should be blanked out of the content.
            /// </summary>
            public bool Verwijder;
            /// <summary>
            /// Number of fills blanked so far, across the page and its forms.
            /// </summary>
            public int Weggehaald;
            /// <summary>
            /// Object numbers of forms currently being scanned on the recursion path. A form that
            /// draws itself is therefore not entered again.
            /// </summary>
            public readonly Dictionary<int, bool> Bezig = new Dictionary<int, bool>();
            /// <summary>
            /// Forms already scanned during this call. A later Do of the same form is skipped, so
            /// each shared form is analysed, and possibly rewritten, at most once.
            /// </summary>
            public readonly Dictionary<int, bool> Gedaan = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Overload that discards the count of removed fills.
        /// </summary>
        public PageCoverage AnalyzePageCoverage(bool removeWhiteFills)
        {
            int removed;
            return AnalyzePageCoverage(removeWhiteFills, out removed);
        }

        /// <summary>
        /// Scans the selected page's combined content for a white fill covering at least half the
        /// page and for an image covering at least 85% of it, and returns the flags found. With
        /// removeWhiteFills, qualifying fills are blanked and the page's Contents is replaced by a
        /// single new stream. The page's drawing buffers are dropped, because they point at streams
        /// that are no longer in Contents.
        /// </summary>
        public PageCoverage AnalyzePageCoverage(bool removeWhiteFills, out int removed)
        {
            removed = 0;
            PdfPage page = Cur();
            if (page == null)
                return PageCoverage.None;
            PdfDocument doc = _sel.Doc;
            // MediaBox corners are normalised into the page rectangle. A box with zero area
            // returns None before anything is flushed or scanned.
            DekRect pagina = DekRect.Van(page.MediaBox.NumAt(0), page.MediaBox.NumAt(1), page.MediaBox.NumAt(2), page.MediaBox.NumAt(3));
            if (pagina.Oppervlak <= 0)
                return PageCoverage.None;
            try
            {
                // Buffered drawing is flushed first so that it is part of the bytes being scanned
                // and carries over into the rewritten stream.
                FlushDrawing(_sel);
                DekCtx ctx = new DekCtx { Doc = doc, Pagina = pagina, Verwijder = removeWhiteFills };
                // Uses the page's own Resources entry, falling back to page.Resources when the
                // dictionary has none of its own.
                PdfDict resources = doc.ResolveDict(page.Dict.Get("Resources")) ?? (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
                byte[] inhoud = doc.PageContentBytes(page.Dict);
                byte[] nieuw;
                // ScanDekking blanks bytes of inhoud in place and reports whether it did. Only in
                // that case is Contents replaced by one new stream holding the edited bytes.
                if (ScanDekking(ctx, inhoud, resources, DekState.Basis(pagina), 0, out nieuw))
                {
                    PdfStream stroom = PdfStream.FromPlain(new PdfDict(), nieuw, true);
                    page.Dict.Set("Contents", new PdfRef(doc.AddObject(stroom), 0));
                    // The page's PageDraw refers to the old streams. Removing it means the next
                    // drawing call starts again with a fresh wrap and buffer.
                    _sel.Draw.PageDraws.Remove(page.ObjNum);
                }
                removed = ctx.Weggehaald;
                _lastError = 0;
                return ctx.Gevonden;
            }
            catch (Exception)
            {
                // On failure, removed stays 0 even if fills had already been blanked. Contents is
                // only replaced after a complete scan, so the page is left as it was.
                _lastError = 104;
                return PageCoverage.None;
            }
        }

        /// <summary>
        /// Scans a content stream with a minimal tokenizer. Numbers become operands together with
        /// their byte offsets, only the most recent name is remembered, strings are stepped over,
        /// and each operator either updates DekState or settles a finished path. Operands are
        /// cleared after every operator and after each string, so no operator sees numbers left
        /// over from an earlier one. Returns true only when bytes of data itself were overwritten;
        /// nested forms are rewritten into new objects by BehandelDo.
        /// </summary>
        private bool ScanDekking(DekCtx ctx, byte[] data, PdfDict resources, DekState st, int diepte, out byte[] resultaat)
        {
            resultaat = data;
            bool gewijzigd = false;
            if (data == null || data.Length == 0)
                return false;
            // States saved by q and restored by Q. A Q with nothing to restore is ignored.
            Stack<DekState> stapel = new Stack<DekState>();
            List<double> operanden = new List<double>();
            List<int> operandStart = new List<int>();
            string laatsteNaam = null;
            // Vertices of the current path, already transformed into page space by VoegPunt.
            List<double> padX = new List<double>();
            List<double> padY = new List<double>();
            // Offset of the first operand of the path's first m or re, which is where blanking
            // starts. It is -1 while no path is open.
            int padStart = -1;
            // Count of m and re subpaths. DektPaginaAf accepts a path only when this is exactly 1.
            int subpaden = 0;
            // Set by any curve operator. A path containing a curve never counts as a covering
            // fill.
            bool heeftBocht = false;
            // Set by W or W*. The clip takes effect at the next painting operator, as it does in
            // PDF.
            bool klemVolgt = false;
            int pos = 0;
            while (pos < data.Length)
            {
                byte c = data[pos];
                if (IsDekWit(c))
                {
                    pos++;
                    continue;
                }
                // A comment runs to the end of the line.
                if (c == '%')
                {
                    while (pos < data.Length && data[pos] != '\n' && data[pos] != '\r')
                        pos++;
                    continue;
                }
                // Literal string: stepped over by balancing parentheses, with a backslash
                // consuming the byte after it, so an escaped parenthesis does not change the
                // nesting level. Its content does not matter for coverage, but it discards any
                // pending operands.
                if (c == '(')
                {
                    pos++;
                    int niveau = 1;
                    while (pos < data.Length && niveau > 0)
                    {
                        byte t = data[pos++];
                        if (t == '\\')
                        {
                            if (pos < data.Length)
                                pos++;
                        }
                        else if (t == '(')
                            niveau++;
                        else if (t == ')')
                            niveau--;
                    }
                    operanden.Clear();
                    operandStart.Clear();
                    continue;
                }
                if (c == '<')
                {
                    // A '<<' only opens a dictionary, such as marked-content properties. The
                    // scanner steps over the delimiter and keeps tokenizing what is inside as
                    // ordinary tokens.
                    if (pos + 1 < data.Length && data[pos + 1] == '<')
                    {
                        pos += 2;
                    }
                    else
                    {
                        // Hex string: skipped up to and including the closing '>'.
                        pos++;
                        while (pos < data.Length && data[pos] != '>')
                            pos++;
                        pos++;
                        operanden.Clear();
                        operandStart.Clear();
                    }
                    continue;
                }
                if (c == '>')
                {
                    // Steps over '>>' as a unit, or over a lone '>'.
                    pos += pos + 1 < data.Length && data[pos + 1] == '>' ? 2 : 1;
                    continue;
                }
                if (c == '[' || c == ']')
                {
                    pos++;
                    continue;
                }
                // Names are not collected as operands. Only the latest one is kept, for gs and Do
                // to look up; it is not cleared after an operator.
                if (c == '/')
                {
                    int naamBegin = pos;
                    pos++;
                    while (pos < data.Length && !IsDekScheiding(data[pos]))
                        pos++;
                    laatsteNaam = Encoding.ASCII.GetString(data, naamBegin + 1, pos - naamBegin - 1);
                    continue;
                }

                // Bare token, ending at whitespace or a delimiter: either a number or an operator.
                int begin = pos;
                while (pos < data.Length && !IsDekScheiding(data[pos]))
                    pos++;
                // A stray delimiter such as ')' yields an empty token and is stepped over.
                if (pos == begin)
                {
                    pos++;
                    continue;
                }
                string token = Encoding.ASCII.GetString(data, begin, pos - begin);
                double getal;
                // Parsed with the invariant culture, so '0.5' is read as a number whatever the
                // process locale.
                if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out getal))
                {
                    operanden.Add(getal);
                    operandStart.Add(begin);
                    continue;
                }

                switch (token)
                {
                    case "q":
                        // DekState is a struct, so q pushes a copy and later changes to st do not
                        // affect the saved state.
                        stapel.Push(st);
                        break;
                    case "Q":
                        if (stapel.Count > 0)
                            st = stapel.Pop();
                        break;
                    case "cm":
                        // cm uses the last six operands. With fewer than six, the matrix is left
                        // unchanged.
                        if (operanden.Count >= 6)
                            st = st.Maal(operanden[operanden.Count - 6], operanden[operanden.Count - 5], operanden[operanden.Count - 4],
                                operanden[operanden.Count - 3], operanden[operanden.Count - 2], operanden[operanden.Count - 1]);
                        break;
                    case "gs":
                        st.VulAlfa = LeesVulAlfa(ctx, resources, laatsteNaam, st.VulAlfa);
                        break;
                    // The colour operators decide whiteness: gray above 0.98, RGB with all three
                    // components above 0.98, or CMYK with all four components below 0.02.
                    case "g":
                        if (operanden.Count >= 1)
                            st.VulWit = operanden[operanden.Count - 1] > 0.98;
                        break;
                    case "rg":
                        if (operanden.Count >= 3)
                            st.VulWit = Wit3(operanden);
                        break;
                    case "k":
                        if (operanden.Count >= 4)
                            st.VulWit = Nul4(operanden);
                        break;
                    // Selecting a colour space makes the fill count as non-white until a later sc
                    // or scn decides otherwise.
                    case "cs":
                        st.VulWit = false;
                        break;
                    // sc and scn decide from the number of operands; see WitUitSc.
                    case "sc":
                    case "scn":
                        st.VulWit = WitUitSc(operanden);
                        break;
                    case "G":
                        if (operanden.Count >= 1)
                            st.LijnWit = operanden[operanden.Count - 1] > 0.98;
                        break;
                    case "RG":
                        if (operanden.Count >= 3)
                            st.LijnWit = Wit3(operanden);
                        break;
                    case "K":
                        if (operanden.Count >= 4)
                            st.LijnWit = Nul4(operanden);
                        break;
                    case "CS":
                        st.LijnWit = false;
                        break;
                    case "SC":
                    case "SCN":
                        st.LijnWit = WitUitSc(operanden);
                        break;
                    case "m":
                        if (operanden.Count >= 2)
                        {
                            // The first m of a path records where its operands start, so that
                            // blanking can cover the whole path construction up to the painting
                            // operator.
                            if (padStart < 0)
                                padStart = operandStart[operandStart.Count - 2];
                            subpaden++;
                            VoegPunt(padX, padY, st, operanden[operanden.Count - 2], operanden[operanden.Count - 1]);
                        }
                        break;
                    case "l":
                        if (operanden.Count >= 2)
                            VoegPunt(padX, padY, st, operanden[operanden.Count - 2], operanden[operanden.Count - 1]);
                        break;
                    // A curve contributes only its end point, and it marks the path so that it can
                    // no longer count as a covering fill.
                    case "c":
                    case "v":
                    case "y":
                        heeftBocht = true;
                        if (operanden.Count >= 2)
                            VoegPunt(padX, padY, st, operanden[operanden.Count - 2], operanden[operanden.Count - 1]);
                        break;
                    // re adds its four corners, each transformed separately, so under rotation the
                    // stored quadrilateral keeps its exact shoelace area.
                    case "re":
                        if (operanden.Count >= 4)
                        {
                            if (padStart < 0)
                                padStart = operandStart[operandStart.Count - 4];
                            subpaden++;
                            double rx = operanden[operanden.Count - 4];
                            double ry = operanden[operanden.Count - 3];
                            double rw = operanden[operanden.Count - 2];
                            double rh = operanden[operanden.Count - 1];
                            VoegPunt(padX, padY, st, rx, ry);
                            VoegPunt(padX, padY, st, rx + rw, ry);
                            VoegPunt(padX, padY, st, rx + rw, ry + rh);
                            VoegPunt(padX, padY, st, rx, ry + rh);
                        }
                        break;
                    case "W":
                    case "W*":
                        klemVolgt = true;
                        break;
                    // Painting and path-ending operators: n ends the path without painting, but it
                    // still applies a pending clip.
                    case "f":
                    case "F":
                    case "f*":
                    case "S":
                    case "s":
                    case "b":
                    case "b*":
                    case "B":
                    case "B*":
                    case "n":
                        {
                            // A pending W clips to the bounding box of the current path,
                            // intersected with the clip already in force, before the path is
                            // discarded.
                            if (klemVolgt && padX.Count > 0)
                                st.Klem = st.Klem.Snijd(PadRect(padX, padY));
                            bool vult = token == "f" || token == "F" || token == "f*" || token == "b" || token == "b*" || token == "B" || token == "B*";
                            bool lijnt = token == "S" || token == "s" || token == "b" || token == "b*" || token == "B" || token == "B*";
                            if (vult || lijnt)
                            {
                                // A qualifying fill adds WhiteFill whether or not it is then
                                // removed.
                                if (vult && DektPaginaAf(ctx, st, padX, padY, subpaden, heeftBocht))
                                {
                                    ctx.Gevonden |= PageCoverage.WhiteFill;
                                    // Blanking is allowed only if the path is not stroked or its
                                    // stroke is white as well, so no visible outline disappears
                                    // together with the fill.
                                    bool lijnOnzichtbaar = !lijnt || st.LijnWit;
                                    if (ctx.Verwijder && lijnOnzichtbaar && padStart >= 0)
                                    {
                                        // Overwrites everything from the first path operand to the
                                        // end of the painting operator with spaces; pos is just
                                        // past that operator. The stream length does not change,
                                        // so no other offsets move. Example: '0 0 612 792 re f'
                                        // becomes sixteen spaces, while a colour operator before
                                        // it stays in place.
                                        for (int i = padStart; i < pos && i < data.Length; i++)
                                            data[i] = (byte)' ';
                                        gewijzigd = true;
                                        ctx.Weggehaald++;
                                    }
                                    else if (!lijnOnzichtbaar)
                                    {
                                        // A covering fill with a visible stroke still counts as
                                        // drawn content.
                                        ctx.Getekend = true;
                                    }
                                }
                                else
                                {
                                    // Any fill or stroke that does not qualify counts as visible
                                    // content.
                                    ctx.Getekend = true;
                                }
                            }
                            // Every painting operator, n included, ends the path, so all path
                            // trackers are reset here.
                            padX.Clear();
                            padY.Clear();
                            padStart = -1;
                            subpaden = 0;
                            heeftBocht = false;
                            klemVolgt = false;
                        }
                        break;
                    // Text showing and shading operators count as visible content.
                    case "Tj":
                    case "TJ":
                    case "'":
                    case "\"":
                    case "sh":
                        ctx.Getekend = true;
                        break;
                    case "Do":
                        gewijzigd |= BehandelDo(ctx, resources, st, diepte, laatsteNaam);
                        break;
                    // Inline image data is binary and cannot be tokenized, so pos jumps past it
                    // using NaInlineBeeld.
                    case "BI":
                        ctx.Getekend = true;
                        pos = TextExtract.ContentTokenizer.NaInlineBeeld(data, pos);
                        break;
                }
                // Operands belong to a single operator only. They are also cleared after operators
                // this scanner ignores.
                operanden.Clear();
                operandStart.Clear();
            }
            return gewijzigd;
        }

        /// <summary>
        /// Resolves the named XObject in resources. An image marks the page as drawn and sets
        /// FullPageImage when its footprint, clipped, covers at least 85% of the page. A form is
        /// scanned recursively with its Matrix and BBox applied. If that scan blanked anything, the
        /// form's entry in the XObject dictionary is replaced by a new stream with the edited
        /// decoded bytes. Length, Filter and DecodeParms are not copied, since they described the
        /// old encoded data.
        /// </summary>
        private bool BehandelDo(DekCtx ctx, PdfDict resources, DekState st, int diepte, string naam)
        {
            if (naam == null || resources == null)
                return false;
            PdfDict xobjects = ctx.Doc.ResolveDict(resources.Get("XObject"));
            if (xobjects == null)
                return false;
            PdfObject verwijzing = xobjects.Get(naam);
            PdfStream stroom = ctx.Doc.Resolve(verwijzing) as PdfStream;
            if (stroom == null || stroom.Dict == null)
                return false;
            string subtype = stroom.Dict.NameValue("Subtype");
            // Images occupy the unit square in user space, so its transformed bounds are their
            // footprint on the page. Example: cm 612 0 0 792 0 0 on a 612 x 792 page covers the
            // whole page, a ratio of 1, which is at least 0.85.
            DekRect bereik = VierkantRect(st).Snijd(st.Klem).Snijd(ctx.Pagina);
            if (subtype == "Image")
            {
                ctx.Getekend = true;
                if (bereik.Oppervlak >= 0.85 * ctx.Pagina.Oppervlak)
                    ctx.Gevonden |= PageCoverage.FullPageImage;
                return false;
            }
            if (subtype != "Form")
                return false;
            // Depth limit. The page is depth 0, so forms at depths 1 and 2 are scanned and
            // anything nested deeper is ignored.
            if (diepte + 1 >= 3)
                return false;
            PdfRef objRef = verwijzing as PdfRef;
            // A form stored directly rather than by reference gets 0, which skips both the cycle
            // check and the already-scanned check.
            int objNum = objRef != null ? objRef.Num : 0;
            if (objNum != 0)
            {
                if (ctx.Bezig.ContainsKey(objNum))
                    return false;
                if (ctx.Gedaan.ContainsKey(objNum))
                    return false;
            }
            byte[] inhoud;
            try
            {
                inhoud = stroom.GetDecoded(new Func<PdfObject, PdfObject>(ctx.Doc.Resolve));
            }
            catch (Exception)
            {
                return false;
            }
            if (inhoud == null || inhoud.Length == 0)
                return false;
            // The form starts from the caller's state, including colours and clip. Its Matrix is
            // concatenated, and its BBox, mapped to page space, narrows the clip.
            DekState vormState = st;
            PdfArray matrix = ctx.Doc.Resolve(stroom.Dict.Get("Matrix")) as PdfArray;
            if (matrix != null && matrix.Count == 6)
                vormState = vormState.Maal(matrix.NumAt(0), matrix.NumAt(1), matrix.NumAt(2), matrix.NumAt(3), matrix.NumAt(4), matrix.NumAt(5));
            PdfArray bbox = ctx.Doc.Resolve(stroom.Dict.Get("BBox")) as PdfArray;
            if (bbox != null && bbox.Count == 4)
                vormState.Klem = vormState.Klem.Snijd(HoekenRect(vormState, bbox.NumAt(0), bbox.NumAt(1), bbox.NumAt(2), bbox.NumAt(3)));
            // A form without its own Resources uses the caller's.
            PdfDict vormResources = ctx.Doc.ResolveDict(stroom.Dict.Get("Resources")) ?? resources;
            if (objNum != 0)
                ctx.Bezig[objNum] = true;
            bool gewijzigd;
            byte[] nieuw;
            try
            {
                // The finally keeps Bezig accurate even when the nested scan throws; the exception
                // still propagates up to AnalyzePageCoverage.
                gewijzigd = ScanDekking(ctx, inhoud, vormResources, vormState, diepte + 1, out nieuw);
            }
            finally
            {
                if (objNum != 0)
                    ctx.Bezig.Remove(objNum);
            }
            if (objNum != 0)
                ctx.Gedaan[objNum] = true;
            if (!gewijzigd)
                return false;
            PdfDict dict = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> item in stroom.Dict.Items)
            {
                if (item.Key != "Length" && item.Key != "Filter" && item.Key != "DecodeParms")
                    dict.Set(item.Key, item.Value);
            }
            PdfStream kopie = PdfStream.FromPlain(dict, nieuw, true);
            // The name in this XObject dictionary now refers to the new object; the original
            // stream object itself is not modified.
            xobjects.Set(naam, new PdfRef(ctx.Doc.AddObject(kopie), 0));
            return false;
        }

        /// <summary>
        /// A fill counts as covering the page only if all of these hold: it is white and at least
        /// 90% opaque, nothing visible was painted before it, it is a single straight-edged subpath
        /// with at least three vertices, and both its clipped bounding box and its own polygon area
        /// reach half the page area. Example: on a 612 x 792 page the threshold is 242352, and a
        /// white '0 0 612 396 re' reaches exactly 242352.
        /// </summary>
        private bool DektPaginaAf(DekCtx ctx, DekState st, List<double> padX, List<double> padY, int subpaden, bool heeftBocht)
        {
            if (!st.VulWit)
                return false;
            if (st.VulAlfa < 0.9)
                return false;
            if (ctx.Getekend)
                return false;
            if (subpaden != 1 || heeftBocht)
                return false;
            if (padX.Count < 3)
                return false;
            double drempel = 0.5 * ctx.Pagina.Oppervlak;
            DekRect bereik = PadRect(padX, padY).Snijd(st.Klem).Snijd(ctx.Pagina);
            if (bereik.Oppervlak < drempel)
                return false;
            // The polygon area rejects shapes whose bounding box is large but which cover little,
            // such as a thin diagonal sliver.
            return Schoenveter(padX, padY) >= drempel;
        }

        /// <summary>
        /// Polygon area by the shoelace formula, taking the vertices in order and wrapping from the
        /// last back to the first. Example: (0,0), (4,0), (4,3), (0,3) gives terms 0 + 12 + 12 + 0
        /// = 24, so the area is 12.
        /// </summary>
        private static double Schoenveter(List<double> xs, List<double> ys)
        {
            double som = 0;
            int n = xs.Count;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                som += xs[i] * ys[j] - xs[j] * ys[i];
            }
            return Math.Abs(som) / 2;
        }

        /// <summary>
        /// Stores the point already transformed, so bounds and areas are computed in page units.
        /// </summary>
        private static void VoegPunt(List<double> xs, List<double> ys, DekState st, double x, double y)
        {
            xs.Add(st.Px(x, y));
            ys.Add(st.Py(x, y));
        }

        /// <summary>
        /// Bounding box of the path points. Both callers ensure there is at least one point.
        /// </summary>
        private static DekRect PadRect(List<double> xs, List<double> ys)
        {
            double minX = xs[0];
            double maxX = xs[0];
            double minY = ys[0];
            double maxY = ys[0];
            for (int i = 1; i < xs.Count; i++)
            {
                if (xs[i] < minX)
                    minX = xs[i];
                else if (xs[i] > maxX)
                    maxX = xs[i];
                if (ys[i] < minY)
                    minY = ys[i];
                else if (ys[i] > maxY)
                    maxY = ys[i];
            }
            return DekRect.Van(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Page-space bounds of the unit square under the current matrix, which is where an image
        /// is drawn.
        /// </summary>
        private static DekRect VierkantRect(DekState st)
        {
            return HoekenRect(st, 0, 0, 1, 1);
        }

        /// <summary>
        /// Transforms all four corners before taking the minimum and maximum, so a rotated or
        /// skewed rectangle gets its full axis-aligned bounds.
        /// </summary>
        private static DekRect HoekenRect(DekState st, double x0, double y0, double x1, double y1)
        {
            double[] xs = { st.Px(x0, y0), st.Px(x1, y0), st.Px(x1, y1), st.Px(x0, y1) };
            double[] ys = { st.Py(x0, y0), st.Py(x1, y0), st.Py(x1, y1), st.Py(x0, y1) };
            double minX = xs[0];
            double maxX = xs[0];
            double minY = ys[0];
            double maxY = ys[0];
            for (int i = 1; i < 4; i++)
            {
                if (xs[i] < minX)
                    minX = xs[i];
                else if (xs[i] > maxX)
                    maxX = xs[i];
                if (ys[i] < minY)
                    minY = ys[i];
                else if (ys[i] > maxY)
                    maxY = ys[i];
            }
            return DekRect.Van(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Looks up the named ExtGState and returns its ca value. A missing resource, a missing
        /// state or a missing ca keeps the current alpha, and so does any exception.
        /// </summary>
        private double LeesVulAlfa(DekCtx ctx, PdfDict resources, string naam, double huidig)
        {
            if (naam == null || resources == null)
                return huidig;
            try
            {
                PdfDict states = ctx.Doc.ResolveDict(resources.Get("ExtGState"));
                if (states == null)
                    return huidig;
                PdfDict state = ctx.Doc.ResolveDict(states.Get(naam));
                if (state == null)
                    return huidig;
                PdfNumber alfa = ctx.Doc.Resolve(state.Get("ca")) as PdfNumber;
                return alfa != null ? alfa.Value : huidig;
            }
            catch (Exception)
            {
                return huidig;
            }
        }

        /// <summary>
        /// Reads the last three operands; the caller has already checked there are at least three.
        /// </summary>
        private static bool Wit3(List<double> ops)
        {
            return ops[ops.Count - 3] > 0.98 && ops[ops.Count - 2] > 0.98 && ops[ops.Count - 1] > 0.98;
        }

        /// <summary>
        /// All four operands must be below 0.02, meaning no ink at all in CMYK.
        /// </summary>
        private static bool Nul4(List<double> ops)
        {
            return ops[ops.Count - 4] < 0.02 && ops[ops.Count - 3] < 0.02 && ops[ops.Count - 2] < 0.02 && ops[ops.Count - 1] < 0.02;
        }

        /// <summary>
        /// Decides by operand count alone: 1 is read as gray, 3 as RGB and 4 as CMYK. Any other
        /// count, including none when only a pattern name precedes the operator, counts as
        /// non-white.
        /// </summary>
        private static bool WitUitSc(List<double> ops)
        {
            if (ops.Count == 1)
                return ops[0] > 0.98;
            if (ops.Count == 3)
                return ops[0] > 0.98 && ops[1] > 0.98 && ops[2] > 0.98;
            return ops.Count == 4 && ops[0] < 0.02 && ops[1] < 0.02 && ops[2] < 0.02 && ops[3] < 0.02;
        }

        /// <summary>
        /// PDF whitespace: space, line feed, carriage return, tab, NUL and form feed.
        /// </summary>
        private static bool IsDekWit(byte c)
        {
            return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == 0 || c == 12;
        }

        /// <summary>
        /// Bytes that end a bare token: whitespace plus the delimiters this scanner handles.
        /// </summary>
        private static bool IsDekScheiding(byte c)
        {
            return IsDekWit(c) || c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '/' || c == '%';
        }

        /// <summary>
        /// Counts the streams in Contents: the length of an array, 1 for a single stream, or 0 when
        /// the entry is absent. Streams created for drawing are added to Contents as soon as they
        /// are created, so they are counted before any flush.
        /// </summary>
        public int ContentStreamCount()
        {
            PdfPage page = Cur();
            if (page == null)
                return 0;
            PdfObject contents = _sel.Doc.Resolve(page.Dict.Get("Contents"));
            if (contents is PdfArray)
                return ((PdfArray)contents).Count;
            if (contents is PdfStream)
                return 1;
            return 0;
        }

        /// <summary>
        /// Appends an empty stream to Contents, makes it the drawing target and returns its 1-based
        /// index. EnsureWrapped runs first, so the existing content is enclosed in q...Q ahead of
        /// the new stream and its graphics state does not carry into the new drawing.
        /// </summary>
        public int NewContentStream()
        {
            PdfPage page = Cur();
            if (page == null || page.ObjNum == 0)
                return 0;
            PageDraw draw = PageDrawOf(page);
            EnsureWrapped(page, draw);
            PdfArray contents = ContentsArray(page);
            PdfStream stroom = new PdfStream(new PdfDict(), new byte[0]);
            contents.Add(new PdfRef(_sel.Doc.AddObject(stroom), 0));
            draw.Active = stroom;
            return contents.Count;
        }

        /// <summary>
        /// An index of 0 or less clears the active stream, so the next drawing call appends a fresh
        /// one. Otherwise the stream at that 1-based position becomes the target. If its buffer is
        /// still empty, its decoded bytes, or Raw if decoding fails, become the buffer's Prefix, so
        /// the flush writes the old content followed by the new drawing instead of replacing it.
        /// </summary>
        public int SelectContentStream(int index)
        {
            PdfPage page = Cur();
            if (page == null || page.ObjNum == 0)
                return 0;
            PageDraw draw = PageDrawOf(page);
            if (index <= 0)
            {
                draw.Active = null;
                return 1;
            }
            EnsureWrapped(page, draw);
            PdfArray contents = ContentsArray(page);
            if (index > contents.Count)
                return 0;
            PdfStream stroom = _sel.Doc.Resolve(contents[index - 1]) as PdfStream;
            if (stroom == null)
                return 0;
            draw.Active = stroom;
            StreamBuf buf = BufOf(draw, stroom);
            if (buf.Prefix.Length == 0 && buf.Sb.Length == 0 && stroom.Raw.Length != 0)
            {
                try
                {
                    buf.Prefix = stroom.GetDecoded(new Func<PdfObject, PdfObject>(_sel.Doc.Resolve));
                }
                catch (Exception)
                {
                    buf.Prefix = stroom.Raw;
                }
            }
            return 1;
        }

        /// <summary>
        /// Reorders Contents by 1-based positions, removing first and then inserting. Moving 1 to 3
        /// in [A, B, C] gives [B, C, A]. The q and Q copies made by EnsureWrapped move like any
        /// other entry.
        /// </summary>
        public int MoveContentStream(int fromIndex, int toIndex)
        {
            PdfPage page = Cur();
            if (page == null)
                return 0;
            PdfArray contents = ContentsArray(page);
            if (fromIndex < 1 || fromIndex > contents.Count || toIndex < 1 || toIndex > contents.Count)
                return 0;
            PdfObject item = contents[fromIndex - 1];
            contents.Items.RemoveAt(fromIndex - 1);
            contents.Items.Insert(toIndex - 1, item);
            return 1;
        }

        /// <summary>
        /// Rewrites the page so that MediaBox starts at 0,0 and there is no Rotate entry, while
        /// keeping its appearance. The content is enclosed in q...Q with one cm undoing the
        /// rotation and a second cm shifting the box origin to 0,0. Buffers and the active stream
        /// are cleared so that later drawing opens a new stream after the closing Q, and Wrapped is
        /// set because that q...Q already encloses everything.
        /// </summary>
        public int NormalizePage(int options)
        {
            PdfPage page = Cur();
            if (page == null)
                return 0;
            PdfDocument doc = _sel.Doc;
            double x0 = page.MediaBox.NumAt(0);
            double y0 = page.MediaBox.NumAt(1);
            double x1 = page.MediaBox.NumAt(2);
            double y1 = page.MediaBox.NumAt(3);
            double width = Math.Abs(x1 - x0);
            double height = Math.Abs(y1 - y0);
            int rotate = page.Rotate;
            // No rotation and an origin already at 0,0 means there is nothing to change.
            if (rotate == 0 && x0 == 0 && y0 == 0)
                return 1;
            FlushDrawing(_sel);
            PageDraw draw = PageDrawOf(page);
            draw.Active = null;
            draw.Bufs.Clear();
            PdfArray contents = ContentsArray(page);
            if (contents.Count > 0)
            {
                double ma, mb, mc, md, me, mf;
                // Each matrix turns the rotated page upright. Example: Rotate 90 on a 612 x 792
                // box uses [0 -1 1 0 0 612], which sends (0,0) to (0,612), (612,0) to (0,0) and
                // (0,792) to (792,612), all inside the new 792 x 612 box.
                switch (rotate)
                {
                    case 90:
                        ma = 0; mb = -1; mc = 1; md = 0; me = 0; mf = width;
                        break;
                    case 180:
                        ma = -1; mb = 0; mc = 0; md = -1; me = width; mf = height;
                        break;
                    case 270:
                        ma = 0; mb = 1; mc = -1; md = 0; me = height; mf = 0;
                        break;
                    default:
                        ma = 1; mb = 0; mc = 0; md = 1; me = 0; mf = 0;
                        break;
                }
                // The shift by -x0, -y0 is written after the rotation, so it applies to the page
                // coordinates first. A box starting at (10, 20) is moved to 0,0 before it is
                // rotated.
                string kop = "q\n" + N(ma) + " " + N(mb) + " " + N(mc) + " " + N(md) + " " + N(me) + " " + N(mf) + " cm\n1 0 0 1 " + N(-x0) + " " + N(-y0) + " cm\n";
                PdfStream begin = PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes(kop), true);
                PdfStream eind = PdfStream.FromPlain(new PdfDict(), Encoding.ASCII.GetBytes("\nQ\n"), true);
                contents.Items.Insert(0, new PdfRef(doc.AddObject(begin), 0));
                contents.Add(new PdfRef(doc.AddObject(eind), 0));
            }
            bool gedraaid = rotate == 90 || rotate == 270;
            // Width and height swap for 90 and 270. CropBox and the other boxes are removed rather
            // than transformed.
            page.Dict.Set("MediaBox", new PdfArray(new double[] { 0, 0, gedraaid ? height : width, gedraaid ? width : height }));
            page.Dict.Remove("Rotate");
            page.Dict.Remove("CropBox");
            page.Dict.Remove("TrimBox");
            page.Dict.Remove("ArtBox");
            page.Dict.Remove("BleedBox");
            draw.Wrapped = true;
            doc.InvalidatePages();
            return 1;
        }

        /// <summary>
        /// Turns a page into a form XObject whose content is the page's combined content, whose
        /// BBox is its MediaBox and whose Resources are the page's own or page.Resources. The
        /// capture gets the next 1-based id in this document, and the page is then deleted. The
        /// previous page selection is restored, clamped to the new page count.
        /// </summary>
        public int CapturePage(int pageNumber)
        {
            PdfDocument doc = _sel.Doc;
            if (pageNumber < 1 || pageNumber > doc.PageCount)
                return 0;
            FlushDrawing(_sel);
            PdfPage page = doc.Pages[pageNumber - 1];
            byte[] inhoud = doc.PageContentBytes(page.Dict);
            PdfDict dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Form"));
            dict.Set("BBox", new PdfArray(new double[] { page.MediaBox.NumAt(0), page.MediaBox.NumAt(1), page.MediaBox.NumAt(2), page.MediaBox.NumAt(3) }));
            PdfObject resources = page.Dict.Get("Resources") ?? page.Resources;
            if (resources != null)
                dict.Set("Resources", resources);
            PdfStream vorm = PdfStream.FromPlain(dict, inhoud, true);
            int objNum = doc.AddObject(vorm);
            CapRes cap = new CapRes { Id = _sel.Draw.Captured.Count + 1, ObjNum = objNum, WidthPt = page.WidthPoints, HeightPt = page.HeightPoints };
            _sel.Draw.Captured.Add(cap);
            int vorigePagina = _sel.Page;
            _sel.Page = pageNumber;
            DeletePages(pageNumber, 1);
            // Example: with page 5 selected in a 5-page document, capturing page 2 leaves 4 pages
            // and selects page 4.
            _sel.Page = Math.Min(vorigePagina, Math.Max(1, doc.PageCount));
            return cap.Id;
        }

        /// <summary>
        /// Draws a captured page into a box given in current units. Width and height are scaled
        /// independently to fit the BBox, and the cm maps the BBox corner (bx, by) onto the box's
        /// bottom-left corner. Example: a 612 x 792 capture drawn 306 wide and 396 high gives sx =
        /// sy = 0.5.
        /// </summary>
        public int DrawCapturedPage(int captureId, double left, double top, double width, double height)
        {
            CapRes cap = null;
            foreach (CapRes c in _sel.Draw.Captured)
            {
                if (c.Id == captureId)
                    cap = c;
            }
            StringBuilder sb = Buf();
            if (cap == null || sb == null)
                return 0;
            double w = FromUnits(width);
            double h = FromUnits(height);
            double x = Xpt(left);
            // top is the box's upper edge in the caller's origin convention; the PDF y of the
            // lower edge is that value minus the height.
            double y = Ypt(top) - h;
            PdfDocument doc = _sel.Doc;
            PdfStream vorm = doc.Resolve(new PdfRef(cap.ObjNum, 0)) as PdfStream;
            double bx = 0;
            double by = 0;
            double bw = cap.WidthPt;
            double bh = cap.HeightPt;
            if (vorm != null)
            {
                PdfArray bbox = doc.Resolve(vorm.Dict.Get("BBox")) as PdfArray;
                if (bbox != null && bbox.Count == 4)
                {
                    bx = bbox.NumAt(0);
                    by = bbox.NumAt(1);
                    bw = Math.Abs(bbox.NumAt(2) - bbox.NumAt(0));
                    bh = Math.Abs(bbox.NumAt(3) - bbox.NumAt(1));
                }
            }
            if (bw <= 0 || bh <= 0)
                return 0;
            double sx = w / bw;
            double sy = h / bh;
            string naam = EnsurePageResource("XObject", "FBcp" + cap.ObjNum.ToString(), new PdfRef(cap.ObjNum, 0));
            OpenGraphics(sb);
            sb.Append(N(sx)).Append(" 0 0 ").Append(N(sy)).Append(' ').Append(N(x - bx * sx)).Append(' ').Append(N(y - by * sy)).Append(" cm\n/").Append(naam).Append(" Do\nQ\n");
            return 1;
        }

        /// <summary>
        /// Per-document units stored on the selected slot: 0 is points, 1 is millimetres and 2 is
        /// inches, as converted by ToUnits and FromUnits.
        /// </summary>
        private int _units
        {
            get { return _sel != null ? _sel.Units : 0; }
            set { if (_sel != null) _sel.Units = value; }
        }

        /// <summary>
        /// Per-document origin: 1 measures y down from the top of the page, through OriginY; 0
        /// keeps PDF's bottom-up y.
        /// </summary>
        private int _origin
        {
            get { return _sel != null ? _sel.Origin : 0; }
            set { if (_sel != null) _sel.Origin = value; }
        }

        /// <summary>
        /// Every instance starts with one blank document selected.
        /// </summary>
        public PDFLibrary()
        {
            OutputPdf20Brotli = StandaardPdf20Brotli;
            NewDocument();
        }

        public int LastErrorCode()
        {
            return _lastError;
        }

        public int NewDocument()
        {
            Slot slot = new Slot { Id = _nextId++, Doc = PdfDocument.CreateNew(DefaultPageWidth, DefaultPageHeight) };
            _docs.Add(slot);
            _sel = slot;
            return slot.Id;
        }

        /// <summary>
        /// A null password is passed on as an empty string. On success the loaded document becomes
        /// selected and the method returns 1, not the slot id; SelectedDocument gives the id. Each
        /// kind of failure sets its own error code and leaves the selection unchanged.
        /// </summary>
        public int LoadFromFile(string fileName, string password)
        {
            try
            {
                PdfDocument doc = PdfDocument.LoadFile(fileName, password ?? "");
                Slot slot = new Slot { Id = _nextId++, Doc = doc };
                _docs.Add(slot);
                _sel = slot;
                _lastError = 0;
                return 1;
            }
            catch (PdfPasswordException)
            {
                _lastError = 404;
                return 0;
            }
            catch (PdfVersleutelingNietOndersteund)
            {
                _lastError = 409;
                return 0;
            }
            catch (Exception)
            {
                _lastError = 401;
                return 0;
            }
        }

        /// <summary>
        /// Copied from StandaardPdf20Brotli in the constructor. SaveToFile ignores it whenever the
        /// document still claims PDF/A at save time.
        /// </summary>
        public bool OutputPdf20Brotli { get; set; }

        public static bool StandaardPdf20Brotli
        {
            get { return _standaardPdf20Brotli; }
        }

        /// <summary>
        /// Flushes drawing, then lets BewaakPdfAClaim re-validate or strip any PDF/A claim, then
        /// writes the file. Brotli is only chosen after that check, so a claim removed by
        /// BewaakPdfAClaim allows Brotli output.
        /// </summary>
        public int SaveToFile(string fileName)
        {
            try
            {
                FlushDrawing(_sel);
                BewaakPdfAClaim();
                bool brotli = OutputPdf20Brotli && !HeeftPdfAClaim();
                _sel.Doc.SaveFile(fileName, brotli);
                _lastError = 0;
                return 1;
            }
            catch (Exception ex)
            {
                // Setting the environment variable TALBENIA_DIAG to 1 writes the exception to
                // standard error.
                if (Environment.GetEnvironmentVariable("TALBENIA_DIAG") == "1")
                    Console.Error.WriteLine("[diag] SaveToFile: " + ex);
                _lastError = 403;
                return 0;
            }
        }

        public int SelectDocument(int documentId)
        {
            foreach (Slot slot in _docs)
            {
                if (slot.Id == documentId)
                {
                    _sel = slot;
                    return 1;
                }
            }
            return 0;
        }

        public int SelectedDocument()
        {
            return _sel.Id;
        }

        /// <summary>
        /// Removing the selected slot selects the first remaining one, and removing the last slot
        /// creates a new blank document, so a selection always exists afterwards. Removing only
        /// drops the slot from the list; nothing is written to disk.
        /// </summary>
        public int RemoveDocument(int documentId)
        {
            for (int i = 0; i < _docs.Count; i++)
            {
                if (_docs[i].Id == documentId)
                {
                    bool wasSelected = _docs[i] == _sel;
                    _docs.RemoveAt(i);
                    if (_docs.Count == 0)
                        NewDocument();
                    else if (wasSelected)
                        _sel = _docs[0];
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Appends every page of another open document to the selected one, then drops the source
        /// slot. Merging the selected document into itself is refused. Both documents are flushed
        /// first, so buffered drawing on either side is carried over.
        /// </summary>
        public int MergeDocument(int documentId)
        {
            Slot bron = null;
            foreach (Slot slot in _docs)
            {
                if (slot.Id == documentId)
                    bron = slot;
            }
            if (bron == null || bron == _sel)
                return 0;
            try
            {
                FlushDrawing(bron);
                FlushDrawing(_sel);
                AppendSelectedPages(_sel.Doc, bron.Doc, AllPageNumbers(bron.Doc));
                _docs.Remove(bron);
                _sel.Doc.InvalidatePages();
                return 1;
            }
            catch (Exception)
            {
                _lastError = 3;
                return 0;
            }
        }

        public int PageCount()
        {
            return _sel.Doc.PageCount;
        }

        public int SelectPage(int pageNumber)
        {
            if (pageNumber < 1 || pageNumber > _sel.Doc.PageCount)
                return 0;
            _sel.Page = pageNumber;
            return 1;
        }

        /// <summary>
        /// Returns the selected page, or null when _sel.Page is outside 1..PageCount.
        /// </summary>
        private PdfPage Cur()
        {
            List<PdfPage> pages = _sel.Doc.Pages;
            int index = _sel.Page - 1;
            if (index < 0 || index >= pages.Count)
                return null;
            return pages[index];
        }

        public double PageWidth()
        {
            PdfPage page = Cur();
            // Page size is reported in the document's current units.
            return page != null ? ToUnits(page.WidthPoints) : 0;
        }

        public double PageHeight()
        {
            PdfPage page = Cur();
            return page != null ? ToUnits(page.HeightPoints) : 0;
        }

        /// <summary>
        /// Deletes pages from the last to the first, so positions not yet handled stay valid. Each
        /// page is removed from its own parent's Kids, and that parent and every ancestor lose 1
        /// from Count. Returns the new page count, or 0 for bad arguments or when a page has no
        /// resolvable Parent or Kids; pages deleted before that point stay deleted. Example:
        /// startPage 3 with pageCount 10 in a 5-page document deletes pages 5, 4 and 3.
        /// </summary>
        public int DeletePages(int startPage, int pageCount)
        {
            PdfDocument doc = _sel.Doc;
            int total = doc.PageCount;
            if (startPage < 1 || pageCount < 1 || startPage > total)
                return 0;
            for (int p = Math.Min(total, startPage + pageCount - 1); p >= startPage; p--)
            {
                PdfPage page = doc.Pages[p - 1];
                PdfDict parent = doc.ResolveDict(page.Dict.Get("Parent"));
                if (parent == null)
                    return 0;
                PdfArray kids = doc.Resolve(parent.Get("Kids")) as PdfArray;
                if (kids == null)
                    return 0;
                for (int i = 0; i < kids.Count; i++)
                {
                    PdfRef kid = kids[i] as PdfRef;
                    if (kid != null && kid.Num == page.ObjNum)
                    {
                        kids.Items.RemoveAt(i);
                        break;
                    }
                }
                BumpCount(doc, parent, -1);
                doc.InvalidatePages();
            }
            // Keeps the selection valid after deletion; an empty document leaves it at 1.
            if (_sel.Page > doc.PageCount)
                _sel.Page = Math.Max(1, doc.PageCount);
            return doc.PageCount;
        }

        /// <summary>
        /// Adds delta to Count on node and on each ancestor reached through Parent, stopping after
        /// 64 levels so that a Parent chain forming a cycle cannot loop without end.
        /// </summary>
        internal static void BumpCount(PdfDocument doc, PdfDict node, int delta)
        {
            int niveau = 0;
            while (node != null && niveau++ < 64)
            {
                node.Set("Count", new PdfNumber(node.IntValue("Count", 0) + delta));
                node = doc.ResolveDict(node.Get("Parent"));
            }
        }

        public int SetMeasurementUnits(int units)
        {
            if (units < 0 || units > 2)
                return 0;
            _units = units;
            return 1;
        }

        public int SetOrigin(int origin)
        {
            if (origin < 0 || origin > 1)
                return 0;
            _origin = origin;
            return 1;
        }

        /// <summary>
        /// Converts points to the current units. Example: 72 points is 25.4 in units 1 and 1 in
        /// units 2.
        /// </summary>
        private double ToUnits(double points)
        {
            if (_units == 1)
                return points * 25.4 / 72;
            if (_units == 2)
                return points / 72;
            return points;
        }

        private double FromUnits(double value)
        {
            if (_units == 1)
                return value * 72 / 25.4;
            if (_units == 2)
                return value * 72;
            return value;
        }

        /// <summary>
        /// Deep-copies an object graph from bron into doel. Each referenced object is copied once:
        /// a placeholder number is reserved and stored in map before its content is copied, so
        /// cycles and shared objects resolve to the same new reference. A reference missing from
        /// bron becomes null, and a stream keeps its Raw bytes with a copied dictionary.
        /// </summary>
        private static PdfObject CopyGraph(PdfDocument bron, PdfObject obj, PdfDocument doel, Dictionary<int, int> map)
        {
            if (obj == null)
                return PdfNull.Instance;
            PdfRef objRef = obj as PdfRef;
            if (objRef != null)
            {
                int nieuwNum;
                if (map.TryGetValue(objRef.Num, out nieuwNum))
                    return new PdfRef(nieuwNum, 0);
                PdfObject bronObj;
                if (!bron.Objects.TryGetValue(objRef.Num, out bronObj))
                    return PdfNull.Instance;
                int num = doel.AddObject(PdfNull.Instance);
                map[objRef.Num] = num;
                doel.Objects[num] = CopyGraph(bron, bronObj, doel, map);
                return new PdfRef(num, 0);
            }
            PdfDict dict = obj as PdfDict;
            if (dict != null)
                return CopyDict(bron, dict, doel, map);
            PdfStream stroom = obj as PdfStream;
            if (stroom != null)
                return new PdfStream(CopyDict(bron, stroom.Dict, doel, map), stroom.Raw);
            PdfArray array = obj as PdfArray;
            if (array != null)
            {
                PdfArray kopie = new PdfArray();
                foreach (PdfObject item in array.Items)
                    kopie.Add(CopyGraph(bron, item, doel, map));
                return kopie;
            }
            return obj;
        }

        /// <summary>
        /// Parent is dropped, and so is a P entry that refers to a Page dictionary. Copying one
        /// page therefore does not pull the rest of the page tree, or other pages, in through
        /// back-pointers. The caller sets the new Parent itself.
        /// </summary>
        private static PdfDict CopyDict(PdfDocument bron, PdfDict dict, PdfDocument doel, Dictionary<int, int> map)
        {
            PdfDict kopie = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> item in dict.Items)
            {
                if (item.Key == "Parent")
                    continue;
                if (item.Key == "P" && item.Value is PdfRef)
                {
                    PdfDict verwezenDict = bron.ResolveDict(item.Value);
                    if (verwezenDict != null && verwezenDict.NameValue("Type") == "Page")
                        continue;
                }
                kopie.Set(item.Key, CopyGraph(bron, item.Value, doel, map));
            }
            return kopie;
        }

        /// <summary>
        /// Formats numbers for content streams with at most four decimals, the invariant culture
        /// and no trailing zeros. Example: 1.23456 becomes 1.2346 and 2.0 becomes 2.
        /// </summary>
        private static string N(double value)
        {
            return Math.Round(value, 4).ToString("0.####", CultureInfo.InvariantCulture);
        }

        public int SetTextSize(double size)
        {
            if (size <= 0)
                return 0;
            _textSize = size;
            return 1;
        }

        /// <summary>
        /// Components are written unchanged into the rg operator when text is drawn.
        /// </summary>
        public int SetTextColor(double red, double green, double blue)
        {
            _tcR = red;
            _tcG = green;
            _tcB = blue;
            return 1;
        }

        public int SetLineColor(double red, double green, double blue)
        {
            _lcR = red;
            _lcG = green;
            _lcB = blue;
            return 1;
        }

        public int SetFillColor(double red, double green, double blue)
        {
            _fcR = red;
            _fcG = green;
            _fcB = blue;
            return 1;
        }

        public int SetLineWidth(double width)
        {
            _lineWidth = width;
            return 1;
        }

        /// <summary>
        /// Spacing is given in current units and stored in points.
        /// </summary>
        public int SetTextSpacing(double spacing)
        {
            _textSpacingPt = FromUnits(spacing);
            return 1;
        }

        /// <summary>
        /// Creates a Type1 font dictionary for standard font index 0..13, named by
        /// StdFontMetrics.BaseNames. Indices below 12 get WinAnsiEncoding and 12 and 13 get no
        /// Encoding entry. The font receives the next 1-based id in this document and becomes
        /// selected.
        /// </summary>
        public int AddStandardFont(int standardFontId)
        {
            if (standardFontId < 0 || standardFontId > 13)
                return 0;
            PdfDict dict = new PdfDict();
            dict.Set("Type", new PdfName("Font"));
            dict.Set("Subtype", new PdfName("Type1"));
            dict.Set("BaseFont", new PdfName(StdFontMetrics.BaseNames[standardFontId]));
            if (standardFontId < 12)
                dict.Set("Encoding", new PdfName("WinAnsiEncoding"));
            int objNum = _sel.Doc.AddObject(dict);
            DocDraw.FontRes font = new DocDraw.FontRes { Id = _sel.Draw.Fonts.Count + 1, StdId = standardFontId, ObjNum = objNum, Name = StdFontMetrics.BaseNames[standardFontId] };
            _sel.Draw.Fonts.Add(font);
            _sel.Draw.SelectedFont = font.Id;
            return font.Id;
        }

        /// <summary>
        /// Looks up installed font data by name. When nothing is found, GuessStandard maps the name
        /// to a standard font instead, so the call still returns a usable font id.
        /// </summary>
        public int AddTrueTypeFont(string fontName, int embed)
        {
            byte[] data = TrueTypeFont.FindByName(fontName);
            if (data == null)
            {
                return AddStandardFont(GuessStandard(fontName));
            }
            return EmbedTrueType(TrueTypeFont.Load(data), embed != 0);
        }

        /// <summary>
        /// Picks a standard font index from words in the name: 'courier' or 'mono' picks 0..3,
        /// 'times', 'serif', 'georgia' or 'roman' picks 8..11, and anything else 4..7. 'bold' and
        /// 'italic' or 'oblique' choose within the group. Example: 'Arial Bold Italic' gives 6.
        /// </summary>
        private static int GuessStandard(string fontName)
        {
            string naam = (fontName ?? "").ToLowerInvariant();
            bool bold = naam.Contains("bold");
            bool italic = naam.Contains("italic") || naam.Contains("oblique");
            if (naam.Contains("courier") || naam.Contains("mono"))
            {
                if (!bold)
                    return italic ? 3 : 0;
                return italic ? 2 : 1;
            }
            if (naam.Contains("times") || naam.Contains("serif") || naam.Contains("georgia") || naam.Contains("roman"))
            {
                if (!bold)
                    return italic ? 10 : 8;
                return italic ? 11 : 9;
            }
            if (!bold)
                return italic ? 7 : 4;
            return italic ? 6 : 5;
        }

        /// <summary>
        /// Fonts with CFF outlines fall back to a standard font. Otherwise builds a simple TrueType
        /// font with WinAnsiEncoding for codes 32..255, a FontDescriptor, and, when embed is set, a
        /// FontFile2 stream holding the full font data. An embedded font whose Flags has bit value
        /// 4 clear keeps its Ttf, which lets MaakDeelsets later replace the file with a subset.
        /// </summary>
        private int EmbedTrueType(TrueTypeFont ttf, bool embed)
        {
            if (ttf.IsCff)
                return AddStandardFont(GuessStandard(ttf.FamilyName));
            PdfDocument doc = _sel.Doc;
            PdfDict fontDict = new PdfDict();
            fontDict.Set("Type", new PdfName("Font"));
            fontDict.Set("Subtype", new PdfName("TrueType"));
            fontDict.Set("BaseFont", new PdfName(ttf.PostScriptName));
            fontDict.Set("FirstChar", new PdfNumber(32));
            fontDict.Set("LastChar", new PdfNumber(255));
            fontDict.Set("Encoding", new PdfName("WinAnsiEncoding"));
            PdfArray widths = new PdfArray();
            // Width i belongs to code 32 + i, which matches FirstChar 32 and LastChar 255.
            for (int i = 0; i < 224; i++)
                widths.Add(new PdfNumber((int)Math.Round(ttf.WinAnsiWidths[i])));
            int widthsNum = doc.AddObject(widths);
            fontDict.Set("Widths", new PdfRef(widthsNum, 0));
            PdfDict descriptor = new PdfDict();
            descriptor.Set("Type", new PdfName("FontDescriptor"));
            descriptor.Set("FontName", new PdfName(ttf.PostScriptName));
            descriptor.Set("Flags", new PdfNumber(ttf.Flags));
            descriptor.Set("FontBBox", new PdfArray(new double[] { ttf.FontBBox[0], ttf.FontBBox[1], ttf.FontBBox[2], ttf.FontBBox[3] }));
            descriptor.Set("ItalicAngle", new PdfNumber(ttf.ItalicAngle));
            descriptor.Set("Ascent", new PdfNumber(ttf.Ascent));
            descriptor.Set("Descent", new PdfNumber(ttf.Descent));
            descriptor.Set("CapHeight", new PdfNumber(ttf.CapHeight));
            descriptor.Set("StemV", new PdfNumber(ttf.StemV));
            int fontFileNum = 0;
            if (embed)
            {
                PdfDict fileDict = new PdfDict();
                fileDict.Set("Length1", new PdfNumber(ttf.Data.Length));
                PdfStream fontFile = PdfStream.FromPlain(fileDict, ttf.Data, true);
                fontFileNum = doc.AddObject(fontFile);
                descriptor.Set("FontFile2", new PdfRef(fontFileNum, 0));
            }
            int descriptorNum = doc.AddObject(descriptor);
            fontDict.Set("FontDescriptor", new PdfRef(descriptorNum, 0));
            int fontNum = doc.AddObject(fontDict);
            DocDraw.FontRes font = new DocDraw.FontRes
            {
                Id = _sel.Draw.Fonts.Count + 1,
                StdId = -1,
                ObjNum = fontNum,
                Name = ttf.PostScriptName,
                Widths = ttf.WinAnsiWidths,
                Height = (ttf.Ascent - ttf.Descent) / 1000.0,
                Ttf = fontFileNum != 0 && (ttf.Flags & 4) == 0 ? ttf : null,
                FontDict = fontDict,
                Descriptor = descriptor,
                FontFileNum = fontFileNum,
                DeelsetVerouderd = fontFileNum != 0
            };
            _sel.Draw.Fonts.Add(font);
            _sel.Draw.SelectedFont = font.Id;
            return font.Id;
        }

        /// <summary>
        /// Ids of 100000 and above select entry id - 100000 of _foundFonts, counting from 1,
        /// without changing the document's selected font; for example, 100001 selects the first
        /// entry. Any other id selects one of the current document's fonts and clears
        /// _foundSelected.
        /// </summary>
        public int SelectFont(int fontId)
        {
            if (fontId >= 100000)
            {
                int index = fontId - 100000;
                if (index >= 1 && index <= _foundFonts.Count)
                {
                    _foundSelected = _foundFonts[index - 1];
                    return 1;
                }
                return 0;
            }
            _foundSelected = null;
            foreach (DocDraw.FontRes font in _sel.Draw.Fonts)
            {
                if (font.Id == fontId)
                {
                    _sel.Draw.SelectedFont = fontId;
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the selected font. If none is selected or the id is not found, a standard font
        /// with index 4 is added and returned; AddStandardFont also selects it, so later calls
        /// reuse it.
        /// </summary>
        private DocDraw.FontRes CurFont()
        {
            DocDraw draw = _sel.Draw;
            if (draw.SelectedFont != 0)
            {
                foreach (DocDraw.FontRes font in draw.Fonts)
                {
                    if (font.Id == draw.SelectedFont)
                        return font;
                }
            }
            AddStandardFont(4);
            return draw.Fonts[draw.Fonts.Count - 1];
        }

        /// <summary>
        /// Width in thousandths of the font size for one WinAnsi byte. Codes below 32 have zero
        /// width, embedded fonts use their own table, and standard fonts use the metrics table for
        /// StdId.
        /// </summary>
        private double GlyphWidth(DocDraw.FontRes font, byte code)
        {
            if (code < 32)
                return 0;
            if (font.Widths != null)
                return font.Widths[code - 32];
            return StdFontMetrics.Widths[font.StdId][code - 32];
        }

        /// <summary>
        /// Width in current units. Like CurFont, this can add a default font when none is selected.
        /// </summary>
        public double GetTextWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            return ToUnits(WidthPt(text, CurFont()));
        }

        private static byte[] EncodeWinAnsi(string text)
        {
            return PdfText.WinAnsi.GetBytes(text);
        }

        private double PageHeightPt()
        {
            PdfPage page = Cur();
            return page == null ? DefaultPageHeight : page.HeightPoints;
        }

        private double Xpt(double x)
        {
            return FromUnits(x);
        }

        /// <summary>
        /// Flips y for origin 1 and passes it through unchanged for origin 0. Applying it twice
        /// returns the original value, which is why the same call also turns PDF coordinates back
        /// into caller coordinates in the text methods.
        /// </summary>
        private double OriginY(double y, double pageHeight)
        {
            return _origin != 1 ? y : pageHeight - y;
        }

        private double Ypt(double y)
        {
            return OriginY(FromUnits(y), PageHeightPt());
        }

        /// <summary>
        /// Drawing state per page, keyed by page object number and created on first use.
        /// </summary>
        private PageDraw PageDrawOf(PdfPage page)
        {
            DocDraw draw = _sel.Draw;
            PageDraw pageDraw;
            if (!draw.PageDraws.TryGetValue(page.ObjNum, out pageDraw))
            {
                pageDraw = new PageDraw();
                draw.PageDraws[page.ObjNum] = pageDraw;
            }
            return pageDraw;
        }

        /// <summary>
        /// Returns a Contents array held directly in the page dictionary, whatever form Contents
        /// had. An indirect array is copied into a direct one, so later edits change only this
        /// page's entry. A single stream becomes a one-element array holding its original
        /// reference, and a missing entry becomes an empty array. In every case page.Dict ends up
        /// holding the returned array.
        /// </summary>
        private PdfArray ContentsArray(PdfPage page)
        {
            PdfDocument doc = _sel.Doc;
            PdfObject raw = page.Dict.Get("Contents");
            PdfObject contents = doc.Resolve(raw);
            if (contents is PdfArray && raw is PdfRef)
            {
                PdfArray kopie = new PdfArray();
                foreach (PdfObject item in ((PdfArray)contents).Items)
                    kopie.Add(item);
                page.Dict.Set("Contents", kopie);
                return kopie;
            }
            if (contents is PdfArray)
                return (PdfArray)contents;
            PdfArray nieuw = new PdfArray();
            if (contents is PdfStream)
                nieuw.Add(raw);
            page.Dict.Set("Contents", nieuw);
            return nieuw;
        }

        /// <summary>
        /// Once per PageDraw, encloses the page's existing content in q...Q by replacing the first
        /// and last streams with copies that carry the extra operators, so graphics state left by
        /// that content does not affect content appended later. With a single stream both
        /// replacements hit it: first it becomes 'q\n' plus the content, then that copy plus
        /// '\nQ\n'.
        /// </summary>
        private void EnsureWrapped(PdfPage page, PageDraw draw)
        {
            if (draw.Wrapped)
                return;
            draw.Wrapped = true;
            PdfArray contents = ContentsArray(page);
            if (contents.Count == 0)
                return;
            ReplaceWithCopy(contents, 0, "q\n", "");
            ReplaceWithCopy(contents, contents.Count - 1, "", "\nQ\n");
        }

        /// <summary>
        /// Builds a new stream of voor, then the decoded content, then na, and points
        /// contents[index] at it; the old stream object is not modified. If decoding fails, the Raw
        /// bytes are used instead.
        /// </summary>
        private void ReplaceWithCopy(PdfArray contents, int index, string voor, string na)
        {
            PdfDocument doc = _sel.Doc;
            PdfStream stroom = doc.Resolve(contents[index]) as PdfStream;
            if (stroom == null)
                return;
            byte[] inhoud;
            try
            {
                inhoud = stroom.GetDecoded(new Func<PdfObject, PdfObject>(doc.Resolve));
            }
            catch (Exception)
            {
                inhoud = stroom.Raw;
            }
            byte[] voorBytes = Encoding.ASCII.GetBytes(voor);
            byte[] naBytes = Encoding.ASCII.GetBytes(na);
            byte[] samen = new byte[voorBytes.Length + inhoud.Length + naBytes.Length];
            Array.Copy(voorBytes, 0, samen, 0, voorBytes.Length);
            Array.Copy(inhoud, 0, samen, voorBytes.Length, inhoud.Length);
            Array.Copy(naBytes, 0, samen, voorBytes.Length + inhoud.Length, naBytes.Length);
            PdfStream kopie = PdfStream.FromPlain(new PdfDict(), samen, true);
            contents[index] = new PdfRef(doc.AddObject(kopie), 0);
        }

        /// <summary>
        /// Returns the StringBuilder that drawing calls append to: the buffer of the active stream.
        /// When no stream is active, it wraps the page and appends a new empty stream first.
        /// Returns null when no page is selected or the page has no object number, and every
        /// drawing method treats that as failure.
        /// </summary>
        private StringBuilder Buf()
        {
            PdfPage page = Cur();
            if (page == null || page.ObjNum == 0)
                return null;
            PageDraw draw = PageDrawOf(page);
            if (draw.Active == null)
            {
                EnsureWrapped(page, draw);
                PdfArray contents = ContentsArray(page);
                PdfStream stroom = new PdfStream(new PdfDict(), new byte[0]);
                contents.Add(new PdfRef(_sel.Doc.AddObject(stroom), 0));
                draw.Active = stroom;
            }
            return BufOf(draw, draw.Active).Sb;
        }

        /// <summary>
        /// Finds the buffer for a stream by reference, creating it on first use.
        /// </summary>
        private StreamBuf BufOf(PageDraw draw, PdfStream stroom)
        {
            foreach (StreamBuf buf in draw.Bufs)
            {
                if (buf.Stream == stroom)
                    return buf;
            }
            StreamBuf nieuw = new StreamBuf { Stream = stroom };
            draw.Bufs.Add(nieuw);
            return nieuw;
        }

        /// <summary>
        /// Writes all buffered drawing of a slot into its streams. Fonts are subset first, because
        /// the subset depends on all text drawn so far. Then each buffer's Prefix followed by its
        /// text is Flate-encoded into the stream's Raw. Buffers are not cleared, so each later
        /// flush rewrites the stream from the same prefix plus all accumulated text.
        /// </summary>
        private void FlushDrawing(Slot slot)
        {
            MaakDeelsets(slot);
            foreach (KeyValuePair<int, PageDraw> item in slot.Draw.PageDraws)
            {
                foreach (StreamBuf buf in item.Value.Bufs)
                {
                    // Latin-1 turns each char from 0 to 255 into one byte, matching
                    // AppendPdfString, which appends WinAnsi bytes as chars.
                    byte[] tekst = PdfText.Latin1.GetBytes(buf.Sb.ToString());
                    byte[] samen = new byte[buf.Prefix.Length + tekst.Length];
                    Array.Copy(buf.Prefix, 0, samen, 0, buf.Prefix.Length);
                    Array.Copy(tekst, 0, samen, buf.Prefix.Length, tekst.Length);
                    buf.Stream.Raw = Filters.FlateEncode(samen);
                    buf.Stream.Dict.Set("Filter", new PdfName("FlateDecode"));
                    buf.Stream.Dict.Set("Length", new PdfNumber(buf.Stream.Raw.Length));
                }
            }
        }

        /// <summary>
        /// For each embedded TrueType font whose set of used characters has changed, maps the used
        /// codes to glyph ids and replaces the FontFile2 object with a subset. The subset is built
        /// from the full original data every time, so it covers all characters used so far.
        /// BaseFont and FontName get the returned tag as a prefix. The stale flag is cleared before
        /// the attempt, so a failed subset is not retried until new characters are used, and the
        /// previous font file then stays in place.
        /// </summary>
        private void MaakDeelsets(Slot slot)
        {
            foreach (DocDraw.FontRes font in slot.Draw.Fonts)
            {
                if (font.Ttf == null || !font.DeelsetVerouderd)
                    continue;
                font.DeelsetVerouderd = false;
                try
                {
                    Dictionary<int, int> glyphs = new Dictionary<int, int>();
                    foreach (int code in font.Gebruikt)
                    {
                        int gid = font.Ttf.GidOf(code);
                        if (gid > 0)
                            glyphs[code] = gid;
                    }
                    string tag;
                    byte[] deelset = FontSubset.Maak(font.Ttf.Data, glyphs, out tag);
                    if (deelset == null || !slot.Doc.Objects.ContainsKey(font.FontFileNum))
                        continue;
                    PdfDict fileDict = new PdfDict();
                    fileDict.Set("Length1", new PdfNumber(deelset.Length));
                    slot.Doc.Objects[font.FontFileNum] = PdfStream.FromPlain(fileDict, deelset, true);
                    PdfName naam = new PdfName(tag + "+" + font.Ttf.PostScriptName);
                    font.FontDict.Set("BaseFont", naam);
                    font.Descriptor.Set("FontName", naam);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Records the characters whose glyphs a subset must keep: each character after a round
        /// trip through WinAnsi, plus code 32 for byte 160, code 45 for byte 173, and code 8226 for
        /// bytes 127, 129, 141, 143, 144 and 157. The subset is only marked stale when the recorded
        /// count grows.
        /// </summary>
        private static void Onthoud(DocDraw.FontRes font, string text)
        {
            if (font == null || font.Ttf == null || string.IsNullOrEmpty(text))
                return;
            byte[] bytes = EncodeWinAnsi(text);
            int aantalVoor = font.Gebruikt.Count;
            foreach (char c in PdfText.WinAnsi.GetString(bytes))
                font.Gebruikt.Add(c);
            foreach (byte b in bytes)
            {
                if (b == 160)
                    font.Gebruikt.Add(32);
                else if (b == 173)
                    font.Gebruikt.Add(45);
                else if (b == 127 || b == 129 || b == 141 || b == 143 || b == 144 || b == 157)
                    font.Gebruikt.Add(8226);
            }
            if (font.Gebruikt.Count != aantalVoor)
                font.DeelsetVerouderd = true;
        }

        /// <summary>
        /// Adds value under category and name in the page's resources unless that name is already
        /// present, creating a direct Resources entry and a category dictionary when needed, and
        /// returns the name. Callers obtain Buf first, which fails when no page is selected, so Cur
        /// is not null here.
        /// </summary>
        private string EnsurePageResource(string category, string name, PdfObject value)
        {
            PdfPage page = Cur();
            PdfDocument doc = _sel.Doc;
            PdfDict resources = doc.ResolveDict(page.Dict.Get("Resources"));
            if (resources == null)
            {
                resources = page.Resources != null ? doc.ResolveDict(page.Resources) : null;
                if (resources == null)
                    resources = new PdfDict();
                page.Dict.Set("Resources", resources);
            }
            PdfDict categoryDict = doc.ResolveDict(resources.Get(category));
            if (categoryDict == null)
            {
                categoryDict = new PdfDict();
                resources.Set(category, categoryDict);
            }
            if (!categoryDict.Has(name))
                categoryDict.Set(name, value);
            return name;
        }

        /// <summary>
        /// Opens a q block for one drawing call; each caller closes it with Q. Below 100% opacity,
        /// every call adds a new ExtGState object, but the resource name depends only on the
        /// percentage, so the first object registered for that percentage on a page is the one
        /// actually used.
        /// </summary>
        private void OpenGraphics(StringBuilder sb)
        {
            sb.Append("q\n");
            if (_opacityPct < 100)
            {
                PdfDict state = new PdfDict();
                double alfa = _opacityPct / 100.0;
                state.Set("Type", new PdfName("ExtGState"));
                state.Set("ca", new PdfNumber(alfa));
                state.Set("CA", new PdfNumber(alfa));
                int objNum = _sel.Doc.AddObject(state);
                string naam = EnsurePageResource("ExtGState", "FBgs" + _opacityPct.ToString(), new PdfRef(objNum, 0));
                sb.Append("/").Append(naam).Append(" gs\n");
            }
        }

        /// <summary>
        /// Strokes one line between two points given in current units and origin, using the current
        /// line width and line colour.
        /// </summary>
        public int DrawLine(double startX, double startY, double endX, double endY)
        {
            StringBuilder sb = Buf();
            if (sb == null)
                return 0;
            OpenGraphics(sb);
            sb.Append(N(_lineWidth)).Append(" w ").Append(N(_lcR)).Append(' ').Append(N(_lcG)).Append(' ').Append(N(_lcB)).Append(" RG\n")
                .Append(N(Xpt(startX))).Append(' ').Append(N(Ypt(startY))).Append(" m ").Append(N(Xpt(endX))).Append(' ').Append(N(Ypt(endY))).Append(" l S\nQ\n");
            return 1;
        }

        /// <summary>
        /// left and top give the upper-left corner; y is moved down by the height because re
        /// expects the lower-left corner. drawOptions 0 strokes, 1 fills and 2 fills and strokes.
        /// Any other value strokes without setting a colour or a width.
        /// </summary>
        public int DrawBox(double left, double top, double width, double height, int drawOptions)
        {
            StringBuilder sb = Buf();
            if (sb == null)
                return 0;
            double w = FromUnits(width);
            double h = FromUnits(height);
            double x = Xpt(left);
            double y = Ypt(top) - h;
            OpenGraphics(sb);
            AppendPaint(sb, drawOptions);
            sb.Append(N(x)).Append(' ').Append(N(y)).Append(' ').Append(N(w)).Append(' ').Append(N(h)).Append(" re ").Append(PaintOp(drawOptions)).Append("\nQ\n");
            return 1;
        }

        /// <summary>
        /// Four cubic Béziers, one per quadrant, starting at the rightmost point and running
        /// counter-clockwise. kappa = 4(sqrt 2 - 1)/3 places the control points so that each curve
        /// closely follows a quarter circle. Example: r = 100 puts the first control point 55.23
        /// above the start point.
        /// </summary>
        public int DrawCircle(double centerX, double centerY, double radius, int drawOptions)
        {
            StringBuilder sb = Buf();
            if (sb == null)
                return 0;
            const double kappa = 0.5522847498;
            double r = FromUnits(radius);
            double x = Xpt(centerX);
            double y = Ypt(centerY);
            OpenGraphics(sb);
            AppendPaint(sb, drawOptions);
            sb.Append(N(x + r)).Append(' ').Append(N(y)).Append(" m\n");
            Curve(sb, x + r, y + r * kappa, x + r * kappa, y + r, x, y + r);
            Curve(sb, x - r * kappa, y + r, x - r, y + r * kappa, x - r, y);
            Curve(sb, x - r, y - r * kappa, x - r * kappa, y - r, x, y - r);
            Curve(sb, x + r * kappa, y - r, x + r, y - r * kappa, x + r, y);
            sb.Append(PaintOp(drawOptions)).Append("\nQ\n");
            return 1;
        }

        private static void Curve(StringBuilder sb, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            sb.Append(N(x1)).Append(' ').Append(N(y1)).Append(' ').Append(N(x2)).Append(' ').Append(N(y2)).Append(' ').Append(N(x3)).Append(' ').Append(N(y3)).Append(" c\n");
        }

        private void AppendPaint(StringBuilder sb, int drawOptions)
        {
            if (drawOptions == 0 || drawOptions == 2)
                sb.Append(N(_lineWidth)).Append(" w ").Append(N(_lcR)).Append(' ').Append(N(_lcG)).Append(' ').Append(N(_lcB)).Append(" RG\n");
            if (drawOptions == 1 || drawOptions == 2)
                sb.Append(N(_fcR)).Append(' ').Append(N(_fcG)).Append(' ').Append(N(_fcB)).Append(" rg\n");
        }

        private static string PaintOp(int drawOptions)
        {
            if (drawOptions == 1)
                return "f";
            if (drawOptions == 2)
                return "B";
            return "S";
        }

        /// <summary>
        /// x and y are the baseline start, in current units and origin.
        /// </summary>
        public int DrawText(double x, double y, string text)
        {
            return DrawTextInternal(Xpt(x), Ypt(y), 0, text);
        }

        public int DrawRotatedText(double x, double y, double angle, string text)
        {
            return DrawTextInternal(Xpt(x), Ypt(y), angle, text);
        }

        /// <summary>
        /// Takes page-space points. Writes one BT...ET block inside q...Q: the font resource named
        /// after the font's object number, the size, an optional Tc, the colour, and a Tm rotating
        /// by angle degrees counter-clockwise about the start point. The characters are recorded
        /// for subsetting. An underline, when enabled, is drawn only at angle 0, 0.1 x size below
        /// the baseline and 0.05 x size thick.
        /// </summary>
        private int DrawTextInternal(double x, double y, double angle, string text)
        {
            if (text == null)
                return 0;
            StringBuilder sb = Buf();
            if (sb == null)
                return 0;
            DocDraw.FontRes font = CurFont();
            string naam = EnsurePageResource("Font", "FB" + font.ObjNum.ToString(), new PdfRef(font.ObjNum, 0));
            OpenGraphics(sb);
            sb.Append("BT\n/").Append(naam).Append(' ').Append(N(_textSize)).Append(" Tf\n");
            if (_textSpacingPt != 0)
                sb.Append(N(_textSpacingPt)).Append(" Tc\n");
            sb.Append(N(_tcR)).Append(' ').Append(N(_tcG)).Append(' ').Append(N(_tcB)).Append(" rg\n");
            double rad = angle * Math.PI / 180;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            sb.Append(N(cos)).Append(' ').Append(N(sin)).Append(' ').Append(N(-sin)).Append(' ').Append(N(cos)).Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" Tm\n");
            AppendPdfString(sb, text);
            Onthoud(font, text);
            sb.Append(" Tj\nET\n");
            if (_underline)
            {
                double breedte = WidthPt(text, font);
                double offset = -0.1 * _textSize;
                double lx = x;
                double ly = y + offset;
                if (angle == 0)
                {
                    sb.Append(N(0.05 * _textSize)).Append(" w ").Append(N(_tcR)).Append(' ').Append(N(_tcG)).Append(' ').Append(N(_tcB)).Append(" RG\n")
                        .Append(N(lx)).Append(' ').Append(N(ly)).Append(" m ").Append(N(lx + breedte)).Append(' ').Append(N(ly)).Append(" l S\n");
                }
            }
            sb.Append("Q\n");
            return 1;
        }

        /// <summary>
        /// Wraps greedily at spaces, adding words while the line still fits the width; a single
        /// word wider than the box stays on its own line. Line breaks in the text start new lines.
        /// Alignment 1 centres each line and 2 right-aligns it. The first line is always drawn.
        /// </summary>
        public int DrawTextBox(double left, double top, double width, double height, string text, int alignment)
        {
            if (text == null)
                return 0;
            if (Buf() == null)
                return 0;
            double w = FromUnits(width);
            double x = Xpt(left);
            double y = Ypt(top);
            DocDraw.FontRes font = CurFont();
            List<string> regels = new List<string>();
            foreach (string alinea in text.Replace("\r\n", "\n").Split('\n'))
            {
                string regel = "";
                foreach (string woord in alinea.Split(' '))
                {
                    string poging = regel.Length == 0 ? woord : regel + " " + woord;
                    if (regel.Length > 0 && WidthPt(poging, font) > w)
                    {
                        regels.Add(regel);
                        regel = woord;
                    }
                    else
                    {
                        regel = poging;
                    }
                }
                regels.Add(regel);
            }
            double regelAfstand = _textSize * 1.2;
            double regelY = y - _textSize * 0.9;
            foreach (string regel in regels)
            {
                double regelBreedte = WidthPt(regel, font);
                double regelX = x;
                if (alignment == 1)
                    regelX = x + (w - regelBreedte) / 2;
                else if (alignment == 2)
                    regelX = x + w - regelBreedte;
                DrawTextInternal(regelX, regelY, 0, regel);
                regelY -= regelAfstand;
                // Stops once the next baseline would fall below the bottom of the box. Example:
                // size 12 and height 30 give baselines at 10.8 and 25.2 below top; the third, at
                // 39.6, is not drawn.
                if (regelY < y - FromUnits(height))
                    break;
            }
            return 1;
        }

        /// <summary>
        /// Sum of glyph widths over the WinAnsi bytes, scaled by the text size; character spacing
        /// is not included. Example: two glyphs 667 wide at size 12 give 1334 / 1000 x 12 = 16.008.
        /// </summary>
        private double WidthPt(string text, DocDraw.FontRes font)
        {
            double som = 0;
            foreach (byte b in EncodeWinAnsi(text))
                som += GlyphWidth(font, b);
            return som / 1000 * _textSize;
        }

        /// <summary>
        /// Literal string of WinAnsi bytes, one char per byte, escaping only parentheses and
        /// backslash. FlushDrawing's Latin-1 encoding later turns these chars back into the same
        /// bytes.
        /// </summary>
        private static void AppendPdfString(StringBuilder sb, string text)
        {
            sb.Append('(');
            foreach (byte b in EncodeWinAnsi(text))
            {
                if (b == '(' || b == ')' || b == '\\')
                    sb.Append('\\');
                sb.Append((char)b);
            }
            sb.Append(')');
        }

        public int AddImageFromFile(string fileName, int options)
        {
            try
            {
                return AddImageFromString(File.ReadAllBytes(fileName), options);
            }
            catch (Exception)
            {
                _lastError = 4;
                return 0;
            }
        }

        /// <summary>
        /// Embeds the image at once as an XObject and registers it under the next 1-based image id,
        /// which also becomes selected. Any failure to decode or embed returns 0 with error code 4.
        /// </summary>
        public int AddImageFromString(byte[] data, int options)
        {
            try
            {
                int width, height;
                int objNum = EmbedImage(_sel.Doc, data, out width, out height);
                ImgRes image = new ImgRes { Id = _sel.Draw.Images.Count + 1, ObjNum = objNum, WidthPx = width, HeightPx = height };
                _sel.Draw.Images.Add(image);
                _sel.Draw.SelectedImage = image.Id;
                return image.Id;
            }
            catch (Exception)
            {
                _lastError = 4;
                return 0;
            }
        }

        public int SelectImage(int imageId)
        {
            foreach (ImgRes image in _sel.Draw.Images)
            {
                if (image.Id == imageId)
                {
                    _sel.Draw.SelectedImage = imageId;
                    return 1;
                }
            }
            return 0;
        }

        private ImgRes CurImage()
        {
            foreach (ImgRes image in _sel.Draw.Images)
            {
                if (image.Id == _sel.Draw.SelectedImage)
                    return image;
            }
            return null;
        }

        public int ImageWidth()
        {
            ImgRes image = CurImage();
            return image != null ? image.WidthPx : 0;
        }

        public int ImageHeight()
        {
            ImgRes image = CurImage();
            return image != null ? image.HeightPx : 0;
        }

        /// <summary>
        /// Image XObjects fill the unit square, so the cm scales it to width x height and moves it
        /// to the lower-left corner derived from top.
        /// </summary>
        public int DrawImage(double left, double top, double width, double height)
        {
            ImgRes image = CurImage();
            StringBuilder sb = Buf();
            if (image == null || sb == null)
                return 0;
            double w = FromUnits(width);
            double h = FromUnits(height);
            double x = Xpt(left);
            double y = Ypt(top) - h;
            string naam = EnsurePageResource("XObject", "FBim" + image.ObjNum.ToString(), new PdfRef(image.ObjNum, 0));
            OpenGraphics(sb);
            sb.Append(N(w)).Append(" 0 0 ").Append(N(h)).Append(' ').Append(N(x)).Append(' ').Append(N(y)).Append(" cm\n/").Append(naam).Append(" Do\nQ\n");
            return 1;
        }

        /// <summary>
        /// Data starting with the JPEG SOI marker bytes 255 216 is embedded unchanged with
        /// DCTDecode. Anything else is decoded to pixels and re-encoded.
        /// </summary>
        internal static int EmbedImage(PdfDocument doc, byte[] data, out int width, out int height)
        {
            if (data.Length > 3 && data[0] == 255 && data[1] == 216)
                return EmbedJpeg(doc, data, out width, out height);
            return EmbedViaBitmap(doc, data, out width, out height);
        }

        /// <summary>
        /// The colour space follows the component count in the frame header: 4 is CMYK, 1 is gray
        /// and any other value is RGB. A 4-component image for which ParseJpegHeader set adobe gets
        /// a Decode array of 1 0 pairs, which inverts every component.
        /// </summary>
        internal static int EmbedJpeg(PdfDocument doc, byte[] data, out int width, out int height)
        {
            int components;
            bool adobe;
            ParseJpegHeader(data, out width, out height, out components, out adobe);
            PdfDict dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfNumber(width));
            dict.Set("Height", new PdfNumber(height));
            dict.Set("BitsPerComponent", new PdfNumber(8));
            string colorSpace;
            switch (components)
            {
                case 4:
                    colorSpace = "DeviceCMYK";
                    break;
                case 1:
                    colorSpace = "DeviceGray";
                    break;
                default:
                    colorSpace = "DeviceRGB";
                    break;
            }
            dict.Set("ColorSpace", new PdfName(colorSpace));
            if (components == 4 && adobe)
                dict.Set("Decode", new PdfArray(new double[] { 1, 0, 1, 0, 1, 0, 1, 0 }));
            dict.Set("Filter", new PdfName("DCTDecode"));
            dict.Set("Length", new PdfNumber(data.Length));
            return doc.AddObject(new PdfStream(dict, data));
        }

        /// <summary>
        /// Walks JPEG markers from offset 2. Markers without a length (216, 1 and 208..215) are
        /// stepped over; other segments are skipped using their big-endian length, which includes
        /// its own two bytes. The first frame marker (192..207 except 196, 200 and 204) supplies
        /// height, width and component count. Example: FF C0 00 11 08 01 E0 02 80 03 gives height
        /// 480, width 640 and 3 components. Reaching marker 218, or running out of data, first
        /// throws.
        /// </summary>
        private static void ParseJpegHeader(byte[] data, out int width, out int height, out int components, out bool adobe)
        {
            width = height = 0;
            components = 3;
            adobe = false;
            int pos = 2;
            while (pos + 3 < data.Length)
            {
                if (data[pos] != 255)
                {
                    pos++;
                    continue;
                }
                byte marker = data[pos + 1];
                if (marker == 216 || marker == 1 || (marker >= 208 && marker <= 215))
                {
                    pos += 2;
                    continue;
                }
                int lengte = data[pos + 2] << 8 | data[pos + 3];
                if (marker >= 192 && marker <= 207 && marker != 196 && marker != 200 && marker != 204)
                {
                    height = data[pos + 5] << 8 | data[pos + 6];
                    width = data[pos + 7] << 8 | data[pos + 8];
                    components = data[pos + 9];
                    return;
                }
                if (marker == 238 && lengte >= 7 && data[pos + 4] == 'A' && data[pos + 5] == 'd' && data[pos + 6] == 'o' && data[pos + 7] == 'b' && data[pos + 8] == 'e')
                    adobe = true;
                if (marker == 218)
                    break;
                pos += 2 + lengte;
            }
            throw new PdfException("JPEG-header (SOF) niet gevonden");
        }

        internal static int EmbedViaBitmap(PdfDocument doc, byte[] data, out int width, out int height)
        {
            // Pixels arrive as BGRA rows Stride bytes apart, and Stride can be larger than width x
            // 4.
            PdfiumRenderer.RauwBeeld beeld = Beelddecoder.NaarBgra(data);
            width = beeld.Breedte;
            height = beeld.Hoogte;
            int pixels = width * height;
            byte[] rgb = new byte[pixels * 3];
            byte[] alfa = new byte[pixels];
            bool heeftAlfa = false;
            byte[] bron = beeld.Pixels;
            int n = 0;
            for (int rij = 0; rij < height; rij++)
            {
                int rijStart = rij * beeld.Stride;
                for (int kolom = 0; kolom < width; kolom++)
                {
                    int p = rijStart + kolom * 4;
                    // Reorders B, G, R into R, G, B and keeps alpha separately. An SMask is added
                    // only when some pixel is not fully opaque.
                    rgb[n * 3] = bron[p + 2];
                    rgb[n * 3 + 1] = bron[p + 1];
                    rgb[n * 3 + 2] = bron[p];
                    byte a = bron[p + 3];
                    alfa[n] = a;
                    if (a != 255)
                        heeftAlfa = true;
                    n++;
                }
            }
            PdfDict dict = new PdfDict();
            dict.Set("Type", new PdfName("XObject"));
            dict.Set("Subtype", new PdfName("Image"));
            dict.Set("Width", new PdfNumber(width));
            dict.Set("Height", new PdfNumber(height));
            dict.Set("BitsPerComponent", new PdfNumber(8));
            dict.Set("ColorSpace", new PdfName("DeviceRGB"));
            dict.Set("Filter", new PdfName("FlateDecode"));
            if (heeftAlfa)
            {
                PdfDict maskDict = new PdfDict();
                maskDict.Set("Type", new PdfName("XObject"));
                maskDict.Set("Subtype", new PdfName("Image"));
                maskDict.Set("Width", new PdfNumber(width));
                maskDict.Set("Height", new PdfNumber(height));
                maskDict.Set("BitsPerComponent", new PdfNumber(8));
                maskDict.Set("ColorSpace", new PdfName("DeviceGray"));
                maskDict.Set("Filter", new PdfName("FlateDecode"));
                byte[] maskData = Filters.FlateEncode(alfa);
                maskDict.Set("Length", new PdfNumber(maskData.Length));
                int maskNum = doc.AddObject(new PdfStream(maskDict, maskData));
                dict.Set("SMask", new PdfRef(maskNum, 0));
            }
            byte[] gecomprimeerd = Filters.FlateEncode(rgb);
            dict.Set("Length", new PdfNumber(gecomprimeerd.Length));
            return doc.AddObject(new PdfStream(dict, gecomprimeerd));
        }

        /// <summary>
        /// Reads comma- or semicolon-separated items. 'a-b' expands to every page between a and b
        /// in either order, clamped to 1..pageCount. Single numbers outside the range and items
        /// that fail to parse are skipped. Order and duplicates are kept. Example: '5-3, 1, 9' with
        /// 6 pages gives 3, 4, 5, 1.
        /// </summary>
        private static List<int> ParseRange(string ranges, int pageCount)
        {
            List<int> pages = new List<int>();
            if (string.IsNullOrEmpty(ranges))
                return pages;
            foreach (string deel in ranges.Split(new char[] { ',', ';' }))
            {
                string item = deel.Trim();
                if (item.Length == 0)
                    continue;
                int streep = item.IndexOf('-');
                if (streep > 0)
                {
                    int van, tot;
                    if (int.TryParse(item.Substring(0, streep).Trim(), out van) && int.TryParse(item.Substring(streep + 1).Trim(), out tot))
                    {
                        int eerste = Math.Max(1, Math.Min(van, tot));
                        int laatste = Math.Min(pageCount, Math.Max(van, tot));
                        for (int p = eerste; p <= laatste; p++)
                            pages.Add(p);
                    }
                }
                else
                {
                    int p;
                    if (int.TryParse(item, out p) && p >= 1 && p <= pageCount)
                        pages.Add(p);
                }
            }
            return pages;
        }

        /// <summary>
        /// Appends copies of the listed pages of another open document to the selected document;
        /// the source slot may be the selected one, and it stays open. Returns 0 when no listed
        /// page exists.
        /// </summary>
        public int CopyPageRanges(int documentId, string ranges)
        {
            Slot bron = null;
            foreach (Slot slot in _docs)
            {
                if (slot.Id == documentId)
                    bron = slot;
            }
            if (bron == null)
                return 0;
            try
            {
                FlushDrawing(bron);
                FlushDrawing(_sel);
                List<int> pages = ParseRange(ranges, bron.Doc.PageCount);
                if (pages.Count == 0)
                    return 0;
                AppendSelectedPages(_sel.Doc, bron.Doc, pages);
                _sel.Doc.InvalidatePages();
                return 1;
            }
            catch (Exception)
            {
                _lastError = 8;
                return 0;
            }
        }

        /// <summary>
        /// Builds a new document holding copies of the listed pages and selects it; the original
        /// stays open and unchanged. Any page CreateNew made is removed before copying.
        /// </summary>
        public int ExtractPageRanges(string ranges)
        {
            try
            {
                FlushDrawing(_sel);
                List<int> pages = ParseRange(ranges, _sel.Doc.PageCount);
                if (pages.Count == 0)
                    return 0;
                PdfDocument doc = PdfDocument.CreateNew(DefaultPageWidth, DefaultPageHeight);
                RemoveAllPages(doc);
                AppendSelectedPages(doc, _sel.Doc, pages);
                doc.InvalidatePages();
                Slot slot = new Slot { Id = _nextId++, Doc = doc };
                _docs.Add(slot);
                _sel = slot;
                return 1;
            }
            catch (Exception)
            {
                _lastError = 8;
                return 0;
            }
        }

        /// <summary>
        /// Empties the root Kids array and sets its Count to 0; the page objects themselves stay in
        /// the document.
        /// </summary>
        private void RemoveAllPages(PdfDocument doc)
        {
            PdfDict catalog = doc.Catalog;
            PdfDict pagesDict = doc.ResolveDict(catalog.Get("Pages"));
            PdfArray kids = doc.Resolve(pagesDict.Get("Kids")) as PdfArray;
            if (kids != null)
                kids.Items.Clear();
            pagesDict.Set("Count", new PdfNumber(0));
            doc.InvalidatePages();
        }

        private static List<int> AllPageNumbers(PdfDocument doc)
        {
            List<int> pages = new List<int>(doc.PageCount);
            for (int p = 1; p <= doc.PageCount; p++)
                pages.Add(p);
            return pages;
        }

        /// <summary>
        /// Copies the given 1-based pages under the destination's root Pages node. One map is
        /// shared, so objects used by several copied pages are copied only once. Because CopyDict
        /// drops Parent, MediaBox, Resources and Rotate are set from the source PdfPage whenever
        /// the copy lacks them. Count is raised once, by the number of pages added.
        /// </summary>
        private static void AppendSelectedPages(PdfDocument doel, PdfDocument bron, List<int> pages)
        {
            PdfDict catalog = doel.Catalog;
            if (catalog == null)
                throw new PdfException("doeldocument zonder Catalog");
            PdfObject pagesRef = catalog.Get("Pages");
            PdfDict pagesDict = doel.ResolveDict(pagesRef);
            if (pagesDict == null)
                throw new PdfException("doeldocument zonder paginaboom");
            PdfArray kids = doel.Resolve(pagesDict.Get("Kids")) as PdfArray;
            if (kids == null)
            {
                kids = new PdfArray();
                pagesDict.Set("Kids", kids);
            }
            Dictionary<int, int> map = new Dictionary<int, int>();
            int toegevoegd = 0;
            foreach (int p in pages)
            {
                if (p < 1 || p > bron.PageCount)
                    continue;
                PdfPage page = bron.Pages[p - 1];
                PdfRef kopieRef = CopyGraph(bron, new PdfRef(page.ObjNum, 0), doel, map) as PdfRef;
                if (kopieRef == null)
                    continue;
                PdfDict kopie = doel.ResolveDict(kopieRef);
                if (kopie != null)
                {
                    // Parent is set to the same object the catalog holds for the root Pages node.
                    kopie.Set("Parent", pagesRef);
                    if (!kopie.Has("MediaBox"))
                        kopie.Set("MediaBox", page.MediaBox);
                    if (!kopie.Has("Resources") && page.Resources != null)
                        kopie.Set("Resources", CopyGraph(bron, page.Resources, doel, map));
                    if (!kopie.Has("Rotate") && page.Rotate != 0)
                        kopie.Set("Rotate", new PdfNumber(page.Rotate));
                }
                kids.Add(kopieRef);
                toegevoegd++;
            }
            BumpCount(doel, pagesDict, toegevoegd);
        }

        /// <summary>
        /// Moves the selected page within its own parent's Kids to newPosition, counting from 1 and
        /// clamped to the end of that Kids array. _sel.Page keeps its number, so it now refers to
        /// whatever page took that position. Example: with 4 pages and page 1 selected, MovePage(3)
        /// gives [B, C, A, D].
        /// </summary>
        public int MovePage(int newPosition)
        {
            PdfDocument doc = _sel.Doc;
            int total = doc.PageCount;
            if (newPosition < 1 || newPosition > total || _sel.Page < 1 || _sel.Page > total)
                return 0;
            PdfPage page = doc.Pages[_sel.Page - 1];
            PdfDict parent = doc.ResolveDict(page.Dict.Get("Parent"));
            if (parent == null)
                return 0;
            PdfArray kids = doc.Resolve(parent.Get("Kids")) as PdfArray;
            if (kids == null)
                return 0;
            int index = -1;
            for (int i = 0; i < kids.Count; i++)
            {
                PdfRef kid = kids[i] as PdfRef;
                if (kid != null && kid.Num == page.ObjNum)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
                return 0;
            PdfObject item = kids[index];
            kids.Items.RemoveAt(index);
            kids.Items.Insert(Math.Min(newPosition - 1, kids.Items.Count), item);
            doc.InvalidatePages();
            return 1;
        }

        /// <summary>
        /// Sets MediaBox to 0 0 width height for the named paper and removes CropBox. The existing
        /// content is neither scaled nor moved.
        /// </summary>
        public int SetPageSize(string paperName)
        {
            PdfPage page = Cur();
            double[] size;
            if (page == null || paperName == null || !Papers.TryGetValue(paperName.Trim(), out size))
                return 0;
            page.Dict.Set("MediaBox", new PdfArray(new double[] { 0, 0, size[0], size[1] }));
            page.Dict.Remove("CropBox");
            _sel.Doc.InvalidatePages();
            return 1;
        }

        private string LastPdfAReport
        {
            set { _lastPdfAReport = value; }
        }

        private PdfA.PdfAResultaat LastPdfAResult
        {
            set { _lastPdfAResult = value; }
        }

        public PdfA.PdfABijlagen PdfABijlagenBeleid { get; set; }

        /// <summary>
        /// True when the catalog's Metadata stream, decoded as UTF-8, contains 'pdfaid:part'. Any
        /// failure counts as no claim.
        /// </summary>
        public bool HeeftPdfAClaim()
        {
            try
            {
                PdfDict catalog = _sel?.Doc?.Catalog;
                PdfStream metadata = catalog != null ? _sel.Doc.Resolve(catalog.Get("Metadata")) as PdfStream : null;
                if (metadata == null)
                    return false;
                return Encoding.UTF8.GetString(metadata.GetDecoded(new Func<PdfObject, PdfObject>(_sel.Doc.Resolve))).Contains("pdfaid:part");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Flushes drawing and runs the PDF/A converter. An exception is turned into a failed
        /// result carrying its message, and a failure also sets error code 11. The report and
        /// result are stored either way.
        /// </summary>
        public PdfA.PdfAResultaat MakePdfA(int part, string conformance)
        {
            PdfA.PdfAResultaat resultaat;
            try
            {
                FlushDrawing(_sel);
                resultaat = new PdfA.PdfA2Converter(_sel.Doc, PdfABijlagenBeleid).Uitvoeren(part, conformance);
            }
            catch (Exception ex)
            {
                resultaat = new PdfA.PdfAResultaat();
                resultaat.Meldingen.Add("PDF/A-stap mislukt: " + ex.Message);
            }
            LastPdfAReport = resultaat.Verslag();
            LastPdfAResult = resultaat;
            if (!resultaat.Gelukt)
                _lastError = 11;
            return resultaat;
        }

        private void VerwijderPdfAMetadata()
        {
            PdfDict catalog = _sel.Doc.Catalog;
            if (catalog != null)
                catalog.Remove("Metadata");
        }

        private PdfA.PdfAOpslagUitkomst LastPdfAOpslag
        {
            set { _lastPdfAOpslag = value; }
        }

        /// <summary>
        /// Runs before saving. A document that claims PDF/A has its Metadata removed if it will be
        /// encrypted on save. Otherwise it is run through MakePdfA again at its claimed part and
        /// conformance, defaulting to 2 and B, with the attachment policy set to Behouden for that
        /// run only; if the run fails, or anything throws, the Metadata is removed. The outcome is
        /// kept in LastPdfAOpslag, which is null for documents without a claim.
        /// </summary>
        private void BewaakPdfAClaim()
        {
            LastPdfAOpslag = null;
            if (!HeeftPdfAClaim())
                return;
            PdfA.PdfAOpslagUitkomst uitkomst = new PdfA.PdfAOpslagUitkomst();
            LastPdfAOpslag = uitkomst;
            ClaimNiveau(out uitkomst.PartVoor, out uitkomst.ConformanceVoor);
            try
            {
                if (_sel.Doc.VersleuteltBijOpslaan)
                {
                    VerwijderPdfAMetadata();
                    uitkomst.ClaimVervallen = true;
                    uitkomst.Reden = "pdfa_claim_removed_encryption";
                    return;
                }
                PdfA.PdfABijlagen vorigBeleid = PdfABijlagenBeleid;
                PdfA.PdfAResultaat controle;
                try
                {
                    PdfABijlagenBeleid = PdfA.PdfABijlagen.Behouden;
                    controle = MakePdfA(uitkomst.PartVoor > 0 ? uitkomst.PartVoor : 2, uitkomst.ConformanceVoor ?? "B");
                }
                finally
                {
                    PdfABijlagenBeleid = vorigBeleid;
                }
                uitkomst.Controle = controle;
                if (!controle.Gelukt)
                {
                    VerwijderPdfAMetadata();
                    uitkomst.ClaimVervallen = true;
                    uitkomst.Reden = "pdfa_claim_removed_failed";
                    return;
                }
                uitkomst.PartNa = controle.Part;
                uitkomst.ConformanceNa = controle.Conformance;
            }
            catch (Exception)
            {
                try
                {
                    VerwijderPdfAMetadata();
                }
                catch (Exception)
                {
                }
                uitkomst.ClaimVervallen = true;
                uitkomst.Reden = "pdfa_claim_removed_failed";
            }
        }

        /// <summary>
        /// Reads part and conformance from the XMP, in either element form (pdfaid:part&gt;2) or
        /// attribute form (pdfaid:part="2"). Only a single digit, and one of A, B or U in any case
        /// (returned in upper case), are recognised. Values that are not found stay 0 and null.
        /// </summary>
        private void ClaimNiveau(out int part, out string conformance)
        {
            part = 0;
            conformance = null;
            try
            {
                PdfDict catalog = _sel.Doc.Catalog;
                PdfStream metadata = catalog != null ? _sel.Doc.Resolve(catalog.Get("Metadata")) as PdfStream : null;
                if (metadata == null)
                    return;
                string xmp = Encoding.UTF8.GetString(metadata.GetDecoded(new Func<PdfObject, PdfObject>(_sel.Doc.Resolve)));
                Match partMatch = Regex.Match(xmp, "pdfaid:part(?:>|\\s*=\\s*[\"'])\\s*(\\d)");
                Match conformanceMatch = Regex.Match(xmp, "pdfaid:conformance(?:>|\\s*=\\s*[\"'])\\s*([ABUabu])");
                if (partMatch.Success)
                    part = partMatch.Groups[1].Value[0] - '0';
                if (conformanceMatch.Success)
                    conformance = conformanceMatch.Groups[1].Value.ToUpperInvariant();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts with every bit set and clears bit values 1, 2, 64 and 128 (mask 195). It then
        /// clears one bit for each argument that is 0: canPrint 4, canChange 8, canCopy 16,
        /// canAnnotate 32, canFillInForms 256, canCopyAccess 512, canAssemble 1024 and canPrintFull
        /// 2048. Example: allowing everything gives -196.
        /// </summary>
        public int EncodePermissions(int canPrint, int canCopy, int canChange, int canAnnotate, int canFillInForms, int canCopyAccess, int canAssemble, int canPrintFull)
        {
            int flags = -1;
            flags &= ~195;
            if (canPrint == 0)
                flags &= ~4;
            if (canChange == 0)
                flags &= ~8;
            if (canCopy == 0)
                flags &= ~16;
            if (canAnnotate == 0)
                flags &= ~32;
            if (canFillInForms == 0)
                flags &= ~256;
            if (canCopyAccess == 0)
                flags &= ~512;
            if (canAssemble == 0)
                flags &= ~1024;
            if (canPrintFull == 0)
                flags &= ~2048;
            return flags;
        }

        /// <summary>
        /// Only strength values 0 to 4 are accepted; the settings are passed on to the document.
        /// </summary>
        public int Encrypt(string ownerPassword, string userPassword, int strength, int permissions)
        {
            if (strength < 0 || strength > 4)
            {
                _lastError = 101;
                return 0;
            }
            try
            {
                _sel.Doc.SetEncryption(userPassword, ownerPassword, strength, permissions);
                return 1;
            }
            catch (Exception)
            {
                _lastError = 104;
                return 0;
            }
        }

        /// <summary>
        /// Options 3 and 4 write one line per merged run or per piece, with font, colour, size,
        /// four corners and text. Option 2 writes position, colour, size, font and text for each
        /// raw run. Any other value gives plain text in reading order.
        /// </summary>
        public string GetPageText(int extractOptions)
        {
            PdfPage page = Cur();
            if (page == null)
                return "";
            FlushDrawing(_sel);
            List<TextExtract.TextRun> runs;
            try
            {
                runs = TextExtract.TextExtractor.Extract(_sel.Doc, page);
            }
            catch (Exception)
            {
                return "";
            }
            double pageHeight = page.HeightPoints;
            StringBuilder sb = new StringBuilder();
            if (extractOptions == 3 || extractOptions == 4)
            {
                foreach (TextExtract.TextRun run in VoegAaneen(runs))
                {
                    if (extractOptions == 3)
                    {
                        AppendElement(sb, run, run.XStart, run.XEnd, run.Text, pageHeight);
                    }
                    else
                    {
                        for (int i = 0; i < run.Pieces.Count; i++)
                            AppendElement(sb, run, run.PieceX[i * 2], run.PieceX[i * 2 + 1], run.Pieces[i], pageHeight);
                    }
                }
                return sb.ToString();
            }
            if (extractOptions == 2)
            {
                foreach (TextExtract.TextRun run in runs)
                {
                    // Option 2 writes the colour hex in the order B, G, R.
                    sb.Append(N(ToUnits(run.XStart))).Append(',').Append(N(ToUnits(run.Baseline))).Append(',').Append('#')
                        .Append(HexKleur(run.ColorB)).Append(HexKleur(run.ColorG)).Append(HexKleur(run.ColorR)).Append(',')
                        .Append(N(run.Size)).Append(",\"").Append(run.FontName).Append("\",\"").Append(run.Text).Append("\"\r\n");
                }
                return sb.ToString();
            }
            List<TextExtract.TextRun> gesorteerd = new List<TextExtract.TextRun>(runs);
            gesorteerd.Sort((p, q) => q.Baseline.CompareTo(p.Baseline));
            int eind;
            // Runs are sorted top to bottom, then grouped into lines of runs whose baselines are
            // within 1.5 points of the first run in the group, and each line is sorted left to
            // right. Example: baselines 700, 699 and 698.2 form a line of the first two runs,
            // because 700 - 698.2 = 1.8.
            for (int begin = 0; begin < gesorteerd.Count; begin = eind)
            {
                eind = begin + 1;
                while (eind < gesorteerd.Count && gesorteerd[begin].Baseline - gesorteerd[eind].Baseline <= 1.5)
                    eind++;
                gesorteerd.Sort(begin, eind - begin, Comparer<TextExtract.TextRun>.Create((p, q) => p.XStart.CompareTo(q.XStart)));
            }
            // A drop of more than 2 points starts a new line, and a drop of more than 1.6 x the
            // previous run's size (at least 4) adds a blank line as well. Runs on the same line
            // are joined with no separator. The output begins with a line break, because the first
            // run also appends one. Example: at size 12, a drop of 14 adds one break and a drop of
            // 20 adds two.
            double vorigeBasis = double.NaN;
            double vorigeGrootte = 12;
            foreach (TextExtract.TextRun run in gesorteerd)
            {
                if (!double.IsNaN(vorigeBasis))
                {
                    double afstand = vorigeBasis - run.Baseline;
                    if (afstand > 2)
                    {
                        sb.Append("\r\n");
                        if (afstand > vorigeGrootte * 1.6)
                            sb.Append("\r\n");
                    }
                }
                else
                {
                    sb.Append("\r\n");
                }
                sb.Append(run.Text);
                vorigeBasis = run.Baseline;
                vorigeGrootte = Math.Max(4, run.Size);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Merges each run into the previous merged run when SluitAan allows. It works on copies,
        /// so the extractor's runs are not modified.
        /// </summary>
        private static List<TextExtract.TextRun> VoegAaneen(List<TextExtract.TextRun> runs)
        {
            List<TextExtract.TextRun> samengevoegd = new List<TextExtract.TextRun>();
            foreach (TextExtract.TextRun run in runs)
            {
                TextExtract.TextRun vorige = samengevoegd.Count > 0 ? samengevoegd[samengevoegd.Count - 1] : null;
                if (vorige != null && SluitAan(vorige, run))
                    Plak(vorige, run);
                else
                    samengevoegd.Add(Kopie(run));
            }
            return samengevoegd;
        }

        /// <summary>
        /// Two runs join only when font, size, colour and baseline match and the horizontal gap
        /// lies strictly within plus or minus max(0.5, 0.15 x size). Example: size 10 allows gaps
        /// of less than 1.5 points either way.
        /// </summary>
        private static bool SluitAan(TextExtract.TextRun vorige, TextExtract.TextRun volgende)
        {
            if (vorige.FontName != volgende.FontName)
                return false;
            if (Math.Abs(vorige.Size - volgende.Size) > 0.001)
                return false;
            if (vorige.ColorR != volgende.ColorR || vorige.ColorG != volgende.ColorG || vorige.ColorB != volgende.ColorB)
                return false;
            if (Math.Abs(vorige.Baseline - volgende.Baseline) > 0.01)
                return false;
            double gat = volgende.XStart - vorige.XEnd;
            double marge = Math.Max(0.5, vorige.Size * 0.15);
            return gat < marge && gat > -marge;
        }

        /// <summary>
        /// Appends bron to doel. Source mappings survive only if both runs have them. Pieces join
        /// into doel's last piece when neither side has a space at the join; otherwise bron's
        /// pieces are added as new ones. PieceX holds a start and end x per piece, so a joined
        /// piece takes bron's first end. Ascent and descent widen to cover both runs.
        /// </summary>
        private static void Plak(TextExtract.TextRun doel, TextExtract.TextRun bron)
        {
            if (doel.Bron != null && bron.Bron != null)
                doel.Bron.AddRange(bron.Bron);
            else
                doel.Bron = null;
            if (bron.Pieces.Count > 0)
            {
                bool aaneen = doel.Pieces.Count > 0 && !doel.Text.EndsWith(" ") && !bron.Text.StartsWith(" ");
                int start = 0;
                if (aaneen)
                {
                    int laatste = doel.Pieces.Count - 1;
                    doel.Pieces[laatste] = doel.Pieces[laatste] + bron.Pieces[0];
                    doel.PieceX[laatste * 2 + 1] = bron.PieceX[1];
                    start = 1;
                }
                for (int i = start; i < bron.Pieces.Count; i++)
                {
                    doel.Pieces.Add(bron.Pieces[i]);
                    doel.PieceX.Add(bron.PieceX[i * 2]);
                    doel.PieceX.Add(bron.PieceX[i * 2 + 1]);
                }
            }
            doel.Text += bron.Text;
            doel.XEnd = bron.XEnd;
            if (bron.Ascent > doel.Ascent)
                doel.Ascent = bron.Ascent;
            if (bron.Descent < doel.Descent)
                doel.Descent = bron.Descent;
        }

        /// <summary>
        /// Copies the lists as well, so Plak can extend the copy without changing the original run.
        /// </summary>
        private static TextExtract.TextRun Kopie(TextExtract.TextRun run)
        {
            return new TextExtract.TextRun
            {
                Text = run.Text,
                FontName = run.FontName,
                Size = run.Size,
                ColorR = run.ColorR,
                ColorG = run.ColorG,
                ColorB = run.ColorB,
                XStart = run.XStart,
                XEnd = run.XEnd,
                Baseline = run.Baseline,
                Ascent = run.Ascent,
                Descent = run.Descent,
                Pieces = new List<string>(run.Pieces),
                PieceX = new List<double>(run.PieceX),
                Bron = run.Bron == null ? null : new List<TextExtract.TekenBron>(run.Bron)
            };
        }

        /// <summary>
        /// Writes the quoted font, the colour as RGB hex, the size, four corners counter-clockwise
        /// from bottom-left in current units and origin, and then the quoted text. Empty text
        /// writes nothing.
        /// </summary>
        private void AppendElement(StringBuilder sb, TextExtract.TextRun run, double x0, double x1, string text, double pageHeight)
        {
            if (text == null || text.Length == 0)
                return;
            double boven = run.Baseline + run.Ascent;
            double onder = run.Baseline + run.Descent;
            double yOnder = OriginY(onder, pageHeight);
            double yBoven = OriginY(boven, pageHeight);
            sb.Append('"').Append(run.FontName).Append("\",#").Append(HexKleur(run.ColorR)).Append(HexKleur(run.ColorG)).Append(HexKleur(run.ColorB)).Append(',')
                .Append(N(run.Size)).Append(',')
                .Append(N(ToUnits(x0))).Append(',').Append(N(ToUnits(yOnder))).Append(',')
                .Append(N(ToUnits(x1))).Append(',').Append(N(ToUnits(yOnder))).Append(',')
                .Append(N(ToUnits(x1))).Append(',').Append(N(ToUnits(yBoven))).Append(',')
                .Append(N(ToUnits(x0))).Append(',').Append(N(ToUnits(yBoven))).Append(",\"").Append(text).Append("\"\r\n");
        }

        /// <summary>
        /// Clamps to 0..1 and scales to two hex digits. Example: 0.5 gives 127.5, rounded to 128,
        /// written as '80'.
        /// </summary>
        private static string HexKleur(double component)
        {
            return ((int)Math.Round(Math.Max(0, Math.Min(1, component)) * 255)).ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Flushes drawing and stores the selected page's merged runs as a new list, returning its
        /// id, or 0 when no page is selected or extraction fails.
        /// </summary>
        public int ExtractPageTextBlocks(int extractOptions)
        {
            PdfPage page = Cur();
            if (page == null)
                return 0;
            FlushDrawing(_sel);
            return MaakTextList(_sel.Doc, page);
        }

        /// <summary>
        /// PageH is stored with the runs so their bounds can still be converted after the selected
        /// page changes.
        /// </summary>
        private int MaakTextList(PdfDocument doc, PdfPage page)
        {
            try
            {
                List<TextExtract.TextRun> runs = VoegAaneen(TextExtract.TextExtractor.Extract(doc, page));
                int id = _nextTextList++;
                _textLists[id] = new TextBlockList { Runs = runs, PageH = page.HeightPoints };
                return id;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public int GetTextBlockCount(int textBlockListId)
        {
            TextBlockList list;
            if (!_textLists.TryGetValue(textBlockListId, out list))
                return 0;
            return list.Runs.Count;
        }

        public string GetTextBlockText(int textBlockListId, int index)
        {
            TextExtract.TextRun run = Blok(textBlockListId, index);
            return run == null ? "" : run.Text;
        }

        /// <summary>
        /// boundIndex 1 to 8 returns the x and y of the corners bottom-left, bottom-right,
        /// top-right and top-left in turn, in current units and origin. Unknown ids, indices or
        /// bound numbers give 0.
        /// </summary>
        public double GetTextBlockBound(int textBlockListId, int index, int boundIndex)
        {
            TextBlockList list;
            if (!_textLists.TryGetValue(textBlockListId, out list))
                return 0;
            if (index < 1 || index > list.Runs.Count)
                return 0;
            TextExtract.TextRun run = list.Runs[index - 1];
            double links = ToUnits(Math.Min(run.XStart, run.XEnd));
            double rechts = ToUnits(Math.Max(run.XStart, run.XEnd));
            double onder = ToUnits(OriginY(run.Baseline + run.Descent, list.PageH));
            double boven = ToUnits(OriginY(run.Baseline + run.Ascent, list.PageH));
            switch (boundIndex)
            {
                case 1: return links;
                case 2: return onder;
                case 3: return rechts;
                case 4: return onder;
                case 5: return rechts;
                case 6: return boven;
                case 7: return links;
                case 8: return boven;
                default: return 0;
            }
        }

        public int ReleaseTextBlocks(int textBlockListId)
        {
            return _textLists.Remove(textBlockListId) ? 1 : 0;
        }

        private TextExtract.TextRun Blok(int textBlockListId, int index)
        {
            TextBlockList list;
            if (!_textLists.TryGetValue(textBlockListId, out list))
                return null;
            if (index < 1 || index > list.Runs.Count)
                return null;
            return list.Runs[index - 1];
        }

        /// <summary>
        /// Removes each occurrence of text from the selected page's content and from forms in its
        /// XObject resources, and returns the total count. When anything changed, the page's
        /// drawing state is dropped, because its streams were replaced.
        /// </summary>
        public int RemovePageText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            PdfPage page = Cur();
            if (page == null)
                return 0;
            PdfDocument doc = _sel.Doc;
            int aantal = WisUitPaginaInhoud(doc, page, text) + WisUitXObjects(doc, page, text);
            if (aantal > 0)
                _sel.Draw.PageDraws.Remove(page.ObjNum);
            return aantal;
        }

        /// <summary>
        /// Flushes, rewrites the combined page content, and replaces Contents with one new stream
        /// holding the result.
        /// </summary>
        private int WisUitPaginaInhoud(PdfDocument doc, PdfPage page, string text)
        {
            try
            {
                FlushDrawing(_sel);
                byte[] inhoud = doc.PageContentBytes(page.Dict);
                PdfDict resources = doc.ResolveDict(page.Dict.Get("Resources")) ?? (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
                byte[] nieuw;
                int aantal = SnijUitStroom(doc, page, inhoud, resources, text, out nieuw);
                if (aantal == 0)
                    return 0;
                PdfStream stroom = PdfStream.FromPlain(new PdfDict(), nieuw, true);
                page.Dict.Set("Contents", new PdfRef(doc.AddObject(stroom), 0));
                _lastError = 0;
                return aantal;
            }
            catch (Exception)
            {
                _lastError = 104;
                return 0;
            }
        }

        /// <summary>
        /// Searches the geometric words built from extraction runs that carry a source mapping per
        /// character. The bytes behind each matched character are marked in one mask per string
        /// operand, and each affected string token is then rewritten as a hex string of its
        /// unmarked bytes. Both dictionaries are keyed by byte[] reference, so a mask only applies
        /// when TekenBron.Blok is the very array held in the token's Str.
        /// </summary>
        private int SnijUitStroom(PdfDocument doc, PdfPage page, byte[] inhoud, PdfDict resources, string text, out byte[] resultaat)
        {
            resultaat = inhoud;
            try
            {
                List<TextExtract.CsToken> tokens = TextExtract.ContentTokenizer.Tokenize(inhoud);
                Dictionary<byte[], TextExtract.CsToken> tokenPerString = new Dictionary<byte[], TextExtract.CsToken>();
                foreach (TextExtract.CsToken token in tokens)
                {
                    if (token.Type == TextExtract.CsToken.Kind.String && token.Str != null && !tokenPerString.ContainsKey(token.Str))
                        tokenPerString[token.Str] = token;
                }
                List<TextExtract.TextRun> runs = TextExtract.TextExtractor.ExtractMetBron(doc, page, tokens, resources);
                Dictionary<byte[], bool[]> weg = new Dictionary<byte[], bool[]>();
                int gevonden = 0;
                foreach (TextExtract.TextRun woord in TextExtract.WoordOpbouw.GeoWoorden(runs))
                {
                    // Words whose mapping length differs from their text length are skipped,
                    // because the indices would not line up.
                    if (woord.Bron == null || woord.Bron.Count != woord.Text.Length)
                        continue;
                    // The search resumes after each match, so overlapping occurrences are not
                    // counted. Example: 'aa' in 'aaa' matches once.
                    int index = woord.Text.IndexOf(text, StringComparison.Ordinal);
                    while (index >= 0)
                    {
                        for (int i = index; i < index + text.Length; i++)
                        {
                            TextExtract.TekenBron bron = woord.Bron[i];
                            bool[] masker;
                            if (!weg.TryGetValue(bron.Blok, out masker))
                            {
                                masker = new bool[bron.Blok.Length];
                                weg[bron.Blok] = masker;
                            }
                            // Each matched character marks its Lengte bytes starting at Offset,
                            // bounded by the string length.
                            for (int j = 0; j < bron.Lengte && bron.Offset + j < masker.Length; j++)
                                masker[bron.Offset + j] = true;
                        }
                        gevonden++;
                        index = woord.Text.IndexOf(text, index + text.Length, StringComparison.Ordinal);
                    }
                }
                if (gevonden == 0)
                    return 0;
                List<int[]> vervangingen = new List<int[]>();
                List<byte[]> nieuweStrings = new List<byte[]>();
                foreach (KeyValuePair<byte[], bool[]> item in weg)
                {
                    TextExtract.CsToken token;
                    if (!tokenPerString.TryGetValue(item.Key, out token))
                        continue;
                    List<byte> rest = new List<byte>();
                    for (int i = 0; i < item.Key.Length; i++)
                    {
                        if (!item.Value[i])
                            rest.Add(item.Key[i]);
                    }
                    // Written as hex, so none of the remaining bytes needs escaping. Example:
                    // remaining bytes 48 69 become <4869>.
                    StringBuilder hex = new StringBuilder(rest.Count * 2 + 2);
                    hex.Append('<');
                    foreach (byte b in rest)
                        hex.Append(b.ToString("X2"));
                    hex.Append('>');
                    vervangingen.Add(new int[] { token.Start, token.End, nieuweStrings.Count });
                    nieuweStrings.Add(PdfText.Latin1.GetBytes(hex.ToString()));
                }
                if (vervangingen.Count == 0)
                    return 0;
                // Replacements are applied from the highest start offset down, so offsets still to
                // be applied remain valid.
                vervangingen.Sort((p, q) => q[0].CompareTo(p[0]));
                List<byte> uit = new List<byte>(inhoud);
                foreach (int[] v in vervangingen)
                {
                    uit.RemoveRange(v[0], v[1] - v[0]);
                    uit.InsertRange(v[0], nieuweStrings[v[2]]);
                }
                resultaat = uit.ToArray();
                _lastError = 0;
                return gevonden;
            }
            catch (Exception)
            {
                _lastError = 104;
                return 0;
            }
        }

        /// <summary>
        /// Searches only the form XObjects listed directly in the page's XObject dictionary. Each
        /// changed form is replaced by a new stream built from the edited decoded bytes, keeping
        /// its other dictionary entries. Errors set code 104 but keep the count already reached.
        /// </summary>
        private int WisUitXObjects(PdfDocument doc, PdfPage page, string text)
        {
            int totaal = 0;
            try
            {
                PdfDict resources = doc.ResolveDict(page.Dict.Get("Resources")) ?? (page.Resources != null ? doc.ResolveDict(page.Resources) : null);
                if (resources == null)
                    return 0;
                PdfDict xobjects = doc.ResolveDict(resources.Get("XObject"));
                if (xobjects == null)
                    return 0;
                // The keys are copied first, because xobjects.Set replaces entries while the loop
                // runs.
                foreach (string naam in new List<string>(xobjects.Items.Keys))
                {
                    PdfStream stroom = doc.Resolve(xobjects.Get(naam)) as PdfStream;
                    if (stroom == null || stroom.Dict == null || stroom.Dict.NameValue("Subtype") != "Form")
                        continue;
                    byte[] inhoud;
                    try
                    {
                        inhoud = stroom.GetDecoded(new Func<PdfObject, PdfObject>(doc.Resolve));
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (inhoud == null || inhoud.Length == 0)
                        continue;
                    PdfDict vormResources = doc.ResolveDict(stroom.Dict.Get("Resources")) ?? resources;
                    byte[] nieuw;
                    int aantal = SnijUitStroom(doc, page, inhoud, vormResources, text, out nieuw);
                    if (aantal == 0)
                        continue;
                    PdfDict dict = new PdfDict();
                    foreach (KeyValuePair<string, PdfObject> item in stroom.Dict.Items)
                    {
                        if (item.Key != "Length" && item.Key != "Filter" && item.Key != "DecodeParms")
                            dict.Set(item.Key, item.Value);
                    }
                    PdfStream kopie = PdfStream.FromPlain(dict, nieuw, true);
                    xobjects.Set(naam, new PdfRef(doc.AddObject(kopie), 0));
                    totaal += aantal;
                }
            }
            catch (Exception)
            {
                _lastError = 104;
            }
            return totaal;
        }

        /// <summary>
        /// A captured page: its 1-based id within the document, the object number of its form
        /// XObject, and its page size in points, used when the form has no usable BBox.
        /// </summary>
        internal sealed class CapRes
        {
            public int Id;
            public int ObjNum;
            public double WidthPt;
            public double HeightPt;
        }

        /// <summary>
        /// One open document with its own units, origin, selected 1-based page and drawing state,
        /// so switching documents switches all of these together.
        /// </summary>
        private sealed class Slot
        {
            public int Id;
            public PdfDocument Doc;
            public int Units;
            public int Origin;
            public int Page = 1;
            public DocDraw Draw = new DocDraw();
        }

        /// <summary>
        /// A registered image: its id, its XObject object number and its pixel size, reported by
        /// ImageWidth and ImageHeight.
        /// </summary>
        internal sealed class ImgRes
        {
            public int Id;
            public int ObjNum;
            public int WidthPx;
            public int HeightPx;
        }

        /// <summary>
        /// Merged runs of one page, plus that page's height for converting y values with OriginY.
        /// </summary>
        private sealed class TextBlockList
        {
            public List<TextExtract.TextRun> Runs;
            public double PageH;
        }
    }
}
