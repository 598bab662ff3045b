/*
 * Manages signature images and the settings that point to them. A static helper keeps image files
 * in a Handtekeningen folder under the settings folder. A store class holds the sets, text rules
 * and tags that refer to those images by file name, and keeps them in handtekeningen.conf. Lees
 * parses that file section by section into a fresh store, callers change its lists, and Bewaar
 * rewrites the whole file from them. InGebruikDoor joins the two halves by searching a store for
 * references to an image before it is removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;

namespace Evriza.Drop
{
    /// <summary>
    /// De map met de plaatjes van de handtekeningen. Een set, tekstvindplaats
    /// of tag verwijst er met een bestandsnaam naar.
    /// </summary>
    public static class Handtekeningbieb
    {
        /// <summary>De map met de handtekeningen, in de map van de instellingen.</summary>
        public static string Map => Path.Combine(Instellingen.Map, "Handtekeningen");

        /// <summary>Het volledige pad van de plaatjes met die naam.</summary>
        public static string VolledigPad(string bestand)
        {
            // An empty name gives an empty string, not the folder path itself, so callers never
            // treat the folder as a file.
            if (string.IsNullOrEmpty(bestand)) { return ""; }
            return Path.Combine(Map, bestand);
        }

        /// <summary>Of het plaatje met die naam bestaat.</summary>
        public static bool Bestaat(string bestand)
        {
            try
            {
                // Any exception while building or checking the path counts as not existing.
                return !string.IsNullOrEmpty(bestand) && File.Exists(VolledigPad(bestand));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>De namen van alle plaatjes, gesorteerd.</summary>
        public static List<string> Alles()
        {
            List<string> lijst = new List<string>();
            try
            {
                // A missing folder is not an error; it just means no images yet.
                if (!Directory.Exists(Map)) { return lijst; }
                foreach (string pad in Directory.GetFiles(Map))
                {
                    // The extension is lower-cased, so "SIGN.PNG" passes the filter the same way
                    // "sign.png" does.
                    string ext = (Path.GetExtension(pad) ?? "").ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp")
                    {
                        lijst.Add(Path.GetFileName(pad));
                    }
                }
            }
            catch (Exception)
            {
                //Map niet leesbaar: dan een lege lijst.
            }
            // Sorting happens even after a failure, so a partial list gathered before an exception
            // still comes back ordered, by current culture and ignoring case.
            lijst.Sort(StringComparer.CurrentCultureIgnoreCase);
            return lijst;
        }

        /// <summary>
        /// Kopieert een plaatje naar de map en geeft de bestandsnaam terug.
        /// Een naam die al bestaat met andere inhoud krijgt een (2), zodat
        /// niets wordt overschreven. Een plaatje dat er al staat met dezelfde
        /// inhoud blijft gewoon de enige: die bestandsnaam wordt teruggegeven.
        /// </summary>
        public static string Opnemen(string bronpad)
        {
            try
            {
                // A missing or empty source path gives "", the same result as a failed copy, so
                // callers test for an empty name.
                if (string.IsNullOrEmpty(bronpad) || !File.Exists(bronpad)) { return ""; }
                Directory.CreateDirectory(Map);
                string naam = Path.GetFileNameWithoutExtension(bronpad);
                string ext = Path.GetExtension(bronpad);
                string bestand = naam + ext;
                int teller = 2;
                // Tries the plain name first and then numbered names. For example, with hand.png
                // and hand (2).png already present and both unequal to the source, the loop ends
                // at "hand (3).png".
                while (File.Exists(Path.Combine(Map, bestand)))
                {
                    // If Bibliotheek.Gelijk reports the source and the existing file as equal,
                    // that existing name is reused and nothing is copied.
                    if (Bibliotheek.Gelijk(bronpad, Path.Combine(Map, bestand))) { return bestand; }
                    bestand = naam + " (" + (teller++) + ")" + ext;
                }
                // The loop has just found a free name, so the copy never targets an existing file.
                File.Copy(bronpad, Path.Combine(Map, bestand));
                return bestand;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Verwijdert het plaatje en geeft terug of dat gelukt is.</summary>
        public static bool Verwijderen(string bestand)
        {
            try
            {
                // An empty name gives an empty path; File.Exists is false for it, so the result is
                // false.
                string pad = VolledigPad(bestand);
                if (File.Exists(pad))
                {
                    File.Delete(pad);
                    return true;
                }
            }
            catch (Exception)
            {
                //Niet te verwijderen, dan blijft het staan.
            }
            return false;
        }

        /// <summary>De sets en regels die dit plaatje gebruiken, om te waarschuwen voordat het weggaat.</summary>
        public static List<string> InGebruikDoor(string bestand, HandtekeningOpslag opslag)
        {
            List<string> waar = new List<string>();
            // A null store or an empty name gives an empty list, which callers read as "not in
            // use".
            if (opslag == null || string.IsNullOrEmpty(bestand)) { return waar; }
            foreach (HandtekeningSet set in opslag.Sets)
            {
                foreach (Plaatsing plaatsing in set.Plaatsingen)
                {
                    // File names are matched case-insensitively. The label is built first and
                    // checked with Contains, so a set that places the same image several times is
                    // listed once.
                    if (string.Equals(plaatsing.Bestand, bestand, StringComparison.OrdinalIgnoreCase)
                        && !waar.Contains(Taal.F("set {0}", set.Naam)))
                    {
                        waar.Add(Taal.F("set {0}", set.Naam));
                    }
                }
            }
            // Rules are labelled by their search text, since a TekstRegel has no name of its own.
            foreach (TekstRegel regel in opslag.Regels)
            {
                if (string.Equals(regel.Bestand, bestand, StringComparison.OrdinalIgnoreCase)
                    && !waar.Contains(Taal.F("rule {0}", regel.Zoek)))
                {
                    waar.Add(Taal.F("rule {0}", regel.Zoek));
                }
            }
            foreach (Tag tag in opslag.Tags)
            {
                if (string.Equals(tag.Bestand, bestand, StringComparison.OrdinalIgnoreCase)
                    && !waar.Contains(Taal.F("tag {0}", tag.Naam)))
                {
                    waar.Add(Taal.F("tag {0}", tag.Naam));
                }
            }
            return waar;
        }
    }

    /// <summary>
    /// De sets, tekstvindplaatsen en tags van de handtekeningen, bewaard in
    /// handtekeningen.conf in de map van de instellingen.
    /// </summary>
    public sealed class HandtekeningOpslag
    {
        /// <summary>
        /// The three lists are readonly references; callers change their contents, and Bewaar
        /// writes them out in this order.
        /// </summary>
        public readonly List<HandtekeningSet> Sets = new List<HandtekeningSet>();
        public readonly List<TekstRegel> Regels = new List<TekstRegel>();
        public readonly List<Tag> Tags = new List<Tag>();
        public string TagVoorvoegsel = ">#>";
        public bool TagTekstWeg = true;

        /// <summary>
        /// Een kopie met alleen de tags en hun instellingen, gemarkeerd om
        /// alleen op te ruimen.
        /// </summary>
        public HandtekeningOpslag AlleenTagsOpruimen()
        {
            // The copy starts with nietGelezen false and with its own new lists. Only the tag list
            // is filled, with the same tag items as this store.
            HandtekeningOpslag kopie = new HandtekeningOpslag();
            kopie.TagVoorvoegsel = TagVoorvoegsel;
            kopie.TagTekstWeg = TagTekstWeg;
            kopie.AlleenOpruimen = true;
            kopie.Tags.AddRange(Tags);
            return kopie;
        }

        /// <summary>Of deze opslag alleen dient om tags op te ruimen.</summary>
        public bool AlleenOpruimen;

        // Set when reading the file failed, so that an incomplete store does not overwrite it.
        private bool nietGelezen;

        private static string Bestand
        {
            get { return Path.Combine(Instellingen.Map, "handtekeningen.conf"); }
        }

        /// <summary>
        /// Tries the invariant culture first and then with commas turned into points. For example,
        /// "1,5" fails the first parse, because Float does not allow thousands separators, and then
        /// gives 1.5. Unreadable or null text gives the default.
        /// </summary>
        private static double Getal(string tekst, double standaard)
        {
            double resultaat;
            IFormatProvider cultuur = CultureInfo.InvariantCulture;
            if (Double.TryParse((tekst ?? "").Trim(), NumberStyles.Float, cultuur, out resultaat))
            {
                return resultaat;
            }
            if (Double.TryParse((tekst ?? "").Trim().Replace(',', '.'), NumberStyles.Float, cultuur, out resultaat))
            {
                return resultaat;
            }
            return standaard;
        }

        private static int Heel(string tekst, int standaard)
        {
            // Math.Round rounds half to even, so "12.5" gives 12 and "13.5" gives 14.
            return (int)Math.Round(Getal(tekst, standaard));
        }

        private static string Schrijf(double waarde)
        {
            // Writes at most two decimals with a point: 3.456 becomes "3.46" and 2.0 becomes "2".
            // This is the form Getal reads back.
            return waarde.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static HandtekeningOpslag Lees()
        {
            HandtekeningOpslag opslag = new HandtekeningOpslag();
            try
            {
                // No file yet gives an empty store with default tag settings, and that store can
                // be saved normally.
                if (!File.Exists(Bestand)) { return opslag; }
                HandtekeningSet huidigeSet = null;
                TekstRegel huidigeRegel = null;
                Tag huidigeTag = null;
                string[] regels = File.ReadAllLines(Bestand);
                foreach (string ruweRegel in regels)
                {
                    string regel = ruweRegel.Trim();
                    // Lines are trimmed first, so indented headers and comments still match.
                    if (regel.Length == 0 || regel.StartsWith("#")) { continue; }
                    // Each header line starts a new item and clears the other two, so a key line
                    // always applies to the most recent header. Repeated headers give separate
                    // items.
                    if (regel == "[set]")
                    {
                        huidigeSet = new HandtekeningSet();
                        opslag.Sets.Add(huidigeSet);
                        huidigeRegel = null;
                        huidigeTag = null;
                        continue;
                    }
                    if (regel == "[regel]")
                    {
                        huidigeRegel = new TekstRegel();
                        opslag.Regels.Add(huidigeRegel);
                        huidigeSet = null;
                        huidigeTag = null;
                        continue;
                    }
                    if (regel == "[tag]")
                    {
                        huidigeTag = new Tag();
                        opslag.Tags.Add(huidigeTag);
                        huidigeSet = null;
                        huidigeRegel = null;
                        continue;
                    }
                    // After [algemeen], keys fall through to the general settings at the bottom.
                    // Keys placed before any header do the same.
                    if (regel == "[algemeen]")
                    {
                        huidigeSet = null;
                        huidigeRegel = null;
                        huidigeTag = null;
                        continue;
                    }
                    int gelijk = regel.IndexOf('=');
                    // Lines without '=', or starting with '=', are skipped. This includes unknown
                    // headers, which leave the current section unchanged.
                    if (gelijk < 1) { continue; }
                    string sleutel = regel.Substring(0, gelijk).Trim();
                    // The value is not trimmed here. Each key decides for itself, and "zoek" keeps
                    // leading and trailing spaces as part of the search text.
                    string waarde = regel.Substring(gelijk + 1);
                    if (huidigeSet != null)
                    {
                        if (sleutel == "naam") { huidigeSet.Naam = waarde.Trim(); }
                        else if (sleutel == "plaatsing") { huidigeSet.Plaatsingen.Add(LeesPlaatsing(waarde)); }
                        continue;
                    }
                    if (huidigeRegel != null)
                    {
                        // Unknown keys inside a section are ignored. The numeric keys fall back to
                        // their defaults, 15 for size, 0 for offsets and alignment, when
                        // unreadable.
                        if (sleutel == "zoek") { huidigeRegel.Zoek = waarde; }
                        else if (sleutel == "bestand") { huidigeRegel.Bestand = waarde.Trim(); }
                        else if (sleutel == "grootte") { huidigeRegel.Grootte = Heel(waarde, 15); }
                        else if (sleutel == "offseth") { huidigeRegel.OffsetH = Getal(waarde, 0); }
                        else if (sleutel == "offsetv") { huidigeRegel.OffsetV = Getal(waarde, 0); }
                        else if (sleutel == "aan") { huidigeRegel.Aan = waarde.Trim() == "1"; }
                        else if (sleutel == "uitlijnen") { huidigeRegel.Uitlijnen = (Uitlijning)Heel(waarde, 0); }
                        continue;
                    }
                    if (huidigeTag != null)
                    {
                        if (sleutel == "naam") { huidigeTag.Naam = waarde.Trim(); }
                        else if (sleutel == "bestand") { huidigeTag.Bestand = waarde.Trim(); }
                        else if (sleutel == "grootte") { huidigeTag.Grootte = Heel(waarde, 25); }
                        continue;
                    }
                    // Only the text "0" turns tag-text removal off; any other value, including an
                    // empty one, keeps it on.
                    if (sleutel == "tagvoorvoegsel") { opslag.TagVoorvoegsel = waarde.Trim(); }
                    else if (sleutel == "tagtekstweg") { opslag.TagTekstWeg = waarde.Trim() != "0"; }
                }
            }
            catch (Exception)
            {
                // Items read before the failure stay in the returned store. The flag makes Bewaar
                // refuse to write this partial content over the file.
                opslag.nietGelezen = true;
            }
            return opslag;
        }

        private static Plaatsing LeesPlaatsing(string waarde)
        {
            Plaatsing resultaat = new Plaatsing();
            // The limit of 6 keeps any '|' inside the last field as part of the file name. Fields
            // missing from a short value are left as the new Plaatsing was built.
            string[] delen = (waarde ?? "").Split(new char[] { '|' }, 6);
            if (delen.Length >= 1) { resultaat.Optie = (PaginaOptie)Heel(delen[0], 1); }
            if (delen.Length >= 2) { resultaat.Reeks = delen[1]; }
            if (delen.Length >= 3) { resultaat.Links = Getal(delen[2], 0); }
            if (delen.Length >= 4) { resultaat.Boven = Getal(delen[3], 0); }
            if (delen.Length >= 5) { resultaat.Grootte = Heel(delen[4], 25); }
            if (delen.Length >= 6) { resultaat.Bestand = delen[5]; }
            return resultaat;
        }

        public void Bewaar()
        {
            try
            {
                // A store whose file could not be read is never written back over that file; the
                // caller is told.
                if (nietGelezen) { throw new IOException("handtekeningen.conf kon niet gelezen worden en wordt niet overschreven"); }
                Directory.CreateDirectory(Instellingen.Map);
                List<string> regels = new List<string>();
                regels.Add("# Evriza Drag & Drop - handtekeningen");
                regels.Add("");
                regels.Add("[algemeen]");
                regels.Add("tagvoorvoegsel=" + TagVoorvoegsel);
                regels.Add("tagtekstweg=" + (TagTekstWeg ? "1" : "0"));
                regels.Add("");
                foreach (HandtekeningSet set in Sets)
                {
                    regels.Add("[set]");
                    regels.Add("naam=" + set.Naam);
                    foreach (Plaatsing plaatsing in set.Plaatsingen)
                    {
                        // The field order must match LeesPlaatsing: option, series, left, top,
                        // size, file.
                        regels.Add("plaatsing=" + ((int)plaatsing.Optie) + "|" + plaatsing.Reeks + "|"
                            + Schrijf(plaatsing.Links) + "|" + Schrijf(plaatsing.Boven) + "|"
                            + plaatsing.Grootte + "|" + plaatsing.Bestand);
                    }
                    regels.Add("");
                }
                foreach (TekstRegel regel in Regels)
                {
                    regels.Add("[regel]");
                    regels.Add("zoek=" + regel.Zoek);
                    regels.Add("bestand=" + regel.Bestand);
                    regels.Add("grootte=" + regel.Grootte);
                    regels.Add("offseth=" + Schrijf(regel.OffsetH));
                    regels.Add("offsetv=" + Schrijf(regel.OffsetV));
                    regels.Add("aan=" + (regel.Aan ? "1" : "0"));
                    regels.Add("uitlijnen=" + ((int)regel.Uitlijnen));
                    regels.Add("");
                }
                foreach (Tag tag in Tags)
                {
                    regels.Add("[tag]");
                    regels.Add("naam=" + tag.Naam);
                    regels.Add("bestand=" + tag.Bestand);
                    regels.Add("grootte=" + tag.Grootte);
                    regels.Add("");
                }
                // Overwrites the whole file; if writing fails, the error is passed on to the
                // caller.
                File.WriteAllLines(Bestand, regels);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public HandtekeningSet ZoekSet(string naam)
        {
            if (string.IsNullOrEmpty(naam)) { return null; }
            foreach (HandtekeningSet set in Sets)
            {
                // The first set whose name matches ignoring case wins; later sets with the same
                // name are never returned.
                if (string.Equals(set.Naam, naam, StringComparison.OrdinalIgnoreCase)) { return set; }
            }
            return null;
        }

        public int RegelsAan()
        {
            int teller = 0;
            foreach (TekstRegel regel in Regels)
            {
                if (regel.Aan) { teller++; }
            }
            return teller;
        }

        public string Tagcode(Tag tag)
        {
            if (tag == null) { return ""; }
            // For example, a tag named "sign" with size 25 gives the prefix followed by
            // "sign-25%". A null tag gives "".
            return TagVoorvoegsel + tag.Naam + "-" + tag.Grootte + "%";
        }
    }
}
