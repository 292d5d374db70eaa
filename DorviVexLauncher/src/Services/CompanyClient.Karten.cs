/*
 * Declares immutable records that System.Text.Json fills from JSON, each constructor parameter
 * bound to a camelCase property through JsonPropertyName. KartenStand holds a list of KarteStand
 * entries, and each KarteStand may hold a list of BetriebLinie entries, so one deserialization
 * call builds the whole nested tree. Parameters with defaults let a payload omit those fields, and
 * the deserializer then uses the default. Optional list fields therefore arrive as null rather
 * than empty, so callers must null-check them.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services
{
	public static partial class CompanyClient
	{
        public sealed partial record LinienStand(
			[property: JsonPropertyName("stufe")] long Stufe,
			[property: JsonPropertyName("plaetze")] long Plaetze,
			[property: JsonPropertyName("belegt")] long Belegt,
			[property: JsonPropertyName("offen")] long Offen,
			[property: JsonPropertyName("preis")] long Preis,
			[property: JsonPropertyName("kasseCent")] long KasseCent,
			[property: JsonPropertyName("geschenk")] bool Geschenk,
			[property: JsonPropertyName("allmacht")] bool Allmacht,
			[property: JsonPropertyName("linien")] List<FreieLinie> Linien,
			[property: JsonPropertyName("betriebLinien")] List<FreieLinie>? BetriebLinien = null,
			[property: JsonPropertyName("betrieb")] long Betrieb = 0,
			[property: JsonPropertyName("betriebKasse")] long BetriebKasse = 0);

		/// <summary>
		/// None of the four parameters has a default. A property missing from the JSON still binds,
		/// taking the type's default value: null for the string, false for the flag and zero for
		/// both numbers.
		/// </summary>
		public sealed record BetriebLinie(
			[property: JsonPropertyName("linie")] string Linie,
			[property: JsonPropertyName("frei")] bool Frei,
			[property: JsonPropertyName("preis")] long Preis,
			[property: JsonPropertyName("rabatt")] long Rabatt);

		/// <summary>
		/// Linien is a count stored as a long, while LinienListe is a separate list of strings.
		/// Nothing in this record ties the two together, so code reading both must not assume they
		/// match.
		/// </summary>
		public sealed record KarteStand(
			[property: JsonPropertyName("karte")] string Karte,
			[property: JsonPropertyName("preis")] long Preis,
			[property: JsonPropertyName("frei")] bool Frei,
			[property: JsonPropertyName("art")] string Art,
			[property: JsonPropertyName("betriebFrei")] bool BetriebFrei = false,
			[property: JsonPropertyName("betriebPreis")] long BetriebPreis = 0,
			[property: JsonPropertyName("betriebLinien")] List<BetriebLinie>? BetriebLinien = null,
			[property: JsonPropertyName("linien")] long Linien = 0,
			[property: JsonPropertyName("linienListe")] List<string>? LinienListe = null,
			[property: JsonPropertyName("gebiet")] bool Gebiet = false,
			[property: JsonPropertyName("gebietPreis")] long GebietPreis = 0);

		public sealed partial record KartenStand(
			[property: JsonPropertyName("kasseCent")] long KasseCent,
			[property: JsonPropertyName("geschenk")] bool Geschenk,
			[property: JsonPropertyName("allmacht")] bool Allmacht,
			[property: JsonPropertyName("linienPreis")] long LinienPreis,
			[property: JsonPropertyName("karten")] List<KarteStand> Karten,
			[property: JsonPropertyName("betrieb")] long Betrieb = 0,
			[property: JsonPropertyName("betriebKasse")] long BetriebKasse = 0);
	}
}
