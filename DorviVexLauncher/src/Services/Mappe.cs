using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Fahrtenmappe: die fahrtenbuch-*.jsonl im Fahrtenbuch-Ordner gehen in Häppchen
/// an den Server.
/// </summary>
public static class Mappe
{
    /// <summary>
    /// At most 2000 lines per server call. For example, 4500 lines go out as 2000, 2000 and 500.
    /// </summary>
    private const int Haeppchen = 2000;

    /// <summary>Der Fahrtenbuch-Ordner.</summary>
    public static string Ordner() => Fahrtenmappe.Ordner();

    /// <summary>Die offenen Mappen-Dateien - fahrtenbuch-*.jsonl; die fertigen stehen auf .gesendet.</summary>
    public static List<string> Offen()
    {
        try
        {
            string o = Ordner();
            if (!Directory.Exists(o)) return new List<string>();
            // Ordinal order gives a fixed sending order that does not depend on culture. Files
            // that end in .gesendet do not match the pattern.
            return Directory.GetFiles(o, "fahrtenbuch-*.jsonl").OrderBy(x => x, StringComparer.Ordinal).ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>Drei Zahlen für die Karte "Meine Fahrten": wie viele Dateien, wie viele Sätze,
    /// und wann der älteste wartende geschrieben wurde.</summary>
    public static Stand Lesen()
    {
        List<string> dateien = Offen();
        int saetze = 0;
        DateTime aeltester = DateTime.MaxValue;
        foreach (string d in dateien)
        {
            try
            {
                // Only non-blank lines count. A file that cannot be read is left out of both the
                // count and the age.
                saetze += File.ReadLines(d).Count(z => z.Trim().Length > 0);
                var fi = new FileInfo(d);
                if (fi.LastWriteTimeUtc < aeltester) aeltester = fi.LastWriteTimeUtc;
            }
            catch { /* eine Datei, die gerade geschrieben wird -> beim nächsten Mal wieder */ }
        }
        // MinValue stands for "no readable file".
        return new Stand(dateien.Count, saetze, aeltester == DateTime.MaxValue ? DateTime.MinValue : aeltester);
    }

    /// <summary>Die Mappe an den Server - Datei für Datei, in Häppchen. Eine ganz gesendete
    /// Datei wird auf .gesendet umbenannt. Liefert die Zahl der gesendeten Sätze und den
    /// Fehlertext (leer, wenn alles durch ist).</summary>
    public static async Task<(int gesendet, string fehler)> SendenAsync()
    {
        int gesamt = 0;
        foreach (string datei in Offen())
        {
            List<string> zeilen;
            // Blank lines are dropped. A read error stops the whole run, so later files also wait.
            try { zeilen = File.ReadAllLines(datei).Where(z => z.Trim().Length > 0).ToList(); }
            catch (Exception ex) { return (gesamt, ex.Message); } // Datei noch vom Spiel beschrieben -> später
            // A file with no lines is filed away without calling the server.
            if (zeilen.Count == 0) { Wegheften(datei); continue; }

            for (int i = 0; i < zeilen.Count; i += Haeppchen)
            {
                List<string> teil = zeilen.GetRange(i, Math.Min(Haeppchen, zeilen.Count - i));
                var a = await CompanyClient.MappeSendenAsync(teil);
                // Batches of this file that were already accepted are in gesamt. The file keeps
                // its name, so next time it is sent again from its first line.
                if (!a.Ok) return (gesamt, a.Fehler); // die Datei bleibt liegen - beim nächsten Mal wieder
                gesamt += teil.Count;
            }
            Wegheften(datei);
        }
        return (gesamt, ""); // alles durch
    }

    /// <summary>Datei ist raus - als .gesendet umbenennen, damit sie nicht noch einmal geht.</summary>
    private static void Wegheften(string datei)
    {
        try
        {
            string ziel = datei + ".gesendet";
            // File.Move without overwrite throws if the target exists, so an older .gesendet is
            // deleted first.
            if (File.Exists(ziel)) File.Delete(ziel);
            File.Move(datei, ziel);
        }
        catch (Exception ex) { Protokoll.Fehler("Fahrtenmappe wegheften", ex); }
    }

    /// <summary>
    /// Die Zahlen für die Karte auf der Startseite. Ein Record: gleiche Zahlen = gleiche Karte.
    /// </summary>
    public sealed record Stand(int Dateien, int Saetze, DateTime Aeltester)
    {
        /// <summary>
        /// Also true when the files hold only blank lines or could not be read.
        /// </summary>
        public bool Leer => Dateien == 0 || Saetze == 0;
    }
}
