/*
 * Writes the parts of a PDF incremental update as Latin-1 bytes. FindStartxref reads the previous
 * cross-reference offset from the original file. WriteObject emits each new indirect object. The
 * caller records where each object starts, then passes those offsets to WriteXref together with
 * the position of the new "xref" keyword. WriteXref ends the update with a trailer whose Prev
 * links back to the old section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia.Signing
{
    internal static class IncrementalWriter
    {
        public static long FindStartxref(byte[] d)
        {
            var needle = Latin1("startxref");
            // Scans backwards so the last "startxref" in the file is used. A match with no digits
            // after it is skipped and the search continues earlier; if nothing matches, a
            // PdfException is thrown.
            for (var i = d.Length - needle.Length; i >= 0; i--)
            {
                var ok = true;
                for (var k = 0; k < needle.Length; k++) if (d[i + k] != needle[k]) { ok = false; break; }
                if (!ok) continue;
                var j = i + needle.Length;
                while (j < d.Length && (d[j] == ' ' || d[j] == '\r' || d[j] == '\n' || d[j] == '\t')) j++;
                long value = 0; var any = false;
                // Digits build the number in base ten, so "startxref\n1234" yields 1234.
                while (j < d.Length && d[j] >= '0' && d[j] <= '9') { value = value * 10 + (d[j++] - '0'); any = true; }
                if (any) return value;
            }
            throw new PdfException("startxref van het origineel niet gevonden");
        }

        public static void WriteObject(System.IO.MemoryStream o, int number, int gen, byte[] body)
        {
            Ascii(o, number + " " + gen + " obj\n");
            o.Write(body, 0, body.Length);
            Ascii(o, "\nendobj\n");
        }

        public static void WriteXref(System.IO.MemoryStream o, SortedDictionary<int, long> offsets, Dictionary<int, int> generations,
            int rootNumber, long prev, int size, long pos, PdfObject id, PdfObject encrypt)
        {
            Ascii(o, "xref\n");
            // Aaneengesloten reeksen samen in één deel.
            var nummers = new List<int>(offsets.Keys);
            var i = 0;
            // Runs of consecutive object numbers share one subsection. SortedDictionary keys are
            // ascending, so keys 3, 4, 5 and 9 give a "3 3" header with three entries, then "9 1"
            // with one.
            while (i < nummers.Count)
            {
                var j = i;
                while (j + 1 < nummers.Count && nummers[j + 1] == nummers[j] + 1) j++;
                Ascii(o, nummers[i] + " " + (j - i + 1) + "\n");
                for (var k = i; k <= j; k++)
                {
                    var gen = generations.ContainsKey(nummers[k]) ? generations[nummers[k]] : 0;
                    // Each entry is a 10-digit offset, a 5-digit generation, "n", a space and a
                    // newline, which makes 20 bytes. An object with no recorded generation gets 0.
                    Ascii(o, offsets[nummers[k]].ToString("D10", CultureInfo.InvariantCulture) + " " +
                             gen.ToString("D5", CultureInfo.InvariantCulture) + " n \n");
                }
                i = j + 1;
            }

            var trailer = new PdfDict();
            trailer.Set("Size", new PdfNumber(size));
            trailer.Set("Root", new PdfRef(rootNumber, 0));
            trailer.Set("Prev", new PdfNumber((double)prev));
            if (id != null) trailer.Set("ID", id);
            if (encrypt != null) trailer.Set("Encrypt", encrypt);

            Ascii(o, "trailer\n");
            var td = PdfWriter.EncodeValue(trailer);
            o.Write(td, 0, td.Length);
            // pos must be the byte offset of the "xref" keyword written above.
            Ascii(o, "\nstartxref\n" + pos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
        }

        public static byte[] Latin1(string s) { return PdfText.Latin1.GetBytes(s); }
        public static void Ascii(System.IO.MemoryStream o, string s) { var b = Latin1(s); o.Write(b, 0, b.Length); }
    }
}
