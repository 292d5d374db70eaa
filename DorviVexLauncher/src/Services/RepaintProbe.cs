/*
 * Self-test that writes a text report covering several areas. These are repaint numbers from
 * Repaints against installed OMSI vehicles, the situation text built by OmsiStart.Situation
 * (colour scheme, trailer, train file, timetable block), entry points at a start stop through
 * Einstiege and Haltestellen, the day index, and substitute maps from Karten.Ersatz. Two counters,
 * schlecht and pruefungen, run through every section. Cases that need files which are not
 * installed are skipped and counted in neither. The report is printed, saved to datei, and the
 * return value is 0 only when no counted case failed.
 */
namespace DorviVex.Launcher.Services;

using System;
using System.IO;
using System.Text;
using JalbeRo;
using DorviVex.Launcher;
using DorviVex.Launcher.Services;
using DorviVex.Launcher.Views;

// ============================================================================
//  --testen: die Repaint-Nummer aus der Schemaliste und der Situationsdatei.
// ============================================================================
//  OMSI zaehlt im [vehicle]-Block, welches Repaint gemeint ist. Im Zug sind
//  das zwei Fahrzeuge, also zwei Nummern. Die Nummer wird nicht geraten.
// ============================================================================
public static class RepaintProbe
{
    /// <summary>
    /// datei is the report path; a failure to write it is swallowed at the end and does not change
    /// the result.
    /// </summary>
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        // pruefungen counts only cases that actually ran, so skipped ones leave both numbers
        // untouched.
        int schlecht = 0, pruefungen = 0;

        aus.AppendLine("Repaints - Selbsttest");
        aus.AppendLine();

        // --- 1. die Schemata, wie sie OMSI kennt -------------------------
        string dir;
        // If the OMSI folder cannot be found, dir stays empty, so every repaint case below is
        // skipped at the installation check.
        try { dir = JalbeRo.PluginInstaller.FindOmsiDir(); } catch (Exception e) { dir = ""; aus.AppendLine("OMSI nicht gefunden: " + e.Message); }

        // Die Faelle: der Name, der Dateiname (Unterstriche fuer Leerzeichen),
        // der Zwillingsordner und ein anderer Bus.
        foreach (var (ordner, busdatei, schema, erwartet, warum) in new (string, string, string, int, string)[]
        {
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "BSAG Standard 2019", -2, "der Name, wie er in der .cti steht"),
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "BSAG_Standard_2019", -2, "derselbe Lack als DATEINAME geschrieben - Unterstriche statt Leerzeichen"),
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "BSAG", -2,               "die genaue Angabe gewinnt: nicht \"BSAG 4150\", nicht \"BSAG Standard 2019\""),
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "ALU_AVG_Ahlheim", 0,     "das erste Schema ist die NULL - genau der Lack, den ein Fehlschlag zeigt"),
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "", 0,                    "kein Repaint gewaehlt: dasselbe wie das erste Schema"),
            ("HB76_MAN_LionsCity",            "MAN_NL263.bus", "Gibt es nicht", -1,       "unbekannt: lieber nichts schreiben als etwas Falsches"),
            ("HB76_MAN_LionsCity_Selfmodded", "MAN_NL263.bus", "BSAG Standard 2019", -2, "der Zwillingsordner zaehlt dieselbe Liste"),
            ("HB76_MAN_LionsCity",            "MAN_NG313_main.bus", "BSAG Standard 2019", -2, "anderer Bus, anderer Werbung-Ordner, andere Nummer"),
        })
        {
            // First looks for the bus file directly under Vehicles, then tries each path
            // Bridge.Zwillingspfade returns for it; the first one that exists counts.
            bool dadort = dir.Length > 0 && File.Exists(Path.Combine(dir, "Vehicles", ordner, busdatei));
            if (!dadort)
            {
                foreach (var rel in JalbeRo.Bridge.Zwillingspfade(
                    "vehicles\\" + ordner + "\\" + busdatei))
                    if (dir.Length > 0 && File.Exists(Path.Combine(dir, rel))) { dadort = true; break; }
            }
            // Skipped before pruefungen is incremented, so an uninstalled bus neither passes nor
            // fails.
            if (!dadort) { aus.AppendLine("   uebersprungen (nicht installiert): " + ordner + "\\" + busdatei); continue; }
            int ist = Repaints.Nummer(ordner, busdatei, schema);
            // Expected values 0 and -1 from the table are used as they stand; only -2 is replaced
            // by a lookup.
            int nr = erwartet;
            if (nr == -2)   // "richtiges Repaint" - die Liste selbst fragen, nicht seine eigene Regel abschreiben
            {
                // Example: schema "BSAG_Standard_2019" becomes "BSAG Standard 2019", and each list
                // entry is compared with its underscores replaced, ignoring case. The first match
                // gives the index; with no match, nr stays -1 and Nummer must also return -1.
                var l = Repaints.Liste(ordner, busdatei);
                var wunsch = schema.Replace('_', ' ');
                nr = -1;
                for (int i = 0; i < l.Count; i++) if (string.Equals(l[i].Replace('_', ' '), wunsch, StringComparison.OrdinalIgnoreCase)) { nr = i; break; }
            }
            pruefungen++;
            bool passt = ist == nr;
            if (!passt) schlecht++;
            aus.AppendLine("   " + (schema.Length == 0 ? "(leer)" : "\"" + schema + "\"") + " in " + busdatei + ": " + ist
                + " (erwartet " + nr + ")" + (passt ? "" : "   FEHLER"));
            aus.AppendLine("      " + warum);
        }

        // Listed 1-based for reading (index 0 shows as " 1"), while Nummer returns 0-based
        // indices; PadLeft(2) aligns numbers up to two digits.
        var alle = Repaints.Liste("HB76_MAN_LionsCity", "MAN_NL263.bus");
        if (alle.Count > 0)
        {
            aus.AppendLine();
            aus.AppendLine("   Schemata der MAN_NL263, in OMSIs Reihenfolge:");
            for (int i = 0; i < alle.Count; i++) aus.AppendLine("      " + (i + 1).ToString().PadLeft(2) + "  " + alle[i]);
        }

        // --- 2. in die Situationsdatei geschrieben -----------------------
        string daten = OmsiStart.Situation("Probekarte", new DateTime(2026, 9, 9, 19, 27, 0),
            new Einstiege.Einstieg("Probe", 0, 0, 100f, 3f, 200f, 0f, 1f, 0f, 0f),
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Bremen 2026+", 19);
        // Line endings are normalised to LF first, so the check requires the value 19 on the line
        // right after Colorscheme, whatever newline style Situation uses.
        bool darin = daten.Contains("[vars]") && daten.Contains("Colorscheme") &&
                     daten.Replace("\r\n", "\n").Contains("Colorscheme\n19");
        aus.AppendLine();
        aus.AppendLine("   Nummer 19 steht in der Situationsdatei  " + (darin ? "" : "FEHLER"));
        if (!darin) schlecht++;
        pruefungen++;

        // The same call with -1 must contain no Colorscheme at all, not even an empty entry.
        bool mitNull = !OmsiStart.Situation("Probekarte", new DateTime(2026, 9, 9, 19, 27, 0),
            new Einstiege.Einstieg("Probe", 0, 0, 100f, 3f, 200f, 0f, 1f, 0f, 0f),
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Bremen 2026+", -1).Contains("Colorscheme");
        aus.AppendLine("   unbekanntes Repaint schreibt gar nichts  " + (mitNull ? "" : "FEHLER"));
        if (!mitNull) schlecht++;
        pruefungen++;

        // --- 3. der Einstiegspunkt an der Anfangshaltestelle -------------
        aus.AppendLine();
        aus.AppendLine("Einstiegspunkt zur Anfangshaltestelle");
        // This map is also used by the trailer, train and timetable sections below, whether or not
        // its entry points exist.
        var karte = "HB_2027_Bremen-Nord_PATREON";
        var punkte = Einstiege.Liste(karte);
        // No entry points are taken to mean the map is not installed, and the whole stop section
        // is skipped.
        if (punkte.Count == 0)
        {
            aus.AppendLine("   uebersprungen - " + karte + " ist hier nicht installiert");
        }
        else
        {
            // Erwartung: der Einstiegspunkt zur Haltestelle - nach dem Namen,
            // wo er passt, sonst nach dem Ort.
            var verzeichnis = Haltestellen.Verzeichnis(karte);
            // An empty id means the stop number is looked up from its display name in the map's
            // directory.
            foreach (var (id, anzeige, etwas, bem) in new (string, string, string, string)[]
            {
                ("",    "F43 Ausfahrt", "Roennebeck", "ueber den Ort, weil der Name nichts hergibt (23 m entfernt)"),
                ("",    "Bf Vegesack",  "Vegesack",   "ueber den Namen, woertlich"),
                ("",    "Grohn",        "Grohn",      "ueber den Namen, kurz aber eindeutig")
            })
            {
                string gesucht = id;
                if (gesucht.Length == 0)
                {
                    // ueber den Namen zur Nummer
                    foreach (var kvp in verzeichnis)
                        if (string.Equals(kvp.Value, anzeige, StringComparison.CurrentCultureIgnoreCase)) { gesucht = kvp.Key; break; }
                }
                // An unknown stop name is skipped without counting as a case.
                if (gesucht.Length == 0) { aus.AppendLine("   uebersprungen - Haltestelle \"" + anzeige + "\" gibt es hier nicht"); continue; }
                // Matching by name comes first; only when that fails and the stop has a known
                // location is the nearest point within 300 used.
                var e = Einstiege.PassendZu(punkte, anzeige);
                var wo = Haltestellen.Wo(karte, gesucht);
                if (e == null && wo.HasValue) e = Einstiege.NaechsterZu(punkte, wo.Value, 300);
                string gefunden = e?.Name ?? "(keiner)";
                // Passes when the found name contains the expected fragment, ignoring case;
                // "(keiner)" fails unless it happens to contain it.
                bool passt = gefunden.IndexOf(etwas, StringComparison.CurrentCultureIgnoreCase) >= 0;
                pruefungen++;
                if (!passt) schlecht++;
                aus.AppendLine("   \"" + anzeige + "\" (Nr. " + gesucht + ") -> " + gefunden
                    + (passt ? "" : "   FEHLER, erwartet etwas mit \"" + etwas + "\""));
                aus.AppendLine("      " + bem);
            }
            // weit weg gibt es keinen Punkt
            var fern = Einstiege.NaechsterZu(punkte, new Haltestellen.Ort(999999, 999999), 300);
            // A location at 999999, 999999 lies beyond the 300 range, so no point may be returned.
            aus.AppendLine("   " + (fern == null ? "  " : "  FEHLER ") + "eine Haltestelle ausserhalb jeder Reichweite bekommt keinen Punkt");
            if (fern != null) schlecht++;
            pruefungen++;
        }

        aus.AppendLine();
        aus.AppendLine("Nachlaeufer im Stand");
        // Tile 4, -2 and position 100, 3, 200 are the values the expected text below looks for.
        var vorn = new Einstiege.Einstieg("Borchsholt", 4, -2, 100f, 3f, 200f, 0f, 1f, 0f, 0f);
        // null is passed for the timetable choice, so only the trailer path in the last argument
        // adds the second vehicle.
        var daten2 = OmsiStart.Situation(karte, new DateTime(2026, 9, 10, 10, 42, 0), vorn,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus", "Bremen 2026+", 19,
            null, "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus").Replace("\r\n", "\n");
        // Split on a marker yields one more part than there are occurrences, hence Length - 1 as
        // the count. Per the expected text, the trailer's third coordinate is 200 + 8.070 =
        // 208.070, written with three decimals.
        foreach (var (eins, erwartet) in new (string, bool)[]
        {
            ("zwei Fahrzeugbloecke", daten2.Split("[vehicle]").Length - 1 == 2),
            ("der Nachlaeufer steht hinter dem Vorderwagen", daten2.IndexOf("MAN_NG313_trail.bus", StringComparison.Ordinal)
                > daten2.IndexOf("MAN_NG313_main.bus", StringComparison.Ordinal)),
            ("[ismyVehicle] steht am VORDERWAGEN, nicht am Anhaenger", daten2.IndexOf("[ismyVehicle]", StringComparison.Ordinal)
                < daten2.IndexOf("MAN_NG313_trail.bus", StringComparison.Ordinal)),
            ("[coupledwith] -1 haengt ihn an das Fahrzeug davor", daten2.Contains("[coupledwith]\n-1\n")),
            ("derselbe Lack an beiden Teilen", daten2.Split("Colorscheme\n19").Length - 1 == 2),
            ("dieselbe Kachel bei Mitte, Vorderwagen und Anhaenger", daten2.Split("\n4\n-2\n").Length - 1 == 3),
            ("der Anhaenger steht 8 m hinter dem Vorderwagen", daten2.Contains("MAN_NG313_trail.bus\n100.000\n3.000\n208.070\n")),
        })
        {
            pruefungen++;
            if (!erwartet) schlecht++;
            aus.AppendLine("   " + (erwartet ? "  " : "  FEHLER ") + eins);
        }

        // --- 3b. der Gelenkbus als EIN Zug --------------------------------
        aus.AppendLine();
        aus.AppendLine("Gelenkbus als Zug");
        // The expected train content lists the front car, then the trailer, each followed by a
        // line holding 0, all with CRLF endings.
        var zuginhalt = OmsiStart.Zuginhalt(
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus",
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus");
        // The train file name takes the place of a .bus path, so the situation should hold a
        // single vehicle block.
        var situationZug = OmsiStart.Situation(karte, new DateTime(2026, 9, 10, 10, 42, 0), vorn,
            "JalbeRo Dienst.zug", "Bremen 2026+", 19).Replace("\r\n", "\n");
        foreach (var (eins, erwartet) in new (string, bool)[]
        {
            ("Vorderwagen zuerst, Anhaenger danach", zuginhalt == "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus\r\n0\r\nvehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus\r\n0\r\n"),
            ("die Situation traegt die Zugdatei", situationZug.Contains("[vehicle]\nJalbeRo Dienst.zug\n")),
            ("und nur EINEN Fahrzeugblock", situationZug.Split("[vehicle]").Length - 1 == 1),
            ("kein [coupledwith] mehr", !situationZug.Contains("[coupledwith]")),
            ("der Lack steht weiterhin drin", situationZug.Contains("Colorscheme\n19\n")),
        })
        {
            pruefungen++;
            if (!erwartet) schlecht++;
            aus.AppendLine("   " + (erwartet ? "  " : "  FEHLER ") + eins);
        }
        // ein Solobus bleibt ein Fahrzeug - keine Sonderregel nur fuer Zuege
        var solo = OmsiStart.Situation(karte, new DateTime(2026, 9, 10, 10, 42, 0), vorn,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Bremen 2026+", 19);
        // The same count as in the trailer case, applied to a solo bus without a trailer argument.
        bool soloOk = solo.Replace("\r\n", "\n").Split("[vehicle]").Length - 1 == 1 && !solo.Contains("[coupledwith]");
        aus.AppendLine("   " + (soloOk ? "  " : "  FEHLER ") + "ein Solobus bleibt ein Fahrzeug");
        if (!soloOk) schlecht++;
        pruefungen++;

        // --- 4. die Fahrtwahl im Stand: [settimetable] + [TT_active] -----
        aus.AppendLine();
        aus.AppendLine("Fahrtwahl im Stand ([settimetable])");
        // Timetable BSAG_Mo-Fr, tour 3504, entry 27; the expected text below shows these in that
        // order after [settimetable].
        var fw = OmsiStart.Situation(karte, new DateTime(2026, 9, 10, 10, 42, 0),
            new Einstiege.Einstieg("Borchsholt", 0, 0, 100f, 3f, 200f, 0f, 1f, 0f, 0f),
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Bremen 2026+", 19,
            new OmsiStart.Fahrtwahl("BSAG_Mo-Fr", "3504", 27, default)).Replace("\r\n", "\n");
        foreach (var (eins, erwartet) in new (string, bool)[]
        {
            ("[TT_active] schaltet den Fahrplanbetrieb ein", fw.Contains("\n[TT_active]\n")),
            ("Fahrplan ohne Endung", fw.Contains("[settimetable]\nBSAG_Mo-Fr\n")),
            ("Umlauf und Eintrag", fw.Contains("BSAG_Mo-Fr\n3504\n27\n")),
            ("zwei Nullen, wie OMSI sie bei frischer Wahl schreibt", fw.Contains("\n27\n0\n0\n")),
            // Tagesindex 9750 fuer den 10.09.2026 - die Kalendertage ab dem
            // 01.01.2000, der selbst die 1 ist.
            ("Tagesindex 9750 fuer den 10.09.2026", fw.Contains("\n0\n0\n9750\n")),
            ("der Block steht HINTER den Variablen", fw.IndexOf("[settimetable]", StringComparison.Ordinal)
                > fw.IndexOf("[vars]", StringComparison.Ordinal)),
        })
        {
            pruefungen++;
            if (!erwartet) schlecht++;
            aus.AppendLine("   " + (erwartet ? "  " : "  FEHLER ") + eins);
        }
        // ohne Fahrtwahl kein Block, kein Fahrplanbetrieb
        var ohne = OmsiStart.Situation(karte, new DateTime(2026, 9, 10, 10, 42, 0),
            new Einstiege.Einstieg("Borchsholt", 0, 0, 100f, 3f, 200f, 0f, 1f, 0f, 0f),
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Bremen 2026+", 19);
        // Without a timetable choice, neither [settimetable] nor [TT_active] may appear anywhere
        // in the text.
        bool ohneWahl = !ohne.Contains("[settimetable]") && !ohne.Contains("[TT_active]");
        aus.AppendLine("   " + (ohneWahl ? "  " : "  FEHLER ") + "ohne Fahrt steht keiner der beiden Bloecke da");
        if (!ohneWahl) schlecht++;
        pruefungen++;

        // --- 5. der Tagesindex aus dem Datum ------------------------------
        foreach (var (tag, erwartet) in new (DateTime, int)[]
        {
            (new DateTime(2026, 9, 9), 9749),
            (new DateTime(2026, 9, 10), 9750),
            (new DateTime(2000, 1, 1), 1),
        })
        {
            // Example for 10.09.2026: 2000 to 2026 spans 26 × 365 + 7 leap days = 9497 days,
            // January to August 2026 add 243, plus 9 gives 9749 days after 01.01.2000; counting
            // that day as 1 gives 9750.
            int ist = OmsiStart.Tagesindex(tag);
            bool pass = ist == erwartet;
            pruefungen++;
            if (!pass) schlecht++;
            aus.AppendLine("   " + tag.ToString("dd.MM.yyyy") + " -> " + ist + (pass ? "" : "   FEHLER, erwartet " + erwartet));
        }

        // --- 6. die Ersatzkarten -----------------------------------------
        // Die 2027er und die 2026er Bremen-Nord vertreten einander, wenn eine fehlt.
        aus.AppendLine();
        aus.AppendLine("Ersatzkarten");
        // Two Bremen-Nord versions form the only pair used here; Grundorf and Berlin-Spandau stand
        // outside it.
        const string neu = "HB_2027_Bremen-Nord_PATREON";
        const string alt = "HB_2026_Bremen-Nord";
        foreach (var (angefordert, verfuegbar, erwartet, warum) in new (string, string[], string, string)[]
        {
            (neu, new[] { neu, alt },       neu, "beide da: es bleibt bei der verlangten"),
            (neu, new[] { alt, "Grundorf" }, alt, "die 2027er fehlt - die 2026er springt ein"),
            (alt, new[] { neu, "Grundorf" }, neu, "und andersherum genauso (am 09.09.2026 nachgetragen)"),
            (neu, new[] { "Grundorf" },      neu, "keine der beiden da: der verlangte Name bleibt stehen, damit der Fehler sichtbar wird"),
            ("Berlin-Spandau", new[] { "Grundorf" }, "Berlin-Spandau", "eine Karte ohne Gruppe wird nicht ersetzt"),
            (neu.ToLowerInvariant(), new[] { alt }, alt, "Gross- und Kleinschreibung entscheidet nicht"),
        })
        {
            string ist = Karten.Ersatz(angefordert, verfuegbar);
            pruefungen++;
            // Compared ignoring case, so the lowercase request passes whether Ersatz returns the
            // name in its own spelling or another.
            bool passt = string.Equals(ist, erwartet, StringComparison.OrdinalIgnoreCase);
            if (!passt) schlecht++;
            aus.AppendLine("   " + angefordert + " bei [" + string.Join(", ", verfuegbar) + "]  ->  " + ist
                + (passt ? "" : "   FEHLER, erwartet " + erwartet));
            aus.AppendLine("      " + warum);
        }

        aus.AppendLine();
        // The pass line reports how many cases actually ran, which is fewer when vehicles or maps
        // are missing.
        aus.AppendLine(schlecht == 0 ? "Bestanden: " + pruefungen + " Faelle, jede Nummer sitzt."
                                     : "DURCHGEFALLEN: " + schlecht + " von " + pruefungen + " Faellen stimmen nicht.");

        string bericht = aus.ToString();
        Console.Write(bericht);
        // A failed write is ignored; the report has already been printed, and the return value
        // depends only on the checks.
        try { File.WriteAllText(datei, bericht, new UTF8Encoding(false)); } catch { }
        return schlecht == 0 ? 0 : 1;
    }
}
