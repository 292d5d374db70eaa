using System.Windows;
using System.Windows.Media;
using DorviVex.Launcher.Models;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Wo das Fenster beim n&auml;chsten Mal geoeffnet wird.
///
/// Ein gemerkter Platz gilt nur, wenn die Titelleiste auf einem der heute vorhandenen Bildschirme
/// erreichbar ist. Gepr&uuml;ft wird gegen die Arbeitsfl&auml;chen aller Monitore.
/// </summary>
public static class Fensterplatz
{
    // Soviel Titelleiste muss zu sehen sein: Breite und Hoehe der Kopfzeile in Bildschirmpunkten.
    private const double NoetigBreit = 140;
    /// <summary>
    /// Example: a 1440-wide window needs 140 points of its top strip on one screen, and at least 18
    /// of its 36 points in height.
    /// </summary>
    private const double NoetigHoch = 36;

    /// <summary>
    /// Device pixels per WPF unit, taken from the window in Anwenden; screen working areas come in
    /// device pixels and are divided by it so they match the saved window units.
    /// </summary>
    static double _skala = 1;

    /// <summary>Ob die Titelleiste eines Fensters an dieser Stelle auf einem der Bildschirme
    /// erreichbar ist.</summary>
    public static bool Erreichbar(Rect fenster, IReadOnlyList<Rect> bildschirme)
    {
        if (fenster.Width <= 0 || fenster.Height <= 0) return false;
        // Als Titelleiste gelten die obersten NoetigHoch Punkte des Fensters; davon muss auf einem
        // Bildschirm genug Breite und mindestens die halbe Hoehe liegen.
        var leiste = new Rect(fenster.X, fenster.Y, fenster.Width, Math.Min(NoetigHoch, fenster.Height));
        foreach (var schirm in bildschirme)
        {
            var s = Rect.Intersect(leiste, schirm);
            // A window narrower than 140 only needs its full width visible; the intersection must
            // lie on a single screen, so a title bar split across two monitors does not count.
            if (!s.IsEmpty && s.Width >= Math.Min(NoetigBreit, fenster.Width) && s.Height >= leiste.Height * 0.5)
                return true;
        }
        return false;
    }

    private static List<Rect> Bildschirme()
    {
        var liste = new List<Rect>();
        try
        {
            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                var bereich = s.WorkingArea;
                liste.Add(new Rect(bereich.X / _skala, bereich.Y / _skala,
                                   bereich.Width / _skala, bereich.Height / _skala));
            }
        }
        catch { }
        // An empty list on a read failure makes Erreichbar return false, so the window keeps its
        // default placement.
        return liste;
    }

    /// <summary>Setzt das Fenster auf den gemerkten Platz, sofern dieser noch erreichbar ist.</summary>
    public static void Anwenden(Window w)
    {
        try
        {
            var e = EinstellungenSpeicher.Laden();
            if (e.FensterBreite <= 0 || e.FensterHoehe <= 0) return;
            try
            {
                // Only the horizontal factor is used, assuming equal scaling on both axes; at 150
                // % it is 1.5, so a 2880-pixel screen becomes 1920 units.
                _skala = PresentationSource.FromVisual(w)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
            }
            catch
            {
                _skala = 1;
            }
            // A zero or negative factor would make the screen rectangles infinite or flipped.
            if (_skala <= 0) _skala = 1;

            var gewuenscht = new Rect(e.FensterX, e.FensterY, e.FensterBreite, e.FensterHoehe);
            if (!Erreichbar(gewuenscht, Bildschirme())) return;

            // Without Manual, WPF would ignore Left and Top and use its own startup position.
            w.WindowStartupLocation = WindowStartupLocation.Manual;

            w.Left = gewuenscht.X;
            w.Top = gewuenscht.Y;
            w.Width = gewuenscht.Width;
            w.Height = gewuenscht.Height;

            // Size is set first so that restoring from maximized returns to the saved normal
            // bounds.
            if (e.FensterMaximiert)
                w.WindowState = WindowState.Maximized;
        }
        catch { }
    }

    /// <summary>Merkt sich Platz, Groesse und Zustand des Fensters.</summary>
    public static void Merken(Window w)
    {
        try
        {
            // Im Normalzustand liefert WPF die wahre Stelle in `Left/Top/Width/Height`; sonst steht
            // der normale Platz in `RestoreBounds`.
            Rect r = w.WindowState == WindowState.Normal
                ? new Rect(w.Left, w.Top, w.Width, w.Height)
                : w.RestoreBounds;
            // NaN appears for Left/Top before WPF has placed the window; saving it would make
            // every later restore fail the check.
            if (r.Width <= 0 || r.Height <= 0 || double.IsNaN(r.X) || double.IsNaN(r.Y)) return;

            var e = EinstellungenSpeicher.Laden();
            e.FensterX = r.X;
            e.FensterY = r.Y;
            e.FensterBreite = r.Width;
            e.FensterHoehe = r.Height;
            // Stores the normal bounds plus the maximized flag, so a minimized window is reopened
            // in the normal state.
            e.FensterMaximiert = w.WindowState == WindowState.Maximized;
            EinstellungenSpeicher.Speichern(e);
        }
        catch { }
    }

    public static int Laufen(string datei)
    {
        var aus = new System.Text.StringBuilder();
        int schlecht = 0;

        void Fall(string was, Rect fenster, Rect[] schirme, bool soll)
        {
            bool ja = Erreichbar(fenster, schirme);
            if (ja != soll) schlecht++;
            aus.AppendLine($"  {(ja == soll ? "ok    " : "FEHLER")}  {was,-62} -> {(ja ? "ja" : "nein")}");
        }

        aus.AppendLine("Fensterplatz - Selbsttest");
        aus.AppendLine("Taugt ein gemerkter Platz auf den HEUTE vorhandenen Bildschirmen?");
        aus.AppendLine();

        var haupt = new Rect(0, 0, 1920, 1040);
        var rechts = new Rect(1920, 0, 2560, 1400);
        var links = new Rect(-1920, 0, 1920, 1040);
        var oben = new Rect(0, -1080, 1920, 1080);
        var beide = new[] { haupt, rechts };

        Fall("mitten auf dem Hauptbildschirm", new Rect(200, 100, 1440, 860), beide, true);
        Fall("mitten auf dem zweiten Bildschirm", new Rect(2400, 200, 1440, 860), beide, true);
        Fall("auf einem Bildschirm LINKS davon", new Rect(-1700, 100, 1440, 860), beide, false);
        Fall("links davon, aber dieser Bildschirm ist da", new Rect(-1700, 100, 1440, 860), new[] { haupt, links }, true);
        Fall("auf einem Bildschirm DARUEBER, der fehlt", new Rect(300, -900, 1440, 860), beide, false);
        Fall("darueber, und dieser Bildschirm ist da", new Rect(300, -900, 1440, 860), new[] { haupt, oben }, true);
        Fall("zweiter Monitor abgesteckt - Platz unerreichbar", new Rect(2400, 200, 1440, 860), new[] { haupt }, false);
        // The top 36 points lie at -800, above every screen, even though most of the window is
        // visible.
        Fall("nur die untere Haelfte auf dem Bildschirm (Titelzeile darueber)", new Rect(300, -800, 1440, 860), beide, false);
        // Only 50 points of the title bar lie on the screen, below the required 140.
        Fall("nur ein Finger breit am linken Rand", new Rect(1870, 100, 1440, 860), new[] { haupt }, false);
        // 720 of the 1440 points stay on screen, well above 140.
        Fall("halb ueber den rechten Rand hinaus, Titelzeile noch da", new Rect(1200, 100, 1440, 860), new[] { haupt }, true);
        Fall("gar keine Bildschirme (kann bei einem Lesefehler vorkommen)", new Rect(200, 100, 1440, 860), Array.Empty<Rect>(), false);
        Fall("unsinnige Groesse", new Rect(200, 100, 0, 0), beide, false);

        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Ein gemerkter Platz gilt nur, wenn die Titelzeile erreichbar ist."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");

        string text = aus.ToString();
        System.Console.Write(text);
        try { System.IO.File.WriteAllText(datei, text); } catch { }
        return schlecht == 0 ? 0 : 1;
    }
}
