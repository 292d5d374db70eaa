/*
 * Draws a key figure as three stacked texts on a card background. The title is small, upper case
 * and letter-spaced at the top. The value is large, in the accent colour when Betont is set, or a
 * dash when Wert is empty. The note appears below only if it is not empty. The texts are plain
 * fields, so changing them shows nothing until the control is repainted.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>Eine Kennzahl: Titel, Zahl, Notiz. Ohne Rand, Titel klein und gesperrt.</summary>
public class Kennzahl : Control
{
    public string Titel = "";
    public string Wert = "";
    public string Notiz = "";
    /// <summary>Zahl in der Akzentfarbe.</summary>
    public bool Betont;

    public Kennzahl()
    {
        // Double-buffered user painting with ResizeRedraw makes the whole card repaint on every
        // size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 74;
        BackColor = Th.Card;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        using (Font f = new(Font.FontFamily, 7.5f, FontStyle.Bold))
        using (SolidBrush muted = new(Th.Muted))
            g.DrawString(Gesperrt(Titel.ToUpperInvariant()), f, muted, 0, 0);
        // An empty value is drawn as a dash so the figure slot never appears blank.
        string zahl = Wert.Length == 0 ? "–" : Wert;
        using (Font fz = new(Font.FontFamily, 18, FontStyle.Bold))
        using (SolidBrush ft = new(Betont ? Th.Accent : Th.Text))
            g.DrawString(zahl, fz, ft, -2, 18);
        if (Notiz.Length > 0)
        using (Font fn = new(Font.FontFamily, 8.25f))
        using (SolidBrush muted = new(Th.Muted))
            g.DrawString(Notiz, fn, muted, 0, 52);
    }

    // Titel gesperrt: zwischen die einzelnen Zeichen kommt je ein Leerzeichen.
    private static string Gesperrt(string s)
    {
        // Strings of length 0 or 1 have no gap to fill and are returned unchanged.
        if (s.Length < 2) return s;
        System.Text.StringBuilder sb = new(s.Length * 2);
        foreach (char c in s) { sb.Append(c); sb.Append(' '); }
        // Every character was followed by a space, so dropping the last one turns "ABC" into "A B
        // C".
        return sb.ToString(0, sb.Length - 1);
    }
}
