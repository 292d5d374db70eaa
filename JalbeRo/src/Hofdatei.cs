/*
 * Parses OMSI depot files (.hof) into a name, a list of destination codes with texts, and a list
 * of routes with line and destination code. Lesen and ImBusordner both fingerprint a folder with
 * Stempel and return a cached result while that fingerprint is unchanged. Otherwise they enumerate
 * the folder's *.hof files, parse each with Auswerten, and store the result together with the
 * fingerprint. Auswerten decodes the file through Zeilen, walks bracketed keyword lines, and
 * collects their value lines with Naechste. Probe prints a short summary and returns an exit code.
 */
using System.Text;
namespace JalbeRo;

/// <summary>
/// Liest OMSI-Hofdateien (.hof) aus dem Ordner eines Busses: Name des Hofs,
/// Zielcodes mit Texten und Routen mit Linie und Zielcode.
/// </summary>
public static class Hofdatei
{
    /// <summary>
    /// Stempel über alle .hof-Dateien eines Ordners (Name, Größe, Schreib- und
    /// Erstellzeit). Ändert sich eine Datei, ändert sich der Stempel; leer bei Fehler.
    /// </summary>
    public static string Stempel(string ordner)
    {
        // Any exception, such as a missing or inaccessible folder, yields the empty string instead
        // of a fingerprint.
        try
        {
            var sb = new StringBuilder();
            // Sorting by name makes the string independent of enumeration order, so only real file
            // changes alter it; each file contributes an entry like "a.hof|1234|<ticks>|<ticks>;".
            foreach (var f in new DirectoryInfo(ordner).EnumerateFiles("*.hof").
                     OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                sb.Append(f.Name).Append('|').Append(f.Length).Append('|')
                  .Append(f.LastWriteTimeUtc.Ticks).Append('|').Append(f.CreationTimeUtc.Ticks).Append(';');
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// The key is "folder|name", and the value may hold a null result, so a lookup that found
    /// nothing is also remembered until the fingerprint changes.
    /// </summary>
    static readonly Dictionary<string, (string stempel, Inhalt? hof)> _merker
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This one lock guards both caches, but only for lookup and store. Parsing runs outside it, so
    /// two threads may parse the same folder and the later store wins.
    /// </summary>
    static readonly object _tor = new();
    /// <summary>
    /// Callers of ImBusordner receive the cached list instance itself.
    /// </summary>
    static readonly Dictionary<string, (string stempel, List<Inhalt> hoefe)> _ordnerMerker
        = new(StringComparer.OrdinalIgnoreCase);

    public sealed record Ziel(string Code, string Text);

    public sealed record Route(string Code, string Text, string Zielcode, string Linie);

    public sealed record Inhalt(
        string Name, string Datei, List<Ziel> Ziele, List<Route> Routen);

    /// gemerkt, solange sich der Stempel des Ordners nicht ändert
    public static Inhalt? Lesen(string omsiOrdner, string? busPfad, string hofName)
    {
        var name = (hofName ?? "").Trim();
        if (name.Length == 0 || (busPfad ?? "").Length == 0 || (omsiOrdner ?? "").Length == 0)
            return null;
        string ordner;
        // Path.Combine lets a rooted busPfad replace omsiOrdner; paths with invalid characters
        // throw and give null.
        try { ordner = Path.GetDirectoryName(Path.Combine(omsiOrdner, busPfad!)) ?? ""; }
        catch { return null; }
        if (ordner.Length == 0 || !Directory.Exists(ordner)) return null;

        var merkerName = ordner + "|" + name;
        // The fingerprint is taken before parsing and stored with the result, so a file changed
        // during parsing forces a re-read on the next call.
        var stempel = Stempel(ordner);
        lock (_tor)
            if (_merker.TryGetValue(merkerName, out var alt) && alt.stempel == stempel)
                return alt.hof;

        Inhalt? erg = null;
        try
        {
            // Enumeration order is not specified, so the first matching file wins. On each file,
            // the file-name match is tested before the [name] match.
            foreach (var f in Directory.EnumerateFiles(ordner, "*.hof"))
            {
                // Eine Datei passt, wenn ihr Dateiname oder ihr [name] dem Wunsch entspricht.
                if (string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                {
                    // A file-name match is taken even if Auswerten returns null because the file
                    // has no [name].
                    erg = Auswerten(f);
                    break;
                }
                // Without a file-name match, every file is parsed until one's [name] matches,
                // ignoring case.
                var h = Auswerten(f);
                if (h != null && string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    erg = h;
                    break;
                }
            }
        }
        catch { /* Ordner nicht lesbar — leer */ }

        lock (_tor) _merker[merkerName] = (stempel, erg);
        return erg;
    }

    /// <summary>
    /// Alle Höfe eines Busordners (.hof-Dateien mit Namen), nach Namen sortiert.
    /// </summary>
    public static List<Inhalt> ImBusordner(string busOrdner)
    {
        var ordner = (busOrdner ?? "").Trim();
        if (ordner.Length == 0 || !Directory.Exists(ordner)) return new();
        var stempel = Stempel(ordner);
        lock (_tor)
            if (_ordnerMerker.TryGetValue(ordner, out var alt) && alt.stempel == stempel)
                return alt.hoefe;

        var liste = new List<Inhalt>();
        try
        {
            foreach (var f in Directory.EnumerateFiles(ordner, "*.hof"))
            {
                var hof = Auswerten(f);
                // Auswerten only rejects an empty name, so names made only of spaces are filtered
                // out here.
                if (hof != null && hof.Name.Trim().Length > 0) liste.Add(hof);
            }
        }
        catch { /* Ordner nicht lesbar — leer */ }
        // The culture-aware ordering here is meant for display, whereas cache keys compare
        // ordinally.
        liste.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        lock (_tor) _ordnerMerker[ordner] = (stempel, liste);
        return liste;
    }

    internal static Inhalt? Auswerten(string datei)
    {
        string[] zeilen;
        try { zeilen = Zeilen(datei); }
        catch { return null; }

        var name = "";
        var ziele = new List<Ziel>();
        var routen = new List<Route>();

        for (int i = 0; i < zeilen.Length; i++)
        {
            // Keywords must match exactly and case-sensitively; lines are already end-trimmed by
            // Zeilen.
            switch (zeilen[i])
            {
                case "[name]":
                    // The name is the first following line unless that line is another keyword,
                    // and it is not trimmed at the start.
                    name = Naechste(zeilen, i, 1).FirstOrDefault() ?? "";
                    break;

                case "[addterminus]":
                case "[addterminus_allexit]":
                {
                    // Code, danach der erste nichtleere Text
                    var f = Naechste(zeilen, i, 4);
                    // Up to four value lines are read. For example, "12", "", "Hauptbahnhof" gives
                    // Ziel("12", "Hauptbahnhof").
                    if (f.Count < 2) break;
                    var code = f[0].Trim();
                    var text = f.Skip(1).FirstOrDefault(s => s.Trim().Length > 0)?.Trim() ?? "";
                    if (code.Length > 0 && text.Length > 0) ziele.Add(new Ziel(code, text));
                    break;
                }

                case "[addterminus_list]":
                {
                    // Zeilen einzeln bis [end], tab-getrennt:
                    // zweite Spalte Code, danach der erste nichtleere Text.
                    int j = i + 1;
                    // Unlike the keywords, [end] is matched ignoring case. For example,
                    // "x\t7\t\tMarkt" gives code "7" and text "Markt".
                    while (j < zeilen.Length && !zeilen[j].Equals("[end]", StringComparison.OrdinalIgnoreCase))
                    {
                        if (zeilen[j].Trim().Length == 0) { j++; continue; }
                        var t = zeilen[j].Split('\t');
                        var code = t.Length > 1 ? t[1].Trim() : "";
                        var text = t.Skip(2).FirstOrDefault(s => s.Trim().Length > 0)?.Trim() ?? "";
                        if (code.Length > 0 && text.Length > 0) ziele.Add(new Ziel(code, text));
                        j++;
                    }
                    // If [end] is missing, i stays put, and the outer loop then rescans the list
                    // lines as possible keywords.
                    if (j < zeilen.Length) i = j;
                    break;
                }

                case "[infosystem_trip]":
                {
                    // Code, Text, Zielcode, Linie
                    var f = Naechste(zeilen, i, 4);
                    // All four lines must exist; the destination code and line may be empty.
                    if (f.Count < 4) break;
                    var code = f[0].Trim();
                    var text = f[1].Trim();
                    var zielcode = f[2].Trim();
                    var linie = f[3].Trim();
                    if (code.Length > 0 && text.Length > 0)
                        routen.Add(new Route(code, text, zielcode, linie));
                    break;
                }
            }
        }

        if (name.Length == 0) return null;
        // Codes that do not parse as numbers sort last as long.MaxValue, and List.Sort is
        // unstable, so their relative order is not fixed.
        ziele.Sort((a, b) => Zahl(a.Code).CompareTo(Zahl(b.Code)));
        routen.Sort((a, b) => Zahl(a.Code).CompareTo(Zahl(b.Code)));
        return new Inhalt(name, Path.GetFileName(datei), ziele, routen);
    }

    static long Zahl(string s)
        => long.TryParse(s.Trim(), out var v) ? v : long.MaxValue;

    /// <summary>Die nächsten Zeilen nach einem Schalter, bis zum nächsten Schalter.</summary>
    static List<string> Naechste(string[] z, int i, int wieviel)
    {
        var erg = new List<string>(wieviel);
        for (int k = i + 1; k < z.Length && erg.Count < wieviel; k++)
        {
            // Any line starting with "[" ends the values, even if fewer than wieviel were
            // collected.
            if (z[k].StartsWith("[", StringComparison.Ordinal)) break;
            erg.Add(z[k]);
        }
        return erg;
    }

    /// <summary>
    /// Mit UTF-16-LE-BOM als UTF-16 LE gelesen, sonst als Latin-1.
    /// </summary>
    static string[] Zeilen(string pfad)
    {
        var bytes = File.ReadAllBytes(pfad);
        string text;
        // Only an FF FE byte-order mark selects UTF-16 LE, skipping those two bytes; otherwise
        // Latin-1 maps each byte to one character.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        else
            text = Encoding.Latin1.GetString(bytes);
        // Removing CR makes CRLF and LF files split alike, and TrimEnd lets keyword lines with
        // trailing spaces still match.
        var z = text.Replace("\r", "").Split('\n');
        for (int i = 0; i < z.Length; i++) z[i] = z[i].TrimEnd();
        return z;
    }

    /// <summary>Dienstprogramm: liest und zeigt eine .hof. 0 = lesbar.</summary>
    public static int Probe(string datei)
    {
        // Probe returns 1 both for an unreadable file and for a file with no destination codes. It
        // prints at most five codes and five routes.
        var hof = Auswerten(datei);
        if (hof == null)
        {
            Console.WriteLine("Nicht lesbar: " + datei);
            return 1;
        }
        Console.WriteLine($"Hof \"{hof.Name}\" ({hof.Datei})");
        Console.WriteLine($"  {hof.Ziele.Count} Zielcodes, {hof.Routen.Count} Routen");
        foreach (var z in hof.Ziele.Take(5)) Console.WriteLine($"    {z.Code,6}  {z.Text}");
        foreach (var r in hof.Routen.Take(5)) Console.WriteLine($"    {r.Code,6}  Linie {r.Linie,-4} {r.Text}  -> Ziel {r.Zielcode}");
        return hof.Ziele.Count > 0 ? 0 : 1;
    }
}
