// Stand-in for the OmsiHook library together with the running OMSI 2 game it reads: the game's
// objects (globals, map, cameras, timetable, vehicles). Their values are kept in memory, so what
// the client writes reads back. A fresh game has its map loaded (no file name, see Verkehr.cs for
// its traffic), no timetable, and a clock that runs; the player sits in a bus with no variables yet.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OmsiHook;

/// <summary>
/// OmsiGlobals builds the texture manager, timetable manager, map, main camera and clock when it is
/// constructed, and PlayerVehicle passes PlayerVehicleIndex, which starts at -1, to Spiel.Fahrzeug.
/// A map object's float variables sit in its PublicVars, at the slot that its model's
/// case-insensitive name table gives. Setting an unknown name appends that name to the table, so
/// every instance of the same model shares the new slot. Reading the name on another instance still
/// gives 0 until that instance's own array has grown past the slot. Text variables and triggers are
/// kept per instance in separate dictionaries, while any float-variable access on an instance built
/// without a model throws InvalidOperationException. The clock adds a stopwatch's elapsed time to
/// the moment last set, so setting one field keeps the others and restarts the stopwatch.
/// </summary>
public struct OmsiPoint
{
    public int x, y;
}

/// <summary>Ein Eintrag der Kachelliste der Karte: Lage der Kachel (bei 0) und ihr Index (bei 12), 16 Bytes.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OmsiMapKachelInfoInternal
{
    public OmsiPoint position;
#pragma warning disable CS0169 // Lücke zwischen Lage und Index
    private int _frei;
#pragma warning restore CS0169
    public int mapKachel;
}

public sealed class OmsiGlobals : OmsiObject
{
    private readonly Spiel _spiel;

    internal OmsiGlobals(Spiel spiel) : base(spiel, 0x10000)
    {
        _spiel = spiel;
        TextureMan = new OmsiTextureMan(spiel);
        TimeTableManager = new OmsiTimeTableMan(spiel);
        Map = new OmsiMap(spiel);
        MainCamera = new OmsiCamera(spiel);
        Time = new OmsiTime();
    }

    public OmsiTextureMan TextureMan { get; }
    public int PlayerVehicleIndex { get; internal set; } = -1;
    public OmsiRoadVehicleInst PlayerVehicle => _spiel.Fahrzeug(PlayerVehicleIndex);
    /// <summary>Die Spieluhr; ein Objekt, Schreiben stellt sie.</summary>
    public OmsiTime Time { get; }
    public OmsiTimeTableMan TimeTableManager { get; }
    public OmsiMap Map { get; }
    public OmsiCamera MainCamera { get; }
    public OmsiTicketPack TicketPack { get; } = new();
    public OmsiHuman[] Humans { get; set; } = Array.Empty<OmsiHuman>();
}

/// <summary>Die Spieluhr: läuft von der Rechnerzeit beim Start an mit; Stellen setzt sie neu.</summary>
public sealed class OmsiTime
{
    private DateTime _gestellt = DateTime.Now;
    private readonly System.Diagnostics.Stopwatch _seither = System.Diagnostics.Stopwatch.StartNew();

    private DateTime Jetzt => _gestellt + _seither.Elapsed;

    private void Stellen(DateTime neu)
    {
        _gestellt = neu;
        _seither.Restart();
    }

    public int Year { get => Jetzt.Year; set => Stellen(Jetzt.AddYears(value - Jetzt.Year)); }
    public byte Month { get => (byte)Jetzt.Month; set => Stellen(Jetzt.AddMonths(value - Jetzt.Month)); }
    public byte Day { get => (byte)Jetzt.Day; set => Stellen(Jetzt.AddDays(value - Jetzt.Day)); }
    public byte Hour { get => (byte)Jetzt.Hour; set => Stellen(Jetzt.AddHours(value - Jetzt.Hour)); }
    public byte Minute { get => (byte)Jetzt.Minute; set => Stellen(Jetzt.AddMinutes(value - Jetzt.Minute)); }
    public float Second
    {
        get => Jetzt.Second + Jetzt.Millisecond / 1000f;
        set { var j = Jetzt; Stellen(j.AddTicks(-(j.Ticks % TimeSpan.TicksPerMinute)).AddSeconds(value)); }
    }
}

public sealed class OmsiTextureMan : OmsiObject
{
    internal OmsiTextureMan(Spiel spiel) : base(spiel, 0x1000) => TextureItems = new MemArrayPtr<OmsiTextureItem>(spiel);

    public MemArrayPtr<OmsiTextureItem> TextureItems { get; }
}

public sealed class OmsiTextureItem
{
    public D3DTexture? Texture { get; set; }
    public int size_x { get; set; }
    public int size_y { get; set; }
    public string justfilename { get; set; } = "";
    public string path { get; set; } = "";
}

public sealed class OmsiTicketPack
{
    public OmsiTicket[] tickets { get; set; } = Array.Empty<OmsiTicket>();
}

public sealed class OmsiTicket
{
    public string name { get; set; } = "";
    public float value { get; set; }
    public float propability { get; set; }
}

/// <summary>Ein Mensch im Spiel (Fahrgast); hier zählt, was er zahlen soll und gegeben hat.</summary>
public sealed class OmsiHuman
{
    public float Ticket_Soll { get; set; }
    public int TicketIndex { get; set; }
    public float Ticket_Gegeben { get; set; }
}

// ---- Fahrplan -------------------------------------------------------------

public sealed class OmsiTimeTableMan : OmsiObject
{
    internal OmsiTimeTableMan(Spiel spiel) : base(spiel, 0x1000) { }

    public OmsiTTTrip[] Trips { get; set; } = Array.Empty<OmsiTTTrip>();
    public OmsiTTLine[] Lines { get; set; } = Array.Empty<OmsiTTLine>();
}

public sealed class OmsiTTTrip
{
    public string linie { get; set; } = "";
    public string target { get; set; } = "";
    public string trackName { get; set; } = "";
    public OmsiTTBusstop[] busstops { get; set; } = Array.Empty<OmsiTTBusstop>();
    public OmsiTTProfile[] profiles { get; set; } = Array.Empty<OmsiTTProfile>();
}

public sealed class OmsiTTBusstop
{
    public uint IDCode_real { get; set; }
    public uint IDCode_formal { get; set; }
    public string name { get; set; } = "";
    public string name_zusatz { get; set; } = "";
    public int trackEntry { get; set; }
}

public sealed class OmsiTTProfile
{
    public float time_all { get; set; }
    public OmsiTTStopTime[] stop_times { get; set; } = Array.Empty<OmsiTTStopTime>();
}

public sealed class OmsiTTStopTime
{
    public float dep_time { get; set; }
}

public sealed class OmsiTTLine
{
    public string name { get; set; } = "";
    public OmsiTTTour[] tours { get; set; } = Array.Empty<OmsiTTTour>();
}

public sealed class OmsiTTTour
{
    public string name { get; set; } = "";
    public int[] vehical_indizes { get; set; } = Array.Empty<int>();
    public OmsiTTTourEntry[] entrys { get; set; } = Array.Empty<OmsiTTTourEntry>();
}

public sealed class OmsiTTTourEntry
{
    public int tripIndex { get; set; }
    public int profile { get; set; }
    public float startTime { get; set; }
    public float endTime { get; set; }
}

// ---- Karte und Kameras ------------------------------------------------------

public sealed class OmsiMap : OmsiObject
{
    internal OmsiMap(Spiel spiel) : base(spiel, 0x10000)
    {
        StandardMapCam = new OmsiStandardMapCam(spiel);
        Func_TrafficDensity_Road = new OmsiObject(spiel, 0x1000);
    }

    public bool Loaded { get; set; }
    public string Filename { get; set; } = "";
    public OmsiStandardMapCam StandardMapCam { get; }
    /// <summary>Verkehrsdichte über den Tag (Einträge im Speicher des Spiels).</summary>
    public OmsiObject Func_TrafficDensity_Road { get; }
}

public class OmsiMapCam : OmsiObject
{
    internal OmsiMapCam(Spiel spiel) : base(spiel, 0x1000) { }
}

public sealed class OmsiStandardMapCam : OmsiMapCam
{
    internal OmsiStandardMapCam(Spiel spiel) : base(spiel) { }

    public OmsiPoint centerKachel { get; set; }
}

public sealed class OmsiCameraSettings : OmsiObject
{
    internal OmsiCameraSettings(Spiel spiel) : base(spiel, 0x1000) { }
}

public sealed class OmsiCamera : OmsiObject
{
    internal OmsiCamera(Spiel spiel) : base(spiel, 0x1000) { }

    /// <summary>Blickrichtung, wie zuletzt gesetzt.</summary>
    public float Angle_HDG { get; set; }
    /// <summary>Blickrichtung, die das Spiel selbst der Kamera gibt.</summary>
    public float Angle_HDG_Norm { get; set; }
    /// <summary>Blickrichtung, mit der gezeichnet wird: die gesetzte.</summary>
    public float Angle_HDG_Render => Angle_HDG;
    public D3DVector Pos { get; set; }
    public D3DVector Cam_Pos { get; set; }
    public D3DVector Cam_CenterPoint { get; set; }
    public D3DVector CenterPoint_Global { get; set; }
    public bool CenterPoint_Global_OK { get; set; }
    public D3DMatrix MatView { get; set; } = D3DMatrix.Einheit;
    public D3DMatrix MatProj { get; set; } = D3DMatrix.Einheit;
    public float Ratio { get; set; }
    public float Sichtwinkel { get; set; }
}

// ---- Objekte und Fahrzeuge --------------------------------------------------

/// <summary>Namen der Variablen einer Bauart und ihr Platz in PublicVars.</summary>
public sealed class OmsiVarStrings
{
    public Dictionary<string, int> IndexDictionary { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Bauart eines Objekts auf der Karte.</summary>
public class OmsiComplMapObj : OmsiObject
{
    internal OmsiComplMapObj(Spiel spiel) : base(spiel, 0x1000) { }

    public OmsiVarStrings VarStrings { get; } = new();
}

/// <summary>Bauart eines Straßenfahrzeugs.</summary>
public sealed class OmsiRoadVehicle : OmsiComplMapObj
{
    internal OmsiRoadVehicle(Spiel spiel) : base(spiel) => PassengerCabin = new OmsiPassengerCabin(spiel);

    public string FileName { get; set; } = "";
    public OmsiHOF[] Hoefe { get; set; } = Array.Empty<OmsiHOF>();
    public int CTC_FarbSchema { get; set; }
    public OmsiPassengerCabin PassengerCabin { get; }
}

public sealed class OmsiPassengerCabin : OmsiObject
{
    internal OmsiPassengerCabin(Spiel spiel) : base(spiel, 0x1000) => Seats = new MemArrayPtr<D3DVector>(spiel);

    /// <summary>Sitzplätze, je mit ihrer Lage im Wagen.</summary>
    public MemArrayPtr<D3DVector> Seats { get; }
}

public sealed class OmsiHOF
{
    public string Name { get; set; } = "";
    public OmsiHOFTarget[] Targets { get; set; } = Array.Empty<OmsiHOFTarget>();
}

public sealed class OmsiHOFTarget
{
    public string name { get; set; } = "";
    public string endstelle { get; set; } = "";
    public int nummer { get; set; }
    public string[] strings { get; set; } = Array.Empty<string>();
}

public struct OmsiScriptTexture
{
    /// <summary>Adresse der Textur im Spiel.</summary>
    public IntPtr tex;
}

public sealed class OmsiComplObjInst : OmsiObject
{
    internal OmsiComplObjInst(Spiel spiel) : base(spiel, 0x10000) => ScriptTextures = new MemArrayPtr<OmsiScriptTexture>(spiel);

    public MemArrayPtr<OmsiScriptTexture> ScriptTextures { get; }
    /// <summary>Bitte ans Spiel, die Lackierung neu zu berechnen.</summary>
    public bool RefreshSkins_Calc { get; set; }
}

/// <summary>Ein Objekt auf der Karte mit seinen Variablen. Eine Variable, die es noch nicht gibt,
/// liest sich als 0 (Text: leer) und entsteht beim ersten Setzen.</summary>
public class OmsiComplMapObjInst : OmsiObject
{
    private readonly OmsiComplMapObj? _bauart;
    private readonly Dictionary<string, string> _texte = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _ausloeser = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="bauart">Null ergibt einen leeren Platz (IsNull).</param>
    internal OmsiComplMapObjInst(Spiel spiel, OmsiComplMapObj? bauart) : base(spiel, bauart != null ? 0x10000 : 0)
    {
        _bauart = bauart;
        ComplObjInst = new OmsiComplObjInst(spiel);
        PublicVars = new MemArrayPtr<float>(spiel);
    }

    internal OmsiComplMapObj? Bauart => _bauart;

    public OmsiComplObjInst ComplObjInst { get; }
    public float FarbSchema { get; set; }
    public MemArrayPtr<float> PublicVars { get; }

    public float GetVariable(string name)
    {
        lock (PublicVars)
        {
            return Namen.TryGetValue(name, out var i) && i < PublicVars.Count ? PublicVars[i] : 0f;
        }
    }

    public void SetVariable(string name, float value)
    {
        lock (PublicVars)
        {
            var namen = Namen;
            if (!namen.TryGetValue(name, out var i))
            {
                i = namen.Count;
                namen[name] = i;
            }
            while (PublicVars.Count <= i) PublicVars.Anhaengen(0f);
            PublicVars[i] = value;
        }
    }

    public string GetStringVariable(string name)
    {
        lock (_texte) return _texte.TryGetValue(name, out var wert) ? wert : "";
    }

    public void SetStringVariable(string name, string value)
    {
        lock (_texte) _texte[name] = value ?? "";
    }

    /// <summary>Löst einen Auslöser des Fahrzeugskripts aus (oder nimmt ihn zurück).</summary>
    public void SetTrigger(string name, bool value)
    {
        lock (_ausloeser) _ausloeser[name] = value;
    }

    private Dictionary<string, int> Namen =>
        (_bauart ?? throw new InvalidOperationException("Auf diesem Platz steht kein Objekt.")).VarStrings.IndexDictionary;
}

/// <summary>Ein Straßenfahrzeug im Spiel.</summary>
public sealed class OmsiRoadVehicleInst : OmsiComplMapObjInst
{
    internal OmsiRoadVehicleInst(Spiel spiel, OmsiRoadVehicle? bauart) : base(spiel, bauart)
    {
        if (bauart == null) return;
        Camera_Driver = new OmsiCamera(spiel);
        Cameras_Driver = new[] { Camera_Driver };
        VehicleCam = new OmsiCamera(spiel);
        TrainCam = new OmsiCamera(spiel);
        VehicleAIRCam = new OmsiCamera(spiel);
    }

    public OmsiRoadVehicle? RoadVehicle => (OmsiRoadVehicle?)Bauart;

    // Ort und Lage
    public D3DVector Position { get; set; }
    public D3DXQuaternion Rotation { get; set; } = new() { w = 1 };
    /// <summary>Lage als Matrix: Drehung, dann der Ort.</summary>
    public D3DMatrix AbsPosition_ThreadFree => D3DMatrix.Aus(Rotation, Position);
    public int Kachel { get; set; }
    public OmsiPoint MyKachelPnt { get; set; }
    public OmsiPoint CenterKachel { get; set; }
    public float Groundspeed { get; set; }
    public bool Visible_Logical { get; set; } = true;
    public bool Visible_Logical_RenderThread { get; set; } = true;

    // Kameras
    public OmsiCamera? Camera_Driver { get; }
    public OmsiCamera[] Cameras_Driver { get; } = Array.Empty<OmsiCamera>();
    public OmsiCamera? VehicleCam { get; }
    public OmsiCamera? TrainCam { get; }
    public OmsiCamera? VehicleAIRCam { get; }
    public OmsiCamera[] Passengers { get; set; } = Array.Empty<OmsiCamera>();
    public int PassengerCount => Passengers.Length;

    // KI und Fahrplan
    public bool PAI { get; set; }
    public float AI_Blinker_L { get; set; }
    public float AI_Blinker_R { get; set; }
    public float AI_BrakeLight { get; set; }
    public float AI_Licht { get; set; }
    public float AI_Engine { get; set; }
    public bool AI_Scheduled_Info_Valid { get; set; }
    public int AI_Scheduled_Line { get; set; } = -1;
    public int AI_Scheduled_Tour { get; set; } = -1;
    public int AI_Scheduled_TourEntry { get; set; } = -1;
    public int AI_Scheduled_Trip { get; set; } = -1;
    public int AI_Scheduled_StartDay { get; set; } = -1;
    public bool AI_Scheduled_NewTerminusSet { get; set; }
    public int AI_Scheduled_Delay { get; set; }
    public int AI_Scheduled_NextBusstop { get; set; } = -1;
    public float AI_Scheduled_NextBusstopDist { get; set; }
    public uint AI_Scheduled_NextBusstopIDCode { get; set; }
    public string AI_Scheduled_NextBusstopName { get; set; } = "";
    public float AI_Scheduled_NextBusstopTime { get; set; }
    public int AI_Scheduled_Target_Index { get; set; } = -1;
    public int MyHOF { get; set; }
    public int Target_Index_Int { get; set; } = -1;
    public string Target_Int_String { get; set; } = "";

    // Zustand
    public float Debug { get; set; }
    public float Dirt { get; set; }
    public float CabinAir_Temp { get; set; }
    public float Bew_A_Sld_Faktor { get; set; }
    public bool Bew_Crash { get; set; }
    public int Bew_Ruppig_Counter { get; set; }

    // Fahrgäste und Fahrkarten
    public int Humans_Count { get; set; }
    public int Ticket_Passenger { get; set; } = -1;
    public float Ticket_Give { get; set; }
    public OmsiTicket[] Ticket_Items { get; set; } = Array.Empty<OmsiTicket>();
}
