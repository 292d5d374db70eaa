/*
 * Immutable record types that carry driver tour statistics, vehicle-return replies and per-driver
 * status lists for the static client; they hold data only, with no logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed record FahrerTouren(
        string Name,
        long Touren,
        long ImDienst,
        long Cent,
        bool Mitglied);

    public sealed record Fahrerstatistik(
        bool Alle,
        List<FahrerTouren> Fahrer);

    public sealed record ZurueckWagen(
        long Wagen,
        long Platz,
        long Auftrag,
        string Linie = "",
        string Umlauf = "");

    /// <summary>
    /// Xp falls back to 5 when a caller omits it.
    /// </summary>
    public sealed record ZurueckAntwort(
        bool Ok,
        List<ZurueckWagen> Wagen,
        long Xp = 5);

    /// <summary>
    /// Chronos defaults to null rather than an empty list, so readers must null-check it; the
    /// attributes bind each property to a lowercase JSON key.
    /// </summary>
    public sealed record InhaltFahrer(
        [property: JsonPropertyName("name")]     string Name,
        [property: JsonPropertyName("stand")]    string Stand,
        [property: JsonPropertyName("gemeldet")] bool Gemeldet = false,
        [property: JsonPropertyName("chronos")]  List<string> Chronos = null);

    public sealed record InhaltStand(
        [property: JsonPropertyName("ok")]     bool Ok,
        [property: JsonPropertyName("fahrer")] List<InhaltFahrer> Fahrer);
}
