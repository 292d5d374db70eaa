using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>Client 1: HOF + Firma. Wagenliste (Soll) + Schadensheft (Ist).</summary>
public static partial class CompanyClient
{
    /// <summary>Garagen-Wagenzeile.</summary>
    public sealed record Wagen(
        [property: JsonPropertyName("wagen")] long Nummer,
        [property: JsonPropertyName("busordner")] string Busordner,
        [property: JsonPropertyName("repaint")] string Repaint,
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("meter")] long Meter,
        [property: JsonPropertyName("zustand")] long Zustand,
        [property: JsonPropertyName("werkstattBis")] string WerkstattBis,
        [property: JsonPropertyName("tank")] long Tank = 100,
        [property: JsonPropertyName("sauber")] long Sauber = 100,
        [property: JsonPropertyName("kennzeichen")] string Kennzeichen = "",
        [property: JsonPropertyName("busdatei")] string Busdatei = "",
        [property: JsonPropertyName("einsatz")] string Einsatz = "",
        [property: JsonPropertyName("stammfahrer")] string Stammfahrer = "",
        [property: JsonPropertyName("kaufcent")] long Kaufcent = 0,
        [property: JsonPropertyName("gebraucht")] bool Gebraucht = false,
        [property: JsonPropertyName("gelenk")] bool Gelenk = false,
        [property: JsonPropertyName("tankCent")] long TankCent = -1,
        [property: JsonPropertyName("inspektionKm")] long InspektionKm = 0,
        [property: JsonPropertyName("inspektionTage")] long InspektionTage = 0,
        [property: JsonPropertyName("inspektionFaellig")] bool InspektionFaellig = false,
        [property: JsonPropertyName("stellplatz")] long Stellplatz = 0,
        [property: JsonPropertyName("hofLage")] string HofLage = "");

    /// <summary>Schadensheft-Eintrag.</summary>
    public sealed partial record Schaden(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("wagen")] long Wagen,
        [property: JsonPropertyName("gemeldet")] string Gemeldet,
        [property: JsonPropertyName("melder")] string Melder,
        [property: JsonPropertyName("art")] string Art,
        [property: JsonPropertyName("dringlichkeit")] string Dringlichkeit,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("dienst")] string Dienst,
        [property: JsonPropertyName("zustand")] string Zustand,
        [property: JsonPropertyName("bearbeiter")] string Bearbeiter,
        [property: JsonPropertyName("begonnen")] string Begonnen,
        [property: JsonPropertyName("fertig")] string Fertig,
        [property: JsonPropertyName("kosten")] long Kosten,
        [property: JsonPropertyName("kostenText")] string KostenText,
        [property: JsonPropertyName("dauerMin")] long DauerMin);
}
