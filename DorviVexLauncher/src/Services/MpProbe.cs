/*
 * Renders the multiplayer page off screen into PNG files, using fixed test data. Laufen calls
 * Zeichnen three times: with the test profile and cash, with both null, and with the test data
 * again after switching to light colours. Each Zeichnen call returns 1 on success and 0 on any
 * exception, and the sum decides the exit code. The background brush "Bg" is read from
 * Application.Current's resources, so a running WPF application must exist.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Bildprobe der Mehrspielerseite: die Seite bekommt feste Testdaten und
/// wird ins PNG gerendert - ohne Anmeldung, ohne Klicken.
/// </summary>
public static class MpProbe
{
    private const int Breite = 1420, Hoehe = 900;

    /// <summary>Rendert die Bildprobe. RC 0 = alles geschrieben, sonst 1.</summary>
    public static int Laufen(string ordner)
    {
        Directory.CreateDirectory(ordner);
        int ok = 0;
        ok += Zeichnen(ordner, "1-stand", s => s.EigenesZeigen(Profil(), Kasse()));
        ok += Zeichnen(ordner, "2-stand-neu", s => s.EigenesZeigen(null, null));
        // The current colour mode is saved here so that the finally block restores it even if
        // drawing throws.
        bool hell = Farben.Hell;
        Farben.Setzen(true);
        try { ok += Zeichnen(ordner, "1-stand-hell", s => s.EigenesZeigen(Profil(), Kasse())); }
        finally { Farben.Setzen(hell); }
        Console.WriteLine(ok + " Bilder in " + ordner);
        // Exactly three successes give 0. For example, one failed image leaves a sum of 2, which
        // gives exit code 1.
        return ok == 3 ? 0 : 1;
    }

    private static CompanyClient.Profil Profil() => new(
        "Testfahrer42", true, 14820, 75, 200, 148, 1_390_000, 141, 1240, 6, 96400,
        "", "",
        null, null,
        -1, -1, 0, 0, 0);

    // Beträge in Cent: 864000 = 8640,00 €.
    private static CompanyClient.Kasse Kasse(long cent = 864000) => new(
        "Testfahrer42", cent, 300, 15, null, null, 0, "", 0, "", 0);

    private static int Zeichnen(string ordner, string name, Action<MultiplayerSeite> fuellen)
    {
        try
        {
            var seite = new MultiplayerSeite();
            fuellen(seite);
            var hintergrund = new Border { Background = (System.Windows.Media.Brush)Application.Current.Resources["Bg"], Child = seite };
            // Layout uses the fixed 1420×900 size, and at 96 dpi each device-independent unit
            // becomes one bitmap pixel.
            hintergrund.Measure(new Size(Breite, Hoehe));
            hintergrund.Arrange(new Rect(0, 0, Breite, Hoehe));
            hintergrund.UpdateLayout();
            hintergrund.Arrange(new Rect(0, 0, Breite, Hoehe));
            hintergrund.UpdateLayout();
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(Breite, Hoehe,
                96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(hintergrund);
            string datei = Path.Combine(ordner, name + ".png");
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // File.Create overwrites an existing PNG with the same name.
            using (var strom = File.Create(datei)) encoder.Save(strom);
            Console.WriteLine("   " + name + ".png");
            return 1;
        }
        catch (Exception ex)
        {
            // A failure only skips this image, and the remaining calls still run.
            Console.WriteLine("   " + name + ": " + ex.Message);
            return 0;
        }
    }
}
