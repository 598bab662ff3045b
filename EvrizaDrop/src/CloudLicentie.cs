/*
 * Checks, registers and releases license seats against a license server over HTTP GET, and reads
 * the JSON replies with small string scanners instead of a JSON parser. Each request goes through
 * Haal, which turns a timeout, exception or non-success status into null, and callers map that
 * null to WeetNiet or an empty result. A key is first normalized to FBR-XXXXX-XXXXX-XXXXX, and an
 * unusable key returns at once without any request. Controleer writes to the given LicentieOpslag
 * only after ObneVio.CloudToken.HoortBij accepts the token and signature. Zonderspaties removes
 * whitespace outside strings, so fixed patterns such as "valid":true match however the server
 * formats its JSON.
 */
using System.Text;

namespace Evriza.Drop {
	public static class CloudLicentie {
		/// <summary>
		/// One client is created when the class is first used and shared by every request, so the
		/// API key and Accept headers set in MaakClient go out on all calls.
		/// </summary>
		static readonly System.Net.Http.HttpClient Http = MaakClient();
		static System.Net.Http.HttpClient MaakClient() {
			// The same 6000 ms limit is also enforced per request by the CancellationTokenSource
			// in Haal.
			System.Net.Http.HttpClient h = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromMilliseconds(6000) };
			h.DefaultRequestHeaders.Add("X-Evriza-Api-Key", "YOUR_API_KEY");
			h.DefaultRequestHeaders.Add("Accept", "application/json");
			return h;
		}

		// EVRIZA_DROP_LICENTIESERVER zet het adres van de licentieserver, bv. een stand-in op deze machine.
		static string Basis => (System.Environment.GetEnvironmentVariable("EVRIZA_DROP_LICENTIESERVER") is { Length: > 0 } adres
			? adres.TrimEnd('/') : "https://licenties.example") + "/wp-json/cloud/v1/";

		/// <summary>
		/// An empty user name becomes "onbekend", so the username and origin parameters are never
		/// empty.
		/// </summary>
		public static string Gebruikersnaam() {
			string u = System.Environment.UserName;
			if (!string.IsNullOrEmpty(u)) return u;
			return "onbekend";
		}

		public static string Herkomst() {
			return System.Environment.MachineName + @"\" + Gebruikersnaam();
		}

		/// <summary>
		/// Upper-cases the input, keeps only A-Z and 0-9, then needs exactly 18 characters starting
		/// with FBR; for example "fbr 12345-abcde-67890" becomes FBR12345ABCDE67890 and then
		/// "FBR-12345-ABCDE-67890". Any other length or prefix, and null, return "", which callers
		/// treat as a malformed key.
		/// </summary>
		public static string Normaliseer(string invoer) {
			if (string.IsNullOrEmpty(invoer)) return "";
			StringBuilder schoon = new StringBuilder();
			foreach (char c in invoer.ToUpperInvariant()) {
				if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) schoon.Append(c);
			}
			string d = schoon.ToString();
			if (d.Length != 18 || !d.StartsWith("FBR")) return "";
			return "FBR-" + d.Substring(3, 5) + "-" + d.Substring(8, 5) + "-" + d.Substring(13, 5);
		}

		/// <summary>
		/// "valid":false wins even when "valid":true also appears; valid but
		/// "seat_registered":false is still Nee; a body with neither flag, or no body, is WeetNiet.
		/// </summary>
		public static Serverantwoord Duid(string lichaam) {
			if (lichaam == null) return Serverantwoord.WeetNiet;
			bool geldig = Bevat(lichaam, "\"valid\":true");
			bool ongeldig = Bevat(lichaam, "\"valid\":false");
			if (!geldig && !ongeldig) return Serverantwoord.WeetNiet;
			if (ongeldig) return Serverantwoord.Nee;
			if (Bevat(lichaam, "\"seat_registered\":false")) return Serverantwoord.Nee;
			return Serverantwoord.Ja;
		}

		public static Serverantwoord Controleer(string toets, LicentieOpslag opslag, string huidigeVersie) {
			string t = Normaliseer(toets);
			if (t.Length == 0) return Serverantwoord.Nee;
			// The version is sent only when the stored VersieVoor equals the current, non-empty
			// version.
			bool metVersie = opslag != null && (opslag.VersieVoor ?? "") == huidigeVersie && huidigeVersie.Length > 0;
			string antwoord = Haal(Basis + "check" +
				"?key=" + Url(t) + "&username=" + Url(Gebruikersnaam()) + "&origin=" + Url(Herkomst()) + "&geheim=0" +
				(metVersie ? "&version=" + Url(huidigeVersie) : "") + "&app=drop-macos");
			Serverantwoord oordeel = Duid(antwoord);
			// Nee and WeetNiet are passed back as they are, and nothing is written to the store.
			if (oordeel != Serverantwoord.Ja) return oordeel;
			string token = Veld(antwoord, "token");
			string handtekening = Veld(antwoord, "signature");
			// A token that fails the signature check counts as no usable answer rather than a
			// refusal, and the stored license stays unchanged.
			if (!ObneVio.CloudToken.HoortBij(token, handtekening, t, Gebruikersnaam())) return Serverantwoord.WeetNiet;
			opslag.Token = token.Replace("\\/", "/");
			opslag.TokenHandtekening = handtekening.Replace("\\/", "/");
			opslag.Actief = true;
			// Missing or non-string fields are stored as "", missing numbers as 0, and an
			// unparseable expires_at as null.
			opslag.Features = Veld(antwoord, "features_csv");
			opslag.Soort = Veld(antwoord, "type");
			opslag.Product = Veld(antwoord, "product");
			opslag.Eigenaar = Veld(antwoord, "owner_email");
			opslag.Portal = Veld(antwoord, "portal");
			opslag.SeatLimiet = Nummer(antwoord, "seat_limit");
			opslag.SeatsGebruikt = Nummer(antwoord, "seats_used");
			opslag.VerlooptOp = Datum(Veld(antwoord, "expires_at"));
			opslag.LaatsteControle = System.DateTime.UtcNow;
			// LaatsteControle is set in UTC just before the store is saved, so it records this
			// successful check.
			opslag.Bewaar();
			return Serverantwoord.Ja;
		}

		// Nee betekent: er is een antwoord, en dit apparaat geeft geen recht.
		// WeetNiet betekent: geen bruikbaar antwoord van de server.
		public static Serverantwoord MeldAan(string toets, out string reden) {
			reden = "";
			string t = Normaliseer(toets);
			if (t.Length == 0) { reden = "vorm"; return Serverantwoord.Nee; }
			string lichaam = Haal(Basis + "register-or-check-seat" +
				"?key=" + Url(t) + "&username=" + Url(Gebruikersnaam()) + "&origin=" + Url(Herkomst()) + "&geheim=0&app=drop-macos");
			if (lichaam == null) return Serverantwoord.WeetNiet;
			// "ok":true is enough for Ja, whatever else the body contains.
			if (Bevat(lichaam, "\"ok\":true")) return Serverantwoord.Ja;
			reden = Veld(lichaam, "reason");
			if (reden == "no_licenses_left") return Serverantwoord.GeenSeatsVrij;
			// A race_retry reason, or a body with no explicit "ok":false, counts as no usable
			// answer; only an explicit refusal with another reason becomes Nee, with that reason
			// left in reden.
			if (reden == "race_retry" || !Bevat(lichaam, "\"ok\":false")) return Serverantwoord.WeetNiet;
			return Serverantwoord.Nee;
		}

		/// <summary>
		/// The reply is ignored. Token and signature are added only when both are stored, and a
		/// malformed key sends nothing at all.
		/// </summary>
		public static void MeldAf(string toets, LicentieOpslag opslag) {
			string t = Normaliseer(toets);
			if (t.Length == 0) return;
			string token = "";
			if (opslag != null && !string.IsNullOrEmpty(opslag.Token) && !string.IsNullOrEmpty(opslag.TokenHandtekening)) {
				token = "&token=" + Url(opslag.Token) + "&signature=" + Url(opslag.TokenHandtekening);
			}
			Haal(Basis + "release-seat" +
				"?key=" + Url(t) + "&username=" + Url(Gebruikersnaam()) + "&origin=" + Url(Herkomst()) + token);
		}

		/// <summary>
		/// Returns the reply's status field. When there is no reply, or its app field is not
		/// drop-macos, it returns "" and both out values stay "".
		/// </summary>
		public static string VersieStand(string versie, out string boodschap, out string nieuwste) {
			boodschap = "";
			nieuwste = "";
			string lichaam = Haal(Basis + "versie" +
				"?versie=" + Url(versie) + "&app=drop-macos");
			if (lichaam == null) return "";
			if (Veld(lichaam, "app") != "drop-macos") return "";
			boodschap = Veld(lichaam, "message");
			nieuwste = Veld(lichaam, "newest");
			return Veld(lichaam, "status");
		}

		/// <summary>
		/// Sends at most the first four ids; with six ids only four are sent and checked. The
		/// reply's "now" goes to Proefanker as server time, and for each id sent, a string field
		/// named after that id is passed on as its first-use time. Returns null for a null or empty
		/// list or when there is no reply.
		/// </summary>
		public static System.Collections.Generic.List<string> DemoIngetrokken(System.Collections.Generic.List<string> toetsjes, string install, int dagen) {
			if (toetsjes == null || toetsjes.Count == 0) return null;
			var telling = toetsjes.GetRange(0, System.Math.Min(4, toetsjes.Count));
			string body = Haal(Basis + "demo-status" +
				"?token=" + Url(string.Join(",", telling)) + "&install=" + Url(install) +
				"&editie=creator" +
				"&dagen=" + dagen);
			if (body != null) {
				Proefanker.MeldServerTijd(Veld(body, "now"));
				foreach (string t2 in telling) {
					string eerst = Veld(body, t2);
					if (!string.IsNullOrEmpty(eerst)) Proefanker.MeldServerEerste(t2, eerst);
				}
			}
			return LeesIngetrokken(body);
		}

		/// <summary>
		/// Collects the quoted strings after "revoked":[ up to the first ']'; for example
		/// "revoked": ["a1", "b2"] gives a1 and b2. With no revoked array the list is empty, and
		/// only a null body gives null.
		/// </summary>
		public static System.Collections.Generic.List<string> LeesIngetrokken(string lichaam) {
			if (lichaam == null) return null;
			var lijst = new System.Collections.Generic.List<string>();
			string z = Zonderspaties(lichaam);
			int s = z.IndexOf("\"revoked\":[", System.StringComparison.Ordinal);
			if (s < 0) return lijst;
			s += "\"revoked\":[".Length;
			StringBuilder h = new StringBuilder();
			bool binnen = false;
			while (s < z.Length && z[s] != ']') {
				char c = z[s++];
				if (c == '"') {
					if (binnen) { lijst.Add(h.ToString()); h.Clear(); }
					binnen = !binnen;
				} else if (binnen) h.Append(c);
			}
			return lijst;
		}

		/// <summary>
		/// Blocks the calling thread on the async calls. The body is returned only for a 2xx
		/// status, and every exception becomes null.
		/// </summary>
		static string Haal(string adres) {
			try {
				using (System.Threading.CancellationTokenSource tijd = new System.Threading.CancellationTokenSource(6000)) {
					var antwoord = Http.GetAsync(adres, tijd.Token).GetAwaiter().GetResult();
					if (!antwoord.IsSuccessStatusCode) return null;
					return antwoord.Content.ReadAsStringAsync().GetAwaiter().GetResult();
				}
			} catch (System.Exception) {
				return null;
			}
		}

		static string Url(string tekst) {
			// Null is sent as an empty parameter.
			return System.Uri.EscapeDataString(tekst ?? "");
		}

		static bool Bevat(string lichaam, string stuk) {
			// The search runs on the whitespace-stripped body, so patterns must be written without
			// spaces.
			return lichaam != null && Zonderspaties(lichaam).Contains(stuk);
		}

		static string Zonderspaties(string lichaam) {
			// Witruimte buiten tekst tussen aanhalingstekens weghalen; binnen tekst blijft alles staan.
			StringBuilder s = new StringBuilder(lichaam.Length);
			bool binnenTekst = false;
			for (int i = 0; i < lichaam.Length; i++) {
				char c = lichaam[i];
				// A quote right after a backslash does not toggle string mode; for example {"a":
				// "x y"} becomes {"a":"x y"}.
				if (c == '"' && (i == 0 || lichaam[i - 1] != '\\')) binnenTekst = !binnenTekst;
				if (binnenTekst || (c != ' ' && c != '\n' && c != '\r' && c != '\t')) s.Append(c);
			}
			return s.ToString();
		}

		/// <summary>
		/// Returns the string value at the first occurrence of the key anywhere in the body, nested
		/// objects included. Numbers, booleans and null give "". A backslash makes the next
		/// character literal, so \/ becomes / and \" becomes ".
		/// </summary>
		static string Veld(string lichaam, string veld) {
			string z = Zonderspaties(lichaam);
			string zoek = "\"" + veld + "\":";
			int p = z.IndexOf(zoek, System.StringComparison.Ordinal);
			if (p < 0) return "";
			p += zoek.Length;
			if (p >= z.Length) return "";
			if (z[p] == 'n') return ""; // null, niet de string "null"
			if (z[p] != '"') return "";
			p++;
			StringBuilder h = new StringBuilder();
			while (p < z.Length && z[p] != '"') {
				if (z[p] == '\\' && p + 1 < z.Length) p++;
				h.Append(z[p++]);
			}
			return h.ToString();
		}

		/// <summary>
		/// Reads digits and minus signs right after the key; for example "seat_limit": 5 gives 5. A
		/// missing key, a quoted value or a value outside int range gives 0.
		/// </summary>
		static int Nummer(string lichaam, string veld) {
			string z = Zonderspaties(lichaam);
			string zoek = "\"" + veld + "\":";
			int p = z.IndexOf(zoek, System.StringComparison.Ordinal);
			if (p < 0) return 0;
			p += zoek.Length;
			StringBuilder h = new StringBuilder();
			while (p < z.Length && (char.IsDigit(z[p]) || z[p] == '-')) h.Append(z[p++]);
			int getal;
			return int.TryParse(h.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out getal) ? getal : 0;
		}

		/// <summary>
		/// Parses with the invariant culture. An empty or unparseable value gives null.
		/// </summary>
		static System.DateTime? Datum(string tekst) {
			if (string.IsNullOrEmpty(tekst)) return null;
			System.DateTime d;
			return System.DateTime.TryParse(tekst, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? (System.DateTime?)d : null;
		}
	}
}
