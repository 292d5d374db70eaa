/*
 * Self-test for the private-room window. It builds the window twice through RaumFenster.FuerProbe:
 * once with a fixed room and five friends plus one invitation, and once with the empty states. For
 * each, it checks which blocks are shown and how the friend and invitation rows are worded, then
 * renders both windows to PNG files. Every check goes through Pruefe, which prints one line and
 * counts failures in a static counter shared with Laufen. The run returns 0 only when no check
 * failed and both images were written.
 */
namespace DorviVex.Launcher.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static JalbeRo.Backend;
using DorviVex.Launcher.Views;
using Wpf = System.Windows.Controls;

// ============================================================================
//  --testen: der Reiter "Privater Raum".
// ============================================================================
//  Zeigt, was im Raum steht - und was im Fenster steht, solange noch gar kein
//  Raum da ist: das Feld zum Aufmachen. Fuer jede Gestalt ein Bildschirmfoto.
// ============================================================================
public static class RaumProbe
{
    /// <summary>
    /// Static, so it survives between calls; Laufen has to reset it at the start of each run.
    /// </summary>
    private static int _schlecht;

    // Ein Raum mit drei Leuten drin.
    internal static RaumStand Raum() => new(
        "K7X2QM", "Feierabendrunde", "BennoF", true,
        ["BennoF", "Anton1234", "Mika"]);

    // Fuenf Freunde, gemischt: einer sitzt schon in einem Raum, einer hat den
    // Launcher offen - dazu eine Einladung.
    internal static FreundeStand Freunde() => new(
        [new Freund("Anton1234", false, "multi", "HB_2027_Bremen-Nord"),
         new Freund("Waffel", true, "multi", "Berlin-Spandau"),
         new Freund("MikaSommer", false, "single", ""),
         new Freund("Erik", false, "launcher", "", true),
         new Freund("Dirk", false, "", "")],
        [], [],
        [new Einladung("B4T9ZZ", "Waffel", "Abendrunde Spandau", "Berlin-Spandau")]);

    /// <summary>
    /// ordner is where the images go; a relative path resolves against the current working
    /// directory.
    /// </summary>
    public static int Laufen(string ordner = "raum-probe")
    {
        Console.WriteLine("Privater Raum - Selbsttest");
        Console.WriteLine();
        // Without this reset, a second run in the same process would report failures from the
        // first one.
        _schlecht = 0;

        // --- im Raum ----------------------------------------------------
        var mitRaum = RaumFenster.FuerProbe(Raum(), Freunde());
        Pruefe(mitRaum.BlockRaum.Visibility == Visibility.Visible, "im Raum steht der Raum da");
        Pruefe(mitRaum.BlockAufmachen.Visibility == Visibility.Collapsed,
               "und nicht mehr das Feld zum Aufmachen");
        Pruefe(mitRaum.TxtRaumName.Text.Contains("K7X2QM"),
               "der Code steht dabei (" + mitRaum.TxtRaumName.Text + ")");
        Pruefe(mitRaum.TxtRaumLeute.Text.Contains("Anton1234")
               && mitRaum.TxtRaumLeute.Text.Contains("Mika"), "und wer drin ist");

        // Die Freunde, so wie das Fenster sie zeichnet: der Knopf sagt, worauf
        // der Klick geht.
        var freunde = mitRaum.ListeFreunde.ItemsSource as List<RaumFenster.RaumFreund>
                      ?? [];
        // If ItemsSource is not a List<RaumFenster.RaumFreund>, the as-cast yields null and the
        // empty list makes this count check fail instead of throwing.
        Pruefe(freunde.Count == 5, "fuenf Freunde in der Liste (" + freunde.Count + ")");
        // Of the five names, Anton1234 sorts first, before Dirk, Erik, MikaSommer and Waffel.
        Pruefe(freunde.First().Name == "Anton1234", "alphabetisch ("
               + freunde.First().Name + ")");
        // Waffel is the only friend built with true as the second argument, and he is the one
        // whose button must be disabled.
        var imRaum = freunde.FirstOrDefault(z => z.Name == "Waffel");
        Pruefe(imRaum != null && !imRaum.KnopfGeht,
               "wer schon in einem Raum sitzt, laesst sich nicht einladen");
        var frei = freunde.FirstOrDefault(z => z.Name == "Anton1234");
        Pruefe(frei != null && frei.KnopfGeht, "wer frei ist, schon");
        Pruefe(frei != null && frei.Was.Contains("Bremen"),
               "und wo er faehrt, steht dabei (" + (frei?.Was ?? "-") + ")");
        // Erik is the only friend built with a fifth argument of true; his row must read as
        // invited and his button must offer a second invitation.
        var eben = freunde.FirstOrDefault(z => z.Name == "Erik");
        Pruefe(eben != null && eben.Was.Contains("eingeladen"),
               "die Zeile sagt, dass die Einladung raus ist (" + (eben?.Was ?? "-") + ")");
        Pruefe(eben != null && eben.Knopf.Contains("Nochmal"),
               "und der Knopf laedt nochmal ein (" + (eben?.Knopf ?? "-") + ")");
        Pruefe(eben != null && eben.KnopfGeht, "er bleibt aber anklickbar");
        Pruefe(frei != null && !frei.Was.Contains("eingeladen"),
               "bei den uebrigen steht es nicht");

        // Die Einladung samt ihrer Karte - sonst sagt sie nur, wer sie schickt,
        // und wer die Freunde nicht kennt, weiss nicht, wohin der Stadtwechsel ging.
        var einladungen = mitRaum.ListeEinladungen.ItemsSource
                          as List<RaumFenster.RaumEinladung> ?? [];
        // Each following check repeats Count == 1, so indexing [0] never throws when the list is
        // empty or longer.
        Pruefe(einladungen.Count == 1, "eine Einladung");
        Pruefe(einladungen.Count == 1 && einladungen[0].Was.Contains("Waffel"),
               "mit dem Absender (" + (einladungen.Count == 1 ? einladungen[0].Was : "-") + ")");
        Pruefe(einladungen.Count == 1 && einladungen[0].Code == "B4T9ZZ",
               "und dem Code, der zum Beitreten reicht");
        Pruefe(einladungen.Count == 1 && einladungen[0].Karte == "Berlin-Spandau",
               "die Karte des Gastgebers haengt an der Einladung ("
               + (einladungen.Count == 1 ? einladungen[0].Karte : "-") + ")");
        Pruefe(einladungen.Count == 1 && einladungen[0].Was.Contains("Spandau"),
               "und sie steht auch lesbar in der Zeile ("
               + (einladungen.Count == 1 ? einladungen[0].Was : "-") + ")");
        Pruefe(einladungen.Count == 1 && einladungen[0].Von == "Waffel",
               "der Gastgeber steht einzeln dabei - fuer die Meldungen danach");

        // --- noch kein Raum ----------------------------------------------
        var ohneRaum = RaumFenster.FuerProbe(RaumStand.Leer, FreundeStand.Leer);
        Pruefe(ohneRaum.BlockAufmachen.Visibility == Visibility.Visible,
               "ohne Raum steht das Feld zum Aufmachen da");
        Pruefe(ohneRaum.BlockRaum.Visibility == Visibility.Collapsed,
               "und der Raumkasten nicht");
        Pruefe(ohneRaum.TxtKeineFreunde.Visibility == Visibility.Visible,
               "ohne Freunde steht da, wo man welche findet");

        // --- die Bilder --------------------------------------------------
        Console.WriteLine();
        // Bild returns 1 for each written file, so the sum ranges from 0 to 2 and counts toward
        // the final verdict.
        int bilder = Bild(mitRaum, ordner, "1-raum")
                   + Bild(ohneRaum, ordner, "2-ohne-raum");

        Console.WriteLine();
        Console.WriteLine(_schlecht == 0 && bilder == 2
            ? "Bestanden: das Raumfenster zeigt, was es zeigen soll."
            : "DURCHGEFALLEN: " + _schlecht + " Faelle, " + bilder + " von 2 Bildern.");
        // The exit code is 0 only when both the checks and the images succeeded.
        return (_schlecht == 0 && bilder == 2) ? 0 : 1;
    }

    /// <summary>
    /// Prints ok or FEHLER with the description and increments the shared counter on failure.
    /// </summary>
    private static void Pruefe(bool ok, string was)
    {
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        if (!ok) _schlecht++;
    }

    /// <summary>Legt den Inhalt des Raumfensters aufs Bild und schreibt ihn als PNG.</summary>
    private static int Bild(RaumFenster f, string ordner, string name)
    {
        // Any exception in here counts as a missing image rather than aborting the whole test.
        try
        {
            Directory.CreateDirectory(ordner);
            // A WPF element can have only one parent, so the content is detached from the window
            // before the Border takes it as its child.
            var inhalt = (System.Windows.FrameworkElement)f.Content;
            f.Content = null;
            // Needs a running Application with the resource key Bg; if Application.Current is
            // null, the exception lands in the catch and this image counts as 0.
            var bild = new Wpf.Border { Background = (System.Windows.Media.Brush)Application.Current.Resources["Bg"], Child = inhalt, Width = 540 };
            // Width is fixed at 540 and the height may be at most 1600; Arrange then uses the
            // height the content actually asked for.
            bild.Measure(new Size(540, 1600));
            bild.Arrange(new Rect(0, 0, 540, bild.DesiredSize.Height));
            bild.UpdateLayout();
            // Rounded up to whole pixels, so for example a layout height of 812.4 gives a bitmap
            // 813 pixels tall.
            int hoehe = (int)Math.Ceiling(bild.ActualHeight);
            // At 96 DPI, one device-independent unit equals one pixel, so the bitmap is exactly
            // 540 pixels wide.
            var bmp = new RenderTargetBitmap(540, hoehe, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(bild);
            var pfad = Path.Combine(ordner, name + ".png");
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(pfad))
            {
                enc.Save(fs);
            }
            // Releases the content from the Border; the window's Content stays null after this.
            bild.Child = null;
            Console.WriteLine("   " + name + ".png   (" + 540 + "x" + hoehe + ")");
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("   " + name + " FEHLER: " + ex.Message);
            return 0;
        }
    }
}
