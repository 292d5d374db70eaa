using System.Text.Json;

namespace JalbeRo;

/// <summary>
/// Die Einstellungen des Clients (und des Launchers) als Schlüssel/Wert-Paare in
/// %AppData%\JalbeRo\settings.json. Jeder Zugriff liest die Datei neu, so sehen Client und
/// Launcher immer denselben Stand.
/// </summary>
public static class Settings
{
    private static readonly object _sperre = new();

    public static string Datei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "settings.json");

    /// <summary>Der gespeicherte Wert, oder def, wenn der Schlüssel fehlt.</summary>
    public static string Get(string key, string def)
    {
        lock (_sperre)
            return Laden().TryGetValue(key, out var wert) ? wert : def;
    }

    /// <summary>Mischt die gegebenen Schlüssel in das Gespeicherte; die übrigen bleiben.</summary>
    public static void Save(Dictionary<string, string> werte)
    {
        lock (_sperre)
        {
            var alle = Laden();
            foreach (var paar in werte) alle[paar.Key] = paar.Value;
            Schreiben(alle);
        }
    }

    /// <summary>Entfernt jeden Schlüssel, der auf suffix endet; true, wenn einer wegfiel.</summary>
    public static bool Vergessen(string suffix)
    {
        lock (_sperre)
        {
            var alle = Laden();
            var weg = alle.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList();
            foreach (var k in weg) alle.Remove(k);
            if (weg.Count > 0) Schreiben(alle);
            return weg.Count > 0;
        }
    }

    private static Dictionary<string, string> Laden()
    {
        // Eine fehlende oder kaputte Datei gilt als leer.
        try
        {
            if (File.Exists(Datei))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Datei)) ?? new();
        }
        catch { }
        return new();
    }

    private static void Schreiben(Dictionary<string, string> alle)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllText(Datei, JsonSerializer.Serialize(alle, new JsonSerializerOptions { WriteIndented = true }));
    }
}
