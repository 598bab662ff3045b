namespace Evriza.Drop;

/// <summary>
/// Het verkoopkanaal en de appsandbox. Eén en dezelfde bouw draait binnen en buiten de
/// sandbox, dus beide worden bij het draaien bepaald, niet bij het bouwen.
/// </summary>
public static class Distributie
{
    private static readonly Lazy<Kanaal> _kanaal = new(Bepaal);

    /// <summary>De naam van het kanaal voor logboek, telemetrie en supportpakket.</summary>
    public static string Naam => _kanaal.Value.ToString();

    /// <summary>De App Store-uitgave: abonnement via StoreKit, geen sleutel, geen demo.</summary>
    public static bool Store => _kanaal.Value != Kanaal.DeveloperId;

    /// <summary>macOS geeft een app in de sandbox de naam van zijn container mee.</summary>
    public static bool Sandbox => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID"));

    /// <summary>Contents/Info.plist van de bundel; null buiten een .app.</summary>
    public static string? InfoPlist
    {
        get
        {
            // Het programma staat in Contents/MacOS, de plist een map hoger.
            string pad = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
            return File.Exists(pad) ? pad : null;
        }
    }

    // Alleen een app uit de App Store heeft een bonnetje in de bundel; een bonnetje uit
    // Apples testomgeving maakt er de proefuitgave van.
    private static Kanaal Bepaal()
    {
        try
        {
            if (!File.Exists(StoreBon.Pad)) return Kanaal.DeveloperId;
            var bon = StoreBon.Controleer();
            return bon.Omgeving.Contains("Sandbox", StringComparison.OrdinalIgnoreCase) ? Kanaal.StoreProef : Kanaal.Store;
        }
        catch (Exception) { return Kanaal.DeveloperId; }
    }
}
