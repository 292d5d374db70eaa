/*
 * Runs the dispatch part of the company page. It keeps the duty timeline's day offset, the chosen
 * day and employee, the chosen block (Umlauf) and its trips, and turns that selection into a time
 * span, vehicle labels and rows in the planning stack. Selection handlers all end in
 * FahrtenWahlZeigen and WagenBeschriften, which both read the current choice through
 * GewaehlteFahrten and GewaehlteZeit. The fields they share are _dispoVersatz, _wahlTag,
 * _wahlFahrer, _stapel, _dispoAuftraege and _wagenGrund. The same class also draws the signed-in
 * employee's seven-day grid, lists plans grouped by day and employee, and deletes duties through
 * CompanyClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using JalbeRo;
using DorviVex.Launcher.Services;
using DorviVex.Launcher.Views;
using Umlauf = DorviVex.Launcher.Services.Fahrplaene.Umlauf;
using Einzelfahrt = DorviVex.Launcher.Services.Fahrplaene.Einzelfahrt;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    // Dienstplan-Zeitleiste: eine Ansicht zum Umschalten (Tages- oder Wochenplan), Navigation
    // versetzt den Plan tagesweise bzw. wochenweise.
    // Ansichtswahl (1 Tag / 7 Tage): zeichnet die Zeitleiste neu.
    private void DispoAnsichtGewechselt(object sender, RoutedEventArgs e)
    {
        // In der Tagesansicht auf den gewählten Tag springen, wenn er in der angezeigten Woche liegt.
        if (TagAnsicht)
        {
            DateTime? basis = _wahlTag;
            if (basis is { } b)
            {
                // The day offset counts from today. The timeline only jumps when that day lies in
                // the shown window [_dispoVersatz, _dispoVersatz+7); for example, an offset of 7
                // and a chosen day nine days ahead gives 9, so the offset becomes 9. A day outside
                // the window leaves the offset as it was.
                int tag = (b - DateTime.Today).Days;
                if (tag >= _dispoVersatz && tag < _dispoVersatz + 7) _dispoVersatz = tag;
            }
        }
        // Redraws even when no day is chosen or the offset did not change, so switching between
        // views always refreshes the timeline.
        DispoNeuZeichnen();
    }

    // Auf die Tagesansicht umschalten und auf heute zurücksetzen.
    internal void ProbeTagAnsicht()
    {
        DispoAnsichtTag.IsChecked = true;
        DispoAnsichtWoche.IsChecked = false;
        _dispoVersatz = 0;
        DispoNeuZeichnen();
    }

    private void DispoZurueck(object sender, RoutedEventArgs e)
    {
        // Day view steps back one day and week view seven, but never below -7. For example, -3 in
        // week view would become -10 and is clamped to -7.
        _dispoVersatz = Math.Max(-7, _dispoVersatz - (TagAnsicht ? 1 : 7));
        DispoNeuZeichnen();
    }

    private void DispoVor(object sender, RoutedEventArgs e)
    {
        // The upper limit of 13 matches the planning range of today plus 13 days. For example, 10
        // in week view would become 17 and is clamped to 13.
        _dispoVersatz = Math.Min(13, _dispoVersatz + (TagAnsicht ? 1 : 7));
        DispoNeuZeichnen();
    }

    private void DispoHeute(object sender, RoutedEventArgs e)
    {
        _dispoVersatz = 0;
        DispoNeuZeichnen();
    }

    // Gewählten Tag + Mitarbeiter übernehmen, anzeigen und die Zeitleiste neu zeichnen.
    private void DispoWahlAusFeldern()
    {
        // Without the summary text block nothing is recorded and nothing is redrawn.
        if (TxtDispoWahl == null) return;
        // The value is null when no day is selected, and .Date drops any time part so later date
        // comparisons match.
        _wahlTag = (FeldTag?.SelectedItem as Diensttag)?.Datum.Date;
        _wahlFahrer = FeldDienstFahrer?.SelectedItem as string;
        // The summary stays empty without a day, and the employee part is appended only when a
        // name is selected.
        TxtDispoWahl.Text = _wahlTag is { } t
            ? t.ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture)
              + (string.IsNullOrEmpty(_wahlFahrer) ? "" : " · " + _wahlFahrer)
            : "";
        DispoNeuZeichnen();
    }

    // Wochenplan: Klick in eine Zelle springt in den Dispo-Bereich, Tag und Mitarbeiter sind
    // schon gewählt – es bleiben Karte, Umlauf und Fahrten.
    private void WochenplanGewaehlt(DateTime tag, string fahrer)
    {
        // Records the UTC time of this choice in _letzteDienstWahl.
        _letzteDienstWahl = DateTime.UtcNow;
        // The day is looked up by date among the days FeldTag offers. If the day is missing, the
        // user gets a message and the method returns before any field or the dispatch choice
        // changes.
        if ((FeldTag?.ItemsSource as IEnumerable<Diensttag>)?
                .FirstOrDefault(t => t.Datum.Date == tag.Date) is { } treffer)
            FeldTag!.SelectedItem = treffer;
        else
        {
            Melden(Sprache.T("Geplant wird heute und in den nächsten 13 Tagen."), false);
            return;
        }
        // An empty name marks open trips. A name that is not in the employee list leaves the
        // previous employee selection in place.
        if (fahrer.Length > 0 && FeldDienstFahrer!.Items.Contains(fahrer))
            FeldDienstFahrer!.SelectedItem = fahrer;
        // Reads the fields back, so _wahlTag and _wahlFahrer match what is actually selected, not
        // what was requested.
        DispoWahlAusFeldern();
        // Scrolls the card-creation area into view so the planner sees where the choice landed.
        KarteDienstAnlegen.BringIntoView();   // der Planer soll sehen, wo er gelandet ist
        Melden(fahrer.Length > 0
            ? Sprache.T("{0}, {1}: Tag und Mitarbeiter stehen in der Planung – jetzt Karte, Umlauf und Fahrten wählen.",
                fahrer, tag.ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture))
            : Sprache.T("{0}: offene Fahrten – unten in der Tabelle „Zuweisen“.",
                tag.ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture)),
            true);
    }

    // Umlauf gewählt: seine Fahrten werden aufgebaut; „ganzer Umlauf" ist angehakt,
    // Einzelfahrt-Klick schaltet auf Auswahl, „ganzer Umlauf"-Klick leert die Auswahl.
    private void UmlaufGewechselt(object sender, SelectionChangedEventArgs e)
    {
        if (FeldEinzelfahrt == null) return;
        // If no block is selected, the trip list is cleared.
        FeldEinzelfahrt.ItemsSource = (FeldUmlauf.SelectedItem as Umlauf)?.Einzelfahrten;
        // A newly chosen block starts with the whole block ticked.
        if (SchalterGanzerUmlauf != null) SchalterGanzerUmlauf.IsChecked = true;
        if (FeldUmlauf.SelectedItem != null) FeldUmlauf.ScrollIntoView(FeldUmlauf.SelectedItem);
        FahrtenWahlZeigen();
        WagenBeschriften();
    }

    private void EinzelfahrtGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // Unticks the whole-block switch only while individual trips remain selected, so an
        // emptied selection leaves the switch alone.
        if (SchalterGanzerUmlauf != null && FeldEinzelfahrt.SelectedItems.Count > 0)
            SchalterGanzerUmlauf.IsChecked = false;
        FahrtenWahlZeigen();
        WagenBeschriften();
    }

    private void GanzerUmlaufUmgelegt(object sender, RoutedEventArgs e)
    {
        // Ticking the switch clears the single trips. Because the handler above only unticks when
        // trips remain, clearing here cannot undo the tick.
        if (SchalterGanzerUmlauf.IsChecked == true) FeldEinzelfahrt.SelectedItems.Clear();
        FahrtenWahlZeigen();
        WagenBeschriften();
    }

    // Die angehakten Fahrten nach Abfahrtszeit; bei „ganzer Umlauf" eine leere Liste.
    private List<Einzelfahrt> GewaehlteFahrten()
    {
        // Sorted by departure minutes, so index 0 is the earliest trip and [^1] the latest;
        // callers rely on this for the span.
        if (SchalterGanzerUmlauf?.IsChecked != true && FeldEinzelfahrt != null)
            return FeldEinzelfahrt.SelectedItems.OfType<Einzelfahrt>().OrderBy(f => Umlauf.Minuten(f.Von)).ToList();
        return new List<Einzelfahrt>();
    }

    // Die aktuelle Auswahl als Zusammenfassung unter der Fahrtenliste.
    private void FahrtenWahlZeigen()
    {
        if (TxtFahrtenWahl == null) return;
        if (FeldUmlauf?.SelectedItem is not Umlauf umlauf)
        {
            TxtFahrtenWahl.Text = "";
            return;
        }
        var fahrten = GewaehlteFahrten();
        // There are three cases: nothing chosen and the switch off, individual trips chosen, or
        // the whole block.
        if (fahrten.Count == 0 && SchalterGanzerUmlauf?.IsChecked != true)
            TxtFahrtenWahl.Text = Sprache.T("Wähle mindestens eine Fahrt – oder „ganzer Umlauf“.");
        else if (fahrten.Count > 0)
            TxtFahrtenWahl.Text = Sprache.T("Gewählt: {0}, {1}–{2}, max. {3} XP",
                Zahlwort(fahrten.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten")),
                fahrten[0].Von, fahrten[^1].Bis, fahrten.Sum(x => x.Xp));
        else
            TxtFahrtenWahl.Text = Sprache.T("Ganzer Umlauf: {0}, {1}–{2}, max. {3} XP",
                Zahlwort(umlauf.Fahrten, Sprache.T("Fahrt"), Sprache.T("Fahrten")),
                umlauf.Von, umlauf.Bis, umlauf.MaxXp);
    }

    // Zeitraum der neuen Karte: von der ersten bis zur letzten gewählten Fahrt, bzw. der ganze
    // Umlauf. Minuten ab 0 Uhr des Plantags.
    private (string tag, int von, int bis)? GewaehlteZeit()
    {
        // Without both a day and a block there is no span.
        if (FeldTag?.SelectedItem is not Diensttag tag || FeldUmlauf?.SelectedItem is not Umlauf umlauf)
            return null;
        var fahrten = GewaehlteFahrten();
        string von = fahrten.Count > 0 ? fahrten[0].Von : umlauf.Von;
        string bis = fahrten.Count > 0 ? fahrten[^1].Bis : umlauf.Bis;
        int a = Minuten(von), b = Minuten(bis);
        // int.MaxValue is how Minuten reports a time it cannot read, and such a span is rejected.
        if (a == int.MaxValue || b == int.MaxValue) return null;
        // For example, 23:10 to 00:40 gives 1390 and 40, so the end becomes 1480.
        if (b < a) b += 24 * 60;   // Fahrt über Mitternacht endet am Folgetag
        // The day is returned as yyyy-MM-dd so it compares directly with Auftrag.Tag.
        return (tag.Datum.ToString("yyyy-MM-dd"), a, b);
    }

    // Wagenliste beschriften: jeder Wagen zeigt, ob er in der gewählten Zeit schon belegt ist.
    private void WagenBeschriften()
    {
        // Entry 0 of _wagenGrund is kept unlabelled. Every other entry starts with a vehicle
        // number before the first '·'.
        if (FeldDienstWagen == null || _wagenGrund.Count == 0) return;
        // Die gewählte Nummer bleibt über den Neuaufbau hinweg gewählt
        long vorher = FeldDienstWagen.SelectedIndex > 0
            && FeldDienstWagen.SelectedItem is string s
            && long.TryParse(s.Split('·')[0].Trim(), out long nr) ? nr : 0;
        // Without a valid span the vehicle lines are shown without a free or occupied label.
        var zeit = GewaehlteZeit();
        var anzeige = new List<string> { _wagenGrund[0] };
        foreach (var zeile in _wagenGrund.Skip(1))
        {
            string etikett = zeile;
            if (zeit is { } z && long.TryParse(zeile.Split('·')[0].Trim(), out long wagen))
            {
                // A vehicle counts as occupied by the first job on the same day that is not yet
                // "gefahren" and overlaps half-open. For example, 480–600 and 600–660 touch but do
                // not overlap.
                var besetzer = _dispoAuftraege.FirstOrDefault(a => a.Fahrzeug == wagen
                    && a.Tag == z.tag && a.Status != "gefahren"
                    && Spanne(a).von < z.bis && z.von < Spanne(a).bis);
                etikett += " · " + (besetzer is { }
                    ? Sprache.T("belegt {0}–{1} ({2})", besetzer.Von, besetzer.Bis, WerText(besetzer.Fahrer))
                    : Sprache.T("frei"));
            }
            anzeige.Add(etikett);
        }
        // Nichts geändert – die Liste bleibt stehen.
        if ((FeldDienstWagen.ItemsSource as IEnumerable<string>)?.SequenceEqual(anzeige) == true) return;
        // The list is replaced only when a label changed, which keeps the current selection from
        // being reset by a redraw that changes nothing.
        FeldDienstWagen.ItemsSource = anzeige;
        // The previous vehicle is found again by its number. If it is gone, or none was chosen,
        // index 0 is selected.
        int zurueck = vorher > 0 ? anzeige.FindIndex(x => x.Split('·')[0].Trim() == vorher.ToString()) : -1;
        FeldDienstWagen.SelectedIndex = Math.Max(0, zurueck);
    }

    // Die Auswahl als Stapelzeilen in den „Geplant"-Kasten – ganzer Umlauf = eine Zeile.
    private bool AuswahlInDenPlan()
    {
        var fahrten = GewaehlteFahrten();
        if (fahrten.Count == 0 && SchalterGanzerUmlauf?.IsChecked != true)
        {
            Melden(Sprache.T("Wähle mindestens eine Fahrt – oder „ganzer Umlauf“."), false);
            return false;
        }
        var neue = new List<StapelFahrt>();
        // The whole block is passed as a single null trip, so FahrtAusFeldern builds one stack row
        // for the entire block.
        foreach (var f in fahrten.Count > 0 ? fahrten.Cast<Einzelfahrt?>() : new[] { (Einzelfahrt?)null })
        {
            var zeile = FahrtAusFeldern(f);
            // Any row that cannot be built aborts before anything is added to _stapel, so the
            // selection goes in completely or not at all.
            if (zeile == null) return false;
            neue.Add(zeile);
        }
        int doppelt = 0;
        foreach (var zeile in neue)
        {
            // A row counts as a duplicate when day, card, block, trip and start match and the
            // employee name matches ignoring case. Duplicates are skipped and counted while the
            // other rows are added.
            if (_stapel.Any(s => s.Tag == zeile.Tag && s.Karte == zeile.Karte && s.Umlauf == zeile.Umlauf
                && s.Fahrt == zeile.Fahrt && s.Von == zeile.Von
                && string.Equals(s.Fahrer, zeile.Fahrer, StringComparison.OrdinalIgnoreCase))) doppelt++;
            else _stapel.Add(zeile);
        }
        if (doppelt > 0)
            Melden(Sprache.T("{0} schon im Plan.", Zahlwort(doppelt, Sprache.T("Fahrt"), Sprache.T("Fahrten"))), false);
        // Returns true even when every row was already in the plan.
        return true;
    }

    // Dienstplan bearbeiten: Tag und Mitarbeiter der Zeile kommen zurück in die Planung.
    private void DienstplanAendern(object sender, RoutedEventArgs e)
    {
        // The Tag has the form "yyyy-MM-dd|employee" built in PlaeneZeigen. An empty employee
        // still gives two parts and opens the day without a name.
        if ((sender as FrameworkElement)?.Tag is not string tag) return;
        var teile = tag.Split('|');
        if (teile.Length != 2 || !DateTime.TryParseExact(teile[0], "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime tagDatum)) return;
        WochenplanGewaehlt(tagDatum, teile[1]);   // Tag + Mitarbeiter – der Rest früherer Wahlen bleibt
    }

    private void UmlaufBelegtUmgelegt(object sender, RoutedEventArgs e)
    {
        // Stores the switch as "1" or "0" under dispo_umlauf_belegt.
        Settings.Save(new Dictionary<string, string>
        {
            ["dispo_umlauf_belegt"] = (SchalterUmlaufBelegt.IsChecked == true) ? "1" : "0"
        });
        // Refills the block list with the new setting in effect.
        UmlaeufeFuellen(null);   // neu prüfen: belegt verlässt die Liste sofort
    }

    private void MeineWocheZeigen(List<CompanyClient.Auftrag> auftraege, string ich)
    {
        if (GridMeineWoche == null) return;
        GridMeineWoche.Children.Clear();
        int eingeplant = 0;
        // Covers today and the following six days.
        for (int i = 0; i < 7; i++)
        {
            var tag = DateTime.Today.AddDays(i);
            string iso = tag.ToString("yyyy-MM-dd");
            // Keeps only this employee's jobs, ignoring case, ordered by the ordinal text of Von.
            var meine = auftraege.Where(a => a.Tag == iso
                && string.Equals(a.Fahrer, ich, StringComparison.OrdinalIgnoreCase))
                .OrderBy(a => a.Von, StringComparer.Ordinal).ToList();
            // Counts days that have at least one job, not the number of jobs.
            if (meine.Count > 0) eingeplant++;

            var stapel = new StackPanel();
            stapel.Children.Add(new TextBlock { Text = tag.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture),
                FontWeight = FontWeights.SemiBold, Foreground = Tinte() });
            stapel.Children.Add(new TextBlock { Text = tag.ToString("dd.MM.", System.Globalization.CultureInfo.CurrentCulture),
                FontSize = 11, Foreground = Farbe("FgMuted") });
            stapel.Children.Add(new TextBlock
            {
                Text = meine.Count > 0 ? Sprache.T("eingeplant") : Sprache.T("frei"),
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = meine.Count > 0 ? Farbe("CoGruen") : Farbe("FgFaint"),
                Margin = new Thickness(0, 6, 0, 2)
            });
            // Shows at most three jobs per day. For example, five jobs show three lines plus "+2
            // weitere".
            foreach (var a in meine.Take(3))
                stapel.Children.Add(new TextBlock
                {
                    Text = (a.Status == "gefahren" ? "✓ " : "") + $"{a.Von}–{a.Bis}"
                        + (a.Linie.Length > 0 ? $" · {Sprache.T("Linie {0}", a.Linie)}" : ""),
                    FontSize = 11, Foreground = Tinte(), TextWrapping = TextWrapping.Wrap
                });
            if (meine.Count > 3)
                stapel.Children.Add(new TextBlock { Text = Sprache.T("+{0} weitere", meine.Count - 3),
                    FontSize = 10, Foreground = Farbe("FgMuted") });

            GridMeineWoche.Children.Add(new Border
            {
                Child = stapel, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(3),
                CornerRadius = new CornerRadius(3),
                Background = meine.Count > 0 ? Farbe("CoGruenGrund") : Farbe("Sunken"),
                BorderBrush = meine.Count > 0 ? Farbe("CoGruenRand") : Farbe("LineSoft"),
                BorderThickness = new Thickness(1)
            });
        }
        TxtMeineWoche.Text = Sprache.T("{0} von 7 Tagen eingeplant", eingeplant);
    }

    private void PlaeneZeigen(List<CompanyClient.Auftrag> offen, bool darfVerwalten)
    {
        if (ListePlaene == null) return;
        // One plan is one (day, employee) group. Newest days come first by ordinal comparison of
        // the day strings, then the employees.
        var plaene = offen.GroupBy(a => (a.Tag, a.Fahrer))
            .OrderByDescending(g => g.Key.Tag, StringComparer.Ordinal)
            .ThenBy(g => g.Key.Fahrer, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The count text stays empty when there are no plans.
        TxtPlaeneZahl.Text = plaene.Count == 0 ? "" : Zahlwort(plaene.Count, Sprache.T(""), Sprache.T("Dienstpläne"));
        TxtPlaeneLeer.Visibility = plaene.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (PlaeneKopf != null) PlaeneKopf.Visibility = plaene.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        ListePlaene.ItemsSource = plaene.Select(g =>
        {
            var fs = g.ToList();
            // An empty employee name marks open trips. That group is labelled "noch offen" in
            // yellow, and only managers see its extra button.
            bool od = g.Key.Fahrer.Length == 0;
            // The key "day|employee" is what DienstplanAendern splits again.
            return new PlanZeile(g.Key.Tag + "|" + g.Key.Fahrer,
                TagKurz(g.Key.Tag),
                od ? Sprache.T("noch offen") : g.Key.Fahrer + (_installFehlt.ContainsKey(g.Key.Fahrer) ? " ⚠" : ""),
                od ? Farbe("CoGelb") : Tinte(),
                PlanKurz(fs), Dauer(Beginn(fs), Ende(fs)),
                darfVerwalten && od ? Visibility.Visible : Visibility.Collapsed,
                darfVerwalten ? Visibility.Visible : Visibility.Collapsed);
        }).ToList();
    }

    private async void DienstLoeschen(object sender, RoutedEventArgs e)
    {
        // Deletes the job whose number Nummer reads from the clicked element, then passes the
        // server answer and the duties tab to NachAsync.
        var antwort = await CompanyClient.AuftragLoeschenAsync(Nummer(sender));
        await NachAsync(antwort, ReiterDienste);
    }
}
