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
        // Die Probe laeuft aus einer Konsole, OMSI ist also nicht vorn: dann wird nichts gesendet
        // und nichts gehalten, die Antwort kommt sofort.
        Pruefe(was == "OMSI nicht vorn", "Antwort: " + was);
        Pruefe(uhr.ElapsedMilliseconds < 1500, $"ohne Senden keine Haltezeit ({uhr.ElapsedMilliseconds} ms)");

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
