/*
 * Handles the duty-planning part of the company page. It shows which roster members lack the
 * chosen map or chrono pack, and filters timetables to what the picked driver has installed. It
 * turns the form fields into StapelFahrt entries in the `_stapel` batch, saves that batch job by
 * job, and handles accepting, declining and extending jobs. It also draws the week and day
 * dispatch views. Two async loaders use the `_inhaltFuer` and `_chronosFuer` keys to drop results
 * that arrive after a newer request. `DienstInhaltZeile` reports the hidden-plan count that
 * `NurInstallierte` leaves in `_fahrplaeneAusgeblendet`, so the filter must run before the info
 * line is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;
using static DorviVex.Launcher.Services.Fahrplaene;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        /// <summary>
        /// Asks the server which roster members lack the selected map or chrono pack and redraws
        /// the info line with the answer. The request key joins map and pack, so map "A" with no
        /// pack gives "A|".
        /// </summary>
        private async void DienstInhaltZeigen()
        {
            if (TxtDienstInhalt == null)
            {
                return;
            }
            string karte = Gewaehlt(FeldDienstKarte);
            string chronoPack = (FeldFahrplan.SelectedItem as Fahrplan)?.Chrono ?? "";
            string fuer = karte + "|" + chronoPack;
            // Stored before the await, so any later call overwrites it and this call's result is
            // recognised as stale when it comes back.
            _inhaltFuer = fuer;
            if (karte.Length == 0)
            {
                // With no map there is nothing to check, so old findings are cleared instead of
                // lingering under a different map.
                _inhaltStand.Clear();
                DienstInhaltZeile();
                return;
            }
            InhaltStand stand = await CompanyClient.InhalteAsync(karte, chronoPack);
            if (_inhaltFuer != fuer)
            {
                return; // a newer call is out by now
            }
            // A null answer or a null driver list yields an empty map. Keys ignore case, so
            // lookups with the dropdown's driver name match regardless of casing.
            _inhaltStand = (stand?.Fahrer ?? new List<InhaltFahrer>())
                .ToDictionary(f => f.Name, f => f.Stand, StringComparer.OrdinalIgnoreCase);
            DienstInhaltZeile();
        }

        /// <summary>
        /// Loads, per driver, whether they have reported their installs and which chrono packs they
        /// hold. An empty pack argument is passed, and only the Gemeldet flag and Chronos list of
        /// the answer are used.
        /// </summary>
        private async Task ChronosLadenAsync(string karte)
        {
            _chronosFuer = karte;
            InhaltStand stand = await CompanyClient.InhalteAsync(karte, "");
            // A newer request for another map, or an answer without a driver list, leaves the
            // previous `_chronosJeFahrer` untouched.
            if (_chronosFuer != karte || stand?.Fahrer == null)
            {
                return;
            }
            _chronosJeFahrer = stand.Fahrer.ToDictionary(f => f.Name,
                f => (f.Gemeldet, new HashSet<string>(f.Chronos ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase)), StringComparer.OrdinalIgnoreCase);
            // straight into the pick: if the driver on the dropdown is already
            // known, the plans shrink to the ones they can take
            if (Gewaehlt(FeldDienstKarte) == karte)
            {
                // Re-runs the map handler only while this map is still selected, so a late answer
                // for an abandoned map does not refilter the current one.
                DienstKarteGewechselt(this, null);
            }
        }

        // the drop-down should offer what the driver can handle: their own
        // Chronopack plus everything that is no Chronopack (Grundversion –
        // plans without a Chrono_ in their name). A pack nobody there has
        // installed would only end in a file-less job – and in the game's
        // overwrite of the whole _Chrono.csv.
        private List<Fahrplan> NurInstallierte(List<Fahrplan> plaene)
        {
            // Reset first so every early return leaves a count of 0 and the info line shows no
            // stale number.
            _fahrplaeneAusgeblendet = 0;
            string fahrer = FeldDienstFahrer?.SelectedItem as string ?? "";
            if (fahrer.Length == 0
                || !_chronosJeFahrer.TryGetValue(fahrer, out var kenntnis)
                || !kenntnis.gemeldet)
            {
                // A driver missing from `_chronosJeFahrer` also lands here, as does one with
                // Gemeldet false.
                return plaene; // self, or the driver hasn't reported – nothing to filter with
            }
            // Plans with an empty Chrono always stay; others stay only if the driver's set
            // contains that pack, ignoring case. Of 5 plans, 2 from an uninstalled pack give 3
            // kept and a hidden count of 2.
            var behalten = plaene.Where(p => p.Chrono.Length == 0 || kenntnis.chronos.Contains(p.Chrono)).ToList();
            _fahrplaeneAusgeblendet = plaene.Count - behalten.Count;
            return behalten;
        }

        // mentioned, not cancelled: the manager may want to plan anyway
        private void DienstFahrerGewechselt(object sender, SelectionChangedEventArgs e)
        {
            // Without a map there is no plan list to refilter, so only the info line and grid are
            // refreshed.
            if (Gewaehlt(FeldDienstKarte).Length > 0)
            {
                DienstKarteGewechselt(sender, e); // new filter, maybe a new shoe-in
            }
            DienstInhaltZeile();
            DispoWahlAusFeldern(); // the new pair shows up in the week grid as well
        }
        /// <summary>
        /// Builds the info text from three sources: the selected driver's own status, the count of
        /// hidden plans, and other drivers lacking something. Each part is joined to the earlier
        /// ones with a line break.
        /// </summary>
        private void DienstInhaltZeile()
        {
            if (TxtDienstInhalt == null)
            {
                return;
            }
            string wer = FeldDienstFahrer.SelectedItem as string ?? "";
            string chrono = (FeldFahrplan.SelectedItem as Fahrplan)?.Chrono ?? "";
            string karte = Gewaehlt(FeldDienstKarte);
            string text = "";
            bool warnung = false;
            // Only the values "karte", "chrono" and "unbekannt" produce text; any other status, or
            // no entry, adds nothing.
            if (_inhaltStand.TryGetValue(wer, out string verb))
            {
                if (verb == "karte")
                {
                    text = Sprache.T("{0} hat die Karte {1} nicht installiert.", wer, karte);
                    warnung = true;
                }
                else if (verb == "chrono")
                {
                    text = Sprache.T("{0} hat den Chrono-Stand „{1}“ nicht installiert.", wer, chrono);
                    warnung = true;
                }
                else if (verb == "unbekannt")
                {
                    // An unreported install is not flagged as a warning, so it stays in the muted
                    // colour.
                    text = Sprache.T("{0} hat noch nicht gemeldet, was installiert ist (meldet der Launcher beim Öffnen von Company).", wer);
                }
            }
            if (_fahrplaeneAusgeblendet > 0)
            {
                text += (text.Length > 0 ? "\n" : "") + Sprache.T("{0} Chrono-/Linienpack-Fahrpläne ausgeblendet – {1} hat sie nicht installiert.", _fahrplaeneAusgeblendet, wer);
            }
            // and who on the roster is short a thing
            List<string> lueckig = _inhaltStand
                .Where(x => (x.Value == "karte" || x.Value == "chrono")
                    && !string.Equals(x.Key, wer, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Key).ToList();
            if (lueckig.Count > 0)
            {
                text += (text.Length > 0 ? "\n" : "") + Sprache.T("Nicht installiert bei: {0}", string.Join(", ", lueckig));
            }
            TxtDienstInhalt.Text = text;
            // Orange only when the selected driver lacks the map or pack; other members' gaps
            // alone keep the muted colour.
            TxtDienstInhalt.Foreground = warnung ? Farbe("CoOrange") : B("FgMuted");
            TxtDienstInhalt.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Collects a job from the form, optionally narrowed to one single trip `ef`. Day, map and
        /// Umlauf are checked in that order; the first missing one is reported and null is
        /// returned.
        /// </summary>
        private StapelFahrt FahrtAusFeldern(Einzelfahrt ef)
        {
            if (FeldTag.SelectedItem is not Diensttag tag)
            {
                Melden(Sprache.T("Wähle zuerst einen Diensttag."), false);
                return null;
            }
            string karte = Gewaehlt(FeldDienstKarte);
            if (karte.Length == 0)
            {
                Melden(Sprache.T("Wähle zuerst eine Karte mit Fahrtgebiet."), false);
                return null;
            }
            if (FeldUmlauf.SelectedItem is not Umlauf um)
            {
                Melden(Sprache.T("Wähle zuerst einen Umlauf."), false);
                return null;
            }
            string ttl = FeldFahrplan.SelectedItem is Fahrplan planDatei ? planDatei.Datei : "";
            string chrono = FeldFahrplan.SelectedItem is Fahrplan planChrono ? planChrono.Chrono : "";
            string fahrer = FeldDienstFahrer.SelectedItem as string ?? "";
            long wagen = 0;
            // Index 0 is never parsed, so that entry leaves the wagon at 0.
            if (FeldDienstWagen.SelectedIndex > 0
                && FeldDienstWagen.SelectedItem is string wagenZeile)
            {
                // The number before the first '·' is taken, so "12 · …" gives 12; text that does
                // not parse leaves 0.
                long.TryParse(wagenZeile.Split('·')[0].Trim(), out wagen);
            }
            // Each job gets the next `_stapelNr`. Times, XP, start and end come from the single
            // trip when one is given, otherwise from the whole Umlauf. A null `ef` makes the Linie
            // test false, so the Umlauf's line is used.
            return new StapelFahrt(++_stapelNr, tag.Datum.ToString("yyyy-MM-dd"), karte,
                ef?.Linie.Length > 0 ? ef.Linie : um.Linie,
                um.Name, ttl,
                ef?.Von ?? um.Von, ef?.Bis ?? um.Bis, ef?.Xp ?? um.MaxXp,
                fahrer, wagen, ef?.Von ?? "", ef?.Start ?? um.Start, ef?.Ziel ?? um.Ziel, chrono, Einstiege.Wert(Einstiege.Liste(karte), FeldDienstEinstieg?.SelectedItem as Einstiege.Einstieg));
        }

        // the day planner: push the current pick onto _stapel
        private void FahrtHinzufuegen(object sender, RoutedEventArgs e)
        {
            // The list is redrawn only when the pick was accepted into the batch.
            if (AuswahlInDenPlan())
            {
                StapelZeigen();
            }
        }
        private void FahrtAusPlan(object sender, RoutedEventArgs e)
        {
            // The remove button carries the job's batch number in its Tag; anything else is
            // ignored.
            if ((sender as FrameworkElement)?.Tag is not int nr)
            {
                return;
            }
            _stapel.RemoveAll(x => x.Nr == nr);
            StapelZeigen();
        }
        /// <summary>
        /// Redraws the batch list and its counter. An empty batch shows the placeholder and a blank
        /// counter.
        /// </summary>
        private void StapelZeigen()
        {
            if (ListePlanStapel == null)
            {
                return;
            }
            TxtPlanStapelZahl.Text = _stapel.Count == 0
                ? ""
                : Zahlwort(_stapel.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten"));
            TxtPlanStapelLeer.Visibility = _stapel.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Dates are stored as yyyy-MM-dd, so ordinal string order is date order. A job from
            // "06:10" to "07:00" shows "06:10–07:00"; with no start or end stop it falls back to
            // "Umlauf {name}".
            ListePlanStapel.ItemsSource = _stapel.OrderBy(f => f.Tag, StringComparer.Ordinal)
                .ThenBy(f => f.Von, StringComparer.Ordinal)
                .Select(f => new StapelZeile(f.Nr,
                    f.Von.Length > 0 ? f.Von + (f.Bis.Length > 0 ? "–" + f.Bis : "") : "–",
                    f.Linie.Length > 0 ? f.Linie : "–",
                    f.Start.Length > 0 || f.Ziel.Length > 0
                        ? (f.Start.Length > 0 ? f.Start : "?") + " → " + (f.Ziel.Length > 0 ? f.Ziel : "?")
                        : Sprache.T("Umlauf {0}", f.Umlauf),
                    f.Karte + " · " + (f.Fahrer.Length > 0 ? f.Fahrer : Sprache.T("offen"))
                        + (f.Wagen > 0 ? " · " + Sprache.T("Wagen {0}", f.Wagen) : "")
                        + (f.Einstieg.Length > 0 ? " · " + Sprache.T("Start: {0}", Einstiege.NameAus(f.Einstieg)) : ""))).ToList();
        }

        /// <summary>
        /// Sends every batched job to the server, keeping failed ones in the batch. An empty batch
        /// first tries to add the current pick, so saving a single selection needs no separate add.
        /// </summary>
        private async void DienstplanSpeichern(object sender, RoutedEventArgs e)
        {
            if (_stapel.Count == 0)
            {
                if (!AuswahlInDenPlan())
                {
                    return;
                }
                StapelZeigen(); // one pick is a plan too
            }
            // Disabled while saving so a second click cannot send the same batch twice; the
            // finally block re-enables it even if a call throws.
            KnopfPlanSpeichern.IsEnabled = false;
            try
            {
                int gut = 0;
                string letzterFehler = "";
                // Loops over a copy because successful jobs are removed from `_stapel` during the
                // loop.
                foreach (StapelFahrt f in _stapel.ToList())
                {
                    Antwort a = await CompanyClient.AuftragAsync(f.Tag, f.Karte, f.Linie, f.Umlauf, f.Ttl, f.Von, f.Bis, f.Xp,
                        f.Fahrer, f.Wagen, f.Fahrt, f.Start, f.Ziel, f.Chrono, f.Einstieg);
                    if (a.Ok) { _stapel.RemoveAll(x => x.Nr == f.Nr); gut++; }
                    else { letzterFehler = a.Fehler; }
                }
                StapelZeigen();
                // With 3 jobs and 1 failure the message reads "2 Fahrten gespeichert, 1 blieben
                // liegen" plus only the last error text; success styling applies only when nothing
                // is left.
                Melden(_stapel.Count == 0
                    ? Sprache.T("Dienstplan gespeichert: {0}.", Zahlwort(gut, Sprache.T("Fahrt"), Sprache.T("Fahrten")))
                    : Sprache.T("{0} gespeichert, {1} blieben liegen: {2}", Zahlwort(gut, Sprache.T("Fahrt"), Sprache.T("Fahrten")), _stapel.Count, letzterFehler), _stapel.Count == 0);
                await LadenAsync();
                // and straight to the result, like a saved Fahrt
                if (ReiterDienste.IsEnabled)
                {
                    // The tab's group is checked before the tab itself, so the group is selected
                    // before the Dienste tab.
                    GruppeZu(ReiterDienste).IsChecked = true;
                    ReiterDienste.IsChecked = true;
                }
            }
            finally
            {
                KnopfPlanSpeichern.IsEnabled = true;
            }
        }

        private async void DienstAnnehmen(object sender, RoutedEventArgs e)
        {
            Antwort a = await CompanyClient.AuftragAnnehmenAsync(Nummer(sender));
            await NachAsync(a, ReiterDienste);
        }
        private async void DienstAblehnen(object sender, RoutedEventArgs e)
        {
            Antwort a = await CompanyClient.AuftragAblehnenAsync(Nummer(sender));
            await NachAsync(a, ReiterDienste);
        }
        /// <summary>
        /// Adds one more trip from the same Umlauf to an existing job. The job's Fahrt field holds
        /// a comma-separated list of trip start times already covered; those are left out of the
        /// choice.
        /// </summary>
        private async void DienstFahrtDazu(object sender, RoutedEventArgs e)
        {
            long id = Nummer(sender);
            var auftrag = (_stand?.Betrieb?.Auftraege ?? new()).FirstOrDefault(x => x.Id == id);
            if (auftrag == null)
            {
                return;
            }
            // Karten.Ersatz is applied to the job's map before the Umlauf list is looked up.
            var plaene = Fahrplaene.Umlaeufe(Karten.Ersatz(auftrag.Karte), auftrag.Ttl, auftrag.Chrono);
            var umlauf = plaene.FirstOrDefault(u => u.Name == auftrag.Umlauf);
            if (umlauf == null)
            {
                Melden(Sprache.T("Umlauf {0} steht nicht im Fahrplan {1}.", auftrag.Umlauf, auftrag.Ttl), false);
                return;
            }
            var schon = new HashSet<string>(auftrag.Fahrt.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()));
            var moegliche = umlauf.Einzelfahrten.Where(f => !schon.Contains(f.Von)).ToList();
            if (moegliche.Count == 0)
            {
                Melden(Sprache.T("Aus Umlauf {0} ist keine Fahrt mehr übrig.", auftrag.Umlauf), false);
                return;
            }
            // the one that fits onto the current one's end, for a start
            var naechste = moegliche.FirstOrDefault(f => string.CompareOrdinal(f.Von, auftrag.Bis) >= 0)
                ?? moegliche[0];
            var wahl = MeldungsFenster.Wahl(Window.GetWindow(this), Sprache.T("Folgefahrt"),
                Sprache.T("Welche Fahrt aus Umlauf {0} kommt dazu?", auftrag.Umlauf),
                new[] { (Sprache.T("Fahrt"), (System.Collections.IList)moegliche, (object)naechste) });
            // A cancelled dialog or a non-trip answer ends here without contacting the server.
            if (wahl?[0] is not Einzelfahrt fahrt)
            {
                return;
            }
            Antwort a = await CompanyClient.AuftragFahrtAsync(id, fahrt.Von, fahrt.Bis, fahrt.Xp, fahrt.Ziel);
            await NachAsync(a, ReiterDienste);
        }

        /// <summary>
        /// An unset toggle counts as the week view.
        /// </summary>
        private bool TagAnsicht => DispoAnsichtTag?.IsChecked == true;

        /// <summary>
        /// Keeps the data in the `_dispo*` fields so later redraws can run without new data.
        /// Without planning rights, the tiles, navigation and links are hidden and the job card
        /// spans all three columns, capped at 640 wide and left-aligned.
        /// </summary>
        private void WochenplanZeigen(Betrieb b, List<Auftrag> auftraege, List<Mitglied> leute, bool darfDienste)
        {
            if (GridWochenplan == null)
            {
                return;
            }
            _dispoB = b;
            _dispoAuftraege = auftraege;
            _dispoLeute = leute;
            _dispoDarf = darfDienste;
            Visibility sicht = darfDienste ? Visibility.Visible : Visibility.Collapsed;
            DispoKacheln.Visibility = sicht;
            DispoNavigation.Visibility = sicht;
            DispoLinks.Visibility = sicht;
            Grid.SetColumn(KarteDienstAnlegen, darfDienste ? 2 : 0);
            Grid.SetColumnSpan(KarteDienstAnlegen, darfDienste ? 1 : 3);
            KarteDienstAnlegen.MaxWidth = darfDienste ? double.PositiveInfinity : 640;
            KarteDienstAnlegen.HorizontalAlignment = darfDienste ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            WagenBeschriften();
            if (!darfDienste)
            {
                TxtWochenplanInfo.Text = "";
                return;
            }
            // Called without await, so the grid below is drawn without waiting for this check.
            InstallPruefenAsync(b, auftraege);
            DispoNeuZeichnen();
        }

        /// <summary>
        /// Redraws from the stored `_dispo*` state, so view toggles can call it directly. It does
        /// nothing until WochenplanZeigen has stored a company with planning rights.
        /// </summary>
        private void DispoNeuZeichnen()
        {
            if (_dispoB == null || !_dispoDarf || GridWochenplan == null)
            {
                return;
            }
            KachelnZeigen();
            KarteWochenplan.Visibility = TagAnsicht ? Visibility.Collapsed : Visibility.Visible;
            KarteTagesplan.Visibility = TagAnsicht ? Visibility.Visible : Visibility.Collapsed;
            if (TagAnsicht)
            {
                TagesplanZeigen();
                return;
            }
            WochenRasterZeigen();
        }

        // rows of the plan: optionally the open row first, then the members, then the AI staff
        private List<(string Name, KiMitarbeiter Ki)> DispoZeilen(bool mitOffen)
        {
            var zeilen = new List<(string Name, KiMitarbeiter Ki)>();
            if (mitOffen)
            {
                zeilen.Add(("", null));
            }
            zeilen.AddRange(_dispoLeute.Select(m => m.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => (n, (KiMitarbeiter)null)));
            zeilen.AddRange((_dispoB?.Ki ?? new List<KiMitarbeiter>())
                .OrderBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
                .Select(k => (k.Name, k)));
            return zeilen;
        }

        // start and end of a job in minutes; past midnight counts on into the next day
        private static (int von, int bis) Spanne(Auftrag a)
        {
            int von = Minuten(a.Von);
            int bis = Minuten(a.Bis);
            // When Minuten gives int.MaxValue, the start falls back to 0 and the end to the start,
            // which yields a zero-length span.
            if (von == int.MaxValue)
            {
                von = 0;
            }
            if (bis == int.MaxValue)
            {
                bis = von;
            }
            if (bis < von)
            {
                bis += 24 * 60;
            }
            return (von, bis);
        }
    }
}
