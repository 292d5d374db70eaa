using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Faengt unbehandelte Fehler ab und schreibt sie ins Protokoll, damit ein
/// Absturz eine Spur hinterlaesst.
/// </summary>
public static class Absturzwache
{
    /// <summary>
    /// Set once so repeated calls do not add the handlers twice and log every error twice.
    /// </summary>
    private static bool _haengt;

    /// <summary>Die drei Wege, auf denen ein Fehler unbeobachtet durchgehen kann.</summary>
    public static void Haengen()
    {
        if (_haengt) { return; }
        _haengt = true;

        // Unbehandelte Ausnahmen auf beliebigen Faeden.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                var ausnahme = e.ExceptionObject as Exception;
                var details = ausnahme?.ToString() ?? e.ExceptionObject?.ToString() ?? "";
                // Mit deutlichem Balken, damit der Absturz im Protokoll nicht
                // untergeht.
                Protokoll.Schreiben("=================== ABSTURZ ===================");
                // If IsTerminating is true the process ends after this handler, so only the log is
                // written, no dialog.
                Protokoll.Schreiben((e.IsTerminating ? "Der Launcher wird beendet. " : "")
                    + "Unbehandelt auf einem Hintergrundfaden:");
                Protokoll.Schreiben(details);
                Protokoll.Schreiben("===============================================");
            }
            catch { /* Absturzbehandlung darf nicht ihrerseits abstürzen. */ }
        };

        // Ausnahmen auf Windows-Forms-Faeden (JalbeRo): protokollieren und
        // einen Hinweis zeigen, der Launcher laeuft weiter.
        System.Windows.Forms.Application.ThreadException += (_, e) =>
        {
            Protokoll.Fehler("unbehandelt (JalbeRo)", e.Exception);
            try
            {
                MeldungsFenster.Hinweis(System.Windows.Application.Current?.MainWindow,
                    Sprache.T("Es ist ein Fehler aufgetreten"),
                    e.Exception.Message + "\n\n"
                    + Sprache.T("Der Launcher läuft weiter. Einzelheiten stehen im Protokoll:") + "\n"
                    + Protokoll.Datei);
            }
            catch { /* Das Protokoll trägt die Spur. */ }
        };
        try
        {
            // CatchException routes Forms thread errors to ThreadException instead of ending the
            // process; it can throw once Forms windows exist, which is why it is wrapped.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(
                System.Windows.Forms.UnhandledExceptionMode.CatchException);
        }
        catch { }

        // Aufgabe, deren Fehler nie abgefragt wird.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // SetObserved keeps the unobserved error from being escalated by the runtime.
            try { Protokoll.Fehler("unbeobachtete Aufgabe", e.Exception); e.SetObserved(); }
            catch { /* Die Wache darf nicht selbst ausrutschen. */ }
        };
    }

    /// <summary>
    /// Hat Windows einen Absturz *des Launchers selbst* notiert, den er nicht
    /// mitbekommen hat? Dann werden die neuen Eintraege der Ereignisanzeige seit
    /// der letzten Pruefung ins Protokoll nachgetragen.
    /// </summary>
    public static void LetztenAbsturzNachtragen()
    {
        // Eigener Faden: die Ereignisanzeige ablesen braucht einen Augenblick, der
        // Start des Launchers wartet nicht darauf.
        Task.Run(() =>
        {
            try { Suchen(); }
            catch (Exception ex) { Protokoll.Fehler("Absturzeintrag lesen", ex); }
        });
    }

    private static void Suchen()
    {
        // Entries are matched by the launcher's own exe file name; without a process path nothing
        // is searched.
        var programm = Path.GetFileName(Environment.ProcessPath ?? "");
        if (programm.Length == 0) { return; }

        // Ab wann zuletzt geprueft - der *naechste* Start soll nur die Zeit seit dem
        // vorigen Suchen anschauen, nicht erneut dieselben Vorfaelle nachtragen
        // Einmalig ohne Markierung: drei Tage zurueckblicken.
        var seit = MarkeLesen();
        // No or unreadable mark yields default, so the first run looks back three days.
        if (seit == default) { seit = DateTime.Now.AddDays(-3); }
        // Taken before scanning so entries written during the scan fall into the next run's
        // window.
        var jetzt = DateTime.Now;

        var gefunden = new List<string>();
        // Quellen "Application Error" und ".NET Runtime" im Anwendungsprotokoll.
        using (var protokoll = new EventLog("Application"))
        {
            var eintraege = protokoll.Entries;
            // Neueste Eintraege zuerst; begrenzt.
            for (var i = eintraege.Count - 1; i >= 0 && i >= eintraege.Count - 600 && gefunden.Count < 3; i--)
            {
                EventLogEntry eintrag;
                // An entry can vanish while reading when the log wraps; it is skipped.
                try { eintrag = eintraege[i]; }
                catch { continue; }
                // Entries are ordered by time, so the first one at or before the mark ends the
                // scan.
                if (eintrag.TimeGenerated <= seit)
                {
                    break;
                }
                if (!string.Equals(eintrag.Source, "Application Error", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(eintrag.Source, ".NET Runtime", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var text = eintrag.Message ?? "";
                if (text.IndexOf(programm, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                // Nur das Wesentliche der Meldung: Ausnahmeart, Modul, Abweichpunkt.
                gefunden.Add($"Windows-Eintrag {eintrag.TimeGenerated:yyyy-MM-dd HH:mm:ss} ({eintrag.Source}):{Environment.NewLine}{Wesentliches(text)}");
            }
        }

        // Markierung vor der Ausgabe.
        MarkeSchreiben(jetzt);

        // The mark is written even when nothing is found, so the next start only looks at time
        // after this run.
        if (gefunden.Count == 0) { return; }
        Protokoll.Schreiben("=========== LETZTES ENDE DES LAUNCHERS ===========");
        Protokoll.Schreiben("Windows hat zum letzten Mal folgendes notiert - der Launcher ist");
        Protokoll.Schreiben("also nicht geschlossen worden, sondern abgestuerzt.");
        foreach (var eintrag in gefunden)
        {
            Protokoll.Schreiben(eintrag);
        }
        Protokoll.Schreiben("=================================================");
    }

    // Test- und Diagnosezugaenge (InternalsVisibleTo).
    internal static string ProbeWesentliches(string meldung) => Wesentliches(meldung);
    internal static DateTime ProbeMarkeLesen() => MarkeLesen();
    internal static void ProbeMarkeSchreiben(DateTime wann) => MarkeSchreiben(wann);

    internal static void ProbeMarkeLoeschen()
    {
        try { File.Delete(MarkeDatei); }
        catch { }
    }

    private static string MarkeDatei =>
        Path.Combine(EinstellungenSpeicher.Ordner, "absturz-geprueft.txt");

    private static DateTime MarkeLesen()
    {
        try
        {
            // RoundtripKind keeps the Kind written by "o", so ToLocalTime converts a UTC value and
            // leaves a local one unchanged.
            return DateTime.TryParse(File.ReadAllText(MarkeDatei).Trim(), null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var wann)
                ? wann.ToLocalTime()
                : default;
        }
        catch { return default; }
    }

    private static void MarkeSchreiben(DateTime wann)
    {
        try
        {
            Directory.CreateDirectory(EinstellungenSpeicher.Ordner);
            File.WriteAllText(MarkeDatei, wann.ToString("o"));
        }
        catch { }
    }

    /// <summary>
    /// Was ein Windows-Absturzeintrag wesentlich sagt: die Zeilen zu Anwendung,
    /// Modul, Ausnahme und Offset.
    /// </summary>
    private static string Wesentliches(string msg)
    {
        // Wortstamm nur klein – der Vergleich ignoriert Groß-/Kleinschreibung.
        ReadOnlySpan<string> vorhanden = [
            "anwendung", "modul", "ausnahme", "fehleroffset",
            "application", "module", "exception", "offset"];
        var behalten = new List<string>();
        // Splitting on '\n' and trimming also drops the '\r' of CRLF lines.
        foreach (var eingerueck in msg.Split('\n'))
        {
            var zeile = eingerueck.Trim();
            if (zeile.Length == 0) { continue; }
            foreach (var wort in vorhanden)
            {
                if (zeile.IndexOf(wort, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    behalten.Add("  " + zeile);
                    break;
                }
            }
            // Hoechstens acht Zeilen, damit das Protokoll nicht ueberschwemmt wird.
            if (behalten.Count >= 8) { break; }
        }
        // When no line matches a keyword, up to six raw non-empty lines are kept instead, so the
        // entry is never empty unless the message is.
        if (behalten.Count == 0)
        {
            // Gar nichts Bekanntes – wenigstens die ersten rohen Zeilen.
            foreach (var zeile in msg.Split('\n'))
            {
                var t = zeile.Trim();
                if (t.Length > 0) { behalten.Add("  " + t); }
                if (behalten.Count >= 6) { break; }
            }
        }
        return string.Join(Environment.NewLine, behalten);
    }
}
