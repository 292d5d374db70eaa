/*
 * Carries push-to-talk voice through a send callback and plays what other players send. A
 * background thread started by Start ticks every 20 ms in Schritt. Each tick drains the microphone
 * ring and sends blocks only while the talk key is held and OMSI is in front. It then takes one
 * block per speaker from that speaker's Funkpuffer, mixes and amplifies them, and queues the
 * result on the speaker ring. Angekommen runs on the caller's thread and fills the per-speaker
 * buffers; _lock guards that dictionary between the two threads. Dispose stops the thread before
 * it closes the two WinMM devices.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalbeRo;

/// <summary>
/// Der Sprechfunk ueber die UDP-Verbindung: solange die <see cref="Funktaste"/> gehalten wird und
/// OMSI vorn liegt, geht das Mikrofon ausgesteuert und mu-law-gepackt in 20-ms-Bloecken an
/// <c>senden</c>; was ankommt, laeuft je Sprecher durch einen <see cref="Funkpuffer"/>, wird
/// gemischt, auf die <see cref="Laut">Funklautstaerke</see> gebracht und gespielt (WinMM).
/// </summary>
public sealed class Funkstrecke : IDisposable
{
    /// <summary>
    /// Returns whether the packet went out; only true results raise Gesendet.
    /// </summary>
    private readonly Func<byte[], bool> _senden;
    private readonly Func<bool> _omsiVorn;
    private readonly Func<uint> _spielerId;
    private readonly Funkregler _regler = new();
    private readonly object _lock = new();
    /// <summary>
    /// Per sender: the buffer and the clock time of his last played block; the tuple is a value, so
    /// every change must be written back into the dictionary.
    /// </summary>
    private readonly Dictionary<uint, (Funkpuffer Puffer, long Zuletzt)> _sprecher = new();
    /// <summary>
    /// One clock for tick deadlines and speaker ages, all in milliseconds since construction.
    /// </summary>
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private Thread? _takt;
    /// <summary>
    /// volatile so the tick loop sees the stop request from Dispose without a lock.
    /// </summary>
    private volatile bool _ende;
    private Wellen? _mikro, _lautsprecher;
    /// <summary>
    /// Sequence number of outgoing packets, starting at 0 and raised only for packets actually
    /// built.
    /// </summary>
    private int _folge;
    /// <summary>
    /// Text of the last exception from a tick, shown by Diag until a later failure replaces it.
    /// </summary>
    private string _fehler = "";

    // ---- Einstellungen ----------------------------------------------------------------------

    private static int _laut = Math.Clamp(int.TryParse(Settings.Get("funk_laut", "300"), out var l) ? l : 300, 25, 800);

    /// <summary>Funklautstaerke in Prozent, 25 bis 800 (Vorgabe 300); gespeichert wird sie von
    /// den Optionen unter <c>funk_laut</c>.</summary>
    public static int Laut
    {
        get => _laut;
        // The setter clamps the same way; the value is static, so all instances play at the same
        // level.
        set => _laut = Math.Clamp(value, 25, 800);
    }

    /// <summary>Offener Funk (F7): die Umgebung ist zu hoeren. Gespeichert unter <c>funk_offen</c>.</summary>
    public static bool OffenAn { get; private set; } = OffenGelesen(Settings.Get("funk_offen", "1"));

    public static void OffenSetzen(bool an)
    {
        // Sets the shared flag and saves it at once; the Offen property of a running instance is
        // separate and is not touched here.
        OffenAn = an;
        Settings.Save(new() { ["funk_offen"] = an ? "1" : "0" });
    }

    /// <summary>Nur "0" schaltet ab; nichts oder Unbekanntes laesst den offenen Funk an.</summary>
    public static bool OffenGelesen(string text) => text.Trim() != "0";

    // ---- Zustand ----------------------------------------------------------------------------

    public Funkweg Weg { get; set; } = Funkweg.Nahfunk;
    /// <summary>Der Empfaenger bei <see cref="Funkweg.Direkt"/>.</summary>
    public uint Ziel { get; set; }
    /// <summary>Nahfunk anderer wird gespielt.</summary>
    public bool Offen { get; set; }
    /// <summary>Mikrofon stumm: es wird nichts gesendet.</summary>
    public bool Stumm { get; set; }
    /// <summary>
    /// Counts accepted packets, not played blocks.
    /// </summary>
    public long Empfangen { get; private set; }
    public long Gesendet { get; private set; }
    /// <summary>Die Sprechtaste ist gehalten, es wird gesendet.</summary>
    public bool Spricht { get; private set; }
    /// <summary>Bloecke, die bei gehaltener Taste wegen Stumm nicht gesendet wurden.</summary>
    public int Verschwiegen { get; private set; }

    /// <summary>
    /// The send, foreground and player-id callbacks run on the tick thread; the player id is also
    /// read in Angekommen on the caller's thread.
    /// </summary>
    public Funkstrecke(Func<byte[], bool> senden, Func<bool> omsiVorn, Func<uint> spielerId)
    {
        _senden = senden;
        _omsiVorn = omsiVorn;
        _spielerId = spielerId;
    }

    public void Start()
    {
        // A second call does nothing, so each instance opens its devices once.
        if (_takt != null) return;
        // Devices are opened here, not in the constructor; if they fail to open they stay closed,
        // and the loop still runs without sound.
        _mikro = new Wellen(true);
        _lautsprecher = new Wellen(false);
        // A background thread, so it does not keep the process alive.
        _takt = new Thread(Laufen) { IsBackground = true, Name = "Funkstrecke" };
        _takt.Start();
    }

    public string Diag()
        => $"Funk[{Weg}{(Weg == Funkweg.Direkt ? " an " + Ziel : "")}{(Offen ? ", offen" : "")}{(Stumm ? ", stumm" : "")}" +
           $", gesendet {Gesendet}, empfangen {Empfangen}, verschwiegen {Verschwiegen}, Laut {Laut} %" +
           $", Mikro {_mikro?.Zustand ?? "-"}, Lautsprecher {_lautsprecher?.Zustand ?? "-"}{(_fehler.Length > 0 ? ", " + _fehler : "")}]";

    /// <summary>Wer in der letzten halben Sekunde zu hoeren war.</summary>
    public List<uint> Sprecher()
    {
        long jetzt = _uhr.ElapsedMilliseconds;
        // Age is measured from Zuletzt, which moves only when a block is played or a new sender
        // appears, so a speaker counts for 500 ms after that.
        lock (_lock) return _sprecher.Where(s => jetzt - s.Value.Zuletzt < 500).Select(s => s.Key).ToList();
    }

    /// <summary>Ein Paket vom Server: das eigene Echo, fremder Direktfunk und Nahfunk bei
    /// geschlossenem Funk fallen weg.</summary>
    public void Angekommen(Funkpaket p)
    {
        uint ich = _spielerId();
        // Filters run in order: own echo, then direct calls meant for someone else, then local
        // radio while it is closed; dropped packets are not counted as received.
        if (p.Absender == ich) return;
        if (p.Weg == Funkweg.Direkt && p.Ziel != ich) return;
        if (p.Weg == Funkweg.Nahfunk && !Offen) return;
        lock (_lock)
        {
            // A new sender starts with Zuletzt set to now, so the five-second cleanup does not
            // drop him before his first block plays.
            var s = _sprecher.TryGetValue(p.Absender, out var da) ? da : (Puffer: new Funkpuffer(), Zuletzt: _uhr.ElapsedMilliseconds);
            s.Puffer.Rein(p.Folge, p.Daten);
            // Writing back is needed for new senders; for known ones it stores the same buffer and
            // time again.
            _sprecher[p.Absender] = s;
            Empfangen++;
        }
    }

    private void Laufen()
    {
        // Deadlines move by exactly 20 ms from the start instead of sleeping 20 ms after each
        // step, so work time adds no drift; if a step takes 25 ms, the next wait is negative and
        // the loop runs at once to catch up.
        long faellig = _uhr.ElapsedMilliseconds;
        while (!_ende)
        {
            faellig += 20;
            int warten = (int)(faellig - _uhr.ElapsedMilliseconds);
            if (warten > 0) Thread.Sleep(warten);
            // An exception ends only this tick; its text is kept for Diag and the loop goes on.
            try { Schritt(); }
            catch (Exception ex) { _fehler = ex.GetType().Name + ": " + ex.Message; }
        }
    }

    /// <summary>Ein Takt von 20 ms: das Mikrofon leeren und senden, je Sprecher einen Block
    /// holen und das Gemisch spielen.</summary>
    private void Schritt()
    {
        // Read once per tick, so every block drained below is treated the same way.
        bool taste = Funktaste.Gedrueckt(Funktaste.Vk) && _omsiVorn();
        Spricht = taste && !Stumm;
        short[]? roh;
        // The ring is emptied even when nothing is sent, so old recordings are thrown away instead
        // of going out late when the key is pressed; each Holen also hands the buffer back to the
        // device.
        while ((roh = _mikro?.Holen()) != null)
        {
            if (!taste) continue;
            // Muted blocks while the key is held are counted, not sent, and use no sequence
            // number.
            if (Stumm) { Verschwiegen++; continue; }
            var pcm = Funkregler.An ? _regler.Regeln(roh) : roh;
            // Ziel goes into the packet only for direct calls; otherwise it is 0.
            var paket = new Funkpaket(_spielerId(), Weg, _folge++, Weg == Funkweg.Direkt ? Ziel : 0u,
                                      Funkstimme.Ein(pcm, 0, pcm.Length));
            if (_senden(paket.Bytes())) Gesendet++;
        }

        var stimmen = new List<short[]>();
        long jetzt = _uhr.ElapsedMilliseconds;
        lock (_lock)
        {
            // Keys are copied first, because entries are replaced or removed during the loop.
            foreach (var id in _sprecher.Keys.ToList())
            {
                var s = _sprecher[id];
                var block = s.Puffer.Raus();
                // A speaker's time moves only when he yields a block; after more than 5000 ms with
                // an empty buffer he is dropped along with his buffer, and a later packet starts a
                // fresh one.
                if (block != null) { stimmen.Add(Funkstimme.Aus(block, 0, block.Length)); _sprecher[id] = (s.Puffer, jetzt); }
                else if (jetzt - s.Zuletzt > 5000) _sprecher.Remove(id);
            }
        }
        if (stimmen.Count > 0)
            _lautsprecher?.Spielen(Funkstimme.Lauter(Funkstimme.Mischen(stimmen.ToArray(), Funkstimme.Block), Laut, out _));
    }

    public void Dispose()
    {
        // Order matters: stop the loop, wait up to 500 ms for it, then close the devices the loop
        // uses.
        _ende = true;
        _takt?.Join(500);
        _mikro?.Dispose();
        _lautsprecher?.Dispose();
    }

    /// <summary>
    /// Ein WinMM-Geraet, 8000 Hz 16 Bit mono, mit einem Ring aus Bloecken zu 160 Werten, die
    /// abgefragt statt zurueckgerufen werden. Ohne winmm (Mono unter Linux) bleibt es zu.
    /// </summary>
    private sealed class Wellen : IDisposable
    {
        /// <summary>
        /// Eight buffers of Block 16-bit samples each; Bytes is their data size in bytes.
        /// </summary>
        private const int Anzahl = 8, Bytes = Funkstimme.Block * 2;
        private const int WHDR_DONE = 1;
        /// <summary>
        /// Header size and the offset of dwFlags, used to read and write the flags directly in
        /// unmanaged memory, where the driver updates them.
        /// </summary>
        private static readonly int Groesse = Marshal.SizeOf<WAVEHDR>();
        private static readonly int FlagsBei = (int)Marshal.OffsetOf<WAVEHDR>(nameof(WAVEHDR.dwFlags));
        private readonly bool _aufnahme;
        /// <summary>
        /// Each slot is one allocation: the WAVEHDR followed directly by its sample data.
        /// </summary>
        private readonly nint[] _kopf = new nint[Anzahl];
        /// <summary>
        /// Marks playback slots that have been written at least once; before that their done flag
        /// is clear, and without this mark they would look busy forever.
        /// </summary>
        private readonly bool[] _unterwegs = new bool[Anzahl];
        private nint _h;
        /// <summary>
        /// Next slot in ring order; an instance is only ever used for recording or only for
        /// playback, so one index is enough.
        /// </summary>
        private int _reihum;
        /// <summary>
        /// Shown by Diag: "zu", "offen", "Fehler" with the error code, or "ohne winmm".
        /// </summary>
        public string Zustand = "zu";

        public Wellen(bool aufnahme)
        {
            _aufnahme = aufnahme;
            var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = Funkstimme.Rate, nAvgBytesPerSec = Funkstimme.Rate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
            try
            {
                // No callback and no flags: completion is found by polling the done flag.
                int r = aufnahme ? waveInOpen(out _h, uint.MaxValue, ref fmt, 0, 0, 0) : waveOutOpen(out _h, uint.MaxValue, ref fmt, 0, 0, 0);
                // On an open error the handle stays 0, which turns every other method into a
                // no-op.
                if (r != 0) { _h = 0; Zustand = "Fehler " + r; return; }
                for (int i = 0; i < Anzahl; i++)
                {
                    _kopf[i] = Marshal.AllocHGlobal(Groesse + Bytes);
                    // lpData points just past the header, inside the same allocation.
                    Marshal.StructureToPtr(new WAVEHDR { lpData = _kopf[i] + Groesse, dwBufferLength = Bytes }, _kopf[i], false);
                    // Recording buffers are queued at once so capture can start; playback buffers
                    // are only prepared here and are queued when Spielen fills them.
                    if (aufnahme) { waveInPrepareHeader(_h, _kopf[i], (uint)Groesse); waveInAddBuffer(_h, _kopf[i], (uint)Groesse); }
                    else waveOutPrepareHeader(_h, _kopf[i], (uint)Groesse);
                }
                if (aufnahme) waveInStart(_h);
                Zustand = "offen";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { _h = 0; Zustand = "ohne winmm"; }
        }

        /// <summary>
        /// The driver sets the done flag once a buffer has been recorded or played.
        /// </summary>
        private bool Fertig(int i) => (Marshal.ReadInt32(_kopf[i], FlagsBei) & WHDR_DONE) != 0;

        /// <summary>
        /// Clears only the done flag, so the slot is not read again before the device has finished
        /// with it once more.
        /// </summary>
        private void Freigeben(int i) => Marshal.WriteInt32(_kopf[i], FlagsBei, Marshal.ReadInt32(_kopf[i], FlagsBei) & ~WHDR_DONE);

        /// <summary>Der naechste aufgenommene Block, oder null.</summary>
        public short[]? Holen()
        {
            // Buffers come back in queue order, so checking only the current slot is enough; a
            // closed device yields null, which ends the drain loop in Schritt.
            if (_h == 0 || !Fertig(_reihum)) return null;
            var kopf = Marshal.PtrToStructure<WAVEHDR>(_kopf[_reihum]);
            // The length comes from dwBytesRecorded, so a partly filled buffer gives a shorter
            // array.
            var pcm = new short[kopf.dwBytesRecorded / 2];
            Marshal.Copy(kopf.lpData, pcm, 0, pcm.Length);
            Freigeben(_reihum);
            // The buffer goes back to the device at once to keep the recording ring full.
            waveInAddBuffer(_h, _kopf[_reihum], (uint)Groesse);
            _reihum = (_reihum + 1) % Anzahl;
            return pcm;
        }

        /// <summary>Spielt einen Block; ist der Ring voll, faellt er weg.</summary>
        public void Spielen(short[] pcm)
        {
            // The current slot is free if it was never used or is done; otherwise the block is
            // dropped instead of waiting.
            if (_h == 0 || (_unterwegs[_reihum] && !Fertig(_reihum))) return;
            // Longer input is cut to one block.
            int n = Math.Min(pcm.Length, Funkstimme.Block);
            Marshal.Copy(pcm, 0, _kopf[_reihum] + Groesse, n);
            // dwBufferLength is rewritten every time, so a short block plays only its own samples.
            Marshal.WriteInt32(_kopf[_reihum], (int)Marshal.OffsetOf<WAVEHDR>(nameof(WAVEHDR.dwBufferLength)), n * 2);
            Freigeben(_reihum);
            waveOutWrite(_h, _kopf[_reihum], (uint)Groesse);
            _unterwegs[_reihum] = true;
            _reihum = (_reihum + 1) % Anzahl;
        }

        public void Dispose()
        {
            if (_h == 0) return;
            // Reset comes first and returns every queued buffer, so unpreparing and freeing do not
            // touch memory the device still holds.
            if (_aufnahme) waveInReset(_h); else waveOutReset(_h);
            foreach (var kopf in _kopf)
            {
                if (_aufnahme) waveInUnprepareHeader(_h, kopf, (uint)Groesse); else waveOutUnprepareHeader(_h, kopf, (uint)Groesse);
                Marshal.FreeHGlobal(kopf);
            }
            if (_aufnahme) waveInClose(_h); else waveOutClose(_h);
            _h = 0;
            Zustand = "zu";
        }

        /// <summary>
        /// Sequential layout mirrors the WinMM structure field by field; the field order must stay
        /// as it is.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        /// <summary>
        /// The dwFlags and dwBufferLength offsets are taken from this layout, so field order and
        /// sizes must match the native header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public nint lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public nint dwUser;
            public uint dwFlags, dwLoops;
            public nint lpNext, reserved;
        }

        [DllImport("winmm.dll")] private static extern int waveInOpen(out nint h, uint dev, ref WAVEFORMATEX fmt, nint cb, nint inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInStart(nint h);
        [DllImport("winmm.dll")] private static extern int waveInReset(nint h);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveInClose(nint h);
        [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint h, uint dev, ref WAVEFORMATEX fmt, nint cb, nint inst, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(nint h);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint h, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutClose(nint h);
    }
}
