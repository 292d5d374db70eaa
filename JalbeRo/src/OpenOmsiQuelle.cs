/*
 * Collects vehicle and game state as JSON in two ways: from UDP datagrams on a loopback port, and,
 * when a game directory is given, by polling a data file that `NeoOmsi` names.
 * `OpenOmsiStand.Lesen` turns each JSON text into a stand, or null if it is not accepted. Both
 * receive threads hand accepted stands to `Annehmen`, which stores the newest one under a lock and
 * carries a stop plan forward across messages of the same trip. Callers read the newest stand and
 * its age through `Letzter`. The static helpers check whether a matching process is running, and
 * skip processes whose command line marks them as the launcher service.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace JalbeRo;

/// <summary>Ein Stand von openOMSI.</summary>
public sealed class OpenOmsiStand
{
    public string Spiel = "";          // "om3","bus","train","metro","tram","ship"
    public string Karte = "";          // Kartenordner
    public string KarteName = "";      // Anzeigename
    public string KartePfad = "";      // absoluter Kartenpfad
    /// <summary>
    /// Numeric fields default to -1 or NaN and text fields to "", so a field the message lacks
    /// keeps a value that means "unknown".
    /// </summary>
    public int    Api = -1;
    public double Uhr = double.NaN;    // Sekunden seit Mitternacht (OMSI-Uhr)
    public int    Jahr = -1, Monat = -1, Tag = -1;
    public bool   Pause;
    public bool   Bus;                 // false: spielfrei — nur Uhr, kein Bus/Fahrt
    public int    PluginV = -1;        // openOMSI-Plugin-Version (v-Feld)
    public string Datei = "";
    public string Wagen = "";
    public int    KachelX, KachelY;
    public bool   KachelBekannt;
    public double LokalX = double.NaN, LokalY = double.NaN, Hoehe = double.NaN;
    public double Kurs = double.NaN, Nick = double.NaN, Roll = double.NaN;
    public double GelenkA = double.NaN, GelenkB = double.NaN;
    public double WeltX = double.NaN, WeltY = double.NaN;
    public double Kmh = double.NaN, Limit = double.NaN;
    public bool   ZuFuss;              // Spieler geht als Passagier auf der Karte
    public double FussX = double.NaN, FussY = double.NaN, FussHoehe = double.NaN;
    public double FussKurs = double.NaN;
    public double FussGang = double.NaN;
    public double FussTempo = double.NaN;
    public bool   Tuer;
    public float[]? Tueren;            // je Tür 0..1
    public bool   Wunsch;
    public string Blinker = "";
    public bool?  Motor, Strom, Hupe;  // null = im Fahrzeug nicht vorhanden
    public double Drehzahl = double.NaN;
    public double Scheinwerfer = double.NaN;
    public double InnenLicht = double.NaN;
    public double Gang = double.NaN;
    public double BremsLicht = double.NaN;
    public double RueckfahrLicht = double.NaN;
    public int    Fahrgaeste = -1;
    public string ZielSchild = "";    // Zielanzeige (Text)
    public double TempAussen = double.NaN, TempInnen = double.NaN; // °C
    public string LinieSchild = "";   // Liniennummeranzeige (Text)
    public double LinieZahl = double.NaN, LinieZusatz = double.NaN; // Nummernwert & -Zusatz
    public int             HofAnzahl = -1; // Ziele an der Haltestelle (Ziel-im-Hof)
    public int[]           HofCodes = Array.Empty<int>(); // deren Kennungen, nach Reihenfolge
    public double Verkauft = double.NaN, Einnahme = double.NaN; // Fahrausweis-Kasse
    public string KasseName = "";          // aktuell gewählter Ticket-Name
    public double KassePreis = double.NaN; // dessen Preis
    public string Fahrzeug = "";
    public string HofDatei = "";
    public bool   Dienst;             // ein Umlauf läuft; die folgenden Felder gehören ihm
    public string Linie = "";
    public string Umlauf = "";
    public string FahrtName = "";
    public string Ziel = "";
    public int Fahrt = -1;
    public int Fahrten = -1;
    public int Halte = -1;
    public double Abfahrt = double.NaN;    // OMSI-Sekunden
    public double Verspaetung = double.NaN;// Sekunden; + hinter dem Plan
    public double Weit = double.NaN;       // m bis zur Haltestelle
    public bool AmHalt;
    public bool Fertig;
    public int HaltNr = -1;
    public string HaltName = "";
    public uint HaltId;
    public double HaltAn = double.NaN, HaltAb = double.NaN;
    public (uint Id, string Name, double X, double Y)[] LanSpieler = Array.Empty<(uint, string, double, double)>();
    public bool LanHostet;
    public bool LanAktiv;
    public int TagImJahr = -1;
    public bool Neo;                 // Quelle ist neoOMSI
    public Dictionary<string, double>? Roh; // alle Felder des Plugins - Rohwerte (nur Bus)
    /// <summary>Ein Fahrt-Schlüssel, der jede Fahrt von der nächsten unterscheidet.</summary>
    public string FahrtSchluessel => Dienst
        ? Linie + "|" + Umlauf + "|" + FahrtName + "|" + Abfahrt.ToString("R", CultureInfo.InvariantCulture) : "";
    /// <summary>Haltestellen als [haltid,liniennr,gueltigBis]; null, wenn die Meldung keinen Plan trägt.</summary>
    public OpenOmsiHalt[]? Plan;
    /// <summary>
    /// Returns null for text that is not JSON, for a root that is not an object, for a "kennung"
    /// other than "jalbero", and for any exception while reading. Vehicle fields are read only when
    /// "bus" is true; the walking, duty, LAN and plan blocks are read whatever "bus" says.
    /// </summary>
    public static OpenOmsiStand? Lesen(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var wurzel = doc.RootElement;
            if (wurzel.ValueKind != JsonValueKind.Object || Text(wurzel, "kennung") != "jalbero")
                return null;
            var s = new OpenOmsiStand
            {
                Spiel = Text(wurzel, "spiel"),
                Karte = Text(wurzel, "karte"),
                KarteName = Text(wurzel, "karte_name"),
                KartePfad = Text(wurzel, "karte_pfad"),
                Api = Ganz(wurzel, "api"),
                Uhr = Zahl(wurzel, "uhr"),
                Jahr = Ganz(wurzel, "jahr"),
                Monat = Ganz(wurzel, "monat"),
                Tag = Ganz(wurzel, "tag"),
                Pause = Wahr(wurzel, "pause"),
                Bus = Wahr(wurzel, "bus"),
                PluginV = Ganz(wurzel, "v"),
                Neo = Text(wurzel, "quelle") == "neoomsi",
                TagImJahr = Ganz(wurzel, "tag_im_jahr"),
            };
            // Ordner aus dem Pfad ABLEITEN: om3 liefert den CFG-Pfad, Dateiname != Ordner.
            var ordner = KartenOrdnerAusPfad(s.KartePfad);
            // A derived folder name overrides the "karte" field, but only when the path yields
            // one; an empty or one-segment path keeps the sent value.
            if (ordner.Length > 0) s.Karte = ordner;
            if (s.Bus)
            {
                s.Datei = Text(wurzel, "datei");
                s.Wagen = Text(wurzel, "wagen");
                var kx = Zahl(wurzel, "kachel_x");
                var ky = Zahl(wurzel, "kachel_y");
                // A tile counts as known only when both coordinates are numbers. For example, 12.6
                // rounds to 13.
                s.KachelBekannt = !double.IsNaN(kx) && !double.IsNaN(ky);
                if (s.KachelBekannt) { s.KachelX = (int)Math.Round(kx); s.KachelY = (int)Math.Round(ky); }
                s.LokalX = Zahl(wurzel, "lokal_x"); s.LokalY = Zahl(wurzel, "lokal_y");
                s.Hoehe = Zahl(wurzel, "hoehe");
                s.Kurs = Zahl(wurzel, "kurs"); s.Nick = Zahl(wurzel, "nick"); s.Roll = Zahl(wurzel, "roll");
                s.GelenkA = Zahl(wurzel, "gelenk_a"); s.GelenkB = Zahl(wurzel, "gelenk_b");
                s.WeltX = Zahl(wurzel, "welt_x"); s.WeltY = Zahl(wurzel, "welt_y");
                s.Kmh = Zahl(wurzel, "kmh"); s.Limit = Zahl(wurzel, "limit");
                s.Tuer = Wahr(wurzel, "tuer");
                s.Wunsch = Wahr(wurzel, "wunsch");
                if (wurzel.TryGetProperty("tueren", out var t2) && t2.ValueKind == JsonValueKind.Array)
                    s.Tueren = t2.EnumerateArray().Take(8).Select(e =>
                        e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var v) ? (float)Math.Clamp(v, 0, 1) : 0f).ToArray();
                s.Blinker = Text(wurzel, "blinker");
                s.Motor = JaNein(wurzel, "motor");
                s.Strom = JaNein(wurzel, "strom");
                s.Hupe = JaNein(wurzel, "hupe");
                s.Drehzahl = Zahl(wurzel, "drehzahl");
                s.Scheinwerfer = Zahl(wurzel, "scheinwerfer");
                s.InnenLicht = Zahl(wurzel, "innenlicht");
                s.Gang = Zahl(wurzel, "gang");
                s.BremsLicht = Zahl(wurzel, "bremslicht");
                s.RueckfahrLicht = Zahl(wurzel, "rueckfahrlicht");
                s.Fahrgaeste = Ganz(wurzel, "fahrgaeste");
                s.ZielSchild = Text(wurzel, "ziel_schild");
                s.TempAussen = Zahl(wurzel, "temp_aussen"); s.TempInnen = Zahl(wurzel, "temp_innen");
                s.LinieSchild = Text(wurzel, "linie_schild");
                s.LinieZahl = Zahl(wurzel, "linie_zahl"); s.LinieZusatz = Zahl(wurzel, "linie_zusatz");
                if (wurzel.TryGetProperty("hof_ziele", out var hofElem) && hofElem.ValueKind == JsonValueKind.Object)
                {
                    s.HofAnzahl = Ganz(hofElem, "n");
                    if (hofElem.TryGetProperty("c", out var hc) && hc.ValueKind == JsonValueKind.Array)
                        s.HofCodes = hc.EnumerateArray().Take(32).Select(e => e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var v) && double.IsFinite(v) ? (int)Math.Round(v) : -1).ToArray();
                }
                s.Verkauft = Zahl(wurzel, "verkauft"); s.Einnahme = Zahl(wurzel, "einnahme");
                s.KasseName = Text(wurzel, "kasse_name"); s.KassePreis = Zahl(wurzel, "kasse_preis");
                s.Fahrzeug = Text(wurzel, "fahrzeug");
                s.HofDatei = Text(wurzel, "hof_datei");
                if (wurzel.TryGetProperty("roh", out var rohElem) && rohElem.ValueKind == JsonValueKind.Object)
                {
                    // Keys are matched without regard to case, and only finite numbers are kept.
                    // If a name repeats, the later value overwrites the earlier one.
                    s.Roh = new(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in rohElem.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetDouble(out var rv) && double.IsFinite(rv))
                            s.Roh[p.Name] = rv;
                }
            }
            s.ZuFuss = Wahr(wurzel, "zu_fuss");
            // Position data is read only when "zu_fuss" is true and the "fuss" object is present;
            // otherwise it stays NaN.
            if (s.ZuFuss && wurzel.TryGetProperty("fuss", out var f) && f.ValueKind == JsonValueKind.Object)
            {
                s.FussX = Zahl(f, "x"); s.FussY = Zahl(f, "y");
                s.FussHoehe = Zahl(f, "z");
                s.FussKurs = Zahl(f, "kurs");
                s.FussGang = Zahl(f, "gang");
                s.FussTempo = Zahl(f, "tempo");
            }
            if (wurzel.TryGetProperty("dienst", out var d) && d.ValueKind == JsonValueKind.Object)
            {
                // The presence of a "dienst" object alone marks a running duty, even if all its
                // fields are missing. The text fields are trimmed so the trip key stays stable.
                s.Dienst = true;
                s.Linie = Text(d, "linie").Trim();
                s.Umlauf = Text(d, "umlauf").Trim();
                s.FahrtName = Text(d, "fahrt_name").Trim();
                s.Ziel = Text(d, "ziel").Trim();
                s.Fahrt = Ganz(d, "fahrt");
                s.Fahrten = Ganz(d, "fahrten");
                s.Halte = Ganz(d, "halte");
                s.Abfahrt = Zahl(d, "abfahrt");
                s.Verspaetung = Zahl(d, "verspaetung");
                s.Weit = Zahl(d, "weit");
                s.AmHalt = Wahr(d, "am_halt");
                s.Fertig = Wahr(d, "fertig");
                if (d.TryGetProperty("naechster", out var n) && n.ValueKind == JsonValueKind.Object)
                {
                    s.HaltNr = Ganz(n, "nr");
                    var haltId = Zahl(n, "id");
                    // NaN, zero, negative values and values above uint.MaxValue all give 0.
                    // Otherwise the cast drops the fraction, so 12.7 becomes 12.
                    s.HaltId = haltId is > 0 and <= uint.MaxValue ? (uint)haltId : 0;
                    s.HaltName = Text(n, "name").Trim();
                    s.HaltAn = Zahl(n, "an");
                    s.HaltAb = Zahl(n, "ab");
                }
            }
            if (wurzel.TryGetProperty("lan", out var lanElem) && lanElem.ValueKind == JsonValueKind.Object)
            {
                s.LanAktiv = true;
                s.LanHostet = Wahr(lanElem, "hostet");
                var liste = new List<(uint, string, double, double)>();
                if (lanElem.TryGetProperty("spieler", out var sp) && sp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in sp.EnumerateArray())
                    {
                        if (e.ValueKind != JsonValueKind.Object) continue;
                        // A missing or negative id (Ganz returns -1) is clamped to 0 before the
                        // unsigned cast.
                        liste.Add(((uint)Math.Max(0, Ganz(e, "id")), Text(e, "name"),
                                   Zahl(e, "x"), Zahl(e, "y")));
                    }
                }
                s.LanSpieler = liste.ToArray();
            }
            // Plan stays null when the message carries no "plan" array. That null is what lets
            // `Annehmen` keep an earlier plan.
            if (wurzel.TryGetProperty("plan", out var planElem) && planElem.ValueKind == JsonValueKind.Array)
            {
                var liste = new List<OpenOmsiHalt>();
                foreach (var z in planElem.EnumerateArray())
                {
                    if (z.ValueKind != JsonValueKind.Array || z.GetArrayLength() < 1) continue;
                    // An entry is skipped unless its first element is a number above 0 and within
                    // uint range. The cast truncates the fraction.
                    if (z[0].ValueKind != JsonValueKind.Number || !z[0].TryGetDouble(out var hid) || hid <= 0 || hid > uint.MaxValue) continue;
                    var linie = z.GetArrayLength() > 1 && z[1].ValueKind == JsonValueKind.Number && z[1].TryGetDouble(out var l) ? l : -1;
                    // The flag is false only when a third element exists and is exactly the number
                    // 0. For example, [17,5] gives (17,5,true), [17,5,0] gives (17,5,false), and
                    // [17] gives (17,-1,true).
                    bool bis = z.GetArrayLength() < 3 || !(z[2].ValueKind == JsonValueKind.Number && z[2].TryGetDouble(out var b) && b == 0);
                    liste.Add(new OpenOmsiHalt((uint)hid, linie >= 0 ? (int)Math.Round(linie) : -1, bis));
                }
                s.Plan = liste.ToArray();
            }
            return s;
        }
        catch { return null; }
    }
    /// <summary>Aus einem Ladepfad den Ordnernamen holen: `…\Karten\<Ordner>\<Datei>.cfg`.</summary>
    public static string KartenOrdnerAusPfad(string pfad)
    {
        // Splits on both slash kinds and drops empty parts. For example, "x\Karten\Ordner\a.cfg"
        // gives "Ordner", "a/Ordner" gives "Ordner", and a single segment or null gives "".
        var teile = (pfad ?? "").Trim().Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length < 2) return "";
        var letztes = teile[^1];
        return letztes.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) ? teile[^2].Trim() : letztes.Trim();
    }
    /// <summary>
    /// Returns "" for a missing property or a non-string one, never null.
    /// </summary>
    private static string Text(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static double Zahl(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var x)
            ? x : double.NaN;
    /// <summary>
    /// Rounds to the nearest integer, so 3.6 becomes 4. Missing or non-numeric values, and values
    /// outside the int range, give -1; the range check keeps the cast from overflowing.
    /// </summary>
    private static int Ganz(JsonElement e, string n)
    {
        double d = Zahl(e, n);
        return !double.IsNaN(d) && d >= int.MinValue && d <= int.MaxValue ? (int)Math.Round(d) : -1;
    }
    /// <summary>
    /// Only a literal JSON true counts; a missing property, false, or any other kind gives false.
    /// </summary>
    private static bool Wahr(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Distinguishes three cases: true or false when a boolean is sent, and null when the property
    /// is missing or is not a boolean.
    /// </summary>
    private static bool? JaNein(JsonElement e, string n)
    {
        if (!e.TryGetProperty(n, out var v)) return null;
        return v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.ValueKind == JsonValueKind.True : null;
    }
}



/// <summary>Empfängt die UDP-Meldungen von openOMSI; neoOMSI wird zusätzlich aus seiner Datei gelesen.</summary>
public sealed class OpenOmsiQuelle : IDisposable

{
    /// <summary>
    /// The fixed UDP port that `Starten` binds on the loopback address.
    /// </summary>
    public const int Port = 47811;
    private UdpClient? _udp;
    private Thread? _faden;
    private volatile bool _aus;
    /// <summary>
    /// The newest accepted stand; it is written and read only under `_schloss`.
    /// </summary>
    private OpenOmsiStand? _letzter;
    /// <summary>
    /// TickCount64 at the time of the last acceptance; -1 until the first one, which `Letzter`
    /// reports as infinite age.
    /// </summary>
    private long _letzterMs = -1;
    private readonly string _omsiDir;
    private Thread? _dateiFaden;
    private readonly object _schloss = new();
    /// <summary>
    /// The plan carried forward, and the trip key it belongs to; both are changed only together
    /// inside `Annehmen`.
    /// </summary>
    private OpenOmsiHalt[] _plan = Array.Empty<OpenOmsiHalt>();
    private string _planFuer = "";
    public string Problem { get; private set; } = "";
    /// <summary>
    /// Counters for accepted messages and for rejected ones; they are increased only through
    /// `Interlocked`.
    /// </summary>
    public long Pakete, Fremde;

    public OpenOmsiQuelle(string omsiDir = "")
    {
        _omsiDir = omsiDir ?? "";
    }

    /// <summary>Den Port auf Loopback öffnen und die Empfangsfäden starten.</summary>
    public bool Starten()
    {
        try
        {
            // Binds to the loopback address only. The 500 ms receive timeout makes `Receive`
            // return with an exception regularly, so the loop in `Empfangen` can notice `_aus`.
            var udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            udp.Client.ReceiveTimeout = 500;
            _udp = udp;
        }
        catch (SocketException ex)
        {
            // Only a failed bind sets `Problem` and returns false; in that case no thread is
            // started.
            Problem = ex.SocketErrorCode == SocketError.AddressAlreadyInUse
                ? $"Port {Port} ist schon belegt - läuft JalbeRo zweimal?"
                : "Empfang nicht möglich: " + ex.Message;
            return false;
        }
        _faden = new Thread(Empfangen) { IsBackground = true, Name = "openOMSI-Empfang" };
        _faden.Start();
        // The file-polling thread runs only when a game directory was given.
        if (_omsiDir.Length > 0)
        {
            _dateiFaden = new Thread(DateiLesen) { IsBackground = true, Name = "neoOMSI-Empfang" };
            _dateiFaden.Start();
        }
        return true;
    }

    private void Empfangen()
    {
        var absender = new IPEndPoint(IPAddress.Any, 0);
        // A timeout raises SocketException and the loop simply checks `_aus` again. Once `Dispose`
        // closes the socket, the loop ends either through ObjectDisposedException or because
        // `_aus` is already set.
        while (!_aus)
        {
            byte[] daten;
            try { daten = _udp!.Receive(ref absender); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            // Datagrams from a non-loopback sender are counted in `Fremde` and dropped without
            // parsing.
            if (!IPAddress.IsLoopback(absender.Address)) { Interlocked.Increment(ref Fremde); continue; }
            var s = OpenOmsiStand.Lesen(Encoding.UTF8.GetString(daten));
            // Anything that is not JSON with kennung "jalbero" comes back as null, and it is
            // counted rather than accepted.
            if (s == null) { Interlocked.Increment(ref Fremde); continue; }
            // Stands flagged Neo are prepared only when a game directory is known. An exception
            // from that step is ignored and the stand is still accepted.
            if (s.Neo && _omsiDir.Length > 0)
            {
                try { NeoOmsi.Aufbereiten(s, _omsiDir); } catch { }
            }
            Annehmen(s);
        }
    }

    /// <summary>Einen Stand übernehmen; ein Plan bleibt erhalten, solange dieselbe Fahrt läuft.</summary>
    private void Annehmen(OpenOmsiStand s)
    {
        Interlocked.Increment(ref Pakete);
        lock (_schloss)
        {
            // Handles the plan in three cases. If the message brings a plan, that plan and the
            // current trip key replace the stored ones. If it brings none and the key is
            // unchanged, the stored plan is attached. If the key changed, the stored plan is
            // cleared. For example, a plan sent once for trip A stays on every later stand of trip
            // A and is cleared at the first stand of trip B.
            var schluessel = s.FahrtSchluessel;
            if (s.Plan != null) { _plan = s.Plan; _planFuer = schluessel; }
            else if (schluessel != _planFuer) { _plan = Array.Empty<OpenOmsiHalt>(); _planFuer = ""; }
            // After this line every accepted stand has a non-null Plan, possibly an empty array.
            s.Plan = _plan;
            _letzter = s;
            _letzterMs = Environment.TickCount64;
        }
    }

    /// <summary>Die Datendatei von neoOMSI beobachten; veraltete Stände (über 5 s) werden übergangen.</summary>
    private void DateiLesen()
    {
        var pfad = NeoOmsi.DatenDatei(_omsiDir);
        var zuletzt = DateTime.MinValue;
        while (!_aus)
        {
            // The file is polled every 25 ms; the `continue` statements inside the `try` still go
            // through this sleep.
            Thread.Sleep(25);
            try
            {
                var info = new FileInfo(pfad);
                if (!info.Exists) continue;
                var geschrieben = info.LastWriteTimeUtc;
                if (geschrieben == zuletzt) continue;
                // A write older than five seconds is marked as seen without being read, so the
                // same stale file is not checked again.
                if ((DateTime.UtcNow - geschrieben).TotalSeconds > 5) { zuletzt = geschrieben; continue; }
                string json;
                // The share flags let the writer keep writing to the file, or replace it, while it
                // is being read.
                using (var fs = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var leser = new StreamReader(fs, Encoding.UTF8))
                    json = leser.ReadToEnd();
                var s = OpenOmsiStand.Lesen(json);
                // If the file does not parse, `zuletzt` is left unchanged, so the same write time
                // is tried again on the next pass.
                if (s == null) continue;
                zuletzt = geschrieben;
                // A parsed file that is not flagged Neo is counted as foreign. Any exception while
                // reading or preparing drops the stand and polling continues.
                if (!s.Neo) { Interlocked.Increment(ref Fremde); continue; }
                NeoOmsi.Aufbereiten(s, _omsiDir);
                Annehmen(s);
            }
            catch { }
        }
    }

    /// <summary>Der letzte gültige Stand, wie alt er ist (Sekunden).</summary>
    public OpenOmsiStand? Letzter(out double alterSek)
    {
        lock (_schloss)
        {
            // The age comes from TickCount64, so changes to the wall clock do not affect it.
            // Before the first acceptance it is positive infinity.
            alterSek = _letzterMs < 0 ? double.PositiveInfinity : (Environment.TickCount64 - _letzterMs) / 1000.0;
            return _letzter;
        }
    }
    public void Dispose()
    {
        // `_aus` is set before the socket is closed, so both loops stop on their next check. Each
        // thread is then given up to one second to finish.
        _aus = true;
        try { _udp?.Close(); } catch { }
        try { _faden?.Join(1000); } catch { }
        try { _dateiFaden?.Join(1000); } catch { }
        _udp = null;
    }
    /// <summary>Eine Quelle öffnen, kurz horchen: meldet ein echter Bus? neoOMSI liest seine Datei parallel.</summary>
    public static bool MeldetBus(int ms, string omsiDir = "")
    {
        // `using` disposes the temporary source, which closes the port again, on every return
        // path.
        using var q = new OpenOmsiQuelle(omsiDir);
        if (!q.Starten()) return false;
        var sw = Stopwatch.StartNew();
        // Checks the newest stand every 50 ms until one reports a bus or `ms` milliseconds have
        // passed. A failed start returns false at once.
        while (sw.ElapsedMilliseconds < ms)
        {
            var s = q.Letzter(out _);
            if (s != null && s.Bus) return true;
            Thread.Sleep(50);
        }
        return false;
    }
    /// <summary>Läuft openOMSI? Mit Fenster: eines das schon sichtbar ist, nicht der Dienst im Hintergrund.</summary>
    public static bool Laeuft(bool mitFenster)
    {
        try
        {
            // Each process object is disposed after it is checked. When `mitFenster` is set,
            // processes without a main window are skipped. Launcher-service processes are always
            // skipped.
            foreach (var p in Process.GetProcessesByName("openomsi"))
            {
                using (p)
                {
                    if (mitFenster && p.MainWindowHandle == IntPtr.Zero) continue;
                    if (IstLauncherDienst(p.Id)) continue;
                    return true;
                }
            }
        }
        catch { }
        // Reached when no matching process qualified or the enumeration threw; the answer then
        // comes from `NeoOmsi.Laeuft`.
        return NeoOmsi.Laeuft(mitFenster);
    }

    /// <summary>Prüft, ob die Befehlszeile des Prozesses --launcher-service enthält.</summary>
    public static bool IstLauncherDienst(int pid)
    {
        var zeile = Befehlszeile(pid);
        // Returns false when the command line cannot be read (null), not only when the flag is
        // absent.
        return zeile?.Contains("--launcher-service", StringComparison.OrdinalIgnoreCase) == true;
    }

    [DllImport("ntdll.dll", SetLastError = false)]
    private static extern int NtQueryInformationProcess(IntPtr process, int klasse,
        IntPtr puffer, int laenge, out int noetig);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint zugriff, bool erben, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);

    /// <summary>Liest die Befehlszeile eines Prozesses.</summary>
    public static string? Befehlszeile(int pid)
    {
        const uint abfrage = 0x1000; // QUERY_LIMITED_INFORMATION
        const int CommandLine = 60;
        // Returns null if the process cannot be opened; once opened, the handle is closed in
        // `finally` on every path.
        var handle = OpenProcess(abfrage, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            int puffer = 4096;
            // Makes up to three attempts. A size-too-small status whose reported need exceeds the
            // current buffer retries with that exact size; any other non-zero status returns null.
            for (int versuch = 0; versuch < 3; versuch++)
            {
                IntPtr speicher = Marshal.AllocHGlobal(puffer);
                try
                {
                    int rc = NtQueryInformationProcess(handle, CommandLine, speicher, puffer, out int noetig);
                    const int groesseZuKlein = unchecked((int)0xC0000004);
                    if (rc == groesseZuKlein && noetig > puffer) { puffer = noetig; continue; }
                    if (rc != 0) return null;
                    // The buffer starts with a UNICODE_STRING: a 16-bit byte length at offset 0,
                    // then the text pointer at offset `IntPtr.Size`, after alignment padding. The
                    // byte length is halved to get the number of UTF-16 characters.
                    int bytes = (ushort)Marshal.ReadInt16(speicher);
                    IntPtr ptr = Marshal.ReadIntPtr(speicher, IntPtr.Size);
                    return ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(ptr, bytes / 2);
                }
                finally { Marshal.FreeHGlobal(speicher); }
            }
            // Reached only when all three attempts asked for a larger buffer.
            return null;
        }
        catch { return null; } finally { CloseHandle(handle); }
    }
}
