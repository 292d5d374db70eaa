#pragma warning disable CA1416
using System.Net;
using System.Net.Sockets;
using OmsiHook;
using Microsoft.Web.WebView2.Core;

namespace JalbeRo;

/// <summary>
/// Einheitliche Uhr und einheitliche Zeitzone. Die Systemzeit des Rechners kann falsch gehen,
/// also wird sie stuendlich per NTP gegen die Atomzeit abgeglichen; ohne Antwort bleibt
/// es bei der Systemzeit.
/// </summary>
public static class Atomuhr
{
    // Versatz = wie weit die Atomzeit der Systemzeit voraus ist (kann negativ sein)
    private static TimeSpan _versatz = TimeSpan.Zero;
    /// <summary>
    /// MinValue means no successful reading yet. Faellig treats it as due and Frisch as stale.
    /// </summary>
    private static DateTime _zuletzt = DateTime.MinValue;
    private static readonly object _schloss = new();

    /// <summary>Offizielle Zeitserver, der erste, der antwortet, entscheidet.</summary>
    public static readonly string[] Server =
    {
        "ptbtime1.ptb.de", "ptbtime2.ptb.de", "time.cloudflare.com", "pool.ntp.org",
    };

    /// <summary>
    /// Abstand sets how often a new reading is taken. Frisch separately accepts a reading for
    /// twelve hours.
    /// </summary>
    public static readonly TimeSpan Abstand = TimeSpan.FromHours(1);

    /// <summary>Wie weit die Systemzeit gerade von der Atomzeit entfernt ist.</summary>
    public static TimeSpan Versatz { get { lock (_schloss) return _versatz; } }

    /// <summary>Wann zuletzt erfolgreich abgelesen wurde, UTC (MinValue = noch nie).</summary>
    public static DateTime Abgeglichen { get { lock (_schloss) return _zuletzt; } }

    /// <summary>Ist die letzte Ablesung noch frisch genug?</summary>
    public static bool Synchron => Frisch(Abgeglichen, DateTime.UtcNow);

    /// <summary>Ist die letzte Ablesung noch gut genug? Zwoelf Stunden.</summary>
    public static bool Frisch(DateTime wann, DateTime jetzt) =>
        wann != DateTime.MinValue && jetzt - wann < TimeSpan.FromHours(12);

    /// <summary>
    /// Muss jetzt neu abgelesen werden? Noch nie abgelesen oder die letzte Ablesung
    /// ist mindestens <see cref="Abstand"/> alt.
    /// </summary>
    public static bool Faellig(DateTime wann, DateTime jetzt) =>
        wann == DateTime.MinValue || jetzt - wann >= Abstand;

    /// <summary>Jetzt in UTC, aber nach der Atomuhr.</summary>
    public static DateTime JetztUtc => DateTime.UtcNow + Versatz;

    /// <summary>Jetzt als Ortszeit.</summary>
    public static DateTime Jetzt => JetztUtc.ToLocalTime();

    /// <summary>Jetzt in einer bestimmten Zeitzone.</summary>
    /// <remarks>
    /// Ohne oder mit unlesbarer Zone gilt die Ortszeit.
    /// </remarks>
    public static DateTime JetztIn(string zone)
    {
        // An empty or whitespace zone goes straight to local time without a lookup.
        if (string.IsNullOrWhiteSpace(zone)) return Jetzt;
        try { return TimeZoneInfo.ConvertTimeFromUtc(JetztUtc, ZoneFinden(zone)); }
        catch { return Jetzt; }
    }

    /// <summary>
    /// Die Zeitzone zu einem Namen, als Windows-Name oder als IANA-Name
    /// ("Europe/Berlin"). Ist keiner bekannt, gilt die lokale Zone.
    /// </summary>
    public static TimeZoneInfo ZoneFinden(string zone)
    {
        // The name is first tried as a Windows id. On failure it falls through to the IANA
        // conversion.
        try { return TimeZoneInfo.FindSystemTimeZoneById(zone); } catch { }
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(zone, out var windows) && windows != null)
            return TimeZoneInfo.FindSystemTimeZoneById(windows);
        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// Der Tag in Sekunden, gerechnet nach Ortszeit.
    /// </summary>
    public static float TagSekunden(DateTime ortszeit) => (float)ortszeit.TimeOfDay.TotalSeconds;

    /// <summary>
    /// Abstand zweier Tageszeiten in Sekunden - ueber Mitternacht hinweg, nicht als Datum.
    /// </summary>
    public static float TagAbstand(float a, float b)
    {
        float s = MathF.Abs(a - b);
        // Distances above twelve hours wrap around midnight. For example, 23:00 (82800) and 01:00
        // (3600) differ by 79200, so the result is 86400 - 79200 = 7200 seconds.
        return s > 43200f ? 86400f - s : s;   // mehr als zwoelf Stunden: ueber die Nacht
    }

    /// <summary>
    /// Fragt der Reihe nach die Server, bis einer antwortet, und merkt sich dessen Versatz.
    /// </summary>
    public static bool Abgleichen()
    {
        foreach (var server in Server)
            if (Fragen(server, out var versatz))
            {
                // Offset and timestamp are set under one lock so readers never see a new offset
                // with an old time.
                lock (_schloss) { _versatz = versatz; _zuletzt = DateTime.UtcNow; }
                return true;
            }
        return false;
    }

    /// <summary>
    /// Startet den Abgleich im Hintergrund: alle fuenf Minuten wird nachgesehen,
    /// ob eine neue Ablesung faellig ist.
    /// </summary>
    public static void Starten(CancellationToken t = default)
    {
        _ = Task.Run(async () =>
        {
            while (!t.IsCancellationRequested)
            {
                // The check runs every five minutes, but a query goes out only once Faellig holds,
                // that is, after Abstand.
                try { if (Faellig(Abgeglichen, DateTime.UtcNow)) Abgleichen(); }
                catch { /* kein Netz, Versuch in fuenf Minuten */ }
                // Cancelling the token makes the delay throw, which ends the loop.
                try { await Task.Delay(TimeSpan.FromMinutes(5), t); } catch { break; }
            }
        }, t);
    }

    /// <summary>
    /// Fragt einen der Zeitserver per NTP (Port 123, ein Datagramm).
    /// Die Antwort kommt einige Millisekunden nach der Frage, also wird der halbe
    /// Umlauf dazugezaehlt, was normale NTP-Clients auch so machen.
    /// </summary>
    private static bool Fragen(string server, out TimeSpan versatz)
    {
        versatz = TimeSpan.Zero;
        try
        {
            var paket = new byte[48];
            paket[0] = 0x1B;                          // Version 3, Modus 3 (Client)

            using var kabel = new UdpClient();
            kabel.Client.ReceiveTimeout = 2000;
            kabel.Client.SendTimeout = 2000;
            // Connect fixes the peer, so Receive only accepts datagrams from this server.
            kabel.Connect(server, 123);
            // Timestamps are taken directly around send and receive so the round trip covers only
            // the network exchange.
            var gesendet = DateTime.UtcNow;
            kabel.Send(paket, paket.Length);

            IPEndPoint? absender = null;
            var eingang = kabel.Receive(ref absender);
            var empfangen = DateTime.UtcNow;
            // The transmit timestamp is in bytes 40 to 47, so a shorter reply cannot be read.
            if (eingang.Length < 48) return false;

            // 32-Bit-Sekunden seit 1900, Nachkommastelle danach
            ulong sekunden = ((ulong)eingang[40] << 24) | ((ulong)eingang[41] << 16) | ((ulong)eingang[42] << 8) | eingang[43];
            ulong bruchteile = ((ulong)eingang[44] << 24) | ((ulong)eingang[45] << 16) | ((ulong)eingang[46] << 8) | eingang[47];
            // A zero seconds field carries no usable time, so the reply is discarded.
            if (sekunden == 0) return false;

            // The fraction counts 1/2^32 seconds, so 0x80000000 adds 500 ms.
            double ms = sekunden * 1000.0 + bruchteile * 1000.0 / 4_294_967_296.0;
            var kamUtc = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);

            // Laufzeit: halber Umlauf
            var umlauf = empfangen - gesendet;
            // Offset = server send time + half the round trip - local receive time. With the
            // server at 12:00:00.000, a 40 ms round trip and a local clock reading 12:00:00.500,
            // the offset is -480 ms.
            versatz = kamUtc + TimeSpan.FromTicks(umlauf.Ticks / 2) - empfangen;

            // Plausibilitaet: mehr als ein Jahr Abweichung waere ein Ablesefehler
            return Math.Abs(versatz.TotalDays) < 366;
        }
        catch
        {
            return false; // Server nicht erreichbar oder blockiert
        }
    }
}
