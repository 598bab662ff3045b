using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Evriza.Drop;

/// <summary>
/// De Avalonia-toepassing: het Fluent-thema dat het systeem volgt, het hoofdvenster, het
/// appmenu en de bestanden die het systeem aanreikt (Dock, Open met, het afdrukmenu).
/// </summary>
public sealed class Toepassing : Application
{
    public override void Initialize()
    {
        Name = "Evriza Drag & Drop";
        Styles.Add(new FluentTheme());
        // Licht of donker volgt macOS; Stijl.Donker leest ActualThemeVariant.
        RequestedThemeVariant = ThemeVariant.Default;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
        {
            var venster = new HoofdVenster();
            bureau.MainWindow = venster;
            // Een fout in het venster komt in het crashlog en als melding in beeld.
            Crashlog.HaakDispatcher(tekst => _ = Melding.Toon(venster, Taal.T("Something Went Wrong"), tekst));
            NativeMenu.SetMenu(this, Appmenu(venster));
            // Vóór de eerste await: anders is een start via een bestand al voorbij.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activeerbaar)
                activeerbaar.Activated += async (_, e) =>
                {
                    if (e is FileActivatedEventArgs bestanden) await venster.OntvangVanSysteem(bestanden.Files);
                };
            Telemetrie.Tel("launches", 1);
        }
        base.OnFrameworkInitializationCompleted();
    }

    // Het appmenu: elk onderdeel opent hetzelfde als de knop in het venster.
    private static NativeMenu Appmenu(HoofdVenster venster)
    {
        var menu = new NativeMenu();
        void Item(string kop, HoofdVenster.MenuDoel doel)
        {
            var item = new NativeMenuItem(kop);
            item.Click += (_, _) => venster.OpenViaMenu(doel);
            menu.Add(item);
        }
        Item(Taal.T("Letterhead Sets…"), HoofdVenster.MenuDoel.Briefpapier);
        Item(Taal.T("Signatures…"), HoofdVenster.MenuDoel.Handtekeningen);
        if (SendReady.Beschikbaar) Item(Taal.T("SendReady…"), HoofdVenster.MenuDoel.SendReady);
        menu.Add(new NativeMenuItemSeparator());
        Item(Taal.T("License…"), HoofdVenster.MenuDoel.Licentie);
        Item(Taal.T("Settings…"), HoofdVenster.MenuDoel.Instellingen);
        menu.Add(new NativeMenuItemSeparator());
        Item(Taal.T("Guided Tour"), HoofdVenster.MenuDoel.Rondleiding);
        Item(Taal.T("Report a Problem…"), HoofdVenster.MenuDoel.Probleem);
        return menu;
    }
}
