namespace TalbeNia.Cos;

/// <summary>Fout in de structuur of verwerking van een PDF.</summary>
public class PdfException : Exception
{
    public PdfException(string message) : base(message) { }
}

/// <summary>Onjuist wachtwoord voor een versleuteld PDF.</summary>
public class PdfPasswordException : PdfException
{
    public PdfPasswordException(string message) : base(message) { }
}

/// <summary>Beveiligingshandler of revisie die niet ondersteund wordt; bewust geen PdfPasswordException.</summary>
public class PdfVersleutelingNietOndersteund : PdfException
{
    public PdfVersleutelingNietOndersteund(string message) : base(message) { }
}
