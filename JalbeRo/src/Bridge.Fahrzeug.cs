/*
 * Reads and writes per-vehicle OMSI variables for the bridge: horn strength, door and door-target
 * slots, matrix fields and texts, driving-style counters, mileage, tank and dirt. It also holds
 * the positioning helpers that turn a remote bus state into local coordinates, and it connects the
 * tile-size estimator to the settings store. Most lookups go through Platz, which resolves a
 * variable name to its slot in the vehicle's VarStrings index dictionary and returns -1 when the
 * name is absent. Several members cache resolved slots or known failures (_hornReadVars, _matIdx,
 * _keinText), and BusWechsel clears these caches so they are rebuilt for the next bus.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    /// <summary>
    /// Staerkster Hupenwert des eigenen Busses; die gelesenen Variablen stehen danach in HornDump
    /// </summary>
    float ReadHorn(OmsiRoadVehicleInst me)
    {
        // Horn candidate slots are resolved only once per bus and then kept in _hornReadVars. The
        // list is rebuilt only after it has been set back to null.
        if (_hornReadVars == null)
        {
            _hornReadVars = new List<(int idx, string name)>();
            var names = ((OmsiComplMapObj?)me.RoadVehicle)?.VarStrings?.IndexDictionary;
            if (names != null)
            {
                foreach (var kv in names)
                {
                    // Names are lowercased before both filters, so IsHornName and the HornHints
                    // substrings match regardless of case; a null key becomes an empty string.
                    var klein = (kv.Key ?? "").ToLowerInvariant();
                    if (!IsHornName(klein)) continue;
                    foreach (var hint in HornHints)
                    {
                        // The break keeps a variable from being added twice when several hints
                        // match it.
                        if (!klein.Contains(hint)) continue;
                        _hornReadVars.Add((kv.Value, kv.Key));
                        break;
                    }
                }
            }
        }

        float staerkste = 0f;
        var sb = new StringBuilder();
        var vars = me.PublicVars;
        foreach (var (idx, name) in _hornReadVars)
        {
            float wert = 0f;
            // A slot that cannot be read counts as 0, so one bad index does not stop the scan over
            // the remaining variables.
            try { wert = vars[idx]; } catch { }
            if (wert > staerkste) staerkste = wert;
            sb.Append(name).Append('=').Append(wert.ToString("0.#")).Append(' ');
        }
        // HornVars are also read by name. Only non-zero values reach the dump, and they are marked
        // with an asterisk to set them apart from the slot readings.
        foreach (var name in HornVars)
        {
            try
            {
                var wert = me.GetVariable(name);
                if (wert > staerkste) staerkste = wert;
                if (wert != 0f) sb.Append('*').Append(name).Append('=').Append(wert.ToString("0.#")).Append(' ');
            }
            catch { }
        }
        // With no slot resolved and no non-zero named value, the dump says so explicitly.
        // Otherwise the collected name=value pairs are kept without the trailing space.
        HornDump = sb.Length == 0 ? (_hornReadVars.Count == 0 ? "keine Hupe-Variable" : "–") : sb.ToString().TrimEnd();
        // Returns the strongest value from both sources; if every value is 0 or negative, the
        // result stays 0f.
        return staerkste;
    }

    /// <summary>
    /// Overload for callers that do not need the text describing which naming scheme won.
    /// </summary>
    internal static int[] TuerPlaetze(OmsiRoadVehicleInst v) => TuerPlaetze(v, out _);

    internal static int[] TuerPlaetze(OmsiRoadVehicleInst v, out string quelle)
    {
        var names = ((OmsiComplMapObj?)v.RoadVehicle)?.VarStrings?.IndexDictionary;
        var snake = new int[DoorVars.Length];
        var camel = new int[DoorVars.Length];
        int zSnake = 0, zCamel = 0;
        // Each door index is looked up under both naming schemes, DoorVars[i] and "door"+i, and
        // hits are counted separately for each scheme.
        for (int i = 0; i < DoorVars.Length; i++)
        {
            snake[i] = Platz(names, DoorVars[i]);
            camel[i] = Platz(names, "door" + i);
            if (snake[i] >= 0) zSnake++;
            if (camel[i] >= 0) zCamel++;
        }

        // The scheme with more hits wins, and a tie goes to DoorVars. Example: 2 hits for DoorVars
        // against 4 for doorN picks the doorN slots, and quelle reads "doorN 2:4". Entries of the
        // chosen array stay -1 where that scheme has no variable.
        bool nimmSnake = zSnake >= zCamel;
        var gefunden = nimmSnake ? snake : camel;
        quelle = (nimmSnake ? "door_N" : "doorN") + " " + zSnake + ":" + zCamel;
        return gefunden;
    }

    internal static bool AiTauglich(OmsiRoadVehicleInst v)
    {
        try
        {
            var names = ((OmsiComplMapObj?)v.RoadVehicle)?.VarStrings?.IndexDictionary;
            // Without a readable index dictionary the vehicle counts as usable, and any exception
            // below also answers true. Only a readable dictionary that lacks both ai_light and
            // ai_blinker_l gives false.
            if (names == null) return true;
            return Platz(names, "ai_light") >= 0 || Platz(names, "ai_blinker_l") >= 0;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Plaetze der Tuerziele; je zwei Tueren teilen sich ein Paar (doorTarget01, doorTarget23, ...)
    /// </summary>
    internal static int[] TuerZielPlaetze(OmsiRoadVehicleInst v)
    {
        var names = ((OmsiComplMapObj?)v.RoadVehicle)?.VarStrings?.IndexDictionary;
        var ziele = new int[DoorVars.Length];
        for (int i = 0; i < ziele.Length; i++)
        {
            // Doors are grouped in pairs: doors 0 and 1 share "01", and doors 2 and 3 share "23".
            // Door 3 therefore first tries "doorTarget23".
            int paar = i / 2;
            var paarName = (paar * 2).ToString() + (paar * 2 + 1);
            var platz = Platz(names, "doorTarget" + paarName);
            // Fallbacks, in order: the per-door name such as "doorTarget_3", then the pair name
            // with an underscore such as "doorTarget_23". The slot stays -1 when all three names
            // are missing.
            if (platz < 0) platz = Platz(names, "doorTarget_" + i);
            if (platz < 0) platz = Platz(names, "doorTarget_" + paarName);
            ziele[i] = platz;
        }
        return ziele;
    }

    static int[] AvatarMatrixPlaetze(OmsiRoadVehicleInst v)
    {
        var names = ((OmsiComplMapObj?)v.RoadVehicle)?.VarStrings?.IndexDictionary;
        var idx = new int[8];
        // Resolves the eight AvatarMatrixNamen in order; each array position belongs to one name
        // and holds -1 where the avatar's vehicle lacks that variable.
        for (int i = 0; i < idx.Length; i++) idx[i] = Platz(names, AvatarMatrixNamen[i]);
        return idx;
    }

    static void MatSetz(Avatar a, OmsiRoadVehicleInst v, AV feld, float wert)
    {
        var idx = a.MatIdx;
        // A missing index table or an unresolved field (-1) turns the write into a no-op. A
        // failing write is ignored, so one bad slot does not disturb the rest of the avatar
        // update.
        var i = idx != null ? idx[(int)feld] : -1;
        if (i < 0) return;
        try { v.PublicVars[i] = wert; } catch { }
    }

    /// <summary>
    /// Plaetze der Matrixfelder des eigenen Busses aufloesen
    /// </summary>
    void MatrixPlaetzeAufloesen(OmsiRoadVehicleInst me)
    {
        var names = ((OmsiComplMapObj?)me.RoadVehicle)?.VarStrings?.IndexDictionary;
        // The index table is sized by MP.Anzahl, the number of matrix fields, and is rebuilt
        // completely on each call.
        _matIdx = new int[(int)MP.Anzahl];
        var quelle = new StringBuilder();
        for (int f = 0; f < _matIdx.Length; f++)
        {
            _matIdx[f] = -1;
            // Each field has a list of alternative names tried in order. The first name present
            // wins and is recorded in MatrixQuelle, so the log shows which spelling this bus uses.
            // Fields with no match stay -1.
            foreach (var name in MatrixNamen[f])
            {
                var platz = Platz(names, name);
                if (platz < 0) continue;
                _matIdx[f] = platz;
                quelle.Append(name).Append(' ');
                break;
            }
        }
        MatrixQuelle = quelle.ToString().TrimEnd();
    }

    internal static int Platz(IDictionary<string, int>? d, string name)
    {
        // A null dictionary (vehicle not readable) simply yields -1.
        if (d == null) return -1;
        if (d.TryGetValue(name, out int i)) return i;
        // After an exact miss, the lowercased name is tried as a cheap second direct lookup.
        if (d.TryGetValue(name.ToLowerInvariant(), out i)) return i;
        // Only when both direct lookups miss does a linear case-insensitive scan run over every
        // key.
        foreach (var kv in d)
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return -1;
    }

    /// <summary>
    /// Ziel-/Zeilentext aus OMSI.
    /// </summary>
    string EinText(OmsiRoadVehicleInst me, string name)
    {
        // Names whose string read failed once are remembered in _keinText and answered with ""
        // from then on, so the failing call is not repeated every tick. BusWechsel empties the
        // set.
        if (_keinText.Contains(name)) return "";
        string raw;
        try { raw = me.GetStringVariable(name) ?? ""; }
        catch { _keinText.Add(name); return ""; }
        // The raw text goes through CleanMatrix, then each '#' becomes a space and the result is
        // trimmed.
        return CleanMatrix(raw).Replace('#', ' ').Trim();
    }

    void ProbeMatrixOnce(OmsiRoadVehicleInst me)
    {
        // Throttled to one probe every 30 seconds through _nextMatrixProbe. The result replaces
        // MatrixProbe, which the status line logs only when it has changed.
        if (DateTime.UtcNow < _nextMatrixProbe) return;
        _nextMatrixProbe = DateTime.UtcNow.AddSeconds(30);

        var sb = new StringBuilder();
        foreach (var n in ProbeFloats)
        {
            string val;
            // Unreadable variables show as "n/v" and a null string as "<null>", so the probe line
            // always lists every name.
            try { val = me.GetVariable(n).ToString("0.##"); }
            catch { val = "n/v"; }
            sb.Append(n).Append('=').Append(val).Append("  ");
        }
        foreach (var n in ProbeStrings)
        {
            string val;
            try { val = me.GetStringVariable(n) ?? "<null>"; }
            catch { val = "n/v"; }
            sb.Append(n).Append("='").Append(val).Append("'  ");
        }
        MatrixProbe = sb.ToString().TrimEnd();
    }

    (float x, float z) Ortung(BusState s, int agx, int agy)
    {
        // Absolute coordinates are used only when the last local state lies on the anchor tile
        // (agx, agy) and the tile estimator has decided that absolute coordinates are world-fixed
        // on this map.
        var gleicheKachel = _lastLocal is BusState l && l.Gx == agx && l.Gy == agy;
        AbsOrtung = _kachel.AbsWeltfest == true && AbsTauglich(s.AbsX, s.AbsZ, _cAbsX, _cAbsZ, gleicheKachel);
        // With absolute positioning, the remote bus is placed at the local position plus the
        // difference of the two absolute positions.
        if (AbsOrtung && _lastLocal is BusState ag)
            return AbsOrt(ag.X, ag.Z, s.AbsX, s.AbsZ, _cAbsX, _cAbsZ);
        // Otherwise the position is the tile offset times the measured tile size plus the in-tile
        // position. Example: one tile east of the anchor, tile size 300 m and X 20 give x = 320.
        return ((s.Gx - agx) * _kachelX + s.X, (s.Gy - agy) * _kachelZ + s.Z);
    }

    /// <summary>
    /// Set on every Ortung call, so it tells the status line how the last remote bus was placed.
    /// </summary>
    public bool AbsOrtung { get; private set; }

    public bool? AbsWeltfest => _kachel.AbsWeltfest;

    public bool KachelGespiegeltX => _kachel.GespiegeltX;
    public bool KachelGespiegeltZ => _kachel.GespiegeltZ;
    public bool KachelVonFremdX => _kachel.VomMitspielerX;
    public bool KachelVonFremdZ => _kachel.VomMitspielerZ;

    public bool? HatWeltkoordinaten => _kachel.HatWeltkoordinaten;

    public bool AvatarOrtung { get; private set; }

    /// <summary>
    /// Both absolute pairs must differ from (0,0) in at least one axis, because an all-zero pair is
    /// treated as unusable, and both buses must share the anchor tile.
    /// </summary>
    internal static bool AbsTauglich(float fremdAbsX, float fremdAbsZ, float eigenAbsX, float eigenAbsZ,
        bool gleicheKachel)
        => gleicheKachel && (fremdAbsX != 0f || fremdAbsZ != 0f) && (eigenAbsX != 0f || eigenAbsZ != 0f);

    /// <summary>
    /// Example: local position (10, 5), remote absolute (1050, 200) and own absolute (1000, 180)
    /// give (60, 25).
    /// </summary>
    internal static (float x, float z) AbsOrt(
        float mirX, float mirZ, float fremdAbsX, float fremdAbsZ, float eigenAbsX, float eigenAbsZ)
        => (mirX + (fremdAbsX - eigenAbsX), mirZ + (fremdAbsZ - eigenAbsZ));

    /// <summary>
    /// Converts a remote absolute position into the avatar's tile frame. avAbs − av is the tile
    /// origin in absolute terms, and it is subtracted from the remote absolute value. Example:
    /// avAbs 1200, av 200 and remote 1250 give 250.
    /// </summary>
    internal static (float x, float z) AbsOrtInAvatarKachel(
        float avAbsX, float avAbsZ, float avX, float avZ, float fremdAbsX, float fremdAbsZ)
        => (fremdAbsX - (avAbsX - avX), fremdAbsZ - (avAbsZ - avZ));

    /// <summary>
    /// Rejects all-zero remote or avatar absolute pairs, and avatar tile origins whose magnitude
    /// reaches 1e7 on either axis.
    /// </summary>
    internal static bool AvatarAbsTauglich(
        float avAbsX, float avAbsZ, float avX, float avZ, float fremdAbsX, float fremdAbsZ)
        => (fremdAbsX != 0f || fremdAbsZ != 0f)
            && (avAbsX != 0f || avAbsZ != 0f)
            && Math.Abs(avAbsX - avX) < 1e7f
            && Math.Abs(avAbsZ - avZ) < 1e7f;

    /// <summary>
    /// Shortcuts to the estimator's current tile size, used in Ortung's tile-offset formula.
    /// </summary>
    float _kachelX => _kachel.X;
    float _kachelZ => _kachel.Z;

    /// <summary>
    /// Lernt die Kachelmasse aus den Schritten eines Mitspielers, solange die eigene Messung nicht beide Achsen hat
    /// </summary>
    void KachelVomMitspieler(BusState s)
    {
        // A remote state without absolute coordinates cannot help. Once both own axes have
        // measurements, remote samples are no longer used at all.
        if (s.AbsX == 0f && s.AbsZ == 0f) return;
        if (_kachel.MessungenX > 0 && _kachel.MessungenZ > 0) return;

        // The helper estimator gets the same world-coordinate lookup as the own one before it is
        // fed.
        _kachelFremd.Weltkoordinaten = _kachel.Weltkoordinaten;

        // When Melden returns false, the method stops without touching the own estimate.
        if (!_kachelFremd.Melden(_cMapName, s.Gx, s.Gy, s.X, s.Z, s.AbsX, s.AbsZ, Math.Abs(s.Speed)))
            return;

        // An axis without remote measurements is passed as -1. If neither axis has any, nothing is
        // taken over.
        var x = _kachelFremd.MessungenX > 0 ? _kachelFremd.X : -1f;
        var z = _kachelFremd.MessungenZ > 0 ? _kachelFremd.Z : -1f;
        if (x < 0 && z < 0) return;

        _kachel.VonMitspieler(x, z);
        // KachelQuelleFremd records who supplied the size and how many samples per axis stood
        // behind it, for example "<name> 300.0x300.0m (3/2)".
        KachelQuelleFremd = s.Name + " " + _kachelFremd.X.ToString("0.0") + "x" + _kachelFremd.Z.ToString("0.0")
            + "m (" + _kachelFremd.MessungenX + "/" + _kachelFremd.MessungenZ + ")";
    }

    /// <summary>
    /// An das Gedaechtnis der Kachelmasse haengen
    /// </summary>
    void KachelGedaechtnisAnhaengen()
    {
        // Reader for remembered tile sizes. The per-map setting holds "x|z"; anything without
        // exactly two parts, or with both values at or below 0, counts as nothing remembered.
        _kachel.Gemerkt = karte =>
        {
            if (string.IsNullOrWhiteSpace(karte)) return null;
            var teile = Settings.Get(KachelSchluessel(karte), "").Split('|');
            if (teile.Length != 2) return null;
            var x = ZahlAusGedaechtnis(teile[0]);
            var z = ZahlAusGedaechtnis(teile[1]);
            if (x <= 0 && z <= 0) return null;
            return (x, z);
        };
        // Writer: skips blank map names and calls where both axes are null. It saves only when the
        // stored text differs, so repeating the same estimate does not rewrite the settings.
        _kachel.Merken = (karte, x, z) =>
        {
            if (string.IsNullOrWhiteSpace(karte) || (x == null && z == null)) return;
            var wertAlt = ZahlFuersGedaechtnis(x) + "|" + ZahlFuersGedaechtnis(z);
            var schl = KachelSchluessel(karte);
            if (Settings.Get(schl, "") == wertAlt) return;
            Settings.Save(new Dictionary<string, string>{ [schl] = wertAlt });
        };

        // alte "springt"-Marken einmalig wegraeumen; die Karten werden danach neu beurteilt
        if (Settings.Get("kachel_lage_geprueft", "") != "2")
        {
            // The marker "kachel_lage_geprueft" = "2" is written right afterwards, so this cleanup
            // runs only while the marker is not yet 2. BusDiag is set only when Vergessen reports
            // that something was removed.
            var weg = Settings.Vergessen("_lage");
            Settings.Save(new Dictionary<string, string> { ["kachel_lage_geprueft"] = "2" });
            if (weg) BusDiag = "Kachel: alte \"springt\"-Marken weggeraeumt - Karten werden neu beurteilt";
        }

        // The world-coordinate lookup reads the map's global.cfg from the OMSI folder; a null
        // result leaves the question open.
        _kachel.Weltkoordinaten = karte =>
        {
            var dir = PluginInstaller.FindOmsiDir();
            var wert = KachelMass.WeltkoordinatenAusDatei(dir, karte);
            // The explanatory note is written only once per map: _weltNoteKarte remembers the last
            // map reported, so repeated lookups for the same map stay quiet.
            if (wert == null && !string.IsNullOrWhiteSpace(karte) && _weltNoteKarte != karte)
            {
                _weltNoteKarte = karte;
                var pfad = string.IsNullOrEmpty(dir) ? "(OMSI-Ordner nicht gefunden)"
                    : Path.Combine(dir, "maps", karte, "global.cfg");
                Mitschreiben?.Invoke(
                    "Kachelmass: die global.cfg dieser Karte ist nicht zu lesen (" + pfad + "). "
                    + "Ob es Weltkoordinaten gibt, bleibt offen - die Kachelgroesse wird deshalb gemessen "
                    + "statt festgesetzt. Heisst der Ordner anders als die Karte, ist das der Grund.");
            }
            return wert;
        };
        // A map counts as unstable only when its "_lage" setting holds "springt". MerkenWackelig
        // writes that value and skips the save when it is already there.
        _kachel.GemerktWackelig = karte
            => !string.IsNullOrWhiteSpace(karte) && Settings.Get(KachelSchluessel(karte) + "_lage", "") == "springt";
        _kachel.MerkenWackelig = karte =>
        {
            if (string.IsNullOrWhiteSpace(karte)) return;
            var schluessel = KachelSchluessel(karte) + "_lage";
            if (Settings.Get(schluessel, "") == "springt") return;
            Settings.Save(new Dictionary<string, string> { [schluessel] = "springt" });
        };
    }

    /// <summary>
    /// ein Settings-Schluessel je Karte
    /// </summary>
    static string KachelSchluessel(string karte)
    {
        // Every character that is not a letter or digit becomes '_', and letters are lowercased.
        // Example: "Grundorf 2" gives "kachel2_grundorf_2".
        var sb = new StringBuilder("kachel2_");
        foreach (var c in karte)
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        return sb.ToString();
    }

    public float KachelX => _kachel.X;
    public float KachelZ => _kachel.Z;
    public int KachelMessungen => _kachel.Messungen;
    public int KachelMessungenX => _kachel.MessungenX;
    public int KachelMessungenZ => _kachel.MessungenZ;
    public string? KachelVerworfen => _kachel.Verworfen;

    public void ResetBreakdown() => _breakdownDone = false;

    /// <summary>
    /// Kilometerstand des Dienstwagens aus der Firma in die Zaehlervariablen des eigenen Busses schreiben;
    /// danach Tank und Schmutz.
    /// </summary>
    void KilometerSetzen(OmsiRoadVehicleInst me)
    {
        try
        {
            var s = Dienstwagen.Lesen();
            if (s == null) return;
            // The current bus path (_cBusPath) takes precedence over the construction-time path.
            // The stored car is applied only if Dienstwagen.Passt accepts it for that path.
            var weg = string.IsNullOrEmpty(_cBusPath) ? _busPath : _cBusPath;
            if (!Dienstwagen.Passt(s, weg))
            {
                Mitschreiben?.Invoke(
                    $"Kilometerstand: Wagen {s.Wagen} ist {s.Busordner}, gefahren wird {weg} - nicht gesetzt");
                return;
            }

            // Stored metres are split into whole kilometres and the rest, e.g. 123456 m gives 123
            // km and 456 m.
            var km = s.Meter / 1000;
            var m = s.Meter % 1000;
            var gesetzt = 0;

            // Both spellings of the counter variables are written. A name the bus lacks throws and
            // is skipped, and gesetzt counts only the successful writes for the log line.
            foreach (var (name, wert) in new[]
            {
                ("kmcounter_km", (float)km), ("kmcounter_m", (float)m),
                ("km_counter_km", (float)km), ("km_counter_m", (float)m),
            })
            {
                try { me.SetVariable(name, wert); gesetzt++; } catch { }
            }

            Mitschreiben?.Invoke(
                $"Kilometerstand: Wagen {s.Wagen} ({s.Busordner}) {km} km aus Company gesetzt ({gesetzt} Variablen)");

            // Tank and dirt are set only after the mileage. Any exception in this chain is logged
            // with its type and message instead of propagating.
            TankUndSchmutzSetzen(me, s);
        }
        catch (Exception ex)
        {
            Mitschreiben?.Invoke("Kilometerstand: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    /// <summary>
    /// Tankinhalt und Schmutz auf den Stand der Firma holen. Die Tankgroesse ergibt sich aus Inhalt
    /// (engine_tank_content) und Fuellstand (tank_percent); ohne brauchbare Werte gelten 250 l.
    /// </summary>
    void TankUndSchmutzSetzen(OmsiRoadVehicleInst me, Dienstwagen.Satz s)
    {
        // A negative Tank (and likewise a negative Sauber below) means that value is left
        // untouched.
        if (s.Tank >= 0)
        {
            float menge = -1f, stand = -1f;
            try { menge = me.GetVariable("engine_tank_content"); } catch { }
            try { stand = me.GetVariable("tank_percent"); } catch { }
            // tank_percent may arrive as a fraction or as a percentage. Values above 1.5 are
            // treated as percent, so 40 becomes 0.4.
            if (stand > 1.5f) stand /= 100f;

            // Capacity is content divided by the fill fraction, e.g. 120 l at 0.4 gives 300 l.
            // Without usable readings, or with a result that is not finite or lies outside
            // 50..1000 l, 250 l is assumed.
            var fassung = (menge > 0f && stand > 0.01f) ? menge / stand : 250f;
            if (!float.IsFinite(fassung) || fassung < 50f || fassung > 1000f) fassung = 250f;

            // Target litres = capacity × stored percent / 100, e.g. 300 l at 75 % gives 225 l.
            var soll = fassung * s.Tank / 100f;
            try
            {
                me.SetVariable("engine_tank_content", soll);
                Mitschreiben?.Invoke($"Tank: Wagen {s.Wagen} {s.Tank} % = {soll:F0} l von {fassung:F0} l (vorher {menge:F0} l)");
            }
            catch (Exception ex) { Mitschreiben?.Invoke("Tank: engine_tank_content nicht gesetzt - " + ex.GetType().Name); }
        }

        if (s.Sauber >= 0)
        {
            // vorher stays NaN when the old value cannot be read, so the log shows NaN rather than
            // an invented figure.
            var vorher = float.NaN;
            try { vorher = me.Dirt; } catch { }
            // Stored cleanliness in percent is inverted into a dirt fraction: 80 % clean gives
            // Dirt 0.20.
            var dreck = (100 - s.Sauber) / 100f;
            try
            {
                me.Dirt = dreck;
                Mitschreiben?.Invoke($"Schmutz: Wagen {s.Wagen} {s.Sauber} % sauber = Dirt {dreck:F2} (vorher {vorher:F2})");
            }
            catch (Exception ex) { Mitschreiben?.Invoke("Schmutz: Dirt nicht gesetzt - " + ex.GetType().Name); }
        }
    }

    /// <summary>
    /// Clears every per-vehicle cache, flag and text source so that slot lookups, ticket watch,
    /// trailer tracking, repaint and the fs map are rebuilt against the new bus. _fsMap is cleared
    /// while holding _fsGate.
    /// </summary>
    void BusWechsel()
    {
        _kmGesetzt = false;
        _lenkKamera.Zuruecksetzen();
        _lightIdx = null;
        _doorIdx = null;
        _matIdx = null;
        _keinText.Clear();
        _ticketWacheGesucht = false;
        _ticketWache.Clear();
        _ticketZuvor.Clear();
        _ticketErstLesung = true;
        _quelleLinie = "";
        _quelleTerm1 = "";
        _cPlanLinie = "";
        _cPlanZiel = "";
        _hasRollband = _rollbandGesehen = _matrixGesehen = false;
        _drvTrailerIdx = -1;
        _drvTrailerInst = null;
        _drvTrailerInstIdx = -1;
        _drvTrailerFails = 0;
        _cRepaintFile = "";
        _cRepaintDir = "";
        _fsCalibStarted = false;
        _fsMapBuilt = false; _fsCap = -1;
        lock (_fsGate) _fsMap.Clear();
    }

    /// <returns>true, solange ein Bus-Erzeugen noch aussteht</returns>
    internal bool RiegelSteht()
    {
        // The latch holds while a spawn is in flight and is either still running or younger than
        // SpawnWarteSek seconds.
        if (!_spawnInFlight) return false;
        if (SpawnLaeuftNoch()) return true;

        if ((DateTime.UtcNow - _spawnSeit).TotalMilliseconds < SpawnWarteSek * 1000) return true;

        // After the timeout the latch is released by force: the spawn gate opens and the state
        // text changes, so remote buses can be created again.
        _spawnInFlight = false;
        SpawnTorFreigeben();
        SpawnState = "Bus erzeugen hing – weiter geht es";
        // The problem text and RiegelDiag are set only the first time, guarded by _riegelGemeldet,
        // so a spawn that keeps hanging does not flood the status. The status line clears
        // RiegelDiag after writing it.
        if (!_riegelGemeldet)
        {
            _riegelGemeldet = true;
            LastProblem = "Das Erzeugen eines Mitspieler-Busses kam nicht zurueck (OMSI-Plugin). Es wurde abgebrochen; die Mitspieler erscheinen wieder.";
            RiegelDiag = $"Riegel[nach {(int)SpawnWarteSek}s geloest]";
        }
        return false;
    }

    public string LocalRepaint => _cRepaintFile;

    /// <summary>
    /// Kopie der Repaint-Varianten des eigenen Modells
    /// </summary>
    public List<RepaintOption> RepaintOptions()
    {
        lock (_optGate)
        {
            // Returns a copy taken under _optGate, so callers never iterate the shared list
            // itself.
            return new List<RepaintOption>(_repaintOpts);
        }
    }

    /// <summary>
    /// The paint scheme is held as a float and rounded to the nearest whole index.
    /// </summary>
    public int CurrentRepaintFs => (int)Math.Round(_cFarbSchema);

    public void RequestRepaint(int fs)
    {
        // Negative indices are ignored; the request is only stored in _pendingFs for later
        // processing.
        if (fs >= 0) _pendingFs = fs;
    }

    public string KarteKern => KartenKern(_cMapName);

    /// <summary>
    /// Diagnostic text showing which named slots delivered line and destination, the timetable
    /// fallback, and whether the matrix itself shows text; "–" marks an empty source.
    /// </summary>
    public string Textquellen =>
        $"Textfach[Linie={(_quelleLinie.Length > 0 ? _quelleLinie : "–")} Ziel={(_quelleTerm1.Length > 0 ? _quelleTerm1 : "–")} Plan={(_cPlanLinie.Length > 0 || _cPlanZiel.Length > 0 ? _cPlanLinie + "/" + _cPlanZiel : "–")} geschildert={(_cMatLinie.Trim().Length > 0 || _cMatTerm1.Trim().Length > 0 ? "ja" : "nein")}]";

    /// <summary>
    /// Matrix text wins when it has non-space content; otherwise the timetable line or destination
    /// is used.
    /// </summary>
    string LinieGueltig => _cMatLinie.Trim().Length > 0 ? _cMatLinie : _cPlanLinie;
    string ZielGueltig => _cMatTerm1.Trim().Length > 0 ? _cMatTerm1 : _cPlanZiel;

    /// <summary>
    /// Reports "Rollband" once a roller blind was detected, otherwise "Matrix" after matrix text
    /// has been seen, and "noch offen" before either.
    /// </summary>
    public string Zielanzeige => !_hasRollband ? _matrixGesehen ? "Matrix" : "noch offen" : "Rollband";

    void FahrstilLesen(OmsiRoadVehicleInst me)
    {
        try
        {
            var z = me.Bew_Ruppig_Counter;
            // The OMSI counter is measured from a baseline. On a first read (baseline -1), or when
            // the counter goes backwards, the baseline resets to the current value, so the count
            // starts at 0 instead of going negative. Each value has its own try block, so one
            // unreadable value does not stop the others.
            if (_ruppigStand < 0 || z < _ruppigStand) _ruppigStand = z;
            _ruppigJetzt = z;
            _cRuppig = z - _ruppigStand;
        }
        catch { }

        try
        {
            var k = me.Bew_Crash;
            // Crashes are counted only on the rising edge of Bew_Crash, so a flag that stays true
            // for many ticks counts once.
            if (k && !_krachStand) _cKrach++;
            _krachStand = k;
        }
        catch { }

        try
        {
            // The lateral factor is tracked as an absolute value, together with its peak since the
            // last FahrstilNeu.
            var s = Math.Abs(me.Bew_A_Sld_Faktor);
            _cSeiteJetzt = s;
            if (s > _cSeitePeak) _cSeitePeak = s;
        }
        catch { }

        FahrstilDiag = $"Fahrstil[ruppig={_cRuppig} (Stand {_ruppigJetzt}) krach={_cKrach} seite={_cSeiteJetzt:F2} hoechst={_cSeitePeak:F2}]";
    }

    /// <summary>
    /// Fahrstil seit dem letzten Neubeginn.
    /// </summary>
    public int Ruppig => Math.Max(0, _cRuppig);
    /// <summary>
    /// Krach and SeitePeak are plain readouts of the counters kept by FahrstilLesen and reset by
    /// FahrstilNeu.
    /// </summary>
    public int Krach => _cKrach;
    public float SeitePeak => _cSeitePeak;

    /// <summary>
    /// Fahrstil neu beginnen
    /// </summary>
    void FahrstilNeu()
    {
        TempoNeu();
        // den Zaehler nicht auf null setzen, sondern den letzten Stand als Ausgangspunkt nehmen
        _ruppigStand = _ruppigJetzt;
        _cRuppig = 0;
        _cKrach = 0;
        _cSeitePeak = 0;
    }

    /// <summary>
    /// Returns the first non-empty text among the given names, in order, or "" when none delivers.
    /// </summary>
    string ErsterText(OmsiRoadVehicleInst me, params string[] namen)
    {
        foreach (var n in namen)
        {
            var t = EinText(me, n);
            if (t.Length > 0) return t;
        }
        return "";
    }

    /// <param name="quelle">gemerkter Name des Platzes, der zuletzt Text geliefert hat</param>
    string Anzeigefeld(OmsiRoadVehicleInst me, ref string quelle, ref DateTime seit, string alt,
        params string[] namen)
    {
        // Once a slot has delivered text, only that slot is read. The whole name list is searched
        // only while no source is remembered.
        string t = quelle.Length > 0 ? EinText(me, quelle) : "";
        if (t.Length == 0 && quelle.Length == 0)
        {
            foreach (var n in namen)
            {
                var x = EinText(me, n);
                if (x.Length == 0) continue;
                quelle = n; t = x;
                break;
            }
        }

        if (t.Length > 0)
        {
            // Any text refreshes seit, the time of the last good read.
            seit = DateTime.UtcNow;
            return t;
        }
        // When the source goes silent, the previous text alt is kept for up to ZielHaltZeit to
        // bridge short gaps. After that the remembered source is dropped, so the next call
        // searches all names again.
        if (alt.Length > 0 && DateTime.UtcNow - seit <= ZielHaltZeit) return alt;
        quelle = "";
        return "";
    }
}
