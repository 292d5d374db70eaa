namespace JalbeRo;

/// <summary>
/// Rechnet den Pegel in PCM-Daten ein (16 Bit mit Vorzeichen, 8 Bit um die Mitte 128), fuer die
/// Toene, die WinMM als fertigen Puffer in der Schleife spielt.
/// </summary>
public static class Tonpegel
{
    public static byte[] Rechnen(byte[] pcm, int bits, float pegel)
    {
        var ziel = new byte[pcm?.Length ?? 0];
        Rechnen(pcm!, ziel, bits, pegel);
        return ziel;
    }

    /// <summary>Schreibt die Quelle mit dem Pegel ins Ziel. Ein unbekanntes Format wird
    /// unveraendert kopiert; dann und ohne Quelle ist die Antwort false.</summary>
    public static bool Rechnen(byte[] quelle, byte[] ziel, int bits, float pegel)
    {
        if (quelle == null || ziel == null) return false;
        int n = Math.Min(quelle.Length, ziel.Length);
        if (bits == 16)
        {
            for (int i = 0; i + 1 < n; i += 2)
            {
                int wert = (int)((short)(quelle[i] | quelle[i + 1] << 8) * pegel);
                wert = Math.Clamp(wert, short.MinValue, short.MaxValue);
                ziel[i] = (byte)wert;
                ziel[i + 1] = (byte)(wert >> 8);
            }
            return true;
        }
        if (bits == 8)
        {
            for (int i = 0; i < n; i++)
                ziel[i] = (byte)Math.Clamp(128 + (int)((quelle[i] - 128) * pegel), 0, 255);
            return true;
        }
        Array.Copy(quelle, ziel, n);
        return false;
    }
}
