using System.Runtime.CompilerServices;
using Xunit;

// De tests delen omgevingsvariabelen (EVRIZA_DROP_MAP, ...) en statische staat: één voor één.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evriza.Tests;

static class Opzet
{
    // Geen test praat met een server buiten deze machine: de licentie- en statistiekserver wijzen
    // standaard naar een gesloten poort op 127.0.0.1; een test die een stand-in start, zet zijn eigen adres.
    [ModuleInitializer]
    internal static void Start()
    {
        foreach (var naam in new[] { "EVRIZA_DROP_LICENTIESERVER", "EVRIZA_DROP_TELEMETRIE", "EVRIZA_TSA" })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(naam)))
                Environment.SetEnvironmentVariable(naam, "http://127.0.0.1:9");
    }
}
