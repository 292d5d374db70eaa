/*
 * Runs a fixed series of self-checks for the game connection and returns exit code 0 or 1. Each
 * check goes through Pruefe, which prints one line and counts failures in _schlecht. Most checks
 * use a JSON snapshot constant and a throw-away tree of maps, bus folders and timetables that
 * Aufbauen writes under the temp folder. The parsed snapshot goes to Aufbereiten, then to
 * OpenOmsiUmsetzer.ZuBusState, then on to the network packet and the LAN text form. Several
 * expectations depend on state carried between calls, such as a finished trip staying finished or
 * stop numbers advancing per new name, so the reset calls and the order of checks matter. With a
 * folder argument, extra checks run against a real installation, and a last group edits settings
 * files in a second temp folder.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using JalbeRo;
using static JalbeRo.NeoOmsi;

namespace JalbeRo;

/// <summary>
/// `--testonly neoomsi`: prueft die Anbindung neoOMSIs ohne neoOMSI und ohne
/// Karte. Gegen eine neoOMSI-Installation (Ordner als Argument) auch
/// gegen die echten Dateien: Busname, Karte, Hof, Lack.
/// </summary>
public static class NeoOmsiProbe
{
    /// <summary>
    /// Failure count for the current run. Laufen resets it first, so a second run in the same
    /// process starts at zero, and the exit code is 0 only while it stays zero.
    /// </summary>
    static int _schlecht;

    // Der neoOMSI-eigene Stand, Halbmastszenario.
    const string Stand
        = """
        {"kennung":"jalbero","v":2,"quelle":"neoomsi","spiel":"neoOMSI 0.2.0-nightly","karte_name":"Probe Stadt",
         "uhr":43210.5,"pause":false,"bus":true,"jahr":2026,"tag_im_jahr":288,"zu_fuss":false,
         "fahrzeug":"MAN  SD200 - SD80","welt_x":502.5,"welt_y":-35.25,"hoehe":8.9,"kurs":19.9,"kmh":-2.5,
         "roh":{"light_mode":2,"lights_sw_blinker":1,"engine_n":700,"elec_busbar_avail":1,"elec_busbar_main_sw":1,
                "lights_brems":1,"door_0":1,"door_1":0.5,"door2":1,"antrieb_getr_gangwahl":2,"cockpit_hupe":1,
                "lights_beleuchtung_unterdeck":1,"Matrix_Linie_Complex":9000,"IBIS_TerminusIndex":12},
         "temp_innen":21.5,"linie_schild":"90","ziel_schild":"Vegesack","wagen":"4150",
         "dienst":{"linie":"B","umlauf":"7","fahrt":1,"fahrten":1,"ziel":"Krankenhaus","verspaetung":30,
                   "naechster":{"name":"Markt","an":21720,"ab":21750}},
         "ms":1234}
        """;

    /// <summary>
    /// Records one check. A false result raises the failure count, and every check prints one
    /// marked line, so the output lists all checks in order.
    /// </summary>
    static void Pruefe(bool ok, string was)
    {
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
    }

    /// <summary>
    /// Compares doubles with an absolute tolerance, 0.01 by default. For example, Nah(202.5004,
    /// 202.5) holds and Nah(202.52, 202.5) does not.
    /// </summary>
    static bool Nah(double a, double b, double eps = 0.01) => Math.Abs(a - b) <= eps;

    /// <summary>`--testonly neoomsi [neoomsi-ordner]`</summary>
    public static int Laufen(string[] args)
    {
        Console.WriteLine("neoOMSI-Anbindung - Selbsttest");
        _schlecht = 0;

        // ---- Folie 1: der Stand aus neoOMSI ---------------------------------
        var stand = OpenOmsiStand.Lesen(Stand);
        // The source value "neoomsi" is what makes Neo true. The vehicle name keeps its double
        // space here, and the bus-file lookup is later expected to map it to the single-spaced
        // friendly name.
        Pruefe(stand != null && stand.Neo && stand.TagImJahr == 288
               && stand.Fahrzeug == "MAN  SD200 - SD80",
            "Stand des Plugins aus neoOMSI wird gelesen");
        // Stops at once if parsing failed, because nearly every later check dereferences stand.
        if (stand is null) return 1;
        // The raw block has 14 keys, counting the oddly spelled door2, so every raw entry is
        // expected to be kept by name with none filtered yet.
        Pruefe(stand.Roh is { Count: 14 } && stand.Roh["light_mode"] == 2,
            "rohe Werte (Name -> Wert)");
        // The service block has no trip name, so FahrtName is expected to stay empty until
        // Aufbereiten picks a trip. The next stop is known only by its name and times.
        Pruefe(stand.Dienst && stand.HaltName == "Markt" && stand.HaltAn == 21720
               && stand.FahrtName.Length == 0,
            "Dienst ohne Fahrtname, naechster Halt beim Namen");
        // The same parser without a source field is expected to give a non-Neo snapshot.
        Pruefe(!OpenOmsiStand.Lesen("""{"kennung":"jalbero","bus":false}""").Neo,
            "ohne quelle: openOMSI");

        // ---- Folie 4: das 300-m-Raster wie zu OMSIs Zeit --------------------
        Pruefe(Nah(ReihenBreite(11281), 371.9, 0.05),
            "Reihenbreite wie neoOMSIs spandau_rows (371,9 m)");
        // Adjacent rows are expected to differ by about 0.028 m. The row width therefore depends
        // on the row number, and a world map cannot use one fixed tile size.
        Pruefe(Nah(ReihenBreite(11281) - ReihenBreite(11282), 0.0283, 0.002),
            "2,8 cm je Reihe");
        // A plain grid of 300 m tiles; the false argument selects the non-world variant.
        var dev = new KachelRaster(300, false);
        // Worked example: 502.5 = 1*300 + 202.5 and -35.25 = -1*300 + 264.75. A negative
        // coordinate must round down to tile -1 with a positive local offset, not to tile 0 with a
        // negative one.
        var (gx, gy, x, y) = dev.ZuKachel(502.5, -35.25);
        Pruefe(gx == 1 && gy == -1 && Nah(x, 202.5) && Nah(y, 264.75),
            $"300-m-Raster, auch negativ ({gx},{gy} {x:F2}/{y:F2})");

        // ---- Folien 4, 5: Karte und Dienstplan als Dateien ------------------
        string probe = Path.Combine(Path.GetTempPath(), "neoomsi-probe-" + Environment.ProcessId);
        // The finally block removes the temp tree even when a check throws. The folder name
        // carries the process id, so parallel runs do not share files.
        try
        {
            Aufbauen(probe);
            // Clears cached lookups before the tree is read, so results from an earlier run or a
            // real installation cannot leak into these checks.
            Vergessen();
            NeoOmsiDienst.Vergessen();
            OpenOmsiFahrplan.Vergessen();
            var welt = Raster(Path.Combine(probe, "maps", "Welt"));
            // The expected tile size is the mean of the widths of rows 11280 and 11281, matched to
            // 1e-6. The Welt global.cfg has the [worldcoordinates] marker and tiles in rows 11279
            // to 11281.
            double mittel = (ReihenBreite(11280) + ReihenBreite(11281)) / 2;
            Pruefe(welt.Welt && Nah(welt.Groesse, mittel, 1e-6),
                $"[worldcoordinates]: Raster aus der mittleren Reihe ({welt.Groesse:F3} m)");
            // Round trip through tile 2402/11280 with offsets 120.5 and 300.25. The y offset
            // exceeds 300 yet must stay in tile 11280, because a stretched tile is about 372 m
            // wide.
            var (wgx, wgy, wx, wy) = welt.ZuKachel(
                2402 * welt.Groesse + 120.5, 11280 * welt.Groesse + 300.25);
            var (wx2, wy2) = welt.ZuWelt(wgx, wgy, wx, wy);
            Pruefe(wgx == 2402 && wgy == 11280 && Nah(wx2, 2402 * welt.Groesse + 120.5, 1e-6)
                   && Nah(wy2, 11280 * welt.Groesse + 300.25, 1e-6),
                "Weltkarte: Kachel und zurueck (gestreckte Reihe)");
            // Without the marker, the map is expected to fall back to the fixed 300 m grid.
            Pruefe(!Raster(Path.Combine(probe, "maps", "ProbeOrdner")).Welt,
                "ohne [worldcoordinates]: 300 m");
            // The folder is found through the [name] entry inside the UTF-16 global.cfg, not
            // through the folder name: "Probe Stadt" lives in the folder ProbeOrdner.
            Pruefe(KartenOrdner(probe, "Probe Stadt", "").EndsWith("ProbeOrdner"),
                "Kartenordner zum [name] der global.cfg (UTF-16)");

            // Zwei Fassungen einer Karte: die Linie des Dienstes entscheidet (P35)
            foreach (string fassung in new[] { "Zwilling Stadt", "Zwilling Stadt V2" })
            {
                // Builds two folders whose global.cfg carry the same [name] and which each hold
                // Tag.ttl. Only the V2 folder gets Nacht.ttl below, so the service line decides
                // between them.
                Directory.CreateDirectory(Path.Combine(probe, "maps", fassung, "TTData"));
                File.WriteAllText(Path.Combine(probe, "maps", fassung, "global.cfg"),
                    "[name]\r\nZwilling Stadt\r\n");
                File.WriteAllText(Path.Combine(probe, "maps", fassung, "TTData", "Tag.ttl"), "");
            }
            File.WriteAllText(Path.Combine(probe, "maps", "Zwilling Stadt V2", "TTData", "Nacht.ttl"), "");
            // Without a service line, the folder whose name equals the map name is expected.
            Pruefe(KartenOrdner(probe, "Zwilling Stadt", "").EndsWith("Zwilling Stadt"),
                "zwei Fassungen, kein Dienst: wie bisher der gleichnamige Ordner");
            // Only the V2 folder has a timetable for line Nacht, so it must win over the
            // same-named folder.
            Pruefe(KartenOrdner(probe, "Zwilling Stadt", "Nacht").EndsWith("Zwilling Stadt V2"),
                "zwei Fassungen, Dienst auf der Nachtlinie: die Fassung mit Nacht.ttl");
            // When both folders have the line, the same-named folder is expected again.
            Pruefe(KartenOrdner(probe, "Zwilling Stadt", "Tag").EndsWith("Zwilling Stadt"),
                "... Linie in beiden: der gleichnamige");

            // Dienst aus Haltnamen: die Nachtlinie hat keine .ttl
            NeoOmsiDienst.NamenVergessen();
            // n1 to n4 trace a night service whose line has no .ttl in the chosen folder, and the
            // expected stop numbers are 1, 1, 2, 3. The number only advances when a new stop name
            // appears, so n2, standing at Markt with its door open, stays at 1. The counter
            // persists between calls, which is why NamenVergessen comes first and these calls must
            // keep this order.
            var n1 = Nacht("Markt", 30, false); NeoOmsiDienst.Ergaenzen(n1, Path.Combine(probe, "maps", "Zwilling Stadt"));
            var n2 = Nacht("Markt", 0, true); NeoOmsiDienst.Ergaenzen(n2, Path.Combine(probe, "maps", "Zwilling Stadt"));
            var n3 = Nacht("Kirche", 25, false); NeoOmsiDienst.Ergaenzen(n3, Path.Combine(probe, "maps", "Zwilling Stadt"));
            // AusNamen is called directly for the destination stop. Moving at 30 km/h with the
            // door shut, merely reaching the destination name is expected not to finish the trip.
            var n4 = Nacht("Willy-Brandt-Platz", 30, false); NeoOmsiDienst.AusNamen(n4);
            Pruefe(n1.HaltNr == 1 && n2.HaltNr == 1 && n3.HaltNr == 2 && n4.HaltNr == 3
                   && n4.Fertig == false,
                $"Nachtlinie ohne .ttl: jeder neue Haltname ein Halt weiter (war {n1.HaltNr}/{n2.HaltNr}/{n3.HaltNr}/{n4.HaltNr}), unterwegs nicht fertig");
            // The name-based stop ID is expected to equal NamenKennung of the lower-case name
            // followed by a space. It must be at least 0x7000_0000 and differ between Kirche and
            // Markt, so it is a fixed value per name rather than a counter.
            Pruefe(n3.HaltId == NeoOmsiDienst.NamenKennung("kirche ") && n3.HaltId >= 0x7000_0000
                   && n3.HaltId != n2.HaltId,
                $"Kennung fest aus dem Namen, oberhalb der Kartenkennungen (0x{n3.HaltId:X8})");
            // n5 stands at the destination with the door open and is expected to be finished. n6
            // then drives off and is expected to stay finished.
            var n5 = Nacht("Willy-Brandt-Platz", 0, true); NeoOmsiDienst.AusNamen(n5);
            var n6 = Nacht("Willy-Brandt-Platz", 12, false); NeoOmsiDienst.AusNamen(n6);
            Pruefe(n5.Fertig && n6.Fertig,
                "am Ziel mit offener Tuer: fertig, und fertig bleibt fertig");
            // In the packet, stop 2 is expected as zero-based HaltIndex 1 carrying the name-based
            // ID, trip 7 as zero-based entry 6, and 100000 as the line value. Once finished, nf is
            // expected to report line -1.
            var nz = OpenOmsiUmsetzer.ZuBusState(n3, OpenOmsiFahrplan.Zuordnen(n3, probe), probe);
            var nf = OpenOmsiUmsetzer.ZuBusState(n5, OpenOmsiFahrplan.Zuordnen(n5, probe), probe);
            Pruefe(nz.HaltIDCode == (int)n3.HaltId && nz.HaltIDCode > 0 && nz.HaltIndex == 1
                   && nz.SchedLine == 100000 && nz.SchedTourEntry == 6
                   && nf.SchedLine == -1,
                $"im Paket: Halt 2 mit Kennung, Notweg-Linie, Fahrt 6; am Ende 'kein Fahrplan' (war L{nz.SchedLine} F{nz.SchedTourEntry} H{nz.HaltIndex}, Ende L{nf.SchedLine})");
            // Clears the name-based stop state so later checks start without it.
            NeoOmsiDienst.NamenVergessen();

            // Folie 5: die Karte wird aus neoOMSIs Befehlszeile gefunden
            string karte1 = KarteAusBefehlszeile(
                @"""C:\Spiele\neoomsi.exe"" --root C:/Wurzel --map ""maps/Zwilling Stadt V2/global.cfg"" --no-menu",
                @"D:\OMSI 2");
            // A quoted --map is taken relative to --root, and an unquoted one relative to the
            // install folder given as the second argument. A command line without --map yields an
            // empty string. GetFullPath on the expected side makes the separators match the
            // platform.
            string karte2 = KarteAusBefehlszeile("neoomsi.exe --map maps/HB/global.cfg --lan-host 0", @"D:\OMSI 2");
            Pruefe(karte1 == Path.GetFullPath(@"C:\Wurzel\maps\Zwilling Stadt V2")
                   && karte2 == Path.GetFullPath(@"D:\OMSI 2\maps\HB")
                   && KarteAusBefehlszeile("neoomsi.exe --no-menu", @"D:\OMSI 2") == "",
                $"--map aus neoOMSIs Befehlszeile (mit Anfuehrungszeichen, relativ zu --root bzw. zum OMSI-Ordner; war '{karte1}', '{karte2}')");
            // Probe_KI.bus and Probe.bus carry the same [friendlyname] lines, which joined with
            // spaces give the searched name. The file without _KI is expected to win.
            Pruefe(BusDatei(probe, "MAN SD200 - SD80")
                   == Path.Combine("Vehicles","Probe","Probe.bus"),
                "Busdatei aus [friendlyname], die ohne _KI gewinnt");
            // An unknown friendly name is expected to give an empty string rather than an
            // exception.
            Pruefe(BusDatei(probe, "Gibt Es Nicht") == "", "unbekannter Bus: leer");

            // Folie 3: der Stand wird aufbereitet
            Aufbereiten(stand, probe);
            // Aufbereiten fills the remaining fields in place. The map is found through
            // karte_name, and its path is expected to be relative and use forward slashes.
            Pruefe(stand.Karte == "ProbeOrdner"
                   && stand.KartePfad == "maps/ProbeOrdner/global.cfg", "Karte und Pfad");
            // Month and day are derived from both the year and the day-of-year, because leap years
            // shift the day count.
            Pruefe(stand.Monat == 10 && stand.Tag == 15,
                $"Datum aus dem Tag im Jahr (288 in 2026 = 15.10., war {stand.Tag}.{stand.Monat}.)");
            // This is the same world position as the 300 m grid example, so the expected tile and
            // offsets are the same numbers.
            Pruefe(stand.KachelBekannt && stand.KachelX == 1 && stand.KachelY == -1
                   && Nah(stand.LokalX, 202.5) && Nah(stand.LokalY, 264.75),
                "Kachel aus der Weltlage");
            // The double-spaced vehicle name is expected to resolve to the same bus file as the
            // single-spaced name.
            Pruefe(stand.Datei == Path.Combine("Vehicles","Probe","Probe.bus"), "Busdatei");
            // Only door_N keys are expected to count, giving [1, 0.5] with door2 dropped, and Tuer
            // is expected to be set.
            Pruefe(stand.Tueren is [1, 0.5f] && stand.Tuer, "Tueren door_N (das eine doorN verliert)");
            // Raw lights_sw_blinker 1, engine_n 700 and gear selector 2 are expected to become
            // Blinker "left", Motor true and Gang 1.
            Pruefe(stand.Blinker == "left" && stand.Motor == true && stand.Gang == 1,
                "Blinker, Motor, Gang");
            // Tour 7 of B.ttl has Hin at 300, Rueck at 330 and Hin at 360 minutes. With trip 1 of
            // 1, destination Krankenhaus and Markt due at 21720 s, the expected pick is the last
            // Hin at 360*60 = 21600 s, not the earlier Hin at 18000 s.
            Pruefe(stand.FahrtName == "Hin" && stand.Abfahrt == 21600,
                $"gewaehlte Fahrt: Ziel, Halt und Zeit trennen die drei (war '{stand.FahrtName}' {stand.Abfahrt / 60})");
            // Hin.ttp lists 2001, 2002 and 2003, and Busstops.cfg names 2002 Markt, so Markt is
            // stop 2 of 3.
            Pruefe(stand.HaltNr == 2 && stand.HaltId == 2002 && stand.Halte == 3
                   && stand.Plan is { Length: 3 },
                $"naechster Halt: Nummer und Kennung (war {stand.HaltNr}/{stand.HaltId})");
            var letzte = OpenOmsiFahrplan.Zuordnen(stand, probe);
            Pruefe(letzte.Gefunden && letzte.Linie == 0 && letzte.Umlauf == 0 && letzte.Fahrt == 2
                   && letzte.LinieNr == "76", $"Indizes fuers Fahrtenbuch (L{letzte.Linie} U{letzte.Umlauf} F{letzte.Fahrt}, Linie {letzte.LinieNr})");
            // Moving toward an intermediate stop, the trip is expected not to be finished.
            Pruefe(!stand.Fertig, "unterwegs: nicht fertig");

            // Fahrt 2 von 3: die Nummer zaehlt im ganzen Umlauf
            var ganz = OpenOmsiStand.Lesen(Stand
                .Replace("\"fahrt\":1,\"fahrten\":1", "\"fahrt\":2,\"fahrten\":3"));
            // Variants are made with string.Replace, which does nothing when the search text is
            // absent, so the spelling of the constant must stay exactly as these replacements
            // expect. Here trip 2 of 3 counts from the first trip of the tour and is expected to
            // select Rueck at 330*60 = 19800 s.
            Aufbereiten(ganz, probe);
            Pruefe(ganz.FahrtName == "Rueck" && ganz.Abfahrt == 19800,
                "ganzer Umlauf: die Nummer zaehlt ab der ersten Fahrt");
            // Endhalt, Bus steht, Tuer offen: fertig
            var ende = OpenOmsiStand.Lesen(Stand.Replace("\"Markt\"", "\"Krankenhaus\"")
                .Replace("\"kmh\":-2.5", "\"kmh\":0"));
            // The next stop is the last one, the speed is zero and the raw doors are open. Stop 3
            // and finished are expected even though the stop's position is unknown.
            Aufbereiten(ende, probe);
            Pruefe(ende.HaltNr == 3 && ende.Fertig, "Endhalt, Bus steht, Tuer offen: fertig (Ort des Halts unbekannt)");
            var weiter = OpenOmsiStand.Lesen(Stand.Replace("\"Markt\"", "\"Krankenhaus\"")
                .Replace("\"kmh\":-2.5", "\"kmh\":30")
                .Replace("\"door_0\":1,\"door_1\":0.5", "\"door_0\":0,\"door_1\":0"));
            // Same last stop, now at 30 km/h with doors closed. The finished flag from the
            // previous call is expected to hold, so this must run after the ende check.
            Aufbereiten(weiter, probe);
            Pruefe(weiter.Fertig, "fertig bleibt fertig, bis die naechste Fahrt beginnt");

            // Der Chrono-Stand gilt vom 1. bis 30.11.2026: Tag 310 liegt darin,
            // der 15.10. nicht; die Halte und Zeiten kommen dann aus ihm
            string vtt = Path.Combine(probe, "maps", "ProbeOrdner");
            // A key inside the Chrono.cfg start and end range gives two layers, the base plus
            // Chrono; a key outside it gives the base alone.
            var chron = Fahrweg.TtSchichten(vtt, 20261106);
            Pruefe(chron.Count == 2 && Fahrweg.TtSchichten(vtt, 20261015).Count == 1,
                "Chrono: der Stand gilt im November, nicht am 15.10.");
            // File lookup across layers ignores case, so "hin.ttp" finds Hin.ttp, and it takes the
            // Chrono copy where one exists.
            Pruefe(Fahrweg.TtDatei(chron, "hin.ttp")
                   .Contains(Path.Combine("Chrono", "Umleitung")),
                "Chrono: Hin.ttp aus dem Stand (gross/klein egal)");
            // Rueck.ttp exists only in the base TTData, so the base path is expected.
            Pruefe(Fahrweg.TtDatei(chron, "Rueck.ttp")
                   == Path.Combine(vtt, "TTData", "Rueck.ttp"),
                "Chrono: Rueck.ttp aus dem Grundordner");
            // Listing by extension is expected to yield one entry per file name, with the Chrono
            // Hin.ttp replacing the base one and Rueck.ttp coming from the base.
            var chrons = Fahrweg.TtDateien(chron, ".ttp");
            Pruefe(chrons.Count == 2 && chrons[0].Contains("Umleitung")
                   && chrons[1].EndsWith("Rueck.ttp"),
                "Chrono: je Name eine Fahrt, die spaeteste");
            // Day 310 lies inside the Chrono range, and the next stop becomes "Markt Ersatz",
            // which exists only in the Chrono Busstops.cfg as 2005. Both the plan's second stop
            // and the current stop are expected to be 2005.
            var umleit = OpenOmsiStand.Lesen(Stand.Replace("\"tag_im_jahr\":288", "\"tag_im_jahr\":310")
                .Replace("\"Markt\"", "\"Markt Ersatz\""));
            Aufbereiten(umleit, probe);
            Pruefe(umleit.FahrtName == "Hin"
                   && umleit.Plan is { Length: 3 } && umleit.Plan[1].Id == 2005
                   && umleit.HaltId == 2005 && umleit.HaltNr == 2,
                $"Chrono: neoOMSI-Dienst faehrt die Halte des Standes (war '{umleit.FahrtName}' {string.Join(",", (umleit.Plan ?? Array.Empty<OpenOmsiHalt>()).Select(h => h.Id))}, Halt {umleit.HaltId})");
            // The unchanged snapshot is expected to get the base plan with 2002 again after the
            // Chrono call, so the layer choice is made per snapshot.
            var gewoehnlich = OpenOmsiStand.Lesen(Stand);
            Aufbereiten(gewoehnlich, probe);
            Pruefe(gewoehnlich.Plan is { Length: 3 } && gewoehnlich.Plan[1].Id == 2002,
                "Chrono: am 15.10. weiter die Grundfassung");

            // Folien 2, 2.9, 4: das Paket
            var state = OpenOmsiUmsetzer.ZuBusState(stand, letzte, probe);
            // Raw light_mode 2, blinker 1, engine_n 700 and the busbar switches are expected to
            // become these packet fields in the game's own numbering.
            Pruefe(state.BlinkerL == 1 && state.Headlight == 2 && state.Eng == 700
                   && state.Stand == 1 && state.Fern == 1 && state.Abbl == 2,
                "Lichtfaecher in OMSIs Zaehlung (Blinker, Licht, Motor, Strom, Gang)");
            // The brake pedal value and two bits in Flags are expected to be set from the raw
            // brake, horn and lower-deck light values.
            Pruefe(state.BrakePedal == 1 && (state.Flags & 0x0000_0002u) != 0
                   && (state.Flags & 0x0000_0008u) != 0,
                "Bremslicht, Hupe (cockpit_hupe), Innenlicht");
            // The destination display numbers are expected to pass through unchanged.
            Pruefe(state.MatLinieComplex == 9000 && state.MatTermIdx == 12,
                "Zielanzeige als Zahlen");
            // Tile, local position, map folder and relative bus path are copied from the prepared
            // snapshot.
            Pruefe(state.Gx == 1 && state.Gy == -1 && state.X == 202.5f
                   && state.MapName == "ProbeOrdner"
                   && state.BusPath == Path.Combine("Vehicles","Probe","Probe.bus"),
                "Lage, Karte, Bus im Paket");
            // Trip index 2 from letzte and stop Markt (index 1, ID 2002) are expected in the
            // packet.
            Pruefe(state.SchedTourEntry == 2 && state.HaltIndex == 1
                   && state.HaltIDCode == 2002,
                "Fahrplan im Paket");
            Pruefe(state.OpenOmsi && state.NeoOmsi, "Paket: openOMSI-Weg und neoOMSI-Marke gesetzt");
            state.Name = "Probe";
            state.PlayerId = 1;
            // A round trip through ToBytes and TryParse must keep the Neo marker, not only the
            // base flag.
            Pruefe(BusState.TryParse(state.ToBytes(), out var zurueck)
                   && zurueck.OpenOmsi && zurueck.NeoOmsi,
                "Paket: Merkmal neoOMSI uebersteht den Weg durchs Netz");
            // Clears the marker on the same object. It is serialised again after the pitch checks
            // to test the base flag alone.
            state.NeoOmsi = false;

            // ---- neoOMSIs Zielschild-Tasten (P35 D) -----------------------
            File.WriteAllText(Path.Combine(probe, "Vehicles", "Probe", "Probe.hof"),
                "[name]\r\nProbehof\r\n\r\n"
                + "[addterminus]\r\n0\r\nLeerfahrt\r\n\r\n"
                + "[addterminus_allexit]\r\n17\r\n\r\nMarkt\r\n\r\n"
                + "[addterminus_list]\r\n\t44\tKH\tKrankenhaus\r\n[end]\r\n");
            // Schild leer: die Linie, die das Spiel gerade zeigt, faehrt mit
            var ohneDienst = new OpenOmsiFahrplan.Zuordnung(-1, -1, -1, -1, null, null);
            // Frei builds a snapshot without a service. With an empty destination sign and line
            // sign "M10", the shown line is expected to travel along.
            Pruefe(OpenOmsiUmsetzer.SchildLinie(Frei("", "M10", 0), ohneDienst) == "M10",
                "ohne Dienst: die geschilderte Linie reist mit");
            // A non-empty destination sign text is expected to win over the terminus index.
            Pruefe(OpenOmsiUmsetzer.SchildZiel(Frei("Bf Farge", "", 2), probe) == "Bf Farge",
                "ohne Dienst: das Zielschild gewinnt");
            // With empty sign text, the index selects an entry from the hof file named by
            // HofDatei. Index 1 is expected to be Markt from the [addterminus_allexit] block,
            // whose name follows a blank line.
            Pruefe(OpenOmsiUmsetzer.SchildZiel(Frei("", "", 1), probe) == "Markt",
                $"ohne Zieltext: Platz 1 der Hof-Datei (Leerzeile davor) = Markt (war '{OpenOmsiUmsetzer.SchildZiel(Frei("", "", 1), probe)}')");
            // Index 2 comes from the tab-separated [addterminus_list] row, whose last column is
            // the name.
            Pruefe(OpenOmsiUmsetzer.SchildZiel(Frei("", "", 2), probe) == "Krankenhaus",
                "... Platz 2 aus der Tabellenform");
            // Index 9 lies past the listed entries and is expected to give an empty string.
            Pruefe(OpenOmsiUmsetzer.SchildZiel(Frei("", "", 9), probe) == "",
                "... Platz hinter der Liste: leer statt eines falschen Ziels");
            // With a service, its destination is expected to override both the sign text and the
            // index.
            var imDienst = Frei("Bf Farge", "M10", 1);
            imDienst.Dienst = true;
            imDienst.Ziel = "Hbf";
            Pruefe(OpenOmsiUmsetzer.SchildZiel(imDienst, probe) == "Hbf",
                "im Dienst: das Ziel des Dienstes wie bisher");
            var schild = OpenOmsiUmsetzer.ZuBusState(
                Frei("", "M10", 2),
                ohneDienst,
                probe);
            // The line and destination taken from the signs are expected in MatrixLinie and
            // MatrixTerm1.
            Pruefe(schild.MatrixLinie == "M10" && schild.MatrixTerm1 == "Krankenhaus",
                $"im Paket: Linie und Ziel (war '{schild.MatrixLinie}'/'{schild.MatrixTerm1}')");
            // Builds the LAN text form from the packet. Info(5, ...) gives a '|'-separated line
            // whose fields 5 and 6 are expected to hold line and destination, so this check fixes
            // their positions.
            var same = OpenOmsiLanFormat.AusBusState(schild, 300, (0, 0),
                "Vehicles/Probe/Probe.bus", "");
            string[] feld = OpenOmsiLanFormat.Info(5, same).Split('|');
            Pruefe(feld[5] == "M10" && feld[6] == "Krankenhaus",
                "beim Mitspieler (INFO): Linie und Ziel an ihrem Platz");
            // Snapshot without a service for the sign checks. Roh uses a case-insensitive
            // comparer, and only Matrix_TerminusIndex is set in it.
            static OpenOmsiStand Frei(string zielSchild, string linieSchild, double platz) => new()
            {
                Neo = true, Bus = true, Dienst = false,
                Datei = Path.Combine("Vehicles", "Probe", "Probe.bus"),
                HofDatei = "Probehof", ZielSchild = zielSchild, LinieSchild = linieSchild,
                Roh = new(StringComparer.OrdinalIgnoreCase)
                    { ["Matrix_TerminusIndex"] = platz },
            };
            // Snapshot of a service on line Nacht, trip 7 of 9, bound for its fixed destination.
            // Only the stop name, speed and door state vary between calls.
            static OpenOmsiStand Nacht(string halt, double kmh, bool tuer) => new()
            {
                Neo = true, Bus = true, Dienst = true,
                Linie = "Nacht", Umlauf = "1", Fahrt = 7, Fahrten = 9,
                Ziel = "Willy-Brandt-Platz", HaltName = halt, Kmh = kmh, Tuer = tuer,
            };

            // ---- neigt der Bus, neigt es weiter? (NeoOmsi.NickSchaetzen)
            NickVergessen();
            // The pitch estimate keeps history between calls, so NickVergessen starts it empty.
            // Aufstieg places the bus at (x, 100) with heading 90 and height h.
            var neig = Aufstieg(0, 10, 90);
            // Drives x from 0 to 30 while the height rises 0.05 per metre. The estimate should
            // settle at atan(0.05), about 2.86 degrees nose up.
            for (int i = 0; i <= 30; i++) { neig = Aufstieg(i, 10 + i * 0.05, 90);
                NickSchaetzen(neig); }
            double erwartet = Math.Atan(0.05) * 180 / Math.PI;
            Pruefe(Math.Abs(neig.Nick - erwartet) < 0.05,
                $"5 % bergauf nach Osten: Nase {erwartet:0.00} Grad hoch (war {neig.Nick:0.00})");
            // Reverses from x 30 back to 10 over the same slope. The bus moves downhill but faces
            // uphill, so the expected pitch keeps its sign and value.
            for (int i = 30; i >= 10; i--) { neig = Aufstieg(i, 10 + i * 0.05, 90);
                NickSchaetzen(neig); }
            Pruefe(Math.Abs(neig.Nick - erwartet) < 0.05,
                $"rueckwaerts bergab: die Nase bleibt bergauf (war {neig.Nick:0.00})");
            // Ten identical positions mean no movement, so the last estimate is expected to stay.
            for (int i = 0; i < 10; i++) { neig = Aufstieg(10, 10.5, 90); NickSchaetzen(neig); }
            Pruefe(Math.Abs(neig.Nick - erwartet) < 0.05, "im Stand: die letzte Schaetzung bleibt");
            // From x 10 to 40 the height falls 0.08 per metre, so the expected pitch is
            // atan(-0.08), about -4.57 degrees, checked within a wider tolerance of 0.2.
            for (int i = 10; i <= 40; i++) { neig = Aufstieg(i, 10.5 - (i - 10) * 0.08, 90);
                NickSchaetzen(neig); }
            double bergab = Math.Atan(-0.08) * 180 / Math.PI;
            Pruefe(Math.Abs(neig.Nick - bergab) < 0.2,
                $"8 % bergab: Nase {bergab:0.00} Grad (war {neig.Nick:0.00})");
            // A jump from x 40 to 500 is expected to reset the estimate to NaN instead of reading
            // a slope from the jump.
            neig = Aufstieg(500, 30, 90);
            NickSchaetzen(neig);
            Pruefe(double.IsNaN(neig.Nick),
                "Sprung (Neustart, neuer Ort): die Schaetzung beginnt neu");
            // A non-Neo snapshot is expected to be left with its pitch at NaN.
            var ohne = Aufstieg(501, 30, 90);
            ohne.Neo = false;
            NickSchaetzen(ohne);
            Pruefe(double.IsNaN(ohne.Nick),
                "openOMSI-Stand: unberuehrt, er bringt seine Neigung selbst mit");
            // Clears the pitch history so it cannot reach later uses in this process.
            NickVergessen();
            // With the Neo marker cleared, the packet is expected to come back carrying the base
            // flag only.
            Pruefe(BusState.TryParse(state.ToBytes(), out var reine) && reine.OpenOmsi
                   && !reine.NeoOmsi,
                "Paket: openOMSI allein bleibt ohne neoOMSI-Marke");

            // Folie 6: Licht und Lack
            var faelle = Licht("\"cp_schluessel_rot\":0.9,\"lights_sw_fern\":1");
            // cp_schluessel_rot 0.9 together with lights_sw_fern 1 are expected to give Headlight
            // 2 and Interior 1.
            Pruefe(faelle.Headlight == 2 && faelle.Interior == 1,
                "alter MAN: Schluesselschalter und Fernlicht");
            // blinker_mode -1 is expected to give BlinkerL 1, and lightswitch_mode 3 to give
            // Headlight 2.
            faelle = Licht("\"blinker_mode\":-1,\"lightswitch_mode\":3");
            Pruefe(faelle.BlinkerL == 1 && faelle.Headlight == 2,
                "Solaris: blinker_mode -1 = links, lightswitch_mode 3 = Abblend");
            // Lamp-state keys are checked alone. lights_abbl should give Headlight 2,
            // lights_auto_req Headlight 1, and lights_blinker_r BlinkerL 2.
            Pruefe(Licht("\"lights_abbl\":1").Headlight == 2, "New Lions City: die Lampe gewinnt");
            Pruefe(Licht("\"lights_auto_req\":1").Headlight == 1, "eCitaro: lights_auto_req");
            Pruefe(Licht("\"lights_blinker_r\":1").BlinkerL == 2, "Kurzblinker: die Lampe rechts");
            // Colorscheme 1 counts from zero. FarbSchema 2 is expected, with the repaint file
            // zwei.dds from b.cti in the folder named by the model's [CTC] block.
            var mitLack = OpenOmsiStand.Lesen(Stand.Replace("\"IBIS_TerminusIndex\":12",
                "\"IBIS_TerminusIndex\":12,\"Colorscheme\":1") );
            Aufbereiten(mitLack, probe);
            var lackState = OpenOmsiUmsetzer.ZuBusState(mitLack, letzte, probe);
            Pruefe(lackState.FarbSchema == 2 && Path.GetFileName(lackState.RepaintFile ?? "")
                   .Equals("zwei.dds", StringComparison.OrdinalIgnoreCase),
                $"Lack aus Colorscheme (Platz 1 = zweites Schema, war {lackState.FarbSchema} {lackState.RepaintFile})");
            // With the last flag true, the restart arguments are expected to lack --keep-time but
            // contain --whole-tour and --lan-host. With it false, --keep-time is expected.
            var neo = OpenOmsiNeustart.Argumente(stand, probe, "", false, true);
            Pruefe(!neo.Contains("--keep-time") && neo.Contains("--whole-tour")
                   && neo.Contains("--lan-host"),
                "Neustart fuer neoOMSI ohne --keep-time");
            Pruefe(OpenOmsiNeustart.Argumente(stand, probe, "", false,
                   false).Contains("--keep-time"),
                "... fuer openOMSI mit");

            // ---- Folie 2, 2.8: die Datendatei wird gelesen -----------------
            string datei = DatenDatei(probe);
            // The data file goes where DatenDatei points inside the probe folder, and its folder
            // is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
            File.WriteAllText(datei, Stand);
            // Backdating the write time by ten minutes makes the file look left over from a crash,
            // and the source is expected to ignore it.
            File.SetLastWriteTimeUtc(datei, DateTime.UtcNow.AddMinutes(-10));
            // The using block disposes the source before the finally block deletes the tree.
            using (var quelle = new OpenOmsiQuelle(probe))
            {
                // If Starten fails, its Problem text becomes one failed check and the reading
                // checks are skipped.
                if (!quelle.Starten())
                    Pruefe(false, "Empfang startet: " + quelle.Problem);
                else
                {
                    // The pause gives the source time to see the old file before Letzter is asked.
                    Thread.Sleep(300);
                    Pruefe(quelle.Letzter(out _) == null, "eine alte Datendatei (abgestuerzt) zaehlt nicht");
                    // Truncated JSON imitates a file caught mid-write. Letzter is expected to
                    // return null without throwing.
                    File.WriteAllText(datei, """{"kennung":"busdr""");     // mitten im Schreiben
                    Thread.Sleep(200);
                    Pruefe(quelle.Letzter(out _) == null, "halb geschrieben: kein Stand, keine Ausnahme");
                    // Only the ms value changes, which makes the content new. The loop polls up to
                    // 40 times at 25 ms, about one second, until a snapshot arrives.
                    File.WriteAllText(datei, Stand.Replace("\"ms\":1234", "\"ms\":1300"));
                    OpenOmsiStand? eben = null;
                    for (int i = 0; i < 40 && (eben = quelle.Letzter(out _)) is null; i++)
                        Thread.Sleep(25);
                    // The snapshot is expected to arrive already prepared, with map folder and
                    // trip filled in, and counted as exactly one packet.
                    Pruefe(eben is { Neo: true, Karte: "ProbeOrdner", FahrtName: "Hin" }
                           && quelle.Pakete == 1,
                        "frische Datendatei: Stand, aufbereitet");
                    // A second change of ms is expected to count as a second packet.
                    File.WriteAllText(datei, Stand.Replace("\"ms\":1234", "\"ms\":1350"));
                    for (int i = 0; i < 40 && quelle.Pakete < 2; i++) Thread.Sleep(25);
                    Pruefe(quelle.Pakete == 2, "jede neue Fassung der Datei ist ein neuer Stand");
                }
            }
        }
        finally
        {
            // Deletion errors are swallowed so cleanup cannot end the run before the summary.
            try { Directory.Delete(probe, true); } catch { }
        }

        // ---- gegen eine echte neoOMSI-Installation --------------------------
        // (Busname, Karte, Hof, Lack gegen neoOMSIs Dateien)
        if (args.Length >= 1 && Directory.Exists(args[0]))
        {
            // args[0] is an installation folder. Caches are cleared first so lookups come from it
            // and not from the temp tree.
            string bereit = args[0];
            Vergessen();
            // The expected names come from that installation's files, and comparisons ignore case.
            string bus = BusDatei(bereit, "MAN SD200 - SD80");
            Pruefe(bus.Equals(Path.Combine("Vehicles","MAN_SD200","MAN_SD80.bus"),
                   StringComparison.OrdinalIgnoreCase),
                $"echt: SD80 aus seinem Namen ({bus})");
            Pruefe(KartenOrdner(bereit, "Grundorf", "").EndsWith("Grundorf",
                   StringComparison.OrdinalIgnoreCase),
                "echt: Grundorf");
            // Scheme index 2 counts from zero, so the third scheme is expected to carry the
            // checked name.
            Pruefe(OpenOmsiLack.Schemata(bereit, bus) is { Count: > 2 } schemen
                   && schemen[2].Name == "Moskovskaya",
                "echt: Colorscheme 2 ist Moskovskaya (Platz ab null)");
            // A hof file is expected to be found for that bus and map.
            Pruefe(Hofdatei.Lesen(bereit, bus, "Grundorf") != null,
                "echt: Hof aus \"yard\" (Grundorf) gefunden");
        }

        // ---- neoOMSIs eigene Einstellungen (folie24) ------------------------
        Console.WriteLine();
        Console.WriteLine("neoOMSIs Einstellungen");
        // A second temp folder keyed by process id holds the settings checks and is removed in its
        // own finally.
        string tmp = Path.Combine(Path.GetTempPath(), "neoomsi-einst-" + Environment.ProcessId);
        Directory.CreateDirectory(tmp);
        try
        {
            // host_next_drive einschalten; ohne Datei wird sie angelegt
            string leer = Path.Combine(tmp, "leer", "settings.toml");
            // The "leer" folder does not exist yet. The call is expected to create folder and file
            // with exactly a [gameplay] section holding host_next_drive = true and LF line
            // endings.
            NeoOmsi.HostenEinschalten(leer);
            Pruefe(File.ReadAllText(leer) == "[gameplay]\nhost_next_drive = true\n",
                "ohne Datei: [gameplay] mit host_next_drive = true angelegt");
            string p = Path.Combine(tmp, "aus.toml");
            File.WriteAllText(p, "[audio]\nvolume = 0.8\n\n[gameplay]\nstart_on_foot = false\nhost_next_drive = false\n\n[start_menu]\nbus = \"Vehicles/MAN_NL/MAN_NL263.bus\"\n");
            // An existing false value is expected to become true. The returned text names the old
            // value, and every other key and section must stay untouched.
            string ergebnis = NeoOmsi.HostenEinschalten(p);
            string neu = File.ReadAllText(p);
            Pruefe(neu.Contains("host_next_drive = true") && !neu.Contains("host_next_drive = false")
                   && ergebnis.Contains("vorher false"),
                "aus -> an, Satz nennt den vorigen Wert");
            Pruefe(neu.Contains("volume = 0.8") && neu.Contains("start_on_foot = false")
                   && neu.Contains("[start_menu]") && neu.Contains("MAN_NL263.bus"),
                "alles andere bleibt stehen");
            // host_next_drive in [gameplay] eingefuegt, derselbe Name in einem
            // anderen Abschnitt zaehlt nicht, Zeilenenden unangetastet
            string p2 = Path.Combine(tmp, "ohne.toml");
            // Here the key exists only in [graphics]. It is expected to be inserted right below
            // the [gameplay] header with CRLF kept, while the [graphics] line stays, so the
            // section counts and not just the key name.
            File.WriteAllText(p2, "[gameplay]\r\nstart_on_foot = true\r\n[graphics]\r\nhost_next_drive = false\r\n");
            NeoOmsi.HostenEinschalten(p2);
            Pruefe(File.ReadAllText(p2) == "[gameplay]\r\nhost_next_drive = true\r\nstart_on_foot = true\r\n[graphics]\r\nhost_next_drive = false\r\n",
                "fehlt der Schluessel in [gameplay]: eingefuegt; derselbe Name in einem anderen Abschnitt bleibt; CRLF bleibt");
            // A second call finds the key already true and is expected to report that.
            Pruefe(NeoOmsi.HostenEinschalten(p2).Contains("schon an"), "steht er schon an, wird nichts geschrieben");

            // der gemerkte Lack aus [start_menu]: livery gilt fuer den Bus in bus
            string cap = Path.Combine(tmp, "lack.toml");
            // TOML with doubled backslashes and escaped quotes. The stored livery is expected to
            // match the bus path and come back unescaped.
            File.WriteAllText(cap, "[start_menu]\nbus = \"Vehicles\\\\HB76_MAN_LionsCity\\\\MAN_NL263.bus\"\nlivery = \"BSAG \\\"Wir suchen Sie\\\"\"\n");
            Pruefe(NeoOmsi.GemerkterLack(cap, "Vehicles\\HB76_MAN_LionsCity\\MAN_NL263.bus")
                   == "BSAG \"Wir suchen Sie\"",
                "gemerkter Lack zum selben Bus (Backslashes, Anfuehrungszeichen)");
            // The bus path comparison is expected to ignore slash direction and case.
            Pruefe(NeoOmsi.GemerkterLack(cap, "vehicles/hb76_man_lionscity/man_nl263.bus")
                   == "BSAG \"Wir suchen Sie\"",
                "auch mit Schraegstrichen und kleingeschrieben");
            // A different bus gives an empty string, and a missing file gives one too.
            Pruefe(NeoOmsi.GemerkterLack(cap, "Vehicles\\MAN_NG\\MAN_NG313.bus") == "",
                "anderer Bus: kein Lack");
            Pruefe(NeoOmsi.GemerkterLack(Path.Combine(tmp, "fehlt.toml"), "Vehicles\\X\\Y.bus") == "",
                "ohne Datei: kein Lack");
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }

        // Prints the summary. The exit code is 0 only when no check failed.
        Console.WriteLine(_schlecht == 0 ? "Alles in Ordnung."
            : $"{_schlecht} Pruefung(en) gescheitert.");
        return _schlecht == 0 ? 0 : 1;
    }

    /// <summary>
    /// Builds a minimal Neo snapshot from raw key pairs and runs only LichtEintragen on a fresh
    /// packet with the current tick count, so each light check sees just the given keys.
    /// </summary>
    static BusState Licht(string roh)
    {
        // The raw text is spliced into the "roh" object, so it must be comma-separated JSON
        // key:value pairs.
        var stand = OpenOmsiStand.Lesen(
            "{\"kennung\":\"jalbero\",\"quelle\":\"neoomsi\",\"bus\":true,\"roh\":{" + roh + "}}");
        var s = new BusState();
        LichtEintragen(ref s, stand!, Environment.TickCount64, true);
        return s;
    }

    /// <summary>Welt, Dienst, Busordner mit Lack und eine Karte mit Chrono-Stand.</summary>
    static void Aufbauen(string probe)
    {
        // Die global.cfg von OMSI ist UTF-16.
        static void Utf16(string pfad, string text)
        {
            // Writes UTF-16 little-endian with a byte-order mark, the encoding the map-name lookup
            // is expected to read.
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllText(pfad, text, new UnicodeEncoding(false, true));
        }

        // "Probe Stadt" matches karte_name in the snapshot, so this folder becomes its map.
        Utf16(Path.Combine(probe, "maps", "ProbeOrdner", "global.cfg"),
            "[name]\r\nProbe Stadt\r\n\r\n[map]\r\n0\r\n0\r\ntile_0_0.map\r\n");
        // Three tiles in rows 11279, 11281 and 11280, unsorted in the file, together with the
        // [worldcoordinates] marker.
        Utf16(Path.Combine(probe, "maps", "Welt", "global.cfg"),
            "[name]\r\nWelt\r\n\r\n[worldcoordinates]\r\n\r\n[map]\r\n2402\r\n11279\r\ntile_2402_11279.map\r\n"
            + "[map]\r\n2402\r\n11281\r\ntile_2402_11281.map\r\n"
            + "[map]\r\n2403\r\n11280\r\ntile_2403_11280.map\r\n");

        string bordner = Path.Combine(probe, "Vehicles", "Probe");
        Directory.CreateDirectory(bordner);
        // Both bus files share the friendlyname lines, and only Probe.bus names a model.
        File.WriteAllText(Path.Combine(bordner, "Probe_KI.bus"),
            "[friendlyname]\r\nMAN\r\nSD200 - SD80\r\nBeige\r\n");
        File.WriteAllText(Path.Combine(bordner, "Probe.bus"),
            "[friendlyname]\r\nMAN\r\nSD200 - SD80\r\nBeige\r\n\r\n[model]\r\nmodel\\probe.cfg\r\n");
        // Lack: das Modell nennt den Ordner der Farbschemata, darin zwei
        Directory.CreateDirectory(Path.Combine(bordner, "model"));
        // The model's [CTC] block names the texture folder that holds the color schemes.
        File.WriteAllText(Path.Combine(bordner, "model", "probe.cfg"),
            "[CTC]\r\nColorscheme\r\nTexture\\Werbung\r\n");
        string werbung = Path.Combine(bordner, "Texture", "Werbung");
        Directory.CreateDirectory(werbung);
        // Two schemes as .cti files, each listing a name and a .dds texture.
        File.WriteAllText(Path.Combine(werbung, "a.cti"), "[item]\r\neins\r\n0\r\neins.dds\r\n");
        File.WriteAllText(Path.Combine(werbung, "b.cti"), "[item]\r\nzwei\r\n0\r\nzwei.dds\r\n");

        string ordner = Path.Combine(probe, "maps", "ProbeOrdner", "TTData");
        Directory.CreateDirectory(ordner);
        // Tour 7 of line B has trips starting at 300, 330 and 360 minutes, matching line "B" and
        // tour "7" in the snapshot's service.
        File.WriteAllText(Path.Combine(ordner, "B.ttl"),
            "[newtour]\n7\n0\n\n[addtrip]\nHin\n0\n300\n\n[addtrip]\nRueck\n0\n330\n\n[addtrip]\nHin\n0\n360\n");
        File.WriteAllText(Path.Combine(ordner, "Hin.ttp"),
            "[trip]\n\nKrankenhaus\n76\n\n[station_typ2]\n2001\n\n[station_typ2]\n2002\n\n[station_typ2]\n2003\n");
        File.WriteAllText(Path.Combine(ordner, "Rueck.ttp"),
            "[trip]\n\nBahnhof\n76\n\n[station_typ2]\n2003\n\n[station_typ2]\n2002\n\n[station_typ2]\n2001\n");
        // Maps stop names to IDs, so the next-stop name Markt resolves to 2002.
        File.WriteAllText(Path.Combine(ordner, "Busstops.cfg"),
            "[busstop]\nBahnhof\n0\n2001\n\n[busstop]\nMarkt\n0\n2002\n\n[busstop]\nKrankenhaus\n0\n2003\n");

        // ein Chrono-Stand fuer November: Hin.ttp mit dem Ersatzhalt 2005
        string chronos = Path.Combine(probe, "maps", "ProbeOrdner", "Chrono", "Umleitung");
        // The Chrono layer is valid between the two yyyymmdd keys in Chrono.cfg. Its Hin.ttp swaps
        // the middle stop for 2005, which is known only from its own Busstops.cfg, and its
        // StnLinks.cfg is empty.
        Directory.CreateDirectory(Path.Combine(chronos, "TTData"));
        File.WriteAllText(Path.Combine(chronos, "Chrono.cfg"),
            "[startdate]\n20261101\n\n[enddate]\n20261130\n");
        File.WriteAllText(Path.Combine(chronos, "TTData", "Hin.ttp"),
            "[trip]\n\nKrankenhaus\n76\n\n[station_typ2]\n2001\n\n[station_typ2]\n2005\n\n[station_typ2]\n2003\n");
        File.WriteAllText(Path.Combine(chronos, "TTData", "Busstops.cfg"),
            "[busstop]\nMarkt Ersatz\n0\n2005\n");
        File.WriteAllText(Path.Combine(chronos, "TTData", "StnLinks.cfg"), "");
    }

    /// <summary>Ein neoOMSI-Stand an (x, 100) in der Hoehe h.</summary>
    internal static OpenOmsiStand Aufstieg(double x, double h, double kurs = 90) => new()
    {
        Neo = true, Bus = true, Datei = @"Vehicles\Probe\Probe.bus",
        WeltX = x, WeltY = 100, Hoehe = h, Kurs = kurs,
    };
}
