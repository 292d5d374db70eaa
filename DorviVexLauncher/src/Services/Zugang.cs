using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Prüft über den Server, ob der eingeloggte Nutzer Spielzugang hat.
/// </summary>
public static class Zugang
{
    /// <summary>
    /// Shared client for every check; a request running past 25 seconds is cancelled, caught below
    /// and returned as null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>Gibt das Prüfergebnis zurück (null bei Netz- oder Serverfehler — der Aufrufer entscheidet).</summary>
    public static async Task<Ergebnis?> PruefenAsync(string sitzung, string konto, CancellationToken ct = default)
    {
        // An empty session skips the network call and returns null, the same as a failure.
        if (sitzung.Length == 0) return null;
        try
        {
            // Both values are percent-escaped so characters such as & or = cannot break the query;
            // an empty konto is still sent as "konto=".
            string url = PatreonAnmeldung.Basis.TrimEnd('/') + "/patreon-zugang.php" +
                "?sitzung=" + Uri.EscapeDataString(sitzung) + "&konto=" + Uri.EscapeDataString(konto);
            using HttpResponseMessage antwort = await Http.GetAsync(url, ct);
            // The body is read before the status check so that error responses can be logged.
            string inhalt = await antwort.Content.ReadAsStringAsync(ct);
            if (!antwort.IsSuccessStatusCode)
            {
                Protokoll.Schreiben($"Zugang pruefen: {(int)antwort.StatusCode} {Kurz(inhalt)}");
                return null;
            }
            // Names match case-insensitively; invalid JSON throws into the catch, while a literal
            // null body returns null unlogged.
            var ergebnis = JsonSerializer.Deserialize<Ergebnis>(inhalt, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (ergebnis is not null)
                Protokoll.Schreiben($"Zugang geprueft fuer {(konto.Length == 0 ? "(noch kein Konto)" : konto)}: " +
                    $"berechtigt={ergebnis.berechtigt} freigeschaltet={ergebnis.freigeschaltet}" +
                    (ergebnis.grund is { Length: > 0 } g ? $" ({g})" : ""));
            return ergebnis;
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Zugang pruefen", ex);
            return null;
        }
    }

    /// <summary>
    /// Example: a 250-character body becomes its first 200 characters followed by " ...".
    /// </summary>
    private static string Kurz(string s) => s.Length > 200 ? s[..200] + " ..." : s;

    /// <summary>
    /// Fields absent from the JSON take the defaults shown here.
    /// </summary>
    public record Ergebnis(bool ok, bool freigeschaltet, bool berechtigt, string? grund,
        string? stufenName, string? mpkey, bool verknuepft = false, string? konto = null, bool nurCompany = false);
}
