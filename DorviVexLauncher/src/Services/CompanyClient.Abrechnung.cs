using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    /// <summary>Die Wochen der Abrechnung des Betriebs, die laufende zuerst.</summary>
    public static Task<List<AbrechnungsWoche>?> AbrechnungAsync(System.Threading.CancellationToken ct = default) =>
        HolenAsync<List<AbrechnungsWoche>>("/company/abrechnung?key=" + System.Uri.EscapeDataString(Schluessel), "Abrechnung", ct);

    /// <summary>Eine Woche: was gefahren wurde, ihre Posten (Cent mit Vorzeichen) und ihre Höhepunkte.</summary>
    public sealed record AbrechnungsWoche(
        [property: JsonPropertyName("kw")] long Kw,
        [property: JsonPropertyName("von")] string Von,
        [property: JsonPropertyName("bis")] string Bis,
        [property: JsonPropertyName("fahrten")] long Fahrten,
        [property: JsonPropertyName("meter")] long Meter,
        [property: JsonPropertyName("xp")] long Xp,
        [property: JsonPropertyName("puenktlich")] long Puenktlich,
        [property: JsonPropertyName("posten")] List<WochenTeil>? Posten = null,
        [property: JsonPropertyName("hoehepunkte")] List<ChronikEintrag>? Hoehepunkte = null);
}
