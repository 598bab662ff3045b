/*
 * Builds a fixed-width modal window with a bold heading, the wrapped message and a right-aligned
 * button row, and shows it over its owner; Toon waits for it to close and Vraag returns the
 * button's result as a bool.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop;

/// <summary>
/// Modale meldingen: een tekst met OK, of een vraag met Ja en Nee. Het venster sluiten telt
/// als Nee.
/// </summary>
public static class Melding {
    public static async Task Toon ( Window eigenaar, string titel, string tekst ) {
        await Maak(titel, tekst, Taal.T("OK"), null).ShowDialog(eigenaar);
    }

    public static Task<bool> Vraag ( Window eigenaar, string titel, string tekst ) {
        // A window closed without Close(bool) yields default(bool), which is false.
        return Maak(titel, tekst, Taal.T("Yes"), Taal.T("No")).ShowDialog<bool>(eigenaar);
    }

    private static Window Maak ( string titel, string tekst, string ja, string? nee ) {
        // Width stays 440 while the height follows the wrapped text.
        var venster = new Window {
            Title                 = titel,
            Width                 = 440,
            SizeToContent         = SizeToContent.Height,
            CanResize             = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var knoppen = new StackPanel {
            Orientation         = Orientation.Horizontal,
            Spacing             = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Nee is added first so it sits left of Ja, and as the cancel button Escape closes the
        // window with false.
        if (nee != null) {
            var neeKnop = new Button { Content = nee, IsCancel = true };
            neeKnop.Click += ( s, e ) => venster.Close(false);
            knoppen.Children.Add(neeKnop);
        }
        // Zonder Nee sluit Escape ook met OK.
        var jaKnop = new Button { Content = ja, IsDefault = true, IsCancel = nee == null };
        jaKnop.Click += ( s, e ) => venster.Close(true);
        knoppen.Children.Add(jaKnop);

        var paneel = new StackPanel {
            Margin  = new Thickness(18),
            Spacing = 12
        };
        // The title is repeated as a bold heading inside the window.
        paneel.Children.Add(new TextBlock { Text = titel, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        paneel.Children.Add(new TextBlock { Text = tekst, TextWrapping = TextWrapping.Wrap });
        paneel.Children.Add(knoppen);
        venster.Content = paneel;

        // Keyboard focus starts on Ja once the window has opened.
        venster.Opened += ( s, e ) => jaKnop.Focus();
        return venster;
    }
}
