/*
 * Draws a white A4-shaped sheet with seven faint rows standing in for text and the signature image
 * at the width it will take on the page, framed by a one-pixel border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop
{
    // De ware grootte: een blaadje in de verhouding van A4 met de handtekening
    // erop, zo breed als ze op de pagina wordt.
    public static class MaatVoorbeeld
    {
        public static Control Maak(string bestand, int grootte, double breedte)
        {
            // A4 is 210 by 297, so a width of 210 gives a height of 297.
            double hoogte = breedte * 297 / 210;
            var blad = new Canvas { Width = breedte, Height = hoogte, Background = new SolidColorBrush(Colors.White), ClipToBounds = true };
            // Een paar tekstregels, om de maat aan af te lezen.
            for (int i = 0; i < 7; i++)
            {
                // Only i = 3 gets a short row of 40% of the width; the rest are 76%.
                var regel = new Border
                {
                    Width = breedte * (i % 4 == 3 ? 0.4 : 0.76), Height = 2,
                    Background = new SolidColorBrush(Color.Parse("#EDEFEA")),
                };
                Canvas.SetLeft(regel, breedte * 0.12);
                // Rows sit 6% apart, from 14% of the height down to 50%.
                Canvas.SetTop(regel, hoogte * (0.14 + i * 0.06));
                blad.Children.Add(regel);
            }
            var beeld = Handtekeningbeeld.Lees(bestand);
            if (beeld != null)
            {
                // grootte is a percentage of the sheet width: 30 on a 200-wide sheet gives 60.
                var handtekening = new Image { Source = beeld, Width = breedte * grootte / 100.0, Stretch = Stretch.Uniform };
                Canvas.SetLeft(handtekening, breedte * 0.12);
                Canvas.SetTop(handtekening, hoogte * 0.62);
                blad.Children.Add(handtekening);
            }
            return new Border
            {
                Child = blad,
                BorderThickness = new Thickness(1),
                BorderBrush = Stijl.VakjeRand,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }
}
