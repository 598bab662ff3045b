/*
 * Loads embedded assembly resources named "TalbeNia.Resources." plus a file name. Each loaded byte
 * array is kept in a case-insensitive cache shared by all callers. Liberation font file names are
 * built from a family and two style flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TalbeNia.PdfA
{
    /// <summary>Ingebakken ICC-profielen en lettertypen.</summary>
    internal static class IngebouwdeBronnen
    {
        static readonly Dictionary<string, byte[]> _cache = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static byte[] Lees(string naam)
        {
            byte[] b;
            // The lock covers only the dictionary. If two threads miss at the same time, both read
            // the resource and the later store wins. Callers receive the cached array itself.
            lock (_cache) { if (_cache.TryGetValue(naam, out b)) return b; }
            using (Stream s = typeof(IngebouwdeBronnen).Assembly.GetManifestResourceStream("TalbeNia.Resources." + naam))
            {
                if (s == null) throw new FileNotFoundException("ingebouwde bron ontbreekt: " + naam);
                using (MemoryStream ms = new MemoryStream()) { s.CopyTo(ms); b = ms.ToArray(); }
            }
            lock (_cache) { _cache[naam] = b; }
            return b;
        }

        public static byte[] SrgbProfiel() { return Lees("sRGB.icc"); }
        public static byte[] CmykProfiel() { return Lees("CMYK-ChemicalProof.icc"); }

        /// <summary>Liberation-bestand voor een serif/mono/sans-familie.</summary>
        public static string LiberationBestand(string basis, bool vet, bool cursief)
        {
            // For example, ("Sans", true, true) gives "LiberationSans-BoldItalic.ttf".
            string stijl = vet ? (cursief ? "BoldItalic" : "Bold") : (cursief ? "Italic" : "Regular");
            return "Liberation" + basis + "-" + stijl + ".ttf";
        }
    }
}
