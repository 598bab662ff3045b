using System;
using System.Collections.Generic;
using Avalonia.Controls;

namespace Evriza.Drop;

// Placeholder until issue 7 ("The letterhead set editor: SetVenster and SjabloonVenster") lands.
public sealed class SetVenster : Window {
    const string Later = "issue 7: The letterhead set editor: SetVenster and SjabloonVenster";
    public SetVenster ( List<BriefpapierSet> sets ) => throw new NotImplementedException(Later);
    public List<BriefpapierSet>? Resultaat { get; private set; }
    public static Border BladKaart ( string naam, bool gekozen ) => throw new NotImplementedException(Later);
    public static void Markeer ( Panel raster, string gekozen ) => throw new NotImplementedException(Later);
}
