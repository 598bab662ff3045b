using System;
using System.Security.Cryptography;
using System.Text;

namespace ObneVio;

/// <summary>
/// Controle van het ondertekende stoelbewijs dat de server uitgeeft.
///
/// Hier zit alleen de PUBLIEKE sleutel. Die kan een handtekening controleren,
/// maar geen bewijs uitgeven.
///
/// Een bewijs dat niet klopt, ontbreekt of niet bij deze sleutel en gebruiker
/// hoort, is ongeldig.
/// </summary>
public static class CloudToken
{
    /// <summary>
    /// RSA public modulus as hex; paired with exponent 65537 below, it can only verify a server
    /// signature, never produce one.
    /// </summary>
    private const string PubliekeModulus =
        "CEBBC53D6D6D54BC43E667C2A4432AFC42466630A857FD32BAF566E0D43A5C5A570941AA3BB5167AC217832F6AA1A9821B43A6285AEF9363ED42204A35CFA80B9051C0C838EA90B93E446AE725CA2155B8AFA30ED6EC44ED81989930F2BBDE682A9173867F431DE3EA9F164DF169DA7820267AF7DEAA08ED5AE2D5A5F38D20B7581B9E9C9D3B42130740F49A1C73590EF55C2B4868C5D0040388B26D746F27E907FBC2036AB49F6F653038D94B7B9E9289DC55446E9BE7DF16121514ACD099E2204D69036EF70A3C2C746E2F63808780D36008A3664EDEC4D5336BA64AE0DDD3EA2F1CCF47824706C34E8CB365676EAAE9A6F281D0D492A1338DB9E0234DBDDF";

    /// <summary>
    /// Expects an even-length hex string; an odd trailing character is dropped, and a non-hex pair
    /// throws.
    /// </summary>
    private static byte[] HexNaarBytes(string hex)
    {
        byte[] b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return b;
    }

    /// <summary>
    /// Any failure while importing the key or verifying (bad modulus, malformed signature) reads as
    /// "does not match" rather than an exception.
    /// </summary>
    private static bool RsaKlopt(byte[] bericht, byte[] handtekening, string modulusHex)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = HexNaarBytes(modulusHex),
                Exponent = new byte[] { 0x01, 0x00, 0x01 },
            });
            // The server must sign with SHA-256 and PKCS#1 v1.5 padding over the exact decoded
            // bytes; any other scheme fails verification.
            return rsa.VerifyData(bericht, handtekening,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>De hash waarmee de server dit stempel aan een sleutel koppelt;
    /// nooit de sleutel zelf.</summary>
    public static string SleutelHash(string sleutel)
    {
        // Alleen letters en cijfers tellen mee, in hoofdletters.
        string ruw = System.Text.RegularExpressions.Regex.Replace(
            sleutel ?? "", "[^A-Za-z0-9]", "").ToUpperInvariant();
        // Lowercase hex without dashes, so "ab-CD 12" and "ABCD12" give the same 64-character
        // hash.
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ruw)))
            .Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// De tekst is werkelijk van de server gekomen (handtekening klopt), hoort
    /// bij deze sleutel (hash) en deze gebruiker, en verklaart een geldige,
    /// geregistreerde stoel. Elke storing is "ongeldig".
    /// </summary>
    public static bool HoortBij(string bericht, string handtekening, string sleutel,
                                string gebruiker)
        => HoortBij(bericht, handtekening, sleutel, gebruiker, PubliekeModulus);

    // Dezelfde controle tegen een andere publieke sleutel.
    internal static bool HoortBij(string bericht, string handtekening, string sleutel,
                                  string gebruiker, string modulus)
    {
        // Every check must pass in order; any throw, such as invalid Base64, also yields false.
        try
        {
            if (string.IsNullOrEmpty(bericht) || string.IsNullOrEmpty(handtekening)) return false;
            // Sommige servers schrijven "/" als "\/"; dat is niet het bericht dat
            // werd ondertekend. Zet het terug voor de controle.
            bericht = bericht.Replace("\\/", "/");
            // The signature is Base64 too, so the same escaped slash can appear in it.
            handtekening = handtekening.Replace("\\/", "/");
            // The signature covers the decoded bytes, not the Base64 text, so the check runs on b.
            byte[] b = Convert.FromBase64String(bericht);
            if (!RsaKlopt(b, Convert.FromBase64String(handtekening), modulus))
                return false;

            // Fields are read only after the signature holds, so unsigned text is never trusted
            // for its contents.
            string inhoud = Encoding.UTF8.GetString(b);
            if (!string.Equals(JsonWaarde(inhoud, "key_hash"), SleutelHash(sleutel),
                               StringComparison.OrdinalIgnoreCase))
                return false;                     // van een ander → onbekend
            // Matched as literal text, so "\"valid\": true" with a space would not count.
            if (!Bevat(inhoud, "\"valid\":true")) return false;
            // Zonder geregistreerde stoel geen toegang.
            if (!Bevat(inhoud, "\"seat_registered\":true")) return false;
            // The username must match exactly, case included, unlike the key hash.
            return string.Equals(JsonWaarde(inhoud, "username"), gebruiker,
                                 StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>Haalt de waarde bij een naam uit eenvoudige JSON-tekst;
    /// leeg als die er niet is.</summary>
    public static string JsonWaarde(string json, string naam)
    {
        // A small text scanner rather than a JSON parser: first match of the name wins, nesting
        // and escaped quotes are not understood.
        try
        {
            if (json == null) return "";
            string zoek = "\"" + naam + "\":";
            // The name match ignores case, so "Username" also matches "username".
            int pos = json.IndexOf(zoek, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) return "";
            int start = pos + zoek.Length;
            while (start < json.Length && json[start] == ' ') start++;
            if (start >= json.Length) return "";
            if (json[start] == '"')
            {
                // Stops at the first quote after the opening one, so a value with an escaped quote
                // is cut short.
                int sluit = json.IndexOf('"', start + 1);
                return sluit > start ? json.Substring(start + 1, sluit - start - 1) : "";
            }
            // Unquoted values such as true or 42 run up to the next comma or closing brace, then
            // get trimmed.
            int einde = start;
            while (einde < json.Length && json[einde] != ',' && json[einde] != '}') einde++;
            return json.Substring(start, einde - start).Trim();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// A null text counts as not containing the piece; matching ignores case.
    /// </summary>
    private static bool Bevat(string tekst, string stuk)
        => tekst != null && tekst.IndexOf(stuk, StringComparison.OrdinalIgnoreCase) >= 0;
}
