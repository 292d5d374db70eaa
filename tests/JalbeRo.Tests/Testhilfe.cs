// Viele Tests teilen prozessweiten Zustand (Sprache, Konto, Einstellungsdatei, OMSI-Ordner aus der
// Umgebung, ein laufendes "Omsi"): sie laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeRo.Tests;

/// <summary>Was mehrere Testklassen brauchen: die ausgedachten OMSI-Dateien, frische Ordner und
/// die Konsolenausgabe eines Selbsttests.</summary>
static class Testhilfe
{
    public static string Daten(params string[] teile)
        => Path.Combine(new[] { AppContext.BaseDirectory, "Daten", "omsi" }.Concat(teile).ToArray());

    /// <summary>Der Stand-in-Spielserver auf freien Ports von 127.0.0.1, Backend zeigt auf ihn.</summary>
    public static (Spielserver.Server server, int udpPort) SpielserverStarten()
    {
        var tcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        tcp.Start();
        var httpPort = ((System.Net.IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        int udpPort;
        using (var udp = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            udpPort = ((System.Net.IPEndPoint)udp.Client.LocalEndPoint).Port;
        var server = new Spielserver.Server(httpPort, udpPort);
        server.Starten();
        Backend.BaseUrl = $"http://127.0.0.1:{httpPort}";
        return (server, udpPort);
    }

    /// <summary>Ein schlafender Prozess namens Omsi: das laufende Spiel, das der Client am Prozessnamen erkennt.</summary>
    public static System.Diagnostics.Process OmsiStarten()
    {
        var omsi = NeueDatei("Omsi");
        File.Copy("/bin/sleep", omsi);
        System.Diagnostics.Process.Start("chmod", "+x \"" + omsi + "\"")!.WaitForExit();
        return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(omsi, "300") { UseShellExecute = false })!;
    }

    /// <summary>Ein neues Konto beim Stand-in-Spielserver.</summary>
    public static async Task<Account> Konto()
    {
        var name = "fahrer" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var (ok, fehler, konto) = await Backend.RegisterAsync(name, "geheim123", name + "@example.org");
        Assert.True(ok, fehler);
        return konto!;
    }

    /// <summary>Wartet, bis die Bedingung gilt, hoechstens ms Millisekunden.</summary>
    public static async Task<bool> Warten(Func<bool> bis, int ms = 15000)
    {
        for (var uhr = System.Diagnostics.Stopwatch.StartNew(); uhr.ElapsedMilliseconds < ms; await Task.Delay(50))
            if (bis()) return true;
        return bis();
    }

    public static string NeueDatei(string name)
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, name);
    }

    public static (int code, string text) Mitschreiben(Func<int> lauf)
    {
        var aus = new StringWriter();
        var alt = Console.Out;
        Console.SetOut(aus);
        try { return (lauf(), aus.ToString()); }
        finally { Console.SetOut(alt); }
    }

    public static string Mitschreiben(Action lauf) => Mitschreiben(() => { lauf(); return 0; }).text;
}
