/*
 * A dialog that lets the user pick a letterhead file and turns it into a BriefpapierSet. Outside
 * the sandbox, a Word, Pages or RTF file is first converted to PDF through Omzetten. The PDF's
 * page count and page 1 text length are read on a background task, and previews of pages 1 and 2
 * are shown. Gebruik then calls MaakSet, which imports page 1 and optionally page 2 into the
 * library as overlays. Resultaat holds the set, or null after cancelling, and a converted
 * temporary file is cleaned up on each new choice and when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TalbeNia;

namespace Evriza.Drop
{
    // “Eigen briefpapier”: een bestand (PDF, of Word/Pages) met pagina 1 en,
    // als dat anders is, pagina 2, kiezen en meteen als briefpapier gebruiken.
    // Levert een BriefpapierSet op; het opslaan van de set laat de dialoog
    // aan de aanroeper over.
    public sealed class BriefpapierHulp : Window
    {
        /// <summary>
        /// Serves both as the initial name and as the marker that the user has not typed a name
        /// yet.
        /// </summary>
        static string StandaardNaam => Taal.T("My letterhead");

        readonly TextBox _naam;
        readonly CheckBox _vervolg;
        readonly StackPanel _voorbeelden;
        readonly TextBlock _melding;
        readonly Button _gebruik;
        readonly List<BriefpapierSet> _sets;

        /// <summary>
        /// Path of the PDF currently in use, which is the converted file when conversion happened.
        /// </summary>
        string _pdf;
        /// <summary>
        /// The converted file to clean up, or empty when the chosen file was already a PDF.
        /// </summary>
        string _tijdelijk;
        /// <summary>
        /// Page count of _pdf, set to 0 when it cannot be loaded.
        /// </summary>
        int _paginas;

        public BriefpapierSet Resultaat { get; private set; }

        public BriefpapierHulp(List<BriefpapierSet> sets)
        {
            _sets = sets ?? new List<BriefpapierSet>();
            _naam = new TextBox { Text = StandaardNaam, Width = 260 };
            _vervolg = new CheckBox { Content = Taal.T("Use page 2 as continuation sheet"), IsVisible = false };
            _voorbeelden = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
            _melding = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // Stays disabled until a file has been read and previewed.
            _gebruik = new Button { Content = Taal.T("Use as Letterhead"), IsEnabled = false, IsDefault = true };
            _pdf = "";
            _tijdelijk = "";

            Title = Taal.T("Your Own Letterhead");
            Width = 640;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var kies = new Button { Content = Taal.T("Choose Your Letterhead…") };
            kies.Classes.Add("accent");
            kies.Click += async (s, e) => await Kies();
            _gebruik.Click += (s, e) => Gebruik();
            var annuleer = new Button { Content = Taal.T("Cancel"), IsCancel = true };
            annuleer.Click += (s, e) => { Resultaat = null; Close(); };

            // In the sandbox, only PDFs can be chosen, so the text asks the user to export to PDF
            // themselves.
            string wordUitleg = Distributie.Sandbox
                ? Taal.T("Do you have it as a Word or Pages template? Open it there, choose File › Export To › PDF (or Save As › PDF), and choose that PDF here.")
                : Taal.T("Do you have it as a Word or Pages template? Just choose it: Evriza converts it to PDF.");

            var inhoud = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 12 };
            inhoud.Children.Add(new TextBlock { Text = Taal.T("Your Own Letterhead"), FontSize = 18, FontWeight = FontWeight.SemiBold });
            inhoud.Children.Add(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = Taal.F("Choose a blank sheet with only your logo and details, no letter text. {0} Two pages? Then page 1 becomes the first sheet and page 2 the continuation sheet.", wordUitleg)
            });

            inhoud.Children.Add(kies);
            inhoud.Children.Add(_voorbeelden);
            inhoud.Children.Add(_vervolg);
            inhoud.Children.Add(_melding);

            var naamRegel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            naamRegel.Children.Add(new TextBlock { Text = Taal.T("Set name"), VerticalAlignment = VerticalAlignment.Center });
            naamRegel.Children.Add(_naam);
            inhoud.Children.Add(naamRegel);

            var knoppen = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            knoppen.Children.Add(annuleer);
            knoppen.Children.Add(_gebruik);
            inhoud.Children.Add(knoppen);

            Content = inhoud;
            // Removes a converted file however the window closes.
            Closed += (s, e) => Omzetten.Opruimen(_tijdelijk);
        }

        async Task Kies()
        {
            var soorten = new List<FilePickerFileType>
            {
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
            };
            // The non-PDF types are offered only outside the sandbox, matching where conversion is
            // available.
            if (!Distributie.Sandbox)
                soorten.Add(new FilePickerFileType(Taal.T("Word, Pages or RTF")) { Patterns = new[] { "*.docx", "*.doc", "*.dotx", "*.pages", "*.rtf" } });

            var keuze = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = Taal.T("Choose Your Letterhead"),
                AllowMultiple = false,
                FileTypeFilter = soorten
            });
            if (keuze == null || keuze.Count == 0) return;
            // Non-local items give no path, and then nothing happens.
            string pad = keuze[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(pad)) return;

            // The previous conversion is removed and the UI reset first, so a failure below leaves
            // the button disabled and no stale previews.
            Omzetten.Opruimen(_tijdelijk);
            _tijdelijk = "";
            _gebruik.IsEnabled = false;
            _voorbeelden.Children.Clear();

            if (!Omzetten.IsPdf(pad))
            {
                Toon(Taal.T("Converting to PDF… (the first time, macOS asks for permission)"), Stijl.Gedempt);
                string fout = null;
                // Conversion runs off the UI thread. A null result means failure, and fout
                // supplies the message if one was set.
                string omgezet = await Task.Run(() => Omzetten.NaarPdf(pad, out fout));
                if (omgezet == null) { Toon(fout ?? Taal.T("Conversion failed."), Stijl.Fout); return; }
                _tijdelijk = omgezet;
                pad = omgezet;
            }

            _pdf = pad;
            int tekens = 0;
            // Loading runs on a background task. _paginas and tekens are written there and read
            // only after the await.
            await Task.Run(() =>
            {
                var lib = new PDFLibrary();
                if (lib.LoadFromFile(_pdf, "") != 1) { _paginas = 0; return; }
                _paginas = lib.PageCount();
                lib.SelectPage(1);
                // tekens is the trimmed text length of page 1, used below to detect sample letter
                // text.
                tekens = (lib.GetPageText(0) ?? "").Trim().Length;
            });

            if (_paginas == 0) { Toon(Taal.T("This file can't be read as a PDF."), Stijl.Fout); return; }
            // The name is replaced with the chosen file's own name only when it is empty or still
            // the default, so a typed name survives picking another file.
            if (string.IsNullOrWhiteSpace(_naam.Text) || _naam.Text == StandaardNaam)
                _naam.Text = System.IO.Path.GetFileNameWithoutExtension(keuze[0].Name);

            await VoorbeeldBij(1, Taal.T("First sheet"));
            if (_paginas >= 2) await VoorbeeldBij(2, Taal.T("Continuation sheet"));
            // The continuation option is shown, and checked, only for files with two or more
            // pages.
            _vervolg.IsVisible = _paginas >= 2;
            _vervolg.IsChecked = _paginas >= 2;

            // More than 600 characters on page 1 triggers the warning, which takes priority over
            // the note about extra pages.
            if (tekens > 600)
                Toon(Taal.T("Note: there's a lot of text on this sheet. Is it really blank letterhead? If there's sample text on it (“Dear…”), remove it from your template first; otherwise that text ends up under every letter."), Stijl.Waarschuwing);
            else if (_paginas > 2)
                Toon(Taal.F("This file has {0} pages; only pages 1 and 2 are used.", _paginas), Stijl.Gedempt);
            else
                Toon(Taal.T("Looks good? Then click “Use as Letterhead”."), Stijl.Goed);
            _gebruik.IsEnabled = true;
        }

        async Task VoorbeeldBij(int pagina, string kop)
        {
            // The preview is 170 wide. A null bitmap shows a placeholder text instead.
            Bitmap beeld = await Voorbeeldblad.Maak(_pdf, 170, pagina);
            var blok = new StackPanel { Spacing = 4 };
            blok.Children.Add(new Border
            {
                BorderThickness = new Avalonia.Thickness(1), BorderBrush = Stijl.VakjeRand, Background = Brushes.White,
                Child = beeld == null ? (Control)new TextBlock { Text = Taal.T("(no preview)"), Margin = new Avalonia.Thickness(8) } : new Avalonia.Controls.Image { Source = beeld, Width = 170 }
            });
            blok.Children.Add(new TextBlock { Text = kop, FontSize = 12, Opacity = 0.75, HorizontalAlignment = HorizontalAlignment.Center });
            _voorbeelden.Children.Add(blok);
        }

        void Gebruik()
        {
            // A second sheet is used only with two or more pages and a checked box; an unset box
            // counts as unchecked.
            BriefpapierSet set = MaakSet(_pdf, _naam.Text, _paginas >= 2 && (_vervolg.IsChecked ?? false), _sets, out string fout);
            if (set == null) { Toon(fout, Stijl.Fout); return; }
            Resultaat = set;
            Telemetrie.Tel("eigen_briefpapier", 1);
            Close();
        }

        public static BriefpapierSet MaakSet(string pdf, string naam, bool tweedeBlad,
            List<BriefpapierSet> sets, out string wat)
        {
            wat = "";
            try
            {
                // An empty name becomes the default. Uniqueness ignores case and keeps suffixes
                // from stacking: with "Logo" and "Logo (2)" taken, the result is "Logo (3)".
                naam = (naam ?? "").Trim();
                if (naam.Length == 0) naam = StandaardNaam;
                string basis = naam;
                for (int n = 2; sets != null && sets.Exists(x => string.Equals(x.Naam, naam, StringComparison.OrdinalIgnoreCase)); n++)
                    naam = basis + " (" + n + ")";

                // Page 1 is written to a temporary PDF and imported. An empty return from either
                // step means failure.
                string blad = Bibliotheek.Opnemen(Pagina(pdf, 1, Taal.F("{0} - first sheet", naam)));
                if (blad.Length == 0) { wat = Taal.T("The letterhead couldn't be added to the library."); return null; }

                // These flags make Leg put the letterhead under the page content and analyse page
                // coverage first.
                var set = new BriefpapierSet { Naam = naam, Achtergrond = true, WitVlakWeg = true };
                // With a continuation sheet, page 1's overlay gets Eerste and page 2's gets
                // VanafTwee; without one, page 1's overlay gets Alle.
                set.Overlays.Add(new Overlay { Bestand = blad, Optie = tweedeBlad ? PaginaOptie.Eerste : PaginaOptie.Alle });
                if (tweedeBlad)
                {
                    string vervolg = Bibliotheek.Opnemen(Pagina(pdf, 2, Taal.F("{0} - continuation sheet", naam)));
                    // If page 2 fails to import, nothing is reported and the set keeps only the
                    // page-1 overlay.
                    if (vervolg.Length > 0) set.Overlays.Add(new Overlay { Bestand = vervolg, Optie = PaginaOptie.VanafTwee });
                }
                return set;
            }
            catch (Exception e)
            {
                // Any exception becomes a message in wat, and no set is returned.
                wat = Taal.F("That didn't work: {0}", e.Message);
                return null;
            }
        }

        // pagina n van het PDF-bestand in een tijdelijke map, om op te nemen.
        static string Pagina(string bestand, int n, string naam)
        {
            var lib = new PDFLibrary();
            if (lib.LoadFromFile(bestand, "") != 1) return "";
            // A single-page file is saved whole, whatever n is.
            if (lib.PageCount() > 1) lib.ExtractPageRanges(n.ToString(CultureInfo.InvariantCulture));
            // A fresh folder per call, named with 8 characters of a new GUID, so two imports with
            // the same sheet name never overwrite each other.
            string map = System.IO.Path.Combine(Werkmap.Map, ".briefpapier-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            System.IO.Directory.CreateDirectory(map);
            string doel = System.IO.Path.Combine(map, VeiligeBestandsnaam(naam) + ".pdf");
            return lib.SaveToFile(doel) == 1 ? doel : "";
        }

        static string VeiligeBestandsnaam(string s)
        {
            // '/' and ':' are replaced explicitly in addition to the platform's invalid
            // characters.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) s = s.Replace(c, '-');
            return s.Replace('/', '-').Replace(':', '-');
        }

        /// <summary>
        /// Shows one message at a time. The colour comes from the Stijl brushes passed in.
        /// </summary>
        void Toon(string tekst, IBrush kleur) { _melding.Text = tekst; _melding.Foreground = kleur; }
    }
}
