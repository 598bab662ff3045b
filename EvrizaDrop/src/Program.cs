/*
 * Starts the program in one of two ways. A command-line switch in the first argument runs a single
 * task without a window and returns its exit code: store and subscription checks, batch
 * processing, a support package, print tests, letterhead import or test documents. Without a known
 * switch, the Avalonia desktop app starts. The crash hook and the language choice are set up
 * before either path. Reset wipes the settings folder back to factory state and clears vault
 * passwords first; Herstart launches a new instance and exits.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace Evriza.Drop
{
    // Ingang van het programma: opdrachtregeltoetsen of het venster.
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Runs before anything else in Main, including every command-line path.
            Crashlog.Haak();

            // De taalkeuze moet vóór het eerste venster bekend zijn. De
            // omgevingsvariabele wint van Instellingen.
            string taalKeuze = System.Environment.GetEnvironmentVariable("EVRIZA_DROP_TAAL");
            // If reading the settings fails, the choice stays null and Taal.Forceer is left
            // untouched.
            if (string.IsNullOrEmpty(taalKeuze))
            {
                try { taalKeuze = Instellingen.Lees().Taalkeuze; }
                catch (System.Exception) { taalKeuze = null; }
            }
            if (!string.IsNullOrEmpty(taalKeuze)) Taal.Forceer = taalKeuze;

            // De taalkeuze van de app gaat ook naar de taalinstelling van macOS,
            // behalve als de taal via de omgevingsvariabele is geforceerd.
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("EVRIZA_DROP_TAAL")))
                Taal.ZetMacTaal(taalKeuze ?? "");

            // Every switch is matched on args[0], so at most one runs, and its result becomes the
            // process exit code.
            if (args.Length > 0 && args[0] == "--bon-toets")
            {
                // A missing second or third argument is passed as an empty string or as null.
                return StoreBon.Toets(args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : null);
            }

            // Times each store call separately. The exit code is 1 only when fetching the offer
            // reports an error.
            if (args.Length > 0 && args[0] == "--abonnement-toets")
            {
                System.Console.WriteLine("kanaal: " + Distributie.Naam);
                var klok = System.Diagnostics.Stopwatch.StartNew();
                StoreAbonnement.Ververs();
                System.Console.WriteLine("stand: actief=" + StoreAbonnement.Actief + " tot=" + StoreAbonnement.Tot
                    + " proef=" + StoreAbonnement.InProef + " (" + klok.ElapsedMilliseconds + " ms)");
                klok.Restart();
                StoreAbonnement.Aanbod nu = StoreAbonnement.HaalAanbod();
                System.Console.WriteLine(nu.Fout.Length > 0
                    ? "aanbod: FOUT " + nu.Fout + " (" + klok.ElapsedMilliseconds + " ms)"
                    : "aanbod: " + nu.Naam + " | " + nu.Prijs + " per " + nu.Periode + " | intro: " + nu.Intro
                        + " (" + klok.ElapsedMilliseconds + " ms)");
                return nu.Fout.Length > 0 ? 1 : 0;
            }

            // Zet de taal van de app bij macOS; "auto" zet hem terug op automatisch.
            if (args.Length >= 2 && args[0] == "--taal-zet")
            {
                // For example, '--taal-zet auto' passes an empty code, which is reported as
                // automatic, while '--taal-zet de' passes 'de' unchanged.
                string code = args[1] == "auto" ? "" : args[1];
                Taal.ZetMacTaal(code);
                System.Console.WriteLine("taal van de app bij macOS: " + (code.Length == 0 ? "automatisch" : code));
                return 0;
            }
            if (args.Length >= 1 && args[0] == "--gratis-toets")
            {
                return GratisToets.Draai();
            }
            // The loop can end with no files, for instance with only '--pro'. Nothing is then
            // processed, and the exit code is 0 as long as a set exists.
            if (args.Length > 1 && args[0] == "--verwerk")
            {
                string naar = null;
                var bestanden = new System.Collections.Generic.List<string>();
                for (int i = 1; i < args.Length; i++)
                {
                    // '--naar' consumes the next argument as the output folder; a trailing
                    // '--naar' without a value is taken as a file. With both '--pro' and
                    // '--gratis', the last one wins.
                    if (args[i] == "--naar" && i + 1 < args.Length) { naar = args[++i]; continue; }
                    if (args[i] == "--pro") { Functies.Geforceerd = true; continue; }
                    if (args[i] == "--gratis") { Functies.Geforceerd = false; continue; }
                    bestanden.Add(args[i]);
                }
                // Instellingen.GekozenSet is een naam (of leeg), nooit een
                // index; de eerste set is de standaardkeuze.
                Instellingen inst = Instellingen.Lees();
                var sets = SetOpslag.Lees();
                var hsets = HandtekeningOpslag.Lees();
                // With no sets at all, set is null and the command stops with exit code 1.
                BriefpapierSet set = sets.Find(x => x.Naam == inst.GekozenSet)
                    ?? (sets.Count > 0 ? sets[0] : null);
                if (set == null) { System.Console.WriteLine("geen briefpapierset in " + Instellingen.Map); return 1; }
                // Opdrachtregel volgt de keuze van de eindgebruiker: het
                // gekozen handtekeningset.
                HandtekeningSet hset = hsets.Sets.Find(x => x.Naam == inst.GekozenHandtekeningSet);
                HandtekeningSet startHset;
                BriefpapierSet startSet;
                HandtekeningOpslag startOpslag;
                // Files are processed with the values BereidVoor hands back, while the log line
                // below names the set as it was originally chosen.
                HoofdVenster.BereidVoor(set, hset, hsets, inst, out startSet, out startHset, out startOpslag);
                // De submap Naar/<naam> bestaat niet vanzelf; zonder dit
                // mislukten alle bestanden met DirectoryNotFoundException.
                if (naar != null) System.IO.Directory.CreateDirectory(naar);
                System.Console.WriteLine("set: " + set.Naam
                    + ", handtekeningset: " + (startHset == null ? "-" : startHset.Naam)
                    + ", regels en tags: " + (startOpslag == null ? "uit" : "aan")
                    + ", pro: " + Functies.Pro);
                // Each failed file adds to the count and makes the exit code 1, but the remaining
                // files are still processed.
                int fouten = 0;
                foreach (string bestand in bestanden)
                {
                    Uitkomst r = HoofdVenster.VerwerkEen(bestand, startSet, Bestemming.Map,
                        startHset, startOpslag, null, null, naar);
                    if (r.Gelukt) System.Console.WriteLine("klaar: " + r.Doel + " (" + r.Paginas + " pagina's, " + r.Bladen + " bladen, " + r.Handtekeningen + " handtekeningen, +" + r.OmslagPaginas + " omslag)");
                    else { fouten++; System.Console.WriteLine("MISLUKT: " + bestand + " - " + r.Fout + " (" + r.FoutSoort + ", " + r.FoutCode + ")"); }
                }
                return fouten == 0 ? 0 : 1;
            }
            if (args.Length > 1 && args[0] == "--supportpakket")
            {
                // args[1] is passed as the target, letterhead is always included, and an optional
                // third argument becomes the error code.
                string zip = Supportpakket.Maak(Instellingen.Lees(),
                    new Supportpakket.Keuzes { Foutcode = args.Length > 2 ? args[2] : "", MetBriefpapier = true },
                    args[1]);
                System.Console.WriteLine("klaar: " + zip);
                // The finished zip is opened read-only, to print every entry with its uncompressed
                // length.
                using (var a = System.IO.Compression.ZipFile.OpenRead(zip))
                    foreach (var item in a.Entries) System.Console.WriteLine("  " + item.FullName + "  " + item.Length);
                return 0;
            }
            if (args.Length > 0 && args[0] == "--print-toets")
            {
                System.Console.WriteLine("kanaal: " + Distributie.Naam);
                var printers = Uitvoer.Printers();
                System.Console.WriteLine("printers: " + (printers.Count == 0 ? "(geen)" : string.Join(", ", printers)));
                System.Console.WriteLine("standaard: " + Uitvoer.StandaardPrinter());
                // De toets print het meegeleverde demobestand.
                string demoPdf = System.IO.Path.Combine(System.AppContext.BaseDirectory, "SendReady-demo.pdf");
                UitvoerUitkomst uit = Uitvoer.Print(new List<string> { demoPdf }, args.Length > 1 ? args[1] : "");
                System.Console.WriteLine("print: " + (uit.Gelukt ? "gelukt" : "niet gelukt") + " - " + uit.Melding);
                return 0;
            }
            if (args.Length > 0 && args[0] == "--afdrukmenu")
            {
                string bundel = Afdrukmenu.Bundel;
                // A null bundle path ends the command with exit code 1. Otherwise an optional
                // argument replaces the default user folder.
                if (bundel == null) { System.Console.WriteLine("niet vanuit een .app gestart"); return 1; }
                var uit = Afdrukmenu.Maak(args.Length > 1 ? args[1] : Afdrukmenu.GebruikersMap, bundel);
                System.Console.WriteLine(uit.Item2);
                // Item1 carries success and Item2 the message.
                return uit.Item1 ? 0 : 1;
            }
            if (args.Length > 1 && args[0] == "--proefopstelling")
            {
                Instellingen inst = Instellingen.Lees();
                // An empty path from ZetKlaar means failure.
                string pad = Proefdocument.ZetKlaar(args[1], HandtekeningOpslag.Lees(), inst);
                System.Console.WriteLine(pad.Length > 0 ? "klaar: " + pad : "mislukt");
                return pad.Length > 0 ? 0 : 1;
            }
            if (args.Length > 1 && args[0] == "--briefpapier")
            {
                string proefPdf = args[1];
                // Input that isn't a PDF is converted first. A null result means conversion
                // failed, with the reason in fout.
                if (!Omzetten.IsPdf(proefPdf))
                {
                    proefPdf = Omzetten.NaarPdf(args[1], out string fout);
                    if (proefPdf == null) { System.Console.WriteLine("omzetten mislukt: " + fout); return 1; }
                }
                var sets = SetOpslag.Lees();
                // Een omslag alleen bij briefpapier van twee of meer pagina's.
                TalbeNia.PDFLibrary proefDoc = new TalbeNia.PDFLibrary();
                // The PDF is loaded only to count its pages. For example, 2 pages gives true for
                // the cover flag and 1 page gives false.
                proefDoc.LoadFromFile(proefPdf, "");
                int proefPaginas = proefDoc.PageCount();
                // An optional third argument is passed on. A null result carries the reason in
                // melding, and the sets are then left unsaved.
                BriefpapierSet nieuw = BriefpapierHulp.MaakSet(proefPdf, args.Length > 2 ? args[2] : "",
                    proefPaginas >= 2, sets, out string melding);
                if (nieuw == null) { System.Console.WriteLine(melding); return 1; }
                // The new set is appended and saved, then made the chosen set with letterhead
                // switched on in the settings.
                sets.Add(nieuw);
                SetOpslag.Bewaar(sets);
                Instellingen inst = Instellingen.Lees();
                inst.GekozenSet = nieuw.Naam;
                inst.BriefpapierAan = true;
                inst.Bewaar();
                foreach (Overlay o in nieuw.Overlays) System.Console.WriteLine("blad: " + o.Bestand + " (" + o.Optie + ")");
                System.Console.WriteLine("set: " + nieuw.Naam);
                return 0;
            }
            if (args.Length > 1 && args[0] == "--proefdocument")
            {
                // Creates a test document at the given path with a fixed signer name and fixed tag
                // texts. An empty result means failure.
                string pad = Proefdocument.Maak(args[1], "Sanne Verlinde",
                    Kennismaking.SetNaam, ">#>handtekening-8%", ">#>paraaf-7%", true);
                System.Console.WriteLine(pad.Length > 0 ? "klaar: " + pad : "mislukt");
                return pad.Length > 0 ? 0 : 1;
            }

            Instellingen.Lees();
            // Het abonnement start voor het eerste venster.
            StoreAbonnement.Start();
            // Met EVRIZA_DROP_GRATIS=1 draait de app als gratis versie.
            if (System.Environment.GetEnvironmentVariable("EVRIZA_DROP_GRATIS") == "1")
                Functies.Geforceerd = false;
            {
                // A missing assembly version is logged as '?'; otherwise it is logged as
                // major.minor.build, without the revision.
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                Logboek.Info("start", "versie", v == null ? "?" : (v.Major + "." + v.Minor + "." + v.Build),
                    "kanaal", Distributie.Naam,
                    "macos", System.Environment.OSVersion.VersionString,
                    "cpu", System.Runtime.InteropServices.Architecture.Arm64,
                    "soort", Functies.Soort, "uitgebreid", Logboek.Uitgebreid);

                try
                {
                    // The sandbox option follows Distributie.Sandbox. A startup exception is
                    // written to standard error and becomes exit code 1 instead of an unhandled
                    // crash.
                    return AppBuilder.Configure<Toepassing>()
                        .UsePlatformDetect()
                        .With(new AvaloniaNativePlatformOptions { AppSandboxEnabled = Distributie.Sandbox })
                        .LogToTrace()
                        .StartWithClassicDesktopLifetime(args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Evriza Drag & Drop kon niet starten: " + ex);
                    return 1;
                }
            }
        }
    }

    // Terugzetten naar de fabrieksstand: alle sets, het conf-bestand en de
    // werkmap worden weggegooid. De taalkeuze leeft in Instellingen en
    // verdwijnt samen met het bestand.
    public static class Reset
    {
        // Geeft de bestanden terug die niet weggingen (leeg = alles weg).
        public static System.Collections.Generic.List<string> Voer()
        {
            // Holds one message per failure. Each step catches its own errors, so one failure does
            // not stop the later steps.
            var niet = new System.Collections.Generic.List<string>();
            string map = Instellingen.Map;
            // De taalinstelling bij macOS gaat ook terug naar automatisch.
            Taal.ZetMacTaal("");
            // Eerst de wachtwoorden netjes uit de kluis, dan pas de bestanden:
            // wie het conf-bestand kwijt is, weet niet meer welke namen erbij
            // horen. Daarna de losse SendReady-adressen.
            try
            {
                // A failure while reading the sets adds one message and skips the remaining set
                // passwords, but the address passwords below are still tried.
                foreach (BriefpapierSet set in SetOpslag.Lees())
                    if (set.Wachtwoord) Wachtwoordkluis.Verwijder(set.Naam);
            }
            catch (System.Exception e) { niet.Add(Taal.F("set passwords: {0}", e.Message)); }
            try
            {
                // Uses the same 'sendready:' prefix as Adresprofiel.HaalWachtwoord, so each key
                // matches the one the password was read with.
                foreach (var ad in Adresopslag.Lees().Adressen)
                    if (ad.Wachtwoord) Wachtwoordkluis.Verwijder("sendready:" + ad.Adres);
            }
            catch (System.Exception e) { niet.Add(Taal.F("SendReady passwords: {0}", e.Message)); }
            Werkmap.Leeg();
            // De map zelf blijft, net als het foutlogboek, de licentie en het
            // proefanker.
            try
            {
                // A missing folder returns the messages collected so far.
                if (!System.IO.Directory.Exists(map)) return niet;
                foreach (string bestand in System.IO.Directory.GetFiles(map))
                {
                    string naam = System.IO.Path.GetFileName(bestand);
                    // Names are compared case-insensitively. Every other file is deleted, and each
                    // file that can't be deleted adds 'name: reason' to the list.
                    if (string.Equals(naam, "drop-crash.log", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(naam, "licentie.conf", System.StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(naam, "proefanker.dat", System.StringComparison.OrdinalIgnoreCase)) continue;
                    try { System.IO.File.Delete(bestand); } catch (System.Exception e) { niet.Add(naam + ": " + e.Message); }
                }
                // Subfolders are removed recursively, whatever they contain.
                foreach (string sub in System.IO.Directory.GetDirectories(map))
                {
                    try { System.IO.Directory.Delete(sub, true); } catch (System.Exception e) { niet.Add(System.IO.Path.GetFileName(sub) + ": " + e.Message); }
                }
            }
            catch (System.Exception e) { niet.Add(e.Message); }
            return niet;
        }

        // Start het programma opnieuw en sluit dit exemplaar af.
        public static void Herstart()
        {
            try
            {
                // A null MainModule gives an empty path. No new process starts then, but this one
                // still exits.
                string pad = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
                // For '/Apps/X.app/Contents/MacOS/X', teken is the index of '.app/', and Substring
                // up to teken + 4 keeps '/Apps/X.app'.
                int teken = pad.IndexOf(".app/Contents/MacOS/", System.StringComparison.Ordinal);
                if (Uitvoer.IsMac && teken > 0)
                {
                    string bundel = pad.Substring(0, teken + 4);
                    if (Distributie.Sandbox)
                    {
                        // In de appsandbox gaat de nieuwe start via het systeem
                        // in plaats van via open.
                        MacSysteem.StartNieuweInstantie(bundel);
                    }
                    else
                    {
                        var start = new System.Diagnostics.ProcessStartInfo("open") { UseShellExecute = false };
                        // 'open -n' starts a new instance of the bundle even while this one is
                        // still running.
                        start.ArgumentList.Add("-n");
                        start.ArgumentList.Add(bundel);
                        System.Diagnostics.Process.Start(start);
                    }
                }
                else if (pad.Length > 0)
                {
                    // Outside an app bundle, the executable itself is started directly.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pad)
                    {
                        UseShellExecute = false
                    });
                }
            }
            catch (System.Exception) { }
            // Runs whether or not the new start succeeded, since errors above are swallowed.
            System.Environment.Exit(0);
        }
    }
}
