/*
 * Runs the trip-order, scheduled-time and clock-display helpers of Bridge against fixed cases and
 * prints each one as ok or FEHLER. Laufen calls the four private checkers in turn. Each checker
 * calls one Bridge method, compares the result with the expected value, raises the shared failure
 * counter on a mismatch and prints one line. The return value is 0 when every case matched and 1
 * otherwise.
 */
using System;

namespace JalbeRo;

/// Die Selbstprüfung der Umlaufführung.
///
/// Geprüft wird die Entscheidung: welche Fahrt folgt, wenn der Eintrag dieselbe
/// Fahrt zeigt wie hier und wenn er schon weitergezogen ist, dazu die Sollzeiten
/// und die Anzeige der Haltezeit.
public static class EintragProbe
{
    /// <summary>
    /// Failure count shared by all four checkers; Laufen turns it into the summary line and the
    /// return value.
    /// </summary>
    private static int _schlecht;

    public static int Laufen()
    {
        Console.WriteLine("Naechste Fahrt im Umlauf - Selbsttest");
        Console.WriteLine();

        int[] umlauf = { 41, 103, 98, 77 };

        Fall("Eintrag meint die laufende Fahrt", umlauf, 1, 103, 2, "laufende");
        Fall("  und am Anfang des Umlaufs ebenso", umlauf, 0, 41, 1, "laufende");
        // The entry at position 2 holds 98, but the reported trip is 103, the one before it, so
        // the entry has already moved on and the expected next index stays 2 rather than 3.
        Fall("Eintrag zeigt schon auf die naechste", umlauf, 2, 103, 2, "naechste");
        Fall("  auch mitten im Umlauf", umlauf, 3, 98, 3, "naechste");
        Fall("passt keiner: es bleibt beim naechsten", umlauf, 1, 999, 2, "unbekannt");
        Fall("letzte Fahrt des Umlaufs: keine naechste", umlauf, 3, 77, -1, "laufende");
        Fall("hinter dem Ende ebenso", umlauf, 4, 77, -1, "naechste");
        int[] doppelt = { 50, 50, 60 };
        // With 50 at positions 0 and 1, only the own position 1 decides, so the next index is 2.
        Fall("dieselbe Fahrt zweimal: der eigene Stand gilt", doppelt, 1, 50, 2, "laufende");
        Fall("ohne Eintraege gibt es nichts", new int[0], 0, 1, -1, "unbekannt");
        Fall("ohne eigenen Stand ebenso", umlauf, -1, 103, -1, "unbekannt");
        Console.WriteLine();

        // Each Nach case adds the number of the trip just finished; with -1 the expected result is
        // the same as under the plain Fall rule.
        Nach("103 beendet, OMSI steht schon auf 98: die 98", umlauf, 2, 98, 103, 2, "schon weiter");
        Nach("103 beendet, OMSI noch auf 103: die 98",       umlauf, 1, 103, 103, 2, "laufende");
        Nach("ohne beendete Fahrt: wie bisher",              umlauf, 2, 98, -1, 3, "laufende");
        Nach("Eintrag traegt eine andere Fahrt: wie bisher", umlauf, 2, 999, 103, 3, "unbekannt");
        Nach("letzte Fahrt schon erreicht: sie ist die naechste", umlauf, 3, 77, 98, 3, "schon weiter");
        Nach("dieselbe Fahrt zweimal: wie bisher",           doppelt, 1, 50, 50, 2, "laufende");
        Console.WriteLine();

        // Ersatzzeiten: in Minuten oder in Sekunden - beides muss passen
        Zeit("Start 14:00 in Minuten, Versatz 7 min", 840, 880, 40, 7, 50820);
        // A start of 50400 s is 14:00, and the 7 still counts as minutes: 50400 + 420 = 50820, the
        // same result as 840 min + 7 min = 847 min.
        Zeit("Start in Sekunden, Versatz in Minuten", 50400, 52800, 40, 7, 50820);
        Zeit("Start und Versatz in Sekunden", 50400, 52800, 2400, 420, 50820);
        Zeit("ohne Ende: Minuten", 840, 0, 0, 7, 50820);
        // 1430 min plus 20 min gives 1450 min, which is past 1440, so the expected time wraps to
        // 10 min, which is 600 s.
        Zeit("ueber Mitternacht", 1430, 1470, 40, 20, 600);
        Zeit("Unfug: negativer Versatz", 840, 880, 40, -1, -1);
        Console.WriteLine();

        HaltZeit("23:58 wie immer", 23 * 3600 + 58 * 60, "23:58");
        // A value of a whole day or more is expected to wrap to the clock time: 24*3600 + 5*60
        // shows as "00:05".
        HaltZeit("OMSI zaehlt 24:05 - es ist 00:05", 24 * 3600 + 5 * 60, "00:05");
        HaltZeit("25:30 - es ist 01:30", 25 * 3600 + 30 * 60, "01:30");
        // A negative value and one beyond three days are both expected to give an empty string.
        HaltZeit("Unfug: negativ", -5, "");
        HaltZeit("Unfug: ueber drei Tage", 300000, "");

        Console.WriteLine();
        Console.WriteLine(_schlecht == 0
            ? "Bestanden: die naechste Fahrt wird verglichen, nicht angenommen."
            : "DURCHGEFALLEN: " + _schlecht + " Faelle.");
        return _schlecht == 0 ? 0 : 1;
    }

    private static void Zeit(string was, float start, float ende, float gesamt, float versatz, int soll)
    {
        int ist = Bridge.SollSekunden(start, ende, gesamt, versatz);
        bool ok = ist == soll;
        if (!ok) _schlecht++;
        Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: {ist} (soll {soll})");
    }

    private static void HaltZeit(string was, float sek, string soll)
    {
        string ist = Bridge.HaltZeitAus(sek);
        bool ok = ist == soll;
        if (!ok) _schlecht++;
        Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: '{ist}' (soll '{soll}')");
    }

    private static void Fall(string was, int[] nummern, int hier, int fahrt, int sollN, string sollZeigt)
    {
        // Both the index and the label must match; a correct index with the wrong label still
        // counts as a failure.
        var (n, zeigt) = Bridge.NaechsterEintrag(nummern, hier, fahrt);
        bool ok = n == sollN && zeigt == sollZeigt;
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was.PadRight(46) + $"erwartet {sollN}/{sollZeigt}".PadRight(24) + $"ist {n}/{zeigt}");
    }

    private static void Nach(string was, int[] nummern, int hier, int fahrt, int beendete, int sollN, string sollZeigt)
    {
        var (n, zeigt) = Bridge.NaechsterEintragNach(nummern, hier, fahrt, beendete);
        bool ok = n == sollN && zeigt == sollZeigt;
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was.PadRight(52) + $"erwartet {sollN}/{sollZeigt}".PadRight(28) + $"ist {n}/{zeigt}");
    }
}
