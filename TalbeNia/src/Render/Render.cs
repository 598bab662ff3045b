// Namespace zonder typen: TextExtractor.cs importeert hem, maar renderen gaat via
// PdfiumRenderer (namespace TalbeNia).
namespace TalbeNia.Render
{
}
