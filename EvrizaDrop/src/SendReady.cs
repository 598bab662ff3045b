using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using TalbeNia;

namespace Evriza.Drop
{
	/// <summary>
	/// Wat uit een PDF gevist werd: adressen, een set en een leestekst om weg te halen.
	/// </summary>
	public sealed class Vondst
	{
		/// <summary>
		/// Only addresses in to, cc and bcc and the opening text count; a set or strip list alone
		/// does not make this true.
		/// </summary>
		public bool IetsGevonden => Aan.Count > 0 || Cc.Count > 0 || Bcc.Count > 0 || Aanhef.Length > 0;

		/// <summary>
		/// Lists keep each address once, compared without regard to case, in the order first seen
		/// in the document.
		/// </summary>
		public readonly List<string> Aan = new List<string>();
		public readonly List<string> Cc = new List<string>();
		public readonly List<string> Bcc = new List<string>();
		public string Set = "";
		public string Aanhef = "";
		/// <summary>
		/// Exact text as it stands on the page, whitespace included, so removal can match it
		/// literally.
		/// </summary>
		public readonly List<string> Weghalen = new List<string>();
	}

	/// <summary>
	/// SendReady: de tekst in het document stuurt het hele proces aan.
	///
	/// Wat het bestand te zeggen heeft staat erin:
	///   to:naam@example.com:setnaam   het adres, eventueel met een set erachter
	///   cc:iemand@example.com         in de kopie
	///   bcc:iemand@example.com        verborgen in de kopie
	///   <-<                           de aanhef staat ervóór (of, als daar niets staat, erna)
	/// </summary>
	public static class SendReady
	{
		/// <summary>
		/// Kan de tekst uit een PDF gelezen worden?
		/// </summary>
		public static readonly bool Beschikbaar = false;

		/// <summary>
		/// Mag SendReady draaien? Dat vraagt naast <see cref="Beschikbaar"/> ook de
		/// licentie om te ondertekenen.
		/// </summary>
		public static bool Mag()
		{
			// Short-circuits: with Beschikbaar false the licence is never asked.
			return Beschikbaar && Licentie.MagOndertekenen();
		}

		/// <summary>
		/// Leest alle tekstblokken van alle pagina's en zoekt daarin adressen en de aanhef.
		/// </summary>
		public static Vondst Lees(PDFLibrary pdf)
		{
			Vondst vondst = new Vondst();
			// A null document gives an empty result, so callers need no null check.
			if (pdf == null) return vondst;

			int paginas = pdf.PageCount();
			// Pages are numbered from 1 up to and including PageCount.
			for (int pagina = 1; pagina <= paginas; pagina++)
			{
				pdf.SelectPage(pagina);
				int blokken = pdf.ExtractPageTextBlocks(0);
				// Zero means no blocks were extracted, so there is nothing to read or release.
				if (blokken == 0) continue;
				try
				{
					int tellen = pdf.GetTextBlockCount(blokken);
					for (int i = 1; i <= tellen; i++)
					{
						string tekst = pdf.GetTextBlockText(blokken, i) ?? "";
						// The pressed form is used for finding keywords, the original for cutting
						// out the exact text to strip.
						LeesAdressen(Pers(tekst), tekst, vondst);
						LeesAanhef(tekst, vondst);
					}
				}
				finally
				{
					// Runs even when reading a block throws, so the extracted blocks are always
					// released.
					pdf.ReleaseTextBlocks(blokken);
				}
			}
			return vondst;
		}

		/// <summary>
		/// Alles wat op een spatie, witregel of tab lijkt, eruit — en alles in kleine letters.
		///
		/// Adressen en opdrachten mogen in elke vorm in de brief staan: `CC: a@b.nl`,
		/// `to:a@b.nl`, `cc   :	a@b.nl`, een regelbreuk of een tab tussen het woord en
		/// het adres: dat alles maakt geen verschil.
		/// </summary>
		public static string Pers(string tekst)
		{
			StringBuilder sb = new StringBuilder();
			string t = tekst ?? "";
			for (int i = 0; i < t.Length; i++)
			{
				char c = t[i];
				if (!char.IsWhiteSpace(c)) sb.Append(char.ToLowerInvariant(c));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Zelfde als <see cref="Pers"/>, maar met de hoofdletters intact, plus voor elk
		/// teken daarin de plek in de echte tekst.
		/// </summary>
		private static string PersMetKaart(string tekst, out int[] kaart)
		{
			StringBuilder sb = new StringBuilder();
			List<int> kaartje = new List<int>();
			string t = tekst ?? "";
			for (int i = 0; i < t.Length; i++)
			{
				if (char.IsWhiteSpace(t[i])) continue;
				sb.Append(t[i]);
				// Map entry n holds the original index of pressed character n; "a b" gives "ab"
				// with map [0, 2].
				kaartje.Add(i);
			}
			kaart = kaartje.ToArray();
			return sb.ToString();
		}

		private static void LeesAdressen(string tekst, string origineel, Vondst vondst)
		{
			int[] kaart;
			PersMetKaart(origineel, out kaart);

			// The pressed text is lower case, so these lower-case keywords match any casing in the
			// document.
			foreach (string soort in new string[] { "bcc:", "cc:", "to:" })
			{
				int plek = tekst.IndexOf(soort, StringComparison.Ordinal);
				while (plek >= 0)
				{
					// "bcc:" bevat "cc:" ook. Het begin moet het woord echt zijn.
					if (soort == "cc:" && plek > 0 && tekst[plek - 1] == 'b')
					{
						// Searching from plek + 1 keeps the loop moving even when the match is
						// skipped.
						plek = tekst.IndexOf(soort, plek + 1, StringComparison.Ordinal);
						continue;
					}

					string rest = origineel.Substring(kaart[plek + soort.Length - 1] + 1).TrimStart();
					string adres = LeesAdres(rest.ToLowerInvariant());
					if (adres.Length > 0)
					{
						if (soort == "to:")
						{
							// De set komt uit de vorm met hoofdletters, zodat de setnaam
							// zijn schrijfwijze houdt.
							string set = LeesSet(rest, adres);
							if (set.Length > 0 && vondst.Set.Length == 0) vondst.Set = set;
							Voegtoe(vondst.Aan, adres);
							vondst.Weghalen.Add(Letterlijk(origineel, kaart[plek], soort.Length + adres.Length + (set.Length > 0 ? set.Length + 1 : 0)));
						}
						else if (soort == "bcc:")
						{
							Voegtoe(vondst.Bcc, adres);
							vondst.Weghalen.Add(Letterlijk(origineel, kaart[plek], soort.Length + adres.Length));
						}
						else
						{
							// Cc blijft in de tekst staan.
							Voegtoe(vondst.Cc, adres);
						}
					}
					plek = tekst.IndexOf(soort, plek + 1, StringComparison.Ordinal);
				}
			}
		}

		private static string LeesAdres(string tekst)
		{
			// Alles tot aan een spatie, een enter of een tab.
			StringBuilder sb = new StringBuilder();
			foreach (char c in tekst)
			{
				// ':' ook: staat er een dubbele punt achter het adres, dan is een set
				// bedoeld ("to:a@b.nl:setnaam").
				if (c == ':' || char.IsWhiteSpace(c)) break;
				sb.Append(c);
			}
			string adres = sb.ToString();

			int i = adres.IndexOf('@');
			if (i <= 0 || adres.IndexOf('.', i) <= i + 1) return "";
			return adres;
		}

		/// <summary>Na het adres kan een set staan, met een dubbele punt eraan vastgeplakt.</summary>
		private static string LeesSet(string rest, string adres)
		{
			// A set is only read when the character right after the address is a colon.
			if (rest.Length <= adres.Length || rest[adres.Length] != ':') return "";
			StringBuilder sb = new StringBuilder();
			for (int i = adres.Length + 1; i < rest.Length; i++)
			{
				char c = rest[i];
				if (char.IsWhiteSpace(c)) break;
				sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Het stuk van de tekst vanaf <paramref name="begin"/> zoals het er werkelijk staat:
		/// wat nodig is om <paramref name="lengte"/> tekens van de schoongemaakte vorm terug
		/// te halen. Dat is wat er weggehaald moet worden.
		/// </summary>
		private static string Letterlijk(string origineel, int begin, int lengte)
		{
			int gevonden = 0;
			for (int i = begin; i < origineel.Length; i++)
			{
				if (!char.IsWhiteSpace(origineel[i])) gevonden++;
				if (gevonden >= lengte) return origineel.Substring(begin, i - begin + 1);
			}
			// Runs out of text before enough characters are found: everything from begin is
			// returned.
			return origineel.Substring(begin);
		}

		private static void Voegtoe(List<string> lijst, string adres)
		{
			foreach (string bekend in lijst)
			{
				if (string.Equals(bekend, adres, StringComparison.OrdinalIgnoreCase)) return;
			}
			lijst.Add(adres);
		}

		/// <summary>
		/// De aanhef: de tekst vóór <-< in het blok, of de tekst erna als er vóór niets
		/// staat. Het teken zelf wordt weggehaald.
		/// </summary>
		private static void LeesAanhef(string tekst, Vondst vondst)
		{
			// Only the first arrow found across all blocks and pages sets the opening text.
			if (vondst.Aanhef.Length > 0) return;

			int plek = tekst.IndexOf("<-<", StringComparison.Ordinal);
			if (plek < 0) return;

			// Staat er niets vóór de pijl, dan telt de tekst erna.
			string voor = tekst.Substring(0, plek).Trim();
			string na = tekst.Substring(plek + "<-<".Length).Trim();
			// If the text on both sides is empty, Aanhef stays empty yet "<-<" is still stripped.
			vondst.Aanhef = voor.Length > 0 ? voor : na;
			vondst.Weghalen.Add("<-<");
		}

		/// <summary>
		/// Haalt de gevonden opdrachten op elke pagina uit de PDF en geeft terug hoeveel
		/// stukken er weggehaald zijn.
		/// </summary>
		public static int Ruimop(PDFLibrary pdf, Vondst vondst)
		{
				if (pdf == null || vondst == null) return 0;
				int n = 0;
			int paginas = pdf.PageCount();
			// Each piece is removed on every page, since the page it came from is not kept.
			foreach (string tekst in vondst.Weghalen)
			{
					if (string.IsNullOrEmpty(tekst)) continue;
				for (int pagina = 1; pagina <= paginas; pagina++)
				{
						pdf.SelectPage(pagina);
						// The count is the sum of what RemovePageText reports over all pieces and
						// pages.
						n += pdf.RemovePageText(tekst);
				}
			}
				return n;
		}

		/// <summary>
		/// Welke set geldt, in deze volgorde:
		///   1. de vermelding in de tekst (to:adres:set),
		///   2. de set van de eerste ontvanger in het adresboek.
		/// </summary>
		public static string KiesSet(Vondst vondst, Adresopslag opslag)
		{
			// A set in the text wins even when the recipient has one in the address book.
			if (vondst != null && vondst.Set.Length > 0) return vondst.Set;
			if (vondst == null || opslag == null || vondst.Aan.Count == 0) return "";
			Adresprofiel profiel = opslag.Zoek(vondst.Aan[0]);
			return profiel != null ? profiel.Set : "";
		}

		public static string KiesWachtwoord(Vondst vondst, Adresopslag opslag)
		{
			// Only the first to-recipient decides the password; cc and bcc never do.
			if (vondst == null || opslag == null || vondst.Aan.Count == 0) return "";
			Adresprofiel profiel = opslag.Zoek(vondst.Aan[0]);
			return profiel != null ? profiel.HaalWachtwoord() : "";
		}
	}
}
