/*
 * Runs program-level tasks through Hulp.Start, with the profile directory variable pointed at a
 * temporary folder. The tests cover the crash log catching an unobserved task exception, and a
 * full reset that spares the licence, trial anchor and crash log. They also check that a PDF/A
 * document stays PDF/A after stationery is applied, and that a receipt whose chain does not end at
 * Apple Root CA is rejected. Pdf writes the one-page source documents into the same folder.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Evriza.Drop;
using TalbeNia;
using Xunit;

namespace Evriza.Tests;

/// <summary>Taken buiten de vensters: het crashlog, de volledige reset, PDF/A door een ronde heen en het bonnetje.</summary>
public sealed class TakenTests : IDisposable
{
    readonly string _map = Directory.CreateTempSubdirectory("taken-").FullName;
    readonly string _oud = Environment.GetEnvironmentVariable("EVRIZA_DROP_MAP");

    public TakenTests()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", Path.Combine(_map, "profiel"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVRIZA_DROP_MAP", _oud);
        try { Directory.Delete(_map, true); } catch (IOException) { }
    }


    [Fact]
    public void Crashlog_EenOnopgevangenTaakfoutKomtMetFoutcodeInCrashlogEnLogboek()
    {
        // Program.Main haakt het crashlog aan, voor elke opdrachtregel en het venster.
        Assert.Equal(0, Hulp.Start("--taal-zet", "auto"));
        // The task must be unreachable before the collection runs. Its finalizer then raises the
        // unobserved task exception that the crash log hooks.
        LaatEenTaakVallen();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        string log = File.ReadAllText(Crashlog.Pad);
        Assert.Contains("(taak)", log);
        Assert.Contains("InvalidOperationException: kapot in de taak", log);
        Assert.Matches(@"^InvalidOperationException: kapot in de taak  \(F-[A-Z0-9]{4}\)$", Crashlog.Laatste);
        // Takes the six characters before the closing bracket, so "…  (F-A1B2)" gives "F-A1B2",
        // which the log book line must carry.
        string code = Crashlog.Laatste[^7..^1];
        Assert.Contains("crash.taak code=" + code, File.ReadAllText(Path.Combine(Logboek.Map, "logboek.log")));
    }

    /// <summary>
    /// Kept out of line so the faulted task is no longer referenced from the test's own frame when
    /// the garbage collector runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void LaatEenTaakVallen()
    {
        // Waiting on the handle instead of calling Wait() leaves the exception unobserved, which
        // is the case under test.
        var taak = Task.Run(() => throw new InvalidOperationException("kapot in de taak"));
        ((IAsyncResult)taak).AsyncWaitHandle.WaitOne();
    }

    [Fact]
    public void Reset_WistSetsInstellingenEnMappenMaarHoudtLicentieProefankerEnCrashlog()
    {
        Assert.Equal(0, Hulp.Start("--briefpapier", Pdf("papier.pdf", "Briefhoofd"), "Kantoor"));
        StempelTests.ZetHandtekening();
        Licentie.Gegevens().Bewaar();
        Proefanker.EersteGebruik("0a1b2c3d4e5f6071");
        Crashlog.Schrijf("toets", null, "notitie");
        Directory.CreateDirectory(Werkmap.Map);

        Assert.Empty(Reset.Voer());

        // Order() sorts the names so the comparison does not depend on directory listing order.
        Assert.Equal(new[] { "drop-crash.log", "licentie.conf", "proefanker.dat" },
            Directory.GetFiles(Instellingen.Map).Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetDirectories(Instellingen.Map));
        Assert.Empty(SetOpslag.Lees());
    }

    [Fact]
    public void PdfA_EenPdfADocumentBlijftNaEenRondeMetBriefpapierPdfA()
    {
        var bron = new PDFLibrary();
        Assert.Equal(1, bron.LoadFromFile(Pdf("archief.pdf", "Jaarverslag"), ""));
        Assert.True(bron.MakePdfA(2, "B").Gelukt);
        // The PDF/A version overwrites the source file that the test processes next.
        Assert.Equal(1, bron.SaveToFile(Path.Combine(_map, "archief.pdf")));
        Assert.Equal(0, Hulp.Start("--briefpapier", Pdf("papier.pdf", "Briefhoofd"), "Kantoor"));

        // Processing writes "<name> - <set>.pdf" next to the source.
        Assert.Equal(0, Hulp.Start("--verwerk", Path.Combine(_map, "archief.pdf")));

        var uit = new PDFLibrary();
        Assert.Equal(1, uit.LoadFromFile(Path.Combine(_map, "archief - Kantoor.pdf"), ""));
        Assert.True(uit.HeeftPdfAClaim());
        uit.SelectPage(1);
        Assert.Contains("Briefhoofd", uit.GetPageText(0));
        Assert.Contains("Jaarverslag", uit.GetPageText(0));
        // Opnieuw omgezet: de claim houdt stand en er valt niets meer te veranderen.
        var opnieuw = uit.MakePdfA(2, "B");
        // Verslag supplies the message if the second conversion fails.
        Assert.True(opnieuw.Gelukt, opnieuw.Verslag());
    }

    [Fact]
    public void Bonnetje_DatNietNaarAppleLoopt_WordtGeweigerd()
    {
        // Een goed ondertekend bonnetje, maar van een eigen certificaat in plaats van Apples keten.
        using var sleutel = RSA.Create(2048);
        // The certificate is valid from a day before now to a day after, so only the chain, not
        // the validity period, can cause the rejection.
        using var cert = new CertificateRequest("CN=Geen Apple", sleutel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var cms = new SignedCms(new ContentInfo(new byte[] { 0x31, 0x00 }));
        cms.ComputeSignature(new CmsSigner(cert));
        string bon = Path.Combine(_map, "receipt");
        File.WriteAllBytes(bon, cms.Encode());

        var oud = Console.Out;
        var uit = new StringWriter();
        Console.SetOut(uit);
        // Console output is captured and restored in finally, even if Start throws.
        try { Assert.Equal(1, Hulp.Start("--bon-toets", bon)); }
        finally { Console.SetOut(oud); }
        Assert.Contains("stand:      Ongeldig (keten loopt niet naar Apple Root CA", uit.ToString());
    }

    string Pdf(string naam, string tekst)
    {
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SetOrigin(1);
        lib.SelectFont(lib.AddStandardFont(4));
        lib.SetTextSize(14);
        lib.DrawText(72, 100, tekst);
        string pad = Path.Combine(_map, naam);
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }
}
