using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Der Stand des Nutzers: Stufe, XP, freischaltbare Plätze, freigeschaltetes.
///
/// Die Punkte zählt allein der Dienst. Der Starter zeigt Stand und Fortschritt
/// und schaltet frei, was der Nutzer wählt.
/// </summary>
public static class Freischaltungen
{
    private static string Basis => JalbeRo.Backend.BaseUrl.TrimEnd('/');
    /// <summary>
    /// A missing key becomes empty, and an empty key means not logged in.
    /// </summary>
    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";
    public static bool Angemeldet => Schluessel.Length > 0;

    public sealed record LinienFahrten(
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("linie")] string Linie,
        [property: JsonPropertyName("fahrten")] long Fahrten);

    /// <param name="Xp">Punkte insgesamt.</param>
    /// <param name="Stufe">Aktuelle Stufe, ab 1.</param>
    /// <param name="XpStufeBis">Punkte für die nächste Stufe.</param>
    /// <param name="Plaetze">Wieviele Karten freigeschaltet sein dürfen.</param>
    /// <param name="Benutzt">Wieviele es gerade sind.</param>
    /// <param name="NaechsteStufe">Wann der nächste Platz dazukommt, zur Anzeige.</param>
    /// <param name="FahrtenJeLinie">Fahrten auf einer Linie, ab denen der Bonus zählt.</param>
    /// <param name="Guthaben">Linien auf Vorrat.</param>
    /// <param name="Karten">Freigeschaltete Karten.</param>
    /// <param name="Linien">Freigeschaltete Linien, je Linie eigene Zeile.</param>
    /// <param name="Fahrten">Fahrten je Linie.</param>
    public sealed record Stand(
        [property: JsonPropertyName("xp")] long Xp = 0,
        [property: JsonPropertyName("stufe")] long Stufe = 1,
        [property: JsonPropertyName("xpStufeBis")] long XpStufeBis = 0,
        [property: JsonPropertyName("plaetze")] long Plaetze = 1,
        [property: JsonPropertyName("benutzt")] long Benutzt = 0,
        [property: JsonPropertyName("naechsteStufe")] long NaechsteStufe = 3,
        [property: JsonPropertyName("fahrtenJeLinie")] long FahrtenJeLinie = 3,
        [property: JsonPropertyName("guthaben")] long Guthaben = 0,
        [property: JsonPropertyName("karten")] List<string>? Karten = null,
        [property: JsonPropertyName("linien")] List<OffeneLinie>? Linien = null,
        [property: JsonPropertyName("fahrten")] List<LinienFahrten>? Fahrten = null)
    {
        /// <summary>
        /// Missing lists count as empty. Names are compared ignoring case.
        /// </summary>
        public bool KarteOffen(string karte) =>
            (Karten ?? new()).Any(k => string.Equals(k, karte,
                StringComparison.OrdinalIgnoreCase));

        public bool LinieOffen(string karte, string linie) =>
            (Linien ?? new()).Any(l =>
                string.Equals(l.Karte, karte, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(l.Linie, linie, StringComparison.OrdinalIgnoreCase));

        /// Wieviele Linien auf einer Karte freigeschaltet sind.
        public int LinienOffen(string karte) => (Linien ?? new()).Count(l =>
            string.Equals(l.Karte, karte, StringComparison.OrdinalIgnoreCase));

        /// Wie oft eine Linie gefahren wurde. Null, wenn sie nicht gezählt ist.
        public long FahrtenAuf(string karte, string linie) =>
            (Fahrten ?? new()).FirstOrDefault(f =>
                    string.Equals(f.Karte, karte, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(f.Linie, linie, StringComparison.OrdinalIgnoreCase))
                ?.Fahrten ?? 0;
    }

    /// Eine Linie, die eine Karte freigeschaltet hat.
    public sealed record OffeneLinie(
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("linie")] string Linie);

    /// <summary>
    /// These are the same values a fresh Stand gets from its parameter defaults.
    /// </summary>
    public static Stand Leer => new(Xp: 0, Plaetze: 1, Benutzt: 0,
        NaechsteStufe: 3, FahrtenJeLinie: 3);

    /// <summary>
    /// Stufe 1 und 2 haben einen Platz, danach kommt alle zwei Stufen einer
    /// dazu. Das ergibt 1, 1, 2, 2, 3.
    /// </summary>
    public static long KartenPlaetze(long stufe) => 1 + Math.Max(0, stufe - 1) / 2;

    /// Wann der nächste Platz dazukommt.
    public static long NaechsteStufe(long stufe) =>
        1 + (Math.Max(0, stufe - 1) / 2 + 1) * 2;

    /// <summary>
    /// A map that is already unlocked is not offered again. A free slot exists only while Benutzt
    /// is below Plaetze.
    /// </summary>
    public static bool KarteFrei(Stand s, string karte) =>
        !s.KarteOffen(karte) && s.Benutzt < s.Plaetze;

    /// Eine Linie auf einer freigeschalteten Karte. Die erste je Karte ist frei,
    /// jede weitere braucht Guthaben.
    public static bool LinieFrei(Stand s, string karte, string linie) =>
        s.KarteOffen(karte) && !s.LinieOffen(karte, linie) &&
        (s.LinienOffen(karte) == 0 || s.Guthaben > 0);

    /// Ob die erste Linie auf einer Karte noch umsonst ist.
    public static bool LinieUmsonst(Stand s, string karte) => s.LinienOffen(karte) == 0;

    /// Ein Bonus je fünf Fahrten über der Schwelle.
    public static long Bonus(long fahrten, long schwelle) =>
        Math.Max(0, fahrten - schwelle) / 5;

    /// Wieviele Fahrten noch bis zum nächsten Bonus fehlen.
    public static long BisBonus(long fahrten, long schwelle) =>
        5 - Math.Max(0, fahrten - schwelle) % 5;

    /// Wie weit der Weg zum nächsten Bonus schon ist, ab 0.
    public static double BonusAnteil(long fahrten, long schwelle) =>
        Math.Max(0, fahrten - schwelle) % 5 / 5.0;

    /// Wie weit die Fahrten bis zur Schwelle sind, von 0 bis 1.
    public static double FahrtAnteil(long fahrten, long schwelle) =>
        schwelle > 0 ? Math.Min(1.0, (double)fahrten / schwelle) : 1.0;

    /// <summary>
    /// One shared client is used for all calls. A request that takes longer than 20 seconds fails
    /// as an exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Property names match regardless of case. The JsonPropertyName attributes still apply.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new() { PropertyNameCaseInsensitive = true };

    /// <summary>Wie die Abfrage des Stands ausging.</summary>
    public enum Lage { Da, OhneKonto, ZuAlt, KeineAntwort }

    /// <summary>Der Stand und wie die Abfrage ausging.</summary>
    public static async Task<(Stand? stand, Lage lage)> StandMitLageAsync(
        CancellationToken ct = default)
    {
        // Without a key, no request is sent at all.
        if (!Angemeldet) return (null, Lage.OhneKonto);
        try
        {
            // The key travels in the query string, so it is escaped.
            var r = await Http.GetAsync(
                $"{Basis}/sp/freischaltung?key={Uri.EscapeDataString(Schluessel)}", ct);
            // NotFound is checked before the general status check, so an older service is reported
            // as ZuAlt rather than as KeineAntwort.
            if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                Protokoll.Schreiben("Freischaltung: der Dienst kennt /sp/freischaltung noch nicht");
                return (null, Lage.ZuAlt);
            }
            if (!r.IsSuccessStatusCode)
            {
                Protokoll.Schreiben($"Freischaltung: Stand {(int)r.StatusCode}");
                return (null, Lage.KeineAntwort);
            }
            var stand = System.Text.Json.JsonSerializer
                .Deserialize<Stand>(await r.Content.ReadAsStringAsync(ct), Json);
            // A body of JSON null deserializes to null and is reported as KeineAntwort.
            return (stand, stand == null ? Lage.KeineAntwort : Lage.Da);
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Freischaltung: Stand - " + ex.Message);
            return (null, Lage.KeineAntwort);
        }
    }

    public static async Task<Stand?> StandAsync(CancellationToken ct = default) =>
        (await StandMitLageAsync(ct)).stand;

    /// <summary>Schaltet, zurück kommt der neue Stand. Sonst leer und der Grund.</summary>
    public static async Task<(Stand? stand, string fehler)> SchaltenAsync(
        string karte, string linie, CancellationToken ct = default)
    {
        if (!Angemeldet)
            return (null, Sprache.T("Dafür musst du angemeldet sein."));
        try
        {
            var r = await Http.PostAsJsonAsync($"{Basis}/sp/freischaltung",
                new { key = Schluessel, karte, linie }, ct);
            // The body is read before the status check, so that a failure can still show the
            // service's error code.
            var text = await r.Content.ReadAsStringAsync(ct);
            if (r.IsSuccessStatusCode)
            {
                var stand = System.Text.Json.JsonSerializer.Deserialize<Stand>(text, Json);
                return (stand, "");
            }
            var fehler = Sprache.T("Das hat nicht geklappt.");
            // If the error body is not JSON or has no string "error", the generic message remains.
            try
            {
                using var d = System.Text.Json.JsonDocument.Parse(text);
                if (d.RootElement.TryGetProperty("error", out var e)
                    && e.GetString() is { } code)
                    fehler = Servertexte.T(code);
            }
            catch { }
            return (null, fehler);
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Freischaltung: Schalten - " + ex.Message);
            return (null, Sprache.T("Keine Verbindung zum Server."));
        }
    }
}
