namespace Evriza.Drop;

// Het resultaat van één verwerking.
public sealed class Uitkomst
{
    // Wat er in: het bestand dat verwerkt werd, en (als het geslaagd is) het resultaat
    public string Bron;
    public string Doel;
    public bool Gelukt;
    public string Fout;

    public int Paginas;
    public int Bladen;
    public int OmslagPaginas;
    public bool Versleuteld;

    public int Handtekeningen;
    public Vondst SendReady;
    /// <summary>
    /// When true after a successful run, the result replaced the source, so there is no original
    /// left to move.
    /// </summary>
    public bool Overschreven;
    public string FoutSoort = "";
    public string FoutCode = "";

    public string SendReadyWachtwoord = "";
}
