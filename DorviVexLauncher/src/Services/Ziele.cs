using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Ziele des Betriebs: die Stufe (Leiter) mit dem, was sie freischaltet, vom Server geholt
/// wie der Rang. Ohne Anmeldung gibt es keinen Stand.
/// </summary>
public static class Ziele
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static string Basis => JalbeRo.Backend.BaseUrl.TrimEnd('/');
    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";

    /// <summary>Wie die Abfrage ausgegangen ist - wie Rang.Lage.</summary>
    public enum Lage { Da, OhneKonto, ZuAlt, KeineAntwort }

    /// <summary>Der Stand der Ziele: die Stufe des Betriebs und die nächste.</summary>
    public sealed record Stand(
        [property: JsonPropertyName("stufe")] Leiter? Stufe = null,
        [property: JsonPropertyName("naechste")] Leiter? Naechste = null);

    /// <summary>Eine Stufe der Betriebsleiter mit ihren Freischaltungen.</summary>
    public sealed record Leiter(
        [property: JsonPropertyName("stufe")] long Stufe = 0,
        [property: JsonPropertyName("name")] string Name = "",
        [property: JsonPropertyName("freischaltungen")] Freischaltungen? Freischaltungen = null);

    /// <summary>Was eine Stufe erlaubt, etwa wie viele Gebiete.</summary>
    public sealed record Freischaltungen(
        [property: JsonPropertyName("gebiete")] long Gebiete = 0);

    public static async Task<(Stand? stand, Lage lage)> StandAsync(CancellationToken ct = default)
    {
        if (Schluessel.Length == 0) return (null, Lage.OhneKonto);
        try
        {
            var r = await Http.GetAsync($"{Basis}/company/ziele?key={Uri.EscapeDataString(Schluessel)}", ct);
            if (r.StatusCode == HttpStatusCode.NotFound) return (null, Lage.ZuAlt);
            if (!r.IsSuccessStatusCode) return (null, Lage.KeineAntwort);
            return JsonSerializer.Deserialize<Stand>(await r.Content.ReadAsStringAsync(), Json) is { } stand
                ? (stand, Lage.Da)
                : (null, Lage.KeineAntwort);
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben($"Ziele: Stand - {ex.Message}");
            return (null, Lage.KeineAntwort);
        }
    }
}
