/*
 * Runs a self-test of the situation text built by OmsiStart.Situation, of the options.cfg line
 * replacement OmsiStart.Neuewert, of the fallback choice in Busse.Ersatz and of the start argument
 * for OMSI. Each check goes through the local Pruefe, which raises a shared failure count and
 * appends an ok or FEHLER line to one StringBuilder. One entry point, one UTC time and one
 * timetable choice are reused for every situation built. The report, with the full articulated-bus
 * text attached, goes to the given file and to the console. The return value is 1 if any check
 * failed and 0 otherwise, so it can serve as a process exit code.
 */
using System;
using System.IO;
using System.Text;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Probelauf für die Situationsdatei. Prüft Fahrzeugblock, Kachel und Zeit und schreibt
/// das Ergebnis in eine Datei, damit man es nachlesen kann.
/// </summary>
public static class SituationProbe
{
    /// <summary>
    /// datei is only the report path; the report is printed to the console even if writing the file
    /// fails.
    /// </summary>
    public static int Laufen(string datei)
    {
        var fehler = 0;
        var zeilen = new StringBuilder();
        // Pruefe closes over fehler and zeilen; both status labels are padded to the same width so
        // the descriptions line up.
        void Pruefe(bool gut, string was)
        {
            if (!gut) fehler++;
            zeilen.AppendLine((gut ? "  ok      " : "  FEHLER  ") + was);
        }

        // Every situation below uses this entry point, and the check on 276.800 expects its 276.8
        // written with three decimals.
        var einstieg = new Einstiege.Einstieg("Borchsholt", 0, -5, 276.8f, 6.4f, 30f, 0f, 0.998f, 0f, -0.064f);
        var zeit = new DateTime(2026, 9, 12, 20, 9, 0, DateTimeKind.Utc);
        // The timetable name in this choice is what the [settimetable] check searches for.
        var fahrt = new OmsiStart.Fahrtwahl("BSAG_Mo-Fr", "3559", 2, default);

        zeilen.AppendLine("Situationsdatei - Selbsttest");
        zeilen.AppendLine();

        // Solobus
        var solo = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "Betriebshof Blumenthal", 3, fahrt, "", "", "");
        zeilen.AppendLine("Solobus");
        // Zaehle counts exact ordinal matches, so a block header must appear literally, brackets
        // included.
        Pruefe(Zaehle(solo, "[vehicle]") == 1, "genau ein Fahrzeug");
        Pruefe(solo.Contains("[ismyVehicle]"), "und es ist das des Spielers");
        Pruefe(!solo.Contains("[coupledwith]"), "nichts angekuppelt");
        Pruefe(solo.Contains("[settimetable]") && solo.Contains("BSAG_Mo-Fr"), "die Fahrt steht drin");
        Pruefe(solo.Contains("[TT_active]"), "und der Fahrplanbetrieb ist an");
        Pruefe(solo.Contains("276.800"), "der Einstiegspunkt ist uebernommen");

        // Gelenkbus
        zeilen.AppendLine();
        zeilen.AppendLine("Gelenkbus");
        var gelenk = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus", "", 20, fahrt,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus", "", "");
        // Passing a second bus file makes the result articulated: two [vehicle] blocks, and the
        // second is coupled to the first.
        Pruefe(Zaehle(gelenk, "[vehicle]") == 2, "zwei Fahrzeuge");
        Pruefe(Zaehle(gelenk, "[coupledwith]") == 1, "eines davon angekuppelt");
        Pruefe(gelenk.IndexOf("MAN_NG313_main.bus", StringComparison.Ordinal) <
               gelenk.IndexOf("MAN_NG313_trail.bus", StringComparison.Ordinal), "der Vorderwagen steht vor dem Nachlaeufer");
        Pruefe(gelenk.IndexOf("[ismyVehicle]", StringComparison.Ordinal) <
               gelenk.IndexOf("MAN_NG313_trail.bus", StringComparison.Ordinal), "und der Spieler sitzt vorn, nicht im Heck");
        Pruefe(Zaehle(gelenk, "MAN_NG313_trail.bus") == 1, "der Nachlaeufer steht GENAU EINMAL da");
        Pruefe(gelenk.Contains("vehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus"), "und mit vollem Pfad - ein blosser Dateiname waere nicht zu finden");
        // Colour 20 is written once per part; the -1 below makes the Colorscheme entry disappear
        // altogether.
        Pruefe(Zaehle(gelenk, "Colorscheme") == 2, "beide Teile bekommen denselben Lack");

        var ohneLack = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "", -1, fahrt, "", "", "");
        Pruefe(!ohneLack.Contains("Colorscheme"), "ein unbekannter Lack wird nicht geschrieben");

        Pruefe(Zaehle(gelenk, "train_backcoupling") == 2, "und beide tragen die Kupplung");
        // The count line follows [vars] directly with CRLF endings; an articulated part has two
        // entries (colour and train_backcoupling), a solo bus only its colour.
        Pruefe(gelenk.Contains("[vars]\r\n2\r\n"), "der Variablenblock zaehlt zwei Eintraege");
        Pruefe(!solo.Contains("train_backcoupling"), "ein Solobus bekommt KEINE Kupplung ins Leere");
        Pruefe(solo.Contains("[vars]\r\n1\r\n"), "und zaehlt nur seinen Lack");
        Pruefe(Zaehle(gelenk, "[stringvars]") == 2, "jedes Fahrzeug schliesst mit [stringvars] ab");
        Pruefe(Zaehle(solo, "[stringvars]") == 1, "auch der Solobus");
        Pruefe(gelenk.IndexOf("[settimetable]", StringComparison.Ordinal) <
               gelenk.IndexOf("MAN_NG313_trail.bus", StringComparison.Ordinal), "die Fahrt gehoert zum Wagen des Spielers, steht also VOR dem Nachlaeufer");
        // The first [stringvars] belongs to the front car, so it must come before the timetable,
        // which comes before the trailer.
        Pruefe(gelenk.IndexOf("[stringvars]", StringComparison.Ordinal) <
               gelenk.IndexOf("[settimetable]", StringComparison.Ordinal), "und hinter dessen Variablen");
        // TrimEnd drops the final line break, so the text must end with the trailer's empty
        // string-variable block.
        Pruefe(gelenk.TrimEnd().EndsWith("[stringvars]\r\n0", StringComparison.Ordinal), "die Datei endet mit dem Nachlaeufer, nicht mit dem Fahrplan");
        Pruefe(ohneLack.Contains("[vars]\r\n0\r\n") && ohneLack.Contains("[stringvars]"), "ohne Lack bleiben die Bloecke stehen - mit null Eintraegen");

        // Kennzeichen und Wagennummer
        zeilen.AppendLine();
        zeilen.AppendLine("Kennzeichen und Wagennummer");
        var mitSchild = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus", "", 20, fahrt,
            "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_trail.bus", "HB-BS 4100", "4100");
        // When OmsiStart.SchildSetzen is off, the plate checks are skipped and only a note is
        // written.
        if (OmsiStart.SchildSetzen)
        {
            // The whole block, including its pair count of 2, must appear verbatim in both parts.
            Pruefe(Zaehle(mitSchild, "[stringvars]\r\n2\r\nident\r\nHB-BS 4100\r\nnumber\r\n4100\r\n") == 2, "beide Teile tragen Kennzeichen und Wagennummer, und der Block zaehlt zwei Paare");
            Pruefe(mitSchild.IndexOf("[stringvars]", StringComparison.Ordinal) <
                   mitSchild.IndexOf("[settimetable]", StringComparison.Ordinal), "das Schild steht vor der Fahrt, die Reihenfolge bleibt");

            var nurNummer = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
                "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "", 3, fahrt, "", "", "4100");
            Pruefe(nurNummer.Contains("[stringvars]\r\n1\r\nnumber\r\n4100\r\n") && !nurNummer.Contains("ident"), "ohne Kennzeichen nur die Wagennummer - das Schild waehlt OMSI");
            // ein Zeilenumbruch im Kennzeichen wuerde sonst das Paar verschieben
            var kaputt = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg,
                "vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus", "", 3, fahrt, "", "HB-BS\r\n4100", "");
            // The plate "HB-BS\r\n4100" is expected as "HB-BS  4100", with each of the two
            // line-break characters turned into a space, so the name/value pairs stay aligned.
            Pruefe(kaputt.Contains("ident\r\nHB-BS  4100\r\n"), "ein Zeilenumbruch im Kennzeichen verschiebt nichts");
        }
        else
            zeilen.AppendLine("  (JALBERO_SCHILD=0 - uebersprungen)");
        // The solo bus got neither plate nor number, so its block counts 0.
        Pruefe(solo.Contains("[stringvars]\r\n0\r\n"), "ohne Wagen bleibt der Block leer");

        // Ersatzbus - welcher für unbekannte Fahrzeuge einspringt
        zeilen.AppendLine();
        zeilen.AppendLine("Ersatzbus");
        // band and band2 share one group; band2 names a trailer file, which is what makes it an
        // articulated candidate below.
        var band = new Busse.Bus("MB_C2_BSAG", "C2.bus", "Mercedes-Benz", "Citaro C2", "", 40, "");
        var band2 = new Busse.Bus("MB_C2_BSAG", "C2G.bus", "Mercedes-Benz", "Citaro C2 G", "", 60, "C2G_trail.bus");
        var testBus = new Busse.Bus("OMSI_Testbus", "Test.bus", "", "Test", "", 0, "");
        var nl = new Busse.Bus("MAN_NL_NG", "MAN_EN92_main.bus", "MAN", "NL202 - EN92", "", 37, "");
        var ng = new Busse.Bus("MAN_NL_NG", "MAN_GN92_main.bus", "MAN", "NG272 - GN92", "", 60, "MAN_GN92_trail.bus");
        // With the base-game group present, its solo and articulated buses are chosen ahead of
        // everything listed earlier.
        Pruefe(Busse.Ersatz(false, new[] { testBus, band, band2, nl, ng }) == nl, "Solo: der EN92 aus dem Grundspiel geht vor");
        Pruefe(Busse.Ersatz(true, new[] { testBus, band, band2, nl, ng }) == ng, "Gelenk: der GN92 aus dem Grundspiel geht vor");
        // band2 is listed before band yet band is expected, so articulated buses are passed over
        // for a solo request; testBus, with 0 in the same position as 40, is passed over too.
        Pruefe(Busse.Ersatz(false, new[] { testBus, band2, band }) == band, "ohne Grundspiel: der erste Solobus mit Fahrgastplaetzen");
        Pruefe(Busse.Ersatz(true, new[] { testBus, band, band2 }) == band2, "und fuer einen Gelenkwagen der erste Gelenkbus");
        // For an articulated request the result is null rather than a solo bus.
        Pruefe(Busse.Ersatz(true, new[] { testBus, band, nl }) == null, "kein Gelenkbus da: kein Ersatz, statt eines Solobusses");

        // Weniger als das
        zeilen.AppendLine();
        zeilen.AppendLine("Weniger als das");
        // An empty bus file and a null timetable drop the vehicle block but keep the tile.
        var ohneFahrzeug = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, einstieg, "", "", 0, null, "", "", "");
        Pruefe(!ohneFahrzeug.Contains("[vehicle]"), "ohne Busdatei kein leerer Fahrzeugblock");
        Pruefe(ohneFahrzeug.Contains("[centerkachel]"), "die Kachel steht trotzdem");

        // Without an entry point there is no tile either; map and time are still written.
        var ohneEinstieg = OmsiStart.Situation("HB_2027_Bremen-Nord_PATREON", zeit, null, "", "", 0, null, "", "", "");
        Pruefe(!ohneEinstieg.Contains("[centerkachel]"), "ohne Einstieg auch keine Kachel");
        Pruefe(ohneEinstieg.Contains("[map]"), "Karte und Zeit bleiben");

        // Die Karte in OMSIs options.cfg - eine Zeilenersetzung, sonst nichts
        zeilen.AppendLine();
        zeilen.AppendLine("Die Karte in OMSIs options.cfg");
        var cfg = " GENERAL ------------------------ \r\n\r\n[last_map]\r\nmaps\\HB_2027_Bremen-Nord_PATREON\\global.cfg\r\n\r\n[last_driver]\r\nDrivers\\OMSI-Fan.odr\r\n";
        var neu = OmsiStart.Neuewert(cfg, "[last_map]", "maps\\Berlin-Spandau\\global.cfg");
        Pruefe(neu.Contains("maps\\Berlin-Spandau\\global.cfg"), "die neue Karte steht drin");
        Pruefe(!neu.Contains("HB_2027_Bremen-Nord"), "und die alte nicht mehr");
        Pruefe(neu.Contains("[last_driver]\r\nDrivers\\OMSI-Fan.odr"), "der Fahrer bleibt stehen");
        Pruefe(neu.StartsWith(" GENERAL", StringComparison.Ordinal), "die Kopfzeile auch");
        Pruefe(Zaehle(neu, "\r\n") == Zaehle(cfg, "\r\n"), "gleich viele Zeilenenden");
        // Only the map name changes: 27 characters become 14, so the text must be exactly 13
        // characters shorter.
        Pruefe(neu.Length == cfg.Length - "HB_2027_Bremen-Nord_PATREON".Length + "Berlin-Spandau".Length, "und genau der Unterschied der beiden Namen");
        // An empty result means nothing is to be written back, both when the marker is missing and
        // when no value line follows it.
        Pruefe(OmsiStart.Neuewert("[irgendwas]\r\nwert\r\n", "[last_map]", "x").Length == 0, "fehlt die Marke, bleibt die Datei in Ruhe");
        Pruefe(OmsiStart.Neuewert("[last_map]", "[last_map]", "x").Length == 0, "eine Marke ohne Wert darunter auch");

        zeilen.AppendLine();
        // This summary covers the checks made so far; the start-argument checks below still raise
        // fehler and thus the return value.
        zeilen.AppendLine(fehler == 0 ? "Bestanden." : fehler + " FEHLER");
        zeilen.AppendLine();
        zeilen.AppendLine("---- Gelenkbus, ganze Datei ----");
        // The full articulated text is attached so the generated layout can be read directly.
        zeilen.AppendLine(gelenk);

        // Die Zeile, die der Launcher OMSI beim Start mitgibt.
        zeilen.AppendLine();
        zeilen.AppendLine("Die Befehlszeile fuer OMSI");
        // The argument must be a relative .osn path without spaces, and the direct start must be
        // on by default.
        var start = OmsiStart.StartArgument();
        Pruefe(start.Length > 0, "es geht ueberhaupt eines mit (" + start + ")");
        Pruefe(!start.Contains(' '), "und es hat kein Leerzeichen");
        Pruefe(!start.Contains(':') && !start.StartsWith("\\"), "es ist relativ, nicht absolut");
        Pruefe(start.EndsWith(".osn", StringComparison.OrdinalIgnoreCase), "und es ist eine Situation");
        Pruefe(OmsiStart.DirektStart, "der Direktstart ist voreingestellt an");

        // A failed write is ignored; the same report still reaches the console on the next line.
        try { File.WriteAllText(datei, zeilen.ToString()); } catch { /* gleich steht es auf der Konsole */ }
        Console.Write(zeilen.ToString());
        return fehler > 0 ? 1 : 0;
    }

    /// <summary>
    /// Counts non-overlapping ordinal matches, e.g. "aa" in "aaaa" gives 2 and in "aaa" gives 1.
    /// </summary>
    private static int Zaehle(string heu, string nadel)
    {
        var n = 0;
        // Each search resumes right after the previous match, which is why overlapping matches are
        // not counted.
        for (var i = 0; (i = heu.IndexOf(nadel, i, StringComparison.Ordinal)) >= 0; i += nadel.Length) n++;
        return n;
    }
}
