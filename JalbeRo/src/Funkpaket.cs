namespace JalbeRo;

/// <summary>
/// Ein Block Sprache auf dem Draht, "OMPV": Kennung (4), Absender (4), Weg (1), frei (1),
/// Laenge der Daten (2), Folge (4), Ziel (4), dann die mu-law-Daten. Byte-Reihenfolge wie
/// BitConverter, so wie die anderen Pakete des <see cref="ServerLink"/>.
/// </summary>
public sealed class Funkpaket
{
    private const uint Kennung = 0x56504D4Fu; // "OMPV"
    private const int Kopf = 20;

    public uint Absender { get; }
    public Funkweg Weg { get; }
    public int Folge { get; }
    /// <summary>Empfaenger bei <see cref="Funkweg.Direkt"/>, sonst 0.</summary>
    public uint Ziel { get; }
    public byte[] Daten { get; }

    public Funkpaket(uint absender, Funkweg weg, int folge, uint ziel, byte[] daten)
    {
        Absender = absender;
        Weg = weg;
        Folge = folge;
        Ziel = ziel;
        Daten = daten;
    }

    public byte[] Bytes()
    {
        var b = new byte[Kopf + Daten.Length];
        BitConverter.TryWriteBytes(b.AsSpan(0), Kennung);
        BitConverter.TryWriteBytes(b.AsSpan(4), Absender);
        b[8] = (byte)Weg;
        BitConverter.TryWriteBytes(b.AsSpan(10), (ushort)Daten.Length);
        BitConverter.TryWriteBytes(b.AsSpan(12), Folge);
        BitConverter.TryWriteBytes(b.AsSpan(16), Ziel);
        Buffer.BlockCopy(Daten, 0, b, Kopf, Daten.Length);
        return b;
    }

    /// <summary>Liest die ersten len Bytes; false bei fremder Kennung, unbekanntem Weg oder einer
    /// Laenge, die mehr verspricht, als da ist.</summary>
    public static bool Lesen(byte[] b, int len, out Funkpaket p)
    {
        p = null!;
        if (b == null || len < Kopf || len > b.Length || BitConverter.ToUInt32(b, 0) != Kennung) return false;
        var weg = (Funkweg)b[8];
        if (!Enum.IsDefined(typeof(Funkweg), weg)) return false;
        int n = BitConverter.ToUInt16(b, 10);
        if (Kopf + n > len) return false;
        var daten = new byte[n];
        Buffer.BlockCopy(b, Kopf, daten, 0, n);
        p = new Funkpaket(BitConverter.ToUInt32(b, 4), weg, BitConverter.ToInt32(b, 12), BitConverter.ToUInt32(b, 16), daten);
        return true;
    }
}
