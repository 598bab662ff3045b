/*
 * Makes an unencrypted one-page PDF with a title string and a content stream, then encrypts it
 * through PDFLibrary at several strengths. Each result is read back through PdfDocument with the
 * user and the owner password, checking that both the title and the content come out decrypted. A
 * wrong password makes PDFLibrary report 404 and PdfDocument throw PdfPasswordException, and a
 * security handler name other than /Standard gives 409. xUnit creates a new instance for each
 * test, so each test gets its own temporary folder, which Dispose deletes.
 */
using System.Text;
using TalbeNia;
using TalbeNia.Cos;
using Xunit;

namespace Evriza.Tests;

public class CryptoTests : IDisposable
{
    private const string Inhoud = "BT /F1 12 Tf 72 700 Td (Vertrouwelijk) Tj ET";
    private readonly string _map = Directory.CreateTempSubdirectory("crypto").FullName;

    public void Dispose() => Directory.Delete(_map, true);

    /// <summary>Onversleuteld PDF met een titel (string) en een inhoudsstream.</summary>
    private string MaakPdf()
    {
        PdfDocument doc = PdfDocument.CreateNew(595, 842);
        doc.EnsureInfo().Set("Title", new PdfString("Geheime titel"));
        PdfDict stroom = new PdfDict();
        stroom.Set("Length", new PdfNumber(Inhoud.Length));
        // AddObject returns the new object number, and the reference uses generation 0.
        doc.Pages[0].Dict.Set("Contents", new PdfRef(doc.AddObject(new PdfStream(stroom, Encoding.ASCII.GetBytes(Inhoud))), 0));
        string pad = Path.Combine(_map, "open.pdf");
        doc.SaveFile(pad, false);
        return pad;
    }

    /// <summary>Leest het bestand terug en toetst dat titel en inhoud ontsleuteld zijn.</summary>
    private static void ToetsLeesbaar(string pad, string wachtwoord)
    {
        PdfDocument doc = PdfDocument.LoadFile(pad, wachtwoord);
        Assert.True(doc.WasEncrypted);
        Assert.Equal("Geheime titel", ((PdfString)doc.ResolveDict(doc.Trailer.Get("Info")).Get("Title")).Text);
        Assert.Contains(Inhoud, Encoding.ASCII.GetString(doc.PageContentBytes(doc.Pages[0].Dict)));
    }

    [Fact]
    public void Aes256_ZoalsHetProgramma_OpentMetWachtwoordEnWeigertEenFout()
    {
        string versleuteld = Path.Combine(_map, "wachtwoord.pdf");
        var pdf = new PDFLibrary();
        // PDFLibrary methods report success as 1.
        Assert.Equal(1, pdf.LoadFromFile(MaakPdf(), ""));
        // Strength 4 with all eight permission flags set must write /V 5 and /R 6, as checked
        // below.
        Assert.Equal(1, pdf.Encrypt("eigenaar", "gebruiker", 4, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1)));
        Assert.Equal(1, pdf.SaveToFile(versleuteld));

        string ruw = Encoding.Latin1.GetString(File.ReadAllBytes(versleuteld));
        Assert.Contains("/V 5", ruw);
        Assert.Contains("/R 6", ruw);
        // The content text must not appear in the raw file, which shows the stream was encrypted.
        Assert.DoesNotContain("Vertrouwelijk", ruw);

        ToetsLeesbaar(versleuteld, "gebruiker");
        ToetsLeesbaar(versleuteld, "eigenaar");
        var open = new PDFLibrary();
        Assert.Equal(1, open.LoadFromFile(versleuteld, "gebruiker"));
        Assert.Equal(1, open.PageCount());

        var verkeerd = new PDFLibrary();
        Assert.NotEqual(1, verkeerd.LoadFromFile(versleuteld, "fout"));
        // 404 is the code for a rejected password, unlike the 409 of the handler test below.
        Assert.Equal(404, verkeerd.LastErrorCode());
        Assert.Throws<PdfPasswordException>(() => PdfDocument.LoadFile(versleuteld, ""));
    }

    [Theory]
    [InlineData(0, "/V 1", "gebruiker")]
    [InlineData(1, "/V 2", "gebruiker")]
    [InlineData(2, "/AESV2", "")]
    [InlineData(3, "/R 5", "gebruiker")]
    public void AndereSterktes_WordenTeruggelezenMetGebruikersEnEigenaarswachtwoord(int sterkte, string kenmerk, string gebruiker)
    {
        var pdf = new PDFLibrary();
        pdf.LoadFromFile(MaakPdf(), "");
        string pad = Path.Combine(_map, "sterkte" + sterkte + ".pdf");
        // Strength 2 is the only row with an empty user password, so it also skips the
        // wrong-password check below.
        Assert.Equal(1, pdf.Encrypt("eigenaar", gebruiker, sterkte, pdf.EncodePermissions(1, 0, 0, 1, 1, 1, 1, 1)));
        Assert.Equal(1, pdf.SaveToFile(pad));
        Assert.Contains(kenmerk, Encoding.Latin1.GetString(File.ReadAllBytes(pad)));

        ToetsLeesbaar(pad, gebruiker);
        ToetsLeesbaar(pad, "eigenaar");
        if (gebruiker != "")
            Assert.Throws<PdfPasswordException>(() => PdfDocument.LoadFile(pad, "fout"));
    }

    [Fact]
    public void AndereBeveiliging_GeeftFout409()
    {
        var pdf = new PDFLibrary();
        pdf.LoadFromFile(MaakPdf(), "");
        string pad = Path.Combine(_map, "anders.pdf");
        pdf.Encrypt("eigenaar", "gebruiker", 2, pdf.EncodePermissions(1, 1, 1, 1, 1, 1, 1, 1));
        pdf.SaveToFile(pad);
        // zelfde lengte, zodat de xref-offsets kloppen
        string ruw = Encoding.Latin1.GetString(File.ReadAllBytes(pad));
        File.WriteAllBytes(pad, Encoding.Latin1.GetBytes(ruw.Replace("/Filter /Standard", "/Filter /Onbekend")));

        var open = new PDFLibrary();
        Assert.NotEqual(1, open.LoadFromFile(pad, "gebruiker"));
        // The password is correct here, so the 409 comes from the unknown handler name alone.
        Assert.Equal(409, open.LastErrorCode());
    }
}
