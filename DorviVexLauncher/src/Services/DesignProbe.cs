/*
 * Runs offline self-tests of the launcher's interface and update path. Each public entry point
 * writes a report or PNG files and returns 1 if any step failed, otherwise 0. Inventar builds each
 * window and page off-screen, walks the logical tree with Abschreiten, and lets Element turn each
 * node into pipe-separated lines for names, captions and routed-event handlers found by
 * reflection. SeitenBilder and StartBilder lay out and render windows with RenderTargetBitmap in
 * both palettes, restoring the shared Farben and Zustand state in finally blocks. DateienProbe
 * checks the required-file list, the writability probe under a temporary deny rule, and the update
 * scripts as text and by running them against a mock folder tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalbeRo;
using static DorviVex.Launcher.Services.EventBanner;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Selbsttests für Oberfläche und Update: Inventar der Bedienelemente samt
/// Behandlern (LogicalTreeHelper), Bilder jeder Seite und der Startseite
/// (RenderTargetBitmap.Render) sowie eine Probe der Pflichtdateien und des Update-Skripts.
/// </summary>
public static partial class DesignProbe
{
    /// <summary>
    /// Default render size in device-independent units. At 96 DPI it gives 1440×860 pixel images;
    /// it is the full-size case in both image tests.
    /// </summary>
    private const int Breite = 1440, Hoehe = 860;

    /// <summary>
    /// The non-public handler stores are looked up by name once, at type initialisation. If either
    /// lookup yields null, Element simply writes no handler lines for that kind of element.
    /// </summary>
    private static readonly System.Reflection.PropertyInfo? StoreUi = typeof(UIElement).GetProperty("EventHandlersStore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    private static readonly System.Reflection.PropertyInfo? StoreCe = typeof(ContentElement).GetProperty("EventHandlersStore", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    /// <summary>
    /// Snapshot of the routed events registered when the class is initialised; Element queries each
    /// of them on every element.
    /// </summary>
    private static readonly RoutedEvent[] Ereignisse = EventManager.GetRoutedEvents();
    /// <summary>
    /// Used to keep only handlers whose methods are declared in this assembly, so framework and
    /// template handlers do not appear.
    /// </summary>
    private static readonly System.Reflection.Assembly Unsere = typeof(DesignProbe).Assembly;

    /// <summary>LogicalTreeHelper listet jedes benannte Element (Name, Sichtbarkeit,
    /// Freigabe), jede Beschriftung und jeden Behandler aus diesem Programm samt Fenster.</summary>
    public static int Inventar(string datei)
    {
        // Fixes the interface language so captions are comparable from one run to the next.
        Loc.NurJetzt("de");
        var zeilen = new List<string>();
        int fehler = 0;

        // Builds one root through the factory, walks it, then disposes and closes it. Any
        // exception counts as one error and becomes an F line, so one broken page does not stop
        // the rest of the inventory.
        void Erfassen(string wurzel, Func<object?> bauen)
        {
            try
            {
                var o = bauen();
                if (o is DependencyObject d) Abschreiten(wurzel, d, zeilen);
                if (o is IDisposable dispose) dispose.Dispose();
                if (o is Window w) w.Close();
            }
            catch (Exception ex) { fehler++; zeilen.Add("F|" + wurzel + "|" + ex.GetType().Name + ": " + ex.Message); }
        }

        // The window is placed far off-screen with a manual start position and is never shown. It
        // is prepared with ProbeLeiste(true, true) before the walk, so the inventory sees that
        // state.
        Erfassen("Hauptfenster", () => { var wFenster = new MainWindow { Left = -10000, Top = -10000, WindowStartupLocation = WindowStartupLocation.Manual }; wFenster.ProbeLeiste(true, true); return wFenster; });
        foreach (var (name, fabrik) in SeitenProbe.Liste())
            Erfassen("Seite " + name, fabrik);
        Erfassen("CompanyFenster", () => new CompanyFenster { Left = -10000, Top = -10000, WindowStartupLocation = WindowStartupLocation.Manual });

        // Identical lines are merged, with the count appended. For example, three identical
        // handler lines under the same named parent become one line ending in " ×3". Ordinal
        // sorting makes the file order independent of walk order, so two runs can be compared line
        // by line.
        var ergebnis = zeilen.GroupBy(z => z, StringComparer.Ordinal)
                             .Select(g => g.Count() > 1 ? g.Key + " ×" + g.Count() : g.Key)
                             .OrderBy(z => z, StringComparer.Ordinal)
                             .ToList();
        // UTF-8 without a byte-order mark.
        File.WriteAllLines(datei, ergebnis, new UTF8Encoding(false));
        Console.WriteLine($"UI-Inventar: {ergebnis.Count} Zeilen, {fehler} Fehler -> {datei}");
        // The process exit code: any error F line makes it 1.
        return fehler > 0 ? 1 : 0;
    }

    /// <summary>Läuft den logischen Baum in die Tiefe, samt Kontextmenü und Hinweis;
    /// jedes Element wird nur einmal erfasst.</summary>
    private static void Abschreiten(string wurzel, DependencyObject start, List<string> zeilen)
    {
        // The set prevents a node from being recorded twice when it is reachable both as a logical
        // child and as a context menu or tooltip.
        var gesehen = new HashSet<DependencyObject>();
        var kellerspeicher = new Stack<DependencyObject>();
        kellerspeicher.Push(start);
        while (kellerspeicher.Count > 0)
        {
            var d = kellerspeicher.Pop();
            if (!gesehen.Add(d)) continue;
            Element(wurzel, d, zeilen);
            // With a stack the order is depth-first and children come out reversed. That does not
            // matter, because Inventar sorts the lines afterwards.
            foreach (var kind in LogicalTreeHelper.GetChildren(d))
                if (kind is DependencyObject dk) kellerspeicher.Push(dk);
            if (d is FrameworkElement fe)
            {
                if (fe.ContextMenu is not null) kellerspeicher.Push(fe.ContextMenu);
                // Only tooltips that are objects are walked. String tooltips are reported directly
                // by Element as T lines.
                if (fe.ToolTip is DependencyObject tt) kellerspeicher.Push(tt);
            }
        }
    }

    /// <summary>Nächstes benanntes Element nach oben: das Kontextmenü, der
    /// Hinweis und Menü-Punkte stehen oft ohne Namen.</summary>
    private static string Zusammenhang(DependencyObject d)
    {
        // The search starts at the element itself, so a named element reports its own name. "-"
        // means no named ancestor exists.
        for (DependencyObject n = d; n is not null; n = LogicalTreeHelper.GetParent(n))
            if (n is FrameworkElement fe && fe.Name.Length > 0) return fe.Name;
        return "-";
    }

    /// <summary>Der erste Nachfahre der Art T im sichtbaren Baum, Breite zuerst; sonst null.</summary>
    private static T Nachfahre<T>(DependencyObject d) where T : DependencyObject
    {
        // Breadth-first over the visual tree. This tree is only filled after templates are
        // applied, so it is called after UpdateLayout.
        var warten = new Queue<DependencyObject>();
        warten.Enqueue(d);
        while (warten.Count > 0)
        {
            var n = warten.Dequeue();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(n); i++)
            {
                var kind = VisualTreeHelper.GetChild(n, i);
                // Only descendants are tested, never the start node itself.
                if (kind is T treffer) return treffer;
                warten.Enqueue(kind);
            }
        }
        return null;
    }

    /// <summary>Zeilenumbrüche und Trennzeichen würden die Inventar-Zeile teilen; die Fassung wird zum Platzhalter.</summary>
    private static string Sauber(string s) => s
        .Replace("\r", " ").Replace("\n", " ").Replace("|", "/")
        .Replace(LauncherUpdater.AktuelleFassung, "{Version}")
        .Trim();

    /// <summary>
    /// Writes up to three kinds of lines per node. N is root|name|type|visibility|an/aus for named
    /// elements. T is root|nearest name|type or Tooltip|cleaned text. H is one line per handler
    /// from this assembly.
    /// </summary>
    private static void Element(string wurzel, DependencyObject d, List<string> zeilen)
    {
        var t = d.GetType().Name;
        // Name, Sichtbarkeit und Freigabe jedes *benannten* Elements.
        if (d is FrameworkElement fe)
        {
            if (fe.Name.Length > 0)
                zeilen.Add("N|" + wurzel + "|" + fe.Name + "|" + t + "|" + fe.Visibility + "|" + (fe.IsEnabled ? "an" : "aus"));
            // Only string tooltips with non-blank text are reported here.
            if (fe.ToolTip is string gl && gl.Trim().Length > 0)
                zeilen.Add("T|" + wurzel + "|" + Zusammenhang(d) + "|Tooltip|" + Sauber(gl));
        }
        // Beschriftung: Text/Header/Content treffen sich nirgends auf einer Basis
        string? txt = d switch
        {
            TextBlock tx => tx.Text,
            TextBox tb => tb.Text,
            HeaderedContentControl hc when hc.Header is string h
                => h + (hc.Content is string c ? " / " + c : ""),
            ContentControl cc => cc.Content is string s ? s : null,
            HeaderedItemsControl hi => hi.Header is string h ? h : null,
            _ => null
        };
        // The switch above tests HeaderedContentControl before ContentControl because the former
        // derives from the latter. A header that is not a string falls through to the
        // ContentControl arm. Blank captions produce no line.
        if (!string.IsNullOrWhiteSpace(txt))
            zeilen.Add("T|" + wurzel + "|" + Zusammenhang(d) + "|" + t + "|" + Sauber(txt!));

        // Reads the element's private handler store. Null means the element has no handlers or the
        // property was not found, and then no H lines are written.
        var store = d is UIElement ui ? StoreUi?.GetValue(ui)
                  : d is ContentElement ce ? StoreCe?.GetValue(ce)
                  : null;
        if (store is null) return;
        // The method is looked up on the runtime type of the store, with public and non-public
        // instance binding.
        var mi = store.GetType().GetMethod("GetRoutedEventHandlers",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
            | System.Reflection.BindingFlags.NonPublic);
        if (mi is null) return;
        // Each registered routed event is asked for on each element. A result that is not a
        // handler-info array is skipped.
        foreach (var ev in Ereignisse)
        {
            if (mi.Invoke(store, new object[] { ev }) is not RoutedEventHandlerInfo[] alle) continue;
            foreach (var h in alle)
            {
                var m = h.Handler.Method;
                // Handlers declared in other assemblies are ignored.
                if (m.DeclaringType?.Assembly != Unsere) continue;
                var ziel = m.DeclaringType?.FullName ?? "";
                // Handlers declared in types whose full name starts with the GlasFlaeche prefix
                // are left out of the inventory.
                if (ziel.StartsWith("DorviVex.Launcher.Views.GlasFlaeche")) continue;
                var verb = m.Name;
                // Names of methods created for lambdas start with "<". The part between "<" and
                // the first ">" is kept, so "<OnLoad>b__3_0" becomes "λ in OnLoad". Math.Max keeps
                // the length at 0 if no ">" is found.
                if (verb.StartsWith("<")) verb = "λ in " + verb.Substring(1, Math.Max(0, verb.IndexOf('>') - 1));
                // Example shape: H|root|nearest name|Button|ButtonBase.Click|OnClick, with the
                // owner type and name of the routed event.
                zeilen.Add("H|" + wurzel + "|" + Zusammenhang(d) + "|" + t + "|" + ev.OwnerType.Name + "." + ev.Name + "|" + verb);
            }
        }
    }

    /// <summary>Jede Seite im Hauptfenster als PNG, in beiden Farbtönen.</summary>
    public static int SeitenBilder(string ordner)
    {
        // Fixed language so the images stay comparable between runs.
        Loc.NurJetzt("de");
        Directory.CreateDirectory(ordner);
        int ok = 0, fehler = 0;
        // The current palette is remembered and set back in the finally block, even when a page
        // fails.
        var altF = Farben.Hell;
        try
        {
            // Dark first, then light. n restarts for each palette, so both palettes number the
            // pages the same way.
            foreach (var hell in new[] { false, true })
            {
                Farben.Setzen(hell);
                int n = 0;
                foreach (var (name, fabrik) in SeitenProbe.Liste())
                {
                    n++;
                    // Example: the third page named "A B" in the dark palette gives
                    // "dunkel-03-A-B", saved as that name plus ".png".
                    var basis = $"{(hell ? "hell" : "dunkel")}-{n:00}-{name.Replace(' ', '-')}";
                    try
                    {
                        var fenster = new MainWindow { Width = Breite, Height = Hoehe, WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000 };   // nie sichtbar
                        fenster.ProbeLeiste(false, false);
                        var seite = fabrik();
                        fenster.ProbeInhalt(seite);
                        // The window's content is rendered, not the window. Measure, Arrange and
                        // UpdateLayout are called explicitly because a window that is never shown
                        // gets no layout pass of its own.
                        var bild = (FrameworkElement)fenster.Content!;
                        bild.Measure(new Size(Breite, Hoehe));
                        bild.Arrange(new Rect(0, 0, Breite, Hoehe));
                        bild.UpdateLayout();
                        // Auf Wunsch ans Ende geblättert
                        if (Environment.GetEnvironmentVariable("BMP_SEITENBILD_UNTEN") == "1" && seite is DependencyObject dlauf)
                        {
                            var lauf = Nachfahre<ScrollViewer>(dlauf);
                            if (lauf is not null) { lauf.ScrollToEnd(); bild.UpdateLayout(); }
                        }
                        // At 96 DPI the pixel size equals the layout size, so nothing is scaled.
                        var rtb = new RenderTargetBitmap(Breite, Hoehe, 96, 96, PixelFormats.Pbgra32);
                        rtb.Render(bild);
                        var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
                        using var fs = File.Create(Path.Combine(ordner, basis + ".png"));
                        enc.Save(fs);
                        // Pages that are IDisposable are disposed before the window is closed.
                        if (seite is System.IDisposable dispose) dispose.Dispose();
                        fenster.Close();
                        ok++;
                    }
                    catch (Exception ex) { fehler++; Console.WriteLine($"   {basis} FEHLER: {ex.GetType().Name} {ex.Message}"); }
                }
            }
        }
        finally { Farben.Setzen(altF); }
        // One summary line. Details of each failure were already printed inside the loop.
        Console.WriteLine($"Seitenbilder: {ok} Bilder, {fehler} Fehler -> {ordner}");
        return fehler > 0 ? 1 : 0;
    }

    /// <summary>Die Pflichtliste gegen den Bau, eine Schreibprobe mit und ohne Recht
    /// auf neue Dateien, und das Update-Skript - als Text und in einem Lauf an einem Nachbau.</summary>
    public static int DateienProbe(string datei)
    {
        // Collects the whole report. The same text goes to the file and to the console at the end.
        var aus = new StringBuilder();
        int fehler = 0;
        // Records one check: a failed check raises the error count and is marked FEHLER.
        void bericht(bool ok, string text) { if (!ok) fehler++; aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text); }
        aus.AppendLine("Dateien des Launchers und Update-Skript - Selbsttest");

        var wurzel = AppContext.BaseDirectory;
        // The required-file list is checked against the folder the program runs from.
        var fehlt = LauncherUpdater.FehlendeDateien(wurzel);
        bericht(fehlt.Count == 0, "jede Pflichtdatei liegt im Bau (" + (fehlt.Count == 0 ? "alle da" : string.Join(", ", fehlt)) + ")");
        var assets = Path.Combine(wurzel, "Assets");
        // The reverse check: every file under Assets, as a path relative to the base folder (e.g.
        // Assets\Hof\x.jpg), must be in Pflichtdateien, compared case-insensitively. A missing
        // Assets folder counts as no extra files.
        var ostheim = Directory.Exists(assets)
            ? Directory.EnumerateFiles(assets, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(wurzel, f)).Where(f => !LauncherUpdater.Pflichtdateien.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList()
            : new List<string>();
        bericht(ostheim.Count == 0, "jede Datei unter Assets steht in der Liste (" + (ostheim.Count == 0 ? "ja" : "fehlt: " + string.Join(", ", ostheim)) + ")");

        // Schreibprobe: sie muss hinter sich aufräumen, und ohne Recht auf
        // neue Ordner und Dateien zählt der Ordner als nicht beschreibbar.
        var prueforder = Path.Combine(Path.GetTempPath(), "bmp-dateien-probe-" + Guid.NewGuid().ToString("N")[..8]);
        // A fresh temporary folder with a random 8-character suffix, so parallel or earlier runs
        // do not interfere.
        Directory.CreateDirectory(prueforder);
        try
        {
            // The probe must report writable and leave no entries behind. The second check relies
            // on the folder starting empty.
            bericht(LauncherUpdater.OrdnerBeschreibbar(prueforder), "ein normaler Ordner ist beschreibbar");
            bericht(Directory.GetFileSystemEntries(prueforder).Length == 0, "die Schreibprobe raeumt hinter sich auf");
            var infoordner = new DirectoryInfo(prueforder);
            // Adds a deny rule for the current user on CreateFiles and AppendData. On a folder
            // these rights cover creating files and subfolders, so the probe must then report the
            // folder as not writable. This uses the Windows ACL API.
            var recht = infoordner.GetAccessControl();
            var verbieten = new System.Security.AccessControl.FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                System.Security.AccessControl.FileSystemRights.CreateFiles | System.Security.AccessControl.FileSystemRights.AppendData,
                System.Security.AccessControl.AccessControlType.Deny);
            recht.AddAccessRule(verbieten);
            infoordner.SetAccessControl(recht);
            try
            {
                bericht(!LauncherUpdater.OrdnerBeschreibbar(prueforder), "ohne Recht auf neue Ordner/Dateien gilt er als nicht beschreibbar");
            }
            finally
            {
                // The deny rule is removed in finally so the outer cleanup can delete the folder.
                recht.RemoveAccessRule(verbieten);
                infoordner.SetAccessControl(recht);
            }
        }
        finally { try { Directory.Delete(prueforder, true); } catch { } }

        // Sample paths with a space, parentheses and an apostrophe, to check how the generated
        // script quotes them.
        const string neu = @"C:\Temp\upd\neu", zu = @"C:\Program Files (x86)\DorviVexLauncher", mein = @"C:\Users\O'Neil\upd";
        // The same arguments are used twice, differing only in the last flag. The checks below
        // treat false as a writable target and true as one that needs the elevated kopieren.cmd.
        var ohne = LauncherUpdater.Skript(1234, neu, zu, zu + @"\DorviVexLauncher.exe", mein, false);
        var mit = LauncherUpdater.Skript(1234, neu, zu, zu + @"\DorviVexLauncher.exe", mein, true);
        bericht(!ohne.Contains("RunAs"), "beschreibbarer Ordner: keine Administratorrechte");
        bericht(mit.Contains("-Verb RunAs") && mit.Contains("kopieren.cmd"), "nicht beschreibbar: kopieren.cmd mit RunAs");
        // Inside a single-quoted PowerShell string an apostrophe is written twice; this checks the
        // path appears that way.
        bericht(mit.Contains(@"'C:\Users\O''Neil\upd\kopieren.cmd'"), "ein Apostroph im Pfad ist fuer PowerShell verdoppelt");
        // The RunAs call must appear before the start "" line, and the elevated call must not
        // appear in the listed -Wait -WindowStyle Hidden form.
        bericht(mit.IndexOf("RunAs", StringComparison.Ordinal) < mit.IndexOf(@"start """"", StringComparison.Ordinal) && !mit.Contains("-Verb RunAs -Wait -WindowStyle Hidden }} catch"), "erst kopieren, dann starten");
        // The script must contain both the goto and its label, so a refused elevation can jump on
        // to the restart.
        bericht(mit.Contains("goto starten") && mit.Contains(":starten"), "abgelehnte Rechte: das Skript kopiert ohne weiter");
        // The plain script must end by starting the launcher executable, so the restart is not run
        // with elevated rights.
        bericht(mit.TrimEnd().EndsWith("start \"\" \"" + zu + @"\DorviVexLauncher.exe""", StringComparison.Ordinal), "neu gestartet wird vom normalen Skript, nicht von dem mit Rechten");
        // Die Datei, die mit Rechten läuft, kopiert nur und hält das Ergebnis fest
        var kopiere = LauncherUpdater.KopierSkript(neu, zu, mein + @"\kopiert.txt");
        // The elevated copy script must run robocopy and write kopiert.txt, and must not start
        // anything.
        bericht(kopiere.Contains("robocopy") && kopiere.Contains("kopiert.txt") && !kopiere.Contains("start "), "kopieren.cmd kopiert nur und haelt das Ergebnis fest");

        // Ein echter Lauf am Nachbau, mit Leerzeichen und Klammern im Pfad wie unter Program Files (x86)
        var gekennung = Guid.NewGuid().ToString("N")[..6];
        // The test folder name contains a space and "(x86)", like the real install path, to
        // exercise quoting in a real cmd run.
        var prueforder2 = Path.Combine(Path.GetTempPath(), "bmp-skript-probe " + gekennung + " (x86)");
        const int gewartet = 987654;
        try
        {
            var wNeu = Path.Combine(prueforder2, "neu");
            var wZiel = Path.Combine(prueforder2, "Program Files (x86)", "Launcher");
            var wUpd = Path.Combine(prueforder2, "upd");
            Directory.CreateDirectory(Path.Combine(wNeu, "Assets", "Hintergrund"));
            Directory.CreateDirectory(wZiel);
            Directory.CreateDirectory(wUpd);
            // The new tree has a replacement DLL and a file in a nested folder that does not yet
            // exist in the target. The target holds the old DLL.
            File.WriteAllText(Path.Combine(wNeu, "FenteRel.dll"), "neu");
            File.WriteAllText(Path.Combine(wNeu, "Assets", "Hintergrund", "bild.jpg"), "bild");
            File.WriteAllText(Path.Combine(wZiel, "FenteRel.dll"), "alt");
            var angekommen = Path.Combine(wUpd, "gestartet.txt");
            var attrappe = Path.Combine(wZiel, "attrappe.cmd");
            File.WriteAllText(attrappe, "@>\"" + angekommen + "\" echo gestartet\r\n@exit\r\n");
            var skriptDatei = Path.Combine(wUpd, "update_anwenden.cmd");
            // Written with the last flag false, so this run exercises the path without elevation.
            File.WriteAllText(skriptDatei, LauncherUpdater.Skript(gewartet, wNeu, wZiel, attrappe, wUpd, false));
            // cmd /c with an extra pair of outer quotes: cmd strips the outer pair and keeps the
            // quoted path with spaces intact.
            var si = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"\"" + skriptDatei + "\"\"") { CreateNoWindow = true, UseShellExecute = false };
            // Waits up to 60 seconds for the script to finish.
            using (var prozess = System.Diagnostics.Process.Start(si)!) prozess.WaitForExit(60000);
            // Polls for the restart marker up to 40 × 250 ms, that is 10 seconds, before the
            // checks read it.
            for (int schleife = 0; schleife < 40 && !File.Exists(angekommen); schleife++) Thread.Sleep(250);
            bericht(File.ReadAllText(Path.Combine(wZiel, "FenteRel.dll")) == "neu", "Lauf: vorhandene Datei ersetzt");
            bericht(File.Exists(Path.Combine(wZiel, "Assets", "Hintergrund", "bild.jpg")), "Lauf: neuer Ordner samt Datei angelegt");
            var robocopy = File.Exists(Path.Combine(wUpd, "robocopy.txt")) ? File.ReadAllText(Path.Combine(wUpd, "robocopy.txt")).Trim() : "";
            // robocopy.txt must hold an integer exit code. robocopy codes below 8 mean success,
            // with or without files copied; an empty or missing file fails the check.
            bericht(int.TryParse(robocopy, out var rcEmpfang) && rcEmpfang < 8, "Lauf: robocopy-Ergebnis festgehalten (" + robocopy + ")");
            bericht(File.Exists(angekommen), "Lauf: danach neu gestartet");
            // Der zweite Weg: kopieren.cmd allein; die angelegte Datei wird dafür wieder entfernt
            File.Delete(Path.Combine(wZiel, "Assets", "Hintergrund", "bild.jpg"));
            var cmd2 = Path.Combine(wUpd, "kopieren.cmd");
            File.WriteAllText(cmd2, LauncherUpdater.KopierSkript(wNeu, wZiel, Path.Combine(wUpd, "kopiert.txt")));
            var si2 = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"\"" + cmd2 + "\"\"") { CreateNoWindow = true, UseShellExecute = false };
            using (var prozess = System.Diagnostics.Process.Start(si2)!) prozess.WaitForExit(60000);
            // The copy script alone must recreate the nested file and write its result file.
            bericht(File.Exists(Path.Combine(wZiel, "Assets", "Hintergrund", "bild.jpg")) && File.Exists(Path.Combine(wUpd, "kopiert.txt")), "Lauf: kopieren.cmd legt den Ordner an und schreibt kopiert.txt");
        }
        finally { try { Directory.Delete(prueforder2, true); } catch { } }

        // Final verdict line: either ALLES BESTANDEN or the number of failed checks.
        aus.AppendLine(fehler == 0 ? "ALLES BESTANDEN" : $"{fehler} FEHLER");
        File.WriteAllText(datei, aus.ToString(), new UTF8Encoding(false));
        Console.Write(aus.ToString());
        // Exit code: 1 if any check failed.
        return fehler > 0 ? 1 : 0;
    }

    /// <summary>Die Startseite mit Beispielbeiträgen in mehreren Fenstergrößen und in
    /// beiden Farbtönen, mit Event-Banner, ohne Aufmacherbild und mit dem Aufmacher allein.</summary>
    public static int StartBilder(string ordner)
    {
        // Fixed language for comparable images.
        Loc.NurJetzt("de");
        Directory.CreateDirectory(ordner);
        // The lead post's image and one other post's image are taken from the build's Assets
        // folder.
        var pfadEinstigenAnpassbar = Path.Combine(AppContext.BaseDirectory, "Assets", "Hintergrund", "bremen-nacht-scharf.jpg");
        var pfadMittigenanpassbar = Path.Combine(AppContext.BaseDirectory, "Assets", "Hof", "hof_s3.jpg");

        // The lead post, marked as new and with a link. Its image is removed and restored further
        // down.
        var aufmacher = Beispielbeitrag("Bremen-Nord 2027 | Neue Fotos", 20,
            "Ihr habt lange gewartet - es ist Zeit für neuen Content! Hier entsteht die Bebauung rund um " +
            "den Friedhof im Bereich Margarethenallee, Wätjens Park, Blickrichtung Vegesack, und am Bf " +
            "Blumenthal geht es weiter.",
            pfadEinstigenAnpassbar, neu: true,
            link: "https://www.patreon.com/");
        // Four further posts: one with a URL in its teaser, one with an empty teaser, and one with
        // an image.
        var andere = new[]
        {
            Beispielbeitrag("BIG IBIS Plus Update", 18,
                "Jetzt erhältlich für alle Lv 1 Supporter, umfangreich überarbeitetes IBIS-Plus " +
                "https://www.patreon.com/Musterstudio/posts/downloads-lv1-162827494"),
            Beispielbeitrag("JalbeRo | OMSI 2 / neoOMSI / openOMSI", 16,
                "JalbeRo startet jetzt direkt in OMSI 2, neoOMSI und openOMSI - mit Fahrplan, Umlauf " +
                "und Bus aus dem Launcher, mit Funk, Leitstelle und Live-Karte im Mehrspieler und " +
                "eigenem Verkehrsbetrieb in Company."),
            Beispielbeitrag("JalbeRo: Company", 15, ""),
            Beispielbeitrag("MX-Citaro | Außenschwenktüren verfügbar", 14,
                "Der MX-Citaro bekommt Außenschwenktüren - für alle Lv 2 Supporter ab heute im " +
                "Download-Bereich, mit neuen Türgeräuschen und überarbeiteter Haltestellenbremse.",
                pfadMittigenanpassbar)
        };

        // The shared post list is copied first and put back in the finally block, since the runs
        // below replace its contents.
        var zustand = Zustand.Aktuell;
        var ichSassDa = zustand.Alle.ToList();
        int ok = 0, fehler = 0;
        var altHell = Farben.Hell;
        // Eine feste Zeit für alle Bilder
        var jetzt = DateTimeOffset.UtcNow;
        // One sample event running from an hour before to three hours after the shared time, as
        // ISO 8601 round-trip strings. Every banner image thus sees it as active.
        var probeEvents = new List<Event>
        {
            new("xp", "XP-Nacht", 10, 0, 0, jetzt.AddHours(-1).ToString("o"), jetzt.AddHours(3).ToString("o"), Array.Empty<string>()),
        };

        // Renders the real start page in an off-screen window of the given size and palette, and
        // saves it as name.png. A failure only counts an error and prints it.
        void Bild(string name, int breite, int hoehe, bool hell)
        {
            try
            {
                Farben.Setzen(hell);
                // Ein eigenes Fenster mit der echten Startseite, nie gezeigt
                var fenster = new MainWindow { Width = breite, Height = hoehe, WindowStartupLocation = WindowStartupLocation.Manual, Left = -10000, Top = -10000 };
                fenster.ProbeLeiste(false, false);
                var seite = new StartSeite();
                fenster.ProbeInhalt(seite);
                var bild = (FrameworkElement)fenster.Content!;
                // Dreimal messen und anordnen; die Event-Bilder bekommen dabei die Probe-Events
                for (int durchlauf = 0; durchlauf < 3; durchlauf++)
                {
                    bild.Measure(new Size(breite, hoehe));
                    bild.Arrange(new Rect(0, 0, breite, hoehe));
                    bild.UpdateLayout();
                    if (name.Contains("event")) fenster.ProbeEvents(probeEvents);
                }
                // For banner images, prints the banner text, its visibility and the header widths
                // to the console.
                if (name.Contains("event"))
                    Console.WriteLine($"   {name}: Banner '{fenster.TxtEventBanner.Text}' {fenster.EventBannerRahmen.Visibility}, "
                        + $"Kopf {fenster.Kopf.ActualWidth:0}, links {fenster.KopfLinks.DesiredSize.Width:0}, rechts {fenster.KopfRechts.DesiredSize.Width:0}");
                var rtb = new RenderTargetBitmap(breite, hoehe, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(bild);
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rtb));
                using var fs = File.Create(Path.Combine(ordner, name + ".png"));
                enc.Save(fs);
                fenster.Close();
                ok++;
            }
            catch (Exception ex) { fehler++; Console.WriteLine($"   {name} FEHLER: {ex.GetType().Name} {ex.Message}"); }
        }

        try
        {
            // Aufmacher und weitere Beiträge
            zustand.Alle.Clear();
            // The list becomes the lead post followed by the four others. Together with the steps
            // below this makes 12 images: 6 for three sizes × two palettes, 3 with the banner, 2
            // without the lead image and 1 with the lead alone.
            zustand.Alle.Add(aufmacher);
            foreach (var a in andere) zustand.Alle.Add(a);
            // Vollbild und gestaucht, je in beiden Farbtönen
            foreach (var (breite, hoehe) in new[] { (Breite, Hoehe), (1180, 720), (1120, 680) })
            foreach (var hell in new[] { false, true })
                Bild($"start-{breite}x{hoehe}-{(hell ? "hell" : "dunkel")}", breite, hoehe, hell);
            // Mit Event-Banner
            Bild("start-event-1440x860-dunkel", Breite, Hoehe, false);
            // The banner at the smallest size, dark palette only.
            Bild("start-event-1120x680-dunkel", 1120, 680, false);
            Bild("start-event-1440x860-hell", Breite, Hoehe, true);
            // Ohne Aufmacherbild
            aufmacher.BildUrl = "";
            // Same full size, with the lead image cleared, in both palettes.
            foreach (var hell in new[] { false, true })
                Bild("start-ohne-bild-" + (hell ? "hell" : "dunkel"), Breite, Hoehe, hell);
            // The image path is set back before the last image.
            aufmacher.BildUrl = pfadEinstigenAnpassbar;
            // Nur der Aufmacher
            zustand.Alle.Clear();
            // Only the lead post remains in the list.
            zustand.Alle.Add(aufmacher);
            Bild("start-nur-aufmacher-dunkel", Breite, Hoehe, false);
        }
        finally
        {
            // Palette and post list are restored even if something throws. The list gets back the
            // copy taken before the runs.
            Farben.Setzen(altHell);
            zustand.Alle.Clear();
            foreach (var x in ichSassDa) zustand.Alle.Add(x);
        }
        // One summary line. Each failed image was already printed by Bild.
        Console.WriteLine($"Startseite: {ok} Bilder, {fehler} Fehler -> {ordner}");
        return fehler > 0 ? 1 : 0;
    }

    /// <summary>Beispielbeitrag für die Startseite, datiert auf den gegebenen Oktobertag 2026.</summary>
    internal static Post Beispielbeitrag(string titel, int tag, string teaser, string bild = "",
        bool neu = false, string link = "") => new()
    {
        Kanal = "patreon", Titel = titel, Datum = new(2026, 10, tag), Teaser = teaser,
        Text = teaser, BildUrl = bild, Neu = neu, LinkUrl = link,
        LinkText = link.Length > 0 ? "Zum Beitrag" : "", Oeffentlich = true,
    };
}
