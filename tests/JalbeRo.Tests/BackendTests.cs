using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Die Aufträge des Clients über Backend gegen den Stand-in-Spielserver (stubs/Spielserver) auf 127.0.0.1.</summary>
public sealed class BackendTests : IDisposable
{
    readonly Spielserver.Server _server;
    readonly int _udpPort;

    public BackendTests()
    {
        (_server, _udpPort) = SpielserverStarten();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A random eight-character suffix keeps names unique, so tests never run into an existing
    /// account.
    /// </summary>
    static string NeuerName() => "fahrer" + Guid.NewGuid().ToString("N").Substring(0, 8);

    [Fact]
    public async Task Registrieren_und_Anmelden_gibt_ein_freies_Konto()
    {
        var name = NeuerName();
        var (regOk, regFehler, neu) = await Backend.RegisterAsync(name, "geheim123", name + "@example.org");
        Assert.True(regOk, regFehler);

        var (ok, fehler, konto) = await Backend.LoginAsync(name, "geheim123");
        Assert.True(ok, fehler);
        Assert.Equal(name, konto!.Username);
        // Login returns the same mpkey that registration handed out, and a new account is free.
        Assert.Equal(neu!.MpKey, konto.MpKey);
        Assert.True(konto.Free);
        Assert.True(await Backend.ValidateKeyAsync(konto.MpKey));
    }

    [Fact]
    public async Task Falsches_Passwort_wird_abgewiesen()
    {
        var name = NeuerName();
        await Backend.RegisterAsync(name, "geheim123", name + "@example.org");
        // A wrong password yields exactly false, a fixed message and no account.
        Assert.Equal((false, "Anmeldung fehlgeschlagen.", (Account?)null), await Backend.LoginAsync(name, "falsch456"));
    }

    [Fact]
    public async Task Unbekannter_Schluessel_ist_ungueltig()
        => Assert.False(await Backend.ValidateKeyAsync("0123456789abcdef0123456789abcdef"));

    [Fact]
    public async Task Serverliste_kommt_als_ServerEntry()
    {
        var liste = await Backend.GetServersAsync();
        var eintrag = Assert.Single(liste!);
        Assert.Equal("127.0.0.1", eintrag.Host);
        // The only entry points at this server's UDP port.
        Assert.Equal(_udpPort, eintrag.Port);
    }

    // Haltestellen und Hintergrund der ausgedachten Ringstadt (ein Vektorbild aus ihren Splines)
    // gehen an den Server, der noch keines von beiden kennt.
    [Fact]
    public async Task RoadmapSenden_schickt_Haltestellen_und_Hintergrund_einer_Karte()
    {
        var konto = await Konto();
        var meldungen = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var alt = RoadmapSenden.Melden;
        // Melden is swapped for a queue so messages from the background send can be counted; the
        // old delegate comes back in finally.
        RoadmapSenden.Melden = meldungen.Enqueue;
        // The game folder is taken from the test data and cleared again in finally.
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", Daten());
        try
        {
            RoadmapSenden.Anstossen("Ringstadt", konto.MpKey);
            // Waits up to 60000 ms for exactly two messages, one for the background and one for
            // the stops; on timeout the collected messages form the failure text.
            Assert.True(await Warten(() => meldungen.Count == 2, 60000), string.Join("\n", meldungen));
            Assert.Contains(meldungen, m => m.StartsWith("Kartenhintergrund fuer Ringstadt geschickt") && m.Contains("aus Splines"));
            Assert.Contains(meldungen, m => m.StartsWith("Haltestellen fuer Ringstadt geschickt"));
        }
        finally
        {
            RoadmapSenden.Melden = alt;
            Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", null);
        }
    }
}
