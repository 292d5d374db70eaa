using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>--verkehr-probe, wie Main sie startet: auf Deutsch, Bericht in die Datei.</summary>
[Collection("Sprache und Konto")]
public class VerkehrProbeTests
{
    [Fact]
    public void VerkehrProbe_alle_Faelle_stimmen()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        var datei = Path.Combine(ordner, "verkehr.txt");
        var vorher = Loc.Lang;
        Loc.NurJetzt("de");
        int code;
        try { code = VerkehrProbe.Laufen(datei); }
        finally { Loc.NurJetzt(vorher); }
        var text = File.ReadAllText(datei);
        Assert.True(code == 0, text);
        Assert.DoesNotContain("FEHL", text);
    }
}
