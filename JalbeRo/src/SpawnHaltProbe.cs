namespace JalbeRo;

/// <summary>
/// Selbsttest der Regeln, wann ein Mitspieler-Bus gebaut wird: solange der eigene Bus faehrt,
/// wartet der Bau hoechstens 60 s, das erste Fahrzeug nie; nach Fehlschlaegen wird leichter gebaut.
/// Das Ergebnis landet in einer Textdatei.
/// </summary>
public static class SpawnHaltProbe
{
    public static void Laufen(string datei)
    {
        var aus = new System.Text.StringBuilder();
        aus.AppendLine("Spawn-Halt - Selbsttest");
        int schlecht = 0;
        void Fall(string was, bool ok)
        {
            if (!ok) schlecht++;
            aus.AppendLine($"  {(ok ? "ok    " : "FEHLER")}  {was}");
        }

        Fall("das erste Fahrzeug wird sofort gebaut, auch in Fahrt", Bridge.SpawnJetzt(false, false, 0));
        Fall("in Fahrt wartet der naechste", !Bridge.SpawnJetzt(true, false, 59.9));
        Fall("im Stand wird gebaut", Bridge.SpawnJetzt(true, true, 0));
        Fall("nach 60 s Warten auch in Fahrt", Bridge.SpawnJetzt(true, false, 60));
        Fall("ein KI-Auto wartet, solange ich fahre", Bridge.AutoWartetAufHalt(true, true, false));
        Fall("ein Mitspieler wartet dort nicht", !Bridge.AutoWartetAufHalt(false, true, false));
        Fall("das allererste KI-Auto wartet nicht", !Bridge.AutoWartetAufHalt(true, false, false));

        Fall("Stufe 0 -> 1", Bridge.NaechsteSpawnStufe(0) == (1, false));
        Fall("Stufe 1 -> 2", Bridge.NaechsteSpawnStufe(1) == (2, false));
        Fall("Stufe 2 bleibt und meldet das Ende", Bridge.NaechsteSpawnStufe(2) == (2, true));
        Fall("ein anderer Bus setzt die Stufe zurueck", Bridge.LeichterZuruecksetzen(1, "a.bus", "b.bus"));
        Fall("derselbe Bus (Schreibweise egal) nicht", !Bridge.LeichterZuruecksetzen(2, "A.bus", "a.BUS"));
        Fall("ohne Stufe nichts zurueckzusetzen", !Bridge.LeichterZuruecksetzen(0, "a.bus", "b.bus"));
        Fall("ohne bekannten Bus bleibt die Stufe", !Bridge.LeichterZuruecksetzen(1, "a.bus", ""));

        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }
}
