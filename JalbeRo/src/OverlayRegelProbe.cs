/*
 * Runs fixed tables of cases through five overlay and radio rules and writes one row per case,
 * with the expected and the actual outcome, into a text file. Each local helper calls its rule,
 * compares the result with the expected value, counts mismatches in the shared counter schlecht
 * and appends a row to the shared StringBuilder. The fifth group is different: it drives one
 * FunkWecker and carries the open state an from case to case, so those cases depend on the order
 * they are written in. At the end a verdict line is added, and the whole text is written once.
 */
using System.Text;
using static JalbeRo.Bridge;

namespace JalbeRo;

/// <summary>
/// Belegt die Sichtbarkeits-Regel des Funk-Overlays, ohne dass OMSI oder ein Mehrspieler-Server
/// laufen. Das Ergebnis steht als Tabelle in der übergebenen Datei.
/// </summary>
public static class OverlayRegelProbe
{
    public static void Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Sichtbarkeit des Funk-Overlays - Selbsttest");
        aus.AppendLine("Ohne Verbindung hat es nichts anzuzeigen.");
        aus.AppendLine();
        // Negative widths pad on the right. The widths 56, 10 and 9 match the row format in Fall,
        // so the header lines up with the first table.
        aus.AppendLine($"{"Lage",-56}{"erwartet",10}{"ist",9}");
        int schlecht = 0;
        // Arguments, in order: connected, call open, F6 on, OMSI in front, expected result. A
        // mismatch raises the shared schlecht counter and marks the row with FEHLER.
        void Fall(string was, bool verbunden, bool gespraech, bool funkAn, bool omsiVorn, bool soll)
        {
            bool ist = JalbeRo.MainForm.OverlayZeigen(verbunden, gespraech, funkAn, omsiVorn);
            bool ok = ist == soll;
            if (!ok)
            {
                schlecht++;
            }
            aus.AppendLine($"{was,-56}{(soll ? "zeigen" : "verbergen"),10}{(ist ? "zeigen" : "verbergen"),9}{(ok ? "" : "   FEHLER")}");
        }

        // Taken together, these cases expect the overlay only when connected and either a call is
        // open or F6 is on with OMSI in front. Without a connection, every combination expects it
        // hidden, even with a call still open.
        Fall("nicht verbunden, F6 an, OMSI vorn",           false, false, true,  true,  false);
        Fall("nicht verbunden, Gespraech steht noch offen", false, true,  true,  true,  false);
        Fall("nicht verbunden, gar nichts an",              false, false, false, false, false);
        Fall("verbunden, F6 an, OMSI vorn",                 true,  false, true,  true,  true);
        Fall("verbunden, F6 AUS, OMSI vorn",                true,  false, false, true,  false);
        Fall("verbunden, F6 an, OMSI im Hintergrund",       true,  false, true,  false, false);
        // An open call overrides both F6 being off and OMSI being in the background.
        Fall("verbunden, Gespraech - auch ohne F6",         true,  true,  false, true,  true);
        Fall("verbunden, Gespraech - auch wenn OMSI hinten ist", true, true, false, false, true);
        aus.AppendLine();

        aus.AppendLine("Dienst abgeschlossen - die Einblendung am Fahrtende");
        // Arguments: open, connected, OMSI in front, dismissed, expected. By the table, the
        // end-of-duty notice is expected only when it is open, connected, in front and not
        // dismissed.
        void Fall2(string was, bool offen, bool verbunden, bool vorn, bool weg, bool soll)
        {
            bool ist = JalbeRo.MainForm.DienstFertigSichtbar(offen, verbunden, vorn, weg);
            bool ok = ist == soll;
            if (!ok)
            {
                schlecht++;
            }
            aus.AppendLine($"  {(ok ? "ok   " : "FEHL ")} {was,-52} erwartet {(soll ? "sichtbar" : "weg"),-9} ist {(ist ? "sichtbar" : "weg")}");
        }
        Fall2("offen, OMSI vorn",                            true,  true,  true,  false, true);
        Fall2("offen, OMSI kurz hinten (Fahrplanauswertung)", true, true,  false, false, false);
        // These are the same inputs as the first case, so the rule is expected to depend only on
        // the current inputs. The notice returns once OMSI is in front again.
        Fall2("und danach wieder vorn - sie kommt zurueck",  true,  true,  true,  false, true);
        Fall2("weggeklickt: bleibt weg, auch wenn OMSI vorn ist", true, true, true, true, false);
        Fall2("gar nicht offen",                             false, true,  true,  false, false);
        Fall2("Verbindung getrennt",                         true,  false, true,  false, false);
        aus.AppendLine();

        aus.AppendLine("Angekommen heisst AN der Endhaltestelle");
        // Only the stop index, the stop count, the standing flag and the distance in metres vary.
        // All other constructor arguments are empty strings, zeros and false.
        void Fall3(string was, int haltIndex, int halteGesamt, bool steht, float weitM, bool soll)
        {
            // The Kopfangaben arguments are positional, so this call depends on the constructor's
            // parameter order.
            bool ist = JalbeRo.MainForm.AmEndhalt(new Kopfangaben(
                "", "", "", 0, "", "", "", "", "", "", 0, 0,
                haltIndex, halteGesamt, steht, false, false, "", "", 0f, weitM, "", ""));
            bool ok = ist == soll;
            if (!ok)
            {
                schlecht++;
            }
            aus.AppendLine($"  {(ok ? "ok   " : "FEHL ")} {was,-52} erwartet {(soll ? "angekommen" : "noch nicht"),-11} ist {(ist ? "angekommen" : "noch nicht")}");
        }
        // Arrival is expected only at index 11 of 12 stops (the last index), while standing, and
        // at 30 m or less, or with -1. Thus 5 m passes, 300 m and 31 m fail, and rolling at 8 m
        // fails because the bus is not standing.
        Fall3("an der Endhaltestelle, stehend, 5 m",     11, 12, true,  5f,   true);
        Fall3("an der roten Ampel davor (300 m)",        11, 12, true,  300f, false);
        Fall3("rollt die letzten Meter aus (8 m)",       11, 12, false, 8f,   false);
        Fall3("mitten auf der Strecke",                   4, 12, true,  5f,   false);
        Fall3("Bus meldet keine Entfernung (-1) - wie frueher", 11, 12, true, -1f, true);
        Fall3("genau an der Grenze (30 m)",              11, 12, true,  30f,  true);
        Fall3("einen Meter dahinter (31 m)",             11, 12, true,  31f,  false);
        // With index -1 and zero stops, even standing at 0 m is expected not to count as arrived.
        Fall3("ohne Fahrplan (kein Halt bekannt)",       -1,  0, true,  0f,   false);
        aus.AppendLine();

        aus.AppendLine();
        aus.AppendLine("Macht der Funk sich selbst auf?");
        // The strings are the call state and role. The three flags are a control-centre call, a
        // broadcast and an unacknowledged instruction to this driver.
        void Fall4(string was, string state, string role, bool ls, bool durchsage, bool quitt, bool soll)
        {
            bool ist = JalbeRo.MainForm.FunkAufwecken(state, role, ls, durchsage, quitt);
            bool ok = ist == soll;
            if (!ok)
            {
                schlecht++;
            }
            aus.AppendLine($"{was,-56}{(soll ? "aufmachen" : "zulassen"),12}{(ist ? "aufmachen" : "zulassen"),11}{(ok ? "" : "   FEHLER")}");
        }
        Fall4("nichts los",                              "idle",    "",           false, false, false, false);
        // Ringing opens the radio only in the callee role. The next case expects an outgoing call
        // as caller to leave it closed.
        Fall4("es klingelt bei mir",                     "ringing", "callee",     false, false, false, true);
        Fall4("ich rufe selbst an",                      "ringing", "caller",     false, false, false, false);
        Fall4("die Leitstelle ruft",                     "idle",    "",           true,  false, false, true);
        Fall4("eine Durchsage an alle",                  "idle",    "",           false, true,  false, true);
        Fall4("eine Anweisung an MICH, unquittiert",     "idle",    "",           false, false, true,  true);
        Fall4("quittiert - dann nicht mehr",             "idle",    "",           false, false, false, false);

        aus.AppendLine();
        aus.AppendLine("F6 gewinnt - und was der Funk aufmacht, macht er auch wieder zu");
        // One FunkWecker instance serves every Fall5 case, and an holds the overlay state between
        // calls. Each case therefore starts from the state the previous case left.
        var w = new JalbeRo.FunkWecker();
        bool an = false;
        void Fall5(string was, string anlass, bool f6, bool soll)
        {
            // With f6 set, the case simulates the key press. Otherwise it is a regular pass with
            // the current trigger text. Both calls take the current state and return the new one,
            // which is stored back into an.
            an = f6 ? w.F6(an, anlass) : w.Schritt(an, anlass);
            bool ok = an == soll;
            if (!ok)
            {
                schlecht++;
            }
            aus.AppendLine($"  {(ok ? "ok   " : "FEHL ")} {was,-60} erwartet {(soll ? "auf" : "zu"),-4} ist {(an ? "auf" : "zu")}");
        }
        Fall5("nichts los, Overlay zu",                       "", false, false);
        Fall5("Textnachricht der Leitstelle: geht auf",       "bc|Linie 90 Umleitung", false, true);
        Fall5("naechster Durchgang, dieselbe Nachricht: bleibt auf", "bc|Linie 90 Umleitung", false, true);
        // After F6 closes the overlay during a message, the next pass with the same trigger text
        // is expected to keep it closed. Only a different text reopens it.
        Fall5("F6 waehrend der Nachricht: geht zu",           "bc|Linie 90 Umleitung", true,  false);
        Fall5("naechster Durchgang, dieselbe Nachricht: BLEIBT zu", "bc|Linie 90 Umleitung", false, false);
        Fall5("Nachricht vorbei: bleibt zu",                  "", false, false);
        Fall5("neue Nachricht: geht wieder auf",              "bc|Aumund entfaellt", false, true);
        Fall5("Nachricht vorbei, ohne F6: geht von selbst zu", "", false, false);
        // Once the driver opens the overlay with F6, a trigger that comes and goes is expected to
        // leave it open.
        Fall5("Fahrer macht selbst auf (F6)",                 "", true, true);
        Fall5("Nachricht kommt, waehrend er offen hat: bleibt auf", "bc|Hinweis", false, true);
        Fall5("Nachricht vorbei: bleibt auf - er hat es selbst aufgemacht", "", false, true);
        Fall5("F6: zu",                                       "", true, false);
        Fall5("Anweisung an mich (Quittung): geht auf",       "q|4711", false, true);
        Fall5("Quittung abgelaufen: geht von selbst zu",      "", false, false);

        aus.AppendLine();
        // schlecht is the total across all five groups, so a single mismatch anywhere fails the
        // run.
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Ohne Verbindung nie, im Gespraech immer, sonst nur mit F6 und OMSI vorn."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");
        try
        {
            // The file is written once, at the end. A write error is caught and ignored, so the
            // probe itself does not throw here.
            File.WriteAllText(datei, aus.ToString());
        }
        catch { }
    }
}
