/*
 * Collects the *.hof files from every vehicle folder under Vehicles, except folders ending in _KI,
 * into one shared folder, and later hands them back out. Einsammeln groups the bus copies by file
 * name and picks one version per name. It backs up the matching copies and replaces them with a
 * hard link or copy of the collected file. Verteilen brings every bus into line with the
 * collection, and Zuruecksetzen removes managed files and restores backups. Between runs, state
 * lives only in _verteilt.txt, keyed by (bus, file), and _ziele.txt. A bus file counts as managed
 * only while its key is in _verteilt.txt.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Sammelt Hofdateien (*.hof) aus allen Busordnern in einen gemeinsamen Ordner
/// (Hofdateien), legt von jeder Datei die beste Fassung dort ab und gleicht die
/// Busse dagegen an. Welche Dateien der Launcher selbst hingelegt hat, steht in
/// <c>_verteilt.txt</c>; nur diese fasst er später wieder an. Wohin jede Datei beim
/// Austeilen kommt, steht in <c>_ziele.txt</c>.
/// </summary>
public static class Hofsammlung
{
    /// <summary>Ordnername für die gesammelten Dateien.</summary>
    public const string OrdnerName = "Hofdateien";

    /// <summary>
    /// Win32 call taking the new link path first and the existing file second, with no security
    /// attributes. It returns false on failure, and Hinlegen then falls back to a plain copy.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateHardLinkW(string neu, string vorhanden, nint sicherheit);

    /// <summary>Latin-1: jedes Byte wird ein Zeichen — so bleibt die Datei unverändert lesbar.</summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// The collection folder sits directly in the given root. All bookkeeping files live inside it,
    /// and only *.hof files there count as collected.
    /// </summary>
    public static string Ordner(string omsi) => Path.Combine(omsi, OrdnerName);

    /// <summary>Merkliste der Dateien, die der Launcher in Busordner gelegt hat.</summary>
    private static string VerteiltDatei(string omsi) =>
        Path.Combine(Ordner(omsi), "_verteilt.txt");

    /// <summary>Wohin jede gesammelte Datei beim Austeilen kommt (_ziele.txt).</summary>
    private static string ZieleDatei(string omsi) =>
        Path.Combine(Ordner(omsi), "_ziele.txt");

    /// <summary>Bericht des letzten Einsammelns.</summary>
    private static string BerichtDatei(string omsi) =>
        Path.Combine(Ordner(omsi), "_bericht.txt");

    /// <summary>Sicherungen der beim Einsammeln ersetzten Busdateien.</summary>
    private static string SicherungOrdner(string omsi) =>
        Path.Combine(Ordner(omsi), "_Sicherung");

    /// <summary>Andere Fassungen derselben Datei, die nicht gesammelt wurden.</summary>
    private static string FassungenOrdner(string omsi) =>
        Path.Combine(Ordner(omsi), "_Fassungen");

    /// <summary>Schalter im Launcher — Standard an.</summary>
    public static bool AutomatischAn =>
        Settings.Get("hof_verteilen", "1") == "1";

    /// <summary>
    /// Liest eine Hofdatei: Name, Prüfsumme des Kerns (Name und alles ab dem ersten
    /// AddTerminus-Abschnitt, sonst die ganze Datei), Prüfsumme der ganzen Datei,
    /// Format (globale Zeichenketten und häufigste Länge der AddTerminus-Abschnitte)
    /// und Umfang (Anzahl der Ziele und Fahrten).
    /// </summary>
    public static Info? Lesen(string pfad)
    {
        // Any read error makes the method return null, and every caller skips null results.
        try
        {
            byte[] rohbytes = File.ReadAllBytes(pfad);
            // Latin-1 maps each byte to exactly one char, so Latin1.GetBytes on the core text
            // gives back the original bytes. Stripping CR makes Kern ignore line-ending
            // differences, while Voll hashes the raw bytes and does not.
            string roh = Latin1.GetString(rohbytes).Replace("\r", "");
            string[] zeilen = roh.Split('\n');

            string name = "";
            int global = -1;
            int fahrten = 0;
            // The key is the number of lines after a plain [addterminus] header, the value is how
            // many such sections had that length; blank lines count too.
            var anteile = new Dictionary<int, int>();   // Anzahl Abschnitte je Zeilenzahl nach [addterminus]
            int kernStart = -1;
            // -1 means the scan is not inside a plain [addterminus] section; 0 and up counts the
            // lines seen so far in one.
            int anteil = -1;
            for (int i = 0; i < zeilen.Length; i++)
            {
                string zeile = zeilen[i].TrimEnd();
                if (zeile.StartsWith("["))
                {
                    // A new header closes the running section; for example, a header followed by 4
                    // lines and then another header adds one to anteile[4].
                    if (anteil > 0) anteile[anteil] = anteile.GetValueOrDefault(anteil) + 1;
                    anteil = -1;
                    string l = zeile.ToLowerInvariant();
                    // Only the first [name] and first [global_strings] are used, each taking the
                    // next line. A present but unparsable count leaves global at 0, because
                    // TryParse sets 0 on failure; -1 remains only when the section is missing.
                    if (l == "[name]" && i + 1 < zeilen.Length && name.Length == 0)
                        name = zeilen[i + 1].Trim();
                    else if (l == "[global_strings]" && i + 1 < zeilen.Length && global < 0)
                        int.TryParse(zeilen[i + 1].Trim(), out global);

                    // Trips include every header beginning with [addterminus, including longer
                    // variants, plus [infosystem_trip]; this total becomes Umfang.
                    if (l.StartsWith("[addterminus") || l == "[infosystem_trip]")
                        fahrten++;
                    // The core starts at the first addterminus-like header of any variant, whereas
                    // section lengths are counted only for the exact [addterminus].
                    if (l.StartsWith("[addterminus") && kernStart < 0)
                        kernStart = i;
                    if (l == "[addterminus]")
                        anteil = 0;
                }
                else if (anteil >= 0)
                    anteil++;
            }
            // Closes a section that runs to the end of the file, which no following header would
            // close.
            if (anteil > 0) anteile[anteil] = anteile.GetValueOrDefault(anteil) + 1;
            // Picks the most frequent section length, with ties going to the shorter one: counts
            // {4:3, 5:3, 6:1} give 4.
            int hauptanteil = anteile.Count == 0
                ? 0
                : anteile.OrderByDescending(p => p.Value).ThenBy(p => p.Key).First().Key;
            // Everything before the first addterminus header except the name, such as the global
            // strings, is left out of Kern. Two files that differ only there therefore share a
            // core; without such a header the whole CR-stripped text is used.
            string kern = name + "\n" + (kernStart >= 0
                ? string.Join("\n", zeilen.Skip(kernStart))
                : roh);
            // Format comes out like "g12/z4"; a missing [global_strings] gives g-1, and no plain
            // [addterminus] section gives z0.
            return new Info(
                pfad, Path.GetFileName(pfad), name,
                Pruefsumme(Latin1.GetBytes(kern)), Pruefsumme(rohbytes),
                $"g{global}/z{hauptanteil}", fahrten);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Prüfsumme als Hex, 16 Zeichen.</summary>
    private static string Pruefsumme(byte[] bytes)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        // Keeps the first 16 hex digits, which is 64 bits of the MD5. The value is only compared
        // for equality with other checksums.
        return Convert.ToHexString(md5.ComputeHash(bytes)).Substring(0, 16);
    }

    /// <summary>Prüfsumme einer Datei als Hex, 16 Zeichen.</summary>
    private static string Voll(string pfad)
    {
        try
        {
            return Pruefsumme(File.ReadAllBytes(pfad));
        }
        catch
        {
            // An empty string stands for an unreadable file, and callers treat it as having no
            // current checksum.
            return "";
        }
    }

    /// <summary>Liest _ziele.txt; fehlende Datei = nichts hinterlegt.</summary>
    private static Dictionary<string, Ziel> ZieleLaden(string omsi)
    {
        // File names are matched without case.
        var z = new Dictionary<string, Ziel>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(ZieleDatei(omsi)))
                foreach (string zeile in File.ReadAllLines(ZieleDatei(omsi), Encoding.UTF8))
                {
                    if (zeile.StartsWith("#")) continue;
                    string[] f = zeile.Split('|');
                    if (f.Length < 2 || f[0].Trim().Length == 0) continue;
                    // Lines read "Datei|Bus1;Bus2" or "Datei|*|Bus1;Bus2"; a "*" in the second
                    // field sets the everywhere flag and moves the bus list to the third field.
                    bool u = f[1].Trim() == "*";
                    string satzteile = u ? (f.Length > 2 ? f[2] : "") : f[1];
                    var zuordnung = new HashSet<string>(
                        satzteile.Split(';').Select(t => t.Trim()).Where(t => t.Length > 0),
                        StringComparer.OrdinalIgnoreCase);
                    // When the same file appears twice, the later line wins.
                    z[f[0].Trim()] = new Ziel(u, zuordnung);
                }
        }
        catch
        {
            // kaputt ist wie fehlend
        }
        return z;
    }

    /// <summary>
    /// Rewrites the whole file: header comments first, then one line per file sorted by name.
    /// </summary>
    private static void ZieleSpeichern(string omsi, Dictionary<string, Ziel> ziele)
    {
        var a = new List<string>
        {
            "# JalbeRo: Wohin jede Hofdatei aus diesem Ordner geht.",
            "#   Datei|Bus1;Bus2      nur in diese Busordner (so steht es nach dem Einsammeln)",
            "#   Datei|*|Bus1;Bus2    in alle Busse, die schon eine Hofdatei im selben Format haben",
            "# Fehlt eine Datei hier, gilt *. Den Schalter gibt es auch in den Launcher-Optionen."
        };
        a.AddRange(ziele.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p =>
        {
            string busse = string.Join(";", p.Value.Busse.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
            // An empty bus list is written as "Datei|" or "Datei|*|", which ZieleLaden reads back
            // as the same rule.
            return p.Key + "|" + (p.Value.Ueberall ? "*|" + busse : busse);
        }));
        File.WriteAllLines(ZieleDatei(omsi), a, new UTF8Encoding(false));
    }

    /// <summary>Gilt die Datei überall hin?</summary>
    public static bool UeberallAn(string omsi, string datei) =>
        !ZieleLaden(omsi).TryGetValue(datei, out var z) || z.Ueberall;

    /// <summary>Setzt den Überall-Schalter einer Datei.</summary>
    public static void UeberallSetzen(string omsi, string datei, bool ueberall)
    {
        var z = ZieleLaden(omsi);
        // Only the flag changes; an existing bus list is kept as it is, and a new entry starts
        // with an empty list.
        var busse = z.TryGetValue(datei, out var alt) ? alt.Busse : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        z[datei] = new Ziel(ueberall, busse);
        ZieleSpeichern(omsi, z);
    }

    /// <summary>Hat der Launcher die Datei in diesen Bus gelegt?</summary>
    public static bool IstVerteilt(string omsi, string bus, string datei) =>
        Verteilt.Laden(omsi).Eintraege.ContainsKey((bus, datei));

    /// <summary>Alle Busordner außer den KI-Fahrzeugen, alphabetisch.</summary>
    private static IEnumerable<string> BusOrdner(string omsi)
    {
        // Yields bare folder names under Vehicles, which serve as the bus keys in both text files;
        // the enumeration is lazy.
        string v = Path.Combine(omsi, "Vehicles");
        if (!Directory.Exists(v)) yield break;
        foreach (string ord in Directory.GetDirectories(v).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileName(ord);
            // Folders ending in _KI are never collected from or distributed to.
            if (!name.EndsWith("_KI", StringComparison.OrdinalIgnoreCase))
                yield return name;
        }
    }

    /// <summary>Legt eine Datei dort ab: erst als Hardlink, sonst als Kopie.</summary>
    private static string Hinlegen(string quelle, string ziel)
    {
        // The target is deleted first, because both the link call and File.Copy without overwrite
        // fail on an existing file. The returned "link" or "kopie" is stored as the Art column in
        // _verteilt.txt.
        if (File.Exists(ziel)) File.Delete(ziel);
        if (CreateHardLinkW(ziel, quelle, nint.Zero))
            return "link";
        File.Copy(quelle, ziel);
        return "kopie";
    }

    /// <summary>
    /// Gleicht alle Busse gegen den Sammelordner an: Dateien, die ein Bus nicht mehr
    /// bekommen soll, werden entfernt, erlaubte werden neu hingelegt oder erneuert.
    /// Im Bus geänderte Dateien bleiben unangetastet.
    /// </summary>
    public static Ergebnis Verteilen(string omsi)
    {
        var e = new Ergebnis();
        string quelle = Ordner(omsi);
        // Without a collection folder nothing happens at all, and even existing _verteilt.txt
        // entries stay as they are.
        if (!Directory.Exists(quelle)) return e;

        // Unreadable collected files are dropped here. Their managed bus copies therefore go
        // through the removal branch below, since nachDatei has no entry for them.
        var hofs = Directory.GetFiles(quelle, "*.hof")
            .Select(Lesen)
            .Where(i => i != null)
            .Select(i => i!)
            .ToList();
        var verteilt = Verteilt.Laden(omsi);
        // Stops early when there is nothing to hand out and nothing managed to check.
        if (hofs.Count == 0 && verteilt.Eintraege.Count == 0) return e;

        var ziele = ZieleLaden(omsi);
        var nachDatei = hofs.ToDictionary(z => z.Datei, StringComparer.OrdinalIgnoreCase);

        foreach (string bus in BusOrdner(omsi))
        {
            string ordner = Path.Combine(omsi, "Vehicles", bus);
            string[] dateienImBus;
            try
            {
                // A bus folder that cannot be listed is skipped, and its managed entries stay
                // untouched.
                dateienImBus = Directory.GetFiles(ordner, "*.hof");
            }
            catch
            {
                continue;
            }
            bool hatEintraege = verteilt.Eintraege.Keys
                .Any(k => string.Equals(k.Item1, bus, StringComparison.OrdinalIgnoreCase));
            // A bus that has no .hof file and no managed entry is never given one, even if
            // _ziele.txt lists it by name.
            if (dateienImBus.Length == 0 && !hatEintraege) continue;
            // Counts buses that were actually reconciled.
            e.Busse++;

            // Welche Formate gibt es in diesem Bus schon?
            var formate = new HashSet<string>(
                dateienImBus.Select(Lesen).Where(i => i != null).Select(i => i!.Format));

            // Verteilte Dateien, die hier nicht mehr hingehören, wieder entfernen
            foreach (var setz in verteilt.Eintraege.Keys
                         .Where(k => string.Equals(k.Item1, bus, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Entries that are still allowed are left for the second loop, which refreshes
                // them.
                if (nachDatei.TryGetValue(setz.Item2, out var sammel) && Erlaubt(ziele, sammel, bus, formate))
                    continue;
                string pfad = Path.Combine(ordner, setz.Item2);
                // A missing bus file yields "", which skips the changed check, so only the entry
                // is dropped.
                string jetzt = File.Exists(pfad) ? Voll(pfad) : "";
                // The file differs from what was recorded. It is still removed if it equals the
                // current collection version, but it is kept and forgotten if it matches neither
                // or the name is no longer collected.
                if (jetzt.Length > 0 && jetzt != verteilt.Eintraege[setz].Item1)
                {
                    if (sammel == null || jetzt != sammel.Voll)
                    {
                        e.Geaendert++;
                        e.Zeilen.Add($@"{bus}\{setz.Item2}: im Bus geändert – bleibt liegen, nicht mehr verwaltet");
                        verteilt.Eintraege.Remove(setz);
                        continue;
                    }
                }
                try
                {
                    if (File.Exists(pfad)) File.Delete(pfad);
                    verteilt.Eintraege.Remove(setz);
                    e.Entfernt++;
                    e.Zeilen.Add($@"{bus}\{setz.Item2}: entfernt");
                }
                catch (Exception ex)
                {
                    e.Fehler++;
                    e.Zeilen.Add($@"{bus}\{setz.Item2}: nicht entfernt ({ex.Message})");
                }
            }

            // Erlaubte Dateien hinlegen oder erneuern
            foreach (var hof in hofs)
            {
                // Erlaubt decides per bus, reading the entry in _ziele.txt together with the
                // formats already present.
                if (!Erlaubt(ziele, hof, bus, formate)) continue;
                string ziel = Path.Combine(ordner, hof.Datei);
                // When the key is missing, eintrag stays at its default; that value is only read
                // after verwaltet has been checked.
                bool verwaltet = verteilt.Eintraege.TryGetValue((bus, hof.Datei), out var eintrag);
                try
                {
                    if (File.Exists(ziel))
                    {
                        // The bus has its own unmanaged file of this name, so it is left alone and
                        // also not recorded.
                        if (!verwaltet) continue; // eigene Datei des Busses: nicht anfassen
                        string jetzt = Voll(ziel);
                        // The bus copy already matches the collection. The stored checksum is
                        // updated to the current one and the recorded Art is kept.
                        if (jetzt == hof.Voll)
                        {
                            e.Unveraendert++;
                            verteilt.Eintraege[(bus, hof.Datei)] = (hof.Voll, eintrag.Item2);
                            continue;
                        }
                        // Example: recorded checksum A, collection now B. A bus file still at A
                        // gets renewed, while a bus file at C was edited locally, so it is kept
                        // and dropped from management.
                        if (jetzt != eintrag.Item1)
                        {
                            e.Geaendert++;
                            e.Zeilen.Add($@"{bus}\{hof.Datei}: im Bus geändert – bleibt als eigene Fassung");
                            verteilt.Eintraege.Remove((bus, hof.Datei));
                            continue;
                        }
                        string art = Hinlegen(hof.Pfad, ziel);
                        verteilt.Eintraege[(bus, hof.Datei)] = (hof.Voll, art);
                        e.Erneuert++;
                        e.Zeilen.Add($@"{bus}\{hof.Datei}: erneuert");
                    }
                    else
                    {
                        string art = Hinlegen(hof.Pfad, ziel);
                        verteilt.Eintraege[(bus, hof.Datei)] = (hof.Voll, art);
                        e.Neu++;
                        e.Zeilen.Add($@"{bus}\{hof.Datei}: neu ({art})");
                    }
                }
                catch (Exception ex)
                {
                    e.Fehler++;
                    e.Zeilen.Add($@"{bus}\{hof.Datei}: {ex.Message}");
                }
            }
        }

        // The list is saved once after all buses, so a crash partway through loses this run's
        // entries; a save error only counts as a failure.
        try { verteilt.Speichern(omsi); }
        catch (Exception ex) { e.Fehler++; e.Zeilen.Add($"Merkliste: {ex.Message}"); }
        return e;
    }

    /// <summary>Darf die gesammelte Datei in diesen Bus?</summary>
    private static bool Erlaubt(Dictionary<string, Ziel> ziele, Info z, string bus, HashSet<string> formate)
    {
        // An explicit rule without "*" limits the file to the listed buses only, whatever the
        // formats are.
        if (ziele.TryGetValue(z.Datei, out var ziel) && !ziel.Ueberall)
            return ziel.Busse.Contains(bus);
        // With no rule, or a "*" rule, a bus qualifies if it already holds any .hof of the same
        // Format or is listed. For example, "x.hof|*|B1" allows B1 always and B2 only when a
        // format matches.
        return formate.Contains(z.Format) || ziel != null && ziel.Busse.Contains(bus);
    }

    /// <summary>
    /// Sammelt die Hofdateien aller Busse ein. Je Dateiname wird eine Sammelfassung
    /// gewählt (die schon gesammelte, sonst die häufigste); passende Kopien werden
    /// gesichert und durch einen Link auf die Sammelfassung ersetzt, andere Fassungen
    /// bleiben im Bus und werden unter _Fassungen abgelegt. Ohne <paramref name="ausfuehren"/>
    /// wird nur der Plan erstellt.
    /// </summary>
    public static Plan Einsammeln(string omsi, bool ausfuehren, bool angleichen = false)
    {
        var plan = new Plan();
        string sammel = Ordner(omsi);
        // Loaded so that files the launcher placed itself do not vote on the chosen version.
        var verteilt = Verteilt.Laden(omsi);
        var kopien = new List<(string Bus, Info Daten)>();
        var busse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string bus in BusOrdner(omsi))
        {
            string[] dateien;
            try
            {
                dateien = Directory.GetFiles(Path.Combine(omsi, "Vehicles", bus), "*.hof");
            }
            catch
            {
                continue;
            }
            foreach (string datei in dateien)
            {
                // Managed copies are skipped so that they neither count toward a version nor get
                // backed up again.
                if (verteilt.Eintraege.ContainsKey((bus, Path.GetFileName(datei)))) continue;
                var info = Lesen(datei);
                if (info == null) continue;
                kopien.Add((bus, info));
                busse.Add(bus);
            }
        }
        // Counts only buses that contributed at least one readable unmanaged copy.
        plan.Busse = busse.Count;

        foreach (var gruppe in kopien
                     .GroupBy(k => k.Daten.Datei, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A file already in the collection always stays the chosen version, and the voting
            // below is skipped.
            string vorhandenPfad = Path.Combine(sammel, gruppe.Key);
            Info? vorhanden = File.Exists(vorhandenPfad) ? Lesen(vorhandenPfad) : null;
            Info gewaehlt;
            if (vorhanden != null)
                gewaehlt = vorhanden;
            else
            {
                // Copies are grouped by core. Each version keeps its first copy, its copy count
                // and its newest write time. Versions are ranked first by how many copies in the
                // whole group share that version's Name, then by how many share both Name and
                // Format.
                var fassungen = gruppe
                    .GroupBy(k => k.Daten.Kern)
                    .Select(k => (Daten: k.First().Daten, Anzahl: k.Count(), Zeit: k.Max(x => SafeZeit(x.Daten.Pfad))))
                    .OrderByDescending(k => gruppe.Count(a => a.Daten.Name == k.Daten.Name))
                    .ThenByDescending(k => gruppe.Count(a => a.Daten.Name == k.Daten.Name && a.Daten.Format == k.Daten.Format));
                // angleichen prefers more destinations and trips over more copies; otherwise copy
                // count comes first and size breaks ties.
                var sortiert = angleichen
                    ? fassungen.ThenByDescending(k => k.Daten.Umfang).ThenByDescending(k => k.Anzahl)
                    : fassungen.ThenByDescending(k => k.Anzahl).ThenByDescending(k => k.Daten.Umfang);
                // The last tie-breaker is the newest write time. The chosen Info's Pfad points at
                // that version's first copy, which is the one later copied into the collection.
                gewaehlt = sortiert.ThenByDescending(k => k.Zeit).First().Daten;
            }

            var verknuepft = new List<(string Bus, Info Daten)>();
            var eigene = new List<(string Bus, Info Daten)>();
            foreach (var (bus, daten) in gruppe)
            {
                bool gleicherKern = daten.Kern == gewaehlt.Kern;
                // A copy is linked only when Name and Format match. With angleichen a different
                // core is replaced too, otherwise it must be identical.
                if (daten.Name == gewaehlt.Name && daten.Format == gewaehlt.Format && (gleicherKern || angleichen))
                    verknuepft.Add((bus, daten));
                else
                {
                    eigene.Add((bus, daten));
                    // Counts copies that look like the same file but carry a different core and
                    // are therefore kept.
                    if (daten.Name == gewaehlt.Name && daten.Format == gewaehlt.Format)
                        plan.Abweichend++;
                }
            }

            plan.Dateien++;
            // Nonzero only with angleichen, since without it every linked copy already has the
            // chosen core.
            plan.Ersetzen += verknuepft.Count(x => x.Daten.Kern != gewaehlt.Kern);
            plan.Gleich += verknuepft.Count(x => x.Daten.Kern == gewaehlt.Kern);
            plan.EigeneFassungen += eigene.Count;
            int fassungsZahl = gruppe.Select(a => a.Daten.Kern).Distinct().Count();
            plan.Zeilen.Add(
                $"{gruppe.Key}: {gruppe.Count()} Kopien in {fassungsZahl} Fassung(en) – Sammelfassung „{gewaehlt.Name}“ "
                + $"({gewaehlt.Umfang} Ziele und Fahrten{(vorhanden != null ? ", schon in der Sammlung" : "")}); {verknuepft.Count} verknüpft, {eigene.Count} eigene Fassung(en) bleiben"
                + (eigene.Count > 0 ? " (" + string.Join(", ", eigene.Select(b => b.Bus)) + ")" : ""));
            // The last element is the set of linked buses, which later feeds the file's bus list
            // in _ziele.txt.
            plan.Gruppen.Add((gewaehlt, verknuepft, eigene,
                new HashSet<string>(verknuepft.Select(x => x.Bus), StringComparer.OrdinalIgnoreCase)));
        }

        // In plan-only mode the file system is never touched.
        if (!ausfuehren) return plan;

        Directory.CreateDirectory(sammel);
        // Captured before any copying, so only files that were collected before this run can keep
        // the everywhere flag.
        var schonDa = new HashSet<string>(
            Directory.GetFiles(sammel, "*.hof").Select(f => Path.GetFileName(f)),
            StringComparer.OrdinalIgnoreCase);
        // One backup folder per run, named by local time so the names sort chronologically.
        string stempel = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string sicherung = Path.Combine(SicherungOrdner(omsi), stempel);
        var ziele = ZieleLaden(omsi);

        foreach (var g in plan.Gruppen)
        {
            string sammeldatei = Path.Combine(sammel, g.Wohin.Datei);
            // An existing collected file is never overwritten.
            if (!File.Exists(sammeldatei))
                File.Copy(g.Wohin.Pfad, sammeldatei);

            // Andere Fassungen zum späteren Austauschen aufheben
            foreach (var andere in g.Kopien.Concat(g.Behalt)
                         .GroupBy(x => x.Daten.Kern)
                         .Where(k => k.Key != g.Wohin.Kern))
            {
                string fassungen = Path.Combine(FassungenOrdner(omsi), Path.GetFileNameWithoutExtension(g.Wohin.Datei));
                Directory.CreateDirectory(fassungen);
                string ablage = Path.Combine(fassungen, "aus " + andere.First().Bus + ".hof");
                if (!File.Exists(ablage))
                    try { File.Copy(andere.First().Daten.Pfad, ablage); } catch { }
            }

            // Each linked copy is backed up before Hinlegen deletes it, so Zuruecksetzen can bring
            // it back. The recorded checksum is that of the collected file.
            foreach (var (bus, daten) in g.Kopien)
            {
                try
                {
                    string sicherungBus = Path.Combine(sicherung, bus);
                    Directory.CreateDirectory(sicherungBus);
                    File.Copy(daten.Pfad, Path.Combine(sicherungBus, daten.Datei), true);
                    string art = Hinlegen(sammeldatei, daten.Pfad);
                    verteilt.Eintraege[(bus, daten.Datei)] = (Voll(sammeldatei), art);
                }
                catch (Exception ex)
                {
                    plan.Zeilen.Add($@"FEHLER {bus}\{daten.Datei}: {ex.Message}");
                }
            }

            ziele.TryGetValue(g.Wohin.Datei, out var ziel);
            // Example: a newly collected x.hof linked in B1 and B2 becomes "x.hof|B1;B2", so it
            // goes only to those buses. A file that was already collected keeps "*" unless a rule
            // without "*" already existed.
            bool ueberall = schonDa.Contains(g.Wohin.Datei) && (ziel == null || ziel.Ueberall);
            var zielBusse = ziel?.Busse ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // New linked buses are added to any bus list already stored.
            zielBusse.UnionWith(g.Busse);
            ziele[g.Wohin.Datei] = new Ziel(ueberall, zielBusse);
        }

        // Both lists are saved only after every group is done.
        verteilt.Speichern(omsi);
        ZieleSpeichern(omsi, ziele);

        try
        {
            string[] kopf =
            {
                "JalbeRo: Hofdateien eingesammelt am " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
                $"{plan.Dateien} Hofdateien aus {plan.Busse} Bussen. {plan.Gleich} waren schon gleich, {plan.Ersetzen} wurden angeglichen, {plan.EigeneFassungen} eigene Fassungen bleiben in ihrem Bus.",
                @"Sicherung der ersetzten Dateien: _Sicherung\" + stempel,
                "Andere Fassungen zum Austauschen: _Fassungen",
                ""
            };
            // The report is written with a BOM, while the two lists are written without one.
            File.WriteAllLines(BerichtDatei(omsi), kopf.Concat(plan.Zeilen), new UTF8Encoding(true));
        }
        catch
        {
            // Bericht ist nur zur Ansicht
        }
        return plan;
    }

    private static DateTime SafeZeit(string pfad)
    {
        try
        {
            return File.GetLastWriteTimeUtc(pfad);
        }
        catch
        {
            // An unreadable time ranks lowest in the final tie-break.
            return DateTime.MinValue;
        }
    }

    /// <summary>
    /// Nimmt alle verteilten Dateien wieder aus den Bussen (im Bus geänderte bleiben)
    /// und legt fehlende Dateien aus den Sicherungen zurück.
    /// </summary>
    public static Ergebnis Zuruecksetzen(string omsi)
    {
        var e = new Ergebnis();
        var verteilt = Verteilt.Laden(omsi);
        // The current collection is keyed by file name, so a bus copy can be told apart from a
        // local edit.
        var sammlung = Directory.Exists(Ordner(omsi))
            ? Directory.GetFiles(Ordner(omsi), "*.hof")
                .Select(Lesen)
                .Where(i => i != null)
                .ToDictionary(i => i!.Datei, i => i!, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);

        // Iterates over a snapshot, because entries are removed inside the loop.
        foreach (var (schluessel, wert) in verteilt.Eintraege.ToList())
        {
            string pfad = Path.Combine(omsi, "Vehicles", schluessel.Item1, schluessel.Item2);
            // If the bus folder is gone, its entry stays in the list.
            if (!Directory.Exists(Path.GetDirectoryName(pfad))) continue;
            try
            {
                if (File.Exists(pfad))
                {
                    string jetzt = Voll(pfad);
                    // A file that differs from the recorded checksum but equals the current
                    // collection version is still deleted; any other difference is treated as a
                    // local edit.
                    if (jetzt != wert.Item1)
                    {
                        if (!sammlung.TryGetValue(schluessel.Item2, out var quelle) || quelle.Voll != jetzt)
                        {
                            e.Geaendert++;
                            e.Zeilen.Add($@"{schluessel.Item1}\{schluessel.Item2}: im Bus geändert – bleibt");
                            verteilt.Eintraege.Remove(schluessel);
                            continue;
                        }
                    }
                    // A file that is already gone only loses its entry, and this is still counted
                    // as Entfernt.
                    File.Delete(pfad);
                }
                verteilt.Eintraege.Remove(schluessel);
                e.Entfernt++;
            }
            catch (Exception ex)
            {
                e.Fehler++;
                e.Zeilen.Add($@"{schluessel.Item1}\{schluessel.Item2}: {ex.Message}");
            }
        }

        string sicherung = SicherungOrdner(omsi);
        if (Directory.Exists(sicherung))
        {
            // Run folders are named yyyyMMdd-HHmmss, so ordinal order is oldest first. The
            // earliest backup of a file is restored, and later ones skip it because it now exists.
            foreach (string lauf in Directory.GetDirectories(sicherung).OrderBy(x => x, StringComparer.Ordinal))
                foreach (string busSicherung in Directory.GetDirectories(lauf))
                {
                    string busOrdner = Path.Combine(omsi, "Vehicles", Path.GetFileName(busSicherung));
                    if (!Directory.Exists(busOrdner)) continue;
                    foreach (string datei in Directory.GetFiles(busSicherung, "*.hof"))
                    {
                        string ziel = Path.Combine(busOrdner, Path.GetFileName(datei));
                        // Never overwrites a file the bus already has; each restored file counts
                        // as Neu.
                        if (File.Exists(ziel)) continue;
                        try
                        {
                            File.Copy(datei, ziel);
                            e.Neu++;
                        }
                        catch (Exception ex)
                        {
                            e.Fehler++;
                            e.Zeilen.Add(ex.Message);
                        }
                    }
                }
        }

        // Save errors are ignored here, so the result shows no failure for them.
        try { verteilt.Speichern(omsi); }
        catch { }
        return e;
    }

    /// <summary>Zustand des Sammelordners für die Anzeige.</summary>
    public static Stand StandLesen(string omsi)
    {
        string o = Ordner(omsi);
        if (!Directory.Exists(o))
            return new Stand(false, 0, 0, 0, new List<string>());

        // The display list is sorted using the current culture and ignoring case.
        var dateien = Directory.GetFiles(o, "*.hof").Select(Path.GetFileName).Select(x => x!).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList();
        var verteilt = Verteilt.Laden(omsi);
        // Counts distinct buses regardless of case.
        int busse = verteilt.Eintraege.Keys.Select(k => k.Item1.ToLowerInvariant()).Distinct().Count();
        return new Stand(true, dateien.Count, verteilt.Eintraege.Count, busse, dateien);
    }

    /// <summary>Eine gelesene Hofdatei.</summary>
    public sealed record Info(string Pfad, string Datei, string Name, string Kern, string Voll, string Format, int Umfang);

    /// <summary>Welche Datei der Launcher in welchen Bus gelegt hat.</summary>
    private sealed class Verteilt
    {
        public static Verteilt Laden(string omsi)
        {
            var v = new Verteilt();
            try
            {
                if (File.Exists(VerteiltDatei(omsi)))
                    foreach (string zeile in File.ReadAllLines(VerteiltDatei(omsi), Encoding.UTF8))
                    {
                        if (zeile.StartsWith("#")) continue;
                        string[] f = zeile.Split('|');
                        // Lines with fewer than three fields are skipped, and a missing Art column
                        // reads as "link"; fields are not trimmed.
                        if (f.Length >= 3)
                            v.Eintraege[(f[0], f[1])] = (f[2],
                                f.Length > 3 ? f[3] : "link");
                    }
            }
            catch
            {
                // kaputt ist wie fehlend
            }
            return v;
        }

        public void Speichern(string omsi)
        {
            var a = new List<string>
            {
                "# JalbeRo: Hofdateien, die der Launcher in Busordner gelegt hat (Bus|Datei|Pruefsumme|Art).",
                "# Nur diese fasst er wieder an. Bitte nicht von Hand aendern."
            };
            // Sorted by bus and then by file, so the output order is stable.
            a.AddRange(Eintraege
                .OrderBy(e => e.Key.Item1, StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Key.Item2, StringComparer.OrdinalIgnoreCase)
                .Select(e => $"{e.Key.Item1}|{e.Key.Item2}|{e.Value.Item1}|{e.Value.Item2}"));
            File.WriteAllLines(VerteiltDatei(omsi), a, new UTF8Encoding(false));
        }

        /// <summary>(Bus, Datei) → (Prüfsumme, Art).</summary>
        public readonly Dictionary<(string, string), (string, string)> Eintraege =
            new(new SchluesselVergleich());
    }

    /// <summary>
    /// Bus and file names are compared without case, so "Bus1|a.hof" and "bus1|A.HOF" are one key.
    /// </summary>
    private sealed class SchluesselVergleich : IEqualityComparer<(string, string)>
    {
        public bool Equals((string, string) a, (string, string) b) =>
            string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string, string) a) =>
            HashCode.Combine(a.Item1.ToLowerInvariant(), a.Item2.ToLowerInvariant());
    }

    /// <summary>Wohin eine Hofdatei beim Austeilen soll.</summary>
    private sealed record Ziel(bool Ueberall, HashSet<string> Busse);

    /// <summary>Ergebnis eines Verteilens, für das Protokoll.</summary>
    public sealed class Ergebnis
    {
        /// <summary>
        /// Verteilen fills all counters; Zuruecksetzen uses Neu for restored backups, Entfernt for
        /// removed files, Geaendert and Fehler.
        /// </summary>
        public int Neu, Erneuert, Entfernt, Unveraendert, Geaendert, Fehler, Busse;

        /// <summary>
        /// Unveraendert only shows when nothing was added, renewed, removed, changed or failed.
        /// </summary>
        public string Kurz =>
            Neu + Erneuert + Entfernt + Geaendert + Fehler == 0
                ? $"Hofdateien: alles aktuell ({Unveraendert} Dateien in {Busse} Bussen)"
                : $"Hofdateien: {Neu} neu, {Erneuert} erneuert, {Entfernt} entfernt"
                  + (Geaendert > 0 ? $", {Geaendert} im Bus geändert (nicht angefasst)" : "")
                  + (Fehler > 0 ? $", {Fehler} Fehler" : "");

        public readonly List<string> Zeilen = new();
    }

    /// <summary>Plan bzw. Ergebnis eines Einsammelns.</summary>
    public sealed class Plan
    {
        /// <summary>
        /// Abweichend counts copies with matching name and format but a different core that were
        /// left in their bus.
        /// </summary>
        public int Dateien, Ersetzen, Gleich, EigeneFassungen, Abweichend, Busse;
        public readonly List<string> Zeilen = new();
        /// <summary>
        /// Filled only by Einsammeln: Wohin is the chosen version, Kopien the copies to link,
        /// Behalt the copies kept, and Busse the linked buses.
        /// </summary>
        internal readonly List<(Info Wohin, List<(string Bus, Info Daten)> Kopien,
                     List<(string Bus, Info Daten)> Behalt, HashSet<string> Busse)> Gruppen = new();
    }

    /// <summary>Zustand des Sammelordners.</summary>
    public sealed record Stand(bool Da, int Sammeldateien, int Verteilt, int Busse, List<string> Dateien);
}
