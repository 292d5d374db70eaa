/*
 * Shows a borderless, always-on-top banner at the start of a duty with the line, the run number
 * and the destination, and raises OnSchliessen when its bottom strip is clicked. Setze stores the
 * three values and repaints only when one of them changed, and UnterDieLeiste centres the form
 * below a given rectangle. OnPaint draws everything from the stored strings and also recomputes
 * _rZu, the close-strip rectangle that the mouse handlers hit-test, so hover and clicks do nothing
 * until the first paint. Sperr draws letter-spaced text one character at a time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace JalbeRo;

public sealed class DienstBeginnForm : Form
{
    public event System.Action? OnSchliessen;
    private readonly Font _klein, _titel, _label, _wert, _knopf;
    private Rectangle _rZu;
    private bool _hover;
    /// <summary>
    /// Total height is 40 + 46 + 40 = 126 px: the header covers 0–40, the field row 40–86 and the
    /// close strip 86–126.
    /// </summary>
    const int Breite = 620, KopfH = 40, StatH = 46, AktH = 40;
    static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013"),
                          Dunkel = ColorTranslator.FromHtml("#2b2b2e");

    private string _umlauf = "";
    private string _linie = "";
    private string _ziel = "";

    public DienstBeginnForm()
    {
        // With UserPaint and double buffering, OnPaint alone draws the whole surface, and
        // ResizeRedraw repaints it after a size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Akzent;
        _klein = Px(9); _titel = Px(22); _label = Px(9); _wert = Px(14); _knopf = Px(11);
        Size = new Size(Breite, KopfH + StatH + AktH);
    }

    // Segoe UI fett, die Groesse in Pixeln
    private static Font Px(float px) => new Font("Segoe UI", px * 72f / 96f, FontStyle.Bold, GraphicsUnit.Pixel);

    public void Setze(string umlauf, string linie, string ziel)
    {
        // Null arguments become empty strings, which OnPaint shows as "—".
        var (u, l, z) = (umlauf ?? "", linie ?? "", ziel ?? "");
        // Repeated calls with the same data cause no repaint.
        if (u == _umlauf && l == _linie && z == _ziel) return;
        (_umlauf, _linie, _ziel) = (u, l, z);
        Invalidate();
    }

    // Mittig unter die Leiste
    public void UnterDieLeiste(Rectangle leiste)
    {
        // Example: a bar at X 100 with width 1000 gives 100 + (1000 − 620) / 2 = 290. A bar
        // narrower than the form would give an x left of the bar, so Math.Max pins the left edge
        // to the bar's left edge.
        int x = leiste.X + (leiste.Width - Width) / 2;
        Location = new Point(Math.Max(leiste.X, x), leiste.Bottom);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Akzent);
        using var weiss = new SolidBrush(Color.White);
        // Kopf: Beschriftung links, Linie und Kurs daneben
        int x = 18, mitte = KopfH / 2;
        // Sperr returns the advance of the label, so the title starts 14 px after it.
        int nach = Sperr(g, Loc.T("Dienst").ToUpperInvariant(), _klein,
            Color.FromArgb(205, 255, 255, 255), x, mitte, 2);
        // With line "12" and run "3" this reads "Linie 12 · Kurs 3" (using the Loc texts). Without
        // a line only the Kurs part remains, and a missing run shows "—".
        string kurs = (_linie.Length > 0 ? Loc.T("Linie") + " " + _linie + " · " : "") + Loc.T("Kurs") + " " +
                      (_umlauf.Length > 0 ? _umlauf : "—");
        // The box ends 12 px before the right edge, and EndEllipsis cuts longer text.
        TextRenderer.DrawText(g, kurs, _titel,
            new Rectangle(x + nach + 14, mitte - _titel.Height / 2, Width - (x + nach + 14) - 12,
                          _titel.Height + 2),
            Color.White, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        g.FillRectangle(weiss, 0, KopfH - 2, Width, 2);
        var felder = new[]
        {
            (Loc.T("Linie"), _linie.Length > 0 ? _linie : "—"),
            (Loc.T("Kurs"),  _umlauf.Length > 0 ? _umlauf : "—"),
            (Loc.T("Ziel"),  _ziel.Length > 0 ? _ziel : "—"),
        };
        // Example: 620 / 3 = 206, so the fields start at 0, 206 and 412, and the last one takes
        // the remaining 208 px so that the integer-division remainder is not lost.
        int fw = Width / 3;
        for (int i = 0; i < 3; i++)
        {
            // Two pixels are held back for the separator line.
            int fx = i * fw, wI = (i == 2 ? Width - fx : fw) - 2;
            Sperr(g, felder[i].Item1.ToUpperInvariant(), _label,
                Color.FromArgb(190, 255, 255, 255), fx + 18, KopfH + 14, 2);
            TextRenderer.DrawText(g, felder[i].Item2, _wert,
                new Rectangle(fx + 18, KopfH + 22, wI - 24, _wert.Height + 2), Color.White,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            // Only the first two fields get a separator on their right edge.
            if (i < 2) g.FillRectangle(weiss, fx + fw - 2, KopfH, 2, StatH);
        }
        g.FillRectangle(weiss, 0, KopfH + StatH - 2, Width, 2);
        // Schließen
        int zy = KopfH + StatH;
        // Full width below the field row, 126 − 86 = 40 px high, recomputed on every paint.
        _rZu = new Rectangle(0, zy, Width, Height - zy);
        using (var b = new SolidBrush(_hover ? Color.FromArgb(70, 70, 74) : Dunkel))
            g.FillRectangle(b, _rZu);
        int my = zy + _rZu.Height / 2;
        SvgPfad.Zeichne(g, "M6 6l12 12 M18 6L6 18", new RectangleF(18, my - 7, 14, 14), 2.6f, Color.White);
        Sperr(g, Loc.T("Schließen").ToUpperInvariant(), _knopf, Color.White, 42, my, 1);
    }

    /// <summary>
    /// Draws each character on its own, measured with NoPadding, and adds sperrung pixels after it.
    /// The return value is the total advance including the trailing gap. Example: "AB" with widths
    /// 7 and 8 and a gap of 2 returns 19.
    /// </summary>
    private static int Sperr(Graphics g, string t, Font f, Color c, int x, int mitte, int sperrung)
    {
        int nach = 0;
        foreach (char ch in t)
        {
            string z = ch.ToString();
            int b = TextRenderer.MeasureText(g, z, f, Size.Empty,
                TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g, z, f, new Point(x + nach, mitte - f.Height / 2), c,
                TextFormatFlags.NoPadding);
            nach += b + sperrung;
        }
        return nach;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool h = _rZu.Contains(e.Location);
        // Repaints only when the hover state flips.
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        // OnMouseMove no longer fires once the pointer is outside, so hover has to be cleared
        // here.
        if (_hover) { _hover = false; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The event fires on mouse-down, and clicks outside the strip are ignored.
        if (_rZu.Contains(e.Location)) OnSchliessen?.Invoke();
        base.OnMouseDown(e);
    }

    // Das Fenster selbst darf nie den Fokus bekommen
    protected override bool ShowWithoutActivation => true;
    protected override void Dispose(bool disposing)
    {
        // The fonts created in the constructor belong to the form.
        if (disposing) { _klein.Dispose(); _titel.Dispose(); _label.Dispose();
                         _wert.Dispose(); _knopf.Dispose(); }
        base.Dispose(disposing);
    }
}
