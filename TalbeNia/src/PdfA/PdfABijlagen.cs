namespace TalbeNia.PdfA
{
    /// <summary>Hoe bijlagen worden behandeld.</summary>
    public enum PdfABijlagen
    {
        /// <summary>Bijlagen blijven behouden.</summary>
        Behouden,
        /// <summary>Bijlagen worden verwijderd.</summary>
        Verwijderen,
        /// <summary>Bestanden met bijlagen worden geweigerd.</summary>
        Weigeren,
    }
}
