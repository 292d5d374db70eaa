/*
 * Drives one real KopfLeisteForm through the IBIS panel's life cycle from a console run and prints
 * one ok or FEHLER line per check. The bar is placed far off-screen at (-30000, -30000) and then
 * shown. Application.DoEvents follows every toggle, click, hide and dispose so that pending window
 * messages are handled before ProbeTafel or IsDisposed is read. All sections share the same bar,
 * so each depends on the state the previous one left behind. Zeige tallies failures, and Laufen
 * returns 1 if any check failed, otherwise 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Probe fuer den Lebenslauf der IBIS-Tafel: Auf- und Zuklappen, das Kreuz oben rechts,
/// sowie Verstecken und Abbau der Leiste bei offener Tafel.
/// Liefert 0, wenn alles bestanden ist, sonst 1.
/// </summary>
public static class IbisFensterProbe
{
    public static int Laufen()
    {
        int fehler = 0;
        Console.WriteLine("IBIS-Tafel - Lebenslauf");
        Console.WriteLine();

        // The using declaration disposes the bar at the end as well, after the explicit Dispose in
        // the last section.
        using var leiste = new KopfLeisteForm();
        leiste.StartPosition = FormStartPosition.Manual;
        leiste.Location = new Point(-30000, -30000);
        leiste.Show();
        Application.DoEvents();

        Console.WriteLine("Aufklappen und zuklappen");
        Zeige(null == leiste.ProbeTafel, "am Anfang ist keine Tafel offen", ref fehler);

        // The first toggle is expected to open the panel, and the second one to close it.
        leiste.ProbeIbisUmschalten();
        Application.DoEvents();
        var erste = leiste.ProbeTafel;
        Zeige(null != erste,             "nach dem ersten Druck steht die Tafel",       ref fehler);

        // The close step is wrapped so that an exception counts as a failed check instead of
        // ending the run.
        try { leiste.ProbeIbisUmschalten(); Application.DoEvents();
              Zeige(true,  "Zuklappen ohne Ausnahme", ref fehler); }
        catch (Exception ex)
        {
            Zeige(false, "Zuklappen wirft " + ex.GetType().Name + ": " + ex.Message, ref fehler);
        }
        Zeige(null == leiste.ProbeTafel, "danach ist keine Tafel mehr gemerkt",                 ref fehler);
        // IsDisposed separates a disposed window from one that is only hidden. The null guard
        // covers a failed open, which was already counted above.
        Zeige(null == erste || erste.IsDisposed,
                               "das Fenster ist wirklich weg, nicht nur versteckt", ref fehler);

        Console.WriteLine();
        Console.WriteLine("Zweimal hintereinander");
        // Two further open-close cycles confirm that the bar can reopen the panel after it has
        // been closed.
        for (int i = 1; i <= 2; i++)
        {
            try
            {
                leiste.ProbeIbisUmschalten();
                Application.DoEvents();
                leiste.ProbeIbisUmschalten();
                Application.DoEvents();
                Zeige(null == leiste.ProbeTafel, $"Durchgang {i} auf und zu", ref fehler);
            }
            catch (Exception ex)
            {
                Zeige(false, $"Durchgang {i} wirft " + ex.GetType().Name + ": " + ex.Message, ref fehler);
            }
        }

        Console.WriteLine();
        Console.WriteLine("Das Kreuz oben rechts");
        // A fresh panel is opened for the close-button checks.
        leiste.ProbeIbisUmschalten();
        Application.DoEvents();
        var kreuzform = leiste.ProbeTafel;
        Zeige(null != kreuzform, "die Tafel steht", ref fehler);
        if (null != kreuzform)
        {
            // Einmal zeichnen, damit das Layout steht.
            using (var vorm = new Bitmap(kreuzform.Width, kreuzform.Height))
                kreuzform.DrawToBitmap(vorm, new Rectangle(0, 0, kreuzform.Width, kreuzform.Height));

            // The button rectangle must lie inside the window's width. Its bottom must be at most
            // 30, keeping it in the header strip, and it must start right of the routes tab.
            var kreuz = kreuzform.ProbeZuKnopf;
            Zeige(kreuz.Left >= 0 && kreuz.Top >= 0 && kreuz.Right <= kreuzform.Width,
                                      "das Kreuz liegt im Fenster",                       ref fehler);
            Zeige(kreuz.Bottom <= 30,    "und in der Kopfzeile, nicht in der Liste",         ref fehler);
            Zeige(kreuz.Left > kreuzform.ProbeReiterRouten.Right,
                                      "es sitzt rechts der Reiter, nicht darauf",         ref fehler);

            // A click 30 pixels left of the button and 10 below its top must leave the panel open.
            try { kreuzform.ProbeKlick(new Point(kreuz.Left - 30, kreuz.Top + 10));
                  Application.DoEvents();
                  Zeige(null != leiste.ProbeTafel, "ein Klick daneben schliesst nicht", ref fehler); }
            catch (Exception ex)
                   { Zeige(false, "Klick daneben wirft " + ex.GetType().Name + ": " + ex.Message, ref fehler); }

            // The click aims at the button's centre. For example, X 300, width 20, Y 5 and height
            // 20 give the point (310, 15).
            try { kreuzform.ProbeKlick(new Point(kreuz.X + kreuz.Width / 2, kreuz.Y + kreuz.Height / 2));
                  Application.DoEvents();
                  Zeige(true,  "Klick auf das Kreuz ohne Ausnahme", ref fehler); }
            catch (Exception ex)
                   { Zeige(false, "Klick auf das Kreuz wirft " + ex.GetType().Name + ": " + ex.Message, ref fehler); }

            Zeige(null == leiste.ProbeTafel, "danach merkt sich die Leiste keine Tafel mehr",     ref fehler);
            Zeige(kreuzform.IsDisposed,      "und das Fenster ist wirklich weg",                  ref fehler);
        }

        Console.WriteLine();
        Console.WriteLine("Die Leiste verschwindet, die Tafel steht offen");
        // Hiding the bar while the panel is open is expected to close and dispose the panel, not
        // just drop the reference to it.
        leiste.ProbeIbisUmschalten();
        Application.DoEvents();
        var eigenstaendig = leiste.ProbeTafel;
        Zeige(null != eigenstaendig,        "die Tafel steht",                                                   ref fehler);
        leiste.Hide();
        Application.DoEvents();
        Zeige(null == leiste.ProbeTafel,    "die versteckte Leiste nimmt die Tafel mit",       ref fehler);
        Zeige(null == eigenstaendig || eigenstaendig.IsDisposed,
                               "und zwar richtig, nicht nur vergessen",   ref fehler);

        Console.WriteLine();
        Console.WriteLine("Die Leiste wird abgebaut, die Tafel steht offen");
        // The bar is shown again and the panel reopened, so that disposing the bar can be checked
        // for taking the open panel with it.
        leiste.Show();
        Application.DoEvents();
        leiste.ProbeIbisUmschalten();
        Application.DoEvents();
        var verwaist = leiste.ProbeTafel;
        Zeige(null != verwaist,             "die Tafel steht",                                                   ref fehler);
        leiste.Dispose();
        Application.DoEvents();
        Zeige(null == verwaist || verwaist.IsDisposed,
                               "das Aufraeumen der Leiste nimmt sie mit",                 ref fehler);

        Console.WriteLine();
        Console.WriteLine(fehler == 0 ? "Bestanden." : $"{fehler} FEHLER");
        // The result is an exit-style code: 0 when every check passed, 1 otherwise.
        return fehler != 0 ? 1 : 0;
    }

    /// <summary>
    /// Both prefixes are ten characters wide, so the check texts line up. Only false results
    /// increase the shared counter.
    /// </summary>
    private static void Zeige(bool gut, string text, ref int fehler)
    {
        if (!gut) fehler++;
        Console.WriteLine((gut ? "  ok      " : "  FEHLER  ") + text);
    }
}
