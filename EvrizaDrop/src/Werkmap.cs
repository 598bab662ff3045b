using System;
using System.IO;
using System.Threading.Tasks;

namespace Evriza.Drop
{
    /// <summary>De map waarnaar de app haar uitvoer schrijft.
    ///
    /// Standaard is dat een map in de tijdelijke map van de gebruiker; op de
    /// Mac een map onder Library/Caches in de thuismap.
    ///
    /// Waar nodig mag dat anders, via `EVRIZA_DROP_MAP`.</summary>
    public static class Werkmap
    {
        /// <summary>Hoelang een uitvoerbestand in de map blijft staan voordat
        /// de app het weghaalt: vierentwintig uur.</summary>
        public static readonly TimeSpan Bewaartijd = TimeSpan.FromHours(24);

        /// <summary>De map waar de uitvoer in terechtkomt.</summary>
        public static string Map
        {
            get
            {
                // Eigen map: <map>/Uitvoer.
                string eigen = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");
                // The chosen folder gets an Uitvoer subfolder, so Leeg deletes only that subfolder
                // and never the folder the variable names.
                if (!string.IsNullOrEmpty(eigen)) return Path.Combine(eigen, "Uitvoer");

                // Mac: in ~/Library/Caches, niet GetTempPath.
                if (Uitvoer.IsMac)
                {
                    string mac = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!string.IsNullOrEmpty(mac))
                        return Path.Combine(mac, "Library", "Caches", "Evriza Drag & Drop", "Uitvoer");
                }

                return Path.Combine(Path.GetTempPath(), "Evriza Drag & Drop", "Uitvoer");
            }
        }


        /// <summary>Een tijdelijk bestand waarnaar de bewerking schrijft
        /// voordat die af is.</summary>
        public static string Tijdelijk(string achtervoegsel)
        {
            Directory.CreateDirectory(Map);
            // The leading dot hides the file on macOS and Linux, and twelve hex digits of a fresh
            // GUID keep parallel runs apart. It lies in Map, so RuimNu and Leeg remove it too.
            return Path.Combine(Map, ".evriza-" + Guid.NewGuid().ToString("N")[..12] + achtervoegsel);
        }

        /// <summary>Het doelbestand in de map; bestaat er al een bestand met
        /// die naam, dan krijgt de naam een volgnummer.</summary>
        public static string Doel(string invoer, BriefpapierSet papier)
        {
            Directory.CreateDirectory(Map);
            string naam = Path.GetFileName(Briefpapier.BedenkDoel(invoer, papier));
            // Even with Overschrijven an existing file is kept, because the loop below adds a
            // number.
            if (papier is { Overschrijven: true })
                naam = Path.GetFileNameWithoutExtension(invoer) + ".pdf";
            string doel = Path.Combine(Map, naam);
            int weer = 2;
            string basis = Path.GetFileNameWithoutExtension(naam);
            // With rapport.pdf taken, this tries rapport (2).pdf, then rapport (3).pdf. Numbered
            // names always end in .pdf.
            while (File.Exists(doel))
                doel = Path.Combine(Map, $"{basis} ({weer++}).pdf");
            return doel;
        }

        /// <summary>Verwijdert wat te oud is, in de achtergrond, zodat het
        /// de start van de app niet ophoudt.</summary>
        public static void Ruim()
        {
            // RuimNu catches every exception itself, so nothing reaches the discarded task.
            Task.Run(() => RuimNu(DateTime.UtcNow - Bewaartijd));
        }

        /// <summary>Verwijdert elk bestand in de map dat voor
        /// <paramref name="voor"/> voor het laatst is geschreven, en geeft
        /// het aantal verwijderde bestanden terug.</summary>
        public static int RuimNu(DateTime voor)
        {
            int weg = 0;
            try
            {
                if (!Directory.Exists(Map)) return 0;
                foreach (string bestand in Directory.GetFiles(Map))
                {
                    try
                    {
                        // Each file has its own catch, so one locked file does not stop the rest.
                        // Subfolders are not visited.
                        if (File.GetLastWriteTimeUtc(bestand) < voor) { File.Delete(bestand); weg++; }
                    }
                    catch (Exception) { /* bijvoorbeeld nog open in een ander programma */ }
                }
            }
            catch (Exception) { }
            return weg;
        }

        /// <summary>Verwijdert de map met alles wat erin staat.</summary>
        public static void Leeg()
        {
            try
            {
                if (Directory.Exists(Map)) Directory.Delete(Map, recursive: true);
            }
            catch (Exception) { }
        }
    }
}
