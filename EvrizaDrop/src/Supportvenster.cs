/*
 * Collects an error code, a short description, a letterhead choice and an optional document, and
 * passes them to Supportpakket.Maak when a button is clicked. After that it either reveals the zip
 * in Finder or opens a new mail message with the zip attached, addressed to the support address.
 * If the package cannot be created, the error is logged and shown in the window instead of being
 * thrown. Every outcome is reported through Toon, which sets the text and colour of the same line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeNia;

namespace Evriza.Drop;

/// <summary>De support-knop: uitleg, een formuliertje, het pakket maken en ernaartoe mailen.</summary>
public sealed class SupportVenster : Window
{
    private readonly Instellingen _inst;
    private readonly TextBox _code;
    private readonly TextBox _melding;
    private readonly CheckBox _briefpapier;
    private readonly TextBlock _document;
    private readonly TextBlock _uitkomst;
    /// <summary>
    /// Empty means no document is sent. Only KiesDocument fills this, and the package adds the file
    /// only if it still exists when it is built.
    /// </summary>
    private string _documentPad = "";

    public SupportVenster(Instellingen b)
    {
        _inst = b;
        Title = Taal.T("Report a Problem");
        Width = 600; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _code = new TextBox { Width = 140 };
        _melding = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                                 Height = 90, Watermark = Taal.T("What did you do, and what went wrong?") };
        _briefpapier = new CheckBox { IsChecked = true,
            Content = Taal.T("Include my letterhead and sets (so we can reproduce it exactly; signatures are sent as gray boxes)") };
        _document = new TextBlock { Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center,
                                    TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        _uitkomst = new TextBlock { TextWrapping = TextWrapping.Wrap };

        // Starts with the last error code the log recorded, so the user usually doesn't have to
        // type it.
        _code.Text = Logboek.LaatsteFoutcode;
        // Swaps the label for a wrapping TextBlock capped at 520 wide, so the long text wraps. The
        // cast only works because Content was set to a string just above.
        _briefpapier.Content = new TextBlock
            { Text = (string)_briefpapier.Content!, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };

        var kies = new Button { Content = Taal.T("Add Document…") };
        kies.Click += async (_, _) => await KiesDocument();

        var maken = new Button { Content = Taal.T("Show in Finder") };
        // Builds the same package as the mail button, but stops after revealing it in Finder.
        maken.Click += (_, _) => Maak(false);

        var mail = new Button { Content = Taal.T("Email Support"), IsDefault = true };
        mail.Classes.Add("accent");
        mail.Click += (_, _) => Maak(true);

        var sluit = new Button { Content = Taal.T("Close"), IsCancel = true };
        sluit.Click += (_, _) => Close();

        Content = new StackPanel { Margin = new Thickness(24), Spacing = 10,
            Children =
            {
                new TextBlock { Text = Taal.T("Report a Problem"), FontSize = 18, FontWeight = FontWeight.SemiBold },
                new TextBlock { TextWrapping = TextWrapping.Wrap,
                    Text = Taal.F("A small package is created with this app's log and your settings. It contains no passwords, no license key and no signatures. You send it yourself, to {0}.", "support@helpdesk.example") },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                    Children = { new TextBlock { Text = Taal.T("Error code (if you saw one)"), VerticalAlignment = VerticalAlignment.Center }, _code } },
                _melding,
                _briefpapier,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
                    Children = { kies, _document } },
                new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75,
                    Text = Taal.T("Did it go wrong with one document? Add it so we see exactly what you saw. It's only included if you choose it here.") },
                _uitkomst,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0),
                    Children = { sluit, maken, mail } }
            } };
    }

    private async Task KiesDocument()
    {
        var gekozen = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Taal.T("The Document That Went Wrong"),
            AllowMultiple = false
        });
        if (gekozen is null || gekozen.Count == 0) return;
        // TryGetLocalPath gives null for an item without a local path. The path then becomes empty
        // and the label is cleared, so nothing is attached.
        _documentPad = gekozen[0].TryGetLocalPath() ?? "";
        _document.Text = string.IsNullOrEmpty(_documentPad) ? "" : Path.GetFileName(_documentPad);
    }

    /// <summary>Het pakket maken en, als gevraagd, meteen mailen. Het maken zelf zit in
    /// <see cref="Supportpakket.Maak"/>, buiten dit venster om.</summary>
    private void Maak(bool mail)
    {
        string pad;
        try
        {
            // The choices are read from the fields at click time, not when they were edited. A
            // null IsChecked counts as unchecked because of the == true test.
            pad = Supportpakket.Maak(_inst, new Supportpakket.Keuzes
            {
                Foutcode = (_code.Text ?? "").Trim(),
                Melding = _melding.Text ?? "",
                MetBriefpapier = _briefpapier.IsChecked == true,
                Document = _documentPad
            });
        }
        catch (Exception ex)
        {
            Logboek.Uitzondering("support.pakket.mislukt", ex);
            Toon(Taal.F("The package couldn't be created: {0}", ex.Message), Stijl.Fout);
            return;
        }

        if (!mail)
        {
            Uitvoer.ToonInFinder(pad);
            Toon(Taal.F("The package is in the folder that's opening now: {0}. Send it to {1}.", Path.GetFileName(pad), "support@helpdesk.example"), Stijl.Goed);
            return;
        }
        // Trimmed again for the subject. An empty code gives the subject without a parenthesised
        // code.
        var code = (_code.Text ?? "").Trim();
        var bericht = new Bericht
        {
            Onderwerp = code.Length > 0 ? Taal.F("Problem with Evriza Drag & Drop ({0})", code) : Taal.T("Problem with Evriza Drag & Drop"),
            Inhoud = (_melding.Text ?? "").Trim() + "\n\n" + Taal.T("(The support package is attached to this message.)")
        };
        bericht.Aan.Add("support@helpdesk.example");

        // The mail program comes from the user's settings, and the list holds just the one zip.
        var r = Uitvoer.Mail(new() { pad }, _inst.Mailprogramma, bericht);
        if (r.Gelukt)
            Toon(_inst.Mailprogramma == Uitvoer.Mailprogramma.Outlook
                ? Taal.F("A new message with the package attached is ready in Outlook. Enter {0} as the address (Outlook doesn't fill it in) and send it.", "support@helpdesk.example")
                : Taal.T("A new message with the package attached is ready. Check it and send it."), Stijl.Goed);
        else
        {
            // If mailing fails, this falls back to the Finder route, showing the mail program's
            // message in the warning style.
            Uitvoer.ToonInFinder(pad);
            Toon(Taal.F("Emailing didn't work ({0}). The package is in the folder that's opening now; send it to {1}.", r.Melding, "support@helpdesk.example"), Stijl.Waarschuwing);
        }
    }

    /// <summary>
    /// Each call overwrites the previous text and colour, so only the latest outcome stays visible.
    /// </summary>
    private void Toon(string tekst, IBrush kleur) { _uitkomst.Text = tekst; _uitkomst.Foreground = kleur; }
}
