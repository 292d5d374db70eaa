/*
 * Encodes and decodes the two binary packets that carry light-group state and road-vehicle state
 * between participants, and chooses which participant leads. Each packet opens with a four-byte
 * kind marker and the sender id, then a count and the records, all in BitConverter's host byte
 * order. Pack methods size the buffer first and then fill it through the W helpers, which write
 * nothing once a value no longer fits, so sizes and writes must agree. The Geteilt variants cut
 * long lists into packets of at most MaxPaketBytes. The TryParse methods check the marker and each
 * length before reading.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace JalbeRo;

/// <summary>
/// Was zwischen den Rechnern fliesst: welche Ampeln stehen wo, welches Strassenverkehrs-Fahrzeug faehrt wo.
/// Ohne das fuehrt jeder Teilnehmer seine eigenen Ampeln und sein eigenes KI-Fahrzeug vor — und die
/// kreuzen sich an jeder Kreuzung, weil sie nichts voneinander wissen.
/// </summary>
public static class VerkehrsPaket
{
    /// <summary>
    /// A parser returns false for any packet whose first four bytes are not its own marker.
    /// </summary>
    public const uint MagicAmpel = 0x41504D4F;
    public const uint MagicKi    = 0x4B504D4F;
    /// <summary>
    /// The phase count shares the status byte with the request flag; packing cuts each group to its
    /// first 16 phases.
    /// </summary>
    public const int  MaxPhasen  = 16;

    /// <summary>Fassung des KI-Pakets. Ab Fassung 2 traegt der Kopf zusaetzlich die Sendezeit.
    /// Pakete einer neueren Fassung werden abgelehnt.</summary>
    public const int KiFassung = 2;
    public const int MaxAutos    = 16;
    public const int MaxGruppen  = 200;

    /// <summary>Obergrenze je Paket, sicher unter MTU 1500 − IP 20 − UDP 8 = 1472 Byte.</summary>
    public const int MaxPaketBytes = 1200;

    private const byte MitAnforderung = 0x80;

    // ----- Ampeln -----

    public static byte[] PackAmpeln(uint spieler, IReadOnlyList<AmpelStand> gruppen)
    {
        // The header is 10 bytes: marker, player and group count; at most 200 groups are packed.
        var n = Math.Min(gruppen.Count, MaxGruppen);
        int groesse = 10, offs = 0;
        for (int i = 0; i < n; i++) groesse += GruppenBytes(gruppen[i]);
        var buf = new byte[groesse];

        W(buf, ref offs, MagicAmpel);
        W(buf, ref offs, spieler);
        W(buf, ref offs, (ushort)n);
        for (int i = 0; i < n; i++)
        {
            var g = gruppen[i];
            var pn = Math.Min(g.Phasen.Length, MaxPhasen);
            // Request values are sent only with at least one phase and at least as many requests
            // as sent phases; the status byte's high bit then marks them, so 3 phases with
            // requests give 0x83.
            bool mitAnf = g.Anforderungen != null && g.Anforderungen.Length >= pn && pn > 0;
            W(buf, ref offs, g.Gx); W(buf, ref offs, g.Gy); W(buf, ref offs, g.Gruppe); W(buf, ref offs, g.Zeit);
            buf[offs++] = g.Laeuft ? (byte)1 : (byte)0;
            buf[offs++] = (byte)(pn | (mitAnf ? MitAnforderung : (byte)0));
            for (int p = 0; p < pn; p++) W(buf, ref offs, g.Phasen[p]);
            if (mitAnf) for (int p = 0; p < pn; p++) W(buf, ref offs, g.Anforderungen[p]);
        }
        return buf;
    }

    /// <summary>
    /// Must match PackAmpeln byte for byte: 12 fixed bytes (tile x and y, group, time, running
    /// flag, status), 4 per phase, and 4 more per phase when requests are sent; 3 phases with
    /// requests make 36.
    /// </summary>
    private static int GruppenBytes(AmpelStand g)
    {
        var pn = Math.Min(g.Phasen.Length, MaxPhasen);
        bool mitAnf = g.Anforderungen != null && g.Anforderungen.Length >= pn && pn > 0;
        return 12 + pn * 4 + (mitAnf ? pn * 4 : 0);
    }

    /// <summary>Schneidet die Gruppen in Pakete, die jeweils in ein UDP-Paket passen (hoechstens MaxPaketBytes).</summary>
    public static List<byte[]> PackAmpelnGeteilt(uint spieler, IReadOnlyList<AmpelStand> gruppen)
    {
        var ausgabe = new List<byte[]>();
        var aktuell = new List<AmpelStand>();
        // Greedy split starting from the 10-byte header: a group that would push past
        // MaxPaketBytes closes the current packet first. A group is at most 12 + 16 × 8 = 140
        // bytes, and at 12 bytes each no more than 99 groups share a packet, which stays below
        // MaxGruppen.
        int belegt = 10;
        foreach (var g in gruppen)
        {
            int n = GruppenBytes(g);
            if (aktuell.Count > 0 && belegt + n > MaxPaketBytes)
            {
                ausgabe.Add(PackAmpeln(spieler, aktuell));
                aktuell = new List<AmpelStand>();
                belegt = 10;
            }
            aktuell.Add(g);
            belegt += n;
        }
        if (aktuell.Count > 0) ausgabe.Add(PackAmpeln(spieler, aktuell));
        return ausgabe;
    }

    public static List<byte[]> PackAutosGeteilt(uint spieler, IReadOnlyList<KiAuto> autos)
    {
        var ausgabe = new List<byte[]>();
        var aktuell = new List<KiAuto>();
        int belegt = 14;
        foreach (var a in autos)
        {
            // Estimate of 43 fixed bytes plus the name's UTF-8 length; PackAutos cuts names to 200
            // bytes, so a real packet never exceeds it. A new packet also starts once 16 vehicles
            // are collected.
            int n = 43 + Encoding.UTF8.GetByteCount(a.Datei ?? "");
            if (aktuell.Count > 0 && (belegt + n > MaxPaketBytes || aktuell.Count >= MaxAutos))
            {
                ausgabe.Add(PackAutos(spieler, aktuell));
                aktuell = new List<KiAuto>();
                belegt = 14;
            }
            aktuell.Add(a);
            belegt += n;
        }
        if (aktuell.Count > 0) ausgabe.Add(PackAutos(spieler, aktuell));
        return ausgabe;
    }

    public static bool TryParseAmpeln(byte[] b, out uint spieler, out List<AmpelStand> gruppen)
    {
        spieler = 0; gruppen = new List<AmpelStand>();
        // On a false return after the header, gruppen keeps the groups parsed before the
        // truncation.
        if (b.Length < 10 || BitConverter.ToUInt32(b, 0) != MagicAmpel) return false;
        spieler = BitConverter.ToUInt32(b, 4);
        int n = BitConverter.ToUInt16(b, 8);
        int o = 10;
        for (int i = 0; i < n; i++)
        {
            if (o + 12 > b.Length) return false;
            short gx = BitConverter.ToInt16(b, o), gy = BitConverter.ToInt16(b, o + 2);
            ushort grp = BitConverter.ToUInt16(b, o + 4);
            float zeit = BitConverter.ToSingle(b, o + 6);
            bool laeuft = b[o + 10] != 0;
            var phStatus = b[o + 11];
            bool mitAnf = (phStatus & MitAnforderung) != 0;
            // The low seven bits give the phase count, and the high bit says that an equal number
            // of request values follows; both arrays are length-checked before either is read.
            int pn = phStatus & ~MitAnforderung;
            o += 12;
            if (o + pn * 4 * (mitAnf ? 2 : 1) > b.Length) return false;
            var phasen = new float[pn];
            for (int p = 0; p < pn; p++) { phasen[p] = BitConverter.ToSingle(b, o); o += 4; }
            var anf = Array.Empty<float>();
            if (mitAnf)
            {
                anf = new float[pn];
                for (int p = 0; p < pn; p++) { anf[p] = BitConverter.ToSingle(b, o); o += 4; }
            }
            gruppen.Add(new AmpelStand(gx, gy, grp, zeit, laeuft, phasen, anf));
        }
        return true;
    }

    // ----- Strassenverkehr -----

    public static byte[] PackAutos(uint spieler, IReadOnlyList<KiAuto> autos)
    {
        int n = Math.Min(autos.Count, MaxAutos);
        var namen = new byte[n][];
        int groesse = 14;       // Kopf: Magic, Spieler, Fassung+Anzahl, Sendezeit
        for (int i = 0; i < n; i++)
        {
            var b = Encoding.UTF8.GetBytes(autos[i].Datei ?? "");
            // Names are cut to 200 bytes so their length fits the single length byte.
            if (b.Length > 200) b = b.Take(200).ToArray();
            namen[i] = b;
            groesse += 43 + b.Length;
        }

        var buf = new byte[groesse];
        int o = 0;
        W(buf, ref o, MagicKi);
        W(buf, ref o, spieler);
        // The count is in the low 12 bits and the version in the top 4: 5 vehicles at version 2
        // give 0x2005.
        W(buf, ref o, (ushort)(n | (KiFassung << 12)));
        // Send time is the sender's Environment.TickCount in milliseconds, stored as unsigned.
        W(buf, ref o, (uint)Environment.TickCount);
        for (int i = 0; i < n; i++)
        {
            var a = autos[i];
            // Record layout: a 4-byte number, two 2-byte tile values, three position floats, four
            // Q floats and the speed, then the flag, name-length and colour bytes, 43 bytes before
            // the name.
            W(buf, ref o, a.Nr); W(buf, ref o, a.Gx); W(buf, ref o, a.Gy);
            W(buf, ref o, a.X); W(buf, ref o, a.Y); W(buf, ref o, a.Z);
            W(buf, ref o, a.QX); W(buf, ref o, a.QY); W(buf, ref o, a.QZ); W(buf, ref o, a.QW);
            W(buf, ref o, a.Tempo);
            buf[o++] = (byte)((a.Licht ? 1 : 0) | (a.BlinkL ? 2 : 0) | (a.BlinkR ? 4 : 0) | (a.Bremse ? 8 : 0));
            buf[o++] = (byte)namen[i].Length;
            // Colours outside 0 to 254 go out as 255, which the parser turns back into -1.
            buf[o++] = (byte)(a.Farbe < 0 || a.Farbe > 0xFE ? 255 : a.Farbe);
            namen[i].CopyTo(buf, o);
            o += namen[i].Length;
        }
        return buf;
    }

    public static bool TryParseAutos(byte[] b, out uint spieler, out List<KiAuto> autos)
        => TryParseAutos(b, out spieler, out autos, out _);

    public static bool TryParseAutos(byte[] b, out uint spieler, out List<KiAuto> autos, out uint sendeZeit)
    {
        spieler = 0; autos = new List<KiAuto>(); sendeZeit = 0;
        if (b.Length < 10 || BitConverter.ToUInt32(b, 0) != MagicKi) return false;
        spieler = BitConverter.ToUInt32(b, 4);
        int kf = BitConverter.ToUInt16(b, 8);
        // Version 1 has the 10-byte header; version 2 adds the send time, so records start at 14.
        // Up to 4095 vehicles can be announced.
        int fassung = (kf >> 12) & 0x0F, anzahl = kf & 0x0FFF;
        if (fassung > KiFassung) return false; // von einer neueren Ausgabe — erst ein Update hilft
        int o = 10;
        // Fassung 1 und 2 sind gleich aufgebaut, nur die Kopfzeile ist anders.
        if (fassung >= 2) { if (b.Length < 14) return false; sendeZeit = BitConverter.ToUInt32(b, 10); o = 14; }
        for (int i = 0; i < anzahl; i++)
        {
            // On truncation false is returned, with the vehicles read so far left in autos.
            if (o + 43 > b.Length) return false;
            uint nr = BitConverter.ToUInt32(b, o);
            short gx = BitConverter.ToInt16(b, o + 4), gy = BitConverter.ToInt16(b, o + 6);
            float x = BitConverter.ToSingle(b, o + 8), y = BitConverter.ToSingle(b, o + 12), z = BitConverter.ToSingle(b, o + 16);
            float qx = BitConverter.ToSingle(b, o + 20), qy = BitConverter.ToSingle(b, o + 24), qz = BitConverter.ToSingle(b, o + 28), qw = BitConverter.ToSingle(b, o + 32);
            float tempo = BitConverter.ToSingle(b, o + 36);
            byte fl = b[o + 40]; int namensLaenge = b[o + 41]; int farbe = b[o + 42];
            o += 43;
            if (o + namensLaenge > b.Length) return false;
            string datei = Encoding.UTF8.GetString(b, o, namensLaenge);
            o += namensLaenge;
            // Flag bits 1, 2, 4 and 8 map back to Licht, BlinkL, BlinkR and Bremse, as PackAutos
            // set them.
            autos.Add(new KiAuto(nr, datei, gx, gy, x, y, z, qx, qy, qz, qw, tempo, (fl & 1) != 0, (fl & 2) != 0, (fl & 4) != 0, (fl & 8) != 0, farbe == 255 ? -1 : farbe));
        }
        return true;
    }

    // ----- wer fuehrt -----

    /// <summary>Host ist, wessen Zeitwert am hoechsten ist; liegen zwei innerhalb einer Sekunde, die kleinere ID.
    /// Der bisherige Host behaelt die Fuehrung, solange der neue ihn um nicht mehr als eine Sekunde uebertrifft —
    /// sonst zieht die Ampel bei jedem Beitritt um.</summary>
    public static uint HostWahl(uint eigeneId, float eigeneSek, IReadOnlyList<(uint id, float sek)> andere, uint bisher)
    {
        // The first pass starts with itself as the candidate: another entry more than 1 ahead
        // takes over, and within 1 the smaller id wins. A previous host then keeps the lead unless
        // the winner is more than 1 ahead of it; a previous host that is neither oneself nor in
        // the list is replaced. Example: own id 7 at 100, bisher 7, other (3, 100.8): 3 wins the
        // pass by its smaller id, but 100.8 ≤ 101, so 7 is returned.
        uint host = eigeneId;
        float wert = eigeneSek;
        foreach (var (id, sek) in andere)
        {
            if (sek > wert + 1f || (Math.Abs(sek - wert) <= 1f && id < host))
            {
                host = id;
                wert = sek;
            }
        }
        if (bisher != 0 && bisher != host)
        {
            float vom = (bisher == eigeneId) ? eigeneSek : float.NaN;
            foreach (var (id, sek) in andere) if (id == bisher) vom = sek;
            if (!float.IsNaN(vom) && wert <= vom + 1f) return bisher;
        }
        return host;
    }

    // ----- Schreibhilfen -----

    private static void W(byte[] b, ref int o, uint v) { BitConverter.TryWriteBytes(b.AsSpan(o), v); o += 4; }
    private static void W(byte[] b, ref int o, ushort v) { BitConverter.TryWriteBytes(b.AsSpan(o), v); o += 2; }
    private static void W(byte[] b, ref int o, short v) { BitConverter.TryWriteBytes(b.AsSpan(o), v); o += 2; }
    private static void W(byte[] b, ref int o, float v) { BitConverter.TryWriteBytes(b.AsSpan(o), v); o += 4; }
}
