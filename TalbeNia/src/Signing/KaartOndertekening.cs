/*
 * Signs PDFs with a key held on a PKCS#11 card. Beschikbaar lists certificates, and the
 * constructor opens a session for the chosen one. Ontgrendel then logs in with a PIN from an
 * IPinVrager. Onderteken and OndertekenBestand pass that logged-in session to PadesSigner through
 * Pkcs11Cms. The session is the only mutable state: Hersessie replaces it after a wrong PIN, and
 * Dispose closes it. BestandIsVersleuteld is a separate byte-level check that needs no session.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalbeNia.Signing
{
    /// <summary>
    /// Signs with a smart card: the user picks a certificate and enters the PIN.
    /// The key stays on the card.
    /// </summary>
    public sealed class KaartOndertekening : IDisposable
    {
        /// <summary>
        /// Replaced by Hersessie and set to null by Dispose; once null, Ontgrendeld reports false.
        /// </summary>
        Pkcs11Sessie _sessie;
        readonly Pkcs11Certificaat _cert;
        readonly string _pkcs11Pad;

        public bool Ontgrendeld { get { return _sessie != null && _sessie.Ingelogd; } }

        public static List<Pkcs11Certificaat> Beschikbaar(string pad = null)
        {
            return Pkcs11Sessie.Certificaten(pad);
        }

        /// <summary>Looks for "/Encrypt" in the file; false when the file cannot be read.</summary>
        public static bool BestandIsVersleuteld(string pad)
        {
            try
            {
                var patroon = System.Text.Encoding.ASCII.GetBytes("/Encrypt");
                using (var f = System.IO.File.OpenRead(pad))
                {
                var buf = new byte[64 * 1024]; var rest = 0;
                for (;;)
                {
                    var n = f.Read(buf, rest, buf.Length - rest);
                    // Reaching the end of the file without a match gives false.
                    if (n <= 0) return false;
                    var tot = rest + n;
                    for (var i = 0; i + patroon.Length <= tot; i++)
                    {
                        int j = 0;
                        for (; j < patroon.Length && buf[i + j] == patroon[j]; j++) { }
                        if (j == patroon.Length) return true;
                    }
                    // The last seven bytes (pattern length minus one) move to the buffer start. A
                    // "/Encrypt" split across two reads, such as "/Encr" then "ypt", is still
                    // found.
                    rest = patroon.Length - 1; if (rest > tot) rest = tot;
                    Buffer.BlockCopy(buf, tot - rest, buf, 0, rest);
                }
                }
            }
            catch (Exception) { return false; }
        }

        public KaartOndertekening(Pkcs11Certificaat cert, string pkcs11Pad = null)
        {
            // A null certificate is rejected with code 0 before any session is opened.
            if (cert == null) throw new Pkcs11Exception("Geen certificaat gekozen", 0);
            _cert = cert;
            _pkcs11Pad = pkcs11Pad;
            _sessie = Pkcs11Sessie.Open(cert, pkcs11Pad);
        }

        /// <summary>
        /// Asks for the PIN and logs in, at most three times. Returns false when the user
        /// cancels or the PIN is blocked.
        /// </summary>
        public bool Ontgrendel(IPinVrager vrager, PinTeksten teksten = null)
        {
            if (Ontgrendeld) return true;
            if (vrager == null) throw new ArgumentNullException("vrager");
            teksten = teksten ?? new PinTeksten();

            // Each attempt checks the blocked flag before prompting. Any Pkcs11Exception that is
            // neither blocked nor wrong PIN is rethrown. After a third wrong PIN the loop ends and
            // false is returned.
            for (var poging = 0; poging < 3; poging++)
            {
                var tok = _sessie.Token;
                if (tok != null && tok.PinGeblokkeerd)
                {
                    vrager.Melding(teksten.Geblokkeerd, teksten.Titel);
                    return false;
                }

                var pin = vrager.Vraag(tok, _cert);
                if (pin == null) return false;                     // user cancelled
                try { _sessie.Login(pin); return true; }
                catch (Pkcs11Exception e)
                {
                    if (e.Geblokkeerd) { vrager.Melding(teksten.Geblokkeerd, teksten.Titel); return false; }
                    if (!e.VerkeerdePin) throw;
                    // After a wrong PIN the next attempt runs on a newly opened session.
                    Hersessie();
                }
            }
            return false;
        }

        // Closes the session and opens a new one for the same certificate.
        void Hersessie()
        {
            // Errors while closing the old session are ignored, so the new session still opens.
            try { _sessie.Dispose(); } catch (Exception) { }
            _sessie = Pkcs11Sessie.Open(_cert, _pkcs11Pad);
        }

        public byte[] Onderteken(byte[] pdf, SignOptions options = null)
        {
            if (!Ontgrendeld) throw new Pkcs11Exception("Kaart is niet ontgrendeld", 0);
            options = options ?? new SignOptions();
            // The default name is written into the caller's options object, not a copy.
            if (string.IsNullOrEmpty(options.Name)) options.Name = _cert.Naam;
            return PadesSigner.Sign(pdf, Pkcs11Cms.Maker(_sessie, _cert, options), options);
        }

        public void OndertekenBestand(string invoer, string uitvoer = null, SignOptions options = null)
        {
            var ondertekend = Onderteken(File.ReadAllBytes(invoer), options);
            // A null or empty output path overwrites the input file.
            File.WriteAllBytes(string.IsNullOrEmpty(uitvoer) ? invoer : uitvoer, ondertekend);
        }

        public void Dispose()
        {
            // A second call does nothing, because the session is cleared after closing.
            if (_sessie != null) { _sessie.Dispose(); _sessie = null; }
        }
    }
}
