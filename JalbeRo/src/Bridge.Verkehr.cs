/*
 * Reads game state out of the OMSI process and writes traffic-light state back into it, mostly
 * through the hook's memory object by way of methods found by reflection. Camera candidates are
 * ranked by which one's view changed most recently. Speed is checked against a road network that
 * is loaded in the background per map. Unscheduled AI vehicles are read from a located list into
 * `Unsched` records, then filtered by distance into `KiAuto`s or hidden. A tile address table is
 * refreshed at most every five seconds, and writes are only made while that table was confirmed
 * within seven seconds. Held light groups live in `_angehalten` with a timestamp and are released
 * after three seconds or on demand.
 */
using System.Reflection;
using OmsiHook;

namespace JalbeRo;

/// <summary>
/// Schicht ueber dem OMSI-Hook-Kern: Kamera, Fahrhilfe, Verkehr - alles um
/// Zeiger und Speicheradressen herum, die die Seite lesen will.
/// </summary>
public sealed partial class Bridge
{
    /// <summary>
    /// Schalter (Einstellung namensschilder): Namensschilder der Mitspieler
    /// anzeigen. Standardmaessig EIN.
    /// </summary>
    public static bool Namensschilder => Settings.Get("namensschilder", "1") == "1";

    /// <summary>
    /// Eine D3DMatrix als 16 Floats in D3D-Zeilen-Reihenfolge.
    /// </summary>
    private static float[] Zeilen(D3DMatrix d) => new[]
    {
        d._00, d._01, d._02, d._03, d._10, d._11, d._12, d._13,
        d._20, d._21, d._22, d._23, d._30, d._31, d._32, d._33,
    };

    /// <summary>
    /// Ist gerade eine andere als die globale Kamera die gewaehlte Quelle?
    /// </summary>
    internal bool InnenSicht() => !_kameraQuelle.StartsWith("global", StringComparison.Ordinal);

    /// <summary>
    /// Die Kamera, deren Sicht wir lesen. Mehrere Kandidaten werden
    /// durchprobiert; je Quelle wird gemerkt, in welchem Durchlauf sich ihre
    /// Sicht zuletzt geaendert hat, und die frischeste bekommt den Vortritt.
    /// Liefert eine Kamera keine brauchbare Matrix, zaehlt sie nicht.
    /// </summary>
    private (OmsiCamera? Kamera, float[] Sicht, float[] Projektion, string Quelle) KameraSuchen()
    {
        // Round counter for this call; a source whose view matrix changes is stamped with the
        // current round, so a higher stamp means a more recent change.
        _kamerazug++;
        // Die globale Kamera zuerst.
        var kandidaten = new List<(string Quelle, Func<OmsiCamera> Ziel)>
        {
            ("global", () => _hook.Globals.MainCamera),
        };
        // Copied into a local so that every candidate lambda reads the same vehicle object, even
        // if `_me` is reassigned while the list is being walked.
        var ich = _me;
        if (ich != null && !ich.IsNull)
        {
            kandidaten.Add(("aussen", () => ich.VehicleCam));
            kandidaten.Add(("fahrer", () => ich.TrainCam));
            kandidaten.Add(("fahrzeug", () => ich.VehicleAIRCam));
            kandidaten.Add(("fahrgast", () => ich.TrainCam));
            // Adds one candidate per passenger camera, named with the prefix plus its index (for
            // example `fahrer0`, `fahrer1`). If reading the array throws, the list simply stays
            // shorter.
            probiere("fahrer", () => ich.Passengers, () => ich.PassengerCount);
            probiere("fahrgast", () => ich.Passengers, () => ich.PassengerCount);
        }

        OmsiCamera? gewonnen = null;
        float[] sicht = Array.Empty<float>(), proj = Array.Empty<float>();
        string quelle = "";
        // Starts below any possible stamp, so the first usable candidate always takes the lead.
        var da = long.MinValue;
        var gesehen = new List<string>();

        void probiere(string name, Func<OmsiCamera[]> leute, Func<int> anzahl)
        {
            try
            {
                var porliste = leute();
                // Uses the smaller of the reported count and the real array length; a null array
                // gives 0 and adds nothing.
                var n = Math.Min(anzahl(), porliste?.Length ?? 0);
                for (var i = 0; i < n; i++)
                {
                    var kamera = porliste![i];
                    // The element is copied into a per-iteration local, so each lambda returns its
                    // own camera and not the last one.
                    kandidaten.Add((name + i, () => kamera));
                }
            }
            catch
            {
            }
        }

        foreach (var (quelleK, ziel) in kandidaten)
        {
            OmsiCamera cam;
            float[] v, p;
            Func<OmsiCamera> kameraZiel = ziel;
            try
            {
                // Candidate getters read game memory and may throw; such candidates, like null
                // ones, are skipped.
                cam = kameraZiel();
                if (cam == null || cam.IsNull)
                {
                    continue;
                }
                // Zeile-fuer-Zeile in D3D-Reihenfolge.
                v = Zeilen(cam.MatView);
                p = Zeilen(cam.MatProj);
            }
            catch
            {
                continue;
            }
            // An all-zero, all-NaN or empty matrix means "not readable yet" and does not compete.
            if (Leer(v) || Leer(p))
            {
                continue;
            }
            // A source seen for the first time keeps `Kamerastand`'s initial `Zug`, so it only
            // gains a newer stamp once its view actually changes in a later round.
            if (!_kamerastaende.TryGetValue(quelleK, out var stand))
            {
                _kamerastaende[quelleK] = stand = new Kamerastand { Sicht = v };
            }
            else if (!Gleich(stand.Sicht, v))
            {
                stand.Sicht = v;
                stand.Zug = _kamerazug;
            }
            // Only candidates with a usable matrix are listed; this list feeds the display text
            // below.
            gesehen.Add(quelleK);
            // Strict comparison: on equal stamps the earlier candidate keeps the lead, and
            // `global` is first. Example: global last changed in round 3 and `fahrer0` in round 7,
            // so `fahrer0` wins; if both were 7, global would win.
            if (stand.Zug > da)
            {
                (da, quelle, gewonnen, sicht, proj) = (stand.Zug, quelleK, cam, v, p);
            }
        }

        // No usable candidate: null camera, empty arrays and an empty source come back, and
        // `_kameraQuelle` and `SchildKamera` keep their previous values.
        if (quelle.Length == 0)
        {
            return (gewonnen, sicht, proj, quelle);
        }

        // Gewaehlte Quelle und alle brauchbaren Kandidaten fuer die Anzeige merken.
        _kameraQuelle = quelle;
        // Example: winner `fahrer0` with stamp 0 while global and `fahrer0` were usable gives
        // "fahrer0? von global,fahrer0". The `?` marks a winner whose stamp is still 0.
        SchildKamera = quelle + (da == 0 ? "?" : "")
            + (gesehen.Count > 1 ? " von " + string.Join(",", gesehen) : "");
        return (gewonnen, sicht, proj, quelle);
    }

    /// <summary>
    /// Zwei Messwertlisten sind gleich, wenn sie gleich lang sind und alle
    /// Werte identisch.
    /// </summary>
    private static bool Gleich(float[] a, float[] b)
    {
        // Exact float comparison with no tolerance, so any change in a single element counts as
        // the camera having moved.
        if (a.Length != b.Length)
        {
            return false;
        }
        for (var i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Rounds each component to a whole number; for example (12.6, 0.4, -3.2) becomes "13/0/-3".
    /// </summary>
    private static string Kurz(D3DVector v) => $"{v.x:F0}/{v.y:F0}/{v.z:F0}";

    /// <summary>
    /// Eine D3D-Matrix, die nicht gelesen werden konnte, kommt als Null
    /// (oder NaN) - das ist kein gueltiger Stand, sondern "noch unbekannt".
    /// </summary>
    private static bool Leer(float[] m) =>
        m.All(v => v == 0f || float.IsNaN(v));

    // --- Tempo ---------------------------------------------

    public int TempoVerstoesse => _tempoMesser.Verstoesse;

    /// <summary>
    /// Narrows the meter's highest value to float for callers.
    /// </summary>
    public float TempoHoechst => (float)_tempoMesser.Hoechst;

    private void TempoNeu() => _tempoMesser.Neu();

    /// <summary>
    /// Samples the current speed against the limit at the vehicle's position. No check runs until
    /// the road network for the current map has finished loading.
    /// </summary>
    private void TempoLesen(int gx, int gy, double lokalX, double lokalZ, double tempo)
    {
        var jetzt = _tempoUhr.Elapsed.TotalSeconds;
        // Throttles to at most one sample per 0.25 s; a negative `_tempoZuletzt` is treated as "no
        // earlier sample".
        if (_tempoZuletzt >= 0 && jetzt - _tempoZuletzt < 0.25)
        {
            return;
        }
        // Seconds since the last accepted sample, for example 0.3 for samples at 10.0 s and 10.3
        // s; the first sample contributes 0.
        var schritt = _tempoZuletzt < 0 ? 0 : jetzt - _tempoZuletzt;
        _tempoZuletzt = jetzt;

        var karte = _cMapName ?? "";
        // On a map change the network, the load flag and the previous position are reset, so the
        // new map starts with no heading reference.
        if (!string.Equals(karte, _tempoNetzKarte, StringComparison.OrdinalIgnoreCase))
        {
            _tempoNetzKarte = karte;
            _tempoNetz = null;
            _tempoNetzLaedt = false;
            _tempoVorX = double.NaN;
        }

        if (_tempoNetz == null)
        {
            if (!_tempoNetzLaedt && karte.Length > 0)
            {
                _tempoNetzLaedt = true;
                var ladeKarte = karte;
                // Loads in the background. The result is stored only if the map is still the one
                // requested. After a failure `_tempoNetzLaedt` stays true, so no new attempt is
                // made until the map name changes.
                Task.Run(() =>
                {
                    Fahrweg? netz = null;
                    try
                    {
                        netz = Fahrweg.Fuer(ladeKarte);
                    }
                    catch
                    {
                    }
                    if (string.Equals(ladeKarte, _tempoNetzKarte, StringComparison.OrdinalIgnoreCase))
                    {
                        _tempoNetz = netz;
                    }
                });
            }
            return;
        }

        var kachel = _tempoNetz.KachelGroesse;
        // World coordinates from tile index and local offset; for example, tile size 300, `gx` 2
        // and `lokalX` 15 give 615.
        var x = gx * kachel + lokalX;
        var z = gy * kachel + lokalZ;
        if (double.IsNaN(_tempoVorX))
        {
            _tempoVorX = x;
            _tempoVorZ = z;
        }
        else
        {
            var dx = x - _tempoVorX;
            var dz = z - _tempoVorZ;
            // Kurs erst ab einem halben Meter Bewegung neu bestimmen.
            if (dx * dx + dz * dz >= 0.25)
            {
                // The heading in radians is measured from +x toward +z. The reference point only
                // moves when the heading is updated, so slow creeping adds up until it covers the
                // 0.5 m.
                _tempoKurs = Math.Atan2(dz, dx);
                _tempoKursDa = true;
                _tempoVorX = x;
                _tempoVorZ = z;
            }
        }

        int limit;
        try
        {
            // If the lookup throws, the sample is dropped without counting; `_tempoZuletzt` has
            // already advanced, so that interval is not measured.
            limit = _tempoNetz.TempoAn(x, z, _tempoKurs, _tempoKursDa);
        }
        catch
        {
            return;
        }
        // Negativ: kein Limit; 0: keine Angabe, dann gelten 50 km/h.
        var erlaubt = limit < 0 ? 0 : limit == 0 ? 50 : limit;
        // Direction is ignored, so reversing is measured by its magnitude; an allowed speed of 0
        // is passed for "no limit".
        _tempoMesser.Schritt(schritt, Math.Abs(tempo), erlaubt);
        // Diagnostic text such as "Tempo[57/50 verstoesse=2 hoechst=+7]"; a "-" replaces the limit
        // when none applies.
        TempoDiag = $"Tempo[{Math.Abs(tempo):F0}/{(erlaubt > 0 ? erlaubt.ToString() : "-")} verstoesse={_tempoMesser.Verstoesse} hoechst=+{_tempoMesser.Hoechst:F0}]";
    }

    // --- KI-Verkehr -----------------------------------------

    public static bool KiBusSync => Settings.Get("kibus_sync", "0") == "1";

    /// <summary>
    /// Returns the address of the slot that holds the list pointer, not the list itself. Once
    /// found, it is cached in `_unschedAdresse` until `UnschedLesen` clears it.
    /// </summary>
    private int UnschedListe(object mem)
    {
        if (_unschedAdresse != 0)
        {
            return _unschedAdresse;
        }
        // After a failed or cleared search, a new scan happens at most every 5 seconds; in
        // between, 0 is returned.
        if (DateTime.UtcNow - _unschedGesucht < TimeSpan.FromSeconds(5))
        {
            return 0;
        }
        _unschedGesucht = DateTime.UtcNow;
        // Probes nine 4-byte slots and accepts the first one whose pointer is plausible and whose
        // list name reads "UnSchedVehicles".
        for (var adresse = 0x861500; adresse <= 0x861520; adresse += 4)
        {
            var liste = ReadInt(mem, adresse);
            if (Plausible(liste) && ListenName(mem, liste) == "UnSchedVehicles")
            {
                _unschedAdresse = adresse;
                VerkehrDiag = $"KI-Liste gefunden bei 0x{adresse:X}";
                return adresse;
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads the name string stored 48 bytes into a list object. The two-parameter
    /// `ReadMemoryString` overload is looked up once and cached in a static field; if several
    /// match, the last one found is kept.
    /// </summary>
    private static string ListenName(object mem, int liste)
    {
        if (_readStr == null)
        {
            foreach (var methode in mem.GetType().GetMethods())
            {
                if (methode.Name == "ReadMemoryString" && methode.GetParameters().Length == 2)
                {
                    _readStr = methode;
                }
            }
        }
        if (_readStr == null)
        {
            return "";
        }
        try
        {
            // The second parameter is an enum; the raw value 5 is converted to that enum type,
            // whatever type it is.
            var kodierung = Enum.ToObject(_readStr.GetParameters()[1].ParameterType, 5);
            return (string?)_readStr.Invoke(mem, new object[] { liste + 48, kodierung }) ?? "";
        }
        catch
        {
            // Any reflection or read failure yields an empty name, which never matches the
            // expected list name.
            return "";
        }
    }

    /// <summary>
    /// Walks the unscheduled vehicle list and returns a record for each vehicle that passes the
    /// filters. An empty list is returned whenever a pointer, helper or count is not plausible.
    /// </summary>
    private List<Unsched> UnschedLesen()
    {
        var autos = new List<Unsched>();
        var adr = GetAddrMem(_hook.Globals);
        if (!adr.HasValue)
        {
            return autos;
        }
        var mem = adr.Value.Item2;
        // Makes sure the generic read/write helpers exist, since `ReadFloat`, `WriteByte` and the
        // others return 0 or false without them.
        SpeicherHelferSuchen(mem);
        if (_readBlock == null)
        {
            foreach (var methode in mem.GetType().GetMethods())
            {
                // The non-generic three-argument `ReadMemory` copies `VehBlock` bytes into
                // `_vehPuffer` in one call, so a vehicle's fields are read in a single block.
                if (methode.Name == "ReadMemory" && !methode.IsGenericMethod && methode.GetParameters().Length == 3)
                {
                    _readBlock = methode;
                }
            }
        }
        if (_readBlock == null)
        {
            return autos;
        }

        var listenAdresse = UnschedListe(mem);
        if (listenAdresse == 0)
        {
            return autos;
        }
        var liste = ReadInt(mem, listenAdresse);
        if (!Plausible(liste))
        {
            // The slot no longer points at a plausible list, so the cached slot is dropped and the
            // next call searches again, subject to the 5-second wait.
            _unschedAdresse = 0;
            return autos;
        }
        var anzahl = ReadInt(mem, liste + ListeCount);
        var eintraege = ReadInt(mem, liste + 40);
        // Counts outside 1..2000 are taken as garbage, and nothing is read.
        if (anzahl <= 0 || anzahl > 2000 || !Plausible(eintraege))
        {
            return autos;
        }
        var zeiger = ReadInt(mem, eintraege + 4);
        if (!Plausible(zeiger))
        {
            return autos;
        }

        for (var i = 0; i < anzahl; i++)
        {
            var fahrzeug = ReadInt(mem, zeiger + i * 4);
            if (!Plausible(fahrzeug))
            {
                continue;
            }
            try
            {
                // `_vehPuffer` is reused for every vehicle; all values are copied out into the
                // record before the next iteration overwrites it.
                _readBlock.Invoke(mem, new object[] { fahrzeug, VehBlock, _vehPuffer });
            }
            catch
            {
                continue;
            }
            var puffer = _vehPuffer;
            // Skips vehicles whose traffic-type byte is nonzero or whose `VehPAI` byte is zero.
            if (puffer[VehTrafficType] != 0 || puffer[VehPAI] == 0)
            {
                continue;
            }
            // Unless `kibus_sync` is on, vehicles with a scheduled line value of 0 or more are
            // skipped.
            if (!KiBusSync && BitConverter.ToInt32(puffer, VehSchedLine) >= 0)
            {
                continue;
            }
            // Hidden vehicles are skipped, including those hidden by `FremdverkehrAus`, so they no
            // longer appear in later reads.
            if (puffer[VehSichtbar] == 0)
            {
                continue;
            }
            var y = BitConverter.ToSingle(puffer, 8);
            // Vehicles whose height is below -200 are dropped.
            if (y < -200f)
            {
                continue;
            }
            var typ = BitConverter.ToInt32(puffer, VehTyp);
            // Type file names are cached per type address, including empty results, so unreadable
            // types are not read again.
            if (!_typNamen.TryGetValue(typ, out var datei))
            {
                datei = TypDatei(mem, typ);
                _typNamen[typ] = datei;
            }
            if (datei.Length == 0)
            {
                continue;
            }
            // Tile indices are narrowed to short, the three position floats come from offsets 4, 8
            // and 12, and the light, indicator and brake floats become booleans above 0.5.
            autos.Add(new Unsched(
                fahrzeug,
                datei,
                (short)BitConverter.ToInt32(puffer, VehKachelPnt),
                (short)BitConverter.ToInt32(puffer, 720),
                BitConverter.ToSingle(puffer, 4),
                y,
                BitConverter.ToSingle(puffer, 12),
                BitConverter.ToSingle(puffer, VehRot),
                BitConverter.ToSingle(puffer, 84),
                BitConverter.ToSingle(puffer, 88),
                BitConverter.ToSingle(puffer, 92),
                BitConverter.ToSingle(puffer, VehTempo),
                BitConverter.ToSingle(puffer, VehLicht) > 0.5f,
                BitConverter.ToSingle(puffer, VehBlinkL) > 0.5f,
                BitConverter.ToSingle(puffer, VehBlinkR) > 0.5f,
                BitConverter.ToSingle(puffer, VehBremse) > 0.5f,
                BitConverter.ToInt32(puffer, VehFarbSchema)));
        }
        return autos;
    }

    /// <summary>
    /// Reads the vehicle type's file path with the four-argument `ReadMemoryString`, starting 4
    /// bytes into the type object, and normalizes it. Returns an empty string if anything is
    /// missing or throws.
    /// </summary>
    private string TypDatei(object mem, int typ)
    {
        if (!Plausible(typ))
        {
            return "";
        }
        if (_readStr4 == null)
        {
            foreach (var methode in mem.GetType().GetMethods())
            {
                if (methode.Name == "ReadMemoryString" && methode.GetParameters().Length == 4)
                {
                    _readStr4 = methode;
                }
            }
        }
        if (_readStr4 == null)
        {
            return "";
        }
        try
        {
            return NormalizeBusPath((string?)_readStr4.Invoke(mem, new object[] { typ + 4, false, false, true }) ?? "");
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Stabile Nummer eines KI-Autos aus seiner Speicheradresse; die oberen
    /// vier Bits sind immer gesetzt.
    /// </summary>
    private static uint AutoNummer(int adresse)
    {
        // Example: address 0x12345670 gives 0x01234567 XOR 0x00000123 = 0x01234444, and with the
        // top bits set the result is 0xF1234444. The same address always yields the same number.
        var a = (uint)adresse;
        return 0xF0000000u | ((a >> 4 ^ a >> 20) & 0x0FFFFFFFu);
    }

    // --- Speicherzugriff ueber Reflexion --------------------

    private static void SpeicherHelferSuchen(object mem)
    {
        // Guarded only on `_readFloat`; if that is never found, the search repeats on every call.
        if (_readFloat != null)
        {
            return;
        }
        foreach (var methode in mem.GetType().GetMethods())
        {
            if (!methode.IsGenericMethodDefinition)
            {
                continue;
            }
            var parameter = methode.GetParameters();
            // A generic `ReadMemory<T>(int)` is closed once for float and once for uint.
            if (methode.Name == "ReadMemory" && parameter.Length == 1 && parameter[0].ParameterType == typeof(int) && _readFloat == null)
            {
                _readFloat = methode.MakeGenericMethod(typeof(float));
            }
            if (methode.Name == "ReadMemory" && parameter.Length == 1 && parameter[0].ParameterType == typeof(int) && _readUInt == null)
            {
                _readUInt = methode.MakeGenericMethod(typeof(uint));
            }
            if (methode.Name == "WriteMemory" && parameter.Length == 2 && parameter[0].ParameterType == typeof(int) && parameter[1].ParameterType.IsGenericParameter)
            {
                // The first matching generic `WriteMemory<T>(int, T)` is closed for float, byte
                // and uint; `??=` keeps the first result.
                _writeFloat ??= methode.MakeGenericMethod(typeof(float));
                _writeByte ??= methode.MakeGenericMethod(typeof(byte));
                _writeUInt ??= methode.MakeGenericMethod(typeof(uint));
            }
        }
    }

    /// <summary>
    /// Returns 0 when the helper is missing or the read throws, so callers cannot tell a real 0
    /// from a failed read.
    /// </summary>
    private static float ReadFloat(object mem, int addr)
    {
        if (_readFloat == null)
        {
            return 0f;
        }
        try
        {
            return (float)_readFloat.Invoke(mem, new object[] { addr })!;
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// True only if the helper exists and the call did not throw.
    /// </summary>
    private static bool WriteFloat(object mem, int addr, float v)
    {
        if (_writeFloat == null)
        {
            return false;
        }
        try
        {
            _writeFloat.Invoke(mem, new object[] { addr, v });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool WriteByte(object mem, int addr, byte v)
    {
        if (_writeByte == null)
        {
            return false;
        }
        try
        {
            _writeByte.Invoke(mem, new object[] { addr, v });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Like `ReadFloat`, a failed read yields 0u.
    /// </summary>
    private static uint ReadUInt(object mem, int addr)
    {
        if (_readUInt == null)
        {
            return 0u;
        }
        try
        {
            return (uint)_readUInt.Invoke(mem, new object[] { addr })!;
        }
        catch
        {
            return 0u;
        }
    }

    private static bool WriteUInt(object mem, int addr, uint v)
    {
        if (_writeUInt == null)
        {
            return false;
        }
        try
        {
            _writeUInt.Invoke(mem, new object[] { addr, v });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Laenge eines Delphi-Arrays: sie steht vier Bytes vor dem ersten Element.
    /// </summary>
    private static int ArrayLaenge(object mem, int ptr)
    {
        // An implausible pointer gives length 0, so loops over the array run zero times.
        if (!Plausible(ptr))
        {
            return 0;
        }
        return ReadInt(mem, ptr - 4);
    }

    // --- Kacheln und Ampeln ---------------------------------

    private bool AdressenFrisch => FrischGenug(_kachelnBestaetigt, DateTime.UtcNow);

    /// <summary>
    /// `DateTime.MinValue` means "never confirmed" and is never fresh. Otherwise an age of up to 7
    /// s counts; a confirmation 7.0 s old passes and one 7.5 s old fails.
    /// </summary>
    internal static bool FrischGenug(DateTime bestaetigt, DateTime jetzt)
    {
        if (bestaetigt != DateTime.MinValue)
        {
            return (jetzt - bestaetigt).TotalSeconds <= 7;
        }
        return false;
    }

    /// <summary>
    /// A group array is only written when its pointer is plausible and its length is between 1 and
    /// `HaltGroesse`.
    /// </summary>
    internal static bool ZeigerTaugtZumSchreiben(int gruppen, int n) =>
        Plausible(gruppen) && n > 0 && n <= HaltGroesse;

    /// <summary>
    /// Returns whether writes are allowed right now, logging only the change between allowed and
    /// blocked; `_kachelRiegelGemeldet` keeps it to one message per change. Exceptions from the
    /// logger are swallowed.
    /// </summary>
    private bool SchreibenErlaubt()
    {
        var frisch = AdressenFrisch;
        if (!frisch && !_kachelRiegelGemeldet)
        {
            _kachelRiegelGemeldet = true;
            try
            {
                Mitschreiben?.Invoke("Verkehr: Kacheltabelle nicht bestaetigt"
                    + (VerkehrDiag.Length > 0 ? " (" + VerkehrDiag + ")" : "")
                    + " - es wird nichts in OMSI geschrieben, bis sie wieder steht. Ampeln laufen so lange oertlich weiter.");
            }
            catch
            {
            }
        }
        else if (frisch && _kachelRiegelGemeldet)
        {
            _kachelRiegelGemeldet = false;
            try
            {
                Mitschreiben?.Invoke("Verkehr: Kacheltabelle wieder bestaetigt - Ampeln werden wieder abgeglichen.");
            }
            catch
            {
            }
        }
        return frisch;
    }

    /// <summary>
    /// Rebuilds the map from tile grid coordinates to tile object addresses. It returns whether a
    /// usable table exists, which may be the old one.
    /// </summary>
    private bool KachelnNachfuehren()
    {
        // Within 5 s of the last successful rebuild, the existing table is reused. Failures do not
        // set `_kachelnGelesen`, so they retry on the next call.
        if (DateTime.UtcNow - _kachelnGelesen < TimeSpan.FromSeconds(5))
        {
            return _kachelAdressen.Count > 0;
        }
        try
        {
            var karte = _hook.Globals.Map;
            if (karte == null || karte.IsNull || !karte.Loaded)
            {
                return false;
            }
            var adr = GetAddrMem(karte);
            if (!adr.HasValue)
            {
                VerkehrDiag = "Kacheln: keine Adresse";
                // On failure the old table is kept and still reported usable, but
                // `_kachelnBestaetigt` is not renewed; after 7 s `SchreibenErlaubt` blocks writes
                // while reads keep using the old addresses.
                return _kachelAdressen.Count > 0;
            }
            var (karteAdresse, mem) = adr.Value;
            SpeicherHelferSuchen(mem);
            var infos = ReadInt(mem, karteAdresse + MapKachelInfosOffset);
            var kacheln = ReadInt(mem, karteAdresse + MapKachelnOffset);
            var infoAnzahl = ArrayLaenge(mem, infos);
            var kachelAnzahl = ArrayLaenge(mem, kacheln);
            if (infoAnzahl <= 0 || infoAnzahl > 100000 || kachelAnzahl <= 0 || kachelAnzahl > 100000)
            {
                VerkehrDiag = $"Kacheln: Liste unglaubhaft ({infoAnzahl}/{kachelAnzahl})";
                return _kachelAdressen.Count > 0;
            }

            var neu = new Dictionary<(short, short), (int, object)>();
            for (var i = 0; i < infoAnzahl; i++)
            {
                try
                {
                    // Each info record is 16 bytes: grid x at +0, grid y at +4 and the index into
                    // the tile pointer array at +12.
                    var info = infos + i * 16;
                    var index = ReadInt(mem, info + 12);
                    if (index < 0 || index >= kachelAnzahl)
                    {
                        continue;
                    }
                    var kachel = ReadInt(mem, kacheln + index * 4);
                    if (!Plausible(kachel))
                    {
                        continue;
                    }
                    // Only the low byte of the loaded flag is tested; tiles that are not loaded
                    // are left out.
                    if ((ReadInt(mem, kachel + KachelLoadedOffset) & 0xFF) == 0)
                    {
                        continue;
                    }
                    var gx = ReadInt(mem, info);
                    var gy = ReadInt(mem, info + 4);
                    // Keyed by the grid coordinates narrowed to short; a later record with the
                    // same key overwrites an earlier one.
                    neu[((short)gx, (short)gy)] = (kachel, mem);
                }
                catch
                {
                }
            }
            if (neu.Count == 0)
            {
                VerkehrDiag = $"Kacheln: keine geladene von {infoAnzahl}";
                return _kachelAdressen.Count > 0;
            }

            // The table is only replaced once at least one loaded tile was found, so a bad pass
            // never empties it.
            _kachelAdressen.Clear();
            foreach (var eintrag in neu)
            {
                _kachelAdressen[eintrag.Key] = eintrag.Value;
            }
            _kachelnGelesen = DateTime.UtcNow;
            _kachelnBestaetigt = DateTime.UtcNow;
            VerkehrDiag = "";
            return true;
        }
        catch (Exception ex)
        {
            VerkehrDiag = "Kacheln: " + ex.Message;
            return _kachelAdressen.Count > 0;
        }
    }

    public int AmpelnAngehalten => _angehalten.Count;

    /// <summary>
    /// Snapshots every light group on the loaded tiles for sending to others. Each group record is
    /// 20 bytes: the lights array pointer at +0, a running byte at +12 and a time float at +16.
    /// </summary>
    public List<AmpelStand> AmpelStandLesen()
    {
        var stand = new List<AmpelStand>();
        // Reset on every call, so it counts the stopped groups of this snapshot only.
        AmpelnGelesenStill = 0;
        if (RiegelSteht() || !KachelnNachfuehren())
        {
            return stand;
        }
        foreach (var kachel in _kachelAdressen)
        {
            var (adresse, mem) = kachel.Value;
            var gruppen = ReadInt(mem, adresse + KachelAmpelGroupsOffset);
            var anzahl = ArrayLaenge(mem, gruppen);
            if (anzahl <= 0 || anzahl > HaltGroesse)
            {
                continue;
            }
            for (var g = 0; g < anzahl; g++)
            {
                var gruppe = gruppen + g * 20;
                var ampeln = ReadInt(mem, gruppe);
                var n = ArrayLaenge(mem, ampeln);
                // Light counts outside 0..16 are treated as 0; the group is still reported, with
                // empty arrays.
                if (n < 0 || n > 16)
                {
                    n = 0;
                }
                var phasen = new float[n];
                var anforderungen = new float[n];
                for (var k = 0; k < n; k++)
                {
                    // Each light entry is `AmpelBytes` long, with its phase at +8 and its request
                    // at +16.
                    phasen[k] = ReadFloat(mem, ampeln + k * AmpelBytes + 8);
                    anforderungen[k] = ReadFloat(mem, ampeln + k * AmpelBytes + 16);
                }
                var laeuft = (ReadInt(mem, gruppe + 12) & 0xFF) != 0;
                if (!laeuft)
                {
                    AmpelnGelesenStill++;
                }
                stand.Add(new AmpelStand(kachel.Key.Item1, kachel.Key.Item2, (ushort)g, ReadFloat(mem, gruppe + 16), laeuft, phasen, anforderungen));
                // At most 200 groups are returned; the rest are cut off in dictionary order.
                if (stand.Count >= 200)
                {
                    return stand;
                }
            }
        }
        return stand;
    }

    public uint AmpelFrame => _frameStand;

    /// <summary>
    /// Hoechster Frame-Zaehler aller Ampeln; zwischen zwei neuen Werten wird
    /// mit 50 Frames je Sekunde weitergezaehlt.
    /// </summary>
    private uint FrameJetzt()
    {
        var hoechst = 0u;
        foreach (var kachel in _kachelAdressen)
        {
            var (adresse, mem) = kachel.Value;
            var gruppen = ReadInt(mem, adresse + KachelAmpelGroupsOffset);
            var anzahl = ArrayLaenge(mem, gruppen);
            if (anzahl <= 0 || anzahl > HaltGroesse)
            {
                continue;
            }
            for (var g = 0; g < anzahl; g++)
            {
                var ampeln = ReadInt(mem, gruppen + g * 20);
                var n = ArrayLaenge(mem, ampeln);
                if (n <= 0 || n > HaltGroesse)
                {
                    continue;
                }
                for (var k = 0; k < n; k++)
                {
                    var frame = ReadUInt(mem, ampeln + k * AmpelBytes + 20);
                    if (frame > hoechst && frame < 0x40000000u)
                    {
                        hoechst = frame;
                    }
                }
            }
        }

        var jetzt = DateTime.UtcNow;
        // Example: the stored value is 1000, no higher value is found, and the last call was 0.2 s
        // ago, so the result is 1010. Since `_frameGesehen` is reset on every call and the
        // increment is truncated, calls under 20 ms apart add nothing.
        if (hoechst > _frameStand)
        {
            _frameStand = hoechst;
            _frameGesehen = jetzt;
        }
        else if (_frameStand > 0u && _frameGesehen > DateTime.MinValue)
        {
            _frameStand += (uint)Math.Max(0, (jetzt - _frameGesehen).TotalSeconds * 50);
        }
        _frameGesehen = jetzt;
        return _frameStand;
    }

    /// <summary>
    /// Sets every held group running again where its tile and index are still known. `_angehalten`
    /// is cleared afterwards in every case, even when writing was blocked or failed.
    /// </summary>
    public void AmpelnFreigeben()
    {
        if (_angehalten.Count == 0)
        {
            return;
        }
        try
        {
            if (KachelnNachfuehren() && SchreibenErlaubt())
            {
                foreach (var (gx, gy, gruppe) in _angehalten.Keys)
                {
                    if (!_kachelAdressen.TryGetValue((gx, gy), out var kachel))
                    {
                        continue;
                    }
                    var gruppen = ReadInt(kachel.Item2, kachel.Item1 + KachelAmpelGroupsOffset);
                    if (gruppe < ArrayLaenge(kachel.Item2, gruppen))
                    {
                        WriteByte(kachel.Item2, gruppen + gruppe * 20 + 12, 1);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            VerkehrDiag = "Ampeln freigeben: " + ex.Message;
        }
        _angehalten.Clear();
    }

    public bool VerkehrWartetAufSpawn { get; private set; }

    /// <summary>
    /// Setzt jede stillstehende Ampelgruppe einer Kachel einmalig wieder in Gang.
    /// </summary>
    public void AmpelnEinmalEntsperren()
    {
        // Does nothing while `RiegelSteht()` is true or no tile table exists; a blocked write is
        // counted in `RiegelGriff`.
        if (RiegelSteht() || !KachelnNachfuehren())
        {
            return;
        }
        if (!SchreibenErlaubt())
        {
            RiegelGriff++;
            return;
        }
        foreach (var kachel in _kachelAdressen)
        {
            // `_kachelEntsperrt` remembers handled tiles, so each tile key is processed once for
            // as long as it stays in the set.
            if (!_kachelEntsperrt.Add(kachel.Key))
            {
                continue;
            }
            try
            {
                var (adresse, mem) = kachel.Value;
                var gruppen = ReadInt(mem, adresse + KachelAmpelGroupsOffset);
                var anzahl = ArrayLaenge(mem, gruppen);
                if (anzahl <= 0 || anzahl > HaltGroesse)
                {
                    continue;
                }
                for (var g = 0; g < anzahl; g++)
                {
                    var gruppe = gruppen + g * 20;
                    // Only groups whose running byte is 0 are changed, and each change is counted.
                    if ((ReadInt(mem, gruppe + 12) & 0xFF) == 0)
                    {
                        WriteByte(mem, gruppe + 12, 1);
                        AmpelnEntsperrt++;
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Applies received light state to the matching local groups. Each skipped group increments
    /// `AmpelnUebergangen` plus one counter for its reason, and held groups past their time are
    /// released at the end.
    /// </summary>
    public void AmpelStandSchreiben(List<AmpelStand> stand)
    {
        VerkehrWartetAufSpawn = RiegelSteht();
        if (RiegelSteht() || !KachelnNachfuehren())
        {
            return;
        }
        if (!SchreibenErlaubt())
        {
            RiegelGriff++;
            return;
        }
        // Read once before the loop, so every request written in this pass carries the same frame
        // stamp.
        var frame = FrameJetzt();
        foreach (var ampel in stand)
        {
            if (!_kachelAdressen.TryGetValue((ampel.Gx, ampel.Gy), out var kachel))
            {
                AmpelnUebergangen++;
                AmpelnFremdeKachel++;
                continue;
            }
            var mem = kachel.Item2;
            var gruppen = ReadInt(mem, kachel.Item1 + KachelAmpelGroupsOffset);
            var anzahl = ArrayLaenge(mem, gruppen);
            if (!ZeigerTaugtZumSchreiben(gruppen, anzahl))
            {
                AmpelnUebergangen++;
                AmpelnWilderZeiger++;
                continue;
            }
            if (ampel.Gruppe >= anzahl)
            {
                AmpelnUebergangen++;
                AmpelnUnbekannteGruppe++;
                continue;
            }
            var gruppe = gruppen + ampel.Gruppe * 20;
            // A group that is stopped on the sending side is still set running here and released,
            // but its time and phases are not copied.
            if (!ampel.Laeuft)
            {
                WriteByte(mem, gruppe + 12, 1);
                _angehalten.Remove((ampel.Gx, ampel.Gy, (int)ampel.Gruppe));
                AmpelnUebergangen++;
                AmpelnStillGelassen++;
                continue;
            }

            WriteFloat(mem, gruppe + 16, ampel.Zeit);
            WriteByte(mem, gruppe + 12, 1);
            _angehalten.Remove((ampel.Gx, ampel.Gy, (int)ampel.Gruppe));
            var ampeln = ReadInt(mem, gruppe);
            // Writes only as many lights as both sides have; a bad lights pointer gives 0 and
            // writes nothing.
            var n = Math.Min(ArrayLaenge(mem, ampeln), ampel.Phasen.Length);
            // Requests are written only when the array covers every light written; otherwise only
            // phases are copied.
            var mitAnforderung = ampel.Anforderungen != null && ampel.Anforderungen.Length >= n;
            for (var k = 0; k < n; k++)
            {
                WriteFloat(mem, ampeln + k * AmpelBytes + 8, ampel.Phasen[k]);
                if (mitAnforderung)
                {
                    var anforderung = ampel.Anforderungen![k];
                    WriteFloat(mem, ampeln + k * AmpelBytes + 16, anforderung);
                    // The frame stamp is written only for active requests and only once a frame
                    // count is known.
                    if (anforderung > 0f && frame > 0u)
                    {
                        WriteUInt(mem, ampeln + k * AmpelBytes + 20, frame);
                    }
                }
            }
            AmpelnGeschrieben++;
        }
        VerwaisteAmpelnZurueckgeben();
    }

    /// <summary>
    /// Gibt Ampelgruppen frei, die laenger als drei Sekunden angehalten sind.
    /// </summary>
    private void VerwaisteAmpelnZurueckgeben()
    {
        // Entries in `_angehalten` hold the time a group was held. Those older than three seconds
        // are set running and removed.
        if (_angehalten.Count == 0)
        {
            return;
        }
        var grenze = DateTime.UtcNow.AddSeconds(-3);
        // Keys are collected first and removed afterwards, because changing a dictionary while
        // enumerating it throws.
        List<(short, short, int)>? verwaist = null;
        foreach (var eintrag in _angehalten)
        {
            if (eintrag.Value < grenze)
            {
                verwaist ??= new List<(short, short, int)>();
                verwaist.Add(eintrag.Key);
            }
        }
        if (verwaist == null)
        {
            return;
        }
        foreach (var (gx, gy, gruppe) in verwaist)
        {
            try
            {
                if (!_kachelAdressen.TryGetValue((gx, gy), out var kachel))
                {
                    // A tile that is no longer loaded cannot be written, so its entry is just
                    // dropped.
                    _angehalten.Remove((gx, gy, gruppe));
                    continue;
                }
                var gruppen = ReadInt(kachel.Item2, kachel.Item1 + KachelAmpelGroupsOffset);
                if (gruppe < ArrayLaenge(kachel.Item2, gruppen))
                {
                    WriteByte(kachel.Item2, gruppen + gruppe * 20 + 12, 1);
                }
            }
            catch
            {
            }
            // Removed even when the write failed or threw, so a group is never retried.
            _angehalten.Remove((gx, gy, gruppe));
        }
    }

    /// <summary>
    /// Die hoechstens 16 KI-Autos, die einem der Mittelpunkte am naechsten
    /// und nicht weiter als radiusM entfernt sind.
    /// </summary>
    public List<KiAuto> KiAutosLesen(IReadOnlyList<(double, double)> mittelpunkte, double radiusM)
    {
        var ergebnis = new List<KiAuto>();
        if (RiegelSteht())
        {
            return ergebnis;
        }
        // `KiAutosInWelt` counts every vehicle that passed `UnschedLesen`'s filters, even when no
        // centers are given.
        var autos = UnschedLesen();
        KiAutosInWelt = autos.Count;
        if (mittelpunkte.Count == 0)
        {
            return ergebnis;
        }

        var nahe = new List<(double Abstand, KiAuto Auto)>();
        foreach (var auto in autos)
        {
            // Uses a fixed 300 m tile size. Example: tile (2,1) with local (50,20) is (650,320);
            // to center (600,300) that is 2500 + 400 = 2900, within radius 100 (10000), so the car
            // is kept.
            var x = auto.Gx * 300.0 + auto.X;
            var z = auto.Gy * 300.0 + auto.Z;
            var naechster = double.MaxValue;
            foreach (var (mx, mz) in mittelpunkte)
            {
                var dx = x - mx;
                var dz = z - mz;
                var abstand = dx * dx + dz * dz;
                if (abstand < naechster)
                {
                    naechster = abstand;
                }
            }
            // Squared distances are compared with the squared radius, which avoids a square root
            // for each car.
            if (naechster > radiusM * radiusM)
            {
                continue;
            }
            nahe.Add((naechster, new KiAuto(AutoNummer(auto.Adresse), auto.Datei, auto.Gx, auto.Gy, auto.X, auto.Y, auto.Z,
                auto.QX, auto.QY, auto.QZ, auto.QW, auto.Tempo, auto.Licht, auto.BlinkL, auto.BlinkR, auto.Bremse, auto.Farbe)));
        }
        // Sorted by distance to the nearest center, and the closest 16 are kept.
        nahe.Sort((a, b) => a.Abstand.CompareTo(b.Abstand));
        for (var i = 0; i < nahe.Count && i < 16; i++)
        {
            ergebnis.Add(nahe[i].Auto);
        }
        return ergebnis;
    }

    /// <summary>
    /// Blendet die eigenen KI-Autos aus, die einem der Spielerorte naeher als radiusM sind;
    /// FremdverkehrAn zeigt sie wieder.
    /// </summary>
    public void FremdverkehrAus(IReadOnlyList<(double, double)> spielerorte, double radiusM = 250)
    {
        // Hides cars by clearing their visibility byte. The default radius is 250 m.
        var adr = GetAddrMem(_hook.Globals);
        if (adr == null || RiegelSteht())
        {
            return;
        }
        foreach (var auto in UnschedLesen())
        {
            foreach (var (mx, mz) in spielerorte)
            {
                var dx = auto.Gx * 300.0 + auto.X - mx;
                var dz = auto.Gy * 300.0 + auto.Z - mz;
                // `_gedaempft.Add` returns false for addresses already handled, so each car is
                // written only once even when several player locations are near it.
                if (dx * dx + dz * dz <= radiusM * radiusM && _gedaempft.Add(auto.Adresse))
                {
                    WriteByte(adr.Value.dst, auto.Adresse + VehSichtbar, 0);
                }
            }
        }
    }
}
