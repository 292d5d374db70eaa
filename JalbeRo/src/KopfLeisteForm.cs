/*
 * Draws a borderless, topmost, non-activating bar across the full width of the primary screen,
 * placed a saved distance below the top edge. The bar shows driver, schedule, a line badge with
 * destination and the next stop on the left, and STOP, clock, delay, temperatures, passengers, a
 * gear button and a brand mark on the right. Setze stores the display values, starts or stops the
 * blink timer and triggers a repaint. OnPaint lays out the right-hand fields first, so the
 * left-hand fields get the width that remains. AnDenRand keeps the bar and the separate gear
 * window (ZahnradForm) in front, repairs the gear window and repositions the bar. The gear opens
 * an options panel, and through it an IbisForm panel, both placed flush with the gear button.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Kopfleiste ueber OMSI: randlos, topmost und ohne Aktivierung am Bildschirmrand.
/// Links Fahrer, Umlauf, Linie mit Ziel und naechste Haltestelle, rechts STOP, Uhr,
/// Verspaetung, Temperaturen, Fahrgaeste, das Zahnrad und die Marke.
/// </summary>
public sealed class KopfLeisteForm : Form
{
    // ------------------------------------------------------------ Masse
    private const int Hoehe = 66;
    /// <summary>
    /// S scales design values drawn for a 56-pixel bar up to the real 66-pixel height, so S is
    /// about 1.1786.
    /// </summary>
    private const float S = Hoehe / 56f;
    /// <summary>
    /// M rounds a design value times S, for example M(2)=2, M(3)=4, M(11)=13, M(12)=14 and
    /// M(24)=28.
    /// </summary>
    private static int M(int entwurf) => (int)Math.Round(entwurf * S);
    private static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013");
    private static readonly Color Gruen = ColorTranslator.FromHtml("#1f8a4c");
    private static readonly Color Kalt = ColorTranslator.FromHtml("#5aa9f0");
    private static readonly Color Warm = ColorTranslator.FromHtml("#ff6a52");
    private static readonly Color Voll = ColorTranslator.FromHtml("#ff6a52");
    private static readonly Color Fast = ColorTranslator.FromHtml("#f0a53a");

    /// <summary>
    /// Screen rectangle that the bar covers while it is visible, and Rectangle.Empty while it is
    /// hidden. It is static so other code can read it without a reference to the form, and it is
    /// refreshed on visibility changes, in AnDenRand and in VersatzSetzen.
    /// </summary>
    public static Rectangle Flaeche { get; private set; } = Rectangle.Empty;

    // --- Palette ---
    private Color _grund, _tinte, _blass, _akzent700, _barOben, _barMitte, _barUnten, _sheen, _regel, _labelF, _dist;
    /// <summary>
    /// Remembers the active variant, so AnDenRand rebuilds the palette only when the setting
    /// changes.
    /// </summary>
    private bool _dunkel;

    // --- Schriften ---
    private readonly Font _fahrerF, _wert, _label, _schild, _vspF, _marke, _zeitF, _distF, _prozentF, _stopF;

    /// <summary>
    /// Toggles _phase every 450 ms, so one full blink cycle takes 900 ms; it runs only while Blinkt
    /// is true (see Setze).
    /// </summary>
    private readonly System.Windows.Forms.Timer _blinken;
    private bool _phase;
    /// <summary>
    /// Opacity in percent, always kept within 20..100.
    /// </summary>
    private int _deckung;
    /// <summary>
    /// Static hook that receives the opacity fraction when the options panel changes it, so other
    /// windows can follow; null means nobody is listening.
    /// </summary>
    internal static Action<double>? DeckungFuerAlle;

    // --- Anzeige ---
    private string _uhrzeit = "";
    private string _tempInnen = ""; private string _tempAussen = "";
    private string _karte = "";
    /// <summary>
    /// Read once when the form is created; any stored value other than "host" becomes "eigen".
    /// </summary>
    private string _uhrQuelle = Settings.Get("uhrquelle", "eigen") == "host" ? "host" : "eigen";
    /// <summary>
    /// Host time-zone offset in minutes; int.MinValue means none has arrived, and UhrAnzeige then
    /// falls back to the game time.
    /// </summary>
    private int _hostTzMin = int.MinValue;
    private int _vspSek = int.MinValue;                    // bus_delay in Sekunden; int.MinValue = nicht gemeldet
    /// <summary>
    /// -1 means not reported; the passenger field appears only with _paxNun &gt;= 0 and _paxMax
    /// &gt; 0.
    /// </summary>
    private int _paxNun = -1, _paxMax = -1;
    /// <summary>
    /// The progress line needs _haltIndex &gt;= 0 and _halteGesamt &gt;= 2.
    /// </summary>
    private int _haltIndex = -1, _halteGesamt = -1;

    /// <summary>
    /// Raised with the seat height in metres from the options panel; the form itself keeps it in
    /// centimetres.
    /// </summary>
    public event Action<float>? OnSitzhoehe;
    /// <summary>
    /// Receives the repair messages from ZahnradPruefen; exceptions thrown by a handler are
    /// swallowed.
    /// </summary>
    public event Action<string>? Meldung;
    /// <summary>
    /// Separate window laid over the _knopf rectangle; ZahnradPruefen replaces it with a new
    /// instance if it has been disposed.
    /// </summary>
    private ZahnradForm _zahnrad = new();
    /// <summary>
    /// Last repaint done by ZahnradPruefen, which repaints at least every two seconds.
    /// </summary>
    private DateTime _zahnradGemalt = DateTime.MinValue;
    /// <summary>
    /// Last report time per message text, used to limit each distinct text to one report per
    /// minute.
    /// </summary>
    private readonly Dictionary<string, DateTime> _zahnradGemeldet = new();
    /// <summary>
    /// Until this UTC time, ZahnradNachfassen repaints the gear on every AnDenRand call; it is set
    /// 15 s ahead on show and extended 3 s after a foreground change.
    /// </summary>
    private DateTime _zahnradBis = DateTime.MinValue;
    private IntPtr _vornZuletzt = IntPtr.Zero;
    /// <summary>
    /// Last line written by Tagebuch, so only changes reach the log.
    /// </summary>
    private string _tagebuchStand = "";

    /// <summary>
    /// A click toggles the options panel. Starting a drag remembers the offset and closes both
    /// panels. Each drag step moves the bar to start plus distance without saving, and the end of
    /// the drag saves the current offset. Every new ZahnradForm needs this wiring again, which is
    /// why ZahnradPruefen calls it after re-creating the window.
    /// </summary>
    private void ZahnradVerdrahten()
    {
        _zahnrad.OnDruck += Umschalten;
        _zahnrad.OnZugBeginn += () => { _versatzStart = _versatz; if (_offen) Schliessen(); IbisZu(); };
        _zahnrad.OnZug += weg => VersatzSetzen(_versatzStart + weg, false);
        _zahnrad.OnZugEnde += () => VersatzSetzen(_versatz, true);
    }

    private void ZahnradPruefen()
    {
        // Returns while the bar is hidden, or before the first paint has measured _knopf (its
        // width is still 0).
        if (!Visible || _knopf.Width <= 0) return;
        var stoerung = new List<string>();
        try
        {
            // Re-creating the window comes first, because the steps below would otherwise touch a
            // disposed window.
            if (_zahnrad.IsDisposed) { _zahnrad = new ZahnradForm(); ZahnradVerdrahten(); stoerung.Add("Fenster war entsorgt - neu angelegt"); }
            if (_zahnrad.Owner != this) { _zahnrad.Owner = this; stoerung.Add("hing nicht mehr an der Leiste"); }
            // Both the WinForms Visible flag and the real Win32 visibility are checked, since the
            // two can disagree.
            if (!_zahnrad.Visible) { _zahnrad.Show(); stoerung.Add("war versteckt"); }
            else if (!IsWindowVisible(_zahnrad.Handle)) { _zahnrad.Show(); stoerung.Add("Fenster unsichtbar, obwohl Visible"); }
            // Target screen rectangle is the bar position plus the button offset; for example, a
            // bar at (0,40) and a button at (1760,18,28,28) give (1760,58,28,28).
            var soll = new Rectangle(Left + _knopf.X, Top + _knopf.Y, _knopf.Width, _knopf.Height);
            if (_zahnrad.Bounds != soll) { stoerung.Add($"stand bei {_zahnrad.Bounds}, gehoert nach {soll}"); _zahnrad.Stellen(soll, _tinte, _grund, Deckungswert(_deckung), _offen); }
            // Opacity below 0.15 counts as lost and is restored from _deckung.
            if (_zahnrad.Opacity < 0.15) { stoerung.Add($"Deckkraft {_zahnrad.Opacity:0.00}"); _zahnrad.Opacity = Deckungswert(_deckung); }
            // Repair has two stages: first the gear is raised to topmost, and if it is still below
            // the bar, the bar is moved directly beneath it.
            if (!UeberDerLeiste())
            {
                // Owner and topmost flags are read before the repair, and are used only for the
                // report text.
                var drunter = GetWindow(_zahnrad.Handle, GwOwner);
                var aussen = (GetWindowLong(_zahnrad.Handle, GwlExstyle) & WsExTopmost) != 0;
                var innen = (GetWindowLong(Handle, GwlExstyle) & WsExTopmost) != 0;
                SetWindowPos(_zahnrad.Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
                var was = "Zahnrad nach vorn";
                // Hilft das nicht, kommt die Leiste direkt unter das Zahnrad
                if (!UeberDerLeiste())
                {
                    // Passing the gear's handle as the insert-after window puts the bar directly
                    // below the gear.
                    SetWindowPos(Handle, _zahnrad.Handle, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
                    was = UeberDerLeiste() ? "Leiste unter das Zahnrad gelegt" : "NICHTS HALF";
                }
                // The text includes bounds, owner kind, both topmost flags and the action taken,
                // and throttling is keyed on the whole text, so texts that differ are reported
                // separately.
                stoerung.Add($"lag unter der Leiste (Besitzer {(drunter == Handle ? "Leiste" : drunter == IntPtr.Zero ? "keiner" : "fremd")}, " +
                    $"oberste Schicht Zahnrad {(aussen ? "ja" : "nein")}/Leiste {(innen ? "ja" : "nein")}, {(was)})");
            }
            // Malen nur bei Störung oder alle zwei Sekunden
            if (stoerung.Count > 0 || (DateTime.UtcNow - _zahnradGemalt).TotalSeconds >= 2) { _zahnrad.Refresh(); _zahnradGemalt = DateTime.UtcNow; }
        }
        catch (Exception ex) { stoerung.Add("Fehler: " + ex.Message); }
        // Jede Ursache höchstens einmal pro Minute melden
        foreach (var w in stoerung)
        {
            // A text reported less than 60 s ago is skipped; for example, one reported at 10:00:00
            // is skipped at 10:00:45 and reported again at 10:01:00.
            if (_zahnradGemeldet.TryGetValue(w, out var letzte) && (DateTime.UtcNow - letzte).TotalSeconds < 60) continue;
            _zahnradGemeldet[w] = DateTime.UtcNow;
            // Handler exceptions are ignored, so a failing listener cannot stop the remaining
            // reports.
            try { Meldung?.Invoke("Kopfleiste: Zahnrad repariert - " + w); } catch { }
        }
    }

    /// <summary>
    /// Steht das Zahnrad in der Z-Ordnung noch ueber der Leiste?
    /// </summary>
    private bool UeberDerLeiste()
    {
        // Walks the z-order from the top with GW_HWNDNEXT, and whichever of gear or bar appears
        // first lies above the other. If neither is found within 2000 steps, or an exception
        // occurs, the result is true and no repair is attempted.
        try
        {
            var s = GetTopWindow(IntPtr.Zero);
            for (var n = 0; n < 2000 && s != IntPtr.Zero; s = GetWindow(s, GwHwndNext), n++)
            {
                if (s == _zahnrad.Handle) return true;
                if (s == Handle) return false;   // die Leiste kommt zuerst - darunter
            }
        }
        catch { }
        return true;
    }
    /// <summary>
    /// Left-hand display values; OnPaint shows "—" for any empty one.
    /// </summary>
    private string _fahrer = "", _umlauf = "", _linienNr = "", _ziel = "";
    private string _halt = "", _haltZeit = "", _haltWeit = "";

    // --- Optionen und Ibis ---
    private Rectangle _knopf;
    private IbisForm? _ibis;
    /// <summary>
    /// Handed to the IbisForm panel; SetIbis compares it by reference.
    /// </summary>
    private Hofdatei.Inhalt? _hof;
    /// <summary>
    /// True while the options panel is open.
    /// </summary>
    private bool _offen;
    private OptionenForm? _optionen;
    /// <summary>
    /// Seat height in centimetres, clamped to -10..10 when loaded, and passed to the options panel.
    /// </summary>
    private int _sitzCm;
    /// <summary>
    /// Fills the STOP box and makes the bar blink.
    /// </summary>
    private bool _haltewunsch;

    /// <summary>
    /// SetWindowPos flags: keep position and size, and do not activate.
    /// </summary>
    private const uint SwpNoMove = 0x0002;
    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoActivate = 0x0010;
    /// <summary>
    /// GetWindow commands: the next lower window, and the owner.
    /// </summary>
    private const uint GwHwndNext = 2;
    private const uint GwOwner = 4;
    /// <summary>
    /// GWL_EXSTYLE index and the WS_EX_TOPMOST bit, read only to report the topmost state.
    /// </summary>
    private const int GwlExstyle = -20;
    private const int WsExTopmost = 0x00000008;
    /// <summary>
    /// Offset at the start of a drag; each drag step adds its distance to this value.
    /// </summary>
    private int _versatzStart;
    /// <summary>
    /// Vertical distance of the bar below the top of the screen in pixels, loaded from the
    /// settings.
    /// </summary>
    private int _versatz = GemerkterVersatz();

    public KopfLeisteForm()
    {
        // Custom double-buffered painting; ResizeRedraw repaints on a width change, since the
        // layout depends on the width.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        FormBorderStyle = FormBorderStyle.None;     // keine Kappe, kein Rahmen
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;

        // Px turns design pixel sizes into point sizes, for example 14 px becomes 10.5 pt.
        _fahrerF  = Px(14f);
        _wert     = Px(16f);
        _label    = Px(8f);
        _schild   = Px(18f);
        _vspF     = Px(16f);
        _marke    = Px(12f);
        _zeitF    = Px(13f);
        _distF    = Px(12f);
        _prozentF = Px(11f);
        _stopF    = Px(13f);

        // The palette has to exist before the first paint.
        Palette(Settings.Get("overlay_dunkel", "0") == "1");
        _deckung    = GemerkteDeckung();
        _sitzCm     = GemerkteSitzhoehe();
        // A saved value of 90 % gives Opacity 0.9.
        Opacity     = Deckungswert(_deckung);
        // Places the bar before it is shown; the gear checks inside AnDenRand return early while
        // the bar is still hidden.
        AnDenRand();
        ZahnradVerdrahten();
        // On first show, the gear is attached, shown and painted, and the 15-second repaint window
        // opens.
        Shown += (_, _) => { if (_zahnrad.Owner != this) _zahnrad.Owner = this; if (!_zahnrad.Visible) _zahnrad.Show(); _zahnrad.Refresh(); _zahnradBis = DateTime.UtcNow.AddSeconds(15); };
        // The gear's visibility follows the bar; hiding the bar also closes the IbisForm panel.
        VisibleChanged += (_, _) => { _zahnrad.Visible = Visible; if (Visible) _zahnradBis = DateTime.UtcNow.AddSeconds(15); if (!Visible) { IbisZu(); Invalidate(); } };
        _blinken = new System.Windows.Forms.Timer { Interval = 450 };
        // Repaints only while something is blinking.
        _blinken.Tick += (_, _) => { _phase = !_phase; if (Blinkt) Invalidate(); };
    }

    /// <summary>
    /// Converts 96-dpi pixels to points, for example 16 px becomes 12 pt bold.
    /// </summary>
    private static Font Px(float px) => new("Segoe UI", px * 72f / 96f, FontStyle.Bold, GraphicsUnit.Point);

    /// <summary>
    /// A reported delay of at least 300 s blinks; early arrivals have negative values and never
    /// blink.
    /// </summary>
    private bool VspBlinkt => _vspSek != int.MinValue && _vspSek >= 300;
    /// <summary>Grosse Verspaetung und Haltewunsch blinken.</summary>
    private bool Blinkt => VspBlinkt || _haltewunsch;

    /// <summary>
    /// Rebuilds every colour for the light or dark variant; _sheen and _regel are mixed from the
    /// base colours, so they must come after them.
    /// </summary>
    private void Palette(bool dunkel)
    {
        _dunkel = dunkel;
        _grund    = dunkel ? ColorTranslator.FromHtml("#1c1d20") : ColorTranslator.FromHtml("#faf9f8");
        _tinte    = dunkel ? ColorTranslator.FromHtml("#f1efee") : ColorTranslator.FromHtml("#17181a");
        _blass    = dunkel ? ColorTranslator.FromHtml("#a3a6ab") : ColorTranslator.FromHtml("#6b6f76");
        _akzent700= dunkel ? ColorTranslator.FromHtml("#ff9783") : ColorTranslator.FromHtml("#ae1800");
        _barOben  = dunkel ? ColorTranslator.FromHtml("#2e3036") : ColorTranslator.FromHtml("#ffffff");
        _barMitte = dunkel ? ColorTranslator.FromHtml("#121315") : ColorTranslator.FromHtml("#f8f7f7");
        _barUnten = dunkel ? ColorTranslator.FromHtml("#0a0b0d") : ColorTranslator.FromHtml("#e2e0df");
        // One-pixel highlight line at the top edge: 80 % white in the light variant, 10 % in the
        // dark one.
        _sheen    = Misch(Color.White, _barOben, dunkel ? 0.10 : 0.80);
        // Separator colour: 14 % ink over the middle bar colour.
        _regel    = Misch(_tinte, _barMitte, 0.14);
        _labelF   = dunkel ? ColorTranslator.FromHtml("#8f949b") : ColorTranslator.FromHtml("#6f6b69");
        _dist     = dunkel ? ColorTranslator.FromHtml("#d7d9dd") : ColorTranslator.FromHtml("#4a4d52");
        BackColor = _barMitte;
        Invalidate();
    }

    /// <summary>
    /// Linear blend where t=1 gives a and t=0 gives b, and alpha is dropped, so the result is
    /// opaque; for example, channel 255 over 0 with t=0.25 gives 64.
    /// </summary>
    private static Color Misch(Color a, Color b, double t)
        => Color.FromArgb((int)Math.Round(b.R + (a.R - b.R) * t),
                          (int)Math.Round(b.G + (a.G - b.G) * t),
                          (int)Math.Round(b.B + (a.B - b.B) * t));

    /// <summary>Unter 15 Grad blau, ueber 25 Grad rot, dazwischen die Grundfarbe.</summary>
    private static Color TempFarbe(string text, Color grund)
    {
        // Skips characters until a digit or a minus (hyphen or U+2212), then reads an optional
        // sign and digits, so only the leading integer counts; "14,7 °C" yields 14 and "−3°"
        // yields -3.
        int i = 0;
        while (i < text.Length && !char.IsDigit(text[i]) && text[i] != '-' && text[i] != '\u2212') i++;
        int start = i;
        if (i < text.Length && (text[i] == '-' || text[i] == '\u2212')) i++;
        while (i < text.Length && char.IsDigit(text[i])) i++;
        // Text with no number keeps the base colour; a lone minus passes this check but fails the
        // parse.
        if (i == start) return grund;
        if (!int.TryParse(text.Substring(start, i - start).Replace('\u2212', '-'), out var c)) return grund;
        // The boundary values themselves keep the base colour, so 15 and 25 (and "25,9") are not
        // coloured.
        return c < 15 ? Kalt : c > 25 ? Warm : grund;
    }

    public static int GemerkteSitzhoehe()
    {
        // Unparsable input becomes 0, and the range is clamped, so a stored "15" gives 10.
        if (!int.TryParse(Settings.Get("sitzhoehe_cm", "0"), out var hoehe)) hoehe = 0;
        return Math.Clamp(hoehe, -10, 10);
    }

    // --- Deckung ---------------------------------

    public static int GemerkteDeckung()
    {
        // Unparsable input uses the default of 90, and the result is clamped to 20..100.
        if (!int.TryParse(Settings.Get("kopfleiste_deckung", "90"), out var p)) p = 90;
        return Math.Clamp(p, 20, 100);
    }

    private void SetzeDeckung(int prozent)
    {
        // Unchanged values cause no opacity change and no repaint.
        prozent = Math.Clamp(prozent, 20, 100);
        if (prozent == _deckung) return;
        _deckung = prozent;
        Opacity = Deckungswert(prozent);
        Invalidate();
    }

    /// <summary>
    /// Capped at 0.99, so 100 % gives 0.99 and 20 % gives 0.2.
    /// </summary>
    internal static double Deckungswert(int prozent) => Math.Min(0.99, Math.Clamp(prozent, 20, 100) / 100.0);

    /// <summary>
    /// Static, so other windows can apply the saved opacity without a bar instance.
    /// </summary>
    internal static double GeltendeDeckung() => Deckungswert(GemerkteDeckung());

    /// <summary>
    /// Re-asserts HWND_TOPMOST for the bar first and the gear second, so the gear ends up above the
    /// bar; errors are ignored.
    /// </summary>
    private void NachVorn()
    {
        if (!Visible) return;
        try
        {
            SetWindowPos(Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
            if (!_zahnrad.IsDisposed && _zahnrad.Visible)
                SetWindowPos(_zahnrad.Handle, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        }
        catch { }
    }

    /// <summary>
    /// Schreibt bei Aenderung mit, wer vorn liegt und ob die Leiste ueber OMSI steht.
    /// Nur mit `leiste_log on` in den Einstellungen.
    /// </summary>
    private void Tagebuch()
    {
        if (!Settings.Get("leiste_log", "off").Equals("on", StringComparison.OrdinalIgnoreCase)) return;
        try
        {
            // The process name of the foreground window stays "?" when no owning process can be
            // found.
            var vornHandle = GetForegroundWindow();
            var vorn = "?";
            try { GetWindowThreadProcessId(vornHandle, out var id); if (id != 0) using (var p = Process.GetProcessById((int)id)) vorn = p.ProcessName; } catch { }
            // Whether the bar still carries the topmost style.
            var unseres = (GetWindowLong(Handle, GwlExstyle) & WsExTopmost) != 0;
            var ueberOmsi = UeberOmsi();
            var zeile = $"vorn={vorn}  sichtbar={(Visible ? "ja" : "nein")}  " +
                        $"oberste={(unseres ? "ja" : "NEIN")}  ueber OMSI={ueberOmsi}";
            // Identical lines are skipped, so the log holds only transitions, each stamped with
            // local HH:mm:ss.
            if (zeile == _tagebuchStand) return;
            _tagebuchStand = zeile;
            // CreateDirectory does nothing if the folder already exists.
            var ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");
            Directory.CreateDirectory(ordner);
            File.AppendAllText(Path.Combine(ordner, "leiste.log"), DateTime.Now.ToString("HH:mm:ss") + "  " + zeile + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>Liegt die Leiste in der Z-Ordnung vor dem OMSI-Hauptfenster?</summary>
    private string UeberOmsi()
    {
        // Takes the first process whose name contains the search text, case-insensitive, and that
        // has a main window; each Process is disposed by using.
        var omsi = IntPtr.Zero;
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    if (p.ProcessName.IndexOf("omsi", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (p.MainWindowHandle != IntPtr.Zero) { omsi = p.MainWindowHandle; break; }
                }
            }
        }
        catch { }
        // "?" means no window was found, the 500-step walk ran out, or an error occurred;
        // otherwise the result is "ja" if the bar comes first and "NEIN" if the other window does.
        if (omsi == IntPtr.Zero) return "?";
        try
        {
            var s = GetTopWindow(IntPtr.Zero);
            for (var n = 0; n < 500 && s != IntPtr.Zero; s = GetWindow(s, GwHwndNext), n++)
            {
                if (s == Handle) return "ja";
                if (s == omsi) return "NEIN";
            }
        }
        catch { }
        return "?";
    }

    /// <summary>
    /// Wechselt das Vordergrundfenster, wird das Zahnrad drei Sekunden lang nachgezeichnet.
    /// </summary>
    private void WechselMerken()
    {
        try
        {
            // On a foreground change, the repaint window moves to now plus 3 s, but a longer
            // window, such as the 15 s after show, is never shortened.
            var wessen = GetForegroundWindow();
            if (wessen == _vornZuletzt) return;
            _vornZuletzt = wessen;
            var bis = DateTime.UtcNow.AddSeconds(3);
            if (bis > _zahnradBis) _zahnradBis = bis;
        }
        catch { }
    }

    private void ZahnradNachfassen()
    {
        // Repaints the gear on every call until _zahnradBis has passed.
        if (!Visible || DateTime.UtcNow >= _zahnradBis) return;
        try
        {
            if (_zahnrad.IsDisposed || !_zahnrad.Visible) return;
            _zahnrad.Refresh();
        }
        catch { }
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Keeps Flaeche in step when the bar is shown or hidden from outside.
        Flaeche = Visible ? Bounds : Rectangle.Empty;
    }

    public void AnDenRand()
    {
        // Order: note a foreground change, repaint the gear, raise both windows, repair the gear,
        // write the log, then reposition.
        WechselMerken();
        ZahnradNachfassen();
        NachVorn();
        ZahnradPruefen();
        Tagebuch();
        // Without a primary screen, a 1280×720 area is assumed.
        var flaeche = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
        // The offset is clamped so the bar stays on screen; on a 1080-pixel screen, a saved 2000
        // becomes 1014.
        var oben = flaeche.Top + Math.Clamp(_versatz, 0, Math.Max(0, flaeche.Height - Hoehe));
        // Die Stelle nur setzen, wenn sie falsch steht
        if (Left != flaeche.Left || Top != oben || Width != flaeche.Width || Height != Hoehe)
        {
            // Full screen width at a fixed height of 66.
            Location = new Point(flaeche.Left, oben);
            Size = new Size(flaeche.Width, Hoehe);
        }
        Flaeche = Visible ? Bounds : Rectangle.Empty;
        // Re-read on every call, so switching the theme takes effect without a restart.
        var dunkel = Settings.Get("overlay_dunkel", "0") == "1";
        if (dunkel != _dunkel) Palette(dunkel);
    }

    // --- Versatz ---------------------------------

    private static int GemerkterVersatz()
    {
        // Parsed culture-invariant; invalid, zero or negative values give 0, and the upper limit
        // is applied only when the bar is placed.
        if (!int.TryParse(Settings.Get("kopfleiste_versatz", "0"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var v) || v <= 0) return 0;
        return v;
    }

    /// <summary>
    /// Clamps the offset, moves the bar only vertically, re-places the gear and updates Flaeche; it
    /// saves only when merken is true, which happens at the end of a drag. A drag starting at 40
    /// that moves 25 gives 65.
    /// </summary>
    private void VersatzSetzen(int versatz, bool merken)
    {
        var flaeche = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
        _versatz = Math.Clamp(versatz, 0, Math.Max(0, flaeche.Height - Hoehe));
        if (Top != flaeche.Top + _versatz) Location = new Point(flaeche.Left, flaeche.Top + _versatz);
        // Uses the new Top, so the gear follows the bar during a drag.
        _zahnrad.Stellen(new Rectangle(Left + _knopf.X, Top + _knopf.Y, _knopf.Width, _knopf.Height),
            _tinte, _grund, Deckungswert(_deckung), _offen);
        Flaeche = Visible ? Bounds : Rectangle.Empty;
        if (merken)
            Settings.Save(new Dictionary<string, string>
                { ["kopfleiste_versatz"] = _versatz.ToString(CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// The Probe members expose internal state and actions to tests.
    /// </summary>
    internal void ProbeVersatz(int versatz) => VersatzSetzen(versatz, false);
    internal int ProbeTafelOben(int tafelHoehe) => TafelOben(tafelHoehe);

    /// <summary>Zustand des Zahnrads für Tests, ohne es zu verändern.</summary>
    internal Rectangle ProbeZahnrad => _zahnrad.Bounds;
    internal bool ProbeZahnradSichtbar => !_zahnrad.IsDisposed && _zahnrad.Visible;
    /// <summary>Testlenkung: 1 versteckt das Zahnrad, 2 entsorgt es, sonst rückt es weg.</summary>
    internal void ProbeZahnradStoeren(int art)
    {
        // Each kind of disturbance is one that ZahnradPruefen has to repair.
        if (art == 1) _zahnrad.Hide();
        else if (art == 2) _zahnrad.Dispose();
        else _zahnrad.Bounds = new Rectangle(5, 500, 28, 28);
    }

    /// <summary>Oberkante einer Tafel unter der Leiste, oder darueber, wenn unten kein Platz ist.</summary>
    private int TafelOben(int tafelHoehe)
    {
        // Example: a bar at 1014 on a 1080-pixel screen with a 300-pixel panel gives 1014+66+300 >
        // 1080, so the panel goes above at 714.
        var flaeche = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
        if (Top + Height + tafelHoehe > flaeche.Bottom) return Math.Max(flaeche.Top, Top - tafelHoehe);
        return Top + Height;
    }

    public void Setze(string fahrer, string umlauf, string linie, string ziel,
                      int verspaetungSek, string naechsterHalt, string haltZeit, string haltWeit = "",
                      string uhrzeit = "", string tempInnen = "", string tempAussen = "",
                      string karte = "", int paxNun = -1, int paxMax = -1, int haltIndex = -1, int halteGesamt = -1, bool haltewunsch = false, int hostTzMin = int.MinValue)
    {
        // Stored before the comparison, so a change to the host offset alone does not trigger a
        // repaint.
        _hostTzMin = hostTzMin;
        // Null strings become empty strings, so the comparison and OnPaint never see null.
        var f = fahrer ?? ""; var u = umlauf ?? ""; var l = linie ?? ""; var z = ziel ?? "";
        var v = verspaetungSek;
        var h = naechsterHalt ?? ""; var t = haltZeit ?? ""; var d = haltWeit ?? "";
        var uhr = uhrzeit ?? ""; var innen = tempInnen ?? ""; var aussen = tempAussen ?? ""; var karteIn = karte ?? "";
        // Identical input returns without a repaint.
        if (f == _fahrer && u == _umlauf && l == _linienNr && z == _ziel && v == _vspSek && h == _halt
            && t == _haltZeit && d == _haltWeit && uhr == _uhrzeit && innen == _tempInnen && aussen == _tempAussen && karteIn == _karte
            && paxNun == _paxNun && paxMax == _paxMax && haltIndex == _haltIndex && halteGesamt == _halteGesamt
            && haltewunsch == _haltewunsch)
            return;
        _fahrer = f; _umlauf = u; _linienNr = l; _ziel = z;
        _vspSek = v; _halt = h; _haltZeit = t; _haltWeit = d; _uhrzeit = uhr;
        _tempInnen = innen; _tempAussen = aussen; _karte = karteIn;
        _paxNun = paxNun; _paxMax = paxMax; _haltIndex = haltIndex; _halteGesamt = halteGesamt;
        _haltewunsch = haltewunsch;
        // The timer runs only while something blinks; stopping it resets _phase, so the next blink
        // starts from the same phase.
        if (Blinkt) { if (!_blinken.Enabled) _blinken.Start(); }
        else if (_blinken.Enabled) { _blinken.Stop(); _phase = false; }
        Invalidate();
    }

    /// <summary>
    /// Under 60 s either way counts as punctual, -60 s or less as early, and 60 s or more as late.
    /// </summary>
    internal static string VspLabel(int sek)
        => sek == int.MinValue ? "Fahrplanlage" : Math.Abs(sek) < 60 ? "Pünktlich" : sek <= 0 ? "Zu früh" : "Verspätung";

    /// <summary>Bis 1 Minute auf Zehntel, bis 10 Minuten auf halbe, darueber auf ganze Minuten.</summary>
    internal static string VspWert(int sek)
    {
        // Example: 45 s gives 0.75, rounded to "+0,8 min"; 200 s gives 3.33, rounded to halves as
        // "+3,5 min"; -900 s gives "−15 min".
        if (sek == int.MinValue) return "—";
        double m = Math.Abs(sek) / 60.0, anzeige;
        string wert;
        // Exactly 60 s still falls into this branch and shows "1,0".
        if (m <= 1)       { anzeige = Math.Round(m, 1); wert = anzeige.ToString("0.0"); }
        else if (m <= 10) { anzeige = Math.Round(m * 2) / 2.0; wert = anzeige.ToString("0.0"); }
        else              { anzeige = Math.Round(m); wert = anzeige.ToString("0"); }
        // ToString uses the current culture, and any point is then turned into a comma.
        wert = wert.Replace('.', ',');
        // A value that rounds to zero, such as 2 s, shows "±0 min" whatever its sign.
        if (anzeige == 0) return "±0 min";
        // Negative values use the U+2212 minus sign rather than a hyphen.
        return (sek > 0 ? "+" : "\u2212") + wert + " min";
    }

    /// <summary>
    /// Underscores and hyphens turn into spaces before a case-insensitive search, so "bremen_nord"
    /// also matches; null gives false.
    /// </summary>
    internal static bool IstBremenNord(string karte)
        => karte is not null && karte.Replace("_", " ").Replace("-", " ")
            .IndexOf("Bremen Nord", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Keys compare case-insensitively, so "n1" finds the entry for "N1".
    /// </summary>
    private static readonly Dictionary<string, string> Linienfarben = new(StringComparer.OrdinalIgnoreCase)
    {
        ["80"] = "#3aa935", ["81"] = "#3aa935",
        ["82"] = "#f39200",
        ["90"] = "#312783", ["91"] = "#36a9e1",
        ["92"] = "#0f7dc2", ["93"] = "#f7d117", ["94"] = "#e30613",
        ["95"] = "#f39200", ["96"] = "#8d3f97",
        ["98"] = "#009640",
        ["N1"] = "#009640", ["N3"] = "#e6007e", ["N4"] = "#e30613", ["N5"] = "#f39200",
        ["N6"] = "#36a9e1", ["N7"] = "#95c11f", ["N8"] = "#a9a8d4", ["N9"] = "#f7d117",
        ["N10"] = "#36a9e1",
    };

    /// <summary>Linienfarbe nur auf der Karte Bremen Nord, sonst der Akzent.</summary>
    internal static Color LinienFarbe(string karte, string linie)
    {
        // Other maps, and lines without an entry, fall back to the accent colour; the line number
        // is trimmed before the lookup.
        if (!IstBremenNord(karte)) return Akzent;
        if (Linienfarben.TryGetValue((linie ?? "").Trim(), out var html))
            try { return ColorTranslator.FromHtml(html); } catch { }
        return Akzent;
    }

    // Dunkle Schrift auf hellen Linienfarben, sonst weiss
    internal static Color SchriftAuf(Color f)
        => 0.2126 * f.R + 0.7152 * f.G + 0.0722 * f.B > 190 ? Color.FromArgb(32, 30, 29) : Color.White;

    /// <summary>Ab einer Minute Verspaetung rot, sonst gruen.</summary>
    internal static Color VspBlock(int sek) => sek == int.MinValue || sek < 60 ? Gruen : Akzent;

    // --- Pin & Sonne ---
    private static void PinZeichnen(Graphics g, RectangleF r, Color c)
    {
        // The previous smoothing mode is restored at the end, so later drawing is not affected.
        var alt = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Draws a 320-degree arc in a circle 62 % as wide as the box, plus two lines from near the
        // arc's lower edge to the bottom centre.
        float breit = r.Width * 0.62f;
        var kreis = new RectangleF(r.X + (r.Width - breit) / 2f, r.Y + r.Height * 0.06f, breit, breit);
        using (var stift = new Pen(c, Math.Max(1.2f, r.Width * 0.14f)))
        {
            g.DrawArc(stift, kreis, 20, 320);
            float lx = kreis.X + breit * 0.10f, rx = kreis.Right - breit * 0.10f, y = kreis.Bottom - breit * 0.12f;
            g.DrawLine(stift, lx, y, r.X + r.Width / 2f, r.Bottom);
            g.DrawLine(stift, rx, y, r.X + r.Width / 2f, r.Bottom);
        }
        g.SmoothingMode = alt;
    }
    private static void SonneZeichnen(Graphics g, RectangleF r, Color c)
    {
        var alt = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        // Works on a 24-unit design grid scaled by r.Width/24: a ring 8 units wide at the grid
        // centre plus the path rays.
        float f = r.Width / 24f;
        using (var stift = new Pen(c, 2.2f * f))
            g.DrawEllipse(stift, r.X + 8f * f, r.Y + 8f * f, 8f * f, 8f * f);
        SvgPfad.Zeichne(g, "M12 2v3 M12 19v3 M2 12h3 M19 12h3 M5 5l2 2 M17 17l2 2 M19 5l-2 2 M7 17l-2 2", r, 2.2f, c);
        g.SmoothingMode = alt;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // The body leaves out the 2-pixel accent line at the bottom; for Height 66, koerper is 64.
        int koerper = Height - M(2);
        Hintergrund(g, koerper);

        // With koerper 64, labels centre at 19 and values start at 28.
        int labelMitte = koerper / 2 - M(11);
        int wertOben   = koerper / 2 - M(3);

        // Draws a 1-pixel separator over the full body height.
        void Regel(int rx)
        {
            using var stift = new SolidBrush(_regel);
            g.FillRectangle(stift, rx, 0, 1, koerper);
        }
        // Labels are uppercase with letter spacing; 1.44 rounds to 1 pixel after each character.
        void Beschriftung(string t, int lx) => Gesperrt(g, t.ToUpperInvariant(), _label, _labelF, lx, labelMitte, 1.44f);
        int BeschriftungBreite(string t) => Gesperrt(g, t.ToUpperInvariant(), _label, Color.Transparent, 0, 0, 1.44f, nurMessen: true);
        int Breite(string t, Font f) => TextRenderer.MeasureText(g, t, f, Size.Empty, TextFormatFlags.NoPadding).Width;
        void Wert(string t, int wx, Color c, Font? f = null)
            => TextRenderer.DrawText(g, t, f ?? _wert, new Point(wx, wertOben), c, TextFormatFlags.NoPadding);

        // Von rechts: Marke, Zahnrad, Temperatur, Fahrgaeste, Verspaetung, Uhr, STOP
        int rechts = Width;
        // The brand width is measured first, so its slot is reserved at the right edge.
        int marke = Gesperrt(g, "JALBERO", _marke, Color.Transparent, 0, 0, 1.92f, nurMessen: true);
        // Each right-hand block subtracts margin, content and margin, then places its content
        // after the left margin, with a separator at its left edge; with Width 1920 and a brand of
        // 90, rechts becomes 1802 and markeX 1816.
        rechts -= M(12) + marke + M(12);
        int markeX = rechts + M(12);
        Regel(rechts);

        // A 28-pixel square button.
        int knopf = M(24);
        rechts -= M(10) + knopf + M(10);
        int knopfX = rechts + M(10);
        Regel(rechts);

        int symbol = M(15);
        // Shown only from 980 px wide and with at least one value; the M(9) gap is used only when
        // both values are present.
        bool zeigeTemp = Width >= 980 && (_tempInnen.Length > 0 || _tempAussen.Length > 0);
        int innenB = _tempInnen.Length > 0 ? symbol + M(4) + Breite(_tempInnen, _wert) : 0;
        int aussenB = _tempAussen.Length > 0 ? symbol + M(4) + Breite(_tempAussen, _wert) : 0;
        int tempB = innenB + aussenB + (innenB > 0 && aussenB > 0 ? M(9) : 0);
        int tempX = 0;
        if (zeigeTemp)
        {
            // The field is as wide as the wider of its values and its label.
            int feld = Math.Max(tempB, BeschriftungBreite(Loc.T("Temp.")));
            rechts -= M(10) + feld + M(10);
            tempX = rechts + M(10);
            Regel(rechts);
        }

        // Needs a width of at least 920 and a positive capacity, which also keeps the division
        // below from dividing by zero.
        bool zeigePax = Width >= 920 && _paxNun >= 0 && _paxMax > 0;
        int paxX = 0, paxNunB = 0;
        if (zeigePax)
        {
            paxNunB = Breite(_paxNun.ToString(), _wert);
            int feld = Math.Max(symbol + M(5) + paxNunB + M(5) + Breite("/ " + _paxMax.ToString(), _zeitF),
                BeschriftungBreite(Loc.T("Fahrgäste")));
            rechts -= M(10) + feld + M(10);
            paxX = rechts + M(10);
            Regel(rechts);
        }

        var vspLabel = Loc.T(VspLabel(_vspSek));
        var vspWert = VspWert(_vspSek);
        // The delay block has no separator line; its own gradient sets it apart.
        int vspB = M(16) + Math.Max(BeschriftungBreite(vspLabel), Breite(vspWert, _vspF)) + M(16);
        rechts -= vspB;
        int vspX = rechts;

        int uhrX = 0;
        var uhr = UhrAnzeige();
        // The clock needs a width of at least 1000 and a non-empty time.
        bool zeigeUhr = Width >= 1000 && uhr.Zeit.Length > 0;
        if (zeigeUhr)
        {
            // The extra M(10) leaves room for the host marker square.
            int feld = Math.Max(Breite(uhr.Zeit, _wert) + M(10), BeschriftungBreite(uhr.Kopf));
            rechts -= M(10) + feld + M(10);
            uhrX = rechts + M(10);
            Regel(rechts);
        }

        int stopX = 0;
        // STOP appears from a width of 900; below that width the left side also gets its space.
        bool zeigeStop = Width >= 900;
        if (zeigeStop)
        {
            int feld = Breite("STOP", _stopF) + M(18);
            rechts -= M(10) + feld + M(10);
            stopX = rechts + M(10);
            Regel(rechts);
        }

        // Von links: Fahrer, Umlauf, Linie und Ziel, naechste Haltestelle
        var fahrer = _fahrer.Length > 0 ? _fahrer : "—";
        int links = M(14);
        TextRenderer.DrawText(g, fahrer, _fahrerF, new Point(links, koerper / 2 - _fahrerF.Height / 2), _tinte, TextFormatFlags.NoPadding);
        // The driver name gets at least M(110)=130 pixels.
        links += Math.Max(Breite(fahrer, _fahrerF), M(110)) + M(20);
        Regel(links);
        links++;

        // The schedule field appears only from a width of 1080.
        if (Width >= 1080)
        {
            var umlauf = _umlauf.Length > 0 ? _umlauf : "—";
            int feld = Math.Max(Breite(umlauf, _wert), BeschriftungBreite(Loc.T("Fahrplan")));
            Beschriftung(Loc.T("Fahrplan"), links + M(20));
            Wert(umlauf, links + M(20), _tinte);
            links += M(20) + feld + M(20);
            Regel(links);
            links++;
        }

        // Line and destination take two fifths of the space between the left and right sides, at
        // least 2/5 of M(160)=75; for 1000 pixels of space, that is 400.
        int linienB = Math.Max(M(160), rechts - links) * 2 / 5;
        var linie = _linienNr.Length > 0 ? _linienNr : "—";
        int linieTextB = Breite(linie, _schild);
        int schildH = M(40);
        // The badge is 47 pixels high and grows wider than square when the text plus M(16) needs
        // it.
        var schild = new Rectangle(links + M(20), (koerper - schildH) / 2, Math.Max(schildH, linieTextB + M(16)), schildH);
        SchildZeichnen(g, schild, linie);
        int zielX = schild.Right + M(9);
        Beschriftung(Loc.T("Ziel"), zielX);
        // The destination is cut with an ellipsis to fit between the badge and the block end,
        // keeping at least M(20).
        TextRenderer.DrawText(g, _ziel.Length > 0 ? _ziel : "—", _wert,
            new Rectangle(zielX, wertOben, Math.Max(M(20), links + linienB - M(22) - zielX), _wert.Height + 2), _tinte,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        links += linienB;
        Regel(links);
        links++;

        Beschriftung(Loc.T("Nächste Hst."), links + M(16));
        var halt = _halt.Length > 0 ? _halt : "—";
        // Time and distance widths are reserved before the stop name, so they stay visible while
        // the name is cut with an ellipsis.
        int zeitB = _haltZeit.Length > 0 ? Breite(_haltZeit, _zeitF) + M(8) : 0;
        int weitB = _haltWeit.Length > 0 ? M(15) + M(4) + Breite(_haltWeit, _distF) + M(8) : 0;
        int haltPlatz = Math.Max(M(20), rechts - M(16) - zeitB - weitB - (links + M(16)));
        // The real width of the name, or its clipped width, so the time follows directly after it.
        int haltB = Math.Min(haltPlatz, Breite(halt, _wert));
        TextRenderer.DrawText(g, halt, _wert, new Rectangle(links + M(16), wertOben, haltPlatz, _wert.Height + 2), _tinte,
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        int hx = links + M(16) + haltB + M(8);
        if (_haltZeit.Length > 0)
        {
            TextRenderer.DrawText(g, _haltZeit, _zeitF, new Point(hx, wertOben + M(2)), Akzent, TextFormatFlags.NoPadding);
            hx += Breite(_haltZeit, _zeitF) + M(8);
        }
        if (_haltWeit.Length > 0)
        {
            PinZeichnen(g, new RectangleF(hx, wertOben + M(2), M(15), M(15)), _dist);
            hx += M(15) + M(4);
            TextRenderer.DrawText(g, _haltWeit, _distF, new Point(hx, wertOben + M(3)), _dist, TextFormatFlags.NoPadding);
        }

        if (zeigeStop)
        {
            int stopB = Breite("STOP", _stopF) + M(18);
            int stopH = M(24);
            var feld = new Rectangle(stopX, (koerper - stopH) / 2, stopB, stopH);
            // With a stop request, the box is fully filled in one phase and at alpha 115 in the
            // other; without one, only a 1-pixel outline is drawn.
            bool hell = _haltewunsch && !_phase;
            if (_haltewunsch)
            {
                using var voll = new SolidBrush(hell ? Akzent : Color.FromArgb(115, Akzent));
                g.FillRectangle(voll, feld);
            }
            else
            {
                using var rand = new SolidBrush(_regel);
                g.FillRectangle(rand, feld.X, feld.Y, feld.Width, 1);
                g.FillRectangle(rand, feld.X, feld.Bottom - 1, feld.Width, 1);
                g.FillRectangle(rand, feld.X, feld.Y, 1, feld.Height);
                g.FillRectangle(rand, feld.Right - 1, feld.Y, 1, feld.Height);
            }
            var schrift = _haltewunsch ? Color.White : _labelF;
            // Measured first with the same letter spacing, so the text can be centred in the box.
            int stopText = Gesperrt(g, "STOP", _stopF, Color.Transparent, 0, 0, 2.08f, nurMessen: true);
            Gesperrt(g, "STOP", _stopF, schrift, feld.X + (feld.Width - stopText) / 2, feld.Y + feld.Height / 2, 2.08f);
        }

        if (zeigeUhr)
        {
            Beschriftung(uhr.Kopf, uhrX);
            Wert(uhr.Zeit, uhrX, _tinte);
            // The marker square is coloured according to uhr.Gewiss.
            if (_uhrQuelle == "host")
            {
                int punktX = uhrX + Breite(uhr.Zeit, _wert) + M(4);
                int punktY = labelMitte + M(9);
                using var punkt = new SolidBrush(uhr.Gewiss ? Color.FromArgb(31, 138, 76) : Color.FromArgb(143, 148, 155));
                g.FillRectangle(punkt, punktX, punktY, M(6), M(6));
            }
        }

        VspZeichnen(g, vspX, vspB, koerper, vspLabel, vspWert, labelMitte);

        if (zeigeTemp)
        {
            Beschriftung(Loc.T("Temp."), tempX);
            int tx = tempX;
            if (_tempInnen.Length > 0)
            {
                // The inside temperature uses the ink colour as its base, the outside one uses
                // _dist.
                var farbe = TempFarbe(_tempInnen, _tinte);
                SvgPfad.Zeichne(g, "M14 14.8V5a2 2 0 1 0-4 0v9.8a4 4 0 1 0 4 0Z",
                    new RectangleF(tx, wertOben + M(2), symbol, symbol), 2.2f, farbe);
                tx += symbol + M(4);
                Wert(_tempInnen, tx, farbe);
                tx += Breite(_tempInnen, _wert) + M(9);
            }
            if (_tempAussen.Length > 0)
            {
                var farbe = TempFarbe(_tempAussen, _dist);
                SonneZeichnen(g, new RectangleF(tx, wertOben + M(2), symbol, symbol), farbe);
                tx += symbol + M(4);
                Wert(_tempAussen, tx, farbe);
            }
        }

        if (zeigePax)
        {
            Beschriftung(Loc.T("Fahrgäste"), paxX);
            // A share of 1.0 or more uses Voll and 0.8 or more uses Fast, so 64/80 gives Fast.
            double anteil = (double)_paxNun / _paxMax;
            var paxFarbe = anteil >= 1.0 ? Voll : anteil >= 0.8 ? Fast : _tinte;
            SvgPfad.Zeichne(g, "M16 20v-2a4 4 0 0 0-4-4H7a4 4 0 0 0-4 4v2 M21 20v-2a4 4 0 0 0-3-3.8",
                new RectangleF(paxX, wertOben + M(2), symbol, symbol), 2.2f, paxFarbe);
            // The head circle is drawn separately on the same 24-unit grid as the path.
            float f = symbol / 24f;
            float oben = wertOben + M(2);
            var alt = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var stift = new Pen(paxFarbe, 2.2f * f))
            {
                g.DrawEllipse(stift, paxX + 6f * f, oben + 3.5f * f, 7f * f, 7f * f);
                g.SmoothingMode = alt;
            }
            int px = paxX + symbol + M(5);
            Wert(_paxNun.ToString(), px, paxFarbe);
            px += paxNunB + M(5);
            TextRenderer.DrawText(g, "/ " + _paxMax.ToString(), _zeitF, new Point(px, wertOben + M(3)), _labelF, TextFormatFlags.NoPadding);
        }

        // Runs during every paint, so the gear window follows layout and width changes.
        KnopfVermessen(knopfX, koerper, knopf);

        // Marke rechts aussen
        int busdriver = Gesperrt(g, "BUSDRIVER", _marke, _tinte, markeX, koerper / 2, 1.92f);
        Gesperrt(g, "MP", _marke, Akzent, markeX + busdriver, koerper / 2, 1.92f);

        // Progress and the accent line are drawn last, so they lie over the fields.
        Fortschritt(g, koerper);
        using (var akzent = new SolidBrush(Akzent))
            g.FillRectangle(akzent, 0, koerper, Width, M(2));
    }

    private void Hintergrund(Graphics g, int koerper)
    {
        // Math.Max keeps the rectangle at least 1×1 for the gradient brush; the middle colour sits
        // at 55 %.
        var r = new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, koerper));
        using (var verlauf = new LinearGradientBrush(r, _barOben, _barUnten, LinearGradientMode.Vertical))
        {
            verlauf.InterpolationColors = new ColorBlend
            {
                Colors = new[] { _barOben, _barMitte, _barUnten },
                Positions = new[] { 0f, 0.55f, 1f },
            };
            g.FillRectangle(verlauf, r);
        }
        using var glanz = new SolidBrush(_sheen);
        g.FillRectangle(glanz, 0, 0, Width, 1);
    }

    private void SchildZeichnen(Graphics g, Rectangle r, string ln)
    {
        // Fills with a 60-degree gradient from the line colour to 28 % black, adds a border 14 %
        // towards white, and picks the text colour with SchriftAuf.
        var farbe = LinienFarbe(_karte, _linienNr);
        using (var verlauf = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width + 1, r.Height + 1),
            farbe, Misch(Color.Black, farbe, 0.28), 60f))
            g.FillRectangle(verlauf, r);
        using (var rand = new Pen(Misch(Color.White, farbe, 0.14), 1f))
            g.DrawRectangle(rand, r.X, r.Y, r.Width - 1, r.Height - 1);
        TextRenderer.DrawText(g, ln, _schild, new Rectangle(r.X, r.Y + (r.Height - _schild.Height) / 2, r.Width, _schild.Height),
            SchriftAuf(farbe), TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter);
    }

    private void VspZeichnen(Graphics g, int px, int breite, int koerper, string label, string wert, int labelMitte)
    {
        // Turns red from 60 s of delay but blinks only from 300 s, so 120 s is steady red and 400
        // s blinks.
        bool spaet = _vspSek != int.MinValue && _vspSek >= 60;
        Color oben, mitte, unten;
        if (_vspSek == int.MinValue)
        {
            oben = Misch(Color.White, _blass, 0.25);
            mitte = _blass;
            unten = Misch(Color.Black, _blass, 0.25);
        }
        else if (spaet)
        {
            oben = ColorTranslator.FromHtml("#ff5533");
            mitte = Akzent;
            unten = ColorTranslator.FromHtml("#b5230d");
        }
        else
        {
            oben = ColorTranslator.FromHtml("#2bb265");
            mitte = Gruen;
            unten = ColorTranslator.FromHtml("#146035");
        }
        // In the dim phase, each stop is blended to 35 % of its colour over 65 % of the middle bar
        // colour.
        if (VspBlinkt && !_phase)
        {
            oben = Misch(oben, _barMitte, 0.35);
            mitte = Misch(mitte, _barMitte, 0.35);
            unten = Misch(unten, _barMitte, 0.35);
        }
        var r = new Rectangle(px, 0, Math.Max(1, breite), Math.Max(1, koerper));
        using (var verlauf = new LinearGradientBrush(r, oben, unten, LinearGradientMode.Vertical))
        {
            verlauf.InterpolationColors = new ColorBlend
            {
                Colors = new[] { oben, mitte, unten },
                Positions = new[] { 0f, 0.6f, 1f },
            };
            g.FillRectangle(verlauf, r);
        }
        using (var glanz = new SolidBrush(Color.FromArgb(72, 255, 255, 255)))
            g.FillRectangle(glanz, px, 0, breite, 1);
        // White label at alpha 204 over the coloured block.
        Gesperrt(g, label.ToUpperInvariant(), _label, Color.FromArgb(204, 255, 255, 255), px + M(16), labelMitte, 1.44f);
        TextRenderer.DrawText(g, wert, _vspF, new Point(px + M(16), koerper / 2 - M(3)), Color.White, TextFormatFlags.NoPadding);
    }

    // --- Fortschritt am unteren Rand ---
    private void Fortschritt(Graphics g, int koerper)
    {
        // Fraction is index/(total-1), clamped; index 3 of 7 stops gives 0.5, so half the width,
        // and the last stop fills the full width.
        if (_haltIndex < 0 || _halteGesamt < 2) return;
        double f = Math.Clamp((double)_haltIndex / (_halteGesamt - 1), 0.0, 1.0);
        int b = (int)Math.Round(Width * f);
        if (b <= 0) return;
        // A strip 4 pixels high over the bottom of the body.
        int d = M(3);
        var r = new Rectangle(0, koerper - d, b, d);
        using var br = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width + 1, r.Height),
            Misch(Akzent, _barUnten, 0.15), Akzent, LinearGradientMode.Horizontal);
        g.FillRectangle(br, r);
    }

    public void SetIbis(Hofdatei.Inhalt hof)
    {
        // Compared by reference; an open panel gets the new data, and a panel opened later
        // receives it in IbisUmschalten.
        if (hof == _hof) return;
        _hof = hof;
        _ibis?.Setze(_hof, _dunkel);
    }

    internal Rectangle KnopfFeld => _knopf;

    private void KnopfVermessen(int rx, int koerper, int groesse)
    {
        // Centred vertically in the body, and passed to the gear window in screen coordinates
        // together with the current colours, opacity and open state.
        _knopf = new Rectangle(rx, (koerper - groesse) / 2, groesse, groesse);
        _zahnrad.Stellen(new Rectangle(Left + _knopf.X, Top + _knopf.Y, _knopf.Width, _knopf.Height),
            _tinte, _grund, Deckungswert(_deckung), _offen);
    }

    private static readonly IntPtr HwndTopmost = new(-1);

    /// <summary>
    /// Draws character by character, each followed by the spacing rounded to whole pixels (1.44
    /// gives 1, 1.92 and 2.08 give 2). It returns the total width including the trailing spacing;
    /// nurMessen only measures. mitte is the vertical centre.
    /// </summary>
    private static int Gesperrt(Graphics g, string t, Font f, Color c, int x, int mitte, float sperrung,
        bool nurMessen = false)
    {
        int breite = 0;
        foreach (var z in t)
        {
            var s = z.ToString();
            var zb = TextRenderer.MeasureText(g, s, f, Size.Empty, TextFormatFlags.NoPadding).Width;
            if (!nurMessen)
                TextRenderer.DrawText(g, s, f, new Point(x + breite, mitte - f.Height / 2),
                    c, TextFormatFlags.NoPadding);
            breite += zb + (int)Math.Round(sperrung);
        }
        return breite;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only clicks inside the button rectangle toggle the options panel.
        if (_knopf.Contains(e.Location)) Umschalten();
        base.OnMouseDown(e);
    }

    private void IbisZu()
    {
        // The field is cleared before Close, so callbacks that come back into IbisZu during
        // closing find no panel and return.
        if (_ibis is not { } i) return;
        _ibis = null;
        i.Close();
        i.Dispose();
    }

    internal void ProbeIbisUmschalten() => IbisUmschalten();
    internal IbisForm? ProbeTafel => _ibis;

    private void IbisUmschalten()
    {
        // A second call closes the open panel.
        if (_ibis is not null) { IbisZu(); Invalidate(); return; }
        _ibis = new IbisForm(_dunkel);
        _ibis.Setze(_hof, _dunkel);
        // The right edge lines up with the button's right edge, clamped at 0; for example, Left 0,
        // button right edge 1788 and width 400 give x 1388.
        _ibis.Location = new Point(Math.Max(0, Left + _knopf.Right - _ibis.Width), TafelOben(_ibis.Height));   // Kante bündig auf dem Knopf
        _ibis.OnSchliessen += () => { IbisZu(); Invalidate(); };
        _ibis.FormClosed  += (_, _) => { _ibis = null; Invalidate(); };
        _ibis.Show();
        Invalidate();
    }

    /// <summary>
    /// Opens the options panel with the current values; its events send changes back to the bar,
    /// and the Ibis request closes the options panel first.
    /// </summary>
    private void Umschalten()
    {
        if (_offen) { Schliessen(); return; }
        _optionen = new OptionenForm(_dunkel, _sitzCm, _deckung, _uhrQuelle);
        // Kante bündig auf den Knopf
        _optionen.Location = new Point(Math.Max(0, Left + _knopf.Right - _optionen.Width), TafelOben(_optionen.Height));
        _optionen.OnSitzhoehe    += m =>
        {
            // For example, 0.05 m becomes 5 cm.
            _sitzCm = (int)Math.Round(m * 100f);
            OnSitzhoehe?.Invoke(m);
        };
        _optionen.OnDeckung      += p =>
        {
            SetzeDeckung(p);
            // The opacity is applied here first and then passed to other windows as a fraction.
            DeckungFuerAlle?.Invoke(Deckungswert(p));
        };
        _optionen.OnSchliessen   += Schliessen;
        _optionen.OnIbis         += () => { Schliessen(); IbisUmschalten(); };
        _optionen.OnUhrQuelle    += q => { _uhrQuelle = q; Invalidate(); };
        _optionen.Show();
        _offen = true;
        Invalidate();
    }

    private void Schliessen()
    {
        // With no panel open, only _offen is reset and a repaint is requested.
        if (_optionen is not null) { _optionen.Close(); _optionen.Dispose(); _optionen = null; }
        _offen = false;
        Invalidate();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            // Added to the styles WinForms computes, so they take effect when the handle is
            // created; together with ShowWithoutActivation, showing the bar does not take the
            // focus.
            var cp = base.CreateParams;
            cp.ExStyle |= 0x00000020 | 0x08000000;   // WS_EX_TRANSPARENT | WS_EX_NOACTIVATE
            return cp;
        }
    }

    protected override bool ShowWithoutActivation => true;

    protected override void Dispose(bool disposing)
    {
        // Disposes the timer, both panels, the gear window and every font created in the
        // constructor.
        if (disposing)
        {
            _blinken.Dispose();
            _optionen?.Dispose();
            _ibis?.Dispose(); _ibis = null;
            _zahnrad.Dispose();
            _fahrerF.Dispose(); _wert.Dispose(); _label.Dispose(); _schild.Dispose(); _vspF.Dispose();
            _marke.Dispose(); _zeitF.Dispose(); _prozentF.Dispose(); _distF.Dispose(); _stopF.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Win32 calls used for the z-order, visibility, foreground and style checks above.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
    [DllImport("user32.dll")] private static extern IntPtr GetTopWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    // --- Uhr ---
    /// <summary>Spielzeit, oder mit Quelle "host" die Ortszeit des Hosts aus der Atomuhr.</summary>
    internal (string Kopf, string Zeit, bool Gewiss) UhrAnzeige()
        => UhrAnzeige(_uhrQuelle, _uhrzeit, _hostTzMin, Atomuhr.Synchron, Atomuhr.JetztUtc);

    /// <summary>
    /// Static overload for tests. Game time is used unless the source is "host" and an offset is
    /// known; host time is UTC plus offset minutes, for example 12:30 UTC with 120 gives "14:30".
    /// Gewiss is true only for host time with a synchronised clock.
    /// </summary>
    internal static (string Kopf, string Zeit, bool Gewiss) UhrAnzeige(
        string quelle, string spielzeit, int hostTzMin, bool synchron, DateTime jetztUtc)
    {
        if (quelle != "host" || hostTzMin == int.MinValue) return (Loc.T("Uhrzeit"), spielzeit, false);
        var z = jetztUtc.AddMinutes(hostTzMin);
        return (Loc.T("Uhrzeit") + " · " + Loc.T("Host"), z.ToString("HH:mm"), synchron);
    }
}
