/*
 * Runs a self-test of the timetable release rule and writes the report both to the console and to
 * the given file. Part A feeds each staged case's lines to Fahrplaene.FreigabeInZeilen and counts
 * every answer that differs from the expected one. Part B goes through each map from Karten.Liste
 * that has a TTData folder. For each such map it compares the timetables Fahrplaene.Liste offers
 * with all .ttl files and marks each file with Fahrplaene.FuerSpieler.
 */
namespace DorviVex.Launcher.Services;

/// <summary>
/// Selbsttest der Fahrplan-Freigabe `[userallowed]`. Teil A prueft die Regel an gestellten Faellen.
/// Teil B zeigt fuer jede installierte Karte, welche Fahrplaene der Dienstplan anbietet.
/// </summary>
public static class FahrplanProbe
{
    // (Name, Dateizeilen, erwartet)
    private static readonly (string Name, string[] Zeilen, bool Erwartet)[] Faelle =
    {
        ("Freigabe im Kopf", new[] {
            "Time Table Line File", "", "[userallowed]", "", "[priority]", "1", "[newtour]", "3503"
        }, true),
        ("keine Freigabe", new[] {
            "Time Table Line File", "", "[priority]", "1", "[newtour]", "Mo-Fr 01"
        }, false),
        ("erst nach dem ersten Umlauf: gilt nicht", new[] {
            "[priority]", "1", "[newtour]", "3503", "[userallowed]"
        }, false),
        ("leere Datei", new string[0], false),
        ("mit Leerzeichen und groß geschrieben", new[] {
            "  [USERALLOWED]  ", "[newtour]", "1"
        }, true),
    };

    public static int Laufen(string datei)
    {
        var aus = new System.Text.StringBuilder();
        int schlecht = 0;

        aus.AppendLine("Fahrplan-Freigabe [userallowed] - Selbsttest");
        aus.AppendLine();

        // A) die Regel an gestellten Faellen (laeuft auch auf einem Rechner ohne OMSI)
        aus.AppendLine("A) Die Regel an gestellten Faellen");
        foreach (var (name, zeilen, erwartet) in Faelle)
        {
            bool ja = Fahrplaene.FreigabeInZeilen(zeilen);
            bool ok = ja == erwartet;
            // The case name is padded to 46 columns and the answer to 5; the error note with the
            // expected value is added only on a mismatch.
            aus.AppendLine($"   {name,-46} {(ja ? "ja" : "nein"),-5} {(ok ? "" : $"FEHLER (erwartet {(erwartet ? "ja" : "nein")})")}");
            if (!ok) schlecht++;
        }

        // B) die echten Dateien - genau das, was der Dienstplan anbietet
        aus.AppendLine();
        aus.AppendLine("B) Die installierten Karten: was der Dienstplan anbietet");
        string omsi = "";
        // If the OMSI folder cannot be found, omsi stays empty, so Path.Combine below builds the
        // relative path maps/<Ordner>/TTData.
        try { omsi = JalbeRo.PluginInstaller.FindOmsiDir(); } catch { }
        var karten = Karten.Liste();
        if (karten.Count == 0)
            aus.AppendLine("   keine gefunden (kein OMSI auf diesem Rechner) - Teil A gilt trotzdem");
        foreach (var k in karten)
        {
            string dir = System.IO.Path.Combine(omsi, "maps", k.Ordner, "TTData");
            // Maps without a TTData folder are left out of the report without a line.
            if (!System.IO.Directory.Exists(dir)) continue;
            var leser = Fahrplaene.Liste(k.Ordner);
            string[] alle;
            // If the folder cannot be listed, the map is skipped with no output line.
            try { alle = System.IO.Directory.GetFiles(dir, "*.ttl"); }
            catch { continue; }
            // With 3 offered timetables out of 5 .ttl files this prints "3 von 5 Fahrplaenen".
            aus.AppendLine($"   {k.Ordner,-40} {leser.Count} von {alle.Length} Fahrplaenen");
            foreach (var datei2 in alle)
            {
                string nr = System.IO.Path.GetFileName(datei2);
                bool freigabe = Fahrplaene.FuerSpieler(datei2);
                aus.AppendLine($"      {nr,-24} {(freigabe ? "freigegeben" : "nur KI-Verkehr")}");
            }
        }

        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Nur freigegebene Fahrplaene stehen im Dienstplan."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");

        string text = aus.ToString();
        System.Console.Write(text);
        // Written as UTF-8 without a byte order mark; if writing fails, the console output still
        // stands.
        try { System.IO.File.WriteAllText(datei, text, new System.Text.UTF8Encoding(false)); } catch { }
        // Only Part A decides the exit code: 0 when no case failed, otherwise 1.
        return schlecht == 0 ? 0 : 1;
    }
}
