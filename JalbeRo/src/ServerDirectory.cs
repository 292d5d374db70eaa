using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace JalbeRo;

/// <summary>
/// Die Serverliste ohne Backend und die Abfrage je Server. Die Liste steht in servers.json neben
/// dem Programm, in derselben Form, die das Backend unter /servers liefert. Die Abfrage schickt
/// dem Relay ein "OMPQ"-Paket; es antwortet mit demselben Kennzeichen und der Zahl der Spieler.
/// </summary>
public static class ServerDirectory
{
    /// <summary>"OMPQ" in Maschinen-Bytefolge, wie die übrigen OMP-Kennzeichen in ServerLink.</summary>
    public const uint Anfrage = 0x51504D4Fu;

    public static string Datei => Path.Combine(AppContext.BaseDirectory, "servers.json");

    private record SrvDatei(string name, string host, int port);

    /// <summary>Die Server aus servers.json; fehlt die Datei oder ist sie kaputt, eine leere Liste.</summary>
    public static List<ServerEntry> Load()
    {
        var result = new List<ServerEntry>();
        try
        {
            var liste = JsonSerializer.Deserialize<List<SrvDatei>>(File.ReadAllText(Datei));
            foreach (var s in liste ?? new())
                if (!string.IsNullOrWhiteSpace(s.host) && s.port is > 0 and <= 65535)
                    result.Add(new ServerEntry { Name = s.name ?? s.host, Host = s.host.Trim(), Port = s.port });
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Fragt den Server nach der Zahl der Spieler und misst dabei die Laufzeit. Keine gültige
    /// Antwort innerhalb von timeoutMs: der Eintrag gilt als offline (Spieler und Ping -1).
    /// </summary>
    public static void Query(ServerEntry s, int timeoutMs)
    {
        s.Spieler = -1;
        s.Ping = -1;
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Connect(s.Host, s.Port);
            var uhr = Stopwatch.StartNew();
            udp.Send(BitConverter.GetBytes(Anfrage), 4);
            // Anything else the relay sends meanwhile (positions, radio) is skipped until the
            // answer comes or the time is up.
            while (uhr.ElapsedMilliseconds < timeoutMs)
            {
                udp.Client.ReceiveTimeout = Math.Max(1, timeoutMs - (int)uhr.ElapsedMilliseconds);
                var von = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                byte[] b = udp.Receive(ref von);
                if (b.Length >= 8 && BitConverter.ToUInt32(b, 0) == Anfrage)
                {
                    s.Ping = (int)uhr.ElapsedMilliseconds;
                    s.Spieler = Math.Max(0, BitConverter.ToInt32(b, 4));
                    return;
                }
            }
        }
        catch (Exception) { /* timeout, refused or no such host: offline */ }
    }
}
