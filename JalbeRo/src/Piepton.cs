/*
 * Builds two short tone sequences as 16-bit mono PCM WAV byte arrays at 44,100 samples per second,
 * each only on first use through Lazy. Bauen turns a list of (frequency, Ms) parts into samples,
 * where Ms is multiplied by Rate and so counts seconds. A frequency of zero or below produces
 * silence. Each play wraps the bytes in a read-only MemoryStream for SoundPlayer, and any
 * exception is swallowed.
 */
using System.IO;
using System.Media;

namespace JalbeRo;

/// <summary>Kurze weiche Signaltöne als WAV im Speicher.</summary>
public static class Piepton
{
    // Funk-Klingeln als WAV im Speicher: zwei kurze weiche Töne, steigend, mit Pause dazwischen.
    private static readonly System.Lazy<byte[]> _wav = new System.Lazy<byte[]>(() =>
        Bauen(new[] {
            (Freq: 880.0, Ms: 0.12), (Freq: 0.0, Ms: 0.05), (Freq: 1175.0, Ms: 0.16),
        }));

    // Beitritt zum Mehrspieler-Dienst: ein leiserer, tieferer Doppelton.
    private static readonly System.Lazy<byte[]> _beitritt = new System.Lazy<byte[]>(() =>
        Bauen(new[] {
            (Freq: 660.0, Ms: 0.09), (Freq: 0.0, Ms: 0.030), (Freq: 990.0, Ms: 0.12),
        }, laut: 0.22));

    private const int Rate = 44100;

    public static void Beitritt()
    {
        // SoundPlayer.Play returns at once and plays in the background.
        try { new SoundPlayer(new MemoryStream(_beitritt.Value, false)).Play(); } catch { }
    }

    public static void Spielen()
    {
        try
        {
            var p = new SoundPlayer(new MemoryStream(_wav.Value, false));
            p.Play();
        }
        catch { }
    }

    private static byte[] Bauen((double Freq, double Ms)[] teile, double laut = 0.35)
    {
        int samplesGesamt = 0;
        // Each part adds (int)(Ms * Rate) samples, for example 0.05 gives 2205. The loop below
        // uses the same truncation, so idx ends exactly at the array length.
        foreach (var (_, ms) in teile) samplesGesamt += (int)(ms * Rate);
        var samples = new short[samplesGesamt];
        int idx = 0;
        foreach (var (freq, ms) in teile)
        {
            int n = (int)(ms * Rate);
            for (int i = 0; i < n; i++)
            {
                if (freq <= 0)
                {
                    samples[idx++] = 0;
                    continue;
                }
                // The envelope rises over the first 0.008 s (about 353 samples) and falls over the
                // last 0.025 s (about 1103 samples), each factor capped at 1. At i = 176 the rise
                // is about 0.5.
                double weich = Math.Min(1.0, i / (Rate * 0.008)) * Math.Min(1.0, (n - i) / (Rate * 0.025));
                double amp = weich * laut;
                // Scaled by laut (0.35 by default, 0.22 for joining) and by 32767, so the peak
                // stays inside the short range.
                samples[idx++] = (short)(Math.Sin(2 * Math.PI * freq * i / Rate) * amp * 32767);
            }
        }
        using var strom = new MemoryStream();
        using var bw = new BinaryWriter(strom);
        int datalen = samples.Length * 2;
        // RIFF header: the size is 36 plus the data length, the fmt chunk is 16 bytes, format 1
        // means PCM, there is 1 channel, the byte rate is Rate * 2, the block align is 2 and the
        // sample size is 16 bits. The header is followed by the data chunk.
        bw.Write(new[] { 'R', 'I', 'F', 'F' });
        bw.Write(36 + datalen);
        bw.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(Rate);
        bw.Write(Rate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write(new[] { 'd', 'a', 't', 'a' });
        bw.Write(datalen);
        foreach (short sa in samples) bw.Write(sa);
        bw.Flush();
        return strom.ToArray();
    }
}
