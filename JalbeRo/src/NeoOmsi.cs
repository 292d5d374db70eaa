/*
 * Connects this program to a running neoomsi process by finding the process, reading its
 * per-process LAN status JSON and its settings.toml, and turning reported raw state into derived
 * fields. Aufbereiten is the main path. It resolves the map folder from the reported path or from
 * each global.cfg [name] block, fills month and day, converts world coordinates to tiles through a
 * cached KachelRaster, finds the .bus file through a friendly-name index, evaluates raw variables
 * and estimates pitch. Map candidates, rasters and bus indexes are cached per directory in
 * concurrent dictionaries until Vergessen clears them. Blinker hold stamps and the pitch estimator
 * are static state shared by all calls, and the estimator is guarded by a lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Globalization;
using System.Text.Json;

namespace JalbeRo;

public static class NeoOmsi
{
    /// <summary>
    /// Process name as passed to Process.GetProcessesByName, so it has no .exe extension; every
    /// process scan in this class uses it.
    /// </summary>
    public const string Prozess = "neoomsi";
    public const string DateiName = "jalbero.save.lua";

    /// <summary>
    /// Pfad der Datendatei im plugins-Ordner des Spielverzeichnisses; leer ohne Spielverzeichnis.
    /// </summary>
    public static string DatenDatei(string omsiDir)
    {
        // A blank directory gives an empty string rather than a relative plugins path from
        // Path.Combine, so callers can test Length.
        if (string.IsNullOrWhiteSpace(omsiDir)) return "";
        return Path.Combine(omsiDir, "plugins", DateiName);
    }

    /// <summary>
    /// Wahr, wenn ein neoomsi-Prozess laeuft - mit <paramref name="mitFenster"/> nur, wenn er schon
    /// ein Hauptfenster hat.
    /// </summary>
    public static bool Laeuft(bool mitFenster)
    {
        try
        {
            // Without mitFenster the first process found answers true; with it, a process whose
            // main window handle is still zero is skipped and the scan goes on to the next.
            foreach (Process p in Process.GetProcessesByName(Prozess))
                using (p)
                    if (!mitFenster || p.MainWindowHandle != IntPtr.Zero) return true;
        }
        catch { }
        // Any exception while enumerating or querying processes ends in false, the same answer as
        // no process at all.
        return false;
    }

    /// <summary>
    /// Auskunft ueber die LAN-Sitzung der laufenden neoomsi-Prozesse: Rolle, Port, Fehler und Alter
    /// der Statusdatei, die neoOMSI unter %USERPROFILE%\.neoomsi\lan je Prozess schreibt.
    /// </summary>
    public static string SitzungsAuskunft()
    {
        try
        {
            // A missing USERPROFILE leaves a relative .neoomsi\lan path, which file access
            // resolves against the current directory.
            string verzeichnis = Path.Combine(
                Environment.GetEnvironmentVariable("USERPROFILE") ?? "",
                ".neoomsi", "lan");
            List<int> prozesse = [];
            // Only the ids are kept, so each Process object is disposed right after its id is
            // read.
            foreach (Process p in Process.GetProcessesByName(Prozess)) using (p) prozesse.Add(p.Id);
            if (prozesse.Count == 0) return "neoOMSI-Sitzung: kein neoomsi.exe.";
            foreach (int nr in prozesse)
            {
                // Status files are named by process id in invariant culture, e.g. process 4711
                // reads 4711.json in the lan folder.
                string datei = Path.Combine(verzeichnis, nr.ToString(CultureInfo.InvariantCulture)
                    + ".json");
                // Processes without a status file are skipped; the first process that has one
                // determines the whole answer, and any later ones are not reported.
                if (!File.Exists(datei)) continue;
                using JsonDocument d = JsonDocument.Parse(File.ReadAllText(datei));
                JsonElement wurzel = d.RootElement;
                // Txt and Zahl read a root property only if it has the expected JSON kind; missing
                // or mistyped values become "" and -1, which the message below treats as absent.
                string Txt(string n) => wurzel.TryGetProperty(n, out var w)
                    && w.ValueKind == JsonValueKind.String ? w.GetString() ?? "" : "";
                long Zahl(string n) => wurzel.TryGetProperty(n, out var w)
                    && w.ValueKind == JsonValueKind.Number && w.TryGetInt64(out long v) ? v : -1;
                // Age in seconds since the Unix time stored in updated, e.g. updated 1000 with now
                // 1020 gives 20, which is over 15 and adds the stale note; an updated value of
                // zero or less gives -1 and leaves the age out.
                long alt = Zahl("updated") > 0
                    ? DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Zahl("updated") : -1;
                string fehler = Txt("error");
                // Port appears only when positive and the error only when non-empty; the role is
                // always printed, empty if missing.
                return $"neoOMSI-Sitzung (Prozess {nr}): Rolle " + Txt("role")
                    + (Zahl("port") > 0 ? $", Port {Zahl("port")}" : "")
                    + (fehler.Length > 0 ? ", Fehler \"" + fehler + "\"" : "")
                    + (alt >= 0 ? $", Stand vor {alt} s"
                        + (alt > 15 ? " (ALT - die Sitzung lief einmal und endete, etwa beim "
                            + "Kartenstart im Startmenue ohne „Mein naechstes Spiel hosten“)" : "")
                        : "")
                    + ".";
            }
            // Reached when neoomsi processes exist but none of them has a status file in the
            // folder.
            return "neoOMSI-Sitzung: keine Statusdatei in " + verzeichnis
                + " - neoOMSI hat in diesem Lauf nie eine Sitzung gehabt "
                + "(ohne --lan-host gestartet).";
        }
        catch (Exception e)
        {
            // Unreadable files and malformed JSON end here with the exception message instead of
            // propagating.
            return "neoOMSI-Sitzung: nicht lesbar (" + e.Message + ").";
        }
    }

    /// <summary>
    /// Wahr, wenn ein neoomsi-Prozess laeuft, der hoechstens so lange wach ist.
    /// </summary>
    public static bool FrischGestartet(TimeSpan hoechstens)
    {
        try
        {
            foreach (Process p in Process.GetProcessesByName(Prozess))
                using (p)
                    if (DateTime.Now - p.StartTime <= hoechstens) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// neoOMSIs Einstellungsdatei im Anwendungsdatenverzeichnis.
    /// </summary>
    public static string EinstellungsDatei => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "neoOMSI", "settings.toml");

    /// <summary>
    /// Schaltet in neoOMSIs Einstellungsdatei ein, dass die naechste Fahrt gehostet wird
    /// ("Mein naechstes Spiel hosten"). Eine vorhandene Zeile im Abschnitt [gameplay] wird geaendert,
    /// eine fehlende dort angelegt, ein fehlender Abschnitt am Ende ergaenzt. Andere Zeilen bleiben
    /// unberuehrt.
    /// </summary>
    /// <returns>eine Zeile Klartext.</returns>
    public static string HostenEinschalten() => HostenEinschalten(EinstellungsDatei);

    /// <summary>
    /// Takes the settings path explicitly; the public overload passes EinstellungsDatei.
    /// </summary>
    internal static string HostenEinschalten(string datei)
    {
        try
        {
            // A missing file counts as empty, so section and key are created from scratch; the
            // same BOM-less UTF-8 encoding is used again for writing.
            string inhalt = File.Exists(datei) ? File.ReadAllText(datei, new UTF8Encoding(false)) : "";
            // The existing line ending is kept: any CRLF in the file makes every output line CRLF,
            // otherwise LF.
            string ende = inhalt.Contains("\r\n") ? "\r\n" : "\n";
            // Lines are split only after CRLF is normalised to LF, so no stray carriage returns
            // remain in the list.
            List<string> zeilen = inhalt.Length == 0 ? new List<string>()
                : inhalt.Replace("\r\n", "\n").Split('\n').ToList();
            // A trailing newline leaves an empty last element; dropping it avoids a growing blank
            // line, since the write re-appends exactly one ending.
            if (zeilen.Count > 0 && zeilen[^1].Length == 0) zeilen.RemoveAt(zeilen.Count - 1);
            // Headers are matched after trimming, so indented ones count; only the first
            // [gameplay] section is looked at.
            int k = zeilen.FindIndex(z => z.Trim() == "[gameplay]");
            string vorher;
            if (k < 0)
            {
                // A blank separator line goes before the new section unless the file is empty or
                // already ends with a blank line.
                if (zeilen.Count > 0 && zeilen[^1].Trim().Length > 0) zeilen.Add("");
                zeilen.Add("[gameplay]");
                zeilen.Add("host_next_drive = true");
                vorher = "nicht gesetzt";
            }
            else
            {
                // The section ends at the next line beginning with '[' after leading whitespace,
                // or at the end of the file.
                int ende2 = zeilen.FindIndex(k + 1, z => z.TrimStart().StartsWith('['));
                if (ende2 < 0) ende2 = zeilen.Count;
                int gefunden = -1;
                // The key is searched only inside the section, so a host_next_drive under another
                // table stays untouched.
                for (int i = k + 1; i < ende2; i++)
                    if (System.Text.RegularExpressions.Regex.IsMatch(zeilen[i], @"^\s*host_next_drive\s*="))
                    {
                        gefunden = i;
                        break;
                    }
                if (gefunden >= 0)
                {
                    // The old value is the trimmed text after the first '=', e.g. "host_next_drive
                    // = false" gives false, which the result message reports.
                    vorher = zeilen[gefunden].Split('=', 2)[1].Trim();
                    // Only the exact text true counts as already on, and in that case nothing is
                    // written.
                    if (vorher == "true")
                        return "neoOMSI: \"Mein naechstes Spiel hosten\" war schon an.";
                    // The whole line is replaced, so any spacing or trailing text on it is lost.
                    zeilen[gefunden] = "host_next_drive = true";
                }
                else
                {
                    // A missing key is inserted directly below the section header, ahead of the
                    // section's other lines.
                    zeilen.Insert(k + 1, "host_next_drive = true");
                    vorher = "nicht gesetzt";
                }
            }
            // Erst in eine Nebendatei schreiben und dann ersetzen, damit ein Abbruch die Einstellungen
            // nicht halb geschrieben zuruecklaesst.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            string neu = datei + ".bmp-neu";
            // The output always ends with exactly one line ending.
            File.WriteAllText(neu, string.Join(ende, zeilen) + ende, new UTF8Encoding(false));
            // Moving with overwrite puts the complete side file in place of the settings file in a
            // single step.
            File.Move(neu, datei, true);
            return $"neoOMSI: \"Mein naechstes Spiel hosten\" eingeschaltet (vorher {vorher}) in {datei}.";
        }
        catch (Exception e)
        {
            // Any IO or permission error becomes one line of text; the caller never sees an
            // exception.
            return "neoOMSI: Einstellungen nicht beschreibbar - " + e.Message;
        }
    }

    /// <summary>
    /// Der Lack, den neoOMSI im Startmenue zuletzt gespeichert hat - nur, wenn er zu diesem Bus
    /// gehoert, sonst leer.
    /// </summary>
    public static string GemerkterLack(string busDatei) => GemerkterLack(EinstellungsDatei, busDatei);

    /// <summary>
    /// Takes the settings path explicitly; the public overload passes EinstellungsDatei.
    /// </summary>
    internal static string GemerkterLack(string datei, string busDatei)
    {
        // Makes paths comparable: backslashes become slashes, outer slashes go and letters are
        // lowered, e.g. "\Vehicles\Bus\a.bus" becomes "vehicles/bus/a.bus".
        string Norm(string p) => p.Replace('\\', '/').Trim('/').ToLowerInvariant();
        try
        {
            if (!File.Exists(datei) || string.IsNullOrWhiteSpace(busDatei)) return "";
            string abschnitt = "", bus = "", lack = "";
            foreach (string zeile in File.ReadAllLines(datei, new UTF8Encoding(false)))
            {
                string z = zeile.Trim();
                // Every line starting with '[' switches the current section, so only keys under
                // [start_menu] are read; a later bus or livery line overwrites an earlier one.
                if (z.StartsWith('[')) { abschnitt = z; continue; }
                if (abschnitt != "[start_menu]") continue;
                // Only double-quoted bus and livery values match; the capture allows backslash
                // escapes inside the string.
                var m = System.Text.RegularExpressions.Regex.Match(z,
                    @"^(bus|livery)\s*=\s*""((?:[^""\\]|\\.)*)""");
                if (!m.Success) continue;
                // Maskierte Anfuehrungszeichen und Backslashes im TOML-String zurueckverwandeln
                string wert = m.Groups[2].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                if (m.Groups[1].Value == "bus") bus = wert;
                else lack = wert;
            }
            // Example: stored "Vehicles/Bus/a.bus" against "bus/a.bus" matches through the suffix
            // test; an empty bus or livery yields "", and the livery is returned trimmed.
            string av = Norm(bus), bv = Norm(busDatei);
            // Pfade mit oder ohne vorangestellten Ordner gelten als gleich
            return av.Length > 0 && lack.Trim().Length > 0
                && (av == bv || av.EndsWith("/" + bv) || bv.EndsWith("/" + av)) ? lack.Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Enriches a reported state in place: map folder and path, calendar date, tile position, bus
    /// file, raw evaluation, pitch and service data, in that order, since the later steps rely on
    /// the map folder found first.
    /// </summary>
    public static void Aufbereiten(OpenOmsiStand s, string omsiDir)
    {
        // Kartenordner aus dem gemeldeten Pfad, sonst ueber den Kartennamen
        string karte = "";
        // The reported map name is used as a folder only when a path was reported too and
        // maps/<Karte>/global.cfg exists.
        if (s.KartePfad.Length > 0 && s.Karte.Length > 0 && !string.IsNullOrWhiteSpace(omsiDir))
        {
            string d = Path.Combine(omsiDir, "maps", s.Karte);
            if (File.Exists(Path.Combine(d, "global.cfg"))) karte = d;
        }
        // Otherwise the display name is looked up; the line is passed for tie-breaking only when
        // s.Dienst is set.
        if (karte.Length == 0)
            karte = KartenOrdner(omsiDir, s.KarteName, s.Dienst ? s.Linie : "");
        if (karte.Length > 0)
        {
            // The folder name replaces Karte and KartePfad is rebuilt relative to the game
            // directory with forward slashes; without a folder, Karte falls back to the display
            // name only if it is still empty.
            s.Karte = Path.GetFileName(karte);
            s.KartePfad = "maps/" + s.Karte + "/global.cfg";
        }
        else if (s.Karte.Length == 0)
            s.Karte = s.KarteName;
        // Monat und Tag aus dem Tag im Jahr, wenn nur dieser gemeldet wurde
        if (s.Jahr > 0 && s.TagImJahr > 0 && s.Monat <= 0)
        {
            // AddDays counts from 1 January, e.g. day 32 gives month 2, day 1; an invalid year or
            // day throws and leaves Monat unset.
            try { var dt = new DateTime(s.Jahr, 1, 1).AddDays(s.TagImJahr - 1); s.Monat = dt.Month; s.Tag = dt.Day; }
            catch { }
        }

        if (s.Bus)
        {
            // Tiles are set only with a known map and finite world coordinates; otherwise
            // KachelBekannt and the tile fields keep their previous values.
            if (karte.Length > 0 && double.IsFinite(s.WeltX) && double.IsFinite(s.WeltY))
            {
                var (tx, ty, lx, ly) = Raster(karte).ZuKachel(s.WeltX, s.WeltY);
                s.KachelX = tx; s.KachelY = ty; s.KachelBekannt = true;
                s.LokalX = lx; s.LokalY = ly;
            }
            // A bus file reported by the source is kept; only a missing one is looked up by
            // vehicle name.
            if (s.Datei.Length == 0)
                s.Datei = BusDatei(omsiDir, s.Fahrzeug);
            // Raw evaluation needs the raw dictionary, while the pitch estimate runs for every bus
            // state.
            if (s.Roh is not null) RohAuswerten(s);
            NickSchaetzen(s);
        }

        // Service data is completed from the map folder when one is known, otherwise from names
        // alone.
        if (s.Dienst && karte.Length > 0)
            NeoOmsiDienst.Ergaenzen(s, karte);
        else if (s.Dienst) NeoOmsiDienst.AusNamen(s);
    }

    /// <summary>
    /// Kartenordner zum Namen aus dem [name]-Block der global.cfg, Schreibweise egal. Tragen mehrere
    /// Ordner denselben Namen, gewinnt der, mit dem neoOMSI gestartet wurde, dann der mit einem
    /// Fahrplan zur Linie, sonst der erste.
    /// </summary>
    public static string KartenOrdner(string omsiDir, string name, string linie = "")
    {
        // A null name becomes empty and surrounding spaces are removed before the cache key is
        // built.
        name = name?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(omsiDir) || name.Length == 0) return "";
        // Die Suche liest jedes global.cfg unter maps, deshalb einmal je (OMSI-Verzeichnis, Name).
        List<string> treffer = _karten.GetOrAdd($"{omsiDir}|{name}",
            _ => KartenKandidaten(omsiDir, name));
        // Zero or one candidate needs no tie-break and gives "" or that folder.
        if (treffer.Count <= 1)
            return treffer.FirstOrDefault() ?? "";
        // First preference is the folder neoomsi was started with, compared as a full path without
        // trailing backslash, the form GestarteterKartenOrdner returns.
        string gestartet = GestarteterKartenOrdner(omsiDir);
        if (gestartet.Length > 0)
            foreach (string t in treffer)
                if (string.Equals(Path.GetFullPath(t).TrimEnd('\\'), gestartet,
                    StringComparison.OrdinalIgnoreCase))
                    return t;
        // Second preference is a folder holding TTData/<line>.ttl for the given line.
        linie = (linie ?? "").Trim();
        if (linie.Length > 0)
            foreach (string t in treffer)
                if (File.Exists(Path.Combine(t, "TTData", linie + ".ttl")))
                    return t;
        // Last resort is the first candidate, which is the folder from Fahrweg.KartenOrdner when
        // that one has a global.cfg, otherwise the first matching folder in enumeration order.
        return treffer[0];
    }

    /// <summary>
    /// Keyed by "omsiDir|name" ignoring case; empty results are cached too, so a failed lookup is
    /// not repeated until Vergessen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<string>> _karten =
        new(StringComparer.OrdinalIgnoreCase);

    private static List<string> KartenKandidaten(string omsiDir, string name)
    {
        List<string> ordner = [];
        // The folder Fahrweg.KartenOrdner derives is listed first whenever it has a global.cfg,
        // without checking its [name] block.
        string raten = Fahrweg.KartenOrdner(omsiDir, name);
        if (raten.Length > 0 && File.Exists(Path.Combine(raten, "global.cfg")))
            ordner.Add(raten);
        try
        {
            foreach (string d in Directory.EnumerateDirectories(Path.Combine(omsiDir, "maps")))
            {
                string cfg = Path.Combine(d, "global.cfg");
                // Folders already listed, compared as full paths ignoring case, are skipped so the
                // guessed folder never appears twice.
                if (!ordner.Any(a => string.Equals(Path.GetFullPath(a), Path.GetFullPath(d),
                        StringComparison.OrdinalIgnoreCase))
                    && File.Exists(cfg)
                    && string.Equals(KartenName(cfg), name, StringComparison.OrdinalIgnoreCase))
                    ordner.Add(d);
            }
        }
        catch { }
        // An error while enumerating maps keeps whatever candidates were collected up to that
        // point.
        return ordner;
    }

    // Zwischenspeicher fuer zehn Sekunden. TickCount64 statt DateTime.Now, weil die Systemzeit
    // springen kann.
    private static (long, string) _gestartet = (0, "");

    /// <summary>
    /// Reads the command lines of the neoomsi processes at most once every ten seconds; each
    /// result, even an empty one, is stored in _gestartet as (expiry tick, folder).
    /// </summary>
    private static string GestarteterKartenOrdner(string omsiDir)
    {
        long jetzt = Environment.TickCount64;
        // While the tick count is still below the stored expiry, the cached folder is returned
        // without scanning processes.
        if (jetzt < _gestartet.Item1) return _gestartet.Item2;
        string treffer = "";
        try
        {
            foreach (Process p in Process.GetProcessesByName(Prozess))
                using (p)
                {
                    // Processes whose command line cannot be read are skipped.
                    string? zeile = OpenOmsiQuelle.Befehlszeile(p.Id);
                    if (zeile is null) continue;
                    string ordner = KarteAusBefehlszeile(zeile, omsiDir);
                    // The first process whose command line yields a folder decides.
                    if (ordner.Length > 0) { treffer = ordner; break; }
                }
        }
        catch { }
        _gestartet = (jetzt + 10000, treffer);
        return treffer;
    }

    /// <summary>
    /// Kartenordner aus --map und --root der Kommandozeile von neoOMSI.
    /// </summary>
    internal static string KarteAusBefehlszeile(string befehlszeile, string omsiDir)
    {
        List<string> teile = Teile(befehlszeile);
        string karte = "", wurzel = "";
        // Each option takes the following token; a repeated option keeps its last value and an
        // option given as the final token is ignored. Example: "--map maps/Foo/global.cfg" with
        // omsiDir C:\O gives C:\O\maps\Foo.
        for (int i = 0; i + 1 < teile.Count; i++)
            if (teile[i].Equals("--map", StringComparison.OrdinalIgnoreCase))
                karte = teile[i + 1];
            else if (teile[i].Equals("--root", StringComparison.OrdinalIgnoreCase))
                wurzel = teile[i + 1];
        if (karte.Length == 0) return "";
        try
        {
            // A --root value replaces the game directory as the base for a relative map path.
            string basis = wurzel.Length > 0 ? wurzel : omsiDir;
            string ziel = Path.IsPathRooted(karte) ? karte
                : Path.Combine(basis, karte.Replace('/', '\\'));
            // Map-Datei oder Kartenordner: bei einer Datei den Ordner daneben
            if (ziel.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                ziel = Path.GetDirectoryName(ziel) ?? "";
            // The trailing backslash is trimmed so the result compares equal with candidates
            // normalised the same way in KartenOrdner.
            return ziel.Length > 0 ? Path.GetFullPath(ziel).TrimEnd('\\') : "";
        }
        catch { return ""; }
    }

    /// <summary>Kommandozeile am Leerzeichen zerlegen, Anfuehrungszeichen gelten.</summary>
    private static List<string> Teile(string z)
    {
        // Quotes toggle a flag and are dropped, and whitespace inside quotes stays in the token,
        // e.g. a "b c" d gives a, b c and d; an empty quoted pair adds no token.
        List<string> teile = [];
        StringBuilder puffer = new();
        bool n = false;
        foreach (char c in z)
            if (c == '"') n = !n;
            else if (char.IsWhiteSpace(c) && !n)
            { if (puffer.Length > 0) { teile.Add(puffer.ToString()); puffer.Clear(); } }
            else puffer.Append(c);
        if (puffer.Length > 0) teile.Add(puffer.ToString());
        return teile;
    }

    /// <summary>Der Name aus dem [name]-Block einer global.cfg.</summary>
    internal static string KartenName(string globalCfg)
    {
        try
        {
            // Returns the trimmed line after the first line equal to [name] ignoring case, as
            // lines come back from HalteDatei.Zeilen; a missing block or a read error gives "".
            string[] z = HalteDatei.Zeilen(globalCfg);
            for (int i = 0; i + 1 < z.Length; i++)
                if (z[i].Equals("[name]", StringComparison.OrdinalIgnoreCase))
                    return z[i + 1].Trim();
        }
        catch { }
        return "";
    }

    /// <summary>Breite einer Kartenreihe in Metern (Mercator, Erdumfang am Aequator).</summary>
    public static double ReihenBreite(int ty)
    {
        // Latitude of row ty through the inverse Mercator relation with ty scaled by 65536; row 0
        // gives latitude 0 and cosine 1, so its width is 4.007501669e+07 / 65536, about 611.5 m.
        double mitte = 2 * Math.Atan(Math.Exp(2 * Math.PI * ty / 65536.0)) - Math.PI / 2;
        return 4.007501669e+07 * Math.Cos(mitte) / 65536.0;
    }

    /// <summary>
    /// Gitter einer Karte. Karten ohne Weltkoordinaten haben 300-Meter-Kacheln; sonst wird die
    /// Kachelgroesse aus der mittleren Kachelreihe der [map]-Eintraege der global.cfg bestimmt.
    /// </summary>
    public static KachelRaster Raster(string kartenOrdner) =>
        _raster.GetOrAdd(kartenOrdner, o =>
        {
            // Evaluated once per map folder ignoring case and cached until Vergessen.
            string cfg = Path.Combine(o, "global.cfg");
            if (!Bridge.GlobalcfgWeltKoordinaten(cfg)) return new KachelRaster(300, false);
            List<int> kacheln = [];
            try
            {
                string[] z = HalteDatei.Zeilen(cfg);
                // Each [map] header's second following line is read as an integer tile row;
                // entries that do not parse are skipped.
                for (int i = 0; i + 2 < z.Length; i++)
                    if (z[i].Equals("[map]", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(z[i + 2],
                            NumberStyles.Integer, CultureInfo.InvariantCulture, out int ty))
                        kacheln.Add(ty);
            }
            catch { }
            // Without any parsable row, a fixed size is used but stretching stays on.
            if (kacheln.Count == 0) return new KachelRaster(371.9, true);
            kacheln.Sort();
            // Median row, the upper one for an even count, e.g. sorted rows 10, 12, 15, 20 pick
            // index 2, row 15; the size averages the widths of that row and the next.
            int mitte = kacheln[kacheln.Count / 2];
            return new KachelRaster((ReihenBreite(mitte) + ReihenBreite(mitte + 1)) / 2.0, true);
        });

    private static readonly ConcurrentDictionary<string, KachelRaster> _raster =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Meter-Kachelraster einer Karte.</summary>
    public sealed record KachelRaster(double Groesse, bool Welt)
    {
        /// <summary>
        /// The tile index is the floor of coordinate over Groesse, so negative coordinates land in
        /// negative tiles, e.g. size 300 without stretching maps x -10 to tile -1 at local 290;
        /// ZuWelt inverts this for the same row.
        /// </summary>
        public (int tx, int ty, double lx, double ly) ZuKachel(double x, double y)
        {
            int tx = (int)Math.Floor(x / Groesse), ty = (int)Math.Floor(y / Groesse);
            var (qx, qy) = Streckung(ty);
            return (tx, ty, (x - tx * Groesse) / qx, (y - ty * Groesse) / qy);
        }

        public (double x, double y) ZuWelt(int tx, int ty, double lx, double ly)
        {
            var (qx, qy) = Streckung(ty);
            return (tx * Groesse + lx * qx, ty * Groesse + ly * qy);
        }

        // Streckung der Kachel je Reihe; ohne Weltkoordinaten keine
        private (double, double) Streckung(int ty)
        {
            if (!Welt) return (1, 1);
            double breite = NeoOmsi.ReihenBreite(ty), oberhalb = NeoOmsi.ReihenBreite(ty + 1);
            // X stretch uses the mean of this row's and the next row's width, while Y uses only
            // the next row's width.
            return (Groesse / ((breite + oberhalb) / 2), Groesse / oberhalb);
        }
    }

    /// <summary>
    /// Looks up the folded friendly name in the index for this game directory; among several files
    /// the non-AI version wins, then the shorter relative path, then alphabetical order ignoring
    /// case.
    /// </summary>
    public static string BusDatei(string omsiDir, string fahrzeug)
    {
        string gesucht = Falten(fahrzeug);
        if (gesucht.Length == 0 || string.IsNullOrWhiteSpace(omsiDir)) return "";
        // The index is built once per game directory and reused until Vergessen.
        if (!_busse.GetOrAdd(omsiDir, BusIndex).TryGetValue(gesucht, out var treffer) || treffer.Count == 0)
            return "";
        return treffer.OrderBy(p => KiFassung(p) ? 1 : 0).ThenBy(p => p.Length)
            .ThenBy(p => p, StringComparer.OrdinalIgnoreCase).First();
    }

    private static readonly ConcurrentDictionary<string, Dictionary<string, List<string>>> _busse =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Erkennt die KI-Fassung eines Busses am Dateinamen.</summary>
    private static bool KiFassung(string pfad)
    {
        // Upper-casing makes the test case-insensitive, e.g. "bus_ai.bus" and "Bus_KI_2.bus" both
        // count as AI versions.
        string name = Path.GetFileNameWithoutExtension(pfad).ToUpperInvariant();
        return name.EndsWith("_KI") || name.EndsWith("_AI") || name.Contains("_KI_") || name.Contains("_AI_");
    }

    /// <summary>
    /// Collapses whitespace runs to one space, trims and upper-cases, e.g. "  MAN  Lion " gives
    /// "MAN LION"; null gives "".
    /// </summary>
    private static string Falten(string? s) =>
        string.Join(" ", (s ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>Alle <c>.bus</c>-Dateien unter <c>Vehicles</c>, nach ihrem Namen aus <c>[friendlyname]</c>.</summary>
    private static Dictionary<string, List<string>> BusIndex(string omsiDir)
    {
        Dictionary<string, List<string>> index = new();
        string vehicles = Path.Combine(omsiDir, "Vehicles");
        IEnumerable<string> dateien;
        // An exception from starting the enumeration leaves an empty index, which is cached like
        // any other.
        try { dateien = Directory.EnumerateFiles(vehicles, "*.bus", SearchOption.AllDirectories); }
        catch { return index; }
        foreach (string datei in dateien)
        {
            string name = FreundlicherName(datei);
            if (name.Length == 0) continue;
            // Paths are stored relative to the game directory, and several files may share one
            // friendly name.
            string relativ = Path.GetRelativePath(omsiDir, datei);
            if (!index.TryGetValue(name, out var liste)) index[name] = liste = [];
            liste.Add(relativ);
        }
        return index;
    }

    /// <summary><c>[friendlyname]</c>-Abschnitt einer .bus-Datei auslesen.</summary>
    internal static string FreundlicherName(string busDatei)
    {
        try
        {
            string[] z = HalteDatei.Zeilen(busDatei);
            // The two lines after [friendlyname] are joined and folded, e.g. MAN and Lion give
            // "MAN LION"; a missing block gives "" and the file is left out of the index.
            for (int i = 0; i + 2 < z.Length; i++)
                if (z[i].Equals("[friendlyname]", StringComparison.OrdinalIgnoreCase))
                    return Falten(z[i + 1] + " " + z[i + 2]);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Clears the map, raster and bus caches so changed files are read again; the started-folder
    /// cache, pitch estimator and blink stamps are not reset here.
    /// </summary>
    public static void Vergessen()
    {
        _karten.Clear();
        _raster.Clear();
        _busse.Clear();
        NeoOmsiDienst.Vergessen();
    }

    /// <summary>
    /// Rounds the raw Colorscheme to an index into the bus's schemes, e.g. 2.4 selects the third
    /// scheme; a missing, negative or non-finite value, no BusPath, or an index past the list
    /// returns false.
    /// </summary>
    public static bool LackEintragen(ref BusState b, OpenOmsiStand s, string omsiDir)
    {
        // Nummer des Farbschemas aus den Rohwerten
        double nr = Roh(s, "Colorscheme");
        if (!double.IsFinite(nr) || nr < 0 || string.IsNullOrEmpty(b.BusPath)) return false;
        List<Bridge.Farbschema> schemas = OpenOmsiLack.Schemata(omsiDir, b.BusPath);
        int i = (int)Math.Round(nr);
        return i < schemas.Count && OpenOmsiLack.Eintragen(ref b, omsiDir, b.BusPath, schemas[i].Name);
    }
    /// <summary>
    /// Absent values are NaN, so threshold tests such as &gt; 0.5 are false for them.
    /// </summary>
    private static double Roh(OpenOmsiStand s, string n) =>
        s.Roh is not null && s.Roh.TryGetValue(n, out double v) ? v : double.NaN;
    private static bool Hat(OpenOmsiStand s, string n) =>
        s.Roh is not null && s.Roh.ContainsKey(n);
    /// <summary>
    /// Uses the primary name from LightVars, else the first present alternate, flagged zweifelhaft;
    /// if none is present the result is 0 and not vorhanden.
    /// </summary>
    private static (double wert, bool vorhanden, bool zweifelhaft) Fach(OpenOmsiStand s, int i)
    {
        string a = Bridge.LightVars[i];
        if (Hat(s, a)) return (Roh(s, a), true, false);
        if (i < Bridge.LightVarsAlt.Length)
            foreach (string alt in Bridge.LightVarsAlt[i])
                if (Hat(s, alt)) return (Roh(s, alt), true, true);
        return (0, false, false);
    }
    /// <summary>
    /// Non-finite values become 0 so the float fields never hold NaN or infinity.
    /// </summary>
    private static float F(double d) => double.IsFinite(d) ? (float)d : 0f;

    /// <summary>
    /// Wertet die Rohvariablen des Busses aus: Tueren, Blinker, Motor, Gang und Lichter.
    /// </summary>
    private static void RohAuswerten(OpenOmsiStand s)
    {
        // Die Schreibweise der Tuervariablen, die haeufiger vorkommt, gewinnt
        int zweig = 0, brueder = 0;
        // Counts which naming is present for the doors; a tie goes to the DoorVars names.
        for (int k = 0; k < Bridge.DoorVars.Length; k++)
        {
            if (Hat(s, Bridge.DoorVars[k])) zweig++;
            if (Hat(s, "door" + k)) brueder++;
        }
        if (zweig + brueder > 0)
        {
            bool alter = zweig >= brueder;
            int letzterLesbarer = -1;
            float[] werden = new float[Bridge.DoorVars.Length];
            // Values are clamped to 0..1 and the array is cut after the last readable door, e.g.
            // readable doors 0 and 2 give three entries with door 1 at 0.
            for (int i = 0; i < werden.Length; i++)
            {
                double v = Roh(s, alter ? Bridge.DoorVars[i] : "door" + i);
                if (double.IsFinite(v)) { werden[i] = (float)Math.Clamp(v, 0, 1); letzterLesbarer = i; }
            }
            s.Tueren = werden.Take(letzterLesbarer + 1).ToArray();
            s.Tuer = s.Tueren.Any(x => x > 0.1f);
        }
        // Beleuchtung ueber dieselbe Auswertung wie fuer BusState, ohne Blinker-Nachhalten
        BusState zwei = default;
        // Runs on a throwaway BusState with nachhalten off, so the one-second hold applies only
        // while a raw blinker variable is on; the shared blink stamps are still updated.
        LichtEintragen(ref zwei, s, Environment.TickCount64, false);
        // BlinkerR above 0.5 reports hazard; otherwise a BlinkerL of 2 reports right and 1 reports
        // left.
        s.Blinker = zwei.BlinkerR > 0.5f ? "hazard" : zwei.BlinkerL > 1.5f ? "right" : zwei.BlinkerL > 0.5f ? "left" : "off";
        // Motor stays null when engine_n is missing and is true above 50.
        s.Drehzahl = Roh(s, "engine_n"); s.Motor = double.IsFinite(s.Drehzahl) ? s.Drehzahl > 50 : (bool?)null;
        s.Strom = zwei.Stand > 0.5f || zwei.Fern > 0.5f;
        // Gang nur, wenn der Bus die Gangwahl meldet
        s.Gang = !Hat(s, "antrieb_getr_gangwahl") ? double.NaN : zwei.Abbl < 0.5f ? -1 : zwei.Abbl < 1.5f ? 0 : 1;
        s.BremsLicht = zwei.BrakePedal;
        s.RueckfahrLicht = zwei.ReverseOut;
        s.Hupe = (zwei.Flags & 2u) != 0;
        s.InnenLicht = (zwei.Flags & 8u) != 0 ? 1 : 0;
        // An Interior value above 0.5 reports 3; otherwise the headlight value is passed on.
        s.Scheinwerfer = zwei.Interior > 0.5f ? 3 : zwei.Headlight;
    }

    /// <summary>
    /// Traegt die Lichter aus den Rohvariablen in den Busdatensatz ein. Mit <paramref name="nachhalten"/>
    /// bleibt ein kurz gemeldeter Blinker eine Sekunde lang stehen.
    /// </summary>
    public static void LichtEintragen(ref BusState b, OpenOmsiStand s, long jetztMs, bool nachhalten = true)
    {
        // gedrueckt is false for absent variables; ersterWert returns the first present name, else
        // the value passed in, so fields keep their previous contents.
        bool gedrueckt(string n) => Roh(s, n) > 0.5;
        float ersterWert(float sonst, params string[] namen)
        {
            foreach (string n in namen)
                if (Hat(s, n)) return F(Roh(s, n));
            return sonst;
        }

        float li = F(Fach(s, 0).wert), re = F(Fach(s, 1).wert);
        // The alternate variable carries a sign: e.g. -1 becomes 1 for left, +1 becomes 2 for
        // right, near zero becomes 0.
        if (Fach(s, 0).zweifelhaft)
            li = li < -0.5f ? 1f : li > 0.5f ? 2f : 0f; // Ersatzvariable meldet den Blinker mit Vorzeichen
        // Only with both channels at 0: the lights_blinker variables stamp the time, and within
        // 1000 ms of a stamp left gives 1, else right gives 2.
        if (li == 0 && re == 0)
        {
            if (Roh(s, "lights_blinker_l") > 0.5) _blinkL = jetztMs;
            if (Roh(s, "lights_blinker_r") > 0.5) _blinkR = jetztMs;
            if (nachhalten
                || Roh(s, "lights_blinker_l") > 0.5 || Roh(s, "lights_blinker_r") > 0.5)
            {
                if (jetztMs - _blinkL < 1000) li = 1f;
                else if (jetztMs - _blinkR < 1000) li = 2f;
            }
        }
        b.BlinkerL = li; b.BlinkerR = re;
        b.Brake = F(Fach(s, 2).wert);
        var headFach = Fach(s, 3);
        float head = F(headFach.wert);
        // An alternate headlight value above 2.5 is capped at 2.
        if (headFach.zweifelhaft && head > 2.5f) head = 2;
        var innenFach = Fach(s, 4);
        // The interior value comes from slot 4 when present, otherwise from slot 11.
        float innen = innenFach.vorhanden ? F(innenFach.wert) : F(Fach(s, 11).wert);
        // Ohne Scheinwerferkanal: Ersatzkanal, sonst Zuendschluessel und Fernlichtschalter
        if (!headFach.vorhanden)
        {
            var ersatz = Fach(s, 12);
            if (ersatz.vorhanden)
                head = F(ersatz.wert);
            else
            {
                double schluessel = Roh(s, "cp_schluessel_rot");   // 0=AUS, 0.5=STAND, 1=FAHR
                double fern = Roh(s, "lights_sw_fern");
                // Key position maps to headlight, e.g. 0.5 gives 1 and 1 gives 2; the high-beam
                // switch then sets innen.
                head = schluessel > 0.8 ? 2 : schluessel > 0.2 ? 1 : 0;
                innen = fern > 0.5 ? 1 : 0;
            }
        }
        // Slot 16 above 0.5 raises the headlight to 2 and slot 17 raises it to 1; the value is
        // only raised, never lowered.
        float fallback = Fach(s, 16).wert > 0.5 ? 2 : Fach(s, 17).wert > 0.5 ? 1 : 0;
        if (fallback > head) head = fallback;
        b.Headlight = head; b.Interior = innen;
        b.Abbl = F(Fach(s, 5).wert); b.Fern = F(Fach(s, 6).wert);
        b.Stand = F(Fach(s, 7).wert); b.Eng = F(Fach(s, 8).wert); b.Inj = F(Fach(s, 9).wert);
        b.Lichthupe = F(Fach(s, 10).wert);
        b.BrakePedal = F(Roh(s, "lights_brems"));
        b.ReverseOut = F(Roh(s, "lights_rueckfahr"));
        var tempomat = Fach(s, 14);
        float tempomatOffset = tempomat.vorhanden ? F(tempomat.wert) : F(Fach(s, 13).wert);
        // Any HornVars entry or cockpit_hupe above 0.5 sets the horn; Flags keeps every bit except
        // 2 and 8, which are recomputed on each call.
        bool hupe = Bridge.HornVars.Append("cockpit_hupe").Any(gedrueckt);
        // Bit 2: Hupe, Bit 8: Innenlicht
        b.Flags = (b.Flags & ~(2u | 8u))
                | (hupe ? 2u : 0u) | (tempomatOffset > 0.5f ? 8u : 0u);
        // Display values keep their previous contents when none of the listed variables is
        // present.
        b.MatTermIdx = ersterWert(b.MatTermIdx, "Matrix_TerminusIndex", "IBIS_TerminusIndex", "ziel_aktuell");
        b.MatLinieComplex = ersterWert(b.MatLinieComplex, "Matrix_Linie_Complex", "IBIS_Linie_Complex");
        b.MatLinieSuffix = ersterWert(b.MatLinieSuffix, "Matrix_Linie_Suffix", "IBIS_Linie_Suffix");
        b.MatIbisRoute = ersterWert(b.MatIbisRoute, "Matrix_IBIS_Route", "IBIS_Route");
        b.MatPlusRoute = ersterWert(b.MatPlusRoute, "Matrix_IBISPlus_Route", "IBISPlus_Route");
    }

    /// <summary>
    /// Guards the static pitch estimator shared by NickSchaetzen and NickVergessen.
    /// </summary>
    private static readonly object _nickTor = new();
    /// <summary>
    /// _nickX NaN means no reference point yet; _nick NaN means no estimate yet.
    /// </summary>
    private static double _nickX = double.NaN, _nickY, _nickZ, _nick = double.NaN;
    private static string _nickBus = "";

    /// <summary>
    /// Laengsneigung aus dem Hoehenverlauf entlang der Fahrt, weil der Bus keinen Nickwinkel meldet.
    /// Nur Stuecke von mindestens 4 m, die ueberwiegend in Fahrtrichtung liegen, zaehlen. Ein
    /// gemeldeter Wert hat Vorrang.
    /// </summary>
    internal static void NickSchaetzen(OpenOmsiStand s)
    {
        // Does nothing outside neoomsi states or when a pitch was already reported.
        if (!s.Neo || double.IsFinite(s.Nick)) return;
        if (!double.IsFinite(s.WeltX) || !double.IsFinite(s.WeltY)
            || !double.IsFinite(s.Hoehe) || !double.IsFinite(s.Kurs)) return;
        lock (_nickTor)
        {
            // Neuer Bus oder neue Welt: der Schätzer beginnt von vorn, sonst geistert die Neigung des
            // letzten Flecks durch die neue Fahrt.
            if (s.Datei != _nickBus || double.IsNaN(_nickX))
            {
                _nickBus = s.Datei; _nickX = s.WeltX; _nickY = s.WeltY; _nickZ = s.Hoehe; _nick = double.NaN;
            }
            // Horizontal distance from the reference point to the current position.
            double dx = s.WeltX - _nickX, dy = s.WeltY - _nickY;
            double lauf = Math.Sqrt(dx * dx + dy * dy);
            if (lauf > 60) // Ortswechsel, Wiederholung, Spielstart
            {
                _nickX = s.WeltX; _nickY = s.WeltY; _nickZ = s.Hoehe; _nick = double.NaN;
            }
            else if (lauf >= 4)
            {
                // Nur der Anteil in Fahrtrichtung zaehlt
                double kurs = s.Kurs * Math.PI / 180;
                // Projects the move onto the heading in degrees, x by sine and y by cosine; at
                // least 70% of the segment must lie along it, forwards or backwards.
                double vor = dx * Math.Sin(kurs) + dy * Math.Cos(kurs);
                if (Math.Abs(vor) >= 0.7 * lauf)
                {
                    // Example: 5 m forward with 0.25 m rise gives atan(0.05), about 2.86 degrees,
                    // clamped to plus or minus 20; smoothing halves the gap, so a previous 2.0
                    // becomes 2.43.
                    double wert = Math.Clamp(
                        Math.Atan((s.Hoehe - _nickZ) / vor) * 180 / Math.PI, -20, 20);
                    // gleitend glaetten
                    _nick = double.IsNaN(_nick) ? wert : _nick + 0.5 * (wert - _nick);
                }
                // The reference moves after every segment of 4 m or more, even one rejected as
                // sideways.
                _nickX = s.WeltX; _nickY = s.WeltY; _nickZ = s.Hoehe;
            }
            // sonst das angefangene Stueck unter 4 m stehen lassen, bis es voll ist
            if (double.IsFinite(_nick)) s.Nick = Math.Round(_nick, 2);
        }
    }

    /// <summary>Am Ausspannen: der gemerkte Verlauf gilt dem Bus, nicht der Karte.</summary>
    internal static void NickVergessen()
    {
        // Resets the estimator so the next state starts from a fresh reference point.
        lock (_nickTor) { _nickX = double.NaN; _nick = double.NaN; _nickBus = ""; }
    }

    /// <summary>
    /// Initial stamps lie far in the past, halved so subtracting them from a tick count cannot
    /// overflow; both are shared across all calls.
    /// </summary>
    private static long _blinkL = long.MinValue / 2, _blinkR = long.MinValue / 2;
}
