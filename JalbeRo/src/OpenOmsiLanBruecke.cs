using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace JalbeRo;

/// <summary>
/// Meldet die Busse anderer JalbeRo-Fahrer als eigene Mitspieler in einer lokalen openOMSI-LAN-Sitzung an.
/// Jeder Mitspieler bekommt einen eigenen UDP-Socket, sendet Hello/Zustand/Info und liefert auf Anfrage Texturen.
/// </summary>
public sealed class OpenOmsiLanBruecke : IDisposable
{
    /// <summary>
    /// Upper limit of simulated players kept in the session per tick; only the nearest ones within
    /// Umkreis are kept.
    /// </summary>
    public const int Hoechstens = 20;
    /// <summary>
    /// Radius in metres around your own world position; buses farther away are dropped and sent
    /// Bye.
    /// </summary>
    public const double Umkreis = 2500; // so weit um deinen Bus
    /// <summary>
    /// Distance in metres below which one of our buses counts as the same as a real LAN player and
    /// is left out.
    /// </summary>
    public const double Doppelt = 60; // naeher als das an einem echten LAN-Spieler: er ist schon da, unserer doppelt nur
    public const string ErsatzGelenkbus = "Vehicles\\MAN_NL_NG\\MAN_GN92_main.bus";

    private readonly Action<string> _log;
    private readonly string _omsi;
    private readonly Dictionary<uint, Spieler> _spieler = new();
    private readonly ConcurrentDictionary<string, (string Bus, string[] Lacke, List<Bridge.Farbschema> Schemen, bool FehltAmLand)> _busse = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Learned from the first WELCOME; until then Hello goes to every port 27015-27024.
    /// </summary>
    private int _hostPort; // Port der Sitzung, 0 solange keine geantwortet hat
    /// <summary>
    /// Starting protocol version; a REJECT naming another version replaces it for all players.
    /// </summary>
    private int _proto = 6;
    private bool _ohneHostGemeldet;
    private DateTime _gestartet = DateTime.UtcNow;

    /// <summary>Deine eigene Position: openOMSI ist kachelrelativ, JalbeRo absolut.</summary>
    private (double X, double Y) _ursprung;

    public string LetzteAbsage { get; private set; } = "";
    /// <summary>
    /// Tile edge length in metres, 300 until KachelMessen measures a plausible value.
    /// </summary>
    private double _kachel = 300;
    public string Diag { get; private set; } = "";

    /// <summary>Mitspieler sind da, aber seit mehr als 30 s antwortet keine Sitzung.</summary>
    public bool KeinGastgeber { get; private set; }

    /// <summary>
    /// openOMSI ist Gast einer fremden LAN-Sitzung: dann geben wir keine Mitspieler weiter.
    /// </summary>
    public bool FremdeSitzung { get; private set; }
    /// <summary>
    /// Zuletzt gewaehlter Lack pro Fahrer, Bus, Repaint-Datei und Farbschema.
    /// </summary>
    private readonly Dictionary<string, string> _lacke = new(StringComparer.OrdinalIgnoreCase);

    public OpenOmsiLanBruecke(string omsiOrdner, Action<string> log)
    {
        _omsi = omsiOrdner;
        _log = log;
    }

    private static double Uhr() => Environment.TickCount64 / 1000.0;

    /// <summary>
    /// Kachelgroesse aus Welt- und Lokalkoordinaten bestimmen (nur plausible Werte zwischen 50 und 2000 m) und den Ursprung nachfuehren.
    /// </summary>
    public void KachelMessen(OpenOmsiStand st)
    {
        // Without a known tile or with any NaN coordinate, both the tile size and the origin keep
        // their old values.
        if (!st.KachelBekannt || double.IsNaN(st.WeltX) || double.IsNaN(st.WeltY) || double.IsNaN(st.LokalX) || double.IsNaN(st.LokalY)) return;
        var dw = st.WeltX - st.LokalX;
        // Tile size = (world - local) / tile index, e.g. world X 1250, local 50, tile X 4 gives
        // 300. With tile index 0 on both axes it stays NaN and the size is not changed.
        var d = st.KachelX != 0 ? dw / st.KachelX : (st.KachelY != 0 ? (st.WeltY - st.LokalY) / st.KachelY : double.NaN);
        if (double.IsFinite(d) && d > 50 && d < 2000) _kachel = d;
        // Origin = world minus the tile-relative position, so that Gx * _kachel + X + _ursprung.X
        // gives absolute world coordinates for other buses.
        _ursprung = (st.WeltX - (st.KachelX * _kachel + st.LokalX), st.WeltY - (st.KachelY * _kachel + st.LokalY));
    }

    /// <summary>Ein Takt: die Busse um deinen herum als openOMSI-Mitspieler melden.</summary>
    public void Takt(IReadOnlyList<BusState> andere, OpenOmsiStand ich)
    {
        var jetzt = DateTime.UtcNow;
        KachelMessen(ich);
        var kern = Bridge.KartenKern(ich.Karte);
        var ichX = double.IsNaN(ich.WeltX) ? double.NaN : ich.WeltX;
        var ichY = ich.WeltY;
        // openOMSI ist Gast in einer Sitzung, die weder es selbst noch Neo hostet: dort nichts einspeisen.
        FremdeSitzung = ich.LanAktiv && !ich.LanHostet && !ich.Neo;
        // As a guest in someone else's session no buses are fed in; the loop below then sends Bye
        // for all existing players.
        if (FremdeSitzung) andere = Array.Empty<BusState>();
        // Unsere eigenen Spieler in der Sitzung zaehlen nicht als echte Mitspieler.
        var unsere = new HashSet<uint>(_spieler.Values.Select(x => x.LanId).Where(x => x != 0));
        // Without this filter our own bridged players would count as real players and suppress
        // themselves through NichtFastGleich.
        var echte = ich.LanSpieler.Where(l => !unsere.Contains(l.Item1)).ToArray();
        // Ein Bus, der als echter LAN-Spieler schon da ist (gleicher Name oder naeher als Doppelt), wuerde doppelt erscheinen.
        bool NichtFastGleich(BusState s)
        {
            var wx = s.Gx * _kachel + s.X + _ursprung.X;
            var wy = s.Gy * _kachel + s.Z + _ursprung.Y;
            return !echte.Any(l => (l.Name.Length > 0 && string.Equals(l.Name, s.Name ?? "", StringComparison.OrdinalIgnoreCase))
                                   || (double.IsFinite(l.X) && Math.Sqrt((l.X - wx) * (l.X - wx) + (l.Y - wy) * (l.Y - wy)) < Doppelt));
        }
        // Only buses on the same map core, not dispatch, with a bus path and not duplicating a
        // real player; sorted by distance and capped.
        var plaetze = andere
            .Where(s => !s.Leitstelle && !string.IsNullOrEmpty(s.BusPath)
                        && string.Equals(Bridge.KartenKern(s.MapName ?? ""), kern, StringComparison.OrdinalIgnoreCase)
                        && NichtFastGleich(s))
            .Select(s => (s, d: double.IsNaN(ichX) ? 0d : Math.Sqrt(Math.Pow(s.Gx * _kachel + s.X + _ursprung.X - ichX, 2) + Math.Pow(s.Gy * _kachel + s.Z + _ursprung.Y - ichY, 2)))) // NaN (kein Weltpunkt): ohne Entfernung einreihen
            .Where(t => t.d <= Umkreis)
            .OrderBy(t => t.d).Take(Hoechstens)
            .ToList();
        // Keyed by the other driver's PlayerId; any entry missing from this set is signed off in
        // the next loop.
        var gewollt = new HashSet<uint>(plaetze.Select(t => t.s.PlayerId));

        // Nicht mehr gewollte Mitspieler abmelden.
        foreach (var verloren in _spieler.Keys.Where(k => !gewollt.Contains(k)).ToList())
        {
            var sv = _spieler[verloren];
            // Bye only if the player was admitted and the host port is known; otherwise there is
            // no session that knows of it.
            if (sv.LanId != 0 && _hostPort != 0) sv.Senden(System.Text.Encoding.UTF8.GetBytes(OpenOmsiLanFormat.Bye(sv.LanId)), _hostPort);
            sv.Dispose();
            _spieler.Remove(verloren);
        }

        var map = "maps/" + ich.Karte + "/global.cfg";
        // Year 0 or less means no date is sent; otherwise zero-padded, e.g. 2024-03-07.
        var datum = ich.Jahr <= 0 ? "" : $"{ich.Jahr:0000}-{ich.Monat:00}-{ich.Tag:00}";

        // Neue Mitspieler anlegen, alle melden.
        foreach (var t in plaetze)
        {
            var s = t.s;
            if (!_spieler.TryGetValue(s.PlayerId, out var sp))
            {
                // A socket that cannot be created skips only this bus for this tick; the next tick
                // tries again.
                try { sp = new Spieler(s.PlayerId); }
                catch (Exception e) { Diag = "Socket: " + e.Message; continue; }
                _spieler[s.PlayerId] = sp;
            }
            // Reading before sending lets a REJECT received this tick set AbgewiesenBis before
            // anything else goes out.
            Lesen(sp); // zuerst: ein abgewiesener Spieler taktet nicht weiter
            if (jetzt < sp.AbgewiesenBis) continue;

            var (bus, lack) = BusUndLack(s);
            var daten = OpenOmsiLanFormat.AusBusState(s, _kachel, _ursprung, bus, lack);
            // Pedale aus dem Tempoverlauf schaetzen.
            sp.Pedale.Takt(Environment.TickCount64 / 1000.0, daten.Kmh, daten.Motor, daten.BremsLicht);
            daten.Gas = sp.Pedale.Gas;
            daten.Bremse = sp.Pedale.Bremse;
            ProbeNachbessern?.Invoke(daten);
            if (sp.LanId == 0)
            {
                // Noch nicht drin: Hello hoechstens 1x/s, bis WELCOME kommt
                if ((jetzt - sp.HelloZuletzt).TotalSeconds < 1) continue;
                sp.HelloZuletzt = jetzt;
                var hello = System.Text.Encoding.UTF8.GetBytes(OpenOmsiLanFormat.Hello(_proto, daten.Name, daten.Bus, map, datum, ich.Uhr, sp.Nonce, !ich.Neo));
                if (_hostPort != 0) { sp.Senden(hello, _hostPort); continue; }
                // The port that answers with WELCOME becomes _hostPort in Lesen.
                for (int port = 27015; port < 27015 + 10; port++) sp.Senden(hello, port); // erst der Sender antwortet
                continue;
            }
            var infoText = OpenOmsiLanFormat.Info(sp.LanId, daten); // Fahrerschild nur bei Aenderung oder alle 2 s
            if (infoText != sp.InfoText || (jetzt - sp.InfoZuletzt).TotalSeconds >= 2)
            {
                sp.Senden(System.Text.Encoding.UTF8.GetBytes(infoText), _hostPort);
                sp.InfoText = infoText; sp.InfoZuletzt = jetzt;
            }
            // Seq is a ushort and wraps from 65535 to 0.
            sp.Senden(OpenOmsiLanFormat.Zustand(sp.LanId, sp.Seq++, daten, (uint)Environment.TickCount, _proto, ich.Neo), _hostPort);
            // Texturen: nur wenn der Mitspieler welche abonniert hat, die Bilder neu setzen.
            if (sp.Texturen.Abos > 0)
                sp.Texturen.Setzen(ProbeTexturen?.Invoke(daten) ?? OpenOmsiMatrix.Bilder(_omsi, daten.Bus, daten.Linie, daten.Ziel, daten.Hof));
            foreach (var tp in sp.Texturen.Takt(sp.LanId, _proto, Uhr()))
                sp.Senden(tp, _hostPort);
        }
        // Logged once only, and only after 30 s with buses to show and still no session answering.
        if (_hostPort == 0 && plaetze.Count > 0 && !_ohneHostGemeldet && (jetzt - _gestartet).TotalSeconds > 30)
        {
            _ohneHostGemeldet = true;
            _log("openOMSI: keine Sitzung zum Beitreten (UDP 127.0.0.1:27015-27024) - die Mitspieler erscheinen in openOMSI nur, wenn es eine Sitzung hostet (Start ueber den Launcher, oder in openOMSI: Mehrspieler -> hosten)." + (ich.Neo ? " " + NeoOmsi.SitzungsAuskunft() : ""));
        }
        var drin = _spieler.Values.Count(x => x.LanId != 0);
        Diag = $"LAN[host={(_hostPort == 0 ? "-" : _hostPort.ToString())} drin={drin}/{_spieler.Count} kachel={_kachel:F0} bilder={_spieler.Values.Sum(x => x.Texturen.Bestaetigt)}/{_spieler.Values.Sum(x => x.Texturen.Abos)}]";
        KeinGastgeber = !FremdeSitzung && _hostPort == 0 && plaetze.Count > 0 && (jetzt - _gestartet).TotalSeconds > 30;
        // Overwrites the diagnostic line set above so the guest state is shown instead.
        if (FremdeSitzung) Diag = "LAN[Gast in fremder Sitzung]";
    }

    private void Lesen(Spieler sp)
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        // At most 200 datagrams per call, so a flooding socket cannot stall the tick.
        for (int n = 0; n < 200; n++)
        {
            byte[] antwort;
            try
            {
                if (sp.Udp.Available == 0) break;
                antwort = sp.Udp.Receive(ref remote);
            }
            catch { break; }
            if (antwort.Length < 6) continue; // zu kurz
            if (antwort[0] == 179) continue; // Binaerpaket, das uns nicht betrifft

            // Texturprotokoll (erstes Byte 0xB6): Anfragen und Bestaetigungen des Mitspielers.
            if (antwort[0] == 0xB6)
            {
                sp.Texturen.Empfangen(antwort, sp.LanId, _proto, Uhr());
                continue;
            }

            string text;
            try { text = System.Text.Encoding.UTF8.GetString(antwort); }
            catch { continue; }
            if (text.StartsWith("WELCOME|", StringComparison.Ordinal))
            {
                var teile = text.Split('|');
                // Field 2 holds the assigned player id; 0 or unparseable is ignored and the player
                // stays unadmitted.
                if (teile.Length > 2 && uint.TryParse(teile[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id != 0)
                {
                    if (sp.LanId == 0) _log($"openOMSI: Mitspieler {sp.Relais:X8} ist in openOMSIs Sitzung (Port {remote.Port}) als Spieler {id}.");
                    sp.LanId = id;
                    _hostPort = remote.Port;
                }
            }
            else if (text.StartsWith("REJECT|", StringComparison.Ordinal))
            {
                var grund = text.Split('|').ElementAtOrDefault(2) ?? "";
                // Protokollversion nicht passend? openOMSI sagt welche, gilt fuer die ganze Sitzung - uebernehmen statt 30 s Busse wegwerfen.
                var m = System.Text.RegularExpressions.Regex.Match(grund, @"LAN protocol (\d+)");
                // A rejection naming another protocol version switches the version and allows an
                // immediate new Hello instead of a 30 s block.
                if (m.Success && int.TryParse(m.Groups[1].Value, out var neu) && neu != _proto)
                {
                    _log($"openOMSI: Host spricht Protokoll {neu}, wir {_proto} - versuche {neu}.");
                    _proto = neu;
                    sp.HelloZuletzt = DateTime.MinValue;
                }
                else
                {
                    _log($"openOMSI: Mitspieler {sp.Relais:X8} abgewiesen: {grund}");
                    // Any other reason blocks this player for 30 s; Takt skips it until then.
                    sp.AbgewiesenBis = DateTime.UtcNow.AddSeconds(30);
                    sp.LanId = 0;
                    sp.HelloZuletzt = DateTime.MinValue; // nach der Sperre gleich nochmal klopfen
                    LetzteAbsage = grund;
                }
            }
        }
    }

    internal static Action<OpenOmsiLanBus>? ProbeNachbessern;
    internal static Func<OpenOmsiLanBus, IReadOnlyList<OpenOmsiBild>>? ProbeTexturen;

    private (string Bus, string Lack) BusUndLack(BusState s)
    {
        var gelenk = (s.Flags & 1) != 0;
        // Cache key adds "|G" for articulated buses, because they can fall back to a different
        // replacement than the same path without it.
        var info = _busse.GetOrAdd(s.BusPath + (gelenk ? "|G" : ""), k =>
        {
            var pfad = k.EndsWith("|G", StringComparison.Ordinal) ? k[..^2] : k;
            var bus = VorhandenerBus(pfad);
            if (bus.Length == 0)
            {
                // When the exact path is absent, equivalent paths are tried in the order
                // Bridge.Zwillingspfade returns them.
                foreach (var zwilling in Bridge.Zwillingspfade(pfad))
                    if ((bus = VorhandenerBus(zwilling)).Length > 0) break;
            }
            var fehlt = bus.Length == 0;
            if (fehlt)
            {
                // Unser Bus fehlt lokal: ein vorhandener Ersatzbus statt gar keinem.
                bus = gelenk && VorhandenerBus(ErsatzGelenkbus).Length > 0 ? ErsatzGelenkbus : "Vehicles\\MAN_NL_NG\\MAN_EN92_main.bus";
            }
            List<Bridge.Farbschema> schemen;
            // Any error while reading the paint schemes leaves an empty list, so the paint falls
            // through to Zufall.
            try { schemen = Bridge.FarbschemenLesen(Bridge.WerbungsOrdner(Path.Combine(_omsi, bus))); }
            catch { schemen = new List<Bridge.Farbschema>(); }
            return (bus, schemen.Select(x => x.Name).Where(n => n.Trim().Length > 0).ToArray(), schemen, fehlt);
        });
        // The key includes player, resolved bus, repaint file and scheme index, so a change to any
        // of them resolves the paint again.
        var lackSchluessel = s.PlayerId.ToString(CultureInfo.InvariantCulture) + "|" + info.Bus + "|" + s.RepaintFile + "|" + s.FarbSchema.ToString(CultureInfo.InvariantCulture);
        if (_lacke.TryGetValue(lackSchluessel, out var lack)) return (info.Bus, lack);
        var aktiv = "";
        if (!info.FehltAmLand)
        {
            // Zuerst ueber die Repaint-Datei, sonst ueber den Farbschema-Index.
            if (!string.IsNullOrEmpty(s.RepaintFile))
            {
                var stamm = OpenOmsiLack.Stamm(s.RepaintFile);
                var treffer = info.Schemen.FirstOrDefault(f => f.Dateien.Any(d => OpenOmsiLack.Stamm(d) == stamm));
                aktiv = treffer?.Name ?? "";
            }
            // The scheme index is 1-based: FarbSchema 1 picks Lacke[0]. It is used only when no
            // repaint file is given.
            if (aktiv.Length == 0 && string.IsNullOrEmpty(s.RepaintFile) && s.FarbSchema >= 1
                && s.FarbSchema - 1 < info.Lacke.Length)
                aktiv = info.Lacke[(int)s.FarbSchema - 1];
        }
        // The random pick is keyed by PlayerId, so the same driver can keep one paint across
        // ticks.
        var ergebnis = aktiv.Length > 0 ? aktiv : OpenOmsiLack.Zufall(info.Lacke, s.PlayerId); // irgendeiner aehnelt eher unseren Lacken als gar nicht
        // Clearing everything above 500 entries only costs resolving paints again; the previous
        // choices are not kept.
        if (_lacke.Count > 500) _lacke.Clear(); // ewig wachsendes Dict bei vielen Lackwechseln: notduerftiger Neustart
        _lacke[lackSchluessel] = ergebnis;
        return (info.Bus, ergebnis);
    }

    /// <summary>Der Buspfad, wenn die Datei im OMSI-Ordner liegt, sonst "".</summary>
    private string VorhandenerBus(string pfad)
    {
        // Forward slashes are turned into backslashes before the existence check; the path is
        // returned as it came in.
        if (_omsi.Length <= 0 || !File.Exists(Path.Combine(_omsi, pfad.Replace('/', '\\')))) return "";
        return pfad;
    }

    /// <summary>Testhaken: dieselbe Aufloesung wie im echten Takt, ohne Netzwerk.</summary>
    internal (string Bus, string Lack) BusUndLackProbe(BusState s) => BusUndLack(s);

    public void Dispose()
    {
        foreach (var sp in _spieler.Values)
        {
            if (sp.LanId != 0 && _hostPort != 0) sp.Senden(System.Text.Encoding.UTF8.GetBytes(OpenOmsiLanFormat.Bye(sp.LanId)), _hostPort);
            sp.Dispose();
        }
        _spieler.Clear();
    }

    /// <summary>Ein Mitspieler: sein eigener UDP-Port, damit openOMSI die Mitspieler auseinanderhalten kann.</summary>
    private sealed class Spieler : IDisposable
    {
        public readonly uint Relais;
        public uint LanId;
        public ushort Seq;
        public readonly UdpClient Udp;
        /// <summary>
        /// Random per player and sent in Hello.
        /// </summary>
        public readonly ulong Nonce = (ulong)Random.Shared.NextInt64();
        public DateTime HelloZuletzt = DateTime.MinValue, InfoZuletzt = DateTime.MinValue;
        public string InfoText = "";
        public DateTime ZuletztGesehen, AbgewiesenBis = DateTime.MinValue;
        public readonly Pedalschaetzer Pedale = new Pedalschaetzer();

        public readonly OpenOmsiTexturSender Texturen = new OpenOmsiTexturSender();

        public Spieler(uint relais)
        {
            Relais = relais;
            // Its own loopback socket on an ephemeral port per player, so the host sees each bus
            // as a separate LAN client.
            Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Turns off the reset report after an ICMP port-unreachable; failure is ignored
            // because the option applies only on Windows.
            try { Udp.Client.IOControl(-1744830452, new byte[4], null); } catch { } // UDP_CONNRESET aus (Windows liefert sonst eine Ausnahme, sobald openOMSI dicht macht)
        }

        public void Senden(byte[] d, int port)
        {
            // Send errors are swallowed; a lost datagram is covered by the next tick's send.
            try { Udp.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, port)); } catch { }
        }

        public void Dispose() { try { Udp.Close(); } catch { } }
    }
}
