/*
 * Shows a three-column window where the user picks or adds a recipient e-mail address, picks a
 * stationery set, and copies a tag of the form TO:address:set to paste into a document, with the
 * set's e-mail template previewed below. Addresses are kept in an Adresopslag that is loaded at
 * construction and saved after each change and again on closing. Set names come from SetOpslag,
 * and passwords are kept in Wachtwoordkluis under the key "sendready:" plus the address. Every
 * user action leads to Werkbij, which reads the selected address and set and refreshes the
 * password fields, the tag, the warning and the template preview. The _bezigMetVullen flag is
 * raised while lists are rebuilt or controls are set in code, so the selection and checkbox
 * handlers ignore those changes. _laatsteAdres records which address the password box belongs to,
 * so its text is stored before Werkbij loads a different address.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Evriza.Drop;

/// <summary>Evriza SendReady: een e-mailadres kiezen, een briefpapierset kiezen, de tag in de brief.</summary>
public sealed class SendReadyVenster : Window
{
    private readonly Adresopslag _opslag;
    private readonly Instellingen _inst;
    /// <summary>
    /// Not readonly because the set list is replaced after the demo offer, after the set editor
    /// closes, and when the editor returns no result and storage is read again.
    /// </summary>
    private List<BriefpapierSet> _sets;

    private readonly TextBox _nieuwAdres;
    private readonly ListBox _adresLijst;
    private readonly TextBlock _adresKop;
    private readonly TextBox _wachtwoord;
    private readonly ToggleButton _oog;
    private readonly CheckBox _wwVereist;
    private readonly Button _adresWeg;
    private readonly TextBox _zoek;
    private readonly ListBox _setLijst;
    private readonly TextBlock _tag;
    private readonly Button _kopieer;
    private readonly TextBlock _tagWaarschuwing;
    private readonly TextBox _sjabloon;
    /// <summary>
    /// While true, KiesAdres, KiesSet, NeemWachtwoordOver and NeemWwVereistOver return at once.
    /// VulAdressen, VulSets and Werkbij raise it around code-driven selection and checkbox changes
    /// so those changes are not treated as user input.
    /// </summary>
    private bool _bezigMetVullen;
    /// <summary>
    /// The profile whose password Werkbij last loaded into _wachtwoord. NeemWachtwoordOver writes
    /// the box's text to this profile rather than to the current selection, because by the time a
    /// selection handler runs the list already points at the new address.
    /// </summary>
    private Adresprofiel? _laatsteAdres;

    public SendReadyVenster(Instellingen? inst)
    {
        // The settings argument may be null, in which case the settings are read from storage
        // instead.
        _inst = inst ?? Instellingen.Lees();
        _opslag = Adresopslag.Lees();
        _sets = SetOpslag.Lees();

        _nieuwAdres = new TextBox { Watermark = "Voer e-mailadres in" };
        _adresLijst = new ListBox();
        _adresKop = new TextBlock { FontWeight = FontWeight.SemiBold };
        _wachtwoord = new TextBox { PasswordChar = '●' };
        _oog = new ToggleButton { Content = "👁", Width = 36 };
        _wwVereist = new CheckBox { Content = "Wachtwoord vereist om de PDF te openen" };
        _adresWeg = new Button
        {
            Content = "E-mailadres verwijderen",
            Background = null,
            BorderThickness = new Thickness(0),
            Foreground = Stijl.Fout,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _zoek = new TextBox { Watermark = "Zoek een set…" };
        _setLijst = new ListBox();
        _tag = new TextBlock
        {
            FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _kopieer = new Button
        {
            Content = "Label naar klembord kopiëren",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 12),
            Foreground = Brushes.White,
            Background = Stijl.Paars,
        };
        _tagWaarschuwing = new TextBlock { Foreground = Stijl.Fout, TextWrapping = TextWrapping.Wrap };
        _sjabloon = new TextBox { AcceptsReturn = true, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 12, MinHeight = 150 };

        Title = "Evriza SendReady" + Proefregel();
        Width = 1120;
        Height = 780;
        MinWidth = 900;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The layout must be built before the fill calls below, because Stap1 and Stap2 attach the
        // selection handlers and set the list heights.
        Content = Bouw();

        // Order matters: both lists are filled first, and then Werkbij reads the selections to
        // build the tag. Filling the lists does not reach Werkbij, because the flag is raised
        // during the fill.
        VulAdressen();
        VulSets();
        Werkbij();

        Opened += async (_, _) => await NaOpenen();
        // The password is stored before the store is saved, so a password typed but not yet
        // committed by another action is not lost when the window closes.
        Closing += (_, _) => { NeemWachtwoordOver(); _opslag.Bewaar(); };
    }

    private string Proefregel()
    {
        // The title suffix appears only in the demo licence state. Any other state gives an empty
        // suffix.
        if (Licentie.StandLokaal() != Licentiestand.Demo)
        {
            return "";
        }

        int dagen = Licentie.DagenOver();
        // Chooses singular or plural for the day count: with 1 day left the suffix reads "  —
        // Proefperiode: nog 1 dag", and with 5 it ends in "5 dagen".
        return "  —  Proefperiode: nog " + dagen + (dagen == 1 ? " dag" : " dagen");
    }

    private Control Bouw()
    {
        Button uitleg = new Button { Content = "Uitleg…" };
        uitleg.Click += async (_, _) => await ToonWelkom(true);

        Button sluiten = new Button { Content = "Sluiten" };
        sluiten.Click += (_, _) => Close();

        Button vraag = new Button
        {
            Content = "?",
            Width = 34,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            Background = Stijl.RozeDonker,
        };
        ToolTip.SetTip(vraag, "Uitleg over de tags");
        vraag.Click += async (_, _) => await ToonWelkom(true);

        StackPanel knoppen = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        knoppen.Children.Add(uitleg);
        knoppen.Children.Add(sluiten);
        knoppen.Children.Add(vraag);

        Grid stappen = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        Kolom(stappen, 0, Stap1());
        Kolom(stappen, 1, Stap2());
        Kolom(stappen, 2, Stap3());

        StackPanel inhoud = new StackPanel { Spacing = 12 };
        inhoud.Children.Add(knoppen);
        inhoud.Children.Add(stappen);
        inhoud.Children.Add(Sjabloonvak());

        // Scrolling is vertical only, and horizontal scrolling is disabled, so the three columns
        // shrink to the window width.
        return new ScrollViewer
        {
            AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Margin = new Thickness(18), Children = { inhoud } },
        };
    }

    private static void Kolom(Grid rooster, int kolom, Control inhoud)
    {
        Border rand = new Border
        {
            Child = inhoud,
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(kolom == 0 ? 0 : 6, 0, kolom == 2 ? 0 : 6, 0),
        };
        Grid.SetColumn(rand, kolom);
        rooster.Children.Add(rand);
    }

    private static TextBlock Stapkop(string tekst) =>
        new TextBlock { Text = tekst, FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 12) };

    private Control Stap1()
    {
        StackPanel panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Stapkop("1 ·  Kies of maak een e-mailadres"));

        // Pressing Enter in the address box does the same as the add button.
        _nieuwAdres.KeyDown += async (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                await VoegAdresToe();
            }
        };
        Button toevoegen = new Button
        {
            Content = "E-mailadres toevoegen",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        toevoegen.Click += async (_, _) => await VoegAdresToe();
        panel.Children.Add(_nieuwAdres);
        panel.Children.Add(toevoegen);

        _adresLijst.Height = 190;
        // A new address selection first stores the old address's password and then reloads the
        // panel for the new one, both through KiesAdres.
        _adresLijst.SelectionChanged += (_, _) => KiesAdres();
        panel.Children.Add(_adresLijst);
        panel.Children.Add(_adresKop);

        Grid wachtwoord = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        _wachtwoord.Watermark = "Wachtwoord";
        wachtwoord.Children.Add(_wachtwoord);
        _oog.Margin = new Thickness(6, 0, 0, 0);
        ToolTip.SetTip(_oog, "Het wachtwoord tonen");
        // Setting PasswordChar to '\0' shows the text in plain form. Unchecking the toggle masks
        // it again with '●'.
        _oog.IsCheckedChanged += (_, _) => _wachtwoord.PasswordChar = _oog.IsChecked == true ? '\0' : '●';
        Grid.SetColumn(_oog, 1);
        wachtwoord.Children.Add(_oog);
        panel.Children.Add(wachtwoord);

        _wwVereist.IsCheckedChanged += (_, _) => NeemWwVereistOver();
        panel.Children.Add(_wwVereist);
        panel.Children.Add(new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Text = "De ontvanger heeft dit wachtwoord nodig om de PDF te openen. Spreek het één keer met hem af; het gaat nooit mee in de mail.",
        });

        _adresWeg.Click += async (_, _) => await VerwijderAdres();
        panel.Children.Add(_adresWeg);
        return panel;
    }

    private Control Stap2()
    {
        StackPanel panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Stapkop("2 ·  Kies een briefpapierset"));

        // Only changes to the Text property refilter the list, not other property changes. The
        // typed password is stored before Werkbij reloads it from the vault, which would otherwise
        // overwrite unsaved input.
        _zoek.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                VulSets();
                NeemWachtwoordOver();
                Werkbij();
            }
        };
        panel.Children.Add(_zoek);
        _setLijst.Height = 230;
        // Choosing a set links it to the current address, through KiesSet.
        _setLijst.SelectionChanged += (_, _) => KiesSet();
        panel.Children.Add(_setLijst);

        Button briefpapier = new Button
        {
            Content = "definieer Briefpapiersets",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        briefpapier.Click += async (_, _) => await BeheerBriefpapier();
        Button handtekening = new Button
        {
            Content = "definieer Handtekeningsets",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        handtekening.Click += async (_, _) => await BeheerHandtekeningen();
        panel.Children.Add(briefpapier);
        panel.Children.Add(handtekening);

        panel.Children.Add(new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Text = "Een set bepaalt het briefpapier en het e-mailsjabloon. Koppel je een adres aan een set, dan horen ze vanzelf bij elkaar.",
        });
        return panel;
    }

    private Control Stap3()
    {
        StackPanel panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Stapkop("3 ·  Zet de tag in je brief"));
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
            Text = "Zet deze tag in je document. Sleep het daarna naar het vak E-mail van Evriza Drag & Drop: het bericht staat klaar met briefpapier, sjabloon en eventueel wachtwoord.",
        });
        Border label = new Border
        {
            Background = Stijl.PaarsBg,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 18),
            Child = _tag,
        };
        panel.Children.Add(label);
        _kopieer.Click += async (_, _) => await Kopieer();
        panel.Children.Add(_kopieer);
        panel.Children.Add(_tagWaarschuwing);

        Button uitleg = new Button
        {
            Content = "Hoe werkt het? Bekijk de uitleg…",
            Background = null,
            BorderThickness = new Thickness(0),
            Foreground = Stijl.Link,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };
        uitleg.Click += async (_, _) => await ToonWelkom(true);
        panel.Children.Add(uitleg);
        return panel;
    }

    private Control Sjabloonvak()
    {
        TextBlock kop = new TextBlock
        {
            Text = "Briefpapierset bevat het volgende e-mailbericht",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button bewerk = new Button { Content = "E-mail bewerken" };
        bewerk.Click += async (_, _) => await BewerkSjabloon();
        Grid kopbalk = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        kopbalk.Children.Add(kop);
        Grid.SetColumn(bewerk, 1);
        kopbalk.Children.Add(bewerk);

        StackPanel panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(kopbalk);
        panel.Children.Add(new ScrollViewer
        {
            Content = _sjabloon,
            Height = 190,
            AllowAutoHide = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Visible,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });

        return new Border
        {
            Child = panel,
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
        };
    }

    private async Task NaOpenen()
    {
        if (_opslag.WelkomTonen)
        {
            await ToonWelkom(false);
        }

        // The address store and the set list are handed to the demo offer. Afterwards the sets are
        // read from storage again and both lists and the panel are rebuilt, so anything stored
        // during the offer is shown.
        await SendReadyDemo.BiedAan(this, _opslag, _sets, _inst);
        _sets = SetOpslag.Lees();
        VulSets();
        VulAdressen();
        Werkbij();
    }

    private async Task ToonWelkom(bool handmatig)
    {
        // The dialog is given the inverse of the stored "show welcome" flag. After it closes, the
        // flag becomes the inverse of its NietMeerTonen answer and is saved at once, whether the
        // dialog was opened at startup or by a button.
        SendReadyWelkom venster = new SendReadyWelkom(!_opslag.WelkomTonen);
        await venster.ShowDialog(this);
        _opslag.WelkomTonen = !venster.NietMeerTonen;
        _opslag.Bewaar();
    }

    private void VulAdressen()
    {
        _bezigMetVullen = true;
        // The previous selection is remembered by its string, so the same address stays selected
        // after ItemsSource is replaced. If it is gone, for example after a delete, the first
        // address is selected, and an empty store leaves nothing selected.
        object? bewaard = _adresLijst.SelectedItem;
        List<string> adressen = new List<string>();
        // The displayed strings follow the order of _opslag.Adressen exactly. Huidig depends on
        // this when it maps a list index back to a profile.
        foreach (Adresprofiel profiel in _opslag.Adressen)
        {
            adressen.Add(profiel.Adres);
        }

        _adresLijst.ItemsSource = adressen;
        if (bewaard != null && adressen.Contains(bewaard.ToString() ?? ""))
        {
            _adresLijst.SelectedItem = bewaard;
        }
        else if (adressen.Count > 0)
        {
            _adresLijst.SelectedIndex = 0;
        }

        _bezigMetVullen = false;
    }

    private Adresprofiel? Huidig()
    {
        int index = _adresLijst.SelectedIndex;
        // Returns null when nothing is selected (index -1) or when the index falls outside the
        // store.
        return index >= 0 && index < _opslag.Adressen.Count ? _opslag.Adressen[index] : null;
    }

    private void KiesAdres()
    {
        if (_bezigMetVullen)
        {
            return;
        }
        NeemWachtwoordOver();
        Werkbij();
    }

    private async Task VoegAdresToe()
    {
        string adres = (_nieuwAdres.Text ?? "").Trim();
        if (adres.Length == 0)
        {
            return;
        }

        int apenstaartje = adres.IndexOf('@');
        if (apenstaartje <= 0 || adres.IndexOf('.', apenstaartje) <= apenstaartje + 1)
        {
            await Melding.Toon(this, "Dat lijkt geen e-mailadres", "Vul een adres in de vorm naam@bedrijf.nl in.");
            return;
        }
        // Addresses that the store already finds are refused with a message instead of being added
        // twice.
        if (_opslag.Zoek(adres) != null)
        {
            await Melding.Toon(this, "Staat er al in", "Dit adres staat al in de lijst.");
            return;
        }

        _opslag.Adressen.Add(new Adresprofiel { Adres = adres });
        _opslag.Bewaar();
        _nieuwAdres.Text = "";
        VulAdressen();
        // Selecting the new address here is not suppressed, so KiesAdres runs: it stores the
        // password of the previously shown address and then updates the panel.
        _adresLijst.SelectedItem = adres;
        Werkbij();
    }

    private async Task VerwijderAdres()
    {
        Adresprofiel? huidig = Huidig();
        if (huidig == null)
        {
            return;
        }
        if (!await Melding.Vraag(this, "E-mailadres verwijderen",
                "“" + huidig.Adres + "” wordt verwijderd, samen met het wachtwoord dat eraan gekoppeld is.\n\nDoorgaan?"))
        {
            return;
        }
        // The vault entry is deleted before the profile is removed, while its address is still
        // known. VulAdressen then cannot find the removed string and falls back to the first
        // address.
        Wachtwoordkluis.Verwijder("sendready:" + huidig.Adres);
        _opslag.Adressen.Remove(huidig);
        _opslag.Bewaar();
        VulAdressen();
        Werkbij();
    }

    private void NeemWachtwoordOver()
    {
        if (_bezigMetVullen)
        {
            return;
        }
        Adresprofiel? huidig = _laatsteAdres;
        if (huidig == null)
        {
            return;
        }
        string wachtwoord = _wachtwoord.Text ?? "";
        // When a password is required and the box is non-empty, the vault entry is written. When
        // no password is required, the entry is deleted. When a password is required but the box
        // is empty, the stored password is left as it is.
        if (huidig.Wachtwoord && wachtwoord.Length > 0)
        {
            Wachtwoordkluis.Bewaar("sendready:" + huidig.Adres, wachtwoord);
        }
        else if (!huidig.Wachtwoord)
        {
            Wachtwoordkluis.Verwijder("sendready:" + huidig.Adres);
        }
    }

    private void NeemWwVereistOver()
    {
        if (_bezigMetVullen)
        {
            return;
        }
        // Unlike NeemWachtwoordOver, this uses the current selection. The checkbox only changes by
        // user action after Werkbij has already loaded that selection.
        Adresprofiel? huidig = Huidig();
        if (huidig == null)
        {
            return;
        }
        huidig.Wachtwoord = _wwVereist.IsChecked == true;
        _wachtwoord.IsEnabled = huidig.Wachtwoord;
        // Turning the requirement off clears both the box and the vault entry, so switching it on
        // again starts with no password.
        if (!huidig.Wachtwoord)
        {
            _wachtwoord.Text = "";
            Wachtwoordkluis.Verwijder("sendready:" + huidig.Adres);
        }
        _opslag.Bewaar();
    }

    private void VulSets()
    {
        _bezigMetVullen = true;
        object? bewaard = _setLijst.SelectedItem;
        string zoek = (_zoek.Text ?? "").Trim();

        List<string> namen = new List<string>();
        foreach (BriefpapierSet set in _sets)
        {
            // Filtering is a case-insensitive substring match under the current culture. An empty
            // or blank search shows every set, while a search with no match leaves the list empty,
            // and HuidigeSet then returns "".
            if (zoek.Length == 0 || set.Naam.IndexOf(zoek, StringComparison.CurrentCultureIgnoreCase) >= 0)
            {
                namen.Add(set.Naam);
            }
        }

        _setLijst.ItemsSource = namen;
        // Keeps the previously chosen set if it survives the filter. Otherwise the first match is
        // selected, and because the flag is raised, KiesSet does not link it to the address.
        if (bewaard != null && namen.Contains(bewaard.ToString() ?? ""))
        {
            _setLijst.SelectedItem = bewaard;
        }
        else if (namen.Count > 0)
        {
            _setLijst.SelectedIndex = 0;
        }

        _bezigMetVullen = false;
    }

    private string HuidigeSet()
    {
        // Returns the selected set name, or "" when nothing is selected.
        return _setLijst.SelectedItem is { } naam ? naam.ToString() ?? "" : "";
    }

    private void KiesSet()
    {
        if (_bezigMetVullen)
        {
            return;
        }
        Adresprofiel? huidig = Huidig();
        if (huidig != null)
        {
            // Stores the set name on the address profile, so selecting that address later restores
            // the set in Werkbij.
            huidig.Set = HuidigeSet();
            _opslag.Bewaar();
        }
        Werkbij();
    }

    private async Task BeheerBriefpapier()
    {
        SetVenster venster = new SetVenster(_sets);
        await venster.ShowDialog(this);
        // A null result means the editor returned no list, so the sets are read from storage
        // again. Either way, both the list and the tag are refreshed.
        if (venster.Resultaat != null)
        {
            _sets = venster.Resultaat;
        }
        else
        {
            _sets = SetOpslag.Lees();
        }
        VulSets();
        Werkbij();
    }

    private async Task BeheerHandtekeningen()
    {
        HandtekeningVenster venster = new HandtekeningVenster(_inst);
        // Signatures are not part of the tag or the template preview, so nothing is refreshed
        // after this dialog.
        await venster.ShowDialog(this);
    }

    /// <summary>
    /// De juiste tag hoort bij het huidige combo: adres+set samen.
    /// </summary>
    private void Werkbij()
    {
        Adresprofiel? profiel = Huidig();
        // Recorded before anything else, so the next NeemWachtwoordOver stores the password box's
        // text for this profile.
        _laatsteAdres = profiel;

        _bezigMetVullen = true;
        _adresKop.Text = profiel?.Adres ?? "";
        _wwVereist.IsChecked = profiel != null && profiel.Wachtwoord;
        _wwVereist.IsEnabled = profiel != null;
        _wachtwoord.IsEnabled = profiel != null && profiel.Wachtwoord;
        // The password box is filled from the vault only for profiles that require a password. For
        // all others it is cleared, so no password from a previous address stays visible.
        _wachtwoord.Text = profiel != null && profiel.Wachtwoord ? Wachtwoordkluis.Lees("sendready:" + profiel.Adres) : "";
        _adresWeg.IsVisible = profiel != null;

        // Restores the address's linked set, but only if that name is in the currently filtered
        // list. Otherwise the existing set selection stays. The flag is still raised here, so
        // KiesSet does not write that selection back.
        if (profiel != null && profiel.Set.Length > 0 && _setLijst.ItemsSource is List<string> bekend && bekend.Contains(profiel.Set))
        {
            _setLijst.SelectedItem = profiel.Set;
        }
        _bezigMetVullen = false;

        string set = HuidigeSet();
        if (profiel == null)
        {
            // With no address a greyed sample tag is shown and copying is disabled. A chosen set
            // is still appended, so the format stays visible.
            _tag.Text = "TO:naam@bedrijf.nl" + (set.Length > 0 ? ":" + set : "");
            _tag.Opacity = 0.45;
            _kopieer.IsEnabled = false;
            _tagWaarschuwing.Text = "Selecteer eerst een e-mailadres in de lijst.";
        }
        else
        {
            _tag.Text = "TO:" + profiel.Adres + (set.Length > 0 ? ":" + set : "");
            _tag.Opacity = 1;
            _kopieer.IsEnabled = true;
            _tagWaarschuwing.Text = set.Length == 0 ? "Zonder set komt er geen briefpapier op; kies er een in stap 2." : "";
        }

        // The warning line is shown only when it has text.
        _tagWaarschuwing.IsVisible = _tagWaarschuwing.Text.Length > 0;

        _sjabloon.Text = set.Length == 0
            ? "Kies een briefpapierset om het e-mailbericht te zien."
            : Sjabloon.Lees(set);
    }

    private async Task Kopieer()
    {
        // The clipboard may be unavailable. The copy is then skipped, but the counter and the
        // confirmation below still run.
        if (Clipboard != null)
        {
            await Clipboard.SetTextAsync(_tag.Text ?? "");
        }
        Telemetrie.Tel("sendready_tag_copied", 1);
        // The warning line is reused to show the confirmation, in the success colour.
        _tagWaarschuwing.Foreground = Stijl.Goed;
        _tagWaarschuwing.Text = "Gekopieerd. Plak hem boven in je document.";
        _tagWaarschuwing.IsVisible = true;
    }

    private async Task BewerkSjabloon()
    {
        string set = HuidigeSet();
        if (set.Length == 0)
        {
            await Melding.Toon(this, "Geen set gekozen", "Kies eerst een briefpapierset; het e-mailbericht hoort bij de set.");
            return;
        }

        SjabloonVenster venster = new SjabloonVenster(set, Sjabloon.Lees(set));
        await venster.ShowDialog(this);
        // A null result means the editor was cancelled and nothing is saved. After saving, Werkbij
        // reloads the template preview from storage.
        if (venster.Resultaat == null)
        {
            return;
        }
        Sjabloon.Bewaar(set, venster.Resultaat);
        Werkbij();
    }
}
