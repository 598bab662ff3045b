namespace Evriza.Drop
{
    /// <summary>
    /// The result of an output action: whether it succeeded, which message to show and which program
    /// to open when the message carries a fix button.
    /// </summary>
    public sealed class UitvoerUitkomst
    {
        public bool Gelukt;
        public string Melding = "";
        /// <summary>
        /// Left empty when no fix button is needed.
        /// </summary>
        public string Programma = "";
    }
}
