/*
 * Runs a self-test of the entry-point handling and returns an exit code: 0 when every check
 * passes, 1 otherwise. Laufen gathers all output in one StringBuilder and one shared error
 * counter, works through the sections in order, then prints the report to the console and writes
 * it to the given file. Sections A, Ab and C compare results with fixed expectations and raise the
 * counter. Sections B and Bb only list what the installed maps yield and never count as failures.
 * Section C reuses the first point parsed in A, so A must run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Selbsttest der Einstiegspunkte: Eine erfundene Datei mit bekannten Werten muss genau
/// diese ergeben, und die installierten Karten werden tatsächlich geprüft. Sie startet kein OMSI.
/// </summary>
public static class EinstiegProbe
{
    /// <summary>
    /// datei is the path the report is written to; the return value is meant as a process exit
    /// code.
    /// </summary>
    public static int Laufen(string datei)
    {
        var s = new StringBuilder();
        // fehler counts every failed check across all sections; at the end only whether it is zero
        // decides the exit code.
        var fehler = 0;
        s.AppendLine("Einstiegspunkte - Selbsttest");
        s.AppendLine();

        // 1) Eine erfundene Datei mit bekannten Werten; jeder Punkt muss auf seiner Kachel und an seinem Ort liegen.
        s.AppendLine("A) Eine erfundene global.cfg mit bekannten Werten");
        // Erfunden holds a made-up global.cfg with three [map] blocks and two entry points; the
        // parser must turn it into exactly the two points below, in file order.
        var liste = Einstiege.AusZeilen(Erfunden);
        // The expected tile follows from the number just before each name, counted from zero over
        // the [map] blocks: Betriebshof Nord carries 2, the third block (-3, 4), and Bahnhof
        // carries 0, the first block (0, 0); xOrt and zOrt are the fourth and sixth values of each
        // record.
        var erwartet = new (string name, int x, int z, float xOrt, float zOrt)[]
        {
            ("Betriebshof Nord", -3, 4, 259.321f, 31.836f),
            ("Bahnhof", 0, 0, 253.962f, 230.026f),
        };
        // A wrong count skips the per-point comparison, since the indices would no longer line up,
        // and counts as a single failure.
        if (liste.Count != erwartet.Length)
        {
            s.AppendLine($"   FEHLER: {liste.Count} Punkte statt {erwartet.Length}");
            fehler++;
        }
        else
        {
            for (var n = 0; n < erwartet.Length; n++)
            {
                var e = liste[n];
                // Positions are floats parsed from text, so they are compared within 0.001 rather
                // than exactly; KachelY is checked against the second tile number, named z here.
                var ok = e.Name == erwartet[n].name && e.KachelX == erwartet[n].x && e.KachelY == erwartet[n].z
                    && Math.Abs(e.X - erwartet[n].xOrt) < 0.001f && Math.Abs(e.Z - erwartet[n].zOrt) < 0.001f;
                s.AppendLine($"   {e.Name,-22} Kachel {e.KachelX},{e.KachelY}  Ort {e.X:0.000}/{e.Z:0.000}  {(ok ? "" : $"FEHLER (erwartet Kachel {erwartet[n].x},{erwartet[n].z})")}");
                if (!ok) { fehler++; }
            }
        }

        // Ab) Der Dienst schreibt "Nummer|Name". Für denselben Wert muss derselbe Punkt herauskommen,
        //     und wenn die Nummer nicht mehr paßt, muß der Name reichen.
        s.AppendLine();
        s.AppendLine("Ab) Ausgangsposition am Dienst (Nummer|Name)");
        // Two points share a name on purpose, so the stored value has to carry the list index to
        // tell them apart.
        var probePunkte = new List<Einstiege.Einstieg>
        {
            new("Bf Vegesack Bstg. D", 0, 0, 1f, 0f, 1f, 0f, 0f, 0f, 1f),
            new("Bahnhof", 0, 0, 2f, 0f, 2f, 0f, 0f, 0f, 1f),
            new("Bf Vegesack Bstg. D", 0, 0, 3f, 0f, 3f, 0f, 0f, 0f, 1f),
        };
        // Each pair is a title and a check already evaluated while the array is built. Example:
        // Wert of the third point gives "2|Bf Vegesack Bstg. D", and Aus must map that back to
        // index 2, not to the first point of that name. In "7|Bahnhof" index 7 lies outside the
        // three-point list, so the name alone finds the second point.
        foreach (var (titel, klappt) in new[]
        {
            ("zweiter Punkt gleichen Namens bleibt der zweite", Einstiege.Aus(probePunkte, Einstiege.Wert(probePunkte, probePunkte[2])) == probePunkte[2]),
            ("Wert sieht aus wie Nummer|Name", Einstiege.Wert(probePunkte, probePunkte[2]) == "2|Bf Vegesack Bstg. D"),
            ("Nummer passt nicht mehr: der Name gilt", Einstiege.Aus(probePunkte, "7|Bahnhof") == probePunkte[1]),
            ("unbekannter Name: kein Punkt", Einstiege.Aus(probePunkte, "1|Gibt es nicht") == null),
            ("leer: kein Punkt", Einstiege.Aus(probePunkte, "") == null && Einstiege.Wert(probePunkte, null) == ""),
            ("Anzeige nur der Name", Einstiege.NameAus("2|Bf Vegesack Bstg. D") == "Bf Vegesack Bstg. D"),
        })
        {
            s.AppendLine($"   {titel}{(klappt ? "" : "  FEHLER")}");
            if (!klappt) { fehler++; }
        }

        // B) Die installierten Karten mit ihren Einstiegspunkten und Kacheln.
        s.AppendLine();
        s.AppendLine("B) Die installierten Karten");
        // This part only reports; finding no maps or no points is not a failure.
        var karten = Karten.Liste();
        if (karten.Count == 0)
        {
            s.AppendLine("   keine gefunden (kein OMSI auf diesem Rechner) - Teil A gilt trotzdem");
        }
        foreach (var k in karten)
        {
            var punkte = Einstiege.Liste(k.Ordner);
            s.AppendLine($"   {k.Ordner,-40} {punkte.Count} Punkte");
            foreach (var p in punkte)
            {
                s.AppendLine($"      {p.Name,-46} Kachel {p.KachelX,4},{p.KachelY,-4} {p.X,8:0.0}/{p.Z,8:0.0}");
            }
        }

        s.AppendLine();
        s.AppendLine("Bb) Haltestellen und der vorgeschlagene Einstiegspunkt");
        var alleFahrplaene = 0;
        var ohneVorschlag = 0;
        foreach (var k in karten)
        {
            var nr2Hst = Haltestellen.Verzeichnis(k.Ordner);
            var punkte = Einstiege.Liste(k.Ordner);
            // Maps with neither stops nor entry points are skipped without an output line.
            if (nr2Hst.Count == 0 && punkte.Count == 0) { continue; }
            s.AppendLine($"   {k.Ordner,-40} {nr2Hst.Count} Haltestellen");
            foreach (var fahrplan in Fahrplaene.Liste(k.Ordner))
            {
                // Only the first circulation with a non-empty start is used; timetables without
                // one are skipped and not counted in the summary.
                var umlauf = Fahrplaene.Umlaeufe(k.Ordner, fahrplan.Datei, fahrplan.Chrono).FirstOrDefault(x => x.Start.Length > 0);
                if (umlauf == null) { continue; }
                var ersteFahrt = umlauf.Einzelfahrten.FirstOrDefault();
                // The start number of the first single trip, or an empty string when there is no
                // trip, goes to Vorschlag together with the circulation's start name.
                var punkt = Einstiege.Vorschlag(punkte, k.Ordner, ersteFahrt?.StartNr ?? "", umlauf.Start);
                s.AppendLine($"      {fahrplan.Name,-20} Umlauf {umlauf.Name,-6} {umlauf.Start} → {umlauf.Ziel}");
                s.AppendLine($"      {"",-20} {$"Vorschlag: {(punkt != null ? punkt.Name : "(keiner)")}"}");
                // A missing suggestion is only tallied for the summary line; it does not raise
                // fehler.
                if (punkt == null) { ohneVorschlag++; }
                alleFahrplaene++;
            }
        }
        s.AppendLine($"   Zusammen: {alleFahrplaene} Fahrplaene, davon {ohneVorschlag} ohne Vorschlag");

        // C) Was OMSI tatsächlich liest. Ohne Punkt nur Karte und Zeit, mit Punkt kommen Fahrzeug, Kamera und Position hinzu.
        s.AppendLine();
        s.AppendLine("C) Die Situationsdatei, wie OMSI sie liest");
        // The first point parsed in A (Betriebshof Nord when A passed), or null if parsing yielded
        // no points.
        var ersterPunkt = liste.Count > 0 ? liste[0] : null;
        var mit = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", new DateTime(2026, 9, 9, 13, 40, 0), ersterPunkt,
                                      "vehicles\\MAN_NL_NG\\MAN_GN92_main.bus", "Bremen 2018", 0, null, "", "", "");
        foreach (var zeile in mit.Replace("\r\n", "\n").Split('\n'))
        {
            s.AppendLine("   " + zeile);
        }
        var ohne = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", new DateTime(2026, 9, 9, 13, 40, 0), null, "", "", 0, null, "", "", "");
        // Without a point, the situation text must contain [map] and [time] but neither [vehicle]
        // nor [centerkachel].
        var passt = !ohne.Contains("[vehicle]") && !ohne.Contains("[centerkachel]") && ohne.Contains("[map]") && ohne.Contains("[time]");
        s.AppendLine();
        s.AppendLine("   ohne Einstiegspunkt: nur Karte und Zeit  " + (passt ? "" : "FEHLER"));
        if (!passt) { fehler++; }
        s.AppendLine("   mit Einstiegspunkt: Fahrzeug, Kamera, ismyVehicle  "
            + (mit.Contains("[vehicle]") && mit.Contains("[ismyVehicle]") && mit.Contains("[mapcam]") && mit.Contains("[egopos]") ? "" : "FEHLER"));
        // The four sections are tested again here because the line above only prints the verdict;
        // this adds at most one failure for the case with a point.
        if (!mit.Contains("[vehicle]") || !mit.Contains("[ismyVehicle]") || !mit.Contains("[mapcam]") || !mit.Contains("[egopos]")) { fehler++; }

        s.AppendLine();
        s.AppendLine(fehler == 0
            ? "Bestanden: Die Kachelnummer zeigt auf die richtige Kachel, und die Datei steht."
            : $"DURCHGEFALLEN: {fehler} Stellen stimmen nicht.");

        var text = s.ToString();
        Console.Write(text);
        // The report is written as UTF-8 without byte-order mark; a failed write is ignored and
        // leaves the return value unchanged.
        try { System.IO.File.WriteAllText(datei, text, new UTF8Encoding(false)); } catch { }
        return fehler == 0 ? 0 : 1;
    }

    /// <summary>
    /// Each entry-point record spans twelve lines: three leading numbers, the three position
    /// values, four further values, the map index and the name; the trailing [groundtex] block must
    /// not add a third point, since A expects exactly two.
    /// </summary>
    private static readonly string[] Erfunden =
    {
        "[name]", "Probekarte", "",
        "[map]", "0", "0", "tile_0_0.map", "",
        "[map]", "1", "-2", "tile_1_-2.map", "",
        "[map]", "-3", "4", "tile_-3_4.map", "",
        "[entrypoints]", "2",
        "53", "5007706", "0", "259.321", "6.400", "31.836", "0.000", "0.999", "0.000", "-0.039",
        "2", "Betriebshof Nord",
        "939", "5007915", "0", "253.962", "3.491", "230.026", "0.000", "-0.024", "0.000", "1.000",
        "0", "Bahnhof",
        "", "[groundtex]", "gras1.bmp",
    };
}
