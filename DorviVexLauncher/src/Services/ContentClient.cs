/*
 * Lists, saves and deletes posts and uploads images through one server endpoint over HTTP. Listing
 * parses the JSON response, keeps the raw text in a local cache file, and on any failure returns
 * the cached posts together with the error message. The write and upload calls add the editor key
 * to the query string and pass each response to PruefenAsync, which throws on a non-success
 * status. All requests share one static HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DorviVex.Launcher.Models;

namespace DorviVex.Launcher.Services;

/// <summary>Spricht mit der PHP-API (news.php): Beiträge und Bilder.</summary>
public class ContentClient
{
    /// <summary>
    /// One static client serves every instance, and its 20-second timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly Einstellungen _e;
    public ContentClient(Einstellungen e) => _e = e;

    private string Endpunkt => _e.ApiBasis.TrimEnd('/') + "/news.php";
    /// <summary>
    /// HolenAsync writes this file and AusCache reads it.
    /// </summary>
    private static string CacheDatei => Path.Combine(EinstellungenSpeicher.Ordner, "beitraege-cache.json");

    /// <summary>Holt alle Beiträge; fällt bei Fehler auf den lokalen Cache zurück.</summary>
    public async Task<(List<Post> Posts, string? Fehler)> HolenAsync()
    {
        try
        {
            var antwort = await Http.GetStringAsync(Endpunkt + "?action=list");
            var posts = JsonSerializer.Deserialize<List<Post>>(antwort, Json) ?? new List<Post>();
            try
            {
                Directory.CreateDirectory(EinstellungenSpeicher.Ordner);
                // The raw server text is stored rather than reserialized, and only after parsing
                // succeeded, so an unparseable response never replaces the cache.
                File.WriteAllText(CacheDatei, antwort);
            }
            catch (Exception ex) { Protokoll.Fehler("Beitraege zwischenspeichern", ex); }
            return (Sortieren(posts), null);
        }
        catch (Exception ex)
        {
            // Any exception, such as a timeout, a network error or bad JSON, lands here, and a
            // missing or unreadable cache gives an empty list.
            return (Sortieren(AusCache()), ex.Message);
        }
    }

    public static List<Post> AusCache()
    {
        try
        {
            if (File.Exists(CacheDatei))
                return JsonSerializer.Deserialize<List<Post>>(File.ReadAllText(CacheDatei), Json)
                       ?? new List<Post>();
        }
        catch { }
        return new List<Post>();
    }

    /// <summary>
    /// Descending on a bool puts pinned posts (true) first, and within each group the newest date
    /// comes first.
    /// </summary>
    private static List<Post> Sortieren(List<Post> l) =>
        l.OrderByDescending(p => p.Angeheftet).ThenByDescending(p => p.Datum).ToList();

    /// <summary>Legt einen Beitrag an bzw. ändert ihn (Schlüssel nötig).</summary>
    public async Task SpeichernAsync(Post beitrag)
    {
        var inhalt = new StringContent(JsonSerializer.Serialize(beitrag, Json), Encoding.UTF8, "application/json");
        // Escaping keeps reserved characters in the key, such as & or =, from breaking the query
        // string.
        var url = Endpunkt + "?action=save&key=" + Uri.EscapeDataString(_e.RedaktionsSchluessel);
        await PruefenAsync(await Http.PostAsync(url, inhalt));
    }

    public async Task LoeschenAsync(string id)
    {
        var url = $"{Endpunkt}?action=delete&key={Uri.EscapeDataString(_e.RedaktionsSchluessel)}&id={Uri.EscapeDataString(id)}";
        // The body is empty because the id and key travel in the query.
        await PruefenAsync(await Http.PostAsync(url, new StringContent("")));
    }

    /// <summary>Lädt ein Vorschaubild auf den Server; gibt die Adresse zurück.</summary>
    public async Task<string> BildHochladenAsync(string pfad)
    {
        using var form = new MultipartFormDataContent();
        var datei = new ByteArrayContent(await File.ReadAllBytesAsync(pfad));
        form.Add(datei, "bild", Path.GetFileName(pfad));
        var url = Endpunkt + "?action=upload&key=" + Uri.EscapeDataString(_e.RedaktionsSchluessel);
        var antwort = await Http.PostAsync(url, form);
        var roh = await PruefenAsync(antwort);
        using var doc = JsonDocument.Parse(roh);
        // The upload reply must be a JSON object with a "url" property, otherwise GetProperty
        // throws; a null value becomes "".
        return doc.RootElement.GetProperty("url").GetString() ?? "";
    }

    private static async Task<string> PruefenAsync(HttpResponseMessage antwort)
    {
        // The body is read before the status check, so the thrown message carries the server's own
        // error text.
        var text = await antwort.Content.ReadAsStringAsync();
        if (!antwort.IsSuccessStatusCode)
            throw new InvalidOperationException($"Server meldet {(int)antwort.StatusCode}: {text}");
        return text;
    }
}
