using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Die Selbsttests des Launchers, die ohne WPF laufen: je Schalter, was App.OnStartup aufruft.</summary>
public class SelbsttestTests
{
    [Fact]
    public void EinmalProbe() => Assert.Equal(0, Einmalmeldung.Laufen());

    [Fact]
    public void SituationsdateiProbe()
    {
        var datei = Path.Combine(Path.GetTempPath(), "situation-probe.txt");
        Assert.Equal(0, SituationProbe.Laufen(datei));
    }
}
