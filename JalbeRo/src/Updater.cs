/*
 * Checks a backend for a newer version and installs it. The version check, the version comparison
 * and the download-and-install step are separate calls; the caller chains them. Installing
 * downloads the ZIP into a temp folder, unpacks it into a staging folder, and writes a batch
 * script that waits for this process to end. The script then copies the staged files over the app
 * folder and restarts the app. All steps share one static HttpClient and the backend base URL.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;

namespace JalbeRo;

/// <summary>
/// In-App-Updater: prueft gegen den Backend-`/version`-Endpoint, laedt
/// das `/update`-ZIP mit Fortschritt, entpackt und ersetzt den laufenden
/// Ordner (nach App-Schliessung, ueber ein Helfer-Skript).
/// </summary>
public static class Updater
{
    /// <summary>
    /// The ten-minute timeout covers the whole update download, so large packages on slow links can
    /// finish.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static string Base => Backend.BaseUrl;

    public record Info(string version, string notes);

    /// <summary>Aktuell installierte Version (Assembly-Version).</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version;
            return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Server-Infos oder null bei Fehler/offline.</summary>
    public static async Task<Info?> GetLatestAsync()
    {
        try
        {
            return await Http.GetFromJsonAsync<Info>(Base + "/version");
        }
        catch
        {
            // Any failure, including offline or bad JSON, becomes null, so callers treat it as "no
            // update info".
            return null;
        }
    }

    /// <summary>Ist die Server-Version hoeher als die installierte?</summary>
    public static bool IsNewer(string latest, string current)
    {
        // The comparison is numeric, not textual, so "1.2.10" is newer than "1.2.9". If either
        // string fails to parse, the result is false and no update is offered.
        return System.Version.TryParse(latest, out var l) &&
               System.Version.TryParse(current, out var c) && l > c;
    }

    /// <summary>
    /// Laedt das ZIP, entpackt in ein Stage-Verzeichnis (Pfad-Traversal
    /// geprueft) und legt ein Apply-Skript an. Das Skript ersetzt nach der
    /// Anwendungs-Beendigung die Dateien und startet die App neu.
    /// </summary>
    /// <returns>true wenn das Skript gestartet wurde (App soll schliessen).</returns>
    public static async Task<bool> DownloadAndInstallAsync(string key, IProgress<(string key, int pct)> progress, CancellationToken ct = default)
    {
        var root = Path.Combine(Path.GetTempPath(), "JalbeRo_update");
        var zipPath = Path.Combine(root, "update.zip");
        var stage = Path.Combine(root, "new");
        try
        {
            // Removes leftovers from an earlier attempt so that stale files never end up in the
            // staging folder.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(root);

            // With ResponseHeadersRead the body is streamed in chunks, so progress can be reported
            // while it downloads.
            using (var resp = await Http.GetAsync(Base + "/update?key=" + Uri.EscapeDataString(key), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength;
                using var src = await resp.Content.ReadAsStreamAsync(ct);
                using var dst = File.Create(zipPath);
                var buf = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buf, ct)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read), ct);
                    done += read;
                    // With a length of 81920 bytes, 40960 bytes done gives 50. If the server sends
                    // no length, -1 is reported so the caller can show an indeterminate bar.
                    int pct = total.HasValue && total.Value > 0 ? (int)(done * 100 / total.Value) : -1;
                    progress.Report(("download", pct));
                }
            }

            // Entpacken mit Pfad-Traversal-Schutz (.. / absolute Pfade).
            Directory.CreateDirectory(stage);
            // The trailing separator stops a sibling folder such as "new2" from passing the prefix
            // check below.
            var stageFull = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
            using (var arch = ZipFile.OpenRead(zipPath))
            {
                int total = arch.Entries.Count, i = 0;
                foreach (var entry in arch.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                    // Entries that resolve outside the staging folder are skipped silently and are
                    // not counted in the install progress.
                    if (!target.StartsWith(stageFull, StringComparison.OrdinalIgnoreCase))
                        continue;                       // traversal -> ueberspringen
                    // Directory entries end in "/" and have an empty Name; they are only created,
                    // not extracted.
                    if (entry.FullName.EndsWith('/') || entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        entry.ExtractToFile(target, overwrite: true);
                    }
                    i++;
                    progress.Report(("install", total > 0 ? i * 100 / total : 100));
                }
            }

            // ZIP enthaelt typischerweise einen Unterordner `JalbeRo/`.
            // Liegt die EXE nicht im stage-Root, einen einzelnen
            // Ordner-Wrapper (ohne weitere Dateien) aufloesen.
            var sourceDir = stage;
            // The EXE is looked up in the staging root first. A single wrapper folder is unwrapped
            // only when it is the sole entry.
            if (!File.Exists(Path.Combine(stage, "JalbeRo.exe")))
            {
                var subs = Directory.GetDirectories(stage);
                var files = Directory.GetFiles(stage);
                if (subs.Length == 1 && files.Length == 0)
                    sourceDir = subs[0];
            }

            // Trimming the backslash keeps the quoted destination from ending in a backslash right
            // before the closing quote in the script.
            var dest = AppContext.BaseDirectory.TrimEnd('\\');
            var exe = Path.Combine(dest, "JalbeRo.exe");
            var script = Path.Combine(root, "apply_update.cmd");
            await File.WriteAllTextAsync(script, BuildScript(Environment.ProcessId, sourceDir, dest, exe), ct);

            // The script runs hidden and detached. It can only copy once this process has exited,
            // so the caller must close the app after true.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            return true;
        }
        catch
        {
            // Any failure, including cancellation, yields false and leaves the running
            // installation untouched.
            return false;
        }
    }

    /// <summary>
    /// The script polls tasklist for the PID, pausing about a second per round via ping. Once the
    /// PID is gone, robocopy copies the staged tree with /E, then the app is started again.
    /// </summary>
    private static string BuildScript(int pid, string stage, string dest, string exe)
    {
        // robocopy ersetzt interaktiv gesperrte Dateien zuverlaessiger als copy.
        return
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL\r\n" +
            "if not errorlevel 1 ( ping -n 2 127.0.0.1 >NUL & goto wait )\r\n" +
            $"robocopy \"{stage}\" \"{dest}\" /E /IS /IT /R:2 /W:1 >NUL\r\n" +
            "start \"\" \"" + exe + "\"\r\n";
    }
}
