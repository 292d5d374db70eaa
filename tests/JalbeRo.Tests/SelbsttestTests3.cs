/*
 * Runs the network, spawn, radio, repaint and route self-tests one after the other, with the
 * arguments Main passes to them. Tests either capture console output with Mitschreiben or let a
 * probe write a report file, which the Bericht helper reads back. Fixed file contents such as map
 * and stop names come from the test data folder under Daten(). The collection keeps these tests
 * from running in parallel, because the telemetry port and the spawn gate are shared by the whole
 * process.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>
/// Die Selbsttests und Werkzeuge aus Teil 2 so, wie Main sie aufruft. Sie laufen nacheinander:
/// der Telemetrie-Port und das Spawn-Tor gelten prozessweit.
/// </summary>
[Collection("Sprache und Konto")]
public class SelbsttestTests3
{
    [Fact]
    public void OpenOmsiProbe_Laufen()
    {
        // Skip(1) strips the switch, so the probe gets the empty argument list Main would pass.
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.Laufen(new[] { "--openomsi-probe" }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
    }

    [Fact]
    public void OpenOmsiProbe_Mithoeren_zeigt_was_ankommt()
    {
        // The sender runs in parallel with the listener and sends ten identical datagrams at 100
        // ms spacing to the fixed telemetry port on loopback. Some of them land while Mithoeren is
        // listening.
        var sender = Task.Run(async () =>
        {
            using var u = new UdpClient();
            var d = Encoding.UTF8.GetBytes("{\"kennung\":\"jalbero\",\"karte\":\"Horchdorf\",\"bus\":false}");
            for (int i = 0; i < 10; i++) { await Task.Delay(100); u.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, OpenOmsiQuelle.Port)); }
        });
        // After the switch, Mithoeren only gets "2". The listener must report the map from the
        // JSON, and "bus":false must come out as "ohne Bus".
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.Mithoeren(new[] { "--openomsi-mithoeren", "2" }.Skip(1).ToArray()));
        // Waiting for the sender lets it finish before the assertions, and any send error shows up
        // here.
        sender.Wait();
        Assert.True(code == 0, text);
        Assert.Contains("Karte=Horchdorf", text);
        Assert.Contains("ohne Bus", text);
    }

    // Ein null in den Tueren oder im Plan kostet nur diesen Wert, nicht die ganze Meldung.
    [Fact]
    public void OpenOmsi_Meldung_mit_null_Werten_bleibt_lesbar()
    {
        // Two rules are traced here. tueren [null,1] must become {0,1}. In the plan, the row
        // [null] is dropped, while [1001,null,null] keeps its stop number and gets the defaults -1
        // and true.
        var s = OpenOmsiStand.Lesen("""{"kennung":"jalbero","bus":true,"tueren":[null,1],"hof_ziele":{"n":1,"c":[true]},"plan":[[null],[1001,null,null]]}""");
        Assert.NotNull(s);
        Assert.Equal(new[] { 0f, 1f }, s!.Tueren);
        Assert.Equal(new OpenOmsiHalt(1001, -1, true), Assert.Single(s.Plan!));
    }

    [Fact]
    public void OpenOmsiProbe_Mithoeren_ohne_Meldung_endet_mit_1()
    {
        // Nothing sends during this listen, so the result is "0 Meldungen" and exit code 1.
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.Mithoeren(new[] { "1" }));
        Assert.Equal(1, code);
        Assert.Contains("0 Meldungen", text);
    }

    [Fact]
    public void OpenOmsiProbe_MatrixBild()
    {
        var png = NeueDatei("matrix.png");
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.MatrixBild(
            new[] { "--matrix-bild", Daten(), "Vehicles\\Matrixbus\\matrix.bus", "42", "Bahnhof", png }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
        using var bild = new System.Drawing.Bitmap(png);
        Assert.Equal(512, bild.Width);
    }

    [Fact]
    public void OpenOmsiProbe_MatrixBild_ohne_Bus_endet_mit_1()
    {
        // Here the argument list is passed without a switch, so it already starts at the data
        // folder. A bus file that does not exist yields "keine Matrix" and code 1.
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.MatrixBild(new[] { Daten(), "Vehicles\\Fehlt\\x.bus", "1", "A", NeueDatei("x.png") }));
        Assert.Equal(1, code);
        Assert.Contains("keine Matrix", text);
    }

    [Fact]
    public void OpenOmsiProbe_NeustartProbe()
    {
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.NeustartProbe(new[] { "--openomsi-neustart-probe" }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
    }

    [Fact]
    public void OpenOmsiProbe_RelaisGeist()
    {
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.RelaisGeist(new[] { "--relais-geist" }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
    }

    [Fact]
    public void OpenOmsiProbe_LanProbe()
    {
        var (code, text) = Mitschreiben(() => OpenOmsiProbe.LanProbe(new[] { "--openomsi-lan-probe" }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
    }

    /// <summary>
    /// Creates a fresh report file, lets the probe write to it, and returns the whole text for the
    /// assertions.
    /// </summary>
    static string Bericht(Action<string> lauf)
    {
        var datei = NeueDatei("bericht.txt");
        lauf(datei);
        return File.ReadAllText(datei);
    }

    [Fact]
    public void SpawnTorProbe_alle_Faelle_stimmen()
    {
        var bericht = Bericht(SpawnTorProbe.Laufen);
        Assert.True(bericht.Contains("Bestanden."), bericht);
        // This call can only take the gate if the probe released it. Giving it back on the next
        // line leaves it free for later tests.
        Assert.True(Bridge.SpawnTorNehmenFuerTest(), "das Tor bleibt frei");
        Bridge.SpawnTorFreigebenFuerTest();
    }

    [Fact]
    public void SpawnHaltProbe_alle_Faelle_stimmen()
    {
        var bericht = Bericht(SpawnHaltProbe.Laufen);
        Assert.True(bericht.Contains("Bestanden."), bericht);
    }

    [Fact]
    public void Funkhoerprobe_schreibt_den_gehoerten_Ton()
    {
        var wav = NeueDatei("funk.wav");
        var (code, text) = Mitschreiben(() => Funkhoerprobe.Laufen(new[] { "--funk-hoerprobe", wav }));
        Assert.True(code == 0, text);
        // The file size is fixed at 44 + 99·160·2 = 31,724 bytes, so any change in the recorded
        // length fails here.
        Assert.Equal(44 + 99 * 160 * 2, new FileInfo(wav).Length);
    }

    [Fact]
    public void RepaintProbe_findet_die_Farbschemata_des_Busses()
    {
        // The probe reads the color schemes of the Matrixbus from the test data.
        var bericht = Bericht(d => RepaintProbe.Laufen(Daten("Vehicles", "Matrixbus", "matrix.bus"), d));
        Assert.True(bericht.Contains("Bestanden."), bericht);
        // Gleicher Name in der zweiten Datei: dieselbe Familie; ein Eintrag ohne Textur zaehlt nicht.
        Assert.Contains("1  Stadtwerke: SW.DDS, SW_HINTEN.DDS", bericht);
        Assert.Contains("3  Schule: SCHULE.BMP", bericht);
    }

    [Fact]
    public void RepaintProbe_ohne_Farbschema_Ordner_meldet_FEHLER()
    {
        var bericht = Bericht(d => RepaintProbe.Laufen(Daten("Vehicles", "BusA", "fehlt.bus"), d));
        // The BusA path has no color scheme folder, and the report must say so in a FEHLER line
        // instead of failing silently.
        Assert.Contains("FEHLER  Farbschema-Ordner: keiner", bericht);
    }

    [Fact]
    public void FahrersichtProbe_Laufen()
    {
        var bericht = Bericht(FahrersichtProbe.Laufen);
        Assert.True(bericht.Contains("Bestanden."), bericht);
    }

    [Fact]
    public void FahrwegProbe_Laufen_findet_den_Weg_jeder_Fahrt()
    {
        // Every trip on Ringstadt needs a route. The map has 4 pieces, and trip L1_hin has 3
        // stops.
        var text = Mitschreiben(() => FahrwegProbe.Laufen(Daten(), "Ringstadt"));
        Assert.DoesNotContain("FEHLER", text);
        Assert.Contains("Ringstadt: 4 Stuecke", text);
        Assert.Contains("ok      L1_hin: 3 Halte", text);
    }

    [Fact]
    public void FahrwegProbe_ohne_Karte_meldet_FEHLER()
    {
        var text = Mitschreiben(() => FahrwegProbe.Laufen(Daten(), "Nirgendwo"));
        // An unknown map name must be reported as a FEHLER line, not thrown.
        Assert.Contains("FEHLER  Nirgendwo: kein Fahrweg (Karte nicht gefunden)", text);
    }

    [Fact]
    public void FahrwegProbe_EineFahrt()
    {
        // Only the single trip L1_hin is traced, and its route output must name the stop Markt.
        var text = Mitschreiben(() => FahrwegProbe.EineFahrt(Daten(), "Ringstadt", "L1_hin"));
        Assert.DoesNotContain("FEHLER", text);
        Assert.Contains("Markt", text);
    }

    [Fact]
    public void FahrwegProbe_Fahrtroute()
    {
        var text = Mitschreiben(() => FahrwegProbe.Fahrtroute(Daten(), "Ringstadt"));
        // Both legs of L1_hin must lie on the trip route.
        Assert.Contains("ok      L1_hin: 2 von 2 Etappen auf der Fahrtroute", text);
    }

    [Fact]
    public void FahrwegProbe_Nachsuche_findet_Halte_in_Chrono_Kacheln()
    {
        var text = Mitschreiben(() => FahrwegProbe.Nachsuche(Daten(), "Ringstadt"));
        // Stop 1005 is missing from the normal route, and the Chrono search must find it at
        // 12.0/150.0.
        Assert.Contains("1005 Baustelle: nachgefunden bei 12.0/150.0", text);
        // Eine Kachel ausserhalb der global.cfg taugt nur als Hinweis.
        Assert.Contains("1004 Irgendwo: nicht zu finden", text);
        Assert.Contains("(nicht in global.cfg)", text);
    }

    [Fact]
    public void FahrwegProbe_KartenRunde()
    {
        var text = Mitschreiben(() => FahrwegProbe.KartenRunde(Daten()));
        Assert.Contains("Ringstadt", text);
        // The padded column shows KartenRunde prints every map, including one with no route.
        Assert.Contains("Testkarte                      kein Fahrweg", text);
    }

    [Fact]
    public void FahrwegProbe_ChronoFahrten()
    {
        // Unlike the other route probes, this one gets the map folder itself rather than the data
        // root.
        var text = Mitschreiben(() => FahrwegProbe.ChronoFahrten(Daten("maps", "Ringstadt")));
        Assert.DoesNotContain("FEHLER", text);
        Assert.Contains("Baustelle ab 20990101: 2 Fahrten, davon aus dem Stand: L1_Umleitung.ttp (neu)", text);
    }
}
