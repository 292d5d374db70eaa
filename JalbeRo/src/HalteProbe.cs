/*
 * Tests the stop-data builder and the station-link reader against a small made-up map written to a
 * fresh temp folder; given a folder argument, it reports on that real map instead. Schreiben
 * creates each input file with CRLF lines in the chosen encoding. HalteDatei.Bauen then produces
 * JSON that is parsed and checked field by field, and Stnlinks.Laden reads two layered
 * StnLinks.cfg files. Results go to the console, any exception counts as one failure, and the temp
 * folder is deleted every time. The result is 0 for success, 1 otherwise.
 */
using System.Text;
using System.Text.Json;

namespace JalbeRo;

/// <summary>
/// Selbsttest der Haltestellendaten: <see cref="HalteDatei"/> baut die halte.json aus einer
/// ausgedachten OMSI-Karte (Busstops.cfg, Kacheln, Fahrten, Fahrplan) im Temp-Ordner, und
/// <see cref="Stnlinks"/> liest die Verbindungen zweier Schichten. Mit einem Kartenordner als
/// Argument baut sie stattdessen dessen halte.json und nennt den Befund.
/// </summary>
public static class HalteProbe
{
    public static int Laufen(string[] args)
    {
        // A map folder argument skips the self-test entirely.
        if (args.Length > 0) return Karte(args[0]);
        Console.WriteLine("Haltestellen - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        // A GUID in the name keeps runs from sharing files.
        string ordner = Path.Combine(Path.GetTempPath(), "jalbero-halteprobe-" + Guid.NewGuid().ToString("N"));
        try
        {
            string karte = Path.Combine(ordner, "Grundorf");
            // Busstops.cfg in Windows-1252: the umlaut must survive. The second stop has the
            // extra "1" line, so its sound file sits one line further down; 1004 has no place.
            Schreiben(karte, "TTData/Busstops.cfg", Encoding.Latin1,
                "[busstop]", "Marktplatz", "0", "1001", "0", "0", "x", "markt.wav", "",
                "[busstop]", "Brückenstraße", "0", "1002", "0", "1", "x", "y", "bruecke.wav", "",
                "[busstop]", "Nirgendwo", "0", "1004", "0", "0", "x", "sounds\\nirgends.wav");
            // 1001 and 1003 lie in tile 0/0 and 1002 in tile 1/-1; 1004 appears in no tile.
            Schreiben(karte, "tile_0_0.map", Encoding.UTF8,
                "[object]", "0", "sli\\halt.sco", "1001", "10.5", "20.25", "0", "",
                "[object]", "0", "sli\\halt.sco", "1003", "100", "100", "0");
            Schreiben(karte, "tile_1_-1.map", Encoding.UTF8,
                "[object]", "0", "sli\\halt.sco", "1002", "5", "7", "0");
            // 1003 is named only in the trip file.
            Schreiben(karte, "TTData/L1_hin.ttp", Encoding.UTF8,
                "[trip]", "x", "Brückenstraße", "1",
                "[station]", "1001", "0", "Marktplatz",
                "[station]", "1003", "0", "Schule",
                "[station_typ2]", "1002", "0", "Brückenstraße",
                "[profile]", "Standard",
                "[profile_man_dep_time]", "0", "0",
                "[profile_man_arr_time]", "1", "4.5",
                "[profile_man_dep_time]", "1", "6",
                "[profile_man_arr_time]", "2", "10");
            // The tour adds trip L1_hin starting at 3600 and a trip named fehlt that has no file;
            // the expected count stays at one trip.
            Schreiben(karte, "TTData/Werktag.ttl", Encoding.UTF8,
                "[newtour]", "Kurs 1", "[addtrip]", "L1_hin", "0", "3600",
                "[addtrip]", "fehlt", "0", "7200");

            byte[] json = HalteDatei.Bauen(karte, out string befund);
            // Three stops: 1004 lacks a place, while 1003 gets its name from the trip file.
            Pruefe(befund == "3 Halte, 1 Fahrten, 1 Fahrplaene", $"Befund: {befund}");
            // Without JSON the field checks are skipped.
            if (json != null)
            {
                using var doc = JsonDocument.Parse(json);
                var w = doc.RootElement;
                Pruefe(w.GetProperty("karte").GetString() == "Grundorf", "der Kartenname ist der Ordnername");
                var halte = w.GetProperty("halte").EnumerateArray().ToList();
                string namen = string.Join(", ", halte.Select(h => h.GetProperty("name").GetString()));
                Pruefe(namen == "Brückenstraße, Marktplatz, Schule", $"nach Namen, ohne den Halt ohne Ort: {namen}");
                string zusatz = string.Join(", ", halte.Select(h => h.GetProperty("zusatz").GetString()));
                // The empty last entry belongs to Schule, whose name comes from the trip file.
                Pruefe(zusatz == "bruecke.wav, markt.wav, ", $"Zusatz aus der Busstops.cfg, leer fuer Namen aus Fahrten: {zusatz}");
                var b = halte[0];
                // Local position 5, 7 in tile 1/-1 is expected at x 305 and z -293, so the
                // expected values put 300 units per tile.
                Pruefe(b.GetProperty("x").GetDouble() == 305 && b.GetProperty("z").GetDouble() == -293
                       && b.GetProperty("gx").GetInt32() == 1 && b.GetProperty("gy").GetInt32() == -1,
                    $"Ort aus Kachel 1/-1: x {b.GetProperty("x")}, z {b.GetProperty("z")}");
                var fahrt = w.GetProperty("fahrten")[0];
                Pruefe(fahrt.GetProperty("linie").GetString() == "1" && fahrt.GetProperty("ziel").GetString() == "Brückenstraße"
                       && w.GetProperty("kurse")[0].GetString() == "Kurs 1", "Linie, Ziel und Kurs");
                var tag = w.GetProperty("tage").GetProperty("Werktag");
                string Zeit(string id) => string.Join("/", tag.GetProperty(id)[0].EnumerateArray().Select(v => v.GetInt32()));
                // Times are the trip start 3600 plus profile offsets; 1001 has only a departure at
                // 0, so both times are 3600.
                Pruefe(Zeit("1001") == "3600/3600/0/0", $"Abfahrt allein gilt auch als Ankunft: {Zeit("1001")}");
                // 3600 + 4.5 rounds to the even 3604.
                Pruefe(Zeit("1003") == "3604/3606/0/0", $"Ankunft und Abfahrt, auf gerade gerundet: {Zeit("1003")}");
                // 1002 has only an arrival at offset 10, so both times are 3610.
                Pruefe(Zeit("1002") == "3610/3610/0/0", $"Ankunft allein gilt auch als Abfahrt: {Zeit("1002")}");
            }
            // The folder leer is never created, so there is nothing to read.
            Pruefe(HalteDatei.Bauen(Path.Combine(ordner, "leer"), out befund) == null && befund == "keine Haltestellen",
                $"ein Ordner ohne Haltestellen gibt nichts: {befund}");

            // Two layers: the second replaces the first's connection; the first stays available.
            string schicht1 = Path.Combine(ordner, "s1"), schicht2 = Path.Combine(ordner, "s2");
            // Layer 1 joins 1001 to 1002 in two pieces, 500 of length 120 and 501 of length 80.
            Schreiben(schicht1, "TTData/StnLinks.cfg", Encoding.Latin1,
                "[StnLink]", "x", "1001", "1002", "[StnLink_entry]", "500", "120", "[StnLink_entry]", "501", "80");
            // Layer 2 has a header with a non-numeric stop, which must be skipped, and a one-piece
            // link, 700 of length 200, for the same pair.
            Schreiben(schicht2, "TTData/StnLinks.cfg", Encoding.Latin1,
                "[StnLink]", "x", "kaputt", "1002", "[StnLink_entry]", "900", "1",
                "[StnLink]", "x", "1001", "1002", "[StnLink_entry]", "700", "200");
            var links = Stnlinks.Laden(new[] { schicht1, schicht2 });
            // Zahl counts stop pairs, not entries, so the replaced link does not add one.
            Pruefe(links?.Zahl == 1, $"ein Haltepaar, der kaputte Kopf zaehlt nicht ({links?.Zahl})");
            Pruefe(links != null && links.Weg(1001, 1002, out var weg) && weg!.Count == 1 && weg[0] == (700u, 200),
                "die spaetere Schicht gilt");
            var alle = links?.Wege(1001, 1002).ToList();
            // The second route is the one from layer 1: 120 + 80 = 200.
            Pruefe(alle?.Count == 2 && alle[1].Sum(s => s.Laenge) == 200, "die ersetzte Verbindung bleibt dahinter erreichbar");
            Pruefe(links != null && !links.Weg(1002, 1001, out _), "die Richtung zaehlt");
            Pruefe(Stnlinks.Laden(new[] { Path.Combine(ordner, "leer") }) == null, "ohne StnLinks.cfg: null");
        }
        catch (Exception e)
        {
            // Any exception counts as one failure, and the run still reaches the summary.
            Pruefe(false, "Ausnahme: " + e.Message);
        }
        finally
        {
            // Cleanup errors are ignored so they cannot change the result.
            try { Directory.Delete(ordner, true); } catch { }
        }

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }

    // Eine echte Karte: die halte.json bauen und sagen, was darin steht.
    private static int Karte(string kartenOrdner)
    {
        // The exit code depends only on whether halte.json could be built; missing links show as
        // 0.
        byte[] json = HalteDatei.Bauen(kartenOrdner, out string befund);
        var links = Stnlinks.Laden(new[] { kartenOrdner });
        Console.WriteLine($"{kartenOrdner}: {(befund.Length > 0 ? befund : "nichts")}, {links?.Zahl ?? 0} Verbindungen");
        return json != null ? 0 : 1;
    }

    private static void Schreiben(string ordner, string name, Encoding kodierung, params string[] zeilen)
    {
        string pfad = Path.Combine(ordner, name);
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // Every line, the last one included, ends with CRLF; missing parent folders such as TTData
        // are created first.
        File.WriteAllBytes(pfad, kodierung.GetBytes(string.Join("\r\n", zeilen) + "\r\n"));
    }
}
