using Evriza.Drop;

namespace Evriza.Tests;

/// <summary>Wat meerdere tests delen: het programma starten en de stand-ins in stubs/ vinden.</summary>
static class Hulp
{
    // Program.Main zoals het programma gestart wordt.
    public static int Start(params string[] args)
        => (int)typeof(HoofdVenster).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;

    // Een pad onder stubs/ van de werkmap, bv. "bin" of "tsa/tsa.py".
    public static string Stubs(string pad)
    {
        var map = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(map.FullName, "stubs"))) map = map.Parent;
        return Path.Combine(map.FullName, "stubs", pad);
    }
}
