/*
 * Checks how the server list is loaded from a local servers.json and how a relay is asked for its
 * player count and ping. Load reads whatever file sits at ServerDirectory.Datei. Query writes its
 * results (players, ping, display text) into the ServerEntry it is given. The relay side is played
 * by a loopback UDP socket on a port the system picks.
 */
using System.Net;
using System.Net.Sockets;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Serverliste ohne Backend und die Abfrage von Spielerzahl und Ping beim Relay.</summary>
public class ServerDirectoryTests
{
    [Fact]
    public void Load_liest_servers_json_und_laesst_Eintraege_ohne_Adresse_aus()
    {
        // The sample file overwrites any existing list and is always deleted in finally. Of its
        // entries, only one with an address may remain.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", "servers.json"), ServerDirectory.Datei, true);
        try
        {
            var liste = ServerDirectory.Load();
            var s = Assert.Single(liste);
            Assert.Equal(("Testrelay", "127.0.0.1", 27900), (s.Name, s.Host, s.Port));
        }
        finally { File.Delete(ServerDirectory.Datei); }
        // Once the file is gone, Load returns an empty list instead of failing.
        Assert.Empty(ServerDirectory.Load());
    }

    [Fact]
    public async Task Query_liest_die_Spielerzahl_aus_der_Antwort_des_Relays()
    {
        // Port 0 lets the system choose a free port, which the entry reads back from
        // LocalEndPoint.
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var antwort = Task.Run(() =>
        {
            var von = new IPEndPoint(IPAddress.Any, 0);
            var frage = relay.Receive(ref von);
            // Vorher ein fremdes Paket, wie es ein Relay nebenbei weiterreicht.
            relay.Send(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8, von);
            // The reply is the request echoed back plus a 4-byte int 3 from BitConverter, which
            // Query must read as the player count.
            var zurueck = frage.Concat(BitConverter.GetBytes(3)).ToArray();
            relay.Send(zurueck, zurueck.Length, von);
        });
        var s = new ServerEntry { Name = "Test", Host = "127.0.0.1", Port = ((IPEndPoint)relay.Client.LocalEndPoint!).Port };

        // Query blocks until the reply or the 2000 ms limit, so the reply task is already done
        // when it is awaited.
        ServerDirectory.Query(s, 2000);

        await antwort;
        Assert.Equal(3, s.Spieler);
        Assert.InRange(s.Ping!.Value, 0, 2000);
        Assert.Contains(string.Format(Loc.T("online · {0} Spieler"), 3), s.Display);
    }

    [Fact]
    public void Query_ohne_Antwort_gilt_als_offline()
    {
        // Ein Relay, das schweigt: die Frist laeuft ab.
        using var stumm = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var s = new ServerEntry { Name = "Stumm", Host = "127.0.0.1", Port = ((IPEndPoint)stumm.Client.LocalEndPoint!).Port };

        // The socket is bound but never answers, so the 300 ms limit runs out and Query sets
        // players to -1.
        ServerDirectory.Query(s, 300);

        Assert.Equal(-1, s.Spieler);
        Assert.EndsWith(Loc.T("offline"), s.Display);
    }
}
