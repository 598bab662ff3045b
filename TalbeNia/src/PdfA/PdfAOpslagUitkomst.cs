namespace TalbeNia.PdfA
{
    /// <summary>
    /// Uitkomst van de PDF/A-bewaking bij opslaan: het geclaimde niveau ervoor, of de claim is
    /// vervallen (en waarom), de controle en het niveau erna.
    /// </summary>
    public sealed class PdfAOpslagUitkomst
    {
        // Velden, geen properties: ze worden als out-argument gevuld.
        public int PartVoor;
        public string ConformanceVoor;
        public bool ClaimVervallen;
        public string Reden;
        public PdfAResultaat Controle;
        public int PartNa;
        public string ConformanceNa;
    }
}
