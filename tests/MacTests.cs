/*
 * Checks that, off macOS, the Mac window and bookmark helpers report no real window and no
 * bookmark, and that folder watching and the save box still work when a bookmark string is stored.
 * Each test gets its own temp folder as profile folder through EVRIZA_DROP_MAP. Dispose stops
 * watching, restores the old variable and deletes the folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Evriza.Drop;
using Xunit;

namespace Evriza.Tests;

// MacSysteem en MacBladwijzer buiten macOS: geen echt venster, geen bladwijzers, en wie ze aanroept komt
// nooit bij de objc-bibliotheken (die er hier niet zijn; een aanroep zou DllNotFoundException geven).
public sealed class MacTests : IDisposable
{
    private readonly string _map = Path.Combine(Path.GetTempPath(), "mactest-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read when the instance is built, before the constructor overwrites it, so Dispose can put
    /// back the caller's value; a null value removes the variable again.
    /// </summary>
    private readonly string _oud = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");

    public MacTests()
    {
        Directory.CreateDirectory(_map);
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
    }

    public void Dispose()
    {
        // Stopped first, so no watcher is left running on the folder that is deleted next.
        Bewaking.Stop();
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _oud);
        // IOException is swallowed, so a folder that is locked or already gone does not fail the
        // test.
        try { Directory.Delete(_map, true); } catch (IOException) { }
    }

    [AvaloniaFact]
    public void BuitenMacOS_GeenEchtVensterGewoneNaamGeenBladwijzer()
    {
        var venster = new Window();
        venster.Show();
        Assert.False(MacSysteem.Echt(venster));
        Assert.Equal("b", MacSysteem.Weergavenaam("/a/b"));
        Assert.Null(MacBladwijzer.Maak(_map));
        Assert.Null(MacBladwijzer.Open("Ym9vaw=="));
        venster.Close();
    }

    [AvaloniaFact]
    public void Bewaking_StartOpDeMapZelf_ZonderBladwijzer()
    {
        var inst = Instellingen.Lees();
        // A bookmark string is stored with the folder, yet watching is expected to run on Pad
        // itself; Aantal of 1 shows the one folder was taken on.
        inst.BewaakteMappen.Add(new BewaakteMap { Pad = _map, Bladwijzer = "Ym9vaw==" });
        var hoofd = new HoofdVenster();
        hoofd.Show();
        Bewaking.Start(hoofd, inst);
        Assert.Equal(1, Bewaking.Aantal);
        hoofd.Close();
    }

    [AvaloniaFact]
    public async Task Opslaanvak_LegtHetBriefpapierErnaast()
    {
        string brief = Path.Combine(_map, "brief.pdf");
        var lib = new TalbeNia.PDFLibrary();
        lib.NewDocument();
        lib.SelectFont(lib.AddStandardFont(4));
        lib.DrawText(72, 720, "Geachte heer");
        Assert.Equal(1, lib.SaveToFile(brief));
        string doel = Path.Combine(_map, "brief - Kantoor.pdf");
        // Een onthouden handtekeningset, maar handtekeningen staan uit: er komt er geen op.
        StempelTests.ZetHandtekening();
        var opslag = new HandtekeningOpslag();
        opslag.Sets.Add(new HandtekeningSet { Naam = "Paraaf", Plaatsingen = { new Plaatsing { Bestand = "sig.png", Grootte = 10 } } });
        opslag.Bewaar();
        var inst = Instellingen.Lees();
        (inst.GekozenHandtekeningSet, inst.HandtekeningAan) = ("Paraaf", false);
        inst.Bewaar();
        var hoofd = Vakken.Hoofdvenster(_map);
        // Drops the letter on the "Save" box and waits until the output file next to the original
        // exists.
        await Vakken.Laat(hoofd, "Save", brief, () => File.Exists(doel));
        Assert.True(File.Exists(doel));
        Assert.Single(StempelTests.Beelden(doel, 1));   // alleen het briefpapier
        hoofd.Close();
    }
}
