namespace JalbeRo;

/// <summary>
/// Die automatische Aussteuerung des Mikrofons: holt jede Stimme auf etwa dieselbe Spitze.
/// Herunter geht es sofort, noch im selben Block; hinauf nur schrittweise; Stille aendert nichts.
/// </summary>
public sealed class Funkregler
{
    private const float Ziel = 10000f;
    private const float Obergrenze = 32f;
    private const int Stille = 300;
    private const float Anstieg = 1.02f;   // je Block, von 1x auf 10x in gut zwei Sekunden

    /// <summary>Einstellung <c>funk_auto</c>; nur "1" (oder nichts) schaltet die Regelung ein.</summary>
    public static bool An { get; set; } = Settings.Get("funk_auto", "1") == "1";

    public float Verstaerkung { get; private set; } = 1f;
    public int Gekappt { get; private set; }

    private bool _gehoert;

    public short[] Regeln(short[] pcm)
    {
        if (pcm == null || pcm.Length == 0) return Array.Empty<short>();
        int spitze = 0;
        foreach (var w in pcm) spitze = Math.Max(spitze, Math.Abs((int)w));
        if (spitze >= Stille)
        {
            float passend = Math.Min(Ziel / spitze, Obergrenze);
            // Die erste Stimme wird gleich passend geholt; danach geht es nur langsam hinauf.
            if (!_gehoert || passend < Verstaerkung) Verstaerkung = passend;
            else Verstaerkung = Math.Min(Verstaerkung * Anstieg, passend);
            _gehoert = true;
        }
        var aus = new short[pcm.Length];
        for (int i = 0; i < pcm.Length; i++)
        {
            int wert = (int)(pcm[i] * Verstaerkung);
            if (wert > short.MaxValue || wert < short.MinValue) Gekappt++;
            aus[i] = (short)Math.Clamp(wert, short.MinValue, short.MaxValue);
        }
        return aus;
    }
}
