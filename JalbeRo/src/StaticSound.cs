using System.Runtime.InteropServices;

namespace JalbeRo;

/// <summary>
/// Funkrauschen: ein einmal vorgerechneter Rauschpuffer, der ueber waveOut endlos in der
/// Schleife laeuft. Die Lautstaerke wird in eine Kopie des Puffers eingerechnet.
/// </summary>
public sealed class StaticSound : IDisposable
{
    private const int SampleRate = 44100;

    /// <summary>Bis zu dieser Entfernung (km) ist nichts zu hoeren.</summary>
    public const double AbKm = 2.0;

    /// <summary>Ab diesem Abstand rauscht es mit vollem Pegel.</summary>
    public const double VollKm = 3.0;

    /// <summary>Das Rauschen ist laut genug zum Erkennen, aber nie die Stimme (etwa -30 dBFS).</summary>
    public const float Hoechstens = 0.03f;

    /// <summary>Pegel des Rauschens bei offenem Funk.</summary>
    public const float OffenerFunk = 0.0175f;

    /// <summary>Der Pegel im Abstand: still bis AbKm, dann linear bis Hoechstens bei VollKm.</summary>
    public static float Pegel(double km)
    {
        if (km < 0) return 0;
        if (km <= AbKm) return 0;
        if (km >= VollKm) return Hoechstens;
        // Linear between the two limits; for example 2.5 km gives (0.5 / 1.0) * 0.03 = 0.015.
        return (float)((km - AbKm) / (VollKm - AbKm)) * Hoechstens;
    }

    public void SetLevel(float level)
    {
        // Pegel 0 oder darunter schaltet ab.
        if (level <= 0f) { Stop(); return; }
        // Limited to 1 so the scaled copy cannot go above the source samples.
        if (level > 1f) level = 1f;

        lock (_lock)
        {
            // Playback starts lazily on the first positive level; if opening fails, _playing stays
            // false and the return below skips scaling.
            EnsureOpen();
            if (!_playing || _aus.Length == 0) return;
            // Quantised to thousandths, so level changes smaller than 0.001 do not recompute the
            // whole buffer.
            int ganzzahl = (int)(level * 1000f); // in Tausendstel - gleicher Pegel wird nicht neu gerechnet
            if (ganzzahl == _lastVol) return;
            _lastVol = ganzzahl;

            // The scaled samples are written into _aus in place, the pinned buffer that waveOut
            // keeps looping, so the new level is heard without a new write.
            Tonpegel.Rechnen(_pcm, _aus, 16, level);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // _playing is true only after a successful waveOutWrite, so Stop after a failed open
            // does nothing.
            if (!_playing) return;
            _playing = false;
            _lastVol = -1;
            try { waveOutReset(_hWaveOut); } catch { }
            // Reset must come before unprepare because a header cannot be unprepared while it is
            // still queued.
            try { waveOutUnprepareHeader(_hWaveOut, ref _hdrFest[0], (uint)Marshal.SizeOf<WAVEHDR>()); } catch { }
            try { waveOutClose(_hWaveOut); } catch { }
            _hWaveOut = IntPtr.Zero;
            // The pin is released only after the device stopped reading the buffer.
            if (_pin.IsAllocated) _pin.Free();
            if (_hdrPin.IsAllocated) _hdrPin.Free();
        }
    }

    public void Dispose() => Stop();

    // --- Puffer und Abspiel ------------------------------------------------

    private void EnsureOpen()
    {
        // Opening while already playing would leak the handle and the pin.
        if (_playing || _pcm.Length == 0) return;

        var fmt = new WAVEFORMATEX
        {
            wFormatTag = 1,
            nChannels = 1,
            nSamplesPerSec = SampleRate,
            wBitsPerSample = 16,
            nBlockAlign = 2,
            nAvgBytesPerSec = SampleRate * 2,
            cbSize = 0
        };
        // uint.MaxValue: das Standard-Ausgabegeraet; ohne winmm (Mono) wie ohne Geraet
        int offen;
        try { offen = waveOutOpen(out _hWaveOut, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { offen = -1; }
        if (offen != 0)
        {
            _hWaveOut = IntPtr.Zero;
            return;
        }

        _aus = new byte[_pcm.Length];
        // Starts silent; the SetLevel call that follows writes the real level.
        Tonpegel.Rechnen(_pcm, _aus, 16, 0f);
        _lastVol = -1;
        // Pinned because waveOut reads the array by address for as long as the loop runs.
        _pin = GCHandle.Alloc(_aus, GCHandleType.Pinned);
        _hdrFest[0] = new WAVEHDR
        {
            lpData = _pin.AddrOfPinnedObject(),
            dwBufferLength = (uint)_aus.Length,
            dwFlags = WHDR_BEGINLOOP | WHDR_ENDLOOP,
            dwLoops = int.MaxValue
        };
        if (!_hdrPin.IsAllocated) _hdrPin = GCHandle.Alloc(_hdrFest, GCHandleType.Pinned);
        uint groesse = (uint)Marshal.SizeOf<WAVEHDR>();

        if (waveOutPrepareHeader(_hWaveOut, ref _hdrFest[0], groesse) != 0)
        {
            try { waveOutClose(_hWaveOut); } catch { }
            _hWaveOut = IntPtr.Zero;
            if (_pin.IsAllocated) _pin.Free();
            if (_hdrPin.IsAllocated) _hdrPin.Free();
            return;
        }
        if (waveOutWrite(_hWaveOut, ref _hdrFest[0], groesse) != 0)
        {
            try
            {
                waveOutUnprepareHeader(_hWaveOut, ref _hdrFest[0], groesse);
                waveOutClose(_hWaveOut);
            }
            catch { }
            _hWaveOut = IntPtr.Zero;
            if (_pin.IsAllocated) _pin.Free();
            if (_hdrPin.IsAllocated) _hdrPin.Free();
            return;
        }
        _playing = true;
    }

    /// <summary>1,5 Sekunden geglaettetes Rauschen, 16 Bit mono.</summary>
    private static byte[] BuildNoise()
    {
        // 44100 * 3 / 2 = 66150 samples, i.e. 1.5 s.
        int samples = SampleRate * 3 / 2;
        // A fixed seed makes the noise the same on every run; xorshift with a zero state would
        // produce only zeros.
        uint state = 0x01234567;
        float Next()
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (float)state / uint.MaxValue * 2f - 1f;
        }

        short[] werte = new short[samples];
        float glatt = 0f;
        for (int i = 0; i < samples; i++)
        {
            float roh = Next();
            // A one-pole low-pass that takes off the harshest high tones.
            glatt = 0.6f * glatt + 0.4f * roh;
            // The glatt factors sum to 1, so |glatt| <= 1 and wert is within 0.6; the clamp below
            // never triggers.
            float wert = glatt * 0.6f;
            if (wert > 1f) wert = 1f;
            else if (wert < -1f) wert = -1f;
            werte[i] = (short)(wert * 32767f);
        }
        byte[] bytes = new byte[samples * 2];
        Buffer.BlockCopy(werte, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private readonly object _lock = new();
    private IntPtr _hWaveOut = IntPtr.Zero;
    private GCHandle _pin;
    // The driver keeps the header address while the loop runs, so the header lives in a pinned array.
    private readonly WAVEHDR[] _hdrFest = new WAVEHDR[1];
    private GCHandle _hdrPin;
    private const uint WHDR_BEGINLOOP = 0x0004;
    private const uint WHDR_ENDLOOP = 0x0008;
    private bool _playing = false;
    private int _lastVol = -1;   // zuletzt eingerechneter Pegel in Tausendstel, -1 = keiner
    private byte[] _aus = Array.Empty<byte>();

    /// <summary>Nur einmal angelegt und von allen Instanzen geteilt.</summary>
    private static readonly byte[] _pcm = BuildNoise();

    public StaticSound()
    {
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt, IntPtr cb, IntPtr inst, uint flags);
    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(IntPtr h, ref WAVEHDR hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(IntPtr h, ref WAVEHDR hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(IntPtr h, ref WAVEHDR hdr, uint size);
    [DllImport("winmm.dll")]
    private static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")]
    private static extern int waveOutClose(IntPtr h);

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEFORMATEX
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WAVEHDR
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }
}
