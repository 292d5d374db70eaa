/*
 * Builds a drivable track network for one OMSI map folder and answers route, stop-position and
 * speed-limit queries on it. AusOrdner reads the tile list, measures the tile size and stacks the
 * valid Chrono folders on the map folder. It then turns every object path and every spline drive
 * path into a seven-point piece, merging nearby endpoints into graph nodes and indexing pieces in
 * a 50 m grid, and finally maps .ttr chains onto those pieces. Fuer keeps one instance per map
 * name in a locked static cache, failed loads included. Suchen resolves stop ids to positions and
 * builds each leg from the first source that works, logging one line per leg in Spur and counters
 * in Diag.
 */
using System.Globalization;
// Fahrbarer Weg einer OMSI-Karte. global.cfg liefert die Kachelliste und, über
// `[worldcoordinates]`, ob die Kachelgröße vermessen wird; die .map-Kacheln liefern
// Objekte und Splines, deren Pfade (.sco/.sli) die Gleisstücke ergeben. Daraus
// entsteht ein Streckengraph (Endpunkte als Knoten, Kanten über die Länge). Zwischen
// zwei Halten gilt der Reihe nach: Fahrtroute aus der .ttr, Stationslink, .ttr-Lauf,
// kürzester Weg im Graph, zuletzt die Luftlinie.


namespace JalbeRo;

/// <summary>Fahrbarer Weg: Gleisstücke + Knotengraph + Halte; Dijkstra für die Route.</summary>
public sealed class Fahrweg
{
    /// <summary>
    /// One drivable piece: a polyline of sample points (seven as built by StueckAnlegen) plus its
    /// nominal length, which is the edge weight in the graph.
    /// </summary>
    public readonly struct Stueck
    {
        public readonly float[] X;
        public readonly float[] Z;
        /// <summary>
        /// Taken from the .sco/.sli data, not measured along the polyline; StueckAnlegen always
        /// stores it as a non-negative value.
        /// </summary>
        public readonly double Laenge;
        /// <summary>Anzahl Fahrpfade des Splines, aus dem das Stück stammt (1 bei Objekten).</summary>
        public readonly byte Spuren;
        /// <summary>
        /// Assigns the arrays themselves, so the piece shares them with whoever passed them in;
        /// Suchen hands these same arrays out as map sections.
        /// </summary>
        public Stueck(float[] x, float[] z, double laenge, byte spuren = 1) { X = x; Z = z; Laenge = laenge; Spuren = spuren; }
    }
    /// <summary>Schienenstrecken als Polylinien (x,z) für die Kartenansicht — unabhängig vom
    /// Fahrweg.</summary>
    private readonly List<(float[] x, float[] z)> _schienen = new();
    /// <summary>
    /// Piece index equals list position; pieces are only ever appended, so every index stored in
    /// _kanten, _gitter, _tempo, _objektPfad and the .ttr runs stays valid.
    /// </summary>
    private readonly List<Stueck> _stuecke = new();
    /// <summary>
    /// Adjacency list: node id to (target node, length, piece index). StueckAnlegen adds each piece
    /// in both directions, so the graph behaves as undirected.
    /// </summary>
    private readonly Dictionary<long, List<(long nach, double laenge, int stueck)>> _kanten = new();
    /// <summary>
    /// Object id to world position from the [object] entries; a later entry with the same id, for
    /// example from a Chrono tile read after the base tile, overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<uint, (double x, double z)> _objekte = new();
    /// <summary>Halteorte, die erst beim Nachsuchen in weiteren Kacheln gefunden wurden. Mehrere
    /// Fäden greifen zu; daher nebenläufige Wörterbücher und eine Sperre für das Nachsuchen.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, (double x, double z)> _nachgefunden = new();
    /// <summary>
    /// Any key here means Nachsuchen has already dealt with that id. The value is the relative file
    /// where it was found, a note about where it was only seen, or "nirgends".
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<uint, string> _fundort = new();
    private readonly object _nachsucheSperre = new();
    /// <summary>
    /// Stays empty until AusOrdner sets it; Nachsuchen does nothing while it is empty.
    /// </summary>
    private string _kartenOrdner = "";
    /// <summary>
    /// Tile file name without directory to its column and row from global.cfg. KachelVon uses it,
    /// and Nachsuchen uses it to spot tile files the tile list does not name.
    /// </summary>
    private readonly Dictionary<string, (int col, int row)> _kachelLage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tile files that threw while being read during loading; Nachsuchen reads them again.
    /// </summary>
    private readonly List<string> _lesefehler = new();
    /// <summary>
    /// (object or spline id, path number) to piece index. The path number counts every
    /// [path]/[path_2] section of the .sco/.sli from 0, including sections that produced no piece,
    /// so numbering matches the file.
    /// </summary>
    readonly Dictionary<(uint, int), int> _objektPfad = new();
    /// <summary>
    /// Relative .sco/.sli paths split into existing and missing; DateiMerken checks each path
    /// against the disk only once.
    /// </summary>
    private readonly HashSet<string> _dateienFehlen = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _dateienDa = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Runs of consecutive resolved .ttr pieces; only runs that produced at least one stop pair are
    /// kept, and _ttrWege refers to them by position.
    /// </summary>
    private readonly List<List<int>> _ttrLaeufe = new();
    /// <summary>
    /// Directed key (first stop, later stop along the run) to the run index and the first and last
    /// position of the span inside that run, both inclusive.
    /// </summary>
    private readonly Dictionary<(uint, uint), (int lauf, int a, int b)> _ttrWege = new();
    /// <summary>
    /// One line per leg of the most recent Suchen; cleared just before the leg loop.
    /// </summary>
    public List<string> Spur { get; } = new();
    public string TtrBefund { get; private set; } = "";
    private string _pruefBeispiel = "";
    private readonly Dictionary<uint, string> _halteNamen = new();
    private Stnlinks? _links;
    private Ttr? _ttr;
    /// <summary>
    /// Counters for the comparison of .ttr spans against station links, filled by Gegenprobe and
    /// reported in TtrBefund.
    /// </summary>
    private int _pruefGleich, _pruefUmweg, _pruefFalsch;
    /// <summary>
    /// The yyyymmdd day for which the Chrono layers were last evaluated; Fuer compares it with
    /// ChronoTag to decide whether the cached instance is out of date.
    /// </summary>
    private int _chronoTagGelesen;
    public string ChronoStand { get; private set; } = "";
    /// <summary>
    /// Reason for the last rejection by FahrtspurStuecke ("folge", "abstand" or "stueck"); only
    /// meaningful right after a call that returned null.
    /// </summary>
    private string SpurGrund = "";
    /// <summary>
    /// Built lazily on first use under _ttrNamenSperre. Where two chains share a name, TryAdd keeps
    /// the first.
    /// </summary>
    private Dictionary<string, int>? _ttrNachName;
    private readonly object _ttrNamenSperre = new();
    /// <summary>
    /// Parallel to LetzteKennungen: for each stop of the last Suchen that had a position, its entry
    /// in the route (given or estimated) or -1.
    /// </summary>
    public int[] LetzteEintraege { get; private set; } = Array.Empty<int>();
    public uint[] LetzteKennungen { get; private set; } = Array.Empty<uint>();
    public string Diag { get; private set; } = "";

    /// <summary>
    /// Distances in metres: LueckeWeite is the largest allowed gap between piece ends across
    /// missing .ttr pieces, HalteWeite the largest stop-to-run distance for a .ttr pair, SpurWeite
    /// the largest stop-to-piece distance when matching route entries.
    /// </summary>
    private const double LueckeWeite = 30;
    private const double HalteWeite = 25;
    private const double SpurWeite = 40;

    public int SchienenZahl => _schienen.Count;
    public (float[] x, float[] z) SchieneHolen(int i) => _schienen[i];

    /// <summary>
    /// Positions from the loaded tiles win over positions found later by Nachsuchen, because the ||
    /// only tries the second dictionary when the first has no entry.
    /// </summary>
    private bool Ort(uint id, out (double x, double z) p) =>
        _objekte.TryGetValue(id, out p) || _nachgefunden.TryGetValue(id, out p);

    public int DateienFehlen => _dateienFehlen.Count;
    public int DateienDa => _dateienDa.Count;

    /// <summary>
    /// Empty paths and paths already classified return at once. Backslashes are turned into the
    /// platform separator before the existence check, but the set keeps the path as written.
    /// </summary>
    private void DateiMerken(string omsi, string rel)
    {
        if (rel.Length == 0 || _dateienDa.Contains(rel) || _dateienFehlen.Contains(rel)) return;
        if (File.Exists(Path.Combine(omsi, rel.Replace('\\', Path.DirectorySeparatorChar))))
            _dateienDa.Add(rel);
        else
            _dateienFehlen.Add(rel);
    }

    public int TtrWege => _ttrWege.Count;

    /// <summary>
    /// Names are padded to 30 characters so the arrows line up; a stop without a name shows its id,
    /// and the piece count is appended only when it is positive.
    /// </summary>
    private void SpurZeile(uint von, uint nach, string woher, int stuecke)
    {
        Spur.Add($"{(HalteName(von).Length > 0 ? HalteName(von) : von.ToString()),-30} -> {(HalteName(nach).Length > 0 ? HalteName(nach) : nach.ToString()),-30} {woher}{(stuecke > 0 ? $" ({stuecke})" : "")}");
    }

    public string HalteName(uint id) => _halteNamen.TryGetValue(id, out var n) ? n : "";

    /// <summary>
    /// Reads [busstop] blocks from TTData/Busstops.cfg in every layer, bottom to top. The name is
    /// the next line and the id the third line after the header, and a later layer overwrites an
    /// earlier one for the same id. Unreadable files count as empty, and names from the timetables
    /// are added last, only for ids still missing.
    /// </summary>
    private static void HalteNamenLesen(IReadOnlyList<string> schichten, Dictionary<uint, string> ziel)
    {
        foreach (var h in schichten)
        {
            var p = Path.Combine(h, "TTData", "Busstops.cfg");
            if (!File.Exists(p))
            {
                continue;
            }
            string[] z;
            try { z = Zeilen(p); } catch { z = Array.Empty<string>(); }
            // The bound i + 3 < length drops a block that starts too close to the end to hold its
            // id line.
            for (int i = 0; i + 3 < z.Length; i++)
            {
                if (z[i] != "[busstop]")
                {
                    continue;
                }
                var name = z[i + 1];
                if (name.Length > 0 && uint.TryParse(z[i + 3], out var id))
                {
                    ziel[id] = name;
                }
                // Jumps over the block's lines; with the loop's own i++ scanning resumes right
                // after the id line.
                i += 3;
            }
        }
        HalteNamenAusFahrten(schichten, ziel);
    }

    private static void HalteNamenAusFahrten(IReadOnlyList<string> schichten, Dictionary<uint, string> ziel)
    {
        // Fahrpläne (.ttp) führen Halte als `[station]`-Abschnitte: Kennung in der ersten,
        // Name in der dritten Zeile danach. Namen aus Busstops.cfg haben Vorrang.
        foreach (var d in TtDateien(schichten, ".ttp"))
        {
            string[] z;
            try { z = Zeilen(d); } catch { continue; }
            for (int i = 0; i + 3 < z.Length; i++)
            {
                if (z[i] != "[station]")
                {
                    continue;
                }
                var name = z[i + 3];
                // A name line that starts with '[' would be the next section header, so it is not
                // taken as a name; an id already known from Busstops.cfg or an earlier timetable
                // keeps its name.
                if (name.Length > 0 && !name.StartsWith('[') && uint.TryParse(z[i + 1], out var id)
                    && !ziel.ContainsKey(id))
                {
                    ziel[id] = name;
                }
                i += 3;
            }
        }
    }

    /// <summary>Gleisstück zu Objekt/Spline und Pfadnummer, -1 wenn unbekannt.</summary>
    public int StueckVonObjektPfad(uint objekt, int pfad) =>
        _objektPfad.TryGetValue((objekt, pfad), out var s) ? s : -1;

    /// <summary>
    /// Stops without a known position are left out, so the result can be shorter than the input.
    /// The name may be empty.
    /// </summary>
    public List<(uint id, double x, double z, string name)> HaltePunkte(IEnumerable<uint> halte)
    {
        var l = new List<(uint, double, double, string)>();
        foreach (var id in halte)
            if (Ort(id, out var p))
                l.Add((id, p.x, p.z, HalteName(id)));
        return l;
    }

    /// <summary>
    /// Has to run after all pieces and _objektPfad exist, and after _links and _halteNamen are
    /// loaded, because LaufAblegen uses all of them. Each chain is cut into runs at every entry
    /// that does not resolve to a piece. Only stops that have both a name and a position from the
    /// tiles take part.
    /// </summary>
    private void TtrWegeBauen(IReadOnlyList<string> schichten)
    {
        _ttr = Ttr.Laden(TtDateien(schichten, ".ttr"));
        if (_ttr is null) return;
        // Halteorte unseres Fahrplans — die Eintragung am Fahrweg geht von ihnen aus.
        var halte = new List<(uint id, double x, double z)>();
        foreach (var id in _halteNamen.Keys)
            if (_objekte.TryGetValue(id, out var p)) halte.Add((id, p.x, p.z));

        int aufgeloest = 0, luecken = 0, laeufe = 0, paare = 0, schonImLink = 0, zuKurz = 0;
        // Histogram of the distance from each stop to its nearest run point: five 5 m bands below
        // HalteWeite, then one band for everything at or above it.
        int[] weiten = new int[6];
        foreach (var kette in _ttr.Ketten)
        {
            var lauf = new List<int>();
            foreach (var (objekt, pfad) in kette.Stuecke)
            {
                var idx = StueckVonObjektPfad(objekt, pfad);
                // An unresolved entry closes the current run and starts a new one, so a run never
                // bridges a hole.
                if (idx < 0) { luecken++; LaufAblegen(lauf, halte, weiten, ref laeufe, ref paare, ref schonImLink, ref zuKurz); lauf = new(); continue; }
                aufgeloest++;
                lauf.Add(idx);
            }
            LaufAblegen(lauf, halte, weiten, ref laeufe, ref paare, ref schonImLink, ref zuKurz);
        }
        TtrBefund = $"ttr[dateien={_ttr.Zahl} eintraege={_ttr.Eintraege} stuecke={aufgeloest} luecken={luecken} laeufe={laeufe} paare={paare} schonImLink={schonImLink} zuKurz={zuKurz} weite<5m={weiten[0]} 5-10={weiten[1]} 10-15={weiten[2]} 15-20={weiten[3]} 20-25={weiten[4]} darueber={weiten[5]}]"
            + (_pruefGleich + _pruefUmweg + _pruefFalsch > 0
                ? $" gegenprobe[gleich={_pruefGleich} umweg={_pruefUmweg} falsch={_pruefFalsch}" + (_pruefBeispiel.Length > 0 ? $" z.B. {_pruefBeispiel}" : "") + "]"
                : " gegenprobe[keine Paare in beiden Quellen]");
    }

    /// <summary>
    /// Stores .ttr spans between stop pairs for one run of consecutive pieces. A run is counted
    /// even when fewer than two stops exist; otherwise each nearby stop is pinned to the run
    /// position of its nearest sample point, and every ordered pair of different stops is checked.
    /// The run is appended to _ttrLaeufe only when it produced at least one pair.
    /// </summary>
    private void LaufAblegen(List<int> lauf, List<(uint id, double x, double z)> halte,
        int[] weiten, ref int laeufe, ref int paare, ref int schonImLink, ref int zuKurz)
    {
        if (lauf.Count == 0) return;
        laeufe++;
        if (halte.Count < 2) return;
        // Umgrenzung des Laufs grob vorab: Halte außerhalb scheiden billig aus.
        double x0 = double.MaxValue, x1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
        foreach (var i in lauf)
        {
            var s = _stuecke[i];
            for (int k = 0; k < s.X.Length; k++)
            {
                if (s.X[k] < x0) x0 = s.X[k]; if (s.X[k] > x1) x1 = s.X[k];
                if (s.Z[k] < z0) z0 = s.Z[k]; if (s.Z[k] > z1) z1 = s.Z[k];
            }
        }
        // Eintragung: jeder Halt an den nächsten Stützpunkt des Laufs, sofern nah genug.
        var eintr = new List<(int stueck, uint id, double x, double z)>();
        foreach (var (id, hx, hz) in halte)
        {
            // A stop more than HalteWeite outside the box cannot be within HalteWeite of any run
            // point, so the inner search is skipped.
            if (hx < x0 - HalteWeite || hx > x1 + HalteWeite || hz < z0 - HalteWeite || hz > z1 + HalteWeite) continue;
            double best = double.MaxValue;
            int arg = -1;
            for (int s = 0; s < lauf.Count; s++)
            {
                var sc = _stuecke[lauf[s]];
                for (int k = 0; k < sc.X.Length; k++)
                {
                    double dx = sc.X[k] - hx, dz = sc.Z[k] - hz;
                    double d = dx * dx + dz * dz;
                    // arg is the position within the run, not the piece index, so sorting on it
                    // orders stops along the run.
                    if (d < best) { best = d; arg = s; }
                }
            }
            if (arg < 0) continue;
            var dist = Math.Sqrt(best);
            // Example: a stop 12.3 m from its nearest point lands in band 2. At exactly 25 m it
            // lands in the last band but is still pinned, because the check below uses <=.
            int bucket = dist < 5 ? 0 : dist < 10 ? 1 : dist < 15 ? 2 : dist < 20 ? 3 : dist < HalteWeite ? 4 : 5;
            weiten[bucket]++;
            if (dist <= HalteWeite) eintr.Add((arg, id, hx, hz));
        }
        // After sorting, j < k means stop j lies at or before stop k along the run, so each key is
        // directed in driving order along the chain. Stops on the same piece keep no guaranteed
        // order, since List.Sort is not stable.
        eintr.Sort((a, b) => a.stueck.CompareTo(b.stueck));
        // The index this run will get if it is appended; every pair from this run refers to it
        // before the run is actually added.
        int erster = _ttrLaeufe.Count;
        bool angelegt = false;
        for (int j = 0; j < eintr.Count; j++)
            for (int k = j + 1; k < eintr.Count; k++)
            {
                if (eintr[j].id == eintr[k].id) continue;
                var schluessel = (eintr[j].id, eintr[k].id);
                // Wo der Stationslink schon eine Route für dieses Paar hat, gilt er; der .ttr-Weg
                // dient dann nur der Gegenprobe.
                if (_links is not null && _links.Weg(eintr[j].id, eintr[k].id, out var linkKette))
                {
                    schonImLink++;
                    Gegenprobe(lauf, eintr[j].stueck, eintr[k].stueck, linkKette,
                        eintr[j].id, eintr[k].id, eintr[j].x, eintr[j].z, eintr[k].x, eintr[k].z);
                    continue;
                }
                var an = eintr[j].stueck;
                var bis = eintr[k].stueck;
                double ex = eintr[j].x - eintr[k].x, ez = eintr[j].z - eintr[k].z;
                double luft = Math.Sqrt(ex * ex + ez * ez);
                double laenge = 0;
                // Sums the full length of every piece from the first stop's piece to the second's,
                // both ends included.
                for (int s = an; s <= bis; s++) laenge += _stuecke[lauf[s]].Laenge;
                // Kürzer als die Luftlinie: die Eintragung taugt nicht.
                if (luft > 1 && laenge < luft * 0.9) { zuKurz++; continue; }
                // Je Paar gilt der kürzeste Abschnitt.
                if (!_ttrWege.TryGetValue(schluessel, out var alt) || alt.b - alt.a > bis - an)
                {
                    _ttrWege[schluessel] = (erster, an, bis);
                    angelegt = true;
                    paare++;
                }
            }
        if (angelegt) _ttrLaeufe.Add(lauf);
    }

    /// <summary>Gegenprobe: trägt auch die .ttr des Fahrplans zwischen diesen Halten einen Weg
    /// ein, so wird die Länge der Stücke unter beiden Wegen verglichen.</summary>
    private void Gegenprobe(List<int> lauf, int ab, int bis, List<(uint objekt, int pfad)> linkKette,
        uint von, uint nach, double vx, double vz, double nx, double nz)
    {
        if (ab > bis) return;
        // Ist der Abschnitt kürzer als die Luftlinie, ist die Eintragung unsicher — dann
        // schweigt die Gegenprobe.
        {
            double ex = vx - nx, ez = vz - nz;
            double eintrag = Math.Sqrt(ex * ex + ez * ez);
            double laengeDazwischen = 0;
            for (int i = ab; i <= bis; i++) laengeDazwischen += _stuecke[lauf[i]].Laenge;
            if (eintrag > 1 && laengeDazwischen < eintrag * 0.9) return;
        }
        double linkLaenge = 0;
        foreach (var (kennung, pfad) in linkKette)
        {
            var s = StueckVonObjektPfad(kennung, pfad);
            if (s < 0) return;
            linkLaenge += _stuecke[s].Laenge;
        }
        if (linkLaenge <= 0) return;
        double ttrLaenge = 0;
        for (int i = ab; i <= bis; i++) ttrLaenge += _stuecke[lauf[i]].Laenge;
        // Example: a .ttr span of 1200 m against a 1000 m link gives 1.2 and counts as a detour. A
        // ratio below 0.85 or above 2.0 counts as wrong, and only the first wrong pair is kept as
        // an example.
        double q = ttrLaenge / linkLaenge;
        if (q is >= 0.85 and <= 1.15) _pruefGleich++;
        else if (q is > 1.15 and <= 2.0) _pruefUmweg++;   // .ttr-Weg am Link vorbei = Umweg
        else
        {
            _pruefFalsch++;
            if (_pruefBeispiel.Length == 0)
                _pruefBeispiel = $"{HalteName(von)} -> {HalteName(nach)} {ttrLaenge:0}m statt {linkLaenge:0}m";
        }
    }

    public Stueck StueckHolen(int i) => _stuecke[i];

    /// <summary>Anzahl Gleisstücke mit hinterlegtem Tempolimit.</summary>
    public int TempoRegeln => _tempo.Count;

    /// <summary>Hinterlegtes Tempolimit eines Gleisstückes, 0 wenn keines.</summary>
    public int TempoVon(int stueck) => _tempo.TryGetValue(stueck, out var v) ? v : 0;

    /// <summary>Tempolimit am nächstgelegenen Gleisstück zur Position (innerhalb 8 m), 0 wenn
    /// dort keines hinterlegt ist, -1 wenn kein Stück nah genug liegt. <paramref name="kurs"/>
    /// (rad) lässt nur annähernd parallele Stücke zu; fehlt er, gewinnt das räumlich Nächste.</summary>
    public int TempoAn(double x, double z, double kurs, bool kursBekannt)
    {
        int cx0 = (int)Math.Floor(x / 50), cz0 = (int)Math.Floor(z / 50);
        double best = 8 * 8;                               // innerhalb von 8 m der Achse
        int bestI = -1;
        double cs = Math.Cos(kurs), sn = Math.Sin(kurs);
        var geprueft = new HashSet<int>();
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!_gitter.TryGetValue((cx0 + dx, cz0 + dz), out var kandidaten)) continue;
                foreach (var i in kandidaten)
                {
                    // Dasselbe Stück kann in mehreren Gitterzellen stehen.
                    if (!geprueft.Add(i)) continue;
                    var s = _stuecke[i];
                    for (int k = 0; k + 1 < s.X.Length; k++)
                    {
                        double ax = s.X[k], az = s.Z[k], bx = s.X[k + 1], bz = s.Z[k + 1];
                        double ddx = bx - ax, ddz = bz - az;
                        double l2 = ddx * ddx + ddz * ddz;
                        if (l2 < 1e-6) continue;
                        if (kursBekannt)
                        {
                            double parallel = Math.Abs((ddx * cs + ddz * sn) / Math.Sqrt(l2));
                            if (parallel < 0.7) continue;  // quer liegende Stücke aussortieren
                        }
                        // t is clamped so the nearest point stays on the segment. Example: segment
                        // (0,0)→(10,0) and position (4,3) give t = 0.4, nearest point (4,0) and a
                        // squared distance of 9, within the 64 limit.
                        double t = Math.Clamp(((x - ax) * ddx + (z - az) * ddz) / l2, 0, 1);
                        double ex = ax + t * ddx - x, ez = az + t * ddz - z;
                        double d = ex * ex + ez * ez;
                        if (d < best) { best = d; bestI = i; }
                    }
                }
            }
        return bestI >= 0 ? TempoVon(bestI) : -1;
    }

    /// <summary>
    /// Piece index to the rounded value of its [rule] speedlimit entry; a later rule for the same
    /// piece overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<int, int> _tempo = new();
    /// <summary>
    /// 50 m cell to the pieces that have at least one sample point in that cell; filled by
    /// StueckAnlegen, read by TempoAn and NaechstesStueck.
    /// </summary>
    private readonly Dictionary<(int, int), List<int>> _gitter = new();
    private const double KnotenNaehe = 4.5;
    private const double Raster = 4;
    /// <summary>
    /// 4 m cell to the nodes stored there; each node is stored once, in the cell of the endpoint
    /// that created it, at that endpoint's position.
    /// </summary>
    private readonly Dictionary<(int cx, int cz), List<(double x, double z, long id)>> _knotenRaster = new();
    /// <summary>
    /// Node ids are handed out from 0 upwards and never reused.
    /// </summary>
    private long _naechsteKnotenId;

    /// <summary>
    /// Metres per tile; 300 unless KachelGroesseMessen found a usable measurement.
    /// </summary>
    public double KachelGroesse { get; private set; } = 300;

    /// <summary>
    /// Map name to loaded instance, or to null for a failed load. Every access goes through
    /// lock(_cache), either as a lock statement or through Monitor.
    /// </summary>
    private static readonly Dictionary<string, Fahrweg?> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kachelgröße eines bereits geladenen Fahrwegs, ohne zu laden; sonst 300.</summary>
    public static double KachelGroesseWennGeladen(string kartenName)
    {
        if (string.IsNullOrWhiteSpace(kartenName)) return 300;
        lock (_cache)
            return _cache.TryGetValue(kartenName, out var w) && w is not null ? w.KachelGroesse : 300;
    }

    /// <summary>Bereits geladener Fahrweg — ohne zu laden und ohne auf die Sperre zu warten;
    /// ist der Cache gerade gesperrt, kommt null.</summary>
    public static Fahrweg? WennGeladen(string kartenName)
    {
        if (string.IsNullOrWhiteSpace(kartenName)) return null;
        // TryEnter without a timeout returns at once when another thread holds the lock, so a load
        // in progress yields null instead of a wait.
        if (!System.Threading.Monitor.TryEnter(_cache)) return null;
        try { return _cache.TryGetValue(kartenName, out var w) ? w : null; }
        finally { System.Threading.Monitor.Exit(_cache); }
    }

    /// <summary>
    /// Names whose background load has already been started; entries are never removed, so a second
    /// call for the same map does nothing.
    /// </summary>
    private static readonly HashSet<string> _vorgeladen = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Öffnet den Fahrweg der Karte im Hintergrund (einmal pro Karte und Sitzung).</summary>
    public static void ImHintergrundLaden(string kartenName)
    {
        if (string.IsNullOrWhiteSpace(kartenName)) return;
        lock (_vorgeladen) if (!_vorgeladen.Add(kartenName)) return;
        // Exceptions are swallowed; the result reaches other callers only through the cache that
        // Fuer fills.
        System.Threading.Tasks.Task.Run(() => { try { Fuer(kartenName); } catch { } });
    }

    public (double x, double z)? HaltOrt(uint id) =>
        Ort(id, out var p) ? (p.x, p.z) : null;

    /// <summary>Kachelgröße (Meter je Kachel) aus den Splines: wo ein Spline in eine andere
    /// Kachel weiterführt, ergibt der Versatz zwischen seinem Ende und dem Kopf des Folgesplines
    /// die Größe; der Median gilt. Ohne `[worldcoordinates]` in global.cfg bleibt es bei 300.</summary>
    private static double KachelGroesseMessen(List<(string datei, int col, int row)> kacheln, string ordner)
    {
        try
        {
            var glob = Path.Combine(ordner, "global.cfg");
            bool kartenKoordinaten = false;
            if (File.Exists(glob))
                foreach (var g in Zeilen(glob))
                    if (g.Equals("[worldcoordinates]", StringComparison.OrdinalIgnoreCase)) { kartenKoordinaten = true; break; }
            if (!kartenKoordinaten) return 300;
            var koepfe = new Dictionary<uint, (int ksp, int kgl, double px, double pz, double win, double laenge, double radius, uint nach)>();
            foreach (var k in kacheln)
            {
                string[] z;
                try { z = Zeilen(k.datei); } catch { continue; }
                for (int i = 0; i + 11 < z.Length; i++)
                {
                    if (z[i] != "[spline]" && z[i] != "[spline_h]") continue;
                    if (uint.TryParse(z[i + 3], out var s) && uint.TryParse(z[i + 5], out var nach)
                        && Zahl(z[i + 6]) is { } px && Zahl(z[i + 8]) is { } pz && Zahl(z[i + 9]) is { } win
                        && Zahl(z[i + 10]) is { } laenge && Zahl(z[i + 11]) is { } radius)
                    {
                        koepfe[s] = (k.col, k.row, px, pz, win, laenge, radius, nach);
                        i += 11;
                    }
                }
            }
            var verf = new List<double>();
            foreach (var (ksp, kgl, px, pz, win, laenge, radius, nach) in koepfe.Values)
            {
                if (nach == 0 || !koepfe.TryGetValue(nach, out var folge))
                {
                    continue;
                }
                if (folge.ksp == ksp && folge.kgl == kgl)
                {
                    continue;
                }
                double a = win * Math.PI / 180;
                double ex, ez;
                // A straight spline runs along (sin a, cos a). For an arc, the centre lies at
                // radius·(cos a, −sin a) from the start and the end angle is a + length/radius;
                // Streckenzug uses the same formula.
                if (radius == 0) { ex = px + laenge * Math.Sin(a); ez = pz + laenge * Math.Cos(a); }
                else
                {
                    double ende = a + laenge / radius;
                    double cx = px + radius * Math.Cos(a), cz = pz - radius * Math.Sin(a);
                    ex = cx - radius * Math.Cos(ende);
                    ez = cz + radius * Math.Sin(ende);
                }
                // A follower that differs in both column and row contributes two samples, one per
                // axis.
                if (folge.ksp != ksp) verf.Add((ex - folge.px) / (folge.ksp - ksp));
                if (folge.kgl != kgl) verf.Add((ez - folge.pz) / (folge.kgl - kgl));
            }
            if (verf.Count < 3) return 300;
            verf.Sort();
            var w = verf[verf.Count / 2];
            return w is >= 250 and <= 500 ? w : 300;
        }
        catch { return 300; }
    }


    /// <summary>Größen der in sich zusammenhängenden Graphenteile (für das Log).</summary>
    public List<int> Zusammenhang()
    {
        var besucht = new HashSet<long>();
        var groessen = new List<int>();
        var stapel = new Stack<long>();
        foreach (var start in _kanten.Keys)
            if (besucht.Add(start))
            {
                int n = 1;
                stapel.Push(start);
                while (stapel.Count > 0)
                {
                    var k = stapel.Pop();
                    if (_kanten.TryGetValue(k, out var adj))
                        foreach (var (ziel, _, _) in adj)
                            if (besucht.Add(ziel)) { n++; stapel.Push(ziel); }
                }
                groessen.Add(n);
            }
        return groessen;
    }

    public int StueckZahl => _stuecke.Count;
    public int KnotenZahl => _kanten.Count;     // untere Schätzung: Knoten ohne Kanten fehlen
    public int HalteZahl => _objekte.Count;

    // ---------------------------------------------------------------------
    // Laden der Karte.
    // ---------------------------------------------------------------------

    public static Fahrweg? Fuer(string kartenName)
    {
        if (string.IsNullOrWhiteSpace(kartenName)) return null;
        lock (_cache)
        {
            if (_cache.TryGetValue(kartenName, out var weg))
            {
                // Hat sich der Spieltag geändert und gelten andere Chrono-Stände, wird neu gelesen.
                if (weg != null && (weg._chronoTagGelesen != ChronoTag()))
                {
                    var omsi = PluginInstaller.FindOmsiDir();
                    // When neither the OMSI directory nor the map folder can be found, od stays
                    // empty and the cached entry is kept.
                    var od = string.IsNullOrEmpty(omsi) ? "" : KartenOrdner(omsi, kartenName);
                    weg._chronoTagGelesen = ChronoTag();
                    if (od.Length > 0 && ChronoSignatur(ChronoGueltig(od, weg._chronoTagGelesen)) != weg.ChronoStand)
                        _cache.Remove(kartenName);   // veralteter Cache: neu lesen (unten)
                    else return weg;
                }
                else return weg;                     // auch „gescheitert" gilt (kein ewiges Neulesen)
            }
            Fahrweg? geladen = null;
            try { geladen = Laden(kartenName); } catch { }
            _cache[kartenName] = geladen;            // Scheitern wird gleichfalls gemerkt
            return geladen;
        }
    }

    /// <summary>Kachelliste einer Karte: Kacheldateien und ihre Lage.</summary>
    internal static List<(string datei, int col, int row)> Kacheln(string ordner)
    {
        var kacheln = new List<(string datei, int col, int row)>();
        var glob = Path.Combine(ordner, "global.cfg");
        if (File.Exists(glob))
        {
            try
            {
                var z = Zeilen(glob);
                for (int i = 0; i + 3 < z.Length; i++)
                {
                    if (z[i] != "[map]")
                    {
                        continue;
                    }
                    if (int.TryParse(z[i + 1], out var c) && int.TryParse(z[i + 2], out var r)
                        && z[i + 3].Length > 0)
                    {
                        var datei = Path.Combine(ordner, z[i + 3]);
                        if (File.Exists(datei)) kacheln.Add((datei, c, r));
                    }
                    i += 3;
                }
            }
            catch { }
        }
        if (kacheln.Count > 0) return kacheln;
        // Nichts aus global.cfg — dann die Kacheln direkt ermitteln (tile_COL_ROW).
        foreach (var m in Directory.EnumerateFiles(ordner, "tile_*.map"))
        {
            var t = Path.GetFileNameWithoutExtension(m).Split('_');
            if (t.Length == 3 && int.TryParse(t[1], out var c) && int.TryParse(t[2], out var r))
                kacheln.Add((m, c, r));
        }
        return kacheln;
    }

    /// <summary>
    /// Returns null when no OMSI directory or no matching map folder is found; Fuer caches that
    /// null like any other failure.
    /// </summary>
    private static Fahrweg? Laden(string kartenName)
    {
        var omsi = PluginInstaller.FindOmsiDir();
        if (string.IsNullOrEmpty(omsi)) return null;
        var ordner = KartenOrdner(omsi, kartenName);
        if (ordner.Length == 0) return null;
        return AusOrdner(ordner, omsi);
    }

    /// <summary>Vorgegebener Spieltag (JJJJMMTT); 0 oder älter als 1900 = heutiges Datum.</summary>
    public static int ChronoDatum { get; set; } = 0;
    /// <summary>
    /// ChronoDatum must be strictly greater than 19000101 to count; otherwise the local date is
    /// encoded as year·10000 + month·100 + day.
    /// </summary>
    internal static int ChronoTag() =>
        ChronoDatum > 19000101 ? ChronoDatum : DateTime.Today.Year * 10000 + DateTime.Today.Month * 100 + DateTime.Today.Day;
    /// <summary>Am Tag gültige Chrono-Ordner der Karte nach ihrer Chrono.cfg
    /// (`[startdate]`/`[enddate]`), aufsteigend nach Startdatum, dann nach Namen.</summary>
    internal static List<string> ChronoGueltig(string ordner, int tag)
    {
        var liste = new List<(int seit, string pfad)>();
        try
        {
            var chrono = Path.Combine(ordner, "Chrono");
            if (!Directory.Exists(chrono)) return new List<string>();
            foreach (var d in Directory.EnumerateDirectories(chrono))
            {
                var cfg = Path.Combine(d, "Chrono.cfg");
                if (!File.Exists(cfg)) continue;
                string[] z;
                try { z = Zeilen(cfg); } catch { continue; }
                int von = 0, bis = 99999999;
                for (int i = 0; i + 1 < z.Length; i++)
                {
                    if (z[i] == "[startdate]" && int.TryParse(z[i + 1], out var v)) von = v;
                    else if (z[i] == "[enddate]" && int.TryParse(z[i + 1], out var b) && b > 0) bis = b;
                }
                if (von != 0 && tag >= von && tag <= bis) liste.Add((von, d));
            }
        }
        catch { }
        return liste.OrderBy(x => x.seit).ThenBy(x => x.pfad, StringComparer.OrdinalIgnoreCase)
                     .Select(x => x.pfad).ToList();
    }
    /// <summary>Fingerabdruck einer gültigen Chrono-Schichtung.</summary>
    private static string ChronoSignatur(List<string> staende) => string.Join("|", staende.Select(Path.GetFileName));

    /// <summary>Schichten für die Fahrplandaten: der Kartenordner, darüber die am Tag gültigen
    /// Chrono-Ordner.</summary>
    internal static List<string> TtSchichten(string kartenOrdner, int tag = 0)
    {
        var s = new List<string> { kartenOrdner };
        s.AddRange(ChronoGueltig(kartenOrdner, tag > 19000101 ? tag : ChronoTag()));
        return s;
    }

    /// <summary>
    /// Walks the layers from the last (topmost) down. In each layer it tries the exact path first,
    /// then a case-insensitive scan of TTData. Returns an empty string when no layer has the file.
    /// </summary>
    internal static string TtDatei(IReadOnlyList<string> schichten, string name)
    {
        // Erster Treffer von oben — und groß/klein ignorierend.
        for (int i = schichten.Count - 1; i >= 0; i--)
        {
            var p = Path.Combine(schichten[i], "TTData", name);
            if (File.Exists(p)) return p;
            try
            {
                var ordner = Path.Combine(schichten[i], "TTData");
                if (!Directory.Exists(ordner)) continue;
                foreach (var f in Directory.EnumerateFiles(ordner))
                    if (string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                        return f;
            }
            catch { }
        }
        return "";
    }

    /// <summary>Alle TTData-Dateien mit der Endung über alle Schichten; bei gleichem Namen
    /// gewinnt die oberste Schicht. Nach Dateinamen sortiert.</summary>
    internal static List<string> TtDateien(IReadOnlyList<string> schichten, string endung)
    {
        // von unten nach oben gemischt: die oberste Schicht gewinnt
        var aktuell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in schichten)
        {
            var ordner = Path.Combine(s, "TTData");
            try
            {
                if (!Directory.Exists(ordner)) continue;
                foreach (var f in Directory.EnumerateFiles(ordner))
                    if (f.EndsWith(endung, StringComparison.OrdinalIgnoreCase))
                        aktuell[Path.GetFileName(f)] = f;
            }
            catch { }
        }
        var liste = aktuell.Values.ToList();
        liste.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(Path.GetFileName(a), Path.GetFileName(b))); // deterministisch, plattformgleich (keine dateisystemabhängige Enumeration)
        return liste;
    }

    /// <summary>Kartenordner unter `maps`: direkter Treffer, sonst Vergleich mit gefalteter
    /// Groß-/Kleinschreibung, Zeichen außerhalb ASCII als '?'.</summary>
    public static string KartenOrdner(string omsi, string name)
    {
        if (string.IsNullOrWhiteSpace(omsi) || string.IsNullOrWhiteSpace(name)) return "";
        var fallen = new Func<string, string>(s => new string(s.Select(c =>
            c > 127 ? '?' : char.ToLowerInvariant(c)).ToArray())); // ASCII-Falten (Umlaute)
        var maps = Path.Combine(omsi, "maps");
        // A name with characters not allowed in file names goes straight to the folding
        // comparison.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
        {
            // direkter Treffer unter gültigem Namen
            var direkt = Path.Combine(maps, name);
            if (Directory.Exists(direkt)) return direkt;
        }
        { // Groß-/Kleinschreibung / Umlaute im Ordnernamen
            var soll = fallen(name);
            try
            {
                foreach (var d in Directory.EnumerateDirectories(maps))
                    if (fallen(Path.GetFileName(d)) == soll) return d;
            }
            catch { }
        }
        return "";
    }

    /// <summary>Fahrweg aus einem Kartenordner: Objekte und Splines aller Kacheln (samt
    /// gleichnamiger Kacheln in gültigen Chrono-Ordnern), Tempolimits aus `[rule]`-Einträgen,
    /// danach die .ttr-Läufe. Null, wenn kein Gleisstück entstand.</summary>
    public static Fahrweg? AusOrdner(string ordner, string omsi)
    {
        if (string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner)) return null;
        if (string.IsNullOrWhiteSpace(omsi)) return null;
        var weg = new Fahrweg();
        var kacheln = Kacheln(ordner);
        weg.KachelGroesse = KachelGroesseMessen(kacheln, ordner);
        weg._kartenOrdner = ordner;
        foreach (var (datei, ksp, kgl) in kacheln)
            weg._kachelLage[Path.GetFileName(datei)] = (ksp, kgl);
        var kachelGroesse = weg.KachelGroesse;
        weg._chronoTagGelesen = ChronoTag();
        var chronoGueltig = ChronoGueltig(ordner, weg._chronoTagGelesen);
        weg.ChronoStand = ChronoSignatur(chronoGueltig);
        var schichten = new List<string> { ordner };
        schichten.AddRange(chronoGueltig);
        weg._links = Stnlinks.Laden(schichten);
        HalteNamenLesen(schichten, weg._halteNamen);           // busstops.cfg + Fahrpläne
        // Per-load parse caches keyed by relative path; the .sli file is parsed twice with
        // different path types, so drive paths and rail paths need separate caches.
        var splGesehen = new Dictionary<string, List<(double pos, int pfad)>>(StringComparer.OrdinalIgnoreCase);
        var schienenGesehen = new Dictionary<string, List<(double pos, int pfad)>>(StringComparer.OrdinalIgnoreCase);
        var scoGesehen = new Dictionary<string, List<(double x, double z, double winkel, double laenge, double radius, int pfad)>>(StringComparer.OrdinalIgnoreCase);
        // Gleichnamige Kacheln in den gültigen Chrono-Ordnern werden zusätzlich gelesen.
        var vermessen = new List<(string datei, int col, int row)>(kacheln.Count);
        foreach (var (datei, col, row) in kacheln)
        {
            vermessen.Add((datei, col, row));
            foreach (var s in chronoGueltig)
            {
                var alt = Path.Combine(s, Path.GetFileName(datei));
                if (File.Exists(alt)) vermessen.Add((alt, col, row));
            }
        }
        foreach (var (datei, kk_col, kk_row) in vermessen)
        {
            string[] z;
            try { z = Zeilen(datei); } catch { weg._lesefehler.Add(datei); continue; }
            // Maps path numbers of the object or spline just read to their pieces, so that a
            // following [rule] can find its piece; every other section header clears it.
            var nummern = new Dictionary<int, int>();          // Pfadnummer -> Gleisstück des letzten Objekts/Splines
            for (int i = 0; i < z.Length; i++)
            {
                if (z[i] == "[rule]")
                {
                    // A [rule] line is followed by the path number, the word speedlimit and the
                    // value; only values strictly between 0 and 300 are kept.
                    if (i + 3 < z.Length && z[i + 2] == "speedlimit" && int.TryParse(z[i + 1], out var nr)
                        && nummern.TryGetValue(nr, out var parent)
                        && Zahl(z[i + 3]) is { } tempo && tempo is > 0 and < 300)
                        weg._tempo[parent] = (int)Math.Round(tempo);
                    continue;
                }
                if (z[i].StartsWith('[') && z[i] != "[object]" && z[i] != "[spline]" && z[i] != "[spline_h]")
                    nummern.Clear();
                if (z[i] == "[object]")
                {
                    nummern.Clear();
                    if (i + 7 >= z.Length) continue;
                    var psi = z[i + 2];
                    if (!uint.TryParse(z[i + 3], out var kennung)) continue;
                    if (Zahl(z[i + 4]) is not { } px) continue;
                    if (Zahl(z[i + 5]) is not { } pz) continue;
                    if (Zahl(z[i + 7]) is not { } win) continue;
                    var objX = kk_col * kachelGroesse + px;
                    var objZ = kk_row * kachelGroesse + pz;
                    weg._objekte[kennung] = (objX, objZ);
                    weg.DateiMerken(omsi, psi);
                    foreach (var (pfx, pfz, pwin, plaenge, pradius, pidx) in ScoPfade(omsi, psi, scoGesehen))
                    {
                        // Rotates the path's local offset by the object angle; the piece angle is
                        // the object angle plus the path angle. Example: at 90°, a path at local
                        // (0, 10) gets the offset (10, 0).
                        var a = win * Math.PI / 180;
                        var dx = pfx * Math.Cos(a) + pfz * Math.Sin(a);
                        var dz = -pfx * Math.Sin(a) + pfz * Math.Cos(a);
                        var sidx = weg.StueckAnlegen(objX + dx, objZ + dz, win + pwin, plaenge, pradius);
                        if (sidx >= 0)
                        {
                            weg._objektPfad[(kennung, pidx)] = sidx;
                            nummern[pidx] = sidx;
                        }
                    }
                    // Skips the fixed object lines; any later lines of the block fail the section
                    // tests and are passed over.
                    i += 7;
                    continue;
                }
                if (z[i] != "[spline]" && z[i] != "[spline_h]") continue;
                nummern.Clear();
                if (i + 11 >= z.Length) continue;
                weg.DateiMerken(omsi, z[i + 2]);
                var fahrPfade = SliPfade(omsi, z[i + 2], splGesehen);
                var schienenPfade = SliPfade(omsi, z[i + 2], schienenGesehen, art: 2);
                if (fahrPfade.Count == 0 && schienenPfade.Count == 0) { i += 11; continue; }
                if (Zahl(z[i + 6]) is not { } sx || Zahl(z[i + 8]) is not { } sz
                    || Zahl(z[i + 9]) is not { } swin || Zahl(z[i + 10]) is not { } slaenge
                    || Zahl(z[i + 11]) is not { } sradius || slaenge <= 0 || slaenge > 2000) { i += 11; continue; }
                var rad = swin * Math.PI / 180;
                // With the negated sine, the offset (cos, −sin) is perpendicular to the travel
                // direction (sin, cos), so sPos shifts a path sideways. At angle 0 it shifts along
                // +x.
                var cos = Math.Cos(rad); var sin = -Math.Sin(rad);
                // An unparsable id leaves splId at 0, so the pieces are still built but cannot be
                // found by (id, path number).
                uint.TryParse(z[i + 3], out var splId);
                // Fahrpfade: seitlich versetzt, im Bogen mit entsprechend geändertem Radius und Länge.
                foreach (var (sPos, pidx) in fahrPfade)
                {
                    // A shifted path on an arc gets radius minus offset and a length scaled in
                    // proportion. Example: radius 100, length 50, offset 2 give radius 98 and
                    // length 49. An offset that reaches or passes the radius gives a length of 0
                    // or less, and that path is skipped.
                    var radius = sradius == 0 ? 0 : sradius - sPos;
                    var laenge = sradius == 0 ? slaenge : slaenge * (radius / sradius);
                    if (laenge <= 0) continue;
                    var sidx = weg.StueckAnlegen(kk_col * kachelGroesse + sx + sPos * cos, kk_row * kachelGroesse + sz + sPos * sin,
                        swin, laenge, radius, fahrPfade.Count);
                    if (sidx >= 0 && splId != 0) weg._objektPfad[(splId, pidx)] = sidx;
                    if (sidx >= 0) nummern[pidx] = sidx;
                }
                // Schienenpfade: nur für die Kartenansicht.
                foreach (var (sPos, _) in schienenPfade)
                {
                    var radius = sradius == 0 ? 0 : sradius - sPos;
                    var laenge = sradius == 0 ? slaenge : slaenge * (radius / sradius);
                    if (laenge <= 0) continue;
                    weg._schienen.Add(Streckenzug(kk_col * kachelGroesse + sx + sPos * cos, kk_row * kachelGroesse + sz + sPos * sin,
                        swin, laenge, radius));
                }
                i += 11;
            }
        }
        // Without any piece the load counts as failed and null is returned, which Fuer caches.
        if (weg._stuecke.Count > 0) weg.TtrWegeBauen(schichten);
        return weg._stuecke.Count > 0 ? weg : null;
    }

    // ---------------------------------------------------------------------
    // Dateien lesen.
    // ---------------------------------------------------------------------

    private static string[] Zeilen(string pfad)
    {
        // Mit BOM FF FE als UTF-16LE, sonst als Latin-1; Zeilen getrimmt.
        var b = File.ReadAllBytes(pfad);
        string text = (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            ? System.Text.Encoding.Unicode.GetString(b, 2, b.Length - 2)
            : System.Text.Encoding.Latin1.GetString(b);
        var z = text.Split('\n');
        for (int i = 0; i < z.Length; i++) z[i] = z[i].Trim();
        return z;
    }

    /// <summary>
    /// Example: "1,5" becomes "1.5" and parses as 1.5; text that still does not parse gives null.
    /// </summary>
    private static double? Zahl(string s)
    {
        // Dezimalkomma wie Dezimalpunkt.
        return double.TryParse(s.Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : (double?)null;
    }

    /// <summary>Bis zu <paramref name="wieviel"/> Zahlen aus den Zeilen nach <paramref name="i"/> —
    /// nicht lesbare Zeilen werden übersprungen; Schluss beim nächsten Abschnitt oder nach 40 Zeilen.</summary>
    private static List<double> ZahlenNach(string[] z, int i, int wieviel)
    {
        var l = new List<double>(wieviel);
        for (int k = i + 1; k < Math.Min(i + 40, z.Length) && l.Count < wieviel; k++)
        {
            if (z[k].StartsWith('[')) break;
            if (Zahl(z[k]) is { } v) l.Add(v);
        }
        return l;
    }

    /// <summary>Pfade einer Spline-Datei der gewünschten Art (0 = Fahrpfad, 2 = Schiene): seitlicher
    /// Versatz und Pfadnummer.</summary>
    private static List<(double pos, int pfad)> SliPfade(string omsi, string rel,
        Dictionary<string, List<(double pos, int pfad)>> cache, int art = 0)
    {
        if (cache.TryGetValue(rel, out var gel)) return gel;
        var liste = new List<(double pos, int pfad)>();
        try
        {
            var z = Zeilen(Path.Combine(omsi, rel.Replace('\\', Path.DirectorySeparatorChar)));
            int pidx = -1;
            for (int i = 0; i < z.Length; i++)
            {
                if (!IstPfad(z[i])) continue;
                pidx++;
                var pl = ZahlenNach(z, i, 5);
                if (pl.Count >= 5 && (int)pl[0] == art)
                    liste.Add((pl[1], pidx));
            }
        }
        catch { }
        cache[rel] = liste;
        return liste;
    }

    private static bool IstPfad(string zeile) => zeile == "[path]" || zeile == "[path_2]";

    /// <summary>Fahrpfade einer Objektdatei: Lage, Winkel, Länge, Radius und Pfadnummer.</summary>
    private static List<(double x, double z, double winkel, double laenge, double radius, int pfad)> ScoPfade(
        string omsi, string rel,
        Dictionary<string, List<(double x, double z, double winkel, double laenge, double radius, int pfad)>> cache)
    {
        if (cache.TryGetValue(rel, out var gel)) return gel;
        var liste = new List<(double x, double z, double winkel, double laenge, double radius, int pfad)>();
        int pidx = -1;
        try
        {
            var z = Zeilen(Path.Combine(omsi, rel.Replace('\\', Path.DirectorySeparatorChar)));
            for (int i = 0; i < z.Length; i++)
            {
                if (!IstPfad(z[i])) continue;
                pidx++;
                var pl = ZahlenNach(z, i, 12);
                if (pl.Count >= 12 && (int)pl[8] == 0)
                {
                    if (pl[5] <= 0) continue;
                    if (pl[5] > 500) continue;
                    liste.Add((pl[0], pl[1], pl[3], pl[5], pl[4], pidx));
                }
            }
        }
        catch { }
        cache[rel] = liste;
        return liste;
    }

    /// <summary>Polylinie aus sieben Punkten für eine Gerade oder einen Bogen.</summary>
    private static (float[] x, float[] z) Streckenzug(double x, double z, double winkelGrad,
        double laenge, double radius)
    {
        double rad = winkelGrad * Math.PI / 180;
        var px = new float[7]; var pz = new float[7];
        px[0] = (float)x; pz[0] = (float)z;
        if (radius == 0)
        {
            for (int i = 1; i <= 6; i++)
            {
                double d = laenge * i / 6;
                px[i] = (float)(x + d * Math.Sin(rad));
                pz[i] = (float)(z + d * Math.Cos(rad));
            }
        }
        else
        {
            double bogen = laenge / radius;
            double cx = x + radius * Math.Cos(rad), cz = z - radius * Math.Sin(rad);
            for (int i = 1; i <= 6; i++)
            {
                double n = rad + bogen * i / 6;
                px[i] = (float)(cx - radius * Math.Cos(n));
                pz[i] = (float)(cz + radius * Math.Sin(n));
            }
        }
        return (px, pz);
    }

    /// <summary>
    /// Appends the piece, takes its first and last points as graph nodes, links them both ways with
    /// the absolute length, and enters the piece in the 50 m cell of each of its points. Returns
    /// the new index; Spuren is kept only as a byte between 1 and 8.
    /// </summary>
    private int StueckAnlegen(double x, double z, double winkelGrad, double laenge, double radius,
        int spuren = 1)
    {
        var (px, pz) = Streckenzug(x, z, winkelGrad, laenge, radius);
        int idx = _stuecke.Count;
        _stuecke.Add(new Stueck(px, pz, Math.Abs(laenge), (byte)Math.Clamp(spuren, 1, 8)));
        long kv = Knoten(px[0], pz[0]);
        long kh = Knoten(px[6], pz[6]);
        Kante(kv, kh, Math.Abs(laenge), idx);
        Kante(kh, kv, Math.Abs(laenge), idx);
        foreach (var p in px.Zip(pz, (a, b) => (a, b)))
        {
            int gx = (int)Math.Floor(p.a / 50.0), gz = (int)Math.Floor(p.b / 50.0);
            if (!_gitter.TryGetValue((gx, gz), out var liste)) _gitter[(gx, gz)] = liste = new();
            // Aufeinanderfolgende Punkte in derselben Zelle tragen das Stück nur einmal ein.
            if (liste.Count == 0 || liste[^1] != idx) liste.Add(idx);
        }
        return idx;
    }

    /// <summary>Knotenkennung für einen Endpunkt: Endpunkte innerhalb von 4,5 m fallen in
    /// denselben Knoten (nächster gewinnt), sonst entsteht ein neuer.</summary>
    private long Knoten(double x, double z)
    {
        int cx = (int)Math.Floor(x / 4), cz = (int)Math.Floor(z / 4);
        long best = -1; double bd = 4.5 * 4.5;
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!_knotenRaster.TryGetValue((cx + dx, cz + dz), out var kandidaten)) continue;
                foreach (var (kx, kz, kid) in kandidaten)
                {
                    double d = (kx - x) * (kx - x) + (kz - z) * (kz - z);
                    if (d <= bd) { bd = d; best = kid; }
                }
            }
        if (best >= 0) return best;
        long neu = _naechsteKnotenId++;
        if (!_knotenRaster.TryGetValue((cx, cz), out var liste)) _knotenRaster[(cx, cz)] = liste = new();
        liste.Add((x, z, neu));
        return neu;
    }

    /// <summary>
    /// Adds one directed edge; callers add the reverse edge themselves.
    /// </summary>
    private void Kante(long von, long nach, double laenge, int stueck)
    {
        if (!_kanten.TryGetValue(von, out var liste)) _kanten[von] = liste = new();
        liste.Add((nach, laenge, stueck));
    }

    /// <summary>Sucht nicht gefundene Halte in Chrono-Kacheln, unlesbaren Kacheln und Kacheln,
    /// die nicht in global.cfg stehen; merkt Ort und Fundstelle oder, wo nichts taugt, den Grund.</summary>
    private void Nachsuchen(List<uint> ids)
    {
        lock (_nachsucheSperre)
        {
            var offen = new HashSet<uint>(ids.Where(id => !_fundort.ContainsKey(id)));
            if (offen.Count == 0 || _kartenOrdner.Length == 0) return;
            var dateien = new List<(string datei, bool verwertbar)>();
            try
            {
                var chrono = Path.Combine(_kartenOrdner, "Chrono");
                if (Directory.Exists(chrono))
                    foreach (var m in Directory.EnumerateFiles(chrono, "tile_*.map", SearchOption.AllDirectories))
                        dateien.Add((m, true));
            }
            catch { }
            foreach (var m in _lesefehler) dateien.Add((m, true));
            try
            {
                foreach (var m in Directory.EnumerateFiles(_kartenOrdner, "tile_*.map"))
                    if (!_kachelLage.ContainsKey(Path.GetFileName(m))) dateien.Add((m, false));
            }
            catch { }
            var gesehen = new Dictionary<uint, string>();
            foreach (var (datei, verwertbar) in dateien)
            {
                if (offen.Count == 0) break;
                string[] z;
                try { z = Zeilen(datei); } catch { continue; }
                var rel = Path.GetRelativePath(_kartenOrdner, datei);
                for (int i = 0; i < z.Length; i++)
                {
                    // Only lines that are purely a number of at least four characters, starting
                    // with a digit and matching an open id, are candidates.
                    if (z[i].Length < 4 || !char.IsDigit(z[i][0]) || !uint.TryParse(z[i], out var id) || !offen.Contains(id)) continue;
                    int kopf = i;
                    while (kopf > 0 && i - kopf < 12 && !z[kopf].StartsWith('[')) kopf--;
                    var abschnitt = z[kopf];
                    if (abschnitt == "[varparent]") continue;
                    if (abschnitt == "[object]" && i == kopf + 3 && verwertbar && i + 2 < z.Length
                        && Zahl(z[i + 1]) is { } ox && Zahl(z[i + 2]) is { } oz && KachelVon(datei) is { } kachel)
                    {
                        // The same tile-based placement as in AusOrdner, using the measured
                        // KachelGroesse.
                        _nachgefunden[id] = (kachel.col * KachelGroesse + ox, kachel.row * KachelGroesse + oz);
                        _fundort[id] = rel;
                        offen.Remove(id);
                        continue;
                    }
                    if (!gesehen.ContainsKey(id))
                        gesehen[id] = rel + (verwertbar ? "" : " (nicht in global.cfg)") + " " + abschnitt;
                }
            }
            foreach (var id in offen)
                _fundort[id] = gesehen.TryGetValue(id, out var wo) ? wo : "nirgends";
        }
    }

    /// <summary>Fahrtroute (.ttr) zum Namen, ohne Pfad und Endung, groß/klein ignorierend.</summary>
    private Ttr.Kette? SpurKette(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || _ttr is null) return null;
        var n = name.Trim().Replace('/', '\\');
        var schnitt = n.LastIndexOf('\\');
        if (schnitt >= 0) n = n[(schnitt + 1)..];
        if (n.EndsWith(".ttr", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        lock (_ttrNamenSperre)
        {
            if (_ttrNachName is null)
            {
                _ttrNachName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < _ttr.Ketten.Count; i++)
                    _ttrNachName.TryAdd(_ttr.Ketten[i].Name, i);
            }
            return _ttrNachName.TryGetValue(n, out var k) ? _ttr.Ketten[k] : null;
        }
    }

    /// <summary>Gleisstücke der Fahrtroute zwischen zwei Einträgen; null mit Grund in
    /// <see cref="SpurGrund"/>, wenn Folge, Abstand der Halte oder Lücken nicht passen.</summary>
    private List<int>? FahrtspurStuecke(Ttr.Kette kette, int e1, int e2, (double x, double z) a, (double x, double z) b)
    {
        if (e1 < 0 || e2 <= e1 || e2 >= kette.Stuecke.Count)
        {
            SpurGrund = "folge";
            return null;
        }
        if (!AmEintrag(kette, e1, a) || !AmEintrag(kette, e2, b))
        {
            SpurGrund = "abstand";
            return null;
        }
        var stuecke = new List<int>(e2 - e1 + 1);
        bool luecke = false;
        for (int e = e1; e <= e2; e++)
        {
            var (objekt, pfad) = kette.Stuecke[e];
            var s = StueckVonObjektPfad(objekt, pfad);
            if (s < 0) { luecke = true; continue; }
            // Fehlende Stücke sind nur erlaubt, wenn die Enden danach wieder nah beieinander liegen.
            if (luecke && stuecke.Count > 0 && EndenAbstand(stuecke[^1], s) > LueckeWeite)
            {
                SpurGrund = "stueck";
                return null;
            }
            luecke = false;
            stuecke.Add(s);
        }
        if (stuecke.Count == 0)
        {
            SpurGrund = "stueck";
            return null;
        }
        return stuecke;
    }

    /// <summary>Nächster Eintrag der Fahrtroute ab <paramref name="ab"/> zum Halt (innerhalb
    /// <see cref="SpurWeite"/>), -1 wenn keiner.</summary>
    private int EintragSchaetzen(Ttr.Kette kette, (double x, double z) p, int ab)
    {
        // Starts at ab, so with the caller passing the last match the estimated entries never go
        // backwards.
        int best = -1;
        double bd = SpurWeite;
        for (int e = Math.Max(0, ab); e < kette.Stuecke.Count; e++)
        {
            var (objekt, pfad) = kette.Stuecke[e];
            var s = StueckVonObjektPfad(objekt, pfad);
            if (s < 0) continue;
            var st = _stuecke[s];
            double dx = st.X[0] - p.x, dz = st.Z[0] - p.z;
            // Cheap pre-filter: every point of a piece lies within its length of its first point,
            // so if the first point is farther than the best distance plus that length, the piece
            // cannot win.
            if (dx * dx + dz * dz > (bd + st.Laenge) * (bd + st.Laenge)) continue;
            var d = AbstandZuStueck(s, p.x, p.z);
            // Strictly less keeps the earliest entry among equal distances.
            if (d < bd) { bd = d; best = e; }
        }
        return best;
    }

    /// <summary>Liegt der Halt an dem Eintrag oder einem seiner Nachbarn?</summary>
    private bool AmEintrag(Ttr.Kette kette, int e, (double x, double z) p)
    {
        // Checks the entry itself and its direct neighbours, clamped to the ends of the chain.
        for (int i = Math.Max(0, e - 1); i <= Math.Min(kette.Stuecke.Count - 1, e + 1); i++)
        {
            var (objekt, pfad) = kette.Stuecke[i];
            var s = StueckVonObjektPfad(objekt, pfad);
            if (s >= 0 && AbstandZuStueck(s, p.x, p.z) <= SpurWeite) return true;
        }
        return false;
    }

    /// <summary>Kleinster Abstand zwischen den Enden zweier Gleisstücke.</summary>
    private double EndenAbstand(int s1, int s2)
    {
        var a = _stuecke[s1];
        var b = _stuecke[s2];
        double best = double.MaxValue;
        // Compares the first and last points of both pieces, four combinations, and returns the
        // smallest distance.
        foreach (var i in new[] { 0, a.X.Length - 1 })
            foreach (var k in new[] { 0, b.X.Length - 1 })
            {
                double dx = a.X[i] - b.X[k], dz = a.Z[i] - b.Z[k];
                best = Math.Min(best, dx * dx + dz * dz);
            }
        return Math.Sqrt(best);
    }

    /// <summary>Abstand eines Punktes zur Polylinie eines Gleisstückes.</summary>
    private double AbstandZuStueck(int stueck, double px, double pz)
    {
        var s = _stuecke[stueck];
        double best = double.MaxValue;
        // A single-point piece is measured directly; a segment of zero length falls back to t = 0,
        // so no division by zero occurs.
        if (s.X.Length == 1)
            return Math.Sqrt((s.X[0] - px) * (s.X[0] - px) + (s.Z[0] - pz) * (s.Z[0] - pz));
        for (int k = 0; k + 1 < s.X.Length; k++)
        {
            double ax = s.X[k], az = s.Z[k], bx = s.X[k + 1], bz = s.Z[k + 1];
            double dx = bx - ax, dz = bz - az;
            double l2 = dx * dx + dz * dz;
            double t = l2 > 0 ? Math.Clamp(((px - ax) * dx + (pz - az) * dz) / l2, 0, 1) : 0;
            double ex = ax + t * dx - px, ez = az + t * dz - pz;
            double d = ex * ex + ez * ez;
            if (d < best) best = d;
        }
        return Math.Sqrt(best);
    }

    /// <summary>Kachellage einer Kacheldatei: aus global.cfg, sonst aus dem Namen tile_COL_ROW.</summary>
    private (int col, int row)? KachelVon(string datei)
    {
        // The name lookup comes first, so a tile listed in global.cfg keeps its listed position
        // even if its file name suggests another.
        if (_kachelLage.TryGetValue(Path.GetFileName(datei), out var lage)) return lage;
        var t = Path.GetFileNameWithoutExtension(datei).Split('_');
        if (t.Length == 3 && int.TryParse(t[1], out var c) && int.TryParse(t[2], out var r))
            return (c, r);
        return null;
    }

    // ---------------------------------------------------------------------
    // Dijkstra über den Streckengraph
    // ---------------------------------------------------------------------

    /// <summary>Streckenzug über die Halte für die Kartenansicht: je Etappe die Gleisstücke als
    /// Polylinien, eine Luftlinie (<c>luft</c>) wo kein Weg gefunden wurde.</summary>
    public List<(float[] x, float[] z, bool luft)> Suchen(IEnumerable<uint> stationen, string? spurName = null, IReadOnlyList<int>? spurEintraege = null)
    {
        var abschnitte = new List<(float[] x, float[] z, bool luft)>();
        var pos = new List<(double x, double z)>();
        var kennung = new List<uint>();
        int halteZahl = 0, nichtGefunden = 0;
        var fehlt = new List<uint>();
        // A list or array is used as it is; any other sequence is copied once so it can be counted
        // and indexed.
        var haltenamen = stationen as IList<uint> ?? stationen.ToList();
        // unbekannte Halte in weiteren Kacheln nachsuchen
        var fehlende = haltenamen.Distinct().Where(id => !_objekte.ContainsKey(id)).ToList();
        if (fehlende.Count > 0) Nachsuchen(fehlende);
        var spurKette = SpurKette(spurName);
        bool fahrt = spurKette.HasValue && spurEintraege != null && spurEintraege.Count == haltenamen.Count;
        var ziel = new List<int>();   // Eintrag in der Fahrtroute (oder -1) je gefundenem Halt
        int ap = -1;
        foreach (var id in haltenamen)
        {
            halteZahl++; ap++;
            // ap counts every input stop, including those not found, so spurEintraege stays
            // aligned with the input while ziel holds only found stops.
            if (Ort(id, out var p)) { pos.Add(p); kennung.Add(id); ziel.Add(fahrt ? spurEintraege![ap] : -1); }
            else { nichtGefunden++; if (fehlt.Count < 6) fehlt.Add(id); }
        }
        int geschaetzt = 0;
        if (spurKette.HasValue && !fahrt && pos.Count >= 2)
        {
            var guete = 0;
            for (int i = 0; i < pos.Count; i++)
            {
                // Each search starts at the last entry found. Example: entries 4, −1, 9 let the
                // third search start at 4; two stops on the same entry later fail in
                // FahrtspurStuecke as "folge".
                var e = EintragSchaetzen(spurKette.Value, pos[i], guete);
                ziel[i] = e; if (e >= 0) { guete = e; geschaetzt++; }
            }
        }
        LetzteEintraege = ziel.ToArray();
        LetzteKennungen = kennung.ToArray();
        var nachgesucht = fehlende.Where(_fundort.ContainsKey)
            .Take(6).Select(id => $"{id}@{_fundort[id]}").ToList();
        Diag = $"Weg[halte={halteZahl} gefunden={pos.Count} unbekannt={nichtGefunden}"
            + (fehlt.Count > 0 ? $" fehlt={string.Join(",", fehlt)}" : "")
            + $" objekte={_objekte.Count}"
            + (DateienFehlen > 0 ? $" dateienFehlen={DateienFehlen} ({string.Join("; ", _dateienFehlen.Take(3))})" : "")
            + (ChronoStand.Length > 0 ? $" chrono={_chronoTagGelesen}:{ChronoStand}" : "")
            + (nachgesucht.Count > 0 ? " nachgesucht=" + string.Join(",", nachgesucht) : "")
            + (_lesefehler.Count > 0 ? $" lesefehler={_lesefehler.Count} ({Path.GetFileName(_lesefehler[0])})" : "")
            + "]";
        if (pos.Count < 2) return abschnitte;

        // Streckenzug je Etappe: (1) Fahrtroute, (2) Stationslink, (3) .ttr-Lauf, (4) Suche im Graph, (5) Luftlinie.
        int nLink = 0, nLinkProb = 0, nTtr = 0, nSuche = 0, nLuft = 0, nFahrt = 0;
        int nVerworfen = 0; var grundGezaehlt = new Dictionary<string, int>();
        Spur.Clear();
        // After a graph-searched leg, the next graph search must start from the node where that
        // leg ended, so consecutive searched legs join up; every other source resets it.
        long? erzwungen = null;                  // Endknoten der letzten gesuchten Etappe
        for (int i = 0; i < pos.Count - 1; i++)
        {
            if (spurKette.HasValue && ziel[i] >= 0 && ziel[i + 1] >= 0)
            {
                var stFahrt = FahrtspurStuecke(spurKette.Value, ziel[i], ziel[i + 1], pos[i], pos[i + 1]);
                if (stFahrt is not null)
                {
                    foreach (var s in stFahrt) abschnitte.Add((_stuecke[s].X, _stuecke[s].Z, false));
                    nFahrt++;
                    SpurZeile(kennung[i], kennung[i + 1], $"Fahrtroute {spurKette.Value.Name}", stFahrt.Count);
                    erzwungen = null;
                    continue;
                }
                nVerworfen++;
                grundGezaehlt[SpurGrund] = grundGezaehlt.GetValueOrDefault(SpurGrund) + 1;
            }
            // Only with estimated entries. Example: entries 5, −1, −1, 9 at positions 2 to 5 give
            // ende = 5; pieces for entries 5 to 9 are drawn once, three legs are logged, and the
            // loop resumes at 5.
            if (spurKette.HasValue && geschaetzt > 0 && ziel[i] >= 0 && ziel[i + 1] < 0)
            {
                // durchfahrene Halte ohne Eintrag: bis zum nächsten Halt mit Eintrag
                int ende = i + 2; while (ende < pos.Count && ziel[ende] < 0) ende++;
                var stDurch = ende < pos.Count
                    ? FahrtspurStuecke(spurKette.Value, ziel[i], ziel[ende], pos[i], pos[ende]) : null;
                if (stDurch is not null)
                {
                    foreach (var s in stDurch) abschnitte.Add((_stuecke[s].X, _stuecke[s].Z, false));
                    for (int k = i; k < ende; k++)
                    { nFahrt++; SpurZeile(kennung[k], kennung[k + 1],
                        $"Fahrtroute {spurKette.Value.Name} (durchfahren, Halt ohne Eintrag)", k == i ? stDurch.Count : 0); }
                    erzwungen = null;
                    i = ende - 1;
                    continue;
                }
                if (ende < pos.Count) { nVerworfen++; grundGezaehlt[SpurGrund] = grundGezaehlt.GetValueOrDefault(SpurGrund) + 1; }
            }
            if (_links is not null)
            {
                List<int>? linkKette = null;
                bool gefunden = false; int linkRoh = 0; string verfehlt = ""; string punkt = ""; int stammnr = 0;
                // The link source can return several variants; the first in which every entry
                // resolves to a piece is used. Any later one is marked as an earlier state, with
                // the first variant's missing piece noted.
                foreach (var kette in _links.Wege(kennung[i], kennung[i + 1]))
                {
                    if (!gefunden) { gefunden = true; linkRoh = kette.Count; }
                    var stuecke = new List<int>(kette.Count);
                    bool vollstaendig = true;
                    foreach (var (objekt, pfad) in kette)
                    {
                        var s = StueckVonObjektPfad(objekt, pfad);
                        if (s < 0)
                        {
                            vollstaendig = false;
                            if (stammnr == 0) verfehlt = $", fehlt {objekt}/{pfad}";
                            break;
                        }
                        stuecke.Add(s);
                    }
                    if (!vollstaendig || stuecke.Count == 0) { stammnr++; continue; }   // nächste (ältere) Variante des Links versuchen
                    linkKette = stuecke;
                    punkt = stammnr > 0 ? " (frueherer Stand" + verfehlt + ")" : "";
                    break;
                }
                if (linkKette is not null)
                {
                    foreach (var s in linkKette) abschnitte.Add((_stuecke[s].X, _stuecke[s].Z, false));
                    nLink++;
                    SpurZeile(kennung[i], kennung[i + 1], "Stationslink" + punkt, linkKette.Count);
                    erzwungen = null;
                    continue;
                }
                if (gefunden) { nLinkProb++; SpurZeile(kennung[i], kennung[i + 1], "Link unvollstaendig" + verfehlt, linkRoh); }
            }
            // The stored span is bounds-checked against the run before use.
            if (_ttrWege.TryGetValue((kennung[i], kennung[i + 1]), out var tw)
                && tw.lauf < _ttrLaeufe.Count)
            {
                var lauf = _ttrLaeufe[tw.lauf];
                if (tw.a >= 0 && tw.b < lauf.Count && tw.a <= tw.b)
                {
                    for (int s = tw.a; s <= tw.b; s++)
                        abschnitte.Add((_stuecke[lauf[s]].X, _stuecke[lauf[s]].Z, false));
                    nTtr++;
                    SpurZeile(kennung[i], kennung[i + 1], ".ttr", tw.b - tw.a + 1);
                    erzwungen = null;
                    continue;
                }
            }
            // Suche im Graph zwischen den Enden der nächstgelegenen Stücke; die vorige Etappe
            // gibt, wenn gesucht, den Startknoten vor.
            int vonStueck = NaechstesStueck(pos[i]);
            int nachStueck = NaechstesStueck(pos[i + 1]);
            List<int>? route = null; double best = double.MaxValue; long? bestNach = null;
            if (vonStueck >= 0 && nachStueck >= 0)
                foreach (var von in erzwungen is { } ev ? new[] { ev } : Enden(vonStueck))
                    foreach (var end in Enden(nachStueck))
                    {
                        var (r, laenge) = Dijkstra(von, end);
                        if (r is not null && laenge < best) { best = laenge; route = r; bestNach = end; }
                    }
            if (route is not null)
            {
                foreach (var s in route) abschnitte.Add((_stuecke[s].X, _stuecke[s].Z, false));
                nSuche++;
                SpurZeile(kennung[i], kennung[i + 1], "gesucht", route.Count);
                erzwungen = bestNach;
            }
            else
            {
                // The fallback is a two-point line flagged true so the map view can draw it
                // differently.
                abschnitte.Add((new float[] { (float)pos[i].x, (float)pos[i + 1].x },
                                new float[] { (float)pos[i].z, (float)pos[i + 1].z }, true));
                nLuft++;
                SpurZeile(kennung[i], kennung[i + 1], "LUFTLINIE - kein Weg gefunden", 0);
                erzwungen = null;
            }
        }
        Diag = Diag + $" abschnitte={abschnitte.Count} luftlinien={nLuft}"
            + (spurName is null ? "" : $" fahrt={nFahrt}"
                + (nVerworfen > 0 ? $"/verworfen={nVerworfen}({string.Join(",", grundGezaehlt.Select(kv => kv.Key + ":" + kv.Value))})" : "")
                + (geschaetzt > 0 ? $"/geschaetzt={geschaetzt}von{pos.Count}" : "") + (spurKette.HasValue ? "" : $"({spurName} nicht gefunden)"))
            + $" link={nLink} ttr={nTtr} suche={nSuche}"
            + (nLinkProb > 0 ? $" linkUnvollstaendig={nLinkProb}" : "")
            + (_links is null ? " links=keine" : $" links={_links.Zahl}")
            + (_ttrWege.Count > 0 ? $" ttrPaare={_ttrWege.Count}" : "");
        return abschnitte;
    }

    /// <summary>
    /// Resolves both ends through Knoten, the lookup used when the piece was added; the sequence is
    /// lazy and runs again each time it is enumerated.
    /// </summary>
    private IEnumerable<long> Enden(int stueck)
    {
        var s = _stuecke[stueck];
        yield return Knoten(s.X[0], s.Z[0]);
        yield return Knoten(s.X[^1], s.Z[^1]);
    }

    /// <summary>
    /// Measures to sample points, not to segments, and returns −1 when no piece has a point in the
    /// 5×5 block of 50 m cells.
    /// </summary>
    private int NaechstesStueck((double x, double z) pos)
    {
        int best = -1; double bd = double.MaxValue;
        int cx = (int)Math.Floor(pos.x / 50), cz = (int)Math.Floor(pos.z / 50);
        for (int dx = -2; dx <= 2; dx++)
            for (int dz = -2; dz <= 2; dz++)
            {
                if (!_gitter.TryGetValue((cx + dx, cz + dz), out var liste)) continue;
                foreach (var i in liste)
                {
                    var s = _stuecke[i];
                    for (int k = 0; k < s.X.Length; k++)
                    {
                        double d = (s.X[k] - pos.x) * (s.X[k] - pos.x) + (s.Z[k] - pos.z) * (s.Z[k] - pos.z);
                        if (d < bd) { bd = d; best = i; }
                    }
                }
            }
        return best;
    }

    /// <summary>Kürzester Weg (Dijkstra) von Knoten zu Knoten. Rückgabe: Folge der Gleisstücke.</summary>
    private (List<int>? route, double laenge) Dijkstra(long start, long ziel)
    {
        if (start == ziel) return (new List<int>(), 0);
        var dist = new Dictionary<long, double> { [start] = 0 };
        var vorher = new Dictionary<long, (long knoten, int stueck)>();
        var queue = new PriorityQueue<long, double>();
        queue.Enqueue(start, 0);
        int schritte = 0;
        while (queue.TryDequeue(out var k, out var d))
        {
            if (k == ziel) break;
            if (d > (dist.TryGetValue(k, out var dk) ? dk : double.MaxValue) + 1e-9) continue;
            if (++schritte > 200000) break;
            if (_kanten.TryGetValue(k, out var adj))
                foreach (var (nach, laenge, stueck) in adj)
                {
                    double nd = d + laenge;
                    if (nd < (dist.TryGetValue(nach, out var dn) ? dn : double.MaxValue))
                    {
                        dist[nach] = nd;
                        vorher[nach] = (k, stueck);
                        queue.Enqueue(nach, nd);
                    }
                }
        }
        if (!vorher.ContainsKey(ziel)) return (null, double.MaxValue);
        var route = new List<int>();
        long cur = ziel;
        // Walks the predecessor links back from the goal, collecting the piece of each step, then
        // reverses them into driving order. More than 20000 steps gives (null, MaxValue).
        while (cur != start)
        {
            var (vor, stueck) = vorher[cur];
            route.Add(stueck);
            cur = vor;
            if (route.Count > 20000) return (null, double.MaxValue);
        }
        route.Reverse();
        return (route, dist[ziel]);
    }
}
