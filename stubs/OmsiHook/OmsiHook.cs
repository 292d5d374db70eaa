// Stand-in for the OmsiHook library together with the running OMSI 2 game it reads (a host
// program that is not rebuilt here). The "game" lives in memory inside this process: attaching
// succeeds at once and takes the process named Omsi (the one the client's check found) as the
// game's process, the player's bus (Vehicles\MAN_NL_NG\MAN_EN92_main.bus) sits at index 0, every
// vehicle carries its loaded textures (a repaint texture under Texture\Werbung, a script texture
// for the matrix), the map's traffic runs (Verkehr.cs), the weather follows the clock (Wetter.cs),
// and whatever the client writes reads back.
// Only the types and members the client uses exist.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace OmsiHook;

/// <summary>Zugang zum laufenden Spiel.</summary>
public class OmsiHook : IDisposable
{
    private Spiel? _spiel;
    private Process? _prozess;

    /// <summary>Die Spielwerte; erst nach dem Anhängen lesbar.</summary>
    public OmsiGlobals Globals => Angehaengt().Globals;

    /// <summary>Der Prozess des Spiels: der Prozess namens Omsi (ohne ihn dieser). Null vor dem Anhängen.</summary>
    public Process? OmsiProcess => _prozess;

    public OmsiRemoteMethods RemoteMethods { get; } = new();

    /// <summary>Hängt sich an das Spiel; mit <paramref name="initialiseRemoteMethods"/> auch die entfernten Methoden.</summary>
    public Task AttachToOMSI(bool initialiseRemoteMethods)
    {
        _spiel = Spiel.Laufend;
        _prozess = Process.GetProcessesByName("Omsi").FirstOrDefault() ?? Process.GetCurrentProcess();
        if (initialiseRemoteMethods) RemoteMethods.Verbinden(_spiel);
        return Task.CompletedTask;
    }

    /// <summary>Fahrzeug an einem Platz der Fahrzeugliste; ein leerer Platz liefert ein Objekt mit IsNull.</summary>
    public OmsiRoadVehicleInst GetRoadVehicleInst(int index) => Angehaengt().Fahrzeug(index);

    /// <summary>Ein noch leeres Texturobjekt, das mit CreateFromExisting an eine Spieltextur gebunden wird.</summary>
    public D3DTexture CreateTextureObject() => new(Angehaengt());

    public void Dispose()
    {
        RemoteMethods.Dispose();
        _spiel = null;
        _prozess = null;
    }

    private Spiel Angehaengt() => _spiel ?? throw new InvalidOperationException("Nicht an OMSI angehängt.");
}

/// <summary>Die Methoden, die im Spiel selbst laufen (dort über ein Plugin).</summary>
public sealed class OmsiRemoteMethods : IDisposable
{
    private bool _d3d;
    private Spiel? _spiel;

    public bool IsInitialised { get; private set; }

    /// <summary>Hängt sich an die Grafik des Spiels; geht nur bei verbundenen entfernten Methoden.</summary>
    public bool OmsiHookD3D()
    {
        if (!IsInitialised) throw new InvalidOperationException("Die entfernten Methoden sind nicht verbunden.");
        _d3d = true;
        return _d3d;
    }

    /// <summary>Setzt ein Fahrzeug aus der Datei <paramref name="path"/> (relativ zum OMSI-Ordner) ins Spiel
    /// und gibt seinen Platz in der Fahrzeugliste; geht nur bei verbundenen entfernten Methoden.</summary>
    public Task<int> PlaceVehicle(string path)
    {
        if (!IsInitialised || _spiel == null) throw new InvalidOperationException("Die entfernten Methoden sind nicht verbunden.");
        return Task.FromResult(_spiel.Einsetzen(new OmsiRoadVehicle(_spiel) { FileName = path }));
    }

    public void Dispose()
    {
        IsInitialised = false;
        _d3d = false;
        _spiel = null;
    }

    internal void Verbinden(Spiel spiel)
    {
        _spiel = spiel;
        IsInitialised = true;
    }
}

/// <summary>Gemeinsame Wurzel der Spielobjekte: jedes liegt an einer Adresse im Speicher des Spiels.</summary>
public class OmsiObject
{
    /// <param name="groesse">Bytes, die das Objekt im Speicher belegt; 0 ergibt ein leeres Objekt (Adresse 0).</param>
    internal OmsiObject(Spiel spiel, int groesse)
    {
        Memory = spiel.Speicher;
        Address = groesse > 0 ? spiel.Reservieren(groesse) : 0;
    }

    public int Address { get; }
    public OmsiMemory Memory { get; }
    public bool IsNull => Address == 0;
}

/// <summary>Ein Feld von Werten im Spiel, über den Index les- und schreibbar.</summary>
public sealed class MemArrayPtr<T> : OmsiObject
{
    private readonly List<T> _werte = new();

    internal MemArrayPtr(Spiel spiel) : base(spiel, 0x1000) { }

    public int Count
    {
        get { lock (_werte) return _werte.Count; }
    }

    public T this[int index]
    {
        get { lock (_werte) return _werte[index]; }
        set { lock (_werte) _werte[index] = value; }
    }

    internal int Anhaengen(T wert)
    {
        lock (_werte)
        {
            _werte.Add(wert);
            return _werte.Count - 1;
        }
    }
}

/// <summary>Wie eine Zeichenkette im Speicher liegt (Bits, kombinierbar).</summary>
[Flags]
public enum OmsiStringFormat
{
    /// <summary>Ein Byte je Zeichen, endet mit 0.</summary>
    Ansi = 0,
    /// <summary>Zwei Bytes je Zeichen (UTF-16).</summary>
    Wide = 1,
    /// <summary>Vor dem Text steht seine Länge in Zeichen (int) statt einer abschließenden 0.</summary>
    LengthPrefixed = 2,
    /// <summary>An der Adresse steht ein Zeiger auf den Text.</summary>
    Indirect = 4,
}

/// <summary>Der Speicher des Spiels: Bytes nach Adresse, in Seiten zu 4 KiB; nie Geschriebenes liest sich als 0.</summary>
public sealed class OmsiMemory
{
    private const int SeitenGroesse = 4096;
    private const int HoechstZeichen = 32768;
    private readonly Dictionary<uint, byte[]> _seiten = new();

    internal OmsiMemory() { }

    public T ReadMemory<T>(int address) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        ReadMemory(address, bytes.Length, bytes);
        var halt = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { return Marshal.PtrToStructure<T>(halt.AddrOfPinnedObject()); }
        finally { halt.Free(); }
    }

    /// <summary>Liest <paramref name="length"/> Bytes ab <paramref name="address"/> in <paramref name="buffer"/>.</summary>
    public void ReadMemory(int address, int length, byte[] buffer)
    {
        if (length < 0 || length > buffer.Length) throw new ArgumentOutOfRangeException(nameof(length));
        Kopieren(address, buffer, length, schreiben: false);
    }

    public void WriteMemory<T>(int address, T value) where T : struct
    {
        var bytes = new byte[Marshal.SizeOf<T>()];
        var halt = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(value, halt.AddrOfPinnedObject(), false); }
        finally { halt.Free(); }
        Kopieren(address, bytes, bytes.Length, schreiben: true);
    }

    public string ReadMemoryString(int address, OmsiStringFormat format)
    {
        if ((format & OmsiStringFormat.Indirect) != 0)
        {
            address = ReadMemory<int>(address);
            if (address == 0) return "";
        }
        var breite = (format & OmsiStringFormat.Wide) != 0 ? 2 : 1;
        byte[] bytes;
        if ((format & OmsiStringFormat.LengthPrefixed) != 0)
        {
            var zeichen = Math.Min(Math.Max(ReadMemory<int>(address), 0), HoechstZeichen);
            bytes = new byte[zeichen * breite];
            ReadMemory(address + 4, bytes.Length, bytes);
        }
        else
        {
            // Zeichen für Zeichen bis zur abschließenden 0.
            var gelesen = new List<byte>();
            var zeichen = new byte[breite];
            for (var i = 0; i < HoechstZeichen; i++)
            {
                ReadMemory(address + i * breite, breite, zeichen);
                if (zeichen[0] == 0 && zeichen[breite - 1] == 0) break;
                gelesen.AddRange(zeichen);
            }
            bytes = gelesen.ToArray();
        }
        if (breite == 2) return Encoding.Unicode.GetString(bytes);
        var text = new char[bytes.Length];
        for (var i = 0; i < bytes.Length; i++) text[i] = (char)bytes[i];
        return new string(text);
    }

    public string ReadMemoryString(int address, bool wide, bool lengthPrefixed, bool indirect) =>
        ReadMemoryString(address,
            (wide ? OmsiStringFormat.Wide : 0)
            | (lengthPrefixed ? OmsiStringFormat.LengthPrefixed : 0)
            | (indirect ? OmsiStringFormat.Indirect : 0));

    private void Kopieren(int address, byte[] puffer, int laenge, bool schreiben)
    {
        lock (_seiten)
        {
            var erledigt = 0;
            while (erledigt < laenge)
            {
                var adresse = unchecked((uint)address + (uint)erledigt);
                var seite = adresse / SeitenGroesse;
                var versatz = (int)(adresse % SeitenGroesse);
                var stueck = Math.Min(SeitenGroesse - versatz, laenge - erledigt);
                if (!_seiten.TryGetValue(seite, out var bytes) && schreiben)
                    _seiten[seite] = bytes = new byte[SeitenGroesse];
                if (schreiben) Buffer.BlockCopy(puffer, erledigt, bytes!, versatz, stueck);
                else if (bytes != null) Buffer.BlockCopy(bytes, versatz, puffer, erledigt, stueck);
                else Array.Clear(puffer, erledigt, stueck);
                erledigt += stueck;
            }
        }
    }
}

/// <summary>Das laufende Spiel: eines je Rechner, hier eines je Prozess.</summary>
internal sealed class Spiel
{
    private static readonly object StartSperre = new();
    private static Spiel? _laufend;

    private readonly List<OmsiRoadVehicleInst> _fahrzeuge = new();
    private readonly Dictionary<uint, D3DTexture> _texturen = new();
    private uint _naechsteAdresse = 0x08000000;

    private Spiel()
    {
        Globals = new OmsiGlobals(this);
        // Der Spieler sitzt in seinem Bus.
        Globals.PlayerVehicleIndex = Einsetzen(new OmsiRoadVehicle(this) { FileName = @"Vehicles\MAN_NL_NG\MAN_EN92_main.bus" });
        // Die Karte ist geladen, ihr Verkehr läuft.
        Globals.Map.Loaded = true;
        Strassenverkehr = new Verkehr(this, Globals.Map);
        Wetterlage = new Wetter(this);
    }

    internal Verkehr Strassenverkehr { get; }
    internal Wetter Wetterlage { get; }

    internal static Spiel Laufend
    {
        get { lock (StartSperre) return _laufend ??= new Spiel(); }
    }

    internal OmsiMemory Speicher { get; } = new();
    internal OmsiGlobals Globals { get; }

    /// <summary>Belegt Speicher für ein Objekt und gibt seine Adresse (auf 4 KiB ausgerichtet).</summary>
    internal int Reservieren(int groesse)
    {
        lock (_fahrzeuge)
        {
            var adresse = _naechsteAdresse;
            _naechsteAdresse += (uint)(groesse + 0xFFF) & ~0xFFFu;
            return (int)adresse;
        }
    }

    /// <summary>Setzt ein Fahrzeug dieser Bauart ins Spiel und gibt seinen Platz in der Fahrzeugliste.</summary>
    internal int Einsetzen(OmsiRoadVehicle bauart)
    {
        var fahrzeug = new OmsiRoadVehicleInst(this, bauart);
        TexturenLaden(fahrzeug, bauart.FileName);
        lock (_fahrzeuge)
        {
            _fahrzeuge.Add(fahrzeug);
            return _fahrzeuge.Count - 1;
        }
    }

    internal OmsiRoadVehicleInst Fahrzeug(int index)
    {
        lock (_fahrzeuge)
        {
            if (index >= 0 && index < _fahrzeuge.Count) return _fahrzeuge[index];
        }
        return new OmsiRoadVehicleInst(this, null);
    }

    /// <summary>Lädt die Texturen eines Fahrzeugs aus dem Ordner seiner Datei: den Lack (ein Repaint
    /// unter Texture\Werbung, in der Texturliste) und die Matrix (eine Skripttextur).</summary>
    private void TexturenLaden(OmsiRoadVehicleInst fahrzeug, string datei)
    {
        var schnitt = datei.LastIndexOfAny(new[] { '\\', '/' });
        if (schnitt < 0) return;
        var name = datei.Substring(schnitt + 1);
        var punkt = name.LastIndexOf('.');
        var lack = (punkt > 0 ? name.Substring(0, punkt) : name) + ".dds";
        var textur = Laden(512, 512);
        Globals.TextureMan.TextureItems.Anhaengen(new OmsiTextureItem
        {
            Texture = textur, size_x = 512, size_y = 512, justfilename = lack,
            path = datei.Substring(0, schnitt) + @"\Texture\Werbung\" + lack,
        });
        fahrzeug.ComplObjInst.ScriptTextures.Anhaengen(new OmsiScriptTexture { tex = (IntPtr)Laden(256, 32).TextureAddress });
    }

    /// <summary>Eine geladene Textur dieser Größe an einer eigenen Adresse.</summary>
    private D3DTexture Laden(uint breite, uint hoehe)
    {
        var textur = new D3DTexture(this, (uint)Reservieren((int)(breite * hoehe * 4)), breite, hoehe);
        lock (_texturen) _texturen[textur.TextureAddress] = textur;
        return textur;
    }

    /// <summary>Die geladene Textur an einer Adresse, falls das Spiel eine solche hat.</summary>
    internal D3DTexture? Textur(uint adresse)
    {
        lock (_texturen) return _texturen.TryGetValue(adresse, out var textur) ? textur : null;
    }
}
