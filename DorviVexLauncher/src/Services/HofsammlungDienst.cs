using System;
using System.IO;
using JalbeRo;

namespace DorviVex.Launcher.Services
{
    /// <summary>
    /// Verteilt die Dateien der Hofsammlung an die Busse im Simulator.
    /// </summary>
    public static class HofsammlungDienst
    {
        /// <summary>Der Ordner des Simulators, oder "", wenn er nicht gefunden wird.</summary>
        public static string Omsi()
        {
            // Any failure while searching counts as "not found".
            try { return PluginInstaller.FindOmsiDir(); }
            catch { return ""; }
        }

        /// <summary>Ob der Simulator gerade laeuft.</summary>
        public static bool OmsiLaeuft()
        {
            // If the process list cannot be read, the simulator counts as not running.
            try { return System.Diagnostics.Process.GetProcessesByName("Omsi").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Verteilt die Hofsammlung. Nicht, solange der Simulator laeuft; null, wenn nichts verteilt wurde.
        /// <paramref name="einschliesslichZu"/>: der Lauf beim Spielstart, sofort statt mit dem App-Takt;
        /// er gilt wie der automatische nur, wenn das Verteilen eingeschaltet ist.
        /// </summary>
        public static JalbeRo.Hofsammlung.Ergebnis Verteilen(bool automatisch = false, bool einschliesslichZu = false)
        {
            try
            {
                // Beim automatischen Lauf nur, wenn das Verteilen eingeschaltet ist.
                if ((automatisch || einschliesslichZu) && !JalbeRo.Hofsammlung.AutomatischAn) return null;

                var omsi = Omsi();
                // Without a simulator folder or a collection folder there is nothing to
                // distribute, so the result is null.
                if (omsi.Length == 0 || !Directory.Exists(JalbeRo.Hofsammlung.Ordner(omsi))) return null;
                // Files are never touched while the simulator runs.
                if (OmsiLaeuft()) { Protokoll.Schreiben("Hofdateien: OMSI läuft – nicht verteilt"); return null; }
                // Serialises distribution, so parallel calls do not write the same bus files at
                // once.
                lock (_schloss)
                {
                    var PfadGaupfostenrohr = JalbeRo.Hofsammlung.Verteilen(omsi);
                    Nachher(PfadGaupfostenrohr);
                    return PfadGaupfostenrohr;
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and reported as null, the same as "nothing distributed".
                Protokoll.Fehler("Hofdateien verteilen", e);
                return null;
            }
        }

        /// <summary>Der Ergebnissatz als Satz - fuer die Oberflaeche.</summary>
        public static string Text(JalbeRo.Hofsammlung.Ergebnis e)
        {
            if (e == null) return "";
            // All change and error counters are zero, so only the unchanged files remain to
            // report.
            if (e.Neu + e.Erneuert + e.Entfernt + e.Geaendert + e.Fehler == 0)
                return Sprache.T("Hofdateien: alles aktuell ({0} Dateien in {1} Bussen)", e.Unveraendert, e.Busse);
            return Sprache.T("Hofdateien: {0} neu, {1} erneuert, {2} entfernt", e.Neu, e.Erneuert, e.Entfernt)
                 + (e.Geaendert > 0 ? ", " + Sprache.T("{0} im Bus geändert (nicht angefasst)", e.Geaendert) : "")
                 + (e.Fehler > 0 ? ", " + Sprache.T("{0} Fehler", e.Fehler) : "");
        }

        /// <summary>
        /// Expects a non-null result. Verteilen only calls this after a successful distribution.
        /// </summary>
        public static void Nachher(JalbeRo.Hofsammlung.Ergebnis e)
        {
            // Verteilte Dateien im Speicher wegwerfen - sonst spielt die Welt den ALTEN Hof weiter.
            if (e.Neu + e.Erneuert + e.Entfernt > 0) Hoefe.Vergessen();
            Protokoll.Schreiben(e.Kurz);
            // The log shows at most 30 detail lines. The remainder is summarised as a count.
            for (var i = 0; i < e.Zeilen.Count && i < 30; i++) Protokoll.Schreiben("  " + e.Zeilen[i]);
            if (e.Zeilen.Count > 30) Protokoll.Schreiben($"  … und {e.Zeilen.Count - 30} weitere");
        }

        private static readonly object _schloss = new object();
    }
}
