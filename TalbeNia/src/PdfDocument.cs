/*
 * Holds a PDF as a numbered object table plus a trailer, and derives a flat page list by walking
 * the page tree from the catalog. Load copies the parser's objects, generations and trailer, takes
 * /Encrypt out of the trailer, and moves the next free object number past the highest loaded one
 * so AddObject does not reuse a loaded number. The page list is cached in _pages and rebuilt on
 * the next Pages access after InvalidatePages. Save changes the document itself before writing: it
 * refreshes the second ID string, stamps the producer and strips signatures. When SetEncryption
 * was called earlier, Save adds an encryption dictionary only for the duration of the write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Het geladen PDF-document: objecten, trailer en de paginastructuur.
    /// </summary>
    public sealed class PdfDocument
    {
        /// <summary>
        /// Object number to object; the sorted dictionary keeps iteration in ascending
        /// object-number order.
        /// </summary>
        public readonly SortedDictionary<int, PdfObject> Objects = new SortedDictionary<int, PdfObject>();
        /// <summary>
        /// Generation per object number; AddObject records 0 for each new object.
        /// </summary>
        public readonly Dictionary<int, int> Gens = new Dictionary<int, int>();
        public PdfDict Trailer = new PdfDict();
        public readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Number AddObject hands out next. Load raises it to one past the highest loaded key, so
        /// keys 1..40 give 41 and gaps below the maximum stay unused; CreateNew starts at 1, so its
        /// page, pages node and catalog get 1, 2 and 3.
        /// </summary>
        private int _nextNum = 1;
        /// <summary>
        /// Cached page list; null means BuildPages runs on the next Pages access.
        /// </summary>
        private List<PdfPage> _pages;
        /// <summary>
        /// Crypto set by SetEncryption for later saves; while it is null, Save writes unencrypted
        /// output.
        /// </summary>
        private PdfCrypto _saveCrypto;
        /// <summary>
        /// Encryption dictionary produced together with _saveCrypto; it sits in Objects only while
        /// Save is writing.
        /// </summary>
        private PdfDict _saveEncDict;

        /// <summary>
        /// Het ingelezen bronbestand was versleuteld (encryptiewoordenboek in de
        /// trailer). De gebruikte ontsleuteling staat in <see cref="SourceCrypto"/>.
        /// </summary>
        public bool WasEncrypted { get; private set; }
        public PdfCrypto SourceCrypto { get; private set; }

        /// <summary>
        /// Het /Encrypt-item uit de oorspronkelijke trailer; het wordt bij het
        /// laden uit de trailer gehaald.
        /// </summary>
        public PdfObject BronEncrypt { get; private set; }

        // ------------------------------------------------------------------
        // Laden / aanmaken
        // ------------------------------------------------------------------
        public static PdfDocument Load(byte[] data, string password)
        {
            var pf = PdfParser.Parse(data, password);
            var d = new PdfDocument();
            foreach (var kv in pf.Objects) d.Objects[kv.Key] = kv.Value;
            foreach (var kv in pf.Gens) d.Gens[kv.Key] = kv.Value;
            d.Trailer = pf.Trailer;
            d.Warnings.AddRange(pf.Warnings);
            d.WasEncrypted = pf.WasEncrypted;
            d.SourceCrypto = pf.Crypto;
            // The source /Encrypt is kept in BronEncrypt and removed from the trailer, so Save
            // writes an /Encrypt entry only when SetEncryption supplied one.
            d.BronEncrypt = d.Trailer.Get("Encrypt");
            d.Trailer.Remove("Encrypt");
            foreach (var n in d.Objects.Keys) if (n >= d._nextNum) d._nextNum = n + 1;
            d.BuildPages();
            return d;
        }

        public static PdfDocument LoadFile(string path, string password)
        {
            return Load(File.ReadAllBytes(path), password);
        }

        /// <summary>
        /// Objects are created in dependency order: the page first, then the pages node that lists
        /// the page's number, then the catalog pointing at the pages node; the page's /Parent can
        /// only be set once the pages node has a number.
        /// </summary>
        public static PdfDocument CreateNew(double width, double height)
        {
            var d = new PdfDocument();
            var page = new PdfDict();
            page.Set("Type", new PdfName("Page"));
            page.Set("MediaBox", new PdfArray(new double[] { 0, 0, width, height }));
            page.Set("Resources", new PdfDict());
            int pageNum = d.AddObject(page);
            var pages = new PdfDict();
            pages.Set("Type", new PdfName("Pages"));
            var kids = new PdfArray();
            kids.Add(new PdfRef(pageNum, 0));
            pages.Set("Kids", kids);
            pages.Set("Count", new PdfNumber(1));
            int pagesNum = d.AddObject(pages);
            page.Set("Parent", new PdfRef(pagesNum, 0));
            var catalog = new PdfDict();
            catalog.Set("Type", new PdfName("Catalog"));
            catalog.Set("Pages", new PdfRef(pagesNum, 0));
            int catNum = d.AddObject(catalog);
            d.Trailer.Set("Root", new PdfRef(catNum, 0));
            d.BuildPages();
            return d;
        }

        /// <summary>
        /// Stores the object under the next free number with generation 0 and returns that number;
        /// the page cache is left as it is, so new page objects appear in Pages only after
        /// InvalidatePages.
        /// </summary>
        public int AddObject(PdfObject o)
        {
            int n = _nextNum++;
            Objects[n] = o;
            Gens[n] = 0;
            return n;
        }

        public PdfObject Resolve(PdfObject o)
        {
            return Refs.Deref(Objects, o);
        }

        /// <summary>
        /// Gives null when the resolved object is not a dictionary, which the page walk and
        /// signature code treat as absent.
        /// </summary>
        public PdfDict ResolveDict(PdfObject o)
        {
            return Resolve(o) as PdfDict;
        }

        /// <summary>
        /// Looked up through the trailer's /Root on every access, never cached.
        /// </summary>
        public PdfDict Catalog { get { return ResolveDict(Trailer.Get("Root")); } }

        /// <summary>Samengevoegde inhoud van de /Contents van een pagina.</summary>
        public byte[] PageContentBytes(PdfDict page)
        {
            var o = new List<byte>();
            PdfObject c = Resolve(page.Get("Contents"));
            // /Contents may be a single stream or an array of streams; entries that do not resolve
            // to a stream are skipped, and a missing /Contents gives an empty array.
            var items = new List<PdfObject>();
            if (c is PdfArray) items.AddRange(((PdfArray)c).Items);
            else if (c is PdfStream) items.Add(c);
            foreach (var item in items)
            {
                var s = Resolve(item) as PdfStream;
                if (s == null) continue;
                // A piece that fails to decode is appended still encoded, so one bad stream does
                // not fail the whole page.
                try { o.AddRange(s.GetDecoded(Resolve)); }
                catch (Exception) { o.AddRange(s.Raw); }
                // A newline after each piece keeps operators at stream boundaries from running
                // together.
                o.Add((byte)'\n');
            }
            return o.ToArray();
        }

        // ------------------------------------------------------------------
        // Info-woordenboek en paginastructuur
        // ------------------------------------------------------------------
        public PdfDict EnsureInfo()
        {
            // Returns the existing /Info dictionary, or creates an empty one as a new indirect
            // object and links it from the trailer.
            PdfDict info = ResolveDict(Trailer.Get("Info"));
            if (info == null)
            {
                info = new PdfDict();
                int num = AddObject(info);
                Trailer.Set("Info", new PdfRef(num, 0));
            }
            return info;
        }

        public List<PdfPage> Pages
        {
            get { if (_pages == null) BuildPages(); return _pages; }
        }

        public int PageCount { get { return Pages.Count; } }

        /// <summary>
        /// Call after changing the page tree; the next Pages access walks it again.
        /// </summary>
        public void InvalidatePages() { _pages = null; }

        private void BuildPages()
        {
            // The list starts empty, so a missing catalog or /Pages gives zero pages rather than
            // null.
            _pages = new List<PdfPage>();
            PdfDict catalog = Catalog;
            if (catalog == null) return;
            PdfObject root = catalog.Get("Pages");
            PdfDict rootPages = ResolveDict(root);
            if (rootPages == null) return;
            // US Letter in points, used for pages with no MediaBox on themselves or on any
            // ancestor.
            var letter = new PdfArray(new double[] { 0, 0, 612, 792 });
            Walk(root, rootPages, null, null, 0, null, letter, new HashSet<int>(), 0);
        }

        /// <summary>
        /// Depth-first walk that carries inherited MediaBox, CropBox, Rotate and Resources down the
        /// tree, a node's own value overriding the inherited one. The visited set of object numbers
        /// stops reference cycles and the depth cap of 64 bounds recursion, so a malformed tree
        /// yields a partial page list.
        /// </summary>
        private void Walk(PdfObject node, PdfDict d, PdfArray media, PdfArray crop,
                          int rotate, PdfObject resources, PdfArray fallbackMedia,
                          HashSet<int> visited, int depth)
        {
            if (d == null || depth > 64) return;
            var nref = node as PdfRef;
            if (nref != null && !visited.Add(nref.Num)) return;

            PdfArray m = Resolve(d.Get("MediaBox")) as PdfArray ?? media;
            PdfArray c = Resolve(d.Get("CropBox")) as PdfArray ?? crop;
            // Resources is inherited unresolved, possibly as a reference.
            PdfObject res = d.Get("Resources") ?? resources;
            var rot = Resolve(d.Get("Rotate")) as PdfNumber;
            int rot2 = rot != null ? rot.Int : rotate;

            string type = d.NameValue("Type");
            PdfObject kidsObj = Resolve(d.Get("Kids"));
            // A node counts as a page when /Type is Page, or when /Type is missing and it has no
            // /Kids.
            if (type == "Page" || (type == null && kidsObj == null))
            {
                // Brings rotation into 0..359, then rounds down to a multiple of 90: -90 gives
                // 270, 450 gives 90, and 100 gives 90.
                int rr = ((rot2 % 360) + 360) % 360;
                rr = (rr / 90) * 90;
                // ObjNum is 0 when the page dictionary sits directly inside /Kids rather than
                // behind a reference.
                var page = new PdfPage { ObjNum = nref != null ? nref.Num : 0, Dict = d,
                    MediaBox = m ?? fallbackMedia, CropBox = c, Rotate = rr, Resources = res };
                _pages.Add(page);
                return;
            }
            var kids = kidsObj as PdfArray;
            // A non-page node without a /Kids array contributes no pages.
            if (kids == null) return;
            foreach (PdfObject k in kids.Items)
            {
                PdfDict kd = ResolveDict(k);
                Walk(k, kd, m, c, rot2, res, fallbackMedia, visited, depth + 1);
            }
        }

        // ------------------------------------------------------------------
        // Wegschrijven
        // ------------------------------------------------------------------

        /// <summary>
        /// Stelt versleuteling in voor het volgende wegschrijven met <see cref="Save(bool)"/>.
        /// </summary>
        public void SetEncryption(string userPw, string ownerPw, int pLevel, int version)
        {
            // The key setup needs the first ID string, so EnsureId fixes it before the crypto is
            // built; VerversId in Save keeps that first part unchanged.
            byte[] id = EnsureId();
            _saveCrypto = PdfCrypto.ForWriting(userPw, ownerPw, pLevel, version, id, out _saveEncDict);
        }

        /// <summary>Is versleuteling ingesteld voor het volgende wegschrijven.</summary>
        public bool VersleuteltBijOpslaan { get { return _saveCrypto != null; } }

        /// <summary>Behoudt het eerste deel van de document-ID en geeft het tweede deel een nieuwe willekeurige waarde.</summary>
        private void VerversId()
        {
            // Reuses the first ID part so it still matches what SetEncryption used, and replaces
            // only the second part.
            byte[] eerste = EnsureId();
            byte[] tweede = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(tweede);
            Trailer.Set("ID", new PdfArray(new PdfObject[] {
                new PdfString(eerste, true), new PdfString(tweede, true) }));
        }

        /// <summary>De huidige eerste ID-string; ontbreekt of ongeldig -> aangemaakt en vastgelegd.</summary>
        private byte[] EnsureId()
        {
            var id = Trailer.Get("ID") as PdfArray;
            // Only a non-empty string as the first element counts as an existing ID.
            if (id != null && id.Count > 0)
            {
                var bestaand = id[0] as PdfString;
                if (bestaand != null && bestaand.Bytes.Length > 0) return bestaand.Bytes;
            }
            byte[] nieuw = new byte[16];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(nieuw);
            var s = new PdfString(nieuw, true);
            // A new ID uses the same 16 random bytes for both parts, the second as a separate
            // copy.
            Trailer.Set("ID", new PdfArray(new PdfObject[] { s, new PdfString((byte[])nieuw.Clone(), true) }));
            return nieuw;
        }

        /// <summary>Schrijft onze identificatie als producent in het documentwoordenboek.</summary>
        public void StempelProducent()
        {
            // Any failure is swallowed, so Save continues without the producer stamp.
            try
            {
                PdfDict info = EnsureInfo();
                // The current Producer text, or an empty string when it is absent, is passed to
                // Bibliotheekversie.ZetIn.
                PdfString bestaand = Resolve(info.Get("Producer")) as PdfString;
                info.Set("Producer", new PdfString(
                    Bibliotheekversie.ZetIn(bestaand != null ? bestaand.Text : "")));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Verwijdert alle digitale handtekeningen: de velden, de annotaties en de
        /// handtekeningwaarden. Geeft het aantal verwijderde handtekeningvelden terug.
        /// </summary>
        /// <remarks>
        /// Na het herschrijven van het bestand kloppen de ondertekende byte-reeksen
        /// (ByteRange) niet meer.
        /// </remarks>
        public int RemoveSignatures()
        {
            int verwijderd = 0;
            try
            {
                PdfDict catalog = Catalog;
                if (catalog == null) return 0;

                // teVerwijderen holds signature field numbers so the same objects are dropped from
                // page /Annots; teVerwijderenWaarden holds every object number to delete,
                // including each field and its /V value.
                var teVerwijderen = new Dictionary<int, bool>();
                var teVerwijderenWaarden = new Dictionary<int, bool>();

                // de velden van het interactieve formulier
                PdfDict acroForm = ResolveDict(catalog.Get("AcroForm"));
                if (acroForm != null)
                {
                    var fields = Resolve(acroForm.Get("Fields")) as PdfArray;
                    if (fields != null)
                    {
                        var behouden = new PdfArray();
                        foreach (PdfObject item in fields.Items)
                        {
                            PdfDict fdict = ResolveDict(item);
                            if (IsHandtekening(fdict))
                            {
                                verwijderd++;
                                PdfRef r = item as PdfRef;
                                // Only fields given by reference can be deleted from Objects; a
                                // direct field dictionary is just left out of the new Fields
                                // array.
                                if (r != null) { teVerwijderen[r.Num] = true; teVerwijderenWaarden[r.Num] = true; }
                                PdfRef v = fdict != null ? fdict.Get("V") as PdfRef : null;
                                if (v != null) teVerwijderenWaarden[v.Num] = true;
                            }
                            else behouden.Add(item);
                        }
                        // Once any signature field is removed, SigFlags goes, and an AcroForm left
                        // with no fields is removed from the catalog.
                        if (verwijderd > 0)
                        {
                            acroForm.Set("Fields", behouden);
                            acroForm.Remove("SigFlags");
                            if (behouden.Count == 0) catalog.Remove("AcroForm");
                        }
                    }
                }

                // de handtekeningsannotaties in de pagina's
                foreach (PdfPage page in Pages)
                {
                    var annots = Resolve(page.Dict.Get("Annots")) as PdfArray;
                    if (annots == null) continue;
                    var nieuwe = new PdfArray();
                    foreach (PdfObject item in annots.Items)
                    {
                        PdfRef r = item as PdfRef;
                        // Annotations that are the removed field objects themselves are dropped
                        // without testing them again.
                        if (r != null && teVerwijderen.ContainsKey(r.Num)) continue;
                        PdfDict d = ResolveDict(item);
                        // Other signature annotations, such as widgets not listed in Fields, are
                        // dropped as well and their objects queued for deletion; these do not add
                        // to the returned count.
                        if (IsHandtekening(d))
                        {
                            if (r != null) teVerwijderenWaarden[r.Num] = true;
                            PdfRef v = d != null ? d.Get("V") as PdfRef : null;
                            if (v != null) teVerwijderenWaarden[v.Num] = true;
                        }
                        else nieuwe.Add(item);
                    }
                    // /Annots is replaced only when something was removed.
                    if (nieuwe.Count != annots.Count) page.Dict.Set("Annots", nieuwe);
                }

                // de rechten-eigenschap (DocMDP) hoort bij een nu verdwenen handtekening
                if (verwijderd > 0) catalog.Remove("Perms");

                // Deletion comes last so the checks above can still resolve the objects they
                // inspect.
                foreach (var kv in teVerwijderenWaarden)
                {
                    Objects.Remove(kv.Key);
                    Gens.Remove(kv.Key);
                }
            }
            catch (Exception) { }
            // Exceptions are swallowed; changes already made remain, and the count covers the
            // fields removed before the failure.
            return verwijderd;
        }

        /// <summary>
        /// A dictionary is a signature when /FT is Sig, or when its /V resolves to a dictionary
        /// with both /ByteRange and /Contents; the second test also matches dictionaries that have
        /// no /FT of their own.
        /// </summary>
        private bool IsHandtekening(PdfDict d)
        {
            if (d == null) return false;
            if (d.NameValue("FT") == "Sig") return true;
            PdfDict w = ResolveDict(d.Get("V"));
            return w != null && w.Get("ByteRange") != null && w.Get("Contents") != null;
        }

        public byte[] Save(bool xrefStreams)
        {
            // Every save gets a new second ID part, and because RemoveSignatures runs here, saving
            // always strips signatures from the document in memory as well.
            VerversId();
            StempelProducent();
            RemoveSignatures();
            if (_saveCrypto != null)
            {
                // het versleutelingswoordenboek bestaat alleen tijdens het wegschrijven
                Trailer.Remove("Encrypt");
                // The encryption dictionary gets a temporary number; the finally removes it and
                // steps _nextNum back, so repeated saves reuse that number and the document is
                // left as before.
                int encNum = AddObject(_saveEncDict);
                Trailer.Set("Encrypt", new PdfRef(encNum, 0));
                try { return PdfWriter.Write(Objects, Gens, Trailer, _saveCrypto, encNum, xrefStreams); }
                finally { Objects.Remove(encNum); Gens.Remove(encNum); Trailer.Remove("Encrypt"); _nextNum--; }
            }
            // Unencrypted path: no crypto, and -1 in place of an encryption object number.
            return PdfWriter.Write(Objects, Gens, Trailer, null, -1, xrefStreams);
        }

        public void SaveFile(string path, bool xrefStreams)
        {
            File.WriteAllBytes(path, Save(xrefStreams));
        }
    }
}
