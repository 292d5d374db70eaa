/*
 * Sends images to subscribing peers in fixed-size pieces and tracks their acknowledgements.
 * Empfangen handles incoming packets. A request registers or refreshes a subscription, while
 * resend, done and piece-acknowledged packets change that peer's open transfer only when table,
 * cookie, epoch, sequence and index all match. Takt is called periodically on the same clock as
 * Empfangen. It drops stale subscriptions, starts the next unconfirmed image for each peer and
 * emits due piece packets, with at most Fenster in flight per peer. Setzen swaps the image list
 * that Takt reads, and Lesen and Paket share one 37-byte header layout.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace JalbeRo;

public sealed class OpenOmsiTexturSender
{
    public const byte Magie = 182;

    /// <summary>
    /// Subscriptions keyed by the sender id from the request header; Takt removes an entry once its
    /// last request is older than Abgelaufen seconds.
    /// </summary>
    private readonly Dictionary<uint, Abo> _abos = [];
    private IReadOnlyList<OpenOmsiBild> _bilder = Array.Empty<OpenOmsiBild>();

    public void Setzen(IReadOnlyList<OpenOmsiBild> bilder) => _bilder = bilder;

    public int Abos => _abos.Count;
    public int Bestaetigt { get; private set; }

    /// <summary>
    /// Header layout: magic, protocol and kind bytes, then sender, recipient, table, cookie, index,
    /// sequence and epoch at offsets 3, 7, 11, 15, 23, 25 and 29.
    /// </summary>
    private const int Kopf = 37;
    private const int Stueck = 1200;
    private const int Fenster = 16;
    private const byte Anfrage = 0, Daten = 1, StueckOk = 2, Fertig = 3, Nochmal = 4;
    /// <summary>
    /// Seconds on the caller's clock: an unacknowledged piece becomes due again after Wiederholen,
    /// and a subscription lapses after Abgelaufen without a request.
    /// </summary>
    private const double Wiederholen = 0.25;
    private const double Abgelaufen = 5;
    /// <summary>
    /// Shared by all instances and advanced atomically, so every new or changed subscription gets a
    /// fresh epoch, and feedback echoing an older epoch fails the match in Empfangen.
    /// </summary>
    private static long _epoche = Random.Shared.NextInt64(1, (1L << 61) - 1);

    private sealed class Uebertragung
    {
        public uint Seq;
        public ushort Index;
        public OpenOmsiBild Bild;
        public byte[] Blob = Array.Empty<byte>();
        /// <summary>
        /// One slot per piece; Gesendet starts at negative infinity, so uhr minus it is infinite
        /// and every piece counts as due at once.
        /// </summary>
        public bool[] Quittiert = Array.Empty<bool>();
        public double[] Gesendet = Array.Empty<double>();
    }

    private sealed class Abo
    {
        public uint Tabelle;
        public ulong Cookie;
        public ulong Epoche;
        public uint Seq;
        public double Gefragt;
        public Uebertragung? Offen;
        /// <summary>
        /// Maps an image index to the exact instance confirmed there; a different instance at that
        /// index is sent again.
        /// </summary>
        public readonly Dictionary<int, OpenOmsiBild> Bestaetigt = [];
    }

    public void Empfangen(byte[] d, uint ich, int proto, double jetzt)
    {
        // Packets that fail to parse, are meant for another recipient, or come from id 0 or from
        // this node itself are ignored.
        if (Lesen(d, proto) is not (var art, var von, var an, var tabelle, var cookie, var index, var seq, var epoche) ||
            an != ich || von == 0 || von == ich)
        {
            return;
        }

        if (art == Anfrage && d.Length == 37)
        {
            // A repeated request with the same table and cookie only refreshes Gefragt, keeping
            // the epoch, confirmations and open transfer; a changed one starts over empty.
            if (!_abos.TryGetValue(von, out var vorher) || vorher.Tabelle != tabelle ||
                vorher.Cookie != cookie)
            {
                _abos[von] = new Abo { Tabelle = tabelle, Cookie = cookie, Epoche = (ulong)Interlocked.Increment(ref _epoche) };
            }
            _abos[von].Gefragt = jetzt;
            return;
        }

        // Feedback counts only for the transfer currently open for this peer, so late packets
        // about an earlier sequence or image are dropped.
        if (!_abos.TryGetValue(von, out var abo) || abo.Tabelle != tabelle ||
            abo.Cookie != cookie || abo.Epoche != epoche ||
            abo.Offen is not { } b || b.Seq != seq || b.Index != index)
        {
            return;
        }

        if (art == Nochmal && d.Length == Kopf)
        {
            // Forgets every acknowledgement so the following Takt resends the whole image from
            // piece 0, still limited by the window.
            Array.Fill(b.Quittiert, false);
            Array.Fill(b.Gesendet, double.NegativeInfinity);
        }
        else if (art == Fertig && d.Length == Kopf)
        {
            abo.Bestaetigt[index] = b.Bild;
            abo.Offen = null;
            Bestaetigt++;
        }
        else if (art == StueckOk && d.Length == Kopf + 2)
        {
            // The piece number follows the header in host byte order, as Takt writes it; numbers
            // beyond the piece count are ignored.
            var s = BitConverter.ToUInt16(d, Kopf);
            if (s < b.Quittiert.Length)
            {
                b.Quittiert[s] = true;
            }
        }
    }

    /// <summary>
    /// Ein Sendetakt: vergisst Abos, die seit <see cref="Abgelaufen"/> s nicht mehr gefragt haben,
    /// beginnt je Abo das erste noch nicht bestaetigte Bild und gibt dessen faellige Stuecke aus:
    /// nie quittiert und seit <see cref="Wiederholen"/> s nicht gesendet, hoechstens
    /// <see cref="Fenster"/> zugleich unterwegs. Ein Datenpaket traegt nach dem Kopf die
    /// Stuecknummer und die Stueckzahl (je 2 Bytes), dann das Stueck des Bildes
    /// (Breite, Hoehe, Mipmaps, RGBA).
    /// </summary>
    public IEnumerable<byte[]> Takt(uint lanId, int proto, double uhr)
    {
        var pakete = new List<byte[]>();
        var bilder = _bilder;
        // Iterating a copy of the keys lets expired subscriptions be removed inside the loop.
        foreach (var von in new List<uint>(_abos.Keys))
        {
            var abo = _abos[von];
            if (uhr - abo.Gefragt > Abgelaufen) { _abos.Remove(von); continue; }
            // A transfer whose image was replaced or dropped is abandoned and begun afresh.
            if (abo.Offen is { } alt && (alt.Index >= bilder.Count || !ReferenceEquals(bilder[alt.Index], alt.Bild)))
                abo.Offen = null;
            if (abo.Offen is null)
                for (var i = 0; i < bilder.Count; i++)
                {
                    // Null slots and images already confirmed as this same instance are skipped;
                    // each started transfer takes the next sequence number.
                    if (bilder[i] is null || abo.Bestaetigt.TryGetValue(i, out var schon) && ReferenceEquals(schon, bilder[i])) continue;
                    abo.Offen = Beginnen(++abo.Seq, (ushort)i, bilder[i]);
                    break;
                }
            if (abo.Offen is not { } b) continue;
            // Counts pieces sent within the last Wiederholen seconds and still unacknowledged, so
            // the loop below only fills the remaining window.
            var unterwegs = 0;
            for (var s = 0; s < b.Quittiert.Length; s++)
                if (!b.Quittiert[s] && uhr - b.Gesendet[s] < Wiederholen) unterwegs++;
            for (var s = 0; s < b.Quittiert.Length && unterwegs < Fenster; s++)
            {
                if (b.Quittiert[s] || uhr - b.Gesendet[s] < Wiederholen) continue;
                var ab = s * Stueck;
                // For a 16393-byte blob, piece 13 starts at 15600 and holds the last 793 bytes,
                // giving a 797-byte payload.
                var nutz = new byte[4 + Math.Min(Stueck, b.Blob.Length - ab)];
                BitConverter.TryWriteBytes(nutz.AsSpan(0), (ushort)s);
                BitConverter.TryWriteBytes(nutz.AsSpan(2), (ushort)b.Quittiert.Length);
                Buffer.BlockCopy(b.Blob, ab, nutz, 4, nutz.Length - 4);
                pakete.Add(Paket(proto, Daten, lanId, von, abo, b.Index, b.Seq, nutz));
                b.Gesendet[s] = uhr;
                unterwegs++;
            }
        }
        return pakete;
    }

    private static Uebertragung Beginnen(uint seq, ushort index, OpenOmsiBild bild)
    {
        var blob = new byte[9 + bild.Rgba.Length];
        BitConverter.TryWriteBytes(blob.AsSpan(0), bild.Breite);
        BitConverter.TryWriteBytes(blob.AsSpan(4), bild.Hoehe);
        blob[8] = bild.Mipmaps ? (byte)1 : (byte)0;
        Buffer.BlockCopy(bild.Rgba, 0, blob, 9, bild.Rgba.Length);
        // Ceiling division: a 64x64 image gives 16384 + 9 = 16393 bytes, which makes 14 pieces.
        var stuecke = (blob.Length + Stueck - 1) / Stueck;
        var gesendet = new double[stuecke];
        Array.Fill(gesendet, double.NegativeInfinity);
        return new Uebertragung { Seq = seq, Index = index, Bild = bild, Blob = blob, Quittiert = new bool[stuecke], Gesendet = gesendet };
    }

    /// <summary>
    /// Returns null for packets shorter than the header, with the wrong magic or protocol byte, or
    /// with an unknown kind.
    /// </summary>
    private static (byte Art, uint Von, uint An, uint Tabelle, ulong Cookie, ushort Index, uint Seq, ulong Epoche)? Lesen(byte[] d, int proto) =>
        d.Length < Kopf || d[0] != Magie || d[1] != (byte)proto || d[2] > Nochmal
            ? null
            : (d[2], BitConverter.ToUInt32(d, 3), BitConverter.ToUInt32(d, 7),
               BitConverter.ToUInt32(d, 11), BitConverter.ToUInt64(d, 15),
               BitConverter.ToUInt16(d, 23), BitConverter.ToUInt32(d, 25),
               BitConverter.ToUInt64(d, 29));

    private static byte[] Paket(int proto, byte art, uint von, uint an, Abo a, ushort index, uint seq, ReadOnlySpan<byte> nutz)
    {
        // Table, cookie and epoch come from the subscription, so the peer can match each piece to
        // its own request.
        var r = new byte[Kopf + nutz.Length];
        r[0] = Magie; r[1] = (byte)proto; r[2] = art;
        BitConverter.TryWriteBytes(r.AsSpan(3), von);
        BitConverter.TryWriteBytes(r.AsSpan(7), an);
        BitConverter.TryWriteBytes(r.AsSpan(11), a.Tabelle);
        BitConverter.TryWriteBytes(r.AsSpan(15), a.Cookie);
        BitConverter.TryWriteBytes(r.AsSpan(23), index);
        BitConverter.TryWriteBytes(r.AsSpan(25), seq);
        BitConverter.TryWriteBytes(r.AsSpan(29), a.Epoche);
        nutz.CopyTo(r.AsSpan(Kopf));
        return r;
    }
}

/// <summary>
/// Beginnen sends Breite, Hoehe and the Mipmaps flag ahead of Rgba; Takt compares images by
/// reference, so a changed image must be a new instance to be resent.
/// </summary>
public sealed record OpenOmsiBild(int Breite, int Hoehe, bool Mipmaps, byte[] Rgba);
