/*
 * Keeps the per-bus state of a link to a running OMSI process through OmsiHook, along with helpers
 * built on that state. A process-wide spawn gate allows one vehicle creation at a time.
 * SpawnTorNehmen opens it only when no registered spawn task is still running within its emergency
 * deadline and the cooldown after the last spawn has run out, and SpawnTorFreigeben ends that
 * cooldown early. Vehicle slots created here are kept in _unserePlaetze and marked in the
 * vehicle's Debug field, so PlatzIstUnserer also recognises slots that are not in the set.
 * SitzFuehren shifts every driver camera by the requested seat offset, measured from base heights
 * captured once per bus and camera count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    private readonly string _busPath;
    private readonly string _busLeaf;
    public const string DefaultBus = @"Vehicles\MAN_NL_NG\MAN_EN92_main.bus";
    public const string DefaultGelenkBus = @"Vehicles\MAN_NL_NG\MAN_GN92_main.bus";

    /// <summary>
    /// Computed once per process from the current updater version and shared by every Bridge
    /// instance.
    /// </summary>
    private static readonly int _fassung = BusState.FassungZahl(Updater.CurrentVersion);
    private static readonly int _bau = BusState.BauZahl();
    private int _cDatum;
    private bool _kmGesetzt;
    private bool _lenkAn;

    /// <summary>
    /// Volatile so that a value set through SitzSetzen on one thread is seen by SitzFuehren.
    /// SitzFuehren adds it to each captured base height rather than to the current height.
    /// </summary>
    private volatile float _sitzWunsch;          // Meter, ± von der Kamerahöhe
    /// <summary>
    /// Base heights of the driver cameras, one per camera, captured by SitzFuehren. They are
    /// rebuilt when the camera count or the bus path changes, so the offset is never applied on top
    /// of a height that was already moved.
    /// </summary>
    private float[]? _sitzBasis;
    private int _aussenOk;
    private int _aussenFehl;
    private float _cTagSek;
    private OmsiHook.OmsiRoadVehicleInst? _drvTrailerInst;
    private bool _trailerScanning;
    private int _drvTrailerFails;
    private float _cTX;
    private float _cTY;
    private float _cTZ;
    private float _cTQX;
    private float _cTQY;
    private float _cTQZ;
    private float _cTQW;
    private int _cTGx;
    private int _cTGy;
    private bool _cHasTrailer;
    private float _cArtAlpha;
    private float _cArtBeta;
    private float _cArtAlphaPitch;
    private float _cArtBetaPitch;
    private float _cLenk;
    private float _cSpeed;
    private volatile bool _cHaltewunsch;
    /// <summary>
    /// Shared by all Bridge instances and compared ignoring case.
    /// </summary>
    private static readonly HashSet<string> _ourLeaves = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Marker that PlatzGehoertUns writes into a vehicle's Debug field. PlatzIstUnserer accepts any
    /// Debug value within 0.5 of it, so small float deviations in the stored value still match.
    /// </summary>
    private const float UnserZeichen = 260923f;
    /// <summary>
    /// Guards _spawnTorBis, _laufenderSpawn and _spawnNotBis, which every Bridge instance shares.
    /// </summary>
    private static readonly object _spawnTorLock = new object();
    /// <summary>
    /// Cooldown end: no new spawn may start before this time. It is set SpawnRiegelMs ahead when
    /// the gate is taken and reset to MinValue on release.
    /// </summary>
    private static DateTime _spawnTorBis;
    private static Task? _laufenderSpawn;
    /// <summary>
    /// Emergency deadline: a registered spawn task that is still unfinished after this time no
    /// longer keeps the gate closed.
    /// </summary>
    private static DateTime _spawnNotBis;
    private volatile bool _spawnInFlight;
    private BusState? _lastLocal;
    private const int SpawnTimeoutMs = 45000;
    /// <summary>
    /// Cooldown of 30 s after each taken gate, unless SpawnTorFreigeben ends it earlier.
    /// </summary>
    private const int SpawnRiegelMs = 30000;
    /// <summary>
    /// Five minutes: the longest time an unfinished spawn task can hold the gate.
    /// </summary>
    private const int SpawnNotfristMs = 300000;
    private int _spawnGen;
    private bool _riegelGemeldet;
    public volatile bool OmsiBeendet;
    public static string KameraDiag = "";
    private bool _hofListDumped;
    private static readonly List<(int, int, string)> _freeAvatars = new();
    private readonly string _busFolderToken;
    public Action<string>? Mitschreiben;
    public volatile bool Beendet;
    private bool _geschlossen;
    public volatile bool FernBereit;
    private const string ResteSchluessel = "avatare_offen";
    private volatile bool _resteSchmutzig;
    public double LastReadMs;
    private float _cBlinkerL;
    private float _cBlinkerR;
    private float _cBrake;
    private float _cHeadlight;
    private float _cInterior;
    private float _cInnenlicht;
    // Fach = Platz in BusState (0 Blinker 1 links/2 rechts, 3 Scheinwerfer, 4 Fernlicht, 5 Gangwahl,
    // 6/7 Strom, 8 Drehzahl, 10 Lichthupe, 13 Innenlicht, 16/17 Zusatzlicht); leer: kein Name bekannt.
    internal static readonly string[] LightVars =
    {
        "lights_sw_blinker", "", "", "light_mode", "lights_fern", "antrieb_getr_gangwahl", "elec_busbar_avail",
        "elec_busbar_main_sw", "engine_n", "", "lichthupe", "", "", "lights_beleuchtung_unterdeck", "", "",
        "lights_abbl", "lights_auto_req",
    };
    // Ersatznamen: Blinker mit Vorzeichen, Lichtschalter mit Stufe 3.
    internal static readonly string[][] LightVarsAlt = { new[] { "blinker_mode" }, new string[0], new string[0], new[] { "lightswitch_mode" } };
    private int[]? _lightIdx;
    internal static readonly string[] HornVars = { "horn", "hupe", "sound_horn", "AI_Horn" };
    private float _cHorn;
    private List<(int, string)>? _hornReadVars;
    internal static readonly string[] HornHints = { "hupe", "horn", "fanfare" };
    private static readonly string[] KeineHupe = { "visible", "light", "licht", "volume", "lautstaerke", "pitch", "luftdruck", "tank", "anim", "delay" };
    public float LastBlinkL;
    public float LastBlinkR;
    public float LastBrake;
    public float LastHead;
    private float _cAbbl;
    private float _cFern;
    private float _cStand;
    private float _cEng;
    private float _cInj;
    private float _cLichthupe;
    private float _cBrakePedal;
    private float _cReverseOut;
    /// <summary>
    /// Eight names, matching the eight _cDoor fields that Kopf checks for any open door.
    /// </summary>
    internal static readonly string[] DoorVars = { "door_0", "door_1", "door_2", "door_3", "door_4", "door_5", "door_6", "door_7" };
    private int _ruppigJetzt;
    private int _cRuppig;
    private int _cKrach;
    private bool _krachStand;
    private float _cSeitePeak;
    private float _cSeiteJetzt;
    private int[]? _doorIdx;
    private float _cDoor0;
    private float _cDoor1;
    private float _cDoor2;
    private float _cDoor3;
    private float _cDoor4;
    private float _cDoor5;
    private float _cDoor6;
    private float _cDoor7;
    private float _cMatIdx;
    private float _cMatComplex;
    private float _cMatSuffix;
    private float _cMatRoute;
    private float _cMatPlusRoute;
    // je MP-Feld die Namen in der Reihenfolge, in der sie gesucht werden
    private static readonly string[][] MatrixNamen =
    {
        new[] { "Matrix_TerminusIndex", "IBIS_TerminusIndex", "ziel_aktuell" }, new[] { "Matrix_Linie_Complex", "IBIS_Linie_Complex" },
        new[] { "Matrix_Linie_Suffix", "IBIS_Linie_Suffix" }, new[] { "Matrix_IBIS_Route", "IBIS_Route" },
        new[] { "Matrix_IBISPlus_Route", "IBISPlus_Route" }, new[] { "rlbnd_ziel" }, new[] { "rlbnd_ln1" }, new[] { "rlbnd_ln2" }, new[] { "rlbnd_ln3" },
    };
    private int[]? _matIdx;
    private static readonly string[] MatLinieFaecher = { "Matrix_Linie", "Matrix_Nr" };
    // je AV-Feld
    private static readonly string[] AvatarMatrixNamen =
        { "Matrix_TerminusIndex", "IBIS_TerminusIndex", "IBIS_Linie_Complex", "IBIS_Linie_Suffix", "IBIS_Route", "IBISPlus_Route", "AI_target_index", "ziel_aktuell" };
    private static readonly TimeSpan ZielHaltZeit;
    private bool _hasRollband;
    private bool _matrixGesehen;
    private bool _rollbandGesehen;
    private float _cFarbSchema;
    private bool _repaintScanning;
    internal static readonly string[] VariantVars = { };
    private int _destCountdown;
    private int ZielNummer;
    private static readonly string[] ProbeFloats = { "Matrix_TerminusIndex", "IBIS_TerminusIndex", "Matrix_Linie_Complex", "IBIS_Linie_Complex" };
    private static readonly string[] ProbeStrings = { "Matrix_Linie", "Matrix_TerminusL1" };
    public float AbsX;
    public float AbsY;
    public float AbsZ;
    private float _cAbsX;
    private float _cAbsZ;
    private List<(int, string)>? _blinkerVars;
    public int MyGx;
    public int MyGy;
    public int CenGx;
    public int CenGy;
    public int AvKachel;
    public int AvGx;
    public int AvGy;
    public float AvX;
    public float AvZ;
    private bool _breakdownDone;
    private double _tIndexVeh;
    private OmsiHook.OmsiRoadVehicleInst? _me;
    public double ApplyMaxMs;
    public double TVerstecken;
    public double TPruefen;
    public double TKachel;
    public double TApply;
    public double TRepaint;
    public double TMatrix;
    public double TTrailer;
    public double TRaeder;
    public double TSonst;
    public double TBeschaffen;
    public double TSchilder;
    public Action<string>? MitspielerNeu;
    private static readonly int MatrixOftOffset;
    private static readonly int MatrixMinW;
    private static readonly bool MatrixPaintOn;
    private static readonly bool TourScanOn = true;
    internal static readonly bool TuerSelbstOn = true;
    private static readonly bool KiAvatarsOn;
    public static bool SparBetrieb;
    private static MethodInfo? _readInt;
    private static bool _d3dHookTried;
    private static bool _d3dHooked;
    private static string? _d3dHookInfo;
    private bool _tourScanning;
    private static readonly Dictionary<string, int> _fsMap = new();
    private static readonly object _fsGate = new();
    private static bool _fsMapBuilt;
    private static bool _fsCalibStarted;
    private static int _fsCap;
    private static bool _repaintInfoDone;
    public static bool ForceTrailerTransform;
    public volatile FahrtSpurDaten? FahrtSpur;
    private const int TtmTrips = 12;
    private const int TripGroesse = 40;
    private const int TripBusstops = 24;
    private const int HaltGroesse = 64;
    private const int HaltIdFormal = 12;
    private const int HaltIdReal = 16;
    private long _kasseCent;
    private int _kasseFahrscheine;
    private int _unklar;
    private int _ohneKauf;
    private bool _fahrgastLesbar;
    private long _pendCent;
    private float _pendSoll;
    private float _pendGegeben;
    private long _verkaufCent;
    private static readonly string[] TicketVars = { };
    private bool _ticketWacheGesucht;
    private int _ticketWuensche;
    private int _ticketVerkaeufe;
    private bool _ticketPackGelesen;
    private static bool _texDumped;
    private static bool _repaintProbed;
    private static bool _diffProbed;
    private const float SprungMeter = 500f;
    private const double UmzugRuheSek = 3.0;
    private float _sprungX, _sprungZ;
    private bool _sprungBezugDa;
    public static volatile bool Leitstellendienst;
    public static volatile bool VorfallImBus;
    private const double SpawnRadiusM = 3000.0;
    private const double SpawnHystereseM = 1000.0;
    private const double SpawnWarteSek = 30.0;
    internal const int NachsucheMindestMs = 8000;
    internal const int NachsucheHoechstMs = 30000;
    private int _waisenCursor;
    private const int WaisenBudgetMs = 40;
    private int _waisenGesehen;
    private int _vorratWeg;
    private int _geisterHoechste;
    private int _geisterWeg;
    private static readonly (string, string, string)[] _busSubstitutes = { };
    private static readonly string[][] _ordnerZwillinge =
    {
        new[] { "Solaris Urbino", "Solaris BVG", "Solaris Ganze Frontscheibe" },
        new[] { "Citybus 530 by Kajosoft", "Citybus 530 Facelift by Kajosoft" },
        new[] { "MB_C2_BSAG", "MB_C2_EN_BVG" },
        new[] { "HB76_MAN_LionsCity", "HB76_MAN_LionsCity_Selfmodded" },
    };
    private static readonly string[][] _dateiZwillinge =
    {
        new[] { @"vehicles\MB_C2_EN_BVG\MB_C2_E6_Gn_main.bus", @"vehicles\HB_MercedesBenz_C2\BSAG_MB_C2G_Hybrid_2019.bus" },
        new[] { @"vehicles\N_Solaris_III_Gen_Pack_Sobol\ContinentalMOKI3__U18_3D_Main.bus", @"vehicles\Solaris Urbino\Urbino 18 Main.bus" },
    };
    private static readonly string[] _fahrbarBevorzugt = { };
    private static readonly string[] _nurAlsKi = { };
    private static readonly string[] _nichtAlsKi = { };
    private const float StehtUnter = 0.5f;
    private const int SpawnWarteMaxSek = 60;
    private bool _ersterSpawnDa;
    internal const int TrailerNachlaufRunden = 3;
    private const int FindBudgetMs = 120;
    internal const int Plaetze = 128;
    private const float SchildHoeheM = 4.7f;
    private const float SchildWeiteM = 200f;
    private const float SchildOben = 0.02f;
    private static readonly TimeSpan TafelnHalten;
    private long _verworfenSpiegel;
    private long _verworfenAuge;
    private long _verworfenProj;
    private long _kamerazug;
    private Fahrweg? _tempoNetz;
    private bool _tempoNetzLaedt;
    private double _tempoKurs;
    private bool _tempoKursDa;
    private const int ListeTList = 40;
    private const int ListeCount = 44;
    private const int TListArray = 4;
    private const int VehPos = 4;
    private const int VehRot = 80;
    private const int VehKachelPnt = 716;
    private const int VehSichtbar = 732;
    private const int VehFarbSchema = 524;
    private const int VehTrafficType = 1012;
    private const int VehTempo = 1064;
    private const int VehPAI = 1572;
    private const int VehLicht = 1588;
    private const int VehBlinkL = 1596;
    private const int VehBlinkR = 1600;
    private const int VehBremse = 1604;
    private const int VehSchedLine = 1632;
    private const int VehTyp = 1808;
    private const int VehBlock = 1812;
    private int _unschedAdresse;
    private static MethodInfo? _readBlock;
    private static MethodInfo? _readStr;
    private static MethodInfo? _readStr4;
    private const int KachelAmpelGroupsOffset = 108;
    private const int MapKachelnOffset = 280;
    private const int MapKachelInfosOffset = 284;
    private const int KachelInfoBytes = 16;
    private const int KachelInfoX = 0;
    private const int KachelInfoY = 4;
    private const int KachelInfoMapKachel = 12;
    internal const int KachelInfoBytesProbe = 16;
    internal const int KachelInfoXProbe = 0;
    internal const int KachelInfoMapKachelProbe = 12;
    private const int KachelLoadedOffset = 56;
    private const int AmpelGroupBytes = 20;
    private const int AmpelGroupRunning = 12;
    private const int AmpelGroupTime = 16;
    private const int AmpelBytes = 28;
    private const int AmpelActPhase = 8;
    private const int AmpelAnforderung = 16;
    private const int AmpelAnfFrame = 20;
    private static MethodInfo? _readFloat;
    private static MethodInfo? _writeFloat;
    private static MethodInfo? _writeByte;
    private static MethodInfo? _readUInt;
    private static MethodInfo? _writeUInt;
    private bool _kachelRiegelGemeldet;
    public int RiegelGriff;
    public int AmpelnGelesenStill;
    public int AmpelnGeschrieben;
    public int AmpelnUebergangen;
    public int AmpelnFremdeKachel;
    public int AmpelnUnbekannteGruppe;
    public int AmpelnWilderZeiger;
    public int AmpelnStillGelassen;
    private uint _frameStand;
    public int AmpelnEntsperrt;
    public int KiAutosInWelt;
    private const float Versenkhoehe = -500f;
    private const int FuncPnts = 4;

    /// <summary>
    /// Date value cached from the last read.
    /// </summary>
    public int Datum => _cDatum;

    /// <summary>
    /// Looks up a stop in the current trip's stop id list, trying the hinted position first; see
    /// HaltPosition.
    /// </summary>
    private int HaltPositionInFahrt(int idCode, int hinweis)
    {
        return HaltPosition(_halteIds, idCode, hinweis);
    }

    /// <summary>
    /// Counts null, empty or whitespace-only text as missing, and also any text made only of
    /// hyphens, en or em dashes, dots and spaces. For example " -.- " is missing and "A" is not.
    /// Inner tabs or other characters make the name present.
    /// </summary>
    internal static bool NameFehlt(string? name)
    {
        string text = (name ?? "").Trim();
        if (text.Length == 0) return true;
        foreach (char c in text)
        {
            if (c != '-' && c != '–' && c != '—' && c != '.' && c != ' ')
                return false;
        }
        return true;
    }

    /// <summary>
    /// Turns a one-based number into a zero-based index within anzahl entries, or returns -1 when
    /// it is out of range. With anzahl 3: nr 1 gives 0, nr 3 gives 2, and nr 0 or 4 gives -1.
    /// </summary>
    internal static int PostenAusNummer(int nr, int anzahl)
    {
        if (nr < 1 || nr - 1 >= anzahl) return -1;
        return nr - 1;
    }

    /// <summary>
    /// Returns the index of idCode in halte. It returns -1 for a negative code, a null or empty
    /// array, or no match. The hint is checked first so a caller that knows the likely position
    /// skips the scan. With halte {7, 9, 9} and idCode 9, hint 2 returns 2, while hint 0 or -1
    /// falls through to the scan and returns the first match, 1.
    /// </summary>
    internal static int HaltPosition(uint[]? halte, int idCode, int hinweis)
    {
        if (idCode < 0 || halte == null || halte.Length == 0) return -1;
        // The cast happens only after the negative check, so the comparison with the uint entries
        // cannot wrap a negative code into a large id.
        uint id = (uint)idCode;
        if (hinweis >= 0 && hinweis < halte.Length && halte[hinweis] == id)
            return hinweis;
        for (int i = 0; i < halte.Length; i++)
        {
            if (halte[i] == id) return i;
        }
        return -1;
    }

    public string LenkDiag => _lenkKamera.Diag;

    /// <summary>
    /// Setting through the property records the source as "?".
    /// </summary>
    public float SitzWunsch
    {
        get => _sitzWunsch;
        set => SitzSetzen(value, "?");
    }

    /// <summary>
    /// Records the source and the local time only when the value actually changes, so repeated
    /// writes of the same value keep the earlier source. float.Equals also treats NaN as equal to
    /// NaN, which == does not.
    /// </summary>
    public void SitzSetzen(float meter, string woher)
    {
        if (!_sitzWunsch.Equals(meter))
            _sitzWoher = woher + " " + DateTime.Now.ToString("HH:mm:ss");
        _sitzWunsch = meter;
    }

    /// <summary>
    /// Applies _sitzWunsch to every driver camera of the given vehicle and leaves a one-line status
    /// in SitzDiag. Any exception is caught, and the status then shows only its type.
    /// </summary>
    private void SitzFuehren(OmsiHook.OmsiRoadVehicleInst me)
    {
        try
        {
            OmsiHook.OmsiCamera[] kameras = me.Cameras_Driver;
            int anzahl = kameras != null ? kameras.Length : 0;
            // Without driver cameras there is nothing to move, so only the status text is set.
            if (anzahl <= 0)
            {
                SitzDiag = "Sitz[keine Fahrerkamera]";
                return;
            }

            // Base heights are recaptured when none exist yet, when the camera count changed, or
            // when the current bus path differs, ignoring case, from the one they were taken for.
            // A null or empty current bus path never triggers a recapture.
            if (_sitzBasis == null || _sitzBasis.Length != anzahl
                || (!string.IsNullOrEmpty(_cBusPath)
                    && !string.Equals(_sitzBus, _cBusPath, StringComparison.OrdinalIgnoreCase)))
            {
                _sitzBasis = new float[anzahl];
                for (int i = 0; i < anzahl; i++)
                    _sitzBasis[i] = kameras![i].Pos.y;
                _sitzBus = _cBusPath ?? "";
            }

            // Each camera is set to its own base plus the offset. With base 1.80 and offset 0.05
            // it ends at 1.85. A later offset of -0.10 gives 1.70, because offsets replace each
            // other instead of adding up.
            for (int i = 0; i < anzahl; i++)
                HoeheSetzen(kameras![i], _sitzBasis[i] + _sitzWunsch);

            // The active camera's height is read only for the status line; if the read fails it
            // shows as n/v.
            float aktiv = float.NaN;
            try
            {
                aktiv = me.Camera_Driver.Pos.y;
            }
            catch
            {
            }

            SitzDiag = $"Sitz[wunsch={_sitzWunsch:F2} basis={_sitzBasis[0]:F2} aktiv={(float.IsNaN(aktiv) ? "n/v" : aktiv.ToString("F2"))} kameras={anzahl}"
                + (_sitzWoher.Length > 0 ? " von=" + _sitzWoher : "") + "]";
        }
        catch (Exception ex)
        {
            SitzDiag = "Sitz[Fehler: " + ex.GetType().Name + "]";
        }
    }

    /// <summary>
    /// Reads the camera position, replaces only y and writes the vector back. The write is skipped
    /// when the height is already within 0.0005 of the target, and failures are swallowed so one
    /// camera cannot stop the loop over the others.
    /// </summary>
    private static void HoeheSetzen(OmsiHook.OmsiCamera kamera, float y)
    {
        try
        {
            OmsiHook.D3DVector pos = kamera.Pos;
            if (Math.Abs(pos.y - y) < 0.0005f) return;
            pos.y = y;
            kamera.Pos = pos;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Display snapshot built from the cached _c fields. The bus counts as standing when the speed
    /// is below 0.5 in either direction. Doors count as open when any of the eight door values
    /// exceeds 0.1. Speed is scaled by 3.6, so 10 becomes 36.
    /// </summary>
    public Kopfangaben Kopf => new Kopfangaben(
        _cUmlaufName, LinieGueltig ?? "", ZielGueltig ?? "", _cDelaySec,
        _cHaltName, _cHaltZeit, _cHaltWeit, _cUhrzeit, _cTempInnen, _cTempAussen,
        _cPaxNun, _cPaxMax, _cHaltIndex, _cHalteGesamt,
        Math.Abs(_cSpeed) < 0.5f, _cHaltewunsch,
        _cDoor0 > 0.1f || _cDoor1 > 0.1f || _cDoor2 > 0.1f || _cDoor3 > 0.1f
            || _cDoor4 > 0.1f || _cDoor5 > 0.1f || _cDoor6 > 0.1f || _cDoor7 > 0.1f,
        _drvHofName, _cBusPath, Math.Abs(_cSpeed) * 3.6f, _cHaltWeitM,
        _cMatLinie ?? "", _cMatTerm1 ?? "");

    /// <summary>
    /// Overload that leaves fetching the vehicle to the hook.
    /// </summary>
    private void PlatzGehoertUns(int idx)
    {
        PlatzGehoertUns(idx, null);
    }

    /// <summary>
    /// Marks a slot as created here: it adds the index to _unserePlaetze and stamps the vehicle's
    /// Debug field with UnserZeichen. The vehicle is fetched from the hook only when none is
    /// passed, and negative indices are ignored. If stamping fails, the slot still stays in the
    /// set.
    /// </summary>
    private void PlatzGehoertUns(int idx, OmsiHook.OmsiRoadVehicleInst? v)
    {
        if (idx < 0) return;
        lock (_unserePlaetze)
        {
            _unserePlaetze.Add(idx);
        }
        try
        {
            v ??= _hook.GetRoadVehicleInst(idx);
            if (v != null && !v.IsNull)
                v.Debug = UnserZeichen;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the set first and then falls back to the marker in the vehicle's Debug field. A match
    /// found there is added to the set, so the next check is a plain lookup. Any read failure
    /// counts as not ours.
    /// </summary>
    private bool PlatzIstUnserer(int idx)
    {
        lock (_unserePlaetze)
        {
            if (_unserePlaetze.Contains(idx)) return true;
        }
        try
        {
            OmsiHook.OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(idx);
            if (v != null && !v.IsNull && Math.Abs(v.Debug - UnserZeichen) < 0.5f)
            {
                lock (_unserePlaetze)
                {
                    _unserePlaetze.Add(idx);
                }
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Registers the running spawn task so that SpawnLaeuftNoch keeps the gate closed until the
    /// task completes or the emergency deadline passes.
    /// </summary>
    private static void SpawnLaeuft(Task t)
    {
        lock (_spawnTorLock)
        {
            _laufenderSpawn = t;
        }
    }

    /// <summary>
    /// True while a registered task has not completed and the emergency deadline has not passed.
    /// Its callers shown here hold _spawnTorLock when they call it.
    /// </summary>
    private static bool SpawnLaeuftNoch()
    {
        Task? t = _laufenderSpawn;
        return t != null && !t.IsCompleted && DateTime.UtcNow < _spawnNotBis;
    }

    private static string SpawnTorGrund()
    {
        lock (_spawnTorLock)
        {
            if (SpawnLaeuftNoch())
            {
                // _spawnNotBis lies SpawnNotfristMs after the gate was taken, so adding that span
                // back gives the elapsed time. For example, 60 s after taking the gate: -240 s +
                // 300 s = 60 s.
                double seitMs = (DateTime.UtcNow - _spawnNotBis).TotalMilliseconds + SpawnNotfristMs;
                return $"wartet: ein anderer Bus wird noch gebaut (seit {seitMs / 1000.0:F0}s)";
            }
            // After SpawnTorFreigeben the cooldown end is MinValue, rest is negative, and the
            // general waiting text is returned.
            double rest = (_spawnTorBis - DateTime.UtcNow).TotalSeconds;
            return rest > 0 ? $"wartet: Sperre nach dem letzten Bau, noch {rest:F0}s" : "wartet auf das Spawn-Tor";
        }
    }

    /// <summary>
    /// Refuses while an earlier task still runs or the cooldown is active. Otherwise it sets a 30 s
    /// cooldown and a 5 minute emergency deadline and clears the old task, so only a task
    /// registered afterwards through SpawnLaeuft can keep the gate closed.
    /// </summary>
    private static bool SpawnTorNehmen()
    {
        lock (_spawnTorLock)
        {
            if (SpawnLaeuftNoch()) return false;
            if (DateTime.UtcNow < _spawnTorBis) return false;
            _spawnTorBis = DateTime.UtcNow.AddMilliseconds(SpawnRiegelMs);
            _spawnNotBis = DateTime.UtcNow.AddMilliseconds(SpawnNotfristMs);
            _laufenderSpawn = null;
            return true;
        }
    }

    /// <summary>
    /// Ends the cooldown and forgets the task so the next SpawnTorNehmen succeeds at once.
    /// _spawnNotBis is left as it is, but without a registered task it has no effect.
    /// </summary>
    private static void SpawnTorFreigeben()
    {
        lock (_spawnTorLock)
        {
            _spawnTorBis = DateTime.MinValue;
            _laufenderSpawn = null;
        }
    }

    /// <summary>
    /// Thin wrappers that let tests reach the private static helpers and the gate state.
    /// </summary>
    internal static string NormalizeBusPathFuerTest(string p) => NormalizeBusPath(p);

    internal static bool SpawnTorNehmenFuerTest() => SpawnTorNehmen();

    internal static void SpawnTorFreigebenFuerTest() => SpawnTorFreigeben();

    internal static void SpawnLaeuftFuerTest(Task t) => SpawnLaeuft(t);

    /// <summary>
    /// Expires only the cooldown; a registered task still keeps the gate closed.
    /// </summary>
    internal static void SpawnFristAbgelaufenFuerTest()
    {
        lock (_spawnTorLock)
        {
            _spawnTorBis = DateTime.MinValue;
        }
    }

    /// <summary>
    /// Expires only the emergency deadline, so a registered task that is still running stops
    /// blocking the gate.
    /// </summary>
    internal static void SpawnNotfristAbgelaufenFuerTest()
    {
        lock (_spawnTorLock)
        {
            _spawnNotBis = DateTime.MinValue;
        }
    }

    /// <summary>Ein Bus-Erzeugen steht seit <paramref name="seit"/> aus, wie beim Start eines Spawns.</summary>
    internal void SpawnImGangFuerTest(DateTime seit)
    {
        _spawnInFlight = true;
        _spawnSeit = seit;
    }

    /// <summary>Eine geladene Kachel, deren Tabelle zuletzt zur Zeit <paramref name="bestaetigt"/> bestaetigt wurde.</summary>
    internal void KachelFuerTest(short gx, short gy, DateTime bestaetigt)
    {
        _kachelAdressen[(gx, gy)] = (0, new object());
        // The read time is set to now while the confirmation time comes from the caller, so a test
        // can make the table look freshly read but confirmed long ago.
        _kachelnGelesen = DateTime.UtcNow;
        _kachelnBestaetigt = bestaetigt;
    }

    public bool Attached { get; private set; }

    /// <summary>
    /// Only an AI vehicle whose driver has a timetable gets Setzen; every other combination of the
    /// two flags gets Loeschen.
    /// </summary>
    public static Dienst DienstWeg(bool istKi, bool fahrerHatFahrplan)
    {
        return istKi && fahrerHatFahrplan ? Dienst.Setzen : Dienst.Loeschen;
    }

    /// <summary>
    /// Reports the game as gone only when the hooked process is missing or has exited and no
    /// process named Omsi is running. If listing the processes fails it returns false, so an error
    /// is never taken as the game having quit. The listed processes are disposed either way.
    /// </summary>
    private bool OmsiWeg()
    {
        try
        {
            Process p = _hook.OmsiProcess;
            if (p != null && !p.HasExited) return false;
        }
        catch
        {
        }
        try
        {
            Process[] laufend = Process.GetProcessesByName("Omsi");
            try
            {
                return laufend.Length == 0;
            }
            finally
            {
                foreach (Process p in laufend)
                {
                    try
                    {
                        p.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the name of the HOF entry at idx for the vehicle's type. It returns an empty string
    /// for a null list, an out-of-range index, a null name or any read failure.
    /// </summary>
    private static string HofName(OmsiHook.OmsiRoadVehicleInst inst, int idx)
    {
        try
        {
            OmsiHook.OmsiHOF[] hoefe = inst.RoadVehicle.Hoefe;
            if (hoefe != null && idx >= 0 && idx < hoefe.Length)
                return hoefe[idx].Name ?? "";
        }
        catch
        {
        }
        return "";
    }
}
