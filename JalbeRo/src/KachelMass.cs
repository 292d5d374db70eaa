namespace JalbeRo;

/// <summary>
/// Kachelmaße einer Karte in Metern, je Achse gemessen. Wechselt der Bus die Kachel, springt
/// seine Lage in der Kachel um eine Kachelbreite zurück, die Weltlage (AbsPosition) aber nicht:
/// der Unterschied ist die Kachelbreite, ihr Vorzeichen sagt, ob die Achse gespiegelt läuft.
/// Karten ohne Weltkoordinaten haben 300-Meter-Kacheln. Springt die Weltlage mit der Kachel,
/// ist sie nicht weltfest: dann taugt sie weder zum Messen noch zum Orten.
/// </summary>
internal sealed class KachelMass
{
    private const float Regel = 300f;
    private const float Kleinste = 100f, Groesste = 1000f;
    /// <summary>Mehr Abstand zwischen Welt- und Kachellage gilt als Sprung.</summary>
    private const float Sprung = 20f;
    /// <summary>Langsamer ist kein Kachelwechsel, sondern ein Versetzen.</summary>
    private const float MindestTempo = 0.5f;
    /// <summary>So weit darf eine Messung vom bisherigen Mittel abweichen.</summary>
    private const float Abweichung = 0.02f;

    public Func<string, bool?>? Weltkoordinaten;
    public Func<string, (float x, float z)?>? Gemerkt;
    public Action<string, float?, float?>? Merken;
    public Func<string, bool>? GemerktWackelig;
    public Action<string>? MerkenWackelig;

    public float X { get; private set; } = Regel;
    public float Z { get; private set; } = Regel;
    public int Messungen { get; private set; }
    public int MessungenX { get; private set; }
    public int MessungenZ { get; private set; }
    public bool GespiegeltX { get; private set; }
    public bool GespiegeltZ { get; private set; }
    public bool VomMitspielerX { get; private set; }
    public bool VomMitspielerZ { get; private set; }
    public bool? HatWeltkoordinaten { get; private set; }
    /// <summary>Geht die Weltlage stetig über Kachelgrenzen? null, solange es offen ist.</summary>
    public bool? AbsWeltfest { get; private set; }
    /// <summary>Die zuletzt verworfene Messung mit Grund, leer, solange keine verworfen wurde.</summary>
    public string Verworfen { get; private set; } = "";

    private string? _karte;
    private (int gx, int gy, float x, float z, double absX, double absZ)? _letzte;
    private double _summeX, _summeZ;

    /// <summary>
    /// Eine Lage des Busses. True, wenn daraus eine Messung angenommen wurde.
    /// </summary>
    public bool Melden(string karte, int gx, int gy, float x, float z, double absX, double absZ, float speed)
    {
        if (karte != _karte) Wechseln(karte);
        var vorher = _letzte;
        // Ohne gelesene Weltlage (0/0) gibt es nichts zu vergleichen.
        bool weltlage = absX != 0 || absZ != 0;
        _letzte = weltlage ? (gx, gy, x, z, absX, absZ) : null;
        if (karte.Length == 0 || !weltlage || vorher is not var (agx, agy, ax, az, aAbsX, aAbsZ)) return false;

        // Kachelbreiten, um die sich Welt- und Kachellage gegeneinander verschoben haben
        double rx = absX - x - (aAbsX - ax), rz = absZ - z - (aAbsZ - az);
        int dgx = gx - agx, dgy = gy - agy;
        if (dgx == 0 && dgy == 0)
        {
            if (Math.Abs(rx) > Sprung || Math.Abs(rz) > Sprung) Wackelig();
            return false;
        }
        // Stillstand oder mehrere Kacheln auf einmal: versetzt, nicht gefahren
        if (speed < MindestTempo || Math.Abs(dgx) > 1 || Math.Abs(dgy) > 1) return false;

        bool neu = false;
        if (dgx != 0) neu |= Achse("X", rx / dgx, ref _summeX, x: true);
        if (dgy != 0) neu |= Achse("Z", rz / dgy, ref _summeZ, x: false);
        if (!neu) return false;
        Messungen++;
        AbsWeltfest ??= true;
        Merken?.Invoke(karte, MessungenX > 0 ? X : null, MessungenZ > 0 ? Z : null);
        return true;
    }

    /// <summary>Maße, die ein Mitspieler gemessen hat (-1: Achse unbekannt); gilt nur für Achsen
    /// ohne eigene Messung.</summary>
    public void VonMitspieler(float x, float z)
    {
        if (HatWeltkoordinaten == false) return;
        if (x > 0 && MessungenX == 0) { X = x; VomMitspielerX = true; }
        if (z > 0 && MessungenZ == 0) { Z = z; VomMitspielerZ = true; }
    }

    private bool Achse(string name, double wert, ref double summe, bool x)
    {
        int n = x ? MessungenX : MessungenZ;
        double mass = Math.Abs(wert);
        // Die Weltlage ist mit der Kachel mitgesprungen.
        if (mass < Sprung) { Wackelig(); return false; }
        if (mass < Kleinste || mass > Groesste)
        {
            Verworfen = $"{name} {mass:0.0} m: nicht zwischen {Kleinste:0} und {Groesste:0} m";
            return false;
        }
        if (HatWeltkoordinaten == false && Math.Abs(mass - Regel) > Regel * Abweichung)
        {
            Verworfen = $"{name} {mass:0.0} m: ohne Weltkoordinaten gilt {Regel:0} m";
            return false;
        }
        if (n > 0 && Math.Abs(mass - summe / n) > summe / n * Abweichung)
        {
            Verworfen = $"{name} {mass:0.0} m: weicht vom Mittel {summe / n:0.0} m ab";
            return false;
        }
        summe += mass;
        if (x) { MessungenX = ++n; X = (float)(summe / n); GespiegeltX = wert < 0; VomMitspielerX = false; }
        else { MessungenZ = ++n; Z = (float)(summe / n); GespiegeltZ = wert < 0; VomMitspielerZ = false; }
        return true;
    }

    private void Wackelig()
    {
        if (AbsWeltfest == false) return;
        AbsWeltfest = false;
        if (!string.IsNullOrEmpty(_karte)) MerkenWackelig?.Invoke(_karte!);
    }

    /// <summary>Neue Karte: alles von vorn, dann was über sie bekannt oder gemerkt ist.</summary>
    private void Wechseln(string karte)
    {
        _karte = karte;
        _letzte = null;
        _summeX = _summeZ = 0;
        X = Z = Regel;
        Messungen = MessungenX = MessungenZ = 0;
        GespiegeltX = GespiegeltZ = VomMitspielerX = VomMitspielerZ = false;
        Verworfen = "";
        HatWeltkoordinaten = null;
        AbsWeltfest = null;
        if (karte.Length == 0) return;
        HatWeltkoordinaten = Weltkoordinaten?.Invoke(karte);
        if (GemerktWackelig?.Invoke(karte) == true) AbsWeltfest = false;
        if (HatWeltkoordinaten != false && Gemerkt?.Invoke(karte) is var (gx, gz))
        {
            if (gx > 0) X = gx;
            if (gz > 0) Z = gz;
        }
    }

    /// <summary>
    /// Steht in der global.cfg der Karte "[worldcoordinates]"? null, wenn sie nicht zu lesen ist.
    /// </summary>
    public static bool? WeltkoordinatenAusDatei(string omsiDir, string karte)
    {
        if (string.IsNullOrEmpty(omsiDir) || string.IsNullOrWhiteSpace(karte)) return null;
        try
        {
            var cfg = Path.Combine(omsiDir, "maps", KarteHeilen(omsiDir, karte), "global.cfg");
            return HalteDatei.Zeilen(cfg).Any(z => z.Equals("[worldcoordinates]", StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }

    /// <summary>
    /// Der Kartenordner unter maps, der zum gelesenen Namen gehört. Gibt es ihn nicht so, gilt der
    /// erste, dessen Buchstaben und Ziffern (ASCII, ohne Groß/klein) dieselben sind: so passen
    /// Namen, deren Umlaute oder Zeichen beim Lesen aus dem Spiel verloren gingen.
    /// </summary>
    public static string KarteHeilen(string mapsParent, string karte)
    {
        try
        {
            var maps = Path.Combine(mapsParent, "maps");
            if (Directory.Exists(Path.Combine(maps, karte))) return karte;
            var kern = Kern(karte);
            if (kern.Length == 0) return karte;
            foreach (var name in Directory.EnumerateDirectories(maps).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal))
                if (Kern(name) == kern) return name;
        }
        catch { }
        return karte;
    }

    /// <summary>
    /// Selbsttest der Regeln an nachgestellten Fahrten über Kachelgrenzen; mit einem OMSI-Ordner
    /// dazu, welche seiner Karten Weltkoordinaten haben. 0, wenn alles stimmt, sonst 1.
    /// </summary>
    public static int Probe(string? omsiDir)
    {
        Console.WriteLine("Kachelmass - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}");
        }
        // Eine Fahrt mit 10 m/s über die Grenze von Kachel 0 nach 1 (X oder Z); die Weltlage
        // geht um "welt" Meter je Kachel weiter.
        bool Ueber(KachelMass m, string karte, double welt, bool alsZ = false, float tempo = 10f)
        {
            m.Melden(karte, 0, 0, alsZ ? 5 : 295, alsZ ? 295 : 5, alsZ ? 5 : 295, alsZ ? 295 : 5, tempo);
            return m.Melden(karte, alsZ ? 0 : 1, alsZ ? 1 : 0, alsZ ? 5 : 2, alsZ ? 2 : 5,
                alsZ ? 5 : 2 + welt, alsZ ? 2 + welt : 5, tempo);
        }

        var gemerkt = new List<(string karte, float? x, float? z)>();
        var k = new KachelMass { Weltkoordinaten = _ => true, Merken = (karte, x, z) => gemerkt.Add((karte, x, z)) };
        Pruefe(k.X == 300 && k.Z == 300 && k.MessungenX == 0, "vor der ersten Messung gilt 300 x 300 m");
        Pruefe(Ueber(k, "Stadt", 367.1) && Math.Abs(k.X - 367.1) < 0.01 && k.MessungenX == 1 && k.MessungenZ == 0,
            $"ein Kachelwechsel in X misst 367,1 m (ist {k.X:0.00})");
        Pruefe(k.AbsWeltfest == true && !k.GespiegeltX, "die Weltlage geht stetig weiter: weltfest, nicht gespiegelt");
        Pruefe(gemerkt.Count == 1 && gemerkt[0].karte == "Stadt" && gemerkt[0].x == k.X && gemerkt[0].z == null, "gemerkt wird nur die gemessene Achse");
        Pruefe(!Ueber(k, "Stadt", 420) && Math.Abs(k.X - 367.1) < 0.01 && k.Verworfen.Length > 0,
            "eine abweichende Messung wird verworfen");
        Pruefe(Ueber(k, "Stadt", 367.3, alsZ: true) && Math.Abs(k.Z - 367.3) < 0.01 && k.MessungenZ == 1,
            "Z wird fuer sich gemessen");
        var v = new KachelMass();
        Pruefe(!Ueber(v, "Stadt", 367.1, tempo: 0) && v.MessungenX == 0, "im Stand ist ein Kachelwechsel ein Versetzen");
        Pruefe(!v.Melden("Stadt", 3, 0, 5, 5, 1110, 5, 10) && v.MessungenX == 0, "ueber mehrere Kacheln wird nicht gemessen");

        var g = new KachelMass();
        Pruefe(Ueber(g, "Insel", -305.5) && g.GespiegeltX && Math.Abs(g.X - 305.5) < 0.01,
            "laeuft die Weltlage gegen die Kachelzaehlung, ist X gespiegelt");
        g.VonMitspieler(310, 340);
        Pruefe(Math.Abs(g.X - 305.5) < 0.01 && !g.VomMitspielerX && g.Z == 340 && g.VomMitspielerZ,
            "vom Mitspieler kommt nur die Achse ohne eigene Messung");

        string? wackelig = null;
        var w = new KachelMass { MerkenWackelig = karte => wackelig = karte };
        Pruefe(!Ueber(w, "Dorf", 0) && w.AbsWeltfest == false && wackelig == "Dorf" && w.MessungenX == 0,
            "springt die Weltlage mit der Kachel, ist sie nicht weltfest und wird gemerkt");
        var s = new KachelMass();
        s.Melden("Dorf", 0, 0, 100, 100, 100, 100, 10);
        s.Melden("Dorf", 0, 0, 101, 100, 401, 100, 10);
        Pruefe(s.AbsWeltfest == false, "ein Sprung der Weltlage innerhalb einer Kachel ebenso");

        var o = new KachelMass { Weltkoordinaten = _ => false, Gemerkt = _ => (367.1f, 367.1f) };
        Pruefe(!Ueber(o, "Alt", 367.1) && o.X == 300 && o.HatWeltkoordinaten == false,
            "ohne Weltkoordinaten gilt 300 m, gemerkte und gemessene Abweichung zaehlen nicht");
        var m = new KachelMass { Gemerkt = _ => (371.9f, -1f), GemerktWackelig = _ => true };
        m.Melden("Neu", 0, 0, 1, 1, 0, 0, 0);
        Pruefe(Math.Abs(m.X - 371.9) < 0.01 && m.Z == 300 && m.AbsWeltfest == false && m.MessungenX == 0,
            "eine neue Karte bringt ihre gemerkten Masse mit");

        var ordner = Path.Combine(Path.GetTempPath(), "kachelprobe_" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(ordner, "maps", "Großstadt"));
            File.WriteAllText(Path.Combine(ordner, "maps", "Großstadt", "global.cfg"), "[name]\nGroßstadt\n\n[worldcoordinates]\n52.5\n");
            Directory.CreateDirectory(Path.Combine(ordner, "maps", "Dorf"));
            File.WriteAllText(Path.Combine(ordner, "maps", "Dorf", "global.cfg"), "[name]\nDorf\n");
            Pruefe(KarteHeilen(ordner, "Gro?stadt") == "Großstadt", "ein verstuemmelter Umlaut findet den Ordner");
            Pruefe(KarteHeilen(ordner, "Kleinstadt") == "Kleinstadt", "ohne passenden Ordner bleibt der Name");
            Pruefe(WeltkoordinatenAusDatei(ordner, "Gro?stadt") == true && WeltkoordinatenAusDatei(ordner, "Dorf") == false
                && WeltkoordinatenAusDatei(ordner, "Kleinstadt") == null, "[worldcoordinates] ja, nein, unlesbar");
        }
        finally { try { Directory.Delete(ordner, true); } catch { } }

        if (!string.IsNullOrEmpty(omsiDir) && Directory.Exists(Path.Combine(omsiDir, "maps")))
            foreach (var karte in Directory.EnumerateDirectories(Path.Combine(omsiDir, "maps")).Select(Path.GetFileName))
            {
                var welt = WeltkoordinatenAusDatei(omsiDir!, karte);
                Console.WriteLine($"  {karte}: " + (welt == null ? "global.cfg unlesbar" : welt == true ? "Weltkoordinaten" : "300 m"));
            }

        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }

    private static string Kern(string name)
        => new(name.Where(c => c < 128 && char.IsLetterOrDigit(c)).Select(char.ToLowerInvariant).ToArray());
}
