/*
 * Collects the outcome of a PDF/A conversion: a success flag, the part and conformance level, and
 * lists of messages, changes, warnings and attachment decisions filled in by callers. Verslag
 * renders only the messages, the Dutch warnings and the changes as text; the keyed warnings,
 * reasons and attachment lists are left out of it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.PdfA
{
    /// <summary>
    /// Resultaat van een PDF/A-conversie.
    /// </summary>
    public sealed class PdfAResultaat
    {
        public bool Gelukt;
        public int Part;
        public string Conformance = "B";
        public readonly List<string> Meldingen = new List<string>();
        public readonly List<string> Wijzigingen = new List<string>();
        public readonly List<KeyValuePair<string, object[]>> Waarschuwingen = new List<KeyValuePair<string, object[]>>();
        public readonly List<string> WaarschuwingenNl = new List<string>();
        public readonly List<string> BijlagenVerwijderd = new List<string>();
        public readonly List<string> BijlagenBehouden = new List<string>();
        public readonly List<KeyValuePair<string, object[]>> Redenen = new List<KeyValuePair<string, object[]>>();

        public string Verslag()
        {
            StringBuilder sb = new StringBuilder();
            // Header example: Part 2 with Conformance "B" gives "PDF/A-2b gemaakt". Each following
            // item goes on its own line, prefixed "!", "?" or "-".
            sb.Append(Gelukt ? "PDF/A-" + Part + Conformance.ToLowerInvariant() + " gemaakt" : "GEEN PDF/A");
            foreach (string m in Meldingen) sb.Append("\n! ").Append(m);
            foreach (string w in WaarschuwingenNl) sb.Append("\n? ").Append(w);
            foreach (string w in Wijzigingen) sb.Append("\n- ").Append(w);
            return sb.ToString();
        }
    }
}
