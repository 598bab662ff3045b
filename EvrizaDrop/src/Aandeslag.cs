/*
 * Builds and shows a "getting started" checklist. Stappen turns the app's current state (settings,
 * letterhead sets, stored signatures, print-menu entry, saved addresses) into an ordered list of
 * Stap entries, each with a done flag and an optional action. NogNodig checks that list for
 * unfinished entries, and Bouw renders it as a card with one row per entry via Regel. The Stap
 * list is the only state passed between these calls; Stap holds the caller's Action delegates,
 * which become the row buttons' click handlers.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Evriza.Drop;

/// <summary>
/// De lijst "aan de slag": de eerste stappen met een vinkje zodra ze gedaan zijn.
/// </summary>
public static class Aandeslag
{
    /// <summary>
    /// Plain data holder. Klaar controls the tick, whether the explanation shows and whether a
    /// button appears. Optioneel only adds a "(can wait)" suffix to the title; NogNodig still
    /// counts an unfinished optional step as pending.
    /// </summary>
    public sealed class Stap
    {
        public bool Klaar;
        public bool Optioneel;
        /// <summary>
        /// May be null, for example when the matching Stappen parameter was left out; Regel then
        /// shows no button.
        /// </summary>
        public Action Doe;
        public string Titel = "";
        public string Uitleg = "";
        /// <summary>
        /// An empty Knop also suppresses the button in Regel.
        /// </summary>
        public string Knop = "";
    }

    /// <summary>
    /// Steps come in a fixed order: tour, letterhead, output folder, first PDF, signature, print
    /// menu and SendReady. The output-folder, print-menu and SendReady steps appear only under
    /// their conditions. A null inst leaves the tour, folder and first-PDF steps undone.
    /// </summary>
    public static List<Stap> Stappen(List<BriefpapierSet> sets, HandtekeningOpslag handtekeningen,
        Instellingen inst, Action briefpapier, Action handtekening, Action sendReady,
        Action rondleiding = null, Action voorbeeld = null, Action afdrukmenu = null,
        Action uitvoermap = null)
    {
        var stappen = new List<Stap>();
        stappen.Add(new Stap
        {
            Titel = Taal.T("Take the tour (1 minute)"),
            Uitleg = Taal.T("Three steps: drag, letterhead, signature."),
            Klaar = inst != null && inst.RondleidingAfgemaakt,
            Optioneel = true,
            Knop = Taal.T("Tour…"),
            Doe = rondleiding,
        });

        // Alleen eigen briefpapier telt, niet de voorbeeldsets.
        bool eigenBriefpapier = false;
        // With a null sets list the letterhead step is undone.
        if (sets != null)
        {
            foreach (BriefpapierSet set in sets)
            {
                // Sample sets are skipped even when they have overlays. For example, two sample
                // sets with overlays plus one own set with no overlays or covers leave this step
                // undone.
                if (Demoset.IsVoorbeeldSet(set.Naam)) continue;
                // One own set with at least one overlay or cover is enough; later sets cannot
                // reset the flag.
                if (set.Overlays.Count > 0 || set.Omslagen.Count > 0) eigenBriefpapier = true;
            }
        }
        stappen.Add(new Stap
        {
            Titel = Taal.T("Add your own letterhead"),
            Uitleg = Distributie.Sandbox
                ? Taal.T("A PDF of your letterhead; save a Word template as a PDF first. A continuation sheet as the second page works with Pro.")
                : Taal.T("A PDF, or simply your Word or Pages template. A continuation sheet as the second page works with Pro."),
            Klaar = eigenBriefpapier,
            Knop = Taal.T("Add Letterhead…"),
            Doe = briefpapier,
        });

        // Shown only in the sandbox build and only when the caller supplies an action for choosing
        // the folder.
        if (Distributie.Sandbox && uitvoermap != null)
        {
            stappen.Add(new Stap
            {
                Titel = Taal.T("Choose where your results go"),
                Uitleg = Taal.T("Save puts everything in one folder you choose; the App Store version isn't allowed to write next to the original. Only once; you can change it later."),
                Klaar = inst != null && !string.IsNullOrEmpty(inst.UitvoermapPad),
                Knop = Taal.T("Choose Folder…"),
                Doe = uitvoermap,
            });
        }

        stappen.Add(new Stap
        {
            Titel = Taal.T("Drag your first PDF"),
            Uitleg = Taal.T("Onto Save, Email or Print. Nothing at hand? Set up the sample document: it shows letterhead, set, auto-sign and tags all at once."),
            Klaar = inst != null && inst.EersteVerwerking,
            Knop = voorbeeld != null ? Taal.T("Sample Document…") : "",
            Doe = voorbeeld,
        });

        stappen.Add(new Stap
        {
            Titel = Taal.T("Add your signature"),
            Uitleg = Taal.T("Click a card and see it right away in a preview; create your signature from a photo or with the webcam."),
            Klaar = handtekeningen != null
                && (handtekeningen.Sets.Count > 0 || handtekeningen.Regels.Count > 0 || handtekeningen.Tags.Count > 0),
            Knop = Taal.T("Signatures…"),
            Doe = handtekening,
        });

        if (afdrukmenu != null)
        {
            stappen.Add(new Stap
            {
                Titel = Taal.T("Add Evriza to the print menu"),
                Uitleg = Distributie.Sandbox
                    ? Taal.T("Then it works from Word, Excel and any other app: Print › PDF › Evriza Drag & Drop. Set up once; a step-by-step guide opens.")
                    : Taal.T("Then it works from any app: Print › PDF › Evriza."),
                Klaar = Afdrukmenu.Aanwezig(),
                Optioneel = true,
                Knop = Taal.T("Print Menu…"),
                Doe = afdrukmenu,
            });
        }

        if (SendReady.Mag())
        {
            stappen.Add(new Stap
            {
                Titel = Taal.T("Let your document send itself"),
                Uitleg = Taal.T("SendReady reads the recipient, the set and the salutation from your letter."),
                Klaar = Adresopslag.Lees().Adressen.Count > 0,
                Optioneel = true,
                Knop = Taal.T("SendReady…"),
                Doe = sendReady,
            });
        }
        return stappen;
    }

    /// <summary>Is er nog een stap niet gedaan?</summary>
    public static bool NogNodig(List<Stap> stappen)
    {
        // A null list counts as nothing left to do.
        if (stappen == null) return false;
        // Returns at the first unfinished step, whether it is optional or not.
        foreach (Stap stap in stappen)
            if (!stap.Klaar) return true;
        return false;
    }

    /// <summary>De kaart met de kop, een knop om haar te verbergen en alle stappen.</summary>
    public static Control Bouw(List<Stap> stappen, Action verbergen)
    {
        var lijst = new StackPanel { Spacing = 6 };
        // Rows keep the order of the list, which is the order Stappen built.
        foreach (Stap stap in stappen)
            lijst.Children.Add(Regel(stap));

        var titel = new TextBlock
        {
            Text = Taal.T("Getting Started"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var verberg = new Button
        {
            Content = Taal.T("Hide"),
            Background = null,
            BorderThickness = new Thickness(0),
            Foreground = Stijl.Link,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(verberg, Taal.T("Stop showing this list"));
        // If verbergen is null, clicking Hide does nothing.
        verberg.Click += (s, e) => verbergen?.Invoke();

        // The title takes the remaining width and the Hide button sits auto-sized on the right.
        var kop = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        kop.Children.Add(titel);
        Grid.SetColumn(verberg, 1);
        kop.Children.Add(verberg);

        var inhoud = new StackPanel { Spacing = 8 };
        inhoud.Children.Add(kop);
        inhoud.Children.Add(lijst);

        return new Border
        {
            Child = inhoud,
            BorderThickness = new Thickness(1),
            BorderBrush = Stijl.Kader,
            Background = Stijl.KaartBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
        };
    }

    private static Control Regel(Stap stap)
    {
        var vinkje = new TextBlock
        {
            Text = stap.Klaar ? "✓" : "○",
            FontWeight = FontWeight.Bold,
            Width = 20,
            Foreground = stap.Klaar ? Stijl.Goed : Stijl.Gedempt,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var titel = new TextBlock
        {
            Text = stap.Titel + (stap.Optioneel ? Taal.T("   (can wait)") : ""),
            FontWeight = stap.Klaar ? FontWeight.Normal : FontWeight.SemiBold,
            Opacity = stap.Klaar ? 0.6 : 1,
            TextWrapping = TextWrapping.Wrap,
        };
        // The explanation disappears once the step is done, so finished rows shrink to a single
        // dimmed title.
        var uitleg = new TextBlock
        {
            Text = stap.Uitleg,
            FontSize = 12,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = !stap.Klaar,
        };
        var tekst = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        tekst.Children.Add(titel);
        tekst.Children.Add(uitleg);

        var regel = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        regel.Children.Add(vinkje);
        Grid.SetColumn(tekst, 1);
        regel.Children.Add(tekst);

        // A button appears only for an unfinished step that has both button text and an action.
        if (!stap.Klaar && stap.Knop.Length > 0 && stap.Doe != null)
        {
            var knop = new Button { Content = stap.Knop, VerticalAlignment = VerticalAlignment.Center };
            // The lambda captures this Stap, so the action that runs is whatever Doe holds at
            // click time.
            knop.Click += (s, e) => stap.Doe();
            Grid.SetColumn(knop, 2);
            regel.Children.Add(knop);
        }
        return regel;
    }
}
