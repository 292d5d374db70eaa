// Stand-in for the OmsiHook library together with the running OMSI 2 game it reads: the Direct3D
// value types and the texture object. Textures here are the game's loaded textures in memory.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace OmsiHook;

public struct D3DVector
{
    public float x, y, z;
}

public struct D3DXQuaternion
{
    public float x, y, z, w;
}

/// <summary>4×4-Matrix in Direct3D-Reihenfolge (Zeilen; die vierte Zeile trägt die Verschiebung).</summary>
public struct D3DMatrix
{
    public float _00, _01, _02, _03;
    public float _10, _11, _12, _13;
    public float _20, _21, _22, _23;
    public float _30, _31, _32, _33;

    public D3DVector Position => new() { x = _30, y = _31, z = _32 };

    internal static D3DMatrix Einheit => new() { _00 = 1, _11 = 1, _22 = 1, _33 = 1 };

    /// <summary>Drehung aus dem Quaternion, dann Verschiebung an den Ort.</summary>
    internal static D3DMatrix Aus(D3DXQuaternion q, D3DVector ort) => new()
    {
        _00 = 1 - 2 * (q.y * q.y + q.z * q.z), _01 = 2 * (q.x * q.y + q.z * q.w), _02 = 2 * (q.x * q.z - q.y * q.w),
        _10 = 2 * (q.x * q.y - q.z * q.w), _11 = 1 - 2 * (q.x * q.x + q.z * q.z), _12 = 2 * (q.y * q.z + q.x * q.w),
        _20 = 2 * (q.x * q.z + q.y * q.w), _21 = 2 * (q.y * q.z - q.x * q.w), _22 = 1 - 2 * (q.x * q.x + q.y * q.y),
        _30 = ort.x, _31 = ort.y, _32 = ort.z, _33 = 1,
    };
}

/// <summary>Eine Textur des Spiels. Ein mit CreateTextureObject gemachtes Objekt ist leer, bis
/// CreateFromExisting es an eine geladene Textur des Spiels bindet; UpdateTexture schreibt dann deren Bild.</summary>
public sealed class D3DTexture : IDisposable
{
    private readonly Spiel _spiel;
    private D3DTexture? _quelle;

    internal D3DTexture(Spiel spiel) => _spiel = spiel;

    /// <summary>Eine vom Spiel geladene Textur an <paramref name="adresse"/>.</summary>
    internal D3DTexture(Spiel spiel, uint adresse, uint breite, uint hoehe) : this(spiel)
    {
        TextureAddress = adresse;
        Width = breite;
        Height = hoehe;
    }

    public uint Width { get; private set; }
    public uint Height { get; private set; }
    public bool IsValid => TextureAddress != 0;
    public uint TextureAddress { get; private set; }

    /// <summary>Das Bild (Stufe 0), wie zuletzt geschrieben.</summary>
    internal byte[] Pixel { get; private set; } = Array.Empty<byte>();

    /// <summary>Bindet dieses Objekt an die geladene Textur an <paramref name="address"/>; ohne eine solche bleibt es ungültig.</summary>
    public Task CreateFromExisting(uint address, bool initialiseForWriting)
    {
        _quelle = _spiel.Textur(address);
        Width = _quelle?.Width ?? 0;
        Height = _quelle?.Height ?? 0;
        TextureAddress = _quelle != null ? address : 0;
        return Task.CompletedTask;
    }

    /// <summary>Schreibt das ganze Bild (Stufe 0) der Textur neu.</summary>
    public Task UpdateTexture<T>(T[] data, (int x, int y, int breite, int hoehe)? bereich, int level) where T : struct
    {
        if (!IsValid) throw new InvalidOperationException("Die Textur ist an keine Spieltextur gebunden.");
        if (bereich != null) throw new NotSupportedException("Nur das ganze Bild wird geschrieben.");
        if (level != 0) throw new ArgumentOutOfRangeException(nameof(level), "Die Textur hat nur Stufe 0.");
        var bytes = new byte[data.Length * Marshal.SizeOf<T>()];
        var halt = GCHandle.Alloc(data, GCHandleType.Pinned);
        try { Marshal.Copy(halt.AddrOfPinnedObject(), bytes, 0, bytes.Length); }
        finally { halt.Free(); }
        (_quelle ?? this).Pixel = bytes;
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _quelle = null;
        TextureAddress = 0;
        Width = Height = 0;
    }
}
