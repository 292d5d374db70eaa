/*
 * Finds the installed maps by scanning the maps folder under the directory that
 * PluginInstaller.FindOmsiDir returns, keeping each subfolder that holds a global.cfg and reading
 * its display name from that file. Liste builds this sorted list once and caches it in a static
 * field. Entsprechung and Ersatz therefore see the same snapshot until Vergessen clears it.
 * Entsprechung maps a reported folder name onto an installed folder's exact spelling, and Ersatz
 * swaps a reported map for an installed relative from a fixed group.
 */
using JalbeRo;

namespace DorviVex.Launcher.Services;

public static class Karten
{
    /// <summary>
    /// Cached result of Liste; null means the next Liste call scans the disk again.
    /// </summary>
    static List<Karte>? _gemerkt;

    public static string Entsprechung(string ordner)
    {
        // A null or whitespace-only argument becomes empty and returns an empty result without
        // scanning the disk.
        string o = (ordner ?? "").Trim();
        if (o.Length == 0) return "";
        var karten = Liste();
        // First pass: a case-insensitive exact match returns the installed spelling, e.g.
        // "hb_2026_bremen-nord" yields "HB_2026_Bremen-Nord".
        foreach (var k in karten)
            if (string.Equals(k.Ordner, o, StringComparison.OrdinalIgnoreCase)) return k.Ordner;
        // Second pass compares the Bridge.KartenKern key of both sides; if the key of the input is
        // empty, no such comparison is made and the result is empty.
        string kern = Bridge.KartenKern(o);
        if (kern.Length == 0) return "";
        foreach (var k in karten)
            if (Bridge.KartenKern(k.Ordner).Equals(kern, StringComparison.OrdinalIgnoreCase)) return k.Ordner;
        // An empty string tells the caller that no installed map corresponds.
        return "";
    }

    /// <summary>
    /// Dropping the cache makes the next Liste call rescan the maps folder, for example after maps
    /// were installed.
    /// </summary>
    public static void Vergessen() => _gemerkt = null;

    // Verwandte Kartenordner: Fehlt die gemeldete Karte, dient eine installierte Karte
    // aus derselben Gruppe als Ersatz.
    static readonly string[][] Gruppen =
    {
        new[] { "HB_2027_Bremen-Nord_PATREON", "HB_2026_Bremen-Nord" },
    };

    /// Ersetzt die vom Server gemeldete Karte durch die Vorgabe, die man wirklich fahren kann.
    public static string Ersatz(string ordner)
    {
        // Collects the folder names from the cached list and passes them to the overload below,
        // which does the choosing.
        var names = new List<string>();
        foreach (var k in Liste()) names.Add(k.Ordner);
        return Ersatz(ordner, names);
    }

    /// <summary>
    /// Returns the input unchanged when it is installed, belongs to no group, or no other group
    /// member is installed; otherwise returns the first installed sibling in group order, spelled
    /// as in the installed list. Example: if only the second entry of the one group is installed, a
    /// report of the first entry yields the second.
    /// </summary>
    internal static string Ersatz(string ordner, IReadOnlyCollection<string> installiert)
    {
        // An empty name is passed straight back without looking at groups.
        if (ordner.Length == 0) return ordner;
        // Hat man die gemeldete Karte selbst, bleibt sie die richtige Wahl
        foreach (var k in installiert)
            if (string.Equals(k, ordner, StringComparison.OrdinalIgnoreCase)) return ordner;
        foreach (var g in Gruppen)
        {
            // hier marks whether the reported folder belongs to this group; groups without it are
            // skipped.
            bool hier = false;
            foreach (var k in g)
                if (string.Equals(k, ordner, StringComparison.OrdinalIgnoreCase)) hier = true;
            if (!hier) continue;
            // Welche der verwandten Vorgaben hat man wirklich? (in der Reihenfolge der Gruppe)
            foreach (var k in g)
            {
                if (string.Equals(k, ordner, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var i in installiert)
                    if (string.Equals(i, k, StringComparison.OrdinalIgnoreCase)) return i;
            }
        }
        return ordner;
    }

    public static List<Karte> Liste()
    {
        // Scans only on the first call. An exception while scanning is logged, and the maps found
        // up to that point are still sorted and cached, so the scan is not retried until
        // Vergessen.
        if (_gemerkt != null) return _gemerkt;
        var list = new List<Karte>();
        try
        {
            string omsi = PluginInstaller.FindOmsiDir();
            if (omsi.Length > 0)
            {
                // Only direct subfolders of maps count, and only those that contain a global.cfg;
                // the subfolder name becomes Ordner.
                string maps = Path.Combine(omsi, "maps");
                if (Directory.Exists(maps))
                    foreach (var dir in Directory.EnumerateDirectories(maps))
                    {
                        string cfg = Path.Combine(dir, "global.cfg");
                        if (File.Exists(cfg))
                            list.Add(new Karte(Path.GetFileName(dir), Klarname(cfg)));
                    }
            }
        }
        catch (Exception ex) { Protokoll.Schreiben("Karten lesen: " + ex.Message); }
        // Sorting uses Karte.ToString, so a map whose display name differs from its folder sorts
        // by that display name, otherwise by folder name.
        list.Sort((x, y) => string.Compare(x.ToString(), y.ToString(), StringComparison.CurrentCultureIgnoreCase));
        _gemerkt = list;
        return list;
    }

    /// <summary>
    /// Returns the line after [friendlyname] as soon as it is found, otherwise the line after the
    /// first [name]; returns empty if neither comes before [groundtex] or if reading fails.
    /// </summary>
    static string Klarname(string cfg)
    {
        try
        {
            // Der Klarname kann auch nach anderen Eintraegen kommen - alle Zeilen bis
            // [groundtex] lesen statt nur die ersten
            var z = OmsiText.Zeilen(cfg);
            string fallback = "";
            // Stops one line before the end because each tag's value is the following line, so a
            // tag on the very last line is ignored.
            for (int i = 0; i < z.Length - 1; i++)
            {
                string eintrag = z[i].Trim();
                if (eintrag == "[friendlyname]") return z[i + 1].Trim();
                if (eintrag == "[name]" && fallback.Length == 0) fallback = z[i + 1].Trim();
                // Ab [groundtex] folgen die Texturen - die geben nichts mehr her
                if (eintrag == "[groundtex]") break;
            }
            return fallback;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Ordner is the subfolder name under maps, and Anzeige the name read from global.cfg, which
    /// may be empty.
    /// </summary>
    public sealed record Karte(string Ordner, string Anzeige)
    {
        /// <summary>Ob die Karte Fahrpläne (.ttl in TTData) hat, aus denen ein Dienst seine Fahrten nimmt.</summary>
        public bool IstFahrtdatei => Fahrplaene.TtOrdner(Ordner) is { Length: > 0 } ordner
            && Directory.EnumerateFiles(ordner, "*.ttl").Any();

        /// <summary>
        /// Example: Anzeige "Bremen Nord" with Ordner "HB_2026" gives "Bremen Nord  (HB_2026)"; an
        /// empty Anzeige, or one equal to the folder name, gives just the folder.
        /// </summary>
        public override string ToString() =>
            Anzeige.Length > 0 && !Anzeige.Equals(Ordner, StringComparison.OrdinalIgnoreCase)
                ? Anzeige + "  (" + Ordner + ")" : Ordner;
    }
}
