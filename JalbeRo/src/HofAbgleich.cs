using System.Diagnostics;

namespace JalbeRo;

/// <summary>
/// Gleicht beim Einrichten die Hofdateien der Busse gegen den Sammelordner ab
/// (<see cref="Hofsammlung.Verteilen"/>), wie es der Launcher vor dem OMSI-Start tut. Nur
/// mit eingeschaltetem Verteilen, vorhandenem Sammelordner und nicht, solange OMSI läuft.
/// Das Ergebnis steht in <see cref="Bericht"/> und kommt ins Sitzungsprotokoll.
/// </summary>
public static class HofAbgleich
{
    /// <summary>Ergebnis des letzten Abgleichs; leer, wenn nichts zu tun war.</summary>
    public static string Bericht { get; private set; } = "";

    public static void Ausfuehren()
    {
        Bericht = "";
        try
        {
            if (!Hofsammlung.AutomatischAn) return;
            string omsi = PluginInstaller.FindOmsiDir();
            if (omsi.Length == 0 || !Directory.Exists(Hofsammlung.Ordner(omsi))) return;
            // Dateien werden nie angefasst, solange OMSI sie benutzt.
            if (Process.GetProcessesByName("Omsi").Length > 0)
            {
                Bericht = "Hofdateien: OMSI läuft – nicht verteilt";
                return;
            }
            var e = Hofsammlung.Verteilen(omsi);
            // Like the launcher's log: the summary, then at most 30 detail lines.
            Bericht = string.Join(Environment.NewLine, new[] { e.Kurz }
                .Concat(e.Zeilen.Take(30).Select(z => "  " + z))
                .Concat(e.Zeilen.Count > 30 ? new[] { $"  … und {e.Zeilen.Count - 30} weitere" } : new string[0]));
        }
        catch (Exception ex)
        {
            Bericht = "Hofdateien: Abgleich fehlgeschlagen (" + ex.Message + ")";
        }
    }
}
