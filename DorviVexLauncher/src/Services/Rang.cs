using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Der Rangweg: fragt beim Server den Rang des angemeldeten Fahrers ab und
/// bittet um die nächste Stufe. Ohne Anmeldung gibt es keinen Stand.
/// </summary>
public static class Rang
{
    /// <summary>
    /// One shared client for all calls; the 20 second timeout applies to every request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    private static string Basis =>
        JalbeRo.Backend.BaseUrl.TrimEnd('/');

    /// <summary>
    /// A missing key becomes empty, so Angemeldet is false and no request is sent.
    /// </summary>
    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";

    public static bool Angemeldet => Schluessel.Length > 0;

    /// <summary>
    /// Der Stand: Sterne, Stufe, Prozente, und für die Karte die Sterne mit
    /// ihrem Namen, ihrem Preis und ihrer Stufe. Ohne Anmeldung eine Antwort,
    /// damit die Karte weiß, wie sie dasteht. Geht der Stand nicht, die Lage
    /// dazu: zu alt gegen gar nicht erst dran.
    /// </summary>
    public static async Task<(Stand?, Lage)> StandMitLageAsync(CancellationToken ct = default)
    {
        if (!Angemeldet) return (null, Lage.OhneKonto);
        try {
            // The key is escaped because it travels in the query string.
            HttpResponseMessage r = await Http.GetAsync($"{Basis}/rang?key={Uri.EscapeDataString(Schluessel)}", ct);
            // A 404 is read as a server without the rank route, so it reports ZuAlt rather than
            // KeineAntwort; other failures stay KeineAntwort.
            if (r.StatusCode == HttpStatusCode.NotFound) return (null, Lage.ZuAlt);
            if (!r.IsSuccessStatusCode) return (null, Lage.KeineAntwort);
            // A JSON literal null deserializes to null and is reported as KeineAntwort, not as an
            // empty Stand.
            return JsonSerializer.Deserialize<Stand>(await r.Content.ReadAsStringAsync(ct), Json) is { } stand
                ? (stand, Lage.Da)
                : (null, Lage.KeineAntwort);
        } catch (Exception ex) {
            Protokoll.Schreiben($"Rang: Stand - {ex.Message}");
            return (null, Lage.KeineAntwort);
        }
    }

    /// <summary>
    /// Bittet den Server um die nächste Stufe. Klappt es, kommt der neue Stand
    /// zurück; sonst ein Hinweis, warum nicht.
    /// </summary>
    public static async Task<(Stand? Stand, string Hinweis)> FortbildenAsync(CancellationToken ct = default)
    {
        if (!Angemeldet) return (null, Sprache.T("Dafür musst du angemeldet sein."));
        try {
            HttpResponseMessage r = await Http.PostAsJsonAsync(
                $"{Basis}/rang/fortbilden", new { key = Schluessel }, ct);
            string text = await r.Content.ReadAsStringAsync(ct);
            if (r.IsSuccessStatusCode) {
                try {
                    // A success reply may carry the new state under "stand"; if it is missing or
                    // unparsable, the state is fetched again below instead of failing the step.
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.TryGetProperty("stand", out var wert))
                        return (
                            JsonSerializer.Deserialize<Stand>(wert.GetRawText(), Json),
                            "");
                } catch { /* Ohne Stand, frisch geholt */ }
                (Stand? Stand, Lage Lage) nochmal = await StandMitLageAsync(ct);
                // The Lage of the second query is dropped, so a step the server accepted still
                // returns an empty hint even when the refetch yields no state.
                return (nochmal.Stand, "");
            }
            // The generic hint stays unless the body holds a string "error"; a non-JSON body or a
            // non-string value keeps it.
            string hinweis = Sprache.T("Das hat nicht geklappt.");
            try {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.TryGetProperty("error", out var e))
                    if (e.GetString() is { } f) hinweis = Servertexte.T(f);
            } catch { }
            return (null, hinweis);
        } catch (Exception ex) {
            Protokoll.Schreiben($"Rang: Fortbilden - {ex.Message}");
            return (null, Sprache.T("Keine Verbindung zum Server."));
        }
    }

    /// <summary>Wie die Abfrage des Stands ausgegangen ist.</summary>
    public enum Lage { Da, OhneKonto, ZuAlt, KeineAntwort }

    /// <summary>
    /// Prozente zur Stufe, mit den Sternen und dem, was ab und zu steht.
    /// </summary>
    public sealed record Stand(
        [property: JsonPropertyName("sterne")] long Sterne = 0,
        [property: JsonPropertyName("hoechstens")] long Hoechstens = 7,
        [property: JsonPropertyName("name")] string Name = "",
        [property: JsonPropertyName("prozent")] double Prozent = 0,
        [property: JsonPropertyName("prozentJeStern")] double ProzentJeStern = 2.5,
        [property: JsonPropertyName("xpProzent")] double XpProzent = 0,
        [property: JsonPropertyName("guthaben")] long Guthaben = 0,
        [property: JsonPropertyName("guthabenText")] string GuthabenText = "",
        [property: JsonPropertyName("naechsterStern")] long NaechsterStern = 0,
        [property: JsonPropertyName("naechsterName")] string NaechsterName = "",
        [property: JsonPropertyName("naechsterCent")] long NaechsterCent = 0,
        [property: JsonPropertyName("naechsterText")] string NaechsterText = "",
        [property: JsonPropertyName("reicht")] bool Reicht = false,
        [property: JsonPropertyName("stufe")] long Fahrerstufe = 0,
        [property: JsonPropertyName("stufeNoetig")] long StufeNoetig = 0,
        [property: JsonPropertyName("stufeReicht")] bool StufeReicht = true,
        [property: JsonPropertyName("stufen")] List<Stufe>? Stufen = null);

    /// <summary>Ein Stern, sein Name, sein Preis, und die Stufe, ab der er
    /// zu haben ist.</summary>
    public sealed record Stufe(
        [property: JsonPropertyName("stern")] long Stern = 0,
        [property: JsonPropertyName("name")] string Name = "",
        [property: JsonPropertyName("cent")] long Cent = 0,
        [property: JsonPropertyName("preisText")] string PreisText = "",
        [property: JsonPropertyName("offen")] bool Offen = false,
        [property: JsonPropertyName("stufeAb")] long StufeAb = 0,
        [property: JsonPropertyName("stufeDa")] bool StufeDa = true);
}
