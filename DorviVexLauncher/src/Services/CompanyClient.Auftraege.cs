/*
 * Declares immutable records that System.Text.Json builds from and writes to the service's JSON,
 * each property bound to a fixed lowercase key through JsonPropertyName. They are nested in the
 * static partial class CompanyClient, so they share its namespace and name scope. The records hold
 * no logic. Dates and times stay plain strings, and nothing here parses them.
 */
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Bewerbung
    {
    }

    /// <summary>
    /// The first twelve parameters have no default. Under default options, a missing key leaves the
    /// string parameters null and the numeric ones zero. The last ten have defaults, so a response
    /// that omits, say, "chrono" or "disponiert" gives "" or false rather than null.
    /// </summary>
    public sealed record Auftrag(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("tag")] string Tag,
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("linie")] string Linie,
        [property: JsonPropertyName("umlauf")] string Umlauf,
        [property: JsonPropertyName("ttl")] string Ttl,
        [property: JsonPropertyName("von")] string Von,
        [property: JsonPropertyName("bis")] string Bis,
        [property: JsonPropertyName("xp")] long Xp,
        [property: JsonPropertyName("fahrer")] string Fahrer,
        [property: JsonPropertyName("fahrzeug")] long Fahrzeug,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("fahrt")] string Fahrt = "",
        [property: JsonPropertyName("start")] string Start = "",
        [property: JsonPropertyName("ziel")] string Ziel = "",
        [property: JsonPropertyName("zuschlag")] long Zuschlag = 0,
        [property: JsonPropertyName("gestartet")] string Gestartet = "",
        [property: JsonPropertyName("antrittBis")] string AntrittBis = "",
        [property: JsonPropertyName("chrono")] string Chrono = "",
        [property: JsonPropertyName("einstieg")] string Einstieg = "",
        [property: JsonPropertyName("angelegtVon")] string AngelegtVon = "",
        [property: JsonPropertyName("disponiert")] bool Disponiert = false);

    /// <summary>
    /// A single timestamped text entry; Zeit is kept as the raw string from the JSON.
    /// </summary>
    public sealed record Meldung(
        [property: JsonPropertyName("zeit")] string Zeit,
        [property: JsonPropertyName("text")] string Text);

    /// <summary>
    /// The amounts are whole longs, while Zins alone is a double, so it can hold fractional values.
    /// </summary>
    public sealed record Kredit(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("cent")] long Cent,
        [property: JsonPropertyName("rest")] long Rest,
        [property: JsonPropertyName("rate")] long Rate,
        [property: JsonPropertyName("wochen")] long Wochen,
        [property: JsonPropertyName("zins")] double Zins,
        [property: JsonPropertyName("aufgenommen")] string Aufgenommen);

    /// <summary>Eine Bilanzzeile je Linie.</summary>
    public sealed partial record PunktLinie(
        [property: JsonPropertyName("linie")] string Linie,
        [property: JsonPropertyName("fahrten")] long Fahrten,
        [property: JsonPropertyName("puenktlich")] long Puenktlich,
        [property: JsonPropertyName("prozent")] long Prozent);
}
