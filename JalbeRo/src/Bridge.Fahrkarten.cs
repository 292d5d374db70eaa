/*
 * Reads ticket, passenger, timetable and destination state from a hooked OMSI road vehicle, books
 * ticket sales into a cash box and writes schedule and destination-sign variables back to a bus.
 * TicketLesen books sales in two ways. The passenger path buffers the standing passenger's price
 * and payment and books them when the passenger leaves. The variable path watches the vehicle's
 * ticket-named varstrings and books tariff items when ZaehltAlsWunsch reports a new wish. The
 * passenger path claims _kassenQuelle when it books, after which the variable path stops adding.
 * Fields such as _ticketPassZuvor, _pendPass, _ticketZuvor and _ticketErstLesung carry state
 * between calls, so TicketLesen relies on being polled repeatedly. TriggerMatrix keeps signature
 * strings and refresh times on the Avatar so unchanged values are not rewritten on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OmsiHook;

namespace JalbeRo
{
    /// <summary>
    /// Bruecke zu OMSI: Fahrkartenverkauf und Bordkasse, Fahrgastzahl, Umlaufname
    /// sowie Fahrplan und Zielschild am Bus.
    /// </summary>
    public sealed partial class Bridge
    {
        // Fahrkarte: Fahrgastwechsel am Fahrer, Wunsch und Zahlung des Fahrgastes,
        // dazu die beobachteten Ticketvariablen des Fahrzeugs.
        private void TicketLesen(OmsiRoadVehicleInst me)
        {
            // Any exception that escapes the inner guards ends up as an error text in TicketDiag
            // instead of propagating.
            try
            {
                // int.MinValue marks Ticket_Passenger as unreadable, and TicketDiag shows it as
                // "n/v"; because it is negative, it is otherwise handled the same as "no passenger
                // at the driver".
                int pass0 = int.MinValue;
                // Ticket_Passenger = aktueller Fahrgast
                try { pass0 = me.Ticket_Passenger; }
                catch { }
                // NaN marks Ticket_Give as unreadable; the value is only used for the diagnostic
                // text at the end.
                float gegeben = float.NaN;
                try { gegeben = me.Ticket_Give; }
                catch { }

                // Neuer Fahrgast am Fahrer: Verkauf zaehlen
                if (pass0 >= 0)
                {
                    // A service is counted only on the transition from no passenger (negative or
                    // unreadable previous value, stored at the end of this method) to a passenger
                    // index: previous -1 and now 3 counts once, and the next call with 3 again
                    // does not. A direct change from one index to another without a negative value
                    // in between is not counted.
                    if (_ticketPassZuvor < 0 || _ticketPassZuvor == int.MinValue)
                    {
                        _ticketVerkaeufe++;
                        // Kassieren is only used while the Humans array has never been read
                        // successfully; once _fahrgastLesbar is set below, booking goes through
                        // the buffered passenger path instead.
                        if (!_fahrgastLesbar) Kassieren(me, pass0);
                    }
                }

                // The passenger record is read at most every 400 ms, so the wish message and
                // display are refreshed at that rate, not on every poll.
                if (pass0 >= 0 && DateTime.UtcNow >= _naechsteFahrgastLesung)
                {
                    _naechsteFahrgastLesung = DateTime.UtcNow.AddMilliseconds(400);
                    try
                    {
                        var humans = _hook.Globals?.Humans;
                        // pass0 is used as an index into the global Humans array; an index beyond
                        // its length skips the read.
                        if (humans != null && pass0 < humans.Length)
                        {
                            var h = humans[pass0];
                            float soll = h.Ticket_Soll;
                            int startIdx = h.TicketIndex;
                            _fahrgastLesbar = true;
                            // The wish and payment are only buffered here; they are booked further
                            // down once pass0 turns negative, so one passenger is booked once,
                            // however many polls they stand at the driver.
                            _pendPass = pass0; _pendSoll = soll; // Zahlung folgt i.d.R. in den naechsten Takten
                            try { _pendGegeben = h.Ticket_Gegeben; } catch { }
                            // A price of (nearly) zero clears the buffered name and cents, which
                            // later leads to the time-ticket branch instead of a booking.
                            if (soll <= 0.001f) { _pendName = ""; _pendCent = 0; }
                            if (soll > 0.001f)
                            {
                                // Price converted to whole cents, rounding halves away from zero,
                                // e.g. 2.35 EUR becomes 235.
                                long soll100 = (long)Math.Round((double)(soll * 100f), MidpointRounding.AwayFromZero);
                                // TicketIndex zeigt auf den gewuenschten Posten; ohne Treffer: Preis im Satz suchen.
                                string wunsch = "";
                                // TicketIndex is tried both as a zero-based and as a one-based
                                // position (startIdx, then startIdx-1), and a tariff entry is
                                // accepted only if its price is within half a cent of Ticket_Soll;
                                // e.g. TicketIndex 3 checks _tarif[3], then _tarif[2].
                                foreach (int i in new[] { startIdx, startIdx - 1 })
                                    if (i >= 0 && i < _tarif.Count && Math.Abs(_tarif[i].Item2 - soll) < 0.005)
                                    { wunsch = _tarif[i].Item1; break; }
                                // Fallback: the first tariff entry with the same price wins, so
                                // with duplicate prices the earlier entry's name is used.
                                if (wunsch.Length == 0)
                                    foreach (var (n, p, f) in _tarif)
                                        if (Math.Abs(p - soll) < 0.005)
                                        { wunsch = n; break; }
                                // No tariff entry matches the price, so a generic name is used;
                                // the price still comes from Ticket_Soll.
                                if (wunsch.Length == 0) wunsch = "Fahrschein";
                                // Only reports when the wish differs from the one already shown,
                                // because this block repeats every 400 ms for the same passenger.
                                if (_verkaufName != wunsch || _verkaufCent != soll100)
                                    Melden($"Fahrkarte: Fahrgast {pass0} will '{wunsch}' fuer {soll100 / 100.0:0.00} EUR " +
                                           $"(Ticket_Soll={soll:0.00}, TicketIndex={startIdx}, Tarifposten={_tarif.Count}).");
                                _verkaufName = wunsch; _verkaufCent = soll100;
                                // The price display expires after SpawnWarteSek seconds unless it
                                // is cleared earlier when the passenger leaves.
                                _verkaufBis = DateTime.UtcNow.AddSeconds(SpawnWarteSek);
                                _pendName = wunsch; _pendCent = soll100;
                            }
                        }
                    }
                    catch (Exception ex) { _fahrgastFehler = ex.GetType().Name; }
                }
                // Kein Fahrgast mehr: Preisanzeige loeschen
                if ((pass0 < 0 && _verkaufBis > DateTime.MinValue))
                {
                    // With no passenger at the driver, the price display is cleared at once
                    // instead of waiting for _verkaufBis to run out.
                    _verkaufBis = DateTime.MinValue;
                    _verkaufName = "";
                    _verkaufCent = 0;
                }
                // Fahrgast weg: gepufferten Kauf buchen
                if (pass0 < 0 && _pendPass >= 0)
                {
                    // A buffered wish is booked only if it has a price and the passenger gave
                    // something; e.g. 235 cents with 2.50 given is booked, while 235 cents with 0
                    // given falls to the last branch.
                    if (_pendCent > 0 && _pendGegeben > 0.001f)
                    {
                        // The passenger path claims the cash source, which also makes the
                        // vehicle-variable path below stop booking, since it only books while
                        // _kassenQuelle equals its own variable name.
                        if (_kassenQuelle != "Fahrgast")
                        {
                            _kassenQuelle = "Fahrgast";
                            Melden("Fahrkarte: ab jetzt bucht der FAHRGAST (Ticket_Soll/Ticket_Gegeben) - " +
                                   "die Fahrzeugvariablen buchen nicht mit.");
                        }
                        // The cents are added atomically via Interlocked.
                        Interlocked.Add(ref _kasseCent, _pendCent);
                        _kasseFahrscheine++;
                        Melden($"Fahrkarte: {_pendName} {_pendCent / 100.0:0.00} EUR eingenommen " +
                               $"(gegeben {_pendGegeben:0.00}, offen: {KasseCent / 100.0:0.00} EUR " +
                               $"aus {_kasseFahrscheine} Fahrscheinen).");
                    }
                    else if (_pendSoll <= 0.001f)
                    {
                        // A zero price counts as travelling without a purchase; nothing is added
                        // to the cash box.
                        _ohneKauf++;
                        Melden($"Fahrkarte: Fahrgast {_pendPass} hatte eine Zeitkarte " +
                               $"(Ticket_Soll=0) - insgesamt {_ohneKauf}.");
                    }
                    else
                    {
                        Melden($"Fahrkarte: Fahrgast {_pendPass} wollte '{_pendName}' fuer " +
                               $"{_pendCent / 100.0:0.00} EUR, hat aber nichts gegeben " +
                               $"(Ticket_Gegeben={_pendGegeben:0.00}) - nichts gebucht.");
                    }
                    // Clearing the buffer here is what limits each passenger to a single booking.
                    _pendPass = -1; _pendName = ""; _pendCent = 0; _pendSoll = 0; _pendGegeben = 0;
                }
                // Remembered for the transition check on the next call.
                _ticketPassZuvor = pass0;

                // Variablen dieses Busses einmalig kartieren.
                if (!_ticketWacheGesucht)
                {
                    // The flag is set before the search, so the watch list is built once, from the
                    // first vehicle passed in, even if the search fails; nothing in this method
                    // resets it.
                    _ticketWacheGesucht = true;
                    try
                    {
                        // The varstring dictionary maps variable names to their indexes in the
                        // vehicle's PublicVars.
                        var vd = ((OmsiComplMapObj)me.RoadVehicle)?.VarStrings?.IndexDictionary;
                        if (vd != null)
                        {
                            // Each name in TicketVars found in the vehicle (case-insensitive) is
                            // added first with the booking flag true, in TicketVars order.
                            foreach (var expliziert in TicketVars)
                                foreach (var kv in vd)
                                    if (string.Equals(kv.Key, expliziert, StringComparison.OrdinalIgnoreCase))
                                    { _ticketWache.Add((kv.Value, kv.Key, true)); break; }
                            // Any other variable whose name contains "ticket" is added as
                            // observe-only (flag false), unless a variable of that name is already
                            // in the list.
                            foreach (var kv in vd)
                            {
                                string name = kv.Key ?? "";
                                if (name.IndexOf("ticket", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    bool schon = false;
                                    foreach (var w in _ticketWache)
                                        if (string.Equals(w.Item2, name, StringComparison.OrdinalIgnoreCase))
                                        { schon = true; break; }
                                    if (!schon) _ticketWache.Add((kv.Value, name, false));
                                }
                            }
                        }
                    }
                    catch { /* kein Varstring-Verzeichnis lesbar: nichts zu beobachten */ }
                    // Reports which watched variables may book and which are only observed, or
                    // that the bus has none of them.
                    Melden(_ticketWache.Count == 0
                        ? "Fahrkarte: dieser Bus fuehrt keine der beobachteten Variablen - von ihm kommt keine Verkaufsmeldung."
                        : "Fahrkarte: es buchen " + string.Join(", ", _ticketWache.Where(x => x.Item3).Select(x => x.Item2)) +
                          " - nur beobachtet werden " + string.Join(", ", _ticketWache.Where(x => !x.Item3).Select(x => x.Item2)));
                }
                if (_ticketWache.Count > 0)
                {
                    // PublicVars is fetched once per call and then indexed for each watched
                    // variable.
                    var publicVars = ((OmsiComplMapObjInst)me).PublicVars; // ein Roundtrip statt je Variable
                    foreach (var (index, name, expliziert) in _ticketWache)
                    {
                        float roh;
                        // An unreadable index is skipped for this call, and its previous value
                        // stays as it was.
                        try { roh = publicVars[index]; }
                        catch { continue; }

                        float neu = roh;
                        float zuvor;
                        // A variable seen for the first time gets -1 as its previous value;
                        // whether a value counts as a wish is decided by ZaehltAlsWunsch from the
                        // new value, the previous one and the first-read flag.
                        if (!_ticketZuvor.TryGetValue(name, out zuvor)) zuvor = -1f;
                        _ticketZuvor[name] = neu;
                        if (ZaehltAlsWunsch(neu, zuvor, _ticketErstLesung))
                        {
                            // The float value is rounded to a ticket number, and PostenAusNummer
                            // maps it to a tariff index, -1 meaning no matching entry.
                            int fahrscheinNr = (int)Math.Round((double)neu);
                            _ticketWuensche++;
                            int idx = PostenAusNummer(fahrscheinNr, _tarif.Count);
                            bool lesbar = idx >= 0;
                            // Message text: tariff name and price if the index is valid; otherwise
                            // whether the number is outside the tariff, the tariff was never read,
                            // or the number is 0 or negative.
                            string was = !lesbar
                                ? (fahrscheinNr > 0
                                    ? (_tarif.Count != 0
                                        ? $"Nummer ausserhalb des Satzes ({_tarif.Count} Posten)"
                                        : "Fahrscheinsatz der Karte nicht gelesen - Name und Preis unbekannt")
                                    : "kein Fahrschein")
                                : $"{_tarif[idx].Item1} fuer {_tarif[idx].Item2:0.00} EUR";
                            Melden($"Fahrkarte: {name}={fahrscheinNr} -> {was}");
                            // Kassieren: nur die erste buchende Variable zaehlt.
                            if (lesbar && expliziert && _tarif[idx].Item2 > 0)
                            {
                                // The first booking variable to sell claims the cash source; if
                                // the passenger path has already claimed it as "Fahrgast", no
                                // variable books any more.
                                if (_kassenQuelle.Length == 0)
                                {
                                    _kassenQuelle = name;
                                    Melden($"Fahrkarte: ab jetzt zaehlt {name} als Verkauf - die anderen beobachteten Variablen buchen nicht mit.");
                                }
                                if (_kassenQuelle == name)
                                {
                                    // Tariff price converted to cents, e.g. 1.80 EUR becomes 180.
                                    long cen = (long)Math.Round(_tarif[idx].Item2 * 100.0, MidpointRounding.AwayFromZero);
                                    Interlocked.Add(ref _kasseCent, cen);
                                    _kasseFahrscheine++;
                                    Melden($"Fahrkarte: {_tarif[idx].Item1} {cen / 100.0:0.00} EUR " +
                                           $"eingenommen (offen: {KasseCent / 100.0:0.00} EUR aus {_kasseFahrscheine} Fahrscheinen).");
                                    // Anzeige der letzten Buchung
                                    _verkaufName = _tarif[idx].Item1;
                                    _verkaufCent = cen;
                                    // The last booked item stays on the display for SpawnWarteSek
                                    // seconds.
                                    _verkaufBis = DateTime.UtcNow.AddSeconds(SpawnWarteSek);
                                }
                            }
                        }
                    }
                    // Erste Lesung erledigt: was der Bus beim Start schon fuehrt, ist kein Verkaufswunsch mehr.
                    _ticketErstLesung = false;
                }

                // Debug: Liste der Ticket_Items
                string itemInfo = "";
                // Diagnostics only: the first Ticket_Items entry is dumped through reflection
                // while a passenger is at the driver.
                int itemCount = 0;
                if (pass0 >= 0)
                {
                    try
                    {
                        var items = me.Ticket_Items;
                        itemCount = items != null ? items.Length : 0;
                        if (itemCount > 0)
                        {
                            object it0 = items[0];
                            // The field and property names of the item type are collected once and
                            // kept in _ticketFelder.
                            if (_ticketFelder.Length == 0)
                            {
                                var names = new List<string>();
                                foreach (var f in it0.GetType().GetFields()) names.Add(f.Name);
                                foreach (var p in it0.GetType().GetProperties()) names.Add(p.Name);
                                _ticketFelder = string.Join(",", names);
                            }
                            // je Feld Name=Inhalt, einzeln geschuetzt
                            var vals = new List<string>();
                            // Each field and property is read under its own guard, so one failing
                            // getter drops only that value.
                            foreach (var f in it0.GetType().GetFields())
                            {
                                try { vals.Add(f.Name + "=" + f.GetValue(it0)?.ToString()); } catch { }
                            }
                            foreach (var p in it0.GetType().GetProperties())
                            {
                                try { vals.Add(p.Name + "=" + p.GetValue(it0)?.ToString()); } catch { }
                            }
                            itemInfo = string.Join(" ", vals);
                            // The dump is cut to 300 characters plus an ellipsis to keep the
                            // diagnostic line short.
                            if (itemInfo.Length > 300) itemInfo = itemInfo.Substring(0, 300) + "…";
                        }
                    }
                    catch (Exception ex) { itemInfo = "Liste: " + ex.Message; }
                }

                // With no passenger, nothing given (or unreadable) and no service counted yet,
                // TicketDiag is set to an empty string.
                bool kostenlosLeer = pass0 < 0 && (float.IsNaN(gegeben) || Math.Abs(gegeben) < 0.001f) && _ticketVerkaeufe == 0;
                TicketDiag = !kostenlosLeer
                    ? $"Ticket[pass={(pass0 == int.MinValue ? "n/v" : pass0.ToString())} " +
                      $"bedient={_ticketVerkaeufe} " +
                      $"giveRoh={(float.IsNaN(gegeben) ? "n/v" : gegeben.ToString("0"))} " +
                      $"posten={itemCount} wuensche={_ticketWuensche} wache={_ticketWache.Count} " +
                      $"tarif={_tarif.Count} kasse={KasseCent / 100.0:0.00}EUR/{_kasseFahrscheine} " +
                      $"ohneKauf={_ohneKauf} unklar={_unklar}" +
                      (itemInfo.Length > 0 ? " | " + itemInfo : "") + "]"
                    : "";
            }
            catch (Exception ex) { TicketDiag = "Ticket[Fehler: " + ex.Message + "]"; }
        }

        /// <summary>
        /// Walks every car returned by Wagenkette: the current passenger count comes from the first
        /// car with a plausible Humans_Count, while seats are summed over all cars. Example: cars
        /// reporting 12 and 7 people and 40 and 35 seats give _cPaxNun 12, shown as "12+7", and
        /// _cPaxMax 75. PaxDiag is only filled when there is more than one car.
        /// </summary>
        private void FahrgaesteLesen(OmsiRoadVehicleInst me)
        {
            // Fahrgaeste und Sitzplaetze ueber alle Wagen des Zuges.
            int nun = -1, sitze = 0;
            string nunTeile = "", sitzTeile = "";
            bool sitzeOk = true; // nur wenn alle Wagen ihre Sitze liefern, gilt die Summe
            int wagen = 0;
            foreach (var m in Wagenkette(me))
            {
                wagen++;
                try
                {
                    float n = m.Humans_Count;
                    if (!float.IsNaN(n) && n >= 0 && n <= SprungMeter)
                    {
                        int ni = (int)Math.Round(n);
                        // Only the first car with a readable count sets nun; later cars appear
                        // only in nunTeile.
                        if (nun < 0) nun = ni;
                        nunTeile += (nunTeile.Length > 0 ? "+" : "") + ni;
                    }
                }
                catch { }
                try
                {
                    int so = m.RoadVehicle?.PassengerCabin?.Seats?.Count ?? 0;
                    // A car with no seats, more than 500 seats or an unreadable cabin makes
                    // _cPaxMax -1 for the whole train.
                    if (so <= 0 || so > 500) { sitzeOk = false; continue; }
                    sitze += so;
                    sitzTeile += (sitzTeile.Length > 0 ? "+" : "") + so;
                }
                catch { sitzeOk = false; }
            }
            // With no cars at all, both values fall back to -1.
            _cPaxNun = wagen > 0 ? nun : -1;
            _cPaxMax = sitzeOk && wagen > 0 ? sitze : -1;
            PaxDiag = wagen > 1
                ? $"Pax[nun={_cPaxNun}({nunTeile}) max={_cPaxMax}({sitzTeile}) wagen={wagen}]"
                : "";
        }

        // Entfernung zur naechsten Haltestelle in Metern, -1 wenn nicht lesbar.
        private static float HaltWeitMeter(OmsiRoadVehicleInst me)
        {
            // Returns -1 if the distance cannot be read, is NaN, is negative or is over 100 km.
            float d;
            try { d = me.AI_Scheduled_NextBusstopDist; } catch { return -1; }
            if (float.IsNaN(d) || d < 0 || d > 100000) return -1;
            return d;
        }
        private static string HaltWeitText(OmsiRoadVehicleInst me)
        {
            float d;
            try { d = me.AI_Scheduled_NextBusstopDist; } catch { return ""; }
            if (float.IsNaN(d) || d < 0 || d > 100000) return "";
            // 1234 m gives "1.2 km" (decimal separator from the current culture), and 347 m gives
            // "350 m" (tens rounded with Math.Round, so 345 gives "340 m" by rounding to even).
            return d >= 1000 ? (d / 1000f).ToString("0.0") + " km" : ((int)Math.Round(d / 10f) * 10).ToString() + " m";
        }
        private static string HaltZeitText(OmsiRoadVehicleInst me)
        {
            float sek;
            try { sek = me.AI_Scheduled_NextBusstopTime; } catch { return ""; }
            // The raw seconds value is passed to HaltZeitAus, which rejects invalid values.
            return HaltZeitAus(sek);
        }
        // Sekunden als Uhrzeit "hh:mm"; ungueltige Werte ergeben einen leeren Text.
        internal static string HaltZeitAus(float sek)
        {
            // Accepts up to 72 hours and folds the value into one day: 90000 s gives 3600 s, that
            // is "01:00".
            if (float.IsNaN(sek) || sek < 0 || sek >= 72 * 3600) return "";
            int tod = (int)Math.Round(sek) % 86400;
            return (tod / 3600).ToString("00") + ":" + (tod % 3600 / 60).ToString("00");
        }

        // Fahrplanname ohne Endung ".ttl".
        public static string FahrplanOhneEndung(string name)
        {
            // Null becomes empty, and the text is trimmed before the case-insensitive suffix
            // check, e.g. "Linie1.TTL " gives "Linie1".
            string n = (name ?? "").Trim();
            if (!n.EndsWith(".ttl", StringComparison.OrdinalIgnoreCase)) return n;
            return n.Substring(0, n.Length - 4);
        }

        // Umlaufname zum Kurs nachfuehren (Linie/Tour der OMSI-Zeitdaten merken).
        private void UmlaufNachfuehren(int linieIdx, int umlaufIdx)
        {
            // A negative tour index clears all cached and current names, so the next valid index
            // is read again from the timetable.
            if (umlaufIdx < 0) { _umlaufFuerLinie = _umlaufFuerTour = -1; _umlaufGelesen = _fahrplanGelesen = ""; _cUmlaufName = _cFahrplanName = ""; return; }
            // Same line and tour as last time with a known name: the cached names are reused
            // without touching the timetable manager.
            if (linieIdx == _umlaufFuerLinie && umlaufIdx == _umlaufFuerTour && _umlaufGelesen.Length > 0)
            {
                _cUmlaufName = _umlaufGelesen; _cFahrplanName = _fahrplanGelesen;
                return; // nichts neues: gemerkte Namen bleiben
            }
            int linien = -1, touren = -1;
            string tourName = "", lineName = "", was = "";
            try
            {
                // Line and tour counts are kept for UmlaufDiag even when the indexes are out of
                // range.
                var ttl = _hook.Globals.TimeTableManager.Lines;
                linien = ttl != null ? ttl.Length : -1;
                if (ttl != null && linieIdx >= 0 && linieIdx < ttl.Length)
                {
                    // Fahrplanname ohne .ttl
                    lineName = FahrplanOhneEndung(ttl[linieIdx].name);
                    var touren2 = ttl[linieIdx].tours;
                    touren = touren2 != null ? touren2.Length : -1;
                    // umlaufIdx is known to be non-negative here because of the early return at
                    // the start.
                    if (touren2 != null && umlaufIdx < touren2.Length) tourName = touren2[umlaufIdx].name ?? "";
                }
            }
            catch (Exception ex) { was = ex.GetType().Name; }
            // The next trip in the tour is only looked up for the diagnostic text.
            var naechste = NaechsteFahrtImUmlauf(-1);
            UmlaufDiag = $"Umlauf[linie={linieIdx} tour={umlaufIdx} linien={linien} touren={touren} eintrag={_cSchedTourEntry}->{EintragZeigtAuf} fahrt={_cSchedTrip} naechst={(naechste.Ok ? naechste.Eintrag : -1)}/{(naechste.Ok ? naechste.Trip : -1)}@{naechste.Abfahrt} name='{tourName}' fahrplan='{lineName}'" + (was.Length > 0 ? " fehler=" + was : "") + "]";
            // Only a non-empty tour name is cached; otherwise the display falls back to "Umlauf"
            // plus the index and _cFahrplanName keeps its previous value.
            if (tourName.Length > 0)
            {
                _umlaufFuerLinie = linieIdx; _umlaufFuerTour = umlaufIdx;
                _umlaufGelesen = tourName; _fahrplanGelesen = lineName;
                _cUmlaufName = tourName; _cFahrplanName = lineName;
            }
            else
            {
                // Name nicht lesbar: gemerkten Namen behalten, sonst zurueck auf Nummer.
                if (linieIdx == _umlaufFuerLinie && umlaufIdx == _umlaufFuerTour && _umlaufGelesen.Length > 0)
                    _cUmlaufName = _umlaufGelesen;
                else _cUmlaufName = "Umlauf " + umlaufIdx;
            }
        }

        // Umlauf fuers Paket: der Kurs, sonst der Umlaufname.
        internal static string UmlaufFuersPaket(string kurs, string umlaufName)
        {
            // A non-blank course wins, otherwise the trimmed tour name is used; both null gives an
            // empty string.
            string k = (kurs ?? "").Trim();
            if (k.Length > 0) return k;
            return (umlaufName ?? "").Trim();
        }

        /// <summary>
        /// True only if a hof with this name exists in the vehicle (case-insensitive, see
        /// LocalHofIndex).
        /// </summary>
        private static bool HofBekannt(OmsiRoadVehicleInst v, string name)
        {
            return LocalHofIndex(v, name) >= 0;
        }

        // Ziel ueber den Zieltext suchen: zuerst im angegebenen Hof, dann in allen anderen.
        private static (int Hof, int Idx, int Nummer) ZielUeberText(OmsiRoadVehicleInst v, string ziel, int zuerst)
        {
            // Blank text returns (-1, -1, 0), meaning not found.
            ziel = (ziel ?? "").Trim();
            if (ziel.Length == 0) return (-1, -1, 0);
            OmsiHOF[] hoefe = null;
            try { hoefe = v.RoadVehicle.Hoefe; } catch { }
            if (hoefe == null || hoefe.Length == 0) return (-1, -1, 0);
            // Pass 0 searches the preferred hof `zuerst`, and passes 1 to n search hof pass-1
            // while skipping `zuerst`, which is why there are Length+1 passes. With three hofs and
            // zuerst 1 the order is 1, 0, 2; with zuerst out of range all hofs are searched in
            // index order.
            for (int pass = 0; pass <= hoefe.Length; pass++)
            {
                int h = pass == 0 ? zuerst : pass - 1;
                if (h < 0 || h >= hoefe.Length) continue;
                if (pass > 0 && h == zuerst) continue;
                OmsiHOFTarget[] ziele = null;
                try { ziele = hoefe[h].Targets; } catch { }
                if (ziele == null) continue;
                for (int i = 0; i < ziele.Length; i++)
                {
                    OmsiHOFTarget t;
                    try { t = ziele[i]; } catch { continue; }
                    // A target matches on its name, its terminus text or any of its strings; the
                    // first match in search order is returned with its number.
                    if (TextGleich(t.name, ziel) || TextGleich(t.endstelle, ziel))
                        return (h, i, t.nummer);
                    string[] titel = null;
                    try { titel = t.strings; } catch { }
                    if (titel != null)
                        foreach (var x in titel) if (TextGleich(x, ziel)) return (h, i, t.nummer);
                }
            }
            return (-1, -1, 0);
        }

        private static bool TextGleich(string a, string b)
        {
            // Only a is trimmed here; ZielUeberText passes an already trimmed b.
            return a != null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
        }

        // Index des Hofs mit diesem Namen im eigenen Fahrzeug, -1 wenn nicht vorhanden.
        private static int LocalHofIndex(OmsiRoadVehicleInst v, string name)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(name)) return -1;
            try
            {
                var hoefe = v.RoadVehicle.Hoefe;
                if (hoefe != null)
                {
                    for (int i = 0; i < hoefe.Length; i++)
                    {
                        try
                        {
                            // Each entry is read under its own guard, so one unreadable hof does
                            // not end the search.
                            if (string.Equals(hoefe[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Pushes the avatar's desired schedule and destination signs into vehicle v. Flag bit 4
        /// selects a short path that only writes four rlbnd_ variables. Otherwise the AI schedule
        /// is set or cleared every 2 s, and the matrix target, line and IBIS values are written on
        /// change or every 1 s as keepalive.
        /// </summary>
        private void TriggerMatrix(Avatar a, OmsiRoadVehicleInst v, BusState s)
        {
            a.KiNachpruefen(v);
            // The matrix slots of the avatar are read once per avatar and then reused.
            if (a.MatIdx == null) a.MatIdx = AvatarMatrixPlaetze(v); // einmal einlesen reicht
            if ((s.Flags & 4u) != 0)
            {
                string sig = $"R|{s.MatTermIdx}|{s.MatLinieComplex}|{s.MatLinieSuffix}|{s.MatIbisRoute}";
                if (a.AppliedMatLine == sig) return;
                // The signature is stored before the writes, so a failed write is not retried
                // until one of the four values changes.
                a.AppliedMatLine = sig;
                try { v.SetVariable("rlbnd_ziel", s.MatTermIdx); } catch { }
                try { v.SetVariable("rlbnd_ln1", s.MatLinieComplex); } catch { }
                try { v.SetVariable("rlbnd_ln2", s.MatLinieSuffix); } catch { }
                try { v.SetVariable("rlbnd_ln3", s.MatIbisRoute); } catch { }
                return;
            }
            string linie = CleanMatrix(s.MatrixLinie ?? "");
            string hofName = s.HofName ?? "";
            bool hatKurs = s.SchedLine >= 0 && s.SchedTrip >= 0;
            // DienstWeg decides from AI state and whether a full course exists whether the
            // schedule is set, cleared or left alone.
            bool setzen = DienstWeg(a.IsAi, hatKurs) == Dienst.Setzen;
            if (a.IsAi && !setzen)
            {
                // kurz nach einem Zielwechsel settarget anstossen
                bool frisch = (DateTime.UtcNow - a.ZielPuls).TotalSeconds < 1.2;
                // For 1.2 s after a target change (ZielPuls, set further down) settarget is held
                // at 1, afterwards at 0.
                try { v.SetVariable("settarget", frisch ? 1f : 0f); } catch { }
            }
            if (setzen)
            {
                // Fingerprint of the course; any change in line, tour, entry, trip or start day
                // forces an immediate rewrite.
                string fp = $"{s.SchedLine}|{s.SchedTour}|{s.SchedTourEntry}|{s.SchedTrip}|{s.SchedStartDay}";
                bool anders = a.AppliedSched != fp;
                // Without a change the schedule is still rewritten every 2 s.
                if (anders || DateTime.UtcNow >= a.NextSchedRefresh)
                {
                    a.NextSchedRefresh = DateTime.UtcNow.AddSeconds(2);
                    try
                    {
                        v.AI_Scheduled_Line = s.SchedLine;
                        v.AI_Scheduled_Tour = s.SchedTour;
                        v.AI_Scheduled_TourEntry = s.SchedTourEntry;
                        v.AI_Scheduled_Trip = s.SchedTrip;
                        v.AI_Scheduled_StartDay = s.SchedStartDay;
                        v.AI_Scheduled_Info_Valid = true;
                        // NewTerminusSet is only raised when the course changed, not on the
                        // periodic rewrite.
                        if (anders) v.AI_Scheduled_NewTerminusSet = true; // nur bei geaendertem Kurs
                        // Stored only after all writes succeeded; the catch clears it so the next
                        // call treats the course as changed.
                        a.AppliedSched = fp;
                        SchedProbe = $"Sched[{a.Name} auf {a.BusLeaf} (KI={(a.IsAi ? 1 : 0)}): " +
                                     $"Linie={s.SchedLine} Tour={s.SchedTour} Trip={s.SchedTrip} GESETZT]";
                    }
                    catch (Exception ex) { a.AppliedSched = ""; SchedProbe = "Sched[" + a.Name + ": Setzen fehlgeschlagen: " + ex.GetBaseException().GetType().Name + "]"; }
                }
            }
            else if (DienstWeg(a.IsAi, hatKurs) == Dienst.Loeschen && DateTime.UtcNow >= a.NextSchedRefresh)
            {
                // Clearing the schedule is rate-limited to every 2 s as well.
                a.NextSchedRefresh = DateTime.UtcNow.AddSeconds(2);
                try { v.AI_Scheduled_Info_Valid = false; a.AppliedSched = ""; SchedProbe = "Sched[" + a.Name + ": fahrbarer Avatar - Dienst geloescht]"; }
                catch (Exception ex) { SchedProbe = "Sched[Loeschen fehlgeschlagen: " + ex.GetBaseException().GetType().Name + "]"; }
            }
            // Everything that affects the signs goes into one signature; any difference means the
            // target is searched again.
            string signatur = $"{hofName}|{linie}|{s.MatTermIdx}|{s.MatLinieComplex}|{s.MatLinieSuffix}|{s.MatIbisRoute}|{s.MatPlusRoute}|{s.MatrixTerm1}";
            bool anders2 = a.AppliedMatLine != signatur;
            bool frisch2 = DateTime.UtcNow >= a.NextMatKeepalive;
            // Nothing to do if the signature is unchanged and the 1 s keepalive is not yet due.
            if (!anders2 && !frisch2) return;
            a.NextMatKeepalive = DateTime.UtcNow.AddSeconds(1);
            // Ziel zuerst ueber den Zieltext suchen, sonst ueber den Hofnamen.
            if (anders2)
            {
                // Target state is reset before searching so a failed search leaves no stale hof or
                // index.
                a.ZielUeberName = false; a.ZielHof = -1; a.ZielIdx = -1;
                if (!string.IsNullOrWhiteSpace(s.MatrixTerm1))
                {
                    int suche0 = -1;
                    // The vehicle's current hof is searched first for the destination text.
                    try { suche0 = v.MyHOF; } catch { } // aktueller Hof zuerst
                    var (hof, zi, nr) = ZielUeberText(v, s.MatrixTerm1, suche0);
                    // ZielNummer is only updated when the text search succeeds.
                    if (hof >= 0) { a.ZielHof = hof; a.ZielIdx = zi; a.ZielUeberName = true; ZielNummer = nr; }
                }
                // Fallback: hof by name, with the driver's terminus index rounded to an int; if
                // the hof is unknown the index stays -1.
                if (a.ZielHof < 0) { a.ZielHof = LocalHofIndex(v, hofName); a.ZielIdx = a.ZielHof >= 0 ? (int)Math.Round(s.MatTermIdx) : -1; }
                a.ZielPuls = DateTime.UtcNow;
                if (a.ZielHof >= 0)
                {
                    // The vehicle is switched to the found hof before the target values are
                    // written.
                    try { v.MyHOF = a.ZielHof; } catch { }
                    MatSetz(a, v, AV.ZielAktuell, -1);
                    MatSetz(a, v, AV.MatrixZiel, -999);
                }
            }
            // The line text goes into the first field in MatLinieFaecher that accepts it; if none
            // does, MatLineWritable is cleared and this avatar never tries again.
            if (a.MatLineWritable)
            {
                string lineFach = null;
                Exception? lineFehler = null;
                // das erste beschreibbare Fach nehmen
                foreach (var n in MatLinieFaecher)
                {
                    try { v.SetStringVariable(n, linie); lineFach = n; break; }
                    catch (Exception ex) { lineFehler = ex; }
                }
                if (lineFach != null) MatrixWriteProbe = "MatrixLinie[" + a.BusLeaf + " ueber " + lineFach + "]";
                else
                {
                    a.MatLineWritable = false;
                    var b = (lineFehler ?? new Exception("kein Fach vorhanden")).GetBaseException();
                    MatrixWriteProbe = "MatrixLinie[" + a.BusLeaf + " nicht schreibbar (keines von " +
                                       string.Join("/", MatLinieFaecher) + "): " + b.GetType().Name + "]";
                }
            }
            if (a.IsAi)
            {
                // For AI buses a found target index goes into both the matrix and the AI target;
                // with no target and no schedule being set, both get 0.
                if (a.ZielIdx >= 0)
                {
                    MatSetz(a, v, AV.MatrixZiel, a.ZielIdx);
                    MatSetz(a, v, AV.AiZiel, a.ZielIdx);
                }
                else if (!setzen)
                {
                    MatSetz(a, v, AV.MatrixZiel, 0);
                    MatSetz(a, v, AV.AiZiel, 0);
                }
            }
            else
            {
                MatSetz(a, v, AV.IbisZiel, a.ZielIdx >= 0 ? a.ZielIdx : -1); // -1: nie 0 (erster Hof)
                MatSetz(a, v, AV.IbisComplex, s.MatLinieComplex);
                MatSetz(a, v, AV.IbisSuffix, s.MatLinieSuffix);
                MatSetz(a, v, AV.IbisRoute, s.MatIbisRoute);
                // The plus route is written only when it is marked valid and is not negative.
                if (s.PlusRouteGueltig && s.MatPlusRoute >= 0)
                    MatSetz(a, v, AV.IbisPlusRoute, s.MatPlusRoute);
                HamburgSchildern(a, v, linie);
            }
            // Diagnostics below are only rebuilt when the signature changed, not on keepalive
            // calls.
            if (!anders2) return;
            // Stored after the writes, so on this path a change is recorded once the signs have
            // been written.
            a.AppliedMatLine = signatur;
            int hofAngesetzt = a.ZielHof;
            string scheduled;
            try { scheduled = " AI_Line=" + v.AI_Scheduled_Line; }
            catch (Exception ex) { scheduled = " AI_Line=n/v(" + ex.GetType().Name + ")"; }
            try { scheduled += " AI_Ziel=" + v.AI_Scheduled_Target_Index; } catch { scheduled += " AI_Ziel=n/v"; }
            // HofProbe records how the target was found (by text, by local hof name, or not at
            // all) together with the scheduled line and AI target read back from the vehicle.
            HofProbe = "Hof['" + hofName + "' -> " + (hofAngesetzt < 0 ? "NICHT GEFUNDEN" :
                       a.ZielUeberName ? $"ueber Zieltext '{s.MatrixTerm1}' -> Hof {hofAngesetzt} Ziel#{a.ZielIdx} (Nr {ZielNummer})" : "lokal " + hofAngesetzt) +
                       ", Fahrer-Ziel#" + s.MatTermIdx.ToString("0") + " Text='" + s.MatrixTerm1 + "'" + scheduled + "]";
        }
    }
}
