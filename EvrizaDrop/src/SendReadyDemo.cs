using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Evriza.Drop
{
	/// <summary>
	/// De demo voor mensen die nog geen bestand hebben.
	///
	/// Na één vraag wordt alles klaargezet:
	///   1. de briefpapierset van de demo,
	///   2. een voorbeeldhandtekening,
	///   3. het demo-adres met wachtwoord,
	///   4. de PDF op het bureaublad, die daarna geopend wordt.
	///
	/// De bron zit in de app (SendReady-demo.pdf). Wordt hij niet gevonden, dan gaat
	/// er niets door.
	/// </summary>
	public static class SendReadyDemo
	{
		/// <summary>
		/// The demo source sits next to the program; when absent, the offer is never made.
		/// </summary>
		public static string Bron => Path.Combine(AppContext.BaseDirectory ?? ".", "SendReady-demo.pdf");

		// In de sandbox is dat de uitvoermap, of de werkmap als die niet is ingesteld.
		// Anders is het het bureaublad van de gebruiker.
		public static string Bureaublad
		{
			get
			{
				if (Distributie.Sandbox)
				{
						// An empty output folder falls back to the working folder.
						if (string.IsNullOrEmpty(Uitvoermap.Pad)) return Werkmap.Map;
						return Uitvoermap.Pad;
				}
				try
				{
					string b = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
					// The folder must exist; otherwise the Desktop folder under the user profile
					// is used, which ZetOpBureaublad then creates.
					if (!string.IsNullOrEmpty(b) && Directory.Exists(b)) return b;
				}
				catch (Exception) { }
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? ".", "Desktop");
			}
		}
	

		/// <summary>
		/// Biedt de demo één keer aan. Eerst wordt opgeslagen dat er gevraagd is.
		///
		/// Nee -> niets doen.
		/// Ja  -> alles klaarzetten, de PDF op het bureaublad zetten en openen.
		/// </summary>
		public static async Task<bool> BiedAan(Window ouder, Adresopslag opslag, System.Collections.Generic.List<BriefpapierSet> sets, Instellingen inst)
		{
				try
				{
						// Returns false when the offer has already been made, so it is asked at
						// most once.
						if (opslag == null || opslag.DemoGevraagd) return false;
						if (!File.Exists(Bron)) return false;
				// Saved before the question is shown, so closing or failing the dialog still
				// counts as asked.
				opslag.DemoGevraagd = true;
				opslag.Bewaar();

				bool ja = await Melding.Vraag(ouder, "Even laten zien wat SendReady doet?", "Mag ik een voorbeeld-PDF op je bureaublad zetten en openen? Je ziet dan in één minuut wat Evriza SendReady voor je kan betekenen.\n\nIk zet er meteen bij wat het document nodig heeft: de briefpapierset “" + Demoset.SetNaam + "”, het adres support@demo.example met wachtwoord 123123, en een voorbeeldhandtekening.\n\nAlles is daarna gewoon aan te passen of weg te gooien.");
						if (!ja) return false;

				string plek = MaakAlles(opslag, sets, inst);
				// Counted once setup has run, whether or not the copy to the desktop worked.
				Telemetrie.Tel("demo_created", 1);

				if (plek.Length == 0)
				{
					await Melding.Toon(ouder, "Het lukte niet", "Het voorbeeld kon niet op het bureaublad gezet worden. Kijk of je schrijfrechten hebt op je bureaublad.");
					// True means the user said yes, even when the copy failed.
					return true;
				}

				await Melding.Toon(ouder, "Het staat op je bureaublad", "“Evriza SendReady-demo.pdf” staat nu op je bureaublad.\n\nLees het even door — er staan vijf korte stappen in — en sleep het daarna naar het vak E-mail van Evriza Drag & Drop. Je krijgt een bericht te zien dat zichzelf geschreven heeft, met de PDF eraan, briefpapier erop, een handtekening op de goede plek en een wachtwoord.\n\nLet op: in het document staat als stap 5 dat je op het Office-lint moet klikken. Dat is de Windows-route; op de Mac is het slepen naar het e-mailvak.");
				Uitvoer.OpenBestand(plek);
				return true;
						}
						catch (Exception) { return false; }
			}

			/// <summary>
		/// Maakt alles klaar en zet de demo op het bureaublad:
		///   - de briefpapierset van de demo,
		///   - de tekstregel en de tag met de voorbeeldhandtekening,
		///   - het demo-adres met wachtwoord en die set.
		/// Geeft het pad van de PDF terug, of leeg bij mislukking.
		/// </summary>
		public static string MaakAlles(Adresopslag opslag, System.Collections.Generic.List<BriefpapierSet> sets, Instellingen inst)
		{
				// Elke stap vangt zijn eigen fouten af, zodat één mislukte stap de rest
				// niet tegenhoudt.
				ZorgBriefpapierset(sets);
				// Runs before ZorgAdres; the order of the steps does not matter since they share
				// no state.
				ZorgHandtekeningen();

			ZorgAdres(opslag);

				return ZetOpBureaublad();
		}

		/// <summary>
		/// Voegt de briefpapierset van de demo toe aan de lijst als die er nog niet in staat,
		/// en bewaart de lijst.
		/// </summary>
		private static void ZorgBriefpapierset(System.Collections.Generic.List<BriefpapierSet> sets)
		{
			try
			{
					if (sets == null) return;
					if (Demoset.BriefpapierBestaat(sets)) return;

				BriefpapierSet gemaakt = Demoset.MaakBriefpapier();
				if (gemaakt == null) return;            // geen set gemaakt -> niets toevoegen

				sets.Add(gemaakt);
				SetOpslag.Bewaar(sets);
			}
			catch (Exception) { }
		}
		
		private static void ZorgHandtekeningen()
		{
			try
			{
				string pad = Demoset.ZorgHandtekening();
				// Without an image there is nothing to point the line and tag at, so no change is
				// made.
				if (pad.Length == 0) return;            // geen plaatje -> er is ook niets om te zetten

				HandtekeningOpslag hk = HandtekeningOpslag.Lees();
				bool nieuw = false;

				if (hk.Sets.Count == 0)
				{
					Demoset.MaakHandtekeningset(hk);
					// Read again to pick up the set MaakHandtekeningset saved, so Bewaar below
					// does not overwrite it.
					hk = HandtekeningOpslag.Lees();     // opnieuw, want MaakHandtekeningset bewaart direct
				}

				// Tekstregel voor "Hello World", links uitgelijnd.
				bool regelBestaat = false;
				// A line for "Hello World" in any casing counts as present, and its settings stay
				// untouched.
				foreach (TekstRegel r in hk.Regels) { if (string.Equals(r.Zoek, "Hello World", StringComparison.OrdinalIgnoreCase)) regelBestaat = true; }
				if (!regelBestaat)
				{
					hk.Regels.Add(new TekstRegel { Zoek = "Hello World", Bestand = pad, Grootte = 15, OffsetH = 0, OffsetV = 4, Aan = true, Uitlijnen = Uitlijning.Links });
					nieuw = true;
				}

				// Tag "helloworld" met de handtekening.
				bool tagBestaat = false;
				foreach (Tag t in hk.Tags) { if (string.Equals(t.Naam, "helloworld", StringComparison.OrdinalIgnoreCase)) tagBestaat = true; }
				if (!tagBestaat)
				{
					hk.Tags.Add(new Tag { Naam = "helloworld", Bestand = pad, Grootte = 5 });
					nieuw = true;
				}

				// Only saved when something was added, so running again writes nothing.
				if (nieuw) hk.Bewaar();
			}
			catch (Exception) { }
		}

		private static void ZorgAdres(Adresopslag opslag)
		{
			try
			{
					if (opslag == null) return;
					Adresprofiel profiel = opslag.Zoek("support@demo.example");
					if (profiel == null)
				{
						profiel = new Adresprofiel { Adres = "support@demo.example" };
						opslag.Adressen.Add(profiel);
				}
					// Set and password are applied even to an existing profile, overwriting what
					// the user changed.
					profiel.Set = Demoset.SetNaam;
					profiel.Wachtwoord = true;
					Wachtwoordkluis.Bewaar("sendready:support@demo.example", "123123");
					opslag.Bewaar();
			}
				catch (Exception) { }
		}

		/// <summary>
		/// Kopieert de demo naar het bureaublad, als hij daar nog niet staat.
		/// Geeft het pad terug, of leeg bij mislukking.
		/// </summary>
		private static string ZetOpBureaublad()
		{
			try
			{
				if (!File.Exists(Bron)) return "";
				string map = Bureaublad;
				Directory.CreateDirectory(map);
					string pad = Path.Combine(map, "Evriza SendReady-demo.pdf");
					// An existing copy on the desktop is kept as is and its path still returned.
					if (!File.Exists(pad)) File.Copy(Bron, pad);
					return pad;
			}
			catch (Exception) { return ""; }
		}
	}
}
