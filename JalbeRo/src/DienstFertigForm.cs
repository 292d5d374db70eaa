/*
 * Shows a banner after a finished duty with the run, the line, the XP, the tickets, an optional
 * daily-goal row and three buttons that raise OnNaechster, OnFreieFahrt or OnOmsiBeenden. The data
 * arrives in pieces through Setze, SetzeFahrscheine, XpNachtragen and SetzeZiel. Each of these
 * repaints only on a change, and SetzeZiel also resizes the form through HoeheSetzen when the goal
 * row appears or disappears. OnPaint lays out the rows from top to bottom and recomputes the
 * button rectangles that OnMouseMove and OnMouseDown hit-test, so the buttons react only after the
 * first paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

// Der Banner nach einem fertigen Dienst.
public sealed class DienstFertigForm : Form
{
    public event System.Action? OnNaechster;
    public event System.Action? OnFreieFahrt;
    public event System.Action? OnOmsiBeenden;

    private readonly Font _klein, _titel, _label, _wert, _knopfGross, _knopfKlein;
    private Rectangle _rNaechster, _rFrei, _rEnde;
    private const int Breite = 620;
    private const float S = 1f;    // 1 inhaltliche Pixel zu 1 Bildschirm-Pixel
    /// <summary>
    /// Rounds entwurf × S; with S at 1 it returns its argument unchanged.
    /// </summary>
    private static int M(int entwurf) => (int)Math.Round(entwurf * S);
    /// <summary>
    /// The height is 40 + 46 + 44 = 130 px, or 164 px when the 34-px goal row is shown.
    /// </summary>
    const int KopfH = 40, StatH = 46, AktH = 44, ZielH = 34;

    static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013"),
                          Gruen = ColorTranslator.FromHtml("#1f8a4c"),
                          Blau = ColorTranslator.FromHtml("#1b52d1"),
                          Dunkel = ColorTranslator.FromHtml("#2b2b2e");

    private string _umlauf = "";
    private string _linie = "";
    /// <summary>
    /// Never empty, because Setze and XpNachtragen both map an empty value to "—".
    /// </summary>
    private string _xp = "—";
    private string _naechste = "";
    // Die Fahrscheine des Dienstes - "—" solange nichts gemeldet ist
    private string _scheine = "—";
    // Das Tagesziel - die Flaeche waechst nur um diese eine Reihe, der Rest steht
    private string _ziel = "";
    private string _zielStand = "";
    private string _serie = "";
    private bool _zielGeschafft;
    /// <summary>
    /// -1 means no button is under the pointer.
    /// </summary>
    private int _hover = -1;    // 0 naechster Dienst, 1 freie Fahrt, 2 Spiel beenden

    public DienstFertigForm()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Akzent;
        _klein = Px(9); _titel = Px(22); _label = Px(9); _wert = Px(14);
        _knopfGross = Px(11); _knopfKlein = Px(11);
        // _ziel is still empty here, so the form starts at 620 × 130.
        HoeheSetzen();
    }

    // Segoe UI fett, die Groesse in Pixeln
    static Font Px(float px) => new Font("Segoe UI", px * 72f / 96f, FontStyle.Bold, GraphicsUnit.Pixel);

    // Eine Reihe mehr nur wenn ein Tagesziel gesetzt ist
    int ZielHoehe => _ziel.Length > 0 ? M(ZielH) : 0;

    /// <summary>Fester Teil, geänderte Teile werden einzeln nachgereicht.</summary>
    public void Setze(string umlauf, string linie, string xp, string naechste)
    {
        var (u, l, x, n) = (umlauf ?? "", linie ?? "", xp ?? "", naechste ?? "");
        // The XP is compared in its stored form, so an empty value matches a stored "—" and causes
        // no repaint.
        if (u == _umlauf && l == _linie && n == _naechste && (x.Length == 0 ? "—" : x) == _xp) return;
        (_umlauf, _linie, _naechste) = (u, l, n);
        _xp = x.Length > 0 ? x : "—";
        Invalidate();
    }

    // Die Fahrscheine des Dienstes - einzeln nachgereicht
    public void SetzeFahrscheine(int scheine, long cent, bool moeglich)
    {
        // Example: 3 tickets and 1250 cent give "3 · 12.50 €", with the decimal separator taken
        // from the current culture. Without a till the Loc text is shown whatever the counts are,
        // and zero tickets with zero cent give "0".
        string s = !moeglich ? Loc.T("keine Kasse")
                 : scheine == 0 && cent == 0 ? "0"
                 : scheine + " · " + (cent / 100.0).ToString("0.00") + " €";
        if (s == _scheine) return;
        _scheine = s;
        Invalidate();
    }

    // Der XP-Stand kommt einzeln nach
    public void XpNachtragen(string xp)
    {
        // A null or empty value becomes "—".
        string x = (xp ?? "").Length > 0 ? xp : "—";
        if (x == _xp) return;
        _xp = x;
        Invalidate();
    }

    // Das Tagesziel - der Stand kommt fertig formatiert
    public void SetzeZiel(string titel, string stand, bool geschafft, string serie)
    {
        var (t, s, se) = (titel ?? "", stand ?? "", serie ?? "");
        if (t == _ziel && s == _zielStand && geschafft == _zielGeschafft && se == _serie) return;
        // Records whether the row was shown before, so a change of text alone never resizes the
        // form.
        bool sonstHoehe = _ziel.Length > 0;
        (_ziel, _zielStand, _zielGeschafft, _serie) = (t, s, geschafft, se);
        if (sonstHoehe != _ziel.Length > 0) HoeheSetzen();    // die Hoehe aendert sich nur mit der Reihe
        Invalidate();
    }

    void HoeheSetzen() => Size = new Size(M(Breite), M(KopfH + StatH + AktH) + ZielHoehe);
    // Mittig unter die Leiste
    public void UnterDieLeiste(Rectangle leiste)
    {
        // If the bar is narrower than the form, the left edges line up instead of the form
        // sticking out to the left.
        int x = leiste.X + (leiste.Width - Width) / 2;
        Location = new Point(Math.Max(leiste.X, x), leiste.Bottom);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Akzent);

        int kopfH = M(KopfH), statH = M(StatH);
        using var weiss = new SolidBrush(Color.White);
        // Kopf: Beschriftung links, Titel daneben
        int x = M(18), mitte = kopfH / 2;
        int nachLabel = Sperr(g, Loc.T("Dienst").ToUpperInvariant(), _klein,
                              Color.FromArgb(205, 255, 255, 255), x, mitte, M(2));
        // The title has no width limit and no ellipsis.
        TextRenderer.DrawText(g, Loc.T("Abgeschlossen"), _titel,
                              new Point(x + nachLabel + M(14), mitte - _titel.Height / 2),
                              Color.White, TextFormatFlags.NoPadding);
        g.FillRectangle(weiss, 0, kopfH - M(2), Width, M(2));

        // Die vier Fakten mit Trennlinie dazwischen
        var fakten = new[]
        {
            (Loc.T("Umlauf"),   _umlauf.Length > 0 ? _umlauf : "—"),
            (Loc.T("Linie"),    _linie.Length > 0  ? _linie  : "—"),
            (Loc.T("Erhalten"), _xp),
            (Loc.T(""),         _scheine),
        };
        // Four facts: 620 / 4 = 155 px each, and the last one gets 620 − 465 = 155. The same fw
        // also places the buttons further down.
        int fw = Width / fakten.Length;
        for (int i = 0; i < fakten.Length; i++)
        {
            // Two pixels of each field are held back for the separator.
            int fx = i * fw, fob = (i == fakten.Length - 1 ? Width - fx : fw) - M(2);
            Sperr(g, fakten[i].Item1.ToUpperInvariant(), _label,
                  Color.FromArgb(190, 255, 255, 255), fx + M(18), kopfH + M(14), M(2));
            TextRenderer.DrawText(g, fakten[i].Item2, _wert,
                                  new Rectangle(fx + M(18), kopfH + M(22), fob - M(24), _wert.Height + M(2)),
                                  Color.White, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (i < fakten.Length - 1) g.FillRectangle(weiss, fx + fw - M(2), kopfH, M(2), statH);
        }
        g.FillRectangle(weiss, 0, kopfH + statH - M(2), Width, M(2));

        // Das Tagesziel - grün mit Häkchen wenn es geschafft ist, dazu die Serie rechts
        int zielH = ZielHoehe;
        // The goal row sits between the facts and the buttons and pushes the buttons down by 34
        // px.
        if (zielH > 0)
        {
            // When the goal is not reached, a translucent dark overlay goes over the accent
            // background.
            using (var b = new SolidBrush(_zielGeschafft ? Gruen : Color.FromArgb(28, 0, 0, 0)))
                g.FillRectangle(b, 0, kopfH + statH, Width, zielH);
            int zmitte = kopfH + statH + zielH / 2;
            int zx = M(18);
            // The check mark moves the label 20 px to the right.
            if (_zielGeschafft)
            {
                SvgPfad.Zeichne(g, "M5 12l5 5 9-10", new RectangleF(zx, zmitte - M(7), M(14), M(14)),
                                2.8f, Color.White);
                zx += M(20);
            }
            int nach = Sperr(g, Loc.T("Tagesziel").ToUpperInvariant(), _label,
                             Color.FromArgb(205, 255, 255, 255), zx, zmitte, M(2));
            string ziel = _ziel + (_zielStand.Length > 0 ? " · " + _zielStand : "");
            // Space kept free on the right so the goal text's ellipsis stops before the streak:
            // the streak width plus 30 px, or 18 px without a streak. Example: a streak 40 px wide
            // reserves 70 px.
            int serieB = _serie.Length > 0
                ? TextRenderer.MeasureText(g, _serie, _klein, Size.Empty,
                      TextFormatFlags.NoPadding).Width + M(30) : M(18);
            TextRenderer.DrawText(g, ziel, _wert,
                new Rectangle(zx + nach + M(12), zmitte - _wert.Height / 2,
                              Width - (zx + nach + M(12)) - serieB, _wert.Height + M(2)),
                Color.White, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
            if (_serie.Length > 0)
            {
                int sb = TextRenderer.MeasureText(g, _serie, _klein, Size.Empty,
                    TextFormatFlags.NoPadding).Width;
                // Right-aligned, 18 px from the edge.
                TextRenderer.DrawText(g, _serie, _klein,
                    new Point(Width - M(18) - sb, zmitte - _klein.Height / 2),
                    Color.FromArgb(205, 255, 255, 255),
                    TextFormatFlags.NoPadding);
            }
            g.FillRectangle(weiss, 0, kopfH + statH + zielH - M(2), Width, M(2));
        }
        // y0 is 86 without the goal row and 120 with it, and the remaining 44 px are for the
        // buttons.
        int y0 = kopfH + statH + zielH, hoehe = Height - y0;
        // With fw = 155 the buttons cover 0–155, 155–310 and 310–620, the last one taking the rest
        // of the width.
        _rNaechster = new Rectangle(0, y0, fw, hoehe);
        _rFrei      = new Rectangle(fw, y0, fw, hoehe);
        _rEnde      = new Rectangle(2 * fw, y0, Width - 2 * fw, hoehe);
        // Only the free-ride button passes a nonzero raeder, so only it gets wheels.
        Knopf(g, _rNaechster, Gruen, 0, Loc.T("Nächster Dienst"),
              _naechste.Length > 0 ? _naechste : Loc.T("nichts eingeteilt"), "M5 5l8 7-8 7 M18 5v14", 0);
        Knopf(g, _rFrei, Blau, 1, Loc.T("Freie Fahrt"), Loc.T("Ohne Fahrplan weiter"), "M4 17V7h11l5 5v5", 2);
        Knopf(g, _rEnde, Dunkel, 2, Loc.T("OMSI beenden"), Loc.T("Spiel schließen"), "M12 3v9 M6.5 6.5a8 8 0 1 0 11 0", 0);
        g.FillRectangle(weiss, fw - M(2), y0, M(2), hoehe);
        g.FillRectangle(weiss, 2 * fw - M(2), y0, M(2), hoehe);
    }

    /// <summary>
    /// Fills the button, lightened by 18 % when its nr is the hovered index. It puts a 15-px icon
    /// 14 px from the left, centred vertically, with the spaced upper text above the middle and the
    /// lower text below it, cut with an ellipsis before the right edge.
    /// </summary>
    void Knopf(Graphics g, Rectangle r, Color grund, int nr, string oben, string unten, string pfad, int raeder)
    {
        using (var b = new SolidBrush(_hover == nr ? Heller(grund, 0.18) : grund))
            g.FillRectangle(b, r);
        int ix = r.X + M(14), iy = r.Y + r.Height / 2, s = M(15);
        SvgPfad.Zeichne(g, pfad, new RectangleF(ix, iy - s / 2f, s, s), 2.6f, Color.White);
        // Any positive value draws exactly two circles.
        if (raeder > 0)    // der Bus bekommt zwei Raeder
        {
            // k scales a 24-unit grid to the icon size: with s = 15, k = 0.625, so the circles sit
            // 3.75 and 9.375 px in and are 2.5 px wide.
            float k = s / 24f;
            // The old mode is restored afterwards so antialiasing does not carry over to later
            // drawing.
            var alt = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new Pen(Color.White, 2.6f * k);
            float sy = iy - s / 2f;
            g.DrawEllipse(pen, ix + 6f * k, sy + 15f * k, 4f * k, 4f * k);
            g.DrawEllipse(pen, ix + 15f * k, sy + 15f * k, 4f * k, 4f * k);
            g.SmoothingMode = alt;
        }
        int tx = ix + s + M(9);
        Sperr(g, oben.ToUpperInvariant(), _knopfGross, Color.White, tx, iy - M(9), M(1));
        TextRenderer.DrawText(g, unten, _knopfKlein,
                              new Rectangle(tx, iy + M(1), r.Width - (tx - r.X) - M(12), _knopfKlein.Height + M(2)),
                              Color.FromArgb(215, 255, 255, 255),
                              TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Moves each colour channel the fraction t of the way toward 255 and keeps alpha. Example with
    /// t = 0.18: 0 becomes round(45.9) = 46, and 200 becomes round(209.9) = 210.
    /// </summary>
    static Color Heller(Color c, double t)
        => Color.FromArgb(c.A, (int)Math.Round(c.R + (255 - c.R) * t),
                               (int)Math.Round(c.G + (255 - c.G) * t),
                               (int)Math.Round(c.B + (255 - c.B) * t));

    /// <summary>
    /// Same letter-spacing routine as in the start banner. It returns the total advance, including
    /// the gap after the last character.
    /// </summary>
    static int Sperr(Graphics g, string t, Font f, Color c, int x, int mitte, int sperrung)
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
        // The rectangles do not overlap, so at most one index matches.
        int h = _rNaechster.Contains(e.Location) ? 0 : _rFrei.Contains(e.Location) ? 1 :
                _rEnde.Contains(e.Location) ? 2 : -1;
        if (h != _hover) { _hover = h; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        if (_hover != -1) { _hover = -1; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // The else-if chain raises at most one event per click.
        if (_rNaechster.Contains(e.Location)) OnNaechster?.Invoke();
        else if (_rFrei.Contains(e.Location)) OnFreieFahrt?.Invoke();
        else if (_rEnde.Contains(e.Location)) OnOmsiBeenden?.Invoke();
        base.OnMouseDown(e);
    }

    // Das Fenster selbst darf nie den Fokus bekommen
    protected override bool ShowWithoutActivation => true;
    protected override void Dispose(bool disposing)
    {
        // All six fonts from the constructor are released.
        if (disposing) { _klein.Dispose(); _titel.Dispose(); _label.Dispose(); _wert.Dispose();
                         _knopfGross.Dispose(); _knopfKlein.Dispose(); }
        base.Dispose(disposing);
    }
}
