using System.Runtime.CompilerServices;
using System.Text;

namespace TalbeNia;

/// <summary>Meldt de uitgebreide tekencoderings-provider (CP1252, Windows-1250) aan vóór gebruik van <see cref="Encoding"/>.</summary>
internal static class Tekstcoderingen
{
    /// <summary>
    /// Runs once when the module loads, so code pages such as 1252 are available before any
    /// Encoding lookup in this library.
    /// </summary>
    [ModuleInitializer]
    internal static void Aanmelden()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }
}
