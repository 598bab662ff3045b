namespace Evriza.Drop;

/// <summary>
/// Één master over of achter de brief, met de pagina's waarop hij komt
/// (<see cref="Optie"/> en <see cref="Reeks"/>).
/// </summary>
public sealed class Overlay
{
    public string Bestand = "";
    public PaginaOptie Optie = PaginaOptie.Alle;
    public string Reeks = "";

    /// <summary>
    /// Copies field by field so that editing a copied set never changes the overlay of the
    /// original.
    /// </summary>
    public Overlay Kopie() => new Overlay { Bestand = Bestand, Optie = Optie, Reeks = Reeks };
}

/// <summary>Een bestand dat losstaat van de brief (titelblad, bijlage).</summary>
public sealed class Omslag
{
    public string Bestand = "";
    public bool Achterin;

    public Omslag Kopie() => new Omslag { Bestand = Bestand, Achterin = Achterin };
}

/// <summary>
/// Briefpapier als stapel, per naam in het programma opgeslagen.
/// Een set kan meerdere overlays en omslagen hebben, elk met eigen voorwaarden.
/// </summary>
public sealed class BriefpapierSet
{
    public string Naam = "";
    public bool Achtergrond = true;
    public bool WitVlakWeg = true;
    public string Achtervoegsel = "briefpapier";

    public System.Collections.Generic.List<Overlay> Overlays = new();
    public System.Collections.Generic.List<Omslag> Omslagen = new();

    // Ondertekening en wachtwoord. Het wachtwoord zelf staat in de kluis, niet hier.
    public string Vingerafdruk = "";
    public string Reden = "";
    public bool Wachtwoord;

    /// <summary>E-mailsjabloon gebruiken bij deze briefpapierset.</summary>
    public bool Sjabloon = true;

    /// <summary>True: een bestaand resultaat wordt overschreven.</summary>
    public bool Overschrijven;

    /// <summary>
    /// The parameterless constructor is what SetOpslag.Lees uses before filling fields line by
    /// line.
    /// </summary>
    public BriefpapierSet() { }

    /// <summary>Het wachtwoord uit de kluis, of leeg als deze set geen wachtwoord gebruikt.</summary>
    public string HaalWachtwoord()
        => Wachtwoord ? Wachtwoordkluis.Lees(Naam) : "";

    /// <summary>Ondertekenen is alleen echt bij een licentie met dit recht.</summary>
    public bool OndertekentEcht() => Ondertekenen && Licentie.MagOndertekenen();
    public bool Ondertekenen;

    /// <summary>
    /// A deep copy: overlays and cover pages are copied one by one so that editing the copy leaves
    /// the original lists untouched.
    /// </summary>
    public BriefpapierSet Kopie()
    {
        var s = new BriefpapierSet
        {
            Naam = Naam,
            Achtergrond = Achtergrond,
            WitVlakWeg = WitVlakWeg,
            Achtervoegsel = Achtervoegsel,
            Ondertekenen = Ondertekenen,
            Vingerafdruk = Vingerafdruk,
            Reden = Reden,
            Wachtwoord = Wachtwoord,
            Sjabloon = Sjabloon,
            Overschrijven = Overschrijven,
        };
        foreach (var o in Overlays) s.Overlays.Add(o.Kopie());
        foreach (var o in Omslagen) s.Omslagen.Add(o.Kopie());
        return s;
    }

    /// <summary>
    /// Maakt een naam veilig: getrimd, en ; en spaties worden een streepje.
    /// </summary>
    public static string Naamveilig(string s)
    {
        if (s == null) return "";
        // Semicolons and all spaces, including the non-breaking space U+00A0, become hyphens, so
        // "Set 1" becomes "Set-1".
        return s.Trim().Replace(';', '-').Replace(' ', '-').Replace('\u00a0', '-');
    }

    // -------------------------------------------------------------------
    // Welke pagina's bij een overlay horen
    // -------------------------------------------------------------------

    /// <summary>
    /// Welke pagina's bij een overlay horen. Uitgaande van het aantal pagina's van de brief.
    /// </summary>
    public static bool[] Masker(Overlay o, int paginas)
        => o == null ? new bool[paginas + 1]
                     : Masker(o.Optie, o.Reeks, paginas);

    /// <summary>
    /// The result has length paginas + 1 and is indexed by page number; index 0 is never set. For
    /// paginas 0 or less only the empty array is returned.
    /// </summary>
    public static bool[] Masker(PaginaOptie optie, string reeks, int paginas)
    {
        // Null is replaced by an empty string, so a range can be parsed without further null
        // checks.
        var o = new Overlay { Optie = optie, Reeks = reeks ?? "" };
        var stand = new bool[paginas + 1];
        if (paginas < 1) return stand;

        switch (o.Optie)
        {
            case PaginaOptie.Alle:
                for (int i = 1; i <= paginas; i++) stand[i] = true;
                break;
            case PaginaOptie.Eerste:
                stand[1] = true;
                break;
            case PaginaOptie.Laatste:
                stand[paginas] = true;
                break;
            case PaginaOptie.VanafTwee:
                for (int i = 2; i <= paginas; i++) stand[i] = true;
                break;
            case PaginaOptie.Oneven:
                for (int i = 1; i <= paginas; i += 2) stand[i] = true;
                break;
            case PaginaOptie.Even:
                for (int i = 2; i <= paginas; i += 2) stand[i] = true;
                break;
            // Every nth page counting from page n: with n = 3 and 8 pages, pages 3 and 6. A
            // missing, unreadable or non-positive n marks nothing.
            case PaginaOptie.ElkeNde:
                if (int.TryParse((o.Reeks ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0)
                {
                    for (int i = 1; i <= paginas; i++)
                        if (i % n == 0) stand[i] = true;
                }
                break;
            case PaginaOptie.Reeks:
                VulReeks(stand, o.Reeks, paginas);
                break;
        }
        return stand;
    }

    /// <summary>
    /// Reeks zoals "1,3-5,8". Grenzen buiten de brief worden afgekapt;
    /// onleesbare delen worden stilzwijgend overgeslagen.
    /// </summary>
    private static void VulReeks(bool[] stand, string reeks, int paginas)
    {
        if (string.IsNullOrEmpty(reeks)) return;
        foreach (var deel in reeks.Split(','))
        {
            var d = deel.Trim();
            if (d.Length == 0) continue;
            // Only the first hyphen separates the bounds, so "-3" has an empty lower bound and
            // that part is skipped.
            int bi = d.IndexOf('-');
            int van, tot;
            if (bi < 0)
            {
                // Parsing here uses the current culture, unlike ElkeNde, which uses the invariant
                // culture.
                if (!int.TryParse(d, out van)) continue;
                tot = van;
            }
            else
            {
                if (!int.TryParse(d.Substring(0, bi).Trim(), out van)) continue;
                // An open end such as "4-" runs to the last page: with 6 pages that is 4 to 6.
                if (!int.TryParse(d.Substring(bi + 1).Trim(), out tot)) tot = paginas;
            }
            // Bounds are clipped to 1..paginas; if van ends up above tot, as in "5-2", the part
            // marks nothing.
            if (van < 1) van = 1;
            if (tot > paginas) tot = paginas;
            for (int i = van; i <= tot; i++) stand[i] = true;
        }
    }

    public static string OptieNaam(PaginaOptie o) => o switch
    {
        PaginaOptie.Alle => Taal.T("all pages"),
        PaginaOptie.Eerste => Taal.T("first page"),
        PaginaOptie.VanafTwee => Taal.T("page 2 to the end"),
        PaginaOptie.Reeks => Taal.T("page range"),
        PaginaOptie.Oneven => Taal.T("odd pages"),
        PaginaOptie.Even => Taal.T("even pages"),
        PaginaOptie.ElkeNde => Taal.T("every nth page"),
        PaginaOptie.Laatste => Taal.T("last page"),
        _ => Taal.T("don't use"),
    };
}
