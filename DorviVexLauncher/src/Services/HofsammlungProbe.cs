/*
 * Runs the Hofsammlung service through its whole cycle and writes a pass/fail report. Laufen
 * builds a throwaway OMSI folder under the temp path with sample buses and .hof files. It then
 * calls Verteilen, Einsammeln, UeberallSetzen and Zuruecksetzen in a fixed order, where each check
 * depends on the files left by the steps before it, and deletes the folder at the end. LaufenEcht
 * runs against a real folder instead and checks that each bus keeps the same .hof file names; it
 * can also render the options page to a PNG. Both write the collected lines as UTF-8 with a BOM
 * and return 0 when every check passed, otherwise 1.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalbeRo;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Selbsttest der Hofsammlung: einsammeln, verteilen, zuruecksetzen - einmal in einem leeren
/// OMSI-Ordner mit Probebussen, einmal an echten Daten.
/// </summary>
public static class HofsammlungProbe
{
    /// <summary>
    /// Fixtures are written and read back with the same single-byte encoding, so the string
    /// comparisons in the checks match byte for byte, including the umlaut in one header.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>Erzeugt einen Hof.</summary>
    private static string Hof(string name, int global, int ziele, string kopf = "Kommentar")
    {
        // The number of text lines per terminus depends on the global count: 4 gives 9 lines and 6
        // gives 12. A global count of 6 is what makes bremenC a different format in the test.
        var texte = 9;
        if (global == 6) texte = 12;
        var s = new StringBuilder();
        // CRLF line endings throughout, with the header text on the first line. Two files built
        // from the same arguments but a different kopf therefore differ only in that first line.
        s.Append(kopf).Append("\r\n\r\n[name]\r\n").Append(name).Append("\r\n\r\n[global_strings]\r\n").Append(global).Append("\r\n");
        for (var i = 0; i < global; i++) s.Append("Text ").Append(i).Append("\r\n");
        s.Append("\r\n");
        for (var i = 0; i < ziele; i++)
        {
            s.Append("[addterminus]\r\n").Append(i + 1).Append("\r\nZiel ").Append(i + 1).Append("\r\n");
            for (var j = 0; j < texte; j++) s.Append("Ziel ").Append(i + 1).Append(" Text ").Append(j).Append("\r\n");
            s.Append("\r\n");
        }
        // Fixed trailer block; the hardlink check later appends a second block of the same kind to
        // one collection file.
        s.Append("[infosystem_trip]\r\nFahrt 1\r\n");
        return s.ToString();
    }

    /// <summary>
    /// Order matters here: a dry run first for the figures, then the real collection, then a
    /// distribution that is expected to change nothing.
    /// </summary>
    public static int LaufenEcht(string omsi, string bericht, string bild)
    {
        var zeilen = new List<string> { "Hofsammlung an echten Daten - " + omsi };
        var schlecht = 0;
        // Counts a failure for each false check and logs every check with a fixed-width ok/FEHLER
        // prefix.
        void Pruefe(bool ok, string was) { if (!ok) schlecht++; zeilen.Add((ok ? "  ok      " : "  FEHLER  ") + was); }

        try
        {
            string vehicles = Path.Combine(omsi, "Vehicles");

            // Snapshot of bus folder name to its sorted, lower-cased .hof file names joined with
            // ';'. Only names are compared, so a file replaced by a link of the same name counts
            // as unchanged.
            Dictionary<string, string> Zuschnitt() => Directory.GetDirectories(vehicles).ToDictionary(
                d => Path.GetFileName(d),
                d => string.Join(";", Directory.GetFiles(d, "*.hof").Select(f => Path.GetFileName(f).ToLowerInvariant()).OrderBy(x => x)),
                StringComparer.OrdinalIgnoreCase);
            var vorher = Zuschnitt();

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // With the second argument false this only computes the plan; the temp test confirms
            // that no collection folder is created.
            var plan = Hofsammlung.Einsammeln(omsi, false, false);
            zeilen.Add($"  Plan: {plan.Dateien} Dateien aus {plan.Busse} Bussen, {plan.Gleich} gleich, {plan.Ersetzen} angeglichen, {plan.EigeneFassungen} eigene Fassungen ({sw.ElapsedMilliseconds} ms)");

            sw.Restart();
            plan = Hofsammlung.Einsammeln(omsi, true, false);
            zeilen.Add($"  Einsammeln: {sw.ElapsedMilliseconds} ms");

            sw.Restart();
            var danach = Hofsammlung.Verteilen(omsi);
            zeilen.Add($"  Verteilen danach: {danach.Kurz} ({sw.ElapsedMilliseconds} ms)");
            // Right after collecting, a distribution must add nothing, remove nothing and report
            // no errors.
            Pruefe(danach.Neu == 0 && danach.Entfernt == 0 && danach.Fehler == 0, "Verteilen direkt nach dem Einsammeln aendert nichts");

            var nachher = Zuschnitt();
            // Looks up each earlier bus in the new snapshot. A bus folder that vanished throws
            // here and ends in the ABBRUCH line.
            var veraendert = vorher.Where(v => nachher[v.Key] != v.Value).Select(v => v.Key).ToList();
            Pruefe(veraendert.Count == 0, "jeder Bus hat dieselben Hofdateien wie vorher" +
                (veraendert.Count > 0 ? ": " + string.Join(", ", veraendert.Take(5)) : ""));

            var stand = Hofsammlung.StandLesen(omsi);
            zeilen.Add($"  Stand: {stand.Sammeldateien} Sammeldateien, {stand.Verteilt} Verknuepfungen in {stand.Busse} Bussen");
            // Only reported, not checked: the number of .hof files in folders ending in _KI.
            var ki = Directory.GetDirectories(vehicles, "*_KI").Sum(d => Directory.GetFiles(d, "*.hof").Length);
            zeilen.Add($"  KI-Varianten unberuehrt: {ki} Dateien");

            // An empty image path skips rendering.
            if (bild.Length > 0) Bild(omsi, bild, zeilen);
        }
        catch (Exception ex) { schlecht++; zeilen.Add("  ABBRUCH " + ex); }

        zeilen.Add(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        // A report that cannot be written is ignored; the exit code still reflects the result.
        try { File.WriteAllLines(bericht, zeilen, new UTF8Encoding(true)); } catch { }
        return schlecht == 0 ? 0 : 1;
    }

    public static int Laufen(string bericht)
    {
        var zeilen = new List<string> { "Hofsammlung - Selbsttest" };
        var schlecht = 0;
        void Pruefe(bool ok, string was) { if (!ok) schlecht++; zeilen.Add((ok ? "  ok      " : "  FEHLER  ") + was); }

        // Creates missing parent folders and writes in Latin1, so sample files can also be dropped
        // straight into the collection folder.
        void Leg(string an, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(an)!);
            File.WriteAllText(an, text, Latin1);
        }

        // Unique temp root from the first 8 hex characters of a new Guid; the finally block
        // deletes it again.
        string omsi = Path.Combine(Path.GetTempPath(), "hofprobe-" + Guid.NewGuid().ToString("N")[..8]);

        // With the default empty file name this yields the bus folder itself, as used for BusD.
        string Bus(string bus, string datei = "") => Path.Combine(omsi, "Vehicles", bus, datei);
        string Sammeldatei(string datei) => Path.Combine(Hofsammlung.Ordner(omsi), datei);

        try
        {
            // Bremen fixtures: A has 3 termini and B has 5, which makes B the more complete one. C
            // uses 6 global strings, and modern has another inner name.
            string bremenA = Hof("Bremen", 4, 3, "Kommentar");
            string bremenB = Hof("Bremen", 4, 5, "Kommentar");          // etwas vollstaendiger
            string bremenC = Hof("Bremen", 6, 5, "Kommentar");          // anderes Format
            string modern = Hof("Bremen Modern", 4, 4, "Kommentar");
            string haltestellenhof = Hof("Grundorf", 4, 2, "Kommentar");

            Leg(Bus("BusA", "Bremen.hof"), bremenA);
            Leg(Bus("BusA", "Grundorf.hof"), haltestellenhof);
            Leg(Bus("BusB", "Bremen.hof"), bremenB);
            // Same content as BusA's Grundorf except for the header line, which must still count
            // as equal.
            Leg(Bus("BusB", "Grundorf.hof"), Hof("Grundorf", 4, 2, "Kommentar mit Umläuten"));        // nur der Kopfkommentar
            Leg(Bus("BusC", "Bremen.hof"), bremenC);
            // Identical to BusC, but in a _KI folder, which the service is expected to leave out
            // entirely.
            Leg(Bus("BusC_KI", "Bremen.hof"), bremenC);              // KI-Variante - eigene Welt
            Leg(Bus("BusE", "Bremen.hof"), modern);
            Leg(Bus("BusF", "Spandau.hof"), Hof("Spandau", 4, 2, "Kommentar"));
            // BusD has no .hof file at all, so it never counts as a bus with Hoefe.
            Leg(Bus("BusD", "bus.cfg"), "kein Hof");

            // --- erst einmal nichts tun ---
            zeilen.Add("");
            zeilen.Add("Ohne Sammelordner");
            // No Einsammeln has run yet, so Verteilen finds no collection folder and must not
            // create one.
            var nichts = Hofsammlung.Verteilen(omsi);
            Pruefe(nichts.Neu + nichts.Erneuert + nichts.Entfernt == 0 && !Directory.Exists(Hofsammlung.Ordner(omsi)),
                "nichts geschieht, kein Ordner wird angelegt");

            // --- einsammeln ---
            zeilen.Add("");
            zeilen.Add($"Einsammeln, erst nur rechnen");
            var plan = Hofsammlung.Einsammeln(omsi, false, false);
            // Expected figures: the names Bremen, Grundorf and Spandau make 3 files. Buses A, B,
            // C, E and F make 5. A, C and E each keep their own Bremen version, which makes 3.
            Pruefe(plan.Dateien == 3, $"drei Hofdateien (Bremen, Grundorf, Spandau): {plan.Dateien}");
            Pruefe(plan.Busse == 5, $"fuenf Busse mit Hoefen, ohne KI-Variante: {plan.Busse}");
            Pruefe(plan.EigeneFassungen == 3, $"drei eigene Fassungen bleiben (abweichend, anderes Format, anderer Name): {plan.EigeneFassungen}");
            Pruefe(plan.Abweichend == 1 && plan.Ersetzen == 0, $"die abweichende Bremen-Fassung von BusA wird ohne Wunsch nicht angeglichen: {plan.Abweichend}");
            // With the third argument true, BusA's differing Bremen is planned for replacement: 1
            // replaced, 2 kept.
            var plan2 = Hofsammlung.Einsammeln(omsi, false, true);
            Pruefe(plan2.Ersetzen == 1 && plan2.EigeneFassungen == 2, $"mit Angleichen: eine ersetzt, zwei bleiben: {plan2.Ersetzen}/{plan2.EigeneFassungen}");
            Pruefe(!Directory.Exists(Hofsammlung.Ordner(omsi)), "rechnen legt nichts an");

            zeilen.Add(""); zeilen.Add("Einsammeln");
            // Real collection: the collection's Bremen must be B's version, and both Grundorf
            // files become links.
            plan = Hofsammlung.Einsammeln(omsi, true, false);
            Pruefe(Ansehen(Sammeldatei("Bremen.hof")) == bremenB, "Sammelfassung von Bremen ist die vollstaendigste (BusB)");
            Pruefe(Ansehen(Bus("BusA", "Bremen.hof")) == bremenA, "BusA behaelt ohne Wunsch seine abweichende Fassung");
            Pruefe(Hofsammlung.IstVerteilt(omsi, "BusA", "Grundorf.hof") && Hofsammlung.IstVerteilt(omsi, "BusB", "Grundorf.hof"),
                "Grundorf (nur der Kopfkommentar verschieden) ist in beiden Bussen verknuepft");

            // Mit Angleichen: die eine abweichende Fassung (BusA) wird ersetzt, BusB ist schon gleich.
            zeilen.Add(""); zeilen.Add("Zweites Einsammeln mit Angleichen");
            // Collecting again with adjusting replaces only BusA, because BusB already holds the
            // collection version.
            var plan3 = Hofsammlung.Einsammeln(omsi, true, true);
            Pruefe(plan3.Ersetzen == 1, $"nur noch BusA wird angeglichen: {plan3.Ersetzen}");
            Pruefe(Ansehen(Bus("BusA", "Bremen.hof")) == bremenB, "BusA hat jetzt die Sammelfassung");
            Pruefe(Ansehen(Bus("BusC", "Bremen.hof")) == bremenC, "BusC behaelt seine Fassung im anderen Format");
            Pruefe(Ansehen(Bus("BusE", "Bremen.hof")) == modern, "BusE behaelt seinen Hof mit anderem inneren Namen");
            Pruefe(Ansehen(Bus("BusC_KI", "Bremen.hof")) == bremenC, "die KI-Variante bleibt unberuehrt");
            Pruefe(!Directory.EnumerateFiles(Bus("BusD", ""), "*.hof").Any(), "BusD bekommt keine Hofdatei");
            // BusA's old Bremen must be found at any depth under _Sicherung, and also under
            // _Fassungen/Bremen.
            Pruefe(Directory.GetFiles(Path.Combine(Hofsammlung.Ordner(omsi), "_Sicherung"), "Bremen.hof", SearchOption.AllDirectories).Any(f => Ansehen(f) == bremenA), "das Original von BusA ist gesichert");
            Pruefe(File.Exists(Path.Combine(Hofsammlung.Ordner(omsi), "_Fassungen", "Bremen", "aus BusA.hof")), "die alte Fassung liegt unter _Fassungen zum Austauschen");
            Pruefe(!Hofsammlung.UeberallAn(omsi, "Bremen.hof"), "Bremen geht nur in die Busse, die es hatten");
            Pruefe(File.Exists(Path.Combine(Hofsammlung.Ordner(omsi), "_bericht.txt")), "ein Bericht liegt im Ordner");

            // --- Verteilen direkt nach dem Einsammeln: nichts geschieht ---
            zeilen.Add(""); zeilen.Add("Verteilen direkt danach");
            var danach = Hofsammlung.Verteilen(omsi);
            Pruefe(danach.Neu == 0 && danach.Erneuert == 0 && danach.Entfernt == 0, "keine Ueberschwemmung, nichts neu: " + danach.Kurz);
            Pruefe(!File.Exists(Bus("BusF", "Bremen.hof")) && !File.Exists(Bus("BusA", "Spandau.hof")),
                "BusF bekommt kein Bremen, BusA kein Spandau");

            // --- etwas Neues in die Sammlung ---
            zeilen.Add(""); zeilen.Add("Neue Datei in die Sammlung gelegt");
            // A file placed directly in the collection goes to the buses whose format fits: A, B,
            // E and F make 4.
            Leg(Sammeldatei("Neu.hof"), Hof("Neu", 4, 2, "Kommentar"));
            var neu = Hofsammlung.Verteilen(omsi);
            Pruefe(neu.Neu == 4, $"in alle vier Busse mit passendem Format (A, B, E, F): {neu.Neu}");
            Pruefe(!File.Exists(Bus("BusC", "Neu.hof")) && !File.Exists(Bus("BusD", "Neu.hof")) && !File.Exists(Bus("BusC_KI", "Neu.hof")),
                "nicht in BusC (anderes Format), BusD (keine Hoefe), die KI-Variante");

            // Aenderung an der Sammeldatei steht sofort auch im Bus
            using (var f = new FileStream(Sammeldatei("Neu.hof"), FileMode.Append))
                f.Write(Latin1.GetBytes("[infosystem_trip]\r\nFahrt 2\r\n"));
            Pruefe(Ansehen(Bus("BusA", "Neu.hof")) == Ansehen(Sammeldatei("Neu.hof")),
                "Hardlink: eine Aenderung der Sammeldatei steht sofort im Bus");
            var geaendert = Hofsammlung.Verteilen(omsi);
            Pruefe(geaendert.Neu + geaendert.Erneuert + geaendert.Geaendert == 0, "danach ist alles aktuell: " + geaendert.Kurz);

            // --- Bremen ueberall, dann wieder nur noch da, wo es hingehoert ---
            zeilen.Add(""); zeilen.Add("Bremen in alle passenden Busse");
            // Marking Bremen for everywhere adds it only to BusF; BusE keeps its own version with
            // the other name.
            Hofsammlung.UeberallSetzen(omsi, "Bremen.hof", true);
            var ueberall = Hofsammlung.Verteilen(omsi);
            Pruefe(ueberall.Neu == 1 && Ansehen(Bus("BusF", "Bremen.hof")) == bremenB, "BusF bekommt Bremen: " + ueberall.Kurz);
            Pruefe(Ansehen(Bus("BusE", "Bremen.hof")) == modern, "BusE behaelt trotzdem seinen eigenen Hof");

            // Switching it back removes only the copy that was added to BusF.
            Hofsammlung.UeberallSetzen(omsi, "Bremen.hof", false);
            var zurueck = Hofsammlung.Verteilen(omsi);
            Pruefe(zurueck.Entfernt == 1 && !File.Exists(Bus("BusF", "Bremen.hof")) && File.Exists(Bus("BusA", "Bremen.hof")),
                "zurueck: BusF verliert es wieder, BusA behaelt es: " + zurueck.Kurz);

            // --- eine Aenderung im Bus ---
            zeilen.Add(""); zeilen.Add("Im Bus geaendert");
            // Deleted first because writing over the linked path would truncate and rewrite the
            // shared data, which would change the collection file too.
            File.Delete(Bus("BusB", "Grundorf.hof"));
            var eigen = Hof("Grundorf", 4, 7, "von Hand");
            Leg(Bus("BusB", "Grundorf.hof"), eigen);
            var hand = Hofsammlung.Verteilen(omsi);
            Pruefe(hand.Geaendert == 1 && Ansehen(Bus("BusB", "Grundorf.hof")) == eigen, "wird erkannt und nicht ueberschrieben: " + hand.Kurz);

            // --- entfernen ---
            zeilen.Add(""); zeilen.Add("Datei aus der Sammlung genommen");
            // Removing Neu.hof from the collection must remove it from all 4 buses that received
            // it.
            File.Delete(Sammeldatei("Neu.hof"));
            var weg = Hofsammlung.Verteilen(omsi);
            Pruefe(weg.Entfernt == 4 && !File.Exists(Bus("BusA", "Neu.hof")) && !File.Exists(Bus("BusF", "Neu.hof")),
                "verschwindet aus allen Bussen: " + weg.Kurz);
            // The manual change in BusB was reported by the previous Verteilen, so it must not
            // count again here.
            Pruefe(weg.Geaendert == 0, "die Handarbeit in BusB wird nur einmal gemeldet");

            zeilen.Add(""); zeilen.Add("Zuruecksetzen");
            // Reset restores the backed-up originals and keeps the manual edit. The collection
            // files stay where they are.
            var r = Hofsammlung.Zuruecksetzen(omsi);
            Pruefe(Ansehen(Bus("BusA", "Bremen.hof")) == bremenA, "BusA hat wieder sein Original");
            Pruefe(Ansehen(Bus("BusB", "Bremen.hof")) == bremenB, "BusB hat wieder seine Datei");
            Pruefe(Ansehen(Bus("BusA", "Grundorf.hof")) == haltestellenhof, "Grundorf in BusA wieder das Original");
            Pruefe(Ansehen(Bus("BusB", "Grundorf.hof")) == eigen, "die Handarbeit in BusB bleibt");
            var stand = Hofsammlung.StandLesen(omsi);
            Pruefe(stand.Verteilt == 0, "nichts mehr als verteilt gemerkt");
            Pruefe(File.Exists(Sammeldatei("Bremen.hof")), "die Sammlung selbst bleibt liegen");
            zeilen.Add("  " + r.Kurz);
        }
        catch (Exception ex) { schlecht++; zeilen.Add("  ABBRUCH " + ex); }
        finally { try { Directory.Delete(omsi, true); } catch { } }

        zeilen.Add("");
        // The final line states the overall result; the same test decides the exit code.
        zeilen.Add(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        try { File.WriteAllLines(bericht, zeilen, new UTF8Encoding(true)); } catch { }
        return schlecht == 0 ? 0 : 1;
    }

    /// <summary>
    /// A missing file gives "", so comparisons against fixture text fail as a check instead of
    /// throwing.
    /// </summary>
    internal static string Ansehen(string pfad)
    {
        if (!File.Exists(pfad)) return "";
        return File.ReadAllText(pfad, Latin1);
    }

    private static void Bild(string omsi, string bild, List<string> zeilen)
    {
        // Set in the process environment before the page is built, and left set afterwards.
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsi);
        var seite = new OptionenSeite();
        seite.HofStandZeigen();
        // Needs a running WPF application that has a "Bg" resource, and must run on a thread that
        // may create WPF controls.
        var rahmen = new Border { Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Bg"], Child = seite, Width = 1100, Height = 1500 };
        // Measure, Arrange and UpdateLayout give the off-screen tree a size; without them it would
        // render empty.
        rahmen.Measure(new System.Windows.Size(1100, 1500));
        rahmen.Arrange(new Rect(0, 0, 1100, 1500));
        rahmen.UpdateLayout();
        // At 96 dpi one device-independent unit is one pixel, so the image is exactly 1100 by 1500
        // pixels.
        var ziel = new RenderTargetBitmap(1100, 1500, 96, 96, PixelFormats.Pbgra32);
        ziel.Render(rahmen);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(ziel));
        using (var f = File.Create(bild)) png.Save(f);
        zeilen.Add("  Bild: " + bild);
    }
}
