/*
 * Runs a self-test of the image-enhancement launcher logic in BildHelfer by calling its Takt
 * method step by step and checking its Zustand text and the log lines it produces. It points
 * BildHelfer's hooks (log, exe path, settings file, OMSI lookup, pauses) at probe values. It then
 * starts the given exe with --ersatzfenster 90 as the process the OMSI lookup reports, rewrites a
 * temporary ini to switch features, and changes Hosting.AngemeldetAls to test account checks.
 * Every check goes through Pruef, and the finally block restores all hooks and the previous login.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace JalbeRo
{
    /// <summary>
    /// Selbsttest der Bildverbesserung aus dem Client heraus.
    /// Der Client startet das Ersatzfenster (--ersatzfenster) als Stand-in für
    /// JalbeRo-Bild.exe, also dieselbe Logik wie im richtigen Lauf: Merkerdatei,
    /// warten auf OMSI, Accountbindung, Anweisungspfad (bild.tmp), Neustart, Aufräumen.
    /// </summary>
    public static class BildProbe
    {
        /// <summary>
        /// Pass and total counters; they are static and never reset, so a second Laufen call in the
        /// same process adds to the earlier totals.
        /// </summary>
        private static int _ok, _alle;

        private static void Pruef(string name, bool ok, string info = "")
        {
            _alle++;
            if (ok) _ok++;
            Console.WriteLine($"  [{(ok ? " OK " : "FEHL")}] {name}{(info.Length > 0 ? " - " + info : "")}");
        }

        /// <summary>
        /// Polls every 50 ms until the time is up, then checks once more so a condition that turns
        /// true right at the deadline still counts; 10 seconds allows about 200 polls.
        /// </summary>
        private static bool Warten(Func<bool> bedingung, double sekunden)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < sekunden)
            {
                if (bedingung()) return true;
                Thread.Sleep(50);
            }
            return bedingung();
        }

        /// <summary>Setzt den Zeitstempel bei jedem Beschreiben sicher vorwärts.</summary>
        private static void Schreiben(string datei, string inhalt)
        {
            // If the new write time is not later than the old one, it is pushed one second past
            // it, so every write shows a newer timestamp than the last.
            var alt = File.Exists(datei) ? File.GetLastWriteTimeUtc(datei) : DateTime.MinValue;
            File.WriteAllText(datei, inhalt);
            if (File.GetLastWriteTimeUtc(datei) <= alt)
                File.SetLastWriteTimeUtc(datei, alt.AddSeconds(1));
        }

        public static int Laufen(string[] args)
        {
            Console.WriteLine("Bildverbesserung - Start aus dem Client");
            // Surrounding quotes are trimmed from the first argument; without arguments the
            // configured BildHelfer.ExePfad is used.
            string exe = args.Length > 0 ? args[0].Trim('"') : BildHelfer.ExePfad;
            if (!File.Exists(exe))
            {
                Console.WriteLine("  JalbeRo-Bild.exe nicht gefunden: " + exe);
                return 1;
            }

            // Eight hex characters of a fresh GUID give each run its own ini file in the temp
            // folder.
            string ini = Path.Combine(Path.GetTempPath(),
                "bmp-bild-probe-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ini");
            var zeilen = new ConcurrentQueue<string>();
            Process? omsi = null;
            // Saved so the finally block can restore the login after the test has changed it.
            string? alterKonto = Hosting.AngemeldetAls;

            // Counts logged lines containing the text, using ordinal comparison. The queue keeps
            // every line of the run, so later stages need higher counts; the third recording waits
            // for three "Aufnahme laeuft" lines.
            int N(string teil) => zeilen.Count(z => z.Contains(teil, StringComparison.Ordinal));
            void Protokoll(string z) { zeilen.Enqueue(z); Console.WriteLine("    | " + z); }
            bool Aufgenommen() => N("Aufnahme laeuft") >= 1;
            bool OhneEcke() => N("Kantenglaettung aus") >= 1;
            bool Regulaer() => N("beendet, Code 0") >= 1;
            // Exactly two starts, so a surplus start also fails this check.
            bool GestartetZwei() => N("gestartet neben OMSI") == 2;
            bool AufgenommenZwei() => N("Aufnahme laeuft") >= 2;
            bool VonUnsBeendet() => N("von uns beendet") >= 1;
            bool AufgenommenDrei() => N("Aufnahme laeuft") >= 3;
            bool OmsiBeendetEnde() => N("Ende: OMSI beendet") >= 1;
            bool RegulaerZwei() => N("beendet, Code 0") >= 2;

            try
            {
                // --- Konto-Rechte (reine Logik, ohne Datei) ---
                Pruef("FahrerAlpha darf", BildHelfer.Darf("FahrerAlpha"));
                Pruef("fahrerbeta99 darf (Schreibweise egal)", BildHelfer.Darf("fahrerbeta99"));
                Pruef("FahrerGamma darf nicht", !BildHelfer.Darf("FahrerGamma"));
                // Both the empty string and null must be refused.
                Pruef("ohne Anmeldung niemand", !BildHelfer.Darf("") && !BildHelfer.Darf(null));

                Hosting.AngemeldetAls = "FahrerAlpha";
                Schreiben(ini, "bild_an=1\r\nbild_pruefbild=1\r\n");

                BildHelfer.LauncherLog = Protokoll;
                BildHelfer.ExePfadProbe = exe;
                BildHelfer.EinstellungenProbe = ini;
                // Pauses are shortened to 500 ms; the 600 ms sleeps before restarts wait just past
                // them.
                BildHelfer.PauseNachEnde = TimeSpan.FromMilliseconds(500);
                BildHelfer.PauseNachFehler = TimeSpan.FromMilliseconds(500);

                // --- Ohne OMSI wartet der Client ---
                BildHelfer.OmsiProbe = () => 0;
                // The lookup returns 0, which here means no OMSI process.
                BildHelfer.Takt();
                Pruef("Ohne OMSI: wartet", BildHelfer.Zustand == "Wartet auf OMSI.", BildHelfer.Zustand);

                // --- OMSI da: der Client startet den Helfer mit dem Ersatzfenster ---
                omsi = Process.Start(new ProcessStartInfo(exe, "--ersatzfenster 90")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                });
                // Reports the process id while it runs and 0 once it has exited, so killing it
                // later looks like OMSI closing.
                BildHelfer.OmsiProbe = () => omsi!.HasExited ? 0 : omsi.Id;
                Thread.Sleep(500);

                // Anderes Konto: trotz Schalter kein Start.
                Hosting.AngemeldetAls = "FahrerGamma";
                BildHelfer.Takt();
                // Gives a wrongly started helper time to log before the start count is checked.
                Thread.Sleep(300);
                Pruef("Anderes Konto: kein Start, obwohl bild_an=1", N("gestartet neben OMSI") == 0,
                    N("gestartet neben OMSI") + " Starts");

                // Berechtigtes Konto: der Takt startet den Helfer.
                Hosting.AngemeldetAls = "FahrerAlpha";
                BildHelfer.Takt();
                Pruef("Takt startet den Helfer", BildHelfer.Zustand == "Bildverbesserung läuft.", BildHelfer.Zustand);
                Pruef("Helfer findet das Fenster und nimmt auf", Warten(Aufgenommen, 10));
                Pruef("Helfer meldet Grafikkarte und Windows", N("Grafikkarte:") >= 1 && N("JalbeRo-Bild ") >= 1);

                // Mehrfachstart wird abgewiesen, wenn es einmal läuft.
                BildHelfer.Takt();
                // Two further ticks while the helper runs; the start count must still be one.
                BildHelfer.Takt();
                Pruef("Weitere Takte starten keinen zweiten", N("gestartet neben OMSI") == 1,
                    N("gestartet neben OMSI") + " Starts");

                // --- Anweisungspfad: Schalter an den Helfer ---
                Schreiben(ini, "bild_an=1\r\nbild_pruefbild=1\r\nbild_smaa=0\r\n");
                // No Takt call happens here; the helper must pick up bild_smaa=0 from the
                // rewritten ini within four seconds.
                Pruef("Umschalten kommt beim Helfer an", Warten(OhneEcke, 4));
                Schreiben(ini, "bild_an=0\r\n");
                Pruef("Abschalten beendet den Helfer (Code 0)", Warten(Regulaer, 5));
                BildHelfer.Takt();
                Pruef("Danach: aus", BildHelfer.Zustand == "Aus.", BildHelfer.Zustand);

                // --- Der Bogen: wieder an, neu gestartet, nimmt auf ---
                Schreiben(ini, "bild_an=1\r\nbild_pruefbild=1\r\n");
                // 600 ms outlasts the 500 ms PauseNachEnde, so this tick may start again.
                Thread.Sleep(600); // Neustartpause nach dem regulären Ende
                BildHelfer.Takt();
                Pruef("Wieder an: neu gestartet", Warten(GestartetZwei, 2), N("gestartet neben OMSI") + " Starts");
                Pruef("... und nimmt wieder auf", Warten(AufgenommenZwei, 10));

                // --- Kontowechsel: ein laufender Helfer wird beendet ---
                Hosting.AngemeldetAls = "FahrerGamma";
                // With a refused account, this tick must stop the running helper.
                BildHelfer.Takt();
                Pruef("Kontowechsel: laufender Helfer wird beendet", Warten(VonUnsBeendet, 4));
                BildHelfer.Takt();
                Pruef("... und gilt nicht als Fehlstart", BildHelfer.Zustand == "Aus.", BildHelfer.Zustand);
                Hosting.AngemeldetAls = "FahrerAlpha";
                Thread.Sleep(600);
                BildHelfer.Takt();
                Pruef("Zurueck auf FahrerAlpha: wieder gestartet", Warten(AufgenommenDrei, 10));

                // --- OMSI zu: Helfer endet, Client bereit fuer den naechsten Start ---
                try { omsi.Kill(); } catch { }
                // Killing the process makes the OMSI lookup return 0, and the helper must log its
                // end.
                Pruef("OMSI zu: Helfer endet", Warten(OmsiBeendetEnde, 6));
                Pruef("... regulaer (Code 0)", Warten(RegulaerZwei, 3), N("beendet, Code 0") + " regulaere Enden");
                BildHelfer.Takt();
                Pruef("Danach: wartet auf OMSI", BildHelfer.Zustand == "Wartet auf OMSI.", BildHelfer.Zustand);
                // Range(0, 9) yields codes 0 through 8, and each must have a known meaning.
                Pruef("Beendigungscodes 0 bis 8 benannt",
                    Enumerable.Range(0, 9).All(c => BildHelfer.Bedeutung(c) != "unbekannt"));
            }
            finally
            {
                // Stops the helper while the probe hooks are still set, before they are cleared
                // below.
                BildHelfer.Beenden();
                try { if (omsi != null && !omsi.HasExited) omsi.Kill(); } catch { }
                BildHelfer.OmsiProbe = null;
                BildHelfer.ExePfadProbe = null;
                BildHelfer.EinstellungenProbe = null;
                BildHelfer.LauncherLog = null;
                Hosting.AngemeldetAls = alterKonto;
                try { File.Delete(ini); } catch { }
            }

            Console.WriteLine($"Bildverbesserung (Client): {_ok} von {_alle} bestanden");
            // Exit code 0 only when every check passed, otherwise 1.
            return _ok == _alle ? 0 : 1;
        }
    }
}
