/*
 * Runs a self-test of the leaderboard and writes a plain-text report to the given file, returning
 * 0 when every case passes and 1 otherwise. The local Pruefe records each case as an ok or FEHLER
 * line and counts failures in a captured variable. Blatt feeds paging parameters to
 * MainForm.BestenBlaettern and compares its button flags and hint text. Balken draws a BestenZeile
 * into a bitmap and counts accent-coloured pixels on one row to measure the bar.
 */
using System.Drawing;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest der Bestenliste: das Blaettern (<see cref="MainForm.BestenBlaettern"/>) mit Hinweiszeile
/// und Knoepfen, und der Balken einer <see cref="BestenZeile"/>, der einen Anteil ausserhalb 0..1
/// abschneidet. Das Ergebnis steht in der Datei.
/// </summary>
public static class BestenProbe
{
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Bestenliste - Selbsttest");
        aus.AppendLine();
        int schlecht = 0;
        // Captures aus and schlecht from the enclosing method, so every check made by Blatt and by
        // the bar tests lands in the same report and the same failure count.
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        aus.AppendLine("Blaettern");
        void Blatt(string was, int ab, int aufSeite, int gesamt, int eigener, bool knoepfe, bool zurueck, bool vor, string text)
        {
            var b = MainForm.BestenBlaettern(ab, aufSeite, gesamt, eigener);
            Pruefe(b.Knoepfe == knoepfe && b.Zurueck == zurueck && b.Vor == vor && b.Text == text,
                $"{was}: \"{b.Text}\", Knoepfe {b.Knoepfe}, zurueck {b.Zurueck}, vor {b.Vor}");
        }
        // An empty page expects no buttons at all and the empty-list text, even though 12 entries
        // exist in total.
        Blatt("leer", 0, 0, 12, 3, false, false, false, Loc.T("Noch keine Fahrten ausgewertet."));
        Blatt("fuenf passen auf eine Seite", 0, 5, 5, 2, false, false, false, Loc.T("Nach Erfahrung, alle Karten zusammen."));
        // The expected text is built through the same Loc.T formats as the code under test, so the
        // cases hold in any UI language; start 0 with 5 on the page reads as 1-5 of 12.
        Blatt("erste von drei Seiten", 0, 5, 12, 0, true, false, true, string.Format(Loc.T("{0}-{1} von {2}"), 1, 5, 12));
        Blatt("mittlere Seite mit eigenem Platz", 5, 5, 12, 3, true, true, true,
            string.Format(Loc.T("{0}-{1} von {2}"), 6, 10, 12) + " · " + string.Format(Loc.T("du: Platz {0}"), 3));
        Blatt("letzte, kurze Seite", 10, 2, 12, 0, true, true, false, string.Format(Loc.T("{0}-{1} von {2}"), 11, 12, 12));

        aus.AppendLine();
        aus.AppendLine("Der Balken unter der Zeile");
        int Balken(double anteil)
        {
            using var z = new BestenZeile { Width = 234, Platz = 1, Spieler = "Anton", Xp = 2000, Stufe = 4, Anteil = anteil };
            using var bild = new Bitmap(z.Width, z.Height);
            z.DrawToBitmap(bild, new Rectangle(0, 0, z.Width, z.Height));
            // Only the row four pixels above the bottom edge is scanned, starting at x 34; at
            // width 234 that leaves 200 columns, so a full share must give exactly 200 accent
            // pixels.
            int y = z.Height - 4, n = 0;
            for (int x = 34; x < z.Width; x++)
                if (bild.GetPixel(x, y).ToArgb() == Th.Accent.ToArgb()) n++;
            return n;
        }
        int halb = Balken(0.5), voll = Balken(1), zuviel = Balken(1.5), nichts = Balken(-0.2);
        // Half a share must land within one pixel of 100, which allows for rounding of the bar
        // width.
        Pruefe(Math.Abs(halb - 100) <= 1 && voll == 200, $"halber Anteil halber Balken ({halb} von {voll} px)");
        Pruefe(zuviel == voll && nichts == 0, $"ueber 1 bleibt voll ({zuviel}), unter 0 leer ({nichts})");

        aus.AppendLine();
        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        // A failing write is swallowed; the return value still reports the test result.
        try { File.WriteAllText(datei, aus.ToString()); }
        catch { }
        return schlecht == 0 ? 0 : 1;
    }
}
