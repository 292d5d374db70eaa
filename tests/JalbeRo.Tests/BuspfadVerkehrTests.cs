/*
 * Runs two built-in probes the way Main starts them and checks the reports they write. The
 * bus-path probe runs as a separate mono process and the traffic probe runs in-process under
 * German texts. Both tests sit in the "Sprache und Konto" collection, so other tests in that
 * collection never run alongside them.
 */
using System.Diagnostics;
using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>--buspfad-probe und --verkehr-probe, wie Main sie startet.</summary>
[Collection("Sprache und Konto")]
public class BuspfadVerkehrTests
{
    // Die Probe endet mit Environment.Exit: sie laeuft darum als eigenes JalbeRo.exe unter Mono.
    [Fact]
    public void BuspfadProbe_alle_Faelle_stimmen()
    {
        var datei = NeueDatei("buspfad.txt");
        var exe = Path.Combine(AppContext.BaseDirectory, "JalbeRo.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" --buspfad-probe \"{datei}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using var lauf = Process.Start(start)!;
        // Stdout is read to the end before the wait, so a child that fills the pipe cannot stall;
        // the captured output becomes the failure message.
        var ausgabe = lauf.StandardOutput.ReadToEnd();
        Assert.True(lauf.WaitForExit(60000));
        Assert.True(lauf.ExitCode == 0, ausgabe);
        Assert.EndsWith("ALLES BESTANDEN" + Environment.NewLine, File.ReadAllText(datei));
    }

    [Fact]
    public void VerkehrProbe_alle_Faelle_stimmen()
    {
        var datei = NeueDatei("verkehr.txt");
        var vorher = Loc.Lang;
        // NurJetzt switches the language only for this run, and the finally restores the previous
        // one even if the probe throws.
        Loc.NurJetzt("de");
        int code;
        try { code = VerkehrProbe.Laufen(datei); }
        finally { Loc.NurJetzt(vorher); }
        var text = File.ReadAllText(datei);
        Assert.True(code == 0, text);
        Assert.DoesNotContain("FEHL", text);
    }
}
