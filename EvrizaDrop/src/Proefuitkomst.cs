/*
 * Data holder: two counters, three empty-default strings, and Pagina, which starts at 1.
 */
namespace Evriza.Drop;

public sealed class Proefuitkomst
{
    public int Gezet;

    public int Onbekend;

    public string Voor = "";

    public string Na = "";

    public int Pagina = 1;

    public string Fout = "";
}
