/*
 * Shows the company's extra shifts as rows that can be taken or given back, reports workshop
 * damages and works through them, and builds the mailbox of the user's own duties grouped by day.
 * It also handles the small switches of the page: folding wagon groups and the market, and sorting
 * wagons. Handlers that call CompanyClient disable their button during the await and show
 * res.Fehler on failure. On success they reload through LadenAsync, ExtraLadenAsync or
 * WerkstattLadenAsync, so the lists are rebuilt from the new server state. State shared across
 * these methods lives in fields such as _stand, _extraWagen, _zugeklappteHoefe, _planTag and
 * _antrittDienst.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

/// Der Draht zum Chef.
/// Hier steht der Betrieb: was er hält, was er bietet, wo es hakt. Und
/// hierhin wandern die Dienstpläne, die die Disposition verschickt.
public partial class CompanySeite : UserControl
{
    /// Die Extraschichten als Zeilen: Linie, Umlauf, Zeiten, Zuschlag und der
    /// Knopf zum Übernehmen oder Abgeben.
    private void ExtraZeigen(ExtraStand? e)
    {
        // True when the shifts span more than one map, compared without case; each row then gets
        // its own map name in front so rows from different maps can be told apart.
        var mehrereKarten = (e?.Schichten ?? new List<ExtraSchicht>())
            .Select(x => x.Karte).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        var schichten = e?.Schichten ?? new List<ExtraSchicht>();
        var haelt = e?.Haelt ?? "";
        // With no state the header is empty; otherwise it shows shifts per day and free count,
        // plus the held shift only when Haelt is non-empty.
        TxtExtraKopf.Text = e is null ? "" :
            Sprache.T("{0} Dienste je Tag und Karte · {1} noch frei", e.JeTag, e.Frei)
            + (haelt.Length > 0 ? " · " + Sprache.T("du hältst schon eine ({0})", haelt) : "");

        // The longest duration is the reference for the bar widths below; with no shifts or all
        // durations zero it stays 0.
        long laengste = 0;
        foreach (var s in schichten)
            if (s.DauerMin > laengste) laengste = s.DauerMin;

        var zeilen = new List<ExtraZeile>();
        foreach (var s in schichten)
        {
            // e! holds here because schichten is only non-empty when e is not null, so the loop
            // never runs without a state.
            var unter = Sprache.T("{0} · {1}–{2}", KarteKlar(e!.Karte), s.Von, s.Bis);
            if (s.DauerText.Length > 0) unter += " · " + s.DauerText;
            // A missing end shows as "?", so the arrow stays readable: Start "Hbf" with empty Ziel
            // gives "Hbf → ?".
            if (s.Start.Length > 0 || s.Ziel.Length > 0)
                unter += " · " + (s.Start.Length > 0 ? s.Start : "?") + " → " + (s.Ziel.Length > 0 ? s.Ziel : "?");
            if (mehrereKarten && s.Karte.Length > 0) unter = KarteKlar(s.Karte) + " · " + unter;

            var zuschlag = "+" + s.Zuschlag + " %";
            // Bar width is DauerMin / laengste * 106 with a floor of 2, so 30 of 120 minutes gives
            // 26.5 and very short shifts stay visible. The button is enabled for your own shift,
            // or for a free one while you hold none, so holding one blocks taking another.
            // Surcharges from 25 % are marked as a warning, and taken shifts hide the wagon
            // choice.
            zeilen.Add(new ExtraZeile(
                s.Id,
                s.Linie.Length > 0 ? s.Linie : "—",
                s.Fahrt.Length > 0
                    ? Sprache.T("Umlauf {0} · Fahrt {1}", s.Umlauf, s.Fahrt)
                    : Sprache.T("Umlauf {0}", s.Umlauf),
                unter,
                laengste <= 0 ? 0 : Math.Max(2, s.DauerMin / (double)laengste * 106),
                s.Genommen ? B("CoGrauRand") : B("Accent"),
                s.Zuschlag >= 25 ? Warn(zuschlag) : Aus(zuschlag),
                Sprache.T("{0} XP", s.Xp),
                s.LohnText,
                s.Meins ? Sprache.T("Abgeben")
                    : s.Genommen ? Sprache.T("an {0}", s.Fahrer) : Sprache.T("Übernehmen"),
                (!s.Genommen || s.Meins) && (s.Meins || haelt.Length == 0),
                WagenZurWahl(s.Karte.Length > 0 ? s.Karte : e.Karte),
                s.Genommen ? Visibility.Collapsed : Visibility.Visible));
        }

        ListeExtra.ItemsSource = zeilen;
        TxtKeineExtra.Visibility = zeilen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Alle Wagen auf einer Karte, die gerade fahren können — für die Wahl beim
    /// Übernehmen.
    private List<WagenWahl> WagenZurWahl(string karte)
    {
        // Entry 0 means "automatic" and is always first; 0 is also what ExtraAnnehmen sends when
        // nothing was chosen.
        var list = new List<WagenWahl>{new(0, Sprache.T("Wagen: automatisch"))};
        foreach (var w in _stand?.Betrieb?.Wagen ?? new())
        {
            // Only wagons on the requested map that are not in the workshop are offered.
            if (!string.Equals(w.Karte, karte, StringComparison.OrdinalIgnoreCase)) continue;
            if (InWerkstatt(w)) continue; // der fährt grad nicht
            list.Add(new WagenWahl(w.Nummer, Sprache.T("{0} · {1}", w.Nummer, BusName(w.Busordner, w.Busdatei))));
        }
        return list;
    }
    private void ExtraWagenGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // The ComboBox Tag carries the shift id; the choice is kept per shift until the shift is
        // taken, and an empty selection stores 0.
        if (sender is not ComboBox box || box.Tag is not long id) return;
        _extraWagen[id] = (box.SelectedItem as WagenWahl)?.Nummer ?? 0;
    }

    private async void ExtraAnnehmen(object sender, RoutedEventArgs e)
    {
        // The button's text decides between taking and giving back, so the comparison below must
        // use the same translated "Abgeben" that ExtraZeigen puts on the button.
        if (sender is not Button btn || btn.Tag is not long id) return;

        // Schon im Dienst: der Knopf heißt „Abgeben".
        if (btn.Content as string == Sprache.T("Abgeben"))
        {
            await ExtraAbgebenAsync(id);
            return;
        }

        btn.IsEnabled = false;
        // A shift with no recorded choice goes out with wagon 0, the automatic pick.
        var wagen = _extraWagen.TryGetValue(id, out var nr) ? nr : 0;
        var res = await CompanyClient.ExtraAnnehmenAsync(id, wagen);
        // The button is enabled again before the result is checked, so a refused request leaves it
        // usable.
        btn.IsEnabled = true;

        if (!res.Ok)
        {
            MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Extraschicht"), res.Fehler);
            return;
        }

        // Both the company state and the shift list are reloaded, so the row shows its new holder
        // and the header its new free count.
        await LadenAsync();
        await ExtraLadenAsync();
    }

    // Aus der Extraschicht wieder aussteigen — der Dienst steht dann allen offen.
    private async Task ExtraAbgebenAsync(long id)
    {
        // Declining the question returns without any server call.
        if (!MeldungsFenster.Frage(
                Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("Die Extraschicht wieder abgeben? Sie steht dann allen offen, und der Zuschlag ist weg.")))
            return;

        var res = await CompanyClient.ExtraAbgebenAsync(id);
        if (!res.Ok)
        {
            MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Extraschicht"), res.Fehler);
            return;
        }

        Melden(Sprache.T("Die Extraschicht ist wieder frei."), true);
        await LadenAsync();
        await ExtraLadenAsync();
    }

    /// Die angetretene Extraschicht wieder abgeben.
    private async void AntrittAbgeben(object sender, RoutedEventArgs e)
    {
        // A value of 0 or less means no started shift, and the click does nothing.
        if (_antrittDienst > 0) await ExtraAbgebenAsync(_antrittDienst);
    }

    /// Ein Schaden an einem Wagen wird zur Reparatur gemeldet.
    private async void SchadenMelden(object sender, RoutedEventArgs e)
    {
        // The wagon number comes from the Tag of the selected item; no selection yields 0, which
        // is refused just below. Urgency falls back to "gering".
        var nr = (FeldSchadenWagen.SelectedItem as ComboBoxItem)?.Tag is long n ? n : 0;
        var art = (FeldSchadenArt.Text ?? "").Trim();
        var dringlich = (FeldSchadenDringlich.SelectedItem as ComboBoxItem)?.Tag as string ?? "gering";
        if (nr == 0) { TxtSchadenHinweis.Text = Sprache.T("Bitte ein Fahrzeug wählen."); return; }
        if (art.Length == 0) { TxtSchadenHinweis.Text = Sprache.T("Bitte angeben, was kaputt ist."); return; }

        KnopfSchadenAbsenden.IsEnabled = false;
        TxtSchadenHinweis.Text = "";
        var res = await CompanyClient.SchadenMeldenAsync(
            nr, art, dringlich, (FeldSchadenText.Text ?? "").Trim(), "");
        KnopfSchadenAbsenden.IsEnabled = true;
        if (!res.Ok) { TxtSchadenHinweis.Text = res.Fehler; return; }
        // The fields are cleared only after success, so a refused report keeps what was typed.
        FeldSchadenText.Text = "";
        FeldSchadenArt.Text = "";
        TxtSchadenHinweis.Text = Sprache.T("Gemeldet.");
        await WerkstattLadenAsync();
    }

    /// Annehmen oder Fertig, je nach Knopf der Zeile.
    private async void SchadenKnopf(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not long id) return;
        if (ListeSchaeden.ItemsSource is not List<SchadenZeile> zeilen) return;
        // The row is looked up by id in the list currently shown; if it is gone, the click does
        // nothing.
        var z = zeilen.Find(x => x.Id == id);
        if (z is null) return;

        b.IsEnabled = false;
        // A row whose button reads "Annehmen" is accepted; any other label finishes the repair.
        var res = z.Knopf == Sprache.T("Annehmen")
            ? await CompanyClient.SchadenAnnehmenAsync(id)
            : await CompanyClient.SchadenAbschliessenAsync(id);
        b.IsEnabled = true;
        if (!res.Ok) { MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Werkstatt"), res.Fehler); return; }
        await WerkstattLadenAsync();
    }

    /// Eine Wagengruppe klappt sich zu und wieder auf. Der Zustand bleibt am
    /// Fenster stehen — ein Neuladen räumt nicht weg, was man aufgeräumt hat.
    private void WagenGruppeUmschalten(object sender, RoutedEventArgs e)
    {
        // The Tag holds the depot name. Checked means open, so it leaves _zugeklappteHoefe; the
        // set outlives reloads and is read when the groups are rebuilt.
        if (sender is not ToggleButton knopf || knopf.Tag is not string hof) return;
        if (knopf.IsChecked == true) _zugeklappteHoefe.Remove(hof);
        else _zugeklappteHoefe.Add(hof);
        // The second child of the header's panel is shown or hidden directly, so folding needs no
        // rebuild.
        if (knopf.Parent is StackPanel kopf && kopf.Children.Count > 1)
            kopf.Children[1].Visibility = knopf.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Occupancy as a bar of up to 260 with a floor of 2: 3 of 12 places gives 65, and 15 of 12 is
    /// capped at 260; no places or no occupancy gives 0.
    /// </summary>
    private static double BalkenBreite(long belegt, long plaetze)
    {
        if (plaetze <= 0 || belegt <= 0) return 0;
        var anteil = Math.Min(1.0, belegt / (double)plaetze);
        return Math.Max(2, anteil * 260);
    }

    /// Den Betriebshof ausbauen — Auftrag an die App.
    private async void HofAusbauen(object sender, RoutedEventArgs e)
    {
        // The Tag holds the map name of the depot; a successful build order reloads the whole
        // page.
        if (sender is not Button b || b.Tag is not string karte) return;
        b.IsEnabled = false;
        var res = await CompanyClient.HofAusbauenAsync(karte);
        b.IsEnabled = true;
        if (!res.Ok) { MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Betriebshof"), res.Fehler); return; }
        await LadenAsync();
    }

    /// Den ganzen Markt ein- und ausklappen.
    private void MarktUmschalten(object sender, RoutedEventArgs e)
    {
        KoerperMarkt.Visibility = KnopfMarkt.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Die Sortierung einmalig in die Auswahl füllen, danach nur noch lesen und
    /// umsortieren.
    private void WagenSortierungFuellen()
    {
        // When the list already holds one entry per sorting it is left alone, so the user's
        // selection is not reset to the first entry.
        if (FeldWagenSortierung.Items.Count == Sortierungen.Length) return;
        FeldWagenSortierung.ItemsSource = Sortierungen.Select(s => Sprache.T(s.Item1)).ToList();
        FeldWagenSortierung.SelectedIndex = 0;
    }

    /// Die Wagen in der gewählten Ordnung. `wahl` wird vorher festgeklemmt, damit
    /// ein kaputtes Setting nicht auf einen fremden Eintrag zeigt.
    internal static List<Wagen> WagenSortiert(List<Wagen> wagen, int wahl)
    {
        // Lists under two entries come back as the same instance; otherwise a sorted copy is
        // returned and the input stays untouched.
        if (wagen.Count < 2) return wagen;
        if (wahl < 0 || wahl >= Sortierungen.Length) wahl = 0;
        var (_, wert, aufsteigend) = Sortierungen[wahl];
        var neu = new List<Wagen>(wagen);
        neu.Sort((a, b) =>
        {
            // Descending only flips the value comparison; ties always fall back to ascending
            // Nummer, so wagons 7 and 3 with equal values show 3 first in either direction.
            var v = wert(a).CompareTo(wert(b));
            if (!aufsteigend) v = -v;
            return v == 0 ? a.Nummer.CompareTo(b.Nummer) : v;
        });
        return neu;
    }

    private void WagenSortierungGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // Redraws from the cached state without asking the server.
        if (_stand?.Betrieb != null) BetriebZeigen(_stand.Betrieb);
    }

    /// Der Adminbereich — nur für eingetragene Leiter.
    private async Task AdminZeigenAsync()
    {
        PhasenZeigen(null);
        _admin = await CompanyClient.AdminAsync();
        // When the admin data can't be fetched, only a message is shown and nothing is built.
        if (_admin is null)
        {
            Melden(Sprache.T("Der Adminbereich ist nicht erreichbar."));
            return;
        }
        AdminAufbauen(_admin);
    }

    /// Das Postfach: die eigenen Dienste aus dem Betrieb, je Tag ein Dienstplan
    /// der Disposition, der neueste zuerst.
    private void PostfachAufbauen()
    {
        var alle = _stand?.Betrieb?.Auftraege ?? new List<Auftrag>();
        var ich = _stand?.Nutzer ?? "";
        // Only orders with a driver equal to the user, ignoring case, count as own; unassigned
        // orders never match.
        var meine = alle
            .Where(a => a.Fahrer.Length > 0 && string.Equals(a.Fahrer, ich, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Days are sorted in descending ordinal text order, so the first entry is the string that
        // is largest as text.
        var tage = meine.Select(a => a.Tag).Distinct()
            .OrderByDescending(x => x, StringComparer.Ordinal).ToList();
        // The chosen day is kept while it still has duties; otherwise the first day is taken, or
        // "" when there are none.
        if (_planTag.Length == 0 || !tage.Contains(_planTag))
            _planTag = tage.FirstOrDefault() ?? "";

        TxtPostfachUnten.Text = Sprache.T("Dienstpläne der Disposition · {0}",
            Zahlwort(tage.Count, Sprache.T("Nachricht"), Sprache.T("Nachrichten")));
        ListePostfach.ItemsSource = tage.Select(tag =>
        {
            var dienste = meine.Where(a => a.Tag == tag).ToList();
            return new PostZeile(
                tag,
                Sprache.T("Dienstplan {0}", Datum(tag)),
                Sprache.T("Von Disposition · {0}", _stand?.Betrieb?.Name ?? ""),
                PlanKurz(dienste));
        }).ToList();
        TxtPostfachLeer.Visibility = tage.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        PlanZeigen(_planTag, meine);
        AbschnittPostfach.Visibility = Visibility.Visible;
    }

    /// Ein Dienstplan in einer Zeile: Anzahl der Fahrten, Beginn bis Ende und
    /// die Karte — oder wie viele Karten es sind.
    private string PlanKurz(List<Auftrag> dienste)
    {
        // The summary is the trip count, then the span when both ends are known, then the one map
        // or the number of maps; an empty list gives "".
        if (dienste.Count == 0) return "";
        var teile = new List<string>{Zahlwort(dienste.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten"))};
        var beginn = Beginn(dienste);
        var ende = Ende(dienste);
        if (beginn.Length > 0 && ende.Length > 0) teile.Add(beginn + "–" + ende);
        var karten = dienste.Select(d => d.Karte).Where(k => k.Length > 0).Distinct().ToList();
        if (karten.Count == 1) teile.Add(karten[0]);
        else if (karten.Count > 1) teile.Add(Zahlwort(karten.Count, Sprache.T("Karte"), Sprache.T("Karten")));
        return string.Join(" · ", teile);
    }

    /// <summary>
    /// Only five-character times like "06:10" count; for these, ordinal order is time order, so the
    /// first is the earliest.
    /// </summary>
    private static string Beginn(List<Auftrag> d) =>
        d.Select(x => x.Von).Where(v => v.Length == 5)
            .OrderBy(v => v, StringComparer.Ordinal).FirstOrDefault() ?? "";

    /// <summary>
    /// Ende takes the latest Bis the same way, independent of which duty it belongs to.
    /// </summary>
    private static string Ende(List<Auftrag> d) =>
        d.Select(x => x.Bis).Where(v => v.Length == 5)
            .OrderByDescending(v => v, StringComparer.Ordinal).FirstOrDefault() ?? "";

    /// Die Dauer zwischen zwei Uhrzeiten; über Mitternacht zählt der nächste Tag.
    private static string Dauer(string von, string bis)
    {
        // Unreadable times give "". A negative difference gets a day added: 23:30 to 00:45 is
        // -1365 + 1440 = 75 minutes, shown as "1 h 15 min".
        if (!TimeSpan.TryParse(von, out var start) || !TimeSpan.TryParse(bis, out var ziel)) return "";
        var minuten = (ziel - start).TotalMinutes;
        if (minuten < 0) minuten += 1440;
        return ((int)minuten / 60) + " h " + ((int)minuten % 60).ToString("00") + " min";
    }
}
