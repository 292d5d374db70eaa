using System.Text;

namespace JalbeRo;

/// <summary>
/// Stationsverbindungen aus StnLinks.cfg für Vor-/Folgehalt:
/// je Haltepaar die Kette der Zwischenpunkte mit ihren Längen.
/// </summary>
internal sealed class Stnlinks
{
    /// <summary>
    /// Key is (start stop, end stop); the value is the ordered chain of intermediate points with
    /// their lengths.
    /// </summary>
    private readonly Dictionary<(uint, uint), List<(uint Stop, int Laenge)>> _wege = new();

    /// <summary>Verbindungen, die eine spätere Schicht für dasselbe Haltepaar ersetzt hat - die zuletzt ersetzte zuerst.</summary>
    private readonly Dictionary<(uint, uint), List<List<(uint Stop, int Laenge)>>> _frueher = new();

    /// <summary>Anzahl der Haltepaare mit Verbindung.</summary>
    public int Zahl => _wege.Count;

    /// <summary>Die zuletzt gelesene Verbindung zwischen zwei Halten.</summary>
    public bool Weg(uint von, uint nach, out List<(uint Stop, int Laenge)>? stuecke)
        => _wege.TryGetValue((von, nach), out stuecke);

    /// <summary>Wie Weg, danach auch die ersetzten Verbindungen aus früheren Schichten.</summary>
    public IEnumerable<List<(uint Stop, int Laenge)>> Wege(uint von, uint nach)
    {
        // Current connection first, then replaced ones with the most recently replaced first.
        if (_wege.TryGetValue((von, nach), out var neu)) yield return neu;
        if (_frueher.TryGetValue((von, nach), out var frueher))
            foreach (var w in frueher) yield return w;
    }

    /// <summary>
    /// Liest StnLinks.cfg aus jeder Schicht der Reihe nach; spätere Schichten ersetzen
    /// frühere. Null, wenn keine Verbindung gefunden wurde.
    /// </summary>
    public static Stnlinks? Laden(IReadOnlyList<string> schichten)
    {
        var links = new Stnlinks();
        foreach (var schicht in schichten)
        {
            var weg = Path.Combine(schicht, "TTData", "StnLinks.cfg");
            if (File.Exists(weg)) Einlesen(links, weg);
        }
        // Returns null rather than an empty object, so callers can tell that no layer had link
        // data.
        return links.Zahl > 0 ? links : null;
    }

    /// <summary>
    /// Format: nach "[StnLink]" folgt eine Zeile, dann die IDs von Start- und Zielhalt;
    /// nach jedem "[StnLink_entry]" eine Punkt-ID und eine Länge.
    /// Eine unlesbare Datei wird übersprungen.
    /// </summary>
    private static void Einlesen(Stnlinks links, string weg)
    {
        string[] z;
        try { z = Zeilen(weg); }
        catch { return; }
        uint von = 0, nach = 0;
        List<(uint Stop, int Laenge)>? stuecke = null;
        for (int i = 0; i < z.Length; i++)
        {
            if (z[i] == "[StnLink]")
            {
                Ablegen(links, von, nach, stuecke);
                // Reset before parsing, so an unreadable header leaves stuecke null and its
                // entries are ignored until the next header.
                von = nach = 0;
                stuecke = null;
                if (i + 3 < z.Length && uint.TryParse(z[i + 2], out var a)
                    && uint.TryParse(z[i + 3], out var b)) { von = a; nach = b; stuecke = new(); }
                // Skips the unused line and both ids even if they did not parse.
                i += 3;
            }
            else if (z[i] == "[StnLink_entry]" && stuecke != null)
            {
                if (i + 2 < z.Length && uint.TryParse(z[i + 1], out var stop)
                    && int.TryParse(z[i + 2], out var len)) stuecke.Add((stop, len));
                // Skips past point and length even when parsing fails, so a bad entry does not
                // shift the rest.
                i += 2;
            }
        }
        // The last block has no following header and is stored here.
        Ablegen(links, von, nach, stuecke);
    }

    /// <summary>
    /// Legt eine Verbindung ab; eine schon vorhandene für dasselbe Haltepaar kommt
    /// vorn in die Liste der früheren.
    /// </summary>
    private static void Ablegen(Stnlinks links, uint von, uint nach,
                                List<(uint Stop, int Laenge)>? stuecke)
    {
        // An id of 0 marks an unparsed header; pairs without entries are not stored, so they never
        // replace an existing connection.
        if (von == 0 || nach == 0 || stuecke == null || stuecke.Count == 0) return;
        if (links._wege.TryGetValue((von, nach), out var bisher))
        {
            if (!links._frueher.TryGetValue((von, nach), out var liste))
                links._frueher[(von, nach)] = liste = new List<List<(uint Stop, int Laenge)>>();
            // die zuletzt ersetzte zuerst
            liste.Insert(0, bisher);
        }
        // Later files and later blocks in the same file replace earlier ones for the same pair.
        links._wege[(von, nach)] = stuecke;
    }

    private static string[] Zeilen(string datei)
    {
        var bytes = File.ReadAllBytes(datei);
        // A UTF-16 LE byte order mark selects Unicode and is skipped; anything else is read as
        // Latin-1, which maps every byte and cannot throw.
        var text = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE
            ? Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2)
            : Encoding.Latin1.GetString(bytes);
        var blätter = text.Replace("\r", "").Split('\n');
        // Trimmed so that markers and numbers match even with surrounding spaces.
        for (int i = 0; i < blätter.Length; i++) blätter[i] = blätter[i].Trim();
        return blätter;
    }
}
