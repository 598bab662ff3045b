/*
 * Maps glyph names and single-byte font codes to Unicode code points, returning -1 when no mapping
 * exists. A name table is built once from a space-separated list of name:hex pairs plus the single
 * letters A–Z and a–z. Unicode looks the name up in that table first, then falls back to stripping
 * a dot suffix and to the uniXXXX and uXXXX name forms. WinAnsi and MacRoman translate codes
 * 128–255 through an encoding object and a fixed character string, and pass lower codes through
 * unchanged.
 */
using System;
using System.Collections.Generic;
using TalbeNia.Cos;

namespace TalbeNia.PdfA
{
    /// <summary>Beperkt AGL-stelsel (Adobe Glyph List) - glyphnaam naar Unicode.</summary>
    internal static class AglNamen
    {
        /// <summary>
        /// Filled once by the static initializer; keys compare ordinally and case-sensitively, so
        /// "A" and "a" are separate entries.
        /// </summary>
        static readonly Dictionary<string, int> _naar = Bouw();

        static Dictionary<string, int> Bouw()
        {
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.Ordinal);
            // Each piece is a name, a colon and a hex code; an empty piece produced by a doubled
            // space has no colon and is skipped below.
            string[] paren = ("space:20 exclam:21 quotedbl:22 numbersign:23 dollar:24 percent:25 " +
"ampersand:26 quotesingle:27 parenleft:28 parenright:29 asterisk:2A plus:2B comma:2C " +
"hyphen:2D period:2E slash:2F zero:30 one:31 two:32 three:33 four:34 five:35 six:36 seven:37 " +
"eight:38 nine:39 colon:3A semicolon:3B less:3C equal:3D greater:3E question:3F at:40 " +
"bracketleft:5B backslash:5C bracketright:5D asciicircum:5E underscore:5F grave:60 " +
"braceleft:7B bar:7C braceright:7D asciitilde:7E exclamdown:A1 cent:A2 sterling:A3 " +
"currency:A4 yen:A5 brokenbar:A6 section:A7 dieresis:A8 copyright:A9 ordfeminine:AA " +
"guillemotleft:AB logicalnot:AC registered:AE macron:AF degree:B0 plusminus:B1 twosuperior:B2 " +
"threesuperior:B3 acute:B4 mu:B5 paragraph:B6 periodcentered:B7 cedilla:B8 onesuperior:B9 " +
"ordmasculine:BA guillemotright:BB onequarter:BC onehalf:BD threequarters:BE " +
"questiondown:BF Agrave:C0 Aacute:C1 Acircumflex:C2 Atilde:C3 Adieresis:C4 Aring:C5 AE:C6 " +
"Ccedilla:C7 Egrave:C8 Eacute:C9 Ecircumflex:CA Edieresis:CB Igrave:CC Iacute:CD Icircumflex:CE " +
"Idieresis:CF Eth:D0 Ntilde:D1 Ograve:D2 Oacute:D3 Ocircumflex:D4 Otilde:D5 Odieresis:D6 " +
"multiply:D7 Oslash:D8 Ugrave:D9 Uacute:DA Ucircumflex:DB Udieresis:DC Yacute:DD Thorn:DE " +
"germandbls:DF agrave:E0 aacute:E1 acircumflex:E2 atilde:E3 adieresis:E4 aring:E5 ae:E6 " +
"ccedilla:E7 egrave:E8 eacute:E9 ecircumflex:EA edieresis:EB igrave:EC iacute:ED icircumflex:EE " +
"idieresis:EF eth:F0 ntilde:F1 ograve:F2 oacute:F3 ocircumflex:F4 otilde:F5 odieresis:F6 " +
"divide:F7 oslash:F8 ugrave:F9 uacute:FA ucircumflex:FB udieresis:FC yacute:FD thorn:FE " +
"ydieresis:FF Euro:20AC quotesinglbase:201A florin:192 quotedblbase:201E ellipsis:2026 " +
"dagger:2020 daggerdbl:2021 circumflex:2C6 perthousand:2030 Scaron:160 guilsinglleft:2039 " +
"OE:152 Zcaron:17D quoteleft:2018 quoteright:2019 quotedblleft:201C quotedblright:201D " +
"bullet:2022 endash:2013 emdash:2014 tilde:2DC trademark:2122 scaron:161 guilsinglright:203A " +
"oe:153 zcaron:17E Ydieresis:178 fi:FB01 fl:FB02 fraction:2044 dotlessi:131 Lslash:141 " +
"lslash:142 ring:2DA hungarumlaut:2DD ogonek:2DB caron:2C7 breve:2D8 dotaccent:2D9 minus:2212 " +
"nbspace:A0 sfthyphen:AD hyphenminus:2D Amacron:100 amacron:101 Abreve:102 abreve:103 " +
"Aogonek:104 aogonek:105 Cacute:106 cacute:107 Ccaron:10C ccaron:10D Dcaron:10E dcaron:10F " +
"Dcroat:110 dcroat:111 Emacron:112 emacron:113 Eogonek:118 eogonek:119 Ecaron:11A ecaron:11B " +
"Gbreve:11E gbreve:11F Idotaccent:130 Lcaron:13D lcaron:13E Nacute:143 nacute:144 Ncaron:147 " +
"ncaron:148 Ohungarumlaut:150 ohungarumlaut:151 Racute:154 racute:155 Rcaron:158 rcaron:159 " +
"Sacute:15A sacute:15B Scedilla:15E scedilla:15F Tcaron:164 tcaron:165 Uring:16E uring:16F " +
"Uhungarumlaut:170 uhungarumlaut:171 Zacute:179 zacute:17A Zdotaccent:17B zdotaccent:17C " +
"Delta:2206 Omega:2126 pi:3C0 summation:2211 product:220F integral:222B radical:221A " +
"infinity:221E notequal:2260 lessequal:2264 greaterequal:2265 approxequal:2248 lozenge:25CA " +
"partialdiff:2202 apple:F8FF checkmark:2713 arrowleft:2190 arrowright:2192 arrowup:2191 " +
"arrowdown:2193").Split(new[] { ' ' });
            foreach (string p in paren)
            {
                int i = p.IndexOf(':');
                // Skips pieces with no colon (IndexOf gives -1) or with an empty name (colon at
                // position 0).
                if (i <= 0) continue;
                // The text after the colon is read as hex, so "Euro:20AC" stores 0x20AC = 8364; a
                // repeated name overwrites the earlier value.
                d[p.Substring(0, i)] = int.Parse(p.Substring(i + 1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
            // Single letters map to their own character code, for example "Q" gives 81.
            for (char c = 'A'; c <= 'Z'; c++) d[c.ToString()] = c;
            for (char c = 'a'; c <= 'z'; c++) d[c.ToString()] = c;
            return d;
        }

        /// <summary>Unicode van een glyphnaam; -1 als het onbekend is.</summary>
        public static int Unicode(string naam)
        {
            // Null and empty names give -1 without touching the table.
            if (string.IsNullOrEmpty(naam)) return -1;
            int u;
            if (_naar.TryGetValue(naam, out u)) return u;
            // Reached only when the full name is not in the table: the part before the first dot
            // is retried recursively, so "a.sc" resolves as "a" = 97; a leading dot (punt 0) is
            // not stripped.
            int punt = naam.IndexOf('.');
            if (punt > 0) return Unicode(naam.Substring(0, punt));
            // Reads exactly the four hex digits after "uni": "uni0041" gives 65, and "uni00410042"
            // also gives 65 because further digits are ignored.
            if (naam.StartsWith("uni", StringComparison.Ordinal) && naam.Length >= 7
                && int.TryParse(naam.Substring(3, 4), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out u)) return u;
            // Checked after the uni form, so a "uni..." name that failed there arrives here as
            // "ni..." and normally fails the hex parse. Everything after "u" is parsed, so
            // "u1F600" gives 0x1F600 = 128512.
            if (naam.StartsWith("u", StringComparison.Ordinal) && naam.Length >= 5 && naam.Length <= 7
                && int.TryParse(naam.Substring(1), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out u)) return u;
            return -1;
        }

        /// <summary>Unicode van een WinAnsi-codepagina (128-255).</summary>
        public static int WinAnsi(int code)
        {
            // Codes below 128 are returned unchanged; codes above 255 have no single-byte mapping
            // and give -1.
            if (code < 128) return code;
            if (code > 255) return -1;
            try
            {
                // Decodes the one byte through the WinAnsi encoding; an empty result or any
                // exception during decoding yields -1.
                string s = PdfText.WinAnsi.GetString(new[] { (byte)code });
                return s.Length > 0 ? s[0] : -1;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>Unicode van een MacRoman-codepagina (128-255).</summary>
        public static int MacRoman(int code)
        {
            if (code < 128) return code;
            if (code > 255) return -1;
            const string tabel = "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»…\u00a0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄¤‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";
            // The table is indexed by code minus 128, so code 128 reads its first character.
            return tabel[code - 128];
        }
    }
}
