/*
 * Runs the bridge self-tests the way Main does, each writing a report into its own temp folder. It
 * also checks texture sending over the packet protocol and the rendering of a matrix display.
 * Probes that return a value must return 0; the others pass when their report holds no FEHLER.
 */
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Selbsttests, die Bridge pruefen, so wie Main sie aufruft, und die Regeln daneben.</summary>
public class BridgeTests
{
    /// <summary>
    /// Each report gets a fresh folder named after a GUID, so runs never share files; Neu creates
    /// that folder before a probe writes.
    /// </summary>
    static string Bericht(string name) =>
        Path.Combine(Path.GetTempPath(), "jalbero-bridge-" + Guid.NewGuid().ToString("N"), name);

    static string Lesen(string datei) => File.ReadAllText(datei);

    static string Neu(string name)
    {
        var datei = Bericht(name);
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        return datei;
    }

    [Fact]
    public void SucheProbe_rollt_ueber_alle_Plaetze()
    {
        var datei = Neu("suche.txt");
        SucheProbe.Laufen(datei);
        Assert.DoesNotContain("FEHLER", Lesen(datei));
    }

    [Fact]
    public void HupeProbe_erkennt_die_Hupennamen()
    {
        var datei = Neu("hupe.txt");
        HupeProbe.Laufen(datei);
        Assert.DoesNotContain("FEHLER", Lesen(datei));
    }

    [Fact]
    public void ZwillingProbe_alle_Faelle_stimmen() => Assert.Equal(0, ZwillingProbe.Laufen(Neu("zwilling.txt")));

    [Fact]
    public void KartenkernProbe_alle_Faelle_stimmen() => Assert.Equal(0, KartenkernProbe.Laufen());

    [Fact]
    public void PaketProbe_alle_Faelle_stimmen() => Assert.Equal(0, PaketProbe.Laufen(Neu("paket.txt")));

    [Fact]
    public void DienstProbe_alle_Faelle_stimmen()
    {
        var datei = Neu("dienst.txt");
        DienstProbe.Laufen(datei);
        Assert.DoesNotContain("FEHLER", Lesen(datei));
    }

    [Fact]
    public void EintragProbe_alle_Faelle_stimmen() => Assert.Equal(0, EintragProbe.Laufen());

    [Fact]
    public void NachlaeuferProbe_alle_Faelle_stimmen()
    {
        var datei = Neu("nachlaeufer.txt");
        NachlaeuferProbe.Laufen(datei);
        Assert.DoesNotContain("FEHLER", Lesen(datei));
    }

    // Die Probe haengt sich an das Ersatzspiel: vier Ampelgruppen (2+3 Ampeln je Kachel) und vier KI-Autos.
    [Fact]
    public async Task VerkehrOmsiProbe_liest_und_schreibt_die_Ampeln_des_Spiels()
    {
        var datei = Neu("verkehr-omsi.txt");
        // Starts the game used for testing; Kill in finally stops it even when the probe throws.
        using var spiel = Testhilfe.OmsiStarten();
        try { await VerkehrOmsiProbe.Laufen(datei); }
        finally { spiel.Kill(); }
        var text = Lesen(datei);
        // The probe reads, writes and re-reads the lights, then packs and unpacks the cars; every
        // count must come back complete.
        Assert.Contains("Gelesen: 4 Ampelgruppen", text);
        Assert.Contains("Ampeln=2", text);
        Assert.Contains("Ampeln=3", text);
        Assert.Contains("Geschrieben: 4 Gruppen, uebergangen 0", text);
        Assert.Contains("4 von 4 Gruppen stehen danach wie geschrieben", text);
        Assert.Contains("Strassenfahrzeuge in der Welt: 4", text);
        Assert.Contains("ausgepackt kommen 4 von 4 Fahrzeugen wieder", text);
        Assert.EndsWith("ALLES BESTANDEN", text.TrimEnd());
    }

    [Fact]
    public void Texturen_gehen_erst_auf_Anfrage_und_bis_zur_Quittung()
    {
        var sender = new OpenOmsiTexturSender();
        // A 64×32 RGBA image holds 64·32·4 = 8192 bytes.
        var bild = new OpenOmsiBild(64, 32, false, new byte[64 * 32 * 4]);
        sender.Setzen(new[] { bild });
        // Without a request nothing is sent.
        Assert.Empty(sender.Takt(1, 5, 0));

        // Anfrage von Mitspieler 2 an uns (1): Tabelle 7, Cookie 9.
        var anfrage = new byte[37];
        // As filled here: the magic byte, byte 1 set to the 5 also passed to Empfangen and Takt,
        // byte 2 the kind (0 request, 1 data, 3 done), sender id at 3, receiver id at 7, table at
        // 11, cookie at 15.
        anfrage[0] = OpenOmsiTexturSender.Magie; anfrage[1] = 5; anfrage[2] = 0;
        BitConverter.GetBytes(2u).CopyTo(anfrage, 3);
        BitConverter.GetBytes(1u).CopyTo(anfrage, 7);
        BitConverter.GetBytes(7u).CopyTo(anfrage, 11);
        BitConverter.GetBytes(9ul).CopyTo(anfrage, 15);
        sender.Empfangen(anfrage, 1, 5, 0);

        // 9 + 8192 Bytes in Stuecken zu 1200: 7 Stuecke, alle im ersten Takt (Fenster 16).
        var daten = sender.Takt(1, 5, 0).ToList();
        // 8201 bytes need ceil(8201 / 1200) = 7 pieces, since six cover only 7200.
        Assert.Equal(7, daten.Count);
        Assert.All(daten, d => Assert.Equal(1, d[2]));
        // Vor der Wiederholzeit geht nichts noch einmal hinaus.
        Assert.Empty(sender.Takt(1, 5, 0.1));

        // Fertig mit Seq und Epoche aus den Datenpaketen beendet die Uebertragung.
        var fertig = (byte[])daten[0].Clone();
        // The done reply reuses the first data packet's header with its seq and epoch, grows it to
        // 37 bytes and swaps sender and receiver ids.
        Array.Resize(ref fertig, 37);
        fertig[2] = 3;
        BitConverter.GetBytes(2u).CopyTo(fertig, 3);
        BitConverter.GetBytes(1u).CopyTo(fertig, 7);
        sender.Empfangen(fertig, 1, 5, 0.2);
        Assert.Equal(1, sender.Bestaetigt);
        // Once confirmed, nothing goes out again even after the retry time.
        Assert.Empty(sender.Takt(1, 5, 1));
        // Ohne neue Anfrage ist das Abo nach 5 s vergessen.
        sender.Takt(1, 5, 6);
        Assert.Equal(0, sender.Abos);
    }

    [Fact]
    public void Matrix_malt_Linie_und_Ziel_rot_auf_schwarz()
    {
        var rgba = MatrixPaint.Render("42", "Hauptbahnhof", 256, 32);
        Assert.Equal(256 * 32 * 4, rgba.Length);
        bool rot = false;
        for (int i = 0; i < rgba.Length; i += 4)
        {
            // Every pixel has zero green and blue and full alpha; at least one has red 255, so
            // text was drawn in red on black.
            Assert.Equal(0, rgba[i + 1]);
            Assert.Equal(0, rgba[i + 2]);
            Assert.Equal(255, rgba[i + 3]);
            if (rgba[i] == 255) rot = true;
        }
        Assert.True(rot);
    }
}
