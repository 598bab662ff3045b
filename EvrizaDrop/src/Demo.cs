/*
 * Decodes offline demo keys, checks them with an HMAC-SHA256 truncated to 8 bytes, and works out
 * when they end and whether they may still start. Lees turns the text into a DemoToken. Einde,
 * DagenOver and MagStarten combine that token with LicentieOpslag and with Proefanker, which
 * supplies the current time, first-use times and a tamper flag. ZetOpgebruikt records a demo as
 * used and saves it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Evriza.Drop {
	/// <summary>
	/// Geldig stays false unless Lees completes every check; the other fields mean something only
	/// when it is true.
	/// </summary>
	public sealed class DemoToken {
		public int Soort;
		public int Feature;
		public long Waarde;   // dagen, of einddatum als yyyyMMdd
		public string Id = "";
		public bool Geldig;
	}

	public static class Demo {
		const string Geheim = "YOUR_DEMO_SECRET";

		/// <summary>
		/// Layout after "FBRDEMO" in hex: byte 0 is the kind, two more bytes follow, then a payload
		/// whose length depends on the kind, then 8 MAC bytes over everything before them. Kind 2,
		/// for example, has a 2-byte payload: 5 signed bytes plus 8 MAC bytes make 13 bytes, so 26
		/// hex digits. Any failure, including non-hex digits, returns a token with Geldig false.
		/// </summary>
		public static DemoToken Lees(string invoer) {
			DemoToken d = new DemoToken();
			try {
				if (string.IsNullOrEmpty(invoer)) return d;
				// Case, spaces and hyphens are ignored, so grouped or lower-case input is
				// accepted.
				string s = invoer.Trim().ToUpperInvariant().Replace(" ", "").Replace("-", "");
				if (!s.StartsWith("FBRDEMO")) return d;
				s = s.Substring("FBRDEMO".Length);
				if (s.Length < 2 || s.Length % 2 != 0) return d;

				byte[] alles = new byte[s.Length / 2];
				for (int i = 0; i < alles.Length; i++)
					alles[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);

				int soort = alles[0];
				int tokenLengte;
				switch (soort) {
					case 1: tokenLengte = 4; break;
					case 2: tokenLengte = 2; break;
					case 3: tokenLengte = 3; break;
					case 4: tokenLengte = 5; break; // feature + datum (yyyyMMdd)
					case 5: tokenLengte = 3; break; // feature + dagen
					default: return d;
				}
				int vastTot = 3 + tokenLengte;
				if (alles.Length != vastTot + 8) return d;

				byte[] deel = new byte[vastTot];
				Array.Copy(alles, 0, deel, 0, vastTot);
				// Only the first 8 of the 32 MAC bytes are compared.
				byte[] handtekening = Hmac(deel);
				for (int i = 0; i < 8; i++)
					if (handtekening[i] != alles[vastTot + i]) return d;

				int p = 3;
				// Kinds 3, 4 and 5 start their payload with a feature byte. Kinds 1 and 4 then
				// read 4 big-endian bytes (00 00 01 2C gives 300), and the others read 2 (00 1E
				// gives 30).
				if (soort == 3 || soort == 4 || soort == 5) { d.Feature = alles[p]; p++; }
				if (soort == 1 || soort == 4) {
					d.Waarde = ((long)alles[p] << 24) | ((long)alles[p + 1] << 16) | ((long)alles[p + 2] << 8) | alles[p + 3];
				} else {
					d.Waarde = (alles[p] << 8) | alles[p + 1];
				}
				d.Soort = soort;
				// The id is the hex of the 8 MAC bytes, so each distinct key gets its own id for
				// used, disabled and first-use records.
				d.Id = Hex(alles, vastTot, 8);
				d.Geldig = true;
				return d;
			} catch (Exception) { return d; }
		}

		// Tot wanneer iemand deze sleutel mag gebruiken; null = eeuwig.
		public static DateTime? Einde(DemoToken token, LicentieOpslag licentie) {
			// Kind 3 never ends. Kinds 1 and 4 end at 23:59:59 on the yyyyMMdd date, and an
			// impossible date gives null. Kinds 2 and 5 end Waarde days after the earliest first
			// use, for example 30 days after it.
			if (token == null || !token.Geldig) return null;
			if (token.Soort == 3) return null;
			if (token.Soort == 1 || token.Soort == 4) {
				int jaar = (int)(token.Waarde / 10000);
				int maand = (int)((token.Waarde / 100) % 100);
				int dag = (int)(token.Waarde % 100);
				try { return new DateTime(jaar, maand, dag, 23, 59, 59); }
				catch (Exception) { return null; }
			}
			// Anders telt het aantal dagen vanaf het eerste gebruik.
			DateTime stand = Proefanker.EersteGebruik(token.Id);
			DateTime opThisStation;
			if (licentie != null && licentie.DemoEersteGebruik.TryGetValue(token.Id, out opThisStation)
					&& opThisStation.ToUniversalTime() < stand) {
				// Het eerdere eerste gebruik op dit station telt, en wordt ook gemeld.
				stand = opThisStation.ToUniversalTime();
				// The earlier first use recorded on this station is also passed to Proefanker.
				Proefanker.MeldServerEerste(token.Id, stand.ToString("o", CultureInfo.InvariantCulture));
			}
			DateTime gesprongen;
			// The EVRIZA_DROP_PROEF_START time can only move the start earlier.
			if (Nagebootst(out gesprongen) && gesprongen.ToUniversalTime() < stand) stand = gesprongen.ToUniversalTime();
			return stand.AddDays(token.Waarde).ToLocalTime();
		}

		// Alleen bij een bewust nagebootste test, niet in gewoon gebruik of in een regressierun.
		public static bool Nagebootst(out DateTime laatsteTijd) {
			// Returns true only when EVRIZA_DROP_PROEF_START parses as a date with the invariant
			// culture.
			laatsteTijd = DateTime.MinValue;
			string start = Environment.GetEnvironmentVariable("EVRIZA_DROP_PROEF_START");
			return !string.IsNullOrEmpty(start) && DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.None, out laatsteTijd);
		}

		public static bool Nagebootst() { DateTime laatste; return Nagebootst(out laatste); }

		private static DateTime _laatstGetoond = DateTime.MinValue;
		public static bool OnlangsGetoond() {
			// True for 60 seconds after MarkeerGetoond. The time is held in a static field, so it
			// lasts only for this process.
			return (DateTime.UtcNow - _laatstGetoond).TotalSeconds < 60;
		}
		public static void MarkeerGetoond() { _laatstGetoond = DateTime.UtcNow; }

		public static DateTime Nu() { return Proefanker.Nu().ToLocalTime(); }

		/// <summary>
		/// For example, 2.1 days left gives 3 and 0.2 gives 1, while a past or null end gives 0.
		/// </summary>
		public static int DagenOver(DateTime? einde) {
			if (!einde.HasValue) return 0;
			// Afronden naar boven, zodat een paar uur nog nooit ineens als nul verschijnt.
			double d = (einde.Value - Nu()).TotalDays;
			return d <= 0 ? 0 : (int)Math.Ceiling(d);
		}

		// Is deze demo nog te gebruiken, en wat is daar de reden bij? "ongeldig", "opgebruikt" of "uitgezet".
		public static bool MagStarten(DemoToken token, LicentieOpslag licentie, out string reden) {
			reden = "";
			if (token == null || !token.Geldig) { reden = "ongeldig"; return false; }
			if (Proefanker.Huidig().Gesjoemeld) { reden = "opgebruikt"; return false; }
			if (licentie.DemoGebruikt.Contains(token.Id)) { reden = "opgebruikt"; return false; }
			if (licentie.DemoUit.Contains(token.Id)) { reden = "uitgezet"; return false; }
			return true;
		}

		public static void ZetOpgebruikt(DemoToken token, LicentieOpslag licentie) {
			// Adding an id twice does nothing, and the store is saved only when the id is new.
			if (token == null || !token.Geldig || licentie.DemoGebruikt.Contains(token.Id)) return;
			licentie.DemoGebruikt.Add(token.Id);
			licentie.Bewaar();
		}

		static byte[] Hmac(byte[] data) {
			// The key is the UTF-8 bytes of Geheim.
			using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(Geheim))) return h.ComputeHash(data);
		}

		static string Hex(byte[] data, int beginpunt, int aantal) {
			StringBuilder s = new StringBuilder();
			for (int i = 0; i < aantal; i++) s.Append(data[beginpunt + i].ToString("x2", CultureInfo.InvariantCulture));
			return s.ToString();
		}
	}
}
