/*
 * Shows a welcome window that explains the SendReady tags a user puts in a source document, and
 * lets the user turn the window off for later. The constructor sets the checkbox from the caller's
 * earlier choice and builds the whole layout through Bouw. After the window closes, the caller
 * reads NietMeerTonen to get the new choice. Bouw assembles a fixed title, a scrollable middle
 * with paragraphs and tag examples, and a footer with the checkbox and a button that only closes
 * the window. Alinea and Tag are small helpers that produce the wrapped text blocks Bouw stacks.
 */
namespace Evriza.Drop;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

/// <summary>Welkomstscherm voor SendReady.</summary>
public sealed class SendReadyWelkom : Window
{
    /// <summary>
    /// The checkbox is a field rather than a local so that NietMeerTonen can still read its state
    /// after Bouw has placed it in the footer.
    /// </summary>
    private readonly CheckBox _nietMeer = new CheckBox { Content = "Dit scherm niet meer tonen" };
    /// <summary>
    /// IsChecked is nullable, and comparing it with true makes an unset (null) state count as
    /// false.
    /// </summary>
    public bool NietMeerTonen => _nietMeer.IsChecked == true;

    /// <summary>
    /// b is the earlier choice; it preselects the checkbox so the window shows the stored setting.
    /// </summary>
    public SendReadyWelkom(bool b)
    {
        _nietMeer.IsChecked = b;
        Title = "Welkom bij Evriza SendReady";
        Width = 720;
        Height = 620;
        // The minimum size keeps the title and footer usable; below the needed height, only the
        // middle part scrolls.
        MinWidth = 560;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bouw adds _nietMeer to the footer, and an Avalonia control can have only one parent, so
        // Bouw must run once per window.
        Content = Bouw();
    }

    private Control Bouw()
    {
        var titel = new TextBlock
        {
            Text = "Documenten die zichzelf verzenden",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 14),
        };

        // Each child of this panel is one paragraph or tag example, spaced 14 apart, and their
        // order is the reading order on screen.
        var inhoud = new StackPanel { Spacing = 14 };
        inhoud.Children.Add(Alinea(
            "SendReady leest je document en handelt de rest af: de juiste briefpapierset, de e-mail met ontvanger en aanhef, en desgewenst een wachtwoord op de PDF. Je stuurt dit met kleine tags in je brondocument (Word, Excel of PDF):"));

        inhoud.Children.Add(Tag("TO:naam@bedrijf.nl",
            "De ontvanger. De e-mail wordt klaargezet met dit adres ingevuld."));
        inhoud.Children.Add(Tag("TO:naam@bedrijf.nl:set1",
            "Zelfde, plus de briefpapierset die gebruikt moet worden. Gebruik een BESTAANDE setnaam — via de knop “Briefpapiersets…” beheer je ze."));
        inhoud.Children.Add(Tag("CC:adres",
            "Meelezer. Deze regel blijft in de brief staan — wie meeleest mag de ontvanger gewoon zien."));
        inhoud.Children.Add(Tag("BCC:adres",
            "Stille meelezer. Dit adres verdwijnt uit de PDF."));
        // Both placements of the <-< marker are shown in one tag line, separated by spaces,
        // because the explanation says either side works.
        inhoud.Children.Add(Tag("Beste heer Jansen, <-<        of        <-<Beste heer Jansen,",
            "De aanhef. De markering <-< mag er achter of ervoor staan; hij wordt uit de PDF verwijderd, de aanhef zelf blijft gewoon in de brief staan. Zet #AANHEF# in je e-mailsjabloon, dan komt diezelfde aanhef ook boven de mail te staan."));
        inhoud.Children.Add(Tag(">#>naam-25%",
            "Plek en grootte van een handtekening. \"naam\" is een handtekening uit Handtekeningsets — beheer ze met de knop “Handtekeningsets…”. Na het plaatsen wordt de tag uit de PDF verwijderd."));

        inhoud.Children.Add(Alinea(
            "De TO-, BCC- en handtekeningtags worden na verwerking ECHT uit de PDF verwijderd — een BCC-adres is in het eindresultaat onvindbaar."));
        inhoud.Children.Add(Alinea(
            "In dit scherm beheer je per e-mailadres het wachtwoord (de ontvanger heeft het nodig om de PDF te openen) en de briefpapiersets met hun e-mailsjabloon. Koppel je een adres aan een set, dan horen briefpapier en sjabloon vanzelf bij elkaar."));
        inhoud.Children.Add(new Border
        {
            Background = Stijl.GeelBg, BorderThickness = new Thickness(1),
            BorderBrush = Stijl.GeelRand, CornerRadius = new CornerRadius(6), Padding = new Thickness(12),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "Op de Mac: er is geen Office-lint. Je sleept je PDF naar het vak E-mail van Evriza Drag & Drop — daar wordt het document gelezen en het bericht klaargezet.",
            },
        });

        // Inhoud rolbaar: de knoppen onder het scherm blijven altijd in beeld,
        // ook op een klein scherm of bij hoge tekstvergroting.
        var rol = new ScrollViewer { Content = inhoud, AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

        var midden = new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16),
            Child = rol,
        };

        var ok = new Button { Content = "Aan de slag", IsDefault = true, Padding = new Thickness(24, 8) };
        // The button only closes the window; the checkbox state is not stored here but read by the
        // caller through NietMeerTonen.
        ok.Click += (s, e) => Close();

        _nietMeer.VerticalAlignment = VerticalAlignment.Center;
        // The star column gives the checkbox all leftover width, and the Auto column keeps the
        // button at its natural width on the right.
        var voet = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 14, 0, 0),
        };
        voet.Children.Add(_nietMeer);
        Grid.SetColumn(ok, 1);
        voet.Children.Add(ok);

        // Child order matters in a DockPanel: title and footer are docked first, and midden, added
        // last without a dock, fills the remaining space, so the footer stays in view while only
        // the middle scrolls.
        var wortel = new DockPanel { Margin = new Thickness(22) };
        DockPanel.SetDock(titel, Dock.Top);
        DockPanel.SetDock(voet, Dock.Bottom);
        wortel.Children.Add(titel);
        wortel.Children.Add(voet);
        wortel.Children.Add(midden);
        return wortel;
    }

    private static Control Alinea(string tekst)
        => new TextBlock { Text = tekst, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Renders one tag example: the tag in semibold monospace, then its explanation indented 20 and
    /// slightly faded, both wrapping so a long tag does not widen the window.
    /// </summary>
    private static Control Tag(string tag, string uitleg)
    {
        var panel = new StackPanel { Spacing = 3 };
        panel.Children.Add(new TextBlock
        {
            Text = tag,
            FontFamily = new FontFamily("Menlo, Consolas, monospace"),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new TextBlock
        {
            Text = uitleg,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 0, 0, 0),
            Opacity = 0.9,
        });
        return panel;
    }
}
