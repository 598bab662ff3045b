namespace TalbeNia
{
    /// <summary>Ondertekenproces; PDFLibrary houdt er alleen een tabel van bij (ondertekenen gaat via PadesSigner).</summary>
    internal sealed class SignProcess
    {
    }
}
