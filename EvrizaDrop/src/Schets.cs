/*
 * Draws tiny page sketches for the how-it-works explanation. Every public page method starts from
 * the same blank canvas with grey text lines from Blad. It adds its own marks with Streep, Krabbel
 * and text, then wraps the result in a thin frame with Omlijst. Pijl supplies the arrow placed
 * between two sketches.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop
{
    // Kleine schetsen van een bladzijde bij de uitleg van "Hoe het werkt".
    public static class Schets
    {
        private static Canvas Blad()
        {
            var c = new Canvas { Width = 62, Height = 84, Background = new SolidColorBrush(Colors.White) };
            for (int i = 0; i < 6; i++)
                c.Children.Add(Streep(8, 12 + i * 8, i == 5 ? 26 : 46, Color.Parse("#DDE0DA")));
            return c;
        }
        /// <summary>
        /// A 3-high rounded bar with its left edge at l, its top at t and width b.
        /// </summary>
        private static Border Streep(double l, double t, double b, Color k)
        {
            var r = new Border { Width = b, Height = 3, CornerRadius = new CornerRadius(1.5), Background = new SolidColorBrush(k) };
            Canvas.SetLeft(r, l); Canvas.SetTop(r, t);
            return r;
        }
        private static Control Omlijst(Canvas c)
        {
            return new Border
            {
                Child = c,
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.Parse("#C2C6BA")),
                VerticalAlignment = VerticalAlignment.Top,
            };
        }
        /// <summary>
        /// A fixed squiggle about 32 by 16 units. It is scaled by f from its top-left corner, so
        /// the point given by l and t stays where it is.
        /// </summary>
        private static Avalonia.Controls.Shapes.Path Krabbel(double l, double t, double f, Color k)
        {
            var p = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M0,10 C4,2 8,0 11,4 C14,8 10,14 13,15 C17,16 21,8 26,9 C30,10 28,15 32,14"),
                Stroke = new SolidColorBrush(k),
                StrokeThickness = 1.4,
                StrokeLineCap = PenLineCap.Round,
                RenderTransform = new ScaleTransform(f, f),
                RenderTransformOrigin = RelativePoint.TopLeft,
            };
            Canvas.SetLeft(p, l); Canvas.SetTop(p, t);
            return p;
        }

        // Bladzijde met een vaste vakset: een gestreepte rechthoek met de
        // handtekening erin.
        public static Control VasteSet()
        {
            Canvas c = Blad();
            // A 30 by 16 box with 2-on, 2-off dashes at y 62, below the last grey line, with the
            // squiggle at 0.7 scale just inside its top-left corner.
            Rectangle vak = new Rectangle { Width = 30, Height = 16, StrokeThickness = 1, Stroke = Stijl.Goed,
                StrokeDashArray = new AvaloniaList<double> { 2, 2 } };
            Canvas.SetLeft(vak, 8); Canvas.SetTop(vak, 62);
            c.Children.Add(vak);
            c.Children.Add(Krabbel(11, 63, 0.7, Color.Parse("#2D4CA8")));
            return Omlijst(c);
        }

        // Bladzijde zonder vakset: een gemarkeerde regel met de handtekening eronder.
        public static Control AutoTekenen()
        {
            Canvas c = Blad();
            // The highlight bar is drawn over the grey line at y 44 and is narrower than it, and
            // the squiggle goes just below.
            c.Children.Add(Streep(8, 44, 40, Color.Parse("#E8B23C")));
            c.Children.Add(Krabbel(10, 52, 0.9, Color.Parse("#2D4CA8")));
            return Omlijst(c);
        }

        // Bladzijde met een tag en de handtekening eronder.
        public static Control Tag()
        {
            Canvas c = Blad();
            // The tag text goes through Taal.T, so it follows the chosen language. A monospace
            // font makes it look typed.
            var tag = new TextBlock { Text = Taal.T(">#>name"), FontSize = 7,
                FontFamily = new FontFamily("Menlo, Consolas, monospace"), Foreground = Stijl.Kop };
            Canvas.SetLeft(tag, 8); Canvas.SetTop(tag, 42);
            c.Children.Add(tag);
            c.Children.Add(Krabbel(10, 54, 0.9, Color.Parse("#2D4CA8")));
            return Omlijst(c);
        }

        // Bladzijde met een paraaf onderaan; met metNaam ook een naam en een
        // handtekening.
        public static Control Velletje(bool metNaam)
        {
            // The initials and their short underline sit at the lower right, below the last grey
            // line at y 52.
            Canvas c = Blad();
            var naam = new TextBlock { Text = "jv", FontSize = 8, FontStyle = FontStyle.Italic,
                Foreground = new SolidColorBrush(Color.Parse("#2D4CA8")) };
            Canvas.SetLeft(naam, 44); Canvas.SetTop(naam, 66);
            c.Children.Add(naam);
            c.Children.Add(Streep(44, 76, 12, Color.Parse("#2D4CA8")));
            // Adds a name at y 52 on the left, with a squiggle under it reaching to about y 73.
            if (metNaam)
            {
                var tekst = new TextBlock { Text = "Jan V.", FontSize = 8, FontStyle = FontStyle.Italic,
                    Foreground = new SolidColorBrush(Color.Parse("#2D4CA8")) };
                Canvas.SetLeft(tekst, 10); Canvas.SetTop(tekst, 52);
                c.Children.Add(tekst);
                c.Children.Add(Krabbel(9, 60, 0.8, Color.Parse("#2D4CA8")));
            }
            return Omlijst(c);
        }

        // De pijl tussen twee schetsen.
        public static Control Pijl()
        {
            // A faded text arrow with side margins rather than a drawn shape, centred vertically
            // between the sketches.
            return new TextBlock
            {
                Text = "→", FontSize = 18, Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0),
            };
        }
    }
}
