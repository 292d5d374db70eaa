namespace DorviVex.Launcher.Services
{
    /// Optionale Extraschichten zum Karriere-Tag: freiwillige Einzelfahrten aus den Fahrplänen, die eine Belohnung tragen.
    public static class Extraschichten
    {
        /// Höchstens so viel Extraschichten pro Tag.
        public const int HoechstensAmTag = 5;

        /// Kürzer als diese Minuten ist eine Fahrt nicht als Schicht lohnend.
        private const int MindestMinuten = 10;

        /// Der Zuschlag in Prozent.
        public const int ZuschlagProzent = 25;

        /// Die Schichten einer Karte für den Tag: höchstens {hoechstens}, in der Streureihenfolge des Tages gewählt.
        /// Einzelfahrten aus Dateien einer anderen Tagesart sowie Betriebsfahrten entfallen vorab.
        /// {umlaeufe} sind die je Datei geparsten Tagesumläufe der Karte.
        public static List<Schicht> Fuer(string karte, DateTime tag, IEnumerable<(string Datei, Fahrplaene.Umlauf Umlauf)> umlaeufe, int hoechstens = HoechstensAmTag)
            => Ausgeben(Kandidaten(karte, tag, umlaeufe).OrderBy(s => Streu(tag, karte, s.Umlauf, s.Von)).Take(Math.Max(0, hoechstens)));

        /// Für mehrere Karten zusammen: reihum je Karte eine, in weiteren Runden fortgesetzt, bis der Tag voll ist oder keine Karte mehr eine Schicht hat.
        public static List<Schicht> FuerMehrere(IEnumerable<(string Karte, IEnumerable<(string Datei, Fahrplaene.Umlauf Umlauf)> Umlaeufe)> karten, DateTime tag, int hoechstens = HoechstensAmTag)
        {
            var max = Math.Max(0, hoechstens);
            // Zero or a negative limit yields an empty list without parsing any map.
            if (max == 0) return [];
            var je = new List<List<Schicht>>();
            foreach (var (karte, umlaeufe) in karten ?? [])
            {
                // Blank map names are skipped, so no shift is left without a map.
                if (string.IsNullOrWhiteSpace(karte)) continue;
                var kandidaten = Kandidaten(karte, tag, umlaeufe).OrderBy(s => Streu(tag, karte, s.Umlauf, s.Von)).ToList();
                if (kandidaten.Count > 0) je.Add(kandidaten);
            }
            // Maps are put in an order of their own for the day, so the same map does not always
            // get the first turn when the day is short of slots.
            je = je.OrderBy(t => Streu(tag, t[0].Karte, "", "")).ToList();
            var gewaehlt = new List<Schicht>();
            // Round r takes the r-th shuffled shift of every map still holding one. With max 5 and
            // maps of 3 and 1 shifts, the rounds give 2, 1 and 1, so 4 in all.
            for (var runde = 0; gewaehlt.Count < max; runde++)
            {
                var etwas = false;
                foreach (var traeger in je)
                {
                    if (runde >= traeger.Count) continue;
                    gewaehlt.Add(traeger[runde]);
                    etwas = true;
                    if (gewaehlt.Count >= max) break;
                }
                // This round found no map with shifts left, so the loop stops before reaching max.
                if (!etwas) break;
            }
            return Ausgeben(gewaehlt);
        }

        /// Die für den Tag wählbaren Schichten einer Karte, noch ungeordnet.
        private static List<Schicht> Kandidaten(string karte, DateTime tag, IEnumerable<(string Datei, Fahrplaene.Umlauf Umlauf)> umlaeufe)
        {
            var tagesart = Tagesart(tag);
            var kandidaten = new List<Schicht>();
            var schon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);          // dieselbe Einzelfahrt kann in mehreren Dateien einer Karte stehen
            foreach (var (datei, umlauf) in umlaeufe ?? [])
            {
                var art = TagesartAusDatei(datei);
                // A file whose name gives no day type counts for every day; only a named,
                // different day type drops it.
                if (art.Length > 0 && art != tagesart) continue;
                if (umlauf?.Einzelfahrten is null) continue;
                for (var i = 0; i < umlauf.Einzelfahrten.Count; i++)
                {
                    var fahrt = umlauf.Einzelfahrten[i];
                    if (fahrt.Betriebsfahrt || fahrt.Xp <= 0 || Dauer(fahrt.Von, fahrt.Bis) < MindestMinuten) continue;
                    // The key is umlauf name and start time, compared without case. A trip
                    // repeated across files of the same map counts once, and the first file read
                    // keeps it.
                    if (!schon.Add($"{umlauf.Name}|{fahrt.Von}")) continue;
                    kandidaten.Add(new Schicht(datei, umlauf.Name, fahrt.Linie, fahrt.Von, fahrt.Bis, fahrt.Ziel, fahrt.Xp, i, karte));
                }
            }
            return kandidaten;
        }

        /// Nach Beginn, dann Karte und Umlauf geordnet.
        private static List<Schicht> Ausgeben(IEnumerable<Schicht> schichten)
            => schichten.OrderBy(s => Fahrplaene.Minuten(s.Von)).ThenBy(s => s.Karte, StringComparer.OrdinalIgnoreCase).ThenBy(s => s.Umlauf, StringComparer.OrdinalIgnoreCase).ToList();

        /// {bis} kann nach Mitternacht liegen; die Dauer läuft dann über Mitternacht hinweg.
        internal static int Dauer(string von, string bis)
        {
            int a = Fahrplaene.Minuten(von), b = Fahrplaene.Minuten(bis);
            // An unparsable time gives 0 minutes, which is below MindestMinuten, so the trip is
            // never offered.
            if (a < 0 || b < 0) return 0;
            var d = b - a;
            // A negative difference is taken to run past midnight, e.g. 23:50 to 00:20 gives -1410
            // + 1440 = 30 minutes.
            return d >= 0 ? d : d + 1440;
        }

        /// Die zum Kalendertag passende Tagesart: Samstag "Sa", Sonntag "So", jeder Werktag "Mo-Fr".
        internal static string Tagesart(DateTime tag) => tag.DayOfWeek switch
        {
            DayOfWeek.Sunday => "So",
            DayOfWeek.Saturday => "Sa",
            _ => "Mo-Fr"
        };

        /// Die Tagesart, die ein Dateiname nennt: volle Wörter überall im Namen, die Kürzel "so"/"sa" nur als eigenes Wort; sonst leer.
        internal static string TagesartAusDatei(string datei)
        {
            var s = (datei ?? "").ToLowerInvariant();
            // Sunday is tested before Saturday. "sonn" and "sam" match anywhere in the name, so
            // one naming both, or a word merely containing "sam", is taken as the first match.
            if (s.Contains("sonn") || s.Contains("sunday") || Wort(s, "so")) return "So";
            if (s.Contains("sam") || s.Contains("saturday") || Wort(s, "sa")) return "Sa";
            if (s.Contains("mo-fr") || s.Contains("mo-do") || s.Contains("werktag") || s.Contains("freitag") || s.Contains("friday")
                || s.Contains("schule") || s.Contains("ferien")) return "Mo-Fr";
            return "";
        }

        private static bool Wort(string text, string wort)
        {
            // After a hit the search moves on by the length of the word. "so" and "sa" cannot
            // overlap themselves, so no hit is missed.
            for (var i = 0; (i = text.IndexOf(wort, i, StringComparison.Ordinal)) >= 0; i += wort.Length)
            {
                // A hit counts only with no letter or digit on either side, so "so" inside a
                // longer word does not count as Sunday.
                bool davor = i == 0 || !char.IsLetterOrDigit(text[i - 1]), danach = i + wort.Length >= text.Length || !char.IsLetterOrDigit(text[i + wort.Length]);
                if (davor && danach) return true;
            }
            return false;
        }

        /// Die wählbare Schicht: die Einzelfahrt mit Datei, Umlauf und ihrem Index im Umlauf.
        /// Die Karte kommt mit, damit die Schicht einer einzigen Karte zugeordnet bleibt.
        public sealed record Schicht(string Ttl, string Umlauf, string Linie, string Von, string Bis, string Ziel, int Xp, int Eintrag, string Karte = "")
        {
            public override string ToString() => (Karte.Length > 0 ? Karte + " · " : "") + (Linie.Length > 0 ? $"Linie {Linie} · " : "") + $"Umlauf {Umlauf} · {Von}–{Bis} · {Xp} XP";
        }

        /// Eine je Tag feste Streureihenfolge (32-Bit-FNV-1a).
        internal static uint Streu(DateTime tag, string karte, string umlauf, string von)
        {
            uint h = 2166136261;
            foreach (var z in $"{tag:yyyy-MM-dd}|{karte}|{umlauf}|{von}")
            {
                // FNV-1a over the UTF-16 chars of the key; uint multiplication wraps silently, so
                // no overflow check is needed. The date in the key keeps the order fixed for one
                // day and different on the next.
                h = (h ^ z) * 16777619;
            }
            return h;
        }
    }
}
