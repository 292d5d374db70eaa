/*
 * Shows a borderless, topmost popup that never takes focus, placed under a given bar rectangle. It
 * carries two kinds of text: a timed message from Zeige, which sets the deadline _bis, and a
 * lasting message from Dauer, kept in _dauer. _bis == DateTime.MinValue is the shared flag for "no
 * timed message running". Dauer and DauerAus check it so that a running message stays in front. A
 * 500 ms timer calls Takt, which clears the deadline once it passes and then falls back to the
 * lasting text or hides the window. Setzen is the single place that measures, resizes, positions
 * and shows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

// Die Meldung unter der Kopfleiste: eine Nachricht steht eine Weile und geht dann von selbst.
// Daneben gibt es eine Dauermeldung (die laufende Fahrkartenkontrolle), die bleibt, bis sie
// ausgeschaltet wird - eine neue Nachricht legt sich fuer ihre Zeit darueber.
public sealed class MeldungForm : Form
{
    /// <summary>So lange steht eine Nachricht.</summary>
    internal static readonly TimeSpan Anzeige = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Breite is the fixed width, KopfH the height of the title band, and Rand serves as both the
    /// side inset and the bottom padding.
    /// </summary>
    const int Breite = 460, KopfH = 30, Rand = 14;

    /// <summary>
    /// Both fonts belong to this form and are disposed in Dispose.
    /// </summary>
    private readonly Font _titel = Th.Semi(10f), _text = Th.UI(10f);
    /// <summary>
    /// The timer only polls; the deadline lives in _bis, so a message may stand up to about 500 ms
    /// longer than Anzeige.
    /// </summary>
    private readonly Timer _uhr = new() { Interval = 500 };
    private string _titelZeile = "", _textZeile = "";
    /// <summary>
    /// Null means no lasting message; when set, both strings have null already replaced by "".
    /// </summary>
    private (string titel, string text)? _dauer;
    /// <summary>
    /// MinValue is the sentinel for "no timed message"; every method that decides between showing
    /// and hiding tests for it.
    /// </summary>
    private DateTime _bis = DateTime.MinValue;

    public MeldungForm()
    {
        // With UserPaint and double buffering all drawing happens in OnPaint, and ResizeRedraw
        // repaints whenever Setzen changes Size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Th.Card;
        // Only a starting size; Setzen recomputes it from the text.
        Size = new Size(Breite, KopfH + 40);
        // The timer passes the real UTC time, while Probe calls Takt with chosen times so its
        // cases do not depend on the timer.
        _uhr.Tick += (_, _) => Takt(DateTime.UtcNow);
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/; return p; }
    }

    /// <summary>Eine Nachricht fuer die Anzeigedauer zeigen.</summary>
    public void Zeige(string titel, string text, Rectangle leiste) => Zeige(titel, text, leiste, DateTime.UtcNow);

    /// <summary>
    /// A new message replaces any running one and restarts the full duration, whether or not a
    /// lasting message is set.
    /// </summary>
    internal void Zeige(string titel, string text, Rectangle leiste, DateTime jetzt)
    {
        // For example, jetzt = 12:00:00 gives _bis = 12:00:10; Takt at 12:00:09 keeps the message,
        // and Takt at 12:00:10 ends it because the check is jetzt < _bis.
        _bis = jetzt + Anzeige;
        Setzen(titel, text, leiste);
    }

    /// <summary>Die Dauermeldung setzen; sie steht, bis DauerAus kommt. Eine laufende Nachricht bleibt vorn.</summary>
    public void Dauer(string titel, string text, Rectangle leiste)
    {
        // Stored even while a timed message is on screen, so that Takt can return to it
        // afterwards.
        _dauer = (titel ?? "", text ?? "");
        // Drawn at once only when no timed message is running; otherwise it waits behind that
        // message.
        if (_bis == DateTime.MinValue) Setzen(titel, text, leiste);
    }

    /// <summary>Die Dauermeldung ausschalten; ohne laufende Nachricht geht das Fenster weg.</summary>
    public void DauerAus()
    {
        // Nothing to switch off, so the window is not hidden by mistake.
        if (_dauer == null) return;
        _dauer = null;
        // While a timed message runs the window stays; Takt hides it later because _dauer is now
        // null.
        if (_bis == DateTime.MinValue) Verbergen();
    }

    // Die Nachricht ist abgelaufen: zurueck zur Dauermeldung, sonst weg
    internal void Takt(DateTime jetzt)
    {
        // Runs on every tick and returns early when no timed message exists or it has not expired
        // yet.
        if (_bis == DateTime.MinValue || jetzt < _bis) return;
        _bis = DateTime.MinValue;
        // Null for the bar keeps the current Location, so the lasting message reappears where the
        // window already is.
        if (_dauer is { } d) Setzen(d.titel, d.text, null);
        else Verbergen();
    }

    void Setzen(string titel, string text, Rectangle? leiste)
    {
        (_titelZeile, _textZeile) = (titel ?? "", text ?? "");
        // The height is measured with word wrap at the inner width Breite - 2 * Rand and unlimited
        // height, so a longer text makes the window taller.
        int textH = TextRenderer.MeasureText(_textZeile, _text, new Size(Breite - 2 * Rand, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        // The total height is the title band plus the wrapped text plus the bottom margin.
        Size = new Size(Breite, KopfH + textH + Rand);
        // Mittig unter die Leiste (bei der Rueckkehr zur Dauermeldung bleibt es, wo es ist)
        if (leiste is { } l)
            Location = new Point(Math.Max(l.X, l.X + (l.Width - Width) / 2), l.Bottom);
        // The timer also runs when only the lasting message is shown; Takt then returns early on
        // each tick.
        _uhr.Start();
        // Show is called only when hidden; Invalidate repaints the new text even when the size did
        // not change.
        if (!Visible) Show();
        Invalidate();
    }

    /// <summary>
    /// The timer is stopped so that a hidden window does not keep ticking.
    /// </summary>
    void Verbergen()
    {
        _uhr.Stop();
        Hide();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Th.Card);
        // A 4-pixel accent strip runs down the full height at the left edge.
        using (var akzent = new SolidBrush(Th.Accent)) g.FillRectangle(akzent, 0, 0, 4, Height);
        // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
        using (var rand = new Pen(Th.Line)) g.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
        // The title is a single line starting 8 px down in the title band, cut with an ellipsis
        // when too long.
        TextRenderer.DrawText(g, _titelZeile, _titel, new Rectangle(Rand, 8, Width - 2 * Rand, KopfH - 8),
            Th.Accent, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        // The text wraps at the same width used for measuring in Setzen, so the measured height
        // fits.
        TextRenderer.DrawText(g, _textZeile, _text, new Rectangle(Rand, KopfH, Width - 2 * Rand, Height - KopfH),
            Th.Text, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the timer and both fonts created in the field initialisers.
        if (disposing) { _uhr.Dispose(); _titel.Dispose(); _text.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>Selbsttest: wann die Meldung steht, wann sie geht und wo sie sitzt.
    /// Gibt 0 zurueck, wenn alle Faelle stimmen, sonst 1.</summary>
    public static int Probe()
    {
        Console.WriteLine("Meldung unter der Kopfleiste - Selbsttest");
        int schlecht = 0;
        // Counts each failed case and prints one line per case.
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}");
        }

        // The bar is 900 wide at X 200, so its centre is at 650.
        var leiste = new Rectangle(200, 0, 900, 60);
        var t0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        using var m = new MeldungForm();
        m.Zeige("Leitstelle", "Bitte an der naechsten Haltestelle warten.", leiste, t0);
        Pruefe(m.Visible && m._textZeile.StartsWith("Bitte"), "eine Nachricht erscheint");
        // One pixel of tolerance covers the integer division in the centring.
        Pruefe(m.Top == leiste.Bottom && Math.Abs(m.Left + m.Width / 2 - (leiste.X + leiste.Width / 2)) <= 1,
               "sie sitzt mittig unter der Leiste");
        // One second before the deadline.
        m.Takt(t0 + Anzeige - TimeSpan.FromSeconds(1));
        Pruefe(m.Visible, "vor Ablauf steht sie noch");
        // Exactly at the deadline the message ends, because the comparison in Takt is strict.
        m.Takt(t0 + Anzeige);
        Pruefe(!m.Visible, "nach Ablauf geht sie von selbst");

        int kurz = m.Height;
        // The sentence repeated 12 times forces many wrapped lines; t0 again gives a fresh
        // deadline at t0 + Anzeige.
        m.Zeige("Leitstelle", string.Join(" ", System.Linq.Enumerable.Repeat("Ein langer Satz der Leitstelle.", 12)), leiste, t0);
        Pruefe(m.Height > kurz, "ein langer Text macht sie hoeher");

        // Dauer arrives while a timed message is running.
        m.Dauer("Fahrkartenkontrolle", "Die Kontrolle ist an Bord.", leiste);
        Pruefe(m._textZeile.StartsWith("Ein langer"), "die Dauermeldung draengt eine laufende Nachricht nicht weg");
        m.Takt(t0 + Anzeige);
        Pruefe(m.Visible && m._titelZeile == "Fahrkartenkontrolle", "nach der Nachricht kommt die Dauermeldung zurueck");
        m.Takt(t0 + Anzeige + Anzeige);
        Pruefe(m.Visible, "die Dauermeldung laeuft nicht ab");
        // This message ends at t0 + 2 * Anzeige, the time of the Takt call below.
        m.Zeige("Leitstelle", "Kurz dazwischen.", leiste, t0 + Anzeige);
        m.DauerAus();
        Pruefe(m.Visible && m._textZeile == "Kurz dazwischen.", "DauerAus laesst eine laufende Nachricht stehen");
        m.Takt(t0 + Anzeige + Anzeige);
        Pruefe(!m.Visible, "danach ist nichts mehr zu zeigen");
        m.Dauer("Fahrkartenkontrolle", "Die Kontrolle ist an Bord.", leiste);
        Pruefe(m.Visible, "die Dauermeldung allein erscheint sofort");
        m.DauerAus();
        Pruefe(!m.Visible, "DauerAus ohne Nachricht: weg");

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        // The return value becomes the exit code: 0 when every case passed.
        return schlecht == 0 ? 0 : 1;
    }
}
