/*
 * Keeps remote players' avatars inside OMSI vehicles, one pass per call of ApplyPlayers.
 * ApplyPlayersIntern walks every BusState in turn. It drops players whose map core differs from
 * the own one, read by ReadMapNameOnce and compared through KartenKern. It then resolves the bus
 * file, finds or spawns a vehicle index, re-verifies that index once a second, and finally writes
 * position, repaint, matrix and trailer state. The _avatars dictionary is the shared state:
 * DropPlayers and the release paths empty it, and InvalidateInstCaches forces re-verification.
 * Teil and Max record the slowest time per phase until TeileLesenUndLoeschen reports and zeroes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using OmsiHook;
using JalbeRo.Native;

namespace JalbeRo;

/* ------------------------------------------------------------------ */
/*  OMSI-Bridge: haelt die Avatare in den Bussen                        */
/* ------------------------------------------------------------------ */

public sealed partial class Bridge
{
    /// <summary>true = die global.cfg der eigenen Karte enthaelt den Abschnitt [worldcoordinates].</summary>
    public bool WeltKoordinaten { get; private set; }

    /// <summary>Liest den Kartennamen einmal aus dem Kartenpfad und prueft die global.cfg
    /// auf Weltkoordinaten.</summary>
    private void ReadMapNameOnce()
    {
        // Once a map name has been set, the parsing never runs again. An empty map filename leaves
        // _cMapName empty, so a later call tries again.
        if (_cMapName.Length > 0) return;
        // Every failure inside is swallowed. If it happens after _cMapName was assigned, the early
        // return above stops any retry, and WeltKoordinaten keeps its old value.
        try
        {
            string mapPath = _hook.Globals.Map.Filename ?? "";
            if (mapPath.Length == 0) return;
            // Backslashes throughout, so Path.GetDirectoryName splits the Windows-style path the
            // same way whichever separator OMSI delivered.
            mapPath = mapPath.Replace('/', '\\');
            string dir1 = Path.GetDirectoryName(mapPath) ?? "";
            string leaf = Path.GetFileName(dir1);
            // The map name is the folder that holds the file, e.g. a path ending
            // "\maps\Grundorf\x.cfg" gives "Grundorf". Only when that folder name is empty does
            // the file name without extension stand in.
            _cMapName  = leaf.Length > 0 ? leaf : Path.GetFileNameWithoutExtension(mapPath);
            string heilerKern = _cMapName;
            string dir2 = Path.GetDirectoryName(dir1) ?? "";
            // dir2 is the folder above the map folder. KarteHeilen gets the folder one level
            // higher still, plus the map name. If it returns a different core, the global.cfg of
            // the same file name inside dir2\<core> is checked instead of the original path.
            if(dir2.Length>0)
                heilerKern = KachelMass.KarteHeilen(
                    Path.GetDirectoryName(dir2) ?? "", _cMapName);
            // bei geheiltem Kartennamen die Datei im geheilten Ordner pruefen
            WeltKoordinaten = GlobalcfgWeltKoordinaten(
                heilerKern == _cMapName ? mapPath : Path.Combine(dir2, heilerKern, Path.GetFileName(mapPath)));
        }
        catch { }
    }

    /// <summary>Steht die Schalter-Zeile in der global.cfg einer Karte?</summary>
    internal static bool GlobalcfgWeltKoordinaten(string globalCfg)
    {
        // A missing file and any read or decode error all give false, so a map without its config
        // simply counts as having no world coordinates.
        try
        {
            if (!File.Exists(globalCfg)) return false;
            // UTF-16 mit BOM, sonst ANSI
            byte[] roh = File.ReadAllBytes(globalCfg);
            // FF FE is the UTF-16 little-endian byte order mark. Only then is the rest, after
            // those two bytes, decoded as UTF-16LE. Every other file is read as Latin-1, one char
            // per byte.
            string text = roh.Length >= 2 && roh[0] == 0xFF && roh[1] == 0xFE
                ? Encoding.Unicode.GetString(roh, 2, roh.Length - 2)
                : Encoding.Latin1.GetString(roh);
            // Dropping CR makes CRLF and LF files split alike. A line matches only when, trimmed,
            // it is exactly the section header ignoring case, so "  [WorldCoordinates] " counts
            // but "[worldcoordinates] x" does not.
            foreach (string zeile in text.Replace("\r", "").Split('\n'))
                if (zeile.Trim().Equals("[worldcoordinates]", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Fremder Kartenordner? Nur solange wir selbst schon eine Karte kennen –
    /// waehrend des Einladens ist das Feld kurz noch leer, da fehlt hier jeder Massstab.</summary>
    private bool FremdeKarte(string fremd)
    {
        string f = (fremd ?? "").Trim();
        // An empty foreign name, or an own map not yet known while loading, counts as the same
        // map, so no avatar is released in that window.
        if (f.Length == 0 || _cMapName.Length == 0) return false;
        // beidseits auf den Familienkern gekuerzt vergleichen
        if (KartenKern(f).Equals(KartenKern(_cMapName), StringComparison.OrdinalIgnoreCase)) return false;
        // Remembered as a side effect of the check, for display elsewhere; only a true result
        // writes it.
        AndereKarte = f;
        return true;
    }

    /// <summary>Kartenordner -> Familienkern: entfernt ein vorangestelltes "HB_nnnn_", ein
    /// angehaengtes "PATREON" und einen angehaengten Wochentag-Zusatz, so lange, bis sich
    /// nichts mehr aendert. Versionen derselben Karte gelten so nicht als Fremdkarte.</summary>
    public static string KartenKern(string map)
    {
        string s = map.Trim();
        string vorher;
        // Repeats until one pass changes nothing or the name is gone. The loop is needed for
        // stacked endings such as "Grundorf_PATREON_Sa". The first pass cannot strip PATREON
        // because the name ends in "_Sa"; it only removes "_Sa". The second pass then removes
        // "_PATREON", leaving "Grundorf".
        do
        {
            vorher = s;
            // Datum vorn:                                "HB_0215_…"
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^HB_\d{4}_", "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Zusatz hinten:                             "…_PATREON"
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[ _-]?PATREON$", "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Wochentag nur als Endung mit Trenner
            s = System.Text.RegularExpressions.Regex.Replace(s,
                    @"[ _-](Mo-?Fr|Mo-?Sa|Mo-?So|Sa-?So|Sa|So|Samstag|Sonntag|Werktag|Ferien)$", "",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Strips separators left behind by the removals, and any trailing ones the input had.
            s = s.TrimEnd(' ', '_', '-');
        } while (s != vorher && s.Length > 0);
        // Can be empty, e.g. "HB_0215_" is removed whole; the Length test above then stops the
        // loop.
        return s;
    }

    /// <summary>Blinker-Diagnose-Schreiber. Einmalig werden alle Public-Variablen des Busses gelistet
    /// (Name->Index) und die mit blink/warn/indic/signal/fahrtricht/flash/turn gemerkt; danach jede
    /// Runde die Werte dieser Treffer in BlinkerDump. So finden wir den richtigen Namen/Index.</summary>
    private void UpdateBlinkerDump(OmsiRoadVehicleInst me)
    {
        // The name scan only happens while the list is null. After that, each call only reads the
        // values of the stored hits.
        if (_blinkerVars == null)
        {
            _blinkerVars = new List<(int, string)>();
            // The null-conditional chain turns a missing vehicle or VarStrings into a null
            // dictionary, which is reported as "VarStrings null".
            var idx = ((OmsiComplMapObj)me.RoadVehicle)?.VarStrings?.IndexDictionary;
            string[] key = { "blink", "warn", "indic", "signal", "fahrtricht", "flash", "turn" };
            if (idx != null)
            {
                foreach (var kv in idx)
                {
                    string n = (kv.Key ?? "").ToLowerInvariant();
                    // The name is lowercased and the keys are lowercase, so matching ignores case.
                    // The break adds each variable at most once, e.g. "turn_signal" is stored
                    // under its first matching key only.
                    foreach (var k in key) if (n.Contains(k)) { _blinkerVars.Add((kv.Value, kv.Key)); break; }
                }
                // Gesamt-Inventar als Diagnose
                AllVars = $"vars={idx.Count}: " + string.Join(" | ", idx.Keys);
            }
            else AllVars = "VarStrings null";
        }
        // An empty list stays empty, so every later call reports "keine Treffer" without scanning
        // again.
        if (_blinkerVars.Count == 0) { BlinkerDump = "keine Treffer"; return; }

        // The dictionary value paired with each name is used directly as the index into
        // PublicVars.
        MemArrayPtr<float> pv = ((OmsiComplMapObjInst)me).PublicVars;
        StringBuilder sb = new StringBuilder();
        foreach (var (off, name) in _blinkerVars)
        {
            float v = 0;
            // A failing read shows up as 0 rather than stopping the dump.
            try { v = pv[off]; } catch { }
            // "0.#" prints at most one decimal, e.g. 1.25 becomes "1.3" and 2 becomes "2".
            sb.Append(name).Append('=').Append(v.ToString("0.#")).Append("  ");
        }
        BlinkerDump = sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Erzwingt beim naechsten Takt die Pruefung aller Avatar- und Trailer-Indizes.
    /// </summary>
    private void InvalidateInstCaches()
    {
        // MinValue makes the UtcNow >= NextVerify test pass on the next pass, so every avatar's
        // index is re-checked at once.
        foreach (var av in _avatars.Values)
        {
            av.NextVerify = DateTime.MinValue;
            av.NextTrailerVerify = DateTime.MinValue;
        }
    }

    /// <summary>Abschnittszeit: gibt die Millisekunden seit dem letzten Aufruf und zählt neu.</summary>
    private double Teil()
    {
        // The time since the last Restart. ApplyPlayersIntern restarts the watch first, so each
        // Teil call measures just the phase since the previous one.
        double ms = _teilUhr.Elapsed.TotalMilliseconds;
        _teilUhr.Restart();
        return ms;
    }

    /// <summary>Laengste Abschnittszeit im Zaehler einsortieren.</summary>
    private static void Max(ref double feld, double wert)
    {
        // Keeps the peak since the counters were last zeroed.
        if (wert > feld) feld = wert;
    }

    /// <summary>
    /// Liest die groebsten Teilzeiten der letzten Takte und setzt sie zurueck.
    /// </summary>
    public string TeileLesenUndLoeschen()
    {
        // F0 rounds each peak to whole milliseconds.
        string text = $"Teile[verst {TVerstecken:F0} besch {TBeschaffen:F0} pruef {TPruefen:F0} " +
                      $"kachel {TKachel:F0} pos {TApply:F0} repaint {TRepaint:F0} matrix {TMatrix:F0} " +
                      $"trailer {TTrailer:F0} raeder {TRaeder:F0} schilder {TSchilder:F0} sonst {TSonst:F0}]";
        // Zeroed only after the text is built, so each call reports the peaks since the previous
        // call.
        TVerstecken = TBeschaffen = TPruefen = TKachel = TApply =
            TRepaint = TMatrix = TTrailer = TRaeder = TSonst = TSchilder = 0;
        return text;
    }

    public void ApplyPlayers(List<BusState> players)
    {
        // Times the whole pass, including SchilderRechnen.
        _applyUhr.Restart();
        // SchilderRechnen is skipped while RiegelSteht() holds. It has its own stopwatch because
        // Teil's watch belongs to the player loop.
        try { ApplyPlayersIntern(players); if (!RiegelSteht()) { var sUhr = Stopwatch.StartNew(); SchilderRechnen(); Max(ref TSchilder, sUhr.Elapsed.TotalMilliseconds); } }
        finally
        {
            // laengste Gesamtzeit merken
            double ms = _applyUhr.Elapsed.TotalMilliseconds;
            // This sits in finally, so a pass that throws still counts toward the longest total
            // time.
            if (ms > ApplyMaxMs) ApplyMaxMs = ms;
        }
    }

    private void ApplyPlayersIntern(List<BusState> players)
    {
        // Restarted so the first Teil measures only the hiding steps below.
        _teilUhr.Restart();
        NachversteckenAbarbeiten();
        VorratStillhalten();
        Max(ref TVerstecken, Teil());
        // While the lock holds, the hiding work above still runs, but no player is handled.
        if (RiegelSteht()) return;
        foreach (var b in players)
        {
            // The avatar is freed and forgotten. _begruesst is not cleared here, so coming back to
            // the same map does not greet again.
            if (FremdeKarte(b.MapName))
            {
                // Auf anderer Karte: hier nichts bauen, einen vorhandenen Avatar freigeben.
                if (_avatars.TryGetValue(b.PlayerId, out Avatar fort))
                {
                    ReleaseAvatar(fort.Index, fort.TrailerIndex, fort.BusLeaf);
                    _avatars.Remove(b.PlayerId);
                }
                // SpawnState holds a single line, so the last player processed in a pass decides
                // its text.
                SpawnState = $"{(b.Name ?? "").Trim()}: fährt eine andere Karte " +
                             $"({(b.MapName ?? "").Trim()}) – wird nicht gebaut";
                continue;
            }
            // Runs for every player on the same map, before the avatar lookup.
            KachelVomMitspieler(b);
            // A new avatar starts with the sender's name. Afterwards only a non-empty, different
            // name replaces it.
            if (!_avatars.TryGetValue(b.PlayerId, out Avatar av))
                _avatars[b.PlayerId] = av = new Avatar { Name = b.Name };
            else if (b.Name.Length > 0 && av.Name != b.Name) av.Name = b.Name;
            // A null Betrieb is stored as "", so the inequality above does not fire on every pass.
            if (av.Betrieb != b.Betrieb) av.Betrieb = b.Betrieb ?? "";
            // neoOMSI wins when both flags are set.
            string spiel = b.NeoOmsi ? "neoOMSI" : b.OpenOmsi ? "openOMSI" : "";
            if (av.Spiel != spiel) av.Spiel = spiel;
            // Flag bit 16 marks a ghost following a recorded AI car, which needs no bus path. Bit
            // 1 is passed to ResolveBus as istFrontal.
            bool kiAuto     = (b.Flags & 16u) != 0;   // Ghost folgt einem aufgezeichneten KI-Auto
            bool istFrontal = (b.Flags & 1u) != 0;

            // Sitzt er ueberhaupt in einem Bus? Ohne nichts bauen.
            if (!kiAuto && string.IsNullOrWhiteSpace(b.BusPath))
            {
                // The avatar entry stays, but the vehicle is freed and every cached index is
                // reset, so a later bus starts from scratch.
                if (av.Index >= 0)
                {
                    ReleaseAvatar(av.Index, av.TrailerIndex, av.BusLeaf);
                    av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
                    av.TrailerIndex = -1; av.TrailerInst = null; av.TrailerInstIdx = -1;
                    av.LightIdx = null; av.DoorIdx = null;
                    av.ForceRewrite();
                }
                // The message is held back while a spawn is running.
                if (!av.Spawning) SpawnState = av.Name + ": sitzt in keinem Bus – nichts zu bauen";
                continue;
            }

            // An AI-car ghost whose path cannot be resolved is skipped for this pass, and its
            // existing avatar is left as it is.
            string busPath = kiAuto ? KiAutoPfad(b.BusPath ?? "")
                                    : ResolveBus(b.BusPath ?? "", istFrontal);
            if (kiAuto && busPath.Length == 0) continue;

            // Leichter-Stufe zuruecksetzen, wenn ein anderer Bus beschafft wird.
            if (!kiAuto && LeichterZuruecksetzen(av.Leichter, av.LeichterFuer, busPath))
            { av.Leichter = 0; av.SpawnFehler = 0; av.MadeVehicles = 0; }
            // LeichterFuer is recorded only at level 0, before LeichtereFassung swaps busPath. It
            // therefore keeps the unreduced path that LeichterZuruecksetzen compares against.
            if (!kiAuto && av.Leichter == 0) av.LeichterFuer = busPath;

            if (!kiAuto && av.Leichter > 0) busPath = LeichtereFassung(busPath, av.Leichter);

            // The greeting below fires only when _begruesst.Add succeeds, i.e. once per id until
            // DropPlayers removes it. Exceptions in the handler are ignored.
            av.IstKiAuto = kiAuto;
            // Erstmals gesehen: Begruessung melden.
            if (!kiAuto && _begruesst.Add(b.PlayerId))
                try { MitspielerNeu?.Invoke((b.Name ?? "").Trim()); } catch { }

            // Hat der Mitspieler den Bus gewechselt?
            string leaf = LeafOf(busPath);
            // A bus change is detected by the file leaf, ignoring case. This also fires while
            // BusLeaf differs from a freshly resolved leaf.
            if (!leaf.Equals(av.BusLeaf, StringComparison.OrdinalIgnoreCase))
            {
                // Only an existing build with a known leaf is released. Without a previous leaf
                // there is nothing to free.
                if (av.Index >= 0 && av.BusLeaf.Length > 0)
                {
                    ReleaseAvatar(av.Index, av.TrailerIndex, av.BusLeaf);   // bewusst – alter Bau wird beerdigt
                    av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
                    av.LightIdx = null; av.DoorIdx = null;
                    av.ForceRewrite();
                }
                av.BusPath = busPath;
                av.BusLeaf = leaf;
                // Named AI variants take the AI path, e.g. "X_KI.bus", "MAN_KI_NL.bus" and
                // "KI_Solo.bus". "Kiosk.bus" does not, because each pattern needs the underscore.
                av.IsAi = leaf.EndsWith("_AI.bus", StringComparison.OrdinalIgnoreCase)
                       || leaf.EndsWith("_KI.bus", StringComparison.OrdinalIgnoreCase)
                       || leaf.IndexOf("_KI_", StringComparison.OrdinalIgnoreCase) >= 0   // Mitte
                       || leaf.StartsWith("KI_", StringComparison.OrdinalIgnoreCase)       // ohne Marke vorn
                       || leaf.StartsWith("MB_KI_", StringComparison.OrdinalIgnoreCase);
                // AI-car ghosts never use the AI-bus path, whatever their file is called.
                if (kiAuto) av.IsAi = false;
                // Cleared so the AI check runs again for the new bus.
                av.AiGeprueft = false;
                // The trailer is derived from the bus file; AI-car ghosts get none. All trailer
                // state is reset along with it.
                av.TrailerLeaf = kiAuto ? "" : TrailerLeafOf(busPath);
                av.TrailerIndex = -1; av.TrailerInst = null; av.TrailerInstIdx = -1; av.TrailerScanFails = 0;
            }

            // Without a vehicle index, the avatar is either found again or spawned; it is never
            // written in the same pass.
            if (av.Index < 0)
            {
                if (av.BusLeaf.Length == 0 && string.IsNullOrEmpty(b.BusPath))
                { SpawnState = av.Name + ": sitzt in keinem Bus – nichts zu bauen"; continue; }
                // A player judged too far away gets nothing built, and the time is booked to
                // TBeschaffen.
                if (ZuWeit(av, b)) { Max(ref TBeschaffen, Teil()); continue; }

                // Re-finding is tried only after a vehicle was made once, not during a spawn, and
                // not before NextFind.
                if (av.MadeVehicles > 0 && !av.Spawning && DateTime.UtcNow >= av.NextFind)
                {
                    int found = FindOurBus(b, -1, av, out bool nachBitten);
                    if (found >= 0)
                    {
                        av.Index = found; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
                        _resteSchmutzig = true;
                        // Resets the search backoff, so a later loss starts again with a
                        // one-second pause.
                        av.FindPause = 1.0; av.FindCursor = 0; av.FindGesehen = 0; av.NextTry = DateTime.MinValue;
                        SpawnState = $"Bus wiedergefunden ({found})";
                        continue;
                    }
                    // After a real search miss the pause doubles up to SpawnWarteSek: 1 becomes 2,
                    // then 4, then 8 seconds. If no search step ran at all, NextFind is cleared so
                    // the next pass tries at once.
                    if (nachBitten)           // Suchschritt wurde versucht, der Bus war nicht drin
                    {
                        av.FindPause = Math.Min(av.FindPause * 2, SpawnWarteSek);
                        av.NextFind  = DateTime.UtcNow.AddSeconds(av.FindPause);
                    }
                    else av.NextFind = DateTime.MinValue;   // es lief gar nichts -> ohne Pause weiter
                }

                // A failed find still falls through to here, so a spawn can start in the same
                // pass.
                if (!SpawnErlaubt(av, b)) { Max(ref TBeschaffen, Teil()); continue; }
                // The loop moves on right after. The avatar is only written once a later pass sees
                // its Index set.
                EnsureSpawn(av);
                Max(ref TBeschaffen, Teil());
                continue;
            }
            Max(ref TBeschaffen, Teil());

            // Mitspieler weit weg gesprungen: Avatar neu beschaffen.
            if (!ImUmzug && _lastLocal.HasValue
                     && Abstand(_lastLocal.Value, b) > 4000)
            {
                // Reached when the player is more than 4000 units (as Abstand measures) from the
                // last local position and no move is in progress. The avatar is freed and
                // re-obtained near the new spot.
                ReleaseAvatar(av.Index, av.TrailerIndex, av.BusLeaf);
                av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
                av.TrailerIndex = -1; av.TrailerInst = null; av.TrailerInstIdx = -1;
                av.WartetSeit = DateTime.MinValue; av.ForceRewrite();
                continue;
            }
            // The avatar must never drive the own vehicle. The index is dropped and a new attempt
            // waits six seconds.
            if (av.Index == PlayerVehicleIndex)   // zweiter RPC fand am Start schon eigenen Bus
            { av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
              av.NextTry = DateTime.UtcNow.AddSeconds(6); SpawnState = "RPC gab eigenes Fahrzeug – neuer Versuch"; continue; }

            try
            {
                // The cached instance is re-fetched when there is none, its memory reads as null,
                // or it was cached for another index.
                if (av.Inst == null || av.Inst.IsNull || av.InstIdx != av.Index)
                { av.Inst = _hook.GetRoadVehicleInst(av.Index); av.InstIdx = av.Index; }
                OmsiRoadVehicleInst me = av.Inst;
                // A null instance drops the index and allows an immediate new attempt.
                if (me == null || me.IsNull) { av.Index = -1; av.Inst = null; av.InstIdx = -1;
                    av.HasWritten = false; av.NextTry = DateTime.MinValue; continue; }

                // Stimmt der Index noch? OMSI kann ihn inzwischen neu vergeben haben.
                if (av.BusLeaf.Length > 0 && DateTime.UtcNow >= av.NextVerify)
                {
                    // The index is checked at most once per second per avatar.
                    av.NextVerify = DateTime.UtcNow.AddSeconds(1);
                    // The expected leaf is the default, so a failed or empty read counts as a
                    // match. Only a successfully read, different leaf means OMSI gave the index to
                    // another vehicle.
                    string vorschaetz = av.BusLeaf;   // bis gelesen ist: nichts sagt Fremdbelegung
                    try { vorschaetz = BusLeafOf(me); } catch { }   // nichts gelesen sagt nichts
                    if (vorschaetz.Length > 0 && !vorschaetz.Equals(av.BusLeaf, StringComparison.OrdinalIgnoreCase))
                    {
                        // Everything is reset, trailer included, and NextTry is cleared so the bus
                        // is obtained again without delay.
                        av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
                        av.TrailerIndex = -1; av.TrailerInst = null; av.TrailerInstIdx = -1; av.TrailerScanFails = 0;
                        av.NextTry = DateTime.MinValue;
                        LastProblem = "Index war fremdbelegt (OMSI hat umindiziert) – Bus wird neu beschafft.";
                        Max(ref TPruefen, Teil());
                        continue;
                    }
                }
                Max(ref TPruefen, Teil());

                // Kachel des Avatars
                int avKachelX = 0, avKachelY = 0;
                // If reading the tile fails, the tile stays 0/0, which Ortung then receives.
                try { var cp = me.MyKachelPnt; avKachelX = cp.x; avKachelY = cp.y; }
                catch { }
                Max(ref TKachel, Teil());

                BusState ziel = b;
                float absX = 0, absZ = 0, posX = 0, posZ = 0;
                try
                {
                    // The absolute and in-tile positions are read only for the AbsDiag text.
                    D3DMatrix here = me.AbsPosition_ThreadFree;
                    D3DVector abs = here.Position;
                    D3DVector pos = me.Position;
                    absX = abs.x; absZ = abs.z;
                    posX = pos.x; posZ = pos.z;                  // Kachel-interne Meter
                }
                catch { }
                // Cleared before each Ortung call for this avatar.
                AvatarOrtung = false;
                (ziel.X, ziel.Z) = Ortung(b, avKachelX, avKachelY);
                if (!av.IstKiAuto)
                    AbsDiag = $"Abs[weltfest={(AbsWeltfest == null ? "?" : AbsWeltfest == true ? "ja" : "NEIN")} " +
                              $"ich={_cAbsX:F0}/{_cAbsZ:F0} er={b.AbsX:F0}/{b.AbsZ:F0} " +
                              $"avatar={absX:F0}/{absZ:F0} in Kachel {posX:F0}/{posZ:F0} -> Ziel {ziel.X:F0}/{ziel.Z:F0}]";
                // Ghost of an AI car: nahe is true when the target, computed against the local
                // player's tile, lies within 250 units of the local position. The test uses
                // squares: an offset of 150/200 gives 62500, which is not below 62500, so it is
                // not near.
                if(av.IstKiAuto)
                {
                    bool nahe=false;
                    if(_lastLocal is{} me0){
                        var (sx,sz)=Ortung(b,me0.Gx,me0.Gy);
                        double ex=(double)sx-me0.X, ez=(double)sz-me0.Z;
                        nahe=ex*ex+ez*ez<250.0*250.0;}
                    av.ApplyKiAuto(me,ziel,nahe);
                    Max(ref TApply, Teil());
                    // AI-car ghosts skip repaint, matrix, trailer and every readback below.
                    continue;
                }
                // Position first, then repaint, matrix and trailer. Each step is timed into its
                // own counter.
                av.Apply(me, ziel);
                Max(ref TApply, Teil());
                TriggerRepaint(av, me, b.RepaintFile ?? "");
                Max(ref TRepaint, Teil());
                TriggerMatrix(av, me, b);
                Max(ref TMatrix, Teil());
                TriggerTrailer(av, me, b);
                Max(ref TTrailer, Teil());

                // Only for the first avatar, and only with DoorSelbst == 1. A failed read leaves
                // -1 in the text.
                if (av.Index == _firstAvatarIndex && av.DoorSelbst == 1)
                {
                    float akuSt = -1, bAkuSt = -1, akuTk = -1;
                    try { akuSt = ((OmsiComplMapObjInst)me).GetVariable("elec_busbar_main"); }  catch { }
                    try { bAkuSt = ((OmsiComplMapObjInst)me).GetVariable("bremse_p_tank03"); } catch { }
                    try { akuTk = ((OmsiComplMapObjInst)me).GetVariable("Velocity"); }    catch { }
                    // The tank value is divided by 1000 for the kPa label.
                    TuerTor = $"TuerTor[strom={akuSt:F0} luft={bAkuSt / 1000f:F0}kPa tempo={akuTk:F1}]";
                }

                // Trailer-Diagnose
                if (av.TrailerLeaf.Length > 0)
                {
                    bool zug = (b.Flags & 1u) != 0;
                    bool anHoeL = false;
                    // Counts as visible only with a valid index, a non-null instance and
                    // Visible_Logical set. Read errors leave it invisible.
                    try { anHoeL = av.TrailerIndex >= 0 && av.TrailerInst is { IsNull:false }
                        && av.TrailerInst.Visible_Logical; } catch { }
                    float fOld=-1,fOlt=-1;
                    try{ fOld=me.FarbSchema; }catch{}
                    try{ if(av.TrailerInst!=null && !av.TrailerInst.IsNull) fOlt=av.TrailerInst.FarbSchema; }catch{}
                    TrailerDiag = $"Trailer[leaf={av.TrailerLeaf} idx={av.TrailerIndex} flag={(zug ? 1 : 0)} sichtbar={(anHoeL ? 1 : 0)} Farbe={fOld:F0}/{fOlt:F0}]";
                }

                // Rueckmessung am ersten Avatar, hoechstens einmal je Sekunde
                if (DateTime.UtcNow >= _nextReadback.AddSeconds(2)) _messZuletzt = -1;
                // _messZuletzt is -1 once two seconds pass beyond _nextReadback; otherwise only a
                // higher index than the last measured qualifies. For avatars 3 and 7 after a
                // reset, 3 is measured and 7 then takes over _firstAvatarIndex in the same pass,
                // but it waits for its own readback.
                if (av.Index > _messZuletzt || _firstAvatarIndex < 0)
                {
                    _firstAvatarIndex = av.Index;
                    try
                    {
                        var kp = me.MyKachelPnt;
                        AvGx = kp.x; AvGy = kp.y;
                        AvKachel = me.Kachel;
                        var avPos = me.Position;
                        AvX = avPos.x; AvZ = avPos.z;
                    }
                    catch { }
                    try { AvatarFarb = me.FarbSchema; } catch { }

                    // The detailed readback runs at most once per second.
                    if (DateTime.UtcNow >= _nextReadback)
                    {
                        _nextReadback = DateTime.UtcNow.AddSeconds(1);
                        _messZuletzt = av.Index;
                        var ci = (OmsiComplMapObjInst)me;

                        float aiWert = -1, strom = -1;
                        // The sentinels -1 and -9 mark failed reads. rg is shown only when its
                        // read succeeded.
                        try { aiWert = ci.GetVariable("AI"); } catch { }
                        try { strom = ci.GetVariable("elec_busbar_main"); } catch { }
                        float ibisZiel = -9, matrixZiel = -9, matrixUhr = -9, rgZiel = -9, ibisLinie = -9;
                        try { ibisZiel = ci.GetVariable("IBIS_TerminusIndex"); } catch { }
                        try { matrixZiel = ci.GetVariable("Matrix_TerminusIndex"); } catch { }
                        try { matrixUhr = ci.GetVariable("Matrix_Timer"); } catch { }
                        try { rgZiel = ci.GetVariable("rg_IBIS_TerminusIndex"); } catch { }
                        try { ibisLinie = ci.GetVariable("IBIS_Linie_Complex"); } catch { }
                        float matrixLinie = -9, ibisTyp = -9;
                        try { matrixLinie = ci.GetVariable("Matrix_Linie_Complex"); } catch { }
                        try { ibisTyp = ci.GetVariable("in_ibis_type"); } catch { }
                        string linieText = "?", terminusText = "?";
                        // A failed string read shows "-", and a null string shows nothing.
                        try { linieText = ci.GetStringVariable("Matrix_Linie") ?? ""; } catch { linieText = "-"; }
                        try { terminusText = ci.GetStringVariable("Matrix_TerminusL1") ?? ""; } catch { terminusText = "-"; }
                        AvatarReadback = linieText + " / " + terminusText
                            + $" ai={aiWert:0} strom={strom:0}"
                            + $" ibis={ibisZiel:0}->matrix={matrixZiel:0} uhr={matrixUhr:0.0}"
                            + (rgZiel > -9f ? $" rg={rgZiel:0}" : "")
                            + $" linie={ibisLinie:0}->{matrixLinie:0} typ={ibisTyp:0} bus={av.BusLeaf}";

                        int hofIdx = -1, zielIdx = -1, hofAnzahl = -1;
                        string zielText = "";
                        try { hofIdx = me.MyHOF; } catch { }
                        try { zielIdx = me.Target_Index_Int; } catch { }
                        try { zielText = me.Target_Int_String ?? ""; } catch { }
                        try { hofAnzahl = me.RoadVehicle.Hoefe?.Length ?? -1; } catch { }
                        string hofName = HofName(me, hofIdx);
                        // The driver's own Hof and target fields (_drv…) sit next to the avatar's,
                        // so a mismatch is visible in one line.
                        MatrixDiag = $"Matrix[Fahrer Hof{_drvHof}/{_drvHofCount}\"{_drvHofName}\" tgt{_drvTgtIdx}\"{_drvTgtStr}\" | " +
                                     $"Avatar Hof{hofIdx}/{hofAnzahl}\"{hofName}\" tgt{zielIdx}\"{zielText}\"]"
                                     + HamburgTore(me)
                                     + (MatrixWriteProbe.Length > 1 ? "  " + MatrixWriteProbe : "");

                        float gang = -9, rueck = -9, brems = -9, brake = -9, fern = -9;
                        try { gang = ci.GetVariable("antrieb_getr_gangwahl"); } catch { }
                        try { rueck = ci.GetVariable("lights_rueckfahr"); } catch { }
                        try { brems = ci.GetVariable("lights_brems"); } catch { }
                        try { brake = ci.GetVariable("brake"); } catch { }
                        try { fern = ci.GetVariable("lights_fern"); } catch { }
                        AvatarLightDiag = $"AvLicht[gang={gang:F0} rueck={rueck:F1} brems={brems:F1} brake={brake:F2} fern={fern:F1} " +
                                          $"weg={(av.IsAi ? "ai" : "normal")}{(av.AiVerworfen ? " (KI-Name ohne AI-Eingaenge)" : "")} | " +
                                          $"send gang={b.Abbl:F0} brake={b.BrakePedal:F2}]";

                        float tuer0 = -9, tuerUnter0 = -9, tuerZiel01 = -9, tuerZiel0 = -9, tuerSpeed = -9;
                        try { tuer0 = ci.GetVariable("door0"); } catch { }
                        try { tuerUnter0 = ci.GetVariable("door_0"); } catch { }
                        try
                        {
                            int[] zielIdxe = av.DoorTargetIdx;
                            // The stored door index is used on PublicVars directly, and only when
                            // its first entry is not negative.
                            if (zielIdxe != null && zielIdxe[0] >= 0) tuerZiel01 = ci.PublicVars[zielIdxe[0]];
                        }
                        catch { }
                        try { tuerZiel0 = ci.GetVariable("doortarget0"); } catch { }
                        try
                        {
                            int[] speedIdxe = av.DoorSpeedIdx;
                            if (speedIdxe != null && speedIdxe[0] >= 0) tuerSpeed = ci.PublicVars[speedIdxe[0]];
                        }
                        catch { }
                        TuerDiag = $"Tuer[selbst={av.DoorSelbst} door0={tuer0:F2} door_0={tuerUnter0:F2} ziel01={tuerZiel01:F0} " +
                                   $"ziel0={tuerZiel0:F0} speed={tuerSpeed:F2} | send={b.Door0:F2}/{b.Door1:F2}/{b.Door2:F2}]";
                    }
                }
            }
            catch (Exception e)
            {
                // Any write failure drops the index, so the avatar is found or spawned again next
                // pass. Trailer fields are not touched here.
                LastProblem = "Schreiben fehlgeschlagen: " + e.Message;
                av.Index = -1; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
            }
            // Passes that left through continue never reach this, so TSonst only covers avatars
            // that ran to the end.
            Max(ref TSonst, Teil());
        }
    }

    /// <summary>Den Avatar eines KI-Autos unsichtbar schalten.</summary>
    public void KiAvatarVerstecken(uint id)
    {
        // Nothing happens without an avatar or a vehicle index.
        if (!_avatars.TryGetValue(id, out Avatar av) || av.Index < 0) return;
        try {
            // The instance is refreshed the same way as in ApplyPlayersIntern.
            OmsiRoadVehicleInst me = av.Inst;
            if (me == null || me.IsNull || av.InstIdx != av.Index)
            { me = _hook.GetRoadVehicleInst(av.Index); av.Inst = me; av.InstIdx = av.Index; }
            if (me != null && !me.IsNull)
            {
                // Both the logical and the render-thread visibility flags are cleared. Errors are
                // swallowed.
                me.Visible_Logical = false;
                me.Visible_Logical_RenderThread = false;
            }
        } catch { }
    }

    /// <summary>Fahrersicht-Wachhund: sendet nach dem Bau zu festen Zeitpunkten die Fahrersicht
    /// erneut und schreibt den Verlauf mit.</summary>
    private async Task SichtWache(Stopwatch uhr)
    {
        // Does nothing unless Fahrersicht.An is set.
        if (!Fahrersicht.An) return;
        var verlauf = new StringBuilder();
        try
        {
            // The targets are milliseconds on the passed stopwatch, so targets already passed fire
            // at once. At 3000 ms, 1200 and 2500 fire back to back, then it waits 1000 ms for
            // 4000.
            foreach (int ziel in new[] { 1200, 2500, 4000, 6000 })
            {
                int warten = (int)(ziel - uhr.ElapsedMilliseconds);
                if (warten > 0) await Task.Delay(warten);
                string was = Fahrersicht.Zurueck(150);
                verlauf.Append($" {uhr.ElapsedMilliseconds}ms {was};");
            }
        }
        catch (Exception e) { verlauf.Append(" Fehler: " + e.Message); }
        // The log line names _kameraQuelle, or "nichts" when it is empty.
        KameraDiag += " Sicht[F1 4x gesendet]";
        Mitschreiben?.Invoke("Ansicht: nach dem Bau Fahrersicht-Taste gesendet -" + verlauf
            + " (Messung sagte " + (_kameraQuelle.Length > 0 ? _kameraQuelle : "nichts") + ", unzuverlaessig)");
    }

    // ---------------------------------------------------------- sonstiges

    public void DropPlayers(List<uint> ids)
    {
        foreach (uint id in ids)
        {
            // Der Container stirbt mit dem Mitfahrer (wer freigibt, beerdigt).
            if (_avatars.TryGetValue(id, out Avatar av))
                ReleaseAvatar(av.Index, av.TrailerIndex, av.BusLeaf);
            // The id is removed even when it had no avatar. Clearing _begruesst means a rejoining
            // player is greeted again.
            _avatars.Remove(id);
            _begruesst.Remove(id);
        }
        // With no avatars left, the status texts are reset.
        if (_avatars.Count == 0) { SpawnState = "–"; LastProblem = ""; }
    }

    /// <summary>Eigenschaft in Typ ODER Basistyp nachschlagen.</summary>
    private static PropertyInfo? FindProp(Type t, string name)
    {
        // Walks up the base chain with DeclaredOnly, so each type is asked only for its own public
        // or non-public property. The most derived declaration wins, and a hidden base property
        // does not make GetProperty ambiguous.
        for (Type? cur = t; cur != null; cur = cur.BaseType)
        {
            PropertyInfo? p = cur.GetProperty(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null) return p;
        }
        // null when no type in the chain declares the name.
        return null;
    }
}
