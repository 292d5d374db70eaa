/*
 * Runs a session between OMSI and a server in one of several modes: OMSI with a server, OMSI
 * alone, openOMSI with or without a server, or dispatcher radio only. Each start method stops the
 * previous session, opens a Log, attaches the data source, optionally opens the ServerLink and
 * radio, and starts background loops; Stop tears everything down in a fixed order. In OMSI mode,
 * SendLoop reads the own bus through Bridge and sends it, ApplyLoop hands fresh remote states to
 * Bridge, and VerkehrLoop exchanges traffic-light state with the elected host. Memory, freeze,
 * contact and crash watchers write to the log, while the public fields and properties expose the
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalbeRo
{
    public sealed class Engine : IDisposable
    {
        /// <summary>
        /// True while timeBeginPeriod(1) is in effect, so Stop calls timeEndPeriod once to undo it.
        /// </summary>
        private bool _timerRaised;

        /// <summary>
        /// Windows power-throttling settings: the ProcessPowerThrottling information class with the
        /// ignore-timer-resolution control bit and a zero state mask. Together they ask Windows to
        /// keep honouring the requested timer resolution while the process is in the background.
        /// </summary>
        private const int ProcessPowerThrottling = 4;
        private const uint POWER_THROTTLING_VERSION = 1;
        private const uint IGNORE_TIMER_RESOLUTION = 0x4;

        /// <summary>
        /// Process-wide flag; the opt-out is attempted at most once per process, and a failed
        /// attempt is not retried.
        /// </summary>
        private static bool _throttleOptOutDone = false;

        private Bridge _bridge;
        private ServerLink _link;
        private CancellationTokenSource _cancel;
        private Task _sendLoop;
        private Task _applyLoop;
        /// <summary>
        /// Volatile because the loops, Stop and the start methods write these flags from different
        /// tasks.
        /// </summary>
        public volatile bool Running;
        public volatile bool OmsiAttached;
        public uint PlayerId;
        private Funkstrecke _funk;
        private uint _keyHash;
        /// <summary>
        /// Last own state, or null while no bus could be read; written by SendLoop or OpenOmsiLoop
        /// each pass.
        /// </summary>
        public BusState? Local;
        public BusState? FirstRemote;
        public double ReadMs;
        public double MinReadMs;
        public long Sent;
        public long Received;
        public long SendErrors;
        public long LocalOk;
        public long LocalFail;
        public int PlayerCount;
        public int AvatarsReady;
        private Log _log;
        private long _logSent;
        private long _logReceived;
        private long _applyCount;
        private long _applyCountLog;
        private double _applyMaxGap;
        private bool _omsiGoneReported;
        private Process _omsiProc;
        private long _omsiMb;
        private long _omsiMaxMb;
        private long _omsiVmMb;
        private long _omsiVmMaxMb;
        /// <summary>
        /// Thresholds in MB for the largest free address-space block: below 128 counts as tight and
        /// below 16 as critical in SpeicherStufe.
        /// </summary>
        public const long FreiEngMb = 128;
        public const long FreiKritischMb = 16;
        public const long AdressraumWarnungMb = 1800;
        /// <summary>
        /// Hysteresis for TaktPruefen: a good send rate turns bad below 35 packets/s and turns good
        /// again only at 42 or more, so a rate near a single threshold does not toggle the log
        /// message.
        /// </summary>
        private const double TaktSchlechtProSek = 35;
        private const double TaktGutProSek = 42;
        private int _speicherStufe;
        public uint HostId;
        public volatile bool Einzel;
        public volatile bool NurFunk;
        public int AmpelnGesendet;
        public int KiAutosGesendet;
        public int AmpelnEmpfangen;
        public int KiAutosEmpfangen;
        public int AmpelnVonMitspieler;
        private Task _verkehrLoop;
        /// <summary>
        /// Timing for interpolating host-supplied KI cars. Display runs 60 ms behind the newest
        /// sample and extrapolates at most 600 ms past it; a car with no sample for 900 ms is
        /// hidden, and one with none for 12 s is removed.
        /// </summary>
        private const int KiPufferMs = 60;
        private const int KiVorausMs = 600;
        private const int KiFrischMs = 900;
        private const int KiWegMs = 12000;
        private long _letzteKiLieferung;
        /// <summary>
        /// Time budget per VerkehrLoop pass, in milliseconds, for applying received traffic-light
        /// packets; packets beyond it are counted in AmpelnLiegengeblieben.
        /// </summary>
        private const long AmpelBudgetMs = 8;
        public int AmpelnLiegengeblieben;
        /// <summary>
        /// KI traffic exchange is fixed off by this constant: VerkehrLoop only drains KI packets,
        /// and EigenerVerkehrWeg always answers false.
        /// </summary>
        public const bool KiVerkehrAn = false;
        private bool _uhrAusGemeldet;
        public float EchtAbstand;
        public int EchtGestellt;
        public float UhrAbstand;
        public int UhrGestellt;
        /// <summary>
        /// KI cars get PlayerIds of KiIdBasis | Nr, so their ids lie at or above 0xF0000000.
        /// </summary>
        private const uint KiIdBasis = 0xF0000000;
        private long _selbstMaxMb;
        private bool _frostGemeldet;
        private Task _frostFrage;
        private bool _allVarsLogged;
        private volatile bool _startetGerade;
        public volatile bool OpenOmsi;
        private OpenOmsiQuelle _oo;
        private volatile OpenOmsiStand _ooStand;
        private OpenOmsiLanBruecke _ooLan;
        private volatile bool _ooLanNeu;
        private long _kasseGenommenCent;
        private int _kasseGenommenScheine;
        private long _fahrwegVersuchMs;
        private long _abfahrtVersuchMs;
        private Bridge.FahrtSpurDaten _fahrwegSpur;
        internal const string RechteKopf = "Keine Verbindung zu OMSI: Zugriff verweigert.";
        /// <summary>
        /// A remote horn that has sounded for more than 10 s is no longer played.
        /// </summary>
        private const double HupeMaxSek = 10;
        /// <summary>
        /// Current host's position in metres, refreshed by HostBestimmen and read by VerkehrLoop;
        /// null while unknown.
        /// </summary>
        private (double, double)? _hostOrt;

        public volatile string Problem = "";
        /// <summary>
        /// Render delay forwarded to ServerLink.BaseDelayMs; ApplyDelayMs is the pause between
        /// ApplyLoop passes.
        /// </summary>
        private int _renderDelayMs = 60;
        public int ApplyDelayMs = 33;
        public volatile string LocalName = "Fahrer";
        public volatile string SpawnState = "–";
        public volatile string BautGerade = "";
        public volatile string AvatarReadback = "–";
        public volatile string ServerAddress = "";
        public string DatumWarnung = "";
        private string _raumZuletzt = "";
        private DateTime _lastLog = DateTime.UtcNow;
        private readonly Stopwatch _applyGap = Stopwatch.StartNew();
        private string _lastProblemLogged = "";
        private string _lastMatrixProbe = "";
        /// <summary>
        /// -1 means not measured yet, both for the current value and for the session minimum of the
        /// largest free block.
        /// </summary>
        private long _omsiFreiMb = -1;
        private long _omsiFreiMinMb = -1;
        private readonly Stopwatch _raumUhr = new Stopwatch();
        private bool _kontaktDa = true;
        private DateTime _kontaktSeit = DateTime.UtcNow;
        private readonly HashSet<string> _datumGemeldet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _taktGut = true;
        private DateTime _taktSeit = DateTime.MinValue;
        private string _busGemeldet = "";
        private DateTime _speicherZuletzt = DateTime.MinValue;
        private readonly Stopwatch _karteUhr = new Stopwatch();
        private string _karteName = "";
        public string HostName = "";
        /// <summary>
        /// int.MinValue marks the host's time zone as unknown.
        /// </summary>
        public int HostTzMin = int.MinValue;
        public string VerkehrProblem = "";
        /// <summary>
        /// Last two samples per KI car; all access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<uint, KiSpur> _kiStand = new Dictionary<uint, KiSpur>();
        /// <summary>
        /// Clock offset for KI samples. NaN means unknown, and KiAutosEinmischen then derives
        /// display time from each car's own send stamp.
        /// </summary>
        private double _kiVersatz = double.NaN;
        private List<(double, double)> _mittelpunkte = new List<(double, double)>();
        private List<(double, double)> _fremdorte = new List<(double, double)>();
        private readonly Stopwatch _echtUhr = new Stopwatch();
        private readonly Stopwatch _uhrUhr = new Stopwatch();
        private string _endeGrund = "";
        private volatile bool _omsiReagiert = true;
        private DateTime _omsiStummSeit = DateTime.MinValue;
        private readonly Leistungsmessung _leistung = new Leistungsmessung();
        private long _funkZaehlerZuletzt = -1;
        private DateTime _leistungZuletzt = DateTime.MinValue;
        private readonly HornSound _hornAudio = new HornSound();
        private OpenOmsiKasse _ooKasse = new OpenOmsiKasse();
        private readonly TempoMesser _ooTempo = new TempoMesser();
        private DateTime _ooNeustartBis = DateTime.MinValue;
        private DateTime _ooNeustartAb = DateTime.MinValue;
        private readonly object _kasseGesamtSchloss = new object();
        private string _letzteKarte = "";
        private string _letzterBus = "";
        private DateTime _einzelSekunde = DateTime.MinValue;
        private DateTime _einzelZeile = DateTime.MinValue;
        private DateTime _verbundenSeit = DateTime.MinValue;
        private DateTime _letzterBeitrittston = DateTime.MinValue;
        /// <summary>
        /// Stop ids and departure seconds of the current trip. Both fields are volatile and
        /// replaced as whole objects, never changed in place.
        /// </summary>
        private volatile uint[] _fahrwegHalte = Array.Empty<uint>();
        private int _fahrwegTrip = int.MinValue;
        /// <summary>
        /// Maps stop id to that stop's departure times in seconds of the day; an empty map means
        /// nothing is known.
        /// </summary>
        private volatile Dictionary<uint, int[]> _fahrwegAbfahrten = new Dictionary<uint, int[]>();
        private string _abfahrtSchluessel = "";
        private string _abfahrtVersuch = "";
        /// <summary>
        /// When each remote player started honking, keyed by PlayerId; an entry disappears once the
        /// player stops.
        /// </summary>
        private readonly Dictionary<uint, DateTime> _huptSeit = new Dictionary<uint, DateTime>();
        /// <summary>
        /// Last time the host reported each light, keyed by tile and group; it lets the host's
        /// state win over other players' reports for 2 s.
        /// </summary>
        private readonly Dictionary<(short, short, ushort), long> _ampelVomHost = new Dictionary<(short, short, ushort), long>();

        /// <summary>
        /// winmm calls that raise the system timer resolution to 1 ms for the session and restore
        /// it in Stop.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint ms);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint ms);

        [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessInformation(IntPtr h, int infoClass, ref PROCESS_POWER_THROTTLING_STATE s, int size);

        /// <summary>
        /// GetGuiResources with kind 0 and 1 returns the GDI and USER object counts shown by
        /// SelbstSpeicher.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetGuiResources(IntPtr prozess, uint art);

        /// <summary>
        /// Matches the layout of the Windows PROCESS_POWER_THROTTLING_STATE structure passed to
        /// SetProcessInformation.
        /// </summary>
        private struct PROCESS_POWER_THROTTLING_STATE
        {
            public uint Version;       // muss POWER_THROTTLING_VERSION sein
            public uint ControlMask;   // dieses Bit bestimmen wir
            public uint StateMask;     // 0 = nicht anwenden, 1 = anwenden
        }

        private static void KeepTimerResolutionInBackground()
        {
            // The flag is set before the call, so even a failing call is never repeated; errors
            // are swallowed.
            if (_throttleOptOutDone) return;
            _throttleOptOutDone = true;
            try
            {
                PROCESS_POWER_THROTTLING_STATE st = new PROCESS_POWER_THROTTLING_STATE
                {
                    Version     = POWER_THROTTLING_VERSION,
                    ControlMask = IGNORE_TIMER_RESOLUTION,
                    StateMask   = 0
                };
                // Marshal.SizeOf gives the unmanaged size of the three-uint structure, as
                // SetProcessInformation expects.
                SetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref st, Marshal.SizeOf(st));
            }
            catch { }
        }

        public string FunkDiag => _funk?.Diag() ?? "Funk[aus]";

        public bool FunkSpricht => _funk?.Spricht ?? false;

        public void FunkWeg(Funkweg weg, uint ziel = 0)
        {
            // Without an active radio link, route and target are silently ignored rather than
            // stored for later.
            if (_funk == null) return;
            _funk.Weg = weg;
            _funk.Ziel = ziel;
        }

        public int FunkWeggeworfen => _funk?.Verschwiegen ?? 0;

        public void FunkSchalter(bool offen, bool stumm)
        {
            if (_funk == null) return;
            _funk.Offen = offen;
            _funk.Stumm = stumm;
        }

        public uint KennungVon(string name)
        {
            // 0 means unknown when no server link exists.
            if (_link != null) return _link.KennungVon(name);
            return 0;
        }

        public int RenderDelayMs
        {
            get => _renderDelayMs;
            set
            {
                _renderDelayMs = value;
                // The new delay is pushed to a running link at once; a link created later takes it
                // from _renderDelayMs when the session starts.
                if (_link != null) _link.BaseDelayMs = value;
            }
        }

        public void SitzSetzen(float meter, string woher)
        {
            // Exceptions, including a missing bridge, are swallowed.
            try { _bridge.SitzSetzen(meter, woher); }
            catch { }
        }

        public Bridge.NaechsteFahrt NaechsteFahrt(int beendeteFahrt = -1)
        {
            try
            {
                // The bridge is copied to a local first, so the null check and the call use the
                // same instance even if the field is reassigned meanwhile.
                Bridge bridge = _bridge;
                if (bridge == null) return default;
                return bridge.NaechsteFahrtImUmlauf(beendeteFahrt);
            }
            catch
            {
                return default;
            }
        }

        public bool AufNaechsteFahrtSchalten(int beendeteFahrt = -1)
        {
            try { return _bridge?.AufNaechsteFahrtSchalten(beendeteFahrt) ?? false; }
            catch { return false; }
        }

        public int AktuelleFahrt
        {
            get
            {
                try { return _bridge?.AktuelleFahrt ?? -1; }
                catch { return -1; }
            }
        }

        public Bridge.Kopfangaben Kopf { get; private set; }

        public Bridge.Tafel[] Tafeln => _bridge?.Tafeln ?? Array.Empty<Bridge.Tafel>();

        public string SchildDiag => _bridge?.SchildDiag ?? "";

        private void RaumPruefen()
        {
            string raum = Raumcode.Aktuell ?? "";
            // Logs only when the room code changed since the last check; an empty code means the
            // public room.
            if (raum == _raumZuletzt) return;
            string vorher = _raumZuletzt;
            _raumZuletzt = raum;
            _log?.Line(raum.Length > 0
                ? "Raum gewechselt: PRIVAT, Code " + raum + " - ab jetzt siehst du NUR Leute mit demselben Code, und die oeffentliche Runde sieht dich nicht."
                : "Raum gewechselt: oeffentlich (kein Code, vorher " + vorher + ") - ab jetzt siehst du alle auf derselben Karte.");
        }

        internal static string BeendigungsGrund(int code)
        {
            // The exit code is reinterpreted as unsigned, so Windows status values such as
            // 0xC0000005 compare correctly; known codes get a specific text.
            uint wert = (uint)code;
            string hex = "0x" + wert.ToString("X8");
            switch (wert)
            {
                case 0: return "0 - regulaer beendet (zugemacht)";
                case 0xC0000005: return hex + " - Zugriffsverletzung (Absturz)";
                case 0xC0000017: return hex + " - KEIN SPEICHER MEHR. Windows hat OMSI abgebrochen, weil keine Anforderung mehr bedient werden konnte; deshalb kam weder eine Meldung noch ein Eintrag im Windows-Protokoll";
                case 0xC00000FD: return hex + " - Stapelueberlauf";
                case 0xC0000409: return hex + " - Sicherheitspruefung von Windows (ueberschriebener Stapel)";
                case 0x40010004: return hex + " - abgeschossen (Taskmanager oder anderes Programm)";
                case 0xC000013A: return hex + " - mit Strg+C oder beim Abmelden beendet";
            }
            // Any other value above 0xC0000000 is reported as a Windows exception crash;
            // everything else is reported as a plain exit code with its hex form.
            if (wert > 0xC0000000) return hex + " - Windows-Ausnahme, OMSI ist abgestuerzt";
            return hex + " - beendet mit diesem Code";
        }

        private void OmsiVerschwunden()
        {
            // Runs only once per session; SitzungswerteZuruecksetzen clears _omsiGoneReported in
            // Stop.
            if (_omsiGoneReported) return;
            _omsiGoneReported = true;
            _endeGrund = "";
            try
            {
                Process proc = _omsiProc;
                // The exit code can be read only after the process has exited; otherwise
                // _endeGrund stays empty.
                if (proc != null && proc.HasExited) _endeGrund = BeendigungsGrund(_omsiProc.ExitCode);
            }
            catch { }
            if (_endeGrund.Length > 0) _log?.Line("OMSI hat aufgehoert mit Code " + _endeGrund + ".");
            _log?.Line($"OMSI-Prozess ist beendet - Speicher zuletzt {_omsiMb} MB, " +
                       $"Spitze {_omsiMaxMb} MB, Adressraum zuletzt {_omsiVmMb} von {Adressraum.GrenzeMb} MB (Spitze {_omsiVmMaxMb}, kleinstes freies Stueck {_omsiFreiMinMb} MB).");
            string bericht = "";
            // The report is written first, so its path can go to the delayed event-log lookup,
            // which appends the Windows entry to the same file.
            try { bericht = AbsturzberichtSchreiben(); }
            catch { }
            _log?.Line("Hole den Windows-Absturzeintrag - er steht gleich im Kurzbericht.");
            Task.Run(async () =>
            {
                // The lookup waits 9 s in the background, so a Windows entry written shortly after
                // the exit can still be found; errors are swallowed.
                await Task.Delay(9000);
                try { LogOmsiCrashEvent(bericht); }
                catch { }
            });
        }

        public long OmsiAdressraumMb => _omsiVmMb;

        public long OmsiAdressraumSpitzeMb => _omsiVmMaxMb;

        public long OmsiFreiMb => _omsiFreiMb;

        public long OmsiFreiKleinstesMb => _omsiFreiMinMb;

        private string DatumPruefen(int meins, IEnumerable<BusState> andere)
        {
            return DatumRegel(meins, andere, _datumGemeldet);
        }

        internal static string DatumRegel(int meins, IEnumerable<BusState> andere, HashSet<string> gemeldet)
        {
            // Without an own date (0 or less) nothing is compared. Each remote player with a
            // different positive date is reported once per name and date, because the key
            // "name:date" goes into gemeldet. Only the first new mismatch of a call is returned;
            // others surface on later calls.
            if (meins <= 0) return null;
            foreach (BusState anderer in andere)
            {
                if (anderer.Datum <= 0 || anderer.Datum == meins) continue;
                string name = string.IsNullOrWhiteSpace(anderer.Name) ? Loc.T("Ein Mitspieler") : anderer.Name;
                if (gemeldet.Add(name + ":" + anderer.Datum.ToString()))
                {
                    return string.Format(Loc.T("{0} fährt denselben Ort an einem anderen Datum ({1} statt {2}). Auf einer Karte mit Chrono seht ihr euch dadurch neben der Straße - stellt in OMSI dasselbe Datum ein."),
                        name, DatumText(anderer.Datum), DatumText(meins));
                }
            }
            return null;
        }

        internal static string DatumText(int jjjjmmtt)
        {
            // The packed value is split by division (day = value % 100, month = value / 100 % 100,
            // year = value / 10000) and printed as dd.mm.yyyy.
            if (jjjjmmtt > 0) return $"{jjjjmmtt % 100:00}.{jjjjmmtt / 100 % 100:00}.{jjjjmmtt / 10000}";
            return "?";
        }

        private void Umgebung()
        {
            try
            {
                foreach (string zeile in Diagnostics.Umgebung()) _log?.Line(zeile);
            }
            catch { }
        }

        private string VerbundenSatz()
        {
            // Only a false result from OmsiLesbar gives the warning; anything else counts as
            // connected.
            if (Diagnostics.OmsiLesbar() == false)
                return "OMSI gefunden, aber NICHT LESBAR - unterschiedliche Rechte. Bis das behoben ist, sieht dich niemand und du siehst niemanden.";
            return "OMSI verbunden.";
        }

        private void TaktPruefen(double sendeProSek, double applyProSek)
        {
            // Without an own bus the check is disarmed and the state resets to good. The first
            // call with a bus starts a 30 s grace period before any rating.
            if (!Local.HasValue)
            {
                _taktSeit = DateTime.MinValue;
                _taktGut = true;
                return;
            }
            if (_taktSeit == DateTime.MinValue)
            {
                _taktSeit = DateTime.UtcNow;
                return;
            }
            if ((DateTime.UtcNow - _taktSeit).TotalSeconds < 30) return;
            // While the rate is good, fewer than 35 packets/s turn it bad; while it is bad, 42 or
            // more turn it good. A rate of 38/s keeps whichever state is current.
            bool gut = sendeProSek >= (_taktGut ? TaktSchlechtProSek : TaktGutProSek);
            if (gut == _taktGut) return;
            _taktGut = gut;
            _log?.Line(gut
                ? $"Takt: wieder fluessig ({sendeProSek:F0} Pakete/s, {applyProSek:F0} Durchgaenge/s)."
                : $"Takt: dieser Rechner kommt nicht hinterher - nur {sendeProSek:F0} Pakete/s und {applyProSek:F0} Durchgaenge/s (gut waeren rund 48 und 60). Die Mitspieler sehen " +
                  "dich dadurch ruckeln. Hilft: Sichtweite und Verkehrsdichte senken, \"Bei Leistungsproblemen KI-Busse nutzen\" einschalten, OMSI neu starten.");
        }

        private void KontaktPruefen(bool empfangen, bool gesendet)
        {
            // Logs only on a change between receiving and not receiving; dauer is how long the
            // previous state lasted.
            if (empfangen == _kontaktDa) return;
            TimeSpan dauer = DateTime.UtcNow - _kontaktSeit;
            _kontaktDa = empfangen;
            _kontaktSeit = DateTime.UtcNow;
            if (empfangen)
            {
                _log?.Line($"Kontakt: wieder Pakete vom Server (Stille dauerte {dauer.TotalSeconds:F0} s).");
                return;
            }
            _log?.Line("Kontakt: seit diesem Durchgang KEINE Pakete mehr vom Server - Mitspieler verschwinden dadurch. Eigenes Senden laeuft " +
                       (gesendet ? "weiter" : "AUCH NICHT MEHR") + $"; davor {dauer.TotalSeconds:F0} s lang Empfang.");
        }

        private void SpeicherMelden()
        {
            // stufe runs from 0 to 3 via SpeicherStufe; erneut repeats the critical warning once a
            // minute at most.
            int stufe = SpeicherStufe(_omsiVmMb, _omsiFreiMb);
            bool erneut = stufe >= 3 && (DateTime.UtcNow - _speicherZuletzt).TotalSeconds >= 60;
            // A drop from level 2 or 3 to a lower level logs the relief once and records the new
            // level.
            if (stufe < _speicherStufe && _speicherStufe >= 2)
            {
                _speicherStufe = stufe;
                _log?.Line($"Speicher: wieder Luft - OMSI hat {_omsiVmMb} von {Adressraum.GrenzeMb} MB " +
                           $"belegt, groesstes freies Stueck {_omsiFreiMb} MB" +
                           (stufe >= 1 ? " (immer noch knapp)." : ". Mitspieler entstehen wieder."));
                return;
            }
            // Otherwise only a rise, or a due repeat at level 3, is logged; an equal or lower
            // level stays silent.
            if (stufe <= _speicherStufe && !erneut) return;
            _speicherStufe = stufe;
            _speicherZuletzt = DateTime.UtcNow;
            // The peak suffix is left out when the current values are already the session
            // extremes.
            string spitze = _omsiVmMaxMb <= _omsiVmMb && (_omsiFreiMinMb < 0 || _omsiFreiMinMb >= _omsiFreiMb)
                ? ""
                : $" (in dieser Sitzung schon {_omsiVmMaxMb} MB belegt und {_omsiFreiMinMb} MB am Stueck)";
            if (stufe >= 3)
            {
                _log?.Line($"Speicher: OMSI hat {_omsiVmMb} von {Adressraum.GrenzeMb} MB " +
                           $"Adressraum belegt, groesstes freies Stueck nur noch {_omsiFreiMb} MB" + spitze +
                           " - OMSI kann JEDERZEIT ABSTUERZEN. Fahrt zu Ende bringen und OMSI neu starten.");
                return;
            }
            _log?.Line(stufe == 2
                ? $"Speicher: OMSI hat {_omsiVmMb} von {Adressraum.GrenzeMb} MB Adressraum belegt, " +
                  $"groesstes freies Stueck {_omsiFreiMb} MB{spitze} - ab hier lassen sich keine " +
                  "Mitspieler-Busse mehr erzeugen. Sichtweite und Verkehrsdichte senken oder OMSI neu starten."
                : $"Speicher: OMSI naehert sich der Grenze ({_omsiVmMb} von {Adressraum.GrenzeMb} MB, " +
                  $"groesstes freies Stueck {_omsiFreiMb} MB{spitze}). Wird sie erreicht, bleiben " +
                  "Mitspieler unsichtbar.");
        }

        internal static int SpeicherStufe(long belegtMb, long groesstesFreiMb, long grenzeMb = 0)
        {
            // A limit of 0 takes the detected limit. Example with 2048: knapp = 1800. A largest
            // free block below 16 MB gives 3, below 64 gives 2, usage at the limit gives 2, a free
            // block below 128 gives 1, and otherwise usage from 1800 MB gives 1, else 0. A free
            // value of -1 (unmeasured) skips every free-block rule.
            if (grenzeMb <= 0) grenzeMb = Adressraum.GrenzeMb;
            long knapp = grenzeMb - 248;
            if (groesstesFreiMb >= 0 && groesstesFreiMb < FreiKritischMb) return 3;
            if (groesstesFreiMb >= 0 && groesstesFreiMb < 64) return 2;
            if (belegtMb >= grenzeMb) return 2;
            if (groesstesFreiMb >= 0 && groesstesFreiMb < FreiEngMb) return 1;
            return belegtMb >= knapp ? 1 : 0;
        }

        public string SpeicherWarnung => SpeicherHinweis(_omsiVmMaxMb, _omsiFreiMinMb);

        internal static string SpeicherHinweis(long spitzeMb, long freiMb = -1)
        {
            // Rates the session peak together with the smallest free block; level 0 returns "",
            // meaning no warning.
            int stufe = SpeicherStufe(spitzeMb, freiMb);
            if (stufe == 0) return "";
            if (stufe >= 3)
            {
                return Loc.T("OMSI hat fast keinen Speicher mehr und kann jeden Moment abstuerzen") +
                       $" ({spitzeMb} von 2048 MB, " + freiMb.ToString() + " MB am Stück). " +
                       Loc.T("Bring deine Fahrt zu Ende und starte OMSI neu - sonst ist sie weg.");
            }
            if (stufe != 2)
            {
                return Loc.T("OMSI naehert sich seiner Speichergrenze") + $" ({spitzeMb} von 2048 MB). " +
                       Loc.T("Wird sie erreicht, koennen keine Mitspieler mehr erscheinen.");
            }
            return Loc.T("OMSI hat seine Speichergrenze erreicht") + $" ({spitzeMb} von 2048 MB). " +
                   Loc.T("Mitspieler koennen dadurch unsichtbar bleiben oder verschwinden - OMSI kann dann keine Fahrzeuge mehr erzeugen. Hilft: Sichtweite und Verkehrsdichte senken, kleinere Karte, OMSI neu starten.");
        }

        /// <summary>
        /// Host only while running, and only when the elected, non-zero host id equals our own id.
        /// </summary>
        public bool IstHost => Running && HostId != 0 && HostId == PlayerId;

        public float AbsOrtX => _bridge?.AbsX ?? 0f;

        public float AbsOrtZ => _bridge?.AbsZ ?? 0f;

        public bool AbsOrtBekannt
        {
            get
            {
                // A position of exactly (0,0) counts as unknown. Otherwise the position is known
                // only when the bridge has decided that absolute coordinates are world-fixed, and
                // a null decision counts as no.
                if (AbsOrtX == 0f && AbsOrtZ == 0f) return false;
                Bridge bridge = _bridge;
                if (bridge == null) return false;
                return bridge.AbsWeltfest.GetValueOrDefault();
            }
        }

        /// <summary>
        /// Falls back to 300 m per axis when no bridge exists.
        /// </summary>
        public float KachelX => _bridge?.KachelX ?? 300f;

        public float KachelZ => _bridge?.KachelZ ?? 300f;

        /// <summary>
        /// Settings are read on every access, so a changed option takes effect on the next loop
        /// pass. Defaults: traffic and clock sync on, real-time clock off.
        /// </summary>
        public static bool VerkehrSyncAn => Settings.Get("verkehr_sync", "1") == "1";

        public static bool UhrSyncAn => Settings.Get("uhr_sync", "1") == "1";

        public static bool EchtzeitAn => Settings.Get("uhr_echt", "0") == "1";

        private string SelbstSpeicher()
        {
            try
            {
                Process selbst = Process.GetCurrentProcess();
                selbst.Refresh();
                // Private bytes and managed heap are converted to whole MB; the private peak is
                // kept for the Engine's whole lifetime.
                long privat = selbst.PrivateMemorySize64 / 1048576;
                long verwaltet = GC.GetTotalMemory(false) / 1048576;
                if (privat > _selbstMaxMb) _selbstMaxMb = privat;
                uint gdi = 0;
                uint user = 0;
                // GDI and USER counts stay 0 when the call fails, so the rest of the line is still
                // produced.
                try
                {
                    gdi = GetGuiResources(selbst.Handle, 0);
                    user = GetGuiResources(selbst.Handle, 1);
                }
                catch { }
                return $"Selbst[{privat} MB privat, Spitze {_selbstMaxMb} | {verwaltet} MB verwaltet " +
                       $"| GDI {gdi}, USER {user}, Handles {selbst.HandleCount}]";
            }
            catch
            {
                return "Selbst[nicht messbar]";
            }
        }

        public double FrostSekunden
        {
            get
            {
                // Seconds since OMSI stopped responding, or 0 while it responds or no start time
                // is known.
                if (!_omsiReagiert && _omsiStummSeit != DateTime.MinValue)
                    return (DateTime.UtcNow - _omsiStummSeit).TotalSeconds;
                return 0;
            }
        }

        private void FrostMerken(bool reagiert)
        {
            // Fed with Process.Responding from a background task. A response clears the state and,
            // if a freeze had been reported, logs how long it lasted.
            _omsiReagiert = reagiert;
            if (reagiert)
            {
                if (_frostGemeldet)
                {
                    _log?.Line("OMSI reagiert wieder - das Fenster war " +
                               $"{(DateTime.UtcNow - _omsiStummSeit).TotalSeconds:F0} s lang eingefroren.");
                }
                _frostGemeldet = false;
                _omsiStummSeit = DateTime.MinValue;
                return;
            }
            // The first unresponsive probe stamps the start. The freeze is logged once it has
            // lasted 10 s, and only once until OMSI responds again.
            if (_omsiStummSeit == DateTime.MinValue) _omsiStummSeit = DateTime.UtcNow;
            double stumm = (DateTime.UtcNow - _omsiStummSeit).TotalSeconds;
            if (stumm >= 10 && !_frostGemeldet)
            {
                _frostGemeldet = true;
                _log?.Line($"OMSI reagiert seit {stumm:F0} s nicht mehr - das Fenster haengt. " +
                           "Das ist noch kein Absturz; bleibt es dabei, hilft nur das Beenden ueber den Taskmanager. Haeufigste Ursache ist der volle Adressraum (siehe die Speicherzeilen oben).");
            }
        }

        private void OmsiSpeicherMessen()
        {
            try
            {
                // When the tracked process is missing or has exited, its exit reason is saved once
                // before a new "Omsi" process is looked up; with none running, the measurement
                // ends here.
                if (_omsiProc == null || _omsiProc.HasExited)
                {
                    if (_omsiProc != null && _endeGrund.Length == 0)
                    {
                        try { _endeGrund = BeendigungsGrund(_omsiProc.ExitCode); }
                        catch { }
                    }
                    _omsiProc = Process.GetProcessesByName("Omsi").FirstOrDefault();
                    if (_omsiProc == null) return;
                }
                _omsiProc.Refresh();
                long privat = _omsiProc.PrivateMemorySize64 / 1048576;
                // A reading of 0 MB keeps the previous value.
                if (privat > 0)
                {
                    _omsiMb = privat;
                    if (privat > _omsiMaxMb) _omsiMaxMb = privat;
                }
                // The more expensive probes run at most every 5 s: the responsiveness check
                // (started only after the previous one finished, so they never pile up) and the
                // address-space scan.
                if (!_raumUhr.IsRunning || _raumUhr.ElapsedMilliseconds >= 5000)
                {
                    _raumUhr.Restart();
                    if (_frostFrage == null || _frostFrage.IsCompleted)
                    {
                        Process proc = _omsiProc;
                        _frostFrage = Task.Run(() =>
                        {
                            try
                            {
                                if (proc != null && !proc.HasExited) FrostMerken(proc.Responding);
                            }
                            catch { }
                        });
                    }
                    Adressraum.Stand stand = Adressraum.Messen(_omsiProc);
                    // Only a successful measurement updates current and extreme values; the
                    // minimum starts at -1 and takes the first measurement.
                    if (stand.Gemessen)
                    {
                        _omsiVmMb = stand.BelegtMb;
                        if (stand.BelegtMb > _omsiVmMaxMb) _omsiVmMaxMb = stand.BelegtMb;
                        _omsiFreiMb = stand.GroesstesStueckMb;
                        if (_omsiFreiMinMb < 0 || stand.GroesstesStueckMb < _omsiFreiMinMb) _omsiFreiMinMb = stand.GroesstesStueckMb;
                    }
                }
                // Levels are evaluated on every call, even when the 5 s probes were skipped, using
                // the latest values.
                SpeicherMelden();
            }
            catch { }
        }

        private string AbsturzberichtSchreiben()
        {
            try
            {
                string logPfad = _log?.Path ?? "";
                string ordner = Path.GetDirectoryName(logPfad) ?? "";
                // Without a log path there is no folder to write into, so no report is made and ""
                // is returned.
                if (ordner.Length == 0) return "";
                string datei = Path.Combine(ordner, $"absturz_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt");
                // The summary list is used twice: lines starting with "=" are the banner for the
                // session log and stay out of the file, while every line goes into the log.
                List<string> zeilen = new List<string>
                {
                    "======================= ABSTURZBERICHT =======================",
                    $"Zeitpunkt       {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    "Client          " + Updater.CurrentVersion,
                    "Karte           " + (_letzteKarte.Length > 0 ? _letzteKarte : AktuelleKarte),
                    "Bus             " + (_letzterBus.Length > 0 ? _letzterBus : Local?.BusPath ?? "-"),
                    $"Spieler/Avatare {PlayerCount} / {AvatarsReady}",
                    $"OMSI-Speicher   zuletzt {_omsiMb} MB, Spitze {_omsiMaxMb} MB",
                    $"Adressraum      zuletzt {_omsiVmMb} MB, Spitze {_omsiVmMaxMb} MB " +
                    $"(harte Grenze {Adressraum.GrenzeMb} MB - Omsi.exe ist " +
                    (Adressraum.GrosseAdressen ? "large-address-aware, 4-GB-Patch aktiv)" : "nicht large-address-aware)") +
                    (_omsiVmMaxMb > Adressraum.GrenzeMb - 448 ? "  <== NAHE AN DER GRENZE" : ""),
                    !_frostGemeldet && _omsiReagiert
                        ? "Zustand         OMSI reagierte bis zuletzt - kein Einfrieren beobachtet"
                        : $"Zustand         OMSI reagierte zuletzt {FrostSekunden:F0} s lang NICHT " +
                          "- das Fenster hing, bevor es verschwand (eingefroren, nicht abgestuerzt)",
                    "Beendet mit     " + (_endeGrund.Length > 0 ? _endeGrund : "unbekannt (Code nicht mehr lesbar)")
                };
                StringBuilder text = new StringBuilder();
                text.AppendLine("JalbeRo - Absturzbericht");
                text.AppendLine("Diese Datei bitte unveraendert weitergeben; sie enthaelt alles Noetige.");
                text.AppendLine();
                foreach (string zeile in zeilen)
                {
                    if (!zeile.StartsWith("=")) text.AppendLine(zeile);
                }
                text.AppendLine($"Sitzungslog     {logPfad}");
                text.AppendLine();
                text.AppendLine("Die letzten Zeilen vor dem Ende:");
                // Up to the last 60 log lines are copied in, so the report stands on its own.
                foreach (string zeile in _log?.Letzte(60) ?? new List<string>()) text.AppendLine(zeile);
                text.AppendLine();
                foreach (string zeile in zeilen) _log?.Line(zeile);
                File.WriteAllText(datei, text.ToString());
                _log?.Line("Derselbe Bericht als eigene Datei: " + datei);
                _log?.Line("==============================================================");
                // Problem now points at the report file; the returned path lets LogOmsiCrashEvent
                // append to it.
                Problem = "OMSI ist beendet worden. Kurzbericht: " + datei;
                return datei;
            }
            catch (Exception ex)
            {
                _log?.Line("Absturzbericht nicht schreibbar: " + ex.Message);
                return "";
            }
        }

        private static void BerichtAnhaengen(string pfad, string zeile)
        {
            if (pfad.Length == 0) return;
            try { File.AppendAllText(pfad, zeile + Environment.NewLine); }
            catch { }
        }

        private void LogOmsiCrashEvent(string berichtPfad = "")
        {
            // Each found line goes to the session log and, when a report path is known, is also
            // appended to that file.
            void Zeile(string text)
            {
                _log?.Line(text);
                BerichtAnhaengen(berichtPfad, text);
            }

            try
            {
                using (EventLog protokoll = new EventLog("Application"))
                {
                    EventLogEntryCollection eintraege = protokoll.Entries;
                    int gefunden = 0;
                    // Walks the Application log backwards from the newest entry, at most 400
                    // entries. It stops at the first entry older than 10 minutes or after two
                    // matches.
                    for (int i = eintraege.Count - 1, geprueft = 0; i >= 0 && geprueft < 400 && gefunden < 2; i--, geprueft++)
                    {
                        EventLogEntry eintrag;
                        // An entry that fails to load is skipped instead of ending the search.
                        try { eintrag = eintraege[i]; }
                        catch { continue; }
                        if (eintrag.TimeGenerated < DateTime.Now.AddMinutes(-10)) break;
                        // Only "Application Error" entries that mention Omsi.exe count as matches.
                        if (!string.Equals(eintrag.Source, "Application Error", StringComparison.OrdinalIgnoreCase)) continue;
                        string meldung = eintrag.Message ?? "";
                        if (meldung.IndexOf("Omsi.exe", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        gefunden++;
                        Zeile($"Windows-Absturzeintrag ({eintrag.TimeGenerated:HH:mm:ss}):");
                        // German and English keywords select the relevant lines of the message
                        // (application, module, exception, offset), up to 8 lines. When no line
                        // matches, the first 6 non-empty lines are shown instead.
                        string[] stichworte = { "anwendung", "modul", "ausnahme", "fehleroffset", "application", "module", "exception", "offset" };
                        int gezeigt = 0;
                        foreach (string roh in meldung.Split('\n'))
                        {
                            string zeile = roh.Trim();
                            if (zeile.Length == 0) continue;
                            foreach (string wort in stichworte)
                            {
                                if (zeile.IndexOf(wort, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    Zeile("  " + zeile);
                                    gezeigt++;
                                    break;
                                }
                            }
                            if (gezeigt >= 8) break;
                        }
                        if (gezeigt == 0)
                        {
                            foreach (string roh in meldung.Split('\n'))
                            {
                                string zeile = roh.Trim();
                                if (zeile.Length == 0) continue;
                                Zeile("  " + zeile);
                                if (++gezeigt >= 6) break;
                            }
                        }
                    }
                    // With no match, a note that no Windows crash entry was found goes to the log
                    // and the report.
                    if (gefunden == 0)
                        Zeile("Kein Windows-Absturzeintrag zu Omsi.exe gefunden (letzte 10 Minuten) – OMSI wurde vermutlich regulaer beendet oder ist eingefroren statt abgestuerzt.");
                }
            }
            catch (Exception ex)
            {
                Zeile("Ereignisprotokoll nicht lesbar: " + ex.Message);
            }
        }

        public string LogPath => _log?.Path ?? "";

        public static void NotizStatisch(string text)
        {
            try { Hosting.Notiz(text); }
            catch { }
        }

        public void LogZeile(string text)
        {
            _log?.Line(text);
        }

        public string AttachPhase => _bridge?.AttachPhase ?? "";

        public string AndereKarte => _bridge?.AndereKarte ?? "";

        public string KarteKern
        {
            get
            {
                Bridge bridge = _bridge;
                // The map core comes from the bridge while OMSI runs, then from the last local
                // state in openOMSI mode, and is "" otherwise.
                if (bridge != null && !bridge.OmsiBeendet) return bridge.KarteKern;
                if (OpenOmsi && Local is BusState ich && !string.IsNullOrEmpty(ich.MapName))
                    return Bridge.KartenKern(ich.MapName);
                return "";
            }
        }

        public string Abgewiesen
        {
            get
            {
                ServerLink link = _link;
                // Empty unless the link is currently being refused by the server.
                if (link == null || !link.WirdAbgewiesen) return "";
                return _link.Abgewiesen;
            }
        }

        public string Trennauftrag => _link?.Trennauftrag ?? "";

        public bool Startet => _startetGerade;

        public async Task<bool> StartAsync(IPEndPoint server, string busPath, string playerName, uint playerId, string joinKey)
        {
            // _startetGerade is the guard shared by all start methods. A second start while one
            // runs is refused, and the finally clears the guard even when the start throws.
            if (_startetGerade)
            {
                Problem = "Die Verbindung wird gerade schon aufgebaut.";
                _log?.Line("Zweiter Verbindungsversuch abgewiesen - der erste dockt noch an.");
                return false;
            }
            _startetGerade = true;
            try
            {
                return await StartInnenAsync(server, busPath, playerName, playerId, joinKey);
            }
            finally
            {
                _startetGerade = false;
            }
        }

        public async Task<bool> LeitstelleStartAsync(IPEndPoint server, string karte, string playerName, uint playerId, string joinKey)
        {
            if (_startetGerade)
            {
                Problem = "Es laeuft schon ein Start.";
                return false;
            }
            _startetGerade = true;
            try
            {
                // Every start first calls Stop, so the previous session's loops, link and log are
                // closed before new ones are made.
                Stop();
                Problem = "";
                Einzel = false;
                NurFunk = true;
                PlayerId = playerId;
                _keyHash = BusState.KeyHashOf(joinKey);
                LocalName = string.IsNullOrWhiteSpace(playerName) ? "Leitstelle" : playerName.Trim();
                _karteName = (karte ?? "").Trim();
                _log = new Log(LocalName);
                _log.Line("Client-Version " + Updater.CurrentVersion);
                _log.Line($"Leitstelle {_karteName}: verbinde mit {server}, nur Funk (kein OMSI).");
                try
                {
                    _link = new ServerLink(server);
                }
                catch (Exception ex)
                {
                    Problem = "Server nicht erreichbar: " + ex.Message;
                    _log?.Line("FEHLER Server: " + ex.Message);
                    // On failure NurFunk is reset, so the engine is not left in radio-only mode
                    // without a link.
                    NurFunk = false;
                    return false;
                }
                _link.SelfId = PlayerId;
                try
                {
                    // The radio sends raw packets through the server link; received voice arrives
                    // through the link's Stimme event. The second delegate is fixed to true here,
                    // while the OMSI modes pass Omsifenster.Vorn().
                    _funk = new Funkstrecke(b => { _link?.SendRoh(b); return true; }, () => true, () => PlayerId);
                    _link.Stimme += fp => _funk?.Angekommen(fp);
                    _funk.Start();
                    _log?.Line("Funk: " + _funk.Diag());
                }
                catch (Exception ex)
                {
                    _log?.Line("Funk konnte nicht starten: " + ex.Message);
                }
                ServerAddress = server.ToString();
                _cancel = new CancellationTokenSource();
                Running = true;
                // Only one loop runs in this mode: the state heartbeat, with no OMSI reading.
                _sendLoop = Task.Run(() => LeitstelleLoop(_cancel.Token));
                HostId = 0;
                HostName = "";
                HostTzMin = int.MinValue;
                return true;
            }
            finally
            {
                _startetGerade = false;
            }
        }

        private async Task LeitstelleLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Sends a minimal state every 200 ms: name, key hash, map, room code and the
                    // Leitstelle flag. The bus path is empty, and every stop and schedule field is
                    // -1.
                    BusState stand = new BusState
                    {
                        PlayerId = PlayerId,
                        Name = LocalName,
                        KeyHash = _keyHash,
                        MapName = _karteName,
                        BusPath = "",
                        Leitstelle = true,
                        RaumCode = Raumcode.Aktuell,
                        HaltIndex = -1,
                        HaltIDCode = -1,
                        HalteGesamt = -1,
                        HaltWeitM = -1f,
                        SchedLine = -1,
                        SchedTour = -1,
                        SchedTourEntry = -1,
                        SchedTrip = -1,
                        SchedStartDay = -1,
                        MyHof = -1,
                        SendMs = Environment.TickCount64
                    };
                    _link?.Send(stand);
                    Sent++;
                }
                catch { }
                try
                {
                    // Cancellation ends the loop through the exception thrown by Task.Delay.
                    await Task.Delay(200, token);
                }
                catch
                {
                    break;
                }
            }
        }

        public async Task<bool> EinzelStartAsync(string busPath, string playerName, uint playerId, string joinKey)
        {
            if (_startetGerade)
            {
                Problem = "Es laeuft schon ein Start.";
                return false;
            }
            _startetGerade = true;
            try
            {
                Stop();
                Problem = "";
                Einzel = true;
                PlayerId = playerId;
                _keyHash = BusState.KeyHashOf(joinKey);
                LocalName = string.IsNullOrWhiteSpace(playerName) ? "Fahrer" : playerName.Trim();
                _log = new Log(LocalName);
                _log.Line("Client-Version " + Updater.CurrentVersion);
                _log.Line("Einzelspieler: keine Sitzung, Fahrtenmappe schreibt mit.");
                // Single-player: no server link; the bridge attaches to OMSI and Fahrtenmappe
                // records the ride.
                BildAnmelden();
                _bridge = new Bridge(busPath);
                _bridge.Mitschreiben = s => _log?.Line(s);
                try
                {
                    await _bridge.AttachAsync();
                    OmsiAttached = true;
                    _log?.Line(VerbundenSatz());
                    Umgebung();
                }
                catch (Exception ex)
                {
                    Problem = OmsiFehlerText(ex);
                    OmsiAttached = false;
                    // A failed attach clears Einzel, so the engine does not stay in single-player
                    // mode.
                    Einzel = false;
                    _log?.Line("FEHLER OMSI: " + Problem);
                    return false;
                }
                Fahrtenmappe.Start(_keyHash, LocalName);
                KeepTimerResolutionInBackground();
                try
                {
                    // Paired with timeEndPeriod in Stop through _timerRaised.
                    timeBeginPeriod(1);
                    _timerRaised = true;
                }
                catch { }
                _cancel = new CancellationTokenSource();
                Running = true;
                // Only SendLoop runs; with Einzel set, it feeds Fahrtenmappe instead of the link.
                _sendLoop = Task.Run(() => SendLoop(_cancel.Token));
                HostId = 0;
                HostName = "";
                HostTzMin = int.MinValue;
                UhrAbstand = 0f;
                UhrGestellt = 0;
                // The host-clock timer restarts; _echtUhr is reset to not-running, so the first
                // real-time check in UhrNachEchtzeit is not throttled.
                _uhrUhr.Restart();
                EchtAbstand = 0f;
                EchtGestellt = 0;
                _echtUhr.Reset();
                _karteName = "";
                _karteUhr.Restart();
                return true;
            }
            finally
            {
                _startetGerade = false;
            }
        }

        public bool NeoOmsiAktiv => _ooStand?.Neo ?? false;

        public string OpenOmsiLanDiag => _ooLan?.Diag ?? "";

        public bool OpenOmsiOhneSitzung
        {
            get
            {
                // During a pending restart (until _ooNeustartBis) the answer is false. Otherwise
                // it is true when a server link exists and openOMSI reports a bus without its own
                // LAN session from plugin version 2 on, or when the LAN bridge reports that no
                // host is present.
                if (DateTime.UtcNow < _ooNeustartBis) return false;
                OpenOmsiStand stand = _ooStand;
                if (_link != null && stand != null && stand.Bus && !stand.LanAktiv && stand.PluginV >= 2) return true;
                OpenOmsiLanBruecke lan = _ooLan;
                if (lan == null) return false;
                return lan.KeinGastgeber;
            }
        }

        public bool OpenOmsiStartetNeu => DateTime.UtcNow < _ooNeustartBis;

        public bool OpenOmsiNeustartMoeglich
        {
            get
            {
                if (!OpenOmsiOhneSitzung) return false;
                OpenOmsiStand stand = _ooStand;
                // A restart needs finite world coordinates and a non-empty map name in the last
                // state.
                return stand != null && double.IsFinite(stand.WeltX) && double.IsFinite(stand.WeltY) && stand.Karte.Length > 0;
            }
        }

        public string OpenOmsiMitSitzungNeustarten()
        {
            OpenOmsiStand stand = _ooStand;
            if (stand == null) return "openOMSI meldet sich gerade nicht.";
            string ordner = "";
            try { ordner = PluginInstaller.FindOmsiDir(); }
            catch { }
            // A 3-minute restart window opens before the restart call; Local and Kopf are cleared
            // so nothing stale is sent or shown in the meantime.
            _ooNeustartBis = DateTime.UtcNow.AddMinutes(3);
            _ooNeustartAb = DateTime.UtcNow;
            Local = null;
            Kopf = OpenOmsiUmsetzer.LeererKopf;
            string fehler = OpenOmsiNeustart.Ausfuehren(stand, ordner, z => _log?.Line(z));
            // On failure the window closes again and the error text is returned. On success the
            // old state is dropped, and _ooLanNeu tells OpenOmsiLoop to rebuild the LAN bridge.
            if (fehler.Length > 0)
            {
                _ooNeustartBis = DateTime.MinValue;
                _log?.Line("openOMSI-Neustart: " + fehler);
                return fehler;
            }
            _ooStand = null;
            _ooLanNeu = true;
            return "";
        }

        public string OpenOmsiDiag
        {
            get
            {
                OpenOmsiQuelle quelle = _oo;
                if (quelle == null) return "";
                // Interlocked.Read gives consistent 64-bit reads of the source's packet counters.
                string text = $"openOMSI[pakete={Interlocked.Read(ref quelle.Pakete)} fremd={Interlocked.Read(ref quelle.Fremde)}";
                OpenOmsiStand stand = _ooStand;
                return text + (stand != null ? $" {stand.Spiel} api={stand.Api}" : "") + "]";
            }
        }

        public Task<bool> OpenOmsiStartAsync(string playerName, uint playerId, string joinKey)
        {
            return Task.FromResult(OpenOmsiStarten(null, playerName, playerId, joinKey));
        }

        public Task<bool> OpenOmsiVerbindenAsync(IPEndPoint server, string playerName, uint playerId, string joinKey)
        {
            return Task.FromResult(OpenOmsiStarten(server, playerName, playerId, joinKey));
        }

        private bool OpenOmsiStarten(IPEndPoint server, string playerName, uint playerId, string joinKey)
        {
            if (_startetGerade)
            {
                Problem = "Es laeuft schon ein Start.";
                return false;
            }
            _startetGerade = true;
            try
            {
                Stop();
                Problem = "";
                PlayerId = playerId;
                _keyHash = BusState.KeyHashOf(joinKey);
                LocalName = string.IsNullOrWhiteSpace(playerName) ? "Fahrer" : playerName.Trim();
                _log = new Log(LocalName);
                _log.Line("Client-Version " + Updater.CurrentVersion);
                _log.Line(server == null
                    ? "Einzelspieler mit openOMSI: keine Sitzung, keine Bruecke, Fahrtenmappe schreibt mit."
                    : $"openOMSI verbindet mit {server}, PlayerId {playerId:X8} - senden ja, Mitspielerbusse ueber openOMSIs Sitzung.");
                // A null server means single player with openOMSI; the room code is logged only
                // when connecting to a server.
                if (server != null)
                {
                    string raum = Raumcode.Aktuell;
                    _log.Line(raum.Length > 0 ? "Raum: PRIVAT, Code " + raum : "Raum: oeffentlich (kein Code)");
                    _raumZuletzt = raum;
                }
                string ordner = "";
                try { ordner = PluginInstaller.FindOmsiDir(); }
                catch { }
                try
                {
                    // Only the OMSI 2 plugins folder is checked. A missing file is logged, not
                    // treated as an error, because openOMSI may use its own plugins folder.
                    bool pluginDa = ordner.Length > 0 && File.Exists(Path.Combine(ordner, "plugins", "jalbero.lua"));
                    _log.Line(pluginDa
                        ? "Plugin jalbero.lua liegt im plugins-Ordner von OMSI 2."
                        : "Plugin jalbero.lua fehlt im plugins-Ordner von OMSI 2 (" + (ordner.Length > 0 ? ordner : "OMSI nicht gefunden") + ") - es sei denn, openOMSI hat es in seinem eigenen plugins-Ordner.");
                }
                catch { }
                OpenOmsiQuelle quelle = new OpenOmsiQuelle(ordner);
                if (!quelle.Starten())
                {
                    Problem = quelle.Problem;
                    _log.Line("FEHLER openOMSI: " + Problem);
                    return false;
                }
                if (server != null)
                {
                    try
                    {
                        _link = new ServerLink(server);
                        _log.Line("Server-Socket bereit.");
                    }
                    catch (Exception ex)
                    {
                        // When the server link fails, the already started source is disposed
                        // before returning false.
                        quelle.Dispose();
                        Problem = "Server nicht erreichbar: " + ex.Message;
                        _log.Line("FEHLER Server: " + ex.Message);
                        return false;
                    }
                    _link.SelfId = PlayerId;
                    try
                    {
                        _funk = new Funkstrecke(b => { _link?.SendRoh(b); return true; }, () => Omsifenster.Vorn(), () => PlayerId);
                        _link.Stimme += fp => _funk?.Angekommen(fp);
                        _funk.Start();
                        _log.Line("Funk: " + _funk.Diag());
                    }
                    catch (Exception ex)
                    {
                        _log.Line("Funk konnte nicht starten: " + ex.Message);
                    }
                    _logSent = 0;
                    _logReceived = 0;
                    Sent = 0;
                    Received = 0;
                    _link.BaseDelayMs = _renderDelayMs;
                    ServerAddress = server.ToString();
                    _verbundenSeit = DateTime.UtcNow;
                }
                _oo = quelle;
                _ooKasse = new OpenOmsiKasse();
                _ooTempo.Neu();
                _ooStand = null;
                // Einzel follows from the missing server; Fahrtenmappe records only in
                // single-player, with source "openomsi".
                Einzel = server == null;
                OpenOmsi = true;
                if (server == null)
                {
                    Fahrtenmappe.Start(_keyHash, LocalName);
                    Fahrtenmappe.Quelle = "openomsi";
                }
                _cancel = new CancellationTokenSource();
                Running = true;
                // One loop handles reading, sending, LAN bridging and watching openOMSI.
                _sendLoop = Task.Run(() => OpenOmsiLoop(_cancel.Token));
                HostId = 0;
                HostName = "";
                HostTzMin = int.MinValue;
                _karteName = "";
                _karteUhr.Restart();
                return true;
            }
            finally
            {
                _startetGerade = false;
            }
        }

        private async Task OpenOmsiLoop(CancellationToken token)
        {
            string omsiOrdner = "";
            try { omsiOrdner = PluginInstaller.FindOmsiDir(); }
            catch { }
            _log?.Line("openOMSI: OMSI-2-Ordner fuer die Fahrplaene: " + (omsiOrdner.Length > 0 ? omsiOrdner : "nicht gefunden"));
            Stopwatch laufzeit = Stopwatch.StartNew();
            double letzterSchritt = -1;
            long letztePakete = -1;
            string letzteFahrt = "";
            string letzteKarte = "";
            DateTime letztePruefung = DateTime.MinValue;
            DateTime letzteZeile = DateTime.MinValue;
            int fehltSeit = 0;
            bool stummGemeldet = false;
            bool busGemeldet = false;
            DateTime letztesSenden = DateTime.MinValue;

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The last state is resent at least once a second with a fresh SendMs, even
                    // when openOMSI delivers nothing new.
                    if (_link != null && Local is BusState wiederholen && (DateTime.UtcNow - letztesSenden).TotalSeconds >= 1)
                    {
                        wiederholen.SendMs = Environment.TickCount64;
                        _link.Send(wiederholen);
                        letztesSenden = DateTime.UtcNow;
                    }
                    if (_link != null)
                    {
                        Sent = _link.Sent;
                        Received = _link.Received;
                        SendErrors = _link.SendErrors;
                        PlayerCount = _link.PlayerCount;
                    }
                    OpenOmsiQuelle quelle = _oo;
                    // A state counts as new only when the packet counter moved since the last
                    // pass, so the same state is never processed twice.
                    OpenOmsiStand stand = quelle.Letzter(out double alter);
                    long pakete = Interlocked.Read(ref quelle.Pakete);
                    bool neu = pakete != letztePakete;
                    letztePakete = pakete;

                    if (stand != null && neu && stand.Bus)
                    {
                        _ooStand = stand;
                        // A LAN-active state inside the restart window shows that the restart
                        // worked, and it closes the window.
                        if (stand.LanAktiv && DateTime.UtcNow < _ooNeustartBis)
                        {
                            _ooNeustartBis = DateTime.MinValue;
                            _log?.Line("openOMSI ist mit Sitzung zurueck" + (stand.LanHostet ? " (hostet)." : "."));
                        }
                        if (!busGemeldet)
                        {
                            busGemeldet = true;
                            OpenOmsiBusSeit = DateTime.UtcNow;
                            _log?.Line($"openOMSI meldet sich: Fassung {stand.Spiel}, Schnittstelle {stand.Api}, Karte {stand.Karte}");
                        }
                        // Conversion chain: timetable match from the OMSI folder, then BusState,
                        // then articulation data, then the own identity fields.
                        OpenOmsiFahrplan.Zuordnung zuordnung = OpenOmsiFahrplan.Zuordnen(stand, omsiOrdner);
                        BusState ich = OpenOmsiUmsetzer.ZuBusState(stand, zuordnung, omsiOrdner);
                        OpenOmsiGelenk.Eintragen(ref ich, stand, omsiOrdner);
                        ich.Name = LocalName;
                        ich.PlayerId = PlayerId;
                        ich.KeyHash = _keyHash;
                        if (stand.Jahr > 0 && stand.Monat > 0 && stand.Tag > 0)
                        {
                            // The date is packed as year × 10000 + month × 100 + day and also
                            // becomes Fahrweg's chrono date.
                            ich.Datum = stand.Jahr * 10000 + stand.Monat * 100 + stand.Tag;
                            Fahrweg.ChronoDatum = ich.Datum;
                        }
                        // A map change restarts the map timer, so KarteSek counts seconds on the
                        // current map, the value the host election receives from each player.
                        if (!string.Equals(ich.MapName ?? "", _karteName, StringComparison.OrdinalIgnoreCase))
                        {
                            _karteName = ich.MapName ?? "";
                            _karteUhr.Restart();
                        }
                        ich.KarteSek = (float)_karteUhr.Elapsed.TotalSeconds;
                        string fahrt = stand.FahrtSchluessel;
                        // A new trip key resets the speed-violation tracking and logs how the trip
                        // was matched to the timetable.
                        if (fahrt != letzteFahrt)
                        {
                            letzteFahrt = fahrt;
                            _ooTempo.Neu();
                            if (stand.Dienst)
                            {
                                if (_log != null)
                                {
                                    string zuordnungText;
                                    // A zuordnung.Linie value of 100000 is logged as no .ttl
                                    // found; an unmatched trip and a full match get their own
                                    // texts.
                                    if (zuordnung.Linie == 100000)
                                        zuordnungText = "keine .ttl gefunden - die Auswertung sucht die Fahrt an den Halten";
                                    else if (!zuordnung.Gefunden)
                                        zuordnungText = "nicht zuzuordnen";
                                    else
                                        zuordnungText = $"linieIdx={zuordnung.Linie} ({zuordnung.Datei}.ttl) umlaufIdx={zuordnung.Umlauf} fahrtIdx={zuordnung.Fahrt} tripIdx={zuordnung.Trip}, Linie '{zuordnung.LinieNr ?? "?"}'";
                                    _log.Line($"openOMSI Fahrt: Linie '{stand.Linie}' Umlauf '{stand.Umlauf}' Fahrt {stand.Fahrt}/{stand.Fahrten} '{stand.FahrtName}' ab {Bridge.HaltZeitAus((float)stand.Abfahrt)} -> " + zuordnungText);
                                }
                            }
                            else
                            {
                                _log?.Line("openOMSI: kein Dienst - es wird nichts gewertet.");
                            }
                        }
                        double jetzt = laufzeit.Elapsed.TotalSeconds;
                        // Step length in seconds between processed states; the first state gives
                        // 0. A NaN limit counts as 0, and a NaN speed passes on as unknown.
                        double schritt = letzterSchritt < 0 ? 0 : jetzt - letzterSchritt;
                        letzterSchritt = jetzt;
                        int limit = double.IsNaN(stand.Limit) ? 0 : (int)Math.Round(stand.Limit);
                        _ooTempo.Schritt(schritt, double.IsNaN(stand.Kmh) ? double.NaN : Math.Abs(stand.Kmh), limit);
                        ich.TempoVerstoesse = _ooTempo.Verstoesse;
                        ich.TempoHoechst = (float)_ooTempo.Hoechst;
                        ich.TempoGueltig = true;
                        ich.RaumCode = Raumcode.Aktuell;
                        ich.Leitstelle = Bridge.Leitstellendienst;
                        ich.SendMs = Environment.TickCount64;
                        _ooKasse.Sehen(stand);
                        Local = ich;
                        LocalOk++;
                        OmsiAttached = true;
                        Kopf = MitErsatzEntfernung(OpenOmsiUmsetzer.ZuKopf(stand, zuordnung, omsiOrdner));
                        // With a server the state is sent; without one it feeds Fahrtenmappe
                        // together with the duty's Umlauf name.
                        if (_link != null)
                        {
                            _link.Send(ich);
                            letztesSenden = DateTime.UtcNow;
                        }
                        else
                        {
                            Fahrtenmappe.Umlaufname = stand.Dienst ? stand.Umlauf : "";
                            Fahrtenmappe.Takt(in ich);
                        }
                        LetztenStandMerken();
                        OpenOmsiHalt[] plan = stand.Plan ?? Array.Empty<OpenOmsiHalt>();
                        // The stop list and departure map are rebuilt only when the id sequence
                        // changes. Stops with negative departure seconds are left out, and
                        // duplicate ids keep all their times.
                        if (plan.Length != _fahrwegHalte.Length || !plan.Select(h => h.Id).SequenceEqual(_fahrwegHalte))
                        {
                            _fahrwegHalte = plan.Select(h => h.Id).ToArray();
                            _fahrwegAbfahrten = plan.Where(h => h.AbSek >= 0)
                                                    .GroupBy(h => h.Id)
                                                    .ToDictionary(g => g.Key, g => g.Select(h => h.AbSek).ToArray());
                            _fahrwegSpur = null;
                        }
                        if (!string.Equals(letzteKarte, ich.MapName, StringComparison.OrdinalIgnoreCase))
                        {
                            letzteKarte = ich.MapName ?? "";
                            _log?.Line("openOMSI: Karte " + letzteKarte + ", Bus " + ich.BusPath);
                        }
                    }
                    else if (alter > 60 && Local.HasValue)
                    {
                        // With no new bus state for more than 60 s, the map counts as left: local
                        // state, header and attachment are cleared, and Fahrtenmappe files the
                        // ride.
                        _log?.Line("openOMSI: seit einer Minute kein Stand mehr - die Karte gilt als verlassen.");
                        Local = null;
                        Kopf = OpenOmsiUmsetzer.LeererKopf;
                        OmsiAttached = false;
                        Fahrtenmappe.Ablegen();
                    }

                    if (_ooLanNeu)
                    {
                        // A restart request disposes the LAN bridge; the next pass with a state
                        // creates a new one.
                        _ooLanNeu = false;
                        try { _ooLan?.Dispose(); }
                        catch { }
                        _ooLan = null;
                    }
                    if (_link != null)
                    {
                        OpenOmsiStand lanStand = _ooStand;
                        if (lanStand != null && Local.HasValue)
                        {
                            try
                            {
                                // The LAN bridge is created lazily once a state exists, and is
                                // then fed the fresh remote players on every pass.
                                if (_ooLan == null) _ooLan = new OpenOmsiLanBruecke(omsiOrdner, z => _log?.Line(z));
                                _ooLan.Takt(_link.FreshPlayers(true), lanStand);
                            }
                            catch (Exception ex)
                            {
                                _log?.Line("openOMSI-Mitspieler: " + ex.Message);
                            }
                        }
                    }

                    DateTime nun = DateTime.UtcNow;
                    if ((nun - letztePruefung).TotalSeconds >= 2)
                    {
                        letztePruefung = nun;
                        // Every 2 s openOMSI counts as missing unless it runs or a restart began
                        // less than 30 s ago. Two missing checks in a row end the session, and
                        // inside a restart window they also report the failed restart.
                        bool neustartLaeuft = nun < _ooNeustartBis && (nun - _ooNeustartAb).TotalSeconds < 30;
                        fehltSeit = OpenOmsiQuelle.Laeuft(false) || neustartLaeuft ? 0 : fehltSeit + 1;
                        if (fehltSeit >= 2 && nun < _ooNeustartBis)
                        {
                            _ooNeustartBis = DateTime.MinValue;
                            Problem = "openOMSI ist nach dem Neustart nicht wieder gestartet. Bitte openOMSI über „Verbinden“ starten – JalbeRo startet es dann gleich mit Mitspielern.";
                            _log?.Line("openOMSI-Neustart gescheitert: 30 s danach laeuft kein openOMSI.");
                        }
                        if (fehltSeit >= 2)
                        {
                            _log?.Line(_link != null ? "openOMSI wurde beendet - Verbindung getrennt." : "openOMSI wurde beendet - Singleplayer vorbei.");
                            Fahrtenmappe.Ablegen();
                            Running = false;
                            // Stop waits up to 500 ms for this very loop, so it is started on a
                            // separate task after Running is cleared, and the loop returns at
                            // once.
                            _ = Task.Run(() => Stop());
                            return;
                        }
                        // After 120 s without a single packet the plugin is reported silent,
                        // worded for neoOMSI or openOMSI. The first packet afterwards clears the
                        // message.
                        if (!stummGemeldet && pakete == 0 && laufzeit.Elapsed.TotalSeconds > 120)
                        {
                            stummGemeldet = true;
                            Problem = NeoOmsi.Laeuft(false)
                                ? "neoOMSI läuft, aber das JalbeRo-Plugin meldet sich nicht (jalbero.lua im plugins-Ordner von OMSI 2? Darf neoOMSI dort schreiben?)"
                                : "openOMSI läuft, aber das JalbeRo-Plugin meldet sich nicht (jalbero.lua im plugins-Ordner von OMSI 2? openOMSI ab 0.2.22?)";
                            _log?.Line("openOMSI: " + Problem);
                        }
                        else if (pakete > 0 && stummGemeldet)
                        {
                            stummGemeldet = false;
                            Problem = "";
                        }
                    }

                    // Once a minute a summary line with map, bus, speed, till, LAN and radio state
                    // goes to the log.
                    if ((nun - letzteZeile).TotalSeconds >= 60)
                    {
                        letzteZeile = nun;
                        BusState? stand60 = Local;
                        if (_log != null)
                        {
                            string karte = stand60?.MapName;
                            string bus = stand60?.BusPath;
                            _log.Line($"allein (openOMSI): Karte={(string.IsNullOrEmpty(karte) ? "-" : karte)}  " +
                                      $"Bus={(string.IsNullOrEmpty(bus) ? "-" : bus)}  {OpenOmsiDiag}  " +
                                      $"Tempo[{_ooTempo.Verstoesse}x, hoechst +{_ooTempo.Hoechst:F0}]  " +
                                      $"Kasse {_ooKasse.Cent / 100d:0.00}  " +
                                      (_ooLan != null ? _ooLan.Diag + "  " : "") +
                                      FunkDiag + "  " + SelbstSpeicher());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Problem = ex.Message;
                }
                try
                {
                    // The 50 ms pause sets the loop rate; cancellation leaves through
                    // TaskCanceledException.
                    await Task.Delay(50, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task<bool> StartInnenAsync(IPEndPoint server, string busPath, string playerName, uint playerId, string joinKey)
        {
            // Order: stop the old session, open the log, attach to OMSI, open the server socket,
            // start radio, reset counters, raise the timer resolution, then start the loops. A
            // failed attach or socket returns false before any loop starts.
            Stop();
            Problem = "";
            PlayerId = playerId;
            _keyHash = BusState.KeyHashOf(joinKey);
            LocalName = string.IsNullOrWhiteSpace(playerName) ? "Fahrer" : playerName.Trim();
            _log = new Log(LocalName);
            _log.Line("Client-Version " + Updater.CurrentVersion);
            BildAnmelden();
            _log.Line($"Verbinde mit {server}, PlayerId {playerId:X8}");
            string raum = Raumcode.Aktuell;
            _log.Line(raum.Length > 0
                ? "Raum: PRIVAT, Code " + raum + " - du siehst NUR Leute mit demselben Code, und die oeffentliche Runde sieht dich nicht. Verlassen: im Client unter \"Privater Raum\" den Code loeschen."
                : "Raum: oeffentlich (kein Code) - du siehst alle auf derselben Karte.");
            _raumZuletzt = raum;
            if (HofAbgleich.Bericht.Length > 0) _log.Line(HofAbgleich.Bericht);
            _bridge = new Bridge(busPath);
            _bridge.Mitschreiben = s => _log?.Line(s);
            // The bridge reports each newly seen player through MitspielerNeu, which drives the
            // join sound.
            _bridge.MitspielerNeu = MitspielerDazugekommen;
            // Marks the connection time; players appearing within 10 s of it count as already
            // present.
            _verbundenSeit = DateTime.UtcNow;
            RoadmapSenden.Melden = s => _log?.Line(s);
            try
            {
                await _bridge.AttachAsync();
                OmsiAttached = true;
                _log?.Line(VerbundenSatz());
                Umgebung();
            }
            catch (Exception ex)
            {
                Problem = OmsiFehlerText(ex);
                OmsiAttached = false;
                _log?.Line("FEHLER OMSI: " + Problem);
                try
                {
                    // After a failed attach, extra diagnostics and new plugin log lines are
                    // written.
                    foreach (string zeile in Diagnostics.Collect()) _log?.Line(zeile);
                }
                catch { }
                try
                {
                    foreach (string zeile in Diagnostics.PluginProtokollNeu()) _log?.Line(zeile);
                }
                catch { }
                return false;
            }
            try
            {
                _link = new ServerLink(server);
                _log?.Line("Server-Socket bereit.");
            }
            catch (Exception ex)
            {
                Problem = "Server nicht erreichbar: " + ex.Message;
                _log?.Line("FEHLER Server: " + ex.Message);
                return false;
            }
            _link.SelfId = PlayerId;
            try
            {
                _funk = new Funkstrecke(b => { _link?.SendRoh(b); return true; }, () => Omsifenster.Vorn(), () => PlayerId);
                _link.Stimme += fp => _funk?.Angekommen(fp);
                _funk.Start();
                _log?.Line("Funk: " + _funk.Diag());
            }
            catch (Exception ex)
            {
                _log?.Line("Funk konnte nicht starten: " + ex.Message);
            }
            _logSent = 0;
            _logReceived = 0;
            Sent = 0;
            Received = 0;
            _applyCount = 0;
            _applyCountLog = 0;
            _applyMaxGap = 0;
            _applyGap.Restart();
            _lastLog = DateTime.UtcNow;
            _link.BaseDelayMs = _renderDelayMs;
            ServerAddress = server.ToString();
            KeepTimerResolutionInBackground();
            try
            {
                timeBeginPeriod(1);
                _timerRaised = true;
            }
            catch { }
            _cancel = new CancellationTokenSource();
            Running = true;
            _sendLoop = Task.Run(() => SendLoop(_cancel.Token));
            _applyLoop = Task.Run(() => ApplyLoop(_cancel.Token));
            HostId = 0;
            HostName = "";
            HostTzMin = int.MinValue;
            // Cleared under its own lock, like every other access to _kiStand.
            lock (_kiStand)
            {
                _kiStand.Clear();
            }
            UhrAbstand = 0f;
            UhrGestellt = 0;
            _uhrUhr.Restart();
            EchtAbstand = 0f;
            EchtGestellt = 0;
            _echtUhr.Reset();
            _karteName = "";
            _karteUhr.Restart();
            // VerkehrLoop starts last, after HostId was reset to 0, so it stays idle until
            // HostBestimmen has elected a host.
            _verkehrLoop = Task.Run(() => VerkehrLoop(_cancel.Token));
            return true;
        }

        private async Task SendLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // ReadLocal returns null when no bus could be read; that counts as LocalFail
                    // and also sets Local to null.
                    BusState? gelesen = _bridge.ReadLocal();
                    if (gelesen.HasValue)
                    {
                        LocalOk++;
                        BusState ich = gelesen.Value;
                        ich.Name = LocalName;
                        ich.PlayerId = PlayerId;
                        ich.KeyHash = _keyHash;
                        // A map change restarts the map timer, so KarteSek counts time on the
                        // current map.
                        if (!string.Equals(ich.MapName ?? "", _karteName, StringComparison.OrdinalIgnoreCase))
                        {
                            _karteName = ich.MapName ?? "";
                            _karteUhr.Restart();
                        }
                        ich.KarteSek = (float)_karteUhr.Elapsed.TotalSeconds;
                        ich.Datum = _bridge.Datum;
                        gelesen = ich;
                        // In single-player the state feeds Fahrtenmappe; otherwise it is sent to
                        // the server.
                        if (Einzel)
                        {
                            Fahrtenmappe.Umlaufname = _bridge.Kopf.Umlauf ?? "";
                            Fahrtenmappe.Takt(in ich);
                        }
                        else
                        {
                            _link.Send(ich);
                        }
                    }
                    else
                    {
                        LocalFail++;
                    }
                    Local = gelesen;
                    try { UhrNachEchtzeit(); }
                    catch { }
                    // In single-player no ApplyLoop runs, so header, watcher and Fahrweg updates
                    // happen here instead.
                    if (Einzel) Kopf = MitErsatzEntfernung(_bridge.Kopf);
                    if (Einzel) EinzelWache();
                    // When OMSI has exited, the loop reports it, clears Running and starts Stop on
                    // another task, because Stop waits for this loop.
                    if (_bridge.OmsiBeendet)
                    {
                        _log?.Line("OMSI wurde beendet - Verbindung getrennt.");
                        OmsiVerschwunden();
                        Running = false;
                        _ = Task.Run(() => Stop());
                        return;
                    }
                    // Link counters are copied for display; in single-player they stay 0.
                    Sent = Einzel ? 0 : _link.Sent;
                    Received = Einzel ? 0 : _link.Received;
                    SendErrors = Einzel ? 0 : _link.SendErrors;
                    PlayerCount = Einzel ? 0 : _link.PlayerCount;
                    ReadMs = _bridge.LastReadMs;
                    MinReadMs = _bridge.MinReadMs;
                }
                catch (Exception ex)
                {
                    Problem = ex.Message;
                }
                try
                {
                    // The 20 ms pause allows at most about 50 reads a second.
                    await Task.Delay(20, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private async Task ApplyLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Tracks the largest gap between passes for the status line.
                    double luecke = _applyGap.Elapsed.TotalMilliseconds;
                    _applyGap.Restart();
                    if (luecke > _applyMaxGap) _applyMaxGap = luecke;
                    _applyCount++;
                    _bridge.ResteNachfuehren();
                    // FreshPlayers(true) is the list the bridge draws this pass; KiAutosEinmischen
                    // appends interpolated KI cars to it before ApplyPlayers.
                    List<BusState> players = _link.FreshPlayers(true);
                    FirstRemote = players.Count > 0 ? players[0] : null;
                    if (_bridge.Datum > 0) Fahrweg.ChronoDatum = _bridge.Datum;
                    // Each date mismatch is logged and shown only once per player and date, via
                    // DatumRegel.
                    string datum = DatumPruefen(_bridge.Datum, players);
                    if (datum != null)
                    {
                        _log?.Line("Datum: " + datum);
                        DatumWarnung = datum;
                    }
                    // Order matters: host election, host time zone and clock sync come before KI
                    // cars are added and players applied; stale players are dropped only
                    // afterwards.
                    HostBestimmen(players);
                    HostZoneLesen();
                    UhrNachHost();
                    KiAutosEinmischen(players);
                    _bridge.ApplyPlayers(players);
                    UpdateHornAudio(players);
                    FahrwegHalteNachfuehren();
                    List<uint> veraltet = _link.StalePlayers();
                    if (veraltet.Count > 0) _bridge.DropPlayers(veraltet);
                    KiVeraltetAbraeumen();
                    AvatarsReady = _bridge.ReadyCount;
                    SpawnState = _bridge.SpawnState;
                    BautGerade = _bridge.BautGerade;
                    Kopf = MitErsatzEntfernung(_bridge.Kopf);
                    LetztenStandMerken();
                    AvatarReadback = _bridge.AvatarReadback;
                    // Problem mirrors the bridge's last problem on every pass. When that is empty,
                    // a non-host with clock sync off gets a hint, which is logged only once.
                    Problem = _bridge.LastProblem;
                    if (Problem.Length == 0 && Running && !Einzel && !IstHost && HostId != 0 && !UhrSyncAn)
                    {
                        Problem = Loc.T("Uhrabgleich ist aus - deine Ampeln laufen anders als beim Host. Einschalten: Launcher, Optionen, Fahren.");
                        if (!_uhrAusGemeldet)
                        {
                            _uhrAusGemeldet = true;
                            _log?.Line("Uhr: Abgleich mit dem Host ist abgeschaltet (uhr_sync=0) - Ampeln laufen nach der eigenen Spielzeit und weichen vom Host ab.");
                        }
                    }
                    // Drains every queued bridge message into the log.
                    while (_bridge.MeldungHolen(out string meldung))
                    {
                        _log?.Line(meldung);
                    }
                    if (_bridge.OmsiBeendet)
                    {
                        _log?.Line("OMSI wurde beendet - Verbindung getrennt.");
                        OmsiVerschwunden();
                        Running = false;
                        _ = Task.Run(() => Stop());
                        return;
                    }
                    // A status line is written at most once a second.
                    if ((DateTime.UtcNow - _lastLog).TotalSeconds >= 1)
                    {
                        StatusZeileSchreiben();
                    }
                }
                catch (Exception ex)
                {
                    Problem = ex.Message;
                    _log?.Line("Ausnahme: " + ex.Message);
                }
                try
                {
                    await Task.Delay(ApplyDelayMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private void StatusZeileSchreiben()
        {
            // Rates come from the counter changes since the last line divided by the elapsed
            // seconds; the baselines are updated at the end.
            long gesendet = Sent - _logSent;
            long empfangen = Received - _logReceived;
            double sekunden = (DateTime.UtcNow - _lastLog).TotalSeconds;
            string extra = "";
            // Traffic details appear only with traffic sync on and a host elected; host and
            // non-host report different counters.
            if (VerkehrSyncAn && HostId != 0)
            {
                string verkehrDiag = _bridge?.VerkehrDiag.Length > 0 ? " " + _bridge.VerkehrDiag : "";
                if (!IstHost)
                {
                    string fern = AmpelnWeitAn ? $" fern={AmpelnGesendet}/{AmpelnVonMitspieler}" : "";
                    string angehalten = (_bridge?.AmpelnAngehalten ?? 0) > 0 ? $" ({_bridge.AmpelnAngehalten} von uns angehalten)" : "";
                    string still = (_bridge?.AmpelnStillGelassen ?? 0) > 0 ? $" ({_bridge.AmpelnStillGelassen}x Stillstand nicht uebernommen)" : "";
                    string fremdeKachel = (_bridge?.AmpelnFremdeKachel ?? 0) > 0 ? $" ({_bridge.AmpelnFremdeKachel} auf Kacheln, die ich nicht habe)" : "";
                    string unbekannt = (_bridge?.AmpelnUnbekannteGruppe ?? 0) > 0 ? $" (ACHTUNG {_bridge.AmpelnUnbekannteGruppe}x Gruppe unbekannt - andere Kartenfassung?)" : "";
                    extra += $"  Verkehr[Host={HostName} ampeln={AmpelnEmpfangen}/{_bridge?.AmpelnGeschrieben}{fern}{angehalten}{still}{fremdeKachel}{unbekannt} " +
                             $"ki={KiAutosEmpfangen} Uhr{UhrAbstand:+0.0;-0.0;0}s/{UhrGestellt}x" +
                             (AmpelnLiegengeblieben > 0 ? $" ({AmpelnLiegengeblieben} Pakete liegengeblieben)" : "") +
                             verkehrDiag +
                             (VerkehrProblem.Length > 0 ? " FEHLER " + VerkehrProblem : "") +
                             "]";
                }
                else
                {
                    string gelesenStill = (_bridge?.AmpelnGelesenStill ?? 0) > 0 ? $" ({_bridge.AmpelnGelesenStill} davon stehen still)" : "";
                    string entsperrt = (_bridge?.AmpelnEntsperrt ?? 0) > 0 ? $" ({_bridge.AmpelnEntsperrt} Altlasten losgelassen)" : "";
                    string riegel = (_bridge?.RiegelGriff ?? 0) > 0 ? $" riegel={_bridge.RiegelGriff}" : "";
                    string wilde = (_bridge?.AmpelnWilderZeiger ?? 0) > 0 ? $" wildeZeiger={_bridge.AmpelnWilderZeiger}" : "";
                    extra += $"  Verkehr[Host=ich ampeln={AmpelnGesendet}{gelesenStill}{entsperrt} ki={KiAutosGesendet}/{_bridge?.KiAutosInWelt}{riegel}{wilde}{verkehrDiag}]";
                }
            }
            if (EchtzeitAn)
            {
                // The real-time part states whether this client sets the clock itself or rests
                // because a host sets it or single-player is active.
                extra += $"  Echtzeit[{EchtAbstand:+0.0;-0.0;0}s/{EchtGestellt}x" +
                         (EchtzeitZustaendig(true, UhrSyncAn, IstHost || Einzel, !Einzel && HostId != 0, Einzel) ? "" : Einzel ? " ruht im Singleplayer" : " ruht, der Host stellt") +
                         "]";
            }
            if (Local is BusState ort)
            {
                extra += $"  L(k{ort.Kachel} {ort.X:F0},{ort.Z:F0})";
            }
            if (Local is BusState gesendeter)
            {
                extra += $"  Send[Linie='{gesendeter.MatrixLinie}' Nr={gesendeter.MatLinieComplex:F0}/{gesendeter.MatLinieSuffix:F0} Ziel#{gesendeter.MatTermIdx:F0} Text='{gesendeter.MatrixTerm1}' {_bridge.Zielanzeige} Hof='{gesendeter.HofName}' Quelle='{_bridge.MatrixQuelle}']  {_bridge.Textquellen}";
            }
            if (FirstRemote is BusState erster)
            {
                extra += $"  Recv[Fassung={BusState.FassungText(erster.Fassung)} Linie='{erster.MatrixLinie}' Nr={erster.MatLinieComplex:F0}/{erster.MatLinieSuffix:F0} Ziel#{erster.MatTermIdx:F0} Hof='{erster.HofName}']";
            }
            extra += $"  ApplyMax {_bridge.ApplyMaxMs:F0}ms  AvatarMatrix['{_bridge.AvatarReadback}']  {_bridge.HofProbe}  {_bridge.SchedProbe}  {_bridge.VorratProbe}  {_bridge.TuerDiag}  {_bridge.TuerQuelle}  {_bridge.TrailerDiag}";
            extra += $"  {_bridge.AvatarLightDiag}  {_bridge.MatrixDiag}  {_bridge.KlimaProbe}";
            extra += "  " + FunkDiag;
            if (_bridge.FahrstilDiag.Length > 0) extra += "  " + _bridge.FahrstilDiag;
            if (_bridge.TempoDiag.Length > 0) extra += "  " + _bridge.TempoDiag;
            if (_bridge.SchildDiag.Length > 0) extra += $"  {_bridge.SchildDiag} n={_bridge.Tafeln.Length}  {SchilderLeinwand.Lage}";

            bool? welt = _bridge.HatWeltkoordinaten;
            extra += $"  Kachel[{_bridge.KachelX:F1}x{_bridge.KachelZ:F1}m" +
                     (welt == false ? " fest" : welt == true ? " welt" : " ?") +
                     $" n={_bridge.KachelMessungenX}/{_bridge.KachelMessungenZ}" +
                     (_bridge.KachelGespiegeltX ? " X<-Z" : _bridge.KachelGespiegeltZ ? " Z<-X" : "") +
                     (_bridge.KachelVonFremdX || _bridge.KachelVonFremdZ ? " von[" + _bridge.KachelQuelleFremd + "]" : "") +
                     (_bridge.KachelVerworfen.Length > 0 ? " verworfen: " + _bridge.KachelVerworfen : "") +
                     (_bridge.AvatarOrtung ? " avatar" : _bridge.AbsOrtung ? " abs" : " kachel") +
                     (_bridge.WeltKoordinaten ? " Weltkoordinaten" : "") +
                     "]";

            string fremdRepaint = FirstRemote.HasValue ? FirstRemote.Value.RepaintFile ?? "" : "";
            extra += $"  Repaint[send='{_bridge.LocalRepaint}' via {_bridge.RepaintSendeWeg} {_bridge.RepaintIndexDiag} | recv='{fremdRepaint}' | {_bridge.RepaintStatus}]";
            // TeileLesenUndLoeschen runs in both branches, so the timing parts reset every line;
            // the text is logged only when a pass took more than 15 ms.
            if (_bridge.ApplyMaxMs > 15)
                extra += "  " + _bridge.TeileLesenUndLoeschen();
            else
                _bridge.TeileLesenUndLoeschen();
            // ApplyMaxMs is reset so each line shows the worst pass of its own interval.
            _bridge.ApplyMaxMs = 0;
            if (Avatar.WheelDiag.Length > 0) extra += "  " + Avatar.WheelDiag;
            if (Avatar.KiDiag.Length > 0) extra += "  " + Avatar.KiDiag;
            if (_bridge.BusDiag.Length > 0) extra += "  " + _bridge.BusDiag;
            if (_bridge.VspDiag.Length > 0) extra += "  " + _bridge.VspDiag;
            // One-shot diagnostics (Riegel, Find, Spawn, camera) are cleared after being written,
            // so each appears in one line only.
            if (_bridge.RiegelDiag.Length > 0)
            {
                extra += "  " + _bridge.RiegelDiag;
                _bridge.RiegelDiag = "";
            }
            if (_bridge.FindDiag.Length > 0)
            {
                extra += "  " + _bridge.FindDiag;
                _bridge.FindDiag = "";
            }
            if (_bridge.SpawnDiag.Length > 0)
            {
                extra += "  " + _bridge.SpawnDiag;
                _bridge.SpawnDiag = "";
            }
            if (Bridge.KameraDiag.Length > 0)
            {
                extra += "  " + Bridge.KameraDiag;
                Bridge.KameraDiag = "";
            }
            if (_bridge.TuerTor.Length > 0) extra += "  " + _bridge.TuerTor;
            if (FirstRemote is BusState fernOrt)
            {
                extra += $"  R(k{fernOrt.Kachel} {fernOrt.X:F0},{fernOrt.Z:F0})";
            }
            // The own bus path is logged as a separate line only when it changes.
            if (Local.HasValue && Local.Value.BusPath.Length > 0 && !string.Equals(Local.Value.BusPath, _busGemeldet, StringComparison.OrdinalIgnoreCase))
            {
                _busGemeldet = Local.Value.BusPath;
                _log?.Line("Eigener Bus: " + _busGemeldet);
            }
            if (Local.HasValue) extra += "  Bus[ich=" + Local.Value.BusPath;
            if (FirstRemote.HasValue) extra += (Local.HasValue ? "  " : "  Bus[") + "mitspieler=" + FirstRemote.Value.BusPath;
            if (Local.HasValue || FirstRemote.HasValue) extra += "]";

            // The status tick also drives memory measurement and BildHelfer. Performance, radio
            // and plugin-log lines follow every 30 s while an OMSI process is known.
            OmsiSpeicherMessen();
            BildHelfer.Takt();
            if (_omsiProc != null && (DateTime.UtcNow - _leistungZuletzt).TotalSeconds >= 30)
            {
                _leistungZuletzt = DateTime.UtcNow;
                string leistung = _leistung.Messen(_omsiProc);
                if (leistung != null) _log?.Line(leistung);
                if (_funk != null && _funk.Empfangen + _funk.Gesendet != _funkZaehlerZuletzt)
                {
                    _funkZaehlerZuletzt = _funk.Empfangen + _funk.Gesendet;
                    _log?.Line("Funk: " + _funk.Diag());
                }
                try
                {
                    foreach (string zeile in Diagnostics.PluginProtokollNeu()) _log?.Line(zeile);
                }
                catch { }
            }
            if (_bridge.SitzDiag.Length > 0) extra += "  " + _bridge.SitzDiag;
            if (_bridge.LenkDiag.Length > 0) extra += "  " + _bridge.LenkDiag;
            if (_bridge.UmlaufDiag.Length > 0) extra += "  " + _bridge.UmlaufDiag;
            if (_bridge.HalteDiag.Length > 0) extra += "  " + _bridge.HalteDiag;
            if (_bridge.AbsDiag.Length > 0) extra += "  " + _bridge.AbsDiag;
            if (_bridge.PaxDiag.Length > 0) extra += "  " + _bridge.PaxDiag;
            if (_bridge.TicketDiag.Length > 0) extra += "  " + _bridge.TicketDiag;
            if (_bridge.TicketPackDiag.Length > 0) extra += "  " + _bridge.TicketPackDiag;
            if (_bridge.GeisterDiag.Length > 0) extra += "  " + _bridge.GeisterDiag;
            if (_omsiMb > 0)
            {
                extra += $"  Omsi[{_omsiMb} MB, Spitze {_omsiMaxMb} MB" +
                         (_omsiVmMb > 0 ? $" | Adressraum {_omsiVmMb} von {Adressraum.GrenzeMb} MB, Spitze {_omsiVmMaxMb}" : "") +
                         (_omsiFreiMb >= 0 ? $", groesstes freies Stueck {_omsiFreiMb} MB (kleinstes {_omsiFreiMinMb})" : "") +
                         "]";
            }
            extra += "  " + SelbstSpeicher();
            // Contact, room and rate checks use the same interval figures as the line itself.
            KontaktPruefen(empfangen > 0, gesendet > 0);
            RaumPruefen();
            double applyProSek = (_applyCount - _applyCountLog) / sekunden;
            TaktPruefen(gesendet / sekunden, applyProSek);
            _log?.Line($"sende {gesendet / sekunden:F0}/s  empfange {empfangen / sekunden:F0}/s  " +
                       $"apply {applyProSek:F0}/s (maxLuecke {_applyMaxGap:F0}ms)  " +
                       $"Puffer {_link?.CurrentDelayMs ?? 0}ms (Luecke {_link?.BeobachteteLuecke ?? 0L}ms)  " +
                       $"Lesen {ReadMs:F0}ms (best {MinReadMs:F0})  [{_bridge.ReadBreakdown}]  " +
                       $"Spieler {PlayerCount}  Avatare {AvatarsReady}  Spawn: {SpawnState}{extra}  Hupe[{_bridge.HornDump}]");
            string probe = _bridge.MatrixProbe;
            if (probe.Length > 0 && probe != _lastMatrixProbe)
            {
                _lastMatrixProbe = probe;
                _log?.Line("MatrixVars: " + probe);
            }
            // Resets the per-interval baselines; this must follow the line so the next interval
            // starts from the current counters.
            _bridge.ResetBreakdown();
            _applyCountLog = _applyCount;
            _applyMaxGap = 0;
            _logSent = Sent;
            _logReceived = Received;
            _lastLog = DateTime.UtcNow;
            // Once OMSI has gone, a leftover permissions message (recognised by RechteKopf) is
            // replaced with a pointer to the crash report.
            if (_omsiGoneReported && (Problem ?? "").StartsWith(RechteKopf, StringComparison.Ordinal))
            {
                Problem = "OMSI wurde beendet - siehe Absturzbericht.";
            }
            // Problems are logged only when the text changes.
            if (_lastProblemLogged != Problem && !string.IsNullOrEmpty(Problem))
            {
                _log?.Line("Problem: " + Problem);
                _lastProblemLogged = Problem;
            }
            // Process loss is also checked here by name, independently of the bridge's OmsiBeendet
            // flag; OmsiVerschwunden itself runs once per session.
            if (OmsiAttached && Process.GetProcessesByName("Omsi").Length == 0)
            {
                OmsiVerschwunden();
            }
        }

        public List<(string, string, string, string, int)> PlayerInfos()
        {
            List<(string, string, string, string, int)> liste = new List<(string, string, string, string, int)>();
            BusState? lokal = Local;
            // The own row comes first, marked "(du)", but only while attached and with a state;
            // remote rows use FreshPlayers(false), with "Fahrer" for blank names.
            if (OmsiAttached && lokal.HasValue)
            {
                BusState ich = lokal.Value;
                string ziel = (ich.MatrixTerm1 + " " + ich.MatrixTerm2).Trim();
                liste.Add((LocalName + " (du)", ich.MatrixLinie ?? "", ziel, ich.Kurs ?? "", ich.DelaySec));
            }
            if (_link == null) return liste;
            foreach (BusState p in _link.FreshPlayers(false))
            {
                string ziel = (p.MatrixTerm1 + " " + p.MatrixTerm2).Trim();
                liste.Add((string.IsNullOrWhiteSpace(p.Name) ? "Fahrer" : p.Name, p.MatrixLinie ?? "", ziel, p.Kurs ?? "", p.DelaySec));
            }
            return liste;
        }

        public List<(string, int, double)> FunkPlayers()
        {
            List<(string, int, double)> liste = new List<(string, int, double)>();
            if (_link == null) return liste;
            BusState? lokal = Local;
            bool ortBekannt = lokal.HasValue;
            double x = 0;
            double z = 0;
            if (ortBekannt)
            {
                // Positions are flattened to metres with 300 m per tile step, e.g. tile 2 with X
                // 50 gives 650. Distances are in km, and -1 when the own position is unknown.
                x = lokal.Value.Gx * 300d + lokal.Value.X;
                z = lokal.Value.Gy * 300d + lokal.Value.Z;
            }
            foreach (BusState p in _link.FreshPlayers(false))
            {
                double km = -1;
                if (ortBekannt)
                {
                    double dx = p.Gx * 300d + p.X - x;
                    double dz = p.Gy * 300d + p.Z - z;
                    km = Math.Sqrt(dx * dx + dz * dz) / 1000d;
                }
                liste.Add((string.IsNullOrWhiteSpace(p.Name) ? "Fahrer" : p.Name, p.WagenNr, km));
            }
            return liste;
        }

        public HashSet<string> FahrendeNamen()
        {
            HashSet<string> namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_link == null) return namen;
            foreach (BusState p in _link.FreshPlayers(false))
            {
                // Only players with both a bus path and a name count as driving; names compare
                // case-insensitively.
                if (!string.IsNullOrWhiteSpace(p.BusPath) && !string.IsNullOrWhiteSpace(p.Name)) namen.Add(p.Name);
            }
            return namen;
        }

        public List<string> FunkSprecher()
        {
            List<string> namen = new List<string>();
            if (_funk == null || _link == null) return namen;
            // Maps the radio's current speaker ids to names; speakers missing from the fresh
            // player list are left out.
            List<uint> sprecher = _funk.Sprecher();
            if (sprecher.Count == 0) return namen;
            foreach (BusState p in _link.FreshPlayers(false))
            {
                if (sprecher.Contains(p.PlayerId)) namen.Add(string.IsNullOrWhiteSpace(p.Name) ? "Fahrer" : p.Name);
            }
            return namen;
        }

        public List<Mitfahrer> Mitspieler()
        {
            List<Mitfahrer> liste = new List<Mitfahrer>();
            BusState? lokal = Local;
            // Same sources as PlayerInfos, plus company and short bus name. The own row has
            // distance -1 and Ich set.
            if (OmsiAttached && lokal.HasValue)
            {
                BusState ich = lokal.Value;
                liste.Add(new Mitfahrer(LocalName, ich.Betrieb ?? "", BusKurz(ich.BusPath), ich.MatrixLinie ?? "", (ich.MatrixTerm1 + " " + ich.MatrixTerm2).Trim(), -1, true));
            }
            if (_link == null) return liste;
            bool ortBekannt = lokal.HasValue;
            double x = 0;
            double z = 0;
            if (ortBekannt)
            {
                x = lokal.Value.Gx * 300d + lokal.Value.X;
                z = lokal.Value.Gy * 300d + lokal.Value.Z;
            }
            foreach (BusState p in _link.FreshPlayers(false))
            {
                double km = -1;
                if (ortBekannt)
                {
                    double dx = p.Gx * 300d + p.X - x;
                    double dz = p.Gy * 300d + p.Z - z;
                    km = Math.Sqrt(dx * dx + dz * dz) / 1000d;
                }
                liste.Add(new Mitfahrer(string.IsNullOrWhiteSpace(p.Name) ? "Fahrer" : p.Name, p.Betrieb ?? "", BusKurz(p.BusPath), p.MatrixLinie ?? "", (p.MatrixTerm1 + " " + p.MatrixTerm2).Trim(), km, false));
            }
            return liste;
        }

        public static string BusKurz(string pfad)
        {
            // Takes the file name after the last slash or backslash, strips ".bus" and turns
            // underscores into spaces, e.g. "vehicles/My_Bus/My_Bus.bus" gives "My Bus".
            if (string.IsNullOrWhiteSpace(pfad)) return "";
            string name = pfad.Replace('/', '\\');
            int schnitt = name.LastIndexOf('\\');
            if (schnitt >= 0) name = name.Substring(schnitt + 1);
            if (name.EndsWith(".bus", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            return name.Replace('_', ' ').Trim();
        }

        public string AktuelleKarte => Local?.MapName ?? "";

        public int TarifMittelCent => _bridge?.TicketPackMittelCent ?? 0;

        public string TarifText => _bridge?.TicketPackTarif ?? "";

        public long KasseCent
        {
            get
            {
                // In openOMSI mode the money comes from the openOMSI till, otherwise from the
                // bridge.
                if (!OpenOmsi) return _bridge?.KasseCent ?? 0L;
                return _ooKasse.Cent;
            }
        }

        public string VerkaufName
        {
            get
            {
                if (!OpenOmsi) return _bridge?.VerkaufName ?? "";
                OpenOmsiStand stand = _ooStand;
                if ((stand?.KasseName ?? "").Length > 0) return stand.KasseName;
                if (!_ooKasse.Frisch) return "";
                if (_ooKasse.LetzteScheine <= 1) return Loc.T("");
                return string.Format(Loc.T("{0} Fahrscheine verkauft"), _ooKasse.LetzteScheine);
            }
        }

        public long VerkaufCent
        {
            get
            {
                if (!OpenOmsi) return _bridge?.VerkaufCent ?? 0L;
                OpenOmsiStand stand = _ooStand;
                // A named till item with a price gives that price in cents, e.g. 2.7 gives 270.
                // Otherwise the last counted sale is returned while it is still fresh.
                if (stand != null && (stand.KasseName ?? "").Length > 0 && !double.IsNaN(stand.KassePreis))
                    return (long)Math.Round(stand.KassePreis * 100d);
                if (!_ooKasse.Frisch) return 0;
                return _ooKasse.LetzterCent;
            }
        }

        public bool VerkaufAnDerKasse
        {
            get
            {
                if (!OpenOmsi) return _bridge?.VerkaufAnDerKasse ?? false;
                return (_ooStand?.KasseName ?? "").Length > 0 || _ooKasse.Frisch;
            }
        }

        public int UnklareFahrgaeste => _bridge?.UnklareFahrgaeste ?? 0;

        public (long, int) KasseNehmen()
        {
            (long, int) genommen;
            if (OpenOmsi)
            {
                genommen = _ooKasse.Nehmen();
            }
            else
            {
                Bridge bridge = _bridge;
                genommen = bridge == null ? (0L, 0) : bridge.KasseNehmen();
            }
            // The taken amount is added to the session total under _kasseGesamtSchloss;
            // KasseZurueck subtracts it again and hands it back to the source.
            lock (_kasseGesamtSchloss)
            {
                _kasseGenommenCent += genommen.Item1;
                _kasseGenommenScheine += genommen.Item2;
            }
            return genommen;
        }

        public void KasseZurueck(long cent, int scheine)
        {
            lock (_kasseGesamtSchloss)
            {
                _kasseGenommenCent -= cent;
                _kasseGenommenScheine -= scheine;
            }
            if (OpenOmsi)
            {
                _ooKasse.Zurueck(cent, scheine);
                return;
            }
            _bridge?.KasseZurueck(cent, scheine);
        }

        public (long, int) KasseGesamt
        {
            get
            {
                lock (_kasseGesamtSchloss)
                {
                    // Total = everything already taken plus what is still in the current till.
                    if (OpenOmsi)
                        return (_kasseGenommenCent + _ooKasse.Cent, _kasseGenommenScheine + _ooKasse.Scheine);
                    return (_kasseGenommenCent + (_bridge?.KasseCent ?? 0L), _kasseGenommenScheine + (_bridge?.KasseFahrscheine ?? 0));
                }
            }
        }

        /// <summary>
        /// Till functions are offered only while neoOMSI is not active.
        /// </summary>
        public bool KasseMoeglich => !NeoOmsiAktiv;

        public int FahrgaesteBedient => _bridge?.FahrgaesteBedient ?? 0;

        private void EinzelWache()
        {
            // Called on every SendLoop pass in single-player. The cheap steps run each time,
            // memory checks once a second, performance every 30 s and the summary line every 60 s.
            LetztenStandMerken();
            try { FahrwegHalteNachfuehren(); }
            catch { }
            DateTime jetzt = DateTime.UtcNow;
            if ((jetzt - _einzelSekunde).TotalSeconds < 1) return;
            _einzelSekunde = jetzt;
            OmsiSpeicherMessen();
            if (_omsiProc != null && (jetzt - _leistungZuletzt).TotalSeconds >= 30)
            {
                _leistungZuletzt = jetzt;
                string leistung = _leistung.Messen(_omsiProc);
                if (leistung != null) _log?.Line(leistung);
                try
                {
                    foreach (string zeile in Diagnostics.PluginProtokollNeu()) _log?.Line(zeile);
                }
                catch { }
            }
            if ((jetzt - _einzelZeile).TotalSeconds < 60) return;
            _einzelZeile = jetzt;
            string text = "allein: Karte=" + (_letzteKarte.Length > 0 ? _letzteKarte : "-") + "  Bus=" + (_letzterBus.Length > 0 ? _letzterBus : "-");
            if (_omsiMb > 0)
            {
                text += $"  Omsi[{_omsiMb} MB, Spitze {_omsiMaxMb} MB" +
                        (_omsiVmMb > 0 ? $" | Adressraum {_omsiVmMb} von {Adressraum.GrenzeMb} MB, Spitze {_omsiVmMaxMb}" : "") +
                        (_omsiFreiMb >= 0 ? $", groesstes freies Stueck {_omsiFreiMb} MB (kleinstes {_omsiFreiMinMb})" : "") +
                        "]";
            }
            if (_bridge != null)
            {
                if (_bridge.UmlaufDiag.Length > 0) text += "  " + _bridge.UmlaufDiag;
                if (_bridge.HalteDiag.Length > 0) text += "  " + _bridge.HalteDiag;
            }
            text += "  " + SelbstSpeicher();
            _log?.Line(text);
        }

        private void MitspielerDazugekommen(string name)
        {
            DateTime jetzt = DateTime.UtcNow;
            // No sound for players seen within 10 s of connecting, when the "beitritt_ton" setting
            // is "off", or within 1.5 s of the previous sound.
            bool warSchonDa = (jetzt - _verbundenSeit).TotalSeconds < 10;
            _log?.Line("Mitspieler dazugekommen: " + (name.Length > 0 ? name : "(ohne Namen)") + (warSchonDa ? " (war schon da, kein Ton)" : ""));
            if (warSchonDa) return;
            if (Settings.Get("beitritt_ton", "on").Equals("off", StringComparison.OrdinalIgnoreCase)) return;
            if ((jetzt - _letzterBeitrittston).TotalSeconds < 1.5) return;
            _letzterBeitrittston = jetzt;
            Piepton.Beitritt();
        }

        private void LetztenStandMerken()
        {
            // Keeps the last non-blank map and bus, so the crash report and summary lines can name
            // them after Local has become null.
            if (!(Local is BusState ich)) return;
            if (!string.IsNullOrWhiteSpace(ich.MapName)) _letzteKarte = ich.MapName;
            if (!string.IsNullOrWhiteSpace(ich.BusPath)) _letzterBus = ich.BusPath;
        }

        public uint[] FahrwegHalte()
        {
            return _fahrwegHalte;
        }

        private Bridge.Kopfangaben MitErsatzEntfernung(Bridge.Kopfangaben kopf)
        {
            if (_bridge != null && _bridge.Datum > 0) Fahrweg.ChronoDatum = _bridge.Datum;
            // Only fills HaltWeit when the header has a next stop but no distance. The map's
            // Fahrweg is loaded in the background and used only once it is ready.
            if (kopf.HaltWeit.Length > 0 || kopf.NaechsterHalt.Length == 0) return kopf;
            try
            {
                string karte = AktuelleKarte ?? "";
                if (karte.Length == 0) return kopf;
                Fahrweg.ImHintergrundLaden(karte);
                Fahrweg fahrweg = Fahrweg.WennGeladen(karte);
                uint halt = NaechsterHalt();
                BusState? lokal = Local;
                if (fahrweg == null || halt == 0 || !lokal.HasValue) return kopf;
                (double, double)? haltOrt = fahrweg.HaltOrt(halt);
                if (!haltOrt.HasValue) return kopf;
                (double hx, double hz) = haltOrt.Value;
                // Straight-line distance from bus to stop using Fahrweg's tile size; NaN or more
                // than 100 km is dropped. Below 1 km it is rounded to 10 m (347 m gives "≈ 350
                // m"); from 1 km on it is shown in tenths (1234 m gives "≈ 1.2 km", with the
                // current culture's decimal separator).
                double x = lokal.Value.Gx * fahrweg.KachelGroesse + lokal.Value.X;
                double z = lokal.Value.Gy * fahrweg.KachelGroesse + lokal.Value.Z;
                double weit = Math.Sqrt((hx - x) * (hx - x) + (hz - z) * (hz - z));
                if (double.IsNaN(weit) || weit > 100000) return kopf;
                string text = weit >= 1000
                    ? (weit / 1000).ToString("0.0") + " km"
                    : ((int)Math.Round(weit / 10) * 10).ToString() + " m";
                Bridge.Kopfangaben mitWeite = kopf;
                // with makes a copy, so the header passed in stays unchanged.
                mitWeite = mitWeite with { HaltWeit = "≈ " + text };
                return mitWeite;
            }
            catch
            {
                return kopf;
            }
        }

        public uint NaechsterHalt()
        {
            BusState? lokal = Local;
            // 0 means no valid next stop.
            if (!lokal.HasValue || !lokal.Value.HaltGueltig || lokal.Value.HaltIDCode <= 0) return 0;
            return (uint)lokal.Value.HaltIDCode;
        }

        public IReadOnlyDictionary<uint, int[]> FahrwegAbfahrten()
        {
            return _fahrwegAbfahrten;
        }

        private void AbfahrtenNachfuehren(BusState? me, int trip)
        {
            // Without a state, a trip or a bridge, the departure map is emptied once; later calls
            // under the same condition do nothing.
            if (!me.HasValue || trip < 0 || _bridge == null)
            {
                if (_abfahrtSchluessel.Length > 0 || _fahrwegAbfahrten.Count > 0)
                {
                    _abfahrtSchluessel = "";
                    _abfahrtVersuch = "";
                    _fahrwegAbfahrten = new Dictionary<uint, int[]>();
                }
                return;
            }
            BusState ich = me.Value;
            // The key is "line|tour|entry|trip". An unchanged key returns at once, and a failed
            // attempt for the same key is retried after 10 s at the earliest.
            string schluessel = ich.SchedLine.ToString() + "|" + ich.SchedTour.ToString() + "|" + ich.SchedTourEntry.ToString() + "|" + trip.ToString();
            if (schluessel == _abfahrtSchluessel) return;
            long jetzt = Environment.TickCount64;
            if (schluessel == _abfahrtVersuch && jetzt - _abfahrtVersuchMs < 10000) return;
            _abfahrtVersuch = schluessel;
            _abfahrtVersuchMs = jetzt;
            Dictionary<uint, int[]> abfahrten = _bridge.FahrtAbfahrten(ich.SchedLine, ich.SchedTour, ich.SchedTourEntry, trip);
            _fahrwegAbfahrten = abfahrten;
            // Only a non-empty result fixes the key, so empty results keep being retried every 10
            // s.
            if (abfahrten.Count > 0)
            {
                _abfahrtSchluessel = schluessel;
                // The earliest departure, in seconds of the day, is logged as hh:mm, e.g. 27000
                // gives 07:30.
                int frueheste = abfahrten.Values.SelectMany(z => z).DefaultIfEmpty(-1).Min();
                try
                {
                    LogZeile($"Abfahrten {schluessel}: {abfahrten.Count} Halte, frueheste {frueheste / 3600:00}:{frueheste / 60 % 60:00}");
                }
                catch { }
            }
        }

        private void FahrwegHalteNachfuehren()
        {
            BusState? lokal = Local;
            // The trip is -1 without a bus or without a schedule line.
            int trip = lokal.HasValue && lokal.Value.SchedLine >= 0 ? lokal.Value.SchedTrip : -1;
            try { AbfahrtenNachfuehren(lokal, trip); }
            catch { }
            long jetzt = Environment.TickCount64;
            // Stops are reloaded when the trip changes, or every 10 s while a valid trip still has
            // no stops.
            bool nochmal = trip >= 0 && _fahrwegHalte.Length == 0 && !(jetzt - _fahrwegVersuchMs < 10000);
            if (trip == _fahrwegTrip && !nochmal) return;
            _fahrwegTrip = trip;
            _fahrwegVersuchMs = jetzt;
            _fahrwegHalte = trip >= 0 && _bridge != null ? _bridge.FahrtHalte(trip) : Array.Empty<uint>();
            Bridge.FahrtSpurDaten spur = _bridge?.FahrtSpur;
            // The bridge's track data is used only when it belongs to the same trip and has one
            // entry per stop.
            _fahrwegSpur = spur != null && spur.Trip == trip && spur.Eintraege.Length == _fahrwegHalte.Length ? spur : null;
        }

        public (string, int[])? FahrwegSpur()
        {
            Bridge.FahrtSpurDaten spur = _fahrwegSpur;
            // Without track data, openOMSI mode falls back to the trip name with an empty entry
            // list.
            if ((object)spur != null) return (spur.Track, spur.Eintraege);
            if (OpenOmsi)
            {
                OpenOmsiStand stand = _ooStand;
                if (stand != null && stand.Dienst)
                {
                    string name = stand.FahrtName;
                    if (name != null && name.Length > 0) return (name, Array.Empty<int>());
                }
            }
            return null;
        }

        public List<KartenPunkt> KartenPunkte()
        {
            List<KartenPunkt> punkte = new List<KartenPunkt>();
            // Map coordinates use the loaded Fahrweg tile size for the current map.
            double kachel = Fahrweg.KachelGroesseWennGeladen(AktuelleKarte ?? "");
            BusState? lokal = Local;
            if (lokal.HasValue)
            {
                BusState ich = lokal.Value;
                punkte.Add(new KartenPunkt(string.IsNullOrWhiteSpace(ich.Name) ? "Ich" : ich.Name, ich.WagenNr, ich.MatrixLinie ?? "", ich.Kurs ?? "", ich.DelaySec,
                    ich.Gx * kachel + ich.X, ich.Gy * kachel + ich.Z, true, ich.OpenOmsi, ich.NeoOmsi));
            }
            if (_link != null)
            {
                foreach (BusState p in _link.FreshPlayers(false))
                {
                    punkte.Add(new KartenPunkt(string.IsNullOrWhiteSpace(p.Name) ? "Fahrer" : p.Name, p.WagenNr, p.MatrixLinie ?? "", p.Kurs ?? "", p.DelaySec,
                        p.Gx * kachel + p.X, p.Gy * kachel + p.Z, false, p.OpenOmsi, p.NeoOmsi));
                }
            }
            return punkte;
        }

        public List<string> ListVehicles()
        {
            // Placeholder lines are returned instead of an empty list, so a caller always has
            // something to show.
            if (_bridge == null || !OmsiAttached) return new List<string> { "  Erst verbinden." };
            List<string> fahrzeuge = _bridge.ListVehicles();
            if (fahrzeuge.Count <= 0) return new List<string> { "  Keine Fahrzeuge gefunden." };
            return fahrzeuge;
        }

        public bool OmsiReady => OmsiAttached && _bridge != null;

        public List<Bridge.RepaintOption> RepaintOptions()
        {
            return _bridge?.RepaintOptions() ?? new List<Bridge.RepaintOption>();
        }

        public int CurrentRepaintFs => _bridge?.CurrentRepaintFs ?? -1;

        public void SetRepaint(int fs)
        {
            _bridge?.RequestRepaint(fs);
        }

        public string RepaintStatus => _bridge?.RepaintStatus ?? "";

        public static string OmsiFehlerText(Exception ex)
        {
            string meldung = (ex.Message ?? "").Trim();
            // Access-denied errors are recognised by exception type and by English or German
            // message text.
            bool rechte = ex is UnauthorizedAccessException
                          || meldung.Contains("Access to the path is denied", StringComparison.OrdinalIgnoreCase)
                          || meldung.Contains("Zugriff auf den Pfad", StringComparison.OrdinalIgnoreCase)
                          || meldung.Contains("Access is denied", StringComparison.OrdinalIgnoreCase);
            // Plugin timeouts get the plugin-specific text; if building that text fails, the
            // generic path continues.
            if (meldung.Contains("OmsiHookRPCPlugin", StringComparison.OrdinalIgnoreCase) || meldung.Contains("within 20 seconds", StringComparison.OrdinalIgnoreCase))
            {
                try { return Diagnostics.PluginFehlerText(); }
                catch { }
            }
            // Permission errors start with RechteKopf, which StatusZeileSchreiben checks by prefix
            // after OMSI has gone.
            if (!rechte) return "Keine Verbindung zu OMSI: " + meldung;
            string wer = Diagnostics.AlsAdmin()
                ? "JalbeRo laeuft als Administrator, OMSI offenbar nicht."
                : "OMSI laeuft als Administrator, JalbeRo nicht.";
            string nl = Environment.NewLine;
            return RechteKopf + nl + nl + wer + nl + nl +
                   "Das heisst fast immer: OMSI und JalbeRo laufen mit unterschiedlichen Rechten. Startet OMSI als Administrator und der Client nicht (oder umgekehrt), darf der Client die Verbindung zum OMSI-Plugin nicht oeffnen." + nl + nl +
                   "Beide gleich starten - am einfachsten beide OHNE Administrator:" + nl +
                   "  1. OMSI und den Launcher schliessen." + nl +
                   "  2. Rechtsklick auf die Verknuepfung -> Eigenschaften -> Kompatibilitaet:" + nl +
                   "     'Programm als Administrator ausfuehren' abwaehlen - bei BEIDEN." + nl +
                   "  3. Erst OMSI starten, Karte laden, in den Bus setzen, dann verbinden." + nl + nl +
                   "Bleibt es dabei, hilft ein Neustart von Windows: Manchmal haelt ein alter OMSI-Prozess die Verbindung noch offen.";
        }

        public async Task<bool> AttachOnlyAsync(string busPath)
        {
            // Reuses an attached bridge; otherwise a new bridge attaches without starting any
            // loop.
            if (OmsiAttached && _bridge != null) return true;
            _bridge = new Bridge(busPath);
            _bridge.Mitschreiben = s => _log?.Line(s);
            try
            {
                await _bridge.AttachAsync();
                OmsiAttached = true;
                Problem = "";
                return true;
            }
            catch (Exception ex)
            {
                Problem = OmsiFehlerText(ex);
                OmsiAttached = false;
                return false;
            }
        }

        private void UpdateHornAudio(List<BusState> players)
        {
            if (!Local.HasValue)
            {
                _hornAudio.Stop();
                return;
            }
            BusState ich = Local.Value;
            double naechste = double.MaxValue;
            DateTime jetzt = DateTime.UtcNow;
            HashSet<uint> nochDa = new HashSet<uint>();
            // Bit 2 of Flags marks a honking remote player. The start time is kept per player and
            // dropped once it stops, so each new honk gets a fresh 10 s allowance.
            foreach (BusState p in players)
            {
                if ((p.Flags & 2u) == 0) continue;
                nochDa.Add(p.PlayerId);
                if (!_huptSeit.ContainsKey(p.PlayerId)) _huptSeit[p.PlayerId] = jetzt;
            }
            foreach (uint id in _huptSeit.Keys.Where(k => !nochDa.Contains(k)).ToList())
            {
                _huptSeit.Remove(id);
            }
            foreach (BusState p in players)
            {
                if ((p.Flags & 2u) == 0) continue;
                if (_huptSeit.TryGetValue(p.PlayerId, out DateTime seit) && (jetzt - seit).TotalSeconds > HupeMaxSek) continue;
                // Distance from the own bus to every honking player still within its allowance;
                // the closest one counts.
                double dx = (p.Gx - ich.Gx) * 300d + (p.X - ich.X);
                double dz = (p.Gy - ich.Gy) * 300d + (p.Z - ich.Z);
                double abstand = Math.Sqrt(dx * dx + dz * dz);
                if (abstand < naechste) naechste = abstand;
            }
            if (naechste == double.MaxValue)
            {
                _hornAudio.Stop();
                return;
            }
            // The level falls linearly from 1 at 12 m to 0 at 130 m, then is squared and scaled by
            // 0.3. At 71 m the level is 0.5 and the value set is 0.075.
            float pegel = naechste <= 12 ? 1f : naechste >= 130 ? 0f : (float)((130 - naechste) / 118);
            _hornAudio.SetLevel(pegel * pegel * 0.3f);
        }

        public static bool AmpelnWeitAn => Settings.Get("ampeln_weit", "1") == "1";

        private static double AmpelnWeitAbM
        {
            get
            {
                // Unparsable, zero, negative or NaN settings fall back to 600 m; !(meter > 0) also
                // catches NaN.
                if (!double.TryParse(Settings.Get("ampeln_weit_ab_m", "600"), NumberStyles.Float, CultureInfo.InvariantCulture, out double meter) || !(meter > 0))
                    return 600;
                return meter;
            }
        }

        private void HostBestimmen(List<BusState> players)
        {
            if (_bridge == null)
            {
                HostId = 0;
                return;
            }
            // KI entries (flag 16) are skipped. Each real player adds its id and map time as a
            // candidate and its position in metres.
            float karteSek = (float)_karteUhr.Elapsed.TotalSeconds;
            List<(uint, float)> kandidaten = new List<(uint, float)>();
            List<(double, double)> mittelpunkte = new List<(double, double)>();
            List<(double, double)> fremdorte = new List<(double, double)>();
            if (Local is BusState ich)
            {
                mittelpunkte.Add((ich.Gx * 300d + ich.X, ich.Gy * 300d + ich.Z));
            }
            foreach (BusState p in players)
            {
                if ((p.Flags & 16u) != 0) continue;
                kandidaten.Add((p.PlayerId, p.KarteSek));
                (double, double) ort = (p.Gx * 300d + p.X, p.Gy * 300d + p.Z);
                mittelpunkte.Add(ort);
                fremdorte.Add(ort);
            }
            // _mittelpunkte (own plus remote) and _fremdorte reach VerkehrLoop by replacing the
            // lists, not by changing them.
            _mittelpunkte = mittelpunkte;
            _fremdorte = fremdorte;
            _hostOrt = null;
            // _hostOrt follows the host known at the start of this pass, before a possible new
            // election below.
            if (HostId != 0)
            {
                if (HostId == PlayerId && Local is BusState selbst)
                {
                    _hostOrt = (selbst.Gx * 300d + selbst.X, selbst.Gy * 300d + selbst.Z);
                }
                else
                {
                    foreach (BusState p in players)
                    {
                        if (p.PlayerId == HostId)
                        {
                            _hostOrt = (p.Gx * 300d + p.X, p.Gy * 300d + p.Z);
                            break;
                        }
                    }
                }
            }
            // VerkehrsPaket.HostWahl decides, given the current host; an unchanged result returns
            // early.
            uint neu = VerkehrsPaket.HostWahl(PlayerId, karteSek, kandidaten, HostId);
            if (neu == HostId) return;
            HostId = neu;
            // HostName defaults to the own name and is replaced when the new host is a remote
            // player.
            HostName = LocalName;
            foreach (BusState p in players)
            {
                if (p.PlayerId == neu) HostName = p.Name ?? "?";
            }
            string rolle = VerkehrSyncAn
                ? (neu == PlayerId ? "ich fuehre Uhr, Ampeln und KI-Verkehr." : "ich uebernehme seine Uhr, seine Ampeln und seinen KI-Verkehr.")
                : (neu == PlayerId ? "ich gebe die Uhr vor (Ampeln sind abgeschaltet)." : "ich uebernehme seine Uhr (Ampeln sind abgeschaltet).");
            _log?.Line($"Host ist jetzt {HostName} ({neu:X8}) - " + rolle);
            if (!VerkehrSyncAn) return;
            List<uint> alteKi;
            // A host change drops every KI avatar taken from the old host. When we become host,
            // our own traffic and lights are released.
            lock (_kiStand)
            {
                alteKi = new List<uint>(_kiStand.Keys);
                _kiStand.Clear();
            }
            if (alteKi.Count > 0) _bridge.DropPlayers(alteKi);
            if (neu == PlayerId)
            {
                _bridge.FremdverkehrAn();
                _bridge.AmpelnFreigeben();
            }
        }

        private void HostZoneLesen()
        {
            // Only a non-host with a known host reads its zone; a host without a valid zone gives
            // int.MinValue.
            if (HostId == 0 || IstHost)
            {
                HostTzMin = int.MinValue;
                return;
            }
            foreach (BusState p in _link?.FreshPlayers(false) ?? new List<BusState>())
            {
                if (p.PlayerId == HostId)
                {
                    HostTzMin = p.TzGueltig ? p.TzMin : int.MinValue;
                    return;
                }
            }
        }

        internal static bool EchtzeitZustaendig(bool echtAn, bool hostSyncAn, bool binHost, bool hostDa, bool einzel = false)
        {
            // Real-time applies only with the option on, not in single-player, and only when we
            // are host, no host exists, or host sync is off.
            return echtAn && !einzel && (binHost || !hostDa || !hostSyncAn);
        }

        private void UhrNachEchtzeit()
        {
            if (_bridge == null) return;
            if (!EchtzeitZustaendig(EchtzeitAn, UhrSyncAn, IstHost || Einzel, !Einzel && HostId != 0, Einzel)) return;
            // Runs at most every 5 s; differences of up to 2 s are not corrected.
            if (_echtUhr.IsRunning && _echtUhr.ElapsedMilliseconds < 5000) return;
            _echtUhr.Restart();
            float spiel = Local?.TagSek ?? 0f;
            if (spiel <= 0f) return;
            float echt = Atomuhr.TagSekunden(Atomuhr.Jetzt);
            float abstand = Atomuhr.TagAbstand(spiel, echt);
            EchtAbstand = abstand;
            if (abstand <= 2f) return;
            bool gestellt = _bridge.SpielzeitSetzen(echt);
            if (gestellt) EchtGestellt++;
            _log?.Line($"Echtzeit: Spiel {spiel:0}s, {(Atomuhr.Synchron ? "Atomuhr" : "Rechneruhr")} {echt:0}s (Abstand {abstand:0}s) -> " + (gestellt ? "gestellt" : "FEHLGESCHLAGEN"));
        }

        private void UhrNachHost()
        {
            // Non-hosts only, every 5 s. The difference wraps around midnight: host 100 s and own
            // 86300 s differ by 86200, folded to 200 s.
            if (!UhrSyncAn || _bridge == null || IstHost || HostId == 0) return;
            if (_uhrUhr.ElapsedMilliseconds < 5000) return;
            _uhrUhr.Restart();
            BusState? host = null;
            foreach (BusState p in _link?.FreshPlayers(false) ?? new List<BusState>())
            {
                if (p.PlayerId == HostId) host = p;
            }
            if (!host.HasValue || host.Value.TagSek <= 0f) return;
            float hostZeit = host.Value.TagSek;
            float eigene = Local?.TagSek ?? 0f;
            if (eigene <= 0f) return;
            float abstand = Math.Abs(hostZeit - eigene);
            if (abstand > 43200f) abstand = 86400f - abstand;
            if (abstand <= 2f)
            {
                UhrAbstand = abstand;
                return;
            }
            // The delay since the host's send stamp, clamped at 0 and dropped above 5 s, is added;
            // the target wraps at 86400.
            float laufzeit = Math.Max(0f, (Environment.TickCount64 - host.Value.SendMs) / 1000f);
            if (laufzeit > 5f) laufzeit = 0f;
            float ziel = (hostZeit + laufzeit) % 86400f;
            bool gestellt = _bridge.SpielzeitSetzen(ziel);
            UhrAbstand = abstand;
            UhrGestellt++;
            _log?.Line($"Uhr: eigene {eigene:0}s, Host {hostZeit:0}s (Abstand {abstand:0,0}s) -> " + (gestellt ? "gestellt" : "FEHLGESCHLAGEN"));
        }

        internal static float KiMischung(long zeigeZeit, long altTick, long neuTick)
        {
            // A zero or negative span gives 1. Otherwise the factor is 0 at or before the old
            // sample, linear between the samples, and extrapolated at most 600 ms beyond. Example
            // with old 0 and new 100: show 50 gives 0.5, show 250 gives 2.5, show 1000 gives 1 +
            // 600/100 = 7.
            long spanne = neuTick - altTick;
            if (spanne <= 0) return 1f;
            if (zeigeZeit <= altTick) return 0f;
            if (zeigeZeit < neuTick) return (float)(zeigeZeit - altTick) / spanne;
            long voraus = zeigeZeit - neuTick;
            if (voraus > KiVorausMs) voraus = KiVorausMs;
            return 1f + (float)voraus / spanne;
        }

        internal static bool EigenerVerkehrWeg(bool kiSyncAn, long seitLetzterLieferungMs)
        {
            // Own traffic counts as replaced only while KI sync is on and a delivery arrived less
            // than 4 s ago.
            return kiSyncAn && seitLetzterLieferungMs < 4000;
        }

        private void KiAutosEinmischen(List<BusState> players)
        {
            // Only for non-hosts with a host. A car without a sample for 900 ms is hidden once; a
            // car with a single sample shows it unchanged; otherwise it is interpolated.
            if (HostId == 0 || IstHost) return;
            long jetzt = Environment.TickCount64;
            List<(uint, KiSpur)> versteckt = null;
            lock (_kiStand)
            {
                foreach (KeyValuePair<uint, KiSpur> eintrag in _kiStand)
                {
                    KiSpur spur = eintrag.Value;
                    if (jetzt - spur.NeuTick >= KiFrischMs)
                    {
                        if (!spur.Versteckt)
                        {
                            _bridge.KiAvatarVerstecken(eintrag.Key);
                            spur.Versteckt = true;
                            if (versteckt == null) versteckt = new List<(uint, KiSpur)>();
                            versteckt.Add((eintrag.Key, spur));
                        }
                    }
                    else if (!spur.HatAlt)
                    {
                        players.Add(spur.Neu);
                    }
                    else
                    {
                        // The span prefers the host's send stamps and falls back to local receive
                        // ticks; spans outside 1..3000 ms show the newest sample unchanged.
                        long abstand = spur.NeuSend != 0 && spur.AltSend != 0 ? spur.NeuSend - spur.AltSend : spur.NeuTick - spur.AltTick;
                        if (abstand <= 0 || abstand > 3000)
                        {
                            players.Add(spur.Neu);
                        }
                        else
                        {
                            // Display time relative to the old sample, 60 ms behind: taken either
                            // from the newest send stamp plus local time since receipt, or from
                            // the clock offset.
                            long zeige = (double.IsNaN(_kiVersatz)
                                ? spur.NeuSend + (jetzt - spur.NeuTick) - KiPufferMs
                                : (long)(jetzt - _kiVersatz) - KiPufferMs) - spur.AltSend;
                            players.Add(RemoteSlot.Interp(spur.Alt, spur.Neu, KiMischung(zeige, 0, abstand), abstand));
                        }
                    }
                }
            }
            // KiSpur is a struct, so Versteckt was set on a copy. It is written back under the
            // lock, and only for cars still present.
            if (versteckt != null)
            {
                lock (_kiStand)
                {
                    foreach ((uint id, KiSpur spur) in versteckt)
                    {
                        if (_kiStand.ContainsKey(id)) _kiStand[id] = spur;
                    }
                }
            }
        }

        private void KiVeraltetAbraeumen()
        {
            // A car without a sample for 12 s is removed from _kiStand, and its avatar is dropped
            // outside the lock.
            long jetzt = Environment.TickCount64;
            List<uint> weg = null;
            lock (_kiStand)
            {
                foreach (KeyValuePair<uint, KiSpur> eintrag in _kiStand)
                {
                    if (jetzt - eintrag.Value.NeuTick >= KiWegMs)
                    {
                        if (weg == null) weg = new List<uint>();
                        weg.Add(eintrag.Key);
                    }
                }
                if (weg != null)
                {
                    foreach (uint id in weg) _kiStand.Remove(id);
                }
            }
            if (weg != null) _bridge?.DropPlayers(weg);
        }

        private BusState AlsBusState(KiAuto auto)
        {
            // Schedule and stop fields are -1, as in the dispatcher state. Flags 16 marks the
            // entry as KI, so the host election skips it.
            return new BusState
            {
                PlayerId = KiIdBasis | auto.Nr,
                Name = "KI",
                BusPath = auto.Datei,
                MapName = _karteName,
                Gx = auto.Gx,
                Gy = auto.Gy,
                X = auto.X,
                Y = auto.Y,
                Z = auto.Z,
                QX = auto.QX,
                QY = auto.QY,
                QZ = auto.QZ,
                QW = auto.QW,
                Speed = auto.Tempo,
                Flags = 16u,
                KiFarbe = auto.Farbe,
                Headlight = auto.Licht ? 1f : 0f,
                BlinkerL = auto.BlinkL ? 1f : 0f,
                BlinkerR = auto.BlinkR ? 1f : 0f,
                Brake = auto.Bremse ? 1f : 0f,
                HaltIndex = -1,
                HaltIDCode = -1,
                HalteGesamt = -1,
                HaltWeitM = -1f,
                SchedLine = -1,
                SchedTour = -1,
                SchedTourEntry = -1,
                SchedTrip = -1,
                SchedStartDay = -1,
                MyHof = -1,
                SendMs = Environment.TickCount64
            };
        }

        private async Task VerkehrLoop(CancellationToken token)
        {
            Stopwatch ampelUhr = Stopwatch.StartNew();
            Stopwatch ampelUhrFern = Stopwatch.StartNew();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Active only with traffic sync on, a bridge, a link and an elected host.
                    if (VerkehrSyncAn && _bridge != null && _link != null && HostId != 0)
                    {
                        _bridge.AmpelnEinmalEntsperren();
                        if (!IstHost && AmpelnWeitAn && VerkehrSyncAn && HostId != 0)
                        {
                            (double, double)? hostOrt = _hostOrt;
                            // Non-hosts with the long-range option send, once a second, the lights
                            // of tiles whose centre (tile × 300 + 150) lies at least AmpelnWeitAbM
                            // from the host, 600 m by default.
                            if (hostOrt.HasValue && ampelUhrFern.ElapsedMilliseconds >= 1000)
                            {
                                ampelUhrFern.Restart();
                                (double hostX, double hostZ) = hostOrt.Value;
                                double abM = AmpelnWeitAbM;
                                List<AmpelStand> fern = new List<AmpelStand>();
                                foreach (AmpelStand ampel in _bridge.AmpelStandLesen())
                                {
                                    double dx = ampel.Gx * 300d + 150d - hostX;
                                    double dz = ampel.Gy * 300d + 150d - hostZ;
                                    if (dx * dx + dz * dz >= abM * abM) fern.Add(ampel);
                                }
                                AmpelnGesendet = fern.Count;
                                foreach (byte[] paket in VerkehrsPaket.PackAmpelnGeteilt(PlayerId, fern))
                                {
                                    _link.SendRoh(paket);
                                }
                            }
                        }
                        if (IstHost)
                        {
                            // The host sends all lights every 250 ms, and only while at least one
                            // other player's position is known.
                            if (_mittelpunkte.Count > 1 && ampelUhr.ElapsedMilliseconds >= 250)
                            {
                                ampelUhr.Restart();
                                List<AmpelStand> ampeln = _bridge.AmpelStandLesen();
                                AmpelnGesendet = ampeln.Count;
                                foreach (byte[] paket in VerkehrsPaket.PackAmpelnGeteilt(PlayerId, ampeln))
                                {
                                    _link.SendRoh(paket);
                                }
                            }
                        }
                        else
                        {
                            Stopwatch budget = Stopwatch.StartNew();
                            int empfangen = 0;
                            int liegen = 0;
                            foreach (byte[] paket in _link.HolAmpelPakete())
                            {
                                // Packets beyond the 8 ms budget are still taken from the queue,
                                // but they are skipped and counted as left over.
                                if (budget.ElapsedMilliseconds > AmpelBudgetMs)
                                {
                                    liegen++;
                                    continue;
                                }
                                if (!VerkehrsPaket.TryParseAmpeln(paket, out uint absender, out List<AmpelStand> ampeln)) continue;
                                // Host packets are always applied and stamp each light. Packets
                                // from other players only fill lights the host has not reported
                                // within the last 2 s.
                                if (absender == HostId)
                                {
                                    long jetzt = Environment.TickCount64;
                                    foreach (AmpelStand ampel in ampeln)
                                    {
                                        _ampelVomHost[(ampel.Gx, ampel.Gy, ampel.Gruppe)] = jetzt;
                                    }
                                    empfangen += ampeln.Count;
                                    _bridge.AmpelStandSchreiben(ampeln);
                                }
                                else if (AmpelnWeitAn)
                                {
                                    long grenze = Environment.TickCount64 - 2000;
                                    List<AmpelStand> fremde = new List<AmpelStand>();
                                    foreach (AmpelStand ampel in ampeln)
                                    {
                                        if (!_ampelVomHost.TryGetValue((ampel.Gx, ampel.Gy, ampel.Gruppe), out long zuletzt) || zuletzt < grenze)
                                            fremde.Add(ampel);
                                    }
                                    if (fremde.Count != 0)
                                    {
                                        empfangen += fremde.Count;
                                        AmpelnVonMitspieler += fremde.Count;
                                        _bridge.AmpelStandSchreiben(fremde);
                                    }
                                }
                            }
                            if (empfangen > 0) AmpelnEmpfangen = empfangen;
                            AmpelnLiegengeblieben = liegen;
                            // Above 10000 entries, stamps older than 10 s are pruned.
                            if (_ampelVomHost.Count > 10000)
                            {
                                long alt = Environment.TickCount64 - 10000;
                                List<(short, short, ushort)> weg = new List<(short, short, ushort)>();
                                foreach (KeyValuePair<(short, short, ushort), long> eintrag in _ampelVomHost)
                                {
                                    if (eintrag.Value < alt) weg.Add(eintrag.Key);
                                }
                                foreach ((short, short, ushort) schluessel in weg)
                                {
                                    _ampelVomHost.Remove(schluessel);
                                }
                            }
                            // Solange der KI-Verkehr aus ist, werden seine Pakete nur abgeholt.
                            foreach (byte[] _ in _link.HolKiPakete())
                            {
                            }
                            // The bridge gets the other players' positions with a 250 m radius for
                            // FremdverkehrAus. EigenerVerkehr receives true, because
                            // EigenerVerkehrWeg is false while KiVerkehrAn is off.
                            _bridge.FremdverkehrAus(_fremdorte, 250d);
                            _bridge.EigenenVerkehr(!EigenerVerkehrWeg(KiVerkehrAn, Environment.TickCount64 - _letzteKiLieferung));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are kept in VerkehrProblem for the status line, and the loop goes on.
                    VerkehrProblem = ex.Message;
                }
                try
                {
                    await Task.Delay(50, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        public void Stop()
        {
            // Order: flags off, timer resolution restored, loops cancelled and awaited up to 500
            // ms each, Fahrtenmappe closed, openOMSI parts disposed, traffic and lights handed
            // back, then avatars, radio, link, state and log.
            Running = false;
            Einzel = false;
            NurFunk = false;
            if (_timerRaised)
            {
                try { timeEndPeriod(1); }
                catch { }
                _timerRaised = false;
            }
            try { _cancel?.Cancel(); }
            catch { }
            try { _sendLoop?.Wait(500); }
            catch { }
            try { _applyLoop?.Wait(500); }
            catch { }
            try { _verkehrLoop?.Wait(500); }
            catch { }
            if (OpenOmsi)
            {
                try { Fahrtenmappe.Ablegen(); }
                catch { }
            }
            // Die Sitzung endet: die Mappe meldet den Bus mit dem letzten Stand ab (nur wenn sie mitschreibt).
            try { Fahrtenmappe.Ende(Local); }
            catch { }
            OpenOmsi = false;
            try { _oo?.Dispose(); }
            catch { }
            _oo = null;
            try { _ooLan?.Dispose(); }
            catch { }
            _ooLan = null;
            _ooStand = null;
            _verkehrLoop = null;
            try { _bridge?.FremdverkehrAn(); }
            catch { }
            try { _bridge?.AmpelnFreigeben(); }
            catch { }
            HostId = 0;
            // Avatars are released only after pending spawns have finished or 3 s have passed.
            try { _bridge?.WaitForSpawnIdle(3000); }
            catch { }
            try { _bridge?.ReleaseAllAvatars(); }
            catch { }
            try { _bridge?.Schliessen(); }
            catch { }
            OmsiAttached = false;
            _funk?.Dispose();
            _funk = null;
            _link?.Dispose();
            _link = null;
            _cancel = null;
            _sendLoop = null;
            _applyLoop = null;
            try { _hornAudio.Stop(); }
            catch { }
            Local = null;
            PlayerCount = 0;
            Problem = "";
            try { _bridge?.SitzungBeenden(); }
            catch { }
            // The session watchers reset, so the next session starts with fresh warning levels;
            // the log is disposed last so every step above can still write to it.
            SitzungswerteZuruecksetzen();
            BildHelfer.SitzungAnmelden(null);
            _log?.Dispose();
            _log = null;
        }

        private void BildAnmelden()
        {
            Log log = _log;
            // Without a session log nothing is announced, and BildHelfer keeps its previous
            // registration.
            if (log == null) return;
            string grund;
            log.Line("Bildverbesserung: " +
                     (Settings.Get("bild_an", "0") == "1" ? "an" : "aus") +
                     (BildHelfer.DarfJetzt ? "" : " (dieses Konto hat keine Freigabe)") +
                     ((grund = BildHelfer.NichtMoeglich()) != null ? " - " + grund : ""));
            BildHelfer.SitzungAnmelden(new Action<string>(log.Line));
        }

        private void SitzungswerteZuruecksetzen()
        {
            // The contact state is set back to "receiving", so the next session does not log a
            // recovery it never had.
            _kontaktDa = true;
            _kontaktSeit = DateTime.UtcNow;
            _taktGut = true;
            _speicherStufe = 0;
            _speicherZuletzt = DateTime.MinValue;
            _omsiMb = _omsiMaxMb = 0;
            _omsiVmMb = _omsiVmMaxMb = 0;
            _omsiFreiMb = _omsiFreiMinMb = -1;
            _omsiGoneReported = false;
            _omsiReagiert = true;
            _omsiStummSeit = DateTime.MinValue;
            _frostGemeldet = false;
            _endeGrund = "";
            try { _raumUhr.Reset(); }
            catch { }
        }

        public void Dispose()
        {
            Stop();
        }

        public DateTime OpenOmsiBusSeit { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Km is -1 for the own row and whenever the own position is unknown.
        /// </summary>
        public readonly record struct Mitfahrer(string Name, string Betrieb, string Bus, string Linie, string Ziel, double Km, bool Ich);

        public readonly struct KartenPunkt
        {
            public readonly string Name;
            public readonly string Linie;
            public readonly string Kurs;
            public readonly int Wagen;
            public readonly int Verspaetung;
            public readonly double Wx;
            public readonly double Wz;
            public readonly bool Ich;
            public readonly bool OpenOmsi;
            public readonly bool NeoOmsi;

            public KartenPunkt(string name, int wagen, string linie, string kurs, int versp, double wx, double wz, bool ich, bool openOmsi = false, bool neoOmsi = false)
            {
                Name = name;
                Wagen = wagen;
                Linie = linie;
                Kurs = kurs;
                Verspaetung = versp;
                Wx = wx;
                Wz = wz;
                Ich = ich;
                OpenOmsi = openOmsi;
                NeoOmsi = neoOmsi;
            }
        }

        /// <summary>
        /// Last two samples of a KI car, with local receive ticks and sender stamps. HatAlt stays
        /// false until a second sample exists, and Versteckt marks a hidden avatar.
        /// </summary>
        private struct KiSpur
        {
            public BusState Alt;
            public BusState Neu;
            public long AltTick;
            public long NeuTick;
            public uint AltSend;
            public uint NeuSend;
            public bool HatAlt;
            public bool Versteckt;
        }
    }
}
