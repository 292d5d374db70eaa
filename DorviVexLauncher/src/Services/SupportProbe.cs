/*
 * Runs a console self-test of BugClient's report helpers inside a freshly made scratch folder.
 * Laufen points BugClient.LogOrdner and an environment variable at that folder, fills it with
 * made-up session logs, crash reports and a game logfile, and then checks which files are
 * suggested, how a large file is shortened, how a report renders and what happens without an
 * account. Every check goes through the local Pruefe, which counts failures. The finally block
 * restores both redirections. The failure count decides the exit code.
 */
using System.Text;

namespace DorviVex.Launcher.Services;

// ============================================================================
//  --support-probe [ordner]: die Regeln hinter "Fehler melden" und der Supportseite.
// ============================================================================
//  Legt in einem neuen Unterordner erfundene Protokolle, Absturzberichte und ein OMSI-Logfile an
//  und prüft, was BugClient davon vorschlägt, wie er ein großes Logfile kürzt,
//  wie eine Meldung sich zeigt und dass ohne Konto nichts zum Server geht.
// ============================================================================
public static class SupportProbe
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, so a script can test the exit code; an
    /// empty pfad falls back to a folder named support-probe under the current directory.
    /// </summary>
    public static int Laufen(string pfad)
    {
        Console.WriteLine("Support - Selbsttest");
        Console.WriteLine();
        var schlecht = 0;

        void Pruefe(bool ok, string was)
        {
            // Failures are only counted and printed, never thrown, so every later check still runs
            // and prints its own line.
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        }

        // The log folder and the OMSI folder are pointed into the probe's own folder and put back
        // afterwards, even if a check throws.
        var logOrdner = BugClient.LogOrdner;
        // Null when the variable was unset; handing null back to SetEnvironmentVariable in finally
        // removes it again instead of leaving an empty value.
        var omsiVorher = Environment.GetEnvironmentVariable("JALBERO_OMSI_DIR");
        try
        {
            // Ein eigener, neuer Ordner im angegebenen: was dort schon liegt, bleibt unberührt.
            var ordner = Path.Combine(Path.GetFullPath(pfad.Length > 0 ? pfad : "support-probe"),
                "probe-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            var logs = Path.Combine(ordner, "logs");
            var omsi = Path.Combine(ordner, "OMSI 2");
            // Both folders exist before BugClient is pointed at them, so the first checks run
            // against existing but empty directories.
            Directory.CreateDirectory(logs);
            Directory.CreateDirectory(omsi);
            BugClient.LogOrdner = logs;
            Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsi);

            // --- Vorschläge --------------------------------------------------
            Pruefe(BugClient.NeuestesLog() == "" && BugClient.NeuesterAbsturz() == "",
                "ein leerer Ordner schlägt nichts vor");
            Pruefe(BugClient.OmsiLogfile() == "", "ohne logfile.txt kein OMSI-Logfile");

            // Schreiben backdates each file, so order comes from the last write time: the newer
            // session log is 10 minutes old and the older one 120; the crash reports are 5 and
            // 100. leiste.log is written last at age 0 and is the youngest .log file, yet the
            // checks expect it to be passed over.
            var alt = Schreiben(Path.Combine(logs, "2025-01-01_10-00-00_Anton.log"), "alt", -120);
            var neu = Schreiben(Path.Combine(logs, "2025-01-02_10-00-00_Anton.log"), "neu", -10);
            Schreiben(Path.Combine(logs, "absturz_2025-01-01_10-30-00.txt"), "alter Absturz", -100);
            var absturz = Schreiben(Path.Combine(logs, "absturz_2025-01-02_10-05-00.txt"), "Absturz", -5);
            Schreiben(Path.Combine(logs, "leiste.log"), "kein Sitzungsprotokoll", 0);
            Pruefe(BugClient.NeuestesLog() == neu, "das zuletzt geschriebene Protokoll (" + Path.GetFileName(BugClient.NeuestesLog()) + ")");
            Pruefe(BugClient.NeuesterAbsturz() == absturz, "der jüngste Absturzbericht (" + Path.GetFileName(BugClient.NeuesterAbsturz()) + ")");
            Pruefe(BugClient.NeuestesLog() != alt, "nicht das ältere, und nicht die jüngere leiste.log");

            var logfile = Schreiben(Path.Combine(omsi, "logfile.txt"), "OMSI", 0);
            Pruefe(BugClient.OmsiLogfile() == logfile, "logfile.txt im OMSI-Ordner wird vorgeschlagen");

            // --- Kürzen -------------------------------------------------------
            var gross = Path.Combine(ordner, "gross.txt");
            // 300 bytes in three runs of 100: A, m, E. With a limit of 300 the whole file must
            // come back. With a limit of 100 the checks expect the first 50 A and the last 50 E,
            // with the 200 middle bytes replaced by a note that states this count.
            File.WriteAllText(gross, new string('A', 100) + new string('m', 100) + new string('E', 100));
            var klein = BugClient.Lesen(gross, 300);
            Pruefe(klein.Length == 300, "bis zur Grenze geht die Datei ganz mit");
            var gekuerzt = Encoding.UTF8.GetString(BugClient.Lesen(gross, 100));
            Pruefe(gekuerzt.StartsWith(new string('A', 50)) && gekuerzt.EndsWith(new string('E', 50)),
                "darüber gehen Anfang und Ende mit");
            Pruefe(!gekuerzt.Contains("m") && gekuerzt.Contains("200 Bytes ausgelassen"),
                "die Mitte fehlt, und es steht dabei, wie viel (" + gekuerzt.Length + " Zeichen)");

            // --- Anzeige ------------------------------------------------------
            var m = new BugClient.Meldung { Id = 42, Titel = "Bus verschwindet", Status = "geloest", Von = "Anton", Erstellt = "2025-01-02T09:00:00Z", LogGroesse = 3 * 1024 * 1024 / 2 };
            Pruefe(m.Kopf == "#42 Bus verschwindet", "der Kopf trägt die Nummer (" + m.Kopf + ")");
            Pruefe(m.Geschlossen, "gelöst heißt geschlossen");
            Pruefe(!new BugClient.Meldung { Status = "in_bearbeitung" }.Geschlossen, "in Bearbeitung ist offen");
            Pruefe(m.Unterzeile.Contains("Anton") && m.Unterzeile.Contains(m.Wann), "die Unterzeile nennt Absender und Zeit (" + m.Unterzeile + ")");
            // LogGroesse is 3 * 1024 * 1024 / 2 = 1,572,864 bytes, expected to read as 1.5 MB;
            // 1.5.ToString uses the current culture, so the decimal separator matches whatever
            // Groesse produces on this machine.
            Pruefe(m.Groesse == 1.5.ToString("0.0") + " MB", "die Größe des Protokolls (" + m.Groesse + ")");
            Pruefe(BugClient.StatusAnzeige("unbekannt") == "unbekannt", "ein unbekannter Status bleibt, wie er ist");
            // The with expression copies the positional record and sets MeldungId, so this also
            // checks that Name survives the copy.
            var anhang = new BugClient.Anhang("logfile.txt", "omsilog") with { MeldungId = 42 };
            Pruefe(anhang.MeldungId == 42 && anhang.Name == "logfile.txt", "ein Anhang bekommt die Nummer seiner Meldung");

            // --- ohne Konto ----------------------------------------------------
            if (JalbeRo.Hosting.Schluessel.Length == 0)
            {
                // Reached only when Hosting.Schluessel is empty. The tasks are blocked on
                // synchronously because Laufen is a plain synchronous entry point. Both calls are
                // expected to fail: no list and a non-empty error, and an empty file path.
                var (liste, fehler) = BugClient.MeldenAsync("t", "b", neu, "", "", default).GetAwaiter().GetResult();
                Pruefe(liste == null && fehler.Length > 0, "ohne Konto geht keine Meldung raus (" + fehler + ")");
                var (datei, _) = BugClient.LogHolenAsync(m, ordner).GetAwaiter().GetResult();
                Pruefe(datei == "", "und kein Protokoll wird geholt");
            }
        }
        catch (Exception ex)
        {
            // Any exception counts as one failed check and skips the remaining checks, but the
            // summary and exit code still follow.
            Pruefe(false, "Ausnahme: " + ex.Message);
        }
        finally
        {
            // Runs even after an exception, so later code in the same process reads the real log
            // folder and variable again.
            BugClient.LogOrdner = logOrdner;
            Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsiVorher);
        }

        Console.WriteLine();
        Console.WriteLine(schlecht == 0 ? "Alles in Ordnung." : schlecht + " Prüfung(en) fehlgeschlagen.");
        return schlecht == 0 ? 0 : 1;
    }

    /// <summary>Legt eine Datei an und datiert sie um <paramref name="minuten"/> Minuten zurück.</summary>
    private static string Schreiben(string datei, string text, int minuten)
    {
        // The write comes first because writing resets the timestamp to now; a negative minuten
        // backdates the file, 0 leaves it current.
        File.WriteAllText(datei, text);
        File.SetLastWriteTime(datei, DateTime.Now.AddMinutes(minuten));
        return datei;
    }
}
