using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Vermerkt, welche Karten und Fahrzeuge zur Listung angezeigt werden.
/// Nichts wird gelöscht: Karten werden in den Ordner <see cref="Ablage"/> verschoben,
/// Fahrzeugdateien bekommen den Zusatz <see cref="Endung"/> und verlassen so die Listung,
/// ohne dass irgendetwas anderes berührt wird.
/// </summary>
public static class Ausblenden
{
    /// <summary>
    /// Der Ordner im OMSI-Verzeichnis, unter dessen maps\ ausgeblendete Karten liegen.
    /// </summary>
    public const string Ablage = "JalbeRo-ausgeblendet";

    /// <summary>Der Zusatz, der ein Fahrzeug von der Listung trennt.</summary>
    public const string Endung = ".aus";

    public enum Art
    {
        Karte,
        Bus,
        /// <summary>Ein K.I.-Fahrzeug.</summary>
        KiFahrzeug
    }

    public sealed record Eintrag(Art Art, string Schluessel, string Anzeige, bool Sichtbar)
    {
        /// <summary>
        /// Warum das Fahrzeug nicht ausgeblendet wird (Ersatzbus oder von sichtbaren Karten gebraucht);
        /// leer, wenn nichts dagegen spricht.
        /// </summary>
        public string Gesperrt { get; init; } = "";

        /// <summary>Die Karten, die auf dieses Fahrzeug verweisen; nur bei einem Fahrzeug.</summary>
        public IReadOnlyList<string> Karten { get; init; } = System.Array.Empty<string>();

        /// <summary>Ein Ersatzbus von JalbeRo, der nicht ausgeblendet wird.</summary>
        public bool Ersatz { get; init; }
    }

    /// <summary>Der bestehende Ordner ohne Rücksicht auf Groß- und Kleinschreibung, sonst der zusammengesetzte Pfad.</summary>
    private static string Unter(string wurzel, string name) =>
        !Directory.Exists(wurzel) ? Path.Combine(wurzel, name)
        : Directory.EnumerateDirectories(wurzel).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, System.StringComparison.OrdinalIgnoreCase))
            ?? Path.Combine(wurzel, name);

    private static string Maps(string omsi) => Unter(omsi, "maps");
    private static string MapsVersteckt(string omsi) => Unter(Unter(omsi, Ablage), "maps");
    private static string Fahrzeuge(string omsi) => Unter(omsi, "Vehicles");

    private static string Klein(string s) => s.Replace('/', '\\').ToLowerInvariant();

    /// <summary>Ersatzbusse von JalbeRo, die nie ausgeblendet werden.</summary>
    private static readonly string[] Unverzichtbar =
    {
        @"Vehicles\MAN_NL_NG\MAN_EN92_main.bus", @"Vehicles\MAN_NL_NG\MAN_GN92_main.bus",
    };

    /// <summary>
    /// Verweise auf Fahrzeugdateien (vehicles\Ordner\Datei.bus oder .ovh) in den Dateien einer Karte.
    /// </summary>
    private static readonly Regex FahrzeugVerweis = new(@"vehicles[\\/]([^\\/\r\n\t]+)[\\/]([^\\/\r\n\t]+?\.(?:bus|ovh))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Alles, was sich ausblenden lässt: alle Karten mit Namen, jedes Fahrzeug einzeln.
    /// Karten ohne global.cfg fallen weg.
    /// </summary>
    public static List<Eintrag> Lesen(string omsi)
    {
        var liste = new List<Eintrag>();
        // An empty or missing OMSI path gives an empty list, not an error.
        if (omsi.Length == 0 || !Directory.Exists(omsi)) return liste;

        foreach (bool sichtbar in new[] { true, false })
        {
            string ordner = sichtbar ? Maps(omsi) : MapsVersteckt(omsi);
            if (!Directory.Exists(ordner)) continue;

            foreach (string karte in SicherOrdner(ordner))
            {
                // Folders without global.cfg are not treated as maps, in either location.
                if (!File.Exists(Path.Combine(karte, "global.cfg"))) continue;
                liste.Add(new Eintrag(Art.Karte, Path.GetFileName(karte), KartenName(karte), sichtbar));
            }
        }

        string fz = Fahrzeuge(omsi);
        if (Directory.Exists(fz))
        {
            foreach (string ordner in SicherOrdner(fz))
            {
                foreach (string pfad in SicherDateien(ordner))
                {
                    string dateiname = Path.GetFileName(pfad);
                    bool sichtbar = !dateiname.EndsWith(Endung, System.StringComparison.OrdinalIgnoreCase);
                    // The hidden ending is removed before the extension check, so "x.bus.aus" is
                    // still listed as a hidden "x.bus". The key never carries the ending.
                    string datei = sichtbar ? dateiname : dateiname[..^Endung.Length];
                    if (!datei.EndsWith(".bus", System.StringComparison.OrdinalIgnoreCase)
                        && !datei.EndsWith(".ovh", System.StringComparison.OrdinalIgnoreCase)) continue;

                    var (name, ki) = FahrzeugName(pfad);
                    // Files with a [coupling_front] entry are left out entirely and can never be
                    // hidden or shown here.
                    if (ki) continue;

                    string unter = Path.GetFileName(ordner);
                    // Anything ending in .ovh is always classed as a K.I. vehicle, whatever its
                    // name.
                    Art art = Busse.IstKiFahrzeug(datei) || Busse.IstKiFahrzeug(unter)
                              || datei.EndsWith(".ovh", System.StringComparison.OrdinalIgnoreCase) ? Art.KiFahrzeug : Art.Bus;
                    liste.Add(new Eintrag(art, unter + "\\" + datei,
                        name.Length > 0 ? name : unter + " - " + Path.GetFileNameWithoutExtension(datei), sichtbar));
                }
            }
        }

        // References are gathered from hidden maps too, so Karten lists every map that uses a
        // vehicle. Only visible maps feed into Gesperrt.
        var gebraucht = Gebraucht(liste.Where(e => e.Art == Art.Karte)
                                       .Select(e => (e.Schluessel, Path.Combine(e.Sichtbar ? Maps(omsi) : MapsVersteckt(omsi), e.Schluessel))));
        var sichtbareKarten = new HashSet<string>(liste.Where(e => e.Art == Art.Karte && e.Sichtbar).Select(e => e.Schluessel), System.StringComparer.OrdinalIgnoreCase);
        var namen = liste.Where(e => e.Art == Art.Karte).GroupBy(e => e.Schluessel, System.StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Anzeige, System.StringComparer.OrdinalIgnoreCase);
        // The leading "vehicles\" is stripped so these entries take the same "ordner\datei" form
        // as the lowercased vehicle keys.
        var unverzichtbar = new HashSet<string>(Unverzichtbar.Select(u => Klein(u).Replace(@"vehicles\", "")));
        for (int i = 0; i < liste.Count; i++)
        {
            if (liste[i].Art == Art.Karte) continue;
            string k = Klein(liste[i].Schluessel);
            var karten = gebraucht.GetValueOrDefault(k) ?? new List<string>();
            // Map keys are turned into display names. A key without a name falls back to the key
            // itself.
            var namenListe = karten.Where(sichtbareKarten.Contains).Select(x => namen.GetValueOrDefault(x, x)).ToList();
            bool ersatz = unverzichtbar.Contains(k);
            liste[i] = liste[i] with
            {
                Karten = karten,
                Ersatz = ersatz,
                Gesperrt = ersatz ? "Ersatzbus von JalbeRo"
                    : namenListe.Count == 0 ? "" : "gebraucht von " + string.Join(", ", namenListe.Take(2)) + (namenListe.Count > 2 ? " …" : "")
            };
        }
        // Entries are ordered by the enum order first (maps, then buses, then K.I. vehicles), then
        // by display name ignoring case.
        liste.Sort((x, y) =>
        {
            int c = x.Art.CompareTo(y.Art);
            return c != 0 ? c : string.Compare(x.Anzeige, y.Anzeige, System.StringComparison.CurrentCultureIgnoreCase);
        });
        return liste;
    }

    /// <summary>
    /// ToList runs inside the try, so errors raised during enumeration are also caught. An
    /// unreadable folder yields an empty list instead of failing the whole read.
    /// </summary>
    private static IEnumerable<string> SicherOrdner(string d) { try { return Directory.EnumerateDirectories(d).ToList(); } catch { return System.Array.Empty<string>(); } }
    private static IEnumerable<string> SicherDateien(string d) { try { return Directory.EnumerateFiles(d).ToList(); } catch { return System.Array.Empty<string>(); } }

    /// <summary>
    /// Der Anzeigename aus [friendlyname] und ob die Datei einen Eintrag [coupling_front] hat;
    /// solche Dateien werden nicht aufgeführt.
    /// </summary>
    private static (string Name, bool Ki) FahrzeugName(string datei)
    {
        try
        {
            string[] zeilen = OmsiText.Zeilen(datei);
            string name = "";
            bool ki = false;
            for (int i = 0; i < zeilen.Length; i++)
            {
                string z = zeilen[i].Trim();
                if (z == "[friendlyname]" && i + 2 < zeilen.Length)
                {
                    var teile = new List<string> { zeilen[i + 1].Trim(), zeilen[i + 2].Trim() };
                    // A third name line is taken only if it exists and does not start a new
                    // section.
                    if (i + 3 < zeilen.Length && !zeilen[i + 3].TrimStart().StartsWith("[")) teile.Add(zeilen[i + 3].Trim());
                    name = string.Join(" ", teile.Where(t => t.Length > 0));
                }
                else if (z == "[coupling_front]") ki = true;
            }
            return (name, ki);
        }
        catch { return ("", false); }
    }

    /// <summary>
    /// Der Name einer Karte aus ihrer global.cfg, sonst der Ordnername.
    /// </summary>
    private static string KartenName(string ordner)
    {
        try
        {
            string[] zeilen = OmsiText.Zeilen(Path.Combine(ordner, "global.cfg"));
            for (int i = 0; i + 1 < zeilen.Length; i++)
                if (zeilen[i].Trim().Equals("[name]", System.StringComparison.OrdinalIgnoreCase) && zeilen[i + 1].Trim().Length > 0)
                    return zeilen[i + 1].Trim();
        }
        catch { }
        return Path.GetFileName(ordner);
    }

    /// <summary>
    /// Welche Karten verweisen auf welches Fahrzeug? Jede .cfg-, .txt- und .ttl-Datei unter dem Kartenordner
    /// wird nach Verweisen auf Fahrzeugdateien durchsucht.
    /// </summary>
    internal static Dictionary<string, List<string>> Gebraucht(IEnumerable<(string Schluessel, string Ordner)> karten)
    {
        var erg = new Dictionary<string, List<string>>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var (k, ordner) in karten)
        {
            if (!Directory.Exists(ordner)) continue;
            IEnumerable<string> alle;
            try
            {
                // The file list is materialized inside the try. A folder that cannot be walked
                // skips only this map.
                alle = Directory.EnumerateFiles(ordner, "*.*", SearchOption.AllDirectories)
                    .Where(f => f.EndsWith(".cfg", System.StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".txt", System.StringComparison.OrdinalIgnoreCase)
                             || f.EndsWith(".ttl", System.StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
            catch { continue; }
            foreach (string d in alle)
            {
                string text;
                try { text = string.Join("\n", OmsiText.Zeilen(d)); } catch { continue; }
                foreach (Match m in FahrzeugVerweis.Matches(text))
                {
                    // The key is built the same way as the vehicle keys (ordner\datei,
                    // lowercased), so lookups in Lesen match.
                    string fz = Klein(m.Groups[1].Value.Trim() + "\\" + m.Groups[2].Value.Trim());
                    if (!erg.TryGetValue(fz, out var karten2)) erg[fz] = karten2 = new List<string>();
                    // A map referring to a vehicle many times is recorded only once.
                    if (!karten2.Contains(k)) karten2.Add(k);
                }
            }
        }
        return erg;
    }

    /// <summary>Läuft OMSI gerade?</summary>
    public static bool OmsiLaeuft()
    {
        // If the process list cannot be read, OMSI is treated as not running.
        try { return System.Diagnostics.Process.GetProcessesByName("Omsi").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// Die als <paramref name="sichtbar"/> gekennzeichneten Einträge werden eingeblendet,
    /// alle anderen ausgeblendet. Was am Ziel schon vorhanden ist, wird dort nicht übergeschrieben.
    /// Gesperrte Fahrzeuge bleiben sichtbar oder werden mit eingeblendet.
    /// Mit <paramref name="omsiPruefen"/> wird nichts verändert, solange OMSI läuft.
    /// </summary>
    public static Ergebnis Anwenden(string omsi, IReadOnlyCollection<string> sichtbar, bool omsiPruefen = true)
    {
        var fehler = new List<string>();
        var mitgenommen = new List<string>();
        int aus = 0, ein = 0;
        // Nothing is moved and both counts stay zero while OMSI runs.
        if (omsiPruefen && OmsiLaeuft())
        {
            fehler.Add("OMSI läuft - bitte erst beenden.");
            return new Ergebnis(0, 0, mitgenommen, fehler);
        }
        // Keys are normalized with Klein on both sides, so "Ordner/Datei.bus" and
        // "ordner\datei.BUS" count as the same entry.
        var ziele = new HashSet<string>(sichtbar.Select(Klein));

        // Maps are moved before vehicles are read. The second call to Lesen then reports vehicle
        // locks against the maps that are visible after the moves, not before.
        foreach (var e in Lesen(omsi).Where(e => e.Art == Art.Karte))
        {
            bool soll = ziele.Contains(Klein(e.Schluessel));
            if (soll == e.Sichtbar) continue;
            string von = Path.Combine(soll ? MapsVersteckt(omsi) : Maps(omsi), e.Schluessel);
            string nach = Path.Combine(soll ? Maps(omsi) : MapsVersteckt(omsi), e.Schluessel);
            if (Verschieben(von, nach, e.Anzeige, fehler, ordner: true)) { if (soll) ein++; else aus++; }
        }

        string fz = Fahrzeuge(omsi);
        // Lesen runs again here rather than reusing the first list. Shown or hidden maps change
        // which vehicles count as needed.
        foreach (var e in Lesen(omsi).Where(e => e.Art != Art.Karte))
        {
            bool soll = ziele.Contains(Klein(e.Schluessel));
            // A vehicle not asked for but locked (a replacement bus, or used by a visible map) is
            // never hidden. If it is already hidden, it is shown again and reported in Mitgenommen
            // with its reason.
            if (!soll && e.Gesperrt.Length > 0)
            {
                if (e.Sichtbar) continue;                 // Gesperrtes bleibt sichtbar
                soll = true; mitgenommen.Add(e.Anzeige + " (" + e.Gesperrt + ")");
            }
            if (soll == e.Sichtbar) continue;
            string pfad = Path.Combine(fz, e.Schluessel);
            string von = soll ? pfad + Endung : pfad, nach = soll ? pfad : pfad + Endung;
            if (Verschieben(von, nach, e.Anzeige, fehler, ordner: false)) { if (soll) ein++; else aus++; }
        }

        // Called after all moves, including failed ones.
        Karten.Vergessen();
        Busse.Vergessen();
        return new Ergebnis(aus, ein, mitgenommen, fehler);
    }

    private static bool Verschieben(string von, string nach, string anzeige, List<string> fehler, bool ordner)
    {
        try
        {
            // An existing file or folder at the target is never overwritten. The entry stays where
            // it was and an error is noted.
            if (Directory.Exists(nach) || File.Exists(nach))
            {
                fehler.Add($"{anzeige}: am Ziel liegt schon etwas gleichen Namens - nichts verschoben.");
                return false;
            }
            // The parent folder is created first because the hidden maps folder may not exist yet
            // when the first map is hidden.
            if (ordner) { Directory.CreateDirectory(Path.GetDirectoryName(nach)!); Directory.Move(von, nach); }
            else File.Move(von, nach);
            return true;
        }
        catch (System.Exception ex) { fehler.Add($"{anzeige}: {ex.Message}"); return false; }
    }

    /// <summary>Alles wieder einblenden.</summary>
    public static Ergebnis AllesEinblenden(string omsi) => Anwenden(omsi, Lesen(omsi).Select(e => e.Schluessel).ToList());

    /// <summary>
    /// Die Anzahl <see cref="Ausgeblendet"/> und <see cref="Eingeblendet"/> verschobener Einträge,
    /// die <see cref="Mitgenommen"/> eingeblendeten gesperrten Fahrzeuge mit Grund
    /// und die <see cref="Fehler"/> einzelner Verschiebungen.
    /// </summary>
    public sealed record Ergebnis(int Ausgeblendet, int Eingeblendet, List<string> Mitgenommen, List<string> Fehler);
}
