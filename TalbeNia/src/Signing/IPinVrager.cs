namespace TalbeNia.Signing
{
    /// <summary>Vraagt de gebruiker om de PIN van een token en toont meldingen.</summary>
    public interface IPinVrager
    {
        /// <returns>De door de gebruiker ingegeven PIN.</returns>
        byte[] Vraag(Pkcs11Token token, Pkcs11Certificaat cert);
        /// <summary>
        /// Shows a message with the given title to the user.
        /// </summary>
        void Melding(string bericht, string titel);
    }
}
