/*
 * Draws a proportion as a thin bar between two labels. The left label sits at x 0 and the right
 * label is right-aligned to the control edge. The track fills the space between them, with a 14 px
 * gap on each side. The filled part is the track width times Anteil after clamping to 0..1.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>Ein Anteil als Balken: Spur von 0 bis 100, gemessener Anteil in der
/// Akzentfarbe, links und rechts je eine Beschriftung.</summary>
public class StufenBalken : Control
{
    public double Anteil;
    public string Links = "";
    public string Rechts = "";

    public StufenBalken()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 30;
        BackColor = Th.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        using (Font f = new(Font.FontFamily, 8.25f))
        using (SolidBrush muted = new(Th.Muted))
        {
            // Both label widths are rounded up so the track never overlaps the text.
            int linksBreit = (int)Math.Ceiling(g.MeasureString(Links, f).Width);
            int rechtsBreit = (int)Math.Ceiling(g.MeasureString(Rechts, f).Width);
            g.DrawString(Links, f, muted, 0, 7);
            g.DrawString(Rechts, f, muted, Width - rechtsBreit, 7);
            int x0 = linksBreit + 14;
            // For example, Width 300 with labels 40 and 30 px wide gives x0 = 54 and a width of
            // 300 - 30 - 14 - 54 = 202.
            int breit = Width - rechtsBreit - 14 - x0;
            // If less than 20 px remain, only the labels are drawn and the track is skipped.
            if (breit < 20) return;
            Rectangle spur = new(x0, 12, breit, 6);
            using (SolidBrush sp = new(Th.Spur)) g.FillRectangle(sp, spur);
            // Anteil is treated as a fraction: 0.25 fills a quarter, and anything at or above 1,
            // such as 50, fills the whole track.
            double a = Math.Clamp(Anteil, 0, 1);
            int w = (int)Math.Round(breit * a);
            // With width 202 and 0.25, the fill is round(50.5) = 50 px. A zero width skips the
            // fill entirely.
            if (w > 0)
            using (SolidBrush fill = new(Th.Accent))
                g.FillRectangle(fill, new Rectangle(x0, 12, w, 6));
        }
    }
}
