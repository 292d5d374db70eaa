/*
 * Runs more of the built-in self-tests directly, with the same arguments Main passes to them. Each
 * test checks the exit code or a written report, and passes the captured console text as the
 * failure message. All of them share one collection because they change the language or account
 * for the whole process.
 */
using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>
/// Proben, die Loc.Lang oder das Hosting-Konto umstellen, laufen fuer sich allein: beides gilt
/// prozessweit, und andere Tests erwarten Deutsch.
/// </summary>
[CollectionDefinition("Sprache und Konto", DisableParallelization = true)]
public class SpracheUndKonto { }

/// <summary>Weitere Selbsttests, die Main per Schalter startet, so wie Main sie aufruft.</summary>
[Collection("Sprache und Konto")]
public class SelbsttestTests2
{
    [Fact]
    public void MpBildProbe_zeichnet_das_Hauptfenster_hell_und_dunkel()
    {
        // The probe gets the folder of a fresh temporary file and must leave both theme
        // screenshots in that folder.
        var ordner = Path.GetDirectoryName(NeueDatei("mp"))!;
        Assert.Equal(0, MpBildProbe.Laufen(ordner));
        Assert.True(File.Exists(Path.Combine(ordner, "mp-hell.png")));
        Assert.True(File.Exists(Path.Combine(ordner, "mp-dunkel.png")));
    }

    [Fact]
    public void FreundeProbe_alle_Faelle_stimmen()
    {
        var datei = NeueDatei("freunde.txt");
        // The probe's expected texts are German, so the test forces "de" and restores the previous
        // language in finally even if the probe throws.
        var vorher = Loc.Lang;
        Loc.NurJetzt("de");
        int code;
        try { code = FreundeProbe.Laufen(datei); }
        finally { Loc.NurJetzt(vorher); }
        Assert.True(code == 0, File.ReadAllText(datei));
    }

    [Fact]
    public void HalteProbe_auf_ausgedachten_Dateien()
    {
        // Dropping the switch with Skip(1) passes an empty argument list, just as Main does when
        // nothing follows "--halte-probe".
        var (code, text) = Mitschreiben(() => HalteProbe.Laufen(new[] { "--halte-probe" }.Skip(1).ToArray()));
        Assert.True(code == 0, text);
    }

    [Fact]
    public void HalteProbe_mit_einem_Ordner_ohne_Haltestellen_endet_mit_1()
    {
        // A fresh, empty temporary folder is the case with no stops, so the probe must return 1.
        var (code, text) = Mitschreiben(() => HalteProbe.Laufen(new[] { Path.GetDirectoryName(NeueDatei("x"))! }));
        Assert.Equal(1, code);
        Assert.Contains("keine Haltestellen", text);
    }

    [Fact]
    public void SitzungProbe_alle_Faelle_stimmen()
    {
        var (code, text) = Mitschreiben(SitzungProbe.Laufen);
        Assert.True(code == 0, text);
    }

    [Fact]
    public void SettingsProbe_schreibt_ihren_Bericht_ohne_Fehler()
    {
        var datei = NeueDatei("settings.txt");
        SettingsProbe.Laufen(datei);
        var bericht = File.ReadAllText(datei);
        // The report only counts as passed when it has the closing "Bestanden." and no single
        // FEHLER line.
        Assert.Contains("Bestanden.", bericht);
        Assert.DoesNotContain("FEHLER", bericht);
    }

    [Fact]
    public void SprachenProbe_alle_Sprachen()
    {
        var bericht = NeueDatei("sprachen.txt");
        // One run covers every language and writes one report per language; the "-pt" file next to
        // the base name shows the last language was reached.
        var (code, text) = Mitschreiben(() => EnglischProbe.Alle(bericht));
        Assert.True(code == 0, text);
        Assert.True(File.Exists(bericht + "-pt"));
    }
}
