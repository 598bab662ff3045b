/*
 * Checks the embedded translation table against Taal in four ways. A forced language must give its
 * row through T and a filled-in format through F. Every literal the source passes to T or F must
 * have an English row, and every translation must keep the English placeholders. Taal loads its
 * table once per process, so LaadOpnieuw clears its private static cache through reflection around
 * each language switch.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evriza.Drop;
using Xunit;

namespace Evriza.Tests;

/// <summary>De vertaaltabel teksten.json, zoals Taal haar uit de ingebouwde resource leest.</summary>
public class TaalTests
{
    [Fact]
    public void MetNederlandsGeeftTDeNederlandseRijEnVultFHaarPlekIn()
    {
        // Saved here and restored in finally so the forced language does not leak into other
        // tests.
        string oud = Taal.Forceer;
        try
        {
            var rij = Rijen().Single(r => r["en"] == "{0} of {1} done. Feel free to drag more.");
            LaadOpnieuw("nl");
            Assert.Equal(Rijen().Single(r => r["en"] == "Save")["nl"], Taal.T("Save"));
            string klaar = Taal.F("{0} of {1} done. Feel free to drag more.", 2, 3);
            Assert.Equal(string.Format(rij["nl"], 2, 3), klaar);
            Assert.DoesNotContain("{", klaar);
            // A text without a row comes back unchanged.
            Assert.Equal("Geen vertaling", Taal.T("Geen vertaling"));
        }
        finally { LaadOpnieuw(oud); }
    }

    [Fact]
    public void ElkeTekstUitDeBronHeeftEenRijEnElkeVertalingHoudtZijnPlekken()
    {
        var rijen = Rijen();
        var engels = rijen.Select(r => r["en"]).ToHashSet();
        var ontbreekt = BronTeksten().Where(t => !engels.Contains(t)).ToList();
        Assert.Empty(ontbreekt);
        // Each {n} in the English, such as {0} and {1}, must also appear in the Dutch, German,
        // French and Spanish text.
        foreach (var rij in rijen)
            foreach (Match plek in Regex.Matches(rij["en"], @"\{\d+\}"))
                foreach (var taal in new[] { "nl", "de", "fr", "es" })
                    Assert.True(rij[taal].Contains(plek.Value), $"{taal}: {rij["en"]}");
    }

    // Zoals bij een nieuwe start: de tabel wordt één keer per proces geladen, voor de taal van dat moment.
    static void LaadOpnieuw(string taal)
    {
        Taal.Forceer = taal;
        typeof(Taal).GetField("_geladen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        typeof(Taal).GetField("_tabel", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    static List<Dictionary<string, string>> Rijen()
    {
        using var s = typeof(Taal).Assembly.GetManifestResourceStream("teksten.json");
        return JsonSerializer.Deserialize<List<Dictionary<string, string>>>(s);
    }

    // Elke letterlijke tekst die de bron aan Taal.T of Taal.F geeft, ook als aaneengeregen "…" + "…".
    static IEnumerable<string> BronTeksten()
    {
        var map = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(map.FullName, "EvrizaDrop", "src"))) map = map.Parent;
        var letterlijk = @"""(?:[^""\\]|\\.)*""";
        // Captures one or more plain string literals joined with +, optionally after a "Call() ?"
        // condition, plus a second literal after ":". For Taal.T(x.Y() ? "a" + "b" : "c") it
        // yields "ab" and "c". Verbatim and interpolated strings are not matched.
        var aanroep = new Regex(@"Taal\.[TF]\(\s*(?:[\w.]+\(\)\s*\?\s*)?(" + letterlijk + @"(?:\s*\+\s*" + letterlijk + @")*)(?:\s*:\s*(" + letterlijk + "))?");
        // Only files directly in src are scanned, not subfolders.
        foreach (var bestand in Directory.GetFiles(Path.Combine(map.FullName, "EvrizaDrop", "src"), "*.cs"))
            foreach (Match m in aanroep.Matches(File.ReadAllText(bestand)))
                for (int g = 1; g <= 2; g++)
                    if (m.Groups[g].Success)
                        yield return string.Concat(Regex.Matches(m.Groups[g].Value, letterlijk).Select(d => Regex.Unescape(d.Value[1..^1])));
    }
}
