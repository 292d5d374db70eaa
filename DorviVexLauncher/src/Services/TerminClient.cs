using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Holt, legt an, tritt bei und sagt ab: die gemeinsamen Termine auf den Karten, ueber den Server.
/// </summary>
public static class TerminClient
{
    /// <summary>
    /// One shared client for all calls; the 20-second timeout surfaces as an exception and is
    /// reported as no answer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Trimming the trailing slash keeps paths like "/termin" from producing a double slash.
    /// </summary>
    private static string Basis => JalbeRo.Backend.BaseUrl.TrimEnd('/');

    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";

    public static bool Angemeldet => Schluessel.Length > 0;

    /// <summary>Was gerade ansteht.</summary>
    public sealed record Termin(
        [property: JsonPropertyName("id")]
        long Id = 0,
        [property: JsonPropertyName("karte")]
        string Karte = "",
        [property: JsonPropertyName("wann")]
        string Wann = "",
        [property: JsonPropertyName("titel")]
        string Titel = "",
        [property: JsonPropertyName("notiz")]
        string Notiz = "",
        [property: JsonPropertyName("plaetze")]
        long Plaetze = 0,
        [property: JsonPropertyName("ersteller")]
        string Ersteller = "",
        [property: JsonPropertyName("dabei")]
        List<string>? Dabei = null,
        [property: JsonPropertyName("ichDabei")]
        bool IchDabei = false,
        [property: JsonPropertyName("meiner")]
        bool Meiner = false)
    {
        /// <summary>Der Server schickt einen echten ISO-Zeitstempel in UTC, kein irgendetwas-mit-Punkten.</summary>
        public DateTime Ortszeit =>
            DateTime.TryParse(Wann, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var roh)
                ? roh.ToLocalTime()
                : DateTime.Now;

        /// <summary>
        /// Compared in local time, so a session is "today" by the player's calendar, not by UTC.
        /// </summary>
        public bool Heute => Ortszeit.Date == DateTime.Now.Date;

        /// <summary>Was schon laeuft darf nachher nicht mehr als geplant anstehen.</summary>
        public bool Laeuft => Ortszeit <= DateTime.Now;

        /// <summary>
        /// A missing "dabei" array counts as nobody joined.
        /// </summary>
        public int Anzahl => Dabei?.Count ?? 0;

        /// <summary>Kein freier Sitz ist kein Angebot mehr, sondern eine Warteschlange in voller Grosse.</summary>
        public bool Voll => Plaetze > 0 && Anzahl >= Plaetze && !IchDabei;
    }

    /// <summary>Warum eine Liste fehlt, steht hier statt in einer stummen <c>null</c>.</summary>
    public enum Lage
    {
        Da,
        OhneKonto,
        ZuAlt,
        KeineAntwort
    }

    /// <summary>Alle Termine vom Server. <c>Lage</c> sagt, warum es keine gibt.</summary>
    public static async Task<(List<Termin> Termine, Lage Lage)> HolenAsync(CancellationToken ct = default)
    {
        // Ohne Konto holen wir gar nicht erst: so steht im Protokoll nicht bei jedem Listenaufbau ein Fehler,
        // den niemand lesen soll.
        if (!Angemeldet)
            return ([], Lage.OhneKonto);

        try
        {
            // The key travels in the query string and is escaped, so characters like '+' or '&' in
            // it survive the trip.
            var antwort = await Http.GetAsync(Basis + "/termin?key=" + Uri.EscapeDataString(Schluessel), ct);
            // A 404 means the server has no /termin route yet, so this is reported as ZuAlt rather
            // than as an outage.
            if (antwort.StatusCode == HttpStatusCode.NotFound)
                return ([], Lage.ZuAlt);                // der Server ist aelter, und niemand soll ein Programm neu installieren muessen

            if (!antwort.IsSuccessStatusCode)
                return ([], Lage.KeineAntwort);

            return (Lesen(await antwort.Content.ReadAsStringAsync(ct)), Lage.Da);
        }
        catch (Exception ex)
        {
            // Cancellation through ct also ends here and is logged like any other failure.
            Protokoll.Schreiben("Termine: holen - " + ex.Message);
            return ([], Lage.KeineAntwort);
        }
    }

    /// <summary>Einen Termin anlegen.</summary>
    public static Task<(List<Termin>? Termine, string Meldung)> NeuAsync(
        string karte, DateTime ortszeit, string titel, string notiz, long plaetze, CancellationToken ct = default)
        => RufAsync("/termin/neu", new
        {
            key = Schluessel,
            karte,
            wann = ortszeit.ToUniversalTime().ToString("s"),
            titel,
            notiz,
            plaetze
        }, ct);

    public static Task<(List<Termin>? Termine, string Meldung)> DabeiAsync(
        long id, bool dabei, CancellationToken ct = default)
        => RufAsync("/termin/dabei", new { key = Schluessel, id, dabei }, ct);

    public static Task<(List<Termin>? Termine, string Meldung)> AbsagenAsync(
        long id, CancellationToken ct = default)
        => RufAsync("/termin/absagen", new { key = Schluessel, id }, ct);

    private static async Task<(List<Termin>? Termine, string Meldung)> RufAsync(
        string pfad, object daten, CancellationToken ct)
    {
        // Without a key the server is never contacted and the caller gets a null list with a
        // message instead.
        if (!Angemeldet)
            return (null, Sprache.T("Dafür musst du angemeldet sein."));

        try
        {
            var antwort = await Http.PostAsJsonAsync(Basis + pfad, daten, ct);
            var roh = await antwort.Content.ReadAsStringAsync(ct);

            if (antwort.IsSuccessStatusCode)
                return (Lesen(roh), "");

            try
            {
                using var doc = JsonDocument.Parse(roh);
                if (doc.RootElement.TryGetProperty("error", out var fehler))
                    return (null, Servertexte.T(fehler.GetString() ?? ""));
            }
            catch { /* keine Meldung mitgeschickt */ }

            return (null, Sprache.T("Das hat gerade nicht geklappt."));
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Termine: " + pfad + " - " + ex.Message);
            return (null, Sprache.T("Der Server antwortet nicht."));
        }
    }

    private static List<Termin> Lesen(string roh)
    {
        try
        {
            // Both success paths feed this, so an unreadable body or a missing "termine" property
            // yields an empty list and never throws.
            using var doc = JsonDocument.Parse(roh);
            if (doc.RootElement.TryGetProperty("termine", out var liste))
                return JsonSerializer.Deserialize<List<Termin>>(liste.GetRawText(), Json) ?? [];
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Termine: lesen - " + ex.Message);
        }

        return [];
    }
}
