namespace TalbeNia
{
    /// <summary>Analyse van een bestand; PDFLibrary houdt er alleen een tabel van bij.</summary>
    internal sealed class Analysis
    {
    }
}
