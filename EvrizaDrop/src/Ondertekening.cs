using System;
using System.Collections.Generic;
using TalbeNia.Signing;

namespace Evriza.Drop
{
    /// <summary>
    /// Digital signing of the results of a round with the certificate on a smart card (PKCS#11):
    /// the set names the certificate by its thumbprint, the card is unlocked once for the whole
    /// batch and every file is signed in place.
    /// </summary>
    public static class Ondertekening
    {
        /// <summary>De uitkomst van een ondertekenronde.</summary>
        public sealed class Resultaat
        {
            public int Ondertekend;
            public int Mislukt;
            public string Melding = "";
            /// <summary>De gebruiker brak de pincodevraag af, of de kaart is geblokkeerd.</summary>
            public bool Afgebroken;
        }

        /// <summary>Deze versie kan ondertekenen; of het mag, zegt de licentie.</summary>
        public static bool InDezeVersie => true;

        /// <summary>De set vraagt om ondertekenen en de licentie staat het toe.</summary>
        public static bool Gevraagd(BriefpapierSet set) => set != null && InDezeVersie && set.OndertekentEcht();

        /// <summary>
        /// Zoekt vóór de ronde het certificaat met de vingerafdruk van de set op de aangesloten kaarten.
        /// Geeft een fouttekst, of null als het certificaat er is.
        /// </summary>
        public static string Vooraf(BriefpapierSet set, out Pkcs11Certificaat cert)
        {
            cert = null;
            string gezocht = (set.Vingerafdruk ?? "").Replace(":", "").Replace(" ", "").Trim();
            if (gezocht.Length == 0)
                return Taal.F("The set “{0}” signs, but no certificate has been chosen for it.", set.Naam);
            List<Pkcs11Certificaat> lijst;
            try { lijst = KaartOndertekening.Beschikbaar(); }
            catch (Exception e) { return Taal.F("The card can't be read: {0}", e.Message); }
            foreach (var c in lijst)
                if (c.Certificaat != null && string.Equals(c.Certificaat.Thumbprint, gezocht, StringComparison.OrdinalIgnoreCase))
                {
                    cert = c;
                    return null;
                }
            return Taal.F("The certificate of the set “{0}” was not found. Is the card inserted?", set.Naam);
        }

        /// <summary>
        /// Ontgrendelt de kaart één keer en ondertekent elk bestand ter plekke. Een tijdstempel
        /// komt van de TSA (EVRIZA_TSA wijst een andere aan); is die niet bereikbaar, dan wordt
        /// zonder tijdstempel ondertekend en zegt de melding dat.
        /// </summary>
        public static Resultaat Onderteken(List<string> bestanden, BriefpapierSet set, Pkcs11Certificaat cert, IPinVrager pinvrager)
        {
            var r = new Resultaat();
            try
            {
                using (var kaart = new KaartOndertekening(cert))
                {
                    if (!kaart.Ontgrendel(pinvrager))
                    {
                        r.Afgebroken = true;
                        r.Mislukt = bestanden.Count;
                        r.Melding = Taal.T("Signing was cancelled; the documents were saved unsigned.");
                        return r;
                    }
                    TimestampClient.TerugvalZonderTijdstempel = true;
                    string tsa = Environment.GetEnvironmentVariable("EVRIZA_TSA");
                    string zonderTijd = "";
                    foreach (var b in bestanden)
                    {
                        try
                        {
                            var opties = new SignOptions { Reason = set.Reden ?? "" };
                            if (!string.IsNullOrEmpty(tsa)) opties.TsaUrl = tsa;
                            kaart.OndertekenBestand(b, null, opties);
                            r.Ondertekend++;
                            if (TimestampClient.LaatsteTerugval.Length > 0) zonderTijd = TimestampClient.LaatsteTerugval;
                        }
                        catch (Exception e)
                        {
                            r.Mislukt++;
                            r.Melding = Taal.F("Signing failed: {0}", e.Message);
                            Logboek.Uitzondering("ondertekenen", e);
                        }
                    }
                    if (zonderTijd.Length > 0 && r.Melding.Length == 0)
                        r.Melding = Taal.F("Signed without a timestamp; the timestamp server could not be reached ({0}).", zonderTijd);
                }
            }
            catch (Exception e)
            {
                r.Mislukt = bestanden.Count - r.Ondertekend;
                r.Melding = Taal.F("Signing failed: {0}", e.Message);
            }
            return r;
        }
    }
}
