namespace Evriza.Drop
{
    /// <summary>Welke pagina's een bewerking betreft.</summary>
    public enum PaginaOptie
    {
        /// geen enkele pagina.
        Geen,
        /// het hele document.
        Alle,
        /// de eerste pagina.
        Eerste,
        /// alles behalve de eerste.
        VanafTwee,
        /// een reeks pagina's.
        Reeks,
        /// de oneven pagina's (1, 3, ...).
        Oneven,
        /// de even pagina's (2, 4, ...).
        Even,
        /// elke n-de pagina.
        ElkeNde,
        /// de laatste pagina.
        Laatste
    }

    /// <summary>Het antwoord van de licentieserver.</summary>
    public enum Serverantwoord
    {
        /// <summary>
        /// Values follow declaration order from 0, so inserting or reordering members changes the
        /// number of every later one.
        /// </summary>
        Ja,
        Nee,
        WeetNiet,
        /// <summary>
        /// This has the same name as Licentiestand.GeenSeatsVrij but a different number. A cast by
        /// number turns 3 into Ongeldig, so map by name.
        /// </summary>
        GeenSeatsVrij
    }

    /// <summary>De stand van de licentie.</summary>
    public enum Licentiestand { Betaald, Demo, DemoVerlopen, Ongeldig, GeenSeatsVrij, Gratis }

    /// <summary>Het verkoopkanaal van de app.</summary>
    public enum Kanaal
    {
        DeveloperId,
        Store,
        StoreProef
    }

    /// <summary>Waar de uitvoer heen gaat.</summary>
    public enum Bestemming
    {
        /// De uitvoer komt in een map.
        Map,
        /// De uitvoer gaat als bijlage in een bericht.
        Mail,
        /// De uitvoer wordt geprint.
        Printen,
    }

    /// <summary>Het soort proef.</summary>
    public enum Proefsoort { VasteSet, Automatisch, Tag }

    /// <summary>Hoe iets horizontaal wordt uitgelijnd.</summary>
    public enum Uitlijning
    {
        Links,
        Midden,
        Rechts,
    }
}
