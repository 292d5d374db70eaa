using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="Settings"/>: Speichern, neu Lesen, Vorgaben und Vergessen. Die
/// Probe legt nur Schluessel mit einer eigenen Endung an und vergisst sie am Ende wieder, so
/// bleiben die Einstellungen des Spielers, wie sie waren. Das Ergebnis steht in der Datei.
/// </summary>
public static class SettingsProbe
{
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Einstellungen - Selbsttest");
        aus.AppendLine($"Datei: {Settings.Datei}");
        aus.AppendLine();
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        string endung = "_probe" + Guid.NewGuid().ToString("N");
        try
        {
            Pruefe(Settings.Get("a" + endung, "vorgabe") == "vorgabe", "ein fehlender Schluessel gibt die Vorgabe");
            Settings.Save(new() { ["a" + endung] = "eins", ["b" + endung] = "zwei" });
            Pruefe(Settings.Get("a" + endung, "") == "eins" && Settings.Get("b" + endung, "") == "zwei", "gespeichert und wieder gelesen");
            // Save merges: a later call with another key keeps the earlier ones.
            Settings.Save(new() { ["c" + endung] = "drei" });
            Pruefe(Settings.Get("a" + endung, "") == "eins", "ein spaeteres Speichern laesst die uebrigen Schluessel stehen");
            Settings.Save(new() { ["a" + endung] = "neu" });
            Pruefe(Settings.Get("a" + endung, "") == "neu", "ein Schluessel wird ueberschrieben");
            Settings.Save(new() { ["d" + endung] = "Straße · \"Zitat\"" });
            Pruefe(Settings.Get("d" + endung, "") == "Straße · \"Zitat\"", "Umlaute und Anfuehrungszeichen kommen unversehrt zurueck");
            Pruefe(File.Exists(Settings.Datei) && File.ReadAllText(Settings.Datei).Contains("c" + endung), "die Schluessel stehen in der Datei");
            Pruefe(Settings.Vergessen(endung), "Vergessen meldet, dass etwas wegfiel");
            Pruefe(Settings.Get("a" + endung, "weg") == "weg" && Settings.Get("d" + endung, "weg") == "weg", "danach gilt wieder die Vorgabe");
            Pruefe(!Settings.Vergessen(endung), "ein zweites Vergessen findet nichts mehr");
        }
        catch (Exception e)
        {
            Pruefe(false, "Ausnahme: " + e.Message);
        }
        finally
        {
            try { Settings.Vergessen(endung); } catch { }
        }

        aus.AppendLine();
        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        try { File.WriteAllText(datei, aus.ToString()); }
        catch { }
        return schlecht == 0 ? 0 : 1;
    }
}
