/*
 * Feeds known process exit codes to Engine.BeendigungsGrund and checks that the returned text
 * names the expected reason. It prints one ok or FEHLER line per code and returns 0 only when all
 * of them match.
 */
using System;

namespace JalbeRo;

/// Die Selbstprüfung der Beendigungscodes.
///
/// Geprüft wird BeendigungsGrund aus Engine.cs: der Bericht soll den Grund
/// nennen, nicht nur die Zahl.
public static class EndeProbe
{
    /// <summary>
    /// Failure count, read at the end for the summary line and the return value.
    /// </summary>
    private static int _schlecht;

    public static int Laufen()
    {
        Console.WriteLine("Beendigungscodes - Selbsttest");
        Console.WriteLine();

        Fall( 0,           "regulaer",          "0 ist Feierabend, kein Fehler");
        Fall(-1073741819,  "Zugriffsverletzung","die klassische Ausnahme");
        Fall(-1073741571,  "Stapelueberlauf",   "der zweite Klassiker");
        Fall(-1073740791,  "Sicherheitspruefung","ueberschriebener Stapel");
        Fall(-1073741801,  "KEIN SPEICHER",     "der stille Tod eines 32-Bit-Programms");
        Fall( 1073807364,  "abgeschossen",      "Taskmanager oder anderes Programm");
        Fall(-1073741510,  "Strg+C",            "oder beim Abmelden");
        Fall(-1073741676,  "abgestuerzt",       "unbekannte Ausnahme, aber eine Ausnahme");
        // 3 is an ordinary exit code, so only a generic text is expected.
        Fall( 3,           "beendet mit diesem Code", "kein Ausnahmecode");

        Console.WriteLine();
        Console.WriteLine(_schlecht == 0
            ? "Bestanden: der Bericht nennt den Grund, nicht nur die Zahl."
            : "DURCHGEFALLEN: " + _schlecht + " Faelle.");
        return _schlecht == 0 ? 0 : 1;
    }

    private static void Fall(int code, string erwartet, string warum)
    {
        string ist = Engine.BeendigungsGrund(code);
        // The match is a case-insensitive substring test, so the returned text may carry the
        // number or other words around the expected fragment.
        bool ok = ist.IndexOf(erwartet, StringComparison.OrdinalIgnoreCase) >= 0;
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + warum.PadRight(44) + ist);
    }
}
