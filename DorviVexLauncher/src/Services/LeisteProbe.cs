/*
 * Renders the main window's bar in four variants (plain, operator, submenu, and plain in the light
 * scheme) as PNG files in a given folder, without ever showing the window. Laufen counts how many
 * images Zeichnen manages to write. Zeichnen builds an off-screen MainWindow, sets the bar state,
 * lays out and renders it into a bitmap, then encodes it.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorviVex.Launcher.Services;

/// <summary>Zeichnet die Leiste aller drei Zustände als PNG — fürs visuelle
/// Prüfen, ohne die App anzufassen.</summary>
public static class LeisteProbe
{
    private const int Breite = 1180, Hoehe = 760;

    public static int Laufen(string ordner)
    {
        Directory.CreateDirectory(ordner);
        int ok = 0;
        ok += Zeichnen(ordner, "1-leiste", false, false);
        ok += Zeichnen(ordner, "2-leiste-betreiber", true, false);
        ok += Zeichnen(ordner, "3-leiste-untermenue", false, true);

        // dieselbe Leiste hell statt dunkel
        bool hell = Farben.Hell;
        // Farben is shared state, so the previous scheme is restored in finally even if drawing
        // throws.
        Farben.Setzen(true);
        try { ok += Zeichnen(ordner, "1-leiste-hell", false, false); }
        finally { Farben.Setzen(hell); }

        System.Console.WriteLine($"{ok} Bilder in {ordner}");
        // Exit code 0 only when all four images were written; three gives 1.
        return ok == 4 ? 0 : 1;
    }

    private static int Zeichnen(string ordner, string name, bool betreiber, bool untermenue = false)
    {
        try
        {
            var fenster = new MainWindow
            {
                Width = Breite,
                Height = Hoehe,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -10000, Top = -10000, // außer Sicht — niemals anzeigen
            };
            fenster.ProbeLeiste(betreiber, untermenue);

            var wurzel = (FrameworkElement)fenster.Content;

            // messen + legen wie WPF beim Anzeigen
            wurzel.Measure(new Size(Breite, Hoehe));
            // A never-shown window gets no layout pass, so without these calls its elements would
            // not be sized before rendering.
            wurzel.Arrange(new Rect(0, 0, Breite, Hoehe));
            wurzel.UpdateLayout();

            // At 96 DPI one pixel equals one WPF unit, so the image is exactly 1180 by 760.
            var bild = new RenderTargetBitmap(Breite, Hoehe, 96, 96, PixelFormats.Pbgra32);
            bild.Render(wurzel);

            string ziel = Path.Combine(ordner, $"{name}.png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bild));
            using (var datei = File.Create(ziel)) encoder.Save(datei);

            System.Console.WriteLine($"   {name}.png");
            return 1;
        }
        catch (System.Exception ex)
        {
            // Failures only print and return 0, so the remaining variants still run.
            System.Console.WriteLine($"   {name} FEHLER: {ex.Message}");
            return 0;
        }
    }
}
