using System;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TalbeNia;

namespace Evriza.Drop {
	/// <summary>
	/// De abonnementsstand van deze Mac, los van Apple en van het scherm. Wie er iets
	/// mee wil doen, leest Actief.
	/// 
	/// Er zijn twee bronnen, in deze volgorde. De eerste is StoreKit2: de Mac vraagt de
	/// App Store hoe het met het abonnement staat. De tweede is het bestand waarin het
	/// laatste antwoord van de App Store is vastgelegd; dat geldt zolang StoreKit nog
	/// niets gezegd heeft.
	/// </summary>
	public static class StoreAbonnement {
		/// <summary>
		/// Wat de App Store weet — dat is wat telt. Blank betekent: StoreKit heeft nog geen
		/// uitsluitsel gegeven; dan geldt het bestand.
		/// </summary>
		private static bool? _gezegd;
		private static DateTime? _tot;
		private static bool _proef;
		private static bool _gestart;

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_stand", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern nint fbsk_stand(string productID);

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_product", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern nint fbsk_product(string productID);

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_koop", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern nint fbsk_koop(string productID);

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_herstel", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
		private static extern nint fbsk_herstel(string productID);

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_luister")]
		private static extern void fbsk_luister(nint terug);

		[System.Runtime.InteropServices.DllImport("libEvrizaStoreKit", EntryPoint = "fbsk_vrij")]
		private static extern void fbsk_vrij(nint p);


		/// <summary>Gaat af als de stand van Actief verandert.</summary>
		public static event Action? Veranderd;

		/// <summary>Heeft deze Mac nu een actief abonnement? Wie dat antwoord nodig heeft, vraagt het hier.</summary>
		public static bool Actief {
			get {
				if (!Distributie.Store) return false;
				// StoreKit's answer, once it has come, beats the file in both directions: a false
				// from the store ends access even when the file would still grant the thirty days
				// of grace.
				lock (Slot) if (_gezegd is { } gezegd) return gezegd;
				// Totdat StoreKit geantwoord heeft, geldt wat bij deze Mac is vastgelegd — de
				// laatste controle bij de App Store, met dertig dagen speling.
				return LeesBestand() is { } tot && DateTime.UtcNow < tot.AddDays(30);
			}
		}

		/// <summary>Tot wanneer het abonnement gedekt is; null als daar niets over bekend is.</summary>
		public static DateTime? Tot {
			get {
				lock (Slot) {
					DateTime? tot = _tot ?? LeesBestand();
					return tot;
				}
			}
		}

		/// <summary>Loopt het abonnement nu in de proefperiode?</summary>
		public static bool InProef { get { lock (Slot) return _proef; } }

		/// <summary>
		/// Luistert naar StoreKit en vraagt de stand op. Alleen in de Store-uitgave, en
		/// maar één keer.
		/// </summary>
		public static void Start() {
			// _gestart is checked and set without a lock, so Start is expected to be called from
			// one thread.
			if (!Distributie.Store || _gestart) return;
			_gestart = true;
			Task.Run(() => {
				unsafe {
					// The callback must be a static method marked UnmanagedCallersOnly so that
					// native code can call it through a plain function pointer.
					delegate* unmanaged<void> terug = &BijMelding;
					fbsk_luister((nint)terug);
				}
				Ververs();
			});
		}

		[System.Runtime.InteropServices.UnmanagedCallersOnlyAttribute]
		private static void BijMelding() => Task.Run(Ververs);

		public static void Ververs() {
			JsonElement? antwoord = Vraag(() => fbsk_stand("com.evriza.drop.year"));
			if (antwoord is null) return;
			Verwerk(antwoord.Value);
		}

		/// <summary>Wat bij dit abonnement hoort, zoals de App Store het aanbiedt.</summary>
		public sealed class Aanbod {
			/// <summary>De naam van het abonnement.</summary>
			public string Naam = "";
			/// <summary>De prijs van het abonnement; leeg als er geen antwoord van de App Store kwam.</summary>
			public string Prijs = "";
			/// <summary>"year" / "day" — de periode waarover die prijs geldt.</summary>
			public string Periode = "";
			/// <summary>De introductie-aanbieding, "The first 7 days free" — leeg als die niet voor U geldt.</summary>
			public string Intro = "";
			/// <summary>De manier waarop het niet lukte, of leeg.</summary>
			public string Fout = "";
		}

		public static Aanbod HaalAanbod() {
			Aanbod aanbod = new Aanbod();
			JsonElement? antwoord = Vraag(() => fbsk_product("com.evriza.drop.year"));
			if (antwoord is null) { aanbod.Fout = "geen antwoord van StoreKit"; return aanbod; }
			JsonElement product = antwoord.Value;
			string fout = Tekst(product, "fout");
			if (fout.Length > 0) { aanbod.Fout = fout; return aanbod; }
			aanbod.Naam = Tekst(product, "naam");
			aanbod.Prijs = Tekst(product, "prijs");
			if (product.TryGetProperty("periode", out JsonElement periode)) aanbod.Periode = PeriodeTekst(periode);
			if (product.TryGetProperty("intro", out JsonElement intro) && intro.TryGetProperty("recht", out JsonElement recht) && recht.ValueKind == JsonValueKind.True) {
				// The intro line only appears when the store reports the user is entitled to it
				// and a period is known.
				string periodeVan = intro.TryGetProperty("periode", out JsonElement periodeVan2) ? PeriodeTekst(periodeVan2, wijzigt: true) : "";
				if (Tekst(intro, "betaalwijze") == "gratis" && periodeVan.Length > 0)
					aanbod.Intro = Taal.F("The first {0} free", periodeVan);
				else if (periodeVan.Length > 0)
					aanbod.Intro = Taal.F("The first {0} for {1}", periodeVan, Tekst(intro, "prijs"));
			}
			return aanbod;
		}

		public enum Koopuitkomst { Gekocht, Geannuleerd, InAfwachting, Fout }

		/// <summary>Opent het aankoopvel van de App Store voor het abonnement.</summary>
		public static Koopuitkomst Koop(out string reden) {
			reden = "";
			JsonElement? antwoordOp = Vraag(() => fbsk_koop("com.evriza.drop.year"));
			if (antwoordOp is null) { reden = Taal.T("The App Store didn't respond."); return Koopuitkomst.Fout; }
			JsonElement antwoord = antwoordOp!.Value;
			string uitkomst = Tekst(antwoord, "uitkomst");
			Logboek.Info("abonnement.koop", "uitkomst", uitkomst, "fout", Tekst(antwoord, "fout"));
			switch (uitkomst) {
				case "gekocht":
					Verwerk(antwoord);
					Telemetrie.Tel("abonnement_gekocht");
					return Koopuitkomst.Gekocht;
				case "geannuleerd":
					return Koopuitkomst.Geannuleerd;
				case "in-afwachting":
					return Koopuitkomst.InAfwachting;
				default:
					reden = Tekst(antwoord, "fout");
					Logboek.Fout("abonnement.koop", "reden", reden);
					return Koopuitkomst.Fout;
			}
		}

		/// <summary>De herstel-knop: vraag de App Store er nog een keer naar.</summary>
		public static bool Herstel(out string reden) {
			reden = "";
			JsonElement? antwoord = Vraag(() => fbsk_herstel("com.evriza.drop.year"));
			if (antwoord is null) { reden = Taal.T("The App Store didn't respond."); return false; }
			reden = Tekst(antwoord.Value, "fout");
			if (reden.Length > 0) {
				Logboek.Fout("abonnement.herstel", "reden", reden);
				return false;
			}
			Verwerk(antwoord.Value);
			Logboek.Info("abonnement.herstel", "actief", Actief);
			return Actief;
		}

		/// <summary>Het antwoord verwerken. Zonder "actief" verandert er niets.</summary>
		private static void Verwerk(JsonElement antwoord) {
			// An answer without "actief", such as one carrying only an error, leaves memory, file
			// and listeners untouched.
			if (!antwoord.TryGetProperty("actief", out JsonElement actief)) return; // {fout:…}
			bool ja = actief.ValueKind == JsonValueKind.True;
			DateTime? tot = null;
			JsonElement toeProbeer;
			// The date is read as UTC; an unreadable or absent date leaves tot null, which on an
			// active answer removes the file.
			if (DateTime.TryParse(Tekst(antwoord, "tot"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime waarde)) tot = waarde;
			bool proef = antwoord.TryGetProperty("proef", out toeProbeer) && toeProbeer.ValueKind == JsonValueKind.True;
			// Actief is read before the lock is taken because its getter takes the same lock and
			// may read the file; reading it here also captures the old answer, which may still
			// come from the file, so a first StoreKit answer that agrees with the file raises no
			// event.
			bool vroeger = Actief;
			lock (Slot) {
				_gezegd = ja;
				// End date and trial flag are only kept for an active subscription; an inactive
				// answer clears both, whatever the store sent along.
				_tot = ja ? tot : null;
				_proef = ja && proef;
			}
			// The file is written with the same end date that goes into memory, and an inactive
			// answer deletes it, so a later start without StoreKit cannot fall back on an old
			// grace period.
			SchrijfBestand(ja ? tot : null);
			if (vroeger != ja) {
				Logboek.Info("abonnement.stand", "actief", ja, "tot", tot, "proef", proef);
				Veranderd?.Invoke();
			}
		}

		/// <summary>
		/// Returns null for a null pointer, a time-out or any exception; every other answer,
		/// including one with a "fout" field, is passed on for the caller to judge.
		/// </summary>
		private static JsonElement? Vraag(Func<nint> oproep) {
			nint p = nint.Zero;
			try {
				p = oproep();
				if (p == nint.Zero) return null;
				using JsonDocument doc = JsonDocument.Parse(Marshal.PtrToStringUTF8(p) ?? "");
				// The element is cloned because the document it came from is disposed when this
				// method leaves.
				JsonElement antwoord = doc.RootElement.Clone();
				// A time-out from the native side is treated as no answer at all, so callers
				// report that the App Store did not respond rather than showing the time-out as an
				// error text.
				if (Tekst(antwoord, "fout") == "time-out") { Logboek.Fout("abonnement.time-out"); return null; }
				return antwoord;
			} catch (Exception deRampzalig) {
				Logboek.Fout("abonnement.aanroep", "soort", deRampzalig.GetType().Name, "reden", deRampzalig.Message);
				return null;
			} finally {
				// The native string is always handed back to the library that allocated it, also
				// after a parse failure; an error while freeing is swallowed so it cannot replace
				// the result.
				if (p != nint.Zero) try { fbsk_vrij(p); } catch (Exception) { }
			}
		}

		/// <summary>
		/// Returns "" for a missing key or a non-object; non-string values come back as their JSON
		/// text, so a number 3 becomes "3".
		/// </summary>
		private static string Tekst(JsonElement object_in_gebondel, string toets) =>
			object_in_gebondel.ValueKind == JsonValueKind.Object && object_in_gebondel.TryGetProperty(toets, out JsonElement waarde)
				? (waarde.ValueKind == JsonValueKind.String ? waarde.GetString() ?? "" : waarde.ToString())
				: "";

		/// <summary>Eén eenheid zonder getal ("year"); met wijzigt telt een week als zeven dagen en komt het getal erbij.</summary>
		private static string PeriodeTekst(JsonElement eenheid_van_van, bool wijzigt = false) {
			// A missing or non-integer "aantal" counts as 1.
			int aantal = eenheid_van_van.TryGetProperty("aantal", out JsonElement aantal_2) && aantal_2.TryGetInt32(out int waarde) ? waarde : 1;
			string tijdperk = Tekst(eenheid_van_van, "eenheid");
			// With wijzigt a week becomes days, so an intro period of 2 weeks reads "14 days";
			// without wijzigt a single unit has no number, such as "year".
			if (tijdperk == "week" && wijzigt) { aantal *= 7; tijdperk = "dag"; }
			if (aantal == 1 && !wijzigt) return tijdperk switch { "dag" => Taal.T("day"), "week" => Taal.T("week"), "maand" => Taal.T("month"), "jaar" => Taal.T("year"), _ => tijdperk };
			return tijdperk switch {
				"dag" => aantal == 1 ? Taal.T("1 day") : Taal.F("{0} days", aantal),
				"week" => aantal == 1 ? Taal.T("1 week") : Taal.F("{0} weeks", aantal),
				"maand" => aantal == 1 ? Taal.T("1 month") : Taal.F("{0} months", aantal),
				"jaar" => aantal == 1 ? Taal.T("1 year") : Taal.F("{0} years", aantal),
				_ => aantal + " " + tijdperk,
			};
		}

		// --- het bestand dat het antwoord van de App Store onthoudt ---------------------

		private static readonly object Slot = new object();
		private static string Bestand => Path.Combine(Instellingen.Map, "abonnement.dat");

		private static DateTime? LeesBestand() {
			try {
				if (!File.Exists(Bestand)) return null;
				string inhoud = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Bestand).Trim()));
				// The last '|' separates the HMAC from the rest, so the hash itself must never
				// contain that character.
				int behoorlijkheid = inhoud.LastIndexOf('|');
				if (behoorlijkheid < 0) return null;
				string deel1r = inhoud[..behoorlijkheid];
				// De HMAC en de hardware-afdruk maken het bestand op een andere Mac waardeloos.
				if (!string.Equals(inhoud[(behoorlijkheid + 1)..], Proefanker.Hmac(deel1r), StringComparison.OrdinalIgnoreCase)) return null;
				string[] deeltje = deel1r.Split('|');
				// The layout is format "1", hardware hash, then UTC ticks of the end date; any
				// other field count or version makes the file count as absent.
				if (deeltje.Length != 3 || deeltje[0] != "1" || deeltje[1] != Proefanker.HardwareHash()) return null;
				if (!long.TryParse(deeltje[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks)) return null;
				return new DateTime(ticks, DateTimeKind.Utc);
			} catch (Exception)
			{ return null; }
		}

		private static void SchrijfBestand(DateTime? tot) {
			try {
				// Null means no coverage is known, so the file is removed instead of being written
				// empty.
				if (tot is null) { if (File.Exists(Bestand)) File.Delete(Bestand); return; }
				// Ticks are written with the invariant culture so reading them back does not
				// depend on the system locale.
				string deel1r = "1|" + Proefanker.HardwareHash() + "|" + tot.Value.Ticks.ToString(CultureInfo.InvariantCulture);
				File.WriteAllText(Bestand, Convert.ToBase64String(Encoding.UTF8.GetBytes(deel1r + "|" + Proefanker.Hmac(deel1r))));
			} catch (Exception deRampzalig) { Logboek.Fout("abonnement.bestand", "reden", deRampzalig.Message); }
		}
	}

	/// <summary>
	/// Het bonnetje dat de Mac van de App Store heeft: de handtekening wordt nagelopen tot
	/// de Apple Root CA, en de velden die erin staan worden gelezen.
	/// </summary>
	public static class StoreBon {
		/// <summary>Waar het bonnetje ligt: Contents/_MASReceipt/receipt in de app-bundel.</summary>
		public static string Pad => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "_MASReceipt", "receipt"));

		/// <summary>Het bonnetje van deze Mac beoordelen, tegen het bundle-ID van dit programma.</summary>
		public static Uitkomst Controleer() => Controleer(Pad, "com.evriza.drop");

		/// <param name="pad">Het pad naar het bonnetje.</param>
		/// <param name="bundelkenmerk">Het bundle-ID dat erin moet staan.</param>
		public static Uitkomst Controleer(string pad, string bundelkenmerk) {
			Uitkomst uitkomst = new Uitkomst();
			byte[] b;
			try {
				if (!File.Exists(pad)) { uitkomst.Stand = Stand.Ontbreekt; uitkomst.Reden = "geen bonnetje op " + pad; return uitkomst; }
				b = File.ReadAllBytes(pad);
			} catch (Exception exc) {
				uitkomst.Stand = Stand.Ontbreekt; uitkomst.Reden = "bonnetje niet leesbaar: " + exc.Message; return uitkomst;
			}
			return Controleer(b, bundelkenmerk);
		}

		public static Uitkomst Controleer(byte[] b, string bundelkenmerk) {
			// The result starts out invalid; only the full path through the checks sets Geldig,
			// and every exception leaves it invalid with the exception as reason.
			Uitkomst uitkomst = new Uitkomst { Stand = Stand.Ongeldig };
			try {
				SignedCms cms = new SignedCms();
				cms.Decode(b);
				// Alleen de handtekening; de keten wordt hieronder tegen Apples wortel gebouwd.
				cms.CheckSignature(true);
				if (cms.SignerInfos.Count == 0) { uitkomst.Reden = "geen ondertekenaar"; return uitkomst; }
				X509Certificate2? ondertekenaar = cms.SignerInfos[0].Certificate;
				if (ondertekenaar is null) { uitkomst.Reden = "ondertekenaar zonder certificaat"; return uitkomst; }
				// The bundle ID is only read after the signature and the chain have passed, so its
				// value is never taken from an unsigned receipt.
				if (!KetenNaarApple(ondertekenaar, cms.Certificates, out string reden_b)) { uitkomst.Reden = "keten loopt niet naar Apple Root CA: " + reden_b; return uitkomst; }

				Ontleed(cms.ContentInfo.Content, uitkomst);
				if (!string.Equals(uitkomst.BundleId, bundelkenmerk, StringComparison.Ordinal)) {
					uitkomst.Reden = "bundle-ID in bonnetje is \"" + uitkomst.BundleId + "\""; return uitkomst;
				}
				uitkomst.Stand = Stand.Geldig;
				uitkomst.Reden = "";
				return uitkomst;
			} catch (Exception deRampzalig) {
				uitkomst.Reden = deRampzalig.GetType().Name + ": " + deRampzalig.Message;
				return uitkomst;
			}
		}

		private static bool KetenNaarApple(X509Certificate2 ondertekenaar, X509Certificate2Collection overige, out string reden) {
			reden = "";
			// De Apple Root CA is hier het anker van de keten, niet de systeemwinkel.
			using X509Certificate2 wortel = X509Certificate2.CreateFromPem(
				"-----BEGIN CERTIFICATE-----\n" +
				"MIIEuzCCA6OgAwIBAgIBAjANBgkqhkiG9w0BAQUFADBiMQswCQYDVQQGEwJVUzET\n" +
				"MBEGA1UEChMKQXBwbGUgSW5jLjEmMCQGA1UECxMdQXBwbGUgQ2VydGlmaWNhdGlv\n" +
				"biBBdXRob3JpdHkxFjAUBgNVBAMTDUFwcGxlIFJvb3QgQ0EwHhcNMDYwNDI1MjE0\n" +
				"MDM2WhcNMzUwMjA5MjE0MDM2WjBiMQswCQYDVQQGEwJVUzETMBEGA1UEChMKQXBw\n" +
				"bGUgSW5jLjEmMCQGA1UECxMdQXBwbGUgQ2VydGlmaWNhdGlvbiBBdXRob3JpdHkx\n" +
				"FjAUBgNVBAMTDUFwcGxlIFJvb3QgQ0EwggEiMA0GCSqGSIb3DQEBAQUAA4IBDwAw\n" +
				"ggEKAoIBAQDkkakJH5HbHkdQ6wXtXnmELes2oldMVeyLGYne+Uts9QerIjAC6Bg+\n" +
				"+FAJ039BqJj50cpmnCRrEdCju+QbKsMflZ56DKRHi1vUFjczy8QPTc4UadHJGXL1\n" +
				"XQ7Vf1+b8iUDulWPTV0N8WQ1IxVLFVkds5T39pyez1C6wVhQZ48ItCD3y6wsIG9w\n" +
				"tj8BMIy3Q88PnT3zK0koGsj+zrW5DtleHNbLPbU6rfQPDgCSC7EhFi501TwN22IW\n" +
				"q6NxkkdTVcGvL0Gz+PvjcM3mo0xFfh9Ma1CWQYnEdGILEINBhzOKgbEwWOxaBDKM\n" +
				"aLOPHd5lc/9nXmW8Sdh2nzMUZaF3lMktAgMBAAGjggF6MIIBdjAOBgNVHQ8BAf8E\n" +
				"BAMCAQYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUK9BpR5R2Cf70a40uQKb3\n" +
				"R01/CF4wHwYDVR0jBBgwFoAUK9BpR5R2Cf70a40uQKb3R01/CF4wggERBgNVHSAE\n" +
				"ggEIMIIBBDCCAQAGCSqGSIb3Y2QFATCB8jAqBggrBgEFBQcCARYeaHR0cHM6Ly93\n" +
				"d3cuYXBwbGUuY29tL2FwcGxlY2EvMIHDBggrBgEFBQcCAjCBthqBs1JlbGlhbmNl\n" +
				"IG9uIHRoaXMgY2VydGlmaWNhdGUgYnkgYW55IHBhcnR5IGFzc3VtZXMgYWNjZXB0\n" +
				"YW5jZSBvZiB0aGUgdGhlbiBhcHBsaWNhYmxlIHN0YW5kYXJkIHRlcm1zIGFuZCBj\n" +
				"b25kaXRpb25zIG9mIHVzZSwgY2VydGlmaWNhdGUgcG9saWN5IGFuZCBjZXJ0aWZp\n" +
				"Y2F0aW9uIHByYWN0aWNlIHN0YXRlbWVudHMuMA0GCSqGSIb3DQEBBQUAA4IBAQBc\n" +
				"NplMLXi37Yyb3PN3m/J20ncwT8EfhYOFG5k9RzfyqZtAjizUsZAS2L70c5vu0mQP\n" +
				"y3lPNNiiPvl4/2vIB+x9OYOLUyDTOMSxv5pPCmv/K/xZpwUJfBdAVhEedNO3iyM7\n" +
				"R6PVbyTi69G3cN8PReEnyvFteO3ntRcXqNx+IjXKJdXZD9Zr1KIkIxH3oayPc4Fg\n" +
				"xhtbCS+SsvhESPBgOJ4V9T0mZyCKM2r3DYLP3uujL/lTaltkwGMzd/c6ByxW69oP\n" +
				"IQ7aunMZT7XZNn/Bh1XZp5m5MkL72NVxnn6hUrcbvZNCJBIqxw8dtk2cXmPIS4AX\n" +
				"UKqK1drk/NAJBzewdXUh\n" +
				"-----END CERTIFICATE-----\n");
			using X509Chain keten = new X509Chain();
			keten.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
			keten.ChainPolicy.CustomTrustStore.Add(wortel);
			keten.ChainPolicy.ExtraStore.AddRange(overige);
			keten.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			// Expired certificates in the chain are accepted, so a receipt signed earlier still
			// passes after its signing certificate has lapsed; revocation is not consulted.
			keten.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid;
			if (!keten.Build(ondertekenaar)) {
				StringBuilder stavingsbrief = new StringBuilder();
				foreach (X509ChainStatus status in keten.ChainStatus) stavingsbrief.Append(status.Status).Append(' ');
				reden = stavingsbrief.ToString().Trim();
				return false;
			}
			// The chain must end at exactly the embedded root, matched by thumbprint, so a chain
			// that builds to some other trusted root is rejected.
			X509ChainElement einde = keten.ChainElements[keten.ChainElements.Count - 1];
			if (!einde.Certificate.Thumbprint.Equals(wortel.Thumbprint, StringComparison.OrdinalIgnoreCase)) {
				reden = "eindigt bij " + einde.Certificate.Subject; return false;
			}
			return true;
		}

		/// <summary>
		/// Leest de velden van het bonnetje die hier gebruikt worden: omgeving, bundle-ID,
		/// versie, oorspronkelijke versie en aankoopdatum. De rest wordt overgeslagen.
		/// </summary>
		private static void Ontleed(byte[] b, Uitkomst uitkomst) {
			// Each attribute is a sequence of type, field version and an octet string whose
			// content is itself DER; unknown types are read and skipped.
			AsnReader robotgezicht = new AsnReader(b, AsnEncodingRules.DER).ReadSetOf(); // SET OF ReceiptAttribute
			while (robotgezicht.HasData) {
				AsnReader grond = robotgezicht.ReadSequence();
				int trekking = (int)grond.ReadInteger();
				grond.ReadInteger(); // versie van het veld
				byte[] object_in_gebondel = grond.ReadOctetString();
				switch (trekking) {
					case 0: uitkomst.Omgeving = Utf8(object_in_gebondel); break;
					case 2: uitkomst.BundleId = Utf8(object_in_gebondel); break;
					case 3: uitkomst.Versie = Utf8(object_in_gebondel); break;
					case 19: uitkomst.OorspronkelijkeVersie = Utf8(object_in_gebondel); break;
					// The purchase date is parsed as UTC text; an unreadable date leaves Aankoop
					// null rather than failing the receipt.
					case 12: if (DateTime.TryParse(Ia5(object_in_gebondel), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime aankoop)) uitkomst.Aankoop = aankoop; break;
				}
			}
		}

		private static string Utf8(byte[] b) {
			// De waarde is zelf weer DER-gecodeerd.
			try {
				// A value that is not a DER UTF8String gives "" instead of failing the whole
				// receipt.
				return new AsnReader(b, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.UTF8String);
			} catch (Exception) { return ""; }
		}

		// IA5String is ASCII.
		private static string Ia5(byte[] b) {
			try {
				return new AsnReader(b, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.IA5String);
			} catch (Exception) { return ""; }
		}

		/// <summary>
		/// Controleert een bonnetje en schrijft de uitkomst naar de console. Geeft 0 als het
		/// bonnetje geldig is, anders 1.
		/// </summary>
		/// <param name="pad">Het pad naar het bonnetje; blank pakt dat van deze Mac.</param>
		/// <param name="bundelkenmerk">Het bundle-ID dat erin moet staan; blank pakt dat van dit programma.</param>
		public static int Toets(string? pad, string? bundelkenmerk) {
			// Without a path the receipt and bundle ID of this program are used, and any bundle ID
			// passed in is ignored.
			Uitkomst uitkomst = string.IsNullOrEmpty(pad) ? Controleer() : Controleer(pad, bundelkenmerk ?? "com.evriza.drop");
			Console.WriteLine("bonnetje:   " + (string.IsNullOrEmpty(pad) ? Pad : pad));
			Console.WriteLine("stand:      " + uitkomst.Stand + (uitkomst.Reden.Length > 0 ? " (" + uitkomst.Reden + ")" : ""));
			Console.WriteLine("bundle-ID:  " + uitkomst.BundleId);
			Console.WriteLine("versie:     " + uitkomst.Versie + (uitkomst.OorspronkelijkeVersie.Length > 0 ? " (eerste: " + uitkomst.OorspronkelijkeVersie + ")" : ""));
			Console.WriteLine("omgeving:   " + uitkomst.Omgeving);
			Console.WriteLine("aankoop:    " + (uitkomst.Aankoop is null ? "-" : uitkomst.Aankoop.Value.ToString("u")));
			// Exit code 0 only for a valid receipt; a missing and an invalid one both give 1.
			return uitkomst.Stand == Stand.Geldig ? 0 : 1;
		}

		public sealed class Uitkomst {
			public Stand Stand;
			public DateTime? Aankoop;
			public string Reden = "";
			public string BundleId = "";
			public string Versie = "";
			public string OorspronkelijkeVersie = "";
			public string Omgeving = "";
		}

		public enum Stand { Geldig, Ontbreekt, Ongeldig }
	}
}
