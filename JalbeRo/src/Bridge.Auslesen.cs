/*
 * Reads the player's bus from OMSI once per call and turns it into a BusState snapshot to send to
 * other players. If the player sits in another player's bus, the own bus is still read and
 * reported. Slot lookups for lights, doors and matrix are resolved once and cached, and heavy
 * reads are throttled by counters or timestamps. Each result is kept in _lastLocal, which is
 * returned while the start latch is set or on a bus change. On failure it returns null and sets
 * LastProblem.
 */
using System;
using System.Diagnostics;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    // Liest einen BusState.
    public BusState? ReadLocal()
    {
        // The timer covers the whole call, including early returns; the finally block copies it to
        // LastReadMs and only lowers MinReadMs for a positive time below the current minimum.
        _readTimer.Restart();
        // Hinter dem Spiel-Start-Riegel wird OMSI nicht gelesen; der letzte
        // Zustand bleibt gueltig.
        if (RiegelSteht()) return _lastLocal;
        // All OMSI access sits in this try, so a failed read never escapes; the catch turns it
        // into LastProblem and a null result.
        try
        {
            // Measures only the index and vehicle selection below and is stored in _tIndexVeh for
            // the one-time timing breakdown.
            var lw = Stopwatch.StartNew();
            int idx = _hook.Globals.PlayerVehicleIndex;
            PlayerVehicleIndex = idx;
            // A negative index means no player vehicle, so the cached vehicle and its slot are
            // dropped and the next valid index forces a fresh pick.
            if (idx < 0) { _me = null; _meIdx = -1; LastProblem = "Noch kein Spielerfahrzeug – Karte geladen und im Bus?"; return null; }
            // Sitzt der Spieler in einem Bus eines anderen Mitspielers, wird
            // weiter der eigene Bus gelesen und gemeldet.
            if (_fremderBus.Length > 0 && idx == _meIdx)
            {
                // The player has returned to the remembered own slot, so the note about the other
                // player's bus is cleared once.
                _meldungen.Enqueue($"Spieler ist zurueck im eigenen Bus (Platz {idx}).");
                _fremderBus = "";
            }
            // Only taken when a valid own bus exists and the new slot passes PlatzIstUnserer; _me
            // and _meIdx stay unchanged, so the rest of the call keeps reading the own bus.
            if (_me is not null && !_me.IsNull && idx != _meIdx && PlatzIstUnserer(idx))
            {
                var avatar = WessenAvatar(idx);
                // The message is queued only when the avatar name changes, so staying in the same
                // foreign bus does not repeat it every tick.
                if (_fremderBus != avatar)
                {
                    _fremderBus = avatar;
                    _meldungen.Enqueue($"Spieler sitzt im Bus von {avatar} (Platz {idx}) - " +
                        $"er wird NICHT als eigener gemeldet, gesendet wird weiter der eigene (Platz {_meIdx}).");
                }
                // Eigenen Bus weiterlesen.
                PlayerVehicleIndex = _meIdx;
            }
            else if (_me is null || _me.IsNull || idx != _meIdx)
            {
                // Leaving a foreign bus for a slot that is not one of those gets a single message
                // before the new vehicle is taken.
                if (_fremderBus.Length > 0)
                {
                    _meldungen.Enqueue($"Spieler hat den Bus von {_fremderBus} verlassen.");
                    _fremderBus = "";
                }
                // BusWechsel runs only when the vehicle is really adopted; a vehicle that
                // IstEigenerNachlaeufer matches keeps the old vehicle and index.
                var neu = _hook.Globals.PlayerVehicle;
                // Nachlaeufer des eigenen Busses nicht uebernehmen.
                if (IstEigenerNachlaeufer(neu)) { PlayerVehicleIndex = _meIdx; }
                else { _me = neu; _meIdx = idx; BusWechsel(); }
            }
            var me = _me;
            // Records the selection time measured since the stopwatch started above.
            _tIndexVeh = lw.Elapsed.TotalMilliseconds;

            // Anzeige-Dateien des Wagens laufend pruefen.
            ScanRepaintFileThrottled();
            // These one-time and throttled helpers run before the null check below and are handed
            // the vehicle even when it is null.
            RepaintInfoOnce(me);
            BuildFsMapOnce(me);
            ReadMapNameOnce();
            ScanTourThrottled();

            if (me is null || me.IsNull)
            { _me = null; LastProblem = "Kein Spielerfahrzeug – sitzt du schon im Bus?"; return null; }
            // The message is cleared while in the own bus and stays visible for as long as
            // _fremderBus holds a name.
            LastProblem = _fremderBus.Length == 0 ? ""
                : string.Format(Loc.T("Du sitzt im Bus von {0}. Er wird nicht als deiner gemeldet – wechsle zurück in deinen eigenen Bus."), _fremderBus);

            // Bestelltes Farbschema setzen
            {
                // A requested colour scheme is applied once; the request is reset to -1 even if
                // setting it throws, so a failing scheme is not retried.
                int ziel = _pendingFs;
                if (ziel >= 0)
                {
                    try { me.FarbSchema = ziel; } catch { }
                    _pendingFs = -1;
                    // MinValue makes the throttled repaint scan run again on the next call, so the
                    // display reflects the new scheme.
                    _nextRepaintScan = DateTime.MinValue;   // Anzeige neu einlesen
                }
            }

            // Each of the three reads below is timed separately for ReadBreakdown.
            var lm = Stopwatch.StartNew();
            var p = me.Position;                    // intern: D3DVector x/y/z
            double tPos = lm.Elapsed.TotalMilliseconds;
            lm.Restart();
            var q = me.Rotation;                    // D3DXQuaternion x/y/z/w
            double tRot = lm.Elapsed.TotalMilliseconds;
            lm.Restart();
            int kachel = me.Kachel;
            double tKachel = lm.Elapsed.TotalMilliseconds;
            try
            {
                // On failure AbsX/AbsY/AbsZ keep their previous values.
                var m = me.AbsPosition_ThreadFree;  // intern: D3DMatrix
                var t = m.Position;                 // dort: Position
                AbsX = t.x; AbsY = t.y; AbsZ = t.z;
            }
            catch { }
            // Tile coordinates also keep their previous values if any of these reads throws.
            try { var mk = me.MyKachelPnt; MyGx = mk.x; MyGy = mk.y; var ck = me.CenterKachel; CenGx = ck.x; CenGy = ck.y; } catch { }

            // _cSpeed is only read near the end of the method, so this call, TempoLesen and the
            // lane camera all get the previous tick's speed.
            _kachel.Melden(_cMapName, MyGx, MyGy, p.x, p.z, AbsX, AbsZ, _cSpeed);
            try { TempoLesen(MyGx, MyGy, p.x, p.z, _cSpeed); } catch { }
            _cAbsX = AbsX; _cAbsZ = AbsZ;
            // Eigener Anhaenger laufend suchen (gedrosselt)
            ScanOwnTrailerThrottled(p, kachel);
            {
                // Reset every tick; it becomes true only when the trailer instance is read
                // successfully in this tick.
                _cHasTrailer = false;
                if (_drvTrailerIdx >= 0)
                {
                    try
                    {
                        // The trailer instance is cached and fetched again only when it is
                        // missing, null, or belongs to a different index than _drvTrailerIdx.
                        if (_drvTrailerInst is null || _drvTrailerInst.IsNull || _drvTrailerInstIdx != _drvTrailerIdx)
                        { _drvTrailerInst = _hook.GetRoadVehicleInst(_drvTrailerIdx); _drvTrailerInstIdx = _drvTrailerIdx; }
                        var tr = _drvTrailerInst;
                        if (tr is not null && !tr.IsNull)
                        {
                            var tp = tr.Position; var tq = tr.Rotation; var tk = tr.MyKachelPnt;
                            _cTX = tp.x; _cTY = tp.y; _cTZ = tp.z;
                            _cTQX = tq.x; _cTQY = tq.y; _cTQZ = tq.z; _cTQW = tq.w; _cTGx = tk.x; _cTGy = tk.y;
                            _cHasTrailer = true;
                        }
                    }
                    catch { }
                    // The articulation and steering variables are read only while a trailer index
                    // is set; otherwise they keep their last values, and only a failed steering
                    // read resets _cLenk to 0.
                    try { _cArtAlpha = me.GetVariable("articulation_0_alpha"); } catch { }
                    try { _cArtBeta = me.GetVariable("articulation_0_beta"); } catch { }
                    try { _cLenk = me.GetVariable("Axle_Steering_0_L"); } catch { _cLenk = 0f; }
                    try { _cArtAlphaPitch = me.GetVariable("articulation_0_alpha_pitch"); } catch { }
                    try { _cArtBetaPitch = me.GetVariable("articulation_0_beta_pitch"); } catch { }
                }
            }

            // The timing breakdown is built once per run, from the first successful read.
            if (!_breakdownDone)
            {
                _breakdownDone = true;
                ReadBreakdown = $"idx+veh {_tIndexVeh:F0}ms  Pos {tPos:F0}  Rot {tRot:F0}  Kachel {tKachel:F0}";
            }
            // PublicVars: Licht- und Tuerplaetze werden einmal aufgeloest,
            // danach nur noch Indexzugriffe.
            if (_lightIdx is null) _lightIdx = LichtPlaetze(me, out _lightAlt);
            var pv = me.PublicVars;
            float RV(int mp) { int i = _lightIdx[mp]; if (i < 0) return 0f; try { return pv[i]; } catch { return 0f; } }
            float RD(int sp) { int i = _doorIdx[sp]; if (i < 0) return 0f; try { return pv[i]; } catch { return 0f; } }
            // RD is defined above but only used after _doorIdx is resolved further down.
            _cBlinkerL = RV(0); _cBlinkerR = RV(1);
            // Beide Blinker 0: ueber GetVariable nachlesen und eine Sekunde halten.
            if (_cBlinkerL == 0f && _cBlinkerR == 0f)
            {
                // When both slot values are 0, the named variables are checked; a value above 0.5
                // stamps the time, and the blinker counts as on for one second after the last
                // stamp.
                float rL = 0f, rR = 0f;
                try { rL = me.GetVariable("lights_blinker_l"); } catch { }
                try { rR = me.GetVariable("lights_blinker_r"); } catch { }
                var jetztB = DateTime.UtcNow;
                if (rL > 0.5f) _kurzBlinkL = jetztB;
                if (rR > 0.5f) _kurzBlinkR = jetztB;
                if ((jetztB - _kurzBlinkL).TotalSeconds < 1) _cBlinkerL = 1f;
                else if ((jetztB - _kurzBlinkR).TotalSeconds < 1) _cBlinkerL = 2f;
            }
            _cBrake = RV(2);
            _cHeadlight = RV(3);
            _cInterior = RV(4);
            _cAbbl = RV(5);
            _cFern = RV(6);
            _cStand = RV(7);
            _cEng = RV(8);
            _cInj = RV(9);
            _cLichthupe = RV(10);
            // Alternative blinker slots hold one signed value: for example -1 becomes 1 (left), +1
            // becomes 2 (right), and anything between -0.5 and 0.5 becomes 0.
            if (_lightAlt[0]) _cBlinkerL = _cBlinkerL < -0.5f ? 1f : _cBlinkerL > 0.5f ? 2f : 0f;
            // Alternative Frontlicht-Stufen ueber 2.5 auf 'an' (2) begrenzen.
            if (_lightAlt[3] && _cHeadlight > 2.5f) _cHeadlight = 2f;
            // Slot 11 is a fallback for the interior value when slot 4 is not resolved.
            if (_lightIdx[4] < 0)
            {
                _cInterior = RV(11);
            }
            try { _cBrakePedal = me.GetVariable("lights_brems"); } catch { }
            try { _cReverseOut = me.GetVariable("lights_rueckfahr"); } catch { }
            // Slot 12 is the first fallback for the headlight. Without it, the key position is
            // used instead: sch 0.5 gives 1, above 0.8 gives 2. In that case _cInterior is also
            // overwritten from lights_sw_fern.
            if (_lightIdx[3] < 0 && _lightIdx[12] >= 0)
            {
                _cHeadlight = RV(12);
            }
            else if (_lightIdx[3] < 0)
            {
                // Fahrzeuge ohne Frontlicht-Platz: Stufe aus dem Lichtschalter lesen.
                float sch = 0, gl = 0;
                try { sch = me.GetVariable("cp_schluessel_rot"); } catch { }
                try { gl = me.GetVariable("lights_sw_fern"); } catch { }
                _cHeadlight = sch > 0.8f ? 2f : sch > 0.2f ? 1f : 0f;
                _cInterior = gl > 0.5f ? 1f : 0f;
            }
            // Slot 16 above 0.5 gives 2, else slot 17 gives 1; the result can only raise the
            // headlight level. For example, a headlight of 1 with slot 16 on becomes 2.
            float zf = RV(16) > 0.5f ? 2f : RV(17) > 0.5f ? 1f : 0f;
            if (zf > _cHeadlight) _cHeadlight = zf;
            // Slot 14 is preferred when resolved; otherwise slot 13 supplies the flag for bit 8 in
            // Flags.
            _cInnenlicht = _lightIdx[14] >= 0 ? RV(14) : RV(13);
            LastBlinkL = _cBlinkerL; LastBlinkR = _cBlinkerR; LastBrake = _cBrake; LastHead = _cHeadlight;
            LightDiag = $"L[fern={_cInterior:F1} lh={_cLichthupe:F1} brems={_cBrakePedal:F1} rueck={_cReverseOut:F1} gang={_cAbbl:F0}]";
            // Door slots are resolved once, like the light slots; TuerQuelle records which source
            // TuerPlaetze reported.
            if (_doorIdx is null) { _doorIdx = TuerPlaetze(me, out var ttag); TuerQuelle = "Tuerquelle[" + ttag + "]"; }
            _cDoor0 = RD(0); _cDoor1 = RD(1); _cDoor2 = RD(2); _cDoor3 = RD(3);
            _cDoor4 = RD(4); _cDoor5 = RD(5); _cDoor6 = RD(6); _cDoor7 = RD(7);

            FahrstilLesen(me);                              // Fahrverhalten je Tick

            // Matrix-Werte: Plaetze einmal aufgeloest, je Tick nur die Indexzugriffe
            if (_matIdx is null) MatrixPlaetzeAufloesen(me);
            var pvm = me.PublicVars;
            float MZ(MP z, float sonst) { int i = _matIdx[(int)z]; if (i < 0) return sonst; try { return pvm[i]; } catch { return sonst; } }
            _cMatIdx = MZ(MP.Ziel, _cMatIdx);
            _cMatComplex = MZ(MP.Complex, _cMatComplex);
            _cMatSuffix = MZ(MP.Suffix, _cMatSuffix);
            _cMatRoute = MZ(MP.Route, _cMatRoute);
            _cMatPlusRoute = MZ(MP.PlusRoute, -1f);
            // Rollband statt Matrix: nur wenn das Rollbandziel belegt war und
            // die Matrix nie.
            bool rbPlan = _matIdx[5] >= 0;
            float rbZiel = MZ(MP.WalzeZiel, 0f);
            if (System.Math.Abs(_cMatIdx) > 0.5f) _matrixGesehen = true;
            if (System.Math.Abs(rbZiel) > 0.5f) _rollbandGesehen = true;
            _hasRollband = rbPlan && _rollbandGesehen && !_matrixGesehen;
            if (_hasRollband)
            {
                // In roller mode the target and the three roller lines replace the matrix values,
                // with the previous values as defaults.
                _cMatIdx = rbZiel;
                _cMatComplex = MZ(MP.WalzeL1, _cMatComplex);
                _cMatSuffix = MZ(MP.WalzeL2, _cMatSuffix);
                _cMatRoute = MZ(MP.WalzeL3, _cMatRoute);
            }
            try { _drvHof = me.MyHOF; } catch { }
            _cHorn = ReadHorn(me);
            // The block runs on every 20th call; the countdown is reset first, so an early return
            // inside still keeps the rhythm.
            if (--_destCountdown <= 0)
            {
                _destCountdown = 20;
                ProbeMatrixOnce(me);
                _cMatLinie = Anzeigefeld(me, ref _quelleLinie, ref _linieZeit, _cMatLinie,
                    "Matrix_Linie", "Matrix_Nr", "linie_aktuell", "LW_show_linie", "SetLineTo");
                // A blank line text falls back to the number built from the complex and suffix
                // values.
                if (_cMatLinie.Trim().Length == 0)            // Quelle ohne Anzeigefeld:
                    _cMatLinie = LinieAusZahlen(_cMatComplex, _cMatSuffix);
                _cMatTerm1 = Anzeigefeld(me, ref _quelleTerm1, ref _term1Zeit, _cMatTerm1,
                    "Matrix_TerminusL1", "stringoutput_zielM_A", "stringoutput_ziel1_A",
                    "stringoutput_zielG_A", "LW_show_voll", "LW_show_zeile1");
                _cMatTerm2 = ErsterText(me, "Matrix_TerminusL2", "stringoutput_ziel2_A", "LW_show_zeile2");
                var fahrt = FahrtAusFahrplan(me);   // Linie/Ziel aus dem Fahrplan
                _cPlanLinie = fahrt.Item1; _cPlanZiel = fahrt.Item2;
                // Verspaetung: AI_Scheduled_Delay, wenn gueltig; sonst aus den
                // IBIS-Variablen.
                string dmin = "", dsec = "", dstate = "";
                try { dmin = (me.GetStringVariable("IBIS_Delay_min") ?? "").Trim(); } catch { }
                try { dsec = (me.GetStringVariable("IBIS_Delay_sec") ?? "").Trim(); } catch { }
                try { dstate = (me.GetStringVariable("IBIS_Delay_state") ?? "").Trim(); } catch { }
                int delayAi = 0; bool aiGueltig = false, aiGemessen = false;
                try { aiGueltig = me.AI_Scheduled_Info_Valid; delayAi = me.AI_Scheduled_Delay; aiGemessen = true; } catch { }
                // If the AI fields could be read but are invalid, the IBIS strings are ignored and
                // the delay is unknown.
                if (aiGemessen && !aiGueltig) _cDelaySec = int.MinValue;
                else if (dmin.Length == 0 && dsec.Length == 0 && !aiGueltig) _cDelaySec = int.MinValue;  // ohne beides: keine Quelle
                else if (aiGueltig) _cDelaySec = delayAi;
                else
                {
                    // Parse failures leave 0, so a missing minutes or seconds part counts as zero.
                    int.TryParse(dmin, out int vmin); int.TryParse(dsec, out int vsec);
                    int vorzeichen = dstate == "-" ? -1 : 1;
                    _cDelaySec = vorzeichen * (vmin * 60 + vsec);
                }
                VspDiag = $"Vsp[ai={(aiGemessen ? delayAi.ToString() : "-")} ibis='{dstate}{dmin}.{dsec}' -> {(_cDelaySec == int.MinValue ? "?" : _cDelaySec.ToString())}s]";
                try { _cFarbSchema = me.FarbSchema; LocalFarb = _cFarbSchema; } catch { }
                // Andere Busdatei unter dem Spielerfahrzeug: Buswechsel.
                try
                {
                    // The path is compared case-insensitively; on a change, BusWechsel runs and
                    // the previous state is returned, so the rest of this tick, including the
                    // speed read and the new snapshot, is skipped.
                    string bus = NormalizeBusPath(me.RoadVehicle?.FileName ?? "");
                    if (bus.Length > 0 && !bus.Equals(_cBusPath, StringComparison.OrdinalIgnoreCase))
                    { _cBusPath = bus; BusWechsel(); return _lastLocal; }
                }
                catch { }
                // The kilometre setup runs once per run, on the first pass through this block.
                if (!_kmGesetzt) { _kmGesetzt = true; KilometerSetzen(me); }
                try
                {
                    if (me.AI_Scheduled_Info_Valid)
                    {
                        _cSchedLine = me.AI_Scheduled_Line;
                        _cSchedTour = me.AI_Scheduled_Tour;
                        _cSchedTourEntry = me.AI_Scheduled_TourEntry;
                        _cSchedTrip = me.AI_Scheduled_Trip;
                        _cSchedStartDay = me.AI_Scheduled_StartDay;
                        // A failed ID read is marked -1; the next-stop hint from OMSI helps locate
                        // the stop in the trip's list.
                        try { _cHaltIDCode = (int)me.AI_Scheduled_NextBusstopIDCode; }
                        catch { _cHaltIDCode = -1; }
                        int planHint = -1;
                        try { planHint = me.AI_Scheduled_NextBusstop; } catch { }
                        _cHaltIndex = HaltPositionInFahrt(_cHaltIDCode, planHint);
                        // Haltname, Fahrtliste, Weite und Diagnose nur einmal pro Sekunde.
                        if (DateTime.UtcNow >= _naechsteKopfLesung)
                        {
                            // Time-stamped throttle: the stop name, trip list, distance and
                            // diagnostics are read at most once per second.
                            _naechsteKopfLesung = DateTime.UtcNow.AddSeconds(1);
                            try { _cHaltName = me.AI_Scheduled_NextBusstopName ?? ""; } catch { _cHaltName = ""; }
                            UmlaufNachfuehren(_cSchedLine, _cSchedTour);
                            // Fahrtwechsel: Haltestellen der neuen Fahrt holen.
                            if (_cSchedTrip != _halteFuerTrip)
                            {
                                FahrstilNeu();
                                var (planIds, planNamen) = FahrtHalteMitNamen(_cSchedTrip);
                                if (planIds.Length > 0)
                                { _halteFuerTrip = _cSchedTrip; _halteIds = planIds; _halteNamen = planNamen; _cHalteGesamt = planIds.Length; }
                                else if (_cHalteGesamt <= 0)
                                { _halteIds = System.Array.Empty<uint>(); _halteNamen = System.Array.Empty<string>(); _cHalteGesamt = -1; }
                            }
                            // Ohne Namen aus OMSI den Namen aus der Fahrtliste nehmen.
                            _haltNameAus = NameFehlt(_cHaltName) ? "" : "omsi";
                            if (_haltNameAus.Length == 0)
                            {
                                // When OMSI gives no usable name, the name at the matched position
                                // in the trip's list is used and the source is marked "fahrplan".
                                int p0 = HaltPosition(_halteIds, _cHaltIDCode, planHint);
                                if (p0 >= 0 && p0 < _halteNamen.Length && !NameFehlt(_halteNamen[p0]))
                                {
                                    _cHaltName = _halteNamen[p0];
                                    _haltNameAus = "fahrplan";
                                }
                            }
                            _cHaltZeit = HaltZeitText(me);
                            _cHaltWeit = HaltWeitText(me);
                            _cHaltWeitM = HaltWeitMeter(me);
                            HalteDiag = $"Halt[idx={_cHaltIndex}/{_cHalteGesamt} id={_cHaltIDCode} name='{_cHaltName}' quelle={(_haltNameAus.Length > 0 ? _haltNameAus : "keine")} hinweis={planHint}" +
                                $" fahrt={_cSchedTrip} weit={_cHaltWeitM:F0}m" +
                                $" steht={(System.Math.Abs(_cSpeed) < 0.5f ? "ja" : "nein")}{(_halteFehler.Length > 0 ? " fehler=" + _halteFehler : "")}]";
                        }
                    }
                    else
                    {
                        // Ohne gueltigen Plan alle Fahrplanwerte zuruecksetzen.
                        _cSchedLine = _cSchedTour = _cSchedTourEntry = _cSchedTrip = _cSchedStartDay = -1;
                        _cHaltIndex = _cHalteGesamt = _cHaltIDCode = -1;
                        // -2 cannot match any trip number taken from the plan, so the next valid
                        // plan always reloads its stops.
                        _halteFuerTrip = -2; _halteIds = System.Array.Empty<uint>(); HalteDiag = ""; _halteFehler = ""; _halteNamen = System.Array.Empty<string>(); _haltNameAus = ""; _cHaltName = _cFahrplanName = _cUmlaufName = _cHaltZeit = _cHaltWeit = "";
                        _cHaltWeitM = -1;
                    }
                }
                catch { _cSchedLine = -1; }
                if (DateTime.UtcNow >= _naechsteKlimaLesung)
                {
                    _naechsteKlimaLesung = DateTime.UtcNow.AddSeconds(1);
                    // Climate values are read at most once per second, with their own timestamp.
                    KlimaLesen(me);                                    // Klima/Heizung lesen
                }
                SitzFuehren(me);
                // Spurkamera: Einstellungen nur einmal pro Sekunde lesen.
                if (DateTime.UtcNow >= _lenkGelesen)
                {
                    _lenkGelesen = DateTime.UtcNow.AddSeconds(1);
                    // Settings are read at most once per second. The strength is clamped to 0..200
                    // percent, so "150" gives 1.5, "250" gives 2.0, and text that cannot be parsed
                    // gives 1.
                    _lenkAn = Settings.Get("lenkkamera", "0") == "1";
                    SparBetrieb = Settings.Get("sparbetrieb", "0") == "1";
                    _lenkStaerke = int.TryParse(Settings.Get("lenkkamera_staerke", "100"), out int lS)
                        ? System.Math.Clamp(lS, 0, 200) / 100f : 1f;
                    _lenkRichtung = Settings.Get("lenkkamera_richtung", "1").Trim() == "-1" ? -1 : 1;
                }
                // The speed is passed divided by 3.6. The trace events collected afterwards are
                // each sent to Mitschreiben, and an exception from one handler does not stop the
                // others.
                _lenkKamera.Takt(me, _cSpeed / 3.6f, _lenkAn, _lenkStaerke, _lenkRichtung);
                foreach (var dann in _lenkKamera.SpurAbholen())
                    try { Mitschreiben?.Invoke(dann); } catch { }
                // The game time becomes seconds of the day (for example 14:05:30 gives 50730) and
                // the date becomes a year*10000+month*100+day integer; on failure both are 0.
                try { var tz = _hook.Globals.Time; _cTagSek = tz.Hour * 3600f + tz.Minute * 60f + tz.Second; _cDatum = tz.Year * 10000 + tz.Month * 100 + tz.Day; }
                catch { _cTagSek = 0f; _cDatum = 0; }
                // Each _cVar entry lines up with VariantVars by index; a failed read keeps the
                // previous value.
                for (int i = 0; i < VariantVars.Length; i++) { try { _cVar[i] = me.GetVariable(VariantVars[i]); } catch { } }
                LastDest = $"{_cMatLinie} {_cMatTerm1} idx{_cMatIdx:F0} lc{_cMatComplex:F0}".Trim();
                try { _drvTgtIdx = me.Target_Index_Int; } catch { }
                try { _drvTgtStr = me.Target_Int_String ?? ""; } catch { }
                try { _drvHofCount = me.RoadVehicle.Hoefe?.Length ?? -1; } catch { }
                _drvHofName = HofName(me, _drvHof);
                // The depot list is written to LastProblem once, replacing any message set earlier
                // in this call.
                if (!_hofListDumped)
                {
                    _hofListDumped = true;
                    try
                    {
                        var hofs = me.RoadVehicle.Hoefe;
                        System.Text.StringBuilder h = new();
                        if (hofs is not null)
                            for (int i = 0; i < hofs.Length; i++) try { h.Append(i).Append('=').Append(hofs[i].Name).Append("  "); } catch { }
                        LastProblem = "Hoefe(Fahrer): " + h;
                    }
                    catch { }
                }
            }
            // The speed is read outside the 20-call block, so it is fresh on every tick for the
            // next call.
            try { _cSpeed = me.GetVariable("Velocity"); } catch { }    // Tempo auf jedem Tick aktuell
            try
            {
                float hw = me.GetVariable("haltewunsch");
                // The second request variable is only checked when the first is not above 0.5; any
                // failure in the first read counts as no request.
                if (hw <= 0.5f) { try { hw = me.GetVariable("vdv_haltewunsch"); } catch { } }
                _cHaltewunsch = hw > 0.5f;
            }
            catch { _cHaltewunsch = false; }
            var jetzt = DateTime.UtcNow;
            // Sprung um mehr als 500 m: Umzug, kurz weder bauen noch abraeumen.
            float linX = p.x + MyGx * _kachelX;
            float linZ = p.z + MyGy * _kachelZ;
            if (_sprungBezugDa)
            {
                float dx = linX - _sprungX, dz = linZ - _sprungZ;
                if (dx * dx + dz * dz > 250000f)
                {
                    _umzugBis = DateTime.UtcNow.AddSeconds(3);
                    SpawnState = $"Umzug: {System.Math.Sqrt(dx * dx + dz * dz) / SpawnHystereseM:0.0} km versetzt - 3 s weder bauen noch abraeumen";
                }
            }
            _sprungX = linX; _sprungZ = linZ; _sprungBezugDa = true;
            // VarVals is a cloned array, so later writes to _cVar do not change a snapshot already
            // handed out. Flags bits: 1 = trailer, 2 = horn, 4 = roller display, 8 = interior
            // light. TzMin is the local UTC offset in minutes.
            var st = new BusState
            {
                Speed = _cSpeed,
                X = p.x, Y = p.y, Z = p.z,
                AbsX = _cAbsX, AbsZ = _cAbsZ,
                QX = q.x, QY = q.y, QZ = q.z, QW = q.w,
                Kachel = kachel, Gx = MyGx, Gy = MyGy,
                BlinkerL = _cBlinkerL, BlinkerR = _cBlinkerR,
                Brake = _cBrake, Headlight = _cHeadlight, Interior = _cInterior,
                Abbl = _cAbbl, Fern = _cFern, Stand = _cStand, Eng = _cEng, Inj = _cInj,
                Door0 = _cDoor0, Door1 = _cDoor1, Door2 = _cDoor2, Door3 = _cDoor3,
                Door4 = _cDoor4, Door5 = _cDoor5, Door6 = _cDoor6, Door7 = _cDoor7,
                Ruppig = Ruppig, Krach = Krach, SeitePeak = SeitePeak,
                TempoVerstoesse = TempoVerstoesse, TempoHoechst = TempoHoechst,
                MatrixLinie = LinieGueltig, MatrixTerm1 = ZielGueltig, MatrixTerm2 = _cMatTerm2,
                MatTermIdx = _cMatIdx,
                MatLinieComplex = _cMatComplex, MatLinieSuffix = _cMatSuffix, MatIbisRoute = _cMatRoute,
                MatPlusRoute = _cMatPlusRoute,
                FarbSchema = _cFarbSchema, VarVals = (float[])_cVar.Clone(), RepaintFile = _cRepaintFile,
                MyHof = _drvHof, HofName = _drvHofName,
                Lichthupe = _cLichthupe, BrakePedal = _cBrakePedal, ReverseOut = _cReverseOut,
                Kurs = UmlaufFuersPaket(_cKurs, _cUmlaufName),
                DelaySec = _cDelaySec,
                Fahrplan = _cFahrplanName,
                BusPath = _cBusPath,
                SchedLine = _cSchedLine, SchedTour = _cSchedTour, SchedTourEntry = _cSchedTourEntry,
                SchedTrip = _cSchedTrip, SchedStartDay = _cSchedStartDay,
                HaltIndex = _cHaltIndex,
                HaltIDCode = _cHaltIDCode,
                HaltGueltig = true,
                HalteGesamt = _cHalteGesamt,
                HaltWeitM = _cHaltWeitM,
                TagSek = _cTagSek, TzMin = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes,
                RaumCode = Raumcode.Aktuell, Betrieb = Settings.Get("betrieb", ""),
                Leitstelle = Leitstellendienst,
                VorfallLaeuft = VorfallImBus,
                Flags = (_cHasTrailer ? 1u : 0) | (_cHorn > 0.5f ? 2u : 0) | (_cInnenlicht > 0.5f ? 8u : 0) | (_hasRollband ? 4u : 0),
                TX = _cTX, TY = _cTY, TZ = _cTZ, TQX = _cTQX, TQY = _cTQY, TQZ = _cTQZ, TQW = _cTQW, TGx = _cTGx, TGy = _cTGy,
                ArtAlpha = _cArtAlpha, ArtBeta = _cArtBeta,
                ArtAlphaPitch = _cArtAlphaPitch, ArtBetaPitch = _cArtBetaPitch,
                MapName = _cMapName,
                WagenNr = _cWagenNr, Fassung = _fassung, Bau = _bau,
                Lenk = _cLenk, LenkGueltig = true
            };
            // Kept for the start latch and the bus-change return, which both hand back this last
            // snapshot.
            _lastLocal = st;
            return st;
        }
        catch (Exception ex)
        {
            // OMSI beendet -> als Ereignis melden; ist der Speicher nicht
            // lesbar, den OMSI-Fehlertext statt der rohen Meldung zeigen.
            if (OmsiWeg()) { OmsiBeendet = true; LastProblem = "OMSI wurde beendet."; _cMapName = ""; return null; }
            // If OMSI is still running but its memory is not readable, OMSI's error text for
            // access denied is shown instead of the raw exception message.
            if (Diagnostics.OmsiLesbar() == false)
                LastProblem = Engine.OmsiFehlerText(new UnauthorizedAccessException("Access to the path is denied."));
            else LastProblem = "Lesen fehlgeschlagen: " + ex.Message;
            return null;
        }
        finally { LastReadMs = _readTimer.Elapsed.TotalMilliseconds; if (LastReadMs > 0 && LastReadMs < MinReadMs) MinReadMs = LastReadMs; }
    }
}
