/*
 * Decodes PDF stream data by reading a stream dictionary's /Filter and /DecodeParms into parallel
 * lists of filter names and parameter dictionaries, then running each filter in order. Flate, LZW
 * and Brotli steps also undo a predictor. The same chain reader drives two rewrites: NaarBrotli
 * turns an empty chain or a leading Flate into Brotli, and TranscodeerBrotli decodes through the
 * last Brotli step and re-encodes as Flate. Both rewrites change the dictionary in place through
 * ZetKeten, so the returned bytes belong with the changed dictionary.
 */
using System.IO.Compression;

namespace TalbeNia.Cos;

/// <summary>
/// Streamfilters: decoderen van de /Filter-keten (met predictors), Flate-compressie en het
/// transcoderen van en naar Brotli (/BrotliDecode, PDF 2.0).
/// </summary>
internal static class Filters
{
    /// <summary>Past de hele /Filter-keten toe; gooit bij een filter dat niet ondersteund wordt.</summary>
    public static byte[] Decodeer(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
    {
        // keten and parms always have the same length, and parms[i] belongs to keten[i]; an empty
        // chain returns raw unchanged.
        List<string> keten = Keten(dict, resolve, out List<PdfDict> parms);
        byte[] data = raw;
        for (int i = 0; i < keten.Count; i++) data = Stap(keten[i], data, parms[i]);
        return data;
    }

    /// <summary>zlib-gegevens (RFC 1950), zoals /FlateDecode ze verwacht.</summary>
    public static byte[] FlateEncode(byte[] data)
    {
        using var uit = new MemoryStream();
        // leaveOpen lets the inner using dispose the zlib stream, which writes its final block and
        // checksum, before ToArray reads uit.
        using (var z = new ZLibStream(uit, CompressionLevel.Optimal, true)) z.Write(data, 0, data.Length);
        return uit.ToArray();
    }

    /// <summary>Zet een ongefilterde of Flate-stream om naar Brotli; andere streams blijven zoals ze zijn.
    /// Predictor-parameters blijven gelden: /BrotliDecode kent dezelfde als /FlateDecode.</summary>
    public static byte[] NaarBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
    {
        List<string> keten = Keten(dict, resolve, out List<PdfDict> parms);
        byte[] plain;
        if (keten.Count == 0)
        {
            // Unfiltered bytes are already plain, so Brotli becomes the only filter, without
            // parameters.
            plain = raw;
            keten.Add("BrotliDecode");
            parms.Add(null);
        }
        else if (keten[0] == "FlateDecode")
        {
            // Only Inflate is run, not Stap, so a predictor stays applied and the existing
            // DecodeParms still describe the bytes Brotli will return; any later filters stay in
            // the chain.
            plain = Inflate(raw);
            keten[0] = "BrotliDecode";
        }
        else return raw;
        // Reached only when the chain changes; any other leading filter returned raw with the
        // dictionary untouched.
        ZetKeten(dict, keten, parms);
        return BrotliEncode(plain);
    }

    public static bool BevatBrotli(PdfDict dict, Func<PdfObject, PdfObject> resolve)
    {
        return Keten(dict, resolve, out _).Contains("BrotliDecode");
    }

    /// <summary>Vervangt de keten tot en met het laatste /BrotliDecode door /FlateDecode (PDF 1.7 kent geen Brotli).</summary>
    public static byte[] TranscodeerBrotli(PdfDict dict, byte[] raw, Func<PdfObject, PdfObject> resolve)
    {
        List<string> keten = Keten(dict, resolve, out List<PdfDict> parms);
        // Example: [ASCII85Decode, BrotliDecode] gives laatste 1, both steps are decoded, and the
        // chain becomes [FlateDecode] with DecodeParms removed.
        int laatste = keten.LastIndexOf("BrotliDecode");
        if (laatste < 0) return raw;
        byte[] plain = raw;
        // Stap also undoes each step's predictor, which is why the new FlateDecode gets null
        // parameters.
        for (int i = 0; i <= laatste; i++) plain = Stap(keten[i], plain, parms[i]);
        keten.RemoveRange(0, laatste + 1);
        parms.RemoveRange(0, laatste + 1);
        keten.Insert(0, "FlateDecode");
        parms.Insert(0, null);
        ZetKeten(dict, keten, parms);
        return FlateEncode(plain);
    }

    // ------------------------------------------------------------------ keten

    private static PdfObject Los(PdfObject o, Func<PdfObject, PdfObject> resolve) => resolve != null ? resolve(o) : o;

    /// <summary>Filternamen met per filter zijn /DecodeParms-dictionary (of null).</summary>
    private static List<string> Keten(PdfDict dict, Func<PdfObject, PdfObject> resolve, out List<PdfDict> parms)
    {
        var namen = new List<string>();
        parms = new List<PdfDict>();
        // Filter and DecodeParms may themselves be indirect objects, as may each array entry
        // below.
        PdfObject f = Los(dict.Get("Filter"), resolve);
        PdfObject p = Los(dict.Get("DecodeParms"), resolve);
        var filters = new List<PdfObject>();
        // An absent Filter, or one that is neither array nor name, gives an empty chain.
        if (f is PdfArray fa) filters.AddRange(fa.Items);
        else if (f is PdfName) filters.Add(f);
        for (int i = 0; i < filters.Count; i++)
        {
            if (Los(filters[i], resolve) is not PdfName n) throw new PdfException("ongeldige /Filter");
            namen.Add(n.Value);
            // An array of parameters is matched by index, with missing entries null; a single
            // non-array value only applies to the first filter.
            PdfObject pi = p is PdfArray pa ? (i < pa.Count ? Los(pa[i], resolve) : null) : (i == 0 ? p : null);
            // Entries that are not dictionaries, such as PdfNull, become null.
            parms.Add(pi as PdfDict);
        }
        return namen;
    }

    private static void ZetKeten(PdfDict dict, List<string> namen, List<PdfDict> parms)
    {
        if (namen.Count == 1) dict.Set("Filter", new PdfName(namen[0]));
        else dict.Set("Filter", new PdfArray(namen.Select(n => (PdfObject)new PdfName(n)).ToArray()));
        // TrueForAll is also true for an empty list; null slots in an array are written as PdfNull
        // so indexes stay aligned.
        if (parms.TrueForAll(x => x == null)) dict.Remove("DecodeParms");
        else if (parms.Count == 1) dict.Set("DecodeParms", parms[0]);
        else dict.Set("DecodeParms", new PdfArray(parms.Select(x => (PdfObject)x ?? PdfNull.Instance).ToArray()));
    }

    private static byte[] Stap(string filter, byte[] data, PdfDict parms)
    {
        switch (filter)
        {
            case "FlateDecode": return Predictor(Inflate(data), parms);
            // EarlyChange defaults to 1 when absent.
            case "LZWDecode": return Predictor(Lzw(data, parms != null ? parms.IntValue("EarlyChange", 1) : 1), parms);
            case "BrotliDecode": return Predictor(BrotliDecode(data), parms);
            case "ASCIIHexDecode": return AsciiHex(data);
            case "ASCII85Decode": return Ascii85(data);
            case "RunLengthDecode": return RunLength(data);
            default: throw new PdfException("filter niet ondersteund: " + filter);
        }
    }

    // ------------------------------------------------------------------ decoders

    private static byte[] Inflate(byte[] data)
    {
        using var uit = new MemoryStream();
        try
        {
            // Truncated data keeps what was inflated so far; if nothing was read the exception
            // still propagates.
            using var z = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
            z.CopyTo(uit);
        }
        catch (InvalidDataException) when (uit.Length > 0)
        {
            // afgebroken stream: wat al gelezen is telt
        }
        return uit.ToArray();
    }

    private static byte[] BrotliDecode(byte[] data)
    {
        using var uit = new MemoryStream();
        using (var b = new BrotliStream(new MemoryStream(data), CompressionMode.Decompress)) b.CopyTo(uit);
        return uit.ToArray();
    }

    private static byte[] BrotliEncode(byte[] data)
    {
        var buf = new byte[BrotliEncoder.GetMaxCompressedLength(data.Length)];
        // Quality 9 with a 22-bit window; the buffer is sized to the maximum compressed length.
        if (!BrotliEncoder.TryCompress(data, buf, out int n, 9, 22)) throw new PdfException("Brotli-compressie mislukt");
        return buf.AsSpan(0, n).ToArray();
    }

    /// <summary>LZW met codes van 9 tot 12 bits; EarlyChange 1 verbreedt de code één stap eerder.</summary>
    private static byte[] Lzw(byte[] data, int early)
    {
        using var uit = new MemoryStream();
        // Entries 0 to 255 are single bytes and 256 and 257 are null placeholders, so the first
        // new code is 258.
        var tabel = new List<byte[]>(4096);
        int breedte = 9, nbits = 0;
        long bits = 0;
        byte[] vorige = null;
        void Leeg()
        {
            tabel.Clear();
            for (int i = 0; i < 256; i++) tabel.Add(new[] { (byte)i });
            tabel.Add(null);   // 256: clear
            tabel.Add(null);   // 257: einde
            breedte = 9;
            vorige = null;
        }
        Leeg();
        foreach (byte b in data)
        {
            // Codes are read most significant bit first; masking off consumed bits keeps at most
            // breedte-1+8 bits in the long.
            bits = (bits << 8) | b;
            nbits += 8;
            while (nbits >= breedte)
            {
                int code = (int)(bits >> (nbits - breedte)) & ((1 << breedte) - 1);
                nbits -= breedte;
                bits &= (1L << nbits) - 1;
                if (code == 256) { Leeg(); continue; }
                // The end code returns at once; without it, leftover bits at the end of data are
                // dropped.
                if (code == 257) return uit.ToArray();
                byte[] invoer;
                // A code equal to the next free slot is the previous string plus its own first
                // byte.
                if (code < tabel.Count) invoer = tabel[code];
                else if (code == tabel.Count && vorige != null) invoer = [.. vorige, vorige[0]];
                else throw new PdfException("ongeldige LZW-code " + code);
                uit.Write(invoer);
                // Right after a clear vorige is null, so the first code adds no entry; the table
                // stops growing at 4096.
                if (vorige != null && tabel.Count < 4096) tabel.Add([.. vorige, invoer[0]]);
                vorige = invoer;
                // With early 1 the width grows once the table holds 511 entries (511+1 >= 512),
                // one code sooner than with early 0; it never exceeds 12 bits.
                if (tabel.Count + early >= (1 << breedte) && breedte < 12) breedte++;
            }
        }
        return uit.ToArray();
    }

    private static byte[] AsciiHex(byte[] data)
    {
        using var uit = new MemoryStream();
        int hoog = -1;
        foreach (byte c in data)
        {
            // '>' ends the data; an odd final digit is padded with 0, so "A>" gives 0xA0.
            if (c == '>') break;
            if (Lexing.IsWs(c)) continue;
            int v = Lexing.HexVal(c);
            if (v < 0) throw new PdfException("ongeldig teken in ASCIIHex-stream");
            if (hoog < 0) hoog = v;
            else { uit.WriteByte((byte)((hoog << 4) | v)); hoog = -1; }
        }
        if (hoog >= 0) uit.WriteByte((byte)(hoog << 4));
        return uit.ToArray();
    }

    private static byte[] Ascii85(byte[] data)
    {
        using var uit = new MemoryStream();
        var groep = new int[5];
        int n = 0;
        foreach (byte c in data)
        {
            // '~' starts the end marker; 'z' only abbreviates four zero bytes at a group start,
            // elsewhere it fails the range check.
            if (c == '~') break;
            if (Lexing.IsWs(c)) continue;
            if (c == 'z' && n == 0) { uit.Write(new byte[4]); continue; }
            if (c < '!' || c > 'u') throw new PdfException("ongeldig teken in ASCII85-stream");
            groep[n++] = c - '!';
            if (n == 5) { Groep85(uit, groep, 4); n = 0; }
        }
        // Een onvolledige laatste groep wordt aangevuld met 'u' en levert n-1 bytes.
        if (n > 1)
        {
            // Padding uses digit 84; a group of three digits yields two bytes, and a lone digit
            // yields none.
            for (int k = n; k < 5; k++) groep[k] = 84;
            Groep85(uit, groep, n - 1);
        }
        return uit.ToArray();
    }

    private static void Groep85(Stream uit, int[] groep, int aantal)
    {
        long v = 0;
        foreach (int x in groep) v = v * 85 + x;
        // The five digits form a base-85 number written big-endian; the byte casts keep only the
        // low 8 bits of each shift.
        for (int k = 0; k < aantal; k++) uit.WriteByte((byte)(v >> (24 - 8 * k)));
    }

    private static byte[] RunLength(byte[] data)
    {
        using var uit = new MemoryStream();
        int i = 0;
        while (i < data.Length)
        {
            // 0 to 127 copies n+1 literal bytes, clamped to what is left; 129 to 255 repeats the
            // next byte 257-n times, so 255 gives 2 copies; 128 ends.
            int n = data[i++];
            if (n == 128) break;
            if (n < 128)
            {
                int k = Math.Min(n + 1, data.Length - i);
                uit.Write(data, i, k);
                i += k;
            }
            else if (i < data.Length)
            {
                for (int k = 0; k < 257 - n; k++) uit.WriteByte(data[i]);
                i++;
            }
        }
        return uit.ToArray();
    }

    // ------------------------------------------------------------------ predictors

    private static byte[] Predictor(byte[] data, PdfDict p)
    {
        // Values below 2 mean no predictor; 2 is TIFF, and any higher value takes the PNG path.
        int predictor = p != null ? p.IntValue("Predictor", 1) : 1;
        if (predictor < 2) return data;
        int kleuren = p.IntValue("Colors", 1), bpc = p.IntValue("BitsPerComponent", 8), kolommen = p.IntValue("Columns", 1);
        // Bytes per row, rounded up: 3 colours of 8 bits over 100 columns gives 300.
        int rij = (kleuren * bpc * kolommen + 7) / 8;
        if (predictor == 2) return Tiff(data, kleuren, bpc, kolommen, rij);
        return Png(data, Math.Max(1, kleuren * bpc / 8), rij);
    }

    /// <summary>PNG-predictors (10-15): elke rij begint met zijn eigen filtertype.</summary>
    private static byte[] Png(byte[] data, int bpp, int rij)
    {
        using var uit = new MemoryStream();
        var vorige = new byte[rij];
        var huidige = new byte[rij];
        // Each row is preceded by its own filter-type byte, so rows are rij+1 bytes apart.
        for (int pos = 0; pos < data.Length; pos += rij + 1)
        {
            int type = data[pos];
            // A short last row is zero-filled in huidige but only its n real bytes are written.
            int n = Math.Min(rij, data.Length - pos - 1);
            Array.Clear(huidige);
            Array.Copy(data, pos + 1, huidige, 0, n);
            for (int i = 0; i < rij; i++)
            {
                // a is the byte one pixel left, b the byte above, c the byte above-left; before
                // the first row vorige is all zeros.
                int a = i >= bpp ? huidige[i - bpp] : 0, b = vorige[i], c = i >= bpp ? vorige[i - bpp] : 0;
                switch (type)
                {
                    // Types 0 and unknown values leave the row as stored.
                    case 1: huidige[i] += (byte)a; break;
                    case 2: huidige[i] += (byte)b; break;
                    case 3: huidige[i] += (byte)((a + b) / 2); break;
                    case 4: huidige[i] += (byte)Paeth(a, b, c); break;
                }
            }
            uit.Write(huidige, 0, n);
            (vorige, huidige) = (huidige, vorige);
        }
        return uit.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Ties go to a, then b, then c.
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }

    /// <summary>TIFF-predictor 2: elke component is het verschil met dezelfde component van de pixel ervoor.</summary>
    private static byte[] Tiff(byte[] data, int kleuren, int bpc, int kolommen, int rij)
    {
        var uit = (byte[])data.Clone();
        // Only complete rows are processed; a trailing partial row is returned as it came.
        for (int s = 0; s + rij <= uit.Length; s += rij)
        {
            if (bpc == 8)
            {
                for (int i = kleuren; i < rij; i++) uit[s + i] += uit[s + i - kleuren];
            }
            else if (bpc == 16)
            {
                for (int i = 2 * kleuren; i + 1 < rij; i += 2)
                {
                    // Components are big-endian 16-bit values; the sum is truncated to 16 bits
                    // when written back.
                    int v = ((uit[s + i] << 8) | uit[s + i + 1]) + ((uit[s + i - 2 * kleuren] << 8) | uit[s + i + 1 - 2 * kleuren]);
                    uit[s + i] = (byte)(v >> 8);
                    uit[s + i + 1] = (byte)v;
                }
            }
            else
            {
                // 1, 2 of 4 bits per component: optellen modulo 2^bpc
                int masker = (1 << bpc) - 1;
                // Left neighbours are tracked per component and start at zero for each row.
                var links = new int[kleuren];
                for (int x = 0; x < kolommen * kleuren; x++)
                {
                    // Components are packed from the most significant bit: with 4 bits, x=1 lands
                    // in the low nibble of the row's first byte.
                    int bit = x * bpc, at = s + bit / 8, schuif = 8 - bpc - bit % 8;
                    int v = (((uit[at] >> schuif) & masker) + links[x % kleuren]) & masker;
                    links[x % kleuren] = v;
                    uit[at] = (byte)((uit[at] & ~(masker << schuif)) | (v << schuif));
                }
            }
        }
        return uit;
    }
}
