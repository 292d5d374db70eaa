using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Fehlermeldungen an den Support: melden mit Protokoll, Absturzbericht und OMSI-Logfile, die eigenen
/// Meldungen lesen, und für den Support alle Meldungen, ihr Status, ihre Anhänge und das Gespräch.
/// </summary>
public static class BugClient
{
    /// <summary>
    /// One shared client; uploads of up to 15 MB get a longer timeout than the other clients.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private static string Basis => JalbeRo.Backend.BaseUrl.TrimEnd('/');
    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";

    /// <summary>Das OMSI-Logfile geht höchstens so groß mit: Anfang und Ende je zur Hälfte.</summary>
    internal const long OmsiLogGrenze = 10L * 1024 * 1024;

    /// <summary>Hier schreibt der Client seine Sitzungsprotokolle und Absturzberichte.</summary>
    public static string LogOrdner { get; internal set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");

    /// <summary>Eine Meldung, wie der Server sie schickt, mit den Zeilen für die Anzeige.</summary>
    public sealed class Meldung
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("titel")] public string Titel { get; set; } = "";
        [JsonPropertyName("beschreibung")] public string Beschreibung { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "neu";
        [JsonPropertyName("von")] public string Von { get; set; } = "";
        [JsonPropertyName("erstellt")] public string Erstellt { get; set; } = "";
        [JsonPropertyName("logName")] public string LogName { get; set; } = "";
        [JsonPropertyName("logGroesse")] public long LogGroesse { get; set; }
        [JsonPropertyName("bearbeiter")] public string Bearbeiter { get; set; } = "";
        [JsonPropertyName("antworten")] public int Antworten { get; set; }
        [JsonPropertyName("ungelesen")] public int Ungelesen { get; set; }
        [JsonPropertyName("anhaenge")] public List<Anhang> Anhaenge { get; set; } = new();

        public bool Geschlossen => Status == "geloest";
        public string Kopf => $"#{Id} {Titel}";
        public string StatusText => StatusAnzeige(Status) + (Ungelesen > 0 ? " · " + Sprache.T("{0} neu", Ungelesen) : "");

        /// <summary>
        /// The server sends UTC in ISO form; it is shown in local time, and an unreadable stamp is
        /// shown as sent.
        /// </summary>
        public string Wann =>
            DateTime.TryParse(Erstellt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out var utc)
                ? utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                : Erstellt;

        public string Unterzeile => Sprache.T("{0} · {1} · {2} · {3} Beiträge", Von, Wann, StatusAnzeige(Status), Antworten);

        public string Groesse => LogGroesse >= 1024 * 1024
            ? $"{LogGroesse / (1024.0 * 1024):0.0} MB"
            : $"{Math.Max(1, LogGroesse / 1024)} kB";
    }

    /// <summary>Ein Beitrag im Gespräch zu einer Meldung; die Liste zeigt ihn als Text.</summary>
    public sealed class Antwort
    {
        [JsonPropertyName("von")] public string Von { get; set; } = "";
        [JsonPropertyName("wann")] public string Wann { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";

        public override string ToString() => $"{Von} · {Wann}\n{Text}";
    }

    /// <summary>Eine weitere Datei an einer Meldung (Absturzbericht, OMSI-Logfile).</summary>
    public sealed record Anhang(
        [property: JsonPropertyName("name")] string Name = "",
        [property: JsonPropertyName("art")] string Art = "")
    {
        /// <summary>Vom Server nicht geschickt; die Supportseite setzt ihn für den Dateinamen.</summary>
        [JsonIgnore] public long MeldungId { get; init; }
    }

    /// <summary>Wie ein Status auf Deutsch bzw. in der gewählten Sprache heißt.</summary>
    public static string StatusAnzeige(string status) => status switch
    {
        "neu" => Sprache.T("Neu"),
        "in_bearbeitung" => Sprache.T("In Bearbeitung"),
        "geloest" => Sprache.T("Gelöst"),
        _ => status
    };

    /// <summary>
    /// Das zuletzt geschriebene Sitzungsprotokoll, sonst "". Sitzungsprotokolle heißen
    /// "yyyy-MM-dd_HH-mm-ss_name.log"; die leiste.log daneben ist keins.
    /// </summary>
    public static string NeuestesLog() => Neueste("????-??-??_*.log");

    /// <summary>Der zuletzt geschriebene Absturzbericht, sonst "".</summary>
    public static string NeuesterAbsturz() => Neueste("absturz_*.txt");

    private static string Neueste(string muster)
    {
        try
        {
            if (!Directory.Exists(LogOrdner)) return "";
            return new DirectoryInfo(LogOrdner).GetFiles(muster)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .FirstOrDefault() ?? "";
        }
        catch { return ""; }
    }

    /// <summary>OMSIs logfile.txt im gefundenen OMSI-Ordner, sonst "".</summary>
    public static string OmsiLogfile()
    {
        var omsi = JalbeRo.PluginInstaller.FindOmsiDir();
        if (omsi.Length == 0) return "";
        var pfad = Path.Combine(omsi, "logfile.txt");
        return File.Exists(pfad) ? pfad : "";
    }

    /// <summary>
    /// Reads a file that OMSI or the client may still hold open for writing. Above
    /// <paramref name="grenze"/> only the first and last half go along, with a marker between.
    /// </summary>
    internal static byte[] Lesen(string pfad, long grenze = long.MaxValue)
    {
        using var f = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (f.Length <= grenze)
        {
            var alles = new byte[f.Length];
            f.ReadExactly(alles, 0, alles.Length);
            return alles;
        }
        var haelfte = (int)(grenze / 2);
        var mitte = Encoding.UTF8.GetBytes($"\r\n\r\n[... {f.Length - 2L * haelfte} Bytes ausgelassen ...]\r\n\r\n");
        var teil = new byte[2 * haelfte + mitte.Length];
        f.ReadExactly(teil, 0, haelfte);
        Array.Copy(mitte, 0, teil, haelfte, mitte.Length);
        f.Seek(-haelfte, SeekOrigin.End);
        f.ReadExactly(teil, haelfte + mitte.Length, haelfte);
        return teil;
    }

    /// <summary>Sendet eine Meldung; zurück kommen die eigenen Meldungen.</summary>
    public static async Task<(List<Meldung>? Meldungen, string Fehler)> MeldenAsync(string titel, string beschreibung,
        string log, string absturz, string omsiLog, CancellationToken ct)
    {
        if (Schluessel.Length == 0) return (null, Sprache.T("Dafür musst du angemeldet sein."));
        using var form = new MultipartFormDataContent();
        try
        {
            form.Add(new StringContent(Schluessel), "key");
            form.Add(new StringContent(titel), "titel");
            form.Add(new StringContent(beschreibung), "beschreibung");
            form.Add(new ByteArrayContent(Lesen(log)), "log", Path.GetFileName(log));
            if (absturz.Length > 0) form.Add(new ByteArrayContent(Lesen(absturz)), "absturz", Path.GetFileName(absturz));
            if (omsiLog.Length > 0) form.Add(new ByteArrayContent(Lesen(omsiLog, OmsiLogGrenze)), "omsilog", Path.GetFileName(omsiLog));
        }
        catch (Exception ex)
        {
            // A file that vanished or cannot be read is named to the user; nothing is sent.
            return (null, Sprache.T("Eine Datei ließ sich nicht lesen: {0}", ex.Message));
        }
        var (roh, fehler) = await RufAsync(() => Http.PostAsync(Basis + "/bug/melden", form, ct), "melden");
        return roh == null ? (null, fehler) : (Liste<Meldung>(roh, "meldungen"), "");
    }

    /// <summary>Die eigenen Meldungen.</summary>
    public static Task<(List<Meldung>? Meldungen, string Fehler)> MeineAsync(CancellationToken ct) =>
        MeldungenAsync(() => Http.GetAsync(Basis + "/bug/meine?key=" + Uri.EscapeDataString(Schluessel), ct), "meine");

    /// <summary>Alle Meldungen (nur für den Support).</summary>
    public static Task<(List<Meldung>? Meldungen, string Fehler)> AlleAsync() =>
        MeldungenAsync(() => Http.GetAsync(Basis + "/bug/alle?key=" + Uri.EscapeDataString(Schluessel)), "alle");

    /// <summary>Setzt den Status einer Meldung; zurück kommen alle Meldungen.</summary>
    public static Task<(List<Meldung>? Meldungen, string Fehler)> StatusAsync(long id, string status) =>
        MeldungenAsync(() => Http.PostAsJsonAsync(Basis + "/bug/status", new { key = Schluessel, id, status }), "status");

    /// <summary>Das Gespräch zu einer Meldung und ihr Status.</summary>
    public static Task<(List<Antwort>? Antworten, string Status, string Hinweis)> VerlaufAsync(long id) =>
        GespraechAsync(() => Http.GetAsync(Basis + "/bug/verlauf?key=" + Uri.EscapeDataString(Schluessel) + "&id=" + id), "verlauf");

    /// <summary>Schreibt einen Beitrag ins Gespräch; zurück kommt das ganze Gespräch.</summary>
    public static Task<(List<Antwort>? Antworten, string Status, string Fehler)> AntwortenAsync(long id, string text) =>
        GespraechAsync(() => Http.PostAsJsonAsync(Basis + "/bug/antworten", new { key = Schluessel, id, text }), "antworten");

    /// <summary>Lädt das Protokoll einer Meldung in den Ordner; "" als Pfad heißt: ging nicht.</summary>
    public static Task<(string Pfad, string Fehler)> LogHolenAsync(Meldung m, string ordner) =>
        HolenAsync("/bug/log?key=" + Uri.EscapeDataString(Schluessel) + "&id=" + m.Id,
            ordner, $"meldung-{m.Id}_" + (m.LogName.Length > 0 ? m.LogName : "log.txt"));

    /// <summary>Lädt einen Anhang in den Ordner; "" als Pfad heißt: ging nicht.</summary>
    public static Task<(string Pfad, string Fehler)> AnhangHolenAsync(Anhang a, string ordner) =>
        HolenAsync("/bug/anhang?key=" + Uri.EscapeDataString(Schluessel) + "&id=" + a.MeldungId + "&art=" + Uri.EscapeDataString(a.Art),
            ordner, $"meldung-{a.MeldungId}_" + (a.Name.Length > 0 ? a.Name : a.Art + ".txt"));

    private static async Task<(List<Meldung>? Meldungen, string Fehler)> MeldungenAsync(
        Func<Task<HttpResponseMessage>> ruf, string was)
    {
        var (roh, fehler) = await RufAsync(ruf, was);
        return roh == null ? (null, fehler) : (Liste<Meldung>(roh, "meldungen"), "");
    }

    private static async Task<(List<Antwort>? Antworten, string Status, string Fehler)> GespraechAsync(
        Func<Task<HttpResponseMessage>> ruf, string was)
    {
        var (roh, fehler) = await RufAsync(ruf, was);
        if (roh == null) return (null, "", fehler);
        var status = "";
        try
        {
            using var doc = JsonDocument.Parse(roh);
            if (doc.RootElement.TryGetProperty("status", out var s)) status = s.GetString() ?? "";
        }
        catch { }
        return (Liste<Antwort>(roh, "antworten"), status, "");
    }

    private static async Task<(string Pfad, string Fehler)> HolenAsync(string pfad, string ordner, string name)
    {
        if (Schluessel.Length == 0) return ("", Sprache.T("Dafür musst du angemeldet sein."));
        try
        {
            var antwort = await Http.GetAsync(Basis + pfad);
            if (!antwort.IsSuccessStatusCode)
                return ("", Fehlertext(await antwort.Content.ReadAsStringAsync()));
            Directory.CreateDirectory(ordner);
            // Only the file name part is kept, so a name from the server cannot leave the folder.
            var ziel = Path.Combine(ordner, Path.GetFileName(name));
            File.WriteAllBytes(ziel, await antwort.Content.ReadAsByteArrayAsync());
            return (ziel, "");
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Support: holen - " + ex.Message);
            return ("", Sprache.T("Der Server antwortet nicht."));
        }
    }

    /// <summary>
    /// The common path: no key means no request; a failed status carries the server's error key.
    /// Returns the body, or null and the text to show.
    /// </summary>
    private static async Task<(string? Roh, string Fehler)> RufAsync(Func<Task<HttpResponseMessage>> ruf, string was)
    {
        if (Schluessel.Length == 0) return (null, Sprache.T("Dafür musst du angemeldet sein."));
        try
        {
            var antwort = await ruf();
            var roh = await antwort.Content.ReadAsStringAsync();
            return antwort.IsSuccessStatusCode ? (roh, "") : (null, Fehlertext(roh));
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Support: " + was + " - " + ex.Message);
            return (null, Sprache.T("Der Server antwortet nicht."));
        }
    }

    private static string Fehlertext(string roh)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            if (doc.RootElement.TryGetProperty("error", out var fehler))
                return Servertexte.T(fehler.GetString() ?? "");
        }
        catch { /* keine Meldung mitgeschickt */ }
        return Sprache.T("Das hat gerade nicht geklappt.");
    }

    /// <summary>An unreadable body or a missing property yields an empty list, never an exception.</summary>
    private static List<T> Liste<T>(string roh, string feld)
    {
        try
        {
            using var doc = JsonDocument.Parse(roh);
            if (doc.RootElement.TryGetProperty(feld, out var liste))
                return JsonSerializer.Deserialize<List<T>>(liste.GetRawText(), Json) ?? [];
        }
        catch (Exception ex) { Protokoll.Schreiben("Support: lesen - " + ex.Message); }
        return [];
    }
}
