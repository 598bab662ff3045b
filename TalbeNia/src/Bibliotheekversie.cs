using System.Globalization;
using System.IO;
using System.Reflection;

namespace TalbeNia;

/// <summary>Bouwversie van deze bibliotheek als tekst <c>TalbeNia x.y.z</c>, eventueel met korte hash en bouwmoment.</summary>
public static class Bibliotheekversie
{
    /// <summary>
    /// Computed once per process; the file timestamp and attributes are read only on first use of
    /// the class.
    /// </summary>
    private static readonly string _tekst = Bepaal();

    private static string Bepaal()
    {
        try
        {
            // Informatieve versie: begint met de versie, optioneel gevolgd door '+' en build-metadata
            var assembly = typeof(Bibliotheekversie).Assembly;
            var informatief = (AssemblyInformationalVersionAttribute[])assembly
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            string versie = informatief.Length > 0 ? informatief[0].InformationalVersion : null;
            string moment = Bouwmoment(assembly);

            if (!string.IsNullOrEmpty(versie))
            {
                int plus = versie.IndexOf('+');
                // No '+' (or one at position 0) means there is no build metadata, e.g. "1.2.3"
                // gives "TalbeNia 1.2.3 (2024-05-01 10:00)" when a build moment is known.
                if (plus <= 0) return "TalbeNia " + versie + Haakjes(moment);

                // De hash staat na de plus
                string hash = versie.Substring(plus + 1);
                // Metadata longer than seven characters is cut, e.g. "1.2.3+abcdef0123" gives
                // "TalbeNia 1.2.3 (abcdef0, <moment>)".
                if (hash.Length > 7) hash = hash.Substring(0, 7); // korte hash
                return "TalbeNia " + versie.Substring(0, plus)
                     + Haakjes(hash + (moment.Length > 0 ? ", " + moment : ""));
            }

            Version nuGetVersie = assembly.GetName().Version;
            // ToString(3) keeps major.minor.build and drops the revision.
            if (nuGetVersie != null) return "TalbeNia " + nuGetVersie.ToString(3) + Haakjes(moment);
        }
        catch (Exception)
        {
            // ignore
        }
        // Any failure while reading attributes falls through to this fixed placeholder, so the
        // producer field never stays empty.
        return "TalbeNia ?";
    }

    private static string Haakjes(string tekst) => string.IsNullOrEmpty(tekst) ? "" : " (" + tekst + ")";

    private static string Bouwmoment(Assembly assembly)
    {
        try
        {
            // Location is leeg voor een assembly die uit het geheugen is geladen
            string pad = assembly.Location;
            if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return "";
            // The last-write time of the assembly file stands in for the build moment; the
            // invariant culture keeps the format independent of the machine locale.
            return File.GetLastWriteTime(pad).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Voegt de versiestempel achter de bestaande waarde toe: "&lt;bestaand&gt; - TalbeNia &lt;versie&gt; (&lt;bouwmoment&gt;)". Een eerdere stempel van TalbeNia achteraan wordt daarbij vervangen, zodat hij niet dubbel voorkomt.
    /// </summary>
    public static string ZetIn(string bestaand)
    {
        string basis = ZonderStempel(bestaand);
        return basis.Length == 0 ? _tekst : basis + " - " + _tekst;
    }

    /// <summary>Geeft het deel vóór het laatst voorkomende "TalbeNia " terug, zonder afsluitend streepje. Stond er géén TalbeNia-stempel dan wordt de hele invoer getrimd teruggegeven.</summary>
    private static string ZonderStempel(string bestaand)
    {
        if (string.IsNullOrEmpty(bestaand)) return "";
        // The last occurrence is used so that only the trailing stamp is removed when the text
        // mentions the name more than once.
        int positie = bestaand.LastIndexOf("TalbeNia ", StringComparison.Ordinal);
        if (positie < 0) return bestaand.Trim();

        string voor = bestaand.Substring(0, positie).TrimEnd();
        // Removes the " - " separator that ZetIn inserts, so repeated calls keep exactly one
        // stamp.
        if (voor.EndsWith("-", StringComparison.Ordinal)) voor = voor.Substring(0, voor.Length - 1).TrimEnd();
        return voor;
    }
}
