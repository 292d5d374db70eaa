/*
 * Checks the header bar form and records each check as an "ok" or "FEHLER" line. Bildschirm and
 * Laufen both build the bar through Aufstellen, which fills it with fixed sample values and shows
 * it. Both render it through Speichern, which writes a scaled PNG and counts the colours in one
 * row of the unscaled capture. Laufen first checks the static formatting helpers, then moves a
 * live bar against the screen edges and breaks its gear window on purpose. Failures are counted,
 * printed and written to a file, and any failure sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Probe fuer die <see cref="KopfLeisteForm"/>: was die Leiste zu Verspaetung und Linie zeigt,
/// wohin sie sich schieben laesst, wo Tafeln aufgehen und dass sich das Zahnrad selbst repariert;
/// dazu ein Bild der Leiste mit ausgedachtem Inhalt.
/// </summary>
public static class KopfProbe
{
    /// <summary>
    /// Zeichnet die Leiste mit Beispielinhalt in <paramref name="datei"/> (PNG), um
    /// <paramref name="faktor"/> vergroessert. 0, wenn ein Bild mit Inhalt entstand, sonst 1.
    /// </summary>
    public static int Bildschirm(string datei, double faktor)
    {
        try
        {
            using var leiste = Aufstellen();
            int farben = Speichern(leiste, datei, faktor);
            Console.WriteLine($"Kopfleiste: {datei} ({farben} Farben)");
            // A middle row of a single colour is taken to mean nothing was drawn, so only more
            // than one colour gives 0; any exception also gives 1 after its message is printed.
            return farben > 1 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine("FEHLER Kopfleiste: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Schreibt den Bericht nach <paramref name="datei"/>; mit <paramref name="bild"/> auch ein Bild
    /// der Leiste am Ende der Probe. Bei einem Fehler wird der Exit-Code 1.
    /// </summary>
    public static void Laufen(string datei, string? bild)
    {
        var sb = new StringBuilder();
        int fehler = 0;
        // Pruefe counts each failed check in fehler and adds an aligned ok or FEHLER line to sb;
        // only fehler decides the summary line and the exit code at the end.
        void Pruefe(bool gut, string text)
        {
            if (!gut) fehler++;
            sb.AppendLine((gut ? "  ok      " : "  FEHLER  ") + text);
        }
        sb.AppendLine("Kopfleiste - Selbsttest");

        sb.AppendLine("Verspaetung");
        // Each row pairs a delay in seconds with the label and text that VspLabel and VspWert must
        // produce; negative seconds mean early, and int.MinValue is printed as "ohne Meldung"
        // instead of a seconds count.
        foreach (var (sek, label, wert) in new[]
        {
            (int.MinValue, "Fahrplanlage", "—"),
            (30, "Pünktlich", "+0,5 min"),
            (-59, "Pünktlich", "\u22121,0 min"),
            (2, "Pünktlich", "±0 min"),
            (200, "Verspätung", "+3,5 min"),
            (-120, "Zu früh", "\u22122,0 min"),
            (700, "Verspätung", "+12 min"),
        })
        {
            var l = KopfLeisteForm.VspLabel(sek);
            var w = KopfLeisteForm.VspWert(sek);
            Pruefe(l == label && w == wert, $"{(sek == int.MinValue ? "ohne Meldung" : sek + " s")}: {l} {w} (soll {label} {wert})");
        }
        Pruefe(KopfLeisteForm.VspBlock(59) != KopfLeisteForm.VspBlock(60), "ab einer Minute Verspaetung wechselt der Block die Farbe");

        sb.AppendLine("Linienfarbe");
        // The colour returned for this map name is the accent reference for the unknown-line check
        // below.
        var akzent = KopfLeisteForm.LinienFarbe("Grundorf", "93");
        Pruefe(KopfLeisteForm.LinienFarbe("Bremen-Nord_V2", "93").ToArgb() == ColorTranslator.FromHtml("#f7d117").ToArgb(),
            "Bremen Nord: Linie 93 gelb");
        Pruefe(KopfLeisteForm.LinienFarbe("Bremen Nord", " n5 ") == KopfLeisteForm.LinienFarbe("Bremen Nord", "N5"),
            "gross oder klein, mit Leerzeichen: dieselbe Farbe");
        Pruefe(KopfLeisteForm.LinienFarbe("Bremen Nord", "123") == akzent, "unbekannte Linie: Akzent");
        Pruefe(KopfLeisteForm.SchriftAuf(ColorTranslator.FromHtml("#f7d117")) != Color.White
               && KopfLeisteForm.SchriftAuf(ColorTranslator.FromHtml("#312783")) == Color.White,
            "dunkle Schrift auf Gelb, weisse auf Blau");

        sb.AppendLine("Deckkraft");
        // Exact double comparison: the check expects 5 to be raised to 0.2, 100 to be lowered to
        // 0.99 and 75 to come back as 0.75.
        Pruefe(KopfLeisteForm.Deckungswert(5) == 0.2 && KopfLeisteForm.Deckungswert(100) == 0.99
               && KopfLeisteForm.Deckungswert(75) == 0.75, "20..99 %, nie ganz durchsichtig oder ganz deckend");

        sb.AppendLine("Die Leiste am Bildschirm");
        try
        {
            using var leiste = Aufstellen();
            var schirm = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1280, 720);
            var meldungen = new List<string>();
            // Every message the bar raises is collected, so the gear repair checks can look for
            // their exact text.
            leiste.Meldung += meldungen.Add;

            Pruefe(leiste.Width == schirm.Width && leiste.Height == 66, $"ganze Breite, 66 hoch ({leiste.Size})");
            var knopf = leiste.KnopfFeld;
            Pruefe(knopf.Width > 0 && knopf.Right <= leiste.Width, $"das Zahnrad hat seinen Platz ({knopf})");
            // ProbeZahnrad is in screen coordinates and KnopfFeld is relative to the bar, so the
            // two must differ by exactly the bar's Left and Top.
            Pruefe(leiste.ProbeZahnrad == new Rectangle(leiste.Left + knopf.X, leiste.Top + knopf.Y, knopf.Width, knopf.Height),
                "das Zahnradfenster liegt auf dem Platz");

            // Shifting 40 pixels above the top, and later 100000 below, must clamp the bar to the
            // screen edge each time; the position for a 300 high panel flips from below the bar to
            // above it.
            leiste.ProbeVersatz(-40);
            Pruefe(leiste.Top == schirm.Top, "nicht ueber den oberen Rand");
            Pruefe(leiste.ProbeTafelOben(300) == leiste.Bottom, "oben: Tafeln gehen unter der Leiste auf");
            leiste.ProbeVersatz(100000);
            Pruefe(leiste.Bottom == schirm.Bottom, $"nicht unter den unteren Rand ({leiste.Top})");
            Pruefe(leiste.ProbeTafelOben(300) == leiste.Top - 300, "unten: Tafeln gehen ueber der Leiste auf");
            Pruefe(leiste.ProbeZahnrad.Top == leiste.Top + knopf.Y, "das Zahnrad zieht mit");
            leiste.ProbeVersatz(0);

            // Versteckt und entsorgt repariert die Leiste ohne Windows-Aufrufe; ein verrutschtes,
            // sichtbares Zahnrad erkennt sie erst nach IsWindowVisible (user32), darum fehlt es hier.
            foreach (var (art, was) in new[] { (1, "war versteckt"), (2, "Fenster war entsorgt - neu angelegt") })
            {
                leiste.ProbeZahnradStoeren(art);
                leiste.AnDenRand();
                Application.DoEvents();
                Pruefe(leiste.ProbeZahnradSichtbar && meldungen.Exists(m => m == "Kopfleiste: Zahnrad repariert - " + was),
                    $"Zahnrad {was}: wieder da und gemeldet");
            }

            if (bild != null) Pruefe(Speichern(leiste, bild, 1) > 1, "Bild: " + bild);
        }
        catch (Exception ex)
        {
            // An exception anywhere in this block counts as one failure and skips the remaining
            // screen checks, but the report is still finished and written.
            Pruefe(false, "die Leiste wirft " + ex.GetType().Name + ": " + ex.Message);
        }

        sb.AppendLine(fehler == 0 ? "Bestanden." : $"{fehler} FEHLER");
        Console.Write(sb.ToString());
        // A failed write is ignored; the report has already gone to the console.
        try { File.WriteAllText(datei, sb.ToString()); } catch { }
        // The exit code is only ever set to 1 here and never reset to 0.
        if (fehler > 0) Environment.ExitCode = 1;
    }

    /// <summary>Zeigt die Leiste mit einem Beispiel-Dienst und zeichnet sie einmal, damit sie vermessen ist.</summary>
    private static KopfLeisteForm Aufstellen()
    {
        // The returned form is owned by the caller; both callers dispose it with using.
        var leiste = new KopfLeisteForm();
        leiste.Setze("M. Probe", "Umlauf 93/2", "93", "Vegesack Bf", 200, "Lesum Bf", "14:32", "450 m",
            "14:28", "21 °C", "12 °C", "Bremen Nord", 38, 90, 4, 17);
        // Showing the form and pumping the message queue creates its window before the capture
        // below reads Width and Height.
        leiste.Show();
        Application.DoEvents();
        using (var vorab = new Bitmap(leiste.Width, leiste.Height))
            leiste.DrawToBitmap(vorab, new Rectangle(0, 0, leiste.Width, leiste.Height));
        return leiste;
    }

    /// <summary>Zeichnet die Leiste vergroessert als PNG; liefert die Zahl der Farben in einer Bildzeile.</summary>
    private static int Speichern(KopfLeisteForm leiste, string datei, double faktor)
    {
        using var roh = new Bitmap(leiste.Width, leiste.Height);
        leiste.DrawToBitmap(roh, new Rectangle(0, 0, leiste.Width, leiste.Height));
        // The scaled size is rounded and kept at 1 pixel or more: a 1280 by 66 capture at faktor
        // 1.5 becomes 1920 by 99, and a tiny factor still gives a 1 by 1 bitmap.
        var w = Math.Max(1, (int)Math.Round(roh.Width * faktor));
        var h = Math.Max(1, (int)Math.Round(roh.Height * faktor));
        using var gross = new Bitmap(w, h);
        using (var g = Graphics.FromImage(gross))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(roh, 0, 0, w, h);
        }
        // Resolving the full path first means a bare file name still yields a folder, so the
        // folder can be created before saving.
        var ordner = Path.GetDirectoryName(Path.GetFullPath(datei));
        if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
        gross.Save(datei, ImageFormat.Png);
        var farben = new HashSet<int>();
        // Colours are counted in the middle row of the unscaled capture, so bicubic smoothing of
        // the PNG cannot add colours to the count.
        for (int x = 0; x < roh.Width; x++) farben.Add(roh.GetPixel(x, roh.Height / 2).ToArgb());
        return farben.Count;
    }
}
