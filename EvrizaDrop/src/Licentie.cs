namespace Evriza.Drop;

/// <summary>
/// Licenties: mag je de app gebruiken zonder demo?
///
/// De controle loopt via de licentieserver. Mist de verbinding, dan telt nog eventuele coulance.
/// Zonder geldige sleutel geldt de demo.
/// </summary>
public static class Licentie
{
    public static string Versie = "0.1.0";
    private static DateTime _laatsteAanroep = DateTime.MinValue;

    private static LicentieOpslag _opslag;
    private static LicentieOpslag Opslag => _opslag ??= LicentieOpslag.Lees();

    /// <summary>Meteen opnieuw uitrekenen, bv. na invoeren of verwijderen van de sleutel.</summary>
    public static void Vergeet() { _opslag = null; _stand = null; _demo = null; _laatsteAanroep = DateTime.MinValue; }

    public static string SoortTekst(string s) => (s ?? "")
        .Trim().ToLowerInvariant() switch
        {
            "onetime" or "one-time" or "lifetime" => Taal.T("one-time license"),
            "subscription" or "yearly" or "annual" => Taal.T("subscription"),
            "trial" => Taal.T("trial"),
            _ => s ?? ""
        };

    private static Licentiestand? _stand;

    /// <summary>
    /// Mag er ondertekend worden? Met een betaalde licentie alleen als de sendready-functie
    /// erin zit; in de demo alleen als de demo-sleutel feature 8 heeft.
    /// Een omgevingsvariabele kan dit voor ontwikkeling vastzetten.
    /// </summary>
    public static bool MagOndertekenen()
    {
        var ontwikkeling = System.Environment.GetEnvironmentVariable("EVRIZA_FEATURE8");
        if (!string.IsNullOrEmpty(ontwikkeling)) return ontwikkeling.Trim() == "1";

        // In de winkelversie wordt niet ondertekend.
        if (Distributie.Store) return false;

        var stand = Stand();
        if (stand == Licentiestand.Betaald) return HeeftFeature("sendready");
        // Demo: alleen als de demo-sleutel feature 8 heeft.
        return stand == Licentiestand.Demo && (_demo?.Feature == 8);
    }

    public static bool HeeftFeature(string code)
    {
        var lijst = (Opslag.Features ?? "").Split(',');
        foreach (var f in lijst)
            if (f.Trim().Equals(code, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Wanneer de licentie of de demo afloopt (wat nu geldt).</summary>
    public static DateTime? Einddatum()
    {
        var stand = Stand();
        if (stand == Licentiestand.Betaald) return Opslag.VerlooptOp;
        if (Distributie.Store) return null;
        return Demo.Einde(_demo, Opslag);
    }

    /// <summary>Hoeveel hele dagen die einddatum nog weg is. 0 = vandaag afgelopen.</summary>
    public static int DagenOver() => Demo.DagenOver(Einddatum());

    /// <summary>Alle gegevens in een keer.</summary>
    public static LicentieOpslag Gegevens() => Opslag;

    /// <summary>De huidige stand, hooguit twee uur bewaard. Bij twijfel over de verbinding telt het eerdere antwoord nog mee (coulance).</summary>
    public static Licentiestand Stand()
    {
        // Winkelversie: geen sleutel, geen demo, geen verbinding. Wat je koopt is vaste software, geen dienst.
        if (Distributie.Store && string.IsNullOrEmpty(LicentieOpslag.Sleutel())) return Licentiestand.Gratis;

        if (_stand != null && (DateTime.UtcNow - _laatsteAanroep).TotalMinutes < 120) return _stand.Value;
        _stand = Bepaal();
        _laatsteAanroep = DateTime.UtcNow;
        return _stand.Value;
    }

    /// <summary>Zonder server: wat we al wisten, in het opstarten zelf.</summary>
    public static Licentiestand StandLokaal()
    {
        // Winkelversie begint gratis, zonder server en zonder demo.
        if (Distributie.Store && string.IsNullOrEmpty(LicentieOpslag.Sleutel())) return Licentiestand.Gratis;
        if (_stand != null) return _stand.Value;
        if (Opslag.Actief && Coulance()) return Licentiestand.Betaald;
        return DemoStand();
    }

    private static Licentiestand Bepaal()
    {
        var sleutel = LicentieOpslag.Sleutel();

        if (!string.IsNullOrEmpty(sleutel))
        {
            var antwoord = CloudLicentie.Controleer(sleutel, Opslag, Versie);
            if (antwoord == Serverantwoord.Ja) return Licentiestand.Betaald;
            if (antwoord == Serverantwoord.Nee)
            {
                Opslag.Actief = false;
                Opslag.Bewaar();
                return Licentiestand.Ongeldig;
            }
            if (Opslag.Actief && Coulance()) return Licentiestand.Betaald;
        }

        return DemoStand();
    }

    /// <summary>
    /// Bij twijfel over de verbinding: mee blijven tellen tot 30 dagen na het verval,
    /// of zonder vervaldatum tot een jaar na de laatste controle.
    /// </summary>
    private static bool Coulance() => CoulanceGeldig(Opslag.VerlooptOp, Opslag.LaatsteControle, DateTime.Now);

    /// <summary>De regel zelf, los van dit scherm uit te rekenen (voor controle in een test).</summary>
    public static bool CoulanceGeldig(DateTime? verlooptOp, DateTime? laatsteControle, DateTime nu)
    {
        if (verlooptOp is { } v) return nu <= v.AddDays(30);
        // Zonder vervaldatum: tot een jaar na de laatste controle.
        if (laatsteControle is not { } lc) return false;
        return (nu.ToUniversalTime() - lc).TotalDays <= 365;
    }

    // --- Demo ---

    /// <summary>De demo-sleutel waarmee de huidige demostand is uitgerekend (ingebouwde demo of een proefcode).</summary>
    private static DemoToken _demo;

    private static Licentiestand DemoStand()
    {
        // Winkelversie heeft geen proefperiode: je koopt de software en houdt hem, geen dienst waar je op wacht.
        if (Distributie.Store) return Licentiestand.Gratis;

        _demo = Demo.Lees("FBRDEMO-024916000E508A49C3368D94EF");
        if (!Demo.MagStarten(_demo, Opslag, out _)) return Licentiestand.DemoVerlopen;

        var einde = Demo.Einde(_demo, Opslag);
        if (einde is not { } end || end <= Demo.Nu())
        {
            if (!Demo.Nagebootst()) Demo.ZetOpgebruikt(_demo, Opslag);
            return Licentiestand.DemoVerlopen;
        }
        return Licentiestand.Demo;
    }

    /// <summary>
    /// De sleutel in het venster, of een demo-/proefcode die je hebt gekregen.
    /// </summary>
    public static bool VoerSleutelIn(string tekst, out string boodschap)
    {
        var sleutel = CloudLicentie.Normaliseer(tekst);
        if (sleutel.Length == 0) return ProbeerDemoCode(tekst, out boodschap);

        var antwoord = CloudLicentie.MeldAan(sleutel, out var uitleg);
        Logboek.Info("licentie.invoeren", "antwoord", antwoord);

        if (antwoord == Serverantwoord.GeenSeatsVrij)
        {
            boodschap = Taal.T("This license has no free seats left. Release another computer or contact us.");
            return false;
        }
        if (antwoord == Serverantwoord.Nee)
        {
            boodschap = Taal.T("This license key is not valid.");
            return false;
        }
        if (antwoord == Serverantwoord.WeetNiet)
        {
            boodschap = Taal.T("The license server can't be reached right now. Please try again later.");
            return false;
        }

        LicentieOpslag.BewaarSleutel(sleutel);
        Vergeet();
        if (Stand() == Licentiestand.Betaald)
        {
            boodschap = Taal.T("License found and activated.");
            return true;
        }
        boodschap = Taal.T("The key has been registered, but the check didn't succeed yet. Try again in a moment.");
        return false;
    }

    /// <summary>
    /// Een demo- of proefcode proberen in plaats van een licentiesleutel.
    /// </summary>
    private static bool ProbeerDemoCode(string tekst, out string boodschap)
    {
        var d = Demo.Lees(tekst);
        if (!d.Geldig) { boodschap = Taal.T("Invalid code."); return false; }

        if (!Demo.MagStarten(d, Opslag, out var via))
        {
            boodschap = via == "opgebruikt"
                ? Taal.T("This trial code has already been used. Enter a different code.")
                : Taal.T("This trial code is no longer valid.");
            return false;
        }

        var einde = Demo.Einde(d, Opslag);
        if (einde is not { } e || e <= Demo.Nu())
        {
            boodschap = Taal.T("This trial code has expired.");
            return false;
        }

        _demo = d;
        _stand = Licentiestand.Demo;
        _laatsteAanroep = DateTime.UtcNow;
        var dagen = Demo.DagenOver(einde);
        boodschap = dagen == 1 ? Taal.T("Trial started: 1 day left.") : Taal.F("Trial started: {0} days left.", dagen);
        return true;
    }

    /// <summary>Vrijgeven voor andere computers en de licentie van deze pc halen.</summary>
    public static void MeldAf()
    {
        var sleutel = LicentieOpslag.Sleutel();
        if (string.IsNullOrEmpty(sleutel)) return;

        CloudLicentie.MeldAf(sleutel, Opslag);

        Opslag.Token = "";
        Opslag.TokenHandtekening = "";
        Opslag.Actief = false;
        Opslag.Features = "";
        Opslag.VerlooptOp = null;
        Opslag.LaatsteControle = null;
        Opslag.Soort = "";
        Opslag.Product = "";
        Opslag.Eigenaar = "";
        Opslag.Portal = "";
        Opslag.SeatLimiet = 0;
        Opslag.SeatsGebruikt = 0;
        Opslag.Bewaar();
        LicentieOpslag.BewaarSleutel("");
        Vergeet();
    }

    // --- Versiecheck (naast een lopende sessie, in de achtergrond) ---

    /// <summary>
    /// De proeven van deze pc bij de server nagaan; wat ingetrokken is, wordt bewaard.
    /// </summary>
    private static void ControleerIngetrokkenProeven()
    {
        // Ook de proeven die op deze pc al gestart zijn.
        var ids = Proefanker.Ids();
        foreach (var id in Opslag.DemoEersteGebruik.Keys) if (!ids.Contains(id)) ids.Add(id);
        if (ids.Count == 0) return;

        var ingetrokken = CloudLicentie.DemoIngetrokken(ids, Proefanker.HardwareHash(), DagenOver());
        if (ingetrokken == null) return;  // geen verbinding, later opnieuw

        Opslag.DemoUit.Clear();
        Opslag.DemoUit.AddRange(ingetrokken);
        Opslag.Bewaar();
        Vergeet();
    }

    /// <summary>
    /// In de achtergrond de versiestand ophalen en ingetrokken proeven nagaan.
    /// Mislukt er iets, dan merkt de gebruiker daar niets van.
    /// Hooguit eens per 20 uur.
    /// </summary>
    public static void DagelijkseRonde()
    {
        // In de winkelversie loopt de versie via de winkel zelf.
        if (Distributie.Store) return;

        try
        {
            // Een recent antwoord voor deze versie blijft geldig: niet elke keer de server vragen.
            if (Opslag.VersieGekeken != null && VersieAntwoordGeldig
                && (DateTime.UtcNow - Opslag.VersieGekeken.Value).TotalHours < 20) return;

            var stand = CloudLicentie.VersieStand(Versie, out var boodschap, out var nieuwsteVersie);
            if (stand.Length > 0)
            {
                Opslag.VersieStand = stand;
                Opslag.VersieBericht = boodschap;
                Opslag.NieuwsteVersie = nieuwsteVersie;
                Opslag.VersieGekeken = DateTime.UtcNow;
                Opslag.VersieVoor = Versie;
                Opslag.Bewaar();
            }

            ControleerIngetrokkenProeven();
        }
        // Achtergrond: een verbindings- of serverfout hoort de gebruiker niet te zien.
        catch (Exception) { /* doorgaan */ }
    }

    /// <summary>Of de server deze versie geblokkeerd heeft, met zijn bericht.</summary>
    public static bool VersieGeblokkeerd(out string boodschap)
    {
        boodschap = "";
        // Winkelversie past zichzelf niet aan; geen blokkeer-meldingen.
        if (Distributie.Store) return false;
        boodschap = Opslag.VersieBericht ?? "";
        return VersieAntwoordGeldig && (Opslag.VersieStand ?? "") == "blokkeer";
    }

    /// <summary>Of het laatste antwoord van de server bij deze versie hoort (na een update niet meer).</summary>
    public static bool VersieAntwoordGeldig => (Opslag.VersieVoor ?? "") == Versie;
}
