// NeoOmsiDienst.cs — Fahrtwissen aus OMSIs Fahrplandateien unter TTData\ (*.ttl, *.ttp).
//
// Aus Linie, Umlauf und Fahrtnummer des Spiels wird die laufende Fahrt der Tagesdaten bestimmt.
// Dazu kommen ihre Halteliste, der erreichte Halt, der Abstand dazu und ob die Fahrt zu Ende ist.
// Ohne TTData oder ohne passende Fahrt bleibt es bei der reinen Namenslogik (AusNamen).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JalbeRo;

public static class NeoOmsiDienst
{
    public static void Vergessen()
    {
        _daten.Clear(); _dateien.Clear(); _touren.Clear(); _fahrten.Clear();
        _namen.Clear(); _gewaehlt.Clear(); _orte.Clear();
        // These fields are otherwise read and written under _schloss.
        lock (_schloss) { _laufend = ""; _letzterHalt = -1; _fertig = false; }
    }

    private static bool Gleich(string a, string b)
    {
        return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Ohne Fahrtwissen: die reine Namenslogik. Die Halte werden in der Reihenfolge
    /// gezaehlt, in der das Spiel sie meldet. "Fertig" ist erreicht, wenn der Halt dem
    /// Fahrtziel gleicht, der Bus steht und eine Tuer offen ist.</summary>
    private static string _namenLaufend = "";
    private static bool _namenFertig;
    private static readonly List<string> _namenFolge = new();

    internal static uint NamenKennung(string name)
    {
        uint h = 2166136261;                                      // FNV-1a 32 aus dem Haltenamen
        string n = (name ?? "").Trim().ToLowerInvariant();
        // The multiplication relies on unchecked wrap-around of uint.
        foreach (char c in n) { h = (h ^ c) * 16777619; }
        // & binds tighter than |, so 28 hash bits are kept and the top nibble is forced to 7.
        // Every name-derived ID therefore falls in 0x70000000..0x7FFFFFFF.
        return 0x70000000 | h & 0x0FFFFFFF;
    }

    internal static void AusNamen(OpenOmsiStand s)
    {
        if (!s.Dienst) { return; }
        string name = (s.HaltName ?? "").Trim();
        lock (_schloss)
        {
            string fahrt = s.Linie + "|" + s.Umlauf + "|" + s.Fahrt + "/" + s.Fahrten + "|" + s.Ziel;
            // Any change of line, tour, trip count or destination starts a new stop sequence.
            if (fahrt != _namenLaufend)
            {
                _namenLaufend = fahrt; _namenFolge.Clear(); _namenFertig = false;
            }
            if (name.Length > 0 && (_namenFolge.Count == 0 || !Gleich(_namenFolge[^1], name)))
            {
                _namenFolge.Add(name);                          // aufeinanderfolgende Wiederholungen zaehlen einmal
            }
            if (_namenFolge.Count > 0)
            {
                s.HaltNr = _namenFolge.Count;                   // 1-basiert, ohne Kenntnis der Fahrtlaenge
                s.HaltId = NamenKennung(_namenFolge[^1]);
            }
            double v = double.IsFinite(s.Kmh) ? Math.Abs(s.Kmh) : 0;
            // A door counts as open from a value above 0.1.
            bool tuer = s.Tuer || (s.Tueren is { } td && td.Any(t => t > 0.1f));
            if (name.Length > 0 && Gleich(name, s.Ziel) && v < 1 && tuer) { _namenFertig = true; }
            s.Fertig = _namenFertig;
        }
    }

    internal static void NamenVergessen()
    {
        lock (_schloss) { _namenLaufend = ""; _namenFolge.Clear(); _namenFertig = false; }
    }

    /// <param name="kartenOrdner">Der Kartenordner des Spiels, unter dem TTData liegt.</param>
    public static void Ergaenzen(OpenOmsiStand s, string kartenOrdner)
    {
        // Without a line nothing is set, not even by the name logic.
        if (s.Linie.Length == 0) { return; }
        string ttdata = Path.Combine(kartenOrdner, "TTData");
        if (!Directory.Exists(ttdata))
        {
            AusNamen(s);
            return;                                             // kein Paket: unveraendert namen-basiert
        }
        // The date is packed as yyyymmdd, and it is 0 when any part is missing.
        int tag = s.Jahr > 0 && s.Monat > 0 && s.Tag > 0 ? s.Jahr * 10000 + s.Monat * 100 + s.Tag : 0;
        Daten daten = DatenFuer(kartenOrdner, tag);
        List<Tour> touren = Touren(Datei(daten, s.Linie + ".ttl"));
        // If no tour matches the Umlauf, the first tour of the line is used.
        Tour? tour = touren.FirstOrDefault(t => Gleich(t.Name, s.Umlauf)) ?? touren.FirstOrDefault();
        if (tour is null) { AusNamen(s); return; }
        // Only trips whose .ttp could be read count, so s.Fahrt is matched against this filtered
        // list.
        List<Eintrag> bekannt = tour.Fahrten.Where(e => FahrtLesen(daten, e.Trip) is not null).ToList();
        if (bekannt.Count == 0) { AusNamen(s); return; }

        Eintrag? gewaehlt = null;
        // When the game's trip count matches the readable trips of the tour, the game's 1-based
        // trip number indexes them directly. Otherwise the trip is guessed and the guess is
        // cached.
        if (s.Fahrten == bekannt.Count && s.Fahrt >= 1 && s.Fahrt <= bekannt.Count)
        {
            gewaehlt = bekannt[s.Fahrt - 1];                    // dieselbe Kette: 1:1
        }
        else
        {
            string kandidatSchluessel = daten.Kennung + "|" + s.Linie + "|" + tour.Name + "|" + s.Fahrt + "/" + s.Fahrten + "|" + s.Ziel;
            if (!_gewaehlt.TryGetValue(kandidatSchluessel, out gewaehlt))
            {
                gewaehlt = Raten(bekannt, s, daten);
                // A guess is cached only when a stop name was known, because without one the stop
                // filter in Raten was skipped.
                if (gewaehlt is not null && s.HaltName.Length > 0)
                {
                    _gewaehlt[kandidatSchluessel] = gewaehlt;
                }
            }
        }
        if (gewaehlt is null) { AusNamen(s); return; }

        Fahrt f = FahrtLesen(daten, gewaehlt.Trip)!;
        s.FahrtName = gewaehlt.Trip;
        s.Abfahrt = gewaehlt.BeginnMin * 60;                    // Sekunden ab 0 Uhr — eine Einheit mit s.Uhr
        s.Halte = f.Halte.Length;
        s.Plan = f.Halte.Select(id => new OpenOmsiHalt(id, -1, true)).ToArray();

        lock (_schloss)
        {
            // The begin time is part of the key, so the same trip run at another time counts as a
            // new run. A new key resets the last stop and the sticky finished flag.
            string fahrtSchluessel = daten.Kennung + "|" + s.Linie + "|" + tour.Name + "|" + gewaehlt.Trip + "|" + gewaehlt.BeginnMin.ToString("R", CultureInfo.InvariantCulture);
            if (fahrtSchluessel != _laufend)
            {
                _laufend = fahrtSchluessel; _letzterHalt = -1; _fertig = false;
            }
            int idx = HaltSuchen(f, s.HaltName, _letzterHalt);
            Dictionary<uint, HalteDatei.Ort>? orteDerFahrt = s.KachelBekannt ? Orte(daten, gewaehlt.Trip, f) : null;
            var raster = NeoOmsi.Raster(kartenOrdner);
            int haltLetzter = f.Halte.Length - 1;              // gleichnamige Halte am Ende zaehlen alle als Endhalt
            // Trailing stops that share the last stop's name all count as end stops. For example,
            // names A,B,C,C give haltLetzter 2.
            while (haltLetzter > 0 && Gleich(f.Namen[haltLetzter - 1], f.Namen[^1])) { haltLetzter--; }
            bool beiHaengendem = idx >= 0 && idx >= haltLetzter;
            if (beiHaengendem)                                 // am Ende: der naechstgelegene der Endhalte gilt
            {
                double nah = Abstand(idx);
                for (int k = idx + 1; k < f.Halte.Length; k++)
                {
                    double a = Abstand(k);
                    // A finite distance always replaces NaN, so a known end stop beats one without
                    // a location.
                    if (double.IsFinite(a) && (!double.IsFinite(nah) || a < nah)) { nah = a; idx = k; }
                }
            }
            if (idx >= 0) { _letzterHalt = idx; s.HaltNr = idx + 1; s.HaltId = f.Halte[idx]; }

            double a2 = idx >= 0 ? Abstand(idx) : double.NaN;
            s.Weit = a2;
            double v = double.IsFinite(s.Kmh) ? Math.Abs(s.Kmh) : 0;
            // With a location, finishing needs the bus within 30 m and under 3 km/h. Without one,
            // it needs standing below 1 km/h with the door open. Once set, _fertig stays true
            // until the run key changes.
            if (beiHaengendem && ((double.IsFinite(a2) && a2 <= 30 && v < 3) || (!double.IsFinite(a2) && v < 1 && s.Tuer)))
            {
                _fertig = true;
            }
            s.Fertig = _fertig;
            // The stop radius of 25 m is tighter than the 30 m finish radius.
            s.AmHalt = double.IsFinite(a2) && a2 <= 25 && v < 3;

            // Abstand des Halts k zum Fahrzeug in Weltkoordinaten; NaN, wenn unbekannt.
            double Abstand(int k)
            {
                // This stays NaN while Orte is still loading, and for stops missing from the
                // tiles.
                if (orteDerFahrt is null || !orteDerFahrt.TryGetValue(f.Halte[k], out var ort)) { return double.NaN; }
                (double halt_x, double halt_z) = raster!.ZuWelt(ort.Gx, ort.Gy, ort.Lx, ort.Lz);
                (double x, double z) = raster.ZuWelt(s.KachelX, s.KachelY, s.LokalX, s.LokalY);
                return Math.Sqrt((halt_x - x) * (halt_x - x) + (halt_z - z) * (halt_z - z));
            }
        }
    }

    /// <summary>Index des Halts dieses Namens in der Fahrt: die frueheste Wiederholung ab dem
    /// zuletzt bekannten Halt, sonst die dem bekannten Stand naechste; -1 ohne Treffer.</summary>
    private static int HaltSuchen(Fahrt f, string name, int letzter)
    {
        if (string.IsNullOrWhiteSpace(name)) { return -1; }
        List<int> treffer = Enumerable.Range(0, f.Namen.Length).Where(i => Gleich(f.Namen[i], name)).ToList();
        if (treffer.Count == 0) { return -1; }
        // With no known stop (-1), the search starts at index 0.
        int ab = Math.Max(letzter, 0);
        foreach (int i in treffer)
        {
            if (i >= ab) { return i; }                      // frueheste Wiederholung NACH den bekannten Halten
        }
        // This is reached only when every match lies before the last known stop. For example, with
        // names A,B,A, last 2 and name B, it returns 1.
        return treffer.OrderBy(i => Math.Abs(i - ab)).First();   // sonst am naechsten am bekannten Stand
    }

    /// <summary>Welche Kettenfahrt der Moment meint: zuerst die mit dem gemeldeten Fahrtziel,
    /// dann die, die den aktuellen Halt enthalten (jeweils nur, wenn es Treffer gibt), und
    /// davon die, deren Beginn zuletzt vor der aktuellen Zeit lag.</summary>
    private static Eintrag? Raten(List<Eintrag> bekannt, OpenOmsiStand s, Daten d)
    {
        IEnumerable<Eintrag> auswahl = bekannt;
        // bekannt holds only trips that FahrtLesen could read.
        List<Eintrag> nachZiel = auswahl.Where(e => Gleich(FahrtLesen(d, e.Trip)!.Ziel, s.Ziel)).ToList();
        if (nachZiel.Count > 0) { auswahl = nachZiel; }
        if (s.HaltName.Length > 0)
        {
            List<Eintrag> nachHalt = auswahl.Where(e => FahrtLesen(d, e.Trip)!.Namen.Any(n => Gleich(n, s.HaltName))).ToList();
            if (nachHalt.Count > 0) { auswahl = nachHalt; }
        }
        // The stop's arrival time is preferred, then its departure, then the clock, all in seconds
        // from 0:00.
        double zeit = double.IsFinite(s.HaltAn) ? s.HaltAn : double.IsFinite(s.HaltAb) ? s.HaltAb : s.Uhr;
        if (!double.IsFinite(zeit)) { return auswahl.FirstOrDefault(); }
        // The gap is the time since the trip began, folded into one day so midnight wraps. A gap
        // above 86100 s becomes negative, so a trip starting up to five minutes later ranks ahead
        // of any trip already under way. For example, at 86280 s a trip beginning at minute 1 (60
        // s) gives 86220, which becomes -180.
        return auswahl.OrderBy(e => { double g = ((zeit - e.BeginnMin * 60) % 86400 + 86400) % 86400; return g > 86100 ? g - 86400 : g; }).FirstOrDefault();
    }

    // ---------------------------------------------------------------- Plandatei lesen (gecacht)

    private sealed record Eintrag(string Trip, double BeginnMin);
    private sealed record Tour(string Name, List<Eintrag> Fahrten);
    private sealed record Fahrt(string Ziel, uint[] Halte, string[] Namen);

    private sealed record Daten(string Karte, List<string> Schichten, string Kennung);
    private static readonly ConcurrentDictionary<string, Daten> _daten = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die Schichten (Ordner) der Fahrplandaten fuer den Spieltag; ohne gueltiges
    /// Datum gilt der Tag aus Fahrweg.ChronoTag. Je Karte und Tag gecacht.</summary>
    private static Daten DatenFuer(string kartenOrdner, int tag)
    {
        // A missing or implausible date (0 included) falls back to Fahrweg.ChronoTag.
        int t = tag > 19000101 ? tag : Fahrweg.ChronoTag();
        return _daten.GetOrAdd(kartenOrdner + "|" + t, _ =>
        {
            List<string> schichten = Fahrweg.TtSchichten(kartenOrdner, t);
            return new Daten(kartenOrdner, schichten, string.Join("|", schichten));
        });
    }
    private static readonly ConcurrentDictionary<string, string> _dateien = new(StringComparer.OrdinalIgnoreCase);

    private static string Datei(Daten d, string name)
    {
        return _dateien.GetOrAdd(d.Kennung + "|" + name, _ => Fahrweg.TtDatei(d.Schichten, name));
    }

    private static List<Tour> Touren(string ttl)
    {
        // An empty path means no .ttl was found, and that result is not cached.
        if (ttl.Length == 0) { return new(); }
        return _touren.GetOrAdd(ttl, pfad =>
        {
            List<Tour> tours = new();
            try
            {
                string[] z = HalteDatei.Zeilen(pfad);
                Tour? tour = null;
                for (int n = 0; n < z.Length; n++)
                {
                    if (string.Equals(z[n], "[newtour]", StringComparison.OrdinalIgnoreCase))
                    {
                        tour = new Tour(Wert(z, n, 1), new());
                        tours.Add(tour);
                        continue;
                    }
                    // An [addtrip] before any [newtour] is ignored.
                    if (!string.Equals(z[n], "[addtrip]", StringComparison.OrdinalIgnoreCase) || tour is null) { continue; }
                    // [addtrip]: Wert 1 = Fahrtname, Wert 3 = Beginn in Minuten
                    double mins = double.TryParse(Wert(z, n, 3), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;
                    tour.Fahrten.Add(new Eintrag(Wert(z, n, 1), mins));
                }
            }
            catch { }
            // A read failure keeps the tours parsed so far, and GetOrAdd caches that partial list
            // until Vergessen.
            return tours;
        });
    }

    private static string Wert(string[] z, int n, int k)   // k-ter nichtleerer Wert unter der Zeile, vor der naechsten Sektion
    {
        int zaehler = 0;
        for (int i = n + 1; i < z.Length; i++)
        {
            // Values stop at the next line framed by [ and ]. Blank lines do not count towards k.
            if (z[i].StartsWith('[') && z[i].EndsWith(']')) { break; }
            if (z[i].Length == 0) { continue; }
            if (++zaehler == k) { return z[i]; }
        }
        return "";
    }

    private static Fahrt? FahrtLesen(Daten d, string trip)
    {
        return _fahrten.GetOrAdd(d.Kennung + "|" + trip, _ =>
        {
            string pfad = Datei(d, trip + ".ttp");
            // The null is cached too, so a missing .ttp is not searched again until Vergessen.
            if (pfad.Length == 0) { return null!; }
            try
            {
                string[] z = HalteDatei.Zeilen(pfad);
                string ziel = "";
                List<uint> halte = new(); List<string> namen = new();
                var nachName = Namen(d);
                for (int n = 0; n < z.Length; n++)
                {
                    if (z[n] == "[trip]")
                    {
                        // The destination is the second line after [trip].
                        ziel = n + 2 < z.Length ? z[n + 2] : "";
                    }
                    else if (z[n] == "[station_typ2]" || z[n] == "[station]")
                    {
                        if (n + 1 < z.Length && uint.TryParse(z[n + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                        {
                            halte.Add(id);
                            // A name from Namen wins. Only [station] has a fallback, which is the
                            // third line after the marker; [station_typ2] gets "".
                            namen.Add(nachName.TryGetValue(z[n + 1], out var o) ? o : z[n] == "[station]" && n + 3 < z.Length ? z[n + 3] : "");
                        }
                    }
                }
                return new Fahrt(ziel, halte.ToArray(), namen.ToArray());
            }
            catch { return null!; }
        });
    }
    private static readonly ConcurrentDictionary<string, List<Tour>> _touren = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, Fahrt?> _fahrten = new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, Eintrag> _gewaehlt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Halt-ID -> Name: die Namen aus den Halt.cfg aller Schichten, spaetere
    /// ueberschreiben fruehere; wo keiner steht, der Name aus den Fahrten, von der letzten
    /// Schicht an.</summary>
    private static readonly ConcurrentDictionary<string, Dictionary<string, string>> _namen = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, string> Namen(Daten d)
    {
        return _namen.GetOrAdd(d.Kennung, _ =>
        {
            Dictionary<string, string> namen = new();
            foreach (string ordner in d.Schichten)
            {
                // Later layers overwrite earlier ones in Halt.cfg names.
                try { foreach ((string fqn, (string name, var _)) in HalteDatei.AusCfg(ordner)) { if (name.Trim().Length > 0) { namen[fqn] = name.Trim(); } } }
                catch { }
            }
            // Walking backwards with TryAdd gives the last layer precedence among trip names,
            // while cfg names still win.
            for (int m = d.Schichten.Count - 1; m >= 0; m--)
            {
                try { foreach ((string fqn, string name) in HalteDatei.NamenAusFahrten(d.Schichten[m])) { namen.TryAdd(fqn, name.Trim()); } }
                catch { }
            }
            return namen;
        });
    }

    /// <summary>Orte der Halte einer Fahrt aus den Kacheln der Schichten. Das Einlesen laeuft
    /// im Hintergrund; bis es fertig ist, kommt null zurueck.</summary>
    private static readonly ConcurrentDictionary<string, Dictionary<uint, HalteDatei.Ort>?> _orte = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _schloss = new();
    private static string _laufend = "";
    private static int _letzterHalt = -1;   // zuletzt erkannter Halt der laufenden Fahrt
    private static bool _fertig;

    private static Dictionary<uint, HalteDatei.Ort>? Orte(Daten d, string trip, Fahrt f)
    {
        string schluessel = d.Kennung + "|" + trip;
        if (_orte.TryGetValue(schluessel, out var fertig)) { return fertig; }
        // The null entry marks loading in progress, so a concurrent caller also gets null and
        // starts no second task.
        if (!_orte.TryAdd(schluessel, null)) { return null; }   // schon in Arbeit
        _ = Task.Run(() =>
        {
            Dictionary<uint, HalteDatei.Ort>? orte = null;
            try
            {
                HashSet<string> halte = new(f.Halte.Select(h => h.ToString(CultureInfo.InvariantCulture)));
                orte = new Dictionary<uint, HalteDatei.Ort>();
                foreach (string ordner in d.Schichten)
                {
                    // A later layer overwrites a location found in an earlier one.
                    foreach ((string fqn, HalteDatei.Ort ort) in HalteDatei.OrteAusKacheln(ordner, halte)) { orte[uint.Parse(fqn, CultureInfo.InvariantCulture)] = ort; }
                }
            }
            catch { }
            // On failure an empty map is stored, so loading is not retried and distances stay NaN.
            _orte[schluessel] = orte ?? new Dictionary<uint, HalteDatei.Ort>();
        });
        return null;
    }
}
