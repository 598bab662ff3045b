/*
 * Builds a translated PDF guide to the steps that put Evriza in the print menu, and saves it in
 * the given folder under a translated title. The step texts are gathered first. A drawing callback
 * passed to Proefdocument.Schrijf then draws a heading, a subtitle and the numbered steps down the
 * page. An exception or a false result from Schrijf gives "" instead of the path.
 */
using System;
using System.IO;

namespace Evriza.Drop
{
    // Het stappenplan voor het afdrukmenu vanuit de sandbox: wat Afdrukmenu.Zet
    // de gebruiker laat doen, als PDF om naast het kiesvenster open te hebben.
    public static class Stappenplan
    {
        /// <summary>Schrijft het stappenplan in map; het pad, of "".</summary>
        public static string Maak(string map)
        {
            try
            {
                Directory.CreateDirectory(map);
                // The file name is the translated title, so the PDF is named in the user's chosen
                // language.
                string pad = Path.Combine(map, Taal.T("Evriza in the print menu") + ".pdf");
                string[] stappen =
                {
                    Taal.T("A window opens in which you choose a folder. The App Store version may only write to the folder “PDF Services” in your Library with your permission, and this is how you give it."),
                    Taal.T("Is the folder “PDF Services” there? Select it and click Choose."),
                    Taal.T("Not there? Click New Folder, name it exactly “PDF Services” and click Choose. Any other name doesn't work."),
                    Taal.F("Evriza puts “{0}” in that folder, pointing to the app in Applications. This is needed only once.", "Evriza Drag & Drop"),
                    Taal.T("Then choose the folder where the documents you print to Evriza are saved. You can change it later in Settings."),
                    Taal.F("From now on, in any app: choose Print, click PDF at the bottom left and choose “{0}”.", "Evriza Drag & Drop"),
                };
                bool gelukt = Proefdocument.Schrijf(pad, 1, (p, _) =>
                {
                    Demoset.Letter(p, p.Vet, 20, 0.13, 0.15, 0.17, 0);
                    p.D.DrawText(57, 90, Taal.T("Evriza in the print menu"));
                    Demoset.Grijs(p, p.Tekst, 11, 0.4, 0);
                    p.D.DrawText(57, 114, Taal.T("Step by step, for the App Store version"));
                    // Steps start at 160 and move down 80 each time. Each text box is 70 high,
                    // which leaves a gap of 10, so the six steps end at 560 + 70 = 630.
                    double y = 160;
                    for (int i = 0; i < stappen.Length; i++)
                    {
                        // Het nummer in de groene tint, de tekst ernaast.
                        Demoset.Letter(p, p.Vet, 14, 0.02, 0.42, 0.36, 0);
                        // The invariant culture keeps the step number in plain digits whatever the
                        // chosen language.
                        p.D.DrawText(57, y + 12, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Demoset.Grijs(p, p.Tekst, 11, 0.13, 0);
                        p.D.DrawTextBox(85, y, 450, 70, stappen[i], 0);
                        y += 80;
                    }
                });
                // A failed write gives "" just as an exception does, so callers only need to check
                // for an empty path.
                return gelukt ? pad : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
