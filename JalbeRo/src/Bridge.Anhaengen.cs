/*
 * Connects to a running OMSI 2 process through OmsiHook and holds much of the per-session state
 * that the rest of the partial class reads and writes. AttachAsync first checks that an OMSI-like
 * process exists, then either attaches in two stages (memory at once, remote methods on a
 * background task with a watchdog that logs hints) or in one stage bounded by a configurable
 * deadline. After attaching, ResteVerstecken hides buses left over from an earlier session of the
 * same OMSI process, using a list that ResteMerken stores in Settings under the OMSI process id.
 * ResteNachfuehren throttles those writes, and Schliessen tears the connection down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    /// <summary>
    /// The one hook instance used by both attach stages. Schliessen disposes it after its remote
    /// methods.
    /// </summary>
    private readonly OmsiHook.OmsiHook _hook = new();

    private volatile string _cBusPath = "";
    private int _cSchedLine = -1;
    private int _cSchedTour = -1;
    private int _cSchedTourEntry = -1;
    private int _cSchedTrip = -1;
    private int _cSchedStartDay = -1;
    private int _cHaltIndex = -1;
    private int _cHaltIDCode = -1;
    private int _cHalteGesamt = -1;
    private int _halteFuerTrip = -2;
    private uint[] _halteIds = Array.Empty<uint>();
    private string[] _halteNamen = Array.Empty<string>();
    private string _haltNameAus = "";
    private DateTime _naechsteKopfLesung = DateTime.MinValue;
    private DateTime _naechsteKlimaLesung = DateTime.MinValue;
    private readonly LenkKamera _lenkKamera = new();
    private float _lenkStaerke = 1f;
    private int _lenkRichtung = 1;
    private DateTime _lenkGelesen = DateTime.MinValue;
    private string _sitzBus = "";
    private string _sitzWoher = "";
    public string SitzDiag = "";
    public string UmlaufDiag = "";
    public string HalteDiag = "";
    private string _halteFehler = "";
    private volatile string _cHaltName = "";
    private volatile string _cUmlaufName = "";
    private volatile string _cFahrplanName = "";
    private volatile string _cHaltZeit = "";
    private volatile string _cHaltWeit = "";
    private volatile float _cHaltWeitM = -1f;
    private volatile string _cUhrzeit = "";
    private string _cTempAussenLetzt = "";
    private string _aussenGrund = "";
    public string KlimaProbe = "";
    private DateTime _naechsteKlimaProbe = DateTime.MinValue;
    private DateTime _naechstesAussen = DateTime.MinValue;
    private volatile string _cTempInnen = "";
    private volatile string _cTempAussen = "";
    private volatile int _cPaxNun = -1;
    private volatile int _cPaxMax = -1;
    private volatile int _drvTrailerIdx = -1;
    private int _drvTrailerInstIdx = -1;
    private DateTime _nextTrailerScan = DateTime.MinValue;
    /// <summary>
    /// Keys compare case-insensitively, so bus paths that differ only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _busResolve = new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<int> _unserePlaetze = [];

    private DateTime _spawnSeit = DateTime.MinValue;

    public string LastProblem { get; private set; } = "";

    public string SpawnState { get; private set; } = "–";

    public volatile string BautGerade = "";

    public int PlayerVehicleIndex { get; private set; } = -1;

    public string AvatarReadback = "–";

    public string BusDiag = "";

    public string SpawnDiag = "";

    public string MatrixDiag = "";

    public string TrailerDiag = "–";

    public string TuerTor = "";

    public string MatrixWriteProbe = "–";

    public string LightDiag = "";

    public string AvatarLightDiag = "";

    public string TuerDiag = "";

    public string TuerQuelle = "";

    private int _drvHof = -1;
    private int _drvTgtIdx = -1;
    private string _drvTgtStr = "";
    private string _drvHofName = "";
    private int _drvHofCount = -1;
    public int LastMade = -99;
    private DateTime _nextReadback = DateTime.MinValue;
    private readonly Dictionary<uint, Avatar> _avatars = new();
    public volatile string AttachPhase = "";
    private string _phaseZuletzt = "";
    private DateTime _nextResteSchreiben = DateTime.MinValue;
    public double MinReadMs = 99999d;
    private readonly Stopwatch _readTimer = new();
    private DateTime _kurzBlinkL = DateTime.MinValue;
    private DateTime _kurzBlinkR = DateTime.MinValue;
    /// <summary>
    /// Sized to LightVars.Length, the same length as the arrays LichtPlaetze returns.
    /// </summary>
    private bool[] _lightAlt = new bool[LightVars.Length];
    public string HornDump = "–";
    private int _ruppigStand = -1;

    public string FahrstilDiag { get; private set; } = "";

    private string _cMatLinie = "";
    private string _cMatTerm1 = "";
    private string _cMatTerm2 = "";
    private string _cKurs = "";
    private string _cPlanLinie = "";
    private string _cPlanZiel = "";
    private int _cDelaySec = int.MinValue;
    public string VspDiag = "";
    public string MatrixQuelle = "";
    private readonly HashSet<string> _keinText = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _term1Zeit = DateTime.MinValue;
    private DateTime _linieZeit = DateTime.MinValue;
    private string _quelleLinie = "";
    private string _quelleTerm1 = "";
    private volatile string _cRepaintFile = "";
    private volatile string _cRepaintDir = "";
    public string RepaintSendeWeg = "";
    public string RepaintIndexDiag = "";
    private DateTime _nextRepaintScan = DateTime.MinValue;
    private readonly List<RepaintOption> _repaintOpts = new();
    private readonly object _optGate = new();
    private volatile int _pendingFs = -1;
    private readonly float[] _cVar = new float[6];
    private string _cMapName = "";
    private int _cWagenNr = int.MinValue;

    public string LastDest = "";

    public string ReadBreakdown = "–";

    public string MatrixProbe = "";

    public string HofProbe = "";

    public string SchedProbe = "";

    private DateTime _nextMatrixProbe = DateTime.MinValue;
    private readonly KachelMass _kachel = new();

    public string AbsDiag { get; private set; } = "";

    private readonly KachelMass _kachelFremd = new();

    public string KachelQuelleFremd { get; private set; } = "";

    public string BlinkerDump = "–";
    public string AllVars = "";

    private int _firstAvatarIndex = -1;

    private int _messZuletzt = -1;

    private int _meIdx = -1;

    public string RiegelDiag = "";
    public string AndereKarte = "";
    private readonly Stopwatch _applyUhr = new();
    private readonly Stopwatch _teilUhr = new();
    private readonly HashSet<uint> _begruesst = new();
    public string ScriptTexDump = "–";
    private DateTime _nextTourScan = DateTime.MinValue;
    public string RepaintStatus = "";
    /// <summary>
    /// Outer keys compare case-insensitively. The inner maps are created fresh here and start
    /// empty.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, int>> _modelFsMaps = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _modelFsGate = new();

    public string EintragZeigtAuf { get; private set; } = "unbekannt";

    public string TicketDiag = "";
    /// <summary>
    /// A concurrent queue, so messages can be enqueued and dequeued from different threads without
    /// an extra lock.
    /// </summary>
    private readonly ConcurrentQueue<string> _meldungen = new();
    private readonly List<(string, double, double)> _tarif = new();

    public string TicketPackTarif { get; private set; } = "";

    private string _ticketFormProtokolliert = "";
    private string _kassenQuelle = "";
    private DateTime _naechsteFahrgastLesung = DateTime.MinValue;
    private int _pendPass = -1;
    private string _pendName = "";
    private string _fahrgastFehler = "";
    private string _verkaufName = "";
    private DateTime _verkaufBis = DateTime.MinValue;
    private readonly List<(int, string, bool)> _ticketWache = new();
    private readonly Dictionary<string, float> _ticketZuvor = new();
    private bool _ticketErstLesung = true;
    private int _ticketPassZuvor = int.MinValue;
    private string _ticketFelder = "";
    public string TicketPackDiag = "";
    private DateTime _naechsterTicketPackVersuch = DateTime.MinValue;
    public string PaxDiag = "";
    private int _umlaufFuerLinie = -1;
    private int _umlaufFuerTour = -1;
    private string _umlaufGelesen = "";
    private string _fahrplanGelesen = "";
    public string TexDumpPath = "";
    public string RepaintProbe = "";
    public float LocalFarb = -1f;
    public float AvatarFarb = -1f;
    public string DiffProbe = "";
    private DateTime _umzugBis = DateTime.MinValue;
    private string _weltNoteKarte = "";
    private readonly List<int> _nachVerstecken = new();
    private DateTime _nextVorratStill = DateTime.MinValue;

    public string VorratProbe { get; private set; } = "";

    public string GeisterDiag = "";
    private DateTime _geisterZuletzt = DateTime.MinValue;
    private HashSet<int> _waisenVorhin = new();
    private volatile string _fremderBus = "";
    private readonly Dictionary<string, string> _kiAutoPfade = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _trailerLeafCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, float> _kupplungCache = new();
    public string FindDiag = "";
    private volatile Tafel[] _tafeln = Array.Empty<Tafel>();
    private readonly List<Tafel> _tafelKorb = new();

    public string SchildDiag { get; private set; } = "";

    private DateTime _tafelnSeit = DateTime.MinValue;
    private int _drehungNormal = 1;
    /// <summary>
    /// Starts at construction time rather than at MinValue, unlike most of the other time stamps
    /// here.
    /// </summary>
    private DateTime _schildGutSeit = DateTime.UtcNow;
    private readonly Dictionary<string, Kamerastand> _kamerastaende = new();
    private volatile string _kameraQuelle = "";

    public string SchildKamera { get; private set; } = "";

    private readonly TempoMesser _tempoMesser = new();
    /// <summary>
    /// Started as soon as the Bridge is constructed, so elapsed time counts from then.
    /// </summary>
    private readonly Stopwatch _tempoUhr = Stopwatch.StartNew();
    private double _tempoZuletzt = -1d;
    private string _tempoNetzKarte = "";
    private double _tempoVorX = double.NaN;
    private double _tempoVorZ = double.NaN;

    public string TempoDiag { get; private set; } = "";

    private DateTime _unschedGesucht = DateTime.MinValue;
    private readonly Dictionary<int, string> _typNamen = new();
    private readonly byte[] _vehPuffer = new byte[1812];
    private readonly Dictionary<(short, short), (int, object)> _kachelAdressen = new();
    private DateTime _kachelnBestaetigt = DateTime.MinValue;
    private DateTime _kachelnGelesen = DateTime.MinValue;
    public string VerkehrDiag = "";
    private DateTime _frameGesehen = DateTime.MinValue;
    private readonly Dictionary<(short, short, int), DateTime> _angehalten = new();
    private readonly HashSet<(short, short)> _kachelEntsperrt = new();
    private DateTime _naechstesVersenken = DateTime.MinValue;
    private readonly HashSet<int> _gedaempft = new();
    private readonly List<float> _dichteVorher = new();

    /// <summary>
    /// Splits the bus path into the file name and the lower-cased name of its containing folder.
    /// For example, "Vehicles\MAN\bus.bus" gives _busLeaf "bus.bus" and _busFolderToken "man". A
    /// path without any slash gives the whole path as leaf and an empty folder token. Both
    /// separator kinds are accepted. The constructor also resets the calibration flags and clears
    /// _fsMap under _fsGate.
    /// </summary>
    public Bridge(string busPath)
    {
        KachelGedaechtnisAnhaengen();
        _busPath = busPath;
        int slash = busPath.LastIndexOfAny(new[] { '\\', '/' });
        _busLeaf = slash >= 0 ? busPath.Substring(slash + 1) : busPath;
        string folder = slash >= 0 ? busPath.Substring(0, slash) : "";
        int folderSlash = folder.LastIndexOfAny(new[] { '\\', '/' });
        _busFolderToken = (folderSlash >= 0 ? folder.Substring(folderSlash + 1) : folder).ToLowerInvariant();
        _fsCalibStarted = false;
        _fsMapBuilt = false;
        _fsCap = -1;
        lock (_fsGate)
        {
            _fsMap.Clear();
        }
    }

    /// <summary>
    /// Setting Beendet makes the stage-2 watchdog loop in AttachAsync stop. Nulling Mitschreiben
    /// turns every later Mitschreiben?.Invoke into a no-op.
    /// </summary>
    public void SitzungBeenden()
    {
        Beendet = true;
        Mitschreiben = null;
    }

    /// <summary>
    /// Runs only once, guarded by _geschlossen. Every step swallows its exceptions, so closing
    /// never throws.
    /// </summary>
    public void Schliessen()
    {
        if (_geschlossen)
            return;
        _geschlossen = true;
        SitzungBeenden();
        try
        {
            // The instance is taken into a local so the worker task disposes exactly this object.
            OmsiRemoteMethods fern = _hook.RemoteMethods;
            // Dispose runs on a worker and is given 2 seconds. If it does not finish in time,
            // closing continues and only a note is written, so an unresponsive plugin connection
            // cannot hold up shutdown.
            if (fern != null && !Task.Run(() =>
                {
                    try { fern.Dispose(); } catch { }
                }).Wait(2000))
            {
                try
                {
                    Engine.NotizStatisch("Verbindung zum RPC-Plugin liess sich nicht sauber schliessen (keine Antwort in 2 s).");
                }
                catch { }
            }
        }
        catch { }
        try
        {
            // The hook is disposed whether or not the remote methods closed in time.
            _hook.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// Builds a user-facing diagnosis of why the RPC plugin is not answering. It checks in order:
    /// the OMSI folder is found, the plugin DLL is in its plugins folder, the plugin's own log was
    /// written within the last 10 minutes, and OMSI's logfile mentions the plugin. It returns at
    /// the first case that explains the situation. Any exception becomes a "lookup failed" text
    /// instead of propagating.
    /// </summary>
    private static string PluginLage()
    {
        try
        {
            string omsiDir = PluginInstaller.FindOmsiDir();
            if (omsiDir.Length == 0)
                return "OMSI-Ordner nicht gefunden.";
            if (!File.Exists(Path.Combine(omsiDir, "plugins", "OmsiHookRPCPlugin.dll")))
                return "In " + omsiDir + "\\plugins fehlt OmsiHookRPCPlugin.dll - im Launcher die Ersteinrichtung laufen lassen.";

            string pluginLog = Path.Combine(omsiDir, "omsiHookRPCPluginLog.txt");
            string pluginZeit = "";
            try
            {
                if (File.Exists(pluginLog))
                {
                    DateTime geschrieben = new FileInfo(pluginLog).LastWriteTime;
                    // Only a log written less than 10 minutes ago counts as evidence that the
                    // plugin is running now. For example, a log last written 3 minutes ago sets
                    // pluginZeit to its HH:mm:ss, while a log written an hour ago leaves
                    // pluginZeit empty.
                    if (DateTime.Now - geschrieben < TimeSpan.FromMinutes(10d))
                        pluginZeit = geschrieben.ToString("HH:mm:ss");
                }
            }
            catch { }

            string omsiLog = Path.Combine(omsiDir, "logfile.txt");
            bool imOmsiLog = false;
            if (File.Exists(omsiLog))
            {
                string inhalt = "";
                try
                {
                    // Opened with FileShare.ReadWrite so the file can be read while another
                    // process still holds it open for writing.
                    using var stream = new FileStream(omsiLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var reader = new StreamReader(stream);
                    inhalt = reader.ReadToEnd();
                }
                catch { }
                // An unreadable or empty log leaves inhalt empty. Then imOmsiLog stays false, and
                // the "not loaded" verdict on the next line cannot fire, because that verdict
                // needs actual log content.
                imOmsiLog = inhalt.Length > 0 && inhalt.IndexOf("OmsiHookRPC", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!imOmsiLog && inhalt.Length > 0 && pluginZeit.Length == 0)
                    return "Die Datei liegt richtig, aber OMSI hat sie nicht geladen (in OMSIs logfile.txt steht sie unter \"Plugins initialisieren\" nicht) - OMSI beenden und neu starten. Nachgesehen in: " + omsiDir;
            }

            // This case is reached when the plugin log is recent. The extra clause is added only
            // when OMSI's own log does not mention the plugin, which points at a different OMSI
            // installation being the one that runs.
            if (pluginZeit.Length > 0)
                return "Das Plugin LAEUFT (sein Protokoll ist von " + pluginZeit + "), nimmt aber keine Verbindung an"
                    + (imOmsiLog ? "" : " - in OMSIs logfile.txt steht es allerdings nicht, es koennte also ein ANDERES OMSI laufen als das unter " + omsiDir)
                    + ". Haeufigste Ursachen: ein Virenschutz, der die Named Pipes blockiert (OMSI-Ordner ausnehmen), oder OMSI laeuft als Administrator und der Launcher nicht. Die Ursache im Klartext steht in omsiHookRPCPluginLog.txt.";

            return "Die Datei liegt richtig; OMSI meldet sich nur nicht. OMSI neu starten. Nachgesehen in: " + omsiDir;
        }
        catch (Exception ex)
        {
            return "Nachsehen misslungen: " + ex.Message;
        }
    }

    /// <summary>
    /// Forwards each new line from the plugin's log into Mitschreiben. Any failure is ignored so
    /// diagnostics never break attaching.
    /// </summary>
    private void PluginProtokollMitschreiben()
    {
        try
        {
            foreach (string zeile in Diagnostics.PluginProtokollNeu())
                Mitschreiben?.Invoke(zeile);
        }
        catch { }
    }

    /// <summary>
    /// AttachPhase is always updated. A log line is written only for non-empty text that differs
    /// from the last one logged, so the 2-second wait loop that sets the same phase repeatedly logs
    /// it once.
    /// </summary>
    private void PhaseSetzen(string text)
    {
        AttachPhase = text;
        if (text.Length == 0 || text == _phaseZuletzt)
            return;
        _phaseZuletzt = text;
        try
        {
            Mitschreiben?.Invoke("Anhaengen: " + text);
        }
        catch { }
    }

    /// <summary>
    /// Any process whose name contains "omsi" in any letter case counts. A process whose name
    /// cannot be read is skipped, and every Process object is disposed in the finally block. If the
    /// process list itself cannot be obtained, the method returns true, so attaching is attempted
    /// rather than refused.
    /// </summary>
    private static bool OmsiRunning()
    {
        try
        {
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    try
                    {
                        if (process.ProcessName.IndexOf("omsi", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    catch { }
                }
                finally
                {
                    process.Dispose();
                }
            }
        }
        catch
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Throws at once when no OMSI process is found. Otherwise the setting "anhaengen_zweistufig"
    /// picks the path: any value other than "0" (default "1") selects the two-stage attach, which
    /// returns without waiting for stage 2.
    /// </summary>
    public async Task AttachAsync()
    {
        if (!OmsiRunning())
            throw new Exception("OMSI 2 wurde nicht gefunden.\n\nBitte zuerst OMSI 2 starten, eine Karte laden und in den Bus setzen – erst dann auf Verbinden klicken.\n\nLäuft OMSI doch schon? Dann ist es meist als Administrator gestartet, der Client aber nicht (oder umgekehrt) – dann beide gleich starten.");

        if (!string.Equals(Settings.Get("anhaengen_zweistufig", "1"), "0", StringComparison.OrdinalIgnoreCase))
        {
            DateTime t0 = DateTime.UtcNow;
            PhaseSetzen("Speicher wird verbunden …");
            // Stage 1 passes false, and stage 2 later passes true. The log texts call these the
            // memory stage and the remote-methods stage.
            await Task.Run(() => _hook.AttachToOMSI(false));
            int stufe1Sek = (int)(DateTime.UtcNow - t0).TotalSeconds;

            // Only an explicit false aborts. A null result means undetermined and continues like
            // true.
            bool? lesbar = Diagnostics.OmsiLesbar();
            if (lesbar == false)
            {
                // The reported text is built from a synthetic access-denied exception. Attached is
                // still set and leftovers are still collected, but stage 2 is never started on
                // this path.
                LastProblem = Engine.OmsiFehlerText(new UnauthorizedAccessException("Access to the path is denied."));
                AttachPhase = "";
                Attached = true;
                ResteVerstecken();
                try
                {
                    Mitschreiben?.Invoke("Anhaengen Stufe 1: OMSIs Speicher laesst sich NICHT lesen - OMSI und JalbeRo laufen mit unterschiedlichen Rechten.");
                }
                catch { }
                return;
            }

            try
            {
                Mitschreiben?.Invoke($"Anhaengen Stufe 1 (Speicher) fertig nach {stufe1Sek} s - ab jetzt sichtbar und fahrbereit.");
            }
            catch { }
            AttachPhase = "";
            // Attached is set before stage 2 finishes. FernBereit stays false until the
            // remote-methods task succeeds.
            Attached = true;
            ResteVerstecken();

            // Watchdog for stage 2. It first wakes after 20 s and then every 60 s, which gives
            // checks at about 20 s, 80 s, 140 s and so on. It ends as soon as FernBereit is set,
            // LastProblem is non-empty, or the session is ended. Each round logs PluginLage and
            // new plugin log lines. From the second round on it also puts a restart hint into
            // SpawnState.
            _ = Task.Run(async () =>
            {
                int runde = 0;
                while (!FernBereit && LastProblem.Length == 0 && !Beendet)
                {
                    // The loop condition is checked again after the delay, because the state may
                    // have changed while waiting.
                    await Task.Delay(runde == 0 ? 20000 : 60000);
                    if (FernBereit || LastProblem.Length > 0 || Beendet)
                        return;
                    try
                    {
                        Mitschreiben?.Invoke("Anhaengen Stufe 2 steht immer noch aus - Mitspieler bleiben unsichtbar. " + PluginLage());
                    }
                    catch { }
                    PluginProtokollMitschreiben();
                    if (runde >= 1)
                    {
                        SpawnState = "Stufe 2 haengt - Launcher schliessen und neu starten";
                        try
                        {
                            Mitschreiben?.Invoke("Anhaengen Stufe 2: Wenn es dabei bleibt, den Launcher komplett schliessen und neu starten (OMSI kann offen bleiben).");
                        }
                        catch { }
                    }
                    runde++;
                }
            });

            // Stage 2 runs unawaited. Success sets FernBereit. Failure stores the error text in
            // LastProblem, which also makes the watchdog loop above exit.
            _ = Task.Run(async () =>
            {
                DateTime t1 = DateTime.UtcNow;
                try
                {
                    await _hook.AttachToOMSI(true);
                    FernBereit = true;
                    int stufe2Sek = (int)(DateTime.UtcNow - t1).TotalSeconds;
                    try
                    {
                        Mitschreiben?.Invoke($"Anhaengen Stufe 2 (entfernte Methoden) fertig nach {stufe2Sek} s - Mitspieler werden jetzt gebaut.");
                    }
                    catch { }
                    PluginProtokollMitschreiben();
                }
                catch (Exception ex)
                {
                    string fehler = Engine.OmsiFehlerText(ex);
                    LastProblem = fehler;
                    try
                    {
                        Mitschreiben?.Invoke("Anhaengen Stufe 2 fehlgeschlagen - Mitspieler koennen nicht gebaut werden. " + fehler);
                    }
                    catch { }
                    PluginProtokollMitschreiben();
                }
            });
            return;
        }

        // Single-stage path: the full attach runs on a worker while this method polls it.
        Task attach = Task.Run(() => _hook.AttachToOMSI(true));
        int sekunden = 600;
        try
        {
            // "anhaengen_sek" is honoured only within 30 to 3600 seconds. Anything else, including
            // text that does not parse, keeps 600.
            if (int.TryParse(Settings.Get("anhaengen_sek", "600"), out int wert) && wert >= 30 && wert <= 3600)
                sekunden = wert;
        }
        catch { }

        DateTime start = DateTime.UtcNow;
        DateTime deadline = start.AddSeconds(sekunden);
        DateTime naechsteNotiz = start.AddSeconds(SpawnWarteSek);
        bool rpcSeen = false;
        // Wakes every 2 seconds until the attach task completes. In each wake it records whether
        // the RPC side was seen, writes a progress line every SpawnWarteSek seconds, updates the
        // phase text, and enforces the deadline.
        while (await Task.WhenAny(attach, Task.Delay(2000)) != attach)
        {
            try
            {
                // rpcSeen is sticky: once the remote methods have been seen initialised, it stays
                // true even if a later check fails.
                if (_hook.RemoteMethods?.IsInitialised ?? false)
                    rpcSeen = true;
            }
            catch { }

            if (DateTime.UtcNow >= naechsteNotiz)
            {
                naechsteNotiz = DateTime.UtcNow.AddSeconds(SpawnWarteSek);
                int laufSek = (int)(DateTime.UtcNow - start).TotalSeconds;
                try
                {
                    Mitschreiben?.Invoke($"Anhaengen laeuft seit {laufSek} s (Frist {sekunden} s, RPC {(rpcSeen ? "da" : "fehlt")})");
                }
                catch { }
            }

            PhaseSetzen(rpcSeen
                ? "Speicher & RPC-Plugin verbunden – OMSI antwortet noch nicht ganz …"
                : "Speicher verbunden – warte auf das RPC-Plugin (OmsiHookRPCPlugin) …");

            // The deadline message depends on rpcSeen. The "plugin never answered" text is used
            // when the RPC side never initialised. The "OMSI did not finish" text is used when it
            // did initialise, and that text names the anhaengen_sek setting.
            if (DateTime.UtcNow >= deadline)
            {
                AttachPhase = "";
                string nl = Environment.NewLine;
                string meldung;
                if (!rpcSeen)
                {
                    meldung = "OMSI reagiert nicht (Anhängen dauert zu lange). Das RPC-Plugin (OmsiHookRPCPlugin) hat sich nie gemeldet – ist es installiert, und wurde OMSI danach neu gestartet? Bei sehr großen OMSI-Installationen kann allein der Speicherteil 1-2 Minuten brauchen.";
                }
                else
                {
                    meldung = $"OMSI reagiert nicht: Das RPC-Plugin ist ansprechbar, aber OMSI hat das Anhängen in {sekunden} Sekunden nicht zu Ende gebracht."
                        + nl + nl
                        + "Bitte prüfen: Sitzt du wirklich IM BUS (nicht im Menü, kein offenes Fenster von OMSI)? OMSI beantwortet die Anfrage nur aus der laufenden Simulation heraus."
                        + nl + nl
                        + "Sehr große Installationen brauchen länger. Mit der Einstellung anhaengen_sek lässt sich die Frist heraufsetzen (bis 3600).";
                }
                throw new Exception(meldung);
            }
        }

        AttachPhase = "";
        // Awaiting the finished task rethrows any error from the attach, so Attached and
        // FernBereit are set only after a successful attach.
        await attach;
        Attached = true;
        FernBereit = true;
        ResteVerstecken();
    }

    /// <summary>
    /// Saves which vehicle slots this session occupies, as "pid:index=leaf,...", for example
    /// "1234:5=a.bus,6=". Avatar buses and trailers are collected, then the free pool: bus slots
    /// keep their leaf, and pool trailer slots get an empty leaf. A later entry for the same index
    /// overwrites an earlier one. Nothing is saved while the OMSI process id is unknown (0). The
    /// dirty flag is cleared only after a successful save.
    /// </summary>
    private void ResteMerken()
    {
        try
        {
            int prozessId = _hook.OmsiProcess?.Id ?? 0;
            if (prozessId == 0)
                return;

            var plaetze = new Dictionary<int, string>();
            foreach (Avatar avatar in _avatars.Values)
            {
                if (avatar.Index >= 0)
                    plaetze[avatar.Index] = avatar.BusLeaf;
                if (avatar.TrailerIndex >= 0)
                    plaetze[avatar.TrailerIndex] = avatar.TrailerLeaf;
            }
            // _freeAvatars is locked here, as it is in ResteVerstecken, while its tuples are read.
            lock (_freeAvatars)
            {
                foreach ((int, int, string) frei in _freeAvatars)
                {
                    if (frei.Item1 >= 0)
                        plaetze[frei.Item1] = frei.Item3;
                    if (frei.Item2 >= 0)
                        plaetze[frei.Item2] = "";
                }
            }

            Settings.Save(new Dictionary<string, string>
            {
                [ResteSchluessel] = prozessId.ToString() + ":" + string.Join(",", plaetze.Select(kv => kv.Key.ToString() + "=" + kv.Value))
            });
            _resteSchmutzig = false;
        }
        catch { }
    }

    /// <summary>
    /// Writes only when something changed, and at most once every 5 seconds. The next allowed time
    /// is set before writing, so a failing write is not retried until then.
    /// </summary>
    public void ResteNachfuehren()
    {
        if (!_resteSchmutzig || DateTime.UtcNow < _nextResteSchreiben)
            return;
        _nextResteSchreiben = DateTime.UtcNow.AddSeconds(5d);
        ResteMerken();
    }

    /// <summary>
    /// Reclaims slots recorded by ResteMerken. The stored entry is read and then cleared before it
    /// is parsed, so each entry is used at most once, even if it is malformed or belongs to another
    /// process. Entries are applied only when the saved process id equals the current OMSI process
    /// id.
    /// </summary>
    private void ResteVerstecken()
    {
        string gespeichert = Settings.Get(ResteSchluessel, "");
        Settings.Save(new Dictionary<string, string> { [ResteSchluessel] = "" });
        if (gespeichert.Length == 0)
            return;

        string[] teile = gespeichert.Split(':');
        // Requires exactly one ':' between the process id and the list.
        if (teile.Length != 2 || !int.TryParse(teile[0], out int gespeichertePid))
            return;

        int aktuellePid = 0;
        try
        {
            aktuellePid = _hook.OmsiProcess?.Id ?? 0;
        }
        catch { }
        if (aktuellePid == 0 || aktuellePid != gespeichertePid)
            return;

        int eingesammelt = 0;
        foreach (string eintrag in teile[1].Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // An entry without '=' is treated as a bare index with an empty leaf. With '=' at
            // position 0, the whole entry such as "=a.bus" stays the index text, fails to parse
            // and is skipped.
            string indexText = eintrag;
            string leaf = "";
            int gleich = eintrag.IndexOf('=');
            if (gleich > 0)
            {
                indexText = eintrag.Substring(0, gleich);
                leaf = eintrag.Substring(gleich + 1);
            }

            // Negative indices, unparsable text and the player's own vehicle are never touched.
            if (!int.TryParse(indexText, out int index) || index < 0 || index == PlayerVehicleIndex)
                continue;

            try
            {
                OmsiRoadVehicleInst fahrzeug = _hook.GetRoadVehicleInst(index);
                if (fahrzeug == null || fahrzeug.IsNull)
                    continue;
                // With a stored leaf, the vehicle must still carry that exact bus file name,
                // compared case-insensitively. Entries saved with an empty leaf, which includes
                // trailer slots, fall back to IsOurBus.
                bool passt = leaf.Length > 0
                    ? BusLeafOf(fahrzeug).Equals(leaf, StringComparison.OrdinalIgnoreCase)
                    : IsOurBus(fahrzeug);
                if (!passt)
                    continue;

                // Both visibility flags are cleared before Versenken is called on the vehicle.
                fahrzeug.Visible_Logical = false;
                fahrzeug.Visible_Logical_RenderThread = false;
                Versenken(fahrzeug);
                eingesammelt++;
                // The reclaimed bus enters the free pool without a trailer (-1), and only if its
                // index is not already pooled.
                lock (_freeAvatars)
                {
                    bool schonDa = false;
                    foreach ((int, int, string) frei in _freeAvatars)
                    {
                        if (frei.Item1 == index)
                            schonDa = true;
                    }
                    if (!schonDa)
                        _freeAvatars.Add((index, -1, BusLeafOf(fahrzeug)));
                }
            }
            catch { }
        }

        // SpawnState changes only when at least one bus was reclaimed.
        if (eingesammelt > 0)
            SpawnState = $"{eingesammelt} Bus(se) der letzten Sitzung eingesammelt";
    }

    public int AvatarCount
    {
        get { return _avatars.Count; }
    }

    /// <summary>
    /// Counts only avatars that already have a vehicle slot (Index &gt;= 0), so it can be lower
    /// than AvatarCount.
    /// </summary>
    public int ReadyCount
    {
        get
        {
            int bereit = 0;
            foreach (Avatar avatar in _avatars.Values)
            {
                if (avatar.Index >= 0)
                    bereit++;
            }
            return bereit;
        }
    }

    /// <summary>
    /// For each name in LightVars, looks up its slot in the vehicle's variable index. When that
    /// lookup gives a negative slot and an alternative list exists for that position,
    /// LightVarsAlt[i] is tried in order and the first hit wins, with alt[i] marked true. Both
    /// returned arrays have LightVars.Length entries. A position with no hit keeps the negative
    /// value returned by Platz.
    /// </summary>
    internal static int[] LichtPlaetze(OmsiRoadVehicleInst v, out bool[] alt)
    {
        Dictionary<string, int>? index = v.RoadVehicle?.VarStrings?.IndexDictionary;
        int[] plaetze = new int[LightVars.Length];
        alt = new bool[LightVars.Length];
        for (int i = 0; i < plaetze.Length; i++)
        {
            plaetze[i] = Platz(index, LightVars[i]);
            if (plaetze[i] < 0 && i < LightVarsAlt.Length)
            {
                foreach (string name in LightVarsAlt[i])
                {
                    plaetze[i] = Platz(index, name);
                    if (plaetze[i] >= 0)
                    {
                        alt[i] = true;
                        break;
                    }
                }
            }
        }
        return plaetze;
    }

    /// <summary>
    /// Returns false as soon as any KeineHupe word occurs in the text. Otherwise, including when
    /// KeineHupe is empty, it returns true. Contains here is ordinal and case-sensitive, so the
    /// text and the list entries must use the same letter case.
    /// </summary>
    internal static bool IsHornName(string low)
    {
        foreach (string wort in KeineHupe)
        {
            if (low.Contains(wort))
                return false;
        }
        return true;
    }
}
