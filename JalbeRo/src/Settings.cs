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
            return Laden() is { } alle && alle.TryGetValue(key, out var wert) ? wert : def;
    }

    /// <summary>Mischt die gegebenen Schlüssel in das Gespeicherte; die übrigen bleiben.</summary>
    public static void Save(Dictionary<string, string> werte)
    {
        lock (_sperre)
        {
            // Eine Datei, die sich nicht lesen laesst, bleibt, wie sie ist.
            if (Laden() is not { } alle) return;
            foreach (var paar in werte) alle[paar.Key] = paar.Value;
            Schreiben(alle);
        }
    }

    /// <summary>Entfernt jeden Schlüssel, der auf suffix endet; true, wenn einer wegfiel.</summary>
    public static bool Vergessen(string suffix)
    {
        lock (_sperre)
        {
            if (Laden() is not { } alle) return false;
            var weg = alle.Keys.Where(k => k.EndsWith(suffix, StringComparison.Ordinal)).ToList();
            foreach (var k in weg) alle.Remove(k);
            if (weg.Count > 0) Schreiben(alle);
            return weg.Count > 0;
        }
    }

    /// <summary>Alle Werte als Text, gleich welcher JSON-Art (von Hand steht auch mal eine Zahl da);
    /// eine fehlende oder leere Datei gilt als leer, eine, die sich nicht lesen laesst, gibt null.</summary>
    private static Dictionary<string, string>? Laden()
    {
        try
        {
            var alle = new Dictionary<string, string>();
            var text = File.Exists(Datei) ? File.ReadAllText(Datei) : "";
            if (text.Trim().Length == 0) return alle;
            using var doc = JsonDocument.Parse(text,
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            foreach (var p in doc.RootElement.EnumerateObject())
                alle[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText();
            return alle;
        }
        catch { return null; }
    }

    private static void Schreiben(Dictionary<string, string> alle)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
        File.WriteAllText(Datei, JsonSerializer.Serialize(alle, new JsonSerializerOptions { WriteIndented = true }));
    }
}
