using System.Diagnostics;

namespace JalbeRo.Tests;

/// <summary>--buspfad-probe endet mit Environment.Exit: sie laeuft darum als eigenes JalbeRo.exe unter Mono.</summary>
public class BuspfadProbeTests
{
    [Fact]
    public void BuspfadProbe_alle_Faelle_stimmen()
    {
        var datei = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"), "buspfad.txt");
        // Im Ausgabeordner der Tests liegen JalbeRo.exe und OmsiHook.dll; Assembly.Location zeigt hier auf eine Kopie ohne OmsiHook.dll.
        var exe = Path.Combine(AppContext.BaseDirectory, "JalbeRo.exe");
        var start = new ProcessStartInfo("mono", $"\"{exe}\" --buspfad-probe \"{datei}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var lauf = Process.Start(start)!;
        var ausgabe = lauf.StandardOutput.ReadToEnd();
        Assert.True(lauf.WaitForExit(60000));
        Assert.True(lauf.ExitCode == 0, ausgabe);
        Assert.EndsWith("ALLES BESTANDEN" + Environment.NewLine, File.ReadAllText(datei));
    }
}
