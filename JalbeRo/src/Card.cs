/*
 * Panel that paints itself as a rounded card with an optional symbol glyph and a caption. All
 * drawing happens in OnPaint with double buffering, and setting Caption triggers a repaint.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace JalbeRo;

/// <summary>Eine Karte des Hauptfensters: abgerundete Fläche mit Symbol und Überschrift.</summary>
public class Card : Panel
{
    private string _caption = "";

    public string Caption
    {
        get => _caption;
        // Null is stored as "", so OnPaint can draw without a null check; Invalidate schedules the
        // repaint.
        set { _caption = value ?? ""; Invalidate(); }
    }

    /// <summary>Das Symbol vor der Überschrift (Segoe MDL2), leer für keines.</summary>
    public string Glyph = "";

    public Card()
    {
        // User painting with optimized double buffering draws the whole card in one pass, and
        // ResizeRedraw repaints the rounded outline after every size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = Th.Bg;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        // The card rectangle is one pixel smaller than the control, so the outline stays inside
        // the client area; the corner radius is 8.
        Th.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), 8, Th.Card, Th.Line);
        int x = 18;
        using (SolidBrush akzent = new(Th.Accent))
        using (SolidBrush text = new(Th.Text))
        {
            if (Glyph.Length > 0)
            {
                using var symbol = Th.Icon(11f);
                g.DrawString(Glyph, symbol, akzent, x - 2, 15);
                // With a glyph, the caption moves 22 pixels right and starts at x 40 instead of
                // 18.
                x += 22;
            }
            using var titel = Th.Semi(11f);
            g.DrawString(Caption, titel, text, x, 12);
        }
    }
}
