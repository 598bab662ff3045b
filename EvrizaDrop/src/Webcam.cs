using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using SkiaSharp;

namespace Evriza.Drop
{
    /// <summary>
    /// De camera, via de kleine brug libEvrizaCamera (AVFoundation op de Mac, ook de iPhone als
    /// Continuity Camera). De brug geeft tekst terug als JSON of foutmelding en beelden als RGBA;
    /// alles wat ze teruggeeft, gaat terug naar fbcam_vrij.
    /// </summary>
    public static class Webcam
    {
        public sealed class Apparaat
        {
            public string Id = "";
            public string Naam = "";
        }

        [DllImport("libEvrizaCamera", EntryPoint = "fbcam_apparaten")]
        private static extern nint fbcam_apparaten();

        [DllImport("libEvrizaCamera", EntryPoint = "fbcam_start", CharSet = CharSet.Ansi)]
        private static extern nint fbcam_start(string? id);

        [DllImport("libEvrizaCamera", EntryPoint = "fbcam_beeld")]
        private static extern nint fbcam_beeld(out int breedte, out int hoogte);

        [DllImport("libEvrizaCamera", EntryPoint = "fbcam_stop")]
        private static extern void fbcam_stop();

        [DllImport("libEvrizaCamera", EntryPoint = "fbcam_vrij")]
        private static extern void fbcam_vrij(nint p);

        /// <summary>De camera's die er nu zijn; leeg als er geen zijn of de brug ontbreekt.</summary>
        public static List<Apparaat> Apparaten()
        {
            var lijst = new List<Apparaat>();
            nint p = nint.Zero;
            try
            {
                p = fbcam_apparaten();
                if (p == nint.Zero) return lijst;
                // [{"id":"…","naam":"…"}, …]
                using var doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(p) ?? "[]");
                foreach (var a in doc.RootElement.EnumerateArray())
                    lijst.Add(new Apparaat
                    {
                        Id = a.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                        Naam = a.TryGetProperty("naam", out var naam) ? naam.GetString() ?? "" : ""
                    });
            }
            catch (Exception ex)
            {
                Logboek.Fout("webcam.apparaten", "reden", ex.Message);
            }
            finally
            {
                if (p != nint.Zero) fbcam_vrij(p);
            }
            return lijst;
        }

        /// <summary>Zet de camera aan (null = de standaardcamera). Geeft een foutmelding, of null als het lukt.</summary>
        public static string? Start(string? id)
        {
            nint p = nint.Zero;
            try
            {
                p = fbcam_start(string.IsNullOrEmpty(id) ? null : id);
                return p == nint.Zero ? null : Marshal.PtrToStringUTF8(p) ?? "";
            }
            catch (Exception ex)
            {
                Logboek.Fout("webcam.start", "soort", ex.GetType().Name, "reden", ex.Message);
                return Taal.T("The camera can't be reached on this computer.");
            }
            finally
            {
                if (p != nint.Zero) fbcam_vrij(p);
            }
        }

        /// <summary>Het nieuwste beeld als nieuwe bitmap (de aanroeper geeft hem vrij), of null zolang de camera opwarmt.</summary>
        public static SKBitmap? Beeld()
        {
            nint p = nint.Zero;
            try
            {
                p = fbcam_beeld(out var breedte, out var hoogte);
                if (p == nint.Zero || breedte < 1 || hoogte < 1) return null;
                var beeld = new SKBitmap(new SKImageInfo(breedte, hoogte, SKColorType.Rgba8888, SKAlphaType.Opaque));
                unsafe
                {
                    new ReadOnlySpan<byte>((void*)p, breedte * hoogte * 4).CopyTo(new Span<byte>((void*)beeld.GetPixels(), breedte * hoogte * 4));
                }
                return beeld;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (p != nint.Zero) fbcam_vrij(p);
            }
        }

        public static void Stop()
        {
            try { fbcam_stop(); }
            catch (Exception) { }
        }
    }
}
