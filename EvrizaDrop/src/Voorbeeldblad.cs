/*
 * Turns PDF pages into Avalonia bitmaps for on-screen previews and keeps each result in a shared
 * cache. The three-argument Maak looks up a key built from path, last-write time, width and page
 * under the Slot lock. On a miss it runs Zwaar on a worker thread, which estimates the page width,
 * derives a render scale and asks PdfiumRenderer for raw pixels. NaarBeeld then copies those
 * pixels row by row into a WriteableBitmap, which is stored under the key. Vergeet disposes and
 * drops every cached page of one path, and each step turns failures into a null result instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls;
using System.Runtime.InteropServices;
using TalbeNia;
using System.Linq;
using System.Threading;

namespace Evriza.Drop
{
    /// <summary>Voorbeeldpagina's van een PDF: lees uit, teken, plaats op het scherm. Apart van de stempelrenderer.</summary>
    public static class Voorbeeldblad
    {
        /// <summary>Maakt een voorbeeld van de eerste pagina als Avalonia bitmap.</summary>
        public static Task<Bitmap> Maak(string pad, int breedtePx)
        {
            return Maak(pad, breedtePx, 1);
        }

        /// <summary>Maakt buiten de UI-thread een voorbeeld van de fysieke pagina (1-basis) en bewaart het per pad, wijzigingstijd, breedte en pagina.</summary>
        public static async Task<Bitmap> Maak(string pad, int breedtePx, int pagina)
        {
            try
            {
                if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return null;
                if (pagina < 1) pagina = 1;
                FileInfo fi = new FileInfo(pad);
                // The key has the form pad|ticks|width|page, so rewriting the file yields a new
                // key and forces a fresh render. Entries under the old key remain until Vergeet is
                // called.
                string sleutel = pad + "|" + fi.LastWriteTimeUtc.Ticks + "|" + breedtePx + "|" + pagina;
                Bitmap bestaand;
                // The lock only guards the dictionary lookup. It is not held across the await, so
                // two calls with the same key can both render.
                lock (Slot)
                {
                    if (Bewaard.TryGetValue(sleutel, out bestaand)) return bestaand;
                }

                // Task.Run moves both the file reading and the rendering off the calling thread.
                Rauw rauw = await Task.Run(() => Zwaar(pad, breedtePx, pagina));
                if (rauw == null || rauw.Beeld == null) return null;

                Bitmap resultaat = NaarBeeld(rauw.Beeld);
                if (resultaat == null) return null;

                lock (Slot)
                {
                    Bewaard[sleutel] = resultaat;
                }

                return resultaat;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>Draagt het rauwe beeld van de achtergrondthread terug.</summary>
        private sealed class Rauw { public PdfiumRenderer.RauwBeeld Beeld; }

        private static Rauw Zwaar(string pad, int breedtePx, int pagina)
        {
            try
            {
                string fout;
                if (!PdfiumRenderer.Beschikbaar(out fout)) return null;

                // This default page width is kept when the file cannot be opened or reports a
                // width of 1 point or less.
                double paginabreedtePt = 595; // A4, pt
                try
                {
                    PDFLibrary lees = new PDFLibrary();
                    // A return value of 1 is treated as a successful load. The page is only
                    // selected if it exists in the file.
                    if (lees.LoadFromFile(pad, "") == 1 && lees.PageCount() >= pagina)
                    {
                        lees.SelectPage(pagina);
                        double b = lees.PageWidth();
                        if (b > 1) paginabreedtePt = b;
                    }
                }
                catch (Exception)
                {
                    // Zelfs zonder openen is A4 een redelijke schatting.
                }

                // Example: 300 px on a 595 pt page gives 300 × 72 / 595 ≈ 36.3. The result is then
                // clamped to the range 4 to 150.
                double schaal = breedtePx * 72.0 / paginabreedtePt;
                if (schaal < 4) schaal = 4;
                if (schaal > 150) schaal = 150;

                byte[] pdf = File.ReadAllBytes(pad);

                return new Rauw { Beeld = PdfiumRenderer.RenderPageRaw(pdf, pagina, schaal) };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Converteert het rauwe bufferbeeld naar een Avalonia bitmap, rij voor rij volgens de stride.</summary>
        private static Bitmap NaarBeeld(PdfiumRenderer.RauwBeeld bron)
        {
            if (bron == null || bron.Breedte <= 0 || bron.Hoogte <= 0) return null;
            try
            {
                WriteableBitmap doel = new WriteableBitmap(new PixelSize(bron.Breedte, bron.Hoogte), new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (ILockedFramebuffer buffer = doel.Lock())
                {
                    // Copying the smaller of the two row lengths keeps each row within both the
                    // source and target buffers. Example: a source stride of 1204 and a target row
                    // of 1200 bytes copies 1200 bytes per row.
                    int per = Math.Min(bron.Stride, buffer.RowBytes);
                    for (int rij = 0; rij < bron.Hoogte; rij++)
                    {
                        Marshal.Copy(bron.Pixels, rij * bron.Stride, buffer.Address + rij * buffer.RowBytes, per);
                    }
                }
                return doel;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Haalt alle bewaarde voorbeelden van een PDF uit de bewaring en geeft ze vrij.</summary>
        public static void Vergeet(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return;
            lock (Slot)
            {
                List<string> haal = new List<string>();
                foreach (string sleutel in Bewaard.Keys)
                {
                    // Matching on pad plus the separator keeps a different path that merely starts
                    // with the same text from matching. The ordinal comparison is case-sensitive.
                    if (sleutel.StartsWith(pad + "|", StringComparison.Ordinal)) haal.Add(sleutel);
                }
                // Keys are collected first because removing entries while enumerating Keys would
                // throw.
                foreach (string sleutel in haal)
                {
                    // Each bitmap is disposed before removal, so a caller still holding one of
                    // these bitmaps can no longer use it.
                    Bewaard[sleutel].Dispose();
                    Bewaard.Remove(sleutel);
                }
            }
        }

        /// <summary>
        /// The cache has no size limit; entries only leave through Vergeet.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Bewaard = new Dictionary<string, Bitmap>();
        private static readonly object Slot = new object();
    }
}
