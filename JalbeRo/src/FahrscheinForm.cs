/*
 * Shows the most recently sold ticket as a borderless, always-on-top card that never takes focus:
 * its kind on the left and its price on the right, in light or dark colours. The constructor picks
 * the palette from the "overlay_dunkel" setting, and Palette can switch it later. Setze stores the
 * name and the amount in cents, ObenMittig places the card below a given rectangle, and OnPaint
 * draws only from these stored fields. A change of colour or data triggers a repaint through
 * Invalidate.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

// Der zuletzt verkaufte Fahrschein als kleine Karte oben mittig an der Kopfleiste:
// Art des Scheins links, der Preis rechts, hell oder dunkel wie die Leiste.
public sealed class FahrscheinForm : Form
{
    const int Breite = 320, Hoehe = 78, Rand = 14;
    private readonly Font _label = Th.Semi(7.5f), _name = Th.Semi(13f), _preis = Th.Semi(15f);
    private Color _grund, _tinte, _blass, _linie;
    private static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013");
    private string _nameText = "";
    /// <summary>
    /// Starts at -1, so the price shows "—" until Setze is called. Any amount of zero or less is
    /// drawn the same way.
    /// </summary>
    private long _cent = -1;

    public FahrscheinForm()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(Breite, Hoehe);
        Palette(Settings.Get("overlay_dunkel", "0") == "1");
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // Together with ShowWithoutActivation, this keeps the card from taking focus from the
        // active window when it appears.
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/; return p; }
    }

    /// <summary>Farben der hellen oder der dunklen Seite, wie die Kopfleiste.</summary>
    public void Palette(bool dunkel)
    {
        _grund = dunkel ? ColorTranslator.FromHtml("#1c1d20") : ColorTranslator.FromHtml("#faf9f8");
        _tinte = dunkel ? ColorTranslator.FromHtml("#f1efee") : ColorTranslator.FromHtml("#17181a");
        _blass = dunkel ? ColorTranslator.FromHtml("#a3a6ab") : ColorTranslator.FromHtml("#6b6f76");
        // The border colour is the ink colour with low alpha (46 on dark, 36 on light), so it
        // stays faint on either background.
        _linie = Color.FromArgb(dunkel ? 46 : 36, _tinte);
        BackColor = _grund;
        Invalidate();
    }

    /// <summary>Den verkauften Schein setzen; gleiche Angaben zeichnen nicht neu.</summary>
    public void Setze(string name, long cent)
    {
        // A null name is treated as empty, so null and "" count as the same value in the
        // comparison below.
        name ??= "";
        if (name == _nameText && cent == _cent) return;
        (_nameText, _cent) = (name, cent);
        Invalidate();
    }

    /// <summary>Mittig unter die Kopfleiste.</summary>
    public void ObenMittig(Rectangle leiste)
    {
        // Worked example: a bar at X=100 with Width=1000 gives x=100+(1000-320)/2=440. A bar only
        // 200 wide gives x=40, which Math.Max clamps back to 100, so the card never sticks out
        // past the bar's left edge.
        int x = leiste.X + (leiste.Width - Width) / 2;
        Location = new Point(Math.Max(leiste.X, x), leiste.Bottom);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(_grund);
        using (var b = new SolidBrush(Akzent)) g.FillRectangle(b, 0, 0, Width, 4);
        using (var rand = new Pen(_linie)) g.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(g, Loc.T("Fahrschein verkauft").ToUpperInvariant(), _label,
            new Point(Rand, 14), _blass, TextFormatFlags.NoPadding);
        // Example: 250 cents becomes 2.50 with a euro sign. The decimal separator follows the
        // current culture.
        string preis = _cent > 0 ? (_cent / 100.0).ToString("0.00") + " €" : "—";
        // The price is measured before the name is drawn, because the name's width depends on it.
        // With preisB=80, the name gets 320-3*14-80=198 pixels and is cut with an ellipsis.
        int preisB = TextRenderer.MeasureText(g, preis, _preis, Size.Empty, TextFormatFlags.NoPadding).Width;
        TextRenderer.DrawText(g, preis, _preis, new Point(Width - Rand - preisB, 34), Akzent, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, _nameText.Length > 0 ? _nameText : "—", _name,
            new Rectangle(Rand, 36, Width - 3 * Rand - preisB, _name.Height + 2), _tinte,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    protected override void Dispose(bool disposing)
    {
        // The three fonts belong to this form and are released only on an explicit dispose.
        if (disposing) { _label.Dispose(); _name.Dispose(); _preis.Dispose(); }
        base.Dispose(disposing);
    }
}
