/*
 * Checks code that talks to outside services: a subscription check run as a separate process, a
 * subscription flag read through a native library, a license server and a statistics server. The
 * two servers are python3 scripts started on a free local port. Omgeving sets environment
 * variables, including a fresh EVRIZA_DROP_MAP folder, for the life of a test and puts back the
 * old values. StandIn starts a script and kills it on Dispose. Tests that change static state,
 * such as the channel, the license or the telemetry counters, reset it in finally blocks.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Evriza.Drop;
using Xunit;

namespace Evriza.Tests;

/// <summary>De diensten buiten de Mac (App Store, licentieserver, statistiekserver), hier tegen de stand-ins uit stubs/.</summary>
public class DienstTests
{
    /// <summary>
    /// Called with 1, it makes the next StoreAbonnement.Ververs report an active subscription, as
    /// the test asserts; 0 undoes that.
    /// </summary>
    [DllImport("libEvrizaStoreKit")]
    private static extern void fbsk_toets_zet_actief(int ja);


    /// <summary>Een python-stand-in op een vrije poort van 127.0.0.1; Dispose stopt hem.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly Process _proces;
        public readonly string Adres;

        public StandIn(string script, params string[] args)
        {
            var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Hulp.Stubs(script));
            // The port argument 0 lets the script pick a free port; the real port is read from its
            // first output line.
            info.ArgumentList.Add("0");
            foreach (var a in args) info.ArgumentList.Add(a);
            _proces = Process.Start(info)!;
            // "ready PORT" zodra hij luistert.
            Adres = "http://127.0.0.1:" + _proces.StandardOutput.ReadLine()!.Split(' ')[1];
        }

        /// <summary>
        /// WaitForExit after Kill makes sure the process has ended before its handle is released.
        /// </summary>
        public void Dispose() { _proces.Kill(); _proces.WaitForExit(); _proces.Dispose(); }
    }

    /// <summary>Zet omgevingsvariabelen (en een eigen EVRIZA_DROP_MAP) en zet ze bij Dispose terug.</summary>
    private sealed class Omgeving : IDisposable
    {
        private readonly Dictionary<string, string> _oud = new();
        public readonly string Map = Directory.CreateTempSubdirectory("dienst-").FullName;

        public Omgeving(params (string Naam, string Waarde)[] zet)
        {
            foreach (var (naam, waarde) in zet.Append(("EVRIZA_DROP_MAP", Map)))
            {
                // A variable that was unset is stored as null, and writing null back in Dispose
                // removes it again.
                _oud[naam] = Environment.GetEnvironmentVariable(naam);
                Environment.SetEnvironmentVariable(naam, waarde);
            }
        }

        public void Dispose()
        {
            foreach (var (naam, waarde) in _oud) Environment.SetEnvironmentVariable(naam, waarde);
            Directory.Delete(Map, true);
        }
    }

    [Fact]
    public void AbonnementToets_StandIn_NietActiefMetAanbod()
    {
        using var omgeving = new Omgeving(("EVRIZA_DROP_TAAL", "en"));
        // The child process inherits the variables Omgeving has set, including the English
        // language and the private folder.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EvrizaDrop.dll"));
        info.ArgumentList.Add("--abonnement-toets");
        using var proces = Process.Start(info)!;
        var uit = proces.StandardOutput.ReadToEnd();
        proces.WaitForExit();
        Assert.Equal(0, proces.ExitCode);
        Assert.Contains("actief=False", uit);
        Assert.Contains("aanbod: Evriza Drag & Drop Pro (yearly) | € 29,99 per year | intro: The first 7 days free", uit);
    }

    [Fact]
    public void Abonnement_AlsDeWinkelHetActiefZegt_IsHetStorekanaalPro()
    {
        using var omgeving = new Omgeving();
        // Het kanaal volgt uit het App Store-bonnetje in de bundel, dat hier niet is: de test zet
        // de al bepaalde waarde zelf op Store en daarna terug.
        var kanaal = typeof(Distributie).GetField("_kanaal", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var waarde = kanaal.GetType().GetField("_value", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Reading Distributie.Naam first makes the channel get determined now, so a later first
        // read cannot replace the Store value written next.
        _ = Distributie.Naam;
        var oud = waarde.GetValue(kanaal);
        waarde.SetValue(kanaal, Kanaal.Store);
        try
        {
            // Without the native hook the subscription is inactive, so Pro stays off even on the
            // Store channel.
            StoreAbonnement.Ververs();
            Assert.False(StoreAbonnement.Actief);
            Assert.False(Functies.Pro);
            fbsk_toets_zet_actief(1);
            StoreAbonnement.Ververs();
            Assert.True(StoreAbonnement.Actief);
            Assert.True(Functies.Pro);
            Assert.Equal("abonnement", Functies.Soort);
        }
        finally
        {
            // The hook is cleared and Ververs runs again before the old channel is restored, so no
            // active Pro state is left behind for other tests.
            fbsk_toets_zet_actief(0);
            StoreAbonnement.Ververs();
            waarde.SetValue(kanaal, oud);
        }
    }

    [Fact]
    public void Licentieserver_WeigertSleutel_EnMeldtNieuweVersie()
    {
        // The license server script is told that 0.2.0 is the newest version.
        using var server = new StandIn("licentie/licentieserver.py", "--nieuwste", "0.2.0");
        using var omgeving = new Omgeving(("EVRIZA_DROP_LICENTIESERVER", server.Adres));
        // Vergeet clears any stored license before and after the test, so Pro starts and ends off.
        Licentie.Vergeet();
        try
        {
            Assert.False(Licentie.VoerSleutelIn("fbr 12345 abcde 67890", out var boodschap));
            Assert.Equal(Taal.T("This license key is not valid."), boodschap);
            Assert.False(Functies.Pro);
            Assert.Equal("gratis", Functies.Soort);
            // De versiecheck blokkeert niets en kent de nieuwere versie.
            Licentie.DagelijkseRonde();
            Assert.False(Licentie.VersieGeblokkeerd(out _));
            Assert.Equal("0.2.0", Licentie.Gegevens().NieuwsteVersie);
        }
        finally { Licentie.Vergeet(); }
    }

    [Fact]
    public async Task Telemetrie_StuurtEensPerDag_EnNooitAlsHijUitStaat()
    {
        // A unique file per run, where the statistics script writes what it receives.
        var ontvangen = Path.Combine(Path.GetTempPath(), "statistiek-" + Guid.NewGuid().ToString("N") + ".jsonl");
        using var server = new StandIn("statistiek/statistiekserver.py", ontvangen);
        using var omgeving = new Omgeving(("EVRIZA_DROP_TELEMETRIE", server.Adres));
        Telemetrie.Wis();
        try
        {
            var inst = Instellingen.Lees();
            inst.Telemetrie = false;
            Telemetrie.Tel("launches");
            await Telemetrie.Stuur(inst, forceer: true);
            // With telemetry off, even a forced send must not reach the server, so the file is
            // never created.
            Assert.False(File.Exists(ontvangen));

            inst.Telemetrie = true;
            await Telemetrie.Stuur(inst);
            await Telemetrie.Stuur(inst);
            // Two sends but a single received line: the second call in the same day sends nothing.
            var velden = JsonDocument.Parse(Assert.Single(File.ReadAllLines(ontvangen))).RootElement.GetProperty("velden");
            Assert.Equal("DragDropMac=1_", velden.GetProperty("apps").GetString());
            Assert.Equal(Licentie.Versie, velden.GetProperty("versie").GetString());
            Assert.Equal(Distributie.Naam, velden.GetProperty("kanaal").GetString());
            Assert.False(string.IsNullOrEmpty(velden.GetProperty("install").GetString()));
        }
        finally
        {
            Telemetrie.Wis();
            File.Delete(ontvangen);
        }
    }
}
