/*
 * Builds the signing callback for PadesSigner, with the private-key operation done through a
 * PKCS#11 session. Maker checks the login and the certificate, then returns a closure. Each call
 * of the closure builds a detached CMS SignedData with BouncyCastle, carrying a
 * signing-certificate-v2 attribute and whatever chain the platform can build, and passes it
 * through TimestampClient when asked. BouncyCastle writes the signed attributes into
 * KaartRekenaar's stream; GetResult hashes them, wraps the hash in a DigestInfo and has the
 * session sign it with the certificate's Id. PinTeksten holds default texts for the PIN dialog.
 */
using System.Security.Cryptography.X509Certificates;
using TalbeNia.Cos;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace TalbeNia.Signing;

/// <summary>
/// CMS-/handtekeningbuilder die de cryptografische bewerking aan een
/// PKCS#11-token overdraagt: de opgebouwde Attributen-set wordt door BouncyCastle
/// naar DER gecodeerd en daarna door de kaart met RSA-SHA256/PKCS#1 v1.5 getekend.
/// De privésleutel verlaat het token nooit.
/// </summary>
public static class Pkcs11Cms
{
    /// <summary>Maakt de <see cref="PadesSigner"/>-ondertekenfunctie die via de sessie op het token signt.</summary>
    public static Func<byte[], byte[]> Maker(Pkcs11Sessie sessie, Pkcs11Certificaat cert, SignOptions opts)
    {
        // These checks run once, when the callback is created, not on each signing call.
        if (sessie == null || !sessie.Ingelogd)
            throw new Pkcs11Exception("Niet ingelogd op de kaart", 0);
        if (cert == null || cert.Certificaat == null)
            throw new Pkcs11Exception("Geen certificaat gekozen", 0);
        if (opts == null) opts = new SignOptions();
        return data =>
        {
            byte[] cms = BouwCms(data, sessie, cert, opts);
            if (opts.Timestamp)
                cms = TimestampClient.MetTijdstempelOfZonder(cms, opts.TsaUrl);
            return cms;
        };
    }

    private static byte[] BouwCms(byte[] data, Pkcs11Sessie sessie, Pkcs11Certificaat cert, SignOptions opts)
    {
        var signercert = new X509CertificateParser().ReadCertificate(cert.Certificaat.RawData);
        // The ESS attribute binds the signature to the certificate through a SHA-256 hash of its
        // full DER encoding.
        byte[] certHash = Sha256(cert.Certificaat.RawData);
        var scv2 = new SigningCertificateV2(new[] { new EssCertIDv2(certHash) });
        var vec = new Asn1EncodableVector();
        vec.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
            new DerSet(scv2)));
        var attrs = new AttributeTable(vec);
        var gen = new CmsSignedDataGenerator();
        // The default generator adds its standard signed attributes next to the given
        // signing-certificate attribute.
        var signerBuilder = new SignerInfoGeneratorBuilder().WithSignedAttributeGenerator(
            new DefaultSignedAttributeTableGenerator(attrs));
        // KaartFabriek makes the signature value come from the token instead of a software key.
        gen.AddSignerInfoGenerator(signerBuilder.Build(new KaartFabriek(sessie, cert), signercert));
        var certs = new List<X509Certificate> { signercert };
        foreach (X509Certificate x in Keten(cert)) certs.Add(x);
        gen.AddCertificates(CollectionUtilities.CreateStore(certs));
        // With false, the content is not embedded, so the CMS is detached and signs only the
        // ByteRange bytes passed in as data.
        CmsSignedData signed = gen.Generate(new CmsProcessableByteArray(data), false);
        return signed.GetEncoded();
    }

    private static List<X509Certificate> Keten(Pkcs11Certificaat cert)
    {
        var extra = new List<X509Certificate>();
        try
        {
            // The chain is built by the platform store with revocation checking off; element 0 is
            // the signer itself, hence the loop starts at 1.
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(cert.Certificaat!);
            var p = new X509CertificateParser();
            for (int i = 1; i < chain.ChainElements.Count; i++)
                extra.Add(p.ReadCertificate(chain.ChainElements[i].Certificate.RawData));
        }
        catch (Exception)
        {
            // keten is optioneel
        }
        // Any exception while building or parsing gives the certificates collected so far,
        // possibly none, and signing goes on.
        return extra;
    }

    private static byte[] Sha256(byte[] data)
    {
        var d = new Sha256Digest();
        d.BlockUpdate(data, 0, data.Length);
        var o = new byte[d.GetDigestSize()];
        d.DoFinal(o, 0);
        return o;
    }

    /// <summary>Handtekeningfabriek die een <see cref="KaartRekenaar"/> levert.</summary>
    private sealed class KaartFabriek : ISignatureFactory
    {
        private readonly Pkcs11Sessie _sessie;
        private readonly Pkcs11Certificaat _cert;
        public KaartFabriek(Pkcs11Sessie s, Pkcs11Certificaat c) { _sessie = s; _cert = c; }
        /// <summary>
        /// The identifier has NULL parameters and is written into the SignerInfo as the signature
        /// algorithm.
        /// </summary>
        public object AlgorithmDetails => new AlgorithmIdentifier(
            PkcsObjectIdentifiers.Sha256WithRsaEncryption, DerNull.Instance);
        /// <summary>
        /// Each signature gets a fresh calculator, so buffers are never shared between calls.
        /// </summary>
        public IStreamCalculator<IBlockResult> CreateCalculator() => new KaartRekenaar(_sessie, _cert);
    }

    /// <summary>Verzamelt de te tekenen SignedAttrs-bytes en laat die door het token ondertekenen.</summary>
    private sealed class KaartRekenaar : IStreamCalculator<IBlockResult>
    {
        private readonly Pkcs11Sessie _sessie;
        private readonly Pkcs11Certificaat _cert;
        /// <summary>
        /// Gathers the bytes BouncyCastle writes to Stream before it calls GetResult.
        /// </summary>
        private readonly MemoryStream _buffer = new MemoryStream();
        public KaartRekenaar(Pkcs11Sessie s, Pkcs11Certificaat c) { _sessie = s; _cert = c; }
        public Stream Stream => _buffer;
        public IBlockResult GetResult()
        {
            // The hash is computed here in software, so only the DigestInfo bytes are sent to the
            // token.
            byte[] hash = Sha256(_buffer.ToArray());
            // DigestInfo { SHA-256, hash } is wat het token ondertekent.
            byte[] digestInfo = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256, DerNull.Instance),
                hash).GetDerEncoded();
            // The certificate's Id tells the session which key on the token to use.
            byte[] signature = _sessie.Teken(digestInfo, _cert.Id);
            return new KaartResultaat(signature);
        }
    }

    /// <summary>De handtekening-resultaatklasse.</summary>
    private sealed class KaartResultaat : IBlockResult
    {
        private readonly byte[] _bytes;
        public KaartResultaat(byte[] bytes) => _bytes = bytes;
        public byte[] Collect() => _bytes;
        /// <summary>
        /// The caller's buffer must have room for the whole signature from off onward.
        /// </summary>
        public int Collect(byte[] buf, int off) { _bytes.CopyTo(buf, off); return _bytes.Length; }
        public int Collect(Span<byte> output) { _bytes.CopyTo(output); return _bytes.Length; }
        /// <summary>
        /// The result is already complete, so the maximum length equals its actual length.
        /// </summary>
        public int GetMaxResultLength() => _bytes.Length;
    }
}

/// <summary>
/// Teksten voor het pincodevenster bij een token-handtekening.
/// </summary>
public sealed class PinTeksten
{
    /// <summary>
    /// Public fields with Dutch defaults, which a caller can overwrite to change the dialog's
    /// wording.
    /// </summary>
    public string Titel = "Pincode van uw certificaat";

    public string Uitleg = "Uw handtekening wordt op de kaart gezet. De pincode blijft op deze pc en wordt nergens bewaard.";

    public string Kaart = "Kaart";

    public string Certificaat = "Certificaat";

    public string Geldig = "Geldig tot";

    public string Pincode = "Pincode";

    public string Ok = "Onderteken";

    public string Annuleren = "Annuleren";

    public string Tonen = "Pincode tonen";

    public string TeKort = "De pincode is te kort.";

    /// <summary>
    /// The retry warnings and the blocked message are plain strings; this class holds no retry
    /// count of its own.
    /// </summary>
    public string LaatstePoging = "Let op: dit is de laatste poging. Bij een fout wordt de kaart geblokkeerd.";

    public string WeinigOver = "Let op: er zijn nog maar weinig pogingen over voordat de kaart blokkeert.";

    public string Geblokkeerd = "De kaart is geblokkeerd. Deblokkeer hem met de PUK-code van uw uitgever.";

    public string EenmaligPerStapel = "U wordt hier één keer om gevraagd; alle documenten in deze reeks worden daarna ondertekend.";

    public string ProfielVeilig = "beveiligd profiel";

    public string ProfielGewoon = "standaardprofiel";
}
