namespace JalbeRo;

/// <summary>
/// Außentemperatur aus dem Speicher des Spiels. OmsiHook führt das Wetter nicht als Objekt: die
/// Globals zeigen auf den Wetterblock, in ihm steht die Temperatur als float. An welcher Stelle,
/// hängt an der Fassung des Spiels; die Abstände werden der Reihe nach gelesen, der erste
/// glaubhafte Wert gilt, und <see cref="Weg"/> nennt, wo er stand.
/// </summary>
internal static class WetterZahl
{
    /// <summary>Abstand des Zeigers auf den Wetterblock in den Globals.</summary>
    private const int WetterZeiger = 0x1C4;
    /// <summary>Mögliche Abstände der Temperatur im Wetterblock, der wahrscheinlichste zuerst.</summary>
    private static readonly int[] TemperaturAbstaende = { 0x28, 0x2C, 0x34 };

    /// <summary>Wo der letzte Wert stand, oder warum keiner.</summary>
    public static string Weg { get; private set; } = "";

    /// <summary>Die Außentemperatur in °C; NaN, wenn an keiner Stelle eine glaubhafte steht.</summary>
    public static float Lesen(OmsiHook.OmsiHook hook)
    {
        var globals = hook.Globals;
        var mem = globals.Memory;
        int block = mem.ReadMemory<int>(globals.Address + WetterZeiger);
        var wert = Waehlen(block, a => mem.ReadMemory<float>(a), out var weg);
        Weg = $"Globals+0x{WetterZeiger:X}->{weg}";
        return wert;
    }

    /// <summary>
    /// Der erste glaubhafte Wert (-60..60 °C, nicht genau 0, was leerer Speicher ist) an den
    /// Abständen im Block.
    /// </summary>
    private static float Waehlen(int block, Func<int, float> lesen, out string weg)
    {
        if (block == 0) { weg = "kein Wetterblock"; return float.NaN; }
        foreach (var abstand in TemperaturAbstaende)
        {
            var t = lesen(block + abstand);
            if (t >= -60 && t <= 60 && t != 0) { weg = $"+0x{abstand:X}"; return t; }
        }
        weg = "kein glaubhafter Wert";
        return float.NaN;
    }

    /// <summary>Selbsttest der Wahl unter den Abständen an nachgestellten Wetterblöcken. 0, wenn
    /// alle Fälle stimmen, sonst 1.</summary>
    public static int Abstaende()
    {
        Console.WriteLine("Aussentemperatur: Abstaende im Wetterblock - Selbsttest");
        int schlecht = 0;
        const int block = 0x4000;
        void Fall(string was, Dictionary<int, float> werte, float soll, string sollWeg)
        {
            var ist = Waehlen(werte.Count > 0 ? block : 0, a => werte.TryGetValue(a - block, out var t) ? t : 0f, out var weg);
            bool ok = (float.IsNaN(soll) ? float.IsNaN(ist) : ist == soll) && weg == sollWeg;
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: {ist:0.0} bei {weg} (soll {soll:0.0} bei {sollWeg})");
        }

        Fall("der erste Abstand gilt", new() { [0x28] = 18.5f, [0x2C] = 7f }, 18.5f, "+0x28");
        Fall("leerer Speicher (0) zaehlt nicht", new() { [0x28] = 0f, [0x2C] = -4.5f }, -4.5f, "+0x2C");
        Fall("unglaubhafte Werte werden uebergangen", new() { [0x28] = 1e30f, [0x2C] = float.NaN, [0x34] = 31f }, 31f, "+0x34");
        Fall("ohne glaubhaften Wert NaN", new() { [0x28] = 75f, [0x2C] = -80f }, float.NaN, "kein glaubhafter Wert");
        Fall("ohne Wetterblock NaN", new(), float.NaN, "kein Wetterblock");

        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }
}
