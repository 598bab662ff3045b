/*
 * Rebuilds missing Unicode mappings for the fonts of a PDF so that extracted text becomes
 * readable. Gebruik walks every page's content, its annotation appearance streams and nested form
 * XObjects, and collects the character codes each font dictionary actually shows. For every such
 * font, FontBeeld reads the existing ToUnicode, encoding, glyph names, glyph ids and widths. Codes
 * without text are resolved first from multi-part glyph names, and then by matching the font's
 * known code and width pairs against installed fonts (Systeemfonts, Systeemfont), whose cmap and
 * GSUB tables give the text. The recovered text is merged into a new ToUnicode CMap, and Resultaat
 * collects the counts and one detail line per repaired font.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions; using TalbeNia.Cos;
namespace TalbeNia
{
 public static class UnicodeHerstel
 {
 /// <summary>
 /// Filled by HerstelFont: FontsMetGat counts fonts with at least one used code lacking text, and
 /// CodesOver counts the gap codes that stayed unresolved.
 /// </summary>
 public sealed class Resultaat
 {
  public int FontsMetGat, FontsHersteld, CodesHersteld, CodesOver; public long Milliseconden;
  public readonly List<string> Details = new List<string>();
  public override string ToString()
  { return FontsMetGat + " font(s) met codes zonder Unicode, " + FontsHersteld + " hersteld (" + CodesHersteld + " code(s)), " + CodesOver + " code(s) niet te herleiden, " + Milliseconden + " ms"; }
 }

 /// <summary>
 /// Reads all font usage once and then repairs fonts one at a time. An exception inside one font is
 /// swallowed, so later fonts are still handled; counters already raised for that font before the
 /// failure stay raised.
 /// </summary>
 public static Resultaat Herstel(PdfDocument doc)
 {
 var r = new Resultaat();
 var sw = Stopwatch.StartNew();
 var gebruik = new Gebruik(doc); gebruik.Lees();
 Dictionary<int, int> tel = null;
 foreach (KeyValuePair<PdfDict, HashSet<int>> li in gebruik.Codes)
 {
  if (li.Value.Count == 0) continue;
  try
  {
  // The reference count table is built only when the first font with used codes appears, so a
  // document without shown text never scans all its objects.
  if (tel == null) tel = TelToUnicodeRefs(doc);
  HerstelFont(doc, li.Key, li.Value, r, tel);
  }
  catch (Exception) { } // fontsoort die we niet kunnen lezen: laten staan zoals hij was
 }
 r.Milliseconden = sw.ElapsedMilliseconds;
 return r;
 }

 static void HerstelFont(PdfDocument doc, PdfDict f, HashSet<int> codes, Resultaat r, Dictionary<int, int> tel)
 {
 FontBeeld fb = FontBeeld.Maak(doc, f);
 if (fb == null) return;
 var gat = new List<int>();
 // The gap is every used code for which HuidigeTekst finds neither a valid ToUnicode entry nor,
 // for simple fonts, an encoding-derived character.
 foreach (int c in codes) if (fb.HuidigeTekst(c) == null) gat.Add(c);
 if (gat.Count == 0) return;
 gat.Sort();
 r.FontsMetGat++;
 var nieuw = new Dictionary<int, string>();
 var viaGlyf = new List<int>();
 // Multi-part glyph names are tried first. Only codes with a known glyph id go on to the
 // system-font search; any other code stays in the gap and is counted in CodesOver.
 foreach (int c in gat)
 {
  string m = fb.MeerdeligeNaam(c);
  if (m != null) nieuw[c] = m;
  else if (fb.Gid.ContainsKey(c)) viaGlyf.Add(c);
 }
 string bron = null;
 if (viaGlyf.Count > 0)
 {
  List<Paar> paren = fb.Paren();
  // At least six reference pairs are needed, the same minimum number of hits that Zoek demands
  // from a candidate font.
  if (paren.Count >= 6)
  {
  var breedtes = new List<KeyValuePair<int, double>>();
  // Each gap glyph id is paired with its width from the PDF, or NaN when the font gives none; Zoek
  // skips NaN widths in its anchor check.
  foreach (int c in viaGlyf) { double b; breedtes.Add(new KeyValuePair<int, double>(fb.Gid[c], fb.Breedte.TryGetValue(c, out b) ? b : double.NaN)); }
  List<Systeemfont> fonts = Systeemfonts.Zoek(paren, breedtes);
  foreach (int c in viaGlyf)
  {
   int g = fb.Gid[c]; string tekst = null; bool strijdig = false;
   // Every candidate font must agree. Fonts that return null do not vote. For example, "fi", null
   // and "fi" give "fi", while "fi" and "ffi" mark the code conflicting and leave it unresolved.
   foreach (Systeemfont sf in fonts)
   {
   string t = sf.TekstVoorGid(g, 0);
   if (t == null) continue;
   if (tekst == null) tekst = t; else if (tekst != t) { strijdig = true; break; }
   }
   if (!strijdig && tekst != null && Geldig(tekst)) nieuw[c] = tekst;
  }
  // Candidates are sorted by worst width difference, so the first one is the closest match. Its
  // Naam was filled by LaadCmap, which Zoek triggers through GidVoor.
  if (fonts.Count > 0) bron = fonts[0].Naam;
  }
 }
 r.CodesOver += gat.Count - nieuw.Count;
 if (nieuw.Count == 0) return;
 SchrijfToUnicode(doc, f, fb, nieuw, tel);
 r.FontsHersteld++; r.CodesHersteld += nieuw.Count;
 var regels = new List<string>();
 // Type0 codes print as four hex digits and simple codes as two. For example, code 31 in a simple
 // font that became "fi" prints as "1F=fi".
 foreach (KeyValuePair<int, string> kv in nieuw) regels.Add((fb.Type0 ? kv.Key.ToString("X4") : kv.Key.ToString("X2")) + "=" + kv.Value);
 r.Details.Add("font " + Basis(f) + ": Unicode-koppeling hersteld voor " + string.Join(", ", regels) + (bron != null ? " (ligaturen uit " + bron + " op deze pc)" : ""));
 }

 // fontnaam zonder het subsetvoorvoegsel (ABCDEF+)
 static string Basis(PdfDict f)
 {
 string n = f.NameValue("BaseFont") ?? "?";
 // The name must be longer than seven characters, so a name that is only a prefix such as
 // "ABCDEF+" stays whole.
 return n.Length > 7 && n[6] == '+' ? n.Substring(7) : n;
 }

 // objectnummer -> aantal verwijzingen: een gedeeld ToUnicode-object wordt alleen ter plekke vervangen als maar één font ernaar wijst
 static Dictionary<int, int> TelToUnicodeRefs(PdfDocument doc)
 {
 // Only dictionaries that are themselves top-level objects of the document are inspected, and only
 // when their ToUnicode is an indirect reference.
 var tel = new Dictionary<int, int>();
 foreach (PdfObject o in doc.Objects.Values)
 {
  PdfDict d = o as PdfDict; PdfRef r = d != null ? d.Get("ToUnicode") as PdfRef : null;
  if (r != null) { int n; tel.TryGetValue(r.Num, out n); tel[r.Num] = n + 1; }
 }
 return tel;
 }

 /// <summary>
 /// Merge order: the existing ToUnicode first; then, for simple fonts, encoding-derived text where
 /// the existing entry is missing or invalid; and last the recovered text, which overrides both.
 /// </summary>
 static void SchrijfToUnicode(PdfDocument doc, PdfDict f, FontBeeld fb, Dictionary<int, string> nieuw, Dictionary<int, int> tel)
 {
 var alles = new SortedDictionary<int, string>();
 foreach (KeyValuePair<int, string> kv in fb.Bestaand) alles[kv.Key] = kv.Value;
 if (!fb.Type0) foreach (KeyValuePair<int, string> kv in fb.UitNaam) { string s; if (!alles.TryGetValue(kv.Key, out s) || !Geldig(s)) alles[kv.Key] = kv.Value; }
 foreach (KeyValuePair<int, string> kv in nieuw) alles[kv.Key] = kv.Value;
 var sb = new StringBuilder();
 sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
 sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
 sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
 // The codespace is two bytes for Type0 fonts, matching the Identity encodings Noteer accepts, and
 // one byte for simple fonts.
 sb.Append("1 begincodespacerange\n").Append(fb.Type0 ? "<0000> <FFFF>" : "<00> <FF>").Append("\nendcodespacerange\n");
 var regels = new List<string>();
 foreach (KeyValuePair<int, string> kv in alles)
 {
  if (!Geldig(kv.Value)) continue;
  var hex = new StringBuilder();
  // Text is written as UTF-16BE hex, so "fi" becomes <00660069> and a character above U+FFFF
  // becomes a surrogate pair.
  foreach (byte b in System.Text.Encoding.BigEndianUnicode.GetBytes(kv.Value)) hex.Append(b.ToString("X2"));
  regels.Add("<" + kv.Key.ToString(fb.Type0 ? "X4" : "X2") + "> <" + hex.ToString() + ">");
 }
 // Entries are split into beginbfchar blocks of at most 100 each; for example, 230 entries give
 // blocks of 100, 100 and 30.
 for (int i = 0; i < regels.Count; i += 100)
 {
  int n = Math.Min(100, regels.Count - i);
  sb.Append(n).Append(" beginbfchar\n");
  for (int j = 0; j < n; j++) sb.Append(regels[i + j]).Append('\n');
  sb.Append("endbfchar\n");
 }
 sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
 PdfStream st = PdfStream.FromPlain(new PdfDict(), System.Text.Encoding.ASCII.GetBytes(sb.ToString()), true);
 PdfRef oud = f.Get("ToUnicode") as PdfRef; int aantal;
 // The old stream is overwritten in place only when exactly one dictionary refers to it and the
 // object exists. Otherwise a new object is added and only this font is pointed at it, so other
 // fonts sharing the old CMap keep their mapping.
 if (oud != null && tel.TryGetValue(oud.Num, out aantal) && aantal == 1 && doc.Objects.ContainsKey(oud.Num)) { doc.Objects[oud.Num] = st; return; }
 f.Set("ToUnicode", new PdfRef(doc.AddObject(st), 0));
 }

 /// <summary>
 /// Names such as "g123" are read by Eenvoudig as glyph id 123.
 /// </summary>
 static readonly Regex GNaam = new Regex(@"^g(\d{1,5})$", RegexOptions.CultureInvariant);
 /// <summary>
 /// Rejects null, empty text and any text that contains NUL, U+FFFD, U+FFFE or U+FEFF.
 /// </summary>
 internal static bool Geldig(string t)
 {
 if (string.IsNullOrEmpty(t)) return false;
 foreach (char c in t) if (c == 0 || c == '\uFFFD' || c == '\uFFFE' || c == '\uFEFF') return false;
 return true;
 }

 /// <summary>
 /// One reference sample for Zoek: a code's single Unicode code point, its glyph id (-1 when
 /// unknown) and its width in the PDF.
 /// </summary>
 internal class Paar { public int Unicode, Gid; public double Breedte; }

 /// <summary>
 /// Everything the repair needs to know about one PDF font, keyed by character code.
 /// </summary>
 sealed class FontBeeld
 {
 public readonly Dictionary<int, string> Bestaand = new Dictionary<int, string>(); // codering uit een bestaand, geldig ToUnicode
 public readonly Dictionary<int, string> UitNaam = new Dictionary<int, string>();  // codering uit naam naar standaardcodering
 /// <summary>
 /// Code to glyph name, taken only from the Differences array.
 /// </summary>
 public readonly Dictionary<int, string> Naam = new Dictionary<int, string>();
 /// <summary>
 /// Code to glyph id: for Type0 fonts from CIDToGIDMap or identity, for simple fonts only from gNNN
 /// glyph names.
 /// </summary>
 public readonly Dictionary<int, int> Gid = new Dictionary<int, int>();
 public readonly Dictionary<int, double> Breedte = new Dictionary<int, double>();
 public bool Type0; // codes zijn glyfindexen, de breedte zit bij het glyf, de toewijzing loopt anders

 // null: dit font lezen we niet, en dan zoeken we er niets bij
 public static FontBeeld Maak(PdfDocument doc, PdfDict f)
 {
 // A ToUnicode that fails to parse makes the whole font unreadable, so nothing is written over a
 // stream this code cannot read. Only Type0, Type1, TrueType and MMType1 fonts are accepted.
 string sub = f.NameValue("Subtype") ?? "";
 var r = new FontBeeld();
 var tu = doc.Resolve(f.Get("ToUnicode")) as PdfStream;
 if (tu != null)
 {
  try { foreach (KeyValuePair<int, string> kv in TextExtract.TextExtractor.ParseToUnicode(tu.GetDecoded(doc.Resolve))) r.Bestaand[kv.Key] = kv.Value; }
  catch (Exception) { return null; }
 }
 if (sub == "Type0") { if (!r.Type0Font(doc, f)) return null; return r; }
 if (sub == "Type1" || sub == "TrueType" || sub == "MMType1") { if (!r.Eenvoudig(doc, f)) return null; return r; }

 return null; // bijvoorbeeld Type3: glyphnamen zonder cmap, we weten niet waar ze heen gaan
 }

 /// <summary>
 /// Accepts only Identity-H or Identity-V Type0 fonts whose first descendant is a CIDFontType2, so
 /// every code is a two-byte CID.
 /// </summary>
 bool Type0Font(PdfDocument doc, PdfDict f)
 {
 Type0 = true;
 string enc = f.NameValue("Encoding");
 if (enc != "Identity-H" && enc != "Identity-V") return false; // codespace buiten onze aanname
 var df = doc.Resolve(f.Get("DescendantFonts")) as PdfArray;
 PdfDict desc = df != null && df.Count > 0 ? doc.ResolveDict(df[0]) : null;
 if (desc == null || desc.NameValue("Subtype") != "CIDFontType2") return false;

 byte[] m = null;
 var c2g = doc.Resolve(desc.Get("CIDToGIDMap")) as PdfStream;
 // The map holds two big-endian bytes per CID. For example, CID 5 reads bytes 10 and 11, and 00 2A
 // gives glyph 42. Without a map stream the glyph id equals the CID.
 if (c2g != null) { try { m = c2g.GetDecoded(doc.Resolve); } catch (Exception) { return false; } }
 double dw = 1000;
 var dwn = doc.Resolve(desc.Get("DW")) as PdfNumber; if (dwn != null) dw = dwn.Value;
 var breed = new Dictionary<int, double>();
 var w = doc.Resolve(desc.Get("W")) as PdfArray;
 // W has two forms. "c [w1 w2 …]" gives consecutive widths starting at c, and "first last w" gives
 // one width for a range, capped at 65536 codes. For example, [3 [500 600] 10 12 250] gives 3:500,
 // 4:600 and 10 to 12:250.
 if (w != null)
 {
  int i = 0;
  while (i < w.Count)
  {
  var a = doc.Resolve(w[i]) as PdfNumber; if (a == null) { i++; continue; }
  var lijst = i + 1 < w.Count ? doc.Resolve(w[i + 1]) as PdfArray : null;
  if (lijst != null)
  {
   for (int j = 0; j < lijst.Count; j++) { var n = doc.Resolve(lijst[j]) as PdfNumber; if (n != null) breed[a.Int + j] = n.Value; }
   i += 2;
  }
  else // bereik (code van, tot code bis, breedte)
  {
   // A range triple cut off by the end of the array ends the parsing.
   if (i + 2 >= w.Count) break;
   var bis = doc.Resolve(w[i + 1]) as PdfNumber; var b2 = doc.Resolve(w[i + 2]) as PdfNumber;
   if (bis != null && b2 != null) for (int c = a.Int; c <= bis.Int && c - a.Int < 65536; c++) breed[c] = b2.Value;
   i += 3;
  }
  }
 }
 // Only codes that have a W entry or an existing ToUnicode entry get a glyph id. Glyph id 0, and
 // CIDs beyond the end of the map, are left out. Codes without an explicit width take DW, which
 // defaults to 1000.
 var codes = new HashSet<int>(breed.Keys); foreach (int c2 in Bestaand.Keys) codes.Add(c2);
 foreach (int c in codes)
 {
  int g = c;
  if (m != null) g = 2 * c + 1 < m.Length ? (m[2 * c] << 8 | m[2 * c + 1]) : -1;
  if (g > 0) { Gid[c] = g; double b; Breedte[c] = breed.TryGetValue(c, out b) ? b : dw; }
 }
 return true;
 }

 // eenvoudige fonts: glyfnamen, een postscript-font met de namen van de standaardcodering, en soms nog Differences
 bool Eenvoudig(PdfDocument doc, PdfDict f)
 {
 // Encoding is either a name, giving only the base encoding, or a dictionary with BaseEncoding and
 // Differences.
 var enc = doc.Resolve(f.Get("Encoding"));
 string basis = enc is PdfName ? ((PdfName)enc).Value : null;
 PdfDict ed = enc as PdfDict;
 if (ed != null)
 {
  basis = ed.NameValue("BaseEncoding");
  var diffs = doc.Resolve(ed.Get("Differences")) as PdfArray;
  if (diffs != null)
  {
  // In Differences, a number sets the next code and each following name takes that code and
  // advances it. For example, [24 /a /b 40 /c] gives 24:a, 25:b and 40:c. Codes outside 0 to 255
  // are skipped but still advance.
  int code = 0;
  foreach (PdfObject o in diffs.Items)
  {
   var dob = doc.Resolve(o);
   if (dob is PdfNumber) code = ((PdfNumber)dob).Int;
   else if (dob is PdfName) { if (code >= 0 && code < 256) Naam[code] = ((PdfName)dob).Value; code++; }
  }
  }
 }
 // A Differences name wins over the base encoding, and ".notdef" yields nothing. Base-encoding
 // lookups cover only WinAnsi and MacRoman and only codes 32 and up, so a code with no name under
 // any other encoding gets no UitNaam entry.
 for (int code = 0; code < 256; code++)
 {
  string glyfnaam; int u = -1;
  if (Naam.TryGetValue(code, out glyfnaam))
  {
  if (glyfnaam == ".notdef") continue;
  u = TalbeNia.PdfA.AglNamen.Unicode(glyfnaam);
  Match gm = GNaam.Match(glyfnaam); if (gm.Success) Gid[code] = int.Parse(gm.Groups[1].Value, CultureInfo.InvariantCulture);
  }
  else if (basis == "WinAnsiEncoding") u = code < 32 ? -1 : TalbeNia.PdfA.AglNamen.WinAnsi(code);
  else if (basis == "MacRomanEncoding") u = code < 32 ? -1 : TalbeNia.PdfA.AglNamen.MacRoman(code);
  if (u > 0) UitNaam[code] = char.ConvertFromUtf32(u);
 }
 // Widths starts at FirstChar; widths that would land outside codes 0 to 255 are dropped.
 var fc = doc.Resolve(f.Get("FirstChar")) as PdfNumber;
 var ws = doc.Resolve(f.Get("Widths")) as PdfArray;
 if (fc != null && ws != null)
  for (int i = 0; i < ws.Count; i++) { var g = doc.Resolve(ws[i]) as PdfNumber; if (g != null && fc.Int + i >= 0 && fc.Int + i < 256) Breedte[fc.Int + i] = g.Value; }
 return true;
 }

 /// <summary>
 /// Returns the current text for a code, or null when the code has no usable text and so belongs to
 /// the gap. Type0 fonts rely on ToUnicode alone.
 /// </summary>
 public string HuidigeTekst(int k)
 {
 string s;
 if (Bestaand.TryGetValue(k, out s) && UnicodeHerstel.Geldig(s)) return s;
 if (!Type0 && UitNaam.TryGetValue(k, out s)) return s;
 return null;
 }

 // namen als uni0041002E of f_f_i dragen samengestelde tekst in zich
 public string MeerdeligeNaam(int code)
 {
 string glyfnaam;
 if (Type0 || !Naam.TryGetValue(code, out glyfnaam)) return null;
 // Everything from the first dot on is removed, so "f_f_i.alt" is read as "f_f_i".
 int p = glyfnaam.IndexOf('.'); if (p > 0) glyfnaam = glyfnaam.Substring(0, p);
 var sb = new StringBuilder();
 // Each part goes through the glyph-name list; one unknown part rejects the whole name, and a
 // result shorter than two UTF-16 units does not count as multi-part.
 if (glyfnaam.IndexOf('_') > 0)
 {
  foreach (string deel in glyfnaam.Split('_'))
  {
   int tek = TalbeNia.PdfA.AglNamen.Unicode(deel);
   if (tek <= 0) return null; // een deel dat zelf geen tekst betekent is geen meerdelige tekst
   sb.Append(char.ConvertFromUtf32(tek));
  }
  return sb.Length > 1 ? sb.ToString() : null;
 }
 // Needs "uni" followed by at least two groups of four hex digits. For example, "uni0066006C"
 // gives "fl", while a plain "uni0041" is left to the ordinary name lookup.
 if (glyfnaam.StartsWith("uni", StringComparison.Ordinal) && glyfnaam.Length > 7 && (glyfnaam.Length - 3) % 4 == 0)
 {
  for (int i = 3; i < glyfnaam.Length; i += 4)
  {
   int u;
   if (!int.TryParse(glyfnaam.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out u)) return null;
   sb.Append((char)u);
  }
  return Geldig(sb.ToString()) ? sb.ToString() : null;
 }
 return null;
 }

 /// <summary>
 /// Builds the reference pairs for Zoek. A pair needs a width and current text of exactly one code
 /// point that is neither whitespace nor U+00A0.
 /// </summary>
 public List<Paar> Paren()
 {
 var uit = new List<Paar>(); var gezien = new HashSet<long>();
 foreach (KeyValuePair<int, double> kv in Breedte)
 {
  string t = HuidigeTekst(kv.Key); if (t == null) continue;
  int u; try { u = char.ConvertToUtf32(t, 0); } catch (Exception) { continue; }
  if (t.Length != (u > 0xFFFF ? 2 : 1) || char.IsWhiteSpace(t, 0) || u == 160) continue;
  int g; if (!Gid.TryGetValue(kv.Key, out g)) g = -1;
  // The duplicate key puts the code point in the high bits and gid+1 in the low 20 bits, so an
  // unknown gid of -1 becomes 0. For example, U+0041 with gid 36 gives (0x41 << 20) | 37.
  if (!gezien.Add(((long)u << 20) | (uint)(g + 1))) continue;
  uit.Add(new Paar { Unicode = u, Gid = g, Breedte = kv.Value });
 }
 return uit;
 }
 }

 /// <summary>
 /// Records, per font dictionary, the set of codes shown anywhere in the document.
 /// </summary>
 sealed class Gebruik
 {
 readonly PdfDocument _doc;
 public readonly Dictionary<PdfDict, HashSet<int>> Codes = new Dictionary<PdfDict, HashSet<int>>();
 readonly HashSet<PdfStream> _gezien = new HashSet<PdfStream>(); // vormveld, teken, patroon
 public Gebruik(PdfDocument doc) { _doc = doc; }

 /// <summary>
 /// Page resources come from the page dictionary, or else from pg.Resources. Annotation appearance
 /// entries are either a stream or a dictionary of state streams, and each is read at depth 1 with
 /// the page resources as fallback.
 /// </summary>
 public void Lees()
 {
 foreach (PdfPage pg in _doc.Pages)
 {
  PdfDict res = _doc.ResolveDict(pg.Dict.Get("Resources")) ?? (pg.Resources != null ? _doc.ResolveDict(pg.Resources) : null);
  try { Inhoud(_doc.PageContentBytes(pg.Dict), res, 0); } catch (Exception) { }
  var annots = _doc.Resolve(pg.Dict.Get("Annots")) as PdfArray;
  if (annots != null) foreach (PdfObject o in annots.Items)
  {
   PdfDict ad = _doc.ResolveDict(o); PdfDict ap = ad != null ? _doc.ResolveDict(ad.Get("AP")) : null;
   if (ap == null) continue;
   foreach (PdfObject av in ap.Items.Values)
   {
   PdfObject avo = _doc.Resolve(av);
   if (avo is PdfStream) Vorm((PdfStream)avo, res, 1);
   else if (avo is PdfDict) foreach (PdfObject x in ((PdfDict)avo).Items.Values) { PdfStream s2 = _doc.Resolve(x) as PdfStream; if (s2 != null) Vorm(s2, res, 1); }
   }
  }
 }
 }

 void Vorm(PdfStream v, PdfDict pagina, int diep)
 {
 // Depth is capped at 12 and every form stream is read at most once, so cyclic or shared XObjects
 // end the recursion.
 if (diep > 12 || !_gezien.Add(v)) return;
 PdfDict res = _doc.ResolveDict(v.Dict.Get("Resources")) ?? pagina;
 try { Inhoud(v.GetDecoded(_doc.Resolve), res, diep); } catch (Exception) { }
 }

 /// <summary>
 /// Tokenizes the content; begin marks the first token after the previous operator, so tokens begin
 /// to i-1 are the operands of the operator at i.
 /// </summary>
 void Inhoud(byte[] bytes, PdfDict res, int diep)
 {
 if (bytes == null || bytes.Length == 0) return;
 List<TextExtract.CsToken> t = TextExtract.ContentTokenizer.Tokenize(bytes);
 PdfDict font = null;
 int begin = 0;
 for (int i = 0; i < t.Count; i++)
 {
  if (t[i].Type != TextExtract.CsToken.Kind.Operator) continue;
  string op = t[i].Text;
  switch (op)
  {
  case "Tf":
  {
   // Tf needs at least a name and a size. An unknown font name sets font to null, so following
   // text stays unrecorded until the next valid Tf.
   if (i - begin >= 2 && t[begin].Type == TextExtract.CsToken.Kind.Name && res != null)
   { PdfDict fr = _doc.ResolveDict(res.Get("Font")); font = fr != null ? _doc.ResolveDict(fr.Get(t[begin].Text)) : null; }
   break;
  }
  case "Tj": case "'": case "\"": case "TJ":
  // Every string operand is recorded, which covers the strings inside a TJ array and skips the
  // numeric operands of the " operator.
  if (font != null) { for (int j = begin; j < i; j++) if (t[j].Type == TextExtract.CsToken.Kind.String) Noteer(font, t[j].Str); }
  break;
  case "Do":
  {
   if (i - begin >= 1 && t[i - 1].Type == TextExtract.CsToken.Kind.Name && res != null)
   {
   PdfDict xo = _doc.ResolveDict(res.Get("XObject"));
   PdfStream vorm = xo != null ? _doc.Resolve(xo.Get(t[i - 1].Text)) as PdfStream : null;
   // Only Form XObjects are followed, one level deeper, with the current resources as fallback
   // when the form has none.
   if (vorm != null && vorm.Dict.NameValue("Subtype") == "Form") Vorm(vorm, res, diep + 1);
   }
   break;
  }
  }
  begin = i + 1;
 }
 }

 void Noteer(PdfDict f, byte[] b)
 {
 if (b == null) return;
 HashSet<int> hs;
 // The entry is created even if no codes end up in it; Herstel skips empty sets.
 if (!Codes.TryGetValue(f, out hs)) Codes[f] = hs = new HashSet<int>();
 if (f.NameValue("Subtype") == "Type0")
 {
  string enc = f.NameValue("Encoding");
  if (enc != "Identity-H" && enc != "Identity-V") return;
  // Identity codes are two bytes, big-endian; for example, bytes 00 2A 01 give code 42, and the
  // odd trailing byte is dropped. In simple fonts each byte is a code.
  for (int i = 0; i + 1 < b.Length; i += 2) hs.Add(b[i] << 8 | b[i + 1]);
 }
 else foreach (byte c in b) hs.Add(c);
 }
 }

 /// <summary>
 /// One face of an installed font file. Gezicht reads the table offsets and advance widths once;
 /// cmap, name and GSUB are loaded later on demand by reopening the file.
 /// </summary>
 internal sealed class Systeemfont
 {
 public string Pad, Naam = "";
 public long Begin; // begin van het gezicht in het bestand (0, of in een collectie)
 /// <summary>
 /// An offset of -1 means the table is absent.
 /// </summary>
 long _gsubOffset = -1, _cmapOffset = -1, _nameOffset = -1;
 int _gsubLengte, _cmapLengte, _nameLengte, _eenheden = 1000;
 int[] _voortgang;
 public int Glyphs;
 /// <summary>
 /// _cmap maps Unicode to glyph; _omgekeerd maps a glyph to its lowest non-private-use code point.
 /// </summary>
 Dictionary<int, int> _cmap, _omgekeerd;
 /// <summary>
 /// _ligaturen maps a ligature glyph to its component sequences, and _enkel maps a substituted
 /// glyph back to the glyphs it replaces.
 /// </summary>
 Dictionary<int, List<int[]>> _ligaturen;
 Dictionary<int, List<int>> _enkel;

 /// <summary>
 /// A file starting with 'ttcf' is a collection, with its face count at byte 8 and face offsets
 /// from byte 12, read up to 64 faces. Any other file is one face at offset 0.
 /// </summary>
 public static List<Systeemfont> Lees(string pad)
 {
 var r = new List<Systeemfont>();
 byte[] kop;
 using (var fs = new FileStream(pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
 {
  kop = Lees(fs, 0, 12); if (kop == null) return r;
  if (kop[0] == (byte)'t' && kop[1] == (byte)'t' && kop[2] == (byte)'c' && kop[3] == (byte)'f')
  {
  int n = (int)U32(kop, 8);
  byte[] tabel = Lees(fs, 12, 4 * Math.Min(n, 64));
  for (int i = 0; tabel != null && i < Math.Min(n, 64); i++) { Systeemfont f = Gezicht(fs, pad, U32(tabel, 4 * i)); if (f != null) r.Add(f); }
  }
  else { Systeemfont f = Gezicht(fs, pad, 0); if (f != null) r.Add(f); }
 }
 return r;
 }

 /// <summary>
 /// Reads the 12-byte header and the 16-byte table records (tag, checksum, offset, length). The
 /// face is rejected if head, hhea, maxp, hmtx or cmap is missing or unreadable.
 /// </summary>
 static Systeemfont Gezicht(FileStream fs, string pad, long offset)
 {
 byte[] kop = Lees(fs, offset, 12); if (kop == null) return null;
 int aantalTabellen = U16(kop, 4);
 byte[] dl = Lees(fs, offset + 12, 16 * aantalTabellen); if (dl == null) return null;
 var f = new Systeemfont { Pad = pad, Begin = offset };
 long head = -1, hhea = -1, maxp = -1, hmtx = -1; int hmtxLengte = 0;
 for (int i = 0; i < aantalTabellen; i++)
 {
  string naam = System.Text.Encoding.ASCII.GetString(dl, 16 * i, 4);
  long p = U32(dl, 16 * i + 8); int l = (int)U32(dl, 16 * i + 12);
  switch (naam) { case "head": head = p; break; case "hhea": hhea = p; break; case "maxp": maxp = p; break; case "hmtx": hmtx = p; hmtxLengte = l; break;
  case "cmap": f._cmapOffset = p; f._cmapLengte = l; break; case "GSUB": f._gsubOffset = p; f._gsubLengte = l; break; case "name": f._nameOffset = p; f._nameLengte = l; break; }
 }
 if (head < 0 || hhea < 0 || maxp < 0 || hmtx < 0 || f._cmapOffset < 0) return null;
 byte[] kh = Lees(fs, head, 54), hh = Lees(fs, hhea, 36), mp = Lees(fs, maxp, 6);
 if (kh == null || hh == null || mp == null) return null;
 // unitsPerEm is at byte 18 of head, numGlyphs at byte 4 of maxp, and numberOfHMetrics at byte 34
 // of hhea, capped by how many four-byte records hmtx can hold.
 f._eenheden = U16(kh, 18); if (f._eenheden <= 0) return null;
 f.Glyphs = U16(mp, 4);
 int hm = Math.Min(U16(hh, 34), hmtxLengte / 4); if (hm <= 0) return null;
 byte[] ht = Lees(fs, hmtx, 4 * hm); if (ht == null) return null;
 f._voortgang = new int[hm]; for (int i = 0; i < hm; i++) f._voortgang[i] = U16(ht, 4 * i);
 return f;
 }

 public double Breedte(int gid)
 {
 if (gid < 0 || gid >= Glyphs) return double.NaN;
 // Glyphs past the last hmtx record take the last advance. The result is scaled to 1000 units per
 // em; for example, 1229 at 2048 units gives about 600.1.
 return (gid < _voortgang.Length ? _voortgang[gid] : _voortgang[_voortgang.Length - 1]) * 1000.0 / _eenheden;
 }

 public int GidVoor(int u) { LaadCmap(); int g; return _cmap.TryGetValue(u, out g) ? g : -1; }

 /// <summary>
 /// Tries the reverse cmap first, then every ligature whose components all resolve recursively.
 /// Only if no ligature works are single-substitution sources tried. The text is returned only when
 /// exactly one distinct candidate remains; for example, a ligature of the f and i glyphs gives
 /// "fi". Recursion stops past depth 4, and a component equal to the glyph itself fails.
 /// </summary>
 public string TekstVoorGid(int gid, int diep)
 {
 if (diep > 4) return null;
 LaadCmap();
 int u;
 if (_omgekeerd.TryGetValue(gid, out u)) return char.ConvertFromUtf32(u);
 LaadGsub();
 var kand = new HashSet<string>(StringComparer.Ordinal);
 List<int[]> lijst;
 if (_ligaturen.TryGetValue(gid, out lijst))
  foreach (int[] delen in lijst)
  {
  var sb = new StringBuilder();
  foreach (int g in delen) { string d = g == gid ? null : TekstVoorGid(g, diep + 1); if (d == null) { sb = null; break; } sb.Append(d); }
  if (sb != null) kand.Add(sb.ToString());
  }
 List<int> enkel;
 if (kand.Count == 0 && _enkel.TryGetValue(gid, out enkel))
  foreach (int g in enkel) { string d = g == gid ? null : TekstVoorGid(g, diep + 1); if (d != null) kand.Add(d); }
 if (kand.Count != 1) return null; // geen of meerdere kandidaten: geen eenduidige tekst
 foreach (string s in kand) return s;
 return null;
 }

 /// <summary>
 /// Also reads the face's full name. An exception leaves the maps as far as they were filled, and
 /// the load is not retried.
 /// </summary>
 void LaadCmap()
 {
 if (_cmap != null) return;
 _cmap = new Dictionary<int, int>(); _omgekeerd = new Dictionary<int, int>();
 try
 {
  byte[] cmapTabel; using (var fs = new FileStream(Pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
  {
  cmapTabel = Lees(fs, _cmapOffset, _cmapLengte);
  if (_nameOffset >= 0) Naam = LeesNaam(Lees(fs, _nameOffset, _nameLengte)) ?? "";
  }
  if (cmapTabel == null) return;
  int n = U16(cmapTabel, 2), sub = -1, prio = -1;
  for (int i = 0; i < n; i++)
  {
  int pid = U16(cmapTabel, 4 + 8 * i), eid = U16(cmapTabel, 6 + 8 * i);
  // Subtable priority: platform 3 encoding 10, then platform 0 encodings 4 or 6, then platform 3
  // encoding 1, then any other platform 0 subtable. All other subtables are ignored.
  int p = pid == 3 && eid == 10 ? 4 : pid == 0 && (eid == 4 || eid == 6) ? 3 : pid == 3 && eid == 1 ? 2 : pid == 0 ? 1 : -1;
  if (p > prio) { prio = p; sub = (int)U32(cmapTabel, 8 + 8 * i); }
  }
  if (sub < 0) return;
  int fmt = U16(cmapTabel, sub);
  if (fmt == 4)
  {
  // Format 4 stores segCountX2 at +6, followed by the endCode, reserved pad, startCode, idDelta
  // and idRangeOffset arrays.
  int s4 = U16(cmapTabel, sub + 6) / 2, eind = sub + 14, start = eind + 2 * s4 + 2, delta = start + 2 * s4, ro = delta + 2 * s4;
  for (int i = 0; i < s4; i++)
  {
  int e = U16(cmapTabel, eind + 2 * i), s = U16(cmapTabel, start + 2 * i);
  int d = S16(cmapTabel, delta + 2 * i), o = U16(cmapTabel, ro + 2 * i);
  for (int c = s; c <= e && c != 0xFFFF; c++)
  {
  int gid;
  // With idRangeOffset 0 the glyph is c plus delta, modulo 65536; for example, c 0x41 with delta
  // -29 gives 36. Otherwise the glyph is read at an address counted from that idRangeOffset entry
  // itself.
  if (o == 0) gid = (c + d) & 0xFFFF;
  else { int ad = ro + 2 * i + o + 2 * (c - s); gid = ad + 1 < cmapTabel.Length ? U16(cmapTabel, ad) : 0; if (gid != 0) gid = (gid + d) & 0xFFFF; }
  if (gid > 0) _cmap[c] = gid;
  }
  }
  }
  else if (fmt == 12)
  {
  // Each format 12 group holds start code, end code and start glyph, and maps the codes in order.
  int groepen = (int)U32(cmapTabel, sub + 12);
  for (int i = 0; i < groepen; i++)
  {
  int o = sub + 16 + 12 * i;
  long van = U32(cmapTabel, o), tot = U32(cmapTabel, o + 4), gid = U32(cmapTabel, o + 8);
  if (tot - van > 65536) continue; // ontaarde groep
  for (long c = van; c <= tot; c++) _cmap[(int)c] = (int)(gid + c - van);
  }
  }
  else if (fmt == 6)
  {
  // Format 6 maps a contiguous run of codes starting at firstCode. Any other format leaves the map
  // empty.
  int eerste = U16(cmapTabel, sub + 6), tel = U16(cmapTabel, sub + 8);
  for (int i = 0; i < tel; i++) { int gid = U16(cmapTabel, sub + 10 + 2 * i); if (gid > 0) _cmap[eerste + i] = gid; }
  }
  // omgekeerde lijst neemt de laagste code; tekens uit het privégebied tellen niet mee
  foreach (KeyValuePair<int, int> kv in _cmap) if (kv.Key < 0xE000 || kv.Key > 0xF8FF)
  { int ex; if (!_omgekeerd.TryGetValue(kv.Value, out ex) || kv.Key < ex) _omgekeerd[kv.Value] = kv.Key; }
 }
 catch (Exception) { }
 }

 void LaadGsub()
 {
 if (_ligaturen != null) return;
 _ligaturen = new Dictionary<int, List<int[]>>(); _enkel = new Dictionary<int, List<int>>();
 if (_gsubOffset < 0) return;
 try
 {
  byte[] gs; using (var fs = new FileStream(Pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) gs = Lees(fs, _gsubOffset, _gsubLengte);
  if (gs == null) return;
  // The GSUB LookupList offset is at byte 8. Every lookup is read, whatever feature uses it, but
  // only ligature (4) and single (1) substitutions are kept.
  int sl = U16(gs, 8); int lk = U16(gs, sl);
  for (int i = 0; i < lk; i++)
  {
  int offset = sl + U16(gs, sl + 2 + 2 * i);
  int soort = U16(gs, offset), n = U16(gs, offset + 4);
  for (int j = 0; j < n; j++)
  {
  int lu = offset + U16(gs, offset + 6 + 2 * j), soortLu = soort;
  if (soortLu == 7) { soortLu = U16(gs, lu + 2); lu = lu + (int)U32(gs, lu + 4); } // omweg: de toegepaste soort zit in het extra subtabel
  if (soortLu == 4) Ligaturen(gs, lu);
  else if (soortLu == 1) Enkel(gs, lu);
  }
  }
 }
 catch (Exception) { }
 }

 void Ligaturen(byte[] gs, int lu)
 {
 // Only coverage-based format 1 is read. Ligature sets follow coverage order, so set i starts with
 // covered glyph i; each ligature lists its glyph, its component count and the remaining count-1
 // components. Counts above 16 are skipped.
 if (U16(gs, lu) != 1) return;
 List<int> dk = Dekking(gs, lu + U16(gs, lu + 2));
 int sets = U16(gs, lu + 4);
 for (int i = 0; i < sets && i < dk.Count; i++)
 {
  int set = lu + U16(gs, lu + 6 + 2 * i);
  int n = U16(gs, set);
  for (int j = 0; j < n; j++)
  {
  int lig = set + U16(gs, set + 2 + 2 * j);
  int glyf = U16(gs, lig), aantal = U16(gs, lig + 2);
  if (aantal < 1 || aantal > 16) continue;
  var delen = new int[aantal]; delen[0] = dk[i];
  for (int k = 1; k < aantal; k++) delen[k] = U16(gs, lig + 4 + 2 * (k - 1));
  List<int[]> bestaand; if (!_ligaturen.TryGetValue(glyf, out bestaand)) _ligaturen[glyf] = bestaand = new List<int[]>();
  bestaand.Add(delen);
  }
 }
 }

 void Enkel(byte[] gs, int lu)
 {
 // Format 1 adds a signed delta modulo 65536; format 2 takes the substitute at the glyph's
 // coverage index. Pairs are stored as target to sources, so TekstVoorGid can work back from an
 // alternate glyph.
 int soort = U16(gs, lu);
 List<int> dk = Dekking(gs, lu + U16(gs, lu + 2));
 for (int i = 0; i < dk.Count; i++)
 {
  int na;
  if (soort == 1) na = (dk[i] + S16(gs, lu + 4)) & 0xFFFF;
  else if (soort == 2) { if (i >= U16(gs, lu + 4)) break; na = U16(gs, lu + 6 + 2 * i); }
  else return;
  List<int> bestaand; if (!_enkel.TryGetValue(na, out bestaand)) _enkel[na] = bestaand = new List<int>();
  bestaand.Add(dk[i]);
 }
 }

 static List<int> Dekking(byte[] gs, int d)
 {
 var uit = new List<int>();
 // Format 1 lists glyphs; format 2 uses six-byte range records expanded in order, so list
 // positions equal coverage indexes.
 int soort = U16(gs, d), n = U16(gs, d + 2);
 if (soort == 1) { for (int i = 0; i < n; i++) uit.Add(U16(gs, d + 4 + 2 * i)); }
 else if (soort == 2)
  for (int i = 0; i < n; i++) { int van = U16(gs, d + 4 + 6 * i), tot = U16(gs, d + 6 + 6 * i); for (int g = van; g <= tot; g++) uit.Add(g); }
 return uit;
 }

 /// <summary>De ruwe name-tabel van dit gezicht; null als die ontbreekt of niet te lezen is.</summary>
 public byte[] NaamTabel()
 {
 // Returns null when the face has no name table, because Lees rejects a negative offset.
 try { using (var fs = new FileStream(Pad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return Lees(fs, _nameOffset, _nameLengte); }
 catch (Exception) { return null; }
 }

 internal static string LeesNaam(byte[] tabel, int id = 4)
 {
 if (tabel == null) return null;
 // The storage offset is at byte 4 and records are 12 bytes each. The first matching record whose
 // text lies inside the table is returned.
 int aantal = U16(tabel, 2), o = U16(tabel, 4);
 for (int i = 0; i < aantal; i++)
 {
  int r = 6 + 12 * i;
  // Only Windows-platform records of name id id (4 is the full name) are read, as UTF-16BE.
  if (U16(tabel, r) == 3 && U16(tabel, r + 6) == id)
  {
  int l = U16(tabel, r + 8), p = U16(tabel, r + 10);
  if (o + p + l <= tabel.Length) return System.Text.Encoding.BigEndianUnicode.GetString(tabel, o + p, l);
  }
 }
 return null;
 }

 static byte[] Lees(FileStream fs, long offset, int lengte)
 {
 // Reads exactly lengte bytes, or returns null when the range leaves the file or a read comes up
 // short.
 if (offset < 0 || lengte <= 0 || offset + lengte > fs.Length) return null;
 var b = new byte[lengte];
 fs.Seek(offset, SeekOrigin.Begin);
 int n = 0;
 while (n < lengte) { int m = fs.Read(b, n, lengte - n); if (m <= 0) return null; n += m; }
 return b;
 }
 /// <summary>
 /// Big-endian readers, as the OpenType tables require.
 /// </summary>
 static int U16(byte[] b, int p) { return (b[p] << 8) | b[p + 1]; }
 static int S16(byte[] b, int p) { int v = U16(b, p); return v < 0x8000 ? v : v - 0x10000; }
 static long U32(byte[] b, int p) { return ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3]; }
 }

 /// <summary>
 /// Scans installed fonts once per process under a lock; fonts installed later are not seen.
 /// </summary>
 internal static class Systeemfonts
 {
 static List<Systeemfont> _alle;
 static readonly object Slot = new object();

 internal static List<Systeemfont> Alle()
 {
 lock (Slot)
 {
 if (_alle != null) return _alle;
 var lijst = new List<Systeemfont>();
 var bekeken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 foreach (string pad in Mappen())
 {
  string[] bestanden;
  // Subfolders are searched only for CloudFonts folders and paths starting with '/'. Files are
  // taken only by extension, each full path once, and unreadable files are skipped.
  try { bestanden = Directory.GetFiles(pad, "*.*", pad.IndexOf("CloudFonts", StringComparison.OrdinalIgnoreCase) >= 0 || pad.StartsWith("/", StringComparison.Ordinal) ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly); }
  catch (Exception) { continue; }
  foreach (string b in bestanden)
  {
  string ext = Path.GetExtension(b).ToLowerInvariant();
  if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
  if (!bekeken.Add(Path.GetFullPath(b))) continue;
  try { lijst.AddRange(Systeemfont.Lees(b)); } catch (Exception) { }
  }
 }
 _alle = lijst;
 return _alle;
 }
 }

 static IEnumerable<string> Mappen()
 {
 // Collects the system and per-user font folders of Windows and of Unix-style systems. The
 // home-based folders are added only when the home path starts with '/', and only folders that
 // exist are yielded.
 var lijst = new List<string>();
 try { lijst.Add(Environment.GetFolderPath(Environment.SpecialFolder.Fonts)); } catch (Exception) { }
 try
 {
  string lokaal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
  if (!string.IsNullOrEmpty(lokaal))
  {
  lijst.Add(Path.Combine(lokaal, "Microsoft", "Windows", "Fonts"));
  lijst.Add(Path.Combine(lokaal, "Microsoft", "FontCache", "4", "CloudFonts"));
  }
 }
 catch (Exception) { }
 lijst.Add("/Library/Fonts"); lijst.Add("/System/Library/Fonts");
 lijst.Add("/usr/share/fonts"); lijst.Add("/usr/local/share/fonts");
 try
 {
  string thuis = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
  if (!string.IsNullOrEmpty(thuis) && thuis.StartsWith("/", StringComparison.Ordinal)) { lijst.Add(Path.Combine(thuis, "Library", "Fonts")); lijst.Add(Path.Combine(thuis, ".local", "share", "fonts")); }
 }
 catch (Exception) { }

 foreach (string p in lijst) if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) yield return p;
 }

 /// <summary>
 /// A font is kept only if it has more glyphs than the largest gap glyph id, and if every known gap
 /// width is within 8 units of its own. For pairs with a known glyph, more than 10% width
 /// mismatches reject the font.
 /// </summary>
 public static List<Systeemfont> Zoek(List<Paar> paren, List<KeyValuePair<int, double>> breedtes)
 {
 int grootste = 0; foreach (KeyValuePair<int, double> b in breedtes) grootste = Math.Max(grootste, b.Key);
 var kand = new List<KeyValuePair<Systeemfont, double>>(); // font + afstand
 foreach (Systeemfont f in Alle())
 {
  if (f.Glyphs <= grootste) continue; // font heeft de glyphen van het origineel niet
  bool afwijzing = false;
  foreach (KeyValuePair<int, double> b in breedtes)
  if (!double.IsNaN(b.Value) && Math.Abs(f.Breedte(b.Key) - b.Value) > 8) { afwijzing = true; break; } // de zekere breedtes zijn het anker
  if (afwijzing) continue;
  int hebben = 0, geen = 0;
  foreach (Paar p in paren) if (p.Gid >= 0)
  { hebben++; if (p.Gid >= f.Glyphs || Math.Abs(f.Breedte(p.Gid) - p.Breedte) > 8) geen++; }
  if (hebben > 0 && geen * 10 > hebben) continue;
  // Each pair's code point must map through the cmap to the same glyph, when known, with a width
  // within 8 units. A font needs 6 hits and at most 10% misses; for example, 2 misses among 20
  // pairs pass but 3 fail.
  int treffers = 0; double ergsteVerschil = 0; geen = 0;
  foreach (Paar p in paren)
  {
  int g = f.GidVoor(p.Unicode);
  if (g <= 0 || (p.Gid >= 0 && g != p.Gid)) { geen++; continue; }
  double v = Math.Abs(f.Breedte(g) - p.Breedte);
  if (v > 8) { geen++; continue; }
  treffers++; ergsteVerschil = Math.Max(ergsteVerschil, v);
  }
  if (treffers < 6 || geen * 10 > paren.Count) continue;
  kand.Add(new KeyValuePair<Systeemfont, double>(f, ergsteVerschil));
 }
 kand.Sort((x, y) => x.Value.CompareTo(y.Value));
 var beste = new List<Systeemfont>();
 // The score is the worst width difference among the hits; every font within 2.5 of the best score
 // is returned, best first.
 foreach (KeyValuePair<Systeemfont, double> kv in kand) if (kv.Value <= kand[0].Value + 2.5) beste.Add(kv.Key);
 return beste;
 }
 }
 }
}
