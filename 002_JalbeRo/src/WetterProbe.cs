using System;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="WetterZahl.Lesen"/> am Spiel: ein Wetterblock wird in den Speicher
/// gelegt, auf den die Globals zeigen, und die Aussentemperatur daraus gelesen, samt dem Weg,
/// den die Klimaprobe mitschreibt. Der Zeiger in den Globals wird danach wieder hergestellt.
/// Gibt 0 zurueck, wenn alle Faelle stimmen, sonst 1.
/// </summary>
public static class WetterProbe
{
    /// <summary>Abstand des Zeigers auf den Wetterblock in den Globals, wie ihn WetterZahl liest.</summary>
    private const int WetterZeiger = 0x1C4;

    public static int Laufen()
    {
        Console.WriteLine("Aussentemperatur aus dem Spiel - Selbsttest");
        int schlecht = 0;

        using var hook = new OmsiHook.OmsiHook();
        hook.AttachToOMSI(false).Wait();
        var globals = hook.Globals;
        var mem = globals.Memory;
        int zeigerAlt = mem.ReadMemory<int>(globals.Address + WetterZeiger);
        // Der Block liegt weit hinter allem, was das Spiel sonst belegt.
        const int block = 0x7E000000;

        void Fall(string was, int zeiger, (int abstand, float wert)[] werte, float soll, string sollWeg)
        {
            mem.WriteMemory(globals.Address + WetterZeiger, zeiger);
            foreach (var a in new[] { 0x28, 0x2C, 0x34 }) mem.WriteMemory(block + a, 0f);
            foreach (var (abstand, wert) in werte) mem.WriteMemory(block + abstand, wert);
            var ist = WetterZahl.Lesen(hook);
            bool ok = (float.IsNaN(soll) ? float.IsNaN(ist) : ist == soll) && WetterZahl.Weg == sollWeg;
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: {ist:0.0} bei {WetterZahl.Weg} (soll {soll:0.0} bei {sollWeg})");
        }

        try
        {
            Fall("Sommertag", block, new[] { (0x28, 21.5f) }, 21.5f, "Globals+0x1C4->+0x28");
            Fall("Frost an der zweiten Stelle", block, new[] { (0x2C, -7.25f) }, -7.25f, "Globals+0x1C4->+0x2C");
            Fall("nur die dritte Stelle glaubhaft", block, new[] { (0x28, 500f), (0x2C, -273f), (0x34, 3f) }, 3f,
                "Globals+0x1C4->+0x34");
            Fall("leerer Block", block, Array.Empty<(int, float)>(), float.NaN, "Globals+0x1C4->kein glaubhafter Wert");
            Fall("Zeiger noch nicht gesetzt (Karte laedt)", 0, new[] { (0x28, 12f) }, float.NaN,
                "Globals+0x1C4->kein Wetterblock");
        }
        finally
        {
            mem.WriteMemory(globals.Address + WetterZeiger, zeigerAlt);
        }

        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }
}
