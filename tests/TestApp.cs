using Avalonia;
using Avalonia.Headless;
using Evriza.Drop;

// Vensters draaien in de tests zonder scherm, met de toepassing van het programma (Fluent-thema).
[assembly: AvaloniaTestApplication(typeof(Evriza.Tests.TestApp))]

namespace Evriza.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<Toepassing>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
