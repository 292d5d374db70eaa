/*
 * Static console entry points that exercise the openOMSI code paths and print one ok or FEHLER
 * line per check. Laufen parses the sample message, converts it with OpenOmsiUmsetzer and then
 * sends variants over UDP loopback to a real OpenOmsiQuelle. NeustartProbe checks the restart
 * argument list, and RelaisGeist plays the session side of the LAN exchange against
 * OpenOmsiLanBruecke. LanProbe reads the packed state frame back bit by bit with BitLeser. The
 * failure count _schlecht is static and shared: each checking entry resets it first and finishes
 * with Ende, so two of them must not run at the same time.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttests und Werkzeuge rund um openOMSI: die Telemetrie (OpenOmsiStand, OpenOmsiQuelle),
/// ihre Umsetzung ins Bus-Direkt-Protokoll, die Matrix, die Neustart-Zeile und die LAN-Brücke.
/// Jeder Einstieg gibt 0 zurück, wenn alles stimmt, sonst 1.
/// </summary>
public static class OpenOmsiProbe
{
    // Eine ausgedachte Meldung des Plugins: Bus auf Kachel 4/-2, im Dienst, mit Plan.
    const string Beispiel = """
        {"kennung":"jalbero","spiel":"om3","karte":"falsch","karte_name":"Grundorf","karte_pfad":"C:\\OMSI\\maps\\Grundorf\\global.cfg",
         "uhr":30600.5,"jahr":2024,"monat":3,"tag":7,"bus":true,"datei":"/Vehicles/Havel/01.bus","wagen":" 17 ",
         "kachel_x":4,"kachel_y":-2,"lokal_x":12.5,"lokal_y":-40.25,"hoehe":3,"kurs":90,"nick":0,"roll":0,
         "kmh":0.3,"blinker":"left","motor":true,"hupe":"kaputt","tueren":[0,1.5,0.2],"fahrgaeste":12,
         "temp_aussen":3.4,"linie_schild":"","ziel_schild":"Depot",
         "dienst":{"linie":" L1 ","umlauf":"Kurs 5","fahrt_name":"L1_hin","ziel":"Bahnhof","fahrt":2,"halte":9,
                   "abfahrt":30000,"verspaetung":64.6,"weit":347,"naechster":{"nr":3,"id":12.7,"name":"Markt","an":30660}},
         "plan":[[1001,5],[-3,1],[1002,-1,0]]}
        """;

    /// <summary>
    /// The number of failed checks since the last reset; Ende turns it into the exit code.
    /// </summary>
    static int _schlecht;
    static void Pruefe(bool ok, string text)
    {
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
    }
    /// <summary>
    /// Prints the summary and returns 0 only when no check failed.
    /// </summary>
    static int Ende()
    {
        Console.WriteLine(_schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {_schlecht} Faelle.");
        return _schlecht == 0 ? 0 : 1;
    }

    /// <summary>Telemetrie lesen, umsetzen und über den echten UDP-Empfang annehmen.</summary>
    public static int Laufen(string[] args)
    {
        _schlecht = 0;
        Console.WriteLine("openOMSI - Selbsttest");
        // Beispiel holds several values that are not well-formed (a door value of 1.5, a plan
        // entry with id -3, "hupe" as a string, padded line and car number); the checks below say
        // how each must be read.
        var s = OpenOmsiStand.Lesen(Beispiel);
        Pruefe(s != null, "die Beispielmeldung wird gelesen");
        // Every check that follows reads s, so the run stops here if parsing failed.
        if (s == null) return Ende();
        // karte says "falsch", yet the map folder is expected to be taken from karte_pfad, giving
        // Grundorf.
        Pruefe(s.Karte == "Grundorf", $"der Kartenordner kommt aus dem Pfad, nicht aus 'karte': {s.Karte}");
        Pruefe(s.KachelBekannt && s.KachelX == 4 && s.KachelY == -2, "Kachel 4/-2");
        Pruefe(s.Hupe == null && s.Motor == true, "ein Wert, der kein Wahrheitswert ist, heisst: Teil fehlt");
        // The door value 1.5 is expected to be clamped to 1.
        Pruefe(s.Tueren is { Length: 3 } t && t[1] == 1f, "Tueren auf 0..1 begrenzt");
        // " L1 " is trimmed, and the stop id 12.7 becomes 12.
        Pruefe(s.Dienst && s.Linie == "L1" && s.HaltId == 12 && s.HaltNr == 3, "Dienst: Linie beschnitten, Halt-Id abgeschnitten");
        // The entry [-3,1] is dropped, leaving two; in [1002,-1,0] the third field 0 reads as
        // false.
        Pruefe(s.Plan is { Length: 2 } p && p[1].Equals(new OpenOmsiHalt(1002, -1, false)), "Plan ohne den Halt mit ungueltiger Id");
        Pruefe(OpenOmsiStand.Lesen("{\"kennung\":\"anders\"}") == null && OpenOmsiStand.Lesen("kein json") == null,
            "fremde Kennung und Unlesbares ergeben nichts");
        var ohneBus = OpenOmsiStand.Lesen("{\"kennung\":\"jalbero\",\"bus\":false,\"kmh\":50,\"karte\":\"X\"}");
        // With bus false the speed 50 is ignored and Kmh stays NaN, while karte is still taken
        // because there is no path.
        Pruefe(ohneBus != null && double.IsNaN(ohneBus.Kmh) && ohneBus.Karte == "X", "ohne Bus bleiben die Fahrzeugfelder leer");

        // The checks below expect the 7 to come out as SchedTrip and "1" as the line in the
        // header.
        var z = new OpenOmsiFahrplan.Zuordnung(0, 4, 1, 7, "L1", "1");
        var b = OpenOmsiUmsetzer.ZuBusState(s, z);
        // lokal_x and lokal_y become X and Z, and hoehe becomes Y.
        Pruefe(b.X == 12.5f && b.Z == -40.25f && b.Y == 3f && b.Gx == 4 && b.Gy == -2, "Lage: lokal x/y werden X/Z, die Hoehe Y");
        // The leading slash is dropped and slashes become backslashes; " 17 " parses to 17.
        Pruefe(b.BusPath == "Vehicles\\Havel\\01.bus" && b.WagenNr == 17, $"Buspfad mit Backslash, Wagennummer: {b.BusPath} {b.WagenNr}");
        // A delay of 64.6 s is expected as 65.
        Pruefe(b.BlinkerL == 1f && b.Kurs == "Kurs 5" && b.SchedTrip == 7 && b.DelaySec == 65, "Blinker links, Umlauf und Fahrt im Dienst");
        Pruefe(OpenOmsiUmsetzer.ZuBusState(s, OpenOmsiFahrplan.Zuordnung.Keine).SchedTrip == -1, "ohne Zuordnung keine Fahrplanfelder");
        var k = OpenOmsiUmsetzer.ZuKopf(s, z);
        // Stop number 3 gives index 2; the total of 2 matches the filtered plan, not halte 9.
        Pruefe(k.Linie == "1" && k.HaltIndex == 2 && k.HalteGesamt == 2, $"Kopf: Linie aus dem Fahrplan, Halt 3 ist Index 2: {k.Linie} {k.HaltIndex} {k.HalteGesamt}");
        // A distance of 347 is shown as "350 m"; 0.3 km/h counts as standing, and the door value
        // of 1.5 counts as open.
        Pruefe(k.HaltWeit == "350 m" && k.Steht && k.TuerOffen, $"347 m zeigt 350 m, 0,3 km/h steht: {k.HaltWeit}");
        // Outside 3.4 shows as "3 °C"; inside there is no reading, so the outside value clamped to
        // 18..25 gives "18 °C".
        Pruefe(k.TempInnen == "18 °C" && k.TempAussen == "3 °C", $"innen ohne Messung: aussen auf 18..25 begrenzt: {k.TempInnen}");
        Pruefe(OpenOmsiUmsetzer.SchildZiel(s, "") == "Bahnhof", "Matrixziel im Dienst: das Fahrplanziel");
        // Changes s in place; nothing after this block reads s again.
        s.Dienst = false;
        Pruefe(OpenOmsiUmsetzer.SchildZiel(s, "") == "Depot" && OpenOmsiUmsetzer.ZuKopf(s, z).Linie == "", "frei unterwegs: das Zielschild, keine Linie");

        // Der echte Empfang auf Loopback.
        using (var q = new OpenOmsiQuelle())
        {
            // Problem is appended so that a failed bind shows its reason.
            Pruefe(q.Starten(), "Port " + OpenOmsiQuelle.Port + " geoeffnet " + q.Problem);
            using var u = new UdpClient();
            var ziel = new IPEndPoint(IPAddress.Loopback, OpenOmsiQuelle.Port);
            // Each call sends one JSON message as one datagram.
            void Senden(string text) { var d = Encoding.UTF8.GetBytes(text); u.Send(d, d.Length, ziel); }
            // Polls the packet counter every 10 ms for up to 3 s until it reaches the expected
            // count, then returns the latest state; on timeout it returns whatever arrived last.
            OpenOmsiStand? Warten(long pakete)
            {
                var uhr = Stopwatch.StartNew();
                while (uhr.ElapsedMilliseconds < 3000 && Interlocked.Read(ref q.Pakete) < pakete) Thread.Sleep(10);
                return q.Letzter(out _);
            }
            Senden(Beispiel);
            var a = Warten(1);
            Pruefe(a?.Plan?.Length == 2, "empfangen, mit Plan");
            // Replacing the plan with a dummy field keeps the JSON valid; fahrt_name is unchanged,
            // so the earlier plan must be kept.
            Senden(Beispiel.Replace("\"plan\":[[1001,5],[-3,1],[1002,-1,0]]", "\"x\":0"));
            a = Warten(2);
            Pruefe(a?.Plan?.Length == 2, "dieselbe Fahrt ohne Plan behaelt ihn");
            // A different fahrt_name without a plan must leave an empty plan.
            Senden(Beispiel.Replace("L1_hin", "L1_rueck").Replace("\"plan\":[[1001,5],[-3,1],[1002,-1,0]]", "\"x\":0"));
            a = Warten(3);
            Pruefe(a?.Plan?.Length == 0, "eine andere Fahrt verliert ihn");
            // A foreign kennung should raise Fremde and leave Pakete unchanged.
            Senden("{\"kennung\":\"fremd\"}");
            var uhr = Stopwatch.StartNew();
            while (uhr.ElapsedMilliseconds < 3000 && Interlocked.Read(ref q.Fremde) < 1) Thread.Sleep(10);
            // Three accepted messages before this, and the foreign one not counted among them.
            Pruefe(q.Fremde == 1 && q.Pakete == 3, $"Fremdes wird gezaehlt, nicht angenommen ({q.Pakete}/{q.Fremde})");
        }
        return Ende();
    }

    /// <summary>Horcht auf dem Telemetrie-Port (Sekunden: args[0], sonst 10) und zeigt jede Meldung.</summary>
    public static int Mithoeren(string[] args)
    {
        // A missing, unparsable, zero or negative argument falls back to 10 seconds.
        int sekunden = args.Length > 0 && int.TryParse(args[0], out var n) && n > 0 ? n : 10;
        using var q = new OpenOmsiQuelle();
        if (!q.Starten()) { Console.WriteLine("FEHLER  " + q.Problem); return 1; }
        Console.WriteLine($"horche {sekunden} s auf 127.0.0.1:{OpenOmsiQuelle.Port} ...");
        long gezeigt = 0;
        var uhr = Stopwatch.StartNew();
        // 1000L keeps the multiplication in long, so large second counts cannot overflow int.
        while (uhr.ElapsedMilliseconds < sekunden * 1000L)
        {
            Thread.Sleep(50);
            var s = q.Letzter(out _);
            long jetzt = Interlocked.Read(ref q.Pakete);
            // Prints only when the counter has moved; several messages arriving between two 50 ms
            // polls show up as the latest one only.
            if (s == null || jetzt == gezeigt) continue;
            gezeigt = jetzt;
            Console.WriteLine($"  #{jetzt} {s.Spiel} Karte={s.Karte} Uhr={s.Uhr.ToString("0", CultureInfo.InvariantCulture)}"
                + (s.Bus ? $" Bus={s.Datei} Kachel={s.KachelX}/{s.KachelY} {s.Kmh.ToString("0.0", CultureInfo.InvariantCulture)} km/h" : " ohne Bus")
                + (s.Dienst ? $" Linie={s.Linie} Umlauf={s.Umlauf} naechster={s.HaltName}" : "")
                + (s.Plan is { Length: > 0 } ? $" Plan={s.Plan.Length}" : ""));
        }
        Console.WriteLine($"{q.Pakete} Meldungen, {q.Fremde} fremde Pakete.");
        // Succeeds only if at least one message arrived.
        return q.Pakete > 0 ? 0 : 1;
    }

    /// <summary>Malt die Matrix eines Busses: omsi bus linie ziel aus.png [hof].</summary>
    public static int MatrixBild(string[] args)
    {
        if (args.Length < 5) { Console.WriteLine("Aufruf: --matrix-bild <omsi> <bus> <linie> <ziel> <aus.png> [hof]"); return 1; }
        // The optional sixth argument is hof; otherwise an empty string is passed.
        var bilder = OpenOmsiMatrix.Bilder(args[0], args[1], args[2], args[3], args.Length > 5 ? args[5] : "");
        // The first image with Mipmaps set is taken as the dot matrix.
        var punkte = bilder.FirstOrDefault(b => b is { Mipmaps: true });
        if (punkte == null) { Console.WriteLine("FEHLER  keine Matrix fuer " + args[1]); return 1; }
        int an = 0;
        using var bmp = new Bitmap(punkte.Breite, punkte.Hoehe);
        for (int y = 0; y < punkte.Hoehe; y++)
            for (int x = 0; x < punkte.Breite; x++)
            {
                // Four RGBA bytes per pixel, row by row; for example x = 2, y = 1 and Breite = 10
                // give o = (10 + 2) * 4 = 48.
                int o = (y * punkte.Breite + x) * 4;
                // Leuchtende Punkte gelb auf Schwarz, wie ein Matrixschild.
                byte a = punkte.Rgba[o + 3];
                if (a > 0) an++;
                bmp.SetPixel(x, y, Color.FromArgb(255, a, a * 3 / 4, 0));
            }
        bmp.Save(args[4], System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"{(an > 0 ? "ok    " : "FEHLER")}  {args[4]}: {punkte.Breite}x{punkte.Hoehe}, {an} Punkte an");
        return an > 0 ? 0 : 1;
    }

    /// <summary>Die Aufrufzeile, mit der openOMSI an derselben Stelle neu startet.</summary>
    public static int NeustartProbe(string[] args)
    {
        _schlecht = 0;
        Console.WriteLine("openOMSI-Neustart - Selbsttest");
        var s = OpenOmsiStand.Lesen(Beispiel)!;
        // Uhr -60 is expected to come out as --time 23:59, and WeltY -640.26 as -640.3 with one
        // decimal.
        s.WeltX = 1212.5; s.WeltY = -640.26; s.Uhr = -60;
        string Zeile(List<string> a) => string.Join(" ", a);
        // The paint name " Stadtwerke " is expected trimmed in the output.
        var voll = Zeile(OpenOmsiNeustart.Argumente(s, "C:\\OMSI", " Stadtwerke "));
        Pruefe(voll == "--root C:\\OMSI --map maps/Grundorf/global.cfg --date 2024-03-07 --time 23:59 --traffic 30 --passengers --schedule --no-menu"
            + " --bus /Vehicles/Havel/01.bus --paint Stadtwerke --spawn 1212.5,-640.3,90.0,3.0 --line L1 --tour Kurs 5 --trip 2 --whole-tour --keep-time --lan-host 0",
            "die volle Zeile: " + voll);
        // With neo set, --keep-time must be absent.
        Pruefe(!OpenOmsiNeustart.Argumente(s, "C:\\OMSI", neo: true).Contains("--keep-time"), "neoOMSI ohne --keep-time");
        var notweg = OpenOmsiNeustart.Argumente(s, "C:\\OMSI", notweg: true);
        // With notweg only the bus and --lan-host follow --no-menu: no spawn point and no service
        // arguments.
        Pruefe(Zeile(notweg).EndsWith("--no-menu --bus /Vehicles/Havel/01.bus --lan-host 0"), "notweg: ohne Stelle und Dienst");
        // Clears the trip, height, year and bus file to check that each one drops its own
        // argument.
        s.Fahrt = -1; s.Hoehe = double.NaN; s.Jahr = -1; s.Datei = "";
        var ohne = Zeile(OpenOmsiNeustart.Argumente(s, "C:\\OMSI", "Lack"));
        // The trailing space in the expected text proves that the spawn point ends after the
        // course value, with no height.
        Pruefe(!ohne.Contains("--line") && !ohne.Contains("--date") && !ohne.Contains("--paint") && ohne.Contains("--spawn 1212.5,-640.3,90.0 "),
            "ohne Fahrt kein Dienst, ohne Jahr kein Datum, ohne Bus kein Lack, ohne Hoehe drei Teile: " + ohne);
        s.KartePfad = "/srv/karten/Fern/global.cfg";
        // Index 3 is the value after --map, since the list begins --root, root, --map.
        Pruefe(OpenOmsiNeustart.Argumente(s, "C:\\OMSI")[3] == "/srv/karten/Fern/global.cfg", "eine Karte ausserhalb bleibt absolut");
        s.KartePfad = "";
        // With an empty path the map falls back to maps/<folder>/global.cfg built from Karte.
        Pruefe(OpenOmsiNeustart.Argumente(s, "C:\\OMSI")[3] == "maps/Grundorf/global.cfg", "ohne Pfad: maps/<Ordner>/global.cfg");
        return Ende();
    }

    /// <summary>
    /// Spielt openOMSIs LAN-Sitzung auf Loopback: die Brücke meldet einen ausgedachten Mitspieler an
    /// (HELLO), wird aufgenommen (WELCOME), schickt INFO und Zustand und meldet ihn am Ende ab.
    /// </summary>
    public static int RelaisGeist(string[] args)
    {
        _schlecht = 0;
        Console.WriteLine("LAN-Bruecke - ein Geist in openOMSIs Sitzung");
        UdpClient? sitzung = null;
        // Tries each port of the LAN range until one binds; ports that are already in use throw
        // and are skipped.
        for (int port = OpenOmsiLanFormat.Port; port < OpenOmsiLanFormat.Port + OpenOmsiLanFormat.PortBereich && sitzung == null; port++)
        {
            try { sitzung = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); }
            catch (SocketException) { }
        }
        if (sitzung == null) { Pruefe(false, "kein freier Port 27015-27024"); return Ende(); }
        using var zu = sitzung;
        // Receive blocks for at most 2 s, so a missing packet ends in a SocketException rather
        // than a hang.
        sitzung.Client.ReceiveTimeout = 2000;
        var log = new List<string>();
        // Ein OMSI-Ordner, in dem der Bus des Geistes liegt: so bleibt es beim eigenen Bus statt des Ersatzes.
        var omsi = Path.Combine(Path.GetTempPath(), "jalbero-geist-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(omsi, "Vehicles", "Geist"));
        // A bus file with a friendly name, so the bridge finds the ghost's bus in this folder.
        File.WriteAllText(Path.Combine(omsi, "Vehicles", "Geist", "geist.bus"), "[friendlyname]\r\nGeist\r\n");
        // The local player hosts an active LAN session on Grundorf; HELLO is expected to carry
        // this map, date and time.
        var ich = new OpenOmsiStand { Karte = "Grundorf", Jahr = 2024, Monat = 3, Tag = 7, Uhr = 30600, LanAktiv = true, LanHostet = true };
        var geist = new BusState
        {
            PlayerId = 0xC0FFEE, Name = "Geist|1", MapName = "Grundorf", BusPath = "Vehicles\\Geist\\geist.bus",
            X = 10, Z = 20, Y = 1, Speed = 30, QW = 1, Eng = 800, MatrixLinie = "7", MatrixTerm1 = "Bahnhof"
        };
        var andere = new[] { geist };
        // Reads datagrams for up to 2 s and skips those the filter rejects; frames starting with
        // 179 are binary and are reported as "ZUSTAND:" plus their length; a timeout ends the wait
        // with null.
        string? Empfangen(out IPEndPoint von, Func<byte[], bool> passt)
        {
            von = new IPEndPoint(IPAddress.Any, 0);
            var uhr = Stopwatch.StartNew();
            while (uhr.ElapsedMilliseconds < 2000)
            {
                try
                {
                    var d = sitzung.Receive(ref von);
                    if (passt(d)) return d[0] == 179 ? "ZUSTAND:" + d.Length : Encoding.UTF8.GetString(d);
                }
                catch (SocketException) { break; }
            }
            return null;
        }
        using (var bruecke = new OpenOmsiLanBruecke(omsi, log.Add))
        {
            // The first Takt, before any WELCOME, is expected to send HELLO.
            bruecke.Takt(andere, ich);
            var hello = Empfangen(out var absender, d => d[0] == (byte)'H');
            // The name "Geist|1" must arrive as "Geist1"; field 10 is copied from the received
            // text, so its content is not checked.
            Pruefe(hello == "HELLO|6|-|Geist1|Vehicles/Geist/geist.bus|maps/Grundorf/global.cfg|2024-03-07|30600.00|||"
                             + hello?.Split('|')[10] + "|||-|wait-v1",
                "HELLO mit Bus, Karte, Datum und bereinigtem Namen: " + hello);
            // WELCOME goes back to the address HELLO came from and assigns player number 5.
            var w = Encoding.UTF8.GetBytes("WELCOME|6|5");
            sitzung.Send(w, w.Length, absender);
            // Gives the bridge time to receive WELCOME before the next Takt.
            Thread.Sleep(100);
            bruecke.Takt(andere, ich);
            Pruefe(Empfangen(out _, d => d[0] == (byte)'I') is { } info && info.StartsWith("INFO|5|Geist1|Vehicles/Geist/geist.bus|"),
                "nach WELCOME: INFO als Spieler 5");
            // Bytes 2 and 3 are the little-endian player id, 5.
            Pruefe(Empfangen(out _, d => d[0] == 179 && d[2] == 5 && d[3] == 0) != null, "und der Zustandsrahmen");
            Pruefe(bruecke.Diag.Contains("drin=1/1") && log.Any(l => l.Contains("als Spieler 5")), "Diag und Protokoll: " + bruecke.Diag);
        }
        // BYE arrives only after the bridge has been disposed at the end of the using block.
        Pruefe(Empfangen(out _, d => d[0] == (byte)'B') == "BYE|5", "beim Schliessen BYE");
        // A failed cleanup of the temporary folder is ignored.
        try { Directory.Delete(omsi, true); } catch { }
        return Ende();
    }

    /// <summary>Das Paketformat: Textzeilen und der bitweise gepackte Zustandsrahmen, zurückgelesen.</summary>
    public static int LanProbe(string[] args)
    {
        _schlecht = 0;
        Console.WriteLine("openOMSI-LAN-Format - Selbsttest");
        var bus = new OpenOmsiLanBus
        {
            Name = "Fah|rer", Bus = "Vehicles\\A\\a.bus", X = -1234.567, Y = 98765.43, Z = 12.5, Kurs = -90, Nick = 1.5f, Roll = -2.25f,
            Kmh = 47.3f, Rpm = 1502, Gas = 0.5f, Bremse = 1f, Licht = 2, Innen = 5, Blinker = 3, Motor = true, Hupe = true,
            Tueren = [0f, 1f, 0.5f], Werte = [1.5f]
        };
        // The id 70000 does not fit in 16 bits and is expected to be clamped to 65535.
        var r = OpenOmsiLanFormat.Zustand(70000, 0x1234, bus, 4242);
        // The bit fields start after the six-byte header.
        var l = new BitLeser(r, 6);
        Pruefe(r[0] == 179 && r[1] == 6 && (r[2] | r[3] << 8) == 65535 && (r[4] | r[5] << 8) == 0x1234, "Kopf: Kennung, Protokoll, Id auf 65535 begrenzt, Folge");
        // The first 10 bits are flags; 0x0F means the four lowest are set.
        Pruefe(l.Hol(10) == 0x0F, "Flags: Fahrzeug, Motor, Strom, Hupe");
        // -1234.567 m is -123456.7 cm, which rounds away from zero to -123457.
        Pruefe(l.Vz(32) == -123457 && l.Vz(32) == 9876543 && l.Vz(24) == 1250, "X, Y, Z in Zentimetern, weg von null gerundet");
        // -90 becomes 270, and 270 / 360 * 65536 = 49152.
        Pruefe(l.Hol(16) == 49152, "Kurs -90 Grad wird 270 (49152/65536)");
        // Nick 1.5 gives 150 and Roll -2.25 gives -225 in hundredths; 47.3 / 0.05 = 946.
        Pruefe(l.Vz(12) == 150 && l.Vz(12) == -225 && l.Vz(14) == 946 && l.Hol(11) == 0, "Nick, Roll, Tempo in 0,05, Leerfeld");
        // Innen 5 is clamped to 3.
        Pruefe(l.Hol(2) == 2 && l.Hol(2) == 3 && l.Hol(2) == 3, "Licht, Innen (auf 3 begrenzt), Blinker");
        // 1502 / 5 = 300.4 gives 300; gas 0.5 * 31 = 15.5 gives 16; full brake gives 31.
        Pruefe(l.Hol(10) == 300 && l.Hol(5) == 16 && l.Hol(5) == 31 && l.Hol(8) == 0, "Drehzahl in Fuenfern, Gas, Bremse");
        // A count of 3, then the doors 0, 1 and 0.5 scaled to 0, 15 and 7.5 → 8.
        Pruefe(l.Hol(3) == 3 && l.Hol(4) == 0 && l.Hol(4) == 15 && l.Hol(4) == 8, "drei Tueren in 16 Stufen");
        Pruefe(OpenOmsiLanFormat.Info(5, bus).StartsWith("INFO|5|Fahrer|Vehicles/A/a.bus|"), "INFO ohne Trennzeichen im Namen");
        Pruefe(OpenOmsiLanFormat.Bye(5) == "BYE|5", "BYE");
        // Builds a quaternion from course 123, nick 4 and roll -3, and expects all three back
        // within 0.5 degrees.
        var q = OpenOmsiLanFormat.QuaternionAus(123, 4, -3);
        var (nick, roll) = OpenOmsiLanFormat.NeigungAus(q.X, q.Y, q.Z, q.W);
        Pruefe(Math.Abs(OpenOmsiLanFormat.KursAus(q.X, q.Y, q.Z, q.W) - 123) < 0.5 && Math.Abs(nick - 4) < 0.5 && Math.Abs(roll + 3) < 0.5,
            $"Kurs, Nick, Roll ueber die Quaternion zurueck: {nick:0.0} {roll:0.0}");
        return Ende();
    }

    // Liest die Bits in der Folge, in der OpenOmsiBits sie schreibt: niederwertiges Bit zuerst.
    sealed class BitLeser(byte[] d, int ab)
    {
        /// <summary>
        /// The bit cursor, starting at byte ab.
        /// </summary>
        int _bit = ab * 8;
        public ulong Hol(int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++, _bit++)
                if ((d[_bit / 8] >> (_bit % 8) & 1) != 0) v |= 1UL << i;
            return v;
        }
        /// <summary>
        /// Two's complement: for example n = 12 and v = 4071 ≥ 2048 give 4071 - 4096 = -25.
        /// </summary>
        public long Vz(int n) { var v = (long)Hol(n); return v >= 1L << (n - 1) ? v - (1L << n) : v; }
    }
}
