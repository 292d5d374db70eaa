/*
 * Writes timestamped lines to a per-session file under the user's application data folder and also
 * keeps the newest 80 of them in an in-memory queue that Letzte reads back. The constructor builds
 * the file name from the start time and the player name, then opens the writer. If any step there
 * fails, the writer stays null, and Line still fills the queue without writing to disk. The queue
 * is guarded by _sperre, while file writes happen outside that lock.
 */
using System;
using System.IO;
using System.Linq;

namespace JalbeRo
{
    /// <summary>
    /// Datei-Log für die Fehlersuche. Schreibt jede Anzeige und jedes Ereignis mit
    /// Zeitstempel nach %AppData%\JalbeRo\logs\. Die letzten Einträge werden
    /// im Speicher vorgehalten.
    /// </summary>
    public sealed class Log : System.IDisposable
    {
        public string Path { get; } = "";
        private readonly StreamWriter? _w;
        private readonly System.Collections.Generic.Queue<string> _letzte = new();
        private const int Gemerkt = 80;
        private readonly object _sperre = new();

        /// <summary>
        /// Returns up to n of the newest entries, oldest first. With 80 stored and n = 10, it skips
        /// 70. If n exceeds the count, the skip is 0 and everything is returned.
        /// </summary>
        public System.Collections.Generic.List<string> Letzte(int n)
        {
            lock (_sperre)
                return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Skip(_letzte, System.Math.Max(0, _letzte.Count - n)));
        }

        public Log(string playerName)
        {
            try
            {
                var ordner = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "logs");
                Directory.CreateDirectory(ordner);
                var zeit = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // Keeps only letters and digits, so "Max Müller!" becomes "MaxMüller". A null name
                // or one with nothing left falls back to "spieler".
                var name = new string(((playerName ?? "spieler")).Where(char.IsLetterOrDigit).ToArray());
                if (name.Length == 0) name = "spieler";
                Path = System.IO.Path.Combine(ordner, zeit + "_" + name + ".log");
                // AutoFlush puts each line on disk as soon as it is written. Passing false creates
                // or overwrites the file.
                _w = new StreamWriter(Path, false) { AutoFlush = true };
                Line("JalbeRo - Sitzungslog");
            }
            catch { _w = null; }
        }

        public void Line(string text)
        {
            var zeile = $"[{DateTime.Now:HH:mm:ss.fff}] {text}";
            lock (_sperre)
            {
                _letzte.Enqueue(zeile);
                while (_letzte.Count > Gemerkt) _letzte.Dequeue();
            }
            // Write errors are swallowed, so logging never throws into the caller.
            try { _w?.WriteLine(zeile); } catch { }
        }

        public void Dispose()
        {
            // Writes a closing line before the writer is released.
            try { Line("Sitzung beendet."); _w?.Dispose(); } catch { }
        }
    }
}
