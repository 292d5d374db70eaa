/*
 * Polls a folder under roaming AppData once a second for a JSON request, plans the start of a
 * company shift and launches OMSI 2 or openOMSI with that plan, then answers in a second JSON
 * file. Starten creates the dispatcher timer, and each tick runs TaktAsync. TaktAsync reads and
 * deletes the request, drops stale ones and hands the rest to AusfuehrenAsync. AusfuehrenAsync
 * loads the company status, checks the shift, calls Planen and then either returns a dry-run
 * report or launches the game through the private Starten. Probe runs the same Planen on a saved
 * status file and writes a text report instead of launching. The _laeuft flag stops ticks from
 * overlapping while an awaited run is still pending.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace DorviVex.Launcher.Services;

/// Der Firmenhof-Dienst: der Launcher startet auf Anfrage einen Dienst der Company.
///
/// Er schaut jede Sekunde nach einer Anfrage-Datei, plant den Start (Karte, Uhrzeit, Standort,
/// Bus, Hof-Datei, Repaint, Fahrplan) und startet OMSI bzw. openOMSI mit diesen Werten.
///
/// Der Austausch geschieht über Dateien in %APPDATA%\JalbeRo:
///   firmenhof-dienst.json          Anfrage  { "anfrage": "...", "auftrag": 7 }
///   firmenhof-dienst-antwort.json  Antwort  { "anfrage": "...", "ok": true, "text": "...", "spiel": "..." }
public static class FirmenhofDienst
{
    /// <summary>
    /// Both exchange files live in this folder, and Antworten creates it if it is missing.
    /// </summary>
    public static string Ordner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalbeRo");

    private static string AnfrageDatei => Path.Combine(Ordner, "firmenhof-dienst.json");
    private static string AntwortDatei => Path.Combine(Ordner, "firmenhof-dienst-antwort.json");

    /// <summary>
    /// JSON shape of a request; fields absent from the file keep their defaults, so a request
    /// without "anfrage" has no Kennung and is dropped unanswered. Auftrag is matched against
    /// Auftrag.Id, Zeit is read as UTC, and Trocken asks for planning only.
    /// </summary>
    private sealed record Anfrage(
        [property: System.Text.Json.Serialization.JsonPropertyName("anfrage")] string Kennung,
        [property: System.Text.Json.Serialization.JsonPropertyName("auftrag")] long Auftrag,
        [property: System.Text.Json.Serialization.JsonPropertyName("abfahrt")] string Abfahrt = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("hof")] string Hof = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("zeit")] string Zeit = "",
        [property: System.Text.Json.Serialization.JsonPropertyName("trocken")] bool Trocken = false);

    /// <summary>
    /// Non-null once Starten has run, which makes further calls to Starten do nothing.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _uhr;
    /// <summary>
    /// Set for the whole of TaktAsync, including its awaits; ticks that arrive while it is set
    /// return at once.
    /// </summary>
    private static bool _laeuft;

    /// Schaut alle Sekunde nach einer Anfrage.
    public static void Starten()
    {
        if (_uhr != null) return;
        _uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The timer does not wait for the async handler and keeps ticking every second, which is
        // why TaktAsync guards itself with _laeuft.
        _uhr.Tick += async (_, _) => await TaktAsync();
        _uhr.Start();
    }

    private static async Task TaktAsync()
    {
        if (_laeuft || !File.Exists(AnfrageDatei)) return;
        _laeuft = true;
        try
        {
            Anfrage? anfrage = null;
            try
            {
                // Parse errors are only logged and leave anfrage null; the file is still deleted
                // below.
                anfrage = JsonSerializer.Deserialize<Anfrage>(File.ReadAllText(AnfrageDatei));
            }
            catch (Exception e)
            {
                Protokoll.Schreiben("Firmenhof-Dienst: Anfrage unlesbar - " + e.Message);
            }
            // The request file is removed before any work starts, so each request is handled at
            // most once and an unreadable file is not re-read every second; errors while deleting
            // are ignored.
            try { File.Delete(AnfrageDatei); } catch { }
            // Without a Kennung no answer could be matched to the request, so nothing is written.
            if (anfrage == null || string.IsNullOrEmpty(anfrage.Kennung)) return;

            // Anfragen alter Starts nicht unerwartet ausführen.
            if (DateTime.TryParse(anfrage.Zeit, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime zeit)
                && (DateTime.UtcNow - zeit).TotalSeconds > 60)
            {
                // Reached only when Zeit parses and lies more than 60 seconds in the past; an
                // empty or unparsable Zeit skips the check, and a time without a zone counts as
                // UTC. Example: Zeit 12:00:00Z read at 12:01:30 UTC gives 90 s and the request is
                // dropped.
                Protokoll.Schreiben($"Firmenhof-Dienst: Anfrage {anfrage.Kennung} zu alt ({zeit:u}) - verworfen");
                return;
            }

            Protokoll.Schreiben($"Firmenhof-Dienst: Anfrage {anfrage.Kennung} für Dienst {anfrage.Auftrag}"
                + (!string.IsNullOrEmpty(anfrage.Abfahrt) ? $", Fahrt ab {anfrage.Abfahrt}" : "")
                + (anfrage.Trocken ? " (nur planen)" : ""));
            bool ok;
            string text;
            try
            {
                (ok, text) = await AusfuehrenAsync(anfrage.Auftrag, anfrage.Abfahrt ?? "", anfrage.Trocken,
                    anfrage.Hof ?? "");
            }
            catch (Exception e)
            {
                // Any exception from planning or launching becomes a failed answer, so the
                // requester still receives a reply.
                Protokoll.Fehler("Firmenhof-Dienst " + anfrage.Auftrag, e);
                text = Sprache.T("Im Launcher ging etwas schief: {0}", e.Message);
                ok = false;
            }
            Protokoll.Schreiben("Firmenhof-Dienst: " + (ok ? "gestartet" : "nicht gestartet")
                + " - " + text.Replace('\n', ' '));
            // The answer repeats the request's Kennung so the requester can tell it belongs to its
            // own request.
            Antworten(anfrage.Kennung, ok, text);
        }
        catch (Exception e)
        {
            // Reached only on unexpected errors outside the inner handlers; in that case no answer
            // file is written.
            Protokoll.Fehler("Firmenhof-Dienst", e);
        }
        finally { _laeuft = false; }
    }

    /// <summary>
    /// Writes the answer to a ".tmp" file first and then moves it over the answer file, so a reader
    /// sees either the old or the complete new file. "spiel" reports the current selection: Neo
    /// takes precedence over Gewaehlt, and "omsi2" is used when neither flag is set.
    /// </summary>
    private static void Antworten(string kennung, bool ok, string text)
    {
        try
        {
            Directory.CreateDirectory(Ordner);
            string tmp = AntwortDatei + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["anfrage"] = kennung,
                ["ok"] = ok,
                ["text"] = text,
                ["spiel"] = OpenOmsiStart.Neo ? "neoomsi" : OpenOmsiStart.Gewaehlt ? "openomsi" : "omsi2",
            }));
            File.Move(tmp, AntwortDatei, overwrite: true);
        }
        catch (Exception e)
        {
            Protokoll.Fehler("Firmenhof-Dienst: Antwort schreiben", e);
        }
    }

    /// Plant den Start eines Dienstes aus einer Stand-Datei, ohne ihn auszuführen, und schreibt
    /// das Ergebnis in die Datei "aus": den Bericht mit den Plandaten oder die Fehlermeldung.
    public static int Probe(string standDatei, string id, string abfahrt, string aus)
    {
        // Exit codes: 0 planned, 1 exception, 2 shift not in the status, 3 plan has an error.
        // Unlike AusfuehrenAsync, it skips the driver and "gefahren" checks and passes no Hof
        // wish.
        try
        {
            CompanyClient.Stand? stand = CompanyClient.AusJson(File.ReadAllText(standDatei));
            // The id is compared with the invariant text of Auftrag.Id, so "7" matches but "07"
            // does not.
            CompanyClient.Auftrag? auftrag = stand?.Betrieb?.Auftraege?.FirstOrDefault(
                x => x.Id.ToString(CultureInfo.InvariantCulture) == id);
            if (stand == null || auftrag == null)
            {
                File.WriteAllText(aus, "FEHLER Dienst " + id + " nicht im Stand");
                return 2;
            }
            Plan plan = Planen(stand, auftrag, abfahrt, "");
            if (plan.Fehler.Length > 0)
            {
                File.WriteAllText(aus, "NICHT STARTBAR\n" + plan.Fehler);
                return 3;
            }
            // Below the "---" separator come key=value lines for machine reading; a missing Hof or
            // Punkt gives an empty value, and wann uses the sortable form yyyy-MM-ddTHH:mm:ss.
            File.WriteAllText(aus, "OK\n" + Bericht(auftrag, plan)
                + "\n---\nbus=" + plan.BusPfad + "\nhof=" + plan.Hof?.Name + "\npunkt=" + plan.Punkt?.Name
                + "\nfahrtwahl=" + plan.Fahrtwahl + "\nopenomsi=" + plan.OpenOmsi
                + "\nwann=" + plan.Wann.ToString("s") + "\nersatz=" + plan.Ersatzbus
                + "\nkennzeichen=" + plan.Kennzeichen + "\nwagennummer=" + plan.Wagennummer);
            return 0;
        }
        catch (Exception e)
        {
            // The full exception text, including the stack trace, goes into the output file.
            File.WriteAllText(aus, "FEHLER " + e);
            return 1;
        }
    }

    /// Alles, was ein Start eines Dienstes braucht - derselbe Plan für den Start und für Probe.
    public sealed record Plan(
        string Karte,
        bool Ersatzkarte,
        DateTime Wann,
        string Abfahrt,
        Einstiege.Einstieg? Punkt,
        Busse.Bus? Bus,
        bool BusGeraten,
        Hoefe.Hof? Hof,
        int Repaint,
        OmsiStart.Fahrtwahl? Fahrtwahl,
        string Anhaenger,
        bool OpenOmsi,
        bool Ersatzbus = false,
        string ErsatzText = "",
        string Fehler = "",
        string Kennzeichen = "",
        string Wagennummer = "",
        CompanyClient.Wagen? Wagen = null)
    {
        /// "vehicles\<Ordner>\<Datei>" - der Bus als Pfad im Spielordner.
        public string BusPfad => Bus == null ? "" : "vehicles\\" + Bus.Ordner + "\\" + Bus.Datei;
    }

    /// <summary>
    /// Builds the user-facing report with one line per known fact. Date and time are formatted with
    /// German culture, and optional lines appear only when the plan holds that value.
    /// </summary>
    private static string Bericht(CompanyClient.Auftrag a, Plan p)
    {
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");
        List<string> zeilen =
        [
            Sprache.T("Karte:") + "  " + Views.CompanySeite.KarteKlar(p.Karte)
                + (p.Ersatzkarte ? "  " + Sprache.T("(statt {0} - hier nicht installiert)", Views.CompanySeite.KarteKlar(a.Karte)) : ""),
            Sprache.T("Uhrzeit:") + "  " + p.Wann.ToString("dd.MM.yyyy HH:mm", de) + " " + Sprache.T("(drei Minuten vor Abfahrt)"),
            Sprache.T("Umlauf:") + "  " + a.Umlauf + (p.Abfahrt.Length > 0 ? Sprache.T(", Fahrt ab {0}", p.Abfahrt) : ""),
        ];
        if (p.Punkt != null) zeilen.Add(Sprache.T("Standort:") + "  " + p.Punkt.Name);
        if (p.Bus != null)
            zeilen.Add(Sprache.T("Bus:") + "  " + p.Bus.Anzeige
                + (p.BusGeraten ? " " + Sprache.T("(erste Fassung im Ordner)") : "")
                + (p.Ersatzbus ? "  " + Sprache.T("(Ersatz für Wagen {0})", a.Fahrzeug) : ""));
        if (a.Fahrzeug > 0) zeilen.Add(Sprache.T("Wagen:") + "  " + a.Fahrzeug);
        if (p.Hof != null) zeilen.Add(Sprache.T("Hof-Datei:") + "  " + p.Hof.Name);
        // A negative number from Repaints.Nummer means the repaint was not found; this note is
        // left out when a substitute bus runs.
        if (p.Repaint < 0 && !p.Ersatzbus)
            zeilen.Add(Sprache.T("Das Repaint ist diesem Bus unbekannt - er startet im Standardlack."));
        // A null Fahrtwahl means Planen found no template, circuit and trip to preselect.
        if (p.Fahrtwahl == null) zeilen.Add(Sprache.T("Fahrplan und Umlauf wählst du im Spiel."));
        // Der Hinweis auf den Ersatzbus steht ganz oben.
        if (p.ErsatzText.Length > 0) zeilen.Insert(0, p.ErsatzText + "\n");
        // The substitute note was inserted first and is followed by a blank line, because its text
        // ends with a newline.
        return string.Join("\n", zeilen);
    }

    /// Die ganze Rechnung ohne Start. Fehlt ein passender Bus, steht es in Fehler.
    public static Plan Planen(CompanyClient.Stand stand, CompanyClient.Auftrag a,
                              string abfahrtWunsch, string hofWunsch = "")
    {
        // Ist die Karte nicht installiert, weicht der Start auf eine Ersatzkarte aus.
        string karte = Karten.Ersatz(a.Karte);
        // True when Karten.Ersatz returned a different map name; case differences alone do not
        // count.
        bool ersatzkarte = !string.Equals(karte, a.Karte, StringComparison.OrdinalIgnoreCase);

        // Fahrplan und Umlauf der Schicht.
        Fahrplaene.Umlauf? umlauf = Fahrplaene.Umlaeufe(karte, a.Ttl, a.Chrono)
                                              .FirstOrDefault(u => u.Name == a.Umlauf);

        // Alle Abfahrten der Schicht – aus dem Auftrag, sonst aus den Fahrten des Umlaufs.
        List<string> abfahrten = a.Fahrt.Length > 0
            ? a.Fahrt.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToList()
            : umlauf?.Einzelfahrten.Select(f => f.Von).ToList() ?? new List<string>();
        // Die gewünschte Abfahrt, sonst die nächste ab jetzt.
        string? passend = abfahrtWunsch.Length > 0
            ? abfahrten.FirstOrDefault(t => Fahrplaene.GleicheUhrzeit(t, abfahrtWunsch))
            : null;
        // Chooses the departure: a matching wish comes first. With several departures, the first
        // one not earlier than the current time is taken, and the first of the shift if none is
        // left; a single departure is taken as it is; with none, a.Von stays. Example:
        // ["06:10","07:40","09:10"] at 08:05 gives "09:10", and at 09:30 gives "06:10".
        string abfahrt = a.Von;
        if (passend != null) abfahrt = passend;
        else if (abfahrten.Count > 1)
        {
            // Local wall-clock time, compared as text in ordinal order against the departure
            // strings.
            string jetzt = DateTime.Now.ToString("HH:mm");
            abfahrt = abfahrten.FirstOrDefault(t => string.CompareOrdinal(t, jetzt) >= 0) ?? abfahrten[0];
        }
        else if (abfahrten.Count == 1) abfahrt = abfahrten[0];

        // The game start time comes from Views.CompanySeite.Startzeit for the chosen departure;
        // Bericht and Probe both show this value.
        DateTime wann = Views.CompanySeite.Startzeit(a, abfahrt);

        // Startpunkt der gewählten Fahrt (VON / PUNKTNR).
        Fahrplaene.Einzelfahrt? fahrt = umlauf?.Einzelfahrten
            .FirstOrDefault(f => Fahrplaene.GleicheUhrzeit(f.Von, abfahrt));
        // Falls back to the shift's own start when the circuit has no trip at the chosen
        // departure.
        string start = fahrt?.Start ?? a.Start;
        string startNr = fahrt?.StartNr ?? "";

        // Der Einstieg aus dem Auftrag gilt für die erste Fahrt, sonst ein Vorschlag zum Startpunkt.
        List<Einstiege.Einstieg> einstiege = Einstiege.Liste(karte);
        // The Einstieg stored with the shift is used only for the shift's first departure, or when
        // there are no departures at all. In every other case, and when Aus finds nothing,
        // Vorschlag picks a point from the start number and start name.
        Einstiege.Einstieg? punkt = (abfahrten.Count == 0 || Fahrplaene.GleicheUhrzeit(abfahrt, abfahrten[0]))
            ? Einstiege.Aus(einstiege, a.Einstieg) : null;
        punkt ??= Einstiege.Vorschlag(einstiege, karte, startNr, start);

        // Der Wagen des Dienstes und der Bus dazu.
        CompanyClient.Wagen? wagen = stand.Betrieb?.Wagen?.FirstOrDefault(w => w.Nummer == a.Fahrzeug);
        // The first bus listed for the vehicle is used. BusGeraten marks that more than one
        // regular, non-substitute bus was available and the first was picked.
        Views.CompanySeite.WagenBusse busse = Views.CompanySeite.BusseFuerWagen(wagen);
        Busse.Bus? bus = busse.Busse.FirstOrDefault();
        bool busGeraten = !busse.Ersatz && busse.Busse.Count > 1;

        // Hinweis, wenn ein Ersatzbus fährt.
        string ersatzText = wagen != null && bus != null && busse.Ersatz
            ? Views.CompanySeite.ErsatzHinweis(wagen, bus) : "";
        // Ohne passenden Bus ist der Dienst nicht startbar.
        string fehlt = wagen != null && bus == null ? Views.CompanySeite.KeinErsatzText(wagen) : "";

        // Die Hof-Datei zum Busordner: gewünscht, gemerkt, passend zur Karte oder die einzige.
        string modell = bus?.Ordner ?? wagen?.Busordner ?? "";
        // Depot files are looked up for the bus folder and chosen in this order: the requested
        // name, the remembered name, the one Hoefe.PassendZu picks for the map, and the only file
        // when exactly one exists. Otherwise Hof stays null.
        List<Hoefe.Hof> hoefe = Hoefe.Liste(modell);
        // The remembered choice is keyed by the map's display name and the bus folder; Starten
        // stores it there.
        string gemerkt = Views.SingleplayerSeite.HofGemerkt(Views.CompanySeite.KarteKlar(karte), modell);
        Hoefe.Hof? hof = hofWunsch.Length > 0
            ? hoefe.FirstOrDefault(h => string.Equals(h.Name, hofWunsch, StringComparison.OrdinalIgnoreCase))
            : null;
        hof ??= gemerkt.Length > 0
            ? hoefe.FirstOrDefault(h => string.Equals(h.Name, gemerkt, StringComparison.OrdinalIgnoreCase))
            : null;
        hof ??= Hoefe.PassendZu(hoefe, Views.CompanySeite.KarteKlar(karte))
              ?? (hoefe.Count == 1 ? hoefe[0] : null);

        // Das Repaint des Wagens als Nummer zur Busdatei.
        int repaint = 0;
        // The repaint stays 0 when the vehicle has none; the chosen bus's folder and file take
        // precedence over those stored with the vehicle.
        if (wagen != null && wagen.Repaint.Trim().Length > 0)
            repaint = Repaints.Nummer(bus?.Ordner ?? wagen.Busordner, bus?.Datei ?? wagen.Busdatei, wagen.Repaint);

        // Fahrplan-Template, Umlauf und Fahrt für den direkten Start.
        OmsiStart.Fahrtwahl? wahl = null;
        // A direct trip selection needs a known circuit, a timetable template and a departure that
        // occurs among the circuit's trips. The index is the zero-based position of that trip
        // within the circuit.
        if (umlauf != null && a.Ttl.Length > 0 && abfahrt.Length > 0)
        {
            int index = umlauf.Einzelfahrten.FindIndex(f => Fahrplaene.GleicheUhrzeit(f.Von, abfahrt));
            if (index >= 0)
            {
                // Removes a ".ttl" extension in any letter case, e.g. "Linie5.ttl" becomes
                // "Linie5".
                string template = a.Ttl.EndsWith(".ttl", StringComparison.OrdinalIgnoreCase)
                    ? a.Ttl[..^4] : a.Ttl;
                // The timetable day comes from a.Tag in yyyy-MM-dd form, or from the start time
                // when a.Tag does not parse.
                DateTime tag = DateTime.TryParseExact(a.Tag, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime t) ? t : wann;
                wahl = new OmsiStart.Fahrtwahl(template, a.Umlauf, index, tag);
            }
        }

        // Anhänger aus dem Busordner.
        string anhaenger = bus != null && bus.Anhaenger.Length > 0
            ? "vehicles\\" + bus.Ordner + "\\" + bus.Anhaenger : "";

        // Kennzeichen und Wagennummer des Wagens.
        string kennzeichen = wagen?.Kennzeichen ?? "";
        // Invariant culture keeps the number free of group separators.
        string wagennummer = wagen != null ? wagen.Nummer.ToString(CultureInfo.InvariantCulture) : "";

        // Fehler is non-empty only when a vehicle exists but no bus was found for it. Without a
        // vehicle the plan has no bus and no error, and OpenOmsi reflects the current openOMSI
        // selection.
        return new Plan(karte, ersatzkarte, wann, abfahrt, punkt, bus, busGeraten, hof, repaint, wahl, anhaenger,
            OpenOmsiStart.Gewaehlt, busse.Ersatz, ersatzText, fehlt, kennzeichen, wagennummer, wagen);
    }

    /// <summary>
    /// Checks run in this order: status reachable, shift present, driver equals the logged-in user
    /// ignoring case, status not "gefahren", and plan free of errors. A dry run returns the report
    /// prefixed with "TROCKEN".
    /// </summary>
    private static async Task<(bool Ok, string Text)> AusfuehrenAsync(long id, string abfahrtWunsch, bool trocken, string hofWunsch = "")
    {
        CompanyClient.Stand? stand = await CompanyClient.StandAsync();
        if (stand?.Betrieb == null)
            return (false, Sprache.T("Der Launcher erreicht den Company-Dienst nicht - bist du angemeldet?"));
        CompanyClient.Auftrag? a = (stand.Betrieb.Auftraege ?? new()).FirstOrDefault(x => x.Id == id);
        if (a == null) return (false, Sprache.T("Diesen Dienst gibt es nicht mehr."));
        // Nur eigene Dienste starten.
        if (!string.Equals(a.Fahrer, stand.Nutzer, StringComparison.OrdinalIgnoreCase))
            return (false, Sprache.T("Der Dienst ist nicht deiner."));
        if (a.Status == "gefahren")
            return (false, Sprache.T("Der Dienst ist schon gefahren."));

        Plan plan = Planen(stand, a, abfahrtWunsch, hofWunsch);
        if (plan.Fehler.Length > 0) return (false, plan.Fehler);
        string bericht = Bericht(a, plan);
        if (trocken) return (true, "TROCKEN\n" + bericht);
        return Starten(a, plan, bericht);
    }

    /// <summary>
    /// The depot choice and the duty vehicle are stored before launching, so they are kept even if
    /// the launch then fails.
    /// </summary>
    private static (bool Ok, string Text) Starten(CompanyClient.Auftrag a, Plan plan, string bericht)
    {
        if (plan.Hof != null && plan.Bus != null)
            Views.SingleplayerSeite.HofMerken(Views.CompanySeite.KarteKlar(plan.Karte), plan.Bus.Ordner, plan.Hof.Name);

        // Den Dienstwagen mit Bus und Umlauf ablegen.
        if (plan.Wagen != null && plan.Bus != null)
            Views.CompanySeite.DienstwagenAblegen(plan.Wagen, plan.Bus, a.Umlauf);

        // The openOMSI call receives no trailer, number plate or fleet number; only the OMSI 2
        // call below passes them.
        if (plan.OpenOmsi)
        {
            // openOMSI bekommt Karte, Zeit, Standort, Bus, Hof, Repaint und Fahrt mit.
            OmsiStart.Ergebnis oo = OpenOmsiStart.Starten(plan.Karte, plan.Wann, plan.Punkt, plan.BusPfad,
                plan.Hof?.Name ?? "", plan.Repaint, plan.Fahrtwahl);
            // The launcher's error text is passed on inside the translated message.
            if (!oo.Ok) return (false, Sprache.T("openOMSI ließ sich nicht starten: {0}", oo.Fehler));
            Views.MultiplayerSeite.NachDemStartVerbinden();
            return (true, Sprache.T("openOMSI startet mit dem Dienst - Fahrplan, Umlauf und Fahrt stehen schon.")
                          + "\n\n" + bericht);
        }

        // OMSI 2 receives every value of the plan, including trailer, number plate and fleet
        // number.
        OmsiStart.Ergebnis r = OmsiStart.Starten(plan.Karte, plan.Wann, plan.Punkt, plan.BusPfad,
            plan.Hof?.Name ?? "", plan.Repaint, plan.Fahrtwahl, plan.Anhaenger, plan.Kennzeichen, plan.Wagennummer);
        if (!r.Ok) return (false, Sprache.T("OMSI ließ sich nicht starten: {0}", r.Fehler));
        Views.MultiplayerSeite.NachDemStartVerbinden();
        // Den Dienst merken, zu dem die angelegte Situation gehört.
        if (r.Situation.Length > 0)
            JalbeRo.Settings.Save(new() { ["dienst_situation"] = a.Id.ToString(CultureInfo.InvariantCulture) });
        // The reply text depends on whether OMSI 2 created a situation; only then is the shift id
        // saved under "dienst_situation" and the situation's name shown to the user.
        return (true, (r.Situation.Length > 0
                    ? Sprache.T("OMSI 2 startet. Wähle im Menü unter „Situation laden“ den Eintrag „{0}“ - "
                                + "damit stehen Bus und Ausgangsposition schon:", r.Situation)
                    : Sprache.T("OMSI 2 startet. Im Menü steht die letzte Situation schon auf:"))
                  + "\n\n" + bericht);
    }
}
