/*
 * Reads a complete PDF byte array into a ParsedFile. Run finds the last startxref and follows the
 * chain of classic xref tables and xref streams, keeping the first entry seen for each object
 * number. It then sets up decryption from the merged trailer, parses every object listed at an
 * offset, and finally unpacks compressed objects from their object streams. If that path throws,
 * or ends without a /Root, the whole file is scanned for "num gen obj" headers and "trailer"
 * keywords instead. All readers share the cursor P over D, so each call continues where the
 * previous one stopped, and callers position P before every parse.
 */
using System.Text;

namespace TalbeNia.Cos;

/// <summary>
/// Leest een bestaand PDF in: eerst de xref-keten, dan de decryptie-instellingen, daarna de objecten.
/// Is de xref-keten onbruikbaar, dan wordt het hele bestand op objecten gescand.
/// </summary>
public sealed class PdfParser
{
    private readonly byte[] D;
    /// <summary>
    /// Shared read cursor into D; SkipWs, the number readers and all Parse methods read from it and
    /// advance it.
    /// </summary>
    private int P;
    /// <summary>
    /// Count of bytes before "%PDF", tried as a correction for xref offsets that do not land on an
    /// object or xref keyword.
    /// </summary>
    private int _headerDelta;
    private readonly string _password;
    private PdfCrypto? _crypto;
    /// <summary>
    /// Result under construction; its Trailer only gains keys that are still absent, so the first
    /// section merged decides each key.
    /// </summary>
    private readonly ParsedFile R = new();

    /// <summary>
    /// One in-use xref row: for Type 1, A is a byte offset and B a generation; for Type 2, A is the
    /// object-stream number and B the index, which LoadObjStm does not use because it finds objects
    /// by number.
    /// </summary>
    private struct XEntry
    {
        public int Type;   // 1 normaal, 2 in object stream
        public long A;     // offset of object-stream-nummer
        public int B;      // generatie of index
    }
    /// <summary>
    /// Keyed by object number; entries are added only when the number is absent, so the section
    /// read first (nearest startxref) overrides older sections reached through /XRefStm or /Prev.
    /// </summary>
    private readonly Dictionary<int, XEntry> _xref = new();
    /// <summary>
    /// Stays -1 when /Encrypt is direct or absent; the indirect encryption dictionary itself is
    /// excluded from decryption.
    /// </summary>
    private int _encryptObjNum = -1;

    private PdfParser(byte[] data, string password)
    {
        D = data;
        _password = password ?? "";
    }

    /// <summary>Parst de volledige bytedata van een PDF naar de COS-structuur.</summary>
    public static ParsedFile Parse(byte[] data, string password) => new PdfParser(data, password).Run();

    private ParsedFile Run()
    {
        // Order matters: the xref chain fills the trailer and the offsets SetupDecryption needs,
        // and decryption must exist before LoadObjectsFromXref so strings and streams are
        // decrypted as they are stored.
        _headerDelta = FindHeaderDelta();
        bool ok = false;
        try
        {
            long pos = FindStartXref();
            ReadXrefChain(pos, new HashSet<long>());
            SetupDecryption();
            LoadObjectsFromXref();
            // Success requires a /Root even when nothing threw; otherwise the scan below still
            // runs.
            ok = R.Trailer.Has("Root");
        }
        catch (PdfPasswordException)
        {
            // A wrong password is rethrown, because a full scan could not decrypt the objects
            // either.
            throw;
        }
        catch (Exception ex)
        {
            R.Warnings.Add("xref-keten onbruikbaar (" + ex.Message + "); volledige scan");
        }

        if (!ok)
        {
            // If the chain broke after the trailer gained /Encrypt but before decryption was set
            // up, it is attempted here so scanned objects can be decrypted; if that throws, Run
            // fails.
            if (_crypto == null && R.Trailer.Has("Encrypt")) SetupDecryption();
            RebuildByScan();
            // Neither path produced a catalog reference, so there is nothing to return.
            if (!R.Trailer.Has("Root")) throw new PdfException("Geen /Root (Catalog) gevonden");
        }
        return R;
    }

    // ------------------------------------------------------------------ encryption

    private void SetupDecryption()
    {
        // Runs at most once per parser; later calls return immediately.
        if (_crypto != null) return;
        PdfObject? encObj = R.Trailer.Get("Encrypt");
        if (encObj == null) return;

        PdfDict encDict;
        if (encObj is PdfRef er)
        {
            _encryptObjNum = er.Num;
            if (!_xref.TryGetValue(er.Num, out XEntry e) || e.Type != 1)
                throw new PdfException("/Encrypt-object niet vindbaar");
            // Parses the encryption dictionary directly at its offset, before other objects are
            // loaded, so it is never passed through DecryptObject.
            P = (int)SeekObjectStart(e.A);
            encDict = (ParseIndirectHere(out _, out _) as PdfDict)!;
        }
        else encDict = (encObj as PdfDict)!;

        if (encDict == null) throw new PdfException("/Encrypt is geen dictionary");

        byte[] id = Array.Empty<byte>();
        // The first /ID string is passed to PdfCrypto.ForReading; without a usable /ID an empty
        // array is passed.
        if (R.Trailer.Get("ID") is PdfArray arr && arr.Count > 0 && arr[0] is PdfString s)
            id = s.Bytes;

        // References resolve to null here because no objects are loaded yet, so only direct values
        // in the encryption dictionary can be used.
        _crypto = PdfCrypto.ForReading(encDict, id, _password, o => o is PdfRef ? PdfNull.Instance : o ?? PdfNull.Instance);
        R.WasEncrypted = true;
        R.Crypto = _crypto;
    }

    /// <summary>
    /// Same rule for decoding xref streams, whose filter parameters are read before any object
    /// table exists.
    /// </summary>
    private PdfObject DirectResolve(PdfObject o)
    {
        if (o is PdfRef) return PdfNull.Instance;
        return o ?? PdfNull.Instance;
    }

    // ------------------------------------------------------------------ xref-keten

    private int FindHeaderDelta()
    {
        // Looks for "%PDF" in the first 1028 bytes; with 20 bytes of junk before it the delta is
        // 20. Files shorter than four bytes skip the loop and get 0.
        int limit = Math.Min(D.Length - 4, 1024);
        for (int i = 0; i <= limit; i++)
            if (D[i] == '%' && D[i + 1] == 'P' && D[i + 2] == 'D' && D[i + 3] == 'F') return i;
        return 0;
    }

    private long FindStartXref()
    {
        // Searches backwards through the last 2048 bytes so the last startxref, belonging to the
        // newest incremental update, is used.
        int from = Math.Max(0, D.Length - 2048);
        for (int i = D.Length - 9; i >= from; i--)
        {
            if (Match(i, "startxref"))
            {
                P = i + 9;
                SkipWs();
                return ReadInteger();
            }
        }
        throw new PdfException("startxref niet gevonden");
    }

    private bool Match(int at, string s)
    {
        // Out-of-range positions return false instead of throwing, which lets callers probe near
        // the end of D.
        if (at < 0 || at + s.Length > D.Length) return false;
        for (int i = 0; i < s.Length; i++) if (D[at + i] != s[i]) return false;
        return true;
    }

    private void ReadXrefChain(long offset, HashSet<long> visited)
    {
        // The visited set stops cycles in /Prev or /XRefStm links; a repeated offset is skipped
        // without error.
        if (!visited.Add(offset)) return;
        // SeekObjectStart leaves P at whichever candidate it examined last, so P is reset to the
        // offset it returned.
        P = (int)SeekObjectStart(offset);
        SkipWs();
        if (Match(P, "xref")) ReadClassicXref(visited);
        else ReadXrefStream(visited);
    }

    /// <summary>Bestanden met tekst vóór de header hebben alle offsets verschoven met de lengte daarvan.</summary>
    private long SeekObjectStart(long offset)
    {
        // The raw offset is tried first, then offset plus _headerDelta; with a delta of 20, an
        // entry of 500 falls back to 520. If neither shows "xref" or an object header, the raw
        // offset is returned and the later parse decides.
        if (offset >= 0 && offset < D.Length)
        {
            P = (int)offset;
            SkipWs();
            if (Match(P, "xref") || LooksLikeObjHeader(P)) return offset;
        }
        long shifted = offset + _headerDelta;
        if (_headerDelta != 0 && shifted >= 0 && shifted < D.Length)
        {
            P = (int)shifted;
            SkipWs();
            if (Match(P, "xref") || LooksLikeObjHeader(P)) return shifted;
        }
        return offset;
    }

    /// <summary>
    /// Accepts digits, whitespace, optional digits and whitespace, then "obj", as in "12 0 obj";
    /// whitespace after the first number is required.
    /// </summary>
    private bool LooksLikeObjHeader(int i)
    {
        int j = i;
        while (j < D.Length && Lexing.IsDigit(D[j])) j++;
        if (j == i || j >= D.Length || !Lexing.IsWs(D[j])) return false;
        while (j < D.Length && Lexing.IsWs(D[j])) j++;
        while (j < D.Length && Lexing.IsDigit(D[j])) j++;
        while (j < D.Length && Lexing.IsWs(D[j])) j++;
        return Match(j, "obj");
    }

    private void ReadClassicXref(HashSet<long> visited)
    {
        // Skips the "xref" keyword; subsections follow until "trailer".
        P += 4;
        while (true)
        {
            SkipWs();
            if (Match(P, "trailer")) { P += 7; break; }
            // Subsection header "first count": "0 6" describes objects 0 through 5 in the next six
            // rows.
            long first = ReadInteger();
            long count = ReadInteger();
            for (long i = 0; i < count; i++)
            {
                SkipWs();
                long off = ReadInteger();
                int gen = (int)ReadInteger();
                SkipWs();
                // The flag is a single byte after offset and generation; free rows ('f') and
                // numbers already present are ignored.
                byte flag = D[P++];
                int num = (int)(first + i);
                if (flag == 'n' && !_xref.ContainsKey(num))
                    _xref[num] = new XEntry { Type = 1, A = off, B = gen };
            }
        }
        SkipWs();
        if (ParseValue() is not PdfDict trailer) throw new PdfException("trailer-dictionary ontbreekt");
        MergeTrailer(trailer);
        // /XRefStm (hybrid files) is followed before /Prev, so its entries take precedence over
        // older sections.
        if (trailer.Get("XRefStm") is PdfNumber xs) ReadXrefChain(xs.Long, visited);
        if (trailer.Get("Prev") is PdfNumber prev) ReadXrefChain(prev.Long, visited);
    }

    private void ReadXrefStream(HashSet<long> visited)
    {
        // The xref stream is itself an indirect object at P, and its dictionary doubles as the
        // trailer.
        if (ParseIndirectHere(out _, out _) is not PdfStream s)
            throw new PdfException("xref-stream verwacht op deze positie");
        byte[] data = s.GetDecoded(DirectResolve);
        if (s.Dict.Get("W") is not PdfArray w || w.Count < 3) throw new PdfException("xref-stream zonder /W");
        // /W gives the field widths in bytes; with [1 2 1] each row is four bytes.
        int w0 = (int)w.NumAt(0), w1 = (int)w.NumAt(1), w2 = (int)w.NumAt(2);
        int rowLen = w0 + w1 + w2;
        if (rowLen <= 0) throw new PdfException("ongeldige /W in xref-stream");
        // Without /Index the rows cover objects 0 to Size-1.
        int size = s.Dict.IntValue("Size", 0);

        var ranges = new List<int>();
        if (s.Dict.Get("Index") is PdfArray idx)
            foreach (var o in idx.Items) ranges.Add(((PdfNumber)o).Int);
        else { ranges.Add(0); ranges.Add(size); }

        int off = 0;
        for (int r = 0; r + 1 < ranges.Count; r += 2)
        {
            int first = ranges[r];
            int cnt = ranges[r + 1];
            // Rows are consumed in sequence across all subsections, and reading stops when the
            // decoded data has no full row left.
            for (int i = 0; i < cnt && off + rowLen <= data.Length; i++, off += rowLen)
            {
                // A zero-width type field means every row is type 1; type 0 (free) rows are
                // skipped.
                long t = w0 == 0 ? 1 : ReadField(data, off, w0);
                long f2 = ReadField(data, off + w0, w1);
                long f3 = ReadField(data, off + w0 + w1, w2);
                int num = first + i;
                if (!_xref.ContainsKey(num))
                {
                    if (t == 1) _xref[num] = new XEntry { Type = 1, A = f2, B = (int)f3 };
                    else if (t == 2) _xref[num] = new XEntry { Type = 2, A = f2, B = (int)f3 };
                }
            }
        }
        MergeTrailer(s.Dict);
        if (s.Dict.Get("Prev") is PdfNumber prev) ReadXrefChain(prev.Long, visited);
    }

    /// <summary>
    /// Reads an n-byte big-endian field: bytes 01 2C give 300, and n of 0 gives 0.
    /// </summary>
    private static long ReadField(byte[] b, int start, int n)
    {
        long v = 0;
        for (int i = 0; i < n; i++) v = (v << 8) | b[start + i];
        return v;
    }

    private void DecryptObject(PdfObject o, int num, int gen)
    {
        if (o is PdfStream s)
        {
            // XRef streams keep their raw bytes; every other stream is decrypted with its object's
            // number and generation before its dictionary strings.
            if (s.Dict.NameValue("Type") != "XRef") s.Raw = _crypto!.Decrypt(s.Raw, num, gen);
            DecryptContainer(s.Dict, num, gen);
        }
        else DecryptContainer(o, num, gen);
    }

    /// <summary>
    /// Decrypts every string in nested dictionaries and arrays in place with the owning object's
    /// key; numbers, names and references are left as they are.
    /// </summary>
    private void DecryptContainer(PdfObject o, int num, int gen)
    {
        if (o is PdfDict d)
        {
            foreach (var kv in new List<KeyValuePair<string, PdfObject>>(d.Items))
            {
                if (kv.Value is PdfString ps) ps.Bytes = _crypto!.Decrypt(ps.Bytes, num, gen);
                else DecryptContainer(kv.Value, num, gen);
            }
        }
        else if (o is PdfArray a)
        {
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] is PdfString ps) ps.Bytes = _crypto!.Decrypt(ps.Bytes, num, gen);
                else DecryptContainer(a[i], num, gen);
            }
        }
    }

    private void MergeTrailer(PdfDict t)
    {
        foreach (var kv in t.Items)
        {
            // Xref-stream and stream-only keys are excluded so they never reach the merged
            // trailer; any other key is copied only when the trailer lacks it.
            if (kv.Key is "Prev" or "XRefStm" or "Type" or "W" or "Index" or "Filter" or "DecodeParms" or "Length") continue;
            if (!R.Trailer.Has(kv.Key)) R.Trailer.Set(kv.Key, kv.Value);
        }
    }

    // ------------------------------------------------------------------ object-toegang

    private void LoadObjectsFromXref()
    {
        // First pass: normal objects by offset; an unreadable object becomes a warning and the
        // loop continues.
        foreach (var kv in _xref)
        {
            if (kv.Value.Type != 1) continue;
            try
            {
                P = (int)SeekObjectStart(kv.Value.A);
                PdfObject val = ParseIndirectHere(out int num, out int gen);
                // The object is stored under the number found in the file, not the xref key, so a
                // misplaced offset still yields the right object.
                if (num != kv.Key) R.Warnings.Add("objectnummer op offset wijkt af: verwacht "
                    + kv.Key + ", gevonden " + num);
                if (!R.Objects.ContainsKey(num))
                {
                    // Objects later taken from object streams do not pass through here; only their
                    // containing stream is decrypted.
                    if (_crypto != null && num != _encryptObjNum) DecryptObject(val, num, gen);
                    R.Objects[num] = val;
                    R.Gens[num] = gen;
                }
            }
            catch (Exception ex)
            {
                R.Warnings.Add("object " + kv.Key + " onleesbaar: " + ex.Message);
            }
        }
        // Compressed entries are grouped by containing stream so each stream is decoded once; this
        // must follow the first pass because LoadObjStm reads the stream from R.Objects.
        var groups = new Dictionary<long, Dictionary<int, int>>();
        foreach (var kv in _xref)
        {
            if (kv.Value.Type != 2) continue;
            if (!groups.TryGetValue(kv.Value.A, out Dictionary<int, int>? g))
            {
                g = new Dictionary<int, int>();
                groups[kv.Value.A] = g;
            }
            g[kv.Key] = kv.Value.B;
        }
        foreach (var kv in groups)
        {
            try { LoadObjStm((int)kv.Key, kv.Value); }
            catch (Exception ex) { R.Warnings.Add("object stream " + kv.Key + " onleesbaar: " + ex.Message); }
        }
    }

    private void LoadObjStm(int streamNum, Dictionary<int, int> wanted)
    {
        // The object stream must already be loaded as a normal object by the first pass.
        if (!R.Objects.TryGetValue(streamNum, out PdfObject? so))
            throw new PdfException("stream-object " + streamNum + " ontbreekt");
        if (so is not PdfStream s)
            throw new PdfException("object " + streamNum + " is geen stream");
        // Filter parameters may be references, which are resolved against the objects loaded so
        // far.
        byte[] data = s.GetDecoded(o => Resolve(o));
        int n = s.Dict.IntValue("N", 0);
        int first = s.Dict.IntValue("First", 0);
        // /N is bounded by the data length before the header arrays are allocated.
        if (n < 0 || n > data.Length)
            throw new PdfException("ongeldige /N in object stream " + streamNum);
        // A separate parser over the decoded bytes leaves this instance's cursor untouched; the
        // header holds N pairs of object number and offset relative to /First. With First 10 and
        // "7 0 8 15", object 8 is read at byte 25.
        var p = new PdfParser(data, "");
        var nums = new int[n]; var offs = new int[n];
        p.P = 0;
        for (int i = 0; i < n; i++)
        {
            p.SkipWs(); nums[i] = (int)p.ReadInteger();
            p.SkipWs(); offs[i] = (int)p.ReadInteger();
        }
        for (int i = 0; i < n; i++)
        {
            int num = nums[i];
            // Only objects the xref assigns to this stream and not already loaded are parsed.
            if (!wanted.ContainsKey(num) || R.Objects.ContainsKey(num)) continue;
            p.P = first + offs[i];
            PdfObject v = p.ParseValue();
            R.Objects[num] = v;
            // Objects in object streams always have generation 0.
            R.Gens[num] = 0;
        }
    }

    private PdfObject Resolve(PdfObject o)
    {
        return Refs.Deref(R.Objects, o);
    }

    // ------------------------------------------------------------------ noodscan

    private void RebuildByScan()
    {
        // Finds "obj" followed by whitespace or a delimiter, then walks back over whitespace,
        // generation digits, whitespace and object-number digits; "\n12 0 obj" yields object 12,
        // generation 0. Later copies overwrite earlier ones, so the last definition in the file
        // wins.
        for (int i = 0; i + 3 < D.Length; i++)
        {
            if (D[i] != 'o' || D[i + 1] != 'b' || D[i + 2] != 'j') continue;
            if (i + 3 < D.Length && !(Lexing.IsWs(D[i + 3]) || Lexing.IsDelim(D[i + 3]))) continue;
            int k = i - 1;
            while (k >= 0 && Lexing.IsWs(D[k])) k--;
            int genEnd = k + 1;
            while (k >= 0 && Lexing.IsDigit(D[k])) k--;
            // A generation number is required; "obj" preceded by no digits is not a header.
            if (k + 1 == genEnd) continue;
            while (k >= 0 && Lexing.IsWs(D[k])) k--;
            int numEnd = k + 1;
            while (k >= 0 && Lexing.IsDigit(D[k])) k--;
            int numStart = k + 1;
            if (numStart == numEnd) continue;
            // The object number must start the file or follow whitespace or a delimiter.
            if (k >= 0 && !(Lexing.IsWs(D[k]) || Lexing.IsDelim(D[k]))) continue;
            try
            {
                P = numStart;
                PdfObject val = ParseIndirectHere(out int num, out int gen);
                if (_crypto != null && num != _encryptObjNum) DecryptObject(val, num, gen);
                R.Objects[num] = val;
                R.Gens[num] = gen;
                // Continues after the parsed object so "obj" inside its stream data is not scanned
                // again; a failed parse just moves on to the next byte.
                i = P - 1;
            }
            catch (Exception) { }
        }
        var trailers = new List<PdfDict>();
        // Collects every parsable trailer dictionary in file order.
        for (int i = 0; i + 7 < D.Length; i++)
        {
            if (!Match(i, "trailer")) continue;
            try
            {
                P = i + 7;
                SkipWs();
                if (ParseValue() is PdfDict t) trailers.Add(t);
            }
            catch (Exception) { }
        }
        // Merged from last to first, so the last trailer in the file supplies each key.
        for (int i = trailers.Count - 1; i >= 0; i--) MergeTrailer(trailers[i]);
        // Without a trailer /Root, the first catalog dictionary met in R.Objects becomes /Root;
        // xref-stream dictionaries met along the way contribute their trailer keys.
        if (!R.Trailer.Has("Root"))
        {
            foreach (var kv in R.Objects)
            {
                if (kv.Value is PdfDict d && d.NameValue("Type") == "Catalog")
                {
                    R.Trailer.Set("Root", new PdfRef(kv.Key, R.Gens.GetValueOrDefault(kv.Key)));
                    break;
                }
                if (kv.Value is PdfStream s2 && s2.Dict.NameValue("Type") == "XRef") MergeTrailer(s2.Dict);
            }
        }
    }

    // ------------------------------------------------------------------ tokens / objecten

    private PdfObject ParseIndirectHere(out int num, out int gen)
    {
        // Reads "num gen obj" and the value; for a stream it also reads the data and leaves P
        // after "endstream". "endobj" is never consumed.
        SkipWs();
        num = (int)ReadInteger();
        gen = (int)ReadInteger();
        SkipWs();
        if (!Match(P, "obj")) throw new PdfException("'obj' verwacht");
        P += 3;
        PdfObject val = ParseValue();
        SkipWs();
        if (Match(P, "stream"))
        {
            if (val is not PdfDict d) throw new PdfException("stream zonder dictionary");
            P += 6;
            // Skips a single end-of-line after "stream": CRLF, CR or LF.
            if (P < D.Length && D[P] == '\r') P++;
            if (P < D.Length && D[P] == '\n') P++;
            int dataStart = P;
            byte[] raw = ReadStreamData(d, dataStart);
            return new PdfStream(d, raw);
        }
        return val;
    }

    private byte[] ReadStreamData(PdfDict d, int start)
    {
        // A direct /Length is used only when "endstream" follows it after whitespace; an indirect
        // or wrong length falls back to searching.
        if (d.Get("Length") is PdfNumber ln)
        {
            long len = ln.Long;
            if (len >= 0 && start + len <= D.Length)
            {
                int endstreamPos = (int)(start + len);
                while (endstreamPos < D.Length && Lexing.IsWs(D[endstreamPos])) endstreamPos++;
                if (Match(endstreamPos, "endstream"))
                {
                    byte[] raw = new byte[len];
                    Array.Copy(D, start, raw, 0, (int)len);
                    P = endstreamPos + 9;
                    return raw;
                }
            }
        }
        // Fallback: data ends at the first "endstream", minus one preceding LF, CR or CRLF, and
        // /Length is rewritten to the byte count actually taken.
        for (int i = start; i + 9 <= D.Length; i++)
        {
            if (D[i] != 'e' || !Match(i, "endstream")) continue;
            int end = i;
            if (end > start && D[end - 1] == '\n') end--;
            if (end > start && D[end - 1] == '\r') end--;
            byte[] raw = new byte[end - start];
            Array.Copy(D, start, raw, 0, end - start);
            d.Set("Length", new PdfNumber(raw.Length));
            P = i + 9;
            return raw;
        }
        throw new PdfException("endstream niet gevonden");
    }

    /// <summary>
    /// Chooses the value type from the first byte after whitespace and comments.
    /// </summary>
    public PdfObject ParseValue()
    {
        SkipWs();
        if (P >= D.Length) throw new PdfException("onverwacht einde van bestand");
        byte c = D[P];
        switch (c)
        {
            case (byte)'/': return ParseName();
            case (byte)'(': return ParseLiteralString();
            case (byte)'<':
                // "<<" opens a dictionary, a single "<" a hex string.
                if (P + 1 < D.Length && D[P + 1] == '<') return ParseDict();
                return ParseHexString();
            case (byte)'[': return ParseArray();
            default:
                if (Lexing.IsDigit(c) || c == '+' || c == '-' || c == '.') return ParseNumberOrRef();
                if (Match(P, "true")) { P += 4; return PdfBool.True; }
                if (Match(P, "false")) { P += 5; return PdfBool.False; }
                if (Match(P, "null")) { P += 4; return PdfNull.Instance; }
                throw new PdfException("onverwacht teken '" + (char)c + "' op positie " + P);
        }
    }

    private PdfObject ParseNumberOrRef()
    {
        bool real;
        double d = ReadNumber(out real);
        // A non-negative integer may begin "num gen R", so two tokens are looked ahead; "12 0 R"
        // becomes a reference, while in "[1 2 3]" P is restored to just after the 1.
        if (!real && d >= 0 && d == Math.Floor(d))
        {
            int p2 = P;
            SkipWs();
            if (P < D.Length && Lexing.IsDigit(D[P]))
            {
                bool genReal;
                double g = ReadNumber(out genReal);
                if (!genReal)
                {
                    SkipWs();
                    // The R must end at whitespace, a delimiter or end of data.
                    if (P < D.Length && D[P] == 'R' && (P + 1 >= D.Length || Lexing.IsWs(D[P + 1]) || Lexing.IsDelim(D[P + 1])))
                    {
                        P++;
                        return new PdfRef((int)d, (int)g);
                    }
                }
            }
            P = p2;
        }
        return new PdfNumber(d, real);
    }

    private PdfName ParseName()
    {
        P++;
        var sb = new StringBuilder();
        while (P < D.Length)
        {
            byte c = D[P];
            if (Lexing.IsWs(c) || Lexing.IsDelim(c)) break;
            P++;
            // "#xx" decodes one byte, so "/A#20B" becomes "A B"; an invalid escape keeps '#'
            // literally.
            if (c == '#' && P + 1 < D.Length)
            {
                int hi = Lexing.HexVal(D[P]), lo = Lexing.HexVal(D[P + 1]);
                if (hi >= 0 && lo >= 0) { sb.Append((char)((hi << 4) | lo)); P += 2; continue; }
            }
            sb.Append((char)c);
        }
        return new PdfName(sb.ToString());
    }

    private PdfString ParseLiteralString()
    {
        P++;
        var bytes = new List<byte>();
        // Unescaped parentheses are counted, so balanced pairs stay in the string; at end of data
        // the bytes read so far are returned.
        int depth = 1;
        while (P < D.Length)
        {
            byte c = D[P++];
            if (c == '\\')
            {
                if (P >= D.Length) break;
                byte e = D[P++];
                switch (e)
                {
                    case (byte)'n': bytes.Add(10); break;
                    case (byte)'r': bytes.Add(13); break;
                    case (byte)'t': bytes.Add(9); break;
                    case (byte)'b': bytes.Add(8); break;
                    case (byte)'f': bytes.Add(12); break;
                    case (byte)'(': bytes.Add((byte)'('); break;
                    case (byte)')': bytes.Add((byte)')'); break;
                    case (byte)'\\': bytes.Add((byte)'\\'); break;
                    // A backslash before an end-of-line continues the string and adds nothing.
                    case (byte)'\r':
                        if (P < D.Length && D[P] == '\n') P++;
                        break;
                    case (byte)'\n': break;
                    default:
                        // Up to three octal digits: "\053" gives 43; values above 255 keep only
                        // their low byte.
                        if (e >= '0' && e <= '7')
                        {
                            int val = e - '0';
                            for (int i = 0; i < 2 && P < D.Length && D[P] >= '0' && D[P] <= '7'; i++)
                                val = val * 8 + (D[P++] - '0');
                            bytes.Add((byte)val);
                        }
                        else bytes.Add(e);
                        break;
                }
                continue;
            }
            if (c == '(') { depth++; bytes.Add(c); }
            else if (c == ')') { depth--; if (depth == 0) break; bytes.Add(c); }
            else if (c == '\r') { if (P < D.Length && D[P] == '\n') P++; bytes.Add(10); }
            else bytes.Add(c);
        }
        return new PdfString(bytes.ToArray(), false);
    }

    private PdfString ParseHexString()
    {
        P++;
        var bytes = new List<byte>();
        // hi holds a pending nibble; non-hex bytes, including whitespace, are skipped.
        int hi = -1;
        while (P < D.Length)
        {
            byte c = D[P++];
            if (c == '>') break;
            int v = Lexing.HexVal(c);
            if (v < 0) continue;
            if (hi < 0) hi = v;
            else { bytes.Add((byte)((hi << 4) | v)); hi = -1; }
        }
        // An odd digit count is padded with zero: "<ABC>" gives AB C0.
        if (hi >= 0) bytes.Add((byte)(hi << 4));
        return new PdfString(bytes.ToArray(), true);
    }

    private PdfArray ParseArray()
    {
        P++;
        var arr = new PdfArray();
        while (true)
        {
            SkipWs();
            // Running out of data before ']' throws.
            if (P >= D.Length) throw new PdfException("array niet afgesloten");
            if (D[P] == ']') { P++; break; }
            arr.Add(ParseValue());
        }
        return arr;
    }

    private PdfDict ParseDict()
    {
        P += 2;
        var d = new PdfDict();
        while (true)
        {
            SkipWs();
            if (P >= D.Length) throw new PdfException("dictionary niet afgesloten");
            if (D[P] == '>' && P + 1 < D.Length && D[P + 1] == '>') { P += 2; break; }
            if (D[P] != '/') throw new PdfException("naam verwacht als dictionary-sleutel");
            PdfName key = ParseName();
            PdfObject val = ParseValue();
            d.Set(key.Value, val);
        }
        return d;
    }

    private void SkipWs()
    {
        while (P < D.Length)
        {
            byte c = D[P];
            if (Lexing.IsWs(c)) { P++; continue; }
            // A comment counts as whitespace up to the next CR or LF.
            if (c == '%') { while (P < D.Length && D[P] != '\n' && D[P] != '\r') P++; continue; }
            break;
        }
    }

    /// <summary>
    /// Skips whitespace, takes an optional sign and requires at least one digit.
    /// </summary>
    private long ReadInteger()
    {
        SkipWs();
        bool neg = false;
        if (P < D.Length && (D[P] == '-' || D[P] == '+')) { neg = D[P] == '-'; P++; }
        long v = 0;
        int start = P;
        while (P < D.Length && Lexing.IsDigit(D[P])) v = v * 10 + (D[P++] - '0');
        if (P == start) throw new PdfException("getal verwacht op positie " + P);
        return neg ? -v : v;
    }

    /// <summary>
    /// Does not skip whitespace or check for end of data; callers position P first. "-.5" gives
    /// -0.5 with real set, and a bare "." gives 0.
    /// </summary>
    private double ReadNumber(out bool real)
    {
        bool neg = false;
        if (D[P] == '-' || D[P] == '+') { neg = D[P] == '-'; P++; }
        double v = 0;
        real = false;
        while (P < D.Length && Lexing.IsDigit(D[P])) v = v * 10 + (D[P++] - '0');
        if (P < D.Length && D[P] == '.')
        {
            real = true; P++;
            double f = 0.1;
            while (P < D.Length && Lexing.IsDigit(D[P])) { v += (D[P++] - '0') * f; f *= 0.1; }
        }
        return neg ? -v : v;
    }

    // ------------------------------------------------------------------ content-streams

    /// <summary>Lexer over een content-stream (ContentTokenizer), met dezelfde naam-, string- en getalregels.</summary>
    internal static PdfParser VoorInhoud(byte[] data) => new PdfParser(data, "");

    /// <summary>Leest de naam, (hex)string of het getal op pos; pos komt erachter te staan.</summary>
    internal PdfObject LeesOperand(ref int pos)
    {
        // Chooses the reader by the first byte; anything other than '/', '(' or '<' is read as a
        // number.
        P = pos;
        byte c = D[P];
        PdfObject o = c == '/' ? ParseName() : c == '(' ? ParseLiteralString() : c == '<' ? ParseHexString() : new PdfNumber(ReadNumber(out bool real), real);
        pos = P;
        return o;
    }
}

/// <summary>
/// Shared encodings for the code page 1252 and ISO-8859-1 character sets.
/// </summary>
internal static class PdfText
{
    public static readonly Encoding WinAnsi = Encoding.GetEncoding(1252);
    public static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
}
