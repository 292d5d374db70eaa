/*
 * Turns the driver camera into the bend: from the vehicle's heading it derives a yaw rate, from
 * yaw rate and speed a curvature, and from that a look angle toward a point ahead. Takt runs on
 * the caller's thread, stores camera and target under _sperre and starts FadenLauf once. That
 * background thread eases the applied offset toward the target and writes it onto the camera
 * heading about every millisecond, also easing back to zero after switch-off. Holding the middle
 * mouse button leaves the camera to the user, and a short trace of the writes can be fetched with
 * SpurAbholen.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using OmsiHook;

namespace JalbeRo;

// Dreht die Kamera mit dem Kurvenwinkel mit.
public sealed class LenkKamera {
    // Vorausschau auf dem Weg voraus.
    public const float VorausschauM = 10f;
    /// <summary>
    /// Radians per camera angle unit; target angles in radians are divided by it before they are
    /// added to Angle_HDG.
    /// </summary>
    public const float BogenJeEinheit = (float)(Math.PI / 180.0);
    /// <summary>
    /// Time constant of each stage in Nachziehen, and also the offset size above which FadenLauf
    /// checks whether the render angle followed.
    /// </summary>
    public const float StufeSek = 0.3f;
    public const float HoechstGrad = 35f;
    public const float GlaettungSek = 0.35f;
    /// <summary>
    /// Above this many degrees ZielWinkel compresses the angle smoothly, adding at most
    /// VorausschauM degrees more.
    /// </summary>
    public const float KnieGrad = 25f;
    public const float DrehGlaettungSek = 0.7f;
    /// <summary>
    /// Below 1.5 m/s no curvature is derived; full weight is reached at 6 m/s.
    /// </summary>
    public const float MindestTempoMs = 1.5f;
    public const float VollTempoMs = 6f;
    /// <summary>
    /// Used both as the yaw sampling window in seconds in Drehung and as the angle below which an
    /// offset counts as zero.
    /// </summary>
    public const float FensterSek = 0.05f;
    public const float HoechstDrehRate = 1.5f;
    public const double SpurSek = 30;
    public const double SpurAbstandMs = 20;
    const int TasteMitte = 0x04;
    public const float FreiZurueckSek = 0.25f;
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int taste);
    /// <summary>
    /// The high bit of GetAsyncKeyState means the middle mouse button is down right now; a failed
    /// call counts as not pressed.
    /// </summary>
    static bool MitteGedrueckt() {
        try { return (GetAsyncKeyState(TasteMitte) & 0x8000) != 0; } catch { return false; }
    }
    float _drehRate, _fensterSek;
    OmsiCamera? _kam;
    float _ziel, _versatz, _stufe1;
    bool _an;
    int _verworfen, _verworfenZuletzt;
    Thread? _faden;
    public string Diag = "";
    public readonly List<string> SpurZeilen = new();
    float _letzteBusRichtung = float.NaN;
    DateTime _letzteZeit = DateTime.MinValue;
    DateTime _zaehlBis = DateTime.MinValue;
    readonly object _sperre = new();
    float _normZuletzt, _hdgZuletzt, _renderZuletzt;
    bool _frei; float _freiRest; float _tempoMs;
    int _schreibenJeSek, _schreibenZaehler, _zurueckJeSek, _zurueckZaehler;
    int _ungedrehtJeSek = -1, _ungedrehtZaehler, _probenZaehler;
    DateTime _spurAb = DateTime.MinValue;
    double _spurLetzteMs = -1; bool _spurFertig;

    /// <summary>
    /// Camera and offsets are shared with FadenLauf and are cleared under the lock; heading history
    /// and yaw rate are touched only from the Takt side.
    /// </summary>
    public void Zuruecksetzen() {
        lock (_sperre) { _kam = null; _versatz = 0; _stufe1 = 0; _ziel = 0; }
        _letzteBusRichtung = float.NaN; _drehRate = 0; _fensterSek = 0;
    }

    public void Takt(OmsiRoadVehicleInst me, float tempoMs, bool an, float staerke, int richtung = 1) {
        var jetzt = DateTime.UtcNow;
        // The first call gets dt 0, and gaps are capped at 0.5 s so a pause does not produce one
        // huge step.
        var dt = _letzteZeit == DateTime.MinValue ? 0f : (float)(jetzt - _letzteZeit).TotalSeconds;
        _letzteZeit = jetzt;
        if (dt > 0.5f) dt = 0.5f;
        OmsiCamera? cam;
        try { cam = me.Camera_Driver; } catch { Diag = "Lenkkamera[keine Kamera]"; return; }
        if (cam == null || cam.IsNull) { Diag = "Lenkkamera[keine Kamera]"; return; }
        var rot = float.NaN;
        try { rot = BusRichtung(me.Rotation); } catch { }
        if (!Drehung(rot, dt)) _verworfen++;
        var kruemmung = Kruemmung(_drehRate, tempoMs);
        var winkel = BogenJeEinheit * (richtung < 0 ? -1f : 1f);
        // When switched off the target is zero, so the thread eases the camera back instead of
        // snapping.
        var ziel = an ? ZielWinkel(kruemmung, VorausschauM, staerke) / winkel : 0f;
        float anteilAktuell, normAktuell, hdgAktuell, renderAktuell; int schreibt;
        lock (_sperre) {
            _kam = cam; _ziel = ziel; _an = an; _tempoMs = tempoMs;
            anteilAktuell = _versatz; normAktuell = _normZuletzt; hdgAktuell = _hdgZuletzt; renderAktuell = _renderZuletzt; schreibt = _schreibenJeSek;
        }
        // Started once, on the first switch-on; the loop has no exit, and as a background thread
        // it does not hold the process open.
        if (an && _faden == null) {
            _faden = new Thread(FadenLauf) { Name = "Lenkkamera", IsBackground = true, Priority = ThreadPriority.AboveNormal };
            _faden.Start();
        }
        if (jetzt >= _zaehlBis) { _zaehlBis = jetzt.AddSeconds(1); _verworfenZuletzt = _verworfen; _verworfen = 0; }
        // Diagnostics stay visible while the offset is still returning after switch-off.
        if (an || !(Math.Abs(anteilAktuell) < FensterSek)) {
            Diag = $"Lenkkamera[{(an ? "an" : "aus, faehrt zurueck")} {staerke * 100:F0}% kurve={kruemmung:F4} dreh={_drehRate:F3} " +
                   $"v={tempoMs:F1} ziel={ziel * winkel * 180 / Math.PI:F1}° anteil={anteilAktuell:F2} norm={normAktuell:F2} " +
                   $"hdg={hdgAktuell:F2} render={renderAktuell:F2} schreibt={schreibt}/s zurueckgesetzt={_zurueckJeSek}/s " +
                   $"{(_frei ? "MAUS-FREI " : "")}ungedreht={(_ungedrehtJeSek < 0 ? "-" : _ungedrehtJeSek + "%")} verworfen={_verworfenZuletzt}/s]";
        } else {
            Diag = "";
        }
    }

    void FadenLauf() {
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var jetzt = uhr.Elapsed.TotalSeconds;
        var geschriebenZuvorLaeuft = jetzt;
        while (true) {
            var neu = uhr.Elapsed.TotalSeconds;
            var dtR = (float)Math.Min(0.05, neu - jetzt); jetzt = neu;
            OmsiCamera? kam = null; var winkelKamera = 0f;
            lock (_sperre) {
                var ziel0 = _kam; var uebernehmen = MitteGedrueckt();
                // Work continues after switch-off until offset, first stage and user remainder
                // have all dropped below FensterSek.
                if (ziel0 != null && (_an || Math.Abs(_versatz) >= FensterSek || Math.Abs(_stufe1) >= FensterSek || Math.Abs(_freiRest) >= FensterSek)) {
                    Nachziehen(ref _stufe1, ref _versatz, _an ? _ziel : 0f, dtR);
                    if (uebernehmen) {
                        _frei = true;
                    } else {
                        try {
                            var rahmen = ziel0.Angle_HDG_Norm;
                            var vorher = ziel0.Angle_HDG;
                            // After the middle button is released, the gap between the heading the
                            // user left and base plus offset becomes the remainder; with 1 ms
                            // steps it shrinks about 0.4 % per step and is zeroed below 0.02.
                            if (_frei) { _freiRest = vorher - (rahmen + _versatz); _frei = false; }
                            _freiRest *= MathF.Exp(-dtR / FreiZurueckSek);
                            if (Math.Abs(_freiRest) < 0.02f) _freiRest = 0;
                            // Once everything has settled after switch-off, the plain base heading
                            // is written and the filter state is zeroed.
                            var loslassen = !_an && Math.Abs(_versatz) < FensterSek && _freiRest == 0;
                            var norm = loslassen ? rahmen : rahmen + _versatz + _freiRest;
                            if (loslassen) { _versatz = 0; _stufe1 = 0; }
                            // Counts a reset by the game: the last written heading differed from
                            // base, yet the value read back equals base.
                            if (Math.Abs(_hdgZuletzt - rahmen) > FensterSek && Math.Abs(vorher - rahmen) < 0.001f) _zurueckZaehler++;
                            ziel0.Angle_HDG = norm;
                            var sieht = ziel0.Angle_HDG_Render;
                            // Only clearly turned writes are sampled; ungedreht is the per-second
                            // share where the render angle still sits at base.
                            if (Math.Abs(norm - rahmen) > StufeSek) {
                                _probenZaehler++;
                                if (Math.Abs(sieht - rahmen) < FensterSek) _ungedrehtZaehler++;
                            }
                            _normZuletzt = rahmen; _hdgZuletzt = norm; _renderZuletzt = sieht;
                            _schreibenZaehler++;
                            SpurFuehren(DateTime.UtcNow, rahmen, vorher, norm, sieht);
                            // Only a write that really differs from base is held in the spin loop
                            // below.
                            if (Math.Abs(norm - rahmen) > 0.02f) { winkelKamera = norm; kam = ziel0; }
                        } catch { }
                    }
                }
                if (neu - geschriebenZuvorLaeuft >= 1) {
                    _schreibenJeSek = _schreibenZaehler; _schreibenZaehler = 0;
                    _zurueckJeSek = _zurueckZaehler; _zurueckZaehler = 0;
                    _ungedrehtJeSek = _probenZaehler > 0 ? (int)Math.Round(100.0 * _ungedrehtZaehler / _probenZaehler) : -1;
                    _ungedrehtZaehler = _probenZaehler = 0;
                    geschriebenZuvorLaeuft = neu;
                }
            }
            if (kam != null) {
                // Kurz nach dem Schreiben noch einmal nachfassen.
                var besitzlich = uhr.Elapsed.TotalSeconds + 0.001;
                try {
                    while (uhr.Elapsed.TotalSeconds < besitzlich) {
                        if (Math.Abs(kam.Angle_HDG - winkelKamera) > 0.001f) {
                            kam.Angle_HDG = winkelKamera;
                            lock (_sperre) { _zurueckZaehler++; }
                        }
                        Thread.SpinWait(20);
                    }
                    continue;
                } catch { Thread.Sleep(1); continue; }
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Runs under _sperre from FadenLauf: starts once speed reaches 1 m/s, adds a line at most
    /// every 20 ms, and after 30 s stops for good.
    /// </summary>
    void SpurFuehren(DateTime jetzt, float norm, float vorher, float geschrieben, float render) {
        if (_spurFertig) return;
        if (_spurAb == DateTime.MinValue) {
            if (Math.Abs(_tempoMs) < 1f) return;
            _spurAb = jetzt;
            SpurZeilen.Add("Lenkspur Anfang - alle 20 ms: ms v ziel anteil norm vorher geschrieben render");
        }
        var ms = (jetzt - _spurAb).TotalMilliseconds;
        if (ms > SpurSek * 1000) { _spurFertig = true; SpurZeilen.Add("Lenkspur Ende"); return; }
        if (_spurLetzteMs >= 0 && ms - _spurLetzteMs < SpurAbstandMs) return;
        _spurLetzteMs = ms;
        SpurZeilen.Add(FormattableString.Invariant($"Lenkspur {ms:F0} {_tempoMs:F2} {_ziel:F3} {_versatz:F3} {norm:F3} {vorher:F3} {geschrieben:F3} {render:F3}"));
    }

    public List<string> SpurAbholen() {
        lock (_sperre) { if (SpurZeilen.Count == 0) return new(); var s = new List<string>(SpurZeilen); SpurZeilen.Clear(); return s; }
    }

    // Heading = Rotation um die Hochachse, gleich atan2(2(x z + w y), 1 - 2(x x + y y)).
    internal static float BusRichtung(D3DXQuaternion q)
        => MathF.Atan2(2f * (q.x * q.z + q.w * q.y), 1f - 2f * (q.x * q.x + q.y * q.y));

    // Differenz auf $(-\pi, \pi]$ gebracht
    internal static float Winkeldifferenz(float a, float b) {
        // Example: a = 3.1 and b = -3.1 give 6.2, wrapped to about -0.083, the short way round.
        var d = a - b;
        while (d > MathF.PI) d -= 2f * MathF.PI;
        while (d <= -MathF.PI) d += 2f * MathF.PI;
        return d;
    }

    /// <summary>
    /// Collects dt until FensterSek has passed, then takes the heading change per window; a NaN
    /// heading or an open window counts as plausible. Example: 0.01 rad over 0.05 s is 0.2 rad/s,
    /// accepted and smoothed with a factor of about 0.069.
    /// </summary>
    internal bool Drehung(float busRichtung, float dt) {
        if (float.IsNaN(busRichtung)) return true;
        if (float.IsNaN(_letzteBusRichtung)) { _letzteBusRichtung = busRichtung; _fensterSek = 0; return true; }
        _fensterSek += dt;
        if (_fensterSek < FensterSek) return true;
        var diff = Winkeldifferenz(busRichtung, _letzteBusRichtung);
        var drehRate = diff / _fensterSek;
        var drehungPlausibel = Math.Abs(drehRate) <= HoechstDrehRate;
        if (drehungPlausibel) _drehRate = Glaetten(_drehRate, drehRate, _fensterSek, DrehGlaettungSek);
        _letzteBusRichtung = busRichtung; _fensterSek = 0;
        return drehungPlausibel;
    }

    internal float DrehRate => _drehRate;

    /// <summary>
    /// Yaw rate over speed gives curvature, capped to ±0.2 and faded in between the two speeds.
    /// Example: 0.2 rad/s at 3.75 m/s gives 0.053 with weight 0.5, so 0.027.
    /// </summary>
    internal static float Kruemmung(float drehRate, float tempoMs) {
        var v = Math.Abs(tempoMs);
        if (v < MindestTempoMs || float.IsNaN(drehRate)) return 0f;
        var gewicht = Math.Clamp((v - MindestTempoMs) / (VollTempoMs - MindestTempoMs), 0f, 1f);
        return Math.Clamp(drehRate / v, -0.2f, 0.2f) * gewicht;
    }

    /// <summary>
    /// Angle toward the point VorausschauM ahead, scaled by staerke up to 2. Example: curvature
    /// 0.027 gives atan(0.27), about 15°, below the knee; a raw 40° becomes 25 + 10·tanh(1.5),
    /// about 34°, so results approach 35°.
    /// </summary>
    internal static float ZielWinkel(float invRGerichtet, float vorausschau, float staerke) {
        var roh = MathF.Atan(vorausschau * invRGerichtet) * Math.Clamp(staerke, 0f, 2f) * 180f / MathF.PI;
        var mag = Math.Abs(roh);
        if (mag > KnieGrad) mag = KnieGrad + VorausschauM * MathF.Tanh((mag - KnieGrad) / VorausschauM);
        return MathF.Sign(roh) * mag * MathF.PI / 180f;
    }

    /// <summary>
    /// Two lags in series make the offset start gently instead of following the target's jumps.
    /// </summary>
    internal static void Nachziehen(ref float stufe1, ref float anteil, float ziel, float dt) {
        stufe1 = Glaetten(stufe1, ziel, dt, StufeSek);
        anteil = Glaetten(anteil, stufe1, dt, StufeSek);
    }

    /// <summary>
    /// Exponential step toward the target scaled by elapsed time; dt of 0 or less changes nothing.
    /// Example: dt 0.05 with time constant 0.3 gives a factor of 0.154.
    /// </summary>
    internal static float Glaetten(float ist, float ziel, float dt, float zeitkonstante) {
        if (dt <= 0) return ist;
        var faktor = 1f - MathF.Exp(-dt / Math.Max(0.01f, zeitkonstante));
        return ist + (ziel - ist) * faktor;
    }
}
