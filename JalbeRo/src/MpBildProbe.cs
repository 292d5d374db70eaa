using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Zeichnet das Hauptfenster des Clients mit ausgedachtem Stand (Verbindungen, Freunde,
/// Mitspieler, ein privater Raum) hell und dunkel als PNG in einen Ordner. 0, wenn beide Bilder
/// Inhalt haben und sich im Grund unterscheiden, sonst 1.
/// </summary>
public static class MpBildProbe
{
    public static int Laufen(string ordner)
    {
        Console.WriteLine("Hauptfenster als Bild");
        int fehler = 0;
        void Pruefe(bool gut, string text)
        {
            if (!gut) fehler++;
            Console.WriteLine((gut ? "  ok      " : "  FEHLER  ") + text);
        }

        Directory.CreateDirectory(ordner);
        var vorher = Th.Hell;
        var grund = new Dictionary<bool, int>();
        try
        {
            foreach (var hell in new[] { true, false })
            {
                Th.Setzen(hell);
                var datei = Path.Combine(ordner, hell ? "mp-hell.png" : "mp-dunkel.png");
                try
                {
                    using var f = new MainForm();
                    // Nur das Fensterhandle, nicht Show: Shown startet die Ersteinrichtung mit ihren
                    // Rückfragen, die hier niemand beantwortet.
                    f.CreateControl();
                    f.PerformLayout();
                    Application.DoEvents();
                    var gruen = Color.FromArgb(31, 138, 76);
                    f.ProbeKopf("OMSI verbunden", gruen, "Server verbunden", gruen, new Backend.FreundeStand(
                        new[] { new Backend.Freund("Karla", true, "fahrt", "Grundorf"), new Backend.Freund("Jonas", false) },
                        new[] { "Mira" }, Array.Empty<string>(), Array.Empty<Backend.Einladung>()));
                    f.ProbeMitspieler(("M. Probe", "Probebetrieb", "MAN NL202", "93", "", true),
                        ("Karla", "Probebetrieb", "Citaro", "94", "1,2 km", false),
                        ("Jonas", "Nordbus", "Lion's City", "N5", "350 m", false));
                    f.ProbeRaum(new Backend.RaumStand("AB12", "Probefahrt", "M. Probe", true, new[] { "M. Probe", "Karla", "Jonas" }));
                    Th.Anwenden(f);
                    Application.DoEvents();

                    using var bild = new Bitmap(f.Width, f.Height);
                    f.DrawToBitmap(bild, new Rectangle(0, 0, f.Width, f.Height));
                    // Nicht jede Laufzeit malt die Kinder eines ungezeigten Fensters mit: jedes an seiner Stelle.
                    using (var g = Graphics.FromImage(bild))
                        Kinder(g, f, f.PointToScreen(Point.Empty));
                    bild.Save(datei, ImageFormat.Png);
                    var farben = new HashSet<int>();
                    for (int y = 0; y < bild.Height; y += 4)
                        for (int x = 0; x < bild.Width; x += 4)
                            farben.Add(bild.GetPixel(x, y).ToArgb());
                    grund[hell] = bild.GetPixel(2, bild.Height - 3).ToArgb();
                    Pruefe(farben.Count > 8, $"{Path.GetFileName(datei)}: {f.Width}x{f.Height}, {farben.Count} Farben");
                }
                catch (Exception ex)
                {
                    Pruefe(false, $"{Path.GetFileName(datei)}: {ex.GetType().Name}: {ex.Message}");
                }
            }
            Pruefe(grund.Count == 2 && grund[true] != grund[false], "hell und dunkel haben verschiedenen Grund");
        }
        finally
        {
            Th.Setzen(vorher);
        }

        Console.WriteLine(fehler == 0 ? "Bestanden." : $"{fehler} FEHLER");
        return fehler == 0 ? 0 : 1;
    }

    /// <summary>Ob das Fenster das Steuerelement zeigt. Visible sagt es nicht: bei einem ungezeigten
    /// Fenster ist es fuer jedes Kind false. Es zaehlt der eigene Schalter (Mono: is_visible,
    /// .NET Framework: GetState mit STATE_VISIBLE).</summary>
    private static bool Gezeigt(Control k)
    {
        const BindingFlags intern = BindingFlags.Instance | BindingFlags.NonPublic;
        if (typeof(Control).GetField("is_visible", intern) is { } feld) return (bool)feld.GetValue(k);
        var zustand = typeof(Control).GetMethod("GetState", intern, null, new[] { typeof(int) }, null);
        return zustand != null ? (bool)zustand.Invoke(k, new object[] { 2 }) : k.Visible;
    }

    private static void Kinder(Graphics g, Control eltern, Point ursprung)
    {
        foreach (Control k in eltern.Controls.Cast<Control>().Reverse())
        {
            if (!Gezeigt(k) || k.Width <= 0 || k.Height <= 0) continue;
            var lage = k.PointToScreen(Point.Empty);
            using var teil = new Bitmap(k.Width, k.Height);
            k.DrawToBitmap(teil, new Rectangle(0, 0, k.Width, k.Height));
            g.DrawImage(teil, lage.X - ursprung.X, lage.Y - ursprung.Y);
            Kinder(g, k, ursprung);
        }
    }
}
