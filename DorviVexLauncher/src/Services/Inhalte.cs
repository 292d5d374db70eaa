using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Meldet dem Server fuer angemeldete Spieler, welche Karten und Chrono-Staende installiert sind.
/// Der Spieler tut dafuer nichts.
/// </summary>
public static class Inhalte
{
    private static DateTime _zuletzt = DateTime.MinValue;

    /// <summary>Hoechstens alle zehn Minuten; wird die Meldung abgelehnt, darf der naechste Versuch sofort kommen.</summary>
    public static async Task MeldenAsync()
    {
        // Not signed in, or less than ten minutes since the last attempt, means nothing happens.
        // _zuletzt starts at MinValue, so the first call always goes through.
        if (!CompanyClient.Angemeldet || (DateTime.UtcNow - _zuletzt) < TimeSpan.FromMinutes(10)) return;
        // The timestamp is set before the awaits so that calls overlapping during collection or
        // sending are turned away.
        _zuletzt = DateTime.UtcNow;
        var karten = await Task.Run(Erfassen);
        // With no maps found nothing is sent, and the ten-minute wait still applies.
        if (karten.Count == 0) return;
        var ergebnis = await CompanyClient.InhalteMeldenAsync(karten);
        Protokoll.Schreiben($"Inhalte gemeldet: {karten.Count} Karten, {karten.Sum(k => k.Stande.Count)} Chrono-Staende"
            + (ergebnis.Ok ? "" : " - abgelehnt: " + ergebnis.Fehler));
        // A rejected report resets the timestamp so the next call can try again straight away.
        if (!ergebnis.Ok) _zuletzt = DateTime.MinValue;
    }

    /// <summary>
    /// Alle Karten im <c>maps</c>-Ordner (mit <c>global.cfg</c>) mit den Unterordnern ihres
    /// <c>Chrono</c>-Ordners.
    /// </summary>
    internal static List<(string Karte, List<string> Stande)> Erfassen()
    {
        var karten = new List<(string Karte, List<string> Stande)>();
        try
        {
            // An empty path means no OMSI folder was found, and the result is an empty list.
            var omsi = PluginInstaller.FindOmsiDir();
            if (omsi.Length == 0) return karten;
            var maps = Path.Combine(omsi, "maps");
            if (!Directory.Exists(maps)) return karten;
            foreach (var ordner in Directory.EnumerateDirectories(maps))
            {
                // Only folders with a global.cfg count as maps; all others are skipped.
                if (!File.Exists(Path.Combine(ordner, "global.cfg"))) continue;
                var chrono = Path.Combine(ordner, "Chrono");
                var stande = Directory.Exists(chrono)
                    ? Directory.EnumerateDirectories(chrono).Select(Path.GetFileName).Where(n => !string.IsNullOrEmpty(n)).Select(n => n!).ToList()
                    : new List<string>();
                karten.Add((Path.GetFileName(ordner), stande));
            }
        }
        catch (Exception ex) { Protokoll.Schreiben("Inhalte erfassen: " + ex.Message); }
        // After an exception the caller gets the maps found up to that point, never an exception.
        return karten;
    }
}
