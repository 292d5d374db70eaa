namespace JalbeRo;

/// <summary>
/// Das Martinshorn des Einsatzwagens: zu hoeren in den letzten Sekunden der Anfahrt, bis er
/// eintrifft. Der Klang ist eine Schleife aus zwei Toenen, gespielt ueber <see cref="HornSound"/>.
/// </summary>
public static class Sirene
{
    private const int Rate = 22050;

    /// <summary>So lange vor dem Eintreffen ist die Sirene zu hoeren.</summary>
    public static TimeSpan VorEintreffen { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Nur unterwegs, mit bekannter Ankunft, in den letzten Sekunden davor.</summary>
    public static bool Hoerbar(string zustand, DateTime ankunft, DateTime jetzt)
        => zustand == "unterwegs" && ankunft != default && jetzt < ankunft && ankunft - jetzt <= VorEintreffen;

    /// <summary>Die Ausgabe: das Martinshorn (a1 und d2) als Schleife.</summary>
    public static HornSound Ausgang() => new HornSound(Klang(587.33, 440, 0.55), 1, Rate, 16);

    /// <summary>Erst der tiefe, dann der hohe Ton, je sekunden lang, 16 Bit mono. Jeder Ton wird
    /// weich ein- und ausgeblendet, damit weder der Wechsel noch die Schleifennaht knackt.</summary>
    public static byte[] Klang(double hoch, double tief, double sekunden)
    {
        int je = (int)(sekunden * Rate);
        int rampe = Math.Max(1, Math.Min(je / 2, Rate / 100));   // 10 ms
        var aus = new byte[je * 2 * 2];
        int pos = 0;
        foreach (var f in new[] { tief, hoch })
            for (int i = 0; i < je; i++)
            {
                double huelle = Math.Min(1.0, Math.Min(i, je - 1 - i) / (double)rampe);
                var wert = (short)(0.5 * short.MaxValue * huelle * Math.Sin(2 * Math.PI * f * i / Rate));
                aus[pos++] = (byte)wert;
                aus[pos++] = (byte)(wert >> 8);
            }
        return aus;
    }
}
