using System;
using Avalonia.Controls;

namespace Evriza.Drop;

// Placeholder until issue 7 ("The letterhead set editor: SetVenster and SjabloonVenster") lands.
public sealed class SjabloonVenster : Window {
    public SjabloonVenster ( string setNaam, string tekst ) => throw new NotImplementedException("issue 7: The letterhead set editor: SetVenster and SjabloonVenster");
    public string? Resultaat { get; private set; }
}
