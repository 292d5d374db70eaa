/*
 * Gathers diagnostic text about what the launcher depends on: the Omsi directory and executable,
 * the plugin files and their log, the .NET 6 x86 runtime, the plugin's named pipes and whether
 * this process and the Omsi process run with the same rights. Collect and Umgebung turn these
 * checks into log lines. PluginFehlerText runs them in a fixed order and returns the first
 * matching help text. PluginProtokollNeu tails the plugin's own log, keeping the read position in
 * static fields shared under a lock, and leaves line filtering to PluginNeueZeilen, which
 * PluginProtokollProbe runs against fixed sample logs. The probing helpers catch their own
 * exceptions and report them as text or a neutral value instead of throwing.
 */
using System.Diagnostics;

namespace JalbeRo;

public static class Diagnostics
{
    /// <summary>
    /// Upper bound on plugin log lines passed on per read; PluginNeueZeilen keeps only the newest
    /// this many and reports how many earlier ones it dropped.
    /// </summary>
    public const int PluginHoechstens = 60;

    // Leere Zeilen, Zähler (~), Debugausgaben (#) und die immer gleichen Starttexte gehören nicht ins Protokoll.
    private static int _pluginGelesen;
    /// <summary>
    /// Last write time (UTC) of the plugin log at the last read; together with _pluginLaenge it
    /// lets PluginProtokollNeu skip an unchanged file.
    /// </summary>
    private static DateTime _pluginStand;

    /// <summary>
    /// The six files the launcher places in the plugins directory; PluginFileState reports which
    /// are absent and FremdePlugins leaves them out, both matching without regard to case.
    /// </summary>
    static readonly string[] PluginFiles =
    {
        "OmsiHookInvoker.dll",
        "OmsiHookRPCPlugin.opl",
        "OmsiHookRPCPlugin.dll",
        "OmsiHookRPCPlugin.deps.json",
        "OmsiHookRPCPlugin.runtimeconfig.json",
        "OmsiHookRPCPluginNE.dll",
    };

    /// <summary>
    /// Names looked up in the \\.\pipe\ listing; finding both is read as the plugin listening.
    /// </summary>
    static readonly string[] Pipes = { "OmsiHookRPCPipe_RX", "OmsiHookRPCPipe_TX" };

    /// <summary>Was der Launcher vor dem Verbinden über die Umgebung sagen kann - über einem Fehlschlag landet das direkt im Log, ohne dass erst jemand nach dem Knopf "Log" suchen muss.</summary>
    public static IEnumerable<string> Umgebung()
    {
        var outp = new List<string>();
        string omsi = "";
        // A failing lookup counts the same as an empty result, so an exception here never aborts
        // the report.
        try { omsi = PluginInstaller.FindOmsiDir(); } catch { }
        if (omsi.Length == 0)
        {
            outp.Add("Umgebung: OMSI-Ordner nicht gefunden");
            // Unlike Collect, nothing further is reported without a directory, so the result is
            // then a single line.
            return outp;
        }
        // Im Log genauso wie zum Einrichten.
        outp.Add("Umgebung: Omsi.exe " + ExeKennung(Path.Combine(omsi, "Omsi.exe")));
        outp.Add("Umgebung: fremde Plugins " + FremdePlugins(Path.Combine(omsi, "plugins")));
        return outp;
    }

    /// <summary>Wird in die Sitzungslog-Datei geschrieben. Soll eine Diagnose geben + ohne Auskunft versucht nichts.</summary>
    public static IEnumerable<string> Collect()
    {
        var outp = new List<string>();
        // Reported regardless of the Omsi directory, since the runtime lookup only uses the fixed
        // x86 program files path.
        outp.Add("Diagnose: .NET 6 (x86) " + Net6Versions());

        string omsi = "";
        try { omsi = PluginInstaller.FindOmsiDir(); } catch { }
        if (omsi.Length == 0)
        {
            outp.Add("Diagnose: OMSI-Ordner nicht gefunden");
        }
        else
        {
            outp.Add("Diagnose: OMSI-Ordner " + omsi);
            outp.Add("Diagnose: Omsi.exe " + ExeKennung(Path.Combine(omsi, "Omsi.exe")));
            outp.Add("Diagnose: Plugin-Dateien " + PluginFileState(Path.Combine(omsi, "plugins")));
            outp.Add("Diagnose: Plugin-Log " + PluginLogState(omsi));
            outp.Add("Diagnose: Fremde Plugins " + FremdePlugins(Path.Combine(omsi, "plugins")));
        }
        // Pipe and rights lines are added even without a directory because they only inspect the
        // pipe namespace and running processes.
        outp.Add("Diagnose: Named Pipes " + PipeState());
        outp.Add("Diagnose: Rechte " + RightsState());
        return outp;
    }

    /// <summary>Fassung + Größe + die 4-GB-Kennung der OMSI.exe.</summary>
    static string ExeKennung(string weg)
    {
        // The inner catch covers only the version lookup, so a file without version data still
        // reports size, local write time and the address-space flag; the outer catch turns any
        // other failure into the exception's type name.
        try
        {
            if (!File.Exists(weg)) return "nicht gefunden";
            var fi = new FileInfo(weg);
            string fassung = "";
            try { fassung = FileVersionInfo.GetVersionInfo(weg).FileVersion ?? ""; } catch { }
            return (fassung.Length > 0 ? "Fassung " + fassung : "ohne Fassungsangabe")
                 + $", {fi.Length} Bytes, vom {fi.LastWriteTime:yyyy-MM-dd HH:mm}"
                 + ", " + (Adressraum.LargeAddressAware(weg) ? "4-GB-Patch aktiv" : "2 GB");
        }
        catch (Exception ex) { return "nicht lesbar (" + ex.GetType().Name + ")"; }
    }

    /// <summary>
    /// Returns true only when this process is not elevated and both pipe names appear in the
    /// listing, which PluginFehlerText reads as the plugin listening while the client may not talk
    /// to it; an elevated launcher or any enumeration error gives false.
    /// </summary>
    public static bool LikelyElevationBlock()
    {
        try
        {
            if (IsElevated()) return false; // gleiche Rechte als Administrator
            var names = Directory.GetFiles(@"\\.\pipe\").Select(Path.GetFileName).ToArray();
            return Pipes.All(p => names.Contains(p, StringComparer.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>Text für die Statusleiste, wenn das Plugin nicht antwortet.</summary>
    public static string PluginFehlerText()
    {
        string nl = Environment.NewLine;
        string omsi = "";
        try { omsi = PluginInstaller.FindOmsiDir(); } catch { }

        // Checked first because every later case presumes a running Omsi process; only the first
        // process found is judged.
        string zugriff = OmsiZugriff(); // "ok" | "kein" | "gesperrt"
        bool laeuft = zugriff != "kein";

        string kopf = "Keine Verbindung zu OMSI: Das OMSI-Plugin antwortet nicht." + nl + nl;
        string ende = nl + nl + "Hilft nichts davon, schick bitte das Sitzungslog (Knopf \"Log\" im Fenster) - darin steht die vollstaendige Diagnose.";

        if (!laeuft)
            return kopf + "OMSI 2 laeuft gerade nicht." + nl + nl
                 + "Erst OMSI starten, eine Karte laden und in den Bus setzen - dann hier verbinden." + ende;

        // Laeuft, aber nicht unter dem gleichen Benutzer/als Administrator. Prozesse anderer Benutzer
        // liefern an den Launcher keine Pfade - dann findet er den OMSI-Ordner nicht, kann keine
        // Plugin-Dateien ablegen und reitet deshalb scheinbar auf "OMSI 2" herum.
        if (zugriff == "gesperrt")
            return kopf + "OMSI laeuft, aber mit hoeheren Rechten als der Launcher." + nl + nl
                 + "Der Launcher darf ein solches OMSI weder ansehen noch mit seinem Plugin sprechen. "
                 + "Deshalb findet er auch den OMSI-Ordner nicht." + nl + nl
                 + "Beide gleich starten - am einfachsten beide OHNE Administrator:" + nl
                 + "  1. OMSI und den Launcher schliessen." + nl
                 + "  2. Rechtsklick auf die OMSI-Verknuepfung -> Eigenschaften -> Kompatibilitaet:" + nl
                 + "     \"Programm als Administrator ausfuehren\" abwaehlen." + nl
                 + "     Dasselbe bei der Verknuepfung des DorviVex-Launchers pruefen." + nl
                 + "  3. Erst OMSI starten, Karte laden, in den Bus setzen, dann verbinden." + nl + nl
                 + "Muss OMSI bei dir als Administrator laufen, dann starte auch den Launcher so "
                 + "(Rechtsklick -> Als Administrator ausfuehren). Wichtig ist nur, dass BEIDE gleich laufen."
                 + ende;

        // The rights case above comes before this one and before the directory check, because a
        // higher-rights Omsi also makes the directory lookup fail and would otherwise be reported
        // as a missing directory.
        string net6 = Net6Versions();
        // Relies on Net6Versions prefixing both missing cases with FEHLT; an "unlesbar" result
        // does not match and falls through.
        if (net6.StartsWith("FEHLT", StringComparison.Ordinal))
            return kopf + "Auf diesem Rechner fehlt .NET 6 (x86) - ohne das kann OMSI das Plugin nicht starten." + nl + nl
                 + "Herunterladen: https://dotnet.microsoft.com/download/dotnet/6.0" + nl
                 + "Dort unter \"Run desktop apps\" die Fassung fuer Windows x86 (32 Bit) nehmen." + nl
                 + "Achtung: .NET 8 oder 9 reichen nicht, es muss die 6er sein." + nl + nl
                 + "Nach der Installation OMSI neu starten." + ende;

        // Reached only when Omsi runs with readable process data but the directory is still
        // unknown.
        if (omsi.Length == 0)
            return kopf + "Der OMSI-2-Ordner wurde nicht gefunden, deshalb konnten die Plugin-Dateien nicht abgelegt werden." + nl + nl
                 + "OMSI einmal starten, waehrend der Launcher laeuft - dann findet er den Ordner am laufenden Spiel."
                 + ende;

        string pluginZustand = PluginFileState(Path.Combine(omsi, "plugins"));
        // Matches the two failure texts PluginFileState can produce; an "unlesbar" result passes
        // on to the log check.
        if (pluginZustand.Contains("FEHLEN", StringComparison.Ordinal) || pluginZustand.StartsWith("plugins-Ordner fehlt"))
            return kopf + "Im OMSI-Ordner fehlen die Plugin-Dateien:" + nl
                 + "  " + Path.Combine(omsi, "plugins") + nl + "  " + pluginZustand + nl + nl
                 + "Den Launcher schliessen und neu starten - er legt sie dann ab. Fragt Windows dabei nach "
                 + "Adminrechten, bitte zustimmen (OMSI liegt in einem geschuetzten Ordner)."
                 + ende;

        string log = PluginLogState(omsi);
        // The log is written by the plugin itself, so its absence with all files present means the
        // plugin was never loaded.
        if (log.StartsWith("FEHLT", StringComparison.Ordinal))
            return kopf + "Die Plugin-Dateien liegen richtig, OMSI hat sie aber noch nie geladen." + nl + nl
                 + "Das ist normal, wenn OMSI beim Einrichten schon lief: Plugins liest OMSI nur beim Start ein." + nl + nl
                 + "OMSI vollstaendig beenden und neu starten, dann erneut verbinden."
                 + ende;

        // Catches the rights mismatch when the Omsi process itself stayed readable and the
        // "gesperrt" case above did not apply.
        if (LikelyElevationBlock())
            return kopf + "Das Plugin laeuft, der Client darf aber nicht mit ihm sprechen." + nl + nl
                 + "Das heisst fast immer: OMSI laeuft als Administrator, der Launcher nicht." + nl + nl
                 + "  1. OMSI und den Launcher schliessen." + nl
                 + "  2. Rechtsklick auf die OMSI-Verknuepfung -> Eigenschaften -> Kompatibilitaet:" + nl
                 + "     \"Programm als Administrator ausfuehren\" abwaehlen." + nl
                 + "  3. Erst OMSI starten, Karte laden, in den Bus setzen, dann verbinden."
                 + ende;

        // No rule matched, so the raw result of every probe is listed; PipeState and RightsState
        // are computed afresh here.
        return kopf + "Die Einrichtung sieht richtig aus, das Plugin meldet sich trotzdem nicht." + nl + nl
             + "Befund:" + nl
             + "  .NET 6 (x86): " + net6 + nl
             + "  Plugin-Dateien: " + pluginZustand + nl
             + "  Plugin-Log: " + log + nl
             + "  Named Pipes: " + PipeState() + nl
             + "  Rechte: " + RightsState() + nl
             + "  OMSI-Prozess: " + zugriff + nl + nl
             + "Am haeufigsten hilft: OMSI vollstaendig beenden und neu starten. Bleibt es dabei, kann ein "
             + "Virenschutz das Plugin blockieren - dann den OMSI-Ordner ausnehmen."
             + ende;
    }

    /// <summary>Kann der Launcher OMSIs Hauptmodul abfragen? Sonst sind diese Prozessdaten für ihn gesperrt.</summary>
    static string OmsiZugriff()
    {
        // Only the first process named Omsi is examined: reading its MainModule gives "ok", any
        // exception on it gives "gesperrt"; no process, or a failure listing processes, gives
        // "kein".
        try
        {
            foreach (var p in Process.GetProcessesByName("Omsi"))
            {
                try
                {
                    // The discarded read only serves to raise the exception a process of higher
                    // rights causes.
                    _ = p.MainModule?.FileName;
                    return "ok";
                }
                catch { return "gesperrt"; }
            }
        }
        catch { }
        return "kein";
    }

    /// <summary>
    /// Tri-state answer for the first Omsi process: true when its main module path is readable,
    /// false only for Win32 error 5 on a process still running, null for no process, an exited
    /// process or any other error.
    /// </summary>
    public static bool? OmsiLesbar()
    {
        try
        {
            foreach (var p in Process.GetProcessesByName("Omsi"))
                using (p)
                {
                    try
                    {
                        _ = p.MainModule?.FileName;
                        return true;
                    }
                    catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 5)
                    {
                        // Zugriff verweigert: ist OMSI inzwischen beendet, nichts behaupten.
                        try { if (p.HasExited) return null; } catch { }
                        return false;
                    }
                    catch { return null; }
                }
        }
        catch { }
        return null; // kein OMSI, oder die Frage ging bei anderen Dingen schief - nichts behaupten
    }

    /// <summary>Läuft der Client selbst als Administrator?</summary>
    public static bool AlsAdmin() => IsElevated();

    /// <summary>
    /// Tests the current Windows identity for the built-in Administrators role; under UAC a
    /// non-elevated admin token reports false, and any exception also yields false.
    /// </summary>
    static bool IsElevated()
    {
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Looks only in the 32-bit program files dotnet tree for runtime folders whose names start
    /// with "6.", e.g. folders 6.0.36 and 8.0.11 give "vorhanden: 6.0.36"; PluginFehlerText tests
    /// the FEHLT prefix, so both missing texts must keep it.
    /// </summary>
    static string Net6Versions()
    {
        try
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet", "shared", "Microsoft.NETCore.App");
            if (!Directory.Exists(root)) return "FEHLT (kein dotnet-x86-Ordner)";
            var vers = Directory.GetDirectories(root).Select(Path.GetFileName)
                .Where(n => n != null && n.StartsWith("6.")).ToArray();
            return vers.Length > 0 ? "vorhanden: " + string.Join(", ", vers) : "FEHLT (nur andere Versionen)";
        }
        catch (Exception ex) { return "unlesbar: " + ex.Message; }
    }

    /// <summary>
    /// Lists .dll and .opl files not in PluginFiles, sorted case-insensitively; e.g.
    /// OmsiHookInvoker.dll, a.opl, B.DLL and readme.txt give "a.opl, B.DLL".
    /// </summary>
    static string FremdePlugins(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return "plugins-Ordner fehlt";
            var eigene = new HashSet<string>(PluginFiles, StringComparer.OrdinalIgnoreCase);
            var fremd = Directory.EnumerateFiles(dir)
                .Select(Path.GetFileName).Where(f => f != null && !eigene.Contains(f))
                .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".opl", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            return fremd.Length == 0 ? "keine" : string.Join(", ", fremd);
        }
        catch (Exception ex) { return "unlesbar: " + ex.Message; }
    }

    /// <summary>
    /// Reports the missing PluginFiles by name; the "FEHLEN" and "plugins-Ordner fehlt" texts are
    /// what PluginFehlerText matches.
    /// </summary>
    static string PluginFileState(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return "plugins-Ordner fehlt: " + dir;
            var fehlt = PluginFiles.Where(f => !File.Exists(Path.Combine(dir, f))).ToArray();
            return fehlt.Length == 0 ? "alle vorhanden" : "FEHLEN: " + string.Join(", ", fehlt);
        }
        catch (Exception ex) { return "unlesbar: " + ex.Message; }
    }

    // -----------------------------------------------------------------------
    // Protokoll des OMSI-Plugins in unser Sitzungslog
    //
    // Das Plugin schreibt nach omsi\omsiHookRPCPluginLog.txt.
    // -----------------------------------------------------------------------

    static readonly object _pluginSperre = new();
    /// <summary>
    /// First line of the plugin log at the last read; a different first line marks a new plugin
    /// run.
    /// </summary>
    static string _pluginKopf = "";
    /// <summary>
    /// -1 never equals a real length, so the first call always reads the file.
    /// </summary>
    static long _pluginLaenge = -1;

    /// <summary>Was das Plugin seit dem letzten Lesen neu in sein Protokoll geschrieben hat.</summary>
    public static List<string> PluginProtokollNeu()
    {
        try
        {
            // An exception from FindOmsiDir is not swallowed locally here; it reaches the outer
            // catch and yields an empty list.
            string omsi = PluginInstaller.FindOmsiDir();
            if (omsi.Length == 0) return new List<string>();
            string log = Path.Combine(omsi, "omsiHookRPCPluginLog.txt");
            if (!File.Exists(log)) return new List<string>();

            var fi = new FileInfo(log);
            // Nur neu lesen, wenn sich Laenge oder Zeitstempel der Datei seit dem letzten Lesen geaendert haben.
            lock (_pluginSperre)
            {
                // Length and timestamp are taken before the lock; an unchanged pair means no new
                // lines to return.
                if (fi.Length == _pluginLaenge && fi.LastWriteTimeUtc == _pluginStand)
                    return new List<string>();

                string text;
                // Sharing ReadWrite and Delete lets the plugin keep writing or replacing the file
                // while it is read.
                using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(fs))
                    text = reader.ReadToEnd();
                // Stored only after a successful read, so a failed read is retried on the next
                // call.
                _pluginLaenge = fi.Length;
                _pluginStand = fi.LastWriteTimeUtc;
                // Removing carriage returns makes CRLF and LF logs split alike; the ref fields
                // carry the run and position into the next call.
                return PluginNeueZeilen(text.Replace("\r", "").Split('\n'), ref _pluginKopf, ref _pluginGelesen, PluginHoechstens);
            }
        }
        catch { return new List<string>(); }
    }

    /// <summary>Der fachliche Teil des Mitlesens, ohne Dateien - dafuer gibt es eine eigene Probe, die ihn zu Fuss prueft. Neuer Lauf, wenn die Kopfzeile sich aendert.</summary>
    internal static List<string> PluginNeueZeilen(string[] zeilen, ref string kopf, ref int gelesen, int hoechstens)
    {
        // Works on a snapshot of the whole log: kopf and gelesen carry the run's first line and
        // the count of consumed complete lines between calls, and the result holds the new
        // filtered lines, each prefixed "RPC-Plugin: ".
        var outp = new List<string>();
        int gebraucht = Math.Max(0, zeilen.Length - 1); // die letzte Zeile ist noch nicht abgeschlossen; beschreibt das Plugin sie gerade noch, nehmen wir sie im nächsten Lesen
        // Split always yields at least one element, so an empty array only comes from a direct
        // caller and then counts as a blank header.
        string k = zeilen.Length > 0 ? zeilen[0] : "";
        // A log shorter than what was already consumed also counts as a restart, e.g. 3 complete
        // lines after 10 were read starts again at 0.
        if (k != kopf || gebraucht < gelesen) { kopf = k; gelesen = 0; } // das Plugin hat neu angefangen

        var rest = new List<string>();
        for (int i = gelesen; i < gebraucht; i++)
        {
            string z = zeilen[i].TrimEnd();
            string inhalt = z;
            // A leading bracketed stamp is cut only for the filter test: "[t] ~ x" is judged by "~
            // x" and skipped, while the kept line z keeps its stamp; a line without "]" is judged
            // whole.
            int ende = z.StartsWith("[") ? z.IndexOf(']') : -1;
            if (ende > 0) inhalt = z[(ende + 1)..];
            inhalt = inhalt.Trim();
            if (inhalt.Length == 0 || inhalt.StartsWith("~") || inhalt.StartsWith("#")) continue;
            rest.Add(z);
        }
        // Afterwards gelesen equals gebraucht, so the next call starts at the first line not yet
        // complete.
        gelesen = Math.Max(gelesen, gebraucht);

        // Excess lines are dropped from the front: 500 kept lines with a cap of 60 give one note
        // about 440 lines followed by the last 60.
        if (rest.Count > hoechstens)
        {
            outp.Add($"RPC-Plugin: ({rest.Count - hoechstens} fruehere Zeilen ausgelassen)");
            rest = rest.GetRange(rest.Count - hoechstens, hoechstens);
        }
        foreach (var z in rest) outp.Add("RPC-Plugin: " + z);
        return outp;
    }

    /// <summary>
    /// Reports the local write time, whether any line mentions "Starting RPC server", and the last
    /// non-blank line; PluginFehlerText tests the FEHLT prefix of the missing case.
    /// </summary>
    static string PluginLogState(string omsi)
    {
        try
        {
            string p = Path.Combine(omsi, "omsiHookRPCPluginLog.txt");
            if (!File.Exists(p)) return "FEHLT – das Plugin wurde nie geladen (OMSI nach dem Kopieren neu starten? .NET 6 x86 da?)";
            var fi = new FileInfo(p);
            string[] zeilen;
            using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs))
                zeilen = r.ReadToEnd().Split('\n');
            bool gestartet = zeilen.Any(l => l.Contains("Starting RPC server", StringComparison.OrdinalIgnoreCase));
            // Trim also strips the "\r" that CRLF lines keep after splitting on "\n" alone.
            string letzte = zeilen.Where(l => l.Trim().Length > 0).LastOrDefault()?.Trim() ?? "";
            return $"da ({fi.LastWriteTime:HH:mm:ss}), RPC-Server {(gestartet ? "gestartet" : "NICHT gestartet")} | letzte Zeile: {letzte}";
        }
        catch (Exception ex) { return "unlesbar: " + ex.Message; }
    }

    /// <summary>
    /// Three outcomes: both names present, none present, or the list of those present.
    /// </summary>
    static string PipeState()
    {
        try
        {
            var names = Directory.GetFiles(@"\\.\pipe\").Select(Path.GetFileName).ToArray();
            var da = Pipes.Where(p => names.Contains(p, StringComparer.OrdinalIgnoreCase)).ToArray();
            if (da.Length == Pipes.Length) return "beide da (Plugin lauscht)";
            if (da.Length == 0) return "KEINE da (Plugin lauscht nicht)";
            return "nur " + string.Join(", ", da);
        }
        catch (Exception ex) { return "unlesbar: " + ex.Message; }
    }

    // -----------------------------------------------------------------------
    // Selbstprobe des Mitlesens.
    // -----------------------------------------------------------------------

    public static int PluginProtokollProbe()
    {
        // Feeds fixed sample logs through PluginNeueZeilen, sharing kopf and gelesen across calls,
        // prints one OK or FEHL line per check and returns 0 when all pass, 1 otherwise.
        int schlecht = 0;
        // Counts a failure whenever ok is false and appends the observed value when one is given.
        void wu(string was, bool ok, string ist = "") { if (!ok) schlecht++; Console.WriteLine($"  [{(ok ? " OK " : "FEHL")}] {was}{(ist.Length > 0 ? " - " + ist : "")}"); }

        Console.WriteLine("Protokoll des RPC-Plugins im Sitzungslog");

        // Erst lesen, dann nur das Neue.
        var protokoll = new List<string>
        {
            "[29.09.26 21:10:38:98] ################################# Omsi Hook RPC Plugin ####",
            "[29.09.26 21:10:38:98] ~   version: 1.3.11.0",
            "[29.09.26 21:10:38:98] ~   copyright Max Mustermann 2023-2024",
            "[29.09.26 21:10:38:98] #########################################################",
            "[29.09.26 21:10:38:99] ",
            "[29.09.26 21:10:38:99] Starting RPC server on named pipe: \\\\.\\pipe\\OmsiHookRPCPipe_RX with 8 threads...",
            "[29.09.26 21:12:22:88] [RPC Server 2] Client has connected to rx.",
            "[29.09.26 21:12:22:88] [RPC Server 2] Client has connected to tx.",
            "",
        };
        // An empty kopf makes the first call a new run.
        string kopf = ""; int gelesen = 0;
        var nv = PluginNeueZeilen(protokoll.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        // Of the 8 complete lines, the banner lines, the ~ lines and the stamp-only line are
        // filtered, leaving the Starting line and the two connect lines.
        wu("erstes Lesen: drei Zeilen, ohne den Kasten", nv.Count == 3, nv.Count + " Zeilen");
        wu("... mit Praefix und Zeitstempel", nv.Count > 0 && nv[0].StartsWith("RPC-Plugin: [29.09.26 21:10:38:99] Starting RPC server"), nv.Count > 0 ? nv[0] : "");
        // Same snapshot again: gelesen is already 8, so no line repeats.
        nv = PluginNeueZeilen(protokoll.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        wu("unveraendert: nichts doppelt", nv.Count == 0, nv.Count + " Zeilen");

        // Ein neuer Fehler - den soll das Protokoll holen.
        protokoll.Insert(protokoll.Count - 1, "[29.09.26 21:30:01:00] Unhandled exception: System.IO.IOException: Pipe is broken.");
        protokoll.Insert(protokoll.Count - 1, "[29.09.26 21:30:01:00]    at OmsiHookRPCPlugin.OmsiHookRPCPlugin.ServerThreadStart(Object args)");
        // Inserting before the trailing empty element keeps it last, so gebraucht grows from 8 to
        // 10 and exactly the two inserted lines are new.
        nv = PluginNeueZeilen(protokoll.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        wu("Fehler dazugekommen: genau die zwei neuen", nv.Count == 2 && nv[0].Contains("Pipe is broken"), nv.Count + " Zeilen");

        // Was das Plugin gerade noch schreibt, holt das naechste Lesen - nicht um eine halbe Zeile kuerzen.
        var haelfte = new List<string>(protokoll);
        haelfte[haelfte.Count - 1] = "[29.09.26 21:31:00:00] [RPC Server 3] Client has conn"; // ohne Zeilenende
        // gebraucht stays 10 because the partial line is last, so nothing new is returned.
        nv = PluginNeueZeilen(haelfte.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        wu("halbe Zeile am Ende wird noch nicht genommen", nv.Count == 0, nv.Count + " Zeilen");
        haelfte[haelfte.Count - 1] = "[29.09.26 21:31:00:00] [RPC Server 3] Client has connected to rx.";
        // The added empty element makes the completed line the 11th complete one, returned once.
        haelfte.Add("");
        nv = PluginNeueZeilen(haelfte.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        wu("... und fertig dann genau einmal", nv.Count == 1 && nv[0].EndsWith("connected to rx."), nv.Count + " Zeilen");

        // OMSI startet neu, das Protokoll beginnt neu.
        nv = PluginNeueZeilen(new[] { "[29.09.26 22:00:00:00] ################################# Omsi Hook RPC Plugin ####",
            "[29.09.26 22:00:00:01] Starting RPC server on named pipe: x with 8 threads...", "" },
            ref kopf, ref gelesen, PluginHoechstens);
        // The different first line resets gelesen; of the two complete lines only the Starting
        // line passes the filter.
        wu("neuer OMSI-Start: von vorn", nv.Count == 1 && nv[0].Contains("22:00:00:01"), nv.Count + " Zeilen");

        // Ein Plugin, das endlos Fehler ausgibt, fuellt das Log nicht unbegrenzt.
        var viele = new List<string> { "[29.09.26 23:00:00:00] ####" };
        for (int i = 0; i < 500; i++) viele.Add($"[29.09.26 23:00:00:00] Fehler {i}");
        viele.Add("");
        // Resetting the state makes this an independent run.
        kopf = ""; gelesen = 0;
        nv = PluginNeueZeilen(viele.ToArray(), ref kopf, ref gelesen, PluginHoechstens);
        // 502 elements give 501 complete lines; the header is filtered, 500 remain, 440 are
        // dropped, leaving the note plus 60 lines ending at Fehler 499.
        wu("500 Zeilen: 60 und ein Hinweis, die letzten zaehlen",
            nv.Count == 61 && nv[0].Contains("440 fruehere") && nv[^1].EndsWith("Fehler 499"), nv.Count + " Zeilen");

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        // The return value suits a process exit code.
        return schlecht == 0 ? 0 : 1;
    }

    /// <summary>
    /// Combines this process's elevation with whether the first Omsi process exposes its main
    /// module; break ends the loop after that first process.
    /// </summary>
    static string RightsState()
    {
        bool adm = IsElevated();
        string omsi = "kein OMSI-Prozess";
        try
        {
            foreach (var p in Process.GetProcessesByName("Omsi"))
            {
                try { _ = p.MainModule?.FileName; omsi = "OMSI zugreifbar"; }
                catch { omsi = "OMSI NICHT zugreifbar (laeuft OMSI als Administrator?)"; }
                break;
            }
        }
        catch { }
        return "Client " + (adm ? "als Administrator" : "normal") + ", " + omsi;
    }
}
