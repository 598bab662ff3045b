/*
 * Shows an editor for one stationery set's email template and reports the outcome through
 * Resultaat instead of saving anything itself. The constructor builds a DockPanel with the
 * explanation on top, the buttons at the bottom and the text box filling the rest. OK stores the
 * box text and Cancel stores null before closing. Closing the window any other way leaves
 * Resultaat at its initial null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop;

/// <summary>
/// Het e-mailsjabloon van een briefpapierset bewerken. Resultaat is de nieuwe tekst na OK, of
/// null na Annuleren of sluiten; bewaren laat het venster aan de aanroeper over.
/// </summary>
public sealed class SjabloonVenster : Window {
    /// <summary>
    /// Kept as a field because the OK handler reads its text after editing, and the Opened handler
    /// gives it focus.
    /// </summary>
    private readonly TextBox _vak;
    public string? Resultaat { get; private set; }

    public SjabloonVenster ( string setNaam, string tekst ) {
        Title                 = Taal.F("Email Template of “{0}”", setNaam);
        Width                 = 620;
        Height                = 520;
        MinWidth              = 420;
        MinHeight             = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Hetzelfde formaat als het sjabloon van de voorbeeldset.
        var uitleg = new TextBlock {
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 10),
            Text         = Taal.T("Lines starting with // are left out of the message. A line SUBJECT:… gives the subject; :ATTACHMENT: becomes the name of the attached file. An empty template leaves only the subject.")
        };
        _vak = new TextBox {
            Name          = "Tekst",
            Text          = tekst ?? "",
            AcceptsReturn = true,
            TextWrapping  = TextWrapping.Wrap,
            FontFamily    = new FontFamily("Menlo, Consolas, monospace"),
            Watermark     = "SUBJECT:" + Taal.T(":ATTACHMENT:") + "\n" + Taal.T("Dear customer,") + "\n\n" + Taal.T("Please find :ATTACHMENT: attached, on our letterhead.") + "\n\n" + Taal.T("Kind regards,")
        };

        var ok = new Button { Name = "Ok", Content = Taal.T("OK"), IsDefault = true };
        // A cleared box yields "" rather than null, so the caller can tell an emptied template
        // from a cancel; Sjabloon.Bewaar deletes the file for an empty text.
        ok.Click += ( s, e ) => { Resultaat = _vak.Text ?? ""; Close(); };
        var cancel = new Button { Content = Taal.T("Cancel"), IsCancel = true };
        cancel.Click += ( s, e ) => { Resultaat = null; Close(); };

        var knoppen = new StackPanel {
            Orientation         = Orientation.Horizontal,
            Spacing             = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 10, 0, 0)
        };
        // Cancel is added first so that OK ends up rightmost in this right-aligned row.
        knoppen.Children.Add(cancel);
        knoppen.Children.Add(ok);

        var paneel = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(uitleg, Dock.Top);
        DockPanel.SetDock(knoppen, Dock.Bottom);
        paneel.Children.Add(uitleg);
        paneel.Children.Add(knoppen);
        // Added last because a DockPanel gives its final child the space left after the docked
        // explanation and buttons, so the text box stretches with the window.
        paneel.Children.Add(_vak);
        Content = paneel;

        Opened += ( s, e ) => _vak.Focus();
    }
}
