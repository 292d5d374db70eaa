/*
 * Wraps every HTTP call the client makes to the backend in static async methods that share one
 * HttpClient and one base URL. Each method builds a query string or JSON body around the caller's
 * key. It reads the answer either into private positional records whose parameter names match the
 * JSON fields or by walking a JsonDocument, then converts it into public records or tuples.
 * Exceptions never reach the caller: they become a failure tuple, null, an empty Leer instance or,
 * for key checks, acceptance. The friends calls also leave the server's refusal text in the shared
 * LetzteAbsage property, which callers read right after a null result.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace JalbeRo;

/// <summary>
/// Das Backend (Accounts, Key-Prüfung, Serverliste, Freunde, Räume, Bestenliste, Profil).
/// Failsafe: Backend nicht erreichbar → Login/Register schlagen mit Hinweis fehl,
/// die Key-Prüfung lässt zu, alle anderen Abfragen liefern neutral Null/leer.
/// </summary>
public static class Backend
{
    /// <summary>
    /// Read once when the class is first used, so a changed setting needs a restart. The trailing
    /// slash is trimmed because every call appends a path starting with '/'.
    /// </summary>
    public static string BaseUrl = Settings.Get("backend", "https://login.backend.example").TrimEnd('/');
    /// <summary>
    /// One shared client for all calls. A hanging backend is cut off after 8 seconds, and the
    /// resulting exception lands in each method's catch as "unreachable".
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// zugang defaults to null, so a login answer without that field simply counts as not "free".
    /// </summary>
    private record AccResp(string username, string mpkey, string email, string discord_id, string? zugang = null);
    private record ErrResp(string error);
    private record SrvResp(string name, string host, int port);
    /// <summary>
    /// grund may still come back null despite its type, which is why ValidateKeyDetailAsync falls
    /// back to "unbekannt".
    /// </summary>
    private record ValResp(bool valid, string username, string grund);

    /// <summary>Fehlertext der letzten Absage (z.B. gesperrt) – gesetzt von FreundeRufAsync.</summary>
    public static string LetzteAbsage { get; private set; } = "";

    public static async Task<(bool ok, string fehler, Account? acc)> RegisterAsync(string user, string pass, string email)
    {
        try
        {
            // The password travels in the JSON body under the field name "passwort", as the
            // backend expects.
            var resp = await Http.PostAsJsonAsync(BaseUrl + "/register", new { username = user, passwort = pass, email });
            if (resp.IsSuccessStatusCode)
            {
                var a = await resp.Content.ReadFromJsonAsync<AccResp>();
                // The e-mail is taken from the caller's input, not from the response, and the
                // Discord and free flags stay at their defaults. Login fills those flags.
                return (true, "", new Account { Username = a!.username, MpKey = a.mpkey, Email = email });
            }
            var e = await resp.Content.ReadFromJsonAsync<ErrResp>();
            // If the error body has no "error" field, the HTTP status is shown instead, e.g.
            // "Fehler 409". A non-JSON error body throws and is reported as "Backend nicht
            // erreichbar".
            return (false, e?.error ?? $"Fehler {(int)resp.StatusCode}", null);
        }
        catch (Exception ex) { return (false, "Backend nicht erreichbar: " + ex.Message, null); }
    }

    public static async Task<(bool ok, string fehler, Account? acc)> LoginAsync(string user, string pass)
    {
        try
        {
            var resp = await Http.PostAsJsonAsync(BaseUrl + "/login", new { username = user, passwort = pass });
            if (resp.IsSuccessStatusCode)
            {
                var a = await resp.Content.ReadFromJsonAsync<AccResp>();
                // DiscordLinked is true for any non-empty discord_id. Free is true only for the
                // exact string "free".
                return (true, "", new Account { Username = a!.username, MpKey = a.mpkey, Email = a.email ?? "", DiscordLinked = !string.IsNullOrEmpty(a.discord_id), Free = a.zugang == "free" });
            }
            var e = await resp.Content.ReadFromJsonAsync<ErrResp>();
            // Unlike RegisterAsync, a missing error text falls back to a fixed message without the
            // status code.
            return (false, e?.error ?? "Anmeldung fehlgeschlagen.", null);
        }
        catch (Exception ex) { return (false, "Backend nicht erreichbar: " + ex.Message, null); }
    }

    public static async Task<List<ServerEntry>?> GetServersAsync()
    {
        try
        {
            // Null (not an empty list) means "no list available": a JSON null body or any failure
            // both end up as null.
            var list = await Http.GetFromJsonAsync<List<SrvResp>>(BaseUrl + "/servers");
            if (list == null) return null;
            var result = new List<ServerEntry>();
            foreach (var s in list) result.Add(new ServerEntry { Name = s.name, Host = s.host, Port = s.port });
            return result;
        }
        catch { return null; }
    }

    /// <summary>
    /// Drops the reason, so an unreachable backend also yields true here.
    /// </summary>
    public static async Task<bool> ValidateKeyAsync(string key) => (await ValidateKeyDetailAsync(key)).Item1;

    /// <summary>Key-Prüfung mit Grund. Nicht erreichbar → zugelassen.</summary>
    public static async Task<(bool, string)> ValidateKeyDetailAsync(string key)
    {
        // An empty key is rejected locally without asking the server. This is the only path that
        // returns false without a server verdict.
        if (string.IsNullOrEmpty(key)) return (false, "unbekannt");
        try
        {
            var resp = await Http.GetFromJsonAsync<ValResp>(BaseUrl + "/validate/" + Uri.EscapeDataString(key));
            // A JSON null body counts as acceptance, the same as an exception.
            if (resp == null) return (true, "");
            return (resp.valid, resp.grund ?? "unbekannt");
        }
        catch { return (true, ""); }
    }

    // Freunde-Raum (Code-Raum-Prinzip des Backends)
    /// <summary>Ein Freundes-Stand: Freunde, Anfragen, Einladungen. Null bei Fehler/offline.</summary>
    public sealed record Freund(string Name, bool ImRaum, string Status = "", string Karte = "", bool Eingeladen = false);
    public sealed record Einladung(string Code, string Von, string Name, string Karte = "");
    public sealed record FreundeStand(Freund[] Freunde, string[] AnfragenRein, string[] AnfragenRaus, Einladung[] Einladungen)
    {
        public static readonly FreundeStand Leer = new(Array.Empty<Freund>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<Einladung>());
    }

    /// <summary>
    /// Shared worker for all friend calls. daten == null selects a GET with the key in the query
    /// string; otherwise the object is POSTed as JSON and already carries the key. Any failure
    /// returns null, and the caller then keeps its previous FreundeStand.
    /// </summary>
    private static async Task<FreundeStand?> FreundeRufAsync(string pfad, object? daten, string mpkey)
    {
        // A blank key returns before any request, so LetzteAbsage keeps whatever an earlier call
        // left there.
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            HttpResponseMessage r;
            if (daten == null) r = await Http.GetAsync(BaseUrl + pfad + "?key=" + Uri.EscapeDataString(mpkey));
            else r = await Http.PostAsJsonAsync(BaseUrl + pfad, daten);
            var json = await r.Content.ReadAsStringAsync();
            if (!r.IsSuccessStatusCode)
            {
                // The old text is cleared first, so an error body without an "error" string leaves
                // LetzteAbsage empty rather than stale.
                LetzteAbsage = "";
                try
                {
                    using var fehler = JsonDocument.Parse(json);
                    // The empty catch below swallows an error body that is not JSON. The method
                    // still returns null in that case.
                    if (fehler.RootElement.TryGetProperty("error", out var err)) LetzteAbsage = err.GetString() ?? "";
                }
                catch { }
                return null;
            }
            // Cleared on success as well, so LetzteAbsage only describes the most recent failed
            // friend call.
            LetzteAbsage = "";
            using var doc = JsonDocument.Parse(json);
            var w = doc.RootElement;
            // Local helper that reads a string array by property name. A missing or non-array
            // property gives an empty array, and non-string null entries become "".
            string[] Liste(string name)
            {
                var liste = new List<string>();
                if (w.TryGetProperty(name, out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var x in arr.EnumerateArray()) liste.Add(x.GetString() ?? "");
                return liste.ToArray();
            }
            var freunde = new List<Freund>();
            // Each field is optional. The booleans are true only for a literal JSON true, so a
            // missing flag or a string "true" counts as false.
            if (w.TryGetProperty("freunde", out var fr) && fr.ValueKind == JsonValueKind.Array)
                foreach (var f in fr.EnumerateArray())
                    freunde.Add(new Freund(
                        f.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        f.TryGetProperty("imRaum", out var ir) && ir.ValueKind == JsonValueKind.True,
                        f.TryGetProperty("status", out var st) ? st.GetString() ?? "" : "",
                        f.TryGetProperty("karte", out var k) ? k.GetString() ?? "" : "",
                        f.TryGetProperty("eingeladen", out var ei) && ei.ValueKind == JsonValueKind.True));
            var einladungen = new List<Einladung>();
            if (w.TryGetProperty("einladungen", out var ein) && ein.ValueKind == JsonValueKind.Array)
                foreach (var x in ein.EnumerateArray())
                {
                    // Declared inside the loop so it captures the current invitation element x.
                    string Feld(string name) => x.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
                    einladungen.Add(new Einladung(Feld("code"), Feld("von"), Feld("name"), Feld("karte")));
                }
            // Request lists come last because Liste reads from the same root element w.
            return new FreundeStand(freunde.ToArray(), Liste("anfragenRein"), Liste("anfragenRaus"), einladungen.ToArray());
        }
        catch { return null; }
    }

    /// <summary>Freundesliste mit Status, Anfragen und Einladungen.</summary>
    public static Task<FreundeStand?> FreundeAsync(string mpkey) => FreundeRufAsync("/freunde", null, mpkey);

    /// <summary>Nutzer-Suche fuer die Freundesanfrage: liefert passende Benutzernamen (ab 2 Zeichen).
    /// Online ist false, wenn das Backend nicht antwortet.</summary>
    public static async Task<(string[] Namen, bool Online)> FreundeSucheAsync(string mpkey, string teil)
    {
        // Fewer than two trimmed characters returns an empty result marked online, e.g. " a "
        // trims to "a" (length 1). The server is not asked, so an empty list alone does not mean
        // "offline".
        if (string.IsNullOrWhiteSpace(mpkey) || (teil ?? "").Trim().Length < 2)
            return (Array.Empty<string>(), true);
        try
        {
            var url = $"{BaseUrl}/freunde/suche?key={Uri.EscapeDataString(mpkey)}&q={Uri.EscapeDataString(teil.Trim())}";
            var r = await Http.GetAsync(url);
            // A non-success status is treated like no connection (Online false), unlike an empty
            // hit list.
            if (!r.IsSuccessStatusCode) return (Array.Empty<string>(), false);
            var json = await r.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var liste = new List<string>();
            if (doc.RootElement.TryGetProperty("namen", out var namen) && namen.ValueKind == JsonValueKind.Array)
                foreach (var n in namen.EnumerateArray()) { var s = n.GetString() ?? ""; if (s.Length > 0) liste.Add(s); }
            return (liste.ToArray(), true);
        }
        catch { return (Array.Empty<string>(), false); }
    }
    /// <summary>
    /// All four mutations return the full new friend state from the server, so the UI can replace
    /// its list directly without a follow-up FreundeAsync.
    /// </summary>
    public static Task<FreundeStand?> FreundAnfragenAsync(string mpkey, string wen)
        => FreundeRufAsync("/freunde/anfragen", new { key = mpkey, name = wen }, mpkey);
    public static Task<FreundeStand?> FreundAnnehmenAsync(string mpkey, string wen)
        => FreundeRufAsync("/freunde/annehmen", new { key = mpkey, name = wen }, mpkey);
    public static Task<FreundeStand?> FreundEntfernenAsync(string mpkey, string wen)
        => FreundeRufAsync("/freunde/entfernen", new { key = mpkey, name = wen }, mpkey);
    public static Task<FreundeStand?> RaumEinladenAsync(string mpkey, string wen)
        => FreundeRufAsync("/raum/einladen", new { key = mpkey, name = wen }, mpkey);

    /// <summary>
    /// Leer stands for "not in a room", as opposed to null, which stands for "request failed".
    /// </summary>
    public sealed record RaumStand(string Code, string Name, string Inhaber, bool IchInhaber, string[] Leute)
    {
        public static readonly RaumStand Leer = new("", "", "", false, Array.Empty<string>());
        /// <summary>Drin = in einem Raum – Code nicht leer.</summary>
        public bool Drin => Code.Length > 0;
    }
    /// <summary>
    /// Same GET/POST split as FreundeRufAsync, but a refusal leaves no error text anywhere; every
    /// failure is just null.
    /// </summary>
    private static async Task<RaumStand?> RaumRufAsync(string pfad, object? daten, string mpkey)
    {
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            HttpResponseMessage r;
            if (daten == null) r = await Http.GetAsync($"{BaseUrl}{pfad}?key={Uri.EscapeDataString(mpkey)}");
            else r = await Http.PostAsJsonAsync(BaseUrl + pfad, daten);
            if (!r.IsSuccessStatusCode) return null;
            var json = await r.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            string Wert(string name) => e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
            bool Ja(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            var leute = new List<string>();
            if (e.TryGetProperty("leute", out var l) && l.ValueKind == JsonValueKind.Array)
                foreach (var x in l.EnumerateArray()) leute.Add(x.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
            return new RaumStand(Wert("code"), Wert("name"), Wert("inhaber"), Ja("ichInhaber"), leute.ToArray());
        }
        catch { return null; }
    }
    /// <summary>
    /// A room state with an empty code (Drin false) is how the server reports that the player is in
    /// no room.
    /// </summary>
    public static Task<RaumStand?> RaumAsync(string mpkey) => RaumRufAsync("/raum", null, mpkey);
    public static Task<RaumStand?> RaumNeuAsync(string mpkey, string name) => RaumRufAsync("/raum/neu", new { key = mpkey, name }, mpkey);
    public static Task<RaumStand?> RaumBeitretenAsync(string mpkey, string code) => RaumRufAsync("/raum/beitreten", new { key = mpkey, code }, mpkey);
    public static Task<RaumStand?> RaumVerlassenAsync(string mpkey) => RaumRufAsync("/raum/verlassen", new { key = mpkey }, mpkey);

    // XP-Bestenliste/Profil – offline/leer neutral
    public sealed record Bester(int Platz, string Name, long Xp, long Stufe, long Fahrten);
    /// <summary>
    /// Ab and Gesamt give the page position for paging, and EigenerPlatz is the player's own rank,
    /// 0 when the server sends none.
    /// </summary>
    public sealed record BestenSeite(Bester[] Beste, int Ab, int Gesamt, int EigenerPlatz)
    {
        public static readonly BestenSeite Leer = new(Array.Empty<Bester>(), 0, 0, 0);
    }
    /// <summary>Eine Seite der Bestenliste ab Position "ab". Gesamtzahl und "eigenerPlatz" traegt der Server bei;
    /// fehlt die Gesamtzahl, zaehlt die Seite selbst.</summary>
    public static async Task<BestenSeite> BestenlisteAsync(string mpkey, int anzahl = 5, int ab = 0)
    {
        // All failure cases return the shared Leer page rather than null, so callers never need a
        // null check here.
        if (string.IsNullOrWhiteSpace(mpkey)) return BestenSeite.Leer;
        try
        {
            // A negative start is clamped to 0, e.g. ab = -5 sends ab=0. anzahl is passed on
            // unchanged.
            var r = await Http.GetAsync($"{BaseUrl}/bestenliste?key={Uri.EscapeDataString(mpkey)}&anzahl={anzahl}&ab={Math.Max(0, ab)}");
            if (!r.IsSuccessStatusCode) return BestenSeite.Leer;
            var json = await r.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("beste", out var arr)) return BestenSeite.Leer;
            var liste = new List<Bester>();
            // Every entry field is required. A missing or mistyped field throws, and the catch
            // then discards the whole page as Leer.
            foreach (var e in arr.EnumerateArray())
                liste.Add(new Bester(e.GetProperty("platz").GetInt32(), e.GetProperty("name").GetString() ?? "", e.GetProperty("xp").GetInt64(),
                                     e.GetProperty("stufe").GetInt64(), e.GetProperty("fahrten").GetInt64()));
            // Missing or non-numeric totals read as 0.
            int Zahl(string name) => doc.RootElement.TryGetProperty(name, out var z) && z.ValueKind == JsonValueKind.Number ? z.GetInt32() : 0;
            var gesamt = Zahl("gesamt");
            // Gesamt falls back to the page's own count, e.g. gesamt absent with 3 entries gives
            // Gesamt 3. Ab is the server's echo and becomes 0 when not sent.
            return new BestenSeite(liste.ToArray(), Zahl("ab"), gesamt > 0 ? gesamt : liste.Count, Zahl("eigenerPlatz"));
        }
        catch { return BestenSeite.Leer; }
    }

    /// <summary>Das heutige Tagesziel + Serie – ein Aufruf, Null bei offline/ohne Ziel.</summary>
    public readonly record struct TagesZiel(string Titel, long Ist, long Soll, string Einheit, bool Geschafft, long Cent, long SerieTage);
    // Server-JSON exakt gemappt (System.Text.Json ist case-sensitiv)
    private record ZielResp(string schluessel, string titel, string text, long ist, long soll, string einheit, int fortschritt, bool geschafft, long cent);
    private record SerieResp(long tage, long naechsteTage, string naechsterTitel, long naechsteCent, long offen);
    private record TagesZielResp(bool ok, string tag, ZielResp? ziel, SerieResp? serie);
    /// <summary>
    /// The UTC offset is sent so the server can choose the player's local day. An answer without a
    /// goal returns null even when streak data exists.
    /// </summary>
    public static async Task<TagesZiel?> TagesZielAsync(string mpkey)
    {
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            var tz = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes; // lokaler UTC-Offset in Minuten (MEZ +60, MESZ +120)
            var r = await Http.GetFromJsonAsync<TagesZielResp>($"{BaseUrl}/ziele/tag?key={Uri.EscapeDataString(mpkey)}&tz={tz}");
            if (r?.ziel == null) return null;
            return new TagesZiel(r.ziel.titel ?? "", r.ziel.ist, r.ziel.soll, r.ziel.einheit ?? "",
                                 r.ziel.geschafft, r.ziel.cent, r.serie?.tage ?? 0L);
        }
        catch { return null; }
    }

    /// <summary>
    /// Flattened form of one recent trip. The string fields are never null after ProfilAsync.
    /// </summary>
    public readonly record struct FahrtStand(string Datum, string Karte, string Bus, string Linie, string Ziel, long Meter, long Sekunden, long Xp, string Grund);
    private record ProfilFahrt(string datum, string karte, string bus, string linie, string ziel, long meter, long sekunden, long xp, string grund);
    /// <summary>
    /// xpStufeAb and xpStufeBis default to -1 and the weekly values to 0, so a server that omits
    /// them still deserializes and the fallbacks in ProfilAsync apply.
    /// </summary>
    private record ProfilResp(string username, bool gebucht, long xp, long stufe, long xpJeStufe, long fahrten, long meter, long puenktlich, long sekunden, ProfilFahrt[] letzte,
        long xpStufeAb = -1, long xpStufeBis = -1, long xpWoche = 0, long fahrtenWoche = 0, long meterWoche = 0, long serie = 0);
    /// <summary>Profil-Stand dieses Spielers – Null bei offline/leer (kein Account, nicht gebucht)</summary>
    public static async Task<(long Xp, long Stufe, long XpJeStufe, long Fahrten, long Meter, long Puenktlich, long Sekunden,
        (FahrtStand[] Letzte, long XpStufeBis, long XpStufeAb, long XpWoche, long FahrtenWoche, long MeterWoche, long Serie) Detail)?> ProfilAsync(string mpkey)
    {
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            var r = await Http.GetFromJsonAsync<ProfilResp>(BaseUrl + "/profil?key=" + Uri.EscapeDataString(mpkey));
            // A player who is not "gebucht" is treated the same as offline.
            if (r == null || !r.gebucht) return null;
            var letzte = Array.ConvertAll(r.letzte ?? Array.Empty<ProfilFahrt>(), f => new FahrtStand(f.datum ?? "", f.karte ?? "", f.bus ?? "", f.linie ?? "", f.ziel ?? "", f.meter, f.sekunden, f.xp, f.grund ?? ""));
            // Fallback: ohne Server-Grenzen die Originalrechnung aus Stufe mal je-Stufe
            var bis = r.xpStufeBis > 0 ? r.xpStufeBis : (r.xpJeStufe > 0 ? r.stufe * r.xpJeStufe : 0);
            // xpStufeAb ist negativ, solange der Server sie nicht geschickt hat – dann 0
            var ab = r.xpStufeAb >= 0 ? r.xpStufeAb : 0;
            // Inside Detail the order is Bis before Ab, matching the declared tuple and not the
            // order of the two local variables.
            return (r.xp, r.stufe, r.xpJeStufe, r.fahrten, r.meter, r.puenktlich, r.sekunden, (letzte, bis, ab, r.xpWoche, r.fahrtenWoche, r.meterWoche, r.serie));
        }
        catch { return null; }
    }

    /// <summary>XP-Bonus-Teile fuer die Karte – Null bei offline/Fehler.</summary>
    public sealed record BonusTeil(string art, string name, double prozent, string einheit, string von, string bis, string[] karten, bool gilt, long stufe);
    private record BonusResp(bool ok, BonusTeil[] teile);
    public static async Task<BonusTeil[]?> XpBonusAsync(string mpkey, string karte)
    {
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            var r = await Http.GetFromJsonAsync<BonusResp>(BaseUrl + "/xp/bonus?key=" + Uri.EscapeDataString(mpkey) + "&karte=" + Uri.EscapeDataString(karte ?? ""));
            // ok == false yields null, while ok with no parts yields an empty array. Callers can
            // therefore tell "no bonus" from "unknown".
            return r != null && r.ok ? (r.teile ?? Array.Empty<BonusTeil>()) : null;
        }
        catch { return null; }
    }

    /// <summary>Werbe-Stand: Link + Zeitraum + Lose – Null bei offline/Fehler.</summary>
    public sealed record WerbeStand(string Link, string Von, string Bis, int Lose, int Offen);
    private record WerbungResp(bool aktiv, string von, string bis, string code, string link, int lose, int offen);
    public static async Task<WerbeStand?> WerbungAsync(string mpkey)
    {
        if (string.IsNullOrWhiteSpace(mpkey)) return null;
        try
        {
            // Uses POST with the key in the body, unlike the other read-only calls. The response
            // is disposed via using.
            using var r = await Http.PostAsJsonAsync(BaseUrl + "/werbung", new { key = mpkey });
            if (!r.IsSuccessStatusCode) return null;
            var doc = await r.Content.ReadFromJsonAsync<WerbungResp>();
            // The aktiv flag and the code field are read but not passed on. Only link, period and
            // the two lot counts reach the caller.
            return doc == null ? null : new WerbeStand(doc.link ?? "", doc.von ?? "", doc.bis ?? "", doc.lose, doc.offen);
        }
        catch { return null; }
    }

    /// <summary>Fahrgeld einer Fahrt ans Unternehmen melden. Ohne Key/Schluessel oder bei cent &lt;= 0 wird nichts gemeldet.
    /// Failsafe: offline leise neutral – die Fahrt zählt im Spiel trotzdem.</summary>
    private sealed class FahrgeldResp { public bool ok { get; set; } public bool gebucht { get; set; } public long cent { get; set; } public long gemeldet { get; set; } public long heuteCent { get; set; } }
    /// <summary>
    /// Fire-and-report: the caller gets Ok false on any failure. The ride is still counted locally,
    /// so the result only feeds display values such as today's total in HeuteCent.
    /// </summary>
    public static async Task<(bool Ok, bool Gebucht, long Cent, long HeuteCent)> FahrgeldMeldenAsync(
        string mpkey, string karte, string schluessel, long cent, long fahrgaeste)
    {
        // Zero or negative amounts and a missing schluessel are refused before any request,
        // returning all zeros.
        if (string.IsNullOrWhiteSpace(mpkey) || cent <= 0 || string.IsNullOrEmpty(schluessel)) return (false, false, 0, 0);
        try
        {
            var r = await Http.PostAsJsonAsync(BaseUrl + "/company/fahrgeld", new { key = mpkey, karte = karte ?? "", schluessel, cent, fahrgaeste });
            if (!r.IsSuccessStatusCode) return (false, false, 0, 0);
            var d = await r.Content.ReadFromJsonAsync<FahrgeldResp>();
            // The server's ok decides success even with HTTP 200. Cent is the amount the server
            // accepted, which is what the UI should show, not the requested cent.
            return d == null || !d.ok ? (false, false, 0, 0) : (true, d.gebucht, d.cent, d.heuteCent);
        }
        catch { return (false, false, 0, 0); }
    }
}
