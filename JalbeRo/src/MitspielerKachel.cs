using System.Drawing;
using System.Drawing.Text;

namespace JalbeRo;

/// <summary>
/// Eine Kachel je Mitspieler: Name und Entfernung, darunter Betrieb, dann Bus und Linie. Die
/// eigene Kachel (Ich) trägt einen Rand in der Akzentfarbe.
/// </summary>
public class MitspielerKachel : Control
{
    public string Spieler = "";
    public string Betrieb = "";
    public string Bus = "";
    public string Linie = "";
    public string Entfernung = "";
    public bool Ich;

    public MitspielerKachel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 76;
        BackColor = Th.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        Th.Fill(g, new Rectangle(0, 0, Width - 1, Height - 1), 6, Th.Input, Ich ? Th.Accent : Th.Line);
        const TextFormatFlags fl = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        int weitBreit = TextRenderer.MeasureText(g, Entfernung, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        using (Font name = new(Font.FontFamily, Font.Size, FontStyle.Bold))
            TextRenderer.DrawText(g, Spieler, name, new Rectangle(10, 8, Width - 28 - weitBreit, 18), Th.Text, fl);
        TextRenderer.DrawText(g, Entfernung, Font, new Point(Width - 10 - weitBreit, 8), Th.Muted, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Betrieb, Font, new Rectangle(10, 30, Width - 20, 16), Th.Muted, fl);
        // Bus and line share the last row; an empty part drops out with its separator.
        string fahrt = string.Join(" · ", new[] { Bus, Linie }.Where(s => s.Length > 0));
        TextRenderer.DrawText(g, fahrt, Font, new Rectangle(10, 50, Width - 20, 16), Th.Text, fl);
    }
}
