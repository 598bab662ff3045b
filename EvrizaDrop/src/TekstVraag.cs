/*
 * Shows a small Avalonia window asking for one line of text, pre-filled with a current value, and
 * leaves the answer in Resultaat once it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop;

public sealed class TekstVraag : Window {
    private readonly TextBox _vak;
    /// <summary>
    /// Stays null after Cancel or closing without a button; OK never yields null, because empty
    /// text becomes "".
    /// </summary>
    public string? Resultaat { get; private set; }

    public TekstVraag ( string titel, string prompt, string huidig ) {
        _vak = new TextBox { Width = 320 };
        Title                = titel;
        Width                = 400;
        SizeToContent        = SizeToContent.Height;
        CanResize            = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // A null current value opens with an empty box.
        _vak.Text = huidig ?? "";

        var ok = new Button { Content = Taal.T("OK"), IsDefault = true };
        ok.Click += ( s, e ) => { Resultaat = _vak.Text ?? ""; Close(); };

        var cancel = new Button { Content = Taal.T("Cancel"), IsCancel = true };
        cancel.Click += ( s, e ) => { Resultaat = null; Close(); };

        var knoppen = new StackPanel {
            Orientation         = Orientation.Horizontal,
            Spacing             = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Cancel is added first, so OK ends up rightmost.
        knoppen.Children.Add(cancel);
        knoppen.Children.Add(ok);

        var paneel = new StackPanel {
            Margin  = new Thickness(18),
            Spacing = 12
        };
        paneel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        paneel.Children.Add(_vak);
        paneel.Children.Add(knoppen);
        Content = paneel;

        // Focus goes to the box on open so typing starts at once; Enter and Escape reach OK and
        // Cancel through IsDefault and IsCancel.
        Opened += ( s, e ) => _vak.Focus();
    }
}
