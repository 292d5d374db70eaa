using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;

using DorviVex.Launcher.Models;
using DorviVex.Launcher;

using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>Beiträge von DorviVex auf Patreon - über den Zwischendienst, mit einer
/// lokalen Kopie für den Fall, dass er nicht erreichbar ist.</summary>
public class PatreonQuelle
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    // Zuletzt geholte Beiträge.
    private static string ZwischenDatei => Path.Combine(EinstellungenSpeicher.Ordner, "patreon-beitraege.json");

    private readonly Einstellungen _e;
    public PatreonQuelle(Einstellungen e) { _e = e; }

    public bool Eingerichtet => true;   // der Dienst ist fest am Projekt
    public string Bezeichnung => "DorviVex-Server";

    public async Task<(List<Post> Liste, string? Fehler)> HolenAsync()
    {
        // Mit Anmeldung kommen die Beiträge für Unterstützer dazu; der Dienst entscheidet selbst.
        var sitzung = _e.PatreonKonto?.Sitzung ?? "";
        // Without a session only the public posts come back.
        var adresse = PatreonAnmeldung.Basis.TrimEnd('/') + "/patreon-beitraege.php"
            + (sitzung.Length > 0 ? "?sitzung=" + Uri.EscapeDataString(sitzung) : "");
        try
        {
            // A null body is stored and returned as an empty list.
            var antwort = await Http.GetFromJsonAsync<List<Post>>(adresse) ?? new();
            try
            {
                Directory.CreateDirectory(EinstellungenSpeicher.Ordner);
                // Only successful fetches overwrite the copy; a failed write is logged and the
                // fresh posts are still returned.
                await File.WriteAllTextAsync(ZwischenDatei, JsonSerializer.Serialize(antwort));
            }
            catch (Exception e) { Protokoll.Fehler("Beitraege zwischenspeichern", e); }
            return (antwort, null);
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Patreon-Beitraege holen", ex);
            if (File.Exists(ZwischenDatei))
            {
                try
                {
                    var alt = JsonSerializer.Deserialize<List<Post>>(await File.ReadAllTextAsync(ZwischenDatei));
                    // The stale copy is returned together with the error text, so the caller can
                    // show the posts and say they are not current.
                    if (alt != null) return (alt, Klartext(ex));
                }
                catch { }
            }
            return (new List<Post>(), Klartext(ex));
        }
    }

    /// <summary>Die Kampagne ist am Dienst hinterlegt - keine Suche nötig.</summary>
    public Task<string?> KampagneSuchenAsync() => Task.FromResult<string?>(null);

    /// <summary>
    /// A timeout in HttpClient surfaces as TaskCanceledException, so it reads as "does not answer"
    /// rather than "not reachable".
    /// </summary>
    private static string Klartext(Exception ex) => ex switch
    {
        HttpRequestException => Sprache.T("Der DorviVex-Server ist nicht erreichbar."),
        TaskCanceledException => Sprache.T("Der DorviVex-Server antwortet nicht."),
        _ => ex.Message
    };
}
