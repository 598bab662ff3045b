using System.Text;

namespace Evriza.Drop;

/// <summary>Een e-mailbericht: ontvangers, onderwerp en tekst.</summary>
public sealed class Bericht
{
    public List<string> Aan = new();
    public List<string> Cc = new();
    public List<string> Bcc = new();
    public string Onderwerp = "";
    public string? Inhoud = "";
}

/// <summary>
/// Het e-mailsjabloon van een briefpapierset, als tekstbestand in Sjablonen/.
/// Regels die met // beginnen vallen weg, een regel SUBJECT: geeft het onderwerp,
/// :ATTACHMENT: wordt de naam van de bijlage, en #AANHEF# laat de aanroeper staan.
/// </summary>
public static class Sjabloon
{
    public static string Map => Path.Combine(Instellingen.Map, "Sjablonen");

    // Eén bestand per set; tekens die niet in een bestandsnaam mogen, worden een streepje.
    private static string Pad(string setNaam)
    {
        var naam = new StringBuilder();
        foreach (char c in setNaam ?? "")
            naam.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == ':' ? '_' : c);
        return Path.Combine(Map, naam + ".txt");
    }

    /// <summary>Het sjabloon van de set; leeg als er geen is.</summary>
    public static string Lees(string setNaam)
    {
        try
        {
            string pad = Pad(setNaam);
            return File.Exists(pad) ? File.ReadAllText(pad) : "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>Bewaart het sjabloon; een leeg sjabloon haalt het bestand weg.</summary>
    public static void Bewaar(string setNaam, string tekst)
    {
        string pad = Pad(setNaam);
        if (string.IsNullOrEmpty(tekst)) { if (File.Exists(pad)) File.Delete(pad); return; }
        Directory.CreateDirectory(Map);
        File.WriteAllText(pad, tekst);
    }

    /// <summary>
    /// Het bericht bij deze bestanden. Zonder sjabloon alleen het onderwerp <paramref name="naam"/>;
    /// een SUBJECT:-regel in het sjabloon gaat daarboven.
    /// </summary>
    public static Bericht Maak(string sjabloon, List<string> bestanden, string setNaam, string naam)
    {
        var bericht = new Bericht { Onderwerp = naam ?? "" };
        if (string.IsNullOrEmpty(sjabloon)) return bericht;

        string bijlage = string.Join(", ", (bestanden ?? new List<string>()).Select(Path.GetFileName));
        if (bijlage.Length == 0) bijlage = naam ?? "";
        var inhoud = new List<string>();
        foreach (string ruw in sjabloon.Replace("\r\n", "\n").Split('\n'))
        {
            if (ruw.TrimStart().StartsWith("//", StringComparison.Ordinal)) continue;
            string regel = ruw.Replace(":ATTACHMENT:", bijlage);
            if (ruw.StartsWith("SUBJECT:", StringComparison.OrdinalIgnoreCase))
            {
                bericht.Onderwerp = regel.Substring("SUBJECT:".Length).Trim();
                continue;
            }
            inhoud.Add(regel);
        }
        // Lege regels aan het begin en eind tellen niet.
        bericht.Inhoud = string.Join("\n", inhoud).Trim('\n');
        return bericht;
    }
}
