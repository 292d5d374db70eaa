using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Die Selbsttests des Launchers, die ohne WPF laufen und Karten, Repaints und openOMSI brauchen:
/// je Schalter, was App.OnStartup aufruft.</summary>
public class ProbenTests
{
    private static string Bericht(string name) => Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N") + ".txt");

    [Fact]
    public void OpenOmsiStartProbe() => Assert.Equal(0, DorviVex.Launcher.Services.OpenOmsiStartProbe.Laufen(Bericht("openomsi-start-probe")));

    [Fact]
    public void EinstiegProbe() => Assert.Equal(0, DorviVex.Launcher.Services.EinstiegProbe.Laufen(Bericht("einstieg-probe")));

    [Fact]
    public void FahrplanProbe() => Assert.Equal(0, DorviVex.Launcher.Services.FahrplanProbe.Laufen(Bericht("fahrplan-probe")));
}
