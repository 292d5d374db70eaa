/*
 * Builds the two flag bitmaps on first access and caches each in a static field, so every later
 * call returns the same Bitmap instance; For returns the GB flag only for "en" (any case) and the
 * DE flag for every other value, including null.
 */
using System.Drawing;

namespace JalbeRo;

/// <summary>
/// Minimalistische Landesflaggen fuer den Sprachumschalter (DE schwarz-rot-gold / GB Union-Jack-Schrägkreuz).
/// </summary>
internal static class Flags
{
    private static Bitmap? _de;
    private static Bitmap? _gb;

    public static Bitmap For(string lang) => string.Equals(lang, "en", System.StringComparison.OrdinalIgnoreCase) ? Gb : De;

    public static Bitmap De => _de ??= BuildDe();

    public static Bitmap Gb => _gb ??= BuildGb();

    private static Bitmap BuildDe()
    {
        int w = 90;
        int h = 54;
        // With h = 54 each band is 18 px high.
        int band = h / 3;
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        using (var s = new SolidBrush(Color.FromArgb(0x14, 0x14, 0x14)))
        {
            g.FillRectangle(s, 0, 0, w, band);
        }
        using (var s = new SolidBrush(Color.FromArgb(0xDD, 0x00, 0x00)))
        {
            g.FillRectangle(s, 0, band, w, band);
        }
        using (var s = new SolidBrush(Color.FromArgb(0xFF, 0xCE, 0x00)))
        {
            // The bottom band takes the height that is left, so any rounding remainder of h / 3
            // ends up here.
            g.FillRectangle(s, 0, band * 2, w, h - band * 2);
        }
        return bmp;
    }

    private static Bitmap BuildGb()
    {
        int w = 108;
        int h = 54;
        Color navy = Color.FromArgb(0x01, 0x21, 0x69);
        Color red = Color.FromArgb(0xC8, 0x10, 0x2E);
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        using (var s = new SolidBrush(navy))
        {
            g.FillRectangle(s, 0, 0, w, h);
        }
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The white diagonal pen is 16.2 px wide; the red pen drawn afterwards is narrower, so
        // white stays visible as its border.
        using (var pen = new Pen(Color.White, h * 0.30F))
        {
            g.DrawLine(pen, 0, 0, w, h);
            g.DrawLine(pen, w, 0, 0, h);
        }
        using (var pen = new Pen(red, h * 0.12F))
        {
            g.DrawLine(pen, 0, 0, w, h);
            g.DrawLine(pen, w, 0, 0, h);
        }
        // Anti-aliasing is turned off so the upright cross has hard edges.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        float crosshC = h * 0.34F;
        float crosshR = h * 0.20F;
        using (var s = new SolidBrush(Color.White))
        {
            // Centring example: the white bar starts at (108 - 18.36) / 2 = 44.82 px.
            g.FillRectangle(s, (w - crosshC) / 2F, 0, crosshC, h);
            g.FillRectangle(s, 0, (h - crosshC) / 2F, w, crosshC);
        }
        using (var s = new SolidBrush(red))
        {
            g.FillRectangle(s, (w - crosshR) / 2F, 0, crosshR, h);
            g.FillRectangle(s, 0, (h - crosshR) / 2F, w, crosshR);
        }
        return bmp;
    }
}
