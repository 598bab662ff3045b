/*
 * Loads signature scans from the signature library as Avalonia bitmaps and keeps each one in a
 * static cache keyed by profile name. Vakje uses Lees to build a small framed preview, and Vergeet
 * disposes and empties the cache.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Evriza.Drop
{
    // Het weergeven van handtekeningbeelden uit de handtekeningenbieb. Elk
    // beeld wordt één keer gelezen en daarna bewaard.
    public static class Handtekeningbeeld
    {
        private static readonly Dictionary<string, Bitmap> Bewaard = new Dictionary<string, Bitmap>();
        private static readonly object Slot = new object();

        // De scan als beeld; null als het bestand of de naam ontbreekt.
        public static Bitmap Lees(string profiel)
        {
            if (string.IsNullOrEmpty(profiel))
            {
                return null;
            }
            // The lock guards the shared dictionary, so concurrent calls for the same profile load
            // the file only once.
            lock (Slot)
            {
                Bitmap bewaard;
                if (Bewaard.TryGetValue(profiel, out bewaard))
                {
                    return bewaard;
                }
                try
                {
                    string pad = Handtekeningbieb.VolledigPad(profiel);
                    // A missing file or a failed load is not cached, so the next call tries again.
                    if (!System.IO.File.Exists(pad)) return null;
                    bewaard = new Bitmap(pad);
                    Bewaard[profiel] = bewaard;
                    return bewaard;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        // Alle bewaarde beelden weggooien.
        public static void Vergeet()
        {
            lock (Slot)
            {
                // Disposes each cached bitmap before clearing, so a later Lees reads the files
                // again.
                foreach (Bitmap beeld in Bewaard.Values) beeld.Dispose();
                Bewaard.Clear();
            }
        }

        // Het vakje: een nette rand met het beeld erin, alleen getoond.
        public static Control Vakje(string profiel, double breedte, double hoogte)
        {
            // Fixed size, with a checkered background and clipping, so a scan never draws outside
            // the frame.
            var rand = new Border
            {
                Width = breedte, Height = hoogte, Background = HandtekeningVenster.Ruitjes(),
                BorderThickness = new Thickness(1), BorderBrush = Stijl.VakjeRand, CornerRadius = new CornerRadius(3),
                ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
            };
            Bitmap beeld = Lees(profiel);
            if (beeld != null)
            {
                rand.Child = new Image
                {
                    Source = beeld, Stretch = Stretch.Uniform, Margin = new Thickness(3)
                };
            }
            else
            {
                // A faint question mark is shown when no image could be read.
                rand.Child = new TextBlock { Text = "?", Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            return rand;
        }
    }
}
