/*
 * Shows a modal license-status dialog built from Avalonia controls and decides whether the program
 * may continue. The static ControleerEnToon first works out the license state and may return early
 * based on stored timestamps. Otherwise it opens the window and reads Doorgaan once the window
 * closes. The constructor builds a two-column layout and calls Werkbij, which fills the details
 * panel through VulGegevens and Regel and sets the heading, status and button state. Each action
 * handler runs its slow call through Task.Run, calls Werkbij again and then writes its own result
 * into the shared message line; store builds also get a subscription card whose price loads when
 * the window opens.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop;

/// <summary>Toont de licentiestatus bij het openen; het programma werkt in elk geval gratis.</summary>
public sealed class LicentieVenster : Window
{
  /// <summary>
  /// Result read by ControleerEnToon after the dialog closes. Only Continue sets it to true, so
  /// closing the window any other way counts as not continuing.
  /// </summary>
  public bool Doorgaan { get; private set; }

  /// <summary>
  /// Heading, status text and the shared message line. Werkbij clears _fout, and every action
  /// handler uses it for progress and outcome text.
  /// </summary>
  private readonly TextBlock _kop;
  private readonly TextBlock _stand;
  private readonly TextBlock _fout;
  private readonly TextBox _sleutel;
  private readonly Button _doorgaan;
  private readonly Button _afmelden;
  /// <summary>
  /// Left-hand details panel, emptied and rebuilt on each VulGegevens call.
  /// </summary>
  private readonly StackPanel _gegevens;
  private readonly TextBlock _aanbod;
  private readonly TextBlock _aanbodIntro;
  private readonly Button _abonneer;
  private readonly Button _herstel;
  private readonly Button _beheer;
  /// <summary>
  /// Subscription card, filled by BouwAbonnement and placed in the layout only in store
  /// distributions.
  /// </summary>
  private readonly Border _abonnement;

  public LicentieVenster()
  {
    Title = Taal.T("License Check | Evriza Drag & Drop");
    Width = 720;
    SizeToContent = SizeToContent.Height;
    CanResize = false;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;

    _kop = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    _stand = new TextBlock { TextWrapping = TextWrapping.Wrap };
    _fout = new TextBlock { TextWrapping = TextWrapping.Wrap };
    _sleutel = new TextBox { Watermark = Taal.T("FBR-XXXXX-XXXXX-XXXXX or trial code") };
    Button invoeren = new Button { Content = Taal.T("Enter License") };
    invoeren.Click += async (s, e) => await Invoeren();
    Button koop = new Button { Content = Taal.T("Buy License") };
    koop.Click += (s, e) => Open("https://pdfcreator.evriza.com/buy-pdfcreator-license/");
    Button stoppen = new Button { Content = Taal.T("Quit") };
    stoppen.Click += (s, e) => { Doorgaan = false; Close(); };
    _doorgaan = new Button { Content = Taal.T("Continue") };
    _doorgaan.Click += (s, e) => { Doorgaan = true; Close(); };
    // Making Continue the default button lets Enter close the dialog with Doorgaan set to true.
    _doorgaan.IsDefault = true;
    _afmelden = new Button { Content = Taal.T("Release This Computer") };
    _afmelden.Click += async (s, e) => await Afmelden();
    // The release button appears only when a license key is stored. Afmelden and the
    // version-blocked branch of Werkbij hide it again.
    _afmelden.IsVisible = !string.IsNullOrEmpty(LicentieOpslag.Sleutel());
    // Buying a license directly is hidden in store builds, where the subscription card takes its
    // place.
    koop.IsVisible = !Distributie.Store;

    // Gegevens-paneel links: alleen de relevante regels.
    _gegevens = new StackPanel { Spacing = 4 };
    Border gegevensKader = new Border
    {
      Child = _gegevens,
      Padding = new Thickness(14),
      CornerRadius = new CornerRadius(8),
      BorderThickness = new Thickness(1),
      BorderBrush = Stijl.Kader,
      Background = Stijl.KaartBg,
      Width = 230,
      VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(0, 0, 16, 0)
    };

    StackPanel knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
    knoppen.Children.Add(_afmelden);
    knoppen.Children.Add(stoppen);
    knoppen.Children.Add(koop);
    knoppen.Children.Add(_doorgaan);

    StackPanel invoerRij = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    _sleutel.Width = 260;
    invoerRij.Children.Add(_sleutel);
    invoerRij.Children.Add(invoeren);

    _aanbod = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    _aanbodIntro = new TextBlock { TextWrapping = TextWrapping.Wrap };
    _abonneer = new Button { Content = Taal.T("Subscribe") };
    _herstel = new Button { Content = Taal.T("Restore Purchases") };
    _beheer = new Button { Content = Taal.T("Manage Subscription") };
    _abonnement = new Border();

    StackPanel inhoud = new StackPanel { Spacing = 10 };
    inhoud.Children.Add(_kop);
    inhoud.Children.Add(_stand);
    if (Distributie.Store)
    {
      BouwAbonnement();
      inhoud.Children.Add(_abonnement);
      // The price is fetched only after the window has opened, so the dialog appears at once and
      // the offer text updates when the result arrives.
      Opened += async (s, e) => await ToonAanbod();
    }
    if (Distributie.Store)
    {
      inhoud.Children.Add(new TextBlock { Text = Taal.T("Already have a Evriza license? Enter it here."), Margin = new Thickness(0, 6, 0, 0), Opacity = 0.8 });
    }
    invoerRij.IsVisible = !Distributie.Store || true; // altijd zichtbaar
    inhoud.Children.Add(invoerRij);
    inhoud.Children.Add(_fout);
    inhoud.Children.Add(knoppen);

    // Twee kolommen: links gegevens, rechts uitleg en invoer.
    Grid romp = new Grid { Margin = new Thickness(20), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
    romp.Children.Add(gegevensKader);
    // The details frame stays in the Auto column at its fixed 230 width, and the content goes in
    // the star column, taking the rest of the 720-wide window.
    inhoud.SetValue(Grid.ColumnProperty, 1);
    romp.Children.Add(inhoud);
    Content = romp;

    // Fills all texts from the current state; without this call the heading and status would stay
    // empty.
    Werkbij();
  }

  /// <summary>
  /// Refreshes the whole window from the locally known license state. It always clears _fout first,
  /// so callers that want to show a result must set _fout after calling it.
  /// </summary>
  private void Werkbij()
  {
    Licentiestand stand = Licentie.StandLokaal();
    int dagen = Licentie.DagenOver();

    _fout.Text = "";
    VulGegevens(stand);
    if (Distributie.Store)
    {
      WerkAbonnementBij();
    }

    // A blocked version overrides every license state: Continue is disabled and releasing is
    // hidden. The custom message from the check is shown when it is not empty, otherwise a generic
    // update notice.
    if (Licentie.VersieGeblokkeerd(out string geblokkeerd))
    {
      _kop.Text = Taal.T("This version can no longer be used.");
      _stand.Text = geblokkeerd.Length > 0 ? geblokkeerd : Taal.T("A newer version is required. Check the website for the latest release.");
      _doorgaan.IsEnabled = false;
      _afmelden.IsVisible = false;
      _fout.Foreground = Stijl.Waarschuwing;
      return;
    }

    // Every remaining state keeps Continue enabled, because the program falls back to the free
    // version instead of stopping.
    switch (stand)
    {
      case Licentiestand.Betaald:
        _kop.Text = Taal.T("Thank you for using Evriza Drag & Drop Pro.");
        _stand.Text = Betaaldtekst();
        _doorgaan.IsEnabled = true;
        break;
      case Licentiestand.Gratis:
        // In the free state an active store subscription still counts as Pro, so heading and text
        // switch on StoreAbonnement.Actief. The advice to enter or buy a key is only appended
        // outside the store.
        _kop.Text = StoreAbonnement.Actief ? Taal.T("Evriza Drag & Drop Pro (subscription).") : Taal.T("You're using the free version.");
        _stand.Text = StoreAbonnement.Actief
          ? Taal.T("Your subscription is active: all features work. Updates come through the App Store.")
          : Taal.T("Free: one letterhead set with one sheet on all pages, one fixed signature, and Save. Pro: the full set, Email and Print, auto-sign and tags, and the watched folder.")
              + (Distributie.Store ? "" : " " + Taal.T("Enter a license key, or buy a license."));
        _doorgaan.IsEnabled = true;
        break;
      case Licentiestand.Demo:
        _kop.Text = Taal.T("Thank you for trying Evriza Drag & Drop.");
        // Example: with dagen 1 the singular text is used; with dagen 5 the formatted text reads 5
        // days left.
        _stand.Text = dagen == 1
          ? Taal.T("You're using a trial: 1 day left.\nAll features work; after that, you'll need a license.")
          : Taal.F("You're using a trial: {0} days left.\nAll features work; after that, you'll need a license.", dagen);
        _doorgaan.IsEnabled = true;
        break;
      case Licentiestand.GeenSeatsVrij:
        _kop.Text = Taal.T("All seats for this license are taken.");
        _stand.Text = Taal.T("Release another computer, or extend the license. Until then, you're using the free version.");
        _doorgaan.IsEnabled = true;
        break;
      case Licentiestand.Ongeldig:
        _kop.Text = Taal.T("No valid license found.");
        _stand.Text = Distributie.Store
          ? Taal.T("The license server doesn't recognize this key (anymore). Enter a valid key. Until then, you're using the free version.")
          : Taal.T("The license server doesn't recognize this key (anymore). Enter a valid key or buy a license. Until then, you're using the free version.");
        _doorgaan.IsEnabled = true;
        break;
      default: // DemoVerlopen
        _kop.Text = Taal.T("The trial has ended.");
        _stand.Text = Taal.T("You're now using the free version: one letterhead set with one sheet on all pages, one fixed signature, and Save. With a license, everything works again.");
        _doorgaan.IsEnabled = true;
        break;
    }

    if (!_doorgaan.IsEnabled)
    {
      _fout.Foreground = Stijl.Waarschuwing;
    }
  }

  /// <summary>
  /// Rebuilds the details panel as label/value pairs in a fixed order: type, license ID, end or
  /// period date, seats, administrators, username, signing and version.
  /// </summary>
  private void VulGegevens(Licentiestand stand)
  {
    _gegevens.Children.Clear();
    LicentieOpslag opslag = Licentie.Gegevens();
    string sleutel = LicentieOpslag.Sleutel();

    _gegevens.Children.Add(new TextBlock { Text = Taal.T("License Information"), FontSize = 15, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) });

    // Type row: the free and expired-trial states show the Pro subscription or free version
    // depending on Functies.Pro, and a running trial shows trial. Other states show the stored
    // license kind, and no Type row appears when that kind is empty.
    if (stand == Licentiestand.Gratis || stand == Licentiestand.DemoVerlopen)
    {
      Regel(Taal.T("Type"), Functies.Pro ? Taal.T("Pro (subscription)") : Taal.T("free version"));
    }
    else if (stand == Licentiestand.Demo)
    {
      Regel(Taal.T("Type"), stand == Licentiestand.Demo ? Taal.T("trial") : Taal.T("trial (ended)"));
    }
    else if (!string.IsNullOrEmpty(opslag.Soort))
    {
      Regel(Taal.T("Type"), Licentie.SoortTekst(opslag.Soort));
    }
    if (!string.IsNullOrEmpty(sleutel))
    {
      _gegevens.Children.Add(new TextBlock { Text = Taal.T("License ID"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
      _gegevens.Children.Add(Functies.SleutelMetTonen(sleutel, 0.85));
    }
    DateTime? einde = Licentie.Einddatum();
    // Date row: without a paid license but with an active subscription, the subscription or
    // free-period end is shown in local time. Outside the store, or with a paid license, the
    // license end date or ongoing is shown. A store build with neither gets no date row.
    if (stand != Licentiestand.Betaald && StoreAbonnement.Actief)
    {
      Regel(StoreAbonnement.InProef ? Taal.T("Free period until") : Taal.T("Period until"),
        StoreAbonnement.Tot?.ToLocalTime().ToString("dd-MM-yyyy") ?? "—");
    }
    else if (!Distributie.Store || stand == Licentiestand.Betaald)
    {
      Regel(Taal.T("End date"), einde is DateTime d ? d.ToString("dd-MM-yyyy") : Taal.T("ongoing"));
    }
    // Seats appear only when a limit is set; for example, a limit of 5 with 2 in use gives 2 of 5.
    if (opslag.SeatLimiet > 0)
    {
      Regel(Taal.T("Seats"), Taal.F("{0} of {1}", opslag.SeatsGebruikt, opslag.SeatLimiet));
    }
    if (!string.IsNullOrEmpty(opslag.Eigenaar))
    {
      Regel(Taal.T("Administrator(s)"), opslag.Eigenaar);
    }
    Regel(Taal.T("Username"), CloudLicentie.Gebruikersnaam());
    if (Ondertekening.InDezeVersie)
    {
      Regel(Taal.T("Signing"), Licentie.MagOndertekenen() ? Taal.T("included") : Taal.T("not included"));
    }
    Regel(Taal.T("Version"), Licentie.Versie);
  }

  /// <summary>
  /// Adds a bold label with a dimmed value below it. An empty or null value is shown as a dash, so
  /// every row keeps two lines.
  /// </summary>
  private void Regel(string label, string waarde)
  {
    _gegevens.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
    _gegevens.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(waarde) ? "—" : waarde, TextWrapping = TextWrapping.Wrap, Opacity = 0.85 });
  }

  /// <summary>
  /// Builds the multi-line status for a paid license. The end date uses the UI culture's short date
  /// format, unlike the fixed day-month-year format in the details panel; seats and signing follow,
  /// each on its own line only when it applies.
  /// </summary>
  private string Betaaldtekst()
  {
    LicentieOpslag opslag = Licentie.Gegevens();
    string eind = opslag.VerlooptOp is DateTime d
      ? Taal.F("Your license is valid until {0}.", d.ToString("d", Taal.Cultuur))
      : Taal.T("Your license is ongoing.");
    string seats = opslag.SeatLimiet > 0 ? "\n" + Taal.F("Seats in use: {0} of {1}", opslag.SeatsGebruikt, opslag.SeatLimiet) : "";
    // Store builds leave out the signing line; otherwise it depends on whether the license has the
    // sendready feature.
    string signeren = Distributie.Store ? ""
      : Licentie.HeeftFeature("sendready") ? "\n" + Taal.T("Signing with a certificate is included.") : "\n" + Taal.T("Signing with a certificate is not included in this license.");
    return eind + seats + signeren;
  }

  /// <summary>
  /// Builds the subscription card once, from the constructor and only in store distributions. The
  /// title starts as the plain name and is replaced by ToonAanbod.
  /// </summary>
  private void BouwAbonnement()
  {
    _aanbod.Text = "Evriza Pro";
    _aanbodIntro.IsVisible = false;

    _abonneer.Classes.Add("accent");
    // Sets the Subscribe and Manage visibility before the card is first shown.
    WerkAbonnementBij();
    _abonneer.Click += async (s, e) => await Abonneren();
    _herstel.Click += async (s, e) => await Herstellen();
    _beheer.Click += (s, e) => Open("https://apps.apple.com/account/subscriptions");

    StackPanel knoppen = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    knoppen.Children.Add(_abonneer);
    knoppen.Children.Add(_beheer);
    knoppen.Children.Add(_herstel);

    Button gebruik = Link(Taal.T("Terms of Use"));
    gebruik.Click += (s, e) => Open("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/");
    Button privacy = Link(Taal.T("Privacy Policy"));
    privacy.Click += (s, e) => Open("https://www.evriza.com/privacy/");
    StackPanel links = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
    links.Children.Add(gebruik);
    links.Children.Add(privacy);

    StackPanel inhoud = new StackPanel { Spacing = 6 };
    inhoud.Children.Add(_aanbod);
    inhoud.Children.Add(_aanbodIntro);
    inhoud.Children.Add(new TextBlock
    {
      Text = Taal.T("The subscription renews automatically every year and is charged to your Apple Account until you cancel it. You can cancel up to 24 hours before the end of the period, in the App Store under your account › Subscriptions."),
      TextWrapping = TextWrapping.Wrap,
      FontSize = 12,
      Foreground = Stijl.Gedempt
    });
    inhoud.Children.Add(knoppen);
    inhoud.Children.Add(links);

    _abonnement.Child = inhoud;
    _abonnement.Padding = new Thickness(12);
    _abonnement.CornerRadius = new CornerRadius(8);
    _abonnement.BorderThickness = new Thickness(1);
    _abonnement.BorderBrush = Stijl.Kader;
    _abonnement.Background = Stijl.KaartBg;
  }

  /// <summary>Toont Abonneren of Beheren naar de abonnementsstand.</summary>
  private void WerkAbonnementBij()
  {
    // Exactly one of Subscribe and Manage is visible, depending on whether the store subscription
    // is active.
    bool proActief = StoreAbonnement.Actief;
    _abonneer.IsVisible = !proActief;
    _beheer.IsVisible = proActief;
    // Bij een betaalde licentie verborgen.
    _abonnement.IsVisible = Licentie.StandLokaal() != Licentiestand.Betaald;
  }

  /// <summary>
  /// Fetches the store offer on a worker thread and writes the title and the optional
  /// introductory-offer line. On failure the error is logged, the title falls back to the plain
  /// name and a hint is shown, while Subscribe stays usable.
  /// </summary>
  private async Task ToonAanbod()
  {
    _aanbod.Text = Taal.T("Evriza Pro: getting the price from the App Store…");
    StoreAbonnement.Aanbod aanbod = await Task.Run(() => StoreAbonnement.HaalAanbod());
    if (aanbod.Fout.Length > 0)
    {
      Logboek.Fout("abonnement.aanbod", "reden", aanbod.Fout);
      _aanbod.Text = "Evriza Pro";
      _aanbodIntro.Text = Taal.T("The price couldn't be retrieved from the App Store. Check your internet connection; Subscribe will try again.");
      _aanbodIntro.IsVisible = true;
      return;
    }
    string naam = aanbod.Naam.Length > 0 ? aanbod.Naam : "Evriza Pro";
    // Example: a name, price and period give "name: price per period", and without a period only
    // "name: price". A missing name falls back to the plain product name.
    _aanbod.Text = aanbod.Periode.Length > 0 ? Taal.F("{0}: {1} per {2}", naam, aanbod.Prijs, aanbod.Periode) : naam + ": " + aanbod.Prijs;
    _aanbodIntro.Text = aanbod.Intro.Length > 0 ? Taal.F("{0}, then {1} per {2}.", aanbod.Intro, aanbod.Prijs, aanbod.Periode) : "";
    _aanbodIntro.IsVisible = aanbod.Intro.Length > 0;
  }

  /// <summary>Opent het App Store-koopvenster en toont de uitkomst.</summary>
  private async Task Abonneren()
  {
    // Both store buttons are disabled while the purchase runs, so a second purchase or restore
    // cannot start alongside it. They are enabled again before the outcome is handled.
    _abonneer.IsEnabled = false;
    _herstel.IsEnabled = false;
    _fout.Text = Taal.T("Opening the App Store window…");
    _fout.Foreground = Stijl.Gedempt;
    string fout = "";
    // The out parameter writes into the captured local fout, which is read only after the await.
    StoreAbonnement.Koopuitkomst uitkomst = await Task.Run(() => StoreAbonnement.Koop(out fout));
    _abonneer.IsEnabled = true;
    _herstel.IsEnabled = true;
    // Only a completed purchase refreshes the window, and the thank-you text is set after Werkbij
    // because Werkbij clears _fout. A cancelled purchase just clears the progress message.
    switch (uitkomst)
    {
      case StoreAbonnement.Koopuitkomst.Gekocht:
        Werkbij();
        _fout.Text = Taal.T("Thank you! Pro is on.");
        _fout.Foreground = Stijl.Goed;
        break;
      case StoreAbonnement.Koopuitkomst.Geannuleerd:
        _fout.Text = "";
        break;
      case StoreAbonnement.Koopuitkomst.InAfwachting:
        _fout.Text = Taal.T("The purchase is still waiting for approval (for example, through Family Sharing). As soon as it goes through, Pro turns on automatically.");
        _fout.Foreground = Stijl.Gedempt;
        break;
      default:
        _fout.Text = fout.Length > 0
          ? Taal.F("Subscribing didn't work. Please try again later. ({0})", fout)
          : Taal.T("Subscribing didn't work. Please try again later.");
        _fout.Foreground = Stijl.Waarschuwing;
        break;
    }
  }

  /// <summary>Herstelt aankopen uit de App Store en toont de uitkomst.</summary>
  private async Task Herstellen()
  {
    _abonneer.IsEnabled = false;
    _herstel.IsEnabled = false;
    _fout.Text = Taal.T("Requesting purchases from the App Store…");
    _fout.Foreground = Stijl.Gedempt;
    string fout = "";
    // Werkbij runs in every case afterwards, so a restored subscription switches the texts. The
    // message is chosen after that call: subscription found, store error with its detail, or
    // nothing active.
    bool gevonden = await Task.Run(() => StoreAbonnement.Herstel(out fout));
    _abonneer.IsEnabled = true;
    _herstel.IsEnabled = true;
    Werkbij();
    if (gevonden)
    {
      _fout.Text = Taal.T("Your subscription was found. Pro is on.");
      _fout.Foreground = Stijl.Goed;
    }
    else if (fout.Length > 0)
    {
      _fout.Text = Taal.F("The App Store couldn't retrieve your purchases. Please try again later. ({0})", fout);
      _fout.Foreground = Stijl.Waarschuwing;
    }
    else
    {
      _fout.Text = Taal.T("There's no active Evriza Pro subscription on this Apple Account.");
      _fout.Foreground = Stijl.Gedempt;
    }
  }

  /// <summary>Een tekstknop die eruitziet als een link, om in de standaardbrowser te openen.</summary>
  private static Button Link(string tekst)
  {
    // Removes background, border and padding so the button reads as inline link text; the hand
    // cursor shows that it can be clicked.
    Button knop = new Button { Content = tekst, Background = null, BorderThickness = new Avalonia.Thickness(0), Padding = new Avalonia.Thickness(0), Foreground = Stijl.Link };
    knop.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
    return knop;
  }

  /// <summary>
  /// Releases this computer's seat off the UI thread, then hides the release button and refreshes.
  /// The success text is written after Werkbij because that call clears _fout.
  /// </summary>
  private async Task Afmelden()
  {
    _fout.Text = Taal.T("Releasing…");
    _fout.Foreground = Stijl.Gedempt;
    await Task.Run(() => Licentie.MeldAf());
    _afmelden.IsVisible = false;
    Werkbij();
    _fout.Text = Taal.T("This computer has been released; the seat is available again.");
    _fout.Foreground = Stijl.Goed;
  }

  private async Task Invoeren()
  {
    // Input is trimmed, and an empty or whitespace-only entry returns without any message.
    string ruw = (_sleutel.Text ?? "").Trim();
    if (ruw.Length == 0)
    {
      return;
    }
    _fout.Text = Taal.T("Checking…");
    _fout.Foreground = Stijl.Gedempt;
    string melding = "";
    // VoerSleutelIn returns whether the key is valid plus a message. The message is shown in
    // either case, coloured by the result.
    bool geldig = await Task.Run(() => Licentie.VoerSleutelIn(ruw, out melding));
    _fout.Text = melding;
    _fout.Foreground = new SolidColorBrush(Color.Parse(geldig ? "#3D6B35" : "#9A4E20"));
    if (geldig)
    {
      // After a valid key the text box is cleared, Licentie.Vergeet is called and the window is
      // refreshed. The message is written again because Werkbij has just cleared it.
      _sleutel.Text = "";
      Licentie.Vergeet();
      Werkbij();
      _fout.Text = melding;
    }
  }

  /// <summary>Opent een adres in de standaardbrowser van deze computer.</summary>
  private static void Open(string adres) => Uitvoer.OpenAdres(adres);

  /// <summary>Toont het licentievenster waar nodig; geeft true als verder werken mag.</summary>
  public static async Task<bool> ControleerEnToon(Window? ouder, bool altijdTonen = false)
  {
    // Gets the license state on a worker thread with Licentie.Stand, while the window itself reads
    // Licentie.StandLokaal.
    Licentiestand stand = await Task.Run(() => Licentie.Stand());
    // A blocked version always forces the window, and the method then returns false whatever
    // button was clicked.
    if (Licentie.VersieGeblokkeerd(out _))
    {
      altijdTonen = true;
    }
    // A paid license skips the window entirely unless showing is forced.
    if (stand == Licentiestand.Betaald && !altijdTonen)
    {
      return true;
    }
    if (stand == Licentiestand.Demo && !altijdTonen)
    {
      // Tijdens de proef hoogstens eens per dag, behalve vlak voor het einde.
      LicentieOpslag opslag = Licentie.Gegevens();
      // Example: shown 10 hours ago with 5 days left, the window is skipped; with 3 or fewer days
      // left it is shown again despite the 24-hour rule. A true Demo.OnlangsGetoond skips it even
      // near the end.
      bool vlakVoorEinde = Licentie.DagenOver() <= 3;
      bool onlangsGetoond = opslag.LicentieSchermGetoond is DateTime getoond
                          && (DateTime.UtcNow - getoond).TotalHours < 24;
      if (Demo.OnlangsGetoond() || (!vlakVoorEinde && onlangsGetoond))
      {
        return true;
      }
    }
    // Onthoud wanneer het venster tijdens de proef is getoond.
    if (stand == Licentiestand.Demo)
    {
      // Both the Demo marker and the stored timestamp are updated before the dialog opens, also
      // when showing was forced, so the next 24-hour check counts from now.
      Demo.MarkeerGetoond();
      LicentieOpslag opslag = Licentie.Gegevens();
      opslag.LicentieSchermGetoond = DateTime.UtcNow;
      opslag.Bewaar();
    }
    // Zonder betaalde licentie of proef: niet in de Store of met Pro, anders hoogstens een keer per week.
    if (stand != Licentiestand.Betaald && stand != Licentiestand.Demo && !altijdTonen)
    {
      // For the free, invalid, no-free-seats and expired-trial states, store builds and Pro users
      // never see the window unless showing is forced.
      if (Distributie.Store || Functies.Pro)
      {
        return true;
      }
      LicentieOpslag opslag = Licentie.Gegevens();
      // Weekly limit: if the window was shown 6 days ago it is skipped; if 8 days ago, the
      // timestamp is renewed and saved, then the window opens.
      if (opslag.LicentieSchermGetoond is DateTime getoond
          && (DateTime.UtcNow - getoond).TotalDays < 7)
      {
        return true;
      }
      opslag.LicentieSchermGetoond = DateTime.UtcNow;
      opslag.Bewaar();
    }

    // The dialog is modal, and the awaited ShowDialog task completes when the window closes.
    LicentieVenster venster = new LicentieVenster();
    await venster.ShowDialog(ouder);
    // The block is checked again after closing, so a blocked version returns false even though the
    // window was shown.
    if (Licentie.VersieGeblokkeerd(out _))
    {
      return false;
    }
    return venster.Doorgaan;
  }
}
