/*
 * Keeps each remote avatar's trailer attached to its bus every tick. Without host trailer data
 * (flag bit 0 clear) the trailer is placed behind the bus at the coupling distance. With host data
 * it copies the host rotation, and the position too when forced. A background task finds which
 * OMSI vehicle slot holds the trailer, writing into the same Avatar fields that the tick reads.
 * The rest reads colour-scheme tables from a bus's model.cfg and .cti files, sets the game clock,
 * picks the next tour entry, and reads a trip's stop IDs, with a raw-memory fallback.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    /// <summary>
    /// Called per avatar with its bus instance and the latest host state; returns early on every
    /// failure, so a bad tick leaves the trailer where it was.
    /// </summary>
    void TriggerTrailer(Avatar a, OmsiRoadVehicleInst mainV, BusState s)
    {
        // An avatar whose bus has no trailer model is never handled here.
        if (a.TrailerLeaf.Length == 0) return;

        // Ohne Anhängerdaten vom Host: Anhänger um den Kupplungsabstand hinter den Bus setzen.
        if ((s.Flags & 1) == 0)
        {
            // While the slot is unknown this only starts or waits for the background scan and does
            // nothing else this tick.
            if (a.TrailerIndex < 0) { FindAvatarTrailer(a, mainV); return; }
            // The instance is cached and fetched again only when it is null, empty, or belongs to
            // a different index than the one it was fetched for.
            try { if (a.TrailerInst == null || a.TrailerInst.IsNull || a.TrailerInstIdx != a.TrailerIndex) { a.TrailerInst = _hook.GetRoadVehicleInst(a.TrailerIndex); a.TrailerInstIdx = a.TrailerIndex; } } catch { }
            try
            {
                var tv = a.TrailerInst;
                if (tv != null && !tv.IsNull)
                {
                    tv.Visible_Logical              = true;
                    tv.Visible_Logical_RenderThread = true;
                    // kD is the distance behind the bus where the trailer is placed, taken from
                    // the bus and trailer files.
                    float kD = KupplungsAbstand(a.BusPath, a.TrailerLeaf);
                    var chPnt = mainV.MyKachelPnt;
                    var chPos = mainV.Position;
                    var chRot = mainV.Rotation;
                    // Gierwinkel des Busses aus seiner Rotation
                    double kHeading = Math.Atan2(2d * (chRot.w * chRot.y + chRot.x * chRot.z), 1d - 2d * (chRot.y * chRot.y + chRot.z * chRot.z));
                    // Globale Position der Kupplung hinter dem Bus
                    double zGx = chPnt.x * _kachelX + chPos.x - Math.Sin(kHeading) * kD;
                    // Yaw is taken from the quaternion, and the offset is subtracted along (sin,
                    // cos) of it. With heading 0 and kD 5 the point lies 5 back along -z with x
                    // unchanged. Global coordinates are tile index times tile size plus local
                    // position.
                    double zGz = chPnt.y * _kachelZ + chPos.z - Math.Cos(kHeading) * kD;
                    // Aktuelle Kachel des Anhängers
                    var toPnt = tv.MyKachelPnt;
                    // Zeroing ground speed keeps OMSI from moving the trailer on its own between
                    // these position writes.
                    try { tv.Groundspeed = 0; } catch { }
                    // In die Kachel des Anhängers umrechnen
                    float zx = (float)(zGx - toPnt.x * _kachelX);
                    // Worked example with a tile size of 300: global x 610 and trailer tile x 2
                    // give local x 10. The trailer keeps its tile and only its local position
                    // changes.
                    float zz = (float)(zGz - toPnt.y * _kachelZ);
                    // Position setzen
                    tv.Position = new    D3DVector { x = zx, y = chPos.y, z = zz };
                    // Height and rotation are copied from the bus, so the trailer stands straight
                    // behind it.
                    tv.Rotation = chRot;
                }
            }
            catch { }
            // Gelenkwinkel langsam auf gerade zurückführen
            if (a.TrailerIndex >= 0 && DateTime.UtcNow >= a.NextGelenkGerade)
            {
                // Throttled to one step per 100 ms, and each step keeps 80 %. An angle of 0.1
                // falls below 0.001 after 21 steps (about 2.1 s) and is then snapped to exactly 0.
                a.NextGelenkGerade = DateTime.UtcNow.AddMilliseconds(100);
                a.GelenkAlpha *= 0.8f;
                a.GelenkBeta *= 0.8f;
                if (Math.Abs(a.GelenkAlpha) < 0.001f) a.GelenkAlpha = 0;
                if (Math.Abs(a.GelenkBeta) < 0.001f) a.GelenkBeta = 0;
                try
                {
                    var mv = a.Inst;
                    if (mv != null && !mv.IsNull)
                    {
                        // The current and _last variables get the same value, so both carry the
                        // eased angle.
                        mv.SetVariable("articulation_0_alpha", a.GelenkAlpha);
                        mv.SetVariable("articulation_0_beta", a.GelenkBeta);
                        mv.SetVariable("articulation_0_alpha_last", a.GelenkAlpha);
                        mv.SetVariable("articulation_0_beta_last", a.GelenkBeta);
                    }
                }
                catch { }
            }
            // Without host trailer data nothing below runs.
            return;
        }

        // Gelenkwinkel vom Host übernehmen
        a.GelenkAlpha = s.ArtAlpha;
        // The host angles are only stored on the avatar here; this branch writes nothing to the
        // vehicle variables.
        a.GelenkBeta = s.ArtBeta;

        // Anhängerindex noch unbekannt: im Hintergrund suchen
        if (a.TrailerIndex < 0) { FindAvatarTrailer(a, mainV); return; }
        try
        {
            if (a.TrailerInst == null || a.TrailerInst.IsNull || a.TrailerInstIdx != a.TrailerIndex)
            {
                a.TrailerInst = _hook.GetRoadVehicleInst(a.TrailerIndex);
                a.TrailerInstIdx = a.TrailerIndex;
            }
            var tv = a.TrailerInst;
            // An empty slot drops the index, so the next tick starts a new scan.
            if (tv == null || tv.IsNull) { a.TrailerIndex = -1; a.TrailerInst = null; return; }
            // Index gehört unserem eigenen Anhänger oder unserem eigenen Bus – verwerfen.
            if (a.TrailerIndex == _drvTrailerIdx || a.TrailerIndex == PlayerVehicleIndex)
            { a.TrailerIndex = -1; a.TrailerInst = null; a.TrailerInstIdx = -1; a.TrailerScanFails = 0; return; }

            // Regelmäßig prüfen, ob unter dem Index noch der erwartete Anhänger steht.
            if (DateTime.UtcNow >= a.NextTrailerVerify)
            {
                // Checked at most once per second. If reading the leaf throws, the expected leaf
                // is assumed and the index kept. An empty leaf also keeps the index; only a
                // different non-empty leaf drops it.
                a.NextTrailerVerify = DateTime.UtcNow.AddSeconds(1);
                string vleaf;
                try { vleaf = BusLeafOf(tv); }
                catch { vleaf = a.TrailerLeaf; }
                if (vleaf.Length > 0 && !vleaf.Equals(a.TrailerLeaf, StringComparison.OrdinalIgnoreCase))
                { a.TrailerIndex = -1; a.TrailerInst = null; a.TrailerInstIdx = -1; a.TrailerScanFails = 0; return; }
            }

            // Sichtbarkeit jeden Tick erzwingen.
            try { tv.Visible_Logical = true; tv.Visible_Logical_RenderThread = true; } catch { }

            // Position nur mit ForceTrailerTransform setzen, sonst nur die Ausrichtung.
            if (!ForceTrailerTransform)
            {
                // Without ForceTrailerTransform the trailer's position is left to OMSI and only
                // the host rotation is applied.
                try { tv.Rotation = new D3DXQuaternion { x = s.TQX, y = s.TQY, z = s.TQZ, w = s.TQW }; } catch { }
                return;
            }

            // Host-Position (Kachel + lokal) in die Kachel des Anhängers umrechnen.
            int besTx = 0, besTz = 0;
            // If the trailer's tile cannot be read, tile 0,0 is used for the conversion.
            try { var ttp = tv.MyKachelPnt; besTx = ttp.x; besTz = ttp.y; } catch { }
            // Example with tile size 300: host tile 5, trailer tile 4 and host local x 12 give (5
            // - 4) * 300 + 12 = 312 in the trailer's tile.
            float absX = (s.TGx - besTx) * _kachelX + s.TX;
            float absZ = (s.TGy - besTz) * _kachelZ + s.TZ;

            // OMSI darf die Eigengeschwindigkeit nicht anwenden
            try { tv.Groundspeed = 0; } catch { }
            // Each write has its own try, so a failing position write does not skip the rotation.
            try { tv.Position = new D3DVector { x = absX, y = s.TY, z = absZ }; } catch { }
            try { tv.Rotation = new D3DXQuaternion { x = s.TQX, y = s.TQY, z = s.TQZ, w = s.TQW }; } catch { }
        } catch { }
    }

    /// <summary>
    /// Picks the nearest vehicle with the avatar's trailer model on the bus's tile and stores its
    /// slot in a.TrailerIndex from a worker task; at most one scan per avatar runs at a time.
    /// </summary>
    void FindAvatarTrailer(Avatar a, OmsiRoadVehicleInst mainV)
    {
        // No scan while a spawn is in progress, while one is already running, or before the next
        // scheduled time.
        if (_spawnInFlight || a.TrailerScanning || DateTime.UtcNow < a.NextTrailerScan) return;
        // Nach fünf Fehlversuchen nur noch alle 30 s suchen
        a.NextTrailerScan = DateTime.UtcNow.AddSeconds(a.TrailerScanFails >= 5 ? 30 : 2);
        int mainKachel; D3DVector mp;
        try { mainKachel = mainV.Kachel; mp = mainV.Position; } catch { return; }

        string tleaf = a.TrailerLeaf;
        int mainIdx  = a.Index;
        string ownLeaf  = TrailerLeafOf(_cBusPath);
        // When the avatar's trailer is the same model as the local player's, the local trailer
        // slot must be known first so it can be excluded.
        bool ownSame    = ownLeaf.Length > 0 && ownLeaf.Equals(tleaf, StringComparison.OrdinalIgnoreCase);
        // Gleicher Anhängertyp wie unserer: erst suchen, wenn unser eigener Anhängerindex bekannt ist.
        if (ownSame && _drvTrailerIdx < 0) return;
        // Position, tile and local snapshot are copied on the calling thread so the task works
        // from one consistent set of values.
        var localSnap = _lastLocal;
        int snapMyGx = MyGx, snapMyGy = MyGy;
        // Cleared in the task's finally, including when the task returns early or throws.
        a.TrailerScanning = true;
        Task.Run(() =>
        {
          try
          {
            if (_spawnInFlight) return;
            // 625 is the square of 25, so only vehicles under 25 units from the bus (horizontal
            // distance) can win.
            int best = -1; double bestD = 25d * 25d;
            // Slots of the player's bus, this avatar's bus, the local trailer, and every other
            // avatar's bus and trailer are excluded; unset -1 entries match no slot.
            var taken = new HashSet<int> { PlayerVehicleIndex, mainIdx, _drvTrailerIdx };
            foreach (var o in _avatars.Values)
                if (o != a) { taken.Add(o.Index); taken.Add(o.TrailerIndex); }
            // A spawn starting mid-scan stops the loop, and the best result so far is still
            // stored.
            for (int c = 0; c < Plaetze; c++)
            {
                if (_spawnInFlight) break;
                if (taken.Contains(c)) continue;
                try
                {
                    var v = _hook.GetRoadVehicleInst(c);
                    if (v == null || v.IsNull) continue;
                    if (!BusLeafOf(v).Equals(tleaf, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only vehicles on the bus's tile count, so local coordinates can be compared
                    // directly.
                    if (v.Kachel != mainKachel) continue;
                    var vp = v.Position;
                    double dx = vp.x - mp.x, dz = vp.z - mp.z;
                    double cd = dx * dx + dz * dz;
                    // Gleicher Typ wie unser Anhänger: Fahrzeuge, die näher bei uns als beim Avatar stehen, überspringen
                    if (ownSame && localSnap is { } lc)
                    {
                        try
                        {
                            var vk = v.MyKachelPnt;
                            // The candidate's distance to the local player, computed across tiles
                            // from the snapshot. A vehicle at least as close to us as to the
                            // avatar's bus is taken to be ours and skipped; read errors skip it
                            // too.
                            double ex = (vk.x - snapMyGx) * _kachelX + vp.x - lc.X, ez = (vk.y - snapMyGy) * _kachelZ + vp.z - lc.Z;
                            if (ex * ex + ez * ez <= cd) continue;
                        }
                        catch { continue; }
                    }
                    if (cd < bestD)
                    {
                        bestD = cd; best = c;
                    }
                }
                catch { }
            }
            // -1 when nothing matched, which makes the tick call the scan again after the delay.
            // The failure count stops at 1000.
            a.TrailerIndex = best;
            if (best >= 0) a.TrailerScanFails = 0;
            else if (a.TrailerScanFails < 1000) a.TrailerScanFails++;
          }
          catch { }
          finally { a.TrailerScanning = false; }
        });
    }

    /// <summary>
    /// Maps texture file names to colour-scheme numbers for a bus file, cached per bus path under
    /// _modelFsGate. The lock covers only the cache, so file reading runs outside it.
    /// </summary>
    Dictionary<string, int>? ModelFsMap(string busPath)
    {
        if (string.IsNullOrEmpty(busPath)) return null;
        lock (_modelFsGate) if (_modelFsMaps.TryGetValue(busPath, out var m)) return m;
        Dictionary<string, int>? map = null;
        try
        {
            // Bus paths are relative to the folder of OMSI's executable; forward slashes are
            // turned into backslashes before combining.
            string omsiDir = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "";
            string absFile = Path.Combine(omsiDir, busPath.Replace('/', '\\'));
            string busDir  = Path.GetDirectoryName(absFile) ?? "";
            // 1) [model] des Busses → Pfad der model.cfg; 2) zweite Folgezeile nach [CTC] dort → Farbschema-Ordner; 3) die Tabelle daraus lesen (Listenordnung = Farbschemanummer)
            if (File.Exists(absFile))
            {
                string modelCfg = NaechsteZeileNach(File.ReadAllLines(absFile), "[model]");
                string absModel = Path.Combine(busDir, modelCfg.Replace('/', '\\'));
                if (modelCfg.Length > 0 && File.Exists(absModel))
                {
                    string[] mc = File.ReadAllLines(absModel);
                    string ctc = "";
                    // zweite nichtleere Folgezeile nach [CTC]
                    for (int i = 0; i < mc.Length; i++)
                        if (mc[i].Trim().Equals("[CTC]", StringComparison.OrdinalIgnoreCase))
                        {
                            // z counts non-empty lines after [CTC]; the first is skipped and the
                            // second is the folder, which must exist for a map to be built.
                            int z = 0;
                            for (int k = i + 1; k < mc.Length; k++)
                            {
                                string ln = mc[k].Trim();
                                if (ln.Length == 0) continue;
                                z++;
                                if (z == 2) { ctc = ln; break; }
                            }
                            break;
                        }
                    string abs = Path.Combine(busDir, ctc.Replace('/', '\\'));
                    if (ctc.Length > 0 && Directory.Exists(abs))
                        map = FarbschemaTabelle(FarbschemenLesen(abs));
                }
            }
        }
        catch
        {
            map = null;
        }
        // A null result is cached as well, so a bus without a readable table is not read from disk
        // again.
        lock (_modelFsGate) _modelFsMaps[busPath] = map; // Null wird ebenso gemerkt
        return map;
    }

    /// Farbschema-Ordner zur Bus-Datei (zweite Folgezeile nach [CTC] in der model.cfg); "" wenn keiner da ist
    public static string WerbungsOrdner(string busAbs)
    {
        // Follows the same bus file → model.cfg → [CTC] chain as ModelFsMap but returns the folder
        // path. A missing file, line or folder, or any exception, gives "".
        try
        {
            if (!File.Exists(busAbs)) return "";
            string busDir = Path.GetDirectoryName(busAbs) ?? "";
            string modelCfg = NaechsteZeileNach(File.ReadAllLines(busAbs), "[model]");
            if (modelCfg.Length == 0) return "";
            string absModel = Path.Combine(busDir, modelCfg.Replace('/', '\\'));
            if (!File.Exists(absModel)) return "";
            string[] mc = File.ReadAllLines(absModel);
            string ctc = "";
            for (int i = 0; i < mc.Length; i++)
                if (mc[i].Trim().Equals("[CTC]", StringComparison.OrdinalIgnoreCase))
                {
                    int z = 0;
                    for (int k = i + 1; k < mc.Length; k++)
                    {
                        string ln = mc[k].Trim();
                        if (ln.Length == 0) continue;
                        z++;
                        if (z == 2) { ctc = ln; break; }
                    }
                    break;
                }
            if (ctc.Length == 0) return "";
            string abs = Path.Combine(busDir, ctc.Replace('/', '\\'));
            return Directory.Exists(abs) ? abs : "";
        }
        catch { return ""; }
    }

    /// Listenindex → Familienname (OMSIs eigene Sortierung: cti-Dateien alphabetisch, je Datei in ihrer Eintragsfolge)
    public string FarbschemaName(int fs)
    {
        // Numbers start at 1, so zero or negative gives "".
        if (fs <= 0) return "";
        try
        {
            // Prefers _cBusPath and falls back to _busPath; the folder and files are read again on
            // every call.
            string cp = string.IsNullOrEmpty(_cBusPath) ? _busPath : _cBusPath;
            if (cp.Length == 0) return "";
            string omsiDir = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "";
            if (omsiDir.Length == 0) return "";
            string absBus  = Path.Combine(omsiDir, cp.Replace('/', '\\'));
            string absModels = WerbungsOrdner(absBus);
            if (absModels.Length == 0) return "";
            var list = FarbschemenLesen(absModels);
            // fs 3 returns list[2]; a number past the list's end returns "".
            return fs <= list.Count ? list[fs - 1].Name : "";
        }
        catch { return ""; }
    }

    /// Farbschemata eines Farbschema-Ordners lesen
    public static List<Farbschema> FarbschemenLesen(string dir)
    {
        // Files are sorted by name without regard to case, and that order together with entry
        // order decides each family's position and thus its number.
        var result = new List<Farbschema>();
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
        string[] files; try { files = Directory.GetFiles(dir, "*.cti"); } catch { return result; }
        Array.Sort(files, (x, y) => string.Compare(Path.GetFileName(x), Path.GetFileName(y), StringComparison.OrdinalIgnoreCase));
        var byName = new Dictionary<string, Farbschema>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            // Files that cannot be read are skipped without affecting the others.
            string[] ln; try { ln = HalteDatei.RoheZeilen(f); } catch { continue; }
            for (int k = 0; k < ln.Length; k++)
            {
                // Only trailing whitespace is trimmed here, so an indented [item] line is not
                // recognised.
                if (!ln[k].TrimEnd().Equals("[item]", StringComparison.OrdinalIgnoreCase)) continue;
                // erste Folgezeile im item = Name, dritte = Textur
                string name = "", style = ""; int g = 0;
                // Reads up to three non-empty lines and stops early at the next bracketed section
                // line.
                for (int j = k + 1; j < ln.Length && g < 3; j++)
                {
                    string t2 = ln[j].Trim();
                    if (t2.Length == 0) continue;
                    if (t2.StartsWith("[")) break;
                    g++;
                    if (g == 1) name = t2; else if (g == 3) style = t2;
                }
                // Items missing a name or a third line are dropped.
                if (name.Length == 0 || style.Length == 0) continue;
                // A name seen again, even in a later file, adds its texture to the existing
                // family, which keeps its first position.
                if (!byName.TryGetValue(name, out var fam)) { fam = new Farbschema { Name = name }; byName[name] = fam; result.Add(fam); }
                // Dateiname der Textur in Großbuchstaben merken
                string df = Path.GetFileName(style.Replace('\\', '/')).ToUpperInvariant();
                if (df.Length > 0 && !fam.Dateien.Contains(df)) fam.Dateien.Add(df);
            }
        }
        return result;
    }

    /// Tabelle Texturdatei → Farbschemanummer – Listenordnung = Nummer
    internal static Dictionary<string, int> FarbschemaTabelle(List<Farbschema> schemata, int versatz = 0)
    {
        var m = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < schemata.Count; i++)
        {
            // List position i gets number i + 1 + versatz, so with versatz 0 the first family is
            // 1.
            int fs = i + 1 + versatz;
            foreach (var d in schemata[i].Dateien)
            {
                // If two families share a texture, the earlier family keeps it. "RED.DDS" in
                // family 1 gives RED.DDS→1 and RED→1.
                if (!m.ContainsKey(d)) m[d] = fs; // auch die Schreibweise ohne Endung, falls der Cfg sie ohne schreibt
                string bare = Path.GetFileNameWithoutExtension(d);
                if (bare.Length > 0 && !m.ContainsKey(bare)) m[bare] = fs;
            }
        }
        return m;
    }

    /// Erste Folgezeile nach der Zeile tag (überspringt Leerzeilen); "" wenn keine da ist
    static string NaechsteZeileNach(string[] lines, string tag)
    {
        // A tag on the last line has no following line, so the loop stops one short. A tag
        // followed only by blank lines lets the search go on to a later occurrence of the same
        // tag.
        for (int k = 0; k < lines.Length - 1; k++)
        {
            if (!lines[k].Trim().Equals(tag, StringComparison.OrdinalIgnoreCase)) continue;
            for (int j = k + 1; j < lines.Length; j++)
            {
                string t = lines[j].Trim();
                if (t.Length > 0) return t;
            }
        }
        return "";
    }

    /// true, wenn OmsiGlobals.Time einen Werttyp liefert
    internal static bool UhrIstWerttyp => typeof(OmsiGlobals).GetProperty("Time")!.PropertyType.IsValueType;

    // ---- Spielzeit (Sekunden seit Mitternacht) setzen
    public bool SpielzeitSetzen(float tagSek)
    {
        // Returns false only if the clock access throws.
        try
        {
            var uhr = _hook.Globals.Time;
            // 45296.5 s gives hour 12, minute 754 % 60 = 34 and second 56.5; hours wrap modulo 24.
            uhr.Hour = (byte)((int)(tagSek / 3600f) % 24);
            uhr.Minute = (byte)((int)(tagSek / 60f) % 60);
            uhr.Second = (tagSek % 60f);
            return true;
        }
        catch { return false; }
    }

    // --- Zeitplan-Weiterschaltung ---
    public int AktuelleFahrt => _cSchedTrip;

    /// Nummer des folgenden Eintrags im Umlauf – -1 wenn der Umlauf am Ende ist; dazu der Grund der Entscheidung
    internal static (int nr, string meldung) NaechsterEintrag(int[] nummern, int hier, int fahrt)
    {
        // nummern holds the trip index of each tour entry, and hier is the current entry.
        if (nummern is null || nummern.Length == 0 || hier < 0) return (-1, "unbekannt");
        int zu = hier + 1;
        string grund = "unbekannt";
        // If the current entry holds the running trip, the next is hier + 1 ("laufende"). If the
        // previous entry holds it, hier already points ahead and is used as is ("naechste").
        // Otherwise hier + 1 is still returned with reason "unbekannt". With [7,8,9] and hier 1:
        // trip 8 gives 2, trip 7 gives 1. With hier 2 and trip 9 the result is -1.
        if (hier < nummern.Length && nummern[hier] == fahrt) grund = "laufende";
        else if (hier - 1 >= 0 && hier - 1 < nummern.Length && nummern[hier - 1] == fahrt) { grund = "naechste"; zu = hier; }
        return zu < nummern.Length ? (zu, grund) : (-1, grund);
    }

    /// Steht der Eintrag schon auf einer anderen als der soeben beendeten Fahrt, bleibt er stehen
    internal static (int nr, string meldung) NaechsterEintragNach(int[] nummern, int hier, int fahrt, int beendete)
    {
        // With [7,8,9], hier 1, running trip 8 and finished trip 7, entry 1 is kept as "schon
        // weiter". Without a finished trip (-1) the same input gives 2.
        if (beendete >= 0 && fahrt >= 0 && fahrt != beendete && nummern is not null
            && hier >= 0 && hier < nummern.Length && nummern[hier] == fahrt)
            return (hier, "schon weiter");
        return NaechsterEintrag(nummern, hier, fahrt);
    }

    // Naechste Fahrt im EIGENEN Umlauf
    public NaechsteFahrt NaechsteFahrtImUmlauf(int beendeteFahrt = -1)
    {
        try
        {
            // Every missing schedule piece or exception yields a NaechsteFahrt with Ok false and
            // -1 indices.
            if (_cSchedLine < 0 || _cSchedTour < 0 || _cSchedTourEntry < 0) return new NaechsteFahrt(false, -1, -1, "");
            var lines = _hook.Globals.TimeTableManager?.Lines;
            if (lines is null || _cSchedLine >= lines.Length) return new NaechsteFahrt(false, -1, -1, "");
            var tours = lines[_cSchedLine].tours;
            if (tours is null || _cSchedTour >= tours.Length) return new NaechsteFahrt(false, -1, -1, "");
            var entrys = tours[_cSchedTour].entrys;
            if (entrys is null) return new NaechsteFahrt(false, -1, -1, "");
            var nummern = new int[entrys.Length];
            // Only the trip indices of the tour's entries are needed for the decision.
            for (int k = 0; k < entrys.Length; k++) nummern[k] = entrys[k].tripIndex;

            var (zu, grund) = NaechsterEintragNach(nummern, _cSchedTourEntry, _cSchedTrip, beendeteFahrt);
            // The reason is stored even when the tour has ended and no trip is returned.
            EintragZeigtAuf = grund;                       // Grund der Entscheidung merken
            if (zu < 0)
                return new NaechsteFahrt(false, -1, -1, "");
            // The start time of the chosen entry is formatted as "HH:mm", or "" when it is not
            // set.
            return new NaechsteFahrt(true, zu, entrys[zu].tripIndex, UhrAus(entrys[zu].startTime));
        }
        catch { return new NaechsteFahrt(false, -1, -1, ""); }
    }

    /// Eigenen Bus auf die naechste Fahrt im Umlauf schalten
    public bool AufNaechsteFahrtSchalten(int beendeteFahrt = -1)
    {
        var nf = NaechsteFahrtImUmlauf(beendeteFahrt);
        if (!nf.Ok) return false;
        // Steht schon auf dieser Fahrt: nichts zu tun
        if (nf.Eintrag == _cSchedTourEntry && nf.Trip == _cSchedTrip) return true;
        try
        {
            var me = _me;
            if (me is null || me.IsNull) return false;
            // Written to OMSI and mirrored into the cached fields, so the next decision starts
            // from the new entry.
            me.AI_Scheduled_TourEntry = nf.Eintrag;
            me.AI_Scheduled_Trip = nf.Trip;
            _cSchedTourEntry = nf.Eintrag;                 // eigene Übernahme, bis OMSI sie selbst meldet
            _cSchedTrip = nf.Trip;
            _halteFuerTrip = -2;                           // Halte beim nächsten Mal neu lesen
            return true;
        }
        catch { return false; }
    }

    /// Startzeit (Minuten, über 1440 Sekunden) → "HH:mm" – ohne Angabe leer
    static string UhrAus(float wert)
    {
        // Values above 1440 are read as seconds, others as minutes. 390 gives 23400 s, "06:30";
        // 90000 wraps to 3600 s, "01:00"; exactly 1440 is read as minutes and gives "00:00".
        if (wert <= 0) return "";
        int sek = wert > 1440 ? (int)Math.Round(wert) : (int)Math.Round(wert * 60);
        sek = (sek % 86400 + 86400) % 86400;
        return (sek / 3600).ToString("00") + ":" + (sek / 60 % 60).ToString("00");
    }

    /// Halteanzahl einer Fahrt im OMSI-Zeitplan (-1 = Fahrt oder Zeitplan unbekannt)
    public int FahrtHalteAnzahl(int tripIndex)
    {
        // Counts every stop, including those that FahrtHalteMitNamen skips for lacking an ID, so
        // the two counts can differ.
        if (tripIndex < 0) return -1;
        try
        {
            var trips = _hook.Globals.TimeTableManager?.Trips;
            if (trips is null || tripIndex >= trips.Length) return -1;
            return trips[tripIndex].busstops?.Length ?? -1;
        }
        catch { return -1; }
    }

    /// Halte-Kennungen einer Fahrt im OMSI-Zeitplan in Halt-Folge.
    public uint[] FahrtHalte(int tripIndex) => FahrtHalteMitNamen(tripIndex).ids;

    public (uint[] ids, string[] namen) FahrtHalteMitNamen(int tripIndex)
    {
        // _halteFehler is reset on each call and records why the result is empty or came from raw
        // memory.
        var leer = (ids: Array.Empty<uint>(), namen: Array.Empty<string>());
        _halteFehler = "";
        if (tripIndex < 0) { _halteFehler = "keine Fahrt"; return leer; }
        try
        {
            // A missing manager throws here and ends up in the raw-memory fallback below.
            var trips = _hook.Globals.TimeTableManager.Trips;
            if (trips is null)
            {
                // The raw fallback gives IDs with empty names.
                var roh = FahrtHalteRoh(tripIndex);
                _halteFehler = roh.HasValue ? "Trips=null -> roh" : "Trips=null";
                return roh ?? leer;
            }
            if (tripIndex >= trips.Length) { _halteFehler = $"Fahrt {tripIndex} von {trips.Length}"; return leer; }
            var trip = trips[tripIndex];
            var stops = trip.busstops;
            if (stops is null) { _halteFehler = "busstops=null"; return leer; }
            var list = new List<uint>(stops.Length);
            var names = new List<string>(stops.Length);
            var spuren = new List<int>(stops.Length);
            foreach (var s in stops)
            {
                // Reale Kennung BEVORZUGEN; die formale ist nur der Rückfall.
                uint id = s.IDCode_real != 0 ? s.IDCode_real : s.IDCode_formal;
                // Stops without any ID are skipped; IDs, names and track entries stay parallel,
                // one per kept stop.
                if (id == 0) continue;
                list.Add(id);
                spuren.Add(s.trackEntry);
                // Name wie im Menü: Haltestellenname plus Zusatz
                string n0 = (s.name ?? "").Trim(), z0 = (s.name_zusatz ?? "").Trim();
                // Name "A" with suffix "B" gives "A B"; if either is empty, the other is used
                // alone.
                names.Add(z0.Length > 0 && n0.Length > 0 ? n0 + " " + z0 : n0.Length > 0 ? n0 : z0);
            }
            if (list.Count == 0 && stops.Length != 0) _halteFehler = $"{stops.Length} Halte ohne Kennung";
            // Streckenname der Fahrt mit den Spur-Einträgen der Halte merken
            string tn = (trip.trackName ?? "").Trim();
            // FahrtSpur is replaced only when the trip has a track name and at least one ID;
            // otherwise the previous value stays.
            if (tn.Length > 0 && list.Count > 0) FahrtSpur = new FahrtSpurDaten(tripIndex, tn, spuren.ToArray());
            return (list.ToArray(), names.ToArray());
        }
        catch (Exception e)
        {
            // Any exception in the managed read falls back to raw memory, and the exception's type
            // name goes into _halteFehler.
            var roh = FahrtHalteRoh(tripIndex);
            if (roh.HasValue) { _halteFehler = e.GetType().Name + " -> roh"; return roh.Value; }
            _halteFehler = e.GetType().Name;
            return leer;
        }
    }

    // Rückfall: Halte-Kennungen direkt aus dem Speicher des Fahrplan-Managers lesen (ohne Namen)
    private (uint[] ids, string[] namen)? FahrtHalteRoh(int tripIndex)
    {
        // Returns null on any implausible address, out-of-range count or exception, so the caller
        // can tell "no data" from an empty list.
        try
        {
            if (tripIndex < 0) return null;
            var mem = GetAddrMem(_hook.Globals.TimeTableManager);
            if (mem is null || !Plausible(mem.Value.Item1)) return null;
            var (a, mm) = mem.Value;
            // The trip array pointer is read at offset 12 of the manager. Each trip record is 40
            // bytes with its stop array pointer at offset 24.
            int tr = ReadInt(mm, a + 12);
            int nt = ArrayLaenge(mm, tr);
            // Counts outside 1..100000 trips or 1..1000 stops are rejected before anything is
            // indexed.
            if (nt <= 0 || nt > 100000 || tripIndex >= nt) return null;
            int etab = ReadInt(mm, tr + tripIndex * 40 + 24);
            int sah = ArrayLaenge(mm, etab);
            if (sah <= 0 || sah > 1000) return null;
            var list = new List<uint>(sah);
            for (int k = 0; k < sah; k++)
            {
                // Each stop record is 64 bytes. The value at offset 16 is preferred, the one at 12
                // is the fallback, and zero IDs are skipped.
                int sp = etab + k * 64;
                uint fml = (uint)ReadInt(mm, sp + 16);
                uint rev = (uint)ReadInt(mm, sp + 12);
                uint id = fml != 0 ? fml : rev;
                if (id != 0) list.Add(id);
            }
            if (list.Count == 0) return null;
            // Names are empty strings, one per ID, so the tuple matches the shape of the managed
            // result.
            return (list.ToArray(), Enumerable.Repeat("", list.Count).ToArray());
        }
        catch { return null; }
    }
}
