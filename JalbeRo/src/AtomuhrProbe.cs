using System;

namespace JalbeRo
{
    // Der Proben-Lauf zur Atomuhr. Nichts davon braucht OMSI oder einen zweiten Rechner:
    // das Protokoll, die Zeitzonen und die Umschaltung zwischen Gastgeber und eigener Uhr
    // reicht ein Modul zu pruefen.
    //
    // Der Zeitserver dagegen antwortet auch auf einem leeren Rechner, sofern UDP 123 ins
    // Netz darf. Wer hinter einer dichten Firewall sitzt, bekommt die 'nicht erreichbar'-
    // Antwort - das ist dann das erwartete Ergebnis, keine Fehlfunktion.
    public static class AtomuhrProbe
    {
        /// <summary>
        /// Counts failed checks across the whole run; it is never reset, so calling Laufen twice
        /// adds up failures from both runs.
        /// </summary>
        private static int _fehler;

        /// <summary>
        /// A failed check is recorded and printed but never stops the run, so every later check
        /// still runs and all failures show in one report.
        /// </summary>
        private static void Pruefe(bool ok, string text)
        {
            if (!ok) _fehler++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        public static int Laufen()
        {
            // A fixed UTC instant keeps the due and stale checks independent of the machine clock.
            var jetzt = new DateTime(2026, 9, 13, 12, 0, 0, DateTimeKind.Utc);

            // --- Wann ein Abgleich faellig ist -------------------------------
            Console.WriteLine("Wann ein Abgleich faellig ist");
            // DateTime.MinValue stands for "never synced"; it must count as due at once.
            Pruefe(Atomuhr.Faellig(DateTime.MinValue, jetzt), "noch nie abgeglichen: sofort");
            // Together with the next check this pins the threshold for a due sync between thirty
            // minutes and one hour.
            Pruefe(!Atomuhr.Faellig(jetzt, jetzt.AddMinutes(30)), "nach einer halben Stunde: noch nicht");
            Pruefe(Atomuhr.Faellig(jetzt, jetzt.AddHours(1)), "nach einer Stunde: ja");
            Pruefe(Atomuhr.Faellig(jetzt, jetzt.AddDays(2)), "nach zwei Tagen erst recht");

            Console.WriteLine();
            Console.WriteLine("Wann er zu alt ist");
            // These checks pin the stale limit between eleven and thirteen hours.
            Pruefe(!Atomuhr.Frisch(DateTime.MinValue, jetzt), "ohne Abgleich ist nichts frisch");
            Pruefe(Atomuhr.Frisch(jetzt, jetzt.AddHours(2)), "zwei Stunden alt: gilt noch");
            Pruefe(Atomuhr.Frisch(jetzt, jetzt.AddHours(11)), "elf Stunden: auch noch");
            Pruefe(!Atomuhr.Frisch(jetzt, jetzt.AddHours(13)), "dreizehn Stunden: nicht mehr");

            // --- Zeitzonen ---------------------------------------------------
            Console.WriteLine();
            Console.WriteLine("Zeitzonen");
            var berlin = Atomuhr.ZoneFinden("Europe/Berlin");
            // BaseUtcOffset ignores daylight saving, so Berlin reads +1 even in September.
            var offBerlin = berlin.BaseUtcOffset == TimeSpan.FromHours(1);
            Pruefe(offBerlin, $"Europe/Berlin steht auf UTC+1 ({berlin.BaseUtcOffset})");

            var ny = Atomuhr.ZoneFinden("America/New_York");
            var offNy = ny.BaseUtcOffset == TimeSpan.FromHours(-5);
            Pruefe(offNy, $"America/New_York auf UTC-5 ({ny.BaseUtcOffset})");

            // An unknown zone id must not throw; the lookup falls back to the local zone.
            Pruefe(Atomuhr.ZoneFinden("Gibt/EsNicht").Id == TimeZoneInfo.Local.Id,
                "eine unbekannte Zone faellt auf die eigene zurueck");

            // Derselbe Augenblick, zwei Bildschirme, und der Unterschied stimmt.
            var unterschied = (Atomuhr.JetztIn("Europe/Berlin") - Atomuhr.JetztIn("America/New_York")).TotalHours;
            // Both zones use daylight saving on the same dates for most of the year, so the gap is
            // six hours; the 0.1 margin allows for the two separate clock reads.
            var diffok = Math.Abs(unterschied - 6.0) < 0.1;
            Pruefe(diffok, $"Berlin liegt sechs Stunden vor New York ({unterschied:F1})");

            // --- Was in der Kopfleiste steht ---------------------------------
            // Das ist die Stelle, auf die der Fahrer schaut: die Uhrzeit, der Punkt
            // dazu und welche Uhr in Wirklichkeit zaehlt.
            Console.WriteLine();
            Console.WriteLine("Was in der Kopfleiste steht");

            // 16:30 UTC is the reference instant for the header checks; the game clock "14:35"
            // differs from it on purpose so the chosen source shows.
            var um = new DateTime(2026, 9, 13, 16, 30, 0, DateTimeKind.Utc);

            // Eigene Quelle: die Spielzeit, ohne gruenen Punkt.
            var (labelEigen, zeitEigen, gutEigen) = KopfLeisteForm.UhrAnzeige("eigen", "14:35", 120, true, um);
            Pruefe(zeitEigen == "14:35" && !gutEigen, $"eigene Quelle zeigt die Spielzeit ({zeitEigen})");

            // Gastgeber in Berlin (UTC+2): die OMSI-Uhr steht noch auf 14:35,
            // gemeint ist die Zeit des Gastgebers.
            var (label, zeit, gut) = KopfLeisteForm.UhrAnzeige("host", "14:35", 120, true, um);
            // 16:30 UTC plus 120 minutes gives 18:30.
            Pruefe(zeit == "18:30", $"Host in UTC+2 zeigt 18:30 ({zeit})");
            Pruefe(gut, "und der Punkt ist gruen");
            Pruefe(label.Contains("Host"), $"die Beschriftung sagt es ({label})");

            // Gastgeber in New York (UTC-5)
            var (_, zeitNy, gutNy) = KopfLeisteForm.UhrAnzeige("host", "14:35", -300, true, um);
            // 16:30 UTC minus 300 minutes gives 11:30.
            Pruefe(zeitNy == "11:30", $"New York (UTC-5) zeigt 11:30 ({zeitNy})");

            // Kein Gastgeber in der Sitzung: fall zurueck auf die Spielzeit, statt eine
            // leere Uhr anzuzeigen
            var (labelFall, zeitFall, _) = KopfLeisteForm.UhrAnzeige("host", "14:35", int.MinValue, true, um);
            Pruefe(zeitFall == "14:35" && !labelFall.Contains("Host"), $"ohne Gastgeber bleibt es bei der Spielzeit ({labelFall} {zeitFall})");

            // Noch nicht abgeglichen: die Zeit steht da, der Punkt ist grau
            var (_, zeitGrau, gutGrau) = KopfLeisteForm.UhrAnzeige("host", "14:35", 120, false, um);
            Pruefe(zeitGrau == "18:30" && !gutGrau, "ohne Abgleich steht die Zeit trotzdem da, nur der Punkt ist grau");

            // --- Die Uhrzeit im Spiel ----------------------------------------
            // Die OMSI-Uhr zaehlt Sekunden im Tag; der Abstand ueber Mitternacht
            // muss der kurze Weg bleiben.
            Console.WriteLine();
            Console.WriteLine("Die Sekunde im Tag - daran haengt die OMSI-Uhr");
            Pruefe(Math.Abs(Atomuhr.TagSekunden(new DateTime(2026, 9, 14, 0, 0, 0))) < 0.001f, "Mitternacht ist null");
            // 14*3600 + 35*60 + 20 = 52520.
            Pruefe(Math.Abs(Atomuhr.TagSekunden(new DateTime(2026, 9, 14, 14, 35, 20)) - 52520f) < 0.001f, "14:35:20 sind 52520 Sekunden");
            Pruefe(Math.Abs(Atomuhr.TagSekunden(new DateTime(2026, 1, 1, 14, 35, 20))
                          - Atomuhr.TagSekunden(new DateTime(2026, 9, 14, 14, 35, 20))) < 0.001f,
                   "und das Datum aendert daran nichts");

            // TagAbstand returns the shorter way around the 86400-second day, so it never exceeds
            // 43200.
            Pruefe(Math.Abs(Atomuhr.TagAbstand(100f, 160f) - 60f) < 0.001f, "eine Minute ist eine Minute");
            // Ueber Mitternacht: eben noch 23:59, dann 00:01.
            var ueber = Math.Abs(Atomuhr.TagAbstand(23f * 3600 + 59 * 60, 60f) - 120f) < 0.001f;
            Pruefe(ueber, $"23:59 und 00:01 liegen zwei Minuten auseinander ({Atomuhr.TagAbstand(23f * 3600 + 59 * 60, 60f)})");
            Pruefe(Math.Abs(Atomuhr.TagAbstand(60f, 23f * 3600 + 59 * 60) - 120f) < 0.001f,
                "und andersherum genauso");
            // Exactly half a day is the largest possible distance and must not wrap to zero.
            Pruefe(Math.Abs(Atomuhr.TagAbstand(0f, 43200f) - 43200f) < 0.001f, "ein halber Tag bleibt ein halber Tag");

            // --- Die Umschaltung Gastgeber/eigene Uhr -----------------------
            Console.WriteLine();
            Console.WriteLine("Wer stellt die Uhr");
            // The argument order is read from the cases below; swapping two of them would still
            // compile, so each case pins one position.
            Pruefe(!Engine.EchtzeitZustaendig(false, true, true, false, false), "ausgeschaltet stellt niemand");

            // Allein gilt die echte Zeit - genau das, worum es geht.
            Pruefe(Engine.EchtzeitZustaendig(true, true, true, false, false), "allein gilt die echte Zeit");

            // Gastgeber: seine Uhr bestimmt die Sitzung
            Pruefe(Engine.EchtzeitZustaendig(true, true, true, true, false), "der Gastgeber stellt sie auch");

            // Gast mit Host-Abgleich: die Anzeige der OMSI-Uhr gibt der Gastgeber vor
            Pruefe(!Engine.EchtzeitZustaendig(true, true, false, true, false), "als Gast gilt der Gastgeber, nicht die Atomuhr");

            // Gast ohne Host-Abgleich: dann passt wenigstens die eigene Uhr zusammen
            Pruefe(Engine.EchtzeitZustaendig(true, false, false, true, false), "ohne Host-Abgleich bleibt dem Gast die echte Zeit");

            // Wieder allein: die OMSI-Uhr bleibt stehen, wo sie steht.
            Pruefe(!Engine.EchtzeitZustaendig(true, true, true, false, true), "allein wird die OMSI-Uhr nicht mehr nach der echten Zeit gestellt");
            Pruefe(!Engine.EchtzeitZustaendig(true, false, true, false, true), "auch nicht ohne Host-Abgleich");

            Pruefe(Engine.EchtzeitZustaendig(true, true, true, false, false), "in der Sitzung gilt sie unveraendert");

            // --- Und jetzt wirklich fragen -----------------------------------
            Console.WriteLine();
            Console.WriteLine("Und jetzt wirklich fragen");
            // Taken before the sync so the sync time can be checked as at or after this moment.
            var vorher = DateTime.UtcNow;

            // Ob das Stellen der OMSI-Uhr etwas bewegt, haengt daran, ob sie als Werttyp
            // geliefert wird: dann trifft ein Schreiben nur eine Kopie.
            Console.WriteLine("OMSI-Uhr: " + (Bridge.UhrIstWerttyp
                ? "WERTTYP - ein Schreiben trifft eine Kopie und bleibt folgenlos!"
                : "Objekt - Schreiben wirkt."));

            // Runs a real network query; a failure is only reported, not counted, so a blocked
            // firewall still passes.
            if (!Atomuhr.Abgleichen())
            {
                Console.WriteLine("  (kein Zeitserver erreichbar - UDP 123 offenbar dicht.");
                Console.WriteLine("   Das ist hier kein Fehlschlag: Ohne Abgleich gilt die eigene Uhr.)");
            }
            else
            {
                Pruefe(Atomuhr.Abgeglichen >= vorher, "der Abgleich ist von eben");
                Pruefe(Atomuhr.Synchron, "und gilt als synchron");

                // An offset of an hour or more is treated as an implausible reply, not as a real
                // clock error.
                var grob = Math.Abs(Atomuhr.Versatz.TotalMinutes) < 60;
                Pruefe(grob, $"der Versatz ist glaubhaft ({Atomuhr.Versatz.TotalSeconds:F3} s)");

                // JetztUtc ist die eigene Uhr plus Versatz.
                var aus = Math.Abs((Atomuhr.JetztUtc - DateTime.UtcNow).TotalSeconds - Atomuhr.Versatz.TotalSeconds) < 1;
                Pruefe(aus, "JetztUtc ist die eigene Uhr plus Versatz");

                Console.WriteLine($"  Atomuhr: {Atomuhr.JetztIn("Europe/Berlin"):HH:mm:ss} (Berlin), " +
                                  $"eigene Uhr {DateTime.Now:HH:mm:ss}, " +
                                  $"Unterschied {Atomuhr.Versatz.TotalSeconds:F3} s");
            }

            Console.WriteLine();
            Console.WriteLine(_fehler == 0 ? "ALLES BESTANDEN" : $"{_fehler} FEHLER");
            // The exit code is 0 only when every check passed, so scripts can test the result.
            return _fehler == 0 ? 0 : 1;
        }
    }
}
