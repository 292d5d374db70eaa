/*
 * Shows the name-tag canvas over a given area, draws it to a bitmap and counts colour pixels. It
 * then turns the namensschilder setting off and checks that the canvas hides. The finally restores
 * the setting to 1 for other tests.
 */
using System.Drawing;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Namensschilder der Mitspieler auf ihrer Leinwand ueber der Spielflaeche.</summary>
public class SchilderTests
{
    [Fact]
    public void Leinwand_zeigt_die_Tafeln_an_ihrem_Ort_und_verschwindet_ohne_Namensschilder()
    {
        var tafeln = new[] { new Bridge.Tafel("Anna", "Hochbahn", "", 0.25f, 0.5f, 20f) };
        var flaeche = new Rectangle(40, 30, 400, 300);
        Settings.Save(new() { ["namensschilder"] = "1" });
        try
        {
            using var leinwand = new SchilderLeinwand(() => tafeln, () => flaeche);
            leinwand.Auffrischen();
            Assert.True(leinwand.Visible);
            Assert.Equal(flaeche, leinwand.Bounds);
            // Lage records the canvas position, here the area's top-left corner 40,30.
            Assert.Contains("40,30", SchilderLeinwand.Lage);
            using var bild = new Bitmap(flaeche.Width, flaeche.Height);
            leinwand.DrawToBitmap(bild, new Rectangle(Point.Empty, bild.Size));
            // Counts exact-colour pixels in a 40-pixel-wide column centred on x0, rows 120 to 149,
            // just above the tag's point.
            int Zaehlen(int x0, Color farbe) => Enumerable.Range(x0 - 20, 40)
                .Sum(x => Enumerable.Range(120, 30).Count(y => bild.GetPixel(x, y).ToArgb() == farbe.ToArgb()));
            // Die Tafel steht ueber (100, 150) - einem Viertel der Breite, der halben Hoehe -, rechts davon nichts.
            Assert.True(Zaehlen(100, Th.Card) > 100, "keine Tafel");
            Assert.True(Zaehlen(100, Th.Text) > 10, "kein Name");
            Assert.Equal(0, Zaehlen(300, Th.Card));

            Settings.Save(new() { ["namensschilder"] = "0" });
            leinwand.Auffrischen();
            Assert.False(leinwand.Visible);
        }
        finally { Settings.Save(new() { ["namensschilder"] = "1" }); }
    }
}
