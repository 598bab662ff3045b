using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeNia;
using SkiaSharp;

namespace Evriza.Drop;

/// <summary>Maakt het supportpakket dat een klant instuurt wanneer er iets misgaat: de logboeken,
/// een beschrijving van de omgeving, een kopie van hun instellingen en (als ze het kiezen) van
/// hun briefpapier en handtekeningsets.
/// <para>De handtekening zelf gaat nooit mee: een grijs vlak van dezelfde afmeting laat zien waar
/// de plek zat en hoe groot hij was. De bewaakmap-bladwijzers en de uitvoermap worden uit de
/// instellingen weggelaten.</para>
/// <para>Het <b>maken</b> gebeurt hier, niet in het venster: het venster is alleen het gesprek
/// erover.</para></summary>
public static class Supportpakket
{
    /// <summary>De keuzes voor het pakket; zonder <c>Keuzes</c> zijn het de standaardkeuzes uit het
    /// venster (briefpapier mee, geen document).</summary>
    public sealed class Keuzes
    {
        /// <summary>Een foutcode als die er is, dan hoort het bestand bij een herkenbare melding.</summary>
        public string Foutcode = "";
        /// <summary>De melding voor het support-formulier, heel kort en in eigen woorden.</summary>
        public string Melding = "";
        /// <summary>Briefpapier, sets, tags en tekenregels mee (altijd zonder de afbeeldingen van de
        /// handtekeningen).</summary>
        public bool MetBriefpapier = true;
        /// <summary>Een document dat ermee misging; leeg = geen.</summary>
        public string Document = "";
    }

    /// <summary>Maakt het pakket; geeft het volledig pad terug. <paramref name="map"/> is waar het
    /// komt te staan (standaard: de Werkmappen-map).</summary>
    public static string Maak(Instellingen b, Keuzes c, string? map = null)
    {
        // A null choice set means the window defaults: letterhead included, no document.
        c ??= new Keuzes();
        map = string.IsNullOrEmpty(map) ? Werkmap.Map : map;
        Directory.CreateDirectory(map);
        // Invariant culture keeps the stamp in ASCII digits whatever the user's locale, e.g.
        // 20240315-0942, so file names sort by time.
        var gemaakt = DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture);
        // With an empty error code the segment and its dash are dropped, giving
        // Evriza-support-20240315-0942.zip instead of a double dash.
        var naam = "Evriza-support-"
                 + (string.IsNullOrEmpty(c.Foutcode) ? "" : c.Foutcode + "-") + gemaakt + ".zip";
        var pad = Path.Combine(map, naam);
        // The name only carries minutes, so a second package in the same minute with the same
        // error code lands on the same path; ZipArchiveMode.Create would fail on an existing file,
        // hence the delete first.
        if (File.Exists(pad)) File.Delete(pad);   // een tweede keer op dezelfde minuut vervangt
        Logboek.Info("support.pakket", "foutcode", c.Foutcode, "briefpapier", c.MetBriefpapier,
                     "document", !string.IsNullOrEmpty(c.Document));

        // The archive is built in one using block so it is closed and its central directory
        // written before the path is returned; a caller opening the file earlier would see an
        // incomplete zip.
        using (var z = ZipFile.Open(pad, ZipArchiveMode.Create))
        {
            Tekst(z, "LEES-MIJ.txt",
                "Evriza Drag & Drop - supportpakket\n\n" +
                "Naspelen op een Mac met de app (bijvoorbeeld de proefversie uit de repo):\n\n" +
                "  1. Pak deze zip uit, bijvoorbeeld naar ~/support/F-XXXX\n" +
                "  2. APP=\"/Applications/Evriza Drag & Drop.app/Contents/MacOS/BravoVia\"\n" +
                "     EVRIZA_DROP_MAP=~/support/F-XXXX/instellingen \"$APP\" --verwerk ~/support/F-XXXX/document/<bestand> --naar ~/support/F-XXXX/uit\n\n" +
                "Dat verwerkt het document met precies de sets en keuzes van de klant, zonder venster.\n" +
                "Handtekeningen zijn grijze vlakken van dezelfde afmeting: plek en grootte kloppen.\n" +
                "Zonder document: kies een eigen PDF, of maak er een met --proefdocument <map>.\n\n" +
                "Zoek in logs/logboek.log op de foutcode uit melding.txt; de regels ervoor laten zien wat er\n" +
                "vlak daarvoor gebeurde. Voor PDF-kwesties: TalbeNia/TalbeNia.Diagnose (zie CLAUDE.md).\n");
            Tekst(z, "omgeving.txt", Omgeving(b));
            // The session id ties this package to the matching lines in the included log files.
            Tekst(z, "melding.txt", "foutcode: " + c.Foutcode + "\nsessie: " + Logboek.Sessie + "\n\n" + c.Melding);

            foreach (var f in SafeFiles(Logboek.Map, "logboek*.log"))
                Bestand(z, f, "logs/" + Path.GetFileName(f));
            // Bestand skips a missing source, so a crash log that was never written simply leaves
            // no entry.
            Bestand(z, Crashlog.Pad, "logs/drop-crash.log");

            // macOS schrijft per crash ook een rapport; de laatste vijf kunnen helpen
            foreach (var f in SafeFiles(Path.Combine(Afdrukmenu.EchteThuismap(), "Library", "Logs", "DiagnosticReports"), "BravoVia*")
                .OrderByDescending(File.GetLastWriteTimeUtc).Take(5))
                Bestand(z, f, "crashrapporten/" + Path.GetFileName(f));

            // The settings file goes in as filtered text, never as a file copy, so the omitted
            // bookmark and output-folder lines cannot leak through.
            Tekst(z, "instellingen/drop.conf", DropConfZonderBladwijzers());
            Bestand(z, Path.Combine(Instellingen.Map, "sets.conf"), "instellingen/sets.conf");
            Bestand(z, Path.Combine(Instellingen.Map, "handtekeningen.conf"), "instellingen/handtekeningen.conf");
            foreach (var f in SafeFiles(Path.Combine(Instellingen.Map, "Sjablonen"), "*"))
                Bestand(z, f, "instellingen/Sjablonen/" + Path.GetFileName(f));
            if (c.MetBriefpapier)
            {
                foreach (var f in SafeFiles(Bibliotheek.Map, "*"))
                    Bestand(z, f, "instellingen/Briefpapier/" + Path.GetFileName(f));
                // De handtekeningen alleen als grijze vlak van dezelfde afmeting: voor een support is
                // de plek en de grootte wat ertoe doet, en het bestand bewijst geen handtekening.
                foreach (var handtekening in Handtekeningbieb.Alles())
                    Grijsvlak(z, Handtekeningbieb.VolledigPad(handtekening), "instellingen/Handtekeningen/" + handtekening);
            }
            // A document path that no longer exists is skipped quietly rather than failing the
            // whole package.
            if (!string.IsNullOrEmpty(c.Document) && File.Exists(c.Document))
                Bestand(z, c.Document, "document/" + Path.GetFileName(c.Document));
        }

        return pad;
    }

    private static IEnumerable<string> SafeFiles(string map, string patroon)
    {
        // Any error listing the folder, such as missing permission, yields no files so one
        // unreadable folder cannot stop the package.
        try { return Directory.Exists(map) ? Directory.GetFiles(map, patroon) : []; }
        catch (Exception) { return []; }
    }

    private static void Tekst(ZipArchive z, string naam, string inhoud)
    {
        // UTF-8 without a byte order mark keeps the first line of each text file free of an
        // invisible marker.
        using var w = new StreamWriter(z.CreateEntry(naam, CompressionLevel.Optimal).Open(),
                                       new UTF8Encoding(false));
        w.Write(inhoud ?? "");
    }

    private static void Bestand(ZipArchive z, string bron, string naam)
    {
        // Errors from one file, such as a locked or vanished log, are swallowed so the rest of the
        // package still gets written.
        try { if (File.Exists(bron)) z.CreateEntryFromFile(bron, naam, CompressionLevel.Optimal); }
        catch (Exception) { }
    }

    /// <summary>Een handtekening als grijs vlak van de goede afmeting in het pakket: de plek en de
    /// grootte zitten erin (wat een support wil zien), de handtekening zelf niet.</summary>
    private static void Grijsvlak(ZipArchive z, string bron, string naam)
    {
        try
        {
            // Fallback size when the image cannot be decoded; the gray box then still marks that a
            // signature exists.
            int breedte = 600, hoogte = 250;
            using (var codec = SKCodec.Create(bron))
            {
                // Only the header dimensions are read; no pixels of the signature are decoded or
                // copied.
                if (codec is not null) { breedte = codec.Info.Width; hoogte = codec.Info.Height; }
            }
            using var bmp = new SKBitmap(breedte, hoogte, false);
            using var ctx = new SKCanvas(bmp);
            using var vlak = new SKPaint { Color = new SKColor(200, 200, 200, 144) };
            using var kruis = new SKPaint { Color = new SKColor(96, 96, 96),
                                            StrokeWidth = Math.Max(2f, breedte / 150f), IsStroke = true };
            ctx.Clear(SKColors.Transparent);
            ctx.DrawRect(0, 0, breedte, hoogte, vlak);
            // The border is inset by one pixel so half of the stroke is not clipped off at the
            // image edge.
            ctx.DrawRect(1, 1, breedte - 2, hoogte - 2, kruis);
            // het diagonale kruis: tekenruimte en plek zitten erin, zonder woorden en zonder lettervorm
            ctx.DrawLine(0, 0, breedte, hoogte, kruis);
            ctx.DrawLine(0, hoogte, breedte, 0, kruis);
            using var beeld = SKImage.FromBitmap(bmp);
            using var png = beeld.Encode(SKEncodedImageFormat.Png, 90);
            using var entry = z.CreateEntry(naam, CompressionLevel.Optimal).Open();
            png.SaveTo(entry);
        }
        catch (Exception) { }
    }

    /// <summary>De drop.conf zonder bewaakmap-bladwijzers: een aangehecht bestand met iemands
    /// echte mappen erin is vertrouwelijk.</summary>
    private static string DropConfZonderBladwijzers()
    {
        try
        {
            var pad = Path.Combine(Instellingen.Map, "drop.conf");
            // No settings file yields an empty entry rather than an error.
            if (!File.Exists(pad)) return "";
            // De thuismap wordt in de overige regels vervangen door ~
            var thuis = Afdrukmenu.EchteThuismap();
            var uit = new StringBuilder();
            foreach (var regel in File.ReadAllLines(pad))
            {
                // Splitting on the first equals sign gives the key; a line without one becomes its
                // own key and is kept.
                var naam = regel.Split('=')[0];
                // Output folder and every key shaped bewaakt...bw are replaced by a placeholder so
                // the key stays visible but its value does not.
                if (naam == "uitvoermap" || naam == "bewaaktemapbw" ||
                    (naam.StartsWith("bewaakt", StringComparison.Ordinal) &&
                     naam.EndsWith(".bw", StringComparison.Ordinal)))
                    uit.Append(naam).Append("=(weggelaten)\n");
                else
                    uit.Append(string.IsNullOrEmpty(thuis) ? regel : regel.Replace(thuis, "~")).Append('\n');
            }
            return uit.ToString();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>De omgeving als tekst: versie, licentie, keuzes, printers, programma's en sets.</summary>
    public static string Omgeving(Instellingen b)
    {
        var sb = new StringBuilder();
        void Regel(string naam, object? w) =>
            sb.Append(naam.PadRight(24)).Append(": ")
              .Append(Convert.ToString(w, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        // Any failure while collecting ends the report with the message instead of throwing, so
        // the package is still made with what was gathered so far.
        try
        {
            Regel("gemaakt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
                           System.Globalization.CultureInfo.InvariantCulture));
            Regel("versie", Versie());
            Regel("kanaal", Distributie.Naam);
            Regel("macOS", Telemetrie.MacVersie());
            // This line always reports Arm64; it does not query the running processor.
            Regel("processor", Architecture.Arm64);
            Regel("taal", Taal.Code);
            Regel("sessie", Logboek.Sessie);
            Regel("uitgebreid logboek", Logboek.Uitgebreid
                ? "aan tot " + Logboek.UitgebreidTot!.Value.ToString("yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture) + " UTC" : "uit");
            sb.Append('\n');

            var stand = Licentie.StandLokaal();
            var opg = Licentie.Gegevens();
            Regel("licentiestand", stand);
            Regel("soort", Functies.Soort);
            Regel("pro", Functies.Pro);
            var tot = Licentie.Einddatum();
            Regel("einddatum", tot is null ? "-" : tot.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            Regel("features", opg.Features);
            Regel("plaatsen", opg.SeatLimiet > 0 ? opg.SeatsGebruikt + " van " + opg.SeatLimiet : "-");
            // Only whether a key exists is written, never the key itself.
            Regel("sleutel ingevoerd", !string.IsNullOrEmpty(LicentieOpslag.Sleutel()) ? "ja (niet meegestuurd)" : "nee");
            sb.Append('\n');

            // Without settings the preference block is left out but the blank separator line still
            // follows.
            if (b is not null)
            {
                Regel("briefpapier aan", b.BriefpapierAan);
                Regel("gekozen set", b.GekozenSet);
                Regel("handtekening aan", b.HandtekeningAan);
                Regel("gekozen handtekeningset", b.GekozenHandtekeningSet);
                Regel("Dock en Open met", b.DockBestemming);
                Regel("mailprogramma", b.Mailprogramma);
                Regel("printer", string.IsNullOrEmpty(b.Printer) ? "(standaard)" : b.Printer);
                Regel("uitvoermap gekozen", !string.IsNullOrEmpty(b.UitvoermapBladwijzer) || !string.IsNullOrEmpty(b.UitvoermapPad));
                Regel("bewaakte mappen", b.BewaakteMappen.Count == 0 ? "geen" :
                    b.BewaakteMappen.FindAll(m => m.Aan).Count + " van " + b.BewaakteMappen.Count
                    + " aan, " + Bewaking.Aantal + " bewaakt");
                Regel("gebruikscijfers", b.Telemetrie ? "aan" : "uit");
            }
            sb.Append('\n');

            var printers = Uitvoer.Printers();
            Regel("printers", printers.Count == 0 ? "(geen)" : string.Join(", ", printers));
            Regel("standaardprinter", Uitvoer.StandaardPrinter());
            Regel("afdrukmenu", Afdrukmenu.Aanwezig() ? "staat erin" : "staat er niet in");
            Regel("Word / Excel",
                (Directory.Exists("/Applications/Microsoft Word.app") ? "Word " : "")
                + (Directory.Exists("/Applications/Microsoft Excel.app") ? "Excel " : "")
                + (Directory.Exists("/Applications/Microsoft Outlook.app") ? "Outlook" : ""));
            Regel("Pages / Numbers",
                (Directory.Exists("/Applications/Pages.app") ? "Pages " : "")
                + (Directory.Exists("/Applications/Numbers.app") ? "Numbers" : ""));
            sb.Append('\n');

            var sets = SetOpslag.Lees();
            Regel("briefpapiersets", sets.Count + " (" + string.Join(", ",
                sets.Select(s => s.Naam + ": " + s.Overlays.Count + " blad, " + s.Omslagen.Count + " omslag")) + ")");
            Regel("bladen in bibliotheek", Bibliotheek.Alles().Count);
            var hs = HandtekeningOpslag.Lees();
            // Only the number of signature images is reported, matching that none are sent.
            Regel("handtekeningen", Handtekeningbieb.Alles().Count + " afbeelding(en), niet meegestuurd");
            Regel("handtekeningsets", hs.Sets.Count);
            Regel("tekenregels aan", hs.RegelsAan() + " van " + hs.Regels.Count);
            Regel("tags", hs.Tags.Count);
        }
        catch (Exception ex)
        {
            sb.Append("\n(fout bij het verzamelen: ").Append(ex.Message).Append(")\n");
        }
        return sb.ToString();
    }

    private static string Versie()
    {
        try
        {
            // De versie uit de Info.plist; buiten een bundel die van het .NET-samenstel
            if (Distributie.InfoPlist is { } plist)
            {
                var t = File.ReadAllText(plist);
                var korteVersie = System.Text.RegularExpressions.Regex.Match(t,
                    "<key>CFBundleShortVersionString</key>\\s*<string>([^<]*)</string>");
                var bouw = System.Text.RegularExpressions.Regex.Match(t,
                    "<key>CFBundleVersion</key>\\s*<string>([^<]*)</string>");
                if (korteVersie.Success)
                    return korteVersie.Groups[1].Value + (bouw.Success && bouw.Groups[1].Value != korteVersie.Groups[1].Value
                           ? " (bouw " + bouw.Groups[1].Value + ")" : "");
            }
        }
        catch (Exception) { }
        // Reached when there is no Info.plist, the pattern is not found or reading fails.
        var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return v is not null ? v + " (buiten een bundel)" : "?";
    }
}
