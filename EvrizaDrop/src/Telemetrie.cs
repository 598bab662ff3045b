/*
 * Keeps usage counts in memory and in a key=value text file, and sends them as a form post to a
 * statistics server. Every public method works under one lock, and Laad reads the file only once
 * per process, so the memory copy holds the state from then on. Tel adds to a count and rewrites
 * the whole file, Wis empties the counts and deletes the file, and Overzicht lists the counts.
 * Stuur builds its fields under the lock, posts them outside it, and records the send time only
 * after a successful reply. Every file and network error is caught and ignored, except those
 * thrown while building the overview or the fields to send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Evriza.Drop
{
    /// <summary>
    /// Anonymous usage data. The app counts launches, files, pages and outcomes locally, in
    /// Instellingen.Map/telemetrie.conf. At most once a day, in the background, it sends those counts
    /// together with an install ID, edition, version, language, channel and the operating system.
    /// It never sends a file name or page content. Does nothing when disabled and never disturbs the app.
    /// </summary>
    public static class Telemetrie
    {
        /// <summary>
        /// Lock object guarding every static field below.
        /// </summary>
        private static readonly object Slot = new object();
        private static readonly Dictionary<string, int> Tellers = new Dictionary<string, int>();
        /// <summary>
        /// ID generated on the first save and kept only in the file; the install field that Stuur
        /// sends comes from the license data instead.
        /// </summary>
        private static string _installId = "";
        private static DateTime? _laatstGestuurd;
        private static DateTime? _sinds;
        private static string _eerstePdf = "";
        /// <summary>
        /// Set once Laad has run, or after Wis, so the file is not read again and the memory copy
        /// stays the source.
        /// </summary>
        private static bool _geladen;

        private static string Bestand => Path.Combine(Instellingen.Map, "telemetrie.conf");

        public static bool Aan(Instellingen inst) => inst != null && inst.Telemetrie;

        /// <summary>Adds to the local day count. Never throws.</summary>
        public static void Tel(string soort, int n = 1)
        {
            try
            {
                lock (Slot)
                {
                    Laad();
                    // A missing key starts at 0, so Tel("pages", 3) on an empty set stores
                    // pages=3.
                    Tellers[soort] = (Tellers.TryGetValue(soort, out var h) ? h : 0) + n;
                    // Records the local date of the first processed document once and never
                    // overwrites it.
                    if (soort == "docs_processed" && n > 0 && _eerstePdf.Length == 0)
                        _eerstePdf = DateTime.Now.ToString("yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                    // The whole file is rewritten on every count, so it always matches memory.
                    Bewaar();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Laad()
        {
            // The flag is set before reading, so a failed read is not retried and counting goes on
            // from an empty set.
            if (_geladen) return;
            _geladen = true;
            try
            {
                if (!File.Exists(Bestand)) return;
                foreach (var regel in File.ReadAllLines(Bestand))
                {
                    var i = regel.IndexOf('=');
                    // Skips lines without '=' or with an empty key, such as the header comment
                    // line, where IndexOf returns -1.
                    if (i < 1) continue;
                    var sleutel = regel.Substring(0, i).Trim();
                    var waarde = regel.Substring(i + 1).Trim();
                    if (sleutel == "installid") _installId = waarde;
                    else if (sleutel == "sinds") _sinds = Tijd(waarde);
                    else if (sleutel == "laatstgestuurd") _laatstGestuurd = Tijd(waarde);
                    else if (sleutel == "eerstepdf") _eerstePdf = waarde;
                    else if (int.TryParse(waarde, System.Globalization.NumberStyles.Integer,
                                          System.Globalization.CultureInfo.InvariantCulture, out var n))
                        Tellers[sleutel] = n;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dates written with the "O" format from UtcNow round-trip here and stay in UTC; an
        /// unreadable date gives null.
        /// </summary>
        private static DateTime? Tijd(string t) =>
            DateTime.TryParse(t, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : (DateTime?)null;

        private static void Bewaar()
        {
            try
            {
                Directory.CreateDirectory(Instellingen.Map);
                var regels = new List<string> { "# Evriza Drag & Drop - anonieme gebruikscijfers" };
                // The install ID and start time are created on the first save if the file did not
                // supply them.
                if (_installId.Length == 0) _installId = Guid.NewGuid().ToString("N");
                if (!_sinds.HasValue) _sinds = DateTime.UtcNow;
                regels.Add("installid=" + _installId);
                regels.Add("sinds=" + _sinds.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                if (_laatstGestuurd.HasValue)
                    regels.Add("laatstgestuurd=" + _laatstGestuurd.Value.ToString("O",
                        System.Globalization.CultureInfo.InvariantCulture));
                if (_eerstePdf.Length > 0) regels.Add("eerstepdf=" + _eerstePdf);
                foreach (var kv in Tellers)
                    regels.Add(kv.Key + "=" + kv.Value);
                File.WriteAllLines(Bestand, regels);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Clears the local counts and removes the counts file.</summary>
        public static void Wis()
        {
            try
            {
                lock (Slot)
                {
                    Tellers.Clear();
                    _laatstGestuurd = null;
                    // Marking the data as loaded keeps the deleted file from being reread; the
                    // install ID, start time and first-document date stay in memory and are
                    // written again by the next Tel.
                    _geladen = true;
                    if (File.Exists(Bestand)) File.Delete(Bestand);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The local counts as text lines.</summary>
        public static string Overzicht()
        {
            lock (Slot)
            {
                Laad();
                if (Tellers.Count == 0) return "Er is nog niets geteld.";
                var uit = new StringBuilder();
                var sleutels = new List<string>(Tellers.Keys);
                sleutels.Sort(StringComparer.Ordinal);
                foreach (var sleutel in sleutels)
                    uit.Append(sleutel).Append(": ").Append(Tellers[sleutel]).Append('\n');
                // Keys are sorted ordinally, one "key: value" per line, and the trailing newline
                // is removed.
                return uit.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Sends the counts, at most once a day unless forced. Network failures are ignored.
        /// </summary>
        public static async Task Stuur(Instellingen inst, bool forceer = false)
        {
            if (!Aan(inst)) return;
            List<KeyValuePair<string, string>> velden;
            lock (Slot)
            {
                Laad();
                // Skips the send if less than 24 hours have passed since the last successful send,
                // unless forced, and always skips it when there are no counts.
                if (!forceer && _laatstGestuurd.HasValue &&
                    (DateTime.UtcNow - _laatstGestuurd.Value).TotalDays < 1) return;
                if (Tellers.Count == 0) return;
                // Copies the counts so the field values are fixed while the lock is held.
                var kopie = new Dictionary<string, int>(Tellers);
                var eerstePdf = _eerstePdf;

                int Waarde(string sleutel) => kopie.TryGetValue(sleutel, out var w) ? w : 0;
                var uitkomst = new StringBuilder();
                uitkomst.Append("ok=").Append(Waarde("docs_processed"));
                uitkomst.Append(";route-map=").Append(Waarde("saved"));
                uitkomst.Append(";route-mail=").Append(Waarde("mailed"));
                uitkomst.Append(";route-print=").Append(Waarde("printed"));
                // For example docs_processed=3, saved=2 and failed=1 give
                // "ok=3;route-map=2;route-mail=0;route-print=0;fout-verwerk=1"; the failure part
                // is left out when the count is 0.
                if (Waarde("failed") > 0) uitkomst.Append(";fout-verwerk=").Append(Waarde("failed"));
                // Any other count goes along with a mac- prefix.
                foreach (var kv in kopie)
                    if (!(kv.Key == "launches" || kv.Key == "docs_processed" || kv.Key == "pages" ||
                          kv.Key == "saved" || kv.Key == "mailed" || kv.Key == "printed" || kv.Key == "failed"))
                        uitkomst.Append(";mac-").Append(kv.Key.Replace('_', '-')).Append('=').Append(kv.Value);

                velden = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("install", Licentie.Gegevens().HaalInstallId()),
                    new KeyValuePair<string, string>("apps", "DragDropMac=" + Waarde("launches") + "_"),
                    new KeyValuePair<string, string>("paginas",
                        Waarde("pages").ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("bestanden",
                        Waarde("docs_processed").ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("editie",
                        SendReady.Beschikbaar && Licentie.HeeftFeature("sendready") ? "sendready" : "creator"),
                    new KeyValuePair<string, string>("versie", Licentie.Versie),
                    new KeyValuePair<string, string>("soort", Functies.Soort),
                    new KeyValuePair<string, string>("taal", Taal.Code),
                    new KeyValuePair<string, string>("os", MacVersie()),
                    new KeyValuePair<string, string>("kanaal", Distributie.Naam),
                    new KeyValuePair<string, string>("uitkomst", uitkomst.ToString())
                };
                if (eerstePdf.Length > 0) velden.Add(new KeyValuePair<string, string>("eerstepdf", eerstePdf));
            }

            // The post runs outside the lock so counting is not held up by the network; the counts
            // are not cleared after sending, so each send carries the running totals.
            try
            {
                using (var client = new HttpClient())
                {
                    // Caps the wait at 8 seconds so a slow server ends in a caught timeout.
                    client.Timeout = TimeSpan.FromSeconds(8);
                    var reactie = await client.PostAsync(
                        // EVRIZA_DROP_TELEMETRIE zet het adres van de statistiekserver.
                        (Environment.GetEnvironmentVariable("EVRIZA_DROP_TELEMETRIE") is { Length: > 0 } adres
                            ? adres.TrimEnd('/') : "https://pdfcreator.example") +
                        "/wp-json/funnel/v1/gebruik?token=YOUR_FUNNEL_TOKEN",
                        new FormUrlEncodedContent(velden));
                    // A reply that is not a success leaves the last send time unset, so the next
                    // call tries again.
                    if (!reactie.IsSuccessStatusCode) return;
                }
                lock (Slot)
                {
                    _laatstGestuurd = DateTime.UtcNow;
                    Bewaar();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The macOS version, e.g. "macOS 15.2 arm64".</summary>
        public static string MacVersie()
        {
            var versie = "";
            try
            {
                // Only on macOS is the version asked from sw_vers; output is read to the end
                // before waiting so the process cannot block on a full pipe.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    var info = new ProcessStartInfo("sw_vers", "-productVersion")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using (var p = Process.Start(info))
                    {
                        versie = p.StandardOutput.ReadToEnd().Trim();
                        p.WaitForExit(3000);
                    }
                }
            }
            catch (Exception)
            {
            }
            // An empty result, from other systems or a failed call, falls back to the runtime's OS
            // description without the "macOS" prefix.
            if (versie.Length == 0) versie = RuntimeInformation.OSDescription;
            return (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "macOS " + versie : versie) + " " +
                   RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        }
    }
}
