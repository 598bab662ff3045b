using SkiaSharp;

namespace Evriza.Drop;

/// <summary>Hoe de inkt uit een foto gehaald wordt: drempel 40..250, dikte 0..4, kleur null = die van de foto.</summary>
public sealed class InktInstelling
{
    public int Drempel;
    public int Dikte;
    public SKColor? Kleur;
}
