using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace JalbeRo;

/// <summary>
/// Malt die Zielanzeige eines Avatars fuer eine Skripttextur des Spiels: Liniennummer links im
/// ersten Fuenftel, das Ziel rechts daneben, jeweils so gross, wie es passt. Leuchtpunkte im
/// Rotkanal wie bei <see cref="OpenOmsiMatrix"/>, Grund schwarz; Ergebnis RGBA, Zeile fuer Zeile.
/// </summary>
public static class MatrixPaint
{
    public static byte[] Render(string line, string dest, int w, int h)
    {
        using var bild = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bild))
        {
            g.Clear(Color.Black);
            // Hard pixel edges, as on a dot-matrix display.
            g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
            int nrBreite = (line ?? "").Trim().Length > 0 ? w / 5 : 0;
            Schreiben(g, (line ?? "").Trim(), new RectangleF(0, 0, nrBreite, h));
            Schreiben(g, (dest ?? "").Trim(), new RectangleF(nrBreite, 0, w - nrBreite, h));
        }

        var rgba = new byte[w * h * 4];
        var daten = bild.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var zeile = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(daten.Scan0 + y * daten.Stride, zeile, 0, zeile.Length);
                // GDI+ keeps B, G, R, A in memory; the texture wants R, G, B, A.
                for (int x = 0; x < w; x++)
                {
                    int q = x * 4, z = (y * w + x) * 4;
                    rgba[z] = zeile[q + 2];
                    rgba[z + 1] = zeile[q + 1];
                    rgba[z + 2] = zeile[q];
                    rgba[z + 3] = zeile[q + 3];
                }
            }
        }
        finally { bild.UnlockBits(daten); }
        return rgba;
    }

    /// <summary>Text mittig ins Feld, die Schrift so lange kleiner, bis er hineinpasst.</summary>
    private static void Schreiben(Graphics g, string text, RectangleF feld)
    {
        if (text.Length == 0 || feld.Width < 4 || feld.Height < 4) return;
        using var format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        for (float groesse = feld.Height * 0.8f; groesse >= 4f; groesse *= 0.9f)
        {
            using var schrift = new Font(FontFamily.GenericSansSerif, groesse, FontStyle.Bold, GraphicsUnit.Pixel);
            var mass = g.MeasureString(text, schrift);
            if (mass.Width > feld.Width || mass.Height > feld.Height * 1.2f) continue;
            g.DrawString(text, schrift, Brushes.Red, feld, format);
            return;
        }
    }
}
