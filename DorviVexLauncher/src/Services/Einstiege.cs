/*
 * Reads the entry points of an OMSI map from its global.cfg and caches them per map folder. It
 * also turns a chosen point into a storable string and back, and proposes a point for a stop.
 * Liste finds the file and hands its lines to AusZeilen. Wert and Aus are a matching pair.
 * Vorschlag tries a match by name through PassendZu first, then falls back to the nearest point
 * through Haltestellen.Wo and NaechsterZu.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DorviVex.Launcher.Services
{
    /// <summary>
    /// Die Einstiegspunkte einer Karte, gelesen aus maps/&lt;Karte&gt;/global.cfg im OMSI-Ordner.
    /// </summary>
    public static class Einstiege
    {
        public sealed record Einstieg(string Name, int KachelX, int KachelY, float X, float Y, float Z,
            float QX, float QY, float QZ, float QW)
        {
            public override string ToString() => Name;
        }

        /// <summary>Je Kartenordner wird die Datei nur einmal gelesen.</summary>
        private static readonly Dictionary<string, List<Einstieg>> _gemerkt =
            new Dictionary<string, List<Einstieg>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Index in der Liste und Name, getrennt durch '|'. <c>Aus</c> findet den Punkt über den Index
        /// und, wenn der nicht mehr passt, über den Namen.
        /// </summary>
        public static string Wert(List<Einstieg> punkte, Einstieg? punkt)
        {
            // Because Einstieg is a record, IndexOf matches by value, so an equal point finds its
            // position. For example, the third point named "Depot" gives "2|Depot", and a null or
            // unlisted point gives "".
            int nr = punkt == null ? -1 : punkte.IndexOf(punkt);
            return nr >= 0 ? nr.ToString(CultureInfo.InvariantCulture) + "|" + punkt!.Name : "";
        }

        public static Einstieg? Aus(List<Einstieg> punkte, string? wert)
        {
            if (string.IsNullOrWhiteSpace(wert) || punkte.Count == 0) return null;
            int senk = wert.IndexOf('|'), nr;
            string name = senk >= 0 ? wert.Substring(senk + 1) : wert;
            // The index is used only if it parses, lies in range and names exactly the same point.
            // Otherwise the code searches by name, ignoring case. For example, "5|Depot" against a
            // shorter list still finds "Depot" by name. A value without '|' is treated entirely as
            // a name.
            if (senk > 0 && int.TryParse(wert.Substring(0, senk), NumberStyles.Integer, CultureInfo.InvariantCulture, out nr)
                && nr >= 0 && nr < punkte.Count && punkte[nr].Name == name) return punkte[nr];
            foreach (var punkt in punkte) if (string.Equals(punkt.Name, name, StringComparison.OrdinalIgnoreCase)) return punkt;
            return null;
        }

        /// <summary>Der Name aus einem Wert von <c>Wert</c>.</summary>
        public static string NameAus(string? wert)
        {
            if (string.IsNullOrWhiteSpace(wert)) return "";
            int senk = wert.IndexOf('|');
            // Only the first '|' separates, so any further '|' stays part of the name.
            return senk >= 0 ? wert.Substring(senk + 1) : wert;
        }

        public static List<Einstieg> Liste(string karteOrdner)
        {
            if (karteOrdner.Length == 0) return new List<Einstieg>();
            // The file is read outside the lock, so two threads may both read it, and the later
            // one overwrites the cache entry. A missing or failed read is cached as an empty list
            // too, so later calls do not retry it.
            lock (_gemerkt) if (_gemerkt.TryGetValue(karteOrdner, out var schon)) return schon;

            List<Einstieg> alle = new List<Einstieg>();
            try
            {
                string datei = Path.Combine(JalbeRo.PluginInstaller.FindOmsiDir(), "maps", karteOrdner, "global.cfg");
                if (File.Exists(datei)) alle = AusZeilen(OmsiText.Zeilen(datei));
            }
            catch (Exception e) { Protokoll.Schreiben("Einstiege lesen: " + e.Message); }
            lock (_gemerkt) _gemerkt[karteOrdner] = alle;
            return alle;
        }

        /// <summary>
        /// Die [map]-Einträge geben die Kacheln in ihrer Reihenfolge. Unter [entrypoints] steht die Anzahl,
        /// dann zwölf Zeilen je Eintrag: Position, Drehung, Nummer der Kachel und zuletzt der Name.
        /// </summary>
        internal static List<Einstieg> AusZeilen(string[] z)
        {
            var raster = new List<(int X, int Y)>();
            // Each "[map]" line followed by two integer lines adds one tile. Its position in
            // raster is the tile number that entries refer to.
            for (int i = 0; i + 2 < z.Length; i++)
                if (z[i].Trim() == "[map]" && int.TryParse(z[i + 1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                    && int.TryParse(z[i + 2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)) raster.Add((x, y));

            var liste = new List<Einstieg>();
            for (int i = 0; i < z.Length; i++)
            {
                if (z[i].Trim() != "[entrypoints]") continue;
                // Only the first [entrypoints] section is read, and an unreadable count ends
                // parsing with an empty list.
                if (i + 1 >= z.Length || !int.TryParse(z[i + 1].Trim(), out int anzahl)) break;
                int o = i + 2;
                // Each entry is a block of 12 lines starting at o, and the loop stops if the block
                // is incomplete. Lines o+3 to o+9 hold X, Y, Z and then QX to QW, line o+10 holds
                // the tile number and line o+11 holds the name. Lines o to o+2 are skipped.
                for (int n = 0; n < anzahl && o + 11 < z.Length; n++, o += 12)
                {
                    string name = z[o + 11].Trim();
                    // A name starting with '[' means the next section has begun because the count
                    // was too high, so reading stops.
                    if (name.StartsWith("[", StringComparison.Ordinal)) break;
                    // Entries with an unknown tile number are dropped, but n still advances, so an
                    // unnamed third block becomes "Punkt 3".
                    if (int.TryParse(z[o + 10].Trim(), out int kartenNr) && kartenNr >= 0 && kartenNr < raster.Count)
                    {
                        var (x, y) = raster[kartenNr];
                        liste.Add(new Einstieg(name.Length > 0 ? name : "Punkt " + (n + 1), x, y,
                            Zahl(z[o + 3]), Zahl(z[o + 4]), Zahl(z[o + 5]), Zahl(z[o + 6]), Zahl(z[o + 7]), Zahl(z[o + 8]), Zahl(z[o + 9])));
                    }
                }
                break;
            }
            return liste;
        }

        /// <summary>Erster Eintrag, in dessen Namen der Haltestellenname steht, sonst dessen erstes Wort.</summary>
        public static Einstieg? PassendZu(List<Einstieg> punkte, string haltestelle)
        {
            // Stop names shorter than 3 characters give no match. The second pass uses only the
            // first word, split at space, comma or '/', and that word must be at least 4
            // characters long. For example, "Markt, Süd" falls back to "Markt".
            string h = haltestelle.Trim();
            if (punkte.Count == 0 || h.Length < 3) return null;
            foreach (var punkt in punkte)
                if (punkt.Name.IndexOf(h, StringComparison.CurrentCultureIgnoreCase) >= 0) return punkt;
            string kurz = h.Split(new[] { ' ', ',', '/' })[0];
            if (kurz.Length < 4) return null;
            foreach (var punkt in punkte)
                if (punkt.Name.IndexOf(kurz, StringComparison.CurrentCultureIgnoreCase) >= 0) return punkt;
            return null;
        }

        /// <summary>Der Einstiegspunkt, der innerhalb der Grenze am nächsten am Ort liegt, über den XZ-Boden verglichen.</summary>
        public static Einstieg? NaechsterZu(List<Einstieg> punkte, Haltestellen.Ort ort, double grenzeMeter = 300)
        {
            Einstieg? bester = null;
            double grenze = grenzeMeter * grenzeMeter;
            foreach (var punkt in punkte)
            {
                // World position is tile × 300 plus the local offset, and height is ignored.
                // Squared distances are compared with the squared limit, which shrinks to the best
                // distance so far. With the default of 300, the limit starts at 90000, and a point
                // 200 away sets it to 40000.
                double dx = punkt.KachelX * 300d + punkt.X - ort.X;
                double dz = punkt.KachelY * 300d + punkt.Z - ort.Z;
                double d = dx * dx + dz * dz;
                // Strict '<' keeps the earlier point on a tie and excludes a point exactly at the
                // limit.
                if (d < grenze) { grenze = d; bester = punkt; }
            }
            return bester;
        }

        /// <summary>
        /// Passt keiner am Namen, zählt die Nähe zum Ort der Haltestelle.
        /// </summary>
        public static Einstieg? Vorschlag(List<Einstieg> punkte, string karte, string haltNr, string haltName)
        {
            // A null stop name is treated as empty, which PassendZu rejects.
            if (PassendZu(punkte, haltName ?? "") is { } punkt) return punkt;
            if (string.IsNullOrEmpty(haltNr)) return null;
            // Without a known position for the stop, no proposal is made.
            if (Haltestellen.Wo(karte, haltNr) is not { } ort) return null;
            return NaechsterZu(punkte, ort);
        }

        /// <summary>
        /// Numbers use invariant culture, so the decimal separator is '.', and unparseable text
        /// becomes 0.
        /// </summary>
        private static float Zahl(string s) => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;
    }
}
