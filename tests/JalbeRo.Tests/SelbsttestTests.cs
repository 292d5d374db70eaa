/*
 * Calls the self-test probes that Main starts by command-line switches, each one directly. Most
 * must return 0. Several write a report or images into a fresh temp folder, which the test then
 * inspects.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Selbsttests, die Main per Schalter startet, so wie Main sie aufruft.</summary>
public class SelbsttestTests
{
    /// <summary>
    /// The fixture files lie in the Daten folder next to the test assembly.
    /// </summary>
    static string Daten(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", name);

    static string NeuerOrdner()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return ordner;
    }

    [Fact]
    public void TempoProbe_alle_Faelle_stimmen() => Assert.Equal(0, TempoProbe.Laufen());

    // Was die Probe je Fall misst: nirgends springt das Bild; auf gerader Strecke und bei einem
    // kurzen Loch in der Kurve bleibt es bis auf das Anfahren gleichmaessig und nah an der
    // wahren Stelle, das Fortschreiben ueberbrueckt die Loecher.
    [Fact]
    public void InterpProbe_glaettet_und_ueberbrueckt_Loecher()
    {
        var datei = Path.Combine(NeuerOrdner(), "interp.txt");
        InterpProbe.Laufen(datei);
        // Each matching report line maps its name to (hoechstens, steher, spruenge, fehler). For
        // example, "gerade, ohne Loch  97% bis 103%  0  0  0,8 m" gives 103, 0, 0 and 0.8. The
        // comma becomes a dot before invariant parsing, and lines that don't match are skipped.
        var faelle = File.ReadAllLines(datei)
            .Select(z => Regex.Match(z, @"^(.+?)\s+\d+% bis\s+(\d+)%\s+(\d+)\s+(\d+)\s+([\d,.]+) m$"))
            .Where(m => m.Success)
            .ToDictionary(m => m.Groups[1].Value, m => (hoechstens: int.Parse(m.Groups[2].Value),
                steher: int.Parse(m.Groups[3].Value), spruenge: int.Parse(m.Groups[4].Value),
                fehler: double.Parse(m.Groups[5].Value.Replace(',', '.'), CultureInfo.InvariantCulture)));

        // All 12 cases must appear and none may jump. The four listed cases must also keep
        // hoechstens at most 105, steher at most 1 and fehler under 2 m.
        Assert.Equal(12, faelle.Count);
        Assert.All(faelle, f => Assert.True(f.Value.spruenge == 0, f.Key));
        foreach (var fall in new[] { "gerade, ohne Loch", "gerade, 400 ms Loch", "gerade, 1200 ms Loch", "Kurve 20 Grad/s, 400 ms Loch" })
        {
            var f = faelle[fall];
            Assert.True(f.hoechstens <= 105 && f.steher <= 1 && f.fehler < 2, $"{fall}: {f}");
        }
    }

    [Fact]
    public void HofProbe_liest_eine_Hofdatei() => Assert.Equal(0, Hofdatei.Probe(Daten("beispiel.hof")));

    /// <summary>
    /// A missing file is reported with 1 rather than by throwing.
    /// </summary>
    [Fact]
    public void HofProbe_meldet_eine_unlesbare_Datei() => Assert.Equal(1, Hofdatei.Probe(Daten("fehlt.hof")));

    [Fact]
    public void IbisProbe_legt_die_Ansichten_als_Bild_ab()
    {
        var bild = Path.Combine(NeuerOrdner(), "ibis.png");
        Assert.Equal(0, IbisForm.Probe(Daten("beispiel.hof"), bild));
        // Only the presence of some PNG in the folder is checked, not its name.
        Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(bild)!, "*.png"));
    }

    [Fact]
    public void BonusProbe_alle_Faelle_stimmen()
    {
        var datei = Path.Combine(NeuerOrdner(), "bonus.txt");
        Assert.Equal(0, BonusProbe.Laufen(datei));
        // A zero return is not enough: the report must also contain no FEHLER.
        Assert.DoesNotContain("FEHLER", File.ReadAllText(datei));
    }

    [Fact]
    public void HakenProbe_zeichnet_beide_Schemata()
    {
        var ordner = NeuerOrdner();
        Assert.Equal(0, Haken.Probe(ordner));
        // Only the light-scheme image is checked by name.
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
