/*
 * Gives the launcher typed access to the server's company endpoints, tied to the account key the
 * launcher is already signed in with. Every request carries that key: GET calls put it escaped in
 * the query string, and POST calls put it as the `key` field of an anonymous payload. Read methods
 * either go through HolenAsync or repeat its pattern by hand. When no key is present, the status
 * is not a success or an exception is thrown, they return null (or an empty list) and usually log
 * a line through Protokoll.Schreiben. Write methods hand their payload to SendenAsync and pass its
 * Antwort straight back. The class holds no state of its own: the key and base address are re-read
 * on every call, so a new sign-in applies to the next request.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// F1043: Der Launcher spricht mit der bestehenden Busdriver-API über den Nutzer-Schlüssel.
/// </summary>
public static partial class CompanyClient
{
    /// <summary>
    /// TrimEnd removes every trailing slash, not just one. A base ending in "api//" becomes "api",
    /// so appending paths that start with "/" never yields a double slash.
    /// </summary>
    static string Basis => Backend.BaseUrl.TrimEnd('/');

    /// <summary>
    /// Turns raw text into a Stand using the same Json options as StandAsync, so saved or forwarded
    /// responses parse identically. It returns null for the literal text null and throws
    /// JsonException on malformed input; the caller must handle that, because there is no catch
    /// here.
    /// </summary>
    internal static Stand? AusJson(string roh) => JsonSerializer.Deserialize<Stand>(roh, Json);

    /// <summary>Der Schlüssel des bereits mit dem Konto angemeldeten Launchers. Es gibt keine Anmeldung nur für die Betriebsführung.</summary>
    static string Schluessel => Hosting.Schluessel ?? "";
    /// <summary>
    /// Any non-empty key counts as signed in; its content is not checked. Because Schluessel maps a
    /// null key to "", this is false exactly when Hosting has no key or an empty one.
    /// </summary>
    public static bool Angemeldet => Schluessel.Length > 0;

    /// <summary>
    /// Hand-written copy of the HolenAsync pattern for the cash state. It returns null when signed
    /// out, on a failed status (logged with the numeric code, e.g. "Company: Kasse 401") or on any
    /// exception.
    /// </summary>
    public static async Task<Kasse?> KasseAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        // The catch below also takes OperationCanceledException, so cancelling ct yields a logged
        // null rather than a thrown cancellation.
        try
        {
            // EscapeDataString keeps characters such as "&", "+" or "=" inside the key from
            // splitting or corrupting the query string.
            var antwort = await Http.GetAsync(Basis + "/spieler/kasse?key=" + System.Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode) { Protokoll.Schreiben($"Company: Kasse {(int)antwort.StatusCode}"); return null; }
            // Deserialize returns null if the body is the JSON literal null; a malformed body
            // throws and lands in the catch.
            return JsonSerializer.Deserialize<Kasse>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Kasse - " + ex.Message); return null; }
    }

    /// <summary>Umzug 2140: Ein Fahrzeug als Stammwagen setzen oder wieder aufheben.</summary>
    public static async Task<(bool ok, string fehler)> StammwagenAsync(long wagen, bool zuweisen,
        System.Threading.CancellationToken ct = default)
    {
        // Unlike the read methods, this reports failure as a tuple with a translated message, so
        // the caller can show a reason without checking for null.
        if (!Angemeldet) return (false, Sprache.T("Dafür musst du angemeldet sein."));
        try
        {
            // PostAsJsonAsync serializes the anonymous object, so the JSON field names come from
            // the member names key, wagen and zuweisen.
            var antwort = await Http.PostAsJsonAsync(Basis + "/company/wagen/stamm",
                new { key = Schluessel, wagen, zuweisen }, ct);
            // The body is read before the status check because, on failure, it is the only source
            // of the server's error text.
            var roh = await antwort.Content.ReadAsStringAsync(ct);
            if (antwort.IsSuccessStatusCode) return (true, "");
            // Fallback message, kept when the body is not JSON, has no "error" property, or that
            // property is not a string.
            string fehler = Sprache.T("Das hat nicht geklappt.");
            try
            {
                // Parsing may throw on a non-JSON body (for example an HTML error page); the empty
                // catch below swallows that so the fallback message survives.
                using var doc = JsonDocument.Parse(roh);
                // GetString throws InvalidOperationException if "error" is a number or object;
                // that also falls into the empty catch. A string value such as "kein Recht" is
                // passed through Servertexte.T.
                if (doc.RootElement.TryGetProperty("error", out var e) &&
                    e.GetString() is { } text) fehler = Servertexte.T(text);
            }
            catch { }
            // A successful status never reaches here, so ok=false always comes with a non-empty
            // message.
            return (false, fehler);
        }
        catch (System.Exception ex)
        {
            // Reached on network errors, timeouts or cancellation; these are logged, and the user
            // sees a generic connection message instead of the exception text.
            Protokoll.Schreiben("Company: Stammwagen - " + ex.Message);
            return (false, Sprache.T("Keine Verbindung zum Server."));
        }
    }

    /// <summary>Kurzprofil des angemeldeten Spielers.</summary>
    public static Task<Profil?> ProfilAsync(System.Threading.CancellationToken ct = default) =>
        HolenAsync<Profil>("/profil?key=" + System.Uri.EscapeDataString(Schluessel), "Profil", ct);

    /// <summary>Alle Linien, wahlweise nur für eine Karte.</summary>
    public static Task<LinienStand?> LinienAsync(string karte = "",
        System.Threading.CancellationToken ct = default) =>
        HolenAsync<LinienStand>("/company/linien?key=" + System.Uri.EscapeDataString(Schluessel) +
            (karte.Length > 0 ? "&karte=" + System.Uri.EscapeDataString(karte) : ""), "Linien", ct);

    /// <summary>
    /// Posts map and line for a line release; like every SendenAsync wrapper, it checks no sign-in
    /// here and adds the current key to the payload.
    /// </summary>
    public static Task<Antwort> LinieFreiAsync(string karte, string linie,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/linie/frei", new { key = Schluessel, karte, linie }, ct);

    /// <summary>
    /// Same payload as LinieFreiAsync, sent to the self-purchase path; only the endpoint differs.
    /// </summary>
    public static Task<Antwort> LinieSelbstKaufenAsync(string karte, string linie,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/linie/selbst-kaufen", new { key = Schluessel, karte, linie }, ct);

    /// <summary>Stand der angegebenen Karten.</summary>
    public static Task<KartenStand?> KartenAsync(System.Collections.Generic.IEnumerable<string> ordner,
        System.Threading.CancellationToken ct = default) =>
        HolenAsync<KartenStand>("/company/karten?key=" + System.Uri.EscapeDataString(Schluessel) +
            "&karten=" + System.Uri.EscapeDataString(string.Join(",", ordner)), "Karten", ct);

    /// <summary>
    /// Sends only the map name; which depot is expanded is decided by the server from the key.
    /// </summary>
    public static Task<Antwort> HofAusbauenAsync(string karte,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/hof/ausbauen", new { key = Schluessel, karte }, ct);

    /// <summary>
    /// Both ids travel as long; wagen is the vehicle and platz the target slot.
    /// </summary>
    public static Task<Antwort> HofPlatzAsync(long wagen, long platz,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/hof/platz", new { key = Schluessel, wagen, platz }, ct);

    public static Task<Antwort> KarteSelbstKaufenAsync(string karte,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/karte/selbst-kaufen", new { key = Schluessel, karte }, ct);

    /// <summary>
    /// KarteKaufenAsync and KarteSelbstKaufenAsync send identical payloads and differ only in the
    /// endpoint path.
    /// </summary>
    public static Task<Antwort> KarteKaufenAsync(string karte,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/karte/kaufen", new { key = Schluessel, karte }, ct);

    /// <summary>
    /// An empty fuer is still sent as "", so the server always receives the field.
    /// </summary>
    public static Task<Antwort> LinieKaufenAsync(string karte, string linie, string fuer = "",
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/linie/kaufen", new { key = Schluessel, karte, linie, fuer }, ct);

    /// <summary>Tageskette absteigend nach Tag sortiert.</summary>
    public static System.Collections.Generic.List<TagesKette> KetteAnzeige(System.Collections.Generic.List<TagesKette>? kette) =>
        (kette ?? new()).OrderByDescending(k => k.Tag, System.StringComparer.Ordinal).ToList();

    /// <summary>Tagesziel, mit der lokalen Zeitzonenverschiebung in Minuten.</summary>
    public static Task<TagesZielStand?> TagesZielAsync(System.Threading.CancellationToken ct = default) =>
        HolenAsync<TagesZielStand>("/ziele/tag?key=" + System.Uri.EscapeDataString(Schluessel)
            + "&tz=" + ((int)System.TimeZoneInfo.Local.GetUtcOffset(System.DateTime.Now).TotalMinutes), "Tagesziel", ct);

    /// <summary>GET-Hülle - Fehler, Abbruch und Fehlstatus werden zu null.</summary>
    static async Task<T?> HolenAsync<T>(string pfad, string was, System.Threading.CancellationToken ct)
        where T : class
    {
        // ProfilAsync, LinienAsync, KartenAsync, TagesZielAsync, HofZurueckAsync and ExtraAsync
        // build their paths before calling here. When signed out, such a path contains an empty
        // key, but this check stops it from ever being sent.
        if (!Angemeldet) return null;
        try
        {
            // pfad must start with "/" and already carry its escaped query string; nothing is
            // escaped or joined here.
            var antwort = await Http.GetAsync(Basis + pfad, ct);
            // `was` only labels log lines, e.g. "Company: Linien 500" for a failed status or
            // "Company: Profil - <message>" for an exception.
            if (!antwort.IsSuccessStatusCode) { Protokoll.Schreiben($"Company: {was} {(int)antwort.StatusCode}"); return null; }
            // The class constraint lets T? mean a nullable reference, so all failures and a JSON
            // null body collapse to the same null result.
            return JsonSerializer.Deserialize<T>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: " + was + " - " + ex.Message); return null; }
    }

    /// <summary>
    /// Same flow as HolenAsync, written out with the label "Stand". Its output type matches
    /// AusJson, so both produce the same Stand shape.
    /// </summary>
    public static async Task<Stand?> StandAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        try
        {
            // The key is escaped inside the interpolated string; Basis has already lost its
            // trailing slashes.
            var antwort = await Http.GetAsync($"{Basis}/company?key={System.Uri.EscapeDataString(Schluessel)}", ct);
            if (!antwort.IsSuccessStatusCode) { Protokoll.Schreiben($"Company: Stand {(int)antwort.StatusCode}"); return null; }
            return JsonSerializer.Deserialize<Stand>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Stand - " + ex.Message); return null; }
    }

    /// <summary>
    /// Sends all four founding fields in one request; empty strings are passed through unchanged,
    /// with no checks on the client side.
    /// </summary>
    public static Task<Antwort> GruendenAsync(string name, string kuerzel, string karte, string beschreibung,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/gruenden", new { key = Schluessel, name, kuerzel, karte, beschreibung }, ct);

    /// <summary>
    /// Renaming sends name and short code together, so changing only one still requires passing the
    /// current value of the other.
    /// </summary>
    public static Task<Antwort> UmbenennenAsync(string name, string kuerzel,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/umbenennen", new { key = Schluessel, name, kuerzel }, ct);

    public static Task<Antwort> BeschreibungAsync(string beschreibung,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/beschreibung", new { key = Schluessel, beschreibung }, ct);

    /// <summary>
    /// Payload carries only the key; the server identifies the rename to revert from the account.
    /// </summary>
    public static Task<Antwort> UmbenennungZurueckAsync(System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/umbenennen-zurueck", new { key = Schluessel }, ct);

    /// <summary>Eigenen offenen Antrag zurückziehen.</summary>
    public static Task<Antwort> AntragZurueckAsync(System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/antrag-zurueck", new { key = Schluessel }, ct);

    /// <summary>
    /// The entered code goes in the body as `code`, next to the account key.
    /// </summary>
    public static Task<Antwort> SchluesselEinloesenAsync(string code,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/schluessel", new { key = Schluessel, code }, ct);

    /// <summary>
    /// AnnehmenAsync and AblehnenAsync take the company id as long and differ only in the endpoint.
    /// </summary>
    public static Task<Antwort> AnnehmenAsync(long betrieb, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/annehmen", new { key = Schluessel, betrieb }, ct);

    public static Task<Antwort> AblehnenAsync(long betrieb, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/ablehnen", new { key = Schluessel, betrieb }, ct);

    public static Task<Antwort> AustretenAsync(System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/austreten", new { key = Schluessel }, ct);

    /// <summary>
    /// nutzer identifies the member to dismiss, as a string rather than a numeric id.
    /// </summary>
    public static Task<Antwort> EntlassenAsync(string nutzer, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/entlassen", new { key = Schluessel, nutzer }, ct);

    /// <summary>
    /// The amount travels as the integer field cent, so a caller depositing 12,50 passes 1250; no
    /// fraction is possible.
    /// </summary>
    public static Task<Antwort> EinzahlenAsync(long cent, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/einzahlen", new { key = Schluessel, cent }, ct);

    public static Task<Antwort> GebietAsync(string karte, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/gebiet", new { key = Schluessel, karte }, ct);

    /// <summary>
    /// Removing an area uses the subpath gebiet/entfernen with the same payload shape as
    /// GebietAsync.
    /// </summary>
    public static Task<Antwort> GebietAbgebenAsync(string karte,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/gebiet/entfernen", new { key = Schluessel, karte }, ct);

    public static Task<Antwort> HofAsync(string karte, string name,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/hof", new { key = Schluessel, karte, name }, ct);

    /// <summary>
    /// Every optional argument is sent even when left at its default ("" or false), so the payload
    /// shape never changes between calls.
    /// </summary>
    public static Task<Antwort> FahrzeugAsync(string karte, int wagen, string busordner,
        string repaint, string busdatei = "", bool gelenk = false, bool gebraucht = false,
        string angebot = "", System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/fahrzeug", new
        {
            key = Schluessel, karte, wagen, busordner, busdatei, repaint,
            gelenk, gebraucht, angebot
        }, ct);

    public static Task<Antwort> RolleAsync(string nutzer, string rolle, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/rolle", new { key = Schluessel, nutzer, rolle }, ct);

    /// <summary>
    /// Inviting and changing roles send the same fields (nutzer, rolle) to different endpoints.
    /// </summary>
    public static Task<Antwort> EinladenAsync(string nutzer, string rolle, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/einladen", new { key = Schluessel, nutzer, rolle }, ct);

    /// <summary>Ausschreibungsmarkt mit Rechten, eigener Bewertung und Vorgaben.</summary>
    public static async Task<Ausschreibungen?> AusschreibungenAsync(System.Threading.CancellationToken ct = default)
    {
        // Returns null when signed out; unlike KasseAsync, a failed status below returns null
        // without logging.
        if (!Angemeldet) return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/ausschreibungen?key=" +
                System.Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode) return null;
            // The response is parsed as a document because the flags and the parts are read one by
            // one instead of as a single record type.
            using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
            var wurzel = doc.RootElement;
            // GetRawText re-serializes just the sub-element, so it can be deserialized with the
            // shared Json options. A missing "ausschreibungen" gives a null list, not an empty
            // one.
            var liste = wurzel.TryGetProperty("ausschreibungen", out var a)
                ? JsonSerializer.Deserialize<System.Collections.Generic.List<Ausschreibung>>(
                    a.GetRawText(), Json)
                : null;
            // A missing "admin" or "darfBewerben" means false, but a non-boolean value makes
            // GetBoolean throw and turns the whole result into a logged null. A missing
            // "meineBewertung" or "vorgaben" becomes null.
            return new Ausschreibungen(
                wurzel.TryGetProperty("admin", out var ad) && ad.GetBoolean(),
                wurzel.TryGetProperty("darfBewerben", out var db) && db.GetBoolean(),
                wurzel.TryGetProperty("meineBewertung", out var mb)
                    ? JsonSerializer.Deserialize<AusBewertung>(mb.GetRawText(), Json) : null,
                wurzel.TryGetProperty("vorgaben", out var v)
                    ? JsonSerializer.Deserialize<AusVorgaben>(v.GetRawText(), Json) : null,
                liste);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Ausschreibungen - " + ex.Message); return null; }
    }

    /// <summary>
    /// modus "zurueck" withdraws an application; an empty modus applies for tender id.
    /// </summary>
    public static Task<Antwort> AusschreibungBewerbenAsync(long id, bool zurueck,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/ausschreibung/bewerben", new { key = Schluessel, id, modus = zurueck ? "zurueck" : "" }, ct);

    /// <summary>
    /// Creating and withdrawing tenders share the admin endpoint; modus "anlegen" selects creation,
    /// and the day counts and premium go as long values.
    /// </summary>
    public static Task<Antwort> AusschreibungAnlegenAsync(string karte, string linie, string text,
        long zuschlag, long fristTage, long saisonTage, bool hauptlinie = false,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/admin/ausschreibung", new
        {
            key = Schluessel, modus = "anlegen", karte, linie, text, zuschlag,
            fristTage, saisonTage, hauptlinie
        }, ct);

    /// <summary>
    /// Same endpoint as AusschreibungAnlegenAsync; modus "zurueckziehen" with only the id selects
    /// withdrawal.
    /// </summary>
    public static Task<Antwort> AusschreibungZurueckziehenAsync(long id,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/admin/ausschreibung", new { key = Schluessel, modus = "zurueckziehen", id }, ct);

    /// <summary>Fahrzeughandel.</summary>
    public static async Task<Markt?> MarktAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/markt?key=" +
                System.Uri.EscapeDataString(Schluessel), ct);
            // A failed status returns null silently; only exceptions are logged.
            if (!antwort.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<Markt>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Markt - " + ex.Message); return null; }
    }

    /// <summary>
    /// Offering and withdrawing share this endpoint. An offer sends a price in cent, and a
    /// withdrawal sends zurueck instead of a price.
    /// </summary>
    public static Task<Antwort> MarktAnbietenAsync(long wagen, long cent,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/markt/anbieten", new { key = Schluessel, wagen, cent }, ct);

    /// <summary>
    /// The payload has no cent field, only zurueck = "zurueck" next to the vehicle id.
    /// </summary>
    public static Task<Antwort> MarktZurueckAsync(long wagen, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/markt/anbieten", new { key = Schluessel, wagen, zurueck = "zurueck" }, ct);

    public static Task<Antwort> MarktKaufenAsync(long id, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/markt/kaufen", new { key = Schluessel, id }, ct);

    /// <summary>Fahrverhalten der letzten Tage.</summary>
    public static async Task<Verhalten?> FahrverhaltenAsync(int tage = 14,
        System.Threading.CancellationToken ct = default)
    {
        // Same silent-null-on-status pattern as MarktAsync.
        if (!Angemeldet) return null;
        try
        {
            // tage is an int and is inserted without escaping; with the default of 14 the query
            // ends in "&tage=14". No range check is made.
            var antwort = await Http.GetAsync(
                $"{Basis}/company/fahrverhalten?key={System.Uri.EscapeDataString(Schluessel)}&tage={tage}", ct);
            if (!antwort.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<Verhalten>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Fahrverhalten - " + ex.Message); return null; }
    }

    public static async Task<Fahrerstatistik?> FahrerstatistikAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/fahrerstatistik?key=" +
                System.Uri.EscapeDataString(Schluessel), ct);
            // A failed status returns null without a log line; exceptions are logged with the
            // label Fahrerstatistik.
            if (!antwort.IsSuccessStatusCode) return null;
            return JsonSerializer.Deserialize<Fahrerstatistik>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Fahrerstatistik - " + ex.Message); return null; }
    }

    /// <summary>
    /// prozent is sent as a whole-number long, so fractional percentages are not possible.
    /// </summary>
    public static Task<Antwort> LohnAsync(long prozent, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/lohn", new { key = Schluessel, prozent }, ct);

    public static Task<Antwort> BeitretenAsync(string code, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/beitreten", new { key = Schluessel, code }, ct);

    /// <summary>
    /// aktion is passed through unchanged; the values it may take are decided by the server.
    /// </summary>
    public static Task<Antwort> CodeSetzenAsync(string aktion, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/code", new { key = Schluessel, aktion }, ct);

    /// <summary>
    /// Three outcomes: null means signed out or failed, "" means the response had no "code" or a
    /// JSON null, and any other string is the current code.
    /// </summary>
    public static async Task<string?> CodeAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/code?key=" + System.Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await antwort.Content.ReadAsStringAsync(ct));
            // If "code" holds a non-string value, GetString throws, and the catch turns that into
            // a logged null.
            return doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Code - " + ex.Message); return null; }
    }

    /// <summary>
    /// Returns an empty list on every failure instead of null, so callers cannot tell "no
    /// companies" from an error.
    /// </summary>
    public static async Task<List<Fremder>> BetriebeAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return new();
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/betriebe?key=" + System.Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode) return new();
            // Both a null wrapper and a null Betriebe list fall back to an empty list.
            return JsonSerializer.Deserialize<FremdeListe>(await antwort.Content.ReadAsStringAsync(ct), Json)?.Betriebe ?? new();
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Betriebe - " + ex.Message); return new(); }
    }

    /// <summary>
    /// Applying to a company sends the desired role (wunsch) and a free text together with the
    /// company id.
    /// </summary>
    public static Task<Antwort> BewerbenAsync(long betrieb, string wunsch, string text,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/bewerben", new { key = Schluessel, betrieb, wunsch, text }, ct);

    public static Task<Antwort> BewerbungZurueckAsync(long betrieb, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/bewerbung-zurueck", new { key = Schluessel, betrieb }, ct);

    /// <summary>
    /// The owner's decision on an application: aufnehmen true or false, plus the role to grant.
    /// </summary>
    public static Task<Antwort> BewerbungAsync(string nutzer, string rolle, bool aufnehmen,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/bewerbung", new { key = Schluessel, nutzer, rolle, aufnehmen }, ct);

    /// <summary>
    /// Gives back an accepted extra shift by its id.
    /// </summary>
    public static Task<Antwort> ExtraAbgebenAsync(long id, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/extra/abgeben", new { key = Schluessel, id }, ct);

    /// <summary>Offline gesammelte Fahrtenbuchzeilen nachliefern.</summary>
    public static Task<Antwort> MappeSendenAsync(List<string> zeilen, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/fahrtenbuch/offline", new { key = Schluessel, zeilen }, ct);

    /// <summary>
    /// Toggles the setting named by was on or off. RegelAsync, VersicherungAsync and WerbungAsync
    /// share this string-plus-bool shape.
    /// </summary>
    public static Task<Antwort> RegelAsync(string was, bool an, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/regeln", new { key = Schluessel, was, an }, ct);

    public static Task<Antwort> VersicherungAsync(string art, bool an, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/versicherung", new { key = Schluessel, art, an }, ct);

    public static Task<Antwort> WerbungAsync(string art, bool an, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/werbung", new { key = Schluessel, art, an }, ct);

    /// <summary>Ein Recht für eine Rolle an- oder abschalten.</summary>
    public static Task<Antwort> RechtAsync(string rolle, string recht, bool an,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/rechte", new { key = Schluessel, rolle, recht, an }, ct);

    /// <summary>
    /// Moves the company seat to the given map, sent by name.
    /// </summary>
    public static Task<Antwort> SitzAsync(string karte, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/sitz", new { key = Schluessel, karte }, ct);

    public static Task<Antwort> UebergebenAsync(string nutzer, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/uebergeben", new { key = Schluessel, nutzer }, ct);

    /// <summary>
    /// The payload carries only the key; there is no confirmation step at this level.
    /// </summary>
    public static Task<Antwort> AufloesenAsync(System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/aufloesen", new { key = Schluessel }, ct);

    public static Task<Antwort> WerbendAsync(bool an, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/werbend", new { key = Schluessel, an }, ct);

    /// <summary>
    /// Reads pending depot returns through HolenAsync; failures are logged under the label
    /// "Rückkehr".
    /// </summary>
    public static Task<ZurueckAntwort?> HofZurueckAsync(System.Threading.CancellationToken ct = default) =>
        HolenAsync<ZurueckAntwort>("/company/hof/zurueck?key=" + System.Uri.EscapeDataString(Schluessel), "Rückkehr", ct);

    /// <summary>
    /// platz is fixed at 0 in this automatic variant; the caller only chooses the vehicle.
    /// </summary>
    public static Task<Antwort> HofZurueckAutoAsync(long wagen, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/hof/zurueck/auto", new { key = Schluessel, wagen, platz = 0 }, ct);

    public static Task<Antwort> PflegeAsync(long wagen, string was,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/wagen/pflege", new { key = Schluessel, wagen, was }, ct);

    /// <summary>
    /// Shares its payload shape with PflegeAsync but always sends an empty was.
    /// </summary>
    public static Task<Antwort> VerkaufenAsync(long wagen,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/wagen/verkaufen", new { key = Schluessel, wagen, was = "" }, ct);

    /// <summary>
    /// Plate and repaint are sent together, so both current values are needed even if only one
    /// changes.
    /// </summary>
    public static Task<Antwort> SchildAsync(long wagen, string kennzeichen, string repaint,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/wagen/schild", new { key = Schluessel, wagen, kennzeichen, repaint }, ct);

    /// <summary>
    /// The workshop view is read from the schaeden endpoint; it follows the HolenAsync pattern but
    /// with the label Werkstatt.
    /// </summary>
    public static async Task<Werkstatt?> WerkstattAsync(System.Threading.CancellationToken ct = default)
    {
        if (!Angemeldet) return null;
        try
        {
            var antwort = await Http.GetAsync(Basis + "/company/schaeden?key=" + System.Uri.EscapeDataString(Schluessel), ct);
            if (!antwort.IsSuccessStatusCode) { Protokoll.Schreiben($"Company: Werkstatt {(int)antwort.StatusCode}"); return null; }
            return JsonSerializer.Deserialize<Werkstatt>(await antwort.Content.ReadAsStringAsync(ct), Json);
        }
        catch (System.Exception ex) { Protokoll.Schreiben("Company: Werkstatt - " + ex.Message); return null; }
    }

    /// <summary>
    /// All fields are passed as given; dienst is sent even when empty.
    /// </summary>
    public static Task<Antwort> SchadenMeldenAsync(long wagen, string art, string dringlichkeit, string text,
        string dienst, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/schaden/melden",
            new { key = Schluessel, wagen, art, dringlichkeit, text, dienst }, ct);

    /// <summary>
    /// An empty tag is replaced with today's local date formatted as "yyyy-MM-dd", and jetzt
    /// carries the local clock as "HH:mm" (e.g. "14:05"). InvariantCulture keeps the digits and
    /// separators fixed whatever the user's culture.
    /// </summary>
    public static Task<ExtraStand?> ExtraAsync(string karte, string tag = "", System.Threading.CancellationToken ct = default) =>
        HolenAsync<ExtraStand>("/company/extra?key=" + System.Uri.EscapeDataString(Schluessel)
            + "&karte=" + System.Uri.EscapeDataString(karte)
            + "&tag=" + System.Uri.EscapeDataString(tag.Length > 0 ? tag : System.DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            // F1182: Launcher-Uhrzeit mitliefern
            + "&jetzt=" + System.DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), "Extraschichten", ct);

    /// <summary>
    /// fahrzeug 0 is sent when no vehicle is chosen; the field is always present.
    /// </summary>
    public static Task<Antwort> ExtraAnnehmenAsync(long id, long fahrzeug = 0, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/extra/annehmen", new { key = Schluessel, id, fahrzeug }, ct);

    /// <summary>
    /// SchadenAnnehmenAsync and SchadenAbschliessenAsync differ only in the endpoint; both send the
    /// damage report id.
    /// </summary>
    public static Task<Antwort> SchadenAnnehmenAsync(long id, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/schaden/annehmen", new { key = Schluessel, id }, ct);

    public static Task<Antwort> SchadenAbschliessenAsync(long id, System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/schaden/abschliessen", new { key = Schluessel, id }, ct);

    /// <summary>
    /// All route, time and assignment fields go in one payload; the trailing optional strings
    /// default to "" and are always sent.
    /// </summary>
    public static Task<Antwort> AuftragAsync(string tag, string karte, string linie, string umlauf,
        string ttl, string von, string bis, long xp, string fahrer, long fahrzeug, string fahrt,
        string start = "", string ziel = "", string chrono = "", string einstieg = "",
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/company/auftrag", new
        {
            key = Schluessel, tag, karte, linie, umlauf, ttl, von, bis, xp, fahrer, fahrzeug, fahrt,
            start, ziel, chrono, einstieg
        }, ct);

    /// <summary>
    /// Each (Karte, Dateien) tuple becomes an object with the fields karte and dateien. ToList
    /// enumerates the input once, before sending. The path lies under /konto rather than /company.
    /// </summary>
    public static Task<Antwort> InhalteMeldenAsync(System.Collections.Generic.IEnumerable<(string Karte, System.Collections.Generic.List<string> Dateien)> karten,
        System.Threading.CancellationToken ct = default) =>
        SendenAsync("/konto/inhalte", new
        {
            key = Schluessel,
            karten = karten.Select(k => new { karte = k.Karte, dateien = k.Dateien }).ToList()
        }, ct);
}
