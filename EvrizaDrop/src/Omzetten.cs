using System;
using System.Collections.Generic;
using System.IO;

namespace Evriza.Drop;

/// <summary>
/// Zet Word-, Pages- en RTF-bestanden om naar PDF. Op de Mac doen Word of Pages dat (via AppleScript; de
/// eerste keer vraagt macOS om toestemming), elders LibreOffice.
/// </summary>
public static class Omzetten
{
    private static readonly string[] Soorten = { ".docx", ".doc", ".dotx", ".pages", ".rtf" };
    // Elke omzetting krijgt een eigen tijdelijke map met dit begin; Opruimen ruimt alleen zo'n map op.
    private const string Voorvoegsel = "evriza-omzetten-";

    public static bool IsPdf(string pad) => string.Equals(Path.GetExtension(pad), ".pdf", StringComparison.OrdinalIgnoreCase);

    public static bool KanOmzetten(string pad) => Array.IndexOf(Soorten, Path.GetExtension(pad).ToLowerInvariant()) >= 0;

    /// <summary>Een tijdelijke PDF van het bestand, of null met de reden in fout.</summary>
    public static string? NaarPdf(string pad, out string? fout)
    {
        fout = null;
        if (!File.Exists(pad)) { fout = Taal.F("The file “{0}” no longer exists.", Path.GetFileName(pad)); return null; }
        if (!KanOmzetten(pad)) { fout = Taal.F("“{0}” can't be converted to PDF.", Path.GetFileName(pad)); return null; }
        string map = Path.Combine(Path.GetTempPath(), Voorvoegsel + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(map);
        string doel = Path.Combine(map, Path.GetFileNameWithoutExtension(pad) + ".pdf");
        string bron = Path.GetFullPath(pad);

        int code;
        string melding;
        if (Uitvoer.IsMac)
        {
            // Pages-bestanden gaan naar Pages, de rest naar Word; zonder Word doet Pages ook die.
            bool word = !bron.EndsWith(".pages", StringComparison.OrdinalIgnoreCase) && Directory.Exists("/Applications/Microsoft Word.app");
            code = Uitvoer.VoerScript(word ? WordScript(bron, doel) : PagesScript(bron, doel), out _, out melding, 180000);
            if (code == -1 && melding.Length == 0) melding = Taal.T("osascript couldn't be started.");
        }
        else
        {
            code = Uitvoer.Voer("soffice", new[] { "--headless", "--convert-to", "pdf", "--outdir", map, bron }, out _, out melding, 180000);
            if (code == -1 && melding.Length == 0) melding = Taal.T("LibreOffice isn't installed.");
        }
        if (File.Exists(doel) && new FileInfo(doel).Length > 0) return doel;
        Opruimen(doel);
        fout = Taal.F("“{0}” couldn't be converted to PDF: {1}", Path.GetFileName(pad),
            melding.Length > 0 ? melding : Taal.F("exit code {0}", code));
        return null;
    }

    // Word opent het document, bewaart het als PDF en sluit het weer zonder te bewaren.
    private static List<string> WordScript(string bron, string doel) => new List<string>
    {
        "tell application \"Microsoft Word\"",
        "open POSIX file " + Uitvoer.AppleTekst(bron),
        "set doc to active document",
        "save as doc file name " + Uitvoer.AppleTekst(doel) + " file format format PDF",
        "close doc saving no",
        "end tell"
    };

    private static List<string> PagesScript(string bron, string doel) => new List<string>
    {
        "tell application \"Pages\"",
        "set doc to open POSIX file " + Uitvoer.AppleTekst(bron),
        "export doc to POSIX file " + Uitvoer.AppleTekst(doel) + " as PDF",
        "close doc saving no",
        "end tell"
    };

    /// <summary>Ruimt een PDF van NaarPdf op, met zijn tijdelijke map; null, "" en andere bestanden blijven ongemoeid.</summary>
    public static void Opruimen(string? pad)
    {
        if (string.IsNullOrEmpty(pad)) return;
        string? map = Path.GetDirectoryName(pad);
        if (map == null || !Path.GetFileName(map).StartsWith(Voorvoegsel, StringComparison.Ordinal)) return;
        try { Directory.Delete(map, true); }
        catch (Exception) { }   // nog in gebruik: het systeem ruimt de tijdelijke map later op
    }
}
