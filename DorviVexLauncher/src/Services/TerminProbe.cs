/*
 * Runs a console self-test of the shift exchange and renders PNG pictures into the given folder,
 * returning 0 when it passes and 1 otherwise. The local helper Check counts failures in the shared
 * counter schlecht, and the three render helpers each return 1 for a written picture, so a pass
 * needs zero failures and exactly four pictures. Beispiele supplies the same five sample
 * appointments to the list checks and to the rendered pages. Startfensterbild reports its own
 * checks through Environment.ExitCode instead of schlecht. It also creates no directory, so it
 * relies on Bild and Fensterbild running first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Der Selbsttest für die Schichtbörse: prüft das Lesen der Uhrzeit, die Beispielliste, den
/// Erinnerungszeitpunkt und das Kartenfeld und malt die Bilder in beiden Farbwelten.
/// </summary>
internal static class TerminProbe
{
    internal static int Laufen(string ordner)
    {
        // Captured by the local Check function declared after the return, so every failed check
        // anywhere in Laufen lands here.
        int schlecht = 0;
        Console.WriteLine("Schichtboerse - Selbsttest");
        Console.WriteLine();

        // die Uhrzeit lesen
        Check(VerabredungFenster.UhrzeitLesen("19:00") == new TimeSpan(19, 0, 0), "\"19:00\"");
        // Dot, comma, bare-hour and four-digit forms are all expected to give the same TimeSpan.
        // The invalid cases below are expected to yield null rather than throw, so hour 25 and
        // minute 75 must be rejected.
        Check(VerabredungFenster.UhrzeitLesen("19.00") == new TimeSpan(19, 0, 0), "\"19.00\" - der Punkt zaehlt auch");
        Check(VerabredungFenster.UhrzeitLesen("19,30") == new TimeSpan(19, 30, 0), "\"19,30\" ebenso");
        Check(VerabredungFenster.UhrzeitLesen("19") == new TimeSpan(19, 0, 0), "\"19\" sind neunzehn Uhr");
        Check(VerabredungFenster.UhrzeitLesen("1930") == new TimeSpan(19, 30, 0), "\"1930\" auch");
        Check(VerabredungFenster.UhrzeitLesen(" 7:05 ") == new TimeSpan(7, 5, 0), "Leerzeichen stoeren nicht");
        Check(VerabredungFenster.UhrzeitLesen("") == null, "leer ist keine Uhrzeit");
        Check(VerabredungFenster.UhrzeitLesen("abends") == null, "\"abends\" auch nicht");
        Check(VerabredungFenster.UhrzeitLesen("25:00") == null, "und 25 Uhr gibt es nicht");
        Check(VerabredungFenster.UhrzeitLesen("19:75") == null, "75 Minuten ebenso wenig");
        Console.WriteLine();

        // fünf Verabredungen
        var ansicht = new VerabredungenAnsicht();
        // Feeds the sample list straight into the view, so the row checks below do not depend on a
        // server.
        ansicht.ProbeTermine(Beispiele());
        // If ItemsSource is not an enumerable of objects, the list falls back to empty, so the
        // count check fails instead of throwing.
        var zeilen = (ansicht.ListeTermine.ItemsSource as IEnumerable<object>)?
            .OfType<VerabredungenAnsicht.TerminZeile>().ToList() ?? new();
        Check(zeilen.Count == 5, $"fuenf Zeilen ({zeilen.Count})");
        // The sample that started 20 minutes ago is the earliest of the five, so it is expected as
        // the first row when rows are ordered by start.
        Check(zeilen.Count > 0 && zeilen[0].Titel == "Laeuft gerade",
            $"die naechste steht oben ({(zeilen.Count > 0 ? zeilen[0].Titel : "-")})");

        // die verschiedenen Lagen
        var heute = Zeile(zeilen, "Feierabendrunde");
        Check(heute is not null && heute.Tag == Sprache.T("Heute"), $"heute heisst Heute ({heute?.Tag})");
        Check(heute is not null && heute.Knopf == Sprache.T("Ich bin dabei") && heute.KnopfGeht,
            $"und laedt zum Eintragen ({heute?.Knopf})");
        // Sample 1 lists two participants, so the participant text is expected to name the creator
        // and the count 2.
        Check(heute is not null && heute.Leute.Contains("Testfahrer") && heute.Leute.Contains("2"),
            $"wer dabei ist, steht dabei ({heute?.Leute})");
        var morgen = Zeile(zeilen, "Spandau am Abend");
        Check(morgen is not null && morgen.Tag == Sprache.T("Morgen"), $"morgen heisst Morgen ({morgen?.Tag})");
        Check(morgen is not null && morgen.Knopf == Sprache.T("Doch nicht") && morgen.IchDabei && morgen.KnopfGeht,
            $"wo ich dabei bin, steht \"Doch nicht\" ({morgen?.Knopf})");
        var meiner = Zeile(zeilen, "Sonntagsdienst");
        Check(meiner is not null && meiner.Knopf == Sprache.T("Absagen") && meiner.Meiner && meiner.KnopfGeht,
            $"meine eigene sagt man ab ({meiner?.Knopf})");
        var voll = Zeile(zeilen, "Tettau zu viert");
        Check(voll is not null && voll.Knopf == Sprache.T("Voll") && !voll.KnopfGeht,
            $"eine volle ist nicht anklickbar ({voll?.Knopf})");
        // Sample 4 has four participants against a limit of 4, which makes it full; with that many
        // names, the text is expected to show a "+" count.
        Check(voll is not null && voll.Leute.Contains("+"), $"und bei vielen wird gezaehlt statt aufgezaehlt ({voll?.Leute})");
        // Any failure while listing maps is swallowed, and the start-button check is then skipped.
        // Sample 1 uses the first installed map folder, so its row should offer a start.
        bool kartenDa = false;
        try { kartenDa = Karten.Liste().Count > 0; } catch { }
        if (kartenDa)
            Check(heute is not null && heute.StartDa == Visibility.Visible, "bei einer installierten Karte steht \"OMSI starten\" da");
        // The null-conditional makes a missing row compare unequal to Collapsed, so it counts as a
        // failure.
        Check(Zeile(zeilen, "Tettau zu viert")?.StartDa == Visibility.Collapsed, "bei einer fremden Karte nicht");
        var jetztZeile = Zeile(zeilen, "Laeuft gerade");
        Check(jetztZeile is not null && jetztZeile.Marke == Sprache.T("läuft"), $"die laufende ist als solche vermerkt ({jetztZeile?.Marke})");
        Console.WriteLine();

        // der Erinnerungszeitpunkt – gegen eine feste Uhrzeit gerechnet
        var jetzt = new DateTime(2026, 9, 27, 18, 30, 0, DateTimeKind.Local);
        // +0.5 h is 19:00, inside the window. +2 h is 20:30, past 19:15. −0.15 h is nine minutes
        // back, 18:21, inside. −0.5 h is 18:00, before 18:15, so it falls outside.
        Check(Erinnerung(new[] { Termin(1, +0.5) }, Array.Empty<long>(), jetzt)?.Id == 1, "in einer halben Stunde: erinnert");
        Check(Erinnerung(new[] { Termin(2, +2) }, Array.Empty<long>(), jetzt) is null, "in zwei Stunden: noch nicht");
        Check(Erinnerung(new[] { Termin(3, -0.15) }, Array.Empty<long>(), jetzt)?.Id == 3, "vor zehn Minuten angefangen: erinnert");
        Check(Erinnerung(new[] { Termin(4, -0.5) }, Array.Empty<long>(), jetzt) is null, "vor einer halben Stunde: vorbei");
        Check(Erinnerung(new[] { Termin(5, +0.25, ichDabei: false) }, Array.Empty<long>(), jetzt) is null,
            "wo ich nicht eingetragen bin: nichts");
        Check(Erinnerung(new[] { Termin(6, +0.25) }, new[] { 6L }, jetzt) is null, "weggelegt: nichts mehr");
        // +0.6 h (19:06) and +0.2 h (18:42) are both inside the window. Ordering by start picks id
        // 8, and dismissing id 10 in the next case leaves id 9.
        Check(Erinnerung(new[] { Termin(7, +0.6), Termin(8, +0.2) }, Array.Empty<long>(), jetzt)?.Id == 8,
            "von zweien die naechste");
        Check(Erinnerung(new[] { Termin(9, +0.6), Termin(10, +0.2) }, new[] { 10L }, jetzt)?.Id == 9,
            "und wenn die weggelegt ist, die andere");
        Check(Erinnerung(Array.Empty<TerminClient.Termin>(), Array.Empty<long>(), jetzt) is null, "ohne Verabredung: nichts");
        Console.WriteLine();

        // das Fenster zum Ausschreiben: das Kartenfeld
        var fenster = VerabredungFenster.FuerProbe();
        var feld = fenster.FeldKarte;
        // The number of installed maps decides which branch runs below: list checks when maps
        // exist, the hint text when none do.
        int karten = feld.Items.Count;
        // With this text path, the editable combo box puts the Karte's Ordner value into its text
        // when an item is chosen.
        Check(System.Windows.Controls.TextSearch.GetTextPath(feld) == "Ordner",
            "im Feld landet der Ordner, nicht der Klarname");
        Check(feld.IsEditable, "eine andere Karte laesst sich trotzdem eintippen");
        if (karten > 0)
        {
            Check(feld.Items[0] is Karten.Karte, $"{karten} installierte Karten stehen zur Wahl");
            var erste = (Karten.Karte)feld.Items[0]!;
            Check(erste.Ordner.Length > 0, $"und jede hat einen Ordner ({erste.Ordner})");
        }
        else
            Check(fenster.TxtKartenHinweis.Text.Length > 0, "ohne installierte Karten steht der Grund da");
        Console.WriteLine();

        // die Bilder – in beiden Farbwelten
        int bilder = 0;
        // The light/dark setting is saved so the finally block restores it, even if building a
        // page throws after the switch to light.
        bool hellVorher = Farben.Hell;
        try
        {
            // This first set is rendered in whatever scheme was active, then the page is rendered
            // once more in the light scheme.
            var seite = new VerabredungenSeite();
            seite.ProbeTermine(Beispiele());
            bilder += Bild(ordner, "1-verabredungen", seite);
            bilder += Fensterbild(ordner, "2-ausschreiben");
            bilder += Startfensterbild(ordner, "3-mitfahren");

            Farben.Setzen(true);
            var seiteHell = new VerabredungenSeite();
            seiteHell.ProbeTermine(Beispiele());
            bilder += Bild(ordner, "1-verabredungen-hell", seiteHell);
        }
        finally { Farben.Setzen(hellVorher); }

        Console.WriteLine();
        // Four pictures are expected: the list page and both windows in the current scheme, plus
        // the list page in light.
        Console.WriteLine(schlecht == 0 && bilder == 4
            ? "Bestanden: die Schichtboerse zeigt, was sie zeigen soll."
            : $"DURCHGEFALLEN: {schlecht} Faelle, {bilder} von 4 Bildern.");
        return schlecht == 0 && bilder == 4 ? 0 : 1;

        // The dismissed ids come from a plain array instead of the per-account store behind
        // Terminwache.Weggelegt, so the checks neither read nor write remembered dismissals.
        TerminClient.Termin? Erinnerung(IEnumerable<TerminClient.Termin> t, long[] weg, DateTime quelle)
            => Terminwache.Erinnerung(t, quelle, x => weg.Contains(x));

        // The start is jetzt plus the given hours, converted to UTC and written in the sortable
        // "s" format. ichDabei defaults to true, so only the explicit false case is excluded for
        // not being signed up.
        TerminClient.Termin Termin(long id, double stunden, bool ichDabei = true)
            => new(id, "Bremen-Nord", jetzt.AddHours(stunden).ToUniversalTime().ToString("s"), "Runde " + id, "", 0,
                "Testfahrer", new List<string> { "Testfahrer" }, ichDabei, false);

        void Check(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        }

        // Returns null when no row has that title, and each check guards against null, so a
        // missing row is reported as a failure.
        VerabredungenAnsicht.TerminZeile? Zeile(IEnumerable<VerabredungenAnsicht.TerminZeile> liste, string titel)
            => liste.FirstOrDefault(z => z.Titel == titel);
    }

    /// <summary>
    /// Was die Bilder zeigen sollen: eine heute auf der ersten installierten Karte, eine morgen, bei
    /// der ich dabei bin, eine eigene, eine volle und eine, die gerade läuft.
    /// </summary>
    private static List<TerminClient.Termin> Beispiele()
    {
        // Writes each sample start as UTC in the sortable "s" format, the same way Termin does
        // above.
        string H(DateTime d) => d.ToUniversalTime().ToString("s");
        var heute = DateTime.Today;
        var ordner = "HB_2027_Bremen-Nord";
        // The fallback folder stays when listing fails or no map is installed. Otherwise sample 1
        // uses a real map folder so its row can offer a start.
        try { ordner = Karten.Liste().FirstOrDefault()?.Ordner ?? ordner; } catch { }
        // Exactly five entries, matching the five-row check in Laufen. Only sample 5 is placed
        // relative to DateTime.Now; the others sit on fixed hours from today.
        return new List<TerminClient.Termin>
        {
            // heute abend
            new(1, ordner, H(heute.AddHours(19)), "Feierabendrunde", "Linie 90 und 94, Leitstelle besetzt", 4, "Testfahrer",
                new List<string> { "Testfahrer", "Nachtbus" }, false, false),
            // fremde, morgen – ich bin eingetragen
            new(2, "Spandau", H(heute.AddDays(1).AddHours(20)), "Spandau am Abend", "gemuetlich, ohne Fahrplan", 0, "Linienprofi",
                new List<string> { "Linienprofi", "Schaffner7" }, true, false),
            // meine, die ich selbst ausgeschrieben habe
            new(3, "HB_2027_Bremen-Nord", H(heute.AddDays(2).AddHours(18).AddMinutes(30)), "Sonntagsdienst", "wer mag, faehrt den ganzen Umlauf", 6, "Schaffner7",
                new List<string> { "Schaffner7" }, true, true),
            // eine volle, von fremden Leuten
            new(4, "Tettau", H(heute.AddDays(3).AddHours(19)), "Tettau zu viert", "", 4, "Fahrgast99",
                new List<string> { "Fahrgast99", "Gelenkbus", "Linienprofi", "Haltewunsch" }, false, false),
            // die Runde gerade eben
            new(5, "HB_2027_Bremen-Nord", H(DateTime.Now.AddMinutes(-20)), "Laeuft gerade", "spontan", 0, "Rangierer",
                new List<string> { "Rangierer" }, false, false),
        };
    }

    /// <summary>
    /// Renders the window for announcing an appointment off-screen into a 460-pixel-wide PNG. It
    /// returns 1 on success and 0 after printing the exception message.
    /// </summary>
    private static int Fensterbild(string ordner, string name)
    {
        try
        {
            Directory.CreateDirectory(ordner);
            var koerper = VerabredungFenster.FuerProbe();
            var inhalt = (FrameworkElement)koerper.Content;
            koerper.Content = null; // der Inhalt muss aus dem Fenster heraus, bevor er woanders hinkommt
            var haut = new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["Bg"],
                Child = inhalt,
                Width = 460,
            };
            // Measuring against at most 900 and arranging to the desired height lets the picture
            // height follow the content. For example, 612.4 is rounded up to 613 by Math.Ceiling.
            haut.Measure(new System.Windows.Size(460, 900));
            haut.Arrange(new System.Windows.Rect(0, 0, 460, haut.DesiredSize.Height));
            haut.UpdateLayout();
            var hoehe = (int)Math.Ceiling(haut.ActualHeight);
            // At 96 DPI, one pixel equals one device-independent unit, so the bitmap matches the
            // 460-unit layout.
            var bild = new RenderTargetBitmap(460, hoehe, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bild.Render(haut);
            var pfad = Path.Combine(ordner, name + ".png");
            var pngs = new PngBitmapEncoder();
            pngs.Frames.Add(BitmapFrame.Create(bild));
            using (var ziel1 = File.Create(pfad)) pngs.Save(ziel1);
            // Releases the content from the temporary Border once the PNG is written.
            haut.Child = null;
            Console.WriteLine($"   {name}.png");
            return 1;
        }
        catch (Exception e) { Console.WriteLine($"   {name} FEHLER: {e.Message}"); return 0; }
    }

    // Ein Bild vom Mitfahrfenster, dazu die Prüfung des Einstiegspunkts
    private static int Startfensterbild(string ordner, string name)
    {
        try
        {
            // The same fallback as Beispiele: the first installed map folder if listing succeeds,
            // otherwise the fixed folder.
            var karte = "HB_2027_Bremen-Nord";
            try { karte = Karten.Liste().FirstOrDefault()?.Ordner ?? karte; } catch { }
            var fenster = MitfahrenFenster.FuerProbe(karte, DateTime.Today.AddHours(19), "Feierabendrunde");
            // der Einstiegspunkt: auf einer Karte mit Einstiegspunkten steht er zur Wahl und ist gewählt
            var feld = (ComboBox?)fenster.FindName("FeldEinstieg");
            var hatPunkte = false;
            try { hatPunkte = Einstiege.Liste(karte).Count > 0; } catch { /* ohne Einstiegspunkte bleibt das Feld aus */ }
            if (feld is null)
            {
                Console.WriteLine($"  FEHLER  das Feld fuer den Einstiegspunkt fehlt");
                // These checks cannot reach schlecht, so a failure here sets the process exit code
                // directly.
                Environment.ExitCode = 1;
            }
            else if (hatPunkte)
            {
                // With entry points available, the field must be both visible and preselected;
                // either lack sets the exit code to 1.
                var sicht = feld.Visibility == Visibility.Visible;
                var gewaehlt = feld.SelectedItem is not null;
                Console.WriteLine((sicht && gewaehlt ? "  ok      " : "  FEHLER  ")
                    + $"der Einstiegspunkt steht zur Wahl und ist vorausgewaehlt ({(sicht ? "sichtbar" : "versteckt")}, {(gewaehlt ? feld.SelectedItem?.ToString() : "nichts gewaehlt")})");
                if (!sicht || !gewaehlt) Environment.ExitCode = 1;
            }
            else
            {
                // Without entry points, any visibility other than Visible counts as hidden and
                // passes.
                var verdeckt = feld.Visibility != Visibility.Visible;
                Console.WriteLine((verdeckt ? "  ok      " : "  FEHLER  ") + $"ohne Einstiegspunkte bleibt das Feld weg");
                if (!verdeckt) Environment.ExitCode = 1;
            }
            var inhalt = (FrameworkElement)fenster.Content;
            fenster.Content = null; // der Inhalt muss aus dem Fenster heraus, bevor er woanders hinkommt
            var haut = new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["Bg"],
                Child = inhalt,
                Width = 460,
            };
            haut.Measure(new System.Windows.Size(460, 900));
            haut.Arrange(new System.Windows.Rect(0, 0, 460, haut.DesiredSize.Height));
            haut.UpdateLayout();
            var hoehe = (int)Math.Ceiling(haut.ActualHeight);
            var bild = new RenderTargetBitmap(460, hoehe, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bild.Render(haut);
            // No CreateDirectory here: in Laufen the folder already exists from Bild and
            // Fensterbild.
            var pfad = Path.Combine(ordner, name + ".png");
            var pngs = new PngBitmapEncoder();
            pngs.Frames.Add(BitmapFrame.Create(bild));
            using (var ziel1 = File.Create(pfad)) pngs.Save(ziel1);
            haut.Child = null;
            // The console line also reports how many buses, repaints and depot files the window's
            // lists hold.
            Console.WriteLine($"   {name}.png   ({fenster.FeldBus.Items.Count} Busse, {fenster.FeldRepaint.Items.Count} Lackierungen, {fenster.FeldHof.Items.Count} Hofdateien)");
            return 1;
        }
        catch (Exception e) { Console.WriteLine($"   {name} FEHLER: {e.Message}"); return 0; }
    }

    /// <summary>
    /// Renders a page at a fixed 1000×760 size, unlike the window pictures, whose height follows
    /// their content.
    /// </summary>
    private static int Bild(string ordner, string name, FrameworkElement seite)
    {
        try
        {
            // The first picture of a run goes through here, so this creates the output folder for
            // the later helpers.
            Directory.CreateDirectory(ordner);
            var haut = new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["Bg"],
                Child = seite,
                Width = 1000,
            };
            haut.Measure(new System.Windows.Size(1000, 760));
            haut.Arrange(new System.Windows.Rect(0, 0, 1000, 760));
            haut.UpdateLayout();
            var bild = new RenderTargetBitmap(1000, 760, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bild.Render(haut);
            var pfad = Path.Combine(ordner, name + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bild));
            using (var ziel = File.Create(pfad)) encoder.Save(ziel);
            // Detaches the page from the temporary Border after the PNG is saved.
            haut.Child = null;
            Console.WriteLine($"   {name}.png");
            return 1;
        }
        catch (Exception e) { Console.WriteLine($"   {name} FEHLER: {e.Message}"); return 0; }
    }
}
