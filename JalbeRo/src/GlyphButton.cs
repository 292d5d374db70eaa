using System.Drawing;
using System.Drawing.Text;

namespace JalbeRo;

/// <summary>
/// Knopf, der sich selbst zeichnet: abgerundete Fläche, davor wahlweise ein Symbol (Segoe MDL2),
/// dann das Wort. Der Hauptknopf (Primary) steht in der Akzentfarbe.
/// </summary>
public class GlyphButton : Button
{
    /// <summary>Hauptknopf: Akzentfläche, weiße Schrift.</summary>
    public bool Primary;

    /// <summary>Das Symbol vor dem Wort, leer für keines.</summary>
    public string Glyph = "";

    private bool _drueber;

    public GlyphButton()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        BackColor = Th.Bg;
        Font = Th.UI(9f);
        Size = new Size(120, 34);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // The corners show the parent's colour, so the rounded face sits on its card or window.
        g.Clear(Parent?.BackColor ?? BackColor);
        Color flaeche = Primary ? (_drueber && Enabled ? Th.AccentHot : Th.Accent)
                      : _drueber && Enabled ? Th.Hover : Th.Input;
        Th.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), 6, Enabled ? flaeche : Th.Input,
            Primary && Enabled ? flaeche : Th.Line);
        Color tinte = !Enabled ? Th.GesperrtText : Primary ? Color.White : Th.Text;

        // Symbol and word are centred together: the symbol takes its width plus 6 px of gap.
        using var symbol = Th.Icon(Font.Size);
        int symbolBreit = Glyph.Length > 0 ? TextRenderer.MeasureText(g, Glyph, symbol, Size.Empty, TextFormatFlags.NoPadding).Width + 6 : 0;
        int wortBreit = TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        // Ein Bild (etwa die Flagge am Sprachumschalter) steht vor allem, halb so hoch wie der Knopf.
        int bildHoch = Height / 2, bildBreit = Image != null ? Image.Width * bildHoch / Image.Height : 0;
        int x = Math.Max(4, (Width - (bildBreit > 0 ? bildBreit + 5 : 0) - symbolBreit - wortBreit) / 2);
        if (Image != null)
        {
            g.DrawImage(Image, new Rectangle(x, (Height - bildHoch) / 2, bildBreit, bildHoch));
            x += bildBreit + 5;
        }
        if (symbolBreit > 0)
            TextRenderer.DrawText(g, Glyph, symbol, new Rectangle(x, 0, symbolBreit, Height), tinte,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x + symbolBreit, 0, Width - x - symbolBreit, Height), tinte,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _drueber = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _drueber = false;
        Invalidate();
        base.OnMouseLeave(e);
    }
}
