/*
 * Wraps the backend's /company routes for the launcher. Every write method posts an anonymous
 * object that carries the key from Schluessel through SendenAsync, which turns the HTTP result
 * into an Antwort: success, a payment flag, or a reason text. AdminAsync and LogoBildAsync read
 * with GET and return null on any failure. All calls share one static HttpClient.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Ruft das Betriebs-Backend ab (Routen /company/...).
/// Ohne angemeldetes JalbeRo-Konto geht nichts.
/// Jede sendende Methode liefert ein Ergebnis mit Grund, statt still zu scheitern.
/// </summary>
public static partial class CompanyClient
{
    /// <summary>
    /// A hung request ends after 20 seconds with an exception, which the catch blocks below turn
    /// into a null result or a failed Antwort.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Used when deserializing AdminStand; case-insensitive matching lets JSON names differ from
    /// the C# property names in letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Each query value is escaped so a karte such as "A&amp;B" becomes "A%26B" and cannot split
    /// the query string.
    /// </summary>
    public static Task<InhaltStand> InhalteAsync(string karte, string chrono, CancellationToken ct = default)
        => HolenAsync<InhaltStand>("/company/inhalte?key=" + Uri.EscapeDataString(Schluessel)
            + "&karte=" + Uri.EscapeDataString(karte)
            + "&chrono=" + Uri.EscapeDataString(chrono), "Inhalte", ct);

    public static Task<Antwort> AuftragFahrtAsync(long id, string fahrt, string bis, long xp, string ziel, CancellationToken ct = default)
        => SendenAsync("/company/auftrag/fahrt", new { key = Schluessel, id, fahrt, bis, xp, ziel }, ct);

    public static Task<Antwort> AuftragAnnehmenAsync(long id, CancellationToken ct = default)
        => SendenAsync("/company/auftrag/annehmen", new { key = Schluessel, id }, ct);

    public static Task<Antwort> AuftragAblehnenAsync(long id, CancellationToken ct = default)
        => SendenAsync("/company/auftrag/ablehnen", new { key = Schluessel, id }, ct);

    public static Task<Antwort> AuftragZuweisenAsync(long id, string fahrer, long fahrzeug, CancellationToken ct = default)
        => SendenAsync("/company/auftrag/zuweisen", new { key = Schluessel, id, fahrer, fahrzeug }, ct);

    public static Task<Antwort> AuftragLoeschenAsync(long id, CancellationToken ct = default)
        => SendenAsync("/company/auftrag/loeschen", new { key = Schluessel, id }, ct);

    public static Task<Antwort> KreditAsync(long cent, int wochen, CancellationToken ct = default)
        => SendenAsync("/company/kredit", new { key = Schluessel, cent, wochen }, ct);

    public static Task<Antwort> KreditTilgenAsync(long id, CancellationToken ct = default)
        => SendenAsync("/company/kredit/tilgen", new { key = Schluessel, id }, ct);

    /// <summary>
    /// Not signed in, a non-success status and an exception all give null, so callers cannot tell
    /// them apart; only exceptions are logged.
    /// </summary>
    public static async Task<AdminStand> AdminAsync(CancellationToken ct = default)
    {
        if (!Angemeldet)
            return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/admin?key=" + Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode)
                return null;
            return JsonSerializer.Deserialize<AdminStand>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Company: Admin - " + ex.Message);
            return null;
        }
    }

    public static Task<Antwort> AdminEntscheidAsync(long betrieb, string was, string grund, CancellationToken ct = default)
        => SendenAsync("/company/admin/entscheid", new { key = Schluessel, betrieb, was, grund }, ct);

    /// <summary>
    /// The PNG travels as a base64 string inside the JSON body; a null array makes
    /// Convert.ToBase64String throw before SendenAsync runs, so that exception reaches the caller
    /// directly.
    /// </summary>
    public static Task<Antwort> LogoHochladenAsync(byte[] png, CancellationToken ct = default)
        => SendenAsync("/company/logo", new { key = Schluessel, png = Convert.ToBase64String(png) }, ct);

    public static Task<Antwort> LogoEntfernenAsync(CancellationToken ct = default)
        => SendenAsync("/company/logo/entfernen", new { key = Schluessel }, ct);

    /// <summary>
    /// Returns the raw response bytes unchecked, or null when not signed in, on a non-success
    /// status or on an exception.
    /// </summary>
    public static async Task<byte[]> LogoBildAsync(long betrieb, CancellationToken ct = default)
    {
        if (!Angemeldet)
            return null;
        try
        {
            var antwort = await Http.GetAsync($"{Basis}/company/logo/bild?key={Uri.EscapeDataString(Schluessel)}&betrieb={betrieb}", ct);
            if (!antwort.IsSuccessStatusCode)
                return null;
            return await antwort.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Company: Logo - " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The common path for all write calls: nothing is sent without an account, and HTTP errors and
    /// exceptions come back as a failed Antwort instead of being thrown.
    /// </summary>
    private static async Task<Antwort> SendenAsync(string weg, object daten, CancellationToken ct)
    {
        if (!Angemeldet)
            return new Antwort(false, Sprache.T("Kein JalbeRo-Konto angemeldet."), false);
        try
        {
            // Because the declared type is object, the serializer writes the anonymous object's
            // runtime properties, so the JSON names are exactly key, id and so on.
            var antwort = await Http.PostAsJsonAsync<object>(Basis + weg, daten, ct);
            if (antwort.IsSuccessStatusCode)
                return new Antwort(true, "", false);
            // Status 402 sets only the third flag, with an empty message and no log entry, so
            // callers can handle it apart from other rejections.
            if (antwort.StatusCode == HttpStatusCode.PaymentRequired)
                return new Antwort(false, "", true);
            // Example: a 409 whose body is {"error":"X"} returns Servertexte.T("X"); an empty body
            // or one without "error" falls back to "Der Server hat abgelehnt (409).".
            string grund = Grund(await antwort.Content.ReadAsStringAsync(ct));
            Protokoll.Schreiben($"Company: {weg} {(int)antwort.StatusCode} {grund}");
            return new Antwort(false,
                grund.Length > 0 ? grund : Sprache.T("Der Server hat abgelehnt ({0}).", (int)antwort.StatusCode),
                false);
        }
        catch (Exception ex)
        {
            // Timeouts and cancellation through ct also end here, so the caller gets a failed
            // Antwort carrying the exception message rather than an exception.
            Protokoll.Schreiben("Company: " + weg + " - " + ex.Message);
            return new Antwort(false, ex.Message, false);
        }
    }

    /// <summary>Liest den Fehlertext ("error") aus der Serverantwort, sonst "".</summary>
    private static string Grund(string roh)
    {
        // A body that is not JSON, such as an HTML error page, makes Parse throw, and an "error"
        // value that is not a string makes GetString throw; both are swallowed and give "".
        try
        {
            using var dokument = JsonDocument.Parse(roh);
            if (dokument.RootElement.TryGetProperty("error", out var fehler))
                return Servertexte.T(fehler.GetString() ?? "");
        }
        catch
        {
        }
        return "";
    }

    /// <summary>
    /// When a JSON field is missing during deserialization, the serializer uses the parameter
    /// default for trailing fields such as Karriere or Fester, and null or 0 for fields without a
    /// default.
    /// </summary>
    public sealed record Mitglied(
        [property: JsonPropertyName("name")]     string Name,
        [property: JsonPropertyName("rolle")]    string Rolle,
        [property: JsonPropertyName("seit")]     string Seit,
        [property: JsonPropertyName("fahrten")]  long Fahrten,
        [property: JsonPropertyName("meter")]    long Meter,
        [property: JsonPropertyName("xp")]       long Xp,
        [property: JsonPropertyName("karriere")] string Karriere = "",
        [property: JsonPropertyName("kp")]       long Kp = 0,
        [property: JsonPropertyName("definition")] string Definition = "",
        [property: JsonPropertyName("fester")]   bool Fester = false);

    /// <summary>
    /// Rolle and Kuerzel fall back to "" when the server omits them, so older payloads still
    /// deserialize.
    /// </summary>
    public sealed record Einladung(
        [property: JsonPropertyName("betrieb")]  long Betrieb,
        [property: JsonPropertyName("name")]     string Name,
        [property: JsonPropertyName("von")]      string Von,
        [property: JsonPropertyName("zeit")]     string Zeit,
        [property: JsonPropertyName("rolle")]    string Rolle = "",
        [property: JsonPropertyName("kuerzel")]  string Kuerzel = "");

    /// <summary>Was der eigene Betrieb wo haelt: die gekaufte Gebietskarte, ob dort
    /// ein Hof des Betriebs liegt (und sein Name), der Fuhrpark dort sowie Plaetze
    /// und Preise fuer den Ausbau.</summary>
    public sealed record Gebiet(
        [property: JsonPropertyName("karte")]        string Karte,
        [property: JsonPropertyName("gekauft")]      string Gekauft,
        [property: JsonPropertyName("hof")]          bool Hof,
        [property: JsonPropertyName("hofName")]      string HofName,
        [property: JsonPropertyName("fahrzeuge")]    long Fahrzeuge,
        [property: JsonPropertyName("plaetze")]      long Plaetze = 0,
        [property: JsonPropertyName("ausbauPlaetze")] long AusbauPlaetze = 0,
        [property: JsonPropertyName("ausbauPreis")]  long AusbauPreis = 0,
        [property: JsonPropertyName("ausbauPreisText")] string AusbauPreisText = "",
        [property: JsonPropertyName("platzPreis")]   long PlatzPreis = 0,
        [property: JsonPropertyName("platzPreisText")] string PlatzPreisText = "");
}
