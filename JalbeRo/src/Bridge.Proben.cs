/*
 * Builds a colour-scheme map for repaints, runs one-shot diagnostic probes of the texture table
 * and vehicle memory, and decides when a remote player's vehicle may be spawned. BuildFsMapOnce
 * reads the scheme list from the repaint folder. It aligns that list to the bus's current
 * FarbSchema through an anchor file, then fills _fsMap and _repaintOpts under their own locks.
 * Each probe sets its flag before any work and runs on Task.Run, writing a text report under the
 * ApplicationData logs folder; it publishes either the report path or "ERR:" plus the exception
 * message. Spawn gating checks the relocation window, the distance from the last local state and a
 * wait for the local bus to stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo {

public sealed partial class Bridge {

    /// <summary>
    /// The block number is complex divided by 100 and truncated, and the rounded suffix chooses a
    /// letter before or after it. For example, complex 4250 with suffix 5 gives block 42 and prefix
    /// "S", so "S42"; suffix 4 gives "42N". Any complex below 100, including negative values,
    /// returns "". Suffix values outside every list add no letter.
    /// </summary>
    internal static string LinieAusZahlen(float complex, float suffix) {
        int block = (int)(complex / 100f);
        if (block <= 0) return "";
        // Math.Round defaults to rounding half to even, so 4.5 becomes 4 and gives postfix "N",
        // while 5.5 becomes 6 and gives prefix "A".
        int s = (int)Math.Round(suffix);
        string pre = s == 1 || s == 9 ? "E" : s == 5 || s == 23 || s == 24 ? "S"
                   : s == 6 || s == 14 ? "A" : s == 11 ? "D" : s == 12 ? "C"
                   : s == 13 ? "B" : s == 15 || s == 35 ? "N" : s == 25 || s == 26 ? "U"
                   : s == 27 || s == 28 ? "M" : s == 36 ? "X" : "";
        string post = s == 4 ? "N" : s == 31 ? "U" : s == 32 ? "M" : "";
        return pre + block.ToString() + post;
    }

    /// <summary>
    /// Removes every character below space, as well as DEL. Null or empty input comes back
    /// unchanged, and characters above DEL are kept.
    /// </summary>
    private static string CleanMatrix(string s) {
        if (string.IsNullOrEmpty(s)) return s;
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char ch in s) if (ch >= ' ' && ch != '\u007f') sb.Append(ch);
        return sb.ToString();
    }

    private void BuildFsMapOnce(OmsiHook.OmsiRoadVehicleInst me) {
        // Only one full pass ever runs. The early returns below leave both flags unset, so a later
        // call can try again once the folder, the anchor and FarbSchema are available.
        if (_fsCalibStarted || _fsMapBuilt) return;
        string dir = _cRepaintDir;
        string anker = (_cRepaintFile ?? "").ToUpperInvariant();
        if (dir.Length == 0 || anker.Length == 0) return;
        float fs = -1f;
        // If the cast or the read fails, fs stays at -1 and is handled like a FarbSchema that is
        // not loaded yet.
        try { fs = ((OmsiHook.OmsiComplMapObjInst)me).FarbSchema; } catch { }
        if (fs < 0f) return;                                          // noch nicht geladen → nächster Aufruf
        _fsCalibStarted = true;
        int fsBus = (int)Math.Round(fs);
        try {
            // A missing folder still marks the map as built, so the lookup is not repeated on
            // every call.
            if (!Directory.Exists(dir)) { RepaintStatus = "Repaint-Ordner fehlt: " + dir; _fsMapBuilt = true; return; }
            var schemata = FarbschemenLesen(dir);
            // Anker-Datei → Position in der Tabelle → Versatz zum FarbSchema des Busses
            string anker1 = Path.GetFileNameWithoutExtension(anker);
            int pos = -1, best = int.MaxValue;
            for (int k = 0; k < schemata.Count; k++) {
                bool hit = false;
                foreach (string d in schemata[k].Dateien)
                    if (d == anker || Path.GetFileNameWithoutExtension(d) == anker1) { hit = true; break; }
                if (!hit) continue;
                // Scheme k carries the 1-based number k+1. If the anchor is in k=2 and k=9 and
                // fsBus is 8, the distances are 5 and 2, so pos becomes 9. Because the test is
                // strict, a tie keeps the earlier scheme.
                int dk = Math.Abs((k + 1) - fsBus);                   // gleiche Namen kommen mehrfach vor → nächster
                if (dk < best) { best = dk; pos = k; }
            }
            // The offset shifts the numbering so that the anchor's scheme gets the bus's number.
            // With pos 9 and fsBus 8, off is 8-10 = -2. An anchor that is not found leaves the
            // numbering unshifted.
            int off = pos >= 0 ? fsBus - (pos + 1) : 0;
            lock (_fsGate) {
                // The map is cleared before it is refilled, so entries from an earlier table
                // cannot remain.
                _fsMap.Clear();
                foreach (var kv in FarbschemaTabelle(schemata, off)) _fsMap[kv.Key] = kv.Value;
            }
            lock (_optGate) {
                _repaintOpts.Clear();
                for (int k = 0; k < schemata.Count; k++) {
                    // The first file of a scheme serves as the raw value, and it also supplies the
                    // fallback name when the scheme has none. A scheme with no files gets "" for
                    // both.
                    string raw = schemata[k].Dateien.Count > 0 ? schemata[k].Dateien[0] : "";
                    string name = schemata[k].Name.Length > 0 ? schemata[k].Name : Path.GetFileNameWithoutExtension(raw);
                    _repaintOpts.Add(new RepaintOption(k + 1 + off, name, raw));
                }
            }
            RepaintStatus = pos >= 0 ? $"Repaint-Tabelle: {schemata.Count} Schemata (Anker {anker}=FS{fsBus}, off {off})"
                                      : $"Repaint-Tabelle: {schemata.Count} Schemata (Anker {anker} NICHT gefunden, off 0)";
        } catch (Exception e) { RepaintStatus = "Tabelle-Fehler: " + e.Message; } finally { _fsMapBuilt = true; }
    }

    private void DumpTexturesOnce() {
        if (_texDumped) return;
        // The flag is set before the task starts, so a second call never starts another dump, even
        // while the first is still running.
        _texDumped = true;
        Task.Run(() => {
            try {
                var arr = _hook.Globals.TextureMan.TextureItems;
                int n = (int)arr.Count;
                var sb = new System.Text.StringBuilder();
                sb.Append("count=").Append(n).Append('\n');
                sb.Append("index\tsize\tvalid\tfile\tpath\n");
                // At most the first 4000 entries are written, one tab-separated row each.
                for (int i = 0; i < n && i < 4000; i++) {
                    OmsiHook.OmsiTextureItem t;
                    // An entry that throws on read is left out of the dump, and a validity check
                    // that throws is written as false.
                    try { t = arr[i]; } catch { continue; }
                    bool valid = false;
                    try { valid = t.Texture != null && t.Texture.IsValid; } catch { }
                    sb.Append(i).Append('\t').Append(t.size_x).Append('x').Append(t.size_y).Append('\t').Append(valid).Append('\t')
                      .Append(t.justfilename ?? "").Append('\t').Append(t.path ?? "").Append('\n');
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "texdump.txt");
                File.WriteAllText(path, sb.ToString());
                // The path is published only after the write succeeds.
                TexDumpPath = path;
            } catch (Exception e) { TexDumpPath = "ERR:" + e.Message; }
        });
    }

    private void RepaintProbeOnce(OmsiHook.OmsiRoadVehicleInst me) {
        if (_repaintProbed) return;
        _repaintProbed = true;
        Task.Run(() => {
            try {
                var arr = _hook.Globals.TextureMan.TextureItems;
                int n = (int)arr.Count;
                // geladene Repaint-Texturen (Groesse>0 - was OMSI gerade verwendet)
                var verwendet = new List<(string, uint)>();
                for (int i = 0; i < n && i < 4000; i++) {
                    OmsiHook.OmsiTextureItem t; try { t = arr[i]; } catch { continue; }
                    // An item with size_x 0 counts as not loaded and is skipped in both passes.
                    if (t.size_x == 0) continue;
                    string p = (t.path ?? "").ToLowerInvariant();
                    if (!(p.Contains("werbung") || p.Contains("haupttextur"))) continue;
                    uint a = 0; try { a = t.Texture.TextureAddress; } catch { }
                    if (a != 0) { verwendet.Add((t.justfilename ?? "?", a)); }
                }
                var l = new System.Text.StringBuilder();
                l.Append("geladene Repaint-Texturen (Groesse>0):\n");
                foreach (var (nm, ad) in verwendet) l.Append("  ").Append(nm).Append(" @ 0x").Append(ad.ToString("X")).Append('\n');

                // Ziel: erste geladene Werbungs-Textur ohne Trans-, Haupt- oder Drecktextur
                int zielIdx = -1; uint zielD3d = 0; string zielName = "";
                for (int i = 0; i < n && i < 4000; i++) {
                    OmsiHook.OmsiTextureItem t; try { t = arr[i]; } catch { continue; }
                    if (t.size_x == 0) continue;
                    string fn = (t.justfilename ?? "").ToUpperInvariant();
                    // The target is the first loaded item whose path contains "werbung", whose
                    // file name contains none of the three excluded words, and whose texture
                    // address is nonzero.
                    if (!(t.path ?? "").ToLowerInvariant().Contains("werbung") || fn.Contains("TRANS") || fn.Contains("HAUPTTEXTUR") || fn.Contains("DRECK")) continue;
                    uint a = 0; try { a = t.Texture.TextureAddress; } catch { }
                    if (a != 0) { zielIdx = i; zielD3d = a; zielName = t.justfilename ?? "?"; break; }
                }
                l.Append("Ziel: ").Append(zielName).Append(" idx=").Append(zielIdx).Append(" d3d=0x").Append(zielD3d.ToString("X")).Append('\n');

                var am = GetAddrMem(arr);
                uint arrayBase = (uint)(am.HasValue ? am.Value.Item1 : 0);
                object mem = am.HasValue ? am.Value.Item2 : null;
                uint texFieldAddr = 0, itemBase = 0;
                int itemSize = 0;
                if (arrayBase != 0 && zielD3d != 0 && mem != null) {
                    uint deref = (uint)ReadInt(mem, (int)arrayBase);
                    l.Append("arrayBase=0x").Append(arrayBase.ToString("X")).Append(" *arrayBase=0x").Append(deref.ToString("X")).Append('\n');
                    // The scan tries arrayBase itself and then the value stored at it. Candidates
                    // below 0x10000 are skipped.
                    foreach (uint b in new uint[] { arrayBase, deref }) {
                        if (b < 0x10000) continue;
                        // The scan moves in 4-byte steps through up to 0x100000 bytes and keeps
                        // the first slot that holds the target's texture address.
                        for (int off = 0; off < 0x100000; off += 4)
                            if (ReadInt(mem, (int)(b + off)) == (int)zielD3d) { texFieldAddr = b + (uint)off; break; }
                        if (texFieldAddr == 0) continue;
                        // If the index is 0 or no target was found, no item size can be derived,
                        // so the search stops after locating the field.
                        if (zielIdx <= 0) break;
                        // For example, with texFieldAddr at b+0x1208 and index 16, itemSize is
                        // 4616/16 = 288 and itemBase is b+4608. This lands at or just below the
                        // field, short by the remainder of the division.
                        itemSize = (int)((texFieldAddr - b) / (uint)zielIdx);
                        itemBase = b + (uint)(zielIdx * itemSize);
                        break;
                    }
                    l.Append("texFieldAddr=0x").Append(texFieldAddr.ToString("X")).Append(" itemSize=").Append(itemSize).Append(" itemBase=0x").Append(itemBase.ToString("X")).Append('\n');
                }

                // Targets whose value is zero are skipped when matching.
                var targets = new List<(string, uint)> { ("d3d", zielD3d), ("index", (uint)zielIdx), ("texFieldAddr", texFieldAddr), ("itemBase", itemBase) };
                foreach (var (bereich, obj) in new (string, object)[] { ("ComplObjInst", ((OmsiHook.OmsiComplMapObjInst)me).ComplObjInst), ("RoadVehicleInst", me) }) {
                    var r = GetAddrMem(obj);
                    if (!r.HasValue) { l.Append(bereich).Append(": kein Addr/Mem\n"); continue; }
                    int basis = r.Value.Item1;
                    object m = r.Value.Item2;
                    l.Append(bereich).Append(" base=0x").Append(basis.ToString("X")).Append('\n');
                    // Reports every 4-byte offset in the first 0x10000 bytes of each object that
                    // equals one of the target values.
                    for (int off = 0; off < 0x10000; off += 4) {
                        uint v = (uint)ReadInt(m, basis + off);
                        foreach (var (tn, tv) in targets)
                            if (tv != 0 && v == tv) l.Append("  DIREKT +0x").Append(off.ToString("X")).Append(" == ").Append(tn).Append('\n');
                    }
                }
                // Each indirect scan has its own try, so one failing does not stop the report from
                // being written.
                try { ScanIndirect("COI", ((OmsiHook.OmsiComplMapObjInst)me).ComplObjInst, 50400, l, targets); } catch { }
                try { ScanIndirect("RV", me, 55008, l, targets); } catch { }

                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "repaintprobe.txt");
                File.WriteAllText(path, l.ToString());
                RepaintProbe = path;
            } catch (Exception e) { RepaintProbe = "ERR:" + e.Message; }
        });
    }

    private void RepaintDiffProbeOnce(OmsiHook.OmsiRoadVehicleInst av) {
        if (_diffProbed) return;
        _diffProbed = true;
        // Addresses are collected on the calling thread. If SafeCOI returns null, the vehicle
        // itself is used for the COI entry.
        var regions = new List<(string, int, object)>();
        foreach (var (bereich, obj) in new (string, object)[] { ("RV", av), ("COI", SafeCOI(av) ?? av) }) {
            var r = GetAddrMem(obj);
            if (r.HasValue) regions.Add((bereich, r.Value.Item1, r.Value.Item2));
        }
        // The flag is already set at this point, so a vehicle without any address is not probed
        // again.
        if (regions.Count == 0) { DiffProbe = "kein Addr/Mem"; return; }
        float orig = 0f;
        // FarbSchema is captured before the background run, which receives it as the starting
        // value.
        try { orig = ((OmsiHook.OmsiComplMapObjInst)av).FarbSchema; } catch { }
        Task.Run(() => DiffProbeLaufen(av, regions, orig));
    }

    /// <summary>
    /// Any exception from the cast or the read yields null.
    /// </summary>
    private static object SafeCOI(OmsiHook.OmsiRoadVehicleInst v) { try { return ((OmsiHook.OmsiComplMapObjInst)v).ComplObjInst; } catch { return null; } }

    /// <summary>
    /// Polls every 15 ms until no scan is busy or maxMs has elapsed, and returns the same way in
    /// both cases. A maxMs of zero or less returns at once.
    /// </summary>
    private async Task WaitForScansIdle(int maxMs) {
        var t = System.Diagnostics.Stopwatch.StartNew();
        while (t.ElapsedMilliseconds < maxMs && ScansBusy())
            await Task.Delay(15);
    }

    private bool ScansBusy() {
        if (_tourScanning || _trailerScanning || _repaintScanning) return true;
        // An exception while going through the avatars counts as busy, so callers wait rather than
        // carry on.
        try { foreach (var a in _avatars.Values) if (a.TrailerScanning) return true; }
        catch { return true; }
        return false;
    }

    // ------------------------- Luecker-Spawn -------------------------
    // Ein Mitspieler wird nicht mehr gebaut sobald er um die Ecke kommt, sondern erst wenn ICH stehe.
    //   <= 3 km         : ab dann abwarten
    //   ich stehe       : jetzt bauen
    //   nach 30 s       : egal, dann kommt er dazu
    private bool ImUmzug => DateTime.UtcNow < _umzugBis;

    /// <summary>
    /// Converts tile indices times the tile size, plus local coordinates, into absolute positions
    /// and returns the planar distance over X and Z only. For example, with a tile width of 300, Gx
    /// 0 with X 100 against Gx 1 with X 50 gives 350-100 = 250 m.
    /// </summary>
    private double Abstand(BusState ich, BusState er) {
        double dx = er.Gx * (double)_kachelX + er.X - (ich.Gx * (double)_kachelX + ich.X);
        double dz = er.Gy * (double)_kachelZ + er.Z - (ich.Gy * (double)_kachelZ + ich.Z);
        return Math.Sqrt(dx * dx + dz * dz);
    }

    private bool ZuWeit(Avatar a, BusState s) {
        // With no local state yet, every player counts as in range.
        if (!_lastLocal.HasValue) return false;
        double d = Abstand(_lastLocal.Value, s);
        if (d <= SpawnRadiusM) return false;
        // Moving out of range resets the wait timer, so the wait starts again from zero once the
        // player comes back within SpawnRadiusM.
        a.WartetSeit = DateTime.MinValue;
        SpawnState = $"{a.Name}: {d / 1000.0:0.0} km entfernt – wird erst in Sichtweite gebaut";
        return true;
    }

    /// <summary>
    /// The checks run in order: the relocation window blocks first, then distance, then the wait.
    /// The timer starts on the first call in range. Spawning is allowed once the local speed
    /// magnitude is below 0.1 or SpawnWarteSek has passed, and a successful call clears the timer.
    /// With SpawnWarteSek 30, a bus still moving after 20 s gets false and "sonst in 10 s".
    /// </summary>
    private bool SpawnErlaubt(Avatar a, BusState s) {
        if (ImUmzug) { SpawnState = "Umzug - Mitspieler werden gleich neu geordnet"; return false; }
        if (ZuWeit(a, s)) return false;
        if (a.WartetSeit == DateTime.MinValue) a.WartetSeit = DateTime.UtcNow;
        bool steht = Math.Abs(_cSpeed) < 0.1f;
        double gewartet = (DateTime.UtcNow - a.WartetSeit).TotalSeconds;
        if (!steht && gewartet < SpawnWarteSek) {
            SpawnState = $"{a.Name}: wird gebaut, sobald ICH stehe " + $"(sonst in {SpawnWarteSek - gewartet:0} s)";
            return false;
        }
        a.WartetSeit = DateTime.MinValue;
        return true;
    }

    /// <summary>
    /// 0 gives (1,false), 1 gives (2,false), and any value of 2 or more gives (2,true), so the
    /// stage never exceeds 2.
    /// </summary>
    internal static (int, bool) NaechsteSpawnStufe(int stufe) {
        if (stufe >= 2) return (2, true);
        return (stufe + 1, false);
    }

    /// <summary>
    /// Returns true only when leichter is positive and grundBus is non-empty and differs from
    /// leichterFuer, ignoring case. grundBus must not be null.
    /// </summary>
    internal static bool LeichterZuruecksetzen(int leichter, string leichterFuer, string grundBus) {
        return leichter > 0 && grundBus.Length > 0 && !grundBus.Equals(leichterFuer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For example, 2 rounds at 8000 ms returns true, 1 round at 29999 ms returns false, and any
    /// count at 30000 ms returns true.
    /// </summary>
    internal static bool NachsucheFertig(int kreise, long ms) {
        return (kreise >= 2 && ms >= 8000L) || ms >= 30000L;
    }

    /// <summary>
    /// Returns BelegtMb and GroesstesStueckMb. A failed or unmeasured reading gives (0,0), which
    /// callers cannot tell apart from a real zero.
    /// </summary>
    private (long, long) OmsiRaum() {
        try {
            var stand = Adressraum.Messen(_hook.OmsiProcess);
            return stand.Gemessen ? (stand.BelegtMb, stand.GroesstesStueckMb) : (0L, 0L);
        } catch { return (0L, 0L); }
    }
}}
