// Steht für den Server des Spiels, UDP-Teil: das Relay, auf das der Eintrag der Serverliste zeigt.
// Ein Client meldet sich mit seinem ersten BusState an (dessen KeyHash muss zum Schlüssel eines Kontos
// gehören, sonst kommt eine Absage "OMPX"); danach gehen seine Pakete — BusState, Funk, Ampel, KI —
// an alle anderen angemeldeten Clients. Wer 15 s schweigt, fällt heraus. Nur 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Spielserver;

public sealed class Relay : IDisposable
{
    private const uint MagicBus = 0x344D504F;   // BusState
    private const uint MagicAbsage = 0x58504D4F; // "OMPX"
    private const uint MagicAnfrage = 0x51504D4F; // "OMPQ": Frage der Serverliste nach der Spielerzahl
    private const int BusGroesse = 704;          // kürzester gültiger BusState
    private readonly UdpClient _udp;
    private readonly Func<uint, bool> _keyBekannt;
    private readonly Dictionary<IPEndPoint, DateTime> _clients = new();

    public Relay(int port, Func<uint, bool> keyBekannt)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _keyBekannt = keyBekannt;
        new Thread(Schleife) { IsBackground = true, Name = "Relay" }.Start();
    }

    /// <summary>FNV-1a über den UTF-8-Schlüssel, wie der Client ihn in den BusState schreibt.</summary>
    public static uint KeyHash(string key)
    {
        uint h = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(key ?? "")) { h ^= b; h *= 16777619u; }
        return h;
    }

    private void Schleife()
    {
        while (true)
        {
            var von = new IPEndPoint(IPAddress.Any, 0);
            byte[] p;
            try { p = _udp.Receive(ref von); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            var jetzt = DateTime.UtcNow;
            if (p.Length == 4 && BitConverter.ToUInt32(p, 0) == MagicAnfrage)
            {
                var antwort = new byte[8];
                p.CopyTo(antwort, 0);
                BitConverter.GetBytes(_clients.Count).CopyTo(antwort, 4);
                Senden(antwort, von);
                continue;
            }
            if (p.Length >= BusGroesse && BitConverter.ToUInt32(p, 0) == MagicBus)
            {
                if (!_keyBekannt(BitConverter.ToUInt32(p, 264)))
                {
                    _clients.Remove(von);
                    Senden(Absage("Schlüssel unbekannt."), von);
                    continue;
                }
            }
            else if (!_clients.ContainsKey(von)) continue;
            _clients[von] = jetzt;
            foreach (var alt in _clients.Where(c => (jetzt - c.Value).TotalSeconds > 15).Select(c => c.Key).ToList()) _clients.Remove(alt);
            foreach (var an in _clients.Keys) if (!an.Equals(von)) Senden(p, an);
        }
    }

    private void Senden(byte[] p, IPEndPoint an)
    {
        try { _udp.Send(p, p.Length, an); } catch (SocketException) { }
    }

    private static byte[] Absage(string grund)
    {
        var text = Encoding.UTF8.GetBytes(grund);
        var p = new byte[6 + text.Length];
        BitConverter.GetBytes(MagicAbsage).CopyTo(p, 0);
        BitConverter.GetBytes((ushort)text.Length).CopyTo(p, 4);
        text.CopyTo(p, 6);
        return p;
    }

    public void Dispose() => _udp.Close();
}
