namespace JalbeRo;

/// <summary>
/// Die Repaint-Suche des Clients fuer einen Bus: [model] der Busdatei, der Farbschema-Ordner aus
/// [CTC] der model.cfg, die Farbschemata der .cti-Dateien und die Tabelle Textur -> Nummer, wie
/// die Bridge sie beim Umlackieren benutzt. Schreibt den Befund in eine Textdatei.
/// </summary>
public static class RepaintProbe
{
    public static void Laufen(string bus, string datei)
    {
        var aus = new System.Text.StringBuilder();
        aus.AppendLine("Repaint-Suche: " + bus);
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        string ordner = Bridge.WerbungsOrdner(bus);
        Pruefe(ordner.Length > 0, "Farbschema-Ordner: " + (ordner.Length > 0 ? ordner : "keiner"));
        var schemata = Bridge.FarbschemenLesen(ordner);
        Pruefe(schemata.Count > 0, $"{schemata.Count} Farbschemata");
        var tabelle = Bridge.FarbschemaTabelle(schemata);
        for (int i = 0; i < schemata.Count; i++)
        {
            aus.AppendLine($"  {i + 1,3}  {schemata[i].Name}: {string.Join(", ", schemata[i].Dateien)}");
            // Jede Textur findet ihr Schema, ausser ein frueheres hat sie schon.
            foreach (var d in schemata[i].Dateien)
                Pruefe(tabelle.TryGetValue(d, out var fs) && fs <= i + 1
                       && tabelle.TryGetValue(Path.GetFileNameWithoutExtension(d), out var ohne) && ohne == fs,
                    $"{d} -> {(tabelle.TryGetValue(d, out var n) ? n : 0)}, auch ohne Endung");
        }

        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }
}
