using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Selbsttests, die Main per Schalter startet, so wie Main sie aufruft.</summary>
public class SelbsttestTests
{
    static string Daten(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", name);

    static string NeuerOrdner()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    [Fact]
    public void TempoProbe_alle_Faelle_stimmen() => Assert.Equal(0, TempoProbe.Laufen());

    [Fact]
    public void Main_startet_den_Selbsttest_seines_Schalters()
    {
        var start = new System.Diagnostics.ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalbeRo.exe") + "\" --ticketpack-probe")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var lauf = System.Diagnostics.Process.Start(start)!;
        var ausgabe = lauf.StandardOutput.ReadToEnd();
        lauf.WaitForExit();
        Assert.Equal(0, lauf.ExitCode);
        Assert.Contains("ALLES BESTANDEN", ausgabe);
    }

    [Fact]
    public void InterpProbe_schreibt_ihren_Bericht()
    {
        var datei = Path.Combine(NeuerOrdner(), "interp.txt");
        InterpProbe.Laufen(datei);
        Assert.Contains("Bewegungsglaettung - Selbsttest", File.ReadAllText(datei));
    }

    [Fact]
    public void HofProbe_liest_eine_Hofdatei() => Assert.Equal(0, Hofdatei.Probe(Daten("beispiel.hof")));

    [Fact]
    public void HofProbe_meldet_eine_unlesbare_Datei() => Assert.Equal(1, Hofdatei.Probe(Daten("fehlt.hof")));

    [Fact]
    public void IbisProbe_legt_die_Ansichten_als_Bild_ab()
    {
        var bild = Path.Combine(NeuerOrdner(), "ibis.png");
        Assert.Equal(0, IbisForm.Probe(Daten("beispiel.hof"), bild));
        Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(bild)!, "*.png"));
    }

    [Fact]
    public void BonusProbe_alle_Faelle_stimmen()
    {
        var datei = Path.Combine(NeuerOrdner(), "bonus.txt");
        Assert.Equal(0, BonusProbe.Laufen(datei));
        Assert.DoesNotContain("FEHLER", File.ReadAllText(datei));
    }

    [Fact]
    public void HakenProbe_zeichnet_beide_Schemata()
    {
        var ordner = NeuerOrdner();
        Assert.Equal(0, Haken.Probe(ordner));
        Assert.True(File.Exists(Path.Combine(ordner, "haken-hell.png")));
    }

    [Fact]
    public void PluginProtokollProbe_alle_Faelle_stimmen() => Assert.Equal(0, Diagnostics.PluginProtokollProbe());

    [Fact]
    public void SchildProbe_alle_Faelle_stimmen() => Assert.Equal(0, Schild.Probe());

    [Fact]
    public void LenkKameraProbe_alle_Faelle_stimmen() => Assert.Equal(0, LenkKameraProbe.Laufen());

    [Fact]
    public void KameraProbe_findet_die_Kameratypen() => Assert.Equal(0, KameraProbe.Laufen());

    [Fact]
    public void KursProbe_alle_Faelle_stimmen() => Assert.Equal(0, KursProbe.Laufen());

    [Fact]
    public void UhrProbe_alle_Faelle_stimmen() => Assert.Equal(0, AtomuhrProbe.Laufen());

    [Fact]
    public void IbisFensterProbe_alle_Faelle_stimmen() => Assert.Equal(0, IbisFensterProbe.Laufen());

    [Fact]
    public void EigenstartProbe_alle_Faelle_stimmen() => Assert.Equal(0, Eigenstart.Probe());
}
