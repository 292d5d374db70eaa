using System.Drawing;
using System.Drawing.Text;
using System.Globalization;

namespace JalbeRo;

/// <summary>
/// Eine Zeile der Bestenliste: Platz, Name mit Stufe, XP rechts und darunter ein Balken, der sich
/// am Führenden der Seite misst.
/// </summary>
public class BestenZeile : Control
{
    public int Platz;
    public string Spieler = "";
    public long Xp;
    public long Stufe;
    /// <summary>Anteil am Führenden, 0 bis 1.</summary>
    public double Anteil;
    public bool Fuehrend;
    /// <summary>Das Wort vor der Stufe, schon übersetzt.</summary>
    public string StufeWort = "Stufe";

    public BestenZeile()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 46;
        BackColor = Th.Card;
        Font = Th.UI(9f);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        const TextFormatFlags fl = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
        using (Font platz = new(Font.FontFamily, 12f, FontStyle.Bold))
            TextRenderer.DrawText(g, Platz.ToString(CultureInfo.InvariantCulture), platz,
                new Rectangle(0, 6, 30, 24), Fuehrend ? Th.Accent : Th.Muted, fl);
        string xp = Xp.ToString("N0", CultureInfo.CurrentCulture) + " XP";
        int xpBreit = TextRenderer.MeasureText(g, xp, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        using (Font name = new(Font.FontFamily, Font.Size, FontStyle.Bold))
            TextRenderer.DrawText(g, Spieler, name, new Rectangle(34, 4, Width - 34 - xpBreit - 8, 18), Th.Text, fl);
        TextRenderer.DrawText(g, xp, Font, new Point(Width - xpBreit, 4), Fuehrend ? Th.Accent : Th.Text, TextFormatFlags.NoPadding);
        using (Font klein = new(Font.FontFamily, 8f))
            TextRenderer.DrawText(g, $"{StufeWort} {Stufe}", klein, new Rectangle(34, 22, Width - 34, 14), Th.Muted, fl);
        // The bar runs under the text; a share outside 0..1 is clamped.
        var spur = new Rectangle(34, Height - 6, Width - 34, 4);
        using (SolidBrush sp = new(Th.Spur)) g.FillRectangle(sp, spur);
        int w = (int)Math.Round(spur.Width * Math.Clamp(Anteil, 0, 1));
        if (w > 0)
            using (SolidBrush fill = new(Th.Accent)) g.FillRectangle(fill, new Rectangle(spur.X, spur.Y, w, spur.Height));
    }
}
