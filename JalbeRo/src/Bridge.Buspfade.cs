/*
 * Takes the bus file paths that other players report and resolves them to files that really exist
 * in the local OMSI installation. It also finds the vehicle slot that holds a given avatar's
 * spawned bus, and projects other drivers' name plates onto the screen. ResolveBus works in
 * stages. It normalizes the path and applies substitutes, then tries AI variants from KiVarianten
 * (checked for their trailer via TrailerLeafOf), then the file itself, then twin paths and the
 * closest file in the twin's folder, then a single other Vehicles folder, and finally a default
 * bus. The caches _busResolve, _kiAutoPfade, _trailerLeafCache and _kupplungCache are locked on
 * themselves and keyed by normalized paths. FindOurBus scans vehicle slots in time-bounded rounds
 * through Durchlauf and keeps its cursor in the avatar between calls. SchilderRechnen checks the
 * camera matrices against the reported camera position before it turns avatar positions into Tafel
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using System.Collections.Concurrent;
using OmsiHook;

namespace JalbeRo
{
    /// Stellt die gemeinsame Fahrt an OMSI eine Brücke: holt die vom Server empfangenen
    /// Positionen anderer Busse auf die Karte und liest den eigenen Bus aus.
    public sealed partial class Bridge
    {
        // ---- Buspfade und Ersatzbusse --------

        /// Liefert aus einem absoluten Buspfad den relativen ab "Vehicles\".
        private static string NormalizeBusPath(string p)
        {
            // Null or empty input gives "", which ResolveBus treats as "no bus" and answers with
            // the default bus.
            if (string.IsNullOrEmpty(p)) return "";
            // Both separators are unified to backslashes so the "Vehicles\" search and all later
            // comparisons see one form.
            p = p.Replace('/', '\\');
            // Everything before the first "Vehicles\" is dropped, so "C:/OMSI
            // 2/Vehicles/MAN/a.bus" becomes "Vehicles\MAN\a.bus"; a path without that segment is
            // kept whole.
            int i = p.IndexOf("Vehicles\\", StringComparison.OrdinalIgnoreCase);
            if (i >= 0) p = p.Substring(i);
            return NachDemDateiende(p);
        }

        /// <summary>Schneidet alles hinter einer Buspfad-Endung ab (".bus") - sonst haelt OMSI die ganze Zeile fuer den Dateinamen.</summary>
        private static string NachDemDateiende(string p)
        {
            // The last ".bus" counts. For "Vehicles\X\a.bus 12" it sits at index 12, and 12 + 4 =
            // 16 is below the length 19, so the result is the first 16 characters,
            // "Vehicles\X\a.bus". If ".bus" is missing or already ends the string, the input comes
            // back unchanged.
            int i = p.LastIndexOf(".bus", StringComparison.OrdinalIgnoreCase);
            return (i < 0 || i + 4 >= p.Length) ? p : p.Substring(0, i + 4);
        }

        /// Ersatzweise den anderen Bus eines Zwillingspaars nehmen - gleiche Datei unter anderem
        /// Namen oder derselbe Bus in einem anderen Ordner.
        public static IEnumerable<string> Zwillingspfade(string busRel)
        {
            // First pass, file twins: an entry matches when one of the two strings ends with the
            // other, and every other member of that pair is yielded. The method is lazy, so
            // ResolveBus stops enumerating at its first hit.
            foreach (string[] paar in _dateiZwillinge)
            foreach (string eine in paar)
                if (busRel.EndsWith(eine, StringComparison.OrdinalIgnoreCase) || eine.EndsWith(busRel, StringComparison.OrdinalIgnoreCase))
                    foreach (string h in paar) if (!h.Equals(eine, StringComparison.OrdinalIgnoreCase)) yield return h;
            // Second pass, folder twins: a member must occur as a whole segment "\name\". Only its
            // first occurrence is replaced by each other member, so "Vehicles\A\x.bus" with the
            // pair {A, B} yields "Vehicles\B\x.bus".
            foreach (string[] paar in _ordnerZwillinge)
            foreach (string eine in paar)
            {
                string marke = "\\" + eine + "\\";
                int i = busRel.IndexOf(marke, StringComparison.OrdinalIgnoreCase);
                if (i >= 0) foreach (string h in paar)
                    if (!h.Equals(eine, StringComparison.OrdinalIgnoreCase)) yield return busRel.Substring(0, i) + "\\" + h + "\\" + busRel.Substring(i + marke.Length);
            }
        }

        /// <summary>Pfad der KI-Version zu einem Bus, falls genau der bei OMSI liegt. Wird pro Bus EINMAL nachgesehen (kostet sonst Millisekunden pro Plausi-Takt).</summary>
        private string KiAutoPfad(string wanted)
        {
            // Normalizing first lets different absolute spellings of the same bus share one cache
            // entry.
            wanted = NormalizeBusPath(wanted);
            if (wanted.Length == 0) return "";
            // The lookup and the disk check happen under the same lock, so concurrent callers
            // check a bus on disk only once.
            lock (_kiAutoPfade)
            {
                // A cached "" means the file was checked and is not there.
                string alt; if (_kiAutoPfade.TryGetValue(wanted, out alt)) return alt;
                string omsi = "";
                // The OMSI folder is taken from the main module of the hooked process; any failure
                // while reading it leaves "".
                try { omsi = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? ""; } catch { }
                // This early return stores nothing, so a later call can retry once the process can
                // be read.
                if (omsi.Length == 0) return "";
                // No variants are tried here: the normalized path itself is returned if it exists
                // under the OMSI folder, otherwise "".
                string ki = File.Exists(Path.Combine(omsi, wanted)) ? wanted : "";
                _kiAutoPfade[wanted] = ki;
                return ki;
            }
        }

        /// Leistungsstufe auf einen leichteren Bus herunterziehen (Stufe 0 = Original).
        /// Stufe 1 = die KI-Version des Busses, die von OMSI ohnehin mitgeladen wird.
        /// Stufe 2 = der Standardbus.
        private string LeichtereFassung(string busRel, int stufe)
        {
            // Stage 0 or below, or an empty path, returns the input unchanged.
            if (stufe <= 0 || busRel.Length == 0) return busRel;
            // Stage 2 and above go straight to the default bus without touching the disk.
            if (stufe >= 2) return DefaultBus;
            string root = "";
            try { root = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? ""; } catch { }
            // Without a known OMSI folder the original path is kept.
            if (root.Length == 0) return busRel;
            // Candidates are tried in the order KiVarianten returns them. The first one that
            // exists and whose trailer also exists wins.
            foreach (string ki in KiVarianten(busRel))
                if (File.Exists(Path.Combine(root, ki)))
                {
                    // Ohne ihren Nachlaeufer taugt die KI-Fassung nichts - dann die naechste versuchen.
                    string trail = TrailerLeafOf(ki);
                    // An empty leaf means the AI file has no [couple_back] section and stands on
                    // its own.
                    if (trail.Length > 0)
                    {
                        // The trailer leaf is looked up in the AI file's own folder.
                        string dir = Path.GetDirectoryName(ki) ?? "";
                        if (!File.Exists(Path.Combine(root, dir, trail))) continue;
                    }
                    return ki;
                }
            // Nichts Kleineres vorhanden: den Standardbus zeigen.
            return DefaultBus;
        }

        /// <summary>Sucht zum gewuenschten Bus die Datei, die in dieser OMSI-Installation wirklich geladen werden kann.</summary>
        private string ResolveBus(string wanted, bool gelenk = false)
        {
            wanted = NormalizeBusPath(wanted);
            // An empty path returns the default for the requested kind and is not cached.
            if (wanted.Length == 0) return gelenk ? DefaultGelenkBus : DefaultBus;
            string fallback = gelenk ? DefaultGelenkBus : DefaultBus;
            // The substitute table replaces both the wanted path and its fallback on an exact,
            // case-insensitive match; only the first matching entry applies.
            foreach (var (gesucht, ersatz, ersatzFallback) in _busSubstitutes)
                if (wanted.Equals(gesucht, StringComparison.OrdinalIgnoreCase))
                { wanted = ersatz; fallback = ersatzFallback; break; }
            // The key carries the articulated flag because the same path can resolve differently
            // per kind: the fallbacks differ and NaechsteImOrdner filters by trailer. So
            // "G|Vehicles\X\a.bus" and "S|Vehicles\X\a.bus" are separate entries.
            string key = (gelenk ? "G|" : "S|") + wanted;
            // The whole search runs under the lock, so disk checks for different buses run one
            // after another; a cached key returns at once.
            lock (_busResolve)
            {
                if (_busResolve.TryGetValue(key, out string cached)) return cached;
                string root = "";
                try { root = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? ""; }
                catch { }
                // If the OMSI folder is unknown, the fallback is returned without caching, so the
                // search runs again once the folder can be read.
                if (root.Length == 0) return fallback;
                string chosen = fallback;
                try
                {
                    bool gefunden = false;
                    // AI variants come first in economy mode, or when AI avatars are on and the
                    // bus does not lie in a folder listed as preferring the drivable version.
                    if (SparBetrieb || (KiAvatarsOn && !FahrbarBevorzugt(wanted))) foreach (string ki in KiVarianten(wanted))
                            if (File.Exists(Path.Combine(root, ki)))
                            {
                                string trail = TrailerLeafOf(ki);
                                if (trail.Length > 0)
                                {
                                    string dir = Path.GetDirectoryName(ki) ?? "";
                                    if (!File.Exists(Path.Combine(root, dir, trail)))
                                    { BusDiag = "KI-Fassung '" + ki + "' uebersprungen: ihr Nachlaeufer '" + trail + "' fehlt"; continue; }
                                }
                                chosen = ki;
                                gefunden = true;
                                break;
                            }
                    // Umgekehrt: eine Datei, die nur KI-tauglich ist, ist im LINIENSPIEL unsichtbar.
                    if (!gefunden && NurAlsKiSpawnbar(wanted)) { _busResolve[key] = fallback; return fallback; }
                    // Second stage: the requested file itself.
                    if (!gefunden && File.Exists(Path.Combine(root, wanted))) { chosen = wanted; gefunden = true; }
                    if (!gefunden)
                        // Zwillingsordner durchgehen: wer den gewuenschten Bus nicht hat,
                        // bekommt den Zwilling.
                        foreach (string zw in Zwillingspfade(wanted))
                        {
                            if (SparBetrieb || (KiAvatarsOn && !FahrbarBevorzugt(zw))) foreach (string ki in KiVarianten(zw))
                                    if (File.Exists(Path.Combine(root, ki)) && (TrailerLeafOf(ki).Length == 0 || File.Exists(Path.Combine(root, Path.GetDirectoryName(ki) ?? "", TrailerLeafOf(ki))))) { chosen = ki; gefunden = true; break; }
                            // An AI variant found for this twin ends the twin loop.
                            if (gefunden) break;
                            if (!NurAlsKiSpawnbar(zw) && File.Exists(Path.Combine(root, zw))) { chosen = zw; gefunden = true; break; }
                            {
                                // Reached only when the twin file was not taken, because a hit on
                                // the previous line breaks out first. A neighbour in the twin's
                                // folder needs at least six shared leading characters.
                                string kn = NaechsteImOrdner(root, zw, gelenk);
                                if (kn.Length > 0)
                                {
                                    chosen = kn;
                                    gefunden = true;
                                    BusDiag = "Zwillingsordner ohne diese Datei: '" + wanted + "' -> '" + kn + "'";
                                    break;
                                }
                            }
                        }
                    // Dritte Stufe: liegt dieselbe Datei in genau einem anderen Ordner von
                    // Vehicles\, ist das fast immer die gemeinte Fassung.
                    if (!gefunden)
                    {
                        List<string> alleOrdner = AndereOrdnerMitDieserDatei(root, wanted);
                        // Exactly one other folder is accepted unless it is AI-only. Several
                        // folders are only reported in BusDiag, and the result stays at the
                        // fallback.
                        if (alleOrdner.Count == 1 && !NurAlsKiSpawnbar(alleOrdner[0]))
                        { chosen = alleOrdner[0]; gefunden = true; BusDiag = "Bus unter anderem Ordnernamen gefunden: '" + wanted + "' -> '" + alleOrdner[0] + "'"; }
                        else if (alleOrdner.Count > 1) BusDiag = "Ersatzbus: '" + Path.GetFileName(wanted) + "' liegt in " + alleOrdner.Count + " Ordnern - welcher gemeint ist, laesst sich nicht sagen";
                    }
                    // A fallback is reported only when it differs from what was wanted. A
                    // successful search clears the message.
                    if (chosen == fallback && !wanted.Equals(fallback, StringComparison.OrdinalIgnoreCase))
                        BusDiag = "Ersatzbus: '" + wanted + "' hier nicht vorhanden";
                    else if (gefunden) BusDiag = "";
                }
                catch { }
                // The result is cached even when it is the fallback or an exception cut the search
                // short, so later calls with the same key skip all disk checks.
                _busResolve[key] = chosen;
                return chosen;
            }
        }

        /// <summary>Alle anderen Ordner in Vehicles\, in denen eine Datei gleichen Namens liegt, alphabetisch sortiert.</summary>
        internal static List<string> AndereOrdnerMitDieserDatei(string root, string busRel)
        {
            List<string> ergebnis = new List<string>();
            string datei = Path.GetFileName(busRel);
            // A path without a file name gives an empty list.
            if (datei.Length == 0) return ergebnis;
            // The bus's own folder is the last segment of its directory ("Vehicles\MAN\a.bus"
            // gives "MAN"); that folder is skipped below.
            string eigener = Path.GetFileName(Path.GetDirectoryName(busRel) ?? "");
            try
            {
                string vehicles = Path.Combine(root, "Vehicles");
                if (!Directory.Exists(vehicles)) return ergebnis;
                // Only direct subfolders of Vehicles are checked, not nested ones.
                foreach (string ordner in Directory.GetDirectories(vehicles))
                {
                    string name = Path.GetFileName(ordner);
                    if (name.Equals(eigener, StringComparison.OrdinalIgnoreCase)) continue;
                    // Results use the same relative "Vehicles\folder\file" form that
                    // NormalizeBusPath produces.
                    if (File.Exists(Path.Combine(ordner, datei))) ergebnis.Add("Vehicles\\" + name + "\\" + datei);
                }
            }
            catch { }
            // Sorting makes the count and the first element independent of directory enumeration
            // order.
            ergebnis.Sort(StringComparer.OrdinalIgnoreCase);
            return ergebnis;
        }

        /// <summary>
        /// True when any name in _fahrbarBevorzugt appears as an inner segment "\name\" or as the
        /// leading segment of the path.
        /// </summary>
        private static bool FahrbarBevorzugt(string busRel)
        {
            foreach (string o in _fahrbarBevorzugt)
                if (busRel.IndexOf("\\" + o + "\\", StringComparison.OrdinalIgnoreCase) >= 0
                    || busRel.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Same segment match as FahrbarBevorzugt, against _nurAlsKi.
        /// </summary>
        private static bool NurAlsKiSpawnbar(string busRel)
        {
            foreach (string o in _nurAlsKi)
                if (busRel.IndexOf("\\" + o + "\\", StringComparison.OrdinalIgnoreCase) >= 0
                    || busRel.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Same segment match, against _nichtAlsKi; KiVarianten returns no candidates for such
        /// paths.
        /// </summary>
        private static bool NieAlsKi(string busRel)
        {
            foreach (string o in _nichtAlsKi)
                if (busRel.IndexOf("\\" + o + "\\", StringComparison.OrdinalIgnoreCase) >= 0
                    || busRel.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// Naechstverwandte Busdatei im selben Ordner: laengster gemeinsamer Namensanfang, gleiche Bauart (Gelenk oder nicht).
        internal static string NaechsteImOrdner(string root, string vorbildRel, bool gelenk)
        {
            // Builds the relative result path from the folder and the leaf.
            string rel(string ordnerRel, string blatt)
            {
                return Path.Combine(ordnerRel, blatt);
            }
            try
            {
                string ordnerRel = Path.GetDirectoryName(vorbildRel) ?? "";
                string ordner = Path.Combine(root, ordnerRel);
                // A path without a folder, or a folder missing on disk, gives "".
                if (ordnerRel.Length == 0 || !Directory.Exists(ordner)) return "";
                // The name is lower-cased and stripped of its extension, so the prefix comparison
                // ignores case.
                string vorbild = Path.GetFileNameWithoutExtension(vorbildRel).ToLowerInvariant();
                string beste = "";
                int bestLang = 0;
                foreach (string datei in Directory.EnumerateFiles(ordner, "*.bus"))
                {
                    string leaf = Path.GetFileName(datei);
                    if (leaf.IndexOf("_trail", StringComparison.OrdinalIgnoreCase) >= 0) continue; // der Nachlaeufer ist nie ein Nachbar
                    // HatNachlaeufer reads every candidate file from disk; only files whose
                    // trailer presence matches the requested kind are kept.
                    if (HatNachlaeufer(datei) != gelenk) continue;
                    string k = Path.GetFileNameWithoutExtension(leaf).ToLowerInvariant();
                    int gemeinsam = 0;
                    while (gemeinsam < k.Length && gemeinsam < vorbild.Length && k[gemeinsam] == vorbild[gemeinsam]) gemeinsam++;
                    // Strictly greater keeps the first of several equally long matches in
                    // enumeration order.
                    if (gemeinsam > bestLang) { bestLang = gemeinsam; beste = rel(ordnerRel, leaf); }
                }
                // For example, "citaro_g_2007" against "citaro_g_2012" shares "citaro_g_20", which
                // is 11 characters, so the match is accepted. "man_nl" against "man_sd" shares 4
                // characters and gives "".
                return bestLang >= 6 ? beste : ""; // muss schon deutlich dieselbe Fassung sein
            }
            catch { return ""; }
        }

        private static bool HatNachlaeufer(string vollerPfad)
        {
            try
            {
                // Lines are read lazily, and reading stops at the first "[couple_back]"; an
                // unreadable file counts as having no trailer.
                foreach (string raw in File.ReadLines(vollerPfad))
                    if (raw.Trim().Equals("[couple_back]", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Builds candidate names only and does not touch the disk. The order of the returned array
        /// is the try order used by LeichtereFassung and ResolveBus.
        /// </summary>
        private static string[] KiVarianten(string busRel)
        {
            if (busRel.Length == 0) return Array.Empty<string>();
            if (NieAlsKi(busRel)) return Array.Empty<string>();
            int slash = busRel.LastIndexOf('\\');
            // A path without any backslash has no folder and gets no candidates.
            if (slash < 0) return Array.Empty<string>();
            string ordner = busRel.Substring(0, slash);
            string file = busRel.Substring(slash + 1);
            // A folder ending in _KI already holds AI versions.
            if (ordner.EndsWith("_KI", StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>(); // schon KI
            if (!file.EndsWith(".bus", StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>();
            // File names already in AI form get no further variants.
            if (file.EndsWith("_AI.bus", StringComparison.OrdinalIgnoreCase) || file.EndsWith("_KI.bus", StringComparison.OrdinalIgnoreCase)
                || file.IndexOf("_KI_", StringComparison.OrdinalIgnoreCase) >= 0
                || file.StartsWith("KI_", StringComparison.OrdinalIgnoreCase)
                || file.StartsWith("MB_KI_", StringComparison.OrdinalIgnoreCase)) return Array.Empty<string>(); // ist schon KI
            var cands = new List<string>(8);
            // Ein Praefix "ibisplus_" wird abgetrennt; "MB_C2_"-Busse haben ihre KI-Fassung
            // als "MB_KI_C2_...", mit und ohne dieses Praefix davor.
            string datJetzt = file;
            string vorn = "";
            // "ibisplus_" is 9 characters long, so both substrings split exactly at its end.
            if (datJetzt.StartsWith("ibisplus_", StringComparison.OrdinalIgnoreCase))
            { vorn = datJetzt.Substring(0, 9); datJetzt = datJetzt.Substring(9); }
            if (datJetzt.StartsWith("MB_C2_", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(3) drops "MB_", so "MB_C2_XY.bus" becomes "MB_KI_C2_XY.bus".
                string kiKopf = "MB_KI_" + datJetzt.Substring(3);
                if (vorn.Length > 0) cands.Add(ordner + "\\" + vorn + kiKopf);
                cands.Add(ordner + "\\" + kiKopf);
            }
            // The stem is the name without the 4-character ".bus".
            string stamm = datJetzt.Substring(0, datJetzt.Length - 4);
            cands.Add(ordner + "\\KI_" + stamm + ".bus");     // vorn angesetzt ("KI_asgas.bus")
            // For "asgas_x.bus" in "Vehicles\Y" this yields, in order: "KI_asgas_x.bus",
            // "KI_asgas.bus", "asgas_KI.bus", "asgas_x_KI.bus", "asgas_x_AI.bus", and last
            // "Vehicles\Y_KI\asgas_x_AI.bus".
            int letzter = stamm.LastIndexOf('_');
            if (letzter > 0)                                   // ohne den letzten "_"-Teil
            {
                string links = stamm.Substring(0, letzter);
                cands.Add(ordner + "\\KI_" + links + ".bus");
                cands.Add(ordner + "\\" + links + "_KI.bus");
            }
            cands.Add(ordner + "\\" + stamm + "_KI.bus");     // hinten angehaengt
            cands.Add(ordner + "\\" + stamm + "_AI.bus");     // _AI statt _KI
            // Gelenkteile: "_KI" hinter "_main" bzw. "_trail" einschieben, wenn danach noch etwas folgt.
            foreach (string stein in new[] { "_main", "_trail" })
            {
                // "bus_main_v2" gives "bus_main_KI_v2.bus". When "_main" ends the stem, nothing is
                // added, because the plain "_KI" suffix above already covers that case.
                int mitte = stamm.LastIndexOf(stein, StringComparison.OrdinalIgnoreCase);
                if (mitte >= 0 && mitte + stein.Length < stamm.Length)
                    cands.Add(ordner + "\\" + stamm.Insert(mitte + stein.Length, "_KI") + ".bus");
            }
            // Zuletzt: ein eigener KI-Ordner neben dem Original ("<ordner>_KI\<name>_AI.bus").
            cands.Add(ordner + "_KI\\" + file.Substring(0, file.Length - 4) + "_AI.bus");
            return cands.ToArray();
        }

        /// <summary>Abstand zwischen der Kupplung am Hauptbus und der Tafel am Nachlaeufer, in Metern.</summary>
        private float KupplungsAbstand(string mainBusRel, string trailerLeaf)
        {
            // The key combines both parts because the distance depends on the main file and on the
            // trailer.
            string key = mainBusRel + "|" + trailerLeaf;
            // The lock covers only the cache access; the file reads run outside it.
            lock (_kupplungCache) { if (_kupplungCache.TryGetValue(key, out float alt)) return alt; }
            // 9 m is used when neither file yields a number.
            float wert = 9f; // Fallback, wenn die Dateien nichts hergeben
            try
            {
                string omsi = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "";
                // The trailer file is looked up in the main bus's folder.
                string mainDir = Path.GetDirectoryName(Path.Combine(omsi, NormalizeBusPath(mainBusRel))) ?? "";
                float hinten = ZahlNachMarke(Path.Combine(omsi, NormalizeBusPath(mainBusRel)), "[coupling_back]");
                float vorne = ZahlNachMarke(Path.Combine(mainDir, trailerLeaf), "[coupling_front]");
                // Absolute values are added, so -5.2 behind and 3.1 in front give 8.3 m. Only when
                // both values are zero does 9 m stay.
                if (hinten != 0f || vorne != 0f) wert = Math.Abs(hinten) + Math.Abs(vorne);
            }
            catch { }
            // The fallback is cached too, so missing files are not read again for this pair.
            lock (_kupplungCache) _kupplungCache[key] = wert;
            return wert;
        }

        /// <summary>
        /// Returns the second number found within the 11 lines after the first matching marker.
        /// Blank lines are skipped but still use up that window, and a section header or any
        /// non-number stops the search. For "[coupling_back]", "0", "-5.2" the result is -5.2. A
        /// missing file, marker or number gives 0.
        /// </summary>
        private static float ZahlNachMarke(string datei, string marke)
        {
            try
            {
                if (!File.Exists(datei)) return 0f;
                string[] zeilen = File.ReadAllLines(datei);
                for (int i = 0; i < zeilen.Length; i++)
                {
                    if (!zeilen[i].Trim().Equals(marke, StringComparison.OrdinalIgnoreCase)) continue;
                    int zahlen = 0;
                    for (int j = i + 1; j < zeilen.Length && j < i + 12; j++)
                    {
                        string z = zeilen[j].Trim();
                        if (z.Length == 0) continue;
                        // The invariant culture makes "." the decimal separator whatever the
                        // system locale is.
                        if (z.StartsWith("[") || !float.TryParse(z, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) break;
                        // Die zweite Zahl nach der Marke ist der gesuchte Wert.
                        if (++zahlen == 2) return v;
                    }
                    // Only the first occurrence of the marker is examined.
                    break;
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>Liest aus der .bus-Datei, welcher Nachlaeufer hinten dranhängt (Zeile nach "[couple_back]").</summary>
        private string TrailerLeafOf(string busRel)
        {
            // Normalizing first lets absolute and relative spellings share one cache entry.
            busRel = NormalizeBusPath(busRel);
            if (busRel.Length == 0) return "";
            // Only the cache access is locked; the file is read outside the lock.
            lock (_trailerLeafCache)
            {
                if (_trailerLeafCache.TryGetValue(busRel, out string cached)) return cached;
            }
            string leaf = "";
            try
            {
                string root = Path.GetDirectoryName(_hook.OmsiProcess?.MainModule?.FileName ?? "") ?? "";
                string full = Path.Combine(root, busRel);
                if (File.Exists(full))
                {
                    string[] lines = File.ReadAllLines(full);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (!lines[i].Trim().Equals("[couple_back]", StringComparison.OrdinalIgnoreCase)) continue;
                        // The first non-empty line after the marker is taken as the trailer
                        // reference.
                        for (int j = i + 1; j < lines.Length; j++)
                        {
                            string nxt = lines[j].Trim();
                            if (nxt.Length == 0) continue;
                            // Slashes are unified before LeafOf takes the file part.
                            leaf = LeafOf(nxt.Replace('/', '\\'));
                            break;
                        }
                        break;
                    }
                }
            }
            catch { }
            // "" is cached as well, so a bus without a trailer is not read again.
            lock (_trailerLeafCache) _trailerLeafCache[busRel] = leaf;
            return leaf;
        }

        /// <summary>Steht der eigene Bus (unter 0,5 m/s)?</summary>
        private bool EigenerBusSteht()
        {
            // StehtUnter is the speed threshold; the absolute value makes reversing count as
            // moving.
            if (_lastLocal is BusState e) return Math.Abs(e.Speed) < StehtUnter;
            // Without a known own state the bus counts as standing, so nothing is held back.
            return true; // ohne Messung nichts aufhalten
        }

        /// Wartet ein KI-Auto mit dem Spawnen, bis der eigene Bus steht?
        internal static bool AutoWartetAufHalt(bool istKiAuto, bool ersterSchonDa, bool steht) =>
            istKiAuto && ersterSchonDa && !steht;

        /// Ist der Spawn gefunden? Der Hauptbus muss da sein (oder irgendein Bus ab der zweiten Runde),
        /// und ein erwarteter Nachlaeufer auch - oder der Hauptbus ist schon seit drei Runden da.
        internal static bool SpawnFundFertig(bool hauptDa, bool irgendeinBusDa, bool trailerErwartet, bool trailerDa, int runde, int hauptSeitRunde) =>
            ((hauptDa || (irgendeinBusDa && runde >= 2))
            && ((!trailerErwartet || trailerDa) || (hauptSeitRunde >= 0 && runde - hauptSeitRunde >= 3)));

        /// <summary>
        /// A spawn goes ahead when nothing has been spawned yet, when the own bus stands, or after
        /// 60 s of waiting.
        /// </summary>
        internal static bool SpawnJetzt(bool ersterSchonDa, bool steht, double wartetSek) =>
            !ersterSchonDa || steht || wartetSek >= 60.0;

        /// Sucht in der Busliste den Platz, der am naechsten am gemeldeten Ort steht und zu uns gehoert.
        private int FindOurBus(BusState s, int skip)
        { return FindOurBus(s, skip, null, out _); }

        /// Gehoert diese Dateibasis zu uns? Neben dem eigenen Busnamen zaehlen alle gemerkten Dateien.
        private bool IsOurLeaf(string leaf)
        {
            // An empty leaf never belongs to us.
            if (leaf.Length == 0) return false;
            lock (_ourLeaves) { if (_ourLeaves.Contains(leaf)) return true; }
            // The own bus leaf is compared after the remembered set has been checked under its
            // lock.
            return leaf.Equals(_busLeaf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the slot of the nearest vehicle on the reported tile whose file is ours and, if
        /// the avatar already knows its leaf, matches that leaf. ganzDurch reports whether this
        /// call finished a full round over all slots.
        /// </summary>
        private int FindOurBus(BusState s, int skip, Avatar a, out bool ganzDurch)
        {
            int best = -1;
            double bestSq = double.MaxValue;
            var uhr = System.Diagnostics.Stopwatch.StartNew();
            int cursor, gesehen;
            // With an avatar, the scan resumes from the avatar's saved cursor and count and is
            // limited to FindBudgetMs. Without one, it starts at 0 with no time limit. The values
            // assigned inside the arguments are overwritten through the out parameters.
            int n = Durchlauf(cursor = a?.FindCursor ?? 0, gesehen = a?.FindGesehen ?? 0,
                              a == null ? int.MaxValue : FindBudgetMs, () => uhr.ElapsedMilliseconds,
                              out cursor, out gesehen, out ganzDurch, i =>
                {
                    // The player's own vehicle and the explicitly skipped slot are never
                    // candidates.
                    if (i == PlayerVehicleIndex || i == skip) return;
                    // Slots already held by any avatar are excluded, so two avatars never claim
                    // the same vehicle.
                    foreach (var other in _avatars.Values) if (other.Index == i) return;
                    try
                    {
                        var v = _hook.GetRoadVehicleInst(i);
                        if (v == null || v.IsNull) return;
                        // Only vehicles on the same tile are compared, since positions are local
                        // to a tile.
                        if (v.Kachel != s.Kachel) return;
                        string leaf = BusLeafOf(v);
                        if (!KommtInFrage(leaf, a?.BusLeaf ?? "", IsOurLeaf(leaf))) return;
                        var p = v.Position;
                        // Distance is measured in the horizontal x/z plane only; height is
                        // ignored.
                        double dx = p.x - s.X, dz = p.z - s.Z;
                        double d2 = dx * dx + dz * dz;
                        if (d2 < bestSq) { bestSq = d2; best = i; }
                    }
                    catch { }
                });
            // Saving the progress lets the next call continue where this one ran out of time.
            if (a != null) { a.FindCursor = cursor; a.FindGesehen = gesehen; }
            // Scans slower than 360 ms are logged in FindDiag.
            if (uhr.ElapsedMilliseconds > 360)
            {
                FindDiag = "Suche[" + n + " Plaetze, " + uhr.ElapsedMilliseconds + " ms" + (ganzDurch ? "" : ", abgebrochen") + "]";
            }

            // The nearest match must lie within 400 m (160000 squared). With no match, bestSq
            // stays at MaxValue, which also gives -1. In a partial round, only the slots seen so
            // far are considered.
            if (bestSq >= 400.0 * 400.0) return -1; // nichts gefunden (noch)
            return best;
        }

        /// <summary>
        /// Kommt ein belegter Platz fuer unseren Avatar in Frage? Nur wenn die Datei zu uns gehoert
        /// und - falls der Avatar schon eine bestimmte Datei kennt - genau diese ist.
        /// </summary>
        internal static bool KommtInFrage(string leaf, string wantLeaf, bool unsereDatei) =>
            unsereDatei && (wantLeaf.Length == 0 || leaf.Equals(wantLeaf, StringComparison.OrdinalIgnoreCase));

        /// Ein Durchlauf der Busliste ab dem Cursor, begrenzt durch einen Zeitdeckel.
        /// Wird er erreicht, geht es beim naechsten Aufruf an derselben Stelle weiter;
        /// ganzDurch meldet, dass alle Plaetze einmal angesehen wurden.
        internal static int Durchlauf(int start, int schonGesehen, int budgetMs, Func<long> verstrichenMs,
                                      out int cursor, out int gesamtGesehen, out bool ganzDurch,
                                      Action<int> ansehen)
        {
            // Slots still open in this round: Plaetze minus those already seen, never below zero.
            int q = Math.Max(0, Plaetze - schonGesehen);
            int n = 0;
            // If no slot is visited, the cursor stays at the start.
            cursor = start % Plaetze;
            for (; n < q; n++)
            {
                // The budget is checked only from the second slot on, so every call visits at
                // least one slot and a scan always makes progress.
                if (n > 0 && verstrichenMs() >= budgetMs) break;
                // Indices wrap around past the last slot.
                int i = (start + n) % Plaetze;
                ansehen(i);
                cursor = (i + 1) % Plaetze;
            }
            // With Plaetze 100, start 90 and 95 already seen, q is 5, so slots 90 to 94 are
            // visited. The cursor becomes 95, the total reaches 100 and ganzDurch is true, and the
            // count resets to 0 so the next call begins a fresh round from slot 95.
            gesamtGesehen = schonGesehen + n;
            ganzDurch = gesamtGesehen >= Plaetze;
            if (ganzDurch) gesamtGesehen = 0;
            return n;
        }

        /// <summary>Listet alle belegten RoadVehicle-Plätze (mit dem Namen der Bau-Liste) auf – für die Fehlersuche am PC.</summary>
        public List<string> ListVehicles()
        {
            var result = new List<string>();
            int playerIdx = -1;
            // If the player index cannot be read, it stays -1 and no slot gets the own-bus marker.
            try { playerIdx = _hook.Globals.PlayerVehicleIndex; } catch { }
            for (int i = 0; i < Plaetze; i++)
            {
                try
                {
                    var v = _hook.GetRoadVehicleInst(i);
                    // Empty slots are skipped; a slot whose read throws is skipped as well.
                    if (v == null || v.IsNull) continue;
                    string def = v.RoadVehicle?.FileName ?? "?";
                    // The index is right-aligned to three places, for example "  [  7]
                    // Vehicles\...".
                    result.Add($"  [{i,3}] {def}{(i == playerIdx ? "   <- dein Bus" : "")}");
                }
                catch { }
            }
            return result;
        }

        // ---------------------------------------------------------------- Namensschilder

        public Bridge.Tafel[] Tafeln => _tafeln;

        /// Liegt das Auge der Kamera nah genug am eigenen Bus, dass die gerechneten Tafeln stimmen?
        public bool SchildGeprueft { get; private set; }

        /// Tafeln, die laenger als die Haltezeit nicht mehr erneuert wurden, verschwinden.
        private void TafelnVerwerfen()
        {
            // Plates that are older than TafelnHalten since the last non-empty result are cleared.
            if (DateTime.UtcNow - _tafelnSeit > TafelnHalten) _tafeln = Array.Empty<Bridge.Tafel>();
        }

        /// Rechnet die Namensschilder der anderen Fahrer auf den Bildschirm.
        private void SchilderRechnen()
        {
            // Expiry runs first, so stale plates also disappear on passes that return early.
            TafelnVerwerfen();
            if (!Namensschilder)
            {
                // Turning name plates off clears them at once instead of waiting for expiry.
                _tafeln = Array.Empty<Bridge.Tafel>();
                SchildGeprueft = false;
                SchildDiag = "Schild[aus]";
                return;
            }

            try
            {
                // The own state is read once into a local, so the whole pass works with one value.
                BusState? lb = _lastLocal;
                if (lb == null) { SchildDiag = "kein eigener Bus"; SchildGeprueft = false; return; }
                BusState ich = lb.Value;
                var (cam, view, proj, kamQuelle) = KameraSuchen();
                // An empty source name from KameraSuchen means no usable matrices were found.
                if (kamQuelle.Length == 0) { SchildDiag = "Matrizen leer"; SchildGeprueft = false; return; }
                // The combined view-projection matrix is computed once and used for every avatar
                // below.
                float[] vp = Schild.Mal(view, proj);
                // Das Auge aus der Sichtmatrix, verglichen mit der gemeldeten Kameraposition.
                D3DVector cpos = cam.Cam_Pos, augpos = cpos;
                // The eye position recovered from the view matrix must lie within 1 m of the
                // reported camera position for the matrix to count as plausible.
                var (gx0, gy0, gz0) = Schild.AugeAus(view);
                double augAbstand = Math.Sqrt((gx0 - cpos.x) * (gx0 - cpos.x) + (gy0 - cpos.y) * (gy0 - cpos.y) + (gz0 - cpos.z) * (gz0 - cpos.z));
                bool augePlausibel = augAbstand < 1.0;
                augpos = new D3DVector { x = gx0, y = gy0, z = gz0 };

                // Pruefungen der Matrizen: Auge, Spiegelung (Vorzeichen der Drehung) und Seitenverhaeltnis.
                string grund = "";
                // Determinant of the 3x3 rotation part of the view matrix (elements 0-2, 4-6,
                // 8-10); its sign shows whether the view is mirrored.
                double det = view[0] * (view[5] * view[10] - view[6] * view[9])
                           - view[1] * (view[4] * view[10] - view[6] * view[8])
                           + view[2] * (view[4] * view[9]  - view[5] * view[8]);
                // An all-zero reported camera position cannot confirm the eye, so the eye check is
                // skipped then.
                bool campos2 = Math.Abs(cpos.x) + Math.Abs(cpos.y) + Math.Abs(cpos.z) > 0.01;
                // The projection's y and x scales give the aspect ratio: proj[0] = 0.5625 and
                // proj[5] = 1.0 give 1.78, which is compared with cam.Ratio.
                double seite = Math.Abs(proj[0]) > 1e-6 ? Math.Abs(proj[5] / proj[0]) : 0f;
                // The combined sign is 0 if any factor is 0, and such a value is never learned as
                // normal.
                int drehung = Math.Sign(det) * Math.Sign(proj[0]) * Math.Sign(proj[5]);
                // Das Vorzeichen einer bestaetigten Kamera gilt als normal.
                if (campos2 && augePlausibel && drehung != 0) _drehungNormal = drehung;
                // Checks run in the order eye, mirror, aspect. Only the first failing reason is
                // recorded and counted, and the aspect check needs cam.Ratio above 0.1 and allows
                // 0.1 of difference.
                if (campos2 && !augePlausibel) { grund = "auge"; _verworfenAuge++; }
                else if (drehung != _drehungNormal) { grund = "spiegel"; _verworfenSpiegel++; }
                else if (cam.Ratio > 0.1f && Math.Abs(seite - cam.Ratio) > 0.1) { grund = "proj"; _verworfenProj++; }
                if (grund.Length == 0)
                {
                    // Marks the last good frame, from which the 2 s grace period below is
                    // measured.
                    _schildGutSeit = DateTime.UtcNow;
                }
                else if (DateTime.UtcNow - _schildGutSeit < TimeSpan.FromSeconds(2))
                {
                    // Kurze Aussetzer ueberbruecken: die alten Tafeln bleiben stehen.
                    SchildDiag = $"Schild[quelle={SchildKamera} verworfen={grund} det={det:F2} matrix={augAbstand:F1}m seite={seite:F2}/{cam.Ratio:F2} bisher spiegel={_verworfenSpiegel} auge={_verworfenAuge} proj={_verworfenProj}]";
                    // Within 2 s of the last good frame, a rejected frame keeps the old plates.
                    // After that, the pass continues anyway and the reason is shown as "trotzdem".
                    return;
                }

                int meGx = ich.Gx, meGy = ich.Gy;
                // The map centre tile starts from CenGx/CenGy and is overwritten from the map
                // camera if that can be read; it is used only in the diagnostic text.
                int mapGx = CenGx, mapGy = CenGy;
                try
                {
                    OmsiPoint mk = _hook.Globals.Map.StandardMapCam.centerKachel;
                    mapGx = mk.x;
                    mapGy = mk.y;
                }
                catch { }
                // The own position is placed in drawing space relative to the own tile, just like
                // every avatar below.
                var (ix, iy, iz) = Schild.Zeichenraum(ich.Gx, ich.Gy, ich.X, ich.Y, ich.Z, meGx, meGy, _kachelX, _kachelZ);
                double rahmenAbstand = Math.Sqrt((augpos.x - ix) * (augpos.x - ix) + (augpos.y - iy) * (augpos.y - iy) + (augpos.z - iz) * (augpos.z - iz));
                // If the own bus is 800 m or more from the eye, no new plates are computed, and
                // the old ones stay until they expire.
                bool imRahmen = rahmenAbstand < 800.0;
                SchildGeprueft = imRahmen;
                SchildDiag = $"Schild[quelle={SchildKamera} matrix={(augePlausibel ? "ja" : "nein")} {augAbstand:F1}m"
                    + $" rahmen={(imRahmen ? "ja" : "NEIN")} {rahmenAbstand:F0}m"
                    + $" auge={gx0:F0}/{gy0:F0}/{gz0:F0} campos={Kurz(cpos)} ich={ix:F0}/{iy:F0}/{iz:F0} meK={ich.Gx}/{ich.Gy} mapK={mapGx}/{mapGy} eigK={CenGx}/{CenGy} fov={cam.Sichtwinkel:F2} seite={cam.Ratio:F2} ziel={Kurz(cam.Cam_CenterPoint)} global={(cam.CenterPoint_Global_OK ? Kurz(cam.CenterPoint_Global) : "-")} verworfen={_verworfenSpiegel}/{_verworfenAuge}/{_verworfenProj}"
                    + (grund.Length > 0 ? " trotzdem=" + grund : "") + "]";
                if (!SchildGeprueft) return;

                // The reused list is cleared so no plate from an earlier pass survives.
                _tafelKorb.Clear();
                int ohneBus = 0, ohneName = 0, kiAutos = 0, zuWeit = 0, ausserhalb = 0;
                foreach (Avatar av in _avatars.Values)
                {
                    // The counters feed only the diagnostic text; AI cars never get a plate.
                    if (av.IstKiAuto) { kiAutos++; continue; }
                    if (av.Index < 0 || av.Inst is null) { ohneBus++; continue; }
                    if (av.Name.Length == 0) { ohneName++; continue; }
                    float px, py, pz;
                    int kx, ky;
                    try
                    {
                        D3DVector pos = av.Inst.Position;
                        OmsiPoint kp = av.Inst.MyKachelPnt;
                        px = pos.x; py = pos.y; pz = pos.z;
                        kx = kp.x; ky = kp.y;
                    }
                    catch { continue; }
                    // Positions relative to the own tile let avatars on neighbouring tiles land in
                    // the same drawing space.
                    var (dx, dy, dz) = Schild.Zeichenraum(kx, ky, px, py, pz, meGx, meGy, _kachelX, _kachelZ);
                    // The foot point is the vehicle position and the head point is SchildHoeheM
                    // above it, both projected with width and height 1.
                    var fuss = Schild.AufDenSchirm(dx, dy, dz, vp, 1, 1);
                    var kopf = Schild.AufDenSchirm(dx, dy + SchildHoeheM, dz, vp, 1, 1);
                    float sx, sy, meter;
                    // The head point is preferred; if only the foot is visible, the plate is
                    // pinned at SchildOben at the foot's horizontal position.
                    if (kopf.HasValue) { (sx, sy, meter) = kopf.Value; }
                    else if (fuss.HasValue) { sx = fuss.Value.Item1; sy = SchildOben; meter = fuss.Value.Item3; } // Kopf ausserhalb: Tafel am oberen Rand
                    else { ausserhalb++; continue; }
                    // Plates farther than SchildWeiteM are counted but not shown.
                    if (meter > SchildWeiteM) zuWeit++;
                    else _tafelKorb.Add(new Bridge.Tafel(av.Name, av.Betrieb, av.Spiel, sx, sy, meter));
                }
                // Ferne zuerst zeichnen, nahe liegen oben.
                _tafelKorb.Sort((x, y) => y.Meter.CompareTo(x.Meter));
                _tafeln = _tafelKorb.ToArray();
                // The timestamp is renewed only when there is something to show, which drives the
                // expiry in TafelnVerwerfen.
                if (_tafeln.Length != 0) _tafelnSeit = DateTime.UtcNow;
                SchildDiag += $" [avatare={_avatars.Count} ohneBus={ohneBus} ohneName={ohneName} ki={kiAutos} zuweit={zuWeit} ausserhalb={ausserhalb} schilder={_tafeln.Length}]";
            }
            catch (Exception ex)
            {
                // Any exception marks the plates as unchecked, records the exception type and lets
                // expiry clear old plates.
                SchildGeprueft = false;
                SchildDiag = "Schild: " + ex.GetType().Name;
                TafelnVerwerfen();
            }
        }
    }
}
