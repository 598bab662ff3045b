using System.Collections.Generic;

namespace Evriza.Drop;

/// <summary>
/// Eén handtekening op één plek: het plaatje, links, boven, de grootte en
/// de reeks pagina's waarop hij staat.
/// </summary>
public sealed class Plaatsing
{
    public double Links;
    public double Boven;
    /// <summary>
    /// Reeks is a string, so copying it shares no mutable state; the copy is independent of the
    /// original.
    /// </summary>
    public Plaatsing Kopie() => new()
    {
        Bestand = Bestand, Links = Links, Boven = Boven,
        Grootte = Grootte, Optie = Optie, Reeks = Reeks,
    };

    public string Bestand = "";
    /// <summary>
    /// The default size is 25, while TekstRegel defaults to 15.
    /// </summary>
    public int Grootte = 25;
    public PaginaOptie Optie = PaginaOptie.Alle;
    public string Reeks = "";
}

/// <summary>Een verzameling plaatsingen, onder een eigen naam.</summary>
public sealed class HandtekeningSet
{
    public string Naam = "";
    /// <summary>
    /// The list is readonly; it is only changed in place, so copies have to add to their own list.
    /// </summary>
    public readonly List<Plaatsing> Plaatsingen = [];

    public HandtekeningSet Kopie()
    {
        var k = new HandtekeningSet { Naam = Naam };
        foreach (var p in Plaatsingen) k.Plaatsingen.Add(p.Kopie());
        return k;
    }
}

/// <summary>
/// Een tekstregel met de handtekening die erbij hoort, de grootte, de
/// verschuiving en de uitlijning.
/// </summary>
public sealed class TekstRegel
{
    public string Zoek = "";
    public string Bestand = "";
    public int Grootte = 15;
    public bool Aan = true;
    public double OffsetH = 0;
    public double OffsetV = 0;
    public Uitlijning Uitlijnen;

    public TekstRegel Kopie() => new()
    {
        Zoek = Zoek, Bestand = Bestand, Grootte = Grootte, OffsetH = OffsetH,
        OffsetV = OffsetV, Aan = Aan, Uitlijnen = Uitlijnen,
    };
}

/// <summary>Een tag met de handtekening die erbij hoort en de grootte ervan.</summary>
public sealed class Tag
{
    public string Naam = "";
    public string Bestand = "";
    public int Grootte = 25;

    public Tag Kopie() => new() { Naam = Naam, Bestand = Bestand, Grootte = Grootte };
}
