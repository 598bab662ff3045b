/*
 * Implements the PDF Standard security handler: it derives a file key from a password and then
 * encrypts or decrypts strings and streams object by object. ForReading reads the /Encrypt
 * dictionary through the caller's resolve function and picks RC4, AES-128, AES-256 or
 * pass-through. It accepts the password only if it reproduces /U, either directly or after
 * recovering the user password from /O. ForWriting creates the key and a matching dictionary.
 * Either way the instance holds only the file key and method, and Decrypt and Encrypt derive a
 * per-object key from num and gen on every call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TalbeNia.Cos
{
    /// <summary>
    /// Standaard-beveiliging van PDF (filter /Standard): RC4 40/128 bit (R2/R3), AES-128 (V4/R4)
    /// en AES-256 (V5, R5 en R6). Leidt de sleutel af uit het wachtwoord en ontsleutelt of
    /// versleutelt strings en streams per object.
    /// </summary>
    public sealed class PdfCrypto
    {
        // De 32 opvulbytes uit de PDF-specificatie (algoritme 2).
        private static readonly byte[] Opvulling = {
            0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
            0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A };

        /// <summary>
        /// Identity passes data through unchanged; it is chosen when the stream crypt filter is
        /// Identity or has CFM None.
        /// </summary>
        private enum Methode { Rc4, Aes128, Aes256, Identity }

        /// <summary>
        /// For RC4 and AES-128 this holds the 5 to 16 byte output of Rc4Sleutel; for AES-256 it
        /// holds the 32-byte key unwrapped from /UE or /OE, or a random one when writing.
        /// </summary>
        private readonly byte[] _sleutel;
        private readonly Methode _methode;

        private PdfCrypto(byte[] sleutel, Methode methode)
        {
            _sleutel = sleutel;
            _methode = methode;
        }

        // ------------------------------------------------------------------ lezen

        /// <summary>
        /// Bouwt de ontsleuteling uit het /Encrypt-woordenboek; het wachtwoord mag het gebruikers- of
        /// eigenaarswachtwoord zijn. Fout wachtwoord: <see cref="PdfPasswordException"/>; andere
        /// beveiliging of revisie: <see cref="PdfVersleutelingNietOndersteund"/>.
        /// </summary>
        public static PdfCrypto ForReading(PdfDict encrypt, byte[] firstId, string password, Func<PdfObject, PdfObject> resolve)
        {
            // A missing /Filter is reported as "?" in the message.
            string filter = (resolve(encrypt.Get("Filter")) as PdfName)?.Value;
            if (filter != "Standard")
                throw new PdfVersleutelingNietOndersteund("Beveiliging /" + (filter ?? "?") + " wordt niet ondersteund");
            // Missing V, R or P default to 0, so a dictionary without V or R ends in the final
            // unsupported branch.
            int v = Getal(encrypt, "V", 0, resolve);
            int r = Getal(encrypt, "R", 0, resolve);
            int p = Getal(encrypt, "P", 0, resolve);
            byte[] o = Bytes(encrypt, "O", resolve);
            byte[] u = Bytes(encrypt, "U", resolve);
            // Metadata counts as encrypted unless /EncryptMetadata is explicitly the boolean
            // false; it only changes key derivation for R4 and above.
            bool metadata = !(resolve(encrypt.Get("EncryptMetadata")) is PdfBool mb) || mb.Value;
            password = password ?? "";
            firstId = firstId ?? Array.Empty<byte>();

            Methode methode;
            // /Length is given in bits and the default is 40 bits; for example /Length 128 becomes
            // 16 bytes.
            int lengte = Getal(encrypt, "Length", 40, resolve) / 8;
            if ((v == 1 || v == 2) && r >= 2 && r <= 3)
            {
                methode = Methode.Rc4;
                // V1 is always 40-bit, whatever /Length says.
                if (v == 1) lengte = 5;
            }
            else if ((v == 4 && r == 4) || (v == 5 && (r == 5 || r == 6)))
            {
                // Het cryptfilter van de streams bepaalt de methode; Decrypt kent het verschil tussen
                // string en stream niet.
                string naam = (resolve(encrypt.Get("StmF")) as PdfName)?.Value ?? "Identity";
                string cfm = "None";
                if (naam != "Identity")
                {
                    // Both /CF and the named entry are resolved; if either is absent or not a
                    // dictionary, the lookup yields null and the method throws.
                    PdfDict cf = (resolve(encrypt.Get("CF")) as PdfDict)?.Get(naam) is PdfObject f ? resolve(f) as PdfDict : null;
                    if (cf == null) throw new PdfVersleutelingNietOndersteund("Cryptfilter /" + naam + " ontbreekt");
                    cfm = (resolve(cf.Get("CFM")) as PdfName)?.Value ?? "None";
                    // For V4 the crypt filter's own /Length replaces the dictionary value.
                    if (v == 4 && cf.Get("Length") != null) lengte = Getal(cf, "Length", 16, resolve);
                }
                // V4 accepts only V2 (RC4) and AESV2, and V5 accepts only AESV3; any other pairing
                // throws.
                if (naam == "Identity" || cfm == "None") methode = Methode.Identity;
                else if (cfm == "V2" && v == 4) methode = Methode.Rc4;
                else if (cfm == "AESV2" && v == 4) methode = Methode.Aes128;
                else if (cfm == "AESV3" && v == 5) methode = Methode.Aes256;
                else throw new PdfVersleutelingNietOndersteund("Cryptfiltermethode /" + cfm + " wordt niet ondersteund");
                // /Length van een cryptfilter staat in bytes, soms toch in bits; AESV2 heeft altijd 16
                if (methode == Methode.Aes128) lengte = 16;
                else if (v == 4 && lengte > 16) lengte /= 8;
            }
            else throw new PdfVersleutelingNietOndersteund("Versleuteling V" + v + " R" + r + " wordt niet ondersteund");

            byte[] sleutel;
            // The V5 key is unwrapped from /UE or /OE, so the /Length computed above plays no
            // part.
            if (v == 5)
            {
                sleutel = SleutelAes256(password, r, o, u, Bytes(encrypt, "OE", resolve), Bytes(encrypt, "UE", resolve));
            }
            else
            {
                // Keeps the RC4 key length within 5 to 16 bytes; for example V2 with /Length 256
                // gives 32 bytes, which is clamped to 16.
                lengte = Math.Clamp(lengte, 5, 16);
                // The password is first treated as the user password; a null result means /U did
                // not match.
                sleutel = SleutelGebruiker(Latin(password), o, p, firstId, r, lengte, metadata, u);
                if (sleutel == null)
                {
                    // Eigenaarswachtwoord (algoritme 7): ontsleutel /O tot het gebruikerswachtwoord.
                    byte[] k = EigenaarSleutel(Latin(password), r, lengte);
                    byte[] gebruiker = (byte[])o.Clone();
                    // R2 undoes one RC4 pass. R3 and above undo the 20 passes in reverse order,
                    // using keys XOR 19 down to XOR 0. This mirrors ForWriting, which uses the
                    // plain key and then XOR 1 to 19.
                    if (r == 2) gebruiker = Rc4(k, gebruiker);
                    else
                        for (int i = 19; i >= 0; i--) gebruiker = Rc4(XorSleutel(k, i), gebruiker);
                    sleutel = SleutelGebruiker(gebruiker, o, p, firstId, r, lengte, metadata, u);
                }
            }
            // Reached when neither user nor owner check matched, including a null from
            // SleutelAes256.
            if (sleutel == null) throw new PdfPasswordException("Onjuist wachtwoord");
            return new PdfCrypto(sleutel, methode);
        }

        /// <summary>Sleutel uit het gebruikerswachtwoord (algoritme 2), of null als /U niet klopt (algoritme 6).</summary>
        private static byte[] SleutelGebruiker(byte[] pw, byte[] o, int p, byte[] id, int r, int lengte, bool metadata, byte[] u)
        {
            byte[] sleutel = Rc4Sleutel(pw, o, p, id, r, lengte, metadata);
            byte[] verwacht = BerekenU(sleutel, id, r);
            // R2 compares all 32 bytes. R3 and above compare only the first 16, because BerekenU
            // fills the rest with zeros.
            int n = r == 2 ? 32 : 16;
            // A /U that is too short counts as a wrong password rather than a structural error.
            if (u.Length < n) return null;
            for (int i = 0; i < n; i++)
                if (u[i] != verwacht[i]) return null;
            return sleutel;
        }

        /// <summary>AES-256 (R5/R6): probeer eerst als gebruikers-, dan als eigenaarswachtwoord.</summary>
        private static byte[] SleutelAes256(string password, int r, byte[] o, byte[] u, byte[] oe, byte[] ue)
        {
            byte[] pw = Aes256Wachtwoord(password, r);
            // /U and /O each hold a 32-byte hash, an 8-byte validation salt and an 8-byte key
            // salt.
            if (o.Length < 48 || u.Length < 48) throw new PdfException("/O of /U te kort");
            byte[] u48 = Deel(u, 0, 48);
            // The user check hashes with no extra data. The owner check at 172 appends the 48-byte
            // /U, so both checks follow the same layout.
            if (Gelijk(Hash2B(pw, Deel(u, 32, 8), Array.Empty<byte>(), r), Deel(u, 0, 32)))
                return AesZonderIv(Hash2B(pw, Deel(u, 40, 8), Array.Empty<byte>(), r), ue, false);
            if (Gelijk(Hash2B(pw, Deel(o, 32, 8), u48, r), Deel(o, 0, 32)))
                return AesZonderIv(Hash2B(pw, Deel(o, 40, 8), u48, r), oe, false);
            return null;
        }

        // ------------------------------------------------------------------ schrijven

        /// <summary>
        /// Maakt de versleuteling voor het wegschrijven en het bijbehorende /Encrypt-woordenboek.
        /// Sterkte 0 RC4 40 bit, 1 RC4 128 bit, 2 AES-128, 3 AES-256 (R5), 4 AES-256 (R6);
        /// permissions zijn de /P-vlaggen.
        /// </summary>
        public static PdfCrypto ForWriting(string userPassword, string ownerPassword, int strength, int permissions, byte[] firstId, out PdfDict encryptDict)
        {
            userPassword = userPassword ?? "";
            // zonder eigenaarswachtwoord geldt het gebruikerswachtwoord ook als eigenaarswachtwoord
            if (string.IsNullOrEmpty(ownerPassword)) ownerPassword = userPassword;
            firstId = firstId ?? Array.Empty<byte>();
            PdfDict d = new PdfDict();
            d.Set("Filter", new PdfName("Standard"));
            d.Set("P", new PdfNumber(permissions));
            PdfCrypto crypto;

            if (strength >= 3)
            {
                // Strength 3 selects R5; any strength above 3 selects R6.
                int r = strength == 3 ? 5 : 6;
                // The file key is random, and the passwords only wrap it in /UE and /OE.
                byte[] sleutel = RandomNumberGenerator.GetBytes(32);
                byte[] upw = Aes256Wachtwoord(userPassword, r), opw = Aes256Wachtwoord(ownerPassword, r);
                // The first 8 bytes of each salt serve for validation and the last 8 for key
                // wrapping. Appending all 16 to the 32-byte hash gives the 48-byte /U and /O.
                byte[] uZout = RandomNumberGenerator.GetBytes(16), oZout = RandomNumberGenerator.GetBytes(16);
                byte[] u = Samen(Hash2B(upw, Deel(uZout, 0, 8), Array.Empty<byte>(), r), uZout);
                byte[] ue = AesZonderIv(Hash2B(upw, Deel(uZout, 8, 8), Array.Empty<byte>(), r), sleutel, true);
                // The owner hashes include the finished /U, so /U must be built first.
                byte[] o = Samen(Hash2B(opw, Deel(oZout, 0, 8), u, r), oZout);
                byte[] oe = AesZonderIv(Hash2B(opw, Deel(oZout, 8, 8), u, r), sleutel, true);
                // /Perms: P, vier keer FF, 'T' (metadata versleuteld), "adb" en vier willekeurige bytes
                byte[] perms = new byte[16];
                // /P is stored as a little-endian 32-bit value, so it is reversed on big-endian
                // hosts.
                BitConverter.GetBytes(permissions).CopyTo(perms, 0);
                if (!BitConverter.IsLittleEndian) Array.Reverse(perms, 0, 4);
                for (int i = 4; i < 8; i++) perms[i] = 0xFF;
                perms[8] = (byte)'T'; perms[9] = (byte)'a'; perms[10] = (byte)'d'; perms[11] = (byte)'b';
                RandomNumberGenerator.GetBytes(4).CopyTo(perms, 12);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = sleutel;
                    // Exactly one 16-byte block is encrypted with the file key, so ECB without
                    // padding suffices.
                    perms = aes.EncryptEcb(perms, PaddingMode.None);
                }
                d.Set("V", new PdfNumber(5));
                d.Set("R", new PdfNumber(r));
                d.Set("Length", new PdfNumber(256));
                d.Set("O", new PdfString(o, true));
                d.Set("U", new PdfString(u, true));
                d.Set("OE", new PdfString(oe, true));
                d.Set("UE", new PdfString(ue, true));
                d.Set("Perms", new PdfString(perms, true));
                // Unlike /Length above, which is in bits, the crypt filter length is given in
                // bytes.
                ZetCryptfilter(d, "AESV3", 32);
                crypto = new PdfCrypto(sleutel, Methode.Aes256);
            }
            else
            {
                // Strength 0 gives R2 with V1 and 40 bits, strength 1 gives R3 with V2, and
                // strength 2 gives R4 with V4.
                int r = strength == 0 ? 2 : strength == 1 ? 3 : 4;
                int lengte = strength == 0 ? 5 : 16;
                byte[] upw = Latin(userPassword);
                // /O (algoritme 3): het opgevulde gebruikerswachtwoord, versleuteld met de eigenaarssleutel
                byte[] k = EigenaarSleutel(Latin(ownerPassword), r, lengte);
                // Because the owner key only encrypts the padded user password, ForReading can
                // recover the user password from /O.
                byte[] o = Rc4(k, Opvul(upw));
                if (r >= 3)
                    for (int i = 1; i <= 19; i++) o = Rc4(XorSleutel(k, i), o);
                // Metadata is always encrypted here, so no FF bytes are appended during key
                // derivation.
                byte[] sleutel = Rc4Sleutel(upw, o, permissions, firstId, r, lengte, true);
                d.Set("V", new PdfNumber(strength == 0 ? 1 : strength == 1 ? 2 : 4));
                d.Set("R", new PdfNumber(r));
                d.Set("Length", new PdfNumber(lengte * 8));
                d.Set("O", new PdfString(o, true));
                d.Set("U", new PdfString(BerekenU(sleutel, firstId, r), true));
                if (strength == 2) ZetCryptfilter(d, "AESV2", 16);
                // AES-128 still uses the algorithm-2 key; only ObjectSleutel and the cipher
                // differ.
                crypto = new PdfCrypto(sleutel, strength == 2 ? Methode.Aes128 : Methode.Rc4);
            }
            encryptDict = d;
            return crypto;
        }

        /// <summary>
        /// Registers a single filter, StdCF, for both streams and strings; ForReading only consults
        /// /StmF.
        /// </summary>
        private static void ZetCryptfilter(PdfDict d, string cfm, int lengte)
        {
            PdfDict std = new PdfDict();
            std.Set("CFM", new PdfName(cfm));
            std.Set("AuthEvent", new PdfName("DocOpen"));
            std.Set("Length", new PdfNumber(lengte));
            PdfDict cf = new PdfDict();
            cf.Set("StdCF", std);
            d.Set("CF", cf);
            d.Set("StmF", new PdfName("StdCF"));
            d.Set("StrF", new PdfName("StdCF"));
        }

        // ------------------------------------------------------------------ strings en streams

        /// <summary>Ontsleutelt een string of stream van object num/gen.</summary>
        public byte[] Decrypt(byte[] data, int num, int gen)
        {
            // Null and Identity data are returned as the same array.
            if (_methode == Methode.Identity || data == null) return data;
            byte[] k = ObjectSleutel(num, gen);
            if (_methode == Methode.Rc4) return Rc4(k, data);
            // AES: de eerste 16 bytes zijn de IV; te kort of geen veelvoud van 16 -> leeg
            if (data.Length < 32 || data.Length % 16 != 0) return Array.Empty<byte>();
            using (Aes aes = Aes.Create())
            {
                aes.Key = k;
                // PKCS7 padding is stripped; DecryptCbc throws a CryptographicException when the
                // padding is invalid.
                return aes.DecryptCbc(new ReadOnlySpan<byte>(data, 16, data.Length - 16),
                    new ReadOnlySpan<byte>(data, 0, 16), PaddingMode.PKCS7);
            }
        }

        /// <summary>Versleutelt een string of stream van object num/gen (AES met willekeurige IV vooraan).</summary>
        public byte[] Encrypt(byte[] data, int num, int gen)
        {
            if (_methode == Methode.Identity || data == null) return data;
            byte[] k = ObjectSleutel(num, gen);
            if (_methode == Methode.Rc4) return Rc4(k, data);
            // Each call draws a fresh IV. The output grows by 16 IV bytes plus 1 to 16 padding
            // bytes, so 10 bytes of input become 32.
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = k;
                return Samen(iv, aes.EncryptCbc(data, iv, PaddingMode.PKCS7));
            }
        }

        /// <summary>Sleutel per object (algoritme 1); AES-256 gebruikt de bestandssleutel zelf.</summary>
        private byte[] ObjectSleutel(int num, int gen)
        {
            if (_methode == Methode.Aes256) return _sleutel;
            int n = _sleutel.Length;
            // The buffer holds the file key, then the low 3 bytes of num and the low 2 bytes of
            // gen, each little-endian, then "sAlT" for AES-128.
            byte[] b = new byte[n + 5 + (_methode == Methode.Aes128 ? 4 : 0)];
            _sleutel.CopyTo(b, 0);
            b[n] = (byte)num; b[n + 1] = (byte)(num >> 8); b[n + 2] = (byte)(num >> 16);
            b[n + 3] = (byte)gen; b[n + 4] = (byte)(gen >> 8);
            if (_methode == Methode.Aes128) Encoding.ASCII.GetBytes("sAlT").CopyTo(b, n + 5);
            // The MD5 result is truncated to key length plus 5, capped at 16. A 5-byte key gives a
            // 10-byte object key; a 16-byte key gives 16.
            return Deel(MD5.HashData(b), 0, Math.Min(n + 5, 16));
        }

        // ------------------------------------------------------------------ algoritmen R2-R4

        /// <summary>Algoritme 2: bestandssleutel uit het (opgevulde) gebruikerswachtwoord.</summary>
        private static byte[] Rc4Sleutel(byte[] pw, byte[] o, int p, byte[] id, int r, int lengte, bool metadata)
        {
            // P is appended as 4 little-endian bytes; negative flag values keep their
            // two's-complement bits.
            byte[] pb = { (byte)p, (byte)(p >> 8), (byte)(p >> 16), (byte)(p >> 24) };
            // The hash input is the padded password, at most 32 bytes of /O, the P bytes and the
            // first file ID.
            byte[] invoer = Samen(Opvul(pw), Deel(o, 0, Math.Min(32, o.Length)), pb, id);
            if (r >= 4 && !metadata) invoer = Samen(invoer, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            byte[] h = MD5.HashData(invoer);
            // R3 and above rehash 50 times, each time over only the first lengte bytes.
            if (r >= 3)
                for (int i = 0; i < 50; i++) h = MD5.HashData(Deel(h, 0, lengte));
            return Deel(h, 0, lengte);
        }

        /// <summary>Algoritme 4 (R2) en 5 (R3+): de waarde van /U.</summary>
        private static byte[] BerekenU(byte[] sleutel, byte[] id, int r)
        {
            // R2: /U is the padding constant encrypted with the file key.
            if (r == 2) return Rc4(sleutel, Opvulling);
            // R3 and above: MD5 of the padding and the ID, then 20 RC4 passes, the later ones with
            // keys XOR 1 to 19. Sixteen zero bytes then fill /U to 32.
            byte[] u = Rc4(sleutel, MD5.HashData(Samen(Opvulling, id)));
            for (int i = 1; i <= 19; i++) u = Rc4(XorSleutel(sleutel, i), u);
            return Samen(u, new byte[16]);
        }

        /// <summary>Algoritme 3, stap a-d: RC4-sleutel uit het eigenaarswachtwoord.</summary>
        private static byte[] EigenaarSleutel(byte[] pw, int r, int lengte)
        {
            byte[] h = MD5.HashData(Opvul(pw));
            if (r >= 3)
                for (int i = 0; i < 50; i++) h = MD5.HashData(h);
            return Deel(h, 0, lengte);
        }

        private static byte[] Opvul(byte[] pw)
        {
            byte[] b = new byte[32];
            // Longer passwords are cut to 32 bytes. A 5-byte password keeps its 5 bytes, followed
            // by the first 27 padding bytes.
            int n = Math.Min(32, pw.Length);
            Array.Copy(pw, b, n);
            Array.Copy(Opvulling, 0, b, n, 32 - n);
            return b;
        }

        private static byte[] XorSleutel(byte[] k, int i)
        {
            byte[] b = new byte[k.Length];
            // With i = 0 the copy equals the key, which is why the reverse loop in ForReading
            // stops at 0.
            for (int j = 0; j < k.Length; j++) b[j] = (byte)(k[j] ^ i);
            return b;
        }

        /// <summary>RC4 (niet in .NET aanwezig).</summary>
        private static byte[] Rc4(byte[] sleutel, byte[] data)
        {
            byte[] s = new byte[256];
            for (int i = 0; i < 256; i++) s[i] = (byte)i;
            // Key scheduling permutes the 256-entry state with the key repeated cyclically.
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + sleutel[i % sleutel.Length]) & 0xFF;
                (s[i], s[j]) = (s[j], s[i]);
            }
            byte[] uit = new byte[data.Length];
            // The keystream is XORed byte by byte, so the same call both encrypts and decrypts.
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 0xFF;
                j = (j + s[i]) & 0xFF;
                (s[i], s[j]) = (s[j], s[i]);
                uit[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 0xFF]);
            }
            return uit;
        }

        // ------------------------------------------------------------------ algoritmen R5/R6

        /// <summary>Wachtwoord als UTF-8, hoogstens 127 bytes; R6 normaliseert eerst (SASLprep, NFKC).</summary>
        private static byte[] Aes256Wachtwoord(string pw, int r)
        {
            // R6 applies only Unicode NFKC here; R5 uses the UTF-8 bytes as given.
            if (r == 6) pw = pw.Normalize(NormalizationForm.FormKC);
            byte[] b = Encoding.UTF8.GetBytes(pw);
            // UTF-8 bytes beyond 127 are dropped, even when that splits a multi-byte character.
            return b.Length > 127 ? Deel(b, 0, 127) : b;
        }

        /// <summary>Hash van R5 (SHA-256) en algoritme 2.B van R6.</summary>
        private static byte[] Hash2B(byte[] pw, byte[] zout, byte[] udata, int r)
        {
            // SHA-256 over password, salt and extra data; R5 uses this hash directly.
            byte[] k = SHA256.HashData(Samen(pw, zout, udata));
            if (r == 5) return k;
            using (Aes aes = Aes.Create())
            {
                for (int ronde = 0; ; ronde++)
                {
                    byte[] blok = Samen(pw, k, udata);
                    // Repeating the block 64 times makes the length a multiple of 16, as
                    // encryption without padding requires.
                    byte[] k1 = new byte[blok.Length * 64];
                    for (int i = 0; i < 64; i++) blok.CopyTo(k1, i * blok.Length);
                    // The first 16 bytes of k are the AES-128 key and the next 16 the IV; k is
                    // always at least 32 bytes.
                    aes.Key = Deel(k, 0, 16);
                    byte[] e = aes.EncryptCbc(k1, Deel(k, 16, 16), PaddingMode.None);
                    int som = 0;
                    // The sum of the first 16 ciphertext bytes modulo 3 picks SHA-256, SHA-384 or
                    // SHA-512. k is therefore 32, 48 or 64 bytes long.
                    for (int i = 0; i < 16; i++) som += e[i];
                    k = (som % 3) switch
                    {
                        0 => SHA256.HashData(e),
                        1 => SHA384.HashData(e),
                        _ => SHA512.HashData(e),
                    };
                    // At least 64 rounds run; after that the loop stops once the last byte of e is
                    // at most round minus 31. At round 63, for example, that means a last byte of
                    // 32 or less.
                    if (ronde >= 63 && e[e.Length - 1] <= ronde + 1 - 32) break;
                }
            }
            // Only the first 32 bytes are returned, whichever hash ran last.
            return Deel(k, 0, 32);
        }

        /// <summary>AES-256-CBC met een IV van nullen en zonder opvulling (voor /UE en /OE).</summary>
        private static byte[] AesZonderIv(byte[] sleutel, byte[] data, bool versleutel)
        {
            // Decryption reads only the first 32 bytes; encrypting a 32-byte key yields exactly
            // 32.
            if (data.Length < 32) throw new PdfException("/OE of /UE te kort");
            using (Aes aes = Aes.Create())
            {
                aes.Key = sleutel;
                return versleutel ? aes.EncryptCbc(data, new byte[16], PaddingMode.None)
                                  : aes.DecryptCbc(Deel(data, 0, 32), new byte[16], PaddingMode.None);
            }
        }

        // ------------------------------------------------------------------ hulpjes

        private static int Getal(PdfDict d, string sleutel, int standaard, Func<PdfObject, PdfObject> resolve)
        {
            PdfObject o = d.Get(sleutel);
            // A non-number falls back to the default, and Int truncates any fraction.
            return o != null && resolve(o) is PdfNumber n ? n.Int : standaard;
        }

        private static byte[] Bytes(PdfDict d, string sleutel, Func<PdfObject, PdfObject> resolve)
        {
            PdfObject o = d.Get(sleutel);
            // Missing entries become empty arrays, so later length checks fail instead of
            // dereferencing null.
            return o != null && resolve(o) is PdfString s ? s.Bytes : Array.Empty<byte>();
        }

        /// <summary>Wachtwoord van R2-R4 (PDFDocEncoding, hier als Latin-1).</summary>
        private static byte[] Latin(string s) => Encoding.Latin1.GetBytes(s);

        private static byte[] Deel(byte[] b, int start, int lengte)
        {
            byte[] uit = new byte[lengte];
            // Throws if start plus length exceeds the source array.
            Array.Copy(b, start, uit, 0, lengte);
            return uit;
        }

        private static byte[] Samen(params byte[][] delen)
        {
            int n = 0;
            foreach (byte[] d in delen) n += d.Length;
            byte[] uit = new byte[n];
            n = 0;
            foreach (byte[] d in delen) { d.CopyTo(uit, n); n += d.Length; }
            return uit;
        }

        /// <summary>
        /// Arrays of different lengths are never equal.
        /// </summary>
        private static bool Gelijk(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);
    }
}
