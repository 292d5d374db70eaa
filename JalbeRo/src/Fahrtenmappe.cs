using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalbeRo
{
    /// <summary>
    /// Im Offline-Betrieb wird nichts ins Internet gesendet. Stattdessen
    /// wandert der gleiche Datenstrom als Textzeilen in eine Datei auf der
    /// Festplatte - eine Datei am Tag.
    ///
    /// Was festgehalten wird: wann der Bus angemeldet und abgemeldet wird,
    /// welche Fahrt er uebernimmt, jeder neue Halt - und rund alle zwei
    /// Sekunden ein Positionspunkt.
    /// </summary>
    public static class Fahrtenmappe
    {
        /// <summary>
        /// Holds serialized JSON lines until Ablegen writes them; every access goes through
        /// _schloss because Takt, Ende and Ablegen may run on different threads.
        /// </summary>
        private static readonly List<string> _puffer = new List<string>();
        private static readonly object _schloss = new object();

        private static string _ordner = "";
        private static uint _key;
        private static uint _sitzung;
        private static string _name = "";
        private static bool _angemeldet;
        private static DateTime _naechsterPunkt = DateTime.MinValue;
        private static DateTime _letztesSchreiben = DateTime.MinValue;

        /// <summary>
        /// Minus one means no trip has been seen yet, so the first Takt after Start always counts
        /// as a change.
        /// </summary>
        private static int _linie = -1, _umlauf = -1, _fahrt = -1, _trip = -1, _tag = -1;
        private static int _haltIndex = -1, _haltId = -1;

        public static bool Laeuft { get; private set; }

        // Nur fuer den Selbsttest: leitet die Mappe in einen eigenen Ordner um.
        private static string _umgelenkt = "";

        /// <summary>
        /// Takes precedence over both the stored and the default folder for as long as it is set.
        /// </summary>
        internal static void FuerProbeUmlenken(string ordner)
        {
            _umgelenkt = ordner;
        }

        public static string Ordner()
        {
            // Order matters: the redirect wins, then the folder fixed by Start, then the default
            // under the roaming application data folder.
            if (_umgelenkt.Length > 0) return _umgelenkt;
            if (_ordner.Length > 0) return _ordner;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo", "fahrtenmappe");
        }

        /// <summary>Wird jedem Satz als Quelle mitgegeben, sofern nicht leer.</summary>
        public static string Quelle { get; set; } = "";

        /// <summary>Der ausgehaengte Eintrag des Triebfahrzeugs, soweit ihn das Modul kennt - sonst leer.</summary>
        public static string Umlaufname { get; set; } = "";

        // Schluessel der laufenden Extra-Fahrt, leer wenn keine laeuft.
        private static string _extraOffen = "";

        // Schliesst eine Extra-Fahrt ab, die beim letzten Lauf noch offen war.
        private static void ExtraNachtragen()
        {
            // Any settings failure is swallowed so that an unreadable settings file cannot stop
            // Start.
            try
            {
                string offen = Settings.Get("sp_extra_laeuft", "");
                if (offen.Length == 0) return;
                // Stammt der Auftrag nicht von heute, verfaellt er.
                if (!string.Equals(Settings.Get("sp_extra_tag", ""),
                    DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal))
                {
                    // An assignment left open from another day is cleared without being recorded
                    // as finished.
                    LaeuftMerken("");
                    return;
                }
                _extraOffen = offen;
                // Writes the leftover key into the finished list, provided the assignment date is
                // still today.
                ExtraFertig();
            }
            catch { /* ohne Auftrag gibt es nichts nachzutragen */ }
        }

        /// <summary>Beginnt eine neue Sitzung; ein leerer Name wird zu "Fahrer".</summary>
        public static void Start(uint keyHash, string name)
        {
            // Eine beim letzten Lauf offen gebliebene Extra-Fahrt abschliessen.
            ExtraNachtragen();

            // Runs after ExtraNachtragen, which itself takes no lock and writes to settings.
            lock (_schloss)
            {
                _ordner = Ordner();
                try
                {
                    Directory.CreateDirectory(_ordner);
                }
                catch
                {
                    // Kein Platz auf der Platte oder kein Schreibrecht: die Mappe
                    // faellt aus, das Spiel selbst laeuft ganz normal weiter.
                    Laeuft = false;
                    return;
                }

                _key = keyHash;
                // Next(1, int.MaxValue) never yields zero, so a session id is always positive and
                // fits in a uint.
                _sitzung = unchecked((uint)Random.Shared.Next(1, int.MaxValue));
                _name = string.IsNullOrWhiteSpace(name) ? "Fahrer" : name.Trim();
                // Resetting to minus one forces the next Takt to write a sign-on record for this
                // session.
                _linie = _umlauf = _fahrt = _trip = _tag = -1;
                _haltIndex = _haltId = -1;
                _angemeldet = false;
                _naechsterPunkt = DateTime.MinValue;
                Quelle = "";
                Laeuft = true;
            }
        }

        // Die Extra-Fahrten liegen als Liste in der Einstellungsdatei.
        private static string ExtraListe() => Settings.Get("sp_extra", "");

        /// <summary>
        /// Only an exact key match counts, ignoring case; entries in the list are trimmed, so
        /// spaces around the semicolons do no harm.
        /// </summary>
        private static bool IstExtra(string karte, string umlauf, int eintrag)
        {
            if (umlauf.Length == 0 || eintrag < 0) return false;
            string liste = ExtraListe();
            if (liste.Length == 0) return false;

            string schluessel = Schluessel(karte, umlauf, eintrag);
            foreach (string teil in liste.Split(';'))
                if (teil.Trim().Equals(schluessel, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static string Schluessel(string karte, string umlauf, int eintrag)
        {
            // Example: karte " Nord ", umlauf "7", eintrag 3 gives "Nord|7|3"; null parts become
            // empty.
            return (karte ?? "").Trim() + "|" + (umlauf ?? "").Trim() + "|" + eintrag.ToString();
        }

        private static void LaeuftMerken(string schluessel)
        {
            try { Settings.Save(new System.Collections.Generic.Dictionary<string, string> { ["sp_extra_laeuft"] = schluessel }); }
            catch { /* ohne Merken gilt der Eintrag vielleicht noch einmal */ }
        }

        private static void ExtraFertig()
        {
            // The field is cleared before any settings access, so a failure below cannot close the
            // same trip twice.
            string offen = _extraOffen;
            _extraOffen = "";
            if (offen.Length == 0) return;
            LaeuftMerken("");

            // Nur ein Auftrag von heute wird als erledigt gemerkt, und jeder nur einmal.
            try
            {
                // Unlike ExtraNachtragen this compares without an explicit ordinal mode; both use
                // the current culture's date format.
                if (Settings.Get("sp_extra_tag", "") != DateTime.Today.ToString("yyyy-MM-dd")) return;

                string bisher = Settings.Get("sp_extra_fertig", "");
                // Duplicates are skipped, so the finished list holds each key at most once.
                foreach (string teil in bisher.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    if (teil.Trim().Equals(offen, StringComparison.OrdinalIgnoreCase)) return;
                Settings.Save(new System.Collections.Generic.Dictionary<string, string>
                {
                    ["sp_extra_fertig"] = bisher.Length > 0 ? bisher + ";" + offen : offen
                });
            }
            catch { /* ohne Merken bleibt der Auftrag offen */ }
        }

        /// <summary>Wird an jedem Spielzyklus aufgerufen, der einen Bus meint.</summary>
        public static void Takt(in BusState s)
        {
            if (!Laeuft) return;

            // A change in any one of these five indices counts as a new trip.
            int linie = s.SchedLine, umlauf = s.SchedTour, fahrt = s.SchedTourEntry, trip = s.SchedTrip, tag = s.SchedStartDay;
            // Position aus Kachel und Versatz in durchgehende Koordinaten umrechnen (Kacheln zu 300 Einheiten).
            float x = s.Gx * 300f + s.X, z = s.Gy * 300f + s.Z;
            DateTime jetzt = DateTime.UtcNow;

            // On the first tick all stored indices are minus one, so anDerRichtigen is normally
            // false even for the very first trip.
            bool anDerRichtigen = linie == _linie && umlauf == _umlauf && fahrt == _fahrt && trip == _trip && tag == _tag;

            // Neue Fahrt oder erster Takt nach dem Start: den Wechsel festhalten.
            if ((!anDerRichtigen && _angemeldet) || !_angemeldet)
            {
                // Nur der echte neue Eintrag schliesst die angefangene Extra-Fahrt ab.
                if (!anDerRichtigen) ExtraFertig();
                // Uses Umlaufname rather than the numeric tour index, so the key matches only when
                // the caller has set Umlaufname.
                bool extra = IstExtra(s.MapName ?? "", Umlaufname, fahrt);
                Schreib(new Dictionary<string, object?>
                {
                    ["t"] = jetzt.ToString("o"),
                    ["art"] = !_angemeldet ? "an" : "dienst",
                    ["id"] = _sitzung,
                    ["key"] = _key,
                    ["name"] = _name,
                    ["map"] = s.MapName ?? "",
                    ["vorLinieIdx"] = _linie, ["vorUmlaufIdx"] = _umlauf, ["vorFahrtIdx"] = _fahrt, ["vorTripIdx"] = _trip, ["vorTagIdx"] = _tag,
                    ["linieIdx"] = linie, ["umlaufIdx"] = umlauf, ["fahrtIdx"] = fahrt, ["tripIdx"] = trip, ["tagIdx"] = tag,
                    ["x"] = x, ["z"] = z,
                    ["tempo"] = s.Speed,
                    ["vsp"] = s.DelaySec,
                    ["halt"] = s.HaltIndex,
                    ["haltId"] = s.HaltIDCode,
                    ["spielzeit"] = s.TagSek,
                    ["wagen"] = s.WagenNr,
                    ["bus"] = s.BusPath ?? "",
                    ["anzeige"] = s.Kurs ?? "",
                    ["ziel"] = (s.MatrixTerm1 + " " + s.MatrixTerm2).Trim(),
                    ["fahrplan"] = s.Fahrplan ?? "",
                    ["offline"] = true,
                    ["extra"] = extra
                });
                // The indices are stored after the record, so the "vor" fields above still hold
                // the previous trip.
                _linie = linie; _umlauf = umlauf; _fahrt = fahrt; _trip = trip; _tag = tag;
                _angemeldet = true;
                _extraOffen = extra ? Schluessel(s.MapName ?? "", Umlaufname, fahrt) : "";
                // Persisted on every trip change, so an open extra trip survives a crash and is
                // closed by ExtraNachtragen on the next Start.
                LaeuftMerken(_extraOffen);
            }

            // Writes only when the stop id changes; ids of zero or below never produce a stop
            // record.
            if (s.HaltGueltig && s.HaltIDCode > 0 && s.HaltIDCode != _haltId)
            {
                Schreib(new Dictionary<string, object?>
                {
                    ["t"] = jetzt.ToString("o"),
                    ["art"] = "halt",
                    ["id"] = _sitzung,
                    ["key"] = _key,
                    ["linieIdx"] = linie, ["umlaufIdx"] = umlauf, ["fahrtIdx"] = fahrt, ["tripIdx"] = trip,
                    ["vorHalt"] = _haltIndex, ["vorHaltId"] = _haltId,
                    ["halt"] = s.HaltIndex,
                    ["haltId"] = s.HaltIDCode,
                    ["spielzeit"] = s.TagSek,
                    ["x"] = x, ["z"] = z,
                    ["tempo"] = s.Speed,
                    ["vsp"] = s.DelaySec,
                    ["offline"] = true
                });
                _haltIndex = s.HaltIndex;
                _haltId = s.HaltIDCode;
            }
            else if (s.HaltGueltig)
            {
                // Keeps the stored stop in step even when the id did not change or is not
                // positive, so a later return to a real id is reported.
                _haltIndex = s.HaltIndex;
                _haltId = s.HaltIDCode;
            }

            if (jetzt >= _naechsterPunkt)
            {
                // Measured from this tick rather than the previous target, so points are at least
                // two seconds apart and gaps do not pile up.
                _naechsterPunkt = jetzt.AddSeconds(2);
                Schreib(new Dictionary<string, object?>
                {
                    ["t"] = jetzt.ToString("o"),
                    ["art"] = "punkt",
                    ["id"] = _sitzung,
                    ["key"] = _key,
                    ["linieIdx"] = linie, ["umlaufIdx"] = umlauf, ["fahrtIdx"] = fahrt,
                    ["x"] = x, ["z"] = z,
                    ["tempo"] = s.Speed,
                    ["vsp"] = s.DelaySec,
                    ["halt"] = s.HaltIndex,
                    ["haltId"] = s.HaltIDCode,
                    ["offline"] = true
                });
            }

            // Writes at most about once per second; _letztesSchreiben is also reset when the
            // buffer is empty.
            if ((jetzt - _letztesSchreiben).TotalSeconds >= 1.0)
                Ablegen();
        }

        public static void Ende(in BusState? letzter)
        {
            if (!Laeuft) return;
            Schreib(new Dictionary<string, object?>
            {
                ["t"] = DateTime.UtcNow.ToString("o"),
                ["art"] = "ab",
                ["id"] = _sitzung,
                ["key"] = _key,
                ["name"] = _name,
                ["map"] = letzter?.MapName ?? "",
                ["linie"] = _linie, ["umlauf"] = _umlauf, ["fahrt"] = _fahrt, ["trip"] = _trip, ["tag"] = _tag,
                ["offline"] = true
            });
            // Flushes before ExtraFertig, so the sign-off record is already on disk when the
            // settings are touched.
            Ablegen();
            ExtraFertig();
            Laeuft = false;
        }

        private static void Schreib(Dictionary<string, object?> satz)
        {
            try
            {
                lock (_schloss)
                {
                    // Beyond 20000 buffered lines new records are dropped, not queued.
                    if (_puffer.Count > 20000) return; // Festplatte nicht vollschreiben, falls die Fahrt wochenlang laeuft.
                    // Quelle is read at write time, so a change takes effect for every later
                    // record.
                    if (Quelle.Length > 0) satz["quelle"] = Quelle;
                    _puffer.Add(JsonSerializer.Serialize(satz));
                }
            }
            catch { /* ein unlesbares Feld darf die Telemetrie nicht bremsen */ }
        }

        public static void Ablegen()
        {
            string[] zeilen;
            lock (_schloss)
            {
                if (_puffer.Count == 0) { _letztesSchreiben = DateTime.UtcNow; return; }
                // Copies and clears under the lock, then writes outside it, so slow disk access
                // does not block Schreib.
                zeilen = _puffer.ToArray();
                _puffer.Clear();
                _letztesSchreiben = DateTime.UtcNow;
            }
            try
            {
                // The file name uses the UTC date, so a session spanning midnight UTC is split
                // across two files.
                string datei = Path.Combine(Ordner(), "fahrtenbuch-" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".jsonl");
                StringBuilder sb = new StringBuilder();
                foreach (string z in zeilen) sb.Append(z).Append('\n');
                // On failure the taken lines are already removed from the buffer and are lost.
                File.AppendAllText(datei, sb.ToString(), Encoding.UTF8);
            }
            catch { /* Festplatte voll oder nicht beschreibbar - die Fahrt faellt aus, das Spiel nicht */ }
        }
    }
}
