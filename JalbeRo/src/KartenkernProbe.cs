/*
 * Self-test for Bridge.KartenKern. It feeds pairs of map names that must reduce to the same or to
 * different cores, plus single names with an exact expected core. Each case prints an ok or FEHLER
 * line, and each failure's description is collected in nicht. The method returns 0 when nicht
 * stays empty and 1 otherwise.
 */
using System;
using System.Collections.Generic;

namespace JalbeRo;

public static class KartenkernProbe
{
    /// <summary>Der Selbsttest des Kartenkerns.</summary>
    public static int Laufen()
    {
        Console.WriteLine("Kartenkern - Selbsttest");
        Console.WriteLine();

        List<string> nicht = new();
        // Pairs count as equal if their cores match while ignoring case, so gleich is looser than
        // prueft.
        void gleich(string a, string b, string was)
        {
            string ka = Bridge.KartenKern(a), kb = Bridge.KartenKern(b);
            bool ok = ka.Equals(kb, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was + $"   ({ka} / {kb})");
            if (!ok) nicht.Add(was);
        }
        // The mirror of gleich: it passes only if the two cores differ, again ignoring case.
        void anders(string a, string b, string was)
        {
            string ka = Bridge.KartenKern(a), kb = Bridge.KartenKern(b);
            bool ok = !ka.Equals(kb, StringComparison.OrdinalIgnoreCase);
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was + $"   ({ka} / {kb})");
            if (!ok) nicht.Add(was);
        }
        // Compares the core with the expected text exactly and case-sensitively, and shows the
        // expected value only when the check fails.
        void prueft(string roh, string soll)
        {
            string k = Bridge.KartenKern(roh);
            bool ok = k == soll;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + $"\"{roh}\" -> \"{k}\"" + (ok ? "" : $"  (erwartet \"{soll}\")"));
            if (!ok) nicht.Add($"{roh} liefert {k}");
        }

        // DIE Anforderung aus dem Fehlerbericht: Mo-Fr und Sa sind dieselbe Karte.
        gleich("Bremen-Nord Modern 2027 Mo-Fr", "Bremen-Nord Modern 2027 Sa", "Mo-Fr und Sa sind dieselbe Karte");
        gleich("Bremen-Nord Modern 2027 Mo-Fr", "Bremen-Nord Modern 2027 So", "Mo-Fr und So auch");
        gleich("HB_2027_Bremen-Nord_PATREON_Mo-Fr", "HB_2027_Bremen-Nord_PATREON_Sa", "und dasselbe als Ordnername");

        // Was vom Namen als Kern bleibt.
        prueft("Bremen-Nord Modern 2027 Mo-Fr", "Bremen-Nord Modern 2027");
        // As a folder name, prefix, year, suffix and day part are all expected to drop, leaving
        // only the route name.
        prueft("HB_2027_Bremen-Nord_PATREON_So", "Bremen-Nord");
        // Zwei Jahrgaenge derselben Strecke - der Kern macht sie zu einer.
        gleich("HB_2026_Bremen-Nord", "HB_2027_Bremen-Nord_PATREON", "zwei Jahrgaenge derselben Strecke");
        prueft("HB_2026_Bremen-Nord", "Bremen-Nord");
        prueft("Berlin-Spandau", "Berlin-Spandau");
        prueft("Grundorf", "Grundorf");

        // Namen, die mit Sa oder So beginnen, bleiben ganz.
        Console.WriteLine();
        // These names start with the same letters as the day markers Sa and So and must still come
        // through unchanged.
        prueft("Sasbach", "Sasbach");
        prueft("Sonneberg", "Sonneberg");
        prueft("Somerset", "Somerset");
        prueft("Saarbruecken", "Saarbruecken");

        // Und das andere Ende: was verschieden ist, bleibt verschieden.
        anders("Bremen-Nord Modern 2027 Mo-Fr", "Bremen-Sued Modern 2027 Mo-Fr", "Nord und Sued bleiben zwei Karten");
        anders("HB_2027_Bremen-Nord_PATREON", "HB_2027_Bremen-Sued_PATREON", "auch als Ordner");
        // Empty input must yield an empty core rather than throwing or producing text.
        prueft("", "");

        Console.WriteLine();
        Console.WriteLine(nicht.Count == 0 ? "Bestanden: der Kern benennt die Strecke, nicht die Fassung."
                                           : "DURCHGEFALLEN: " + nicht.Count + " Faelle.");
        return nicht.Count == 0 ? 0 : 1;
    }
}
