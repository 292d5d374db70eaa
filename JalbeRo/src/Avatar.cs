/*
 * Mirrors a received BusState onto a local OMSI road vehicle through OmsiHook: position, rotation,
 * lights, doors, articulation, wheel spin and steering. ApplyKiAuto handles vehicles treated as AI
 * cars, while Apply handles the rest. Apply first runs KiNachpruefen so IsAi is settled before any
 * light is written, and it calls RaederUndLenkung for wheels and steering. Variable-slot arrays
 * such as LightIdx and DoorIdx are looked up once and reused, and fields like _bl, _hl or _aiEng
 * remember the last value written so unchanged values are not written again. ForceRewrite clears
 * both kinds of state, so the next Apply looks everything up and writes it afresh.
 */
using System;
using OmsiHook;

namespace JalbeRo
{
    public sealed class Avatar
    {
        public bool Spawning; public int MadeVehicles; public bool JeGebaut;
        public int SpawnFehler, Leichter;
        public int Index = -1, InstIdx = -1;
        public DateTime NextVerify = DateTime.MinValue;
        /// <summary>
        /// Sized from Bridge.LightVars, but Apply replaces the array through the out parameter of
        /// Bridge.LichtPlaetze.
        /// </summary>
        public bool[] LightAlt = new bool[Bridge.LightVars.Length];
        public DateTime NextTry = DateTime.MinValue;
        public string LeichterFuer = "";
        public DateTime SpawnWunschSeit = DateTime.MinValue;
        public OmsiRoadVehicleInst Inst;
        public string Name = "", Betrieb = "", Spiel = "";
        public string BusPath = "", BusLeaf = "";
        public int[] LightIdx, DoorIdx, DoorSpeedIdx, DoorTargetIdx;
        public int[] MatIdx, HornIdx;
        public int DoorSelbst = -1;
        public bool IsAi, AiGeprueft, AiVerworfen;
        public bool IstKiAuto;
        bool _kiAutoEingerichtet;              // Motor, Achsen/Raeder auf null: einmal
        /// <summary>
        /// ApplyKiAuto converts km/h to m/s and divides by this radius, so 36 km/h gives 10 / 0.32
        /// = 31.25 rad/s of wheel spin.
        /// </summary>
        const float KiRadhalbmesser = 0.32f;
        float _kiWinkel;
        public static string KiDiag = "";      // weshalb KI-Fahrzeuge nicht fahren (ins Diagnosefenster)
        public static string WheelDiag = "";   // Lenkungsdiagnose: soll/ist
        bool _kiGeprueft;
        int _kiFarbe = int.MinValue;           // zuletzt geschriebener Farbschema-Index
        public bool TextProbeDone;
        public float LastWriteX, LastWriteZ;
        DateTime _kiRadZeit = DateTime.MinValue, _kiRadNaechste = DateTime.MinValue;
        bool _aiConstSet;                      // Brake=1 / busbar: einmal rein
        bool _speedZeroed;
        public bool MatLineWritable = true;
        public string AppliedSched = "";
        public DateTime NextSchedRefresh = DateTime.MinValue;
        public DateTime BlLUntil = DateTime.MinValue, BlRUntil = DateTime.MinValue;
        public int LastKachel = int.MinValue, LocalHof = -1;
        /// <summary>
        /// -1 never equals a computed 0, 1 or 2, so the first comparison in Apply always writes.
        /// </summary>
        float _bl = -1f, _br = -1f, _brk = -1f, _hl = -1f, _il = -1f, _horn = -1f;
        /// <summary>
        /// NaN never compares equal, so the first AI_Engine value is always written.
        /// </summary>
        float _aiEng = float.NaN;
        float _fs = float.NaN;
        /// <summary>
        /// Wheelbase in the bicycle-model formula that turns yaw rate and speed into a steering
        /// angle.
        /// </summary>
        const float Achsabstand = 5.9f;
        const float MaxLenk = 0.8f;            // Einschlaglimit
        /// <summary>
        /// NaN means no previous heading exists, so the next fallback step only stores a yaw and
        /// computes no rate.
        /// </summary>
        float _lastYaw = float.NaN;
        DateTime _lastWheelTick = DateTime.MinValue;
        /// <summary>
        /// Turned off after 20 failed writes in a row. RaederUndLenkung then returns at once and
        /// stays off.
        /// </summary>
        bool _wheelVarsOk = true;
        float _wheelAngle;
        public volatile bool Painting;         // Matrix-Schreibvorgang aktiv
        public bool ZielUeberName;
        public int FindCursor, FindGesehen;
        public float GelenkAlpha, GelenkBeta;
        float _steer;
        int _wheelFails;
        /// <summary>
        /// Starts far from zero so that lenkDiff is true on the first call and the centre steering
        /// value gets written once.
        /// </summary>
        float _lastWrittenSteer = -99f;
        DateTime _nextWheelWrite = DateTime.MinValue, _nextWheelHalt = DateTime.MinValue,
                 _nextWheelProbe = DateTime.MinValue;

        /// <summary>
        /// RaederUndLenkung divides s.Speed by this radius, so a speed of 10 gives about 19.6
        /// rad/s.
        /// </summary>
        const float Radhalbmesser = 0.51f;     // m
        public const string Marker = "MP ";
        public bool HasWritten;

        public string PaintLine = "\0";          // \0 = noch nicht angewendet
        public string PaintDest = "\0";          // zuletzt angewendeter Zielschild-Text
        public string AppliedRepaint = "";       // zuletzt angewendeter %Repaint-Ausdruck
        public string AppliedRepaintTrailer = "";
        public int HhWeg = -1;
        public string AppliedMatLine = "\0";
        public bool MatrixPainted, MatrixPrimed; public int PaintTries;
        public int PinGx, PinGy, PinKachel;
        public bool Pinned;
        public int TrailerIndex = -1, TrailerInstIdx = -1;
        public DateTime NextTrailerScan = DateTime.MinValue, NextTrailerVerify = DateTime.MinValue;
        public int TrailerScanFails;
        public OmsiRoadVehicleInst TrailerInst;
        public string TrailerLeaf = "";
        public bool TrailerScanning;
        public int ZielHof = -1, ZielIdx = -1;
        public DateTime ZielPuls = DateTime.MinValue;
        public DateTime WartetSeit = DateTime.MinValue, NextMatKeepalive = DateTime.MinValue;
        public DateTime NextFind = DateTime.MinValue; public double FindPause = 1.0;
        public DateTime NextGelenkGerade = DateTime.MinValue;
        public DateTime NextPaintTry = DateTime.MinValue;

        /// <summary>
        /// Writes the pose on every call. Suspension, wheel and steering variables are zeroed only
        /// once, because ForceRewrite does not reset _kiAutoEingerichtet. Wheels spin only when the
        /// vehicle is near (nah) and moving faster than 1.
        /// </summary>
        public void ApplyKiAuto(OmsiRoadVehicleInst v, BusState s, bool nah)
        {
            v.Position = new D3DVector { x = s.X, y = s.Y, z = s.Z };
            v.Rotation = new D3DXQuaternion { x = s.QX, y = s.QY, z = s.QZ, w = s.QW };
            v.Visible_Logical = v.Visible_Logical_RenderThread = true;
            try { v.Groundspeed = 0f; } catch { }
            if (!_kiAutoEingerichtet)
            {
                _kiAutoEingerichtet = true;
                try { v.PAI = false; } catch { }
                try { v.AI_Engine = 1f; } catch { }
                try { v.SetVariable("Axle_Suspension_0_L", 0f); v.SetVariable("Axle_Suspension_0_R", 0f);
                      v.SetVariable("Axle_Suspension_1_L", 0f); v.SetVariable("Axle_Suspension_1_R", 0f);
                      v.SetVariable("Wheel_Rotation_0_L", 0f); v.SetVariable("Wheel_Rotation_0_R", 0f);
                      v.SetVariable("Wheel_Rotation_1_L", 0f); v.SetVariable("Wheel_Rotation_1_R", 0f);
                      v.SetVariable("Axle_Steering_0_L", 0f);  v.SetVariable("Axle_Steering_0_R", 0f); }
                catch { }
            }
            if (nah && Math.Abs(s.Speed) > 1f)
            {
                DateTime now = DateTime.UtcNow;
                // The first moving call after a stop gives dtR = 0, and gaps of 0.5 s or more are
                // skipped, so no large angle jump appears. Example: 36 km/h with dtR 0.05 adds 10
                // / 0.32 × 0.05 ≈ 1.56 rad.
                float dtR = _kiRadZeit == DateTime.MinValue ? 0f : (float)(now - _kiRadZeit).TotalSeconds;
                _kiRadZeit = now;
                if (dtR > 0f && dtR < 0.5f)
                {
                    _kiWinkel += s.Speed / 3.6f / KiRadhalbmesser * dtR;
                    // Wraps the angle back into ±2π so it does not grow without bound.
                    if (_kiWinkel > 2f * MathF.PI) _kiWinkel -= 2f * MathF.PI;
                    if (_kiWinkel < -2f * MathF.PI) _kiWinkel += 2f * MathF.PI;
                    // The angle builds up on every call, but writes happen at most once every 60
                    // ms.
                    if (now >= _kiRadNaechste) { _kiRadNaechste = now.AddMilliseconds(60);
                        try { v.SetVariable("Wheel_Rotation_0_L", _kiWinkel); v.SetVariable("Wheel_Rotation_0_R", _kiWinkel);
                              v.SetVariable("Wheel_Rotation_1_L", _kiWinkel); v.SetVariable("Wheel_Rotation_1_R", _kiWinkel); }
                        catch { } }
                }
            }
            else _kiRadZeit = DateTime.MinValue;   // stehend: Drehwinkel haelt, kein Umrechnungssprung
            try
            {
                v.AI_Licht = s.Headlight;
                v.AI_Blinker_L = s.BlinkerL; v.AI_Blinker_R = s.BlinkerR;
                v.AI_BrakeLight = s.Brake;
            }
            catch { }
            // Writes only a non-negative index that has changed. Because _kiFarbe starts at
            // int.MinValue, the first valid index is always written.
            if (s.KiFarbe >= 0 && s.KiFarbe != _kiFarbe)
            { _kiFarbe = s.KiFarbe;
                try { ((OmsiComplMapObjInst)v).FarbSchema = s.KiFarbe; } catch { } }
            LastWriteX = s.X; LastWriteZ = s.Z; HasWritten = true;
        }
        /// <summary>
        /// Runs once per vehicle. IsAi stays set if AI_Light is found or if the lookup throws.
        /// Otherwise IsAi is cleared and LightIdx is nulled, so Apply resolves the light slots
        /// again as for a drivable bus.
        /// </summary>
        public void KiNachpruefen(OmsiRoadVehicleInst v)
        {
            if (_kiGeprueft || !IsAi) return;
            _kiGeprueft = true;
            // "KI" im Dateinamen garantiert nichts: die AI-Variable entscheidet.
            try { if (Bridge.Platz(v.RoadVehicle?.VarStrings?.IndexDictionary, "AI_Light") >= 0) return; }
            catch { return; }
            IsAi = false; LightIdx = null;
            KiDiag = "KI[Datei heisst KI, hat aber keine AI-Variablen - wie fahrbar behandelt]";
        }

        // Map-Uebergang: jedes kurz nach dem Wechsel angelegte Fahrzeug hat Defaults.
        public void ForceRewrite()
        {
            LastKachel = int.MinValue; _bl = _br = _brk = _hl = _il = -1f;
            _fs = float.NaN;
            _speedZeroed = _aiConstSet = false;
            _aiEng = float.NaN;
            MatLineWritable = true; TextProbeDone = false; AppliedSched = "";
            HhWeg = -1; _lastYaw = float.NaN;
            PaintLine = PaintDest = "\0"; MatrixPainted = false;
            MatrixPrimed = false;
            PaintTries = 0; NextPaintTry = DateTime.MinValue;
            AppliedRepaint = ""; AppliedRepaintTrailer = ""; AppliedMatLine = "\0";
            LightIdx = null; DoorIdx = null; DoorSpeedIdx = null; DoorTargetIdx = null; DoorSelbst = -1; MatIdx = null; HornIdx = null;
        }

        /// <summary>
        /// All light, door, articulation and wheel writes share one try block, so an exception
        /// there skips the rest of the block, including RaederUndLenkung. The AI section after it
        /// still runs.
        /// </summary>
        public void Apply(OmsiRoadVehicleInst v, BusState s)
        {
            KiNachpruefen(v);
            v.Position = new D3DVector { x = s.X, y = s.Y, z = s.Z };
            v.Rotation = new D3DXQuaternion { x = s.QX, y = s.QY, z = s.QZ, w = s.QW };
            v.Visible_Logical = v.Visible_Logical_RenderThread = true;
            try { v.Groundspeed = 0f; } catch { }
            _speedZeroed = true;
            LastWriteX = s.X; LastWriteZ = s.Z; HasWritten = true;
            try
            {
                // LichtPlaetze also supplies LightAlt, which marks slots that use the alternative
                // value coding below.
                if (LightIdx == null) LightIdx = Bridge.LichtPlaetze(v, out LightAlt);
                var pub = v.PublicVars;
                // The order matches LightIdx slots 0 to 10. Slots 12 and 13 are handled separately
                // below.
                float[] werte = { s.BlinkerL, s.BlinkerR, s.Brake, s.Headlight, s.Interior, s.Abbl, s.Fern, s.Stand, s.Eng, s.Inj, s.Lichthupe };
                for (int i = 0; i < LightIdx.Length; i++) { if (i == 2) continue; // Bremslicht: die Datei steuert es selbst
                    if (i < werte.Length)
                    {
                        // For AI vehicles nothing in this loop is written. Their lights go through
                        // the AI_* variables at the end of Apply.
                        if (IsAi && (i == 8 || i == 9)) continue;
                        if (IsAi) continue;
                        if (LightIdx[i] < 0) continue;
                        float val = werte[i];
                        // In alternative coding, left blinker 2 becomes 1, 1 becomes -1, and 0
                        // stays 0.
                        if (LightAlt[i] && i == 0) val = val >= 1.5f ? 1f : val >= 0.5f ? -1f : 0f;
                        // In alternative coding, the headlight slot gets 3 while the interior
                        // light is above 0.5.
                        if (LightAlt[i] && i == 3 && werte[4] > 0.5f) val = 3f;
                        try { pub[LightIdx[i]] = val; } catch { }
                    }
                }
                if (!IsAi) { try { v.SetVariable("bremse_halte", s.BrakePedal > 0.5f ? 1f : 0f); } catch { } }
                if (!IsAi) { try { v.SetVariable("antrieb_getr_gangvorwahl", s.ReverseOut > 0.5f ? 0f : 1f); } catch { } }
                if (!IsAi) { try { v.SetVariable("brake", s.BrakePedal > 0.5f ? 1f : 0f); } catch { } }
                // When slot 3 is missing, slot 12 is used if present. Otherwise cp_schluessel_rot
                // is set: Headlight 2 gives 1, 1 gives 0.5, and 0 gives 0.
                if (LightIdx[3] < 0 && LightIdx[12] >= 0 && !IsAi)
                { try { pub[LightIdx[12]] = s.Headlight; } catch { } }
                else if (LightIdx[3] < 0 && !IsAi)
                { try { v.SetVariable("cp_schluessel_rot", s.Headlight >= 1.5f ? 1f : s.Headlight >= 0.5f ? 0.5f : 0f); } catch { } }
                if (!IsAi) { float inner = s.Interior > 0.5f || s.Lichthupe > 0.5f ? 1f : 0f; try { v.SetVariable("lights_sw_fern", inner); } catch { } }
                // Bit 3 of Flags (value 8) drives slot 13, and also vdv_licht_rechts when that
                // slot uses alternative coding.
                if (LightIdx[13] >= 0)
                { float cc = (s.Flags & 8u) != 0u ? 1f : 0f;
                  try { pub[LightIdx[13]] = cc; } catch { }
                  if (LightAlt[13]) { try { v.SetVariable("vdv_licht_rechts", cc); } catch { } } }
                if (DoorIdx == null) DoorIdx = Bridge.TuerPlaetze(v);
                // Eight door values when Tuer8Gueltig is set, otherwise six.
                float[] tuer = s.Tuer8Gueltig
                    ? new[] { s.Door0, s.Door1, s.Door2, s.Door3, s.Door4, s.Door5, s.Door6, s.Door7 }
                    : new[] { s.Door0, s.Door1, s.Door2, s.Door3, s.Door4, s.Door5 };
                // DoorSelbst: -1 means not yet checked, 0 means no door target slot was found, 1
                // means at least one was found.
                if (DoorSelbst < 0)   // einmalig: liefert der Bus Ziel-Variablen?
                {
                    DoorTargetIdx = Bridge.TuerZielPlaetze(v);
                    DoorSelbst = 0;
                    foreach (int q in DoorTargetIdx) if (q >= 0) { DoorSelbst = 1; break; }
                }
                // Door speed slots are tried as doorSpeed_k first, then as doork_speed. They are
                // zeroed on every call for non-AI vehicles whenever the bus is not driving its own
                // doors.
                if (!IsAi && (DoorSelbst != 1 || !Bridge.TuerSelbstOn))
                {
                    if (DoorSpeedIdx == null)
                    {
                        var dd = v.RoadVehicle?.VarStrings?.IndexDictionary;
                        DoorSpeedIdx = new int[Bridge.DoorVars.Length];
                        for (int k = 0; k < DoorSpeedIdx.Length; k++)
                        {
                            int p = Bridge.Platz(dd, "doorSpeed_" + k);
                            if (p < 0) p = Bridge.Platz(dd, "door" + k + "_speed");
                            DoorSpeedIdx[k] = p;
                        }
                    }
                    for (int k = 0; k < DoorSpeedIdx.Length; k++)
                        if (DoorSpeedIdx[k] >= 0) { try { pub[DoorSpeedIdx[k]] = 0f; } catch { } }
                }
                // Door targets are set to 0 or 1 using a 0.5 threshold. bremse_p_tank03 and
                // doorEntriegelung_01 are written on every call in this mode.
                if (DoorSelbst == 1)
                {
                    if (DoorTargetIdx == null) DoorTargetIdx = Bridge.TuerZielPlaetze(v);
                    for (int k = 0; k < tuer.Length && k < DoorTargetIdx.Length; k++)
                        if (DoorTargetIdx[k] >= 0) { try { pub[DoorTargetIdx[k]] = tuer[k] > 0.5f ? 1f : 0f; } catch { } }
                    try { v.SetVariable("bremse_p_tank03", 600000.0f); } catch { }
                    try { v.SetVariable("doorEntriegelung_01", 0f); } catch { }
                }
                // Raw door positions are written whenever self-driven doors are not both available
                // and switched on.
                if (DoorSelbst != 1 || !Bridge.TuerSelbstOn)
                    for (int k = 0; k < DoorIdx.Length && k < tuer.Length; k++)
                        if (DoorIdx[k] >= 0) { try { pub[DoorIdx[k]] = tuer[k]; } catch { } }
                try { v.SetVariable("elec_busbar_main", 1f); } catch { }
                // The _last variants get the same alpha and beta as the current values.
                if ((s.Flags & 1u) != 0u)   // Gelenk: Winkel direkt in die Animationsvariablen
                {
                    try { v.SetVariable("articulation_0_alpha", s.ArtAlpha); } catch { }
                    try { v.SetVariable("articulation_0_beta", s.ArtBeta); } catch { }
                    try { v.SetVariable("articulation_0_alpha_pitch", s.ArtAlphaPitch); } catch { }
                    try { v.SetVariable("articulation_0_beta_pitch", s.ArtBetaPitch); } catch { }
                    try { v.SetVariable("articulation_0_alpha_last", s.ArtAlpha); } catch { }
                    try { v.SetVariable("articulation_0_beta_last", s.ArtBeta); } catch { }
                }
                RaederUndLenkung(v, s);
            }
            catch { }
            // Checked once. Because IsAi was still set during the light block above, a vehicle
            // demoted here had no lights written on this first call.
            if (!AiGeprueft)
            {
                AiGeprueft = true;
                if (IsAi && !Bridge.AiTauglich(v)) { IsAi = false; AiVerworfen = true; }
            }
            if (IsAi)
            {
                if (!_aiConstSet)
                {
                    try { v.SetVariable("Brake", 1f); } catch { }
                    try { v.SetVariable("elec_busbar_main", 1f); } catch { }
                    _aiConstSet = true;
                }
                // Engine counts as running above 100: 1 when running, otherwise -1.
                float en = s.Eng > 100f ? 1f : -1f;
                if (en != _aiEng) { _aiEng = en; try { v.SetVariable("AI_Engine", en); } catch { } }
                // 2 for interior light, otherwise 1 for headlight at 0.5 or more, otherwise 0.
                float alight = s.Interior > 0.5f ? 2f : s.Headlight >= 0.5f ? 1f : 0f;
                if (alight != _hl) { _hl = alight; try { v.SetVariable("AI_Light", alight); } catch { } }
                // BlinkerR above 0.5 sets both AI indicators. Otherwise BlinkerL between 0.5 and
                // 1.5 sets left and above 1.5 sets right, so BlinkerL 2 gives bl 0 and br 1.
                bool kom = s.BlinkerR > 0.5f;
                float bl = (s.BlinkerL > 0.5f && s.BlinkerL < 1.5f) || kom ? 1f : 0f;
                float br = s.BlinkerL > 1.5f || kom ? 1f : 0f;
                float bk = s.BrakePedal > 0.5f ? 1f : 0f;
                // Each AI variable is written only when it differs from the cached value.
                if (bl != _bl) { _bl = bl; try { v.SetVariable("AI_Blinker_L", bl); } catch { } }
                if (br != _br) { _br = br; try { v.SetVariable("AI_Blinker_R", br); } catch { } }
                if (bk != _brk) { _brk = bk; try { v.SetVariable("AI_Brakelight", bk); } catch { } }
            }
        }

        // Rad und Lenkung: Wheel_Rotation = kumulierter Radwinkel in Radianten.
        void RaederUndLenkung(OmsiRoadVehicleInst v, BusState s)
        {
            // Returns for good once _wheelVarsOk has been cleared.
            if (!_wheelVarsOk) return;
            DateTime now = DateTime.UtcNow;
            float dtR = _lastWheelTick == DateTime.MinValue ? 0f : (float)(now - _lastWheelTick).TotalSeconds;
            _lastWheelTick = now;
            // The tick time is stored before this check, so the next call measures from now rather
            // than from the stale time.
            if (dtR <= 0f || dtR > 0.5f) return;   // Erststart/Map-Wechsel/Pause: kein Sprung
            bool radSchreiben = now >= _nextWheelWrite;
            // Wheel rotation may be written at most every 40 ms. Steering is not limited by this
            // gate.
            if (radSchreiben) _nextWheelWrite = now.AddMilliseconds(40);
            _wheelAngle += s.Speed / Radhalbmesser * dtR;
            if (_wheelAngle > 2 * MathF.PI) _wheelAngle -= 2 * MathF.PI;
            if (_wheelAngle < -2 * MathF.PI) _wheelAngle += 2 * MathF.PI;
            // Lenkwinkel aus dem eigenen Kurs (Gierrate), Quaternion -> Heading (Yaw).
            float yaw = (float)Math.Atan2(2.0 * (s.QW * s.QY + s.QX * s.QZ),
                                          1.0 - 2.0 * (s.QY * s.QY + s.QZ * s.QZ));
            // Stays 0 on the first sample or below speed 1, so the smoothing pulls the steering
            // back towards centre.
            float target = 0f;
            if (s.LenkGueltig)
            {
                // A steering value sent with the state is only clamped and used directly, with no
                // smoothing.
                _steer = Math.Clamp(s.Lenk, -MaxLenk, MaxLenk);
                _lastYaw = float.NaN;   // Fallback startet sauber ohne Yaw-Sprung
            }
            else
            {
                if (!float.IsNaN(_lastYaw))
                {
                    float dyaw = yaw - _lastYaw;
                    while (dyaw > MathF.PI) dyaw -= 2 * MathF.PI;   // Winkelbruch korrigieren
                    while (dyaw < -MathF.PI) dyaw += 2 * MathF.PI;
                    // Bicycle model: yaw rate 0.2 rad/s at speed 10 gives atan(5.9 × 0.2 / 10) ≈
                    // 0.117.
                    if (Math.Abs(s.Speed) > 1f)
                        target = (float)Math.Atan(Achsabstand * (dyaw / dtR) / s.Speed);
                }
                _lastYaw = yaw;
                // Each call closes min(1, 6·dt) of the gap, so dt 0.05 closes 30% of it.
                _steer += (target - _steer) * Math.Min(1f, dtR * 6f);   // Glaettung gegen Timerraster-Jitter
            }
            float jetzt = Math.Clamp(_steer, -MaxLenk, MaxLenk);
            // Moving wheels are written when the 40 ms gate is open. When they are not, the held
            // angle is rewritten every 200 ms.
            bool angelaufen = radSchreiben && Math.Abs(s.Speed) > 0.05f;
            bool halten = !angelaufen && now >= _nextWheelHalt;
            if (halten) _nextWheelHalt = now.AddMilliseconds(200);
            // True while the current or last written steering is off-centre. After centring, one
            // near-zero write happens and then steering writes stop.
            bool lenkDiff = Math.Abs(jetzt) > 0.002f || Math.Abs(_lastWrittenSteer) > 0.002f;
            if (!angelaufen && !halten && !lenkDiff) return;
            try
            {
                if (angelaufen || halten)
                {
                    v.SetVariable("Wheel_Rotation_0_L", _wheelAngle);
                    v.SetVariable("Wheel_Rotation_0_R", _wheelAngle);
                    v.SetVariable("Wheel_Rotation_1_L", _wheelAngle);
                    v.SetVariable("Wheel_Rotation_1_R", _wheelAngle);
                    if ((s.Flags & 1u) != 0u)   // Gelenkbus hat Rad3 am Gelenkwagen
                    {
                        v.SetVariable("Wheel_Rotation_2_L", _wheelAngle);
                        v.SetVariable("Wheel_Rotation_2_R", _wheelAngle);
                    }
                }
                if (lenkDiff)
                {
                    v.SetVariable("Axle_Steering_0_L", jetzt);
                    v.SetVariable("Axle_Steering_0_R", jetzt);
                    _lastWrittenSteer = jetzt;
                    // Every 2 s the steering is read back into WheelDiag to compare the intended
                    // value with the actual one.
                    if (now >= _nextWheelProbe)
                    {
                        _nextWheelProbe = now.AddSeconds(2);
                        float ist;
                        try { ist = v.GetVariable("Axle_Steering_0_L"); }
                        catch (Exception rex)
                        {
                            ist = float.NaN;
                            WheelDiag = "Lenk[lesen: " + rex.GetType().Name + "]";
                        }
                        if (!float.IsNaN(ist))
                            WheelDiag = $"Lenk[soll={jetzt:F3} ist={ist:F3} v={s.Speed:F1}]";
                    }
                }
                // A success resets the count, so only 20 failures in a row disable the wheels.
                _wheelFails = 0;
            }
            catch (Exception ex)
            {
                if (++_wheelFails >= 20)
                {
                    _wheelVarsOk = false;   // kein Folgefehler, nie wieder versuchen
                    WheelDiag = $"Raeder: {ex.GetType().Name} -> abgeschaltet";
                }
            }
        }
    }
}
