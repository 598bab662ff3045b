/*
 * Signs PDFs with a certificate on a SoftHSM token that a shell script creates once for the class,
 * and checks the results with BouncyCastle. The Kaart fixture builds the token and sets
 * SOFTHSM2_CONF. Each test instance then points EVRIZA_PKCS11 at the SoftHSM module, sets
 * EVRIZA_FEATURE8 and moves the profile to its own folder, recording earlier values in _oud so
 * Dispose can restore them. The tests cover finding the certificate by thumbprint, batch signing
 * with a timestamp from a local Python server, signing without a timestamp, a wrong PIN, and a
 * full round through the main window.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Evriza.Drop;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using TalbeNia;
using TalbeNia.Cos;
using TalbeNia.Signing;
using Xunit;

namespace Evriza.Tests;

/// <summary>Ondertekenen met een SoftHSM-kaart en de nagebootste tijdstempelserver (stubs/).</summary>
public class OndertekeningTests : IDisposable, IClassFixture<OndertekeningTests.Kaart>
{
    /// <summary>
    /// The PIN handed to maak-token.sh when the token is made, and typed by VasteVrager and the
    /// main-window test; the wrong-PIN test uses a different one.
    /// </summary>
    const string Pin = "1234";
    // Niet onder /tmp: dat houdt het programma voor de map van het afdrukmenu.
    readonly string _map = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "ondert-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Thumbprint of the token's certificate, copied from the fixture.
    /// </summary>
    readonly string _vingerafdruk;
    /// <summary>
    /// Values the variables had before Zet changed them, so Dispose can put them back.
    /// </summary>
    readonly Dictionary<string, string> _oud = new();

    /// <summary>Eén SoftHSM-kaart voor alle tests; SoftHSM leest SOFTHSM2_CONF uit de echte procesomgeving.</summary>
    public sealed class Kaart
    {
        public readonly string Vingerafdruk;
        /// <summary>
        /// Runs once for the class. The script gets the folder and the PIN, its trimmed output is
        /// taken as the thumbprint, and Voer fails the fixture on a nonzero exit.
        /// </summary>
        public Kaart()
        {
            string map = Directory.CreateTempSubdirectory("kaart-").FullName;
            Vingerafdruk = Voer(Hulp.Stubs("softhsm/maak-token.sh"), map + " " + Pin).Trim();
            // Set through libc setenv, because on Unix Environment.SetEnvironmentVariable does not
            // update the native environment that SoftHSM reads; the third argument 1 overwrites
            // any existing value.
            setenv("SOFTHSM2_CONF", map + "/softhsm2.conf", 1);
        }
        [System.Runtime.InteropServices.DllImport("libc")] static extern int setenv(string naam, string waarde, int over);
    }

    public OndertekeningTests(Kaart kaart)
    {
        _vingerafdruk = kaart.Vingerafdruk;
        Zet("EVRIZA_PKCS11", "/usr/lib/softhsm/libsofthsm2.so");
        Zet("EVRIZA_FEATURE8", "1");
        Zet("EVRIZA_DROP_MAP", _map + "/profiel");
    }

    public void Dispose()
    {
        foreach (var kv in _oud) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        // Put back to false so that a value set during one test does not carry over into the next
        // through static state.
        TimestampClient.TerugvalZonderTijdstempel = false;
        Directory.Delete(_map, true);
    }

    [Fact]
    public void VoorafVindtHetCertificaatOpVingerafdrukEnWeigertEenOnbekend()
    {
        // Vooraf returns null on success and gives the certificate through out; an unknown
        // 40-character thumbprint gives a non-null result and no certificate.
        Assert.Null(Ondertekening.Vooraf(Set(_vingerafdruk), out var cert));
        Assert.Equal(_vingerafdruk, cert.Certificaat.Thumbprint);
        Assert.NotNull(Ondertekening.Vooraf(Set(new string('A', 40)), out var geen));
        Assert.Null(geen);
    }

    [Fact]
    public void OndertekentElkBestandMetTijdstempelDatTegenHetCertificaatKlopt()
    {
        // The OS picks the free port, and the Python server is given that port plus a folder under
        // _map.
        int poort = VrijePoort();
        using var tsa = Process.Start(new ProcessStartInfo("python3", $"{Hulp.Stubs("tsa/tsa.py")} {poort} {_map}/tsa") { RedirectStandardOutput = true });
        try
        {
            // Reading this first line blocks until the server has printed ready, so signing does
            // not start before the server is listening.
            Assert.Equal("ready", tsa.StandardOutput.ReadLine());
            // Set through Zet, so Dispose restores the closed-port address that module setup put
            // there.
            Zet("EVRIZA_TSA", $"http://127.0.0.1:{poort}/");
            var set = Set(_vingerafdruk);
            Assert.True(Ondertekening.Gevraagd(set));
            Assert.Null(Ondertekening.Vooraf(set, out var cert));
            var bestanden = new List<string> { Pdf("een"), Pdf("twee") };
            var vrager = new VasteVrager(Pin);

            var r = Ondertekening.Onderteken(bestanden, set, cert, vrager);

            Assert.Equal(2, r.Ondertekend);
            Assert.Equal(0, r.Mislukt);
            Assert.Equal(1, vrager.Gevraagd);    // één keer voor de hele stapel
            foreach (var b in bestanden)
            {
                var ondertekening = LeesHandtekening(b);
                var signer = ondertekening.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                // Verify checks the CMS signature against the token's certificate, which
                // BouncyCastle parses again from its raw DER bytes.
                Assert.True(signer.Verify(new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.Certificaat.RawData)));
                // The signature timestamp token sits in the unsigned attributes, so its presence
                // shows that the server answered.
                Assert.NotNull(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
            }
        }
        finally { tsa.Kill(); }
    }

    [Fact]
    public void ZonderTijdstempelserverWordtZonderTijdstempelOndertekend()
    {
        // EVRIZA_TSA wijst naar een gesloten poort (Opzet).
        var set = Set(_vingerafdruk);
        // The return value is ignored; only the certificate from out is needed.
        Ondertekening.Vooraf(set, out var cert);
        string pdf = Pdf("los");
        // Een formulier dat de catalogus direct bevat: het bestaande veld blijft erin staan.
        var doc = PdfDocument.LoadFile(pdf, "");
        var veld = new PdfDict();
        veld.Set("FT", new PdfName("Tx"));
        veld.Set("T", new PdfString("Naam"));
        var formulier = new PdfDict();
        formulier.Set("Fields", new PdfArray(new PdfRef(doc.AddObject(veld), 0)));
        doc.Catalog.Set("AcroForm", formulier);
        File.WriteAllBytes(pdf, doc.Save(false));

        var r = Ondertekening.Onderteken(new List<string> { pdf }, set, cert, new VasteVrager(Pin));

        Assert.Equal(1, r.Ondertekend);
        var terug = PdfDocument.LoadFile(pdf, "");
        // Fields is reached by resolving references: the existing Naam field plus the signature
        // field makes 2.
        Assert.Equal(2, ((PdfArray)terug.Resolve(terug.ResolveDict(terug.Catalog.Get("AcroForm")).Get("Fields"))).Count);
        // The run must report something to the user when the timestamp server cannot be reached.
        Assert.NotEqual("", r.Melding);
        var signer = LeesHandtekening(pdf).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
        Assert.Null(signer.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
    }

    [Fact]
    public void EenVerkeerdePinWordtGeweigerdEnGeteld()
    {
        var set = Set(_vingerafdruk);
        Ondertekening.Vooraf(set, out var cert);
        string pdf = Pdf("fout");
        // These bytes are kept to prove that a refused PIN leaves the file unchanged.
        byte[] voor = File.ReadAllBytes(pdf);
        var vrager = new VasteVrager("0000");

        var r = Ondertekening.Onderteken(new List<string> { pdf }, set, cert, vrager);

        Assert.Equal(0, r.Ondertekend);
        Assert.Equal(1, r.Mislukt);
        Assert.True(r.Afgebroken);
        // Three requests for one file: the run asks again after each refusal and gives up after
        // the third, so Afgebroken is set.
        Assert.Equal(3, vrager.Gevraagd);
        Assert.Equal(voor, File.ReadAllBytes(pdf));
    }

    [AvaloniaFact]
    public void EenRondeVanHetHoofdvensterMetEenOndertekenendeSetOndertekentHetResultaat()
    {
        // Overrides the feature check for this test; the finally block resets it to null so later
        // tests see the normal state.
        Functies.Geforceerd = true;
        try
        {
            string brief = Pdf("brief");
            // Creates the Getekend set from a letterhead file through the command line, then marks
            // that set for signing with the token's thumbprint.
            Assert.Equal(0, Hulp.Start("--briefpapier", Pdf("huisstijl"), "Getekend"));
            var sets = SetOpslag.Lees();
            sets[0].Ondertekenen = true; sets[0].Vingerafdruk = _vingerafdruk; sets[0].Reden = "Akkoord";
            SetOpslag.Bewaar(sets);
            var opslag = LicentieOpslag.Lees();
            // A fresh version check for the current version, followed by Licentie.Vergeet to drop
            // the cached state, means the window has no reason to contact the licence server.
            opslag.VersieGekeken = DateTime.UtcNow; opslag.VersieVoor = Licentie.Versie;
            opslag.Bewaar();
            Licentie.Vergeet();

            var venster = new HoofdVenster();
            venster.Show();
            try
            {
                // Bij het openen meldt het venster dat de proef voorbij is (de gratis versie): wegklikken.
                for (int i = 0; i < 50; i++) { Dispatcher.UIThread.RunJobs(); foreach (var w in venster.OwnedWindows.ToList()) w.Close(); Thread.Sleep(10); }
                var bestand = venster.StorageProvider.TryGetFileFromPathAsync(brief).GetAwaiter().GetResult();
                Assert.NotNull(bestand);
                // OntvangVanSysteem starts the round as a task. The loop pumps the dispatcher for
                // at most 60 seconds, because the round shows its PIN window on the UI thread.
                var ronde = venster.OntvangVanSysteem(new[] { bestand });
                var tot = DateTime.UtcNow.AddSeconds(60);
                while (!ronde.IsCompleted && DateTime.UtcNow < tot)
                {
                    Dispatcher.UIThread.RunJobs();
                    // Het pincodevenster van de ronde: de pincode intikken en ondertekenen.
                    if (venster.OwnedWindows.OfType<PinVenster>().FirstOrDefault() is PinVenster pin)
                    {
                        pin.GetLogicalDescendants().OfType<TextBox>().Single().Text = Pin;
                        // Raising Click on the default button confirms the PIN, as Enter would.
                        pin.GetLogicalDescendants().OfType<Button>().Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                    Thread.Sleep(10);
                }
                Assert.True(ronde.IsCompletedSuccessfully);
            }
            finally { venster.Close(); }
            // The output lands next to the input, named after the input plus the set name, and it
            // must have exactly one signer.
            Assert.Single(LeesHandtekening(Path.Combine(_map, "brief - Getekend.pdf")).GetSignerInfos().GetSigners());
        }
        finally { Functies.Geforceerd = null; }
    }

    /// <summary>
    /// Answers every PIN request with the same UTF-8 bytes and counts the requests; messages are
    /// dropped.
    /// </summary>
    sealed class VasteVrager : IPinVrager
    {
        readonly string _pin;
        public int Gevraagd;
        public VasteVrager(string pin) { _pin = pin; }
        public byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert) { Gevraagd++; return System.Text.Encoding.UTF8.GetBytes(_pin); }
        public void Melding(string bericht, string titel) { }
    }

    /// <summary>
    /// The Getekend set, asking for a signature with this thumbprint and the reason Akkoord, which
    /// LeesHandtekening checks.
    /// </summary>
    static BriefpapierSet Set(string vingerafdruk) =>
        new BriefpapierSet { Naam = "Getekend", Ondertekenen = true, Vingerafdruk = vingerafdruk, Reden = "Akkoord" };

    // De handtekening zoals de bibliotheek haar leest: /Contents van het /Sig-woordenboek over /ByteRange.
    static CmsSignedData LeesHandtekening(string pad)
    {
        byte[] bytes = File.ReadAllBytes(pad);
        var doc = PdfDocument.Load(bytes, "");
        // The file must hold exactly one dictionary of Type Sig.
        var sig = doc.Objects.Values.OfType<PdfDict>().Single(d => d.NameValue("Type") == "Sig");
        var br = ((PdfArray)sig.Get("ByteRange")).Items.Cast<PdfNumber>().Select(n => n.Int).ToArray();
        var inhoud = new MemoryStream();
        // ByteRange holds pairs of offset and length. The two ranges cover the whole file except
        // the Contents string, and together they form the signed content.
        inhoud.Write(bytes, br[0], br[1]);
        inhoud.Write(bytes, br[2], br[3]);
        Assert.Equal("Akkoord", ((PdfString)sig.Get("Reason")).Text);
        // /Contents is met nullen aangevuld tot de gereserveerde ruimte: alleen het eerste ASN.1-object telt.
        var cms = new Org.BouncyCastle.Asn1.Asn1InputStream(((PdfString)sig.Get("Contents")).Bytes).ReadObject();
        // The CMS data is detached, so the content from the byte ranges is supplied here to let
        // the signer's digest be checked.
        return new CmsSignedData(new CmsProcessableByteArray(inhoud.ToArray()), Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(cms));
    }

    /// <summary>
    /// One page with a single line of text, saved under _map as naam.pdf; SaveToFile returns 1 on
    /// success.
    /// </summary>
    string Pdf(string naam)
    {
        var lib = new PDFLibrary();
        lib.NewDocument();
        lib.SelectFont(lib.AddStandardFont(4));
        lib.SetTextSize(14);
        lib.DrawText(72, 720, "Te ondertekenen: " + naam);
        string pad = Path.Combine(_map, naam + ".pdf");
        Assert.Equal(1, lib.SaveToFile(pad));
        return pad;
    }

    void Zet(string naam, string waarde)
    {
        // Only the first old value is kept, so setting a variable twice still restores the value
        // from before the test.
        if (!_oud.ContainsKey(naam)) _oud[naam] = Environment.GetEnvironmentVariable(naam);
        Environment.SetEnvironmentVariable(naam, waarde);
    }


    static string Voer(string programma, string argumenten)
    {
        // All output is read before WaitForExit, so the child cannot block on a full pipe; a
        // nonzero exit code fails the caller.
        using var p = Process.Start(new ProcessStartInfo(programma, argumenten) { RedirectStandardOutput = true });
        string uit = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return uit;
    }

    static int VrijePoort()
    {
        // Port 0 lets the OS pick a free loopback port, and the listener is stopped so that the
        // server can bind to it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int poort = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return poort;
    }
}
