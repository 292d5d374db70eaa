/*
 * Renders a live-map form off screen in a series of set-ups, saves each as a PNG in the given
 * folder and checks the layout, setting the process exit code to 1 on any failure. Every capture
 * goes through the local Aufnehmen, which builds a fresh LivekarteForm over the shared list leute,
 * applies one ProbeStand set-up, then checks header buttons and map position. Static Roadmap
 * switches are flipped around some captures and must be restored, because later captures would
 * inherit them. A final loop drags the rotated map at several angles and checks that the grabbed
 * point follows the pointer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using static JalbeRo.Engine;

namespace JalbeRo;

public static class KarteProbe
{
    public static void Laufen(string ordner)
    {
        // Creates the target folder if it is missing, so the PNG saves below do not fail on a
        // fresh path.
        Directory.CreateDirectory(ordner);

        // Mitspieler in verschiedenen Lagen; der letzte hat weder Bus noch Linie.
        List<KartenPunkt> leute = new()
        {
            new KartenPunkt("FahrerEins",  4643, "98", "3509", 0,   720, -600, true,  false, false),
            new KartenPunkt("FahrerZwei",  4732, "90", "3503", 312, 980, -1000, false, false, false),
            new KartenPunkt("FahrerDrei",  4638, "N7", "3542", -95, 380,  -120, false, false, false),
            new KartenPunkt("FahrerVier",  4201, "25", "Mo-Fr 07", 47, 1250, -1180, false, false, false),
            new KartenPunkt("FahrerFuenf",    0, "",  "",  0,  560,  -900, false, false, false),
        };

        // Eine Aufnahme: Form abseits des Bildschirms zeigen, als PNG sichern und die Kopfzeile pruefen.
        void Aufnehmen(string name, Action<LivekarteForm> einrichten)
        {
            // The form reads players through a lambda over leute, so replacing an entry in the
            // list before a capture changes what that capture draws.
            using (LivekarteForm f = new(() => leute, () => "HB_2027_Bremen-Nord_PATREON", () => Array.Empty<uint>(), null, null, null))
            {
                f.Opacity = 1.0;
                f.Size = new Size(760, 380);
                einrichten(f);
                // Placing the window far off screen before Show keeps it invisible while it still
                // gets a real handle and size for painting.
                f.Location = new Point(-4000, -4000);
                f.Show();
                f.Refresh();
                // Lets pending window messages, including the paint from Refresh, be handled
                // before the form is copied into the bitmap.
                System.Windows.Forms.Application.DoEvents();
                using Bitmap bild = new(f.Width, f.Height);
                f.DrawToBitmap(bild, new Rectangle(0, 0, f.Width, f.Height));
                bild.Save(Path.Combine(ordner, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                if (name == "karte_1")
                    f.ProbeKopfBild(Path.Combine(ordner, "karte_kopf.png"));

                // Checks the header buttons. A button passes only if it lies fully between x 0 and
                // the client width; any overhang is reported.
                var knoepfe = f.ProbeKnoepfe();
                foreach ((string knopf, Rectangle r) in knoepfe)
                {
                    if (r.Left >= 0 && r.Right <= f.ClientSize.Width) continue;
                    Console.WriteLine($"FEHLER {name}: Knopf '{knopf}' liegt ausserhalb ({r.Left}..{r.Right} bei Breite {f.ClientSize.Width})");
                    Environment.ExitCode = 1;
                }
                (int karteOben, int kopfUnten) = f.ProbeLage();
                // The map area must start at or below the bottom edge of the header, otherwise the
                // two overlap.
                if (karteOben < kopfUnten)
                {
                    Console.WriteLine($"FEHLER {name}: Kartenflaeche beginnt bei {karteOben}, Kopfzeile endet bei {kopfUnten}");
                    Environment.ExitCode = 1;
                }
                // Fewer than four header buttons counts as a failure as well.
                if (knoepfe.Count < 4)
                {
                    Console.WriteLine($"FEHLER {name}: nur {knoepfe.Count} Knoepfe in der Kopfzeile");
                    Environment.ExitCode = 1;
                }
                f.Hide();
            }
        }

        // Ohne Stand: nur die Mitspieler, dazu das Kopfbild.
        Aufnehmen("karte_1", f => { });

        System.Collections.Generic.List<(uint Id, double X, double Y, string Name)> halte = new()
        {
            (4962518u, 1287, -1209, "Bf Aumund"), (4962568u, 749, -734, "Ascherfeld"),
            (4962564u, 700, -324, "Aumunder Kirche"), (4997829u, 554, -187, "Gerhard-Rohlfs-Str"),
            (338560u, 203, 105, "Bf Vegesack")
        };
        // Der Weg zwischen zwei Halten: Anfang, eine zur Seite versetzte Mitte, Ende.
        System.Collections.Generic.List<(float[] Xs, float[] Ys, bool Abgeschlossen)> weg = new();
        // Builds one three-point segment per pair of neighbouring stops, so five stops give four
        // segments. For the first pair (1287,-1209) and (749,-734), the middle point is (1018+40,
        // -971.5-25) = (1058, -996.5).
        for (int i = 0; i + 1 < halte.Count; i++)
        {
            double ax = halte[i].X, ay = halte[i].Y, bx = halte[i + 1].X, by = halte[i + 1].Y;
            float mx = (float)((ax + bx) / 2 + 40), my = (float)((ay + by) / 2 - 25);
            weg.Add(((new[] { (float)ax, mx, (float)bx }), (new[] { (float)ay, my, (float)by }), false));
        }

        Aufnehmen("karte_halte", f => f.ProbeStand(4.0, 740, -530, halte, 0u, weg));
        Aufnehmen("karte_naechster", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35));
        Aufnehmen("karte_nah", f => f.ProbeStand(1.6, 740, -600, halte, 338560u, weg, -1, 2.35));
        Aufnehmen("karte_kurs_oben", f => f.ProbeStand(1.6, 740, -600, halte, 338560u, weg, -1, 2.35, true));
        Aufnehmen("karte_dunkel", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, "dunkel"));
        Aufnehmen("karte_glas", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, "glas"));
        Aufnehmen("karte_hell", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, "hell"));
        Aufnehmen("karte_tempo", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, null, -1, null, 30));
        Aufnehmen("karte_tempo_120", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, null, -1, null, 120));
        // Zeiten je Halt.
        Dictionary<uint, int[]> zeiten = new() { [4962518u] = new[] { 50520 }, [4962568u] = new[] { 50700 }, [4962564u] = new[] { 50880 }, [4997829u] = new[] { 51000 }, [338560u] = new[] { 51180 } };
        Aufnehmen("karte_halt_zeit", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, -1, 2.35, false, null, 1, zeiten));
        // Temporarily swaps the first player for one with a different fifth constructor value, and
        // restores it after the next capture so later captures see the original list.
        var erster = leute[0]; leute[0] = new KartenPunkt("FahrerEins", 4643, "98", "3509", -180, 720, -600, true, false, false);
        Aufnehmen("karte_halt_erwartet", f => f.ProbeStand(4.0, 740, -530, halte, 4962568u, weg, -1, 2.35, false, null, 1, zeiten));
        leute[0] = erster;
        Aufnehmen("karte_karte", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg, 1, 2.35));
        Aufnehmen("karte_naechster_fern", f => f.ProbeStand(5.5, 740, -530, halte, 338560u, weg));
        // Roadmap.OhneStrassen is static and stays set for both following captures; it is reset
        // right after them.
        Roadmap.OhneStrassen = true;
        Aufnehmen("karte_ohne_strassen", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg));
        Aufnehmen("karte_ohne_strassen_fern", f => f.ProbeStand(5.5, 740, -530, halte, 338560u, weg));
        Roadmap.OhneStrassen = false;
        // Roadmap.Modern is switched off for one capture and back on afterwards, again because it
        // is shared static state.
        Roadmap.Modern = false;
        Aufnehmen("karte_alt", f => f.ProbeStand(4.0, 740, -530, halte, 338560u, weg));
        Roadmap.Modern = true;

        // Ziehen bei gedrehter Karte: der gegriffene Punkt muss unter dem Zeiger bleiben.
        foreach (double grad in new[] { 0d, 90d, 135d, -60d, 180d })
        {
            using (LivekarteForm f = new(() => leute, () => "HB_2027_Bremen-Nord_PATREON", () => Array.Empty<uint>(), null, null, null))
            {
                f.Size = new Size(760, 380);
                f.Location = new Point(-4000, -4000);
                f.Show();
                f.ProbeStand(4.0, 740, -530, halte, 0u, weg);
                (PointF vorher, PointF nachher) = f.ProbeZiehen(grad * Math.PI / 180, 760, -540, 40, -25);
                // The expected point is the earlier screen position, rounded, plus the drag of
                // (40, -25). For example, a point at (100.4, 50.7) should end up at (140, 26). The
                // summed x and y deviation must stay below 1.5 px.
                double abweichung = Math.Abs(nachher.X - (Math.Round((double)vorher.X) + 40))
                                  + Math.Abs(nachher.Y - (Math.Round((double)vorher.Y) - 25));
                bool ok = abweichung < 1.5;
                Console.WriteLine($"{(ok ? "ok    " : "FEHLER")} Ziehen bei {grad} Grad: Punkt bleibt unter dem Zeiger (Abweichung {abweichung:F1} px)");
                if (!ok) Environment.ExitCode = 1;
                f.Hide();
            }
        }
    }
}
