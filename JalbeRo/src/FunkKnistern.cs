namespace JalbeRo;

/// <summary>
/// Das Knistern im offenen Funk: eine Schleife aus Stille mit ein paar kurzen, abklingenden
/// Knacksern, gespielt ueber <see cref="HornSound"/> (das gleichmaessige Rauschen ist
/// <see cref="StaticSound"/>).
/// </summary>
public sealed class FunkKnistern
{
    private const int Rate = 22050;
    private const int Knackser = 8;                 // in zwei Sekunden
    private const int KnackLaenge = Rate * 3 / 1000; // 3 ms

    private HornSound? _ausgang;

    /// <summary>Knistert mit dem Pegel, etwa <see cref="StaticSound.OffenerFunk"/>.</summary>
    public void An(float pegel)
    {
        _ausgang ??= new HornSound(Spur(), 1, Rate, 16);
        _ausgang.SetLevel(pegel);
    }

    public void Aus() => _ausgang?.SetLevel(0f);

    /// <summary>Zwei Sekunden, 16 Bit mono; fester Keim, also jedes Mal dieselbe Spur.</summary>
    public static byte[] Spur()
    {
        var werte = new short[Rate * 2];
        uint zustand = 0x2468ACE1;
        uint Naechste()
        {
            zustand ^= zustand << 13;
            zustand ^= zustand >> 17;
            zustand ^= zustand << 5;
            return zustand;
        }
        int abschnitt = werte.Length / Knackser;
        for (int k = 0; k < Knackser; k++)
        {
            // Jeder Knackser an zufaelliger Stelle in seinem Achtel, nie ueber dessen Rand.
            int ab = k * abschnitt + 1 + (int)(Naechste() % (uint)(abschnitt - KnackLaenge - 2));
            for (int i = 0; i < KnackLaenge; i++)
            {
                double roh = (int)Naechste() / (double)int.MaxValue;
                werte[ab + i] = (short)(roh * 24000 * Math.Exp(-5.0 * i / KnackLaenge));
            }
        }
        var bytes = new byte[werte.Length * 2];
        Buffer.BlockCopy(werte, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    /// <summary>Prueft die Spur: meist still, ein paar kurze Knackser, die Naht ohne Knacken.</summary>
    public static void Probe(Action<bool, string> pruefe)
    {
        var bytes = Spur();
        var werte = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, werte, 0, bytes.Length);
        int laut = 0, knackser = 0, laengster = 0, lauf = 0, spitze = 0;
        foreach (var w in werte)
        {
            if (w != 0) { laut++; if (lauf++ == 0) knackser++; laengster = Math.Max(laengster, lauf); }
            else lauf = 0;
            spitze = Math.Max(spitze, Math.Abs((int)w));
        }
        pruefe(laut * 20 < werte.Length, $"das Knistern ist meist Stille ({laut} von {werte.Length} Werten)");
        pruefe(knackser >= 4 && knackser <= 20, $"es knackt ein paar Mal in zwei Sekunden ({knackser})");
        pruefe(laengster <= Rate / 100, $"ein Knackser ist kurz ({laengster * 1000.0 / Rate:0.0} ms)");
        pruefe(spitze > short.MaxValue / 8 && spitze < short.MaxValue, $"hoerbar, nicht uebersteuert (Spitze {spitze})");
        pruefe(werte[0] == 0 && werte[werte.Length - 1] == 0, "die Schleife beginnt und endet still");
        pruefe(Spur().AsSpan().SequenceEqual(bytes), "jedes Mal dieselbe Spur");
    }
}
