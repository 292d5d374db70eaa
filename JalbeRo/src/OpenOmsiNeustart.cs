using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static JalbeRo.Bridge;

using OmsiHook;

namespace JalbeRo;

/// <summary>
/// Startet openOMSI neu: mit demselben Bus und dem Auftrag der aktuellen Fahrt – Pfad
/// der zu startenden openomsi.exe kommt aus den Einstellungen. Laeuft openOMSI schon,
/// wird es vorher beendet.
/// </summary>
public static class OpenOmsiNeustart
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// Die Aufrufzeile fuer eine vorgemerkte openOMSI-Situation, in dieser Reihenfolge:
    /// --root, --map, --date, --time, --traffic 30, --passengers, --schedule, --no-menu, --bus, --paint,
    /// --spawn, --line, --tour, --trip, --whole-tour, --keep-time, --lan-host. Ohne Stelle und Dienst
    /// (notweg) folgt auf die Busschalter direkt --lan-host.
    /// </summary>
    public static List<string> Argumente(OpenOmsiStand st, string omsiDir, string lack = "", bool notweg = false, bool neo = false)
    {
        // Zahlen immer mit Punkt.
        string Zahl(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
        List<string> args =
        [
            "--root",
            omsiDir,
            "--map",
            KartenArgument(st, omsiDir),
        ];
        // The date is only passed when year, month and day are all set. Otherwise the game picks
        // its own date.
        if (st.Jahr > 0 && st.Monat > 0 && st.Tag > 0)
        {
            args.Add("--date");
            args.Add($"{st.Jahr:0000}-{st.Monat:00}-{st.Tag:00}");
        }
        if (!double.IsNaN(st.Uhr))
        {
            // Takes the time of day modulo 86400 and adds a day before taking the modulo again, so
            // negative values also land in 0..86399: -60 gives 86340, which is 23:59. Seconds are
            // dropped and only hours and minutes are passed.
            int sekunden = (int)Math.Floor((st.Uhr % 86400 + 86400) % 86400);
            args.Add("--time");
            args.Add($"{sekunden / 3600:00}:{sekunden / 60 % 60:00}");
        }
        args.AddRange(["--traffic", "30", "--passengers", "--schedule", "--no-menu"]);
        if (st.Datei.Trim().Length > 0)
        {
            args.Add("--bus");
            args.Add(st.Datei.Trim().Replace('\\', '/'));
            // The paint is attached only together with a bus, because without --bus there is
            // nothing to apply it to.
            if (lack.Trim().Length > 0)
            {
                args.Add("--paint");
                args.Add(lack.Trim());
            }
        }
        // Ohne Stelle und Dienst: nur noch --lan-host.
        if (notweg)
        {
            args.Add("--lan-host");
            args.Add("0");
            return args;
        }
        // XY und Kurs, dazu die Hoehe, sofern bekannt.
        if (!double.IsNaN(st.WeltX) && !double.IsNaN(st.WeltY))
        {
            args.Add("--spawn");
            // Heading falls back to 0 when unknown. Height is appended only when it is finite, so
            // the value has either three or four parts.
            args.Add(Zahl(st.WeltX) + "," + Zahl(st.WeltY) + "," + Zahl(double.IsNaN(st.Kurs) ? 0 : st.Kurs)
                     + (double.IsFinite(st.Hoehe) ? "," + Zahl(st.Hoehe) : ""));
        }
        // The timetable service is passed only when all its parts are present. A missing part
        // leaves only the spawn position in the line.
        if (st.Dienst && st.Linie.Length > 0 && st.Umlauf.Length > 0 && st.Fahrt > 0)
        {
            args.Add("--line");
            args.Add(st.Linie);
            args.Add("--tour");
            args.Add(st.Umlauf);
            args.Add("--trip");
            args.Add(st.Fahrt.ToString(CultureInfo.InvariantCulture));
            args.Add("--whole-tour");
            // Nicht auf NeoOmsi.
            if (!neo)
            {
                args.Add("--keep-time");
            }
        }
        args.Add("--lan-host");
        args.Add("0");
        return args;
    }

    /// <summary>
    /// Das --map-Argument. Liegt der Kartenpfad unterhalb des OMSI-2-Ordners, kommt er relativ; sonst
    /// der gelieferte Pfad. Ohne Pfad: die klassische Voreinstellung maps/&lt;Ordner&gt;/global.cfg.
    /// </summary>
    private static string KartenArgument(OpenOmsiStand st, string omsiDir)
    {
        string pfad = st.KartePfad.Trim();
        if (pfad.Length > 0)
        {
            // Both paths are compared with backslashes, and the base gets exactly one trailing
            // separator, so "C:/OMSI" also matches "C:\OMSI\maps\x\global.cfg" and yields
            // "maps/x/global.cfg".
            string p = pfad.Replace('/', '\\'), basis = omsiDir.Replace('/', '\\').TrimEnd('\\') + "\\";
            // An empty omsiDir would turn the base into a single "\", so that case is excluded
            // explicitly.
            if (omsiDir.Length > 0 && p.StartsWith(basis, StringComparison.OrdinalIgnoreCase))
            {
                return p[basis.Length..].Replace('\\', '/');
            }
            // Absolute paths outside the root are passed unchanged; relative ones get forward
            // slashes.
            return Path.IsPathRooted(p) ? pfad : pfad.Replace('\\', '/');
        }
        return "maps/" + st.Karte + "/global.cfg";
    }

    public static bool IstNeoGewaehlt => string.Equals(Settings.Get("spiel", "omsi2").Trim(), "neoomsi",
                                                       StringComparison.OrdinalIgnoreCase);

    /// <summary>Ist eine Aufrufzeile eine NeoOmsi-Zeile?</summary>
    public static bool IstNeo(string exe) => Path.GetFileNameWithoutExtension(exe ?? "")
                                                  .Equals("neoomsi", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Die hinterlegte Programmdatei. Ist dort ein Launcher eingetragen, wird stattdessen die
    /// Spieldatei im selben Ordner genommen.
    /// </summary>
    public static string GewaehlteExe(bool neo)
    {
        // Surrounding spaces and quotes are removed so a path pasted with quotes still resolves.
        string pfad = Settings.Get(neo ? "neoomsi_exe" : "openomsi_exe", "").Trim().Trim('"');
        // A file name containing "launcher" is replaced with the game exe in the same folder. An
        // empty setting leads to a bare exe name, which the callers' File.Exists check then
        // rejects.
        return Path.GetFileName(pfad).Contains("launcher", StringComparison.OrdinalIgnoreCase)
                   ? Path.Combine(Path.GetDirectoryName(pfad) ?? "", neo ? "neoomsi.exe" : "openomsi.exe")
                   : pfad;
    }

    /// <summary>Läuft openOMSI schon (Prozess und Pfad), sonst nichts.</summary>
    public static (Process? Proc, string Exe) Laufendes()
    {
        Process? proc = null;
        foreach (Process p in Process.GetProcessesByName("openomsi").Concat(Process.GetProcessesByName("neoomsi")))
        {
            // Den Launcher-Dienst nicht anfassen.
            if (OpenOmsiQuelle.IstLauncherDienst(p.Id)) { p.Dispose(); continue; }
            nint h = OpenProcess(ProcessQueryLimitedInformation, false, p.Id);
            if (h != nint.Zero)
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                bool ok = QueryFullProcessImageName(h, 0, sb, ref size);
                CloseHandle(h);
                if (ok)
                {
                    // The first instance whose image path can be read wins. A process that was
                    // kept earlier as a fallback is disposed so that only one handle is returned.
                    proc?.Dispose(); return (p, sb.ToString());
                }
            }
            // Keeps the first process without a readable path as a fallback and disposes all
            // others. The caller then gets that process together with an empty path.
            if (proc == null) proc = p; else p.Dispose();
        }
        return (proc, "");
    }

    public static string Ausfuehren(OpenOmsiStand st, string omsiDir, Action<string> log)
    {
        string lack = OpenOmsiLack.Bekannt(st.Datei);
        if (lack.Length == 0 && st.Neo) lack = NeoOmsi.GemerkterLack(st.Datei); // von NeoOmsi gemerkt
        // Sonst ein zufaelliges vorhandenes Farbschema des Busses.
        if (lack.Length == 0)
        {
            // Schemes with blank names are left out. Zufall gets the tick count, so the choice
            // differs between launches.
            lack = OpenOmsiLack.Zufall(OpenOmsiLack.Schemata(omsiDir, st.Datei).Select(f => f.Name)
                                                   .Where(n => n.Trim().Length > 0)
                                                   .ToList(), (uint)Environment.TickCount);
        }
        var (proc, exe) = OpenOmsiNeustart.Laufendes();
        // With no readable path, the variant is taken from the running process name, or from the
        // setting if nothing is running.
        if (exe.Length == 0) exe = GewaehlteExe(proc?.ProcessName.Equals("neoomsi", StringComparison.OrdinalIgnoreCase) ?? IstNeoGewaehlt);
        bool neo = IstNeo(exe);
        // Every early return disposes the running process handle, because the using block further
        // down is never reached on these paths.
        if (exe.Length == 0 || !File.Exists(exe)) { proc?.Dispose(); return (neo ? "neoomsi.exe" : "openomsi.exe") + " nicht gefunden."; }
        if (omsiDir.Length == 0) { proc?.Dispose(); return "OMSI-2-Ordner nicht gefunden."; }

        if (proc != null)
        {
            using (proc)
            {
                try
                {
                    proc.CloseMainWindow();
                    // Asks for a normal close first. After 8 seconds the whole process tree is
                    // killed, and after a further 15 seconds the method gives up without starting
                    // a new instance.
                    if (!proc.WaitForExit(8000)) proc.Kill(true);
                    if (!proc.WaitForExit(15000)) return "openOMSI läuft noch und ließ sich nicht beenden.";
                }
                catch (Win32Exception) { return "openOMSI ließ sich nicht beenden – läuft es als Administrator? Dann openOMSI selbst schließen und in JalbeRo auf „Verbinden“ klicken: Der Client startet es dann gleich mit Mitspielern."; }
                catch (Exception ex) { return "openOMSI liess sich nicht beenden: " + ex.Message; }
            }
            // Waits briefly after the old instance exits and before the new one is started.
            Thread.Sleep(1500);
        }

        string zuletzt = "";
        // Erst die vollstaendige Zeile. Scheitert ihr Start, wird dieselbe Zeile einmal ohne Stelle und
        // Dienst wiederholt; die Ursache steht trotzdem im Ablauf.
        foreach (bool notweg in new[] { false, true })
        {
            var args = OpenOmsiNeustart.Argumente(st, omsiDir, lack, notweg, neo);
            try
            {
                var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" };
                foreach (string a in args) psi.ArgumentList.Add(a);
                // The started instance inherits this variable so that it starts without the
                // bridge.
                psi.Environment["OMSI_NO_BRIDGE"] = "1"; // ohne Bridge starten
                using var nach = Process.Start(psi);
                log((notweg ? "openOMSI-Neustart, zweiter Versuch ohne Stelle und Dienst: "
                             : "openOMSI mit Sitzung neu gestartet: ") + exe + " " + string.Join(" ", args.ConvertAll(x => x.Contains(' ') ? "\"" + x + "\"" : x)));
                if (nach == null) { zuletzt = "kein Prozess"; continue; }
                // A process that is still running after 8 seconds counts as started. Exiting
                // sooner counts as a failed attempt, and the loop moves on to the next variant.
                if (nach.WaitForExit(8000))
                {
                    zuletzt = "openOMSI beendete sich sofort wieder (Code " + nach.ExitCode + ")";
                    log("openOMSI-Neustart: " + zuletzt + " - siehe openOMSIs Log.");
                    continue;
                }
                // The paint scheme is recorded only for an instance that is still running, keyed
                // by its process id.
                OpenOmsiLack.Merken(nach.Id, st.Datei, lack);
                return "";   // noch laufend = plausibel gestartet
            }
            catch (Exception ex) { zuletzt = ex.Message; }
        }
        return "openOMSI liess sich nicht starten: " + zuletzt;
    }

    /// <summary>
    /// Startet NUR das Spiel als Host: Karte, Uhr und Bus werden im Spielmenue gewaehlt, die Aufrufzeile
    /// traegt weder Bus noch Weg. OmsiDir ist die OMSI-2-Wurzel.
    /// </summary>
    public static string MitSitzungStarten(string omsiDir, string name, Action<string> log)
    {
        string exe = GewaehlteExe(IstNeoGewaehlt);
        if (exe.Length == 0 || !File.Exists(exe)) return (IstNeoGewaehlt ? "neoomsi.exe" : "openomsi.exe") + " nicht gefunden – in den Optionen des Launchers unter „Spiel“ eintragen.";
        if (omsiDir.Length == 0) return "OMSI-2-Ordner nicht gefunden.";
        if (IstNeo(exe)) log(NeoOmsi.HostenEinschalten());
        // Host-only launch: no map, bus or position, only the root, LAN host and optional server
        // name.
        var args = new List<string> { "--root", omsiDir, "--lan-host", "0" };
        string server = (name ?? "").Trim();
        if (server.Length > 0) { args.Add("--lan-name"); args.Add(server); }
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" };
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["OMSI_NO_BRIDGE"] = "1"; // ohne Bridge starten
            using var proc = Process.Start(psi);
            // Records an empty bus and paint for the new process id. Unlike Ausfuehren, a quick
            // exit of the game is not detected here.
            if (proc != null) OpenOmsiLack.Merken(proc.Id, "", "");
            log("openOMSI mit Sitzung gestartet (Karte und Bus im openOMSI-Menue): " + exe + " " + string.Join(" ", args.ConvertAll(x => x.Contains(' ') ? "\"" + x + "\"" : x)));
            return "";
        }
        catch (Exception ex) { return "openOMSI liess sich nicht starten: " + ex.Message; }
    }
}
