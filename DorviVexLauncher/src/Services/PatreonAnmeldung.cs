/*
 * Signs in to a Patreon account through an intermediate web service. AnmeldenAsync opens the
 * browser at the service's start page with a random state key, then polls the result page with the
 * same key. Polling ends when an account arrives, an error status comes back, or three minutes
 * pass. AngabenLesenAsync asks the status page again using the stored session. Both turn the JSON
 * answer into a PatreonKonto through Lesen, whose helpers fall back to defaults for missing or
 * mistyped fields. All requests share one HttpClient and build their addresses from Basis.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;

using DorviVex.Launcher.Models;
using DorviVex.Launcher;

using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>Anmeldung an einem Patreon-Konto über einen Zwischendienst: der Browser
/// öffnet die Anmeldung, das Ergebnis wird beim Dienst abgefragt.</summary>
public static class PatreonAnmeldung
{
    /// <summary>
    /// All endpoint addresses are built from this value after trimming a trailing slash, so a base
    /// with or without "/" works.
    /// </summary>
    public static string Basis { get; set; } = "https://patreon-dienst.example";

    /// <summary>
    /// One shared client; each single request gives up after 25 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Total time the sign-in waits for the browser to finish.
    /// </summary>
    private static readonly TimeSpan Geduld = TimeSpan.FromMinutes(3);

    /// <summary>Meldet an und liefert das Konto samt seiner Sitzung.</summary>
    public static async Task<(PatreonKonto? Konto, string? Fehler)> AnmeldenAsync(
        Einstellungen e, CancellationToken ct = default)
    {
        // The random key ties the browser sign-in to this poll; format "N" gives 32 hex digits
        // without hyphens, safe in a query string.
        var kennung = Guid.NewGuid().ToString("N");
        var auf = Basis.TrimEnd('/') + "/patreon-start.php?state=" + kennung;
        Protokoll.Schreiben("Patreon-Anmeldung: Browser wird geoeffnet.");
        SpielStarter.ImBrowserOeffnen(auf);

        // The deadline is in UTC, so clock-zone changes do not stretch or cut the wait.
        var ende = DateTime.UtcNow + Geduld;
        while (DateTime.UtcNow < ende)
        {
            // Cancellation ends the wait with an exception instead of returning an error tuple.
            ct.ThrowIfCancellationRequested();
            // Waiting before each request gives the user time in the browser; at 2 seconds per
            // round that means at most about 90 polls.
            await Task.Delay(2000, ct);
            HttpResponseMessage antwort;
            try
            {
                // Network errors and timeouts only skip this round; a cancellation caught here is
                // rethrown at the top of the next round.
                antwort = await Http.GetAsync(
                    Basis.TrimEnd('/') + "/patreon-ergebnis.php?state=" + kennung, ct);
            }
            catch (Exception x)
            {
                Protokoll.Schreiben("Patreon-Anmeldung: Abfrage fehlgeschlagen (" + x.Message + ")");
                continue;
            }
            // 204 means the service has no result for this key yet.
            if (antwort.StatusCode == HttpStatusCode.NoContent) continue;   // noch kein Ergebnis

            var roh = await antwort.Content.ReadAsStringAsync(ct);
            // Any other non-success status ends the sign-in at once, with the service's own error
            // text when it sends one.
            if (!antwort.IsSuccessStatusCode)
            {
                Protokoll.Schreiben($"Patreon-Anmeldung: {(int)antwort.StatusCode} {Kurz(roh)}");
                return (null, Sprache.T("Die Anmeldung hat nicht geklappt.") + "\n\n" + Meldung(roh));
            }
            // A success answer that does not parse as an account object is reported as unreadable.
            var konto = Lesen(roh);
            if (konto is null)
                return (null, Sprache.T("Die Antwort der Website war nicht lesbar."));
            Protokoll.Schreiben(
                $"Patreon-Anmeldung erfolgreich: {konto.Name}, " +
                $"Unterstuetzer={konto.Unterstuetzer}, Stufe={konto.Stufe}");
            return (konto, null);
        }
        // Reached only when the deadline passes without any final answer.
        return (null, "Es kam keine Antwort von Patreon."
            + "\n\n"
            + "Wurde die Anmeldung im Browser abgeschlossen? Falls dort eine Meldung steht, nennt sie den genauen Grund.");
    }

    /// <summary>Die Angaben aus patreon-status.php zur gespeicherten Sitzung; null, wenn
    /// keine Sitzung da ist oder die Abfrage scheitert.</summary>
    public static async Task<PatreonKonto?> AngabenLesenAsync(
        PatreonKonto alt, CancellationToken ct = default)
    {
        // Without a session, no request is made.
        if (string.IsNullOrWhiteSpace(alt.Sitzung)) return null;
        try
        {
            var antwort = await Http.GetAsync(
                Basis.TrimEnd('/') + "/patreon-status.php?sitzung="
                    + Uri.EscapeDataString(alt.Sitzung), ct);
            var roh = await antwort.Content.ReadAsStringAsync(ct);
            // Errors are only logged, and the caller just gets null, the same as for a missing
            // session.
            if (!antwort.IsSuccessStatusCode)
            {
                Protokoll.Schreiben($"Patreon-Status: {(int)antwort.StatusCode} {Kurz(roh)}");
                return null;
            }
            return Lesen(roh);
        }
        catch (Exception e) { Protokoll.Fehler("Patreon-Status", e); return null; }
    }

    /// <summary>
    /// Returns null when the text is not JSON or its root is not an object; missing fields become
    /// "", false or 0, and a missing or empty name becomes "Patreon-Konto".
    /// </summary>
    private static PatreonKonto? Lesen(string roh)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            var w = doc.RootElement;
            if (w.ValueKind != JsonValueKind.Object) return null;
            return new PatreonKonto
            {
                Name = Text(w, "name") is { Length: > 0 } n ? n : "Patreon-Konto",
                BildUrl = Text(w, "bildUrl"),
                Unterstuetzer = Ja(w, "unterstuetzer"),
                Inhaber = Ja(w, "inhaber"),
                Stufe = Zahl(w, "stufe"),
                StufenName = Text(w, "stufenName"),
                Sitzung = Text(w, "sitzung"),
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Prefers the service's "fehler" string and falls back to the shortened raw body, e.g. for an
    /// HTML error page.
    /// </summary>
    private static string Meldung(string roh)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            var f = Text(doc.RootElement, "fehler");
            if (f.Length > 0) return f;
        }
        catch { }
        return Kurz(roh);
    }

    /// <summary>
    /// Only JSON strings count; numbers, null or a missing property give "".
    /// </summary>
    private static string Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.String
            ? w.GetString() ?? ""
            : "";
    /// <summary>
    /// Only the literal true counts; a string "true" or the number 1 gives false.
    /// </summary>
    private static bool Ja(JsonElement e, string name) =>
        e.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Only whole numbers that fit an int are read; 3.5 or values beyond the int range give 0.
    /// </summary>
    private static int Zahl(JsonElement e, string name) =>
        e.TryGetProperty(name, out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var z)
            ? z : 0;
    /// <summary>
    /// Keeps log lines short: a 250-character body becomes its first 200 characters plus " ...".
    /// </summary>
    private static string Kurz(string s) => s.Length > 200 ? s[..200] + " ..." : s;
}
