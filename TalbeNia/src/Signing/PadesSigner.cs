/*
 * Signs a PDF by appending an incremental update after the original bytes, which are never
 * rewritten. SignCore loads the document and adds a signature object and a widget field. It links
 * the widget into the AcroForm and into the page's Annots, then serializes every changed or new
 * object, encrypting them with the source's crypto when the source is encrypted. After that it
 * writes a cross-reference section that points back to the old startxref. The signature object
 * goes first, with a zero-filled ByteRange and a hex Contents gap. Once the file is assembled,
 * only same-length overwrites follow: the ByteRange digits are filled in, the bytes outside the
 * gap go to the caller's sign function, and the returned CMS is written into the gap as hex.
 */
using System.Globalization;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.Signing;

/// <summary>
/// Digitaal ondertekenen via een incrementele update: de
/// <c>/Contents</c>-string krijgt een gereserveerde lengte
/// (<see cref="SignOptions.EstimatedSize"/> bytes) en wordt nadien opgevuld
/// met de werkelijke CMS-data.
/// <para>
/// De ondertekening zelf doet de aanroeper: deze klasse bouwt het document
/// (incrementele update), bepaalt de byteranges en geeft die bytes aan de
/// ondertekenfunctie.
/// </para>
/// </summary>
public static class PadesSigner
{
    /// <summary>Ondertekent <paramref name="pdf"/> met de door <paramref name="sign"/> gegeven handtekening.</summary>
    public static byte[] Sign(byte[] pdf, Func<byte[], byte[]> sign, SignOptions? opts = null)
    {
        // A null options object is replaced by a fresh SignOptions, so every setting takes that
        // class's default.
        opts ??= new SignOptions();
        return SignCore(pdf, opts, sign);
    }

    /// <summary>
    /// Opbouw van de ondertekende bytes: het origineel, een nieuwe incrementele
    /// versie met het handtekeningveld en de plaatsvervanger voor het
    /// handtekeningobject (versleuteld met de versleuteling van het origineel
    /// als dat versleuteld is), de bijgewerkte cross-reference en trailer.
    /// </summary>
    private static byte[] SignCore(byte[] pdf, SignOptions opts, Func<byte[], byte[]> sign)
    {
        // Bij een versleuteld origineel worden de nieuwe objecten met dezelfde
        // versleuteling geschreven.
        var doc = PdfDocument.Load(pdf, opts.Wachtwoord ?? "");
        // Both stay null for an unencrypted source, and each EncodeValue call below then writes
        // plain objects; encryptDict is also handed to WriteXref with the new section.
        PdfCrypto? crypto = doc.WasEncrypted ? doc.SourceCrypto : null;
        PdfObject? encryptDict = doc.WasEncrypted ? doc.BronEncrypt : null;

        if (doc.WasEncrypted)
        {
            if (crypto == null || encryptDict == null)
                throw new PdfException("Beveiligd document, maar de versleuteling is niet te herleiden");
        }

        // --- invoer en controle ---
        if (opts.PageIndex < 0 || opts.PageIndex >= doc.PageCount)
            throw new PdfException("Ongeldige paginakeuze voor het handtekeningveld");

        // The original's startxref is read from the raw bytes and passed to WriteXref, so the new
        // section can point back to the earlier cross-reference.
        long startxref = IncrementalWriter.FindStartxref(pdf);
        // The catalog's number is needed because the catalog is rewritten under that same number
        // below.
        int rootNum = ((PdfRef)doc.Trailer.Get("Root")!).Num;
        PdfDict catalog = doc.Catalog;
        PdfPage page = doc.Pages[opts.PageIndex];
        int pageNum = page.ObjNum;
        // Captured before any AddObject call, so the later loop can tell new objects (numbers
        // above oldMax) from ones that already existed.
        int oldMax = MaxObjNum(doc);

        // toWrite is sorted by object number, so the queued objects are written in ascending
        // order; newGens holds the generation each written object gets in the xref.
        var toWrite = new SortedDictionary<int, byte[]>();
        var newGens = new Dictionary<int, int>();

        // --- nieuwe objecten ---
        int sigObjNum = doc.AddObject(PdfNull.Instance);  // handtekeningobject
        // Both numbers are reserved with PdfNull so they exist now; the signature object is later
        // written as raw bytes, never through toWrite, while the field's real dictionary is
        // encoded further down.
        int fieldNum = doc.AddObject(PdfNull.Instance);   // widget-veld

        // --- AcroForm ---
        var acro = doc.ResolveDict(catalog.Get("AcroForm"));
        int acroNum;
        PdfObject? acroObj = catalog.Get("AcroForm");
        // An existing AcroForm is updated in place only when the catalog holds it by reference.
        // Otherwise the direct dictionary, or a new one if there is none, is stored as an
        // indirect object and linked from the catalog.
        if (acro != null && acroObj is PdfRef r) acroNum = r.Num;
        else
        {
            if (acro == null)
            {
                acro = new PdfDict();
                acro.Set("Fields", new PdfArray());
            }
            acroNum = doc.AddObject(acro);
            catalog.Set("AcroForm", new PdfRef(acroNum, 0));
        }
        // When Fields is missing or does not resolve to an array, a new array is set directly in
        // the AcroForm.
        var fields = doc.Resolve(acro.Get("Fields")) as PdfArray;
        if (fields == null)
        {
            fields = new PdfArray();
            acro.Set("Fields", fields);
        }
        // Existing /FT /Sig fields are counted before the new one is added: two such fields give
        // the name "Signature3".
        string fieldName = "Signature" + (CountSigFields(doc, fields) + 1);
        fields.Add(new PdfRef(fieldNum, 0));
        acro.Set("SigFlags", new PdfNumber(3)); // handtekeningen aanwezig + alleen toevoegen

        // --- widget-velddefinitie ---
        var field = new PdfDict();
        field.Set("FT", new PdfName("Sig"));
        field.Set("Type", new PdfName("Annot"));
        field.Set("Subtype", new PdfName("Widget"));
        field.Set("T", new PdfString(fieldName));
        field.Set("V", new PdfRef(sigObjNum, 0));
        field.Set("F", new PdfNumber(132)); // print + locked
        field.Set("P", new PdfRef(pageNum, 0));
        // A visible widget needs both an image and a four-number rect given as x, y, width,
        // height; for example, [50, 60, 200, 80] becomes Rect [50 60 250 140].
        if (opts.VisibleImage != null && opts.VisibleRect != null && opts.VisibleRect.Length == 4)
        {
            double x = opts.VisibleRect[0], y = opts.VisibleRect[1],
                   bw = opts.VisibleRect[2], bh = opts.VisibleRect[3];
            field.Set("Rect", new PdfArray(x, y, x + bw, y + bh));
            // The image and its appearance form get numbers above oldMax, so the loop over new
            // objects serializes them.
            int imgNum = PDFLibrary.EmbedImage(doc, opts.VisibleImage, out _, out _);
            int apNum = BuildAppearance(doc, imgNum, bw, bh);
            var ap = new PdfDict();
            ap.Set("N", new PdfRef(apNum, 0));
            field.Set("AP", ap);
        }
        else
        {
            field.Set("Rect", new PdfArray(0, 0, 0, 0)); // onzichtbaar widget
        }

        // --- pagina: Annots ---
        int changedPageObj = AddWidgetToAnnots(doc, page, fieldNum, toWrite, newGens, crypto);

        // --- serialiseren ---
        newGens[rootNum] = Gen(doc, rootNum);
        // An existing object keeps its current generation, because the update replaces it under
        // the same number.
        toWrite[rootNum] = PdfWriter.EncodeValue(catalog, crypto, rootNum, newGens[rootNum]);
        newGens[acroNum] = Gen(doc, acroNum);
        toWrite[acroNum] = PdfWriter.EncodeValue(acro, crypto, acroNum, newGens[acroNum]);
        // New objects always get generation 0.
        newGens[fieldNum] = 0;
        toWrite[fieldNum] = PdfWriter.EncodeValue(field, crypto, fieldNum, 0);
        // The page is queued unless it is the catalog or its number is already in toWrite.
        if (pageNum != rootNum && !toWrite.ContainsKey(pageNum))
        {
            newGens[pageNum] = Gen(doc, pageNum);
            toWrite[pageNum] = PdfWriter.EncodeValue(page.Dict, crypto, pageNum, newGens[pageNum]);
        }
        // Overige nieuwe objecten (afbeelding, weergave) worden ook
        // geserialiseerd.
        foreach (KeyValuePair<int, PdfObject> kv in doc.Objects)
        {
            // Only objects numbered above oldMax are written here, and only those that are not the
            // hand-written signature object, not already queued and not still a PdfNull
            // placeholder.
            if (kv.Key >= oldMax + 1 && kv.Key != sigObjNum && !toWrite.ContainsKey(kv.Key)
                && !(kv.Value is PdfNull))
            {
                toWrite[kv.Key] = PdfWriter.EncodeValue(kv.Value, crypto, kv.Key, 0);
                newGens[kv.Key] = 0;
            }
        }

        // --- incrementeel stuk ---
        var ms = new MemoryStream();
        // The original bytes are copied unchanged and the update follows them.
        ms.Write(pdf, 0, pdf.Length);
        // A newline is added when the file does not end in LF, so the first new object starts on
        // its own line.
        if (pdf.Length == 0 || pdf[pdf.Length - 1] != 0x0A) ms.WriteByte(0x0A);

        var offsets = new SortedDictionary<int, long>();

        // handtekeningobject: eerst placeholder (vaste posities voor patching)
        offsets[sigObjNum] = ms.Position;
        // The signature object is the first object in the update; its offset is recorded like any
        // other.
        newGens[sigObjNum] = 0;
        byte[] placeholderObj = BuildSigObjectPlaceholder(sigObjNum, opts, crypto);
        ms.Write(placeholderObj, 0, placeholderObj.Length);

        // Offsets are taken just before each object is written, so the xref entries match where
        // the objects land in ms.
        foreach (KeyValuePair<int, byte[]> kv in toWrite)
        {
            offsets[kv.Key] = ms.Position;
            IncrementalWriter.WriteObject(ms, kv.Key, newGens.ContainsKey(kv.Key) ? newGens[kv.Key] : 0, kv.Value);
        }
        // This offset becomes the new startxref; the size passed on is one above the highest
        // object number after the additions.
        long newXref = ms.Position;
        IncrementalWriter.WriteXref(ms, offsets, newGens, rootNum, startxref,
            MaxObjNum(doc) + 1, newXref, doc.Trailer.Get("ID"), encryptDict);

        // From here on, bytes are only overwritten at equal length, so the xref offsets stay
        // valid.
        byte[] full = ms.ToArray();

        // --- byteranges en CMS ---
        int objStart = (int)offsets[sigObjNum];
        // The search starts at the signature object, so a "/Contents <" in the original part
        // cannot match.
        int contentsPos = IndexOfContents(full, objStart);             // positie van '<'
        // The gap holds only '0' digits, so the first '>' after '<' is its end.
        int contentsEnd = Array.IndexOf(full, (byte)'>', contentsPos); // positie van '>'
        // Both brackets are left out of the signed data; for example, '<' at 1000, '>' at 17385
        // and a file length of 20000 give ByteRange [0 1000 17386 2614].
        int r1Len = contentsPos;
        int r2Start = contentsEnd + 1;
        int r2Len = full.Length - r2Start;
        // Patched before toSign is copied, because the ByteRange lies inside the first range and
        // must be covered by the signature.
        PatchByteRange(full, objStart, contentsPos, r1Len, r2Start, r2Len);
        byte[] toSign = new byte[r1Len + r2Len];
        Array.Copy(full, 0, toSign, 0, r1Len);
        Array.Copy(full, r2Start, toSign, r1Len, r2Len);
        byte[] cms = sign(toSign);
        // The hex digits between the brackets, halved, give EstimatedSize bytes; a shorter CMS
        // leaves its trailing '0' digits as padding.
        int avail = (contentsEnd - (contentsPos + 1)) / 2;
        if (cms.Length > avail)
            throw new PdfException("CMS-blok (" + cms.Length + " bytes) past niet in de gereserveerde ruimte ("
                + avail + "); verhoog EstimatedSize");
        // The CMS is written as hex starting right after '<'.
        WriteHexInto(full, contentsPos + 1, cms);
        return full;
    }

    /// <summary>Het handtekeningobject met gereserveerde /Contents-hex en /ByteRange.</summary>
    private static byte[] BuildSigObjectPlaceholder(int num, SignOptions opts, PdfCrypto? crypto)
    {
        // Without an explicit signing time, the local clock is used.
        DateTime dt = opts.SigningTime ?? DateTime.Now;
        // The Pades option selects the ETSI subfilter; otherwise the adbe.pkcs7.detached subfilter
        // is written.
        string subFilter = opts.Pades ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached";
        var sb = new StringBuilder();
        sb.Append(num).Append(" 0 obj\n<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /")
          .Append(subFilter).Append('\n');
        // Text values go through Tekst, so with an encrypted source they are encrypted under this
        // object number with generation 0.
        sb.Append("/M ").Append(Tekst(PdfDatum(dt), crypto, num)).Append('\n');
        if (!string.IsNullOrEmpty(opts.Name))
            sb.Append("/Name ").Append(Tekst(opts.Name, crypto, num)).Append('\n');
        if (!string.IsNullOrEmpty(opts.Reason))
            sb.Append("/Reason ").Append(Tekst(opts.Reason, crypto, num)).Append('\n');
        if (!string.IsNullOrEmpty(opts.Location))
            sb.Append("/Location ").Append(Tekst(opts.Location!, crypto, num)).Append('\n');
        if (!string.IsNullOrEmpty(opts.ContactInfo))
            sb.Append("/ContactInfo ").Append(Tekst(opts.ContactInfo!, crypto, num)).Append('\n');
        // Four 10-digit zero fields, matching Field's fixed width, so PatchByteRange can overwrite
        // them without changing the object's length.
        sb.Append("/ByteRange [0000000000 0000000000 0000000000 0000000000]\n");
        sb.Append("/Contents <");
        byte[] head = Latin1(sb.ToString());
        // Two hex digits are reserved per byte of EstimatedSize; the Contents string is written
        // raw and is never encrypted.
        byte[] zeros = new byte[opts.EstimatedSize * 2];
        for (int i = 0; i < zeros.Length; i++) zeros[i] = (byte)'0';
        byte[] tail = Latin1(">\n>>\nendobj\n");
        var obj = new byte[head.Length + zeros.Length + tail.Length];
        Array.Copy(head, 0, obj, 0, head.Length);
        Array.Copy(zeros, 0, obj, head.Length, zeros.Length);
        Array.Copy(tail, 0, obj, head.Length + zeros.Length, tail.Length);
        return obj;
    }

    /// <summary>Voegt de widget in de /Annots van de pagina; geeft het gewijzigde object terug (0 als inline).</summary>
    private static int AddWidgetToAnnots(PdfDocument doc, PdfPage page, int widgetNum,
        SortedDictionary<int, byte[]> toWrite, Dictionary<int, int> newGens, PdfCrypto? crypto)
    {
        var annotsObj = page.Dict.Get("Annots");
        var resolved = doc.Resolve(annotsObj);
        // An indirect Annots array is updated in its own object and queued; its number is
        // returned.
        if (annotsObj is PdfRef && resolved is PdfArray arr)
        {
            arr.Add(new PdfRef(widgetNum, 0));
            int anum = ((PdfRef)annotsObj).Num;
            newGens[anum] = Gen(doc, anum);
            toWrite[anum] = PdfWriter.EncodeValue(arr, crypto, anum, newGens[anum]);
            return anum;
        }
        // Otherwise the inline array is reused, or a new array replaces a missing value or a
        // reference to a non-array, and the page dictionary carries it.
        var inline = resolved as PdfArray ?? new PdfArray();
        inline.Add(new PdfRef(widgetNum, 0));
        page.Dict.Set("Annots", inline);
        return 0; // zit in het (aangepaste) pagina-object
    }

    /// <summary>
    /// Resolves each Fields entry and counts dictionaries whose FT is Sig; entries that do not
    /// resolve to a dictionary are ignored.
    /// </summary>
    private static int CountSigFields(PdfDocument doc, PdfArray fields)
    {
        int n = 0;
        foreach (PdfObject it in fields.Items)
        {
            PdfDict? d = doc.ResolveDict(it);
            if (d != null && d.NameValue("FT") == "Sig") n++;
        }
        return n;
    }

    /// <summary>Positie van het '&lt;' van de eerste /Contents-string vanaf <c>from</c>.</summary>
    private static int IndexOfContents(byte[] data, int from)
    {
        // A plain byte scan that returns the index of '<', the last byte of the pattern.
        byte[] pat = Latin1("/Contents <");
        for (int i = Math.Max(0, from); i + pat.Length <= data.Length; i++)
        {
            bool match = true;
            for (int k = 0; k < pat.Length; k++)
                if (data[i + k] != pat[k]) { match = false; break; }
            if (match) return i + pat.Length - 1; // positie van '<'
        }
        throw new PdfException("/Contents-plaatsvervanger niet gevonden");
    }

    /// <summary>10-cijferige nullen vervangen door de werkelijke byteranges.</summary>
    private static void PatchByteRange(byte[] data, int from, int before, int r1Len, int r2Start, int r2Len)
    {
        byte[] pat = Latin1("/ByteRange [");
        int valueStart = -1;
        // The scan stops at the Contents position, so it stays inside the signature object's
        // header.
        for (int i = Math.Max(0, from); i + pat.Length <= before; i++)
        {
            bool match = true;
            for (int k = 0; k < pat.Length; k++)
                if (data[i + k] != pat[k]) { match = false; break; }
            if (match) { valueStart = i + pat.Length; break; }
        }
        if (valueStart < 0) throw new PdfException("/ByteRange-plaatsvervanger niet gevonden");
        // The value is four 10-digit numbers with three spaces, the same 43 characters as the
        // placeholder.
        byte[] value = Latin1(Field(0) + " " + Field(r1Len) + " " + Field(r2Start) + " " + Field(r2Len));
        Array.Copy(value, 0, data, valueStart, value.Length);
    }

    /// <summary>
    /// Zero-pads to ten digits: 1000 becomes "0000001000".
    /// </summary>
    private static string Field(long v) => v.ToString("D10", CultureInfo.InvariantCulture);

    private static void WriteHexInto(byte[] data, int pos, byte[] cms)
    {
        for (int i = 0; i < cms.Length; i++)
        {
            // High nibble first, then low: byte 0x3A becomes '3' then 'A'.
            data[pos + i * 2] = (byte)"0123456789ABCDEF"[cms[i] >> 4];
            data[pos + i * 2 + 1] = (byte)"0123456789ABCDEF"[cms[i] & 0xF];
        }
    }

    /// <summary>
    /// The generation comes from the loaded table, or 0 when the number has no entry.
    /// </summary>
    private static int Gen(PdfDocument doc, int num)
    {
        int g;
        return doc.Gens.TryGetValue(num, out g) ? g : 0;
    }

    /// <summary>
    /// Gives the highest key in doc.Objects, or 0 when it is empty.
    /// </summary>
    private static int MaxObjNum(PdfDocument doc)
    {
        int max = 0;
        foreach (int n in doc.Objects.Keys) if (n > max) max = n;
        return max;
    }

    /// <summary>Formulier-XObject dat de afbeelding over het hele veld tekent.</summary>
    private static int BuildAppearance(PdfDocument doc, int imgNum, double fieldW, double fieldH)
    {
        var xo = new PdfDict();
        // The image is exposed under the resource name FBsig, which the content stream paints.
        xo.Set("FBsig", new PdfRef(imgNum, 0));
        var res = new PdfDict();
        res.Set("XObject", xo);
        var form = new PdfDict();
        form.Set("Type", new PdfName("XObject"));
        form.Set("Subtype", new PdfName("Form"));
        form.Set("FormType", new PdfNumber(1));
        form.Set("BBox", new PdfArray(0, 0, fieldW, fieldH));
        form.Set("Resources", res);
        // The cm matrix scales the unit-square image to the field: a 200 by 80 field gives "200 0
        // 0 80 0 0 cm".
        string content = N(fieldW) + " 0 0 " + N(fieldH) + " 0 0 cm\n/FBsig Do\n";
        PdfStream s = PdfStream.FromPlain(form, Latin1(content), true);
        return doc.AddObject(s);
    }

    /// <summary>
    /// Rounds to four decimals and drops trailing zeros: 12.50000 becomes "12.5".
    /// </summary>
    private static string N(double v) => Math.Round(v, 4)
        .ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>PDF-datum (D:...) met UTC-verschil.</summary>
    private static string PdfDatum(DateTime dt)
    {
        // A UTC value is converted to local time first, so the digits and the offset both refer to
        // the local zone.
        if (dt.Kind == DateTimeKind.Utc) dt = dt.ToLocalTime();
        TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(dt);
        char sign = off < TimeSpan.Zero ? '-' : '+';
        // Hours and minutes are made absolute separately after the sign is chosen: an offset of
        // -05:30 gives the suffix "-05'30'".
        return "D:" + dt.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
            + sign + Math.Abs(off.Hours).ToString("D2") + "'" + Math.Abs(off.Minutes).ToString("D2") + "'";
    }

    private static string Tekst(string s, PdfCrypto? c, int num)
    {
        // Encodes the value as a PDF string for object num, generation 0, then decodes it as
        // Latin-1 so each byte maps to one char and survives the later Latin1 encoding.
        byte[] enc = PdfWriter.EncodeValue(new PdfString(s), c, num, 0);
        return PdfText.Latin1.GetString(enc);
    }

    private static byte[] Latin1(string s) => PdfText.Latin1.GetBytes(s);
}
