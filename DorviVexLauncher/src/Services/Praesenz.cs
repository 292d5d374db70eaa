using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Meldet das Launcher-Programm unter einer eigenen Kennung beim Backend und liefert zurück,
/// wie viele Launcher gerade offen sind. Kein Anmeldezeichen — was hier liegt, ist öffentlich.
/// </summary>
public static class Praesenz
{
    /// <summary>
    /// One shared client for every report; the 8-second timeout keeps a hanging backend from
    /// blocking a report much longer than that, well inside the one-minute beat.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.TimeSpan.FromSeconds(8) };

    private static string Basis => Backend.BaseUrl.TrimEnd('/');

    public static System.TimeSpan Takt { get; } = System.TimeSpan.FromMinutes(1);

    /// <summary>Die Kennung liegt in den JalbeRo-Einstellungen unter "launcher_geraet".</summary>
    public static string Geraet()
    {
        try
        {
            string k = Settings.Get("launcher_geraet", "");
            // A stored ID shorter than 8 characters, including the empty default, is treated as
            // absent and replaced by a fresh 32-character hex GUID.
            if (k.Length >= 8) return k;
            string neu = System.Guid.NewGuid().ToString("N");
            Settings.Save(new Dictionary<string, string> { ["launcher_geraet"] = neu });
            return neu;
        }
        catch (System.Exception ex)
        {
            // If the settings cannot be read or written, each call yields a new ID, so this device
            // may be counted more than once.
            Protokoll.Schreiben("Präsenz: Kennung nicht zu merken - " + ex.Message);
            return System.Guid.NewGuid().ToString("N");
        }
    }

    public static async Task<int> MeldenAsync()
    {
        try
        {
            var antwort = await Http.PostAsJsonAsync(Basis + "/launcher/da", new { geraet = Geraet() });
            // Any failure, a non-success status or a missing body all collapse to -1, which Satz
            // shows as an empty line.
            return antwort.IsSuccessStatusCode
                ? (await antwort.Content.ReadFromJsonAsync<Antwort>())?.offen ?? -1
                : -1;
        }
        catch
        {
            return -1; // netzlos ist kein Fehler, den man jemandem aufs Brett schriebe
        }
    }

    /// <summary>
    /// Zero and negative counts both give an empty sentence, so no count is shown when the backend
    /// is unreachable.
    /// </summary>
    public static string Satz(int offen) => offen switch
    {
        < 0 => "",
        0   => "",
        1   => Sprache.T("Im Launcher: nur du gerade"),
        _   => Sprache.T("Im Launcher: {0} gerade online", offen.ToString()),
    };

    private sealed record Antwort(int offen);
}
