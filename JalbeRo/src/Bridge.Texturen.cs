/*
 * Runs the texture and display side of the bridge for the player's vehicle and the avatar
 * vehicles. It paints line and destination bitmaps into script textures, finds the player's course
 * in the timetable tours, finds the player's trailer nearby, works out the player's repaint file,
 * applies repaints to avatars through their colour-scheme index, and writes destination-display
 * variables. The scans throttle themselves with a next-run timestamp and a busy flag, and run on
 * the thread pool. They skip or stop early while _spawnInFlight is set. Results go into shared
 * fields such as _cKurs, _drvTrailerIdx, _cRepaintFile and several diagnostic strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo
{
    public sealed partial class Bridge
    {
        // Adresse und Speicherobjekt eines OmsiHook-Objekts per Reflection; merkt sich dabei ReadMemory<int>.
        private static (int off, object dst)? GetAddrMem(object inst)
        {
            // Any failure, including a missing Address or Memory property or an Address that is
            // not a boxed int, yields null. On success the generic ReadMemory overload taking one
            // int is closed over int and cached in _readInt, so later calls skip the method
            // search.
            try
            {
                PropertyInfo addrProp = FindProp(inst.GetType(), "Address");
                PropertyInfo memProp = FindProp(inst.GetType(), "Memory");
                if (addrProp == null || memProp == null) return null;
                int addr = (int)addrProp.GetValue(inst);
                object mem = memProp.GetValue(inst);
                if (_readInt == null)
                {
                    foreach (MethodInfo m in mem.GetType().GetMethods())
                    {
                        if (m.Name != "ReadMemory" || !m.IsGenericMethodDefinition) continue;
                        ParameterInfo[] pars = m.GetParameters();
                        if (pars.Length == 1 && pars[0].ParameterType == typeof(int))
                        {
                            _readInt = m.MakeGenericMethod(typeof(int));
                            break;
                        }
                    }
                }
                return (addr, mem);
            }
            catch { return null; }
        }

        /// <summary>
        /// Depends on GetAddrMem having filled _readInt first. Until then, and whenever the invoke
        /// throws, it returns 0, which callers cannot tell apart from a stored zero.
        /// </summary>
        private static int ReadInt(object mem, int addr)
        {
            if (_readInt == null) return 0;
            try { return (int)_readInt.Invoke(mem, new object[] { addr }); }
            catch { return 0; }
        }

        // Zeiger im Benutzeradressraum, 4-Byte-ausgerichtet
        private static bool Plausible(int p)
        {
            // For example, 0x00400000 passes and 0x00400002 fails the alignment mask. Negative
            // ints become values of 0x80000000 or more after the uint cast, so they fail the upper
            // bound.
            return (uint)p >= 0x400000u && (uint)p < 0x7F000000u && (p & 3) == 0;
        }

        private void TriggerMatrixPaint(Avatar a, OmsiRoadVehicleInst v, string line, string dest)
        {
            // The gates run cheapest first, and the attempt is only counted and timed once every
            // earlier gate has passed.
            if (!MatrixPaintOn || _spawnInFlight) return;
            // Only one paint task per avatar at a time; the finally block in the task clears
            // Painting again.
            if (a.Painting) return;
            bool changed = a.PaintLine != line || a.PaintDest != dest;
            if (a.MatrixPainted && !changed) return;
            // The try counter restarts whenever the requested line or destination differs from the
            // last pair that was painted successfully.
            if (changed) a.PaintTries = 0;
            if (a.PaintTries > 30 && !a.MatrixPainted) return;
            if (DateTime.UtcNow < a.NextPaintTry) return;
            // The next-try time is set before the work, so a failed attempt also waits 800 ms
            // before the next one.
            a.NextPaintTry = DateTime.UtcNow.AddMilliseconds(800);
            a.PaintTries++;
            OmsiComplObjInst coi;
            // The object instance is read on the calling thread. If that read throws, the method
            // returns before Painting is set, so nothing stays blocked.
            try { coi = v.ComplObjInst; }
            catch { return; }
            a.Painting = true;
            Task.Run(async () =>
            {
                try
                {
                    // PaintLine, PaintDest and MatrixPainted are stored only when at least one
                    // slot was painted. A failed run therefore leaves the text counted as changed.
                    if (await ScanAndPaint(coi, line, dest))
                    {
                        a.PaintLine = line;
                        a.PaintDest = dest;
                        a.MatrixPainted = true;
                    }
                }
                catch (Exception ex) { ScriptTexDump = "Scan-Fehler: " + ex.Message; }
                finally { a.Painting = false; }
            });
        }

        private async Task<bool> ScanAndPaint(OmsiComplObjInst coi, string line, string dest)
        {
            // Only the first call tries to install the D3D hook, whether it succeeds or throws.
            // The outcome text is kept for every later dump.
            if (!_d3dHookTried)
            {
                _d3dHookTried = true;
                try
                {
                    _d3dHooked = _hook.RemoteMethods.OmsiHookD3D();
                    _d3dHookInfo = "d3d=" + _d3dHooked;
                }
                catch (Exception ex) { _d3dHookInfo = "d3d-ERR:" + ex.Message; }
            }
            var found = new List<(int slot, int w, int h)>();
            bool ok = false;
            var dump = new List<string>();
            int count = 0;
            try
            {
                var textures = coi.ScriptTextures;
                count = textures.Count;
                // Only the first 40 script textures are examined, even when more are reported.
                for (int i = 0; i < count && i < 40; i++)
                {
                    nint tex;
                    try { tex = textures[i].tex; }
                    catch { dump.Add($"{i}:err"); continue; }
                    // Dump entries use the form "i:err" for an unreadable slot, "i:0" for a null
                    // texture and "i:WxH" or "i:inv" after probing.
                    if (tex == IntPtr.Zero) { dump.Add($"{i}:0"); continue; }
                    // The pointer is narrowed to int because ProbeTex and PaintTex take int
                    // addresses.
                    int addr = (int)(long)tex;
                    var (valid, w, h) = await ProbeTex(addr);
                    dump.Add($"{i}:{(valid ? $"{w}x{h}" : "inv")}");
                    // The && chain stops early, so PaintTex runs only for valid textures at least
                    // MatrixMinW wide. Every qualifying slot is painted, not just the first.
                    bool painted = valid && w >= MatrixMinW && await PaintTex(addr, line, dest);
                    if (painted)
                    {
                        ok = true;
                        found.Add((i, w, h));
                    }
                }
            }
            catch (Exception ex) { dump.Add("ST-ERR:" + ex.Message); }
            // The result looks like "d3d=True nST=3 [0:0 1:256x64 2:inv] paint=[1:256x64]".
            ScriptTexDump = $"{_d3dHookInfo} nST={count} [{string.Join(" ", dump)}] "
                + $"paint=[{string.Join(",", found.Select(f => $"{f.slot}:{f.w}x{f.h}"))}]";
            return ok;
        }

        private async Task<bool> PaintTex(int slotAddr, string line, string dest)
        {
            // Addresses below 0x10000 are rejected before any texture object is created.
            if ((uint)slotAddr < 0x10000u) return false;
            try
            {
                D3DTexture tex = _hook.CreateTextureObject();
                await tex.CreateFromExisting((uint)slotAddr, true);
                int w = (int)tex.Width;
                int h = (int)tex.Height;
                bool done = false;
                // The size is checked again on the wrapped texture: width from MatrixMinW to 4096,
                // height from 1 to 4096. The rendered byte buffer is built for exactly w × h.
                if (tex.IsValid && w >= MatrixMinW && h > 0 && w <= 4096 && h <= 4096)
                {
                    byte[] pixels = MatrixPaint.Render(line, dest, w, h);
                    await tex.UpdateTexture<byte>(pixels, null, 0);
                    done = true;
                }
                // The wrapper is disposed whether or not the size check let the upload happen.
                tex.Dispose();
                return done;
            }
            catch { return false; }
        }

        // Haupttextur eines Repaints: keine Neben-, Innen- oder Anzeigetextur
        private static bool IsMainRepaint(string fUpper)
        {
            // Callers must pass an upper-case name, because the excluded words are upper-case and
            // matched as substrings. For example, "BUS_INNEN.DDS" is rejected, "LACK1.DDS" is
            // accepted, and "LACK1.PNG" fails on its extension.
            if (string.IsNullOrEmpty(fUpper)) return false;
            foreach (string teil in new[] { "TRANS", "HAUPTTEXTUR", "DRECK", "STANGEN", "SITZE", "WERBUNG", "FONT", "MATRIX", "IBIS", "ROLLBAND", "INNEN" })
            {
                if (fUpper.Contains(teil)) return false;
            }
            return fUpper.EndsWith(".DDS") || fUpper.EndsWith(".TGA") || fUpper.EndsWith(".BMP");
        }

        private (string, string) FahrtAusFahrplan(OmsiRoadVehicleInst me)
        {
            try
            {
                // Returns the trimmed line and target of the vehicle's scheduled trip. It returns
                // ("", "") when the schedule info is invalid, the trip index is outside the trip
                // array, there is no timetable, or any read throws.
                if (!me.AI_Scheduled_Info_Valid) return ("", "");
                int trip = me.AI_Scheduled_Trip;
                OmsiTTTrip[] trips = _hook.Globals.TimeTableManager?.Trips;
                if (trips == null || trip < 0 || trip >= trips.Length) return ("", "");
                return ((trips[trip].linie ?? "").Trim(), (trips[trip].target ?? "").Trim());
            }
            catch { return ("", ""); }
        }

        // Kurs per Suche des eigenen Fahrzeugindex in den Touren des Fahrplans
        private void ScanTourThrottled()
        {
            // Starts at most one scan every 4 seconds, and never while another tour scan is
            // running. _tourScanning is cleared in finally.
            if (!TourScanOn || _spawnInFlight || _tourScanning || DateTime.UtcNow < _nextTourScan) return;
            _nextTourScan = DateTime.UtcNow.AddSeconds(4);
            _tourScanning = true;
            Task.Run(() =>
            {
                try
                {
                    if (_spawnInFlight) return;
                    int myIdx = -1;
                    try { myIdx = _hook.Globals.PlayerVehicleIndex; } catch { }
                    if (myIdx < 0)
                    {
                        // With no player vehicle index, the course is cleared rather than left at
                        // an old value.
                        _cKurs = "";
                        return;
                    }
                    OmsiTTLine[] lines = _hook.Globals.TimeTableManager?.Lines;
                    string kurs = "";
                    if (lines != null)
                    {
                        // The search is bounded to 400 lines and 2000 tours per line. The outer
                        // loop ends as soon as a non-empty course name is found.
                        for (int li = 0; li < lines.Length && kurs.Length == 0 && li < 400; li++)
                        {
                            if (_spawnInFlight) break;
                            OmsiTTTour[] tours;
                            try { tours = lines[li].tours; } catch { continue; }
                            if (tours == null) continue;
                            for (int ti = 0; ti < tours.Length && ti < 2000; ti++)
                            {
                                int[] indizes;
                                string name;
                                try
                                {
                                    indizes = tours[ti].vehical_indizes;
                                    name = tours[ti].name;
                                }
                                catch { continue; }
                                if (indizes == null) continue;
                                if (Array.IndexOf(indizes, myIdx) >= 0)
                                {
                                    // A matching tour with a blank name does not end the search,
                                    // so a later tour with a real name can still win.
                                    kurs = (name ?? "").Trim();
                                    if (kurs.Length > 0) break;
                                }
                            }
                        }
                    }
                    // _cKurs is written once, at the end. If a spawn starts mid-scan, the loop
                    // breaks and whatever was found so far, possibly "", is stored.
                    _cKurs = kurs;
                }
                catch { }
                finally { _tourScanning = false; }
            });
        }

        private void ScanOwnTrailerThrottled(D3DVector mePos, int meKachel)
        {
            if (_spawnInFlight || _trailerScanning || DateTime.UtcNow < _nextTrailerScan) return;
            _nextTrailerScan = DateTime.UtcNow.AddSeconds(2);
            string tleaf = TrailerLeafOf(_cBusPath);
            // If the current bus has no trailer leaf, the trailer index is cleared at once and no
            // background scan starts.
            if (tleaf.Length == 0)
            {
                _drvTrailerIdx = -1;
                return;
            }
            _trailerScanning = true;
            // Grid coordinates and the known trailer index are copied before the task starts, so
            // the task works on one snapshot.
            int meGx = MyGx;
            int meGy = MyGy;
            int bekannt = _drvTrailerIdx;
            Task.Run(() =>
            {
                try
                {
                    if (_spawnInFlight) return;
                    int best = -1;
                    double bestD2 = 400; // Abstandsquadrat: hoechstens 20 m
                    // The known trailer is checked first. If it still has the trailer leaf and is
                    // within 20 m, it is kept, the failure counter is reset and the full scan is
                    // skipped.
                    if (bekannt >= 0 && bekannt != PlayerVehicleIndex)
                    {
                        try
                        {
                            OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(bekannt);
                            if (v != null && !v.IsNull && BusLeafOf(v).Equals(tleaf, StringComparison.OrdinalIgnoreCase))
                            {
                                OmsiPoint kachel = v.MyKachelPnt;
                                D3DVector pos = v.Position;
                                // Horizontal distance combines the tile difference times the tile
                                // size with the local x/z offsets, and height is ignored. For
                                // example, meGx=10, kachel.x=11, pos.x=2 and mePos.x=_kachelX−4
                                // give dx=6. With dz=8, d2 is 100, which is under 400, so the
                                // vehicle is about 10 m away.
                                double dx = (kachel.x - meGx) * _kachelX + pos.x - mePos.x;
                                double dz = (kachel.y - meGy) * _kachelZ + pos.z - mePos.z;
                                if (dx * dx + dz * dz < bestD2)
                                {
                                    _drvTrailerFails = 0;
                                    return;
                                }
                            }
                        }
                        catch { }
                    }
                    // A full pass over all Plaetze slots, excluding the player's own, keeps the
                    // nearest vehicle with the matching leaf that lies under 20 m.
                    for (int idx = 0; idx < Plaetze; idx++)
                    {
                        if (_spawnInFlight) break;
                        if (idx == PlayerVehicleIndex) continue;
                        try
                        {
                            OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(idx);
                            if (v == null || v.IsNull) continue;
                            if (!BusLeafOf(v).Equals(tleaf, StringComparison.OrdinalIgnoreCase)) continue;
                            OmsiPoint kachel = v.MyKachelPnt;
                            D3DVector pos = v.Position;
                            double dx = (kachel.x - meGx) * _kachelX + pos.x - mePos.x;
                            double dz = (kachel.y - meGy) * _kachelZ + pos.z - mePos.z;
                            double d2 = dx * dx + dz * dz;
                            if (d2 < bestD2)
                            {
                                bestD2 = d2;
                                best = idx;
                            }
                        }
                        catch { }
                    }
                    if (best >= 0)
                    {
                        _drvTrailerIdx = best;
                        _drvTrailerFails = 0;
                    }
                    else if (++_drvTrailerFails >= 3)
                    {
                        _drvTrailerIdx = -1;
                    }
                }
                catch { }
                finally { _trailerScanning = false; }
            });
        }

        private void ScanRepaintFileThrottled()
        {
            if (_spawnInFlight || _repaintScanning || DateTime.UtcNow < _nextRepaintScan) return;
            _nextRepaintScan = DateTime.UtcNow.AddSeconds(3);
            // Math.Round uses banker's rounding, so 2.6 gives 3 and 2.5 gives 2.
            int fs = (int)Math.Round(_cFarbSchema);
            if (fs > 0)
            {
                string busPfad = string.IsNullOrEmpty(_cBusPath) ? _busPath : _cBusPath;
                var map = ModelFsMap(busPfad);
                // The number of distinct schemes, or −1 when the model has no map, is used only in
                // the diagnostic text.
                int schemata = map != null ? map.Values.Distinct().Count() : -1;
                string ordner = KurzOrdner(busPfad);
                if (map != null)
                {
                    foreach (var kv in map)
                    {
                        // Only keys containing a dot, which are file names with an extension, are
                        // accepted. The first key whose scheme equals fs wins, and a hit returns
                        // without a background search.
                        if (kv.Value == fs && kv.Key.Contains('.'))
                        {
                            _cRepaintFile = kv.Key;
                            RepaintSendeWeg = "Index";
                            RepaintIndexDiag = $"fs={fs}/{schemata} \"{FarbschemaName(fs)}\" aus {ordner}";
                            return;
                        }
                    }
                }
                // If a positive scheme has no file in the map, control falls through to the
                // texture-manager search below. A negative fs goes there directly, without setting
                // this text.
                RepaintIndexDiag = $"fs={fs}/{schemata} OHNE TREFFER aus {ordner}";
            }
            else if (fs == 0)
            {
                _cRepaintFile = "";
                RepaintSendeWeg = "Grundlack";
                RepaintIndexDiag = "fs=0";
                return;
            }
            RepaintSendeWeg = "Suche";
            _repaintScanning = true;
            Task.Run(() =>
            {
                try
                {
                    if (_spawnInFlight) return;
                    // Up to 4000 loaded texture items are scanned. Only items with a non-zero
                    // width, a path containing "werbung" and, when set, the bus folder token are
                    // considered. The first main repaint among them wins.
                    var items = _hook.Globals.TextureMan.TextureItems;
                    int count = items.Count;
                    string gefunden = "";
                    string gefundenPfad = "";
                    for (int i = 0; i < count && i < 4000; i++)
                    {
                        if (_spawnInFlight) break;
                        OmsiTextureItem item;
                        try { item = items[i]; } catch { continue; }
                        if (item.size_x == 0) continue;
                        string pfadKlein = (item.path ?? "").ToLowerInvariant();
                        string nameGross = (item.justfilename ?? "").ToUpperInvariant();
                        if (!pfadKlein.Contains("werbung")) continue;
                        if (_busFolderToken.Length > 0 && !pfadKlein.Contains(_busFolderToken)) continue;
                        if (IsMainRepaint(nameGross))
                        {
                            gefunden = item.justfilename ?? "";
                            gefundenPfad = item.path ?? "";
                            break;
                        }
                    }
                    // The repaint file is overwritten even when nothing was found, while
                    // _cRepaintDir is updated only when a path was found.
                    _cRepaintFile = gefunden;
                    if (gefundenPfad.Length > 0)
                    {
                        try
                        {
                            string dir = Path.GetDirectoryName(gefundenPfad) ?? "";
                            // A relative directory is resolved against the folder of the game
                            // process's main executable.
                            if (!Path.IsPathRooted(dir))
                                dir = Path.Combine(Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "", dir);
                            _cRepaintDir = dir;
                        }
                        catch { }
                    }
                }
                catch { }
                finally { _repaintScanning = false; }
            });
        }

        private HashSet<string> LoadedMainRepaints()
        {
            // Uses the same filter as the repaint search but collects every match as an upper-case
            // name in a case-insensitive set. Unlike the search, it does not stop for spawns, and
            // it returns what it has gathered so far if a failure occurs.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var items = _hook.Globals.TextureMan.TextureItems;
                int count = items.Count;
                for (int i = 0; i < count && i < 4000; i++)
                {
                    OmsiTextureItem item;
                    try { item = items[i]; } catch { continue; }
                    if (item.size_x == 0) continue;
                    string pfadKlein = (item.path ?? "").ToLowerInvariant();
                    if (!pfadKlein.Contains("werbung")) continue;
                    if (_busFolderToken.Length > 0 && !pfadKlein.Contains(_busFolderToken)) continue;
                    string nameGross = (item.justfilename ?? "").ToUpperInvariant();
                    if (IsMainRepaint(nameGross)) result.Add(nameGross);
                }
            }
            catch { }
            return result;
        }

        private void SetAvatarFS(OmsiRoadVehicleInst v, float f)
        {
            // The two writes fail independently, so the refresh flag is still set when the scheme
            // write throws.
            try { v.FarbSchema = f; } catch { }
            try { v.ComplObjInst.RefreshSkins_Calc = true; } catch { }
        }

        private void RepaintInfoOnce(OmsiRoadVehicleInst me)
        {
            // The flag is set before the task starts, so the report is produced once even if the
            // task fails.
            if (_repaintInfoDone) return;
            _repaintInfoDone = true;
            Task.Run(() =>
            {
                try
                {
                    int ctc = -1;
                    try { ctc = me.RoadVehicle.CTC_FarbSchema; } catch { }
                    float cur = -1f;
                    try { cur = me.FarbSchema; } catch { }
                    int ctiCount = -1;
                    string ordnerListe = "";
                    try
                    {
                        string omsiDir = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "";
                        string texDir = Path.Combine(Path.GetDirectoryName(Path.Combine(omsiDir, _busPath)) ?? "", "texture");
                        // Tokens come from the bus file name, split on '_', space and '-', keeping
                        // parts of four or more characters in lower case. For example,
                        // "Model_Long-2A" gives "model" and "long".
                        string[] tokens = Path.GetFileNameWithoutExtension(_busLeaf).Split('_', ' ', '-')
                            .Where(t => t.Length >= 4)
                            .Select(t => t.ToLowerInvariant())
                            .ToArray();
                        if (Directory.Exists(texDir))
                        {
                            string[] ctis = Directory.GetFiles(texDir, "*.cti", SearchOption.AllDirectories);
                            ctiCount = ctis.Length;
                            var proOrdner = new Dictionary<string, int>();
                            int passend = 0;
                            foreach (string cti in ctis)
                            {
                                string ordner = Path.GetFileName(Path.GetDirectoryName(cti) ?? "");
                                proOrdner[ordner] = proOrdner.TryGetValue(ordner, out int n) ? n + 1 : 1;
                                string ordnerKlein = ordner.ToLowerInvariant();
                                // Counts the .cti files whose parent folder name contains any
                                // token. With no tokens, every file counts.
                                if (tokens.Length == 0 || tokens.Any(t => ordnerKlein.Contains(t))) passend++;
                            }
                            ordnerListe = string.Join(", ", proOrdner.Select(kv => kv.Key + "=" + kv.Value));
                            // For example, 5 matching files give a cap of 7, while 0 matching
                            // files among 3 files give Math.Max(3, 8) = 8.
                            _fsCap = passend > 0 ? passend + 2 : Math.Max(ctiCount, 8);
                        }
                    }
                    catch { }
                    int schemata = -1;
                    try
                    {
                        var map = ModelFsMap(_busPath);
                        if (map != null) schemata = map.Values.Distinct().Count();
                    }
                    catch { }
                    // A value of −1 in the status marks a value that could not be read.
                    RepaintStatus = $"CTC={ctc} cur={cur:F0} cti={ctiCount} Schemata={schemata} cap={_fsCap} [{ordnerListe}]";
                }
                catch (Exception ex) { RepaintStatus = "Info-Fehler: " + ex.Message; }
            });
        }

        // Diagnose der Hamburger Anzeige-/Zielvariablen
        private static string HamburgTore(OmsiRoadVehicleInst v)
        {
            // −9 marks a float that could not be read. If LW_start itself cannot be read, the
            // whole diagnostic is left out by returning "".
            float start = -9f, zuendung = -9f, almex = -9f, hamburg = -9f, zielNeu = -9f, zielAktuell = -9f, wechsel = -9f;
            try { start = v.GetVariable("LW_start"); } catch { return ""; }
            try { wechsel = v.GetVariable("LW_req_ziel_change"); } catch { }
            try { zuendung = v.GetVariable("elec_busbar_main_sw"); } catch { }
            try { almex = v.GetVariable("almex_ein"); } catch { }
            try { hamburg = v.GetVariable("almex_hamburg"); } catch { }
            try { zielNeu = v.GetVariable("ziel_neu"); } catch { }
            try { zielAktuell = v.GetVariable("ziel_aktuell"); } catch { }
            string showLinie = "", zeile2 = "", voll = "", reqLinie = "";
            try { showLinie = v.GetStringVariable("LW_show_linie") ?? ""; } catch { }
            try { zeile2 = v.GetStringVariable("LW_show_zeile2") ?? ""; } catch { }
            try { voll = v.GetStringVariable("LW_show_voll") ?? ""; } catch { }
            try { reqLinie = v.GetStringVariable("LW_req_linie") ?? ""; } catch { }
            return $"  HH[start={start:0} zuendung={zuendung:0} almex={almex:0} hamburg={hamburg:0} ziel={zielNeu:0}->{zielAktuell:0} wechsel={wechsel:0} linie='{showLinie.Trim()}'/'{reqLinie.Trim()}'"
                + $" voll='{voll.Trim()}' zeile='{zeile2.Trim()}']";
        }

        private void HamburgSchildern(Avatar a, OmsiRoadVehicleInst v, string line)
        {
            // The display mode is chosen once per avatar. It is 0 when the vehicle has no
            // "ziel_neu" variable, 2 when it also has "LW_req_ziel_change", and 1 otherwise. A
            // negative result from Platz is taken as absent.
            if (a.HhWeg < 0)
            {
                Dictionary<string, int> vars = v.RoadVehicle?.VarStrings?.IndexDictionary;
                a.HhWeg = Platz(vars, "ziel_neu") < 0 ? 0 : Platz(vars, "LW_req_ziel_change") >= 0 ? 2 : 1;
                if (a.HhWeg > 0)
                    MatrixWriteProbe = a.HhWeg == 2 ? "Hamburg[LED: ziel_neu + LW_req_linie]" : "Hamburg[EFAD: ziel_neu + linie_neu]";
            }
            if (a.HhWeg == 0)
            {
                // Mode 0 only sets the destination index through MatSetz and never writes a line.
                if (a.ZielIdx >= 0) MatSetz(a, v, AV.ZielAktuell, a.ZielIdx);
                return;
            }
            if (a.ZielIdx >= 0)
            {
                // The destination index is written on every call whenever it is known, before the
                // line is compared.
                try { v.SetVariable("ziel_neu", (float)a.ZielIdx); } catch { }
            }
            string ist = "";
            try { ist = v.GetStringVariable(a.HhWeg == 2 ? "LW_show_linie" : "linie_aktuell") ?? ""; } catch { }
            string soll = line.Trim();
            // Mode 2 keeps at most three characters, so "1234" becomes "123".
            if (a.HhWeg == 2 && soll.Length > 3) soll = soll.Substring(0, 3);
            // '#' counts as a blank in the displayed line, so "12#" matches "12" and nothing is
            // written.
            if (ist.Replace('#', ' ').Trim() == soll) return;
            try
            {
                // Mode 2 pads the requested line to 30 characters; mode 1 writes it unpadded to a
                // different variable.
                if (a.HhWeg == 2)
                    v.SetStringVariable("LW_req_linie", soll.PadRight(30));
                else
                    v.SetStringVariable("linie_neu", soll);
                MatrixWriteProbe = "Hamburg[Linie geschrieben]";
            }
            catch (Exception ex)
            {
                MatrixWriteProbe = "Hamburg[Linie nicht schreibbar: " + ex.GetBaseException().GetType().Name + "]";
                // Only a failed line write falls back to the trigger route.
                LinieUeberAusloeser(a, v, soll);
            }
        }

        private void LinieUeberAusloeser(Avatar a, OmsiRoadVehicleInst v, string soll)
        {
            // If SetLineTo cannot be written, the method stops before touching the target index or
            // the trigger.
            try { v.SetStringVariable("SetLineTo", soll); }
            catch (Exception ex)
            {
                MatrixWriteProbe = "Hamburg[weder LW_req_linie noch SetLineTo schreibbar: " + ex.GetBaseException().GetType().Name + "]";
                return;
            }
            if (a.ZielIdx >= 0)
            {
                try { v.SetVariable("AI_target_index", (float)a.ZielIdx); } catch { }
            }
            try
            {
                // The trigger fires after the line and target index have been written, so it sees
                // both values.
                v.SetTrigger("ai_scheduled_settarget", true);
                MatrixWriteProbe = "Hamburg[Linie ueber Ausloeser: SetLineTo + ai_scheduled_settarget]";
            }
            catch (Exception ex)
            {
                MatrixWriteProbe = "Hamburg[Ausloeser fehlgeschlagen: " + ex.GetBaseException().GetType().Name + "]";
            }
        }

        private void TriggerRepaint(Avatar a, OmsiRoadVehicleInst v, string targetFile)
        {
            string datei = (targetFile ?? "").ToUpperInvariant();
            string soll = datei.Length > 0 ? datei : "(GRUNDLACK)";
            // Including the trailer index means that a new trailer is repainted even when the file
            // is unchanged. For example, "lack3.dds" with trailer 7 gives "LACK3.DDS" and
            // "LACK3.DDS@7".
            string sollAnhaenger = soll + "@" + a.TrailerIndex;
            bool busNeu = a.AppliedRepaint != soll;
            bool anhaengerNeu = a.TrailerIndex >= 0 && a.AppliedRepaintTrailer != sollAnhaenger;
            if (!busNeu && !anhaengerNeu) return;
            int fs = -1;
            if (datei.Length > 0)
            {
                string stamm = Path.GetFileNameWithoutExtension(datei);
                var map = ModelFsMap(a.BusPath);
                // The model's own map is searched first, by full file name and then by name
                // without extension. The shared _fsMap is searched only after that, under _fsGate.
                if (map != null && (map.TryGetValue(datei, out int idx) || map.TryGetValue(stamm, out idx)))
                    fs = idx;
                if (fs < 0)
                {
                    lock (_fsGate)
                    {
                        if (_fsMap.TryGetValue(datei, out int gemerkt) || _fsMap.TryGetValue(stamm, out gemerkt))
                            fs = gemerkt;
                    }
                }
            }
            bool treffer = fs >= 0;
            // An unknown file falls back to scheme 0, the base paint, and is reported as such in
            // RepaintStatus.
            if (!treffer) fs = 0;
            if (busNeu)
            {
                SetAvatarFS(v, fs);
                // The bus marker is stored even if the scheme write inside SetAvatarFS failed
                // silently.
                a.AppliedRepaint = soll;
            }
            if (anhaengerNeu)
            {
                OmsiRoadVehicleInst trailer = a.TrailerInst;
                // The trailer marker is stored only when a trailer instance exists, so a missing
                // trailer is tried again on the next call.
                if (trailer != null && !trailer.IsNull)
                {
                    SetAvatarFS(trailer, fs);
                    a.AppliedRepaintTrailer = sollAnhaenger;
                }
            }
            RepaintStatus = treffer
                ? $"{datei}->FS{fs}"
                : datei.Length == 0
                    ? "kein Lack gemeldet -> Grundlack (" + a.BusLeaf + ")"
                    : datei + " nicht in Tabelle (" + a.BusLeaf + ") -> Grundlack";
        }

        // Name des Modellordners (vorletzter Pfadteil)
        private static string KurzOrdner(string busPfad)
        {
            // Both slash types count as separators. For example, "Vehicles/MyBus/model.bus" gives
            // "MyBus", and a path with no separator is returned unchanged.
            string pfad = busPfad ?? "";
            string[] teile = pfad.Replace('/', '\\').Split('\\');
            if (teile.Length < 2) return pfad;
            return teile[teile.Length - 2];
        }
    }
}
