using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Die uebrigen Selbsttests, die Main per Schalter startet, so wie Main sie aufruft.</summary>
public class SelbsttestTests4
{
    [Fact]
    public void TicketpackProbe_alle_Faelle_stimmen() => Assert.Equal(0, TicketpackProbe.Laufen());

    // Das Spiel (hier das Ersatzspiel) zeigt aus den Globals auf seinen Wetterblock, an dessen
    // erster Stelle die Aussentemperatur steht.
    [Fact]
    public void WetterProbe_liest_die_Aussentemperatur_aus_dem_Spiel()
    {
        var (code, text) = Mitschreiben(WetterProbe.Laufen);
        Assert.True(code == 0, text);
        Assert.Contains("°C bei Globals+0x1C4->+0x28", text);
    }

    // Braucht eine Bridge; lief mit leeren Tabellen an Stelle der fehlenden gruen.
    [Fact]
    public void RiegelProbe_alle_Faelle_stimmen() => Assert.Equal(0, RiegelProbe.Laufen());

    [Fact]
    public void KopfBildschirm_legt_ein_Bild_der_Leiste_ab()
    {
        var bild = NeueDatei("kopf.png");
        Assert.Equal(0, KopfProbe.Bildschirm(bild, 3));
        using var png = new System.Drawing.Bitmap(bild);
        Assert.Equal(66 * 3, png.Height);
    }

    [Fact]
    public void KopfProbe_schreibt_einen_bestandenen_Bericht()
    {
        var datei = NeueDatei("kopf.txt");
        KopfProbe.Laufen(datei, null);
        var bericht = File.ReadAllText(datei);
        Assert.True(bericht.Contains("Bestanden."), bericht);
    }
}
