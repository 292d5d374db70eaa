using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace JalbeRo;

/// Die Schichtmerker des Busfahrer-Mehrspielers.
///
/// In der Schicht fährt man jedes Mal denselben Wagen. Der Zettel sagt, welcher
/// Bus gemeint ist.
///
/// Der Zettel ist an diese eine Schicht gebunden: jünger als zwölf Stunden, und
/// der Busordner muss zum Pfad der Busdatei passen. Ein Eintrag, der auf einen
/// anderen Bus zeigt, wird nie genommen.
///
/// Hier wird er nur gelesen.
static class Dienstwagen
{
    private static string Datei
    {
        get
        {
            string appdata = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appdata, "JalbeRo", "dienst-wagen.json");
        }
    }

    /// Liest und prüft den Zettel. Null heißt: diesmal geht es wie bisher.
    public static Satz Lesen()
    {
        // Any read or parse failure, including a property of the wrong JSON kind, ends in null, so
        // a broken note behaves like no note.
        try
        {
            if (!File.Exists(Datei)) return null;
            using JsonDocument json = JsonDocument.Parse(File.ReadAllText(Datei));
            JsonElement j = json.RootElement;

            // A missing or zero wagen makes the note unusable; the check further down turns that
            // into null.
            long wagen  = j.TryGetProperty("wagen", out var w) ? w.GetInt64() : 0;
            string busO = j.TryGetProperty("busordner", out var o) ? o.GetString() ?? "" : "";
            string busD = j.TryGetProperty("busdatei", out var d) ? d.GetString() ?? "" : "";
            long meter  = j.TryGetProperty("meter", out var m) ? m.GetInt64() : 0;
            string umlf = j.TryGetProperty("umlauf", out var u) ? u.GetString() ?? "" : "";
            // In Prozent.
            int tank   = j.TryGetProperty("tank", out var t)   && t.TryGetInt32(out int tp) ? Math.Clamp(tp, 0, 100) : -1;
            int sauber = j.TryGetProperty("sauber", out var s) && s.TryGetInt32(out int sp) ? Math.Clamp(sp, 0, 100) : -1;
            // A time string without an offset is read as UTC; an absent or unparsable time becomes
            // DateTime.MinValue, which the twelve-hour check always rejects.
            DateTime zeit = j.TryGetProperty("zeit", out var z)
                         && DateTime.TryParse(z.GetString(), null,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var zp)
                ? zp : DateTime.MinValue;

            if (wagen <= 0 || busO.Length == 0)                          return null;
            // The check is against UtcNow because zeit was normalised to UTC above; a note stamped
            // in the future passes, since the difference is negative.
            if (DateTime.UtcNow - zeit > TimeSpan.FromHours(12))         return null;
            return new Satz(wagen, busO, busD, meter, umlf, zeit, tank, sauber);
        }
        catch { return null; }
    }

    /// Passt der Zettel zum Spiel? Misst sich am Busordner im Dateipfad.
    public static bool Passt(Satz s, string busPfad)
    {
        // Both slash kinds are accepted, and empty segments are dropped so doubled separators
        // don't shift the index.
        string[] teile = (busPfad ?? "").Replace('/', '\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2) return false;
        // The folder is the second-to-last segment, the directory directly holding the bus file;
        // for "Vehicles\MAN_NL\bus.bus" it is "MAN_NL".
        string busO = teile[teile.Length - 2];
        // A folder named like the note's folder plus "_Selfmodded" counts as the same bus,
        // case-insensitively.
        return string.Equals(busO, s.Busordner, StringComparison.OrdinalIgnoreCase)
            || string.Equals(busO, s.Busordner + "_Selfmodded", StringComparison.OrdinalIgnoreCase);
    }

    /// Ein Satz des Zettels.
    public sealed record Satz(
        long Wagen,
        string Busordner,
        string Busdatei,
        long Meter,
        string Umlauf,
        DateTime Zeit,
        int Tank = -1,
        int Sauber = -1);
}
