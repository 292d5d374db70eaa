/*
 * Handles the company page's actions for duty assignments, loans, rename and description requests,
 * and admin decisions. Most handlers read the clicked item's id with Nummer(sender), await a
 * CompanyClient call and hand the resulting Antwort to NachAsync, sometimes with the tab to show
 * afterwards. DienstLaden is the long path: it looks up the assignment and its car in the cached
 * _stand and picks bus, map, departure, entry point and depot file through dialogs. It then
 * assigns the duty car, resolves the repaint, and launches either openOMSI or OMSI 2 before
 * showing a summary. Startzeit turns the assignment's day and the chosen departure into the
 * in-game clock time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;
using static DorviVex.Launcher.Services.Einstiege;
using static DorviVex.Launcher.Services.Busse;
using static DorviVex.Launcher.Services.Hoefe;
using Hof = DorviVex.Launcher.Services.Hoefe.Hof;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        /// <summary>
        /// Takes over a duty. The assignment is looked up only to send its car number; if it is
        /// missing from the cached state, car 0 and, without a loaded state, an empty user name are
        /// sent instead. The Leitstelle tab is shown afterwards.
        /// </summary>
        private async void DienstUebernehmen(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            Auftrag a = _stand?.Betrieb?.Auftraege?.FirstOrDefault(x => x.Id == id);
            Antwort ant = await CompanyClient.AuftragZuweisenAsync(id, _stand?.Nutzer ?? "",
                              a?.Fahrzeug ?? 0);
            await NachAsync(ant, ReiterLeitstelle);
        }

        /// <summary>
        /// Stops early at each cancelled dialog or failed start; nothing is launched until every
        /// question has been answered.
        /// </summary>
        private void DienstLaden(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            Auftrag a = _stand?.Betrieb?.Auftraege?.FirstOrDefault(x => x.Id == id);
            // An id that is not in the cached state does nothing, without any message.
            if (a == null) return;

            Wagen wagen = _stand?.Betrieb?.Wagen?.FirstOrDefault(w => w.Nummer == a.Fahrzeug);
            // Called even when no car is known; the result supplies the candidate buses and
            // whether they are substitutes for the car's own bus.
            WagenBusse wb = BusseFuerWagen(wagen);
            // With a known car but no usable bus, loading stops with a hint; without a car,
            // loading goes on with whatever buses were returned.
            if (wagen != null && wb.Busse.Count == 0)
            {
                MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Dienst laden"),
                    KeinErsatzText(wagen));
                return;
            }
            // The substitution note is built only for a known car served by a substitute bus, and
            // it is appended to the confirmation text below.
            string hinweis = wagen != null && wb.Ersatz ? ErsatzHinweis(wagen, wb.Busse[0]) : "";

            // Karten.Ersatz may return a different installed map; every later lookup uses that
            // map, while a.Karte is kept for the "(statt …)" note in the summaries.
            string karte = Karten.Ersatz(a.Karte);
            // A case-insensitive comparison, so a map name that differs only in letter case does
            // not count as replaced.
            bool karteErsetzt = !string.Equals(karte, a.Karte, System.StringComparison.OrdinalIgnoreCase);
            if (karteErsetzt)
                Protokoll.Schreiben("Dienst laden: Karte " + a.Karte + " fehlt - geladen wird " + karte);
            // The circulation is matched by exact name among those of the map and timetable; if
            // none matches, umlauf is null and the later steps fall back to the assignment's own
            // fields.
            Fahrplaene.Umlauf umlauf = Fahrplaene.Umlaeufe(karte, a.Ttl, a.Chrono)
                .FirstOrDefault(u => u.Name == a.Umlauf);

            // Die Abfahrten stehen im Dienst; fehlen sie dort, gelten die Fahrten des Umlaufs
            // in ihrer Reihenfolge.
            List<string> abfahrten = a.Fahrt.Length > 0
                ? a.Fahrt.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                           .Select(t => t.Trim()).ToList()
                : umlauf?.Einzelfahrten.Select(f => f.Von).ToList() ?? new List<string>();

            // Starts from the assignment's departure; it is kept only when no departure list could
            // be built.
            string abfahrt = a.Von;
            if (abfahrten.Count > 1)
            {
                // Vorbelegt wird die nächste Fahrt, die der Uhrzeit nach noch ansteht.
                string jetzt = DateTime.Now.ToString("HH:mm");
                // An ordinal string comparison follows time order for zero-padded "HH:mm" values.
                // Example: at 14:05 with 13:50, 14:20 and 15:10, the choice is 14:20; after 15:10,
                // it falls back to the first entry.
                string vorbelegt = abfahrten.FirstOrDefault(t => StringComparer.Ordinal.Compare(t, jetzt) >= 0)
                                   ?? abfahrten[0];
                // The dialog returns one value per field, or null when cancelled; [0] is the
                // selected departure.
                string wahl = MeldungsFenster.Wahl(Window.GetWindow(this), Sprache.T("Dienst laden"),
                    Sprache.T("Welche Fahrt aus Umlauf {0} fährst du?", a.Umlauf),
                    new (string Label, System.Collections.IList Auswahl, object Wert)[]
                    {
                        (Sprache.T("Fahrt ab"), abfahrten, vorbelegt)
                    })?[0] as string;
                // Abbrechen heißt: OMSI startet gar nicht erst.
                if (wahl == null) return;
                // Only reached when more than one departure exists; a single entry is taken
                // without asking.
                abfahrt = wahl;
            }
            else if (abfahrten.Count == 1)
            {
                abfahrt = abfahrten[0];
            }

            // Starts three minutes before the chosen departure, not the assignment's first one.
            DateTime start = Startzeit(a, abfahrt);
            // Matches the chosen departure against the circulation's trips with GleicheUhrzeit, so
            // that trip's start place and gate number steer the entry suggestion.
            Fahrplaene.Einzelfahrt einzelfahrt = umlauf?.Einzelfahrten
                .FirstOrDefault(f => Fahrplaene.GleicheUhrzeit(f.Von, abfahrt));
            // Without a matching trip, the assignment's own start place is used and the gate
            // number stays empty.
            string standort = einzelfahrt?.Start ?? a.Start;
            string gateNr = einzelfahrt?.StartNr ?? "";
            List<Einstieg> einstiege = Einstiege.Liste(karte);
            List<Bus> passende = wb.Busse;
            // Depot files are listed from the first candidate bus's folder, else from the car's
            // stored bus folder; if neither exists, the empty folder is passed.
            string omsiOrdner = passende.FirstOrDefault()?.Ordner ?? wagen?.Busordner ?? "";
            List<Hof> hoefe = Hoefe.Liste(omsiOrdner);

            string ziel = a.Fahrzeug > 0
                ? Sprache.T("Wagen {0}", a.Fahrzeug) + (wagen != null && wagen.Kennzeichen.Length > 0 ? " · " + wagen.Kennzeichen : "")
                : Sprache.T("ohne eingeteilten Wagen");
            // Decides between the openOMSI and OMSI 2 launch paths further down, and also the
            // wording of the confirmation.
            bool gestartet = OpenOmsiStart.Gewaehlt;
            string zeit = start.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"));
            string bestaetigung = (gestartet ? Sprache.T("openOMSI starten und auf {0}, {1} Uhr stellen?", KarteKlar(karte), zeit) : Sprache.T("OMSI 2 starten und auf {0}, {1} Uhr stellen?", KarteKlar(karte), zeit))
                                  + "\n" + ziel
                                  + (hinweis.Length > 0 ? "\n\n" + hinweis : "");
            // Alle Fragen an einem Stück.
            object[] antworten = MeldungsFenster.Wahl(Window.GetWindow(this),
                Sprache.T("Dienst laden"), bestaetigung,
                new (string Label, System.Collections.IList Auswahl, object Wert)[]
                {
                    // Der Einstieg aus dem Dienst gilt nur für dessen erste Fahrt; sonst wird
                    // einer passend zur Fahrt vorgeschlagen.
                    (Sprache.T("Ausgangsposition"), einstiege,
                     (Fahrplaene.GleicheUhrzeit(abfahrt, abfahrten.FirstOrDefault() ?? abfahrt)
                         ? Einstiege.Aus(einstiege, a.Einstieg) : null)
                         ?? Einstiege.Vorschlag(einstiege, karte, gateNr, standort)),
                    (Sprache.T("Bus"), (System.Collections.IList)(passende.Count > 1 ? passende : new List<Bus>()), null),
                    (Sprache.T("Hof-Datei"), hoefe, Hoefe.PassendZu(hoefe, KarteKlar(karte))),
                });
            // Null means the combined dialog was cancelled; by then the departure choice has
            // already been made, but nothing is launched.
            if (antworten == null) return;

            // The answers come in field order: entry point, bus, depot file. A field left empty
            // yields null here.
            Einstieg einstieg = antworten[0] as Einstieg;
            // Gibt es nur einen passenden Bus, wird nicht gefragt.
            Bus bus = antworten[1] as Bus ?? (passende.Count == 1 ? passende[0] : null);
            // Without a chosen depot file, an empty name is passed to the launcher.
            Hof hof = antworten[2] as Hof;
            // Builds a backslash path relative to the OMSI folder, e.g. folder "MAN_SD" and file
            // "SD200.bus" give "vehicles\MAN_SD\SD200.bus"; with no bus it stays empty.
            string busDatei = bus == null ? "" : "vehicles\\" + bus.Ordner + "\\" + bus.Datei;

            // Den Dienstwagen auf den gewählten Bus stellen.
            if (wagen != null && bus != null)
                DienstwagenAblegen(wagen, bus, a.Umlauf);

            // Das Repaint des zugewiesenen Wagens.
            int colorscheme = 0;
            // A blank repaint leaves colorscheme at 0.
            if (wagen != null && wagen.Repaint.Trim().Length > 0)
            {
                // Looks the repaint up in the bus actually being started, so a substitute bus is
                // searched instead of the car's stored one.
                string jetztOrdner = bus?.Ordner ?? wagen.Busordner;
                string jetztDatei = bus?.Datei ?? wagen.Busdatei;
                // A negative result means the bus does not know the repaint.
                colorscheme = Repaints.Nummer(jetztOrdner, jetztDatei, wagen.Repaint);
                Protokoll.Schreiben($"Dienst laden: Repaint \"{wagen.Repaint}\" in {jetztOrdner}\\{jetztDatei} -> Colorscheme {colorscheme}");
                // The warning is given only when the car's own bus is used; with a substitute bus,
                // a missing repaint passes silently.
                if (colorscheme < 0 && !wb.Ersatz)
                    Melden(Sprache.T("Das Repaint „{0}“ kennt dieser Bus nicht - er startet im Standardlack.", wagen.Repaint), false);
            }

            // Der Umlauf wird unter der Fahrt gestartet, auf deren Abfahrt der Dienst die
            // Uhr stellt.
            OmsiStart.Fahrtwahl fahrt = null;
            // A trip preselection needs a circulation, a timetable name and a departure; otherwise
            // fahrt stays null and the game starts without one.
            if (umlauf != null && a.Ttl.Length > 0 && abfahrt.Length > 0)
            {
                // The index is the trip's position within the circulation, e.g. trips at 06:10,
                // 07:40 and 09:10 with departure 07:40 give index 1; no match means no
                // preselection.
                int index = umlauf.Einzelfahrten.FindIndex(f => Fahrplaene.GleicheUhrzeit(f.Von, abfahrt));
                if (index >= 0)
                {
                    // Strips a trailing ".ttl" regardless of case, so "Linie5.TTL" becomes
                    // "Linie5".
                    string fahrplan = a.Ttl.EndsWith(".ttl", System.StringComparison.OrdinalIgnoreCase)
                        ? a.Ttl.Substring(0, a.Ttl.Length - 4) : a.Ttl;
                    // An assignment day that does not parse falls back to the start time, which
                    // also carries the clock time.
                    System.DateTime tag = System.DateTime.TryParseExact(a.Tag, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out System.DateTime t) ? t : start;
                    fahrt = new OmsiStart.Fahrtwahl(fahrplan, a.Umlauf, index, tag);
                    Protokoll.Schreiben($"Dienst laden: Fahrplan {fahrplan}, Umlauf {a.Umlauf}," +
                                        $" Eintrag {index} (ab {abfahrt})");
                }
            }

            // Built the same way as busDatei, and only when the bus has a trailer; it is passed to
            // the OMSI 2 launch alone.
            string anhaengerDatei = bus != null && bus.Anhaenger.Length > 0
                ? "vehicles\\" + bus.Ordner + "\\" + bus.Anhaenger : "";
            // A shared bus line for both summaries, e.g. "Bus:  …  (Ersatz für Wagen 12)" when a
            // substitute serves car 12.
            string busInfo = bus == null ? ""
                : Sprache.T("Bus:") + "  " + bus.Anzeige +
                  (wb.Ersatz ? "  " + Sprache.T("(Ersatz für Wagen {0})", a.Fahrzeug) : "") + "\n";
            if (gestartet)
            {
                // This path receives neither the trailer nor the car's plate and number; those go
                // only to the OMSI 2 launch.
                OmsiStart.Ergebnis erg = OpenOmsiStart.Starten(karte, start, einstieg,
                    busDatei, hof?.Name ?? "", colorscheme, fahrt);
                // Verbunden wird nur nach einem gelungenen Start.
                if (!erg.Ok)
                {
                    Melden(Sprache.T("openOMSI ließ sich nicht starten: {0}", erg.Fehler), false);
                    return;
                }
                // Runs only after a successful start, as the comment above states for this path.
                MultiplayerSeite.NachDemStartVerbinden();

                MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Dienst laden"),
                    Sprache.T("openOMSI startet mit dem Dienst - Fahrplan, Umlauf und Fahrt stehen schon:")
                    + "\n\n"
                    + Sprache.T("Karte:") + "  " + KarteKlar(karte) +
                    (karteErsetzt ? "  " + Sprache.T("(statt {0} - hier nicht installiert)", KarteKlar(a.Karte)) : "") + "\n"
                    + Sprache.T("Datum:") + "  " + start.ToString("dddd, dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) + "\n"
                    + Sprache.T("Uhrzeit:") + "  " + start.ToString("HH:mm") + " " + Sprache.T("(drei Minuten vor Abfahrt)") + "\n"
                    + Sprache.T("Fahrplan:") + "  " + (a.Ttl.Length > 0 ? a.Ttl : "–") + "\n"
                    + Sprache.T("Umlauf:") + "  " + a.Umlauf + (abfahrt.Length > 0 ? Sprache.T(", Fahrt ab {0}", abfahrt) : "") + "\n"
                    + busInfo
                    + (a.Fahrzeug > 0 ? Sprache.T("Wagen:") + "  " + a.Fahrzeug + "\n" : "")
                    + "\n"
                    + Sprache.T("Mit openOMSI bist du verbunden und auf der Livekarte zu sehen, die Busse der anderen zeigt openOMSI aber nicht. Die Fahrt zählt für den Betrieb und verschleißt den eingeteilten Wagen."));
            }
            else
            {
                // Passes the car number formatted with the invariant culture and the plate;
                // without a car, both stay empty.
                var erg = OmsiStart.Starten(karte, start, einstieg, busDatei,
                    hof?.Name ?? "", colorscheme, fahrt, anhaengerDatei,
                    wagen?.Kennzeichen ?? "", wagen != null ? wagen.Nummer.ToString(CultureInfo.InvariantCulture) : "");
                if (!erg.Ok)
                {
                    Melden(Sprache.T("OMSI ließ sich nicht starten: {0}", erg.Fehler), false);
                    return;
                }
                MultiplayerSeite.NachDemStartVerbinden();
                // When the launcher prepared a named situation, the assignment id is saved under
                // "dienst_situation"; without a situation, nothing is saved.
                if (erg.Situation.Length > 0)
                    JalbeRo.Settings.Save(new Dictionary<string, string> { ["dienst_situation"] = a.Id.ToString(CultureInfo.InvariantCulture) });

                // The wording depends on whether a situation exists: with one, the player is told
                // which entry to load; without, the menu's last situation is described.
                MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Dienst laden"),
                    (erg.Situation.Length > 0
                     ? Sprache.T("OMSI 2 startet. Wähle im Menü unter „Situation laden“ den Eintrag „{0}“ - damit stehen Bus und Ausgangsposition schon:", erg.Situation)
                     : Sprache.T("OMSI 2 startet. Im Menü steht die letzte Situation schon auf:"))
                    + "\n\n"
                    + Sprache.T("Karte:") + "  " + KarteKlar(karte) +
                    (karteErsetzt ? "  " + Sprache.T("(statt {0} - hier nicht installiert)", KarteKlar(a.Karte)) : "") + "\n"
                    + Sprache.T("Datum:") + "  " + start.ToString("dddd, dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")) + "\n"
                    + Sprache.T("Uhrzeit:") + "  " + start.ToString("HH:mm") + " " + Sprache.T("(drei Minuten vor Abfahrt)") + "\n"
                    + (einstieg != null ? Sprache.T("Standort:") + "  " + einstieg.Name + "\n" : "")
                    + busInfo
                    + (hof != null ? Sprache.T("Hof-Datei:") + "  " + hof.Name + "\n" : "")
                    + "\n"
                    + Sprache.T("Im Spiel wählst du noch:") + "\n"
                    + Sprache.T("Fahrplan:") + "  " + (a.Ttl.Length > 0 ? a.Ttl : "–") + "\n"
                    + Sprache.T("Umlauf:") + "  " + a.Umlauf + (abfahrt.Length > 0 ? Sprache.T(", Fahrt ab {0}", abfahrt) : "") + "\n"
                    + (a.Fahrzeug > 0 ? Sprache.T("Wagen:") + "  " + a.Fahrzeug + "\n" : "")
                    + "\n"
                    + Sprache.T("Gebucht wird die Fahrt anschließend über den Umlaufnamen; nur dann zählt sie für diesen Dienst und verschleißt den eingeteilten Wagen."));
            }
        }

        /// <summary>
        /// Shorthand that uses the assignment's own departure.
        /// </summary>
        private static System.DateTime Startzeit(Auftrag a) => Startzeit(a, a.Von);

        /// <summary>Die Startzeit für die Fahrt, die der Mitspieler fahren will.</summary>
        internal static System.DateTime Startzeit(Auftrag a, string abfahrt)
        {
            // A day that does not parse in "yyyy-MM-dd" falls back to today at midnight.
            DateTime tag = DateTime.TryParseExact(a.Tag, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : DateTime.Today;
            // Start 3 Minuten vor der Abfahrt.
            int minuten = Fahrplaene.Minuten(abfahrt);
            // Example: departure "07:40" gives 460 minutes, so the start is 457 minutes, 07:37, on
            // that day. A negative value from Minuten means no usable time, and midnight of the
            // day is returned instead.
            return minuten < 0 ? tag : tag.AddMinutes(minuten - 3);
        }
        // --- Finanzen: Kredit, Beschreibung, Umbenennen ---------------------

        /// <summary>Restschuld aus der Kasse begleichen.</summary>
        private async void KreditTilgen(object sender, RoutedEventArgs e)
        {
            // Without a current loan id, the click is ignored.
            if (_kreditId == 0) return;
            if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("Restschuld von {0} jetzt aus der Kasse begleichen?", Geld(_kreditRest)))) return;
            Antwort antwort = await CompanyClient.KreditTilgenAsync(_kreditId);
            await NachAsync(antwort, ReiterFinanzen);
        }

        private async void KreditAufnehmen(object sender, RoutedEventArgs e)
        {
            // Normalises German input: "4.250,00 €" becomes "4250.00". Every dot counts as a
            // thousands separator, so "12.5" is read as 125.
            string text = FeldKredit.Text.Trim().Replace("€", "").Replace(".", "")
                          .Replace(" ", "").Replace(",", ".");
            // Deutsch trennt Euro und Cent mit Komma; "4250,00" lesen wir wie "4250.00".
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal euro)
                || euro <= 0)
            {
                Melden(Sprache.T("Trag zuerst einen Betrag in Euro ein."), false);
                return;
            }
            // Index 1 gives 24 weeks, index 2 gives 52; any other index, including none selected
            // (-1), gives 12.
            int wochen = FeldLaufzeit.SelectedIndex switch { 1 => 24, 2 => 52, _ => 12 };
            // The cast cuts off fractions of a cent, e.g. 10.005 € gives 1000.5, which becomes
            // 1000 cents.
            long cent = (long)(euro * 100m);
            if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("{0} über {1} Wochen aufnehmen?", Geld(cent), wochen))) return;
            Antwort antwort = await CompanyClient.KreditAsync(cent, wochen);
            // The amount field is cleared only after a successful request, so a rejected amount
            // stays visible for correction.
            if (antwort.Ok) FeldKredit.Clear();
            await NachAsync(antwort, ReiterFinanzen);
        }

        /// <summary>
        /// Approves a description request; the reason is sent empty.
        /// </summary>
        private async void AdminBeschreibung(object sender, RoutedEventArgs e)
        { Antwort a = await CompanyClient.AdminEntscheidAsync(Nummer(sender), "beschreibung", ""); await NachAsync(a); }

        /// <summary>
        /// Eingabe returns null on cancel, which aborts. An empty reason is still sent.
        /// </summary>
        private async void AdminBeschreibungAblehnen(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            string grund = Eingabe(Sprache.T("Warum wird die Beschreibung abgelehnt?"), "");
            if (grund == null) return;
            Antwort a = await CompanyClient.AdminEntscheidAsync(id, "beschreibung-ablehnen", grund);
            await NachAsync(a);
        }

        /// <summary>
        /// Approves a rename request with an empty reason.
        /// </summary>
        private async void AdminUmbenennen(object sender, RoutedEventArgs e)
        { Antwort a = await CompanyClient.AdminEntscheidAsync(Nummer(sender), "umbenennen", ""); await NachAsync(a); }

        /// <summary>
        /// The same pattern as rejecting a description, with its own decision key.
        /// </summary>
        private async void AdminUmbenennungAblehnen(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            string grund = Eingabe(Sprache.T("Warum wird die Umbenennung abgelehnt?"), "");
            if (grund == null) return;
            Antwort a = await CompanyClient.AdminEntscheidAsync(id, "umbenennung-ablehnen", grund);
            await NachAsync(a);
        }

        private async void Umbenennen(object sender, RoutedEventArgs e)
        {
            // Nothing happens until a company is loaded.
            Betrieb b = _stand?.Betrieb;
            if (b == null) return;

            // Eine beantragte Namensänderung wird zurückgezogen, solange sie noch offen ist.
            if (b.Umbenennung != null)
            {
                // While a rename is pending, the same button withdraws it without any prompt.
                Antwort rueckgaengig0 = await CompanyClient.UmbenennungZurueckAsync();
                await NachAsync(rueckgaengig0);
                return;
            }

            // The length limits in the prompt are not checked here; the inputs are only trimmed
            // before sending.
            string name = Eingabe(Sprache.T("Neuer Name des Betriebs (3 bis 48 Zeichen)"), b.Name);
            if (name == null) return;
            string kuerzel = Eingabe(Sprache.T("Neues Kürzel (2 bis 5 Zeichen)"), b.Kuerzel);
            if (kuerzel == null) return;
            // The preview shows the abbreviation in upper case, while the request below sends it
            // trimmed but in its typed case.
            if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("Umbenennung in „{0} · {1}“ beantragen? Sie gilt erst, wenn der Admin sie freigibt.", kuerzel.Trim().ToUpperInvariant(), name.Trim()))) return;
            Antwort antwort = await CompanyClient.UmbenennenAsync(name.Trim(), kuerzel.Trim());
            await NachAsync(antwort);
        }

        /// <summary>Beschreibung ändern: erst wenn der Admin sie freigibt, löst sie die alte ab.</summary>
        private async void BeschreibungAendern(object sender, RoutedEventArgs e)
        {
            Betrieb b = _stand?.Betrieb;
            if (b == null) return;
            // The field is prefilled with the pending description first, then the current one,
            // then empty.
            string text = Eingabe(Sprache.T("Beschreibung des Betriebs (bis 600 Zeichen) – steht nach Freigabe durch den Admin auf der Betriebsseite der Website"),
                b.BeschreibungNeu?.Text ?? b.Beschreibung ?? "");
            if (text == null) return;
            Antwort antwort = await CompanyClient.BeschreibungAsync(text.Trim());
            // The notice appears only for a non-empty text that differs from the current
            // description; clearing the text, or resending it unchanged, gives no notice.
            if (antwort.Ok && text.Trim().Length > 0 && text.Trim() != (b.Beschreibung ?? ""))
                Melden(Sprache.T("Die Beschreibung liegt bei der Prüfung."), true);
            await NachAsync(antwort);
        }

        // --- Admin-Werkzeuge -------------------------------------------------

        private async void AdminGenehmigen(object sender, RoutedEventArgs e)
        { Antwort a = await CompanyClient.AdminEntscheidAsync(Nummer(sender), "genehmigen", ""); await NachAsync(a); }

        /// <summary>
        /// Rejects an application; cancelling the reason prompt sends nothing, and an empty reason
        /// is still sent.
        /// </summary>
        private async void AdminAblehnen(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            string grund = Eingabe(Sprache.T("Warum wird der Antrag abgelehnt?"), "");
            if (grund == null) return;
            Antwort a = await CompanyClient.AdminEntscheidAsync(id, "ablehnen", grund);
            await NachAsync(a);
        }
    }
}
