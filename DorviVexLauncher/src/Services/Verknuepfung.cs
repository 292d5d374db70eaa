/*
 * Creates a desktop shortcut to the running executable once per executable path and records that
 * in JalbeRo.Settings under a key derived from the path. It checks that the executable exists,
 * that the key is not already set and that a desktop folder exists. If no file with that name is
 * on the desktop, it builds the shortcut through the WScript.Shell COM object, then saves the key.
 * Any exception is logged through Protokoll.Fehler and swallowed.
 */
using System;
using System.IO;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die eine Verknüpfung, die der Benutzer wirklich anklicken soll: JalbeRo
/// auf dem Schreibtisch.
///
/// Anlegen exakt einmal je Rechner, und ohne einen einzigen Fehler herauszulassen
/// – ein Schreibtisch mit Beschränkung darf den Start nicht stören.
/// </summary>
internal static class Verknuepfung
{
    private const string Name = "JalbeRo.lnk";

    public static void EinmalAnlegen()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (exe.Length == 0 || !File.Exists(exe)) return;

            // The key depends on the path, so a moved executable gets its own shortcut; for
            // example, "C:\App\x.exe" gives "lnk_c__app_x_exe".
            var merker = "lnk_" + Schluessel(exe);
            if (JalbeRo.Settings.Get(merker, "") == "1") return;

            var schreibtisch = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (schreibtisch.Length == 0 || !Directory.Exists(schreibtisch)) return;
            var ziel = Path.Combine(schreibtisch, Name);

            if (!File.Exists(ziel))
            {
                var typ = Type.GetTypeFromProgID("WScript.Shell");
                // Returning here saves no key, so the next start tries again.
                if (typ is null) return;

                dynamic shell = Activator.CreateInstance(typ)!;
                if (shell == null) return;

                dynamic v = shell.CreateShortcut(ziel);
                v.TargetPath = exe;
                v.WorkingDirectory = Path.GetDirectoryName(exe) ?? "";
                // ",0" picks the first icon resource in the executable.
                v.IconLocation = exe + ",0";
                v.Description = "JalbeRo – DorviVex-Launcher";
                v.Save();

                Protokoll.Schreiben("Verknuepfung auf dem Schreibtisch angelegt: " + ziel);
            }

            // The key is saved even when a file with that name already existed, so it is never
            // overwritten and no further attempt is made.
            JalbeRo.Settings.Save(new()
            {
                [merker] = "1"
            });
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Verknuepfung anlegen", ex);
        }
    }

    /// <summary>
    /// Lowercases letters and digits and turns every other character into '_', so paths that differ
    /// only in case or punctuation share one key.
    /// </summary>
    private static string Schluessel(string pfad)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in pfad)
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
        return sb.ToString();
    }
}
