/*
 * Shows a fixed-width modal prompt that lists the card, certificate and expiry date, takes a
 * masked PIN and checks it only against the token's minimum length before storing it as UTF-8
 * bytes. The token's state decides on construction whether a warning shows and whether input is
 * locked; a null token or certificate leaves those rows empty and skips the token limits and
 * warnings.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeNia.Signing;

namespace Evriza.Drop;

/// <summary>
/// Modal PIN prompt for the card certificate, with the texts of PinTeksten and the token's state;
/// the caller reads Pincode after the window closes, where null means Cancel or closing the window.
/// </summary>
public sealed class PinVenster : Window {
    private readonly TextBox _vak;
    private readonly TextBlock _fout;
    public byte[]? Pincode { get; private set; }

    public PinVenster ( Pkcs11Token token, Pkcs11Certificaat cert, PinTeksten teksten ) {
        teksten ??= new PinTeksten();
        // Without a token both limits are 0, meaning no limit.
        uint min = token?.MinPinLengte ?? 0, max = token?.MaxPinLengte ?? 0;
        Title                 = teksten.Titel;
        Width                 = 440;
        SizeToContent         = SizeToContent.Height;
        CanResize             = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _vak  = new TextBox { PasswordChar = '•', Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        // Only a maximum from 1 to 999 caps the box, e.g. 8 limits it to 8 characters; 0 or
        // anything larger leaves it uncapped.
        if (max > 0 && max < 1000) _vak.MaxLength = (int)max;
        _fout = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var tonen = new CheckBox { Content = teksten.Tonen };
        // '\0' turns masking off, so ticking the box shows the PIN in plain text.
        tonen.IsCheckedChanged += ( s, e ) => _vak.PasswordChar = tonen.IsChecked == true ? '\0' : '•';

        var ok = new Button { Content = teksten.Ok, IsDefault = true };
        // An empty entry is refused even when the token has no minimum; with a minimum of 4, "123"
        // shows the too-short text and keeps the window open.
        ok.Click += ( s, e ) => {
            string pin = _vak.Text ?? "";
            // Te kort volgens het token: niet naar de kaart sturen, dat kost een poging.
            if (pin.Length == 0 || pin.Length < min) { Toon(teksten.TeKort); return; }
            // This is the only place Pincode gets a value, so any other way of closing leaves it
            // null.
            Pincode = Encoding.UTF8.GetBytes(pin);
            Close();
        };
        var annuleren = new Button { Content = teksten.Annuleren, IsCancel = true };
        annuleren.Click += ( s, e ) => { Pincode = null; Close(); };

        var gegevens = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto") };
        // The card row shows the token label with the secure or ordinary profile text, picked by
        // EigenPinvenster.
        Regel(gegevens, 0, teksten.Kaart, token == null ? "" : token.Label + "  (" + (token.EigenPinvenster ? teksten.ProfielVeilig : teksten.ProfielGewoon) + ")");
        Regel(gegevens, 1, teksten.Certificaat, cert?.Naam ?? "");
        // Expiry is the certificate's NotAfter as a short date in the app culture.
        Regel(gegevens, 2, teksten.Geldig, cert?.Certificaat == null ? "" : cert.Certificaat.NotAfter.ToString("d", Taal.Cultuur));
        // A null value leaves column 1 free for the PIN box placed in the same row below.
        Regel(gegevens, 3, teksten.Pincode, null);
        Grid.SetRow(_vak, 3); Grid.SetColumn(_vak, 1);
        gegevens.Children.Add(_vak);

        var knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        knoppen.Children.Add(annuleren);
        knoppen.Children.Add(ok);

        var paneel = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
        paneel.Children.Add(new TextBlock { Text = teksten.Uitleg + " " + teksten.EenmaligPerStapel, TextWrapping = TextWrapping.Wrap });
        paneel.Children.Add(gegevens);
        paneel.Children.Add(tonen);
        paneel.Children.Add(_fout);
        paneel.Children.Add(knoppen);
        Content = paneel;

        // De stand van het token: geblokkeerd laat geen invoer toe; anders waarschuwen we voor de laatste pogingen.
        if (token != null && token.PinGeblokkeerd) { Toon(teksten.Geblokkeerd); _vak.IsEnabled = false; ok.IsEnabled = false; }
        else if (token != null && token.LaatstePoging) Toon(teksten.LaatstePoging);
        else if (token != null && token.WeinigPogingenOver) Toon(teksten.WeinigOver);

        Opened += ( s, e ) => _vak.Focus();
    }

    /// <summary>
    /// Shares one error line: each call replaces the previous message.
    /// </summary>
    private void Toon ( string tekst ) { _fout.Text = tekst; _fout.IsVisible = true; }

    private static void Regel ( Grid raster, int rij, string label, string? waarde ) {
        var l = new TextBlock { Text = label, Margin = new Thickness(0, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(l, rij);
        raster.Children.Add(l);
        if (waarde == null) return;
        var w = new TextBlock { Text = waarde, Margin = new Thickness(0, 4), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(w, rij); Grid.SetColumn(w, 1);
        raster.Children.Add(w);
    }
}
