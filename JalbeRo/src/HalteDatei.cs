/*
 * Builds a JSON document of a map's bus stops, their locations and their times from the map
 * folder. Stop ids and names come from TTData/Busstops.cfg, and the .ttp trip files fill in names
 * the cfg lacks. Each stop is then located in the tile_X_Y.map files, and stops without a location
 * are dropped. Bauen parses every .ttp file into a Fahrt keyed by lower-case file name, then
 * expands the [addtrip] entries of each .ttl file into per-stop rows of arrival, departure, trip
 * index and tour index. The result is written with Utf8JsonWriter, or null is returned with a
 * reason in befund.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalbeRo;

/// <summary>
/// Die halte.json fuer die Halteseite: alle Haltestellen der Karte mit ihrem Ort und
/// ihre Zeiten aus den Fahrplaenen der Karte.
/// </summary>
public static class HalteDatei
{
    /// Kachelbreite in Metern.
    private const double Kachel = 300.0;

    /// <summary>
    /// The two captures are signed integers used as tile grid indices; "tile_-2_5.map" gives gx =
    /// -2 and gy = 5, matched case-insensitively.
    /// </summary>
    private static readonly Regex KachelName =
        new(@"^tile_(-?\d+)_(-?\d+)\.map$", RegexOptions.IgnoreCase);

    // ------------------------------------------------------------------ Datei lesen

    /// <summary>Datei als Text. Erkennung: BOM, dann UTF-8, dann Windows-1252, dann Latin-1.</summary>
    private static string Lies(string pfad)
    {
        // The BOM checks must run before the UTF-8 attempt so a BOM is stripped rather than
        // decoded as text.
        byte[] b = File.ReadAllBytes(pfad);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF)
            return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        // throwOnInvalidBytes makes invalid UTF-8 throw, which passes control to the single-byte
        // fallbacks instead of silently inserting replacement characters.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { /* kein UTF-8 */ }
        // On .NET Core code page 1252 is only available when a code-pages provider is registered,
        // so this can throw; any exception then falls back to Latin-1.
        try { return Encoding.GetEncoding(1252).GetString(b); }
        catch { return Encoding.Latin1.GetString(b); }
    }

    /// Zeilen der Datei, ohne \r, ungetrimmt.
    internal static string[] RoheZeilen(string pfad)
        => Lies(pfad).Replace("\r", "").Split('\n');

    /// Zeilen der Datei, je getrimmt.
    internal static string[] Zeilen(string pfad)
        => Lies(pfad).Replace("\r", "").Split('\n').Select(z => z.Trim()).ToArray();

    /// <summary>
    /// An empty string counts as not numeric. char.IsDigit also accepts non-ASCII Unicode digits.
    /// </summary>
    private static bool NurZiffern(string s) => s.Length > 0 && s.All(char.IsDigit);

    /// Kommazahl mit Punkt (invariante Kultur).
    private static bool Zahl(string s, out double v)
        => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    // ------------------------------------------------------------------ TTData

    /// <summary>Busstops.cfg als id -> (Name, Zusatz).</summary>
    internal static Dictionary<string, (string Name, string Zusatz)> AusCfg(string ordner)
    {
        var dic = new Dictionary<string, (string, string)>();
        string pfad = Path.Combine(ordner, "TTData", "Busstops.cfg");
        if (!File.Exists(pfad)) return dic;
        // Element 0 is the text before the first [busstop] marker, so the loop below starts at 1.
        string[] bloecke = Lies(pfad).Replace("\r", "").Split("[busstop]");
        for (int i = 1; i < bloecke.Length; i++)
        {
            List<string> z = bloecke[i].Split('\n').Select(s => s.Trim()).ToList();
            while (z.Count > 0 && z[0] == "") z.RemoveAt(0);
            if (z.Count < 3 || !NurZiffern(z[2])) continue;
            int pos = 6 + (z.Count > 4 && z[4] == "1" ? 1 : 0);
            string fg4 = z.Count > pos ? z[pos] : "";
            // Nur Dateinamen: Eintraege mit Pfadtrennzeichen oder .cfg bleiben leer.
            if (fg4.Contains('\\') || fg4.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase))
                fg4 = "";
            // A repeated id overwrites the earlier block's entry.
            dic[z[2]] = (z[0], fg4);
        }
        return dic;
    }

    /// Dateien eines Typs aus TTData, nach Dateinamen sortiert.
    private static List<string> TtDateien(string ordner, string endung)
    {
        string dir = Path.Combine(ordner, "TTData");
        if (!Directory.Exists(dir)) return new List<string>();
        var dateien = Directory.GetFiles(dir).Where(f => f.EndsWith(endung, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ordinal sorting of file names gives a fixed order regardless of culture. That order
        // decides which file wins for duplicate names and the order of the days in the output.
        dateien.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
        return dateien;
    }

    /// <summary>
    /// Namen aus den Fahrtendateien, fuer Haltestellen, die nicht in der Busstops.cfg stehen.
    /// </summary>
    internal static Dictionary<string, string> NamenAusFahrten(string ordner)
    {
        var namen = new Dictionary<string, string>();
        foreach (string datei in TtDateien(ordner, ".ttp"))
        {
            string[] z;
            try { z = Zeilen(datei); }
            catch { continue; }
            // Because of the !ContainsKey check, the first file in sorted order supplies a stop's
            // name. The flag line at i+2 is skipped.
            for (int i = 0; i < z.Length; i++)
                if (z[i] == "[station]" && i + 3 < z.Length
                        && NurZiffern(z[i + 1]) && z[i + 3].Length > 0
                        && !namen.ContainsKey(z[i + 1]))
                    namen[z[i + 1]] = z[i + 3];   // [station], ID, Abfahrtsflag, Name
        }
        return namen;
    }

    /// <summary>
    /// X and Z are absolute metres, Gx and Gy the tile indices, and Lx and Lz the position inside
    /// the tile, all rounded to two decimals.
    /// </summary>
    internal sealed record Ort(double X, double Z, int Gx, int Gy, double Lx, double Lz);

    /// <summary>
    /// X, Z (Meter) und Kachelindex je Haltestellen-Objekt aus den Kachelkarten [tile_X_Y].
    /// </summary>
    internal static Dictionary<string, Ort> OrteAusKacheln(string ordner, HashSet<string> gesucht)
    {
        var orte = new Dictionary<string, Ort>();
        var namen = Directory.GetFiles(ordner).Select(Path.GetFileName)
            .Where(n => n != null).Cast<string>().ToList();
        namen.Sort(string.CompareOrdinal);   // feste Folge, damit identische Dateien identischen Text geben
        foreach (string n in namen)
        {
            Match t = KachelName.Match(n);
            if (!t.Success) continue;
            int gx = int.Parse(t.Groups[1].Value, CultureInfo.InvariantCulture);
            int gy = int.Parse(t.Groups[2].Value, CultureInfo.InvariantCulture);
            string text;
            try { text = Lies(Path.Combine(ordner, n)); }
            catch { continue; }
            // A cheap substring pre-filter over the whole tile. It can match part of a longer
            // number, so the exact id check on each object below is still needed.
            if (!gesucht.Any(id => text.Contains(id))) continue;   // keine gesuchte Id in der Kachel
            string[] bl = text.Replace("\r", "").Split("[object]");
            for (int i = 1; i < bl.Length; i++)
            {
                // Only the first nine lines of each object block are considered, and empty lines
                // are removed before indexing, so the indices refer to non-empty lines. For
                // example, gx = 2 and x = 10.5 give X = 2 · 300 + 10.5 = 610.5. The first tile in
                // sorted order that holds an id wins.
                var z = bl[i].Split('\n').Take(9).Select(s => s.Trim()).Where(s => s != "").ToList();
                // 2 Id, 3 X, 4 Z
                if (z.Count >= 6 && gesucht.Contains(z[2]) && !orte.ContainsKey(z[2])
                    && Zahl(z[3], out double x) && Zahl(z[4], out double zz))
                    orte[z[2]] = new Ort(
                        Math.Round(gx * Kachel + x, 2),   // Meter
                        Math.Round(gy * Kachel + zz, 2),
                        gx, gy, Math.Round(x, 2), Math.Round(zz, 2));
            }
        }
        return orte;
    }

    // ------------------------------------------------------------------ .ttp / .ttl

    /// <summary>Ergebnis einer Fahrtendatei: die Haltestellenfolge und die Zeiten je Profil ([profile]).</summary>
    private sealed class Fahrt
    {
        public string Linie = "";       // [trip]: Linien-Feld (dritte Zeile nach [trip])
        public string Ziel = "";        // [trip]: Zielanzeige
        /// <summary>IDs der Halte aus [station] und [station_typ2], in Dateireihenfolge.</summary>
        public List<string> Halte = new();
        /// <summary>
        /// Je [profile], in Dateireihenfolge: Zeiten je Haltindex (Ankunft, Abfahrt);
        /// eine fehlende Seite bleibt null.
        /// </summary>
        public List<Dictionary<int, (double? An, double? Ab)>> Profile = new();
    }

    /// <summary>
    /// Times are stored under the stop's position in Halte, not its id, so repeated stops keep
    /// separate times. Time lines that appear before any [profile] are ignored because the Profile
    /// list is still empty.
    /// </summary>
    private static Fahrt FahrtLesen(string pfad)
    {
        string[] z = Zeilen(pfad);
        var fahrt = new Fahrt();
        for (int i = 0; i < z.Length; i++)
        {
            string s = z[i];
            if (s == "[trip]")
            {
                fahrt.Ziel = i + 2 < z.Length ? z[i + 2] : "";
                fahrt.Linie = i + 3 < z.Length ? z[i + 3] : "";
            }
            else if ((s == "[station_typ2]" || s == "[station]") && i + 1 < z.Length)
                // Zeile 2 des Abschnitts: ID; Zeile 3: Abfahrtsflag; Zeile 4: Name
                fahrt.Halte.Add(z[i + 1]);
            else if (s == "[profile]")
                fahrt.Profile.Add(new Dictionary<int, (double? An, double? Ab)>());
            else if ((s == "[profile_man_arr_time]" || s == "[profile_man_dep_time]")
                     && fahrt.Profile.Count > 0 && i + 2 < z.Length
                     && int.TryParse(z[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i0)
                     && Zahl(z[i + 2], out double zeit))
            {
                // Only the most recently opened [profile] receives the time. The other side of the
                // pair is kept from any earlier line.
                Dictionary<int, (double? An, double? Ab)> pos = fahrt.Profile[^1];
                (double? an, double? ab) = pos.TryGetValue(i0, out var alt) ? (alt.An, alt.Ab) : (null, null);
                // doppelte Zeilen derselben Seite: die letzte gilt
                if (s.EndsWith("arr_time]")) an = zeit; else ab = zeit;
                pos[i0] = (an, ab);
            }
        }
        return fahrt;
    }

    /// <summary>[addtrip]-Eintraege je [newtour]: Kursname, Fahrtendatei, Profilindex, Versatz.</summary>
    private static List<(string Tag, string Fahrt, int Profil, double Start)> UmlaeufeLesen(string pfad)
    {
        // The tour name carries over from the last [newtour] seen. [addtrip] entries before any
        // [newtour] get "", and entries with a non-numeric profile or offset are dropped.
        string[] z = Zeilen(pfad);
        var eintraege = new List<(string, string, int, double)>();
        string tag = "";
        for (int i = 0; i < z.Length; i++)
        {
            if (z[i] == "[newtour]")
            {
                tag = i + 1 < z.Length ? z[i + 1] : "";
            }
            else if (z[i] == "[addtrip]" && i + 3 < z.Length
                     && int.TryParse(z[i + 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int profil)
                     && Zahl(z[i + 3], out double start))
            {
                eintraege.Add((tag, z[i + 1], profil, start));  // Kursname, Fahrtendatei, Profilindex, Versatz
            }
        }
        return eintraege;
    }

    // ------------------------------------------------------------------ Bau

    /// <summary>
    /// Baut die halte.json einer Karte: Halte mit Ort, Fahrten, Kurse und je Fahrplandatei
    /// die Zeiten je Halt. <paramref name="befund"/> fasst das Ergebnis zusammen; null, wenn
    /// es keine Halte mit Ort gibt.
    /// </summary>
    public static byte[] Bauen(string kartenOrdner, out string befund)
    {
        befund = "";
        // Names from the cfg take precedence. Stops known only from trip files are added with an
        // empty extra field.
        var cfg = AusCfg(kartenOrdner);
        foreach (var (id, name) in NamenAusFahrten(kartenOrdner))
            if (!cfg.ContainsKey(id)) cfg[id] = (name, "");
        if (cfg.Count == 0) { befund = "keine Haltestellen"; return null; }

        Dictionary<string, Ort> orte = OrteAusKacheln(kartenOrdner, new HashSet<string>(cfg.Keys));
        var halte = cfg.Where(h => orte.ContainsKey(h.Key))
            .Select(h => (Id: h.Key, h.Value.Name, h.Value.Zusatz, Ort: orte[h.Key])).ToList();
        // Sorting by name, then ordinal id, fixes the output order for stops with equal names.
        halte.Sort((a, b) =>
        {
            int v = string.CompareOrdinal(a.Name, b.Name);
            return v == 0 ? string.CompareOrdinal(a.Id, b.Id) : v;
        });
        // Here cfg.Count is the number of stops found without any location.
        if (halte.Count == 0) { befund = $"{cfg.Count} Haltestellen, keine mit Ort"; return null; }
        HashSet<string> haltIds = new(halte.Select(h => h.Id));

        // Fahrten je Dateiname, klein geschrieben.
        var fahrten = new Dictionary<string, Fahrt>(StringComparer.Ordinal);
        foreach (string datei in TtDateien(kartenOrdner, ".ttp"))
        {
            // Unreadable trip files are skipped. If two files differ only in case, the later one
            // in sorted order replaces the earlier.
            try { fahrten[Path.GetFileNameWithoutExtension(datei).ToLowerInvariant()] = FahrtLesen(datei); }
            catch { }
        }

        // Kopfdaten der Fahrten und Kurse, je mit Index
        List<(string Id, string Name)> fahrtKopf = new();
        // Trips are deduplicated by the (Linie, Ziel) pair, so different trip files with the same
        // line and destination share one index.
        Dictionary<(string Linie, string Ziel), int> fahrtIndex = new();
        List<string> kurseKopf = new();
        Dictionary<string, int> kursIndex = new(StringComparer.Ordinal);

        // Tagesdateien in Ordnungsfolge
        var tage = new List<(string Name, Dictionary<string, List<int[]>> Halte)>();
        foreach (string datei in TtDateien(kartenOrdner, ".ttl"))
        {
            var halteAnTag = new Dictionary<string, List<int[]>>(StringComparer.Ordinal);

            List<(string Tag, string Fahrt, int Profil, double Start)> umlaeufe;
            try { umlaeufe = UmlaeufeLesen(datei); }
            catch { continue; }

            foreach ((string tag, string fahrt, int profil, double start) in umlaeufe)
            {
                // The trip name from [addtrip] is matched case-insensitively through lower-casing.
                // Trips with an empty line field are skipped.
                if (!fahrten.TryGetValue(fahrt.ToLowerInvariant(), out Fahrt f) || f.Linie.Length == 0) continue;
                // A profile index out of range falls back to profile 0; asking for profile 3 of a
                // trip with two profiles uses profile 0.
                int eff = profil >= f.Profile.Count || profil < 0 ? 0 : profil;
                var pos = f.Profile.Count > 0 ? f.Profile[eff] : new Dictionary<int, (double? An, double? Ab)>();
                // Trip and tour indices are assigned only after this check, so skipped entries
                // never appear in "fahrten" or "kurse".
                if (pos.Count == 0) continue;   // ohne Profilpositionen kein verwertbarer Eintrag
                var kopfSchluessel = (f.Linie, f.Ziel);
                if (!fahrtIndex.TryGetValue(kopfSchluessel, out int fi))
                {
                    fi = fahrtKopf.Count;
                    fahrtIndex[kopfSchluessel] = fi;
                    fahrtKopf.Add(kopfSchluessel);
                }
                if (!kursIndex.TryGetValue(tag, out int ki))
                {
                    ki = kurseKopf.Count;
                    kursIndex[tag] = ki;
                    kurseKopf.Add(tag);
                }
                for (int i = 0; i < f.Halte.Count; i++)
                {
                    string hid = f.Halte[i];
                    // eine fehlende Seite: es gilt die vorhandene
                    if (!haltIds.Contains(hid) || !pos.TryGetValue(i, out var seiten)) continue;
                    // If one side is missing, the other is used for both: An = null and Ab = 120
                    // give an = ab = 120. If both are missing, 0 is used.
                    double an = seiten.An ?? seiten.Ab ?? 0;
                    double ab = seiten.Ab ?? seiten.An ?? 0;
                    if (!halteAnTag.TryGetValue(hid, out var liste)) halteAnTag[hid] = liste = new List<int[]>();
                    // Offset plus time is rounded half-to-even, so 30.5 becomes 30 and 31.5
                    // becomes 32. Each row is [arrival, departure, trip index, tour index].
                    liste.Add(new[] { (int)Math.Round(start + an, MidpointRounding.ToEven),
                                      (int)Math.Round(start + ab, MidpointRounding.ToEven),
                                      fi, ki });
                }
            }
            // OrderBy is stable, so rows with equal arrival and departure keep the order in which
            // they were added.
            foreach (string hid in halteAnTag.Keys.ToList())
                halteAnTag[hid] = halteAnTag[hid].OrderBy(e => e[0]).ThenBy(e => e[1]).ToList();
            // The day key is the .ttl file name without its extension.
            tage.Add((Path.GetFileNameWithoutExtension(datei), halteAnTag));
        }
        using var ms = new MemoryStream();
        // Relaxed escaping leaves non-ASCII characters such as umlauts unescaped in the JSON text.
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            // Trailing separators are trimmed so GetFileName returns the folder's name rather than
            // an empty string.
            w.WriteString("karte", Path.GetFileName(kartenOrdner.TrimEnd('\\', '/')));
            w.WriteStartArray("halte");
            foreach (var (id, name, zusatz, ort) in halte)
            {
                w.WriteStartObject();
                w.WriteString("id", id);
                w.WriteString("name", name);
                w.WriteString("zusatz", zusatz);
                w.WriteNumber("x", ort.X);
                w.WriteNumber("z", ort.Z);
                w.WriteNumber("gx", ort.Gx);
                w.WriteNumber("gy", ort.Gy);
                w.WriteNumber("lx", ort.Lx);
                w.WriteNumber("lz", ort.Lz);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("fahrten");
            foreach (var (linie, ziel) in fahrtKopf)
            {
                w.WriteStartObject();
                w.WriteString("linie", linie);
                w.WriteString("ziel", ziel);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("kurse");
            foreach (string name in kurseKopf) w.WriteStringValue(name);
            w.WriteEndArray();
            // "tage" maps each day name to an object whose keys are stop ids. Each id holds that
            // stop's sorted rows.
            w.WriteStartObject("tage");
            foreach (var (tag, halteAnTag) in tage)
            {
                w.WritePropertyName(tag);
                w.WriteStartObject();
                foreach (var (hid, liste) in halteAnTag)
                {
                    w.WriteStartArray(hid);
                    foreach (int[] e in liste)
                    {
                        w.WriteStartArray();
                        foreach (int v in e) w.WriteNumberValue(v);
                        w.WriteEndArray();
                    }
                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        befund = $"{halte.Count} Halte, {fahrtKopf.Count} Fahrten, {tage.Count} Fahrplaene";
        // The writer's using block has ended at this point, so its disposal has flushed all JSON
        // into the stream before it is copied.
        return ms.ToArray();
    }
}
