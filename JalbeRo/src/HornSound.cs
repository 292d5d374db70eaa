using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Die Hupe aus <c>Hupe.wav</c>, als Schleife aus dem Speicher ueber WinMM
/// (<c>waveOutWrite</c>, ein Block) gespielt. Die Lautstaerke wird in einer Kopie
/// der PCM-Spur umgerechnet.
/// </summary>
public sealed class HornSound : IDisposable
{
    private static readonly byte[] _hupePcm;
    private static readonly ushort _hupeKanaele;
    private static readonly uint _hupeRate;
    private static readonly ushort _hupeBits;

    /// <summary>
    /// Laedt die eingebettete Hupe einmal fuer alle Instanzen.
    /// </summary>
    static HornSound()
    {
        // The static PCM is filled once per process; an instance made afterwards shares that array
        // as its source and never writes it.
        LoadWav(out _hupePcm, out _hupeKanaele, out _hupeRate, out _hupeBits);
    }

    public HornSound() : this(_hupePcm, _hupeKanaele, _hupeRate, _hupeBits) { }

    private readonly byte[]? _pcm;
    private readonly ushort _channels;
    private readonly uint _sampleRate;
    private readonly ushort _bits;

    private readonly object _lock = new();
    private nint _hWaveOut = IntPtr.Zero;
    private nint _hdrPtr = IntPtr.Zero;
    private int _lastVol = -1;

    /// <summary>
    /// Die abgespielte Kopie der PCM-Spur, auf den aktuellen Pegel umgerechnet.
    /// </summary>
    private byte[] _aus = Array.Empty<byte>();

    private GCHandle _pin;
    private bool _playing;

    // WinMM P/Invoke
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
        public nint lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public nint dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public nint lpNext;
        public nint reserved;
    }

    [DllImport("winmm.dll")]
    private static extern int waveOutOpen(out nint h, uint dev, ref WAVEFORMATEX fmt,
        nint cb, nint inst, uint flags);

    [DllImport("winmm.dll")]
    private static extern int waveOutPrepareHeader(nint h, nint hdr, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutWrite(nint h, nint hdr, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutUnprepareHeader(nint h, nint hdr, uint size);

    [DllImport("winmm.dll")]
    private static extern int waveOutReset(nint h);

    [DllImport("winmm.dll")]
    private static extern int waveOutClose(nint h);

    // WHDR_BEGINLOOP/WHDR_ENDLOOP: der Puffer wird als Schleife gespielt (dwLoops).
    private const uint WHDR_BEGINLOOP = 0x4;
    private const uint WHDR_ENDLOOP = 0x8;

    /// <summary>Hupe aus der gegebenen PCM-Spur.</summary>
    public HornSound(byte[] pcm, ushort kanaele, uint rate, ushort bits)
    {
        _pcm = pcm ?? Array.Empty<byte>();
        _channels = kanaele;
        _sampleRate = rate;
        _bits = bits;
    }

    /// <summary>
    /// Setzt den Pegel der gespielten Spur und startet sie bei Bedarf;
    /// ein Pegel von 0 oder weniger stoppt die Hupe.
    /// </summary>
    public void SetLevel(float level)
    {
        if (level <= 0f)
        {
            Stop();
            return;
        }
        if (level > 1f) level = 1f;

        lock (_lock)
        {
            EnsureOpen();
            // Steps of a thousandth: 0.5 gives 500, so a change below 0.001 keeps the last level
            // and skips recomputing the buffer.
            int vol = (int)(level * 1000f);
            // An empty output buffer means the device did not open, so there is nothing to
            // rescale.
            if (vol == _lastVol || _aus.Length == 0) return;
            _lastVol = vol;
            // The rescale writes into the pinned buffer that WinMM is already looping, so the new
            // level is heard without restarting playback.
            Tonpegel.Rechnen(_pcm, _aus, _bits, level);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Calling Stop when nothing plays, including a second Dispose, returns here without
            // touching the handles.
            if (!_playing) return;
            _playing = false;
            _lastVol = -1;

            // Reset vor Unprepare ist Pflicht.
            int schliessen = -1;
            // Reset returns the looping header to the application; without it, Unprepare fails
            // while the block is still queued.
            try { waveOutReset(_hWaveOut); } catch { }
            try { waveOutUnprepareHeader(_hWaveOut, _hdrPtr, (uint)Marshal.SizeOf<WAVEHDR>()); } catch { }
            try { schliessen = waveOutClose(_hWaveOut); } catch { }
            _hWaveOut = IntPtr.Zero;

            // Nur nach gelungenem Schliessen freigeben.
            if (schliessen == 0)
            {
                if (_hdrPtr != IntPtr.Zero) Marshal.FreeHGlobal(_hdrPtr);
                if (_pin.IsAllocated) _pin.Free();
            }
            _hdrPtr = IntPtr.Zero;
            _pin = default;
        }
    }

    public void Dispose() => Stop();

    /// <summary>Oeffnet die Ausgabe und startet die Schleife, falls sie noch nicht laeuft.</summary>
    private void EnsureOpen()
    {
        void Abraeumen()
        {
            _hWaveOut = IntPtr.Zero;
            if (_hdrPtr != IntPtr.Zero) { Marshal.FreeHGlobal(_hdrPtr); _hdrPtr = IntPtr.Zero; }
            if (_pin.IsAllocated) _pin.Free();
        }

        if (_playing) return;
        if (_pcm == null || _pcm.Length == 0) return;

        // Block align is bytes per frame: 2 channels at 16 bits gives 4, so 44100 Hz makes 176400
        // bytes per second.
        ushort block = (ushort)(_channels * (_bits / 8));
        var fmt = new WAVEFORMATEX
        {
            wFormatTag = 1,              // WAVE_FORMAT_PCM
            nChannels = _channels,
            nSamplesPerSec = _sampleRate,
            wBitsPerSample = _bits,
            nBlockAlign = block,
            nAvgBytesPerSec = _sampleRate * block,
            cbSize = 0,
        };
        // WAVE_MAPPER (0xFFFFFFFF): Windows waehlt das Ausgabegeraet; ohne winmm (Mono) wie ohne Geraet.
        int offen;
        try { offen = waveOutOpen(out _hWaveOut, 0xFFFFFFFF, ref fmt, IntPtr.Zero, IntPtr.Zero, 0); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { offen = -1; }
        if (offen != 0)
        {
            _hWaveOut = IntPtr.Zero;
            return;
        }

        // Playback uses a copy so the shared source PCM stays at full scale for later rescaling.
        _aus = new byte[_pcm.Length];
        // The loop starts silent; SetLevel applies the real level right after EnsureOpen returns.
        Tonpegel.Rechnen(_pcm, _aus, _bits, 0f);
        // Forces the following SetLevel to recompute even when its level equals the one before the
        // restart.
        _lastVol = -1;

        // Der Block darf nicht wandern, solange WinMM ihn liest.
        _pin = GCHandle.Alloc(_aus, GCHandleType.Pinned);

        var hdr = new WAVEHDR
        {
            lpData = _pin.AddrOfPinnedObject(),
            dwBufferLength = (uint)_aus.Length,
            dwFlags = WHDR_BEGINLOOP | WHDR_ENDLOOP,
            dwLoops = 0x7FFFFFFF,
        };

        uint hsize = (uint)Marshal.SizeOf<WAVEHDR>();
        // The header lives in unmanaged memory because WinMM keeps and updates it after the call
        // returns.
        _hdrPtr = Marshal.AllocHGlobal((int)hsize);
        Marshal.StructureToPtr(hdr, _hdrPtr, false);

        // Header vorbereiten, dann in die Audioausgabe geben. Scheitert einer der Schritte, wird alles wieder freigegeben.
        if (waveOutPrepareHeader(_hWaveOut, _hdrPtr, hsize) != 0)
        {
            try { waveOutClose(_hWaveOut); } catch { }
            Abraeumen();
            return;
        }
        if (waveOutWrite(_hWaveOut, _hdrPtr, hsize) != 0)
        {
            try
            {
                waveOutUnprepareHeader(_hWaveOut, _hdrPtr, hsize);
                waveOutClose(_hWaveOut);
            }
            catch { }
            Abraeumen();
            return;
        }
        _playing = true;
    }

    /// <summary>
    /// Liest Format und Daten aus der eingebetteten <c>Hupe.wav</c>; ohne Ressource
    /// oder bei Fehlern bleibt die Spur leer.
    /// </summary>
    private static void LoadWav(out byte[] data, out ushort ch, out uint rate, out ushort bits)
    {
        // Defaults of 2 channels, 44100 Hz and 16 bits stay in place if no fmt chunk is found.
        ch = 2;
        rate = 44100;
        bits = 16;
        data = Array.Empty<byte>();

        try
        {
            var asm = typeof(HornSound).Assembly;
            string? res = null;
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("Hupe.wav", StringComparison.OrdinalIgnoreCase)) { res = n; break; }
            if (res == null) return;

            using var s = asm.GetManifestResourceStream(res);
            if (s == null) return;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            var wav = ms.ToArray();

            // RIFF-Bloecke einzeln lesen - ihre Reihenfolge ist nicht fest.
            if (wav.Length < 12 ||
                Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" ||
                Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                return;

            int pos = 12;
            while (pos + 8 <= wav.Length)
            {
                string cid = Encoding.ASCII.GetString(wav, pos, 4);
                int cLen = BitConverter.ToInt32(wav, pos + 4);
                int dStart = pos + 8;
                // A negative or oversized length is clipped to the remaining bytes, so a truncated
                // file still yields what data is present.
                if (cLen < 0 || dStart + cLen > wav.Length) cLen = wav.Length - dStart;
                if (cid == "fmt " && cLen >= 16)
                {
                    ch = BitConverter.ToUInt16(wav, dStart + 2);
                    rate = BitConverter.ToUInt32(wav, dStart + 4);
                    bits = BitConverter.ToUInt16(wav, dStart + 14);
                }
                else if (cid == "data")
                {
                    data = new byte[cLen];
                    Array.Copy(wav, dStart, data, 0, cLen);
                }
                // RIFF pads odd-length chunks to an even size: a 7-byte chunk advances the
                // position by 8 + 7 + 1 = 16.
                pos = dStart + cLen + (cLen & 1);
            }
        }
        catch
        {
        }
    }
}
