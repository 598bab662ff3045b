using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Evriza.Drop;

/// <summary>
/// De map voor de resultaten van de uitgave in de appsandbox. Daar mag het programma alleen
/// schrijven waar de gebruiker zelf een map voor gekozen heeft; die toegang blijft bewaard als
/// bladwijzer (Instellingen.UitvoermapBladwijzer) en wordt bij een nieuwe start weer geopend.
/// </summary>
public static class Uitvoermap
{
    /// <summary>De map waar nu in geschreven mag worden; leeg zolang er geen is.</summary>
    public static string? Pad { get; private set; }

    /// <summary>
    /// Zorgt dat er een map is: de geopende, anders die van de bladwijzer, anders vraagt het er
    /// een met <paramref name="uitleg"/> als titel. Waar als er daarna een map is.
    /// </summary>
    public static async Task<bool> Zorg(Window venster, Instellingen inst, string? uitleg = null)
    {
        if (!string.IsNullOrEmpty(Pad)) return true;
        string? bewaard = Distributie.Sandbox
            ? (string.IsNullOrEmpty(inst.UitvoermapBladwijzer) ? null : MacBladwijzer.Open(inst.UitvoermapBladwijzer))
            : inst.UitvoermapPad;   // buiten de sandbox is het pad zelf genoeg
        if (!string.IsNullOrEmpty(bewaard) && Directory.Exists(bewaard))
        {
            Pad = bewaard;
            return true;
        }
        return await Vraag(venster, inst, uitleg ?? Taal.T("Choose the Folder for Your Results"));
    }

    /// <summary>Vraagt altijd om een (nieuwe) map; waar als er een gekozen is.</summary>
    public static Task<bool> Kies(Window venster, Instellingen inst)
        => Vraag(venster, inst, Taal.T("Choose the Folder for Your Results"));

    private static async Task<bool> Vraag(Window venster, Instellingen inst, string titel)
    {
        IStorageFolder? start = null;
        try
        {
            string huidig = !string.IsNullOrEmpty(Pad) ? Pad : inst.UitvoermapPad;
            if (!string.IsNullOrEmpty(huidig) && Directory.Exists(huidig))
                start = await venster.StorageProvider.TryGetFolderFromPathAsync(huidig);
        }
        catch (Exception) { }
        var mappen = await venster.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = titel,
            AllowMultiple = false,
            SuggestedStartLocation = start,
        });
        if (mappen == null || mappen.Count == 0) return false;
        string? pad = mappen[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(pad)) return false;
        // In de sandbox houdt alleen een bladwijzer de toegang vast na een nieuwe start.
        inst.UitvoermapBladwijzer = Distributie.Sandbox ? MacBladwijzer.Maak(pad) ?? "" : "";
        inst.UitvoermapPad = pad;
        inst.Bewaar();
        Pad = pad;
        Logboek.Info("uitvoermap.gekozen", "bladwijzer", inst.UitvoermapBladwijzer.Length > 0);
        return true;
    }
}
