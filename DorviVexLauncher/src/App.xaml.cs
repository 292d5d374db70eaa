/*
 * Decides at startup whether the process runs one command-line probe or the full launcher.
 * Arguments are scanned in order, and the first switch that matches, with enough values after it,
 * runs its probe. The probe's return value becomes the exit code through Shutdown, so no main
 * window is created. If nothing matches, the method sets the start page, rendering mode and shared
 * hooks. It then logs, checks for an update and installs a global error handler before it shows
 * the main window and starts the background services.
 */
using JalbeRo;
using DorviVex.Launcher.Services;
using System.Windows;
using LauncherViews = DorviVex.Launcher.Views;
using EnglischProbe = DorviVex.Launcher.Services.EnglischProbe;
using RepaintProbe = DorviVex.Launcher.Services.RepaintProbe;

namespace DorviVex.Launcher;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Probe switches may appear anywhere in the arguments, and the first match wins. A switch
        // whose arity check fails is skipped, and scanning goes on. For example, with the
        // arguments "--editor-probe a b", i + 3 = 3 is not less than 3, so nothing matches and the
        // normal launcher starts.
        for (int i = 0; i < e.Args.Length; i++)
        {
            if (e.Args[i] == "--company-probe")
            {
                // Missing values fall back to defaults, here a default path and an empty image
                // argument, so the bare switch "--company-probe" still runs.
                var pfad = i + 1 < e.Args.Length ? e.Args[i + 1] : "company-probe";
                var bild = i + 2 < e.Args.Length ? e.Args[i + 2] : "";
                // Shutdown takes the probe result as the process exit code, and the return keeps
                // the normal startup below from running.
                Shutdown(CompanyProbe.Laufen(pfad, bild));
                return;
            }
            if (e.Args[i] == "--editor-probe" && i + 3 < e.Args.Length)
            {
                Shutdown(EditorStart.Probe(e.Args[i + 1], e.Args[i + 2], e.Args[i + 3]));
                return;
            }
            // If the value after the switch is not an integer, TryParse fails and this case is
            // skipped like an unmatched switch.
            if (e.Args[i] == "--editor-beenden-probe" && i + 2 < e.Args.Length && int.TryParse(e.Args[i + 1], out var editorbeendenpid))
            {
                Shutdown(EditorStart.BeendenProbe(editorbeendenpid, e.Args[i + 2]));
                return;
            }
            if (e.Args[i] == "--firmenhof-probe" && i + 3 < e.Args.Length)
            {
                Shutdown(FirmaStart.Probe(e.Args[i + 1], e.Args[i + 2], e.Args[i + 3]));
                return;
            }
            if (e.Args[i] == "--support-probe")
            {
                Shutdown(SupportProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "support-probe"));
                return;
            }
            if (e.Args[i] == "--ausblenden-probe")
            {
                Shutdown(AusblendenProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "ausblenden-probe"));
                return;
            }
            if (e.Args[i] == "--single-probe")
            {
                Shutdown(SingleProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "single-probe"));
                return;
            }
            if (e.Args[i] == "--ui-inventar" && i + 1 < e.Args.Length)
            {
                Shutdown(DesignProbe.Inventar(e.Args[i + 1]));
                return;
            }
            if (e.Args[i] == "--seitenbilder" && i + 1 < e.Args.Length)
            {
                Shutdown(DesignProbe.SeitenBilder(e.Args[i + 1]));
                return;
            }
            // Den Leerzustand von „Zuletzt genutzte Dateien“ visuell nachweisen.
            if (e.Args[i] == "--dateien-probe" && i + 1 < e.Args.Length)
            {
                Shutdown(DesignProbe.DateienProbe(e.Args[i + 1]));
                return;
            }
            if (e.Args[i] == "--startseite-bilder" && i + 1 < e.Args.Length)
            {
                Shutdown(DesignProbe.StartBilder(e.Args[i + 1]));
                return;
            }
            if (e.Args[i] == "--meldung-probe" && i + 1 < e.Args.Length)
            {
                Shutdown(LauncherViews.MeldungsFenster.Probebild(e.Args[i + 1]));
                return;
            }
            if (e.Args[i] == "--hof-probe-echt" && i + 2 < e.Args.Length)
            {
                // The first two values are required, and a missing third one is passed as an empty
                // string.
                Shutdown(HofsammlungProbe.LaufenEcht(e.Args[i + 1], e.Args[i + 2], i + 3 < e.Args.Length ? e.Args[i + 3] : ""));
                return;
            }
            if (e.Args[i] == "--hof-probe")
            {
                Shutdown(HofsammlungProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "hof-probe.txt"));
                return;
            }
			if (e.Args[i] == "--openomsi-start-probe")
            {
                Shutdown(OpenOmsiStartProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "openomsi-start-probe.txt"));
                return;
            }
            if (e.Args[i] == "--leiste-probe")
            {
                Shutdown(LeisteProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "leiste-probe"));
                return;
            }
            if (e.Args[i] == "--fenster-probe")
            {
                Shutdown(Fensterplatz.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "fenster-probe.txt"));
                return;
            }
            if (e.Args[i] == "--einstieg-probe")
            {
                Shutdown(EinstiegProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "einstieg-probe.txt"));
                return;
            }
            if (e.Args[i] == "--repaint-probe")
            {
                Shutdown(RepaintProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "repaint-probe.txt"));
                return;
            }
            // Renders the company window in the requested state straight to a PNG file without
            // starting the launcher. The optional third value is a language code.
            if (e.Args[i] == "--company-bild")
            {
                var pfad = i + 1 < e.Args.Length ? e.Args[i + 1] : "company.png";
                var zustand = i + 2 < e.Args.Length ? e.Args[i + 2] : "menue";
                // Ein mitgegebener Code erzwingt die Sprache, damit die Aufnahme deterministisch ist.
                if (i + 3 < e.Args.Length)
                {
                    JalbeRo.Loc.NurJetzt(e.Args[i + 3]);
                }
                // The window is placed at -4000/-4000 and kept out of the taskbar. It must still
                // be shown so that it gets laid out and can be rendered, but it stays off-screen.
                var fenster = new LauncherViews.CompanyFenster
                {
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -4000, Top = -4000, ShowInTaskbar = false
                };
                fenster.Show();
                // The state "ohne" passes an empty string as the second value. Every other state
                // uses the sample name.
                fenster.Setze("MaxMuster", zustand == "ohne" ? "" : "Musterbetrieb West", "Betriebsleitung");
                // Only "menue" and "menue-admin" open the menu, differing in the admin flag. Any
                // other state, such as "ohne", skips the menu. Both menu states also match the
                // StartsWith check below.
                if (zustand == "menue") fenster.ProbeMenue(admin: false);
                else if (zustand == "menue-admin") fenster.ProbeMenue(admin: true);
                // Die Menuefassung der Aufnahme mit dem Schreibtischbild unterlegen,
                // damit die Abbildung das fertige Menue zeigt.
                if (zustand.StartsWith("menue"))
                {
                    fenster.SchreibtischSetzen(CompanyProbe.LogoBild());
                }
                // The layout pass is forced so that ActualWidth and ActualHeight hold real sizes
                // before the bitmap is created. At 96 dpi, one device-independent unit maps to one
                // pixel.
                fenster.UpdateLayout();
                var bild = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)fenster.ActualWidth, (int)fenster.ActualHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                bild.Render(fenster);
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bild));
                // The using block disposes the file stream after saving, so the PNG is complete
                // before the window closes and the process exits.
                using (var akte = System.IO.File.Create(pfad)) encoder.Save(akte);
                fenster.Close();
                Protokoll.Schreiben($"Company-Bild geschrieben: {pfad} ({zustand})");
                Shutdown(0);
                return;
            }
            if (e.Args[i] == "--situation-probe")
            {
                Shutdown(SituationProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "situation-probe.txt"));
                return;
            }
            if (e.Args[i] == "--firmenhof-dienst-probe" && i + 3 < e.Args.Length)
            {
                // The values are passed in the order i+1, i+2, i+4, i+3. The optional fourth
                // value, defaulting to empty, goes before the required third one.
                Shutdown(FirmenhofDienst.Probe(e.Args[i + 1], e.Args[i + 2], i + 4 < e.Args.Length ? e.Args[i + 4] : "", e.Args[i + 3]));
                return;
            }
            if (e.Args[i] == "--firmenhof-einzel-probe" && i + 2 < e.Args.Length)
            {
                // Unlike the other probes, this one calls base.OnStartup, passes the App itself
                // and does not call Shutdown here. The application keeps running until the probe
                // ends it.
                base.OnStartup(e);
                FirmenhofEinzel.Probe(this, e.Args[i + 1], e.Args[i + 2]);
                return;
            }
            if (e.Args[i] == "--raum-probe")
            {
                Shutdown(RaumProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "raum-probe"));
                return;
            }
            if (e.Args[i] == "--termin-probe")
            {
                Shutdown(TerminProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "termin-probe"));
                return;
            }
            if (e.Args[i] == "--seiten-probe")
            {
                Shutdown(SeitenProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : ""));
                return;
            }
            if (e.Args[i] == "--mp-probe")
            {
                Shutdown(MpProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "mp-probe"));
                return;
            }
            if (e.Args[i] == "--englisch-probe")
            {
                // Runs the single-language probe with the fixed code "en". The switch below runs
                // it for all languages.
                Shutdown(EnglischProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "", "en"));
                return;
            }
            if (e.Args[i] == "--sprachen-probe")
            {
                Shutdown(EnglischProbe.Alle(i + 1 < e.Args.Length ? e.Args[i + 1] : ""));
                return;
            }
            if (e.Args[i] == "--servertext-probe")
            {
                Shutdown(ServertextProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : ""));
                return;
            }
            if (e.Args[i] == "--einmal-probe")
            {
                // This probe and the next take no path argument and ignore any values after the
                // switch.
                Shutdown(Einmalmeldung.Laufen());
                return;
            }
            if (e.Args[i] == "--wache-probe")
            {
                Shutdown(WacheProbe.Laufen());
                return;
            }
            if (e.Args[i] == "--fahrplan-probe")
            {
                Shutdown(FahrplanProbe.Laufen(i + 1 < e.Args.Length ? e.Args[i + 1] : "fahrplan-probe.txt"));
                return;
            }
        }
        // The bound Length - 1 keeps e.Args[i + 1] valid. A trailing "--seite" without a value is
        // ignored, and only the first "--seite" counts because of the break.
        for (int i = 0; i < e.Args.Length - 1; i++)
        {
            if (e.Args[i] == "--seite") { Zustand.Aktuell.Startreiter = e.Args[i + 1]; break; }
        }
        // This is set process-wide before any window exists in the normal path, so every launcher
        // window renders in software.
        System.Windows.Media.RenderOptions.ProcessRenderMode =
            System.Windows.Interop.RenderMode.SoftwareOnly;
        // The Windows Forms settings are applied here, before the main window is created.
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        Hosting.ImLauncher = true;
        Hosting.Mitschrift = Protokoll.Schreiben;
        // Exceptions from showing the window are logged and reported as false, so the caller never
        // sees them. Current?.MainWindow can be null when no main window exists yet.
        Hosting.OmsiMitKarte = karte =>
        {
            try { return LauncherViews.MitfahrenFenster.Zeigen(Current?.MainWindow, karte,
                System.DateTime.Now, Sprache.T("Sitzung auf {0}", karte)); }
            catch (System.Exception ex) { Protokoll.Fehler("OMSI mit Karte starten", ex); return false; }
        };
        Absturzwache.Haengen();
        Protokoll.Schreiben("--- Launcher gestartet, Fassung " +
            DorviVex.Launcher.Services.LauncherUpdater.AktuelleFassung + " ---");
        DorviVex.Launcher.Services.LauncherUpdater.EinspielenPruefen();
        // Setting Handled keeps an unhandled UI-thread exception from ending the launcher. The
        // dialog is wrapped in try/catch so that a failure while showing it does not throw again
        // inside the handler.
        DispatcherUnhandledException += (_, ev) =>
        {
            Protokoll.Fehler("unbehandelt", ev.Exception);
            ev.Handled = true;
            try { LauncherViews.MeldungsFenster.Hinweis(MainWindow, Sprache.T("Es ist ein Fehler aufgetreten"),
                ev.Exception.Message + "\n\n" + Sprache.T("Der Launcher läuft weiter. Einzelheiten stehen im Protokoll:")
                + "\n" + Protokoll.Datei); }
            catch { /* bleibt sichtbar im Protokoll */ }
        };
        // If ProcessPath is null, an empty string is stored.
        Eigenstart.Merken(System.Environment.ProcessPath ?? "");
        Verknuepfung.EinmalAnlegen();
        DorviVex.Launcher.Services.Farben.Anwenden();
        DorviVex.Launcher.Services.Absturzwache.LetztenAbsturzNachtragen();
        // The base startup runs only on this path and just before the main window is created. The
        // single-window probe above is the only other place that calls it.
        base.OnStartup(e);
        var hauptfenster = new MainWindow();
        hauptfenster.Show();
        // Was im Hintergrund des laufenden Launchers arbeitet; keine der Proben oben startet es
        FirmenhofRueckkehr.Starten(hauptfenster);
        // These services start only after the main window is shown, and only the return-to-yard
        // service receives that window.
        Mappenpost.Starten();
        FirmenhofDienst.Starten();
        FirmenhofEinzel.Starten();
        // Presence starts last, after every background service is running.
        hauptfenster.PraesenzStarten();
    }

}
