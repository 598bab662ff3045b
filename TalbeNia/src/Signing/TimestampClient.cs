using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Tijdstempel op een bestaande CMS-handtekening.
    ///
    /// De tijdstempel hangt als een ongetekend kenmerk (unsigned attribute id-aa-signatureTimeStampToken)
    /// aan het SignerInfo-record van het bestaande CMS-blok. Dat kenmerk wordt toegevoegd
    /// NA het ondertekenen; het raakt de handtekening zelf niet.
    /// </summary>
    public static class TimestampClient
    {
        /// <summary>
        /// Catches every failure, including a malformed CMS block, not only an unreachable TSA.
        /// With the switch off the exception is rethrown and LaatsteTerugval keeps its earlier
        /// value.
        /// </summary>
        public static byte[] MetTijdstempelOfZonder(byte[] p7, string tsaUrl)
        {
            try
            {
                byte[] r = AddSignatureTimestamp(p7, tsaUrl);
                // Cleared only on success, so a non-empty value always describes the most recent
                // fallback.
                LaatsteTerugval = "";
                return r;
            }
            catch (Exception e)
            {
                if (!TerugvalZonderTijdstempel) throw;
                LaatsteTerugval = e.Message;
                // The fallback returns the caller's input array unchanged, with no timestamp
                // attribute.
                return p7;
            }
        }

        /// <summary>
        /// Voeg een RFC 3161-tijdstempel toe als ongetekend kenmerk op het eerste SignerInfo-record.
        /// De handtekening zelf blijft ongewijzigd.
        /// </summary>
        public static byte[] AddSignatureTimestamp(byte[] p7, string tsaUrl)
        {
            CmsSignedData sd = new CmsSignedData(p7);
            SignerInformation primary = null;
            // Only the first signer is used. The rebuilt store further down holds this one record
            // alone, so any later SignerInfo records are not carried over.
            foreach (SignerInformation si in sd.GetSignerInfos().GetSigners()) { primary = si; break; }
            if (primary == null) throw new Exception("Geen SignerInfo in het CMS-blok");

            // De tijdstempel wordt gebonden aan de SHA-256-hash van de
            // handtekeningwaarde van het SignerInfo-record.
            byte[] sigBytes = primary.GetSignature();
            // This SHA-256 digest must match TspAlgorithms.Sha256 in RequestToken. The TSA imprint
            // is 32 bytes of the signature value, not of the document.
            byte[] digest;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                digest = sha.ComputeHash(sigBytes);

            byte[] tokenDer = RequestToken(digest, tsaUrl);

            // attribute-waarde is een SET van TimeStampToken-ContentInfo-waarden
            Org.BouncyCastle.Asn1.Cms.Attribute stAttr = new Org.BouncyCastle.Asn1.Cms.Attribute(
                PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                new DerSet(Asn1Object.FromByteArray(tokenDer)));

            // Existing unsigned attributes are copied first so that earlier ones survive. The
            // timestamp is appended after them.
            Asn1EncodableVector uv = new Asn1EncodableVector();
            AttributeTable existingUnsigned = primary.UnsignedAttributes;
            if (existingUnsigned != null)
                foreach (object o in existingUnsigned.ToAsn1EncodableVector())
                    uv.Add((Asn1Encodable)o);
            uv.Add(stAttr);

            // Only unsigned attributes change, so the signed attributes and signature value, and
            // with them the signature's validity, stay intact.
            SignerInformation newSig = SignerInformation.ReplaceUnsignedAttributes(
                primary, new AttributeTable(uv));

            // nieuwe SignerInfo-collectie — alleen het eerste record
            List<SignerInformation> signers = new List<SignerInformation>();
            signers.Add(newSig);
            SignerInformationStore newStore = new SignerInformationStore(signers);

            // vervang de ondertekenaars
            CmsSignedData newSd = CmsSignedData.ReplaceSigners(sd, newStore);

            // The result is re-encoded as DER, so its bytes can differ from the input even apart
            // from the added attribute.
            return newSd.GetEncoded("DER");
        }

        public static byte[] RequestToken(byte[] digest32, string tsaUrl)
        {
            TimeStampRequestGenerator g = new TimeStampRequestGenerator();
            // Asks the TSA to include its certificate in the token so the timestamp can be checked
            // later without fetching it.
            g.SetCertReq(true);
            // A fresh random 64-bit nonce per request lets Validate reject a reply that belongs to
            // another request.
            BigInteger nonce = new BigInteger(64, new SecureRandom());
            TimeStampRequest req = g.Generate(TspAlgorithms.Sha256, digest32, nonce);
            byte[] reqDer = req.GetEncoded();

            byte[] respDer = HttpPost(tsaUrl, reqDer, "application/timestamp-query");
            TimeStampResponse resp = new TimeStampResponse(respDer);
            // Validate throws if the response does not match this request. Only afterwards is a
            // missing token treated as a TSA refusal with its status.
            resp.Validate(req);
            if (resp.TimeStampToken == null)
                throw new Exception("TSA gaf geen token (status " + resp.Status + "): " + resp.GetStatusString());
            return resp.TimeStampToken.GetEncoded();
        }

        static byte[] HttpPost(string url, byte[] body, string ct)
        {
            HttpWebRequest h = (HttpWebRequest)WebRequest.Create(url);
            h.Method = "POST";
            h.ContentType = ct;
            h.ContentLength = body.Length;
            // 10000 ms applies both to getting a response and to each read or write. A non-success
            // HTTP status surfaces as a WebException from GetResponse.
            h.Timeout = 10000;
            h.ReadWriteTimeout = 10000;
            using (Stream s = h.GetRequestStream()) { s.Write(body, 0, body.Length); }
            using (HttpWebResponse resp = (HttpWebResponse)h.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            { s.CopyTo(ms); return ms.ToArray(); }
        }

        /// <summary>
        /// Schakelaar om zonder tijdstempel door te gaan als de TSA niet bereikbaar is.
        ///
        /// Standaard false: dan wordt de fout doorgegeven. Een aanroeper die het echt wil,
        /// zet het hier op true.
        /// </summary>
        public static bool TerugvalZonderTijdstempel = false;

        /// <summary>
        /// Melding van <c>MetTijdstempelOfZonder</c>: de gevangen uitzondering als de TSA niet bereikbaar was.
        /// </summary>
        public static string LaatsteTerugval = "";
    }
}
