using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace JalbeRo;

/// <summary>
/// UDP link to the server: sends our own state and holds every other player's positions,
/// stamped with when we received them.
/// </summary>
public sealed class ServerLink : IDisposable
{
    private readonly UdpClient _socket;
    private readonly IPEndPoint _server;
    /// <summary>
    /// A slot is created by the first packet from an id.
    /// </summary>
    private readonly Dictionary<uint, RemoteSlot> _players = new();
    private readonly object _lock = new();
    public uint SelfId; // own server id — filters self-echo

    // Keeps Windows from reporting an unreachable port as WSAECONNRESET on a later receive.
    private const int SIO_UDP_CONNRESET = -1744830452;
    // Window over which arrival gaps are observed.
    private const int GapWindowMs = 5000;

    /// <summary>
    /// Funkspruch aus einem Paket des Servers.
    /// </summary>
    public event Action<Funkpaket>? Stimme;

    public long Sent { get; private set; }
    public long Received { get; private set; }
    public long Rejected { get; private set; }
    public long SendErrors { get; private set; }
    public string LastSendError = "";
    public DateTime LastReceiveAt { get; private set; } = DateTime.MinValue;
    /// <summary>Server-Absage auf unseren Verbindungswunsch — leer, solange nichts ankam.</summary>
    public string Abgewiesen { get; private set; } = "";
    public DateTime AbgewiesenSeit { get; private set; } = DateTime.MinValue;

    /// <summary>True, solange eine Absage höchstens 15 s zurückliegt.</summary>
    public bool WirdAbgewiesen => Abgewiesen.Length > 0 && (DateTime.UtcNow - AbgewiesenSeit).TotalSeconds < 15;

    /// <summary>Auftrag des Servers, die Verbindung zu trennen — leer, solange keiner kam.</summary>
    public string Trennauftrag { get; private set; } = "";

    // Ampelpakete, bis sie abgeholt werden.
    private readonly List<byte[]> _ampelPakete = new();

    // KI-Pakete, bis sie abgeholt werden.
    private readonly List<byte[]> _kiPakete = new();

    // Reception-buffer base delay; the playback delay is clamped around it.
    public int BaseDelayMs = 90;

    // Arrival-gap history for the gap observation.
    private readonly List<(long Tms, long Luecke)> _gapHist = new();
    // What we actually use right now — glides toward the target instead of jumping.
    private int _curDelayMs = 90;
    /// <summary>Current (glided) reception delay.</summary>
    public int CurrentDelayMs => _curDelayMs;
    /// <summary>Größte beobachtete Lücke im Beobachtungsfenster.</summary>
    private long _obsGapMs;
    public long BeobachteteLuecke => _obsGapMs;
    private const double PufferBremsen = 0.20;  // ms je ms, wenn die Verzögerung wächst
    private const double PufferHolen   = 0.05;  // ms je ms, wenn die Verzögerung schrumpft — weich
    /// <summary>
    /// Die Wiedergabe-Verzögerung in Bruchteilen von Millisekunden, damit das Gleiten auch bei
    /// kurzen Abständen zwischen zwei Aufrufen vorankommt.
    /// </summary>
    private double _delayGenau;
    private long _delayZuletzt;

    public ServerLink(IPEndPoint server)
    {
        _server = server;
        _socket = new UdpClient(AddressFamily.InterNetwork);
        // Lets Receive return regularly. The timeout's SocketException is swallowed by the loop.
        _socket.Client.ReceiveTimeout = 200;
        // A zero input value turns the reporting off. If this fails, the socket keeps its default
        // behaviour.
        try { _socket.Client.IOControl(SIO_UDP_CONNRESET, new byte[4], null); }
        catch { /* best effort */ }
        // Connect fixes the peer, so Send needs no endpoint and the OS drops datagrams from other
        // addresses.
        _socket.Connect(_server);
        // The loop only ends once the socket is disposed.
        Task.Run(ReceiveLoop);
    }

    private static bool TryParseAbsage(byte[] b, out string grund)
        => TryParseText(b, 0x58504D4Fu, out grund); // "OMPX"

    private static bool TryParseTrennen(byte[] b, out string grund)
        => TryParseText(b, 0x54504D4Fu, out grund); // "OMPT"

    private static bool TryParseText(byte[] b, uint kennung, out string grund)
    {
        grund = "";
        // Layout: 4-byte tag, 2-byte length, then UTF-8 text. BitConverter reads in machine byte
        // order.
        if (b.Length < 6 || BitConverter.ToUInt32(b, 0) != kennung) return false;
        int len = BitConverter.ToUInt16(b, 4);
        // A zero length, or one running past the datagram end, rejects the packet.
        if (len <= 0 || 6 + len > b.Length) return false;
        try { grund = System.Text.Encoding.UTF8.GetString(b, 6, len); }
        catch { return false; }
        return grund.Length > 0;
    }

    private void ReceiveLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            try
            {
                byte[] bytes = _socket.Receive(ref remote); // blocks, 200 ms timeout
                // Funkspruch vor dem BusState-Parser.
                if (Funkpaket.Lesen(bytes, bytes.Length, out var funk))
                {
                    // A throwing handler must not end the receive loop.
                    try { Stimme?.Invoke(funk); } catch { }
                    continue;
                }
                // Tagged packets are tried before BusState.TryParse, so they never count as
                // Rejected.
                if (TryParseAbsage(bytes, out var grund)) { Abgewiesen = grund; AbgewiesenSeit = DateTime.UtcNow; continue; }
                if (TryParseTrennen(bytes, out var tgrund)) { Trennauftrag = tgrund; continue; }
                if (bytes.Length >= 10)
                {
                    uint tag0 = BitConverter.ToUInt32(bytes, 0);
                    if (tag0 == 0x41504D4Fu || tag0 == 0x4B504D4Fu) // "OMPA" Ampel, "OMPK" KI
                    {
                        // For these packets bytes 4..7 carry the sender id.
                        if (BitConverter.ToUInt32(bytes, 4) == SelfId) continue; // eigenes Echo
                        Received++;
                        LastReceiveAt = DateTime.UtcNow;
                        lock (_lock)
                        {
                            var puffer = tag0 == 0x41504D4Fu ? _ampelPakete : _kiPakete;
                            // Past 40 unread packets the oldest are cut down to 20 before adding,
                            // so a queue never exceeds 41.
                            if (puffer.Count > 40) puffer.RemoveRange(0, puffer.Count - 20);
                            puffer.Add(bytes);
                        }
                        continue;
                    }
                }
                if (BusState.TryParse(bytes, out var state))
                {
                    if (state.PlayerId == SelfId) continue;
                    Received++;
                    LastReceiveAt = DateTime.UtcNow;
                    lock (_lock)
                    {
                        if (!_players.TryGetValue(state.PlayerId, out var slot))
                            _players[state.PlayerId] = slot = new RemoteSlot();
                        // The same monotonic clock as FreshPlayers, so gap times and render time
                        // agree.
                        long now = Environment.TickCount64;
                        long gap = slot.Add(state, now);
                        if (gap > 0) _gapHist.Add((now, gap));
                    }
                }
                else Rejected++;
            }
            catch (SocketException) { /* timeout or connection reset — keep looping */ }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>Entnimmt die aufgelaufenen Ampelpakete.</summary>
    public List<byte[]> HolAmpelPakete()
    {
        lock (_lock)
        {
            var ergebnis = new List<byte[]>(_ampelPakete);
            _ampelPakete.Clear();
            return ergebnis;
        }
    }

    /// <summary>Entnimmt die aufgelaufenen KI-Pakete.</summary>
    public List<byte[]> HolKiPakete()
    {
        lock (_lock)
        {
            var ergebnis = new List<byte[]>(_kiPakete);
            _kiPakete.Clear();
            return ergebnis;
        }
    }

    /// <summary>
    /// Sends one state, stamped with our send time.
    /// </summary>
    public void Send(BusState s)
    {
        // The receiver maps this stamp onto its own clock through RemoteSlot's offset, so the two
        // clocks need not agree.
        s.SendMs = Environment.TickCount64;
        try
        {
            byte[] bytes = s.ToBytes();
            _socket.Send(bytes, bytes.Length);
            Sent++;
        }
        catch (SocketException ex) { SendErrors++; LastSendError = ex.SocketErrorCode.ToString(); }
    }

    /// <summary>
    /// Positionen aller frischen Spieler zur Wiedergabezeit. Die Verzögerung gleitet auf ein Ziel
    /// aus der größten jüngst beobachteten Lücke zu, begrenzt um <see cref="BaseDelayMs"/>.
    /// </summary>
    public List<BusState> FreshPlayers(bool glaetten = false)
    {
        // With BaseDelayMs 90: floor 90, ceiling 300.
        int floor = Math.Clamp(BaseDelayMs, 60, 150);
        int ceiling = Math.Clamp(BaseDelayMs + 210, floor, 320);
        long maxLuecke;
        lock (_lock)
        {
            // Only the recent window counts — old late packets must not hold the delay up.
            long cut = Environment.TickCount64 - GapWindowMs;
            long groesste = 0; int o = 0;
            for (int i = 0; i < _gapHist.Count; i++)
            {
                if (_gapHist[i].Tms >= cut)
                {
                    _gapHist[o++] = _gapHist[i];
                    if (_gapHist[i].Luecke > groesste) groesste = _gapHist[i].Luecke;
                }
            }
            _gapHist.RemoveRange(o, _gapHist.Count - o);
            _obsGapMs = groesste;
            maxLuecke = groesste;
        }
        // 1.2 × largest gap + 25. A gap of 150 ms gives 205, then clamped to floor..ceiling.
        int target = Math.Clamp((int)(maxLuecke * 6 / 5) + 25, floor, ceiling);
        long tP = Environment.TickCount64;
        // First call starts from _curDelayMs.
        if (_delayGenau <= 0) { _delayGenau = _curDelayMs; _delayZuletzt = tP; }
        // Capped at 250 ms so a long pause between calls cannot jump the delay.
        double dtMs = Math.Clamp(tP - _delayZuletzt, 0, 250); _delayZuletzt = tP;
        double diffS = target - _delayGenau;
        // Growing is four times faster than shrinking. 100 ms since the last call allows 20 ms up
        // or 5 ms down.
        double schritt = dtMs * (diffS > 0 ? PufferBremsen : PufferHolen);
        _delayGenau += Math.Clamp(diffS, -schritt, schritt);
        _curDelayMs = (int)Math.Round(_delayGenau);
        var resultList = new List<BusState>();
        // Plays back in the past by the delay, so a newer sample is usually there to interpolate
        // toward.
        long renderMs = Environment.TickCount64 - _curDelayMs;
        lock (_lock)
        {
            foreach (var slot in _players.Values)
                if (slot.Fresh && slot.SampleAt(renderMs, out var interpolated, glaetten)) resultList.Add(interpolated);
        }
        return resultList;
    }

    /// <summary>Die Kennung des frischen Spielers mit diesem Namen; 0, wenn keiner passt.</summary>
    public uint KennungVon(string? name)
    {
        // Blank names never match.
        if (string.IsNullOrWhiteSpace(name)) return 0;
        lock (_lock)
            foreach (var frisch in _players)
                if (frisch.Value.Fresh && string.Equals(frisch.Value.Latest.Name, name, StringComparison.OrdinalIgnoreCase))
                    return frisch.Key;
        return 0;
    }

    /// <summary>Die Kennungen aller, deren letztes Paket zu alt ist.</summary>
    public List<uint> StalePlayers()
    {
        var faellige = new List<uint>();
        lock (_lock)
            foreach (var p in _players)
                if (!p.Value.Fresh) faellige.Add(p.Key);
        return faellige;
    }

    /// <summary>Number of remote players with a fresh state.</summary>
    public int PlayerCount
    {
        get
        {
            lock (_lock)
            {
                int n = 0;
                foreach (var slot in _players.Values)
                    if (slot.Fresh) n++;
                return n;
            }
        }
    }

    /// <summary>True if we received anything at all within the last 3 s.</summary>
    public bool AnyFresh => (DateTime.UtcNow - LastReceiveAt).TotalSeconds < 3;

    /// <summary>
    /// Sends already-built datagram bytes without the position timestamp.
    /// </summary>
    public void SendRoh(byte[] data)
    {
        // Counted in Sent and SendErrors together with Send.
        try
        {
            _socket.Send(data, data.Length);
            Sent++;
        }
        catch (SocketException ex)
        {
            SendErrors++;
            LastSendError = ex.SocketErrorCode.ToString();
        }
    }

    public void Dispose() => _socket.Dispose();
}
