/*
 * Derives display header values from OpenOmsi telemetry and from the bus, cabin and .hof files
 * under the game folder. Seat count, .hof file name and terminus texts come from those files and
 * are cached in case-insensitive concurrent dictionaries. Seat counts and .hof names are cached
 * per key for good, including failed results, while terminus texts are cached per file with its
 * last-write time. ZielAusHof chains the other helpers: it finds the .hof through HofName,
 * resolves the file through Hofdatei.Lesen, then indexes the texts from ZielTexte with the
 * terminus index reported in the raw values.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace JalbeRo;

/// <summary>Kopfangaben-Quellen bei OpenOmsi: Platzzahl, Innentemperatur, Hofdatei, Zieltexte und Linienschild.</summary>
public static class OpenOmsiKopf
{
    /// <summary>
    /// Keyed by the normalized relative bus path; a stored -1 means that bus is never read again,
    /// since GetOrAdd returns the cached value.
    /// </summary>
    static readonly ConcurrentDictionary<string, int> _plaetze = new(StringComparer.OrdinalIgnoreCase);

    // Sitzplätze: [passengercabin] → Kabinendatei → deren [passpos]- und [drivpos]-Blöcke.
    // Mehrteiler (couple_back): die Sitze der hinteren Sektionen zählen mit. -1 im Fehlerfall.
    public static int Plaetze(string omsiDir, string busRel)
    {
        // Checked before the cache, so empty or blank input never creates an entry.
        if (string.IsNullOrEmpty(omsiDir) || string.IsNullOrWhiteSpace(busRel)) return -1;
        return _plaetze.GetOrAdd(busRel.Trim().Replace('/', '\\').TrimStart('\\'), rel =>
        {
            try
            {
                int summe = 0;
                var busDatei = Path.Combine(omsiDir, rel);
                // Follows the couple_back chain, each link resolved against the previous file's
                // folder; a bus with one trailer of 30 and 25 seats gives 55, and links beyond the
                // fourth file are ignored.
                for (int teil = 0; teil < 4; teil++)        // höchstens vier Sektionen
                {
                    if (!File.Exists(busDatei)) return -1;
                    var busZeilen = File.ReadAllLines(busDatei, System.Text.Encoding.Latin1);
                    var cabin = OpenOmsiGelenk.Wert(busZeilen, "[passengercabin]", 0);
                    // A single section without a cabin invalidates the whole sum rather than
                    // giving a partial count.
                    if (cabin.Length == 0) return -1;
                    var kabinenDatei = Path.Combine(Path.GetDirectoryName(busDatei) ?? "", cabin.Replace('/', '\\'));
                    if (!File.Exists(kabinenDatei)) return -1;
                    // Only header lines are counted, so each [passpos] or [drivpos] block is one
                    // seat whatever it contains.
                    var sitze = File.ReadLines(kabinenDatei, System.Text.Encoding.Latin1).Select(l => l.Trim())
                        .Count(l => l.Equals("[passpos]", StringComparison.OrdinalIgnoreCase) ||
                                    l.Equals("[drivpos]", StringComparison.OrdinalIgnoreCase));
                    // Zero seats or more than 500 in one cabin fails the whole bus.
                    if (sitze <= 0 || sitze > 500) return -1;
                    summe += sitze;
                    var hinten = OpenOmsiGelenk.Wert(busZeilen, "[couple_back]", 0);
                    if (hinten.Length == 0) break;           // keine weitere Sektion: Kette zu Ende
                    busDatei = Path.Combine(Path.GetDirectoryName(busDatei) ?? "", hinten.Replace('/', '\\'));
                }
                return summe;
            }
            catch { return -1; }
        });
    }

    // Innentemperatur: OpenOmsis Wert, sonst die Außentemperatur auf 18–25 °C begrenzt.
    // Unplausible Werte bleiben leer — ein erfundener Zahlenwert gehört nicht ins Display.
    public static string TempInnen(OpenOmsiStand s)
    {
        // Example: interior NaN and outside 30 gives 25, outside -5 gives 18; a reported interior
        // value is not clamped.
        var t = double.IsFinite(s.TempInnen) ? s.TempInnen
              : double.IsFinite(s.TempAussen) ? Math.Clamp(s.TempAussen, 18, 25) : double.NaN;
        // The plausibility range applies to the reported interior value and to the clamped
        // fallback alike.
        return !double.IsFinite(t) || t < -50 || t > 80
            ? ""
            : $"{Math.Round(t).ToString("0", CultureInfo.InvariantCulture)} °C";
    }

    // Hofdatei: von OpenOmsi gemeldet, sonst die erste .hof-Datei im Busordner (alphabetisch),
    // deren Zielanzahl und Zielcodes passen.
    static readonly ConcurrentDictionary<string, string> _hoefe = new(StringComparer.OrdinalIgnoreCase);

    public static string HofName(string omsiDir, string busRel, OpenOmsiStand s)
    {
        // A reported file name is returned directly and never enters the cache.
        if (s.HofDatei.Trim().Length > 0) return s.HofDatei.Trim();
        if (s.HofAnzahl <= 0 || s.HofCodes.Length == 0 || string.IsNullOrEmpty(omsiDir) || string.IsNullOrWhiteSpace(busRel)) return "";
        var busDir = Path.GetDirectoryName(Path.Combine(omsiDir, busRel.Replace('/', '\\').TrimStart('\\'))) ?? "";
        // The key includes count and codes, so different services on the same bus get separate
        // entries; an empty result is cached as well.
        var key = busRel + "|" + s.HofAnzahl + "|" + string.Join(",", s.HofCodes);
        return _hoefe.GetOrAdd(key, _ =>
        {
            try
            {
                if (!Directory.Exists(busDir)) return "";
                foreach (var hof in Directory.EnumerateFiles(busDir, "*.hof").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var codes = HofCodes(hof);
                    // The file must have exactly HofAnzahl codes and start with the reported
                    // codes, e.g. HofCodes [3,7] with HofAnzahl 40 needs 40 codes beginning 3, 7.
                    if (codes.Count == s.HofAnzahl && codes.Take(s.HofCodes.Length).SequenceEqual(s.HofCodes))
                        return Path.GetFileName(hof);
                }
            }
            catch { }
            return "";
        });
    }

    // Zielcodes der Hofdatei: [addterminus]/[addterminus_allexit] mit dem Code in der nächsten
    // Zeile, [addterminus_list]…[end] mit dem Code in der zweiten Tabulator-Spalte je Zeile.
    static int Code(string t)
    {
        t = t.Trim();
        int i = 0;
        while (i < t.Length && (char.IsDigit(t[i]) || (i == 0 && t[i] == '-'))) i++;
        return int.TryParse(t[..i], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    internal static List<int> HofCodes(string datei)
    {
        var codes = new List<int>();
        var z = HalteDatei.RoheZeilen(datei);
        for (int i = 0; i < z.Length; i++)
        {
            // Only trailing whitespace is removed, so a header is recognised only when it starts
            // at the beginning of its line.
            var t = z[i].TrimEnd();
            if (t.Equals("[addterminus]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[addterminus_allexit]", StringComparison.OrdinalIgnoreCase))
            {
                // The code is always the next line; if that line holds no number the code becomes
                // 0.
                if (i + 1 < z.Length) codes.Add(Code(z[i + 1]));
            }
            else if (t.Equals("[addterminus_list]", StringComparison.OrdinalIgnoreCase))
                for (int j = i + 1; j < z.Length; j++)
                {
                    // Setting i to the [end] line makes the outer loop resume after the list.
                    if (z[j].TrimEnd().Equals("[end]", StringComparison.OrdinalIgnoreCase)) { i = j; break; }
                    if (z[j].Trim().Length == 0) continue;
                    var sp = z[j].Split('\t');          // der Code steht in der zweiten Spalte
                    // A line without a second column still adds 0, so positions stay aligned with
                    // ZielTexte.
                    codes.Add(Code(sp.Length > 1 ? sp[1] : "0"));
                }
        }
        return codes;
    }

    // Zielanzeige aus dem Hof: Zielindex aus den Rohwerten (Matrix, sonst IBIS) → Zieltext der Hofdatei.
    public static string ZielAusHof(string omsiDir, string busRel, OpenOmsiStand s)
    {
        if (s.Roh == null || string.IsNullOrEmpty(omsiDir) || string.IsNullOrWhiteSpace(busRel)) return "";
        // The matrix index takes precedence over the IBIS index.
        var index = s.Roh.TryGetValue("Matrix_TerminusIndex", out var matrix) ? matrix
                  : s.Roh.TryGetValue("IBIS_TerminusIndex", out var ibis) ? ibis : double.NaN;
        if (!double.IsFinite(index) || index < 0) return "";
        try
        {
            var hof = HofName(omsiDir, busRel, s);
            if (hof.Length == 0) return "";
            var inhalt = Hofdatei.Lesen(omsiDir, busRel, hof);
            if (inhalt == null) return "";
            // The terminus file is resolved against the bus folder using the name returned by
            // Hofdatei.Lesen.
            var datei = Path.Combine(Path.GetDirectoryName(Path.Combine(omsiDir, busRel.Replace('/', '\\').TrimStart('\\'))) ?? "", inhalt.Datei);
            var stand = File.GetLastWriteTimeUtc(datei);
            // A cached list is reused only while the file's last-write time is unchanged.
            var texte = _zieltexte.TryGetValue(datei, out var gemerkt) && gemerkt.Item1 == stand ? gemerkt.Item2 : null;
            if (texte == null)
            {
                texte = ZielTexte(datei);
                _zieltexte[datei] = (stand, texte);
            }
            // The index is rounded, so 2.4 selects entry 2; an index past the end of the list
            // gives an empty text.
            var k = (int)Math.Round(index);
            return k < texte.Count ? texte[k] : "";
        }
        catch { return ""; }
    }

    // Zieltexte je Hofdatei, mit Änderungszeit gemerkt.
    static readonly ConcurrentDictionary<string, (DateTime, List<string>)> _zieltexte = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Anzeigetext je Ziel der Hofdatei, in der Reihenfolge der Zielcodes.</summary>
    internal static List<string> ZielTexte(string datei)
    {
        var texte = new List<string>();
        var z = HalteDatei.RoheZeilen(datei);
        for (int i = 0; i < z.Length; i++)
        {
            var t = z[i].TrimEnd();
            if (t.Equals("[addterminus]", StringComparison.OrdinalIgnoreCase)
                || t.Equals("[addterminus_allexit]", StringComparison.OrdinalIgnoreCase))
            {
                var lab = "";   // erste nichtleere Zeile ab der zweiten nach dem Kopf
                // Line i+1 holds the code, so the text is searched in lines i+2 to i+4, e.g.
                // header on 10, code on 11, text from 12 to 14.
                for (int j = i + 2; j < Math.Min(z.Length, i + 5); j++)
                {
                    if (z[j].TrimStart().StartsWith('[')) break;                 // nächster Block: nichts gefunden
                    if (z[j].Trim().Length > 0) { lab = z[j].Trim(); break; }
                }
                // An empty label is still added so list positions match the code order of
                // HofCodes.
                texte.Add(lab);
            }
            else if (t.Equals("[addterminus_list]", StringComparison.OrdinalIgnoreCase))
                for (int j = i + 1; j < z.Length; j++)
                {
                    if (z[j].TrimEnd().Equals("[end]", StringComparison.OrdinalIgnoreCase)) { i = j; break; }
                    if (z[j].Trim().Length == 0) continue;
                    var sp = z[j].Split('\t');
                    // erste nichtleere Spalte ab der vierten, sonst die dritte
                    texte.Add((sp.Skip(3).FirstOrDefault(x => x.Trim().Length > 0) ?? (sp.Length > 2 ? sp[2] : "")).Trim());
                }
        }
        return texte;
    }

    // Linienschild: gemeldeter Text, sonst aus Liniennummer und Zusatz.
    public static string LinieSchild(OpenOmsiStand s)
    {
        var ls = (s.LinieSchild ?? "").Trim();
        if (ls.Length > 0) return ls;
        // Without a finite line number the sign stays empty; a non-finite suffix counts as 0.
        return double.IsFinite(s.LinieZahl) ? Bridge.LinieAusZahlen((float)s.LinieZahl, double.IsFinite(s.LinieZusatz) ? (float)s.LinieZusatz : 0).Trim() : "";
    }
}
