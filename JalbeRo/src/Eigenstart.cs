using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace JalbeRo;

/// Was geschieht, wenn der Fahrer per Doppelklick startet?
///
/// Die Reihenfolge der Angebote:
///   - sieht die EXE ohnehin den Launcher als seinen Vater: gar nichts tun,
///   - läuft ein Launcher: dessen Fenster nach vorn, nicht noch einer auf,
///   - den Launcher findet sie neben sich selbst, sonst dort, wohin der Fahrer
///     ihn einmal gelegt hat.
/// Erst wenn gar nichts gefunden wurde, wird gemeldet.
public static class Eigenstart
{
    public const string PfadSchluessel = "launcher_pfad";
    public const string LauncherDatei = "DorviVexLauncher.exe";

    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);

    public enum Was { Weiter, NachVorn, Starten, Melden }

    /// imLauncher ist der wichtigste Satz hier: vom Launcher gestartet, geht es
    /// immer weiter.
    public static Was Entscheiden(bool imLauncher, bool launcherLaeuft, string launcherPfad)
    {
        // The order of these checks is the rule: a running launcher wins over a found path, and
        // reporting happens only when neither holds.
        if (imLauncher) return Was.Weiter;
        if (launcherLaeuft) return Was.NachVorn;
        // A null path would throw here; callers pass "" for nothing found, as LauncherSuchen
        // returns.
        if (launcherPfad.Length > 0) return Was.Starten;
        return Was.Melden;
    }

    /// Wo der Launcher liegt - und zwar zuerst dort, wo die EXE ihn ohnehin
    /// sucht: neben sich. Danach gilt der gemerkte Pfad.
    ///
    /// Der gemerkte Wert darf ein Pfad auf die EXE oder einer auf den Ordner sein.
    /// Nachgeprüft wird auch er: wer einen Pfad nimmt, der den Launcher nicht
    /// (mehr) trifft, bekommt nichts zurück.
    public static string LauncherSuchen(string nebenOrdner, string gemerkt, Func<string, bool> gibtEs)
    {
        // Each lookup has its own try so a bad folder string or a throwing gibtEs in the first
        // step still lets the remembered path be tried.
        try
        {
            if (!string.IsNullOrWhiteSpace(nebenOrdner))
            {
                string neben = Path.Combine(nebenOrdner, LauncherDatei);
                if (gibtEs(neben)) return neben;
            }
        }
        catch { }

        try
        {
            // Surrounding whitespace and quotes are removed, so a path pasted with quotes still
            // works and a blank entry counts as empty.
            string gem = (gemerkt ?? "").Trim().Trim('"');
            if (gem.Length > 0)
            {
                // A value already ending in the launcher file name is used as is; anything else is
                // treated as the folder holding it.
                string kandidat = gem.EndsWith(LauncherDatei, StringComparison.OrdinalIgnoreCase)
                    ? gem
                    : Path.Combine(gem, LauncherDatei);
                // The remembered path is returned only if gibtEs confirms it, so a stale entry
                // yields "".
                if (gibtEs(kandidat)) return kandidat;
            }
        }
        catch { }

        return "";
    }

    /// Was unter PfadSchluessel gemerkt steht, leer, wenn nichts da ist.
    public static string Gemerkt()
    {
        try { return Settings.Get(PfadSchluessel, ""); }
        catch { return ""; }
    }

    /// Merkt sich den Pfad des Launchers in den Einstellungen - geschrieben wird
    /// nur, wenn er sich geändert hat.
    public static void Merken(string exePfad)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePfad)) return;
            // Writing is skipped when the stored path equals the new one ignoring case, avoiding a
            // save on every start.
            if (string.Equals(Settings.Get(PfadSchluessel, ""), exePfad,
                    StringComparison.OrdinalIgnoreCase))
                return;
            Settings.Save(new Dictionary<string, string> { [PfadSchluessel] = exePfad });
        }
        catch { }
    }

    /// Holt die Fenster des Launchers nach vorn, und zwar alle.
    public static bool NachVornHolen()
    {
        bool geholt = false;
        try
        {
            // Every launcher process is visited; each Process is disposed after use.
            foreach (Process p in Process.GetProcessesByName("DorviVexLauncher"))
            using (p)
            {
                try
                {
                    IntPtr h = p.MainWindowHandle;
                    // Processes without a main window, such as one still starting, are skipped and
                    // do not count as brought forward.
                    if (h == IntPtr.Zero) continue;
                    // A minimised window is restored first, since bringing it to the foreground
                    // alone would leave it minimised.
                    if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
                    SetForegroundWindow(h);
                    geholt = true;
                }
                catch { }
            }
        }
        catch { }
        // True if at least one window was brought forward; false when none had a window or the
        // lookup failed.
        return geholt;
    }

    public static bool LauncherLaeuft()
    {
        try { return Process.GetProcessesByName("DorviVexLauncher").Length > 0; }
        catch { return false; }
    }

    /// Selbsttest am Gerät.
    public static int Probe()
    {
        // Stands in for the file system: only the listed paths exist, compared ignoring case like
        // Windows paths.
        Func<string, bool> nur(string[] da) => (p) =>
        {
            foreach (string d in da)
                if (string.Equals(d, p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        };

        int schlecht = 0;
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        }

        Console.WriteLine("Was geschieht beim Doppelklick auf JalbeRo.exe?");
        Pruefe(Entscheiden(true,  false, "")                == Was.Weiter,  "vom Launcher gestartet: weitermachen");
        Pruefe(Entscheiden(true,  true,  @"C:\x\L.exe")     == Was.Weiter,  "und das gilt auch, wenn sonst alles dafuer spricht");
        Pruefe(Entscheiden(false, true,  @"C:\x\L.exe")     == Was.NachVorn,"Launcher laeuft schon: sein Fenster nach vorn");
        Pruefe(Entscheiden(false, true,  "")                == Was.NachVorn,"dafuer braucht es keinen Pfad - er laeuft ja");
        Pruefe(Entscheiden(false, false, @"C:\x\L.exe")     == Was.Starten, "Launcher gefunden, laeuft nicht: starten");
        Pruefe(Entscheiden(false, false, "")                == Was.Melden,  "nichts gefunden: melden - und nur dann");

        Console.WriteLine();
        Console.WriteLine("Wo der Launcher gesucht wird");
        string daNeben = Path.Combine(@"C:\Spiele\JalbeRo", Eigenstart.LauncherDatei);
        string weg     = Path.Combine(@"D:\Programme\PB", Eigenstart.LauncherDatei);
        Pruefe(LauncherSuchen(@"C:\Spiele\JalbeRo", "",   nur(new[] { daNeben }))      == daNeben,
            "nebenan wird zuerst genommen");
        Pruefe(LauncherSuchen(@"C:\Spiele\JalbeRo", weg,  nur(new[] { daNeben, weg })) == daNeben,
            "und zwar auch dann, wenn ein Pfad gemerkt ist");
        Pruefe(LauncherSuchen(@"C:\Woanders",           weg,  nur(new[] { weg }))          == weg,
            "liegt nebenan nichts, gilt der gemerkte Pfad");
        Pruefe(LauncherSuchen(@"C:\Woanders",           @"D:\Programme\PB", nur(new[] { weg })) == weg,
            "gemerkt sein darf auch der blosse Ordner");
        Pruefe(LauncherSuchen(@"C:\Woanders",           weg,  nur(Array.Empty<string>()))  == "",
            "einen Pfad, den es nicht mehr gibt, liefert sie NICHT");
        Pruefe(LauncherSuchen(@"C:\Woanders",           "",   nur(new[] { daNeben }))      == "",
            "und ohne beides bleibt es leer");
        Pruefe(LauncherSuchen("",                       "",   nur(new[] { daNeben }))      == "",
            "kein Ordner, kein Absturz");
        Pruefe(LauncherSuchen(@"C:\Woanders",           "   ", nur(new[] { daNeben }))    == "",
            "Leerzeichen sind kein Pfad");
        Pruefe(LauncherSuchen(@"C:\Woanders",           $"\"{weg}\"", nur(new[] { weg })) == weg,
            "Anfuehrungszeichen um den Pfad stoeren nicht");

        Console.WriteLine();
        // The return value is the exit code: 1 when any check failed, 0 otherwise.
        if (schlecht > 0) { Console.WriteLine("DURCHGEFALLEN: " + schlecht); return 1; }
        Console.WriteLine("Alles gruen.");
        return 0;
    }
}
