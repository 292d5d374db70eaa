using System.Diagnostics;
using System.IO;
using System.Windows;

using DorviVex.Launcher.Models;

using JalbeRo;

namespace DorviVex.Launcher.Services;

public static class OpenOmsiStart
{
    /// <summary>Ist openOMSI oder neoOMSI als Spiel gewählt?</summary>
    public static bool Gewaehlt =>
        Spiel is "openomsi" or "neoomsi";
    public static bool Neo => Spiel == "neoomsi";
    /// <summary>
    /// The setting is trimmed and lower-cased, so " OpenOMSI " still counts as openOMSI; an unset
    /// value falls back to "omsi2", which is neither variant.
    /// </summary>
    private static string Spiel =>
        JalbeRo.Settings.Get("spiel", "omsi2").Trim().ToLowerInvariant();

    /// <summary>Der Einstellungsschlüssel für den Pfad der .exe:
    /// openomsi_exe, neoomsi_exe.</summary>
    public static string ExeSchluessel => Neo ? "neoomsi_exe" : "openomsi_exe";
    public static string ExeName => Neo ? "neoomsi.exe" : "openomsi.exe";

    /// <summary>
    /// Null is read as an empty name, so it never counts as neo; the match ignores case and
    /// extension.
    /// </summary>
    public static bool IstNeo(string exe)
        => Path.GetFileNameWithoutExtension(exe ?? "")
             .Equals("neoomsi", StringComparison.OrdinalIgnoreCase);

    /// <summary>openOMSI liegt nicht bei OMSI, sondern wo der Nutzer es ablegt -
    /// darum gilt der eingetragene Pfad zuerst.</summary>
    public static string ExeFinden()
    {
        // Surrounding quotes are stripped so a path pasted with quotes still resolves.
        var von = JalbeRo.Settings.Get(ExeSchluessel, "").Trim().Trim('"');
        // A stored path that no longer exists is skipped silently and the search falls through to
        // the usual folders.
        if (von.Length > 0 && File.Exists(von)) return SpielStattLauncher(von);

        // openOMSI liegt in aller Regel als eigener Ordner "openOMSI" im lokalen
        // Anwendungsordner, unter "Programs", im Benutzerordner oder direkt unter C:\.
        var ordner = Neo ? "neoOMSI" : "openOMSI";
        var profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var kandidaten = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ordner),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", ordner),
            Path.Combine(profil, ordner),
            @"C:\" + ordner,
        };

        // Dazu die Ordner in Downloads und auf dem Schreibtisch, deren Name mit
        // "openOMSI" beginnt (z. B. mit Jahreszahl dahinter) - Server-Fassungen zuletzt,
        // sonst die jüngsten zuerst.
        foreach (var wo in new[]
            {
                Path.Combine(profil, "Downloads"),
                Path.Combine(profil, "Desktop"),
            })
        {
            // A folder that cannot be listed only drops its own candidates; the other folders are
            // still searched.
            try
            {
                if (!Directory.Exists(wo)) continue;
                // Folders whose name contains "server" sort last; within each group the newest
                // write time comes first, so the most recent download wins.
                kandidaten.AddRange(Directory.GetDirectories(wo, ordner + "*")
                    .OrderBy(d => d.Contains("server", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                    .ThenByDescending(d => Directory.GetLastWriteTimeUtc(d)));
            }
            catch { }
        }

        // The first candidate holding the exe wins, so fixed install folders beat downloads and
        // desktop copies.
        foreach (var k in kandidaten)
        {
            var p = Path.Combine(k, ExeName);
            if (File.Exists(p)) return p;
        }
        // Empty means not found; callers test Length == 0 rather than null.
        return "";
    }


    /// <summary>Ist statt des Spiels ein Launcher eingetragen (z. B.
    /// "openomsi-launcher-app.exe"), wird das daneben liegende Spiel genommen.</summary>
    public static string SpielStattLauncher(string pfad)
    {
        // Only file names containing "launcher" are redirected; any other path is returned
        // unchanged, even if it is not the game.
        if (!Path.GetFileName(pfad).Contains("launcher", StringComparison.OrdinalIgnoreCase))
            return pfad;
        // openomsi.exe is tried before neoomsi.exe, so a folder holding both resolves to openOMSI
        // whatever variant is selected.
        foreach (var kenn in new[] { "openomsi.exe", "neoomsi.exe" })
        {
            var ziel = Path.Combine(Path.GetDirectoryName(pfad) ?? "", kenn);
            if (File.Exists(ziel)) return ziel;
        }
        return pfad;
    }

    /// <summary>Die Befehlszeile für openOMSI bzw. neoOMSI: Karte, Datum, Uhrzeit,
    /// Verkehr, Fahrgäste, Bus mit Hof und Anstrich, Dienst und Einstieg.</summary>
    public static List<string> Argumente(string omsi, string karteOrdner, DateTime wann,
        int einstieg, string busDatei, string hof, int repaint, OmsiStart.Fahrtwahl? fahrt,
        bool neo = false)
    {
        // Das Datum folgt dem Tag des Dienstes, sofern einer gesetzt ist; die Uhrzeit
        // bleibt die eingestellte.
        var tag = (fahrt != null && fahrt.Tag != default ? fahrt.Tag : wann).Date;
        // Invariant culture keeps the date as yyyy-MM-dd whatever the Windows locale is.
        var datum = tag.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var a = new List<string>
        {
            "--root", omsi,
            "--map", "maps/" + karteOrdner + "/global.cfg",
            "--date", datum,
            "--time", wann.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            "--traffic", "30",
            "--passengers", "--schedule", "--no-menu",
        };
        // Hof and paint are only passed together with a bus; without --bus they are dropped.
        if (busDatei.Length > 0)
        {
            a.Add("--bus");
            // Der Pfad des Busses mit "/" statt "\".
            a.Add(busDatei.Replace('\\', '/'));
            if (hof.Length > 0)
            {
                a.Add("--hof");
                a.Add(hof);
            }
            // Den Anstrich beim NAMEN des Schemas.
            var lack = LackName(busDatei, repaint);
            if (lack.Length > 0)
            {
                a.Add("--paint");
                a.Add(lack);
            }
        }

        // Der Dienst: Fahrplan (.ttl), Umlauf und Fahrt (ab eins gezählt), ganzer Umlauf.
        // neoOMSI kennt --keep-time nicht.
        if (fahrt != null && fahrt.Fahrplan.Length > 0 && fahrt.Umlauf.Length > 0)
        {
            a.Add("--line");
            a.Add(fahrt.Fahrplan);
            a.Add("--tour");
            a.Add(fahrt.Umlauf);
            a.Add("--trip");
            // The game counts trips from one while Eintrag counts from zero: entry 27 becomes
            // --trip 28.
            a.Add((fahrt.Eintrag + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            a.Add("--whole-tour");
            // neoOMSI does not know --keep-time and would quit on it, so it is left out there.
            if (!neo) a.Add("--keep-time");
            // With a duty and no chosen entry point the game picks the entry itself; a chosen
            // entry turns this off.
            if (einstieg < 0) a.Add("--auto-entry");
        }

        // Without a duty, -1 means no entry switch at all; 0 is a real first entry point.
        if (einstieg >= 0)
        {
            a.Add("--entry");
            a.Add(einstieg.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        a.Add("--lan-host");
        // 0 lets the game host on the next free port instead of a fixed one.
        a.Add("0");
        return a;
    }

    /// <summary>Der Anstrich des Schemas als Name für ,,--paint''. Ohne lesbare Liste
    /// bleibt es bei der Nummer (ab 1).</summary>
    public static string LackName(string busDatei, int repaint,
        List<string>? namen = null)
    {
        namen ??= LackListe(busDatei);
        // With no readable scheme list the number is passed as it stands, and 0 or less passes
        // nothing.
        if (namen.Count == 0)
            return repaint > 0 ? repaint.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // Ein vorgegebener Anstrich wird genommen, sofern er im Modell liegt; sonst ein
        // zufälliger von denen, die dort liegen.
        if (repaint >= 0 && repaint < namen.Count)
            return namen[repaint];
        // An index out of range, including a negative one, picks a random scheme of this model, so
        // two starts can differ.
        return namen[Random.Shared.Next(namen.Count)];
    }

    private static List<string> LackListe(string busDatei)
    {
        // Both slash kinds are accepted; a path like vehicles\Model\Sub\File.bus keeps its
        // subfolders in the file part.
        var t = (busDatei ?? "").Replace('/', '\\').Trim('\\').Split('\\');
        // Erwartet wird vehicles\<Modell>\<Datei>.
        if (t.Length < 3 || !t[0].Equals("vehicles", StringComparison.OrdinalIgnoreCase))
            return new List<string>();
        try { return Repaints.Liste(t[1], string.Join("\\", t.Skip(2).ToArray())); }
        catch { return new List<string>(); }
    }

    /// <summary>Startet openOMSI bzw. neoOMSI mit der gewählten Karte, Zeit, dem Bus
    /// und dem Dienst.</summary>
    public static OmsiStart.Ergebnis Starten(string karteOrdner, DateTime wann,
        Einstiege.Einstieg? einstieg = null, string busDatei = "", string hof = "", int repaint = 0,
        OmsiStart.Fahrtwahl? fahrt = null)
    {
        string omsi;
        // Any error while looking up the OMSI folder is treated as not found.
        try { omsi = PluginInstaller.FindOmsiDir(); }
        catch { omsi = ""; }
        if (omsi.Length == 0)
            return new OmsiStart.Ergebnis(false, Sprache.T("OMSI wurde nicht gefunden."), "", wann, "");

        // This runs before the exe check, so it takes place even when the start then fails.
        HofsammlungDienst.Verteilen(true);

        var omsiDatei = ExeFinden();
        if (omsiDatei.Length == 0)
            return new OmsiStart.Ergebnis(false, Neo
                ? Sprache.T("neoomsi.exe nicht gefunden - in den Optionen unter „Spiel“ eintragen.")
                : Sprache.T("openomsi.exe nicht gefunden - in den Optionen unter „Spiel“ eintragen."),
                "", wann, "");

        // Der Einstieg als Platz in der Liste der Einstiege der Karte.
        var ei = -1;
        if (einstieg != null)
        {
            // IndexOf needs an equal entry in a freshly read list; if none matches or reading
            // fails, ei stays -1 and the entry is chosen automatically.
            try { ei = Einstiege.Liste(karteOrdner).IndexOf(einstieg); }
            catch { }
        }

        List<string> args;
        // The real clock only replaces the time when there is no duty; a duty keeps the set time.
        if (fahrt == null && JalbeRo.Settings.Get("uhr_echt", "0") == "1")
        {
            // Ohne Dienst und mit eingeschalteter echter Uhr gilt die Atomuhr als Startzeit.
            if (!JalbeRo.Atomuhr.Synchron) JalbeRo.Atomuhr.Abgleichen();
            var echt = JalbeRo.Atomuhr.Jetzt;
            Protokoll.Schreiben((IstNeo(omsiDatei) ? "neoOMSI" : "openOMSI") + ": Atomuhr an - Startzeit "
                + echt.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + " statt " + wann.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                + (JalbeRo.Atomuhr.Synchron ? "" : " (Atomuhr nicht erreichbar, PC-Uhr)"));
            // Only the time of day is taken from the clock; the date stays the one chosen.
            wann = wann.Date + echt.TimeOfDay;
        }

        args = Argumente(omsi, karteOrdner, wann, ei, busDatei, hof, repaint, fahrt, IstNeo(omsiDatei));

        try
        {
            var psi = new ProcessStartInfo(omsiDatei)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(omsiDatei) ?? "",
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Set for the child process only, not for this launcher.
            psi.Environment["OMSI_NO_BRIDGE"] = "1";
            using (var p = Process.Start(psi))
            {
                // Den übergebenen Anstrich zum Prozess merken.
                var p0 = args.IndexOf("--paint");
                // The paint is taken from the built arguments, so a randomly picked scheme is
                // recorded as it was actually passed.
                if (p != null) OpenOmsiLack.Merken(p.Id, busDatei,
                    p0 >= 0 && p0 + 1 < args.Count ? args[p0 + 1] : "");
            }
            // Arguments containing spaces are quoted here for the log only; the real call passes
            // them through ArgumentList.
            Protokoll.Schreiben((IstNeo(omsiDatei) ? "neoOMSI" : "openOMSI") + " gestartet: " + omsiDatei + " " + string.Join(" ",
                args.Select(x => x.Contains(' ') ? "\"" + x + "\"" : x)));
            return new OmsiStart.Ergebnis(true, "", omsiDatei, wann, "");
        }
        catch (Exception e)
        {
            Protokoll.Fehler("openOMSI starten", e);
            return new OmsiStart.Ergebnis(false, e.Message, "", wann, "");
        }
    }
}
