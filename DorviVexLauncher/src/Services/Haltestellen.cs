using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using JalbeRo;
namespace DorviVex.Launcher.Services
{
    public static class Haltestellen
    {
        /// <summary>Der Name der Haltestelle mit der angegebenen Nummer, oder „“.</summary>
        public static string Name(string karteOrdner, string nummer)
        {
            if (nummer.Length == 0) return "";
            return Verzeichnis(karteOrdner).TryGetValue(nummer, out string? name) ? name : "";
        }

        /// <summary>
        /// Wo die Haltestelle mit der angegebenen Nummer steht, in Kartenkoordinaten,
        /// oder <c>null</c>, wenn sie nicht gefunden wurde.
        /// </summary>
        public static Ort? Wo(string karteOrdner, string nummer) {
            if (nummer.Length == 0) return null;
            // Einmal das Verzeichnis laden: Wo und Verzeichnis teilen denselben Merkzettel.
            Verzeichnis(karteOrdner);
            lock (_orte)
                return _orte.TryGetValue(karteOrdner, out var orte) && orte.TryGetValue(nummer, out var ort) ? ort : null;
        }

        /// <summary>Alle Haltestellennummern einer Karte und ihr Name; liest die Kacheln nur ein Mal je Karte ein.</summary>
        public static Dictionary<string, string> Verzeichnis(string karteOrdner)
        {
            // Two threads can both miss here and both read the tiles; the second write simply
            // replaces the first with an equal result.
            lock (_gemerkt) if (_gemerkt.TryGetValue(karteOrdner, out var d)) return d;
            var namen = new Dictionary<string, string>(StringComparer.Ordinal);
            var orte = new Dictionary<string, Ort>(StringComparer.Ordinal);
            try {
                var mapsDir = System.IO.Path.Combine(PluginInstaller.FindOmsiDir(), "maps", karteOrdner);
                if (Directory.Exists(mapsDir))
                    foreach (var kachel in Directory.EnumerateFiles(mapsDir, "tile_*.map")) {
                        var (gx, gy) = KachelAus(Path.GetFileNameWithoutExtension(kachel));
                        AusKachel(OmsiText.Zeilen(kachel), namen, gx, gy, orte);
                    }
            } catch (Exception ex) { Protokoll.Schreiben("Haltestellen lesen: " + ex.Message); }
            // A failed read is cached as well, so an empty directory stays in use until the
            // process restarts; Haltestellen has no way to forget it.
            lock (_gemerkt) _gemerkt[karteOrdner] = namen;
            lock (_orte) _orte[karteOrdner] = orte;
            return namen;
        }

        // Schlüssel je Karte ohne Groß-/Kleinschreibung, damit die Kacheln nur ein Mal
        // gelesen werden; die Orte gehören dazu.
        private static readonly Dictionary<string, Dictionary<string, string>> _gemerkt = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Dictionary<string, Ort>> _orte = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Wo eine Haltestelle liegt, in Kartenkoordinaten: die Lage der Kachel (je 300 Einheiten)
        /// plus die Lage innerhalb der Kachel.
        /// </summary>
        public readonly record struct Ort(double X, double Z);

        /// <summary>
        /// A file name that does not match tile_X_Y yields (0, 0), so its stops are placed as if on
        /// the tile at the origin.
        /// </summary>
        internal static (int East, int West) KachelAus(string dateiname)
        {
            var m = Regex.Match(dateiname, @"^tile_(-?\d+)_(-?\d+)$", RegexOptions.IgnoreCase);
            return m.Success ? (int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : (0, 0);
        }
        /// <summary>
        /// A stop block needs at least five lines from its header: header, one line, the .sco path,
        /// the number, and one more; i + 4 &lt; z.Length keeps z[i + 3] and the first name line in
        /// range.
        /// </summary>
        internal static void AusKachel(string[] z, Dictionary<string, string> ziel, int gx = 0, int gy = 0, Dictionary<string, Ort>? orte = null)
        {
            for (int i = 0; i + 4 < z.Length; i++)
            {
                // Block: Kopf [object], zwei Zeilen weiter der Pfad ".../bus_stop.sco", danach die Nummer.
                if (z[i].Trim() != "[object]") continue;
                if (!z[i + 2].Trim().EndsWith("bus_stop.sco", StringComparison.OrdinalIgnoreCase)) continue;
                var nummer = z[i + 3].Trim();
                // Only a line that parses as a whole number counts as a stop number; other blocks
                // with a bus_stop.sco path are skipped, and the same number later in a tile
                // overwrites the earlier one.
                if (nummer.Length == 0 || !long.TryParse(nummer, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) continue;

                // Ort: die beiden Zeilen nach der Nummer, innerhalb der Kachel.
                if (orte != null && i + 5 < z.Length
                    && double.TryParse(z[i + 4].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var ax)
                    && double.TryParse(z[i + 5].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var az))
                    orte[nummer] = new(gx * 300d + ax, gy * 300d + az);

                // Name: die erste folgende Zeile, die keine Zahl ist; ein neuer Abschnitt beendet die Suche.
                for (int k = i + 4; k < z.Length && k < i + 20; k++)
                {
                    var name = z[k].Trim();
                    // The coordinate lines also match NurZahl and are skipped here, so they never
                    // become the name.
                    if (name.Length == 0 || NurZahl.IsMatch(name)) continue;
                    if (name.StartsWith('[')) break;
                    ziel[nummer] = name;
                    break;
                }
            }
        }

        private static readonly Regex NurZahl = new(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled);
    }

    /// <summary>
    /// Hofdatei-Namen einer Fahrzeuggruppe und zur Karte passende Höfe.
    /// </summary>
    public static class Hoefe
    {
        /// <summary>Vergisst die gemerkten Hoflisten aller Fahrzeuge.</summary>
        public static void Vergessen()
        {
            lock (_gemerkt) _gemerkt.Clear();
        }

        public sealed record Hof(string Name, string Datei)
        {
            public override string ToString() => Name;
        }

        public static List<Hof> Liste(string busOrdner)
        {
            if (busOrdner.Length == 0) return new();
            var busVerz = "";
            try { busVerz = Path.Combine(PluginInstaller.FindOmsiDir(), "Vehicles", busOrdner); } catch { }
            // Höfe liegen als *.hof im Ordner des Fahrzeugs; der Stempel zeigt, ob die gemerkte Liste noch gilt.
            var stempel = busVerz.Length > 0 && Directory.Exists(busVerz) ? Hofdatei.Stempel(busVerz) : "";
            lock (_gemerkt)
                if (_gemerkt.TryGetValue(busOrdner, out var mk) && mk.Stempel == stempel) return mk.Liste;
            var liste = new List<Hof>();
            try
            {
                if (busVerz.Length > 0 && Directory.Exists(busVerz))
                    foreach (var datei in Directory.EnumerateFiles(busVerz, "*.hof"))
                    {
                        var name = NameVon(datei);
                        if (name.Length > 0) liste.Add(new(name, Path.GetFileName(datei)));
                    }
            }
            catch (Exception ex) { Protokoll.Schreiben("Hoefe lesen: " + ex.Message); }
            // Sorted by the current culture, ignoring case, so the order seen can differ between
            // machines with different language settings.
            liste.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
            lock (_gemerkt) _gemerkt[busOrdner] = (stempel, liste);
            return liste;
        }

        private static readonly Dictionary<string, (string Stempel, List<Hof> Liste)> _gemerkt = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Der Hof, dessen Name das erste Wort der Kartenbezeichnung enthält (z. B. „Bremen - Marßeler BT“ für „Bremen A“).</summary>
        public static Hof? PassendZu(List<Hof> hoefe, string karteKlarname)
        {
            if (hoefe.Count == 0 || karteKlarname.Length == 0) return null;
            // Only the first word before a space, hyphen or underscore is matched; shorter than
            // three characters gives null, so "A" or "Am" never matches by accident.
            var wort = karteKlarname.Split([' ', '-', '_'])[0];
            if (wort.Length < 3) return null;
            // The first match in sorted order wins, even when several depots contain the word.
            foreach (var hof in hoefe)
                if (hof.Name.IndexOf(wort, StringComparison.CurrentCultureIgnoreCase) >= 0) return hof;
            return null;
        }

        private static string NameVon(string datei)
        {
            try
            {
                var z = OmsiText.Zeilen(datei);
                // Stops one line early so that z[i + 1] always exists; a [name] on the last line
                // yields "" and the file is left out.
                for (int i = 0; i < z.Length - 1; i++)
                    if (z[i].Trim() == "[name]") return z[i + 1].Trim();
            }
            catch { }
            return "";
        }
    }
}
