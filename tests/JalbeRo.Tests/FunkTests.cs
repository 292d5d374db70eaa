/*
 * Tests the voice radio pieces without a game. It covers the tone probe, the mu-law sample round
 * trip, the packet reader's bounds and a ServerLink fed over loopback UDP. It also covers which
 * packets Funkstrecke accepts, plus the crackle and siren rules.
 */
using System.Net;
using System.Net.Sockets;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Der Sprechfunk: Tonkern, Paket auf dem Draht, Empfang ueber ServerLink und Funkstrecke.</summary>
public class FunkTests
{
    [Fact]
    public void FunktonProbe_besteht()
    {
        var datei = Path.Combine(Path.GetTempPath(), "funkton-" + Guid.NewGuid().ToString("N") + ".txt");
        Assert.Equal(0, FunktonProbe.Laufen(datei));
        Assert.Contains("Bestanden", File.ReadAllText(datei));
    }

    [Fact]
    public void Mu_law_Rundweg_bleibt_in_der_halben_Quantisierungsstufe()
    {
        for (int s = -32635; s <= 32635; s++)
        {
            byte mu = Funkstimme.Ein((short)s);
            // Bits 4 to 6 of the complemented mu-law byte hold the segment. The allowed error 4 <<
            // stufe is half that segment's step, e.g. 4 in segment 0 and 512 in segment 7.
            int stufe = (~mu >> 4) & 7;
            Assert.True(Math.Abs(Funkstimme.Aus(mu) - s) <= 4 << stufe, $"{s} -> {Funkstimme.Aus(mu)}");
        }
    }

    [Fact]
    public void Funkpaket_Lesen_glaubt_keiner_Laenge_ueber_den_Puffer_hinaus()
    {
        var bytes = new Funkpaket(1u, Funkweg.Nahfunk, 1, 0u, new byte[160]).Bytes();
        // A length one byte past the buffer and a null buffer must both be rejected rather than
        // read.
        Assert.False(Funkpaket.Lesen(bytes, bytes.Length + 1, out _));
        Assert.False(Funkpaket.Lesen(null!, 20, out _));
    }

    [Fact]
    public async Task ServerLink_gibt_ein_Funkpaket_als_Stimme_weiter()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var link = new ServerLink((IPEndPoint)server.Client.LocalEndPoint);
        var angekommen = new TaskCompletionSource<Funkpaket>();
        link.Stimme += p => angekommen.TrySetResult(p);
        // The single raw byte gives the UDP server the link's address, which Receive fills in and
        // the reply goes to.
        link.SendRoh(new byte[] { 1 });
        var client = new IPEndPoint(IPAddress.Any, 0);
        server.Client.ReceiveTimeout = 2000;
        server.Receive(ref client);
        var bytes = new Funkpaket(7u, Funkweg.Leitstelle, 42, 0u, new byte[] { 9, 8, 7 }).Bytes();
        server.Send(bytes, bytes.Length, client);
        // WhenAny with a three-second delay turns a missing Stimme event into a failed assert
        // instead of a hang.
        Assert.Same(angekommen.Task, await Task.WhenAny(angekommen.Task, Task.Delay(3000)));
        var p = await angekommen.Task;
        Assert.Equal(42, p.Folge);
        Assert.Equal(new byte[] { 9, 8, 7 }, p.Daten);
        Assert.Equal(0, link.Rejected);
    }

    [Fact]
    public void Funkstrecke_nimmt_nur_an_was_fuer_sie_ist_und_spielt_es()
    {
        // The third argument makes 100 this station's own id, which is why a packet from 100
        // counts as its own echo.
        using var funk = new Funkstrecke(_ => true, () => true, () => 100u);
        funk.Start();
        Funkpaket Von(uint wer, Funkweg weg, int folge, uint ziel = 0) => new(wer, weg, folge, ziel, new byte[160]);
        funk.Angekommen(Von(100, Funkweg.Leitstelle, 1));        // eigenes Echo
        funk.Angekommen(Von(5, Funkweg.Direkt, 1, 6));           // an einen anderen
        funk.Angekommen(Von(5, Funkweg.Nahfunk, 1));             // offener Funk ist zu
        Assert.Equal(0, funk.Empfangen);

        funk.Offen = true;
        funk.Angekommen(Von(5, Funkweg.Nahfunk, 1));
        funk.Angekommen(Von(6, Funkweg.Direkt, 1, 100));
        for (int f = 2; f <= 3; f++) { funk.Angekommen(Von(5, Funkweg.Nahfunk, f)); funk.Angekommen(Von(6, Funkweg.Direkt, f, 100)); }
        // Once Offen is set, three sequence numbers from each of two senders give 6 received
        // packets.
        Assert.Equal(6, funk.Empfangen);
        Thread.Sleep(150);
        Assert.Equal(new uint[] { 5, 6 }, funk.Sprecher().OrderBy(x => x));
    }

    [Fact]
    public void Knistern_und_Sirene_halten_ihre_Regeln()
    {
        var falsch = new List<string>();
        FunkKnistern.Probe((ok, was) => { if (!ok) falsch.Add(was); });
        Assert.Empty(falsch);

        var ziel = new DateTime(2026, 9, 13, 12, 0, 0, DateTimeKind.Utc);
        // The siren is audible only shortly before the target time while the status is unterwegs:
        // 9 s before passes, but 11 s before and the target itself do not.
        Assert.True(Sirene.Hoerbar("unterwegs", ziel, ziel.AddSeconds(-9)));
        Assert.False(Sirene.Hoerbar("unterwegs", ziel, ziel.AddSeconds(-11)));
        Assert.False(Sirene.Hoerbar("unterwegs", ziel, ziel));
        Assert.False(Sirene.Hoerbar("vorort", ziel, ziel.AddSeconds(-5)));
        var klang = Sirene.Klang(587.33, 440, 0.55);
        // 0.55 s at 22050 per second is (int)12127.5 = 12127, and times 2*2 the expected length is
        // 48508.
        Assert.Equal(2 * 2 * (int)(0.55 * 22050), klang.Length);
    }
}
