namespace DorviVex.Launcher.Services;

using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;

/// <summary>
/// Bonus events on the server. The server delivers the current events; the announcement line
/// here is only the human-readable side.
///
/// <b>Fail-safe on purpose:</b> no connection or a broken answer means no announcement.
/// </summary>
public static class EventBanner
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>An event from the list, in the format the server delivers. Kind of bonus,
    /// how much, on which maps and for how long.</summary>
    public sealed record Event(string art, string name, long prozent, long cent, long xp,
        string von, string bis, string[] karten);

    sealed record Antwort(List<Event> events);

    /// <summary>
    /// The current event list of the server. <c>null</c> when it cannot be reached – the caller must
    /// then leave things as they are and not stamp an empty list, otherwise a dropped call would
    /// hide an ongoing event.
    /// </summary>
    public static async Task<List<Event>?> HolenAsync()
    {
        try
        {
            var url = LauncherUpdater.Basis.TrimEnd('/') + "/events";
            var a = await Http.GetFromJsonAsync<Antwort>(url);
            // A valid answer with no list becomes an empty list, which means no events. Only a
            // failed fetch gives null.
            return a?.events ?? new List<Event>();
        }
        catch (Exception ex)
        {
            Protokoll.Schreiben("Event-Banner: Abruf fehlgeschlagen (" + ex.GetType().Name + ").");
            return null;
        }
    }

    /// <summary>
    /// The announcement text for the events running at <paramref name="jetzt"/>.
    /// Empty string when nothing is running.
    /// </summary>
    public static string Text(IEnumerable<Event> events, DateTimeOffset jetzt)
    {
        var wir = new List<string>();
        foreach (var e in events)
        {
            // Times without an offset are read as UTC, so the same string gives the same window on
            // every machine.
            if (!DateTimeOffset.TryParse(e.von, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var von)
             || !DateTimeOffset.TryParse(e.bis, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var bis))
                continue;                       // unreadable time: skip
            // The window includes the start and excludes the end: an event ending at 18:00 is gone
            // at exactly 18:00.
            if (jetzt < von || jetzt >= bis) continue;

            var was = e.art switch
            {
                "xp" => Sprache.T("+{0} % Erfahrung auf jede Fahrt", e.prozent),
                "lohn" => Sprache.T("+{0} % Lohn auf jede Fahrt", e.prozent),
                "tag" => Sprache.T("einmalig {0} € und {1} XP", ((decimal)e.cent / 100).ToString("#,0.##", CultureInfo.CurrentCulture), e.xp),
                "gratis" => Sprache.T("Multiplayer frei für alle ohne Zugang – einfach verbinden"),
                _ => "",
            };
            if (was.Length == 0) continue;      // unknown kind: show nothing instead of wrong
            if (e.karten is { Length: > 0 })
                was += " " + Sprache.T("(nur {0})", string.Join(", ", e.karten));

            var bisLokal = bis.ToLocalTime();
            // The date is dropped when the end falls today or within 24 hours, so an end at 02:00
            // tomorrow reads "bis 02:00 Uhr".
            string bisText = bisLokal.Date == jetzt.ToLocalTime().Date ||
                             bisLokal - jetzt < TimeSpan.FromHours(24)
                ? Sprache.T("bis {0} Uhr", bisLokal.ToString("HH:mm"))
                : Sprache.T("bis {0} Uhr", bisLokal.ToString("dd.MM. HH:mm"));

            wir.Add($"{e.name}: {was} · {bisText}");
        }
        // No running events give an empty string, which the summary defines as nothing running.
        return string.Join("   |   ", wir);
    }
}
