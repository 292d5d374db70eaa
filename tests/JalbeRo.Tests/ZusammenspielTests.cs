/*
 * Integration tests that run the client against a locally started game server and a running game
 * process. They cover backend calls for the daily goal and friends, the incident and radio
 * clients, and the Engine exchanging bus state and traffic-light packets over a UDP relay. xUnit
 * builds a new instance per test, and each instance starts both processes, so every test gets
 * fresh ones and Dispose kills them. Server events are raised with text commands through Befehl,
 * and client reactions are awaited by polling with Warten. The nested Mitspieler acts as the
 * second player at the relay, sending its BusState and keeping every datagram it receives.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Zwei Spieler ueber die Stand-ins: was der Client beim Zusammenspiel ueber den Spielserver
/// (Ziele, Vorfaelle, Leitstelle, Freunde) und das Ersatzspiel (Bus, Ampeln) tut.</summary>
[Collection("OMSI laeuft")]
public sealed class ZusammenspielTests : IDisposable
{
    readonly Spielserver.Server _server;
    /// <summary>
    /// Field initializers run before the constructor body, so the game process is started before
    /// the server.
    /// </summary>
    readonly Process _spiel = OmsiStarten();

    public ZusammenspielTests() => _server = SpielserverStarten().server;

    public void Dispose()
    {
        _spiel.Kill();
        _server.Dispose();
    }

    [Fact]
    public async Task Tagesziel_zaehlt_die_heute_gemeldeten_Fahrten()
    {
        var ich = await Konto();
        // Both reports go to the same card, so the goal below sees two reports, while the last
        // arguments add up to 5.
        Assert.True((await Backend.FahrgeldMeldenAsync(ich.MpKey, "Testkarte", "kasse-1", 250, 3)).Ok);
        Assert.True((await Backend.FahrgeldMeldenAsync(ich.MpKey, "Testkarte", "kasse-1", 180, 2)).Ok);
        var ziel = (await Backend.TagesZielAsync(ich.MpKey))!.Value;
        // The target rotates with the day of the year through 2, 3 and 4; on day 45, for example,
        // 45 % 3 = 0 gives 2 trips. Only with a target of 2 are the two reported trips enough,
        // which also starts a one-day streak.
        var soll = 2 + DateTime.Now.DayOfYear % 3;
        Assert.Equal(soll + " Fahrten am Tag", ziel.Titel);
        Assert.Equal((2L, (long)soll, "Fahrten", soll == 2), (ziel.Ist, ziel.Soll, ziel.Einheit, ziel.Geschafft));
        Assert.Equal(soll == 2 ? 1 : 0, ziel.SerieTage);
    }

    [Fact]
    public async Task Vorfall_und_Kontrolle_von_der_Eingabe_erscheinen_beim_Fahrer()
    {
        var ich = await Konto();
        // Pax is the passenger count the client sends, and it reappears in the inspection text
        // below.
        var vorfall = new VorfallClient(Backend.BaseUrl) { Key = ich.MpKey, Pax = 23 };
        // The incident and the inspection are raised on the server before Start, so the wait only
        // depends on the client picking them up.
        _server.Befehl("vorfall " + ich.Username + " 1");
        _server.Befehl("kontrolle " + ich.Username);
        vorfall.Start();
        try
        {
            Assert.True(await Warten(() => vorfall.Zustand == "vorfall" && vorfall.KontrolleZustand == "anbord"));
            Assert.Equal(("Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", false), (vorfall.Art, vorfall.Kraft, vorfall.LeitstelleBesetzt));
            Assert.Equal("Kontrolleure an Bord: 23 Fahrgäste werden geprüft.", vorfall.NimmKontrolleText());

            // "An Leitstelle melden": gemeldet; rueckt aus, sobald jemand an der Leitstelle sitzt.
            await vorfall.Melden();
            Assert.Equal("gemeldet", vorfall.Zustand);
            _server.Befehl("leitstelle " + ich.Username);
            Assert.True(await Warten(() => vorfall.Zustand == "unterwegs"));
            Assert.True(vorfall.LeitstelleBesetzt);
            // Once help is on its way, the remaining time must fall between 20 and 30 seconds.
            Assert.InRange(vorfall.RestSekunden(), 20, 30);
        }
        finally { vorfall.Stop(); }
    }

    [Fact]
    public async Task Leitstelle_sagt_durch_und_der_Fahrer_hoert_es()
    {
        Account leitstelle = await Konto(), fahrer = await Konto();
        var ls = new FunkClient(Backend.BaseUrl, leitstelle.Username, leitstelle.MpKey);
        var ich = new FunkClient(Backend.BaseUrl, fahrer.Username, fahrer.MpKey);
        ls.Start(); ich.Start();
        try
        {
            // Nur vom Leitstellenplatz geht eine Durchsage hinaus (das Hauptfenster gibt sie erst dann frei).
            await ls.SendBroadcast("vorher");
            _server.Befehl("leitstelle " + leitstelle.Username);
            // Waits until the dispatch flags have reached both clients, not just the server.
            Assert.True(await Warten(() => ls.IsLeitstelle && ls.AmLeitstellenplatz && ich.LeitstelleBesetzt));
            await ls.SendBroadcast("Linie 5 faellt aus");
            Assert.True(await Warten(() => ich.Broadcast.Length > 0));
            Assert.Equal(("Linie 5 faellt aus", leitstelle.Username), (ich.Broadcast, ich.BroadcastFrom));
        }
        finally { ls.Stop(); ich.Stop(); }
    }

    [Fact]
    public async Task Fahrer_ruft_die_Leitstelle_und_sie_nimmt_an()
    {
        Account leitstelle = await Konto(), fahrer = await Konto();
        var ls = new FunkClient(Backend.BaseUrl, leitstelle.Username, leitstelle.MpKey);
        var ich = new FunkClient(Backend.BaseUrl, fahrer.Username, fahrer.MpKey);
        ls.Start(); ich.Start();
        try
        {
            _server.Befehl("leitstelle " + leitstelle.Username);
            // Right after the call, the caller rings with the generic dispatch name as the other
            // party, before anyone answers.
            await ich.CallLeitstelle(unfall: true);
            Assert.Equal(("ringing", "Leitstelle"), (ich.State, ich.Other));
            Assert.True(await Warten(() => ls.LsCallFrom == fahrer.Username && ls.LsCallUnfall));
            await ls.AcceptLeitstelle();
            Assert.True(await Warten(() => ich.State == "active" && ls.State == "active"));
            // After the call is accepted, each side sees the other's real username instead of the
            // generic name.
            Assert.Equal((leitstelle.Username, fahrer.Username), (ich.Other, ls.Other));
        }
        finally { ls.Stop(); ich.Stop(); }
    }

    [Fact]
    public async Task Freund_mit_laufendem_Client_ist_online()
    {
        Account ich = await Konto(), er = await Konto();
        await Backend.FreundAnfragenAsync(ich.MpKey, er.Username);
        await Backend.FreundAnnehmenAsync(er.MpKey, ich.Username);
        // Request plus accept makes them friends, but before his client runs, the single entry has
        // no status.
        Assert.Equal("", Assert.Single((await Backend.FreundeAsync(ich.MpKey))!.Freunde).Status);

        var funk = new FunkClient(Backend.BaseUrl, er.Username, er.MpKey) { Modus = "multi", Karte = "Testkarte" };
        funk.Start();
        try
        {
            Backend.Freund? freund = null;
            // .Result blocks inside the polling lambda; the assignment keeps the last fetched
            // entry for the checks below.
            Assert.True(await Warten(() => (freund = Backend.FreundeAsync(ich.MpKey).Result!.Freunde[0]).Status.Length > 0));
            Assert.Equal(("multi", "Testkarte"), (freund!.Status, freund.Karte));
            Assert.True(FreundZeile.IstOnline(freund.Status, freund.ImRaum));
        }
        finally { funk.Stop(); }
    }

    /// <summary>Der zweite Spieler am Relay: ein eigener UDP-Client, der einen BusState und Verkehrspakete sendet.</summary>
    sealed class Mitspieler : IDisposable
    {
        /// <summary>
        /// Port 0 on loopback lets the system pick a free port for this player.
        /// </summary>
        readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        readonly IPEndPoint _relay;
        public readonly List<byte[]> Empfangen = new();
        public BusState Bus;

        public Mitspieler(IPEndPoint relay, BusState bus)
        {
            _relay = relay;
            Bus = bus;
            // The receive loop runs in the background until Dispose closes the socket, which ends
            // the blocking Receive with one of the two caught exceptions.
            Task.Run(() =>
            {
                var von = new IPEndPoint(IPAddress.Any, 0);
                // The list is locked because Letztes reads it from the test thread while this loop
                // appends.
                try { while (true) { var p = _udp.Receive(ref von); lock (Empfangen) Empfangen.Add(p); } }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
            });
        }

        public void Senden(byte[] paket) => _udp.Send(paket, paket.Length, _relay);
        /// <summary>
        /// Sends the current Bus each time, so tests call it in every poll to keep the relay seeing
        /// this player.
        /// </summary>
        public void Melden() => Senden(Bus.ToBytes());
        public byte[]? Letztes(Func<byte[], bool> passt)
        {
            // Returns the newest matching datagram, or null while none has arrived.
            lock (Empfangen) return Empfangen.LastOrDefault(passt);
        }
        public void Dispose() => _udp.Close();
    }

    async Task<(Engine engine, Mitspieler er)> Verbinden(float seineKarteSek)
    {
        // Exactly one server must be listed, and its host and port serve as the relay.
        var eintrag = Assert.Single((await Backend.GetServersAsync())!);
        var relay = new IPEndPoint(IPAddress.Parse(eintrag.Host), eintrag.Port);
        var engine = new Engine();
        Assert.True(await engine.StartAsync(relay, Bridge.DefaultBus, "Ich", 0x1001, (await Konto()).MpKey), engine.Problem);
        // KarteSek is the only value the tests vary: 0 leaves the engine as host, and 10000 makes
        // this player the host.
        var er = new Mitspieler(relay, new BusState
        {
            PlayerId = 0x2002, Name = "Er", KeyHash = BusState.KeyHashOf((await Konto()).MpKey),
            BusPath = "", MapName = "", X = 10f, Z = 20f, QW = 1f, KarteSek = seineKarteSek,
        });
        return (engine, er);
    }

    // Der eigene Bus geht mit der Busdatei aus dem Spiel hinaus; als Bus des Mitspielers zurueck, setzt
    // Engine ihn mit dieser Datei ins Spiel.
    [Fact]
    public async Task Der_eigene_Bus_geht_mit_seiner_Datei_hinaus_und_wird_beim_anderen_gebaut()
    {
        var (engine, er) = await Verbinden(0f);
        using var dieEngine = engine;
        using var derAndere = er;
        using var hook = new OmsiHook.OmsiHook();
        await hook.AttachToOMSI(false);
        byte[]? paket = null;
        Assert.True(await Warten(() =>
        {
            er.Melden();
            // Waits for a packet of the engine's own player id that carries a bus path, re-sending
            // his state in every round.
            return (paket = er.Letztes(p => BusState.TryParse(p, out var s) && s.PlayerId == 0x1001 && s.BusPath.Length > 0)) != null;
        }), engine.Problem);
        BusState.TryParse(paket!, out var meiner);
        Assert.Equal(Bridge.DefaultBus, meiner.BusPath);

        // Sends the engine's own bus file back as the other player's bus, so the engine has to
        // build it in the game.
        er.Bus.BusPath = meiner.BusPath;
        OmsiHook.OmsiRoadVehicleInst? gebaut = null;
        Assert.True(await Warten(() =>
        {
            er.Melden();
            // Scans vehicle slots 0 to 63, skipping the player's own vehicle, for one at exactly
            // the position 10/20 sent in his BusState.
            gebaut = Enumerable.Range(0, 64).Where(i => i != hook.Globals.PlayerVehicleIndex).Select(hook.GetRoadVehicleInst)
                .LastOrDefault(v => !v.IsNull && v.Position.x == 10f && v.Position.z == 20f);
            // Both the avatar count and the found vehicle are required, so a vehicle spawned by
            // other means does not pass.
            return engine.AvatarsReady >= 1 && gebaut != null;
        }), $"Spawn: {engine.SpawnState}  Problem: {engine.Problem}");
        Assert.Equal(Bridge.DefaultBus, gebaut!.RoadVehicle!.FileName);
        engine.Stop();
    }

    // Wer laenger auf der Karte ist, fuehrt: der Host liest die Ampeln des Spiels und schickt sie hinaus.
    [Fact]
    public async Task Der_Host_liest_die_Ampeln_und_schickt_sie()
    {
        var (engine, er) = await Verbinden(0f);
        using var dieEngine = engine;
        using var derAndere = er;
        byte[]? paket = null;
        Assert.True(await Warten(() =>
        {
            er.Melden();
            // Traffic-light packets carrying the engine's id only arrive if the engine acts as
            // host.
            return (paket = er.Letztes(p => VerkehrsPaket.TryParseAmpeln(p, out var von, out _) && von == 0x1001)) != null;
        }), $"Host {engine.HostId:X} Problem {engine.VerkehrProblem}");
        VerkehrsPaket.TryParseAmpeln(paket!, out _, out var ampeln);
        Assert.True(engine.IstHost);
        // Sorting makes the comparison independent of packet order; two tiles with two groups
        // each, having 2 and 3 phases.
        Assert.Equal(new[] { (0, 0, 0, 2), (0, 0, 1, 3), (1, 0, 0, 2), (1, 0, 1, 3) },
            ampeln.Select(a => ((int)a.Gx, (int)a.Gy, (int)a.Gruppe, a.Phasen.Length)).OrderBy(a => a).ToArray());
        // Every group must be running with a positive time, which shows live values were read from
        // the game.
        Assert.All(ampeln, a => Assert.True(a.Laeuft && a.Zeit > 0f));
        engine.Stop();
    }

    // Ist der andere laenger auf der Karte, uebernimmt der Gast seine Ampeln ins eigene Spiel.
    [Fact]
    public async Task Der_Gast_schreibt_die_Ampeln_des_Hosts_ins_Spiel()
    {
        var (engine, er) = await Verbinden(10000f);
        using var dieEngine = engine;
        using var derAndere = er;
        // With 10000 s on the map he must become host before his lights are sent.
        Assert.True(await Warten(() => { er.Melden(); return engine.HostId == 0x2002; }), engine.Problem);
        // The state the test expects back: tile x 1, group 1, time 42 s, first request 1.
        var vomHost = new List<AmpelStand> { new(1, 0, 1, 42f, true, new[] { 0f, 2f, 3f }, new[] { 1f, 0f, 1f }) };
        var bruecke = new Bridge(Bridge.DefaultBus);
        await bruecke.AttachAsync();
        Assert.True(await Warten(() =>
        {
            er.Melden();
            // The split packing can yield several packets; all are re-sent in each round along
            // with his bus state.
            foreach (var p in VerkehrsPaket.PackAmpelnGeteilt(0x2002, vomHost)) er.Senden(p);
            var gruppe = bruecke.AmpelStandLesen().Single(a => a.Gx == 1 && a.Gruppe == 1);
            // Die Anforderung an der ersten Ampel kommt nur vom Host, die Zeit laeuft von 42 s an weiter.
            return gruppe.Anforderungen[0] == 1f && gruppe.Zeit >= 42f && gruppe.Zeit < 44f;
        }), $"empfangen {engine.AmpelnEmpfangen} Problem {engine.VerkehrProblem}");
        Assert.True(engine.AmpelnEmpfangen > 0);
        // Der Gast blendet seine KI-Autos nahe dem Mitspieler (10|20) aus, die auf der Kachel daneben nicht.
        Assert.True(await Warten(() => { er.Melden(); return bruecke.KiAutosLesen(new[] { (300d, 150d) }, 1000).All(a => a.Gx == 1); }));
        // Exactly the two cars on the neighbouring tile must remain.
        Assert.Equal(2, bruecke.KiAutosLesen(new[] { (300d, 150d) }, 1000).Count);
        // The bridge is closed before the engine stops.
        bruecke.Schliessen();
        engine.Stop();
    }
}
