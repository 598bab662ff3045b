namespace TalbeNia
{
    /// <summary>Formulierveld; PDFLibrary houdt er alleen een lijst van bij.</summary>
    internal sealed class FormField
    {
    }
}
