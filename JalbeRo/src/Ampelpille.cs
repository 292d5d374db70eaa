/*
 * Draws a small status pill for a WinForms form: a coloured dot and a short label on a rounded
 * field. Callers change it only through Setzen, which repaints on change, and OnPaint draws
 * everything itself.
 */
using System.Drawing;
using System.Drawing.Text;

namespace JalbeRo;

/// <summary>Ein Zustand als Pille: ein Ampelpunkt und ein kurzer Text auf abgerundeter Fläche.</summary>
public class Ampelpille : Control
{
    private Color _ampel = Th.Muted;

    public Ampelpille()
    {
        // All painting happens in OnPaint with double buffering, and a resize repaints the whole
        // control.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Size = new Size(220, 26);
        BackColor = Th.Card;
        Font = Th.UI(8.5f);
    }

    /// <summary>Text und Ampelfarbe; gezeichnet wird nur, wenn sich etwas ändert.</summary>
    public void Setzen(string text, Color ampel)
    {
        // Unchanged text and colour return early, so frequent status updates cause no needless
        // repaints.
        if (text == Text && ampel == _ampel) return;
        Text = text;
        _ampel = ampel;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        Th.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2, Th.Input, Th.Line);
        var modus = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The dot is 8 pixels wide at x 10 and vertically centred: at the default height of 26 it
        // spans y 9 to 17.
        using (SolidBrush punkt = new(_ampel))
            g.FillEllipse(punkt, 10, Height / 2 - 4, 8, 8);
        // The previous smoothing mode is restored before the text is drawn.
        g.SmoothingMode = modus;
        // Text starts at x 24, right of the dot, leaves 8 pixels free on the right and ends in an
        // ellipsis when too long.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(24, 0, Width - 32, Height), Th.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }
}
