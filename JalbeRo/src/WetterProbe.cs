using System;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="WetterZahl"/>: erst die Wahl unter den Abstaenden an eigenen
/// Wetterbloecken (<see cref="WetterZahl.Abstaende"/>), dann die Aussentemperatur aus dem
/// laufenden Spiel, samt dem Weg, an dem sie stand. Das Spiel wird nur gelesen.
/// Gibt 0 zurueck, wenn alle Faelle stimmen und das Spiel eine glaubhafte Temperatur nennt, sonst 1.
/// </summary>
public static class WetterProbe
{
    public static int Laufen()
    {
        int schlecht = WetterZahl.Abstaende() == 0 ? 0 : 1;

        Console.WriteLine("Aussentemperatur aus dem Spiel - Selbsttest");
        using var hook = new OmsiHook.OmsiHook();
        hook.AttachToOMSI(false).Wait();
        var t = WetterZahl.Lesen(hook);
        bool ok = !float.IsNaN(t);
        if (!ok) schlecht++;
        Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {(ok ? $"{t:0.0} °C" : "keine Temperatur")} bei {WetterZahl.Weg}");

        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }
}
