using System.Diagnostics;
using JalbeRo.Native;

namespace JalbeRo;

/// <summary>
/// Die Fahrersicht-Taste (F1 an OMSI): <see cref="Laufen"/> prueft, was Fahrersicht.Zurueck ohne
/// OMSI im Vordergrund tut, <see cref="Taste"/> sendet sie wirklich. Beide schreiben in eine Textdatei.
/// </summary>
public static class FahrersichtProbe
{
    public static void Laufen(string datei)
    {
        var aus = new System.Text.StringBuilder();
        aus.AppendLine("Fahrersicht - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        aus.AppendLine($"  Einstellung fahrersicht: {(Fahrersicht.An ? "an" : "aus")}");
        var uhr = Stopwatch.StartNew();
        string was = Fahrersicht.Zurueck(1500);
        // Nur wenn OMSI vorn ist, wird die Taste gedrueckt gehalten; sonst kommt die Antwort sofort.
        Pruefe(was == "F1" || was == "OMSI nicht vorn" || was.StartsWith("nicht gesendet: "), "Antwort: " + was);
        Pruefe(was == "F1" || uhr.ElapsedMilliseconds < 1500, $"ohne Senden keine Haltezeit ({uhr.ElapsedMilliseconds} ms)");
        bool vorher = Fahrersicht.An;
        Fahrersicht.An = !vorher;
        Pruefe(Fahrersicht.An != vorher, "der Schalter laesst sich umlegen");
        Fahrersicht.An = vorher;

        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }

    /// <summary>Wartet <paramref name="vorlauf"/> ms (Zeit, OMSI nach vorn zu holen), haelt die
    /// Taste <paramref name="ms"/> ms und schreibt, was geschah.</summary>
    public static void Taste(string vorlauf, string ms, string datei)
    {
        int warten = int.TryParse(vorlauf, out var v) ? Math.Max(0, v) : 3000;
        int halten = int.TryParse(ms, out var h) ? Math.Clamp(h, 10, 2000) : 150;
        Thread.Sleep(warten);
        string was = Fahrersicht.Zurueck(halten);
        try { File.WriteAllText(datei, $"nach {warten} ms, {halten} ms gehalten: {was}\r\n"); } catch { }
    }
}
