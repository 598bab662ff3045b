using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Evriza.Drop
{
    /// <summary>Welke pagina's een bewerking betreft.</summary>
    public enum PaginaOptie
    {
        /// geen enkele pagina.
        Geen,
        /// het hele document.
        Alle,
        /// de eerste pagina.
        Eerste,
        /// alles behalve de eerste.
        VanafTwee,
        /// een reeks pagina's.
        Reeks,
        /// de oneven pagina's (1, 3, ...).
        Oneven,
        /// de even pagina's (2, 4, ...).
        Even,
        /// elke n-de pagina.
        ElkeNde,
        /// de laatste pagina.
        Laatste
    }

    /// <summary>Het antwoord van de licentieserver.</summary>
    public enum Serverantwoord
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting or reordering members changes the
        /// number of every later one.
        /// </summary>
        Ja,
        Nee,
        WeetNiet,
        /// <summary>
        /// This has the same name as Licentiestand.GeenSeatsVrij but a different number. A cast by
        /// number turns 3 into Ongeldig, so map by name.
        /// </summary>
        GeenSeatsVrij
    }

    /// <summary>De stand van de licentie.</summary>
    public enum Licentiestand { Betaald, Demo, DemoVerlopen, Ongeldig, GeenSeatsVrij, Gratis }

    /// <summary>Het verkoopkanaal van de app.</summary>
    public enum Kanaal
    {
        DeveloperId,
        Store,
        StoreProef
    }

    /// <summary>Waar de uitvoer heen gaat.</summary>
    public enum Bestemming
    {
        /// De uitvoer komt in een map.
        Map,
        /// De uitvoer gaat als bijlage in een bericht.
        Mail,
        /// De uitvoer wordt geprint.
        Printen,
    }

    /// <summary>Het soort proef.</summary>
    public enum Proefsoort { VasteSet, Automatisch, Tag }

    /// <summary>Hoe iets horizontaal wordt uitgelijnd.</summary>
    public enum Uitlijning
    {
        Links,
        Midden,
        Rechts,
    }

    /// <summary>
    /// Wat er met de uitvoer naar buiten gaat: openen, tonen in de Finder, printen en mailen. Alles loopt
    /// via de programma's van macOS (open, lpstat/lp van CUPS, osascript), gezocht op het PATH.
    /// </summary>
    public static class Uitvoer
    {
        /// <summary>Het mailprogramma dat het nieuwe bericht maakt; het eerste is de standaard.</summary>
        public enum Mailprogramma { AppleMail, Outlook, MailtoLink }

        public static bool IsMac => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        // Opent een bestand of map met het programma dat de Mac ervoor kiest.
        public static void OpenBestand(string pad) => Voer("open", new[] { pad }, out _, out _);

        // Laat het bestand zien in een Finder-venster, geselecteerd.
        public static void ToonInFinder(string pad) => Voer("open", new[] { "-R", pad }, out _, out _);

        // Opent een webadres in de browser.
        public static void OpenAdres(string url) => Voer("open", new[] { url }, out _, out _);

        /// <summary>De namen van de printers die CUPS kent; leeg als er geen zijn of CUPS niet draait.</summary>
        public static List<string> Printers()
        {
            var printers = new List<string>();
            if (Voer("lpstat", new[] { "-e" }, out string uit, out _, engels: true) != 0) return printers;
            foreach (string regel in uit.Split('\n'))
            {
                string naam = regel.Trim();
                if (naam.Length > 0 && !printers.Contains(naam)) printers.Add(naam);
            }
            return printers;
        }

        /// <summary>De standaardprinter, of "" als er geen is.</summary>
        public static string StandaardPrinter()
        {
            // lpstat -d zegt "system default destination: <naam>" of "no system default destination".
            if (Voer("lpstat", new[] { "-d" }, out string uit, out _, engels: true) != 0) return "";
            const string Merk = "destination:";
            int i = uit.IndexOf(Merk, StringComparison.Ordinal);
            return i < 0 ? "" : uit.Substring(i + Merk.Length).Trim();
        }

        /// <summary>Print de bestanden in één opdracht; printer "" is de standaardprinter.</summary>
        public static UitvoerUitkomst Print(List<string> bestanden, string printer)
        {
            var weg = bestanden.Find(b => !File.Exists(b));
            if (weg != null) return Mislukt(Taal.F("The file “{0}” no longer exists.", Path.GetFileName(weg)));
            var args = new List<string>();
            if (!string.IsNullOrEmpty(printer)) { args.Add("-d"); args.Add(printer); }
            args.AddRange(bestanden);
            int code = Voer("lp", args, out _, out string fout, engels: true);
            if (code == 0)
                return new UitvoerUitkomst { Gelukt = true, Melding = string.IsNullOrEmpty(printer)
                    ? Taal.T("Sent to the printer.") : Taal.F("Sent to printer “{0}”.", printer) };
            if (code == -1 && fout.Length == 0) return Mislukt(Taal.T("The printing system (CUPS) isn't available on this Mac."));
            // lp meldt zelf wat er mis is, bijvoorbeeld een onbekende printer of geen standaardprinter.
            return Mislukt(Taal.F("Printing didn't work: {0}", fout.Replace("lp: ", "").Replace("Error - ", "")));
        }

        /// <summary>
        /// Maakt een nieuw bericht met de bestanden als bijlage, in Apple Mail of Outlook (via een
        /// AppleScript) of als mailto-link. De gebruiker verstuurt het zelf.
        /// </summary>
        public static UitvoerUitkomst Mail(List<string> bestanden, Mailprogramma programma, Bericht bericht)
        {
            var weg = bestanden.Find(b => !File.Exists(b));
            if (weg != null) return Mislukt(Taal.F("The file “{0}” no longer exists.", Path.GetFileName(weg)));
            if (programma == Mailprogramma.MailtoLink)
            {
                if (Voer("open", new[] { MailtoAdres(bestanden, bericht) }, out _, out string mislukt) == 0)
                    return new UitvoerUitkomst { Gelukt = true, Melding = Taal.T("A new message is ready in your mail program.") };
                return Mislukt(Taal.F("Your mail program couldn't be opened: {0}", mislukt));
            }

            string naam = programma == Mailprogramma.Outlook ? "Microsoft Outlook" : "Mail";
            var script = programma == Mailprogramma.Outlook ? OutlookScript(bestanden, bericht) : MailScript(bestanden, bericht);
            int code = VoerScript(script, out _, out string fout);
            if (code == 0)
                return new UitvoerUitkomst { Gelukt = true, Melding = Taal.F("A new message is ready in {0}.", naam) };
            var uit = new UitvoerUitkomst { Programma = naam };
            // -1743: de gebruiker heeft Evriza geen toestemming gegeven om het mailprogramma te besturen.
            uit.Melding = fout.Contains("-1743")
                ? Taal.F("Evriza Drag & Drop may not control {0}. Allow it in System Settings › Privacy & Security › Automation.", naam)
                : code == -1 && fout.Length == 0 ? Taal.F("{0} couldn't be reached.", naam)
                : Taal.F("{0} couldn't make the message: {1}", naam, fout);
            return uit;
        }

        // Apple Mail: een zichtbaar bericht met ontvangers, onderwerp, tekst en de bijlagen achteraan.
        private static List<string> MailScript(List<string> bestanden, Bericht b)
        {
            var s = new List<string>
            {
                "tell application \"Mail\"",
                "set bericht to make new outgoing message with properties {subject:" + AppleTekst(b.Onderwerp)
                    + ", content:" + AppleTekst((b.Inhoud ?? "") + "\n") + ", visible:true}",
                "tell bericht"
            };
            foreach (string a in b.Aan) s.Add("make new to recipient at end of to recipients with properties {address:" + AppleTekst(a) + "}");
            foreach (string a in b.Cc) s.Add("make new cc recipient at end of cc recipients with properties {address:" + AppleTekst(a) + "}");
            foreach (string a in b.Bcc) s.Add("make new bcc recipient at end of bcc recipients with properties {address:" + AppleTekst(a) + "}");
            foreach (string f in bestanden)
                s.Add("make new attachment with properties {file name:POSIX file " + AppleTekst(Path.GetFullPath(f)) + "} at after the last paragraph");
            s.Add("end tell");
            s.Add("activate");
            s.Add("end tell");
            return s;
        }

        // Outlook neemt via AppleScript het onderwerp, de tekst en de bijlagen; het adres vult het niet in.
        private static List<string> OutlookScript(List<string> bestanden, Bericht b)
        {
            var s = new List<string>
            {
                "tell application \"Microsoft Outlook\"",
                "set bericht to make new outgoing message with properties {subject:" + AppleTekst(b.Onderwerp)
                    + ", plain text content:" + AppleTekst(b.Inhoud ?? "") + "}"
            };
            foreach (string f in bestanden)
                s.Add("make new attachment at bericht with properties {file:POSIX file " + AppleTekst(Path.GetFullPath(f)) + "}");
            s.Add("open bericht");
            s.Add("activate");
            s.Add("end tell");
            return s;
        }

        // mailto:aan?cc=..&bcc=..&subject=..&body=..&attachment=.. (de bijlagen als file-adres, voor
        // mailprogramma's die dat aannemen).
        private static string MailtoAdres(List<string> bestanden, Bericht b)
        {
            var delen = new List<string>();
            if (b.Cc.Count > 0) delen.Add("cc=" + Uri.EscapeDataString(string.Join(",", b.Cc)));
            if (b.Bcc.Count > 0) delen.Add("bcc=" + Uri.EscapeDataString(string.Join(",", b.Bcc)));
            if (!string.IsNullOrEmpty(b.Onderwerp)) delen.Add("subject=" + Uri.EscapeDataString(b.Onderwerp));
            if (!string.IsNullOrEmpty(b.Inhoud)) delen.Add("body=" + Uri.EscapeDataString(b.Inhoud));
            foreach (string f in bestanden) delen.Add("attachment=" + Uri.EscapeDataString(new Uri(Path.GetFullPath(f)).AbsoluteUri));
            string adres = "mailto:" + string.Join(",", b.Aan.ConvertAll(a => Uri.EscapeDataString(a).Replace("%40", "@")));
            return delen.Count > 0 ? adres + "?" + string.Join("&", delen) : adres;
        }

        private static UitvoerUitkomst Mislukt(string melding) => new UitvoerUitkomst { Gelukt = false, Melding = melding };

        /// <summary>Een tekst als AppleScript-tekst tussen aanhalingstekens.</summary>
        internal static string AppleTekst(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s ?? "")
                b.Append(c switch { '"' => "\\\"", '\\' => "\\\\", '\n' => "\\n", '\r' => "\\r", '\t' => "\\t", _ => c.ToString() });
            return b.Append('"').ToString();
        }

        /// <summary>Voert een AppleScript uit met osascript, elke regel als eigen -e.</summary>
        internal static int VoerScript(List<string> regels, out string uit, out string fout, int wacht = 60000)
        {
            var args = new List<string>();
            foreach (string r in regels) { args.Add("-e"); args.Add(r); }
            return Voer("osascript", args, out uit, out fout, wacht);
        }

        /// <summary>
        /// Voert een programma uit (gezocht op het PATH) en wacht tot het klaar is. Geeft de afsluitcode, of -1
        /// als het er niet is of niet op tijd klaar is. Met engels antwoordt het in het Engels, zodat de
        /// uitvoer te lezen is.
        /// </summary>
        internal static int Voer(string programma, IEnumerable<string> args, out string uit, out string fout,
            int wacht = 60000, bool engels = false)
        {
            uit = ""; fout = "";
            var info = new ProcessStartInfo(programma)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            foreach (string a in args) info.ArgumentList.Add(a);
            if (engels) info.Environment["LC_ALL"] = "C";
            try
            {
                using var p = Process.Start(info);
                p.StandardInput.Close();
                var uitTaak = p.StandardOutput.ReadToEndAsync();
                var foutTaak = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(wacht))
                {
                    try { p.Kill(true); } catch (Exception) { }
                    fout = Taal.F("{0} didn't finish in time.", programma);
                    return -1;
                }
                // Een programma dat zelf iets anders start, kan de uitvoer openhouden: niet eindeloos wachten.
                if (uitTaak.Wait(5000)) uit = uitTaak.Result;
                if (foutTaak.Wait(5000)) fout = foutTaak.Result.Trim();
                return p.ExitCode;
            }
            catch (Exception)
            {
                return -1;   // het programma is er niet
            }
        }
    }
}
