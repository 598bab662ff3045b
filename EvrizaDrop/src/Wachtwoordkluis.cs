namespace Evriza.Drop;

/// <summary>
/// Wachtwoorden in de sleutelhanger van macOS, via het programma security. Alles staat onder één dienst;
/// de naam (een set, "sendready:" + adres, "__licentiesleutel") is het account.
/// </summary>
public static class Wachtwoordkluis
{
    private const string Dienst = "com.evriza.drop";

    /// <summary>Het wachtwoord onder deze naam, of "" als er geen is.</summary>
    public static string Lees(string naam)
        => Uitvoer.Voer("security", new[] { "find-generic-password", "-s", Dienst, "-a", naam, "-w" }, out string uit, out _) == 0
            ? uit.TrimEnd('\n')
            : "";

    // -U werkt een bestaand wachtwoord bij in plaats van een fout te geven.
    public static void Bewaar(string naam, string wachtwoord)
        => Uitvoer.Voer("security", new[] { "add-generic-password", "-U", "-s", Dienst, "-a", naam, "-w", wachtwoord }, out _, out _);

    public static void Verwijder(string naam)
        => Uitvoer.Voer("security", new[] { "delete-generic-password", "-s", Dienst, "-a", naam }, out _, out _);
}
