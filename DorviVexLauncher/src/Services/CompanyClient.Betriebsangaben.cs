/*
 * Extends the partial Betrieb record with init-only properties, each tied to an exact JSON key by
 * JsonPropertyName, so renaming a C# property leaves its serialized name unchanged.
 */
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
	public sealed partial record Betrieb
	{
		/// <summary>
		/// Lists and objects are nullable, so a key missing from the JSON leaves them null rather
		/// than empty, and callers must check before iterating.
		/// </summary>
		[JsonPropertyName("rechte")]
		public List<RolleRecht>? Rechte { get; init; }

		[JsonPropertyName("werbung")]
		public List<Werbung>? Werbung { get; init; }

		/// <summary>
		/// Numbers are non-nullable long, so an absent key reads as 0, which cannot be told apart
		/// from an explicit zero.
		/// </summary>
		[JsonPropertyName("werbungProzent")]
		public long WerbungProzent { get; init; }

		[JsonPropertyName("werbungMax")]
		public long WerbungMax { get; init; }

		[JsonPropertyName("werbungCent")]
		public long WerbungCent { get; init; }

		[JsonPropertyName("policen")]
		public List<Police>? Policen { get; init; }

		[JsonPropertyName("policenCent")]
		public long PolicenCent { get; init; }

		[JsonPropertyName("schadensfaelle")]
		public List<Schadensfall>? Schadensfaelle { get; init; }

		[JsonPropertyName("hof")]
		public Hof? Hof { get; init; }

		[JsonPropertyName("logo")]
		public LogoStand? Logo { get; init; }

		[JsonPropertyName("beschreibungNeu")]
		public BeschreibungNeu? BeschreibungNeu { get; init; }

		[JsonPropertyName("bekannteKarten")]
		public List<string>? BekannteKarten { get; init; }

		[JsonPropertyName("stufe")]
		public Ziele.Leiter? Stufe { get; init; }

		[JsonPropertyName("ki")]
		public List<KiMitarbeiter>? Ki { get; init; }

		[JsonPropertyName("einnahmenGesamtCent")]
		public long EinnahmenGesamtCent { get; init; }

		[JsonPropertyName("ausgabenGesamtCent")]
		public long AusgabenGesamtCent { get; init; }

		/// <summary>
		/// Kept as a raw string; no date parsing or format check happens here.
		/// </summary>
		[JsonPropertyName("heute")]
		public string? Heute { get; init; }

		[JsonPropertyName("disponiertProzent")]
		public long DisponiertProzent { get; init; }
	}
}
