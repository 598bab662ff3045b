namespace Evriza.Drop;

/// <summary>
/// Een vondst van een tekenregel of tag op een pagina. Bij een onbekende tag staat in Bestand
/// de naam van die tag; X, Y en Breedte zijn in punten.
/// </summary>
public sealed class Treffer
{
    public int Pagina;
    public string Tekst = "";
    public string Bestand = "";
    public double X, Y, Breedte;
    public bool Onbekend;
}
