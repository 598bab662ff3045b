using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Schrijft het COS-objectmodel terug als een geldig PDF-bestand met een klassieke xref-tabel.
    /// Streams worden met hun bestaande inhoud geschreven; optioneel worden ze naar Brotli
    /// getranscodeerd (PDF 2.0) en worden strings en streams versleuteld.
    /// </summary>
    public sealed class PdfWriter
    {
        private readonly MemoryStream _s = new MemoryStream();

        /// <summary>Transcodeer streams naar Brotli; vereist dat PDF 2.0 geschreven wordt.</summary>
        private bool _brotli;

        // Nummer en generatie van het indirecte object dat geschreven wordt,
        // zodat de versleuteling per object de juiste sleutel kan afleiden.
        private int _wNum, _wGen;

        /// <summary>Schrijf het bestand; indien een PdfCrypto meegegeven is, worden strings en streams versleuteld.</summary>
        public static byte[] Write(SortedDictionary<int, PdfObject> objects, Dictionary<int, int> generations, PdfDict trailer, PdfCrypto crypto, int encryptObjNum, bool brotli = false)
        {
            PdfWriter w = new PdfWriter();
            w._crypto = crypto;
            w._encryptObjNum = encryptObjNum;
            w._brotli = brotli;
            return w.Run(objects, generations, trailer);
        }

        private PdfCrypto _crypto;
        private int _encryptObjNum = -1;

        /// <summary>
        /// Serialiseert één object en geeft alleen de bytes ervan terug, zonder PDF-omhulsel.
        /// </summary>
        public static byte[] EncodeValue(PdfObject value)
        {
            PdfWriter w = new PdfWriter();
            w.WriteValue(value);
            return w._s.ToArray();
        }

        /// <summary>Serialiseert één object met versleuteling voor het opgegeven object-nummer en generatie.</summary>
        public static byte[] EncodeValue(PdfObject value, PdfCrypto crypto, int wNum, int wGen)
        {
            PdfWriter w = new PdfWriter();
            w._crypto = crypto;
            // Without a crypto object the number becomes -1, which makes Encrypting() false, so
            // the unencrypted overload never tries to encrypt.
            w._wNum = crypto != null ? wNum : -1;
            w._wGen = wGen;
            w.WriteValue(value);
            return w._s.ToArray();
        }

        private byte[] Run(SortedDictionary<int, PdfObject> objects, Dictionary<int, int> generations, PdfDict trailer)
        {
            _objects = objects;
            // Brotli streams need the 2.0 header. Otherwise the file is written as 1.7.
            Ascii(_brotli ? "%PDF-2.0\n" : "%PDF-1.7\n");
            // Binaire marker zodat tools het bestand als binair herkennen.
            _s.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 6);

            // Dubbele streams en identieke font-/ExtGState-woordenboeken detecteren: ze worden
            // eenmaal weggeschreven en alle verwijzingen wijzen naar de overlevende versie.
            _zelfde = DubbeleStreams(objects, generations);

            SortedDictionary<int, long> offsets = new SortedDictionary<int, long>();
            foreach (KeyValuePair<int, PdfObject> kv in objects)
            {
                // Duplicates get no offset and therefore no xref row. Every reference to them is
                // rewritten to the survivor.
                if (_zelfde.ContainsKey(kv.Key)) continue;   // duplicaat: de overlevende kopie wordt geschreven
                offsets[kv.Key] = _s.Position;
                int gen;
                if (!generations.TryGetValue(kv.Key, out gen)) gen = 0;
                // The current number and generation are kept so strings and streams nested in this
                // object are encrypted with this object's key.
                _wNum = kv.Key;
                _wGen = gen;
                Ascii(kv.Key.ToString(CultureInfo.InvariantCulture) + " " + gen.ToString(CultureInfo.InvariantCulture) + " obj\n");
                WriteValue(kv.Value);
                Ascii("\nendobj\n");
            }
            // Reset to -1 so the trailer (for example its ID strings) is written unencrypted.
            _wNum = -1;

            long startxref = _s.Position;
            int size = 0;
            // Size is the highest written number plus one. For objects 1 to 5 and 9 it is 10, even
            // though 6 to 8 have no row.
            foreach (int num in offsets.Keys) if (num >= size) size = num + 1;

            Ascii("xref\n");
            // Xref-tabel: opeenvolgende objectnummers vormen samen één subsectie.
            List<KeyValuePair<int, string>> rijen = new List<KeyValuePair<int, string>>();
            // Object 0 is the head of the free list, with generation 65535. Every row is exactly
            // 20 bytes including the two-character line end.
            rijen.Add(new KeyValuePair<int, string>(0, "0000000000 65535 f \n"));
            foreach (KeyValuePair<int, long> kv in offsets)
            {
                int gen;
                if (!generations.TryGetValue(kv.Key, out gen)) gen = 0;
                rijen.Add(new KeyValuePair<int, string>(kv.Key,
                    kv.Value.ToString("D10", CultureInfo.InvariantCulture) + " " + gen.ToString("D5", CultureInfo.InvariantCulture) + " n \n"));
            }
            int vi = 0;
            // Rows are grouped into runs of consecutive numbers. For keys 0,1,2,5,6 this writes
            // the subsections "0 3" and "5 2".
            while (vi < rijen.Count)
            {
                int j = vi;
                while (j + 1 < rijen.Count && rijen[j + 1].Key == rijen[j].Key + 1) j++;
                Ascii(rijen[vi].Key.ToString(CultureInfo.InvariantCulture) + " " + (j - vi + 1).ToString(CultureInfo.InvariantCulture) + "\n");
                for (int k = vi; k <= j; k++) Ascii(rijen[k].Value);
                vi = j + 1;
            }

            // Trailer: origineel, zonder Prev/XRefStm; Size wordt opnieuw bepaald.
            PdfDict tr = new PdfDict();
            foreach (KeyValuePair<string, PdfObject> kv in trailer.Items)
            {
                // There is only one table, so links to earlier xref sections or xref streams would
                // point at offsets that are no longer valid.
                if (kv.Key == "Prev" || kv.Key == "XRefStm" || kv.Key == "Size") continue;
                tr.Set(kv.Key, kv.Value);
            }
            tr.Set("Size", new PdfNumber(size));
            Ascii("trailer\n");
            WriteValue(tr);
            Ascii("\nstartxref\n" + startxref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");

            return _s.ToArray();
        }

        private void WriteValue(PdfObject v)
        {
            if (v == null || v is PdfNull) { Ascii("null"); return; }
            if (v is PdfBool) { Ascii(((PdfBool)v).Value ? "true" : "false"); return; }
            if (v is PdfNumber) { Ascii(v.ToString()); return; }
            if (v is PdfRef)
            {
                PdfRef r = (PdfRef)v;
                int nieuw;
                if (_zelfde != null && _zelfde.TryGetValue(r.Num, out nieuw))
                {
                    // Always generation 0, because objects with another generation are never
                    // merged.
                    Ascii(nieuw.ToString(CultureInfo.InvariantCulture) + " 0 R");  // duplicaat: naar het overlevende object
                }
                else Ascii(v.ToString());                                          // gewone verwijzing
                return;
            }
            if (v is PdfName) { WriteName((PdfName)v); return; }
            if (v is PdfString) { WriteString((PdfString)v); return; }
            if (v is PdfArray)
            {
                Ascii("[");
                PdfArray a = (PdfArray)v;
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) Ascii(" ");
                    WriteValue(a[i]);
                }
                Ascii("]");
                return;
            }
            if (v is PdfDict) { WriteDict((PdfDict)v); return; }
            if (v is PdfStream)
            {
                PdfStream ps = (PdfStream)v;
                byte[] data = ps.Raw;
                // PDF 2.0: naar Brotli; anders Brotli-streams terug transcoderen.
                if (_brotli) { data = Filters.NaarBrotli(ps.Dict, data, ResolveRef); ps.Raw = data; }
                else if (Filters.BevatBrotli(ps.Dict, ResolveRef)) { data = Filters.TranscodeerBrotli(ps.Dict, data, ResolveRef); ps.Raw = data; }
                if (Encrypting()) data = _crypto.Encrypt(data, _wNum, _wGen);
                // Length is set after encryption, because the ciphertext length can differ from
                // the plaintext length.
                ps.Dict.Set("Length", new PdfNumber(data.Length));
                WriteDict(ps.Dict);
                Ascii("\nstream\n");
                _s.Write(data, 0, data.Length);
                Ascii("\nendstream");
                return;
            }
            throw new PdfException("onbekend objecttype bij schrijven: " + v.GetType().Name);
        }

        private void WriteDict(PdfDict d)
        {
            Ascii("<<");
            bool first = true;
            foreach (KeyValuePair<string, PdfObject> kv in d.Items)
            {
                if (!first) Ascii(" ");
                first = false;
                WriteName(new PdfName(kv.Key));
                Ascii(" ");
                WriteValue(kv.Value);
            }
            Ascii(">>");
        }

        private void WriteName(PdfName n)
        {
            _s.WriteByte((byte)'/');
            string v = n.Value;
            for (int i = 0; i < v.Length; i++)
            {
                // Each character is written as a single byte. Delimiters, '#', '%', whitespace and
                // non-ASCII bytes become #XX, so a space becomes #20.
                byte b = (byte)v[i];
                if (b <= 0x20 || b == 0x23 || b >= 0x7F || b == 0x28 || b == 0x29 || b == 0x3C || b == 0x3E ||
                    b == 0x5B || b == 0x5D || b == 0x7B || b == 0x7D || b == 0x2F || b == 0x25)
                    Ascii("#" + b.ToString("X2", CultureInfo.InvariantCulture));
                else _s.WriteByte(b);
            }
        }

        private void WriteString(PdfString str)
        {
            byte[] b = str.Bytes;
            bool hexed = str.Hex;
            // Ciphertext holds arbitrary bytes, so encrypted strings are always written in hex
            // form.
            if (Encrypting()) { b = _crypto.Encrypt(b, _wNum, _wGen); hexed = true; }
            bool nonprintable = false;
            foreach (byte x in b)
                if (x < 0x20 && x != 0x09 && x != 0x0A && x != 0x0D) { nonprintable = true; break; }

            if (nonprintable || hexed)
            {
                Ascii("<");
                foreach (byte x in b) Ascii(x.ToString("X2", CultureInfo.InvariantCulture));
                Ascii(">");
                return;
            }
            _s.WriteByte((byte)'(');
            foreach (byte x in b)
            {
                // Parentheses and backslash are escaped so they cannot end the literal early or
                // start an escape sequence.
                if (x == (byte)'(' || x == (byte)')' || x == (byte)'\\') _s.WriteByte((byte)'\\');
                _s.WriteByte(x);
            }
            _s.WriteByte((byte)')');
        }

        /// <summary>
        /// Encryption only happens inside an indirect object, and never for the encryption
        /// dictionary itself, which must stay readable.
        /// </summary>
        private bool Encrypting() { return _crypto != null && _wNum >= 0 && _wNum != _encryptObjNum; }

        /// <summary>Zoekt dubbele streams en identieke Font-, FontDescriptor- en ExtGState-woordenboeken.
        /// Geeft per duplicaat het objectnummer van de overlevende versie terug. Kandidaten worden eerst op
        /// inhoud vergeleken en daarna herhaald op hun sleutel, tot er geen nieuwe duplicaten meer bijkomen.</summary>
        private static Dictionary<int, int> DubbeleStreams(SortedDictionary<int, PdfObject> objects, Dictionary<int, int> generations)
        {
            Dictionary<int, int> zelfde = new Dictionary<int, int>();
            List<KeyValuePair<int, PdfObject>> kandidaten = new List<KeyValuePair<int, PdfObject>>();
            foreach (KeyValuePair<int, PdfObject> kv in objects)
            {
                int gen;
                // Survivors are referenced with generation 0, so only generation-0 objects can
                // take part.
                if (generations.TryGetValue(kv.Key, out gen) && gen != 0) continue;   // generatie ongelijk aan 0: niet samenvoegen
                if (kv.Value is PdfStream) kandidaten.Add(kv);
                else
                {
                    PdfDict d = kv.Value as PdfDict;
                    string tp = d != null ? d.NameValue("Type") : null;
                    if (tp == "Font" || tp == "FontDescriptor" || tp == "ExtGState") kandidaten.Add(kv);
                }
            }
            // With fewer than two candidates, no merging is possible.
            if (kandidaten.Count < 2) return zelfde;

            // Stap 1 (basis): alleen streams met dezelfde SHA-256 van de inhoud zijn vergelijkbaar.
            Dictionary<int, string> basis = new Dictionary<int, string>();
            using (SHA256 sha = SHA256.Create())
            {
                foreach (KeyValuePair<int, PdfObject> kv in kandidaten)
                {
                    PdfStream s = kv.Value as PdfStream;
                    // Streams get their hash plus length, and dictionaries get "D". A stream can
                    // therefore never match a dictionary.
                    basis[kv.Key] = s != null ? "S" + Convert.ToBase64String(sha.ComputeHash(s.Raw)) + ":" + s.Raw.Length.ToString() : "D";
                }
            }

            // Stap 2: sleutels herhaald berekenen, met verwijzingen naar reeds gevonden duplicaten.
            for (int ronde = 0; ronde < 8; ronde++)
            {
                Dictionary<string, int> sleutels = new Dictionary<string, int>(StringComparer.Ordinal);
                int nieuw = 0;
                foreach (KeyValuePair<int, PdfObject> kv in kandidaten)
                {
                    // Objects already merged are left out, so they can never be chosen as a
                    // survivor.
                    if (zelfde.ContainsKey(kv.Key)) continue;
                    StringBuilder sb = new StringBuilder(basis[kv.Key]).Append('|');
                    PdfStream s = kv.Value as PdfStream;
                    Sleutel(s != null ? (PdfObject)s.Dict : kv.Value, sb, zelfde);
                    string sleutel = sb.ToString();
                    int ouder;
                    // The first object with a given key survives. Because objects are visited in
                    // key order, that is the lowest number.
                    if (sleutels.TryGetValue(sleutel, out ouder)) { zelfde[kv.Key] = ouder; nieuw++; }
                    else sleutels[sleutel] = kv.Key;
                }
                if (nieuw == 0) break;
            }

            // Ketens oplossen naar de uiteindelijke overlevende versie.
            foreach (int k in new List<int>(zelfde.Keys))
            {
                int b = zelfde[k], g = 0;
                while (zelfde.ContainsKey(b) && g++ < 64) b = zelfde[b];
                zelfde[k] = b;
            }
            return zelfde;
        }

        /// <summary>Serialiseert een waarde naar een vergelijkingssleutel; verwijzingen naar duplicaten wijzen naar
        /// hun overlevende versie, zodat objecten die alleen daarin verschillen dezelfde sleutel krijgen.</summary>
        private static void Sleutel(PdfObject o, System.Text.StringBuilder sb, Dictionary<int, int> zelfde)
        {
            if (o == null || o is PdfNull) { sb.Append('n'); return; }
            PdfRef r = o as PdfRef;
            if (r != null)
            {
                // Redirecting to the survivor makes two references to merged duplicates produce
                // the same key.
                int doel; sb.Append('R').Append(zelfde.TryGetValue(r.Num, out doel) ? doel : r.Num).Append('.').Append(r.Gen).Append(';');
                return;
            }
            PdfDict d = o as PdfDict;
            if (d != null)
            {
                List<string> sleutels = new List<string>(d.Items.Keys);
                // Keys are sorted so that the order of dictionary entries does not affect
                // equality.
                sleutels.Sort(StringComparer.Ordinal);
                sb.Append('{');
                foreach (string ky in sleutels)
                {
                    // Length is left out because streams already compare on content length, and
                    // Length may be a reference or stale.
                    if (ky == "Length") continue;                 // lengte volgt uit de inhoud
                    sb.Append('/').Append(ky).Append(' ');
                    Sleutel(d.Items[ky], sb, zelfde);
                }
                sb.Append('}');
                return;
            }
            PdfArray a = o as PdfArray;
            if (a != null)
            {
                sb.Append('[');
                foreach (PdfObject v in a.Items) { Sleutel(v, sb, zelfde); sb.Append(','); }
                sb.Append(']');
                return;
            }
            PdfString str = o as PdfString;
            if (str != null) { sb.Append('(').Append(Convert.ToBase64String(str.Bytes)).Append(')'); return; }
            PdfName nm = o as PdfName;
            if (nm != null) { sb.Append('/').Append(nm.Value).Append(';'); return; }
            sb.Append(o.ToString()).Append(';');              // getallen, booleans en overige
        }

        // Objectnummer van een duplicaat naar het objectnummer van de overlevende versie.
        private Dictionary<int, int> _zelfde;

        private SortedDictionary<int, PdfObject> _objects;

        private PdfObject ResolveRef(PdfObject o)
        {
            // Returns null when the reference points to an object that is not in the set.
            return Refs.Deref(_objects, o);
        }

        private void Ascii(string s)
        {
            // Each character is cast to one byte. Callers pass only ASCII text.
            for (int i = 0; i < s.Length; i++) _s.WriteByte((byte)s[i]);
        }
    }
}
