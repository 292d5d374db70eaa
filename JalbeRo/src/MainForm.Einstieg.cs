/*
 * Entry point of the WinForms client, plus several handlers of the main form. `Main` compares the
 * first argument against a long chain of diagnostic switches; the first match runs its check
 * routine, often copies the result into the exit code, and returns. Only when no switch matches
 * does it apply the standalone-start rule and open the main form. The periodic display tick
 * refreshes the status and reports the hotkey state once per engine run. The nested hotkey window
 * registers F6 and F7 globally and, if either is taken, polls the keyboard instead, passing
 * presses on only while the simulator window is in front.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using OmsiHook;

namespace JalbeRo;

public partial class MainForm : Form
{
     public static readonly Size EntwurfsGroesse = new(1100, 976);

    /// <summary>
    /// WinForms needs a single-threaded apartment on the UI thread for COM-based features such as
    /// the clipboard and common dialogs.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // This runs before any switch is checked, because some probes create and render forms
        // themselves.
        ApplicationConfiguration.Initialize();
        // Only `args[0]` is compared, with an exact case-sensitive match. A switch given with too
        // few arguments, such as "--overlay-probe" with no path, matches nothing and falls through
        // to the normal start at the end.
        if (args.Length >= 2 && args[0] == "--overlay-probe") { OverlayForm.Probe(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--interp-probe") { InterpProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--dienst-probe") { DienstProbe.Laufen(args[1]); return; }
        // Probes that return an int set the process exit code; probes called as plain statements
        // leave it at 0.
        if (args.Length >= 2 && args[0] == "--paket-probe") { Environment.ExitCode = PaketProbe.Laufen(args[1]); return; }
        // The `Loc` call with "de" is made only here and for the traffic probe, and always before
        // the probe itself runs.
        if (args.Length >= 2 && args[0] == "--freunde-probe") { Loc.NurJetzt("de"); Environment.ExitCode = FreundeProbe.Laufen(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--ende-probe") { Environment.ExitCode = EndeProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--eintrag-probe") { Environment.ExitCode = EintragProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--tempo-probe") { Environment.ExitCode = TempoProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--ticketpack-probe") { Environment.ExitCode = TicketpackProbe.Laufen(); return; }
        // Everything after the switch is passed on; with the switch alone this is an empty array,
        // not null.
        if (args.Length >= 1 && args[0] == "--roadmap-bauen") { Environment.ExitCode = RoadmapBauen.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--roadmap-probe") { Environment.ExitCode = RoadmapProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--halte-probe") { Environment.ExitCode = HalteProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--openomsi-probe") { Environment.ExitCode = OpenOmsiProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--openomsi-mithoeren") { Environment.ExitCode = OpenOmsiProbe.Mithoeren(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--matrix-bild") { Environment.ExitCode = OpenOmsiProbe.MatrixBild(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--openomsi-neustart-probe") { Environment.ExitCode = OpenOmsiProbe.NeustartProbe(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--relais-geist") { Environment.ExitCode = OpenOmsiProbe.RelaisGeist(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--neoomsi-probe") { Environment.ExitCode = NeoOmsiProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--openomsi-lan-probe") { Environment.ExitCode = OpenOmsiProbe.LanProbe(args.Skip(1).ToArray()); return; }
        // Renders the ticket form to a PNG without showing it. `args[1]` is the output file and
        // `args[2]` the label, defaulting to "Tageskarte". `args[3]` is a long that falls back to
        // 890 when missing or unparsable, and a fifth argument "dunkel" selects the dark palette.
        // For example, "--verkauf-bild a.png" gives "Tageskarte" with 890.
        if (args.Length >= 2 && args[0] == "--verkauf-bild")
        {
            using var f = new FahrscheinForm();
            // The palette is set before `Setze`, so the content is placed into the already chosen
            // colours.
            if (args.Length >= 5 && args[4] == "dunkel") f.Palette(true);
            f.Setze(args.Length >= 3 ? args[2] : "Tageskarte",
                args.Length >= 4 && long.TryParse(args[3], out long w) ? w : 890);
            // This forces the handle and child controls to be created, so `DrawToBitmap` can paint
            // a form that was never shown.
            f.CreateControl();
            using var bmp = new Bitmap(f.Width, f.Height);
            // The bitmap covers the whole form, borders included. Both the bitmap and the form are
            // disposed when the block returns.
            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine($"Bild geschrieben: {args[1]} ({f.Width}x{f.Height})");
            return;
        }
        if (args.Length >= 1 && args[0] == "--riegel-probe") { Environment.ExitCode = RiegelProbe.Laufen(); return; }
        if (args.Length >= 2 && args[0] == "--funkton-probe") { Environment.ExitCode = FunktonProbe.Laufen(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--funk-hoerprobe") { Environment.ExitCode = Funkhoerprobe.Laufen(args); return; }
        if (args.Length >= 2 && args[0] == "--verkehr-probe") { Loc.NurJetzt("de"); Environment.ExitCode = VerkehrProbe.Laufen(args[1]); return; }
        // This waits synchronously for the async probe; `GetResult` rethrows the first exception
        // directly rather than wrapped in an `AggregateException`.
        if (args.Length >= 2 && args[0] == "--verkehr-omsi-probe") { VerkehrOmsiProbe.Laufen(args[1]).GetAwaiter().GetResult(); return; }
        if (args.Length >= 3 && args[0] == "--repaint-probe")
        {
            RepaintProbe.Laufen(args[1], args[2]);
            return;
        }
        if (args.Length >= 2 && args[0] == "--suche-probe") { SucheProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--hof-probe") { Hofdatei.Probe(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--kachel-probe") { Environment.ExitCode = KachelMass.Probe(args.Length >= 2 ? args[1] : null); return; }
        if (args.Length >= 3 && args[0] == "--ibis-probe") { IbisForm.Probe(args[1], args[2]); return; }
        if (args.Length >= 1 && args[0] == "--ibis-fenster-probe") { Environment.ExitCode = IbisFensterProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--funkschalter-probe") { Environment.ExitCode = OverlayForm.SchalterProbe(); return; }
        if (args.Length >= 1 && args[0] == "--sitzung-probe") { Environment.ExitCode = SitzungProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--terminus-probe") { Environment.ExitCode = Terminuswache.Probe(); return; }
        if (args.Length >= 1 && args[0] == "--zieleinfahrt-probe") { Environment.ExitCode = Zieleinfahrt.Probe(); return; }
        if (args.Length >= 1 && args[0] == "--tasten-probe") { Environment.ExitCode = TastenProbe(); return; }
        if (args.Length >= 1 && args[0] == "--kurs-probe") { Environment.ExitCode = KursProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--vorfall-text-probe") { Environment.ExitCode = VorfallTextProbe.Laufen(); return; }
        if (args.Length >= 2 && args[0] == "--hupe-probe") { HupeProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--zwilling-probe") { Environment.ExitCode = ZwillingProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--spawntor-probe") { SpawnTorProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--buspfad-probe") { BuspfadProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--spawnhalt-probe") { SpawnHaltProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--fahrten-probe") { FahrtenProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--overlay-regel-probe") { OverlayRegelProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--kopf-bildschirm")
        {
            // The factor is parsed with the invariant culture, so "2.5" works on any locale. A
            // missing or unparsable value, including "2,5", gives 3.
            Environment.ExitCode = KopfProbe.Bildschirm(args[1],
                args.Length >= 3 && double.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double k) ? k : 3);
            return;
        }
        if (args.Length >= 2 && args[0] == "--kopf-probe") { KopfProbe.Laufen(args[1], args.Length >= 3 ? args[2] : null); return; }
        if (args.Length >= 2 && args[0] == "--bonus-probe") { Environment.ExitCode = BonusProbe.Laufen(args[1], args.Length >= 3 ? args[2] : null); return; }
        // The four-argument form must be tested before the three-argument one. Otherwise a call
        // with three paths would also satisfy the next check and go to `Laufen`.
        if (args.Length >= 4 && args[0] == "--fahrweg-probe") { FahrwegProbe.EineFahrt(args[1], args[2], args[3]); return; }
        if (args.Length >= 3 && args[0] == "--fahrweg-probe") { FahrwegProbe.Laufen(args[1], args[2]); return; }
        if (args.Length >= 3 && args[0] == "--nachsuche-probe") { FahrwegProbe.Nachsuche(args[1], args[2]); return; }
        if (args.Length >= 3 && args[0] == "--fahrtroute-probe") { FahrwegProbe.Fahrtroute(args[1], args[2]); return; }
        if (args.Length >= 2 && args[0] == "--fahrersicht-probe") { FahrersichtProbe.Laufen(args[1]); return; }
        if (args.Length >= 4 && args[0] == "--taste-probe") { FahrersichtProbe.Taste(args[1], args[2], args[3]); return; }
        if (args.Length >= 2 && args[0] == "--karten-runde") { FahrwegProbe.KartenRunde(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--chrono-fahrten") { FahrwegProbe.ChronoFahrten(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--karte-probe") { KarteProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--settings-probe") { SettingsProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--besten-probe") { Environment.ExitCode = BestenProbe.Laufen(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--uhr-probe") { Environment.ExitCode = AtomuhrProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--kartenkern-probe") { Environment.ExitCode = KartenkernProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--wetter-probe") { Environment.ExitCode = WetterProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--kamera-probe") { Environment.ExitCode = KameraProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--lenkkamera-probe") { Environment.ExitCode = LenkKameraProbe.Laufen(); return; }
        if (args.Length >= 1 && args[0] == "--bild-probe") { Environment.ExitCode = BildProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--leistung-probe") { Environment.ExitCode = Leistungsmessung.Probe(); return; }
        if (args.Length >= 1 && args[0] == "--pluginlog-probe") { Environment.ExitCode = Diagnostics.PluginProtokollProbe(); return; }
        if (args.Length >= 1 && args[0] == "--spieltext-probe") { Environment.ExitCode = SpieltextProbe.Laufen(args.Skip(1).ToArray()); return; }
        if (args.Length >= 1 && args[0] == "--schild-probe") { Environment.ExitCode = Schild.Probe(); return; }
        if (args.Length >= 1 && args[0] == "--wetter-abstand-probe") { Environment.ExitCode = WetterZahl.Abstaende(); return; }
        // Without a second argument the probe gets an empty string, not null.
        if (args.Length >= 1 && args[0] == "--englisch-probe") { Environment.ExitCode = EnglischProbe.Laufen(args.Length >= 2 ? args[1] : "", "en"); return; }
        if (args.Length >= 1 && args[0] == "--sprachen-probe") { Environment.ExitCode = EnglischProbe.Alle(args.Length >= 2 ? args[1] : ""); return; }
        if (args.Length >= 2 && args[0] == "--mp-bild-probe") { Environment.ExitCode = MpBildProbe.Laufen(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--raum-probe") { Environment.ExitCode = AdressraumProbe.Laufen(); return; }
        if (args.Length >= 2 && args[0] == "--nachlaeufer-probe") { NachlaeuferProbe.Laufen(args[1]); return; }
        if (args.Length >= 2 && args[0] == "--haken-probe") { Environment.ExitCode = Haken.Probe(args[1]); return; }
        if (args.Length >= 1 && args[0] == "--meldung-probe") { Environment.ExitCode = MeldungForm.Probe(); return; }
        if (args.Length >= 1 && args[0] == "--eigenstart-probe") { Environment.ExitCode = Eigenstart.Probe(); return; }
        // Only the normal start reaches this rule; every probe above has already returned. A false
        // result ends `Main` without opening any window.
        if (!EigenstartErlaubt(args)) return;
        Application.Run(new MainForm());
    }
    private static DateTime _omsiVornZuletzt = DateTime.MinValue;
    private static readonly TimeSpan BestenAlle = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Einzeln gestartet? Im Launcher läuft der Client; sonst wird der Launcher
    /// nach vorn geholt oder gestartet.
    /// Nur für den richtigen Start. Prüfläufe und einzelne Programmteile dürfen
    /// weiterhin ohne Launcher arbeiten.
    /// </summary>
    private static bool EigenstartErlaubt(string[] args)
    {
        // Inside the launcher nothing is looked up or logged.
        if (Hosting.ImLauncher) return true;
        bool laeuft = Eigenstart.LauncherLaeuft();
        // The search gets the program folder, the remembered value and `File.Exists` as its
        // existence test. An empty result means nothing was found, as the log line below treats
        // it.
        string pfad = Eigenstart.LauncherSuchen(AppContext.BaseDirectory, Eigenstart.Gemerkt(), File.Exists);
        try
        {
            // Every standalone start appends one line under the roaming application data folder.
            // `CreateDirectory` does nothing if the folder already exists.
            string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");
            Directory.CreateDirectory(ordner);
            string datei = Path.Combine(ordner, "eigenstart.txt");
            // Any failure while writing the log is swallowed, so logging can never stop the
            // decision below.
            File.AppendAllText(datei, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  JalbeRo.exe einzeln gestartet" +
                $" - Launcher laeuft: {(laeuft ? "ja" : "nein")}; Launcher gefunden: {(pfad.Length > 0 ? pfad : "nein")}; Pfad: {Environment.ProcessPath}; Befehlszeile: {Environment.CommandLine}" + Environment.NewLine);
        }
        catch { }
        // Every branch returns false, so a standalone start never opens the main form itself.
        switch (Eigenstart.Entscheiden(false, laeuft, pfad))
        {
            // The wanted page and a UTC round-trip timestamp are saved before the launcher is
            // brought forward, so the wish is already stored when it gets focus.
            case Eigenstart.Was.NachVorn:
                // Ziel merken, dann den laufenden Launcher nach vorn holen.
                Settings.Save(new Dictionary<string, string>{
                    ["launcher_seite_wunsch"] = "mp",
                    ["launcher_seite_zeit"] = DateTime.UtcNow.ToString("O"),
                });
                Eigenstart.NachVornHolen();
                return false;
            case Eigenstart.Was.Starten:
                // Launcher starten und die Seite auf den Client legen.
                try
                {
                    // The shell starts the launcher with its own folder as working directory.
                    // `GetDirectoryName` returns null for a root path, and the empty string then
                    // stands in.
                    var si = new System.Diagnostics.ProcessStartInfo(pfad) { Arguments = "--seite mp",
                        UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(pfad) ?? "" };
                    System.Diagnostics.Process.Start(si);
                }
                catch (Exception e) { MessageBox.Show(
                    "Der DorviVex-Launcher liess sich nicht starten.\n\n" + pfad + "\n\n" + e.Message,
                    "JalbeRo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                // The client ends even after a successful start; only a failed start shows the
                // warning first.
                return false;
            // Any other decision, including the case where no launcher was found, ends with this
            // notice.
            default:
                MessageBox.Show(
                    "JalbeRo läuft im DorviVex-Launcher, nicht als eigenes Programm.\n\nDer Launcher zeigt den Client in seinem Fenster und hält ihn aktuell. Er liess sich auf diesem Rechner aber nicht finden - bitte starte ihn selbst oder lade ihn von launcher-download.example neu.",
                    "JalbeRo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
        }
    }
    private void ThemaAnwenden()
    {
        // If the form is already disposed the call does nothing. From another thread the call is
        // queued with `BeginInvoke` and returns without waiting. Exceptions, for example from
        // `BeginInvoke` when no handle exists yet, are swallowed.
        try
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(() => Th.Anwenden(this))); return; }
            Th.Anwenden(this);
        }
        catch { }
    }

    /// <summary>
    /// Runs on every display tick: first the status and visibility updates, then the one-time
    /// hotkey report, then the three periodic tasks.
    /// </summary>
    private void AnzeigeTakt(object? a, EventArgs b)
    {
        try
        {
            RefreshStatus();
            UpdateOverlayVisibility();
            UpdateFunkStatic();
            // Solange der Motor steht, wird die Tastenauskunft beim nächsten Lauf neu gemeldet.
            if (!_engine.Running) _tastenGemeldet = false;
            else if (!_tastenGemeldet && _tasten is not null)
            {
                // Einmal melden, sobald der Motor läuft
                _tastenGemeldet = true;
                FunkNotiz(_tasten.Auskunft);
            }
            // These three run on every tick, whatever the engine state. An exception in any step
            // skips the rest of that tick only.
            BestenlisteAuffrischen();
            FahrgeldMelden();
            BonusNachfuehren();
        }
        catch (Exception ex) { TaktFehler(ex); } // der Takt der Anzeige bleibt am Leben
    }

    private void TitelleisteSetzen(object? a, EventArgs b) => Th.DarkTitleBar(this);
    private void BeimSchliessen(object? a, FormClosingEventArgs b)
    {
        // The hotkeys are released first, and the field is cleared so a later tick cannot use the
        // disposed window. Settings are then saved before the engine is disposed.
        _tasten?.Dispose();
        _tasten = null;
        StoreSettings();
        _engine.Dispose();
    }

    private void SpracheAbmelden(object? a, FormClosingEventArgs b)
    {
        Loc.Changed -= SpracheUebernehmen; // darf nicht in ein totes Fenster zeigen
    }

    /// <summary>
    /// Kennung einer Fahrt: Datum, Linie, Ziel, Punkte und Dauer.
    /// </summary>
    internal static string FahrtKennung(Backend.FahrtStand f) => f.Datum + "|" + f.Linie + "|" + f.Ziel + "|" + f.Xp + "|" + f.Sekunden;
    /// <summary>
    /// Invisible native window that owns the global F6 and F7 registrations and receives their
    /// messages. When a key is taken by another program, it polls that key instead.
    /// </summary>
    private sealed class TastenFenster : NativeWindow, IDisposable
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The owner assigns these callbacks after construction; while one is null, presses of that
        /// key are dropped.
        /// </summary>
        public Action? F6;
        public Action? F7;
        /// <summary>
        /// True when registration returned false or threw. Such a key is then only handled by
        /// polling.
        /// </summary>
        public bool F6Belegt { get; }
        public bool F7Belegt { get; }

        /// <summary>
        /// Was gilt: welche Tasten angemeldet sind und welche ein anderes Programm belegt.
        /// </summary>
        public string Auskunft =>
            !F6Belegt && !F7Belegt
                ? "Tasten: F6 und F7 angemeldet."
                : "Tasten: " + string.Join(" und ", new[] { F6Belegt ? "F6" : "", F7Belegt ? "F7" : "" }.Where(t => t.Length > 0))
                  + " von einem anderen Programm belegt - JalbeRo fragt sie selbst ab, solange OMSI vorn ist.";

        /// <summary>
        /// With `abfragen` false, taken keys are only reported and never polled.
        /// </summary>
        public TastenFenster(bool abfragen = true)
        {
            // A handle must exist before the hotkeys are registered, since they are bound to it.
            CreateHandle(new CreateParams { Caption = "" });
            // F6/F7 ohne Zusatztaste.
            try { F6Belegt = !RegisterHotKey(Handle, OverlayHotkeyId, 0, VkF6); }
            catch { F6Belegt = true; }
            try { F7Belegt = !RegisterHotKey(Handle, NahfunkHotkeyId, 0, VkF7); }
            catch { F7Belegt = true; }
            // The note is written only when at least one key could not be registered.
            if (F6Belegt || F7Belegt) Hosting.Notiz(Auskunft);
            if (abfragen && (F6Belegt || F7Belegt))
            {
                // Belegte Tasten selbst abfragen, alle 40 ms.
                _abfrage = new System.Windows.Forms.Timer { Interval = 40 };
                _abfrage.Tick += (a, b) => Abfragen();
                _abfrage.Start();
            }
        }

        /// <summary>
        /// F6/F7 nur weitergeben, während OMSI vorn ist.
        /// </summary>
        private void Abfragen()
        {
            bool omsi = MainForm.OmsiVorn();
            // The key test runs before the foreground check, so the edge state is updated even
            // while the simulator is not in front.
            if ((F6Belegt && Gedrueckt(VkF6, ref _f6Unten)) && omsi) F6?.Invoke();
            if ((F7Belegt && Gedrueckt(VkF7, ref _f7Unten)) && omsi) F7?.Invoke();
        }
        private static bool Gedrueckt(uint vk, ref bool unten)
        {
            // The high bit of the returned value is set while the key is held down at the moment
            // of the call.
            bool jetzt = (GetAsyncKeyState((int)vk) & 0x8000) != 0;
            // Only a transition from up to down counts. For example, polls reading down, down, up,
            // down give true, false, false, true.
            bool neu = jetzt && !unten;
            unten = jetzt;
            // der Druck geht auch dann als verbraucht gemeldet, wenn OMSI gerade
            // nicht vorn ist - sonst löste der erste Griff nach dem Umschalten aus
            return neu;
        }
        private readonly System.Windows.Forms.Timer? _abfrage;
        private bool _f6Unten, _f7Unten;

        protected override void WndProc(ref Message m)
        {
            // For WM_HOTKEY, `wParam` carries the id given at registration. Ids other than the two
            // known ones are ignored, and the message always goes on to the base handler.
            if (m.Msg == WmHotkey)
            {
                int id = m.WParam.ToInt32();
                if (id == OverlayHotkeyId) F6?.Invoke();
                else if (id == NahfunkHotkeyId) F7?.Invoke();
            }
            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // Each step has its own try, so a failure in one does not skip the others. The timer
            // is disposed first, so no poll runs against a destroyed handle.
            try { _abfrage?.Dispose(); } catch { }
            // Freigeben, damit die Tasten wieder frei sind
            try { UnregisterHotKey(Handle, OverlayHotkeyId); } catch { }
            try { UnregisterHotKey(Handle, NahfunkHotkeyId); } catch { }
            try { DestroyHandle(); } catch { }
        }

        /// <summary>
        /// Einen Tastendruck auf diesem Fenster zustellen - wie ihn Windows sendet.
        /// </summary>
        internal void ProbeTaste(int id)
        {
            // Builds the same WM_HOTKEY message with the id in `wParam` and passes it straight to
            // `WndProc`, so the normal dispatch runs without Windows sending anything.
            var m = Message.Create(Handle, WmHotkey, (nint)id, nint.Zero);
            WndProc(ref m);
        }
    }
    /// <summary>
    /// A readonly record struct, so two values with the same three flags and text compare equal.
    /// </summary>
    internal readonly record struct BestenBlatt(bool Knoepfe, bool Zurueck, bool Vor, string Text);
}
