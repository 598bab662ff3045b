/*
 * Loads the native PDFium library on demand and renders one page of an in-memory PDF into a
 * managed pixel buffer. Beschikbaar searches a list of candidate paths once, loads the first that
 * works, installs an import resolver so the pdfium.dll declarations bind to that handle, and
 * initialises the library; the result, success or error text, is cached for later calls.
 * RenderPageRaw pins the PDF bytes and an output array, has PDFium draw the page and then its form
 * layer straight into that array, and releases bitmap, page, document and pins in nested finally
 * blocks. The rendering calls run under PdfiumSlot, so one render runs at a time across threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TalbeNia
{
    /// <summary>
    /// Rendert een PDF-pagina tot pixels met de PDFium-bibliotheek
    /// (pdfium.dll, pdfium.dylib of libpdfium.so).
    /// </summary>
    public static class PdfiumRenderer
    {
        /// <summary>
        /// _initialized and _loadError cache the outcome of the first search; after a failure no
        /// new search is made.
        /// </summary>
        private static bool _initialized;
        private static string _loadError;
        /// <summary>
        /// Native handle that the import resolver returns for pdfium.dll.
        /// </summary>
        private static IntPtr _handle;
        /// <summary>
        /// Guards the one-time search and load in Beschikbaar.
        /// </summary>
        private static readonly object InitLock = new object();

        // FPDF_InitLibrary wordt eenmalig aangeroepen; de bibliotheek blijft
        // voor het hele procesleven geladen.
        // Laden, pagina-aanvraag, renderen en opruimen gebeuren onder dit ene slot.
        internal static readonly object PdfiumSlot = new object();

        /// <summary>
        /// Every entry point is declared against pdfium.dll; the resolver from ZetResolver maps
        /// that name to whichever file was loaded, including the .dylib and .so names.
        /// </summary>
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_InitLibrary();
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_CloseDocument(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern int FPDF_GetPageCount(IntPtr doc);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDF_ClosePage(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern float FPDF_GetPageWidthF(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern float FPDF_GetPageHeightF(IntPtr page);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFBitmap_CreateEx(int w, int h, int format, IntPtr b, int stride);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFBitmap_FillRect(IntPtr bmp, int l, int t, int w, int h, uint c);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_RenderPageBitmap(IntPtr bmp, IntPtr page, int startX, int startY,
                                                         int w, int h, int rotate, int flags);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        // formulierlaag: FPDFDOC_InitFormFillEnvironment en FPDF_FFLDraw
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FPDFDOC_InitFormFillEnvironment(IntPtr doc, IntPtr formInfo);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDFDOC_ExitFormFillEnvironment(IntPtr hForm);
        [DllImport("pdfium.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void FPDF_FFLDraw(IntPtr hForm, IntPtr bitmap, IntPtr page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        /// <summary>
        /// File names tried per platform; Windows and any platform not matched here use pdfium.dll.
        /// </summary>
        private static string[] Bibliotheeknamen()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return new string[] { "libpdfium.dylib", "pdfium.dylib" };
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                return new string[] { "libpdfium.so", "pdfium.so" };
            return new string[] { "pdfium.dll" };
        }

        /// <summary>
        /// SetDllImportResolver may be set only once per assembly, so this flag keeps ZetResolver
        /// to a single registration.
        /// </summary>
        private static bool _resolverGezet;

        // Koppelt de DllImport-naam pdfium.dll aan de via een absoluut pad
        // geladen bibliotheek.
        private static void ZetResolver()
        {
            if (_resolverGezet) return;
            // Other library names get IntPtr.Zero, which leaves them to the default probing.
            NativeLibrary.SetDllImportResolver(typeof(PdfiumRenderer).Assembly,
                (naam, assembly, zoekpad) => naam == "pdfium.dll" ? _handle : IntPtr.Zero);
            _resolverGezet = true;
        }

        /// <summary>
        /// Returns IntPtr.Zero instead of throwing when the file cannot be loaded, so the search
        /// moves on to the next candidate.
        /// </summary>
        private static IntPtr Laad(string pad)
        {
            IntPtr handle;
            return NativeLibrary.TryLoad(pad, out handle) ? handle : IntPtr.Zero;
        }

        /// <summary>
        /// Returns true once the library is loaded and initialised, with fout null; otherwise false
        /// with the cached error text.
        /// </summary>
        public static bool Beschikbaar(out string fout)
        {
            lock (InitLock)
            {
                if (_initialized) { fout = null; return true; }
                if (_loadError != null) { fout = _loadError; return false; }
                // The subfolders of the process architecture are searched for the architecture-specific layouts.
                string bouw = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
                // Assembly.Location can be empty, for example in a single-file app, so the base
                // directory or "." is used instead.
                string assemblyMap = Path.GetDirectoryName(typeof(PdfiumRenderer).Assembly.Location);
                if (string.IsNullOrEmpty(assemblyMap)) assemblyMap = AppContext.BaseDirectory ?? ".";
                // kandidaatpaden voor de bibliotheek
                var kandidaten = new List<string>();
                // The TALBENIAIUM environment variable is tried first; when unset it adds null,
                // which the loop skips.
                kandidaten.Add(Environment.GetEnvironmentVariable("TALBENIAIUM"));
                // For each file name: beside the assembly, in an architecture folder, in
                // pdfium/<arch>/bin trees up to two levels higher, and in a sibling Frameworks
                // folder. Example on x64 Linux: after the variable come <dir>/libpdfium.so and
                // then <dir>/x64/libpdfium.so.
                foreach (var naam in Bibliotheeknamen())
                {
                    kandidaten.Add(Path.Combine(assemblyMap, naam));
                    kandidaten.Add(Path.Combine(assemblyMap, bouw, naam));
                    kandidaten.Add(Path.Combine(assemblyMap, "pdfium", bouw, "bin", naam));
                    kandidaten.Add(Path.Combine(assemblyMap, "..", "pdfium", bouw, "bin", naam));
                    kandidaten.Add(Path.Combine(assemblyMap, "..", "..", "pdfium", bouw, "bin", naam));
                    kandidaten.Add(Path.Combine(assemblyMap, "..", "Frameworks", naam));
                }
                foreach (string k in kandidaten)
                {
                    if (string.IsNullOrEmpty(k) || !File.Exists(k)) continue;
                    // Loaded by full path, so the result does not depend on the current directory.
                    IntPtr handle = Laad(Path.GetFullPath(k));
                    if (handle != IntPtr.Zero)
                    {
                        _handle = handle;
                        ZetResolver();
                        // The resolver has to be in place before this call, since FPDF_InitLibrary
                        // is the first call that binds to pdfium.dll.
                        FPDF_InitLibrary();
                        _initialized = true;
                        fout = null;
                        return true;
                    }
                }
                // The message names only the first file name for the platform plus the
                // architecture, and is kept for every later call.
                _loadError = Bibliotheeknamen()[0] + " (" + bouw + ") niet gevonden of niet laadbaar";
                fout = _loadError;
                return false;
            }
        }

        /// <param name="dpi">Pixels per inch; 72 dpi = 1 pixel per PDF-punt.</param>
        public static RauwBeeld RenderPageRaw(byte[] pdfData, int pageNumber, double dpi)
        {
            // pageNumber is 1-based. Throws InvalidOperationException when PDFium is unavailable
            // or fails, and ArgumentOutOfRangeException for a page outside 1..page count.
            string fout;
            if (!Beschikbaar(out fout)) throw new InvalidOperationException(fout);
            lock (PdfiumSlot)
            {
                // Pinned so the GC cannot move the array while PDFium reads through the pointer;
                // the pin is freed only after the document is closed.
                GCHandle pin = GCHandle.Alloc(pdfData, GCHandleType.Pinned);
                try
                {
                    // No password is passed, so a document that needs one fails to open here.
                    IntPtr doc = FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), pdfData.Length, null);
                    if (doc == IntPtr.Zero) throw new InvalidOperationException("PDFium kan het document niet lezen");
                    try
                    {
                        if (pageNumber < 1 || pageNumber > FPDF_GetPageCount(doc))
                            throw new ArgumentOutOfRangeException("pageNumber");
                        // PDFium page indices are 0-based.
                        IntPtr page = FPDF_LoadPage(doc, pageNumber - 1);
                        if (page == IntPtr.Zero) throw new InvalidOperationException("PDFium kan de pagina niet laden");
                        try
                        {
                            // Points times dpi/72, rounded up; subtracting 0.0001 stops float
                            // noise from adding a pixel. Example: 612 pt at 150 dpi is exactly
                            // 1275, so the width is 1275, not 1276.
                            double bw = Math.Ceiling(FPDF_GetPageWidthF(page) * dpi / 72.0 - 0.0001);
                            double bh = Math.Ceiling(FPDF_GetPageHeightF(page) * dpi / 72.0 - 0.0001);
                            // Checked in double before any cast: the row byte count and height
                            // must fit an int and the whole buffer a single .NET array.
                            if (bh > int.MaxValue || bw * 4.0 > int.MaxValue
                                || Math.Max(1.0, bw) * 4.0 * Math.Max(1.0, bh) > Array.MaxLength)
                                throw new InvalidOperationException("Pagina te groot om te renderen");
                            // At least 1x1, so a page with zero size still gives a valid bitmap.
                            int w = Math.Max(1, (int)bw);
                            int h = Math.Max(1, (int)bh);
                            // Four bytes per pixel and no row padding, so Stride is always
                            // Breedte*4.
                            int strideUit = w * 4;
                            byte[] pix = new byte[strideUit * h];
                            GCHandle pinPix = GCHandle.Alloc(pix, GCHandleType.Pinned);
                            IntPtr bmp = IntPtr.Zero;
                            try
                            {
                                // With an external buffer PDFium draws straight into pix, so no
                                // copy is needed afterwards.
                                bmp = FPDFBitmap_CreateEx(w, h, 4, pinPix.AddrOfPinnedObject(), strideUit);
                                if (bmp == IntPtr.Zero) throw new InvalidOperationException("PDFium-bitmap mislukt");
                                // The whole bitmap is filled with 0xFFFFFFFF before rendering, so
                                // areas the page leaves undrawn do not stay zero.
                                FPDFBitmap_FillRect(bmp, 0, 0, w, h, 0xFFFFFFFF);
                                FPDF_RenderPageBitmap(bmp, page, 0, 0, w, h, 0, 1);
                                // Form fields are drawn after the page content, on top of it.
                                TekenFormulierlaag(doc, page, bmp, w, h);
                                FPDFBitmap_Destroy(bmp);
                            }
                            finally { pinPix.Free(); }
                            // pix is returned after the bitmap is destroyed and its pin released;
                            // page and document close in the outer finally blocks on the way out.
                            return new RauwBeeld { Breedte = w, Hoogte = h, Stride = strideUit, Pixels = pix };
                        }
                        finally { FPDF_ClosePage(page); }
                    }
                    finally { FPDF_CloseDocument(doc); }
                }
                finally { pin.Free(); }
            }
        }

        /// <remarks>Tekent de formuliervelden over de pagina; lukt dat niet, dan blijft de pagina zonder formulierlaag.</remarks>
        private static void TekenFormulierlaag(IntPtr doc, IntPtr page, IntPtr bmp, int w, int h)
        {
            IntPtr info = IntPtr.Zero;
            IntPtr hForm = IntPtr.Zero;
            try
            {
                // FPDF_FORMFILLINFO versie 2, verder met nullen gevuld.
                info = Marshal.AllocHGlobal(256);
                // AllocHGlobal does not zero memory, so every byte is cleared before the version
                // number is written.
                for (int i = 0; i < 256; i++) Marshal.WriteByte(info, i, 0);
                Marshal.WriteInt32(info, 0, 2);
                hForm = FPDFDOC_InitFormFillEnvironment(doc, info);
                // A null form handle means no form layer; the already rendered page stays as it
                // is.
                if (hForm == IntPtr.Zero) return;
                FPDF_FFLDraw(hForm, bmp, page, 0, 0, w, h, 0, 1);
            }
            catch (Exception) { /* geen formulierlaag */ }
            finally
            {
                // The exit call is guarded on its own so a failure there still lets the info block
                // be freed.
                if (hForm != IntPtr.Zero) { try { FPDFDOC_ExitFormFillEnvironment(hForm); } catch (Exception) { } }
                if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            }
        }

        /// <summary>Gerasterde pagina: BGRA, bovenste rij eerste, stride per rij.</summary>
        public sealed class RauwBeeld
        {
            /// <summary>
            /// Breedte and Hoogte are in pixels; Pixels holds Stride*Hoogte bytes.
            /// </summary>
            public int Breedte;
            public int Hoogte;
            public int Stride;
            public byte[] Pixels;
        }
    }
}
