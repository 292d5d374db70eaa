namespace DorviVex.Launcher.Services
{
    using System;
    using System.Collections.Generic;

    /// <summary>Gebrauchtwagenmarkt: täglich ein anderes, aus Betrieb, Tag und Bus abgeleitetes Angebot (Rabattprozent, Zustand, Laufleistung, Mängel).</summary>
    public static class Gebrauchtwagen
    {
        public const int JeTag = 3;

        /// <summary>FNV-1a-Prüfwert (64 Bit) für Zeichenketten.</summary>
        public static ulong Hash(string s)
        {
            // FNV-1a offset basis; together with the prime below, the hash is stable across runs,
            // unlike string.GetHashCode.
            ulong h = 14695981039346656037uL;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(s))
            {
                h ^= b;
                // Wraparound on multiplication is part of the algorithm, so overflow must stay
                // unchecked.
                h = unchecked(h * 1099511628211uL);
            }
            return h;
        }

        /// <summary>
        /// Maps a key to an inclusive range [von, bis], e.g. 10..40 gives 31 possible values; bis
        /// must not be below von.
        /// </summary>
        private static int Wert(string schluessel, int von, int bis)
            => unchecked(von + (int)(Hash(schluessel) % (ulong)(bis - von + 1)));

        /// <summary>
        /// The date string is part of every key, so its format decides when offers change; keep it
        /// fixed.
        /// </summary>
        public static string Tag(DateTime utc) => utc.ToString("yyyy-MM-dd");

        /// <summary>Mögliche Mängel, je mit Dringlichkeit.</summary>
        private static readonly Schaden[] Moegliche =
        {
            new("Karosserie – Beulen", "mittel"),
            new("Scheibe – Steinschlag", "gering"),
            new("Bremsen", "hoch"),
            new("Klimaanlage", "gering"),
            new("Getriebe", "hoch"),
            new("Türantrieb", "mittel"),
            new("Fahrgastinformation", "gering"),
            new("Elektrik", "mittel"),
            new("Fahrwerk", "hoch"),
            new("Innenraum – Sitze", "gering"),
        };

        public sealed record Schaden(string Art, string Dringlichkeit);
        public sealed record Angebot(int RabattProzent, int Zustand, long Meter, IReadOnlyList<Schaden> Schaeden);

        /// <summary>Rechner je Betrieb, Tag und Bus: Rabatt, Zustand, Meter und ein bis drei der obengenannten Mängel.</summary>
        public static Angebot Rechnen(long betrieb, string tag, string busordner, string busdatei)
        {
            // Trimming and lowercasing make the offer independent of case and surrounding spaces
            // in folder and file names.
            var namen = busordner.Trim().ToLowerInvariant() + "|" + busdatei.Trim().ToLowerInvariant();
            var gruppe = betrieb + "|" + tag + "|" + namen;
            var rabatt = Wert(gruppe + "|rabatt", 10, 40);
            var zustand = Wert(gruppe + "|zustand", 55, 90);
            // A result of 60..420 thousand km is stored in metres, e.g. 125 gives 125,000,000 m.
            var meter = Wert(gruppe + "|km", 60, 420) * 1000000L;
            var anzahl = Wert(gruppe + "|anzahl", 1, 3);

            var schaeden = new List<Schaden>();
            var erster = Wert(gruppe + "|erster", 0, Moegliche.Length - 1);
            // The step ranges over 1..9 and the list has 10 entries, so the step is never zero; a
            // step sharing a factor with 10 (for example 5) can still repeat a defect within three
            // picks.
            var schritt = Wert(gruppe + "|schritt", 1, Moegliche.Length - 1);
            for (var i = 0; i < anzahl; i++) schaeden.Add(Moegliche[(erster + i * schritt) % Moegliche.Length]);

            return new Angebot(rabatt, zustand, meter, schaeden);
        }

        /// <summary>Preis in Cent, auf volle Euro abgerundet.</summary>
        public static long Preis(long neuCent, Angebot a) => neuCent * (100 - a.RabattProzent) / 100 / 100 * 100;

        /// <summary>Nach diesem Wert wird die tägliche Reihenfolge geordnet – je Betrieb und Tag unterschiedlich.</summary>
        public static ulong Reihung(long betrieb, string tag, string busordner, string busdatei)
            => Hash(betrieb + "|" + tag + "|reihe|" + busordner.Trim().ToLowerInvariant() + "|" + busdatei.Trim().ToLowerInvariant());
    }
}
