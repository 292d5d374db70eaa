using System.Globalization;

namespace JalbeRo;

/// <summary>
/// Werkzeuge zum Fahrweg einer Karte (<see cref="Fahrweg"/>): das Streckennetz aus den Kacheln,
/// die Wege der Fahrten (.ttp) zwischen ihren Halten, Fahrtrouten (.ttr), die Nachsuche nicht
/// gefundener Halte, eine Runde ueber alle Karten und die Chrono-Staende. Sie schreiben auf die
/// Konsole, mit ok/FEHLER, wo ein Befund falsch sein kann.
/// </summary>
public static class FahrwegProbe
{
    static void Zeile(bool ok, string text) => Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);

    static (string ordner, Fahrweg? weg) Laden(string omsi, string karte)
    {
        var ordner = Fahrweg.KartenOrdner(omsi, karte);
        var weg = ordner.Length > 0 ? Fahrweg.AusOrdner(ordner, omsi) : null;
        Zeile(weg != null, weg == null ? $"{karte}: kein Fahrweg ({(ordner.Length > 0 ? ordner : "Karte nicht gefunden")})"
            : $"{karte}: {weg.StueckZahl} Stuecke, {weg.KnotenZahl} Knoten, {weg.HalteZahl} Halte, Kachel {weg.KachelGroesse:0} m, "
              + $"Dateien {weg.DateienDa} da/{weg.DateienFehlen} fehlen, Netzteile [{string.Join(",", weg.Zusammenhang())}]");
        return (ordner, weg);
    }

    // Die Fahrten der Karte (neueste Schicht gewinnt) und ihre Halte der Reihe nach.
    static List<(string name, List<uint> halte)> Fahrten(string ordner)
    {
        var liste = new List<(string, List<uint>)>();
        foreach (var datei in Fahrweg.TtDateien(Fahrweg.TtSchichten(ordner), ".ttp"))
            liste.Add((Path.GetFileNameWithoutExtension(datei), Halte(datei)));
        return liste;
    }

    static List<uint> Halte(string datei)
    {
        var z = File.ReadAllLines(datei).Select(l => l.Trim()).ToArray();
        var halte = new List<uint>();
        for (int i = 0; i + 1 < z.Length; i++)
            if ((z[i] == "[station]" || z[i] == "[station_typ2]") && uint.TryParse(z[i + 1], out var id)) halte.Add(id);
        return halte;
    }

    static int Luftlinien(List<(float[] x, float[] z, bool luft)> weg) => weg.Count(a => a.luft);

    /// <summary>Das Netz der Karte und je Fahrt der Weg ueber ihre Halte: ohne Luftlinie ist er ok.</summary>
    public static void Laufen(string omsi, string karte)
    {
        var (ordner, weg) = Laden(omsi, karte);
        if (weg == null) return;
        Console.WriteLine("  " + weg.TtrBefund);
        foreach (var (name, halte) in Fahrten(ordner))
        {
            var abschnitte = weg.Suchen(halte);
            int luft = Luftlinien(abschnitte);
            Zeile(abschnitte.Count > 0 && luft == 0, $"{name}: {halte.Count} Halte, {abschnitte.Count} Abschnitte, {luft} Luftlinien");
        }
    }

    /// <summary>Eine Fahrt Etappe fuer Etappe, mit ihrer Fahrtroute, falls es eine gleichnamige .ttr gibt.</summary>
    public static void EineFahrt(string omsi, string karte, string fahrt)
    {
        var (ordner, weg) = Laden(omsi, karte);
        if (weg == null) return;
        var datei = Fahrweg.TtDatei(Fahrweg.TtSchichten(ordner), fahrt + ".ttp");
        if (datei.Length == 0) { Zeile(false, $"{fahrt}.ttp nicht gefunden"); return; }
        var abschnitte = weg.Suchen(Halte(datei), fahrt);
        foreach (var s in weg.Spur) Console.WriteLine("    " + s);
        Console.WriteLine("  " + weg.Diag);
        Zeile(Luftlinien(abschnitte) == 0, $"{fahrt}: {abschnitte.Count} Abschnitte");
    }

    /// <summary>Jede Fahrt mit gleichnamiger .ttr: folgt jede Etappe der Fahrtroute?</summary>
    public static void Fahrtroute(string omsi, string karte)
    {
        var (ordner, weg) = Laden(omsi, karte);
        if (weg == null) return;
        var routen = new HashSet<string>(Fahrweg.TtDateien(Fahrweg.TtSchichten(ordner), ".ttr")
            .Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
        foreach (var (name, halte) in Fahrten(ordner).Where(f => routen.Contains(f.name)))
        {
            weg.Suchen(halte, name);
            int gefolgt = weg.Spur.Count(s => s.Contains("Fahrtroute"));
            Zeile(weg.Spur.Count > 0 && gefolgt == weg.Spur.Count, $"{name}: {gefolgt} von {weg.Spur.Count} Etappen auf der Fahrtroute");
        }
    }

    /// <summary>Halte aus Busstops.cfg und den Fahrten, die auf den Kacheln fehlen, in weiteren Kacheln suchen.</summary>
    public static void Nachsuche(string omsi, string karte)
    {
        var (ordner, weg) = Laden(omsi, karte);
        if (weg == null) return;
        var ids = new SortedSet<uint>(Fahrten(ordner).SelectMany(f => f.halte));
        var busstops = Fahrweg.TtDatei(Fahrweg.TtSchichten(ordner), "Busstops.cfg");
        if (busstops.Length > 0)
        {
            var z = File.ReadAllLines(busstops, System.Text.Encoding.Latin1).Select(l => l.Trim()).ToArray();
            for (int i = 0; i + 3 < z.Length; i++)
                if (z[i] == "[busstop]" && uint.TryParse(z[i + 3], out var id)) ids.Add(id);
        }
        var fehlend = ids.Where(id => weg.HaltOrt(id) == null).ToList();
        Console.WriteLine($"  {ids.Count} Halte, {fehlend.Count} nicht auf den Kacheln");
        if (fehlend.Count == 0) return;
        weg.Suchen(fehlend);
        foreach (var id in fehlend)
            Console.WriteLine($"    {id} {weg.HalteName(id)}: " + (weg.HaltOrt(id) is { } p
                ? $"nachgefunden bei {p.x.ToString("0.0", CultureInfo.InvariantCulture)}/{p.z.ToString("0.0", CultureInfo.InvariantCulture)}"
                : "nicht zu finden"));
        Console.WriteLine("  " + weg.Diag);
    }

    /// <summary>Eine Runde ueber alle Karten im OMSI-Ordner: wie viel Netz jede hat.</summary>
    public static void KartenRunde(string omsi)
    {
        var maps = Path.Combine(omsi, "maps");
        if (!Directory.Exists(maps)) { Zeile(false, "kein Kartenordner: " + maps); return; }
        foreach (var karte in Directory.GetDirectories(maps).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var weg = Fahrweg.AusOrdner(Path.Combine(maps, karte!), omsi);
            Console.WriteLine($"  {karte,-30} " + (weg == null ? "kein Fahrweg"
                : $"{weg.StueckZahl} Stuecke, {weg.HalteZahl} Halte, {weg.TtrWege} .ttr-Wege, {weg.TempoRegeln} Temporegeln"));
        }
    }

    /// <summary>Die Chrono-Staende eines Kartenordners: ab wann sie gelten und welche Fahrten sie bringen.</summary>
    public static void ChronoFahrten(string kartenOrdner)
    {
        var heute = Fahrweg.ChronoGueltig(kartenOrdner, Fahrweg.ChronoTag()).Select(Path.GetFileName).ToList();
        Console.WriteLine($"  heute ({Fahrweg.ChronoTag()}) gelten: {(heute.Count > 0 ? string.Join(", ", heute) : "keine Chrono-Staende")}");
        var chrono = Path.Combine(kartenOrdner, "Chrono");
        if (!Directory.Exists(chrono)) return;
        var grund = Fahrweg.TtDateien(new[] { kartenOrdner }, ".ttp").Select(Path.GetFileName).ToList();
        foreach (var stand in Directory.GetDirectories(chrono).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
        {
            var cfg = Path.Combine(stand, "Chrono.cfg");
            var z = File.Exists(cfg) ? File.ReadAllLines(cfg).Select(l => l.Trim()).ToArray() : Array.Empty<string>();
            int i = Array.IndexOf(z, "[startdate]");
            int von = i >= 0 && i + 1 < z.Length && int.TryParse(z[i + 1], out var v) ? v : 0;
            if (von == 0) { Console.WriteLine($"  {Path.GetFileName(stand)}: ohne Startdatum, gilt nie"); continue; }
            // Am Starttag gilt der Stand (sofern ihn kein spaeterer verdeckt); seine Fahrten kommen dazu oder ersetzen gleichnamige.
            var gueltig = Fahrweg.ChronoGueltig(kartenOrdner, von);
            var fahrten = Fahrweg.TtDateien(Fahrweg.TtSchichten(kartenOrdner, von), ".ttp");
            var eigene = fahrten.Where(f => f.StartsWith(stand + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName).ToList();
            Zeile(gueltig.Contains(stand), $"{Path.GetFileName(stand)} ab {von}: {fahrten.Count} Fahrten, davon aus dem Stand: "
                + (eigene.Count > 0 ? string.Join(", ", eigene.Select(e => e + (grund.Contains(e, StringComparer.OrdinalIgnoreCase) ? " (ersetzt)" : " (neu)"))) : "keine"));
        }
    }
}
