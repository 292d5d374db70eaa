using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>--firmenhof-dienst-probe: der Startplan eines Diensts aus einer Standdatei. Den Plan selbst rechnet
/// Planen mit WPF-Typen, der läuft hier nicht; ohne WPF läuft, dass ein fremder Dienst abgewiesen wird.</summary>
public class FirmenhofDienstTests
{
    private static readonly string Stand = Path.Combine(AppContext.BaseDirectory, "Daten", "firmenhof-stand.json");

    private static (int Code, string Bericht) Probe(string id)
    {
        string aus = Path.Combine(Path.GetTempPath(), "firmenhof-dienst-" + Guid.NewGuid().ToString("N") + ".txt");
        return (FirmenhofDienst.Probe(Stand, id, "", aus), File.ReadAllText(aus));
    }

    [Fact]
    public void DienstNichtImStand()
    {
        var (code, bericht) = Probe("99");
        Assert.Equal(2, code);
        Assert.Equal("FEHLER Dienst 99 nicht im Stand", bericht);
    }
}
