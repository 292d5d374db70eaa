/*
 * Runs one sequence of cases on a single Bridge created without OMSI. It uses the test hooks to
 * set when a spawn started and when the tile table was confirmed, always relative to the current
 * time. The cases build on one another in order: take the gate, register a pending spawn task,
 * complete it, then age the start time past the wait. The spawn gate is static, so the run
 * releases it at the end of the spawn cases for whatever runs next.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer den Spawn-Riegel der <see cref="Bridge"/>: solange ein Bus-Erzeugen aussteht,
/// wird der Verkehr weder gelesen noch geschrieben; haengt das Erzeugen laenger als die Wartezeit,
/// loest sich der Riegel, meldet es einmal und gibt das Spawn-Tor wieder frei. Daneben zaehlt
/// <see cref="Bridge.RiegelGriff"/> jedes Schreiben, das eine unbestaetigte Kacheltabelle
/// verhindert. Braucht eine Bridge (ohne OMSI). Gibt 0 zurueck, wenn alle Faelle stimmen, sonst 1.
/// </summary>
public static class RiegelProbe
{
    public static int Laufen()
    {
        Console.WriteLine("Spawn-Riegel - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        // The bus path is only needed to construct the bridge.
        var bruecke = new Bridge("Vehicles\\Probe\\Probe.bus");
        var notizen = new List<string>();
        // Collects the log lines so that the tile-table cases can count them.
        bruecke.Mitschreiben = notizen.Add;
        // A single centre point for reading cars.
        var mitte = new List<(double, double)> { (0, 0) };

        Console.WriteLine("Ohne Spawn");
        Pruefe(!bruecke.RiegelSteht(), "kein Bus im Bau: der Riegel steht nicht");

        Console.WriteLine("Ein Bus wird gebaut");
        // Taking the static gate here stands in for the start of a spawn.
        Pruefe(Bridge.SpawnTorNehmenFuerTest(), "das Spawn-Tor laesst den Bau zu");
        var bau = new TaskCompletionSource<int>();
        // The task stays pending until SetResult below, so the spawn counts as running however old
        // its start is.
        Bridge.SpawnLaeuftFuerTest(bau.Task);
        bruecke.SpawnImGangFuerTest(DateTime.UtcNow.AddSeconds(-45));
        Pruefe(bruecke.RiegelSteht(), "der Bau laeuft noch: der Riegel steht, auch nach 45 s");
        Pruefe(bruecke.AmpelStandLesen().Count == 0, "Ampeln werden nicht gelesen");
        Pruefe(bruecke.KiAutosLesen(mitte, 500).Count == 0, "KI-Autos werden nicht gelesen");
        bruecke.AmpelStandSchreiben(new List<AmpelStand>());
        Pruefe(bruecke.VerkehrWartetAufSpawn, "Ampeln schreiben wartet auf den Spawn");
        // RiegelGriff counts only writes blocked by the tile table, not those held back by the
        // spawn lock.
        Pruefe(bruecke.RiegelGriff == 0, $"der Spawn-Riegel zaehlt nicht als Griff ({bruecke.RiegelGriff})");

        Console.WriteLine("Der Bau ist durch, die Wartezeit nicht");
        bau.SetResult(0);
        // The task is finished but only 5 s have passed, so the lock holds and the gate stays
        // closed.
        bruecke.SpawnImGangFuerTest(DateTime.UtcNow.AddSeconds(-5));
        Pruefe(bruecke.RiegelSteht(), "nach 5 s steht der Riegel noch");
        Pruefe(!Bridge.SpawnTorNehmenFuerTest(), "und das Tor bleibt zu");

        Console.WriteLine("Das Erzeugen kam nicht zurueck");
        // 31 s is beyond the 30 s wait that the expected diagnostic names.
        bruecke.SpawnImGangFuerTest(DateTime.UtcNow.AddSeconds(-31));
        Pruefe(!bruecke.RiegelSteht(), "nach 31 s loest sich der Riegel");
        Pruefe(bruecke.RiegelDiag == "Riegel[nach 30s geloest]", $"und schreibt es mit ({bruecke.RiegelDiag})");
        Pruefe(bruecke.LastProblem.Length > 0 && bruecke.SpawnState.StartsWith("Bus erzeugen hing"),
            $"Mitspieler erscheinen wieder ({bruecke.SpawnState})");
        Pruefe(!bruecke.RiegelSteht(), "danach steht er nicht mehr");
        Pruefe(Bridge.SpawnTorNehmenFuerTest(), "das Spawn-Tor ist wieder frei, ohne die 30-s-Sperre");
        // Gives the gate back so that a later run finds it free.
        Bridge.SpawnTorFreigebenFuerTest();

        // Cleared so that the next check can show a second release is not reported again.
        bruecke.RiegelDiag = "";
        bruecke.SpawnImGangFuerTest(DateTime.UtcNow.AddSeconds(-31));
        bruecke.RiegelSteht();
        Pruefe(bruecke.RiegelDiag == "", "ein zweites Loesen wird nicht noch einmal gemeldet");

        Console.WriteLine("Kacheltabelle nicht bestaetigt");
        // A confirmation 8 s old counts as unconfirmed; the blocked write and the unlock attempt
        // are expected to count as one grip each, 2 in total, with only one log line.
        bruecke.KachelFuerTest(3, -2, DateTime.UtcNow.AddSeconds(-8));
        bruecke.AmpelStandSchreiben(new List<AmpelStand>());
        bruecke.AmpelnEinmalEntsperren();
        Pruefe(!bruecke.VerkehrWartetAufSpawn, "kein Spawn: Ampeln warten nicht darauf");
        Pruefe(bruecke.RiegelGriff == 2, $"zwei verhinderte Schreibversuche sind zwei Griffe ({bruecke.RiegelGriff})");
        Pruefe(notizen.Count == 1 && notizen[0].StartsWith("Verkehr: Kacheltabelle nicht bestaetigt"),
            $"einmal mitgeschrieben ({notizen.Count}x)");

        // A fresh confirmation lets writes through again and is expected to log the end of the
        // lock once.
        bruecke.KachelFuerTest(3, -2, DateTime.UtcNow);
        bruecke.AmpelStandSchreiben(new List<AmpelStand>());
        Pruefe(bruecke.RiegelGriff == 2, $"bestaetigt: geschrieben wird wieder, kein Griff mehr ({bruecke.RiegelGriff})");
        Pruefe(notizen.Count == 2 && notizen[1].StartsWith("Verkehr: Kacheltabelle wieder bestaetigt"),
            "und das Ende des Riegels mitgeschrieben");

        // Prints the summary; the return value below is the exit code.
        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }
}
