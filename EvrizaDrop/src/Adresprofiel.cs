/*
 * Keeps a list of SendReady addresses and two general flags in a small INI-style text file in the
 * settings folder, read and written by a hand-written parser. Lees builds an Adresopslag from the
 * file, Bewaar writes the whole list back, and Zoek finds one entry. Passwords are never written
 * to the file: each profile stores only a flag, and the vault key is built from its address.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evriza.Drop
{
    // Een bewaard SendReady-adres: alleen het adres en de set, met het
    // wachtwoord in de kluis, onder de sleutel "sendready:<adres>".
    public sealed class Adresprofiel
    {
        public string Adres = "";
        public string Set = "";
        public bool Wachtwoord;
        /// <summary>
        /// Asks the vault only when the flag is set and returns an empty string otherwise. Because
        /// the key is built from Adres, changing Adres after a password is stored points to a
        /// different vault entry.
        /// </summary>
        public string HaalWachtwoord() => Wachtwoord ? Wachtwoordkluis.Lees("sendready:" + Adres) : "";
    }

    // De losse SendReady-adressen (sendready.conf).
    public sealed class Adresopslag
    {
        /// <summary>
        /// Computed on each use, so it always follows the current Instellingen.Map.
        /// </summary>
        private static string Bestand => Path.Combine(Instellingen.Map, "sendready.conf");

        public readonly List<Adresprofiel> Adressen = new List<Adresprofiel>();
        public bool WelkomTonen = true;
        // Of de demo al eens is aangeboden.
        public bool DemoGevraagd;

        /// <summary>
        /// A missing file gives the defaults: no addresses, WelkomTonen true and DemoGevraagd
        /// false. Any exception stops parsing silently and returns what was collected up to that
        /// point.
        /// </summary>
        public static Adresopslag Lees()
        {
            var opslag = new Adresopslag();
            try
            {
                if (!File.Exists(Bestand)) return opslag;
                Adresprofiel huidig = null;
                foreach (string kaal in File.ReadAllLines(Bestand))
                {
                    string regel = kaal.Trim();
                    if (regel.Length == 0 || regel.StartsWith("#")) continue;
                    // Each [adres] header creates a profile and adds it at once, so the keys that
                    // follow fill that profile. [algemeen], or any key before the first header,
                    // goes to the general flags.
                    if (regel == "[adres]") { huidig = new Adresprofiel(); opslag.Adressen.Add(huidig); continue; }
                    if (regel == "[algemeen]") { huidig = null; continue; }
                    int isgelijk = regel.IndexOf('=');
                    // Skips lines without '=' and lines that start with it. For example, 'set =
                    // Kantoor' gives the key 'set' and the value 'Kantoor', both trimmed.
                    if (isgelijk < 1) continue;
                    string sleutel = regel.Substring(0, isgelijk).Trim();
                    string waarde = regel.Substring(isgelijk + 1).Trim();
                    // Unknown keys are ignored. welkomtonen is true unless its value is exactly
                    // "0", while demogevraagd and wachtwoord are true only for exactly "1".
                    if (huidig != null)
                    {
                        if (sleutel == "adres") huidig.Adres = waarde;
                        else if (sleutel == "set") huidig.Set = waarde;
                        else if (sleutel == "wachtwoord") huidig.Wachtwoord = waarde == "1";
                    }
                    else if (sleutel == "welkomtonen") opslag.WelkomTonen = waarde != "0";
                    else if (sleutel == "demogevraagd") opslag.DemoGevraagd = waarde == "1";
                }
            }
            catch (Exception) { }
            return opslag;
        }

        /// <summary>
        /// Creates the folder and then rewrites the whole file. Errors are swallowed, so callers
        /// can't tell whether saving worked.
        /// </summary>
        public void Bewaar()
        {
            try
            {
                Directory.CreateDirectory(Instellingen.Map);
                var regels = new List<string> { "# Evriza Drag & Drop - SendReady", "", "[algemeen]" };
                regels.Add("welkomtonen=" + (WelkomTonen ? "1" : "0"));
                regels.Add("demogevraagd=" + (DemoGevraagd ? "1" : "0"));
                regels.Add("");
                foreach (Adresprofiel ad in Adressen)
                {
                    // Profiles with an empty address are not written, so they disappear at the
                    // next Lees.
                    if (string.IsNullOrEmpty(ad.Adres)) continue;
                    regels.Add("[adres]");
                    regels.Add("adres=" + ad.Adres);
                    regels.Add("set=" + ad.Set);
                    regels.Add("wachtwoord=" + (ad.Wachtwoord ? "1" : "0"));
                    regels.Add("");
                }
                File.WriteAllLines(Bestand, regels);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Matches the address case-insensitively and returns the first hit. Null or empty input
        /// gives null.
        /// </summary>
        public Adresprofiel Zoek(string adres)
        {
            if (string.IsNullOrEmpty(adres)) return null;
            foreach (var ad in Adressen)
                if (string.Equals(ad.Adres, adres, StringComparison.OrdinalIgnoreCase)) return ad;
            return null;
        }
    }
}
