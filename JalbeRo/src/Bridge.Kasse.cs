/*
 * Works out planned departure times for each stop of a timetable trip, reads the clock and the
 * cabin and outside temperatures for the display bar, loads the map's fare table, and books the
 * fares of served passengers into a cash box. KlimaLesen is the periodic entry point: it refreshes
 * the display strings, writes a climate sample at most every 5 seconds, then reads passengers and
 * tickets, and calls TicketPackLesen, which limits itself. TicketPackLesen fills _tarif, and
 * Kassieren uses it as a fallback, looking prices up by item number. The cents in the cash box
 * change only through Interlocked calls. Messages go into the bounded _meldungen queue, which
 * MeldungHolen drains.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OmsiHook;

namespace JalbeRo;

public sealed partial class Bridge
{
    /// <summary>Rückgabe: für jede Haltestelle der Fahrt die planmäßigen Abfahrten in Sekunden seit
    /// Mitternacht. Haltestellen, die mehrfach vorkommen, tragen alle ihre Zeiten.</summary>
    public Dictionary<uint, int[]> FahrtAbfahrten(int line, int tour, int entry, int tripIndex)
    {
        // Every failed check and every exception leaves this map empty, so callers get an empty
        // map rather than null.
        var karte = new Dictionary<uint, int[]>();
        try
        {
            var ttm = _hook.Globals.TimeTableManager;
            var linien = ttm?.Lines;
            var fahrten = ttm?.Trips;
            if (linien == null || fahrten == null || line < 0 || line >= linien.Length) return karte;

            var touren = linien[line].tours;
            if (touren == null || tour < 0 || tour >= touren.Length) return karte;
            var eintraege = touren[tour].entrys;
            if (eintraege == null || entry < 0 || entry >= eintraege.Length) return karte;
            var eintrag = eintraege[entry];
            // The entry at line/tour/entry must point to the requested trip; if the caller's
            // indices and tripIndex disagree, the result is empty.
            if (eintrag.tripIndex != tripIndex || tripIndex < 0 || tripIndex >= fahrten.Length) return karte;

            var fahrt = fahrten[tripIndex];
            var profile = fahrt.profiles;
            // The profile index comes from the timetable entry, not from a parameter.
            if (profile == null || eintrag.profile < 0 || eintrag.profile >= profile.Length) return karte;
            var profil = profile[eintrag.profile];
            var zeiten = profil.stop_times;
            var stops = fahrt.busstops;
            if (zeiten == null || stops == null) return karte;

            var zuerst = new Dictionary<uint, List<int>>();
            // The loop runs to the shorter of the two arrays, so stops and times of different
            // lengths cannot overrun either one.
            for (int i = 0; i < stops.Length && i < zeiten.Length; i++)
            {
                // The real stop ID is preferred and the formal one is the fallback; a stop where
                // both are zero is skipped.
                uint nr = stops[i].IDCode_real != 0 ? stops[i].IDCode_real : stops[i].IDCode_formal;
                if (nr == 0) continue;
                int s = SollSekunden(eintrag.startTime, eintrag.endTime, profil.time_all, zeiten[i].dep_time);
                // A negative result means the start time or the offset was unusable (see
                // SollSekunden), so that stop gets no time.
                if (s < 0) continue;
                // A stop that occurs twice on the trip collects both times in trip order instead
                // of the second overwriting the first.
                if (!zuerst.TryGetValue(nr, out var liste)) zuerst[nr] = liste = new List<int>();
                liste.Add(s);
            }
            foreach (var (nr, liste) in zuerst) karte[nr] = liste.ToArray();
        }
        catch { /* unlesbarer Fahrplan -> rechnerische Pünktlichkeit entfällt */ }
        return karte;
    }

    /// <summary>Sekunden seit Mitternacht. dep_time ist im Profil ein Versatz, keine absolute Zeit.
    /// Start und Ende über 1440 gelten als Sekunden, sonst als Minuten. Die Einheit des Versatzes ist
    /// nicht fest Minuten: sie wird so gewählt, dass die Dauer zwischen Start und Ende zur Profildauer
    /// time_all passt.</summary>
    internal static int SollSekunden(float start, float ende, float gesamt, float versatz)
    {
        // Negative or NaN start and offset give -1; ende and gesamt are not checked here and only
        // affect the unit choice.
        if (start < 0 || float.IsNaN(start) || float.IsNaN(versatz) || versatz < 0) return -1;
        // 1440 is the number of minutes in a day, so larger values are taken as seconds: start 480
        // gives 28800 s (08:00), while start 30000 stays 30000 s.
        double a = start > 1440 ? start : start * 60;
        double b = ende > 1440 ? ende : ende * 60;
        // Einheit wählen, deren Rechnung zur Profildauer passt
        double einheit = 60;
        // Without a positive profile duration or an end after the start, the offset is taken as
        // minutes.
        if (gesamt > 0 && b > a)
        {
            // d is the scheduled span in seconds per unit of profile duration. With start 480 and
            // end 510 the span is 1800 s: gesamt 30 gives d=60 (minutes), gesamt 1800 gives d=1
            // (seconds). A tie keeps minutes.
            double d = (b - a) / gesamt;
            if (Math.Abs(d - 1) < Math.Abs(d - 60)) einheit = 1;
        }
        // The result wraps into 0..86399, e.g. a=86000 plus a 10-minute offset gives 86600, which
        // becomes 200. Adding 86400 before the second modulo keeps a negative remainder from
        // escaping the range.
        return ((int)Math.Round(a + versatz * einheit) % 86400 + 86400) % 86400;
    }

    /// <summary>Liest Uhrzeit, Innen- und Außentemperatur für die Leiste und alle 5 Sekunden eine
    /// Klimaprobe; danach Fahrgäste und Fahrkarten.</summary>
    private void KlimaLesen(OmsiHook.OmsiRoadVehicleInst me)
    {
        // If reading fails, the bar shows an empty clock instead of stale text.
        try { var z = _hook.Globals.Time; _cUhrzeit = $"{z.Hour:00}:{z.Minute:00}"; } catch { _cUhrzeit = ""; }
        // Cabin values outside -50..80 °C or NaN are hidden rather than shown.
        try { float n = me.CabinAir_Temp; _cTempInnen = float.IsNaN(n) || n < -50 || n > 80 ? "" : $"{Math.Round(n)} °C"; } catch { _cTempInnen = ""; }
        if (DateTime.UtcNow >= _naechstesAussen)
        {
            // The outside temperature is read at most every 3 seconds; the next time is set before
            // the read, so a failing read also waits.
            _naechstesAussen = DateTime.UtcNow.AddSeconds(3);
            try
            {
                float wert = WetterZahl.Lesen(_hook);
                // Only values within -60..60 are accepted. A failure sets a reason and counts it
                // but keeps the last good text; the counters appear in the climate sample.
                if (!float.IsNaN(wert) && wert >= -60 && wert <= 60) { _cTempAussenLetzt = $"{Math.Round(wert)} °C"; _aussenGrund = ""; _aussenOk++; }
                else { _aussenGrund = $"unbrauchbar {wert:F1}"; _aussenFehl++; }
            }
            catch (Exception ex) { _aussenGrund = ex.GetType().Name; _aussenFehl++; }
        }
        // The bar shows the last accepted outside value even when the latest read failed.
        _cTempAussen = _cTempAussenLetzt;

        // Klimaprobe alle ~5 Sekunden, einzeilig für das Protokoll
        if (DateTime.UtcNow >= _naechsteKlimaProbe)
        {
            _naechsteKlimaProbe = DateTime.UtcNow.AddSeconds(5);
            // The fields start as NaN, so a variable that could not be read appears as NaN in the
            // log line.
            float cabin = float.NaN, soll = float.NaN, redayt = float.NaN;
            try { cabin = me.CabinAir_Temp; } catch { }
            try { soll = ((OmsiComplMapObjInst)me).GetVariable("heizung_temp_int"); } catch { }   // SOLL
            try { redayt = ((OmsiComplMapObjInst)me).GetVariable("heizung_temp"); } catch { }    // Ausgang
            // A reason is shown only while the latest outside read is failing, because a
            // successful read clears _aussenGrund.
            string wetter = _aussenGrund.Length > 0 ? " aussenFehlt=" + _aussenGrund : "";
            KlimaProbe = $"Klima[CabinAir={cabin:F1} heizung_temp={redayt:F1} soll={soll:F1} | Leiste innen='{_cTempInnen}' aussen='{_cTempAussen}'{wetter} aussen{_aussenOk}ok/{_aussenFehl}x weg={WetterZahl.Weg}]";
        }

        // ── Fahrgäste ──
        FahrgaesteLesen(me);

        // ── Fahrkarte ──
        TicketLesen(me);
        // Called on every pass; TicketPackLesen returns at once until it is due or after it has
        // succeeded.
        TicketPackLesen();
        GeisterZaehlen();
    }

    /// <summary>
    /// Returns false when no message is waiting.
    /// </summary>
    public bool MeldungHolen(out string zeile) => _meldungen.TryDequeue(out zeile);
    private void Melden(string zeile)
    {
        // At most 200 messages are kept; new ones are dropped until the queue is drained.
        if (_meldungen.Count < 200) _meldungen.Enqueue(zeile);
    }

    /// <summary>Mittlerer Fahrscheinpreis des Ticketpacks in Cent.</summary>
    public int TicketPackMittelCent { get; private set; }

    /// <summary>Der gerade verkaufte Fahrschein, solange der Verkauf noch frisch ist.</summary>
    public string VerkaufName => DateTime.UtcNow <= _verkaufBis ? _verkaufName : "";
    /// <summary>
    /// Once _verkaufBis has passed, the sale reads as empty: "" and 0.
    /// </summary>
    public long VerkaufCent   => DateTime.UtcNow <= _verkaufBis ? _verkaufCent : 0;
    public bool VerkaufAnDerKasse => _ticketPassZuvor >= 0;

    // ═════ Kasse ═════
    public long KasseCent => Interlocked.Read(ref _kasseCent);
    public int KasseFahrscheine => _kasseFahrscheine;
    public int UnklareFahrgaeste => _unklar;

    /// <summary>Nimmt den offenen Betrag und die Zahl der Fahrscheine heraus und leert die Kasse.</summary>
    public (long, int) KasseNehmen()
    {
        // Exchange reads the cents and sets them to zero in one step, so an amount added by
        // Kassieren at the same moment is not lost; it goes into this take or the next.
        long cent = Interlocked.Exchange(ref _kasseCent, 0);
        int scheine = _kasseFahrscheine;
        _kasseFahrscheine = 0;
        return (cent, scheine);
    }

    /// <summary>Legt einen nicht abgegebenen Betrag zurück in die Kasse.</summary>
    public void KasseZurueck(long cent, int scheine)
    {
        // A zero or negative amount is ignored together with its ticket count.
        if (cent <= 0) return;
        Interlocked.Add(ref _kasseCent, cent);
        _kasseFahrscheine += scheine;
    }

    public int FahrgaesteBedient => _ticketVerkaeufe;

    /// <summary>
    /// Reads a public property by name through reflection. A missing property, a null value or a
    /// value that cannot be converted gives 0, which callers treat as "no price". The invariant
    /// culture matters when the value is a string.
    /// </summary>
    private static double Zahl(object o, string name)
    {
        try
        {
            object wert = o.GetType().GetProperty(name)?.GetValue(o);
            return wert == null ? 0 : Convert.ToDouble(wert, CultureInfo.InvariantCulture);
        }
        catch { return 0; }
    }

    /// <summary>Liest den Fahrscheinsatz der Karte: zuerst aus der Ticketpack-Datei, sonst aus dem
    /// Ticketpack im Spiel. Höchstens alle 10 Sekunden ein Versuch, bis es einmal gelungen ist.</summary>
    private void TicketPackLesen()
    {
        // After one success the fare table is never read again. The retry time is set before the
        // attempt, so a failure waits 10 seconds.
        if (_ticketPackGelesen || DateTime.UtcNow < _naechsterTicketPackVersuch) return;
        _naechsterTicketPackVersuch = DateTime.UtcNow.AddSeconds(10);

        // ── aus der Datei ──
        try
        {
            string kartenDatei = "";
            try { kartenDatei = _hook.Globals?.Map?.Filename ?? ""; } catch { }
            if (kartenDatei.Length > 0)
            {
                // The map folder is the directory of the map file and the game folder is two
                // levels above it: for X\maps\Stadt\global.cfg that gives X\maps\Stadt and X.
                string kartenOrdner = Path.GetDirectoryName(kartenDatei.Replace('/', '\\')) ?? "";
                string omsiOrdner = Path.GetDirectoryName(Path.GetDirectoryName(kartenOrdner) ?? "") ?? "";
                if (omsiOrdner.Length == 0 || !Directory.Exists(omsiOrdner))
                {
                    // If the derived game folder does not exist, the installer's search is used
                    // and the map folder is rebuilt under its maps folder with the same folder
                    // name.
                    try { omsiOrdner = PluginInstaller.FindOmsiDir(); } catch { omsiOrdner = ""; }
                    string kartenName = Path.GetFileName(kartenOrdner);
                    if (omsiOrdner.Length > 0 && kartenName.Length > 0)
                        kartenOrdner = Path.Combine(omsiOrdner, "maps", kartenName);
                }
                // The file is chosen using the current local date; an empty name means there is no
                // file to use.
                string datei = Ticketpack.DateiFuer(omsiOrdner, kartenOrdner, DateTime.Now);
                if (datei.Length > 0)
                {
                    var scheine = Ticketpack.Lesen(datei);
                    if (scheine.Count > 0)
                    {
                        // _tarif is replaced only when the file yields at least one ticket;
                        // otherwise the in-game path runs.
                        _tarif.Clear();
                        foreach (Fahrschein f in scheine)
                            _tarif.Add((f.Name, (double)f.Preis, (double)f.Wahrscheinlichkeit));
                        _ticketPackGelesen = true;
                        TicketPackMittelCent = (int)Math.Round(Ticketpack.Mittelpreis(scheine) * 100f);
                        TicketPackTarif = $"{_tarif.Count} Posten aus {Path.GetFileName(datei)}, Mittel {TicketPackMittelCent / 100d:0.00} EUR";
                        TicketPackDiag = $"TicketPack[Datei {Path.GetFileName(datei)}, {_tarif.Count} Posten]";
                        Melden("Fahrscheinsatz der Karte (aus der Datei): " + TicketPackTarif);
                        var nummern = new List<string>();
                        // Up to 12 entries are logged with their index, because Kassieren can look
                        // prices up by that index.
                        for (int n = 0; n < _tarif.Count && n < 12; n++)
                            nummern.Add($"{n}={_tarif[n].Item1} {_tarif[n].Item2:0.00}");
                        Melden("Fahrscheine nach Nummer: " + string.Join(" | ", nummern) + (_tarif.Count > 12 ? $" … (+{_tarif.Count - 12})" : ""));
                        return;
                    }
                }
            }
        }
        catch (Exception ex) { TicketPackDiag = "TicketPack[Datei: " + ex.GetType().Name + "]"; }

        // ── aus dem Spiel ──
        try
        {
            object pack = _hook.Globals?.TicketPack;
            // A missing pack leaves the read flag unset, so it is tried again after 10 seconds.
            if (pack == null) { TicketPackDiag = "TicketPack[nicht da]"; return; }

            try
            {
                // The table is cleared before reading, so an exception part way through leaves a
                // partial or empty table and the flag unset.
                _tarif.Clear();
                if (pack.GetType().GetProperty("tickets")?.GetValue(pack) is System.Collections.IEnumerable tickets)
                {
                    foreach (object t in tickets)
                    {
                        if (t == null) continue;
                        string name = t.GetType().GetProperty("name")?.GetValue(t)?.ToString() ?? "?";
                        double preis = Zahl(t, "value");
                        // Without a "propability" property every ticket weighs 1; if the property
                        // exists but cannot be read, Zahl gives 0 and the ticket is not counted as
                        // buyable.
                        double gewicht = t.GetType().GetProperty("propability") == null ? 1 : Zahl(t, "propability");
                        _tarif.Add((name, preis, gewicht));
                    }
                }
                if (_tarif.Count > 0)
                {
                    _ticketPackGelesen = true;
                    double summe = 0, gewichte = 0;
                    foreach (var (_, preis, gewicht) in _tarif)
                    {
                        // Weighted mean over positive weights: 2.00 with weight 3 and 1.00 with
                        // weight 1 gives 7/4 = 1.75, i.e. 175 cents.
                        if (gewicht <= 0) continue;
                        summe += preis * gewicht;
                        gewichte += gewicht;
                    }
                    TicketPackMittelCent = gewichte > 0 ? (int)Math.Round(summe / gewichte * 100, MidpointRounding.AwayFromZero) : 0;
                    var kaufbar = _tarif.Where(x => x.Item3 > 0).ToList();
                    TicketPackTarif = $"{kaufbar.Count} von {_tarif.Count} Posten kaufbar, "
                        + string.Join(", ", kaufbar.Take(6).Select(x => $"{x.Item1} {x.Item2:0.00}"))
                        + $" -> {TicketPackMittelCent / 100d:0.00} EUR je Fahrgast";
                    Melden("Fahrscheinsatz der Karte: " + TicketPackTarif);
                }
            }
            catch { }

            // Diagnostic dump of the pack: plain properties as name=value, arrays as name[length]
            // plus the first element's members (cut at 220 characters), the whole text cut at 700.
            var teile = new List<string>();
            foreach (var prop in pack.GetType().GetProperties())
            {
                // Indexers are skipped because GetValue would need index arguments.
                if (prop.GetIndexParameters().Length != 0) continue;
                object wert;
                try { wert = prop.GetValue(pack); }
                catch (Exception ex) { wert = "<" + ex.GetType().Name + ">"; }
                if (wert is Array feld)
                {
                    teile.Add($"{prop.Name}[{feld.Length}]");
                    if (feld.Length > 0 && feld.GetValue(0) is object erster)
                    {
                        var werte = new List<string>();
                        foreach (var f in erster.GetType().GetFields())
                        {
                            try { werte.Add(f.Name + "=" + f.GetValue(erster)?.ToString()); } catch { }
                        }
                        foreach (var p in erster.GetType().GetProperties())
                        {
                            if (p.GetIndexParameters().Length != 0) continue;
                            try { werte.Add(p.Name + "=" + p.GetValue(erster)?.ToString()); } catch { }
                        }
                        string text = string.Join(" ", werte);
                        teile.Add("erster{" + (text.Length > 220 ? text.Substring(0, 220) + "…" : text) + "}");
                    }
                }
                else teile.Add(prop.Name + "=" + wert?.ToString());
            }
            string alles = string.Join(" ", teile);
            TicketPackDiag = "TicketPack[" + (alles.Length > 700 ? alles.Substring(0, 700) + "…" : alles) + "]";
        }
        catch (Exception ex) { TicketPackDiag = "TicketPack[Fehler: " + ex.Message + "]"; }
    }

    /// <summary>Bucht die Fahrscheine, die ein bedienter Fahrgast kauft, in die Kasse. Der Preis
    /// kommt aus dem Posten selbst, sonst über seine Nummer aus dem Tarif.</summary>
    private void Kassieren(OmsiHook.OmsiRoadVehicleInst me, int pass)
    {
        object[] posten = null;
        string fehler = "";
        try
        {
            var tickets = me.Ticket_Items;
            if (tickets != null)
            {
                // The items are copied into an object array so that each one can be inspected
                // through reflection whatever its element type.
                posten = new object[tickets.Length];
                for (int i = 0; i < tickets.Length; i++) posten[i] = tickets[i];
            }
        }
        catch (Exception ex) { fehler = ex.Message; }

        // An exception while reading counts as unclear; an empty or missing list counts as a
        // passenger who bought nothing, for example one holding a season ticket.
        if (posten == null || posten.Length == 0)
        {
            if (fehler.Length > 0)
            {
                _unklar++;
                Melden($"Fahrkarte: Fahrgast {pass} bedient, Fahrschein NICHT LESBAR ({fehler}) - nichts gebucht. Unklar bisher: {_unklar}.");
                return;
            }
            _ohneKauf++;
            Melden($"Fahrkarte: Fahrgast {pass} bedient, wollte keinen Fahrschein (Zeitkarte o. ae.) - insgesamt {_ohneKauf}.");
            return;
        }

        // The shape of the first item is logged only while this string is empty, so normally once
        // per Bridge instance.
        if (_ticketFormProtokolliert.Length == 0)
        {
            var werte = new List<string>();
            foreach (var f in posten[0].GetType().GetFields())
            {
                try { werte.Add(f.Name + "=" + f.GetValue(posten[0])?.ToString()); } catch { }
            }
            foreach (var p in posten[0].GetType().GetProperties())
            {
                if (p.GetIndexParameters().Length != 0) continue;
                try { werte.Add(p.Name + "=" + p.GetValue(posten[0])?.ToString()); } catch { }
            }
            _ticketFormProtokolliert = string.Join(" ", werte);
            if (_ticketFormProtokolliert.Length > 400) _ticketFormProtokolliert = _ticketFormProtokolliert.Substring(0, 400) + "…";
            Melden($"Fahrkarte: so sieht ein Posten aus ({posten[0].GetType().Name}, {posten.Length} im Wunsch) | {_ticketFormProtokolliert}");
        }

        long cent = 0;
        int scheine = 0;
        var zeilen = new List<string>();
        foreach (object t in posten)
        {
            // The price is tried from "value", then "price", then "Preis"; the first positive one
            // wins.
            double preis = Zahl(t, "value");
            if (preis <= 0) preis = Zahl(t, "price");
            if (preis <= 0) preis = Zahl(t, "Preis");
            string name = t.GetType().GetProperty("name")?.GetValue(t)?.ToString() ?? "";
            if (preis <= 0)
            {
                // If no property gives a price, the first listed property whose rounded value is a
                // valid _tarif index with a positive price supplies it: nr=2 takes _tarif[2],
                // including its name if the item had none.
                foreach (string feld in new[] { "id", "ID", "index", "Index", "nr", "Nr", "ticket" })
                {
                    if (t.GetType().GetProperty(feld) == null) continue;
                    int nr = (int)Math.Round(Zahl(t, feld));
                    if (nr >= 0 && nr < _tarif.Count && _tarif[nr].Item2 > 0)
                    {
                        preis = _tarif[nr].Item2;
                        if (name.Length == 0) name = _tarif[nr].Item1;
                        break;
                    }
                }
            }
            // Items still without a price are skipped and do not count as tickets.
            if (preis <= 0) continue;
            // Each item is rounded to whole cents before it is added: 1.50 becomes 150.
            cent += (long)Math.Round(preis * 100, MidpointRounding.AwayFromZero);
            scheine++;
            zeilen.Add(name.Length > 0 ? $"{name} {preis:0.00}" : $"{preis:0.00}");
        }

        // If none of the items had a price, nothing is booked and the passenger counts as unclear.
        if (scheine == 0)
        {
            _unklar++;
            Melden($"Fahrkarte: Fahrgast {pass} bedient, {posten.Length} Posten gelesen, aber keinen Preis gefunden - nichts gebucht. Unklar bisher: {_unklar}.");
            return;
        }
        // The cents are added atomically, matching the Exchange in KasseNehmen; the ticket count
        // is a plain field.
        Interlocked.Add(ref _kasseCent, cent);
        _kasseFahrscheine += scheine;
        Melden($"Fahrkarte: Fahrgast {pass} kauft {string.Join(" + ", zeilen)} = {cent / 100d:0.00} EUR (offen: {KasseCent / 100d:0.00} EUR)");
    }
}
