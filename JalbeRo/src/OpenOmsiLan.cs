/*
 * Builds what one bus sends to OpenOMSI over the LAN: the text lines HELLO, INFO and BYE, and a
 * binary state frame. AusBusState turns a BusState (tile indices, local coordinates, quaternion
 * rotation, raw inputs) into an OpenOmsiLanBus. Zustand then packs that bus field by field into
 * OpenOmsiBits, which appends bits low bit first behind a six-byte header. The order and widths of
 * the Put calls in Zustand are the wire layout, so changing any one shifts every later field.
 * Pedalschaetzer separately estimates gas and brake from speed history and the brake light,
 * smoothed over about 300 ms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Bitweises Schreiben: die Bits reihen sich hinter den Kopf aneinander, Mehrbit-Werte laufen
/// mit ihrem niederwertigen Bit voraus, negative Werte sind schlicht die niederen Bits ihres Zweierkomplements.
/// </summary>
public sealed class OpenOmsiBits
{
    /// <summary>
    /// Holds the header and then every finished byte; _acc keeps the bits not yet filling a byte
    /// and _n counts them.
    /// </summary>
    private readonly List<byte> _buf;
    private ulong _acc;
    private int _n;

    /// <summary>
    /// The header is copied first, so the first packed bit lands in the byte right after it.
    /// </summary>
    public OpenOmsiBits(byte[] kopf) => _buf = [.. kopf];

    public void Put(ulong v, int bits)
    {
        // Masking to the width keeps only the low bits, which is how negative two's complement
        // values end up on the wire.
        v &= (1UL << bits) - 1;
        // New bits go above the pending ones: Put(1,1) then Put(2,2) gives _acc 0b101 with _n 3.
        _acc |= v << _n;
        _n += bits;
        // Flushes each full byte, lowest first, so multi-byte values come out little-endian.
        while (_n >= 8) { _buf.Add((byte)_acc); _acc >>= 8; _n -= 8; }
    }

    /// <summary>Bis <paramref name="bits"/> Bit vorzeichenbehaftet im Zweierkomplement, ausserhalb begrenzt.</summary>
    public void PutSigned(long v, int bits)
    {
        // For 12 bits max is 2047 and the range is -2048…2047. Outside values are clamped, not
        // wrapped.
        var max = (1L << (bits - 1)) - 1;
        Put((ulong)Math.Clamp(v, -max - 1, max), bits);
    }

    /// <summary>
    /// Clamps to 0…2^bits−1, so Licht 5 in 2 bits is sent as 3.
    /// </summary>
    public void PutUnsigned(long v, int bits) => Put((ulong)Math.Clamp(v, 0L, (1L << bits) - 1), bits);

    /// <summary>Festkommawert: auf Vielfache von <paramref name="step"/> gerundet, vorzeichenbehaftet.</summary>
    public void PutFixed(double v, double step, int bits) =>
        PutSigned(double.IsFinite(v) ? (long)Math.Clamp(Math.Round(v / step, MidpointRounding.AwayFromZero), long.MinValue, long.MaxValue) : 0, bits);

    /// <summary>0 … 1 über die vollen Bits der Breite hinweg.</summary>
    public void PutUnit(float v, int bits)
    {
        // For 5 bits vmax is 31. Gas 0.5 gives 15.5, which rounds away from zero to 16.
        float vmax = (1 << bits) - 1;
        Put((ulong)(float.IsFinite(v) ? MathF.Round(Math.Clamp(v, 0f, 1f) * vmax, MidpointRounding.AwayFromZero) : 0), bits);
    }

    public void PutWinkel(double grad)
    {
        // Brings any finite angle into 0…360, so -90 becomes 270. Non-finite angles count as 0.
        var w = double.IsFinite(grad) ? ((grad % 360) + 360) % 360 : 0;
        // Scales a full turn to 65536 steps, so 270 becomes 49152. The modulo turns a value that
        // rounds up to 65536 back into 0.
        Put((ulong)Math.Round(w / 360 * 65536, MidpointRounding.AwayFromZero) % 65536, 16);
    }

    public byte[] Fertig()
    {
        // A partial last byte is padded with zero high bits.
        if (_n > 0) _buf.Add((byte)(_acc));
        return _buf.ToArray();
    }
}

/// <summary>
/// Ein Bus, wie er im LAN an OpenOMSI übertragen wird.
/// </summary>
public sealed class OpenOmsiLanBus
{
    /// <summary>
    /// These strings only travel in the INFO line. The numeric fields below go into the state
    /// frame.
    /// </summary>
    public string Name = "", Bus = "", Lack = "", Linie = "", Ziel = "", Umlauf = "", Hof = "";
    public double X, Y, Z, Kurs;
    public float Nick, Roll, Kmh, Rpm, Gas, Bremse;
    public int Licht, Innen, Blinker;
    public bool Motor, Hupe, Rueckwaerts, BremsLicht;
    public float[] Tueren = [];
    /// <summary>
    /// Positions of trailing sections in world coordinates; Zustand sends at most three.
    /// </summary>
    public (double X, double Y, double Z, double Kurs)[] Hinten = [];
    /// <summary>
    /// Optional pedestrian pose. Its presence is sent as a flag bit ahead of its fields.
    /// </summary>
    public (double X, double Y, double Z, float Kurs, float Gang, float Tempo)? Fuss;
    /// <summary>
    /// AusBusState raises Laenge to 18 when there is a trailing section.
    /// </summary>
    public float Laenge = 12f, Breite = 2.55f;
    /// <summary>Die Lampen des Busses, als 0 … 1 (bis 127 Stück).</summary>
    public float[] Lampen = [];
    /// <summary>
    /// Sent as signed 7-bit multiples of 0.005, so about -0.32…0.315.
    /// </summary>
    public float[] Raeder = [];
    /// <summary>Die Werte des Busses (bis 63 Stück).</summary>
    public float[] Werte = [];
    /// <summary>Die Schalter des Busses (bis 31 Stück).</summary>
    public int[] Schalter = [];
    /// <summary>
    /// Written in INFO as eight hex digits.
    /// </summary>
    public uint Tabelle;
}

/// <summary>Wie die Felder auf dem Draht liegen: jedem Fach seine eigene Breite.</summary>
public static class OpenOmsiLanFormat
{
    public const int Protokoll = 6, Port = 27015, PortBereich = 10;
    /// <summary>
    /// First header byte of every state frame.
    /// </summary>
    private const byte StateMagic = 179;
    private const uint FlagVehicle = 0x01, FlagEngine = 0x02, FlagElectrics = 0x04,
        FlagHorn = 0x08, FlagBrake = 0x10, FlagReverse = 0x20;

    /// <summary>Entfernt Trennzeichen und Steuerzeichen und kürzt auf <paramref name="max"/> Zeichen.</summary>
    public static string Sauber(string s, int max)
    {
        var sb = new StringBuilder();
        // '|' is the field separator of the text lines, so it must not appear inside a field.
        foreach (var c in s ?? "")
            if (c != '|' && !char.IsControl(c)) sb.Append(c);
        var t = sb.ToString().Trim();
        // Trims before cutting, so the result never exceeds max characters.
        return t.Length <= max ? t : t.Substring(0, max);
    }

    /// <summary>
    /// Uses forward slashes, the opposite of OpenOmsiLack.Norm, and applies no length limit.
    /// </summary>
    private static string Pfad(string bus) => (bus ?? "").Trim().Replace('\\', '/');

    /// <summary>Die HELLO-Zeile; mit <paramref name="warten"/> wird "|wait-v1" angehängt.</summary>
    public static string Hello(int proto, string name, string bus, string karte, string datum, double zeit, ulong nonce, bool warten = false) =>
        string.Join('|', "HELLO", proto.ToString(CultureInfo.InvariantCulture), "-", Sauber(name, 32), Pfad(bus),
            Sauber(karte, 260), Sauber(datum, 10), ((zeit % 86400 + 86400) % 86400).ToString("0.00", CultureInfo.InvariantCulture), "", "",
            nonce.ToString("X16", CultureInfo.InvariantCulture), "", "", "-") + (warten ? "|wait-v1" : "");

    /// <summary>
    /// Fields sit at fixed positions. The literal "0.00" and the empty trailing fields keep the
    /// column count. Length is clamped to 0…60 and width to 0…8.
    /// </summary>
    public static string Info(uint id, OpenOmsiLanBus b) =>
        string.Join('|', "INFO", id.ToString(CultureInfo.InvariantCulture), Sauber(b.Name, 32), Pfad(b.Bus),
            Sauber(b.Lack, 64), Sauber(b.Linie, 16), Sauber(b.Ziel, 64),
            Math.Clamp(b.Laenge, 0f, 60f).ToString("0.00", CultureInfo.InvariantCulture),
            Math.Clamp(b.Breite, 0f, 8f).ToString("0.00", CultureInfo.InvariantCulture), "0.00",
            b.Tabelle.ToString("X8", CultureInfo.InvariantCulture), Sauber(b.Umlauf, 64), "", "");

    public static string Bye(uint id) => "BYE|" + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Ein Zustandsrahmen: Kopf mit Kennung, Protokoll, Id und Folgenummer, danach die Felder bitweise gepackt.</summary>
    public static byte[] Zustand(uint id, ushort seq, OpenOmsiLanBus b, uint sendMs, int proto = 6, bool neo = false)
    {
        // Auf Zentimeter gerundet, so wie die Position selbst übertragen wird.
        double Gerundet(double z) => double.IsFinite(z) ? Math.Round(z / 0.01, MidpointRounding.AwayFromZero) * 0.01 : 0;
        // The header carries the id in two bytes, so larger ids are clamped to 65535.
        var id16 = (ushort)Math.Min(id, 65535);
        // Header: magic, protocol, then id and sequence number, each low byte first.
        var b_ = new OpenOmsiBits([StateMagic, (byte)proto, (byte)id16, (byte)(id16 >> 8), (byte)seq, (byte)(seq >> 8)]);

        // FlagVehicle and FlagElectrics are always set.
        uint flags = FlagVehicle | (b.Motor ? FlagEngine : 0) | FlagElectrics | (b.Hupe ? FlagHorn : 0) | (b.BremsLicht ? FlagBrake : 0) | (b.Rueckwaerts ? FlagReverse : 0);
        // The flag field width depends on the variant: 10 bits unless neo, then 12 for protocol 10
        // and above, 11 for 9, else 10.
        b_.Put(flags, !neo ? 10 : proto >= 10 ? 12 : proto >= 9 ? 11 : 10);
        // Centimetres in 32 signed bits cover about ±21474 km. Z in 24 bits covers about ±83.9 km.
        b_.PutFixed(b.X, 0.01, 32);
        b_.PutFixed(b.Y, 0.01, 32);
        b_.PutFixed(b.Z, 0.01, 24);
        b_.PutWinkel(b.Kurs);
        // 12 bits at 0.01 degree limit pitch and roll to -20.48…20.47 degrees.
        b_.PutFixed(b.Nick, 0.01, 12);
        b_.PutFixed(b.Roll, 0.01, 12);
        // 14 bits at 0.05 cover -409.6…409.55 km/h.
        b_.PutFixed(b.Kmh, 0.05, 14);
        // A constant zero field that only holds its 11 bits in the layout.
        b_.PutFixed(0, 0.05, 11);
        b_.PutUnsigned(b.Licht, 2);
        b_.PutUnsigned(b.Innen, 2);
        b_.PutUnsigned(b.Blinker, 2);
        // Drehzahl in Fünfern.
        b_.PutUnsigned(float.IsFinite(b.Rpm) ? (long)MathF.Round(b.Rpm / 5f) : 0, 10);
        b_.PutUnit(b.Gas, 5);
        b_.PutUnit(b.Bremse, 5);
        // Eight zero bits held in the layout.
        b_.PutUnsigned(0, 8);
        // Each list is a count followed by its entries, and the count width bounds the list: 7
        // doors fit in 3 bits.
        var tueren = b.Tueren.Take(7).ToArray();
        b_.Put((ulong)tueren.Length, 3);
        // The same doors are sent again at 8 bits near the end of the frame.
        foreach (var v in tueren) b_.PutUnit(v, 4);     // Türen in 16 Stufen
        var radVerschiebungen = b.Raeder.Take(15).ToArray();
        b_.Put((ulong)radVerschiebungen.Length, 4);
        foreach (var v in radVerschiebungen) b_.PutFixed(v, 0.005, 7);
        var anhaenger = b.Hinten.Take(3).ToArray();
        b_.Put((ulong)anhaenger.Length, 2);
        foreach (var hb in anhaenger)
        {
            // Trailer positions are sent relative to the bus position rounded to centimetres, the
            // same value the frame carries. That way both ends use one reference. 16 bits at 0.01
            // allow ±327 m.
            b_.PutFixed(hb.X - Gerundet(b.X), 0.01, 16); b_.PutFixed(hb.Y - Gerundet(b.Y), 0.01, 16); b_.PutFixed(hb.Z - Gerundet(b.Z), 0.01, 12); b_.PutWinkel(hb.Kurs);
        }
        var primaer = b.Lampen.Take(127).ToArray();
        b_.Put((ulong)primaer.Length, 7);
        // 0.5 becomes 1.5 and rounds to 2.
        foreach (var v in primaer) b_.PutUnit(v, 2);    // Lampen in Vierteln
        var schalter = b.Schalter.Take(31).ToArray();
        b_.Put((ulong)schalter.Length, 5);
        // Step 1 in 4 signed bits gives -8…7.
        foreach (var v in schalter) b_.PutFixed(v, 1, 4);
        var werte = b.Werte.Take(63).ToArray();
        b_.Put((ulong)werte.Length, 6);
        // Each value travels as the 16 bits of a half float.
        foreach (var v in werte) b_.Put(Halb(v), 16);
        if (b.Fuss is { } f)
        {
            b_.Put(1, 1);
            b_.PutFixed(f.X, 0.01, 32); b_.PutFixed(f.Y, 0.01, 32); b_.PutFixed(f.Z, 0.01, 24);
            // Tempo is clamped to 0…12, which fits 9 bits at 0.05 (max 12.75).
            b_.PutWinkel(f.Kurs); b_.PutFixed(float.IsFinite(f.Tempo) ? Math.Clamp(f.Tempo, 0, 12) : 0, 0.05, 9);
            b_.Put(0, 1);
        }
        else b_.Put(0, 1);
        // Constant marker bit, then the 32-bit local send time.
        b_.Put(1, 1);
        b_.Put(sendMs, 32);                              // lokale Sendezeit, Millisekunden
        b_.Put(0UL, 1); b_.Put(1UL, 1);
        foreach (var v in tueren) b_.PutUnit(v, 8);     // Türen fein gestuft
        // Second optional block: the walking direction Gang, or Kurs if Gang is not finite.
        if (b.Fuss is { } fuss)
        {
            b_.Put(1, 1);
            b_.PutWinkel(float.IsFinite(fuss.Gang) ? fuss.Gang : fuss.Kurs);
        }
        else b_.Put(0, 1);
        b_.Put(1, 1);
        b_.Put(0, 1);
        // Pads the last partial byte.
        return b_.Fertig();
    }

    private static ulong Halb(float v) =>
        System.BitConverter.HalfToUInt16Bits(float.IsFinite(v) ? (Half)v : (Half)0f);

    /// <summary>Neigung aus der Quaternion, in Grad: Nick aus asin(2·(w·x − y·z)),
    /// Roll aus atan2(2·(x·y + w·z), 1 − 2·(x² + z²)), beide mit umgekehrtem Vorzeichen.</summary>
    public static (float Nick, float Roll) NeigungAus(float qx, float qy, float qz, float qw)
    {
        // The clamp keeps rounding noise just above 1 from making Asin return NaN.
        var x = Math.Asin(Math.Clamp(2d * (qw * qx - qy * qz), -1d, 1d));
        var n = Math.Atan2(2d * (qx * qy + qw * qz), 1d - 2d * (qx * qx + qz * qz));
        var nick = (float)(-x * 180 / Math.PI);
        var roll = (float)(-n * 180 / Math.PI);
        return (float.IsFinite(nick) ? nick : 0, float.IsFinite(roll) ? roll : 0);
    }

    /// <summary>Quaternion aus Kurs, Nick und Roll in Grad; nicht endliche Winkel zählen als 0.</summary>
    public static (float X, float Y, float Z, float W) QuaternionAus(double kurs, double nick, double roll)
    {
        // Degrees times π/360 gives half-angles in radians, as the quaternion formula needs.
        var z = (double.IsFinite(kurs) ? kurs : 0) * Math.PI / 360;
        var y = -(double.IsFinite(nick) ? nick : 0) * Math.PI / 360;
        var x = -(double.IsFinite(roll) ? roll : 0) * Math.PI / 360;
        var cz = Math.Cos(z); var sz = Math.Sin(z);
        var cy = Math.Cos(y); var sy = Math.Sin(y);
        var cx = Math.Cos(x); var sx = Math.Sin(x);
        return ((float)(cz * sy * cx + sz * cy * sx), (float)(sz * cy * cx - cz * sy * sx),
                (float)(cz * cy * sx - sz * sy * cx), (float)(cz * cy * cx + sz * sy * sx));
    }

    /// <summary>
    /// Yaw from the quaternion, normalized to 0…360 degrees.
    /// </summary>
    public static double KursAus(float qx, float qy, float qz, float qw) =>
        ((Math.Atan2(2d * (qw * qy + qx * qz), 1d - 2d * (qx * qx + qy * qy)) * 180 / Math.PI) % 360 + 360) % 360;

    public static OpenOmsiLanBus AusBusState(BusState s, double kachel, (double X, double Y) ursprung, string bus, string lack)
    {
        var b = new OpenOmsiLanBus
        {
            Name = s.Name ?? "", Bus = bus, Lack = lack, Linie = s.MatrixLinie ?? "", Ziel = s.MatrixTerm1 ?? "",
            Hof = s.HofName ?? "", Umlauf = s.Kurs ?? "",
            X = s.Gx * kachel + s.X + ursprung.X, Y = s.Gy * kachel + s.Z + ursprung.Y, Z = s.Y,
            Kurs = KursAus(s.QX, s.QY, s.QZ, s.QW),
            Nick = NeigungAus(s.QX, s.QY, s.QZ, s.QW).Nick, Roll = NeigungAus(s.QX, s.QY, s.QZ, s.QW).Roll,
            Kmh = s.Speed, Rpm = s.Eng, Motor = s.Eng > 50,
            Hupe = (s.Flags & 2) != 0, BremsLicht = s.BrakePedal > 0.5f, Bremse = s.BrakePedal > 0.5f ? 1 : 0,
            Rueckwaerts = s.ReverseOut > 0.5f,
            Licht = s.Interior > 0.5f ? 3 : s.Headlight > 1.5f ? 2 : s.Headlight > 0.5f ? 1 : 0,
            Innen = (s.Flags & 8) != 0 ? 2 : 0,
            Blinker = s.BlinkerR > 0.5f ? 3 : Math.Abs(s.BlinkerL - 1) < .5f ? 1 : Math.Abs(s.BlinkerL - 2) < .5f ? 2 : 0,
            Tueren = s.Tuer8Gueltig ? [s.Door0, s.Door1, s.Door2, s.Door3, s.Door4, s.Door5, s.Door6]
                : [s.Door0, s.Door1, s.Door2, s.Door3, s.Door4, s.Door5]
        };
        // Flag bit 1 adds one trailing section, built from its own tile indices and quaternion.
        if ((s.Flags & 1) != 0)
        {
            b.Hinten = [(s.TGx * kachel + s.TX + ursprung.X, s.TGy * kachel + s.TZ + ursprung.Y, s.TY, KursAus(s.TQX, s.TQY, s.TQZ, s.TQW))];
            b.Laenge = 18;
        }
        // Only a finite foot X and Z make a pedestrian pose. A missing foot height falls back to
        // the bus height.
        if (s.ZuFuss && float.IsFinite(s.FussX) && float.IsFinite(s.FussZ))
        {
            b.Fuss = ((s.Gx * kachel + s.FussX + ursprung.X), (s.Gy * kachel + s.FussZ + ursprung.Y),
                      float.IsFinite(s.FussY) ? s.FussY : s.Y, s.FussKurs, s.FussGang, s.FussTempo);
        }
        return b;
    }
}

/// <summary>
/// Schätzt Gas- und Bremspedal aus dem Tempoverlauf und dem Bremslicht, geglättet.
/// </summary>
public sealed class Pedalschaetzer
{
    /// <summary>
    /// Accelerations in m/s² that count as full gas and full brake.
    /// </summary>
    private const double Vollgas = 1.3, Vollbremse = 2.5;
    /// <summary>
    /// Recent (time, speed) samples for estimating acceleration.
    /// </summary>
    private readonly Queue<(double T, double V)> _verlauf = new();
    /// <summary>
    /// NaN until the first call, which then counts as a full second.
    /// </summary>
    private double _zuletzt = double.NaN;
    public float Gas { get; private set; }
    public float Bremse { get; private set; }

    public void Takt(double t, double kmh, bool motor, bool bremslicht)
    {
        var v = double.IsFinite(kmh) ? Math.Abs(kmh) / 3.6 : 0;   // m/s
        _verlauf.Enqueue((t, v));
        while (_verlauf.Count > 2 && t - _verlauf.Peek().T > 1.0) _verlauf.Dequeue();
        var (t0, v0) = _verlauf.Peek();
        // Compares against the oldest kept sample only when it is over 0.3 s old. From 0 to 3 m/s
        // over 1 s gives 3 m/s².
        var beschl = t - t0 > 0.3 ? (v - v0) / (t - t0) : 0;       // m/s²
        double gas = 0, brems = 0;
        if (bremslicht)
            brems = Math.Max(0.3, -beschl / Vollbremse);   // lieber zu viel als zu wenig
        else if (beschl < -0.8)
            brems = -beschl / Vollbremse;
        if (motor && !bremslicht)
        {
            // 3 m/s² gives 0.2 + 2.3, which is later clamped to 1. Steady driving above 2 m/s
            // keeps 0.2.
            if (beschl > 0.1) gas = 0.2 + beschl / Vollgas;
            else if (v > 2 && beschl > -0.3) gas = 0.2;
        }
        // Gaps are clamped to 0…1 s, so a stall or a backwards time step cannot overshoot.
        var dt = double.IsNaN(_zuletzt) ? 1 : Math.Clamp(t - _zuletzt, 0, 1);
        _zuletzt = t;
        // At 0.1 s steps each call moves a third of the way toward the target. Gaps of 0.3 s or
        // more jump straight to it.
        var tau = Math.Min(1, dt / 0.3);                // 300 ms Glättung
        Gas = (float)(Gas + (Math.Clamp(gas, 0, 1) - Gas) * tau);
        Bremse = (float)(Bremse + (Math.Clamp(brems, 0, 1) - Bremse) * tau);
    }
}
