/*
 * Fills the detail sheet of one company from a single Betrieb snapshot, and it can be called again
 * on the same page to refresh it. It first works out the viewer's role and the rights that follow
 * from it, then fills the header, the key figures, members, fleet, areas, duty forms, bookings and
 * credit in turn. Selections in the driver, vehicle and used-vehicle fields are remembered and put
 * back across rebuilds. Slower data is reloaded in the background at most once a minute, using the
 * timestamp in _verhaltenZuletzt. Several fields (_meldungen, _wagenGrund, _buchungen, _kreditId,
 * _kreditRest, _darfVerwalten) are left set for the other handlers on this page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DorviVex.Launcher.Services.CompanyClient;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.Http.Json;
using DorviVex.Launcher.Services;
using System.Text.Json;

namespace DorviVex.Launcher.Views;
public partial class CompanySeite : UserControl
{
        /// <summary>Das eine aufgeklappte Detailblatt eines Betriebs.</summary>
        private void BetriebZeigen(Betrieb b)
        {
                // Every list from the snapshot may be null, so each one falls back to an empty
                // list and the code below never has to check for null.
                List<Mitglied> mitglieder = b.Mitglieder ?? new();
                List<Gebiet> gebiete = b.Gebiete ?? new();
                List<Wagen> wagen = b.Wagen ?? new();
                List<Auftrag> auftraege = b.Auftraege ?? new();
                List<Kredit> kredite = b.Kredite ?? new();
                // With no state loaded, the user name is empty, so no member matches and the role
                // falls back to "fahrer" in the next line.
                string ich = _stand?.Nutzer ?? "";
                // Matching a member here uses exact string equality, while the owner check below
                // ignores case.
                string rolle = mitglieder.FirstOrDefault(x => x.Name == ich)?.Rolle ?? "fahrer";
                bool binInhaber = string.Equals(b.Inhaber, ich, StringComparison.OrdinalIgnoreCase);
                // zugang is ANDed into every right below, so when DarfAendern is not true, all
                // editing controls stay hidden whatever the role.
                bool zugang = _stand?.DarfAendern == true;
                // verwalten = Mitglieder einladen, Betriebsdaten ändern
                bool darfVerwalten = Recht(b, rolle, binInhaber, "verwalten", binInhaber || rolle == "dispo") && zugang;
                // dienste = Dienste planen
                bool darfDienste = Recht(b, rolle, binInhaber, "dienste", binInhaber || rolle == "dispo") && zugang;
                // fuhrpark = Fahrzeuge beschaffen/stellen
                bool darfFuhrpark = Recht(b, rolle, binInhaber, "fuhrpark", binInhaber || rolle == "dispo") && zugang;
                // ausbau = Hof bauen/Betrieb ausbauen
                bool darfAusbau = Recht(b, rolle, binInhaber, "ausbau", binInhaber || rolle == "dispo") && zugang;
                // The fifth argument is true for the owner or the "dispo" role. The care right
                // further down also accepts "werkstatt" and is granted if any one of repairing,
                // washing or fuelling is allowed.
                bool darfVerwaltung = Recht(b, rolle, binInhaber, "verwaltung", binInhaber || rolle == "dispo") && zugang;
                bool darfPflegen = zugang && (Recht(b, rolle, binInhaber, "reparieren", binInhaber || rolle == "dispo" || rolle == "werkstatt")
                        || Recht(b, rolle, binInhaber, "waschen", binInhaber || rolle == "dispo" || rolle == "werkstatt")
                        || Recht(b, rolle, binInhaber, "tanken", binInhaber || rolle == "dispo" || rolle == "werkstatt"));
                // A company counts as blocked only when its status is exactly "gesperrt". That
                // switches the stripe and header to the red brush and shows the block reason in
                // the subtitle.
                bool gesperrt = b.Status == "gesperrt";
                StreifenBetrieb.Background = B(gesperrt ? "CoRot" : "Accent");
                TxtBetriebKopf.Foreground = B(gesperrt ? "CoRot" : "Accent");
                // The header reads "Kürzel · Name", or just the name when there is no short code.
                TxtBetriebKopf.Text = (b.Kuerzel.Length > 0 ? b.Kuerzel + " · " : "") + b.Name;
                int hoefe = gebiete.Count(g => g.Hof);
                // The approval date uses Entschieden and falls back to Gegruendet when that is
                // empty. Depots are the areas flagged Hof, counted among all areas.
                TxtBetriebUnten.Text = gesperrt
                        ? Sprache.T("gesperrt: {0}", b.Grund.Length > 0 ? b.Grund : Sprache.T("ohne Angabe"))
                        : Sprache.T("genehmigt am {0} · {1} · {2}", Datum(b.Entschieden.Length > 0 ? b.Entschieden : b.Gegruendet),
                                Zahlwort(hoefe, Sprache.T("Betriebshof"), Sprache.T("Betriebshöfe")), Zahlwort(gebiete.Count, Sprache.T("Fahrtgebiet"), Sprache.T("Fahrtgebiete")));
                // A pending rename turns the same button into a withdraw action, and the pending
                // short code and name are added to the subtitle.
                if (b.Umbenennung is { } umb)
                {
                        TxtBetriebUnten.Text += Sprache.T(" · Umbenennung in „{0} · {1}“ wartet auf den Admin", umb.Kuerzel, umb.Name);
                        KnopfUmbenennen.Content = Sprache.T("Umbenennung zurückziehen");
                }
                else KnopfUmbenennen.Content = Sprache.T("Umbenennen");
                if (b.BeschreibungNeu is not null)
                        TxtBetriebUnten.Text += Sprache.T(" · neue Beschreibung wartet auf den Admin");
                // One assignment sets the visibility of both the rename and the description
                // buttons: only the owner, with access, on a company that is not blocked.
                KnopfUmbenennen.Visibility = KnopfBeschreibung.Visibility = binInhaber && zugang && !gesperrt ? Visibility.Visible : Visibility.Collapsed;
                KnopfWerbend.Content = b.Werbend ? Sprache.T("Sucht Leute: an") : Sprache.T("Sucht Leute: aus");
                KnopfWerbend.Visibility = darfVerwalten ? Visibility.Visible : Visibility.Collapsed;
                KnopfAustreten.Visibility = zugang ? Visibility.Visible : Visibility.Collapsed;

                // Dates are compared as yyyy-MM-dd strings with an ordinal comparison. These
                // strings sort in calendar order, so orders from earlier days that were not driven
                // also count as today's.
                string heute = DateTime.Today.ToString("yyyy-MM-dd");
                var heutige = auftraege.Where(a => a.Status != "gefahren" && string.Compare(a.Tag, heute, StringComparison.Ordinal) <= 0).ToList();
                // A vehicle counts as ready only if it is neither in service nor in the workshop
                // and has condition of at least 35 and fuel of at least 10. A vehicle at condition
                // 34 is left out.
                int frei = wagen.Count(w => !ImEinsatz(w) && !InWerkstatt(w) && w.Zustand >= 35 && w.Tank >= 10);
                // Unstaffed means an empty driver name across all orders, driven ones included.
                // The same test builds the open-duty list near the end.
                int offen = auftraege.Count(a => a.Fahrer.Length == 0);
                long darlehen = kredite.Sum(k => k.Rest);
                long bv = Betriebsvermoegen(b, wagen, gebiete);

                // Five tiles. "On duty today" counts the distinct non-empty driver names of
                // today's orders, ignoring case. A negative punctuality percentage means no data
                // and is shown as a dash.
                ListeKennzahlen.ItemsSource = new List<Kennzahl>
                {
                        new(mitglieder.Count.ToString(), Sprache.T("MITARBEITER"), Sprache.T("{0} heute im Dienst", heutige.Select(f => f.Fahrer).Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count()), "", Visibility.Collapsed),
                        new(b.PunktProzent >= 0 ? b.PunktProzent + " %" : "–", Sprache.T("PÜNKTLICHKEIT"), Sprache.T("{0} Fahrten, 7 Tage", b.PunktFahrten), "", Visibility.Collapsed),
                        ZufriedenKachel(b),
                        new(Geld(bv), Sprache.T("BETRIEBSVERMÖGEN"), Sprache.T("Fuhrpark, Höfe und Gebiete"), "", Visibility.Collapsed),
                        new(Geld(b.KasseCent), Sprache.T("KASSE"), darlehen > 0 ? Sprache.T("Kredit: {0} offen", Geld(darlehen)) : Sprache.T("schuldenfrei"), "", Visibility.Collapsed),
                };

                StammZeigen(b, gebiete, mitglieder, zugang);
                WerbungZeigen(b, zugang);
                PolicenZeigen(b, zugang);

                // For each of today's orders the row falls back to a dash for the line, "ohne
                // Zeit" when Von is empty, and "unbesetzt" when no driver is set.
                ListeHeute.ItemsSource = heutige.Select(a => new HeuteZeile(a.Linie.Length > 0 ? a.Linie : "–", a.Von.Length > 0 ? a.Von + " – " + a.Bis : Sprache.T("ohne Zeit"), a.Fahrer.Length > 0 ? a.Fahrer : Sprache.T("unbesetzt"), DienstPlakette(a))).ToList();
                TxtKeinHeute.Visibility = heutige.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Mitteilungen des Hauptsitzes
                _meldungen = b.Meldungen ?? new();
                // The saved message page is kept across refreshes, but the view resets to page 0
                // when there are no messages.
                MeldungenZeigen(_meldungen.Count == 0 ? 0 : _meldungSeite);

                // Der heutige Dienst je Mitglied: frei, gefahren oder im Dienst.
                var heuteAlle = auftraege.Where(a => a.Tag == heute).ToList();
                // Each member row gets today's duty state from DienstHeute, using only orders
                // whose day is exactly today.
                ListeMitglieder.ItemsSource = mitglieder.Select(m =>
                {
                        bool dieMeine = string.Equals(m.Name, ich, StringComparison.OrdinalIgnoreCase);
                        // The role can be changed only with admin rights, never for the company
                        // owner, and not on one's own row while holding the "inhaber" role. The
                        // second flag also needs the member not to be fixed (Fester).
                        bool kannRolle = darfVerwalten && (!string.Equals(m.Name, b.Inhaber, StringComparison.OrdinalIgnoreCase) && (!dieMeine || m.Rolle != "inhaber"));
                        // The last argument makes the row's own-user control visible only on the
                        // viewer's own row and only when the viewer is not the owner.
                        return new MitgliedZeile(m.Name, RolleName(m.Rolle), TriggerVon(m.Definition),
                                kannRolle, kannRolle && !m.Fester,
                                dieMeine && !binInhaber ? Visibility.Visible : Visibility.Collapsed) { Dienst = DienstHeute(heuteAlle, m.Name) };
                }).ToList();

                // Einladen und Beitrittscode verwalten
                KarteEinladen.Visibility = darfVerwalten ? Visibility.Visible : Visibility.Collapsed;
                KarteCode.Visibility = darfVerwalten ? Visibility.Visible : Visibility.Collapsed;
                // The join code is loaded without awaiting, so the sheet is drawn at once and the
                // code card fills in later.
                if (darfVerwalten) _ = CodeLadenAsync();

                // Eingegangene Bewerbungen
                var bew = b.Bewerbungen ?? new();
                if (bew.Count > 0 && darfVerwalten)
                {
                        TxtBewerbungenKopf.Text = Sprache.T("EINGEGANGENE BEWERBUNGEN · {0}", bew.Count);
                        // A null title counts as empty. With a title the line reads "Name ·
                        // „Titel“", otherwise just the name. The text block is shown only when the
                        // application has text.
                        ListeBewerbungen.ItemsSource = bew.Select(w => new BewerbungZeile(
                                (w.Titel ?? "").Length > 0 ? w.Name + " · „" + w.Titel + "“" : w.Name,
                                Sprache.T("Stufe {0} · {1} Fahrten · Wunsch: {2} · {3}", w.Stufe, w.Fahrten, RolleName(w.Wunsch), Datum(w.Zeit)),
                                w.Text, w.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed)).ToList();
                        KarteBewerbungen.Visibility = Visibility.Visible;
                }
                // Offene Einladungen: dieselbe Berechtigung (darfVerwalten), eigene Karte
                var eins = b.Einladungen ?? new();
                if (eins.Count > 0 && darfVerwalten)
                {
                        // Each pending invitation shows its role and send date with a
                        // warning-styled "offen" marker.
                        ListeOffeneEinladungen.ItemsSource = eins.Select(e => new OffeneEinladungZeile(e.Name, Sprache.T("{0} · gesendet {1}", RolleName(e.Rolle), Datum(e.Zeit)), Warn(Sprache.T("offen")))).ToList();
                        KarteOffeneEinladungen.Visibility = Visibility.Visible;
                }

                WagenSortierungFuellen();
                // Rows are built in the order the sort field selects. With no depot at all, null
                // is passed as the name instead of looking up the area name.
                var zeilen = WagenSortiert(wagen, FeldWagenSortierung.SelectedIndex).Select(w => WagenZeileZu(w, hoefe == 0 ? null : NameZu(gebiete, w.Karte), zugang, ich)).ToList();
                // Betriebshof statt Kartenname, wo der Hof bekannt ist
                var hoeAlsName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Maps the map folder to the depot name. If several depots share a map, the last
                // one in the list wins.
                foreach (var g in gebiete) if (g.Hof && g.HofName.Length > 0) hoeAlsName[g.Karte] = g.HofName;
                List<WagenGruppe> gruppen = new List<WagenGruppe>();
                // Vehicles are grouped by map, with a null map grouped under "", and the groups
                // are ordered by their readable map name.
                foreach (var grp in zeilen.GroupBy(z => z.Karte ?? "").OrderBy(g => KarteKlar(g.Key)))
                {
                        // The title uses the depot name first, then the readable map name, and
                        // "Alle Karten" for vehicles without a map.
                        string titel = hoeAlsName.TryGetValue(grp.Key, out var hn) ? Sprache.T("Betriebshof {0}", hn)
                                : grp.Key.Length > 0 ? KarteKlar(grp.Key) : Sprache.T("Alle Karten");
                        var wagenInGruppe = grp.ToList();
                        // Whether a group is collapsed is taken from _zugeklappteHoefe by map key,
                        // so groups the user closed stay closed after a refresh.
                        gruppen.Add(new WagenGruppe(grp.Key, Sprache.T("{0} · {1} Fahrzeuge", titel, wagenInGruppe.Count), wagenInGruppe,
                                _zugeklappteHoefe.Contains(grp.Key) ? Visibility.Collapsed : Visibility.Visible));
                }
                ListeWagenGruppen.ItemsSource = gruppen;
                // The singular text is used only for exactly one group. Zero groups fall into the
                // plural branch and show 0 depots.
                TxtFuhrparkZahl.Text = gruppen.Count == 1
                        ? Sprache.T("{0} Fahrzeuge · {1} einsatzbereit · 1 Betriebshof", wagen.Count, frei)
                        : Sprache.T("{0} Fahrzeuge · {1} einsatzbereit · {2} Betriebshöfe", wagen.Count, frei, gruppen.Count);
                TxtKeinWagen.Visibility = wagen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // Fahrzeug am eigenen Markt einstellen — nur mit Fahrzeugbeschaffung
                KarteMarkt.Visibility = darfFuhrpark ? Visibility.Visible : Visibility.Collapsed;
                // The market card's visibility depends on the fleet right, but its contents are
                // filled for every viewer.
                MarktZeigen(b);
                ListeGebiete.ItemsSource = gebiete.Select(GebietZeileZu).ToList();
                HofZeigen(b, darfAusbau);
                var schon = new HashSet<string>(gebiete.Select(g => g.Karte), StringComparer.OrdinalIgnoreCase);
                long preisGebiet = b.Preise?.Gebiet ?? 0;
                var vorhanden = Karten.Liste().ToList();
                // Maps that members have driven but that are not installed locally are added as
                // extra entries, matched by folder name ignoring case. Empty names are skipped.
                foreach (string bk in b.BekannteKarten ?? new())
                        if (bk.Length > 0 && !vorhanden.Any(k => string.Equals(k.Ordner, bk, StringComparison.OrdinalIgnoreCase)))
                                vorhanden.Add(new Karten.Karte(bk, bk + " · " + Sprache.T("von Mitgliedern gefahren")));
                long zusatzErstes = b.Preise?.GebietZusatzErstes ?? 0, zusatzWeitere = b.Preise?.GebietZusatzWeitere ?? 0;
                bool zusatzMoeglich = zusatzErstes > 0;
                // GebietGrenze gives the limit text, whether the area limit is reached and a level
                // value. All three feed the buy rows, and the text is hidden when it is empty.
                var (grenze, voll, abStufe) = GebietGrenze(b.Stufe, gebiete.Count, zusatzErstes, zusatzWeitere);
                TxtGebietGrenze.Text = grenze;
                TxtGebietGrenze.Visibility = grenze.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                ListeMarktGebiete.ItemsSource = vorhanden.Select(k => MarktGebietZeileZu(k, gebiete.Count, voll, abStufe)).ToList();

                // Candidate mode is for a member who has access but no duty management. It still
                // shows the duty form, but in a restricted setup.
                bool url = zugang && !darfDienste; // Kandidat: Mitglied mit Zugang, aber ohne Dienstverwaltung
                KarteDienstAnlegen.Visibility = darfDienste || url ? Visibility.Visible : Visibility.Collapsed;
                DienstFormularEinstellen(url, b);
                Fuellen(FeldDienstKarte, Karten.Liste().Where(k => k.IstFahrtdatei).ToList());
                // Wer als Dienstfahrer trägt: der angemeldete Spieler selbst nur bei Kandidatenrolle, sonst jedes
                // Mitglied des Betriebs plus die Hausbesetzung (KI).
                string? vorher = FeldDienstFahrer.SelectedItem as string;
                // In candidate mode the only choice is the user. Otherwise the list holds every
                // member followed by the AI crew names.
                List<string> moegliche = url
                        ? new List<string> { ich }
                        : mitglieder.Select(m => m.Name).Concat((b.Ki ?? new()).Select(k => k.Name)).ToList();
                var falsch = FeldDienstFahrer.ItemsSource as IEnumerable<string>;
                // The list is rebuilt only when its contents changed or nothing is selected, so a
                // refresh does not throw away the user's choice.
                if (falsch is null || !falsch.SequenceEqual(moegliche) || vorher is null)
                {
                        // Vorauswahl: der bisher gewählte Fahrer, sonst der angemeldete Spieler, sonst der erste Eintrag
                        FeldDienstFahrer.ItemsSource = moegliche;
                        // Preselection example: if the previous driver is no longer listed,
                        // IndexOf gives -1 and the user's own name is tried next. If that is
                        // missing too, Math.Max turns -1 into the first entry.
                        int besser = vorher is null ? -1 : moegliche.IndexOf(vorher);
                        if (besser < 0) besser = moegliche.FindIndex(x => string.Equals(x, ich, StringComparison.OrdinalIgnoreCase));
                        if (moegliche.Count > 0) FeldDienstFahrer.SelectedIndex = Math.Max(0, besser);
                }
                // Wagenfeld: Liste und Auswahl bleiben stehen, solange sich am Fuhrpark nichts geändert hat
                var wagenLste = new List<string> { Sprache.T("(kein Wagen)") };
                // An entry reads "Nummer · bus name". The bus part is left off when it is empty or
                // the same as the folder name.
                wagenLste.AddRange(wagen.Select(w =>
                {
                        string bus = BusName(w.Busordner, w.Busdatei);
                        return w.Nummer + (bus.Length > 0 && bus != w.Busordner ? " · " + bus : "");
                }));
                // _wagenGrund holds the last list built, and comparing against it decides whether
                // to rebuild.
                if (!_wagenGrund.SequenceEqual(wagenLste) || FeldDienstWagen.SelectedIndex < 0)
                {
                        // Vor dem Neuaufbau merken, welcher Wagen gewählt war: das Feld verliert beim
                        // ItemsSource-Wechsel seine Auswahl
                        long wagenVorher = FeldDienstWagen.SelectedIndex > 0 && FeldDienstWagen.SelectedItem is string s
                                && long.TryParse(s.Split('·')[0].Trim(), out long cfg) ? cfg : 0;
                        _wagenGrund = wagenLste;
                        FeldDienstWagen.ItemsSource = wagenLste;
                        // Aktuellen Wagen wiederherstellen, falls er noch im Fuhrpark steht
                        int besser = wagenVorher > 0 ? wagen.FindIndex(w => w.Nummer == wagenVorher) : -1;
                        // The +1 skips the placeholder. A vehicle at position 2 in the fleet
                        // becomes SelectedIndex 3, and a vehicle that has gone away selects the
                        // placeholder.
                        FeldDienstWagen.SelectedIndex = besser >= 0 ? besser + 1 : 0;
                }

                // The XP total adds up every order, open or driven, so it is an upper bound.
                TxtDienstZahl.Text = Sprache.T("{0} Dienste · {1} unbesetzt · bis zu {2} XP", auftraege.Count, offen, auftraege.Sum(a => a.Xp));
                var offene = auftraege.Where(a => a.Status != "gefahren").ToList();
                // Driven orders sort newest day first, then by start time, both as strings.
                var gefahren = auftraege.Where(a => a.Status == "gefahren").OrderByDescending(a => a.Tag).ThenByDescending(a => a.Von).ToList();
                SituationAufraeumen(auftraege);
                // Each order is kept next to its row so that MeineDiensteZeigen can find the
                // user's own duties without building the rows again.
                var pairs = offene.Select(a => (a, DienstZeileZu(a, darfDienste))).ToList();
                ListeDienste.ItemsSource = pairs.Select(p => p.Item2).ToList();
                PlaeneZeigen(offene, darfDienste);

                ListeGefahren.ItemsSource = gefahren.Select(a => DienstZeileZu(a, false)).ToList();
                // Wage per XP comes from the loaded cash data and counts as 0 when none is loaded.
                MeineDiensteZeigen(pairs, ich, _kasse?.LohnJeXp ?? 0);
                WochenplanZeigen(b, auftraege, mitglieder, darfDienste);
                MeineWocheZeigen(auftraege, ich);
                AntrittZeigen(b, ich);
                KnopfGefahren.Content = Sprache.T("{0} abgeschlossen", gefahren.Count);
                KnopfGefahren.Visibility = gefahren.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                // The driven list appears only when there are driven orders and the toggle button
                // is checked.
                ListeGefahren.Visibility = gefahren.Count > 0 && KnopfGefahren.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

                TxtKasse.Text = Geld(b.KasseCent);
                // The totals are kept in fields for the bookings view, which reads them outside
                // this method.
                _einnahmenGesamt = b.EinnahmenGesamtCent;
                _ausgabenGesamt = b.AusgabenGesamtCent;
                // Bookings with a trip date show trip date and time, otherwise only the timestamp.
                // An empty user becomes "System" and an empty map shows the reason. Rows sort
                // newest first by Ordnungszeit.
                _buchungen = (b.Buchungen ?? new())
                        .Select(x => new BuchungZeile(x.Datum.Length > 0 ? DatumEinerFahrt(x.Datum, x.Zeit) : DatumZeit(x.Zeit),
                                x.Username.Length > 0 ? x.Username : Sprache.T("System"),
                                x.Karte.Length > 0 ? KarteKlar(x.Karte) : x.Grund,
                                x.Linie.Length > 0 ? x.Linie : "—",
                                x.Umlauf.Length == 0 ? "—" : x.Von.Length > 0 ? x.Umlauf + "\n" + x.Von + " – " + x.Bis : x.Umlauf,
                                (x.Cent > 0 ? "+ " : "− ") + Geld(Math.Abs(x.Cent)), B(x.Cent >= 0 ? "CoGruen" : "CoRot"),
                                x.Cent, Ordnungszeit(x.Datum, x.Zeit)))
                        .OrderByDescending(z => z.Ordnung).ToList();
                // The bookings view always starts again at the first page after a refresh.
                BuchungenZeigen(0);
                TxtPunkt.Text = b.PunktProzent >= 0 ? b.PunktProzent + " %" : "–";
                TxtPunktUnten.Text = b.PunktProzent < 0 ? Sprache.T("Noch keine gebuchte Fahrt in den letzten sieben Tagen.")
                        : Sprache.T("Fahrten im Toleranzfenster (bis +3 Minuten Verspätung, bis −2 Minuten zu früh), letzte 7 Tage. Dieselbe Regel gibt den XP-Zuschlag.");
                ListePunkt.ItemsSource = (b.PunktLinien ?? new()).Select(l => Messer(Sprache.T("Linie {0} ({1} Fahrten)", l.Linie, l.Fahrten), l.Prozent, " %")).ToList();

                // Fahrverhalten, Fahrerstatistik, Ausschreibungen und Markt höchstens einmal pro Minute nachladen
                if (DateTime.UtcNow - _verhaltenZuletzt > TimeSpan.FromSeconds(60))
                {
                        // The timestamp is set before the loads start, so further refreshes within
                        // 60 seconds do not start them again. The four tasks run without being
                        // awaited.
                        _verhaltenZuletzt = DateTime.UtcNow;
                        _ = FahrverhaltenLadenAsync();
                        _ = FahrerstatistikLadenAsync();
                        _ = AusschreibungenLadenAsync();
                        _ = MarktLadenAsync();
                }

                // Gebrauchtwagen-Karte am eigenen Markt: die bisherige Auswahl bleibt nach dem Neuaufbau erhalten
                _darfVerwalten = darfFuhrpark;
                // Replacing ItemsSource clears the selection, so the chosen vehicle is remembered
                // by its number first.
                var gebrauchter = FeldGebrauchtWagen.SelectedItem as Wagen;
                long gebrauchtVorher = gebrauchter?.Nummer ?? 0;
                var fuhrparkListe = (b.Wagen ?? new()).ToList();
                FeldGebrauchtWagen.ItemsSource = fuhrparkListe;
                FeldGebrauchtWagen.DisplayMemberPath = nameof(Wagen.Nummer);
                // If the remembered vehicle has left the fleet, FindIndex returns -1 and the field
                // ends up with no selection.
                if (gebrauchtVorher > 0) FeldGebrauchtWagen.SelectedIndex = fuhrparkListe.FindIndex(w => w.Nummer == gebrauchtVorher);
                KarteGebraucht.Visibility = Visibility.Visible;
                KoerperAnbieten.Visibility = binInhaber ? Visibility.Visible : Visibility.Collapsed;

                // Kredit: höchstens einer; Tilgung aus jeder Fahrteinnahme
                var kredit = kredite.FirstOrDefault();
                // Only the first credit is shown. The headline shows its amount, the subtitle
                // shows the remaining debt and the rate, which is formatted with one decimal in
                // German style.
                TxtKreditStand.Text = kredit == null ? Sprache.T("keiner") : Geld(kredit.Cent);
                TxtKreditUnten.Text = kredit == null ? Sprache.T("Der Betrieb ist schuldenfrei.")
                        : Sprache.T("Restschuld {0} · Tilgung aus jeder Fahrteinnahme · zu {1} %", Geld(kredit.Rest), kredit.Zins.ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE")));
                KnopfKredit.Visibility = darfVerwaltung ? Visibility.Visible : Visibility.Collapsed;
                // Id and remaining debt are kept for the repay and credit handlers, and 0 stands
                // for no credit.
                _kreditId = kredit?.Id ?? 0;
                _kreditRest = kredit?.Rest ?? 0;
                KnopfKreditTilgen.Visibility = darfVerwaltung && kredit != null ? Visibility.Visible : Visibility.Collapsed;

                // Leitstelle: besetzt, wenn eines der Betriebsmitglieder die Rolle trägt
                var leit = mitglieder.Where(m => m.Rolle == "leitstelle").Select(m => m.Name).ToList();
                // The dispatch desk counts as staffed when any member has exactly the role
                // "leitstelle", and all their names are listed.
                TxtLeitstelle.Text = leit.Count > 0 ? Sprache.T("Besetzt von {0}.", string.Join(", ", leit))
                        : Sprache.T("Niemand im Betrieb hat die Rolle Leitstelle. Sie wird unter Mitglieder vergeben.");
                var offeneListe = auftraege.Where(a => a.Fahrer.Length == 0).ToList();
                // A single-trip order shows its trip times, otherwise the times of the whole
                // block. The vehicle part appears only when a vehicle number is set.
                ListeOffeneDienste.ItemsSource = offeneListe.Select(a => new OffenerDienstZeile(
                        a.Id, a.Linie.Length > 0 ? a.Linie : "–",
                        a.Fahrt.Length > 0 ? Sprache.T("Umlauf {0} · Einzelfahrt {1} – {2}", a.Umlauf, a.Von, a.Bis) : Sprache.T("Umlauf {0} · {1} – {2}", a.Umlauf, a.Von, a.Bis),
                        Sprache.T("{0} · {1}{2}", Datum(a.Tag), KarteKlar(a.Karte), a.Fahrzeug > 0 ? Sprache.T(" · Wagen {0}", a.Fahrzeug) : ""))).ToList();
                TxtKeinOffener.Visibility = offeneListe.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // The section is made visible only after everything has been filled.
                AbschnittBetrieb.Visibility = Visibility.Visible;
        }
}
