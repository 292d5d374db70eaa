/*
 * Remembers, per settings key, which account has already seen a message, so the message appears
 * once per account or once per account per day. Schon and Merken compare and store the plain
 * account name, while SchonHeute and MerkenHeute store the account joined to a date through Zeile.
 * Both the checks and the marks go through JalbeRo.Settings, and each check compares against the
 * one string stored under the key, so only the account marked last counts as having seen it.
 * Laufen is a console self-test that saves the probe key's current value first and restores it at
 * the end.
 */
using System;

namespace DorviVex.Launcher.Services
{
    /// <summary>Meldungen, die es nur einmal geben soll. Der Merker sitzt in den Einstellungen,
    /// geschrieben wird über Settings.Save. Ein anderes Konto sieht die Meldung erneut.</summary>
    public static class Einmalmeldung
    {
        /// <summary>War diese Meldung für das Konto schon zu sehen?</summary>
        public static bool Schon(string merker, string konto)
        {
            // An empty account or key always counts as not seen, so an empty name can never match
            // the "" default that Get returns for a missing key. The comparison ignores case, so a
            // mark for "FahrerEins" also covers "fahrereins".
            return konto.Length > 0 && merker.Length > 0
                && string.Equals(JalbeRo.Settings.Get(merker, ""), konto, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Merkt, dass die Meldung für das Konto zu sehen war. Ein leerer Kontoname
        /// merkt nichts.</summary>
        public static void Merken(string merker, string konto)
        {
            // The same guard as in Schon: an empty account or key writes nothing, so an existing
            // mark stays in place.
            if (konto.Length == 0 || merker.Length == 0) return;
            JalbeRo.Settings.Save(new System.Collections.Generic.Dictionary<string, string>
            {
                { merker, konto }
            });
        }

        /// <summary>War diese Meldung für das Konto an diesem Tag schon zu sehen?</summary>
        public static bool SchonHeute(string merker, string konto, DateTime? tag = null)
        {
            // Only a value written by MerkenHeute for the same day can match. A dated mark from
            // another day, or a plain name written by Merken, does not match.
            return konto.Length > 0 && merker.Length > 0
                && string.Equals(JalbeRo.Settings.Get(merker, ""), Zeile(konto, tag), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Merkt, dass die Meldung für das Konto an diesem Tag zu sehen war.</summary>
        public static void MerkenHeute(string merker, string konto, DateTime? tag = null)
        {
            if (konto.Length == 0 || merker.Length == 0) return;
            JalbeRo.Settings.Save(new System.Collections.Generic.Dictionary<string, string>
            {
                { merker, Zeile(konto, tag) }
            });
        }

        private static string Zeile(string konto, DateTime? tag)
        {
            // The value is the account, a '|' and the day as four-digit year, month and day. With
            // no tag, the current local day is used, so the same call gives a different value once
            // the date changes.
            return konto + "|" + (tag ?? DateTime.Now).ToString("yyyy-MM-dd");
        }

        /// <summary>Selbstprobe auf der Konsole, gibt 0 zurück, wenn alles stimmt.</summary>
        public static int Laufen()
        {
            // Counts failed checks. Pruefe prints every check as "ok" or "FEHLER" and raises the
            // count only on failure.
            int fehler = 0;
            void Pruefe(bool gut, string text)
            {
                if (!gut) fehler++;
                Console.WriteLine((gut ? "  ok      " : "  FEHLER  ") + text);
            }

            const string probe = "probe_einmalmeldung";
            void Setzen(string wert) => JalbeRo.Settings.Save(new System.Collections.Generic.Dictionary<string, string>
            {
                { probe, wert }
            });

            Console.WriteLine("Meldungen, die es nur einmal geben soll");
            Console.WriteLine();
            // Keeps the real value of the probe key so that the finally block can put it back,
            // even if a check throws.
            string vorher = JalbeRo.Settings.Get(probe, "");
            try
            {
                Setzen("");
                Pruefe(!Schon(probe, "FahrerEins"), "beim ersten Mal steht nichts im Weg");
                Merken(probe, "FahrerEins");
                Pruefe(Schon(probe, "FahrerEins"), "danach gilt sie als gezeigt");
                Pruefe(JalbeRo.Settings.Get(probe, "") == "FahrerEins", "und zwar in der Einstellungsdatei, nicht nur im Speicher");
                Pruefe(!Schon(probe, "FahrerZwei"), "ein anderes Konto sieht sie trotzdem");
                Pruefe(Schon(probe, "fahrereins"), "Groß- und Kleinschreibung entscheidet nicht");

                // Each group of checks starts from an empty key so that marks from the previous
                // group cannot affect its results.
                Setzen("");
                Merken(probe, "");
                Pruefe(JalbeRo.Settings.Get(probe, "") == "", "ein leerer Kontoname merkt nichts");
                Pruefe(!Schon(probe, ""), "und trifft auch nicht auf den nächsten leeren Namen zu");

                DateTime heute = new DateTime(2026, 9, 20);
                DateTime morgen = heute.AddDays(1);
                Setzen("");
                Pruefe(!SchonHeute(probe, "FahrerEins", heute), "am ersten Tag geht es auf");
                MerkenHeute(probe, "FahrerEins", heute);
                Pruefe(SchonHeute(probe, "FahrerEins", heute), "danach heute nicht mehr");
                Pruefe(!SchonHeute(probe, "FahrerEins", morgen), "morgen aber wieder");
                Pruefe(!SchonHeute(probe, "FahrerZwei", heute), "und ein zweites Konto sieht sein eigenes Ziel");
                // A blank account must leave the dated mark written just before unchanged.
                MerkenHeute(probe, "", heute);
                Pruefe(JalbeRo.Settings.Get(probe, "") == "FahrerEins|2026-09-20", "ein leerer Name überschreibt nichts");
            }
            finally
            {
                Setzen(vorher);
            }
            Console.WriteLine();
            Console.WriteLine(fehler == 0 ? "Bestanden." : fehler + " FEHLER");
            // The return value serves as a process exit code: 0 when every check passed, 1 when
            // any check failed.
            return fehler != 0 ? 1 : 0;
        }
    }
}
