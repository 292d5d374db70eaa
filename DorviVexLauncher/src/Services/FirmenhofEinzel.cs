/*
 * Answers file-based requests from a page that shares a folder with the launcher. A 250 ms
 * dispatcher timer looks for a request JSON file, reads it and deletes it, and drops it if it is
 * more than 60 seconds old. It then dispatches on the request's "art" to list maps, list the day's
 * runs, describe a bus, or start the game, and writes one JSON answer through a temporary file and
 * a rename. The handlers share a cached unlock state that is re-fetched when forced or when older
 * than 60 seconds. Probe mode redirects the folder, turns every start into a dry run, and shuts
 * the application down after a set time.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static class FirmenhofEinzel
{
    /// <summary>
    /// Polling timer; while it is non-null, Starten does nothing, so only one timer ever runs.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _uhr;
    /// <summary>
    /// Set while a request is being handled, so ticks that fire during an await return at once
    /// instead of reading the same file again.
    /// </summary>
    private static bool _laeuft;
    /// <summary>
    /// Empty outside probe mode; a non-empty value redirects both files and marks probe mode.
    /// </summary>
    private static string _probeOrdner = "";

    // drei Minuten vor der Fahrplanzeit
    private const int VorlaufMin = 3;

    /// <summary>
    /// Cached unlock tree, the state of the last fetch, and when that fetch happened; MinValue
    /// makes the first non-forced call fetch.
    /// </summary>
    private static Freischaltungen.Stand _baum = Freischaltungen.Leer;
    private static Freischaltungen.Lage _lage = Freischaltungen.Lage.KeineAntwort;
    private static DateTime _baumVon = DateTime.MinValue;

    /// <summary>
    /// In probe mode both the request file and the answer file live in the probe folder.
    /// </summary>
    private static string Ordner => _probeOrdner.Length > 0 ? _probeOrdner : FirmenhofDienst.Ordner;
    private static string AnfrageDatei => Path.Combine(Ordner, "firmenhof-einzel.json");
    private static string AntwortDatei => Path.Combine(Ordner, "firmenhof-einzel-antwort.json");

    internal static bool ProbeLaeuft => _probeOrdner.Length > 0;

    public static void Starten()
    {
        // Calling this twice, for example from Probe after a normal start, keeps the existing
        // timer.
        if (_uhr != null) return;
        _uhr = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(250) };
        // der Tick ist ein async-void: Ausnahmen darum IMMER in Takt selbst fangen
        _uhr.Tick += async (_, _) => await TaktAsync();
        // DispatcherTimer raises Tick on the dispatcher thread, so handling starts there and
        // _laeuft needs no lock.
        _uhr.Start();
    }

    public static void Probe(System.Windows.Application app, string ordner, string sekunden)
    {
        // The folder must be set before Starten so the first tick already looks in the probe
        // folder.
        _probeOrdner = ordner;
        Directory.CreateDirectory(ordner);
        Starten();
        // The duration is parsed with the invariant culture, so "90.5" means 90.5 seconds; an
        // unparsable value falls back to 120 seconds.
        double dauer = double.TryParse(sekunden, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 120;
        var ende = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromSeconds(dauer) };
        // A one-shot timer: it stops itself and ends the application with exit code 0 when the
        // probe time is up.
        ende.Tick += (_, _) =>
        {
            ende.Stop();
            app.Shutdown(0);
        };
        ende.Start();
        Protokoll.Schreiben($"Firmenhof-Singleplayer: Probe in {ordner} für {dauer:0} s");
    }

    private static async Task TaktAsync()
    {
        // Without this guard, a tick during an awaited handler would see the request file still
        // present, or a new one, and handle two requests at once.
        if (_laeuft) return;
        if (!File.Exists(AnfrageDatei)) return;
        _laeuft = true;
        try
        {
            Anfrage? q = null;
            try { q = JsonSerializer.Deserialize<Anfrage>(File.ReadAllText(AnfrageDatei)); }
            catch (Exception e) { Protokoll.Schreiben("Firmenhof-Singleplayer: Anfrage unlesbar - " + e.Message); }
            // The file is deleted even when it could not be read, so a broken request is not
            // retried on every tick; any delete error is ignored.
            try { File.Delete(AnfrageDatei); } catch { }
            // Requests without a request id get no answer at all, because the reader could not
            // match one.
            if (q == null || string.IsNullOrEmpty(q.Kennung)) return;
            // zu alte Anfragen verwerfen
            if (DateTime.TryParse(q.Zeit, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal, out var t)
                && (DateTime.UtcNow - t).TotalSeconds > 60)
            {
                Protokoll.Schreiben($"Firmenhof-Singleplayer: Anfrage {q.Kennung} zu alt ({t:u}) - verworfen");
                return;
            }

            Dictionary<string, object?> antwort;
            try
            {
                // Each handler returns a dictionary with at least "ok" and "text"; an unknown art
                // produces a refusal that names it.
                antwort = q.Art switch
                {
                    "karten" => await KartenAsync(),
                    "umlaeufe" => await UmlaeufeAsync(q),
                    "fahrzeug" => await Task.Run(() => Fahrzeug(q)),
                    "start" => await StartAsync(q),
                    _ => Nein(Sprache.T("Diese Anfrage kennt der Launcher nicht ({0}) - ist er auf dem neuesten Stand?", q.Art)),
                };
            }
            catch (Exception e)
            {
                // A handler failure still yields an answer, so the page is not left waiting.
                Protokoll.Fehler("Firmenhof-Singleplayer " + q.Art, e);
                antwort = Nein(Sprache.T("Im Launcher ging etwas schief: {0}", e.Message));
            }

            // Only start requests are logged with their outcome; line breaks are flattened so the
            // entry stays on one log line.
            if (q.Art == "start")
                Protokoll.Schreiben("Firmenhof-Singleplayer: "
                    + (antwort["ok"] is true ? "gestartet" : "nicht gestartet") + " - "
                    + (antwort["text"] as string ?? "").Replace('\n', ' '));
            // Every answer carries the request id and the selected game ("neoomsi" before
            // "openomsi", otherwise "omsi2").
            antwort["anfrage"] = q.Kennung;
            antwort["spiel"] = OpenOmsiStart.Neo ? "neoomsi"
                : OpenOmsiStart.Gewaehlt ? "openomsi" : "omsi2";
            Antworten(antwort);
        }
        catch (Exception e)
        {
            // Outer catch for the whole tick; as an async void handler it must not let exceptions
            // escape, and the finally always releases the guard.
            Protokoll.Fehler("Firmenhof-Singleplayer", e);
        }
        finally { _laeuft = false; }
    }

    /// <summary>
    /// Shared shape for every refusal: ok false plus a user-facing text.
    /// </summary>
    private static Dictionary<string, object?> Nein(string text) => new()
    {
        ["ok"] = false, ["text"] = text,
    };

    private static void Antworten(Dictionary<string, object?> antwort)
    {
        try
        {
            // The folder is created again in case it was removed after start-up.
            Directory.CreateDirectory(Ordner);
            // erst fertig schreiben, dann umbenennen - die Seite soll keine halbe Datei lesen
            string tmp = AntwortDatei + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(antwort));
            // The overwriting move replaces any earlier answer in a single step. A failed write is
            // only logged, and the request is already deleted, so it is lost.
            File.Move(tmp, AntwortDatei, true);
        }
        catch (Exception e) { Protokoll.Fehler("Firmenhof-Singleplayer: Antwort schreiben", e); }
    }

    /// <summary>
    /// Den Freischalt-Stand holen. Ohne <paramref name="frisch"/> reicht es, alle 60 Sekunden nachzufassen.
    /// </summary>
    private static async Task BaumHolenAsync(bool frisch)
    {
        // With frisch false, a tree fetched less than 60 seconds ago is reused; Umlaeufe uses
        // this, while the map list and start always fetch.
        if (!frisch && (DateTime.UtcNow - _baumVon).TotalSeconds < 60) return;
        var (stand, lage) = await Freischaltungen.StandMitLageAsync();
        // A missing tree becomes the empty tree, so later calls never see null.
        _baum = stand ?? Freischaltungen.Leer;
        _lage = lage;
        _baumVon = DateTime.UtcNow;
    }

    /// <summary>
    /// Only an actual answer (Lage.Da) restricts anything; when there is no answer, every map
    /// counts as unlocked.
    /// </summary>
    private static bool KarteOffen(string karte)
        => _lage != Freischaltungen.Lage.Da || _baum.KarteOffen(karte);

    /// <summary>
    /// Lines are matched by timetable file name without folder or extension, e.g. "x\Linie 5.ttl"
    /// is checked as "Linie 5"; with no answer from the unlock service every line is open.
    /// </summary>
    private static bool LinieOffen(string karte, string ttl)
        => _lage != Freischaltungen.Lage.Da || _baum.LinieOffen(karte, Path.GetFileNameWithoutExtension(ttl ?? ""));

    private static async Task<Dictionary<string, object?>> KartenAsync()
    {
        await BaumHolenAsync(true);
        // Reading maps and buses runs off the dispatcher thread.
        var (alle, busse) = await Task.Run(() => (Karten.Liste(), Lieblingsbusse.Sortiert(Busse.Liste())));
        var offen = alle.Where(k => KarteOffen(k.Ordner)).ToList();
        // The hint is empty when at least one map is open; otherwise it tells apart an OMSI folder
        // with no maps from maps that are all still locked.
        string hinweis = offen.Count > 0 ? "" : alle.Count == 0
            ? Sprache.T("Der Launcher findet im OMSI-Ordner keine Karten.")
            : Sprache.T("Noch keine Map freigeschaltet. Im Launcher unter Singleplayer › Skillsystem schaltest du deine erste frei.");
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["text"] = hinweis,
            ["skilltree"] = _lage == Freischaltungen.Lage.Da,
            ["karten"] = offen.Select(k => new { id = k.Ordner, text = k.Anzeige }).ToList(),
            ["busse"] = busse.Select(b => new { id = b.Ordner, datei = b.Datei, text = b.Anzeige, gemerkt = Lieblingsbusse.Ist(b) }).ToList(),
        };
    }

    private static async Task<Dictionary<string, object?>> UmlaeufeAsync(Anfrage a)
    {
        // A cached tree up to 60 seconds old is accepted here, since the page asks for this list
        // repeatedly.
        await BaumHolenAsync(false);
        string karte = a.Karte ?? "";
        if (karte.Length == 0) return Nein(Sprache.T("Welche Karte?"));
        if (!KarteOffen(karte)) return Nein(Sprache.T("Diese Karte ist nicht freigeschaltet."));
        // The requested date decides the day type that filters timetables by their file name.
        var tag = Tag(a.Datum);
        return await Task.Run(() =>
        {
            string art = Extraschichten.Tagesart(tag);
            int insgesamt = 0, offenZaehler = 0;
            var alle = new List<(string Datei, Fahrplaene.Umlauf U)>();
            foreach (var fp in Fahrplaene.Liste(karte))
            {
                // Two counters pick the hint: all timetables found versus unlocked ones.
                insgesamt++;
                if (!LinieOffen(karte, fp.Datei)) continue;
                offenZaehler++;
                string dateiArt = Extraschichten.TagesartAusDatei(fp.Datei);
                // A file whose name yields no day type is kept for every day; one with a different
                // day type is skipped.
                if (dateiArt.Length > 0 && !string.Equals(dateiArt, art, StringComparison.Ordinal))
                    continue;
                foreach (var u in Fahrplaene.Umlaeufe(karte, fp.Datei, fp.Chrono))
                    alle.Add((fp.Datei, u));
            }
            // Runs without a line number go last; the rest are sorted by line, ignoring case, then
            // by start time as plain strings.
            alle = alle
                .OrderBy(x => x.U.Linie.Length == 0 ? 1 : 0)
                .ThenBy(x => x.U.Linie, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.U.Von, StringComparer.Ordinal)
                .ToList();

            // Example: three timetables with none unlocked give the "no line unlocked" text; with
            // two unlocked but none valid on that day, the text names the day type instead.
            string hinweis = alle.Count > 0 ? "" : insgesamt == 0
                ? Sprache.T("Für diese Karte findet der Launcher keine Fahrpläne - es bleibt die freie Fahrt, ohne Erfahrung.")
                : offenZaehler == 0
                    ? Sprache.T("Auf dieser Karte ist noch keine Linie freigeschaltet. Im Launcher unter Singleplayer › Skillsystem schaltest du die erste frei - sie kostet nichts.")
                    : Sprache.T("An diesem Tag ({0}) fährt keine deiner Linien - ein anderes Datum wählen.", art);
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["text"] = hinweis,
                ["tagesart"] = art,
                ["umlaeufe"] = alle.Select(x => new
                {
                    fahrplan = x.Datei,
                    umlauf = x.U.Name,
                    linie = x.U.Linie,
                    von = x.U.Von,
                    bis = x.U.Bis,
                    xp = x.U.MaxXp,
                    fahrten = x.U.Einzelfahrten.Select(f => new
                    {
                        von = f.Von,
                        bis = f.Bis,
                        linie = f.Linie,
                        ziel = f.Ziel,
                        blind = f.Betriebsfahrt,
                        start = f.Start,
                        xp = f.Xp,
                    }).ToList(),
                }).ToList(),
            };
        });
    }

    /// <summary>
    /// Called through Task.Run; missing fields become empty strings, so the result can hold empty
    /// lists and an empty depot suggestion.
    /// </summary>
    private static Dictionary<string, object?> Fahrzeug(Anfrage a)
    {
        var repaints = Repaints.Liste(a.Busordner ?? "", a.Busdatei ?? "");
        var hoefe = HofNamen(a.Busordner ?? "");
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["text"] = "",
            ["repaints"] = repaints,
            ["hoefe"] = hoefe,
            ["hof"] = HofVorschlag(hoefe, a.Karte ?? "", a.Busordner ?? ""),
        };
    }

    private static List<string> HofNamen(string busordner)
    {
        string omsiDir = JalbeRo.PluginInstaller.FindOmsiDir();
        // Without a found OMSI folder or a bus folder there are no depot files to offer.
        if (omsiDir.Length == 0 || busordner.Length == 0) return new List<string>();
        return JalbeRo.Hofdatei.ImBusordner(Path.Combine(omsiDir, "Vehicles", busordner))
            .Select(h => h.Name).ToList();
    }

    private static string HofVorschlag(List<string> hoefe, string karte, string busordner)
    {
        // Order of preference: the depot remembered for this map and bus, then the one depot name
        // that fits the map, otherwise the first in the list.
        if (hoefe.Count == 0) return "";
        // erst der für diese Karte und diesen Bus gemerkte
        var gemerkt = Views.SingleplayerSeite.HofGemerkt(karte, busordner);
        var treffer = hoefe.FirstOrDefault(n => string.Equals(n, gemerkt, StringComparison.OrdinalIgnoreCase));
        if (treffer != null) return treffer;
        var mitZahl = hoefe.Where(n => Views.SingleplayerSeite.PasstZurKarte(n, karte)).ToList();
        // If no name or several names fit the map, the choice falls back to the first list entry.
        return mitZahl.Count == 1 ? mitZahl[0] : hoefe[0];
    }

    // Der Tag, an dem der Fahrer fahren will; ohne gültiges Datum gilt heute.
    private static DateTime Tag(string? datum) =>
        DateTime.TryParseExact(datum ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.Date : DateTime.Today;

    /// <summary>
    /// Checks run in a fixed order and the first failure returns a refusal, so nothing is
    /// remembered or started until every input has been resolved.
    /// </summary>
    private static async Task<Dictionary<string, object?>> StartAsync(Anfrage a)
    {
        await BaumHolenAsync(true);
        string karte = a.Karte ?? "";
        if (karte.Length == 0) return Nein(Sprache.T("Welche Karte?"));
        // The map must exist in the OMSI folder (name compared ignoring case) before its unlock
        // state is checked.
        if (!Karten.Liste().Any(k => string.Equals(k.Ordner, karte, StringComparison.OrdinalIgnoreCase)))
            return Nein(Sprache.T("Die Karte {0} gibt es im OMSI-Ordner nicht.", karte));
        if (!KarteOffen(karte))
            return Nein(Sprache.T("Diese Karte ist nicht freigeschaltet."));
        string ttl = a.Ttl ?? "";
        if (ttl.Length > 0 && !LinieOffen(karte, ttl))
            return Nein(Sprache.T("Diese Linie ist nicht freigeschaltet."));

        Fahrplaene.Umlauf? umlauf = null;
        // A run is looked up only when both a timetable and a run name are given. A timetable
        // without a matching run, including an empty run name, is refused.
        if (ttl.Length > 0 && (a.Umlauf ?? "").Length > 0)
            umlauf = Fahrplaene.Umlaeufe(karte, ttl, "").FirstOrDefault(u => u.Name == a.Umlauf);
        if (ttl.Length > 0 && umlauf == null)
            return Nein(Sprache.T("Den Umlauf {0} gibt es in {1} nicht (mehr).", a.Umlauf, ttl));
        // The trip index is clamped into range; e.g. index 7 with 5 trips becomes 4, and with no
        // trips it becomes 0 and no trip is chosen.
        int eintrag = umlauf != null ? Math.Clamp(a.Eintrag, 0, Math.Max(0, umlauf.Einzelfahrten.Count - 1)) : 0;
        var fahrt = umlauf != null && umlauf.Einzelfahrten.Count > 0 ? umlauf.Einzelfahrten[eintrag] : null;

        // ohne Uhrzeit: kurz vor der gewählten Fahrt, ohne Fahrt: jetzt
        var tag = Tag(a.Datum);
        // A negative result means no usable time was given.
        int uhr = Fahrplaene.Minuten((a.Uhrzeit ?? "").Trim());
        if (uhr < 0 && fahrt != null)
        {
            int fp = Fahrplaene.Minuten(fahrt.Von);
            // Start three minutes before the trip's departure, wrapped into the day; e.g. a trip
            // at minute 1 gives (1 - 3) = -2, then ((-2 % 1440) + 1440) % 1440 = 1438, i.e. 23:58.
            if (fp >= 0) uhr = ((fp - VorlaufMin) % 1440 + 1440) % 1440;
        }
        DateTime wann;
        // Without any time, the current local time of day is used on the chosen date.
        if (uhr < 0) { var jetzt = DateTime.Now; wann = tag.Add(jetzt.TimeOfDay); }
        else wann = tag.AddMinutes(uhr % 1440);

        string datumHinweis = "";
        if (umlauf != null)
        {
            // If the run does not operate on the chosen date, the start moves to the date the
            // schedule lookup returns, and the hint shows both dates.
            var fahrtag = Chrono.DatumFuerFahrplan(wann, karte, ttl, umlauf.Name);
            if (fahrtag.Date != wann.Date)
            {
                datumHinweis = Sprache.T("Umlauf {0} gibt es am {1} nicht - gefahren wird am {2}.",
                    umlauf.Name, wann.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    fahrtag.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture));
                wann = fahrtag;
            }
        }

        // A bus is looked up only when a folder is given; folder and file must both match,
        // ignoring case.
        var bus = (a.Busordner ?? "").Length > 0
            ? Busse.Liste().FirstOrDefault(b => string.Equals(b.Ordner, a.Busordner, StringComparison.OrdinalIgnoreCase)
                && string.Equals(b.Datei, a.Busdatei, StringComparison.OrdinalIgnoreCase))
            : null;
        if ((a.Busordner ?? "").Length > 0 && bus == null)
            return Nein(Sprache.T("Den Bus {0}\\{1} gibt es im OMSI-Ordner nicht.", a.Busordner, a.Busdatei));
        string bustyp = bus == null ? "" : $"vehicles\\{bus.Ordner}\\{bus.Datei}";
        // A trailer path is passed only when the bus names one.
        string anhtyp = bus is { Anhaenger.Length: > 0 }
            ? $"vehicles\\{bus.Ordner}\\{bus.Anhaenger}" : "";

        // The start point is optional: failures reading start points are logged and the start goes
        // ahead with no point.
        Einstiege.Einstieg? punkt = null;
        try
        {
            var punkte = Einstiege.Liste(karte);
            // When the trip names a start, a matching point is suggested; otherwise the first
            // listed point is used.
            punkt = fahrt != null && (fahrt.Start.Length > 0 || fahrt.StartNr.Length > 0)
                ? Einstiege.Vorschlag(punkte, karte, fahrt.StartNr, fahrt.Start)
                : punkte.FirstOrDefault();
        }
        catch (Exception e) { Protokoll.Fehler("Firmenhof-Singleplayer: Einstiege lesen", e); }

        // Trip selection needs the timetable name without ".ttl" ("Linie5.ttl" becomes "Linie5")
        // and uses the date after any shift above.
        OmsiStart.Fahrtwahl? fahrtwahl = null;
        if (umlauf != null)
            fahrtwahl = new OmsiStart.Fahrtwahl(
                ttl.EndsWith(".ttl", StringComparison.OrdinalIgnoreCase) ? ttl[..^4] : ttl,
                umlauf.Name, eintrag, wann.Date);

        int lack = 0;
        // A repaint name is resolved to a number only for a chosen bus; a negative number means
        // the bus does not know it.
        if (bus != null && (a.Repaint ?? "").Length > 0)
            lack = Repaints.Nummer(bus.Ordner, bus.Datei, a.Repaint);

        string hof = a.Hof ?? "";
        // The depot is checked only against a chosen bus; without a bus a given depot name passes
        // unchecked.
        if (hof.Length > 0 && bus != null
            && !HofNamen(bus.Ordner).Any(h => string.Equals(h, hof, StringComparison.OrdinalIgnoreCase)))
            return Nein(Sprache.T("Den Betriebshof „{0}“ hat dieser Bus nicht.", hof));

        // Date and time in the summary use the German format regardless of the system culture.
        var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var zeilen = new List<string>
        {
            Sprache.T("Karte:") + "  " + Views.CompanySeite.KarteKlar(karte),
            Sprache.T("Uhrzeit:") + "  " + wann.ToString("dd.MM.yyyy HH:mm", de),
        };
        if (umlauf != null)
            zeilen.Add(Sprache.T("Umlauf:") + "  "
                + (umlauf.Linie.Length > 0 ? Sprache.T("Linie {0}, ", umlauf.Linie) : "")
                + umlauf.Name
                + (fahrt != null ? Sprache.T(", Fahrt ab {0}", fahrt.Von) : ""));
        else
            zeilen.Add(Sprache.T("Freie Fahrt - ohne Fahrplan, ohne Erfahrung."));
        if (punkt != null)
            zeilen.Add(Sprache.T("Standort:") + "  " + punkt.Name);
        if (bus != null)
            zeilen.Add(Sprache.T("Bus:") + "  " + bus.Anzeige + ((a.Repaint ?? "").Length > 0 ? " · " + a.Repaint : ""));
        if (hof.Length > 0)
            zeilen.Add(Sprache.T("Hof-Datei:") + "  " + hof);
        // An unknown repaint is reported in the summary and reset to 0 before the dry-run or
        // launch uses it.
        if (lack < 0)
        {
            zeilen.Add(Sprache.T("Diese Lackierung kennt der Bus nicht - er startet im Standardlack."));
            lack = 0;
        }
        if (datumHinweis.Length > 0)
            zeilen.Add(datumHinweis);
        string uebersicht = string.Join("\n", zeilen);

        // Dry runs and every probe-mode start return the summary plus the resolved values as
        // key=value lines, without remembering the depot or launching anything.
        if (a.Trocken || ProbeLaeuft)
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["text"] = "TROCKEN\n" + uebersicht + "\n---\nbus=" + bustyp + "\nhof=" + hof
                    + "\npunkt=" + punkt?.Name + "\nfahrtwahl=" + fahrtwahl?.ToString()
                    + "\nlack=" + lack + "\nwann=" + wann.ToString("s", System.Globalization.CultureInfo.InvariantCulture),
            };

        // The depot is remembered only for a real start, so the next bus request suggests it
        // first.
        if (hof.Length > 0 && bus != null)
            Views.SingleplayerSeite.HofMerken(karte, bus.Ordner, hof);

        // When openOMSI is selected, it is launched instead of OMSI 2, and the trailer is not
        // passed to it.
        if (OpenOmsiStart.Gewaehlt)
        {
            var offen = OpenOmsiStart.Starten(karte, wann, punkt, bustyp, hof, lack, fahrtwahl);
            if (!offen.Ok)
                return Nein(Sprache.T("openOMSI ließ sich nicht starten: {0}", offen.Fehler));
            Views.MultiplayerSeite.NachDemStartEinzel();
            return new Dictionary<string, object?>
            {
                ["ok"] = true,
                ["text"] = Sprache.T("openOMSI startet - Fahrplan, Umlauf und Fahrt stehen schon.") + "\n\n" + uebersicht,
            };
        }

        // The two trailing empty arguments are passed as they stand.
        var ergebnis = OmsiStart.Starten(karte, wann, punkt, bustyp, hof, lack, fahrtwahl, anhtyp, "", "");
        if (!ergebnis.Ok)
            return Nein(Sprache.T("OMSI ließ sich nicht starten: {0}", ergebnis.Fehler));
        // Runs only after a successful launch, as in the openOMSI branch.
        Views.MultiplayerSeite.NachDemStartEinzel();
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["text"] = (ergebnis.Situation.Length > 0
                ? Sprache.T("OMSI 2 startet. Wähle im Menü unter „Situation laden“ den Eintrag „{0}“ - damit stehen Bus und Ausgangsposition schon:", ergebnis.Situation)
                : Sprache.T("OMSI 2 startet. Im Menü steht die letzte Situation schon auf:"))
                + "\n\n" + uebersicht,
        };
    }

    /// <summary>
    /// Wire format of a request; the property names are the JSON keys, and keys missing from the
    /// file take the listed defaults.
    /// </summary>
    private sealed record Anfrage(
        [property: JsonPropertyName("anfrage")] string? Kennung,
        [property: JsonPropertyName("art")] string? Art = "",
        [property: JsonPropertyName("zeit")] string? Zeit = "",
        [property: JsonPropertyName("karte")] string? Karte = "",
        [property: JsonPropertyName("datum")] string? Datum = "",
        [property: JsonPropertyName("ttl")] string? Ttl = "",
        [property: JsonPropertyName("umlauf")] string? Umlauf = "",
        [property: JsonPropertyName("eintrag")] int Eintrag = 0,
        [property: JsonPropertyName("uhrzeit")] string? Uhrzeit = "",
        [property: JsonPropertyName("busordner")] string? Busordner = "",
        [property: JsonPropertyName("busdatei")] string? Busdatei = "",
        [property: JsonPropertyName("repaint")] string? Repaint = "",
        [property: JsonPropertyName("hof")] string? Hof = "",
        [property: JsonPropertyName("trocken")] bool Trocken = false);
}
