/*
 * Draws a borderless, always-on-top tool window that lists either the destination codes or the
 * routes of a Hofdatei.Inhalt on two tabs, all painted by hand in OnPaint. Setze supplies the data
 * and the light or dark palette. Each paint rebuilds the rows through Zeilen, clamps _scroll and
 * stores the tab rectangles that OnMouseDown and OnMouseMove later hit-test, so tab clicks have no
 * effect until the first paint. The fields _routen, _scroll and _hover are shared by painting and
 * mouse handling. A click on the close box only raises OnSchliessen, and Probe renders all four
 * tab and palette views to PNG files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalbeRo;

// Das IBIS-Fenster: die Spiegelung der Ziel- und Zwischenzieltafel. Man sieht
// vor der Fahrt, welche Zielcodes und Routen der Hof fuer den Bus fuehrt, ohne
// in den Dateien nachzuschlagen. Ein Fenster - Zielcodes und Routen sind
// Reiter, kein zweites Programmfenster.
public sealed class IbisForm : Form
{
    /// <summary>
    /// Breite and Hoehe set the window size in pixels. KopfH is the header strip height, and ZeileH
    /// is the row pitch used by layout, the visible-row count and the scroll track.
    /// </summary>
    private const int Breite = 560, Hoehe = 340, KopfH = 30, ZeileH = 24, Rand = 1;

    private readonly Font _kopf   = Px(12);
    private readonly Font _reiter = Px(10);
    private readonly Font _code   = new("Consolas", 11.25f, FontStyle.Bold, GraphicsUnit.Point);
    private readonly Font _text   = Px(12);
    private readonly Font _klein  = Px(9);
    private static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013");
    private Color _grund, _tinte, _regel, _labelF, _zebra;
    private bool _dunkel;
    private Hofdatei.Inhalt? _hof;
    private bool _routen;
    private int _scroll;
    private Rectangle _tabZiele, _tabRouten;
    public event Action? OnSchliessen;

    private Rectangle ZuKnopf => new(Width - 12 - 20, 5, 20, 20);

    public IbisForm(bool dunkel)
    {
        FormBorderStyle = FormBorderStyle.None;   // eigener Kopf in Farbe der Seite
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        DoubleBuffered = true;
        Size = new Size(Breite, Hoehe);
        Palette(dunkel);
    }
    /// <summary>
    /// Converts a pixel size to points at 96 DPI, so Px(12) gives a 9 pt font.
    /// </summary>
    private static Font Px(float px) => new("Segoe UI", px * 72f / 96f, FontStyle.Bold, GraphicsUnit.Point);

    /// <summary>Farben der hellen oder der dunklen Seite setzen.</summary>
    private void Palette(bool dunkel)
    {
        _dunkel = dunkel;
        _grund = dunkel ? ColorTranslator.FromHtml("#16171a") : ColorTranslator.FromHtml("#f7f6f5");
        _tinte = dunkel ? ColorTranslator.FromHtml("#f1efee") : ColorTranslator.FromHtml("#201e1d");
        // Rule colour is the ink colour at alpha 46 (dark) or 36 (light) out of 255, a faint line
        // in either palette.
        _regel = Color.FromArgb(dunkel ? 46 : 36, _tinte);
        _labelF = dunkel ? ColorTranslator.FromHtml("#8f949b") : ColorTranslator.FromHtml("#6f6b69");
        _zebra = Color.FromArgb(dunkel ? 16 : 12, _tinte);
        BackColor = _grund;
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // Adds the no-activate and tool-window extended styles, so clicking the window does not
        // take focus from the foreground application and it stays out of Alt+Tab.
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/; return p; }
    }

    /// <summary>Neue Hof-Datei (oder nur neue Hell/Dunkel-Seite) einspielen.</summary>
    public void Setze(Hofdatei.Inhalt? hof, bool dunkel)
    {
        if (dunkel != _dunkel) Palette(dunkel);
        // Compares by reference: passing the same instance again with only a palette change keeps
        // the scroll position, while a new instance starts at the top.
        if (!ReferenceEquals(hof, _hof)) { _hof = hof; _scroll = 0; }
        Invalidate();
    }

    /// <summary>
    /// Builds a new list on each call from the current tab. Destination codes get an empty line
    /// string, so no line badge is drawn for them. With no data the list is empty.
    /// </summary>
    private List<(string code, string text, string linie)> Zeilen()
    {
        var z = new List<(string, string, string)>();
        if (_hof == null) return z;
        if (_routen) foreach (var r in _hof.Routen) z.Add((r.Code, r.Text, r.Linie));
        else foreach (var ziel in _hof.Ziele) z.Add((ziel.Code, ziel.Text, ""));
        return z;
    }

    /// <summary>
    /// Counts whole rows between the header and the 18 px footer, for example (340 - 30 - 2 - 18) /
    /// 24 = 12 rows at the default size.
    /// </summary>
    private int Sichtbar => (Height - KopfH - 2 - 18) / ZeileH;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(_grund);
        // Kopfzeile abgesetzt, das Kuerzel darin gesperrt
        Flaeche(0, 0, Width, KopfH, _dunkel ? ColorTranslator.FromHtml("#0f1012") : _tinte);
        var schriftKopf = _dunkel ? _tinte : _grund;

        int x = 12, mitte = 15;
        // Gesperrt returns the advance width it drew, so x moves past the "IBIS" label plus a 12
        // px gap.
        x += Gesperrt(g, "IBIS", _kopf, schriftKopf, x, mitte, 2.34f) + 12;
        // Tab rectangles are stored here for hit-testing in the mouse handlers, and each tab
        // starts right after the previous one.
        _tabZiele = Reiter(g, x, mitte, Loc.T("Zielcodes"), !_routen, 0, schriftKopf); x += _tabZiele.Width + 2;
        _tabRouten = Reiter(g, x, mitte, Loc.T("Routen"), _routen, 1, schriftKopf); x += _tabRouten.Width + 12;

        // Dateiname schmal daneben, rechtsbuendig vor dem Schliessknopf
        string hofText = _hof == null ? Loc.T("keine Hof-Datei gefunden")
            : _hof.Name + "  ·  " + _hof.Datei;
        var zuKnopf = ZuKnopf;
        // Space left between the tabs and the close box. It can become small or negative, so the
        // drawn rectangle is at least 20 px wide.
        int breite = zuKnopf.Left - 10 - x;
        TextRenderer.DrawText(g, hofText, _klein, new Rectangle(x, mitte - 7, Math.Max(20, breite), 14),
            Color.FromArgb(190, schriftKopf), TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.NoPadding);

        // Das x im Rechteck
        var xTinte = _hover == 2 ? Akzent : Color.FromArgb(190, schriftKopf);
        // Outlines the 20 px close box with four 2 px bars.
        using (var kreuzPinsel = new SolidBrush(xTinte))
        {
            g.FillRectangle(kreuzPinsel, zuKnopf.X, zuKnopf.Y, zuKnopf.Width, 2);
            g.FillRectangle(kreuzPinsel, zuKnopf.X, zuKnopf.Bottom - 2, zuKnopf.Width, 2);
            g.FillRectangle(kreuzPinsel, zuKnopf.X, zuKnopf.Y, 2, zuKnopf.Height);
            g.FillRectangle(kreuzPinsel, zuKnopf.Right - 2, zuKnopf.Y, 2, zuKnopf.Height);
        }
        // The cross is drawn inside a 10 px square inset 5 px from the box edges.
        SvgPfad.Zeichne(g, "M5 5l14 14 M19 5L5 19",
            new RectangleF(zuKnopf.X + 5, zuKnopf.Y + 5, 10, 10), 3f, xTinte);

        var zeilen = Zeilen();
        var y0 = KopfH + 6;
        // With no rows, a hint is shown and painting returns early, so the footer count is not
        // drawn.
        if (zeilen.Count == 0)
        {
            var hinweis = _hof == null
                ? Loc.T("Für diesen Bus und Hof ist keine Datei zu finden.")
                : Loc.T("Dieser Hof führt hier keine Einträge.");
            TextRenderer.DrawText(g, hinweis, _text,
                new Rectangle(14, y0 + 8, Width - 28, 40), _labelF,
                TextFormatFlags.Default | TextFormatFlags.WordBreak);
            Rahmen(g);
            return;
        }
        else
        {
            // Clamps the offset so the last page stays full. With 20 rows and 12 visible, the
            // offset ranges from 0 to 8.
            _scroll = Math.Clamp(_scroll, 0, Math.Max(0, zeilen.Count - Sichtbar));
            for (int n = 0; n < Sichtbar && _scroll + n < zeilen.Count; n++)
            {
                var (code, text, linie) = zeilen[_scroll + n];
                int zy = y0 + n * ZeileH;
                // Every second visible row gets a translucent band. Parity counts from the top of
                // the view, not from the start of the list.
                if (n % 2 == 1) Flaeche(0, zy, Width, ZeileH, _zebra);

                // Zielcode rechtsbuendig in fester Breite
                int bcode = 58;
                TextRenderer.DrawText(g, code, _code,
                    new Rectangle(10, zy + 3, bcode, 18), Akzent,
                    TextFormatFlags.Right | TextFormatFlags.NoPadding);
                int tx = 10 + bcode + 12;
                // Linien-/Bahnzeile als Schild in der Schriftfarbe
                if (linie.Length > 0)
                {
                    // The badge fits the measured line text plus 10 px, but is never narrower than
                    // 26 px.
                    int blinie = Math.Max(26, TextRenderer.MeasureText(g, linie, _klein,
                        new Size(0, 0), TextFormatFlags.NoPadding).Width + 10);
                    Flaeche(tx, zy + 4, blinie, 16, Color.FromArgb(_dunkel ? 40 : ZeileH, _tinte));
                    TextRenderer.DrawText(g, linie, _klein,
                        new Rectangle(tx, zy + 4, blinie, 16), _tinte,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    tx += blinie + 10;
                }
                TextRenderer.DrawText(g, text, _text,
                    new Rectangle(tx, zy + 3, Width - tx - ZeileH, 18), _tinte,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
            // Schmale Spur rechts, ohne Pfeilknoepfe
            if (zeilen.Count > Sichtbar)
            {
                int spur = Sichtbar * ZeileH;
                // Thumb height is proportional to the visible share, with a minimum of 18 px. With
                // 12 of 20 rows, the track is 288 px and the thumb 288 * 12 / 20 = 172 px. At
                // offset 8 it sits at y0 + 116, ending flush with the track.
                int fnh = Math.Max(18, spur * Sichtbar / zeilen.Count);
                int top = y0 + (spur - fnh) * _scroll / Math.Max(1, zeilen.Count - Sichtbar);
                Flaeche(Width - 6, y0, 3, spur, _regel);
                Flaeche(Width - 6, top, 3, fnh, Akzent);
            }
        }

        // Fußzeile: Zählung links
        var zaehl = string.Format(_routen ? Loc.T("{0} Routen") : Loc.T("{0} Zielcodes"), zeilen.Count);
        Flaeche(0, Height - 18, Width, 1, _regel);
        // The footer text is centred on Height - 9, the middle of the 18 px footer below the rule.
        Gesperrt(g, zaehl.ToUpperInvariant(), _klein, _labelF, 12, Height - 9, 1.2f);

        Rahmen(g);
        return;

        // Local helper that captures g from OnPaint and disposes its brush after each fill.
        void Flaeche(int x, int ay, int w, int h, Color bg)
        { using var pinsel = new SolidBrush(bg); g.FillRectangle(pinsel, x, ay, w, h); }
    }

    /// <summary>
    /// Draws a 1 px border on all four edges in the ink colour at alpha 120.
    /// </summary>
    private void Rahmen(Graphics g)
    {
        // Kante in der Schriftfarbe, damit sich das Fenster vom Hintergrund abhebt
        using var rand = new SolidBrush(Color.FromArgb(120, _tinte));
        g.FillRectangle(rand, 0, 0, Width, 1); g.FillRectangle(rand, 0, Height - 1, Width, 1);
        g.FillRectangle(rand, 0, 0, 1, Height); g.FillRectangle(rand, Width - 1, 0, 1, Height);
    }

    private Rectangle Reiter(Graphics g, int x, int mitte, string text, bool an, int nr, Color kf)
    {
        // An die Beschriftung angepasst: der uebrige Raum im Kopf bleibt leer statt
        // langer, ungleicher Felder um zwei kurze Woerter
        int w = Gesperrt(g, text.ToUpperInvariant(), _reiter, Color.Transparent, 0, 0, 1.4f, true) + 16;
        // Width comes from measuring the spaced capitals with nurMessen, plus 8 px on each side.
        // The text is drawn at x + 8 to match.
        var rect = new Rectangle(x, mitte - 10, w, 20);
        // The active tab is filled with the accent colour and labelled in white. The hover tint
        // applies only to the inactive tab.
        if (an)
        {
            using var pinsel = new SolidBrush(Akzent);
            g.FillRectangle(pinsel, rect);
        }
        else if (_hover == nr)
        {
            // Der Reiter unter dem Zeiger wird leicht hinterlegt
            using var stift = new SolidBrush(Color.FromArgb(40, kf));
            g.FillRectangle(stift, rect);
        }
        Gesperrt(g, text.ToUpperInvariant(), _reiter,
            an ? Color.White : Color.FromArgb(200, kf), x + 8, mitte, 1.4f);
        return rect;
    }

    /// <summary>Text gesperrt zeichnen; mit nurMessen nur die Breite bestimmen.</summary>
    private static int Gesperrt(Graphics g, string t, Font f, Color c, int x, int mitte, float sperrung, bool nurMessen = false)
    {
        // Draws one character at a time, each measured on its own. The advance per character is
        // its width plus the spacing rounded to whole pixels, so 2.34 adds 2 px and 1.4 adds 1 px.
        // The returned width includes the spacing after the last character.
        int a = 0; var t2 = t;
        for (int n = 0; n < t2.Length; n++)
        {
            var s = t2[n].ToString();
            int b = TextRenderer.MeasureText(g, s, f, new Size(0, 0), TextFormatFlags.NoPadding).Width;
            if (!nurMessen)
                TextRenderer.DrawText(g, s, f, new Point(x + a, mitte - f.Height / 2), c,
                    TextFormatFlags.NoPadding);
            a += b + (int)Math.Round((double)sperrung);
        }
        return a;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // A close click raises the event and returns before tab hit-testing and the base handler.
        if (ZuKnopf.Contains(e.Location)) { OnSchliessen?.Invoke(); return; }
        // Switching tabs only happens when the other tab is clicked, and it resets the scroll to
        // the top.
        if (_tabZiele.Contains(e.Location) && _routen) { _routen = false; _scroll = 0; Invalidate(); }
        else if (_tabRouten.Contains(e.Location) && !_routen) { _routen = true; _scroll = 0; Invalidate(); }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Hover index, also compared against tab numbers 0 and 1 in Reiter.
    /// </summary>
    private int _hover = -1;   // -1 keins, 0/1 Reiter, 2 Schliessen
    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The close box is tested first, so it wins if the rectangles ever overlap.
        int n = ZuKnopf.Contains(e.Location) ? 2 : _tabZiele.Contains(e.Location) ? 0 : _tabRouten.Contains(e.Location) ? 1 : -1;
        if (n != _hover) { _hover = n; Invalidate(); }
        base.OnMouseMove(e);
    }
    protected override void OnMouseLeave(EventArgs e) { if (_hover != -1) { _hover = -1; Invalidate(); } base.OnMouseLeave(e); }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        int mehr = Math.Max(0, Zeilen().Count - Sichtbar);
        // Each wheel event moves three rows, whatever the size of Delta. A positive Delta (wheel
        // away from the user) scrolls toward the top.
        int n = Math.Clamp(_scroll - Math.Sign(e.Delta) * 3, 0, mehr);
        if (n != _scroll) { _scroll = n; Invalidate(); }
        base.OnMouseWheel(e);
    }

    protected override void Dispose(bool disposing)
    {
        // Releases the five fonts created per instance. Akzent is only a colour and holds nothing
        // to dispose.
        if (disposing) { _kopf.Dispose(); _reiter.Dispose(); _code.Dispose(); _text.Dispose(); _klein.Dispose(); }
        base.Dispose(disposing);
    }
    // Schalter für den Selbsttest: Koordinaten und Klick, ohne das Fenster zu zeigen
    internal Rectangle ProbeZuKnopf => ZuKnopf;
    internal Rectangle ProbeReiterRouten => _tabRouten;
    /// <summary>
    /// Calls OnMouseDown directly with a left click, so the close and tab logic can be exercised
    /// without showing the window.
    /// </summary>
    internal void ProbeKlick(Point p) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));

    /// <summary>Selbsttest: die Hof-Datei in allen vier Ansichten als Bild ablegen.</summary>
    public static int Probe(string hofDatei, string bild)
    {
        // A null result from Auswerten ends the self-test with exit code 1.
        var hof = Hofdatei.Auswerten(hofDatei);
        if (hof == null)
        {
            Console.WriteLine("Hof-Datei nicht lesbar: " + hofDatei);
            return 1;
        }
        Console.WriteLine($"Hof \"{hof.Name}\": {hof.Ziele.Count} Zielcodes, {hof.Routen.Count} Routen");
        foreach (var routen in new[] { false, true })
            foreach (var dunkel in new[] { false, true })
            {
                using var form = new IbisForm(dunkel);
                form.Setze(hof, dunkel);
                // Sets the tab field directly, bypassing a click. The scroll stays at 0 after
                // Setze.
                form._routen = routen;
                using var bmp = new Bitmap(form.Width, form.Height);
                // DrawToBitmap runs the paint path into the bitmap without showing the window.
                form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                // For example, "out.png" becomes "out_ziele_hell.png". Every ".png" in the path is
                // removed before the suffix is added.
                string pfad = bild.Replace(".png", "") + (routen ? "_routen" : "_ziele") + (dunkel ? "_dunkel" : "_hell") + ".png";
                bmp.Save(pfad, ImageFormat.Png);
                Console.WriteLine("  " + pfad);
            }
        return 0;
    }
}
