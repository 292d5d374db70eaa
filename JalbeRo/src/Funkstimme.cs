namespace JalbeRo;

/// <summary>
/// Der Sprachcodec des Funks: G.711 mu-law, 8000 Hz, ein Block sind 20 ms = 160 Werte = 160 Bytes.
/// Dazu das Mischen mehrerer Sprecher und die Funklautstaerke.
/// </summary>
public static class Funkstimme
{
    public const int Rate = 8000;
    public const int Block = 160;

    private const int Bias = 0x84;
    private const int Kappe = 32635;

    /// <summary>Ein Wert in ein mu-law-Byte.</summary>
    public static byte Ein(short wert)
    {
        // Als int gerechnet, damit -32768 beim Umdrehen nicht ueberlaeuft.
        int s = wert;
        int vorzeichen = s < 0 ? 0x80 : 0;
        if (s < 0) s = -s;
        if (s > Kappe) s = Kappe;
        s += Bias;
        int stufe = 7;
        for (int maske = 0x4000; (s & maske) == 0 && stufe > 0; maske >>= 1) stufe--;
        int mantisse = (s >> (stufe + 3)) & 0x0F;
        return (byte)~(vorzeichen | (stufe << 4) | mantisse);
    }

    /// <summary>Ein mu-law-Byte zurueck in einen Wert.</summary>
    public static short Aus(byte mu)
    {
        int u = ~mu & 0xFF;
        int stufe = (u >> 4) & 0x07;
        int wert = ((((u & 0x0F) << 3) + Bias) << stufe) - Bias;
        return (short)((u & 0x80) != 0 ? -wert : wert);
    }

    /// <summary>n Werte ab ab gepackt, ein Byte je Wert.</summary>
    public static byte[] Ein(short[] pcm, int ab, int n)
    {
        var mu = new byte[n];
        for (int i = 0; i < n; i++) mu[i] = Ein(pcm[ab + i]);
        return mu;
    }

    public static short[] Aus(byte[] mu, int ab, int n)
    {
        var pcm = new short[n];
        for (int i = 0; i < n; i++) pcm[i] = Aus(mu[ab + i]);
        return pcm;
    }

    /// <summary>Addiert die Stimmen; was nicht in 16 Bit passt, wird gekappt.</summary>
    public static short[] Mischen(short[][] stimmen, int laenge)
    {
        var summe = new int[laenge];
        foreach (var stimme in stimmen)
            for (int i = 0; i < laenge && i < stimme.Length; i++) summe[i] += stimme[i];
        var aus = new short[laenge];
        for (int i = 0; i < laenge; i++) aus[i] = (short)Math.Clamp(summe[i], short.MinValue, short.MaxValue);
        return aus;
    }

    /// <summary>Die Funklautstaerke in Prozent; gekappte Werte werden gezaehlt.</summary>
    public static short[] Lauter(short[] pcm, int prozent, out int uebersteuert)
    {
        uebersteuert = 0;
        if (pcm == null) return Array.Empty<short>();
        var aus = new short[pcm.Length];
        for (int i = 0; i < pcm.Length; i++)
        {
            int wert = pcm[i] * prozent / 100;
            if (wert > short.MaxValue || wert < short.MinValue) uebersteuert++;
            aus[i] = (short)Math.Clamp(wert, short.MinValue, short.MaxValue);
        }
        return aus;
    }
}
