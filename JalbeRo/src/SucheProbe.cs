/*
 * Runs the bus search on a simulated clock and writes a plain-text verdict to the given file. Each
 * cost row calls Bridge.Durchlauf again and again, feeding back the start and offset it returned,
 * and records every slot reported through the callback. Two single calls then check that the
 * second resumes after the first, and a table of expected answers checks Bridge.KommtInFrage.
 * Every check adds to one failure counter, and that counter decides the closing line.
 */
namespace JalbeRo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Selbsttest der Bus-Suche. Er rollt über viele Aufrufe einmal über alle 128 Fahrzeugplätze, prüft,
/// dass jeder Aufruf die Schranke von 120 ms einhält, dass ein zweiter Aufruf nahtlos anschließt,
/// und welcher bereits geladene Bus übernommen werden darf. Das Ergebnis landet in einer Textdatei.
/// </summary>
public static class SucheProbe
{
    public static void Laufen(string datei)
    {
        // A full round must report exactly this many distinct slots.
        const int n = 128;
        var aus = new StringBuilder();
        aus.AppendLine("Bus-Suche - Selbsttest");
        aus.AppendLine("Rundlauf ueber " + n + " Fahrzeugplaetze, Schranke 120 ms.");
        aus.AppendLine();
        aus.AppendLine($"{"Kosten je Platz",-18}{"Aufrufe",8}{"laengster",11}{"Plaetze",9}  {"jeder genau 1x",15}  Urteil");

        int schlecht = 0;
        foreach (int kosten in new[] { 0, 1, 5, 20, 60, 200 })
        {
            // Simulated time in ms. Only the callback moves it forward, by kosten for each
            // reported slot, so the result never depends on real time. With kosten 0 the clock
            // stands still.
            long uhr = 0;
            int start = 0, offset = 0, aufrufe = 0;
            var besucht = new List<int>();
            int worst = 0;
            bool fertig = false;
            // The cap of 1000 calls stops a search that never reports completion from hanging the
            // test. Reaching the cap fails the row as "wird nie fertig".
            while (!fertig && aufrufe < 1000)
            {
                aufrufe++;
                long bevor = uhr;
                // The clock lambda measures from bevor, so each call sees only its own elapsed
                // time. The start and offset that come back are passed into the next call.
                Bridge.Durchlauf(start, offset, 120, () => uhr - bevor, out start, out offset, out fertig,
                    i => { besucht.Add(i); uhr += kosten; });
                worst = Math.Max(worst, (int)(uhr - bevor));
            }

            var set = new HashSet<int>(besucht);
            // Both counts must be 128. A duplicate makes the list longer than the set, and a gap
            // leaves the set short.
            bool genau = set.Count == n && besucht.Count == n;
            // Example: with kosten 60, the longest call may take up to 180 ms.
            bool dicht = worst <= 120 + kosten;   // eine Prüfung darf höchstens um eine Prüfzeit überziehen
            bool endet = fertig && aufrufe < 1000;

            bool ok = genau && dicht && endet;
            if (!ok) schlecht++;
            aus.AppendLine($"{kosten + " ms",-18}{aufrufe,8}{worst + " ms",11}{besucht.Count,9}  " +
                           $"{(genau ? "ja" : "NEIN"),15}  " +
                           (ok ? "ok" : "FEHLER" + (endet ? "" : " (wird nie fertig)") + (dicht ? "" : " (Schranke gerissen)") + (genau ? "" : " (Plaetze doppelt/fehlend)")));
        }

        // Derselbe Rundlauf in zwei Aufrufen: der zweite muss dort weitermachen, wo der erste aufgehört hat.
        aus.AppendLine();
        {
            long uhr = 0;
            int start = 0, offset = 0;
            bool fertig = false;
            var ersteRunde = new List<int>();
            long startErste = uhr;
            Bridge.Durchlauf(start, offset, 120, () => uhr - startErste, out start, out offset, out fertig,
                i => { ersteRunde.Add(i); uhr += 20; });
            var zweiteRunde = new List<int>();
            long startZweite = uhr;
            Bridge.Durchlauf(start, offset, 120, () => uhr - startZweite, out start, out offset, out fertig,
                i => { zweiteRunde.Add(i); uhr += 20; });

            // The slot number wraps at the end of the round. If the first call ends at slot 127,
            // the second must start at 0.
            bool nahtlos = zweiteRunde.Count > 0 && ersteRunde.Count > 0
                           && zweiteRunde[0] == (ersteRunde[^1] + 1) % n;
            if (!nahtlos) schlecht++;
            aus.AppendLine($"Fortsetzung: erste Runde endet bei {ersteRunde[^1]}, zweite beginnt bei {zweiteRunde[0]}  " +
                           (nahtlos ? "- schliesst an" : "- LUECKE ODER SPRUNG ZURUECK"));
        }

        // Welcher bereits geladene Bus darf übernommen werden. Gemeldet war, dass der alte Bus des
        // Mitspielers übernommen wurde.
        aus.AppendLine();
        aus.AppendLine("Welcher Bus darf uebernommen werden");

        // (Beschreibung, Dateiname, Wunschdatei, unser Bus?, soll er genommen werden?)
        void Fall(string was, string leaf, string want, bool unsere, bool soll)
        {
            // Each row below gives the expected answer. The table expects a match that ignores
            // case, and rejects a different file name or a bus that is not ours. It accepts any
            // name when the wanted name is empty.
            bool ist = Bridge.KommtInFrage(leaf, want, unsere);
            if (ist != soll) schlecht++;
            aus.AppendLine($"  {(ist == soll ? "ok     " : "FEHLER ")} {was,-58} -> {(ist ? "ja" : "nein")}");
        }

        Fall("derselbe Bus",                         "MAN_NG313_main_KI.bus",        "MAN_NG313_main_KI.bus", unsere: true,  soll: true);
        Fall("derselbe Bus, andere Schreibweise",    "man_ng313_main_ki.BUS",        "MAN_NG313_main_KI.bus", unsere: true,  soll: true);
        Fall("DER ALTE BUS DES MITSPIELERS (gemeldeter Fehler)",
                                                     "ibisplus_MB_C2_E5_Gn_main.bus","MAN_NG313_main_KI.bus", unsere: true,  soll: false);
        Fall("ein Bus, der nicht von uns ist",       "MAN_NG313_main_KI.bus",        "MAN_NG313_main_KI.bus", unsere: false, soll: false);
        Fall("Wunschmodell noch unbekannt - Marke genuegt", "irgendwas.bus",          "",                      unsere: true,  soll: true);
        Fall("Nachlaeufer statt Hauptwagen",          "MAN_NG313_trail_KI.bus",       "MAN_NG313_main_KI.bus", unsere: true,  soll: false);

        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Jeder Aufruf bleibt kurz, die Teilstuecke ergeben genau einen Kreis, und uebernommen wird nur derselbe Bus."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");
        // Any write error is swallowed. The method then returns normally and the verdict file is
        // simply missing.
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }
}
