/*
 * Copies the files bundled in the plugins folder beside the program into OMSI's plugins folder and
 * returns a short status text. EnsureInstalled finds OMSI through FindOmsiDir and skips copying
 * when AllPresent finds every file byte-identical. Otherwise it copies with overwrite, and if
 * access is denied it retries through an elevated cmd copy. FindOmsiDir tries an environment
 * variable, running Omsi processes, the Steam libraries from the registry and libraryfolders.vdf,
 * then two fixed paths, and returns an empty string if none of them yields a folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalbeRo;

/// <summary>Findet den OMSI-Ordner und kopiert die mitgelieferten Dateien aus `plugins\` in dessen
/// Ordner `plugins\`, damit niemand von Hand kopieren muss.</summary>
public static class PluginInstaller
{
    /// Ergebnis als Satz für die Anzeige; leerer Text heißt: nichts ausgeliefert.
    public static string EnsureInstalled()
    {
        string src = Path.Combine(System.AppContext.BaseDirectory, "plugins");
        // A missing or empty source folder returns "", which callers read as nothing to deliver.
        if (!Directory.Exists(src) || Directory.GetFiles(src).Length == 0) return "";
        string omsi = FindOmsiDir();
        if (omsi.Length == 0) return "OMSI nicht gefunden";
        string dst = Path.Combine(omsi, "plugins");
        // Files only count as present when the name and the bytes match, so an update of the same
        // size is copied too.
        if (AllPresent(src, dst)) return "aktuell";
        try
        {
            Directory.CreateDirectory(dst);
            // Only top-level files are copied; subfolders of plugins are ignored.
            foreach (string f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
            return "installiert";
        }
        catch (UnauthorizedAccessException)
        {
            // Only access-denied falls back to elevation. Any other error returns its message.
            return CopyElevated(src, dst) ? "installiert" : "Adminrechte nötig";
        }
        catch (Exception e) { return "Kopie fehlgeschlagen: " + e.Message; }
    }

    private static bool AllPresent(string src, string dst)
    {
        try
        {
            // The size is compared first, so files of different sizes are not read in full. Any
            // I/O error counts as not present and leads to a copy.
            foreach (string f in Directory.GetFiles(src))
                if (new FileInfo(Path.Combine(dst, Path.GetFileName(f))) is not { Exists: true } dest
                    || dest.Length != new FileInfo(f).Length
                    || !File.ReadAllBytes(dest.FullName).SequenceEqual(File.ReadAllBytes(f)))
                    return false;
            return true;
        }
        catch { return false; }
    }

    /// Kopiert mit Adminrechten (UAC-Abfrage) über cmd, wenn der Zielordner geschützt ist,
    /// etwa unter Program Files.
    private static bool CopyElevated(string src, string dst)
    {
        try
        {
            // A double quote or a percent sign in a path would end the quoting or be expanded by
            // cmd, so such paths are not tried elevated.
            if ((src + dst).IndexOfAny(new[] { '"', '%' }) >= 0) return false;
            // mkdir errors are discarded with 2>nul, and & runs copy regardless. The exit code is
            // therefore that of copy.
            string arg = $"/c mkdir \"{dst}\" 2>nul & copy /Y \"{src}\\*\" \"{dst}\\\"";
            // Verb runas with UseShellExecute brings up the UAC prompt. Declining it throws, which
            // is caught below and returns false.
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", arg)
            {
                UseShellExecute = true, Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            });
            // Waits for the copy to finish so that ExitCode can be read.
            p?.WaitForExit();
            return p != null && p.ExitCode == 0;
        }
        catch { return false; } // Nutzer lehnt UAC ab
    }

    /// Umgebungsvariable, laufendes Omsi.exe, Steam-Bibliotheken aus der Registry, dann die üblichen Steam-Pfade.
    public static string FindOmsiDir()
    {
        // The variable is used only if the folder exists; it is not checked for Omsi.exe.
        string ueber = System.Environment.GetEnvironmentVariable("JALBERO_OMSI_DIR") ?? "";
        if (ueber.Length > 0 && Directory.Exists(ueber)) return ueber;
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("Omsi"))
            {
                try
                {
                    string exe = p.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(exe))
                    {
                        string dir = Path.GetDirectoryName(exe)!;
                        // The process's folder counts only if it also contains Omsi.exe.
                        if (File.Exists(Path.Combine(dir, "Omsi.exe"))) return dir;
                    }
                }
                catch { /* anderer Prozess, zugriff verweigert */ }
            }
        }
        catch { }
        try
        {
            string steam = Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            if (!string.IsNullOrEmpty(steam))
                foreach (string lib in SteamLibraries(steam))
                {
                    string path = Path.Combine(lib, "steamapps", "common", "OMSI 2");
                    if (File.Exists(Path.Combine(path, "Omsi.exe"))) return path;
                }
        }
        catch { }
        string[] lauter = {
            @"C:\Program Files (x86)\Steam\steamapps\common\OMSI 2",
            @"C:\Program Files\Steam\steamapps\common\OMSI 2",
        };
        foreach (string p in lauter) if (File.Exists(Path.Combine(p, "Omsi.exe"))) return p;
        return "";
    }

    private static IEnumerable<string> SteamLibraries(string steamPath)
    {
        // The Steam root comes first. Then each quoted "path" value from libraryfolders.vdf
        // follows, with doubled backslashes reduced, so D:\\SteamLibrary becomes D:\SteamLibrary.
        yield return steamPath;
        string vdf = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        string txt;
        try { txt = File.ReadAllText(vdf); }
        catch { yield break; }
        foreach (Match m in Regex.Matches(txt, "\"path\"\\s*\"(.+?)\""))
            yield return m.Groups[1].Value.Replace("\\\\", "\\");
    }
}
